using System.Windows;
using System.Windows.Media;
using WF = System.Windows.Forms;

namespace TortaRio.Views;

/// <summary>
/// 컬러 피커 결과 — 마우스 위치에 표시되는 색상 코드 팝업.
/// </summary>
public partial class ColorPickResultWindow : Window
{
    private readonly System.Windows.Threading.DispatcherTimer _timer;

    public ColorPickResultWindow(System.Drawing.Color color, double screenX, double screenY)
    {
        InitializeComponent();

        var wpfColor = Color.FromRgb(color.R, color.G, color.B);
        ColorPreview.Fill = new SolidColorBrush(wpfColor);
        HexText.Text = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        RgbText.Text = $"RGB({color.R}, {color.G}, {color.B})";

        // 클립보드에 Hex 값 자동 복사
        try { Clipboard.SetText(HexText.Text); } catch { }

        // 마우스 옆에 표시 (화면 밖 방지)
        var screen = SystemParameters.WorkArea;
        Left = Math.Min(screenX + 20, screen.Right - 200);
        Top = Math.Min(screenY + 20, screen.Bottom - 160);

        // 5초 후 자동 닫기
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _timer.Tick += (_, _) => { Close(); };
        _timer.Start();

        // 클릭으로 닫기
        MouseDown += (_, _) => { Close(); };

        // 페이드인
        Opacity = 0;
        Loaded += (_, _) =>
        {
            var anim = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
            BeginAnimation(OpacityProperty, anim);
        };
    }

    protected override void OnClosed(EventArgs e)
    {
        _timer.Stop();
        base.OnClosed(e);
    }
}
