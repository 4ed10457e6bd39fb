/*
 * Lists programs registered under the Uninstall keys of both the machine and current-user registry
 * hives, filters them by the typed text and starts the chosen entry's uninstall command.
 * GetItemsAsync reads the list through GetInstalledApps. That method rescans the registry at most
 * once per 30 seconds and keeps the sorted result in a static cache shared by all instances. Each
 * result item carries its InstalledApp as Data, and ExecuteAsync later splits that entry's
 * UninstallString into a program and arguments before starting it through the shell. Start
 * failures are written to the log and never thrown to the caller.
 */
using System.Diagnostics;
using TortaRio.SDK;
using TortaRio.Services;
using Microsoft.Win32;

namespace TortaRio.Handlers;

/// <summary>
/// <c>uninstall</c> 프리픽스 — 레지스트리에서 설치된 앱을 검색해 언인스톨러를 실행합니다.
/// HKLM와 HKCU 양쪽의 Uninstall 키를 제품 이름으로 필터링합니다.
/// </summary>
public class UninstallHandler : IActionHandler
{
    public string Prefix => "uninstall";

    public PluginMetadata Metadata => new(
        Id:   "Uninstall",
        Name: "Uninstall",
        Description: "앱 제거 — uninstall 뒤에 앱 이름 입력",
        Version: "1.0",
        Author: "Contoso");

    /// <summary>
    /// Each path is opened under both hives in GetInstalledApps, so four keys are read in all, and
    /// the WOW6432Node path also brings in 32-bit installs on 64-bit Windows.
    /// </summary>
    private static readonly string[] _regPaths =
    [
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
    ];

    // 설치된 앱 목록 캐시 (레지스트리 조회 비용 절감 — 30초 유지)
    private static (DateTime At, List<InstalledApp> Apps)? _cache;
    /// <summary>
    /// GetInstalledApps checks DateTime.Now minus the cache stamp against this value: a list 29
    /// seconds old is reused, and one 30 seconds old triggers a full rescan.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(30);

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();

        // A blank query returns only a hint row whose Data is null, so ExecuteAsync ignores it if
        // chosen.
        if (string.IsNullOrWhiteSpace(q))
            return Task.FromResult<IEnumerable<LauncherItem>>(
            [
                new LauncherItem("제거할 앱 이름을 입력하세요", "예: uninstall chrome  ·  uninstall office",
                    null, null, null, Symbol: "\uE74D")
            ]);

        // Matches on name or publisher, ignoring case; a null publisher counts as no match. For
        // example, a vendor's name finds its apps even when the word is not in their titles, and
        // at most 12 are kept in name order.
        var matches = GetInstalledApps()
            .Where(a => a.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                     || (a.Publisher?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false))
            .OrderBy(a => a.Name)
            .Take(12)
            .ToList();

        if (!matches.Any())
            return Task.FromResult<IEnumerable<LauncherItem>>(
            [
                new LauncherItem("검색 결과 없음", $"'{q}'에 해당하는 설치된 앱이 없습니다",
                    null, null, null, Symbol: "\uE946")
            ]);

        // Data holds the InstalledApp itself, and ExecuteAsync relies on that type to recover the
        // uninstall command.
        var items = matches.Select(a => new LauncherItem(
            Title: a.Name,
            Subtitle: BuildSubtitle(a),
            IconPath: null,
            Data: a,
            ActionUrl: null,
            Symbol: "\uE74D")).ToList();

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Rows built with other Data, such as the hint and no-match rows, are ignored.
        if (item.Data is not InstalledApp app) return Task.CompletedTask;

        if (string.IsNullOrWhiteSpace(app.UninstallString))
        {
            LogService.Warn($"제거 문자열 없음: {app.Name}");
            return Task.CompletedTask;
        }

        try
        {
            // UninstallString은 따옴표 포함 경로 또는 msiexec 형태
            // msiexec 형태: MsiExec.exe /I{...} 또는 /X{...}
            var str = app.UninstallString.Trim();

            // Example: 'MsiExec.exe /X{ID}' matches ignoring case. Removing the 7 characters of
            // msiexec leaves '.exe /X{ID}', and after the .exe suffix and spaces are stripped,
            // '/X{ID}' is passed to msiexec.exe.
            if (str.StartsWith("msiexec", StringComparison.OrdinalIgnoreCase))
            {
                // /X 또는 /I 파라미터 추출
                var args = str["msiexec".Length..].Trim();
                if (args.StartsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    args = args[".exe".Length..].Trim();
                Process.Start(new ProcessStartInfo("msiexec.exe", args) { UseShellExecute = true });
            }
            else
            {
                // 따옴표로 감싸진 exe 경로 파싱
                string exePath, args;
                if (str.StartsWith('"'))
                {
                    var closeIdx = str.IndexOf('"', 1);
                    exePath = closeIdx > 0 ? str[1..closeIdx] : str;
                    args = closeIdx > 0 ? str[(closeIdx + 1)..].Trim() : "";
                }
                else
                {
                    // An unquoted command splits at the first space after '.exe' (or the first
                    // space if there is no '.exe'), so 'un.exe /S' gives un.exe and /S. With no
                    // such space, the whole string is the program.
                    var exeIdx = str.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                    var spaceIdx = exeIdx > 0 ? str.IndexOf(' ', exeIdx) : str.IndexOf(' ');
                    if (spaceIdx > 0) { exePath = str[..spaceIdx]; args = str[(spaceIdx + 1)..]; }
                    else { exePath = str; args = ""; }
                }

                Process.Start(new ProcessStartInfo(exePath, args) { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            // Any start failure, such as a missing file, ends here and is only logged.
            LogService.Warn($"제거 실행 실패 [{app.Name}]: {ex.Message}");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Joins only the non-blank fields and always ends with the Enter hint. For example, a
    /// publisher, version 2.1 and no date give 'publisher · v2.1 · hint'.
    /// </summary>
    private static string BuildSubtitle(InstalledApp a)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(a.Publisher))   parts.Add(a.Publisher!);
        if (!string.IsNullOrWhiteSpace(a.Version))     parts.Add($"v{a.Version}");
        if (!string.IsNullOrWhiteSpace(a.InstallDate)) parts.Add(a.InstallDate!);
        parts.Add("Enter로 제거");
        return string.Join("  ·  ", parts);
    }

    private static List<InstalledApp> GetInstalledApps()
    {
        if (_cache.HasValue && DateTime.Now - _cache.Value.At < CacheTtl)
            return _cache.Value.Apps;

        var result = new List<InstalledApp>();
        // Names are compared ignoring case, so the first key to list a display name wins. HKLM is
        // scanned before HKCU, and the native path before WOW6432Node.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            foreach (var regPath in _regPaths)
            {
                try
                {
                    // A missing key returns null and is skipped. An error on the whole key is
                    // swallowed by the outer catch and one on a single subkey by the inner catch,
                    // so one bad entry never ends the scan.
                    using var baseKey = root.OpenSubKey(regPath);
                    if (baseKey == null) continue;

                    foreach (var subKeyName in baseKey.GetSubKeyNames())
                    {
                        try
                        {
                            using var subKey = baseKey.OpenSubKey(subKeyName);
                            if (subKey == null) continue;

                            var name    = subKey.GetValue("DisplayName")     as string;
                            var uninstall = subKey.GetValue("UninstallString") as string;

                            // Entries without a display name or uninstall command are dropped,
                            // because they could neither be shown nor run.
                            if (string.IsNullOrWhiteSpace(name))   continue;
                            if (string.IsNullOrWhiteSpace(uninstall)) continue;

                            // KB 업데이트 항목 제외
                            if (name.StartsWith("KB", StringComparison.OrdinalIgnoreCase) && name.Length < 12) continue;

                            // 시스템 컴포넌트 제외
                            var sysComp = subKey.GetValue("SystemComponent");
                            // A registry DWORD arrives boxed as int, and only the value 1 hides an
                            // entry.
                            if (sysComp is int v && v == 1) continue;

                            // 중복 제거 (HKLM + HKCU 동일 앱)
                            if (!seen.Add(name)) continue;

                            // Publisher and version stay null when the value is absent or not a
                            // string.
                            result.Add(new InstalledApp
                            {
                                Name            = name!,
                                UninstallString = uninstall!,
                                Publisher       = subKey.GetValue("Publisher")         as string,
                                Version         = subKey.GetValue("DisplayVersion")    as string,
                                InstallDate     = FormatDate(subKey.GetValue("InstallDate") as string),
                            });
                        }
                        catch { /* 개별 키 오류 무시 */ }
                    }
                }
                catch { /* 접근 불가 키 무시 */ }
            }
        }

        // Sorting here keeps the cached list in name order; GetItemsAsync still orders its
        // filtered subset itself.
        result.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        // The cache holds this same list instance, and every caller gets it until the entry
        // expires.
        _cache = (DateTime.Now, result);
        return result;
    }

    /// <summary>레지스트리 날짜 형식 yyyyMMdd → yyyy-MM-dd 변환.</summary>
    private static string? FormatDate(string? raw)
    {
        // Accepts only eight characters that parse as an int, so '12345678' becomes '1234-56-78'.
        // Any other length, or null, gives null, and BuildSubtitle then leaves the date out.
        if (raw?.Length == 8 && int.TryParse(raw, out _))
            return $"{raw[..4]}-{raw[4..6]}-{raw[6..8]}";
        return null;
    }
}

/// <summary>
/// Holds one uninstall entry as read by GetInstalledApps and travels to ExecuteAsync as the
/// launcher item's Data. When built there, Name and UninstallString are always non-blank.
/// </summary>
internal sealed class InstalledApp
{
    public string Name            { get; init; } = "";
    public string UninstallString { get; init; } = null!;
    public string? Publisher      { get; init; }
    public string? Version        { get; init; }
    public string? InstallDate    { get; init; }
}
