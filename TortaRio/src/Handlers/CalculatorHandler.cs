/*
 * Answers the text after the "=" prefix with one result row and copies that row's Data to the
 * clipboard when it is run. It tries a currency query first, then a unit conversion, then a math
 * expression, and the first match wins. Only input that both converters reject is evaluated as
 * math.
 */
using System.Windows;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// Prefix = "=" 로 수식을 평가하는 계산기 핸들러.
/// 예: "= 1+2", "= sqrt(16) + sin(pi/6)"
/// </summary>
public class CalculatorHandler : IActionHandler
{
    public string? Prefix => "=";

    public PluginMetadata Metadata => new(
        Id:   "Calculator",
        Name: "Calculator",
        Description: "수식 계산기 — = 뒤에 수식 입력",
        Version: "1.0",
        Author: "Launcher Team");

    public async Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return new[]
            {
                new LauncherItem(
                    "수식을 입력하세요",
                    "예: 1+2*3 · sqrt(16) · 100km in miles · 100 USD to KRW",
                    null, null, null,
                    "\uE8EF"),
            };
        }

        var trimmed = query.Trim();

        // 통화 변환 시도 ("100 USD to KRW" 패턴)
        if (CurrencyConverter.IsCurrencyQuery(trimmed))
        {
            // Currency rows come straight from CurrencyConverter.ConvertAsync, unchanged, and the
            // cancellation token is passed through.
            return await CurrencyConverter.ConvertAsync(trimmed, ct);
        }

        // 단위 변환 시도 ("100km in miles" 패턴)
        if (UnitConverter.TryConvert(trimmed, out var convertResult))
        {
            return new[]
            {
                new LauncherItem(
                    convertResult,
                    $"{trimmed}  ·  Enter로 클립보드에 복사",
                    null,
                    convertResult, // Enter 시 복사할 값
                    null,
                    "\uE8EF"),
            };
        }

        try
        {
            var value = MathEvaluator.Evaluate(trimmed);
            var result = FormatResult(value);

            return new[]
            {
                new LauncherItem(
                    result,
                    $"{trimmed} = {result}  ·  Enter로 클립보드에 복사",
                    null,
                    result, // Enter 시 복사할 값
                    null,
                    "\uE8EF"),
            };
        }
        catch (Exception ex)
        {
            // Any evaluation error becomes a row with null Data, so it copies nothing, and its
            // subtitle is the exception message.
            return new[]
            {
                new LauncherItem(
                    "계산할 수 없습니다",
                    ex.Message,
                    null, null, null,
                    "\uEA39"),
            };
        }
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is string result)
        {
            try
            {
                // SetText runs on the current thread with no dispatcher hop.
                Clipboard.SetText(result);
            }
            catch (Exception) { Services.NotificationService.Notify("Calculator", "클립보드에 복사하지 못했습니다."); }
        }
        return Task.CompletedTask;
    }

    /// <summary>결과 값을 보기 좋게 포맷합니다.</summary>
    private static string FormatResult(double value)
    {
        // NaN and the infinities get symbols. Whole numbers below 1e15 in magnitude are cast to
        // long, so 6.0 prints "6". Everything else uses G10, which means ten significant digits,
        // not ten decimals: 1/3 prints "0.3333333333" and 1e20 prints "1E+20".
        if (double.IsNaN(value))
            return "NaN";
        if (double.IsPositiveInfinity(value))
            return "∞";
        if (double.IsNegativeInfinity(value))
            return "-∞";

        // 정수이면 정수로 표시
        if (value == Math.Floor(value) && Math.Abs(value) < 1e15)
            return ((long)value).ToString();

        // 소수점은 최대 10자리까지
        return value.ToString("G10", System.Globalization.CultureInfo.InvariantCulture);
    }
}
