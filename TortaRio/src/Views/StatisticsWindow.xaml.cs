/*
 * Shows a borderless statistics window whose data context is one view model created with the
 * window; the refresh button asks that same instance to reload. A left-button press anywhere drags
 * the window, the corner grip hands resizing over to Windows, and three radio buttons each show
 * one of three stacked panels.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using TortaRio.ViewModels;

namespace TortaRio.Views;

public partial class StatisticsWindow : Window
{
    [DllImport("user32.dll")] private static extern void ReleaseCapture();
    [DllImport("user32.dll")] private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);
    private const int WM_NCLBUTTONDOWN = 0x00A1;
    private const int HTBOTTOMRIGHT = 17;

    private readonly StatisticsViewModel _vm;

    public StatisticsWindow()
    {
        InitializeComponent();
        _vm = new StatisticsViewModel();
        DataContext = _vm;
    }

    private void Window_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed)
        {
            // DragMove throws if the left button has already been released, so a failed drag just
            // leaves the window where it is.
            try { DragMove(); } catch (Exception) { }
        }
    }

    private void ResizeGrip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState != MouseButtonState.Pressed) return;
        // Dropping WPF's mouse capture first lets the faked non-client press below start Windows'
        // own bottom-right sizing loop, so no resize math is done here.
        ReleaseCapture();
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        SendMessage(hwnd, WM_NCLBUTTONDOWN, HTBOTTOMRIGHT, 0);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Refresh_Click(object sender, RoutedEventArgs e) => _vm.Refresh();

    private void StatsTab_Click(object sender, RoutedEventArgs e)
    {
        // Skips the update when it runs before all three named panels are assigned; once they are,
        // exactly the checked tab's panel is visible.
        if (PanelMain is null || PanelCommander is null || PanelAgent is null) return;
        PanelMain.Visibility      = StatsTabMain.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PanelCommander.Visibility = StatsTabCommander.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PanelAgent.Visibility     = StatsTabAgent.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }
}
