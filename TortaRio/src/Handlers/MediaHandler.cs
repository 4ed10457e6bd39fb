/*
 * The "media " prefix: plays, pauses and skips the current media and changes the volume by
 * sending the keyboard's media keys, so whichever player owns them reacts.
 */
using System.Runtime.InteropServices;

namespace TortaRio.Handlers;

public class MediaHandler : IActionHandler
{
    [DllImport("user32.dll")]
    private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);
    private const uint KEYEVENTF_KEYUP = 0x0002;

    // command, title, virtual key, glyph
    private static readonly (string Cmd, string Title, byte Vk, string Symbol)[] Commands =
    [
        ("play",  "재생 / 일시정지", 0xB3, "\uE768"),
        ("pause", "재생 / 일시정지", 0xB3, "\uE769"),
        ("next",  "다음 곡",        0xB0, "\uE893"),
        ("prev",  "이전 곡",        0xB1, "\uE892"),
        ("stop",  "정지",           0xB2, "\uE71A"),
        ("vol+",  "볼륨 올리기",    0xAF, "\uE995"),
        ("vol-",  "볼륨 내리기",    0xAE, "\uE993"),
        ("mute",  "음소거",         0xAD, "\uE74F"),
    ];

    public string Prefix => "media ";

    public PluginMetadata Metadata => new("Media", "미디어 제어", "1.0", "AX", "재생·일시정지·이전·다음·볼륨 조절");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var items = Commands
            .Where(c => c.Cmd.StartsWith(query.Trim(), StringComparison.OrdinalIgnoreCase))
            .Select(c => new LauncherItem($"media {c.Cmd}", c.Title, null, c.Vk, null, c.Symbol))
            .ToList();
        if (items.Count == 0)
            items.Add(new LauncherItem($"알 수 없는 미디어 명령: {query}", "play · pause · next · prev · stop · vol+ · vol- · mute", null, null, null, "\uE783"));
        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is byte vk)
        {
            keybd_event(vk, 0, 0, UIntPtr.Zero);
            keybd_event(vk, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
        }
        return Task.CompletedTask;
    }
}
