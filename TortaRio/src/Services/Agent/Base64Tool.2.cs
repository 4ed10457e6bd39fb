/*
 * Implements an agent tool that converts text to and from Base64 or URL percent-encoding, and
 * encodes one file under the work folder to Base64. ExecuteAsync reads the action and the optional
 * text from the JSON arguments and dispatches through a switch. Each result is wrapped in an
 * already-completed Task, since no step awaits anything. The b64file branch passes the raw
 * arguments and context to EncodeFile, which resolves and bounds the path before reading. Errors
 * inside the switch become failure results rather than escaping exceptions.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>
/// Base64 인코딩/디코딩 도구.
/// </summary>
public class Base64Tool : IAgentTool
{
    public string Name => "base64_tool";
    public string Description => "Encode or decode Base64 and URL strings. Actions: 'b64encode' — encode text to Base64; 'b64decode' — decode Base64 to text; 'urlencode' — URL-encode text; 'urldecode' — URL-decode text; 'b64file' — encode a file to Base64 (max 5MB).";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["action"] = new() { Type = "string", Description = "Action to perform", Enum = new() { "b64encode", "b64decode", "urlencode", "urldecode", "b64file" } },
            ["text"] = new() { Type = "string", Description = "Text to encode/decode" },
            ["file_path"] = new() { Type = "string", Description = "File path for b64file action" },
        },
        Required = new() { "action" }
    };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        var action = args.GetProperty("action").GetString() ?? "";
        // A missing or null 'text' becomes an empty string, so the encode actions return an empty
        // result for it instead of failing.
        var text = args.TryGetProperty("text", out var t) ? t.GetString() ?? "" : "";

        try
        {
            return Task.FromResult(action switch
            {
                "b64encode" => ToolResult.Ok(Convert.ToBase64String(Encoding.UTF8.GetBytes(text))),
                "b64decode" => ToolResult.Ok(Encoding.UTF8.GetString(Convert.FromBase64String(text))),
                "urlencode" => ToolResult.Ok(Uri.EscapeDataString(text)),
                "urldecode" => ToolResult.Ok(Uri.UnescapeDataString(text)),
                "b64file" => EncodeFile(args, context),
                _ => ToolResult.Fail($"Unknown action: {action}")
            });
        }
        catch (FormatException)
        {
            // Convert.FromBase64String throws FormatException on malformed input, such as a length
            // that is not a multiple of four, so b64decode reports it with a fixed message.
            return Task.FromResult(ToolResult.Fail("Invalid Base64 string"));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ToolResult.Fail($"오류: {ex.Message}"));
        }
    }

    private static ToolResult EncodeFile(JsonElement args, AgentContext context)
    {
        if (!args.TryGetProperty("file_path", out var fp))
            return ToolResult.Fail("'file_path' is required for b64file action");

        var path = fp.GetString() ?? "";
        // A relative path is taken as relative to the work folder, and GetFullPath then collapses
        // any '..' segments so the prefix test compares the real target.
        if (!Path.IsPathRooted(path)) path = Path.Combine(context.WorkFolder, path);
        path = Path.GetFullPath(path);
        // The root always ends in exactly one separator, so a sibling folder such as C:\work2 does
        // not pass as inside C:\work. An empty work folder falls back to the current directory.
        var root = Path.GetFullPath(string.IsNullOrEmpty(context.WorkFolder) ? "." : context.WorkFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            return ToolResult.Fail($"Path is outside the work folder: {path}");
        if (!File.Exists(path)) return ToolResult.Fail($"File not found: {path}");

        var info = new FileInfo(path);
        // 5_242_880 bytes is 5 × 1024 × 1024, the 5MB limit. The message reports the size in whole
        // KB.
        if (info.Length > 5_242_880) return ToolResult.Fail($"File too large ({info.Length / 1024}KB). Max 5MB.");

        // Base64 output is 4 characters per 3 bytes. A 9,000-byte file gives 12,000 characters,
        // which exceeds 10,000, so only the first 500 characters and the length are returned.
        var base64 = Convert.ToBase64String(File.ReadAllBytes(path));
        // 너무 긴 경우 앞부분만 표시
        return base64.Length > 10_000
            ? ToolResult.Ok($"Base64 ({base64.Length} chars, first 500):\n{base64[..500]}...")
            : ToolResult.Ok(base64);
    }
}
