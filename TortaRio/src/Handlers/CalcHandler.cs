/*
 * Implements a command-style scientific calculator. The query is split on spaces into a function
 * name followed by up to two numeric arguments, parsed with the invariant culture. Constants are
 * handled first, then the one-argument functions, then the two-argument ones. A `break` out of
 * either switch leaves any error item already added, and the final count check returns it; the
 * unknown-function item appears only when nothing was added. Every result row carries a ("copy",
 * text) payload, which ExecuteAsync puts on the clipboard.
 */
using System.Windows;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// calc — 공학 계산기.
/// sin·cos·tan·asin·acos·atan·sqrt·pow·log10·log2·ln·exp·abs·
/// ceil·floor·round·factorial·gcd·lcm·mod·deg·rad 등 표준/공학 함수 지원.
/// 단위 변환(deg↔rad)은 수식 파싱 없이 함수 호출로 처리.
/// </summary>
public class CalcHandler : IActionHandler
{
    public string Prefix => "calc";

    public PluginMetadata Metadata => new(
        "Calc",
        "공학 계산기 — sin·cos·log·sqrt·factorial·GCD·LCM 등",
        "1.0",
        "Sample Author");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();
        var items = new List<LauncherItem>();

        if (string.IsNullOrWhiteSpace(q))
        {
            items.Add(new LauncherItem("공학 계산기", "calc sin/cos/tan/sqrt/log/ln/pow/factorial/gcd/lcm/pi/e/deg/rad/abs/ceil/floor/round", null, null, null, Symbol: "\uE8EF"));
            items.Add(BuildUsage("삼각함수", "calc sin 45  /  calc cos 60  /  calc tan 30"));
            items.Add(BuildUsage("제곱근·거듭제곱", "calc sqrt 144  /  calc pow 2 10"));
            items.Add(BuildUsage("로그", "calc log 1000  /  calc ln 2.718"));
            items.Add(BuildUsage("팩토리얼", "calc factorial 12"));
            items.Add(BuildUsage("GCD · LCM", "calc gcd 12 18  /  calc lcm 4 6"));
            items.Add(BuildUsage("상수", "calc pi  /  calc e"));
            items.Add(BuildUsage("단위 변환", "calc deg 1.5707  /  calc rad 90"));
            items.Add(BuildUsage("기타", "calc abs -42  /  calc ceil 3.2  /  calc floor 3.8  /  calc round 3.567 2"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // With RemoveEmptyEntries, repeated spaces are ignored, and the empty query has already
        // returned above, so tokens[0] always exists.
        var tokens = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var fn = tokens[0].ToLowerInvariant();

        // 상수
        if (fn == "pi")
        {
            return Result(items, "π (Pi)", Math.PI, "π", isAngle: false);
        }
        if (fn == "e")
        {
            return Result(items, "e (자연상수)", Math.E, "e", isAngle: false);
        }
        if (fn == "phi")
        {
            return Result(items, "φ (황금비)", 1.6180339887, "φ", isAngle: false);
        }

        // 단일 인수 함수
        if (tokens.Length >= 2 && double.TryParse(tokens[1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double arg1))
        {
            switch (fn)
            {
                case "sin":
                    return Result(items, $"sin({arg1}°)", Math.Sin(DegToRad(arg1)), "sin");
                case "cos":
                    return Result(items, $"cos({arg1}°)", Math.Cos(DegToRad(arg1)), "cos");
                case "tan":
                    // tan(90°) = ±∞ 처리
                    if (Math.Abs(Math.Abs(arg1 % 180) - 90) < 1e-9)
                    {
                        items.Add(ErrorItem("tan(90°±n·180°)는 정의되지 않습니다 (무한대)"));
                        return Task.FromResult<IEnumerable<LauncherItem>>(items);
                    }
                    return Result(items, $"tan({arg1}°)", Math.Tan(DegToRad(arg1)), "tan");
                case "asin":
                    if (arg1 < -1 || arg1 > 1) { items.Add(ErrorItem("asin 입력값은 -1 ~ 1 범위여야 합니다")); break; }
                    return Result(items, $"asin({arg1}) °", RadToDeg(Math.Asin(arg1)), "asin", isAngle: true);
                case "acos":
                    if (arg1 < -1 || arg1 > 1) { items.Add(ErrorItem("acos 입력값은 -1 ~ 1 범위여야 합니다")); break; }
                    return Result(items, $"acos({arg1}) °", RadToDeg(Math.Acos(arg1)), "acos", isAngle: true);
                case "atan":
                    return Result(items, $"atan({arg1}) °", RadToDeg(Math.Atan(arg1)), "atan", isAngle: true);
                case "sqrt":
                    if (arg1 < 0) { items.Add(ErrorItem("음수의 실수 제곱근은 정의되지 않습니다")); break; }
                    return Result(items, $"√{arg1}", Math.Sqrt(arg1), "sqrt");
                case "cbrt":
                    return Result(items, $"∛{arg1}", Math.Cbrt(arg1), "cbrt");
                case "log":
                    // When a numeric third token is present, this case steps aside so that "log
                    // base value" is handled by the two-argument log below.
                    if (tokens.Length >= 3 && double.TryParse(tokens[2], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out _)) break;
                    if (arg1 <= 0) { items.Add(ErrorItem("log 입력값은 양수여야 합니다")); break; }
                    return Result(items, $"log₁₀({arg1})", Math.Log10(arg1), "log10");
                case "log2":
                    if (arg1 <= 0) { items.Add(ErrorItem("log2 입력값은 양수여야 합니다")); break; }
                    return Result(items, $"log₂({arg1})", Math.Log2(arg1), "log2");
                case "ln":
                    if (arg1 <= 0) { items.Add(ErrorItem("ln 입력값은 양수여야 합니다")); break; }
                    return Result(items, $"ln({arg1})", Math.Log(arg1), "ln");
                case "exp":
                    return Result(items, $"e^{arg1}", Math.Exp(arg1), "exp");
                case "factorial":
                {
                    // The argument is rounded to the nearest integer, so 4.6 becomes 5. The 0–20
                    // limit keeps the result inside long, since 20! is about 2.43e18 and 21!
                    // exceeds long.MaxValue.
                    long n = (long)Math.Round(arg1);
                    if (n < 0 || n > 20) { items.Add(ErrorItem("팩토리얼은 0~20 범위만 지원합니다")); break; }
                    long fact = Factorial(n);
                    items.Add(new LauncherItem($"{n}! = {fact:N0}", "팩토리얼  · Enter 복사", null, ("copy", $"{fact}"), null, Symbol: "\uE8EF"));
                    items.Add(new LauncherItem("결과", $"{fact}", null, ("copy", $"{fact}"), null, Symbol: "\uE8EF"));
                    return Task.FromResult<IEnumerable<LauncherItem>>(items);
                }
                case "abs":
                    return Result(items, $"|{arg1}|", Math.Abs(arg1), "abs");
                case "ceil":
                    return Result(items, $"⌈{arg1}⌉", Math.Ceiling(arg1), "ceil");
                case "floor":
                    return Result(items, $"⌊{arg1}⌋", Math.Floor(arg1), "floor");
                case "round":
                {
                    int precision = 0;
                    if (tokens.Length >= 3 && int.TryParse(tokens[2], out int p))
                        precision = Math.Clamp(p, 0, 15);
                    double r = Math.Round(arg1, precision, MidpointRounding.AwayFromZero);
                    return Result(items, $"round({arg1}, {precision})", r, "round");
                }
                case "deg":
                    return Result(items, $"{arg1} rad → °", RadToDeg(arg1), "deg", isAngle: true);
                case "rad":
                    return Result(items, $"{arg1}° → rad", DegToRad(arg1), "rad");
                case "sign":
                    items.Add(new LauncherItem($"sign({arg1}) = {Math.Sign(arg1)}", arg1 > 0 ? "양수" : arg1 < 0 ? "음수" : "0", null, ("copy", $"{Math.Sign(arg1)}"), null, Symbol: "\uE8EF"));
                    return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }
        }

        // 이중 인수 함수
        if (tokens.Length >= 3
            && double.TryParse(tokens[1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double a1)
            && double.TryParse(tokens[2], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double a2))
        {
            switch (fn)
            {
                case "pow":
                    return Result(items, $"{a1}^{a2}", Math.Pow(a1, a2), "pow");
                case "log":
                    // Math.Log(a2, a1) takes the base as its second argument; for example, "log 2
                    // 8" computes log base 2 of 8 = 3.
                    if (a1 <= 0 || a2 <= 0 || a1 == 1) { items.Add(ErrorItem("밑과 진수는 양수, 밑 ≠ 1 이어야 합니다")); break; }
                    return Result(items, $"log_({a1}) {a2}", Math.Log(a2, a1), "log");
                case "atan2":
                    return Result(items, $"atan2({a1},{a2}) °", RadToDeg(Math.Atan2(a1, a2)), "atan2", isAngle: true);
                case "hypot":
                    return Result(items, $"hypot({a1},{a2})", Math.Sqrt(a1 * a1 + a2 * a2), "hypot");
                case "gcd":
                {
                    // GCD and LCM work on the absolute values of the rounded arguments, so "gcd
                    // -12 18.4" computes GCD(12, 18) = 6.
                    long ga = (long)Math.Abs(Math.Round(a1));
                    long gb = (long)Math.Abs(Math.Round(a2));
                    long g = GcdLong(ga, gb);
                    items.Add(new LauncherItem($"GCD({ga}, {gb}) = {g}", "최대공약수  · Enter 복사", null, ("copy", $"{g}"), null, Symbol: "\uE8EF"));
                    items.Add(new LauncherItem("결과", $"{g}", null, ("copy", $"{g}"), null, Symbol: "\uE8EF"));
                    return Task.FromResult<IEnumerable<LauncherItem>>(items);
                }
                case "lcm":
                {
                    long la = (long)Math.Abs(Math.Round(a1));
                    long lb = (long)Math.Abs(Math.Round(a2));
                    long g = GcdLong(la, lb);
                    // Dividing by the GCD before multiplying keeps the intermediate smaller. For 4
                    // and 6, g = 2, so (4 / 2) * 6 = 12. g is 0 only when both inputs are 0, and
                    // the result is then defined as 0.
                    long lcm = (g == 0) ? 0 : (la / g) * lb;
                    items.Add(new LauncherItem($"LCM({la}, {lb}) = {lcm}", "최소공배수  · Enter 복사", null, ("copy", $"{lcm}"), null, Symbol: "\uE8EF"));
                    items.Add(new LauncherItem("결과", $"{lcm}", null, ("copy", $"{lcm}"), null, Symbol: "\uE8EF"));
                    return Task.FromResult<IEnumerable<LauncherItem>>(items);
                }
                case "mod":
                    if (a2 == 0) { items.Add(ErrorItem("0으로 나눌 수 없습니다")); break; }
                    // Floating-point % keeps the dividend's sign, so "mod -7 3" gives -1, not 2.
                    return Result(items, $"{a1} mod {a2}", a1 % a2, "mod");
            }
        }

        // Reached when a switch broke out after adding an error item, so the error is shown
        // instead of the unknown-function message.
        if (items.Count > 0)
            return Task.FromResult<IEnumerable<LauncherItem>>(items);

        items.Add(new LauncherItem($"알 수 없는 함수: '{fn}'", "calc sin/cos/tan/sqrt/log/ln/pow/factorial/gcd/lcm/abs/ceil/floor/round/deg/rad", null, null, null, Symbol: "\uE783"));
        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is ("copy", string text))
        {
            try
            {
                // The clipboard call is marshalled onto the WPF application's dispatcher thread.
                // Any exception, including a missing Application.Current, turns into a failure
                // notification.
                System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.Clipboard.SetText(text));
                TortaRio.Services.NotificationService.Notify("Calc", "클립보드에 복사했습니다.");
            }
            catch { TortaRio.Services.NotificationService.Notify("Calc", "클립보드에 복사하지 못했습니다."); }
        }
        return Task.CompletedTask;
    }

    // ─── 유틸 ──────────────────────────────────────────────────────────────

    private static Task<IEnumerable<LauncherItem>> Result(
        List<LauncherItem> items, string label, double value, string fn, bool isAngle = false)
    {
        // The copied text is the formatted number without the degree suffix, so pasted angle
        // results stay numeric.
        string formatted = FormatDouble(value);
        string angleNote = isAngle ? " °" : "";
        items.Add(new LauncherItem(label + " = " + formatted + angleNote, "· Enter 복사",
            null, ("copy", formatted), null, Symbol: "\uE8EF"));
        items.Add(new LauncherItem("결과", formatted + angleNote,
            null, ("copy", formatted), null, Symbol: "\uE8EF"));
        // The scientific-notation row is skipped for angles and for zero. The log₁₀ row is added
        // only for positive values, where the logarithm is defined.
        if (!isAngle && value != 0)
        {
            items.Add(new LauncherItem("과학적 표기법", $"{value:E6}", null, ("copy", $"{value:E6}"), null, Symbol: "\uE8EF"));
            if (value > 0)
                items.Add(new LauncherItem("log₁₀ 값", $"{Math.Log10(value):F6}", null, null, null, Symbol: "\uE8EF"));
        }
        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    private static string FormatDouble(double v)
    {
        if (double.IsNaN(v)) return "NaN";
        if (double.IsPositiveInfinity(v)) return "+∞";
        if (double.IsNegativeInfinity(v)) return "-∞";
        // 정수이면 정수로 표시
        if (v == Math.Floor(v) && Math.Abs(v) < 1e15)
            return $"{(long)v}";
        return $"{v:G15}";
    }

    private static LauncherItem BuildUsage(string title, string example)
        => new(title, example, null, null, null, Symbol: "\uE8EF");

    private static LauncherItem ErrorItem(string msg)
        => new(msg, "올바른 입력 형식을 확인하세요", null, null, null, Symbol: "\uE783");

    private static double DegToRad(double deg) => deg * Math.PI / 180.0;
    private static double RadToDeg(double rad) => rad * 180.0 / Math.PI;

    private static long Factorial(long n)
    {
        long result = 1;
        for (long i = 2; i <= n; i++) result *= i;
        return result;
    }

    /// <summary>
    /// Euclid's algorithm recurses until the remainder is zero. For example, (12, 18) → (18, 12) →
    /// (12, 6) → (6, 0) returns 6. GcdLong(0, 0) returns 0.
    /// </summary>
    private static long GcdLong(long a, long b) => b == 0 ? a : GcdLong(b, a % b);
}
