/*
 * Parses an amount and an optional mode from the query and returns rows for tips, discounts, VAT
 * or splitting a bill, each result row carrying a ("copy", text) tuple that ExecuteAsync copies to
 * the clipboard. GetItemsAsync reads the first word as the amount through TryParseAmount, then
 * checks the second word for discount keywords, VAT keywords, a "/" split or a tip percentage, in
 * that order, and otherwise falls back to a table of standard tip rates. Each Build method is a
 * lazy iterator whose rows are collected with AddRange, and every money value is formatted by
 * FormatKrw.
 */
using System.Globalization;
using System.Windows;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// Tip/할인/분할 계산기 Quick 플러그인.
/// prefix: tip
///
/// 사용법:
///   tip 50000           → 팁 10/15/18/20/25% 계산
///   tip 50000 15        → 15% 팁 포함 합계
///   tip 50000 15 4      → 15% 팁 포함 4명 분할
///   tip 50000 off 20    → 20% 할인가
///   tip 50000 vat       → VAT 10% 계산
///   tip 50000 / 4       → 4명 균등 분할 (팁 없이)
/// </summary>
public class TipHandler : IActionHandler
{
    public string Prefix => "tip";
    public PluginMetadata Metadata => new(
        "Tip",
        "팁·할인·분할 계산기 — 팁 % · 할인 · VAT · 인원 분할",
        "1.0", "ExampleDev", null);

    /// <summary>
    /// Tip rates listed when only an amount is given.
    /// </summary>
    private static readonly int[] DefaultTipRates = [10, 15, 18, 20, 25];
    /// <summary>
    /// Comparison rows in discount mode; a typed rate equal to one of these is dropped from the
    /// list.
    /// </summary>
    private static readonly int[] DefaultDiscountRates = [5, 10, 15, 20, 30, 50];

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();
        var items = new List<LauncherItem>();

        if (string.IsNullOrWhiteSpace(q))
        {
            // With no amount only example rows are shown, and none of them carry copy data.
            items.Add(new LauncherItem(
                "팁·할인·분할 계산기",
                "예: tip 50000  /  tip 50000 15  /  tip 50000 off 20  /  tip 50000 / 4",
                null, null, null, "\uE8F0"));
            items.Add(new LauncherItem("tip 50000",        "50,000원 팁 계산",         null, null, null, "\uE8F0"));
            items.Add(new LauncherItem("tip 50000 15 4",   "15% 팁 + 4명 분할",       null, null, null, "\uE8F0"));
            items.Add(new LauncherItem("tip 50000 off 20", "20% 할인가",               null, null, null, "\uE8F0"));
            items.Add(new LauncherItem("tip 50000 vat",    "VAT 10% 계산",             null, null, null, "\uE8F0"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 금액 파싱 (콤마 제거)
        var parts = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // q is not empty here, so Split yields at least one word and parts[0] exists; the same
        // parser reads every numeric word, so "50,000원" works as well as "50000".
        if (!TryParseAmount(parts[0], out var amount))
        {
            items.Add(new LauncherItem("금액 형식 오류", "예: tip 50000  또는  tip 50,000", null, null, null, "\uE783"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // "off" / "할인" — 할인 모드
        if (parts.Length >= 2 && (parts[1].ToLowerInvariant() == "off" ||
                                   parts[1].ToLowerInvariant() == "discount" ||
                                   parts[1].ToLowerInvariant() == "할인"))
        {
            // A missing or unreadable rate falls back to 10%, so "tip 50000 off" gives 45,000원.
            decimal discountPct = parts.Length >= 3 && TryParseAmount(parts[2], out var dp) ? dp : 10;
            items.AddRange(BuildDiscountItems(amount, (double)discountPct));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // "vat" / "세금" — VAT 모드
        if (parts.Length >= 2 && (parts[1].ToLowerInvariant() == "vat" ||
                                   parts[1].ToLowerInvariant() == "세금" ||
                                   parts[1].ToLowerInvariant() == "tax"))
        {
            // VAT also defaults to 10%, and a third word can set another rate.
            double vatRate = parts.Length >= 3 && TryParseAmount(parts[2], out var v) ? (double)v : 10;
            items.AddRange(BuildVatItems(amount, vatRate));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // "/" — 팁 없는 순수 분할
        if (parts.Length >= 3 && parts[1] == "/" && TryParseAmount(parts[2], out var splitN))
        {
            // The count is truncated to int, so "2.7" splits among 2; zero or negative counts are
            // raised to 1 inside BuildSplitItems.
            items.AddRange(BuildSplitItems(amount, 0, (int)splitN));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // "tip% [people]" — 팁 모드
        if (parts.Length >= 2 && TryParseAmount(parts[1], out var tipPct))
        {
            // The person count defaults to 1 and is truncated to int; "tip 50000 15 4" gives tip
            // 7,500, total 57,500 and 14,375 per person.
            int people = parts.Length >= 3 && TryParseAmount(parts[2], out var ppl) ? (int)ppl : 1;
            items.AddRange(BuildTipItems(amount, (double)tipPct, people));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 기본: 10/15/18/20/25% 팁 + 인원 분할
        items.AddRange(BuildDefaultTipItems(amount));
        // Reached with a lone amount or a second word that none of the checks above accept; that
        // word is ignored.
        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Only rows with a ("copy", string) tuple act; headers and example rows have null Data and
        // do nothing.
        if (item.Data is ("copy", string text))
        {
            // The clipboard call is marshalled to the UI thread through the WPF dispatcher, and
            // any exception becomes a failure notification instead of propagating.
            try { Application.Current.Dispatcher.Invoke(() => Clipboard.SetText(text)); Services.NotificationService.Notify("Tip", "클립보드에 복사했습니다."); }
            catch { Services.NotificationService.Notify("Tip", "클립보드에 복사하지 못했습니다."); }
        }
        return Task.CompletedTask;
    }

    // ── 항목 생성 ──────────────────────────────────────────────────────────

    private static IEnumerable<LauncherItem> BuildDefaultTipItems(decimal amount)
    {
        yield return new LauncherItem($"원금  {FormatKrw(amount)}", "팁 퍼센트별 합계", null, ("copy", FormatKrw(amount)), null, "\uE8F0");
        foreach (var pct in DefaultTipRates)
        {
            // Example: 50,000 at 15% gives a tip of 7,500 and a total of 57,500; the arithmetic
            // stays in decimal throughout.
            var tip   = amount * pct / 100m;
            var total = amount + tip;
            yield return new LauncherItem($"{pct}%  →  {FormatKrw(total)}", $"팁 {FormatKrw(tip)}  ·  합계 {FormatKrw(total)}",
                null, ("copy", FormatKrw(total)), null, "\uE8F0");
        }
        // These two split rows divide the amount before any tip.
        yield return new LauncherItem($"2명 분할", FormatKrw(amount / 2), null, ("copy", FormatKrw(amount / 2)), null, "\uE8F0");
        yield return new LauncherItem($"4명 분할", FormatKrw(amount / 4), null, ("copy", FormatKrw(amount / 4)), null, "\uE8F0");
    }

    private static IEnumerable<LauncherItem> BuildTipItems(decimal amount, double tipPct, int people)
    {
        var tip     = amount * (decimal)tipPct / 100m;
        var total   = amount + tip;
        // For one person perPerson equals total, and its row is only produced when people is above
        // 1.
        var perPerson = people > 1 ? total / people : total;

        yield return new LauncherItem($"합계  {FormatKrw(total)}", $"원금 {FormatKrw(amount)}  +  팁 {tipPct}% ({FormatKrw(tip)})", null, ("copy", FormatKrw(total)), null, "\uE8F0");
        yield return new LauncherItem($"원금", FormatKrw(amount), null, ("copy", FormatKrw(amount)), null, "\uE8F0");
        yield return new LauncherItem($"팁 {tipPct}%", FormatKrw(tip), null, ("copy", FormatKrw(tip)), null, "\uE8F0");
        yield return new LauncherItem($"합계", FormatKrw(total), null, ("copy", FormatKrw(total)), null, "\uE8F0");
        if (people > 1)
            yield return new LauncherItem($"{people}명 분할", $"1인당 {FormatKrw(perPerson)}", null, ("copy", FormatKrw(perPerson)), null, "\uE8F0");
    }

    private static IEnumerable<LauncherItem> BuildDiscountItems(decimal amount, double discountPct)
    {
        var discount = amount * (decimal)discountPct / 100m;
        var discounted = amount - discount;

        yield return new LauncherItem($"할인가  {FormatKrw(discounted)}", $"{discountPct}% 할인  (할인액 {FormatKrw(discount)})", null, ("copy", FormatKrw(discounted)), null, "\uE8F0");
        yield return new LauncherItem($"원가", FormatKrw(amount), null, ("copy", FormatKrw(amount)), null, "\uE8F0");
        yield return new LauncherItem($"할인 {discountPct}%", FormatKrw(discount), null, ("copy", FormatKrw(discount)), null, "\uE8F0");
        yield return new LauncherItem($"할인가", FormatKrw(discounted), null, ("copy", FormatKrw(discounted)), null, "\uE8F0");
        yield return new LauncherItem("── 할인율 비교 ──", "", null, null, null, "\uE8F0");
        // The typed rate is cast to int for this comparison, so 20 removes 20% from the list while
        // 12.5 removes nothing.
        foreach (var pct in DefaultDiscountRates.Where(r => r != (int)discountPct))
        {
            var d = amount * pct / 100m;
            yield return new LauncherItem($"{pct}%  →  {FormatKrw(amount - d)}", $"할인 {FormatKrw(d)}", null, ("copy", FormatKrw(amount - d)), null, "\uE8F0");
        }
    }

    private static IEnumerable<LauncherItem> BuildVatItems(decimal amount, double vatRate)
    {
        // The forward figures treat the input as the price before VAT: 50,000 at 10% gives 5,000
        // VAT and a 55,000 total.
        var vat      = amount * (decimal)vatRate / 100m;
        var withVat  = amount + vat;
        // The reverse figures treat the input as already including VAT: 55,000 at 10% gives 50,000
        // supply value and 5,000 VAT, while 50,000 gives 45,454.55 and 4,545.45.
        var exVat    = amount / (1 + (decimal)vatRate / 100m);
        var vatOnly  = amount - amount / (1 + (decimal)vatRate / 100m);

        yield return new LauncherItem($"VAT 포함  {FormatKrw(withVat)}", $"VAT {vatRate}%  ({FormatKrw(vat)})", null, ("copy", FormatKrw(withVat)), null, "\uE8F0");
        yield return new LauncherItem($"입력액 (VAT 별도)", FormatKrw(amount), null, ("copy", FormatKrw(amount)), null, "\uE8F0");
        yield return new LauncherItem($"VAT {vatRate}%", FormatKrw(vat), null, ("copy", FormatKrw(vat)), null, "\uE8F0");
        yield return new LauncherItem($"VAT 포함 합계", FormatKrw(withVat), null, ("copy", FormatKrw(withVat)), null, "\uE8F0");
        yield return new LauncherItem("── 역산 (VAT 포함가 입력 시) ──", "", null, null, null, "\uE8F0");
        yield return new LauncherItem($"공급가액 (VAT 제외)", FormatKrw(exVat) ?? "", null, ("copy", FormatKrw(exVat)), null, "\uE8F0");
        yield return new LauncherItem($"VAT 금액", FormatKrw(vatOnly) ?? "", null, ("copy", FormatKrw(vatOnly)), null, "\uE8F0");
    }

    private static IEnumerable<LauncherItem> BuildSplitItems(decimal amount, double tipPct, int people)
    {
        if (people <= 0) people = 1;
        // The only caller in this file passes 0, so the tip is zero and total equals the amount.
        var tip       = tipPct > 0 ? amount * (decimal)tipPct / 100m : 0;
        var total     = amount + tip;
        var perPerson = total / people;
        // Example: 50,000 among 3 is 16,666.67 each exactly, which rounds up to 16,700.
        var rounded   = Math.Ceiling(perPerson / 100) * 100; // 100원 단위 올림

        yield return new LauncherItem($"{people}명 분할  1인 {FormatKrw(perPerson)}", $"합계 {FormatKrw(total)}", null, ("copy", FormatKrw(perPerson)), null, "\uE8F0");
        yield return new LauncherItem($"합계", FormatKrw(total), null, ("copy", FormatKrw(total)), null, "\uE8F0");
        yield return new LauncherItem($"1인 (정확)", FormatKrw(perPerson), null, ("copy", FormatKrw(perPerson)), null, "\uE8F0");
        yield return new LauncherItem($"1인 (100원↑)", FormatKrw(rounded), null, ("copy", FormatKrw(rounded)), null, "\uE8F0");
    }

    // ── 유틸 ──────────────────────────────────────────────────────────────

    private static bool TryParseAmount(string s, out decimal result)
    {
        // 콤마·원 제거 후 파싱
        s = s.Replace(",", "").Replace("원", "").Trim();
        // NumberStyles.Any with the invariant culture accepts a sign, a decimal point and exponent
        // notation; a failed parse returns false and sets result to 0.
        return decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out result);
    }

    /// <summary>
    /// Whole amounts print without decimals and others with two, grouped by the current culture's
    /// rules: 57500 gives "57,500원" and 16666.666… gives "16,666.67원".
    /// </summary>
    private static string FormatKrw(decimal amount) =>
        amount == Math.Floor(amount)
            ? $"{amount:N0}원"
            : $"{amount:N2}원";
}
