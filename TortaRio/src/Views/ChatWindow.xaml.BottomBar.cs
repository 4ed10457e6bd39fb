/*
 * Builds the chat window's empty-state picker and the bottom toolbars from code rather than XAML.
 * BuildTopicButtons clears TopicButtonPanel and refills it with one card per preset for the active
 * tab, then a fixed "other" card and an "add preset" card. Adding, editing or deleting a custom
 * preset changes Llm.CustomPresets, saves _settings and calls BuildTopicButtons again, so the
 * cards always match the list. Clicking a preset card goes to SelectTopic, which writes that
 * preset's system prompt and category onto the current conversation under _convLock.
 * BuildBottomBar (Cowork) and BuildCodeBottomBar (Code) each clear MoodIconPanel and fill it with
 * their own buttons.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.Themes;

namespace TortaRio.Views;

public partial class ChatWindow
{
    /// <summary>프리셋 주제 버튼 목록</summary>
    private void BuildTopicButtons()
    {
        // The panel is emptied first because this method is called again after every custom preset
        // change, and each call appends every card anew.
        TopicButtonPanel.Children.Clear();
        // The panel is forced visible on every build, whatever visibility it had before.
        TopicButtonPanel.Visibility = Visibility.Visible;

        // 탭별 EmptyState 텍스트 변경
        if (_activeTab == "Cowork" || _activeTab == "Code")
        {
            // The Cowork and Code tabs share this title; only the description below depends on
            // which of the two tabs is active.
            if (EmptyStateTitle != null) EmptyStateTitle.Text = "작업 유형을 선택하세요";
            // The null checks let this run even when these text elements are not present.
            if (EmptyStateDesc != null) EmptyStateDesc.Text = _activeTab == "Code"
                ? "코딩 에이전트가 코드 분석, 수정, 빌드, 테스트를 수행합니다"
                : "에이전트가 상세한 데이터를 작성합니다";
        }
        else
        {
            // Any tab other than Cowork or Code falls into this branch and gets the
            // conversation-topic wording.
            if (EmptyStateTitle != null) EmptyStateTitle.Text = "대화 주제를 선택하세요";
            if (EmptyStateDesc != null) EmptyStateDesc.Text = "주제에 맞는 전문 프리셋이 자동 적용됩니다";
        }

        // The list comes from PresetService and merges the built-in presets for the tab with
        // Llm.CustomPresets, so a custom preset shows up only on the tab stored in its Tab value.
        var presets = PresetService.GetByTabWithCustom(_activeTab, Llm.CustomPresets);
        foreach (var preset in presets)
        {
            // The preset's hex colour is turned into one brush that is used for the icon glyph,
            // the custom badge glyph and, at 15% opacity, the icon circle.
            var color = BrushFromHex(preset.Color);
            // Every card is a fixed 120×105 box. With 14/12 padding the content area is 92 wide
            // and 81 high, and the 40-high icon circle plus its 10 bottom margin uses 50 of that.
            // The ScaleTransform starts at 1 and is centred by RenderTransformOrigin, so the hover
            // handlers can grow the card about its middle.
            var btn = new System.Windows.Controls.Border
            {
                Background = ThemeResourceHelper.ItemBg(this),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(4, 4, 4, 8),
                Cursor = Cursors.Hand,
                Width = 120,
                Height = 105,
                ClipToBounds = true,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new System.Windows.Media.ScaleTransform(1, 1),
            };

            // Icon, label and description stack vertically and are centred as a group inside the
            // card.
            var panel = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };

            // 아이콘 서클
            var iconCircle = new System.Windows.Controls.Border
            {
                Width = 40, Height = 40,
                CornerRadius = new CornerRadius(20),
                Background = new SolidColorBrush(color.Color) { Opacity = 0.15 },
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10),
            };
            // The preset's Symbol is drawn with the Segoe MDL2 icon font, so it is expected to be
            // a glyph code point rather than ordinary text.
            var iconText = new System.Windows.Controls.TextBlock
            {
                Text = preset.Symbol,
                FontFamily = ThemeResourceHelper.SegoeMdl2,
                FontSize = 18,
                Foreground = color,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            // The glyph is centred both ways inside the 40×40 circle, whose corner radius of 20
            // makes it round.
            iconCircle.Child = iconText;
            panel.Children.Add(iconCircle);

            // 라벨
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = preset.Label,
                FontSize = 13,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = ThemeResourceHelper.Primary(this),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            });

            // 설명
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = preset.Description,
                FontSize = 9,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxHeight = 28,
                Foreground = ThemeResourceHelper.Secondary(this),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 0),
                TextAlignment = System.Windows.TextAlignment.Center,
            });

            // 커스텀 프리셋은 + 배지 표시
            if (preset.IsCustom)
            {
                // A Grid is used only for custom presets, so the badge can share the single cell
                // with the content panel and sit on top of it.
                var customGrid = new System.Windows.Controls.Grid();
                customGrid.Children.Add(panel);
                // 좌상단 + 배지
                var badge = new System.Windows.Controls.Border
                {
                    Width = 16, Height = 16, CornerRadius = new CornerRadius(4),
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x60, 0xFF, 0xFF, 0xFF)),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    VerticalAlignment = System.Windows.VerticalAlignment.Top,
                    Margin = new Thickness(2, 2, 0, 0),
                    ToolTip = "커스텀 프리셋",
                };
                // The badge glyph takes the preset's colour, so it matches the card's icon.
                badge.Child = new TextBlock
                {
                    Text = "\uE710", // Add icon
                    FontFamily = ThemeResourceHelper.SegoeMdl2,
                    FontSize = 8,
                    Foreground = color,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                };
                // The badge is added after the panel, so it is drawn above it in the top-left
                // corner.
                customGrid.Children.Add(badge);
                // In this case the card's child is the Grid, not the StackPanel; other code that
                // walks a card's contents has to allow for both shapes.
                btn.Child = customGrid;
            }
            else
            {
                btn.Child = panel;
            }

            // 호버 효과
            var hoverBg = ThemeResourceHelper.HoverBg(this);
            // Both brushes are read once while the card is built, so a later theme change does not
            // reach existing cards until the panel is rebuilt.
            var normalBg = ThemeResourceHelper.ItemBg(this);
            // The handler works on the sender rather than the captured card, and does nothing
            // unless the sender is a Border whose RenderTransform is a ScaleTransform.
            btn.MouseEnter += (s, _) =>
            {
                if (s is System.Windows.Controls.Border b && b.RenderTransform is System.Windows.Media.ScaleTransform st)
                {
                    // A scale of 1.03 grows the 120×105 card to about 123.6×108.2 around its
                    // centre. ClipToBounds clips the content to the card's own bounds, not the
                    // enlarged visual.
                    st.ScaleX = 1.03; st.ScaleY = 1.03;
                    b.Background = hoverBg;
                }
            };
            // Leaving the card puts the scale back to exactly 1 and restores the captured normal
            // background.
            btn.MouseLeave += (s, _) =>
            {
                if (s is System.Windows.Controls.Border b && b.RenderTransform is System.Windows.Media.ScaleTransform st)
                {
                    st.ScaleX = 1.0; st.ScaleY = 1.0;
                    b.Background = normalBg;
                }
            };

            // A left press selects the preset straight away. The handler fires on mouse-down, not
            // on release.
            btn.MouseLeftButtonDown += (_, _) => SelectTopic(preset);

            // 커스텀 프리셋 우클릭 컨텍스트 메뉴
            if (preset.IsCustom)
            {
                // Only custom presets get a right-click handler, because built-in presets have
                // nothing to edit or delete.
                btn.MouseRightButtonUp += (s, e) =>
                {
                    // Marking the event handled stops it from bubbling on to the card's parent
                    // elements.
                    e.Handled = true;
                    ShowCustomPresetContextMenu(s as Border, preset);
                };
            }

            // Preset cards are added in the order the service returns them. The "other" and "add"
            // cards below always come after them.
            TopicButtonPanel.Children.Add(btn);
        }

        // "기타" 버튼
        {
            // The "other" card uses a fixed hex colour instead of a preset colour but is laid out
            // the same way as the preset cards.
            var otherColor = BrushFromHex("#6B7280");
            var otherBtn = new System.Windows.Controls.Border
            {
                Background = ThemeResourceHelper.ItemBg(this),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(4, 4, 4, 8),
                Cursor = Cursors.Hand,
                Width = 120,
                Height = 105,
                ClipToBounds = true,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new System.Windows.Media.ScaleTransform(1, 1),
            };

            // This layout copies the preset card's layout, with a fixed icon, label and
            // description text.
            var panel = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            var iconCircle = new System.Windows.Controls.Border
            {
                Width = 40, Height = 40,
                CornerRadius = new CornerRadius(20),
                Background = new SolidColorBrush(otherColor.Color) { Opacity = 0.15 },
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10),
            };
            var iconText = new System.Windows.Controls.TextBlock
            {
                Text = "\uED25",
                FontFamily = ThemeResourceHelper.SegoeMdl2,
                FontSize = 18,
                Foreground = otherColor,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            iconCircle.Child = iconText;
            panel.Children.Add(iconCircle);
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "기타",
                FontSize = 13,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = ThemeResourceHelper.Primary(this),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            });
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "프리셋 없이 자유롭게 대화합니다",
                FontSize = 9,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxHeight = 28,
                Foreground = ThemeResourceHelper.Secondary(this),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 0),
                TextAlignment = System.Windows.TextAlignment.Center,
            });
            // The "other" card never gets a custom badge or a right-click menu.
            otherBtn.Child = panel;

            // These brushes are captured separately from the ones in the loop and behave the same
            // way.
            var hoverBg = ThemeResourceHelper.HoverBg(this);
            var normalBg = ThemeResourceHelper.ItemBg(this);
            otherBtn.MouseEnter += (s, _) =>
            {
                if (s is System.Windows.Controls.Border b && b.RenderTransform is System.Windows.Media.ScaleTransform st)
                {
                    st.ScaleX = 1.03; st.ScaleY = 1.03;
                    b.Background = hoverBg;
                }
            };
            otherBtn.MouseLeave += (s, _) =>
            {
                if (s is System.Windows.Controls.Border b && b.RenderTransform is System.Windows.Media.ScaleTransform st)
                {
                    st.ScaleX = 1.0; st.ScaleY = 1.0;
                    b.Background = normalBg;
                }
            };
            // Unlike a preset card, this does not start a new conversation or change the system
            // prompt. It only hides the empty state and leaves the current conversation as it is.
            otherBtn.MouseLeftButtonDown += (_, _) =>
            {
                // EmptyState 숨기고 입력창에 포커스
                EmptyState.Visibility = Visibility.Collapsed;
                // Focus goes to the input box so the user can type right away.
                InputBox.Focus();
            };
            TopicButtonPanel.Children.Add(otherBtn);
        }

        // "+ 새 프리셋" 추가 버튼
        {
            // The add card has no fill of its own and is marked out by a 1.5-thick theme border
            // instead.
            var addBtn = new System.Windows.Controls.Border
            {
                Background = System.Windows.Media.Brushes.Transparent,
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(4, 4, 4, 8),
                Cursor = Cursors.Hand,
                Width = 120,
                Height = 105,
                ClipToBounds = true,
                BorderBrush = ThemeResourceHelper.Border(this),
                BorderThickness = new Thickness(1.5),
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new System.Windows.Media.ScaleTransform(1, 1),
            };

            // This panel is also centred vertically, because the add card has no icon circle and
            // would otherwise sit near the top.
            var panel = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            var plusIcon = new System.Windows.Controls.TextBlock
            {
                Text = "\uE710", // Add icon
                FontFamily = ThemeResourceHelper.SegoeMdl2,
                FontSize = 24,
                Foreground = ThemeResourceHelper.Secondary(this),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 8, 0, 8),
            };
            panel.Children.Add(plusIcon);
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "프리셋 추가",
                FontSize = 12,
                Foreground = ThemeResourceHelper.Secondary(this),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            });
            addBtn.Child = panel;

            // Only a hover brush is captured here, because the add card's resting background is
            // always Transparent.
            var hoverBg = ThemeResourceHelper.HoverBg(this);
            addBtn.MouseEnter += (s, _) =>
            {
                if (s is System.Windows.Controls.Border b && b.RenderTransform is System.Windows.Media.ScaleTransform st)
                {
                    st.ScaleX = 1.03; st.ScaleY = 1.03;
                    b.Background = hoverBg;
                }
            };
            addBtn.MouseLeave += (s, _) =>
            {
                if (s is System.Windows.Controls.Border b && b.RenderTransform is System.Windows.Media.ScaleTransform st)
                {
                    st.ScaleX = 1.0; st.ScaleY = 1.0;
                    // Leaving the card goes back to Transparent, not to the item background the
                    // other cards use.
                    b.Background = System.Windows.Media.Brushes.Transparent;
                }
            };
            // Opening the dialog with no argument creates a new preset. Saving it causes the whole
            // panel to be rebuilt.
            addBtn.MouseLeftButtonDown += (_, _) => ShowCustomPresetDialog();
            TopicButtonPanel.Children.Add(addBtn);
        }
    }

    /// <summary>커스텀 프리셋 생성/수정 다이얼로그 표시.</summary>
    private void ShowCustomPresetDialog(CustomPresetEntry? existing = null)
    {
        // With no existing entry, the text fields start empty, a default colour and symbol are
        // used, and the tab defaults to the active tab. With an entry, each field is filled from
        // it.
        var dlg = new CustomPresetDialog(
            existing?.Label ?? "",
            existing?.Description ?? "",
            existing?.SystemPrompt ?? "",
            existing?.Color ?? "#6366F1",
            existing?.Symbol ?? "\uE713",
            existing?.Tab ?? _activeTab)
        { Owner = this };
        // Changes are applied only when ShowDialog returns true. A false or null result, such as a
        // cancelled dialog, leaves the list and settings untouched.
        if (dlg.ShowDialog() == true)
        {
            // An existing entry is changed in place. Its only caller here passes the object found
            // in Llm.CustomPresets, so the list already holds the new values when the settings are
            // saved.
            if (existing != null)
            {
                existing.Label = dlg.PresetName;
                existing.Description = dlg.PresetDescription;
                existing.SystemPrompt = dlg.PresetSystemPrompt;
                existing.Color = dlg.PresetColor;
                existing.Symbol = dlg.PresetSymbol;
                existing.Tab = dlg.PresetTab;
            }
            else
            {
                // A new entry is appended to the end of the list, so its card comes after the
                // other custom presets returned for its tab.
                Llm.CustomPresets.Add(new CustomPresetEntry
                {
                    Label = dlg.PresetName,
                    Description = dlg.PresetDescription,
                    SystemPrompt = dlg.PresetSystemPrompt,
                    Color = dlg.PresetColor,
                    Symbol = dlg.PresetSymbol,
                    Tab = dlg.PresetTab,
                });
            }
            // Saving comes before the rebuild, so the cards on screen reflect settings that have
            // already been written.
            _settings.Save();
            // The rebuild uses _activeTab. A preset saved for a different tab therefore does not
            // appear until that tab's panel is built.
            BuildTopicButtons();
        }
    }

    /// <summary>커스텀 프리셋 우클릭 컨텍스트 메뉴 (편집/삭제).</summary>
    private void ShowCustomPresetContextMenu(System.Windows.Controls.Border? anchor, TopicPreset preset)
    {
        // Without an anchor there is nothing to place the popup against. Without a CustomId the
        // preset cannot be matched to a stored entry, so both cases quietly do nothing.
        if (anchor == null || preset.CustomId == null) return;

        // StaysOpen = false closes the popup when the user clicks outside it. AllowsTransparency
        // lets the rounded corners and drop shadow show over what lies behind.
        var popup = new System.Windows.Controls.Primitives.Popup
        {
            PlacementTarget = anchor,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
        };

        // Theme brushes are read once per menu, so an open menu keeps the colours it had when it
        // was opened.
        var bgBrush = ThemeResourceHelper.Background(this);
        var primaryBrush = ThemeResourceHelper.Primary(this);
        var secondaryBrush = ThemeResourceHelper.Secondary(this);
        var borderBrush = ThemeResourceHelper.Border(this);

        // MinWidth 120 keeps the menu at least as wide as a topic card.
        var menu = new System.Windows.Controls.Border
        {
            Background = bgBrush,
            CornerRadius = new CornerRadius(10),
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(4),
            MinWidth = 120,
            Effect = new DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Opacity = 0.3, Color = System.Windows.Media.Colors.Black },
        };

        var stack = new StackPanel();

        // 편집
        var editItem = CreateContextMenuItem("\uE70F", "편집", primaryBrush, secondaryBrush);
        // The popup is closed before the dialog opens, so it is not left behind the modal window.
        editItem.MouseLeftButtonDown += (_, _) =>
        {
            popup.IsOpen = false;
            // The TopicPreset only carries CustomId, so the entry to edit is looked up again in
            // Llm.CustomPresets. If it has already gone, nothing happens.
            var entry = Llm.CustomPresets.FirstOrDefault(c => c.Id == preset.CustomId);
            if (entry != null) ShowCustomPresetDialog(entry);
        };
        stack.Children.Add(editItem);

        // 삭제
        var deleteItem = CreateContextMenuItem("\uE74D", "삭제", new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xEF, 0x44, 0x44)), secondaryBrush);
        deleteItem.MouseLeftButtonDown += (_, _) =>
        {
            popup.IsOpen = false;
            // The confirmation uses the label from the card's preset, which may differ from the
            // stored entry's label if the entry was edited without the panel being rebuilt.
            var result = CustomMessageBox.Show($"'{preset.Label}' 프리셋을 삭제하시겠습니까?", "프리셋 삭제",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                // RemoveAll deletes every entry whose Id equals CustomId, so duplicates with the
                // same Id are removed together. If none match, the save and rebuild still run.
                Llm.CustomPresets.RemoveAll(c => c.Id == preset.CustomId);
                _settings.Save();
                BuildTopicButtons();
            }
        };
        stack.Children.Add(deleteItem);

        menu.Child = stack;
        popup.Child = menu;
        popup.IsOpen = true;
    }

    /// <summary>
    /// Builds one hoverable menu row. The icon glyph and the label both use fg, which is how the
    /// delete row gets its red text.
    /// </summary>
    private System.Windows.Controls.Border CreateContextMenuItem(string icon, string label, Brush fg, Brush secondaryFg)
    {
        // The transparent background gives the row a hit-testable fill, so hovering anywhere on
        // the row, not only on the text, triggers the highlight.
        var border = new System.Windows.Controls.Border
        {
            Background = System.Windows.Media.Brushes.Transparent,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 6, 14, 6),
            Cursor = Cursors.Hand,
        };
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = icon,
            FontFamily = ThemeResourceHelper.SegoeMdl2,
            FontSize = 13,
            Foreground = fg,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        });
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = label,
            FontSize = 13,
            Foreground = fg,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        });
        border.Child = panel;

        // The hover brush is captured when the row is created, like the cards' hover brushes.
        var hoverBg = ThemeResourceHelper.HoverBg(this);
        border.MouseEnter += (s, _) => { if (s is System.Windows.Controls.Border b) b.Background = hoverBg; };
        border.MouseLeave += (s, _) => { if (s is System.Windows.Controls.Border b) b.Background = System.Windows.Media.Brushes.Transparent; };

        return border;
    }

    /// <summary>프리셋 선택 — EmptyState 숨기고 입력창에 포커스.</summary>
    private void SelectTopic(TopicPreset preset)
    {
        // A conversation counts as active when it has at least one message. If
        // _currentConversation is null, the lifted comparison null > 0 is false, so it counts as
        // inactive.
        bool hadConversation;
        lock (_convLock)
        {
            hadConversation = _currentConversation?.Messages.Count > 0;
        }
        // Text already typed in the input box also counts as activity, even if no message has been
        // sent yet.
        bool hasInput = !string.IsNullOrEmpty(InputBox.Text);
        // For example, with no messages and an empty box, wasActive is false and a new
        // conversation is started. With no messages but the text "hi" typed, wasActive is true and
        // the current conversation and its text are kept.
        bool wasActive = hadConversation || hasInput;

        // 비활성 상태(빈 초기 화면)일 때만 새 대화 시작, 이전 기록은 그대로 보존
        if (!wasActive)
        {
            // StartNewConversation runs outside the lock and is expected to set
            // _currentConversation, which the locked block below reads again.
            StartNewConversation();
        }

        // 선택한 프리셋의 시스템 프롬프트를 현재 대화에 적용
        lock (_convLock)
        {
            // If there is still no current conversation, the preset's prompt and category are
            // dropped without any message.
            if (_currentConversation != null)
            {
                // An active conversation has its system command and category replaced, not added
                // to, so only the last chosen preset applies.
                _currentConversation.SystemCommand = preset.SystemPrompt;
                _currentConversation.Category = preset.Category;
            }
        }

        // The empty state is hidden only when a new conversation was just started. On an active
        // conversation the user is presumably already past it.
        if (!wasActive) EmptyState.Visibility = Visibility.Collapsed;
        InputBox.Focus();

        // A preset with an empty placeholder leaves the stored _promptCardPlaceholder as it was.
        if (!string.IsNullOrEmpty(preset.Placeholder))
        {
            _promptCardPlaceholder = preset.Placeholder;
            // The placeholder is stored in every case but shown at once only on a fresh
            // conversation, so text the user has typed is not covered.
            if (!wasActive) ShowPlaceholder();
        }

        // A toast appears only when an active conversation had its preset replaced, since there
        // the screen gives no other sign of the change.
        if (wasActive) ShowToast($"프리셋 변경: {preset.Label}", "\uE73E", 2000);
        // Only the Cowork bar is rebuilt after a selection. The Code bar is left untouched here.
        if (_activeTab == "Cowork") BuildBottomBar();
    }

    /// <summary>Cowork 하단 바: 보고서 형식 + 무드 + 파일 태그.</summary>
    private void BuildBottomBar()
    {
        // The panel is cleared first, so repeated calls replace the toolbar instead of adding
        // buttons after the old ones.
        MoodIconPanel.Children.Clear();

        // 1단계: 보고서 형태 선택 드롭다운
        var savedFormat = Llm.DefaultOutputFormat ?? "auto";
        // A null DefaultOutputFormat is treated as "auto" before the label is looked up.
        string formatLabel = GetFormatLabel(savedFormat);
        var formatBtn = CreateFolderBarButton("\uE9F9", formatLabel, "보고서 형태 선택", "#8B5CF6");
        // The click is handled on mouse-up and marked handled, so the release does not bubble on
        // to parent elements after the menu opens.
        formatBtn.MouseLeftButtonUp += (_, e) => { e.Handled = true; ShowFormatMenu(); };
        // The button is registered by name in the window's namescope. On a rebuild the name is
        // already taken, so RegisterName throws; the code then unregisters the old button and
        // registers the new one. Any failure of that retry is ignored and the button is still
        // added.
        try { RegisterName("BtnFormatMenu", formatBtn); }
        catch (Exception) { try { UnregisterName("BtnFormatMenu"); RegisterName("BtnFormatMenu", formatBtn); } catch (Exception) { } }
        MoodIconPanel.Children.Add(formatBtn);

        // 구분선
        MoodIconPanel.Children.Add(new System.Windows.Controls.Border
        {
            Width = 1, Height = 18, Background = ThemeResourceHelper.Separator(this),
            Margin = new Thickness(4, 0, 4, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center,
        });

        // 2단계: 무드 드롭다운 (디자인스킬 시스템에서 동적 로드)
        var currentMood = Services.Agent.TemplateService.AllMoods.FirstOrDefault(m => m.Key == _selectedMood);
        // If _selectedMood matches no key in TemplateService.AllMoods, the button falls back to a
        // fixed label and icon instead of being left empty.
        var moodLabel = currentMood?.Label ?? "모던";
        var moodIcon = currentMood?.Icon ?? "🔷";
        // Passing null as the icon leaves the emoji inside the label text as the button's only
        // icon.
        var moodBtn = CreateFolderBarButton(null, $"{moodIcon} {moodLabel}", "디자인 무드 선택");
        moodBtn.MouseLeftButtonUp += (_, e) => { e.Handled = true; ShowMoodMenu(); };
        try { RegisterName("BtnMoodMenu", moodBtn); }
        catch (Exception) { try { UnregisterName("BtnMoodMenu"); RegisterName("BtnMoodMenu", moodBtn); } catch (Exception) { } }
        MoodIconPanel.Children.Add(moodBtn);

        // 구분선
        MoodIconPanel.Children.Add(new System.Windows.Controls.Border
        {
            Width = 1, Height = 18, Background = ThemeResourceHelper.Separator(this),
            Margin = new Thickness(4, 0, 4, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center,
        });

        // 3단계: 파일 탐색기 토글 (첨부 + 파일 탐색기 통합)
        var filesBtn = CreateFolderBarButton("\uED25", "파일", "파일 탐색기 열기/닫기", "#D97706");
        // The files button is not registered by name, unlike the format and mood buttons.
        filesBtn.MouseLeftButtonUp += (_, e) => { e.Handled = true; ToggleFileBrowser(); };
        MoodIconPanel.Children.Add(filesBtn);

        // 로그 레벨 순환 버튼
        AppendLogLevelButton();

        // Format/Mood separator
        if (FormatMoodSeparator != null)
            FormatMoodSeparator.Visibility = Visibility.Visible;
    }

    /// <summary>Code 하단 바: 개발 언어 + 파일 탐색기.</summary>
    private void BuildCodeBottomBar()
    {
        // The Code bar shares MoodIconPanel with the Cowork bar, so clearing here also removes any
        // Cowork buttons.
        MoodIconPanel.Children.Clear();

        // Any language value not listed, including null, shows the auto-detect label. For example,
        // "csharp" gives the C# label, while an unlisted value such as "rust" falls through to
        // auto-detect.
        string langLabel = _selectedLanguage switch
        {
            "python" => "🐍 Python",
            "java" => "☕ Java",
            "csharp" => "🔷 C#",
            "cpp" => "⚙ C++",
            "javascript" => "🌐 JavaScript",
            _ => "🔧 자동 감지",
        };

        var langBtn = CreateFolderBarButton(null, langLabel, "개발 언어 선택");
        langBtn.MouseLeftButtonUp += (_, e) => { e.Handled = true; ShowLanguageMenu(); };
        // Same register, then unregister and re-register, pattern as the format and mood buttons,
        // under the name BtnLangMenu.
        try { RegisterName("BtnLangMenu", langBtn); }
        catch (Exception) { try { UnregisterName("BtnLangMenu"); RegisterName("BtnLangMenu", langBtn); } catch (Exception) { } }
        MoodIconPanel.Children.Add(langBtn);

        // 구분선
        MoodIconPanel.Children.Add(new System.Windows.Controls.Border
        {
            Width = 1, Height = 18, Background = ThemeResourceHelper.Separator(this),
            Margin = new Thickness(4, 0, 4, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center,
        });

        // 파일 탐색기 토글
        var filesBtn = CreateFolderBarButton("\uED25", "파일", "파일 탐색기 열기/닫기", "#D97706");
        filesBtn.MouseLeftButtonUp += (_, e) => { e.Handled = true; ToggleFileBrowser(); };
        MoodIconPanel.Children.Add(filesBtn);

        // 로그 레벨 순환 버튼
        AppendLogLevelButton();

        // The separator is shown for the Code bar as well, even though this bar has no format or
        // mood buttons.
        if (FormatMoodSeparator != null)
            FormatMoodSeparator.Visibility = Visibility.Visible;
    }
}
