/*
 * Shows a small topmost popup near the mouse cursor that lists actions for a piece of selected
 * text. The constructor builds the item list (a fixed launcher entry, then the enabled commands),
 * creates one hover-aware row per item and positions the window. The mouse and the arrow keys
 * share one highlighted index. A click, Enter, Escape or losing focus closes the window, and the
 * caller then reads SelectedAction, which stays None unless an item was chosen.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Runtime.InteropServices;

namespace TortaRio.Views;

/// <summary>
/// PowerToys 스타일 텍스트 선택 팝업.
/// 텍스트 드래그 선택 시 마우스 근처에 작은 팝업이 나타나며,
/// 번역·요약·문법 교정 등 원스탑 텍스트 액션을 선택합니다.
/// </summary>
public partial class TextActionPopup : Window
{
    /// <summary>
    /// None is the result whenever the popup closes without a choice: through Escape, by
    /// deactivation, or because it was never used.
    /// </summary>
    public enum ActionResult { None, OpenLauncher, Translate, Summarize, GrammarFix, Explain, Rewrite }

    public ActionResult SelectedAction { get; private set; } = ActionResult.None;
    public string SelectedText { get; private set; } = "";

    /// <summary>핫키로 등록 가능한 명령어 목록 (이름, 표시 이름)</summary>
    public static IReadOnlyList<(string name, string description)> AvailableCommands =>
        AllCommands.Select(c => (c.name, c.label)).ToList();

    /// <summary>
    /// This index addresses _items and MenuItems.Children alike, because BuildMenuItems adds
    /// exactly one row per item in the same order.
    /// </summary>
    private int _selectedIndex;
    /// <summary>
    /// The first entry is always OpenLauncher, so Count is at least 1 and the modulo in
    /// Window_KeyDown never divides by zero.
    /// </summary>
    private readonly List<(ActionResult action, string icon, string label)> _items;
    private bool _isClosing;

    public TextActionPopup(string selectedText, List<string>? enabledCommands = null)
    {
        InitializeComponent();

        SelectedText = selectedText;

        // 미리보기 텍스트 (최대 60자)
        var preview = selectedText.Replace("\r\n", " ").Replace("\n", " ");
        // A 100-character selection shows its first 57 characters plus an ellipsis, 58 in all;
        // text of 60 characters or fewer is shown unchanged.
        PreviewText.Text = preview.Length > 60 ? preview[..57] + "…" : preview;

        // 활성화된 명령어만 표시 (null이면 전체)
        var enabled = enabledCommands ?? AllCommands.Select(c => c.name).ToList();
        // The launcher entry is added before the filter, so it appears even when enabledCommands
        // is an empty list.
        _items = new List<(ActionResult, string, string)>
        {
            (ActionResult.OpenLauncher, "\uE8A7", "AX Commander 열기"),
        };
        // The order follows AllCommands, not enabledCommands. Names are matched ignoring case,
        // unknown names are ignored, and a repeated name still adds its command only once.
        foreach (var cmd in AllCommands)
            if (enabled.Contains(cmd.name, StringComparer.OrdinalIgnoreCase))
                _items.Add((cmd.action, cmd.icon, cmd.label));

        // Rows must exist before any call to UpdateSelection, which colours them by position.
        BuildMenuItems();
        SourceInitialized += (_, _) => PositionAtCursor();
        Closing += (_, _) => _isClosing = true;

        // Focus is taken on load so that Window_KeyDown receives the arrow keys; the first
        // highlight falls on index 0, the launcher entry.
        Loaded += (_, _) => { Focus(); UpdateSelection(); };
    }

    // ─── UI 구성 ─────────────────────────────────────────────────────────

    private void BuildMenuItems()
    {
        // Both brushes are looked up once, so rows built here keep those colours even if the
        // resources change later.
        var primaryBrush = TryFindResource("PrimaryText") as Brush ?? Brushes.White;
        var accentBrush  = TryFindResource("AccentColor")  as Brush ?? Brushes.CornflowerBlue;

        for (int i = 0; i < _items.Count; i++)
        {
            var (action, icon, label) = _items[i];

            var panel = new StackPanel { Orientation = Orientation.Horizontal };

            panel.Children.Add(new TextBlock
            {
                Text = icon,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 14,
                Foreground = accentBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
                Width = 20,
                TextAlignment = TextAlignment.Center,
            });

            panel.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 13,
                Foreground = primaryBrush,
                VerticalAlignment = VerticalAlignment.Center,
            });

            // Tag carries the row's position so that the shared MouseEnter handler can move the
            // keyboard highlight to whatever the mouse is over.
            var border = new Border
            {
                Child = panel,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 8, 14, 8),
                Margin = new Thickness(0, 1, 0, 1),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                Tag = i,
            };

            border.MouseEnter += (s, _) =>
            {
                if (s is Border b && b.Tag is int idx)
                {
                    _selectedIndex = idx;
                    UpdateSelection();
                }
            };

            // The deconstructed action is a new local on each pass of the loop, so every row's
            // handler closes over its own action.
            border.MouseLeftButtonUp += (_, _) =>
            {
                SelectedAction = action;
                Close();
            };

            MenuItems.Children.Add(border);
        }
    }

    private void UpdateSelection()
    {
        // The theme resources win; each fallback is a translucent brush used only when its key is
        // missing.
        var hoverBrush    = TryFindResource("ItemHoverBackground")    as Brush
                         ?? new SolidColorBrush(Color.FromArgb(24, 255, 255, 255));
        var selectedBrush = TryFindResource("ItemSelectedBackground") as Brush
                         ?? new SolidColorBrush(Color.FromArgb(68, 75, 94, 252));

        // Walks every row on each change, so exactly one row (the one at _selectedIndex) is
        // highlighted.
        for (int i = 0; i < MenuItems.Children.Count; i++)
        {
            if (MenuItems.Children[i] is Border b)
                b.Background = i == _selectedIndex ? selectedBrush : Brushes.Transparent;
        }
    }

    // ─── 위치 ────────────────────────────────────────────────────────────

    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT lpPoint);
    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }

    private void PositionAtCursor()
    {
        GetCursorPos(out var pt);
        var src = PresentationSource.FromVisual(this);
        double scaleX = 1.0, scaleY = 1.0;
        if (src?.CompositionTarget != null)
        {
            // TransformFromDevice turns device pixels into WPF units: at 150% scaling M11 is about
            // 0.667, so a cursor x of 1500 becomes a Left of 1000. Without a presentation source
            // both factors stay 1.0.
            scaleX = src.CompositionTarget.TransformFromDevice.M11;
            scaleY = src.CompositionTarget.TransformFromDevice.M22;
        }

        Left = pt.X * scaleX;
        // Adding 10 units places the popup just below the cursor rather than under it.
        Top  = pt.Y * scaleY + 10;

        var work = SystemParameters.WorkArea;
        // 280 matches the XAML Width, and 300 is an assumed height because SizeToContent sets the
        // real height later; WorkArea covers the primary display only.
        if (Left + 280 > work.Right)  Left = work.Right  - 280;
        // When there is no room below, the popup is placed so that it ends at the cursor line
        // instead.
        if (Top  + 300 > work.Bottom) Top  = (pt.Y * scaleY) - 300;
        if (Left < work.Left) Left = work.Left;
        if (Top  < work.Top)  Top  = work.Top;
    }

    // ─── 키보드 ──────────────────────────────────────────────────────────

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Up:
                // Adding Count before the modulo keeps the result non-negative: with 6 items, Up
                // from index 0 gives (0 - 1 + 6) % 6 = 5, the last row.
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
                SelectedAction = _items[_selectedIndex].action;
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
        // Clicking anywhere else dismisses the popup with SelectedAction still None; the IsVisible
        // check avoids calling Close on a window that is no longer shown.
        if (IsVisible && !_isClosing) Close();
    }

    // ─── 지원 명령어 정의 ─────────────────────────────────────────────────

    private static readonly (string name, ActionResult action, string icon, string label)[] AllCommands =
    {
        ("translate",  ActionResult.Translate,  "\uE774", "번역"),
        ("summarize",  ActionResult.Summarize,  "\uE8D2", "요약"),
        ("grammar",    ActionResult.GrammarFix, "\uE8AC", "문법 교정"),
        ("explain",    ActionResult.Explain,    "\uE946", "설명"),
        ("rewrite",    ActionResult.Rewrite,    "\uE70F", "다시 쓰기"),
    };
}
