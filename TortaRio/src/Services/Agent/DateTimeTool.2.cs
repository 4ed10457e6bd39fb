/*
 * Answers date and time questions for the agent. ExecuteAsync reads the action, sends it to one
 * static helper per action, and wraps the text report in an already-completed Task. Each helper
 * reads its own string arguments and returns a Fail result for missing or unparseable input.
 * Anything a helper throws is caught in ExecuteAsync and becomes a Fail result with the exception
 * message: an unknown unit, an out-of-range epoch, a bad format pattern, or a JSON argument that
 * is not a string. The helpers keep no state.
 */
using System.Globalization;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>
/// 날짜/시간 계산 도구.
/// 현재 시각, 날짜 파싱, 날짜 차이 계산, 날짜 +/- 연산, epoch 변환, 포맷 변환 등을 제공합니다.
/// </summary>
public class DateTimeTool : IAgentTool
{
    public string Name => "datetime_tool";
    public string Description =>
        "Date/time utility tool. Actions: " +
        "'now' — get current date/time in various formats; " +
        "'parse' — parse a date string into standard format; " +
        "'diff' — calculate difference between two dates; " +
        "'add' — add/subtract days/hours/minutes to a date; " +
        "'epoch' — convert between Unix epoch and datetime; " +
        "'format' — format a date into specified pattern.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["action"] = new() { Type = "string", Description = "Action to perform", Enum = ["now", "parse", "diff", "add", "epoch", "format"] },
            ["date"] = new() { Type = "string", Description = "Date string (for parse/diff/add/format/epoch). For epoch: Unix timestamp in seconds." },
            ["date2"] = new() { Type = "string", Description = "Second date string (for diff action)" },
            ["amount"] = new() { Type = "string", Description = "Amount to add (for add action). E.g. '7' for 7 days" },
            ["unit"] = new() { Type = "string", Description = "Unit for add action", Enum = ["days", "hours", "minutes", "seconds", "months", "years"] },
            ["pattern"] = new() { Type = "string", Description = "Format pattern (for format action). E.g. 'yyyy-MM-dd HH:mm:ss', 'ddd MMM d yyyy'" },
        },
        Required = ["action"]
    };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        var action = args.GetProperty("action").GetString() ?? "";

        try
        {
            // An action outside the six names falls to the Fail arm. That includes a JSON null,
            // which becomes an empty action.
            return Task.FromResult(action switch
            {
                "now" => Now(),
                "parse" => Parse(args),
                "diff" => Diff(args),
                "add" => Add(args),
                "epoch" => Epoch(args),
                "format" => FormatDate(args),
                _ => ToolResult.Fail($"Unknown action: {action}")
            });
        }
        catch (Exception ex)
        {
            return Task.FromResult(ToolResult.Fail($"DateTime 오류: {ex.Message}"));
        }
    }

    private static ToolResult Now()
    {
        // Local and UTC times come from separate calls, so they can differ by a tick. The epoch
        // line uses the UTC reading.
        var now = DateTime.Now;
        var utcNow = DateTime.UtcNow;

        // Week is the ISO 8601 week of the local date, so it can belong to the neighbouring year:
        // 2021-01-01 reports week 53.
        return ToolResult.Ok(
            $"Local:  {now:yyyy-MM-dd HH:mm:ss (ddd)} ({TimeZoneInfo.Local.DisplayName})\n" +
            $"UTC:    {utcNow:yyyy-MM-dd HH:mm:ss}\n" +
            $"ISO:    {now:O}\n" +
            $"Epoch:  {new DateTimeOffset(utcNow).ToUnixTimeSeconds()}\n" +
            $"Week:   {ISOWeek.GetWeekOfYear(now)}");
    }

    private static ToolResult Parse(JsonElement args)
    {
        var dateStr = args.TryGetProperty("date", out var d) ? d.GetString() ?? "" : "";
        if (string.IsNullOrEmpty(dateStr))
            return ToolResult.Fail("'date' parameter is required");

        // Invariant culture is tried first and the current culture only if that fails. So an
        // ambiguous 03/04/2024 is read as month/day, giving 2024-03-04, whatever the machine's
        // settings.
        if (!DateTime.TryParse(dateStr, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) &&
            !DateTime.TryParse(dateStr, CultureInfo.CurrentCulture, DateTimeStyles.None, out dt))
            return ToolResult.Fail($"Cannot parse date: '{dateStr}'");

        // With DateTimeStyles.None the parsed value is Local or Unspecified, never UTC.
        // DateTimeOffset therefore applies the machine's local offset when it computes this epoch.
        return ToolResult.Ok(
            $"Parsed:  {dt:yyyy-MM-dd HH:mm:ss}\n" +
            $"Day:     {dt:dddd}\n" +
            $"ISO:     {dt:O}\n" +
            $"Epoch:   {new DateTimeOffset(dt).ToUnixTimeSeconds()}");
    }

    private static ToolResult Diff(JsonElement args)
    {
        var date1 = args.TryGetProperty("date", out var d1) ? d1.GetString() ?? "" : "";
        var date2 = args.TryGetProperty("date2", out var d2) ? d2.GetString() ?? "" : "";

        if (string.IsNullOrEmpty(date1) || string.IsNullOrEmpty(date2))
            return ToolResult.Fail("'date' and 'date2' parameters are required");

        // Unlike Parse, both dates here are read with the current culture only.
        if (!DateTime.TryParse(date1, out var dt1)) return ToolResult.Fail($"Cannot parse date: '{date1}'");
        if (!DateTime.TryParse(date2, out var dt2)) return ToolResult.Fail($"Cannot parse date: '{date2}'");

        // Example: date 2024-01-01 and date2 2024-01-03 12:00 give 2.5 days, 60.0 hours, 3600
        // minutes, 216000 seconds, forward. Swapping them prints the same numbers with backward,
        // and equal dates count as forward.
        var diff = dt2 - dt1;

        return ToolResult.Ok(
            $"From: {dt1:yyyy-MM-dd HH:mm:ss}\n" +
            $"To:   {dt2:yyyy-MM-dd HH:mm:ss}\n\n" +
            $"Difference:\n" +
            $"  {Math.Abs(diff.TotalDays):F1} days\n" +
            $"  {Math.Abs(diff.TotalHours):F1} hours\n" +
            $"  {Math.Abs(diff.TotalMinutes):F0} minutes\n" +
            $"  {Math.Abs(diff.TotalSeconds):F0} seconds\n" +
            $"  ({(diff.TotalDays >= 0 ? "forward" : "backward")})");
    }

    private static ToolResult Add(JsonElement args)
    {
        var dateStr = args.TryGetProperty("date", out var d) ? d.GetString() ?? "" : "";
        // A missing amount counts as 0 and a missing unit as days, so only date is strictly
        // needed.
        var amountStr = args.TryGetProperty("amount", out var a) ? a.GetString() ?? "0" : "0";
        var unit = args.TryGetProperty("unit", out var u) ? u.GetString() ?? "days" : "days";

        if (string.IsNullOrEmpty(dateStr))
            return ToolResult.Fail("'date' parameter is required");
        if (!DateTime.TryParse(dateStr, out var dt))
            return ToolResult.Fail($"Cannot parse date: '{dateStr}'");
        // The amount is parsed with the current culture and may be fractional: 1.5 days adds 36
        // hours.
        if (!double.TryParse(amountStr, out var amount))
            return ToolResult.Fail($"Invalid amount: '{amountStr}'");

        // Months and years take whole numbers, so the amount is truncated toward zero: 1.9 months
        // adds 1 month, yet the Added line still shows 1.9. AddMonths clamps the day, so Jan 31
        // plus 1 month gives the last day of February.
        var result = unit switch
        {
            "days" => dt.AddDays(amount),
            "hours" => dt.AddHours(amount),
            "minutes" => dt.AddMinutes(amount),
            "seconds" => dt.AddSeconds(amount),
            "months" => dt.AddMonths((int)amount),
            "years" => dt.AddYears((int)amount),
            _ => throw new ArgumentException($"Unknown unit: '{unit}'"),
        };

        return ToolResult.Ok(
            $"Original: {dt:yyyy-MM-dd HH:mm:ss}\n" +
            $"Added:    {amount} {unit}\n" +
            $"Result:   {result:yyyy-MM-dd HH:mm:ss} ({result:dddd})");
    }

    private static ToolResult Epoch(JsonElement args)
    {
        var dateStr = args.TryGetProperty("date", out var d) ? d.GetString() ?? "" : "";
        if (string.IsNullOrEmpty(dateStr))
            return ToolResult.Fail("'date' parameter is required");

        // Integer text is always taken as epoch seconds before any date parse. An input like
        // 20240101 is therefore converted as a timestamp, not as a date.
        if (long.TryParse(dateStr, out var epoch))
        {
            var fromEpoch = DateTimeOffset.FromUnixTimeSeconds(epoch);
            return ToolResult.Ok(
                $"Epoch:  {epoch}\n" +
                $"UTC:    {fromEpoch.UtcDateTime:yyyy-MM-dd HH:mm:ss}\n" +
                $"Local:  {fromEpoch.LocalDateTime:yyyy-MM-dd HH:mm:ss}");
        }

        if (DateTime.TryParse(dateStr, out var dt))
        {
            var epochVal = new DateTimeOffset(dt).ToUnixTimeSeconds();
            return ToolResult.Ok(
                $"Date:   {dt:yyyy-MM-dd HH:mm:ss}\n" +
                $"Epoch:  {epochVal}");
        }

        return ToolResult.Fail($"Cannot parse: '{dateStr}'");
    }

    private static ToolResult FormatDate(JsonElement args)
    {
        var dateStr = args.TryGetProperty("date", out var d) ? d.GetString() ?? "" : "";
        var pattern = args.TryGetProperty("pattern", out var p) ? p.GetString() ?? "yyyy-MM-dd" : "yyyy-MM-dd";

        if (string.IsNullOrEmpty(dateStr))
            return ToolResult.Fail("'date' parameter is required");
        if (!DateTime.TryParse(dateStr, out var dt))
            return ToolResult.Fail($"Cannot parse date: '{dateStr}'");

        // The invariant culture fixes the day and month names. For example, pattern ddd MMM d yyyy
        // on 2024-01-05 gives Fri Jan 5 2024.
        return ToolResult.Ok(dt.ToString(pattern, CultureInfo.InvariantCulture));
    }
}
