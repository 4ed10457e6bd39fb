/*
 * Computes an MD5, SHA-1, SHA-256 or SHA-512 digest of either inline text or a file's bytes and
 * returns it as lowercase hex with a short label. In file mode a relative path is joined to the
 * work folder. The path must pass the context's allow check and exist. In text mode the string is
 * hashed as UTF-8.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>파일/텍스트 해시 계산 (MD5, SHA1, SHA256, SHA512).</summary>
public class HashTool : IAgentTool
{
    public string Name => "hash_tool";
    public string Description => "Compute hash digests for text or files. Supports MD5, SHA1, SHA256, SHA512. Use 'text' mode for inline text or 'file' mode for file path.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new Dictionary<string, ToolProperty>
        {
            ["mode"] = new ToolProperty { Type = "string", Description = "Input mode", Enum = new List<string> { "text", "file" } },
            ["input"] = new ToolProperty { Type = "string", Description = "Text to hash or file path" },
            ["algorithm"] = new ToolProperty { Type = "string", Description = "Hash algorithm (default: sha256)", Enum = new List<string> { "md5", "sha1", "sha256", "sha512" } },
        },
        Required = new List<string> { "mode", "input" },
    };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        var mode = args.GetProperty("mode").GetString() ?? "text";
        var input = args.GetProperty("input").GetString() ?? "";
        var algoName = args.TryGetProperty("algorithm", out var ag) ? ag.GetString() ?? "sha256" : "sha256";

        try
        {
            byte[] data;
            string source;

            if (mode == "file")
            {
                // The allow check runs before the existence check, so a disallowed path reports
                // access denied whether or not the file exists.
                var path = Path.IsPathRooted(input) ? input : Path.Combine(context.WorkFolder, input);
                if (!context.IsPathAllowed(path))
                    return Task.FromResult(ToolResult.Fail($"Access denied: {path}"));
                if (!File.Exists(path))
                    return Task.FromResult(ToolResult.Fail($"File not found: {path}"));
                // The whole file is loaded into memory before hashing.
                data = File.ReadAllBytes(path);
                source = Path.GetFileName(path);
            }
            else
            {
                data = Encoding.UTF8.GetBytes(input);
                // The label reports the UTF-8 byte count, not characters; "abc" is labelled text
                // (3 bytes), while a Hangul syllable takes 3 bytes each.
                source = $"text ({data.Length} bytes)";
            }

            using HashAlgorithm algo = algoName.ToLowerInvariant() switch
            {
                "md5" => MD5.Create(),
                "sha1" => SHA1.Create(),
                "sha256" => SHA256.Create(),
                "sha512" => SHA512.Create(),
                _ => SHA256.Create(),
            };

            // Any algorithm name outside the four falls back to SHA-256 in the switch above.
            var hash = algo.ComputeHash(data);
            // BitConverter yields pairs like AB-CD; removing dashes and lowercasing gives abcd, so
            // SHA-256 output is always 64 hex characters.
            var hex = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();

            var label = algo switch { MD5 => "MD5", SHA1 => "SHA1", SHA512 => "SHA512", _ => "SHA256" };
            return Task.FromResult(ToolResult.Ok($"{label}({source}):\n{hex}"));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ToolResult.Fail($"해시 오류: {ex.Message}"));
        }
    }
}
