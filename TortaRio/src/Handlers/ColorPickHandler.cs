/*
 * Shows a single item that starts eyedropper mode. On Enter, it waits 200 ms, then opens
 * EyeDropperWindow as a modal dialog on the UI thread. If a colour was picked, it opens a
 * non-modal ColorPickResultWindow for that colour at the pick coordinates.
 */
using System.Windows;
using TortaRio.SDK;
using TortaRio.Views;

namespace TortaRio.Handlers;

/// <summary>
/// 스포이드 색상 픽커 핸들러. ax pick 으로 호출.
/// Enter → EyeDropperWindow 표시 → 화면 클릭 → 선택 후 결과 팝업.
/// </summary>
public class ColorPickHandler : IActionHandler
{
    public string Prefix => "pick";

    public PluginMetadata Metadata => new(
        Id:   "ColorPick",
        Name: "ColorPick",
        Description: "스포이드 색상 추출 — pick",
        Version: "1.0",
        Author: "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        return Task.FromResult<IEnumerable<LauncherItem>>(
        [
            new LauncherItem(
                "스포이드로 화면 색상 추출",
                "Enter → 스포이드 모드 진입  ·  화면 아무 곳을 클릭하면 색상 코드 추출  ·  Esc 취소",
                Data: "__PICK__",
                Symbol: "\uE771")
        ]);
    }

    public async Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Acts only on its own "__PICK__" item.
        if (item.Data is not string s || s != "__PICK__") return;

        // 약간의 딜레이 후 스포이드 창 표시
        await Task.Delay(200, ct);

        // Invoke blocks until the dialog closes and the popup is shown. If Application.Current is
        // null, nothing is shown. A token cancelled during the delay makes Task.Delay throw before
        // this point.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            var dropper = new EyeDropperWindow();
            dropper.ShowDialog();

            if (dropper.PickedColor.HasValue)
            {
                var popup = new ColorPickResultWindow(
                    dropper.PickedColor.Value,
                    dropper.PickX,
                    dropper.PickY);
                popup.Show();
            }
        });
    }
}
