/*
 * Starts a screen colour picker. The query is ignored, and a single item whose Data is a fixed
 * marker string is always offered. When that item is executed, the handler waits 200 ms, then on
 * the UI thread shows the eyedropper window modally. If a colour was picked, it opens a result
 * window with the colour and the screen coordinates it came from.
 */
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// 스포이드(EyeDropper) 색상 추출기.
/// "pick" 입력 시 전체 화면 오버레이 모드 진입 — 화면 어디서든 색상을 추출할 수 있습니다.
/// </summary>
public class ColorPickHandler : IActionHandler
{
    public string? Prefix => "pick";
    public PluginMetadata Metadata => new("ColorPick", "스포이드 색상 추출 — pick", "1.0", "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        return Task.FromResult<IEnumerable<LauncherItem>>(new[]
        {
            new LauncherItem(
                "스포이드로 화면 색상 추출",
                "Enter → 스포이드 모드 진입  ·  화면 아무 곳을 클릭하면 색상 코드 추출  ·  Esc 취소",
                null, "__PICK__", null, Symbol: "\uE771"),
        });
    }

    public async Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Items that do not carry the marker are ignored.
        if (item.Data is not string s || s != "__PICK__")
            return;

        // 런처 창을 닫은 뒤 스포이드 모드 진입 (200ms 대기)
        await Task.Delay(200, ct);

        // The windows are created through the application dispatcher. If there is no current
        // Application, nothing is shown. ShowDialog blocks until the eyedropper closes, so
        // PickedColor is read only after picking has finished or been cancelled.
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            var eyedropper = new Views.EyeDropperWindow();
            eyedropper.ShowDialog();
            if (eyedropper.PickedColor.HasValue)
            {
                var result = new Views.ColorPickResultWindow(
                    eyedropper.PickedColor.Value,
                    eyedropper.PickX,
                    eyedropper.PickY);
                result.Show();
            }
        });
    }
}
