/*
 * Shows a small borderless, topmost window with a swatch, hex code and RGB text for a sampled
 * screen colour. It copies the hex code to the clipboard and closes itself on a click or after
 * five seconds.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace TortaRio.Views;

/// <summary>컬러 피커 결과 창 — 색상 미리보기 + 자동 클립보드 복사</summary>
public partial class ColorPickResultWindow : Window
{
    /// <summary>
    /// 픽셀에서 샘플링한 색상을 표시하는 결과 창.
    /// 클릭하면 닫히고, 5초 후 자동으로 닫힙니다.
    /// </summary>
    public ColorPickResultWindow(System.Drawing.Color color, double screenX, double screenY)
    {
        InitializeComponent();

        var wpfColor = System.Windows.Media.Color.FromRgb(color.R, color.G, color.B);
        ColorPreview.Fill = new SolidColorBrush(wpfColor);
        // Each channel is written as two uppercase hex digits and alpha is dropped, so R=255, G=8,
        // B=0 gives #FF0800.
        HexText.Text = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        RgbText.Text = $"RGB({color.R}, {color.G}, {color.B})";

        // HEX 값을 클립보드에 자동 복사
        try { Clipboard.SetText(HexText.Text); } catch (Exception) { }

        // 클릭한 위치 근처에 표시 (화면 밖 방지)
        var workArea = SystemParameters.WorkArea;
        // Places the window 20 pixels right of and below the point, clamped so it starts at least
        // 200 from the work area's right edge and 160 from its bottom.
        Left = Math.Min(screenX + 20, workArea.Right - 200);
        Top  = Math.Min(screenY + 20, workArea.Bottom - 160);

        // 5초 자동 닫기
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _timer.Tick += (_, _) => Close();
        _timer.Start();

        // 클릭하면 닫기
        MouseDown += (_, _) => Close();

        // 페이드 인 효과
        Opacity = 0;
        Loaded += (_, _) =>
        {
            var anim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
            BeginAnimation(OpacityProperty, anim);
        };
    }

    private readonly DispatcherTimer _timer;

    protected override void OnClosed(EventArgs e)
    {
        // DispatcherTimer repeats, so stopping it here ends ticks that would keep calling Close.
        _timer.Stop();
        base.OnClosed(e);
    }
}
