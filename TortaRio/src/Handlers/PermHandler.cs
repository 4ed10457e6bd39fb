/*
 * Turns a launcher query into result items for Unix file permissions. It converts octal to rwx
 * notation and back, adds or removes one r/w/x bit for all three classes, derives default file and
 * directory modes from a umask, and lists common presets. GetItemsAsync picks a branch from the
 * first token and hands off to a Build method, which combines the shared helpers for nine-bit
 * values (0 to 511). Copyable items carry a ("copy", text) tuple as data, and ExecuteAsync later
 * puts that text on the clipboard. The read-only Common array is the only shared state.
 */
using System.Windows;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// Unix 파일 권한 계산기 (prefix: perm).
/// chmod 숫자↔기호 변환, 권한 비트마스크 설명, umask 계산.
/// </summary>
public class PermHandler : IActionHandler
{
    public string Prefix => "perm";
    public PluginMetadata Metadata => new("Perm", "Unix 파일 권한 계산기 — chmod 숫자↔기호·umask·권한 설명", "1.0", "ExampleDev");

    // 자주 쓰는 권한 프리셋
    private static readonly CommonPerm[] Common =
    [
        new("777", "rwxrwxrwx", "모든 사용자 완전 권한", "임시 스크립트 (보안 주의)"),
        new("755", "rwxr-xr-x", "소유자 완전·그룹/기타 읽기+실행", "실행 파일, 디렉토리"),
        new("750", "rwxr-x---", "소유자 완전·그룹 읽기+실행·기타 없음", "그룹 공유 스크립트"),
        new("700", "rwx------", "소유자만 완전 권한", "개인 스크립트"),
        new("644", "rw-r--r--", "소유자 읽기+쓰기·그룹/기타 읽기만", "일반 파일"),
        new("640", "rw-r-----", "소유자 읽기+쓰기·그룹 읽기·기타 없음", "설정 파일"),
        new("600", "rw-------", "소유자만 읽기+쓰기", "개인 설정·SSH 키"),
        new("444", "r--r--r--", "모든 사용자 읽기만", "공유 읽기 전용"),
        new("400", "r--------", "소유자만 읽기", "SSL 인증서·개인 키"),
        new("666", "rw-rw-rw-", "모든 사용자 읽기+쓰기 (실행 없음)", "임시 파일"),
        new("664", "rw-rw-r--", "소유자+그룹 읽기+쓰기·기타 읽기", "그룹 협업 파일"),
        new("660", "rw-rw----", "소유자+그룹 읽기+쓰기·기타 없음", "그룹 협업 파일"),
        new("775", "rwxrwxr-x", "소유자+그룹 완전·기타 읽기+실행", "그룹 협업 디렉토리"),
        new("770", "rwxrwx---", "소유자+그룹 완전·기타 없음", "그룹 전용 디렉토리"),
    ];

    /// <summary>
    /// Checks run in a fixed order: keyword table, umask, sign plus letter, nine-character symbol,
    /// then octal. The first match returns, so a token that fits an earlier shape never reaches a
    /// later one.
    /// </summary>
    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var raw = query.Trim();
        var items = new List<LauncherItem>();

        // Empty or whitespace-only input shows a usage line plus the first six presets as quick
        // picks.
        if (string.IsNullOrWhiteSpace(raw))
        {
            items.Add(new LauncherItem("Unix 파일 권한 계산기",
                "perm 755  /  perm rwxr-xr-x  /  perm +x 644  /  perm umask 022  /  perm common",
                null, null, null, Symbol: "\uE8A5"));

            // 자주 쓰는 권한 빠른 목록
            foreach (var p in Common.Take(6))
                items.Add(new LauncherItem($"{p.Octal}  {p.Symbol}",
                    $"{p.Description}  ({p.UseCase})",
                    null, ("copy", p.Octal), null, Symbol: "\uE8A5"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // Tokens are split on spaces only. The first token is lowercased, so "RWXR-XR-X" or
        // "COMMON" still match, and any tokens a branch does not read are ignored.
        var parts = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var val   = parts[0].ToLowerInvariant();

        // ── 자주 쓰는 권한 표 ────────────────────────────────────────────────
        if (val is "common" or "list" or "목록")
        {
            items.Add(new LauncherItem("자주 쓰는 파일 권한 목록", "", null, null, null, Symbol: "\uE8A5"));
            foreach (var p in Common)
                items.Add(new LauncherItem($"{p.Octal}  {p.Symbol}",
                    $"{p.Description}  ·  {p.UseCase}",
                    null, ("copy", p.Octal), null, Symbol: "\uE8A5"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ── umask 계산: perm umask 022 ────────────────────────────────────────
        if (val == "umask" && parts.Length >= 2)
        {
            // A bare "umask" with no value skips this branch. Being five letters, it then fails
            // octal parsing and ends as unrecognized input.
            if (TryParseOctal(parts[1], out int umask))
                items.AddRange(BuildUmask(umask));
            else
                items.Add(ErrorItem("umask 값은 3자리 8진수입니다 (예: 022)"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ── 비트 조작: perm +x, perm -w, perm +rw 644 ────────────────────────
        if (val.Length == 2 && (val[0] == '+' || val[0] == '-') &&
            val[1] is 'r' or 'w' or 'x')
        {
            // Only a two-character token reaches here: a sign followed by exactly one of r, w or
            // x. A base mode is required; without one, an example hint is shown.
            if (parts.Length >= 2 && TryParseOctal(parts[1], out int baseOctal))
                items.AddRange(BuildBitModify(val[0] == '+', val[1], baseOctal));
            else
                items.Add(ErrorItem($"예: perm {val} 644"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ── 기호 입력: perm rwxr-xr-x ────────────────────────────────────────
        if (val.Length == 9 && val.All(c => c == '-' || c == 'r' || c == 'w' || c == 'x'))
        {
            // The filter does not check letter positions. "xxxxxxxxx" passes, and SymbolToOctal
            // keeps only the x in each third slot, giving 111.
            items.AddRange(BuildFromSymbol(val));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ── 숫자 입력: perm 755 ───────────────────────────────────────────────
        if (TryParseOctal(val, out int octal))
        {
            items.AddRange(BuildFromOctal(octal));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        items.Add(new LauncherItem($"인식할 수 없는 입력: '{val}'",
            "perm 755  /  perm rwxr-xr-x  /  perm +x 644  /  perm umask 022",
            null, null, null, Symbol: "\uE783"));
        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    /// <summary>
    /// Items are produced lazily, and the caller's AddRange enumerates them at once.
    /// </summary>
    private static IEnumerable<LauncherItem> BuildFromOctal(int octal)
    {
        var sym  = OctalToSymbol(octal);
        var desc = DescribeOctal(octal);

        // 프리셋 매칭
        var preset = Common.FirstOrDefault(p => p.Octal == ToOctal(octal));

        // The subtitle uses the preset description when the three-digit octal matches a preset,
        // otherwise the per-class text from DescribeOctal.
        yield return new LauncherItem(
            $"{ToOctal(octal)}  →  {sym}",
            preset?.Description ?? desc,
            null, ("copy", ToOctal(octal)), null, Symbol: "\uE8A5");

        yield return CopyItem("8진수",    ToOctal(octal));
        yield return CopyItem("기호 표기", sym);
        yield return CopyItem("chmod 명령", $"chmod {ToOctal(octal)} <파일>");

        // 각 자리별 설명
        int[] parts = OctalToParts(octal);
        yield return new LauncherItem("소유자 (Owner)",  OctetToSymbol(parts[0]) + "  (" + BitsDesc(parts[0]) + ")", null, null, null, Symbol: "\uE8A5");
        yield return new LauncherItem("그룹 (Group)",    OctetToSymbol(parts[1]) + "  (" + BitsDesc(parts[1]) + ")", null, null, null, Symbol: "\uE8A5");
        yield return new LauncherItem("기타 (Others)",   OctetToSymbol(parts[2]) + "  (" + BitsDesc(parts[2]) + ")", null, null, null, Symbol: "\uE8A5");

        // 용도 설명 (프리셋)
        if (preset != null)
            yield return new LauncherItem("용도", preset.UseCase, null, null, null, Symbol: "\uE8A5");

        // 관련 권한
        yield return new LauncherItem("── 관련 권한 ──", "", null, null, null, Symbol: "\uE8A5");
        // Distance is measured on the octal strings read as decimal numbers, not on bits. For 660,
        // the matches within 11 are 666, 664 and 660, kept in array order and capped at four. The
        // input itself is included when it is a preset.
        var nearby = Common.Where(p => Math.Abs(int.Parse(p.Octal) - int.Parse(ToOctal(octal))) <= 11).Take(4).ToList();
        foreach (var p in nearby)
            yield return new LauncherItem($"{p.Octal}  {p.Symbol}", p.Description,
                null, ("copy", p.Octal), null, Symbol: "\uE8A5");
    }

    private static IEnumerable<LauncherItem> BuildFromSymbol(string sym)
    {
        int octal = SymbolToOctal(sym);
        foreach (var item in BuildFromOctal(octal))
            yield return item;
    }

    private static IEnumerable<LauncherItem> BuildUmask(int umask)
    {
        const int baseFile = 0b110_110_110; // 666
        const int baseDir  = 0b111_111_111; // 777

        // Each bit set in the umask is cleared from the base. Umask 022 gives file 666 & ~022 =
        // 644 and directory 777 & ~022 = 755; umask 027 gives 640 and 750.
        int fileResult = baseFile & ~umask;
        int dirResult  = baseDir  & ~umask;

        yield return new LauncherItem(
            $"umask {ToOctal(umask)}  →  파일: {ToOctal(fileResult)}  디렉토리: {ToOctal(dirResult)}",
            "umask 적용 결과", null, null, null, Symbol: "\uE8A5");

        yield return CopyItem("umask 값",         ToOctal(umask));
        yield return CopyItem("기본 파일 권한",    ToOctal(fileResult));
        yield return CopyItem("기본 디렉토리 권한", ToOctal(dirResult));
        yield return CopyItem("파일 기호",        OctalToSymbol(fileResult));
        yield return CopyItem("디렉토리 기호",    OctalToSymbol(dirResult));

        yield return new LauncherItem("설명",
            $"umask {ToOctal(umask)}: 파일={OctalToSymbol(fileResult)}, 디렉토리={OctalToSymbol(dirResult)}",
            null, null, null, Symbol: "\uE8A5");
    }

    private static IEnumerable<LauncherItem> BuildBitModify(bool add, char bit, int baseOctal)
    {
        // The mask repeats the chosen bit for owner, group and others, so +x on 644 gives 755 and
        // -w on 664 gives 444.
        int mask = bit switch { 'r' => 0b100_100_100, 'w' => 0b010_010_010, 'x' => 0b001_001_001, _ => 0 };
        int result = add ? (baseOctal | mask) : (baseOctal & ~mask);
        // Keeps the result within the nine permission bits.
        result &= 0b111_111_111;

        var label = add ? $"+{bit}" : $"-{bit}";
        yield return new LauncherItem(
            $"{ToOctal(baseOctal)} {label}  →  {ToOctal(result)}  ({OctalToSymbol(result)})",
            "Enter 복사", null, ("copy", ToOctal(result)), null, Symbol: "\uE8A5");

        yield return CopyItem("변경 전", ToOctal(baseOctal));
        yield return CopyItem("변경 후", ToOctal(result));
        yield return CopyItem("기호",   OctalToSymbol(result));
        yield return CopyItem("chmod",  $"chmod {label} <파일>  (또는 chmod {ToOctal(result)} <파일>)");
    }

    // ─── 권한 변환 ────────────────────────────────────────────────────────────

    private static bool TryParseOctal(string s, out int val)
    {
        val = 0;
        // Leading zeros are stripped first, so "0755" parses like "755", and an all-zero string
        // yields 0 and succeeds.
        s = s.TrimStart('0');
        if (string.IsNullOrEmpty(s)) { val = 0; return true; }
        // Any four digits left after trimming are at least octal 1000 (512) and fail the range
        // check below. In effect, at most three octal digits are accepted.
        if (s.Length > 4) return false;
        // Digits 8 or 9 make Convert.ToInt32 throw, which the catch turns into false. Values above
        // 511 (octal 777) are rejected.
        try { val = Convert.ToInt32(s, 8); return val <= 0b111_111_111; }
        catch { return false; }
    }

    /// <summary>
    /// Pads to three digits, so 0 becomes "000" and 8 becomes "010". Preset lookups and copied
    /// values rely on this form.
    /// </summary>
    private static string ToOctal(int v) =>
        Convert.ToString(v, 8).PadLeft(3, '0');

    /// <summary>
    /// Shift binds tighter than &amp;, so each element is one three-bit group: 493 (octal 755)
    /// splits into 7, 5, 5.
    /// </summary>
    private static int[] OctalToParts(int octal) =>
        [octal >> 6 & 7, octal >> 3 & 7, octal & 7];

    /// <summary>
    /// Bit 4 is read, 2 is write and 1 is execute, so 5 becomes "r-x".
    /// </summary>
    private static string OctetToSymbol(int v) =>
        $"{((v & 4) != 0 ? 'r' : '-')}{((v & 2) != 0 ? 'w' : '-')}{((v & 1) != 0 ? 'x' : '-')}";

    private static string OctalToSymbol(int octal)
    {
        var p = OctalToParts(octal);
        return OctetToSymbol(p[0]) + OctetToSymbol(p[1]) + OctetToSymbol(p[2]);
    }

    private static int SymbolToOctal(string sym)
    {
        int TriBit(int off)
        {
            int v = 0;
            if (sym[off]     == 'r') v |= 4;
            if (sym[off + 1] == 'w') v |= 2;
            if (sym[off + 2] == 'x') v |= 1;
            return v;
        }
        // "rwxr-xr-x" gives 7<<6 | 5<<3 | 5 = 493, which is octal 755.
        return (TriBit(0) << 6) | (TriBit(3) << 3) | TriBit(6);
    }

    private static string BitsDesc(int v)
    {
        var list = new List<string>();
        if ((v & 4) != 0) list.Add("읽기");
        if ((v & 2) != 0) list.Add("쓰기");
        if ((v & 1) != 0) list.Add("실행");
        // A zero group yields "없음", and 5 yields "읽기·실행".
        return list.Count == 0 ? "없음" : string.Join("·", list);
    }

    private static string DescribeOctal(int octal)
    {
        var p = OctalToParts(octal);
        return $"소유자:{BitsDesc(p[0])}  그룹:{BitsDesc(p[1])}  기타:{BitsDesc(p[2])}";
    }

    private static LauncherItem CopyItem(string label, string value) =>
        new(label, value, null, ("copy", value), null, Symbol: "\uE8A5");

    private static LauncherItem ErrorItem(string msg) =>
        new(msg, "올바른 입력 형식을 확인하세요", null, null, null, Symbol: "\uE783");

    /// <summary>
    /// Only items whose data is a ("copy", text) tuple do anything. Headers and error items carry
    /// null data and are ignored.
    /// </summary>
    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is (string action, string val) && action == "copy")
        {
            try
            {
                // Clipboard access runs on the WPF dispatcher thread. Any exception from the copy
                // or the success notice is caught and reported as a failure notice instead of
                // propagating.
                Application.Current.Dispatcher.Invoke(() => Clipboard.SetText(val));
                Services.NotificationService.Notify("Perm", $"클립보드에 복사했습니다.");
            }
            catch { Services.NotificationService.Notify("Perm", "클립보드에 복사하지 못했습니다."); }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Holds one preset row: Octal is a three-digit string and Symbol is its nine-character rwx
    /// form.
    /// </summary>
    private record CommonPerm(string Octal, string Symbol, string Description, string UseCase);
}
