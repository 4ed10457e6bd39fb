/*
 * Runs user .bat, .cmd or .ps1 scripts as hooks before or after an agent tool call. RunAsync
 * filters hooks by enabled flag, timing and tool name, then awaits each match in list order, so
 * one slow hook delays the next. ExecuteHookAsync starts the script through cmd.exe or
 * powershell.exe and passes tool context in AX_ environment variables. It captures the output and
 * turns every outcome, including errors and timeouts, into a HookExecutionResult instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TortaRio.Models;

namespace TortaRio.Services.Agent;

/// <summary>
/// 에이전트 도구 실행 전/후에 스크립트 훅을 실행하는 서비스.
/// 프로세스 기반 실행: 타임아웃/취소를 지원하며, AX_* 환경변수로 도구 컨텍스트를 전달합니다.
/// </summary>
public static class AgentHookRunner
{
    /// <summary>훅 실행을 위한 기본 타임아웃 (10초).</summary>
    private const int DefaultTimeoutMs = 10_000;

    /// <summary>환경변수 값 최대 길이 (잘림 방지).</summary>
    private const int MaxEnvValueLength = 4096;

    /// <summary>주어진 timing에 해당하는 활성 훅을 순차 실행하고 결과를 반환합니다.</summary>
    public static async Task<List<HookExecutionResult>> RunAsync(
        IReadOnlyList<AgentHookEntry> hooks,
        string toolName,
        string timing,
        string? toolInput = null,
        string? toolOutput = null,
        bool success = true,
        string? workFolder = null,
        int timeoutMs = DefaultTimeoutMs,
        CancellationToken ct = default)
    {
        var results = new List<HookExecutionResult>();
        // Null or empty input gives an empty list, never null.
        if (hooks is null || hooks.Count == 0) return results;

        foreach (var hook in hooks)
        {
            if (!hook.Enabled) continue;
            if (!string.Equals(hook.Timing, timing, StringComparison.OrdinalIgnoreCase)) continue;
            // A tool name of exactly "*" matches every tool; other names are compared without
            // regard to case.
            if (hook.ToolName != "*" && !string.Equals(hook.ToolName, toolName, StringComparison.OrdinalIgnoreCase)) continue;

            var result = await ExecuteHookAsync(hook, toolName, timing, toolInput, toolOutput, success, workFolder, timeoutMs, ct);
            results.Add(result);
        }

        return results;
    }

    private static async Task<HookExecutionResult> ExecuteHookAsync(
        AgentHookEntry hook,
        string toolName,
        string timing,
        string? toolInput,
        string? toolOutput,
        bool success,
        string? workFolder,
        int timeoutMs,
        CancellationToken ct)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(hook.ScriptPath))
                return new(hook.Name, false, "스크립트 경로가 비어 있습니다.");

            // Environment variables in the path, such as %USERPROFILE%, are expanded before the
            // existence check.
            var scriptPath = Environment.ExpandEnvironmentVariables(hook.ScriptPath);
            if (!File.Exists(scriptPath))
                return new(hook.Name, false, $"스크립트를 찾을 수 없습니다: {scriptPath}");

            var ext = Path.GetExtension(scriptPath).ToLowerInvariant();
            string fileName, arguments;
            switch (ext)
            {
                case ".ps1":
                    fileName = "powershell.exe";
                    // The script path is quoted so spaces survive, while hook.Arguments is
                    // appended afterwards as written, with its own quoting passed through
                    // unchanged.
                    arguments = $"-NoProfile -ExecutionPolicy Bypass -File \"{scriptPath}\"";
                    break;
                case ".bat":
                case ".cmd":
                    fileName = "cmd.exe";
                    arguments = $"/c \"{scriptPath}\"";
                    break;
                default:
                    return new(hook.Name, false, $"지원하지 않는 스크립트 확장자: {ext} (.bat/.cmd/.ps1만 허용)");
            }

            if (!string.IsNullOrWhiteSpace(hook.Arguments))
                arguments += " " + hook.Arguments;

            var psi = new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                WorkingDirectory = workFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };

            // AX_* 환경변수 설정
            psi.EnvironmentVariables["AX_TOOL_NAME"] = toolName;
            psi.EnvironmentVariables["AX_TOOL_TIMING"] = timing;
            // Values are cut to MaxEnvValueLength characters and null becomes an empty string, so
            // a large tool payload never enters the environment block whole.
            psi.EnvironmentVariables["AX_TOOL_INPUT"] = Truncate(toolInput, MaxEnvValueLength);
            psi.EnvironmentVariables["AX_WORK_FOLDER"] = workFolder ?? "";
            // Tool output and success only exist after the tool has run, so they are set just for
            // the post timing.
            if (string.Equals(timing, "post", StringComparison.OrdinalIgnoreCase))
            {
                psi.EnvironmentVariables["AX_TOOL_OUTPUT"] = Truncate(toolOutput, MaxEnvValueLength);
                psi.EnvironmentVariables["AX_TOOL_SUCCESS"] = success ? "true" : "false";
            }

            using var process = new Process { StartInfo = psi };
            var stdOut = new StringBuilder();
            var stdErr = new StringBuilder();

            process.OutputDataReceived += (_, e) => { if (e.Data != null) stdOut.AppendLine(e.Data); };
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) stdErr.AppendLine(e.Data); };

            process.Start();
            // Asynchronous reads start right after Start, so the child cannot block on a full
            // stdout or stderr pipe while this method waits.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout counts from process start, and cancelling ct ends the wait through the
            // same linked token.
            linked.CancelAfter(timeoutMs);

            try
            {
                await process.WaitForExitAsync(linked.Token);
            }
            catch (OperationCanceledException)
            {
                // Killing the whole tree also ends any children the shell or script started, and
                // an exception from an already exited process is ignored.
                try { process.Kill(entireProcessTree: true); } catch { /* 프로세스 이미 종료 */ }
                // Both an expired timeout and a cancelled ct end up here and report this timeout
                // message.
                return new(hook.Name, false, $"타임아웃 ({timeoutMs}ms 초과)");
            }

            var exitCode = process.ExitCode;
            var output = stdOut.ToString().TrimEnd();
            var error = stdErr.ToString().TrimEnd();

            // A hook that prints a JSON payload reports its "message" rather than the raw JSON, and
            // hands on its updatedInput for the caller to apply.
            JsonElement? updatedInput = null;
            if (exitCode == 0 && TryParseStructuredPayload(output, out updatedInput, out _, out _, out var payloadMessage)
                && !string.IsNullOrEmpty(payloadMessage))
                output = payloadMessage;

            return exitCode == 0
                ? new(hook.Name, true, string.IsNullOrEmpty(output) ? "(정상 완료)" : output, updatedInput)
                : new(hook.Name, false, $"종료 코드 {exitCode}: {(string.IsNullOrEmpty(error) ? output : error)}");
        }
        catch (Exception ex)
        {
            return new(hook.Name, false, $"훅 실행 예외: {ex.Message}");
        }
    }

    /// <summary>
    /// 훅 출력이 JSON 객체이면 updatedInput, updatedPermissions(객체 또는 permissionUpdates 배열),
    /// additionalContext(문자열, 배열 또는 message를 가진 객체), message를 읽습니다. JSON이 아니면 false.
    /// </summary>
    private static bool TryParseStructuredPayload(
        string rawOutput,
        out JsonElement? updatedInput,
        out Dictionary<string, string>? updatedPermissions,
        out string? additionalContext,
        out string? message)
    {
        updatedInput = null;
        updatedPermissions = null;
        additionalContext = null;
        message = null;

        var text = rawOutput?.Trim() ?? "";
        if (!text.StartsWith('{')) return false;
        JsonElement root;
        try
        {
            using var doc = JsonDocument.Parse(text);
            root = doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            return false;
        }

        if (root.TryGetProperty("updatedInput", out var input) && input.ValueKind == JsonValueKind.Object)
            updatedInput = input;

        if (root.TryGetProperty("updatedPermissions", out var perms) && perms.ValueKind == JsonValueKind.Object)
        {
            updatedPermissions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in perms.EnumerateObject())
            {
                var value = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString()
                    : p.Value.ValueKind == JsonValueKind.Object && p.Value.TryGetProperty("permission", out var pv) ? pv.GetString()
                    : null;
                if (!string.IsNullOrEmpty(value)) updatedPermissions[p.Name] = value;
            }
        }
        if (root.TryGetProperty("permissionUpdates", out var updates) && updates.ValueKind == JsonValueKind.Array)
        {
            updatedPermissions ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var u in updates.EnumerateArray())
            {
                if (u.ValueKind != JsonValueKind.Object) continue;
                var tool = u.TryGetProperty("tool", out var t) ? t.GetString() : null;
                var value = u.TryGetProperty("permission", out var pv) ? pv.GetString() : null;
                if (!string.IsNullOrEmpty(tool) && !string.IsNullOrEmpty(value)) updatedPermissions[tool] = value;
            }
        }

        if (root.TryGetProperty("additionalContext", out var ctxEl))
        {
            additionalContext = ctxEl.ValueKind switch
            {
                JsonValueKind.String => ctxEl.GetString(),
                JsonValueKind.Array => string.Join("\n", ctxEl.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetRawText())),
                JsonValueKind.Object when ctxEl.TryGetProperty("message", out var m) => m.GetString(),
                _ => null,
            };
        }

        if (root.TryGetProperty("message", out var msg) && msg.ValueKind == JsonValueKind.String)
            message = msg.GetString();
        return true;
    }

    /// <summary>값이 maxLen을 초과하면 잘라서 반환.</summary>
    private static string Truncate(string? value, int maxLen)
        => string.IsNullOrEmpty(value) ? "" : (value.Length > maxLen ? value[..maxLen] : value);
}

/// <summary>훅 실행 결과. UpdatedInput: pre 훅이 JSON으로 돌려준 새 도구 입력 (없으면 null).</summary>
public record HookExecutionResult(string HookName, bool Success, string Output, JsonElement? UpdatedInput = null);
