/*
 * Converts a number between units of one kind and lists the units of a category. GetItemsAsync
 * splits the query into tokens and checks them in order: an empty query gives help rows, a lone
 * category keyword gives that category's units, and anything else is parsed as a value, a source
 * unit and an optional target unit, looked up through FindUnit. Convert scales through each unit's
 * factor to a shared base unit per category, except temperature, which ConvertTemp routes through
 * Celsius. FormatNum renders the numbers, and each result row carries ("copy", text) data that
 * ExecuteAsync puts on the clipboard. The only state is the two static read-only tables.
 */
using System.Globalization;
using System.Windows;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// 단위 변환기.
///   unit 100 km m      → 100 km = 100000 m
///   unit 5 kg lb       → 5 kg = 11.0231 lb
///   unit 72 f c        → 72°F = 22.222°C
///   unit length        → 길이 단위 목록
/// </summary>
public class UnitHandler : IActionHandler
{
    public string Prefix => "unit";
    /// <summary>
    /// A new metadata object is built on every read of this property.
    /// </summary>
    public PluginMetadata Metadata => new("Unit", "단위 변환기 — 길이·무게·온도·넓이·속도·데이터", "1.0", "AX");

    /// <summary>
    /// ToBase is how many base units (m, kg, m², m/s, byte, Pa or L) one of this unit makes.
    /// Names[0] is used as the shown symbol and, for temperature, as the key ConvertTemp switches
    /// on.
    /// </summary>
    private record UnitDef(string[] Names, double ToBase, UnitCategory Cat, string Display);

    /// <summary>
    /// Enum member names are shown as they stand in list titles and in the category-mismatch
    /// message.
    /// </summary>
    private enum UnitCategory { Length, Weight, Area, Speed, Data, Temperature, Pressure, Volume }

    /// <summary>
    /// Order matters: FindUnit returns the first entry with a matching name, and category lists and
    /// "all units" results follow this order. Temperature factors are 1.0 only to fill the field,
    /// because Convert never multiplies them.
    /// </summary>
    private static readonly UnitDef[] Units =
    [
        // 길이 (기준: m)
        new(["km","킬로미터"],   1000.0,    UnitCategory.Length,      "킬로미터 (km)"),
        new(["m","미터"],        1.0,       UnitCategory.Length,      "미터 (m)"),
        new(["cm","센티미터"],   0.01,      UnitCategory.Length,      "센티미터 (cm)"),
        new(["mm","밀리미터"],   0.001,     UnitCategory.Length,      "밀리미터 (mm)"),
        new(["mi","mile","마일"],1609.344,  UnitCategory.Length,      "마일 (mi)"),
        new(["yd","yard","야드"],0.9144,    UnitCategory.Length,      "야드 (yd)"),
        new(["ft","feet","foot","피트"],0.3048,UnitCategory.Length,   "피트 (ft)"),
        new(["in","inch","인치"],0.0254,    UnitCategory.Length,      "인치 (in)"),
        new(["nm","해리"],       1852.0,    UnitCategory.Length,      "해리 (nm)"),

        // 무게 (기준: kg)
        new(["t","ton","톤"],    1000.0,    UnitCategory.Weight,      "톤 (t)"),
        new(["kg","킬로그램"],   1.0,       UnitCategory.Weight,      "킬로그램 (kg)"),
        new(["g","그램"],        0.001,     UnitCategory.Weight,      "그램 (g)"),
        new(["mg","밀리그램"],   0.000001,  UnitCategory.Weight,      "밀리그램 (mg)"),
        new(["lb","lbs","파운드"],0.453592,  UnitCategory.Weight,      "파운드 (lb)"),
        new(["oz","온스"],       0.0283495, UnitCategory.Weight,      "온스 (oz)"),
        new(["근"],              0.6,       UnitCategory.Weight,      "근 (600g)"),

        // 넓이 (기준: m²)
        new(["km2","km²"],       1e6,       UnitCategory.Area,        "제곱킬로미터 (km²)"),
        new(["m2","m²","sqm"],   1.0,       UnitCategory.Area,        "제곱미터 (m²)"),
        new(["cm2","cm²"],       0.0001,    UnitCategory.Area,        "제곱센티미터 (cm²)"),
        new(["ha","헥타르"],     10000.0,   UnitCategory.Area,        "헥타르 (ha)"),
        new(["a","아르"],        100.0,     UnitCategory.Area,        "아르 (a)"),
        new(["acre","에이커"],   4046.856,  UnitCategory.Area,        "에이커 (acre)"),
        new(["ft2","ft²","sqft"],0.092903,  UnitCategory.Area,        "제곱피트 (ft²)"),
        new(["평"],              3.30579,   UnitCategory.Area,        "평 (3.3058m²)"),

        // 속도 (기준: m/s)
        new(["mps","m/s"],       1.0,       UnitCategory.Speed,       "미터/초 (m/s)"),
        new(["kph","kmh","km/h","kmph"],0.277778,UnitCategory.Speed, "킬로미터/시 (km/h)"),
        new(["mph","mi/h"],      0.44704,   UnitCategory.Speed,       "마일/시 (mph)"),
        new(["knot","kn","노트"],0.514444,  UnitCategory.Speed,       "노트 (kn)"),
        new(["fps","ft/s"],      0.3048,    UnitCategory.Speed,       "피트/초 (ft/s)"),

        // 데이터 (기준: byte)
        new(["bit","b","비트"],      0.125,     UnitCategory.Data,           "비트 (bit)"),
        new(["byte","바이트"],       1.0,       UnitCategory.Data,           "바이트 (byte)"),
        new(["kb","킬로바이트"],     1024.0,    UnitCategory.Data,           "킬로바이트 (KB)"),
        new(["mb","메가바이트"],     1048576.0, UnitCategory.Data,           "메가바이트 (MB)"),
        new(["gb","기가바이트"],     1073741824.0, UnitCategory.Data,        "기가바이트 (GB)"),
        new(["tb","테라바이트"],     1099511627776.0, UnitCategory.Data,     "테라바이트 (TB)"),
        new(["pb","페타바이트"],     1125899906842624.0, UnitCategory.Data,  "페타바이트 (PB)"),

        // 온도는 별도 처리
        new(["c","°c","celsius","섭씨"], 1.0, UnitCategory.Temperature,"섭씨 (°C)"),
        new(["f","°f","fahrenheit","화씨"],1.0,UnitCategory.Temperature,"화씨 (°F)"),
        new(["k","kelvin","켈빈"],       1.0,UnitCategory.Temperature,"켈빈 (K)"),

        // 압력 (기준: Pa)
        new(["pa","파스칼"],       1.0,        UnitCategory.Pressure,"파스칼 (Pa)"),
        new(["kpa"],               1000.0,     UnitCategory.Pressure,"킬로파스칼 (kPa)"),
        new(["mpa"],               1e6,        UnitCategory.Pressure,"메가파스칼 (MPa)"),
        new(["atm","기압"],        101325.0,   UnitCategory.Pressure,"기압 (atm)"),
        new(["bar","바"],          100000.0,   UnitCategory.Pressure,"바 (bar)"),
        new(["psi"],               6894.757,   UnitCategory.Pressure,"PSI (psi)"),

        // 부피 (기준: L)
        new(["l","liter","리터"],  1.0,        UnitCategory.Volume,  "리터 (L)"),
        new(["ml","밀리리터"],     0.001,      UnitCategory.Volume,  "밀리리터 (mL)"),
        new(["m3","m³","cbm"],     1000.0,     UnitCategory.Volume,  "세제곱미터 (m³)"),
        new(["cm3","cm³","cc"],    0.001,      UnitCategory.Volume,  "세제곱센티미터 (cc)"),
        new(["gallon","gal","갤런"],3.78541,   UnitCategory.Volume,  "갤런 (US, gal)"),
        new(["floz","fl.oz"],      0.0295735,  UnitCategory.Volume,  "액량온스 (fl.oz)"),
        new(["cup","컵"],          0.236588,   UnitCategory.Volume,  "컵 (cup)"),
    ];

    // 카테고리 키워드
    private static readonly Dictionary<string, UnitCategory> CategoryKeywords = new(StringComparer.OrdinalIgnoreCase)
    {
        ["length"] = UnitCategory.Length, ["길이"] = UnitCategory.Length,
        ["weight"] = UnitCategory.Weight, ["무게"] = UnitCategory.Weight, ["mass"] = UnitCategory.Weight,
        ["area"]   = UnitCategory.Area,   ["넓이"] = UnitCategory.Area,
        ["speed"]  = UnitCategory.Speed,  ["속도"] = UnitCategory.Speed,
        ["data"]   = UnitCategory.Data,   ["데이터"] = UnitCategory.Data,
        ["temp"]   = UnitCategory.Temperature, ["온도"] = UnitCategory.Temperature, ["temperature"] = UnitCategory.Temperature,
        ["pressure"]= UnitCategory.Pressure, ["압력"] = UnitCategory.Pressure,
        ["volume"] = UnitCategory.Volume, ["부피"] = UnitCategory.Volume,
    };

    /// <summary>
    /// Checks run in a fixed order, and each one returns as soon as it fires. The first token is
    /// read either as a category keyword or as the value, the second as the source unit and the
    /// third as the target. Tokens after the third are ignored.
    /// </summary>
    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q    = query.Trim();
        var items = new List<LauncherItem>();

        // Trim runs first, so a query of only spaces also shows the help rows.
        if (string.IsNullOrWhiteSpace(q))
        {
            items.Add(new LauncherItem("단위 변환기", "예: unit 100 km m  /  unit 72 f c  /  unit 5 kg lb  /  unit 1 gb mb", null, null, null, "\uE8EF"));
            items.Add(new LauncherItem("── 카테고리 ──", "", null, null, null, "\uE8EF"));
            items.Add(new LauncherItem("unit length", "길이 단위 (km·m·cm·ft·in·mi)", null, null, null, "\uE8EF"));
            items.Add(new LauncherItem("unit weight", "무게 단위 (kg·g·lb·oz·근)",     null, null, null, "\uE8EF"));
            items.Add(new LauncherItem("unit temp",   "온도 단위 (°C·°F·K)",           null, null, null, "\uE8EF"));
            items.Add(new LauncherItem("unit area",   "넓이 단위 (m²·ha·acre·평)",      null, null, null, "\uE8EF"));
            items.Add(new LauncherItem("unit speed",  "속도 단위 (km/h·mph·m/s·knot)", null, null, null, "\uE8EF"));
            items.Add(new LauncherItem("unit data",   "데이터 단위 (bit·B·KB·MB·GB·TB)", null, null, null, "\uE8EF"));
            items.Add(new LauncherItem("unit pressure","압력 단위 (Pa·atm·bar·psi)",   null, null, null, "\uE8EF"));
            items.Add(new LauncherItem("unit volume", "부피 단위 (L·mL·m³·gallon·cup)",null, null, null, "\uE8EF"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 카테고리 목록 조회
        var parts = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The keyword check runs before the token-count check, so "length" lists units, while a
        // single word that is not a keyword falls through to the format hint. For "length", all
        // nine length rows follow a title such as "Length 단위 9개".
        if (parts.Length == 1 && CategoryKeywords.TryGetValue(parts[0], out var cat))
        {
            var catUnits = Units.Where(u => u.Cat == cat).ToList();
            items.Add(new LauncherItem($"{cat} 단위  {catUnits.Count}개", "예: unit 100 km m", null, null, null, "\uE8EF"));
            foreach (var u in catUnits)
                items.Add(new LauncherItem(u.Display, string.Join(", ", u.Names), null, null, null, "\uE8EF"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 변환: unit <숫자> <단위> [대상단위]
        if (parts.Length < 2)
        {
            items.Add(new LauncherItem("입력 형식", "unit <값> <단위> [대상단위]  예: unit 100 km m", null, null, null, "\uE783"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // Commas are removed so that "1,000" parses as 1000. NumberStyles.Any with the invariant
        // culture also accepts signs, exponents and parentheses, and '.' is the only decimal
        // point.
        if (!double.TryParse(parts[0].Replace(",", ""), NumberStyles.Any, CultureInfo.InvariantCulture, out var value))
        {
            items.Add(new LauncherItem("숫자 형식 오류", "첫 번째 값이 숫자여야 합니다  예: unit 100 km m", null, null, null, "\uE783"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // FindUnit already ignores case, so the lowercasing here does not change which unit
        // matches.
        var fromKey = parts[1].ToLowerInvariant();
        var fromDef = FindUnit(fromKey);
        if (fromDef is null)
        {
            items.Add(new LauncherItem($"'{parts[1]}' 단위를 찾을 수 없습니다",
                "unit length / weight / temp / area / speed / data 로 단위 목록 확인", null, null, null, "\uE783"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // With a target unit, two rows are shown: the full equation and the bare result. Each one
        // copies its own text.
        if (parts.Length >= 3)
        {
            // 특정 단위로 변환
            var toKey = parts[2].ToLowerInvariant();
            var toDef = FindUnit(toKey);
            if (toDef is null)
            {
                items.Add(new LauncherItem($"'{parts[2]}' 단위를 찾을 수 없습니다", "", null, null, null, "\uE783"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }
            // Units of different kinds are refused before any arithmetic, because their factors
            // refer to different base units.
            if (fromDef.Cat != toDef.Cat)
            {
                items.Add(new LauncherItem("카테고리 불일치",
                    $"{fromDef.Cat} ≠ {toDef.Cat} — 같은 종류끼리만 변환 가능", null, null, null, "\uE783"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }

            // Example "100 km m": 100 × 1000 / 1 = 100000, which FormatNum groups as "100,000"
            // under the current culture, giving "100 KM  =  100,000 M".
            var result = Convert(value, fromDef, toDef);
            var label  = $"{FormatNum(value)} {fromDef.Names[0].ToUpper()}  =  {FormatNum(result)} {toDef.Names[0].ToUpper()}";
            items.Add(new LauncherItem(label, "Enter → 복사", null, ("copy", label), null, "\uE8EF"));

            // 결과 값만 따로 표시
            items.Add(new LauncherItem($"{FormatNum(result)} {toDef.Names[0].ToUpper()}",
                toDef.Display, null, ("copy", FormatNum(result)), null, "\uE8EF"));
        }
        else
        {
            // 같은 카테고리 모든 단위로 변환
            var catUnits = Units.Where(u => u.Cat == fromDef.Cat && u != fromDef).ToList();
            // Without a target unit, the value is converted into every other unit of its category.
            // Record equality in the filter above drops the source entry itself.
            items.Add(new LauncherItem($"{FormatNum(value)} {fromDef.Names[0].ToUpper()} 변환 결과", fromDef.Display, null, null, null, "\uE8EF"));
            foreach (var target in catUnits)
            {
                var result = Convert(value, fromDef, target);
                var lbl    = $"{FormatNum(result)} {target.Names[0].ToUpper()}";
                items.Add(new LauncherItem(lbl, target.Display, null, ("copy", FormatNum(result)), null, "\uE8EF"));
            }
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Only rows whose data is a ("copy", string) tuple do anything. The clipboard call is
        // marshalled onto the WPF dispatcher thread, and any exception from it is reported as a
        // failed copy instead of being rethrown.
        if (item.Data is ("copy", string text))
            try { Application.Current.Dispatcher.Invoke(() => Clipboard.SetText(text)); NotificationService.Notify("Unit", "클립보드에 복사했습니다."); } catch { NotificationService.Notify("Unit", "클립보드에 복사하지 못했습니다."); }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Ratio units go value × from.ToBase / to.ToBase, for example "1 gb mb" gives 1073741824 /
    /// 1048576 = 1024. Temperature needs offsets, so it is sent by lowercase Names[0], which is
    /// "c", "f" or "k".
    /// </summary>
    private static double Convert(double value, UnitDef from, UnitDef to)
    {
        // 온도는 절대 변환
        if (from.Cat == UnitCategory.Temperature)
            return ConvertTemp(value, from.Names[0].ToLowerInvariant(), to.Names[0].ToLowerInvariant());

        // Example "5 kg lb": 5 × 1.0 = 5 kg, then 5 / 0.453592 ≈ 11.0231 lb after G6 formatting.
        var baseValue = value * from.ToBase;
        return baseValue / to.ToBase;
    }

    /// <summary>
    /// Two steps: first into Celsius, then out of Celsius into the target, so any pair of scales
    /// needs only these two switches. Example 72 °F: (72 − 32) × 5/9 = 22.2222 °C. An unknown key
    /// falls to the default arm and leaves the value unchanged at that step.
    /// </summary>
    private static double ConvertTemp(double value, string from, string to)
    {
        // → Celsius
        double c = from switch
        {
            "c" or "°c"  => value,
            "f" or "°f"  => (value - 32) * 5.0 / 9.0,
            "k"          => value - 273.15,
            _            => value,
        };
        // Celsius → 대상
        return to switch
        {
            "c" or "°c"  => c,
            "f" or "°f"  => c * 9.0 / 5.0 + 32,
            "k"          => c + 273.15,
            _            => c,
        };
    }

    /// <summary>
    /// Matching ignores case and checks every alias. It returns null when nothing matches, which
    /// the callers turn into a "not found" row.
    /// </summary>
    private static UnitDef? FindUnit(string key) =>
        Units.FirstOrDefault(u => u.Names.Any(n => n.Equals(key, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Rules apply in order: NaN or infinity is returned as plain text; magnitudes of at least
    /// 1e12, or non-zero ones below 0.0001, use three-decimal scientific notation; whole numbers
    /// below 1e9 are grouped with no decimals; everything else gets six significant digits.
    /// </summary>
    private static string FormatNum(double v)
    {
        if (double.IsNaN(v) || double.IsInfinity(v)) return v.ToString();
        // For example, 1 PB in bytes is about 1.126e15, which renders as "1.126E+015", and 1 mg in
        // kg is 1e-6, which renders as "1.000E-006".
        if (Math.Abs(v) >= 1e12 || (Math.Abs(v) < 0.0001 && v != 0)) return v.ToString("E3", CultureInfo.InvariantCulture);
        // The N0 format uses the current culture's group separator, while the other branches use
        // the invariant culture.
        if (v == Math.Floor(v) && Math.Abs(v) < 1e9) return $"{v:N0}";
        // Whole numbers from 1e9 up to 1e12 also land here. For example, 1 GB in bytes,
        // 1073741824, shows as "1.07374E+09".
        return v.ToString("G6", CultureInfo.InvariantCulture);
    }
}
