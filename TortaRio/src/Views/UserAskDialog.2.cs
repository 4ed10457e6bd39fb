/*
 * Builds a borderless, topmost modal window that shows a question, a list of clickable
 * single-choice options and a free-text box, and returns the user's answer. The constructor builds
 * the whole visual tree in code and wires event lambdas that share two pieces of state: the
 * captured selectedBorder local, which tracks the highlighted option, and the _selectedResponse
 * field. Picking an option clears the text box, and typing text clears the option highlight, so
 * the response follows whichever input was used last. Callers go through the static Show, which
 * runs the dialog modally and turns a cancel into null.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
namespace TortaRio.Views;
internal sealed class UserAskDialog : Window
{
    private readonly TextBox _customInput;
    private readonly StackPanel _optionPanel;
    /// <summary>
    /// Holds the option text or typed text. It is set to "" by Cancel or Escape, and it stays "" if
    /// nothing was chosen and the default value is blank.
    /// </summary>
    public string SelectedResponse
    {
        get { return _selectedResponse; }
    }
    private string _selectedResponse = "";
    /// <summary>
    /// Private, so the dialog is only created and shown through Show. The options list is iterated
    /// once here, and an empty list just leaves the option panel empty.
    /// </summary>
    private UserAskDialog(
      string question,
      System.Collections.Generic.List<string> options,
      string defaultValue )
    {
        Width = 460.0;
        MinWidth = 380.0;
        MaxWidth = 560.0;
        // Width stays fixed at 460 and only the height follows the content, so long questions and
        // many options make the window taller rather than wider.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.None;
        // WPF only allows a transparent window when WindowStyle is None. The transparent
        // background lets the rounded root Border below act as the visible window shape.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        // TryFindResource returns null when a key is missing, and `as Brush` gives null for a
        // non-brush resource. Either case falls through to the hard-coded fallback, so the dialog
        // still renders without the app's theme dictionary.
        Brush
          background =
            Application.Current.TryFindResource( "LauncherBackground" )
            as Brush ?? new SolidColorBrush( Color.FromRgb( 26, 27, 46 ) ),
          primaryText =
            Application.Current.TryFindResource( "PrimaryText" ) as
            Brush ?? Brushes.White,
          secondaryText =
            Application.Current.TryFindResource( "SecondaryText" ) as
            Brush ?? Brushes.Gray,
          accent =
            Application.Current.TryFindResource( "AccentColor" ) as
            Brush ?? new SolidColorBrush( Color.FromRgb( 75, 94, 252 ) ),
          borderBrush =
            Application.Current.TryFindResource( "BorderColor" ) as
            Brush ?? Brushes.Gray,
          itemBg =
            Application.Current.TryFindResource( "ItemBackground" ) as
            Brush ?? new SolidColorBrush( Color.FromRgb( 42, 43, 64 ) ),
          hoverBg =
            Application.Current.TryFindResource( "ItemHoverBackground"
            ) as Brush ?? new SolidColorBrush( Color.FromArgb( 24, 255, 255, 255 ) );
        Border root = new Border() { Background = background, CornerRadius = new CornerRadius( 16.0 ), BorderBrush = borderBrush, BorderThickness = new Thickness( 1.0 ), Padding = new Thickness( 24.0, 20.0, 24.0, 18.0 ), Effect = new DropShadowEffect() { BlurRadius = 24.0, ShadowDepth = 4.0, Opacity = 0.3, Color = Colors.Black } };
        StackPanel content = new StackPanel();
        Grid titleBar = new Grid() { Margin = new Thickness( 0.0, 0.0, 0.0, 12.0 ) };
        // With no system title bar, pressing the left mouse button on this row is the only way to
        // move the window.
        titleBar.MouseLeftButtonDown += ( _, _ ) =>
        {
            try
            {
                // DragMove throws if the left button is no longer down when it runs, and the empty
                // catch ignores that.
                DragMove();
            }
            catch
            {
            }
        };
        StackPanel titlePanel = new StackPanel() { Orientation = Orientation.Horizontal };
        TextBlock icon = new TextBlock();
        icon.Text = "\uE9CE";
        icon.FontFamily = new FontFamily( "Segoe MDL2 Assets" );
        icon.FontSize = 16.0;
        icon.Foreground = accent;
        icon.VerticalAlignment = VerticalAlignment.Center;
        icon.Margin = new Thickness( 0.0, 0.0, 8.0, 0.0 );
        titlePanel.Children.Add( icon );
        TextBlock title = new TextBlock();
        title.Text = "AX Agent — 질문";
        title.FontSize = 14.0;
        title.FontWeight = FontWeights.SemiBold;
        title.Foreground = primaryText;
        title.VerticalAlignment = VerticalAlignment.Center;
        titlePanel.Children.Add( title );
        titleBar.Children.Add( titlePanel );
        content.Children.Add( titleBar );
        Border separator = new Border() { Height = 1.0, Background = borderBrush, Opacity = 0.3, Margin = new Thickness( 0.0, 0.0, 0.0, 14.0 ) };
        content.Children.Add( separator );
        TextBlock questionText = new TextBlock();
        questionText.Text = question;
        questionText.FontSize = 13.5;
        questionText.Foreground = primaryText;
        questionText.TextWrapping = TextWrapping.Wrap;
        questionText.Margin = new Thickness( 0.0, 0.0, 0.0, 16.0 );
        questionText.LineHeight = 20.0;
        content.Children.Add( questionText );
        StackPanel optionPanel = new StackPanel();
        optionPanel.Margin = new Thickness( 0.0, 0.0, 0.0, 12.0 );
        _optionPanel = optionPanel;
        // Captured by every option's click handler and by the text box handler. It is the single
        // record of which option is highlighted, and null means none.
        Border? selectedBorder = null;
        foreach (string str in options)
        {
            string capturedOption = str;
            Border optionBorder = new Border() { Background = itemBg, CornerRadius = new CornerRadius( 10.0 ), Padding = new Thickness( 14.0, 10.0, 14.0, 10.0 ), Margin = new Thickness( 0.0, 0.0, 0.0, 6.0 ), Cursor = Cursors.Hand, BorderBrush = Brushes.Transparent, BorderThickness = new Thickness( 1.5 ) };
            StackPanel optionContent = new StackPanel() { Orientation = Orientation.Horizontal };
            // The outer ring holds an inner 10×10 dot. FindRadioCircle depends on this exact
            // nesting, with the ring as the first child of the option's StackPanel, to find the
            // dot again.
            Border radio = new Border() { Width = 18.0, Height = 18.0, CornerRadius = new CornerRadius( 9.0 ), BorderBrush = secondaryText, BorderThickness = new Thickness( 1.5 ), Margin = new Thickness( 0.0, 0.0, 10.0, 0.0 ), VerticalAlignment = VerticalAlignment.Center, Child = new Border() { Width = 10.0, Height = 10.0, CornerRadius = new CornerRadius( 5.0 ), Background = Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
            optionContent.Children.Add( radio );
            TextBlock optionText = new TextBlock();
            optionText.Text = capturedOption;
            optionText.FontSize = 13.0;
            optionText.Foreground = primaryText;
            optionText.VerticalAlignment = VerticalAlignment.Center;
            optionText.TextWrapping = TextWrapping.Wrap;
            optionContent.Children.Add( optionText );
            optionBorder.Child = optionContent;
            optionBorder.MouseEnter += ( sender, _ ) =>
            {
                Border hovered = (Border) sender;
                // The accent border marks the selected option. Checking the exact accent instance
                // stops hover and leave from overwriting the selected tint with the hover or
                // normal background.
                if (!object.ReferenceEquals( hovered.BorderBrush, accent ))
                    hovered.Background = hoverBg;
            };
            optionBorder.MouseLeave += ( sender, _ ) =>
            {
                Border left = (Border) sender;
                if (!object.ReferenceEquals( left.BorderBrush, accent ))
                    left.Background = itemBg;
            };
            optionBorder.MouseLeftButtonUp += ( sender, _ ) =>
            {
                // Clears the previously selected option's border, tint and dot, so only one option
                // shows as selected at a time.
                if (selectedBorder != null)
                {
                    selectedBorder.BorderBrush = Brushes.Transparent;
                    selectedBorder.Background = itemBg;
                    Border? previousCircle = FindRadioCircle( selectedBorder );
                    if (previousCircle != null)
                        previousCircle.Background = Brushes.Transparent;
                }
                Border clicked = (Border) sender;
                clicked.BorderBrush = accent;
                // Alpha 21 out of 255 is about 8% opacity, giving a faint wash of the accent's own
                // RGB behind the selected option.
                clicked.Background = new SolidColorBrush( Color.FromArgb( 21, ((SolidColorBrush) accent).Color.R, ((SolidColorBrush) accent).Color.G, ((SolidColorBrush) accent).Color.B ) );
                Border? circle = FindRadioCircle( clicked );
                if (circle != null)
                    circle.Background = accent;
                // The selection and response are set before the text box is cleared. The
                // TextChanged that clearing raises then sees a non-null selectedBorder and leaves
                // _selectedResponse as the option instead of resetting it to "".
                selectedBorder = clicked;
                this._selectedResponse = capturedOption;
                if (this._customInput == null)
                    return;
                this._customInput.Text = "";
            };
            this._optionPanel.Children.Add( optionBorder );
        }
        content.Children.Add( this._optionPanel );
        TextBlock customLabel = new TextBlock();
        customLabel.Text = "또는 직접 입력:";
        customLabel.FontSize = 11.5;
        customLabel.Foreground = secondaryText;
        customLabel.Margin = new Thickness( 2.0, 0.0, 0.0, 6.0 );
        content.Children.Add( customLabel );
        TextBox customInput = new TextBox();
        customInput.MinHeight = 40.0;
        customInput.MaxHeight = 100.0;
        customInput.AcceptsReturn = true;
        customInput.TextWrapping = TextWrapping.Wrap;
        customInput.FontSize = 13.0;
        customInput.Background = itemBg;
        customInput.Foreground = primaryText;
        customInput.CaretBrush = primaryText;
        customInput.BorderBrush = borderBrush;
        customInput.BorderThickness = new Thickness( 1.0 );
        customInput.Padding = new Thickness( 10.0, 8.0, 10.0, 8.0 );
        // The default value is placed in the box before the TextChanged handler is attached, so it
        // does not become _selectedResponse. It only takes effect through the fallback in the OK
        // and Enter handlers.
        customInput.Text = defaultValue;
        this._customInput = customInput;
        this._customInput.TextChanged += ( _, _ ) =>
        {
            // Emptying the box resets the response only when no option is highlighted. Otherwise
            // the highlighted option's text stays as the answer.
            if (string.IsNullOrEmpty( this._customInput.Text ))
            {
                if (selectedBorder == null)
                    this._selectedResponse = "";
                return;
            }
            // Typing any text deselects the highlighted option, so the typed text wins over an
            // earlier click.
            if (selectedBorder != null)
            {
                selectedBorder.BorderBrush = Brushes.Transparent;
                selectedBorder.Background = itemBg;
                Border? circle = FindRadioCircle( selectedBorder );
                if (circle != null)
                    circle.Background = Brushes.Transparent;
                selectedBorder = null;
            }
            this._selectedResponse = this._customInput.Text;
        };
        content.Children.Add( this._customInput );
        StackPanel buttonPanel = new StackPanel();
        buttonPanel.Orientation = Orientation.Horizontal;
        buttonPanel.HorizontalAlignment = HorizontalAlignment.Right;
        buttonPanel.Margin = new Thickness( 0.0, 16.0, 0.0, 0.0 );
        # region 확인 버튼
        Border okBtn = new Border();
        okBtn.Background = accent;
        okBtn.CornerRadius = new CornerRadius( 10.0 );
        okBtn.Padding = new Thickness( 20.0, 9.0, 20.0, 9.0 );
        okBtn.Cursor = Cursors.Hand;
        okBtn.Margin = new Thickness( 8.0, 0.0, 0.0, 0.0 );
        TextBlock okText = new TextBlock();
        okText.Text = "확인";
        okText.FontSize = 13.0;
        okText.FontWeight = FontWeights.SemiBold;
        okText.Foreground = Brushes.White;
        okBtn.Child = okText;
        okBtn.MouseEnter += ( s, _ ) => ((Border) s).Opacity = 0.85;
        okBtn.MouseLeave += ( s, _ ) => ((Border) s).Opacity = 1.0;
        okBtn.MouseLeftButtonUp += ( _, _ ) =>
        {
            // If no option was picked and nothing is typed, a non-blank defaultValue becomes the
            // answer. With defaultValue "yes" and nothing touched, Show returns "yes".
            if (string.IsNullOrWhiteSpace( this._selectedResponse ) && !string.IsNullOrWhiteSpace( defaultValue ))
                this._selectedResponse = defaultValue;
            this.DialogResult = true;
            this.Close();
        };
        buttonPanel.Children.Add( okBtn );
        # endregion
        # region 취소 버튼
        Border cancelBtn = new Border();
        cancelBtn.Background = Brushes.Transparent;
        cancelBtn.CornerRadius = new CornerRadius( 10.0 );
        cancelBtn.Padding = new Thickness( 16.0, 9.0, 16.0, 9.0 );
        cancelBtn.Cursor = Cursors.Hand;
        cancelBtn.BorderBrush = new SolidColorBrush( Color.FromArgb( 64, 220, 38, 38 ) );
        cancelBtn.BorderThickness = new Thickness( 1.0 );
        TextBlock cancelText = new TextBlock();
        cancelText.Text = "취소";
        cancelText.FontSize = 13.0;
        cancelText.Foreground = new SolidColorBrush( Color.FromRgb( 220, 38, 38 ) );
        cancelBtn.Child = cancelText;
        cancelBtn.MouseEnter += ( s, _ ) => ((Border) s).Opacity = 0.85;
        cancelBtn.MouseLeave += ( s, _ ) => ((Border) s).Opacity = 1.0;
        cancelBtn.MouseLeftButtonUp += ( _, _ ) =>
        {
            // Clearing the response here matches the Escape path. Show returns null in either case
            // because DialogResult is false.
            this._selectedResponse = "";
            this.DialogResult = false;
            this.Close();
        };
        # endregion
        // Inserting at index 0 places Cancel to the left of OK, even though OK was added to the
        // panel first.
        buttonPanel.Children.Insert( 0, cancelBtn );
        content.Children.Add( buttonPanel );
        root.Child = content;
        this.Content = root;
        // The root starts invisible and at 95% scale around its centre, so the Loaded animations
        // have a starting state to grow and fade from.
        root.RenderTransformOrigin = new Point( 0.5, 0.5 );
        root.RenderTransform = new ScaleTransform( 0.95, 0.95 );
        root.Opacity = 0.0;
        this.Loaded += ( _, _ ) =>
        {
            // The fade takes 150 ms while the scale eases out over 200 ms, so the dialog is fully
            // opaque just before it reaches full size.
            DoubleAnimation fadeIn = new DoubleAnimation( 0.0, 1.0, TimeSpan.FromMilliseconds( 150.0 ) );
            root.BeginAnimation( UIElement.OpacityProperty, fadeIn );
            DoubleAnimation scaleX = new DoubleAnimation( 0.95, 1.0, TimeSpan.FromMilliseconds( 200.0 ) )
            {
                EasingFunction = new QuadraticEase() { EasingMode = EasingMode.EaseOut }
            };
            DoubleAnimation scaleY = new DoubleAnimation( 0.95, 1.0, TimeSpan.FromMilliseconds( 200.0 ) )
            {
                EasingFunction = new QuadraticEase() { EasingMode = EasingMode.EaseOut }
            };
            ((ScaleTransform) root.RenderTransform).BeginAnimation( ScaleTransform.ScaleXProperty, scaleX );
            ((ScaleTransform) root.RenderTransform).BeginAnimation( ScaleTransform.ScaleYProperty, scaleY );
        };
        this.KeyDown += ( _, e ) =>
  {
      // Escape cancels the dialog the same way the Cancel button does.
      if (e.Key == Key.Escape)
      {
          this._selectedResponse = "";
          this.DialogResult = false;
          this.Close();
      }
      // Enter is ignored while the multi-line box has focus, because AcceptsReturn lets it insert
      // a newline there. Elsewhere, Enter confirms like OK and uses the same default fallback.
      if (e.Key != Key.Return || this._customInput.IsFocused)
          return;
      if (string.IsNullOrWhiteSpace( this._selectedResponse ) && !string.IsNullOrWhiteSpace( defaultValue ))
          this._selectedResponse = defaultValue;
      this.DialogResult = true;
      this.Close();
  };
    }
    /// <summary>
    /// Walks option Border → StackPanel → first child (the ring) → its child (the dot). It returns
    /// null if any step is missing or has a different type, and callers skip the recolor in that
    /// case.
    /// </summary>
    private static Border? FindRadioCircle( Border optionBorder )
  {
    if (optionBorder.Child is StackPanel child && child.Children.Count > 0 && child.Children[ 0 ] is Border radio && radio.Child is Border circle)
      return circle;
    return null;
  }

  public static string? Show( string question, System.Collections.Generic.List<string> options, string defaultValue = "" )
  {
    UserAskDialog userAskDialog = new UserAskDialog( question, options, defaultValue );
    // A null ShowDialog result (no DialogResult set) becomes false, the same as Cancel, so both
    // return null. A confirmed dialog can still return "" when no answer or default was available.
    return !userAskDialog.ShowDialog().GetValueOrDefault() ? null : userAskDialog.SelectedResponse;
  }
}
