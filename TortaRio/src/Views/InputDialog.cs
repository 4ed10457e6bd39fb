/*
 * Builds a modal single-line text prompt entirely in code: a rounded, shadowed card with a title
 * row, a prompt line, a text box under a placeholder overlay, and Cancel/OK buttons. Colours come
 * from application resources when they exist, with fixed fallbacks otherwise. Enter or OK sets
 * DialogResult to true, Escape or Cancel sets it to false, and each then closes the window.
 * Callers read ResponseText after the dialog returns. Setting DialogResult requires the window to
 * have been opened through ShowDialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace TortaRio.Views;

internal sealed class InputDialog : Window
{
    private readonly TextBox _textBox;
    /// <summary>
    /// Returns the box text whichever way the dialog closed, so DialogResult is what tells OK from
    /// Cancel.
    /// </summary>
    public string ResponseText => _textBox.Text;

    public InputDialog(string title, string prompt, string defaultValue = "", string placeholder = "")
    {
        // Centres over Owner only when the caller sets one.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        // With no chrome and a transparent background, the rounded Border and its shadow form the
        // visible shape; WPF allows AllowsTransparency only together with WindowStyle None.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Width = 400;
        // Width stays fixed while height follows the content, so a long prompt grows the card
        // downward.
        SizeToContent = SizeToContent.Height;

        // A missing resource key or a value that is not a Brush yields null, which falls through
        // ?? to the fixed colour.
        var panelBg = Application.Current.TryFindResource("LauncherBackground") as Brush
                 ?? new SolidColorBrush(Color.FromRgb(0x1A, 0x1B, 0x2E));
        var borderBrush = Application.Current.TryFindResource("BorderColor") as Brush ?? Brushes.Gray;
        var primaryText = Application.Current.TryFindResource("PrimaryText") as Brush ?? Brushes.White;
        var sec = Application.Current.TryFindResource("SecondaryText") as Brush ?? Brushes.Gray;
        var accentBrush = Application.Current.TryFindResource("AccentColor") as Brush ?? Brushes.CornflowerBlue;
        var itemBg = Application.Current.TryFindResource("ItemBackground") as Brush
                     ?? new SolidColorBrush(Color.FromRgb(0x2A, 0x2B, 0x3E));

        // The outer 16-pixel margin keeps room inside the transparent window for the downward
        // shadow, which would otherwise be cut off at the window edge.
        var root = new Border
        {
            Background = panelBg, BorderBrush = borderBrush,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14),
            Margin = new Thickness(16),
            Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 6, Opacity = 0.35,
                Color = Colors.Black, Direction = 270 },
        };
        var panel = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };

        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };
        titleRow.Children.Add(new TextBlock
        {
            Text = "\uE8AC", FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            FontSize = 16, Foreground = accentBrush,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0),
        });
        titleRow.Children.Add(new TextBlock
        {
            Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold,
            Foreground = primaryText, VerticalAlignment = VerticalAlignment.Center,
        });
        panel.Children.Add(titleRow);

        panel.Children.Add(new TextBlock
        {
            Text = prompt, FontSize = 12.5, Foreground = sec,
            Margin = new Thickness(0, 0, 0, 8),
        });

        _textBox = new TextBox
        {
            Text = defaultValue, FontSize = 13,
            Padding = new Thickness(14, 8, 14, 8),
            Foreground = primaryText, Background = Brushes.Transparent,
            CaretBrush = accentBrush, BorderThickness = new Thickness(0),
            BorderBrush = Brushes.Transparent,
        };
        // Enter and Escape are handled only while focus is in the text box; clicking a button
        // moves focus elsewhere.
        _textBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { DialogResult = true; Close(); }
            if (e.Key == Key.Escape) { DialogResult = false; Close(); }
        };

        // Shown at start only when there is no default value and the placeholder has text;
        // IsHitTestVisible false lets clicks reach the text box beneath, and the matching padding
        // lines the hint up with typed text.
        var placeholderBlock = new TextBlock
        {
            Text = placeholder, FontSize = 13, Foreground = sec, Opacity = 0.5,
            IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(14, 8, 14, 8),
            Visibility = string.IsNullOrEmpty(defaultValue) && !string.IsNullOrEmpty(placeholder)
                ? Visibility.Visible : Visibility.Collapsed,
        };
        // After the first edit visibility depends only on whether the box is empty, so an empty
        // placeholder is made visible but draws nothing.
        _textBox.TextChanged += (_, _) =>
            placeholderBlock.Visibility = string.IsNullOrEmpty(_textBox.Text)
                ? Visibility.Visible : Visibility.Collapsed;

        // Both children share the grid's single cell; the placeholder is added second so it draws
        // on top of the text box.
        var inputGrid = new Grid();
        inputGrid.Children.Add(_textBox);
        inputGrid.Children.Add(placeholderBlock);

        var inputBorder = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(1), Background = itemBg,
            Child = inputGrid,
        };
        // The input border turns the accent colour while the box has focus and reverts when it
        // loses it.
        _textBox.GotFocus += (_, _) => inputBorder.BorderBrush = accentBrush;
        _textBox.LostFocus += (_, _) => inputBorder.BorderBrush = borderBrush;
        panel.Children.Add(inputBorder);

        var btnPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
        };
        var cancelBtn = CreateButton("취소", Brushes.Transparent, sec, borderBrush);
        cancelBtn.Click += (_, _) => { DialogResult = false; Close(); };
        btnPanel.Children.Add(cancelBtn);

        var okBtn = CreateButton("확인", accentBrush, Brushes.White, null);
        okBtn.Click += (_, _) => { DialogResult = true; Close(); };
        btnPanel.Children.Add(okBtn);

        panel.Children.Add(btnPanel);
        root.Child = panel;
        Content = root;

        // The title row is the drag handle of this chrome-less window; the ClickCount check keeps
        // a double click from calling DragMove.
        titleRow.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 1) DragMove(); };
        // Focusing and selecting all on load lets the user type straight over the default value.
        Loaded += (_, _) => { _textBox.Focus(); _textBox.SelectAll(); };
    }

    /// <summary>
    /// Replaces the stock button template with a rounded Border around a centred ContentPresenter,
    /// and a trigger dims the whole button to 0.85 opacity on hover; a null borderBrush leaves the
    /// Border without a stroke, which gives the filled OK button its flat look.
    /// </summary>
    private static Button CreateButton(string text, Brush background, Brush foreground, Brush? borderBrush)
    {
        var btn = new Button
        {
            Cursor = Cursors.Hand,
            Margin = new Thickness(0, 0, 0, 0),
        };
        // The Cancel label gets an 8-pixel right margin because it sits directly to the left of
        // OK.
        if (text == "취소") btn.Margin = new Thickness(0, 0, 8, 0);

        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, background);
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        border.SetValue(Border.PaddingProperty, new Thickness(20, 8, 20, 8));
        border.Name = "Bd";
        if (borderBrush != null)
        {
            border.SetValue(Border.BorderBrushProperty, borderBrush);
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        }

        var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
        contentPresenter.SetValue(HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        contentPresenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(contentPresenter);

        template.VisualTree = border;
        var trigger = new Trigger { Property = IsMouseOverProperty, Value = true };
        trigger.Setters.Add(new Setter(OpacityProperty, 0.85));
        template.Triggers.Add(trigger);
        btn.Template = template;

        // Foreground is set on the TextBlock itself, so it does not depend on the Button's own
        // Foreground.
        btn.Content = new TextBlock { Text = text, FontSize = 13, Foreground = foreground };
        return btn;
    }
}
