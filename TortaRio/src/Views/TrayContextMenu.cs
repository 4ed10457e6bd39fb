/*
 * Builds Windows Forms tray menus that use a custom renderer, storing each item's icon glyph in
 * its Tag and sizing paddings, margins and minimum sizes from one DPI factor. CreateMenu makes the
 * menu and hooks its Opened event, which clips the window to a rounded region each time the menu
 * is shown. MakeItem and ApplySpacing shape items, and every pixel value passes through Dp, which
 * divides by the scale factor and never returns less than 1. ApplySpacing only has something to
 * act on once items have been added.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TortaRio.Views;

/// <summary>
/// 시스템 트레이 우클릭 메뉴 헬퍼.
/// ModernTrayRenderer 와 함께 쓰이며, 메뉴 생성·스타일·DPI 스케일링을 중앙화합니다.
/// </summary>
internal static class TrayContextMenu
{
    // ── Segoe MDL2 Assets 아이콘 코드 ─────────────────────────────────
    internal const string GlyphOpen       = "\uE7C5"; // OpenAppGeneric
    /// <summary>
    /// These strings are meant as the glyph argument of MakeItem, which stores them in the item's
    /// Tag.
    /// </summary>
    internal const string GlyphSettings   = "\uE713"; // Settings
    internal const string GlyphReload     = "\uE72C"; // Refresh
    internal const string GlyphFolder     = "\uE838"; // OpenFolder / FolderOpen
    internal const string GlyphInfo       = "\uE946"; // Info
    internal const string GlyphStats      = "\uE9D9"; // BarChart / ReportDocument
    internal const string GlyphChat       = "\uE8BD"; // Chat
    internal const string GlyphGuide      = "\uE736"; // Help
    internal const string GlyphAutoRun    = "\uE82F"; // 자동 시작
    internal const string GlyphExit       = "\uE711"; // Power

    /// <summary>
    /// Gives every item a non-null Image while the visible icon comes from the Tag; one shared
    /// bitmap serves all items.
    /// </summary>
    private static readonly Bitmap DummyImage = new(1, 1);

    // ── DPI ───────────────────────────────────────────────────────────
    /// <summary>현재 모니터 DPI 배율을 반환합니다. 실패 시 1f.</summary>
    private static float GetDpiScale()
    {
        try
        {
            // A Graphics object for the null window handle reports the desktop DPI, not the DPI of
            // whichever monitor shows the menu.
            using var g = System.Drawing.Graphics.FromHwnd(System.IntPtr.Zero);
            // At 144 DPI this gives 1.5; any DPI below 96 is clamped to 1, so Dp never makes a
            // value larger.
            return System.Math.Max(1f, g.DpiX / 96f);
        }
        catch (System.Exception) { return 1f; }
    }

    /// <summary>픽셀 값을 DPI 배율로 나눠 변환 (최소 1px).</summary>
    private static int Dp(int logicalPx, float dpiScale)
        => System.Math.Max(1, (int)System.Math.Round(logicalPx / dpiScale));

    /// <summary>DPI 인식 Padding 생성.</summary>
    public static System.Windows.Forms.Padding DpiPadding(int left, int top, int right, int bottom)
    {
        var s = GetDpiScale();
        // At scale 1.5, DpiPadding(10, 10, 16, 10) gives 7, 7, 11, 7, because 10 / 1.5 = 6.67
        // rounds to 7 and 16 / 1.5 = 10.67 rounds to 11.
        return new System.Windows.Forms.Padding(Dp(left, s), Dp(top, s), Dp(right, s), Dp(bottom, s));
    }

    // ── 항목 팩토리 ───────────────────────────────────────────────────
    /// <summary>
    /// Segoe MDL2 글리프를 Tag에 저장한 메뉴 항목을 생성합니다.
    /// ModernTrayRenderer.OnRenderImageMargin이 Tag를 읽어 아이콘을 렌더합니다.
    /// </summary>
    public static System.Windows.Forms.ToolStripMenuItem MakeItem(
        string text, string glyph, System.EventHandler onClick)
    {
        // The scale is read once per item. At 1.5 the padding below becomes 3, 7, 11, 7, since 4 /
        // 1.5 = 2.67 rounds to 3.
        var scale = GetDpiScale();
        var item  = new System.Windows.Forms.ToolStripMenuItem(text)
        {
            Tag     = glyph,
            Image   = DummyImage,
            // Left=4: 세로 바(3px) 바로 옆으로 아이콘 밀착
            // Top/Bottom=10: 항목별 상하 여백
            // Right=16: 텍스트 끝 여유
            Padding = new System.Windows.Forms.Padding(Dp(4, scale), Dp(10, scale), Dp(16, scale), Dp(10, scale)),
        };
        // The caller's handler is attached directly, so detaching it later requires that same
        // delegate instance.
        item.Click += onClick;
        return item;
    }

    // ── 메뉴 팩토리 ───────────────────────────────────────────────────
    /// <summary>
    /// ModernTrayRenderer가 적용된 표준 트레이 컨텍스트 메뉴를 생성합니다.
    /// </summary>
    public static System.Windows.Forms.ContextMenuStrip CreateMenu()
    {
        // GetDpiScale runs separately for each size. At scale 1 the image area is 52×32 and the
        // minimum width is 280; at 1.5 they are 35×21 and 187. The rounded region is set in Opened
        // because the menu's final size is known only then, and it is redone on every opening.
        var menu = new System.Windows.Forms.ContextMenuStrip
        {
            Renderer        = new ModernTrayRenderer(),
            Font            = new Font("Segoe UI", 10f),
            ShowImageMargin = true,
            ImageScalingSize = new System.Drawing.Size(Dp(52, GetDpiScale()), Dp(32, GetDpiScale())),
            MinimumSize     = new System.Drawing.Size(Dp(280, GetDpiScale()), 0),
        };
        // 메뉴 표시 후 rounded corners를 HWND 리전으로 JIT 적용
        menu.Opened += (_, _) => ApplyRoundedCorners(menu);
        return menu;
    }

    // ── 라운드 코너 (HWND 리전) ──────────────────────────────────────────
    [DllImport("gdi32.dll")]
    private static extern System.IntPtr CreateRoundRectRgn(
        int x1, int y1, int x2, int y2, int cx, int cy);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(System.IntPtr hObject);

    [DllImport("user32.dll")]
    private static extern int SetWindowRgn(
        System.IntPtr hWnd, System.IntPtr hRgn, bool bRedraw);

    private static void ApplyRoundedCorners(System.Windows.Forms.ContextMenuStrip menu)
    {
        try
        {
            // The rectangle spans the menu's current size, and the 16×16 corner ellipse gives
            // corners with a radius of about 8 pixels.
            var rgn = CreateRoundRectRgn(0, 0, menu.Width, menu.Height, 16, 16);
            // If the region cannot be created, the menu simply keeps its square corners.
            if (rgn == System.IntPtr.Zero) return;
            // SetWindowRgn이 성공(1)하면 GDI 소유권이 HWND로 이전됨 — 호출자가 해제하면 안 됨
            if (SetWindowRgn(menu.Handle, rgn, true) == 0)
                DeleteObject(rgn); // 실패 시에만 수동 해제
        }
        catch (System.Exception) { } // 실패해도 메뉴 표시에 영향 없음
    }

    // ── 상하/좌우 여백 전용 헬퍼 ───────────────────────────────────────
    /// <summary>
    /// 메뉴 상단·하단 여백 및 항목 좌우 여유를 DPI 인식으로 적용합니다.
    /// </summary>
    public static void ApplySpacing(
        System.Windows.Forms.ContextMenuStrip menu,
        int top = 10, int bottom = 10, int left = 0, int right = 0)
    {
        // An empty menu is left unchanged, which also keeps the Items[0] lookup below from
        // failing.
        if (menu.Items.Count == 0) return;
        var scale = GetDpiScale();
        // Dp returns at least 1, so a requested value of 0 is kept as 0 here instead.
        int t = top == 0 ? 0 : Dp(top, scale), b = bottom == 0 ? 0 : Dp(bottom, scale);
        int l = left == 0 ? 0 : Dp(left, scale), r = right == 0 ? 0 : Dp(right, scale);
        // 좌우 여유
        foreach (System.Windows.Forms.ToolStripItem item in menu.Items)
        {
            var m = item.Margin;
            // Horizontal space replaces each item's side margins, so repeating the call does not
            // widen the items.
            item.Margin = new System.Windows.Forms.Padding(l, m.Top, r, m.Bottom);
        }
        // 상단 여유
        var first = menu.Items[0];
        // The top margin of the first item is replaced rather than added to, so repeating the call
        // does not grow it.
        first.Margin = new System.Windows.Forms.Padding(
            first.Margin.Left, t, first.Margin.Right, first.Margin.Bottom);
        // 하단 여유
        var last = menu.Items[menu.Items.Count - 1];
        // The bottom margin of the last item is likewise replaced; a menu with a single item gets
        // both values on that item.
        last.Margin = new System.Windows.Forms.Padding(
            last.Margin.Left, last.Margin.Top, last.Margin.Right, b);
    }
}
