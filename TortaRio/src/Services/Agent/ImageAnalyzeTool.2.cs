/*
 * Packages an image for multimodal model analysis: it checks the requested path, reads the file
 * (plus an optional second file for comparison), base64-encodes it, and returns one text result.
 * In that result the data sits between [IMAGE_BASE64:mime] markers, followed by a task-specific
 * prompt. ExecuteAsync runs its checks in order: permission, existence, extension, then size. A
 * failed check returns ToolResult.Fail with a Korean message instead of throwing. The same
 * IsImageExtension test is used for both images.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>
/// LLM 멀티모달 이미지 분석 도구.
/// 이미지 파일을 base64로 인코딩하여 LLM 비전 분석에 쓸 데이터와 프롬프트로 반환한다.
/// 텍스트 추출(OCR), 이미지 설명, 데이터 시각화 분석 등 지원.
/// </summary>
public class ImageAnalyzeTool : IAgentTool
{
    public string Name => "image_analyze";
    public string Description =>
        "Analyze an image using LLM multimodal vision. " +
        "Tasks: describe (general description), extract_text (OCR-like text extraction), " +
        "extract_data (extract structured data like tables/charts from image), " +
        "compare (compare two images and describe differences).";

    /// <summary>
    /// Only image_path is required. Task lists four enum values, but ExecuteAsync also accepts any
    /// other string and falls through to the question or describe prompt.
    /// </summary>
    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["image_path"] = new() { Type = "string", Description = "Path to the image file (.png, .jpg, .jpeg, .bmp, .gif, .webp)." },
            ["task"] = new() { Type = "string", Description = "Analysis task: describe, extract_text, extract_data, compare. Default: describe",
                Enum = ["describe", "extract_text", "extract_data", "compare"] },
            ["compare_path"] = new() { Type = "string", Description = "Path to second image for comparison (only used with task=compare)." },
            ["question"] = new() { Type = "string", Description = "Optional specific question about the image." },
            ["language"] = new() { Type = "string", Description = "Response language: ko (Korean), en (English). Default: ko" },
        },
        Required = ["image_path"]
    };

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct)
    {
        // GetProperty throws if image_path is absent, unlike the optional arguments below. A JSON
        // null becomes an empty string.
        var imagePath = args.GetProperty("image_path").GetString() ?? "";
        // Each optional argument gets its default both when it is missing and when it is JSON
        // null.
        var task = args.TryGetProperty("task", out var tProp) ? tProp.GetString() ?? "describe" : "describe";
        var question = args.TryGetProperty("question", out var qProp) ? qProp.GetString() ?? "" : "";
        var language = args.TryGetProperty("language", out var langProp) ? langProp.GetString() ?? "ko" : "ko";

        // The permission check, the existence check and the error messages all use the resolved
        // path, not the raw argument.
        var fullPath = FileReadTool.ResolvePath(imagePath, context.WorkFolder);
        if (!context.IsPathAllowed(fullPath))
            return ToolResult.Fail($"경로 접근 차단: {fullPath}");
        if (!File.Exists(fullPath))
            return ToolResult.Fail($"파일 없음: {fullPath}");

        var ext = Path.GetExtension(fullPath).ToLowerInvariant();
        if (!IsImageExtension(ext))
            return ToolResult.Fail($"지원하지 않는 이미지 형식: {ext}");

        // 이미지를 base64로 인코딩
        var imageBytes = await File.ReadAllBytesAsync(fullPath, ct);
        var base64 = Convert.ToBase64String(imageBytes);
        // Only the six extensions accepted above reach this switch, so each of them has an
        // explicit case.
        var mimeType = ext switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".bmp" => "image/bmp",
            _ => "image/png",
        };

        // 크기 제한 (10MB)
        if (imageBytes.Length > 10 * 1024 * 1024)
            return ToolResult.Fail("이미지 크기가 10MB를 초과합니다.");

        // 비교 모드: 두 번째 이미지 로드
        string? base64_2 = null, mimeType_2 = null;
        // The second image is read only for task compare with compare_path given. If that file is
        // missing or not allowed, the block is skipped, and the result carries one marker under
        // the compare prompt.
        if (task == "compare" && args.TryGetProperty("compare_path", out var cpProp))
        {
            var comparePath = FileReadTool.ResolvePath(cpProp.GetString() ?? "", context.WorkFolder);
            if (File.Exists(comparePath) && context.IsPathAllowed(comparePath))
            {
                if (!IsImageExtension(Path.GetExtension(comparePath).ToLowerInvariant()))
                    return ToolResult.Fail($"지원하지 않는 이미지 형식: {Path.GetExtension(comparePath)}");
                var bytes2 = await File.ReadAllBytesAsync(comparePath, ct);
                // The limit is 10,485,760 bytes. Because the test is a strict >, a file of exactly
                // that size passes.
                if (bytes2.Length > 10 * 1024 * 1024)
                    return ToolResult.Fail("이미지 크기가 10MB를 초과합니다.");
                base64_2 = Convert.ToBase64String(bytes2);
                var ext2 = Path.GetExtension(comparePath).ToLowerInvariant();
                mimeType_2 = ext2 switch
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

        // 태스크별 프롬프트 생성
        var langInstruction = language == "en" ? "Respond in English." : "한국어로 응답하세요.";
        // The three named tasks ignore question. A question replaces only the default description
        // prompt, which also covers unknown task values. Example: question "What is the title?"
        // with language en gives "What is the title? Respond in English."
        var analysisPrompt = task switch
        {
            "extract_text" => $"이 이미지에서 모든 텍스트를 추출하세요. 원본 레이아웃을 최대한 유지하세요. {langInstruction}",
            "extract_data" => $"이 이미지에서 구조화된 데이터를 추출하세요. 테이블, 차트, 그래프 등의 데이터를 CSV 또는 JSON 형식으로 변환하세요. 차트의 경우 각 항목의 값을 추정하세요. {langInstruction}",
            "compare" => $"두 이미지를 비교하고 차이점을 설명하세요. {langInstruction}",
            _ when !string.IsNullOrEmpty(question) => $"{question} {langInstruction}",
            _ => $"이 이미지의 내용을 상세하게 설명하세요. 주요 요소, 텍스트, 레이아웃, 색상 등을 포함하세요. {langInstruction}",
        };

        // Base64 데이터를 메시지에 포함하여 반환
        var sb = new StringBuilder();
        sb.AppendLine($"🖼 이미지 분석 준비 완료");
        sb.AppendLine($"  파일: {Path.GetFileName(fullPath)}");
        // Integer division truncates, so 1,500 bytes shows as 1KB and anything under 1,024 bytes
        // shows as 0KB.
        sb.AppendLine($"  크기: {imageBytes.Length / 1024}KB");
        sb.AppendLine($"  형식: {mimeType}");
        sb.AppendLine($"  작업: {task}");
        sb.AppendLine();

        // LLM에게 전달할 이미지 데이터 마커
        sb.AppendLine($"[IMAGE_BASE64:{mimeType}]{base64}[/IMAGE_BASE64]");
        // The second marker follows the first, so the marker order matches image_path, then
        // compare_path.
        if (base64_2 != null)
            sb.AppendLine($"[IMAGE_BASE64:{mimeType_2}]{base64_2}[/IMAGE_BASE64]");
        sb.AppendLine();
        sb.AppendLine($"분석 프롬프트: {analysisPrompt}");

        return ToolResult.Ok(sb.ToString());
    }

    /// <summary>
    /// The comparison is exact, so callers lowercase the extension first. A file with no extension
    /// yields "" and is rejected.
    /// </summary>
    private static bool IsImageExtension(string ext) =>
        ext is ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".webp";
}
