/*
 * Finds file names in a chat message, loads the matching files and formats them as a Markdown
 * block for an agent message. ExtractFileReferences runs four regexes (@mentions, absolute paths,
 * quoted and backticked names). It gathers their matches into one case-insensitive set and keeps
 * entries whose extension appears in CodeExtensions. ResolveAndLoadAsync resolves each reference
 * against the work folder and skips missing, oversized or unreadable files. BuildContextInjection
 * then turns the loaded pairs into fenced sections, and each step's output type matches the next
 * step's input.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace TortaRio.Services.Agent;

/// <summary>사용자 메시지에서 파일 참조를 감지하고 자동으로 컨텍스트에 포함시킵니다.</summary>
public static class AutoContextCollector
{
    // 파일 경로 감지 패턴: @file.cs, `path/to/file.ts`, "file.py"
    private static readonly Regex AtMentionPattern = new(@"@([\w./\\-]+\.\w+)", RegexOptions.Compiled);

    private static readonly Regex AbsolutePathPattern = new(
        @"[A-Za-z]:\\[\w\\./\s-]+\.\w+|/[\w/.-]+\.\w+",
        RegexOptions.Compiled);

    /// <summary>
    /// Only one alternative can match, so exactly one of groups 1 and 2 succeeds, which the loop
    /// below picks between; extensions are limited to 1 to 10 word characters.
    /// </summary>
    private static readonly Regex QuotedFilePattern = new(
        @"""([\w./\\-]+\.\w{1,10})""|'([\w./\\-]+\.\w{1,10})'",
        RegexOptions.Compiled);

    private static readonly Regex BacktickFilePattern = new(
        @"`([\w./\\-]+\.\w{1,10})`",
        RegexOptions.Compiled);

    /// <summary>
    /// Compared against Path.GetExtension, which returns the text after the last dot: ".gitignore"
    /// matches, but a bare "Dockerfile" has no extension and is dropped.
    /// </summary>
    private static readonly HashSet<string> CodeExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".cs", ".py", ".js", ".ts", ".tsx", ".jsx", ".java", ".cpp", ".c", ".h",
        ".go", ".rs", ".rb", ".php", ".swift", ".kt", ".scala", ".dart", ".vue",
        ".svelte", ".html", ".css", ".scss", ".json", ".xml", ".yaml", ".yml",
        ".toml", ".ini", ".md", ".txt", ".sql", ".sh", ".bat", ".ps1", ".dockerfile",
        ".gitignore",
    };

    /// <summary>사용자 메시지에서 참조된 파일 경로들을 추출합니다.</summary>
    public static IReadOnlyList<string> ExtractFileReferences(string userMessage)
    {
        if (string.IsNullOrWhiteSpace(userMessage))
            return [];

        // A case-insensitive set, so "Foo.cs" and "foo.cs" found by different patterns count once;
        // the result follows set enumeration, not message order.
        var results = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 1. @file.cs 패턴
        foreach (Match m in AtMentionPattern.Matches(userMessage))
            results.Add(m.Groups[1].Value.TrimStart('@'));

        // 2. 절대 경로
        foreach (Match m in AbsolutePathPattern.Matches(userMessage))
            results.Add(m.Value.Trim());

        // 3. 따옴표 내 파일명
        foreach (Match m in QuotedFilePattern.Matches(userMessage))
        {
            var val = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
            if (!string.IsNullOrEmpty(val)) results.Add(val);
        }

        // 4. 백틱 내 파일명
        foreach (Match m in BacktickFilePattern.Matches(userMessage))
            results.Add(m.Groups[1].Value);

        // 코드 확장자인 것만 필터
        return results.Where(f =>
        {
            var ext = Path.GetExtension(f);
            return CodeExtensions.Contains(ext);
        }).ToList();
    }

    /// <summary>작업 폴더 기준으로 파일 경로를 해석하여 내용을 로드합니다.</summary>
    public static async Task<IReadOnlyList<(string Path, string Content)>> ResolveAndLoadAsync(
        IEnumerable<string> references, string workFolder, int maxFileSizeBytes = 32768)
    {
        var results = new List<(string Path, string Content)>();

        foreach (var reference in references)
        {
            // Any exception, such as an invalid path built from regex output, skips only that
            // reference, so the result can be shorter than the input with no reason given.
            try
            {
                // Rooted references are used unchanged; others are joined to workFolder, so
                // "src/a.cs" with C:\proj becomes C:\proj\src/a.cs.
                var fullPath = Path.IsPathRooted(reference)
                    ? reference
                    : Path.Combine(workFolder, reference);

                if (!File.Exists(fullPath))
                    continue;

                var fileInfo = new FileInfo(fullPath);
                // Default limit of 32768 bytes: a 40 KB file is skipped entirely rather than
                // truncated.
                if (fileInfo.Length > maxFileSizeBytes)
                    continue;

                var content = await File.ReadAllTextAsync(fullPath, Encoding.UTF8);
                results.Add((fullPath, content));
            }
            catch (Exception)
            {
                // 읽을 수 없는 파일은 건너뜁니다.
            }
        }

        return results;
    }

    /// <summary>파일 내용을 Agent 메시지에 삽입하기 위한 컨텍스트 텍스트로 변환합니다.</summary>
    public static string BuildContextInjection(IReadOnlyList<(string Path, string Content)> files)
    {
        // With no files, returns an empty string rather than a heading with no sections.
        if (files.Count == 0)
            return string.Empty;

        var sb = new StringBuilder("## 참조된 파일 컨텍스트\n\n");

        // The 8000-character display cut below is separate from the 32768-byte load limit, so a
        // file between those sizes is loaded in full but shown only in part.
        foreach (var (path, content) in files)
        {
            var fileName = Path.GetFileName(path);
            var ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
            sb.AppendLine($"### `{fileName}`");
            // The lowercased extension becomes the fence's language tag; for example, "Main.CS"
            // gives a cs fence.
            sb.AppendLine($"```{ext}");

            // 너무 긴 파일은 앞부분만
            if (content.Length > 8000)
                sb.AppendLine(content[..8000] + "\n... (이하 생략)");
            else
                sb.AppendLine(content);

            sb.AppendLine("```");
            sb.AppendLine();
        }

        return sb.ToString();
    }
}
