/*
 * Detects a text file's encoding through TextFileCodec, or rewrites the file in another encoding
 * (utf-8, utf-8-bom, utf-16, cp949/euc-kr) after the write permission.
 */
using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>파일 인코딩 감지/변환 도구.</summary>
public class EncodingTool : IAgentTool
{
    public string Name => "encoding_tool";
    public string Description => "Detect a text file's encoding, or convert it to another encoding (utf-8, utf-8-bom, utf-16, cp949).";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["action"] = new() { Type = "string", Description = "detect | convert", Enum = ["detect", "convert"] },
            ["path"] = new() { Type = "string", Description = "Text file path" },
            ["target"] = new() { Type = "string", Description = "Target encoding for convert: utf-8, utf-8-bom, utf-16, cp949" },
        },
        Required = ["action", "path"],
    };

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        var action = args.SafeTryGetProperty("action", out var a) ? a.SafeGetString() ?? "" : "";
        var path = args.SafeTryGetProperty("path", out var p) ? p.SafeGetString() ?? "" : "";
        var fullPath = FileReadTool.ResolvePath(path, context.WorkFolder);
        if (!context.IsPathAllowed(fullPath)) return ToolResult.Fail($"경로 접근 차단: {fullPath}");
        if (!File.Exists(fullPath)) return ToolResult.Fail($"파일이 존재하지 않습니다: {fullPath}");

        var read = TextFileCodec.ReadAllText(fullPath);
        var current = $"{read.Encoding.WebName}{(read.HasBom ? " (BOM)" : "")}";
        if (action == "detect")
            return ToolResult.Ok($"{fullPath}: {current}, {read.Text.Length:N0}자");
        if (action != "convert") return ToolResult.Fail($"알 수 없는 action: {action} (detect | convert)");

        var target = args.SafeTryGetProperty("target", out var t) ? (t.SafeGetString() ?? "").ToLowerInvariant() : "";
        Encoding? encoding = target switch
        {
            "utf-8" or "utf8" => TextFileCodec.Utf8NoBom,
            "utf-8-bom" or "utf8bom" => new UTF8Encoding(true),
            "utf-16" or "utf16" or "unicode" => Encoding.Unicode,
            "cp949" or "euc-kr" or "ks_c_5601-1987" => TextFileCodec.Legacy(),
            _ => null,
        };
        if (encoding == null) return ToolResult.Fail($"지원하지 않는 인코딩: {target}");
        if (!await context.CheckWritePermissionAsync(Name, fullPath)) return ToolResult.Fail($"쓰기 권한 거부: {fullPath}");

        await File.WriteAllTextAsync(fullPath, read.Text, encoding, ct);
        return ToolResult.Ok($"{fullPath}: {current} → {target}", fullPath);
    }
}
