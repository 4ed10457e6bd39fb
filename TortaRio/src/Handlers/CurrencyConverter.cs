/*
 * Converts an amount between currencies for queries such as "100 USD to KRW". ConvertAsync parses
 * the query with the shared pattern and gets the rate table for the source currency from
 * GetRatesAsync. It returns two launcher rows, or a single error row. Rate tables are kept in a
 * static cache keyed by base currency and are fetched again after an hour.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// 실시간 환율 변환. open.er-api.com 사용.
/// 쿼리 형식: "100 USD to KRW", "5000 EUR in JPY"
/// </summary>
internal static class CurrencyConverter
{
    // 패턴: 숫자 + 공백 + 영문 통화코드 + 공백 + (to|in) + 공백 + 영문 통화코드
    private static readonly Regex _pattern = new(
        @"^(\d+(?:\.\d+)?)\s+([A-Za-z]{3})\s+(?:to|in)\s+([A-Za-z]{3})$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Maps a base currency to the time its table was fetched and the table itself; an entry older
    /// than CacheTtl is replaced on the next lookup.
    /// </summary>
    private static readonly Dictionary<string, (DateTime fetched, Dictionary<string, double> rates)> _cache = new();
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private static readonly TimeSpan CacheTtl = TimeSpan.FromHours(1);

    // ISO 4217 → 한국어 통화명
    private static readonly Dictionary<string, string> _names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["KRW"] = "원",    ["USD"] = "달러",  ["EUR"] = "유로",    ["JPY"] = "엔",
        ["GBP"] = "파운드", ["CNY"] = "위안",  ["HKD"] = "홍콩달러", ["SGD"] = "싱가포르달러",
        ["CAD"] = "캐나다달러", ["AUD"] = "호주달러", ["CHF"] = "스위스프랑", ["TWD"] = "대만달러",
        ["MXN"] = "멕시코페소", ["BRL"] = "브라질헤알", ["INR"] = "인도루피", ["RUB"] = "루블",
        ["THB"] = "바트",  ["VND"] = "동",    ["IDR"] = "루피아",  ["MYR"] = "링깃",
        ["PHP"] = "페소",  ["NZD"] = "뉴질랜드달러", ["SEK"] = "크로나", ["NOK"] = "크로나(노르)",
        ["DKK"] = "크로나(덴)", ["AED"] = "디르함", ["SAR"] = "리얄",
    };

    /// <summary>주어진 쿼리가 환율 변환 형식인지 확인.</summary>
    public static bool IsCurrencyQuery(string input) => _pattern.IsMatch(input.Trim());

    /// <summary>환율 변환 결과를 LauncherItem으로 반환. 실패 시 오류 아이템 1개.</summary>
    public static async Task<IEnumerable<LauncherItem>> ConvertAsync(string input, CancellationToken ct)
    {
        // The pattern is anchored at both ends and takes an unsigned amount with an optional
        // decimal part, so "-5 usd to krw" or "1,000 usd to krw" get the format error row.
        var m = _pattern.Match(input.Trim());
        if (!m.Success)
            return [new LauncherItem("통화 형식 오류", "예: 100 USD to KRW", Symbol: "\uEA39")];

        if (!double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var amount))
            return [new LauncherItem("숫자 형식 오류", "", Symbol: "\uEA39")];

        // Codes are uppercased so they match the name table, the zero-decimal check and the cache
        // key in the same way, whatever case was typed.
        var from = m.Groups[2].Value.ToUpperInvariant();
        var to   = m.Groups[3].Value.ToUpperInvariant();

        try
        {
            // A null table means the service replied without success or without rates; network
            // errors throw instead and reach the catch below.
            var rates = await GetRatesAsync(from, ct);
            if (rates == null)
                return [new LauncherItem("환율 조회 실패", "네트워크 연결을 확인하세요", Symbol: "\uE7BA")];

            if (!rates.TryGetValue(to, out var rate))
                return [new LauncherItem($"지원하지 않는 통화: {to}", "3자리 ISO 4217 코드를 입력하세요", Symbol: "\uEA39")];

            var result = amount * rate;
            var fromName = _names.TryGetValue(from, out var fn) ? fn : from;
            var toName   = _names.TryGetValue(to,   out var tn) ? tn : to;
            // These currencies are shown without decimals and all others with two. With a rate of
            // 1350, "100 USD to KRW" gives 135000, displayed as "135,000" in a culture that groups
            // with commas.
            var resultStr = to is "KRW" or "JPY" or "IDR" or "VND"
                ? result.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)
                : result.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
            // Small rates keep four significant digits instead of four decimals, so a rate of
            // 0.00072 prints as "0.00072" where N4 would give "0.0007".
            var rateStr   = rate < 0.01
                ? rate.ToString("G4", System.Globalization.CultureInfo.InvariantCulture)
                : rate.ToString("N4", System.Globalization.CultureInfo.CurrentCulture);

            var display = $"{resultStr} {to}";
            return new List<LauncherItem>
            {
                // Primary row — shows full formula + result. Enter copies result only.
                new(Title:    $"{amount:N2} {from}  =  {display}",
                    Subtitle:  $"1 {from}({fromName}) = {rateStr} {to}({toName})  ·  Enter로 복사",
                    Data:     display,
                    Symbol:   "\uE8EF"),
                // Second row — clean number only (no currency code); Enter copies it.
                new(Title:    $"숫자만: {resultStr}",
                    Subtitle:  "Enter로 숫자만 복사",
                    Data:     resultStr,
                    Symbol:   "\uE8EF"),
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return []; }
        catch (Exception ex)
        {
            // Cancellation returns an empty list above. Any other failure, including a malformed
            // response, is logged and shown as one error row with the exception message.
            LogService.Warn($"환율 조회 오류: {ex.Message}");
            return [new LauncherItem("환율 조회 실패", ex.Message, Symbol: "\uE7BA")];
        }
    }

    /// <summary>지정된 기준 통화로 환율 테이블 조회 (캐시 1시간). open.er-api.com 사용.</summary>
    private static async Task<Dictionary<string, double>?> GetRatesAsync(string baseCurrency, CancellationToken ct)
    {
        // Age is measured against the local clock; a hit returns the same dictionary instance that
        // was stored.
        if (_cache.TryGetValue(baseCurrency, out var cached) && DateTime.Now - cached.fetched < CacheTtl)
            return cached.rates;

        var url = $"https://open.er-api.com/v6/latest/{baseCurrency}";
        var json = await _http.GetStringAsync(url, ct);
        using var doc  = JsonDocument.Parse(json);
        var root = doc.RootElement;

        // The service reports success in its "result" property; any other value is treated as no
        // data, not as an error.
        if (!root.TryGetProperty("result", out var result) || result.GetString() != "success")
            return null;
        if (!root.TryGetProperty("rates", out var ratesEl))
            return null;

        // Case-insensitive keys let the lookup by target code succeed however the service writes
        // the codes.
        var rates = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var prop in ratesEl.EnumerateObject())
            rates[prop.Name] = prop.Value.GetDouble();

        _cache[baseCurrency] = (DateTime.Now, rates);
        return rates;
    }
}
