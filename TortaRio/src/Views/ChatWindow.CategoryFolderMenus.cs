/*
 * Builds the chat window's category dropdown, window chrome buttons, tab switching and the recent
 * work folder menu. Each category popup item writes `_selectedCategory` and then calls
 * UpdateCategoryLabel, which turns that key back into a label and icon. UpdateTabUI changes
 * tab-specific panels and then calls SwitchToTabConversation. That method saves the current
 * conversation and loads or creates the one for `_activeTab`, touching `_currentConversation` only
 * inside `_convLock`. The folder menu lists allowed, existing recent folders; choosing one calls
 * SetWorkFolder, and right-clicking offers open, copy and remove actions. LoadConversationSettings
 * copies the current conversation's permission, data usage and mood into the window's working
 * state.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.Themes;
using TortaRio.Handlers;
using TortaRio.ViewModels;
using Forms = System.Windows.Forms;
using Annotations = System.Runtime.InteropServices;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Colors = System.Windows.Media.Colors;
using FontFamily = System.Windows.Media.FontFamily;
using FormsCursor = System.Windows.Forms.Cursor;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using LinearGradientBrush = System.Windows.Media.LinearGradientBrush;
using MatrixTransform = System.Windows.Media.MatrixTransform;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Rectangle = System.Windows.Shapes.Rectangle;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using UserControl = System.Windows.Controls.UserControl;

namespace TortaRio.Views;

public partial class ChatWindow
{
    // ─── 작업 카테고리 선택 ────────────────────────────────────────────────

    /// <summary>
    /// 카테고리 드롭다운 메뉴를 팝업으로 표시합니다.
    /// Popup을 사용하여 입력 바 외부에서도 전체 메뉴가 보이도록 합니다.
    /// </summary>
    private void BtnCategoryDrop_Click(object sender, RoutedEventArgs e)
    {
        // Each brush is looked up in the current theme resources, with a fixed fallback so the
        // menu still draws when the theme lacks a key. A new popup is built on every click, so the
        // selection marks always reflect the current `_selectedCategory`, and StaysOpen false
        // closes it on an outside click.
        var bgBrush = TryFindResource("LauncherBackground") as Brush ?? new SolidColorBrush(Color.FromRgb(26, 27, 46));
        var borderBrush = TryFindResource("BorderColor") as Brush ?? Brushes.Gray;
        var itemFgBrush = TryFindResource("PrimaryText") as Brush ?? Brushes.White;
        var secondFgBrush = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray;
        var itemHoverBrush = TryFindResource("ItemHoverBackground") as Brush
            ?? new SolidColorBrush(Color.FromArgb(30, 255, 255, 255));
        var accentBrush = TryFindResource("AccentColor") as Brush ?? Brushes.CornflowerBlue;

        // Popup 생성 — 입력 바 밖에서도 전체 메뉴 표시
        var popup = new System.Windows.Controls.Primitives.Popup
        {
            StaysOpen = false,
            AllowsTransparency = true,
            PopupAnimation = System.Windows.Controls.Primitives.PopupAnimation.Fade,
            PlacementTarget = BtnCategoryDrop,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Top,
            HorizontalOffset = 0,
            VerticalOffset = 4,
        };

        // Rounded, shadowed card that holds the item stack, at least 180 wide, shown above
        // BtnCategoryDrop with a 4 pixel vertical offset.
        var panel = new Border
        {
            Background = bgBrush,
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(6),
            MinWidth = 180,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 16, ShadowDepth = 4, Opacity = 0.3,
                Color = System.Windows.Media.Colors.Black,
            },
        };

        var stack = new StackPanel();

        // "전체 보기" 항목 — 현재 탭에 맞는 텍스트
        string allLabel = _activeTab switch
        {
            "Cowork" => "모든 작업",
            "Code" => "모든 작업",
            _ => "모든 주제",
        };
        // The "all" item counts as selected when `_selectedCategory` is null or empty, and
        // clicking it stores "". UpdateCategoryLabel reads that value as no category.
        stack.Children.Add(BuildDropdownItem(
            "\uE8BD", allLabel, secondFgBrush,
            isSelected: string.IsNullOrEmpty(_selectedCategory),
            onClick: () =>
            {
                // Every item's click follows the same order: store the key, refresh the label,
                // then close the popup.
                _selectedCategory = "";
                UpdateCategoryLabel();
                popup.IsOpen = false;
            }));

        // 구분선
        stack.Children.Add(BuildDropdownSeparator());

        // 카테고리 목록 — 탭에 맞는 프리셋
        if (_activeTab is "Cowork" or "Code")
        {
            // Cowork and Code list categories from the tab's presets, with the user's custom
            // presets from settings merged in by PresetService.
            var presets = PresetService.GetByTabWithCustom(_activeTab, _settings.Settings.Llm.CustomPresets);
            // HashSet.Add returns false for a repeated category, so only the first built-in preset
            // of each category becomes an item. For example, two presets in category "docs" give
            // one entry that uses the first preset's symbol, label and color.
            var seenCategories = new HashSet<string>();
            foreach (var p in presets)
            {
                // 빌트인만 카테고리 드롭다운에 표시 (커스텀은 프리셋 바에서 관리)
                if (!p.IsCustom && seenCategories.Add(p.Category))
                {
                    // Each closure keeps its own category value, so every item selects the
                    // category it shows.
                    var capturedCat = p.Category;
                    stack.Children.Add(BuildDropdownItem(
                        p.Symbol, p.Label, BrushFromHex(p.Color),
                        isSelected: _selectedCategory == capturedCat,
                        onClick: () =>
                        {
                            _selectedCategory = capturedCat;
                            UpdateCategoryLabel();
                            popup.IsOpen = false;
                        }));
                }
            }
            // 커스텀 프리셋 항목
            if (presets.Any(p => p.IsCustom))
            {
                // The custom entry appears only when the tab's preset list holds at least one
                // custom preset. The sentinel "__custom__" is also handled specially by
                // UpdateCategoryLabel.
                stack.Children.Add(BuildDropdownSeparator());
                stack.Children.Add(BuildDropdownItem(
                    "\uE710", "커스텀 프리셋", secondFgBrush,
                    isSelected: _selectedCategory == "__custom__",
                    onClick: () =>
                    {
                        _selectedCategory = "__custom__";
                        UpdateCategoryLabel();
                        popup.IsOpen = false;
                    }));
            }
        }
        else
        {
            // Chat and any other tab value use the fixed ChatCategory.All tuples, and the tuple
            // key is what gets stored as the selection.
            foreach (var (key, label, symbol, color) in ChatCategory.All)
            {
                stack.Children.Add(BuildDropdownItem(
                    symbol, label, BrushFromHex(color),
                    isSelected: _selectedCategory == key,
                    onClick: () =>
                    {
                        _selectedCategory = key;
                        UpdateCategoryLabel();
                        popup.IsOpen = false;
                    }));
            }
            // 커스텀 프리셋 항목
            if (_settings.Settings.Llm.CustomPresets.Where(c => c.Tab == "Chat").ToList().Count > 0)
            {
                // The custom entry in this branch is shown when settings hold a custom preset
                // whose Tab is "Chat", whatever the active tab is.
                stack.Children.Add(BuildDropdownSeparator());
                stack.Children.Add(BuildDropdownItem(
                    "\uE710", "커스텀 프리셋", secondFgBrush,
                    isSelected: _selectedCategory == "__custom__",
                    onClick: () =>
                    {
                        _selectedCategory = "__custom__";
                        UpdateCategoryLabel();
                        popup.IsOpen = false;
                    }));
            }
        }

        // The content is put together before IsOpen is set, so the popup opens with every item
        // already in place.
        panel.Child = stack;
        popup.Child = panel;
        popup.IsOpen = true;
    }

    /// <summary>선택된 카테고리에 맞게 팝업 라벨을 업데이트합니다.</summary>
    private void UpdateCategoryLabel()
    {
        // Resolution order is: empty selection, then the "__custom__" sentinel, then ChatCategory
        // keys, then the tab's presets, and finally the raw key. An empty selection gets a
        // tab-dependent "all" label.
        if (string.IsNullOrEmpty(_selectedCategory))
        {
            CategoryLabel.Text = _activeTab switch
            {
                "Cowork" => "모든 작업",
                "Code" => "모든 작업",
                _ => "모든 주제",
            };
            CategoryIcon.Text = "\uE8BD";
            return;
        }

        if (_selectedCategory == "__custom__")
        {
            // The custom sentinel has a fixed label and icon, because it names no single preset.
            CategoryLabel.Text = "커스텀 프리셋";
            CategoryIcon.Text = "\uE710";
            return;
        }

        // 빌트인 카테고리(Chat/기본) 검색
        foreach (var (key, label, symbol, _) in ChatCategory.All)
        {
            // ChatCategory keys are checked before presets, so if a preset category shares a chat
            // key, the chat category's label and symbol win.
            if (key == _selectedCategory)
            {
                CategoryLabel.Text = label;
                CategoryIcon.Text = symbol;
                return;
            }
        }

        // 탭별 프리셋 검색 (Cowork/Code + 커스텀)
        var presets = PresetService.GetByTabWithCustom(_activeTab, _settings.Settings.Llm.CustomPresets);
        // FirstOrDefault takes the first preset in the category, the same one the dropdown used
        // for its entry.
        var preset = presets.FirstOrDefault(p => p.Category == _selectedCategory);
        if (preset != null)
        {
            CategoryLabel.Text = preset.Label;
            CategoryIcon.Text = preset.Symbol;
        }
        else
        {
            // If no category or preset matches, the raw key itself is shown with the default icon.
            // For example, a stored "xyz" displays as "xyz".
            CategoryLabel.Text = _selectedCategory;
            CategoryIcon.Text = "\uE8BD";
        }
    }


    // ─── 창 크롬 ───────────────────────────────────────────────────────────

    private void BtnMinimize_Click(object sender, RoutedEventArgs e)
        => WindowState = WindowState.Minimized;

    private void BtnMaximize_Click(object sender, RoutedEventArgs e)
    {
        // Toggles between maximized and normal, then picks the icon glyph from the resulting state
        // so the button matches the window.
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
        MaximizeIcon.Text = WindowState == WindowState.Maximized ? "\uE923" : "\uE739";
    }


    /// <summary>탭별 UI 표시 상태 업데이트.</summary>
    private void UpdateTabUI()
    {
        // 폴더 바
        if (FolderBar != null)
            FolderBar.Visibility = _activeTab != "Chat" ? Visibility.Visible : Visibility.Collapsed;

        // 입력 워터마크 (Chat은 프리셋 카드에서 설정한 값 유지, Cowork/Code는 강제 변경)
        if (InputWatermark != null)
            InputWatermark.Text = _activeTab switch
            {
                "Cowork" => "에이전트에게 작업을 요청하세요 (파일 읽기/쓰기, 문서 생성...)",
                "Code" => "코드 관련 작업을 요청하세요...",
                _ => _promptCardPlaceholder,
            };

        // 권한 기본값 탭별 설정
        ApplyTabDefaultPermission();

        // Cowork/Code: 하단 바 + 파일 브라우저 표시
        if (_activeTab == "Cowork")
        {
            // Cowork and Code build different bottom bars. The file tree is shown and rebuilt only
            // when ShowFileBrowser is on and the panel exists; otherwise the panel's visibility is
            // left as it was.
            BuildBottomBar();
            if (_settings.Settings.Llm.ShowFileBrowser && FileBrowserPanel != null)
            {
                FileBrowserPanel.Visibility = Visibility.Visible;
                BuildFileTree();
            }
        }
        else if (_activeTab == "Code")
        {
            BuildCodeBottomBar();
            if (_settings.Settings.Llm.ShowFileBrowser && FileBrowserPanel != null)
            {
                FileBrowserPanel.Visibility = Visibility.Visible;
                BuildFileTree();
            }
        }
        else
        {
            // Chat — 무드 패널 정리 + 파일 브라우저 숨김
            MoodIconPanel.Children.Clear();
            // Chat clears the mood icons and hides both the format/mood separator and the file
            // browser, undoing what the other tabs show.
            if (FormatMoodSeparator != null)
                FormatMoodSeparator.Visibility = Visibility.Collapsed;
            if (FileBrowserPanel != null)
                FileBrowserPanel.Visibility = Visibility.Collapsed;
        }

        // Topic buttons are rebuilt for the new tab before the conversation switch, which reloads
        // messages and the conversation list.
        BuildTopicButtons();
        SwitchToTabConversation();

        ShowRandomTip();
    }

    /// <summary>탭 전환 시 현재 대화를 저장하고 탭에 맞는 대화를 로드합니다.</summary>
    private void SwitchToTabConversation()
    {
        // 현재 대화 저장
        lock (_convLock)
        {
            // Only a conversation with at least one message is saved, so an untouched new
            // conversation is not stored. A save exception is ignored and the switch goes on.
            if (_currentConversation != null && _currentConversation.Messages.Count > 0)
            {
                try { _storage.Save(_currentConversation); } catch { }
            }
        }

        // 탭의 기존 대화 로드
        var tabConvId = _tabConversationId.GetValueOrDefault(_activeTab);
        // `_tabConversationId` remembers each tab's conversation id, and GetValueOrDefault yields
        // null for a tab with no entry, which leads to a new conversation.
        if (!string.IsNullOrEmpty(tabConvId))
        {
            // If Load returns null, control falls through to creating a new conversation.
            var loaded = _storage.Load(tabConvId);
            if (loaded != null)
            {
                // A stored conversation without a tab is tagged with the tab it was loaded into.
                if (string.IsNullOrEmpty(loaded.Tab)) loaded.Tab = _activeTab;
                lock (_convLock)
                {
                    // Only the reference swap is done inside the lock; UI rebuilding happens
                    // outside it.
                    _currentConversation = loaded;
                }
                // Bubbles are rebuilt from the stored messages without animation, and each message
                // object is passed along with its role and content.
                MessagePanel.Children.Clear();
                foreach (var m in loaded.Messages)
                    AddMessageBubble(m.Role, m.Content, animate: false, message: m);
                EmptyState.Visibility = loaded.Messages.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
                UpdateChatTitle();
                RefreshConversationList();
                UpdateFolderBar();
                // Returning here skips the new-conversation path, so attached files are kept when
                // an existing conversation is loaded.
                return;
            }
        }

        // 탭에 대화 없으면 새로 생성
        lock (_convLock)
        {
            // A new conversation is tagged with the active tab. Non-Chat tabs also take the work
            // folder from settings when one is set.
            _currentConversation = new ChatConversation { Tab = _activeTab };
            // 최근 폴더 자동 적용
            var folder = _settings.Settings.Llm.WorkFolder;
            if (!string.IsNullOrEmpty(folder) && _activeTab != "Chat")
                _currentConversation.WorkFolder = folder;
        }
        MessagePanel.Children.Clear();
        EmptyState.Visibility = Visibility.Visible;
        // A fresh conversation starts with no attachments, so the list and its UI are cleared
        // together.
        _attachedFiles.Clear();
        RefreshAttachedFilesUI();
        UpdateChatTitle();
        RefreshConversationList();
        UpdateFolderBar();
    }

    // ─── 폴더 바 이벤트 ──────────────────────────────────────────────────

    /// <summary>폴더 경로 라벨 클릭 → 최근 폴더 메뉴 표시.</summary>
    private void FolderPathLabel_Click(object sender, MouseButtonEventArgs e)
    {
        // Clicking the path label only opens the menu; the folder changes when an item is chosen.
        ShowFolderMenu();
    }

    /// <summary>최근 폴더 목록 + "폴더 찾아보기..." 팝업 메뉴를 표시합니다.</summary>
    private void ShowFolderMenu()
    {
        // The menu is rebuilt from scratch on each open, so it reflects the current settings and
        // the current folder.
        FolderMenuItems.Children.Clear();

        var accentBrush = TryFindResource("AccentColor") as Brush ?? Brushes.CornflowerBlue;
        var itemFg = TryFindResource("PrimaryText") as Brush ?? Brushes.White;
        var secondaryFg = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray;

        // 최근 폴더 목록 (설정값만큼 표시)
        int maxItems = Math.Clamp(_settings.Settings.Llm.MaxRecentFolders, 3, 30);
        // MaxRecentFolders is clamped to 3 to 30; for example, 50 gives 30 and 0 gives 3.
        // Disallowed or missing folders are filtered out before Take, so they don't use up slots.
        var recentFolders = _settings.Settings.Llm.RecentWorkFolders
            .Where(p => IsPathAllowed(p) && Directory.Exists(p))
            .Take(maxItems)
            .ToList();
        if (recentFolders.Count > 0)
        {
            // "최근 폴더" 라벨
            FolderMenuItems.Children.Add(new TextBlock
            {
                Text = "최근 폴더",
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = secondaryFg,
                Margin = new Thickness(10, 6, 10, 4),
            });

            var currentFolder = GetCurrentWorkFolder();
            foreach (var folder in recentFolders)
            {
                // The comparison ignores case, matching Windows path behaviour; a null current
                // folder matches nothing.
                bool isCurrent = folder.Equals(currentFolder, StringComparison.OrdinalIgnoreCase);
                var displayName = System.IO.Path.GetFileName(folder);
                // GetFileName returns empty for a root such as "C:\", so the full path is shown
                // instead. "C:\Work\Docs" shows as "Docs".
                if (string.IsNullOrEmpty(displayName)) displayName = folder;

                var itemStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

                // 현재 선택 표시
                if (isCurrent)
                {
                    // Only the current folder gets a check mark, with spacing before its name.
                    var checkMark = CreateSimpleCheck(accentBrush, size: 14);
                    checkMark.Margin = new Thickness(0, 0, 8, 0);
                    itemStack.Children.Add(checkMark);
                }

                itemStack.Children.Add(new TextBlock
                {
                    Text = displayName,
                    FontSize = 14,
                    FontWeight = isCurrent ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = itemFg,
                    VerticalAlignment = VerticalAlignment.Center,
                    MaxWidth = 340,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });

                // A transparent Border works as the clickable row, and its tooltip shows the full
                // path that the short name hides.
                var item = new Border
                {
                    Child = itemStack,
                    Background = Brushes.Transparent,
                    CornerRadius = new CornerRadius(8),
                    Cursor = Cursors.Hand,
                    Padding = new Thickness(10, 7, 10, 7),
                    ToolTip = folder,
                };

                // Hover uses a fixed translucent white rather than a theme brush, and leaving
                // restores transparency.
                item.MouseEnter += (s, _) =>
                {
                    if (s is Border b)
                        b.Background = new SolidColorBrush(Color.FromArgb(24, 255, 255, 255));
                };
                item.MouseLeave += (s, _) =>
                {
                    if (s is Border b)
                        b.Background = Brushes.Transparent;
                };

                // The popup is closed before SetWorkFolder runs, so it is already gone when the
                // folder change takes effect.
                item.MouseLeftButtonUp += (_, _) =>
                {
                    FolderMenuPopup.IsOpen = false;
                    SetWorkFolder(folder);
                };

                // 우클릭 → 컨텍스트 메뉴
                item.MouseRightButtonUp += (_, re) =>
                {
                    // Marking the right-click handled keeps it from bubbling further before the
                    // context menu opens.
                    re.Handled = true;
                    ShowRecentFolderContextMenu(folder);
                };

                FolderMenuItems.Children.Add(item);
            }

            // 구분선
            FolderMenuItems.Children.Add(new System.Windows.Controls.Border
            {
                Height = 1,
                Background = TryFindResource("BorderColor") as Brush ?? Brushes.Gray,
                Margin = new Thickness(8, 4, 8, 4),
                Opacity = 0.5,
            });
        }

        // "폴더 찾아보기..." 항목
        var browsePanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        browsePanel.Children.Add(new TextBlock
        {
            Text = "\uED25",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 14,
            Foreground = accentBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        });
        browsePanel.Children.Add(new TextBlock
        {
            Text = "폴더 찾아보기...",
            FontSize = 14,
            Foreground = itemFg,
            VerticalAlignment = VerticalAlignment.Center,
        });

        var browseItem = new Border
        {
            Child = browsePanel,
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(8),
            Cursor = Cursors.Hand,
            Padding = new Thickness(10, 7, 10, 7),
        };

        browseItem.MouseEnter += (s, _) =>
        {
            if (s is Border b)
                b.Background = new SolidColorBrush(Color.FromArgb(24, 255, 255, 255));
        };
        browseItem.MouseLeave += (s, _) =>
        {
            if (s is Border b)
                b.Background = Brushes.Transparent;
        };
        // Browsing closes the folder menu first, then hands over to BrowseWorkFolder.
        browseItem.MouseLeftButtonUp += (_, _) =>
        {
            FolderMenuPopup.IsOpen = false;
            BrowseWorkFolder();
        };

        FolderMenuItems.Children.Add(browseItem);
        // The popup opens only after every item is added; the browse item is present even when no
        // recent folder qualifies.
        FolderMenuPopup.IsOpen = true;
    }


    // ── 테마 인식 컨텍스트 메뉴 헬퍼 ──

    /// <summary>현재 테마에 맞는 ContextMenu를 생성합니다.</summary>
    private ContextMenu CreateThemedContextMenu()
    {
        // Theme background and border with fixed fallbacks, so the context menu matches the
        // current theme.
        var bg = TryFindResource("LauncherBackground") as Brush
            ?? new SolidColorBrush(Color.FromRgb(30, 30, 46));
        var border = TryFindResource("BorderColor") as Brush ?? Brushes.Gray;
        return new ContextMenu
        {
            Background = bg,
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(4),
        };
    }

    /// <summary>최근 폴더 우클릭 컨텍스트 메뉴.</summary>
    private void ShowRecentFolderContextMenu(string folderPath)
    {
        // Items appear in the order AddMenuItem is called. The local function is declared after
        // the return and captures the menu and brushes from this scope.
        var menu = CreateThemedContextMenu();
        var itemFg = TryFindResource("PrimaryText") as Brush ?? Brushes.White;
        var secondaryFg = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray;

        AddMenuItem("\uED25", "폴더 열기", () =>
        {
            // The folder is checked for existence at click time, since it may have been removed
            // after the menu was built. UseShellExecute opens it through the shell.
            if (Directory.Exists(folderPath))
                Process.Start(new ProcessStartInfo(folderPath) { UseShellExecute = true });
        });

        AddMenuItem("\uE8C8", "경로 복사", () =>
            Clipboard.SetText(folderPath));

        menu.Items.Add(new Separator());

        AddMenuItem("\uE74D", "목록에서 삭제", () =>
        {
            // The path is removed from the recent list and settings are saved at once, so the next
            // ShowFolderMenu no longer lists it.
            _settings.Settings.Llm.RecentWorkFolders.Remove(folderPath);
            _settings.Save();
        });

        menu.IsOpen = true;
        return;

        void AddMenuItem(string icon, string label, Action action)
        {
            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            panel.Children.Add(new TextBlock
            {
                Text = icon,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 12,
                Foreground = secondaryFg,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            });
            panel.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 12,
                Foreground = itemFg,
                VerticalAlignment = VerticalAlignment.Center,
            });
            // The header is an icon-and-label panel, and the click simply runs the given action.
            var mi = new MenuItem { Header = panel };
            mi.Click += (_, _) => action();
            menu.Items.Add(mi);
        }
    }


    /// <summary>현재 대화의 권한/데이터 활용/무드 설정을 로드합니다.</summary>
    private void LoadConversationSettings()
    {
        ChatConversation? conv;
        lock (_convLock)
        {
            // The reference is read under the lock and then used outside it, so the rest of the
            // method works with a single conversation instance.
            conv = _currentConversation;
        }

        // The conversation's permission overwrites the global FilePermission only when it has one;
        // otherwise the global value stays. Data usage falls back from conversation to settings to
        // "active", and mood from conversation to DefaultMood to "modern".
        var llm = _settings.Settings.Llm;

        // 권한: 대화별 저장값 사용
        if (conv?.Permission != null)
            _settings.Settings.Llm.FilePermission = conv.Permission;

        // 데이터 활용 수준
        _folderDataUsage = conv?.DataUsage ?? llm.FolderDataUsage ?? "active";

        // 무드
        _selectedMood = conv?.Mood ?? llm.DefaultMood ?? "modern";
    }
}
