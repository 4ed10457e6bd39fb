/*
 * Shows a borderless, rounded, always-on-top WPF dialog that takes its colours from application
 * theme resources and returns a MessageBoxResult, as the standard message box does. Show builds
 * the dialog and, when the active window's content is a Grid or a Border wrapping a Grid, adds a
 * small banner to that grid. It then blocks in ShowDialog and afterwards fades the banner out and
 * removes it. The result comes from _result, which the buttons, the close button and the
 * Enter/Escape handler each set just before closing. ShowStandalone runs the same dialog with no
 * banner and no fade-in.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace TortaRio.Views;

/// <summary>
/// The constructor is private, so the static Show overloads and ShowStandalone are the only way to
/// create and display the dialog.
/// </summary>
internal sealed class CustomMessageBox : Window
{
    /// <summary>
    /// Stays None when the window closes by any path other than the buttons, the close button or
    /// the Enter/Escape handler.
    /// </summary>
    private MessageBoxResult _result = MessageBoxResult.None;

    /// <summary>
    /// Builds the whole visual tree in code. Nested layers are the transparent window, then a
    /// rounded Border, then a vertical StackPanel holding the title bar, the message and the button
    /// row.
    /// </summary>
    private CustomMessageBox(string message, string title, MessageBoxButton buttons, MessageBoxImage icon)
    {
        Title = title;
        Width = 400;
        MinWidth = 320;
        MaxWidth = 520;
        // Width starts at 400 and is clamped to 320–520, while height grows to fit a long wrapped
        // message.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        // WPF only allows a transparent window when WindowStyle is None, so these two settings
        // must stay together.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        // 투명 배경(창 자체) + 내부 Border가 둥근 모서리 + DropShadow 담당
        Background = Brushes.Transparent;
        Topmost = true;

        // ── 색상 (테마 리소스에서 가져오기) ──
        var bg = Application.Current.TryFindResource("LauncherBackground") as Brush
                 ?? new SolidColorBrush(Color.FromRgb(26, 27, 46));
        // Each lookup falls back to a fixed brush when the key is missing or the resource is not a
        // Brush, so the dialog still renders without the theme.
        var fg = Application.Current.TryFindResource("PrimaryText") as Brush ?? Brushes.White;
        var fgSub = Application.Current.TryFindResource("SecondaryText") as Brush ?? Brushes.Gray;
        var accent = Application.Current.TryFindResource("AccentColor") as Brush
                     ?? new SolidColorBrush(Color.FromRgb(75, 94, 252));
        var border = Application.Current.TryFindResource("BorderColor") as Brush ?? Brushes.Gray;
        var itemBg = Application.Current.TryFindResource("ItemBackground") as Brush
                     ?? new SolidColorBrush(Color.FromRgb(42, 43, 64));

        // ── 메인 Border (둥근 모서리 + 그림자) ──
        var mainBorder = new Border
        {
            Background = bg,
            CornerRadius = new CornerRadius(16),
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(28, 24, 28, 20),
            Effect = new DropShadowEffect
            {
                BlurRadius = 24,
                ShadowDepth = 4,
                Opacity = 0.3,
                Color = Colors.Black
            }
        };

        var panel = new StackPanel();

        // ── 타이틀 바 (드래그 영역 + 닫기 버튼) ──
        var titleBar = new Grid { Margin = new Thickness(0, 0, 0, 16) };
        // DragMove throws if the left button is no longer down when it runs, and that exception is
        // swallowed here.
        titleBar.MouseLeftButtonDown += (_, _) => { try { DragMove(); } catch { } };

        // 제목 (아이콘 + 텍스트)
        var titleStack = new StackPanel { Orientation = Orientation.Horizontal };
        // An empty glyph, returned for None and any unmapped image, means no icon is added and the
        // title sits alone.
        var (icon_text, iconColor) = GetIconInfo(icon);
        if (!string.IsNullOrEmpty(icon_text))
        {
            titleStack.Children.Add(new TextBlock
            {
                Text = icon_text,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 18,
                Foreground = iconColor,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            });
        }
        titleStack.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = fg,
            VerticalAlignment = VerticalAlignment.Center
        });
        titleBar.Children.Add(titleStack);

        // X 닫기 버튼 (우측 상단)
        var closeBtn = new Button
        {
            Content = "\uE8BB", // ChromeClose
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 10,
            Foreground = fgSub,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6),
            Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Reports Cancel for every button set, including OK and YesNo, which have no Cancel button
        // of their own.
        closeBtn.Click += (_, _) => { _result = MessageBoxResult.Cancel; Close(); };
        titleBar.Children.Add(closeBtn);

        panel.Children.Add(titleBar);

        // ── 메시지 ──
        panel.Children.Add(new TextBlock
        {
            Text = message,
            FontSize = 13,
            Foreground = fg,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 20,
            Margin = new Thickness(0, 0, 0, 24)
        });

        // ── 버튼 영역 ──
        var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };

        // The secondary buttons are added first and the accent button last, so in the
        // right-aligned row the primary choice ends up rightmost. An enum value not listed here
        // produces no buttons, leaving only the close button and the keys.
        switch (buttons)
        {
            case MessageBoxButton.OK:
                btnPanel.Children.Add(CreateButton("확인", accent, isPrimary: true, MessageBoxResult.OK));
                break;
            case MessageBoxButton.OKCancel:
                btnPanel.Children.Add(CreateButton("취소", itemBg, isPrimary: false, MessageBoxResult.Cancel));
                btnPanel.Children.Add(CreateButton("확인", accent, isPrimary: true, MessageBoxResult.OK));
                break;
            case MessageBoxButton.YesNo:
                btnPanel.Children.Add(CreateButton("아니오", itemBg, isPrimary: false, MessageBoxResult.No));
                btnPanel.Children.Add(CreateButton("예", accent, isPrimary: true, MessageBoxResult.Yes));
                break;
            case MessageBoxButton.YesNoCancel:
                btnPanel.Children.Add(CreateButton("취소", itemBg, isPrimary: false, MessageBoxResult.Cancel));
                btnPanel.Children.Add(CreateButton("아니오", itemBg, isPrimary: false, MessageBoxResult.No));
                btnPanel.Children.Add(CreateButton("예", accent, isPrimary: true, MessageBoxResult.Yes));
                break;
        }

        panel.Children.Add(btnPanel);

        mainBorder.Child = panel;
        Content = mainBorder;

        // Enter/Escape 키 지원
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                // Enter picks the primary choice: Yes for YesNo and YesNoCancel, OK for every
                // other set.
                _result = buttons is MessageBoxButton.YesNo or MessageBoxButton.YesNoCancel ? MessageBoxResult.Yes : MessageBoxResult.OK;
                Close();
            }
            else if (e.Key == Key.Escape)
            {
                // Escape gives No for YesNo and Cancel for everything else, including a plain OK
                // box.
                _result = buttons switch
                {
                    MessageBoxButton.YesNoCancel => MessageBoxResult.Cancel,
                    MessageBoxButton.YesNo => MessageBoxResult.No,
                    _ => MessageBoxResult.Cancel
                };
                Close();
            }
        };
    }

    /// <summary>
    /// Makes one dialog button that records its own result, with a template that replaces the
    /// default chrome with a rounded Border.
    /// </summary>
    private Button CreateButton(string text, Brush bg, bool isPrimary, MessageBoxResult result)
    {
        var btn = new Button
        {
            Content = text,
            FontSize = 12.5,
            FontWeight = isPrimary ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = isPrimary ? Brushes.White : (Application.Current.TryFindResource("PrimaryText") as Brush ?? Brushes.White),
            Background = bg,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(20, 8, 20, 8),
            Margin = new Thickness(6, 0, 0, 0),
            Cursor = Cursors.Hand,
            MinWidth = 80
        };

        // 둥근 버튼 스타일
        var style = new ControlTemplate(typeof(Button));
        // The template sets the border's background and padding as fixed values rather than
        // binding them. Later changes to the button's Background or Padding therefore do not show
        // up in the visual.
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, bg);
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        border.SetValue(Border.PaddingProperty, new Thickness(20, 8, 20, 8));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        style.VisualTree = border;
        btn.Template = style;

        // Storing the result before Close matters, because Close ends ShowDialog and the caller
        // reads _result immediately afterwards.
        btn.Click += (_, _) => { _result = result; Close(); };
        return btn;
    }

    /// <summary>
    /// Maps an image kind to a glyph and its colour. Returns an empty glyph with a transparent
    /// brush for None and any other unlisted value, which callers test with IsNullOrEmpty.
    /// </summary>
    private static (string Icon, Brush Color) GetIconInfo(MessageBoxImage image) => image switch
    {
        MessageBoxImage.Error => ("\uEA39", new SolidColorBrush(Color.FromRgb(229, 62, 62))),      // StatusErrorFull
        MessageBoxImage.Warning => ("\uE7BA", new SolidColorBrush(Color.FromRgb(221, 107, 32))),   // Warning
        MessageBoxImage.Information => ("\uE946", new SolidColorBrush(Color.FromRgb(75, 94, 252))), // Info
        MessageBoxImage.Question => ("\uE9CE", new SolidColorBrush(Color.FromRgb(75, 94, 252))),
        _ => ("", Brushes.Transparent)
    };

    // ── 정적 편의 메서드 ──
    public static MessageBoxResult Show(string message)
        => Show(message, "TortaRio", MessageBoxButton.OK, MessageBoxImage.None);

    /// <summary>
    /// These overloads forward with OK buttons and no icon where arguments are omitted. The
    /// one-argument form uses the fixed title "TortaRio".
    /// </summary>
    public static MessageBoxResult Show(string message, string title)
        => Show(message, title, MessageBoxButton.OK, MessageBoxImage.None);

    public static MessageBoxResult Show(string message, string title, MessageBoxButton buttons)
        => Show(message, title, buttons, MessageBoxImage.None);

    /// <summary>
    /// Main entry point: it creates the dialog, optionally adds the banner, shows the dialog
    /// modally, then cleans up the banner and returns the recorded result.
    /// </summary>
    public static MessageBoxResult Show(string message, string title, MessageBoxButton buttons, MessageBoxImage icon)
    {
        // 페이드-인 애니메이션
        var dlg = new CustomMessageBox(message, title, buttons, icon) { Opacity = 0 };
        // The dialog starts at Opacity 0 and only animates to 1 once loaded, so it never flashes
        // at full opacity before the 150 ms fade.
        dlg.Loaded += (_, _) =>
        {
            var fadeIn = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150));
            dlg.BeginAnimation(OpacityProperty, fadeIn);
        };

        // ── 토스트형 알림 배너 ──
        var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w is not CustomMessageBox)
                    ?? Application.Current.MainWindow;
        Border? toast = null;
        Grid? rootGrid = null;
        // The banner needs a Grid to overlay. Content shaped as a Border wrapping a Grid, or a
        // bare Grid, qualifies, and any other content shape skips the banner.
        if (owner?.Content is Border outerBorder && outerBorder.Child is Grid mainGrid)
        {
            rootGrid = mainGrid;
            toast = CreateToastBanner(title, icon);
            rootGrid.Children.Add(toast);
        }
        else if (owner?.Content is Grid directGrid)
        {
            rootGrid = directGrid;
            toast = CreateToastBanner(title, icon);
            rootGrid.Children.Add(toast);
        }

        // Blocks until the dialog closes. No Owner is assigned, so CenterScreen positions it on
        // the screen rather than over the window.
        dlg.ShowDialog();

        // 모달 닫힌 후 토스트가 아직 표시 중이면 페이드-아웃 후 제거
        if (toast != null && rootGrid != null)
        {
            // The banner stays visible for the whole time the dialog is open and only starts its
            // 400 ms ease-in fade here.
            var fadeOut = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(400))
            {
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn }
            };
            // Removal waits for the fade to finish so the banner does not vanish abruptly from the
            // grid.
            fadeOut.Completed += (_, _) => rootGrid.Children.Remove(toast);
            toast.BeginAnimation(OpacityProperty, fadeOut);
        }

        return dlg._result;
    }

    /// <summary>주 윈도우 하단 중앙에 표시되는 토스트형 알림 배너</summary>
    private static Border CreateToastBanner(string title, MessageBoxImage icon)
    {
        var (iconText, iconColor) = GetIconInfo(icon);
        // With no icon supplied, the banner still shows the information glyph and colour instead
        // of an empty gap.
        if (string.IsNullOrEmpty(iconText))
        {
            iconText = "\uE946"; // Info
            iconColor = new SolidColorBrush(Color.FromRgb(75, 94, 252));
        }

        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        stack.Children.Add(new TextBlock
        {
            Text = iconText,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 12,
            Foreground = iconColor,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        });
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 11.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center
        });

        // Alpha 232 of 255 makes the background about 91% opaque. Initial Opacity 0 keeps the
        // banner hidden until its Loaded animation runs.
        var toast = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(232, 42, 43, 64)),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16, 8, 16, 8),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 12),
            Effect = new DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Opacity = 0.3, Color = Colors.Black },
            Opacity = 0,
            Child = stack
        };

        // Grid.ColumnSpan/RowSpan으로 루트 그리드 전체에 걸치도록
        Grid.SetColumnSpan(toast, 10);
        // A span of 10 reaches past the last row and column of smaller grids; WPF clamps a span to
        // the grid's real size, so a two-row grid is covered fully. The banner is added last to
        // the grid, so it draws on top of the existing children.
        Grid.SetRowSpan(toast, 10);

        // 하단에서 올라오며 나타나는 애니메이션
        var translate = new System.Windows.Media.TranslateTransform(0, 20);
        // The banner starts 20 pixels below its resting spot, and the Loaded animation slides it
        // back to 0.
        toast.RenderTransform = translate;

        toast.Loaded += (_, _) =>
        {
            var fadeIn = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250))
            {
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
            };
            // BackEase with amplitude 0.3 makes the slide overshoot slightly past its final
            // position before settling. It lasts 300 ms, against 250 ms for the fade.
            var slideUp = new System.Windows.Media.Animation.DoubleAnimation(20, 0, TimeSpan.FromMilliseconds(300))
            {
                EasingFunction = new System.Windows.Media.Animation.BackEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut, Amplitude = 0.3 }
            };
            toast.BeginAnimation(OpacityProperty, fadeIn);
            translate.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, slideUp);
        };

        return toast;
    }

    /// <summary>토스트 배너 없이 ShowDialog하는 편의 메서드 (독립 실행)</summary>
    public static MessageBoxResult ShowStandalone(string message, string title,
        MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
    {
        // The dialog keeps the default full opacity because no fade-in is attached, and no banner
        // is added to any window.
        var dlg = new CustomMessageBox(message, title, buttons, icon);
        dlg.ShowDialog();
        return dlg._result;
    }
}
