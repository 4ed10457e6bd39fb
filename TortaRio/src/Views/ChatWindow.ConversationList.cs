/*
 * Builds the sidebar's list of saved conversations in code as WPF elements.
 * RefreshConversationList loads metadata for every stored conversation and resolves each topic's
 * icon and color. It then keeps only the active tab's entries, applies the topic and search
 * filters, and passes the result to RenderConversationList, which groups it by day and shows one
 * page plus a load-more button. Each row built by AddConversationItem can switch to its
 * conversation, rename it inline or open its menu, and switching calls RefreshConversationList
 * again so the highlight follows the new selection. The current conversation is read and replaced
 * under _convLock, and _pendingConversations carries the full list from rendering to the load-more
 * click.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using TortaRio.Models;
using TortaRio.Services;

namespace TortaRio.Views;

public partial class ChatWindow : Window
{
    /// <summary>대화 목록을 갱신합니다 (외부에서 호출 가능)</summary>
    public void RefreshConversationList()
    {
        // Loads metadata for conversations of every tab; the tab filter is applied only after each
        // entry has been mapped.
        List<ChatConversation> all = _storage.LoadAllMeta();

        // 주제 색상 매핑: 기본 Cowork/Code/Chat + 사용자 정의 주제 포함
        IEnumerable<TopicPreset> allPresets = PresetService.GetByTabWithCustom("Cowork", Llm.CustomPresets)
            .Concat(PresetService.GetByTabWithCustom("Code", Llm.CustomPresets))
            .Concat(PresetService.GetByTabWithCustom("Chat", Llm.CustomPresets));
        // Keys compare case-insensitively, and TryAdd keeps the first preset seen for a category,
        // so on a duplicate the Cowork preset wins over Code and Code wins over Chat.
        var presetMap = new Dictionary<string, (string Symbol, string Color)>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in allPresets) presetMap.TryAdd(p.Category, (p.Symbol, p.Color));

        List<ConversationMeta> items = all.Select(c =>
        {
            // ChatCategory is tried first; the preset map is consulted only when ChatCategory
            // returns its generic fallback pair for a category other than "일반", so topics it does
            // not know, such as custom presets, can still get their own icon and color.
            var symbol = ChatCategory.GetSymbol(c.Category);
            var color = ChatCategory.GetColor(c.Category);

            // ChatCategory에서 "일반" 폴백 반환 시 프리셋에서 직접 조회
            if (symbol == "\uE8BD" && color == "#6B7280" && c.Category != "일반")
            {
                // A category found in neither source keeps the fallback pair.
                if (presetMap.TryGetValue(c.Category, out var preset))
                {
                    symbol = preset.Symbol;
                    color = preset.Color;
                }
            }

            // An empty stored Tab counts as "Chat", so such entries appear only under the Chat
            // tab; a null Preview becomes empty so the search below can call Contains on it.
            return new ConversationMeta
            {
                Id = c.Id,
                Title = c.Title,
                Pinned = c.Pinned,
                Category = c.Category,
                Symbol = symbol,
                ColorHex = color,
                Tab = string.IsNullOrEmpty(c.Tab) ? "Chat" : c.Tab,
                UpdatedAtText = FormatDate(c.UpdatedAt),
                UpdatedAt = c.UpdatedAt,
                Preview = c.Preview ?? "",
                ParentId = c.ParentId,
            };
        }).ToList();

        // 현재 탭에 속한 대화만 표시 (코드↔Cowork/Chat 간 대화가 섞이지 않도록)
        items = items.Where(i => i.Tab == _activeTab).ToList();

        // "__custom__" selects every conversation whose category is "custom_" plus the id of a
        // custom preset that still exists; any other non-empty selection is an exact,
        // case-sensitive match, and an empty one shows everything.
        if (_selectedCategory == "__custom__")
        {
            var customCats = Llm.CustomPresets.Select(c => "custom_" + c.Id).ToHashSet();
            items = items.Where(i => customCats.Contains(i.Category)).ToList();
        }
        else if (!string.IsNullOrEmpty(_selectedCategory))
            items = items.Where(i => i.Category == _selectedCategory).ToList();

        // A null SearchBox gives an empty search and no filtering; a match on either Title or
        // Preview keeps the item, ignoring case, so "report" finds "Quarterly Report".
        var search = SearchBox?.Text?.Trim() ?? "";
        if (!string.IsNullOrEmpty(search))
            items = items.Where(i => i.Title.Contains(search, StringComparison.OrdinalIgnoreCase)
                || i.Preview.Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();

        // Items keep the order storage returned; nothing here sorts them.
        RenderConversationList(items);
    }

    private void RenderConversationList(List<ConversationMeta> items)
    {
        // Clearing the pending list together with the panel means a load-more click from an
        // earlier render can never redraw a stale list.
        ConversationPanel.Children.Clear();
        _pendingConversations = null;

        // When filtering leaves nothing, a placeholder replaces the list and no load-more button
        // is added.
        if (items.Count == 0)
        {
            var placeholder = new TextBlock
            {
                Text = "대화가 없습니다",
                FontSize = 12,
                Foreground = ThemeResourceHelper.Secondary(this),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 20, 0, 0),
            };
            ConversationPanel.Children.Add(placeholder);
            return;
        }

        var today = DateTime.Today;
        // Today's items are placed ahead of older ones whatever their input order, and each group
        // keeps its own internal order.
        var todayItems = items.Where(i => i.UpdatedAt.Date >= today).ToList();
        var olderItems = items.Where(i => i.UpdatedAt.Date < today).ToList();

        // 페이지네이션: 첫 페이지 크기만큼만 표시
        var allGrouped = new List<(string Group, ConversationMeta Item)>();
        foreach (var i in todayItems) allGrouped.Add(("오늘", i));
        foreach (var i in olderItems) allGrouped.Add(("이전", i));

        // Example: with 5 items from today, 30 older ones and a page size of 20, the page shows
        // the 5 from today and 15 older ones, and the button reports 15 remaining.
        var visible = allGrouped.Take(ConversationPageSize).ToList();
        string? lastGroup = null;
        foreach (var (group, item) in visible)
        {
            // Because today's entries come first, at most two headers appear, and "이전" appears
            // only when the page reaches older items.
            if (group != lastGroup)
            {
                AddGroupHeader(group);
                lastGroup = group;
            }
            AddConversationItem(item);
        }

        // "더 보기" 버튼
        if (allGrouped.Count > ConversationPageSize)
        {
            // The whole filtered list is stored, not just the remainder, because the click handler
            // redraws everything from the start.
            _pendingConversations = items;
            AddLoadMoreButton(allGrouped.Count - ConversationPageSize);
        }
    }

    private void AddLoadMoreButton(int remaining)
    {
        var secondaryBrush = ThemeResourceHelper.Secondary(this);
        var accentBrush = ThemeResourceHelper.Accent(this);

        var btn = new Border
        {
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(8),
            Cursor = System.Windows.Input.Cursors.Hand,
            Padding = new Thickness(8, 10, 8, 10),
            Margin = new Thickness(6, 4, 6, 4),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(new TextBlock
        {
            Text = $"더 보기 ({remaining}개 남음)",
            FontSize = 12,
            Foreground = accentBrush,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        btn.Child = stack;
        // On hover the button takes a faint translucent white fill, and leaving restores
        // transparency.
        btn.MouseEnter += (s, _) => { if (s is Border b) b.Background = new SolidColorBrush(Color.FromArgb(18, 255, 255, 255)); };
        btn.MouseLeave += (s, _) => { if (s is Border b) b.Background = Brushes.Transparent; };
        btn.MouseLeftButtonUp += (_, _) =>
        {
            // The pattern both tests for null and captures the list; nulling it first makes a
            // repeated click do nothing, and the Clear also removes this button.
            if (_pendingConversations is { } all)
            {
                _pendingConversations = null;
                ConversationPanel.Children.Clear();
                // Grouping uses the date at click time, so after midnight the split between today
                // and earlier can differ from the one on the first page.
                var today = DateTime.Today;
                var todayItems = all.Where(i => i.UpdatedAt.Date >= today).ToList();
                var olderItems = all.Where(i => i.UpdatedAt.Date < today).ToList();
                if (todayItems.Count > 0)
                {
                    AddGroupHeader("오늘");
                    foreach (var item in todayItems) AddConversationItem(item);
                }
                if (olderItems.Count > 0)
                {
                    AddGroupHeader("이전");
                    foreach (var item in olderItems) AddConversationItem(item);
                }
            }
        };
        ConversationPanel.Children.Add(btn);
    }

    private void AddGroupHeader(string text)
    {
        var header = new TextBlock
        {
            Text = text,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = ThemeResourceHelper.Secondary(this),
            Margin = new Thickness(8, 12, 0, 4),
        };
        ConversationPanel.Children.Add(header);
    }

    private void AddConversationItem(ConversationMeta item)
    {
        bool isSelected;
        // isSelected is fixed when the row is built, so a row's highlight and click behavior
        // change only when the list is rebuilt.
        lock (_convLock) isSelected = _currentConversation?.Id == item.Id;

        // Rows with a ParentId are sub conversations and are indented 16 units from the left.
        bool isSub = !string.IsNullOrEmpty(item.ParentId);
        var border = new Border
        {
            Background = isSelected
                ? new SolidColorBrush(Color.FromArgb(48, 75, 94, 252))
                : Brushes.Transparent,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = isSub
                ? new Thickness(16, 1, 0, 1)
                : new Thickness(0, 1, 0, 1),
            Cursor = System.Windows.Input.Cursors.Hand,
        };

        // The icon column is a fixed 28 wide, the text takes the remaining width, and the last
        // column sizes to the topic button, which takes no space while collapsed.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // 주제 아이콘 색상 — hex 문자열을 브러시로 변환
        Brush iconBrush;
        // A pin overrides the topic color; a hex string that makes HexBrush throw falls back to
        // the accent brush.
        if (item.Pinned) iconBrush = Brushes.Orange;
        else
        {
            try { iconBrush = ThemeResourceHelper.HexBrush(item.ColorHex); }
            catch (Exception) { iconBrush = ThemeResourceHelper.Accent(this); }
        }

        // 서브 대화: 브랜치 아이콘 + 보라색
        var symbol = item.Pinned ? "\uE718" : !string.IsNullOrEmpty(item.ParentId) ? "\uE8A5" : item.Symbol;
        // This runs after the pin check, so a pinned sub conversation shows the pin symbol in the
        // sub-conversation color.
        if (!string.IsNullOrEmpty(item.ParentId))
            iconBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x8B, 0x5C, 0xF6)); // #8B5CF6

        var symbolIcon = new TextBlock
        {
            Text = symbol,
            FontFamily = ThemeResourceHelper.SegoeMdl2,
            FontSize = 13,
            Foreground = iconBrush,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(symbolIcon, 0);
        grid.Children.Add(symbolIcon);

        // 제목/날짜 — 선명한 폰트 색상 적용
        Brush titleColor = ThemeResourceHelper.Primary(this);
        Brush dateColor = ThemeResourceHelper.HintFg(this);

        var textPanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
        };

        // Ellipsis trimming keeps long titles from pushing the topic button out of the row.
        var title = new TextBlock
        {
            Text = item.Title,
            FontSize = 12.5,
            Foreground = titleColor,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

        var date = new TextBlock
        {
            Text = item.UpdatedAtText,
            FontSize = 10,
            Foreground = dateColor,
            Margin = new Thickness(0, 2, 0, 0),
        };

        textPanel.Children.Add(title);
        textPanel.Children.Add(date);
        Grid.SetColumn(textPanel, 1);
        grid.Children.Add(textPanel);

        // 주제 변경 버튼
        var catBtn = new Button
        {
            Content = new TextBlock
            {
                Text = "\uE70F",
                FontFamily = ThemeResourceHelper.SegoeMdl2,
                FontSize = 10,
                Foreground = ThemeResourceHelper.Secondary(this),
            },
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
            Padding = new Thickness(4),
            ToolTip = _activeTab == "Cowork" ? "작업 유형" : "대화 주제 변경",
        };
        var capturedId = item.Id;
        // Opens the same menu that right-click opens, for this row's id.
        catBtn.Click += (_, _) => ShowConversationMenu(capturedId);
        Grid.SetColumn(catBtn, 2);
        grid.Children.Add(catBtn);

        // 선택된 항목에 좌측 강조 바
        if (isSelected)
        {
            // The selected row gets a 2-unit accent bar on its left edge on top of its tinted
            // background.
            border.BorderBrush = ThemeResourceHelper.Accent(this);
            border.BorderThickness = new Thickness(2, 0, 0, 0);
        }

        border.Child = grid;

        // 호버 스케일 애니메이션: 아이템 호버 시 1→1.02배, 나갈 때 원래 크기
        border.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
        // A centered origin makes the scale grow evenly in every direction instead of from the
        // top-left corner.
        border.RenderTransform = new System.Windows.Media.ScaleTransform(1, 1);
        var clickHighlightBrush = new SolidColorBrush(Color.FromArgb(48, 75, 94, 252));
        // The hover tint applies only to unselected rows so the selection tint survives; the topic
        // button is visible only while the pointer is over the row.
        border.MouseEnter += (_, _) =>
        {
            // 호버 배경 (즉시)
            if (!isSelected)
                border.Background = new SolidColorBrush(Color.FromArgb(21, 255, 255, 255));
            catBtn.Visibility = Visibility.Visible;
            // 스케일 업 애니메이션
            if (border.RenderTransform is System.Windows.Media.ScaleTransform st)
            {
                // The animations set only a target value, so each starts from the current scale;
                // leaving halfway through the growth shrinks back from wherever it had reached.
                st.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty,
                    new DoubleAnimation(1.02, TimeSpan.FromMilliseconds(120)));
                st.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty,
                    new DoubleAnimation(1.02, TimeSpan.FromMilliseconds(120)));
            }
        };
        border.MouseLeave += (_, _) =>
        {
            if (!isSelected) border.Background = Brushes.Transparent;
            catBtn.Visibility = Visibility.Collapsed;
            // 원래 크기 복원
            if (border.RenderTransform is System.Windows.Media.ScaleTransform st)
            {
                st.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty,
                    new DoubleAnimation(1.0, TimeSpan.FromMilliseconds(150)));
                st.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty,
                    new DoubleAnimation(1.0, TimeSpan.FromMilliseconds(150)));
            }
        };

        // Switching to this row's conversation, shared by the left and the right click.
        void SwitchToThisConversation()
        {
            // A running stream is cancelled and its timers and live text references cleared
            // before a different conversation is loaded and rendered.
            if (_isStreaming)
            {
                _streamCts?.Cancel();
                _cursorTimer.Stop();
                _typingTimer.Stop();
                _elapsedTimer.Stop();
                _activeStreamText = null;
                _elapsedLabel = null;
                _isStreaming = false;
            }

            // The full conversation is reloaded from storage and nothing changes if it cannot
            // be found; an empty Tab takes the active tab, and _tabConversationId records this
            // conversation as the active tab's current one.
            var conv = _storage.Load(item.Id);
            if (conv != null)
            {
                if (string.IsNullOrEmpty(conv.Tab)) conv.Tab = _activeTab;
                lock (_convLock) _currentConversation = conv;
                _tabConversationId[_activeTab] = conv.Id;
                UpdateChatTitle();
                RenderMessages();
                // Rebuilding the list moves the highlight, since every row's isSelected was
                // fixed at build time; it also replaces this row.
                RefreshConversationList();
            }
        }

        // Pressing the already-selected row starts renaming instead of reloading it.
        border.MouseLeftButtonDown += (_, _) =>
        {
            try
            {
                // 같은 대화 다시 클릭 → 제목 인라인 편집
                if (isSelected)
                {
                    EnterTitleEditMode(title, item.Id, titleColor);
                    return;
                }

                SwitchToThisConversation();
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so the list stays as it was.
                LogService.Error($"대화 전환 오류: {ex.Message}");
            }
        };

        border.MouseRightButtonUp += (_, me) =>
        {
            // Marking the event handled stops it from bubbling to parent elements.
            me.Handled = true;
            // 우클릭한 대화로 전환 후 컨텍스트 메뉴 표시
            if (!isSelected)
                SwitchToThisConversation();
            // The menu is queued at Input priority, so it opens after the current mouse event has
            // finished.
            Dispatcher.BeginInvoke(new Action(() => ShowConversationMenu(item.Id)), DispatcherPriority.Input);
        };

        ConversationPanel.Children.Add(border);
    }

    /// <summary>제목 인라인 편집 모드 진입</summary>
    private void EnterTitleEditMode(TextBlock titleTb, string conversationId, Brush titleColor)
    {
        try
        {
            // The title sits in the row's text StackPanel, and its index is kept so the edit box
            // takes the same slot above the date.
            if (titleTb.Parent is not StackPanel parent) return;
            var idx = parent.Children.IndexOf(titleTb);
            if (idx < 0) return;

            var editBox = new TextBox
            {
                Text = titleTb.Text,
                FontSize = 12.5,
                Foreground = titleColor,
                Background = Brushes.Transparent,
                BorderBrush = ThemeResourceHelper.Accent(this),
                BorderThickness = new Thickness(0, 0, 0, 1),
                CaretBrush = titleColor,
                Padding = new Thickness(0),
                Margin = new Thickness(0),
            };

            parent.Children.RemoveAt(idx);
            parent.Children.Insert(idx, editBox);

            // The flag prevents a double save: Enter commits, then the rebuild or focus change
            // raises LostFocus, which must then do nothing.
            bool committed = false;

            void Commit()
            {
                if (committed) return;
                committed = true;
                // The text is trimmed, and an empty or whitespace-only title cancels the rename
                // and restores the original text.
                var newTitle = editBox.Text.Trim();
                if (!string.IsNullOrEmpty(newTitle))
                {
                    // 대화 제목 저장
                    var conv = _storage.Load(conversationId);
                    if (conv != null)
                    {
                        conv.Title = newTitle;
                        _storage.Save(conv);
                        // After a successful save the whole list is rebuilt, so the edit box is
                        // discarded along with the old row instead of being swapped back.
                        RefreshConversationList();
                    }
                    else
                    {
                        // If the conversation no longer loads, the new title is shown on the row
                        // but not saved.
                        parent.Children.Remove(editBox);
                        titleTb.Text = newTitle;
                        parent.Children.Insert(idx, titleTb);
                    }
                }
                else
                {
                    parent.Children.Remove(editBox);
                    parent.Children.Insert(idx, titleTb);
                }
            }

            editBox.KeyDown += (_, ke) =>
            {
                if (ke.Key == Key.Enter)
                {
                    Commit();
                    ke.Handled = true;
                }
                else if (ke.Key == Key.Escape)
                {
                    // Escape sets the flag before removing the box, so the LostFocus that follows
                    // cannot save the typed text.
                    committed = true;
                    parent.Children.Remove(editBox);
                    parent.Children.Insert(idx, titleTb);
                    ke.Handled = true;
                }
            };

            editBox.LostFocus += (_, _) => Commit();

            // Focusing and then selecting everything means the first keystroke replaces the old
            // title.
            editBox.Focus();
            editBox.SelectAll();
        }
        catch (Exception ex)
        {
            // Errors are logged, which can leave the row in edit mode.
            LogService.Error($"제목 편집 오류: {ex.Message}");
        }
    }
}
