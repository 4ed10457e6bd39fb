/*
 * Stores agent sessions as one JSON object per line in an append-only file under the user's
 * application data folder, and rebuilds summaries from that file on demand. RecordSession
 * serializes a record and appends it on a background task, with a shared lock keeping writers
 * apart. LoadRecords reads the file line by line, skips blank or unparsable lines and filters by
 * age, and Aggregate passes the result to BuildSummary. Clear deletes the file, so reads return
 * empty results until the next append creates it again.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TortaRio.Services;

/// <summary>에이전트 모드 사용 통계 서비스.</summary>
public static class AgentStatsService
{
    private static readonly string StatsDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TortaRio", "stats");
    private static readonly string StatsFile = Path.Combine(StatsDir, "agent_stats.json");
    /// <summary>
    /// Only RecordSession takes this lock, so concurrent background appends in this process write
    /// whole lines one at a time.
    /// </summary>
    private static readonly object _fileLock = new();

    /// <summary>
    /// Compact output keeps each record on a single line, which the line-per-record format depends
    /// on; the camel-case policy affects only properties without an explicit JsonPropertyName.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>단일 에이전트 세션 기록.</summary>
    public record AgentSessionRecord
    {
        /// <summary>
        /// Loading matches these short keys, so renaming one makes that field fall back to its
        /// default for every line already in the file.
        /// </summary>
        [JsonPropertyName("ts")]
        public DateTime Timestamp { get; init; } = DateTime.Now;
        [JsonPropertyName("tab")]
        public string Tab { get; init; } = "";
        [JsonPropertyName("model")]
        public string Model { get; init; } = "";
        [JsonPropertyName("calls")]
        public int ToolCalls { get; init; }
        [JsonPropertyName("ok")]
        public int SuccessCount { get; init; }
        [JsonPropertyName("fail")]
        public int FailCount { get; init; }
        [JsonPropertyName("itok")]
        public int InputTokens { get; init; }
        [JsonPropertyName("otok")]
        public int OutputTokens { get; init; }
        [JsonPropertyName("ms")]
        public long DurationMs { get; init; }
        [JsonPropertyName("tools")]
        public List<string> UsedTools { get; init; } = [];
    }

    /// <summary>통계 요약.</summary>
    public record AgentStatsSummary
    {
        public int TotalSessions { get; init; }
        public int TotalToolCalls { get; init; }
        public int TotalTokens { get; init; }
        public int TotalInputTokens { get; init; }
        public int TotalOutputTokens { get; init; }
        public long TotalDurationMs { get; init; }
        public Dictionary<string, int> ToolFrequency { get; init; } = new();
        public Dictionary<string, int> ModelBreakdown { get; init; } = new();
        public Dictionary<string, int> TabBreakdown { get; init; } = new();
        public Dictionary<string, int> DailySessions { get; init; } = new();
        public Dictionary<string, int> DailyTokens { get; init; } = new();
    }

    /// <summary>에이전트 세션 통계를 기록합니다 (비동기, 실패 시 무시).</summary>
    public static void RecordSession(AgentSessionRecord record)
    {
        // The caller returns at once, concurrent records land in whatever order their tasks run,
        // and any exception stays inside the task.
        _ = Task.Run(() =>
        {
            try
            {
                if (!Directory.Exists(StatsDir))
                    Directory.CreateDirectory(StatsDir);

                var line = JsonSerializer.Serialize(record, _jsonOpts);
                lock (_fileLock)
                    File.AppendAllText(StatsFile, line + "\n");
            }
            catch (Exception ex)
            {
                LogService.Warn($"통계 기록 실패: {ex.Message}");
            }
        });
    }

    /// <summary>최근 통계를 집계합니다.</summary>
    public static AgentStatsSummary Aggregate(int days = 0)
    {
        var records = LoadRecords(days);
        return BuildSummary(records);
    }

    /// <summary>통계 레코드를 로드합니다.</summary>
    public static List<AgentSessionRecord> LoadRecords(int days = 0)
    {
        if (!File.Exists(StatsFile))
            return [];

        // Zero or negative days disables filtering; days = 7 at 14:00 keeps records from 14:00
        // seven days earlier onward, not from midnight.
        var cutoff = days > 0 ? DateTime.Now.AddDays(-days) : DateTime.MinValue;
        var results = new List<AgentSessionRecord>();

        foreach (var line in File.ReadLines(StatsFile))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            try
            {
                var rec = JsonSerializer.Deserialize<AgentSessionRecord>(line, _jsonOpts);
                if (rec != null && rec.Timestamp >= cutoff)
                    results.Add(rec);
            }
            catch { /* 잘못된 JSON 라인 건너뜀 */ }
        }
        return results;
    }

    private static AgentStatsSummary BuildSummary(List<AgentSessionRecord> records)
    {
        var toolFreq = new Dictionary<string, int>();
        var modelBreak = new Dictionary<string, int>();
        var tabBreak = new Dictionary<string, int>();
        var dailySessions = new Dictionary<string, int>();
        var dailyTokens = new Dictionary<string, int>();
        // These are int sums in default unchecked arithmetic, so totals past int.MaxValue wrap
        // around.
        int totalCalls = 0, totalInput = 0, totalOutput = 0;
        long totalDuration = 0;

        foreach (var r in records)
        {
            totalCalls += r.ToolCalls;
            totalInput += r.InputTokens;
            totalOutput += r.OutputTokens;
            totalDuration += r.DurationMs;

            // Every entry is counted, so a tool listed twice in one session adds 2.
            foreach (var t in r.UsedTools)
                toolFreq[t] = toolFreq.GetValueOrDefault(t) + 1;

            // Records with an empty model or tab still count toward TotalSessions but are left out
            // of these breakdowns.
            if (!string.IsNullOrEmpty(r.Model))
                modelBreak[r.Model] = modelBreak.GetValueOrDefault(r.Model) + 1;
            if (!string.IsNullOrEmpty(r.Tab))
                tabBreak[r.Tab] = tabBreak.GetValueOrDefault(r.Tab) + 1;

            // Day keys come from the local timestamp; each day's tokens are input plus output, so
            // 1200 in and 300 out add 1500.
            var day = r.Timestamp.ToString("yyyy-MM-dd");
            dailySessions[day] = dailySessions.GetValueOrDefault(day) + 1;
            dailyTokens[day] = dailyTokens.GetValueOrDefault(day) + r.InputTokens + r.OutputTokens;
        }

        // ToolFrequency keeps only the ten highest counts, while the model, tab and daily
        // dictionaries keep every key.
        return new AgentStatsSummary
        {
            TotalSessions = records.Count,
            TotalToolCalls = totalCalls,
            TotalTokens = totalInput + totalOutput,
            TotalInputTokens = totalInput,
            TotalOutputTokens = totalOutput,
            TotalDurationMs = totalDuration,
            ToolFrequency = toolFreq.OrderByDescending(kv => kv.Value).Take(10).ToDictionary(kv => kv.Key, kv => kv.Value),
            ModelBreakdown = modelBreak,
            TabBreakdown = tabBreak,
            DailySessions = dailySessions,
            DailyTokens = dailyTokens,
        };
    }

    /// <summary>통계 파일 크기를 반환합니다.</summary>
    public static long GetFileSize()
    {
        // A missing file reports 0, the same as an empty one.
        if (!File.Exists(StatsFile)) return 0;
        return new FileInfo(StatsFile).Length;
    }

    /// <summary>통계를 초기화합니다.</summary>
    public static void Clear()
    {
        try
        {
            // The stats directory is kept, and the next RecordSession starts a new file.
            if (File.Exists(StatsFile))
                File.Delete(StatsFile);
        }
        catch (Exception ex)
        {
            LogService.Warn($"통계 삭제 실패: {ex.Message}");
        }
    }
}
