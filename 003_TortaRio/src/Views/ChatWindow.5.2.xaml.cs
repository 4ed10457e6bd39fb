using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Markup;
using Microsoft.Win32;
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.SDK;
using TortaRio.Themes;

using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfCursors = System.Windows.Input.Cursors;
using WpfMessageBox = System.Windows.MessageBox;
using WpfCheckBox = System.Windows.Controls.CheckBox;

namespace TortaRio.Views;

public partial class ChatWindow : Window
{
    private System.Windows.Controls.Button CreateActionButton(string symbol, string tooltip, System.Windows.Media.Brush foreground, Action onClick)
    {
        var hoverBrush = TryFindResource("PrimaryText") as System.Windows.Media.Brush ?? WpfBrushes.White;
        var icon = new TextBlock
        {
            Text = symbol,
            FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            FontSize = 12,
            Foreground = foreground,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        var btn = new System.Windows.Controls.Button
        {
            Content = icon,
            Background = WpfBrushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = WpfCursors.Hand,
            Padding = new Thickness(6, 4, 6, 4),
            Margin = new Thickness(0, 0, 4, 0),
            ToolTip = tooltip,
        };
        btn.MouseEnter += (_, _) => icon.Foreground = hoverBrush;
        btn.MouseLeave += (_, _) => icon.Foreground = foreground;
        btn.Click += (_, _) => onClick();
        ApplyHoverScaleAnimation(btn, 1.15);
        return btn;
    }

    private System.Windows.Controls.Button CreateFeedbackButton(string outline, string filled, string tooltip,
        System.Windows.Media.Brush normalColor, System.Windows.Media.Brush activeColor, ChatMessage? message = null, string feedbackType = "",
        Action? resetSibling = null, Action<Action>? registerReset = null)
    {
        var hoverBrush = TryFindResource("PrimaryText") as System.Windows.Media.Brush ?? WpfBrushes.White;
        bool isActive = message?.Feedback == feedbackType;
        var icon = new TextBlock
        {
            Text = isActive ? filled : outline,
            FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            FontSize = 12,
            Foreground = isActive ? activeColor : normalColor,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
            RenderTransform = new ScaleTransform(1, 1),
        };

        var btn = new System.Windows.Controls.Button
        {
            Content = icon,
            Background = WpfBrushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = WpfCursors.Hand,
            Padding = new Thickness(6, 4, 6, 4),
            Margin = new Thickness(0, 0, 4, 0),
            ToolTip = tooltip,
        };

        registerReset?.Invoke(() =>
        {
            isActive = false;
            icon.Text = outline;
            icon.Foreground = normalColor;
        });

        btn.MouseEnter += (_, _) => { if (!isActive) icon.Foreground = hoverBrush; };
        btn.MouseLeave += (_, _) => { if (!isActive) icon.Foreground = normalColor; };

        btn.Click += (_, _) =>
        {
            isActive = !isActive;
            icon.Text = isActive ? filled : outline;
            icon.Foreground = isActive ? activeColor : normalColor;
            if (isActive) resetSibling?.Invoke();

            if (message != null)
            {
                message.Feedback = isActive ? feedbackType : null;
                // 저장
                try
                {
                    ChatConversation? conv;
                    lock (_convLock) { conv = _currentConversation; }
                    if (conv != null) _storage.Save(conv);
                }
                catch { }
            }

            var scaleTransform = icon.RenderTransform as ScaleTransform;
            var unpopAnim = new DoubleAnimation(1.3, 1.0, TimeSpan.FromMilliseconds(250));
            unpopAnim.EasingFunction = new ElasticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut, Oscillations = 1, Springiness = 5 };
            
            scaleTransform?.BeginAnimation(ScaleTransform.ScaleXProperty, unpopAnim);
            scaleTransform?.BeginAnimation(ScaleTransform.ScaleYProperty, unpopAnim);
        };

        return btn;
    }

    private void AddLinkedFeedbackButtons(StackPanel actionBar, System.Windows.Media.Brush btnColor, ChatMessage message)
    {
        Action? resetLikeAction = null;
        Action? resetDislikeAction = null;

        var likeArgs = new { outline = "\uE8E1", filled = "\uEB51", type = "like", accent = WpfColor.FromRgb(56, 161, 105) };
        var dislikeArgs = new { outline = "\uE8E0", filled = "\uEB50", type = "dislike", accent = WpfColor.FromRgb(229, 62, 62) };
        
        var likeBtn = CreateFeedbackButton(likeArgs.outline, likeArgs.filled, "좋아요", btnColor, new System.Windows.Media.SolidColorBrush(likeArgs.accent),
            message, "like", () => resetDislikeAction?.Invoke(), reg => resetLikeAction = reg);
            
        var dislikeBtn = CreateFeedbackButton(dislikeArgs.outline, dislikeArgs.filled, "싫어요", btnColor, new System.Windows.Media.SolidColorBrush(dislikeArgs.accent),
            message, "dislike", () => resetLikeAction?.Invoke(), reg => resetDislikeAction = reg);

        actionBar.Children.Add(likeBtn);
        actionBar.Children.Add(dislikeBtn);
    }

    //  메시지 진입 애니메이션 (P2) 
    // 평가[Shneiderman]: "첫인상이 사용성" — 말풍선 등장 시 fade-in+slide-up으로
    // 메시지가 갑자기 나타나지 않고 자연스럽게 흘러들어오도록.
    private static void ApplyMessageEntryAnimation(FrameworkElement element)
    {
        element.Opacity = 0;
        element.RenderTransform = new TranslateTransform(0, 16);

        element.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(350))
            { EasingFunction = new CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });

        ((TranslateTransform)element.RenderTransform).BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(16, 0, TimeSpan.FromMilliseconds(400))
            { EasingFunction = new CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
    }

    //  인라인 메시지 편집/재전송 
    private void EnterEditMode(StackPanel wrapper, string originalText)
    {
        if (_isStreaming || _isEditing) return;
        _isEditing = true;

        int idx = MessagePanel.Children.IndexOf(wrapper);
        if (idx < 0) { _isEditing = false; return; }

        // 기존 버블을 편집 모드로 교체
        var editPanel = new StackPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            MaxWidth = 540,
            Margin = wrapper.Margin,
        };

        // 편집 텍스트박스
        var editBox = new System.Windows.Controls.TextBox
        {
            Text = originalText,
            FontSize = 13.5,
            Foreground = TryFindResource("PrimaryText") as System.Windows.Media.Brush ?? WpfBrushes.White,
            Background = TryFindResource("ItemBackground") as System.Windows.Media.Brush ?? WpfBrushes.DarkGray,
            CaretBrush = TryFindResource("AccentColor") as System.Windows.Media.Brush ?? WpfBrushes.Blue,
            BorderBrush = TryFindResource("AccentColor") as System.Windows.Media.Brush ?? WpfBrushes.Blue,
            BorderThickness = new Thickness(1.5),
            Padding = new Thickness(14, 10, 14, 10),
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = false,
            MaxHeight = 200,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        var editBorder = new Border
        {
            CornerRadius = new CornerRadius(14),
            Child = editBox,
            ClipToBounds = true,
        };
        editPanel.Children.Add(editBorder);

        // 편집 버튼들 (취소 / 전송)
        var editActions = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 6, 0, 0),
        };
        var accentBrush = TryFindResource("AccentColor") as System.Windows.Media.Brush
            ?? WpfBrushes.Blue;
        var subtleBrush = TryFindResource("SecondaryText") as System.Windows.Media.Brush
            ?? WpfBrushes.Gray;

        var cancelBtn = new System.Windows.Controls.Button
        {
            Content = new TextBlock { Text = "취소", FontSize = 12, Foreground = subtleBrush },
            Background = WpfBrushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = WpfCursors.Hand,
            Padding = new Thickness(12, 5, 12, 5),
            Margin = new Thickness(0, 0, 6, 0),
        };
        cancelBtn.Click += (_, _) =>
        {
            _isEditing = false;
            if (idx >= 0 && idx < MessagePanel.Children.Count)
                MessagePanel.Children[idx] = wrapper;
        };
        editActions.Children.Add(cancelBtn);

        var sendBtn = new System.Windows.Controls.Button
        {
            Cursor = WpfCursors.Hand,
            Padding = new Thickness(0),
        };
        sendBtn.Template = (System.Windows.Controls.ControlTemplate)XamlReader.Parse(
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'>" +
            "<Border Background='" + ((accentBrush as System.Windows.Media.SolidColorBrush)?.Color.ToString() ?? "#4B5EFC") + "' " +
            "CornerRadius='8' Padding='12,5,12,5'>" +
            "<TextBlock Text='전송' FontSize='12' Foreground='White' HorizontalAlignment='Center'/></Border></ControlTemplate>");
        sendBtn.Click += (_, _) =>
        {
            string newText = editBox.Text.Trim();
            if (!string.IsNullOrEmpty(newText))
                _ = SubmitEditAsync(idx, newText);
        };
        editActions.Children.Add(sendBtn);

        editPanel.Children.Add(editActions);

        // Replace in-place
        MessagePanel.Children[idx] = editPanel;

        // Keyboard handlers
        editBox.KeyDown += (_, ke) =>
        {
            if (ke.Key == System.Windows.Input.Key.Enter && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None)
            {
                ke.Handled = true;
                string newText = editBox.Text.Trim();
                if (!string.IsNullOrEmpty(newText))
                    _ = SubmitEditAsync(idx, newText);
            }
            else if (ke.Key == System.Windows.Input.Key.Escape)
            {
                ke.Handled = true;
                _isEditing = false;
                // 이미 교체된 editPanel을 원본 wrapper로 복원
                if (idx >= 0 && idx < MessagePanel.Children.Count)
                    MessagePanel.Children[idx] = wrapper;
            }
        };
        editBox.Focus();
        editBox.SelectAll();
    }

    private async Task SubmitEditAsync(int bubbleIndex, string newText)
    {
        _isEditing = false;
        if (_isStreaming) return;

        // Compute index under lock, then remove from conversation
        ChatConversation? conv;
        lock (_convLock) { conv = _currentConversation; }
        if (conv == null) return;

        int convIdx;
        lock (_convLock)
        {
            convIdx = -1;
            int visibleIdx = 0;
            for (int i = 0; i < conv.Messages.Count; i++)
            {
                if (conv.Messages[i].Role == "system") continue;
                if (visibleIdx == bubbleIndex) { convIdx = i; break; }
                visibleIdx++;
            }
            if (convIdx < 0) return;

            // 원본 메시지 텍스트를 교체하고 이후 메시지는 제거
            conv.Messages[convIdx].Content = newText;
            while (conv.Messages.Count > convIdx + 1)
                conv.Messages.RemoveAt(conv.Messages.Count - 1);
        }

        // Remove all UI bubbles from bubbleIndex onward
        while (MessagePanel.Children.Count > bubbleIndex + 1)
            MessagePanel.Children.RemoveAt(MessagePanel.Children.Count - 1);
        // Remove the edit panel itself
        MessagePanel.Children.RemoveAt(bubbleIndex);

        // 편집한 메시지로 새 응답 요청 (중복 AddMessage 없이 직접 삽입)
        AddMessageBubble("user", newText, false);

        // 재전송
        await SendRegenerateAsync(conv);

        try { _storage.Save(conv); } catch (Exception ex) { TortaRio.Services.LogService.Debug("대화 저장 실패: " + ex.Message); }
        RefreshConversationList();
    }

    private void StopAiIconPulse()
    {
        if (_aiIconPulseStopped || _activeAiIcon == null) return;
        _activeAiIcon.BeginAnimation(UIElement.OpacityProperty, null);
        _activeAiIcon.Opacity = 1.0;
        _activeAiIcon = null;
        _aiIconPulseStopped = true;
    }

    private void CursorTimer_Tick(object? sender, EventArgs e)
    {
        _cursorVisible = !_cursorVisible;
        if (_activeStreamText != null && _displayedLength > 0)
        {
            var visible = _cachedStreamContent.Length > 0
                ? _cachedStreamContent.Substring(0, Math.Min(_displayedLength, _cachedStreamContent.Length))
                : "";
            _activeStreamText.Text = visible + (_cursorVisible ? "▌" : " ");
        }
    }

    private void ElapsedTimer_Tick(object? sender, EventArgs e)
    {
        var elapsed = (int)(DateTime.UtcNow - _streamStartTime).TotalSeconds;
        if (_elapsedLabel != null) _elapsedLabel.Text = $"{elapsed}s";
        if (StatusElapsed != null) StatusElapsed.Text = $"{elapsed}초";
    }

    private void TypingTimer_Tick(object? sender, EventArgs e)
    {
        if (_activeStreamText == null || string.IsNullOrEmpty(_cachedStreamContent)) return;
        var total = _cachedStreamContent.Length;
        if (_displayedLength >= total) return;

        var remaining = total - _displayedLength;
        int charsPerTick;
        if (remaining > 200)
            charsPerTick = Math.Min(remaining / 5, 40);   // burst: catch up fast
        else if (remaining > 50)
            charsPerTick = Math.Min(remaining / 4, 15);
        else
            charsPerTick = Math.Min(3, remaining);

        _displayedLength += charsPerTick;
        var visible = _cachedStreamContent.Substring(0, _displayedLength);
        _activeStreamText.Text = visible + (_cursorVisible ? "▌" : " ");
        if (!_userScrolled) MessageScroll.ScrollToVerticalOffset(MessageScroll.ScrollableHeight);
    }

    //  외부 메시지 전송
    /// <summary>
    /// Starts a new conversation and submits the supplied message to the model.
    /// </summary>
    public void SendInitialMessage(string message)
    {
        StartNewConversation();
        InputBox.Text = message;
        _ = SendMessageAsync();
    }

    //  대화 관리 
    private void StartNewConversation()
    {
        lock (_convLock)
        {
            if (_currentConversation != null && _currentConversation.Messages.Count > 0)
            {
                try { _storage.Save(_currentConversation); } catch { }
            }
            _currentConversation = new ChatConversation { Tab = _activeTab };
            // 작업 폴더 기본 자동 연결 (Chat 탭 제외)
            var wf = _settings.Settings.Llm.WorkFolder;
            if (!string.IsNullOrEmpty(wf) && _activeTab != "Chat")
            {
                _currentConversation.WorkFolder = wf;
            }
        }
        _tabConversationId[_activeTab] = null;

        MessagePanel.Children.Clear();
        EmptyState.Visibility = Visibility.Visible;
        _attachedFiles.Clear();
        RefreshAttachedFilesUI();
        UpdateChatTitle();
        RefreshConversationList();
        UpdateFolderBar();

        // 코워크 모드: 새 대화에서도 하단바 표시
        if (_activeTab == "Cowork") BuildBottomBar();
    }

    private void RestoreLastConversations()
    {
        var saved = _settings.Settings.Llm.LastConversationIds;
        if (saved == null || saved.Count == 0) return;

        foreach (var kv in saved)
        {
            if (_tabConversationId.ContainsKey(kv.Key) && !string.IsNullOrEmpty(kv.Value))
                _tabConversationId[kv.Key] = kv.Value;
        }

        var convId = _tabConversationId.GetValueOrDefault(_activeTab);
        if (!string.IsNullOrEmpty(convId))
        {
            var conv = _storage.Load(convId);
            if (conv != null)
            {
                if (string.IsNullOrEmpty(conv.Tab)) conv.Tab = _activeTab;
                lock (_convLock) { _currentConversation = conv; }
                MessagePanel.Children.Clear();
                foreach (var msg in conv.Messages)
                    AddMessageBubble(msg.Role, msg.Content, false, msg);
                EmptyState.Visibility = conv.Messages.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
                UpdateChatTitle();
                UpdateFolderBar();
                LoadConversationSettings();
            }
        }
    }

    private void SaveLastConversations()
    {
        var dict = new Dictionary<string, string>();
        foreach (var kv in _tabConversationId)
            if (!string.IsNullOrEmpty(kv.Value)) dict[kv.Key] = kv.Value;
        _settings.Settings.Llm.LastConversationIds = dict;
        try { _settings.Save(); } catch { }
    }

    //  이벤트 핸들러 
    private async void BtnSend_Click(object sender, RoutedEventArgs e)
    {
        await SendMessageAsync();
    }

    private async void InputBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Ctrl+V: 클립보드에 이미지가 있으면 첨부 영역에 미리보기 추가
        if (e.Key == Key.V && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            if (TryPasteClipboardImage())
            {
                e.Handled = true;
                return;
            }
            // 텍스트 붙여넣기는 기본 동작에 맡김
        }
        // Enter = 전송, Shift+Enter = 줄바꿈
        if (e.Key == Key.Enter && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            if (SlashPopup.IsOpen && _slashSelectedIndex >= 0)
            {
                e.Handled = true;
                ExecuteSlashSelectedItem();
            }
            else if (InputBox.Text.Trim().Equals("/help", StringComparison.OrdinalIgnoreCase))
            {
                e.Handled = true;
                InputBox.Text = "";
                SlashPopup.IsOpen = false;
                ShowSlashHelpWindow();
            }
            else
            {
                e.Handled = true;
                await SendMessageAsync();
            }
        }
    }

    //  클립보드 이미지 붙여넣기 (F9) 
    /// <summary>클립보드에 이미지가 있으면 첨부 영역에 미리보기를 추가합니다.</summary>
    private bool TryPasteClipboardImage()
    {
        if (!_settings.Settings.Llm.EnableImageInput) return false;
        if (!System.Windows.Clipboard.ContainsImage()) return false;

        try
        {
            var bitmapSource = System.Windows.Clipboard.GetImage();
            if (bitmapSource == null) return false;

            // PNG 인코딩 → Base64
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmapSource));
            using var ms = new System.IO.MemoryStream();
            encoder.Save(ms);
            var bytes = ms.ToArray();

            // 크기 제한 검사
            var maxKb = _settings.Settings.Llm.MaxImageSizeKb;
            if (maxKb <= 0) maxKb = 5120;
            if (bytes.Length > maxKb * 1024)
            {
                CustomMessageBox.Show($"이미지가 너무 큽니다 ({bytes.Length / 1024}KB, 최대 {maxKb}KB).",
                    "이미지 크기 초과", MessageBoxButton.OK, MessageBoxImage.Warning);
                return true; // 이벤트는 소비
            }

            var base64 = Convert.ToBase64String(bytes);
            var image = new ImageAttachment
            {
                Base64 = base64,
                MimeType = "image/png",
                FileName = $"clipboard_{DateTime.Now:HHmmss}.png",
            };
            _pendingImages.Add(image);
            AddImagePreview(image, bitmapSource);
            return true;
        }
        catch (Exception ex)
        {
            TortaRio.Services.LogService.Debug("클립보드 이미지 붙여넣기 실패: " + ex.Message);
            return false;
        }
    }
}
