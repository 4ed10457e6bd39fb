/*
 * Starts a single tray-resident instance, then wires the launcher together in a fixed order:
 * settings, shared services, command handlers, plugins, the launcher window, deferred idle work,
 * the index build, the global keyboard hook, the tray menu and the file-dialog watcher. The
 * settings object and the clipboard history instance are passed to many handlers, so each of them
 * shares one copy. Hook and watcher callbacks marshal onto the WPF dispatcher before they touch
 * windows. The hotkey path either toggles the launcher or copies the current selection and turns
 * it into an AI prompt in the launcher input. Shutdown disposes services and releases the instance
 * mutex.
 */
using System.IO;
using System.Windows;
using TortaRio.Core;
using TortaRio.Handlers;
using TortaRio.Services;
using TortaRio.Services.Agent;
using TortaRio.Views;
using TortaRio.ViewModels;

namespace TortaRio;

/// <summary>
/// TortaRio — WPF Application 진입점.
///
/// 시작 순서:
///   1. AntiTamper 무결성 체크
///   2. 중복 실행 방지 (Mutex)
///   3. 설정 로드 (SettingsService)
///   4. 플러그인 로드 (PluginHost)
///   5. 인덱스 빌드 + 파일 감시 (IndexService)
///   6. 글로벌 키보드 훅 설치 (InputListener)
///   7. 트레이 아이콘 등록 (NotifyIcon)
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Owned only by the first instance; stays null in a second instance, so OnExit has nothing to
    /// release there.
    /// </summary>
    private Mutex? _singleInstanceMutex;
    private InputListener? _inputListener;

    /// <summary>
    /// P/Invoke declarations used only by TryGetSelectedText to inject keystrokes; sequential and
    /// explicit layouts let the marshaller pass these structs to SendInput as native memory, and
    /// only the keyboard member of the union is declared.
    /// </summary>
    private static class NativeMethods
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        public struct INPUT { public uint type; public InputUnion u; }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
        public struct InputUnion { [System.Runtime.InteropServices.FieldOffset(0)] public MOUSEINPUT mi; [System.Runtime.InteropServices.FieldOffset(0)] public KEYBDINPUT ki; }

        // The largest member of the union: without it INPUT is smaller than SendInput's cbSize check allows.
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        public struct MOUSEINPUT { public int dx; public int dy; public uint mouseData; public uint dwFlags; public uint time; public nint dwExtraInfo; }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        public struct KEYBDINPUT { public ushort wVk; public ushort wScan; public uint dwFlags; public uint time; public nint dwExtraInfo; }
    }
    private LauncherWindow? _launcher;
    private System.Windows.Forms.NotifyIcon? _trayIcon;
    private TrayMenuWindow? _trayMenu;
    private SettingsService? _settings;
    private SettingsWindow? _settingsWindow;
    private PluginHost? _pluginHost;
    private ClipboardHistoryService? _clipboardHistory;
    private DockBarWindow? _dockBar;
    private FileDialogWatcher? _fileDialogWatcher;
    /// <summary>
    /// Volatile, so threads other than the one that assigned it see the instance through the
    /// IndexService property.
    /// </summary>
    private volatile IndexService? _indexService;
    private SessionTrackingService? _sessionTracking;
    private WorktimeReminderService? _worktimeReminder;
    private ScreenCaptureHandler? _captureHandler;
    private AgentMemoryService? _memoryService;
    private LlmService? _sharedLlm;
    private PluginInstallService? _pluginInstallService;
    
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // ── 0. 무결성 체크 (AntiTamper) ──────────────────────────────────
        TortaRio.Security.AntiTamper.Check();

        // ── 글로벌 예외 핸들러 ───────────────────────────────────────────
        DispatcherUnhandledException += (_, ex) =>
        {
            // Logs the full exception, including its stack, while the dialog shows only the
            // message text.
            LogService.Error($"미처리 예외: {ex.Exception}");
            CustomMessageBox.Show(
                $"오류가 발생했습니다:\n{ex.Exception.Message}\n\n로그 폴더를 확인하세요.",
                "TortaRio 오류",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // Marks the exception handled so the dispatcher keeps running and the tray app stays
            // alive after the dialog.
            ex.Handled = true;
        };

        // ── 1. 중복 실행 방지 ────────────────────────────────────────────
        _singleInstanceMutex = new Mutex(true, @"Global\TortaRio_SingleInstance", out bool createdNew);
        // The "Global\" prefix makes the name machine-wide, so a copy started from another session
        // is also refused; createdNew is false when another process already holds it.
        if (!createdNew)
        {
            _singleInstanceMutex.Dispose();
            _singleInstanceMutex = null;  // OnExit 이중 해제 방지
            CustomMessageBox.Show(
                "AX Copilot가 이미 실행 중입니다.\n트레이 아이콘을 확인하세요.",
                "TortaRio",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            Shutdown();
            return;
        }

        LogService.Info("=== TortaRio 시작 ===");

        // ── 2. 설정 로드 ─────────────────────────────────────────────────
        _settings = new SettingsService();
        var settings = _settings;
        // Settings must be loaded before anything below reads them, since almost every service and
        // handler takes this instance.
        settings.Load();

        // LLM 서비스 앱 전체 공유 인스턴스 생성 (세션 토큰 공유)
        _sharedLlm = new LlmService(settings);

        // 에이전트 플러그인 설치 서비스 초기화
        _pluginInstallService = new PluginInstallService();

        // 마이그레이션 알림 — Dispatcher.BeginInvoke로 지연 표시
        if (settings.MigrationSummary != null)
        {
            // Loaded priority defers the dialog until the dispatcher has handled higher-priority
            // startup work, so OnStartup is not blocked by a modal box.
            Dispatcher.BeginInvoke(
                new System.Action(() =>
                    CustomMessageBox.Show(
                        settings.MigrationSummary,
                        "TortaRio — 설정 업데이트",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information)),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }
        L10n.SetLanguage(settings.Settings.Launcher.Language);
        // Runs on every start: a Run value that is present is written again with this
        // executable's path; one that the user removed stays removed.
        if (IsAutoStartEnabled()) SetAutoStart(true);
        // 에이전트 메모리 초기화
        _memoryService = new AgentMemoryService();
        // The memory store is loaded from the configured LLM work folder, so it depends on
        // settings already being loaded.
        _memoryService.Load(settings.Settings.Llm.WorkFolder);

        // ── 3. 인덱스 ────────────────────────────────────────────────────
        _indexService = new IndexService(settings);
        var index = _indexService;

        // ── 4. 검색 엔진 + 핸들러 등록 ──────────────────────────────────
        var fuzzy    = new FuzzyEngine(index);
        var commands = new CommandResolver(fuzzy, settings);
        var context  = new ContextManager(settings);

        // 세션 추적 서비스 시작 (활성 창 Win32 폴링)
        _sessionTracking = new SessionTrackingService();

        // 근무시간 미입력 리마인더 서비스
        _worktimeReminder = new WorktimeReminderService(settings, Dispatcher);

        // 클립보드 히스토리 서비스 (Initialize는 UI 초기화 후 Dispatcher에서 실행)
        _clipboardHistory = new ClipboardHistoryService(settings);

        // Every built-in handler is registered before PluginHost receives the resolver, so plugin
        // commands are added after these; the clipboard history instance is shared with the
        // history, service and diff handlers.
        commands.RegisterHandler(new CalculatorHandler());
        commands.RegisterHandler(new SystemCommandHandler(settings));
        commands.RegisterHandler(new SnippetHandler(settings));
        commands.RegisterHandler(new ClipboardHistoryHandler(_clipboardHistory));
        commands.RegisterHandler(new WorkspaceHandler(context, settings));
        commands.RegisterHandler(new UrlAliasHandler(settings));
        commands.RegisterHandler(new FolderAliasHandler(settings));
        commands.RegisterHandler(new BatchHandler(settings));
        // v2.1.0: 클립보드 변환기
        commands.RegisterHandler(new ClipboardHandler(settings));
        // v2.1.0: 브라우저 즐겨찾기
        commands.RegisterHandler(new BookmarkHandler());
        // v2.8.0: 웹 검색 AI 요약 — registered before "?" so that "?!" input reaches it
        commands.RegisterHandler(new WebSearchSummaryHandler(settings, _sharedLlm));
        // v2.1.0: 자연어 웹검색
        commands.RegisterHandler(new WebSearchHandler(settings));
        // v2.1.0: 프로세스 관리
        commands.RegisterHandler(new ProcessHandler());
        // v2.1.0: 미디어 제어 / 시스템 정보 / 이모지 / 색상 / 최근 파일 / 노트
        commands.RegisterHandler(new MediaHandler());
        commands.RegisterHandler(new SystemInfoHandler());
        commands.RegisterHandler(new StarInfoHandler());
        commands.RegisterHandler(new EmojiHandler());
        commands.RegisterHandler(new ColorHandler());
        commands.RegisterHandler(new RecentFilesHandler());
        commands.RegisterHandler(new NoteHandler());
        // v2.2.0: 프로그램 제거 / 포트 확인 / 환경 변수 / JSON / 인코딩 / 스냅샷 / 스크린 캡처 / 색상 픽 / 날짜 계산 / 서비스
        commands.RegisterHandler(new UninstallHandler());
        commands.RegisterHandler(new PortHandler());
        commands.RegisterHandler(new EnvHandler());
        commands.RegisterHandler(new JsonHandler());
        commands.RegisterHandler(new EncodeHandler());
        commands.RegisterHandler(new SnapHandler());
        _captureHandler = new ScreenCaptureHandler(settings);
        commands.RegisterHandler(_captureHandler);
        commands.RegisterHandler(new ColorPickHandler());
        commands.RegisterHandler(new DateCalcHandler());
        commands.RegisterHandler(new ServiceHandler(_clipboardHistory));
        // v2.3.0: 클립보드 파이프 (클립보드 연계 체인 실행)
        commands.RegisterHandler(new ClipboardPipeHandler());
        // 작업 일지 / 워크 플로우 체인 / 일괄 텍스트 변환 / Diff / 창 전환 / 의도 감지 / 텍스트 통계 / 즐겨찾기 / 리네임 / 시스템 모니터
        commands.RegisterHandler(new JournalHandler());
        commands.RegisterHandler(new RoutineHandler());
        commands.RegisterHandler(new BatchRenameHandler());   // "batchren" before "batch"
        commands.RegisterHandler(new BatchTextHandler());
        commands.RegisterHandler(new DiffHandler(_clipboardHistory));
        commands.RegisterHandler(new WindowSwitchHandler());
        commands.RegisterHandler(new RunHandler());
        commands.RegisterHandler(new TextStatsHandler());
        commands.RegisterHandler(new FavoriteHandler());
        commands.RegisterHandler(new RenameHandler());
        commands.RegisterHandler(new MonitorHandler());
        commands.RegisterHandler(new ScaffoldHandler());
        // v2.5.0: Everything SDK 파일 검색
        commands.RegisterHandler(new EverythingHandler());
        // v2.6.0: 도움말 명령어 (명령어 목록 조회 + 즉시 실행)
        commands.RegisterHandler(new HelpHandler(settings));
        // v2.7.0: AI 채팅 (AI > 입력 시 ChatWindow 열기)
        commands.RegisterHandler(new ChatHandler(settings));
        commands.RegisterHandler(new QuickLinkHandler(settings));
        // v2.8.0: AI 스니펫 (템플릿 저장 + LLM 변수 추출)
        var templateService = new SnippetTemplateService(settings, _sharedLlm);
        commands.RegisterHandler(new AiSnippetHandler(settings, templateService));
        // Every other built-in command; a prefix that starts another one ("calc"/"cal", "gitignore"/"git") comes first.
        commands.RegisterHandler(new AbbrHandler());
        commands.RegisterHandler(new AgeHandler());
        commands.RegisterHandler(new ApHandler());
        commands.RegisterHandler(new AspectHandler());
        commands.RegisterHandler(new BaseConvertHandler());
        commands.RegisterHandler(new BmiHandler());
        commands.RegisterHandler(new BrightHandler());
        commands.RegisterHandler(new CalcHandler());
        commands.RegisterHandler(new CalHandler());
        commands.RegisterHandler(new CleanHandler());
        commands.RegisterHandler(new ContactHandler());
        commands.RegisterHandler(new CronHandler());
        commands.RegisterHandler(new CsvHandler());
        commands.RegisterHandler(new CurrencyHandler());
        commands.RegisterHandler(new DictHandler());
        commands.RegisterHandler(new DnsQueryHandler());
        commands.RegisterHandler(new DockerHandler());
        commands.RegisterHandler(new DriveHandler());
        commands.RegisterHandler(new EventLogHandler());
        commands.RegisterHandler(new FileBrowserHandler());
        commands.RegisterHandler(new FileHashHandler());
        commands.RegisterHandler(new FlowHandler());
        commands.RegisterHandler(new FontHandler());
        commands.RegisterHandler(new FormHandler());
        commands.RegisterHandler(new GitignoreHandler());
        commands.RegisterHandler(new GitHandler());
        commands.RegisterHandler(new HexHandler());
        commands.RegisterHandler(new HostsHandler());
        commands.RegisterHandler(new HotkeyHandler(settings));
        commands.RegisterHandler(new HttpTesterHandler());
        commands.RegisterHandler(new JwtHandler());
        commands.RegisterHandler(new KeyHandler());
        commands.RegisterHandler(new LeaveHandler());
        commands.RegisterHandler(new LogHandler());
        commands.RegisterHandler(new MacroHandler(settings));
        commands.RegisterHandler(new NetDiagHandler());
        commands.RegisterHandler(new NotifHandler());
        commands.RegisterHandler(new NpmHandler());
        commands.RegisterHandler(new NumHandler());
        commands.RegisterHandler(new OcrHandler());
        commands.RegisterHandler(new PasswordGenHandler());
        commands.RegisterHandler(new PasteHandler(_clipboardHistory));
        commands.RegisterHandler(new PathHandler());
        commands.RegisterHandler(new PermHandler());
        commands.RegisterHandler(new PhraseHandler());
        commands.RegisterHandler(new PingHandler());
        commands.RegisterHandler(new PipHandler());
        commands.RegisterHandler(new PkgHandler());
        commands.RegisterHandler(new PomoHandler());
        commands.RegisterHandler(new ProcHandler());
        commands.RegisterHandler(new PsHandler());
        commands.RegisterHandler(new QrHandler());
        commands.RegisterHandler(new RandHandler());
        commands.RegisterHandler(new RemindHandler());
        commands.RegisterHandler(new ScheduleHandler(settings));
        commands.RegisterHandler(new SqlHandler());
        commands.RegisterHandler(new SshHandler(settings));
        commands.RegisterHandler(new StartupHandler());
        commands.RegisterHandler(new StrHandler());
        commands.RegisterHandler(new SubnetHandler());
        commands.RegisterHandler(new TableHandler());
        commands.RegisterHandler(new TagHandler());
        commands.RegisterHandler(new TextCaseHandler());
        commands.RegisterHandler(new TimeZoneHandler());
        commands.RegisterHandler(new TimerHandler());
        commands.RegisterHandler(new TipHandler());
        commands.RegisterHandler(new TodayHandler());
        commands.RegisterHandler(new TomlHandler());
        commands.RegisterHandler(new UnicodeHandler());
        commands.RegisterHandler(new UnitHandler());
        commands.RegisterHandler(new WolHandler());
        commands.RegisterHandler(new WorkTimeHandler());
        commands.RegisterHandler(new WslHandler());
        commands.RegisterHandler(new XlHandler());
        commands.RegisterHandler(new XmlHandler());
        commands.RegisterHandler(new YamlHandler());
        commands.RegisterHandler(new ZipHandler());

        // ── 5. 플러그인 로드 ─────────────────────────────────────────────
        var pluginHost = new PluginHost(settings, commands);
        // The host keeps the resolver and is reloaded later from the tray menu.
        pluginHost.LoadAll();
        _pluginHost = pluginHost;

        // ── 6. LauncherWindow 생성 ───────────────────────────────────────
        var vm = new LauncherViewModel(commands, settings);
        // The launcher receives OpenSettings as a delegate, so its settings command reuses the
        // single-window logic below.
        _launcher = new LauncherWindow(vm) { OpenSettingsAction = OpenSettings };

        // ── 7. 클립보드 히스토리 초기화 (Dispatcher — 모든 UI 완성 후) ────
        Dispatcher.BeginInvoke(
            new System.Action(() => { _clipboardHistory?.Initialize(); }),
            System.Windows.Threading.DispatcherPriority.ApplicationIdle);

        // SystemIdle is the lowest priority used here, so the chat window is built only after the
        // clipboard initialization and other queued work, which makes the first open from the tray
        // faster.
        Dispatcher.BeginInvoke(new System.Action(() => PrewarmChatWindow()),
            System.Windows.Threading.DispatcherPriority.SystemIdle);

        // ── 8. 인덱스 빌드 + 파일 감시 시작 ─────────────────────────────
        _ = index.BuildAsync().ContinueWith(_ => index.StartWatchers());

        // ── 9. 글로벌 핫키 설치 ──────────────────────────────────────────
        _inputListener = new InputListener();
        // All event handlers, the hotkeys and the KeyFilter are set before Start, so the first
        // hooked key already sees the full configuration.
        _inputListener.HotkeyTriggered += OnHotkeyTriggered;
        _inputListener.CaptureHotkeyTriggered += OnCaptureHotkeyTriggered;
        _inputListener.HookFailed += OnHookFailed;
        _inputListener.UpdateHotkey(settings.Settings.Hotkey);
        _inputListener.UpdateCaptureHotkey(
            settings.Settings.ScreenCapture.GlobalHotkey,
            settings.Settings.ScreenCapture.GlobalHotkeyEnabled);

        // ── AX Snippet: KeyFilter에서 트리거 감지 시 확장 ────────
        var snippetExpander = new SnippetExpander(settings);
        // Every hooked key passes through the snippet expander first.
        _inputListener.KeyFilter = snippetExpander.HandleKey;

        // Fails through the HookFailed event rather than an exception, which is why that handler
        // is attached above.
        _inputListener.Start();

        // ── 10. 트레이 아이콘 등록 ───────────────────────────────────────
        SetupTrayIcon(pluginHost, settings);

        // ── 11. 파일 대화상자 감시 시작 ──────────────────────────────────
        _fileDialogWatcher = new FileDialogWatcher();
        // The watcher's event may arrive on another thread, so the body runs synchronously on the
        // dispatcher.
        _fileDialogWatcher.FileDialogOpened += (_, hwnd) =>
            Dispatcher.Invoke(() =>
            {
                // Does nothing when the launcher is already visible or the integration setting is
                // off or missing; the explicit != true treats a null setting as off.
                if (_launcher == null || _launcher.IsVisible) return;
                if (_settings?.Settings.Launcher.EnableFileDialogIntegration != true) return;
                WindowTracker.Capture();
                _launcher.Show();
                // Input priority queues the text after the Show call has been processed, so the
                // "cd " prefix lands in a ready input box.
                Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Input,
                    new System.Action(() => _launcher.SetInputText("cd ")));
            });
        _fileDialogWatcher.Start();

        // ── 12. 독 바 자동 표시 ──────────────────────────────────────────
        if (settings.Settings.Launcher.DockBarAutoShow)
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
                new System.Action(() => ToggleDockBar()));

        LogService.Info($"초기화 완료. {settings.Settings.Hotkey}로 실행하세요.");
    }

    /// <summary>
    /// 글로벌 핫키 콜백. 타이핑 없이 단축키만 누른 경우 텍스트 선택 여부에 따라
    /// TextActionPopup을 띄우거나(텍스트 있음 + 기능 활성화) LauncherWindow를 연다.
    /// LauncherWindow가 이미 열려 있으면 단축키로 닫는다(토글).
    /// </summary>
    private void OnHotkeyTriggered(object? sender, EventArgs e)
    {
        // Called first, before any window of this app is shown or hidden.
        WindowTracker.Capture();

        var launcherSettings = _settings?.Settings.Launcher;
        bool textActionEnabled = launcherSettings?.EnableTextAction ?? false;

        // Dispatcher로 창 상태를 안전하게 읽는다.
        bool isVisible = false;
        base.Dispatcher.Invoke(() =>
        {
            isVisible = _launcher?.IsVisible ?? false;
        });

        // A second press while the launcher is visible only hides it and skips selection capture.
        if (isVisible)
        {
            base.Dispatcher.Invoke(() => { _launcher?.Hide(); });
            return;
        }

        // With text actions off, the clipboard is never touched and the launcher opens directly.
        if (!textActionEnabled)
        {
            base.Dispatcher.Invoke(() =>
            {
                if (_launcher == null) return;
                Services.UsageStatisticsService.RecordLauncherOpen();
                _launcher.Show();
            });
            return;
        }

        // 팝업이 필요한 경우에만 텍스트 선택 여부 확인
        var selectedText = TryGetSelectedText();

        // selectedText was read outside the dispatcher because TryGetSelectedText sleeps and makes
        // its own Invoke calls.
        base.Dispatcher.Invoke(() =>
        {
            if (_launcher == null) return;

            if (!string.IsNullOrWhiteSpace(selectedText))
            {
                // A missing command list falls back to an empty list, which always leads to the
                // popup below.
                var enabledCmds = launcherSettings?.TextActionCommands ?? new();

                // 단일 기능만 활성화된 경우 팝업을 건너뛰고 LLM 입력창에 바로 컨텍스트 전달
                if (enabledCmds.Count == 1)
                {
                    // FirstOrDefault yields a default element with an empty name when the
                    // configured key is unknown, and the check below rejects it.
                    var match = TextActionPopup.AvailableCommands.FirstOrDefault(c => c.name == enabledCmds[0]);
                    if (!string.IsNullOrEmpty(match.name))
                    {
                        // Example: with TextActionCommands = ["summarize"] this yields Summarize,
                        // and ExecuteTextAction puts "! " plus the summary prompt and the text
                        // into the launcher.
                        var actionResult = enabledCmds[0] switch
                        {
                            "translate" => TextActionPopup.ActionResult.Translate,
                            "summarize" => TextActionPopup.ActionResult.Summarize,
                            "grammar"   => TextActionPopup.ActionResult.GrammarFix,
                            "explain"   => TextActionPopup.ActionResult.Explain,
                            "rewrite"   => TextActionPopup.ActionResult.Rewrite,
                            _           => TextActionPopup.ActionResult.None
                        };
                        // A key found in AvailableCommands but absent from this switch maps to
                        // None and falls through to the popup.
                        if (actionResult != TextActionPopup.ActionResult.None)
                        {
                            ExecuteTextAction(actionResult, selectedText);
                            return;
                        }
                    }
                }

                var popup = new TextActionPopup(selectedText, enabledCmds);
                // The popup's result is read only when it closes; OpenLauncher opens the launcher,
                // None does nothing, and every other action uses popup.SelectedText, which may
                // differ from the original selection.
                popup.Closed += (_, _) =>
                {
                    switch (popup.SelectedAction)
                    {
                        case TextActionPopup.ActionResult.OpenLauncher:
                            Services.UsageStatisticsService.RecordLauncherOpen();
                            _launcher.Show();
                            break;
                        case TextActionPopup.ActionResult.None:
                            break;
                        default:
                            ExecuteTextAction(popup.SelectedAction, popup.SelectedText);
                            break;
                    }
                };
                popup.Show();
            }
            else
            {
                Services.UsageStatisticsService.RecordLauncherOpen();
                _launcher.Show();
            }
        });
    }

    /// <summary>Ctrl+C로 현재 선택 텍스트를 읽어 반환. 실패 시 null.</summary>
    private string? TryGetSelectedText()
    {
        // Any failure, for example when another process holds the clipboard, returns null, and the
        // caller then opens the plain launcher.
        try
        {
            string? prevText = null;
            bool hadText = false;
            System.Windows.DataObject? prevData = null;
            base.Dispatcher.Invoke(() =>
            {
                hadText = System.Windows.Clipboard.ContainsText();
                prevText = hadText ? System.Windows.Clipboard.GetText() : null;
                // Every format is copied out (images, files, rich text), so the whole clipboard can
                // be put back; a format that cannot be read is left out.
                var old = System.Windows.Clipboard.GetDataObject();
                foreach (var format in old?.GetFormats(false) ?? Array.Empty<string>())
                {
                    try { if (old!.GetData(format) is { } data) (prevData ??= new()).SetData(format, data); }
                    catch (Exception) { }
                }
                // Clearing first lets a copy that produces nothing be told apart from old
                // clipboard content.
                System.Windows.Clipboard.Clear();
            });

            // Short pause before sending keys, so the clear is in place before the target app
            // copies.
            Thread.Sleep(30);

            // Four keyboard events sent in a single call give the copy shortcut named in the
            // summary as one sequence: the two keys pressed, then released in reverse order.
            var inputs = new NativeMethods.INPUT[]
            {
                new() { type = 1, u = new() { ki = new() { wVk = 0x11 } } },
                new() { type = 1, u = new() { ki = new() { wVk = 0x43 } } },
                new() { type = 1, u = new() { ki = new() { wVk = 0x43, dwFlags = 0x0002 } } },
                new() { type = 1, u = new() { ki = new() { wVk = 0x11, dwFlags = 0x0002 } } },
            };
            NativeMethods.SendInput((uint)inputs.Length, inputs,
                System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.INPUT>());

            // Gives the target application time to handle the copy and write the clipboard before
            // it is read.
            Thread.Sleep(80);

            string? selected = null;
            base.Dispatcher.Invoke(() =>
            {
                if (System.Windows.Clipboard.ContainsText())
                {
                    var cur = System.Windows.Clipboard.GetText();
                    // Text equal to the old clipboard content, or only whitespace, counts as no
                    // selection.
                    if (cur != prevText && !string.IsNullOrWhiteSpace(cur))
                        selected = cur;
                }
                // Restores the previous content in all its formats; when there was none, the copied
                // selection is cleared again so it does not stay behind.
                if (prevData != null)
                    System.Windows.Clipboard.SetDataObject(prevData, true);
                else if (selected != null && !hadText)
                    System.Windows.Clipboard.Clear();
            });

            return selected;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>텍스트 조작 결과를 처리하고 LauncherWindow로 연결(폴백)한다.</summary>
    private void ExecuteTextAction(TextActionPopup.ActionResult action, string text)
    {
        // Unknown or None actions pass the raw text through without a Korean instruction prefix.
        string prompt = action switch
        {
            TextActionPopup.ActionResult.Translate  => $"다음 텍스트를 번역해줘:\n\n{text}",
            TextActionPopup.ActionResult.Summarize  => $"다음 텍스트를 요약해줘:\n\n{text}",
            TextActionPopup.ActionResult.GrammarFix => $"다음 텍스트의 문법을 교정해줘:\n\n{text}",
            TextActionPopup.ActionResult.Explain    => $"다음 텍스트를 쉽게 설명해줘:\n\n{text}",
            TextActionPopup.ActionResult.Rewrite    => $"다음 텍스트를 다시 작성해줘:\n\n{text}",
            _                                       => text
        };

        // The "! " prefix routes the prompt to the AI input; the dock bar's agent button uses the
        // same "!" prefix.
        _launcher?.Show();
        _launcher?.SetInputText($"! {prompt}");
    }

    /// <summary>캡처 단축키 콜백. LauncherWindow를 거치지 않고 즉시 캡처 실행.</summary>
    private void OnCaptureHotkeyTriggered(object? sender, EventArgs e)
    {
        WindowTracker.Capture();
        // Falls back to the "screen" mode when settings are missing; the dock bar button always
        // uses "region".
        var mode = _settings?.Settings.ScreenCapture.GlobalHotkeyMode ?? "screen";
        // The async lambda is started on the dispatcher; capture errors are logged instead of
        // reaching the global dialog handler.
        base.Dispatcher.Invoke(async () =>
        {
            if (_captureHandler == null) return;
            try { await _captureHandler.CaptureDirectAsync(mode); }
            catch (Exception ex) { LogService.Error($"글로벌 캡처 실패: {ex.Message}"); }
        });
    }

    /// <summary>키보드 훅 설치 실패 시 트레이 풍선 알림 표시 (UIPI/보안솔루션 충돌).</summary>
    private void OnHookFailed(object? sender, EventArgs e)
    {
        // Shows a 3000 ms warning that names the configured hotkey, or a generic word when
        // settings are missing.
        Dispatcher.Invoke(() =>
        {
            _trayIcon?.ShowBalloonTip(
                3000, "TortaRio",
                $"글로벌 단축키 등록에 실패했습니다.\n다른 앱과 {_settings?.Settings.Hotkey ?? "단축키"}가 충돌하고 있을 수 있습니다.",
                System.Windows.Forms.ToolTipIcon.Warning);
        });
    }
}
