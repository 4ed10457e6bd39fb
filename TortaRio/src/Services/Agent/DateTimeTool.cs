/*
 * Answers date and time questions for the agent. ExecuteAsync reads the action argument and hands
 * off to one private static handler. Each handler reads its own string arguments from the JSON,
 * parses them and returns a multi-line text result. No state is kept between calls: handlers work
 * only from the clock or from parsed input. Any exception a handler throws, such as an epoch
 * outside the DateTimeOffset range or an invalid format pattern, is caught by ExecuteAsync and
 * returned as a failed result.
 */
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>
/// 날짜/시간 유틸리티 도구.
/// 현재 시간 조회, 날짜 파싱, 날짜 계산(일수 차이), 에포크 변환, 포맷 지정 등.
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

    /// <summary>
    /// Only action is required. Each handler checks for the other arguments it needs and fails with
    /// its own message when they are missing.
    /// </summary>
    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["action"] = new()
            {
                Type = "string",
                Description = "Action to perform",
                Enum = new() { "now", "parse", "diff", "add", "epoch", "format" }
            },
            ["date"] = new()
            {
                Type = "string",
                Description = "Date string (for parse/diff/add/format/epoch). For epoch: Unix timestamp in seconds."
            },
            ["date2"] = new()
            {
                Type = "string",
                Description = "Second date string (for diff action)"
            },
            ["amount"] = new()
            {
                Type = "string",
                Description = "Amount to add (for add action). E.g. '7' for 7 days"
            },
            ["unit"] = new()
            {
                Type = "string",
                Description = "Unit for add action",
                Enum = new() { "days", "hours", "minutes", "seconds", "months", "years" }
            },
            ["pattern"] = new()
            {
                Type = "string",
                Description = "Format pattern (for format action). E.g. 'yyyy-MM-dd HH:mm:ss', 'ddd MMM d yyyy'"
            }
        },
        Required = new() { "action" }
    };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        var action = args.GetProperty("action").GetString() ?? "";
        try
        {
            // The switch is evaluated inside the try, so an exception from any handler becomes a
            // failure message. An unrecognized action is reported without throwing.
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
        var local = DateTime.Now;
        var utc = DateTime.UtcNow;
        // The epoch is computed from the UTC reading. A DateTimeOffset built from a UTC DateTime
        // carries a zero offset, so no time-zone conversion takes part.
        var epoch = new DateTimeOffset(utc).ToUnixTimeSeconds();

        // The week number is the ISO 8601 week: weeks start on Monday, and week 1 is the week that
        // holds the year's first Thursday.
        return ToolResult.Ok(
            $"Local:  {local:yyyy-MM-dd HH:mm:ss (ddd)} ({TimeZoneInfo.Local.DisplayName})\n" +
            $"UTC:    {utc:yyyy-MM-dd HH:mm:ss}\n" +
            $"ISO:    {local:O}\n" +
            $"Epoch:  {epoch}\n" +
            $"Week:   {System.Globalization.ISOWeek.GetWeekOfYear(local)}");
    }

    private static ToolResult Parse(JsonElement args)
    {
        // A missing date and a JSON-null date both become an empty string and are rejected below.
        var dateStr = args.TryGetProperty("date", out var d) ? d.GetString() ?? "" : "";
        if (string.IsNullOrEmpty(dateStr))
            return ToolResult.Fail("'date' parameter is required");

        // The invariant culture is tried first, so ISO-style strings and English month names parse
        // the same on every machine. The current culture is tried only if that fails, which lets
        // locale-specific day and month orders through.
        if (!DateTime.TryParse(dateStr, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt) &&
            !DateTime.TryParse(dateStr, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out dt))
            return ToolResult.Fail($"Cannot parse date: '{dateStr}'");

        // Unless the string carries an offset, DateTimeOffset applies the local offset to the
        // parsed value, so the epoch line treats the input as local time.
        return ToolResult.Ok(
            $"Parsed:  {dt:yyyy-MM-dd HH:mm:ss}\n" +
            $"Day:     {dt:dddd}\n" +
            $"ISO:     {dt:O}\n" +
            $"Epoch:   {new DateTimeOffset(dt).ToUnixTimeSeconds()}");
    }

    private static ToolResult Diff(JsonElement args)
    {
        var date1Str = args.TryGetProperty("date", out var d1) ? d1.GetString() ?? "" : "";
        var date2Str = args.TryGetProperty("date2", out var d2) ? d2.GetString() ?? "" : "";

        if (string.IsNullOrEmpty(date1Str) || string.IsNullOrEmpty(date2Str))
            return ToolResult.Fail("'date' and 'date2' parameters are required");

        // Both dates here are parsed with the current culture only; there is no invariant-culture
        // attempt as in Parse.
        if (!DateTime.TryParse(date1Str, out var dt1))
            return ToolResult.Fail($"Cannot parse date: '{date1Str}'");
        if (!DateTime.TryParse(date2Str, out var dt2))
            return ToolResult.Fail($"Cannot parse date: '{date2Str}'");

        // The span is date2 minus date1. Magnitudes are printed as absolute values and the sign is
        // reported separately. For example, date2 36 hours before date1 gives 1.5 days, 36.0
        // hours, 2160 minutes, 129600 seconds and backward.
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
        // A missing amount defaults to 0 and a missing unit to days, so a call with only a date
        // returns the input unchanged.
        var amountStr = args.TryGetProperty("amount", out var a) ? a.GetString() ?? "0" : "0";
        var unit = args.TryGetProperty("unit", out var u) ? u.GetString() ?? "days" : "days";

        if (string.IsNullOrEmpty(dateStr))
            return ToolResult.Fail("'date' parameter is required");
        if (!DateTime.TryParse(dateStr, out var dt))
            return ToolResult.Fail($"Cannot parse date: '{dateStr}'");
        // The amount is parsed as a double with the current culture, so fractions and negatives
        // are accepted, and a negative amount subtracts.
        if (!double.TryParse(amountStr, out var amount))
            return ToolResult.Fail($"Invalid amount: '{amountStr}'");

        // Days through seconds accept fractional amounts. Months and years are cast to int, which
        // truncates toward zero: 1.9 months adds one month and -1.5 years subtracts one year. An
        // unknown unit is an error.
        var result = unit switch
        {
            "days" => dt.AddDays(amount),
            "hours" => dt.AddHours(amount),
            "minutes" => dt.AddMinutes(amount),
            "seconds" => dt.AddSeconds(amount),
            "months" => dt.AddMonths((int)amount),
            "years" => dt.AddYears((int)amount),
            _ => throw new ArgumentException($"Unknown unit: '{unit}'")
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

        // Try parse as epoch (number)
        if (long.TryParse(dateStr, out var epoch))
        {
            // A digits-only string is always taken as seconds since the Unix epoch before any date
            // parsing is tried, so 86400 reads as one day after the epoch. Values beyond the
            // DateTimeOffset range throw and come back as a failure through ExecuteAsync.
            var fromEpoch = DateTimeOffset.FromUnixTimeSeconds(epoch);
            return ToolResult.Ok(
                $"Epoch:  {epoch}\n" +
                $"UTC:    {fromEpoch.UtcDateTime:yyyy-MM-dd HH:mm:ss}\n" +
                $"Local:  {fromEpoch.LocalDateTime:yyyy-MM-dd HH:mm:ss}");
        }

        // Parse as date → return epoch
        if (DateTime.TryParse(dateStr, out var dt))
        {
            // As in Parse, a date without an offset is taken as local time when it is converted to
            // seconds.
            var e = new DateTimeOffset(dt).ToUnixTimeSeconds();
            return ToolResult.Ok($"Date:   {dt:yyyy-MM-dd HH:mm:ss}\nEpoch:  {e}");
        }

        return ToolResult.Fail($"Cannot parse: '{dateStr}'");
    }

    private static ToolResult FormatDate(JsonElement args)
    {
        var dateStr = args.TryGetProperty("date", out var d) ? d.GetString() ?? "" : "";
        // The pattern defaults to yyyy-MM-dd. It is applied with the invariant culture, so month
        // and day names come out in English whatever the machine's locale.
        var pattern = args.TryGetProperty("pattern", out var p) ? p.GetString() ?? "yyyy-MM-dd" : "yyyy-MM-dd";

        if (string.IsNullOrEmpty(dateStr))
            return ToolResult.Fail("'date' parameter is required");
        if (!DateTime.TryParse(dateStr, out var dt))
            return ToolResult.Fail($"Cannot parse date: '{dateStr}'");

        return ToolResult.Ok(dt.ToString(pattern, System.Globalization.CultureInfo.InvariantCulture));
    }
}
