/*
 * Builds a borderless, rounded WPF dialog entirely in code for entering a custom mood's key, name,
 * icon, description and CSS. The constructor looks up theme brushes, lays out the fields and wires
 * the buttons and keys. Validate runs from the add/save button and sets DialogResult to true only
 * when every check passes. Callers then read the trimmed, and for the key lowercased, values back
 * through the Mood* properties. A non-empty existing key switches the dialog into edit mode, which
 * locks the key field and skips the built-in key check.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace TortaRio.Views;

/// <summary>
/// 커스텀 무드를 추가/편집하는 심플한 다이얼로그.
/// 키, 이름, 아이콘(이모지), 설명, CSS를 입력.
/// </summary>
internal sealed class CustomMoodDialog : Window
{
    private readonly TextBox _keyBox;
    private readonly TextBox _labelBox;
    private readonly TextBox _iconBox;
    private readonly TextBox _descBox;
    private readonly TextBox _cssBox;
    /// <summary>
    /// Fixed once in the constructor from whether a key was passed in; it drives the title, header
    /// text, button caption, key lock, initial focus and the built-in key check.
    /// </summary>
    private readonly bool _isEdit;

    /// <summary>저장 시 설정되는 무드 키.</summary>
    public string MoodKey => _keyBox.Text.Trim().ToLowerInvariant();

    /// <summary>무드 표시 이름.</summary>
    public string MoodLabel => _labelBox.Text.Trim();

    /// <summary>아이콘 (이모지).</summary>
    public string MoodIcon => _iconBox.Text.Trim();

    /// <summary>설명.</summary>
    public string MoodDescription => _descBox.Text.Trim();

    /// <summary>CSS 스타일.</summary>
    public string MoodCss => _cssBox.Text;

    public CustomMoodDialog(string existingKey = "", string existingLabel = "",
        string existingIcon = "🎯", string existingDesc = "", string existingCss = "")
    {
        // Passing an empty key, or null, means "add"; any other key means "edit" that mood.
        _isEdit = !string.IsNullOrEmpty(existingKey);
        Title = _isEdit ? "무드 편집" : "무드 추가";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        // With no system chrome, the transparent window lets only the rounded card below show. The
        // window is sized to content vertically, so the height follows the fields while the width
        // stays at 560.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;

        // TryFindResource yields null for a missing key and the "as Brush" cast yields null for a
        // non-brush resource, so either case falls back to the hard-coded brush.
        var bg = Application.Current.TryFindResource("LauncherBackground") as Brush
            ?? new SolidColorBrush(Color.FromRgb(26, 27, 46));
        var fg = Application.Current.TryFindResource("PrimaryText") as Brush
            ?? Brushes.White;
        var fgSub = Application.Current.TryFindResource("SecondaryText") as Brush
            ?? Brushes.Gray;
        var accent = Application.Current.TryFindResource("AccentColor") as Brush
            ?? Brushes.Blue;
        var inputBg = Application.Current.TryFindResource("ItemBackground") as Brush
            ?? new SolidColorBrush(Color.FromRgb(42, 43, 64));
        var borderBrush = Application.Current.TryFindResource("BorderColor") as Brush
            ?? Brushes.Gray;

        var card = new Border
        {
            Background = bg,
            CornerRadius = new CornerRadius(16),
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(28, 24, 28, 24),
            Effect = new DropShadowEffect
            {
                BlurRadius = 24, ShadowDepth = 4, Opacity = 0.3, Color = Colors.Black
            }
        };

        var panel = new StackPanel();

        // 헤더
        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 20) };
        header.Children.Add(new TextBlock
        {
            Text = "\uE771", FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 18, Foreground = accent,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        });
        header.Children.Add(new TextBlock
        {
            Text = _isEdit ? "디자인 무드 편집" : "새 커스텀 디자인 무드",
            FontSize = 17, FontWeight = FontWeights.Bold,
            Foreground = fg, VerticalAlignment = VerticalAlignment.Center
        });
        panel.Children.Add(header);

        // 키 + 이름 행
        var row1 = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };

        var keyPanel = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        AddLabel(keyPanel, "키 (영문)", fg);
        _keyBox = CreateTextBox(existingKey, fg, inputBg, accent, borderBrush);
        // The three fields share one horizontal row: 140 + 12 + 180 + 12 + 60 = 404 units, which
        // fits inside the card's inner width of 560 − 56 padding − 2 border = 502.
        _keyBox.Width = 140;
        // The key identifies the mood being edited, so it cannot be changed in edit mode.
        _keyBox.IsEnabled = !_isEdit;
        keyPanel.Children.Add(new Border { CornerRadius = new CornerRadius(8), ClipToBounds = true, Child = _keyBox });
        row1.Children.Add(keyPanel);

        var labelPanel = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        AddLabel(labelPanel, "이름", fg);
        _labelBox = CreateTextBox(existingLabel, fg, inputBg, accent, borderBrush);
        _labelBox.Width = 180;
        labelPanel.Children.Add(new Border { CornerRadius = new CornerRadius(8), ClipToBounds = true, Child = _labelBox });
        row1.Children.Add(labelPanel);

        var iconPanel = new StackPanel();
        AddLabel(iconPanel, "아이콘", fg);
        _iconBox = CreateTextBox(existingIcon, fg, inputBg, accent, borderBrush);
        _iconBox.Width = 60;
        _iconBox.TextAlignment = TextAlignment.Center;
        iconPanel.Children.Add(new Border { CornerRadius = new CornerRadius(8), ClipToBounds = true, Child = _iconBox });
        row1.Children.Add(iconPanel);

        panel.Children.Add(row1);

        // 설명
        AddLabel(panel, "설명", fg);
        _descBox = CreateTextBox(existingDesc, fg, inputBg, accent, borderBrush);
        panel.Children.Add(new Border { CornerRadius = new CornerRadius(8), ClipToBounds = true, Child = _descBox, Margin = new Thickness(0, 0, 0, 8) });

        // CSS
        AddSeparator(panel, borderBrush);
        AddLabel(panel, "CSS 스타일", fg);
        AddHint(panel, "문서에 적용될 CSS입니다. body, h1~h6, table, .callout 등의 스타일을 정의하세요.", fgSub);
        // Passing height 200 gives the CSS box a height range of 200 to 300, with a scroll bar
        // beyond that.
        _cssBox = CreateTextBox(existingCss, fg, inputBg, accent, borderBrush, multiline: true, height: 200);
        _cssBox.FontFamily = new FontFamily("Consolas, Courier New, monospace");
        _cssBox.FontSize = 12;
        panel.Children.Add(new Border { CornerRadius = new CornerRadius(8), ClipToBounds = true, Child = _cssBox });

        // CSS 예시 링크
        var exampleLink = new TextBlock
        {
            Text = "CSS 예시 보기",
            FontSize = 11, Foreground = accent,
            Cursor = Cursors.Hand,
            Margin = new Thickness(0, 6, 0, 0),
            TextDecorations = TextDecorations.Underline
        };
        exampleLink.MouseLeftButtonDown += (_, _) =>
        {
            // The example is inserted only into an empty or whitespace-only box, so clicking the
            // link never overwrites CSS the user has typed.
            if (string.IsNullOrWhiteSpace(_cssBox.Text))
                _cssBox.Text = CssExample;
        };
        panel.Children.Add(exampleLink);

        // 버튼
        var btnRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 20, 0, 0)
        };

        var cancelBtn = new Button
        {
            Content = "취소", Width = 80, Padding = new Thickness(0, 8, 0, 8),
            Margin = new Thickness(0, 0, 10, 0),
            Background = Brushes.Transparent, Foreground = fgSub,
            BorderBrush = borderBrush, BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand, FontSize = 13
        };
        // Setting DialogResult works only when the window was opened with ShowDialog; the caller
        // sees false.
        cancelBtn.Click += (_, _) => { DialogResult = false; Close(); };
        btnRow.Children.Add(cancelBtn);

        var addBtn = new Button
        {
            Content = _isEdit ? "저장" : "추가", Width = 80, Padding = new Thickness(0, 8, 0, 8),
            Background = accent, Foreground = Brushes.White, BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand, FontSize = 13, FontWeight = FontWeights.SemiBold
        };
        // The button does not close the dialog itself; Validate decides whether to close.
        addBtn.Click += (_, _) => Validate();
        btnRow.Children.Add(addBtn);

        panel.Children.Add(btnRow);

        card.Child = panel;
        Content = card;

        // Escape cancels exactly like the cancel button.
        KeyDown += (_, ke) => { if (ke.Key == Key.Escape) { DialogResult = false; Close(); } };
        // Focus goes to the name in edit mode because the key box is disabled there.
        Loaded += (_, _) => (_isEdit ? _labelBox : _keyBox).Focus();
        // Without a title bar, dragging the card moves the window. DragMove throws if the left
        // button is not down, so the press check and the empty catch keep a mismatched mouse state
        // from escaping the handler.
        card.MouseLeftButtonDown += (_, me) => { if (me.LeftButton == MouseButtonState.Pressed) try { DragMove(); } catch { } };
    }

    /// <summary>
    /// Checks run in order and stop at the first failure, which shows a warning and focuses the
    /// offending box. Only when all pass does the dialog close with true.
    /// </summary>
    private void Validate()
    {
        if (string.IsNullOrWhiteSpace(_keyBox.Text))
        {
            CustomMessageBox.Show("키를 입력하세요 (영문 소문자).", "입력 오류", MessageBoxButton.OK, MessageBoxImage.Warning);
            _keyBox.Focus();
            return;
        }
        // The key must be a lowercase letter followed by 1 to 20 lowercase letters, digits or
        // underscores, 2 to 21 characters in total. For example, "my_mood1" passes, while "a",
        // "1mood" and "Mood" fail. The check also runs in edit mode on the locked key.
        if (!System.Text.RegularExpressions.Regex.IsMatch(_keyBox.Text.Trim(), @"^[a-z][a-z0-9_]{1,20}$"))
        {
            CustomMessageBox.Show("키는 영문 소문자로 시작하며, 소문자/숫자/밑줄만 허용됩니다 (2~21자).", "입력 오류", MessageBoxButton.OK, MessageBoxImage.Warning);
            _keyBox.Focus();
            return;
        }
        if (string.IsNullOrWhiteSpace(_labelBox.Text))
        {
            CustomMessageBox.Show("이름을 입력하세요.", "입력 오류", MessageBoxButton.OK, MessageBoxImage.Warning);
            _labelBox.Focus();
            return;
        }
        // 내장 무드 키와 겹치지 않는지 확인
        if (!_isEdit && new[] { "modern", "professional", "creative", "minimal", "elegant", "dark", "colorful", "corporate", "magazine", "dashboard" }.Contains(_keyBox.Text.Trim().ToLowerInvariant()))
        {
            CustomMessageBox.Show("내장 무드와 동일한 키는 사용할 수 없습니다.", "입력 오류", MessageBoxButton.OK, MessageBoxImage.Warning);
            _keyBox.Focus();
            return;
        }
        // Assigning true ends ShowDialog with a success result, which tells the caller to read the
        // Mood* properties.
        DialogResult = true;
        Close();
    }

    private static void AddLabel(StackPanel parent, string text, Brush fg)
    {
        parent.Children.Add(new TextBlock
        {
            Text = text, FontSize = 12, FontWeight = FontWeights.SemiBold,
            Foreground = fg, Margin = new Thickness(0, 0, 0, 6)
        });
    }

    private static void AddHint(StackPanel parent, string text, Brush fg)
    {
        parent.Children.Add(new TextBlock
        {
            Text = text, FontSize = 11, Foreground = fg,
            Margin = new Thickness(0, 0, 0, 8)
        });
    }

    private static void AddSeparator(StackPanel parent, Brush color)
    {
        parent.Children.Add(new System.Windows.Shapes.Rectangle
        {
            Height = 1, Fill = color, Margin = new Thickness(0, 8, 0, 12), Opacity = 0.5
        });
    }

    /// <summary>
    /// Height applies only to multiline boxes and sets a minimum with 100 units of growth allowed
    /// above it. Single-line boxes ignore it.
    /// </summary>
    private static TextBox CreateTextBox(string text, Brush fg, Brush bg, Brush caret, Brush border,
        bool multiline = false, int height = 100)
    {
        var box = new TextBox
        {
            Text = text, FontSize = 13, Padding = new Thickness(12, 8, 12, 8),
            Foreground = fg, Background = bg, CaretBrush = caret,
            BorderBrush = border, BorderThickness = new Thickness(1)
        };
        if (multiline)
        {
            box.AcceptsReturn = true;
            // Tab and Enter insert characters in the CSS editor instead of moving focus or
            // triggering a button.
            box.AcceptsTab = true;
            box.TextWrapping = TextWrapping.Wrap;
            box.MinHeight = height;
            box.MaxHeight = height + 100;
            box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
        return box;
    }

    /// <summary>기본 CSS 예시 — 커스텀 무드의 시작점으로 활용.</summary>
    private const string CssExample = "body {\n    font-family: 'Pretendard', 'Noto Sans KR', sans-serif;\n    max-width: 900px;\n    margin: 0 auto;\n    padding: 40px;\n    color: #1a1a2e;\n    background: #f8f9fc;\n    line-height: 1.8;\n}\nh1 { color: #2d3748; border-bottom: 2px solid #4a90d9; padding-bottom: 8px; }\nh2 { color: #4a5568; margin-top: 2em; }\ntable { width: 100%; border-collapse: collapse; margin: 1.5em 0; }\nth { background: #4a90d9; color: white; padding: 10px; text-align: left; }\ntd { padding: 8px 10px; border-bottom: 1px solid #e2e8f0; }\ntr:nth-child(even) { background: #f0f4f8; }\n";
}
