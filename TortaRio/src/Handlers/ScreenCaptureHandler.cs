/*
 * Takes a screenshot and puts it on the clipboard. GetItemsAsync lists four capture modes,
 * filtered by the typed query, and GetDelayItems offers 3, 5 and 10 second timer variants. The
 * chosen item's Data string reaches ExecuteAsync, which waits briefly or counts down, then passes
 * the mode to CaptureDirectAsync. Each mode builds a Bitmap from one source: the whole virtual
 * desktop, the window WindowTracker recorded before the launcher opened, a series of scrolled
 * frames stitched by overlap, or a region cut from a frozen screenshot. CopyToClipboard then
 * converts the Bitmap on the WPF dispatcher thread, and a notice follows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using TortaRio.Services;
using TortaRio.SDK;
using TortaRio.Views;

namespace TortaRio.Handlers;

public class ScreenCaptureHandler : IActionHandler
{
    /// <summary>
    /// Read on every access of Prefix and ScrollDelayMs, so settings changes apply without
    /// re-creating the handler.
    /// </summary>
    private readonly SettingsService _settings;

    public ScreenCaptureHandler(SettingsService settings) => _settings = settings;

    /// <summary>
    /// A blank or whitespace prefix falls back to "cap"; otherwise it is trimmed, so " shot "
    /// becomes "shot".
    /// </summary>
    public string Prefix => string.IsNullOrWhiteSpace(_settings.Settings.ScreenCapture.Prefix)
        ? "cap" : _settings.Settings.ScreenCapture.Prefix.Trim();
    public PluginMetadata Metadata => new("ScreenCapture", "화면 캡처 — cap screen/window/scroll/region", "1.0", "AX", null);

    // ── 아이템 목록 ────────────────────────────────────────────────────────

    private static readonly (string key, string name, string desc)[] _options =
    {
        ("region", "영역 선택 캡처", "마우스로 드래그하여 원하는 영역만 캡처  ·  Shift+Enter: 타이머 캡처"),
        ("window", "활성 창 캡처",   "런처 호출 전 활성 창만 캡처  ·  Shift+Enter: 타이머 캡처"),
        ("scroll", "스크롤 캡처",    "활성 창을 끝까지 스크롤하며 페이지 전체 캡처  ·  Shift+Enter: 타이머 캡처"),
        ("screen", "전체 화면 캡처", "모든 모니터를 포함한 전체 화면  ·  Shift+Enter: 타이머 캡처"),
    };

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // Lowercased so that typing "Region" still matches the key "region".
        var q = query.Trim().ToLowerInvariant();
        var saveHint = "클립보드에 복사";

        // A mode matches when its key starts with the query or its display name contains it; "s"
        // keeps both "scroll" and "screen".
        var filtered = string.IsNullOrWhiteSpace(q)
            ? _options
            : System.Linq.Enumerable.Where(_options, o => o.key.StartsWith(q) || o.name.Contains(q));

        // The option key goes into Data, and that is the string ExecuteAsync later switches on.
        var results = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(filtered, o => new LauncherItem(
            o.name, $"{o.desc}  ·  {saveHint}", null, o.key, Symbol: "\uE722")));

        // When nothing matches, a hint item with null Data is added, and ExecuteAsync returns at
        // once for it.
        if (!System.Linq.Enumerable.Any(results))
            results.Add(new LauncherItem($"알 수 없는 캡처 모드: {q}", "screen / window / scroll / region", null, null, Symbol: "\uE7BA"));

        return Task.FromResult<IEnumerable<LauncherItem>>(results);
    }

    /// <summary>Shift+Enter 컨텍스트: 타이머 캡처 옵션.</summary>
    public IEnumerable<LauncherItem> GetDelayItems(string mode)
    {
        // For an unknown mode FirstOrDefault yields the default tuple, whose name is null, so the
        // raw mode string is shown instead.
        var name = System.Linq.Enumerable.FirstOrDefault(_options, o => o.key == mode).name ?? mode;
        // The Data format "delay:{mode}:{seconds}" is split back apart in ExecuteAsync.
        return new[]
        {
            new LauncherItem($"3초 후 {name}", "Shift+Enter로 지연 캡처", null, $"delay:{mode}:3", Symbol: "\uE916"),
            new LauncherItem($"5초 후 {name}", "Shift+Enter로 지연 캡처", null, $"delay:{mode}:5", Symbol: "\uE916"),
            new LauncherItem($"10초 후 {name}", "Shift+Enter로 지연 캡처", null, $"delay:{mode}:10", Symbol: "\uE916"),
        };
    }

    // ── 캡처 실행 ──────────────────────────────────────────────────────────

    public async Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is not string mode) return;

        // 지연 캡처 — delay:{mode}:{seconds}
        if (mode.StartsWith("delay:"))
        {
            // "delay:window:5" splits into three parts, giving mode "window" and 5 seconds.
            var parts = mode.Split(':');
            // Any other shape falls through to the immediate path with the whole string as the
            // mode, and the switch in CaptureDirectAsync then matches no case.
            if (parts.Length == 3 && int.TryParse(parts[2], out var delaySec))
            {
                await ExecuteDelayedCaptureAsync(parts[1], delaySec, ct);
                return;
            }
        }

        // A cancellation during this wait throws to the caller, because the catch in
        // CaptureDirectAsync is not yet active.
        await Task.Delay(150, ct); // 런처 닫힘 대기
        await CaptureDirectAsync(mode, ct);
    }

    /// <summary>N초 대기 후 캡처 실행.</summary>
    private async Task ExecuteDelayedCaptureAsync(string mode, int delaySec, CancellationToken ct)
    {
        // The 200 ms settle comes before the countdown, so a 5 second item captures after about
        // 5.2 s.
        await Task.Delay(200, ct); // 런처 닫힘 대기
        // One 1-second delay per remaining second; zero or a negative value skips the loop and
        // captures right after the settle.
        for (var i = delaySec; i > 0; i--)
        {
            // Checked each tick, so cancelling stops the countdown before the next second starts.
            ct.ThrowIfCancellationRequested();
            await Task.Delay(1000, ct);
        }
        await CaptureDirectAsync(mode, ct);
    }

    /// <summary>캡처 모드 직접 실행. 타이머 캡처와 DeepLink(cap:*) 모두 사용.</summary>
    public async Task CaptureDirectAsync(string mode, CancellationToken ct = default)
    {
        // Exceptions from every mode are logged and shown as a failure notice, including a
        // cancellation raised inside the scroll loop or during the region wait.
        try
        {
            var timestamp = System.DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // An unrecognised mode matches no case, so nothing is captured and no notice appears.
            switch (mode)
            {
                case "region": await CaptureRegionAsync(timestamp, ct);  break;
                case "window": await CaptureWindowAsync(timestamp);      break;
                case "scroll": await CaptureScrollAsync(timestamp, ct);  break;
                case "screen": await CaptureScreenAsync(timestamp);      break;
            }
        }
        catch (System.Exception ex)
        {
            LogService.Error("캡처 실패: " + ex.Message);
            NotificationService.Notify("TortaRio", "캡처 실패: " + ex.Message);
        }
    }

    /// <summary>스크롤 캡처 프레임 간 지연(ms). 설정값 사용, 최소 50ms 보장.</summary>
    internal int ScrollDelayMs => System.Math.Max(50, _settings.Settings.ScreenCapture.ScrollDelayMs);

    // ── 전체 화면 캡처 ────────────────────────────────────────────────────

    private async Task CaptureScreenAsync(string timestamp)
    {
        // Bounds can start at negative coordinates when a monitor sits left of or above the
        // primary; the copy takes them as source coordinates and draws at 0,0.
        var bounds = GetAllScreenBounds();
        using var bmp = new System.Drawing.Bitmap(bounds.Width, bounds.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = System.Drawing.Graphics.FromImage(bmp);
        g.CopyFromScreen(bounds.X, bounds.Y, 0, 0, bounds.Size, System.Drawing.CopyPixelOperation.SourceCopy);
        CopyToClipboard(bmp);
        await Task.Delay(10);
        NotificationService.Notify("화면 캡처 완료", "클립보드에 복사되었습니다");
    }

    // ── 활성 창 캡처 ──────────────────────────────────────────────────────

    private async Task CaptureWindowAsync(string timestamp)
    {
        // A zero handle or a window that no longer exists ends with a notice instead of capturing.
        var hwnd = WindowTracker.PreviousWindow;
        if (hwnd == IntPtr.Zero || !IsWindow(hwnd))
        {
            NotificationService.Notify("TortaRio", "캡처할 창이 없습니다. 런처 호출 전 창을 확인하세요.");
            return;
        }

        // Polls at most 10 times, 50 ms apart, about 500 ms, for the launcher to hide, then
        // continues even if it is still visible.
        var launcherHwnd = GetLauncherHwnd();
        if (launcherHwnd != IntPtr.Zero)
            for (int i = 0; i < 10 && IsWindowVisible(launcherHwnd); i++) await Task.Delay(50);

        // Restoring first gives a minimized window a real rectangle; the 150 ms delay lets it
        // repaint before capture.
        ShowWindow(hwnd, SW_RESTORE); SetForegroundWindow(hwnd);
        await Task.Delay(150);

        // The rectangle is in screen coordinates and is used both for the size and for the
        // CopyFromScreen fallback.
        if (!GetWindowRect(hwnd, out var rect)) return;
        var w = rect.right - rect.left;
        var h = rect.bottom - rect.top;
        if (w <= 0 || h <= 0) return;

        // CopyToClipboard encodes the bitmap synchronously, so disposing it at the end of this
        // method follows that copy.
        using var bmp = CaptureWindow(hwnd, w, h, rect);
        CopyToClipboard(bmp);
        NotificationService.Notify("창 캡처 완료", "클립보드에 복사되었습니다");
    }

    // ── 스크롤 캡처 ───────────────────────────────────────────────────────

    private async Task CaptureScrollAsync(string timestamp, CancellationToken ct)
    {
        var hwnd = WindowTracker.PreviousWindow;
        if (hwnd == IntPtr.Zero || !IsWindow(hwnd))
        {
            NotificationService.Notify("TortaRio", "캡처할 창이 없습니다."); return;
        }

        var launcherHwnd = GetLauncherHwnd();
        if (launcherHwnd != IntPtr.Zero)
            for (int i = 0; i < 10 && IsWindowVisible(launcherHwnd); i++) await Task.Delay(50, ct);

        ShowWindow(hwnd, SW_RESTORE); SetForegroundWindow(hwnd);
        await Task.Delay(200, ct);

        if (!GetWindowRect(hwnd, out var rect)) return;
        var w = rect.right - rect.left;
        var h = rect.bottom - rect.top;
        if (w <= 0 || h <= 0) return;

        // A known child class receives WM_VSCROLL page-down messages; with none found, Page Down
        // key messages go to the top-level window.
        var scrollTarget = FindScrollableChild(hwnd);
        var frames = new List<Bitmap>();
        try
        {
        // Every frame uses the original w and h, so AreSimilar always compares equal sizes.
        frames.Add(CaptureWindow(hwnd, w, h, rect));

        // 프레임 캡처: 최대 14회 스크롤
        for (int i = 0; i < 14; i++)
        {
            // At most 14 scrolls, giving at most 15 frames; the loop stops earlier once the page
            // stops changing.
            ct.ThrowIfCancellationRequested();
            if (scrollTarget != IntPtr.Zero)
                SendMessage(scrollTarget, WM_VSCROLL, new IntPtr(SB_PAGEDOWN), IntPtr.Zero);
            else
                SendPageDown(hwnd);

            // Gives the target time to repaint after scrolling; ScrollDelayMs is never below 50.
            await Task.Delay(ScrollDelayMs, ct);

            // The rectangle is re-read each pass because the window may move, but its size stays
            // at the first w and h.
            if (!GetWindowRect(hwnd, out var newRect)) break;
            var frame = CaptureWindow(hwnd, w, h, newRect);

            // When the bottom fifth of a new frame matches the previous frame, scrolling has
            // reached the end, so the duplicate is dropped.
            if (frames.Count > 0 && AreSimilar(frames[frames.Count - 1], frame)) { frame.Dispose(); break; }
            frames.Add(frame);
        }

        // Stitching reads the frames, so they are disposed only after it finishes.
        using var stitched = StitchFrames(frames, h);
        foreach (var f in frames) f.Dispose();
        CopyToClipboard(stitched);
        NotificationService.Notify("스크롤 캡처 완료", $"{stitched.Height}px  ·  클립보드에 복사되었습니다");
        }
        finally { foreach (var f in frames) f.Dispose(); }
    }

    // ── 헬퍼 메서드 ───────────────────────────────────────────────────────

    /// <summary>창을 캡처해 비트맵 반환. PrintWindow 우선, 실패 시 화면 좌표 복사.</summary>
    private static Bitmap CaptureWindow(IntPtr hwnd, int w, int h, RECT rect)
    {
        // The caller owns the returned bitmap and must dispose it.
        var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = System.Drawing.Graphics.FromImage(bmp);
        var hdc = g.GetHdc();
        // PrintWindow asks the window to draw itself, so covered content is still captured; the
        // screen-copy fallback takes whatever is on top at that rectangle.
        var success = PrintWindow(hwnd, hdc, 0x02); // PW_RENDERFULLCONTENT
        // The HDC must be released before the Graphics is used again, because GDI+ refuses drawing
        // calls while its HDC is held.
        g.ReleaseHdc(hdc);
        if (!success)
        {
            g.CopyFromScreen(rect.left, rect.top, 0, 0, new System.Drawing.Size(w, h),
                System.Drawing.CopyPixelOperation.SourceCopy);
        }
        return bmp;
    }

    /// <summary>모든 모니터를 포함한 전체 화면 bounds.</summary>
    private static System.Drawing.Rectangle GetAllScreenBounds()
    {
        // Example: a 1920×1080 primary at 0,0 and a 1280×1024 monitor at -1280,0 give minX -1280,
        // minY 0, maxX 1920, maxY 1080, so the rectangle is (-1280, 0, 3200, 1080).
        var screens = System.Windows.Forms.Screen.AllScreens;
        var minX = System.Linq.Enumerable.Min(screens, s => s.Bounds.X);
        var minY = System.Linq.Enumerable.Min(screens, s => s.Bounds.Y);
        var maxX = System.Linq.Enumerable.Max(screens, s => s.Bounds.Right);
        var maxY = System.Linq.Enumerable.Max(screens, s => s.Bounds.Bottom);
        return new System.Drawing.Rectangle(minX, minY, maxX - minX, maxY - minY);
    }

    /// <summary>스크롤 가능한 자식 창 탐색 (Chrome/Firefox/Office/IE 지원).</summary>
    private static IntPtr FindScrollableChild(IntPtr hwnd)
    {
        // Class names are tried in list order and the first direct child found wins; FindWindowEx
        // with a parent searches only immediate children.
        foreach (var cls in new[] { "Internet Explorer_Server", "Chrome_RenderWidgetHostHWND",
            "MozillaWindowClass", "RichEdit20W", "RICHEDIT50W", "TextBox", "EDIT" })
        {
            var child = FindWindowEx(hwnd, IntPtr.Zero, cls, null);
            if (child != IntPtr.Zero) return child;
        }
        return IntPtr.Zero;
    }

    /// <summary>창에 Page Down 키 입력 전송.</summary>
    private static void SendPageDown(IntPtr hwnd)
    {
        // SendMessage waits for the window procedure each time; a window that ignores these keys
        // simply does not scroll.
        SendMessage(hwnd, WM_KEYDOWN, new IntPtr(VK_NEXT), IntPtr.Zero);
        SendMessage(hwnd, WM_KEYUP, new IntPtr(VK_NEXT), IntPtr.Zero);
    }

    /// <summary>하단 섹션 픽셀 샘플링으로 두 프레임 유사도 비교.</summary>
    private static unsafe bool AreSimilar(Bitmap a, Bitmap b)
    {
        // Frames of different sizes are never called similar.
        if (a.Width != b.Width || a.Height != b.Height) return false;
        // Only the bottom 20% is compared: a height of 1000 gives compareHeight 800 and a 200-row
        // band.
        int compareHeight = (int)(a.Height * 0.8);
        var rectA = new System.Drawing.Rectangle(0, compareHeight, a.Width, a.Height - compareHeight);
        // Identical to rectA because the sizes were already checked equal.
        var rectB = new System.Drawing.Rectangle(0, compareHeight, a.Width, a.Height - compareHeight);
        var bdA = a.LockBits(rectA, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        var bdB = b.LockBits(rectB, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            int matched = 0, total = 0;
            // One stride serves both buffers because both frames share width and pixel format.
            int stride = bdA.Stride;
            int stepX = 16;
            int stepY = 8;
            byte* pA = (byte*)bdA.Scan0.ToPointer();
            byte* pB = (byte*)bdB.Scan0.ToPointer();
            // Every 8th row and 16th column is sampled: a 200×1600 band gives 25 rows by 100
            // columns, 2500 samples.
            for (int sy = 0; sy < (a.Height - compareHeight) / stepY + 1; sy++)
            {
                int y = sy * stepY;
                if (y >= a.Height - compareHeight) break;
                for (int sx = 0; sx < a.Width / stepX + 1; sx++)
                {
                    int x = sx * stepX;
                    if (x >= a.Width) break;
                    // Offsets count from the band's first row, because Scan0 points to the top of
                    // the locked rectangle.
                    int off = y * stride + x * 4;
                    // BGRA32에서 R=off+2, G=off+1, B=off+0
                    if (Math.Abs(pA[off] - pB[off]) < 5          // B
                        && Math.Abs(pA[off + 1] - pB[off + 1]) < 5  // G
                        && Math.Abs(pA[off + 2] - pB[off + 2]) < 5) matched++; // R
                    total++;
                }
            }
            // Counts as similar when over 97% of samples differ by less than 5 in each of B, G and
            // R; alpha is ignored.
            return total > 0 && (double)matched / total > 0.97;
        }
        finally { a.UnlockBits(bdA); b.UnlockBits(bdB); }
    }

    /// <summary>스크롤 프레임을 하단 이동량 기준으로 스티치.</summary>
    private static Bitmap StitchFrames(List<Bitmap> frames, int windowHeight)
    {
        // No frames give a 1×1 placeholder; a single frame is copied so the caller can still
        // dispose the originals.
        if (frames.Count == 0) return new Bitmap(1, 1);
        if (frames.Count == 1) return new Bitmap(frames[0]);

        int width = frames[0].Width;
        var overlaps = new List<int>();
        var drawnHeights = new List<int>();
        // The first frame counts at full height, and each later frame adds windowHeight minus its
        // scroll amount.
        int totalHeight = windowHeight;

        for (int i = 1; i < frames.Count; i++)
        {
            int overlap = FindOverlap(frames[i - 1], frames[i]);
            // The overlap is used as the rows skipped at the top of the next frame; 0 falls back
            // to a fifth of the height. With a height of 1000, overlap 700 draws 300 rows, and
            // overlap 0 draws 800.
            int scrollAmount = overlap > 0 ? overlap : windowHeight / 5;
            int drawHeight = windowHeight - scrollAmount;
            // Keeps each slice positive: a height of 1000 would then draw 250 rows starting at row
            // 750.
            if (drawHeight <= 0) { drawHeight = windowHeight / 4; scrollAmount = windowHeight - drawHeight; }
            overlaps.Add(scrollAmount);
            drawnHeights.Add(drawHeight);
            totalHeight += drawHeight;
        }

        var result = new Bitmap(width, totalHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = System.Drawing.Graphics.FromImage(result);
        g.DrawImage(frames[0], 0, 0, width, windowHeight);

        int destY = windowHeight;
        for (int i = 1; i < frames.Count; i++)
        {
            // Each slice is taken from row srcY of its frame and placed directly below the
            // previous slice.
            int srcY = overlaps[i - 1];
            int drawH = drawnHeights[i - 1];
            var srcRect = new System.Drawing.Rectangle(0, srcY, width, drawH);
            var dstRect = new System.Drawing.Rectangle(0, destY, width, drawH);
            g.DrawImage(frames[i], dstRect, srcRect, System.Drawing.GraphicsUnit.Pixel);
            destY += drawH;
        }
        return result;
    }

    /// <summary>두 프레임 간 하단 영역 겹침 픽셀 수 탐색.</summary>
    private static unsafe int FindOverlap(Bitmap prev, Bitmap next)
    {
        // The narrower width bounds the column scan so neither buffer is read past its width.
        int w = Math.Min(prev.Width, next.Width);
        int h = prev.Height;
        // Frames under 16 px in either dimension report no overlap, so StitchFrames uses its
        // fallback.
        if (h < 16 || w < 16) return 0;

        // Candidates start at 70% of the height and shrink by 2 down to 10; the first that passes
        // wins, so the largest matching overlap is chosen.
        int compareHeight = (int)(h * 0.7);
        var rectPrev = new System.Drawing.Rectangle(0, 0, prev.Width, prev.Height);
        var rectNext = new System.Drawing.Rectangle(0, 0, next.Width, next.Height);
        var bdPrev = prev.LockBits(rectPrev, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        var bdNext = next.LockBits(rectNext, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            int strideP = bdPrev.Stride;
            int strideN = bdNext.Stride;
            int bestOverlap = 0;
            byte* pP = (byte*)bdPrev.Scan0.ToPointer();
            byte* pN = (byte*)bdNext.Scan0.ToPointer();

            for (int overlap = compareHeight; overlap > 8; overlap -= 2)
            {
                int prevStart = h - overlap;
                if (prevStart < 0) continue;
                int matchCount = 0, totalCount = 0;
                // Eight rows are spread across each candidate band. For overlap 700 on height
                // 1000, the step is 87: previous rows run 300, 387, … 909 and next rows 0, 87, …
                // 609.
                int sampleStep = Math.Max(1, overlap / 8);
                int stepX = 12;
                for (int row = 0; row < 8; row++)
                {
                    int prevRow = prevStart + row * sampleStep;
                    int nextRow = row * sampleStep;
                    if (prevRow >= h || nextRow >= next.Height) continue;
                    // Columns run from 4 to w−5 every 12 px, skipping 4-pixel edges.
                    for (int x = 4; x < w - 4; x += stepX)
                    {
                        int offP = prevRow * strideP + x * 4;
                        int offN = nextRow * strideN + x * 4;
                        // Offsets at or beyond the end of either locked buffer are skipped rather
                        // than read.
                        if (offP + 2 >= prev.Height * strideP) continue;
                        if (offN + 2 >= next.Height * strideN) continue;
                        // BGRA: R=+2, G=+1, B=+0
                        if (Math.Abs(pP[offP] - pN[offN]) < 10         // B
                            && Math.Abs(pP[offP + 1] - pN[offN + 1]) < 10  // G
                            && Math.Abs(pP[offP + 2] - pN[offN + 2]) < 10) matchCount++; // R
                        totalCount++;
                    }
                }
                // Accepted when over 80% of samples differ by less than 10 per channel.
                if (totalCount > 0 && (double)matchCount / totalCount > 0.80)
                {
                    bestOverlap = overlap;
                    break;
                }
            }
            // 0 means no candidate passed.
            return bestOverlap;
        }
        finally { prev.UnlockBits(bdPrev); next.UnlockBits(bdNext); }
    }

    // ── 영역 선택 캡처 ────────────────────────────────────────────────────

    private async Task CaptureRegionAsync(string timestamp, CancellationToken ct)
    {
        // 캡처 전에 현재 화면 스냅샷 확보
        var bounds = GetAllScreenBounds();
        // The snapshot is taken before the overlay opens, so the overlay never appears in it and
        // the selection is cut from this frozen image.
        using var fullBmp = new System.Drawing.Bitmap(bounds.Width, bounds.Height,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = System.Drawing.Graphics.FromImage(fullBmp))
            g.CopyFromScreen(bounds.X, bounds.Y, 0, 0, bounds.Size,
                System.Drawing.CopyPixelOperation.SourceCopy);

        // RegionSelectWindow — 화면 위에 dim 오버레이 표시, 드래그로 선택
        System.Drawing.Rectangle? selected = null;
        // Invoke blocks this task until the modal dialog closes; without an Application, selected
        // stays null and the cancel notice is shown.
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            var win = new RegionSelectWindow(fullBmp, bounds);
            win.ShowDialog();
            // Used directly as a source rectangle in fullBmp, so it is treated as pixel
            // coordinates of the snapshot, not screen coordinates.
            selected = win.SelectedRect;
        });

        // Null, or narrower or shorter than 4 px, counts as a cancelled selection.
        if (selected is not { Width: >= 4, Height: >= 4 })
        {
            NotificationService.Notify("TortaRio", "영역 선택이 취소되었습니다.");
            return;
        }

        var r = selected.Value;
        using var crop = new System.Drawing.Bitmap(r.Width, r.Height,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = System.Drawing.Graphics.FromImage(crop))
            g.DrawImage(fullBmp,
                new System.Drawing.Rectangle(0, 0, r.Width, r.Height),
                r, System.Drawing.GraphicsUnit.Pixel);

        CopyToClipboard(crop);
        NotificationService.Notify("영역 캡처 완료",
            $"{r.Width}×{r.Height}  ·  클립보드에 복사되었습니다");
        // Nothing else here is awaited; this keeps the async signature the switch expects.
        await Task.CompletedTask;
    }

    // ── 클립보드 헬퍼 ────────────────────────────────────────────────────

    /// <summary>캡처된 이미지를 WPF 클립보드에 복사.</summary>
    private static void CopyToClipboard(System.Drawing.Bitmap bmp)
    {
        try
        {
            // Invoke runs on the UI thread and blocks until the copy finishes, so the caller may
            // dispose bmp right after. With no Application, nothing is copied yet the caller still
            // shows its notice.
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                using var ms = new System.IO.MemoryStream();
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                ms.Position = 0;
                var bitmapSource = new System.Windows.Media.Imaging.BitmapImage();
                bitmapSource.BeginInit();
                bitmapSource.StreamSource = ms;
                // OnLoad decodes everything during EndInit, so the stream can be disposed when the
                // lambda ends; Freeze lets the frozen image be used across threads.
                bitmapSource.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmapSource.EndInit();
                bitmapSource.Freeze();
                System.Windows.Clipboard.SetImage(bitmapSource);
            });
        }
        catch (System.Exception ex)
        {
            // Failures are logged and rethrown, so CaptureDirectAsync shows a failure notice.
            TortaRio.Services.LogService.Warn("클립보드 이미지 복사 실패: " + ex.Message);
            throw;
        }
    }

    // ── WIN32 P/Invoke ────────────────────────────────────────────────────

    private static IntPtr GetLauncherHwnd()
    {
        try
        {
            IntPtr hwnd = IntPtr.Zero;
            // Application.Windows is read on the UI thread; the launcher is found by its type name
            // string, so renaming that type makes this return zero.
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                var win = System.Linq.Enumerable.FirstOrDefault(
                    System.Linq.Enumerable.OfType<System.Windows.Window>(System.Windows.Application.Current.Windows),
                    w => w.GetType().Name == "LauncherWindow");
                if (win != null) hwnd = new System.Windows.Interop.WindowInteropHelper(win).Handle;
            });
            // Zero when no launcher window exists, and callers then skip the hide wait.
            return hwnd;
        }
        catch (System.Exception) { }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Sequential layout keeps the four ints in the order GetWindowRect fills them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int left, top, right, bottom; }

    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);
    [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")] private static extern bool PrintWindow(IntPtr hwnd, IntPtr hdcBlt, uint nFlags);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
    /// <summary>
    /// Unicode marshalling passes the class-name strings as UTF-16 to the wide-character API.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr child, string? className, string? windowText);

    private const int SW_RESTORE = 9;
    private const byte VK_NEXT = 0x22;       // Page Down
    private const uint WM_VSCROLL = 0x0115;  // 스크롤 메시지
    private const uint WM_KEYDOWN = 0x0100;  // 키 입력 메시지
    private const uint WM_KEYUP = 0x0101;    // 키 입력 메시지
    private const int SB_PAGEDOWN = 3;       // 스크롤 액션 코드
}
