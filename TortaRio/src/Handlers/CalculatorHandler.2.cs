using System.Globalization;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// = 프리픽스로 수식을 계산합니다 (플러그인).
/// 예: = 1+2*3, = sqrt(16), = 100km in miles, = 100 USD to KRW
/// </summary>
public class CalculatorHandler : IActionHandler
{
    public string Prefix => "=";
    public PluginMetadata Metadata => new("Calculator", "수식 계산기 — = 뒤에 수식 입력", "1.0", "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(query))
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem("수식을 입력하세요", "예: 1+2*3 · sqrt(16) · 100km in miles · 100 USD to KRW",
                    Symbol: "\uE8EF"),
            });

        var trimmed = query.Trim();

        // 0) 통화 환산: "100 USD to KRW" — 외부 호출이 섞이므로 별도 비동기 경로
        if (CurrencyConverter.IsCurrencyQuery(trimmed))
            return CurrencyConverter.ConvertAsync(trimmed, ct);

        // 1) 단위 환산: "100km in miles", "32F to C" — 숫자 파서가 처리 못 하는 형태
        if (UnitConverter.TryConvert(trimmed, out var unitResult))
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem(unitResult, $"{trimmed}  ·  Enter로 클립보드에 복사", Symbol: "\uE8EF", Data: unitResult),
            });

        // 2) 일반 수식
        try
        {
            var result = MathEvaluator.Evaluate(trimmed);
            var display = FormatResult(result);

            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem(display, $"{trimmed} = {display}  ·  Enter로 클립보드에 복사",
                    Symbol: "\uE8EF", Data: display),
            });
        }
        catch (Exception ex)
        {
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem("계산할 수 없습니다", ex.Message, Symbol: "\uEA39"),
            });
        }
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is string val)
        {
            try { System.Windows.Clipboard.SetText(val); }
            catch { /* 클립보드 점유 중이면 무시 */ }
        }
        return Task.CompletedTask;
    }

    // ─── 수식 평가 ────────────────────────────────────────

    /// <summary>수치를 깔끔한 형태로 포맷합니다. (정수는 정수로, 소수는 최대 10자리)</summary>
    private static string FormatResult(double value)
    {
        if (double.IsNaN(value)) return "NaN";
        if (double.IsPositiveInfinity(value)) return "∞";
        if (double.IsNegativeInfinity(value)) return "-∞";

        // 정수면 소수점 없이
        if (value == Math.Floor(value) && Math.Abs(value) < 1e15)
            return ((long)value).ToString();

        return value.ToString("G10", CultureInfo.InvariantCulture);
    }
}
