/*
 * Lists WSL distributions by running "wsl --list --verbose" and turns the typed query into
 * launcher items whose Data is a two-element tuple of an action name and its argument.
 * ExecuteAsync later switches on that tuple to launch a distro, terminate one, change the default,
 * shut everything down or open a URL. GetItemsAsync calls GetDistros again on every query, so the
 * list shows the live state at the time of typing. Items meant only as labels carry null Data,
 * which ExecuteAsync ignores.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// WSL(Windows Subsystem for Linux) 관리 핸들러.
///
/// 사용법:
///   wsl              — 설치된 distro 목록 + 실행 상태 표시
///   wsl &lt;이름&gt;        — 해당 distro 실행
///   wsl stop &lt;이름|all&gt; — distro 중지
///   wsl default &lt;이름&gt; — 기본 distro 변경
/// </summary>
public class WslHandler : IActionHandler
{
    public string Prefix   => "wsl";
    public PluginMetadata Metadata => new("WSL", "WSL 관리 — distro 목록 · 실행 · 종료", "1.0", "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q     = query.Trim();
        var items = new List<LauncherItem>();
        // GetDistros runs synchronously and returns an empty list on any failure, so an empty
        // result covers both "WSL not installed" and "wsl could not be started".
        var distros = GetDistros();

        if (string.IsNullOrWhiteSpace(q))
        {
            if (distros.Count == 0)
            {
                items.Add(new LauncherItem("WSL 없음",
                    "WSL이 설치되지 않았거나 distro가 없습니다", null, null, null, Symbol: "\uE756"));

                // WSL 설치 링크
                items.Add(new LauncherItem("WSL 설치", "Microsoft Store에서 Ubuntu 등 설치",
                    null, ("open_url", "ms-windows-store://search/?query=linux"), null, "\uE756"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }

            // Header and hint items use null Data, so choosing them fails the ITuple check in
            // ExecuteAsync and does nothing.
            items.Add(new LauncherItem($"WSL distro  {distros.Count}개",
                "Enter → 실행  /  wsl stop all → 전체 종료",
                null, null, null, "\uE756"));

            foreach (var d in distros)
                items.Add(MakeDistroItem(d));

            // The empty second element is only there to satisfy ExecuteAsync's two-element check;
            // the shutdown branch never reads it.
            items.Add(new LauncherItem("wsl stop all", "전체 WSL 종료 (wsl --shutdown)",
                null, ("shutdown", ""), null, "\uE756"));

            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // The first word is the subcommand; for "stop ubu", parts is ["stop", "ubu"] and sub is
        // "stop".
        var parts = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var sub = parts[0].ToLowerInvariant();

        switch (sub)
        {
            case "stop" or "shutdown" or "kill":
            {
                // With no target the command falls back to "all", so "wsl stop" by itself offers a
                // full shutdown.
                var target = parts.Length > 1 ? parts[1].ToLowerInvariant() : "all";
                if (target == "all" || target == "--all")
                {
                    items.Add(new LauncherItem("WSL 전체 종료", "wsl --shutdown  · Enter 실행",
                        null, ("shutdown", ""), null, "\uE756"));
                }
                else
                {
                    // The first distro whose name contains the target, ignoring case, wins; "ubu"
                    // would match "Ubuntu-22.04", and the item carries the full distro name, not
                    // the typed fragment.
                    var found = distros.FirstOrDefault(d =>
                        d.Name.Contains(target, StringComparison.OrdinalIgnoreCase));
                    if (found != null)
                        items.Add(new LauncherItem($"{found.Name} 종료",
                            $"wsl --terminate {found.Name}",
                            null, ("terminate", found.Name), null, "\uE756"));
                    else
                        items.Add(new LauncherItem("없는 distro", $"'{target}'를 찾을 수 없습니다",
                            null, null, null, "\uE783"));
                }
                break;
            }

            case "default" or "set-default":
            {
                // Only the second word is taken, as typed, and it is not checked against the
                // installed distros.
                var name = parts.Length > 1 ? parts[1] : "";
                if (string.IsNullOrWhiteSpace(name))
                {
                    items.Add(new LauncherItem("distro 이름 입력", "예: wsl default Ubuntu",
                        null, null, null, "\uE783"));
                    break;
                }
                items.Add(new LauncherItem($"기본 distro: {name}",
                    $"wsl --set-default {name}  · Enter 실행",
                    null, ("set_default", name), null, "\uE756"));
                break;
            }

            default:
            {
                // The whole query, not just its first word, is matched as a case-insensitive
                // substring of each distro name.
                var filtered = distros.Where(d =>
                    d.Name.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
                if (filtered.Count > 0)
                    foreach (var d in filtered) items.Add(MakeDistroItem(d));
                else
                    items.Add(new LauncherItem($"'{q}' distro 없음",
                        "wsl 입력으로 전체 목록 확인",
                        null, null, null, "\uE946"));
                break;
            }
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // ValueTuple implements ITuple, so the (action, argument) pairs built above pass this
        // check; any other Data leaves the method with no effect.
        if (item.Data is not ITuple t || t.Length != 2) return Task.CompletedTask;
        var action = t[0] as string;
        switch (action)
        {
            case "launch":
            {
                var name = t[1] as string;
                if (name == null) break;
                // The name is wrapped in quotes so that wsl receives it as a single -d argument.
                RunWsl($"-d \"{name}\"");
                break;
            }
            case "terminate":
            {
                var name = t[1] as string;
                if (name == null) break;
                // The notification appears only when wsl exits with code 0 within RunWslSilent's
                // five-second limit.
                if (RunWslSilent($"--terminate \"{name}\""))
                    TortaRio.Services.NotificationService.Notify("WSL", $"{name} 종료됨");
                break;
            }
            case "set_default":
            {
                var name = t[1] as string;
                // A name containing a double quote is dropped before it is placed inside the
                // quoted --set-default argument.
                if (name == null || name.Contains('"')) break;
                if (RunWslSilent($"--set-default \"{name}\""))
                    TortaRio.Services.NotificationService.Notify("WSL", $"기본 distro → {name}");
                break;
            }
            case "open_url":
            {
                var url = t[1] as string;
                if (url == null) break;
                // UseShellExecute = true lets Windows hand a URI such as ms-windows-store: to its
                // registered handler; a failure to open it is swallowed.
                try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
                catch { /* 링크 실패 무시 */ }
                break;
            }
            case "copy":
            {
                var text = t[1] as string;
                if (text == null) break;
                try
                {
                    // The clipboard must be set on the UI thread, so the call is marshalled
                    // through the WPF dispatcher.
                    Application.Current.Dispatcher.Invoke(() => Clipboard.SetText(text));
                    TortaRio.Services.NotificationService.Notify("WSL", "복사됨");
                }
                catch { TortaRio.Services.NotificationService.Notify("WSL", "복사 실패"); }
                break;
            }
            case "shutdown":
            {
                if (RunWslSilent("--shutdown"))
                    TortaRio.Services.NotificationService.Notify("WSL", "WSL 전체 종료 요청됨");
                break;
            }
        }
        return Task.CompletedTask;
    }

    // ─── WSL 유틸 ────────────────────────────────────────────────────────────

    private record WslDistro(string Name, string State, string Version, bool IsDefault);

    /// <summary>
    /// Returns an empty list when the process cannot start or throws, so callers never see an
    /// exception from here.
    /// </summary>
    private static List<WslDistro> GetDistros()
    {
        var list = new List<WslDistro>();
        try
        {
            // WSL은 UTF-16LE 출력
            var psi = new ProcessStartInfo
            {
                FileName               = "wsl",
                Arguments              = "--list --verbose",
                UseShellExecute        = false,
                RedirectStandardOutput = true,
                CreateNoWindow         = true,
                StandardOutputEncoding = System.Text.Encoding.Unicode,
            };
            using var p = Process.Start(psi);
            if (p == null) return list;

            // ReadToEnd blocks until wsl closes its output, and only after that does WaitForExit
            // wait, for at most three seconds.
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit(3000);

            // Skip(1) drops the column header row that wsl prints before the distro rows.
            foreach (var rawLine in output.Split('\n').Skip(1))
            {
                var line = rawLine.Trim().TrimEnd('\r');
                if (string.IsNullOrWhiteSpace(line)) continue;

                // wsl marks the default distro with a leading '*'. For example, "* Ubuntu Running
                // 2" gives Name "Ubuntu", State "Running", Version "2" and IsDefault true.
                var isDefault = line.StartsWith('*');
                line = line.TrimStart('*').Trim();

                var tokens = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // Rows with fewer than two tokens are skipped, so every stored distro has at least
                // a name and a state.
                if (tokens.Length >= 2)
                {
                    list.Add(new WslDistro(
                        Name:      tokens[0],
                        State:     tokens.Length > 1 ? tokens[1] : "Unknown",
                        Version:   tokens.Length > 2 ? tokens[2] : "?",
                        IsDefault: isDefault));
                }
            }
        }
        catch { /* WSL 실행 실패 무시 */ }
        return list;
    }

    private static LauncherItem MakeDistroItem(WslDistro d)
    {
        // Running distros get a different icon. The State comparison ignores case.
        var symbol   = d.State.Equals("Running", StringComparison.OrdinalIgnoreCase) ? "\uE768" : "\uE756";
        var name     = d.IsDefault ? $"★ {d.Name}" : d.Name;
        var sub      = $"{d.State}  ·  WSL {d.Version}" + (d.IsDefault ? "  (기본)" : "");

        // The launch action carries the bare name, without the star prefix that is added to the
        // display title.
        return new LauncherItem(name, sub, null, ("launch", d.Name), null, symbol);
    }

    private static void RunWsl(string args)
    {
        // When wt.exe is found on PATH, the distro opens in Windows Terminal through "wt wsl -d
        // ..."; otherwise wsl is started through the shell and gets its own console window.
        var wtExe = FindExe("wt.exe");
        if (wtExe != null)
        {
            // The process handle is disposed at once; the launched terminal is neither waited on
            // nor tracked.
            Process.Start(new ProcessStartInfo
            {
                FileName        = wtExe,
                Arguments       = $"wsl {args}",
                UseShellExecute = false,
            })?.Dispose();
            return;
        }
        Process.Start(new ProcessStartInfo
        {
            FileName        = "wsl",
            Arguments       = args,
            UseShellExecute = true,
        })?.Dispose();
    }

    /// <summary>
    /// Returns true only if wsl started, exited within five seconds and returned exit code 0. A
    /// timeout or an exception yields false even if the command later completes.
    /// </summary>
    private static bool RunWslSilent(string args)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName        = "wsl",
                Arguments       = args,
                UseShellExecute = false,
                CreateNoWindow  = true,
            };
            using var p = Process.Start(psi);
            // Short-circuit evaluation means ExitCode is read only after WaitForExit has confirmed
            // that the process ended.
            return p != null && p.WaitForExit(5000) && p.ExitCode == 0;
        }
        catch { return false; }
    }

    private static string? FindExe(string name)
    {
        // Searches the PATH directories in order and returns the first existing file, or null if
        // none matches.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
        {
            var c = System.IO.Path.Combine(dir.Trim(), name);
            if (System.IO.File.Exists(c)) return c;
        }
        return null;
    }
}
