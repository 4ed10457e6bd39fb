/*
 * Turns queries such as "100 USD to KRW" into conversion results, using exchange rates fetched
 * over HTTP. IsCurrencyQuery only tests the pattern. ConvertAsync matches it again, gets the base
 * currency's full rate table from GetRatesAsync, multiplies, and builds two launcher items.
 * GetRatesAsync keeps one table per base code in a static in-memory cache for an hour, so repeated
 * queries from the same base reuse one fetch. Errors come back as launcher items rather than
 * exceptions, and a query cancelled by the caller yields an empty list.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// 실시간 환율 환산 — Calculator가 비수식 입력을 처리할 때 사용합니다.
/// 예: "100 USD to KRW", "1.5 EUR in JPY"
///
/// API: open.er-api.com
/// 캐시: 1시간 — 같은 base 통화의 다중 결과는 같은 페치 한 번으로 처리
/// </summary>
internal static class CurrencyConverter
{
    // "100 USD to KRW" / "1.5 EUR in JPY" / "100usd to krw"
    private static readonly Regex _pattern = new(
        @"^(\d+(?:\.\d+)?)\s+([A-Za-z]{3})\s+(?:to|in)\s+([A-Za-z]{3})$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Keyed by the uppercased base code; each entry holds the fetch time and every rate returned
    /// for that base, and a refetch overwrites the entry.
    /// </summary>
    private static readonly Dictionary<string, (DateTime ts, Dictionary<string, double> rates)> _cache = new();
    /// <summary>
    /// One client is shared by all requests; a request slower than five seconds fails and is
    /// reported through the general catch in ConvertAsync.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private static readonly TimeSpan CacheTtl = TimeSpan.FromHours(1);

    // 통화 코드 → 통화명 한글화 (대표 통화만)
    private static readonly Dictionary<string, string> _names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["KRW"] = "원", ["USD"] = "달러", ["EUR"] = "유로", ["JPY"] = "엔",
        ["GBP"] = "파운드", ["CNY"] = "위안", ["HKD"] = "홍콩달러", ["SGD"] = "싱가포르달러",
        ["CAD"] = "캐나다달러", ["AUD"] = "호주달러", ["CHF"] = "스위스프랑", ["TWD"] = "대만달러",
        ["MXN"] = "멕시코페소", ["BRL"] = "브라질헤알", ["INR"] = "인도루피", ["RUB"] = "루블",
        ["THB"] = "바트", ["VND"] = "동", ["IDR"] = "루피아", ["MYR"] = "링깃",
        ["PHP"] = "페소", ["NZD"] = "뉴질랜드달러", ["SEK"] = "크로나", ["NOK"] = "크로나(노르)",
        ["DKK"] = "크로나(덴)", ["AED"] = "디르함", ["SAR"] = "리얄",
    };

    /// <summary>
    /// Requires whitespace between the amount and each code, and accepts only unsigned amounts and
    /// three-letter codes.
    /// </summary>
    public static bool IsCurrencyQuery(string input)
        => _pattern.IsMatch(input.Trim());

    public static async Task<IEnumerable<LauncherItem>> ConvertAsync(string input, CancellationToken ct)
    {
        // The pattern is matched again here because ConvertAsync can be called without a prior
        // IsCurrencyQuery check.
        var m = _pattern.Match(input.Trim());
        if (!m.Success)
            return new[] { new LauncherItem("통화 형식 오류", "예: 100 USD to KRW", Symbol: "\uEA39") };

        // The regex already guarantees a plain decimal, so this branch guards only against values
        // that cannot be parsed as a double.
        if (!double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var amount))
            return new[] { new LauncherItem("숫자 형식 오류", "", Symbol: "\uEA39") };

        // Uppercasing makes "usd" and "USD" share one cache entry and one request path.
        var from = m.Groups[2].Value.ToUpperInvariant();
        var to = m.Groups[3].Value.ToUpperInvariant();

        try
        {
            // Null means the response did not report success or had no rates; network and parse
            // errors throw instead and reach the catch blocks below.
            var rates = await GetRatesAsync(from, ct);
            if (rates == null)
                return new[] { new LauncherItem("환율 조회 실패", "네트워크 연결을 확인하세요", Symbol: "\uE7BA") };
            // The target code is looked up in the fetched table, so any code the service returns
            // is supported, not only those with Korean names.
            if (!rates.TryGetValue(to, out var rate))
                return new[] { new LauncherItem($"지원하지 않는 통화: {to}", "3자리 ISO 4217 코드를 입력하세요", Symbol: "\uEA39") };

            // Example: 100 USD to KRW at a rate of 1457.15 gives 145715; KRW, JPY, IDR and VND are
            // shown with no decimals ("145,715"), all others with two.
            var converted = amount * rate;
            // Codes missing from the name table fall back to the code itself.
            var fromKo = _names.TryGetValue(from, out var fn) ? fn : from;
            var toKo = _names.TryGetValue(to, out var tn) ? tn : to;
            // 1000단위 콤마 + 적절한 소수점
            var displayConverted = to is "KRW" or "JPY" or "IDR" or "VND"
                ? converted.ToString("N0", CultureInfo.CurrentCulture)
                : converted.ToString("N2", CultureInfo.CurrentCulture);

            // 환율 자체도 의미 있게 표시 — 큰 값은 N4, 작은 값은 G4 (예: 1457.15 / 0.0006858)
            var rateDisplay = rate < 0.01
                ? rate.ToString("G4", CultureInfo.InvariantCulture)
                : rate.ToString("N4", CultureInfo.CurrentCulture);

            // The first item copies the amount with its code, the second copies only the formatted
            // number.
            var resultStr = $"{displayConverted} {to}";
            return new[]
            {
                new LauncherItem(
                    Title: $"{amount:N2} {from}  =  {resultStr}",
                    SubText: $"1 {from}({fromKo}) = {rateDisplay} {to}({toKo})  ·  Enter로 복사",
                    Symbol: "\uE8EF",
                    Data: resultStr),
                new LauncherItem(
                    Title: $"숫자만: {displayConverted}",
                    SubText: "Enter로 숫자만 복사",
                    Symbol: "\uE8EF",
                    Data: displayConverted),
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // 사용자가 빠르게 쿼리 변경 시 이전 요청 취소 → 빈 결과 반환해 UI 정상 유지
            return Array.Empty<LauncherItem>();
        }
        catch (Exception ex)
        {
            // Reached on HTTP failures, malformed JSON, and timeouts, because the filter above
            // handles cancellation only when the caller's token was cancelled.
            LogService.Warn($"환율 조회 오류: {ex.Message}");
            return new[] { new LauncherItem("환율 조회 실패", ex.Message, Symbol: "\uE7BA") };
        }
    }

    /// <summary>
    /// 베이스 통화의 모든 환율을 가져옵니다 — 캐시 적용.
    /// </summary>
    private static async Task<Dictionary<string, double>?> GetRatesAsync(string baseCurrency, CancellationToken ct)
    {
        // An entry older than the one-hour TTL is refetched rather than removed.
        if (_cache.TryGetValue(baseCurrency, out var cached) && DateTime.Now - cached.ts < CacheTtl)
            return cached.rates;

        // The base is three letters and uppercased before it reaches this path.
        var url = $"https://open.er-api.com/v6/latest/{baseCurrency}";
        var json = await _http.GetStringAsync(url, ct);
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A response whose "result" is missing or not "success" gives null rather than an
        // exception.
        if (!root.TryGetProperty("result", out var resultEl) || resultEl.GetString() != "success") return null;
        if (!root.TryGetProperty("rates", out var ratesEl)) return null;

        // The case-insensitive comparer lets lowercase target codes match too.
        var rates = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var prop in ratesEl.EnumerateObject())
        {
            // A rate that is not a JSON number throws here and the error propagates to
            // ConvertAsync.
            rates[prop.Name] = prop.Value.GetDouble();
        }
        // Only a fully parsed table is cached, so a failed fetch is retried on the next query.
        _cache[baseCurrency] = (DateTime.Now, rates);
        return rates;
    }
}
