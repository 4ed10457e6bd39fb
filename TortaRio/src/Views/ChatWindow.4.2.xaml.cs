/*
 * Builds the chat window's conversation context menu, its message bubbles and small hover
 * animations, all as WPF elements created in code. The conversation menu reads a stored
 * conversation by id and offers pin, rename, category and delete actions. The pin and category
 * actions reload, change and save that conversation, then refresh the list. RenderMessages clears
 * the message panel and replays the current conversation through AddMessageBubble, which builds
 * either a right-aligned user bubble or a left-aligned markdown reply with action buttons. Theme
 * colors come from window resources with fixed fallbacks, and the scale helpers expect the
 * element's RenderTransform to hold a ScaleTransform or a TransformGroup containing one.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TortaRio.Models;
using TortaRio.Services;

namespace TortaRio.Views;
public partial class ChatWindow : Window
{
    private void ShowConversationMenu(string conversationId)
    {
        // This snapshot is loaded once, only to pick the pin label and the current category when
        // the menu opens. The click handlers below reload by id, so they act on whatever is stored
        // at click time. A null result makes the menu offer "상단 고정" and, on the Chat tab, mark
        // "일반" as selected.
        var conv = _storage.Load(conversationId);
        bool isPinned = conv?.Pinned ?? false;

        // Each brush is looked up in the window's resources and falls back to a fixed color when
        // the key is missing, so the menu still renders without a theme dictionary.
        var bg = TryFindResource("LauncherBackground") as Brush ?? new SolidColorBrush(Color.FromRgb(26, 27, 46));
        var borderBrush = TryFindResource("BorderColor") as Brush ?? Brushes.Gray;
        var primaryText = TryFindResource("PrimaryText") as Brush ?? Brushes.White;
        var secondaryText = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray;
        var hoverBg = TryFindResource("ItemHoverBackground") as Brush ?? new SolidColorBrush(Color.FromArgb(30, 255, 255, 255));

        // StaysOpen = false lets a click outside dismiss the popup, and Placement Mouse opens it
        // at the cursor. AllowsTransparency lets the rounded border and drop shadow show without a
        // square backdrop.
        var popup = new System.Windows.Controls.Primitives.Popup
        {
            StaysOpen = false,
            AllowsTransparency = true,
            PopupAnimation = System.Windows.Controls.Primitives.PopupAnimation.Fade,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse,
        };

        var menuBorder = new Border
        {
            Background = bg,
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(6),
            MinWidth = 200,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 16, ShadowDepth = 4, Opacity = 0.3, Color = Colors.Black
            },
        };

        var stack = new StackPanel();

        // ① 상단 고정 토글
        stack.Children.Add(MakeMenuItem(
            isPinned ? "\uE77A" : "\uE718",
            isPinned ? "고정 해제" : "상단 고정",
            TryFindResource("AccentColor") as Brush ?? Brushes.Blue,
            () =>
            {
                // Reloading instead of reusing conv makes the toggle flip the stored value. For
                // example, a conversation pinned elsewhere after the menu opened is unpinned here.
                // If the conversation no longer loads, the click only closes the popup.
                var c = _storage.Load(conversationId);
                if (c != null) { c.Pinned = !c.Pinned; _storage.Save(c); RefreshConversationList(); }
                popup.IsOpen = false;
            }));

        // ② 이름 변경
        stack.Children.Add(MakeMenuItem("\uE8AC", "이름 변경", secondaryText, () => StartRenameConversation(conversationId)));

        // ③ 현재 분류 표시 (Cowork/Code)
        if (_activeTab == "Cowork" || _activeTab == "Code")
        {
            // On the Cowork and Code tabs the category is shown read-only. The row is skipped
            // entirely when the conversation failed to load.
            if (conv != null)
            {
                // A null category is treated as "일반". The defaults below (a generic symbol, the
                // key itself as label, gray) remain when neither lookup finds the key.
                var catKey = conv.Category ?? "일반";
                string catSymbol = "\uE8BD";
                string catLabel = catKey;
                string catColor = "#6B7280";

                var chatCat = ChatCategory.All.FirstOrDefault(c => c.Item1 == catKey);
                // FirstOrDefault on the tuple list yields a tuple of all nulls when nothing
                // matches, so any non-null member means a real entry was found.
                bool hasChatCat = chatCat.Item1 != null || chatCat.Item2 != null || chatCat.Item3 != null || chatCat.Item4 != null;
                // "일반" and keys missing from ChatCategory.All fall through to the active tab's
                // presets, including custom ones. For example, a key that exists only as a preset
                // category takes that preset's symbol, label and color.
                if (hasChatCat && chatCat.Item1 != "일반")
                {
                    catSymbol = chatCat.Item3;
                    catLabel = chatCat.Item2;
                    catColor = chatCat.Item4;
                }
                else
                {
                    var preset = PresetService.GetByTabWithCustom(_activeTab, _settings.Settings.Llm.CustomPresets)
                        .FirstOrDefault(p => p.Category == catKey);
                    if (preset != null)
                    {
                        catSymbol = preset.Symbol;
                        catLabel = preset.Label;
                        catColor = preset.Color;
                    }
                }

                stack.Children.Add(MakeSep());
                var catRow = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    Margin = new Thickness(10, 4, 10, 4),
                };
                // ColorConverter throws on a malformed color string. The conversion runs before
                // either TextBlock is added, so the catch path shows only the label in the primary
                // color, without the icon.
                try
                {
                    var catBrush = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(catColor));
                    catRow.Children.Add(new TextBlock
                    {
                        Text = catSymbol, FontFamily = new FontFamily("Segoe MDL2 Assets"),
                        FontSize = 12, Foreground = catBrush,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 6, 0),
                    });
                    catRow.Children.Add(new TextBlock
                    {
                        Text = catLabel, FontSize = 12, Foreground = primaryText,
                        VerticalAlignment = VerticalAlignment.Center,
                    });
                }
                catch
                {
                    catRow.Children.Add(new TextBlock { Text = catLabel, FontSize = 12, Foreground = primaryText });
                }
                stack.Children.Add(catRow);
            }
        }

        // ④ 카테고리 변경
        if (_activeTab == "Chat")
        {
            // The Chat tab instead lists every ChatCategory entry as a clickable row, with the
            // current one bold and checked.
            stack.Children.Add(MakeSep());
            stack.Children.Add(new TextBlock
            {
                Text = "분류 변경",
                FontSize = 10.5,
                Foreground = secondaryText,
                Margin = new Thickness(10, 4, 0, 4),
                FontWeight = FontWeights.SemiBold,
            });

            // This uses the same "일반" default as above, so an uncategorised conversation shows
            // "일반" as selected.
            string curCategory = conv?.Category ?? "일반";
            var accentBrush = TryFindResource("AccentColor") as Brush ?? Brushes.CornflowerBlue;

            foreach (var (key, label, symbol, bgColor) in ChatCategory.All)
            {
                var capturedKey = key;
                bool isSelected = capturedKey == curCategory;

                var catItem = new Border
                {
                    Background = Brushes.Transparent,
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(10, 7, 10, 7),
                    Margin = new Thickness(0, 1, 0, 1),
                    Cursor = Cursors.Hand,
                };

                var catGrid = new Grid();
                // There are three columns: a fixed 24px icon, a label taking the remaining width,
                // and a fixed 20px slot that holds the check mark only on the selected row.
                catGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
                catGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                catGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });

                var catIcon = new TextBlock
                {
                    Text = symbol, FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 12, Foreground = BrushFromHex(bgColor),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(catIcon, 0);
                catGrid.Children.Add(catIcon);

                var catText = new TextBlock
                {
                    Text = label, FontSize = 12.5, Foreground = primaryText,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontWeight = isSelected ? FontWeights.Bold : FontWeights.Normal,
                };
                Grid.SetColumn(catText, 1);
                catGrid.Children.Add(catText);

                if (isSelected)
                {
                    var check = CreateSimpleCheck(accentBrush);
                    Grid.SetColumn(check, 2);
                    catGrid.Children.Add(check);
                }

                catItem.Child = catGrid;

                // Hover swaps the row background to the theme hover brush, and leaving restores
                // transparent.
                catItem.MouseEnter += (s, _) => { if (s is Border hb) hb.Background = hoverBg; };
                catItem.MouseLeave += (s, _) => { if (s is Border ib) ib.Background = Brushes.Transparent; };
                catItem.MouseLeftButtonUp += (_, _) =>
                {
                    // Writes the chosen key to a freshly loaded copy, saves it and refreshes the
                    // list. Picking the already-selected category still saves.
                    var c = _storage.Load(conversationId);
                    if (c != null) { c.Category = capturedKey; _storage.Save(c); RefreshConversationList(); }
                    popup.IsOpen = false;
                };
                stack.Children.Add(catItem);
            }
        }

        // ⑤ 삭제
        stack.Children.Add(MakeSep());
        // Rename and delete hand off to other methods and, unlike the pin and category rows, do
        // not set popup.IsOpen = false themselves.
        stack.Children.Add(MakeMenuItem("\uE74D", "이 대화 삭제", Brushes.IndianRed, DeleteCurrentConversation));

        menuBorder.Child = stack;
        popup.Child = menuBorder;
        // The popup is opened only after the whole stack is built. It is not kept in a field, so
        // each call builds a new menu.
        popup.IsOpen = true;
    }

    // ─── 대화 검색 ───

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Rebuilds the conversation list on every text change, with no delay between keystrokes.
        RefreshConversationList();
    }

    // ─── 유틸리티 ───

    private static string FormatDate(DateTime dt)
    {
        // Labels are relative to age: under 1 minute "방금 전", then minutes, hours and days up to 7
        // days, and after that month/day. Counts are truncated by the int casts, so 90 minutes ago
        // gives TotalHours 1.5, fails the hour test, passes TotalDays 0.0625 and reads "1시간 전". A
        // future time makes diff negative and reads "방금 전".
        var now = DateTime.Now;
        var diff = now - dt;
        if (diff.TotalMinutes < 1) return "방금 전";
        if (diff.TotalHours < 1) return $"{(int)diff.TotalMinutes}분 전";
        if (diff.TotalDays < 1) return $"{(int)diff.TotalHours}시간 전";
        if (diff.TotalDays < 7) return $"{(int)diff.TotalDays}일 전";
        // The '/' in a custom format string is the current culture's date separator, and the year
        // is dropped.
        return dt.ToString("MM/dd");
    }

    private void UpdateChatTitle()
    {
        // Reads the current conversation under _convLock, the lock RenderMessages also uses. A
        // missing conversation or title clears the header.
        lock (_convLock) { ChatTitle.Text = _currentConversation?.Title ?? ""; }
    }

    /// <summary>대화 내용을 모두 지우고 처음부터 다시 렌더링합니다.</summary>
    private void RenderMessages()
    {
        MessagePanel.Children.Clear();
        ChatConversation? conv;
        // Only the reference is taken under the lock; the message list is enumerated outside it.
        lock (_convLock) { conv = _currentConversation; }
        // A null conversation or one with no messages shows the empty-state placeholder and leaves
        // the panel empty.
        if (conv is null || conv.Messages.Count == 0)
        {
            EmptyState.Visibility = Visibility.Visible;
            return;
        }
        EmptyState.Visibility = Visibility.Collapsed;

        // Replayed messages skip the entry animation. Scrolling to the end is queued at Background
        // priority so it runs after the new bubbles are laid out.
        foreach (var msg in conv.Messages)
        {
            // System messages are stored but never drawn.
            if (msg.Role == "system") continue;
            AddMessageBubble(msg.Role, msg.Content, animate: false, message: msg);
        }

        // 스크롤을 맨 아래로
        Dispatcher.InvokeAsync(() => MessageScroll.ScrollToEnd(), DispatcherPriority.Background);
    }

    /// <summary>
    /// Any role other than "user" goes to the assistant branch. When message is null, the shown
    /// time is the current time and no message object reaches the feedback buttons.
    /// </summary>
    private void AddMessageBubble(string role, string content, bool animate = true, ChatMessage? message = null)
    {
        if (role == "user")
        {
            // User bubbles are right-aligned and capped at 540px, with a wide left margin that
            // keeps them clear of the assistant column.
            var wrapper = new StackPanel
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                MaxWidth = 540,
                Margin = new Thickness(120, 6, 40, 6),
            };

            // CornerRadius takes top-left, top-right, bottom-right, bottom-left, so the small 4px
            // corner is the top-right one, on the side the bubble sits.
            var border = new Border
            {
                Background = TryFindResource("AccentColor") as Brush ?? Brushes.Blue,
                CornerRadius = new CornerRadius(16, 4, 16, 16),
                Padding = new Thickness(16, 10, 16, 10),
                Child = new TextBlock
                {
                    Text = content,
                    FontSize = 13.5,
                    Foreground = Brushes.White,
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight = 21,
                },
            };

            wrapper.Children.Add(border);

            // ── 사용자 메시지 액션 바 (복사 / 편집) ──
            var userActionBar = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Opacity = 0,
                Margin = new Thickness(0, 2, 0, 0),
            };

            var secondaryFgUser = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray;

            userActionBar.Children.Add(CreateActionButton("\uE8C8", "복사", secondaryFgUser, () =>
            {
                // Clipboard errors are swallowed, so a failed copy simply has no effect.
                try { Clipboard.SetText(content); }
                catch (Exception) { }
            }));

            userActionBar.Children.Add(CreateActionButton("\uE70F", "편집", secondaryFgUser, () =>
            {
                // Edit mode receives this bubble's wrapper and the text captured when the bubble
                // was built, not any later version of the message.
                EnterEditMode(wrapper, content);
            }));

            // 시간 + 액션바를 같은 행에 배치
            var timeRow = new Grid { Margin = new Thickness(0, 2, 0, 0) };
            // The timestamp and the action bar go into a Grid with no row or column definitions,
            // so both occupy its single cell.
            timeRow.Children.Add(new TextBlock
            {
                Text = (message?.Timestamp ?? DateTime.Now).ToString("HH:mm"),
                FontSize = 10, Opacity = 0.5,
                Foreground = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0),
            });
            timeRow.Children.Add(userActionBar);

            wrapper.Children.Add(timeRow);

            // 호버 시 액션 바 표시
            wrapper.MouseEnter += (_, _) => userActionBar.Opacity = 1.0;
            // The bar is hidden by Opacity rather than Collapsed, so hovering does not shift the
            // layout, and its buttons still take clicks while transparent.
            wrapper.MouseLeave += (_, _) => userActionBar.Opacity = 0.0;

            // 건의사항 8번: 우클릭 → "수정" 메뉴
            wrapper.MouseRightButtonUp += (_, re) =>
            {
                // Marking the event handled stops the right-click from bubbling to parent
                // elements.
                re.Handled = true;
                ShowMessageContextMenu(content, "user");
            };

            // User bubbles get the entry animation after they are fully built and just before they
            // join the panel.
            if (animate) ApplyMessageEntryAnimation(wrapper);
            MessagePanel.Children.Add(wrapper);
        }
        else
        {
            // Assistant replies are left-aligned and take their width limit from
            // GetMessageMaxWidth, not the fixed 540 used for user bubbles.
            var wrapper = new StackPanel
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                MaxWidth = GetMessageMaxWidth(),
                Margin = new Thickness(40, 8, 80, 8),
            };
            if (animate) ApplyMessageEntryAnimation(wrapper);

            // ── 에이전트 이름 + 생각중 표시 (같은 줄) ──
            var agent = GetAgentIdentity();
            // Only the first item (name) and the third item (hex color) of the agent identity are
            // used.
            var (agentName, _, _) = agent;
            var agentBrush = BrushFromHex(agent.Item3);

            var agentRow = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 4),
            };

            var thinkingDot = new TextBlock
            {
                Text = "◆", FontSize = 13,
                Foreground = agentBrush,
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new RotateTransform(0),
            };
            // The diamond spins only for newly added replies. The animation has no repeat setting,
            // so it turns once over 1.2 seconds and stops; replayed replies show it still.
            if (animate)
            {
                var spinAnim = new System.Windows.Media.Animation.DoubleAnimation
                {
                    From = 0, To = 360,
                    Duration = TimeSpan.FromSeconds(1.2),
                    EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut },
                };
                thinkingDot.RenderTransform.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, spinAnim);
            }

            agentRow.Children.Add(thinkingDot);
            agentRow.Children.Add(new TextBlock
            {
                Text = agentName,
                FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = agentBrush,
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            });

            wrapper.Children.Add(agentRow);

            // ── 말풍선: 마크다운 렌더링 ──
            var baseApp = Application.Current as App;
            // File-path highlighting is a static switch on the renderer, set before each render
            // from current settings. It defaults to on when the app or its settings are
            // unavailable.
            MarkdownRenderer.EnableFilePathHighlight = baseApp?.SettingsService?.Settings.Llm.EnableFilePathHighlight ?? true;
            var primaryFg = TryFindResource("PrimaryText") as Brush ?? Brushes.White;
            var secondaryFg = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray;
            var accentFg = TryFindResource("AccentColor") as Brush ?? Brushes.Blue;
            var surfaceBg = TryFindResource("HintBackground") as Brush ?? Brushes.DarkGray;

            // The markdown panel is drawn with the theme's primary, secondary, accent and hint
            // brushes, each with a fixed fallback.
            var mdPanel = MarkdownRenderer.Render(content, primaryFg, secondaryFg, accentFg, surfaceBg);
            mdPanel.Margin = new Thickness(0, 0, 0, 4);
            wrapper.Children.Add(mdPanel);

            // 액션 바: 복사 / 다시 생성 / 수정 후 재시도 / 시간
            var actionBar = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(0, 6, 0, 0),
            };

            // All buttons share this foreground. The regenerate button starts RegenerateLastAsync
            // and discards the task, so the click returns at once and the task's outcome is not
            // observed here.
            var btnFg = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray;
            var hoverBtnFg = new SolidColorBrush(Color.FromRgb(139, 144, 176));

            // 복사 버튼
            actionBar.Children.Add(CreateActionButton("\uE8C8", "복사", btnFg,
                () => { try { Clipboard.SetText(content); } catch (Exception) { } }));

            // 다시 생성 버튼
            actionBar.Children.Add(CreateActionButton("\uE72C", "다시 생성", btnFg,
                () => _ = RegenerateLastAsync()));

            // 수정 후 재시도 버튼
            actionBar.Children.Add(CreateActionButton("\uE70F", "수정 후 재시도", btnFg,
                () => ShowRetryWithFeedbackInput()));

            // 건의사항 1번: 피드백 버튼 + 메모 입력 연동
            AddLinkedFeedbackButtons(actionBar, btnFg, message);

            // 시간 표시
            actionBar.Children.Add(new TextBlock
            {
                Text = (message?.Timestamp ?? DateTime.Now).ToString("HH:mm"),
                FontSize = 10, Opacity = 0.5,
                Foreground = btnFg,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
            });

            // This action bar stays visible, unlike the hover-only bar on user bubbles.
            wrapper.Children.Add(actionBar);

            // 건의사항 8번: 우클릭 컨텍스트 메뉴
            wrapper.MouseRightButtonUp += (_, re) =>
            {
                re.Handled = true;
                ShowMessageContextMenu(content, "assistant");
            };
            MessagePanel.Children.Add(wrapper);
        }
    }

    private string GetCheckStyle()
    {
        // The theme name is compared case-insensitively. A null theme counts as "system", unknown
        // names fall back to "circle", and for example "Nord" maps to "diamond".
        var theme = (_settings.Settings.Launcher.Theme ?? "system").ToLowerInvariant();
        return theme switch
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
            _ => "circle",
        };
    }

    /// <summary>
    /// An explicit brush wins over the AccentColor resource, which wins over CornflowerBlue.
    /// </summary>
    private FrameworkElement CreateCheckIcon(bool isChecked, Brush? accentBrush = null)
    {
        var color = accentBrush
            ?? TryFindResource("AccentColor") as Brush
            ?? Brushes.CornflowerBlue;
        if (isChecked) return CreateSimpleCheck(color);

        // Unchecked rows get a transparent 14x14 box with the same 10px right margin as the
        // default-size check mark, so labels line up whether or not a row is checked.
        var emptySpace = new System.Windows.Shapes.Rectangle { Width = 14, Height = 14 };
        emptySpace.Fill = Brushes.Transparent;
        emptySpace.Margin = new Thickness(0, 0, 10, 0);
        return emptySpace;
    }

    // ─── 마이크로 애니메이션 유틸리티 ───

    /// <summary>요소의 ScaleTransform(또는 TransformGroup 내부)에 스케일 애니메이션을 적용합니다.</summary>
    private static void AnimateScale(FrameworkElement el, double from, double to, int ms,
        System.Windows.Media.Animation.IEasingFunction ease)
    {
        // Uses the first ScaleTransform found, either directly or inside a TransformGroup. An
        // element without one is left unchanged.
        System.Windows.Media.ScaleTransform? scaleTx = null;

        if (el.RenderTransform is System.Windows.Media.TransformGroup tg)
            scaleTx = tg.Children.OfType<System.Windows.Media.ScaleTransform>().FirstOrDefault();
        else if (el.RenderTransform is System.Windows.Media.ScaleTransform st)
            scaleTx = st;

        if (scaleTx is null) return;

        // One animation object drives both axes, so scaling is uniform. Starting it replaces any
        // animation already running on those properties.
        var anim = new System.Windows.Media.Animation.DoubleAnimation(from, to, TimeSpan.FromMilliseconds(ms))
        {
            EasingFunction = ease,
        };
        scaleTx.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, anim);
        scaleTx.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, anim);
    }

    /// <summary>UI 요소에 마우스 호버 스케일 애니메이션을 적용합니다.
    /// 주의: 요소의 RenderTransform에 ScaleTransform이 있어야 합니다.</summary>
    private static void ApplyHoverScaleAnimation(FrameworkElement element, double hoverScale = 1.08)
    {
        System.Windows.Media.ScaleTransform? scaleTransform = null;

        element.Loaded += (_, _) =>
        {
            // TransformGroup 또는 단일 ScaleTransform에서 찾기
            if (element.RenderTransform is System.Windows.Media.TransformGroup tg)
                scaleTransform = tg.Children.OfType<System.Windows.Media.ScaleTransform>().FirstOrDefault();
            else if (element.RenderTransform is System.Windows.Media.ScaleTransform st)
                scaleTransform = st;
        };

        // Entering always starts from 1.0 and leaving from hoverScale, whatever the current scale
        // is. With the default 1.08 the element grows 8% in 130ms and shrinks back in 160ms.
        element.MouseEnter += (_, _) =>
            AnimateScale(element, 1.0, hoverScale, 130, SpringEasing(Axi.Anim.SpringMediumF));

        element.MouseLeave += (_, _) =>
            AnimateScale(element, hoverScale, 1.0, 160, SpringEasing(Axi.Anim.SpringMediumF));
    }

    /// <summary>UI 요소에 마우스 호버 바운스(위아래)를 적용합니다.</summary>
    private static void ApplyHoverBounceAnimation(FrameworkElement element, double bounceY = -2.5)
    {
        TranslateTransform? offsetTransform = null;

        element.Loaded += (_, _) =>
        {
            // offsetTransform stays null until Loaded, so hovering earlier does nothing because of
            // the null-conditional calls below.
            offsetTransform = new TranslateTransform(0, 0);
            // 기존 트랜스폼이 TransformGroup이면 추가, 아니면 새로 생성
            if (element.RenderTransform is System.Windows.Media.TransformGroup tg)
            {
                // ScaleTransform 뒤에 추가 (Scale 먼저 적용 후 Translate)
                tg.Children.Add(offsetTransform);
            }
            else
            {
                var existingScale = element.RenderTransform;
                var group = new System.Windows.Media.TransformGroup();
                // The current transform, which is the identity transform when none was set, is
                // cloned into a new group ahead of the offset. An existing TranslateTransform is
                // dropped in favour of the new one.
                if (existingScale != null && !(existingScale is TranslateTransform))
                    group.Children.Add(((System.Windows.Media.GeneralTransform)existingScale.Clone()) is System.Windows.Media.Transform t ? t : new System.Windows.Media.ScaleTransform(1, 1));
                group.Children.Add(offsetTransform);
                element.RenderTransform = group;
            }
        };

        element.MouseEnter += (_, _) =>
        {
            // A negative bounceY moves the element up, 2.5px by default, over 130ms. Leaving
            // returns it to 0 over 160ms.
            var anim = new System.Windows.Media.Animation.DoubleAnimation(0, bounceY, TimeSpan.FromMilliseconds(130))
            {
                EasingFunction = SpringEasing(Axi.Anim.SpringMediumF),
            };
            offsetTransform?.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, anim);
        };

        element.MouseLeave += (_, _) =>
        {
            var anim = new System.Windows.Media.Animation.DoubleAnimation(bounceY, 0, TimeSpan.FromMilliseconds(160))
            {
                EasingFunction = SpringEasing(Axi.Anim.SpringMediumF),
            };
            offsetTransform?.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, anim);
        };
    }

    /// <summary>간단한 체크마크 아이콘 (회전 애니메이션 없음).</summary>
    private static FrameworkElement CreateSimpleCheck(Brush color, double size = 14)
    {
        // Coordinates are fractions of size, so size 14 gives "M 2.1 7 L 5.6 10.5 L 11.9 3.92".
        // Invariant formatting keeps the period as decimal point, which Geometry.Parse needs on
        // cultures that write commas.
        var path = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse(FormattableString.Invariant($"M {size*0.15} {size*0.5} L {size*0.4} {size*0.75} L {size*0.85} {size*0.28}")),
            Stroke = color,
            StrokeThickness = 2,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Width = size, Height = size,
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        return path;
    }

    /// <summary>메뉴 아이템에 마우스 오버 효과.</summary>
    private static void ApplyMenuItemHover(Border item)
    {
        var originalBg = item.Background?.Clone() ?? Brushes.Transparent;
        if (originalBg.CanFreeze) originalBg.Freeze();

        // Any RenderTransform set earlier on the item is replaced by a fresh ScaleTransform. The
        // centered origin makes the item grow about its middle.
        item.RenderTransformOrigin = new Point(0.5, 0.5);
        item.RenderTransform = new ScaleTransform(1.0, 1.0);

        item.MouseEnter += (_, _) =>
        {
            // RenderTransform is re-read on each event, so hover does nothing if it was later
            // replaced by something other than a ScaleTransform. Entering grows the item to 1.06
            // in 130ms, and leaving returns it to 1.0 in 160ms.
            var scale = item.RenderTransform as ScaleTransform;
            if (scale != null)
            {
                var easeFn = SpringEasing(Axi.Anim.SpringMediumF);
                var animDur = TimeSpan.FromMilliseconds(130);
                // Micro-scale
                scale.BeginAnimation(ScaleTransform.ScaleXProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(1.0, 1.06, animDur) { EasingFunction = easeFn });
                scale.BeginAnimation(ScaleTransform.ScaleYProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(1.0, 1.06, animDur) { EasingFunction = easeFn });
            }
        };
        item.MouseLeave += (_, _) =>
        {
            var scale = item.RenderTransform as ScaleTransform;
            if (scale != null)
            {
                var easeFn = SpringEasing(Axi.Anim.SpringMediumF);
                var animDur = TimeSpan.FromMilliseconds(160);
                scale.BeginAnimation(ScaleTransform.ScaleXProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(1.06, 1.0, animDur) { EasingFunction = easeFn });
                scale.BeginAnimation(ScaleTransform.ScaleYProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(1.06, 1.0, animDur) { EasingFunction = easeFn });
            }
        };
    }
}
