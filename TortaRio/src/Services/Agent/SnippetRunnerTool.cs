/*
 * Writes a short code snippet to a temporary file and runs it with the language's interpreter:
 * python, node, or `dotnet run` on a single .cs file (a .NET 10 SDK runs file-based programs).
 * Returns the exit code and the combined output; the temporary folder is removed afterwards.
 */
using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>코드 실행 도구 — C#/Python/JavaScript 스니펫 즉시 실행.</summary>
public class SnippetRunnerTool : IAgentTool
{
    public string Name => "snippet_runner";
    public string Description => "Run a short code snippet and return its output. Languages: python, javascript, csharp.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["language"] = new() { Type = "string", Description = "Snippet language", Enum = ["python", "javascript", "csharp"] },
            ["code"] = new() { Type = "string", Description = "Source code to run" },
            ["timeout"] = new() { Type = "integer", Description = "Timeout in seconds. Default 30, max 120." },
        },
        Required = ["language", "code"],
    };

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        var language = args.SafeTryGetProperty("language", out var l) ? (l.SafeGetString() ?? "").ToLowerInvariant() : "";
        var code = args.SafeTryGetProperty("code", out var c) ? c.SafeGetString() ?? "" : "";
        var timeout = args.SafeTryGetProperty("timeout", out var t) ? Math.Clamp(t.SafeGetInt32(30), 1, 120) : 30;
        if (string.IsNullOrWhiteSpace(code)) return ToolResult.Fail("code가 필요합니다.");

        (string Ext, string Exe, string[] Args)? runner = language switch
        {
            "python" or "py" => (".py", OperatingSystem.IsWindows() ? "python" : "python3", []),
            "javascript" or "js" or "node" => (".js", "node", []),
            "csharp" or "c#" or "cs" => (".cs", "dotnet", ["run"]),
            _ => null,
        };
        if (runner is not var (ext, exe, runArgs))
            return ToolResult.Fail($"지원하지 않는 언어: {language} (python, javascript, csharp)");
        if (!await context.CheckWritePermissionAsync(Name, language))
            return ToolResult.Fail("코드 실행 권한 거부");

        var dir = Path.Combine(Path.GetTempPath(), "tortario-snippet-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        try
        {
            var file = Path.Combine(dir, "snippet" + ext);
            await File.WriteAllTextAsync(file, code, new UTF8Encoding(false), ct);
            var (exit, output) = await ToolProcess.RunAsync(exe, runArgs.Append(file), dir, timeout, ct);
            var text = $"[{language}] exit {exit}\n{output}";
            return exit == 0 ? ToolResult.Ok(text) : ToolResult.Fail(text);
        }
        catch (Exception ex)
        {
            return ToolResult.Fail($"스니펫 실행 실패: {ex.Message}");
        }
        finally
        {
            try { Directory.Delete(dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
