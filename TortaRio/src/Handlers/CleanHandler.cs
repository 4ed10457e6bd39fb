/*
 * Builds launcher entries for a "clean" command and carries out the cleanup picked from them.
 * GetItemsAsync measures the temp folder, the app log folder and Downloads files older than 30
 * days, and returns items whose Data is a two-element (action, path) tuple. ExecuteAsync reads
 * that tuple back and dispatches on the action string, so every action name produced here must
 * match one of its cases. Deletions run on a worker thread via Task.Run and report their counts
 * through the notification service. The size and count helpers catch I/O errors and return zero or
 * an empty list, so a missing folder shows as 0 B.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// clean — 시스템 정리 도우미.
/// 임시 파일 · 휴지통 · 다운로드 · 로그를 정리합니다.
///
/// 사용법:
///   clean                             → 정리 가능 항목 요약
///   clean temp                        → 임시 파일 정리
///   clean recycle                     → 휴지통 비우기
///   clean downloads                   → 다운로드 폴더에서 30일 이상 된 파일 목록
///   clean logs                        → TortaRio 로그 정리
///   clean all                         → temp + recycle + logs 한 번에
/// </summary>
public class CleanHandler : IActionHandler
{
    public string? Prefix => "clean";

    public PluginMetadata Metadata => new(
        Id:   "Clean",
        Name: "Clean",
        Description: "시스템 정리 — 임시 파일 · 휴지통 · 다운로드 · 로그",
        Version: "1.0",
        Author: "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // Trimming and lowercasing means "Temp " and "TEMP" both reach the temp case below.
        var q = query.Trim().ToLowerInvariant();
        var items = new List<LauncherItem>();

        if (string.IsNullOrWhiteSpace(q))
        {
            // 전체 요약 — 각 항목 크기 계산
            long tempSize = GetDirSize(Path.GetTempPath());
            long recycleSize = GetRecycleBinSize();
            long downloadOld = GetOldDownloadsSize(30);
            long logSize = GetDirSize(GetAppLogPath());
            // The header total includes old downloads, but the "clean all" entry below leaves them
            // out because downloads are only listed, never deleted.
            long total = tempSize + recycleSize + downloadOld + logSize;

            // Header rows carry null Data, so ExecuteAsync returns immediately when one is chosen.
            items.Add(new LauncherItem($"정리 가능  {FormatBytes(total)}", "항목을 선택하거나 clean all 로 모두 정리",
                null, null, null, Symbol: "\uE74D"));

            items.Add(MakeCleanItem("temp",      "\uE8B6", "임시 파일 (%TEMP%)",           tempSize));
            items.Add(MakeCleanItem("recycle",   "\uE74D", "휴지통",                       recycleSize));
            items.Add(MakeCleanItem("downloads", "\uE896", "다운로드 (30일 이상)",         downloadOld));
            items.Add(MakeCleanItem("logs",      "\uE9D9", "TortaRio 로그 파일",          logSize));

            items.Add(new LauncherItem("clean all", $"temp + recycle + logs 한 번에 정리  ({FormatBytes(tempSize + recycleSize + logSize)})",
                null, ("clean_all", ""), null, Symbol: "\uE74D"));

            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // The whole trimmed query is matched, so extra words such as "temp now" land in the
        // default hint row.
        switch (q)
        {
            case "temp":
            {
                var tempPath = Path.GetTempPath();
                long size = GetDirSize(tempPath);
                // Counted with the same recursive options as GetDirSize, so size and count
                // describe the same set of files.
                int fileCount = SafeCountFiles(tempPath);
                items.Add(new LauncherItem(
                    $"임시 파일 정리  {FormatBytes(size)}",
                    $"{fileCount}개 파일  ·  {tempPath}",
                    null, ("clean_temp", tempPath), null, Symbol: "\uE8B6"));
                break;
            }
            case "recycle":
            {
                long size = GetRecycleBinSize();
                items.Add(new LauncherItem(
                    $"휴지통 비우기  {FormatBytes(size)}",
                    "복구 불가능합니다. Enter로 실행",
                    null, ("clean_recycle", ""), null, Symbol: "\uE74D"));
                break;
            }
            case "downloads":
            {
                var dlPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // Downloads is taken as the UserProfile folder plus "Downloads", the same rule
                // MakeCleanItem and GetOldDownloadsSize use.
                dlPath = Path.Combine(dlPath, "Downloads");
                var oldFiles = GetOldFiles(dlPath, 30);
                // GetOldFiles already sorts by size descending, so Take(15) below shows the 15
                // largest old files.
                long size = oldFiles.Sum(f => f.Length);
                items.Add(new LauncherItem(
                    $"다운로드 30일 이상 파일  {FormatBytes(size)}",
                    $"{oldFiles.Count}개 파일",
                    null, ("list_downloads", dlPath), null, Symbol: "\uE896"));
                foreach (var f in oldFiles.Take(15))
                    items.Add(new LauncherItem(
                        f.Name,
                        $"{FormatBytes(f.Length)}  ·  {f.LastWriteTime:MM-dd HH:mm}",
                        null, ("open_file", f.FullName), null, Symbol: "\uE8A5"));
                break;
            }
            case "logs":
            {
                var logPath = GetAppLogPath();
                long size = GetDirSize(logPath);
                int fileCount = SafeCountFiles(logPath);
                items.Add(new LauncherItem(
                    $"TortaRio 로그 정리  {FormatBytes(size)}",
                    $"{fileCount}개 파일  ·  {logPath}",
                    null, ("clean_logs", logPath), null, Symbol: "\uE9D9"));
                break;
            }
            case "all":
            {
                // Same three sources as clean_all in ExecuteAsync: temp, recycle bin and logs,
                // without downloads.
                long total = GetDirSize(Path.GetTempPath()) + GetRecycleBinSize() + GetDirSize(GetAppLogPath());
                items.Add(new LauncherItem(
                    $"모두 정리  {FormatBytes(total)}",
                    "temp + recycle + logs  ·  Enter로 실행",
                    null, ("clean_all", ""), null, Symbol: "\uE74D"));
                break;
            }
            default:
                items.Add(new LauncherItem("서브커맨드", "temp · recycle · downloads · logs · all",
                    null, null, null, Symbol: "\uE946"));
                break;
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public async Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Rows without a two-element tuple, such as headers and hints, are ignored, and an unknown
        // action string falls through the switch with no effect.
        if (item.Data is not ITuple t || t.Length != 2) return;
        var action = t[0] as string;

        switch (action)
        {
            case "clean_temp":
            {
                var path = t[1] as string;
                if (path is null) break;
                // The token only keeps the work from starting; once running, CleanDirectory does
                // not check it, and a cancel before start makes the await throw.
                await Task.Run(() =>
                {
                    int deleted = CleanDirectory(path, recursive: false);
                    Services.NotificationService.Notify("정리 완료", $"임시 파일 {deleted}개 삭제");
                }, ct);
                break;
            }
            case "clean_recycle":
                await Task.Run(() =>
                {
                    EmptyRecycleBin();
                    Services.NotificationService.Notify("정리 완료", "휴지통을 비웠습니다.");
                }, ct);
                break;
            case "clean_logs":
            {
                var path = t[1] as string;
                if (path is null) break;
                await Task.Run(() =>
                {
                    int deleted = CleanDirectory(path, recursive: true);
                    Services.NotificationService.Notify("정리 완료", $"로그 파일 {deleted}개 삭제");
                }, ct);
                break;
            }
            case "clean_all":
                await Task.Run(() =>
                {
                    // Runs temp, recycle bin, then logs in sequence; per-file delete errors are
                    // skipped inside CleanDirectory, but an exception raised while enumerating a
                    // folder ends the task before the later steps and the notification.
                    int tmp = CleanDirectory(Path.GetTempPath(), recursive: false);
                    EmptyRecycleBin();
                    int logs = CleanDirectory(GetAppLogPath(), recursive: true);
                    Services.NotificationService.Notify("모두 정리 완료",
                        $"임시 {tmp}개, 로그 {logs}개 삭제, 휴지통 비움");
                }, ct);
                break;
            case "list_downloads":
            {
                var path = t[1] as string;
                if (path is not null)
                    try { Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true }); } catch { }
                break;
            }
            case "open_file":
            {
                var path = t[1] as string;
                if (path is not null)
                    try { Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true }); } catch { }
                break;
            }
        }
    }

    // ─── 헬퍼 ──────────────────────────────────────────────────────────────

    private static LauncherItem MakeCleanItem(string sub, string icon, string label, long size)
    {
        var cmd = $"clean {sub}";
        // Recycle gets an empty path because clean_recycle reads nothing from the tuple.
        var path = sub switch
        {
            "temp" => Path.GetTempPath(),
            "logs" => GetAppLogPath(),
            "downloads" => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
            _ => ""
        };
        // "downloads" maps to list_downloads; the rest become clean_temp, clean_recycle and
        // clean_logs, which ExecuteAsync handles.
        var action = sub == "downloads" ? "list_downloads" : "clean_" + sub;
        return new LauncherItem(
            cmd,
            $"{label}  ·  {FormatBytes(size)}",
            null, (action, path), null, Symbol: icon);
    }

    private static long GetDirSize(string path)
    {
        if (!Directory.Exists(path)) return 0;
        try
        {
            // IgnoreInaccessible skips folders that cannot be opened, and AttributesToSkip = 0
            // includes hidden and system files that the default options would skip.
            return Directory.EnumerateFiles(path, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 })
                .Sum(f =>
                {
                    // A file that vanishes or cannot be read mid-walk contributes 0 instead of
                    // aborting the whole sum.
                    try { return new FileInfo(f).Length; } catch { return 0L; }
                });
        }
        catch { return 0; }
    }

    private static long GetRecycleBinSize()
    {
        try
        {
            // 실제 휴지통 용량 조회는 SHQueryRecycleBin 이 필요하므로 생략하고 0으로 표시
            return 0;
        }
        catch { return 0; }
    }

    private static long GetOldDownloadsSize(int olderThanDays)
    {
        try
        {
            var dlPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            dlPath = Path.Combine(dlPath, "Downloads");
            var files = GetOldFiles(dlPath, olderThanDays);
            return files.Sum(f => f.Length);
        }
        catch { return 0; }
    }

    private static List<FileInfo> GetOldFiles(string dir, int olderThanDays)
    {
        if (!Directory.Exists(dir)) return new List<FileInfo>();
        // Uses local LastWriteTime strictly before now minus N days; with N = 30, a file last
        // written 31 days ago qualifies and one written 29 days ago does not.
        var cutoff = DateTime.Now.AddDays(-olderThanDays);
        try
        {
            // Only the top level of the folder is scanned, and because the lazy query is
            // materialized by ToList inside the try, enumeration errors yield an empty list.
            return Directory.EnumerateFiles(dir)
                .Select(f => new FileInfo(f))
                .Where(fi => fi.LastWriteTime < cutoff)
                .OrderByDescending(fi => fi.Length)
                .ToList();
        }
        catch { return new List<FileInfo>(); }
    }

    private static int SafeCountFiles(string path)
    {
        if (!Directory.Exists(path)) return 0;
        try { return Directory.EnumerateFiles(path, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 }).Count(); }
        catch { return 0; }
    }

    /// <summary>폴더 안 파일들을 삭제합니다 (서브폴더 포함 여부 선택).</summary>
    private static int CleanDirectory(string path, bool recursive)
    {
        if (!Directory.Exists(path)) return 0;
        int deleted = 0;
        // Only files are removed; the folders themselves, and with TopDirectoryOnly any
        // subfolders, stay in place.
        var option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        foreach (var file in Directory.EnumerateFiles(path, "*", option))
        {
            // deleted counts only successful deletes, so locked or read-only files are skipped and
            // left out of the reported number.
            try { File.Delete(file); deleted++; }
            catch { /* 사용 중인 파일 건너뜀 */ }
        }
        return deleted;
    }

    /// <summary>Windows 휴지통을 비웁니다 (Shell32 P/Invoke).</summary>
    [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(IntPtr hwnd, string? pszRootPath, uint dwFlags);

    private static void EmptyRecycleBin()
    {
        try
        {
            // SHERB_NOCONFIRMATION=1 | SHERB_NOPROGRESSUI=2 | SHERB_NOSOUND=4 = 7
            SHEmptyRecycleBin(IntPtr.Zero, null, 7);
        }
        catch { }
    }

    private static string GetAppLogPath()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // For example, %APPDATA%\TortaRio\logs; the same path is used for measuring and for
        // cleaning.
        return Path.Combine(appData, "TortaRio", "logs");
    }

    /// <summary>
    /// Uses binary units: 1,500,000 bytes gives "1.4 MB", 3,000 gives "3 KB" since KB is rounded to
    /// whole numbers, and 1,000 stays "1000 B".
    /// </summary>
    private static string FormatBytes(long bytes) => bytes switch
    {
        >= 1_073_741_824 => $"{bytes / 1_073_741_824.0:F1} GB",
        >= 1_048_576     => $"{bytes / 1_048_576.0:F1} MB",
        >= 1_024         => $"{bytes / 1_024.0:F0} KB",
        _                => $"{bytes} B",
    };
}
