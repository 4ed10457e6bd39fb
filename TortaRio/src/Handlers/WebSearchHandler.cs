/*
 * Turns the text after the prefix into web actions. Input shaped like an address becomes a single
 * open-this-URL row; otherwise an optional engine key picks a search template, and the configured
 * default engine always adds its own search row. Each actionable row carries the finished URL as a
 * string in Data, and ExecuteAsync hands that string to the shell to open. Engine icons come from
 * PNG files beside the assembly, and site icons from a per-user favicon folder. The only instance
 * state is the settings service that supplies the default engine key.
 */
using System.Diagnostics;
using System.IO;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// <c>?</c> 프리픽스 — 웹 검색 및 URL 열기.
/// 엔진 프리픽스: ?g = Google, ?n = Naver, ?y = YouTube, ?gh = GitHub, ?d = DuckDuckGo.
/// URL 패턴(http://, https://, 또는 도메인.확장자)을 자동 감지해 바로 엽니다.
/// </summary>
public class WebSearchHandler : IActionHandler
{
    private readonly SettingsService _settings;
    /// <summary>
    /// Resolved once from the running assembly's folder; when that location has no directory, the
    /// current directory is used instead.
    /// </summary>
    private static readonly string _iconDir = Path.Combine(
        Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? ".",
        "Assets", "SearchEngines");

    /// <summary>
    /// Keys are the text typed right after the prefix, and each template's {0} receives the
    /// URL-escaped query. Several keys can share one icon name, so they show the same PNG.
    /// </summary>
    private static readonly Dictionary<string, (string Name, string UrlTemplate, string Icon)> _engines = new()
    {
        ["g"]  = ("Google",     "https://www.google.com/search?q={0}",          "google"),
        ["n"]  = ("Naver",      "https://search.naver.com/search.naver?query={0}", "naver"),
        ["y"]  = ("YouTube",    "https://www.youtube.com/results?search_query={0}", "youtube"),
        ["gh"] = ("GitHub",     "https://github.com/search?q={0}",               "github"),
        ["d"]  = ("DuckDuckGo", "https://duckduckgo.com/?q={0}",                 "duckduckgo"),
        ["w"]  = ("Wikipedia",  "https://ko.wikipedia.org/w/index.php?search={0}", "wikipedia"),
        ["nm"] = ("Naver Map",  "https://map.naver.com/p/search/{0}",            "navermap"),
        ["nw"] = ("나무위키",    "https://namu.wiki/Special:Search?query={0}",     "namuwiki"),
        ["ni"] = ("Naver 이미지","https://search.naver.com/search.naver?where=image&query={0}", "naver"),
        ["gi"] = ("Google 이미지","https://www.google.com/search?tbm=isch&q={0}", "google"),
    };

    /// <summary>
    /// Returns null both for an unknown key and when the PNG file is absent.
    /// </summary>
    private static string? GetIconPath(string engineKey)
    {
        if (!_engines.TryGetValue(engineKey, out var e)) return null;
        var path = Path.Combine(_iconDir, e.Icon + ".png");
        return File.Exists(path) ? path : null;
    }

    public WebSearchHandler(SettingsService settings)
    {
        _settings = settings;
    }

    public string Prefix => "?";

    public PluginMetadata Metadata => new(
        Id:   "WebSearch",
        Name: "WebSearch",
        Description: "웹 검색 — ? 뒤에 검색어 또는 URL 입력",
        Version: "1.0",
        Author: "Contoso");

    /// <summary>사용자가 설정한 기본 엔진 키. 설정이 없으면 "g"(Google) 반환.</summary>
    private string DefaultEngineKey => _settings.Settings.Launcher.WebSearchEngine ?? "g";

    /// <summary>기본 엔진 정보. 유효하지 않은 키면 Google 폴백.</summary>
    private (string Name, string UrlTemplate, string Icon) DefaultEngine =>
        _engines.TryGetValue(DefaultEngineKey, out var e) ? e : _engines["g"];

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // 사내 모드: 검색어가 외부로 나가지 않도록 검색 행 대신 안내 한 줄 (매 호출마다 설정을 읽는다)
        if (OperationModePolicy.IsInternal(_settings.Settings))
            return Task.FromResult<IEnumerable<LauncherItem>>(
            [
                new LauncherItem("사내 모드에서는 웹 검색이 차단됩니다",
                    "설정에서 사외 모드로 바꾸면 사용할 수 있습니다", null, Symbol: "\uE774")
            ]);

        // Blank input gives one hint row with no Data, so choosing it opens nothing.
        if (string.IsNullOrWhiteSpace(query))
        {
            var defaultIcon = GetIconPath(DefaultEngineKey);
            return Task.FromResult<IEnumerable<LauncherItem>>(
            [
                new LauncherItem("검색어를 입력하세요",
                    "예: ? 오늘 날씨  ·  ?g python  ·  ?y 음악  ·  ?n 뉴스  |  ⚠ 검색어가 외부로 전송됩니다 — 기밀 데이터 입력 금지", defaultIcon, Symbol: "\uE774")
            ]);
        }

        var items = new List<LauncherItem>();
        var trimmed = query.Trim();

        // URL 감지: http(s):// 또는 도메인.확장자
        if (IsUrl(trimmed))
        {
            var url = trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? trimmed : $"https://{trimmed}";
            var urlFavicon = GetFaviconPathForUrl(url);
            items.Add(new LauncherItem(
                $"열기: {trimmed}",
                $"{url}  |  ⚠ 검색어가 외부로 전송됩니다 — 기밀 데이터 입력 금지",
                urlFavicon, Data: url, Symbol: "\uE774"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 엔진 프리픽스 파싱: "g query", "n query", "gh query", "d query"
        var parts = trimmed.Split(' ', 2);
        // Split(' ', 2) keeps everything after the first space together, so 'gh dotnet runtime'
        // gives the key 'gh' and the query 'dotnet runtime'. Lowercasing lets 'GH' match too.
        var engineKey = parts[0].ToLowerInvariant();

        // A single word such as 'g' has no second part and adds no engine row here.
        if (parts.Length == 2 && _engines.TryGetValue(engineKey, out var engine))
        {
            var searchQuery = parts[1].Trim();
            if (!string.IsNullOrWhiteSpace(searchQuery))
            {
                // EscapeDataString encodes spaces and reserved characters, so 'a&b c' becomes
                // 'a%26b%20c' and cannot break the query string.
                var url = string.Format(engine.UrlTemplate, Uri.EscapeDataString(searchQuery));
                items.Add(new LauncherItem(
                    $"{engine.Name}에서 '{searchQuery}' 검색",
                    "⚠ 검색어가 외부로 전송됩니다 — 기밀 데이터 입력 금지",
                    GetIconPath(engineKey), Data: url, Symbol: "\uE774"));
            }
        }

        // 설정의 기본 엔진으로 검색
        {
            // The default row is always added and searches the whole trimmed text, engine key
            // included: with default g, input 'y music' gives a second row searching 'y music'. An
            // unknown configured key falls back to the g template, but GetIconPath(defaultKey)
            // then returns null.
            var defaultKey = DefaultEngineKey;
            var def = DefaultEngine;
            var url  = string.Format(def.UrlTemplate, Uri.EscapeDataString(trimmed));
            items.Add(new LauncherItem(
                $"{def.Name}에서 '{trimmed}' 검색",
                "⚠ 검색어가 외부로 전송됩니다 — 기밀 데이터 입력 금지",
                GetIconPath(defaultKey), Data: url, Symbol: "\uE774"));
        }

        // 빠른 전환 안내 (검색어가 짧을 때만)
        if (trimmed.Length <= 2)
        {
            // For one or two characters, such as 'g', every engine key is listed as a hint. These
            // rows have no Data and do nothing when executed.
            foreach (var (key, e) in _engines)
            {
                items.Add(new LauncherItem(
                    $"?{key} — {e.Name}",
                    $"예: ?{key} {trimmed}  |  ⚠ 검색어가 외부로 전송됩니다 — 기밀 데이터 입력 금지",
                    GetIconPath(key), Symbol: "\uE774"));
            }
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Only string Data is opened, so hint rows are ignored. The shell opens the URL with its
        // registered handler, and failures are logged rather than thrown.
        if (item.Data is string url && !string.IsNullOrWhiteSpace(url))
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                LogService.Warn($"웹 검색 열기 실패: {ex.Message}");
            }
        }

        return Task.CompletedTask;
    }

    // ─── URL 감지 & Favicon ──────────────────────────────────────────────────

    private static bool IsUrl(string input)
    {
        // Explicit schemes pass at once. Otherwise the text needs no space, a dot and more than
        // three characters, and the last dot part before any slash must be 2 to 6 letters. For
        // example, 'stackoverflow.com/questions' passes on 'com', while 'file.v2' fails because
        // 'v2' holds a digit.
        if (input.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            input.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return true;

        // 도메인 형태 감지 (e.g., google.com, github.io, stackoverflow.com/questions)
        if (!input.Contains(' ') && input.Contains('.') && input.Length > 3)
        {
            var domainPart = input.Split('/')[0];
            var segments = domainPart.Split('.');
            if (segments.Length >= 2)
            {
                var tld = segments[^1];
                // TLD는 2~6글자 영문
                if (tld.Length >= 2 && tld.Length <= 6 && tld.All(char.IsLetter))
                    return true;
            }
        }

        return false;
    }

    private static string? GetFaviconPathForUrl(string url)
    {
        try
        {
            if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                url = $"https://{url}";
            var host = new Uri(url).Host.ToLowerInvariant();
            var favDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "TortaRio", "favicons");
            var favPath = Path.Combine(favDir, host + ".png");
            if (File.Exists(favPath))
                return favPath;

            // 다운로드 요청을 보내되 즉시 폴백 사용
            _ = TortaRio.Services.FaviconService.GetFavicon(url);
            return null;
        }
        catch { return null; }
    }
}
