/*
 * Offers four screen-capture modes as launcher items and copies each resulting image to the
 * clipboard. GetItemsAsync filters the static mode table by the query, and GetDelayItems builds
 * timer variants whose data string "delay:mode:seconds" ExecuteAsync parses before waiting and
 * calling CaptureDirectAsync. CaptureDirectAsync dispatches to a per-mode routine and turns any
 * exception into a log entry and a notification. Window and scroll modes act on the window
 * WindowTracker recorded before the launcher opened, waiting for the launcher to hide and bringing
 * that window forward first. Scroll mode pages the window down, stops when frames stop changing,
 * and stitches the frames by detected overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using TortaRio.SDK;
using TortaRio.Services;
using TortaRio.Views;

namespace TortaRio.Handlers;

/// <summary>
/// Holds no per-capture state; everything a capture needs is passed between its methods or read
/// from settings at the moment of use.
/// </summary>
public class ScreenCaptureHandler : IActionHandler
{
    /// <summary>
    /// Read on every access of Prefix and ScrollDelayMs, so a changed setting applies without
    /// recreating the handler.
    /// </summary>
    private readonly SettingsService _settings;

    public ScreenCaptureHandler(SettingsService settings) => _settings = settings;

    /// <summary>
    /// A null, empty or blank configured prefix falls back to "cap"; any other value is trimmed, so
    /// " shot " becomes "shot".
    /// </summary>
    public string Prefix => string.IsNullOrWhiteSpace(_settings.Settings.ScreenCapture.Prefix)
        ? "cap"
        : _settings.Settings.ScreenCapture.Prefix.Trim();
    public PluginMetadata Metadata => new("ScreenCapture", "화면 캡처 — cap screen/window/scroll/region", "1.0", "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // Lowercasing makes the mode-key match case-insensitive, so "SC" finds the same items as
        // "sc".
        var q = query.Trim().ToLowerInvariant();
        var saveHint = "클립보드에 복사";

        // An empty query lists all four modes in table order; otherwise a mode matches by key
        // prefix or title substring, so "sc" yields both "scroll" and "screen". Each item's data
        // is the bare mode string that ExecuteAsync later passes to CaptureDirectAsync.
        var items = string.IsNullOrWhiteSpace(q)
            ? _options.Select(o => new LauncherItem(o.Title, $"{o.Desc}  ·  {saveHint}", null, o.Mode, null, "\uE722")).ToList()
            : _options.Where(o => o.Mode.StartsWith(q) || o.Title.Contains(q))
                .Select(o => new LauncherItem(o.Title, $"{o.Desc}  ·  {saveHint}", null, o.Mode, null, "\uE722")).ToList();

        // The fallback item carries null data, so ExecuteAsync returns at its first check if it is
        // chosen.
        if (!items.Any())
            items.Add(new LauncherItem($"알 수 없는 캡처 모드: {q}", "screen / window / scroll / region", null, null, null, "\uE7BA"));

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public IEnumerable<LauncherItem> GetDelayItems(string mode)
    {
        // For a mode missing from the table, FirstOrDefault returns the default tuple whose Title
        // is null, so the raw mode string is shown instead.
        var title = _options.FirstOrDefault(o => o.Mode == mode).Title ?? mode;
        return new[]
        {
            new LauncherItem($"3초 후 {title}", $"Shift+Enter로 지연 캡처", null, $"delay:{mode}:3", null, "\uE916"),
            new LauncherItem($"5초 후 {title}", $"Shift+Enter로 지연 캡처", null, $"delay:{mode}:5", null, "\uE916"),
            new LauncherItem($"10초 후 {title}", $"Shift+Enter로 지연 캡처", null, $"delay:{mode}:10", null, "\uE916"),
        };
    }

    public async Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Items whose data is not a string, such as the unknown-mode placeholder, do nothing.
        if (item.Data is not string data) return;

        // "delay:region:5" 같은 포맷 처리
        if (data.StartsWith("delay:"))
        {
            // "delay:region:5" splits into three parts with 5 seconds. A malformed string such as
            // "delay:x" or "delay:region:abc" falls through and is passed whole to
            // CaptureDirectAsync, where it matches no case.
            var parts = data.Split(':');
            if (parts.Length == 3 && int.TryParse(parts[2], out var sec))
            {
                await ExecuteDelayedCaptureAsync(parts[1], sec, ct);
                return;
            }
        }

        // LauncherWindow가 닫히고 이전 창이 완전히 복구될 때까지 대기
        await Task.Delay(150, ct);
        await CaptureDirectAsync(data, ct);
    }

    /// <summary>
    /// Waits 200 ms and then one second per count, so 5 seconds means about 5.2 s before capture;
    /// zero or a negative count skips the loop.
    /// </summary>
    private async Task ExecuteDelayedCaptureAsync(string mode, int delaySec, CancellationToken ct)
    {
        await Task.Delay(200, ct);
        for (int i = delaySec; i > 0; i--)
        {
            // Cancellation is checked once per second, and the delay itself also throws if the
            // token is cancelled mid-wait.
            ct.ThrowIfCancellationRequested();
            await Task.Delay(1000, ct);
        }
        await CaptureDirectAsync(mode, ct);
    }

    /// <summary>
    /// Public so callers can start a capture without going through a launcher item. An unknown mode
    /// does nothing, and every exception, cancellation included, is caught here and reported, so it
    /// never reaches the caller.
    /// </summary>
    public async Task CaptureDirectAsync(string mode, CancellationToken ct = default)
    {
        try
        {
            var ts = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            switch (mode)
            {
                case "screen":  await CaptureScreenAsync(ts); break;
                case "window":  await CaptureWindowAsync(ts); break;
                case "scroll":  await CaptureScrollAsync(ts, ct); break;
                case "region":  await CaptureRegionAsync(ts, ct); break;
            }
        }
        catch (Exception ex)
        {
            LogService.Error($"캡처 실패: {ex.Message}");
            NotificationService.Notify("TortaRio", $"캡처 실패: {ex.Message}");
        }
    }

    // ─── 설정 값 ────────────────────────────────────────────────────────────

    internal int ScrollDelayMs => Math.Max(50, _settings.Settings.ScreenCapture.ScrollDelayMs);

    // ─── 전체 화면 캡처 (모든 모니터 포함) ──────────────────────────────────

    private async Task CaptureScreenAsync(string timestamp)
    {
        // With a monitor left of or above the primary, X or Y is negative; copying from that
        // origin to 0,0 puts the virtual desktop's top-left corner at the bitmap's top-left.
        var bounds = GetAllScreenBounds();
        using var bmp = new System.Drawing.Bitmap(bounds.Width, bounds.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = System.Drawing.Graphics.FromImage(bmp);
        g.CopyFromScreen(bounds.X, bounds.Y, 0, 0, bounds.Size, System.Drawing.CopyPixelOperation.SourceCopy);
        // Dispatcher.Invoke inside CopyToClipboard is synchronous, so the clipboard already holds
        // a decoded copy before this method ends and the bitmap is disposed.
        CopyToClipboard(bmp);
        await Task.Delay(10); // bmp still alive here
        NotificationService.Notify("화면 캡처 완료", "클립보드에 복사되었습니다");
    }

    // ─── 활성 창 캡처 ───────────────────────────────────────────────────────

    private async Task CaptureWindowAsync(string timestamp)
    {
        // Captures the window that was active before the launcher, not the current foreground
        // window; a zero or destroyed handle ends with a notice.
        var hwnd = WindowTracker.PreviousWindow;
        if (hwnd == IntPtr.Zero || !IsWindow(hwnd))
        {
            NotificationService.Notify("TortaRio", "캡처할 창이 없습니다. 런처 호출 전 창을 확인하세요.");
            return;
        }

        // Polls at most 10 times at 50 ms, about 500 ms, for the launcher to hide so it does not
        // cover the target if the screen-copy fallback is used.
        var hLauncher = GetLauncherHwnd();
        if (hLauncher != IntPtr.Zero)
            for (int i = 0; i < 10 && IsWindowVisible(hLauncher); i++) await Task.Delay(50);

        // Restoring first un-minimizes the window; the 150 ms pause gives it time to repaint
        // before its rectangle and pixels are read.
        ShowWindow(hwnd, SW_RESTORE);
        SetForegroundWindow(hwnd);
        await Task.Delay(150);

        // A failed rectangle query or a zero or negative size ends the capture silently with no
        // notification.
        if (!GetWindowRect(hwnd, out var rect)) return;
        var w = rect.right - rect.left;
        var h = rect.bottom - rect.top;
        if (w <= 0 || h <= 0) return;

        using var bmp = CaptureWindow(hwnd, w, h, rect);
        CopyToClipboard(bmp);
        NotificationService.Notify("창 캡처 완료", "클립보드에 복사되었습니다");
    }

    // ─── 스크롤 캡처 (Variable 간격 오버랩 스티칭) ────────────────────────

    private async Task CaptureScrollAsync(string timestamp, CancellationToken ct)
    {
        var hwnd = WindowTracker.PreviousWindow;
        if (hwnd == IntPtr.Zero || !IsWindow(hwnd))
        {
            NotificationService.Notify("TortaRio", "캡처할 창이 없습니다.");
            return;
        }

        var hLauncher = GetLauncherHwnd();
        if (hLauncher != IntPtr.Zero)
            for (int i = 0; i < 10 && IsWindowVisible(hLauncher); i++) await Task.Delay(50, ct);

        ShowWindow(hwnd, SW_RESTORE);
        SetForegroundWindow(hwnd);
        await Task.Delay(200, ct);

        if (!GetWindowRect(hwnd, out var rect)) return;
        var w = rect.right - rect.left;
        var h = rect.bottom - rect.top;
        if (w <= 0 || h <= 0) return;

        // Zero means no known scrollable child was found, and the loop below falls back to Page
        // Down key messages.
        var scrollTarget = FindScrollableChild(hwnd);
        // The list owns every captured frame; the finally block disposes them on every exit path,
        // including cancellation and exceptions.
        var frames = new List<System.Drawing.Bitmap>();
        try
        {
            frames.Add(CaptureWindow(hwnd, w, h, rect));

            // At most 14 scrolls, so a stitched image holds at most 15 frames.
            const int maxScrolls = 14;
            for (int i = 0; i < maxScrolls; i++)
            {
                ct.ThrowIfCancellationRequested();

                // 스크롤 전송 방식: WM_VSCROLL 우선, 없으면 PageDown 키 시뮬레이션
                if (scrollTarget != IntPtr.Zero)
                    SendMessage(scrollTarget, WM_VSCROLL, (IntPtr)SB_PAGEDOWN, IntPtr.Zero);
                else
                    SendPageDown(hwnd);
                // Waits for the window to redraw after scrolling, using the configured delay with
                // its 50 ms floor.
                await Task.Delay(ScrollDelayMs, ct);

                // The fresh rectangle only moves the screen-copy fallback; width and height stay
                // from the first frame, so all frames share one size, which AreSimilar and
                // StitchFrames rely on.
                if (!GetWindowRect(hwnd, out var freshRect)) break;

                var newFrame = CaptureWindow(hwnd, w, h, freshRect);
                // A new frame whose bottom area matches the previous one means the page no longer
                // moved, so it is discarded and scrolling stops.
                if (frames.Count > 0 && AreSimilar(frames[^1], newFrame))
                { newFrame.Dispose(); break; }

                frames.Add(newFrame);
            }

            // The first frame's height is passed as the window height used for every overlap and
            // append calculation.
            using var stitched = StitchFrames(frames, h);
            foreach (var f in frames) f.Dispose();
            CopyToClipboard(stitched);
            NotificationService.Notify("스크롤 캡처 완료", $"{stitched.Height}px  ·  클립보드에 복사되었습니다");
        }
        finally
        {
            foreach (var f in frames) f.Dispose();
        }
    }

    /// <summary>
    /// The caller owns the returned bitmap. The window renders itself into the bitmap's device
    /// context; if PrintWindow reports failure, the same rectangle is copied from the screen
    /// instead, including anything covering the window.
    /// </summary>
    private static System.Drawing.Bitmap CaptureWindow(IntPtr hwnd, int w, int h, RECT rect)
    {
        var bmp = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = System.Drawing.Graphics.FromImage(bmp);
        var hdc = g.GetHdc();
        bool ok = PrintWindow(hwnd, hdc, 2u);
        // The HDC must be released before CopyFromScreen, since a Graphics object with an
        // outstanding HDC rejects further drawing calls.
        g.ReleaseHdc(hdc);
        if (!ok)
            g.CopyFromScreen(rect.left, rect.top, 0, 0,
                new System.Drawing.Size(w, h), System.Drawing.CopyPixelOperation.SourceCopy);
        return bmp;
    }

    /// <summary>
    /// Unions all monitor bounds: a 1920×1080 primary at 0,0 plus a 1280×1024 monitor at -1280,0
    /// gives X -1280, Y 0, width 3200, height 1080, gaps included.
    /// </summary>
    private static System.Drawing.Rectangle GetAllScreenBounds()
    {
        var screens = System.Windows.Forms.Screen.AllScreens;
        int minX = screens.Min(s => s.Bounds.X);
        int minY = screens.Min(s => s.Bounds.Y);
        int maxR = screens.Max(s => s.Bounds.Right);
        int maxB = screens.Max(s => s.Bounds.Bottom);
        return new System.Drawing.Rectangle(minX, minY, maxR - minX, maxB - minY);
    }

    /// <summary>
    /// Checks each class name in order among the direct children of the window and returns the
    /// first match.
    /// </summary>
    private static IntPtr FindScrollableChild(IntPtr hwnd)
    {
        foreach (var cls in new[] { "Internet Explorer_Server", "Chrome_RenderWidgetHostHWND",
                                    "MozillaWindowClass", "RichEdit20W", "RICHEDIT50W", "TextBox", "EDIT" })
        {
            var child = FindWindowEx(hwnd, IntPtr.Zero, cls, null);
            if (child != IntPtr.Zero) return child;
        }
        return IntPtr.Zero;
    }

    private static void SendPageDown(IntPtr hwnd)
    {
        // The key messages go straight to the top-level window rather than through input focus, so
        // the scroll only happens if that window handles Page Down itself.
        SendMessage(hwnd, WM_KEYDOWN, (IntPtr)VK_NEXT, IntPtr.Zero);
        SendMessage(hwnd, WM_KEYUP,   (IntPtr)VK_NEXT, IntPtr.Zero);
    }

    /// <summary>
    /// Compares only the bottom 20% of the two frames on a grid of every 16th column and 8th row,
    /// treating a pixel as equal when blue, green and red each differ by under 5; alpha is ignored.
    /// For a 1600×1000 frame that is 25 rows × 100 columns, so more than 2425 of 2500 samples must
    /// match.
    /// </summary>
    private static unsafe bool AreSimilar(System.Drawing.Bitmap a, System.Drawing.Bitmap b)
    {
        // Frames of different sizes never count as similar.
        if (a.Width != b.Width || a.Height != b.Height) return false;

        int h = a.Height, w = a.Width;
        int checkFrom = (int)(h * 0.8);

        var ra = new System.Drawing.Rectangle(0, checkFrom, w, h - checkFrom);
        var rb = new System.Drawing.Rectangle(0, checkFrom, w, h - checkFrom);

        var da = a.LockBits(ra, System.Drawing.Imaging.ImageLockMode.ReadOnly,
                            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        var db = b.LockBits(rb, System.Drawing.Imaging.ImageLockMode.ReadOnly,
                            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            // One stride indexes both buffers, which depends on the equal width and format checked
            // above.
            int same = 0, total = 0, stride = da.Stride;
            // The +1 may overshoot by one sample; the break checks inside the loops drop it.
            var cols = w / 16 + 1;
            var rows = (h - checkFrom) / 8 + 1;
            byte* pa = (byte*)da.Scan0;
            byte* pb = (byte*)db.Scan0;

            for (int ry = 0; ry < rows; ry++)
            {
                int row = ry * 8;
                if (row >= h - checkFrom) break;
                for (int cx = 0; cx < cols; cx++)
                {
                    int col = cx * 16;
                    if (col >= w) break;
                    int idx = row * stride + col * 4;
                    if (Math.Abs(pa[idx]   - pb[idx])   < 5 &&
                        Math.Abs(pa[idx+1] - pb[idx+1]) < 5 &&
                        Math.Abs(pa[idx+2] - pb[idx+2]) < 5) same++;
                    total++;
                }
            }
            return total > 0 && (double)same / total > 0.97;
        }
        finally { a.UnlockBits(da); b.UnlockBits(db); }
    }

    // ─── 스마트 오버랩 스티칭 ─────────────────────────────────────────────

    private static System.Drawing.Bitmap StitchFrames(
        List<System.Drawing.Bitmap> frames, int windowHeight)
    {
        // With no frames the result is a blank 1×1 bitmap; a single frame is copied so the caller
        // can dispose the original independently.
        if (frames.Count == 0) return new System.Drawing.Bitmap(1, 1);
        if (frames.Count == 1) return new System.Drawing.Bitmap(frames[0]);

        int w = frames[0].Width;
        var overlaps = new List<int>();
        var appended = new List<int>();
        int totalH = windowHeight;

        for (int i = 1; i < frames.Count; i++)
        {
            int overlap = FindOverlap(frames[i-1], frames[i]);
            // For windowHeight 1000, a found overlap of 300 appends 700 rows; no match (0) assumes
            // an overlap of 200 and appends 800.
            int ov  = overlap > 0 ? overlap : windowHeight / 5;
            int app = windowHeight - ov;
            // Only an overlap at or above the full height gets here; it is reset to append a
            // quarter, 250 of 1000 rows, with 750 overlapped.
            if (app <= 0) { app = windowHeight / 4; ov = windowHeight - app; }
            overlaps.Add(ov);
            appended.Add(app);
            totalH += app;
        }

        var result = new System.Drawing.Bitmap(w, totalH,
                         System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = System.Drawing.Graphics.FromImage(result);
        // The first frame is drawn whole and scaled to windowHeight; the result height is
        // windowHeight plus all appended row counts.
        g.DrawImage(frames[0], 0, 0, w, windowHeight);

        int destY = windowHeight;
        for (int i = 1; i < frames.Count; i++)
        {
            int ov  = overlaps[i - 1];
            int app = appended[i - 1];
            // Skips the rows already shown by the previous frame and copies only the new rows
            // below them.
            var src = new System.Drawing.Rectangle(0, ov, w, app);
            var dst = new System.Drawing.Rectangle(0, destY, w, app);
            g.DrawImage(frames[i], dst, src, System.Drawing.GraphicsUnit.Pixel);
            destY += app;
        }
        return result;
    }

    /// <summary>
    /// Tries overlaps from 70% of the frame height downward in steps of 2, stopping above 8, and
    /// returns the first, and so the largest, one where more than 80% of samples match. For a
    /// 1000-row frame that checks 700, 698 and so on down to 10, comparing 8 rows spaced overlap/8
    /// apart and every 12th column; 0 means no match.
    /// </summary>
    private static unsafe int FindOverlap(
        System.Drawing.Bitmap prev, System.Drawing.Bitmap next)
    {
        int minW = Math.Min(prev.Width, next.Width);
        int prevH = prev.Height;
        // Frames under 16 pixels high or wide are never searched.
        if (prevH < 16 || minW < 16) return 0;
        int searchRange = (int)(prevH * 0.7);

        var rp = new System.Drawing.Rectangle(0, 0, prev.Width, prev.Height);
        var rn = new System.Drawing.Rectangle(0, 0, next.Width, next.Height);
        var dp = prev.LockBits(rp, System.Drawing.Imaging.ImageLockMode.ReadOnly,
                               System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        var dn = next.LockBits(rn, System.Drawing.Imaging.ImageLockMode.ReadOnly,
                               System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            int strideP = dp.Stride, strideN = dn.Stride;
            int bestOverlap = 0;
            const int ROW_SAMPLES = 8, COL_TOLERANCE = 10, ROW_TOLERANCE = 8;

            byte* pp = (byte*)dp.Scan0;
            byte* pn = (byte*)dn.Scan0;

            for (int overlap = searchRange; overlap > ROW_TOLERANCE; overlap -= 2)
            {
                int prevRowBase = prevH - overlap;
                if (prevRowBase < 0) continue;

                int matches = 0, total = 0;
                for (int sample = 0; sample < ROW_SAMPLES; sample++)
                {
                    // Row r of the next frame is compared with row prevH - overlap + r of the
                    // previous frame, so a match means the next frame starts overlap rows above
                    // the previous frame's bottom.
                    int r = sample * (overlap / ROW_SAMPLES);
                    int prevRow = prevRowBase + r;
                    int nextRow = r;
                    if (prevRow >= prevH || nextRow >= next.Height) continue;

                    for (int c = 4; c < minW - 4; c += 12)
                    {
                        int idxP = prevRow * strideP + c * 4;
                        int idxN = nextRow * strideN + c * 4;
                        // Keeps each sampled byte inside the locked buffers.
                        if (idxP + 2 >= dp.Height * strideP || idxN + 2 >= dn.Height * strideN) continue;
                        if (Math.Abs(pp[idxP]   - pn[idxN])   < COL_TOLERANCE &&
                            Math.Abs(pp[idxP+1] - pn[idxN+1]) < COL_TOLERANCE &&
                            Math.Abs(pp[idxP+2] - pn[idxN+2]) < COL_TOLERANCE) matches++;
                        total++;
                    }
                }
                if (total > 0 && (double)matches / total > 0.8)
                { bestOverlap = overlap; break; }
            }
            return bestOverlap;
        }
        finally { prev.UnlockBits(dp); next.UnlockBits(dn); }
    }

    // ─── 영역 캡처 ────────────────────────────────────────────────────────

    private async Task CaptureRegionAsync(string timestamp, CancellationToken ct)
    {
        // 전체 화면 비트맵을 미리 캡처 (오버레이가 캡처 대상에 나타나지 않도록)
        var bounds = GetAllScreenBounds();
        // The frozen screenshot is both the backdrop shown for selection and the source of the
        // crop, so the result matches what was on screen when capture began.
        using var fullBmp = new System.Drawing.Bitmap(bounds.Width, bounds.Height,
                             System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = System.Drawing.Graphics.FromImage(fullBmp))
            g.CopyFromScreen(bounds.X, bounds.Y, 0, 0, bounds.Size,
                             System.Drawing.CopyPixelOperation.SourceCopy);

        System.Drawing.Rectangle? selected = null;
        // The selection window runs modally on the UI thread and Invoke blocks until it closes;
        // with no current Application, selected stays null and the capture counts as cancelled.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            var win = new RegionSelectWindow(fullBmp, bounds);
            win.ShowDialog();
            // The rectangle is used as-is as a source rectangle in fullBmp's pixel space, where
            // 0,0 is the virtual desktop's top-left corner.
            selected = win.SelectedRect;
        });

        // A selection narrower or shorter than 4 pixels is treated as a cancel.
        if (!selected.HasValue || selected.Value.Width < 4 || selected.Value.Height < 4)
        {
            NotificationService.Notify("TortaRio", "영역 선택이 취소되었습니다.");
            return;
        }

        var r    = selected.Value;
        using var crop = new System.Drawing.Bitmap(r.Width, r.Height,
                             System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = System.Drawing.Graphics.FromImage(crop))
            g.DrawImage(fullBmp, new System.Drawing.Rectangle(0, 0, r.Width, r.Height), r,
                        System.Drawing.GraphicsUnit.Pixel);

        CopyToClipboard(crop);
        NotificationService.Notify("영역 캡처 완료", $"{r.Width}×{r.Height}  ·  클립보드에 복사되었습니다");
        // No other await exists here, so the method completes synchronously.
        await Task.CompletedTask;
    }

    // ─── 클립보드 이미지 복사 ─────────────────────────────────────────────

    private static void CopyToClipboard(System.Drawing.Bitmap bmp)
    {
        // Encodes the bitmap as BMP in memory and decodes it into a WPF image on the UI thread.
        // OnLoad reads the whole stream during EndInit, so disposing the stream afterwards is
        // fine, and Freeze makes the image read-only. Failures are logged and rethrown for
        // CaptureDirectAsync to report; with no Application nothing is copied and no error is
        // raised.
        try
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                using var ms = new System.IO.MemoryStream();
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                ms.Position = 0;
                var img = new BitmapImage();
                img.BeginInit();
                img.StreamSource = ms;
                img.CacheOption  = BitmapCacheOption.OnLoad;
                img.EndInit();
                img.Freeze();
                System.Windows.Clipboard.SetImage(img);
            });
        }
        catch (Exception ex)
        {
            LogService.Warn("클립보드 이미지 복사 실패: " + ex.Message);
            throw;
        }
    }

    // ─── 헬퍼 ────────────────────────────────────────────────────────────

    private static IntPtr GetLauncherHwnd()
    {
        // Looks up the first open WPF window whose type name is "LauncherWindow" on the UI thread;
        // no such window or any exception yields zero, and callers then skip the wait for it to
        // hide.
        try
        {
            IntPtr hwnd = IntPtr.Zero;
            Application.Current?.Dispatcher.Invoke(() =>
            {
                var win = Application.Current.Windows.OfType<Window>()
                    .FirstOrDefault(w => w.GetType().Name == "LauncherWindow");
                if (win != null)
                    hwnd = new System.Windows.Interop.WindowInteropHelper(win).Handle;
            });
            return hwnd;
        }
        catch { return IntPtr.Zero; }
    }

    // ─── P/Invoke ─────────────────────────────────────────────────────────

    private const int SW_RESTORE = 9;
    /// <summary>
    /// Win32 values for the Page Down virtual key, the vertical scroll and key up/down messages,
    /// and the page-down scroll code passed with WM_VSCROLL.
    /// </summary>
    private const byte VK_NEXT = 0x22;
    private const uint WM_VSCROLL = 0x0115;
    private const uint WM_KEYDOWN = 0x0100;
    private const uint WM_KEYUP = 0x0101;
    private const int SB_PAGEDOWN = 3;

    /// <summary>
    /// Field order must match the Win32 RECT layout for GetWindowRect to fill it correctly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool PrintWindow(IntPtr hwnd, IntPtr hdcBlt, uint nFlags);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr child, string className, string? windowText);

    /// <summary>
    /// Table order is the display order for an empty query; each Mode is both the item data and the
    /// switch key in CaptureDirectAsync.
    /// </summary>
    private static readonly (string Mode, string Title, string Desc)[] _options =
    {
        ("region", "영역 선택 캡처", "마우스로 드래그하여 원하는 영역만 캡처  ·  Shift+Enter: 타이머 캡처"),
        ("window", "활성 창 캡처", "런처 호출 전 활성 창만 캡처  ·  Shift+Enter: 타이머 캡처"),
        ("scroll", "스크롤 캡처", "활성 창을 끝까지 스크롤하며 페이지 전체 캡처  ·  Shift+Enter: 타이머 캡처"),
        ("screen", "전체 화면 캡처", "모든 모니터를 포함한 전체 화면  ·  Shift+Enter: 타이머 캡처"),
    };
}
