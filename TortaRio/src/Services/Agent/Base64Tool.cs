/*
 * An agent tool that Base64- or URL-encodes and decodes text, or Base64-encodes a file inside the
 * work folder. ExecuteAsync reads the action and optional text from the JSON arguments, dispatches
 * synchronously and wraps the outcome in a completed task. The file action goes through
 * EncodeFile, which resolves the path, checks that it lies under the work folder, enforces a 5 MB
 * cap and shortens long output. Exceptions raised during dispatch become ToolResult.Fail.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

public class Base64Tool : IAgentTool
{
    public string Name => "base64_tool";
    public string Description => "Encode or decode Base64 and URL strings. " +
        "Actions: 'b64encode' — encode text to Base64; 'b64decode' — decode Base64 to text; " +
        "'urlencode' — URL-encode text; 'urldecode' — URL-decode text; " +
        "'b64file' — encode a file to Base64 (max 5MB).";

    /// <summary>
    /// A new schema object is built on each access; only action is required, while text and
    /// file_path are checked per action.
    /// </summary>
    public ToolParameterSchema Parameters => new()
    {
        Properties = new Dictionary<string, ToolProperty>
        {
            ["action"] = new() { Type = "string", Description = "Action to perform", Enum = ["b64encode", "b64decode", "urlencode", "urldecode", "b64file"] },
            ["text"] = new() { Type = "string", Description = "Text to encode/decode" },
            ["file_path"] = new() { Type = "string", Description = "File path for b64file action" },
        },
        Required = ["action"],
    };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        var action = args.GetProperty("action").GetString() ?? "";
        // Missing or null text becomes an empty string, so encoding nothing returns an empty
        // result instead of failing.
        var text = args.TryGetProperty("text", out var t) ? t.GetString() ?? "" : "";

        try
        {
            var result = action switch
            {
                "b64encode" => ToolResult.Ok(Convert.ToBase64String(Encoding.UTF8.GetBytes(text))),
                "b64decode" => ToolResult.Ok(Encoding.UTF8.GetString(Convert.FromBase64String(text))),
                "urlencode" => ToolResult.Ok(Uri.EscapeDataString(text)),
                "urldecode" => ToolResult.Ok(Uri.UnescapeDataString(text)),
                "b64file" => EncodeFile(args, context),
                _ => ToolResult.Fail("Unknown action: " + action),
            };
            return Task.FromResult(result);
        }
        catch (FormatException)
        {
            // Malformed Base64 in b64decode lands here with a fixed message; decoded bytes that
            // are not valid UTF-8 do not throw but produce replacement characters.
            return Task.FromResult(ToolResult.Fail("Invalid Base64 string"));
        }
        catch (Exception ex)
        {
            // Any other error, for example an I/O failure while reading the file, is reported with
            // its message.
            return Task.FromResult(ToolResult.Fail("오류: " + ex.Message));
        }
    }

    private static ToolResult EncodeFile(JsonElement args, AgentContext context)
    {
        if (!args.TryGetProperty("file_path", out var fp))
            return ToolResult.Fail("'file_path' is required for b64file action");

        var path = fp.GetString() ?? "";
        // Relative paths are joined to the work folder before normalizing, so "data/a.bin"
        // resolves under it.
        if (!Path.IsPathRooted(path)) path = Path.Combine(context.WorkFolder, path);

        // An empty work folder falls back to the process's current directory as the allowed root.
        var baseDir = Path.GetFullPath(string.IsNullOrEmpty(context.WorkFolder) ? "." : context.WorkFolder);
        // Normalizing after joining collapses ".." segments, so the folder check compares the
        // resolved form.
        path = Path.GetFullPath(path);
        if (!IsInsideFolder(path, baseDir))
            return ToolResult.Fail("Path is outside the work folder: " + path);

        if (!File.Exists(path))
            return ToolResult.Fail("File not found: " + path);

        var info = new FileInfo(path);
        // 5 * 1024 * 1024 = 5,242,880 bytes; the message reports the size in whole KB.
        if (info.Length > 5 * 1024 * 1024)
            return ToolResult.Fail($"File too large ({info.Length / 1024}KB). Max 5MB.");

        var bytes = File.ReadAllBytes(path);
        // Base64 uses 4 characters per 3 bytes, so any file above 7500 bytes (more than 10000
        // characters) returns only the length and the first 500 characters.
        var b64 = Convert.ToBase64String(bytes);

        // Truncate if huge
        if (b64.Length > 10000)
            return ToolResult.Ok($"Base64 ({b64.Length} chars, first 500):\n{b64[..500]}...");

        return ToolResult.Ok(b64);
    }

    private static bool IsInsideFolder(string fullPath, string baseDir)
    {
        // A trailing separator is ensured so that a base of C:\work does not accept C:\work2\file;
        // the prefix comparison ignores case.
        var root = baseDir.EndsWith(Path.DirectorySeparatorChar) || baseDir.EndsWith(Path.AltDirectorySeparatorChar)
            ? baseDir
            : baseDir + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }
}
