/*
 * Adds and removes an Explorer right-click entry that relaunches the running executable with an
 * analyze flag, and parses that flag back out at startup. Register writes the same menu under
 * three per-user class keys: files, folders and folder background. Unregister deletes those keys,
 * and IsRegistered checks only the file key. ParseCommandLine reads the arguments those menu
 * commands produce.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace TortaRio.Services;

/// <summary>
/// Windows 파일 탐색기 우클릭 컨텍스트 메뉴에 TortaRio 항목 등록/해제.
/// HKCU에 등록하므로 관리자 권한 불필요.
/// </summary>
public static class ShellExtensionService
{
    private const string MenuKey = "TortaRioShell";
    private const string MenuLabel = "AX Agent로 분석";

    /// <summary>컨텍스트 메뉴 등록</summary>
    public static bool Register()
    {
        try
        {
            // The command stores this exact executable path, so after the executable moves the
            // menu points at the old location until Register runs again.
            var exePath = Process.GetCurrentProcess().MainModule?.FileName ?? "";
            // With no known path the method returns before touching the registry. For file and
            // folder items Explorer puts the clicked path in %1, while the background entry uses
            // %V, the folder being viewed; the quotes keep paths with spaces as one argument.
            if (string.IsNullOrEmpty(exePath)) return false;

            // 파일 우클릭
            RegisterContextMenu(@"Software\Classes\*\shell", exePath, "--analyze-file \"%1\"");
            // 폴더 우클릭
            RegisterContextMenu(@"Software\Classes\Directory\shell", exePath, "--analyze-folder \"%1\"");
            // 폴더 내부 빈 공간 우클릭
            RegisterContextMenu(@"Software\Classes\Directory\Background\shell", exePath, "--analyze-folder \"%V\"");

            LogService.Info("셸 확장 등록 완료");
            return true;
        }
        catch (Exception ex)
        {
            LogService.Error($"셸 확장 등록 실패: {ex.Message}");
            return false;
        }
    }

    /// <summary>컨텍스트 메뉴 해제</summary>
    public static bool Unregister()
    {
        try
        {
            // Each deletion swallows its own errors, so one failure does not stop the other two.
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

    /// <summary>등록 여부 확인</summary>
    public static bool IsRegistered()
    {
        try
        {
            // Only the file-item key is checked; the folder and background entries are not
            // examined.
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\*\shell\" + MenuKey);
            return key != null;
        }
        catch { return false; }
    }

    // ─── 내부 ─────────────────────────────────────────

    private static void RegisterContextMenu(string basePath, string exePath, string args)
    {
        var menuPath = basePath + @"\" + MenuKey;
        using var menu = Registry.CurrentUser.CreateSubKey(menuPath);
        if (menu == null) return;
        // The default value is the menu text Explorer shows; the Icon value ",0" selects the first
        // icon in the executable.
        menu.SetValue("", MenuLabel);
        menu.SetValue("Icon", $"\"{exePath}\",0");

        // Explorer runs the default value of the command subkey, shaped like "<exe>"
        // --analyze-file "%1".
        using var command = Registry.CurrentUser.CreateSubKey(menuPath + @"\command");
        command?.SetValue("", $"\"{exePath}\" {args}");
    }

    private static void DeleteKey(string path)
    {
        try { Registry.CurrentUser.DeleteSubKeyTree(path, false); }
        catch { }
    }

    /// <summary>커맨드라인 인자 파싱</summary>
    public static (string type, string path)? ParseCommandLine(string[] args)
    {
        // Stops at Length - 1 so a flag always has a following value, and the first flag found
        // wins. A flag given as the last argument yields null; [--analyze-folder, D:\work] gives
        // ("folder", "D:\work").
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "--analyze-file")
                return ("file", args[i + 1]);
            if (args[i] == "--analyze-folder")
                return ("folder", args[i + 1]);
        }
        return null;
    }
}
