/*
 * Measures how much disk space each data category under the roaming AppData TortaRio folder uses,
 * and deletes selected categories by age. Analyze fills a StorageReport from recursive folder sums
 * and single-file sizes, plus free and total space on the drive that holds the executable. Cleanup
 * removes files older than a retention cutoff and returns the bytes it counted as freed.
 * FormatSize turns byte counts into display strings. Missing folders or files count as zero, and
 * most per-file errors are swallowed so a single unreadable file does not stop the scan.
 */
using System;
using System.IO;
using System.Linq;

namespace TortaRio.Services;

/// <summary>
/// 저장 공간 분석 서비스.
/// 설정 폴더, 로그, 세션 등 디스크 사용량을 측정합니다.
/// </summary>
public static class StorageAnalyzer
{
    private static readonly string AppDataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TortaRio");

    public static StorageReport Analyze()
    {
        var report = new StorageReport();

        // 대화 내역
        var convDir = Path.Combine(AppDataDir, "conversations");
        report.Conversations = GetFolderSize(convDir);

        // 감사 로그
        var auditDir = Path.Combine(AppDataDir, "audit");
        report.AuditLogs = GetFolderSize(auditDir);

        // 일반 로그
        var logDir = Path.Combine(AppDataDir, "logs");
        report.Logs = GetFolderSize(logDir);

        // 코드 인덱스
        var codeIndexDir = Path.Combine(AppDataDir, "code_index");
        report.CodeIndex = GetFolderSize(codeIndexDir);

        // 임베딩 DB
        var embeddingDir = Path.Combine(AppDataDir, "embeddings");
        report.EmbeddingDb = GetFolderSize(embeddingDir);

        // 클립보드 히스토리
        var clipFile = Path.Combine(AppDataDir, "clipboard_history.dat");
        report.ClipboardHistory = GetFileSize(clipFile);

        // 플러그인
        var pluginDir = Path.Combine(AppDataDir, "plugins");
        report.Plugins = GetFolderSize(pluginDir);

        // 스킬
        var skillDir = Path.Combine(AppDataDir, "skills");
        report.Skills = GetFolderSize(skillDir);

        // 설정
        var settingsFile = Path.Combine(AppDataDir, "settings.dat");
        report.Settings = GetFileSize(settingsFile);

        // 디스크 정보
        var exeDir = Path.GetDirectoryName(Environment.ProcessPath) ?? AppDataDir;
        try
        {
            // If DriveInfo throws, the drive fields keep their defaults of 0 and an empty label.
            var drive = new DriveInfo(Path.GetPathRoot(exeDir) ?? "C:");
            report.DriveLabel = drive.Name;
            report.DriveFreeSpace = drive.AvailableFreeSpace;
            report.DriveTotalSpace = drive.TotalSize;
        }
        catch { }

        return report;
    }

    /// <summary>지정된 항목을 정리합니다. 정리된 바이트 수를 반환합니다.</summary>
    public static long Cleanup(int retainDays, bool cleanConversations, bool cleanAuditLogs,
        bool cleanLogs, bool cleanCodeIndex, bool cleanClipboard)
    {
        long freed = 0;
        // For example, retainDays 7 removes files last written more than seven days ago.
        // retainDays 0 switches the three folder categories below to deleting everything.
        var cutoff = DateTime.Now.AddDays(-retainDays);

        if (cleanConversations)
            freed += CleanFolder(Path.Combine(AppDataDir, "conversations"), cutoff, retainDays == 0);

        if (cleanAuditLogs)
            freed += CleanFolder(Path.Combine(AppDataDir, "audit"), cutoff, retainDays == 0);

        if (cleanLogs)
            freed += CleanFolder(Path.Combine(AppDataDir, "logs"), cutoff, retainDays == 0);

        // The code index is always wiped completely, whatever retainDays is.
        if (cleanCodeIndex)
            freed += CleanFolder(Path.Combine(AppDataDir, "code_index"), cutoff, true);

        // The clipboard history file is deleted outright, regardless of its age.
        if (cleanClipboard)
        {
            var clipFile = Path.Combine(AppDataDir, "clipboard_history.dat");
            if (File.Exists(clipFile))
            {
                freed += new FileInfo(clipFile).Length;
                File.Delete(clipFile);
            }
        }

        return freed;
    }

    private static long GetFolderSize(string path)
    {
        if (!Directory.Exists(path)) return 0;
        try
        {
            // Files that throw while being read count as 0 bytes. An error during enumeration
            // itself makes the whole folder report 0.
            return Directory.EnumerateFiles(path, "*", System.IO.SearchOption.AllDirectories)
                .Sum(f => { try { return new FileInfo(f).Length; } catch { return 0L; } });
        }
        catch { return 0; }
    }

    private static long GetFileSize(string path)
    {
        try { return File.Exists(path) ? new FileInfo(path).Length : 0; }
        catch { return 0; }
    }

    /// <summary>
    /// Files are matched recursively by last write time against cutoff, or all files when deleteAll
    /// is set. Files that cannot be read or deleted are skipped.
    /// </summary>
    private static long CleanFolder(string path, DateTime cutoff, bool deleteAll)
    {
        if (!Directory.Exists(path)) return 0;

        long freed = 0;
        foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
        {
            try
            {
                var fi = new FileInfo(file);
                if (deleteAll || fi.LastWriteTime < cutoff)
                {
                    freed += fi.Length;
                    fi.Delete();
                }
            }
            catch { }
        }

        // 전체 삭제 시 빈 폴더도 정리
        if (deleteAll)
        {
            // Deleting and recreating the root removes the now-empty subfolders while leaving the
            // category folder in place for later writes.
            try { Directory.Delete(path, true); Directory.CreateDirectory(path); }
            catch { }
        }

        return freed;
    }

    /// <summary>바이트를 읽기 쉬운 문자열로 변환합니다.</summary>
    public static string FormatSize(long bytes)
    {
        // The thresholds are powers of 1024. For example, 1536 gives "1.5 KB" and 3,221,225,472
        // gives "3.00 GB". GB values get two decimals, while KB and MB get one.
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        if (bytes < 1024 * 1024 * 1024) return $"{bytes / (1024.0 * 1024):F1} MB";
        return $"{bytes / (1024.0 * 1024 * 1024):F2} GB";
    }
}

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

    /// <summary>
    /// Sums the nine app data categories only. The drive fields are excluded.
    /// </summary>
    public long TotalAppUsage => Conversations + AuditLogs + Logs + CodeIndex +
        EmbeddingDb + ClipboardHistory + Plugins + Skills + Settings;
}
