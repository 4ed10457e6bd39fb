/*
 * The built-in slash commands that SlashCommandRegistry.CreateDefault registers and no other file
 * holds: /compact, /clear, /commit, /hooks, /config and /help.
 */
using System.Diagnostics;
using System.Text;

namespace TortaRio.Services.Agent.SlashCommands;

/// <summary>/compact — 대화를 요약해 컨텍스트를 줄입니다.</summary>
public class CompactCommand : ISlashCommand
{
    public string Name => "compact";
    public string[] Aliases => System.Array.Empty<string>();
    public string Description => "대화를 요약해 컨텍스트를 압축합니다";
    public string? ArgumentHint => null;
    public bool RequiresActiveSession => true;

    public async Task ExecuteAsync(string arguments, IAgentChatContext ctx, CancellationToken ct)
    {
        await ctx.CompactConversationAsync(ct);
        await ctx.SendSystemMessageAsync("대화가 압축되었습니다.");
    }
}

/// <summary>/clear — 현재 대화를 비웁니다.</summary>
public class ClearCommand : ISlashCommand
{
    public string Name => "clear";
    public string[] Aliases => new[] { "reset" };
    public string Description => "현재 대화를 비웁니다";
    public string? ArgumentHint => null;
    public bool RequiresActiveSession => false;

    public async Task ExecuteAsync(string arguments, IAgentChatContext ctx, CancellationToken ct)
    {
        ctx.ClearConversation();
        await ctx.SendSystemMessageAsync("대화를 비웠습니다.");
    }
}

/// <summary>/commit — 스테이징된 변경으로 커밋 메시지를 만들어 커밋합니다.</summary>
public class CommitCommand : ISlashCommand
{
    public string Name => "commit";
    public string[] Aliases => System.Array.Empty<string>();
    public string Description => "스테이징된 변경 사항을 커밋합니다";
    public string? ArgumentHint => "[커밋 메시지]";
    public bool RequiresActiveSession => false;

    public async Task ExecuteAsync(string arguments, IAgentChatContext ctx, CancellationToken ct)
    {
        var workDir = ctx.WorkFolder;
        if (string.IsNullOrEmpty(workDir) || !Directory.Exists(workDir))
        {
            await ctx.SendSystemMessageAsync("작업 폴더가 설정되지 않았습니다.");
            return;
        }

        var (_, diff) = await RunGitAsync(new[] { "diff", "--cached" }, workDir, ct);
        if (string.IsNullOrWhiteSpace(diff))
        {
            await ctx.SendSystemMessageAsync("스테이징된 변경 사항이 없습니다. `git add`로 먼저 추가하세요.");
            return;
        }

        var message = arguments.Trim();
        if (message.Length == 0)
        {
            var messages = new List<TortaRio.Models.ChatMessage>
            {
                new() { Role = "system", Content = "Write a one-line git commit message for this diff. Reply with the message only." },
                new() { Role = "user", Content = diff.Length > 12000 ? diff[..12000] : diff },
            };
            message = (await ctx.Llm.SendAsync(messages, ct)).Trim().Trim('`', '"');
        }

        var (code, output) = await RunGitAsync(new[] { "commit", "-m", message }, workDir, ct);
        await ctx.SendSystemMessageAsync(code == 0
            ? $"커밋 완료: **{message}**"
            : $"커밋 실패:\n```\n{output}\n```");
    }

    private static async Task<(int Code, string Output)> RunGitAsync(string[] args, string workDir, CancellationToken ct)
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
            if (proc == null) return (-1, "");
            var outputTask = proc.StandardOutput.ReadToEndAsync(ct);
            var errorTask = proc.StandardError.ReadToEndAsync(ct);
            var output = await outputTask;
            var error = await errorTask;
            await proc.WaitForExitAsync(ct);
            return (proc.ExitCode, output + error);
        }
        catch (Exception ex) { return (-1, ex.Message); }
    }
}

/// <summary>/hooks — 설정된 도구 훅을 표시합니다.</summary>
public class HooksCommand : ISlashCommand
{
    public string Name => "hooks";
    public string[] Aliases => System.Array.Empty<string>();
    public string Description => "설정된 도구 훅을 표시합니다";
    public string? ArgumentHint => null;
    public bool RequiresActiveSession => false;

    public async Task ExecuteAsync(string arguments, IAgentChatContext ctx, CancellationToken ct)
    {
        var llm = ctx.Settings.Settings.Llm;
        if (llm.AgentHooks.Count == 0)
        {
            await ctx.SendSystemMessageAsync("등록된 훅이 없습니다.");
            return;
        }

        var sb = new StringBuilder("## 도구 훅\n");
        sb.AppendLine($"훅 실행: **{(llm.EnableToolHooks ? "켜짐" : "꺼짐")}**\n");
        foreach (var h in llm.AgentHooks)
            sb.AppendLine($"- {(h.Enabled ? "✓" : "✗")} **{h.Name}** [{h.Timing}] {h.ToolName} → `{h.ScriptPath}`");
        await ctx.SendSystemMessageAsync(sb.ToString());
    }
}

/// <summary>/config — 주요 에이전트 설정을 표시합니다.</summary>
public class ConfigCommand : ISlashCommand
{
    public string Name => "config";
    public string[] Aliases => new[] { "settings" };
    public string Description => "현재 에이전트 설정을 표시합니다";
    public string? ArgumentHint => null;
    public bool RequiresActiveSession => false;

    public async Task ExecuteAsync(string arguments, IAgentChatContext ctx, CancellationToken ct)
    {
        var llm = ctx.Settings.Settings.Llm;
        var sb = new StringBuilder("## 설정\n");
        sb.AppendLine($"- 서비스: **{llm.Service}**");
        sb.AppendLine($"- 모델: **{llm.Model}**");
        sb.AppendLine($"- 권한 모드: **{llm.DefaultAgentPermission}**");
        sb.AppendLine($"- 플랜 모드: **{llm.PlanMode}**");
        sb.AppendLine($"- 작업 폴더: `{ctx.WorkFolder}`");
        await ctx.SendSystemMessageAsync(sb.ToString());
    }
}

/// <summary>/help — 사용 가능한 슬래시 명령을 표시합니다.</summary>
public class HelpCommand : ISlashCommand
{
    public string Name => "help";
    public string[] Aliases => new[] { "?" };
    public string Description => "사용 가능한 명령을 표시합니다";
    public string? ArgumentHint => null;
    public bool RequiresActiveSession => false;

    public async Task ExecuteAsync(string arguments, IAgentChatContext ctx, CancellationToken ct)
    {
        var sb = new StringBuilder("## 명령\n");
        foreach (var cmd in SlashCommandRegistry.CreateDefault().GetAll().OrderBy(c => c.Name))
            sb.AppendLine($"- **/{cmd.Name}** {cmd.ArgumentHint} — {cmd.Description}");
        await ctx.SendSystemMessageAsync(sb.ToString());
    }
}
