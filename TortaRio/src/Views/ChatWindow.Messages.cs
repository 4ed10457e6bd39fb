/*
 * Builds the agent prompt's memory section, opens and feeds a workflow analyzer window when the
 * developer settings allow it, and reacts to each agent event by updating banners, token totals,
 * progress, the plan viewer, the file tree, suggestion chips and file previews. The analyzer
 * window lives in _analyzerWindow, which is shared by the automatic opener and the button handler
 * and is cleared when the window closes. RenderMessages clears the panel and calls
 * AddMessageBubble for each non-system message. AddMessageBubble builds the user or assistant
 * layout, and its action buttons come from CreateActionButton. The static hover helpers animate
 * scale or translate transforms.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using TortaRio.Handlers;
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.Services.Agent;
using TortaRio.Themes;
using TortaRio.ViewModels;
using Microsoft.Web.WebView2.Core;

namespace TortaRio.Views;

public partial class ChatWindow
{
    /// <summary>
    /// Returns an empty string when memory is disabled, the service is missing or the service has
    /// no entries, so callers can append the result without checking it. Otherwise it loads the
    /// entries for the work folder, using an empty path when that is null. It then writes a Korean
    /// heading, instructions that tell the model to save and delete through the memory tool, and
    /// one block for each entry type.
    /// </summary>
    private string BuildMemorySection(string? workFolder)
    {
        if (!Llm.EnableAgentMemory) return "";

        var mem = CurrentApp?.MemoryService;
        if (mem == null || mem.Count == 0) return "";

        mem.Load(workFolder ?? "");
        var all = mem.All;
        // All is checked again after Load, so a folder that loads no entries still yields an empty
        // string.
        if (all.Count == 0) return "";

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("\n## 프로젝트 메모리 (이전 대화에서 학습한 내용)");
        sb.AppendLine("아래는 이전 대화에서 학습한 규칙과 선호도입니다. 작업 시 참고하세요.");
        sb.AppendLine("새로운 규칙이나 선호도를 발견하면 memory 도구의 save 액션으로 저장하세요.");
        sb.AppendLine("사용자가 이전 학습 내용과 다른 지시를 하면 memory 도구의 delete 후 새로 save 하세요.\n");

        // 유형별로 상위 15개 선정
        foreach (var group in all.GroupBy(e => e.Type))
        {
            // Known type keys get Korean labels, and any other key is printed as it stands, so
            // entries of an unlisted type still appear.
            var label = group.Key switch
            {
                "rule" => "프로젝트 규칙",
                "preference" => "사용자 선호",
                "fact" => "프로젝트 사실",
                "correction" => "이전 교정",
                _ => group.Key
            };
            sb.AppendLine($"[{label}]");
            // Keeps only the 15 most used entries per type. For example, 20 rules and 3 facts give
            // 15 rule lines and 3 fact lines. Groups appear in the order in which GroupBy first
            // meets each type.
            foreach (var entry in group.OrderByDescending(e => e.UseCount).Take(15))
                sb.AppendLine($"- {entry.Content}");
            sb.AppendLine();
        }

        return sb.ToString();
    }

    /// <summary>dev_mode + workflow_visualizer가 모두 true이면 WorkflowAnalyzerWindow를 열고 AgentLoopService에 구독합니다.</summary>
    private void OpenWorkflowAnalyzerIfEnabled()
    {
        // Does nothing unless both DevMode and WorkflowVisualizer are on. If there is no window,
        // one is created, given the application's merged theme dictionaries so it matches the
        // current theme, and shown. A hidden window is shown and activated. A visible window is
        // Reset for the new run and then activated.
        var llm = this.Llm;
        if (!llm.DevMode || !llm.WorkflowVisualizer) return;

        if (_analyzerWindow == null)
        {
            _analyzerWindow = new WorkflowAnalyzerWindow();
            // Clearing the field on Closed makes the next call create a new window instead of
            // using a closed one.
            _analyzerWindow.Closed += (_, _) => _analyzerWindow = null;
            // 테마 리소스 복사
            foreach (var dict in System.Windows.Application.Current.Resources.MergedDictionaries)
                _analyzerWindow.Resources.MergedDictionaries.Add(dict);
            _analyzerWindow.Show();
        }
        else
        {
            if (!_analyzerWindow.IsVisible)
            {
                _analyzerWindow.Show();
                _analyzerWindow.Activate();
            }
            else
            {
                _analyzerWindow.Reset();
                _analyzerWindow.Activate();
            }
        }

        // EventOccurred 이벤트 구독 (중복 방지: 먼저 언구독 후 재구독)
        _analyzerWindow.SwitchToTimelineTab();
        // Removing the handler before adding it keeps exactly one subscription when this runs
        // again on the same window. Without the removal, each run would add another handler and
        // every event would reach the analyzer several times.
        _agentLoop.EventOccurred -= _analyzerWindow.OnAgentEvent;
        _agentLoop.EventOccurred += _analyzerWindow.OnAgentEvent;
    }



    // ─── 메시지 렌더링 ──────────────────────────────────────────────────

    private void RenderMessages()
    {
        // Rebuilds the whole list from the current conversation. The reference is read under
        // _convLock, and the loop then works on that local copy. A null conversation or one with
        // no messages shows the empty state instead.
        MessagePanel.Children.Clear();
        ChatConversation? conv;
        lock (_convLock) { conv = _currentConversation; }
        if (conv == null || conv.Messages.Count == 0)
        {
            EmptyState.Visibility = Visibility.Visible;
            return;
        }
        EmptyState.Visibility = Visibility.Collapsed;
        foreach (var msg in conv.Messages)
        {
            if (msg.Role == "system") continue;
            // History is rendered without entry animation, and system-role messages are skipped.
            AddMessageBubble(msg.Role, msg.Content, animate: false, message: msg);
        }
        // Queued at Background priority so the scroll runs after the new bubbles have been laid
        // out. Scrolling at once would use the old content height.
        Dispatcher.InvokeAsync(() => MessageScroll.ScrollToEnd(),
            System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Any role other than "user" gets the assistant layout. The message supplies the timestamp and
    /// feedback state. When it is null, the current time is shown.
    /// </summary>
    private void AddMessageBubble(string role, string content, bool animate = true, ChatMessage? message = null)
    {
        bool isUser = role == "user";

        if (isUser)
        {
            // User bubbles are right-aligned and at most 540 wide. The wide left margin keeps them
            // away from the left side.
            var wrapper = new StackPanel
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                MaxWidth = 540,
                Margin = new Thickness(120, 6, 40, 6),
            };

            // The small top-right corner radius gives the accent bubble a corner that points
            // toward the right edge.
            var bubble = new Border
            {
                Background = ThemeResourceHelper.Accent(this),
                CornerRadius = new CornerRadius(16, 4, 16, 16),
                Padding = new Thickness(16, 10, 16, 10),
                Child = new System.Windows.Controls.TextBlock
                {
                    Text = content, FontSize = 13.5, Foreground = System.Windows.Media.Brushes.White,
                    TextWrapping = TextWrapping.Wrap, LineHeight = 21,
                }
            };
            wrapper.Children.Add(bubble);

            // The bar starts at Opacity 0 and becomes visible only while the mouse is over the
            // wrapper. Using opacity keeps its layout space, so hovering does not shift the row.
            var userActionBar = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Opacity = 0, Margin = new Thickness(0, 2, 0, 0),
            };
            // The copy and edit closures capture the content parameter, so they keep this message's
            // text. Clipboard exceptions are swallowed so a failed copy does not break the UI.
            var userActionFg = ThemeResourceHelper.Secondary(this);
            userActionBar.Children.Add(CreateActionButton("\uE8C8", "복사", userActionFg,
                () => { try { System.Windows.Clipboard.SetText(content); } catch { /* 클립보드 접근 실패 방어 */ } }));
            userActionBar.Children.Add(CreateActionButton("\uE70F", "편집",
                userActionFg,
                () => EnterEditMode(wrapper, content)));

            var timeRow = new Grid { Margin = new Thickness(0, 2, 0, 0) };
            timeRow.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = (message?.Timestamp ?? System.DateTime.Now).ToString("HH:mm"), FontSize = 10, Opacity = 0.5,
                Foreground = ThemeResourceHelper.Secondary(this),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0)
            });
            timeRow.Children.Add(userActionBar);
            wrapper.Children.Add(timeRow);

            wrapper.MouseEnter += delegate { userActionBar.Opacity = 1; };
            wrapper.MouseLeave += delegate { userActionBar.Opacity = 0; };
            // Marking the event handled stops the right-click from bubbling further. The context
            // menu then opens with role "user".
            wrapper.MouseRightButtonUp += delegate(object _, MouseButtonEventArgs re) { re.Handled = true; ShowMessageContextMenu(content, "user"); };

            if (animate) ApplyMessageEntryAnimation(wrapper);
            MessagePanel.Children.Add(wrapper);
        }
        else
        {
            // Width comes from GetMessageMaxWidth. The bubble is left-aligned, with a wider right
            // margin.
            var wrapper = new StackPanel
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                MaxWidth = GetMessageMaxWidth(),
                Margin = new Thickness(40, 8, 80, 8),
            };
            // The entry animation is attached before any children are added, so it acts on the
            // wrapper as a whole.
            if (animate) ApplyMessageEntryAnimation(wrapper);

            var (displayName, iconSymbol, accentHex) = GetAgentIdentity();
            // The accent hex is converted once and shared by the diamond and the name.
            var accentBrush = BrushFromHex(accentHex);

            // 에이전트 이름 + 다이아몬드 아이콘
            var agentHeader = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 4),
            };
            var diamondIcon = new TextBlock
            {
                Text = "◆",
                FontSize = 13,
                Foreground = accentBrush,
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new RotateTransform(0),
            };
            // Only new messages spin the diamond once, from 0 to 360 degrees over 1.2 s with an
            // ease-out. The centred RenderTransformOrigin makes it turn in place.
            if (animate)
            {
                var rotAnim = new DoubleAnimation { From = 0, To = 360, Duration = TimeSpan.FromSeconds(1.2), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
                diamondIcon.RenderTransform.BeginAnimation(RotateTransform.AngleProperty, rotAnim);
            }
            agentHeader.Children.Add(diamondIcon);
            agentHeader.Children.Add(new TextBlock
            {
                Text = displayName,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = accentBrush,
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            });
            wrapper.Children.Add(agentHeader);

            // This static flag is set before each Render, so the current setting applies to this
            // message.
            MarkdownRenderer.EnableFilePathHighlight = this.Llm.EnableFilePathHighlight;
            var primaryText = ThemeResourceHelper.Primary(this);
            var secondaryText = ThemeResourceHelper.Secondary(this);
            var accentColor = ThemeResourceHelper.Accent(this);
            var hintColor = ThemeResourceHelper.Hint(this);
            // The markdown is rendered with the four theme brushes read just above.
            var textPanel = TortaRio.Services.MarkdownRenderer.Render(content, primaryText, secondaryText, accentColor, hintColor);
            textPanel.Margin = new Thickness(0, 0, 0, 4);
            wrapper.Children.Add(textPanel);

            var actionRow = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(0, 6, 0, 0),
            };
            var fg = ThemeResourceHelper.Secondary(this);
            actionRow.Children.Add(CreateActionButton("\uE8C8", "복사", fg,
                () => { try { System.Windows.Clipboard.SetText(content); } catch { /* 클립보드 접근 실패 방어 */ } }));
            // The regenerate task is started without awaiting, so the click handler returns at
            // once.
            actionRow.Children.Add(CreateActionButton("\uE72C", "다시 생성", fg,
                () => _ = RegenerateLastAsync()));
            actionRow.Children.Add(CreateActionButton("\uE70F", "수정 후 재시도", fg,
                () => ShowRetryWithFeedbackInput()));
            // Receives the same message, which may be null, as used for the timestamp below.
            AddLinkedFeedbackButtons(actionRow, fg, message);

            var aiTime = message?.Timestamp ?? System.DateTime.Now;
            actionRow.Children.Add(new TextBlock
            {
                Text = aiTime.ToString("HH:mm"), FontSize = 10, Opacity = 0.5,
                Foreground = fg, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            });
            wrapper.Children.Add(actionRow);

            // Works the same way as the user bubble's right-click, with role "assistant".
            wrapper.MouseRightButtonUp += delegate(object _, MouseButtonEventArgs re) { re.Handled = true; ShowMessageContextMenu(content, "assistant"); };

            MessagePanel.Children.Add(wrapper);
        }
    }

    // ─── 아이콘 버튼 헬퍼 ──────────────────────────────────────────────
    private string GetCheckStyle() => (_settings.Settings.Launcher.Theme ?? "system").ToLowerInvariant() switch
    {
        "dark" or "system" => "circle",
        "oled" => "glow",
        "light" => "roundrect",
        "nord" => "diamond",
        "catppuccin" => "pill",
        "monokai" => "square",
        "sepia" => "stamp",
        "alfred" => "minimal",
        "alfredlight" => "minimal",
        _ => "circle"
    };
    // ─── 애니메이션 헬퍼 메서드 ──────────────────────────────────────

    private FrameworkElement CreateCheckIcon(bool isChecked, Brush? accentBrush = null)
    {
        // When unchecked, returns a transparent 14×14 rectangle with the same right margin as the
        // check. Checked and unchecked rows therefore line up their text.
        var accent = accentBrush ?? ThemeResourceHelper.Accent(this);
        if (!isChecked)
        {
            var placeholder = new System.Windows.Shapes.Rectangle { Width = 14, Height = 14, Fill = Brushes.Transparent };
            placeholder.Margin = new Thickness(0, 0, 10, 0);
            return placeholder;
        }
        return CreateSimpleCheck(accent, 14);
    }
    /// <summary>
    /// Animates only a ScaleTransform: the first one in a TransformGroup, or the RenderTransform
    /// itself. Any other transform is left alone without error. One animation object drives both X
    /// and Y, so they stay equal.
    /// </summary>
    private static void AnimateScale(FrameworkElement el, double from, double to, int ms, IEasingFunction ease)
    {
        if (el.RenderTransform is TransformGroup tg)
        {
            var scale = tg.Children.OfType<ScaleTransform>().FirstOrDefault();
            if (scale != null)
            {
                var anim = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(ms)) { EasingFunction = ease };
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
            }
        }
        else if (el.RenderTransform is ScaleTransform st)
        {
            var anim = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(ms)) { EasingFunction = ease };
            st.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
            st.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
        }
    }

    /// <summary>
    /// Scales from 1 to hoverScale over 160 ms on enter and back over 150 ms on leave. Both steps
    /// go through AnimateScale, so only elements that carry a ScaleTransform visibly change.
    /// </summary>
    private static void ApplyHoverScaleAnimation(FrameworkElement element, double hoverScale = 1.08)
    {
        element.Loaded += OnLoaded;
        element.MouseEnter += OnMouseEnter;
        element.MouseLeave += OnMouseLeave;

        void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (element.RenderTransform is not TransformGroup) return;
        }

        void OnMouseEnter(object sender, MouseEventArgs e)
        {
            // From is fixed at 1, so re-entering during the shrink jumps back to 1 before growing
            // again.
            AnimateScale(element, 1, hoverScale, 160, new CubicEase { EasingMode = EasingMode.EaseOut });
        }

        void OnMouseLeave(object sender, MouseEventArgs e)
        {
            AnimateScale(element, hoverScale, 1, 150, new QuadraticEase { EasingMode = EasingMode.EaseInOut });
        }
    }


    /// <summary>
    /// The three check points are fractions of size. For size 14 they are (2.1, 7), (5.6, 10.5) and
    /// (11.9, 3.92), so the stroke stays proportional at any size.
    /// </summary>
    private static FrameworkElement CreateSimpleCheck(Brush color, double size = 14)
    {
        var path = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse(FormattableString.Invariant($"M {size * 0.15} {size * 0.5} L {size * 0.4} {size * 0.75} L {size * 0.85} {size * 0.28}")),
            Stroke = color,
            StrokeThickness = 2,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Width = size,
            Height = size,
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        return path;
    }

    /// <summary>
    /// The original background is cloned and frozen so that leaving restores it exactly. On enter,
    /// a solid background with alpha above 32 is dimmed to 0.85 opacity, and any other background
    /// is replaced by a faint white overlay with alpha 24.
    /// </summary>
    private static void ApplyMenuItemHover(Border item)
    {
        var originalBg = item.Background?.Clone() ?? System.Windows.Media.Brushes.Transparent;
        if (originalBg.CanFreeze) originalBg.Freeze();
        item.RenderTransformOrigin = new Point(0.5, 0.5);
        // Replaces any existing RenderTransform with a fresh ScaleTransform, which the hover
        // handlers look up again.
        item.RenderTransform = new ScaleTransform(1, 1);
        item.MouseEnter += (s, _) =>
        {
            if (s is Border b)
            {
                if (originalBg is System.Windows.Media.SolidColorBrush sb && sb.Color.A > 32)
                    b.Opacity = 0.85;
                else
                    b.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(24, 255, 255, 255));
            }
            var scale = item.RenderTransform as ScaleTransform;
            // The animations are given only a target value, so they start from the current scale.
            // Leaving in the middle of the grow therefore reverses smoothly to 1.0.
            scale?.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1.02, TimeSpan.FromMilliseconds(120)));
            scale?.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1.02, TimeSpan.FromMilliseconds(120)));
        };
        item.MouseLeave += (s, _) =>
        {
            if (s is Border b)
            {
                b.Opacity = 1;
                b.Background = originalBg;
            }
            var scale = item.RenderTransform as ScaleTransform;
            scale?.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1.0, TimeSpan.FromMilliseconds(150)));
            scale?.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1.0, TimeSpan.FromMilliseconds(150)));
        };
    }

    /// <summary>
    /// Builds a flat icon button that uses a SegoeMdl2 glyph on a transparent background, with the
    /// tooltip text. Hovering swaps the icon to the Primary brush, and leaving restores the brush
    /// that was passed in. A click simply calls onClick.
    /// </summary>
    private System.Windows.Controls.Button CreateActionButton(string symbol, string tooltip, System.Windows.Media.Brush foreground, Action onClick)
    {
        var hoverBrush = ThemeResourceHelper.Primary(this);

        var icon = new System.Windows.Controls.TextBlock
        {
            Text = symbol,
            FontFamily = ThemeResourceHelper.SegoeMdl2,
            FontSize = 12,
            Foreground = foreground,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var btn = new System.Windows.Controls.Button
        {
            Content = icon,
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Padding = new Thickness(6, 4, 6, 4),
            Margin = new Thickness(0, 0, 4, 0),
            ToolTip = tooltip,
        };
        btn.MouseEnter += (_, _) => icon.Foreground = hoverBrush;
        btn.MouseLeave += (_, _) => icon.Foreground = foreground;
        btn.Click += (_, _) => onClick();
        // Asks for a 1.15 hover scale through ApplyHoverScaleAnimation.
        ApplyHoverScaleAnimation(btn, 1.15);
        return btn;
    }
}
