/*
 * Builds a borderless, topmost modal window in code that shows a question, a radio-style list of
 * answer options and a free-text box, then reports one answer string. Option clicks and typing in
 * the box both write the shared _selectedResponse field and a captured selectedBorder reference.
 * Whichever the user touched last wins, and the other is visually cleared. Confirming, by the
 * button or by Enter outside the text box, closes with DialogResult true and uses the default when
 * nothing non-blank was chosen. Cancelling, by the button or Escape, clears the response and
 * closes with false, and the static Show maps that to null.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace TortaRio.Views;

/// <summary>
/// AI 에이전트가 사용자에게 질문할 때 사용하는 프리미엄 다크 테마 대화상자.
/// 프로젝트의 기본 다크 팔레트(#2A2B40) + #4B5EFC 블루 액센트를 사용합니다.
/// </summary>
internal sealed class UserAskDialog : Window
{
    /// <summary>
    /// Free-text answer box. Option clicks clear it, and any non-empty text in it overrides the
    /// selected option.
    /// </summary>
    private readonly TextBox _customInput;
    private readonly StackPanel _optionPanel;
    /// <summary>
    /// Single answer slot. Option clicks and non-empty typing write it, cancel resets it to empty,
    /// and Show reads it only after a true dialog result.
    /// </summary>
    private string _selectedResponse = "";
    public string SelectedResponse => _selectedResponse;

    /// <summary>
    /// Private, so the dialog is only built through Show. All controls and their handlers are
    /// created here in one pass, and options appear in list order.
    /// </summary>
    private UserAskDialog(string question, List<string> options, string defaultValue)
    {
        Width = 460;
        MinWidth = 380;
        MaxWidth = 560;
        // Width stays near 460 while height follows the content, so a long question or many
        // options make the window taller.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        // With no system chrome and a transparent background, only the rounded root Border and its
        // shadow show. WPF requires WindowStyle None when AllowsTransparency is true.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;

        // ── 테마 리소스 (기본 다크 팔레트) ──
        var bgBrush      = Application.Current.TryFindResource("LauncherBackground") as Brush ?? new SolidColorBrush(Color.FromRgb(0x1A, 0x1B, 0x2E));
        // Each brush comes from application resources when present. A missing key gives null from
        // TryFindResource, and a non-Brush value fails the as cast, so the fixed fallback colour
        // is used instead.
        var fgBrush      = Application.Current.TryFindResource("PrimaryText")        as Brush ?? Brushes.White;
        var subFgBrush   = Application.Current.TryFindResource("SecondaryText")      as Brush ?? Brushes.Gray;
        var accentBrush  = Application.Current.TryFindResource("AccentColor")        as Brush ?? new SolidColorBrush(Color.FromRgb(0x4B, 0x5E, 0xFC));
        var borderBrush  = Application.Current.TryFindResource("BorderColor")        as Brush ?? Brushes.Gray;
        var itemBg       = Application.Current.TryFindResource("ItemBackground")     as Brush ?? new SolidColorBrush(Color.FromRgb(0x2A, 0x2B, 0x40));
        var hoverBg      = Application.Current.TryFindResource("ItemHoverBackground") as Brush ?? new SolidColorBrush(Color.FromArgb(0x18, 0xFF, 0xFF, 0xFF));

        // ── 루트 컨테이너 ──
        var root = new Border
        {
            Background = bgBrush,
            CornerRadius = new CornerRadius(16),
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(24, 20, 24, 18),
            Effect = new DropShadowEffect
            {
                BlurRadius = 24,
                ShadowDepth = 4,
                Opacity = 0.30,
                Color = Colors.Black,
            },
        };

        var main = new StackPanel();

        // ── 헤더: 아이콘 + 제목 ──
        var headerGrid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        // The header acts as the drag handle because the window has no title bar. Any exception
        // from DragMove, which WPF throws when the left button is not down, is swallowed so it
        // cannot end the dialog.
        headerGrid.MouseLeftButtonDown += (_, __) => { try { DragMove(); } catch (Exception) { } };

        var headerStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
        };

        // 아이콘
        headerStack.Children.Add(new TextBlock
        {
            Text = "\uE9CE",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 16,
            Foreground = accentBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        });

        headerStack.Children.Add(new TextBlock
        {
            Text = "AX Agent — 질문",
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = fgBrush,
            VerticalAlignment = VerticalAlignment.Center,
        });

        headerGrid.Children.Add(headerStack);
        main.Children.Add(headerGrid);

        // ── Divider ──
        main.Children.Add(new Border
        {
            Height = 1,
            Background = borderBrush,
            Opacity = 0.3,
            Margin = new Thickness(0, 0, 0, 14),
        });

        // ── 질문 텍스트 ──
        main.Children.Add(new TextBlock
        {
            Text = question,
            FontSize = 13.5,
            Foreground = fgBrush,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16),
            LineHeight = 20,
        });

        // ── 옵션 목록 ──
        _optionPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        // Currently highlighted option, shared through closure capture by every option's click
        // handler and by the text box handler. Null means no option is highlighted.
        Border? selectedBorder = null;

        foreach (var opt in options)
        {
            var capturedOption = opt;

            // Each option is a Border holding a StackPanel whose first child is the radio ring.
            // FindRadioCircle relies on this exact nesting to reach the inner dot.
            var optBorder = new Border
            {
                Background = itemBg,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 6),
                Cursor = Cursors.Hand,
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(1.5),
            };

            var optStack = new StackPanel { Orientation = Orientation.Horizontal };

            // 라디오 원 (외부 원 + 내부 원)
            var outerCircle = new Border
            {
                Width = 18, Height = 18,
                CornerRadius = new CornerRadius(9),
                BorderBrush = subFgBrush,
                BorderThickness = new Thickness(1.5),
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new Border
                {
                    Width = 10, Height = 10,
                    CornerRadius = new CornerRadius(5),
                    Background = Brushes.Transparent,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            optStack.Children.Add(outerCircle);

            optStack.Children.Add(new TextBlock
            {
                Text = capturedOption,
                FontSize = 13,
                Foreground = fgBrush,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
            });

            optBorder.Child = optStack;

            optBorder.MouseEnter += (s, _) =>
            {
                var b = (Border)s!;
                // A reference comparison with the accent brush identifies the selected option, so
                // hovering never replaces its accent tint.
                if (b.BorderBrush != accentBrush)
                    b.Background = hoverBg;
            };
            optBorder.MouseLeave += (s, _) =>
            {
                var b = (Border)s!;
                if (b.BorderBrush != accentBrush)
                    b.Background = itemBg;
            };
            // Selection is committed on button release. The previous option loses its accent
            // border, tint and dot before the clicked one gains them, so at most one option is
            // highlighted.
            optBorder.MouseLeftButtonUp += (s, _) =>
            {
                // 이전 선택 해제
                if (selectedBorder != null)
                {
                    selectedBorder.BorderBrush = Brushes.Transparent;
                    selectedBorder.Background = itemBg;

                    var prevCircle = FindRadioCircle(selectedBorder);
                    if (prevCircle != null)
                        prevCircle.Background = Brushes.Transparent;
                }

                // 새 선택 적용
                var b = (Border)s!;
                b.BorderBrush = accentBrush;
                // The tint is the accent colour at alpha 21 of 255, roughly 8 percent opacity,
                // laid over the dialog background.
                b.Background = new SolidColorBrush(
                    Color.FromArgb(21, ((SolidColorBrush)accentBrush).Color.R,
                                      ((SolidColorBrush)accentBrush).Color.G,
                                      ((SolidColorBrush)accentBrush).Color.B));

                var newCircle = FindRadioCircle(b);
                if (newCircle != null)
                    newCircle.Background = accentBrush;

                selectedBorder = b;
                _selectedResponse = capturedOption;
                // The response is set before the box is cleared. Clearing raises TextChanged, but
                // that handler keeps the response for empty text while an option is highlighted,
                // so this option stays selected and the response is kept.
                if (_customInput != null) _customInput.Text = "";
            };
            _optionPanel.Children.Add(optBorder);
        }
        main.Children.Add(_optionPanel);

        // ── 사용자 직접 입력 영역 ──
        main.Children.Add(new TextBlock
        {
            Text = "또는 직접 입력:",
            FontSize = 11.5,
            Foreground = subFgBrush,
            Margin = new Thickness(2, 0, 0, 6),
        });

        // The default value is assigned before the TextChanged handler is attached. It therefore
        // shows in the box without writing _selectedResponse, and the confirm paths supply it
        // separately.
        _customInput = new TextBox
        {
            MinHeight = 40,
            MaxHeight = 100,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            Background = itemBg,
            Foreground = fgBrush,
            CaretBrush = fgBrush,
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 8, 10, 8),
            Text = defaultValue,
        };
        // Any non-empty text deselects the highlighted option and becomes the response. An empty
        // box clears the response only when no option is highlighted.
        _customInput.TextChanged += (_, __) =>
        {
            if (!string.IsNullOrEmpty(_customInput.Text))
            {
                if (selectedBorder != null)
                {
                    selectedBorder.BorderBrush = Brushes.Transparent;
                    selectedBorder.Background = itemBg;
                    var prevCircle = FindRadioCircle(selectedBorder);
                    if (prevCircle != null) prevCircle.Background = Brushes.Transparent;
                    selectedBorder = null;
                }
                _selectedResponse = _customInput.Text;
            }
            else if (selectedBorder == null)
            {
                _selectedResponse = "";
            }
        };
        main.Children.Add(_customInput);

        // ── 버튼 ──
        var buttonPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        };

        // 취소 버튼
        var cancelButton = new Border
        {
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16, 9, 16, 9),
            Cursor = Cursors.Hand,
            BorderBrush = new SolidColorBrush(Color.FromArgb(64, 220, 38, 38)),
            BorderThickness = new Thickness(1),
        };
        cancelButton.Child = new TextBlock
        {
            Text = "취소",
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38)),
        };
        cancelButton.MouseEnter += (s, _) => ((Border)s!).Opacity = 0.85;
        cancelButton.MouseLeave += (s, _) => ((Border)s!).Opacity = 1.0;
        cancelButton.MouseLeftButtonUp += (_, __) =>
        {
            // Cancel discards any choice. With DialogResult false, Show returns null either way.
            _selectedResponse = "";
            DialogResult = false;
            Close();
        };
        // Inserted at index 0 so cancel sits left of confirm in the right-aligned row, and
        // confirm's left margin spaces the two.
        buttonPanel.Children.Insert(0, cancelButton);

        // 확인 버튼
        var confirmButton = new Border
        {
            Background = accentBrush,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(20, 9, 20, 9),
            Cursor = Cursors.Hand,
            Margin = new Thickness(8, 0, 0, 0),
        };
        confirmButton.Child = new TextBlock
        {
            Text = "확인",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
        };
        confirmButton.MouseEnter += (s, _) => ((Border)s!).Opacity = 0.85;
        confirmButton.MouseLeave += (s, _) => ((Border)s!).Opacity = 1.0;
        confirmButton.MouseLeftButtonUp += (_, __) =>
        {
            // A blank or whitespace-only response falls back to a non-blank default. For example,
            // with nothing chosen and a default of "Yes", the result is "Yes". If the default is
            // also blank, the empty or whitespace text is returned as it is, not null.
            if (string.IsNullOrWhiteSpace(_selectedResponse) && !string.IsNullOrWhiteSpace(defaultValue))
                _selectedResponse = defaultValue;
            DialogResult = true;
            Close();
        };
        buttonPanel.Children.Add(confirmButton);

        main.Children.Add(buttonPanel);

        root.Child = main;
        Content = root;

        // ── 입장 애니메이션 ──
        root.RenderTransformOrigin = new Point(0.5, 0.5);
        // The root starts fully transparent at 95 percent scale, scaled about its centre because
        // of the 0.5, 0.5 origin. The Loaded handler then animates it to full size and opacity.
        root.RenderTransform = new ScaleTransform(0.95, 0.95);
        root.Opacity = 0;

        Loaded += (_, __) =>
        {
            // The fade runs 150 ms. The scale runs 200 ms with ease-out, with X and Y animated
            // separately on the same ScaleTransform using identical settings.
            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150));
            root.BeginAnimation(OpacityProperty, fadeIn);

            var scaleUpX = new DoubleAnimation(0.95, 1.0, TimeSpan.FromMilliseconds(200))
            { EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } };
            (root.RenderTransform as ScaleTransform)!.BeginAnimation(ScaleTransform.ScaleXProperty, scaleUpX);

            var scaleUpY = new DoubleAnimation(0.95, 1.0, TimeSpan.FromMilliseconds(200))
            { EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } };
            (root.RenderTransform as ScaleTransform)!.BeginAnimation(ScaleTransform.ScaleYProperty, scaleUpY);
        };

        // ── 키보드 취소 (Escape) ──
        KeyDown += (_, e) =>
        {
            // Escape mirrors the cancel button. Enter, checked next, mirrors the confirm button
            // only when the text box lacks focus, because AcceptsReturn makes Enter insert a new
            // line there.
            if (e.Key == Key.Escape)
            {
                _selectedResponse = "";
                DialogResult = false;
                Close();
            }
            // Enter 키로 확인 (직접 입력란에 포커스가 없을 때)
            if (e.Key == Key.Enter && !_customInput.IsFocused)
            {
                if (string.IsNullOrWhiteSpace(_selectedResponse) && !string.IsNullOrWhiteSpace(defaultValue))
                    _selectedResponse = defaultValue;
                DialogResult = true;
                Close();
            }
        };
    }

    /// <summary>옵션 Border에서 라디오 내부 원(Border)을 찾습니다.</summary>
    private static Border? FindRadioCircle(Border optionBorder)
    {
        // Walks from the option Border to its StackPanel, then to the first-child ring Border and
        // its child dot Border. Any other shape returns null, and callers then skip the dot
        // update.
        if (optionBorder.Child is StackPanel sp && sp.Children.Count > 0 &&
            sp.Children[0] is Border circle && circle.Child is Border innerCircle)
        {
            return innerCircle;
        }
        return null;
    }

    /// <summary>
    /// 대화상자를 표시하고 사용자 응답을 반환합니다. 취소하면 null을 반환합니다.
    /// </summary>
    public static string? Show(string question, List<string> options, string defaultValue = "")
    {
        var dlg = new UserAskDialog(question, options, defaultValue);
        // ShowDialog blocks until the window closes and returns bool?. Only true, set by a confirm
        // path, yields the response. Cancel, Escape or any other close gives null.
        return dlg.ShowDialog() == true ? dlg.SelectedResponse : null;
    }
}
