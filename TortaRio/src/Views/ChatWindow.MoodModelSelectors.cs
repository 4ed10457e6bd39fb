/*
 * Builds the chat window's pop-up pickers for mood, prompt template and LLM service and model,
 * plus a few conversation commands. Each picker clears its host panel and rebuilds its items from
 * the current settings every time it opens, so it shows the state of _settings.Settings.Llm at
 * that moment. A pick is written to the shared settings object and persisted with
 * _settings.Save(), and then BuildBottomBar or UpdateModelLabel refreshes the bottom bar. The
 * model picker changes Service and Model live while it is open and restores the values it saved on
 * opening unless the apply button closed it. The conversation commands replace
 * _currentConversation under _convLock and then redraw the title, list and messages.
 */
using System.IO;
using System.Net.Http;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using TortaRio.Handlers;
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.Services.Agent;
using NotifyIcon = System.Windows.Forms.NotifyIcon;

namespace TortaRio.Views;

public partial class ChatWindow : Window
{
    // ─── 무드 메뉴 ──────────────────────────────────────────────

    private void ShowMoodMenu()
    {
        // The menu is rebuilt from scratch on every open, so the selection mark and the list of
        // custom moods reflect the latest settings.
        MoodMenuItems.Children.Clear();

        // TryFindResource returns null for a missing key, so each theme brush has a hard-coded
        // fallback and the menu still renders without the theme dictionary.
        var fg   = TryFindResource("PrimaryText") as Brush ?? Brushes.White;
        var sfg  = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray;
        var acc  = TryFindResource("AccentColor") as Brush ?? Brushes.CornflowerBlue;
        var brd  = TryFindResource("BorderColor") as Brush ?? Brushes.Gray;

        // 무드 그리드 — 미리보기 카드
        var grid = new UniformGrid { Columns = 2 };
        // Each mood becomes one card in a two-column grid, so cards wrap into rows of two in the
        // order AllMoods yields them.
        foreach (var mood in TemplateService.AllMoods)
        {
            var isSelected = _selectedMood == mood.Key;
            // Only moods whose key appears in the settings' CustomMoods list get the right-click
            // edit/delete handler further down.
            var isCustomMood = _settings.Settings.Llm.CustomMoods.Any(cm => cm.Key == mood.Key);
            var colors = TemplateService.GetMoodColors(mood.Key);

            // The preview card paints the mood's own palette. ColorConverter.ConvertFromString
            // throws on a color string it cannot parse, so a malformed entry in GetMoodColors
            // stops the whole menu from building.
            var previewCard = new Border
            {
                Width = 160, Height = 80,
                CornerRadius = new CornerRadius(6),
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colors.Background)),
                BorderBrush = isSelected ? acc : new SolidColorBrush((Color)ColorConverter.ConvertFromString(colors.Border)),
                BorderThickness = new Thickness(isSelected ? 2 : 1),
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(2),
            };
            var preview = new StackPanel();
            // The miniature draws a title bar (primary text color) and a short accent underline
            // above three body lines.
            preview.Children.Add(new Border { Width = 60, Height = 6, CornerRadius = new CornerRadius(2), Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colors.PrimaryText)), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 4) });
            preview.Children.Add(new Border { Width = 40, Height = 3, CornerRadius = new CornerRadius(1), Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colors.Accent)), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 6) });
            // The body lines shrink by 20 each: i = 0, 1, 2 gives widths 120, 100 and 80, drawn at
            // half opacity in the secondary text color.
            for (int i = 0; i < 3; i++)
                preview.Children.Add(new Border { Width = 120 - i * 20, Height = 3, CornerRadius = new CornerRadius(1), Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colors.SecondaryText)) { Opacity = 0.5 }, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 3) });
            var cardRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
            // Two small swatches in the card background and border colors suggest the mood's card
            // styling.
            for (int i = 0; i < 2; i++)
                cardRow.Children.Add(new Border { Width = 28, Height = 14, CornerRadius = new CornerRadius(2), Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colors.CardBg)), BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colors.Border)), BorderThickness = new Thickness(0.5), Margin = new Thickness(0, 0, 4, 0) });
            preview.Children.Add(cardRow);
            previewCard.Child = preview;

            // 라벨
            var labelPanel = new StackPanel { Margin = new Thickness(4, 2, 4, 4) };
            var labelRow = new StackPanel { Orientation = Orientation.Horizontal };
            labelRow.Children.Add(new TextBlock { Text = mood.Icon, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
            labelRow.Children.Add(new TextBlock { Text = mood.Label, FontSize = 11.5, Foreground = fg, FontWeight = isSelected ? FontWeights.SemiBold : FontWeights.Normal, VerticalAlignment = VerticalAlignment.Center });
            // The selected mood is marked three ways: accent border of thickness 2 on the preview,
            // a semibold label and a trailing check mark.
            if (isSelected)
                labelRow.Children.Add(new TextBlock { Text = " ✓", FontSize = 11, Foreground = acc, VerticalAlignment = VerticalAlignment.Center });
            labelPanel.Children.Add(labelRow);

            var card = new Border
            {
                CornerRadius = new CornerRadius(8),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                Padding = new Thickness(4),
                Margin = new Thickness(2),
            };
            var wrapper = new StackPanel();
            wrapper.Children.Add(previewCard);
            wrapper.Children.Add(labelPanel);
            card.Child = wrapper;
            // The hover tint is a fixed white at alpha 18 rather than a theme resource, and
            // leaving resets the card to transparent.
            card.MouseEnter += (s, _) => { if (s is Border b) b.Background = new SolidColorBrush(Color.FromArgb(18, 255, 255, 255)); };
            card.MouseLeave += (s, _) => { if (s is Border b) b.Background = Brushes.Transparent; };
            // The lambdas below capture this key string, so each card reports its own mood when
            // clicked.
            var capturedMood = mood.Key;
            // A left click closes the popup, makes the mood both the current and the default mood,
            // persists settings and rebuilds the bottom bar so the new mood shows there.
            card.MouseLeftButtonUp += (_, _) =>
            {
                MoodMenuPopup.IsOpen = false;
                _selectedMood = capturedMood;
                _settings.Settings.Llm.DefaultMood = capturedMood;
                _settings.Save();
                BuildBottomBar();
            };
            // 커스텀 무드 우클릭 → 편집/삭제
            if (isCustomMood)
            {
                // Marking the right-click as handled keeps it from also reaching ancestor
                // elements. The popup is closed before the context menu opens so the two pop-ups
                // are not shown together.
                card.MouseRightButtonUp += (s, e) =>
                {
                    e.Handled = true;
                    MoodMenuPopup.IsOpen = false;
                    ShowCustomMoodContextMenu(s as Border, capturedMood);
                };
            }
            grid.Children.Add(card);
        }
        // The grid is added as a single child, followed by a separator line and the "add custom
        // mood" row.
        MoodMenuItems.Children.Add(grid);

        // 구분선
        MoodMenuItems.Children.Add(new System.Windows.Shapes.Rectangle
        {
            Height = 1, Fill = brd, Margin = new Thickness(8, 4, 8, 4), Opacity = 0.4,
        });

        // 커스텀 무드 추가 버튼
        var addBtn = new StackPanel { Orientation = Orientation.Horizontal };
        // The glyph is taken from the Segoe MDL2 Assets icon font, so it needs that font to be
        // installed.
        addBtn.Children.Add(new TextBlock
        {
            Text = "\uE710", FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 13, Foreground = sfg, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 8, 0),
        });
        addBtn.Children.Add(new TextBlock { Text = "커스텀 무드 추가", FontSize = 13, Foreground = sfg, VerticalAlignment = VerticalAlignment.Center });
        var addItem = new Border
        {
            Child = addBtn, Background = Brushes.Transparent, CornerRadius = new CornerRadius(8),
            Cursor = Cursors.Hand, Padding = new Thickness(8, 6, 12, 6),
        };
        // ApplyMenuItemHover supplies the hover styling that the mood cards set up inline.
        ApplyMenuItemHover(addItem);
        addItem.MouseLeftButtonUp += (_, _) =>
        {
            MoodMenuPopup.IsOpen = false;
            ShowCustomMoodDialog();
        };
        MoodMenuItems.Children.Add(addItem);

        // The popup is anchored to BtnMoodMenu only when that name resolves. Otherwise it keeps
        // whatever PlacementTarget it already had.
        var anchor = FindName("BtnMoodMenu") as UIElement;
        if (anchor != null) MoodMenuPopup.PlacementTarget = anchor;
        MoodMenuPopup.IsOpen = true;
    }

    /// <summary>커스텀 무드 추가/수정 다이얼로그.</summary>
    private void ShowCustomMoodDialog(CustomMoodEntry? existing = null)
    {
        // A null argument means "add". The dialog is then seeded with empty fields and a default
        // icon, while edit mode pre-fills it from the entry.
        var isEdit = existing != null;
        var dlg = new Views.CustomMoodDialog(
            existing?.Key ?? "",
            existing?.Label ?? "",
            existing?.Icon ?? "🎯",
            existing?.Description ?? "",
            existing?.Css ?? "")
        {
            Owner = this,
        };

        // ShowDialog returns a nullable bool. Only an explicit true (accepted) changes anything,
        // so closing or cancelling leaves settings untouched.
        if (dlg.ShowDialog() == true)
        {
            if (isEdit)
            {
                // Edit mode changes the passed-in entry in place and copies no key back, so the
                // mood's key stays the same even if the dialog returns a different MoodKey.
                existing!.Label = dlg.MoodLabel;
                existing.Icon = dlg.MoodIcon;
                existing.Description = dlg.MoodDescription;
                existing.Css = dlg.MoodCss;
            }
            else
            {
                _settings.Settings.Llm.CustomMoods.Add(new CustomMoodEntry
                {
                    Key = dlg.MoodKey,
                    Label = dlg.MoodLabel,
                    Icon = dlg.MoodIcon,
                    Description = dlg.MoodDescription,
                    Css = dlg.MoodCss,
                });
            }
            // After saving, the custom list is reloaded into TemplateService so that AllMoods and
            // GetMoodColors include the added or changed mood. The bottom bar is then rebuilt.
            _settings.Save();
            TemplateService.LoadCustomMoods(_settings.Settings.Llm.CustomMoods);
            BuildBottomBar();
        }
    }


    /// <summary>워터마크를 표시/숨김 — 슬래시 명령이 있으면 숨기고, placeholder가 있고 입력이 비어 있으면 표시.</summary>
    private void UpdateWatermarkVisibility()
    {
        // An active slash command always hides the watermark, whatever the input text or
        // placeholder.
        if (_activeSlashCmd != null)
        {
            InputWatermark.Visibility = Visibility.Collapsed;
        }
        else if (_promptCardPlaceholder != null && string.IsNullOrEmpty(InputBox.Text))
        {
            // placeholder 모드 — 워터마크에 예시 표시
            InputWatermark.Visibility = Visibility.Visible;
        }
        else
        {
            // Covers typing over a placeholder and having no placeholder at all. In both cases the
            // watermark is hidden.
            InputWatermark.Visibility = Visibility.Collapsed;
        }
    }


    private void BtnTemplateSelector_Click(object sender, RoutedEventArgs e)
    {
        // Templates are read from settings on each click, so edits made elsewhere appear the next
        // time the popup opens.
        var templates = _settings.Settings.Llm.PromptTemplates;
        TemplateItems.Items.Clear();

        // A null or empty list still opens the popup, showing only the empty-state hint, and
        // returns before any items are built.
        if (templates == null || templates.Count == 0)
        {
            TemplateEmptyHint.Visibility = Visibility.Visible;
            TemplatePopup.IsOpen = true;
            return;
        }

        TemplateEmptyHint.Visibility = Visibility.Collapsed;

        // 항목 동적 생성
        foreach (var tpl in templates)
        {
            // The full template text is kept in Tag, so the click handler can insert it without
            // holding on to the template object.
            var item = new Border
            {
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(2),
                Cursor = Cursors.Hand,
                Tag = tpl.Content,
            };
            var stack = new StackPanel();
            // FindResource, unlike TryFindResource, throws when the key is missing, so the
            // PrimaryText, SecondaryText and ItemBackground resources must exist here.
            stack.Children.Add(new TextBlock
            {
                Text = tpl.Name,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush?)FindResource("PrimaryText"),
            });
            // Preview
            var preview = tpl.Content.Length > 60 ? tpl.Content[..60] + "…" : tpl.Content;
            // A template longer than 60 characters is cut to 60 plus an ellipsis: content of 75
            // characters shows its first 60 followed by "…". TextTrimming also trims it visually
            // if it is still too wide.
            stack.Children.Add(new TextBlock
            {
                Text = preview,
                FontSize = 11,
                Foreground = (Brush?)FindResource("SecondaryText"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 2, 0, 0),
            });
            item.Child = stack;

            // Hover effect
            item.MouseEnter += (s, _) =>
            {
                if (s is Border b)
                    b.Background = (Brush?)FindResource("ItemBackground");
            };
            item.MouseLeave += (s, _) =>
            {
                if (s is Border b)
                    b.Background = Brushes.Transparent;
            };

            // Click → insert
            item.MouseLeftButtonUp += (s, _) =>
            {
                // Insertion replaces the whole input text rather than inserting at the caret. The
                // caret is then moved to the end and focus returned before the popup closes.
                if (s is Border b && b.Tag is string content)
                {
                    InputBox.Text = content;
                    InputBox.CaretIndex = InputBox.Text.Length;
                    InputBox.Focus();
                    TemplatePopup.IsOpen = false;
                }
            };

            TemplateItems.Items.Add(item);
        }

        TemplatePopup.IsOpen = true;
    }

    /// <summary>현재 모델의 표시 이름을 반환합니다. 등록된 모델은 alias로 대체합니다.</summary>
    private string GetCurrentModelDisplayName()
    {
        // Service is lowercased before comparing, so "Ollama" and "ollama" take the same branch.
        var llm = _settings.Settings.Llm;
        var svc = llm.Service.ToLowerInvariant();
        if (svc is "ollama" or "vllm")
        {
            // RegisteredModels에서 alias 조회
            var registered = llm.RegisteredModels.FirstOrDefault(rm => rm.EncryptedModelName == llm.Model);
            if (registered != null) return registered.Alias;
            // An unregistered but non-empty model name is shown only as a masked placeholder, and
            // an empty one as "not set".
            return string.IsNullOrEmpty(llm.Model) ? "(미설정)" : "••••";
        }
        // FirstOrDefault on a tuple list returns a default tuple whose displayName is null when
        // nothing matches, so ?? falls back to the raw API name. For example, an unknown Gemini
        // model shows its own Model string.
        if (svc == "gemini") return GeminiModels.FirstOrDefault(g => g.apiName == llm.Model).displayName ?? llm.Model;
        if (svc == "claude") return ClaudeModels.FirstOrDefault(c => c.apiName == llm.Model).displayName ?? llm.Model;
        return string.IsNullOrEmpty(llm.Model) ? "(미설정)" : llm.Model;
    }

    /// <summary>하단 바 모델 레이블을 서버명 + 모델명으로 갱신합니다.</summary>
    private void UpdateModelLabel()
    {
        var svc = _settings.Settings.Llm.Service.ToLowerInvariant();
        // Any service other than gemini, claude or vllm is labeled "Ollama", matching the fallback
        // branch above.
        var serverName = svc switch
        {
            "gemini" => "Gemini",
            "claude" => "Claude",
            "vllm"   => "vLLM",
            _        => "Ollama",
        };
        // Produces text such as "Claude · <display name>", with the name taken from
        // GetCurrentModelDisplayName.
        ModelLabel.Text = $"{serverName} · {GetCurrentModelDisplayName()}";
    }

    private void BtnModelSelector_Click(object sender, RoutedEventArgs e)
    {
        var llm = _settings.Settings.Llm;
        // The service and model on entry are saved so that cancelling or dismissing the popup can
        // restore them. The picker writes straight into the shared settings object while it is
        // open.
        var originalService = llm.Service;
        var originalModel = llm.Model;
        // Set only by the apply button. The Closed handler reads it to choose between keeping and
        // reverting the changes.
        var modelConfirmed = false;

        // 색상
        var bg          = TryFindResource("LauncherBackground") as Brush ?? new SolidColorBrush(Color.FromRgb(0x1A, 0x1B, 0x2E));
        var borderBrush = TryFindResource("BorderColor") as Brush ?? Brushes.Gray;
        var primaryText = TryFindResource("PrimaryText") as Brush ?? Brushes.White;
        var secondaryText = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray;
        // Model rows use this brush, resolved once when the picker opens, for hover. Service rows
        // bind the same key dynamically via SetResourceReference.
        var hoverBg     = TryFindResource("ItemHoverBackground") as Brush ?? new SolidColorBrush(Color.FromArgb(30, 255, 255, 255));
        var checkColor  = new SolidColorBrush(Color.FromRgb(0x38, 0xA1, 0x69));
        var accentBg    = new SolidColorBrush(Color.FromArgb(24, 75, 94, 252));

        // StaysOpen = false closes the popup on an outside click, and that path also goes through
        // the Closed handler's revert.
        var popup = new Popup
        {
            StaysOpen = false, AllowsTransparency = true,
            PopupAnimation = PopupAnimation.Fade,
            PlacementTarget = BtnModelSelector, Placement = PlacementMode.Top,
        };

        var container = new Border
        {
            Background = bg,
            BorderBrush = borderBrush, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(6),
            MinWidth = 240, MaxHeight = 460,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 16, ShadowDepth = 4, Opacity = 0.3, Color = Colors.Black
            },
        };

        // The scroll viewer caps the content at 440 inside the container's 460 maximum, so a long
        // list of registered models scrolls instead of growing the popup.
        var mainScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 440 };
        var panel = new StackPanel();

        // ── 모델 섹션 (서비스 변경 시 교체) ──
        StackPanel modelSection = new();

        // ── 서비스 섹션 ──
        panel.Children.Add(new TextBlock
        {
            Text = "서비스", FontSize = 11, Foreground = secondaryText,
            Margin = new Thickness(10, 4, 0, 4), FontWeight = FontWeights.SemiBold,
        });

        // (value, displayLabel)
        var services = new[] { ("ollama", "Ollama"), ("vllm", "vLLM"), ("gemini", "Gemini"), ("claude", "Claude") };
        var serviceItems = new StackPanel();

        // 서비스 섹션 새로고침 로컬 함수 (이벤트 핸들러에서 자기 자신 재참조 가능하도록)
        void RefreshServiceSection()
        {
            serviceItems.Children.Clear();
            foreach (var (svcValue, svcLabel) in services)
            {
                // Selection is recomputed from llm.Service each time, so after a click the redraw
                // moves the highlight and check mark to the new service.
                var isSelected = llm.Service.ToLowerInvariant() == svcValue;
                var item = new Border
                {
                    Background = isSelected ? accentBg : Brushes.Transparent,
                    CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 9, 12, 9),
                    Cursor = Cursors.Hand, Margin = new Thickness(2),
                    Tag = svcValue,
                };
                var itemPanel = new StackPanel { Orientation = Orientation.Horizontal };
                itemPanel.Children.Add(new TextBlock { Text = svcLabel, FontSize = 13,
                    Foreground = primaryText,
                    FontWeight = isSelected ? FontWeights.SemiBold : FontWeights.Normal, VerticalAlignment = VerticalAlignment.Center, Width = 160 });
                itemPanel.Children.Add(new TextBlock
                {
                    Text = isSelected ? "✓" : "", FontSize = 12,
                    Foreground = checkColor, VerticalAlignment = VerticalAlignment.Center,
                });
                item.Child = itemPanel;

                // 호버: 관례의 SetResourceReference 사용
                item.MouseEnter += (s, _) => { if (s is Border b) b.SetResourceReference(Border.BackgroundProperty, "ItemHoverBackground"); };
                // On leave, the background is restored from the current llm.Service rather than
                // the state at build time, so a row selected since then keeps its accent.
                item.MouseLeave += (s, _) =>
                {
                    if (s is Border b)
                        b.Background = llm.Service.ToLowerInvariant() == (string)b.Tag
                            ? accentBg : Brushes.Transparent;
                };

                item.MouseLeftButtonUp += (s, _) =>
                {
                    if (s is Border b && b.Tag is string val)
                    {
                        // Changing the service does not touch llm.Model. The model list is rebuilt
                        // for the new service and shows a check only where the old model key
                        // happens to match one of its entries.
                        llm.Service = val;
                        RefreshServiceSection();
                        PopulateModelSection(val.ToLowerInvariant());
                    }
                };
                serviceItems.Children.Add(item);
            }
        }

        // ── 취소/적용 행 ──
        Border MakeActionBtn(string text, Brush fg, Brush? bg = null)
        {
            var b = new Border
            {
                Background = bg ?? Brushes.Transparent,
                CornerRadius = new CornerRadius(11), Padding = new Thickness(14, 5, 14, 5),
                Cursor = Cursors.Hand,
                Child = new TextBlock { Text = text, FontSize = 12,
                    Foreground = fg, FontWeight = FontWeights.SemiBold },
            };
            // The null-forgiving cast assumes the sender is the Border the handler was attached
            // to, which holds because it is only wired here.
            b.MouseEnter += (s, _) => (s as Border)!.Opacity = 0.75;
            b.MouseLeave += (s, _) => (s as Border)!.Opacity = 1;
            return b;
        }

        StackPanel MakeActionRow()
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(10, 4, 10, 6),
            };
            var cancelBtn = MakeActionBtn("취소", secondaryText, TryFindResource("ItemBackground") as Brush ?? Brushes.Transparent);
            // Cancel restores the saved values before closing. The Closed handler then restores
            // them again, which has no further effect.
            cancelBtn.MouseLeftButtonUp += (_, _) =>
            {
                llm.Service = originalService;
                llm.Model = originalModel;
                popup.IsOpen = false;
            };
            var okBtn = MakeActionBtn("적용", Brushes.White, accentBg);
            okBtn.MouseLeftButtonUp += (_, _) =>
            {
                // The flag must be set before IsOpen goes false: closing raises Closed, which
                // would otherwise revert the choice before Save persists it.
                modelConfirmed = true;
                popup.IsOpen = false;
                _settings.Save();
                UpdateModelLabel();
            };
            row.Children.Add(cancelBtn);
            // An empty Image of width 8 only serves as a spacer between the two buttons.
            row.Children.Add(new System.Windows.Controls.Image { Width = 8 });
            row.Children.Add(okBtn);
            return row;
        }

        // ── 모델 섹션 populate 로컬 함수 ──
        void PopulateModelSection(string svc)
        {
            modelSection.Children.Clear();

            // The header and separator are not tagged Borders, so the selection loop in the click
            // handler skips them.
            var headerRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                Margin = new Thickness(10, 4, 10, 4),
            };
            headerRow.Children.Add(new TextBlock
            {
                Text = "모델", FontSize = 11, Foreground = secondaryText,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            });
            modelSection.Children.Add(headerRow);
            modelSection.Children.Add(new Border
            {
                Height = 1, Background = borderBrush, Opacity = 0.4,
                Margin = new Thickness(8, 2, 8, 4), SnapsToDevicePixels = true,
            });

            Action<string, string> addSimpleEntry = (label, modelKey) =>
            {
                // Model keys are compared case-insensitively here, on hover-leave and on click, so
                // a stored model differing only in case is still shown as selected.
                var isSelected = string.Equals(llm.Model, modelKey, StringComparison.OrdinalIgnoreCase);
                var entry = new Border
                {
                    Background = isSelected ? accentBg : Brushes.Transparent,
                    CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 9, 12, 9),
                    Cursor = Cursors.Hand, Margin = new Thickness(2),
                    Tag = modelKey,
                };
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                row.Children.Add(new TextBlock { Text = label, FontSize = 13,
                    Foreground = primaryText,
                    FontWeight = isSelected ? FontWeights.SemiBold : FontWeights.Normal, VerticalAlignment = VerticalAlignment.Center, Width = 160 });
                row.Children.Add(new TextBlock
                {
                    Text = isSelected ? "✓" : "", FontSize = 12,
                    Foreground = checkColor, VerticalAlignment = VerticalAlignment.Center,
                });
                entry.Child = row;

                entry.MouseEnter += (s, _) => { if (s is Border b) b.Background = hoverBg; };
                entry.MouseLeave += (s, _) =>
                {
                    if (s is Border b)
                        b.Background = string.Equals(llm.Model, (string)b.Tag, StringComparison.OrdinalIgnoreCase)
                            ? accentBg : Brushes.Transparent;
                };

                entry.MouseLeftButtonUp += (s, _) =>
                {
                    if (s is Border b && b.Tag is string val)
                    {
                        // A click records the model and then restyles the existing rows in place
                        // instead of rebuilding them. It walks every tagged Border, setting the
                        // accent, check mark and label weight only on the row whose tag matches.
                        llm.Model = val;
                        foreach (var child in modelSection.Children)
                        {
                            if (child is Border bd && bd.Tag is string tag)
                            {
                                var sel = tag.Equals(val, StringComparison.OrdinalIgnoreCase);
                                bd.Background = sel ? accentBg : Brushes.Transparent;
                                // Each row's panel holds the label at index 0 and the check
                                // TextBlock at index 1, in the order addSimpleEntry adds them.
                                if (bd.Child is StackPanel sp && sp.Children.Count > 1
                                    && sp.Children[1] is TextBlock chk)
                                {
                                    chk.Text = sel ? "✓" : "";
                                    if (sp.Children[0] is TextBlock lbl)
                                        lbl.FontWeight = sel ? FontWeights.SemiBold : FontWeights.Normal;
                                }
                            }
                        }
                    }
                };

                modelSection.Children.Add(entry);
            };

            if (svc is "ollama" or "vllm")
            {
                // With no registered models, only a notice is shown and no rows are added, so
                // there is nothing to select for Ollama or vLLM.
                if (!llm.RegisteredModels.Any())
                {
                    modelSection.Children.Add(new TextBlock
                    {
                        Text = "사용 가능한 모델이 없습니다.",
                        FontSize = 12, Foreground = secondaryText,
                        Margin = new Thickness(10, 8, 10, 8),
                    });
                    return;
                }

                foreach (var rm in llm.RegisteredModels)
                {
                    // Registered models show their alias but select by EncryptedModelName, the
                    // same key GetCurrentModelDisplayName looks up.
                    addSimpleEntry(rm.Alias, rm.EncryptedModelName);
                }
            }
            else if (svc == "gemini")
            {
                // The tuples are deconstructed positionally as (apiName, displayName), so the API
                // name becomes the key and the display name the label.
                foreach (var (key, label) in GeminiModels)
                {
                    addSimpleEntry(label, key);
                }
            }
            else if (svc == "claude")
            {
                foreach (var (key, label) in ClaudeModels)
                {
                    addSimpleEntry(label, key);
                }
            }
        }

        // Build order: service list, then action row, then model list, so apply and cancel sit
        // between the two sections.
        RefreshServiceSection();

        panel.Children.Add(serviceItems);
        panel.Children.Add(MakeActionRow());
        PopulateModelSection(llm.Service.ToLowerInvariant());
        panel.Children.Add(modelSection);

        // Every way of closing ends here. Without a confirmed apply, Service and Model go back to
        // the values saved when the picker opened.
        popup.Closed += (_, _) =>
        {
            if (!modelConfirmed)
            {
                llm.Service = originalService;
                llm.Model   = originalModel;
            }
        };
        mainScroll.Content = panel;
        container.Child = mainScroll;
        popup.Child = container;

        popup.IsOpen = true;
    }

    private void BtnNewChat_Click(object sender, RoutedEventArgs e)
    {
        // Focus is returned to the input box after starting a conversation so the user can type
        // right away.
        StartNewConversation();
        InputBox.Focus();
    }

    public void ResumeConversation(string conversationId)
    {
        // If nothing loads for the id, the current conversation and view stay as they are and only
        // focus moves to the input.
        var conv = _storage.Load(conversationId);
        if (conv != null)
        {
            // The current conversation is replaced under _convLock before any redraw reads it.
            lock (_convLock) { _currentConversation = conv; }
            UpdateChatTitle();
            RefreshConversationList();
            RenderMessages();
            UpdateFolderBar();
        }
        InputBox.Focus();
    }

    public void StartNewAndFocus()
    {
        StartNewConversation();
        InputBox.Focus();
    }

    private void BtnDeleteAll_Click(object sender, RoutedEventArgs e)
    {
        // Anything other than an explicit Yes leaves storage and the view untouched.
        if (CustomMessageBox.Show(
                "저장된 모든 대화 내역을 삭제하시겠습니까?\n이 작업은 되돌릴 수 없습니다.",
                "대화 전체 삭제", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // Storage is cleared first, then the in-memory conversation is dropped under the lock and
        // the message panel, empty state, title and list are reset to match.
        _storage.DeleteAll();
        lock (_convLock) { _currentConversation = null; }
        MessagePanel.Children.Clear();
        EmptyState.Visibility = Visibility.Visible;
        UpdateChatTitle();
        RefreshConversationList();
    }

}
