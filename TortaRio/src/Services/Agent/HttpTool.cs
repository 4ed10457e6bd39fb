/*
 * Sends one HTTP request on behalf of the agent and returns the status line, content type and a
 * bounded response body as text. ExecuteAsync first refuses all requests in internal operation
 * mode, then refuses URLs whose host is not loopback or a private IPv4 literal (IsAllowedHost). It
 * then builds the request with optional headers and a JSON body and sends it through one shared
 * client under a per-call timeout. Redirects are not followed, so only the checked URL is ever
 * requested.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>
/// AI용 HTTP 클라이언트 도구 — 로컬 API 테스트, 웹훅 호출 등.
/// 보안: localhost/127.0.0.1/사내 네트워크 IP만 허용.
/// </summary>
public class HttpTool : IAgentTool
{
    /// <summary>
    /// Used as the tool name the model calls.
    /// </summary>
    public string Name => "http_tool";
    public string Description =>
        "Make HTTP requests to local or internal APIs. Supports GET, POST, PUT, DELETE methods " +
        "with JSON body and custom headers. Only allows localhost and internal network addresses " +
        "(security restriction). Use this for testing APIs, fetching data from internal services, or webhooks.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new Dictionary<string, ToolProperty>
        {
            ["method"] = new() { Type = "string", Description = "HTTP method", Enum = new() { "GET", "POST", "PUT", "DELETE", "PATCH" } },
            ["url"] = new() { Type = "string", Description = "Request URL (localhost or internal network only)" },
            ["body"] = new() { Type = "string", Description = "Request body (JSON string, for POST/PUT/PATCH)" },
            ["headers"] = new() { Type = "string", Description = "Custom headers as JSON object, e.g. {\"Authorization\": \"Bearer token\"}" },
            ["timeout"] = new() { Type = "string", Description = "Request timeout in seconds (default: 30, max: 120)" },
        },
        Required = new() { "method", "url" }
    };

    // 재사용 가능한 HttpClient (GC 압력 방지)
    private static readonly HttpClient _client = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        // Disables the client-wide timeout; each call sets its own limit through the linked token
        // source instead.
        Timeout = System.Threading.Timeout.InfiniteTimeSpan,
    };

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        var method = args.GetProperty("method").GetString()?.ToUpperInvariant() ?? "GET";
        var url = args.GetProperty("url").GetString() ?? "";
        var body = args.TryGetProperty("body", out var b) ? b.GetString() ?? "" : "";
        var headersJson = args.TryGetProperty("headers", out var h) ? h.GetString() ?? "" : "";
        // The timeout arrives as a string: a missing or non-numeric value gives 30 seconds, and
        // "300" is capped to 120.
        var timeout = args.TryGetProperty("timeout", out var t) && int.TryParse(t.GetString(), out var ts) ? Math.Min(ts, 120) : 30;

        // 사내모드: 권한 확인을 거치지 않고 직접 불려도 HTTP 요청을 막는다
        if (OperationModePolicy.IsInternal(context.OperationMode))
            return ToolResult.Fail("사내모드에서는 HTTP 요청이 차단됩니다. 사외모드로 바꾼 뒤 다시 시도하세요.");

        // 보안: localhost/사내 네트워크만 허용
        if (!IsAllowedHost(url))
            return ToolResult.Fail("보안 제한: localhost, 127.0.0.1, 사내 네트워크(10.x, 172.16-31.x, 192.168.x)만 허용됩니다.");

        try
        {
            // An unexpected method string is still passed to HttpMethod as given.
            var httpMethod = new HttpMethod(method);
            using var request = new HttpRequestMessage(httpMethod, url);

            // 커스텀 헤더
            if (!string.IsNullOrEmpty(headersJson))
            {
                // A headers string that is not a JSON object of strings throws here and ends in
                // the generic failure result. Entries that the request header collection refuses
                // are dropped without error, because the Try call returns false.
                using var headersDoc = JsonDocument.Parse(headersJson);
                foreach (var prop in headersDoc.RootElement.EnumerateObject())
                    request.Headers.TryAddWithoutValidation(prop.Name, prop.Value.GetString());
            }

            // Body
            if (!string.IsNullOrEmpty(body) && method is "POST" or "PUT" or "PATCH")
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");

            // Linking keeps the caller's cancellation in effect while adding the timeout, for
            // example 30 seconds.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(timeout));

            using var response = await _client.SendAsync(request, cts.Token);
            var statusCode = (int)response.StatusCode;
            // Reads with the same token, so the timeout also covers downloading the body.
            var responseBody = await response.Content.ReadAsStringAsync(cts.Token);

            // 응답 포맷팅
            var sb = new StringBuilder();
            // Non-success statuses still produce an Ok result; the status line tells the model
            // what happened.
            sb.AppendLine($"HTTP {statusCode} {response.ReasonPhrase}");
            sb.AppendLine($"Content-Type: {response.Content.Headers.ContentType}");
            sb.AppendLine();

            // JSON 응답이면 예쁘게 포맷팅
            if (response.Content.Headers.ContentType?.MediaType?.Contains("json") == true)
            {
                try
                {
                    using var doc = JsonDocument.Parse(responseBody);
                    // Re-indents any media type containing "json", for example
                    // "application/problem+json"; if parsing fails, the raw text is kept.
                    responseBody = JsonSerializer.Serialize(doc.RootElement, new JsonSerializerOptions { WriteIndented = true });
                }
                catch { /* 파싱 실패 시 원본 사용 */ }
            }

            // 응답 크기 제한
            if (responseBody.Length > 8000)
                responseBody = responseBody[..8000] + $"\n... (truncated, total {responseBody.Length} chars)";

            // Bodies are cut at 8000 characters, so a 10000-character body keeps its first 8000
            // followed by "... (truncated, total 10000 chars)".
            sb.Append(responseBody);

            return ToolResult.Ok(sb.ToString());
        }
        catch (TaskCanceledException)
        {
            // Timeout cancellation surfaces as TaskCanceledException and is reported with the
            // configured seconds.
            return ToolResult.Fail($"요청 시간 초과 ({timeout}초)");
        }
        catch (Exception ex)
        {
            return ToolResult.Fail($"HTTP 요청 실패: {ex.Message}");
        }
    }

    /// <summary>로컬/사내 네트워크 주소만 허용 (보안)</summary>
    private static bool IsAllowedHost(string url)
    {
        // Relative or unparsable URLs are rejected before any host checks.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        var host = uri.Host;

        // localhost variants
        if (host is "localhost" or "127.0.0.1" or "::1" or "[::1]") return true;

        // Private IP ranges
        if (IPAddress.TryParse(host, out var ip))
        {
            var bytes = ip.GetAddressBytes();
            if (bytes.Length == 4)
            {
                // 10.0.0.0/8
                if (bytes[0] == 10) return true;
                // 172.16.0.0/12
                if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) return true;
                // 192.168.0.0/16
                if (bytes[0] == 192 && bytes[1] == 168) return true;
            }
        }

        // Hostnames other than localhost, including internal DNS names, are rejected because only
        // IP literals reach the range checks.
        return false;
    }
}
