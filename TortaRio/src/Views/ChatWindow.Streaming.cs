/*
 * Shows AI replies in the chat window, from a feedback-driven retry through live streaming to the
 * final formatted bubble, and also handles conversation forking and the command palette. A retry
 * removes the last assistant reply, appends the user's feedback as a new user message, then hands
 * the conversation to SendRegenerateAsync. That method adds an empty assistant placeholder and
 * builds a plain-text streaming container. It then feeds chunks into _cachedStreamContent, and
 * after the stream ends it calls FinalizeStreamingContainer to swap in rendered markdown, action
 * buttons, timing and token counts, and suggestion chips. The streaming fields and the
 * _isStreaming flag are shared window state, reset in a finally block, and conversation messages
 * are only touched under _convLock.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TortaRio.Models;
using TortaRio.Services;

namespace TortaRio.Views;

public partial class ChatWindow
{
    // ─── 피드백 + 재시도 ──────────────────────────────────────────────

    /// <summary>AI 응답 후 수정 요청 피드백 입력창을 표시합니다.</summary>
    private void ShowRetryWithFeedbackInput()
    {
        // SendRegenerateAsync sets _isStreaming before its first await, so no feedback box can
        // open while a reply is in flight. RetryWithFeedbackAsync repeats this check because a box
        // opened earlier can stay on screen until a later stream starts.
        if (_isStreaming) return;

        // Theme brushes are read once, so the box keeps the theme that was active when it was
        // shown.
        var accent = ThemeResourceHelper.Accent(this);
        var bg = ThemeResourceHelper.ItemBg(this);
        var primaryText = ThemeResourceHelper.Primary(this);
        var secondaryText = ThemeResourceHelper.Secondary(this);
        var border = ThemeResourceHelper.Border(this);

        var container = new Border
        {
            Margin = new Thickness(40, 4, 40, 8),
            Padding = new Thickness(14, 10, 14, 10),
            CornerRadius = new CornerRadius(12),
            Background = bg,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
        };

        var panel = new System.Windows.Controls.StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = "어떻게 수정하면 좋을지 알려주세요:",
            FontSize = 12,
            Foreground = secondaryText,
            Margin = new Thickness(0, 0, 0, 6),
        });

        // AcceptsReturn makes Enter insert a newline, so the only way to submit is the retry
        // button.
        var textBox = new TextBox
        {
            MinHeight = 38,
            MaxHeight = 80,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            Background = ThemeResourceHelper.Background(this),
            Foreground = primaryText,
            CaretBrush = primaryText,
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 6, 10, 6),
        };
        panel.Children.Add(textBox);

        var btnRow = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0),
        };

        var retryBtn = new Border
        {
            Background = accent,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 6, 14, 6),
            Cursor = System.Windows.Input.Cursors.Hand,
            Margin = new Thickness(6, 0, 0, 0),
        };
        retryBtn.Child = new TextBlock
        {
            Text = "재시도",
            FontSize = 12,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = System.Windows.Media.Brushes.White,
        };
        retryBtn.MouseEnter += (s, _) => ((Border)s).Opacity = 0.85;
        retryBtn.MouseLeave += (s, _) => ((Border)s).Opacity = 1.0;
        // Whitespace-only feedback leaves the box open. Otherwise the box is removed before the
        // retry starts, so that RetryWithFeedbackAsync's removal of the last panel child hits the
        // element before it, normally the reply, and not this box.
        retryBtn.MouseLeftButtonUp += (_, _) =>
        {
            var feedback = textBox.Text.Trim();
            if (string.IsNullOrEmpty(feedback)) return;
            MessagePanel.Children.Remove(container);
            // The returned task is discarded, so the handler returns before regeneration finishes.
            _ = RetryWithFeedbackAsync(feedback);
        };

        var cancelBtn = new Border
        {
            Background = System.Windows.Media.Brushes.Transparent,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 6, 12, 6),
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        cancelBtn.Child = new TextBlock
        {
            Text = "취소",
            FontSize = 12,
            Foreground = secondaryText,
        };
        cancelBtn.MouseLeftButtonUp += (_, _) =>
            MessagePanel.Children.Remove(container);

        // Cancel is added first so that, in the right-aligned row, it sits to the left of the
        // retry button.
        btnRow.Children.Add(cancelBtn);
        btnRow.Children.Add(retryBtn);
        panel.Children.Add(btnRow);

        container.Child = panel;
        // The animation is attached before the box enters the panel, so it starts from its initial
        // state on first render.
        ApplyMessageEntryAnimation(container);
        MessagePanel.Children.Add(container);
        ForceScrollToEnd();
        // Focus moves into the text box so the user can type at once.
        textBox.Focus();
    }

    /// <summary>마지막 AI 응답을 삭제하고 사용자 피드백을 포함하여 재생성합니다.</summary>
    private async Task RetryWithFeedbackAsync(string feedback)
    {
        if (_isStreaming) return;

        ChatConversation? conv;
        // The conversation is snapshotted under the lock, and every later step uses this reference
        // even if _currentConversation changes during the await.
        lock (_convLock) conv = _currentConversation;
        if (conv == null) return;

        // 마지막 AI 응답을 대화 이력에서 삭제
        lock (_convLock)
        {
            // Only an assistant entry is removed from history; if the last entry is anything else,
            // it stays and the feedback follows it. The UI step below then drops the last panel
            // child regardless of its role.
            if (conv.Messages.Count > 0 && conv.Messages[^1].Role == "assistant")
                conv.Messages.RemoveAt(conv.Messages.Count - 1);
        }

        // UI에서도 마지막 메시지 제거
        if (MessagePanel.Children.Count > 0)
            MessagePanel.Children.RemoveAt(MessagePanel.Children.Count - 1);

        // 사용자 피드백 메시지 추가
        var feedbackMsg = new ChatMessage
        {
            Role = "user",
            Content = $"[이전 응답에 대한 수정 요청] {feedback}\n\n위 피드백을 반영하여 다시 작성해주세요.",
        };
        // The model receives the longer instruction text, while the bubble only shows the short
        // "[수정 요청]" label, so history and display differ.
        lock (_convLock) conv.Messages.Add(feedbackMsg);
        AddMessageBubble("user", $"[수정 요청] {feedback}");

        // Precondition for SendRegenerateAsync: the last history entry must be the turn the model
        // should answer.
        await SendRegenerateAsync(conv);
    }

    /// <summary>대화 이력에 이미 user 메시지가 있는 상태에서 AI 응답만 생성합니다.</summary>
    private async Task SendRegenerateAsync(ChatConversation conv)
    {
        // Set synchronously before any await so that both retry entry points reject a second
        // request; only the finally block clears it.
        _isStreaming = true;
        BtnSend.IsEnabled = false;
        BtnSend.Visibility = Visibility.Collapsed;
        BtnStop.Visibility = Visibility.Visible;
        // Each generation gets its own token source, which StopGeneration cancels and the finally
        // block disposes and nulls.
        _streamCts = new CancellationTokenSource();

        // The placeholder reserves the reply slot in history; its Content is filled only after
        // streaming ends, or with the cancel or error text.
        var assistantMsg = new ChatMessage { Role = "assistant", Content = "" };
        lock (_convLock) conv.Messages.Add(assistantMsg);

        var streamContainer = CreateStreamingContainer(out var streamText);
        MessagePanel.Children.Add(streamContainer);
        ForceScrollToEnd();

        // These resets must precede the timers: _displayedLength 0 restarts the reveal from the
        // first character, and _streamStartTime is what FinalizeStreamingContainer later subtracts
        // for the elapsed label.
        var sb = new StringBuilder();
        _activeStreamText = streamText;
        _cachedStreamContent = "";
        _displayedLength = 0;
        _cursorVisible = true;
        _aiIconPulseStopped = false;
        _cursorTimer.Start();
        _typingTimer.Start();
        _streamStartTime = DateTime.UtcNow;
        _elapsedTimer.Start();
        SetStatus("에이전트 작업 중...", true);

        try
        {
            // SkipLast(1) leaves out the empty placeholder added above. Copying under the lock
            // means the stream works on a snapshot, not the live list.
            List<ChatMessage> sendMessages;
            lock (_convLock)
                sendMessages = conv.Messages.SkipLast(1).ToList();

            // The system command goes only into the sent copy, so it is never stored in
            // conv.Messages and is added again on every send.
            if (!string.IsNullOrEmpty(conv.SystemCommand))
                sendMessages.Insert(0, new ChatMessage { Role = "system", Content = conv.SystemCommand });

            // Each chunk grows the buffer, and the whole text is republished to
            // _cachedStreamContent, which the typing reveal reads.
            await foreach (var chunk in _llm.StreamAsync(sendMessages, _streamCts.Token))
            {
                sb.Append(chunk);
                // The first chunk stops the icon pulse; later calls repeat it for every chunk.
                StopAiIconPulse();
                _cachedStreamContent = sb.ToString();
                // Yields to the dispatcher at Background priority so that pending layout,
                // rendering and timer ticks can run between chunks.
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);
            }

            _cachedStreamContent = sb.ToString();
            assistantMsg.Content = _cachedStreamContent;

            // 페이드 아웃 전 잔여 타이핑 내용 모두 표시 (최대 600ms 대기)
            var drainStart = DateTime.UtcNow;
            // Gives the typed-out text up to 600 ms to catch up before the bubble is replaced. For
            // example, if 300 of 500 characters are shown and the reveal lags, the loop exits at
            // 600 ms and the final render shows all 500 anyway.
            while (_displayedLength < _cachedStreamContent.Length
                   && (DateTime.UtcNow - drainStart).TotalMilliseconds < 600)
            {
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);
            }
        }
        catch (OperationCanceledException)
        {
            // A cancel before any chunk stores "(취소됨)"; a later cancel keeps the partial text as
            // the reply.
            if (sb.Length == 0) sb.Append("(취소됨)");
            assistantMsg.Content = sb.ToString();
        }
        catch (Exception ex)
        {
            // An error discards any partial text; the error line becomes the reply content and is
            // still rendered by FinalizeStreamingContainer below.
            string errMsg = "⚠ 오류: " + ex.Message;
            sb.Clear(); sb.Append(errMsg);
            assistantMsg.Content = errMsg;

            AddRetryButton();
        }
        finally
        {
            // Runs on success, cancel and error alike, so the timers stop and the send and stop
            // buttons are always restored. The timers stop before _activeStreamText is nulled.
            _cursorTimer.Stop();
            _elapsedTimer.Stop();
            _typingTimer.Stop();
            HideStickyProgress();
            StopRainbowGlow();
            _activeStreamText = null;
            _elapsedLabel = null;
            _cachedStreamContent = "";
            _isStreaming = false;
            BtnSend.IsEnabled = true;
            BtnStop.Visibility = Visibility.Collapsed;
            BtnSend.Visibility = Visibility.Visible;
            _streamCts?.Dispose();
            _streamCts = null;
            SetStatusIdle();
        }

        // Both exception types are caught above, so finalizing, saving and list refresh run for
        // every outcome.
        FinalizeStreamingContainer(streamContainer, streamText, assistantMsg.Content, assistantMsg);
        AutoScrollIfNeeded();
        // A failed save is logged and shown as a toast; the reply stays on screen and in memory.
        try { _storage.Save(conv); }
        catch (Exception ex)
        {
            LogService.Debug($"대화 저장 실패: {ex.Message}");
            ShowToast($"대화 저장 실패: {ex.Message}", "\uE783", 2000);
        }
        // A conversation with no tab is recorded under the currently active tab.
        _tabConversationId[conv.Tab ?? _activeTab] = conv.Id;
        RefreshConversationList();
    }

    // ─── 헬퍼 ─────────────────────────────────────────────────────────

    /// <summary>메시지 버블의 최대 너비를 계산합니다.
    /// 내부 콘텐츠(테이블, 코드블록, 보고서 카드) 렌더링을 위해 여유 있는 너비 제공.</summary>
    private double GetMessageMaxWidth()
    {
        // An ActualWidth under 100, as before first layout, is treated as 700. That gives
        // (700-120)*0.9 = 522; a width of 400 gives 252, clamped up to 500, and 1500 gives 1242,
        // clamped down to 1200.
        double viewW = MessageScroll.ActualWidth;
        if (viewW < 100) viewW = 700;
        // 스크롤바·마진 제외 후 90% 사용, 500px 이상 보장 (표 헤더가 잘리지 않도록)
        double available = (viewW - 120) * 0.9;
        return System.Math.Clamp(available, 500, 1200);
    }

    /// <summary>
    /// As a side effect, assigns _activeAiIcon and _elapsedLabel, which the streaming code and its
    /// finally block later use and clear. It returns the plain TextBlock through streamText.
    /// </summary>
    private System.Windows.Controls.StackPanel CreateStreamingContainer(out System.Windows.Controls.TextBlock streamText)
    {
        double maxW = GetMessageMaxWidth();
        var container = new System.Windows.Controls.StackPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Width = maxW,
            MaxWidth = maxW,
            Margin = new Thickness(40, 8, 80, 8),
            Opacity = 0,
            RenderTransform = new System.Windows.Media.TranslateTransform(0, 10),
        };
        // The fade-in and 10 px upward slide start at creation, before the container is added to
        // the panel.
        container.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(280)));
        ((System.Windows.Media.TranslateTransform)container.RenderTransform)
            .BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
                new DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(300))
                { EasingFunction = new System.Windows.Media.Animation.QuadraticEase
                  { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });

        // 레이블 행
        var labelRow = new System.Windows.Controls.Grid
        {
            Margin = new Thickness(0, 0, 0, 4),
        };
        // Two Auto columns hold the icon and the agent name; the star column takes the remaining
        // width so the elapsed label can right-align.
        labelRow.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
        labelRow.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
        labelRow.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        _activeAiIcon = new TextBlock
        {
            Text = "\uE8BD",
            FontFamily = ThemeResourceHelper.SegoeMdl2,
            FontSize = 12,
            Foreground = ThemeResourceHelper.Accent(this),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        // Pulses forever until StopAiIconPulse is called when the first chunk arrives.
        _activeAiIcon.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(1.0, 0.35, TimeSpan.FromMilliseconds(700))
            { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
              EasingFunction = new System.Windows.Media.Animation.SineEase() });
        System.Windows.Controls.Grid.SetColumn(_activeAiIcon, 0);

        // Only the first element of the identity tuple is used, as the bubble's label text.
        var agentName = GetAgentIdentity().Item1;

        var label = new TextBlock
        {
            Text = agentName,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = ThemeResourceHelper.Accent(this),
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        System.Windows.Controls.Grid.SetColumn(label, 1);

        _elapsedLabel = new TextBlock
        {
            Text = "0s",
            FontSize = 10.5,
            Foreground = ThemeResourceHelper.Secondary(this),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Opacity = 0.5,
        };
        System.Windows.Controls.Grid.SetColumn(_elapsedLabel, 2);

        labelRow.Children.Add(_activeAiIcon);
        labelRow.Children.Add(label);
        labelRow.Children.Add(_elapsedLabel);

        // 스트리밍 중 단순 TextBlock 사용 (마크다운 파서 재실행 방지)
        streamText = new TextBlock
        {
            Text = "▌",
            FontSize = 13.5,
            Foreground = ThemeResourceHelper.Secondary(this),
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 22,
        };

        // The label row must stay first: FinalizeStreamingContainer removes only streamText and
        // appends the rendered content after this row.
        container.Children.Add(labelRow);
        container.Children.Add(streamText);
        return container;
    }

    private void FinalizeStreamingContainer(System.Windows.Controls.StackPanel container,
        System.Windows.Controls.TextBlock streamText, string finalContent, ChatMessage? message = null)
    {
        // Markdown is rendered once here on the full text, rather than on every chunk during
        // streaming.
        container.Children.Remove(streamText);

        var primaryText = ThemeResourceHelper.Primary(this);
        var secondaryText = ThemeResourceHelper.Secondary(this);
        var accent = ThemeResourceHelper.Accent(this);
        var hintText = ThemeResourceHelper.Hint(this);
        // Starts fully transparent and fades in over 180 ms, covering the swap from plain text to
        // rendered markdown.
        var content = MarkdownRenderer.Render(finalContent, primaryText, secondaryText, accent, hintText);
        content.Margin = new Thickness(0, 0, 0, 4);
        content.Opacity = 0;
        container.Children.Add(content);
        content.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));

        var fg = ThemeResourceHelper.Secondary(this);

        var actionRow = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new Thickness(0, 6, 0, 0),
        };
        actionRow.Children.Add(CreateActionButton("\uE8C8", "복사", fg, () =>
        {
            // A clipboard failure is swallowed, so the copy button then does nothing visible.
            try { Clipboard.SetText(finalContent); } catch (Exception) { }
        }));
        actionRow.Children.Add(CreateActionButton("\uE72C", "다시 생성", fg, () =>
            RegenerateLastAsync()));
        actionRow.Children.Add(CreateActionButton("\uE70F", "수정 후 재시도", fg, () =>
            ShowRetryWithFeedbackInput()));
        // Receives the reply's ChatMessage, which is null when a caller omits the optional
        // parameter.
        AddLinkedFeedbackButtons(actionRow, fg, message);
        container.Children.Add(actionRow);

        // 응답 시간 및 토큰 표시
        var elapsed = DateTime.UtcNow - _streamStartTime;
        // The elapsed time runs up to now, so it includes the drain wait and the markdown render.
        // For example, 12.34 s shows "12.3s" and 75.4 s shows "1m 15s".
        string elapsedText = elapsed.TotalSeconds < 60
            ? $"{elapsed.TotalSeconds:0.#}s"
            : $"{(int)elapsed.TotalMinutes}m {elapsed.Seconds}s";

        var usage = _llm.LastTokenUsage;

        // 에이전트 패널(Cowork/Code): 누적 토큰이 있으면 우선 사용
        bool isAgentPanel = _activeTab is "Cowork" or "Code";
        // On agent tabs, each positive cumulative counter wins on its own, so the prompt count can
        // be cumulative while the completion count comes from LastTokenUsage.
        int displayPrompt = isAgentPanel && _agentCumulativeInputTokens > 0
            ? _agentCumulativeInputTokens : usage?.PromptTokens ?? 0;
        int displayCompletion = isAgentPanel && _agentCumulativeOutputTokens > 0
            ? _agentCumulativeOutputTokens : usage?.CompletionTokens ?? 0;

        // 누적 토큰을 상태바에 표시 + 일간 토큰 기록
        if (displayPrompt > 0 || displayCompletion > 0)
        {
            // Tokens are recorded in daily statistics only when at least one count is positive.
            UpdateStatusTokens(displayPrompt, displayCompletion);
            UsageStatisticsService.RecordTokens(displayPrompt, displayCompletion);
        }

        string tokenText;
        // The usage branch below runs only when both display counts are zero, so it shows zero
        // parts next to usage.TotalTokens. With no usage at all, a "~"-prefixed estimate of the
        // reply text is shown.
        if (displayPrompt > 0 || displayCompletion > 0)
            tokenText = $"{FormatTokenCount(displayPrompt)} + {FormatTokenCount(displayCompletion)} = {FormatTokenCount(displayPrompt + displayCompletion)} tokens";
        else if (usage != null)
            tokenText = $"{FormatTokenCount(usage.PromptTokens)} + {FormatTokenCount(usage.CompletionTokens)} = {FormatTokenCount(usage.TotalTokens)} tokens";
        else
            tokenText = "~" + FormatTokenCount(EstimateTokenCount(finalContent)) + " tokens";

        var timingLabel = new TextBlock
        {
            Text = $"{elapsedText}  ·  {tokenText}",
            FontSize = 10.5,
            Foreground = ThemeResourceHelper.Secondary(this),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 6, 0, 0),
            Opacity = 0.6,
        };
        container.Children.Add(timingLabel);

        // 추천 후속 질문 칩 파싱
        var chips = ParseSuggestionChips(finalContent);
        if (chips.Count > 0)
        {
            var chipPanel = new WrapPanel
            {
                Margin = new Thickness(0, 8, 0, 4),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            };

            foreach (var (number, chipText) in chips)
            {
                var chip = new Border
                {
                    Background = ThemeResourceHelper.ItemBg(this),
                    BorderBrush = ThemeResourceHelper.Border(this),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(16),
                    Padding = new Thickness(14, 7, 14, 7),
                    Margin = new Thickness(0, 0, 8, 6),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    RenderTransform = new System.Windows.Media.ScaleTransform(1, 1),
                    Child = new TextBlock
                    {
                        Text = $"{number}. {chipText}",
                        FontSize = 12.5,
                        Foreground = ThemeResourceHelper.Primary(this),
                    },
                };

                var chipHover = ThemeResourceHelper.HoverBg(this);
                var chipNormal = ThemeResourceHelper.ItemBg(this);
                chip.MouseEnter += (s, _) =>
                {
                    if (s is Border b && b.RenderTransform is System.Windows.Media.ScaleTransform st)
                    {
                        st.ScaleX = 1.02; st.ScaleY = 1.02;
                        b.Background = chipHover;
                    }
                };
                chip.MouseLeave += (s, _) =>
                {
                    if (s is Border b && b.RenderTransform is System.Windows.Media.ScaleTransform st)
                    {
                        st.ScaleX = 1.0; st.ScaleY = 1.0;
                        b.Background = chipNormal;
                    }
                };
                // The sent text keeps the number prefix, for example "2. text".
                string capturedLabel = $"{number}. {chipText}";
                chip.MouseLeftButtonDown += (_, _) =>
                {
                    // Clicking a chip removes the whole chip panel before sending, so one
                    // suggestion set can be used only once.
                    if (chipPanel.Parent is System.Windows.Controls.Panel parent)
                        parent.Children.Remove(chipPanel);
                    InputBox.Text = capturedLabel;
                    _ = SendMessageAsync();
                };

                chipPanel.Children.Add(chip);
            }

            container.Children.Add(chipPanel);
        }
    }

    /// <summary>AI 응답 끝의 번호 매긴 후속 질문 칩(2~10개)을 파싱합니다.</summary>
    private static List<(string number, string text)> ParseSuggestionChips(string content)
    {
        // Keeps only the final run of adjacent numbered lines. A non-blank line that does not
        // match resets the run, while a trailing blank line does not. For example, "1. A", "2. B",
        // "" yields two chips, but "1. A", "", "2. B" keeps only B, and one item is below the
        // minimum of two.
        var chips = new List<(string, string)>();
        if (string.IsNullOrEmpty(content)) return chips;

        // 줄 끝 또는 연속된 번호 매긴 줄에서 "N. 텍스트" 패턴 찾기
        var lines = content.Split('\n');
        var chipLines = new List<(string num, string text)>();
        int startIdx = -1;

        for (int i = 0; i < lines.Length; i++)
        {
            // Trim also strips the '\r' left over when CRLF text is split on '\n'.
            var trimmed = lines[i].Trim();
            // Accepts "N." or "N)" followed by whitespace. The digits are not checked for
            // sequence, so "3." followed by "7." still counts.
            var match = System.Text.RegularExpressions.Regex.Match(trimmed, @"^(\d+)[.\)]\s+(.+)$");

            if (match.Success)
            {
                // A match extends the run only if it sits directly below the previous one; the gap
                // a blank line leaves sends it to the else branch, which restarts the run.
                if (startIdx < 0 || i == startIdx + chipLines.Count)
                {
                    if (startIdx < 0) { startIdx = i; chipLines.Clear(); }
                    chipLines.Add((match.Groups[1].Value, match.Groups[2].Value.TrimEnd()));
                }
                else
                {
                    // 비연속 블록 — 이전 내용 삭제 후 새로 시작
                    startIdx = i;
                    chipLines.Clear();
                    chipLines.Add((match.Groups[1].Value, match.Groups[2].Value.TrimEnd()));
                }
            }
            else if (!string.IsNullOrWhiteSpace(trimmed))
            {
                startIdx = -1;
                chipLines.Clear();
            }
        }

        // Runs of 1 or of more than 10 lines give no chips.
        if (chipLines.Count >= 2 && chipLines.Count <= 10)
            chips.AddRange(chipLines);

        return chips;
    }

    /// <summary>토큰 수를 읽기 좋은 형식으로 변환합니다.</summary>
    private static string FormatTokenCount(int count)
    {
        // The "0.#" format keeps one decimal: 1,500 becomes "1.5k", 1,000 becomes "1k", 2,345,678
        // becomes "2.3m", and values under 1,000 stay as digits.
        return count switch
        {
            >= 1_000_000 => $"{count / 1_000_000.0:0.#}m",
            >= 1_000 => $"{count / 1000.0:0.#}k",
            _ => count.ToString(),
        };
    }

    /// <summary>텍스트의 토큰 수를 추정합니다 (한글·CJK ≈ 0.5토큰/자, 영어 ≈ 0.25토큰/자).</summary>
    private static int EstimateTokenCount(string text)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        // 한글·CJK 비율 측정
        int korChars = 0;
        foreach (var ch in text)
            if (ch >= 0xAC00 && ch <= 0xD7A3 || ch >= 0x3000 && ch <= 0x9FFF) korChars++;
        double korRatio = text.Length > 0 ? (double)korChars / text.Length : 0;
        // 한글·CJK 0.5토큰/자 vs 영어 0.25토큰/자 → 가중 평균
        double tokensPerChar = 4.0 - korRatio * 2.0; // 글자/토큰: 2 ~ 4
        // Non-empty text always estimates at least 1 token.
        return Math.Max(1, (int)Math.Round(text.Length / tokensPerChar));
    }

    /// <summary>
    /// Does nothing when no stream is running; otherwise the cancel reaches the stream loop through
    /// the token, if the stream observes it.
    /// </summary>
    private void StopGeneration() { _streamCts?.Cancel(); }

    // ─── 분기 기능 ─────────────────────────────────────────────────────

    /// <summary>현재 대화를 분기합니다 (메시지 복사 + 새 대화 생성).</summary>
    private void ForkConversation(ChatConversation source, int atIndex)
    {
        var allMeta = _storage.LoadAllMeta();
        // The branch number is the count of stored conversations whose ParentId is the source,
        // plus one; with two existing forks the new one is labelled "분기 3".
        int branchCount = allMeta.Count(m => m.ParentId == source.Id) + 1;

        var fork = new ChatConversation
        {
            Title = $"{source.Title} (분기 {branchCount})",
            Tab = source.Tab,
            Category = source.Category,
            WorkFolder = source.WorkFolder,
            SystemCommand = source.SystemCommand,
            ParentId = source.Id,
            BranchLabel = $"분기 {branchCount}",
            BranchAtIndex = atIndex,
        };

        // 분기점까지 메시지 복사
        for (int i = 0; i <= atIndex && i < source.Messages.Count; i++)
        {
            // Copies messages 0 through atIndex inclusive, capped at the message count, as new
            // ChatMessage objects with only Role, Content and Timestamp; a negative atIndex copies
            // nothing.
            var m = source.Messages[i];
            fork.Messages.Add(new ChatMessage { Role = m.Role, Content = m.Content, Timestamp = m.Timestamp });
        }

        try
        {
            // The fork is saved before switching, so if Save throws, the current conversation
            // stays in place and only the failure toast appears.
            _storage.Save(fork);
            ShowToast($"분기 생성: {fork.Title}", "\uE73E", 2000);

            // 분기된 대화로 전환
            lock (_convLock) _currentConversation = fork;
            ChatTitle.Text = fork.Title;
            RenderMessages();
            RefreshConversationList();
        }
        catch (Exception ex)
        {
            ShowToast($"분기 실패: {ex.Message}", "\uE783", 2000);
        }
    }

    // ─── 명령 팔레트 ──────────────────────────────────────────────────

    private void OpenCommandPalette()
    {
        // ShowDialog blocks until the palette closes; the palette gets ExecuteCommand as its
        // callback and this window as its owner.
        var palette = new CommandPaletteWindow(ExecuteCommand) { Owner = this };
        palette.ShowDialog();
    }
}
