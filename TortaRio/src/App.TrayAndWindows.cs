/*
 * Starts the tray application as a single instance. It loads settings, builds a command resolver
 * from the built-in handlers plus plugins, and hands it to the launcher window. It then wires
 * global hotkeys, snippet expansion, the tray menu, a file-dialog watcher and the optional dock
 * bar to that launcher. Handlers that touch windows marshal to the UI thread with
 * Dispatcher.Invoke. The text-action path copies the current selection through a simulated Ctrl+C
 * and turns it into a "! " prompt in the launcher. Long-lived services stay in fields so OnExit
 * can dispose them, and the chat, settings and dock windows are created once and reused.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using TortaRio.Core;
using TortaRio.Handlers;
using TortaRio.Security;
using TortaRio.Services;
using TortaRio.ViewModels;
using TortaRio.Views;

namespace TortaRio;

/// <summary>
/// TortaRio 메인 앱. 단일 인스턴스 보장, Alt+Space(핸들 캡처) → AX Commander 토글.
/// </summary>
public partial class App : System.Windows.Application
{
    /// <summary>인덱스 서비스 공개 접근 (설정 UI 등).</summary>
    public IndexService? IndexService => _indexService;
    public SettingsService? SettingsService => _settings;
    public ClipboardHistoryService? ClipboardHistoryService => _clipboardHistory;
    /// <summary>에이전트 메모리 서비스 — HelpHandler, ChatHandler 등에서 키워드 학습에 사용.</summary>
    public AgentMemoryService? MemoryService => _memoryService;
    public Services.Agent.ToolRegistry? ToolRegistry => _chatWindow?.ToolRegistry;
    /// <summary>
    /// Created by whichever runs first, PrewarmChatWindow at idle or OpenAiChat on first use; both
    /// check for null, so only one instance ever exists, and OnExit force-closes it.
    /// </summary>
    private ChatWindow? _chatWindow;

    /// <summary>
    /// Per-user Run key under HKEY_CURRENT_USER; the value named by AutoRunName holds the quoted
    /// executable path.
    /// </summary>
    private const string AutoRunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    private const string AutoRunName = "TortaRio";

    /// <summary>
    /// Builds the tray icon and the WPF popup menu. The AI item's Border is taken out so its
    /// visibility can be updated each time the menu opens. The autostart toggle starts from the
    /// registry state at build time. Left click opens the launcher and right click opens the menu.
    /// </summary>
    private void SetupTrayIcon(PluginHost pluginHost, SettingsService settings)
    {
        _trayIcon = new System.Windows.Forms.NotifyIcon
        {
            Text = "TortaRio",
            Visible = true,
            Icon = LoadAppIcon()
        };

        // Custom tray popup menu (replaces Windows ContextMenuStrip)
        _trayMenu = new TrayMenuWindow();

        // Callbacks that touch WPF windows go through Dispatcher.Invoke; the plugin reload and
        // log-folder items run directly.
        _trayMenu
            .AddItem("\uE7C5", "AX Commander 호출하기", () => Dispatcher.Invoke(() =>
            {
                _launcher?.Show();
            }))
            .AddItem("\uE8BD", "AX Agent 대화하기", () => Dispatcher.Invoke(() =>
            {
                OpenAiChat();
            }), out System.Windows.Controls.Border aiTrayItem)
            .AddItem("\uE8A7", "독 바 표시", () => Dispatcher.Invoke(() => ToggleDockBar()))
            .AddSeparator()
            .AddItem("\uE72C", "플러그인 재로드", () =>
            {
                pluginHost.Reload();
                _trayIcon!.ShowBalloonTip(2000, "TortaRio", "플러그인이 재로드되었습니다.",
                    System.Windows.Forms.ToolTipIcon.None);
            })
            .AddItem("\uE838", "로그 폴더 열기", () =>
            {
                // The logs folder sits under the roaming AppData directory; explorer.exe receives
                // it as its argument.
                string logDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "TortaRio", "logs");
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "explorer.exe", logDir) { UseShellExecute = true });
            })
            .AddItem("\uE9D9", "사용 통계", () => Dispatcher.Invoke(() =>
            {
                new TortaRio.Views.StatisticsWindow().Show();
            }))
            .AddItem("\uE736", "사용 가이드 문서보기", () =>
            {
                try
                {
                    Dispatcher.Invoke(() =>
                    {
                        new TortaRio.Views.GuideViewerWindow().Show();
                    });
                }
                catch (Exception ex) { LogService.Error($"사용 가이드 열기 실패: {ex.Message}"); }
            })
            .AddSeparator()
            .AddToggleItem("\uE82F", "Windows 시작 시 자동 실행", IsAutoStartEnabled(),
                isChecked => { SetAutoStart(isChecked); }, out _,     out _)
            .AddSeparator()
            .AddItem("\uE713", "설정", () => Dispatcher.Invoke(OpenSettings))
                    .AddItem("\uE946", "개발 정보", () => Dispatcher.Invoke(() =>
                    {
                        new TortaRio.Views.AboutWindow().Show();
                    }))
            .AddItem("\uE711", "종료", () =>
            {
                // The listener and icon are disposed here first; OnExit then disposes them along
                // with every other service.
                _inputListener?.Dispose();
                _trayIcon?.Dispose();
                Shutdown();
            });

        // AI 메뉴 아이템: AiEnabled 변경 시 재빌드 없이 즉시 반영
        _trayMenu.Opening += () =>
        {
            // Visibility is recomputed from AiEnabled on every open, so turning AI on or off in
            // settings takes effect without rebuilding the menu.
            if (aiTrayItem is not null)
                aiTrayItem.Visibility = settings.Settings.AiEnabled
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed;
        };

        // Left click = search
        _trayIcon.MouseClick += (_, e) =>
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                Dispatcher.Invoke(() => _launcher?.Show());
            }
            else if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                // Custom WPF menu — opens upward, icon hover, grouped, fade-in
                Dispatcher.Invoke(() => _trayMenu?.ShowWithUpdate());
            }
        };

        // v0.2: 알림 센터 — 트레이 balloon tip 초기화
        NotificationService.Initialize((title, msg) =>
        {
            // Routes every app notification to a four-second tray balloon on the UI thread.
            Dispatcher.Invoke(() =>
            {
                _trayIcon?.ShowBalloonTip(4000, title, msg,
                    System.Windows.Forms.ToolTipIcon.None);
            });
        });
    }

    /// <summary>플러그인 등에서 설정 창을 여는 콜백.</summary>
    public void OpenSettingsFromChat() => Dispatcher.Invoke(OpenSettings);

    /// <summary>
    /// v0.9.4-beta: 앱 시작 시 ChatWindow를 미리 생성 (숨김 상태).
    /// InitializeComponent + ApplyTheme + InitSystemMessage + LoadAndShowRecentSession을
    /// 백그라운드에서 완료해두어 첫 클릭 시 즉시 표시.
    /// </summary>
    internal void PrewarmChatWindow()
    {
        // Returns early if the window exists or settings are not loaded, so prewarming never
        // creates a second instance.
        if (_chatWindow is not null || _settings is null) return;
        _chatWindow = new ChatWindow(_settings);
        // Show/Hide 없이 생성만 해두면 WPF가 첫 표시 시 레이아웃·렌더 준비 완료 상태로 처리
    }

    private void OpenAiChat()
    {
        // Creates the chat window on demand if the idle prewarm has not run yet, then shows and
        // focuses the single shared instance.
        if (_settings is null) return;
        if (_chatWindow is null)
            _chatWindow = new ChatWindow(_settings);
        _chatWindow.Show();
        _chatWindow.Activate();
    }

    /// <summary>v1.4: 플로팅 독바 표시/숨기기 토글.</summary>
    public void ToggleDockBar()
    {
        // Second call hides the bar. The window and its callbacks are created once, but items and
        // appearance are rebuilt from settings on every show, so setting changes apply the next
        // time it opens.
        if (_dockBar?.IsVisible == true)
        {
            _dockBar.Hide();
            return;
        }

        if (_dockBar == null)
        {
            _dockBar = new DockBarWindow();
            // The query is set at Input priority after Show and Activate, so the launcher input
            // exists when it is filled.
            _dockBar.OnQuickSearch = (query) =>
            {
                if (_launcher == null) return;
                _launcher.Show();
                _launcher.Activate();
                if (!string.IsNullOrEmpty(query))
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,
                        new Action(() => _launcher.SetInputText(query)));
            };
            // The target window is recorded first; this button always uses "region" mode,
            // regardless of the capture hotkey's configured mode.
            _dockBar.OnCapture = async () =>
            {
                Services.WindowTracker.Capture();
                if (_captureHandler != null)
                    await _captureHandler.CaptureDirectAsync("region");
            };
            _dockBar.OnOpenAgent = () =>
            {
                if (_launcher == null) return;
                _launcher.Show();
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,
                    new Action(() => _launcher.SetInputText("!")));
            };
        }

        var ls = _settings?.Settings.Launcher;
        // Used when settings are missing: launcher, clipboard, capture, agent, clock and cpu.
        var items = ls?.DockBarItems ?? ["launcher", "clipboard", "capture", "agent", "clock", "cpu"];
        _dockBar.BuildFromSettings(items);

        // Every drag persists the new position with an immediate Save; the handler is reassigned
        // on each show.
        _dockBar.OnPositionChanged = (left, top) =>
        {
            if (_settings != null)
            {
                _settings.Settings.Launcher.DockBarLeft = left;
                _settings.Settings.Launcher.DockBarTop = top;
                _settings.Save();
            }
        };

        _dockBar.Show();
        // Applied after Show; when settings are null the defaults are opacity 0.92, left and top
        // -1, and glow off.
        _dockBar.ApplySettings(
            ls?.DockBarOpacity ?? 0.92,
            ls?.DockBarLeft ?? -1,
            ls?.DockBarTop ?? -1,
            ls?.DockBarRainbowGlow ?? false);
    }

    /// <summary>독바 항목을 재빌드 (설정 저장 후 호출).</summary>
    public void RefreshDockBar()
    {
        // No-op while the bar is hidden or was never created; ToggleDockBar rebuilds from settings
        // on the next show anyway.
        if (_dockBar == null || !_dockBar.IsVisible) return;
        var ls = _settings?.Settings.Launcher;
        var items = ls?.DockBarItems ?? ["launcher", "clipboard", "capture", "agent", "clock", "cpu"];
        _dockBar.BuildFromSettings(items);
        _dockBar.ApplySettings(
            ls?.DockBarOpacity ?? 0.92,
            ls?.DockBarLeft ?? -1,
            ls?.DockBarTop ?? -1,
            ls?.DockBarRainbowGlow ?? false);
    }

    /// <summary>
    /// Focuses an open settings window instead of creating another. A new window gets two theme
    /// callbacks, one that previews a theme on the launcher and one that restores the saved theme.
    /// It also gets a hook that pauses the global hotkey while a shortcut is being recorded.
    /// </summary>
    private void OpenSettings()
    {
        // 이미 열려 있으면 맨 앞으로 가져와서 중복 생성 방지
        if (_settingsWindow != null && _settingsWindow.IsVisible)
        {
            _settingsWindow.Activate();
            return;
        }

        if (_settings == null || _launcher == null) return;

        var vm = new SettingsViewModel(_settings);
        _settingsWindow = new TortaRio.Views.SettingsWindow(
            vm,
            themeKey =>
            {
                // The preview copies each ColorRows entry by reflection; a row whose Property
                // names no public property of CustomThemeColors is skipped because GetProperty
                // returns null.
                if (themeKey == "custom")
                {
                    // 빌더에서 현재 ColorRows 값을 읽어 즉시 프리뷰
                    var previewColors = new TortaRio.Models.CustomThemeColors();
                    foreach (var row in vm.ColorRows)
                    {
                        var prop = typeof(TortaRio.Models.CustomThemeColors).GetProperty(row.Property);
                        prop?.SetValue(previewColors, row.Hex);
                    }
                    _launcher!.ApplyTheme(themeKey, previewColors);
                }
                else
                {
                    _launcher!.ApplyTheme(themeKey, _settings.Settings.Launcher.CustomTheme);
                }
            },
            () =>
            {
                // Reapplies the saved theme, falling back to "system" when none is stored.
                _launcher!.ApplyTheme(_settings.Settings.Launcher.Theme ?? "system",
                                     _settings.Settings.Launcher.CustomTheme);
            })
        {
            // v0.5: 단축키 레코더 활성화 시 기존 핫키 비활성화
            SuspendHotkeyCallback = suspend =>
            {
                // Suspending stops the hook from firing while the user presses the new key
                // combination in the recorder.
                if (_inputListener != null)
                    _inputListener.SuspendHotkey = suspend;
            }
        };

        // 저장 완료 후 단축키 즉시 갱신
        vm.SaveCompleted += (_, _) =>
        {
            // After a save, both hotkeys are rebound from the new settings and the work-time
            // reminder timer restarts, so changes apply without a restart.
            if (_inputListener != null && _settings != null)
            {
                _inputListener.UpdateHotkey(_settings.Settings.Hotkey);
                _inputListener.UpdateCaptureHotkey(
                    _settings.Settings.ScreenCapture.GlobalHotkey,
                    _settings.Settings.ScreenCapture.GlobalHotkeyEnabled);
            }
            // 워크타임 알리미 설정 변경 반영 (비활성화 시 타이머 중지)
            _worktimeReminder?.RestartTimer();
        };
        _settingsWindow.Show();
    }

    /// <summary>
    /// icon.ico를 SmallIconSize로 로딩. 로딩 실패 시 시스템 기본 아이콘 반환.
    ///
    /// System.Drawing.Icon은 ICO 파일에서 요청 크기에 가장 가까운 프레임 하나만 선택한다.
    /// SmallIconSize를 명시해 트레이 아이콘에 최적 해상도 프레임을 선택하게 한다.
    /// </summary>
    private static Icon LoadAppIcon()
    {
        // Asks for the small icon size so the tray shows the nearest matching frame. The file
        // beside the executable is tried first, then the embedded resource, then the stock
        // application icon; each failure is swallowed so the next source is tried.
        var sz = System.Windows.Forms.SystemInformation.SmallIconSize;
        try
        {
            // 1순위: exe 옆 Assets\icon.ico (빌드 출력)
            var exeDir = Path.GetDirectoryName(Environment.ProcessPath)
                         ?? AppContext.BaseDirectory;
            var iconPath = Path.Combine(exeDir, "Assets", "icon.ico");
            if (File.Exists(iconPath))
                return new Icon(iconPath, sz);
        }
        catch { }

        try
        {
            // 2순위: WPF 리소스 스트림 (단일 파일 배포 fallback)
            var resInfo = System.Windows.Application.GetResourceStream(
                new Uri("pack://application:,,,/Assets/icon.ico"));
            // A missing resource gives no stream and falls through to the stock icon.
            if (resInfo?.Stream is Stream stream)
                return new Icon(stream, sz);
        }
        catch { }

        return SystemIcons.Application;
    }

    // ─────────────────────────────────────────────
    // 자동 시작 (v0.2)
    // ─────────────────────────────────────────────

    private static bool IsAutoStartEnabled()
    {
        // Only the value's presence is checked, not its path. Failure reads as disabled, and
        // OnStartup then leaves the entry as it is.
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(AutoRunKey, false);
            return key?.GetValue(AutoRunName) != null;
        }
        catch { return false; }
    }

    private static void SetAutoStart(bool enable)
    {
        try
        {
            // Opened writable; if the key does not exist nothing is written.
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(AutoRunKey, true);
            if (key is null) return;

            if (enable)
            {
                // The path is quoted when stored so folders containing spaces still launch; an
                // empty path writes nothing.
                var exePath = Environment.ProcessPath
                              ?? System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName
                              ?? string.Empty;
                if (!string.IsNullOrEmpty(exePath))
                    key.SetValue(AutoRunName, $"\"{exePath}\"");
            }
            else
            {
                // Removing an absent value is not an error, so turning autostart off twice is
                // harmless.
                key.DeleteValue(AutoRunName, throwOnMissingValue: false);
            }
        }
        catch (Exception ex)
        {
            // Registry failures are only logged; the tray toggle keeps whatever state the user
            // clicked.
            LogService.Warn($"자동 시작 레지스트리 설정 실패: {ex.Message}");
        }
    }

    /// <summary>
    /// Releases everything held in fields. ReleaseMutex sits in a try because it throws when the
    /// calling thread does not own the mutex; Dispose still runs afterwards.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        _chatWindow?.ForceClose();
        _inputListener?.Dispose();
        _clipboardHistory?.Dispose();
        _indexService?.Dispose();
        _sessionTracking?.Dispose();
        _worktimeReminder?.Dispose();
        _sharedLlm?.Dispose();
        _trayIcon?.Dispose();
        try { _singleInstanceMutex?.ReleaseMutex(); } catch { }
        _singleInstanceMutex?.Dispose();
        LogService.Info("=== TortaRio 종료 ===");
        base.OnExit(e);
    }
}
