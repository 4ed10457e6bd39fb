/*
 * Prepares a local image for a multimodal model without calling the model itself. The tool
 * resolves and checks the path, reads the file, enforces the type and size limits, and
 * Base64-encodes the bytes. It then returns a text result that embeds the image, and optionally a
 * second image for comparison, inside IMAGE_BASE64 markers, followed by a task-specific prompt.
 * Access goes through AgentContext.IsPathAllowed, so the same blocklists and work-folder limit
 * apply as for other file tools.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>
/// 로컬 이미지 파일을 LLM 멀티모달 API에 전달하여 이미지 분석/캡셔닝.
/// 차트, 스크린샷, 다이어그램 등을 설명하거나 텍스트를 추출합니다.
/// </summary>
public class ImageAnalyzeTool : IAgentTool
{
    public string Name => "image_analyze";
    public string Description =>
        "Analyze an image using LLM multimodal vision. " +
        "Tasks: describe (general description), extract_text (OCR-like text extraction), " +
        "extract_data (extract structured data like tables/charts from image), " +
        "compare (compare two images and describe differences).";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["image_path"] = new() { Type = "string", Description = "Path to the image file (.png, .jpg, .jpeg, .bmp, .gif, .webp)." },
            ["task"] = new() { Type = "string", Description = "Analysis task: describe, extract_text, extract_data, compare. Default: describe", Enum = ["describe", "extract_text", "extract_data", "compare"] },
            ["compare_path"] = new() { Type = "string", Description = "Path to second image for comparison (only used with task=compare)." },
            ["question"] = new() { Type = "string", Description = "Optional specific question about the image." },
            ["language"] = new() { Type = "string", Description = "Response language: ko (Korean), en (English). Default: ko" },
        },
        Required = ["image_path"],
    };

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct)
    {
        // image_path is the only required argument; the other three default to "describe", an
        // empty question and "ko".
        var imagePath = args.GetProperty("image_path").GetString() ?? "";
        var task = args.TryGetProperty("task", out var taskEl) ? taskEl.GetString() ?? "describe" : "describe";
        var question = args.TryGetProperty("question", out var qEl) ? qEl.GetString() ?? "" : "";
        var language = args.TryGetProperty("language", out var langEl) ? langEl.GetString() ?? "ko" : "ko";

        // 경로 해석
        var fullPath = FileReadTool.ResolvePath(imagePath, context.WorkFolder);
        // The access check runs before the existence check, so a blocked path is rejected without
        // reporting whether the file exists.
        if (!context.IsPathAllowed(fullPath))
            return ToolResult.Fail($"경로 접근 차단: {fullPath}");
        if (!File.Exists(fullPath))
            return ToolResult.Fail($"파일 없음: {fullPath}");

        // 확장자 확인
        var ext = Path.GetExtension(fullPath).ToLowerInvariant();
        if (!IsImageExtension(ext))
            return ToolResult.Fail($"지원하지 않는 이미지 형식: {ext}");

        // 이미지 base64 인코딩
        var imageBytes = await File.ReadAllBytesAsync(fullPath, ct);
        var base64 = Convert.ToBase64String(imageBytes);
        // IsImageExtension has already limited ext to the six listed types, so the fallback arm is
        // not reached here.
        var mimeType = ext switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".bmp" => "image/bmp",
            _ => "image/png",
        };

        // The limit is 10 × 1024 × 1024 = 10,485,760 bytes, checked after the whole file has
        // already been read into memory.
        if (imageBytes.Length > 10 * 1024 * 1024) // 10MB limit
            return ToolResult.Fail("이미지 크기가 10MB를 초과합니다.");

        // 비교 이미지
        string? compareBase64 = null;
        string? compareMime = null;
        // The second image is optional: if compare_path is absent, missing or not allowed, the
        // result silently carries only the first image.
        if (task == "compare" && args.TryGetProperty("compare_path", out var cpEl))
        {
            var comparePath = FileReadTool.ResolvePath(cpEl.GetString() ?? "", context.WorkFolder);
            if (File.Exists(comparePath) && context.IsPathAllowed(comparePath))
            {
                if (!IsImageExtension(Path.GetExtension(comparePath).ToLowerInvariant()))
                    return ToolResult.Fail($"지원하지 않는 이미지 형식: {Path.GetExtension(comparePath)}");
                var compareBytes = await File.ReadAllBytesAsync(comparePath, ct);
                if (compareBytes.Length > 10 * 1024 * 1024) // 10MB limit
                    return ToolResult.Fail("이미지 크기가 10MB를 초과합니다.");
                compareBase64 = Convert.ToBase64String(compareBytes);
                var compareExt = Path.GetExtension(comparePath).ToLowerInvariant();
                compareMime = compareExt switch
                {
                    ".png" => "image/png",
                    ".jpg" or ".jpeg" => "image/jpeg",
                    ".gif" => "image/gif",
                    ".webp" => "image/webp",
                    ".bmp" => "image/bmp",
                    _ => "image/png",
                };
            }
        }

        // 프롬프트 구성
        var langPrompt = language == "en" ? "Respond in English." : "한국어로 응답하세요.";
        // question is used only by the describe/default branch; an unrecognized task value also
        // lands there.
        var prompt = task switch
        {
            "extract_text" => $"이 이미지에서 모든 텍스트를 추출하세요. 원본 레이아웃을 최대한 유지하세요. {langPrompt}",
            "extract_data" => $"이 이미지에서 구조화된 데이터를 추출하세요. 테이블, 차트, 그래프 등의 데이터를 CSV 또는 JSON 형식으로 변환하세요. 차트의 경우 각 항목의 값을 추정하세요. {langPrompt}",
            "compare" => $"두 이미지를 비교하고 차이점을 설명하세요. {langPrompt}",
            _ => !string.IsNullOrEmpty(question) ? $"{question} {langPrompt}" : $"이 이미지의 내용을 상세하게 설명하세요. 주요 요소, 텍스트, 레이아웃, 색상 등을 포함하세요. {langPrompt}",
        };

        // 이미지 데이터를 도구 결과로 반환
        var info = new StringBuilder();
        info.AppendLine($"🖼 이미지 분석 준비 완료");
        info.AppendLine($"  파일: {Path.GetFileName(fullPath)}");
        // Integer division, so a 1,536-byte file reports "1KB" and anything under 1,024 bytes
        // reports "0KB".
        info.AppendLine($"  크기: {imageBytes.Length / 1024}KB");
        info.AppendLine($"  형식: {mimeType}");
        info.AppendLine($"  작업: {task}");
        info.AppendLine();
        // The image travels inside the text result, wrapped in a marker that carries its MIME
        // type, e.g. "[IMAGE_BASE64:image/png]…[/IMAGE_BASE64]".
        info.AppendLine($"[IMAGE_BASE64:{mimeType}]{base64}[/IMAGE_BASE64]");
        if (compareBase64 != null)
            info.AppendLine($"[IMAGE_BASE64:{compareMime}]{compareBase64}[/IMAGE_BASE64]");
        info.AppendLine();
        info.AppendLine($"분석 프롬프트: {prompt}");

        return ToolResult.Ok(info.ToString());
    }

    /// <summary>
    /// Matches the extension list given in the image_path schema description.
    /// </summary>
    private static bool IsImageExtension(string ext) => ext switch
    {
        ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".webp" => true,
        _ => false,
    };
}
