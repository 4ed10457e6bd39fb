/*
 * Screen eyedropper: a nearly transparent window over the whole virtual screen with a cross
 * cursor. A click reads the screen pixel under the pointer and closes; Escape or a right click
 * closes without a colour.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace TortaRio.Views;

public sealed class EyeDropperWindow : Window
{
    /// <summary>The picked colour, or null when picking was cancelled.</summary>
    public System.Drawing.Color? PickedColor { get; private set; }
    /// <summary>Screen position of the pick, in device pixels.</summary>
    public double PickX { get; private set; }
    public double PickY { get; private set; }

    public EyeDropperWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        // Fully transparent windows let clicks through, so the overlay keeps a trace of alpha.
        Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        Cursor = Cursors.Cross;
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;

        MouseLeftButtonUp += (_, _) => Pick();
        MouseRightButtonUp += (_, _) => Close();
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        Loaded += (_, _) => Activate();
    }

    private void Pick()
    {
        if (GetCursorPos(out var pt))
        {
            var dc = GetDC(IntPtr.Zero);
            try
            {
                uint bgr = GetPixel(dc, pt.X, pt.Y);
                PickedColor = System.Drawing.Color.FromArgb((int)(bgr & 0xFF), (int)((bgr >> 8) & 0xFF), (int)((bgr >> 16) & 0xFF));
                PickX = pt.X;
                PickY = pt.Y;
            }
            finally { ReleaseDC(IntPtr.Zero, dc); }
        }
        Close();
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X; public int Y; }

    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT pt);
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDc);
    [DllImport("gdi32.dll")] private static extern uint GetPixel(IntPtr hdc, int x, int y);
}
