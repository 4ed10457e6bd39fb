using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TortaRio.Models;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// URL 별칭 핸들러. @ 프리픽스로 사용합니다.
/// 사용자 등록 URL 검색 후 Enter로 기본 브라우저 실행.
/// </summary>
public class UrlAliasHandler : IActionHandler
{
    private readonly SettingsService _settings;

    /// <summary>URL 실행에 허용된 스킴 목록.</summary>
    private static readonly HashSet<string> AllowedSchemes = new(StringComparer.OrdinalIgnoreCase)
    {
        "http", "https", "ftp", "ftps", "ms-settings", "mailto"
    };

    public string Prefix => "@";
    public PluginMetadata Metadata => new("url-alias", "URL 별칭", "1.0", "AX");

    public UrlAliasHandler(SettingsService settings) => _settings = settings;

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var items = _settings.Settings.Aliases
            .Where(a => a.Type == "url" &&
                        (string.IsNullOrEmpty(query) || a.Key.Contains(query, StringComparison.OrdinalIgnoreCase)))
            .Select(a =>
            {
                var faviconPath = GetFaviconPath(a.Target);
                return new LauncherItem(a.Key, a.Description ?? a.Target, faviconPath,
                    a, a.Target, "\uE774");
            });

        return Task.FromResult(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is AliasEntry entry)
        {
            var url = Environment.ExpandEnvironmentVariables(entry.Target);
            // URL 스킴 화이트리스트 검증 — 임의 실행 파일 실행 방지
            if (!IsAllowedUrl(url))
            {
                LogService.Warn($"허용되지 않는 URL 스킴: {url}");
                return Task.CompletedTask;
            }
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        return Task.CompletedTask;
    }

    /// <summary>URL이 허용된 스킴(http/https/ms-settings/mailto 등)인지 검증합니다.</summary>
    private static bool IsAllowedUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return false;
        return AllowedSchemes.Contains(uri.Scheme);
    }

    /// <summary>URL에서 도메인을 추출하고 캐시된 파비콘 경로를 반환합니다. 캐시 미스 시 백그라운드 다운로드 트리거.</summary>
    private static string? GetFaviconPath(string url)
    {
        try
        {
            // URL 정규화
            if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                url = "https://" + url;

            var host = new Uri(url).Host.ToLowerInvariant();
            var faviconDir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "TortaRio", "favicons");
            var filePath = System.IO.Path.Combine(faviconDir, $"{host}.png");

            if (System.IO.File.Exists(filePath))
                return filePath;

            // 캐시 미스 — 백그라운드 다운로드 트리거 (비동기, 결과는 다음 검색부터 반영)
            FaviconService.GetFavicon(url);
            return null;
        }
        catch { return null; }
    }
}
