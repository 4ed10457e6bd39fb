/*
 * Keeps tool output within a size limit. Apply returns short output unchanged. Longer output is
 * written whole to a file under the system temp folder and replaced by a head-and-tail preview
 * that names that file; if the write fails, the output is simply cut at the limit.
 * CleanupOldResults later deletes those spill files by age, and ToolResultSizeInfo carries the
 * outcome back to the caller.
 */
using System.IO;

namespace TortaRio.Services.Agent;

/// <summary>
/// 도구 결과 크기 관리 — 대용량 결과를 디스크에 저장하고 미리보기만 반환합니다.
/// 컨텍스트 윈도우 보호를 위해 도구 출력 크기를 제한합니다.
/// </summary>
public static class ToolResultSizer
{
    /// <summary>기본 최대 출력 크기 (50KB).</summary>
    public const int DefaultMaxChars = 50000;

    /// <summary>미리보기 앞부분 크기.</summary>
    private const int PreviewHeadChars = 2000;

    /// <summary>미리보기 뒷부분 크기.</summary>
    private const int PreviewTailChars = 1000;

    /// <summary>
    /// 도구 결과 출력의 크기를 제한합니다.
    /// 임계값을 초과하는 경우 전체 결과를 임시 파일에 저장하고 미리보기만 반환합니다.
    /// </summary>
    /// <param name="output">원본 출력 문자열.</param>
    /// <param name="toolName">도구 이름 (파일명에 사용).</param>
    /// <param name="maxChars">최대 허용 문자 수.</param>
    /// <returns>크기 조정 결과.</returns>
    public static ToolResultSizeInfo Apply(string output, string toolName, int maxChars = DefaultMaxChars)
    {
        // Null or empty output, or anything at or under the limit, passes through untouched with
        // WasTruncated false.
        if (string.IsNullOrEmpty(output) || output.Length <= maxChars)
        {
            return new ToolResultSizeInfo
            {
                Output = output,
                WasTruncated = false,
            };
        }

        // 임시 디렉토리에 스필오버 파일 저장
        var tempDir = Path.Combine(Path.GetTempPath(), "TortaRio", "tool-results");
        if (!Directory.Exists(tempDir))
            Directory.CreateDirectory(tempDir);

        // The tool name, a local timestamp and eight hex characters of a new GUID keep names
        // distinct, even for calls made in the same second.
        var fileName = $"{toolName}_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid().ToString("N")[..8]}.txt";
        var filePath = Path.Combine(tempDir, fileName);

        try
        {
            // The full text is written to disk first, so the preview only ever names a file that
            // was written successfully.
            File.WriteAllText(filePath, output, System.Text.Encoding.UTF8);
        }
        catch (Exception)
        {
            // 파일 저장 실패 시 단순 잘림
            return new ToolResultSizeInfo
            {
                Output = output[..maxChars] + $"\n\n[결과가 {output.Length:#,0}자로 잘렸습니다 (최대 {maxChars:#,0}자)]",
                WasTruncated = true,
            };
        }

        // 미리보기 생성 (앞부분 + 뒷부분)
        var head = output[..PreviewHeadChars];
        // With the default limit, a 60,000-character output keeps its first 2,000 and last 1,000
        // characters, and the marker reports 57,000 omitted.
        var tail = output[^PreviewTailChars..];
        var preview = $"""
            {head}

            ... [{output.Length:#,0}자 중 {output.Length - PreviewHeadChars - PreviewTailChars:#,0}자 생략] ...

            {tail}

            [전체 결과: {filePath}]
            [file_read 도구로 전체 내용을 읽을 수 있습니다]
            """;

        return new ToolResultSizeInfo
        {
            Output = preview,
            WasTruncated = true,
            SpilloverFilePath = filePath,
            OriginalLength = output.Length,
        };
    }

    /// <summary>
    /// 오래된 스필오버 파일을 정리합니다.
    /// </summary>
    /// <param name="maxAge">최대 보관 기간.</param>
    public static void CleanupOldResults(TimeSpan? maxAge = null)
    {
        // Uses a 24-hour retention window when no age is given.
        var age = maxAge ?? TimeSpan.FromHours(24);
        var tempDir = Path.Combine(Path.GetTempPath(), "TortaRio", "tool-results");
        if (!Directory.Exists(tempDir)) return;

        try
        {
            foreach (var file in Directory.GetFiles(tempDir, "*.txt"))
            {
                // A file's age is judged by its UTC creation time against the current UTC time
                // minus the window.
                if (File.GetCreationTimeUtc(file) < DateTime.UtcNow - age)
                {
                    // A file that can't be deleted, for example one still open, is skipped so the
                    // rest of the sweep continues.
                    try { File.Delete(file); } catch (Exception) { }
                }
            }
        }
        catch (Exception) { }
    }
}

/// <summary>도구 결과 크기 조정 결과.</summary>
public class ToolResultSizeInfo
{
    /// <summary>최종 출력 문자열 (잘린 경우 미리보기 포함).</summary>
    public string Output { get; init; } = "";

    /// <summary>잘림 발생 여부.</summary>
    public bool WasTruncated { get; init; }

    /// <summary>전체 결과가 저장된 임시 파일 경로 (잘림 시).</summary>
    public string? SpilloverFilePath { get; init; }

    /// <summary>원본 출력 크기 (문자 수).</summary>
    public int OriginalLength { get; init; }
}
