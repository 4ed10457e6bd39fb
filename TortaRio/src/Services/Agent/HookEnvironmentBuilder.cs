/*
 * Turns a hook context into environment variables for a hook script. These cover the session, the
 * event, the folder, tool name, input and output, an extracted file path, the changed file, an
 * env-file path and the user prompt. Most values are written twice, under AX_ names and CLAUDE_
 * names. Long text is cut by Truncate, and ExtractFilePath pulls a path out of the JSON input of
 * file tools.
 */
using System.IO;

namespace TortaRio.Services.Agent;

/// <summary>
/// 명령 훅에 주입할 환경 변수를 구성합니다.
/// Claude Code 방식: CLAUDE_TOOL_NAME, CLAUDE_FILE_PATH, CLAUDE_ENV_FILE 등.
/// </summary>
public static class HookEnvironmentBuilder
{
    /// <summary>
    /// 훅 컨텍스트로부터 환경 변수 딕셔너리를 생성합니다.
    /// </summary>
    public static Dictionary<string, string> Build(HookContext context)
    {
        // These three keys are always set, even when their values are empty strings; every other
        // key is added only when its source value is non-empty.
        var env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["AX_SESSION_ID"] = context.SessionId,
            ["AX_HOOK_EVENT"] = context.Event.ToString(),
            ["AX_CWD"] = context.WorkFolder,
        };

        // Claude Code 호환 환경 변수
        if (!string.IsNullOrEmpty(context.ToolName))
        {
            env["AX_TOOL_NAME"] = context.ToolName;
            env["CLAUDE_TOOL_NAME"] = context.ToolName; // Claude Code 호환
        }

        if (!string.IsNullOrEmpty(context.ToolInput))
        {
            env["AX_TOOL_INPUT"] = context.ToolInput;
            env["CLAUDE_TOOL_INPUT"] = context.ToolInput;
        }

        // Tool output goes only under an AX_ name and is cut to 4000 chars; the user prompt below
        // is cut to 2000.
        if (!string.IsNullOrEmpty(context.ToolOutput))
        {
            // 출력은 길 수 있으므로 앞부분만 전달 (환경 변수 크기 제한 고려)
            env["AX_TOOL_OUTPUT"] = Truncate(context.ToolOutput, 4000);
        }

        // 도구 입력에서 파일 경로 추출 (Claude Code CLAUDE_FILE_PATH 호환)
        var filePath = ExtractFilePath(context.ToolName, context.ToolInput);
        if (!string.IsNullOrEmpty(filePath))
        {
            env["AX_FILE_PATH"] = filePath;
            env["CLAUDE_FILE_PATH"] = filePath; // Claude Code 호환
        }

        // 변경된 파일 경로
        if (!string.IsNullOrEmpty(context.ChangedFilePath))
        {
            env["AX_CHANGED_FILE"] = context.ChangedFilePath;
        }

        // CwdChanged 이벤트: 환경 변수 영속화 파일 경로
        if (context.Event == HookEventKind.CwdChanged)
        {
            // For session abc this is env_abc.txt in an TortaRio folder under the temp path. Only
            // the folder is created here; the file itself is not.
            var envFile = Path.Combine(Path.GetTempPath(), "TortaRio", $"env_{context.SessionId}.txt");
            var envDir = Path.GetDirectoryName(envFile);
            if (!string.IsNullOrEmpty(envDir) && !Directory.Exists(envDir))
                Directory.CreateDirectory(envDir);

            env["CLAUDE_ENV_FILE"] = envFile; // Claude Code 호환
            env["AX_ENV_FILE"] = envFile;
        }

        // 사용자 프롬프트
        if (!string.IsNullOrEmpty(context.UserMessage))
        {
            env["AX_USER_PROMPT"] = Truncate(context.UserMessage, 2000);
        }

        return env;
    }

    /// <summary>
    /// 도구 이름과 입력으로부터 파일 경로를 추출합니다.
    /// </summary>
    private static string? ExtractFilePath(string? toolName, string? toolInput)
    {
        // A missing tool name or input, a tool outside the five file tools, malformed JSON, or a
        // non-string value all end in null, so no file-path variables are set.
        if (string.IsNullOrEmpty(toolName) || string.IsNullOrEmpty(toolInput))
            return null;

        // 파일 관련 도구에서 path/file_path 파라미터 추출
        if (toolName is "file_write" or "file_edit" or "script_create" or "file_manage" or "file_read")
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(toolInput);
                // When the input has both keys, path wins over file_path.
                if (doc.RootElement.TryGetProperty("path", out var p))
                    return p.GetString();
                if (doc.RootElement.TryGetProperty("file_path", out var fp))
                    return fp.GetString();
            }
            catch { /* ignore */ }
        }

        return null;
    }

    /// <summary>
    /// Cuts by UTF-16 char count: a 4500-char output keeps its first 4000 chars, and text at or
    /// under the limit is returned unchanged.
    /// </summary>
    private static string Truncate(string text, int maxLength) =>
        text.Length <= maxLength ? text : text[..maxLength];
}
