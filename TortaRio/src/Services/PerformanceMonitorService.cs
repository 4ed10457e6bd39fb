/*
 * Samples system CPU, physical RAM and C drive usage every five seconds on a timer thread, using
 * Win32 calls and DriveInfo. Results go into properties that readers poll. CPU usage comes from
 * the difference between two consecutive GetSystemTimes readings, so the previous reading is kept
 * between samples. Each metric's failure is swallowed, and the property keeps its last value.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Timer = System.Threading.Timer;

namespace TortaRio.Services;

internal sealed class PerformanceMonitorService
{
    public static readonly PerformanceMonitorService Instance = new();

    /// <summary>
    /// Null while stopped; StartPolling uses this to ignore a second start.
    /// </summary>
    private Timer? _timer;
    private FILETIME _prevIdle;
    private FILETIME _prevKernel;
    private FILETIME _prevUser;
    /// <summary>
    /// False until one CPU baseline exists; the first sample after start only stores times and
    /// leaves CpuPercent unchanged.
    /// </summary>
    private bool   _hasPrev;

    /// <summary>최근 CPU 사용률 (0~100).</summary>
    public double CpuPercent { get; private set; }

    /// <summary>최근 RAM 사용률 (0~100).</summary>
    public double RamPercent { get; private set; }

    /// <summary>최근 RAM 텍스트 (예: "11.2/16GB").</summary>
    public string RamText { get; private set; } = "";

    /// <summary>최근 C 드라이브 사용률 (0~100).</summary>
    public double DiskCPercent { get; private set; }

    /// <summary>최근 C 드라이브 텍스트 (예: "C:123/256GB").</summary>
    public string DiskCText { get; private set; } = "";

    private PerformanceMonitorService() { }

    /// <summary>폴링 시작.</summary>
    public void StartPolling()
    {
        if (_timer != null) return;
        // Due time 0 takes the first sample at once; later samples follow every 5000 ms on a
        // thread-pool thread.
        _timer = new Timer(_ => Sample(), null, 0, 5_000);
    }

    /// <summary>폴링 중지.</summary>
    public void StopPolling()
    {
        _timer?.Dispose();
        _timer    = null;
        // Clearing the flag makes the next start take a fresh baseline, so the idle gap is not
        // counted as one long interval.
        _hasPrev  = false;
    }

    // ─── 샘플링 ───

    private void Sample()
    {
        SampleCpu();
        SampleRam();
        SampleDisk();
    }

    private void SampleCpu()
    {
        try
        {
            if (!GetSystemTimes(out var idle, out var kernel, out var user)) return;

            if (_hasPrev)
            {
                // Each counter is cumulative, so the differences cover only the last interval.
                var idleDiff    = ToUlong(idle)   - ToUlong(_prevIdle);
                var kernelDiff  = ToUlong(kernel) - ToUlong(_prevKernel);
                var userDiff    = ToUlong(user)   - ToUlong(_prevUser);
                var total       = kernelDiff + userDiff;   // kernel 에 idle 포함
                var busy        = total - idleDiff;
                // Example: kernelDiff 80, userDiff 20 and idleDiff 60 give total 100 and busy 40,
                // so 40%. A zero total leaves 0 rather than dividing.
                CpuPercent      = total > 0 ? Math.Clamp(100.0 * busy / total, 0, 100) : 0;
            }

            // The baseline is updated on every successful read, including the first one.
            _prevIdle   = idle;
            _prevKernel = kernel;
            _prevUser   = user;
            _hasPrev    = true;
        }
        catch { /* 조회 실패는 무시 */ }
    }

    private void SampleRam()
    {
        try
        {
            // GlobalMemoryStatusEx needs dwLength set to the struct size before the call.
            var m = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            if (!GlobalMemoryStatusEx(ref m)) return;

            // dwMemoryLoad is already a 0 to 100 percentage, so no division is needed.
            RamPercent = m.dwMemoryLoad;
            var usedGb  = (m.ullTotalPhys - m.ullAvailPhys) / (1024.0 * 1024 * 1024);
            var totalGb = m.ullTotalPhys / (1024.0 * 1024 * 1024);
            // Used memory is shown with one decimal and total memory rounded to a whole number.
            // For example, 16 GiB total with 4.8 GiB available gives "11.2/16GB".
            RamText     = $"{usedGb:F1}/{totalGb:F0}GB";
        }
        catch { /* 조회 실패는 무시 */ }
    }

    private void SampleDisk()
    {
        try
        {
            // Takes the first ready drive whose root name starts with C, such as "C:\".
            var drive = DriveInfo.GetDrives()
                .FirstOrDefault(d => d.IsReady && d.Name.StartsWith("C", StringComparison.OrdinalIgnoreCase));
            if (drive == null) return;

            var totalBytes = drive.TotalSize;
            var freeBytes  = drive.AvailableFreeSpace;
            var usedBytes  = totalBytes - freeBytes;
            DiskCPercent   = 100.0 * usedBytes / totalBytes;
            var usedGb     = usedBytes / (1024.0 * 1024 * 1024);
            var totalGb    = totalBytes / (1024.0 * 1024 * 1024);
            // Bytes are divided by 1024³, so the shown figures are GiB with a GB label.
            DiskCText      = $"C:{usedGb:F0}/{totalGb:F0}GB";
        }
        catch { /* 조회 실패는 무시 */ }
    }

    // ─── P/Invoke ───

    [StructLayout(LayoutKind.Sequential)]
    private struct FILETIME { public uint Low; public uint High; }

    /// <summary>
    /// The field order and widths follow the native MEMORYSTATUSEX layout that the call fills in.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MEMORYSTATUSEX
    {
        public uint  dwLength;
        public uint  dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out FILETIME idle, out FILETIME kernel, out FILETIME user);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

    /// <summary>
    /// Joins the two 32-bit halves into one 64-bit count. For example, High 1 and Low 5 give
    /// 4294967301.
    /// </summary>
    private static ulong ToUlong(FILETIME ft) => ((ulong)ft.High << 32) | ft.Low;
}
