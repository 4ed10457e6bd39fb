/*
 * Searches the text of one file, or of every matching file under a folder, for a regex and returns
 * each hit as a line number and the line, grouped under per-file headers. ExecuteAsync reads the
 * arguments, resolves the path and builds one Regex. It then walks the candidate files and skips
 * disallowed and binary ones. Output goes into a single StringBuilder until 100 matches are
 * collected. A summary header is added at the end. IsBinaryFile is a pure extension test used as a
 * filter inside that loop.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>
/// 파일 내용 정규식 검색 도구. Claude의 Grep에 해당.
/// 패턴 매칭 결과를 파일 경로 + 라인 번호 + 매칭 텍스트로 반환합니다.
/// </summary>
public class GrepTool : IAgentTool
{
    public string Name => "grep";
    public string Description =>
        "Search file contents for a pattern (regex supported). " +
        "Returns matching lines with file paths and line numbers.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["pattern"] = new() { Type = "string", Description = "Search pattern (regex supported)" },
            ["path"] = new() { Type = "string", Description = "File or directory to search in. Optional, defaults to work folder." },
            ["glob"] = new() { Type = "string", Description = "File pattern filter (e.g. '*.cs', '*.json'). Optional." },
            ["context_lines"] = new() { Type = "integer", Description = "Number of context lines before/after each match (0-5). Default 0." },
            ["case_sensitive"] = new() { Type = "boolean", Description = "Case-sensitive search. Default false (case-insensitive)." },
        },
        Required = new() { "pattern" }
    };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct)
    {
        var pattern = args.GetProperty("pattern").GetString() ?? "";
        var searchPath = args.TryGetProperty("path", out var p) ? p.GetString() ?? "" : "";
        var globPattern = args.TryGetProperty("glob", out var g) ? g.GetString() ?? "" : "";
        // context_lines is clamped to 0..5, so 9 becomes 5 and -1 becomes 0; when it is 0 neither
        // context lines nor the --- separators are written.
        var contextLines = args.TryGetProperty("context_lines", out var cl) ? Math.Clamp(cl.GetInt32(), 0, 5) : 0;
        var caseSensitive = args.TryGetProperty("case_sensitive", out var cs) && cs.GetBoolean();

        // An empty path searches the whole work folder; any other path is resolved through
        // FileReadTool.ResolvePath against the work folder. Only an empty result fails here, while
        // a path that does not exist fails after the regex is built.
        var baseDir = string.IsNullOrEmpty(searchPath) ? context.WorkFolder : FileReadTool.ResolvePath(searchPath, context.WorkFolder);
        if (string.IsNullOrEmpty(baseDir))
            return Task.FromResult(ToolResult.Fail("작업 폴더가 설정되지 않았습니다."));

        try
        {
            var options = RegexOptions.Compiled | (caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
            // The five-second timeout bounds each match call. A timeout inside a file's read loop
            // is caught by that file's own catch, so only that file is skipped. A malformed
            // pattern throws RegexParseException here and gets its own failure message.
            var regex = new Regex(pattern, options, TimeSpan.FromSeconds(5));
            var effectiveGlob = string.IsNullOrEmpty(globPattern) ? "*" : globPattern;

            // 검색 대상 파일 수집
            IEnumerable<string> files;
            // A path naming a file is searched alone and the glob is ignored; a directory is
            // walked recursively with the glob, which defaults to every file.
            if (File.Exists(baseDir))
                files = new[] { baseDir };
            else if (Directory.Exists(baseDir))
                files = Directory.EnumerateFiles(baseDir, effectiveGlob, new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    IgnoreInaccessible = true,
                    MatchType = MatchType.Win32,
                    AttributesToSkip = 0
                });
            else
                return Task.FromResult(ToolResult.Fail($"경로가 존재하지 않습니다: {baseDir}"));

            var sb = new StringBuilder();
            const int maxMatches = 100;
            int matchCount = 0;
            int fileCount = 0;

            foreach (var file in files)
            {
                if (ct.IsCancellationRequested) break;
                // Files outside the allowed paths, and binary files below, are skipped silently
                // and count toward neither the file total nor the match total.
                if (!context.IsPathAllowed(file)) continue;

                // 바이너리 파일 건너뛰기
                if (IsBinaryFile(file)) continue;

                try
                {
                    // The whole file is read as UTF-8; any read or match failure jumps to the
                    // empty catch and the file contributes nothing.
                    var lines = File.ReadAllLines(file, Encoding.UTF8);
                    bool fileHeaderPrinted = false;

                    for (int i = 0; i < lines.Length && matchCount < maxMatches; i++)
                    {
                        if (!regex.IsMatch(lines[i])) continue;

                        if (!fileHeaderPrinted)
                        {
                            // The header is written only when a file's first match is found, so
                            // files with no hits print nothing. The path is relative to the work
                            // folder when that folder exists, otherwise absolute.
                            var relPath = Directory.Exists(context.WorkFolder)
                                ? Path.GetRelativePath(context.WorkFolder, file)
                                : file;
                            sb.AppendLine($"\n{relPath}:");
                            fileHeaderPrinted = true;
                            fileCount++;
                        }

                        // 컨텍스트 줄 (이전)
                        if (contextLines > 0)
                        {
                            for (int ci = Math.Max(0, i - contextLines); ci < i; ci++)
                                sb.AppendLine($"  {ci + 1}  {lines[ci].TrimEnd()}");
                        }

                        // 매칭 줄
                        sb.AppendLine($"  {i + 1}: {lines[i].TrimEnd()}");

                        // 컨텍스트 줄 (이후)
                        if (contextLines > 0)
                        {
                            for (int ci = i + 1; ci <= Math.Min(lines.Length - 1, i + contextLines); ci++)
                                sb.AppendLine($"  {ci + 1}  {lines[ci].TrimEnd()}");
                            sb.AppendLine("  ---");
                        }

                        matchCount++;
                    }
                }
                catch { /* 읽기 실패 건너뜀 */ }

                // The inner loop stops at 100 matches and this break stops the file walk too.
                // Cancellation also breaks out, and whatever was found so far is still returned as
                // success.
                if (matchCount >= maxMatches) break;
            }

            if (matchCount == 0)
                return Task.FromResult(ToolResult.Ok($"패턴 '{pattern}'에 일치하는 결과가 없습니다."));

            // For example 3 files and 100 matches give a header with 3 and 100 plus the
            // limit-reached note.
            var header = $"{fileCount}개 파일에서 {matchCount}개 일치{(matchCount >= maxMatches ? " (제한 도달)" : "")}:";
            return Task.FromResult(ToolResult.Ok(header + sb.ToString()));
        }
        catch (RegexParseException)
        {
            return Task.FromResult(ToolResult.Fail($"잘못된 정규식 패턴: {pattern}"));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ToolResult.Fail($"검색 실패: {ex.Message}"));
        }
    }

    private static bool IsBinaryFile(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        // Binary detection looks only at the lowercased extension, so content is never inspected
        // and a file with an unlisted extension is always read as text.
        return ext is ".exe" or ".dll" or ".zip" or ".7z" or ".rar" or ".tar" or ".gz"
            or ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".ico" or ".webp"
            or ".pdf" or ".docx" or ".xlsx" or ".pptx" or ".mp3" or ".mp4" or ".avi"
            or ".mov" or ".mkv" or ".psd" or ".msi" or ".iso" or ".bin" or ".dat" or ".db";
    }
}
