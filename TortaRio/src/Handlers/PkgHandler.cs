/*
 * Searches for, installs and upgrades Windows apps by running the winget command-line tool.
 * GetItemsAsync first checks once whether winget is available and caches the result in a static
 * field. It then sends the query to fixed list/upgrade/install rows, or else runs a hidden winget
 * search whose text output is parsed into rows. Each actionable row carries an (action, argument)
 * tuple in Data, which ExecuteAsync turns into a visible cmd.exe window running winget. Hidden
 * runs capture stdout, while terminal runs are fire-and-forget.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// winget 패키지 핸들러 — Windows Package Manager로 앱 검색·설치·업그레이드합니다.
/// Prefix: "pkg"
///
/// 사용법:
///   pkg {검색어}              → winget search 결과 (최대 10개)
///   pkg install {앱ID}        → 설치 실행 (winget install --id)
///   pkg list                  → 설치된 앱 목록
///   pkg upgrade               → 업그레이드 가능 앱 확인
///
/// winget이 설치되어 있지 않으면 에러 메시지 표시.
/// </summary>
public partial class PkgHandler : IActionHandler
{
    public string Prefix => "pkg";
    public PluginMetadata Metadata => new("앱 패키지", "winget 앱 검색·설치·업그레이드", "1.0", "AX");

    private record PkgResult(string Name, string Id, string Version, string Source);

    /// <summary>
    /// The value is null until the first query, then holds the result of CheckWingetAsync for the
    /// rest of the process lifetime. A false result is never rechecked, so installing winget later
    /// requires a restart.
    /// </summary>
    private static bool? _wingetAvailable;

    public async Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q     = query.Trim();
        var items = new List<LauncherItem>();

        // winget 존재 여부 확인
        _wingetAvailable ??= await CheckWingetAsync();
        if (_wingetAvailable == false)
        {
            items.Add(new LauncherItem("winget이 설치되어 있지 않습니다",
                "Windows Package Manager는 Windows 10 1709+ 에서 사용 가능합니다",
                null, null, null, "\uE7BA"));
            return items;
        }

        // ── 빈 쿼리: 도움말 ───────────────────────────────────────────────
        if (string.IsNullOrWhiteSpace(q))
        {
            items.Add(new LauncherItem("winget 앱 패키지 관리",
                "pkg {검색어} · pkg install {id} · pkg list · pkg upgrade",
                null, null, null, "\uECAA"));
            return items;
        }

        // ── pkg list ───────────────────────────────────────────────────────
        if (q.Equals("list", StringComparison.OrdinalIgnoreCase))
        {
            items.Add(new LauncherItem("설치된 앱 목록 조회 중...",
                "winget list 실행",
                null, ("list", ""), null, "\uECAA"));
            return items;
        }

        // ── pkg upgrade ────────────────────────────────────────────────────
        if (q.Equals("upgrade", StringComparison.OrdinalIgnoreCase))
        {
            items.Add(new LauncherItem("업그레이드 가능 앱 확인",
                "Enter: winget upgrade 실행",
                null, ("upgrade", ""), null, "\uE777"));
            return items;
        }

        // ── pkg install {id} ───────────────────────────────────────────────
        if (q.StartsWith("install ", StringComparison.OrdinalIgnoreCase))
        {
            // The slice skips the 8 characters of "install ". Because q was trimmed beforehand, a
            // bare "install" does not take this branch and is searched for instead.
            var id = q[8..].Trim();
            if (!string.IsNullOrWhiteSpace(id))
            {
                items.Add(new LauncherItem($"앱 설치: {id}",
                    $"Enter: winget install --id {id}",
                    null, ("install", id), null, "\uE896"));
            }
            else
            {
                items.Add(new LauncherItem("사용법: pkg install {앱ID}",
                    "예: pkg install Microsoft.VisualStudioCode",
                    null, null, null, "\uE946"));
            }
            return items;
        }

        // ── 일반 검색 ─────────────────────────────────────────────────────
        try
        {
            // Cancelling the token kills the winget process, and the resulting
            // OperationCanceledException is swallowed below, so a cancelled search returns only
            // the rows already added.
            var results = await SearchAsync(q, ct);
            if (results.Count == 0)
            {
                items.Add(new LauncherItem($"'{q}' 검색 결과 없음",
                    "다른 검색어를 시도하세요",
                    null, null, null, "\uE721"));
            }
            else
            {
                // The header reports the full parsed count, even though at most 10 rows are listed
                // below it.
                items.Add(new LauncherItem($"검색 결과: {results.Count}개",
                    "Enter: winget install --id {ID}",
                    null, null, null, "\uE721"));

                foreach (var r in results.Take(10))
                {
                    items.Add(new LauncherItem(
                        $"{r.Name}  [{r.Version}]",
                        $"{r.Id}  ·  {r.Source}",
                        null, ("install", r.Id), null, "\uECAA"));
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            items.Add(new LauncherItem("검색 오류", ex.Message, null, null, null, "\uEA39"));
        }

        return items;
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // The id ends up on a cmd.exe command line, so it is run only if every character passes
        // IsSafePackageId. A rejected id is dropped silently, with no notification.
        if (item.Data is ("install", string id) && !string.IsNullOrWhiteSpace(id) && IsSafePackageId(id))
        {
            // The two accept flags stop winget from prompting for source and package agreements in
            // the new window.
            RunWingetInTerminal($"install --id \"{id}\" --accept-source-agreements --accept-package-agreements");
            NotificationService.Notify("pkg", $"설치 시작: {id}");
        }
        else if (item.Data is ("list", _))
        {
            RunWingetInTerminal("list");
        }
        else if (item.Data is ("upgrade", _))
        {
            RunWingetInTerminal("upgrade --include-unknown");
        }

        return Task.CompletedTask;
    }

    // ─── winget 실행 헬퍼 ────────────────────────────────────────────────────

    /// <summary>패키지 ID에 셸 특수 문자가 없는지 확인.</summary>
    private static bool IsSafePackageId(string id)
        => id.All(ch => char.IsLetterOrDigit(ch) || ch is '.' or '-' or '_' or '+');

    /// <summary>winget 검색 결과 파싱. 출력 형식: 이름  ID  버전  가용성</summary>
    private static async Task<List<PkgResult>> SearchAsync(string query, CancellationToken ct)
    {
        // Removing quotes and backslashes keeps the query from closing or escaping the quoted
        // argument. For example, a"b is searched as ab.
        var safeQuery = query.Replace("\"", "").Replace("\\", "");
        var output = await RunWingetAsync($"search \"{safeQuery}\" --accept-source-agreements", ct);
        return ParseWingetOutput(output);
    }

    /// <summary>
    /// winget search 출력 파싱.
    /// 형식: "Name   Id   Version   Source" (컬럼 구분자: 2개 이상 스페이스)
    /// </summary>
    [GeneratedRegex(@"^(.+?)\s{2,}(\S+)\s{2,}(\S+)\s{2,}(\S+)\s*$")]
    private static partial Regex WingetLineRegex();

    /// <summary>
    /// Rows are read only after a separator line of dashes or box-drawing characters, which skips
    /// the column header above it. Output without such a line yields an empty list. Lines that do
    /// not fit the four-column pattern, for example because a column is missing or a column after
    /// the name contains spaces, are dropped. Only the Name column may contain single spaces: "Foo
    /// Bar  Vendor.FooBar  2.0  winget" gives the name "Foo Bar".
    /// </summary>
    private static List<PkgResult> ParseWingetOutput(string output)
    {
        var results = new List<PkgResult>();
        var lines   = output.Split('\n');

        bool headerPassed = false;
        foreach (var rawLine in lines)
        {
            // Splitting on '\n' leaves a trailing '\r' on Windows line endings, and TrimEnd
            // removes it before the prefix and regex checks.
            var line = rawLine.TrimEnd();
            if (line.StartsWith("---") || line.StartsWith("───"))
            {
                headerPassed = true;
                continue;
            }
            if (!headerPassed || string.IsNullOrWhiteSpace(line)) continue;

            var m = WingetLineRegex().Match(line);
            if (!m.Success) continue;

            results.Add(new PkgResult(
                m.Groups[1].Value.Trim(),
                m.Groups[2].Value.Trim(),
                m.Groups[3].Value.Trim(),
                m.Groups[4].Value.Trim()));
        }

        return results;
    }

    private static async Task<bool> CheckWingetAsync()
    {
        try
        {
            // The check uses CancellationToken.None, so the cached result cannot be set to false
            // by a cancelled query. A failure to start winget at all throws, and the catch below
            // treats that as unavailable.
            var output = await RunWingetAsync("--version", CancellationToken.None);
            return output.TrimStart().StartsWith('v');
        }
        catch { return false; }
    }

    private static async Task<string> RunWingetAsync(string args, CancellationToken ct)
    {
        using var proc = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName               = "winget",
                Arguments              = args,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                UseShellExecute        = false,
                CreateNoWindow         = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
            }
        };

        proc.Start();
        // The registration kills winget and any child processes when the token is cancelled.
        // Disposing it after the method returns stops a late cancellation from touching the
        // finished process.
        using var killReg = ct.Register(() => { try { proc.Kill(entireProcessTree: true); } catch { } });
        // Only standard output is read and returned, and the exit code is not checked, so a failed
        // winget run reaches the parser as ordinary text.
        var output = await proc.StandardOutput.ReadToEndAsync(ct);
        await proc.WaitForExitAsync(ct);
        return output;
    }

    /// <summary>winget 명령을 콘솔 창으로 실행 (conhost 또는 Windows Terminal).</summary>
    private static void RunWingetInTerminal(string args)
    {
        try
        {
            // UseShellExecute opens a visible console, and /k keeps it open after winget exits so
            // the user can read the output. A failure to launch is only logged and is never shown
            // to the user.
            Process.Start(new ProcessStartInfo
            {
                FileName      = "cmd.exe",
                Arguments     = $"/k winget {args}",
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            LogService.Warn($"winget 실행 실패: {ex.Message}");
        }
    }
}
