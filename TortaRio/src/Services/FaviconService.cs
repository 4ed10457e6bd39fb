/*
 * Fetches site icons for the launcher's URL rows. GetFavicon downloads https://{host}/favicon.ico
 * once per host in the background into %APPDATA%\TortaRio\favicons\{host}.png, where the URL
 * handlers look first; until the file exists they show their fallback glyph.
 */
using System.Collections.Concurrent;
using System.Net.Http;

namespace TortaRio.Services;

public static class FaviconService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private static readonly ConcurrentDictionary<string, byte> Pending = new();

    public static async Task GetFavicon(string url)
    {
        string host;
        try { host = new Uri(url).Host.ToLowerInvariant(); }
        catch (UriFormatException) { return; }
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TortaRio", "favicons");
        var path = Path.Combine(dir, host + ".png");
        if (File.Exists(path) || !Pending.TryAdd(host, 0)) return;
        try
        {
            var bytes = await Http.GetByteArrayAsync($"https://{host}/favicon.ico");
            if (bytes.Length == 0) return;
            Directory.CreateDirectory(dir);
            await File.WriteAllBytesAsync(path, bytes);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            LogService.Debug($"파비콘 다운로드 실패: {host} - {ex.Message}");
        }
        finally { Pending.TryRemove(host, out _); }
    }
}
