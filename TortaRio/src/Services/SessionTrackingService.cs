using System;

namespace TortaRio.Services;

/// <summary>
/// Windows 세션 변경 이벤트를 감지하여 Away/Active 상태 전환을 추적합니다.
/// SystemEvents.SessionSwitch를 구독하여 잠금/해제/로그온 이벤트를 처리합니다.
/// </summary>
public sealed class SessionTrackingService : IDisposable
{
    private DateTime? _unlockTime;
    private bool _disposed;

    public SessionTrackingService()
    {
        // 잠금 해제 직후에는 현재 앱을 실행 중이므로 시간을 기록
        _unlockTime = DateTime.Now;

        // Shell 이벤트를 통한 세션 변경 감지 (SystemEvents 활용)
        Microsoft.Win32.SystemEvents.SessionSwitch += OnSessionSwitch;
    }

    private void OnSessionSwitch(object sender, Microsoft.Win32.SessionSwitchEventArgs e)
    {
        if (e.Reason == Microsoft.Win32.SessionSwitchReason.SessionLock)
        {
            // 화면 잠금 → 현재 세션 시간 정산
            FlushActiveTime();
        }
        else if (e.Reason == Microsoft.Win32.SessionSwitchReason.SessionUnlock ||
                 e.Reason == Microsoft.Win32.SessionSwitchReason.SessionLogon)
        {
            // 잠금 해제 또는 로그온 → 새 세션 시작
            _unlockTime = DateTime.Now;
        }
    }

    /// <summary>현재 활성 시간을 사용 통계에 저장합니다.</summary>
    private void FlushActiveTime()
    {
        if (!_unlockTime.HasValue) return;

        var elapsed = (int)(DateTime.Now - _unlockTime.Value).TotalSeconds;
        if (elapsed > 0)
        {
            UsageStatisticsService.AddActiveSeconds(elapsed);
        }
        _unlockTime = null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        // 종료 시 남은 활성 시간 정산
        FlushActiveTime();

        Microsoft.Win32.SystemEvents.SessionSwitch -= OnSessionSwitch;
    }
}
