/*
 * The "info " prefix: shows this PC's state at a glance. "info" alone lists every topic; a topic
 * word narrows it: ip, battery, volume, uptime, cpu, ram, disk. Enter on an IP copies it, on a
 * drive opens it in Explorer, on memory opens the resource monitor, on anything else copies the
 * line. StarInfoHandler answers the same under "*".
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using TortaRio.Services;

namespace TortaRio.Handlers;

public class SystemInfoHandler : IActionHandler
{
    [DllImport("winmm.dll")]
    private static extern int waveOutGetVolume(IntPtr hwo, out uint volume);

    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }
    [DllImport("kernel32.dll")]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX status);

    private static readonly string[] Topics = ["ip", "battery", "volume", "uptime", "cpu", "ram", "disk"];

    public virtual string Prefix => "info ";

    public PluginMetadata Metadata => new("SystemInfo", "시스템 정보", "1.0", "AX", "IP · 배터리 · 볼륨 · 가동시간 · CPU · 디스크");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim().ToLowerInvariant();
        var topics = q.Length == 0 ? Topics : Topics.Where(t => t.StartsWith(q)).ToArray();
        if (topics.Length == 0)
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem($"알 수 없는 항목: {query}", "ip · battery · volume · uptime · cpu · ram · disk", null, null, null, "\uE783")
            });
        var items = new List<LauncherItem>();
        foreach (var t in topics)
        {
            try { items.AddRange(Describe(t)); }
            catch (Exception ex) { LogService.Warn($"시스템 정보 '{t}' 조회 실패: {ex.Message}"); }
        }
        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    private static IEnumerable<LauncherItem> Describe(string topic)
    {
        switch (topic)
        {
            case "ip":
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces()
                             .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
                    foreach (var a in ni.GetIPProperties().UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork))
                        yield return new LauncherItem($"IP  {a.Address}", ni.Name, null, ("copy", a.Address.ToString()), null, "\uE968");
                break;
            case "battery":
                yield return Battery();
                break;
            case "volume":
                waveOutGetVolume(IntPtr.Zero, out var vol);
                var level = $"볼륨  {(vol & 0xFFFF) * 100 / 0xFFFF}%";
                yield return new LauncherItem(level, "media vol+ / vol- 로 조절", null, ("copy", level), null, "\uE767");
                break;
            case "uptime":
                var up = TimeSpan.FromMilliseconds(Environment.TickCount64);
                var upText = $"가동 시간  {(int)up.TotalDays}일 {up.Hours}시간 {up.Minutes}분";
                yield return new LauncherItem(upText, $"부팅: {DateTime.Now - up:yyyy-MM-dd HH:mm}", null, ("copy", upText), null, "\uE823");
                break;
            case "cpu":
                var cpu = $"CPU  {Environment.ProcessorCount}개 논리 프로세서";
                yield return new LauncherItem(cpu, RuntimeInformation.OSArchitecture.ToString(), null, ("copy", cpu), null, "\uE950");
                break;
            case "ram":
                var mem = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
                GlobalMemoryStatusEx(ref mem);
                const double Gb = 1024d * 1024 * 1024;
                yield return new LauncherItem($"메모리  {(mem.ullTotalPhys - mem.ullAvailPhys) / Gb:F1} / {mem.ullTotalPhys / Gb:F1} GB ({mem.dwMemoryLoad}%)",
                    "Enter: 리소스 모니터 열기", null, ("open", "resmon.exe"), null, "\uE964");
                break;
            case "disk":
                foreach (var d in DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed))
                    yield return new LauncherItem($"{d.Name}  {d.AvailableFreeSpace / 1073741824d:F1} GB 남음 / {d.TotalSize / 1073741824d:F1} GB",
                        $"{d.VolumeLabel}  ·  Enter: 탐색기에서 열기", null, ("open", d.RootDirectory.FullName), null, "\uEDA2");
                break;
        }
    }

    // Apart from Describe, so that the other topics never load Windows Forms.
    private static LauncherItem Battery()
    {
        var power = System.Windows.Forms.SystemInformation.PowerStatus;
        var plugged = power.PowerLineStatus == System.Windows.Forms.PowerLineStatus.Online ? "충전기 연결됨" : "배터리 사용 중";
        var line = power.BatteryChargeStatus.HasFlag(System.Windows.Forms.BatteryChargeStatus.NoSystemBattery)
            ? "배터리 없음" : $"배터리  {power.BatteryLifePercent:P0}";
        return new LauncherItem(line, plugged, null, ("copy", line), null, "\uE83F");
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        switch (item.Data)
        {
            case ("open", string target):
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
                break;
            case ("copy", string text):
                System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.Clipboard.SetText(text));
                NotificationService.Notify("시스템 정보", "클립보드에 복사했습니다.");
                break;
        }
        return Task.CompletedTask;
    }
}
