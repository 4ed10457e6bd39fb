/*
 * Reads and sets the laptop's built-in display brightness through WMI, queried via a hidden
 * PowerShell process. GetItemsAsync reads the current level first and returns only a "sensor not
 * found" item if that read fails. Otherwise it builds items whose Data is a ("set", target) tuple.
 * ExecuteAsync pattern-matches that tuple and passes the target to SetBrightness, then reports
 * success or failure through NotificationService.
 */
using System.Windows;
using System.Windows.Threading;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// bright — 화면 밝기 제어.
/// WMI WmiMonitorBrightnessMethods 로 설정 (내장 디스플레이만 지원).
/// </summary>
public class BrightHandler : IActionHandler
{
    public string Prefix => "bright";

    public PluginMetadata Metadata => new(
        "밝기 제어",
        "화면 밝기 조절 — 설정·증감 (노트북)",
        "1.0",
        "Sample Author");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var subAction = query.Trim().ToLowerInvariant();
        var items = new List<LauncherItem>();

        // A negative value is the failure signal from GetCurrentBrightness, so no other menu is
        // offered when WMI cannot be read.
        int pct = GetCurrentBrightness();
        if (pct < 0)
        {
            items.Add(new LauncherItem("밝기 센서를 찾을 수 없습니다",
                "노트북 내장 디스플레이에서만 동작합니다 (외장 모니터 미지원)",
                null, null, null, Symbol: "\uE7BA"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        var bar = BrightnessBar(pct);

        if (string.IsNullOrWhiteSpace(subAction))
        {
            items.Add(new LauncherItem($"현재 밝기: {pct}%", bar + "  ·  bright 70 / bright up / bright down", null, null, null, Symbol: "\uE706"));
            // Targets are computed from the level read now and clamped to 0–100, so at 95% "up"
            // sets 100 rather than 105.
            items.Add(new LauncherItem("bright up", "밝기 +10%", null, ("set", Math.Min(pct + 10, 100)), null, Symbol: "\uE706"));
            items.Add(new LauncherItem("bright down", "밝기 −10%", null, ("set", Math.Max(pct - 10, 0)), null, Symbol: "\uE706"));
            foreach (var v in new[] { 10, 25, 50, 75, 100 })
                items.Add(new LauncherItem($"bright {v}", $"밝기 {v}%", null, ("set", v), null, Symbol: "\uE706"));
        }
        else if (subAction is "up" or "올려" or "+")
        {
            int target = Math.Min(pct + 10, 100);
            items.Add(new LauncherItem($"밝기 +10% → {target}%", BrightnessBar(target), null, ("set", target), null, Symbol: "\uE706"));
        }
        else if (subAction is "down" or "내려" or "-")
        {
            int target = Math.Max(pct - 10, 0);
            items.Add(new LauncherItem($"밝기 −10% → {target}%", BrightnessBar(target), null, ("set", target), null, Symbol: "\uE706"));
        }
        else if (int.TryParse(subAction, out int v) && v >= 0 && v <= 100)
        {
            items.Add(new LauncherItem($"밝기 {v}% 설정", $"{BrightnessBar(v)}  (현재 {pct}%)", null, ("set", v), null, Symbol: "\uE706"));
        }
        else
        {
            items.Add(new LauncherItem($"'{query}' — 알 수 없는 명령", "사용법: bright 70 / bright up / bright down", null, null, null, Symbol: "\uE7BA"));
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Items without a ("set", int) payload, such as the informational rows whose Data is null,
        // are ignored.
        if (item.Data is not ("set", int v)) return Task.CompletedTask;
        if (SetBrightness(v))
            NotificationService.Notify("bright", $"밝기 {v}%");
        else
            NotificationService.Notify("bright", "밝기 설정 실패 — 노트북 내장 디스플레이에서만 동작합니다.");
        return Task.CompletedTask;
    }

    private static string BrightnessBar(int pct)
    {
        // The bar has 20 cells of 5% each, and integer division truncates, so 73% gives 14 filled
        // and 6 empty cells.
        int filled = pct / 5;
        return "[" + new string('█', filled) + new string('░', 20 - filled) + "]";
    }

    private static int GetCurrentBrightness()
    {
        try
        {
            var result = RunPowerShell(
                "(Get-CimInstance -Namespace root/WMI -ClassName WmiMonitorBrightness -ErrorAction Stop).CurrentBrightness");
            // Anything that does not parse as a single integer is treated as unavailable. This
            // includes empty output, or several values printed on separate lines.
            return int.TryParse(result.Trim(), out int val) ? val : -1;
        }
        catch { return -1; }
    }

    private static bool SetBrightness(int level)
    {
        try
        {
            level = Math.Clamp(level, 0, 100);
            // The doubled braces in the interpolated string produce the literal @{...} hashtable
            // PowerShell needs. The trailing 'ok' is printed only if both cmdlets ran without a
            // terminating error.
            var result = RunPowerShell(
                $"$m = Get-CimInstance -Namespace root/WMI -ClassName WmiMonitorBrightnessMethods -ErrorAction Stop; " +
                $"$null = Invoke-CimMethod -InputObject $m -MethodName WmiSetBrightness -Arguments @{{Timeout=1; Brightness={level}}} -ErrorAction Stop; 'ok'");
            return result.Trim() == "ok";
        }
        catch { return false; }
    }

    private static string RunPowerShell(string command)
    {
        var psi = new System.Diagnostics.ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = $"-NoProfile -NonInteractive -Command \"{command}\"",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using var proc = System.Diagnostics.Process.Start(psi)!;
        // Standard output is read to the end before waiting, so the read itself blocks until
        // PowerShell closes its output. The 3-second wait afterwards only bounds the time spent on
        // process exit.
        var output = proc.StandardOutput.ReadToEnd();
        proc.WaitForExit(3000);
        return output;
    }
}
