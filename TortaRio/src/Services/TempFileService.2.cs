/*
 * Builds unique-by-timestamp file paths in a temp subfolder under roaming AppData. Each call first
 * prunes files there that were created more than a day ago. It returns only a path and does not
 * create the file itself.
 */
using System;
using System.IO;

namespace TortaRio.Services;

/// <summary>영구 저장이 불필요한 임시 파일 생성/정리 서비스.</summary>
public static class TempFileService
{
    private static readonly string TempDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TortaRio", "temp");

    public static string CreateTempFile(string prefix, string extension)
    {
        Directory.CreateDirectory(TempDir);
        CleanupOldFiles();

        // The extension is appended as given, so it must include its dot. Two calls with the same
        // prefix in the same millisecond produce the same path.
        var name = $"{prefix}_{DateTime.Now:yyyyMMdd_HHmmss_fff}{extension}";
        return Path.Combine(TempDir, name);
    }

    private static void CleanupOldFiles()
    {
        try
        {
            if (!Directory.Exists(TempDir)) return;
            var cutoff = DateTime.Now.AddDays(-1);
            // Only top-level files are pruned. Age is judged by creation time, not last write.
            foreach (var file in Directory.EnumerateFiles(TempDir))
            {
                try
                {
                    if (File.GetCreationTime(file) < cutoff)
                        File.Delete(file);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // 잠겨 있거나 권한 없는 파일은 건너뜀
                }
            }
        }
        catch (Exception ex) { LogService.Debug($"임시 파일 정리 중 오류: {ex.Message}"); }
    }
}
