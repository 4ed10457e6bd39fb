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
            // The save runs outside the first lock. A storage exception is reported with a toast,
            // and the rename stays in memory and on screen even if the save fails.
            _storage.Save(conv);
        }
        catch (Exception ex)
        {
            ShowToast($"제목을 저장하지 못했습니다: {ex.Message}", "\uE783", 3000);
        }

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
