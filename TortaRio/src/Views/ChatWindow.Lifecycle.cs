/*
 * Builds and tears down the chat window. The constructor creates the storage, LLM, routing and
 * agent services, routes the agent's permission and question callbacks to modal dialogs on the UI
 * dispatcher, and creates three dispatcher timers. Wiring that needs the loaded controls waits for
 * Loaded, and restoring and listing conversations waits further, until the dispatcher is idle,
 * while purging old chats runs on a background task. Closing is intercepted, so the window only
 * hides until ForceClose saves the current conversation under _convLock and lets Close() go
 * through. Scroll tracking records whether the user has left the bottom, so streamed text only
 * auto-scrolls when they have not.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using TortaRio.Handlers;
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.Services.Agent;

namespace TortaRio.Views;

/// <summary>AX Agent 트랜스크립트 채팅창. 대화 목록 + 세션별 직장인 업무 보조.</summary>
public partial class ChatWindow : Window
{


    // 모든 _currentConversation 접근은 반드시 _convLock으로 보호해야 함.
    private readonly object _convLock = new();

    private bool _sidebarVisible = true;

    /// <summary>
    /// true일 때만 Close() 허용.
    /// 숨기기는 Hide()만 사용하고, 실제 종료 시에만 ForceClose()를 호출한다.
    /// </summary>
    private bool _forceClose;
    /// <summary>
    /// Saves the open conversation while holding _convLock and maps it to the active tab. A failed
    /// save only shows a warning, and the window still closes.
    /// </summary>
    public void ForceClose()
    {
        // 닫기 전 현재 대화를 탭별로 저장
        lock (_convLock)
        {
            // An empty conversation is neither saved nor recorded for the tab.
            if (_currentConversation != null && _currentConversation.Messages.Count > 0)
            {
                _tabConversationId[_activeTab] = _currentConversation.Id;
                try { _storage.Save(_currentConversation); }
                catch (Exception ex)
                {
                    CustomMessageBox.Show($"현재 대화를 저장하지 못했습니다:\n\n{ex.Message}",
                        "AX Agent — 저장 오류", System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                }
            }
        }

        SaveLastConversations();   // 현재 열린 대화 ID 저장
        // Must be set before Close(), or OnClosing cancels the close and only hides the window.
        _forceClose = true;
        Close();
    }

    // 현재 선택된 카테고리 필터
    private string _selectedCategory = ""; // "" = 전체

    private bool _cursorVisible = true;
    private string _cachedStreamContent = "";

    public ChatWindow(SettingsService settings)
    {
        InitializeComponent();
        _settings  = settings;
        _storage   = new ChatStorageService();
        _llm       = new LlmService(settings);
        _router    = new ModelRouterService(settings);

        // Agent 서비스 초기화
        _toolRegistry = TortaRio.Services.Agent.ToolRegistry.CreateDefault();
        // The discarded task lets the constructor continue while the MCP servers are still
        // connecting.
        _ = _toolRegistry.ConnectMcpServersAsync(settings.Settings.Llm.McpServers);
        // Dispatcher uses the blocking Invoke, so the agent's calling thread waits until the
        // action has run on the UI thread.
        _agentLoop = new TortaRio.Services.Agent.AgentLoopService(_llm, _toolRegistry, settings)
        {
            Dispatcher = action => System.Windows.Application.Current.Dispatcher.Invoke(action),
            AskPermissionCallback = async (toolName, filePath) =>
            {
                // The closure fills in result on the UI thread. Only an explicit Yes grants
                // access, and any other outcome returns false.
                var result = System.Windows.MessageBoxResult.None;
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    result = CustomMessageBox.Show($"도구 '{toolName}'이(가) 다음 파일에 접근하려 합니다:\n\n{filePath}\n\n허용하시겠습니까?",
                        "AX Agent — 권한 확인", System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Question);
                });
                return result == System.Windows.MessageBoxResult.Yes;
            },
            UserAskCallback = async (question, options, defaultValue) =>
            {
                // Stays null unless the dialog returns a value, and null is passed back to the
                // agent as is.
                string? response = null;
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    response = UserAskDialog.Show(question, options, defaultValue);
                });
                return response;
            },
        };

        // 저장된 마지막 기분/데이터사용 상태 복원
        _selectedMood = settings.Settings.Llm.DefaultMood ?? "modern";
        _folderDataUsage = settings.Settings.Llm.FolderDataUsage ?? "active";

        // 커서 깜빡임 타이머 초기화 (530ms 간격)
        _cursorTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(530)
        };
        // The timers are only created and subscribed here, and none of them is started in this
        // file.
        _cursorTimer.Tick += CursorTimer_Tick;

        // 경과 시간 타이머 (1초 간격)
        _elapsedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _elapsedTimer.Tick += ElapsedTimer_Tick;

        // 텍스트 타이핑 타이머 (12ms 간격, 문자 단위 출력)
        _typingTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(12) };
        _typingTimer.Tick += TypingTimer_Tick;

        // 키 입력 처리
        KeyDown += ChatWindow_KeyDown;

        // 초기 상태 적용
        Loaded += (_, _) =>
        {
            SetupUserInfo();
            // Reads the defaults again at load, so settings changed after construction still
            // apply.
            _selectedMood = _settings.Settings.Llm.DefaultMood ?? "modern";
            _folderDataUsage = _settings.Settings.Llm.FolderDataUsage ?? "active";
            UpdateAnalyzerButtonVisibility();
            UpdateModelLabel();
            InputBox.Focus();
            MessageScroll.ScrollChanged += MessageScroll_ScrollChanged;

            // 커스텀 기분을 로드한 후 토픽 버튼 빌드 (렌더 타이밍 보장)
            Dispatcher.BeginInvoke(() =>
            {
                // Runs at ApplicationIdle, after the first render. Custom moods are loaded before
                // the topic buttons are built from them.
                TemplateService.LoadCustomMoods(_settings.Settings.Llm.CustomMoods);
                BuildTopicButtons();

                // 대화 복원 + 목록 로드 (UI 먼저 표시)
                RestoreLastConversations();
                RefreshConversationList();

                // 백그라운드에서 오래된 채팅 정리 (UI 차단 방지)
                _ = Task.Run(() =>
                {
                    // A retention of zero or less skips the age-based purge. The disk-space purge
                    // at the 0.98 threshold runs every time, on a thread-pool thread rather than
                    // the UI thread.
                    var retentionDays = _settings.Settings.Llm.RetentionDays;
                    if (retentionDays > 0)
                    {
                        _storage.PurgeExpired(retentionDays);
                    }
                    _storage.PurgeForDiskSpace(0.98); // 디스크 98% 초과 시 오래된 채팅 제거
                });
            }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

            // 입력 영역 포커스 시 강조 테두리
            var accent = TryFindResource("AccentColor") as System.Windows.Media.Brush
                         ?? System.Windows.Media.Brushes.Blue;
            // The brushes are resolved once at load, falling back to Blue and Gray when the
            // resources are missing.
            var normalBorder = TryFindResource("BorderColor") as System.Windows.Media.Brush
                               ?? System.Windows.Media.Brushes.Gray;
            InputBox.GotFocus  += (_, _) => InputBorder.BorderBrush = accent;
            InputBox.LostFocus += (_, _) => InputBorder.BorderBrush = normalBorder;

            // 드래그앤드롭 첨부
            InputBorder.AllowDrop = true;
            InputBorder.DragOver += (_, de) =>
            {
                // Only file drops show the copy cursor, and everything else is refused.
                de.Effects = de.Data.GetDataPresent(DataFormats.FileDrop)
                    ? DragDropEffects.Copy : DragDropEffects.None;
                de.Handled = true;
            };
            InputBorder.Drop += (_, de) =>
            {
                if (de.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
                {
                    // With the setting on, 1 to 5 files open the action menu. Six or more files,
                    // or the setting off, attach each file directly (for example, 7 dropped files
                    // become 7 attachments).
                    if (_settings.Settings.Llm.EnableDragDropAiActions && files.Length <= 5)
                        ShowDropActionMenu(files);
                    else
                        foreach (var f in files) AddAttachedFile(f);
                }
            };

            // 스킬 로드
            if (_settings.Settings.Llm.EnableSkillSystem)
            {
                // Skills load only when the skill system is enabled, and the folder is ensured
                // first.
                TortaRio.Services.Agent.SkillService.EnsureSkillFolder();
                TortaRio.Services.Agent.SkillService.LoadSkills(
                    _settings.Settings.Llm.SkillsFolderPath);
            }

            // 슬래시 팔레트 페이지 네비 ▲▼ 이벤트
            SlashNavUp.MouseLeftButtonUp += (_, _) =>
            {
                // Moves back one page but never below offset 0.
                _slashPageOffset = Math.Max(0, _slashPageOffset - SlashPageSize);
                RenderSlashPage();
            };
            SlashNavDown.MouseLeftButtonUp += (_, _) =>
            {
                // Moves forward one page but stops at the index of the last match, so a partial
                // last page is not skipped past.
                _slashPageOffset = Math.Min(
                    _slashAllMatches.Count - 1,
                    _slashPageOffset + SlashPageSize);
                RenderSlashPage();
            };

            // 슬래시 chip ✕ 닫기
            SlashChipClose.MouseLeftButtonUp += (_, _) =>
            {
                HideSlashChip(true);
                InputBox.Focus();
            };

            // 슬래시 팔레트가 열려 있을 때 마우스 휠 → 팔레트 스크롤
            InputBox.PreviewMouseWheel += (_, me) =>
            {
                // The wheel is only taken over while the palette is open. Otherwise the input box
                // scrolls normally.
                if (!SlashPopup.IsOpen) return;
                me.Handled = true;
                SlashPopup_ScrollByDelta(me.Delta);
            };

            UpdateFolderBar();

            // 버튼 호버 애니메이션
            ApplyHoverBounceAnimation(BtnModelSelector, -2.5);
            ApplyHoverBounceAnimation(BtnTemplateSelector, -1.5);
            ApplyHoverScaleAnimation(BtnSend, 1.12);
            ApplyHoverScaleAnimation(BtnStop, 1.12);
        };

        // 창이 닫힐 때 스트리밍 정리
        Closed += (_, _) =>
        {
            // Closed is reached only through ForceClose, because OnClosing cancels every other
            // close.
            _streamCts?.Cancel();
            _cursorTimer.Stop();
            _elapsedTimer.Stop();
            _typingTimer.Stop();
            _llm.Dispose();
        };
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Any close without ForceClose, such as the title-bar button, is cancelled and the window
        // is hidden, so its state survives.
        if (!_forceClose)
        {
            // 사용자에 의한 닫기 시도 → 취소하고 숨기기만 수행
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnClosing(e);
    }

    // ─── 사용자 정보 ─────────────────────────────────────────────────────

    private void SetupUserInfo()
    {
        // PC 계정명에서 도메인/경로 제거 후 이름만 추출
        // 예: DOMAIN\길동 → 길동, C:\... → (원본), DESKTOP-ABC123\john → john
        var rawName = Environment.UserName;
        // Each separator cuts at its last occurrence, in order. For example, DESKTOP-ABC123\john
        // becomes john.
        foreach (var sep in new[] { '\\', '/', ':' })
        {
            var idx = rawName.LastIndexOf(sep);
            if (idx >= 0) rawName = rawName[(idx + 1)..];
        }

        // An empty name shows "U" as the initial.
        var initial = rawName.Length > 0 ? rawName[..1].ToUpper() : "U";
        var machine = Environment.MachineName;
        UserInitialSidebar.Text = initial;
        UserInitialIconBar.Text = initial;
        UserNameText.Text       = rawName;
        UserPcText.Text         = machine;
        BtnUserIconBar.ToolTip  = $"{rawName} ({machine})";
    }


    private void MessageScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // 스크롤 불가능한 상태(콘텐츠가 뷰포트보다 작음)에서는 항상 리셋
        if (MessageScroll.ScrollableHeight <= 1)
        {
            // When the content fits the viewport, auto-scroll is re-enabled.
            _userScrolled = false;
            return;
        }

        // 콘텐츠 크기 변화에 의한 스크롤 이벤트는 무시
        if (Math.Abs(e.ExtentHeightChange) > 0.5)
            return;

        // 스크롤 위치 변화에 의한 이벤트만 감지
        bool atBottom = MessageScroll.VerticalOffset >=
                        MessageScroll.ScrollableHeight - 40;

        // Anything within 40 px of the bottom counts as the bottom. With ScrollableHeight 1000,
        // offset 970 keeps auto-scroll on and offset 900 turns it off.
        _userScrolled = !atBottom;
    }

    /// <summary>사용자가 하단에 있을 때만 스크롤 (스트리밍 중 텍스트 추가용).</summary>
    private void AutoScrollIfNeeded()
    {
        // Defers to the flag set by MessageScroll_ScrollChanged, so reading older messages is not
        // interrupted.
        if (!_userScrolled)
            SmoothScrollToEnd();
    }


    /// <summary>하단까지 부드럽게 스크롤 (200ms).</summary>
    private void SmoothScrollToEnd()
    {
        // The target is captured once, so content added during the animation is not chased.
        var targetOffset = MessageScroll.ScrollableHeight;
        var currentOffset = MessageScroll.VerticalOffset;
        double diff = targetOffset - currentOffset;

        // 차이가 작으면 즉시 스크롤
        if (diff <= 60)
        {
            // Distances of 60 px or less, including a negative diff, jump straight to the end.
            MessageScroll.ScrollToEnd();
            return;
        }

        // 짧은 부드러운 스크롤 (200ms)
        var anim = new System.Windows.Media.Animation.DoubleAnimation
        {
            From = currentOffset,
            To = targetOffset,
            Duration = System.TimeSpan.FromMilliseconds(200),
            EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
        };

        anim.Completed += (_, _) =>
        {
            MessageScroll.ScrollToVerticalOffset(targetOffset);
        };

        // Timer 기반 수동 애니메이션
        var startTime = DateTime.UtcNow;
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };
        // Declared before it is assigned, so the handler can unsubscribe itself.
        EventHandler tickHandler = null!;
        tickHandler = (_, _) =>
        {
            var elapsed = (DateTime.UtcNow - startTime).TotalMilliseconds;
            // Progress runs from 0 to 1 over 200 ms. At 100 ms, t=0.5 and eased=0.875, so the view
            // sits at 87.5% of the distance.
            var t = Math.Min(elapsed / 200.0, 1.0);
            var eased = 1 - Math.Pow(1 - t, 3); // EaseOut cubic
            var value = currentOffset + (diff * eased);
            MessageScroll.ScrollToVerticalOffset(value);

            if (t >= 1.0)
            {
                // Stopping and detaching ends this per-call timer once the target is reached.
                timer.Stop();
                timer.Tick -= tickHandler;
            }
        };
        timer.Tick += tickHandler;
        timer.Start();
    }

}
