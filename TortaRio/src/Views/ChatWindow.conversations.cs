/*
 * Builds and manages the sidebar list of conversations in the chat window. RefreshConversationList
 * loads stored metadata, resolves each entry's icon and color, and filters by active tab, selected
 * category and search text. It then hands the result to RenderConversationList, which groups
 * entries into today and older, renders one page, and adds a load-more button that holds the full
 * list in _pendingConversations. AddConversationItem builds each row with hover effects,
 * click-to-load, a popup menu and a right-click menu; their actions save through _storage and call
 * RefreshConversationList to rebuild the panel. EnterTitleEditMode swaps a title TextBlock for an
 * inline TextBox and commits the rename to storage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TortaRio.Models;
using TortaRio.Services;

using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;

namespace TortaRio.Views;

// ─── Conversation List Management ───────────────────────────────────────────
public partial class ChatWindow
{
    // ─── Category Management ─────────────────────────────────────────────────

    private int _convMenuSortOrder;

    /// <summary>
    /// Rebuilds the list from scratch on every call, because the panel keeps no incremental state.
    /// The sort actions and the inline rename below call it after saving.
    /// </summary>
    public void RefreshConversationList()
    {
        // Metadata for every stored conversation, across all tabs; tab filtering happens only
        // after the display fields are built.
        var all = _storage.LoadAllMeta();

        // Cowork / Code / Chat 프리셋 카테고리 맵 구성 — 프리셋 대화의 카테고리 타일 기본값 오염 방지
        var presets = PresetService.GetByTabWithCustom("Cowork", _settings.Settings.Llm.CustomPresets)
                         .Concat(PresetService.GetByTabWithCustom("Code", _settings.Settings.Llm.CustomPresets))
                         .Concat(PresetService.GetByTabWithCustom("Chat", _settings.Settings.Llm.CustomPresets));
        // Case-insensitive map from preset category to its symbol and color. TryAdd keeps the
        // first preset seen per category, so when names collide Cowork presets win over Code, and
        // Code wins over Chat.
        var presetMap = new Dictionary<string, (string Symbol, string Color)>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in presets) presetMap.TryAdd(p.Category, (p.Symbol, p.Color));

        var items = all.Select(c =>
        {
            // Known categories resolve here directly; an unknown category gets back the fallback
            // pair that the test below checks for.
            var catSymbol = ChatCategory.GetSymbol(c.Category);
            var catColor = ChatCategory.GetColor(c.Category);
            // ChatCategory가 기본값(일반)을 반환했지만 실제 카테고리가 다른 경우 → Preset에서 복원
            if (catSymbol == "\uE8BD" && catColor == "#6B7280" && c.Category != "일반"
                && presetMap.TryGetValue(c.Category, out var preset))
            {
                // Reached only when the fallback pair came back for a category other than the
                // default one and a preset claims that category; otherwise the fallback icon and
                // color stay.
                catSymbol = preset.Symbol;
                catColor = preset.Color;
            }
            // Flattened view model for rendering. A missing Tab counts as Chat, so entries saved
            // without one appear on the Chat tab, and a null Preview becomes empty so the search
            // filter can call Contains on it.
            return new ConversationMeta
            {
                Id = c.Id,
                Title = c.Title,
                Pinned = c.Pinned,
                Category = c.Category,
                Symbol = catSymbol,
                ColorHex = catColor,
                Tab = string.IsNullOrEmpty(c.Tab) ? "Chat" : c.Tab,
                UpdatedAtText = FormatDate(c.UpdatedAt),
                UpdatedAt = c.UpdatedAt,
                Preview = c.Preview ?? "",
                ParentId = c.ParentId,
            };
        }).ToList();

        // Tab 필터 (Chat/Cowork 간 대화 완전 분리)
        items = items.Where(i => i.Tab == _activeTab).ToList();

        // Category filter
        if (_selectedCategory == "__custom__")
        {
            // 커스텀 카테고리 타일 선택 시 해당 카테고리만 표시
            var customCats = _settings.Settings.Llm.CustomPresets.Select(c => "custom_" + c.Id).ToHashSet();
            // "__custom__" is a sentinel for the custom tile. It matches any category built as
            // custom_ plus a current custom preset's Id, so conversations whose preset no longer
            // exists drop out of this view.
            items = items.Where(i => customCats.Contains(i.Category)).ToList();
        }
        else if (!string.IsNullOrEmpty(_selectedCategory))
        {
            // Any other non-empty selection is an exact, case-sensitive category match; an empty
            // selection skips category filtering entirely.
            items = items.Where(i => i.Category == _selectedCategory).ToList();
        }

        // Search filter
        var search = SearchBox?.Text?.Trim() ?? "";
        // A null SearchBox or blank text yields an empty string, which skips this filter.
        if (!string.IsNullOrEmpty(search))
        {
            // Matches the trimmed text anywhere in the title or preview, ignoring case. The
            // filters run in the order tab, category, search, each narrowing the previous result.
            items = items.Where(i =>
                i.Title.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                i.Preview.Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        // Filtering is finished before rendering, so pagination counts only matching
        // conversations.
        RenderConversationList(items);
    }

    private void RenderConversationList(List<ConversationMeta> items)
    {
        // The panel and the pending list are cleared first, so a load-more button from an earlier
        // render can no longer expand stale data.
        ConversationPanel.Children.Clear();
        _pendingConversations = null;

        // When nothing survives filtering, a single placeholder is shown and _pendingConversations
        // stays null.
        if (items.Count == 0)
        {
            var empty = new TextBlock
            {
                Text = "대화가 없습니다",
                FontSize = 12,
                Foreground = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 20, 0, 0),
            };
            ConversationPanel.Children.Add(empty);
            return;
        }

        // Group by date
        var today = DateTime.Today;
        // 오늘 항목
        var todayItems = items.Where(i => i.UpdatedAt.Date >= today).ToList();
        // 이전 항목
        var olderItems = items.Where(i => i.UpdatedAt.Date < today).ToList();
        // Today's items come first, then older ones, each kept in the order storage returned them.
        // A date later than today also counts as today, because the test is >=.
        var allGroups = new List<(string Group, ConversationMeta Meta)>();
        foreach (var oi in todayItems) allGroups.Add(("오늘", oi));
        foreach (var oi in olderItems) allGroups.Add(("이전", oi));

        // 페이지네이션: 50개씩만 먼저 렌더링
        var page = allGroups.Take(ConversationPageSize).ToList();
        // A header is emitted whenever the group label changes, which happens at most twice, since
        // all today entries precede all older ones.
        string? lastGroup = null;
        foreach (var (grp, meta) in page)
        {
            if (grp != lastGroup)
            {
                AddGroupHeader(grp);
                lastGroup = grp;
            }
            AddConversationItem(meta);
        }

        // 나머지가 있으면 "더 보기" 버튼 추가
        if (allGroups.Count > ConversationPageSize)
        {
            // Stores the filtered list rather than the page, because the load-more handler
            // regroups and re-renders everything instead of appending. With a page size of 50 and
            // 70 matching entries, 50 rows render and the button reads 20 remaining.
            _pendingConversations = items;  // 전체 목록 저장 (더 보기 시 사용)
            AddLoadMoreButton(allGroups.Count - ConversationPageSize);
        }
    }

    /// <summary>50개 초과 대화 시 "더 보기" 버튼 — 클릭하면 나머지 전부 렌더링.</summary>
    private void AddLoadMoreButton(int remaining)
    {
        var accentBrush = TryFindResource("AccentColor") as Brush ?? Brushes.CornflowerBlue;

        var btn = new Border
        {
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(8),
            Cursor = Cursors.Hand,
            Padding = new Thickness(8, 10, 8, 10),
            Margin = new Thickness(6, 4, 6, 4),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
        };
        var panel = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        panel.Children.Add(new TextBlock
        {
            Text = $"더 보기 ({remaining}개 남음)",
            FontSize = 12, Foreground = accentBrush,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        });
        btn.Child = panel;
        // Hover creates a fresh faint white brush each time; leaving restores Transparent.
        btn.MouseEnter += (s, _) => { if (s is Border b) b.Background = new SolidColorBrush(Color.FromArgb(0x12, 0xFF, 0xFF, 0xFF)); };
        btn.MouseLeave += (s, _) => { if (s is Border b) b.Background = Brushes.Transparent; };
        btn.MouseLeftButtonUp += (_, _) =>
        {
            // Null means the list was already expanded or re-rendered. Taking and clearing the
            // field first makes the expansion run once.
            if (_pendingConversations == null) return;
            var all = _pendingConversations;
            _pendingConversations = null;
            // 버튼 제거 후 나머지 전체 렌더
            ConversationPanel.Children.Clear();
            // Recomputes the today/older split from the full list using the current date, and
            // emits each header only if its group is non-empty. The button itself is gone because
            // the panel was cleared.
            var today = DateTime.Today;
            var todayItems = all.Where(i => i.UpdatedAt.Date >= today).ToList();
            var olderItems = all.Where(i => i.UpdatedAt.Date < today).ToList();
            if (todayItems.Count > 0) { AddGroupHeader("오늘"); foreach (var item in todayItems) AddConversationItem(item); }
            if (olderItems.Count > 0) { AddGroupHeader("이전"); foreach (var item in olderItems) AddConversationItem(item); }
        };
        ConversationPanel.Children.Add(btn);
    }

    /// <summary>
    /// Group label row added directly to ConversationPanel, so callers must add headers and items
    /// in display order.
    /// </summary>
    private void AddGroupHeader(string text)
    {
        var header = new TextBlock
        {
            Text = text,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray,
            Margin = new Thickness(8, 12, 0, 4),
        };
        ConversationPanel.Children.Add(header);
    }

    private void AddConversationItem(ConversationMeta item)
    {
        bool isSelected;
        // Reads the current conversation under _convLock, the same lock the rename commit takes
        // when it replaces _currentConversation.
        lock (_convLock) isSelected = _currentConversation?.Id == item.Id;

        // Branch conversations, those with a ParentId, get a 16-pixel left indent.
        bool isBranch = !string.IsNullOrEmpty(item.ParentId);
        var border = new Border
        {
            Background = isSelected
                ? new SolidColorBrush(Color.FromArgb(0x30, 0x4B, 0x5E, 0xFC))
                : Brushes.Transparent,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = isBranch
                ? new Thickness(16, 1, 0, 1)  // 분기 대화: 왼쪽 들여쓰기
                : new Thickness(0, 1, 0, 1),
            Cursor = Cursors.Hand,
        };

        var mainGrid = new Grid();
        // Three columns: a fixed icon width; a star-sized title column that takes the remaining
        // space, so long titles trim with an ellipsis; and an auto-sized column for the menu
        // button.
        mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) }); // category icon
        mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // title
        mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // category change button

        // Category icon with pin override
        Brush catIconBrush;
        // Pinned rows use orange. Otherwise ColorHex is parsed, and a value ColorConverter rejects
        // falls back to the AccentColor resource, or blue.
        if (item.Pinned)
        {
            catIconBrush = Brushes.Orange;
        }
        else
        {
            try { catIconBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(item.ColorHex)); }
            catch { catIconBrush = TryFindResource("AccentColor") as Brush ?? Brushes.Blue; }
        }

        // Glyph priority is pinned, then branch, then category symbol. The purple brush override
        // below applies to every branch, so a pinned branch shows the pin glyph in purple.
        string symbol = item.Pinned ? "\uE718" : (!string.IsNullOrEmpty(item.ParentId) ? "\uE8A5" : item.Symbol);
        // 분기 대화: 보라색 포크 아이콘
        if (!string.IsNullOrEmpty(item.ParentId))
            catIconBrush = new SolidColorBrush(Color.FromRgb(0x8B, 0x5C, 0xF6));
        var catIcon = new TextBlock
        {
            Text = symbol,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 13,
            Foreground = catIconBrush,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        Grid.SetColumn(catIcon, 0);
        mainGrid.Children.Add(catIcon);

        // Title + date column
        var titleColor = TryFindResource("PrimaryText") as Brush ?? Brushes.White;
        var dateColor = TryFindResource("HintText") as Brush ?? Brushes.DarkGray;

        var textStack = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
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
        textStack.Children.Add(title);
        textStack.Children.Add(date);
        Grid.SetColumn(textStack, 1);
        mainGrid.Children.Add(textStack);

        // 카테고리 변경 버튼 (▼) — Cowork 탭에서는 툴팁이 "작업 유형"
        var catBtn = new Button
        {
            Content = new TextBlock
            {
                Text = "\uE70F", // ChevronDown
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 10,
                Foreground = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray,
            },
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Visibility = Visibility.Hidden,
            Padding = new Thickness(4),
            ToolTip = _activeTab == "Cowork" ? "작업 유형" : "대화 주제 변경",
        };

        // Copies the id for the click handler, which reloads the conversation from storage on each
        // click rather than trusting the render-time meta.
        var capturedId = item.Id;
        catBtn.Click += (_, _) =>
        {
            // Cowork 탭 + 채팅 프리셋의 경우 → 카테고리 기능 없음 안내
            var currentConv = _storage.Load(capturedId);
            // A Cowork conversation whose category is one of the predefined ones gets only an
            // informational toast, and no menu opens.
            if (currentConv?.Tab == "Cowork"
                && ChatCategory.GetPredefined(currentConv.Category) != null)
            {
                ShowToast("Cowork에서는 카테고리 대신 작업 디렉토리가 프로젝트 구분에 사용됩니다.",
                    LucideIcons.Info);
                return;
            }

            // ContextMenu 대신 Popup 사용 (TrayMenu와 동일한 방식, 항상 클릭 가능)
            var popup = new System.Windows.Controls.Primitives.Popup
            {
                PlacementTarget = catBtn,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                StaysOpen = false,
                AllowsTransparency = true,
                PopupAnimation = System.Windows.Controls.Primitives.PopupAnimation.Fade,
            };

            // 메뉴 케이스 (둥근 코너 + 그림자)
            var menuCase = new Border
            {
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(4),
                MinWidth = 150,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 16, ShadowDepth = 4, Opacity = 0.35,
                    Direction = 270, Color = Colors.Black,
                },
            };
            // Resource references let the menu follow theme changes; a failure to bind is ignored
            // so the menu still opens.
            try { menuCase.SetResourceReference(Border.BackgroundProperty, "WindowBackground"); } catch { }
            try { menuCase.SetResourceReference(Border.BorderBrushProperty, "BorderColor"); } catch { }

            var itemPanel = new StackPanel();

            // 항목 생성 헬퍼
            Border MenuItem(string symbol, string label, Action onClick, Brush? fg = null)
            {
                // Local helper that builds one menu row. It captures popup, so each row closes
                // this popup before running its action, and it marks the mouse-up as handled.
                var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                row.Children.Add(new TextBlock
                {
                    Text = symbol, FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 11, Width = 18,
                    Foreground = fg ?? TryFindResource("SecondaryText") as Brush ?? Brushes.Gray,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                });
                row.Children.Add(new TextBlock
                {
                    Text = label, FontSize = 11.5,
                    Foreground = fg ?? TryFindResource("PrimaryText") as Brush ?? Brushes.White,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                });
                var border = new Border
                {
                    Background = Brushes.Transparent, CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(2, 1, 2, 1),
                    Cursor = Cursors.Hand, Child = row,
                };
                border.MouseEnter += (s, e) => { if (s is Border b) b.Background = new SolidColorBrush(Color.FromArgb(0x20, 0x4B, 0x5E, 0xFC)); };
                border.MouseLeave += (s, e) => { if (s is Border b) b.Background = Brushes.Transparent; };
                border.MouseLeftButtonUp += (_, e) =>
                {
                    popup.IsOpen = false;
                    onClick();
                    e.Handled = true;
                };
                return border;
            }

            // Thin divider appended straight to itemPanel, so the order of calls decides where it
            // appears.
            void Separator() => itemPanel.Children.Add(new Border
            {
                Height = 1, Margin = new Thickness(6, 4, 6, 4),
                Background = TryFindResource("BorderColor") as Brush ?? Brushes.Gray,
                Opacity = 0.2,
            });

            // ── 대화 관리 항목 ──
            var convConv = _storage.Load(capturedId);

            // 1. 이름 변경
            itemPanel.Children.Add(MenuItem("\uE8AC", "이름 변경", () => StartRename(capturedId), TryFindResource("AccentColor") as Brush));

            // 2. 보관소로 옮기기 (분기 대화는 제외)
            if (string.IsNullOrEmpty(item.ParentId))
                itemPanel.Children.Add(MenuItem("\uE7B8", "보관소로 옮기기",
                    () => { MoveConversationToArchive(capturedId); }));

            // 3. 로컬 히스토리 폴더로 복사 (LocalEngine 모드 전용)
            bool isLocalAiMode = _settings.Settings.Llm.Service == "LocalEngine";
            // Offered only when the configured LLM service is LocalEngine. The async export is
            // started and its task discarded, so its errors are not observed here.
            if (isLocalAiMode)
                itemPanel.Children.Add(MenuItem("\uE8B5", "로컬 히스토리 폴더로 복사",
                    () => _ = ExportThisConversationToLocalHistoryAsync(capturedId)));

            // 4. Export
            itemPanel.Children.Add(MenuItem("\uE74B", "내보내기", () => ShowSaveDialog(capturedId)));

            Separator();

            // ── 정렬 항목 ──
            itemPanel.Children.Add(MenuItem("\uE8FD", "상단으로 정렬", () =>
            {
                // Top sort stamps PinOrder with the next value of the shared counter, a window
                // field that starts at zero, so values restart with each window instance. If the
                // counter is 0, this gives 1.
                var conv = _storage.Load(capturedId); if (conv == null) return;
                conv.PinOrder = ++_convMenuSortOrder; _storage.Save(conv); RefreshConversationList();
                ShowToast("'" + Helpers.Truncate(conv.Title, 12) + "' 상단 정렬됨", LucideIcons.Pin);
            }));
            itemPanel.Children.Add(MenuItem("\uE74A", "하단으로 정렬", () =>
            {
                var conv = _storage.Load(capturedId); if (conv == null) return;
                // Shares the counter with top sorting, so successive bottom moves get strictly
                // decreasing values: a counter of 3 then 4 gives int.MaxValue − 4, then
                // int.MaxValue − 5.
                conv.PinOrder = int.MaxValue - (++_convMenuSortOrder); _storage.Save(conv); RefreshConversationList();
                ShowToast("'" + Helpers.Truncate(conv.Title, 12) + "' 하단 정렬됨", LucideIcons.ChevronDown);
            }));

            Separator();

            // ── 삭제 ──
            itemPanel.Children.Add(MenuItem("\uE74D", "삭제", () => ConfirmDeleteConversation(capturedId),
                Brushes.IndianRed));

            menuCase.Child = itemPanel;
            popup.Child = menuCase;
            // The popup is rebuilt on every click, and because StaysOpen is false it closes when
            // the user clicks elsewhere.
            popup.IsOpen = true;
        };
        Grid.SetColumn(catBtn, 2);
        mainGrid.Children.Add(catBtn);

        // Selected border highlight
        if (isSelected)
        {
            // The selected row keeps its tinted background and also gets a 2-pixel accent bar on
            // the left.
            border.BorderBrush = TryFindResource("AccentColor") as Brush ?? Brushes.CornflowerBlue;
            border.BorderThickness = new Thickness(2, 0, 0, 0);
        }

        border.Child = mainGrid;

        border.RenderTransformOrigin = new Point(0.5, 0.5);
        border.RenderTransform = new ScaleTransform(1, 1);
        var hoverBrush = new SolidColorBrush(Color.FromArgb(0x30, 0x4B, 0x5E, 0xFC));
        // Hover tints only unselected rows but always reveals the menu button. Using Hidden rather
        // than Collapsed keeps the auto column's width reserved, so titles don't reflow.
        border.MouseEnter += (s, _) => { if (s is Border b && !isSelected) b.Background = hoverBrush; catBtn.Visibility = Visibility.Visible; };
        border.MouseLeave += (s, _) => { if (s is Border b && !isSelected) b.Background = Brushes.Transparent; catBtn.Visibility = Visibility.Hidden; };
        // Handled is set before the await so the press does not bubble further. Loading uses
        // item.Id from the render-time meta.
        border.MouseLeftButtonDown += async (_, e) => { e.Handled = true; await LoadConversation(item.Id); };

        // Right-click context menu for rename/delete
        border.MouseRightButtonUp += (s, e) =>
        {
            // Each right-click builds a new ContextMenu with rename, delete, archive and export,
            // routed to the same helpers the popup uses. Unlike the popup, this menu lists archive
            // for branches too.
            var menu = new ContextMenu();
            var renameItem = new MenuItem { Header = "이름 변경" };
            renameItem.Click += (_, _) => StartRename(item.Id);
            var deleteItem = new MenuItem { Header = "삭제" };
            deleteItem.Click += (_, _) => ConfirmDeleteConversation(item.Id);
            var archiveItem = new MenuItem { Header = "보관소로 옮기기" };
            archiveItem.Click += (_, _) => MoveConversationToArchive(item.Id);
            var saveItem = new MenuItem { Header = "내보내기..." };
            saveItem.Click += (_, _) => ShowSaveDialog(item.Id);
            menu.Items.Add(renameItem);
            menu.Items.Add(deleteItem);
            menu.Items.Add(new Separator());
            menu.Items.Add(archiveItem);
            menu.Items.Add(saveItem);
            menu.IsOpen = true;
        };

        ConversationPanel.Children.Add(border);
    }

    /// <summary>
    /// 대화 제목을 인라인으로 편집하는 헬퍼 메서드.
    /// 더블클릭 등으로 호출하면 현재 위치에서 TextBox로 전환하여 바로 편집 가능.
    /// </summary>
    private void EnterTitleEditMode(TextBlock titleTb, string conversationId, Brush titleColor)
    {
        // Any exception while swapping controls is logged, and the title is left as it stood.
        try
        {
            // 현재 titleTb의 부모(StackPanel)와 인덱스 파악
            if (titleTb.Parent is not StackPanel parent) return;
            // The same index is reused on commit and cancel, so editing relies on the parent's
            // children not shifting while the TextBox is shown.
            int idx = parent.Children.IndexOf(titleTb);
            if (idx < 0) return;

            var editBox = new TextBox
            {
                Text = titleTb.Text,
                FontSize = 12.5,
                Foreground = titleColor,
                Background = Brushes.Transparent,
                BorderBrush = TryFindResource("AccentColor") as Brush ?? Brushes.Blue,
                BorderThickness = new Thickness(0, 0, 0, 1),
                CaretBrush = titleColor,
                Padding = new Thickness(0),
                Margin = new Thickness(0)
            };

            // titleTb 위치에 TextBox 삽입
            parent.Children.RemoveAt(idx);
            // The TextBox takes the TextBlock's exact slot. The TextBlock object itself is kept
            // and reinserted afterwards, not rebuilt.
            parent.Children.Insert(idx, editBox);

            // 완료 처리 (Enter 또는 포커스 아웃)
            bool committed = false;
            void Commit()
            {
                // The flag guards against a second save. Enter commits, and removing the TextBox
                // can then raise LostFocus, which finds the flag already set and returns.
                if (committed) return;
                committed = true;
                try
                {
                    var newTitle = editBox.Text.Trim();
                    var conv = _storage.Load(conversationId);
                    // A blank or whitespace title, or a conversation no longer in storage, saves
                    // nothing, and the old text is restored.
                    if (!string.IsNullOrWhiteSpace(newTitle) && conv != null)
                    {
                        conv.Title = newTitle;
                        _storage.Save(conv);
                        // Replaces the in-memory current conversation under _convLock, so the open
                        // conversation object carries the new title.
                        lock (_convLock) { if (_currentConversation?.Id == conversationId) _currentConversation = conv; }
                    }
                    // 원래 TextBlock 복원 및 텍스트 갱신
                    parent.Children.RemoveAt(idx);
                    parent.Children.Insert(idx, titleTb);
                    if (!string.IsNullOrWhiteSpace(newTitle))
                        titleTb.Text = newTitle;
                    // Rebuilds the whole list, replacing the restored TextBlock with freshly built
                    // rows.
                    RefreshConversationList();
                }
                catch (Exception ex) { LogService.Error($"제목 저장 오류: {ex.Message}"); }
            }

            editBox.KeyDown += (_, ke) =>
            {
                if (ke.Key == Key.Enter) { Commit(); ke.Handled = true; }
                // Escape sets the flag before restoring, so the LostFocus raised by removing the
                // TextBox does not save.
                if (ke.Key == Key.Escape)
                {
                    // 취소 — 원래 TextBlock 복원
                    committed = true;
                    parent.Children.RemoveAt(idx);
                    parent.Children.Insert(idx, titleTb);
                }
            };
            editBox.LostFocus += (_, _) => Commit();

            // Focusing and selecting all lets typing replace the old title immediately.
            editBox.Focus();
            editBox.SelectAll();
        }
        catch (Exception ex)
        {
            LogService.Error($"제목 편집 오류: {ex.Message}");
        }
    }
}
