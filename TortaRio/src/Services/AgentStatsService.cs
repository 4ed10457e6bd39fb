/*
 * Appends one JSON line per finished agent session to a per-user file and reads those lines back
 * to build totals and breakdowns. RecordSession serializes a record and appends it on a background
 * task, so the caller never waits and failures are only logged. Aggregate calls LoadRecords, which
 * applies an optional day window and skips unreadable lines, then BuildSummary sums counters and
 * groups them by tool, model, tab, task type and day. Writing and reading share the file path and
 * serializer options, so the property names written must match those read back. GetFileSize and
 * Clear act on that same file.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TortaRio.Services;

/// <summary>
/// 에이전트 세션 통계 수집 및 조회 서비스.
/// 세션 종료 시 AgentSessionRecord를 AppData/TortaRio/stats/agent_stats.json에 JSONL 형식으로 저장합니다.
/// </summary>
public static class AgentStatsService
{
    private static readonly string StatsDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TortaRio", "stats");

    private static readonly string StatsFile = Path.Combine(StatsDir, "agent_stats.json");

    private static readonly object _writeLock = new();

    /// <summary>
    /// Shared by writing and reading. With WriteIndented false each record stays on one line, which
    /// the line-by-line reader depends on. CamelCase applies only to properties without a
    /// JsonPropertyName.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    // ─── 기록 ─────────────────────────────────────────────────────────────

    /// <summary>세션이 끝날 때 통계 레코드를 파일에 추가합니다.</summary>
    public static void RecordSession(AgentSessionRecord record)
    {
        // The discarded task lets the method return before the write finishes, so a LoadRecords
        // called right after may not see the record yet. Exceptions are caught inside because
        // nothing observes the task.
        _ = Task.Run(() =>
        {
            try
            {
                if (!Directory.Exists(StatsDir)) Directory.CreateDirectory(StatsDir);
                var line = JsonSerializer.Serialize(record, _jsonOpts);
                // The trailing newline ends each record, so every line of the file holds exactly
                // one record.
                lock (_writeLock)
                {
                    File.AppendAllText(StatsFile, line + "\n");
                }
            }
            catch (Exception ex)
            {
                LogService.Warn($"통계 기록 실패: {ex.Message}");
            }
        });
    }

    // ─── 조회 ─────────────────────────────────────────────────────────────

    /// <summary>파일에서 레코드를 읽어 집계합니다.</summary>
    public static AgentStatsSummary Aggregate(int days = 0)
    {
        var records = LoadRecords(days);
        return BuildSummary(records);
    }

    /// <summary>파일에서 레코드를 읽습니다.</summary>
    public static List<AgentSessionRecord> LoadRecords(int days = 0)
    {
        if (!File.Exists(StatsFile)) return [];

        // Zero or a negative value means no filter. Otherwise it is a rolling window from the
        // current local time, not a calendar-day boundary. For example, days = 7 at noon on the
        // 10th keeps records from noon on the 3rd onward.
        var cutoff = days > 0 ? DateTime.Now.AddDays(-days) : DateTime.MinValue;
        var list = new List<AgentSessionRecord>();

        foreach (var line in File.ReadLines(StatsFile))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            try
            {
                var rec = JsonSerializer.Deserialize<AgentSessionRecord>(line, _jsonOpts);
                // A line that deserializes to null is dropped, the same as a corrupt line.
                if (rec is not null && rec.Timestamp >= cutoff)
                    list.Add(rec);
            }
            catch (Exception)
            {
                // loose-catch-allowed: 손상된 JSON 라인은 건너뜁니다 (로그 스팸 방지)
            }
        }
        return list;
    }

    private static AgentStatsSummary BuildSummary(List<AgentSessionRecord> records)
    {
        var toolFreq = new Dictionary<string, int>();
        var modelFreq = new Dictionary<string, int>();
        var tabFreq = new Dictionary<string, int>();
        var dailyCount = new Dictionary<string, int>();
        var dailyTokens = new Dictionary<string, int>();
        var taskTypeFreq = new Dictionary<string, int>();
        var taskTypeRetry = new Dictionary<string, (int Recovered, int Blocked)>();

        int totalCalls = 0, totalInput = 0, totalOutput = 0;
        long totalDuration = 0;

        foreach (var r in records)
        {
            totalCalls  += r.ToolCalls;
            totalInput  += r.InputTokens;
            totalOutput += r.OutputTokens;
            totalDuration += r.DurationMs;

            // Each list entry counts once, so a tool listed twice in one session adds two.
            foreach (var tool in r.UsedTools)
                toolFreq[tool] = toolFreq.GetValueOrDefault(tool) + 1;
            // Empty model or tab values are left out, so breakdown sums can be less than
            // TotalSessions.
            if (!string.IsNullOrEmpty(r.Model))
                modelFreq[r.Model] = modelFreq.GetValueOrDefault(r.Model) + 1;
            if (!string.IsNullOrEmpty(r.Tab))
                tabFreq[r.Tab] = tabFreq.GetValueOrDefault(r.Tab) + 1;
            if (!string.IsNullOrEmpty(r.TaskType))
            {
                taskTypeFreq[r.TaskType] = taskTypeFreq.GetValueOrDefault(r.TaskType) + 1;
                var (rec, blk) = taskTypeRetry.GetValueOrDefault(r.TaskType);
                taskTypeRetry[r.TaskType] = (rec + r.RecoveredAfterFailureCount, blk + r.RepeatedFailureBlockedCount);
            }

            // The day key comes from the record's own timestamp. For example, two sessions on one
            // date with 100+50 and 20+30 tokens give a count of 2 and 200 tokens.
            var day = r.Timestamp.ToString("yyyy-MM-dd");
            dailyCount[day] = dailyCount.GetValueOrDefault(day) + 1;
            dailyTokens[day] = dailyTokens.GetValueOrDefault(day) + r.InputTokens + r.OutputTokens;
        }

        // Only ToolFrequency is cut to the ten highest counts. The other dictionaries hold every
        // key.
        return new AgentStatsSummary
        {
            TotalSessions  = records.Count,
            TotalToolCalls = totalCalls,
            TotalTokens    = totalInput + totalOutput,
            TotalInputTokens = totalInput,
            TotalOutputTokens = totalOutput,
            TotalDurationMs = totalDuration,
            ToolFrequency  = toolFreq.OrderByDescending(kv => kv.Value).Take(10).ToDictionary(kv => kv.Key, kv => kv.Value),
            ModelBreakdown = modelFreq,
            TabBreakdown   = tabFreq,
            DailySessions  = dailyCount,
            DailyTokens    = dailyTokens,
            TaskTypeBreakdown = taskTypeFreq,
            RetryQualityByTaskType = taskTypeRetry.ToDictionary(kv => kv.Key,
                kv => CalculateRetryQualityRate(kv.Value.Recovered, kv.Value.Blocked)),
        };
    }

    /// <summary>
    /// 재시도 품질: 실패 뒤 회복한 횟수 / (회복 + 반복 실패로 차단된 횟수). 신호가 없으면 1.0.
    /// </summary>
    private static double CalculateRetryQualityRate(int recovered, int blocked)
    {
        var total = recovered + blocked;
        return total <= 0 ? 1.0 : (double)recovered / total;
    }

    /// <summary>통계 파일 크기 (바이트).</summary>
    public static long GetFileSize() =>
        File.Exists(StatsFile) ? new FileInfo(StatsFile).Length : 0;

    /// <summary>통계 파일을 삭제합니다.</summary>
    public static void Clear()
    {
        // Only the file is deleted, and the directory stays. The next RecordSession starts a new
        // file.
        try { if (File.Exists(StatsFile)) File.Delete(StatsFile); }
        catch (Exception ex) { LogService.Warn($"통계 삭제 실패: {ex.Message}"); }
    }

    // ─── 데이터 모델 ──────────────────────────────────────────────────────

    /// <summary>에이전트 세션 1회의 통계 레코드.</summary>
    public record AgentSessionRecord
    {
        /// <summary>
        /// Short keys keep each line small, and renaming them stops existing lines from matching. A
        /// line with no "ts" key gets the time it was read, so it always passes the day cutoff.
        /// </summary>
        [JsonPropertyName("ts")]   public DateTime Timestamp { get; init; } = DateTime.Now;
        [JsonPropertyName("tab")]  public string Tab { get; init; } = "";
        [JsonPropertyName("model")] public string Model { get; init; } = "";
        [JsonPropertyName("calls")] public int ToolCalls { get; init; }
        [JsonPropertyName("ok")]    public int SuccessCount { get; init; }
        [JsonPropertyName("fail")]  public int FailCount { get; init; }
        [JsonPropertyName("itok")]  public int InputTokens { get; init; }
        [JsonPropertyName("otok")]  public int OutputTokens { get; init; }
        [JsonPropertyName("ms")]    public long DurationMs { get; init; }
        /// <summary>
        /// Defaults to empty when the key is absent, so BuildSummary can iterate it directly.
        /// </summary>
        [JsonPropertyName("tools")] public List<string> UsedTools { get; init; } = [];
        /// <summary>작업 유형 (bugfix, feature, refactor, review, docs, general).</summary>
        [JsonPropertyName("task")]  public string TaskType { get; init; } = "";
        /// <summary>도구 실패 뒤 다음 시도에서 회복한 횟수.</summary>
        [JsonPropertyName("recovered")] public int RecoveredAfterFailureCount { get; init; }
        /// <summary>같은 실패가 반복되어 차단된 횟수.</summary>
        [JsonPropertyName("blocked")]   public int RepeatedFailureBlockedCount { get; init; }
    }

    /// <summary>집계 요약.</summary>
    public record AgentStatsSummary
    {
        public int TotalSessions { get; init; }
        public int TotalToolCalls { get; init; }
        public int TotalTokens { get; init; }
        public int TotalInputTokens { get; init; }
        public int TotalOutputTokens { get; init; }
        public long TotalDurationMs { get; init; }
        /// <summary>
        /// Holds at most ten entries, sorted by count at build time.
        /// </summary>
        public Dictionary<string, int> ToolFrequency { get; init; } = new();
        public Dictionary<string, int> ModelBreakdown { get; init; } = new();
        public Dictionary<string, int> TabBreakdown { get; init; } = new();
        public Dictionary<string, int> DailySessions { get; init; } = new();
        public Dictionary<string, int> DailyTokens { get; init; } = new();
        /// <summary>작업 유형별 세션 수. TaskType이 빈 레코드는 빠집니다.</summary>
        public Dictionary<string, int> TaskTypeBreakdown { get; init; } = new();
        /// <summary>작업 유형별 재시도 품질 (CalculateRetryQualityRate).</summary>
        public Dictionary<string, double> RetryQualityByTaskType { get; init; } = new();
    }
}
