/*
 * Builds the parts of the chat window around an AI reply: the live streaming container, its
 * finished form, and a card for retrying with written feedback. The finished form adds markdown,
 * action buttons, timing and token figures, and clickable suggestion chips. A reply is first shown
 * by CreateStreamingContainer, which also sets the shared _activeAiIcon and _elapsedLabel fields.
 * FinalizeStreamingContainer later swaps the placeholder text for rendered content and reads
 * _streamStartTime and the token counters. Retrying and forking change the current conversation
 * under _convLock, and a command palette maps string command ids to existing window actions.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TortaRio.Models;
using TortaRio.Services;

namespace TortaRio.Views;

public partial class ChatWindow : Window
{
    // ─── 피드백 반영 재시도 ────────────────────────────────────────────────

    /// <summary>마지막 응답 아래에 수정 요청 입력 카드를 표시합니다.</summary>
    private void ShowRetryWithFeedbackInput()
    {
        // Nothing is shown while a reply is streaming. The same check is repeated in
        // RetryWithFeedbackAsync because the card's button can be clicked later.
        if (_isStreaming) return;

        // Each colour comes from the theme resources, with a fixed brush used when the key is not
        // found so the card still renders.
        var accentBrush = TryFindResource("AccentColor") as Brush ?? Brushes.CornflowerBlue;
        var itemBg = TryFindResource("ItemBackground") as Brush ?? new SolidColorBrush(Color.FromRgb(42, 43, 64));
        var primaryText = TryFindResource("PrimaryText") as Brush ?? Brushes.White;
        var secondaryText = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray;
        var borderBrush = TryFindResource("BorderColor") as Brush ?? Brushes.Gray;

        var container = new Border
        {
            Margin = new Thickness(40, 4, 40, 8),
            Padding = new Thickness(14, 10, 14, 10),
            CornerRadius = new CornerRadius(12),
            Background = itemBg,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = "어떻게 수정하면 좋을지 알려주세요:",
            FontSize = 12,
            Foreground = secondaryText,
            Margin = new Thickness(0, 0, 0, 6),
        });

        var feedbackBox = new TextBox
        {
            MinHeight = 38,
            MaxHeight = 80,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            Background = TryFindResource("LauncherBackground") as Brush ?? Brushes.Black,
            Foreground = primaryText,
            CaretBrush = primaryText,
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 6, 10, 6),
        };
        stack.Children.Add(feedbackBox);

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0),
        };

        var retryBtn = new Border
        {
            Background = accentBrush,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 6, 14, 6),
            Cursor = Cursors.Hand,
            Margin = new Thickness(6, 0, 0, 0),
        };
        retryBtn.Child = new TextBlock
        {
            Text = "재시도",
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
        };
        // The Border acts as a button through its mouse events, so hover feedback is done by hand
        // with opacity.
        retryBtn.MouseEnter += (s, _) => ((Border)s).Opacity = 0.85;
        retryBtn.MouseLeave += (s, _) => ((Border)s).Opacity = 1;
        retryBtn.MouseLeftButtonUp += (_, _) =>
        {
            // Whitespace-only feedback is ignored and the card stays open.
            var feedback = feedbackBox.Text.Trim();
            if (string.IsNullOrEmpty(feedback)) return;
            // The card is removed before the retry starts because RetryWithFeedbackAsync drops the
            // last child of MessagePanel. That child must then be the reply bubble rather than
            // this card.
            MessagePanel.Children.Remove(container);
            // The task is discarded, so the handler returns at once and any exception stays inside
            // the task.
            _ = RetryWithFeedbackAsync(feedback);
        };

        var cancelBtn = new Border
        {
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 6, 12, 6),
            Cursor = Cursors.Hand,
        };
        cancelBtn.Child = new TextBlock { Text = "취소", FontSize = 12, Foreground = secondaryText };
        // Cancel only removes the card; the conversation is untouched.
        cancelBtn.MouseLeftButtonUp += (_, _) => MessagePanel.Children.Remove(container);

        buttonRow.Children.Add(cancelBtn);
        buttonRow.Children.Add(retryBtn);
        stack.Children.Add(buttonRow);
        container.Child = stack;

        // The card is animated and added at the end of the message list, then scrolled into view
        // and focused so the user can type straight away.
        ApplyMessageEntryAnimation(container);
        MessagePanel.Children.Add(container);
        ForceScrollToEnd();
        feedbackBox.Focus();
    }

    /// <summary>마지막 AI 응답을 제거하고 피드백을 담은 사용자 메시지로 다시 생성합니다.</summary>
    private async Task RetryWithFeedbackAsync(string feedback)
    {
        // Rechecked because the card's retry button can be clicked after another stream has begun.
        if (_isStreaming) return;

        ChatConversation conv;
        // The current conversation is read once under the lock, and that local reference is used
        // for every later edit. A switch of conversation part-way through therefore cannot split
        // the edits across two conversations.
        lock (_convLock)
        {
            if (_currentConversation == null) return;
            conv = _currentConversation;
        }

        lock (_convLock)
        {
            // Only a trailing assistant message is dropped. If the last message is from the user,
            // it is kept and the new request is appended after it.
            if (conv.Messages.Count > 0 && conv.Messages[^1].Role == "assistant")
                conv.Messages.RemoveAt(conv.Messages.Count - 1);
        }

        // The last visual element in MessagePanel is removed whatever its type. With the card
        // already removed by the caller, this is the bubble of the reply just dropped.
        if (MessagePanel.Children.Count > 0)
            MessagePanel.Children.RemoveAt(MessagePanel.Children.Count - 1);

        // The stored message wraps the feedback in an instruction to rewrite the previous answer,
        // and that is what the model receives. The bubble added below shows only a short label
        // with the feedback.
        var retryMsg = new ChatMessage
        {
            Role = "user",
            Content = "[이전 응답에 대한 수정 요청] " + feedback + "\n\n위 피드백을 반영하여 다시 작성해주세요.",
        };
        lock (_convLock)
        {
            conv.Messages.Add(retryMsg);
        }

        AddMessageBubble("user", "[수정 요청] " + feedback, true, null);
        // SendRegenerateAsync produces a fresh reply from the edited message list.
        await SendRegenerateAsync(conv);
    }

    // ─── 스트리밍 컨테이너 ─────────────────────────────────────────────────

    private double GetMessageMaxWidth()
    {
        // ActualWidth is 0 before layout, so any width below 100 is treated as 700.
        var width = MessageScroll.ActualWidth;
        if (width < 100) width = 700;
        // Example: width 0 becomes 700, giving (700−120)×0.9 = 522. Width 1000 gives 792. Width
        // 1600 gives 1332, clamped to 1200. Width 600 gives 432, raised to 500.
        return Math.Clamp((width - 120) * 0.9, 500, 1200);
    }

    /// <summary>AI 응답 스트리밍용 컨테이너(아이콘 + 이름 + 경과시간 + 본문)를 생성합니다.</summary>
    private StackPanel CreateStreamingContainer(out TextBlock streamText)
    {
        // Width and MaxWidth are fixed at creation from the current scroll width, so a later
        // resize does not change this reply's width.
        var maxWidth = GetMessageMaxWidth();
        // Starting at opacity 0 and 10 pixels low lets the animations below fade and slide the
        // container into place.
        var container = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = maxWidth,
            MaxWidth = maxWidth,
            Margin = new Thickness(40, 8, 80, 8),
            Opacity = 0,
            RenderTransform = new TranslateTransform(0, 10),
        };

        // 등장 애니메이션 (페이드 인 + 슬라이드 업)
        container.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(280)));
        ((TranslateTransform)container.RenderTransform).BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(300))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            });

        // The icon and agent name columns size to their content. The star column takes the rest,
        // so the right-aligned elapsed label sits at the far edge.
        var header = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var aiIcon = new TextBlock
        {
            Text = "\uE8BD",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 12,
            Foreground = TryFindResource("AccentColor") as Brush ?? Brushes.Blue,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // 생각 중 펄스 애니메이션
        aiIcon.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(1, 0.35, TimeSpan.FromMilliseconds(700))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase(),
            });
        // The pulsing icon is kept in _activeAiIcon so it can be reached after the container is
        // returned. Each new container replaces the previous reference.
        _activeAiIcon = aiIcon;
        Grid.SetColumn(aiIcon, 0);
        header.Children.Add(aiIcon);

        // Only the first item of the agent identity is used, as the label text.
        var agentName = GetAgentIdentity().Item1;
        var nameLabel = new TextBlock
        {
            Text = agentName,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = TryFindResource("AccentColor") as Brush ?? Brushes.Blue,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(nameLabel, 1);
        header.Children.Add(nameLabel);

        // The elapsed label is shared through a field so it can be updated after this method
        // returns. It starts at "0s", and each call replaces it.
        _elapsedLabel = new TextBlock
        {
            Text = "0s",
            FontSize = 10.5,
            Foreground = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.5,
        };
        Grid.SetColumn(_elapsedLabel, 2);
        header.Children.Add(_elapsedLabel);

        container.Children.Add(header);

        // The text starts with a block cursor character and is handed back through the out
        // parameter so the caller can write streamed text into it. FinalizeStreamingContainer
        // later removes it by reference.
        streamText = new TextBlock
        {
            Text = "▌",
            FontSize = 13.5,
            Foreground = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 22,
        };
        container.Children.Add(streamText);
        return container;
    }

    /// <summary>스트리밍 종료 후 본문을 마크다운으로 렌더링하고 액션 버튼, 통계, 추천 칩을 추가합니다.</summary>
    private void FinalizeStreamingContainer(StackPanel container, TextBlock streamText, string finalContent, ChatMessage? message = null)
    {
        // The plain streaming text is removed, and the markdown panel added next takes its place
        // after the header.
        container.Children.Remove(streamText);

        var primaryText = TryFindResource("PrimaryText") as Brush ?? Brushes.White;
        var secondaryText = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray;
        var accentBrush = TryFindResource("AccentColor") as Brush ?? Brushes.Blue;
        var codeBg = TryFindResource("HintBackground") as Brush ?? Brushes.DarkGray;

        // MarkdownRenderer builds a panel from the full final text using the theme brushes. The
        // panel then fades in from opacity 0 over 180 ms.
        var mdPanel = MarkdownRenderer.Render(finalContent, primaryText, secondaryText, accentBrush, codeBg);
        mdPanel.Margin = new Thickness(0, 0, 0, 4);
        mdPanel.Opacity = 0;
        container.Children.Add(mdPanel);
        mdPanel.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));

        // ─── 액션 버튼 (복사 / 다시 생성 / 수정 후 재시도) ───
        var btnColor = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray;
        var actionBar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 6, 0, 0),
        };
        // Copy uses the raw final text, not the rendered markdown. Clipboard exceptions are
        // swallowed so they do not escape the click.
        actionBar.Children.Add(CreateActionButton("\uE8C8", "복사", btnColor, () =>
        {
            try { Clipboard.SetText(finalContent); } catch { }
        }));
        actionBar.Children.Add(CreateActionButton("\uE72C", "다시 생성", btnColor, () => RegenerateLastAsync()));
        // Opens the feedback card through ShowRetryWithFeedbackInput, which does nothing while a
        // stream is active.
        actionBar.Children.Add(CreateActionButton("\uE70F", "수정 후 재시도", btnColor, () => ShowRetryWithFeedbackInput()));
        // The message, which may be null, is passed on for the linked feedback buttons placed
        // after the three action buttons.
        AddLinkedFeedbackButtons(actionBar, btnColor, message);
        container.Children.Add(actionBar);

        // ─── 경과 시간 + 토큰 통계 ───
        var elapsed = DateTime.UtcNow - _streamStartTime;
        // Elapsed time is measured from _streamStartTime. Under a minute it shows seconds with at
        // most one decimal, so 12.34 s gives "12.3s". Otherwise it shows whole minutes and
        // leftover seconds, so 75 s gives "1m 15s".
        var elapsedText = elapsed.TotalSeconds < 60
            ? $"{elapsed.TotalSeconds:0.#}s"
            : $"{(int)elapsed.TotalMinutes}m {elapsed.Seconds}s";

        var usage = _llm.LastTokenUsage;
        // 에이전트 탭은 AgentLoop 누적 토큰을 우선 사용
        var isAgentTab = _activeTab is "Cowork" or "Code";
        int inputTokens = isAgentTab && _agentCumulativeInputTokens > 0
            ? _agentCumulativeInputTokens
            : usage?.PromptTokens ?? 0;
        int outputTokens = isAgentTab && _agentCumulativeOutputTokens > 0
            ? _agentCumulativeOutputTokens
            : usage?.CompletionTokens ?? 0;

        // The status bar and usage statistics are updated only when a real count is known, so
        // estimated counts are never recorded.
        if (inputTokens > 0 || outputTokens > 0)
        {
            UpdateStatusTokens(inputTokens, outputTokens);
            UsageStatisticsService.RecordTokens(inputTokens, outputTokens);
        }

        // The display falls through three cases. First come the counts chosen above. Next are the
        // raw usage figures, when both counts are zero but usage exists. Last is a text-based
        // estimate prefixed with "~".
        string tokenText;
        if (inputTokens > 0 || outputTokens > 0)
            tokenText = $"{FormatTokenCount(inputTokens)} + {FormatTokenCount(outputTokens)} = {FormatTokenCount(inputTokens + outputTokens)} tokens";
        else if (usage != null)
            tokenText = $"{FormatTokenCount(usage.PromptTokens)} + {FormatTokenCount(usage.CompletionTokens)} = {FormatTokenCount(usage.TotalTokens)} tokens";
        else
            tokenText = "~" + FormatTokenCount(EstimateTokenCount(finalContent)) + " tokens";

        var metaLabel = new TextBlock
        {
            Text = elapsedText + "  ·  " + tokenText,
            FontSize = 10.5,
            Foreground = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 6, 0, 0),
            Opacity = 0.6,
        };
        container.Children.Add(metaLabel);

        // ─── 번호 목록 → 추천 칩 ───
        var chips = ParseSuggestionChips(finalContent);
        // Chips appear only when ParseSuggestionChips finds a qualifying list at the end of the
        // reply.
        if (chips.Count > 0)
        {
            var chipPanel = new WrapPanel
            {
                Margin = new Thickness(0, 8, 0, 4),
                HorizontalAlignment = HorizontalAlignment.Left,
            };

            foreach (var (num, label) in chips)
            {
                // Each chip grows from its centre on hover because RenderTransformOrigin is (0.5,
                // 0.5).
                var chip = new Border
                {
                    Background = TryFindResource("ItemBackground") as Brush ?? Brushes.Transparent,
                    BorderBrush = TryFindResource("BorderColor") as Brush ?? Brushes.Gray,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(16),
                    Padding = new Thickness(14, 7, 14, 7),
                    Margin = new Thickness(0, 0, 8, 6),
                    Cursor = Cursors.Hand,
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    RenderTransform = new ScaleTransform(1, 1),
                };
                chip.Child = new TextBlock
                {
                    Text = num + ". " + label,
                    FontSize = 12.5,
                    Foreground = TryFindResource("PrimaryText") as Brush ?? Brushes.White,
                };

                var chipHover = TryFindResource("ItemHoverBackground") as Brush ?? Brushes.Transparent;
                var chipNormal = TryFindResource("ItemBackground") as Brush ?? Brushes.Transparent;
                // The hover handlers confirm the sender's type and transform before changing them.
                // They swap between the hover and normal item backgrounds.
                chip.MouseEnter += (s, _) =>
                {
                    if (s is Border b && b.RenderTransform is ScaleTransform st)
                    {
                        st.ScaleX = 1.02;
                        st.ScaleY = 1.02;
                        b.Background = chipHover;
                    }
                };
                chip.MouseLeave += (s, _) =>
                {
                    if (s is Border b && b.RenderTransform is ScaleTransform st)
                    {
                        st.ScaleX = 1;
                        st.ScaleY = 1;
                        b.Background = chipNormal;
                    }
                };

                // The chip text is captured per iteration so each handler sends its own "number.
                // label" line.
                var capturedLabel = num + ". " + label;
                chip.MouseLeftButtonDown += (_, _) =>
                {
                    // Clicking removes the whole chip row so no second choice can be sent from it.
                    // It then puts the chip text in InputBox and sends it as a normal message,
                    // without awaiting the send.
                    if (chipPanel.Parent is Panel parent)
                        parent.Children.Remove(chipPanel);
                    InputBox.Text = capturedLabel;
                    SendMessageAsync();
                };

                chipPanel.Children.Add(chip);
            }

            container.Children.Add(chipPanel);
        }
    }

    /// <summary>응답 본문의 연속된 번호 목록(2~10개)을 추천 칩 항목으로 추출합니다.</summary>
    private static List<(string Num, string Label)> ParseSuggestionChips(string content)
    {
        var result = new List<(string Num, string Label)>();
        // Null or empty content yields an empty list.
        if (string.IsNullOrEmpty(content)) return result;

        // Splitting on '\n' leaves any '\r' at line ends, and the Trim below removes it.
        var lines = content.Split('\n');
        var current = new List<(string Num, string Label)>();
        int startIdx = -1;

        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            // A line qualifies when it starts with digits, then '.' or ')', whitespace and some
            // text. The numbers are not checked for order, so "1.", "5.", "2." still form one
            // list.
            var match = Regex.Match(line, @"^(\d+)[.\)]\s+(.+)$");
            if (match.Success)
            {
                // An item extends the current run only if it sits on the line right after the
                // previous item, that is at startIdx plus the items so far. Any gap, even a blank
                // line, starts a new run from that item.
                if (startIdx < 0 || i == startIdx + current.Count)
                {
                    if (startIdx < 0)
                    {
                        startIdx = i;
                        current.Clear();
                    }
                    current.Add((match.Groups[1].Value, match.Groups[2].Value.TrimEnd()));
                }
                else
                {
                    // 연속되지 않은 번호 → 새 목록 시작
                    startIdx = i;
                    current.Clear();
                    current.Add((match.Groups[1].Value, match.Groups[2].Value.TrimEnd()));
                }
            }
            else if (!string.IsNullOrWhiteSpace(line))
            {
                // Any other non-blank line ends the run. Blank lines do not clear it directly, but
                // the adjacency check still breaks the run at the next item.
                startIdx = -1;
                current.Clear();
            }
        }

        // Only the run still open after the last line counts, and only with 2 to 10 items. For
        // example, "Options:", "1. A", "2. B" gives two chips, but a following "Pick one." line
        // clears the run and gives none.
        if (current.Count >= 2 && current.Count <= 10)
            result.AddRange(current);
        return result;
    }

    /// <summary>
    /// Examples: 999 gives "999", 1000 gives "1k", 1500 gives "1.5k" and 2_340_000 gives "2.3m".
    /// The format drops a trailing ".0".
    /// </summary>
    private static string FormatTokenCount(int count)
    {
        if (count >= 1_000_000) return $"{count / 1_000_000.0:0.#}m";
        if (count >= 1000) return $"{count / 1000.0:0.#}k";
        return count.ToString();
    }

    /// <summary>한글·CJK 비율을 반영해 토큰 수를 대략 추정합니다.</summary>
    private static int EstimateTokenCount(string text)
    {
        // Null or empty text gives 0, and any other text gives at least 1.
        if (string.IsNullOrEmpty(text)) return 0;

        int cjkCount = 0;
        foreach (var ch in text)
        {
            // Counts Hangul syllables (U+AC00–U+D7A3) and characters in U+3000–U+9FFF, which
            // covers CJK punctuation, kana and unified ideographs.
            if ((ch >= 0xAC00 && ch <= 0xD7A3) || (ch >= 0x3000 && ch <= 0x9FFF))
                cjkCount++;
        }

        // Characters per token slides from 4 for text with none of these characters to 2 for text
        // made only of them. For example, 100 UTF-16 units with 50 counted gives a ratio of 0.5, 3
        // characters per token, and round(33.3) = 33 tokens.
        var cjkRatio = text.Length > 0 ? (double)cjkCount / text.Length : 0;
        var charsPerToken = 4.0 - cjkRatio * 2.0;
        return Math.Max(1, (int)Math.Round(text.Length / charsPerToken));
    }

    /// <summary>
    /// Cancels the current stream's token source if there is one, and does nothing when there is
    /// none. The stop takes effect through whatever code observes that token.
    /// </summary>
    private void StopGeneration()
    {
        _streamCts?.Cancel();
    }

    // ─── 대화 분기 ─────────────────────────────────────────────────────────

    /// <summary>지정 메시지까지 복사한 새 분기 대화를 만들고 전환합니다.</summary>
    private void ForkConversation(ChatConversation source, int atIndex)
    {
        // The branch number is one more than the number of saved conversations that already list
        // the source as their parent, so two earlier forks give number 3. Each fork loads the
        // metadata of every stored conversation.
        var branchCount = _storage.LoadAllMeta().Count(m => m.ParentId == source.Id) + 1;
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

        // Messages 0 through atIndex are copied, stopping early if atIndex is past the end. Each
        // copy is a new ChatMessage holding only role, content and timestamp, so its other fields
        // keep their defaults.
        for (int i = 0; i <= atIndex && i < source.Messages.Count; i++)
        {
            var msg = source.Messages[i];
            fork.Messages.Add(new ChatMessage
            {
                Role = msg.Role,
                Content = msg.Content,
                Timestamp = msg.Timestamp,
            });
        }

        try
        {
            // The fork is saved before the switch. If saving throws, the window stays on the
            // source conversation and only an error toast appears.
            _storage.Save(fork);
            ShowToast("분기 생성: " + fork.Title, "\uE73E", 2000);
            // The swap is made under _convLock, like the other accesses to _currentConversation.
            // The title, messages and conversation list are refreshed afterwards.
            lock (_convLock)
            {
                _currentConversation = fork;
            }
            ChatTitle.Text = fork.Title;
            RenderMessages();
            RefreshConversationList();
        }
        catch (Exception ex)
        {
            ShowToast("분기 실패: " + ex.Message, "\uE783", 2000);
        }
    }

    // ─── 명령 팔레트 ───────────────────────────────────────────────────────

    private void OpenCommandPalette()
    {
        // The palette gets ExecuteCommand as its callback and this window as owner, and ShowDialog
        // blocks until the palette closes.
        new CommandPaletteWindow(ExecuteCommand) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Maps a palette command id to a window action. Ids with no matching case fall through the
    /// switch and do nothing.
    /// </summary>
    private void ExecuteCommand(string commandId)
    {
        switch (commandId)
        {
            case "tab:chat":
                TabChat.IsChecked = true;
                return;
            case "tab:cowork":
                TabCowork.IsChecked = true;
                return;
            case "tab:code":
                // When the Code tab is disabled, the command breaks out and is ignored.
                if (!TabCode.IsEnabled) break;
                TabCode.IsChecked = true;
                return;
            case "new_conversation":
                StartNewConversation();
                return;
            case "search_conversation":
                ToggleMessageSearch();
                return;
            case "change_model":
                // These commands reuse the existing click handlers, passing this window as sender
                // and empty event args.
                BtnModelSelector_Click(this, new RoutedEventArgs());
                return;
            case "open_settings":
                BtnSettings_Click(this, new RoutedEventArgs());
                return;
            case "open_statistics":
                new StatisticsWindow().Show();
                return;
            case "change_folder":
                // The folder label handler is called directly, with the label as sender and no
                // mouse event args.
                FolderPathLabel_Click(FolderPathLabel, null);
                return;
            case "toggle_devmode":
            {
                // The developer-mode flag is flipped and saved at once. The analyzer button and a
                // toast then reflect the new state.
                var llm = _settings.Settings.Llm;
                llm.DevMode = !llm.DevMode;
                _settings.Save();
                UpdateAnalyzerButtonVisibility();
                ShowToast(llm.DevMode ? "개발자 모드 켜짐" : "개발자 모드 꺼짐", "\uE73E", 2000);
                return;
            }
            case "open_audit_log":
                try
                {
                    // Opens the audit log folder in Explorer, and any failure to start the process
                    // is ignored.
                    Process.Start("explorer.exe", AuditLogService.GetAuditFolder());
                }
                catch { }
                break;
            case "paste_clipboard":
                try
                {
                    // Clipboard text is appended to what is already in InputBox rather than
                    // replacing it. An empty clipboard or a clipboard error changes nothing.
                    var text = Clipboard.GetText();
                    if (!string.IsNullOrEmpty(text))
                        InputBox.Text += text;
                }
                catch { }
                break;
            case "export_conversation":
                ExportConversation();
                break;
        }
    }
}
