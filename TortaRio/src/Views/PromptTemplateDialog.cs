/*
 * Builds a borderless, themed dialog entirely in code that collects a prompt template's name and
 * text, pre-filling both when editing. The constructor lays out a title row, the two text boxes, a
 * live character counter and Cancel and Add/Save buttons inside one rounded border, which also
 * acts as the drag handle. The confirm handler keeps the dialog open until both fields contain
 * non-whitespace text, and only then sets DialogResult to true. After ShowDialog returns, callers
 * read TemplateName and TemplateContent, both trimmed, so surrounding spaces and blank lines are
 * dropped.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace TortaRio.Views;

/// <summary>
/// 프롬프트 템플릿 추가/편집 다이얼로그.
/// 편집 시 existingName/existingContent를 전달해 초기값으로 표시합니다.
/// </summary>
internal sealed class PromptTemplateDialog : Window
{
    /// <summary>
    /// Validation in the confirm handler runs IsNullOrWhiteSpace on the untrimmed text, so after an
    /// accepted dialog this trimmed value is never empty.
    /// </summary>
    public string TemplateName => _nameBox.Text.Trim();
    public string TemplateContent => _contentBox.Text.Trim();

    private readonly TextBox _nameBox;
    private readonly TextBox _contentBox;

    /// <summary>
    /// An empty existingName selects add mode. The title, heading and confirm label all switch on
    /// the same IsNullOrEmpty test, so passing only existingContent still shows the dialog as an
    /// add.
    /// </summary>
    public PromptTemplateDialog(string existingName = "", string existingContent = "")
    {
        Title = string.IsNullOrEmpty(existingName) ? "템플릿 추가" : "템플릿 편집";
        Width = 480;
        // The width is fixed while the height follows the content, so the content box growing from
        // its 100 MinHeight toward its 240 MaxHeight enlarges the window before any scrolling
        // starts.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.None;
        // WPF allows transparency only with WindowStyle.None. Together with the transparent
        // background, this lets the rounded corners and drop shadow of outerBorder show instead of
        // a rectangular frame.
        AllowsTransparency = true;
        Background = Brushes.Transparent;

        // Each theme lookup falls back to a fixed brush when the key is missing or its value isn't
        // a Brush, so the dialog still renders without the launcher theme.
        var bgBrush = (Application.Current.TryFindResource("LauncherBackground") as Brush)
                      ?? new SolidColorBrush(Color.FromRgb(26, 27, 46));
        var fg = (Application.Current.TryFindResource("PrimaryText") as Brush) ?? Brushes.White;
        var sub = (Application.Current.TryFindResource("SecondaryText") as Brush) ?? Brushes.Gray;
        var acc = (Application.Current.TryFindResource("AccentColor") as Brush) ?? Brushes.Blue;
        var itemBg = (Application.Current.TryFindResource("ItemBackground") as Brush)
                     ?? new SolidColorBrush(Color.FromRgb(42, 43, 64));
        var border = (Application.Current.TryFindResource("BorderColor") as Brush) ?? Brushes.Gray;

        var outerBorder = new Border
        {
            Background = bgBrush,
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

        // 타이틀
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 20) };
        titleRow.Children.Add(new TextBlock
        {
            Text = "\uE8A5",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 18,
            Foreground = acc,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        });
        titleRow.Children.Add(new TextBlock
        {
            Text = string.IsNullOrEmpty(existingName) ? "새 프롬프트 템플릿" : "템플릿 편집",
            FontSize = 17,
            FontWeight = FontWeights.Bold,
            Foreground = fg,
            VerticalAlignment = VerticalAlignment.Center
        });
        panel.Children.Add(titleRow);

        // 이름 입력
        panel.Children.Add(new TextBlock
        {
            Text = "템플릿 이름",
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = fg,
            Margin = new Thickness(0, 0, 0, 6)
        });
        panel.Children.Add(new TextBlock
        {
            Text = "목록에 표시될 이름입니다. 예: 코드 리뷰 요청, 번역 요청",
            FontSize = 11,
            Foreground = sub,
            Margin = new Thickness(0, 0, 0, 8)
        });

        _nameBox = new TextBox
        {
            Text = existingName,
            FontSize = 13,
            Padding = new Thickness(12, 8, 12, 8),
            Foreground = fg,
            Background = itemBg,
            CaretBrush = acc,
            BorderBrush = border,
            BorderThickness = new Thickness(1)
        };
        var nameBorder = new Border { CornerRadius = new CornerRadius(8), ClipToBounds = true, Child = _nameBox };
        panel.Children.Add(nameBorder);

        // 구분선
        panel.Children.Add(new Rectangle
        {
            Height = 1, Fill = border, Margin = new Thickness(0, 16, 0, 16), Opacity = 0.5
        });

        // 프롬프트 내용
        panel.Children.Add(new TextBlock
        {
            Text = "프롬프트 내용",
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = fg,
            Margin = new Thickness(0, 0, 0, 6)
        });
        panel.Children.Add(new TextBlock
        {
            Text = "채팅 입력란에 자동으로 삽입될 텍스트입니다.",
            FontSize = 11,
            Foreground = sub,
            Margin = new Thickness(0, 0, 0, 8)
        });

        // This is a multi-line input: Enter inserts a line break, long lines wrap, and a scrollbar
        // appears only once the text needs more than the 240-unit MaxHeight.
        _contentBox = new TextBox
        {
            Text = existingContent,
            FontSize = 13,
            Padding = new Thickness(12, 8, 12, 8),
            Foreground = fg,
            Background = itemBg,
            CaretBrush = acc,
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 100,
            MaxHeight = 240,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };

        var contentBorder = new Border { CornerRadius = new CornerRadius(8), ClipToBounds = true, Child = _contentBox };
        panel.Children.Add(contentBorder);

        // 글자 수 힌트
        var charCount = new TextBlock
        {
            FontSize = 10.5, Foreground = sub, Margin = new Thickness(0, 6, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // Counts the raw, untrimmed text in UTF-16 units, so the label can exceed the length of
        // TemplateContent; for example "  hi  " shows 6자 while TemplateContent is "hi".
        void UpdateCharCount() => charCount.Text = $"{_contentBox.Text.Length}자";
        // Called once before any edit so the label already shows the count of pre-filled content
        // in edit mode.
        UpdateCharCount();
        _contentBox.TextChanged += (_, _) => UpdateCharCount();
        panel.Children.Add(charCount);

        // 버튼
        var btnRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 20, 0, 0)
        };

        var cancelBtn = new Button
        {
            Content = "취소",
            Width = 80,
            Padding = new Thickness(0, 8, 0, 8),
            Margin = new Thickness(0, 0, 10, 0),
            Background = Brushes.Transparent,
            Foreground = sub,
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            FontSize = 13
        };
        // Setting DialogResult only works when the window was opened with ShowDialog; WPF throws
        // if it was opened with Show.
        cancelBtn.Click += (_, _) => { DialogResult = false; Close(); };
        btnRow.Children.Add(cancelBtn);

        var confirmBtn = new Button
        {
            Content = string.IsNullOrEmpty(existingName) ? "추가" : "저장",
            Width = 80,
            Padding = new Thickness(0, 8, 0, 8),
            Background = acc,
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold
        };
        confirmBtn.Click += (_, _) =>
        {
            // Each failed check warns, moves focus to the offending box and returns without
            // setting DialogResult, so the dialog stays open. The name is checked first, so with
            // both boxes empty only the name warning appears.
            if (string.IsNullOrWhiteSpace(_nameBox.Text))
            { CustomMessageBox.Show("템플릿 이름을 입력하세요.", "입력 오류", MessageBoxButton.OK, MessageBoxImage.Warning); _nameBox.Focus(); return; }
            if (string.IsNullOrWhiteSpace(_contentBox.Text))
            { CustomMessageBox.Show("프롬프트 내용을 입력하세요.", "입력 오류", MessageBoxButton.OK, MessageBoxImage.Warning); _contentBox.Focus(); return; }
            DialogResult = true;
            Close();
        };
        btnRow.Children.Add(confirmBtn);

        panel.Children.Add(btnRow);

        outerBorder.Child = panel;
        Content = outerBorder;

        // Escape 닫기
        KeyDown += (_, ke) => { if (ke.Key == Key.Escape) { DialogResult = false; Close(); } };

        // 로드 후 이름 필드 포커스
        Loaded += (_, _) => { _nameBox.Focus(); _nameBox.SelectAll(); };

        // 드래그
        outerBorder.MouseLeftButtonDown += (_, me) =>
        {
            // DragMove throws InvalidOperationException unless the left button is down; the state
            // check plus the empty catch keep a click from surfacing an exception.
            if (me.LeftButton == MouseButtonState.Pressed)
            {
                try { DragMove(); } catch (Exception) { }
            }
        };
    }
}
