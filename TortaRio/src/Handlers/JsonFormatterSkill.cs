/*
 * Turns a JSON definition file into a launcher handler that calls a web API. JsonSkillLoader
 * deserializes the file into JsonSkillDefinition and its nested request, response, credential and
 * cache settings, and JsonSkillHandler reads them at query time. A query is substituted into the
 * URL and POST body, and the response is walked with dotted paths to build up to ten items. The
 * last result can be cached per query, and executing an item opens its URL in the shell.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Text.Json;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// JSON Skill 로더 — JSON 파일에서 동적으로 API Skill 생성
/// </summary>
public static class JsonSkillLoader
{
    /// <summary>
    /// Property matching is case-insensitive, so "resultsPath" binds to ResultsPath. A file holding
    /// JSON null yields null, while a missing file or malformed JSON throws to the caller.
    /// </summary>
    public static IActionHandler? Load(string filePath)
    {
        var json = File.ReadAllText(filePath);
        var def = System.Text.Json.JsonSerializer.Deserialize<JsonSkillDefinition>(json,
            new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        if (def == null) return null;
        return new JsonSkillHandler(def);
    }
}

// ─── Skill 정의 모델 ──────────────────────────────────────────────

public class JsonSkillDefinition
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "1.0";
    public string Prefix { get; set; } = "";
    public JsonSkillCredential? Credential { get; set; }
    public JsonSkillRequest? Request { get; set; }
    public JsonSkillResponse? Response { get; set; }
    public JsonSkillCache? Cache { get; set; }
}

/// <summary>
/// The handler acts only on the type "bearer_token". CredentialKey names the target read through
/// CredentialManager.GetToken.
/// </summary>
public class JsonSkillCredential
{
    public string Type { get; set; } = "bearer_token";
    public string CredentialKey { get; set; } = "";
}

public class JsonSkillRequest
{
    public string Method { get; set; } = "GET";
    public string Url { get; set; } = "";
    public Dictionary<string, string>? Headers { get; set; }
    /// <summary>
    /// Deserialized as an untyped value and re-serialized by BuildBody, where string values exactly
    /// equal to "{{INPUT}}" become the query.
    /// </summary>
    public object? Body { get; set; }
}

public class JsonSkillResponse
{
    /// <summary>
    /// ResultsPath must reach a JSON array. The field paths, ActionUrl included, are resolved
    /// against each array element by NavigatePath rather than used as literal values.
    /// </summary>
    public string ResultsPath { get; set; } = "results";
    public string TitleField { get; set; } = "title";
    public string? SubtitleField { get; set; }
    public string? ActionUrl { get; set; }
}

public class JsonSkillCache
{
    /// <summary>
    /// Seconds; zero or less disables caching.
    /// </summary>
    public int Ttl { get; set; }
}

// ─── JsonSkillHandler ─────────────────────────────────────────────

public class JsonSkillHandler : IActionHandler
{
    private readonly JsonSkillDefinition _def;
    private readonly HttpClient _http = new();
    /// <summary>
    /// Holds the last successful result, the query that produced it and its expiry. These are
    /// shared by the cache check, the store after a fetch and the timeout fallback.
    /// </summary>
    private List<LauncherItem>? _cache;
    private string? _cacheQuery;
    private DateTime _cacheExpiry = DateTime.MinValue;

    public string? Prefix => _def.Prefix;
    public PluginMetadata Metadata => new(_def.Id, _def.Name, _def.Version, "JSON Skill");

    /// <summary>
    /// The bearer token is read once here, so a token changed later is not picked up by this
    /// instance. Requests time out after 3 seconds.
    /// </summary>
    public JsonSkillHandler(JsonSkillDefinition def)
    {
        _def = def;
        _http.Timeout = TimeSpan.FromSeconds(3);

        // OAuth 토큰 주입 (Bearer)
        if (def.Credential?.Type == "bearer_token")
        {
            var token = CredentialManager.GetToken(def.Credential.CredentialKey);
            if (!string.IsNullOrEmpty(token))
                _http.DefaultRequestHeaders.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        }
    }

    /// <summary>
    /// Serves the cache only for the same query before expiry. Otherwise the escaped query replaces
    /// {{INPUT}} in the URL template (e.g. "a b" becomes "a%20b"), and the result must be an
    /// absolute http or https URL. Failures become a single error item rather than exceptions.
    /// </summary>
    public async Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // 캐시 확인
        if (_cache != null && _cacheQuery == query && DateTime.Now < _cacheExpiry)
            return _cache;

        if (_def.Request == null || _def.Response == null)
            return Enumerable.Empty<LauncherItem>();

        try
        {
            var url = _def.Request.Url.Replace("{{INPUT}}", Uri.EscapeDataString(query));

            // SSRF 차단 — URL이 http(s) 스킴인지 사전 검증
            if (!Uri.TryCreate(url, UriKind.Absolute, out var parsedUri) ||
                (parsedUri.Scheme != Uri.UriSchemeHttp && parsedUri.Scheme != Uri.UriSchemeHttps))
            {
                TortaRio.Services.LogService.Error($"[{_def.Name}] 유효하지 않은 URL: {url}");
                return new[] { new LauncherItem("설정 오류", "스킬 URL이 유효하지 않습니다 (http/https만 허용)") };
            }

            HttpResponseMessage response;
            // Any method other than POST, compared case-insensitively, is sent as GET.
            if (_def.Request.Method.ToUpper() == "POST")
            {
                response = await _http.PostAsync(url, BuildBody(query), ct);
            }
            else
            {
                response = await _http.GetAsync(url, ct);
            }

            // A non-success status throws here and ends in the general catch as an error item.
            response.EnsureSuccessStatusCode();
            var json = await response.Content.ReadAsStringAsync(ct);

            var items = ParseResults(json);

            // 캐시 저장
            if (_def.Cache?.Ttl > 0)
            {
                _cache = items;
                _cacheQuery = query;
                _cacheExpiry = DateTime.Now.AddSeconds(_def.Cache.Ttl);
            }

            return items;
        }
        catch (TaskCanceledException)
        {
            // 타임아웃 → 캐시 반환 시도
            if (_cache != null)
            {
                // Timeouts and cancellation through ct both arrive as TaskCanceledException. The
                // cached list is returned even if it has expired or came from a different query.
                TortaRio.Services.LogService.Warn($"[{_def.Name}] API 타임아웃, 캐시 반환");
                return _cache;
            }
            return new[] { new LauncherItem("네트워크 오류", "연결을 확인하세요") };
        }
        catch (Exception ex)
        {
            TortaRio.Services.LogService.Error($"[{_def.Name}] API 호출 실패: {ex.Message}");
            return new[] { new LauncherItem($"오류: {ex.Message}", _def.Name) };
        }
    }

    /// <summary>
    /// Only absolute http/https URLs are launched through the shell. Anything else, including a
    /// null ActionUrl, does nothing.
    /// </summary>
    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // ActionUrl 실행 시 http/https만 허용 — 로컬 파일 실행 방지
        if (item.ActionUrl != null
            && Uri.TryCreate(item.ActionUrl, UriKind.Absolute, out var actionUri)
            && (actionUri.Scheme == Uri.UriSchemeHttp || actionUri.Scheme == Uri.UriSchemeHttps))
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(item.ActionUrl) { UseShellExecute = true });
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Each quoted "{{INPUT}}" token is swapped for the JSON-encoded query, so {"q":"{{INPUT}}"}
    /// with the query cat becomes {"q":"cat"}. A placeholder inside a longer string is not matched.
    /// </summary>
    private HttpContent? BuildBody(string query)
    {
        // {{INPUT}}를 쿼리로 치환한 JSON Body
        var json = System.Text.Json.JsonSerializer.Serialize(_def.Request!.Body);
        json = json.Replace("\"{{INPUT}}\"", System.Text.Json.JsonSerializer.Serialize(query));
        return new StringContent(json, System.Text.Encoding.UTF8, "application/json");
    }

    /// <summary>
    /// Returns an empty list when ResultsPath doesn't reach an array. If a later element throws,
    /// the catch only logs, so the items already built are kept. Title falls back to a placeholder
    /// and subtitle to empty.
    /// </summary>
    private List<LauncherItem> ParseResults(string json)
    {
        var items = new List<LauncherItem>();
        try
        {
            var doc = System.Text.Json.Nodes.JsonNode.Parse(json);
            if (doc == null) return items;

            var resultsNode = NavigatePath(doc, _def.Response!.ResultsPath);
            if (resultsNode is not System.Text.Json.Nodes.JsonArray results) return items;

            // Only the first ten elements are used, and null entries are skipped.
            foreach (var result in results.Take(10))
            {
                if (result == null) continue;
                var title = NavigatePath(result, _def.Response!.TitleField)?.ToString() ?? "(제목 없음)";
                var subtitle = _def.Response.SubtitleField != null
                    ? NavigatePath(result, _def.Response.SubtitleField)?.ToString() ?? ""
                    : "";
                var actionUrl = _def.Response.ActionUrl != null
                    ? NavigatePath(result, _def.Response.ActionUrl)?.ToString()
                    : null;

                items.Add(new LauncherItem(title, subtitle,
                    Data: result,
                    ActionUrl: actionUrl,
                    Symbol: "\uE82D"));
            }
        }
        catch (Exception ex)
        {
            TortaRio.Services.LogService.Error($"[{_def.Name}] 응답 파싱 실패: {ex.Message}");
        }
        return items;
    }

    /// <summary>
    /// "results[0].title" 형태의 경로로 중첩 JSON 노드 탐색
    /// </summary>
    private static System.Text.Json.Nodes.JsonNode? NavigatePath(System.Text.Json.Nodes.JsonNode root, string path)
    {
        // Each dot-separated segment is a key or key[index]: "data.items[2].name" walks data, then
        // the third element of items, then name. A missing key yields null and ends the walk. A
        // non-numeric index makes int.Parse throw, which ParseResults catches.
        var parts = path.Split('.');
        System.Text.Json.Nodes.JsonNode? current = root;

        foreach (var part in parts)
        {
            if (current == null) return null;

            // 배열 인덱스 처리: results[0]
            var bracketIdx = part.IndexOf('[');
            if (bracketIdx >= 0)
            {
                var closeIdx = part.IndexOf(']');
                if (closeIdx < 0) return null;
                var key = part[..bracketIdx];
                var indexStr = part[(bracketIdx + 1)..closeIdx];
                var index = int.Parse(indexStr);
                current = current[key]?[index];
            }
            else
            {
                current = current[part];
            }
        }

        return current;
    }
}
