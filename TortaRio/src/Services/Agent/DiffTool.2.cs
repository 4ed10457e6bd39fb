/*
 * Compares two texts, or two files inside the agent's work folder, and returns a unified-style
 * diff as a tool result. ExecuteAsync reads the arguments, resolves and checks paths in file mode,
 * and splits both sides into lines. GenerateUnifiedDiff then uses ComputeLcs to find the shared
 * lines and groups every other line into hunks. Output is capped at 10,000 characters, and
 * exceptions inside the try block become failure results.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>
/// Diff 도구 — 두 텍스트 또는 파일을 비교하여 unified diff를 생성합니다.
/// 코드 리뷰, 설정 변경 확인, 파일 비교에 활용합니다.
/// </summary>
public class DiffTool : IAgentTool
{
    public string Name => "diff_tool";
    public string Description =>
        "Compare two texts or files and output a unified diff. " +
        "Use 'text' mode to compare two text strings directly, " +
        "or 'file' mode to compare two files by path.";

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
        Required = ["mode", "left", "right"]
    };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        var mode = args.GetProperty("mode").GetString() ?? "text";
        var left = args.GetProperty("left").GetString() ?? "";
        var right = args.GetProperty("right").GetString() ?? "";
        var leftLabel = args.TryGetProperty("left_label", out var ll) ? ll.GetString() ?? "left" : "left";
        var rightLabel = args.TryGetProperty("right_label", out var rl) ? rl.GetString() ?? "right" : "right";

        try
        {
            // Any mode value other than "file" is treated as raw text.
            if (mode == "file")
            {
                // Relative paths resolve against WorkFolder, and rooted paths are used as given;
                // both are checked below either way.
                var leftPath = Path.IsPathRooted(left) ? left : Path.Combine(context.WorkFolder, left);
                var rightPath = Path.IsPathRooted(right) ? right : Path.Combine(context.WorkFolder, right);

                if (!IsInsideWorkFolder(context.WorkFolder, leftPath))
                    return Task.FromResult(ToolResult.Fail($"Left file is outside the work folder: {left}"));
                if (!IsInsideWorkFolder(context.WorkFolder, rightPath))
                    return Task.FromResult(ToolResult.Fail($"Right file is outside the work folder: {right}"));

                if (!File.Exists(leftPath))
                    return Task.FromResult(ToolResult.Fail($"Left file not found: {leftPath}"));
                if (!File.Exists(rightPath))
                    return Task.FromResult(ToolResult.Fail($"Right file not found: {rightPath}"));

                left = File.ReadAllText(leftPath);
                right = File.ReadAllText(rightPath);
                // In file mode the labels become the file names, so left_label and right_label are
                // ignored.
                leftLabel = Path.GetFileName(leftPath);
                rightLabel = Path.GetFileName(rightPath);
            }

            // Splitting on '\n' and trimming '\r' makes CRLF and LF text compare equal. An empty
            // string yields one empty line, so two empty inputs produce no hunks.
            var leftLines = left.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
            var rightLines = right.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();

            var diff = GenerateUnifiedDiff(leftLines, rightLines, leftLabel, rightLabel);

            if (string.IsNullOrEmpty(diff))
                return Task.FromResult(ToolResult.Ok("No differences found — files/texts are identical."));

            // 출력 제한
            if (diff.Length > 10_000)
                diff = diff[..10_000] + "\n... (truncated)";

            return Task.FromResult(ToolResult.Ok(diff));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ToolResult.Fail($"Diff 오류: {ex.Message}"));
        }
    }

    /// <summary>
    /// Both paths are made absolute first, so ".." segments resolve before the prefix test. The
    /// trailing separator stops "/work2" from matching "/work", and the work folder itself does not
    /// pass. The comparison ignores case, and an empty folder falls back to the current directory.
    /// </summary>
    private static bool IsInsideWorkFolder(string? workFolder, string path)
    {
        var baseDir = Path.GetFullPath(string.IsNullOrEmpty(workFolder) ? "." : workFolder);
        var prefix = baseDir.EndsWith(Path.DirectorySeparatorChar) || baseDir.EndsWith(Path.AltDirectorySeparatorChar)
            ? baseDir
            : baseDir + Path.DirectorySeparatorChar;
        var fullPath = Path.GetFullPath(path);
        return fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>간이 unified diff 생성 (LCS 기반)</summary>
    private static string GenerateUnifiedDiff(string[] left, string[] right, string leftLabel, string rightLabel)
    {
        var lcs = ComputeLcs(left, right);
        var sb = new StringBuilder();

        sb.AppendLine($"--- {leftLabel}");
        sb.AppendLine($"+++ {rightLabel}");

        var li = 0;
        var ri = 0;
        var matchIdx = 0;
        var hunks = new List<(int leftStart, int leftEnd, int rightStart, int rightEnd)>();

        // When both current lines equal the next LCS line, they are consumed silently as context.
        // Otherwise each side skips ahead to that LCS line, or to its end, and the skipped ranges
        // form one hunk. For left [a,b,c], right [a,x,c] and LCS [a,c], this gives hunk (1,2,1,2).
        while (li < left.Length || ri < right.Length)
        {
            // 공통 구간
            if (matchIdx < lcs.Count && li < left.Length && ri < right.Length
                && left[li] == lcs[matchIdx] && right[ri] == lcs[matchIdx])
            {
                li++; ri++; matchIdx++;
                continue;
            }

            // 변경 구간 시작
            var leftStart = li;
            var rightStart = ri;

            while (li < left.Length && (matchIdx >= lcs.Count || left[li] != lcs[matchIdx]))
                li++;
            while (ri < right.Length && (matchIdx >= lcs.Count || right[ri] != lcs[matchIdx]))
                ri++;

            hunks.Add((leftStart, li, rightStart, ri));
        }

        // An empty result drops the ---/+++ header, and ExecuteAsync reports that as identical
        // input.
        if (hunks.Count == 0)
            return "";

        foreach (var (ls, le, rs, re) in hunks)
        {
            // Starts are 1-based and followed by line counts, so the hunk (1,2,1,2) prints "@@
            // -2,1 +2,1 @@", then "-b" and "+x". No context lines are emitted.
            sb.AppendLine($"@@ -{ls + 1},{le - ls} +{rs + 1},{re - rs} @@");

            for (int i = ls; i < le; i++)
                sb.AppendLine($"-{left[i]}");
            for (int i = rs; i < re; i++)
                sb.AppendLine($"+{right[i]}");
        }

        return sb.ToString();
    }

    /// <summary>LCS (Longest Common Subsequence) 계산 — DP</summary>
    private static List<string> ComputeLcs(string[] a, string[] b)
    {
        // 파일이 너무 크면 LCS 생략
        if ((long)a.Length * b.Length > 10_000_000)
            return [];

        var dp = new int[a.Length + 1, b.Length + 1];
        // dp[i,j] holds the LCS length of the suffixes a[i..] and b[j..], filled from the end
        // backwards.
        for (int i = a.Length - 1; i >= 0; i--)
            for (int j = b.Length - 1; j >= 0; j--)
                dp[i, j] = a[i] == b[j] ? dp[i + 1, j + 1] + 1 : Math.Max(dp[i + 1, j], dp[i, j + 1]);

        var result = new List<string>();
        var x = 0;
        var y = 0;
        // Equal lines are taken at once; otherwise the walk moves toward the longer remaining LCS,
        // and a tie advances x.
        while (x < a.Length && y < b.Length)
        {
            if (a[x] == b[y])
            {
                result.Add(a[x]);
                x++;
                y++;
            }
            else if (dp[x + 1, y] >= dp[x, y + 1])
                x++;
            else
                y++;
        }
        return result;
    }
}
