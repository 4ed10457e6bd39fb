/*
 * Builds the right-click menu for a conversation, lets a sent user message be edited and its reply
 * regenerated, drives the streaming-text timers, and starts, restores and saves conversations per
 * tab. It also sends on Enter and turns pasted clipboard images into attachments.
 * `_currentConversation` is shared state and is read or replaced under `_convLock`.
 * `_tabConversationId` maps each tab to its last conversation id, and `_isEditing` and
 * `_isStreaming` gate editing. The typing timer and the cursor timer both write to
 * `_activeStreamText`. Each reads `_cachedStreamContent` up to `_displayedLength`. An edit runs
 * from `EnterEditMode` to `SubmitEditAsync` to `SendRegenerateAsync`, and both edit methods key on
 * the bubble's position in `MessagePanel`.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TortaRio.Models;
using TortaRio.Services;

namespace TortaRio.Views;

public partial class ChatWindow
{
    // ─── Conversation context menu (pin / rename / category / delete) ──

    private void ShowConversationMenu(string conversationId)
    {
        // The conversation is loaded once to set the pin state and the category header. A missing
        // conversation counts as unpinned, and the category sections are then skipped or use "일반".
        var conv = _storage.Load(conversationId);
        bool isPinned = conv?.Pinned ?? false;

        var primaryText = ThemeResourceHelper.Primary(this);
        var secondaryText = ThemeResourceHelper.Secondary(this);
        var hoverBg = ThemeResourceHelper.HoverBg(this);

        var (popup, panel) = PopupMenuHelper.Create(this, this, PlacementMode.MousePoint, 200, 460);

        // The pin item's icon and label flip with the current state. Its action toggles the pin in
        // storage, refreshes the list and closes the menu.
        panel.Children.Add(MakeMenuBtn(isPinned ? "\uE77A" : "\uE718",
            isPinned ? "고정 해제" : "상단 고정",
            ThemeResourceHelper.Accent(this),
            () => { var pinConv = _storage.Load(conversationId); if (pinConv != null) { pinConv.Pinned = !pinConv.Pinned; _storage.Save(pinConv); } RefreshConversationList(); popup.IsOpen = false; }));

        panel.Children.Add(MakeMenuBtn("\uE8AC", "이름 변경", secondaryText, () =>
        {
            // The menu is closed before the modal dialog opens. The conversation is then reloaded,
            // so the rename works on the stored copy as it is at click time.
            popup.IsOpen = false;
            var currentConv = _storage.Load(conversationId);
            if (currentConv == null) return;
            var dlg = new InputDialog("대화 이름 변경", "새 이름을 입력하세요:", currentConv.Title);
            dlg.Owner = Window.GetWindow(this);
            // A cancelled dialog or a blank name leaves the title unchanged.
            if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.ResponseText))
            {
                currentConv.Title = dlg.ResponseText;
                _storage.Save(currentConv);
                RefreshConversationList();
                // The visible title is redrawn only when the renamed conversation is the one on
                // screen. The id is compared under the lock because `_currentConversation` is
                // shared.
                lock (_convLock)
                {
                    if (_currentConversation?.Id == conversationId)
                        UpdateChatTitle();
                }
            }
        }));

        // Cowork/Code 탭: 현재 대화 카테고리 표시
        if ((_activeTab == "Cowork" || _activeTab == "Code") && conv != null)
        {
            // A missing category counts as "일반". A built-in `ChatCategory` entry is used when it
            // matches and is not the default. Otherwise the tab's presets, custom ones included,
            // are searched. If neither matches, a generic icon, the raw key and gray are used.
            var curCat = conv.Category ?? "일반";
            var curCatPair = ChatCategory.All.FirstOrDefault(c => c.Key == curCat);
            string catIcon = "\uE8BD", catLabel = curCat, catSymColor = "#6B7280";
            // `ChatCategory.All` holds tuples, so `FirstOrDefault` with no match returns a default
            // tuple whose `Key` is null.
            if (curCatPair.Key is not null && curCat != "일반")
            {
                catIcon = curCatPair.Symbol; catLabel = curCatPair.Label; catSymColor = curCatPair.Color;
            }
            else
            {
                var tp = PresetService.GetByTabWithCustom(_activeTab, Llm.CustomPresets).FirstOrDefault(p => p.Category == curCat);
                if (tp != null) { catIcon = tp.Symbol; catLabel = tp.Label; catSymColor = tp.Color; }
            }
            panel.Children.Add(MakeMenuSep());
            var catHeader = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 4, 10, 4) };
            // If anything while building the coloured icon and label throws, a plain label is
            // added in their place.
            try
            {
                var catBrush = ThemeResourceHelper.HexBrush(catSymColor);
                catHeader.Children.Add(new TextBlock { Text = catIcon, FontFamily = ThemeResourceHelper.SegoeMdl2, FontSize = 12, Foreground = catBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0,0,6,0) });
                catHeader.Children.Add(new TextBlock { Text = catLabel, FontSize = 12, Foreground = primaryText, VerticalAlignment = VerticalAlignment.Center });
            }
            catch { catHeader.Children.Add(new TextBlock { Text = catLabel, FontSize = 12, Foreground = primaryText }); }
            panel.Children.Add(catHeader);
        }

        // Chat 탭에서만 대화 분류 변경
        if (_activeTab == "Chat")
        {
            panel.Children.Add(MakeMenuSep());
            panel.Children.Add(new TextBlock
            {
                Text = "분류 변경", FontSize = 10.5,
                Foreground = secondaryText,
                Margin = new Thickness(10, 4, 0, 4),
                FontWeight = FontWeights.SemiBold,
            });

            // Only the Chat tab lists every category. The current one is drawn bold with a check
            // in the narrow third column.
            var currentCategory = conv?.Category ?? "일반";
            var accentBrush = ThemeResourceHelper.Accent(this);
            foreach (var (key, label, sym, color) in ChatCategory.All)
            {
                var catRow = new Border
                {
                    Background = Brushes.Transparent, CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(0, 1, 0, 1),
                    Cursor = Cursors.Hand,
                };

                var g = new Grid();
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });

                var iconTb = new TextBlock { Text = sym, FontFamily = ThemeResourceHelper.SegoeMdl2, FontSize = 12, Foreground = BrushFromHex(color), VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(iconTb, 0);
                g.Children.Add(iconTb);
                bool isCurrent = key == currentCategory;
                var labelTb = new TextBlock { Text = label, FontSize = 12.5, Foreground = primaryText, VerticalAlignment = VerticalAlignment.Center, FontWeight = isCurrent ? FontWeights.Bold : FontWeights.Normal };
                Grid.SetColumn(labelTb, 1);
                g.Children.Add(labelTb);

                if (isCurrent)
                {
                    var check = CreateSimpleCheck(accentBrush, 14);
                    Grid.SetColumn(check, 2);
                    g.Children.Add(check);
                }

                catRow.Child = g;
                catRow.MouseEnter += (s, _) => { if (s is Border b) b.Background = hoverBg; };
                catRow.MouseLeave += (s, _) => { if (s is Border b) b.Background = Brushes.Transparent; };
                // A click assigns the key to the clicked conversation, saves it, keeps the open
                // copy in step under the lock, refreshes the list and closes the menu.
                catRow.MouseLeftButtonUp += (_, _) =>
                {
                    var target = _storage.Load(conversationId);
                    if (target != null)
                    {
                        target.Category = key;
                        _storage.Save(target);
                    }
                    lock (_convLock)
                    {
                        if (_currentConversation != null && _currentConversation.Id == conversationId)
                            _currentConversation.Category = key;
                    }
                    RefreshConversationList();
                    popup.IsOpen = false;
                };
                panel.Children.Add(catRow);
            }
        }

        panel.Children.Add(MakeMenuSep());
        // Delete removes the conversation from storage and refreshes the list, with no
        // confirmation step.
        panel.Children.Add(MakeMenuBtn("\uE74D", "이 대화 삭제", Brushes.IndianRed, () =>
        {
            _storage.Delete(conversationId);
            RefreshConversationList();
            popup.IsOpen = false;
        }));

        popup.IsOpen = true;
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Every text change re-runs the full list refresh.
        RefreshConversationList();
    }

    private static string FormatDate(DateTime dt)
    {
        // The result is chosen from the age of the date. At 90 minutes, `TotalHours` is 1.5,
        // giving "1시간 전". At 3 days the result is "3일 전", and at 8 days it is the month and day. A
        // future date gives a negative difference, which falls into "방금 전".
        var diff = DateTime.Now - dt;
        if (diff.TotalMinutes < 1) return "방금 전";
        if (diff.TotalHours < 1) return $"{(int)diff.TotalMinutes}분 전";
        if (diff.TotalDays < 1) return $"{(int)diff.TotalHours}시간 전";
        if (diff.TotalDays < 7) return $"{(int)diff.TotalDays}일 전";
        return dt.ToString("MM/dd");
    }

    private void UpdateChatTitle()
    {
        lock (_convLock)
        {
            // With no open conversation, the title is cleared to an empty string.
            ChatTitle.Text = _currentConversation?.Title ?? "";
        }
    }

    /// <summary>메시지 버블 진입 애니메이션: 아래에서 위로 올라오면서 페이드인.</summary>
    private static void ApplyMessageEntryAnimation(FrameworkElement element)
    {
        // 초기 상태: 투명 + 약간 아래
        element.Opacity = 0;
        // A new `TranslateTransform` replaces any existing render transform, so the cast below
        // always succeeds. The bubble fades in over 350 ms while it slides up 16 px over 400 ms,
        // both easing out.
        element.RenderTransform = new System.Windows.Media.TranslateTransform(0, 16);

        // 페이드인
        element.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(350))
        { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });

        // 슬라이드업
        var tt = (System.Windows.Media.TranslateTransform)element.RenderTransform;
        tt.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
            new System.Windows.Media.Animation.DoubleAnimation(16, 0, TimeSpan.FromMilliseconds(400))
            { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
    }

    private void EnterEditMode(StackPanel wrapper, string originalText)
    {
        // Only one edit can be open at a time, and none while a reply streams. The flag is set
        // before the lookup and cleared again if the bubble is not found.
        if (_isStreaming || _isEditing) return;
        _isEditing = true;

        // `idx` is captured by the cancel, Enter, Escape and send handlers. It assumes the panel's
        // children keep their positions while the edit is open.
        int idx = MessagePanel.Children.IndexOf(wrapper);
        if (idx < 0) { _isEditing = false; return; }

        // 사용자 버블의 너비/정렬과 동일한 배치 — 수정란이
        // 표시 중인 말풍선 위치 그대로 확장하도록 강제.
        var editPanel = new StackPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            MaxWidth = 540,
            Margin = wrapper.Margin,
        };

        // 편집 텍스트박스
        var editBox = new TextBox
        {
            Text = originalText,
            FontSize = 13.5,
            Foreground = ThemeResourceHelper.Primary(this),
            Background = ThemeResourceHelper.ItemBg(this),
            CaretBrush = ThemeResourceHelper.Accent(this),
            BorderBrush = ThemeResourceHelper.Accent(this),
            BorderThickness = new Thickness(1.5),
            Padding = new Thickness(14, 10, 14, 10),
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = false,
            MaxHeight = 200,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };

        // 둥근 모서리 래퍼
        var editFrame = new Border
        {
            CornerRadius = new CornerRadius(14),
            Child = editBox,
            ClipToBounds = true,
        };
        editPanel.Children.Add(editFrame);

        // 편집 취소/전송 버튼 — 오른쪽 정렬해서 말풍선 아래 붙음.
        var btnPanel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 6, 0, 0),
        };

        var accentBrush = ThemeResourceHelper.Accent(this);
        var gray = ThemeResourceHelper.Secondary(this);
        var cancelBtn = new Button
        {
            Content = new TextBlock { Text = "취소", FontSize = 12, Foreground = gray },
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Padding = new Thickness(12, 5, 12, 5),
            Margin = new Thickness(0, 0, 6, 0),
        };
        // Cancel puts the original bubble back at the same slot. The bounds check avoids an
        // exception if the panel has shrunk meanwhile.
        cancelBtn.Click += (_, _) =>
        {
            _isEditing = false;
            // 편집 래퍼를 원래 래퍼로 복원
            if (idx >= 0 && idx < MessagePanel.Children.Count)
                MessagePanel.Children[idx] = wrapper;
        };
        btnPanel.Children.Add(cancelBtn);

        var sendBtn = new Button
        {
            Cursor = System.Windows.Input.Cursors.Hand,
            Padding = new Thickness(0),
        };
        // The send button's look comes from a template parsed at runtime, with the accent colour
        // written in as text. A non-solid accent brush falls back to the fixed hex colour.
        sendBtn.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'>"
            + "<Border Background='"
            + ((accentBrush as SolidColorBrush)?.Color.ToString() ?? "#4B5EFC")
            + "' CornerRadius='8' Padding='12,5,12,5'>"
            + "<TextBlock Text='전송' FontSize='12' Foreground='White' HorizontalAlignment='Center'/>"
            + "</Border></ControlTemplate>");
        // Text is trimmed, and empty text is ignored. The submit task is not awaited, so its
        // exceptions are not observed here.
        sendBtn.Click += (_, _) =>
        {
            var newText = editBox.Text.Trim();
            if (string.IsNullOrEmpty(newText)) return;
            _ = SubmitEditAsync(idx, newText);
        };
        btnPanel.Children.Add(sendBtn);
        editPanel.Children.Add(btnPanel);

        MessagePanel.Children[idx] = editPanel;

        // 편집 중 Enter 키로도 전송 가능, Esc로 취소.
        editBox.KeyDown += (_, ke) =>
        {
            // Only a bare Enter submits, and it is marked handled. Enter with a modifier does
            // nothing because `AcceptsReturn` is off.
            if (ke.Key == Key.Enter
                && System.Windows.Input.Keyboard.Modifiers == ModifierKeys.None)
            {
                ke.Handled = true;
                var newText = editBox.Text.Trim();
                if (!string.IsNullOrEmpty(newText))
                    _ = SubmitEditAsync(idx, newText);
            }
            // Escape undoes the edit exactly as the cancel button does.
            if (ke.Key == Key.Escape)
            {
                ke.Handled = true;
                _isEditing = false;
                if (idx >= 0 && idx < MessagePanel.Children.Count)
                    MessagePanel.Children[idx] = wrapper;
            }
        };

        // Focusing and selecting all lets the first keystroke replace the old text.
        editBox.Focus();
        editBox.SelectAll();
    }

    private async Task SubmitEditAsync(int bubbleIndex, string newText)
    {
        // The edit flag is cleared first, so an early return below does not leave editing locked.
        _isEditing = false;
        if (_isStreaming) return;

        ChatConversation? conv;
        lock (_convLock) { conv = _currentConversation; }
        if (conv == null) return;

        // 메시지 리스트에서 해당 사용자 메시지 인덱스 찾기
        int userMsgIdx = -1;
        // Bubble positions are mapped to message indexes by skipping system messages. This relies
        // on the panel holding one child per non-system message, in order. For example, with
        // messages [system, user, assistant, user] and `bubbleIndex` 2, the match is at index 3.
        int uiIdx = 0;
        lock (_convLock)
        {
            for (int i = 0; i < conv.Messages.Count; i++)
            {
                if (conv.Messages[i].Role == "system") continue;
                if (uiIdx == bubbleIndex) { userMsgIdx = i; break; }
                uiIdx++;
            }
        }
        if (userMsgIdx < 0) return;

        // 해당 메시지 이후 모두 제거 (AI 응답 포함)
        lock (_convLock)
        {
            // The edited message is changed in place and everything after it is dropped. For
            // example, with 5 messages and `userMsgIdx` 2, the count falls to 3.
            conv.Messages[userMsgIdx].Content = newText;
            while (conv.Messages.Count > userMsgIdx + 1)
                conv.Messages.RemoveAt(conv.Messages.Count - 1);
        }

        // UI에서 해당 버블 이후 모두 제거
        while (MessagePanel.Children.Count > bubbleIndex + 1)
            MessagePanel.Children.RemoveAt(MessagePanel.Children.Count - 1);
        // The later bubbles go first, then the edit panel itself. The fresh bubble is appended
        // without animation, so it lands back at `bubbleIndex`.
        MessagePanel.Children.RemoveAt(bubbleIndex);

        // 새 메시지로 추가
        AddMessageBubble("user", newText, animate: false);

        // AI 재생성 — 이미 사용자 메시지는 추가되었으므로 바로 AI 응답
        await SendRegenerateAsync(conv);

        // The conversation is saved after regeneration. A failed save is only logged, and the list
        // refresh still runs.
        try { _storage.Save(conv); }
        catch (Exception ex) { LogService.Debug($"대화 저장 실패: {ex.Message}"); }
        RefreshConversationList();
    }

    private void StopAiIconPulse()
    {
        // The method does nothing on repeat calls. Removing the animation returns opacity to its
        // base value, so it is then pinned at 1.
        if (_aiIconPulseStopped || _activeAiIcon == null) return;
        _activeAiIcon.BeginAnimation(UIElement.OpacityProperty, null);
        _activeAiIcon.Opacity = 1;
        _activeAiIcon = null;
        _aiIconPulseStopped = true;
    }

    private void CursorTimer_Tick(object? sender, EventArgs e)
    {
        // The cursor glyph toggles on every tick. Text is redrawn only after typing has shown
        // something, and the slice is clamped so a length past the content cannot throw.
        _cursorVisible = !_cursorVisible;
        if (_activeStreamText != null && _displayedLength > 0)
        {
            var visible = _cachedStreamContent.Length > 0
                ? _cachedStreamContent[..Math.Min(_displayedLength, _cachedStreamContent.Length)]
                : "";
            _activeStreamText.Text = visible + (_cursorVisible ? "▌" : " ");
        }
    }

    private void ElapsedTimer_Tick(object? sender, EventArgs e)
    {
        // Whole seconds since the UTC start time are shown. Either label may be absent.
        var elapsed = DateTime.UtcNow - _streamStartTime;
        var secs = (int)elapsed.TotalSeconds;
        if (_elapsedLabel != null)
            _elapsedLabel.Text = $"{secs}s";
        if (StatusElapsed != null)
            StatusElapsed.Text = $"{secs}초";
    }


    public void SendInitialMessage(string message)
    {
        // A fresh conversation is started, then the message is placed in the input box so
        // `SendMessageAsync` sends it as if typed. The send is not awaited.
        StartNewConversation();
        InputBox.Text = message;
        _ = SendMessageAsync();
    }

    // ─── Conversation management ─────────────────────────────────────

    private void StartNewConversation()
    {
        lock (_convLock)
        {
            // Only a non-empty outgoing conversation is saved, and a failed save is silently
            // ignored.
            if (_currentConversation != null && _currentConversation.Messages.Count > 0)
            {
                try { _storage.Save(_currentConversation); }
                catch { }
            }

            // The new conversation is tagged with the active tab. The work folder is attached only
            // outside the Chat tab.
            _currentConversation = new ChatConversation { Tab = _activeTab };

            var newFolder = Llm.WorkFolder;
            if (!string.IsNullOrEmpty(newFolder) && _activeTab != "Chat")
                _currentConversation.WorkFolder = newFolder;
        }

        // With a null id, `SaveLastConversations` skips this tab.
        _tabConversationId[_activeTab] = null;
        MessagePanel.Children.Clear();
        EmptyState.Visibility = Visibility.Visible;
        _attachedFiles.Clear();
        RefreshAttachedFilesUI();
        UpdateChatTitle();
        RefreshConversationList();
        UpdateFolderBar();
        // The bottom bar is rebuilt only for the Cowork tab.
        if (_activeTab == "Cowork")
            BuildBottomBar();

    }


    private void SaveLastConversations()
    {
        // Tabs without an id are left out of the saved map. A failed settings save is silently
        // ignored.
        var map = new Dictionary<string, string>();
        foreach (var kv in _tabConversationId)
            if (!string.IsNullOrEmpty(kv.Value)) map[kv.Key] = kv.Value;
        Llm.LastConversationIds = map;
        try { _settings.Save(); } catch { }
    }


    private async void InputBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+V: 이미지 붙여넣기 감지
        if (e.Key == Key.V && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            // If the clipboard image was taken or rejected, the normal text paste is suppressed.
            // Otherwise Ctrl+V pastes as usual.
            if (TryPasteClipboardImage())
            {
                e.Handled = true;
                return;
            }
        }

        if (e.Key == Key.Enter)
        {
            // Shift+Enter = 줄바꿈
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) return;

            // 슬래시 팝업이 열려 있으면 선택된 항목 실행
            if (SlashPopup.IsOpen && _slashSelectedIndex >= 0)
            {
                // With the slash popup open and an item selected, Enter runs that item instead of
                // sending.
                e.Handled = true;
                ExecuteSlashSelectedItem();
                return;
            }

            // /help 즉시 처리
            if (InputBox.Text.Trim().Equals("/help", StringComparison.OrdinalIgnoreCase))
            {
                e.Handled = true;
                InputBox.Text = "";
                SlashPopup.IsOpen = false;
                ShowSlashHelpWindow();
                return;
            }

            // Enter is marked handled before sending, so no newline reaches the text box.
            e.Handled = true;
            await SendMessageAsync();
        }
    }

    /// <summary>클립보드에서 이미지를 가져와 첨부합니다.</summary>
    private bool TryPasteClipboardImage()
    {
        // The method returns true when an image was attached or refused for size, which tells the
        // caller to suppress the normal paste. False lets the default paste run.
        if (!Llm.EnableImageInput) return false;
        if (!Clipboard.ContainsImage()) return false;

        try
        {
            var bitmap = Clipboard.GetImage();
            if (bitmap == null) return false;

            // The clipboard bitmap is re-encoded as PNG, so the size check and the MIME type both
            // match the bytes actually sent.
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var ms = new MemoryStream();
            encoder.Save(ms);
            var bytes = ms.ToArray();

            var maxKb = Llm.MaxImageSizeKb;
            // A zero or negative setting falls back to 5120 KB, which gives a limit of 5,242,880
            // bytes.
            if (maxKb <= 0) maxKb = 5120;
            if (bytes.Length > maxKb * 1024)
            {
                CustomMessageBox.Show(
                    $"이미지가 너무 큽니다 ({bytes.Length / 1024}KB, 최대 {maxKb}KB).",
                    "이미지 크기 초과", MessageBoxButton.OK, MessageBoxImage.Warning);
                return true; // 이미지는 클립보드에 있지만 크기 초과
            }

            // The file name carries the local time to the second, so two pastes in the same second
            // get the same name.
            var base64 = Convert.ToBase64String(bytes);
            var attachment = new ImageAttachment
            {
                Base64 = base64,
                MimeType = "image/png",
                FileName = $"clipboard_{DateTime.Now:HHmmss}.png",
            };

            // The attachment joins the pending images and gets a preview built from the original
            // bitmap.
            _pendingImages.Add(attachment);
            AddImagePreview(attachment, bitmap);
            return true;
        }
        catch (Exception ex)
        {
            // On any failure the error is logged and false is returned, so the normal paste
            // proceeds.
            LogService.Debug($"클립보드 이미지 붙여넣기 실패: {ex.Message}");
            return false;
        }
    }
}
