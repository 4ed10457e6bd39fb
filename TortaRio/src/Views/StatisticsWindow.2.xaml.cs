/*
 * Shows usage statistics in a window that draws its own chrome. The constructor creates one
 * StatisticsViewModel as the DataContext, and Refresh reuses that same instance. Mouse handlers
 * let the user drag the window and resize it from the bottom-right corner. A tab handler shows one
 * of three panels.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using TortaRio.ViewModels;

namespace TortaRio.Views;

/// <summary>
/// 사용 통계 창 — Colibri 스타일 창 크롬 + StatisticsViewModel 바인딩.
/// </summary>
public partial class StatisticsWindow : Window
{
    private const int WM_NCLBUTTONDOWN = 0xA1;
    private const int HTBOTTOMRIGHT    = 17;

    private readonly StatisticsViewModel _vm;

    public StatisticsWindow()
    {
        InitializeComponent();
        _vm = new StatisticsViewModel();
        DataContext = _vm;
    }

    // ── 창 크롬 ─────────────────────────────────────────────────────────────

    private void Window_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed)
        {
            // DragMove throws if the left button is no longer down when it runs, so any exception
            // is swallowed.
            try { DragMove(); } catch { }
        }
    }

    private void ResizeGrip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState != MouseButtonState.Pressed) return;
        // Mouse capture is released first so that Windows runs its own resize loop, as if the
        // bottom-right frame corner had been pressed.
        ReleaseCapture();
        var hwnd = new WindowInteropHelper(this).Handle;
        SendMessage(hwnd, WM_NCLBUTTONDOWN, (nint)HTBOTTOMRIGHT, nint.Zero);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Refresh_Click(object sender, RoutedEventArgs e) => _vm.Refresh();

    /// <summary>전체/Commander/에이전트 탭 전환.</summary>
    private void StatsTab_Click(object sender, RoutedEventArgs e)
    {
        // Returns early while any panel is still null. Otherwise each panel is visible only when
        // its tab is checked, so a null IsChecked collapses it.
        if (PanelMain == null || PanelCommander == null || PanelAgent == null) return;
        PanelMain.Visibility      = StatsTabMain.IsChecked      == true ? Visibility.Visible : Visibility.Collapsed;
        PanelCommander.Visibility = StatsTabCommander.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PanelAgent.Visibility     = StatsTabAgent.IsChecked     == true ? Visibility.Visible : Visibility.Collapsed;
    }

    [DllImport("user32.dll")]
    private static extern void ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);
}
