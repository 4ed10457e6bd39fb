using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TortaRio.Services;
using FontFamily = System.Drawing.FontFamily;
using Font = System.Drawing.Font;
using FontStyle = System.Drawing.FontStyle;

namespace TortaRio;

/// <summary>
/// 트레이 컨텍스트 메뉴 공통 생성 헬퍼.
/// Colibri 스타일의 라운딩, 아이콘 간격, 여백을 일관되게 적용.
/// </summary>
internal static class TrayContextMenu
{
    // Segoe MDL2 Assets 아이콘 글리프
    internal const string GlyphOpen    = "\uE7C5"; // 창 열기
    internal const string GlyphSettings = "\uE713"; // 설정
    internal const string GlyphReload  = "\uE72C"; // 새로고침
    internal const string GlyphFolder  = "\uE838"; // 폴더
    internal const string GlyphInfo    = "\uE946"; // 정보
    internal const string GlyphStats   = "\uE9D9"; // 통계 (BarChart)
    internal const string GlyphChat    = "\uE8BD"; // AI 채팅
    internal const string GlyphGuide   = "\uE736"; // 도움말
    internal const string GlyphAutoRun = "\uE82F"; // Windows 시작 프로그램 등록
    internal const string GlyphExit    = "\uE711"; // 종료
    // Win32: 라운딩 영역
    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateRoundRectRgn(int x1, int y1, int x2, int y2, int cx, int cy);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);

    [DllImport("user32.dll")]
    private static extern int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, bool bRedraw);

    // ── DPI 스케일 헬퍼 ────────────────────────────────────────────────────
    private static float GetDpiScale()
    {
        try
        {
            using var g = Graphics.FromHwnd(IntPtr.Zero);
            return Math.Max(1.0f, g.DpiX / 96.0f);
        }
        catch { return 1.0f; }
    }

    private static int Dp(int logicalPx, float dpiScale)
        => Math.Max(1, (int)Math.Round(logicalPx / dpiScale));

    /// <summary>DPI 보정된 Padding 생성 (논리 픽셀 기준).</summary>
    public static System.Windows.Forms.Padding DpiPadding(int left, int top, int right, int bottom)
    {
        float s = GetDpiScale();
        return new System.Windows.Forms.Padding(Dp(left, s), Dp(top, s), Dp(right, s), Dp(bottom, s));
    }
    // ────────────────────────────────────────────────────────────────────

    // 항목 높이를 키우기 위한 1x1 더미 이미지.
    private static readonly Bitmap DummyImage = new(1, 1);

    public static ToolStripMenuItem MakeItem(string text, string glyph, EventHandler onClick)
    {
        float dpiScale = GetDpiScale();
        var item = new ToolStripMenuItem(text)
        {
            Tag = glyph,
            Image = DummyImage,
            // Left=4(아이콘 옆 최소 여백) / Top,Bottom=10 / Right=16
            Padding = new Padding(Dp(4, dpiScale), Dp(10, dpiScale), Dp(16, dpiScale), Dp(10, dpiScale)),
        };
        item.Click += onClick;
        return item;
    }
    /// <summary>라운딩 + 돋보이는 폰트 + 넓은 여백이 적용된 컨텍스트 메뉴 생성.</summary>
    public static ContextMenuStrip CreateMenu()
    {
        float dpiScale = GetDpiScale();

        var menu = new ContextMenuStrip
        {
            Renderer = new ModernTrayRenderer(),
            // 폰트: Segoe UI 10pt — DPI 배율에 따라 시스템이 자동 스케일
            Font = new Font("Segoe UI", 10f, GraphicsUnit.Point),
            ShowImageMargin = true,
            // 이미지 영역: 논리 52×32 → DPI 보정
            ImageScalingSize = new Size(Dp(52, dpiScale), Dp(32, dpiScale)),
            // 메뉴 최소 너비: 논리 280 → DPI 보정
            MinimumSize = new Size(Dp(280, dpiScale), 0),
        };

        menu.Opened += (_, _) => ApplyRoundedCorners(menu);
        return menu;
    }

    private static void ApplyRoundedCorners(ContextMenuStrip menu)
    {
        try
        {
            // 라운딩 반경: 16px
            IntPtr rgn = CreateRoundRectRgn(0, 0, menu.Width, menu.Height, 16, 16);
            if (rgn == IntPtr.Zero) return;
            if (SetWindowRgn(menu.Handle, rgn, true) == 0) DeleteObject(rgn);
        }
        catch { }
    }

    /// <summary>메뉴 항목 간 여백을 일관되게 추가.</summary>
    public static void ApplySpacing(ContextMenuStrip menu, int top = 10, int bottom = 10, int left = 0, int right = 0)
    {
        if (menu.Items.Count == 0) return;
        float dpiScale = GetDpiScale();
        int t = top == 0 ? 0 : Dp(top, dpiScale), b = bottom == 0 ? 0 : Dp(bottom, dpiScale);
        int l = left == 0 ? 0 : Dp(left, dpiScale), r = right == 0 ? 0 : Dp(right, dpiScale);
        foreach (ToolStripItem item in menu.Items)
        {
            var m = item.Margin;
            item.Margin = new Padding(l, m.Top, r, m.Bottom);
        }
        var first = menu.Items[0];
        first.Margin = new Padding(first.Margin.Left, t, first.Margin.Right, first.Margin.Bottom);
        var last = menu.Items[menu.Items.Count - 1];
        last.Margin = new Padding(last.Margin.Left, last.Margin.Top, last.Margin.Right, b);
    }
}
