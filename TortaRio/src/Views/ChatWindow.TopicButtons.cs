/*
 * Builds the empty-chat start screen and the Cowork bottom bar in code rather than XAML.
 * BuildTopicButtons fills TopicButtonPanel with one card per preset for the active tab, then a
 * "기타" card and an "add preset" card. Clicking a preset card calls SelectTopic, which applies the
 * preset to the current conversation. Right-clicking a custom preset opens a small popup whose
 * edit and delete items change _settings.Settings.Llm.CustomPresets, call _settings.Save() and
 * rebuild the cards. BuildBottomBar refills MoodIconPanel with format, mood and file buttons and
 * is called again after a Cowork topic is chosen.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TortaRio.Services;
using TortaRio.Services.Agent;

namespace TortaRio.Views;

public partial class ChatWindow
{
    // ─── 주제 버튼 (빈 채팅 상태) ────────────────────────────────────────

    private void BuildTopicButtons()
    {
        // Clearing first makes this method safe to call repeatedly; the dialog, delete and tab
        // paths all rebuild by calling it again instead of patching single cards.
        TopicButtonPanel.Children.Clear();
        TopicButtonPanel.Visibility = Visibility.Visible;

        // Cowork and Code share the task-type title and differ only in the description line; any
        // other tab value falls through to the conversation-topic wording.
        if (_activeTab is "Cowork" or "Code")
        {
            // Both text elements are null-checked before use, so a layout without them still gets
            // its buttons.
            if (EmptyStateTitle != null)
                EmptyStateTitle.Text = "작업 유형을 선택하세요";
            if (EmptyStateDesc != null)
                EmptyStateDesc.Text = _activeTab == "Code"
                    ? "코딩 에이전트가 코드 분석, 수정, 빌드, 테스트를 수행합니다"
                    : "에이전트가 상세한 데이터를 작성합니다";
        }
        else
        {
            if (EmptyStateTitle != null)
                EmptyStateTitle.Text = "대화 주제를 선택하세요";
            if (EmptyStateDesc != null)
                EmptyStateDesc.Text = "주제에 맞는 전문 프리셋이 자동 적용됩니다";
        }

        // Built-in and user-defined presets come back as one sequence for the current tab, and
        // their order is the card order in the panel.
        var presets = PresetService.GetByTabWithCustom(_activeTab, _settings.Settings.Llm.CustomPresets);
        foreach (var preset in presets)
        {
            // The preset's hex colour drives both the icon glyph and a 15%-opacity copy of the
            // same colour used as the circle behind it.
            var presetBrush = BrushFromHex(preset.Color);
            // Every card has a fixed 120×105 size and starts with an identity ScaleTransform
            // centred at (0.5, 0.5), so the hover handlers can grow it in place without shifting
            // neighbours.
            var border = new Border
            {
                Background = TryFindResource("ItemBackground") as Brush ?? Brushes.Transparent,
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(4, 4, 4, 8),
                Cursor = System.Windows.Input.Cursors.Hand,
                Width = 120, Height = 105, ClipToBounds = true,
                RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
                RenderTransform = new System.Windows.Media.ScaleTransform(1, 1),
            };
            var presetStack = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };

            var iconCircle = new Border
            {
                Width = 40, Height = 40, CornerRadius = new CornerRadius(20),
                Background = new SolidColorBrush(presetBrush.Color) { Opacity = 0.15 },
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 10),
            };
            iconCircle.Child = new TextBlock
            {
                Text = preset.Symbol, FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                FontSize = 18, Foreground = presetBrush,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            presetStack.Children.Add(iconCircle);
            presetStack.Children.Add(new TextBlock
            {
                Text = preset.Label, FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = TryFindResource("PrimaryText") as Brush ?? Brushes.White,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            });
            // Wrapping plus MaxHeight 28 at font size 9 keeps long descriptions to roughly two
            // lines, and CharacterEllipsis marks the cut.
            presetStack.Children.Add(new TextBlock
            {
                Text = preset.Description, FontSize = 9,
                TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis,
                MaxHeight = 28,
                Foreground = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 0), TextAlignment = TextAlignment.Center,
            });

            // A Grid is used only for custom presets because its single cell lets the badge sit on
            // top of the stack, pinned top-left by its alignment, without changing the stack's
            // layout.
            if (preset.IsCustom)
            {
                // 커스텀 프리셋 표시 배지
                var grid = new Grid();
                grid.Children.Add(presetStack);
                var badge = new Border
                {
                    Width = 16, Height = 16, CornerRadius = new CornerRadius(4),
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x60, 0xFF, 0xFF, 0xFF)),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    VerticalAlignment = System.Windows.VerticalAlignment.Top,
                    Margin = new Thickness(2, 2, 0, 0),
                    ToolTip = "커스텀 프리셋",
                };
                badge.Child = new TextBlock
                {
                    Text = "\uE710", FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                    FontSize = 8, Foreground = presetBrush,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                };
                grid.Children.Add(badge);
                border.Child = grid;
            }
            else
            {
                border.Child = presetStack;
            }

            // Both brushes are looked up once per card and captured by the handlers below, so a
            // theme change after this point is not seen until the buttons are rebuilt.
            var hoverBg = TryFindResource("ItemHoverBackground") as Brush ?? Brushes.Transparent;
            var normalBg = TryFindResource("ItemBackground") as Brush ?? Brushes.Transparent;
            // On hover the card scales to 1.03 in both directions, e.g. 120×105 draws as about
            // 123.6×108.2. The type checks on sender and transform make the handler do nothing if
            // either is replaced.
            border.MouseEnter += (s, _) => { if (s is Border b && b.RenderTransform is System.Windows.Media.ScaleTransform st) { st.ScaleX = 1.03; st.ScaleY = 1.03; b.Background = hoverBg; } };
            border.MouseLeave += (s, _) => { if (s is Border b && b.RenderTransform is System.Windows.Media.ScaleTransform st) { st.ScaleX = 1.0; st.ScaleY = 1.0; b.Background = normalBg; } };
            // The lambda captures this iteration's preset, so each card selects its own preset and
            // not the last one in the loop.
            border.MouseLeftButtonDown += (_, _) => SelectTopic(preset);
            // Only custom presets get a right-click menu, because the context menu edits and
            // deletes entries in the settings list.
            if (preset.IsCustom)
            {
                border.MouseRightButtonUp += (s, e) =>
                {
                    // Marking the event handled keeps the right-click from bubbling to ancestor
                    // handlers once the preset menu is shown.
                    e.Handled = true;
                    ShowCustomPresetContextMenu(s as Border, preset);
                };
            }
            TopicButtonPanel.Children.Add(border);
        }

        // 기타 버튼
        {
            // The 기타 card copies the preset card layout but has a fixed colour, icon and text, and
            // it does not call SelectTopic.
            var grayBrush = BrushFromHex("#6B7280");
            var otherBorder = new Border
            {
                Background = TryFindResource("ItemBackground") as Brush ?? Brushes.Transparent,
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(4, 4, 4, 8),
                Cursor = System.Windows.Input.Cursors.Hand,
                Width = 120, Height = 105, ClipToBounds = true,
                RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
                RenderTransform = new System.Windows.Media.ScaleTransform(1, 1),
            };
            var otherStack = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };

            var iconCircle = new Border
            {
                Width = 40, Height = 40, CornerRadius = new CornerRadius(20),
                Background = new SolidColorBrush(grayBrush.Color) { Opacity = 0.15 },
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 10),
            };
            iconCircle.Child = new TextBlock
            {
                Text = "\uE70F", FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                FontSize = 18, Foreground = grayBrush,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            otherStack.Children.Add(iconCircle);
            otherStack.Children.Add(new TextBlock
            {
                Text = "기타", FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = TryFindResource("PrimaryText") as Brush ?? Brushes.White,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            });
            otherStack.Children.Add(new TextBlock
            {
                Text = "프리셋 없이 자유롭게 대화합니다", FontSize = 9,
                TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis,
                MaxHeight = 28,
                Foreground = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 0), TextAlignment = TextAlignment.Center,
            });
            otherBorder.Child = otherStack;

            var hoverBg3 = TryFindResource("ItemHoverBackground") as Brush ?? Brushes.Transparent;
            var normalBg3 = TryFindResource("ItemBackground") as Brush ?? Brushes.Transparent;
            otherBorder.MouseEnter += (s, _) => { if (s is Border b && b.RenderTransform is System.Windows.Media.ScaleTransform st) { st.ScaleX = 1.03; st.ScaleY = 1.03; b.Background = hoverBg3; } };
            otherBorder.MouseLeave += (s, _) => { if (s is Border b && b.RenderTransform is System.Windows.Media.ScaleTransform st) { st.ScaleX = 1.0; st.ScaleY = 1.0; b.Background = normalBg3; } };
            // Choosing 기타 only hides the empty state and focuses input: no new conversation is
            // started and no system prompt or category is set.
            otherBorder.MouseLeftButtonDown += (_, _) =>
            {
                EmptyState.Visibility = Visibility.Collapsed;
                InputBox.Focus();
            };
            TopicButtonPanel.Children.Add(otherBorder);
        }

        // [+ 프리셋 추가] 버튼
        {
            var accentBrush = BrushFromHex("#6366F1");
            // The add card is transparent with a 1.5 border, unlike the filled preset cards, and
            // its MouseLeave restores Transparent rather than the ItemBackground resource.
            var addBorder = new Border
            {
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(4, 4, 4, 8),
                Cursor = System.Windows.Input.Cursors.Hand,
                Width = 120, Height = 105, ClipToBounds = true,
                BorderBrush = TryFindResource("BorderColor") as Brush ?? Brushes.Gray,
                BorderThickness = new Thickness(1.5),
                RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
                RenderTransform = new System.Windows.Media.ScaleTransform(1, 1),
            };

            var addStack = new StackPanel
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            addStack.Children.Add(new TextBlock
            {
                Text = "\uE710", FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                FontSize = 24,
                Foreground = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 8, 0, 8),
            });
            addStack.Children.Add(new TextBlock
            {
                Text = "프리셋 추가", FontSize = 12,
                Foreground = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            });
            addBorder.Child = addStack;

            var hoverBg3 = TryFindResource("ItemHoverBackground") as Brush ?? Brushes.Transparent;
            addBorder.MouseEnter += (s, _) => { if (s is Border b && b.RenderTransform is System.Windows.Media.ScaleTransform st) { st.ScaleX = 1.03; st.ScaleY = 1.03; b.Background = hoverBg3; } };
            addBorder.MouseLeave += (s, _) => { if (s is Border b && b.RenderTransform is System.Windows.Media.ScaleTransform st) { st.ScaleX = 1.0; st.ScaleY = 1.0; b.Background = Brushes.Transparent; } };
            // With no argument the dialog opens in create mode, prefilled with the active tab.
            addBorder.MouseLeftButtonDown += (_, _) => ShowCustomPresetDialog();
            TopicButtonPanel.Children.Add(addBorder);
        }
    }

    /// <summary>커스텀 프리셋 생성/편집 다이얼로그</summary>
    private void ShowCustomPresetDialog(Models.CustomPresetEntry? existing = null)
    {
        bool isEdit = existing != null;
        // When creating, empty strings and fallback colour, symbol and tab values fill the dialog;
        // when editing, each field starts from the existing entry.
        var dialog = new CustomPresetDialog(
            existing?.Label ?? "", existing?.Description ?? "",
            existing?.SystemPrompt ?? "", existing?.Color ?? "#6366F1",
            existing?.Symbol ?? "\uE713", existing?.Tab ?? _activeTab)
        {
            Owner = this
        };

        // ShowDialog returns a nullable bool, so a closed or cancelled dialog (false or null)
        // leaves settings untouched.
        if (dialog.ShowDialog() == true)
        {
            if (isEdit)
            {
                // Properties are assigned onto the stored entry rather than replacing it, so its
                // Id stays the same and later lookups by CustomId still find it.
                existing!.Label = dialog.PresetName;
                existing.Description = dialog.PresetDescription;
                existing.SystemPrompt = dialog.PresetSystemPrompt;
                existing.Color = dialog.PresetColor;
                existing.Symbol = dialog.PresetSymbol;
                existing.Tab = dialog.PresetTab;
            }
            else
            {
                _settings.Settings.Llm.CustomPresets.Add(new Models.CustomPresetEntry
                {
                    Label = dialog.PresetName,
                    Description = dialog.PresetDescription,
                    SystemPrompt = dialog.PresetSystemPrompt,
                    Color = dialog.PresetColor,
                    Symbol = dialog.PresetSymbol,
                    Tab = dialog.PresetTab,
                });
            }
            // Save runs before the rebuild so the cards are built from the settings state that was
            // just written.
            _settings.Save();
            BuildTopicButtons();
        }
    }

    /// <summary>커스텀 프리셋 우클릭 컨텍스트 메뉴 (편집/삭제)</summary>
    private void ShowCustomPresetContextMenu(Border? anchor, TopicPreset preset)
    {
        // Without an anchor the popup has no placement target, and without a CustomId neither menu
        // action could find the settings entry, so the menu is skipped.
        if (anchor == null || preset.CustomId == null) return;

        // StaysOpen = false closes the popup when the user clicks elsewhere. AllowsTransparency
        // lets the rounded corners and drop shadow render over a transparent popup window.
        var popup = new System.Windows.Controls.Primitives.Popup
        {
            PlacementTarget = anchor,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
        };

        var bg = TryFindResource("LauncherBackground") as Brush ?? Brushes.Black;
        var fg = TryFindResource("PrimaryText") as Brush ?? Brushes.White;
        var fg2 = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray;
        var border = TryFindResource("BorderColor") as Brush ?? Brushes.Gray;

        var menu = new Border
        {
            Background = bg,
            CornerRadius = new CornerRadius(10),
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(4),
            MinWidth = 120,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 12, ShadowDepth = 2, Opacity = 0.3,
                Color = System.Windows.Media.Colors.Black,
            },
        };

        var stack = new StackPanel();

        // 편집
        var editItem = CreateContextMenuItem("\uE70F", "편집", fg, fg2);
        // The popup is closed before the dialog opens. The entry is looked up again by Id at click
        // time, so a preset removed in the meantime opens nothing.
        editItem.MouseLeftButtonDown += (_, _) =>
        {
            popup.IsOpen = false;
            var entry = _settings.Settings.Llm.CustomPresets.FirstOrDefault(c => c.Id == preset.CustomId);
            if (entry != null) ShowCustomPresetDialog(entry);
        };
        stack.Children.Add(editItem);

        // 삭제
        var deleteItem = CreateContextMenuItem("\uE74D", "삭제",
            new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xEF, 0x44, 0x44)), fg2);
        deleteItem.MouseLeftButtonDown += (_, _) =>
        {
            popup.IsOpen = false;
            // Deletion needs an explicit Yes, and any other answer leaves the list unchanged.
            var result = CustomMessageBox.Show(
                $"'{preset.Label}' 프리셋을 삭제하시겠습니까?", "프리셋 삭제",
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
            if (result == System.Windows.MessageBoxResult.Yes)
            {
                // RemoveAll drops every entry whose Id matches, not just the first one.
                _settings.Settings.Llm.CustomPresets.RemoveAll(c => c.Id == preset.CustomId);
                _settings.Save();
                BuildTopicButtons();
            }
        };
        stack.Children.Add(deleteItem);

        menu.Child = stack;
        popup.Child = menu;
        // The popup is opened only after its content tree is fully attached.
        popup.IsOpen = true;
    }

    /// <summary>
    /// Builds one icon-plus-label row with its own hover highlight. The secondaryFg parameter is
    /// accepted but not applied to either text block.
    /// </summary>
    private Border CreateContextMenuItem(string icon, string label, Brush fg, Brush secondaryFg)
    {
        var item = new Border
        {
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 6, 14, 6),
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        var s = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        s.Children.Add(new TextBlock
        {
            Text = icon, FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            FontSize = 13, Foreground = fg, VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        });
        s.Children.Add(new TextBlock
        {
            Text = label, FontSize = 13, Foreground = fg,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        });
        item.Child = s;

        var hover = TryFindResource("ItemHoverBackground") as Brush ?? Brushes.Transparent;
        item.MouseEnter += (s2, _) => { if (s2 is Border b) b.Background = hover; };
        item.MouseLeave += (s2, _) => { if (s2 is Border b) b.Background = Brushes.Transparent; };
        return item;
    }

    /// <summary>
    /// Applies a preset's system prompt and category to the current conversation. Whether a new
    /// conversation is started depends on whether there is already content.
    /// </summary>
    private void SelectTopic(TopicPreset preset)
    {
        bool hasMessages;
        // The null-conditional makes the comparison false when there is no current conversation,
        // so a missing conversation counts as empty. The lock matches other readers of
        // _currentConversation.
        lock (_convLock) hasMessages = _currentConversation?.Messages.Count > 0;
        bool hasInput = !string.IsNullOrEmpty(InputBox.Text);

        // Typed but unsent text counts as content. For example, an empty chat with "abc" in the
        // input box keeps the current conversation and only swaps its preset, so the draft is not
        // lost.
        var hasContent = hasMessages || hasInput;

        // With no messages and no input, a fresh conversation is started first, so the preset
        // lands on that new conversation.
        if (!hasContent)
            StartNewConversation();

        lock (_convLock)
        {
            // The preset is written onto whichever conversation is current after the optional
            // restart. If there is still none, the preset is silently not applied.
            if (_currentConversation != null)
            {
                _currentConversation.SystemCommand = preset.SystemPrompt;
                _currentConversation.Category = preset.Category;
            }
        }

        if (!hasContent)
            EmptyState.Visibility = Visibility.Collapsed;

        InputBox.Focus();
        if (!string.IsNullOrEmpty(preset.Placeholder))
        {
            // The placeholder text is always stored when the preset has one, but it is only shown
            // for a fresh conversation, to avoid covering text the user already typed.
            _promptCardPlaceholder = preset.Placeholder;
            if (!hasContent) ShowPlaceholder();
        }

        // A toast is shown only when the preset replaced one on a conversation that already had
        // content, since the screen gives no other sign of the change.
        if (hasContent)
            ShowToast($"프리셋 변경: {preset.Label}", "\uE73E", 2000);

        // Rebuilding the bottom bar only in the Cowork tab refreshes the format and mood labels
        // after a topic is chosen there.
        if (_activeTab == "Cowork")
            BuildBottomBar();
    }

    // ─── 하단 바 (무드 + 폴더) ─────────────────────────────────────────

    private void BuildBottomBar()
    {
        // The panel is emptied and rebuilt in the order format, separator, mood, separator, file,
        // log level, so repeated calls never stack duplicate buttons.
        MoodIconPanel.Children.Clear();

        // 보고서 형식
        {
            // A null default format is treated as "auto" before the label lookup.
            var fmt = _settings.Settings.Llm.DefaultOutputFormat ?? "auto";
            string fmtLabel = GetFormatLabel(fmt);
            var fmtBtn = CreateFolderBarButton("\uE9F9", fmtLabel, "보고서 형태 선택", "#8B5CF6");
            fmtBtn.MouseLeftButtonUp += (_, e) => { e.Handled = true; ShowFormatMenu(); };
            // RegisterName throws if the name is already taken from an earlier build, so the
            // fallback unregisters and registers again to point the name at the new button. Any
            // failure in that retry is swallowed.
            try { RegisterName("BtnFormatMenu", fmtBtn); } catch { try { UnregisterName("BtnFormatMenu"); RegisterName("BtnFormatMenu", fmtBtn); } catch { } }
            MoodIconPanel.Children.Add(fmtBtn);

            MoodIconPanel.Children.Add(new Border
            {
                Width = 1, Height = 18,
                Background = TryFindResource("SeparatorColor") as Brush ?? Brushes.Gray,
                Margin = new Thickness(4, 0, 4, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            });
        }

        // 디자인 무드
        {
            // If _selectedMood matches no mood key, the fallback icon and label "모던" are shown
            // instead of an empty button.
            var currentMood = TemplateService.AllMoods.FirstOrDefault(m => m.Key == _selectedMood);
            string moodIcon = currentMood?.Icon ?? "🔷";
            string moodLabel = currentMood?.Label ?? "모던";

            // The mood button has no glyph icon and no accent colour. The emoji and label are
            // passed together as its text.
            var moodBtn = CreateFolderBarButton(null, $"{moodIcon} {moodLabel}", "디자인 무드 선택", null);
            moodBtn.MouseLeftButtonUp += (_, e) => { e.Handled = true; ShowMoodMenu(); };
            // Uses the same register-or-replace pattern as the format button, so the BtnMoodMenu
            // name always refers to the latest mood button.
            try { RegisterName("BtnMoodMenu", moodBtn); } catch { try { UnregisterName("BtnMoodMenu"); RegisterName("BtnMoodMenu", moodBtn); } catch { } }
            MoodIconPanel.Children.Add(moodBtn);

            MoodIconPanel.Children.Add(new Border
            {
                Width = 1, Height = 18,
                Background = TryFindResource("SeparatorColor") as Brush ?? Brushes.Gray,
                Margin = new Thickness(4, 0, 4, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            });
        }

        // 폴더 탐색기 열기
        {
            var folderBtn = CreateFolderBarButton("\uED25", "파일", "파일 탐색기 열기/닫기", "#D97706");
            folderBtn.MouseLeftButtonUp += (_, e) => { e.Handled = true; ToggleFileBrowser(); };
            MoodIconPanel.Children.Add(folderBtn);
        }

        // 로그 레벨 버튼 (파일 탐색 우측에 이어서 표시)
        AppendLogLevelButton();

        // The separator is null-checked and only made visible here, after the bar has content.
        if (FormatMoodSeparator != null)
            FormatMoodSeparator.Visibility = Visibility.Visible;
    }
}
