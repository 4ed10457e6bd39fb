using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace TortaRio.Services;

internal sealed class IbmIamTokenService
{
    private const string DefaultIamUrl = "https://iam.cloud.ibm.com/identity/token";
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly Dictionary<string, (string Token, DateTime Expiry)> _cache = new();
    private static readonly object _lock = new();

    public static async Task<string?> GetTokenAsync(string apiKey, string? iamUrl = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(apiKey)) return null;

        var tokenUrl = string.IsNullOrWhiteSpace(iamUrl) ? DefaultIamUrl : iamUrl.Trim();
        var cacheKey = tokenUrl + "|" + apiKey;

        lock (_lock)
        {
            if (_cache.TryGetValue(cacheKey, out var cached) && cached.Expiry > DateTime.UtcNow.AddMinutes(1))
                return cached.Token;
        }

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, tokenUrl);
            req.Content = new StringContent(
                "grant_type=urn:ibm:params:oauth:grant-type:apikey&apikey=" + Uri.EscapeDataString(apiKey),
                Encoding.UTF8,
                "application/x-www-form-urlencoded");
            req.Headers.Accept.ParseAdd("application/json");

            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                LogService.Warn($"IBM IAM 토큰 발급 실패: {resp.StatusCode} - {body}");
                return null;
            }

            var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);

            if (!doc.RootElement.TryGetProperty("access_token", out var tokenProp))
            {
                LogService.Warn("IBM IAM 응답에 access_token 필드가 없습니다.");
                return null;
            }

            var token = tokenProp.GetString();
            if (string.IsNullOrWhiteSpace(token)) return null;

            var expiry = DateTime.UtcNow.AddMinutes(55);

            if (doc.RootElement.TryGetProperty("expiration", out var expProp) &&
                expProp.TryGetInt64(out var expUnix))
            {
                expiry = DateTimeOffset.FromUnixTimeSeconds(expUnix).UtcDateTime;
            }
            else if (doc.RootElement.TryGetProperty("expires_in", out var expIn) &&
                     expIn.TryGetInt64(out var secsIn))
            {
                expiry = DateTime.UtcNow.AddSeconds(secsIn);
            }

            lock (_lock)
            {
                _cache[cacheKey] = (token, expiry);
            }

            LogService.Info($"IBM IAM 토큰 발급 완료: {tokenUrl} (만료: {expiry:yyyy-MM-dd HH:mm} UTC)");
            return token;
        }
        catch (Exception ex)
        {
            LogService.Error("IBM IAM 토큰 발급 오류: " + ex.Message);
            return null;
        }
    }

    public static void InvalidateToken(string apiKey, string? iamUrl = null)
    {
        if (string.IsNullOrWhiteSpace(apiKey)) return;
        var tokenUrl = string.IsNullOrWhiteSpace(iamUrl) ? DefaultIamUrl : iamUrl.Trim();
        var cacheKey = tokenUrl + "|" + apiKey;
        lock (_lock) { _cache.Remove(cacheKey); }
    }

    public static void ClearAllTokens()
    {
        lock (_lock) { _cache.Clear(); }
    }
}
