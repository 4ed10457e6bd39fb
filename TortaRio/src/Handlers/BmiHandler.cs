/*
 * Parses "bmi" queries into health figures. A height and weight give BMI, its grade, the
 * normal-weight range and the gap to that range's midpoint. An optional age and sex add a
 * Harris-Benedict basal rate with daily calories for five activity levels, and "ideal" with a
 * height gives weight bands only. GetItemsAsync checks ranges and returns one error row for the
 * first bad value. The Build methods yield rows lazily using GetGrade, and copyable rows carry a
 * ("copy", text) tuple that ExecuteAsync puts on the clipboard.
 */
using System.Windows;

namespace TortaRio.Handlers;

/// <summary>
/// BMI·건강 계산기 핸들러.
///
/// 트리거: "bmi "
///   bmi 170 65          → BMI와 정상 체중 범위
///   bmi 170 65 30       → 30세 기준 기초대사량 포함
///   bmi 170 65 30 m     → 30세 남성 기준 기초대사량
///   bmi 170 65 30 f     → 30세 여성 기준 기초대사량
///   bmi ideal 170       → 키 기준 적정 체중 범위
/// </summary>
public class BmiHandler : IActionHandler
{
    public string? Prefix => "bmi";

    public PluginMetadata Metadata => new(
        "BMI",
        "BMI·건강 계산기 — BMI · 적정 체중 · 기초대사량 · 칼로리",
        "1.0",
        "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();
        var items = new List<LauncherItem>();

        if (string.IsNullOrWhiteSpace(q))
        {
            items.Add(new LauncherItem("BMI·건강 계산기", "예: bmi 170 65  /  bmi 170 65 30 m  /  bmi ideal 170",
                Symbol: "\uE73E"));
            items.Add(new LauncherItem("bmi <키cm> <몸무게kg>", "BMI 지수 계산", Symbol: "\uE73E"));
            items.Add(new LauncherItem("bmi <키> <몸무게> <나이>", "기초대사량 포함", Symbol: "\uE73E"));
            items.Add(new LauncherItem("bmi <키> <몸무게> <나이> m/f", "성별 포함 (남/여)", Symbol: "\uE73E"));
            items.Add(new LauncherItem("bmi ideal <키cm>", "적정 체중 범위", Symbol: "\uE73E"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        var parts = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // bmi ideal <키>
        if (parts[0].Equals("ideal", StringComparison.OrdinalIgnoreCase))
        {
            // A missing or unparsable height, or one outside 100 to 250 cm, gives one prompt row
            // instead of figures.
            if (parts.Length < 2 || !double.TryParse(parts[1], out double h) || h < 100 || h > 250)
            {
                items.Add(new LauncherItem("키를 입력하세요", "예: bmi ideal 170", Symbol: "\uE783"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }
            items.AddRange(BuildIdealItems(h));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // bmi <키> <몸무게> [나이] [m/f]
        if (!double.TryParse(parts[0].Replace("cm",""), out double height) || height < 100 || height > 250)
        {
            items.Add(new LauncherItem("키 형식 오류", "키를 cm 단위로 입력하세요 (예: 170)",
                Symbol: "\uE783"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // The "cm" and "kg" suffixes are removed case-sensitively before parsing, so "170cm 65kg"
        // works but "170CM" fails. Parsing follows the current culture, and weight must be 20 to
        // 300.
        if (parts.Length < 2 || !double.TryParse(parts[1].Replace("kg",""), out double weight) || weight < 20 || weight > 300)
        {
            items.Add(new LauncherItem("몸무게를 입력하세요", $"키 {height}cm → 예: bmi {height} 65",
                Symbol: "\uE783"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        int? age = null;
        bool? male = null;

        // Tokens after the weight may come in any order, and a later sex or age token overrides an
        // earlier one. Tokens that match neither, including ages outside 1 to 120, are silently
        // ignored.
        for (int i = 2; i < parts.Length; i++)
        {
            var p = parts[i].ToLowerInvariant();
            if (p is "m" or "male" or "남" or "남자" or "남성") { male = true; continue; }
            if (p is "f" or "female" or "여" or "여자" or "여성") { male = false; continue; }
            if (int.TryParse(p, out int a) && a is >= 1 and <= 120) { age = a; continue; }
        }

        items.AddRange(BuildBmiItems(height, weight, age, male));
        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Copies on the dispatcher thread, as BaseConvertHandler does; any failure becomes a
        // notification.
        if (item.Data is ("copy", string text))
        {
            try
            {
                Application.Current.Dispatcher.Invoke(() => Clipboard.SetText(text));
                Services.NotificationService.Notify("BMI", "클립보드에 복사했습니다.");
            }
            catch { Services.NotificationService.Notify("BMI", "클립보드에 복사하지 못했습니다."); }
        }
        return Task.CompletedTask;
    }

    // ────────────────────────────────────────────────────────────────────────────

    private static IEnumerable<LauncherItem> BuildBmiItems(double height, double weight, int? age, bool? male)
    {
        // Example: 170 cm and 65 kg give hm² = 2.89 and BMI ≈ 22.49, shown as "BMI 22.5 (정상)".
        double hm  = height / 100.0;
        double bmi = weight / (hm * hm);
        var (grade, gradeEmoji) = GetGrade(bmi);

        var bmiStr = $"BMI {bmi:F1}  ({grade})";
        yield return new LauncherItem(bmiStr, $"키 {height}cm  ·  몸무게 {weight}kg",
            Symbol: "\uE73E", Data: ("copy", bmiStr));

        yield return new LauncherItem($"BMI 지수", $"{bmi:F2}  {gradeEmoji}",
            Symbol: "\uE73E", Data: ("copy", $"{bmi:F2}"));

        yield return new LauncherItem($"판정", grade, Symbol: "\uE73E", Data: ("copy", grade));

        // 정상 체중 범위 (BMI 18.5~22.9)
        double idealMin = 18.5 * hm * hm;
        // The normal range is BMI 18.5 to 22.9 times hm². For 170 cm that is ≈53.47 to 66.18 kg.
        double idealMax = 22.9 * hm * hm;
        var rangeStr = $"{idealMin:F1}kg ~ {idealMax:F1}kg";
        yield return new LauncherItem("적정 체중 범위", rangeStr,
            Symbol: "\uE73E", Data: ("copy", rangeStr));

        // 현재 체중과 표준과의 차이
        double diff = weight - (idealMin + idealMax) / 2;
        // A gap within 0.5 kg of the range midpoint gets no row. At 170 cm the midpoint is ≈59.82,
        // so 65 kg reads "+5.2kg 과잉".
        if (Math.Abs(diff) > 0.5)
        {
            var diffStr = diff > 0 ? $"+{diff:F1}kg 과잉" : $"{diff:F1}kg 부족";
            yield return new LauncherItem("표준 체중 대비", diffStr,
                Symbol: "\uE73E", Data: ("copy", diffStr));
        }

        // BMI 기준 범위
        yield return new LauncherItem("── BMI 기준 (WHO 아시아태평양) ──", "", Symbol: "\uE73E");
        yield return new LauncherItem("저체중",   "BMI < 18.5",     Symbol: "\uE73E");
        yield return new LauncherItem("정상",      "18.5 ≤ BMI < 23", Symbol: "\uE73E");
        yield return new LauncherItem("과체중",   "23 ≤ BMI < 25",  Symbol: "\uE73E");
        yield return new LauncherItem("비만 1단계","25 ≤ BMI < 30",  Symbol: "\uE73E");
        yield return new LauncherItem("비만 2단계", "BMI ≥ 30",      Symbol: "\uE73E");

        // 기초대사량 (Harris-Benedict)
        if (age.HasValue)
        {
            // Reached only when an age was given. Without a sex token, the male and female
            // formulas are averaged. For 170 cm, 65 kg and age 30 this gives about 1,605 male,
            // 1,445 female and 1,525 averaged kcal.
            double bmr;
            string bmrLabel;
            if (male == true)
            {
                bmr = 88.362 + 13.397 * weight + 4.799 * height - 5.677 * age.Value;
                bmrLabel = "남성 기초대사량 (Harris-Benedict)";
            }
            else if (male == false)
            {
                bmr = 447.593 + 9.247 * weight + 3.098 * height - 4.330 * age.Value;
                bmrLabel = "여성 기초대사량 (Harris-Benedict)";
            }
            else
            {
                bmr = (88.362 + 13.397 * weight + 4.799 * height - 5.677 * age.Value +
                       447.593 + 9.247 * weight + 3.098 * height - 4.330 * age.Value) / 2;
                bmrLabel = "기초대사량 (남녀 평균)";
            }

            var bmrStr = $"{bmr:N0} kcal/일";
            yield return new LauncherItem("── 대사량 ──", "", Symbol: "\uE73E");
            yield return new LauncherItem(bmrLabel, bmrStr,
                Symbol: "\uE73E", Data: ("copy", bmrStr));

            // 활동 수준별 일일 필요 칼로리
            var activities = new[]
            {
                ("비활동 (거의 운동 없음)", 1.2),
                ("저활동 (주 1~3회 운동)", 1.375),
                ("보통 활동 (주 3~5회)", 1.55),
                ("활동적 (주 6~7회)", 1.725),
                ("매우 활동적 (하루 2회)", 1.9),
            };
            foreach (var (label, factor) in activities)
            {
                // Each factor scales the basal rate; for example, 1,605 × 1.2 ≈ 1,926 kcal. The
                // copied text drops the per-day suffix.
                var cal = bmr * factor;
                var calStr = $"{cal:N0} kcal/일";
                yield return new LauncherItem(label, calStr,
                    Symbol: "\uE73E", Data: ("copy", $"{cal:N0} kcal"));
            }
        }
    }

    private static IEnumerable<LauncherItem> BuildIdealItems(double height)
    {
        double hm = height / 100.0;
        double idealMin = 18.5 * hm * hm;
        double idealMax = 22.9 * hm * hm;
        // The midpoint is BMI 20.7, the mean of 18.5 and 22.9; for 170 cm it is ≈59.82 kg.
        double idealMid = (idealMin + idealMax) / 2;

        yield return new LauncherItem($"키 {height}cm 적정 체중", $"{idealMin:F1}kg ~ {idealMax:F1}kg",
            Symbol: "\uE73E", Data: ("copy", $"{idealMin:F1}kg ~ {idealMax:F1}kg"));
        // Copy values for the three single weights are the bare number without the kg unit.
        yield return new LauncherItem("최소 정상 체중 (BMI 18.5)", $"{idealMin:F1}kg",
            Symbol: "\uE73E", Data: ("copy", $"{idealMin:F1}"));
        yield return new LauncherItem("표준 체중 (BMI 20.7)", $"{idealMid:F1}kg",
            Symbol: "\uE73E", Data: ("copy", $"{idealMid:F1}"));
        yield return new LauncherItem("최대 정상 체중 (BMI 22.9)", $"{idealMax:F1}kg",
            Symbol: "\uE73E", Data: ("copy", $"{idealMax:F1}"));

        // 과체중 기준
        double overMin = 23.0 * hm * hm;
        // Overweight spans BMI 23 to 24.9 and obesity starts at 25. At 170 cm these are ≈66.47 to
        // 71.96 kg and ≈72.25 kg.
        double overMax = 24.9 * hm * hm;
        double obese   = 25.0 * hm * hm;
        yield return new LauncherItem("과체중 범위 (BMI 23~24.9)", $"{overMin:F1}kg ~ {overMax:F1}kg",
            Symbol: "\uE73E");
        yield return new LauncherItem("비만 기준 (BMI ≥ 25)", $"{obese:F1}kg 이상", Symbol: "\uE73E");
    }

    /// <summary>
    /// Arms are tried top-down and each upper bound is exclusive, so exactly 23.0 is 과체중 and
    /// exactly 18.5 is 정상. These match the bounds in the fixed table rows of BuildBmiItems.
    /// </summary>
    private static (string grade, string emoji) GetGrade(double bmi) => bmi switch
    {
        < 18.5 => ("저체중",    "🔵"),
        < 23.0 => ("정상",      "🟢"),
        < 25.0 => ("과체중",   "🟡"),
        < 30.0 => ("비만 1단계","🟠"),
        _       => ("비만 2단계","🔴"),
    };
}
