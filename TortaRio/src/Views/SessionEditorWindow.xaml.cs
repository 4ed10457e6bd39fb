/*
 * Edits one app session in a borderless window. The constructor builds one shared snap-position
 * popup, then loads the given session, or defaults for a new one, into per-app rows. Each row is
 * an AppRowUi holding the editable values, plus a Grid of controls whose handlers write edits
 * straight back into it, so `_rows` is what gets read at save time. The popup serves every row
 * through `_snapTargetRow`, which a row's snap button sets just before opening it. Saving checks
 * the name, drops rows with blank paths, replaces or adds the session in the settings list,
 * persists it, and closes.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using TortaRio.Models;
using TortaRio.Services;

namespace TortaRio.Views;

/// <summary>
/// 앱 세션 편집기.
/// 세션 이름/설명 입력 + 앱 행 추가(경로 직접입력 / Browse) + 앱별 스냅 위치 선택.
/// 스냅 버튼 클릭 시 팝업으로 위치 목록을 표시하고 선택하면 버튼 텍스트를 갱신.
/// </summary>
public partial class SessionEditorWindow : Window
{
    /// <summary>
    /// Kept in step with the children of AppListPanel: adding and deleting touch both. Row order
    /// here is the order of the saved apps.
    /// </summary>
    private readonly List<AppRowUi> _rows = new();
    /// <summary>
    /// Save dereferences this with `!`, so the window needs a non-null settings service whenever
    /// Save can be clicked.
    /// </summary>
    private readonly SettingsService? _settings;
    /// <summary>
    /// Null means a new session is being created. Otherwise it is used to locate the entry to
    /// replace and to keep its CreatedAt.
    /// </summary>
    private readonly AppSession? _original;

    // 스냅 팝업 대상 행
    private AppRowUi? _snapTargetRow;

    /// <summary>
    /// The key is what gets stored in SnapPosition and shown on each row's button. The display text
    /// appears only in the popup, in this order.
    /// </summary>
    private static readonly (string Key, string Display)[] SnapOptions =
    {
        // ── 기본 정렬 ──
        ("full", "전체화면"), ("left", "왼쪽 절반"), ("right", "오른쪽 절반"),
        ("tl", "좌상단 1/4"), ("tr", "우상단 1/4"), ("bl", "좌하단 1/4"), ("br", "우하단 1/4"), ("center", "중앙 80%"),
        // ── 3분할 ──
        ("third-l", "좌측 1/3"), ("third-c", "중앙 1/3"), ("third-r", "우측 1/3"),
        ("two3-l", "좌측 2/3"), ("two3-r", "우측 2/3"),
        // ── 제외 ──
        ("none", "스냅 없음"),
    };

    public SessionEditorWindow(AppSession? session, SettingsService? settings)
    {
        // Must run first, because both calls below use named XAML elements such as
        // SnapOptionsList, NameBox and AppListPanel.
        InitializeComponent();
        _settings = settings;
        _original = session;
        BuildSnapPopup();
        LoadSession(session);
    }

    /// <summary>새 세션 생성 시 자동 입력할 이름 (편집 시에는 무시됨).</summary>
    public string? InitialName { set { if (_original == null) NameBox.Text = value!; } }

    // ─── 초기화 ───────────────────────────────────────────────────────────────

    private void LoadSession(AppSession? session)
    {
        // A new session starts with a placeholder name and no rows, so the empty-state message
        // shows.
        if (session == null)
        {
            NameBox.Text = "새 세션";
            DescBox.Text = "";
        }
        else
        {
            NameBox.Text = session.Name;
            DescBox.Text = session.Description;
            // Arguments and DelayMs have no editor in the row grid, but they are carried through
            // AppRowUi so saving keeps them unchanged.
            foreach (var app in session.Apps)
                AddRow(app.Path, app.Label, app.SnapPosition, app.Arguments, app.DelayMs);
        }
        RefreshEmptyState();
    }

    private void BuildSnapPopup()
    {
        var panel = new StackPanel { Margin = new Thickness(0) };
        foreach (var (key, display) in SnapOptions)
        {
            // The click handler below captures this to know which key to write into the target
            // row.
            var keyCapture = key;
            var item = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10, 5, 10, 5),
                Cursor = Cursors.Hand
            };
            // Hover highlight as a translucent white overlay, cleared again on leave.
            item.MouseEnter += (_, _) => item.Background = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255));
            item.MouseLeave += (_, _) => item.Background = Brushes.Transparent;

            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(new TextBlock
            {
                Text = keyCapture,
                FontFamily = new FontFamily("Cascadia Code, Consolas"),
                FontSize = 11,
                Foreground = TryFindResource("AccentColor") as Brush ?? Brushes.DodgerBlue,
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 68,
            });
            sp.Children.Add(new TextBlock
            {
                Text = display,
                FontSize = 11,
                Foreground = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray,
                VerticalAlignment = VerticalAlignment.Center,
            });
            item.Child = sp;
            // Writes the chosen key into whichever row last opened the popup and refreshes that
            // row's label. If no row is targeted, the click only closes the popup.
            item.MouseLeftButtonUp += (_, _) =>
            {
                if (_snapTargetRow != null)
                {
                    _snapTargetRow.SnapPosition = keyCapture;
                    _snapTargetRow.UpdateSnapLabel();
                }
                SnapPickerPopup.IsOpen = false;
            };
            panel.Children.Add(item);
        }
        SnapOptionsList.Content = panel;
    }

    /// <summary>
    /// Defaults give a blank row with full-screen snap and no delay. LoadSession and the Browse
    /// handler both call this.
    /// </summary>
    private void AddRow(string path = "", string label = "", string snap = "full",
                        string args = "", int delayMs = 0)
    {
        var row = new AppRowUi(path, label, snap, args, delayMs);
        // The row goes into the list before its grid is appended, so list order and panel order
        // match.
        _rows.Add(row);
        var grid = BuildRowGrid(row);
        AppListPanel.Children.Add(grid);
        RefreshEmptyState();
    }

    private Grid BuildRowGrid(AppRowUi row)
    {
        // Four columns: the path column takes the remaining width, then label (100), snap button
        // (108) and delete (30).
        var grid = new Grid { Margin = new Thickness(14, 2, 4, 2) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) }); // Label
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(108) }); // Snap button
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });  // Delete

        // 경로 입력
        var pathBox = new TextBox
        {
            Text = row.Path,
            FontSize = 11,
            Foreground = TryFindResource("PrimaryText") as Brush ?? Brushes.White,
            Background = TryFindResource("LauncherBackground") as Brush ?? Brushes.Black,
            BorderBrush = TryFindResource("BorderColor") as Brush ?? Brushes.Gray,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6, 4, 6, 4),
            VerticalContentAlignment = VerticalAlignment.Center,
            ToolTip = "앱 실행 파일 경로",
            Margin = new Thickness(0, 0, 4, 0),
        };
        // Every keystroke updates the row, so Save reads row values rather than the text boxes.
        pathBox.TextChanged += (_, _) => row.Path = pathBox.Text;
        Grid.SetColumn(pathBox, 0);

        // 라벨 입력
        var labelBox = new TextBox
        {
            Text = row.Label,
            FontSize = 11,
            Foreground = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray,
            Background = TryFindResource("LauncherBackground") as Brush ?? Brushes.Black,
            BorderBrush = TryFindResource("BorderColor") as Brush ?? Brushes.Gray,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6, 4, 6, 4),
            VerticalContentAlignment = VerticalAlignment.Center,
            ToolTip = "표시 이름 (선택)",
            Margin = new Thickness(0, 0, 4, 0),
        };
        labelBox.TextChanged += (_, _) => row.Label = labelBox.Text;
        Grid.SetColumn(labelBox, 1);

        // 스냅 위치 버튼 (클릭 → 팝업)
        var snapBtn = new Border
        {
            CornerRadius = new CornerRadius(4),
            BorderBrush = TryFindResource("BorderColor") as Brush ?? Brushes.Gray,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6, 4, 6, 4),
            Cursor = Cursors.Hand,
            Margin = new Thickness(0, 0, 4, 0),
            ToolTip = "스냅 위치 선택",
        };
        snapBtn.MouseEnter += (_, _) => snapBtn.Background = new SolidColorBrush(Color.FromArgb(24, 255, 255, 255));
        snapBtn.MouseLeave += (_, _) => snapBtn.Background = Brushes.Transparent;
        var snapText = new TextBlock
        {
            FontFamily = new FontFamily("Cascadia Code, Consolas"),
            FontSize = 10,
            Foreground = TryFindResource("AccentColor") as Brush ?? Brushes.DodgerBlue,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        snapBtn.Child = snapText;
        // Keeping the TextBlock lets UpdateSnapLabel change the button text after a popup choice.
        row.SnapLabelRef = snapText;
        row.SnapButtonRef = snapBtn;
        row.UpdateSnapLabel();
        // The target row must be set before the popup opens, because the popup's item handler
        // reads it. Anchoring to the clicked button places the list next to it, and marking the
        // event handled stops the mouse-up from bubbling further.
        snapBtn.MouseLeftButtonUp += (sender, e) =>
        {
            _snapTargetRow = row;
            SnapPickerPopup.PlacementTarget = (UIElement)sender;
            SnapPickerPopup.IsOpen = true;
            e.Handled = true;
        };
        Grid.SetColumn(snapBtn, 2);

        // 삭제 버튼
        var delBtn = new Border
        {
            Width = 24,
            Height = 24,
            CornerRadius = new CornerRadius(4),
            Cursor = Cursors.Hand,
            ToolTip = "이 앱 제거",
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        delBtn.MouseEnter += (_, _) => delBtn.Background = new SolidColorBrush(Color.FromArgb(48, 239, 83, 80));
        delBtn.MouseLeave += (_, _) => delBtn.Background = Brushes.Transparent;
        var delIcon = new TextBlock
        {
            Text = "\uE74D",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(239, 83, 80)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        delBtn.Child = delIcon;
        // Removes both the data row and its grid, which this closure captures, so a deleted app is
        // left out of the save.
        delBtn.MouseLeftButtonUp += (_, _) =>
        {
            _rows.Remove(row);
            AppListPanel.Children.Remove(grid);
            RefreshEmptyState();
        };
        Grid.SetColumn(delBtn, 3);

        grid.Children.Add(pathBox);
        grid.Children.Add(labelBox);
        grid.Children.Add(snapBtn);
        grid.Children.Add(delBtn);
        return grid;
    }

    private void RefreshEmptyState()
    {
        // The empty-state message is visible only while no rows remain.
        EmptyState.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // ─── 이벤트 핸들러 ────────────────────────────────────────────────────────

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // WPF's DragMove throws unless the left button is down, hence the check.
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }

    /// <summary>
    /// Close and Cancel both close without writing anything; only Save touches settings.
    /// </summary>
    private void BtnClose_Click(object sender, MouseButtonEventArgs e) => Close();
    private void BtnCancel_Click(object sender, MouseButtonEventArgs e) => Close();

    private void BtnAddApp_Click(object sender, MouseButtonEventArgs e)
    {
        // A WinForms dialog disposed by `using` after it is shown.
        using var dlg = new System.Windows.Forms.OpenFileDialog
        {
            Title = "앱 실행 파일 선택",
            Filter = "실행 파일 (*.exe)|*.exe|모든 파일 (*.*)|*.*",
        };
        if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        // The label is taken from the file name without its extension, e.g. `C:\Tools\code.exe`
        // gives `code`.
        var label = System.IO.Path.GetFileNameWithoutExtension(dlg.FileName);
        AddRow(dlg.FileName, label, "full", "", 0);
    }

    private void BtnSave_Click(object sender, MouseButtonEventArgs e)
    {
        // The name is trimmed, so a name of only spaces becomes empty and is rejected with a
        // notice and focus on the box.
        var name = NameBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            NotificationService.Notify("세션 편집기", "세션 이름을 입력하세요.");
            NameBox.Focus();
            return;
        }

        // Rows whose path is empty or whitespace are dropped silently. For example, three rows
        // with one blank path save two apps, and the notice reports 2.
        var apps = _rows
            .Where(r => !string.IsNullOrWhiteSpace(r.Path))
            .Select(r => new SessionApp
            {
                Path = r.Path.Trim(),
                Arguments = r.Arguments.Trim(),
                Label = r.Label.Trim(),
                SnapPosition = r.SnapPosition,
                DelayMs = r.DelayMs,
            }).ToList();

        // An edited session keeps its original CreatedAt; a new one takes the current local time.
        var session = new AppSession
        {
            Name = name,
            Description = DescBox.Text.Trim(),
            Apps = apps,
            CreatedAt = _original?.CreatedAt ?? DateTime.Now,
        };

        if (_original != null)
        {
            // The edited session takes the original's slot. If the original is no longer in the
            // list, it is appended instead. Other sessions with the same name are not checked
            // here.
            var idx = _settings!.Settings.AppSessions.IndexOf(_original);
            if (idx >= 0) _settings.Settings.AppSessions[idx] = session;
            else _settings.Settings.AppSessions.Add(session);
        }
        else
        {
            // A new session replaces any session whose name matches ignoring case, e.g. `Work`
            // replaces `work`, and it goes to the end of the list.
            var existing = _settings!.Settings.AppSessions.FirstOrDefault(s =>
                string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            if (existing != null) _settings.Settings.AppSessions.Remove(existing);
            _settings.Settings.AppSessions.Add(session);
        }

        // Changes are persisted before the notice and log entry, and the window closes last.
        _settings.Save();
        NotificationService.Notify("TortaRio", $"세션 '{name}' 저장됨 ({apps.Count}개 앱)");
        LogService.Info($"세션 저장: {name} ({apps.Count}개 앱)");
        Close();
    }

}

/// <summary>
/// Mutable per-row state behind one app line in the editor, plus references to the controls that
/// display it.
/// </summary>
internal class AppRowUi
{
    public string Path { get; set; }
    public string Label { get; set; }
    public string SnapPosition { get; set; }
    public string Arguments { get; set; }
    public int DelayMs { get; set; }

    /// <summary>
    /// Set by BuildRowGrid; null until the row's grid has been built.
    /// </summary>
    internal TextBlock? SnapLabelRef { get; set; }
    internal Border? SnapButtonRef { get; set; }

    public AppRowUi(string path, string label, string snap, string args, int delayMs)
    {
        Path = path;
        Label = label;
        SnapPosition = snap;
        Arguments = args;
        DelayMs = delayMs;
    }

    /// <summary>
    /// Shows the raw key, such as `third-l`, not the display text. It does nothing while no label
    /// is attached.
    /// </summary>
    public void UpdateSnapLabel()
    {
        if (SnapLabelRef != null) SnapLabelRef.Text = SnapPosition;
    }
}
