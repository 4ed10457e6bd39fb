/*
 * Answers the launcher's "aspect" queries with screen-ratio and resolution results and copies a
 * chosen value to the clipboard. GetItemsAsync trims and splits the query, then tries its forms in
 * a fixed order: two integers, a ratio with an optional dimension, and finally crop. The first
 * form that parses picks one Build* helper, which returns the finished item list. Every copyable
 * item carries a ("copy", text) tuple in its data slot, which ExecuteAsync later unpacks. The
 * static Presets table is shared by the empty-query listing and by the resolution and ratio
 * lookups.
 */
using System.Globalization;
using System.Windows;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>aspect 프리픽스 — 화면 비율·해상도 계산기.</summary>
public class AspectHandler : IActionHandler
{
    /// <summary>
    /// The launcher routes queries with this prefix here.
    /// </summary>
    public string? Prefix => "aspect";
    /// <summary>
    /// A new metadata record is built on each read of the property.
    /// </summary>
    public PluginMetadata Metadata => new("Aspect", "화면 비율·해상도 계산기 — 16:9 · 4:3 · 21:9 · 크롭 영역", "1.0", "Nordwind");

    // 주요 비율과 대표 해상도
    private static readonly AspectPreset[] Presets =
    {
        new("16:9",  "와이드스크린 (모니터·TV·유튜브)",  new[]{(3840,2160),(2560,1440),(1920,1080),(1600,900),(1366,768),(1280,720),(960,540),(854,480),(640,360)}),
        new("4:3",   "전통 CRT·클래식 TV",               new[]{(2048,1536),(1600,1200),(1400,1050),(1280,960),(1024,768),(800,600),(640,480)}),
        new("21:9",  "울트라와이드 시네마",               new[]{(5120,2160),(3440,1440),(2560,1080),(2560,1080),(1280,540)}),
        new("1:1",   "정사각형 (인스타그램·SNS)",         new[]{(4096,4096),(2048,2048),(1080,1080),(720,720),(512,512)}),
        new("9:16",  "세로 (모바일·스토리·릴스)",         new[]{(1080,1920),(720,1280),(540,960),(360,640)}),
        new("3:2",   "DSLR 카메라 (35mm)",               new[]{(6000,4000),(4500,3000),(3000,2000),(1500,1000)}),
        new("2:1",   "시네마 와이드",                    new[]{(4096,2048),(2048,1024),(1920,960)}),
        new("5:4",   "구형 모니터",                      new[]{(1280,1024),(1024,819)}),
        new("2.35:1","영화 시네마스코프",                 new[]{(2560,1090),(1920,817),(1280,544)}),
    };

    /// <summary>
    /// The result is computed synchronously and wrapped in a completed task, so the token is never
    /// checked.
    /// </summary>
    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();
        var list = new List<LauncherItem>();

        // An empty query lists each preset with only its first three resolutions, followed by an
        // ellipsis.
        if (string.IsNullOrWhiteSpace(q))
        {
            list.Add(new LauncherItem("화면 비율·해상도 계산기", "예: aspect 1920 1080  /  aspect 16:9 1280  /  aspect 4:3", null, null, null, "\uE7F4"));
            list.Add(new LauncherItem("── 주요 비율 ──", "", null, null, null, "\uE7F4"));
            foreach (var p in Presets)
                list.Add(new LauncherItem(
                    $"{p.Ratio}  {p.Name}",
                    $"주요 해상도: {string.Join(", ", p.Resolutions.Take(3).Select(r => $"{r.W}×{r.H}"))}…",
                    null, null, null, "\uE7F4"));
            return Task.FromResult<IEnumerable<LauncherItem>>(list);
        }

        // Splitting with RemoveEmptyEntries lets repeated spaces pass. Because the query was
        // already checked for whitespace, parts always has at least one entry.
        var parts = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // 형식1: 숫자 숫자 → 비율 계산
        if (parts.Length >= 2 && int.TryParse(parts[0], out int w1) && int.TryParse(parts[1], out int h1))
        {
            list.AddRange(BuildFromResolution(w1, h1));
            return Task.FromResult<IEnumerable<LauncherItem>>(list);
        }

        // 형식2: 비율 [너비|h 높이] → 해상도 목록
        if (TryParseRatio(parts[0], out int rw, out int rh))
        {
            if (parts.Length >= 2)
            {
                // The dimension counts as a width unless a third token exists and the second is
                // "h", "height" or "높이". For example, "16:9 1280" gives isW true and "16:9 h 720"
                // gives isW false.
                bool isW = parts.Length < 3 || parts[1].ToLowerInvariant() is not ("h" or "height" or "높이");
                // If the chosen token is not an integer, control falls through to the plain ratio
                // listing below instead of an error.
                if (int.TryParse(isW ? parts[1] : parts[2], out int dim))
                {
                    if (isW)
                    {
                        // The height is derived from the reduced ratio. For example, 1280 × 9 / 16
                        // gives 720.
                        int computedH = (int)Math.Round((double)dim * rh / rw);
                        list.AddRange(BuildFromRatioAndDim(rw, rh, dim, computedH));
                    }
                    else
                    {
                        // The width is derived the same way. For example, 720 × 16 / 9 gives 1280.
                        int computedW = (int)Math.Round((double)dim * rw / rh);
                        list.AddRange(BuildFromRatioAndDim(rw, rh, computedW, dim));
                    }
                    return Task.FromResult<IEnumerable<LauncherItem>>(list);
                }
            }
            list.AddRange(BuildFromRatio(rw, rh));
            return Task.FromResult<IEnumerable<LauncherItem>>(list);
        }

        // 형식3: crop [너비] [높이] [비율]
        if (parts[0].ToLowerInvariant() == "crop" && parts.Length >= 4 &&
            int.TryParse(parts[1], out int cw) && int.TryParse(parts[2], out int ch) &&
            TryParseRatio(parts[3], out int cRw, out int cRh))
        {
            list.AddRange(BuildCropItems(cw, ch, cRw, cRh));
            return Task.FromResult<IEnumerable<LauncherItem>>(list);
        }

        list.Add(new LauncherItem("형식 오류", "예: aspect 1920 1080  /  aspect 16:9 1280  /  aspect 16:9 h 720", null, null, null, "\uE783"));
        return Task.FromResult<IEnumerable<LauncherItem>>(list);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Only items whose data is a tuple of "copy" and a string do anything. Header and info
        // items carry null data and are ignored.
        if (item.Data is ("copy", string text))
        {
            try
            {
                // The WPF clipboard is set through the application dispatcher so that the call
                // runs on the UI thread. Any exception from it is turned into a failure notice.
                System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.Clipboard.SetText(text));
                NotificationService.Notify("Aspect", "클립보드에 복사했습니다.");
            }
            catch { NotificationService.Notify("Aspect", "클립보드에 복사하지 못했습니다."); }
        }
        return Task.CompletedTask;
    }

    // ── 해상도 → 비율 ─────────────────────────────────────────────
    private static List<LauncherItem> BuildFromResolution(int w, int h)
    {
        var items = new List<LauncherItem>();
        // Gcd(0, 0) returns 0, so the fallback to 1 keeps the divisions from failing. For
        // 1920×1080, the GCD is 120, giving 16:9 and a decimal of 1.7778.
        int gcd = Gcd(w, h);
        if (gcd == 0) gcd = 1;
        int rw = w / gcd;
        int rh = h / gcd;
        string ratio = $"{rw}:{rh}";
        double dec = (double)w / h;

        items.Add(new LauncherItem(
            $"{w} × {h}  →  비율 {ratio}",
            $"소수 비율: {dec:F4}",
            null, ("copy", ratio), null, "\uE7F4"));

        items.Add(new LauncherItem("비율", ratio, null, ("copy", ratio), null, "\uE7F4"));
        items.Add(new LauncherItem("소수 비율", $"{dec:F4}", null, ("copy", $"{dec:F4}"), null, "\uE7F4"));
        // The product is widened to long because large widths times heights can exceed int range.
        // For example, 1920×1080 shows 2,073,600 px (2.1 MP).
        items.Add(new LauncherItem("픽셀 수", $"{(long)w * h:N0} px ({(long)w * h / 1_000_000.0:F1} MP)", null, null, null, "\uE7F4"));

        // 감지된 비율의 표준 해상도 목록
        var matched = Presets.FirstOrDefault(p => p.Ratio == ratio);
        if (matched != null)
        {
            items.Add(new LauncherItem($"── {matched.Ratio}  {matched.Name} ──", "", null, null, null, "\uE7F4"));
            foreach (var (pw, ph) in matched.Resolutions)
                items.Add(new LauncherItem(
                    $"{pw} × {ph}",
                    FormatPixels(pw, ph),
                    null, ("copy", $"{pw}x{ph}"), null, "\uE7F4"));
        }
        else
        {
            // 비율 미감지 — 원본 크기의 축소·확대 배율 제안
            items.Add(new LauncherItem("── 같은 비율 기타 해상도 ──", "", null, null, null, "\uE7F4"));
            // Each factor scales both sides and is rounded. For example, 1000×700 at 0.25 gives
            // 250×175, and results that round to zero are dropped.
            foreach (var factor in new[] { 0.25, 0.5, 0.75, 1.25, 1.5, 2.0 })
            {
                int sw = (int)Math.Round(w * factor);
                int sh = (int)Math.Round(h * factor);
                if (sw > 0 && sh > 0)
                    items.Add(new LauncherItem(
                        $"{sw} × {sh}  ({factor:P0})",
                        FormatPixels(sw, sh),
                        null, ("copy", $"{sw}x{sh}"), null, "\uE7F4"));
            }
        }

        return items;
    }

    // ── 비율 → 대표 해상도 목록 ──────────────────────────────────
    private static List<LauncherItem> BuildFromRatio(int rw, int rh)
    {
        var items = new List<LauncherItem>();
        // Preset ratios are parsed with the same reduction as the input, so "2.35:1" on both sides
        // becomes 47:20 and matches.
        var matched = Presets.FirstOrDefault(p => TryParseRatio(p.Ratio, out int a, out int b) && a == rw && b == rh);
        if (matched != null)
        {
            items.Add(new LauncherItem(
                $"{matched.Ratio}  {matched.Name}",
                $"주요 해상도 {matched.Resolutions.Length}개",
                null, null, null, "\uE7F4"));

            foreach (var (pw, ph) in matched.Resolutions)
                items.Add(new LauncherItem(
                    $"{pw} × {ph}",
                    FormatPixels(pw, ph),
                    null, ("copy", $"{pw}x{ph}"), null, "\uE7F4"));
        }
        else
        {
            items.Add(new LauncherItem(
                $"{rw}:{rh} 비율",
                "자주 쓰는 너비 기준 해상도",
                null, null, null, "\uE7F4"));
            // Without a preset, heights are derived for fixed common widths. For example, 10:7 at
            // 1920 gives 1344.
            foreach (var w in new[] { 640, 1280, 1920, 2560, 3840 })
            {
                int h = (int)Math.Round((double)w * rh / rw);
                items.Add(new LauncherItem($"{w} × {h}", FormatPixels(w, h), null, ("copy", $"{w}x{h}"), null, "\uE7F4"));
            }
        }
        return items;
    }

    // ── 비율 + 치수 → 단일 계산 결과 ────────────────────────────
    private static List<LauncherItem> BuildFromRatioAndDim(int rw, int rh, int w, int h)
    {
        var items = new List<LauncherItem>();
        // The values arrive already resolved, one computed by the caller, so this method only
        // formats them.
        string label = $"{rw}:{rh}  →  {w} × {h}";
        items.Add(new LauncherItem(label, $"픽셀 {(long)w * h:N0}  · Enter 복사", null, ("copy", $"{w}x{h}"), null, "\uE7F4"));
        items.Add(new LauncherItem("너비", $"{w} px", null, ("copy", $"{w}"), null, "\uE7F4"));
        items.Add(new LauncherItem("높이", $"{h} px", null, ("copy", $"{h}"), null, "\uE7F4"));
        items.Add(new LauncherItem("CSS", $"{w}px × {h}px", null, ("copy", $"{w}px × {h}px"), null, "\uE7F4"));
        items.Add(new LauncherItem("w×h", $"{w}x{h}", null, ("copy", $"{w}x{h}"), null, "\uE7F4"));
        return items;
    }

    // ── 크롭 영역 계산 ────────────────────────────────────────────
    private static List<LauncherItem> BuildCropItems(int srcW, int srcH, int cRw, int cRh)
    {
        var items = new List<LauncherItem>();
        double srcRatio = (double)srcW / srcH;
        double cropRatio = (double)cRw / cRh;

        int cropW, cropH, offsetX, offsetY;
        // The crop keeps the full side that limits it and centres the cut on the other axis. For
        // example, 1920×1080 to 4:3 gives 1440×1080 with an X offset of 240.
        if (srcRatio > cropRatio)
        {
            // 소스가 더 넓음 → 좌우 제거
            cropH = srcH;
            cropW = (int)Math.Round(srcH * cropRatio);
            // Integer halving drops an odd leftover pixel, putting it on the right or bottom edge.
            offsetX = (srcW - cropW) / 2;
            offsetY = 0;
        }
        else
        {
            // 소스가 더 높음 → 상하 제거
            cropW = srcW;
            cropH = (int)Math.Round(srcW / cropRatio);
            offsetX = 0;
            offsetY = (srcH - cropH) / 2;
        }

        items.Add(new LauncherItem($"크롭: {srcW}×{srcH} → {cRw}:{cRh}", $"크롭 영역: {cropW}×{cropH}  오프셋: ({offsetX},{offsetY})",
            null, ("copy", $"{cropW}x{cropH}"), null, "\uE7F4"));
        items.Add(new LauncherItem("크롭 크기", $"{cropW} × {cropH}", null, ("copy", $"{cropW}x{cropH}"), null, "\uE7F4"));
        items.Add(new LauncherItem("X 오프셋",  $"{offsetX} px", null, ("copy", $"{offsetX}"), null, "\uE7F4"));
        items.Add(new LauncherItem("Y 오프셋",  $"{offsetY} px", null, ("copy", $"{offsetY}"), null, "\uE7F4"));
        // The text follows FFmpeg's crop filter order: width, height, x, y.
        items.Add(new LauncherItem("FFmpeg crop", $"crop={cropW}:{cropH}:{offsetX}:{offsetY}",
            null, ("copy", $"crop={cropW}:{cropH}:{offsetX}:{offsetY}"), null, "\uE7F4"));
        return items;
    }

    // ── 파싱 헬퍼 ─────────────────────────────────────────────────
    private static bool TryParseRatio(string s, out int rw, out int rh)
    {
        rw = rh = 0;
        // ':' takes priority over '/', so both "16:9" and "16/9" are accepted. Any other text is
        // not a ratio.
        char sep = s.Contains(':') ? ':' : s.Contains('/') ? '/' : '\0';
        if (sep == '\0') return false;
        var parts = s.Split(sep);
        if (parts.Length != 2) return false;
        if (double.TryParse(parts[0], NumberStyles.Any, CultureInfo.InvariantCulture, out double a) &&
            double.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out double b))
        {
            // 소수 비율을 정수 쌍으로 변환한 뒤 약분
            rw = (int)Math.Round(a * 100);
            rh = (int)Math.Round(b * 100);
            // Zero or negative sides are rejected, so later divisions by rw or rh never divide by
            // zero here.
            if (rw > 0 && rh > 0)
            {
                int g = Gcd(rw, rh);
                rw /= g;
                rh /= g;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// This is the recursive Euclidean algorithm, and it returns a when b is 0.
    /// </summary>
    private static int Gcd(int a, int b) => b == 0 ? a : Gcd(b, a % b);

    private static string FormatPixels(int w, int h)
    {
        // Widening to long avoids int overflow before the division.
        double mp = (long)w * h / 1_000_000.0;
        return $"{(long)w * h:N0} px  ({mp:F1} MP)";
    }

    /// <summary>
    /// Ratio holds the display text that is compared literally or parsed, and Resolutions is listed
    /// in descending size.
    /// </summary>
    private record AspectPreset(string Ratio, string Name, (int W, int H)[] Resolutions);
}
