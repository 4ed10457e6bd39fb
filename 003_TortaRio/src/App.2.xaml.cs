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
/// 설계서 #3, #4 아키텍처.
/// </summary>
public partial class App : System.Windows.Application
{
    /// <summary>
    /// Owned only when this process created it; a duplicate instance disposes it and sets it to
    /// null, so OnExit has nothing to release.
    /// </summary>
    private Mutex? _singleInstanceMutex;
    private InputListener? _inputListener;
    private LauncherWindow? _launcher;
    private System.Windows.Forms.NotifyIcon? _trayIcon;
    private TrayMenuWindow? _trayMenu;
    private SettingsService? _settings;
    /// <summary>
    /// Reused only while visible; once the window is closed, IsVisible is false and OpenSettings
    /// builds a fresh window and view model.
    /// </summary>
    private TortaRio.Views.SettingsWindow? _settingsWindow;  // 설정 창 싱글톤 — 중복 열기 방지
    private PluginHost? _pluginHost;
    private ClipboardHistoryService? _clipboardHistory;
    private DockBarWindow? _dockBar;
    private Services.FileDialogWatcher? _fileDialogWatcher;

    /// <summary>인덱스 서비스 공개 접근 (설정 UI 등).</summary>
    public IndexService? IndexService => _indexService;
    public SettingsService? SettingsService => _settings;
    public ClipboardHistoryService? ClipboardHistoryService => _clipboardHistory;
    /// <summary>에이전트 메모리 서비스 — HelpHandler, ChatHandler 등에서 키워드 학습에 사용.</summary>
    public AgentMemoryService? MemoryService => _memoryService;
    /// <summary>
    /// Assigned once in OnStartup but also read through the IndexService property; volatile makes
    /// reads on other threads see the published reference.
    /// </summary>
    private volatile IndexService? _indexService;
    private SessionTrackingService? _sessionTracking;
    private WorktimeReminderService? _worktimeReminder;
    private ScreenCaptureHandler? _captureHandler;
    private AgentMemoryService? _memoryService;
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
    /// Order matters here: the mutex check comes before any service is built, so a duplicate exits
    /// without loading anything; settings load first because nearly every service takes them; the
    /// listener starts only after its events, hotkeys and key filter are set.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // 변조 방지 — 실행 파일 무결성 검증 (v0.9.0-beta.1)
        AntiTamper.Check();

        // WPF 미처리 예외 핸들러 — 앱 비정상 종료 방지
        this.DispatcherUnhandledException += (_, ex) =>
        {
            // Logs the full exception text but shows only its message; setting Handled keeps the
            // dispatcher loop and the tray app alive after any unhandled UI-thread exception.
            LogService.Error($"미처리 예외: {ex.Exception}");
            CustomMessageBox.Show(
                $"오류가 발생했습니다:\n{ex.Exception.Message}\n\n로그 폴더를 확인하세요.",
                "TortaRio 오류",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
            ex.Handled = true; // 앱이 종료되지 않도록 처리됨으로 마킹
        };

        // ── 단일 인스턴스 보장 ──
        _singleInstanceMutex = new Mutex(true, "Global\\TortaRio_SingleInstance", out bool isNew);
        // The Global prefix puts the mutex in the machine-wide kernel namespace, so a second
        // launch from any logon session sees isNew false.
        if (!isNew)
        {
            // Ownership was not granted, so the handle is dropped here and the field is nulled so
            // OnExit neither releases nor disposes it again.
            _singleInstanceMutex.Dispose();
            _singleInstanceMutex = null;
            CustomMessageBox.Show("AX Copilot가 이미 실행 중입니다.\n트레이 아이콘을 확인하세요.", "TortaRio",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            // Shutdown only requests the exit, so the return is what keeps the rest of the startup
            // from running in the duplicate process.
            Shutdown();
            return;
        }

        LogService.Info("=== TortaRio 시작 ===");

        // ── 설정 로드 ──
        _settings = new SettingsService();
        // Load must run before MigrationSummary is read; a null summary means nothing changed and
        // no dialog is shown.
        _settings.Load();

        // 마이그레이션으로 설정이 변경된 경우 사용자에게 알려준다
        if (_settings.MigrationSummary != null)
        {
            // Queued at Loaded priority, so the dialog appears after OnStartup has returned
            // instead of blocking initialization.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                CustomMessageBox.Show(
                    _settings.MigrationSummary,
                    "TortaRio — 설정 업데이트",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        // v0.9.4-beta: 언어팩 초기화 (L10n)
        TortaRio.Services.L10n.SetLanguage(_settings.Settings.Launcher.Language);

        // v0.2: 최초 실행 시 자동 실행 등록 (기존 v0.1에선 설정이 없었으므로)
        if (!IsAutoStartEnabled())
            SetAutoStart(true);

        // ── 에이전트 메모리 로드 ──
        _memoryService = new AgentMemoryService();
        // The memory store is loaded from the LLM work folder set in settings, so changing that
        // folder points it at a different store.
        _memoryService.Load(_settings.Settings.Llm.WorkFolder);

        // ── 인덱스 초기화 ──
        _indexService = new IndexService(_settings);

        // The BuildAsync continuation uses this local copy rather than re-reading the field.
        var localIndex = _indexService; // closure capture
        // The fuzzy engine receives the index before its build starts, so early queries run
        // against an index that is still being filled.
        var resolver = new CommandResolver(new FuzzyEngine(localIndex), _settings);
        var contextMgr = new ContextManager(_settings);
        _sessionTracking = new SessionTrackingService();
        _worktimeReminder = new WorktimeReminderService(_settings, Dispatcher);
        _clipboardHistory = new ClipboardHistoryService(_settings);

        // ── 핸들러 등록 (우선순위 순) ──
        resolver.RegisterHandler(new CalculatorHandler());
        // Handlers are registered in priority order; several share the single clipboard history
        // instance, so their views of history stay consistent.
        resolver.RegisterHandler(new SystemCommandHandler(_settings));
        resolver.RegisterHandler(new SnippetHandler(_settings));
        resolver.RegisterHandler(new ClipboardHistoryHandler(_clipboardHistory));
        resolver.RegisterHandler(new WorkspaceHandler(contextMgr, _settings));
        resolver.RegisterHandler(new UrlAliasHandler(_settings));       // v0.5
        resolver.RegisterHandler(new FolderAliasHandler(_settings));     // v1.2.5
        resolver.RegisterHandler(new BatchHandler(_settings));            // v0.5
        resolver.RegisterHandler(new ClipboardHandler(_settings));        // v0.5
        resolver.RegisterHandler(new BookmarkHandler());                 // v0.6
        resolver.RegisterHandler(new WebSearchHandler(_settings));        // v0.6
        resolver.RegisterHandler(new ProcessHandler());                  // v0.7
        resolver.RegisterHandler(new MediaHandler());                    // v0.7
        resolver.RegisterHandler(new SystemInfoHandler());               // v0.7
        resolver.RegisterHandler(new StarInfoHandler());                 // v0.7
        resolver.RegisterHandler(new EmojiHandler());                    // v0.8
        resolver.RegisterHandler(new ColorHandler());                    // v0.8
        resolver.RegisterHandler(new RecentFilesHandler());              // v0.8
        resolver.RegisterHandler(new NoteHandler());                     // v0.8
        resolver.RegisterHandler(new UninstallHandler());                // v0.8
        resolver.RegisterHandler(new PortHandler());                     // v0.9
        resolver.RegisterHandler(new EnvHandler());                      // v0.9
        resolver.RegisterHandler(new JsonHandler());                     // v0.9
        resolver.RegisterHandler(new EncodeHandler());                   // v0.9
        resolver.RegisterHandler(new SnapHandler());                     // v0.8
        // The capture handler is also kept in a field because the capture hotkey and the dock bar
        // call CaptureDirectAsync on it directly, outside the resolver.
        _captureHandler = new ScreenCaptureHandler(_settings);
        resolver.RegisterHandler(_captureHandler);                       // v0.9.2
        resolver.RegisterHandler(new ColorPickHandler());                // v0.9.2
        resolver.RegisterHandler(new DateCalcHandler());                 // v0.9.2
        resolver.RegisterHandler(new ServiceHandler(_clipboardHistory));// v0.9.2
        resolver.RegisterHandler(new ClipboardPipeHandler());            // v0.9.2
        resolver.RegisterHandler(new JournalHandler());                  // v0.9.2
        resolver.RegisterHandler(new RoutineHandler());                  // v0.9.2
        resolver.RegisterHandler(new BatchRenameHandler());   // "batchren" before "batch"
        resolver.RegisterHandler(new BatchTextHandler());                // v0.9.2
        resolver.RegisterHandler(new DiffHandler(_clipboardHistory));    // v0.9.2
        resolver.RegisterHandler(new WindowSwitchHandler());             // v0.9.2
        resolver.RegisterHandler(new RunHandler());                      // v0.9.2
        resolver.RegisterHandler(new TextStatsHandler());                // v0.9.2
        resolver.RegisterHandler(new FavoriteHandler());                 // v0.9.3
        resolver.RegisterHandler(new RenameHandler());                   // v0.9.3
        resolver.RegisterHandler(new MonitorHandler());                  // v0.9.3
        resolver.RegisterHandler(new ScaffoldHandler());                 // v0.9.3
        resolver.RegisterHandler(new EverythingHandler());               // v0.9.3
        resolver.RegisterHandler(new HelpHandler(_settings));            // v1.0
        resolver.RegisterHandler(new ChatHandler(_settings));            // v1.2 AI
        // Every other built-in command; a prefix that starts another one ("calc"/"cal", "gitignore"/"git") comes first.
        resolver.RegisterHandler(new AbbrHandler());
        resolver.RegisterHandler(new AgeHandler());
        resolver.RegisterHandler(new ApHandler());
        resolver.RegisterHandler(new AspectHandler());
        resolver.RegisterHandler(new BaseConvertHandler());
        resolver.RegisterHandler(new BmiHandler());
        resolver.RegisterHandler(new BrightHandler());
        resolver.RegisterHandler(new CalcHandler());
        resolver.RegisterHandler(new CalHandler());
        resolver.RegisterHandler(new CleanHandler());
        resolver.RegisterHandler(new ContactHandler());
        resolver.RegisterHandler(new CronHandler());
        resolver.RegisterHandler(new CsvHandler());
        resolver.RegisterHandler(new CurrencyHandler());
        resolver.RegisterHandler(new DictHandler());
        resolver.RegisterHandler(new DnsQueryHandler());
        resolver.RegisterHandler(new DockerHandler());
        resolver.RegisterHandler(new DriveHandler());
        resolver.RegisterHandler(new EventLogHandler());
        resolver.RegisterHandler(new FileBrowserHandler());
        resolver.RegisterHandler(new FileHashHandler());
        resolver.RegisterHandler(new FlowHandler());
        resolver.RegisterHandler(new FontHandler());
        resolver.RegisterHandler(new FormHandler());
        resolver.RegisterHandler(new GitignoreHandler());
        resolver.RegisterHandler(new GitHandler());
        resolver.RegisterHandler(new HexHandler());
        resolver.RegisterHandler(new HostsHandler());
        resolver.RegisterHandler(new HotkeyHandler(_settings));
        resolver.RegisterHandler(new HttpTesterHandler());
        resolver.RegisterHandler(new JwtHandler());
        resolver.RegisterHandler(new KeyHandler());
        resolver.RegisterHandler(new LeaveHandler());
        resolver.RegisterHandler(new LogHandler());
        resolver.RegisterHandler(new MacroHandler(_settings));
        resolver.RegisterHandler(new NetDiagHandler());
        resolver.RegisterHandler(new NotifHandler());
        resolver.RegisterHandler(new NpmHandler());
        resolver.RegisterHandler(new NumHandler());
        resolver.RegisterHandler(new OcrHandler());
        resolver.RegisterHandler(new PasswordGenHandler());
        resolver.RegisterHandler(new PasteHandler(_clipboardHistory));
        resolver.RegisterHandler(new PathHandler());
        resolver.RegisterHandler(new PermHandler());
        resolver.RegisterHandler(new PhraseHandler());
        resolver.RegisterHandler(new PingHandler());
        resolver.RegisterHandler(new PipHandler());
        resolver.RegisterHandler(new PkgHandler());
        resolver.RegisterHandler(new PomoHandler());
        resolver.RegisterHandler(new ProcHandler());
        resolver.RegisterHandler(new PsHandler());
        resolver.RegisterHandler(new QrHandler());
        resolver.RegisterHandler(new RandHandler());
        resolver.RegisterHandler(new RemindHandler());
        resolver.RegisterHandler(new ScheduleHandler(_settings));
        resolver.RegisterHandler(new SqlHandler());
        resolver.RegisterHandler(new SshHandler(_settings));
        resolver.RegisterHandler(new StartupHandler());
        resolver.RegisterHandler(new StrHandler());
        resolver.RegisterHandler(new SubnetHandler());
        resolver.RegisterHandler(new TableHandler());
        resolver.RegisterHandler(new TagHandler());
        resolver.RegisterHandler(new TextCaseHandler());
        resolver.RegisterHandler(new TimeZoneHandler());
        resolver.RegisterHandler(new TimerHandler());
        resolver.RegisterHandler(new TipHandler());
        resolver.RegisterHandler(new TodayHandler());
        resolver.RegisterHandler(new TomlHandler());
        resolver.RegisterHandler(new UnicodeHandler());
        resolver.RegisterHandler(new UnitHandler());
        resolver.RegisterHandler(new WolHandler());
        resolver.RegisterHandler(new WorkTimeHandler());
        resolver.RegisterHandler(new WslHandler());
        resolver.RegisterHandler(new XlHandler());
        resolver.RegisterHandler(new XmlHandler());
        resolver.RegisterHandler(new YamlHandler());
        resolver.RegisterHandler(new ZipHandler());

        // ── 플러그인 로드 ──
        var pluginHost = new PluginHost(_settings, resolver);
        // Plugins register into the same resolver after every built-in handler; the host is kept
        // so the tray menu can reload them later.
        pluginHost.LoadAll();
        _pluginHost = pluginHost;

        // ── Launcher UI ──
        var vm = new LauncherViewModel(resolver, _settings);
        // The launcher gets OpenSettings as a callback, so settings opened from the launcher use
        // the same single-window logic as the tray. Clipboard initialization and chat prewarm are
        // then queued at idle priorities, so they run on the UI thread after startup work has
        // drained.
        _launcher = new LauncherWindow(vm) { OpenSettingsAction = OpenSettings }; // #C: 설정 창 연결

        // v0.9.3: 클립보드 서비스 초기화 (Dispatcher 필요 — UI 스레드에서 호출)
        Dispatcher.BeginInvoke(new Action(() => _clipboardHistory?.Initialize()), System.Windows.Threading.DispatcherPriority.ApplicationIdle);

        // ── v0.9.4-beta: ChatWindow 미리 생성 (숨김 상태) — 첫 클릭 즉시 표시 ──
        Dispatcher.BeginInvoke(new Action(() => PrewarmChatWindow()), System.Windows.Threading.DispatcherPriority.SystemIdle);

        // ── Index build (background, then start watchers) ──
        localIndex.BuildAsync().ContinueWith(_ =>
        {
            // ContinueWith without options runs on a thread-pool thread once the build task ends,
            // whatever its outcome, so file watchers start only after the first full build.
            localIndex.StartWatchers();
        });

        // ── 전역 입력 리스너 (Alt+Space 핸들 캡처 + 단축키 토글 + 스니펫 확장) ──
        _inputListener = new InputListener();
        // Events are subscribed before UpdateHotkey and Start so a hook failure or an early key
        // press is not missed.
        _inputListener.HotkeyTriggered += OnHotkeyTriggered;
        _inputListener.CaptureHotkeyTriggered += OnCaptureHotkeyTriggered;
        _inputListener.HookFailed += OnHookFailed;
        _inputListener.UpdateHotkey(_settings.Settings.Hotkey);
        _inputListener.UpdateCaptureHotkey(
            _settings.Settings.ScreenCapture.GlobalHotkey,
            _settings.Settings.ScreenCapture.GlobalHotkeyEnabled);

        // v0.2: 스니펫 자동 확장
        var snippetExpander = new Core.SnippetExpander(_settings);
        // Every key seen by the hook passes through the snippet expander first.
        _inputListener.KeyFilter = snippetExpander.HandleKey;

        // Started last, after hotkeys, the capture hotkey and the key filter are all configured.
        _inputListener.Start();

        // ── 트레이 아이콘 ──
        SetupTrayIcon(pluginHost, _settings);

        // ── 파일 대화상자 감지 (Feature 7) ──
        _fileDialogWatcher = new Services.FileDialogWatcher();
        // Each detected dialog handle is handled on the UI thread; nothing happens when the
        // launcher is already open or the integration setting is off, and a null settings object
        // counts as off.
        _fileDialogWatcher.FileDialogOpened += (_, hwnd) =>
        {
            Dispatcher.Invoke(() =>
            {
                if (_launcher == null || _launcher.IsVisible) return;
                if (_settings?.Settings.Launcher.EnableFileDialogIntegration != true) return;

                // The dialog's window is recorded before the launcher takes focus, so later
                // actions can target it.
                Services.WindowTracker.Capture();
                _launcher.Show();

                // cd 접두어 자동 입력
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
                {
                    // "cd " is typed at Input priority, after Show has laid out the launcher, so
                    // the text lands in a ready input box.
                    _launcher.SetInputText("cd ");
                }));
            });
        };
        _fileDialogWatcher.Start();

        // ── v1.4: 독바 자동 표시 ──
        if (_settings.Settings.Launcher.DockBarAutoShow)
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
                new Action(() => ToggleDockBar()));

        LogService.Info($"초기화 완료. {_settings.Settings.Hotkey}로 실행하세요.");
    }

    /// <summary>
    /// Toggles the launcher: a press while it is visible hides it. Otherwise it opens the plain
    /// launcher, or, with text actions on, tries to grab the selection first. The focused window is
    /// captured before anything else can steal focus.
    /// </summary>
    private void OnHotkeyTriggered(object? sender, EventArgs e)
    {
        // 런처가 뜨기 전에 현재 포커스 창의 핸들을 먼저 캡처한다.
        Services.WindowTracker.Capture();

        // ── Text Action 감지 (v0.7) ──
        var settings = _settings?.Settings.Launcher;
        // Missing launcher settings mean text actions are treated as disabled.
        bool textActionEnabled = settings?.EnableTextAction ?? false;

        bool isVisible = false;
        // Visibility is read on the UI thread and copied into a local, so the decision below does
        // not touch the window from this thread.
        Dispatcher.Invoke(() => isVisible = _launcher?.IsVisible == true);

        if (isVisible)
        {
            Dispatcher.Invoke(() => _launcher?.Hide());
            return;
        }

        // Text Action 비활성이면 일반 입력창
        if (!textActionEnabled)
        {
            // The statistics counter is bumped only when the launcher is actually shown.
            Dispatcher.Invoke(() => { if (_launcher is null) return; Services.UsageStatisticsService.RecordLauncherOpen(); _launcher.Show(); });
            return;
        }

        // 선택된 텍스트 캡처 시도
        string? selectedText = TryGetSelectedText();

        // The selection grab ran before this block because it sleeps between its own Invoke calls;
        // everything below needs the UI thread.
        Dispatcher.Invoke(() =>
        {
            if (_launcher is null) return;

            if (!string.IsNullOrWhiteSpace(selectedText))
            {
                // A null command list becomes empty, so its count is never 1 and the popup path is
                // taken.
                var enabledCmds = settings?.TextActionCommands ?? new List<string>();

                // 1개만 활성화 → 즉시 결과 화면 진입 (팝업 스킵)
                if (enabledCmds.Count == 1
                    && !string.IsNullOrEmpty(TextActionPopup.AvailableCommands
                        .FirstOrDefault(c => c.Key == enabledCmds[0]).Key))
                {
                    // Taken only when exactly one command is enabled and it appears in
                    // AvailableCommands; for example ["summarize"] maps to Summarize and goes
                    // straight to ExecuteTextAction, while a listed key missing from this switch
                    // maps to None and falls through to the popup.
                    var action = enabledCmds[0] switch
                    {
                        "translate" => TextActionPopup.ActionResult.Translate,
                        "summarize" => TextActionPopup.ActionResult.Summarize,
                        "grammar" => TextActionPopup.ActionResult.GrammarFix,
                        "explain" => TextActionPopup.ActionResult.Explain,
                        "rewrite" => TextActionPopup.ActionResult.Rewrite,
                        _ => TextActionPopup.ActionResult.None,
                    };
                    if (action != TextActionPopup.ActionResult.None)
                    {
                        ExecuteTextAction(action, selectedText);
                        return;
                    }
                }

                // The popup reports its choice only when it closes: None means dismissed,
                // OpenLauncher shows the plain launcher, and any other action runs with the
                // popup's SelectedText rather than the captured text.
                var popup = new TextActionPopup(selectedText, enabledCmds);
                popup.Closed += (_, _) =>
                {
                    var action = popup.SelectedAction;
                    if (action == TextActionPopup.ActionResult.None) return;

                    if (action == TextActionPopup.ActionResult.OpenLauncher)
                    {
                        Services.UsageStatisticsService.RecordLauncherOpen();
                        _launcher!.Show();
                        return;
                    }

                    ExecuteTextAction(popup.SelectedAction, popup.SelectedText);
                };
                popup.Show();
            }
            else
            {
                // No usable selection (empty, whitespace, unchanged or failed) falls back to the
                // plain launcher.
                Services.UsageStatisticsService.RecordLauncherOpen();
                _launcher!.Show();
            }
        });
    }

    /// <summary>
    /// 이전 창에서 선택된 텍스트를 캡처. Ctrl+C 시뮬레이션 후 클립보드 읽기.
    /// 클립보드는 원래 값 복원.
    /// </summary>
    private string? TryGetSelectedText()
    {
        // Clears the clipboard, sends Ctrl+C to the focused window, and treats new text as the
        // selection; the sleeps give the clipboard and the target window time to react.
        try
        {
            string? prevText = null;
            bool hadText = false;

            // UI 스레드에서 클립보드 읽기 (WPF Clipboard는 STA 스레드 필수)
            Dispatcher.Invoke(() =>
            {
                // Clearing first lets the later check tell freshly copied text apart from what was
                // already there.
                hadText = System.Windows.Clipboard.ContainsText();
                prevText = hadText ? System.Windows.Clipboard.GetText() : null;
                System.Windows.Clipboard.Clear();
            });

            // Short pause after the clear, before the key events are sent to the still-focused
            // window.
            Thread.Sleep(30);

            // Ctrl+C 시뮬레이션
            var inputs = new NativeMethods.INPUT[]
            {
                new() { type = 1, u = new() { ki = new() { wVk = 0x11 } } }, // VK_CONTROL down
                new() { type = 1, u = new() { ki = new() { wVk = 0x43 } } }, // C down
                new() { type = 1, u = new() { ki = new() { wVk = 0x43, dwFlags = 2 } } }, // C up
                new() { type = 1, u = new() { ki = new() { wVk = 0x11, dwFlags = 2 } } }, // VK_CONTROL up
            };
            // Four keyboard events (Ctrl down, C down, C up, Ctrl up) go out in one call; cbSize
            // is the marshalled size of the declared INPUT struct.
            NativeMethods.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<NativeMethods.INPUT>());

            // Waits 80 ms for the target window to put its selection on the clipboard.
            Thread.Sleep(80);

            string? selected = null;

            // UI 스레드에서 클립보드 결과 읽기
            Dispatcher.Invoke(() =>
            {
                // Only text counts. Text equal to the previous clipboard is rejected, so selecting
                // exactly what was already copied yields null. Afterwards the saved text is put
                // back; if there was none, a copied selection is cleared again.
                if (System.Windows.Clipboard.ContainsText())
                {
                    string newText = System.Windows.Clipboard.GetText();
                    if (newText != prevText && !string.IsNullOrWhiteSpace(newText))
                        selected = newText;
                }

                // 클립보드 원래 값 복원
                if (prevText != null)
                    System.Windows.Clipboard.SetText(prevText);
                else if (selected != null && !hadText)
                    System.Windows.Clipboard.Clear();
            });

            return selected;
        }
        catch
        {
            // Any failure, such as a clipboard held open by another process, yields null, and the
            // hotkey then opens the plain launcher.
            return null;
        }
    }

    /// <summary>Text Action 수행 후 런처에 결과 표시.</summary>
    private void ExecuteTextAction(TextActionPopup.ActionResult action, string text)
    {
        // Wraps the text in a fixed Korean instruction for the chosen action; any other action
        // passes the text through unchanged.
        string prompt = action switch
        {
            TextActionPopup.ActionResult.Translate  => $"다음 텍스트를 번역해줘:\n\n{text}",
            TextActionPopup.ActionResult.Summarize  => $"다음 텍스트를 요약해줘:\n\n{text}",
            TextActionPopup.ActionResult.GrammarFix => $"다음 텍스트의 문법을 교정해줘:\n\n{text}",
            TextActionPopup.ActionResult.Explain    => $"다음 텍스트를 쉽게 설명해줘:\n\n{text}",
            TextActionPopup.ActionResult.Rewrite    => $"다음 텍스트를 다시 작성해줘:\n\n{text}",
            _ => text,
        };

        // 런처 열고 Ask AX 프롬프트 입력
        _launcher?.Show();
        // The prompt is placed in the launcher input behind the same "!" prefix that the dock
        // bar's agent button types.
        _launcher?.SetInputText($"! {prompt}");
    }

    /// <summary>
    /// The mode comes from settings, defaulting to "screen". Capture failures are logged here, so
    /// they never reach the global exception dialog.
    /// </summary>
    private void OnCaptureHotkeyTriggered(object? sender, EventArgs e)
    {
        Services.WindowTracker.Capture();

        var mode = _settings?.Settings.ScreenCapture.GlobalHotkeyMode ?? "screen";
        Dispatcher.Invoke(async () =>
        {
            if (_captureHandler == null) return;
            try
            {
                await _captureHandler.CaptureDirectAsync(mode);
            }
            catch (Exception ex)
            {
                LogService.Error($"글로벌 캡처 실패: {ex.Message}");
            }
        });
    }

    /// <summary>
    /// Shown as a three-second tray balloon naming the configured hotkey, since the hook cannot
    /// register it.
    /// </summary>
    private void OnHookFailed(object? sender, EventArgs e)
    {
        Dispatcher.Invoke(() =>
        {
            _trayIcon?.ShowBalloonTip(3000, "TortaRio",
                $"글로벌 단축키 등록에 실패했습니다.\n" +
                $"다른 앱과 {_settings?.Settings.Hotkey ?? "단축키"}가 충돌하고 있을 수 있습니다.",
                System.Windows.Forms.ToolTipIcon.Warning);
        });
    }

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
                    // M: 빌더에서 현재 ColorRows 값을 읽어 즉시 프리뷰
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
        // OnStartup calls SetAutoStart(true) whenever this returns false, so the entry is re-added
        // on each start.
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
        _trayIcon?.Dispose();
        try { _singleInstanceMutex?.ReleaseMutex(); } catch { }
        _singleInstanceMutex?.Dispose();
        LogService.Info("=== TortaRio 종료 ===");
        base.OnExit(e);
    }

    /// <summary>
    /// SendInput Win32 — 클립보드 Ctrl+C 캡처용.
    /// </summary>
    private static class NativeMethods
    {
        /// <summary>
        /// The struct layouts below are handed to SendInput by the marshaller, so field order and
        /// types must stay as declared.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

        public struct INPUT
        {
            public uint type;
            public InputUnion u;
        }

        /// <summary>
        /// Explicit layout makes this a union; only the keyboard member is declared, at offset 0.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct InputUnion
        {
            [FieldOffset(0)] public KEYBDINPUT ki;
        }

        public struct KEYBDINPUT
        {
            public ushort wVk;
            public ushort wScan;
            public uint dwFlags;
            public uint time;
            /// <summary>
            /// nint keeps this field pointer-sized in both 32-bit and 64-bit processes.
            /// </summary>
            public nint dwExtraInfo;
        }
    }
}
