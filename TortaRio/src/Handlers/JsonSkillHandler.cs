/*
 * Runs one web-API search skill described by a JsonSkillDefinition. The constructor sets a
 * three-second timeout and, for bearer_token credentials, reads the token once into the default
 * Authorization header. GetItemsAsync puts the query into the URL or the body, sends the request,
 * maps the response array into items through NavigatePath, and may keep them for Ttl seconds.
 * ExecuteAsync opens an item's http or https link in the default browser.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TortaRio.SDK;
using TortaRio.Services;
namespace TortaRio.Handlers;
public class JsonSkillHandler : IActionHandler
{
    private readonly JsonSkillDefinition _def;
    private readonly HttpClient          _http = new();
    /// <summary>
    /// Filled only when Ttl is above zero. It is also returned as a stale fallback after a timeout.
    /// </summary>
    private List<LauncherItem>? _cache;
    private DateTime _cacheExpiry = DateTime.MinValue;
    private string? _cacheQuery;
    public string Prefix   => _def.Prefix;
    public PluginMetadata Metadata => new(_def.Id, _def.Name, _def.Version, "JSON Skill");
    public JsonSkillHandler(JsonSkillDefinition def)
    {
        _def = def;
        _http.Timeout = TimeSpan.FromSeconds(3);
        if (def.Credential?.Type == "bearer_token")
        {var token = CredentialManager.GetToken(def.Credential.CredentialKey);
            if (!string.IsNullOrEmpty(token))
                _http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        }
    }
    public async Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        if (_cache is not null && _cacheQuery == query && DateTime.Now < _cacheExpiry) return _cache;
        if (_def.Request is null || _def.Response is null) return Enumerable.Empty<LauncherItem>();
        try
        {
            // The query is percent-escaped before it replaces {{INPUT}}, so "a b" becomes a%20b.
            var url = _def.Request.Url.Replace("{{INPUT}}", Uri.EscapeDataString(query));
            if (!Uri.TryCreate(url, UriKind.Absolute, out var parsedUrl) || (parsedUrl.Scheme != Uri.UriSchemeHttp && parsedUrl.Scheme != Uri.UriSchemeHttps))
            {
                LogService.Error($"[{_def.Name}] 유효하지 않은 URL: {url}");
                return new[] { new LauncherItem("설정 오류", "스킬 URL이 유효하지 않습니다 (http/https만 허용)") };
            }
            // The method is matched without regard to case, and anything other than POST is sent
            // as GET.
            var response = _def.Request.Method.ToUpper() switch
            {
                "POST" => await _http.PostAsync(url, BuildBody(query), ct),
                _      => await _http.GetAsync(url, ct),
            };
            // A non-success status throws here and ends in the general catch as an error item.
            response.EnsureSuccessStatusCode();
            var json  = await response.Content.ReadAsStringAsync(ct);
            var items = ParseResults(json);
            if (_def.Cache?.Ttl > 0)
            {
                _cache       = items;
                _cacheQuery  = query;
                _cacheExpiry = DateTime.Now.AddSeconds(_def.Cache.Ttl);
            }
            return items;
        }
        catch (TaskCanceledException)
        {
            // 타임아웃 — 만료된 캐시라도 반환
            if (_cache is not null)
            {
                LogService.Warn($"[{_def.Name}] API 타임아웃, 캐시 반환");
                return _cache;
            }
            // Cancellation through ct also lands in this catch.
            return new[] { new LauncherItem("네트워크 오류", "연결을 확인하세요") };
        }
        catch (Exception ex)
        {
            LogService.Error($"[{_def.Name}] API 호출 실패: {ex.Message}");
            return new[] { new LauncherItem($"오류: {ex.Message}", _def.Name) };
        }
    }
    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.ActionUrl is not null && Uri.TryCreate(item.ActionUrl, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(item.ActionUrl) { UseShellExecute = true });
        }
        return Task.CompletedTask;
    }
    private HttpContent BuildBody(string query)
    {
        // Only a string value that is exactly {{INPUT}} is replaced, and it is replaced by the
        // query serialized as a JSON string. For example, body {"q":"{{INPUT}}"} with query seoul
        // becomes {"q":"seoul"}. A null Body sends null.
        var bodyStr = JsonSerializer.Serialize(_def.Request?.Body).Replace("\"{{INPUT}}\"", JsonSerializer.Serialize(query));
        return new StringContent(bodyStr, Encoding.UTF8, "application/json");
    }
    private List<LauncherItem> ParseResults(string json)
    {
        var items = new List<LauncherItem>();
        try
        {
            var node    = JsonNode.Parse(json);
            if (node is null) return items;
            var results = NavigatePath(node, _def.Response!.ResultsPath);
            if (results is not JsonArray arr) return items;
            // At most ten results become items, and each item carries its raw result node.
            foreach (var r in arr.Take(10))
            {
                if (r is null) continue;
                var title    = NavigatePath(r, _def.Response.TitleField)?.ToString() ?? "(제목 없음)";
                var subtitle = _def.Response.SubtitleField is not null ? (NavigatePath(r, _def.Response.SubtitleField)?.ToString() ?? "") : "";
                var url      = _def.Response.ActionUrl   is not null ? NavigatePath(r, _def.Response.ActionUrl)?.ToString() : null;
                items.Add(new LauncherItem(title, subtitle, null, r, url, "\uE82D"));
            }
        }
        catch (Exception ex) { LogService.Error($"[{_def.Name}] 응답 파싱 실패: {ex.Message}"); }
        // An exception during parsing or navigation is logged, and the items built before it are
        // returned.
        return items;
    }
    /// <summary>
    /// Walks a dot-separated path in which a segment may end in one index. For example,
    /// data.items[0].name reads key data, then element 0 of items, then name. A missing key gives
    /// null. A non-numeric or out-of-range index, or a key step into a non-object, throws, and
    /// ParseResults catches it.
    /// </summary>
    private static JsonNode? NavigatePath(JsonNode root, string path)
    {
        var parts   = path.Split('.');
        var current = root;
        foreach (var part in parts)
        {
            if (current is null) return null;
            var bracketIdx = part.IndexOf('[');
            if (bracketIdx >= 0)
            {
                var closeIdx = part.IndexOf(']');
                if (closeIdx < 0) return null;
                var key = part[..bracketIdx];
                var idx = int.Parse(part[(bracketIdx + 1)..closeIdx]);
                current = current[key]?[idx];
            }
            else
            {
                current = current[part];
            }
        }
        return current;
    }
}
