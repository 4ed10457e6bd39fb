/*
 * Builds parts of the settings window in code: a slash-skill section inserted into
 * AgentEtcContent, toggles for the text-selection popup commands, and handlers that swap the
 * visible theme and general sub-panels. BuildSkillListSection reads SkillService.Skills and splits
 * them by whether Requires is set. It asks CreateSkillGroupCard for one collapsible card per
 * non-empty group, then adds an import/export row and a gallery/stats row. All of this is inserted
 * at an index the caller passes by reference, which is advanced so later sections land after it.
 * The command toggles edit the launcher's TextActionCommands list in place and save after every
 * change, while the sub-tab handlers only flip Visibility, plus a one-time move of notification
 * content and a storage refresh on entry.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Runtime.InteropServices;
using TortaRio.Handlers;
using TortaRio.Services;
using TortaRio.Themes;
using Microsoft.Win32;
using WpfButton = System.Windows.Controls.Button;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfStyle = System.Windows.Style;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;
using WpfWindow = System.Windows.Window;

namespace TortaRio.Views;

public partial class SettingsWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
{
    // ─── Agent 스킬 카드 목록 ─────────────────────────────────────────────

    private void BuildSkillListSection(ref int insertIdx)
    {
        // Without the host panel nothing is inserted and insertIdx is left as the caller passed
        // it.
        if (AgentEtcContent == null) return;

        var skills = Services.Agent.SkillService.Skills;
        // An empty skill list also leaves the section out entirely, header included, with
        // insertIdx unchanged.
        if (skills.Count == 0) return;

        // accentBrush colors the gallery button and secondary the help text; the group cards and
        // the import button use their own hex values.
        var accent     = ThemeResourceHelper.HexColor("#4B5EFC");
        var accentBrush = new System.Windows.Media.SolidColorBrush(accent);
        var secondary  = ThemeResourceHelper.HexColor("#6666AA");

        // Holds the section's elements in display order: the help text, zero to two group cards
        // and the two button rows. They are inserted after the header at the end, so this count
        // decides how far insertIdx moves.
        var items = new List<System.Windows.UIElement>();

        // 도움말 텍스트
        items.Add(new TextBlock
        {
            Text = "/ 명령으로 호출할 수 있는 스킬 목록입니다. 앱 내장 + 사용자 추가 스킬이 포함됩니다.\n(스킬은 사용자가 직접 /명령어를 입력해야 실행됩니다. LLM이 자동 호출하지 않습니다.)",
            FontSize   = 11,
            Foreground = new System.Windows.Media.SolidColorBrush(secondary),
            Margin     = new Thickness(2, 0, 0, 10),
            TextWrapping = TextWrapping.Wrap,
        });

        // 그룹 분류: 내장(Requires 없음) / 고급(Requires 있음)
        var builtIn   = skills.Where(s =>  string.IsNullOrEmpty(s.Requires)).ToList();
        // Every skill lands in exactly one group: null or empty Requires means built-in, anything
        // else advanced. For example, three skills where one has Requires set give cards of 2 and
        // 1.
        var advanced  = skills.Where(s => !string.IsNullOrEmpty(s.Requires)).ToList();

        // A card is added only for a group with members, so when no skill has Requires set only
        // the built-in card appears.
        if (builtIn.Count > 0)
        {
            // 내장 스킬 카드
            items.Add(CreateSkillGroupCard("내장 스킬", "\uE768", "#34D399", builtIn));
        }

        if (advanced.Count > 0)
        {
            // 런타임 필요 스킬 카드
            items.Add(CreateSkillGroupCard("고급 스킬 (런타임 필요)", "\uE9D9", "#A78BFA", advanced));
        }

        // ── 스킬 가져오기 / 내보내기 버튼 ──
        {
            // Borders act as buttons here: clicks come from MouseLeftButtonUp and hover feedback
            // from the Opacity handlers.
            var btnBarImport = new StackPanel { Orientation = Orientation.Horizontal,
                Margin = new Thickness(2, 4, 0, 10) };

            // 가져오기(.zip)
            var btnImport = new Border
            {
                Background   = ThemeResourceHelper.HexBrush("#4B5EFC"),
                CornerRadius = new CornerRadius(8),
                Padding      = new Thickness(14, 7, 14, 7),
                Margin       = new Thickness(0, 0, 8, 0),
                Cursor       = System.Windows.Input.Cursors.Hand,
            };
            var importStack = new StackPanel { Orientation = Orientation.Horizontal };
            importStack.Children.Add(new TextBlock
            {
                Text       = "\uE8B5",
                FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                FontSize   = 12, Foreground = System.Windows.Media.Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                Margin     = new Thickness(0, 0, 6, 0),
            });
            importStack.Children.Add(new TextBlock
            {
                Text       = "스킬 가져오기 (.zip)",
                FontSize   = 12, FontWeight = FontWeights.SemiBold,
                Foreground = System.Windows.Media.Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
            });
            btnImport.Child = importStack;
            // Import runs SkillImport_Click when the left button is released over the border.
            btnImport.MouseLeftButtonUp += SkillImport_Click;
            // Hover dims the border to 0.85 and leaving restores full opacity; the cast to Border
            // holds because the handler is attached only to this Border.
            btnImport.MouseEnter += (s, _) => ((Border)s).Opacity = 0.85;
            btnImport.MouseLeave += (s, _) => ((Border)s).Opacity = 1;
            btnBarImport.Children.Add(btnImport);

            // 내보내기
            var btnExport = new Border
            {
                Background   = ThemeResourceHelper.HexBrush("#F0F1F5"),
                CornerRadius = new CornerRadius(8),
                Padding      = new Thickness(14, 7, 14, 7),
                Cursor       = System.Windows.Input.Cursors.Hand,
            };
            var exportStack = new StackPanel { Orientation = Orientation.Horizontal };
            exportStack.Children.Add(new TextBlock
            {
                Text       = "\uEDE1",
                FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                FontSize   = 12, Foreground = ThemeResourceHelper.HexBrush("#555"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin     = new Thickness(0, 0, 6, 0),
            });
            exportStack.Children.Add(new TextBlock
            {
                Text       = "스킬 내보내기",
                FontSize   = 12, FontWeight = FontWeights.SemiBold,
                Foreground = ThemeResourceHelper.HexBrush("#444"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            btnExport.Child = exportStack;
            btnExport.MouseLeftButtonUp += SkillExport_Click;
            btnExport.MouseEnter += (s, _) => ((Border)s).Opacity = 0.85;
            btnExport.MouseLeave += (s, _) => ((Border)s).Opacity = 1;
            btnBarImport.Children.Add(btnExport);

            // The import/export row is added to items before the gallery row, so it appears above
            // it.
            items.Add(btnBarImport);
        }

        // ── 스킬 갤러리 + 통계 버튼 ──
        {
            var btnBar = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin      = new Thickness(2, 0, 0, 12),
            };

            // 갤러리 열기 버튼
            var btnGallery = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding      = new Thickness(14, 7, 14, 7),
                Margin       = new Thickness(0, 0, 8, 0),
                Background   = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(24, 75, 94, 252)),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            // The gallery background set above is the RGB of #4B5EFC (75, 94, 252) at alpha 24 of
            // 255, a faint tint of the accent used by its text.
            var galleryStack = new StackPanel { Orientation = Orientation.Horizontal };
            galleryStack.Children.Add(new TextBlock
            {
                Text       = "\uE768",
                FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                FontSize   = 12, Foreground = accentBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin     = new Thickness(0, 0, 6, 0),
            });
            galleryStack.Children.Add(new TextBlock
            {
                Text = "스킬 갤러리 열기",
                FontSize   = 12, FontWeight = FontWeights.SemiBold,
                Foreground = accentBrush,
            });
            btnGallery.Child = galleryStack;
            btnGallery.MouseLeftButtonUp += (_, _) =>
            {
                // ShowDialog blocks the settings window until the gallery closes. GetWindow(this)
                // returns this window itself, so the gallery is owned by it and stays above it.
                var w = new SkillGalleryWindow();
                w.Owner = System.Windows.Window.GetWindow(this);
                w.ShowDialog();
            };
            btnGallery.MouseEnter += (s, _) => ((Border)s).Opacity = 0.8;
            btnGallery.MouseLeave += (s, _) => ((Border)s).Opacity = 1.0;
            btnBar.Children.Add(btnGallery);

            // 통계 보기 버튼
            var violetAccent   = ThemeResourceHelper.HexColor("#A78BFA");
            var violetBrush    = new System.Windows.Media.SolidColorBrush(violetAccent);
            var btnStats = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding      = new Thickness(14, 7, 14, 7),
                Background   = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(24, 167, 139, 250)),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            // The stats background set above is 167, 139, 250, which is #A78BFA, at alpha 24. It
            // is the same violet used for the advanced-skills card.
            var statsStack = new StackPanel { Orientation = Orientation.Horizontal };
            statsStack.Children.Add(new TextBlock
            {
                Text       = "\uE9D9",
                FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                FontSize   = 12, Foreground = violetBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin     = new Thickness(0, 0, 6, 0),
            });
            statsStack.Children.Add(new TextBlock
            {
                Text = "실행 통계 보기",
                FontSize   = 12, FontWeight = FontWeights.SemiBold,
                Foreground = violetBrush,
            });
            btnStats.Child = statsStack;
            btnStats.MouseLeftButtonUp += (_, _) =>
            {
                // The dashboard is also modal, so the settings window stays blocked until it
                // closes.
                var dlg = new AgentStatsDashboardWindow();
                dlg.Owner = System.Windows.Window.GetWindow(this);
                dlg.ShowDialog();
            };
            btnStats.MouseEnter += (s, _) => ((Border)s).Opacity = 0.8;
            btnStats.MouseLeave += (s, _) => ((Border)s).Opacity = 1.0;
            btnBar.Children.Add(btnStats);

            items.Add(btnBar);
        }

        // 삽입
        var header = new TextBlock
        {
            Text       = $"슬래시 스킬 ({skills.Count})",
            FontSize   = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = TryFindResource("PrimaryText") as System.Windows.Media.Brush
                         ?? System.Windows.Media.Brushes.White,
            Margin     = new Thickness(2, 16, 0, 8),
        };
        // The header shows the total count across both groups, so 5 built-in and 2 advanced skills
        // give (7). It is inserted first and each item follows, with insertIdx post-incremented
        // each time. With insertIdx 3 and five items, the header lands at 3, the items at 4 to 8,
        // and the caller gets back 9.
        AgentEtcContent.Children.Insert(insertIdx++, header);
        foreach (var item in items)
            AgentEtcContent.Children.Insert(insertIdx++, item);
    }

    /// <summary>
    /// Builds one collapsible card with a clickable header row (arrow, icon, and a title with the
    /// group count) and a hidden panel holding a divider plus one row per skill. colorHex only
    /// tints the icon, and every theme brush falls back to a fixed color when TryFindResource finds
    /// nothing.
    /// </summary>
    private Border CreateSkillGroupCard(string title, string icon, string colorHex,
        List<Services.Agent.SkillDefinition> skills)
    {
        var accentColor = ThemeResourceHelper.HexColor(colorHex);

        var card = new Border
        {
            Background   = TryFindResource("ItemBackground") as System.Windows.Media.Brush
                           ?? System.Windows.Media.Brushes.White,
            CornerRadius = new CornerRadius(10),
            Padding      = new Thickness(14, 10, 14, 10),
            Margin       = new Thickness(0, 0, 0, 6),
        };

        // cardStack holds the header row and then the items panel. The panel starts Collapsed, so
        // every card opens folded to match the arrow's 0 degree rotation.
        var cardStack = new StackPanel();

        // 스킬 항목 패널 (처음엔 숨김)
        var skillItemsPanel = new StackPanel { Visibility = System.Windows.Visibility.Collapsed };

        // 접기 화살표 (접힌 상태 기본)
        var arrow = new TextBlock
        {
            Text       = "\uE70D",
            FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            FontSize   = 9,
            Foreground = TryFindResource("SecondaryText") as System.Windows.Media.Brush
                         ?? System.Windows.Media.Brushes.Gray,
            VerticalAlignment = VerticalAlignment.Center,
            Margin     = new Thickness(0, 0, 6, 0),
            RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
            RenderTransform = new System.Windows.Media.RotateTransform(0),  // 기본 접힘 (0도)
        };

        // 헤더 행 (아이콘 + 제목 + 화살표)
        var headerRow = new Border
        {
            Background = System.Windows.Media.Brushes.Transparent,
            Cursor     = System.Windows.Input.Cursors.Hand,
        };
        var headerStack = new StackPanel { Orientation = Orientation.Horizontal };

        headerStack.Children.Add(arrow);
        headerStack.Children.Add(new TextBlock
        {
            Text       = icon,
            FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            FontSize   = 14,
            Foreground = new System.Windows.Media.SolidColorBrush(accentColor),
            VerticalAlignment = VerticalAlignment.Center,
            Margin     = new Thickness(0, 0, 8, 0),
        });
        headerStack.Children.Add(new TextBlock
        {
            Text       = $"{title}  ({skills.Count})",
            FontSize   = 12.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = TryFindResource("PrimaryText") as System.Windows.Media.Brush
                         ?? ThemeResourceHelper.HexBrush("#1A1B2E"),
            VerticalAlignment = VerticalAlignment.Center,
        });

        headerRow.Child = headerStack;

        // 클릭 시 접기/펼치기
        headerRow.MouseLeftButtonDown += (s, e) =>
        {
            // Marking the event handled stops the press from also bubbling to enclosing elements.
            e.Handled = true;
            // The state is read from the panel itself, so no separate flag is kept: Visible means
            // the card was open and now folds, and anything else unfolds. The arrow gets a new
            // transform, 90 degrees when opening and 0 when folding, with no animation.
            bool isExpanded = skillItemsPanel.Visibility == System.Windows.Visibility.Visible;
            skillItemsPanel.Visibility = isExpanded
                ? System.Windows.Visibility.Collapsed
                : System.Windows.Visibility.Visible;
            // ▶ 접힘 상태(0도), ▼ 펼침 상태(90도)
            arrow.RenderTransform = new System.Windows.Media.RotateTransform(isExpanded ? 0 : 90);
        };

        cardStack.Children.Add(headerRow);

        // 스킬 항목 목록 (skillItemsPanel 내부에)
        skillItemsPanel.Children.Add(new Border
        {
            Height     = 1,
            Background = TryFindResource("BorderColor") as System.Windows.Media.Brush
                         ?? ThemeResourceHelper.HexBrush("#F0F0F4"),
            Margin     = new Thickness(0, 2, 0, 4),
        });
        // Rows follow the order of the list passed in, which is SkillService.Skills order filtered
        // to this group.
        foreach (var sk in skills)
        {
            var row = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
            var nameRow = new StackPanel { Orientation = Orientation.Horizontal };

            // Unavailable skills get a gray name at half opacity, while available ones use
            // AccentColor or #4B5EFC as the fallback.
            nameRow.Children.Add(new TextBlock
            {
                Text       = $"/{sk.Name}",
                FontSize   = 12,
                FontFamily = new System.Windows.Media.FontFamily("Consolas, Cascadia Code, Segoe UI"),
                Foreground = !sk.IsAvailable
                    ? System.Windows.Media.Brushes.Gray
                    : TryFindResource("AccentColor") as System.Windows.Media.Brush
                      ?? ThemeResourceHelper.HexBrush("#4B5EFC"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin     = new Thickness(4, 0, 8, 0),
                Opacity    = sk.IsAvailable ? 1.0 : 0.5,
            });

            // A badge needs Requires to be set. An unavailable skill shows the red UnavailableHint
            // pill and an available one the green check pill. A skill without Requires gets no
            // badge even when unavailable, only dimmed text.
            if (!sk.IsAvailable && !string.IsNullOrEmpty(sk.Requires))
            {
                nameRow.Children.Add(new Border
                {
                    Background   = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromArgb(32, 248, 113, 113)),
                    CornerRadius = new CornerRadius(4),
                    Padding      = new Thickness(5, 1, 5, 1),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text       = sk.UnavailableHint,
                        FontSize   = 9,
                        Foreground = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(248, 113, 113)),
                        FontWeight = FontWeights.SemiBold,
                    },
                });
            }
            else if (sk.IsAvailable && !string.IsNullOrEmpty(sk.Requires))
            {
                nameRow.Children.Add(new Border
                {
                    Background   = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromArgb(32, 52, 211, 153)),
                    CornerRadius = new CornerRadius(4),
                    Padding      = new Thickness(5, 1, 5, 1),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text       = "✓ 사용 가능",
                        FontSize   = 9,
                        Foreground = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(52, 211, 153)),
                        FontWeight = FontWeights.SemiBold,
                    },
                });
            }

            row.Children.Add(nameRow);
            // The second line joins Label and Description with an em dash and dims to 0.5 together
            // with the name when the skill is unavailable.
            row.Children.Add(new TextBlock
            {
                Text        = $"{sk.Label} — {sk.Description}",
                FontSize    = 11.5,
                Foreground  = TryFindResource("SecondaryText") as System.Windows.Media.Brush
                              ?? ThemeResourceHelper.HexBrush("#6666AA"),
                TextWrapping = TextWrapping.Wrap,
                Margin      = new Thickness(4, 3, 0, 0),
                Opacity     = sk.IsAvailable ? 1.0 : 0.5,
            });
            skillItemsPanel.Children.Add(row);
        }

        // The items panel follows the header in the stack, so expanding pushes its rows out below
        // the header.
        cardStack.Children.Add(skillItemsPanel);
        card.Child = cardStack;
        return card;
    }

    /// <summary>텍스트 선택 팝업 명령 항목을 동적 빌드합니다.</summary>
    private void BuildTextActionCommandsPanel()
    {
        // Clearing first lets this run again without duplicating rows.
        if (TextActionCommandsPanel == null) return;
        TextActionCommandsPanel.Children.Clear();

        // Without a settings service the panel stays empty after the clear.
        var svc = CurrentApp?.SettingsService;
        if (svc == null) return;

        // enabled is the settings list itself, so the handlers below change the settings directly
        // and Save only persists them.
        var enabled  = svc.Settings.Launcher.TextActionCommands;
        var toggleStyle = TryFindResource("ToggleSwitch") as System.Windows.Style;

        // Creates one row per entry in TextActionPopup.AvailableCommands, with the label in a star
        // column and the toggle right-aligned in an auto column.
        foreach (var (key, label) in TextActionPopup.AvailableCommands)
        {
            var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var lbl = new TextBlock
            {
                Text              = label,
                FontSize          = 12.5,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground        = TryFindResource("PrimaryText") as Brush ?? Brushes.Black,
            };
            Grid.SetColumn(lbl, 0);
            row.Children.Add(lbl);

            // The initial state matches case-insensitively, so a stored key that differs only in
            // case still shows as on.
            var chk = new System.Windows.Controls.CheckBox
            {
                IsChecked           = enabled.Contains(key, StringComparer.OrdinalIgnoreCase),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment   = VerticalAlignment.Center,
            };
            // Without a ToggleSwitch style in the resources, the default checkbox look is used.
            if (toggleStyle != null) chk.Style = toggleStyle;

            // The key is added only if absent, which keeps the list free of duplicates, and is
            // saved at once.
            chk.Checked += (_, _) =>
            {
                if (!enabled.Contains(key, StringComparer.OrdinalIgnoreCase))
                    enabled.Add(key);
                svc.Save();
            };
            // 마지막 하나 남은 항목은 끌 수 없도록
            chk.Unchecked += (_, _) =>
            {
                // This refuses to remove the last enabled command. With enabled ["x"], unchecking
                // x sets the box back to checked, which raises Checked; that handler finds x
                // present and only saves. With two or more entries, every copy of the key is
                // removed and the list is saved.
                if (enabled.Count <= 1) { chk.IsChecked = true; return; }
                enabled.RemoveAll(x => string.Equals(x, key, StringComparison.OrdinalIgnoreCase));
                svc.Save();
            };

            Grid.SetColumn(chk, 1);
            row.Children.Add(chk);
            TextActionCommandsPanel.Children.Add(row);
        }
    }

    /// <summary>테마 편집기 서브탭 전환 (색상편집 ↔ 테마선택)</summary>
    private void ThemeSubTab_Checked(object sender, RoutedEventArgs e)
    {
        // Returns while either panel field is still null, as when a radio button raises Checked
        // before the named elements are connected.
        if (ThemeSelectPanel == null || ThemeColorsPanel == null) return;
        // Only the select tab is tested, so any state other than checked, including a null tab,
        // shows the colors panel. The two panels are always shown opposite each other.
        bool isSelect = ThemeSubTabSelect?.IsChecked == true;
        ThemeSelectPanel.Visibility = isSelect ? Visibility.Visible : Visibility.Collapsed;
        ThemeColorsPanel.Visibility = isSelect ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// 범용 설정 서브탭 전환 — RadioButton으로 패널(메인 / 알림 / 저장소)을 전환합니다.
    /// </summary>
    private void GeneralSubTab_Checked(object sender, RoutedEventArgs e)
    {
        // Uses the same early return as the theme handler until both panels exist.
        if (GeneralMainPanel == null || GeneralNotifyPanel == null) return;

        // 최초 1회 — 알림 탭 콘텐츠를 알림 패널로 이동
        if (!_notifyMoved && NotifyContent != null)
        {
            // _notifyMoved makes the move happen at most once. If NotifyContent is still null, the
            // move is tried again on a later check.
            MoveNotifyTabContent();
            _notifyMoved = true;
        }

        // Each panel is visible only while its own tab is checked, so all of them collapse when
        // none is checked.
        GeneralMainPanel.Visibility =
            (GeneralSubTabMain?.IsChecked == true)
                ? Visibility.Visible : Visibility.Collapsed;
        GeneralNotifyPanel.Visibility =
            (GeneralSubTabNotify?.IsChecked == true)
                ? Visibility.Visible : Visibility.Collapsed;

        // 저장소 서브탭 — 진입 시 폴더 정보 자동 갱신
        if (GeneralStoragePanel != null)
        {
            GeneralStoragePanel.Visibility =
                (GeneralSubTabStorage?.IsChecked == true)
                    ? Visibility.Visible : Visibility.Collapsed;
            // Storage info is refreshed on every switch to that tab, so its folder details are
            // current each time it is shown.
            if (GeneralSubTabStorage?.IsChecked == true) RefreshStorageInfo2();
        }
    }
}
