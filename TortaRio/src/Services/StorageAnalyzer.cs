/*
 * Measures and deletes the app's local data under the roaming AppData TortaRio folder, and
 * reports free space on the drive that holds the executable. Analyze fills a StorageReport with
 * per-category byte counts from GetFolderSize and GetFileSize, which report 0 for missing or
 * unreadable items instead of throwing. Cleanup deletes the chosen categories through CleanFolder
 * and returns the bytes it freed. FormatSize turns those counts into display text.
 */
using System.IO;

namespace TortaRio.Services;

/// <summary>
/// 디스크 사용량 분석 서비스 (WizTree 스타일).
/// TortaRio 데이터 폴더 + 전체 디스크 사용량 분석.
/// </summary>
public static class StorageAnalyzer
{
    /// <summary>
    /// Same folder SettingsService uses; settings.dat below is the file it writes.
    /// </summary>
    private static readonly string AppDataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TortaRio");

    /// <summary>전체 사용량 분석</summary>
    public static StorageReport Analyze()
    {
        var report = new StorageReport();

        // TortaRio 폴더별 용량
        report.Conversations = GetFolderSize(Path.Combine(AppDataDir, "conversations"));
        report.AuditLogs = GetFolderSize(Path.Combine(AppDataDir, "audit"));
        report.Logs = GetFolderSize(Path.Combine(AppDataDir, "logs"));
        report.CodeIndex = GetFolderSize(Path.Combine(AppDataDir, "code_index"));
        report.EmbeddingDb = GetFolderSize(Path.Combine(AppDataDir, "embeddings"));
        // Clipboard history and settings are single files; the other categories are folders summed
        // recursively.
        report.ClipboardHistory = GetFileSize(Path.Combine(AppDataDir, "clipboard_history.dat"));
        report.Plugins = GetFolderSize(Path.Combine(AppDataDir, "plugins"));
        report.Skills = GetFolderSize(Path.Combine(AppDataDir, "skills"));
        report.Settings = GetFileSize(Path.Combine(AppDataDir, "settings.dat"));

        // 드라이브 정보
        var exeDir = Path.GetDirectoryName(Environment.ProcessPath) ?? AppDataDir;
        // The drive comes from the executable's location, not from AppData, which is used only
        // when the process path is unknown. Any failure leaves DriveLabel empty and both space
        // values at 0.
        try
        {
            var root = Path.GetPathRoot(exeDir) ?? "C:";
            var drive = new DriveInfo(root);
            report.DriveLabel = $"{drive.Name}";
            report.DriveFreeSpace = drive.AvailableFreeSpace;
            report.DriveTotalSpace = drive.TotalSize;
        }
        catch { }

        return report;
    }

    /// <summary>정리 실행 (선택된 항목)</summary>
    public static long Cleanup(int retainDays, bool cleanConversations, bool cleanAuditLogs,
        bool cleanLogs, bool cleanCodeIndex, bool cleanClipboard)
    {
        long freed = 0;
        // Files last written before now minus retainDays are removed, so retainDays 30 keeps the
        // last 30 days. retainDays 0 empties the folder outright.
        var cutoff = DateTime.Now.AddDays(-retainDays);

        if (cleanConversations)
            freed += CleanFolder(Path.Combine(AppDataDir, "conversations"), cutoff, retainDays == 0);
        if (cleanAuditLogs)
            freed += CleanFolder(Path.Combine(AppDataDir, "audit"), cutoff, retainDays == 0);
        if (cleanLogs)
            freed += CleanFolder(Path.Combine(AppDataDir, "logs"), cutoff, retainDays == 0);
        // The code index is always wiped whole, whatever retainDays is.
        if (cleanCodeIndex)
            freed += CleanFolder(Path.Combine(AppDataDir, "code_index"), cutoff, true);
        if (cleanClipboard)
        {
            var file = Path.Combine(AppDataDir, "clipboard_history.dat");
            // Unlike the folder categories, an error deleting the clipboard file is not caught
            // here and reaches the caller.
            if (File.Exists(file))
            {
                freed += new FileInfo(file).Length;
                File.Delete(file);
            }
        }

        return freed;
    }

    /// <summary>폴더 전체 용량 계산</summary>
    private static long GetFolderSize(string path)
    {
        // A missing folder counts as 0. A file that vanishes or cannot be read mid-scan adds 0,
        // and an enumeration failure returns 0 for the whole folder.
        if (!Directory.Exists(path)) return 0;
        try
        {
            return Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
                .Sum(f =>
                {
                    try { return new FileInfo(f).Length; }
                    catch { return 0L; }
                });
        }
        catch { return 0; }
    }

    private static long GetFileSize(string path)
    {
        try { return File.Exists(path) ? new FileInfo(path).Length : 0; }
        catch { return 0; }
    }

    /// <summary>폴더 정리 (cutoff 이전 또는 전체 삭제)</summary>
    private static long CleanFolder(string path, DateTime cutoff, bool deleteAll)
    {
        if (!Directory.Exists(path)) return 0;
        long freed = 0;

        foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
        {
            try
            {
                var info = new FileInfo(file);
                // The size is read before the delete, while the file still exists.
                if (deleteAll || info.LastWriteTime < cutoff)
                {
                    freed += info.Length;
                    info.Delete();
                }
            }
            catch { }
        }

        // 빈 폴더 삭제 (deleteAll일 때만)
        if (deleteAll)
        {
            // Deleting and recreating the folder also removes the empty subfolders left behind,
            // and the folder itself still exists for later writes.
            try { Directory.Delete(path, true); Directory.CreateDirectory(path); }
            catch { }
        }

        return freed;
    }

    /// <summary>바이트를 읽기 쉬운 형식으로 변환</summary>
    public static string FormatSize(long bytes)
    {
        // Thresholds are powers of 1024: 1536 gives "1.5 KB", 1023 gives "1023 B", and GB uses two
        // decimals.
        return bytes switch
        {
            < 1024 => $"{bytes} B",
            < 1048576 => $"{bytes / 1024.0:F1} KB",
            < 1073741824 => $"{bytes / 1048576.0:F1} MB",
            _ => $"{bytes / 1073741824.0:F2} GB",
        };
    }
}

/// <summary>저장 공간 분석 보고서</summary>
public class StorageReport
{
    public long Conversations { get; set; }
    public long AuditLogs { get; set; }
    public long Logs { get; set; }
    public long CodeIndex { get; set; }
    public long EmbeddingDb { get; set; }
    public long ClipboardHistory { get; set; }
    public long Plugins { get; set; }
    public long Skills { get; set; }
    public long Settings { get; set; }
    public long DriveFreeSpace { get; set; }
    public long DriveTotalSpace { get; set; }
    public string DriveLabel { get; set; } = "";

    /// <summary>TortaRio 전체 사용량</summary>
    public long TotalAppUsage => Conversations + AuditLogs + Logs + CodeIndex +
                                 EmbeddingDb + ClipboardHistory + Plugins + Skills + Settings;
}
