/*
 * Drives an editor for one skill file. The window's controls hold every field, and
 * GenerateSkillContent reads them to build a header between "---" lines followed by the raw
 * instructions. After the window loads, the icon buttons and tool checkboxes are generated in
 * code; in edit mode, LoadSkill then fills the controls from an existing SkillDefinition. Typing
 * instructions refreshes the token estimate and file name at the bottom, and the preview button
 * shows the same text in a modal read-only window. Saving validates the name and instructions,
 * picks a path, writes UTF-8 and asks SkillService to load skills again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TortaRio.Services;
using TortaRio.Services.Agent;

namespace TortaRio.Views;

public partial class SkillEditorWindow : Window
{
    // 신규 생성 시 null, 편집 시 SkillDefinition
    private SkillDefinition? _editingSkill;
    /// <summary>
    /// Created once per window; the checklist and the tool-list template both read tool names and
    /// descriptions from it.
    /// </summary>
    private readonly ToolRegistry _toolRegistry;
    /// <summary>
    /// Starts as the first entry of IconCandidates, so a new skill's icon always matches one of the
    /// buttons.
    /// </summary>
    private string _selectedIcon = "\uE70F";

    /// <summary>
    /// LoadSkill falls back to the first entry when a skill's icon is not in this array.
    /// </summary>
    private static readonly string[] IconCandidates =
    [
        "\uE70F", "\uE8A5", "\uE943", "\uE74C", "\uE8B7", "\uE896",
        "\uE713", "\uE753", "\uE774", "\uE8D6", "\uE8F1", "\uE7C3",
        "\uECA7", "\uE71E", "\uE8C8", "\uE8F6", "\uE81E", "\uEBD2",
        "\uE9D9", "\uE77B"
    ];

    /// <summary>신규 스킬 생성 모드.</summary>
    public SkillEditorWindow()
    {
        InitializeComponent();
        _toolRegistry = ToolRegistry.CreateDefault();

        // Subscribed before the editing constructor's handler, because that constructor runs
        // this() first, so the generic setup always precedes LoadSkill.
        Loaded += (_, _) =>
        {
            BuildIconSelector();
            BuildToolChecklist();
            UpdatePreview();
        };
    }

    /// <summary>스킬 편집 모드.</summary>
    public SkillEditorWindow(SkillDefinition skill) : this()
    {
        // Assigned after this() returns but before Loaded fires, so BuildToolChecklist already
        // sees the skill's allowed tools.
        _editingSkill = skill;
        Loaded += (_, _) => LoadSkill(skill);
    }

    // ── 이벤트 핸들러 ─────────────────────────────────────────

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks in the rightmost 50 pixels are left to the close button (32 wide plus an 8
        // margin), so they neither drag nor maximize.
        if (e.GetPosition(this).X > ActualWidth - 50) return;
        if (e.ClickCount == 2) WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        else DragMove();
    }

    private void BtnClose_Click(object sender, MouseButtonEventArgs e) => Close();
    private void BtnCancel_Click(object sender, MouseButtonEventArgs e) => Close();

    // ── 아이콘 선택기 빌드 ────────────────────────────────────

    private void BuildIconSelector()
    {
        // Rebuilt from scratch on every selection, so highlighting comes only from comparing each
        // glyph with _selectedIcon here.
        IconSelectorPanel.Children.Clear();
        var accent = new SolidColorBrush(Color.FromRgb(0x4B, 0x5E, 0xFC));

        // 테마 리소스에서 색상 가져오기
        var secondaryBrush = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray;
        var bgBrush = TryFindResource("ItemBackground") as Brush ?? Brushes.Transparent;

        foreach (var icon in IconCandidates)
        {
            var isSelected = icon == _selectedIcon;
            var border = new Border
            {
                Width = 34, Height = 34,
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 0, 4, 4),
                Cursor = Cursors.Hand,
                Background = isSelected ? accent : bgBrush,
                BorderBrush = isSelected ? accent : Brushes.Transparent,
                BorderThickness = new Thickness(1.5),
                Tag = icon
            };
            border.Child = new TextBlock
            {
                Text = icon,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 14,
                Foreground = isSelected ? Brushes.White : secondaryBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Storing the glyph and rebuilding clears the old highlight; the rebuild also discards
            // this border and its handlers.
            border.MouseLeftButtonUp += (s, _) =>
            {
                if (s is Border b && b.Tag is string iconVal)
                {
                    _selectedIcon = iconVal;
                    BuildIconSelector();
                }
            };
            // The hover tint skips the selected button; the lambda reads _selectedIcon when the
            // event fires, not when the button was built.
            border.MouseEnter += (s, _) => { if (s is Border b && icon != _selectedIcon) b.Background = new SolidColorBrush(Color.FromArgb(48, 0x4B, 0x5E, 0xFC)); };
            border.MouseLeave += (s, _) => { if (s is Border b && icon != _selectedIcon) b.Background = bgBrush; };

            IconSelectorPanel.Children.Add(border);
        }
    }

    // ── 도구 체크리스트 빌드 ──────────────────────────────────

    private void BuildToolChecklist()
    {
        ToolCheckListPanel.Children.Clear();
        var allTools = _toolRegistry.All.OrderBy(t => t.Name).ToList();

        // 테마 리소스
        var primaryBrush = TryFindResource("PrimaryText") as Brush ?? Brushes.White;
        var secondaryBrush = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray;

        // 기존 스킬이 선택한 도구 집합
        var selectedSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Allowed tools are stored as one comma-separated string; entries are trimmed and matched
        // case-insensitively, so " a, B " gives {"a", "B"}.
        if (_editingSkill != null && !string.IsNullOrWhiteSpace(_editingSkill.AllowedTools))
        {
            foreach (var t in _editingSkill.AllowedTools.Split(',', StringSplitOptions.RemoveEmptyEntries))
                selectedSet.Add(t.Trim());
        }

        foreach (var tool in allTools)
        {
            // An empty set, as for a new skill or one without allowed tools, checks every tool;
            // otherwise only listed names are checked.
            var checkBox = new CheckBox
            {
                Tag = tool.Name,
                IsChecked = selectedSet.Count == 0 || selectedSet.Contains(tool.Name),
                Margin = new Thickness(0, 0, 0, 4),
                Style = TryFindResource("ToggleSwitch") as Style,
            };

            // CheckBox 옆에 도구 이름 표시
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 2)
            };
            // The CheckBox must stay the first child of each row, because GetCheckedTools reads
            // row.Children[0] and its Tag.
            row.Children.Add(checkBox);
            row.Children.Add(new TextBlock
            {
                Text = tool.Name,
                FontSize = 11.5,
                FontFamily = new FontFamily("Consolas"),
                Foreground = primaryBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            });

            if (!string.IsNullOrEmpty(tool.Description))
                row.ToolTip = tool.Description;

            ToolCheckListPanel.Children.Add(row);
        }
    }

    // ── 선택된 도구 목록 가져오기 ─────────────────────────────

    private List<string> GetCheckedTools()
    {
        // Walks rows in checklist order, so the result is sorted by name; only IsChecked == true
        // counts, so an indeterminate box is skipped.
        var result = new List<string>();
        foreach (var child in ToolCheckListPanel.Children)
        {
            if (child is StackPanel row && row.Children.Count > 0 && row.Children[0] is CheckBox cb)
            {
                if (cb.IsChecked == true && cb.Tag is string name)
                    result.Add(name);
            }
        }
        return result;
    }

    // ── 템플릿 삽입 ───────────────────────────────────────────

    private void BtnInsertTemplate_Click(object sender, MouseButtonEventArgs e)
    {
        // The key comes from the clicked button's Tag ("tools", "format" or "steps"); any other
        // key yields empty text and nothing is inserted.
        if (sender is not FrameworkElement fe || fe.Tag is not string tag) return;

        var text = tag switch
        {
            "tools" => BuildToolListTemplate(),
            "format" => "## 출력 형식\n\n1. 결과를 사용자에게 한국어로 설명합니다.\n2. 코드 블록은 마크다운 형식으로 감쌉니다.\n3. 핵심 정보를 먼저 제시하고, 세부 사항은 뒤에 붙입니다.",
            "steps" => "## 실행 단계\n\n1. **분석**: 사용자의 요청을 분석합니다.\n2. **계획**: 수행할 작업을 계획합니다.\n3. **실행**: 도구를 사용하여 작업을 수행합니다.\n4. **검증**: 결과를 검증합니다.\n5. **보고**: 결과를 사용자에게 보고합니다.",
            _ => ""
        };

        if (string.IsNullOrEmpty(text)) return;

        var caretPos = TxtInstructions.CaretIndex;
        // Adds a blank line unless the caret is at the start or right after a newline; text "abc"
        // with the caret at 3 gets "\n\n" first.
        var prefix = caretPos > 0 && TxtInstructions.Text.Length > 0 && TxtInstructions.Text[caretPos - 1] != '\n' ? "\n\n" : "";
        // Replacing Text fires TextChanged, so the preview refreshes, and resets the caret, so it
        // is restored below.
        TxtInstructions.Text = TxtInstructions.Text.Insert(caretPos, prefix + text.Trim());
        // Puts the caret after the inserted block: "abc", caret 3 and a 10-character template give
        // 3 + 2 + 10 = 15.
        TxtInstructions.CaretIndex = caretPos + prefix.Length + text.Trim().Length;
        TxtInstructions.Focus();
    }

    private string BuildToolListTemplate()
    {
        var checkedTools = GetCheckedTools();
        // With nothing checked, a placeholder section is returned instead of a bare heading.
        if (checkedTools.Count == 0)
            return "## 사용 가능한 도구\n\n(도구가 선택되지 않았습니다. 우측 패널에서 도구를 선택하세요.)";

        var lines = new List<string> { "## 사용 가능한 도구", "" };
        foreach (var toolName in checkedTools)
        {
            // Names come from checkbox tags holding tool.Name, so the ordinal match finds each
            // tool in the same registry.
            var tool = _toolRegistry.All.FirstOrDefault(t => t.Name == toolName);
            if (tool != null)
                lines.Add($"- **{tool.Name}**: {tool.Description}");
        }
        return string.Join("\n", lines);
    }

    // ── 미리보기 ──────────────────────────────────────────────

    private void TxtInstructions_TextChanged(object sender, TextChangedEventArgs e) => UpdatePreview();

    private void UpdatePreview()
    {
        // Returns early while either preview TextBlock is still unassigned, so an early
        // TextChanged does nothing.
        if (PreviewTokens == null || PreviewFileName == null) return;
        var content = GenerateSkillContent();
        // Pairs the estimator's value with the character count of the whole generated file, header
        // included.
        var tokens = TokenEstimator.Estimate(content);
        PreviewTokens.Text = $"예상 토큰: ~{tokens:N0}자  |  {content.Length:N0}자";
        // Blank names display as "new-skill"; the saved file name is decided separately in
        // BtnSave_Click.
        var name = string.IsNullOrWhiteSpace(TxtName?.Text) ? "new-skill" : TxtName.Text.Trim();
        PreviewFileName.Text = $"{name}.skill.md";
    }

    private string GenerateSkillContent()
    {
        // The "new-skill" fallback applies only when the control or its text is null; a blank box
        // yields "name: " with nothing after it.
        var name = TxtName?.Text?.Trim() ?? "new-skill";
        var label = TxtLabel?.Text?.Trim() ?? "";
        var desc = TxtDescription?.Text?.Trim() ?? "";
        var instructions = TxtInstructions?.Text ?? "";

        var requires = "";
        // The "none" item has an empty Tag, so choosing it writes no requires line.
        if (CmbRequires?.SelectedItem is ComboBoxItem reqItem && reqItem.Tag is string reqVal && !string.IsNullOrEmpty(reqVal))
            requires = reqVal;

        var tools = GetCheckedTools();
        // The allowed-tools line appears only when some tools are unchecked: with 12 registered
        // and 3 checked it lists those 3; with all 12 checked it is omitted, which
        // BuildToolChecklist reads back as all checked.
        var toolsStr = tools.Count < _toolRegistry.All.Count
            ? string.Join(", ", tools)
            : "";

        // Order is fixed: name, optional label and description, icon, optional requires and
        // allowed-tools, closing "---"; the trailing empty entry only makes the join end in a
        // newline, so the instructions start on the next line.
        var header = new List<string> { "---" };
        header.Add($"name: {name}");
        if (!string.IsNullOrEmpty(label)) header.Add($"label: {label}");
        if (!string.IsNullOrEmpty(desc)) header.Add($"description: {desc}");
        header.Add($"icon: {_selectedIcon}");
        if (!string.IsNullOrEmpty(requires)) header.Add($"requires: {requires}");
        if (!string.IsNullOrEmpty(toolsStr)) header.Add($"allowed-tools: {toolsStr}");
        header.Add("---");
        header.Add("");

        // Instructions are appended verbatim, without trimming.
        return string.Join("\n", header) + instructions;
    }

    private void BtnPreview_Click(object sender, MouseButtonEventArgs e)
    {
        // A snapshot at click time; the preview does not follow later edits.
        var content = GenerateSkillContent();

        // Owned by the editor and shown with ShowDialog, so the editor is blocked until the
        // preview closes.
        var previewWin = new Window
        {
            Title = "스킬 파일 미리보기",
            Width = 640, Height = 520,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this
        };

        var bgBrush = TryFindResource("LauncherBackground") as Brush ?? Brushes.White;
        var primaryBrush = TryFindResource("PrimaryText") as Brush ?? Brushes.White;
        var secondaryBrush = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray;
        var itemBg = TryFindResource("ItemBackground") as Brush ?? Brushes.Transparent;
        var borderBrush = TryFindResource("BorderColor") as Brush ?? Brushes.Gray;

        var outerBorder = new Border
        {
            Background = bgBrush,
            CornerRadius = new CornerRadius(12),
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(1),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 20, ShadowDepth = 4, Opacity = 0.3, Color = Colors.Black }
        };

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(44) });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // 제목바
        var titleBar = new Border { Background = itemBg, CornerRadius = new CornerRadius(12, 12, 0, 0) };
        // Without system chrome, this title bar is the preview's only drag handle; unlike the
        // editor's, it has no maximize toggle.
        titleBar.MouseLeftButtonDown += (_, _) => previewWin.DragMove();
        titleBar.Child = new TextBlock
        {
            Text = "미리보기 — .skill.md",
            FontSize = 14, FontWeight = FontWeights.SemiBold,
            Foreground = primaryBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 0, 0)
        };
        Grid.SetRow(titleBar, 0);

        var textBox = new TextBox
        {
            Text = content,
            FontFamily = new FontFamily("Consolas, Cascadia Code, Segoe UI"),
            FontSize = 12.5,
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = itemBg,
            Foreground = primaryBrush,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(16, 12, 16, 12),
            Margin = new Thickness(8, 8, 8, 0)
        };
        Grid.SetRow(textBox, 1);

        var closeBtnBorder = new Border
        {
            Padding = new Thickness(16, 10, 16, 10),
            CornerRadius = new CornerRadius(0, 0, 12, 12)
        };
        var closeBtn = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(18, 8, 18, 8),
            Background = itemBg,
            Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        closeBtn.Child = new TextBlock { Text = "닫기", FontSize = 12.5, Foreground = secondaryBrush };
        closeBtn.MouseLeftButtonUp += (_, _) => previewWin.Close();
        closeBtn.MouseEnter += (s, _) => { if (s is Border b) b.Background = new SolidColorBrush(Color.FromArgb(24, 255, 255, 255)); };
        closeBtn.MouseLeave += (s, _) => { if (s is Border b) b.Background = itemBg; };
        closeBtnBorder.Child = closeBtn;
        Grid.SetRow(closeBtnBorder, 2);

        grid.Children.Add(titleBar);
        grid.Children.Add(textBox);
        grid.Children.Add(closeBtnBorder);
        outerBorder.Child = grid;
        previewWin.Content = outerBorder;
        previewWin.ShowDialog();
    }

    // ── 저장 ──────────────────────────────────────────────────

    private void BtnSave_Click(object sender, MouseButtonEventArgs e)
    {
        // 유효성 검증
        var name = TxtName.Text.Trim();
        // Checks run in order name present, name format, instructions present; the first failure
        // shows a message, focuses the field and returns without writing.
        if (string.IsNullOrWhiteSpace(name))
        {
            StatusText.Text = "⚠ 이름을 입력하세요.";
            StatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xF8, 0x71, 0x71));
            TxtName.Focus();
            return;
        }

        // 이름 정규식: 영문+숫자+하이픈
        if (!Regex.IsMatch(name, @"^[a-zA-Z][a-zA-Z0-9\-]*$"))
        {
            // The pattern requires an ASCII letter first, then letters, digits or hyphens:
            // "my-skill2" passes, "2skill" and "my_skill" fail.
            StatusText.Text = "⚠ 이름은 영문으로 시작하며 영문, 숫자, 하이픈만 사용 가능합니다.";
            StatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xF8, 0x71, 0x71));
            TxtName.Focus();
            return;
        }

        if (string.IsNullOrWhiteSpace(TxtInstructions.Text))
        {
            StatusText.Text = "⚠ 지시사항을 입력하세요.";
            StatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xF8, 0x71, 0x71));
            TxtInstructions.Focus();
            return;
        }

        if (GetCheckedTools().Count == 0)
        {
            StatusText.Text = "⚠ 도구를 하나 이상 선택하세요.";
            StatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xF8, 0x71, 0x71));
            return;
        }

        // 파일 경로 결정
        string filePath;
        if (_editingSkill != null)
        {
            // Editing overwrites the skill's existing file, so a changed name alters only the
            // header line, not the file name.
            filePath = _editingSkill.FilePath;
        }
        else
        {
            // New skills go to TortaRio\skills under the per-user roaming application data
            // folder.
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "TortaRio", "skills");
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            filePath = Path.Combine(folder, $"{name}.skill.md");

            // On a clash a suffix starting at 2 is added: if "demo.skill.md" and "demo_2.skill.md"
            // exist, the file becomes "demo_3.skill.md", while the header keeps name "demo".
            if (File.Exists(filePath))
            {
                int counter = 2;
                while (File.Exists(Path.Combine(folder, $"{name}_{counter}.skill.md")))
                    counter++;
                filePath = Path.Combine(folder, $"{name}_{counter}.skill.md");
            }
        }

        var content = GenerateSkillContent();

        try
        {
            // Any exception from the write or the reload lands in the catch, which leaves the
            // window open and the status text unchanged.
            File.WriteAllText(filePath, content, Encoding.UTF8);
            SkillService.LoadSkills(null); // 핫스왑
            StatusText.Text = $"✓ 저장 완료: {Path.GetFileName(filePath)}";
            StatusText.Foreground = new SolidColorBrush(Color.FromRgb(0x34, 0xD3, 0x99));
            // Closes a window opened with ShowDialog and reports true to the caller.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            CustomMessageBox.Show($"저장 실패: {ex.Message}", "스킬 저장");
        }
    }

    // ── 기존 스킬 로드 ────────────────────────────────────────

    private void LoadSkill(SkillDefinition skill)
    {
        // Setting TxtInstructions.Text below already fires TextChanged, so one preview refresh
        // runs before the icon and runtime are applied.
        TitleText.Text = "스킬 편집";
        TxtName.Text = skill.Name;
        TxtLabel.Text = skill.Label;
        TxtDescription.Text = skill.Description;
        TxtInstructions.Text = skill.SystemPrompt;

        // An icon outside IconCandidates falls back to the first candidate, so one button is
        // always highlighted.
        _selectedIcon = IconCandidates.Contains(skill.Icon) ? skill.Icon : IconCandidates[0];
        BuildIconSelector();

        // requires
        for (int i = 0; i < CmbRequires.Items.Count; i++)
        {
            // Tags compare case-insensitively, so "Python" selects the python item; a value
            // matching no Tag, null included, leaves the XAML default "none".
            if (CmbRequires.Items[i] is ComboBoxItem item &&
                item.Tag is string tag &&
                string.Equals(tag, skill.Requires, StringComparison.OrdinalIgnoreCase))
            {
                CmbRequires.SelectedIndex = i;
                break;
            }
        }

        // Needed because the refresh triggered by the instructions ran before the icon and runtime
        // were set.
        UpdatePreview();
    }
}
