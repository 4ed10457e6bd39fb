/*
 * The "monitor" prefix: current CPU, memory and disk use and the processes that hold the most
 * memory. "monitor cpu", "monitor mem" and "monitor disk" show one part. CPU use is measured from
 * two GetSystemTimes samples 300 ms apart. Enter opens the resource monitor.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace TortaRio.Handlers;

public class MonitorHandler : IActionHandler
{
    [DllImport("kernel32.dll")]
    private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }
    [DllImport("kernel32.dll")]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX status);

    public string Prefix => "monitor";

    public PluginMetadata Metadata => new("Monitor", "시스템 리소스 모니터", "1.0", "AX", "CPU·메모리·디스크·프로세스 실시간 현황 조회");

    public async Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var part = query.Trim().ToLowerInvariant();
        var all = part.Length == 0;
        if (!all && part is not ("cpu" or "mem" or "disk"))
            return new[] { new LauncherItem($"알 수 없는 항목: {query}", "monitor cpu · monitor mem · monitor disk", null, null, null, "\uE783") };

        var items = new List<LauncherItem>();
        if (all || part == "cpu")
        {
            GetSystemTimes(out var i1, out var k1, out var u1);
            await Task.Delay(300, ct);
            GetSystemTimes(out var i2, out var k2, out var u2);
            var total = (k2 - k1) + (u2 - u1);   // kernel time includes idle time
            var busy = total == 0 ? 0 : 100.0 * (total - (i2 - i1)) / total;
            items.Add(Row($"CPU  {busy:F0}%", $"{Environment.ProcessorCount}개 논리 프로세서", "\uE950"));
        }
        if (all || part == "mem")
        {
            var mem = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            GlobalMemoryStatusEx(ref mem);
            items.Add(Row($"메모리  {mem.dwMemoryLoad}%",
                $"{(mem.ullTotalPhys - mem.ullAvailPhys) / 1073741824d:F1} / {mem.ullTotalPhys / 1073741824d:F1} GB 사용", "\uE964"));
        }
        if (all || part == "disk")
            foreach (var d in DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed))
                items.Add(Row($"디스크 {d.Name}  {100 - 100 * d.AvailableFreeSpace / d.TotalSize}%",
                    $"{d.AvailableFreeSpace / 1073741824d:F1} GB 남음 / {d.TotalSize / 1073741824d:F1} GB", "\uEDA2"));
        if (all || part == "mem")
            foreach (var p in Process.GetProcesses().OrderByDescending(p => p.WorkingSet64).Take(5))
                items.Add(Row($"{p.ProcessName}  {p.WorkingSet64 / 1048576} MB", $"PID {p.Id}", "\uE9D9"));
        return items;
    }

    private static LauncherItem Row(string title, string subtitle, string symbol) =>
        new(title, subtitle, null, "resmon.exe", null, symbol);

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is string exe)
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
        return Task.CompletedTask;
    }
}
