/*
 * Edits a macro's name, description and ordered list of steps, where each step has a type, a
 * target, a label and a delay. On load, OnLoaded builds one type-picker popup that all rows share.
 * It then adds one grid row per existing step, or a single blank row. Each row's controls are kept
 * in a StepRowUi in _rows, and its grid is placed in StepsPanel. Clicking a row's type button
 * stores that row in _typeTargetRow before opening the popup, so a picked item applies to that
 * row. Saving reads the rows back into MacroStep objects, then either updates the edited entry or
 * appends a new one, persists the settings and closes the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using TortaRio.Models;
using TortaRio.Services;

namespace TortaRio.Views;

public partial class MacroEditorWindow : Window
{
    /// <summary>
    /// Supplies Settings.Macros, which receives newly created macros, and Save, which persists
    /// them.
    /// </summary>
    private readonly SettingsService _settings;
    /// <summary>
    /// The macro being edited, or null when creating one; saving mutates this same object, so only
    /// a null here causes a new entry to be added.
    /// </summary>
    private readonly MacroEntry? _editing;
    /// <summary>
    /// Rows in display order; AddRow and RemoveRow change this list and StepsPanel.Children
    /// together, so both stay in the same order.
    /// </summary>
    private readonly List<StepRowUi> _rows = new();

    /// <summary>
    /// Type codes written to MacroStep.Type; index i here pairs with label i in StepTypeLabels, and
    /// StepRowUi.TypeIndex indexes both arrays.
    /// </summary>
    private static readonly string[] StepTypes = { "app", "url", "folder", "notification", "cmd" };
    private static readonly string[] StepTypeLabels = { "앱", "URL", "폴더", "알림", "PowerShell" };

    /// <summary>
    /// A single popup serves every row; with StaysOpen false, a click outside it closes it without
    /// changing any type.
    /// </summary>
    private readonly Popup _typePopup = new()
    {
        StaysOpen = false,
        AllowsTransparency = true,
        Placement = PlacementMode.Bottom,
    };
    /// <summary>
    /// The row whose type button opened the popup most recently; popup items apply their choice to
    /// this row.
    /// </summary>
    private StepRowUi? _typeTargetRow = null;

    public MacroEditorWindow(MacroEntry? entry, SettingsService settings)
    {
        InitializeComponent();
        _settings = settings;
        _editing  = entry;
        // The popup and rows are built in OnLoaded, not here in the constructor.
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        BuildTypePopup();
        if (_editing is not null)
        {
            NameBox.Text = _editing.Name;
            DescBox.Text = _editing.Description;
            // Rows are added in saved order, so on-screen order matches step order.
            foreach (var step in _editing.Steps)
                AddRow(step);
        }
        // Guarantees at least one row, both for a new macro and for an edited macro that has no
        // steps.
        if (_rows.Count == 0) AddRow(null);
    }

    private void BuildTypePopup()
    {
        // Each brush falls back to a fixed colour when its resource key isn't found, so the popup
        // still renders with some colours.
        var bg     = TryFindResource("ItemBackground") as Brush ?? Brushes.DimGray;
        var border = TryFindResource("BorderColor") as Brush ?? Brushes.Gray;
        var fg     = TryFindResource("PrimaryText") as Brush ?? Brushes.White;
        var hover  = TryFindResource("ItemHoverBackground") as Brush ?? Brushes.Gray;

        var panel = new StackPanel { Background = bg, MinWidth = 100 };
        for (int i = 0; i < StepTypes.Length; i++)
        {
            // Copies the loop variable so that each click handler captures its own index; for
            // example, item 3 always selects "notification".
            int idx = i;
            string label = StepTypeLabels[i];
            var item = new Border
            {
                Padding    = new Thickness(12, 6, 12, 6),
                Background = Brushes.Transparent,
                Cursor     = Cursors.Hand,
                Tag        = idx,
            };
            item.MouseEnter += (_, _) => item.Background = hover;
            item.MouseLeave += (_, _) => item.Background = Brushes.Transparent;
            // Applies the chosen index to the stored target row, then closes the popup; a click
            // with no target row only closes it.
            item.MouseLeftButtonUp += (_, _) =>
            {
                if (_typeTargetRow is not null)
                    SetRowType(_typeTargetRow, idx);
                _typePopup.IsOpen = false;
            };
            item.Child = new TextBlock { Text = label, FontSize = 12, Foreground = fg };
            panel.Children.Add(item);
        }

        _typePopup.Child = new Border
        {
            Background      = bg,
            BorderBrush     = border,
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(6),
            Child           = panel,
            Effect          = new DropShadowEffect
            {
                BlurRadius  = 12, ShadowDepth = 3, Opacity = 0.30,
                Color       = Colors.Black, Direction = 270,
            },
        };
    }

    /// <summary>
    /// Builds one five-column row: type button, target box, label box, delay box and delete button.
    /// With a null step, target and label start empty, the delay is 500 and the type index is 0
    /// ("app").
    /// </summary>
    private void AddRow(MacroStep? step)
    {
        var bg     = TryFindResource("ItemBackground") as Brush ?? Brushes.DimGray;
        var border = TryFindResource("BorderColor") as Brush ?? Brushes.Gray;
        var accent = TryFindResource("AccentColor") as Brush ?? Brushes.Blue;
        var fg2    = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray;
        var fg     = TryFindResource("PrimaryText") as Brush ?? Brushes.White;

        var row = new StepRowUi();

        // ── 유형 버튼 (클릭 시 팝업) ──────────────────────────────────────
        var typeLabel = new TextBlock
        {
            FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
            Foreground = fg, Text = StepTypeLabels[0],
        };
        var typeBtn = new Border
        {
            Background      = bg,
            BorderBrush     = border,
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(4),
            Padding         = new Thickness(6, 4, 6, 4),
            Margin          = new Thickness(0, 0, 4, 0),
            Cursor          = Cursors.Hand,
            Child           = typeLabel,
        };
        // The handler captures its own row and button, so the popup opens under the button that
        // was clicked and edits that row.
        typeBtn.MouseLeftButtonUp += (_, _) =>
        {
            _typeTargetRow = row;
            _typePopup.PlacementTarget = typeBtn;
            _typePopup.IsOpen = true;
        };
        row.TypeButton = typeBtn;
        row.TypeLabel  = typeLabel;
        Grid.SetColumn(typeBtn, 0);

        // ── 대상 입력 ─────────────────────────────────────────────────
        var targetBox = new TextBox
        {
            FontSize        = 11, Foreground = fg,
            Background      = TryFindResource("LauncherBackground") as Brush ?? Brushes.Black,
            BorderBrush     = border,
            BorderThickness = new Thickness(1),
            Padding         = new Thickness(6, 4, 6, 4),
            Margin          = new Thickness(0, 0, 4, 0),
            Text            = step?.Target ?? "",
        };
        row.TargetBox = targetBox;
        Grid.SetColumn(targetBox, 1);

        // ── 레이블 입력 ───────────────────────────────────────────────
        var labelBox = new TextBox
        {
            FontSize        = 11, Foreground = fg2,
            Background      = TryFindResource("LauncherBackground") as Brush ?? Brushes.Black,
            BorderBrush     = border,
            BorderThickness = new Thickness(1),
            Padding         = new Thickness(6, 4, 6, 4),
            Margin          = new Thickness(0, 0, 4, 0),
            Text            = step?.Label ?? "",
        };
        row.LabelBox = labelBox;
        Grid.SetColumn(labelBox, 2);

        // ── 지연 입력 ─────────────────────────────────────────────────
        var delayBox = new TextBox
        {
            FontSize        = 11, Foreground = fg,
            Background      = TryFindResource("LauncherBackground") as Brush ?? Brushes.Black,
            BorderBrush     = border,
            BorderThickness = new Thickness(1),
            Padding         = new Thickness(6, 4, 6, 4),
            Margin          = new Thickness(0, 0, 4, 0),
            Text            = (step?.DelayMs ?? 500).ToString(),
        };
        // The delay box holds free text, which is only parsed and clamped at save time.
        row.DelayBox = delayBox;
        Grid.SetColumn(delayBox, 3);

        // ── 삭제 버튼 ─────────────────────────────────────────────────
        var delBtn = new Border
        {
            Width            = 24, Height = 24,
            CornerRadius     = new CornerRadius(4),
            Background       = Brushes.Transparent,
            Cursor           = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center,
            Child            = new TextBlock
            {
                Text                = "\uE711",
                FontFamily          = new FontFamily("Segoe MDL2 Assets"),
                FontSize            = 11, Foreground = fg2,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Center,
            },
        };
        delBtn.MouseEnter += (_, _) => delBtn.Background = new SolidColorBrush(Color.FromArgb(48, 192, 80, 80));
        delBtn.MouseLeave += (_, _) => delBtn.Background = Brushes.Transparent;
        // Removes only this row; no minimum is enforced, so every row can be deleted, and saving
        // then stores an empty step list.
        delBtn.MouseLeftButtonUp += (_, _) => RemoveRow(row);
        Grid.SetColumn(delBtn, 4);

        // ── 행 그리드 + 컬럼 정의 ─────────────────────────────────────
        var rowGrid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        // Fixed widths of 90, 80, 70 and 28 pixels go to the type, label, delay and delete
        // columns; the target column takes the remaining width.
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        rowGrid.Children.Add(typeBtn);
        rowGrid.Children.Add(targetBox);
        rowGrid.Children.Add(labelBox);
        rowGrid.Children.Add(delayBox);
        rowGrid.Children.Add(delBtn);

        row.Grid = rowGrid;
        // The type is matched after lowercasing, so "URL" becomes "url" at index 1; any type not
        // in StepTypes falls back to index 0.
        int typeIdx = step != null ? Array.IndexOf(StepTypes, step.Type.ToLowerInvariant()) : 0;
        if (typeIdx < 0) typeIdx = 0;
        SetRowType(row, typeIdx);

        // Adding to the list and to the panel together keeps _rows in step with the visible order.
        _rows.Add(row);
        StepsPanel.Children.Add(rowGrid);
    }

    /// <summary>
    /// TypeIndex is what save reads; the label text shown here is only for display.
    /// </summary>
    private void SetRowType(StepRowUi row, int typeIdx)
    {
        row.TypeIndex          = typeIdx;
        row.TypeLabel.Text     = StepTypeLabels[typeIdx];
        var accent             = TryFindResource("AccentColor") as Brush ?? Brushes.Blue;
        var fg2                = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray;
        row.TypeLabel.Foreground = accent;
    }

    /// <summary>
    /// Removes the row by reference from both the panel and the list, so the row is dropped from
    /// the saved steps.
    /// </summary>
    private void RemoveRow(StepRowUi row)
    {
        StepsPanel.Children.Remove(row.Grid);
        _rows.Remove(row);
    }

    private void BtnAddStep_Click(object sender, MouseButtonEventArgs e) => AddRow(null);

    private void BtnSave_Click(object sender, MouseButtonEventArgs e)
    {
        var name = NameBox.Text.Trim();
        // The name is already trimmed, so a name made only of spaces is rejected and nothing is
        // changed.
        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show("매크로 이름을 입력하세요.", "저장 오류",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Rows with a blank target are dropped without warning. For the delay, "abc" gives 500,
        // "-200" is clamped to 0 and "1500" stays 1500.
        var steps = _rows
            .Where(r => !string.IsNullOrWhiteSpace(r.TargetBox.Text))
            .Select(r => new MacroStep
            {
                Type     = StepTypes[r.TypeIndex],
                Target   = r.TargetBox.Text.Trim(),
                Label    = r.LabelBox.Text.Trim(),
                DelayMs  = int.TryParse(r.DelayBox.Text, out var d) ? Math.Max(0, d) : 500,
            })
            .ToList();

        // When editing, the existing object is updated in place, and its Steps list is replaced as
        // a whole.
        var macro = _editing ?? new MacroEntry();
        macro.Name        = name;
        macro.Description = DescBox.Text.Trim();
        macro.Steps       = steps;

        // Only a new macro is appended, so editing never creates a duplicate entry.
        if (_editing == null)
            _settings.Settings.Macros.Add(macro);

        // Settings are saved after every change is applied, then the user is notified and the
        // window closes.
        _settings.Save();
        NotificationService.Notify("TortaRio", $"매크로 '{macro.Name}' 저장됨");
        Close();
    }

    private void BtnCancel_Click(object sender, MouseButtonEventArgs e) => Close();
    private void BtnClose_Click(object sender, MouseButtonEventArgs e) => Close();
    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove needs the left button held down, so presses of other buttons are ignored here.
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }

    // ── 행 UI 데이터 클래스 ───────────────────────────────────────────────

    private class StepRowUi
    {
        /// <summary>
        /// Set by AddRow right after construction; RemoveRow uses this grid to take the row out of
        /// StepsPanel.
        /// </summary>
        public Grid   Grid       = null!;
        public Border TypeButton = null!;
        public TextBlock TypeLabel = null!;
        public TextBox  TargetBox = null!;
        public TextBox  LabelBox  = null!;
        public TextBox  DelayBox  = null!;
        /// <summary>
        /// Index into StepTypes and StepTypeLabels, 0 to 4, set through SetRowType.
        /// </summary>
        public int      TypeIndex = 0;
    }
}
