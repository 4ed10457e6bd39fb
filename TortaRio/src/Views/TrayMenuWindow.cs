/*
 * The tray icon's right-click menu: a borderless, topmost window of glyph rows, toggle rows and
 * separators, built by chained Add calls. ShowWithUpdate raises Opening so the caller can update
 * rows, then opens the menu above the mouse pointer; losing focus hides it again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TortaRio.Views;

public sealed class TrayMenuWindow : FloatingWindow
{
    private readonly StackPanel _items = new();

    /// <summary>Raised each time before the menu opens.</summary>
    public event Action? Opening;

    public TrayMenuWindow()
    {
        SizeToContent = SizeToContent.WidthAndHeight;

        SetFrame(_items, 10, 1, new Thickness(6)).MinWidth = 240;

        Deactivated += (_, _) => Hide();
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Hide(); };
    }

    public TrayMenuWindow AddItem(string glyph, string text, Action onClick) => AddItem(glyph, text, onClick, out _);

    public TrayMenuWindow AddItem(string glyph, string text, Action onClick, out Border item)
    {
        item = MakeRow(glyph, text, null);
        item.MouseLeftButtonUp += (_, _) => { Hide(); onClick(); };
        _items.Children.Add(item);
        return this;
    }

    /// <summary>A row with a switch on its right; a click flips the switch and reports the new state.</summary>
    public TrayMenuWindow AddToggleItem(string glyph, string text, bool isChecked, Action<bool> onToggle,
        out Border item, out CheckBox toggle)
    {
        var chk = new CheckBox { IsChecked = isChecked, IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center };
        chk.SetResourceReference(StyleProperty, "ToggleSwitch");
        item = MakeRow(glyph, text, chk);
        item.MouseLeftButtonUp += (_, _) =>
        {
            chk.IsChecked = chk.IsChecked != true;
            onToggle(chk.IsChecked == true);
        };
        _items.Children.Add(item);
        toggle = chk;
        return this;
    }

    public TrayMenuWindow AddSeparator()
    {
        var line = new Border { Height = 1, Margin = new Thickness(8, 4, 8, 4) };
        line.SetResourceReference(Border.BackgroundProperty, "SeparatorColor");
        _items.Children.Add(line);
        return this;
    }

    /// <summary>Lets the caller update the rows, then opens the menu above the mouse pointer.</summary>
    public void ShowWithUpdate()
    {
        Opening?.Invoke();
        var pos = System.Windows.Forms.Control.MousePosition;
        Show();
        UpdateLayout();
        var dpi = VisualTreeHelper.GetDpi(this);
        var x = pos.X / dpi.DpiScaleX;
        var y = pos.Y / dpi.DpiScaleY;
        var area = SystemParameters.WorkArea;
        Left = Math.Max(area.Left, Math.Min(x, area.Right - ActualWidth));
        Top = Math.Max(area.Top, Math.Min(y, area.Bottom) - ActualHeight);
        Activate();
    }

    private static Border MakeRow(string glyph, string text, UIElement? right)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var icon = new TextBlock
        {
            Text = glyph,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
        };
        icon.SetResourceReference(TextBlock.ForegroundProperty, "AccentColor");
        var label = new TextBlock { Text = text, FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
        label.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryText");
        Grid.SetColumn(label, 1);
        grid.Children.Add(icon);
        grid.Children.Add(label);
        if (right != null)
        {
            Grid.SetColumn(right, 2);
            grid.Children.Add(right);
        }

        var row = new Border
        {
            Child = grid,
            Padding = new Thickness(8, 7, 8, 7),
            CornerRadius = new CornerRadius(6),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
        };
        row.MouseEnter += (_, _) => row.SetResourceReference(Border.BackgroundProperty, "ItemHoverBackground");
        row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
        return row;
    }
}
