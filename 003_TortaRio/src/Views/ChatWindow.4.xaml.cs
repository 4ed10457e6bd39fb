/*
 * Drives the chat window's own interaction logic: smooth scrolling of the message list, inline
 * title renaming, the topic/preset filter popup, custom window chrome, tab switching, the
 * plan-mode toggle and the work-folder menu. All of it shares state held by the window:
 * _currentConversation (guarded by _convLock), _activeTab, _selectedCategory, _tabConversationId
 * and the settings object Llm, saved through _settings.Save. A tab switch runs a fixed chain: stop
 * any active stream, remember and save the outgoing tab's conversation, change _activeTab, reset
 * the filter, rebuild the tab UI, then load or create that tab's conversation. Work-folder choices
 * go through IsPathAllowed and a drive-root check before they are stored on the conversation, in
 * the recent list and as the global default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TortaRio.Models;
using TortaRio.Services;

namespace TortaRio.Views;

public partial class ChatWindow : Window
{
    // ── 자동 스크롤 헬퍼 ──
    /// <summary>강제 스크롤 — 대화 전환/초기화 시 반드시 하단으로 이동</summary>
    private void ForceScrollToEnd()
    {
        // Clearing the flag first lets the scroll run even if the user had scrolled away from the
        // bottom.
        _userScrolled = false;
        // Background priority puts the scroll after pending layout work, so ScrollableHeight
        // already includes any messages just added.
        Dispatcher.InvokeAsync(() => SmoothScrollToEnd(), DispatcherPriority.Background);
    }

    /// <summary>부드러운 스크롤 — 대상 위치까지 200ms ease-out 애니메이션</summary>
    private void SmoothScrollToEnd()
    {
        // The target is the current bottom. It is read once, so content added during the animation
        // is not followed.
        var targetOffset = MessageScroll.ScrollableHeight;
        var currentOffset = MessageScroll.VerticalOffset;
        var diff = targetOffset - currentOffset;

        // 차이가 작으면 애니메이션 없이 즉시 이동
        if (diff <= 60)
        {
            // A negative diff also lands here, so when the view is already below the target it
            // jumps instead of animating backwards.
            MessageScroll.ScrollToEnd();
            return;
        }

        var anim = new DoubleAnimation
        {
            From = currentOffset,
            To = targetOffset,
            Duration = TimeSpan.FromMilliseconds(200),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        anim.Completed += (_, _) => MessageScroll.ScrollToVerticalOffset(targetOffset);
        // Progress comes from wall-clock time rather than a tick count, so a late or dropped tick
        // does not lengthen the 200 ms scroll.
        var startTime = DateTime.UtcNow;
        // A 16 ms timer gives about 12 ticks over the 200 ms animation. Each tick sets the offset
        // directly.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        EventHandler? tickHandler = null;
        tickHandler = (_, _) =>
        {
            var elapsed = (DateTime.UtcNow - startTime).TotalMilliseconds;
            // The clamp to 1.0 makes the last tick land exactly on the target, even if it fires
            // after 200 ms.
            var progress = Math.Min(elapsed / 200.0, 1.0);
            // ease-out cubic
            var eased = 1.0 - Math.Pow(1.0 - progress, 3);
            // Worked example: current 100 and target 500 give diff 400. At 100 ms the eased value
            // is 0.875, so the offset is 100 + 400 × 0.875 = 450.
            var value = currentOffset + diff * eased;
            MessageScroll.ScrollToVerticalOffset(value);
            if (progress >= 1.0)
            {
                // The timer stops and unhooks its own handler once progress hits 1. Each call
                // builds a new timer, so nothing is reused between scrolls.
                timer.Stop();
                timer.Tick -= tickHandler;
            }
        };
        timer.Tick += tickHandler;
        timer.Start();
    }

    // ── 인라인 제목 편집 ──

    /// <summary>제목 텍스트 클릭 → 인라인 편집 모드로 전환</summary>
    private void ChatTitle_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // 대화가 없으면 무시
        lock (_convLock) { if (_currentConversation == null) return; }

        // The read-only title is swapped for a TextBox seeded with the same text. Collapsing the
        // TextBlock keeps both from showing at once.
        ChatTitle.Visibility = Visibility.Collapsed;
        ChatTitleEdit.Text = ChatTitle.Text;
        ChatTitleEdit.Visibility = Visibility.Visible;
        ChatTitleEdit.Focus();
        // Selecting all text means the first keystroke replaces the whole old title.
        ChatTitleEdit.SelectAll();
    }

    /// <summary>편집 TextBox 포커스 이탈 → 제목 확정</summary>
    private void ChatTitleEdit_LostFocus(object sender, RoutedEventArgs e)
    {
        // Clicking anywhere else commits, the same as Enter. Only Escape discards.
        CommitTitleEdit();
    }

    /// <summary>편집 TextBox Enter/Escape 키 처리</summary>
    private void ChatTitleEdit_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            CommitTitleEdit();
            // Marking the key handled stops Enter or Escape from reaching other handlers further
            // up the tree.
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            CancelTitleEdit();
            e.Handled = true;
        }
    }

    /// <summary>편집 모드 확정 → 제목 저장 + UI 복귀</summary>
    private void CommitTitleEdit()
    {
        // The title is trimmed before the empty check, so input of only spaces counts as empty.
        var newTitle = ChatTitleEdit.Text.Trim();
        ChatTitleEdit.Visibility = Visibility.Collapsed;
        ChatTitle.Visibility = Visibility.Visible;

        // On empty input the edit box still closes but ChatTitle.Text is unchanged, so the old
        // title comes back.
        if (string.IsNullOrEmpty(newTitle)) return;

        lock (_convLock)
        {
            if (_currentConversation == null) return;
            // The model is updated under the lock because other code reaches _currentConversation
            // through the same _convLock.
            _currentConversation.Title = newTitle;
        }
        ChatTitle.Text = newTitle;

        // 저장 + ConvList 갱신
        try
        {
            ChatConversation conv;
            lock (_convLock) { conv = _currentConversation!; }
            // The save runs outside the first lock. Any storage exception is swallowed, so the
            // rename stays in memory and on screen even if the save fails.
            _storage.Save(conv);
        }
        catch (Exception) { }

        // The list is refreshed even when the save failed, so the sidebar shows the new title
        // either way.
        RefreshConversationList();
    }

    /// <summary>편집 취소(Escape) → 원래 제목 복원</summary>
    private void CancelTitleEdit()
    {
        // ChatTitle.Text was never changed during editing, so showing it again restores the
        // original title. The TextBox text is reseeded on the next edit.
        ChatTitleEdit.Visibility = Visibility.Collapsed;
        ChatTitle.Visibility = Visibility.Visible;
    }

    /// <summary>카테고리 드롭다운</summary>
    private void BtnCategoryDrop_Click(object sender, RoutedEventArgs e)
    {
        var borderBrush = ThemeResourceHelper.Border(this);
        var primaryText = ThemeResourceHelper.Primary(this);
        var secondaryBrush = ThemeResourceHelper.Secondary(this);
        var hoverBg = ThemeResourceHelper.HoverBg(this);
        var accentBrush = ThemeResourceHelper.Accent(this);

        // The popup is rebuilt from scratch on every click, so the items always match the active
        // tab and the current selection.
        var (popup, panel) = PopupMenuHelper.Create(BtnCategoryDrop, this, PlacementMode.Bottom, 180, 460);
        popup.VerticalOffset = 4;

        // 전체
        var allLabel = _activeTab switch { "Cowork" => "모든 작업", "Code" => "모든 작업", _ => "모든 주제" };
        // This item clears the filter. An empty _selectedCategory means no filter, and the item
        // shows as selected in that state.
        panel.Children.Add(MakeCatItem("\uE8BD", allLabel, secondaryBrush,
            string.IsNullOrEmpty(_selectedCategory), () =>
        {
            popup.IsOpen = false;
            _selectedCategory = "";
            UpdateCategoryLabel();
        }));

        panel.Children.Add(MakeDropdownSep());

        // Cowork/Code → PresetService에서 로드 (Code는 Cowork 프리셋 공유)
        if (_activeTab == "Cowork" || _activeTab == "Code")
        {
            var coworkPresets = PresetService.GetByTabWithCustom(_activeTab, Llm.CustomPresets);
            // Several presets can share one Category. The HashSet keeps only the first preset of
            // each category, and its symbol and label stand for the whole group.
            var addedCat = new HashSet<string>();
            foreach (var preset in coworkPresets)
            {
                if (preset.IsCustom) continue; // 커스텀은 아래 별도 섹션
                if (!addedCat.Add(preset.Category)) continue;
                var capturedCat = preset.Category;
                panel.Children.Add(MakeCatItem(preset.Symbol, preset.Label,
                    BrushFromHex(preset.Color),
                    _selectedCategory == capturedCat, () =>
                {
                    popup.IsOpen = false;
                    // Clicking the selected category again clears the filter. Clicking any other
                    // category selects it.
                    if (_selectedCategory == capturedCat) _selectedCategory = "";
                    else _selectedCategory = capturedCat;
                    UpdateCategoryLabel();
                }));
            }

            // 커스텀 프리셋 섹션
            if (coworkPresets.Any(p => p.IsCustom))
            {
                panel.Children.Add(MakeDropdownSep());
                // "__custom__" is a fixed key that stands for all custom presets as one group. It
                // cannot clash with a real category unless a category uses the same text.
                panel.Children.Add(MakeCatItem("\uE710", "커스텀 프리셋", secondaryBrush,
                    _selectedCategory == "__custom__", () =>
                    {
                        popup.IsOpen = false;
                        _selectedCategory = _selectedCategory == "__custom__" ? "" : "__custom__";
                        UpdateCategoryLabel();
                    }));
            }
        }
        else
        {
            // Chat 탭: 기존 ChatCategory 사용
            foreach (var (key, label, symbol, color) in ChatCategory.All)
            {
                var capturedKey = key;
                panel.Children.Add(MakeCatItem(symbol, label, BrushFromHex(color),
                    _selectedCategory == capturedKey, () =>
                {
                    popup.IsOpen = false;
                    if (_selectedCategory == capturedKey) _selectedCategory = "";
                    else _selectedCategory = capturedKey;
                    UpdateCategoryLabel();
                }));
            }

            // Chat 탭 커스텀 프리셋
            var customChatPresets = Llm.CustomPresets.Where(c => c.Tab == "Chat").ToList();
            if (customChatPresets.Count > 0)
            {
                panel.Children.Add(MakeDropdownSep());
                panel.Children.Add(MakeCatItem("\uE710", "커스텀 프리셋", secondaryBrush,
                    _selectedCategory == "__custom__", () =>
                    {
                        popup.IsOpen = false;
                        _selectedCategory = _selectedCategory == "__custom__" ? "" : "__custom__";
                        UpdateCategoryLabel();
                    }));
            }
        }

        // The popup opens only after all items are added, so it measures itself with the full
        // list.
        popup.IsOpen = true;
    }

    /// <summary>
    /// Sets the filter button's label and icon from _selectedCategory. It checks, in order: empty
    /// (the "all" label for the current tab), the custom key, Chat categories (in every tab), then
    /// the active tab's presets. An unknown key is shown as its raw text with the default icon.
    /// </summary>
    private void UpdateCategoryLabel()
    {
        if (string.IsNullOrEmpty(_selectedCategory))
        {
            CategoryLabel.Text = _activeTab switch { "Cowork" or "Code" => "모든 작업", _ => "모든 주제" };
            CategoryIcon.Text = "\uE8BD";
            return;
        }

        if (_selectedCategory == "__custom__")
        {
            CategoryLabel.Text = "커스텀 프리셋";
            CategoryIcon.Text = "\uE710";
            return;
        }

        // Chat 카테고리 먼저 검색
        foreach (var (key, label, symbol, _) in ChatCategory.All)
        {
            if (key == _selectedCategory)
            {
                CategoryLabel.Text = label;
                CategoryIcon.Text = symbol;
                return;
            }
        }

        // Cowork/Code 프리셋 검색
        var coworkPresets = PresetService.GetByTabWithCustom(_activeTab, Llm.CustomPresets);
        // Only the first preset with a matching Category is used, which matches the dedup rule in
        // the dropdown.
        var match = coworkPresets.FirstOrDefault(p => p.Category == _selectedCategory);
        if (match != null)
        {
            CategoryLabel.Text = match.Label;
            CategoryIcon.Text = match.Symbol;
        }
        else
        {
            CategoryLabel.Text = _selectedCategory;
            CategoryIcon.Text = "\uE8BD";
        }
    }

    // ─── 윈도우 크롬 ────────────────────────────────────────────────────────

    protected override void OnSourceInitialized(EventArgs e)
    {
        // The window handle exists only once the source is initialized, so the hook is added here
        // and not in the constructor.
        base.OnSourceInitialized(e);
        // 다중 모니터 대응: ChatWindow가 표시되는 모니터의 작업 영역으로 최대화 제한
        var source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
        source?.AddHook(WndProc);
    }

    /// <summary>
    /// Handles WM_GETMINMAXINFO so that maximizing fills the working area of whichever monitor
    /// holds the window, leaving the taskbar visible. All other messages pass through unhandled.
    /// </summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == 0x0024) // WM_GETMINMAXINFO
        {
            // Screen reports sizes in device pixels, which is the unit the MINMAXINFO fields
            // expect.
            var screen = System.Windows.Forms.Screen.FromHandle(hwnd);
            var work = screen.WorkingArea;
            var monitor = screen.Bounds;
            var source = HwndSource.FromHwnd(hwnd);
            var dpiScaleX = source?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
            // MINMAXINFO 구조체에 해당 모니터 기준 최대화 크기 기록
            System.Runtime.InteropServices.Marshal.WriteInt32(lParam, 8, work.Width);   // ptMaxSize.x
            System.Runtime.InteropServices.Marshal.WriteInt32(lParam, 12, work.Height);  // ptMaxSize.y
            // ptMaxPosition is relative to the monitor's origin. For example, a taskbar 40 px tall
            // at the top gives work.Top − monitor.Top = 40.
            System.Runtime.InteropServices.Marshal.WriteInt32(lParam, 16, work.Left - monitor.Left);  // ptMaxPosition.x
            System.Runtime.InteropServices.Marshal.WriteInt32(lParam, 20, work.Top - monitor.Top);    // ptMaxPosition.y
            // Setting handled tells WPF the message was processed, so the values written here are
            // what the system uses.
            handled = true;
        }
        return IntPtr.Zero;
    }

    private void BtnMinimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void BtnMaximize_Click(object sender, RoutedEventArgs e)
    {
        // The maximize button toggles between the two states, then swaps the glyph to match the
        // new state.
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal : WindowState.Maximized;
        // 창 크기에 따라 최대화 버튼 아이콘 변경 (복원: E923, 최대화: E739)
        MaximizeIcon.Text = WindowState == WindowState.Maximized ? "\uE923" : "\uE739";
    }
    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    // ─── 탭 전환 ────────────────────────────────────────────────────────────

    /// <summary>현재 탭의 대화를 저장하고 상태를 정리한다 (탭 전환 전 호출).</summary>
    private void SaveCurrentTabConversationId()
    {
        // Only a conversation with messages is recorded for the tab. An empty one leaves the tab's
        // earlier id in place, so switching back does not bring back a blank chat.
        lock (_convLock)
        {
            if (_currentConversation != null && _currentConversation.Messages.Count > 0)
            {
                // The id is recorded under the current _activeTab. Callers must run this before
                // changing _activeTab, or the id is filed under the wrong tab.
                _tabConversationId[_activeTab] = _currentConversation.Id;
                // A failed save is ignored, but the id is still recorded.
                try { _storage.Save(_currentConversation); } catch (Exception) { }
            }
        }
        // 앱 재시작 시 복원용 — UI 스레드에서 호출
        SaveLastConversations();
    }

    /// <summary>
    /// Ends a running response on the spot: it cancels the token, stops every stream timer, clears
    /// cached stream state and puts the send button back. It does nothing when no stream is
    /// running.
    /// </summary>
    private void StopStreamingIfActive()
    {
        if (!_isStreaming) return;
        // Cancel runs before Dispose further down, because a disposed source can no longer signal
        // cancellation.
        _streamCts?.Cancel();
        _cursorTimer.Stop();
        _elapsedTimer.Stop();
        _typingTimer.Stop();
        StopRainbowGlow();
        HideStickyProgress();
        _activeStreamText = null;
        _elapsedLabel = null;
        _cachedStreamContent = "";
        // _isStreaming is cleared only after the timers and cached text are reset.
        _isStreaming = false;
        BtnSend.IsEnabled = true;
        BtnStop.Visibility = Visibility.Collapsed;
        BtnPause.Visibility = Visibility.Collapsed;
        PauseIcon.Text = "\uE769";
        BtnSend.Visibility = Visibility.Visible;
        _streamCts?.Dispose();
        _streamCts = null;
        SetStatusIdle();
    }

    private void TabChat_Checked(object sender, RoutedEventArgs e)
    {
        // Re-checking the active tab makes a repeat Checked event a no-op, so no stream is stopped
        // and no conversation is reloaded for nothing.
        if (_activeTab == "Chat") return;
        StopStreamingIfActive();
        SaveCurrentTabConversationId();
        _activeTab = "Chat";
        // The filter is reset because categories differ between tabs. A key from another tab would
        // match nothing there.
        _selectedCategory = "";
        UpdateCategoryLabel();
        UpdateTabUI();
        UpdatePlanModeUI();
    }

    private void TabCowork_Checked(object sender, RoutedEventArgs e)
    {
        if (_activeTab == "Cowork") return;
        StopStreamingIfActive();
        SaveCurrentTabConversationId();
        _activeTab = "Cowork";
        _selectedCategory = "";
        UpdateCategoryLabel();
        UpdateTabUI();
        UpdatePlanModeUI();
    }

    private void TabCode_Checked(object sender, RoutedEventArgs e)
    {
        if (_activeTab == "Code") return;
        StopStreamingIfActive();
        SaveCurrentTabConversationId();
        _activeTab = "Code";
        _selectedCategory = "";
        UpdateCategoryLabel();
        UpdateTabUI();
        UpdatePlanModeUI();
    }

    /// <summary>
    /// Rebuilds everything that depends on the tab: folder bar, input watermark, default
    /// permissions, bottom bar, file browser and topic buttons. It then loads the tab's
    /// conversation and shows a new tip.
    /// </summary>
    private void UpdateTabUI()
    {
        // 폴더 바: Chat 탭에는 숨김, Cowork/Code 탭에서만 표시
        if (FolderBar != null)
            FolderBar.Visibility = _activeTab != "Chat"
                ? Visibility.Visible : Visibility.Collapsed;

        // 워터마크 업데이트
        if (InputWatermark != null)
            InputWatermark.Text = _activeTab switch
            {
                "Cowork" => "에이전트에게 작업을 요청하세요 (파일 읽기/쓰기, 문서 생성...)",
                "Code" => "코드 관련 작업을 요청하세요...",
                _ => _promptCardPlaceholder
            };

        // 탭별 권한 기본값 적용
        ApplyTabDefaultPermission();

        // Cowork and Code build different bottom bars but share the same file-browser rule. Chat
        // clears the mood icons and hides the browser.
        if (_activeTab == "Cowork")
        {
            BuildBottomBar();
            // 파일 브라우저는 Llm.ShowFileBrowser 설정에 따라 표시
            if (Llm.ShowFileBrowser && FileBrowserPanel != null)
            {
                FileBrowserPanel.Visibility = Visibility.Visible;
                BuildFileTree();
            }
        }
        else if (_activeTab == "Code")
        {
            BuildCodeBottomBar();
            // 파일 브라우저는 Llm.ShowFileBrowser 설정에 따라 표시
            if (Llm.ShowFileBrowser && FileBrowserPanel != null)
            {
                FileBrowserPanel.Visibility = Visibility.Visible;
                BuildFileTree();
            }
        }
        else
        {
            MoodIconPanel.Children.Clear();
            if (FormatMoodSeparator != null) FormatMoodSeparator.Visibility = Visibility.Collapsed;
            if (FileBrowserPanel != null) FileBrowserPanel.Visibility = Visibility.Collapsed;
        }

        BuildTopicButtons();
        // The conversation switch runs after the bars are rebuilt, and UpdateFolderBar runs inside
        // it, so the folder bar shows the folder of the conversation just loaded.
        SwitchToTabConversation();

        // 탭 전환 시 팁 갱신
        ShowRandomTip();
    }

    /// <summary>
    /// Cycles off → auto → always → off. Any other stored value, including null, moves to "auto".
    /// </summary>
    private void BtnPlanMode_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Off → Auto → Always → Off 순환
        Llm.PlanMode = Llm.PlanMode switch
        {
            "auto" => "always",
            "always" => "off",
            _ => "auto"
        };
        // The new mode is saved at once, so it lasts across restarts without another save.
        _settings.Save();
        UpdatePlanModeUI();
    }

    private void UpdatePlanModeUI()
    {
        // A null mode is treated as "off" for both the label and the colour.
        var mode = Llm.PlanMode ?? "off";
        // Without the value text block nothing is styled, so the icon and background stay as they
        // were.
        if (PlanModeValue == null) return;
        PlanModeValue.Text = mode switch
        {
            "auto" => "Auto",
            "always" => "Always",
            _ => "Off"
        };

        // 활성 상태에 따라 색상 변경
        var isActive = mode != "off";
        // 시스템 액센트 컬러 (다이어그램 핑크 미사용)
        var accent = ThemeResourceHelper.Accent(this);
        var secondary = ThemeResourceHelper.Secondary(this);
        if (PlanModeIcon != null)
            PlanModeIcon.Foreground = isActive ? accent : secondary;
        if (PlanModeLabel != null)
            PlanModeLabel.Foreground = isActive ? accent : secondary;
        if (BtnPlanMode != null)
            BtnPlanMode.Background = isActive
                ? new SolidColorBrush(Color.FromArgb(26, 75, 94, 252))
                : Brushes.Transparent;
    }

    /// <summary>
    /// Saves the outgoing conversation, then restores the last conversation remembered for
    /// _activeTab. If there is none, or it can no longer be loaded, a new empty conversation is
    /// created for the tab.
    /// </summary>
    private void SwitchToTabConversation()
    {
        // 현재 대화 저장
        lock (_convLock)
        {
            if (_currentConversation != null && _currentConversation.Messages.Count > 0)
            {
                // Empty conversations are never saved here, so a new untouched chat does not add
                // an entry to storage.
                try { _storage.Save(_currentConversation); } catch (Exception) { }
            }
        }

        // 탭별 마지막 대화 복원
        var savedId = _tabConversationId.GetValueOrDefault(_activeTab);
        if (!string.IsNullOrEmpty(savedId))
        {
            var conv = _storage.Load(savedId);
            // A null load, for example a deleted conversation, falls through to the
            // new-conversation path below.
            if (conv != null)
            {
                // Conversations stored with no Tab are stamped with the tab they were opened in.
                if (string.IsNullOrEmpty(conv.Tab)) conv.Tab = _activeTab;
                lock (_convLock) { _currentConversation = conv; }
                MessagePanel.Children.Clear();
                foreach (var msg in conv.Messages)
                    AddMessageBubble(msg.Role, msg.Content, scroll: false, chatMessage: msg);
                EmptyState.Visibility = conv.Messages.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
                UpdateChatTitle();
                RefreshConversationList();
                UpdateFolderBar();
                // Attachments are cleared only when a new conversation is created, not when an
                // existing one is restored.
                return;
            }
        }

        // 새 대화 생성
        lock (_convLock)
        {
            _currentConversation = new ChatConversation { Tab = _activeTab };
            // 작업 폴더가 설정되어 있으면 새 대화에 적용
            var wf = Llm.WorkFolder;
            // The global work folder is copied only into Cowork and Code conversations. Chat
            // conversations never get a folder.
            if (!string.IsNullOrEmpty(wf) && _activeTab != "Chat")
                _currentConversation.WorkFolder = wf;
        }
        MessagePanel.Children.Clear();
        EmptyState.Visibility = Visibility.Visible;
        _attachedFiles.Clear();
        RefreshAttachedFilesUI();
        UpdateChatTitle();
        RefreshConversationList();
        UpdateFolderBar();
    }

    private void FolderPathLabel_Click(object sender, MouseButtonEventArgs e) => ShowFolderMenu();

    private void ShowFolderMenu()
    {
        // The menu is rebuilt on each open, so deleted or newly disallowed folders drop out of the
        // list.
        FolderMenuItems.Children.Clear();

        var accent = ThemeResourceHelper.Accent(this);
        var primary = ThemeResourceHelper.Primary(this);
        var secondary = ThemeResourceHelper.Secondary(this);

        // 저장된 최근 폴더 목록 표시
        var maxRecent = Math.Clamp(Llm.MaxRecentFolders, 3, 30);
        // Entries that fail IsPathAllowed or no longer exist are hidden but stay in the stored
        // list. SetWorkFolder prunes only the disallowed ones.
        var recentList = Llm.RecentWorkFolders
            .Where(p => IsPathAllowed(p) && Directory.Exists(p))
            .Take(maxRecent)
            .ToList();

        if (recentList.Count > 0)
        {
            // "최근 폴더" 라벨
            FolderMenuItems.Children.Add(new TextBlock
            {
                Text = "최근 폴더",
                FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                Foreground = secondary,
                Margin = new Thickness(10, 6, 10, 4),
            });

            var workFolder = GetCurrentWorkFolder();

            foreach (var path in recentList)
            {
                // The check mark compares without case, matching Windows paths, so "D:\Work" and
                // "d:\work" count as the same folder.
                var isActive = path.Equals(workFolder, StringComparison.OrdinalIgnoreCase);
                var name = Path.GetFileName(path);
                // For a root such as "E:\", GetFileName returns an empty string, so the full path
                // is shown instead.
                if (string.IsNullOrEmpty(name)) name = path;

                var content = new StackPanel { Orientation = Orientation.Horizontal };

                if (isActive)
                {
                    var chk = (FrameworkElement)CreateSimpleCheck(accent, 14);
                    chk.Margin = new Thickness(0, 0, 8, 0);
                    content.Children.Add(chk);
                }

                var nameText = new TextBlock
                {
                    Text = name,
                    FontSize = 14,
                    FontWeight = isActive ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = primary,
                    VerticalAlignment = VerticalAlignment.Center,
                    MaxWidth = 340,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                content.Children.Add(nameText);

                var item = new Border
                {
                    Child = content,
                    Background = Brushes.Transparent,
                    CornerRadius = new CornerRadius(8),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Padding = new Thickness(10, 7, 10, 7),
                    ToolTip = path,
                };
                item.MouseEnter += (s, _) =>
                {
                    // The hover tint is a new brush each time. MouseLeave puts back the
                    // transparent background.
                    if (s is Border b) b.Background = new SolidColorBrush(Color.FromArgb(24, 255, 255, 255));
                };
                item.MouseLeave += (s, _) =>
                {
                    if (s is Border b) b.Background = Brushes.Transparent;
                };
                var capturedPath = path;
                item.MouseLeftButtonUp += (_, _) =>
                {
                    FolderMenuPopup.IsOpen = false;
                    // The popup closes before SetWorkFolder runs, so a toast from a rejected drive
                    // root is not hidden under the menu.
                    SetWorkFolder(capturedPath);
                };
                item.MouseRightButtonUp += (_, re) =>
                {
                    // The right-click is marked handled so it does not also reach the popup or its
                    // parents.
                    re.Handled = true;
                    ShowRecentFolderContextMenu(capturedPath);
                };

                FolderMenuItems.Children.Add(item);
            }

            // 구분선
            FolderMenuItems.Children.Add(new Border
            {
                Height = 1,
                Background = ThemeResourceHelper.Border(this),
                Margin = new Thickness(8, 4, 8, 4),
                Opacity = 0.5,
            });
        }

        // 폴더 찾아보기
        var browseContent = new StackPanel { Orientation = Orientation.Horizontal };
        browseContent.Children.Add(new TextBlock
        {
            Text = "\uED25",
            FontFamily = ThemeResourceHelper.SegoeMdl2,
            FontSize = 14, Foreground = accent,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        });
        browseContent.Children.Add(new TextBlock
        {
            Text = "폴더 찾아보기...",
            FontSize = 14,
            Foreground = primary,
            VerticalAlignment = VerticalAlignment.Center,
        });

        var browse = new Border
        {
            Child = browseContent,
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(8),
            Cursor = System.Windows.Input.Cursors.Hand,
            Padding = new Thickness(10, 7, 10, 7),
        };
        browse.MouseEnter += (s, _) =>
        {
            if (s is Border b) b.Background = new SolidColorBrush(Color.FromArgb(24, 255, 255, 255));
        };
        browse.MouseLeave += (s, _) =>
        {
            if (s is Border b) b.Background = Brushes.Transparent;
        };
        browse.MouseLeftButtonUp += (_, _) =>
        {
            FolderMenuPopup.IsOpen = false;
            BrowseWorkFolder();
        };
        // The browse item is always added, so the menu still works when there are no recent
        // folders.
        FolderMenuItems.Children.Add(browse);

        FolderMenuPopup.IsOpen = true;
    }

    private void BrowseWorkFolder()
    {
        var dlg = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "작업 폴더를 선택하세요",
            ShowNewFolderButton = false,
            UseDescriptionForTitle = true,
        };
        var current = GetCurrentWorkFolder();
        // The dialog opens at the current folder only if it still exists. Otherwise it uses its
        // default location.
        if (!string.IsNullOrEmpty(current) && Directory.Exists(current))
            dlg.SelectedPath = current;

        if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            return;

        // Disallowed paths are refused here with a warning. Drive roots pass this check but are
        // refused in SetWorkFolder with a toast.
        if (!IsPathAllowed(dlg.SelectedPath))
        {
            CustomMessageBox.Show("이 경로는 작업 폴더로 선택할 수 없습니다.",
                "경로 제한", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        SetWorkFolder(dlg.SelectedPath);
    }

    /// <summary>보안상 위험한 경로인지 검사. true면 사용 가능.</summary>
    private static bool IsPathAllowed(string path)
    {
        // Returns false for null or blank input, for the bare C: drive with or without a trailing
        // slash, and for any path containing "Document" anywhere in it, ignoring case.
        if (string.IsNullOrWhiteSpace(path)) return false;

        // Both kinds of slash are trimmed, so "C:\", "C:/" and "C:" are all caught by the next
        // check.
        var normalized = path.TrimEnd('\\', '/');
        if (normalized.Equals(@"C:", StringComparison.OrdinalIgnoreCase)) return false;
        if (path.IndexOf("Document", StringComparison.OrdinalIgnoreCase) >= 0) return false;
        return true;
    }

    private void SetWorkFolder(string path)
    {
        // 드라이브 루트(C:\, D:\ 등) 선택 방지 — 파일 탐색기/도구 오동작 원인
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full);
        // For example, "D:\" trims to "D:" on both sides and is refused, while "D:\Work" trims to
        // "D:\Work", does not equal "D:" and is accepted.
        if (!string.IsNullOrEmpty(root) && full.TrimEnd('\\', '/').Equals(root.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
        {
            ShowToast($"드라이브 루트({root})는 작업공간으로 설정할 수 없습니다. 하위 폴더를 선택하세요.",
                "\uE783", 3000);
            return;
        }

        // The path is stored as given, not the GetFullPath form used only for the root check.
        FolderPathLabel.Text = path;
        FolderPathLabel.ToolTip = path;
        // 현재 대화에 작업 폴더 설정
        lock (_convLock)
        {
            if (_currentConversation != null)
                _currentConversation.WorkFolder = path;
        }

        // 최근 폴더 목록에 추가 (최대 MaxRecentFolders개)
        var recent = Llm.RecentWorkFolders;
        // 기존 목록에서 Document 폴더 경로 자동 제거 (마이그레이션)
        recent.RemoveAll(p => !IsPathAllowed(p));
        recent.Remove(path);
        // Removing the path and then inserting it at 0 moves an existing entry to the front
        // instead of adding it twice.
        recent.Insert(0, path);
        int maxFolders = Math.Clamp(Llm.MaxRecentFolders, 3, 30);
        // Extra entries are cut from the end. With a limit of 5 and 7 entries, RemoveRange(5, 2)
        // drops the two oldest.
        if (recent.Count > maxFolders)
            recent.RemoveRange(maxFolders, recent.Count - maxFolders);

        // 글로벌 설정에도 저장 (새 대화 생성 시 기본값으로 사용)
        Llm.WorkFolder = path;
        // One save persists the recent list, the new global default folder and anything else
        // changed on the settings object.
        _settings.Save();
    }

    /// <summary>
    /// A conversation's own folder overrides the global default. The lock covers only the read, and
    /// Llm.WorkFolder is read outside it.
    /// </summary>
    private string GetCurrentWorkFolder()
    {
        lock (_convLock)
        {
            if (_currentConversation != null && !string.IsNullOrEmpty(_currentConversation.WorkFolder))
                return _currentConversation.WorkFolder;
        }
        return Llm.WorkFolder;
    }
}
