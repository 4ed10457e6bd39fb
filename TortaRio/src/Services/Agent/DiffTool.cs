/*
 * Compares two texts, or two files in "file" mode, and returns a unified diff without writing
 * anything. ExecuteAsync gathers the inputs and splits them into lines. GenerateUnifiedDiff calls
 * ComputeLcs for the shared lines and prints every other line as a removal or addition under the
 * two labels. All work runs synchronously, so results are wrapped with Task.FromResult.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>
/// 두 텍스트/파일을 비교하여 unified diff 출력.
/// 파일 쓰기 없이 비교 결과만 반환하는 읽기 전용 도구.
/// </summary>
public class DiffTool : IAgentTool
{
    public string Name => "diff_tool";
    public string Description =>
        "Compare two texts or files and output a unified diff. " +
        "Use 'text' mode to compare two text strings directly, or 'file' mode to compare two files by path.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["mode"] = new() { Type = "string", Description = "Comparison mode", Enum = ["text", "file"] },
            ["left"] = new() { Type = "string", Description = "Left text content or file path" },
            ["right"] = new() { Type = "string", Description = "Right text content or file path" },
            ["left_label"] = new() { Type = "string", Description = "Label for left side (optional, default: 'left')" },
            ["right_label"] = new() { Type = "string", Description = "Label for right side (optional, default: 'right')" },
        },
        Required = ["mode", "left", "right"],
    };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        // Any mode other than "file" is handled as text, comparing left and right exactly as
        // given.
        var mode = args.GetProperty("mode").GetString() ?? "text";
        var left = args.GetProperty("left").GetString() ?? "";
        var right = args.GetProperty("right").GetString() ?? "";
        var leftLabel = args.TryGetProperty("left_label", out var ll) ? ll.GetString() ?? "left" : "left";
        var rightLabel = args.TryGetProperty("right_label", out var rl) ? rl.GetString() ?? "right" : "right";

        try
        {
            if (mode == "file")
            {
                var leftPath = Path.IsPathRooted(left) ? left : Path.Combine(context.WorkFolder, left);
                var rightPath = Path.IsPathRooted(right) ? right : Path.Combine(context.WorkFolder, right);

                // Both paths pass the allow check before either is tested for existence, so a
                // blocked path is reported as blocked even when it does not exist.
                if (!context.IsPathAllowed(leftPath)) return Task.FromResult(ToolResult.Fail($"경로 접근 차단: {leftPath}"));
                if (!context.IsPathAllowed(rightPath)) return Task.FromResult(ToolResult.Fail($"경로 접근 차단: {rightPath}"));

                if (!File.Exists(leftPath)) return Task.FromResult(ToolResult.Fail($"Left file not found: {leftPath}"));
                if (!File.Exists(rightPath)) return Task.FromResult(ToolResult.Fail($"Right file not found: {rightPath}"));

                left = File.ReadAllText(leftPath);
                right = File.ReadAllText(rightPath);
                // In file mode the file names replace any left_label or right_label that was
                // passed.
                leftLabel = Path.GetFileName(leftPath);
                rightLabel = Path.GetFileName(rightPath);
            }

            // Splitting on '\n' and trimming '\r' makes CRLF and LF versions of the same text show
            // no differences.
            var leftLines = left.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
            var rightLines = right.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();

            var diff = GenerateUnifiedDiff(leftLines, rightLines, leftLabel, rightLabel);

            // An empty diff means no hunk was found; otherwise the text is cut to its first 10,000
            // characters, possibly mid-line, so a 10,500-character diff returns 10,000 characters
            // plus the truncation marker.
            if (string.IsNullOrEmpty(diff))
                return Task.FromResult(ToolResult.Ok("No differences found — files/texts are identical."));

            // 크기 제한
            if (diff.Length > 10000)
                diff = diff[..10000] + "\n... (truncated)";

            return Task.FromResult(ToolResult.Ok(diff));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ToolResult.Fail($"Diff 오류: {ex.Message}"));
        }
    }

    /// <summary>
    /// 두 줄 배열을 비교해 unified diff 문자열을 생성.
    /// 간단한 LCS 기반 diff 알고리즘 사용.
    /// </summary>
    private static string GenerateUnifiedDiff(string[] left, string[] right, string leftLabel, string rightLabel)
    {
        // LCS 테이블 구축
        var lcs = ComputeLcs(left, right);

        var sb = new StringBuilder();
        sb.AppendLine($"--- {leftLabel}");
        sb.AppendLine($"+++ {rightLabel}");

        // li and ri walk left and right, and lci points at the next LCS line; a line counts as
        // shared only while both cursors sit on that LCS line.
        int li = 0, ri = 0, lci = 0;
        var hunks = new List<(int lStart, int lEnd, int rStart, int rEnd)>();

        while (li < left.Length || ri < right.Length)
        {
            // 공통 구간 건너뜀
            if (lci < lcs.Count && li < left.Length && ri < right.Length &&
                left[li] == lcs[lci] && right[ri] == lcs[lci])
            {
                li++; ri++; lci++;
            }
            else
            {
                // 차이 구간 수집
                var hunkLStart = li;
                var hunkRStart = ri;

                // left에서 lcs[lci] 이전까지 삭제
                while (li < left.Length && (lci >= lcs.Count || left[li] != lcs[lci]))
                    li++;
                // right에서 lcs[lci] 이전까지 추가
                while (ri < right.Length && (lci >= lcs.Count || right[ri] != lcs[lci]))
                    ri++;

                hunks.Add((hunkLStart, li, hunkRStart, ri));
            }
        }

        // With no hunks the already written headers are dropped and an empty string is returned.
        if (hunks.Count == 0)
            return "";

        // 각 헝크 출력
        foreach (var (lStart, lEnd, rStart, rEnd) in hunks)
        {
            sb.AppendLine($"@@ -{lStart + 1},{lEnd - lStart} +{rStart + 1},{rEnd - rStart} @@");

            for (int i = lStart; i < lEnd; i++)
                sb.AppendLine($"-{left[i]}");
            for (int i = rStart; i < rEnd; i++)
                sb.AppendLine($"+{right[i]}");
        }

        return sb.ToString();
    }

    /// <summary>LCS (최장 공통 부분수열) 계산 — DP 기반.</summary>
    private static List<string> ComputeLcs(string[] a, string[] b)
    {
        // The cell count is computed as long to avoid int overflow; above 10,000,000 cells, such
        // as 5000 by 2500 lines, the empty LCS makes the whole text one hunk of removals followed
        // by additions.
        int m = a.Length, n = b.Length;
        // 큰 파일은 시간 초과 방지
        if ((long)m * n > 10_000_000)
            return new List<string>();

        // dp[i, j] holds the LCS length of the suffixes a[i..] and b[j..], with the extra row and
        // column as the zero base case.
        var dp = new int[m + 1, n + 1];
        for (int i = m - 1; i >= 0; i--)
            for (int j = n - 1; j >= 0; j--)
                dp[i, j] = a[i] == b[j] ? dp[i + 1, j + 1] + 1 : Math.Max(dp[i + 1, j], dp[i, j + 1]);

        // 복원
        var result = new List<string>();
        int x = 0, y = 0;
        // On a tie between skipping a line of a or of b, a line of a is skipped first.
        while (x < m && y < n)
        {
            if (a[x] == b[y])
            {
                result.Add(a[x]);
                x++; y++;
            }
            else if (dp[x + 1, y] >= dp[x, y + 1])
                x++;
            else
                y++;
        }
        return result;
    }
}
