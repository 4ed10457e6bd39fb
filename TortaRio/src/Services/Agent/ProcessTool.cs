/*
 * Runs one agent-supplied command line through cmd.exe or powershell.exe and returns its exit code
 * and output as text. ExecuteAsync reads the arguments and rejects empty commands or ones
 * containing a DangerousPatterns entry. It asks the context for permission before anything starts.
 * Both output streams are collected by event handlers. A linked token ends the wait at the timeout
 * and kills the process tree.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using TortaRio.SDK;

namespace TortaRio.Services.Agent;

/// <summary>process — 명령줄 실행. 타임아웃 관리.</summary>
public class ProcessTool : IAgentTool
{
    public string Name => "process";
    public string Description => "Execute a shell command (cmd or powershell). Returns stdout and stderr. Has a timeout limit.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["command"] = new() { Type = "string", Description = "Command to execute" },
            ["shell"] = new() { Type = "string", Description = "Shell to use: 'cmd' or 'powershell'. Default: 'cmd'.", Enum = ["cmd", "powershell"] },
            ["timeout"] = new() { Type = "integer", Description = "Timeout in seconds. Default: 30, max: 120." },
        },
        Required = ["command"]
    };

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct)
    {
        if (!args.TryGetProperty("command", out var cmdEl)) return ToolResult.Fail("command가 필요합니다.");
        var command = cmdEl.GetString() ?? "";
        // Only the exact lowercase value "powershell" selects PowerShell; any other value,
        // including "PowerShell", runs under cmd.
        var shell = args.TryGetProperty("shell", out var sh) ? sh.GetString() ?? "cmd" : "cmd";
        // Values above the cap are clamped: 300 becomes 120, 45 stays 45, and an absent timeout
        // gives 30.
        var timeout = args.TryGetProperty("timeout", out var to) ? Math.Min(to.GetInt32(), 120) : 30;

        if (string.IsNullOrWhiteSpace(command)) return ToolResult.Fail("명령이 비어 있습니다.");

        // 위험 명령 패턴 차단 (사용자 승인과 별개의 안전망)
        foreach (var pattern in DangerousPatterns)
        {
            // This is a plain case-insensitive substring test, so "SHUTDOWN /r /t 0" is stopped by
            // "shutdown". It runs before the permission prompt, so such commands never reach the
            // user.
            if (command.Contains(pattern, StringComparison.OrdinalIgnoreCase))
                return ToolResult.Fail($"위험 명령 차단: '{pattern}' 패턴이 감지되었습니다.");
        }

        // 사용자 승인
        if (!await context.CheckWritePermissionAsync(Name, command))
            return ToolResult.Fail("명령 실행 권한 거부");

        try
        {
            ProcessStartInfo psi;
            if (shell == "powershell")
            {
                // Each double quote is escaped as \" so the whole command stays inside the single
                // quoted -Command argument.
                psi = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = $"-NoProfile -NonInteractive -Command \"{command.Replace("\"", "\\\"")}\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8,
                };
            }
            else
            {
                psi = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = $"/C {command}",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8,
                };
            }

            // A missing or nonexistent work folder leaves WorkingDirectory unset, so the child
            // starts in this process's current directory.
            if (!string.IsNullOrEmpty(context.WorkFolder) && Directory.Exists(context.WorkFolder))
                psi.WorkingDirectory = context.WorkFolder;

            using var process = new Process { StartInfo = psi };
            var stdout = new StringBuilder();
            var stderr = new StringBuilder();

            // A null Data marks end of stream and is skipped; each handler writes only to its own
            // builder.
            process.OutputDataReceived += (_, e) => { if (e.Data != null) stdout.AppendLine(e.Data); };
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) stderr.AppendLine(e.Data); };

            process.Start();
            // Asynchronous reading can start only after Start, and draining both pipes at once
            // keeps a chatty child from blocking on a full buffer.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // Either the caller's token or the timeout ends the wait, and both are reported below
            // as a timeout.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(timeout));

            try
            {
                await process.WaitForExitAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
                // The tree is killed because the real command runs as a child of the shell. A
                // failing Kill is ignored so the timeout result is still returned.
                try { process.Kill(entireProcessTree: true); } catch { }
                return ToolResult.Fail($"명령 실행 타임아웃 ({timeout}초 초과)");
            }

            // Only stdout is capped: 9000 characters become the first 8000 plus a truncation
            // marker, while stderr is passed on whole.
            var output = stdout.ToString().TrimEnd();
            var error = stderr.ToString().TrimEnd();

            // 출력 크기 제한
            if (output.Length > 8000)
                output = output[..8000] + "\n... (출력 잘림)";

            // The result text looks like "[Exit code: 1]", then the stdout, then "[stderr]" and
            // the error text, with empty parts omitted.
            var result = new StringBuilder();
            result.AppendLine($"[Exit code: {process.ExitCode}]");
            if (!string.IsNullOrEmpty(output)) result.AppendLine(output);
            if (!string.IsNullOrEmpty(error)) result.AppendLine($"[stderr]\n{error}");

            return process.ExitCode == 0
                ? ToolResult.Ok(result.ToString())
                : ToolResult.Ok(result.ToString()); // 실패해도 출력이 유용할 수 있으므로 Ok로 반환
        }
        catch (Exception ex)
        {
            return ToolResult.Fail($"명령 실행 실패: {ex.Message}");
        }
    }

    /// <summary>위험 명령 패턴 — 시스템 파괴, 포맷, 대량 삭제 등을 차단합니다.</summary>
    private static readonly string[] DangerousPatterns =
    [
        "format ", "del /s", "rd /s", "rmdir /s", "rm -rf",
        "Remove-Item -Recurse -Force",
        "Stop-Computer", "Restart-Computer", "shutdown",
        "taskkill /f", "reg delete", "reg add",
        "net user", "net localgroup",
        "schtasks /create", "schtasks /delete",
    ];
}
