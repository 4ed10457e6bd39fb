/*
 * Manages two input aids in the chat window: image attachment chips in the attached-files panel,
 * and the slash-command popup with its inline command chip. When the text starts with "/" and has
 * no space, InputBox_TextChanged gathers matching built-in commands and, if enabled, skills, puts
 * favorites first and resets paging before RenderSlashPage draws one page. _slashAllMatches,
 * _slashPageOffset and _slashSelectedIndex are shared by the wheel handler,
 * ExecuteSlashSelectedItem and the renderer, and the selection index counts from the top of the
 * current page. Choosing an item either opens the help window or shows a chip and stores
 * _activeSlashCmd. ParseSlashCommand separately maps raw input to a system prompt and a question.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TortaRio.Handlers;
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.Services.Agent;
using TortaRio.ViewModels;
using TortaRio.UI;

namespace TortaRio.Views;

public partial class ChatWindow : Window
{
    /// <summary>
    /// Builds one attachment chip with a thumbnail or placeholder glyph, the file name and a remove
    /// button, then appends it to AttachedFilesPanel and makes the panel visible.
    /// </summary>
    private void AddImagePreview(ImageAttachment attachment, BitmapSource? thumbnail = null)
    {
        // Theme lookups fall back to fixed brushes so a missing resource never leaves a null
        // Foreground or Background.
        var fgBrush = TryFindResource("SecondaryText") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;
        var bgBrush = TryFindResource("HintBackground") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.LightGray;

        var border = new System.Windows.Controls.Border
        {
            Background = bgBrush,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(4),
            Margin = new Thickness(0, 0, 4, 4),
        };

        var panel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

        // When no thumbnail was decoded, a font glyph stands in so the chip keeps roughly the same
        // shape.
        if (thumbnail != null)
        {
            panel.Children.Add(new System.Windows.Controls.Image
            {
                Source = thumbnail,
                MaxHeight = 48,
                MaxWidth = 64,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(0, 0, 4, 0),
            });
        }
        else
        {
            panel.Children.Add(new TextBlock
            {
                Text = "\uE8B9", // Image icon
                FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                FontSize = 16,
                Foreground = fgBrush,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(2, 0, 4, 0),
            });
        }

        // MaxWidth with character ellipsis stops a long file name from widening the chip.
        panel.Children.Add(new TextBlock
        {
            Text = attachment.FileName,
            FontSize = 10,
            Foreground = fgBrush,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            MaxWidth = 100,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });

        // 제거 버튼
        var capturedChip = border;
        var removeBtn = new System.Windows.Controls.Button
        {
            Content = new TextBlock
            {
                Text = "\uE711", // Close
                FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                FontSize = 8,
                Foreground = fgBrush,
            },
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Padding = new Thickness(4, 2, 4, 2),
            Margin = new Thickness(2, 0, 0, 0),
        };
        // The lambda captures both the attachment and this chip's border, so each button removes
        // exactly its own entry from _pendingImages and its own chip from the panel.
        removeBtn.Click += (_, _) =>
        {
            _pendingImages.Remove(attachment);
            AttachedFilesPanel.Items.Remove(capturedChip);
            // File chips share this panel, so it collapses only when both _pendingImages and
            // _attachedFiles are empty.
            if (_pendingImages.Count == 0 && _attachedFiles.Count == 0)
                AttachedFilesPanel.Visibility = Visibility.Collapsed;
        };
        panel.Children.Add(removeBtn);

        border.Child = panel;
        AttachedFilesPanel.Items.Add(border);
        AttachedFilesPanel.Visibility = Visibility.Visible;
    }

    /// <summary>설정에서 읽는 팝업 페이지 크기 (3~20)</summary>
    private int SlashPageSize => Math.Clamp(_settings.Settings.Llm.SlashPopupPageSize, 3, 20);

    // ─── 슬래시 명령 팝업 ─────────────────────────────────────────────────
    private void InputBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Runs on every edit, including the programmatic ones made by ToggleSlashFavorite and
        // ShowSlashChip.
        UpdateWatermarkVisibility();

        var text = InputBox.Text;

        // 칩이 표시된 상태에서 사용자가 다시 슬래시를 입력하면 칩 해제
        if (_activeSlashCmd != null && text.StartsWith("/"))
            HideSlashChip();

        // 슬래시로 시작하고 아직 공백이 없을 때만 팝업 표시
        if (text.StartsWith("/") && !text.Contains(' '))
        {
            // Commands tagged "all" appear on every tab; commands tagged "dev" appear only on
            // Cowork and Code, so on Chat a "dev" command is filtered out even when its prefix
            // matches.
            var currentTab = _activeTab; // "Chat" | "Cowork" | "Code"
            var isDev = currentTab is "Cowork" or "Code";

            // 하드코딩 명령어 + 스킬을 하나의 리스트로 합침
            var matches = SlashCommands
                .Where(kv => kv.Key.StartsWith(text, StringComparison.OrdinalIgnoreCase) &&
                             (kv.Value.Item3 == "all" || (isDev && kv.Value.Item3 == "dev")))
                .Select(kv => (Cmd: kv.Key, Desc: kv.Value.Item1, IsSkill: false))
                .ToList();

            // Skills are filtered by tab but unavailable ones are still listed, with their hint
            // appended to the label. The IsAvailable flag is dropped when merging, so
            // RenderSlashPage looks it up again through SkillService.Find.
            if (_settings.Settings.Llm.EnableSkillSystem)
            {
                var skillMatches = SkillService.MatchSlashCommand(text)
                    .Where(s => s.IsVisibleInTab(_activeTab))
                    .Select(s => ("/" + s.Name,
                                  s.IsAvailable ? s.Label : s.Label + " " + s.UnavailableHint,
                                  IsSkill: true, IsAvailable: s.IsAvailable));
                foreach (var sk in skillMatches)
                    matches.Add((sk.Item1, sk.Item2, sk.IsSkill));
            }

            // With no matches the code falls through and closes the popup.
            if (matches.Count > 0)
            {
                // 즐겨찾기 명령어를 상단에 정렬
                var favorites = _settings.Settings.Llm.FavoriteSlashCommands;
                // OrderByDescending on a bool puts favorites first, and because LINQ ordering is
                // stable, each group keeps its original order.
                if (favorites.Count > 0)
                    matches = matches.OrderByDescending(m => favorites.Contains(m.Cmd, StringComparer.OrdinalIgnoreCase)).ToList();

                // Every keystroke restarts at the first page with nothing selected (-1), so the
                // first downward wheel step selects the top row.
                _slashAllMatches = matches;
                _slashPageOffset = 0;
                _slashSelectedIndex = -1;
                RenderSlashPage();
                SlashPopup.IsOpen = true;
                return;
            }
        }

        // Reached when the text lacks a leading slash, contains a space, or matches nothing.
        SlashPopup.IsOpen = false;
    }

    /// <summary>팝업을 현재 오프셋 기준으로 렌더링합니다.</summary>
    private void RenderSlashPage()
    {
        // The page is rebuilt from scratch on each call. Example: 12 matches, page size 5, offset
        // 3 gives pageEnd 8, rows 3 to 7, an up hint of 3 and a down hint of 12 - 8 = 4.
        SlashItems.Items.Clear();

        var total    = _slashAllMatches.Count;
        var offset   = _slashPageOffset;
        var pageEnd  = Math.Min(offset + SlashPageSize, total);

        // 위로 방향 힌트
        if (offset > 0)
        {
            SlashNavUp.Visibility = Visibility.Visible;
            SlashNavUpText.Text   = $"▲  위로 {offset}개";
        }
        else
        {
            SlashNavUp.Visibility = Visibility.Collapsed;
        }

        for (int i = offset; i < pageEnd; i++)
        {
            var (cmd, desc, isSkill) = _slashAllMatches[i];
            // Built-in commands have no skill definition, so they count as available.
            var skillDef       = isSkill ? SkillService.Find(cmd.TrimStart('/')) : null;
            var isAvailable    = skillDef?.IsAvailable ?? true;
            var isFav          = _settings.Settings.Llm.FavoriteSlashCommands.Contains(cmd, StringComparer.OrdinalIgnoreCase);
            // The selection is page-relative, so row i is highlighted when i - offset equals it.
            bool isSelected    = (i - offset) == _slashSelectedIndex;

            var itemBg = isSelected
                ? (TryFindResource("ItemHoverBackground") as Brush ?? Brushes.LightGray)
                : Brushes.Transparent;

            // Unavailable skills are drawn at half opacity with an arrow cursor, and the check
            // below attaches no hover or click handlers to them.
            var item = new Border
            {
                Background   = itemBg,
                CornerRadius = new CornerRadius(6),
                Padding      = new Thickness(10, 6, 10, 6),
                Margin       = new Thickness(0, 1, 0, 1),
                Cursor       = isAvailable ? Cursors.Hand : Cursors.Arrow,
                Opacity      = isAvailable ? 1.0 : 0.5,
            };

            var grid = new Grid();
            // The star column takes the remaining width, and the auto column holds the favorite
            // button at the right edge.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var leftPanel = new StackPanel { Orientation = Orientation.Horizontal };
            if (isSkill)
            {
                leftPanel.Children.Add(new TextBlock
                {
                    Text       = "\uE768 ",
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize   = 11,
                    Foreground = isAvailable
                        ? (TryFindResource("AccentColor") as Brush ?? System.Windows.Media.Brushes.Blue)
                        : (TryFindResource("SecondaryText") as Brush ?? System.Windows.Media.Brushes.Gray),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                });
            }
            if (isFav)
            {
                leftPanel.Children.Add(new TextBlock
                {
                    Text       = "\uE735 ",
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize   = 10,
                    Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 158, 11)),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin     = new Thickness(0, 0, 2, 0),
                });
            }
            leftPanel.Children.Add(new TextBlock
            {
                Text       = cmd,
                FontSize   = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = isAvailable
                    ? (TryFindResource("AccentColor") as Brush ?? System.Windows.Media.Brushes.Blue)
                    : (TryFindResource("SecondaryText") as Brush ?? System.Windows.Media.Brushes.Gray),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            });
            leftPanel.Children.Add(new TextBlock
            {
                Text       = " — " + desc,
                FontSize   = 12,
                Foreground = TryFindResource("SecondaryText") as Brush ?? System.Windows.Media.Brushes.Gray,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            });

            Grid.SetColumn(leftPanel, 0);
            grid.Children.Add(leftPanel);

            // ★ 별표 버튼
            var favBtn = new Border
            {
                Width  = 24, Height = 24,
                CornerRadius = new CornerRadius(4),
                Background = System.Windows.Media.Brushes.Transparent,
                Cursor = Cursors.Hand,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Child  = new TextBlock
                {
                    Text       = isFav ? "\uE735" : "\uE734",
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize   = 11,
                    Foreground = isFav
                        ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 158, 11))
                        : (TryFindResource("SecondaryText") as Brush ?? System.Windows.Media.Brushes.Gray),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment   = System.Windows.VerticalAlignment.Center,
                    Opacity = isFav ? 1.0 : 0.4,
                },
            };
            // Fades only the star button on hover, separate from the row's background highlight.
            favBtn.MouseEnter += (s, _) => ((Border)s!).Opacity = 0.8;
            favBtn.MouseLeave += (s, _) => ((Border)s!).Opacity = 1.0;
            // ToggleSlashFavorite saves the change and rebuilds the popup, so the star and the row
            // order update at once.
            favBtn.MouseLeftButtonDown += (_, me) =>
            {
                me.Handled = true; // 항목 클릭 이벤트 전파 방지
                ToggleSlashFavorite(cmd);
            };
            Grid.SetColumn(favBtn, 1);
            grid.Children.Add(favBtn);

            item.Child = grid;

            // Only available rows react to hover and clicks.
            if (isAvailable)
            {
                var hoverBrush = TryFindResource("ItemHoverBackground") as Brush ?? Brushes.LightGray;

                item.MouseEnter += (s, _) =>
                {
                    item.Background = hoverBrush;
                };

                item.MouseLeave += (s, _) =>
                {
                    item.Background = Brushes.Transparent;
                };

                // Behaves like ExecuteSlashSelectedItem: /help clears the input and opens the help
                // window instead of becoming a chip.
                item.MouseLeftButtonDown += (_, _) =>
                {
                    SlashPopup.IsOpen = false;

                    if (cmd.Equals("/help", StringComparison.OrdinalIgnoreCase))
                    {
                        InputBox.Text = "";
                        ShowSlashHelpWindow();
                        return;
                    }

                    ShowSlashChip(cmd);
                    InputBox.Focus();
                };
            }
            SlashItems.Items.Add(item);
        }

        // 아래로 방향 힌트
        if (pageEnd < total)
        {
            // Shows how many matches lie below the current page.
            SlashNavDown.Visibility = Visibility.Visible;
            SlashNavDownText.Text   = $"▼  아래로 {total - pageEnd}개";
        }
        else
        {
            SlashNavDown.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>팝업 위에서 마우스 휠을 돌리면 명령어를 이동합니다.</summary>
    private void SlashPopup_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Marking the event handled keeps the wheel from also scrolling anything beneath the
        // popup.
        e.Handled = true;
        SlashPopup_ScrollByDelta(e.Delta);
    }

    /// <summary>휠/트랙패드 delta 양수=위로(전 항목), 음수=아래로(다음 항목).</summary>
    private void SlashPopup_ScrollByDelta(int delta)
    {
        if (_slashAllMatches.Count == 0) return;
        // Rows on the current page. Example: 7 matches, page size 5, offset 3 gives min(5, 4) = 4.
        int visibleCount = Math.Min(SlashPageSize, _slashAllMatches.Count - _slashPageOffset);

        // Moving up from the top row slides the page up one item and keeps the selection on the
        // top row. With nothing selected (-1), moving up does nothing.
        if (delta > 0)
        {
            // ↑: 선택 위로 이동
            if (_slashSelectedIndex > 0)
                _slashSelectedIndex--;
            else if (_slashSelectedIndex == 0 && _slashPageOffset > 0)
            {
                _slashPageOffset = Math.Max(0, _slashPageOffset - 1);
                _slashSelectedIndex = 0;
            }
        }
        else
        {
            // ↓: 선택 아래로 이동
            if (_slashSelectedIndex < 0) _slashSelectedIndex = 0;
            else if (_slashSelectedIndex < visibleCount - 1) _slashSelectedIndex++;
            else if (_slashPageOffset + SlashPageSize < _slashAllMatches.Count)
            {
                // At the last row, the window slides down by one while the selection stays on the
                // bottom row. Example: 7 matches, page 5, offset 0, row 4 gives offset 1 and row
                // min(4, 5) = 4. At offset 2, 2 + 5 is not below 7, so movement stops.
                _slashPageOffset++;
                _slashSelectedIndex = Math.Min(SlashPageSize - 1,
                    _slashAllMatches.Count - _slashPageOffset - 1);
            }
        }
        RenderSlashPage();
    }

    /// <summary>선택된 슬래시 명령 항목을 실행합니다.</summary>
    private void ExecuteSlashSelectedItem()
    {
        // Turns the page-relative selection into an index into _slashAllMatches. With no selection
        // this is negative and the method returns.
        int selectedAbsIdx = _slashPageOffset + _slashSelectedIndex;
        if (selectedAbsIdx < 0 || selectedAbsIdx >= _slashAllMatches.Count) return;

        var (cmd, desc, isSkill) = _slashAllMatches[selectedAbsIdx];
        var skillDef = isSkill ? SkillService.Find(cmd.TrimStart('/')) : null;
        // An unavailable skill is ignored and the popup stays open.
        if (!(skillDef?.IsAvailable ?? true)) return;

        SlashPopup.IsOpen = false;
        // Clears the selection so a later call does nothing until a row is chosen again.
        _slashSelectedIndex = -1;

        if (cmd.Equals("/help", StringComparison.OrdinalIgnoreCase)) {
            InputBox.Text = "";
            ShowSlashHelpWindow();
            return;
        }

        ShowSlashChip(cmd);
        InputBox.Focus();
    }

    /// <summary>슬래시 명령어 즐겨찾기 토글 후 팝업 갱신</summary>
    private void ToggleSlashFavorite(string cmd)
    {
        // Matching ignores case, and the stored spelling is removed rather than the argument, so
        // "/Foo" toggles off a saved "/foo".
        var favs = _settings.Settings.Llm.FavoriteSlashCommands;
        var existing = favs.FirstOrDefault(f => f.Equals(cmd, StringComparison.OrdinalIgnoreCase));
        if (existing != null) favs.Remove(existing);
        else favs.Add(cmd);
        // Persists the favorites list so the order survives a restart.
        _settings.Save();

        // 팝업 갱신을 위해 TextChanged 호출 (입력 상태 유지)
        var current = InputBox.Text;
        // Assigning the unchanged text would not count as a change, so the box is blanked with the
        // handler detached and then refilled with it attached. The refill reruns
        // InputBox_TextChanged, which rebuilds the matches in the new favorite order and resets
        // the page and selection.
        InputBox.TextChanged -= InputBox_TextChanged;
        InputBox.Text = "";
        InputBox.TextChanged += InputBox_TextChanged;
        InputBox.Text = current;
    }

    // ─── 슬래시 인라인 칩 ─────────────────────────────────────────────────

    /// <summary>선택한 슬래시 명령 칩을 표시하고 텍스트 패딩을 조정합니다.</summary>
    private void ShowSlashChip(string cmd)
    {
        // _activeSlashCmd is set before the text is cleared below. The resulting TextChanged sees
        // "", which has no slash, so the chip stays and the popup closes.
        _activeSlashCmd = cmd;
        SlashChipText.Text = cmd;
        SlashCommandChip.Visibility = Visibility.Visible;

        // 레이아웃을 즉시 갱신해 칩 너비를 확정한 후 패딩 계산
        SlashCommandChip.UpdateLayout();
        // The chip sits over the text box, so the left padding moves the caret past it. Example: a
        // left margin of 10 and a width of 60 give 10 + 60 + 6 = 76.
        double chipRight = SlashCommandChip.Margin.Left + SlashCommandChip.ActualWidth + 6;
        InputBox.Padding = new Thickness(chipRight, 10, 14, 10);

        // 입력값 슬래시 텍스트 비우고 TextChanged로 팝업 자동 닫기
        InputBox.Text = "";
    }

    /// <summary>슬래시 명령 칩을 숨기고 패딩을 원상복귀합니다.</summary>
    private void HideSlashChip(bool restoreText = false)
    {
        // Does nothing when no chip is showing.
        if (_activeSlashCmd == null) return;
        var savedCmd = _activeSlashCmd;
        // Cleared before the text is restored, so the TextChanged caused by writing "/cmd " does
        // not call back into this method. The trailing space keeps the popup closed.
        _activeSlashCmd = null;
        SlashCommandChip.Visibility = Visibility.Collapsed;
        // Restores the default left padding that ShowSlashChip replaced, using the same top, right
        // and bottom values.
        InputBox.Padding = new Thickness(14, 10, 14, 10);

        if (restoreText)
        {
            InputBox.Text = savedCmd + " ";
            // Puts the caret after the restored command so typing continues the argument.
            InputBox.CaretIndex = InputBox.Text.Length;
        }
    }

    /// <summary>
    /// 사용자 입력에서 슬래시 명령을 파싱합니다.
    /// 반환: (systemPrompt, userQuestion) — systemPrompt가 null이면 일반 모드
    /// </summary>
    private static (string? SystemPrompt, string UserQuestion) ParseSlashCommand(string input)
    {
        // Matching is by prefix only, and the first key found in dictionary enumeration order
        // wins.
        foreach (var (cmd, def) in SlashCommands)
        {
            if (input.StartsWith(cmd, StringComparison.OrdinalIgnoreCase))
            {
                // The help entry returns no system prompt, so the input is handled in normal mode.
                if (def.Item2 == "__HELP__")
                    return (null, input);
                var rest = input[cmd.Length..].Trim();
                // Example: "/cmd  hello " gives rest "hello". A bare "/cmd" sends the command text
                // itself as the question.
                return (def.Item2, string.IsNullOrEmpty(rest) ? cmd : rest);
            }
        }
        // 커스텀 스킬 지원
        foreach (var skill in SkillService.Skills)
        {
            // Skills are checked only after every built-in command, so a built-in prefix match
            // takes precedence.
            var slashCmd = "/" + skill.Name;
            if (input.StartsWith(slashCmd, StringComparison.OrdinalIgnoreCase))
            {
                var rest = input[slashCmd.Length..].Trim();
                // With no argument, the skill's Label becomes the question.
                return (skill.SystemPrompt, string.IsNullOrEmpty(rest) ? skill.Label : rest);
            }
        }
        // Input that matches no command or skill is returned unchanged with a null prompt.
        return (null, input);
    }
}
