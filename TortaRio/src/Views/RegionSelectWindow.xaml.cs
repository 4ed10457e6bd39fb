/*
 * Shows a screenshot of one screen as a topmost overlay and lets the user mark a rectangle on it,
 * returning the area in physical screen pixels. Mouse down fixes the start corner, mouse moves
 * redraw the selection, and mouse up records the end corner. After that, arrow keys nudge the end
 * corner and Enter converts the rectangle to pixels and closes. Four half-transparent rectangles
 * are resized around the selection so that only the chosen area shows undimmed. Escape, or Enter
 * without a rectangle of at least 4 units on each side, closes with SelectedRect still null.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Point = System.Windows.Point;

namespace TortaRio.Views;

/// <summary>
/// 화면 영역 선택 오버레이. 전체 화면을 반투명 검정으로 덮고 드래그로 영역을 지정합니다.
/// 확정 시 SelectedRect(물리 픽셀 기준)를 반환합니다.
/// </summary>
public partial class RegionSelectWindow : Window
{
    /// <summary>선택된 영역 (물리 픽셀). null이면 취소.</summary>
    public System.Drawing.Rectangle? SelectedRect { get; private set; }

    /// <summary>
    /// Holds the screen origin in pixels; it is added back on confirm so the result is in desktop
    /// coordinates rather than relative to this window.
    /// </summary>
    private readonly System.Drawing.Rectangle _screenBounds;
    /// <summary>
    /// Both points are in device-independent units relative to RootCanvas. _endPoint is set on
    /// mouse up and by arrow keys, not during mouse moves.
    /// </summary>
    private Point _startPoint;
    private Point _endPoint;
    private bool _isDragging;

    public RegionSelectWindow(System.Drawing.Bitmap fullScreenshot, System.Drawing.Rectangle screenBounds)
    {
        InitializeComponent();
        _screenBounds = screenBounds;

        // 창을 해당 화면에 배치
        var dpiInit = VisualTreeHelper.GetDpi(this);
        Left = screenBounds.X / dpiInit.DpiScaleX;
        Top = screenBounds.Y / dpiInit.DpiScaleY;
        Width = screenBounds.Width / dpiInit.DpiScaleX;
        Height = screenBounds.Height / dpiInit.DpiScaleY;

        // 배경에 스크린샷 배치 (원본 그대로 → 선택 영역은 밝게, 나머지는 어둡게 오버레이)
        RootCanvas.Background = CreateFrozenBrush(fullScreenshot);

        // 오버레이 초기화 (전체를 어둡게 덮되, 선택 시 구멍 뚫림)
        OverlayTop.Width = screenBounds.Width;
        OverlayTop.Height = screenBounds.Height;
        OverlayBottom.Width = screenBounds.Width;
        OverlayLeft.Width = 0;
        OverlayRight.Width = 0;

        Loaded += (_, _) =>
        {
            // 안내 텍스트 중앙 배치
            Canvas.SetLeft(GuideText, (Width - GuideText.ActualWidth) / 2);
            Canvas.SetTop(GuideText, (Height - GuideText.ActualHeight) / 2);
        };
    }

    /// <summary>Bitmap을 WPF ImageBrush로 변환 (Freeze로 스레드 안전)</summary>
    private static ImageBrush CreateFrozenBrush(System.Drawing.Bitmap bmp)
    {
        // The bitmap is written as BMP to memory and decoded by WPF. OnLoad makes the decoder read
        // everything during EndInit, so disposing the stream afterwards leaves the image intact.
        using var ms = new System.IO.MemoryStream();
        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
        ms.Position = 0;

        var src = new System.Windows.Media.Imaging.BitmapImage();
        src.BeginInit();
        src.StreamSource = ms;
        src.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        src.EndInit();
        src.Freeze();

        var brush = new ImageBrush(src)
        {
            Stretch = Stretch.None,
            AlignmentX = System.Windows.Media.AlignmentX.Left,
            AlignmentY = System.Windows.Media.AlignmentY.Top
        };
        brush.Freeze();
        return brush;
    }

    private void Window_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only the left button starts a selection; right and middle clicks are ignored.
        if (e.ChangedButton != MouseButton.Left) return;
        _startPoint = e.GetPosition(RootCanvas);
        _isDragging = true;

        GuideText.Visibility = Visibility.Collapsed;
        SelectionBorder.Visibility = Visibility.Visible;
        SizeLabel.Visibility = Visibility.Visible;

        // Capture keeps MouseMove and MouseUp routed to this window for the whole drag.
        CaptureMouse();
    }

    private void Window_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDragging) return;
        var pos = e.GetPosition(RootCanvas);
        UpdateSelection(_startPoint, pos);
    }

    private void Window_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDragging || e.ChangedButton != MouseButton.Left) return;
        _isDragging = false;
        ReleaseMouseCapture();

        var pos = e.GetPosition(RootCanvas);
        _endPoint = pos; // 마우스 좌표 기억

        // A release smaller than 4 units in either direction adds no hint, and the user can simply
        // drag again.
        var rect = MakeRect(_startPoint, pos);

        // 너무 작으면 무시
        if (rect.Width < 4 || rect.Height < 4)
        {
            // 다시 시도 가능하게 유지
            return;
        }

        // 선택 확정 — 키보드 조정 안내 표시
        SizeLabelText.Text = SizeLabelText.Text + "  ·  ↑↓←→ 미세조정  ·  Enter 확정";
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            SelectedRect = null;
            Close();
            return;
        }

        // 선택 완료 후 키보드 미세조정 (드래그 중이 아닐 때만)
        if (_isDragging || SelectionBorder.Visibility != Visibility.Visible) return;

        double dx = 0, dy = 0;
        // Shift moves 10 units per press, otherwise 1, and only the end corner moves. Example: a
        // drag from (100,100) to (300,200) followed by three Left presses gives a width of 197.
        double step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1;

        switch (e.Key)
        {
            case Key.Left: dx = -step; break;
            case Key.Right: dx = step; break;
            case Key.Up: dy = -step; break;
            case Key.Down: dy = step; break;
            case Key.Return:
                // Enter = 선택 확정
                var rectEnd = MakeRect(_startPoint, _endPoint);
                if (rectEnd.Width >= 4 && rectEnd.Height >= 4)
                {
                    // DIP values are multiplied by the DPI scale, truncated and offset by the
                    // screen origin. Example: at 150%, a rect at (100,50) sized 200×100 on a
                    // screen at X=1920, Y=0 becomes (2070,75,300,150).
                    var dpiEnd = VisualTreeHelper.GetDpi(this);
                    int x = (int)(rectEnd.X * dpiEnd.DpiScaleX) + _screenBounds.X;
                    int y = (int)(rectEnd.Y * dpiEnd.DpiScaleY) + _screenBounds.Y;
                    int w = (int)(rectEnd.Width * dpiEnd.DpiScaleX);
                    int h = (int)(rectEnd.Height * dpiEnd.DpiScaleY);
                    SelectedRect = new System.Drawing.Rectangle(x, y, w, h);
                }
                Close();
                return;
            // Other keys return without marking the event handled.
            default: return;
        }

        // 끝점 이동
        _endPoint = new Point(_endPoint.X + dx, _endPoint.Y + dy);
        UpdateSelection(_startPoint, _endPoint);
        e.Handled = true;
    }

    private void UpdateSelection(Point a, Point b)
    {
        var rect = MakeRect(a, b);

        // 선택 테두리
        Canvas.SetLeft(SelectionBorder, rect.X);
        Canvas.SetTop(SelectionBorder, rect.Y);
        SelectionBorder.Width = rect.Width;
        SelectionBorder.Height = rect.Height;

        // 4방향 오버레이
        OverlayTop.Width = Width;
        OverlayTop.Height = Math.Max(0, rect.Y);

        OverlayBottom.Width = Width;
        OverlayBottom.Height = Math.Max(0, Height - rect.Y - rect.Height);
        Canvas.SetTop(OverlayBottom, rect.Y + rect.Height);

        OverlayLeft.Width = Math.Max(0, rect.X);
        OverlayLeft.Height = rect.Height;
        Canvas.SetTop(OverlayLeft, rect.Y);

        OverlayRight.Width = Math.Max(0, Width - rect.X - rect.Width);
        OverlayRight.Height = rect.Height;
        Canvas.SetLeft(OverlayRight, rect.X + rect.Width);
        Canvas.SetTop(OverlayRight, rect.Y);

        // 크기 라벨 (DPI 보정하여 실제 픽셀 표시)
        var dpi = VisualTreeHelper.GetDpi(this);
        int realW = (int)(rect.Width * dpi.DpiScaleX);
        int realH = (int)(rect.Height * dpi.DpiScaleY);
        SizeLabelText.Text = $"{realW} × {realH}";
        Canvas.SetLeft(SizeLabel, rect.X + rect.Width + 8);
        Canvas.SetTop(SizeLabel, rect.Y + rect.Height + 4);
    }

    private static Rect MakeRect(Point a, Point b)
    {
        // Normalises any drag direction; for example, (300,200) to (100,50) gives x=100, y=50,
        // w=200, h=150.
        double x = Math.Min(a.X, b.X);
        double y = Math.Min(a.Y, b.Y);
        double w = Math.Abs(b.X - a.X);
        double h = Math.Abs(b.Y - a.Y);
        return new Rect(x, y, w, h);
    }
}
