/*
 * Offers two launcher actions that turn an image into text with the Windows OCR engine. One
 * captures every screen and lets the user drag a rectangle. The other reads an image from the
 * clipboard. Both paths produce a GDI+ Bitmap and pass it to RunOcrOnBitmapAsync. That method
 * saves it as a temporary PNG and decodes it into a SoftwareBitmap for recognition.
 * HandleOcrResult then copies the text to the clipboard, puts a shortened copy into the launcher's
 * input box and shows a notification.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Streams;
using TortaRio.SDK;
using TortaRio.Services;
using TortaRio.Views;
using BitmapEncoder     = System.Windows.Media.Imaging.BitmapEncoder;
using PngBitmapEncoder  = System.Windows.Media.Imaging.PngBitmapEncoder;
using BitmapFrame       = System.Windows.Media.Imaging.BitmapFrame;
using BitmapSource      = System.Windows.Media.Imaging.BitmapSource;
using DrawingRect       = System.Drawing.Rectangle;

namespace TortaRio.Handlers;

/// <summary>
/// OCR — Windows.Media.Ocr (WinRT) 기반 화면 텍스트 추출.
/// 화면 영역 항목   → 화면 영역 드래그 선택 → OCR → 클립보드 + 런처 표시
/// 클립보드 이미지 항목 → 클립보드 이미지 → OCR → 클립보드 + 런처 표시
/// </summary>
public class OcrHandler : IActionHandler
{
    /// <summary>
    /// These values are stored as the launcher items' Data and matched again in ExecuteAsync, so
    /// the two places must agree.
    /// </summary>
    private const string DataRegion    = "__ocr_region__";
    private const string DataClipboard = "__ocr_clipboard__";

    // ─── IActionHandler ────────────────────────────────────────────────────

    public string Prefix => "ocr";

    public PluginMetadata Metadata => new(
        Id:          "OcrExtractor",
        Name:        "OcrExtractor",
        Description: "화면 텍스트 추출 (OCR)",
        Version:     "1.0",
        Author:      "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // Lowercasing has no effect on the match below, which already ignores case. An empty or
        // blank query keeps both items.
        var q = query.Trim().ToLowerInvariant();

        var items = new List<LauncherItem>
        {
            new("화면 영역 텍스트 추출",
                "드래그로 영역을 선택하면 텍스트를 자동으로 인식합니다  ·  F4 단축키 지원",
                null, DataRegion, null, "\uE8D2"),
            new("클립보드 이미지 텍스트 추출",
                "클립보드에 복사된 이미지에서 텍스트를 인식합니다",
                null, DataClipboard, null, "\uE77F"),
        };

        if (!string.IsNullOrEmpty(q))
            items = items.Where(i =>
                i.Title.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                i.Subtitle.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();

        // OCR 지원 여부 확인
        if (OcrEngine.TryCreateFromUserProfileLanguages() is null)
        {
            // When no OCR engine can be created for the user's profile languages, the filtered
            // list is replaced by a single hint item. Its Data is null, so ExecuteAsync's switch
            // matches nothing when it is chosen.
            items.Clear();
            items.Add(new LauncherItem("OCR 기능을 사용할 수 없습니다",
                "Windows 설정 → 언어에서 OCR 지원 언어 팩을 설치하세요", null, null, null, "\uE946"));
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public async Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Any Data other than the two markers, including null, falls through and does nothing.
        switch (item.Data as string)
        {
            case DataRegion:    await ExecuteRegionOcrAsync(ct);    break;
            case DataClipboard: await ExecuteClipboardOcrAsync(ct); break;
        }
    }

    // ─── 영역 선택 OCR ────────────────────────────────────────────────────

    private static async Task ExecuteRegionOcrAsync(CancellationToken ct)
    {
        // 1) 전체 화면 캡처 (RegionSelectWindow 배경용)
        await Task.Delay(180, ct);
        // Both variables are assigned inside the dispatcher lambda and read after the await.
        DrawingRect? selected = null;
        Bitmap? fullBmp = null;
        // Capture and the selection dialog run on the UI thread. ShowDialog blocks until the
        // window closes, so SelectedRect is read only after the user finishes or cancels.
        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var bounds = GetAllScreenBounds();
            // The bitmap covers the union of all monitors. CopyFromScreen maps the virtual-screen
            // point (bounds.X, bounds.Y), which can be negative, to bitmap pixel (0,0).
            fullBmp = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(fullBmp))
                g.CopyFromScreen(bounds.X, bounds.Y, 0, 0, bounds.Size, CopyPixelOperation.SourceCopy);

            var sel = new RegionSelectWindow(fullBmp, bounds);
            sel.ShowDialog();
            selected = sel.SelectedRect;
        });

        // A missing selection or one narrower or shorter than 8 pixels is treated as a cancel. For
        // example, 5×300 is rejected and the full capture is released.
        if (selected is null || selected.Value.Width < 8 || selected.Value.Height < 8)
        {
            fullBmp?.Dispose();
            NotificationService.Notify("TortaRio", "영역 선택이 취소되었습니다.");
            return;
        }

        // 2) 선택 영역 크롭
        var r    = selected.Value;
        var crop = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppArgb);
        try
        {
            // The selection is used as the source rectangle in the full capture's pixel space and
            // copied to the crop's origin at the same size, so there is no scaling.
            using (var g = Graphics.FromImage(crop))
                g.DrawImage(fullBmp!,
                    new DrawingRect(0, 0, r.Width, r.Height),
                    r, GraphicsUnit.Pixel);
            // The full-screen capture is released once the crop holds its own copy, before the OCR
            // await.
            fullBmp?.Dispose();

            // 3) OCR 실행
            var text = await RunOcrOnBitmapAsync(crop);
            // The source label embeds the crop size, e.g. "320×240 영역".
            HandleOcrResult(text, $"{r.Width}×{r.Height} 영역");
        }
        finally
        {
            crop?.Dispose();
        }
    }

    // ─── 클립보드 이미지 OCR ──────────────────────────────────────────────

    private static async Task ExecuteClipboardOcrAsync(CancellationToken ct)
    {
        Bitmap? clipBmp = null;
        // WPF clipboard calls must run on an STA thread, so reading happens through the UI
        // dispatcher.
        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            if (System.Windows.Clipboard.ContainsImage())
            {
                var src = System.Windows.Clipboard.GetImage();
                if (src != null)
                {
                    // The WPF BitmapSource is re-encoded to PNG in memory so GDI+ can load it as a
                    // System.Drawing.Bitmap.
                    var enc = new PngBitmapEncoder();
                    enc.Frames.Add(BitmapFrame.Create(src));
                    using (var ms = new MemoryStream())
                    {
                        enc.Save(ms);
                        ms.Position = 0;
                        // GDI+ needs the stream to stay open for a stream-based Bitmap. Copying
                        // into a new Bitmap detaches it before the MemoryStream is disposed.
                        using (var tmp = new Bitmap(ms))
                            clipBmp = new Bitmap(tmp);
                    }
                }
            }
        });

        // Null here covers both an empty clipboard and a GetImage that returned nothing.
        if (clipBmp is null)
        {
            NotificationService.Notify("TortaRio — OCR", "클립보드에 이미지가 없습니다.");
            return;
        }

        using (clipBmp)
        {
            var text = await RunOcrOnBitmapAsync(clipBmp);
            HandleOcrResult(text, "클립보드 이미지");
        }
    }

    // ─── OCR 공통 ─────────────────────────────────────────────────────────

    /// <summary>Bitmap을 WinRT OCR로 처리해 텍스트를 반환합니다.</summary>
    private static async Task<string?> RunOcrOnBitmapAsync(Bitmap bmp)
    {
        // A null engine returns null, which HandleOcrResult reports as "nothing recognized".
        var engine = OcrEngine.TryCreateFromUserProfileLanguages();
        if (engine is null) return null;

        // Bitmap → 임시 PNG 파일 → SoftwareBitmap
        var tempPath = Path.Combine(Path.GetTempPath(), $"axocr_{Guid.NewGuid():N}.png");
        // The bitmap goes through a uniquely named temp file because StorageFile supplies the
        // WinRT random-access stream that BitmapDecoder requires.
        try
        {
            bmp.Save(tempPath, ImageFormat.Png);
            var storageFile = await StorageFile.GetFileFromPathAsync(tempPath);
            using var stream = await storageFile.OpenAsync(FileAccessMode.Read);
            var decoder = await BitmapDecoder.CreateAsync(stream);
            SoftwareBitmap? softBmp = null;
            SoftwareBitmap? ocrBmp  = null;
            try
            {
                softBmp = await decoder.GetSoftwareBitmapAsync();
                // Bgra8이 아니면 Bgra8로 변환
                ocrBmp = softBmp.BitmapPixelFormat == BitmapPixelFormat.Bgra8
                    ? softBmp
                    : SoftwareBitmap.Convert(softBmp, BitmapPixelFormat.Bgra8);
                var ocrResult = await engine.RecognizeAsync(ocrBmp);
                var text = ocrResult.Text?.Trim();
                // Recognized text longer than 5000 characters is cut to its first 5000.
                if (text?.Length > 5000) text = text[..5000]; // 너무 긴 텍스트 방지
                // Empty or whitespace-only results become null, as for failures.
                return string.IsNullOrWhiteSpace(text) ? null : text;
            }
            finally
            {
                // When no conversion happened, softBmp and ocrBmp are the same object. Skipping it
                // here keeps it from being disposed twice.
                if (softBmp != null && !ReferenceEquals(softBmp, ocrBmp))
                    softBmp?.Dispose();
                ocrBmp?.Dispose();
            }
        }
        catch (Exception ex)
        {
            // Any failure in saving, decoding or recognition is logged and turned into a null
            // result instead of propagating.
            LogService.Warn("OCR 실행 오류: " + ex.Message);
            return null;
        }
        finally
        {
            // The temp file is removed on every path. A failed delete is ignored so it cannot mask
            // the result.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
        }
    }

    /// <summary>OCR 결과 처리: 클립보드 복사 + 런처 표시 + 알림</summary>
    private static void HandleOcrResult(string? text, string source)
    {
        // Null or whitespace text only produces a "not recognized" notification and leaves the
        // clipboard alone.
        if (string.IsNullOrWhiteSpace(text))
        {
            NotificationService.Notify("OCR 완료", $"{source}에서 텍스트를 인식하지 못했습니다.");
            return;
        }

        // 클립보드 복사
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            System.Windows.Clipboard.SetText(text));

        // 런처에 결과 표시
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            // This runs later at Background priority and targets the first open LauncherWindow. If
            // none is open, nothing is shown.
            var launcher = System.Windows.Application.Current?.Windows
                .OfType<LauncherWindow>().FirstOrDefault();
            if (launcher is not null)
            {
                // Only the first 200 characters go into the input box. The clipboard keeps the
                // full text.
                launcher.SetInputText(text.Length > 200 ? text[..200] : text);
                launcher.Show();
            }
        }, System.Windows.Threading.DispatcherPriority.Background);

        // 알림
        var preview = text.Length > 60 ? text[..57].Replace('\n', ' ') + "…" : text.Replace('\n', ' ');
        // Texts over 60 characters are cut to 57 plus an ellipsis. Line feeds become spaces so the
        // preview stays on one line.
        NotificationService.Notify("OCR 완료", $"클립보드 복사됨: {preview}");
        LogService.Info($"OCR 성공 ({source}, {text.Length}자)");
    }

    // ─── 멀티 모니터 경계 ─────────────────────────────────────────────────

    private static DrawingRect GetAllScreenBounds()
    {
        // Union takes the minimum X and Y, so starting from Empty also pulls in the origin. A
        // single monitor at (1920,0,1920,1080) yields (0,0,3840,1080).
        var bounds = DrawingRect.Empty;
        foreach (var s in System.Windows.Forms.Screen.AllScreens)
            bounds = DrawingRect.Union(bounds, s.Bounds);
        return bounds;
    }
}
