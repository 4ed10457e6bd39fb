using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;

namespace TortaRio.Services;

/// <summary>
/// IBM CP4D (Cloud Pak for Data) 토큰 관리 서비스.
/// 아이디+비밀번호로 Bearer 토큰을 자동 발급하고 캐시합니다.
/// 토큰 유효기간은 약 12시간입니다.
/// </summary>
internal sealed class Cp4dTokenService
{
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    // URL → (토큰, 만료시각) 캐시
    private static readonly Dictionary<string, (string Token, DateTime ExpiresUtc)> _cache = new();
    private static readonly object _lock = new();

    /// <summary>
    /// CP4D URL과 계정 정보로 Bearer 토큰을 획득합니다.
    /// 캐시된 토큰이 만료되지 않았으면 재사용합니다.
    /// </summary>
    public static async Task<string?> GetTokenAsync(
        string cp4dUrl, string username, string password,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(cp4dUrl) || string.IsNullOrWhiteSpace(username)) return null;

        var cacheKey = cp4dUrl + "|" + username;

        // 캐시 히트 — 만료 1분 전까지 유효
        lock (_lock)
        {
            if (_cache.TryGetValue(cacheKey, out var cached) &&
                cached.ExpiresUtc > DateTime.UtcNow.AddMinutes(1))
                return cached.Token;
        }

        // 토큰 발급 요청
        try
        {
            var authorizeUrl = cp4dUrl.TrimEnd('/') + "/icp4d-api/v1/authorize";
            var body = new { username = username, password = password };

            using var req = new HttpRequestMessage(HttpMethod.Post, authorizeUrl);
            req.Content = JsonContent.Create(body);

            using var resp = await _http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode)
            {
                var err = await resp.Content.ReadAsStringAsync(ct);
                LogService.Warn($"CP4D 토큰 발급 실패: {resp.StatusCode} - {err}");
                return null;
            }

            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            if (!doc.RootElement.TryGetProperty("token", out var tokenEl))
            {
                LogService.Warn("CP4D 응답에 token 필드가 없습니다.");
                return null;
            }

            var token = tokenEl.GetString();
            if (string.IsNullOrEmpty(token)) return null;

            // accessTokenExpiry: Unix 밀리초 → DateTime (UTC)
            var expiresUtc = DateTime.UtcNow.AddHours(11); // 안전 기본값 (12h - 버퍼 1h)
            if (doc.RootElement.TryGetProperty("accessTokenExpiry", out var expEl) &&
                expEl.TryGetInt64(out var expMs))
                expiresUtc = DateTimeOffset.FromUnixTimeMilliseconds(expMs).UtcDateTime;

            lock (_lock)
            {
                _cache[cacheKey] = (token, expiresUtc);
            }

            LogService.Info($"CP4D 토큰 발급 완료: {cp4dUrl} (만료: {expiresUtc:yyyy-MM-dd HH:mm} UTC)");
            return token;
        }
        catch (Exception ex)
        {
            LogService.Error("CP4D 토큰 발급 오류: " + ex.Message);
            return null;
        }
    }

    /// <summary>캐시된 토큰을 강제 무효화합니다 (401 응답 시 호출).</summary>
    public static void InvalidateToken(string cp4dUrl, string username)
    {
        var cacheKey = cp4dUrl + "|" + username;
        lock (_lock) _cache.Remove(cacheKey);
    }

    /// <summary>모든 캐시를 초기화합니다.</summary>
    public static void ClearAllTokens()
    {
        lock (_lock) _cache.Clear();
    }
}
