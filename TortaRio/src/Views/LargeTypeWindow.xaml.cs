/*
 * Code-behind for a maximized, topmost overlay that shows one string in large wrapped text; the
 * text is stored first and applied on Loaded.
 */
using System.Windows;
using System.Windows.Input;

namespace TortaRio.Views;

/// <summary>
/// 라기타이프: 텍스트를 화면 전체에 크게 표시합니다.
/// Escape 또는 클릭으로 닫기.
/// </summary>
public partial class LargeTypeWindow : Window
{
    private readonly string _text;

    public LargeTypeWindow(string text)
    {
        _text = text;
        InitializeComponent();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Example: a 25-character string passes the <= 10 case and matches <= 30, giving size 96.
        LargeText.Text = _text;
        // 텍스트 길이에 따라 폰트 크기 자동 조절
        LargeText.FontSize = _text.Length switch
        {
            <= 10  => 120,
            <= 30  => 96,
            <= 60  => 72,
            <= 120 => 52,
            _      => 38,
        };
        // Focusing the window lets KeyDown receive Escape.
        Focus();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
            Close();
    }

    private void Window_MouseDown(object sender, MouseButtonEventArgs e)
    {
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
