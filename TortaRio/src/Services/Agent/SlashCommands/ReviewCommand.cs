/*
 * Collects a git diff of the work folder, sends it once to the model with review instructions, and
 * posts the reply in chat. With no arguments it diffs the working tree against HEAD; otherwise the
 * arguments are passed on as revision or path tokens. If that diff is empty it tries the staged
 * diff, and it stops with a message when both are empty.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using TortaRio.Models;

namespace TortaRio.Services.Agent.SlashCommands;

/// <summary>
/// /review — 현재 브랜치의 변경 사항을 AI가 리뷰합니다.
/// git diff를 실행하여 변경 사항을 수집한 뒤, 에이전트에게 리뷰 요청을 전달합니다.
/// </summary>
public class ReviewCommand : ISlashCommand
{
    public string Name => "review";
    public string[] Aliases => System.Array.Empty<string>();
    public string Description => "현재 브랜치의 변경 사항을 AI로 리뷰합니다";
    public string? ArgumentHint => "[브랜치명 또는 diff 범위]";
    public bool RequiresActiveSession => false;

    public async Task ExecuteAsync(string arguments, IAgentChatContext ctx, CancellationToken ct)
    {
        var workDir = ctx.WorkFolder;
        if (string.IsNullOrEmpty(workDir) || !Directory.Exists(workDir))
        {
            await ctx.SendSystemMessageAsync("작업 폴더가 설정되지 않았습니다.");
            return;
        }

        await ctx.SendSystemMessageAsync("코드 리뷰를 준비하고 있습니다...");

        // Collect diff
        string[] diffArgs;
        if (string.IsNullOrWhiteSpace(arguments))
        {
            // 기본: 스테이지 + 언스테이지 변경 사항
            diffArgs = new[] { "diff", "HEAD" };
        }
        else
        {
            // 사용자 지정 범위 (예: main..HEAD, 브랜치명)
            diffArgs = new[] { "diff", "--end-of-options" }
                .Concat(arguments.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .ToArray();
        }

        var diff = await RunGitAsync(diffArgs, workDir, ct);
        // The staged-only retry runs whenever the first diff is empty, including after a failed
        // command or a custom range with no changes. In those cases the review covers staged work
        // instead of the requested range.
        if (string.IsNullOrWhiteSpace(diff))
        {
            // staged only
            diff = await RunGitAsync(new[] { "diff", "--cached" }, workDir, ct);
        }

        if (string.IsNullOrWhiteSpace(diff))
        {
            await ctx.SendSystemMessageAsync("리뷰할 변경 사항이 없습니다.");
            return;
        }

        // Truncate if too large
        var truncated = diff.Length > 12000
            ? diff[..12000] + "\n...(이하 생략)"
            : diff;

        var prompt = $"""
            아래 코드 변경 사항을 리뷰하세요. 한국어로 작성하세요.

            ## 리뷰 포함 사항
            1. **변경 사항 개요** — 무엇이 변경되었는지 요약
            2. **코드 품질** — 가독성, 명명, 중복 등
            3. **잠재적 버그** — null 참조, 경계 조건, 리소스 누수
            4. **보안 이슈** — 인젝션, 하드코딩된 자격증명 등
            5. **개선 제안** — 구체적 코드 예시 포함

            ```diff
            {truncated}
            ```
            """;

        try
        {
            // LLM 서비스를 통해 리뷰 생성
            var messages = new System.Collections.Generic.List<ChatMessage>
            {
                new() { Role = "user", Content = prompt }
            };

            var review = await ctx.Llm.SendAsync(messages, ct);
            await ctx.SendSystemMessageAsync($"## 코드 리뷰\n{review}");
        }
        catch (Exception ex)
        {
            await ctx.SendSystemMessageAsync($"리뷰 생성 실패: {ex.Message}");
        }
    }

    /// <summary>
    /// Each argument goes through ArgumentList, so tokens are passed one by one without shell-style
    /// quoting. Any failure or cancellation returns an empty string, which the caller reads as no
    /// changes.
    /// </summary>
    private static async Task<string> RunGitAsync(string[] args, string workDir, CancellationToken ct)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "git", WorkingDirectory = workDir,
                UseShellExecute = false, RedirectStandardOutput = true,
                RedirectStandardError = true, CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            foreach (var arg in args)
                psi.ArgumentList.Add(arg);
            using var proc = Process.Start(psi);
            if (proc == null) return "";

            var errorTask = proc.StandardError.ReadToEndAsync(ct);
            var output = await proc.StandardOutput.ReadToEndAsync(ct);
            await errorTask;
            await proc.WaitForExitAsync(ct);
            return output;
        }
        catch (Exception) { return ""; }
    }
}
