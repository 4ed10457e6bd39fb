/*
 * Turns a typed filesystem path into launcher rows showing folder contents, and opens the chosen
 * row. GetItemsAsync expands a leading "~" and environment variables, then lists the directory
 * itself or, if the path is not a directory, its parent filtered by the last path segment.
 * ListDirectory builds the rows: a parent-folder row first, then up to 40 folders and 30 files in
 * name order. Each navigable row carries a FileBrowserEntry in its Data, and ExecuteAsync reads
 * that entry to open the folder in Explorer or start the file through the shell.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;

using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// "C:\Users" / "\\server\share" 입력 시 폴더/파일을 탐색해 항목으로 제공.
/// 경로 형식이 아니면 Task.FromResult(empty) 즉시 반환 → 딜레이 0.
/// </summary>
public class FileBrowserHandler : IActionHandler
{
    /// <summary>
    /// Matches a drive root such as "C:\", a UNC prefix "\\", a home prefix "~\" or "~/", or a
    /// leading "/". Only the start is tested, so "C:\no\such\dir" still counts as a path query.
    /// </summary>
    private static readonly Regex PathPattern =
        new(@"^([A-Za-z]:\\|\\\\|~\\|~\/|\/)",
            RegexOptions.Compiled);

    public string? Prefix => null; // 전역 핸들러 (경로 감지)
    public PluginMetadata Metadata => new("FileBrowser",
        "파일 탐색기 — 경로 입력 후 → 키로 탐색", "1.0", "AX");

    /// <summary>쿼리가 파일시스템 경로 패턴인지 확인.</summary>
    public static bool IsPathQuery(string query)
        => !string.IsNullOrEmpty(query) && PathPattern.IsMatch(query.Trim());

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // Expansion happens before the pattern test, but the test runs on the unexpanded trimmed
        // text, so "%TEMP%" alone is not treated as a path.
        var expanded = ExpandPath(query.Trim());

        // 경로 패턴이 아니면 즉시 반환
        if (!IsPathQuery(query.Trim()))
        {
            return Task.FromResult(Enumerable.Empty<LauncherItem>());
        }

        // 폴더면 내용 나열
        if (Directory.Exists(expanded))
        {
            // An existing directory is listed unfiltered.
            return Task.FromResult(ListDirectory(expanded));
        }

        // 파일이면 상위 폴더 내 동명 항목 나열 (부분 입력 지원)
        var parent = Path.GetDirectoryName(expanded);
        // For "C:\Us", the parent is "C:\" and the partial text is "us", so C:\ is listed with
        // only names containing "us". The comparison later is case-insensitive anyway.
        var partial = Path.GetFileName(expanded).ToLowerInvariant();
        if (parent != null && Directory.Exists(parent))
        {
            return Task.FromResult(ListDirectory(parent, partial));
        }

        // Reached when neither the path nor its parent is an existing directory; this row has no
        // Data, so executing it does nothing.
        return Task.FromResult(new[]{ new LauncherItem(
            "경로를 찾을 수 없습니다", expanded, null, null, null, "\uEA39") }.AsEnumerable());
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Only rows built by ListDirectory carry a FileBrowserEntry; error and placeholder rows
        // have null Data and fall through to the completed task.
        if (item.Data is FileBrowserEntry entry)
        {
            if (entry.IsFolder)
            {
                Process.Start(new ProcessStartInfo("explorer.exe", entry.Path)
                { UseShellExecute = true });
            }
            else if (item.Data is FileBrowserEntry { IsFolder: false })
            {
                Process.Start(new ProcessStartInfo(entry.Path) { UseShellExecute = true });
            }
        }
        return Task.CompletedTask;
    }

    // ─── Private ─────────────────────────────────────────────────────────────

    private static IEnumerable<LauncherItem> ListDirectory(string dir, string filter = "")
    {
        // If nothing but the parent row is produced, an "(빈 폴더)" placeholder is appended at the
        // end; the check recognises the parent row by its symbol.
        var items = new List<LauncherItem>();

        // 상위 폴더 이동
        var parent = Path.GetDirectoryName(dir.TrimEnd('\\', '/'));
        // Trailing separators are trimmed first so "C:\Users\" yields "C:\" rather than
        // "C:\Users". When GetDirectoryName gives null or empty, no parent row is added.
        if (!string.IsNullOrEmpty(parent))
            items.Add(new LauncherItem(".. (상위 폴더)", parent,
                IconCacheService.GetIconPath(parent, isDirectory: true),
                new FileBrowserEntry(parent, true), null, "\uE74A"));

        // Folders and files are filtered, sorted and capped separately, so a large directory shows
        // at most 70 entries with every folder ahead of every file.
        try
        {
            // 폴더 먼저, 파일 나중
            var dirs = Directory.GetDirectories(dir)
                .Where(d => string.IsNullOrEmpty(filter) ||
                    Path.GetFileName(d).Contains(filter, StringComparison.OrdinalIgnoreCase))
                .OrderBy(d => System.IO.Path.GetFileName(d), StringComparer.OrdinalIgnoreCase)
                .Take(40);

            var files = Directory.GetFiles(dir)
                .Where(f => string.IsNullOrEmpty(filter) ||
                    Path.GetFileName(f).Contains(filter, StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => System.IO.Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)
                .Take(30);

            foreach (var d in dirs)
            {
                var name = Path.GetFileName(d);
                items.Add(new LauncherItem(name, d,
                    IconCacheService.GetIconPath(d, isDirectory: true),
                    new FileBrowserEntry(d, true), null, "\uE8B7"));
            }

            foreach (var f in files)
            {
                var name = Path.GetFileName(f);
                var ext  = Path.GetExtension(f).ToLowerInvariant();
                // FileInfo.Length is read per listed file; an I/O error here lands in the generic
                // catch and replaces the rest of the listing with one error row.
                var size = FormatSize(new FileInfo(f).Length);
                items.Add(new LauncherItem(name, size + "  ·  " + ext.TrimStart('.') + " 파일",
                    IconCacheService.GetIconPath(f, isDirectory: false),
                    new FileBrowserEntry(f, false), null, ExtToSymbol(ext)));
            }
        }
        catch (UnauthorizedAccessException)
        {
            items.Add(new LauncherItem("접근 권한 없음", dir, null, null, null, "\uEA39"));
        }
        catch (Exception ex)
        {
            items.Add(new LauncherItem("읽기 오류", ex.Message, null, null, null, "\uEA39"));
        }

        // 비어있으면 안내
        if (items.Count == 0 || (items.Count == 1 && items[0].Symbol == "\uE74A"))
            items.Add(new LauncherItem("(빈 폴더)", dir, null, null, null, "\uE8B7"));

        return items;
    }

    private static string ExpandPath(string path)
    {
        // "~\Docs" becomes "%USERPROFILE%\Docs" before expansion, giving the user's profile folder
        // plus "\Docs".
        if (path.StartsWith("~")) path = "%USERPROFILE%" + path[1..];
        return Environment.ExpandEnvironmentVariables(path);
    }

    /// <summary>
    /// Each band is below the next power of 1024; for example, 1536 bytes gives "1.5 KB" and
    /// 5,242,880 bytes gives "5.0 MB". The long literal keeps the GB threshold from overflowing
    /// int.
    /// </summary>
    private static string FormatSize(long bytes)
        => bytes switch
        {
            < 1024         => $"{bytes} B",
            < 1024 * 1024  => $"{bytes / 1024.0:F1} KB",
            < 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024):F1} MB",
            _              => $"{bytes / (1024.0 * 1024 * 1024):F1} GB"
        };

    /// <summary>
    /// Matching is exact, so callers pass a lowercased extension with its dot; anything unlisted
    /// gets the default symbol.
    /// </summary>
    private static string ExtToSymbol(string ext) => ext switch
    {
        ".exe" or ".msi"             => "\uECAA",
        ".pdf"                       => "\uEA90",
        ".doc" or ".docx"            => "\uE8A5",
        ".xls" or ".xlsx"            => "\uE9F9",
        ".ppt" or ".pptx"            => "\uE8A5",
        ".zip" or ".rar" or ".7z"    => "\uED25",
        ".mp4" or ".mkv" or ".avi"   => "\uE714",
        ".mp3" or ".wav" or ".flac"  => "\uE767",
        ".png" or ".jpg" or ".gif" or ".jpeg" => "\uEB9F",
        ".txt" or ".log" or ".md"   => "\uE8A5",
        ".cs" or ".py" or ".js" or ".ts" => "\uE8A5",
        ".lnk"                       => "\uE71B",
        _                            => "\uE7C3"
    };
}

/// <summary>파일 브라우저 항목 데이터.</summary>
public record FileBrowserEntry(string Path, bool IsFolder);
