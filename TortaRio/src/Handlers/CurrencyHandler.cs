/*
 * Converts amounts between currencies using a fixed table of KRW-per-unit rates, so every
 * conversion goes amount → KRW → target. GetItemsAsync reads the query as an amount, an optional
 * source code or Korean alias, and an optional target. With no target it lists the amount in KRW
 * and the main currencies; with an empty query it shows a usage hint and the main rates. Items
 * carrying a ("copy", text) tuple are handled by ExecuteAsync, which puts the text on the
 * clipboard through the UI dispatcher.
 */
using System.Windows;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// 환율 변환기 핸들러. prefix "currency"로 사용.
/// 예: currency 100 usd, currency 50000 krw eur, currency rates
/// API 키 없이 내장 환율 사용.
/// </summary>
public class CurrencyHandler : IActionHandler
{
    public string Prefix => "currency";
    public PluginMetadata Metadata => new(
        "Currency", "환율 변환기 — KRW·USD·EUR·JPY·CNY 등 주요 통화 변환", "1.0", "AX");

    // 간단한 고정 환율 (KRW 기준)
    private static readonly Dictionary<string, (string Name, string Symbol, double ToKrw)> Rates =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["KRW"] = ("한국 원",    "₩", 1.0),
            ["USD"] = ("미국 달러",  "$", 1370.0),
            ["EUR"] = ("유로",       "€", 1480.0),
            ["JPY"] = ("일본 엔",   "¥",   9.2),   // 100엔 = 약 920원
            ["CNY"] = ("중국 위안",  "¥", 189.0),
            ["GBP"] = ("영국 파운드","£", 1730.0),
            ["HKD"] = ("홍콩 달러", "HK$", 175.0),
            ["TWD"] = ("대만 달러",  "NT$",  42.0),
            ["SGD"] = ("싱가포르 달러","S$", 1020.0),
            ["AUD"] = ("호주 달러",  "A$",  870.0),
            ["CAD"] = ("캐나다 달러","C$",  995.0),
            ["CHF"] = ("스위스 프랑","Fr", 1540.0),
            ["MYR"] = ("말레이시아 링깃","RM",310.0),
            ["THB"] = ("태국 바트", "฿",  38.5),
            ["VND"] = ("베트남 동",  "₫",   0.054),
        };

    // 약칭 별칭
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["달러"] = "USD", ["엔"] = "JPY", ["위안"] = "CNY", ["유로"] = "EUR",
        ["파운드"] = "GBP", ["원"] = "KRW", ["엔화"] = "JPY", ["달러화"] = "USD",
        ["프랑"] = "CHF", ["바트"] = "THB", ["동"] = "VND", ["링깃"] = "MYR",
    };

    /// <summary>
    /// The order here is the display order of both main-currency lists.
    /// </summary>
    private static readonly string[] MainCurrencies = ["USD", "EUR", "JPY", "CNY", "GBP", "HKD", "SGD", "AUD"];

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();
        var items = new List<LauncherItem>();

        // An empty query shows a hint, a header and one "1 CODE = N KRW" line per main currency,
        // rounded to whole won with N0.
        if (string.IsNullOrWhiteSpace(q))
        {
            items.Add(new LauncherItem("환율 변환기",
                "예: currency 100 usd  /  currency 50000 krw eur  /  currency rates",
                null, null, null, Symbol: "\uE8C7"));

            items.Add(new LauncherItem("── 주요 통화 (KRW 기준) ──", "", null, null, null, Symbol: "\uE8C7"));
            foreach (var code in MainCurrencies)
            {
                if (Rates.TryGetValue(code, out var info))
                    items.Add(new LauncherItem($"1 {code}  =  {info.ToKrw:N0} KRW",
                        info.Name + "  (" + info.Symbol + ")", null, ("copy", $"1 {code} = {info.ToKrw:N0} KRW"), null, Symbol: "\uE8C7"));
            }
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // Repeated spaces are dropped, so "100   usd" parses like "100 usd". parts[0] always
        // exists because q has a non-space character here.
        var parts = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // currency rates — 전체 환율 표시
        if (parts[0].Equals("rates", StringComparison.OrdinalIgnoreCase)
            || parts[0].Equals("list", StringComparison.OrdinalIgnoreCase))
        {
            items.Add(new LauncherItem($"전체 환율표  ({Rates.Count}개 통화)", "KRW 기준 내장 환율",
                null, null, null, Symbol: "\uE8C7"));

            // Sorted by code for a stable alphabetical table. Two decimals are used here so small
            // rates such as VND's 0.054 still show as 0.05 rather than 0.
            foreach (var (code, info) in Rates.OrderBy(r => r.Key))
                items.Add(new LauncherItem($"1 {code}  =  {info.ToKrw:N2} KRW",
                    info.Symbol + "  " + info.Name, null, ("copy", $"1 {code} = {info.ToKrw:N2} KRW"), null, Symbol: "\uE8C7"));

            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 파싱: "100 usd" or "100 usd krw" or "100 usd eur"
        if (!TryParseAmount(parts[0], out double amount))
        {
            items.Add(new LauncherItem("금액 형식 오류", "예: currency 100 usd", null, null, null, Symbol: "\uE783"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // A bare amount is taken as KRW, e.g. "currency 50000".
        var fromCode = parts.Length >= 2 ? ResolveCode(parts[1]) : "KRW";
        // An unresolved target is kept as typed so the "unsupported target" item can show it.
        var toCode   = parts.Length >= 3 ? (ResolveCode(parts[2]) ?? parts[2]) : null;

        if (fromCode == null)
        {
            items.Add(new LauncherItem("알 수 없는 통화", $"'{parts[1]}' 코드를 찾을 수 없습니다. 예: USD EUR JPY CNY", null, null, null, Symbol: "\uE783"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        if (!Rates.TryGetValue(fromCode, out var fromInfo))
        {
            items.Add(new LauncherItem("지원하지 않는 통화", fromCode, null, null, null, Symbol: "\uE783"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // KRW로 변환
        double krwAmount = amount * fromInfo.ToKrw;

        // Example: "100 usd eur" gives 100 × 1370 = 137,000 KRW, then 137,000 / 1480 ≈ 92.57,
        // shown as "$100.00 USD  =  €92.57 EUR".
        if (toCode != null)
        {
            if (!Rates.TryGetValue(toCode, out var toInfo))
            {
                items.Add(new LauncherItem("지원하지 않는 대상 통화", toCode, null, null, null, Symbol: "\uE783"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }

            double converted = krwAmount / toInfo.ToKrw;
            var resultStr = $"{FormatAmount(amount, fromCode)}  =  {FormatAmount(converted, toCode)}";
            items.Add(new LauncherItem(resultStr,
                $"{fromInfo.Name} → {toInfo.Name}  (Enter 복사)", null, ("copy", resultStr), null, Symbol: "\uE8C7"));

            // This item copies only the number with two decimals, even for JPY, KRW or VND, whose
            // displayed form has none.
            items.Add(new LauncherItem($"{FormatAmount(converted, toCode)}", "변환 결과", null, ("copy", $"{converted:N2}"), null, Symbol: "\uE8C7"));
        }
        else
        {
            items.Add(new LauncherItem($"{FormatAmount(amount, fromCode)}  변환 결과",
                $"주요 통화 기준 (내장 환율)", null, null, null, Symbol: "\uE8C7"));
            // From KRW, the main list is used as is. From any other currency, KRW is listed first
            // and the source is left out. For example, "100 jpy" gives 920 KRW, then USD ≈ 0.67,
            // and so on.
            foreach (var mc in fromCode == "KRW" ? MainCurrencies : new[] { "KRW" }.Concat(MainCurrencies.Where(c => c != fromCode)))
            {
                if (Rates.TryGetValue(mc, out var mcInfo))
                {
                    var mc_amount = krwAmount / mcInfo.ToKrw;
                    var resultLine = FormatAmount(mc_amount, mc);
                    items.Add(new LauncherItem(resultLine,
                        mcInfo.Name + "  (" + mcInfo.Symbol + ")", null, ("copy", resultLine), null, Symbol: "\uE8C7"));
                }
            }
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Only items whose data is a two-element tuple of "copy" and a string do anything. All
        // others complete without effect.
        if (item.Data is System.Runtime.CompilerServices.ITuple { Length: 2 } t
            && t[0] is "copy"
            && t[1] is string text)
        {
            try
            {
                // The WPF clipboard has to be set on the UI thread, so the call goes through the
                // application dispatcher. Any exception from it or from the notification is caught
                // and dropped.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    Clipboard.SetText(text));
                NotificationService.Notify("Currency", "클립보드에 복사했습니다.");
            }
            catch { }
        }
        return Task.CompletedTask;
    }

    private static string? ResolveCode(string input)
    {
        // Rates matches case-insensitively, so "usd" is found. The code is upper-cased because
        // later checks such as fromCode == "KRW" and FormatAmount's code patterns compare exactly.
        if (Rates.ContainsKey(input)) return input.ToUpperInvariant();
        // Korean aliases map straight to uppercase codes, e.g. "엔" → "JPY". Anything else returns
        // null.
        if (Aliases.TryGetValue(input, out var code)) return code;
        return null;
    }

    private static bool TryParseAmount(string s, out double result)
    {
        result = 0;
        // Commas are removed first, so "50,000" reads as 50000. As a result, a comma-decimal form
        // like "1,5" becomes 15.
        s = s.Replace(",", "").Trim();
        return double.TryParse(s,
            System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out result);
    }

    private static string FormatAmount(double amount, string code)
    {
        if (!Rates.TryGetValue(code, out var info)) return $"{amount:N2} {code}";
        // JPY, KRW and VND are shown as whole numbers. Codes missing from Rates are formatted
        // earlier with two decimals and no symbol.
        int decimals = code is "JPY" or "KRW" or "VND" ? 0 : 2;
        string formatted = decimals == 0 ? $"{amount:N0}" : $"{amount:N2}";
        return $"{info.Symbol}{formatted} {code}";
    }
}
