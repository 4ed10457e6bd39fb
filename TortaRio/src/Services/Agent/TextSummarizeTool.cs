/*
 * Summarizes a text or a text file by extraction, without a model: sentences are scored by the
 * frequency of their words across the whole text (short and very common words left out), and the
 * best ones are returned in their original order.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TortaRio.Services.Agent;

/// <summary>텍스트 요약 도구 (추출 요약).</summary>
public class TextSummarizeTool : IAgentTool
{
    public string Name => "text_summarize";
    public string Description => "Summarize a long text or text file by extracting its most representative sentences.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["text"] = new() { Type = "string", Description = "Text to summarize (or use path)" },
            ["path"] = new() { Type = "string", Description = "Text file to summarize" },
            ["sentences"] = new() { Type = "integer", Description = "Number of sentences to keep. Default 5." },
        },
    };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        var text = args.SafeTryGetProperty("text", out var t) ? t.SafeGetString() ?? "" : "";
        var path = args.SafeTryGetProperty("path", out var p) ? p.SafeGetString() ?? "" : "";
        var count = args.SafeTryGetProperty("sentences", out var s) ? Math.Clamp(s.SafeGetInt32(5), 1, 50) : 5;
        if (string.IsNullOrWhiteSpace(text) && !string.IsNullOrWhiteSpace(path))
        {
            var fullPath = FileReadTool.ResolvePath(path, context.WorkFolder);
            if (!context.IsPathAllowed(fullPath)) return Task.FromResult(ToolResult.Fail($"경로 접근 차단: {fullPath}"));
            if (!File.Exists(fullPath)) return Task.FromResult(ToolResult.Fail($"파일이 존재하지 않습니다: {fullPath}"));
            text = TextFileCodec.ReadAllText(fullPath).Text;
        }
        if (string.IsNullOrWhiteSpace(text)) return Task.FromResult(ToolResult.Fail("text 또는 path가 필요합니다."));

        var sentences = Regex.Split(text.Trim(), @"(?<=[.!?。])\s+|\n\s*\n|\r?\n(?=\s*[-*#\d])")
            .Select(x => Regex.Replace(x, @"\s+", " ").Trim()).Where(x => x.Length > 0).ToList();
        if (sentences.Count <= count)
            return Task.FromResult(ToolResult.Ok(string.Join("\n", sentences)));

        static IEnumerable<string> Words(string x) => Regex.Matches(x.ToLowerInvariant(), @"\w{2,}").Select(m => m.Value);
        var freq = sentences.SelectMany(Words).GroupBy(w => w).ToDictionary(g => g.Key, g => g.Count());
        // 거의 모든 문장에 나오는 단어(조사·관사 등)는 점수에서 뺀다.
        var common = freq.Where(kv => kv.Value > sentences.Count * 0.5).Select(kv => kv.Key).ToHashSet();
        var picked = sentences
            .Select((x, i) => (Index: i, Score: Words(x).Where(w => !common.Contains(w)).Sum(w => freq[w]) / Math.Sqrt(Words(x).Count() + 1)))
            .OrderByDescending(x => x.Score).Take(count).OrderBy(x => x.Index)
            .Select(x => "- " + sentences[x.Index]);
        return Task.FromResult(ToolResult.Ok($"요약 ({count}/{sentences.Count} 문장):\n" + string.Join("\n", picked)));
    }
}
