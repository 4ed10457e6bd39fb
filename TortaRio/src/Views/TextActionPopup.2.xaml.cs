/*
 * Shows a small popup next to the mouse cursor that lists actions for a piece of selected text.
 * The constructor builds the action list from the allowed command ids, and BuildMenuItems turns
 * each entry into a clickable row. Mouse hover and the Up/Down keys move a shared highlight index,
 * and UpdateSelection repaints the rows from it. A click, Enter, Escape or losing focus closes the
 * window, and the caller then reads SelectedAction and SelectedText.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TortaRio.Views;

public partial class TextActionPopup : Window
{
    /// <summary>
    /// Indexes both _items and MenuItems.Children, which are filled in the same order; it starts at
    /// 0, so the always-present launcher entry is highlighted when the window loads.
    /// </summary>
    private int _selectedIndex;
    private readonly List<(ActionResult Action, string Icon, string Label)> _items;
    /// <summary>
    /// Set once closing has begun, so Window_Deactivated does not call Close again on a window that
    /// is already closing.
    /// </summary>
    private bool _isClosing;

    /// <summary>선택된 액션 결과 (AX Commander 열기 포함)</summary>
    public ActionResult SelectedAction { get; private set; }

    /// <summary>선택된 텍스트 (변환 결과를 AX Commander에 전달)</summary>
    public string SelectedText { get; private set; } = "";

    // Win32
    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT lpPoint);


    public TextActionPopup(string selectedText, List<string>? enabledCommands = null)
    {
        InitializeComponent();
        SelectedText = selectedText;

        // 미리보기 텍스트
        var preview = selectedText.Replace("\r\n", " ").Replace("\n", " ");
        // Newlines become spaces, and long text is cut to 57 characters plus an ellipsis; a
        // 100-character selection shows as 58 characters.
        PreviewText.Text = preview.Length > 60 ? preview[..57] + "…" : preview;

        // 메뉴 항목 구성 (허용된 명령만)
        var allowed = enabledCommands ?? AllCommands.Select(c => c.Id).ToList();
        // The launcher entry is always first and cannot be filtered out; a null enabledCommands
        // allows every built-in command.
        _items = new List<(ActionResult, string, string)>
        {
            (ActionResult.OpenLauncher, "\uE8A7", "AX Commander 열기"),
        };
        foreach (var (id, action, icon, label) in AllCommands)
        {
            // Ids are matched without regard to case, ids not in AllCommands are ignored, and the
            // row order follows AllCommands rather than the allowed list.
            if (allowed.Contains(id, StringComparer.OrdinalIgnoreCase))
                _items.Add((action, icon, label));
        }

        BuildMenuItems();
        // Positioning waits for SourceInitialized because PositionAtCursor needs the window's
        // PresentationSource to read the DPI transform.
        SourceInitialized += (_, _) => PositionAtCursor();
        Closing += (_, _) => _isClosing = true;
        Loaded += (_, _) =>
        {
            Focus();
            UpdateSelection();
        };
    }

    // ─── UI 구축 ───────────────────────────────────────────────────────────

    private void BuildMenuItems()
    {
        var textBrush = TryFindResource("PrimaryText") as Brush ?? Brushes.White;
        var accentBrush = TryFindResource("AccentColor") as Brush ?? Brushes.CornflowerBlue;

        for (int i = 0; i < _items.Count; i++)
        {
            var (action, icon, label) = _items[i];
            int idx = i;

            var panel = new StackPanel { Orientation = Orientation.Horizontal };

            // 아이콘
            panel.Children.Add(new TextBlock
            {
                Text = icon,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 14,
                Foreground = accentBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
                Width = 20,
                TextAlignment = TextAlignment.Center
            });

            // 라벨
            panel.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 13,
                Foreground = textBrush,
                VerticalAlignment = VerticalAlignment.Center
            });

            var border = new Border
            {
                Child = panel,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 8, 14, 8),
                Margin = new Thickness(0, 1, 0, 1),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                Tag = idx
            };

            border.MouseEnter += (s, _) =>
            {
                // The row index is read back from Tag rather than from the loop variable, so
                // hovering updates the same index that the arrow keys use.
                if (s is Border b && b.Tag is int ti)
                {
                    _selectedIndex = ti;
                    UpdateSelection();
                }
            };

            border.MouseLeftButtonUp += (_, _) =>
            {
                // SelectedAction is set before Close so the caller can read it after the window
                // closes.
                SelectedAction = action;
                Close();
            };

            MenuItems.Children.Add(border);
        }
    }

    private void UpdateSelection()
    {
        var hoverBrush = TryFindResource("ItemHoverBackground") as Brush
            ?? new SolidColorBrush(Color.FromArgb(0x18, 0xFF, 0xFF, 0xFF));
        var selectedBrush = TryFindResource("ItemSelectedBackground") as Brush
            ?? new SolidColorBrush(Color.FromArgb(0x44, 0x4B, 0x5E, 0xFC));

        // Every row is repainted on each call, so the previous highlight is cleared without
        // tracking which row it was on.
        for (int i = 0; i < MenuItems.Children.Count; i++)
        {
            if (MenuItems.Children[i] is Border b)
                b.Background = (i == _selectedIndex) ? selectedBrush : Brushes.Transparent;
        }
    }

    // ─── 위치 ──────────────────────────────────────────────────────────────

    private void PositionAtCursor()
    {
        GetCursorPos(out var pt);
        var source = PresentationSource.FromVisual(this);
        double dpiX = 1.0, dpiY = 1.0;
        if (source?.CompositionTarget != null)
        {
            // TransformFromDevice turns device pixels into WPF units; at 150% scaling M11 is about
            // 0.667, so a cursor X of 1500 becomes a Left of about 1000.
            dpiX = source.CompositionTarget.TransformFromDevice.M11;
            dpiY = source.CompositionTarget.TransformFromDevice.M22;
        }

        Left = pt.X * dpiX;
        Top = pt.Y * dpiY + 10;

        var workArea = SystemParameters.WorkArea;
        // The values 280 and 300 are the space the popup is assumed to need; if the bottom would
        // overflow, the popup opens 300 units above the cursor instead.
        if (Left + 280 > workArea.Right) Left = workArea.Right - 280;
        if (Top + 300 > workArea.Bottom) Top = pt.Y * dpiY - 300;
        // These clamps run last, so the edge of the work area wins over the earlier shifts.
        if (Left < workArea.Left) Left = workArea.Left;
        if (Top < workArea.Top) Top = workArea.Top;
    }


    // ─── 키보드 ────────────────────────────────────────────────────────────

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Up:
                // Adding _items.Count keeps the value non-negative, so Up wraps around; with 6
                // rows, index 0 goes to (0 - 1 + 6) % 6 = 5.
                _selectedIndex = (_selectedIndex - 1 + _items.Count) % _items.Count;
                UpdateSelection();
                e.Handled = true;
                break;

            case Key.Down:
                _selectedIndex = (_selectedIndex + 1) % _items.Count;
                UpdateSelection();
                e.Handled = true;
                break;

            case Key.Enter:
                SelectedAction = _items[_selectedIndex].Action;
                Close();
                e.Handled = true;
                break;

            case Key.Escape:
                SelectedAction = ActionResult.None;
                Close();
                e.Handled = true;
                break;
        }
    }

    private void Window_Deactivated(object sender, EventArgs e)
    {
        // Clicking outside the popup closes it; because SelectedAction is left unset, it keeps its
        // default value, None.
        if (IsVisible && !_isClosing) Close();
    }

    // ─── Enum ──────────────────────────────────────────────────────────────

    public enum ActionResult
    {
        /// <summary>
        /// As the first member, None is the enum's default value, which SelectedAction holds until
        /// a row is chosen.
        /// </summary>
        None,
        OpenLauncher,  // 원본 텍스트로 AX Commander 열기
        Translate,     // AX Commander + translate 명령
        Summarize,     // AX Commander + summarize 명령
        GrammarFix,    // AX Commander + grammar 명령
        Explain,       // AX Commander + explain 명령
        Rewrite        // AX Commander + rewrite 명령
    }

    // ─── 빌드인 명령 레지스트리 ────────────────────────────────────────────

    private static readonly (string Id, ActionResult Action, string Icon, string Label)[] AllCommands =
    {
        ("translate",  ActionResult.Translate,   "\uE774", "번역"),
        ("summarize",  ActionResult.Summarize,   "\uE8D2", "요약"),
        ("grammar",    ActionResult.GrammarFix,  "\uE8AC", "문법 교정"),
        ("explain",    ActionResult.Explain,     "\uE946", "설명"),
        ("rewrite",    ActionResult.Rewrite,     "\uE70F", "다시 쓰기"),
    };

    /// <summary>팝업에 표시할 수 있는 명령 목록.</summary>
    public static IReadOnlyList<(string Id, string Label)> AvailableCommands =>
        AllCommands.Select(c => (c.Id, c.Label)).ToList();
}
