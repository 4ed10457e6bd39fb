/*
 * Builds a borderless, rounded pop-up window entirely in code and returns the entered mood through
 * trimmed, read-only properties. The constructor reads theme brushes from application resources,
 * using fixed fallbacks when they are missing. It then builds the layout from top to bottom with
 * the static helpers and wires up the cancel, Escape, drag and focus handlers. Edit mode is
 * decided once, by whether an existing key was passed. Callers should read the properties only
 * after ShowDialog returns true, because only Validate sets a true result.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace TortaRio.Views;

/// <summary>사용자 커스텀 디자인 무드 추가/편집 팝업 다이얼로그</summary>
internal sealed class CustomMoodDialog : Window
{
    /// <summary>
    /// Readonly text boxes that are assigned only in the constructor; the public properties read
    /// their current text directly.
    /// </summary>
    private readonly TextBox _keyBox;
    private readonly TextBox _labelBox;
    private readonly TextBox _iconBox;
    private readonly TextBox _descBox;
    private readonly TextBox _cssBox;
    /// <summary>
    /// True when a non-empty key was passed in. It picks the window title, header text and confirm
    /// caption, locks the key box, chooses which box gets focus, and skips the built-in key check.
    /// </summary>
    private readonly bool _isEdit;

    /// <summary>
    /// Raw string literal, so the closing quotes' indentation is stripped from every line and the
    /// blank line before them leaves a trailing newline. It is only inserted by the example link.
    /// </summary>
    private const string CssExample = """
        body {
            font-family: 'Pretendard', 'Noto Sans KR', sans-serif;
            max-width: 900px;
            margin: 0 auto;
            padding: 40px;
            color: #1a1a2e;
            background: #f8f9fc;
            line-height: 1.8;
        }
        h1 { color: #2d3748; border-bottom: 2px solid #4a90d9; padding-bottom: 8px; }
        h2 { color: #4a5568; margin-top: 2em; }
        table { width: 100%; border-collapse: collapse; margin: 1.5em 0; }
        th { background: #4a90d9; color: white; padding: 10px; text-align: left; }
        td { padding: 8px 10px; border-bottom: 1px solid #e2e8f0; }
        tr:nth-child(even) { background: #f0f4f8; }

        """;

    /// <summary>
    /// Trims and lowercases the key. Validate tests the trimmed text before any lowercasing, so
    /// "Ocean" is rejected rather than silently becoming "ocean".
    /// </summary>
    public string MoodKey => _keyBox.Text.Trim().ToLowerInvariant();
    public string MoodLabel => _labelBox.Text.Trim();
    public string MoodIcon => _iconBox.Text.Trim();
    public string MoodDescription => _descBox.Text.Trim();
    /// <summary>
    /// Unlike the other properties this is not trimmed, so the CSS keeps its indentation and line
    /// breaks exactly as typed.
    /// </summary>
    public string MoodCss => _cssBox.Text;

    public CustomMoodDialog(
        string existingKey = "", string existingLabel = "",
        string existingIcon = "🎯", string existingDesc = "", string existingCss = "")
    {
        // Only the key decides edit mode. An edit call that passes an empty key behaves as an add.
        _isEdit = !string.IsNullOrEmpty(existingKey);

        Title = _isEdit ? "무드 편집" : "무드 추가";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.None;
        // Transparency requires WindowStyle.None. With the transparent background, the rounded
        // outer Border and its drop shadow form the visible frame.
        AllowsTransparency = true;
        Background = Brushes.Transparent;

        // TryFindResource returns null when the key is absent, and "as" yields null when the
        // resource is not a Brush. In either case the hard-coded colour is used.
        var bg      = Application.Current.TryFindResource("LauncherBackground") as Brush
                   ?? new SolidColorBrush(Color.FromRgb(26, 27, 46));
        var fg      = Application.Current.TryFindResource("PrimaryText") as Brush ?? Brushes.White;
        var subFg   = Application.Current.TryFindResource("SecondaryText") as Brush ?? Brushes.Gray;
        var accent  = Application.Current.TryFindResource("AccentColor") as Brush ?? Brushes.Blue;
        var itemBg  = Application.Current.TryFindResource("ItemBackground") as Brush
                   ?? new SolidColorBrush(Color.FromRgb(42, 43, 64));
        var border  = Application.Current.TryFindResource("BorderColor") as Brush ?? Brushes.Gray;

        var outerBorder = new Border
        {
            Background = bg,
            CornerRadius = new CornerRadius(16),
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(28, 24, 28, 24),
            Effect = new DropShadowEffect
            {
                BlurRadius = 24, ShadowDepth = 4, Opacity = 0.3, Color = Colors.Black
            }
        };

        var panel = new StackPanel();

        // ── 제목 바 ──
        var header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 20) };
        // Glyph drawn from the Segoe MDL2 Assets icon font in the accent brush.
        header.Children.Add(new TextBlock
        {
            Text = "\uE771",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 18,
            Foreground = accent,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        });
        header.Children.Add(new TextBlock
        {
            Text = _isEdit ? "디자인 무드 편집" : "새 커스텀 디자인 무드",
            FontSize = 17,
            FontWeight = FontWeights.Bold,
            Foreground = fg,
            VerticalAlignment = VerticalAlignment.Center
        });
        panel.Children.Add(header);

        // ── 기본정보 행: 키 / 이름 / 아이콘 ──
        var infoRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };

        var keyPanel = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        AddLabel(keyPanel, "키 (영문)", fg);
        _keyBox = CreateTextBox(existingKey, fg, itemBg, accent, border);
        _keyBox.Width = 140;
        // In edit mode the key cannot change. Validate still applies the format rule to it, so a
        // stored key that does not fit the pattern cannot be saved.
        _keyBox.IsEnabled = !_isEdit; // 편집 시 키 변경 불가
        keyPanel.Children.Add(new Border { CornerRadius = new CornerRadius(8), ClipToBounds = true, Child = _keyBox });
        infoRow.Children.Add(keyPanel);

        var labelPanel = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        AddLabel(labelPanel, "이름", fg);
        _labelBox = CreateTextBox(existingLabel, fg, itemBg, accent, border);
        _labelBox.Width = 180;
        labelPanel.Children.Add(new Border { CornerRadius = new CornerRadius(8), ClipToBounds = true, Child = _labelBox });
        infoRow.Children.Add(labelPanel);

        var iconPanel = new StackPanel();
        AddLabel(iconPanel, "아이콘", fg);
        _iconBox = CreateTextBox(existingIcon, fg, itemBg, accent, border);
        _iconBox.Width = 60;
        _iconBox.TextAlignment = TextAlignment.Center;
        iconPanel.Children.Add(new Border { CornerRadius = new CornerRadius(8), ClipToBounds = true, Child = _iconBox });
        infoRow.Children.Add(iconPanel);

        panel.Children.Add(infoRow);

        // ── 설명 ──
        AddLabel(panel, "설명", fg);
        _descBox = CreateTextBox(existingDesc, fg, itemBg, accent, border);
        panel.Children.Add(new Border { CornerRadius = new CornerRadius(8), ClipToBounds = true, Child = _descBox, Margin = new Thickness(0, 0, 0, 8) });

        AddSeparator(panel, border);

        // ── CSS 편집 ──
        AddLabel(panel, "CSS 스타일", fg);
        AddHint(panel, "문서에 적용될 CSS입니다. body, h1~h6, table, .callout 등의 스타일을 정의하세요.", subFg);

        // With height 200, the CSS box starts at 200 pixels tall, grows with its content up to
        // 300, and then scrolls.
        _cssBox = CreateTextBox(existingCss, fg, itemBg, accent, border, multiline: true, height: 200);
        _cssBox.FontFamily = new FontFamily("Consolas, Courier New, monospace");
        _cssBox.FontSize = 12;
        panel.Children.Add(new Border { CornerRadius = new CornerRadius(8), ClipToBounds = true, Child = _cssBox });

        // CSS 예시 버튼
        var exampleLink = new TextBlock
        {
            Text = "CSS 예시 보기",
            FontSize = 11,
            Foreground = accent,
            Cursor = System.Windows.Input.Cursors.Hand,
            Margin = new Thickness(0, 6, 0, 0),
            TextDecorations = System.Windows.TextDecorations.Underline
        };
        exampleLink.MouseLeftButtonDown += (_, _) =>
        {
            // Fills the box only when it is empty or whitespace, so typed CSS is never
            // overwritten. Clicking while the box has text does nothing.
            if (string.IsNullOrWhiteSpace(_cssBox.Text))
                _cssBox.Text = CssExample;
        };
        panel.Children.Add(exampleLink);

        // ── 버튼 ──
        var btnRow = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 20, 0, 0)
        };

        var cancelBtn = new Button
        {
            Content = "취소",
            Width = 80,
            Padding = new Thickness(0, 8, 0, 8),
            Margin = new Thickness(0, 0, 10, 0),
            Background = Brushes.Transparent,
            Foreground = subFg,
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            Cursor = System.Windows.Input.Cursors.Hand,
            FontSize = 13
        };
        // Setting DialogResult is only valid for a window shown with ShowDialog. That call then
        // returns false.
        cancelBtn.Click += (_, _) => { DialogResult = false; Close(); };
        btnRow.Children.Add(cancelBtn);

        var confirmBtn = new Button
        {
            Content = _isEdit ? "저장" : "추가",
            Width = 80,
            Padding = new Thickness(0, 8, 0, 8),
            Background = accent,
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold
        };
        confirmBtn.Click += (_, _) => Validate();
        btnRow.Children.Add(confirmBtn);

        panel.Children.Add(btnRow);

        outerBorder.Child = panel;
        Content = outerBorder;

        // ESC로 닫기
        KeyDown += (_, ke) =>
        {
            // Escape gives the same false result as the cancel button.
            if (ke.Key == Key.Escape) { DialogResult = false; Close(); }
        };

        // 포커스
        Loaded += (_, _) => (_isEdit ? _labelBox : _keyBox).Focus();

        // 드래그
        outerBorder.MouseLeftButtonDown += (_, me) =>
        {
            // DragMove throws when the left button is not down. The state check and the empty
            // catch keep a stray click from crashing the dialog.
            if (me.LeftButton == MouseButtonState.Pressed)
                try { DragMove(); } catch (Exception) { }
        };
    }

    /// <summary>
    /// Runs the checks in order. The first failure shows a warning, moves focus to the offending
    /// box and returns, leaving the dialog open with its input intact.
    /// </summary>
    private void Validate()
    {
        var key = _keyBox.Text.Trim().ToLowerInvariant();
        // Checked before the pattern so that a blank key gets its own message.
        if (string.IsNullOrWhiteSpace(key))
        {
            CustomMessageBox.Show("키를 입력하세요 (영문 소문자).", "입력 오류", MessageBoxButton.OK, MessageBoxImage.Warning);
            _keyBox.Focus();
            return;
        }
        // One lowercase letter followed by 1 to 20 lowercase letters, digits or underscores, so 2
        // to 21 characters in all. "my_mood2" passes, while "a" (too short) and "2col" (starts
        // with a digit) fail.
        if (!System.Text.RegularExpressions.Regex.IsMatch(_keyBox.Text.Trim(), @"^[a-z][a-z0-9_]{1,20}$"))
        {
            CustomMessageBox.Show("키는 영문 소문자로 시작하며, 소문자/숫자/밑줄만 허용됩니다 (2~21자).",
                "입력 오류", MessageBoxButton.OK, MessageBoxImage.Warning);
            _keyBox.Focus();
            return;
        }
        // Only the name is required. Icon, description and CSS may be left empty.
        if (string.IsNullOrWhiteSpace(_labelBox.Text))
        {
            CustomMessageBox.Show("이름을 입력하세요.", "입력 오류", MessageBoxButton.OK, MessageBoxImage.Warning);
            _labelBox.Focus();
            return;
        }

        // 내장 키 불가 (편집 시는 자기 자신이 내장 키여도 키가 동일하므로 허용)
        if (!_isEdit)
        {
            // Because the pattern already forces lowercase, the lowercased key equals the typed
            // text here. The check is exact and case-sensitive against this list.
            var builtIn = new[] { "modern", "professional", "creative", "minimal", "elegant", "dark", "colorful", "corporate", "magazine", "dashboard" };
            if (builtIn.Contains(key))
            {
                CustomMessageBox.Show("내장 무드와 동일한 키는 사용할 수 없습니다.", "입력 오류",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                _keyBox.Focus();
                return;
            }
        }

        // Reached only when every check passes, so ShowDialog returns true.
        DialogResult = true;
        Close();
    }

    // ─── 헬퍼 ───

    private static void AddLabel(StackPanel parent, string text, Brush fg)
        => parent.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = fg,
            Margin = new Thickness(0, 0, 0, 6)
        });

    /// <summary>
    /// Smaller, secondary-coloured text that sits under a label.
    /// </summary>
    private static void AddHint(StackPanel parent, string text, Brush fg)
        => parent.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 11,
            Foreground = fg,
            Margin = new Thickness(0, 0, 0, 8)
        });

    /// <summary>
    /// Thin rule drawn at half opacity in the border brush.
    /// </summary>
    private static void AddSeparator(StackPanel parent, Brush color)
    {
        parent.Children.Add(new Rectangle
        {
            Height = 1,
            Fill = color,
            Margin = new Thickness(0, 8, 0, 12),
            Opacity = 0.5
        });
    }

    /// <summary>
    /// The height argument is used only for multiline boxes. Single-line boxes size to their font
    /// and padding.
    /// </summary>
    private static TextBox CreateTextBox(string text, Brush fg, Brush bg, Brush caret, Brush border,
        bool multiline = false, int height = 100)
    {
        var tb = new TextBox
        {
            Text = text,
            FontSize = 13,
            Padding = new Thickness(12, 8, 12, 8),
            Foreground = fg,
            Background = bg,
            CaretBrush = caret,
            BorderBrush = border,
            BorderThickness = new Thickness(1)
        };

        if (multiline)
        {
            tb.AcceptsReturn = true;
            // AcceptsTab lets Tab indent the CSS instead of moving focus out of the box.
            tb.AcceptsTab = true;
            tb.TextWrapping = TextWrapping.Wrap;
            tb.MinHeight = height;
            // Caps growth at 100 pixels above the minimum. Longer content scrolls through the
            // automatic vertical scroll bar.
            tb.MaxHeight = height + 100;
            tb.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }

        return tb;
    }
}
