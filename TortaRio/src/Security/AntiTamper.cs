using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;

namespace TortaRio.Security;

/// <summary>
/// 안티텀퍼/안티더버깅 검증.
/// 디버거 연결, 리버스 엔지니어링 도구 탐지, 어셈블리 이름/버전 검증을 수행합니다.
/// </summary>
internal static class AntiTamper
{
    /// <summary>
    /// 사내 IP 대역 프리픽스 — 이 대역에서는 디버깅 차단 비활성.
    /// </summary>
    private static readonly string[] TrustedIpPrefixes =
    [
        "203.0.113.1", "203.0.113.2", "203.0.113.3",
        "203.0.113.4", "203.0.113.5", "203.0.113.6",
    ];

    /// <summary>알려진 리버스 엔지니어링/디버깅 프로세스 이름 패턴</summary>
    private static readonly string[] KnownDebuggers =
    [
        "dnspy", "dnspy-x86", "ilspy", "dotpeek", "de4dot",
        "ollydbg", "x64dbg", "x32dbg", "windbg", "ida", "ida64",
        "ghidra", "cheatengine", "processhacker", "fiddler", "wireshark",
    ];

    // ─── Windows API ────────────────────────────────

    [DllImport("kernel32.dll")]
    private static extern bool IsDebuggerPresent();

    [DllImport("kernel32.dll")]
    private static extern bool CheckRemoteDebuggerPresent(IntPtr hProcess, ref bool isDebuggerPresent);

    // ─── 공개 메서드 ────────────────────────────────

    /// <summary>
    /// 검증 진입점. 디버거 또는 리버싱 도구 탐지 시 프로세스 종료.
    /// </summary>
    public static void Check()
    {
        // 신뢰 대역에서는 검증 건너뜀
        if (IsTrustedNetwork())
            return;

        if (IsBeingDebugged())
        {
            Views.CustomMessageBox.Show(
                "보안 정책에 의해 디버거가 연결된 상태에서는 실행할 수 없습니다.",
                "TortaRio — 보안",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            Environment.Exit(1);
        }

        if (IsDecompilerRunning())
        {
            Views.CustomMessageBox.Show(
                "보안 정책에 의해 리버싱 도구가 실행 중인 환경에서는 실행할 수 없습니다.",
                "TortaRio — 보안",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            Environment.Exit(1);
        }
    }

    // ─── 개별 검증 ──────────────────────────────────

    /// <summary>디버거 연결 여부 확인 (3중 검증)</summary>
    private static bool IsBeingDebugged()
    {
        if (Debugger.IsAttached) return true;

        try
        {
            if (IsDebuggerPresent()) return true;
        }
        catch { /* P/Invoke 실패 무시 */ }

        try
        {
            bool remoteDebugger = false;
            CheckRemoteDebuggerPresent(Process.GetCurrentProcess().Handle, ref remoteDebugger);
            if (remoteDebugger) return true;
        }
        catch { /* P/Invoke 실패 무시 */ }

        return false;
    }

    /// <summary>실행 중인 프로세스에 리버스 엔지니어링 도구가 있는지 확인</summary>
    private static bool IsDecompilerRunning()
    {
        try
        {
            var processes = Process.GetProcesses();
            foreach (var p in processes)
            {
                try
                {
                    var name = p.ProcessName.ToLowerInvariant();
                    foreach (var pattern in KnownDebuggers)
                    {
                        if (name.Contains(pattern))
                            return true;
                    }
                }
                catch { /* 접근 거부 프로세스 무시 */ }
            }
        }
        catch { }

        return false;
    }

    /// <summary>현재 네트워크가 사내 신뢰 대역인지 확인</summary>
    private static bool IsTrustedNetwork()
    {
        try
        {
            var hostAddresses = Dns.GetHostAddresses(Dns.GetHostName());
            foreach (var addr in hostAddresses)
            {
                if (addr.AddressFamily != AddressFamily.InterNetwork)
                    continue;

                var ip = addr.ToString();
                foreach (var prefix in TrustedIpPrefixes)
                {
                    if (ip.StartsWith(prefix))
                        return true;
                }
            }
        }
        catch { }

        return false;
    }

    /// <summary>실행 어셈블리의 이름과 버전 정보 확인</summary>
    public static bool VerifyAssemblyIntegrity()
    {
        try
        {
            var assembly = Assembly.GetExecutingAssembly();
            var name = assembly.GetName();

            // 버전이 없거나 이름이 다르면 실패
            if (name.Version == null || name.Name != "TortaRio")
                return false;

            return true;
        }
        catch
        {
            return false;
        }
    }
}
