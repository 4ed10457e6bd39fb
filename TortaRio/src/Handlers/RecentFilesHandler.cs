/*
 * Reads the shortcut files in the user's Windows Recent folder, newest first, and turns each one
 * into a launcher entry named after the shortcut without its .lnk suffix. It then filters them by
 * a case-insensitive substring of the query. GetItemsAsync gets the list through GetRecentFiles,
 * which keeps a static ten-second cache shared by all instances. ExecuteAsync opens the stored
 * shortcut path through the shell.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// recent [파일명] — Windows 최근 파일 목록 빠른 접근.
/// %APPDATA%\Microsoft\Windows\Recent\*.lnk 에서 최근 파일 읽기.
/// </summary>
public class RecentFilesHandler : IActionHandler
{
    public string? Prefix => "recent";
    public PluginMetadata Metadata => new("RecentFiles", "최근 파일 — recent 뒤에 검색어 입력", "1.0", "AX");

    private static readonly string RecentFolder =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     "Microsoft", "Windows", "Recent");

    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Null until the first scan completes; it holds the scan time and the list, so repeated
    /// keystrokes within CacheTtl reuse one directory read. Because it is static, every handler
    /// instance shares it.
    /// </summary>
    private static (DateTime At, List<(string Name, string Path, DateTime When)> Files)? _cache;

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();

        var files = GetRecentFiles();
        var filtered = string.IsNullOrWhiteSpace(q)
            ? files
            : files.Where(f => f.Name.Contains(q, StringComparison.OrdinalIgnoreCase));

        // Filtering runs over at most 100 cached shortcuts, and only the first 20 matches, in
        // newest-first order, are shown.
        var items = filtered.Take(20).Select(f => new LauncherItem(
            Title: f.Name,
            Subtitle: $"{f.When:yyyy-MM-dd HH:mm}  ·  Enter로 열기",
            Data: f.Path,
            Symbol: GetSymbol(f.Name))).ToList();

        // The fallback entry carries no Data, so ExecuteAsync ignores it when it is chosen.
        if (!items.Any())
            items.Add(new LauncherItem(
                string.IsNullOrWhiteSpace(q) ? "최근 파일 없음" : $"검색 결과 없음",
                string.IsNullOrWhiteSpace(q) ? "Windows Recent 폴더가 비어 있습니다" : $"'{q}' 파일을 최근 목록에서 찾을 수 없습니다",
                Symbol: "\uE946"));

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Data is the shortcut's own full path, not a resolved target, and shell execution passes
        // the .lnk to Windows to open. A file deleted since the scan is skipped without any
        // message.
        if (item.Data is string path && File.Exists(path))
        {
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
            catch (Exception ex) { LogService.Warn($"최근 파일 열기 실패: {ex.Message}"); }
        }
        return Task.CompletedTask;
    }

    private static List<(string Name, string Path, DateTime When)> GetRecentFiles()
    {
        // Within the TTL the same list instance is returned, so callers must not modify it.
        if (_cache.HasValue && DateTime.Now - _cache.Value.At < CacheTtl)
            return _cache.Value.Files;

        var list = new List<(string, string, DateTime)>();
        try
        {
            // A missing folder returns an empty list without caching it, so the next call checks
            // the folder again.
            if (!Directory.Exists(RecentFolder)) return list;

            // .lnk 파일 → 실제 파일 경로는 .lnk 내부에 있으므로 이름에서 .lnk 제거
            var lnkFiles = Directory.GetFiles(RecentFolder, "*.lnk")
                .Select(p => new FileInfo(p))
                .OrderByDescending(f => f.LastWriteTime)
                .Take(100)
                .ToList();

            foreach (var f in lnkFiles)
            {
                // .lnk 파일명은 보통 "원본파일명.확장자.lnk" 형식
                string nameWithoutLnk = Path.GetFileNameWithoutExtension(f.Name); // 원본파일명.확장자
                // 실제 타겟 경로는 간편하게 알 수 없으므로 이름만 사용
                list.Add((nameWithoutLnk, f.FullName, f.LastWriteTime));
            }
        }
        catch (Exception ex) { LogService.Warn($"최근 파일 목록 읽기 실패: {ex.Message}"); }

        // This line is also reached after a caught exception, so a partial or empty list is cached
        // for the TTL.
        _cache = (DateTime.Now, list);
        return list;
    }

    private static string GetSymbol(string name)
    {
        // A name with no extension gets the default symbol.
        var ext = Path.GetExtension(name).ToLowerInvariant();
        return ext switch
        {
            ".exe" or ".msi"          => "\uECAA",
            ".xlsx" or ".xls" or ".csv" => "\uE8A5",
            ".docx" or ".doc"         => "\uE8A5",
            ".pptx" or ".ppt"         => "\uE8A5",
            ".pdf"                    => "\uE8A5",
            ".txt" or ".md" or ".log" => "\uE8D2",
            ".jpg" or ".jpeg" or ".png" or ".gif" or ".webp" or ".bmp" => "\uEB9F",
            _ => "\uE8A5",
        };
    }
}
