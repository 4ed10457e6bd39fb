/*
 * Builds parts of the settings window's tabs in code. The skill section lists the skills from
 * SkillService.Skills in two collapsible group cards, split by whether a skill declares a required
 * runtime. Below the cards it adds buttons that import or export skills and that open the gallery
 * and statistics dialogs. The text-action panel binds one toggle per available command directly to
 * the launcher settings list and saves on every change. Two sub-tab handlers switch which panel is
 * visible; the general handler also moves the notification content into its panel once and
 * refreshes storage info whenever the storage tab is chosen.
 */
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.Services.Agent;
using TortaRio.Themes;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TextBox = System.Windows.Controls.TextBox;

namespace TortaRio.Views;

public partial class SettingsWindow : Window
{
    // ─── 스킬 목록 섹션 ─────────────────────────────────────────────────────────

    private void BuildSkillListSection(ref int insertIdx)
    {
        // Nothing is built if the target panel does not exist. Because the early returns leave
        // insertIdx untouched, the caller's later inserts land where they would have without this
        // section.
        if (AgentEtcContent == null) return;

        var skills = SkillService.Skills;
        // With no skills the whole section is skipped, so no header, cards or import/export
        // buttons appear at all.
        if (skills.Count == 0) return;

        var slashColor = (Color)ColorConverter.ConvertFromString("#4B5EFC");
        var mutedColor = (Color)ColorConverter.ConvertFromString("#6666AA");

        // ── 섹션 설명 + 내보내기/가져오기 버튼 ──
        var descWrap = new System.Collections.Generic.List<UIElement>();
        // descWrap gathers the section's elements in display order: this description, then the
        // group cards, the import/export row and the gallery/stats row. They are inserted into the
        // panel only at the end, after the header.
        descWrap.Add(new TextBlock
        {
            Text = "/ 명령으로 호출할 수 있는 스킬 목록입니다. 앱 내장 + 사용자 추가 스킬이 포함됩니다.\n(스킬은 사용자가 직접 /명령어를 입력해야 실행됩니다. LLM이 자동 호출하지 않습니다.)",
            FontSize = 11,
            Foreground = new SolidColorBrush(mutedColor),
            Margin = new Thickness(2, 0, 0, 10),
            TextWrapping = TextWrapping.Wrap
        });

        // 그룹별 스킬 분류
        var builtinSkills = skills.Where(s => string.IsNullOrEmpty(s.Requires)).ToList();
        // The two filters are exact complements on Requires, so each skill lands in exactly one
        // group. A null or empty Requires counts as built-in; any other value counts as advanced.
        var advancedSkills = skills.Where(s => !string.IsNullOrEmpty(s.Requires)).ToList();

        // ── 내장 스킬 ──
        if (builtinSkills.Count > 0)
        {
            // A group card is added only when its list is non-empty. If every skill needs a
            // runtime, only the advanced card appears.
            var card = CreateSkillGroupCard("내장 스킬", "\uE768", "#34D399", builtinSkills);
            descWrap.Add(card);
        }
        // ── 고급 스킬 ──
        if (advancedSkills.Count > 0)
        {
            var card = CreateSkillGroupCard("고급 스킬 (런타임 필요)", "\uE9D9", "#A78BFA", advancedSkills);
            descWrap.Add(card);
        }

        // ── 버튼 행: 가져오기 + 내보내기 ──
        var btnRow = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(2, 4, 0, 10)
        };

        // 가져오기 버튼 (primary)
        var importBtn = new System.Windows.Controls.Border
        {
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4B5EFC")),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 7, 14, 7),
            Margin = new Thickness(0, 0, 8, 0),
            Cursor = Cursors.Hand,
        };
        // Each button is a Border holding a horizontal icon-plus-label StackPanel rather than a
        // Button control. Clicks are therefore wired through MouseLeftButtonUp, and hover feedback
        // is faked by changing the Border's opacity.
        var importInner = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        importInner.Children.Add(new TextBlock
        {
            Text = "\uE8B5", FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            FontSize = 12, Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0)
        });
        importInner.Children.Add(new TextBlock
        {
            Text = "스킬 가져오기 (.zip)", FontSize = 12, FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center
        });
        importBtn.Child = importInner;
        // The click fires on mouse-up over the Border. Pressing elsewhere and releasing over it
        // also triggers the handler.
        importBtn.MouseLeftButtonUp += SkillImport_Click;
        // Hover dims the button to 0.85 opacity and leaving restores it to 1. The handlers cast
        // the sender back to Border, which holds because they are attached only to Borders.
        importBtn.MouseEnter += (s, _) => ((System.Windows.Controls.Border)s).Opacity = 0.85;
        importBtn.MouseLeave += (s, _) => ((System.Windows.Controls.Border)s).Opacity = 1;
        btnRow.Children.Add(importBtn);

        // 내보내기 버튼 (secondary)
        var exportBtn = new System.Windows.Controls.Border
        {
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0F1F5")),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 7, 14, 7),
            Cursor = Cursors.Hand,
        };
        var exportInner = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        exportInner.Children.Add(new TextBlock
        {
            Text = "\uEDE1", FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            FontSize = 12, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#555")),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0)
        });
        exportInner.Children.Add(new TextBlock
        {
            Text = "스킬 내보내기", FontSize = 12, FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#444")),
            VerticalAlignment = VerticalAlignment.Center
        });
        exportBtn.Child = exportInner;
        exportBtn.MouseLeftButtonUp += SkillExport_Click;
        exportBtn.MouseEnter += (s, _) => ((System.Windows.Controls.Border)s).Opacity = 0.85;
        exportBtn.MouseLeave += (s, _) => ((System.Windows.Controls.Border)s).Opacity = 1;
        btnRow.Children.Add(exportBtn);

        // The import/export row is queued after the group cards, so it renders below them.
        descWrap.Add(btnRow);

        // ── 갤러리 + 통계 버튼 ──
        var secondaryRow = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(2, 0, 0, 12)
        };
        // 갤러리
        var galleryBtn = new System.Windows.Controls.Border
        {
            CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 7, 14, 7),
            Margin = new Thickness(0, 0, 8, 0), Cursor = Cursors.Hand,
            Background = new SolidColorBrush(Color.FromArgb(24, 75, 94, 252))
        };
        var galleryInner = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        galleryInner.Children.Add(new TextBlock
        {
            Text = "\uE768", FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            FontSize = 12, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4B5EFC")),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0)
        });
        galleryInner.Children.Add(new TextBlock
        {
            Text = "스킬 갤러리 열기", FontSize = 12, FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4B5EFC"))
        });
        galleryBtn.Child = galleryInner;
        // The gallery opens as a modal dialog owned by the window that contains this element.
        // ShowDialog blocks until the dialog is closed.
        galleryBtn.MouseLeftButtonUp += (_, _) => new SkillGalleryWindow { Owner = Window.GetWindow(this) }.ShowDialog();
        galleryBtn.MouseEnter += (s, _) => ((System.Windows.Controls.Border)s).Opacity = 0.8;
        galleryBtn.MouseLeave += (s, _) => ((System.Windows.Controls.Border)s).Opacity = 1;
        secondaryRow.Children.Add(galleryBtn);

        // 통계
        var statsBtn = new System.Windows.Controls.Border
        {
            CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 7, 14, 7),
            Background = new SolidColorBrush(Color.FromArgb(24, 167, 139, 250)), Cursor = Cursors.Hand
        };
        var statsInner = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        statsInner.Children.Add(new TextBlock
        {
            Text = "\uE9D9", FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            FontSize = 12, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#A78BFA")),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0)
        });
        statsInner.Children.Add(new TextBlock
        {
            Text = "실행 통계 보기", FontSize = 12, FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#A78BFA"))
        });
        statsBtn.Child = statsInner;
        // The statistics window opens in the same modal, owned way as the gallery.
        statsBtn.MouseLeftButtonUp += (_, _) => new AgentStatsDashboardWindow { Owner = Window.GetWindow(this) }.ShowDialog();
        statsBtn.MouseEnter += (s, _) => ((System.Windows.Controls.Border)s).Opacity = 0.8;
        statsBtn.MouseLeave += (s, _) => ((System.Windows.Controls.Border)s).Opacity = 1;
        secondaryRow.Children.Add(statsBtn);

        // The gallery/stats row is the last queued element. Its background tints reuse each text
        // color's RGB at alpha 24 of 255, so the fill is a faint wash of the label color.
        descWrap.Add(secondaryRow);

        // ── 섹션 헤더 ──
        var sectionHeader = new TextBlock
        {
            Text = $"슬래시 스킬 ({skills.Count})",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = TryFindResource("PrimaryText") as System.Windows.Media.Brush ?? Brushes.White,
            Margin = new Thickness(2, 16, 0, 8)
        };
        // The header goes in first at insertIdx, and the post-increment moves the index past it.
        // Because insertIdx is passed by ref, the caller resumes inserting right after everything
        // this method adds.
        AgentEtcContent.Children.Insert(insertIdx++, sectionHeader);

        // Each queued element is inserted at the advancing index, which keeps descWrap's order
        // below the header.
        foreach (var el in descWrap)
            AgentEtcContent.Children.Insert(insertIdx++, el);
    }

    /// <summary>스킬 그룹 카드 (접기/펼치기 + 스킬 목록)</summary>
    private System.Windows.Controls.Border CreateSkillGroupCard(string title, string icon, string colorHex,
        System.Collections.Generic.List<SkillDefinition> skills)
    {
        // colorHex must be a string that ColorConverter can parse; the converted color is used
        // only for the group icon.
        var accentColor = (Color)ColorConverter.ConvertFromString(colorHex);

        var card = new System.Windows.Controls.Border
        {
            Background = TryFindResource("ItemBackground") as System.Windows.Media.Brush ?? Brushes.White,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 0, 6)
        };

        var outer = new StackPanel();

        // ── 그룹 헤더 (클릭으로 접기/펼치기) ──
        var skillItemsPanel = new StackPanel { Visibility = Visibility.Collapsed };
        // The arrow sits at rotation 0 while the list is collapsed and is turned to 90 when it
        // opens. The centred RenderTransformOrigin makes it rotate in place instead of around its
        // top-left corner.
        var arrow = new TextBlock
        {
            Text = "\uE70D", FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            FontSize = 9,
            Foreground = TryFindResource("SecondaryText") as System.Windows.Media.Brush ?? Brushes.Gray,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new System.Windows.Media.RotateTransform(0)
        };
        var headerPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        headerPanel.Children.Add(arrow);
        headerPanel.Children.Add(new TextBlock
        {
            Text = icon, FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            FontSize = 14, Foreground = new SolidColorBrush(accentColor),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0)
        });
        headerPanel.Children.Add(new TextBlock
        {
            Text = $"{title}  ({skills.Count})", FontSize = 12.5, FontWeight = FontWeights.SemiBold,
            Foreground = TryFindResource("PrimaryText") as System.Windows.Media.Brush ?? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1A1B2E")),
            VerticalAlignment = VerticalAlignment.Center
        });

        var headerBorder = new System.Windows.Controls.Border
        {
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
        };
        headerBorder.Child = headerPanel;
        // The header toggles the list on mouse-down, unlike the action buttons, which react on
        // mouse-up.
        headerBorder.MouseLeftButtonDown += (s, e) =>
        {
            // Marking the event handled stops it from bubbling to ancestor elements, so the click
            // only toggles this card.
            e.Handled = true;
            // The current state is read before it is flipped. If the list was visible, it
            // collapses and the arrow returns to 0. If it was collapsed, it opens and the arrow
            // turns to 90.
            bool isOpen = skillItemsPanel.Visibility == Visibility.Visible;
            skillItemsPanel.Visibility = isOpen ? Visibility.Collapsed : Visibility.Visible;
            // A new RotateTransform replaces the old one on every toggle instead of changing the
            // existing transform's angle.
            arrow.RenderTransform = new System.Windows.Media.RotateTransform(isOpen ? 0 : 90);
        };
        outer.Children.Add(headerBorder);

        // ── 스킬 목록 (접힌 상태) ──
        skillItemsPanel.Children.Add(new System.Windows.Controls.Border { Height = 1, Background = TryFindResource("BorderColor") as System.Windows.Media.Brush ?? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0F0F4")), Margin = new Thickness(0, 2, 0, 4) });

        // Each skill gets a row with its slash name, an optional badge and a
        // label-plus-description line. The rows follow the order of the list passed in, which
        // preserves the order of SkillService.Skills.
        foreach (var skill in skills)
        {
            var itemPanel = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
            var namePanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

            // Unavailable skills are drawn in gray at half opacity. Available ones use the theme's
            // AccentColor brush, or a fixed blue if that resource is missing.
            namePanel.Children.Add(new TextBlock
            {
                Text = "/" + skill.Name,
                FontSize = 12d,
                Foreground = skill.IsAvailable
                    ? (TryFindResource("AccentColor") as System.Windows.Media.Brush ?? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4B5EFC")))
                    : Brushes.Gray,
                FontFamily = new System.Windows.Media.FontFamily("Consolas, Cascadia Code, Segoe UI"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 8, 0),
                Opacity = skill.IsAvailable ? 1.0 : 0.5
            });

            // 런타임 필요 시 태그 배지 표시
            if (!skill.IsAvailable && !string.IsNullOrEmpty(skill.Requires))
            {
                // A red hint badge appears only when the skill is unavailable and names a required
                // runtime. An unavailable skill with no Requires value is dimmed but gets no
                // badge.
                namePanel.Children.Add(new System.Windows.Controls.Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(32, 248, 113, 113)),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(5, 1, 5, 1),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = skill.UnavailableHint,
                        FontSize = 9,
                        Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113)),
                        FontWeight = FontWeights.SemiBold
                    }
                });
            }
            // 런타임이 설치되어 사용 가능한 경우 체크 배지
            else if (skill.IsAvailable && !string.IsNullOrEmpty(skill.Requires))
            {
                // A green "available" badge appears only for skills that declare Requires and are
                // currently available. Built-in skills, whose Requires is empty, never show a
                // badge.
                namePanel.Children.Add(new System.Windows.Controls.Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(32, 52, 211, 153)),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(5, 1, 5, 1),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = "✓ 사용 가능",
                        FontSize = 9,
                        Foreground = new SolidColorBrush(Color.FromRgb(52, 211, 153)),
                        FontWeight = FontWeights.SemiBold
                    }
                });
            }

            itemPanel.Children.Add(namePanel);
            // The label and description are joined with an em dash. This line is dimmed to 0.5
            // together with the name when the skill is unavailable.
            itemPanel.Children.Add(new TextBlock
            {
                Text = skill.Label + " — " + skill.Description,
                FontSize = 11.5,
                Foreground = TryFindResource("SecondaryText") as System.Windows.Media.Brush ?? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6666AA")),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(4, 3, 0, 0),
                Opacity = skill.IsAvailable ? 1.0 : 0.5
            });
            // The item rows go into skillItemsPanel, which starts collapsed, so every card opens
            // closed until its header is clicked.
            skillItemsPanel.Children.Add(itemPanel);
        }

        outer.Children.Add(skillItemsPanel);
        card.Child = outer;
        return card;
    }

    private void BuildTextActionCommandsPanel()
    {
        if (TextActionCommandsPanel == null) return;
        // The panel is cleared first so that calling this method again rebuilds the rows instead
        // of appending duplicates.
        TextActionCommandsPanel.Children.Clear();

        // Without a settings service nothing is built, so the panel is left empty after the clear.
        var svc = (Application.Current as App)?.SettingsService;
        if (svc == null) return;

        // enabled refers to the live settings list, not a copy. The toggle handlers below add to
        // and remove from it in place and then persist it with Save.
        var enabled = svc.Settings.Launcher.TextActionCommands;

        // 토글 스위치 스타일 참조
        var toggleStyle = TryFindResource("ToggleSwitch") as Style;

        // Only the commands listed in AvailableCommands get a row. Names stored in the settings
        // that are not in that list remain in the list but show no toggle.
        foreach (var (name, label) in TextActionPopup.AvailableCommands)
        {
            var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // 레이블
            var lbl = new TextBlock
            {
                Text       = label,
                FontSize   = 12.5,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = TryFindResource("PrimaryText") as System.Windows.Media.Brush ?? Brushes.Black
            };
            Grid.SetColumn(lbl, 0);
            row.Children.Add(lbl);

            // 토글 (Named captured for lambda)
            var capturedKey = name;
            // The initial state matches names case-insensitively. For example, a stored "copy"
            // checks the toggle for a command named "Copy".
            var toggle = new CheckBox
            {
                IsChecked            = enabled.Contains(name, StringComparer.OrdinalIgnoreCase),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment   = VerticalAlignment.Center,
            };
            if (toggleStyle != null) toggle.Style = toggleStyle;
            // The key is added only if it is not already present under a case-insensitive match,
            // so repeated Checked events never create duplicates. Save runs every time.
            toggle.Checked += (_, _) =>
            {
                if (!enabled.Contains(capturedKey, StringComparer.OrdinalIgnoreCase)) enabled.Add(capturedKey);
                svc.Save();
            };
            toggle.Unchecked += (_, _) =>
            {
                // At least one command must stay enabled. With one entry left, the toggle is
                // forced back on and nothing is removed; forcing it on raises Checked, which finds
                // the key already present and only saves again.
                if (enabled.Count <= 1) { toggle.IsChecked = true; return; } // 최소 1개 유지
                // RemoveAll drops every entry matching the key case-insensitively, so differently
                // cased duplicates are removed together.
                enabled.RemoveAll(x => string.Equals(x, capturedKey, StringComparison.OrdinalIgnoreCase));
                svc.Save();
            };
            Grid.SetColumn(toggle, 1);
            row.Children.Add(toggle);

            TextActionCommandsPanel.Children.Add(row);
        }
    }

    // ─── 테마 서브 탭 ─────────────────────────────────────────────────────────

    private void ThemeSubTab_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can be raised while the XAML is still loading, before these named panels are
        // assigned. The guard turns those early calls into no-ops.
        if (ThemeSelectPanel == null || ThemeColorsPanel == null) return;
        // Exactly one panel is shown: the select panel when the select tab is checked, otherwise
        // the colors panel, including when ThemeSubTabSelect is null.
        if (ThemeSubTabSelect?.IsChecked == true)
        {
            ThemeSelectPanel.Visibility = Visibility.Visible;
            ThemeColorsPanel.Visibility = Visibility.Collapsed;
        }
        else
        {
            ThemeSelectPanel.Visibility = Visibility.Collapsed;
            ThemeColorsPanel.Visibility = Visibility.Visible;
        }
    }

    // ─── 일반 서브 탭 (메인/알림/데이터저장) ───────────────────────────────────

    private void GeneralSubTab_Checked(object sender, RoutedEventArgs e)
    {
        if (GeneralMainPanel == null || GeneralNotifyPanel == null) return;
        // The notification content is moved the first time any general sub-tab becomes checked.
        // The _notifyMoved flag keeps later calls from moving it again.
        if (!_notifyMoved && NotifyContent != null)
        {
            MoveNotifyTabContent();
            _notifyMoved = true;
        }
        // Each panel is visible only when its own tab button is checked. If a button is null, its
        // panel is collapsed.
        GeneralMainPanel.Visibility   = GeneralSubTabMain?.IsChecked   == true ? Visibility.Visible : Visibility.Collapsed;
        GeneralNotifyPanel.Visibility = GeneralSubTabNotify?.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        if (GeneralStoragePanel != null)
        {
            GeneralStoragePanel.Visibility = GeneralSubTabStorage?.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            // Storage info is refreshed every time the storage sub-tab is selected, so the figures
            // are re-read on each visit rather than only once.
            if (GeneralSubTabStorage?.IsChecked == true)
                RefreshStorageInfo2();
        }
    }
}
