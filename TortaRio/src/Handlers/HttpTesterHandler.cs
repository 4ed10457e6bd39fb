using System.Text;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Windows;

using TortaRio.SDK;
using TortaRio.Services;
using System.Text.RegularExpressions;

namespace TortaRio.Handlers;

/// <summary>
/// HTTP 요청 테스터 핸들러 — URL을 입력하면 GET/HEAD 요청을 보내고 응답 상태 코드·헤더를 표시합니다.
/// 사내 모드에서는 사내망 URL만 허용합니다.
/// 트리거 키워드: "http"
/// </summary>
public class HttpTesterHandler : IActionHandler
{
    public string Prefix => "http";

    public PluginMetadata Metadata => new(
        "HTTP",
        "HTTP 요청 테스터 — GET · HEAD · POST · 응답 코드",
        "1.0", "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();
        var items = new List<LauncherItem>();

        // An empty query shows only usage examples. These items carry no request Data, so
        // ExecuteAsync ignores them.
        if (string.IsNullOrWhiteSpace(q))
        {
            items.Add(new LauncherItem("HTTP 요청 테스터",
                "예: http example.com  /  http head https://api  /  http post https://url", null, null, null, "\uE774"));
            items.Add(new LauncherItem("http localhost",
                "로컬 서버 GET", null, null, null, "\uE774"));
            items.Add(new LauncherItem("http 192.168.1.1",
                "내부 IP GET", null, null, null, "\uE774"));
            items.Add(new LauncherItem("http head https://…",
                "HEAD 요청", null, null, null, "\uE774"));
            items.Add(new LauncherItem("http post https://…",
                "POST 요청", null, null, null, "\uE774"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 메서드 + URL 파싱
        var parts = q.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        string method;
        string url;

        var maybe = parts[0].ToUpperInvariant();
        if (maybe == "GET" || maybe == "HEAD" || maybe == "POST" ||
            maybe == "PUT" || maybe == "DELETE" || maybe == "OPTIONS")
        {
            method = maybe;
            url    = parts.Length > 1 ? parts[1].Trim() : "";
        }
        else
        {
            method = "GET";
            url    = q;
        }

        // Reached when the query is a bare verb such as "post".
        if (string.IsNullOrWhiteSpace(url))
        {
            items.Add(new LauncherItem("URL을 입력하세요",
                "예: http " + method.ToLower() + " https://example.com", null, null, null, "\uE783"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 스킴 없으면 http:// 추가
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            url = "http://" + url;

        // 사내 모드: 외부 URL 차단
        var settings = (System.Windows.Application.Current as App)?.SettingsService?.Settings;
        // When the app or its settings cannot be reached, internal mode is assumed on.
        bool internalMode = settings?.InternalModeEnabled ?? true;
        if (internalMode && !IsInternalUrl(url))
        {
            items.Add(new LauncherItem("사내 모드 제한",
                $"외부 URL '{url}'은 차단됩니다. 설정에서 사외 모드를 활성화하세요.",
                null, null, null, "\uE783"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        items.Add(new LauncherItem(
            method + "  " + TruncateUrl(url),
            "Enter를 눌러 요청 실행",
            null, ("request", method + "|" + url),
            null, "\uE774"));

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public async Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // 복사 처리
        if (item.Data is ("copy", string text))
        {
            // Clipboard access is marshalled to the UI thread. Any failure is swallowed, so no
            // notification appears then.
            try
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.Clipboard.SetText(text));
                NotificationService.Notify("HTTP", "클립보드에 복사했습니다.");
            }
            catch { }
            return;
        }

        if (item.Data is not ("request", string data)) return;

        // Splits on the first '|' only. The method never contains one, so a URL containing '|'
        // stays whole.
        int sep    = data.IndexOf('|');
        string method = data[..sep];
        string url    = data[(sep + 1)..];

        NotificationService.Notify("HTTP", $"{method} {TruncateUrl(url)} 요청 중…");

        try
        {
            var sb = new StringBuilder();
            var sw = System.Diagnostics.Stopwatch.StartNew();

            using var request = new HttpRequestMessage(
                new HttpMethod(method), url);
            request.Headers.TryAddWithoutValidation("User-Agent", "TortaRio/2.0 HTTP-Tester");

            // ResponseHeadersRead makes SendAsync return once headers arrive. The body is not
            // downloaded, and the stopwatch measures only up to the headers.
            using var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            sw.Stop();

            sb.AppendLine($"URL:       {url}");
            sb.AppendLine($"메서드:     {method}");
            sb.AppendLine($"상태 코드:  {(int)response.StatusCode} {response.ReasonPhrase}");
            sb.AppendLine($"응답 시간:  {sw.ElapsedMilliseconds}ms");
            sb.AppendLine($"Content-Type: {response.Content.Headers.ContentType}");
            // ContentLength is null when the response states no length and is then shown as
            // "unknown".
            sb.AppendLine($"Content-Length: {response.Content.Headers.ContentLength?.ToString() ?? "unknown"}");

            // 주요 헤더
            foreach (var h in new[] { "Server", "X-Powered-By", "Cache-Control", "ETag", "Last-Modified" })
            {
                if (response.Headers.TryGetValues(h, out var vals))
                    sb.AppendLine($"{h}: {string.Join(", ", vals)}");
            }

            var summary = sb.ToString().TrimEnd();

            // 클립보드에 저장
            System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.Clipboard.SetText(summary));

            int code = (int)response.StatusCode;
            // Codes below 300 count as success, so 204 gives ✔, 301 gives ↪, and 404 or 500 gives
            // ✘.
            string icon = code < 300 ? "✔" : code < 400 ? "↪" : "✘";
            NotificationService.Notify("HTTP",
                $"{icon} {code} {response.ReasonPhrase}  ({sw.ElapsedMilliseconds}ms)  · 결과 복사됨");
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports its 10-second Timeout as a TaskCanceledException, hence this
            // message.
            NotificationService.Notify("HTTP", "요청 타임아웃 (10초 초과)");
        }
        catch (HttpRequestException ex)
        {
            NotificationService.Notify("HTTP", $"요청 오류: {ex.Message}");
        }
        catch (Exception ex)
        {
            NotificationService.Notify("HTTP", $"오류: {ex.Message}");
        }
    }

    // ─── 내부 헬퍼 ───────────────────────────────────────────────────────────

    private static readonly HttpClient _client = new(new HttpClientHandler
    {
        AllowAutoRedirect = true,
        MaxAutomaticRedirections = 3,
        // 사내 자체서명 인증서 환경에서 사용
        ServerCertificateCustomValidationCallback = (request, _, _, errors) =>
            errors == SslPolicyErrors.None ||
            (request.RequestUri != null && IsInternalUrl(request.RequestUri.ToString())),
    })
    { Timeout = TimeSpan.FromSeconds(10) };

    private static bool IsInternalUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        var lower = uri.Host.ToLowerInvariant();
        if (lower == "localhost") return true;
        if (!System.Net.IPAddress.TryParse(lower, out var ip) ||
            ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return false;
        return lower == "127.0.0.1" ||
               lower.StartsWith("192.168.")   ||
               lower.StartsWith("10.")         ||
               Regex.IsMatch(lower, @"^172\.(1[6-9]|2\d|3[01])\.");
    }

    /// <summary>
    /// URLs longer than 60 characters keep their first 60 and gain an ellipsis, so an 80-character
    /// URL shows as 61 characters.
    /// </summary>
    private static string TruncateUrl(string url)
        => url.Length <= 60 ? url : url[..60] + "…";
}
