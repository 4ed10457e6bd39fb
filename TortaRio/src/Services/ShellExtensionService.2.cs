/*
 * Adds an entry to the Explorer right-click menu for files, folders and folder backgrounds by
 * writing shell keys under the current user's registry hive. It also removes the entry and checks
 * whether it is present. The registered command starts this executable with an --analyze-file or
 * --analyze-folder flag followed by the clicked path. ParseCommandLine reads that flag back from
 * the arguments the executable is started with.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace TortaRio.Services;

/// <summary>
/// Windows 파일 탐색기 우클릭 컨텍스트 메뉴에 "AX Agent로 분석" 항목을 추가/제거합니다.
/// 레지스트리: HKCU (사용자 수준, 관리자 권한 불필요)
/// </summary>
public static class ShellExtensionService
{
    private const string MenuKey = "TortaRioShell";
    private const string MenuLabel = "AX Agent로 분석";

    /// <summary>컨텍스트 메뉴를 등록합니다.</summary>
    public static bool Register()
    {
        try
        {
            // If the main module path cannot be read, no keys are written and registration reports
            // failure.
            var exePath = Process.GetCurrentProcess().MainModule?.FileName ?? "";
            if (string.IsNullOrEmpty(exePath)) return false;

            // 파일 우클릭
            RegisterContextMenu(@"Software\Classes\*\shell", exePath,
                $"--analyze-file \"%1\"");
            // 폴더 우클릭
            RegisterContextMenu(@"Software\Classes\Directory\shell", exePath,
                $"--analyze-folder \"%1\"");
            // 폴더 배경 우클릭 (현재 폴더)
            RegisterContextMenu(@"Software\Classes\Directory\Background\shell", exePath,
                $"--analyze-folder \"%V\"");

            // An exception from any RegisterContextMenu call skips the rest and returns false, but
            // keys already written stay in place.
            LogService.Info("셸 확장 등록 완료");
            return true;
        }
        catch (Exception ex)
        {
            LogService.Error($"셸 확장 등록 실패: {ex.Message}");
            return false;
        }
    }

    /// <summary>컨텍스트 메뉴를 제거합니다.</summary>
    public static bool Unregister()
    {
        try
        {
            // DeleteKey swallows its own errors, so each of the three deletions is attempted even
            // if an earlier one fails.
            DeleteKey(@"Software\Classes\*\shell\" + MenuKey);
            DeleteKey(@"Software\Classes\Directory\shell\" + MenuKey);
            DeleteKey(@"Software\Classes\Directory\Background\shell\" + MenuKey);

            LogService.Info("셸 확장 해제 완료");
            return true;
        }
        catch (Exception ex)
        {
            LogService.Error($"셸 확장 해제 실패: {ex.Message}");
            return false;
        }
    }

    /// <summary>이미 등록되어 있는지 확인합니다.</summary>
    public static bool IsRegistered()
    {
        try
        {
            // Only the file-level key is checked, so a partial registration that wrote this key
            // counts as registered.
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\*\shell\" + MenuKey);
            return key != null;
        }
        catch { return false; }
    }

    /// <summary>
    /// Builds basePath\TortaRioShell with the menu text as its default value and the executable's
    /// first icon resource. Its command subkey holds the quoted executable path plus args. Shell
    /// expands %1 to the clicked item and %V to the folder whose background was clicked.
    /// </summary>
    private static void RegisterContextMenu(string basePath, string exePath, string args)
    {
        var keyPath = $@"{basePath}\{MenuKey}";
        using var key = Registry.CurrentUser.CreateSubKey(keyPath);
        if (key == null) return;

        key.SetValue("", MenuLabel);
        key.SetValue("Icon", $"\"{exePath}\",0");

        using var cmdKey = Registry.CurrentUser.CreateSubKey($@"{keyPath}\command");
        if (cmdKey == null) return;
        cmdKey.SetValue("", $"\"{exePath}\" {args}");
    }

    private static void DeleteKey(string path)
    {
        // Passing false for throwOnMissingSubKey makes a missing key a no-op rather than an error.
        try { Registry.CurrentUser.DeleteSubKeyTree(path, false); }
        catch { /* 이미 없으면 무시 */ }
    }

    /// <summary>명령줄 인수에서 --analyze-file 또는 --analyze-folder를 파싱합니다.</summary>
    public static (string type, string path)? ParseCommandLine(string[] args)
    {
        // The bound Length - 1 guarantees a following argument exists, so a flag in the last
        // position is ignored. The first flag found wins.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "--analyze-file" && i + 1 < args.Length)
                return ("file", args[i + 1]);
            if (args[i] == "--analyze-folder" && i + 1 < args.Length)
                return ("folder", args[i + 1]);
        }
        return null;
    }
}
