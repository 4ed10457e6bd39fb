/*
 * Keeps a yearly leave log in one JSON file in the user's application data folder, driven by
 * launcher queries that start with "leave". GetItemsAsync reads the file on each query, works out
 * this year's used and remaining days, and turns the typed subcommand into preview items. Items
 * that can act carry an (operation, value) string pair in Data. ExecuteAsync reads the file again,
 * applies that pair, writes the whole file back and shows a notification. LoadData and SaveData
 * share the static _loadFailed flag, so a save is refused while the latest load has failed, and
 * file contents that could not be read are not overwritten with defaults.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// 연차 관리 핸들러.
///
/// <code>
/// leave set 15              → 연간 연차 일수 설정
/// leave use 2026-04-10      → 연차 사용 기록 (1일)
/// leave use 2026-04-10 0.5  → 반차 사용 기록
/// leave del 2026-04-10      → 사용 기록 삭제
/// leave remaining           → 잔여 연차 확인
/// leave list                → 올해 사용 이력
/// leave clear               → 올해 기록 초기화
/// </code>
/// </summary>
public class LeaveHandler : IActionHandler
{
    public string Prefix => "leave";

    public PluginMetadata Metadata => new(
        "연차 관리",
        "연차·휴가 기록 — 설정 · 사용 · 잔여 조회 · 이력",
        "1.0", "AX", null);

    /// <summary>
    /// Every load and save goes to this single file; SaveData creates its folder if missing.
    /// </summary>
    private static readonly string DataPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TortaRio", "leave.json");

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Cleared at the start of each load, set when that load throws, and checked by SaveData before
    /// writing.
    /// </summary>
    private static bool _loadFailed;

    // ─── 데이터 모델 ──────────────────────────────────────────────────────

    private sealed class LeaveData
    {
        /// <summary>
        /// The default of 15 applies when the file is missing or has no annualDays property.
        /// </summary>
        [JsonPropertyName("annualDays")]
        public double AnnualDays { get; set; } = 15.0;

        [JsonPropertyName("records")]
        public List<LeaveRecord> Records { get; set; } = new();
    }

    private sealed class LeaveRecord
    {
        /// <summary>
        /// Year filtering matches on the start of this string and sorting compares it ordinally, so
        /// both rely on the yyyy-MM-dd text that "use" writes.
        /// </summary>
        [JsonPropertyName("date")]
        public string Date { get; set; } = "";

        /// <summary>
        /// May be fractional, for example 0.5 for a half day; merged records on one date add up.
        /// </summary>
        [JsonPropertyName("days")]
        public double Days { get; set; } = 1.0;

        [JsonPropertyName("note")]
        public string Note { get; set; } = "";
    }

    // ─── GetItemsAsync ────────────────────────────────────────────────────

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();
        var items = new List<LauncherItem>();
        var data = LoadData();
        int year = DateTime.Today.Year;

        // 올해 사용 일수
        double usedDays = data.Records
            .Where(r => r.Date.StartsWith(year.ToString()))
            .Sum(r => r.Days);
        double remaining = data.AnnualDays - usedDays;

        // ── 쿼리 없음: 현재 현황 ─────────────────────────────
        if (string.IsNullOrWhiteSpace(q))
        {
            items.Add(new LauncherItem(
                $"연차 현황 — 연간 {data.AnnualDays}일  사용 {usedDays}일  잔여 {remaining}일",
                "leave set N · leave use 날짜 [일수] [메모] · leave list · leave remaining",
                null, null, null, "\uE716"));

            items.Add(new LauncherItem("leave set <일수>",
                "연간 연차 총일수 설정", null, null, null, "\uE716"));
            items.Add(new LauncherItem("leave use <날짜>",
                "연차 사용 기록 (기본 1일)", null, null, null, "\uE716"));
            items.Add(new LauncherItem("leave list",
                "올해 사용 이력 전체 조회", null, null, null, "\uE716"));
            items.Add(new LauncherItem("leave remaining",
                "잔여 연차 확인", null, null, null, "\uE716"));

            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // q is trimmed and not blank here, so tokens has at least one entry; repeated spaces
        // produce no empty tokens.
        var tokens = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only the subcommand is matched case-insensitively; dates and notes keep their case.
        string sub = tokens[0].ToLowerInvariant();

        // ── set ───────────────────────────────────────────────
        if (sub == "set")
        {
            // Zero, negative or non-numeric input shows only a hint. The accepted value is passed
            // on in invariant format so ExecuteAsync's invariant parse reads it back.
            if (tokens.Length >= 2 && double.TryParse(tokens[1], out double d) && d > 0)
                items.Add(new LauncherItem(
                    $"연간 연차를 {d}일로 설정",
                    $"현재: {data.AnnualDays}일  →  {d}일  ·  Enter: 저장",
                    null, ("set", d.ToString(System.Globalization.CultureInfo.InvariantCulture)), null, "\uE716"));
            else
                items.Add(new LauncherItem("일수를 입력하세요",
                    "예: leave set 15", null, null, null, "\uE783"));

            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ── use ───────────────────────────────────────────────
        if (sub == "use")
        {
            if (tokens.Length < 2)
            {
                items.Add(new LauncherItem("날짜를 입력하세요",
                    "예: leave use 2026-04-10", null, null, null, "\uE783"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }

            string dateStr = tokens[1];
            // Dashes or slashes are accepted, and impossible dates such as 2026-02-30 are
            // rejected. Reformatting to dashes makes both spellings point at the same stored
            // record.
            if (!DateOnly.TryParseExact(dateStr, new[] { "yyyy-MM-dd", "yyyy/MM/dd" },
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var parsedDate))
            {
                items.Add(new LauncherItem("날짜 형식 오류",
                    "yyyy-MM-dd 형식으로 입력하세요", null, null, null, "\uE783"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }
            dateStr = parsedDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

            double days = 1.0;
            string note = "";
            // The third token counts as days only if it parses as a number; otherwise it and
            // everything after it become the note. "use 2026-04-10 0.5 병원" gives 0.5 days with
            // note "병원", while "use 2026-04-10 병원 진료" gives 1 day with note "병원 진료".
            if (tokens.Length >= 3 && double.TryParse(tokens[2],
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out double parsedDays))
            {
                days = parsedDays;
                if (tokens.Length >= 4) note = string.Join(" ", tokens[3..]);
            }
            else if (tokens.Length >= 3)
            {
                note = string.Join(" ", tokens[2..]);
            }

            // Preview only: it subtracts from this year's remaining whatever the year of the
            // entered date.
            double after = remaining - days;
            string displayNote = note.Length > 0 ? $"{dateStr} 연차 {days}일 기록 [{note}]" : $"{dateStr} 연차 {days}일 기록";
            // Date, days and note travel as one '|'-separated string. ExecuteAsync splits it on
            // '|' and keeps only the third piece as the note, so any text after a '|' inside the
            // note is dropped.
            items.Add(new LauncherItem(
                displayNote,
                $"잔여: {after}일  ·  Enter: 저장",
                null, ("use", $"{dateStr}|{days.ToString(System.Globalization.CultureInfo.InvariantCulture)}|{note}"), null, "\uE716"));

            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ── del ───────────────────────────────────────────────
        if (sub == "del")
        {
            if (tokens.Length < 2)
            {
                items.Add(new LauncherItem("날짜를 입력하세요",
                    "예: leave del 2026-04-10", null, null, null, "\uE783"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }

            // Text that does not parse as a date is looked up as typed, which still matches only a
            // stored date written exactly that way.
            string delDate = DateOnly.TryParseExact(tokens[1], new[] { "yyyy-MM-dd", "yyyy/MM/dd" },
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var parsedDel)
                ? parsedDel.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : tokens[1];
            // The preview shows the first match, but executing "del" removes every record with
            // this date.
            var rec = data.Records.FirstOrDefault(r => r.Date == delDate);
            if (rec == null)
                items.Add(new LauncherItem(delDate + " 기록 없음",
                    "해당 날짜의 연차 기록이 없습니다", null, null, null, "\uE783"));
            else
                items.Add(new LauncherItem($"{delDate} 기록 삭제  ({rec.Days}일{(rec.Note.Length > 0 ? " / " + rec.Note : "")})",
                    "Enter: 삭제",
                    null, ("del", delDate), null, "\uE716"));

            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ── remaining ─────────────────────────────────────────
        if (sub == "remaining")
        {
            items.Add(new LauncherItem(
                $"잔여 연차: {remaining}일  (연간 {data.AnnualDays}일 - 사용 {usedDays}일)",
                "Enter: 클립보드 복사",
                null, ("copy", $"잔여 연차: {remaining}일"), null, "\uE716"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ── list ──────────────────────────────────────────────
        if (sub == "list")
        {
            // Uses the same year-prefix rule as usedDays, so the count and total in the header
            // describe exactly the rows listed.
            var thisYear = data.Records
                .Where(r => r.Date.StartsWith(year.ToString()))
                .OrderBy(r => r.Date)
                .ToList();

            items.Add(new LauncherItem(
                $"{year}년 연차 사용 이력 — {thisYear.Count}건  총 {usedDays}일",
                $"잔여: {remaining}일", null, null, null, "\uE716"));

            if (thisYear.Count == 0)
                items.Add(new LauncherItem("사용 이력 없음", "", null, null, null, "\uE716"));
            else
                foreach (var r in thisYear)
                {
                    string noteStr = r.Note.Length > 0 ? "  [" + r.Note + "]" : "";
                    // Each row carries a "del" action for its own date, so choosing a row deletes
                    // that date's records.
                    items.Add(new LauncherItem(
                        $"{r.Date}  {r.Days}일{noteStr}",
                        "Enter: 삭제",
                        null, ("del", r.Date), null, "\uE716"));
                }

            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ── clear ─────────────────────────────────────────────
        if (sub == "clear")
        {
            // The count is for display only; the action carries just the year, and execution
            // removes by the same prefix rule.
            int cnt = data.Records.Count(r => r.Date.StartsWith(year.ToString()));
            items.Add(new LauncherItem(
                $"{year}년 연차 기록 초기화  ({cnt}건)",
                "Enter: 확인",
                null, ("clear", year.ToString()), null, "\uE716"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        items.Add(new LauncherItem(
            $"'{q}' — 알 수 없는 명령",
            "leave set · use · del · remaining · list · clear",
            null, null, null, "\uE783"));
        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    // ─── ExecuteAsync ─────────────────────────────────────────────────────

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Reads the file again instead of reusing the query's data, so the change is applied to
        // what is on disk now.
        var data = LoadData();

        // Hint and header items have null Data and fall through with no effect, as does any Data
        // that is not a pair of strings.
        if (item.Data is ITuple { Length: 2 } t
            && t[0] is string op && t[1] is string val)
        {
            switch (op)
            {
                // If the value does not parse, no case matches and nothing is saved. The
                // positive-value check exists only in GetItemsAsync.
                case "set" when double.TryParse(val,
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out double d):
                    data.AnnualDays = d;
                    SaveData(data);
                    NotificationService.Notify("연차 관리", $"연간 연차를 {d}일로 설정했습니다.");
                    break;

                case "use":
                {
                    var parts = val.Split('|');
                    if (parts.Length >= 2 && double.TryParse(parts[1],
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out double days))
                    {
                        string dateStr = parts[0];
                        string dNote   = parts.Length >= 3 ? parts[2] : "";
                        // 동일 날짜 기존 기록은 병합
                        var existing = data.Records.FirstOrDefault(r => r.Date == dateStr);
                        if (existing != null)
                        {
                            existing.Days += days;
                            if (dNote.Length > 0) existing.Note = dNote;
                        }
                        else
                        {
                            data.Records.Add(new LeaveRecord { Date = dateStr, Days = days, Note = dNote });
                        }
                        // Fixed-width yyyy-MM-dd text sorts chronologically under ordinal
                        // comparison, so the file stays in date order.
                        data.Records.Sort((a, b) => string.Compare(a.Date, b.Date, StringComparison.Ordinal));
                        SaveData(data);
                        NotificationService.Notify("연차 관리", $"{dateStr} 연차 {days}일 기록됐습니다.");
                    }
                    break;
                }

                case "del":
                    // The file is written only when at least one record was removed.
                    int removed = data.Records.RemoveAll(r => r.Date == val);
                    if (removed > 0)
                    {
                        SaveData(data);
                        NotificationService.Notify("연차 관리", $"{val} 기록이 삭제됐습니다.");
                    }
                    break;

                // Removes records whose date starts with the given year and saves even when none
                // matched.
                case "clear" when int.TryParse(val, out int yr):
                    int cnt = data.Records.RemoveAll(r => r.Date.StartsWith(yr.ToString()));
                    SaveData(data);
                    NotificationService.Notify("연차 관리", $"{yr}년 연차 기록 {cnt}건 초기화됐습니다.");
                    break;

                case "copy":
                    try
                    {
                        // The WPF clipboard has to be set from the UI thread, so the call is
                        // marshalled through the dispatcher. Any failure is swallowed and no
                        // notification is shown.
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                            System.Windows.Clipboard.SetText(val));
                        NotificationService.Notify("연차 관리", "클립보드에 복사했습니다.");
                    }
                    catch { }
                    break;
            }
        }

        return Task.CompletedTask;
    }

    // ─── 파일 I/O ─────────────────────────────────────────────────────────

    private static LeaveData LoadData()
    {
        // Any read or parse error returns defaults and marks the load as failed, which blocks the
        // next SaveData.
        try
        {
            // Clearing first means a later successful read allows saving again.
            _loadFailed = false;
            // A missing file is not an error: defaults are returned and saving stays allowed.
            if (!File.Exists(DataPath)) return new LeaveData();
            string json = File.ReadAllText(DataPath, System.Text.Encoding.UTF8);
            // A file holding JSON null deserializes to null and also falls back to defaults.
            return JsonSerializer.Deserialize<LeaveData>(json, JsonOpts) ?? new LeaveData();
        }
        catch { _loadFailed = true; return new LeaveData(); }
    }

    private static void SaveData(LeaveData data)
    {
        try
        {
            // Throwing here sends the refusal through the same notify-and-rethrow path as real
            // write errors.
            if (_loadFailed)
                throw new IOException("연차 데이터 파일을 읽을 수 없어 저장하지 않았습니다.");
            Directory.CreateDirectory(Path.GetDirectoryName(DataPath)!);
            File.WriteAllText(DataPath,
                JsonSerializer.Serialize(data, JsonOpts),
                System.Text.Encoding.UTF8);
        }
        catch (Exception ex)
        {
            NotificationService.Notify("연차 관리", $"저장 실패: {ex.Message}");
            // After the notification the exception is rethrown and leaves ExecuteAsync to its
            // caller, since only the copy case catches anything.
            throw;
        }
    }
}
