/*
 * Builds the like and dislike toggle buttons under a chat message, storing the choice on the
 * message and saving the current conversation after each click. It also reveals streamed reply
 * text a few characters per timer tick, restores each tab's last conversation from settings, and
 * forwards the send button to the send routine. The paired buttons share reset closures, so
 * turning one on turns the other off. The typing tick advances the shared `_displayedLength`
 * counter over `_cachedStreamContent`.
 */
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


    /// <summary>
    /// Each button keeps its on/off state in a captured local `isActive`. The hover handlers, the
    /// click handler and the reset closure passed out through `registerReset` all read and change
    /// that same local.
    /// </summary>
    private System.Windows.Controls.Button CreateFeedbackButton(string outline, string filled, string tooltip,
        System.Windows.Media.Brush normalColor, System.Windows.Media.Brush activeColor, ChatMessage? message = null, string feedbackType = "",
        Action? resetSibling = null, Action<Action>? registerReset = null)
    {
        var hoverBrush = TryFindResource("PrimaryText") as System.Windows.Media.Brush ?? WpfBrushes.White;
        // With no message, `message?.Feedback` is null and never equals the type, so the button
        // starts in its outline state.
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

        // The closure handed out here only clears the visuals and the captured state. It leaves
        // `message.Feedback` alone and does not save.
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
            // The sibling is reset only when this button turns on. The line below then writes this
            // button's type, so the stored value ends up as the new choice.
            if (isActive) resetSibling?.Invoke();

            if (message != null)
            {
                message.Feedback = isActive ? feedbackType : null;
                // 저장
                try
                {
                    ChatConversation? conv;
                    // The conversation reference is read under `_convLock`, and the save runs
                    // outside the lock. Any exception from saving is discarded, so the animation
                    // below still runs.
                    lock (_convLock) { conv = _currentConversation; }
                    if (conv != null) _storage.Save(conv);
                }
                catch { }
            }

            var scaleTransform = icon.RenderTransform as ScaleTransform;
            // The same animation drives both axes, so the icon shrinks evenly from 1.3 back to 1.0
            // scale.
            var unpopAnim = new DoubleAnimation(1.3, 1.0, TimeSpan.FromMilliseconds(250));
            unpopAnim.EasingFunction = new ElasticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut, Oscillations = 1, Springiness = 5 };
            
            scaleTransform?.BeginAnimation(ScaleTransform.ScaleXProperty, unpopAnim);
            scaleTransform?.BeginAnimation(ScaleTransform.ScaleYProperty, unpopAnim);
        };

        return btn;
    }

    private void AddLinkedFeedbackButtons(StackPanel actionBar, System.Windows.Media.Brush btnColor, ChatMessage message)
    {
        // Both resets are still null when the first button is built. The sibling lambdas read
        // these variables only at click time, so the like button can reset the dislike button even
        // though that button is created later.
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


    private void TypingTimer_Tick(object? sender, EventArgs e)
    {
        if (_activeStreamText == null || string.IsNullOrEmpty(_cachedStreamContent)) return;
        var total = _cachedStreamContent.Length;
        if (_displayedLength >= total) return;

        // Step sizes by remaining length: 500 gives min(100, 40) = 40; 120 gives min(30, 15) = 15;
        // 60 also gives 15; 2 gives 2. A step never exceeds `remaining`, so the `Substring` call
        // below stays in range.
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
        // Auto-scroll follows the text only while the user has not scrolled away.
        if (!_userScrolled) MessageScroll.ScrollToVerticalOffset(MessageScroll.ScrollableHeight);
    }


    private void RestoreLastConversations()
    {
        var saved = _settings.Settings.Llm.LastConversationIds;
        if (saved == null || saved.Count == 0) return;

        // Only tabs already present in `_tabConversationId` are updated. Saved entries for unknown
        // tabs and empty ids are skipped.
        foreach (var kv in saved)
        {
            if (_tabConversationId.ContainsKey(kv.Key) && !string.IsNullOrEmpty(kv.Value))
                _tabConversationId[kv.Key] = kv.Value;
        }

        // Only the active tab's conversation is loaded and rendered. The other tabs just get their
        // ids restored.
        var convId = _tabConversationId.GetValueOrDefault(_activeTab);
        if (!string.IsNullOrEmpty(convId))
        {
            var conv = _storage.Load(convId);
            if (conv != null)
            {
                // A conversation saved without a tab is assigned to the active tab.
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


    //  이벤트 핸들러 
    private async void BtnSend_Click(object sender, RoutedEventArgs e)
    {
        // This is an async void event handler, so exceptions from sending are not returned to the
        // caller.
        await SendMessageAsync();
    }

}
