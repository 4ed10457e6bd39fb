/*
 * Turns JWT-shaped strings into launcher rows for inspection only, without checking signatures;
 * the token comes from the typed query or from the clipboard. GetItemsAsync picks a token and a
 * mode ("all", "header" or "payload") and passes both to DecodeJwt. DecodeJwt decodes each segment
 * with TryDecodeBase64Url and builds rows through ExtractJsonFields, ExtractExpiry and
 * TryPrettyJson. Rows that can be copied carry a ("copy", text) tuple in Data, and ExecuteAsync
 * writes that text to the clipboard. Clipboard reads and writes run through the WPF application
 * dispatcher.
 */
using System.Text.Json;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// JWT 토큰 디코더 핸들러 — "jwt" 프리픽스.
///
/// 사용법:
///   jwt                     — 클립보드 토큰 디코딩
///   jwt eyJ…                — 직접 입력 토큰 디코딩
///   jwt header              — 헤더만 표시
///   jwt payload             — 페이로드만 표시
///
/// JWT 구조: header.payload.signature (각 Base64URL 인코딩)
/// </summary>
public class JwtHandler : IActionHandler
{
    public string Prefix => "jwt";
    public PluginMetadata Metadata => new("JWT", "JWT 토큰 디코더 — 헤더 · 페이로드 · 만료일 분석", "1.0", "AX");

    /// <summary>
    /// An empty query shows the clipboard token or help rows. Otherwise the first word picks a
    /// subcommand. AddRange consumes the lazy DecodeJwt sequence right away, so all decoding
    /// finishes before the task is returned.
    /// </summary>
    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();
        var items = new List<LauncherItem>();

        if (string.IsNullOrWhiteSpace(q))
        {
            // 클립보드 자동 감지
            var clipboard = GetClipboard();
            if (LooksJwt(clipboard))
                items.AddRange(DecodeJwt(clipboard, "all"));
            else
            {
                items.Add(new LauncherItem("JWT 디코더", "JWT 토큰을 클립보드에 복사하거나 직접 입력하세요"));
                items.Add(new LauncherItem("jwt eyJ…", "토큰 직접 입력"));
                items.Add(new LauncherItem("jwt header", "헤더만 표시"));
                items.Add(new LauncherItem("jwt payload", "페이로드만 표시"));
            }
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // Splitting into at most two pieces lets "header eyJ…" give the keyword in parts[0] and
        // the token in parts[1].
        var parts = q.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var sub = parts[0].ToLowerInvariant();

        switch (sub)
        {
            case "header":
            {
                var src = GetTokenSource(parts);
                items.AddRange(DecodeJwt(src, "header"));
                break;
            }
            case "payload" or "claims" or "body":
            {
                var src = GetTokenSource(parts);
                items.AddRange(DecodeJwt(src, "payload"));
                break;
            }
            default:
            {
                // 토큰이 직접 입력된 경우
                var token = LooksJwt(q) ? q : GetClipboard();
                if (!LooksJwt(token))
                {
                    items.Add(new LauncherItem("JWT 형식 아님", "eyJ…로 시작하는 JWT 토큰을 입력하거나 클립보드에 복사하세요",
                        Symbol: "\uE783"));
                    break;
                }
                items.AddRange(DecodeJwt(token, "all"));
                break;
            }
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Only a two-element tuple whose first element is "copy" and whose second is a string is
        // acted on, so rows without Data, such as section dividers, do nothing. A failed clipboard
        // write is swallowed, and no notification is shown.
        if (item.Data is ("copy", string text))
        {
            try
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    System.Windows.Clipboard.SetText(text));
                Services.NotificationService.Notify("JWT", "클립보드에 복사했습니다.");
            }
            catch { }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Emits the header, payload and signature sections in that order for "all". If a segment fails
    /// Base64URL decoding, its section is left out without any message.
    /// </summary>
    private static IEnumerable<LauncherItem> DecodeJwt(string token, string mode)
    {
        if (!LooksJwt(token))
        {
            yield return new LauncherItem("JWT 없음", "클립보드에 eyJ…로 시작하는 JWT가 없습니다", Symbol: "\uE783");
            yield break;
        }

        // A two-segment token such as "a.b" is still decoded, and in "all" mode it is reported as
        // having no signature.
        var parts = token.Split('.');
        if (parts.Length < 2)
        {
            yield return new LauncherItem("형식 오류", "JWT는 최소 2개의 점(.)으로 구성됩니다", Symbol: "\uE783");
            yield break;
        }

        // 헤더
        if (mode is "header" or "all")
        {
            var headerJson = TryDecodeBase64Url(parts[0]);
            if (headerJson != null)
            {
                // If the decoded header is not valid JSON, the raw decoded text is offered for
                // copying instead.
                var pretty = TryPrettyJson(headerJson) ?? headerJson;
                yield return new LauncherItem("─ 헤더 ─", "");
                foreach (var f in ExtractJsonFields(headerJson, "헤더")) yield return f;
                yield return new LauncherItem("헤더 JSON", "전체 복사",
                    Data: ("copy", pretty));
            }
        }

        // 페이로드
        if (mode is "payload" or "all")
        {
            if (parts.Length < 2) { yield return new LauncherItem("페이로드 없음", "JWT에 페이로드가 없습니다", Symbol: "\uE783"); yield break; }
            var payloadJson = TryDecodeBase64Url(parts[1]);
            if (payloadJson != null)
            {
                yield return new LauncherItem("─ 페이로드 ─", "");

                // 만료 감지
                var expItem = ExtractExpiry(payloadJson);
                if (expItem != null) yield return expItem;

                foreach (var f in ExtractJsonFields(payloadJson, "페이로드")) yield return f;

                var pretty = TryPrettyJson(payloadJson) ?? payloadJson;
                yield return new LauncherItem("페이로드 JSON", "전체 복사",
                    Data: ("copy", pretty));
            }
        }

        // 서명
        if (mode == "all")
        {
            // An empty third segment, as in "a.b.", counts as no signature, the same as having
            // only two segments.
            var hasSig = parts.Length >= 3 && !string.IsNullOrEmpty(parts[2]);
            yield return new LauncherItem("서명",
                hasSig ? "있음 (검증 미지원 — 분석 전용)" : "없음 (alg:none)");
        }
    }

    /// <summary>
    /// Lazy: invalid JSON yields nothing, and the using block disposes the document when
    /// enumeration ends or is abandoned.
    /// </summary>
    private static IEnumerable<LauncherItem> ExtractJsonFields(string json, string section)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(json); }
        catch { yield break; }

        using (doc)
        {
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                var val = prop.Value.ValueKind switch
                {
                    JsonValueKind.String => prop.Value.GetString() ?? "",
                    JsonValueKind.Number => prop.Value.GetRawText(),
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    JsonValueKind.Null => "null",
                    _ => prop.Value.GetRawText()
                };

                // Unix 타임스탬프 변환
                if (prop.Name is "exp" or "iat" or "nbf" &&
                    long.TryParse(val, out var unix))
                {
                    var dt = DateTimeOffset.FromUnixTimeSeconds(unix).ToLocalTime();
                    var dtStr = dt.ToString("yyyy-MM-dd HH:mm:ss");
                    var label = prop.Name switch { "exp" => "만료(exp)", "iat" => "발급(iat)", _ => "유효 시작(nbf)" };
                    // The row shows local time to the second, while the copied value is the
                    // round-trip "o" form, which includes the offset.
                    yield return new LauncherItem(label, dtStr, Data: ("copy", dt.ToString("o")));
                    continue;
                }

                // A 75-character value shows its first 60 characters plus "…", but the copy data
                // keeps all 75.
                var display = val.Length > 60 ? val[..60] + "…" : val;
                yield return new LauncherItem(prop.Name, display, Data: ("copy", val));
            }
        }
    }

    /// <summary>
    /// Returns null when the payload does not parse, exp is missing, exp is not an Int64, or any
    /// later step throws. Integer division truncates toward zero: diff −150 gives "2분 전" and diff
    /// −30 gives "0분 전". A diff of 7200 gives 2 hours, and 59 is shown in seconds.
    /// </summary>
    private static LauncherItem? ExtractExpiry(string payloadJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(payloadJson);
            if (!doc.RootElement.TryGetProperty("exp", out var expEl)) return null;
            if (!expEl.TryGetInt64(out var exp)) return null;

            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var expDt = DateTimeOffset.FromUnixTimeSeconds(exp).ToLocalTime();
            var diff = exp - now;
            string status;
            if (diff < 0) status = $"만료됨 ({Math.Abs(diff / 60)}분 전)";
            else if (diff < 60) status = $"곧 만료 ({diff}초 남음)";
            else if (diff < 3600) status = $"유효 ({diff / 60}분 남음)";
            else if (diff < 86400) status = $"유효 ({diff / 3600}시간 남음)";
            else status = $"유효 ({diff / 86400}일 남음)";

            return new LauncherItem(
                $"만료 상태: {status}",
                expDt.ToString("yyyy-MM-dd HH:mm:ss"),
                Symbol: diff < 0 ? "\uE783" : "\uE73E");
        }
        catch { return null; }
    }

    private static string? TryDecodeBase64Url(string input)
    {
        try
        {
            // Base64URL → Base64 변환
            var s = input.Replace('-', '+').Replace('_', '/');
            // For a 22-character segment, pad = (4 − 2) % 4 = 2. For a 24-character segment, the
            // outer % 4 turns 4 into 0. A length of 4n+1 gets 3 '=' characters, FromBase64String
            // rejects it, and the method returns null.
            var pad = (4 - s.Length % 4) % 4;
            s += new string('=', pad);
            var bytes = Convert.FromBase64String(s);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns null instead of throwing, so callers can fall back to the unformatted decoded text.
    /// </summary>
    private static string? TryPrettyJson(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return JsonSerializer.Serialize(doc.RootElement,
                new JsonSerializerOptions { WriteIndented = true });
        }
        catch { return null; }
    }

    private static bool LooksJwt(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return false;
        s = s.Trim();
        // This is only a shape test: an ordinal, case-sensitive "eyJ" prefix plus at least one
        // dot. The segments themselves are checked later by decoding.
        return s.StartsWith("eyJ", StringComparison.Ordinal) && s.Contains('.');
    }

    private static string GetTokenSource(string[] parts)
    {
        // A second word that does not look like a JWT, as in "header foo", is ignored, and the
        // clipboard is decoded instead.
        if (parts.Length > 1 && LooksJwt(parts[1])) return parts[1];
        return GetClipboard();
    }

    /// <summary>
    /// Returns trimmed clipboard text, or an empty string when the clipboard has no text or when
    /// the dispatcher call throws.
    /// </summary>
    private static string GetClipboard()
    {
        try
        {
            return System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                var text = System.Windows.Clipboard.ContainsText()
                    ? System.Windows.Clipboard.GetText().Trim()
                    : "";
                return text;
            });
        }
        catch { return ""; }
    }
}
