/*
 * Hands out time-stamped file paths in an app-owned temp folder and prunes that folder as it goes.
 * Each CreateTempFile call ensures the folder exists and deletes top-level files created more than
 * a day ago. It then builds the path and returns it; the caller creates the file.
 */
using System.IO;

namespace TortaRio.Services;

public static class TempFileService
{
    private static readonly string TempDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TortaRio", "temp");

    /// <summary>타임스탬프 기반 안전한 임시 파일 경로 생성</summary>
    public static string CreateTempFile(string prefix, string extension)
    {
        Directory.CreateDirectory(TempDir);
        CleanupOldFiles();

        var now = DateTime.Now;
        var timestamp = now.ToString("yyyyMMdd_HHmmss_fff");
        // The extension is appended as given and must include its dot: ("shot", ".png") yields
        // shot_yyyyMMdd_HHmmss_fff.png in local time.
        var fileName = $"{prefix}_{timestamp}{extension}";
        return Path.Combine(TempDir, fileName);
    }

    /// <summary>24시간 이상 된 임시 파일 삭제</summary>
    private static void CleanupOldFiles()
    {
        try
        {
            if (!Directory.Exists(TempDir)) return;
            var cutoff = DateTime.Now.AddDays(-1);
            foreach (var file in Directory.EnumerateFiles(TempDir))
            {
                try
                {
                    // Age is judged by creation time, not last write; locked or protected files
                    // are skipped and tried again on the next call.
                    if (File.GetCreationTime(file) < cutoff)
                        File.Delete(file);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        catch (Exception ex)
        {
            LogService.Debug($"임시 파일 정리 중 오류: {ex.Message}");
        }
    }
}
