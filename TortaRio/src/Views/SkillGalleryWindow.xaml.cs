/*
 * Shows every skill from SkillService as a card, grouped by a category pill bar, and lets the user
 * add, import, edit, duplicate, export, delete or inspect skills. The pill bar and the card list
 * are always rebuilt together by BuildCategoryFilter followed by RenderSkills, and both read the
 * shared _selectedCategory field. Every action that changes skill files reloads SkillService where
 * the code calls LoadSkills, then rebuilds both panels so the counts and badges match the files. A
 * user skill is recognised only by its FilePath starting with the TortaRio skills folder under
 * ApplicationData. That folder path is rebuilt in each method that needs it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TortaRio.Services.Agent;

namespace TortaRio.Views;

/// <summary>
/// 스킬 갤러리 — 카테고리 필터 + 스킬 카드 목록 UI.
/// 사용자 정의 스킬(%APPDATA%) 은 시각적 편집기와 삭제 버튼 제공.
/// </summary>
public partial class SkillGalleryWindow : Window
{
    /// <summary>
    /// Holds the label of the chosen pill. The default "전체" matches the first pill
    /// BuildCategoryFilter always adds and the switch default in FilterSkills. Any label that
    /// FilterSkills does not match also shows every skill.
    /// </summary>
    private string _selectedCategory = "전체";

    public SkillGalleryWindow()
    {
        InitializeComponent();
        // Both panels are filled only after the window has loaded, not in the constructor. The
        // same two calls are repeated after every change.
        Loaded += (_, _) =>
        {
            BuildCategoryFilter();
            RenderSkills();
        };
    }

    // ── 창 이동 ────────────────────────────────────────────────────────────

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Presses in the rightmost 160 pixels fall on the add, import and close buttons. Returning
        // here keeps DragMove from taking the mouse before those buttons get their
        // MouseLeftButtonUp.
        if (e.GetPosition(this).X > ActualWidth - 160) return;
        // A double click toggles between maximized and normal. A single press starts a window
        // drag.
        if (e.ClickCount == 2) WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        else DragMove();
    }

    private void BtnClose_Click(object sender, MouseButtonEventArgs e) => Close();

    private void BtnAddSkill_Click(object sender, MouseButtonEventArgs e)
    {
        // Opening the editor with no skill argument creates a new skill. Both panels are redrawn
        // only when the dialog returns true, so a cancelled editor changes nothing.
        var editor = new SkillEditorWindow { Owner = this };
        if (editor.ShowDialog() == true)
        {
            BuildCategoryFilter();
            RenderSkills();
        }
    }

    private void BtnImport_Click(object sender, MouseButtonEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "스킬 패키지 (*.zip)|*.zip",
            Title = "가져올 스킬 zip 파일을 선택하세요"
        };
        // A cancelled or closed file dialog ends the import with no message.
        if (dialog.ShowDialog() != true) return;

        // ImportSkills returns how many skills it brought in. Zero counts as failure and shows the
        // failure message, even when the archive simply held nothing to import.
        int imported = SkillService.ImportSkills(dialog.FileName);
        if (imported > 0)
        {
            CustomMessageBox.Show($"스킬 {imported}개를 성공적으로 가져왔습니다.", "스킬 가져오기");
            BuildCategoryFilter();
            RenderSkills();
        }
        else
        {
            CustomMessageBox.Show("스킬 가져오기에 실패했습니다.", "스킬 가져오기");
        }
    }

    // ── 카테고리 필터 ──────────────────────────────────────────────────────

    private void BuildCategoryFilter()
    {
        // The pills are rebuilt from scratch each time. This is how the highlight follows
        // _selectedCategory, because colours are set only when a pill is created.
        CategoryFilterBar.Children.Clear();

        // Categories come only from the skills that exist. For example, with no skill that has a
        // Requires value, the "고급 (런타임)" pill is not shown.
        var skills = SkillService.Skills;
        var categories = new List<string> { "전체" };

        // 소스별 분류
        var sources = skills.Select(s => string.IsNullOrEmpty(s.Requires) ? "내장" : "고급 (런타임)")
            .Distinct().ToList();

        // 사용자 정의 스킬이 있으면 "사용자" 카테고리 추가
        string userFolder = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TortaRio", "skills");
        // The prefix test ignores case, matching how Windows treats paths.
        var userSkills = skills.Where(s => s.FilePath.StartsWith(userFolder, StringComparison.OrdinalIgnoreCase)).ToList();
        // "사용자" is added after the Distinct list, so it appears once, after the source-based
        // pills.
        if (userSkills.Count > 0) sources.Add("사용자");

        categories.AddRange(sources);

        foreach (var cat in categories)
        {
            // The category label is kept in Tag so the click handler can read it back from the
            // sender without capturing the loop variable.
            var pill = new Border
            {
                Tag = cat,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 5, 14, 5),
                Margin = new Thickness(0, 0, 6, 0),
                Background = cat == _selectedCategory
                    ? new SolidColorBrush(Color.FromRgb(0x4B, 0x5E, 0xFC))
                    : TryFindResource("ItemBackground") as Brush ?? Brushes.Transparent,
                Cursor = Cursors.Hand
            };

            var tb = new TextBlock
            {
                Text = cat,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = cat == _selectedCategory
                    ? Brushes.White
                    : TryFindResource("SecondaryText") as Brush ?? Brushes.Gray
            };
            pill.Child = tb;

            // A click stores the pill's label and rebuilds both panels. Clicking the pill that is
            // already selected redraws the same view.
            pill.MouseLeftButtonUp += (s, _) =>
            {
                if (s is Border b && b.Tag is string c)
                {
                    _selectedCategory = c;
                    BuildCategoryFilter();
                    RenderSkills();
                }
            };

            CategoryFilterBar.Children.Add(pill);
        }
    }

    // ── 스킬 목록 렌더링 ───────────────────────────────────────────────────

    private void RenderSkills()
    {
        // The whole list is cleared and rebuilt, so no card from an earlier filter or an earlier
        // skill set survives.
        SkillListPanel.Children.Clear();

        var filteredSkills = FilterSkills(SkillService.Skills);

        string userFolder = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TortaRio", "skills");

        foreach (var skill in filteredSkills)
            SkillListPanel.Children.Add(BuildSkillCard(skill, userFolder));

        // With an empty filter result, a single centred message replaces the cards.
        if (filteredSkills.Count == 0)
        {
            SkillListPanel.Children.Add(new TextBlock
            {
                Text = "표시할 스킬이 없습니다.",
                FontSize = 13, Foreground = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray,
                Margin = new Thickness(0, 20, 0, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            });
        }

        // The status line always counts every skill, not only the filtered ones. For example, 20
        // skills with 17 available show 20, 17 and 20 − 17 = 3 as needing a runtime.
        int total = SkillService.Skills.Count;
        int available = SkillService.Skills.Count(s => s.IsAvailable);
        GalleryStatus.Text = $"총 {total}개 스킬 | 사용 가능 {available}개 | 런타임 필요 {total - available}개";
    }

    /// <summary>카테고리 필터에 따라 스킬 목록을 필터링합니다.</summary>
    private List<SkillDefinition> FilterSkills(IReadOnlyList<SkillDefinition> skills)
    {
        string userFolder = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TortaRio", "skills");

        // "내장" leaves out user-folder skills, while "고급 (런타임)" checks only Requires. So a user
        // skill with Requires set appears under both "고급 (런타임)" and "사용자".
        return _selectedCategory switch
        {
            "내장" => skills.Where(s => string.IsNullOrEmpty(s.Requires) &&
                !s.FilePath.StartsWith(userFolder, StringComparison.OrdinalIgnoreCase)).ToList(),
            "고급 (런타임)" => skills.Where(s => !string.IsNullOrEmpty(s.Requires)).ToList(),
            "사용자" => skills.Where(s => s.FilePath.StartsWith(userFolder, StringComparison.OrdinalIgnoreCase)).ToList(),
            _ => skills.ToList(),
        };
    }

    /// <summary>스킬 한 개의 카드를 만듭니다.</summary>
    private Border BuildSkillCard(SkillDefinition skill, string userFolder)
    {
        var bgBrush   = TryFindResource("ItemBackground") as Brush ?? Brushes.Transparent;
        var fgBrush   = TryFindResource("PrimaryText")   as Brush ?? Brushes.White;
        var subBrush  = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray;

        // This flag decides both the badge and which actions the card gets. Only user skills get
        // the visual editor and the delete button.
        bool isUser = skill.FilePath.StartsWith(userFolder, StringComparison.OrdinalIgnoreCase);
        bool isAdvanced = !string.IsNullOrEmpty(skill.Requires);

        var card = new Border
        {
            Background = bgBrush,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 0, 6),
        };

        // 카드 3열 Grid: 아이콘 | 텍스트 | 액션 버튼
        var outerGrid = new Grid();
        // The Auto, Star and Auto columns keep the icon and the action buttons at their natural
        // width, and let the text column take the rest and wrap.
        outerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
        outerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        outerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });

        // 아이콘
        var iconBorder = new Border
        {
            Width = 38, Height = 38,
            CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(Color.FromArgb(0x30, 0x4B, 0x5E, 0xFC)),
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // skill.Icon is shown as a glyph in the Segoe MDL2 Assets font. Unavailable skills use the
        // muted secondary brush.
        iconBorder.Child = new TextBlock
        {
            Text = skill.Icon,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 16,
            Foreground = skill.IsAvailable
                ? new SolidColorBrush(Color.FromRgb(0x4B, 0x5E, 0xFC))
                : subBrush,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(iconBorder, 0);

        // 텍스트 영역
        var textPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 3) };
        titleRow.Children.Add(new TextBlock
        {
            Text = $"/{skill.Name}",
            FontSize = 13, FontWeight = FontWeights.SemiBold,
            FontFamily = new FontFamily("Consolas"),
            Foreground = skill.IsAvailable ? new SolidColorBrush(Color.FromRgb(0x4B, 0x5E, 0xFC)) : subBrush,
            Opacity = skill.IsAvailable ? 1 : 0.6,
            VerticalAlignment = VerticalAlignment.Center
        });
        titleRow.Children.Add(new TextBlock
        {
            Text = $"  {skill.Label}",
            FontSize = 12.5, Foreground = fgBrush,
            VerticalAlignment = VerticalAlignment.Center
        });

        // 뱃지
        if (isUser)
            titleRow.Children.Add(MakeBadge("사용자", "#34D399"));
        else if (isAdvanced)
            titleRow.Children.Add(MakeBadge("고급", "#A78BFA"));
        else
            titleRow.Children.Add(MakeBadge("내장", "#9CA3AF"));

        // Unavailable skills get a second, red badge with their UnavailableHint text next to the
        // source badge.
        if (!skill.IsAvailable)
            titleRow.Children.Add(MakeBadge(skill.UnavailableHint, "#F87171"));

        textPanel.Children.Add(titleRow);
        textPanel.Children.Add(new TextBlock
        {
            Text = skill.Description,
            FontSize = 11.5, Foreground = subBrush,
            TextWrapping = TextWrapping.Wrap,
            Opacity = skill.IsAvailable ? 1 : 0.6
        });
        Grid.SetColumn(textPanel, 1);

        // 액션 버튼 영역
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        };

        // The click handler captures isUser and skill from this call, so each card acts on its own
        // skill.
        actions.Children.Add(MakeActionBtn("\uE70F", "#3B82F6", isUser ? "편집 (시각적 편집기)" : "편집 (파일 열기)", () =>
        {
            // User skills open in SkillEditorWindow. On a true result, skills are reloaded before
            // both panels are redrawn.
            if (isUser)
            {
                var editor = new SkillEditorWindow(skill) { Owner = this };
                if (editor.ShowDialog() == true)
                {
                    SkillService.LoadSkills(null);
                    BuildCategoryFilter();
                    RenderSkills();
                }
            }
            else
            {
                // Other skills are opened through the shell with UseShellExecute, which hands the
                // file to the program Windows has for its type. A launch error shows its message
                // instead of escaping the handler.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(skill.FilePath) { UseShellExecute = true }); }
                catch (Exception ex) { CustomMessageBox.Show($"파일을 열 수 없습니다: {ex.Message}", "편집"); }
            }
        }));

        actions.Children.Add(MakeActionBtn("\uE8C8", "#10B981", "복제", () =>
        {
            try
            {
                // Copies always go into the user folder, so a duplicated skill of any source
                // becomes a user skill with the editor and delete button. The folder is created
                // first if needed.
                string folder = userFolder;
                if (!System.IO.Directory.Exists(folder))
                    System.IO.Directory.CreateDirectory(folder);

                // The first candidate name is baseName + "_copy.skill.md". If it exists, the
                // counter starting at 2 is tried: "_copy2", then "_copy3", until a free name is
                // found. File.Copy then never meets an existing target.
                string baseName = System.IO.Path.GetFileNameWithoutExtension(skill.FilePath);
                string newName = System.IO.Path.Combine(folder, $"{baseName}_copy.skill.md");
                int counter = 2;
                while (System.IO.File.Exists(newName))
                    newName = System.IO.Path.Combine(folder, $"{baseName}_copy{counter++}.skill.md");

                System.IO.File.Copy(skill.FilePath, newName);
                SkillService.LoadSkills(null);
                BuildCategoryFilter();
                RenderSkills();
            }
            catch (Exception ex) { CustomMessageBox.Show($"복제 실패: {ex.Message}", "복제"); }
        }));

        // The WinForms folder picker chooses the target directory. ExportSkill returns the written
        // zip path, or null on failure, and each case has its own message.
        actions.Children.Add(MakeActionBtn("\uEDE1", "#F59E0B", "내보내기 (.zip)", () =>
        {
            var folderDialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "내보낼 폴더를 선택하세요"
            };
            if (folderDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            string? zipPath = SkillService.ExportSkill(skill, folderDialog.SelectedPath);
            if (zipPath != null)
                CustomMessageBox.Show($"내보내기 완료:\n{zipPath}", "내보내기");
            else
                CustomMessageBox.Show("내보내기에 실패했습니다.", "내보내기");
        }));

        // Delete is offered only for skills in the user folder.
        if (isUser)
        {
            actions.Children.Add(MakeActionBtn("\uE74D", "#F87171", "삭제", () =>
            {
                // The file is removed only after an explicit Yes. Any other answer returns with
                // nothing changed.
                var result = CustomMessageBox.Show($"스킬 '/{skill.Name}'을 삭제하시겠습니까?", "스킬 삭제",
                    MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result != MessageBoxResult.Yes) return;
                try
                {
                    // After the file is deleted, skills are reloaded so the removed skill
                    // disappears from both panels. Delete or reload errors are shown in a message
                    // box.
                    System.IO.File.Delete(skill.FilePath);
                    SkillService.LoadSkills(null);
                    BuildCategoryFilter();
                    RenderSkills();
                }
                catch (Exception ex) { CustomMessageBox.Show($"삭제 실패: {ex.Message}", "삭제"); }
            }));
        }

        Grid.SetColumn(actions, 2);

        outerGrid.Children.Add(iconBorder);
        outerGrid.Children.Add(textPanel);
        outerGrid.Children.Add(actions);

        card.Child = outerGrid;
        card.Cursor = Cursors.Hand;
        // Hover uses a translucent white overlay. Leaving restores the theme brush captured above.
        card.MouseEnter += (_, _) => card.Background = new SolidColorBrush(Color.FromArgb(0x18, 0xFF, 0xFF, 0xFF));
        card.MouseLeave += (_, _) => card.Background = bgBrush;
        // A click anywhere on the card opens the detail popup, except on the action buttons. Their
        // MouseLeftButtonUp bubbles up to the card too.
        card.MouseLeftButtonUp += (_, e) =>
        {
            // 액션 버튼 클릭이면 무시
            if (e.OriginalSource is FrameworkElement fe)
            {
                // The walk goes up the visual tree from the clicked element. Reaching the actions
                // panel means the click belonged to a button, so the popup is skipped. The walk
                // ends when a parent is not a FrameworkElement or the root is passed.
                var parent = fe;
                while (parent != null)
                {
                    if (parent == actions) return;
                    parent = VisualTreeHelper.GetParent(parent) as FrameworkElement;
                }
            }
            ShowSkillDetail(skill);
        };

        return card;
    }

    /// <summary>
    /// The badge uses the same colour twice: at alpha 0x25 as a faint background tint and at full
    /// strength for the text.
    /// </summary>
    private Border MakeBadge(string text, string colorHex)
    {
        // colorHex must be a string ColorConverter can parse, such as "#34D399". The cast assumes
        // the parse succeeds.
        var color = (Color)ColorConverter.ConvertFromString(colorHex);
        var badge = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x25, color.R, color.G, color.B)),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(5, 1, 5, 1),
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = text, FontSize = 9.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(color)
            }
        };
        return badge;
    }

    /// <summary>작은 아이콘 버튼 — 클릭 시 action 실행.</summary>
    private Border MakeActionBtn(string icon, string colorHex, string tooltip, Action action)
    {
        // The colour is parsed once and used for the glyph and for the 0x20-alpha hover tint set
        // below.
        var col = (Color)ColorConverter.ConvertFromString(colorHex);
        var btn = new Border
        {
            Width = 28, Height = 28,
            CornerRadius = new CornerRadius(6),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            Margin = new Thickness(2, 0, 0, 0),
            ToolTip = tooltip,
            Child = new TextBlock
            {
                Text = icon,
                FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                FontSize = 12,
                Foreground = new SolidColorBrush(col),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        btn.MouseEnter += (_, _) => btn.Background = new SolidColorBrush(Color.FromArgb(0x20, col.R, col.G, col.B));
        btn.MouseLeave += (_, _) => btn.Background = Brushes.Transparent;
        // The action runs on mouse-button release over the Border, with no keyboard or focus
        // handling.
        btn.MouseLeftButtonUp += (_, _) => action();
        return btn;
    }

    // ── 스킬 상세 팝업 ────────────────────────────────────────────────────

    private void ShowSkillDetail(SkillDefinition skill)
    {
        // The popup uses the same theme keys as the main window, each with a fallback brush when
        // the key is not found.
        var bgBrush   = TryFindResource("LauncherBackground") as Brush ?? Brushes.Black;
        var fgBrush   = TryFindResource("PrimaryText")   as Brush ?? Brushes.White;
        var subBrush  = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray;
        var borderBrush = TryFindResource("BorderColor") as Brush ?? Brushes.Gray;
        var itemBg    = TryFindResource("ItemBackground") as Brush ?? Brushes.Transparent;

        // The popup is borderless and transparent, so the rounded mainBorder draws its whole
        // frame. Owner set to this lets CenterOwner place it over the gallery.
        var popup = new Window
        {
            Title = $"/{skill.Name}",
            Width = 580, Height = 480,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this
        };

        var mainBorder = new Border
        {
            Background = bgBrush,
            CornerRadius = new CornerRadius(12),
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(1),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 20, ShadowDepth = 4, Opacity = 0.3, Color = Colors.Black
            }
        };

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(44) });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // 타이틀바
        var titleBar = new Border
        {
            CornerRadius = new CornerRadius(12, 12, 0, 0),
            Background = itemBg
        };
        titleBar.MouseLeftButtonDown += (_, e) =>
        {
            // The rightmost 50 pixels hold the close button. Skipping DragMove there lets that
            // button receive its click.
            if (e.GetPosition(popup).X > popup.ActualWidth - 50) return;
            popup.DragMove();
        };

        var titleGrid = new Grid { Margin = new Thickness(16, 0, 12, 0) };
        var titlePanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        titlePanel.Children.Add(new TextBlock
        {
            Text = skill.Icon,
            FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 14,
            Foreground = new SolidColorBrush(Color.FromRgb(0x4B, 0x5E, 0xFC)),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 1, 8, 0)
        });
        titlePanel.Children.Add(new TextBlock
        {
            Text = $"/{skill.Name}  {skill.Label}",
            FontSize = 14, FontWeight = FontWeights.SemiBold,
            Foreground = fgBrush, VerticalAlignment = VerticalAlignment.Center
        });
        titleGrid.Children.Add(titlePanel);

        var titleClose = new Border
        {
            Width = 28, Height = 28, CornerRadius = new CornerRadius(6),
            Cursor = Cursors.Hand,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = "\uE8BB", FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 10, Foreground = subBrush,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        titleClose.MouseEnter += (s, _) => ((Border)s).Background = new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0x44, 0x44));
        titleClose.MouseLeave += (s, _) => ((Border)s).Background = Brushes.Transparent;
        titleClose.MouseLeftButtonUp += (_, _) => popup.Close();
        titleGrid.Children.Add(titleClose);

        titleBar.Child = titleGrid;
        Grid.SetRow(titleBar, 0);

        // 본문
        var scrollContent = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(20, 16, 20, 16)
        };
        var content = new StackPanel();

        // 메타 정보
        var metaGrid = new Grid { Margin = new Thickness(0, 0, 0, 14) };
        metaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
        metaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        int row = 0;
        // The local function shares the row counter through its closure. Empty values return
        // before a row is added, so rows stay contiguous and each label lines up with its value.
        void AddMetaRow(string label, string value)
        {
            if (string.IsNullOrEmpty(value)) return;
            metaGrid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            var labelTb = new TextBlock
            {
                Text = label, FontSize = 11.5,
                Foreground = subBrush,
                Margin = new Thickness(0, 2, 0, 2)
            };
            Grid.SetRow(labelTb, row); Grid.SetColumn(labelTb, 0);
            metaGrid.Children.Add(labelTb);

            var valueTb = new TextBlock
            {
                Text = value, FontSize = 11.5,
                Foreground = fgBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 2)
            };
            Grid.SetRow(valueTb, row); Grid.SetColumn(valueTb, 1);
            metaGrid.Children.Add(valueTb);
            row++;
        }

        AddMetaRow("명령어", $"/{skill.Name}");
        AddMetaRow("라벨", skill.Label);
        AddMetaRow("설명", skill.Description);
        // Requires and AllowedTools are checked here as well. AddMetaRow itself already skips
        // empty values.
        if (!string.IsNullOrEmpty(skill.Requires)) AddMetaRow("런타임", skill.Requires);
        if (!string.IsNullOrEmpty(skill.AllowedTools)) AddMetaRow("허용 도구", skill.AllowedTools);
        // The state row always has text. When unavailable, it shows the same UnavailableHint as
        // the card badge.
        AddMetaRow("상태", skill.IsAvailable ? "✓ 사용 가능" : $"✗ {skill.UnavailableHint}");
        AddMetaRow("경로", skill.FilePath);

        content.Children.Add(metaGrid);

        // 구분선
        content.Children.Add(new Border
        {
            Height = 1,
            Background = borderBrush,
            Margin = new Thickness(0, 4, 0, 12)
        });

        // 시스템 프롬프트
        content.Children.Add(new TextBlock
        {
            Text = "시스템 프롬프트 (미리보기)",
            FontSize = 11, FontWeight = FontWeights.SemiBold,
            Foreground = subBrush, Margin = new Thickness(0, 0, 0, 6)
        });
        var promptBorder = new Border
        {
            Background = itemBg,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 10)
        };
        string promptPreview = skill.SystemPrompt;
        // Prompts longer than 2000 characters are cut to the first 2000 and a marker is appended.
        // For example, a 2500-character prompt shows its first 2000 characters followed by the
        // marker. Shorter prompts are shown whole.
        if (promptPreview.Length > 2000) promptPreview = promptPreview[..2000] + "\n\n... (이하 생략)";
        promptBorder.Child = new TextBlock
        {
            Text = promptPreview,
            FontSize = 11.5,
            FontFamily = new FontFamily("Consolas, Cascadia Code, Segoe UI"),
            Foreground = fgBrush,
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.85
        };
        content.Children.Add(promptBorder);

        scrollContent.Content = content;
        Grid.SetRow(scrollContent, 1);

        grid.Children.Add(titleBar);
        grid.Children.Add(scrollContent);
        mainBorder.Child = grid;
        popup.Content = mainBorder;
        // ShowDialog blocks the gallery until the popup closes. Nothing is reloaded afterwards
        // because the popup only displays data.
        popup.ShowDialog();
    }
}
