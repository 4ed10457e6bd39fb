/*
 * Turns the text after "qr" into a QR code PNG that is copied to the clipboard or saved as a file.
 * GetItemsAsync only previews: a leading "save " switches to save mode, and the chosen item's Data
 * carries the action and the text. ExecuteAsync then builds the PNG bytes via GenerateQrPng and
 * either writes them to the temp folder and shows the file in Explorer, or decodes them into a
 * frozen bitmap that is placed on the clipboard on the UI thread. Any failure becomes a
 * notification.
 */
using TortaRio.SDK;
using TortaRio.Services;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Imaging;
using QRCoder;

namespace TortaRio.Handlers;

/// <summary>
/// QR 코드 생성 핸들러. "qr" 프리픽스로 텍스트/URL → QR PNG 클립보드 복사.
/// </summary>
public class QrHandler : IActionHandler
{
    public string Prefix => "qr";
    public PluginMetadata Metadata => new("QR 코드", "QR 코드 생성 — 텍스트/URL → 클립보드 PNG 복사", "1.0", "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();
        var items = new List<LauncherItem>();

        if (string.IsNullOrWhiteSpace(q))
        {
            items.Add(new LauncherItem(
                "QR 코드 생성",
                "qr {텍스트 또는 URL}  →  Enter: QR PNG 클립보드 복사",
                Symbol: "\uE8C8"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // save 키워드 처리
        var saveMode = false;
        var text = q;
        // The trailing space is required, and q is already trimmed, so a query of just "save" is
        // encoded as the text "save".
        if (q.StartsWith("save ", StringComparison.OrdinalIgnoreCase))
        {
            saveMode = true;
            text = q["save ".Length..].Trim();
        }

        if (string.IsNullOrWhiteSpace(text))
        {
            items.Add(new LauncherItem("QR 생성할 텍스트를 입력하세요",
                "qr {텍스트} 또는 qr save {텍스트}", Symbol: "\uE8C8"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // Shown only as information; UTF-8 length differs from character count, e.g. "한" counts as
        // 3 bytes.
        var byteCount = System.Text.Encoding.UTF8.GetByteCount(text);
        // An absolute URI only changes the label; URLs and plain text are encoded the same way.
        var isUrl = Uri.TryCreate(text, UriKind.Absolute, out _);
        var typeLabel = isUrl ? "URL" : "텍스트";

        items.Add(new LauncherItem(
            $"QR 생성: {(text.Length > 60 ? text[..60] + "…" : text)}",
            saveMode
                ? $"{typeLabel} · {byteCount}바이트 · Enter: PNG 파일 저장"
                : $"{typeLabel} · {byteCount}바이트 · Enter: PNG 클립보드 복사",
            Data: (saveMode ? "save" : "copy", text),
            Symbol: "\uE8C8"));

        if (!saveMode)
            items.Add(new LauncherItem(
                "qr save ...",
                "PNG 파일로 저장하려면 qr save {텍스트} 입력",
                Symbol: "\uE74E"));

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    /// <summary>
    /// Each QR module is drawn as a 10×10 pixel square.
    /// </summary>
    private const int PixelsPerModule = 10;

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is not ITuple t || t.Length != 2) return Task.CompletedTask;
        if (t[0] is not string action || t[1] is not string text) return Task.CompletedTask;

        try
        {
            // PNG 생성
            var pngBytes = GenerateQrPng(text);

            if (action == "save")
            {
                var outPath = Path.Combine(
                    Path.GetTempPath(),
                    $"qr_{DateTime.Now:yyyyMMdd_HHmmss}.png");
                File.WriteAllBytes(outPath, pngBytes);
                // Opens the temp folder with the new file selected; the file stays there.
                Process.Start("explorer.exe", $"/select,\"{outPath}\"");
                NotificationService.Notify("qr", $"QR 저장: {outPath}");
            }
            else // copy
            {
                using var ms = new MemoryStream(pngBytes);
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole stream during EndInit, so disposing the stream at the end
                // of scope is fine. Freeze makes the bitmap usable from the dispatcher thread.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = ms;
                bitmap.EndInit();
                bitmap.Freeze();
                Application.Current.Dispatcher.Invoke(() => Clipboard.SetImage(bitmap));
                NotificationService.Notify("qr", "QR 이미지가 클립보드에 복사되었습니다.");
            }
        }
        catch (Exception ex)
        {
            NotificationService.Notify("qr", "QR 생성 실패: " + ex.Message);
        }

        return Task.CompletedTask;
    }

    private static byte[] GenerateQrPng(string text)
    {
        using var gen  = new QRCodeGenerator();
        // Error correction level M. Text too long for any QR version throws, which ExecuteAsync
        // reports as a notification.
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        using var png  = new PngByteQRCode(data);
        return png.GetGraphic(PixelsPerModule, drawQuietZones: true);
    }
}
