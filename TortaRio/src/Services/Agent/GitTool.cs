/*
 * Runs one git subcommand in the work folder. Reading actions (status, log, diff, show, branch,
 * blame) run as they are; changing ones (add, commit, checkout, stash) go through the write
 * permission first. For commit, args is the message; for the rest it is split into extra arguments.
 * ToolProcess is the small process runner that this and the other command tools share.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>Git 작업 도구 — status, log, diff, commit 등.</summary>
public class GitTool : IAgentTool
{
    private static readonly HashSet<string> ReadActions = new() { "status", "log", "diff", "show", "branch", "blame" };
    private static readonly HashSet<string> WriteActions = new() { "add", "commit", "checkout", "stash" };

    public string Name => "git_tool";
    public string Description =>
        "Run a git command in the work folder. Actions: status, log, diff, show, branch, blame (read) and " +
        "add, commit, checkout, stash (change; need permission). For commit, args is the commit message.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["action"] = new() { Type = "string", Description = "git subcommand", Enum = [.. ReadActions, .. WriteActions] },
            ["args"] = new() { Type = "string", Description = "Extra arguments (for commit: the message)" },
        },
        Required = ["action"],
    };

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        var action = args.SafeTryGetProperty("action", out var a) ? (a.SafeGetString() ?? "").Trim().ToLowerInvariant() : "";
        var extra = args.SafeTryGetProperty("args", out var x) ? x.SafeGetString() ?? "" : "";
        if (!ReadActions.Contains(action) && !WriteActions.Contains(action))
            return ToolResult.Fail($"지원하지 않는 git 작업: {action}");
        if (string.IsNullOrEmpty(context.WorkFolder) || !Directory.Exists(context.WorkFolder))
            return ToolResult.Fail("작업 폴더가 설정되지 않았습니다.");
        if (WriteActions.Contains(action) && !await context.CheckWritePermissionAsync(Name, context.WorkFolder))
            return ToolResult.Fail($"git {action} 권한 거부");

        var gitArgs = new List<string> { action };
        if (action == "commit")
        {
            if (string.IsNullOrWhiteSpace(extra)) return ToolResult.Fail("커밋 메시지(args)가 필요합니다.");
            gitArgs.AddRange(["-m", extra]);
        }
        else
        {
            if (action == "log" && string.IsNullOrWhiteSpace(extra)) gitArgs.AddRange(["--oneline", "-20"]);
            gitArgs.AddRange(extra.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        }

        try
        {
            var (exit, output) = await ToolProcess.RunAsync("git", gitArgs, context.WorkFolder, 60, ct);
            var text = $"[git {action}] exit {exit}\n{output}";
            return exit == 0 ? ToolResult.Ok(text) : ToolResult.Fail(text);
        }
        catch (Exception ex)
        {
            return ToolResult.Fail($"git 실행 실패: {ex.Message}");
        }
    }
}

/// <summary>도구들이 외부 명령을 실행할 때 쓰는 공용 러너 (stdout+stderr, 타임아웃).</summary>
internal static class ToolProcess
{
    public static async Task<(int ExitCode, string Output)> RunAsync(string exe, IEnumerable<string> args,
        string? workDir, int timeoutSeconds, CancellationToken ct, int maxChars = 12000)
    {
        var psi = new ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        if (!string.IsNullOrEmpty(workDir) && Directory.Exists(workDir)) psi.WorkingDirectory = workDir;

        using var proc = Process.Start(psi) ?? throw new InvalidOperationException($"{exe} 시작 실패");
        var output = new StringBuilder();
        proc.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        proc.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
        try { await proc.WaitForExitAsync(cts.Token); }
        catch (OperationCanceledException)
        {
            try { proc.Kill(entireProcessTree: true); } catch (Exception) { }
            throw new TimeoutException($"{exe} 실행 시간 초과 ({timeoutSeconds}초)");
        }
        proc.WaitForExit();
        var text = output.ToString().TrimEnd();
        return (proc.ExitCode, text.Length > maxChars ? text[..maxChars] + "\n... (출력 잘림)" : text);
    }
}
