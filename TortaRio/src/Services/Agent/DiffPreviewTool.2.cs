/*
 * Shows a proposed whole-file replacement as a line diff, asks for approval through the agent
 * context, and writes the file only when approved. ExecuteAsync resolves and checks the path, then
 * reads the current text. GenerateUnifiedDiff receives both versions as line arrays and groups
 * changed lines into hunks around the common subsequence from ComputeLcs. The preview text is what
 * CheckWritePermissionAsync receives. Read, write and diff errors become a Fail result.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>
/// 파일 변경 사항을 미리보기로 보여주고 사용자 승인을 받은 후 변경을 적용하는 도구.
/// </summary>
public class DiffPreviewTool : IAgentTool
{
    public string Name => "diff_preview";
    public string Description =>
        "Preview file changes before applying them. Shows a unified diff and waits for user approval. " +
        "If approved, writes the new content to the file. If rejected, no changes are made. " +
        "The diff output is prefixed with [PREVIEW_PENDING] so the UI can show an approval panel.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["path"] = new ToolProperty { Type = "string", Description = "File path to modify" },
            ["new_content"] = new ToolProperty { Type = "string", Description = "Proposed new content for the file" },
            ["description"] = new ToolProperty { Type = "string", Description = "Description of the changes (optional)" },
        },
        Required = ["path", "new_content"],
    };

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        var path = args.GetProperty("path").GetString() ?? "";
        var newContent = args.GetProperty("new_content").GetString() ?? "";
        var description = args.TryGetProperty("description", out var dv) ? dv.GetString() ?? "" : "";

        // Relative paths start from the work folder. The permission check runs on the resolved
        // path before anything is read.
        var resolvedPath = Path.IsPathRooted(path) ? path : Path.Combine(context.WorkFolder, path);
        if (!context.IsPathAllowed(resolvedPath))
            return ToolResult.Fail($"경로 접근 차단: {resolvedPath}");

        try
        {
            var oldContent = "";
            var isNewFile = !File.Exists(resolvedPath);

            if (!isNewFile)
                oldContent = await File.ReadAllTextAsync(resolvedPath, ct);

            // 변경 사항 분석
            var oldLines = oldContent.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
            var newLines = newContent.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();

            // A trailing \r is removed from each line, so CRLF and LF copies of the same text show
            // no diff, yet newContent is written with its own endings. A new file counts as one
            // empty original line, so creating lines a,b gives @@ -1,1 +1,2 @@.
            var diff = GenerateUnifiedDiff(oldLines, newLines, resolvedPath);

            var sb = new StringBuilder();
            sb.AppendLine("[PREVIEW_PENDING]");
            if (!string.IsNullOrEmpty(description))
                sb.AppendLine($"변경 설명: {description}");
            sb.AppendLine($"파일: {resolvedPath}");
            sb.AppendLine(isNewFile ? "상태: 새 파일 생성" : "상태: 기존 파일 수정");
            sb.AppendLine();

            // Identical content still goes to approval and, if approved, rewrites the file.
            if (string.IsNullOrEmpty(diff))
            {
                sb.AppendLine("변경 사항 없음 — 내용이 동일합니다.");
            }
            else
            {
                sb.Append(diff);
            }

            // 사용자 승인 요청
            var approved = await context.CheckWritePermissionAsync("diff_preview", sb.ToString());
            // A rejection returns Ok, not Fail, with nothing written.
            if (!approved)
            {
                return ToolResult.Ok(
                    $"사용자가 파일 변경을 거부했습니다.\n\n{sb}");
            }

            // 디렉토리 생성 (필요 시)
            var dir = Path.GetDirectoryName(resolvedPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // With no encoding given, this writes UTF-8 without a byte-order mark.
            await File.WriteAllTextAsync(resolvedPath, newContent, ct);

            return ToolResult.Ok(
                $"변경 사항이 적용되었습니다: {resolvedPath}\n\n{sb}",
                resolvedPath);
        }
        catch (Exception ex)
        {
            return ToolResult.Fail($"미리보기 오류: {ex.Message}");
        }
    }

    /// <summary>간단한 unified diff 생성.</summary>
    private static string GenerateUnifiedDiff(string[] original, string[] modified, string filePath)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"--- {filePath} (원본)");
        sb.AppendLine($"+++ {filePath} (수정)");

        // LCS 기반 변경 구간 탐지
        var lcs = ComputeLcs(original, modified);
        var oi = 0; // original index
        var mi = 0; // modified index
        var li = 0; // LCS index

        // 변경 블록을 수집
        var hunks = new List<(int origStart, int origEnd, int modStart, int modEnd)>();

        // When both current lines equal the next common line, all three indices advance. Otherwise
        // each side skips lines until it reaches that common line or its end, and the skipped
        // spans form one hunk. Example: a,b,c against a,x,c gives hunk (1,2,1,2), printed @@ -2,1
        // +2,1 @@ -b +x.
        while (oi < original.Length || mi < modified.Length)
        {
            if (li < lcs.Count && oi < original.Length && mi < modified.Length && original[oi] == lcs[li] && modified[mi] == lcs[li])
            {
                oi++;
                mi++;
                li++;
            }
            else
            {
                var hunkOrigStart = oi;
                var hunkModStart = mi;

                // 원본에서만 있는 줄
                while (oi < original.Length && (li >= lcs.Count || original[oi] != lcs[li]))
                    oi++;

                // 수정본에서만 있는 줄
                while (mi < modified.Length && (li >= lcs.Count || modified[mi] != lcs[li]))
                    mi++;

                hunks.Add((hunkOrigStart, oi, hunkModStart, mi));
            }
        }

        if (hunks.Count == 0) return "";

        foreach (var (origStart, origEnd, modStart, modEnd) in hunks)
        {
            // Hunks have no context lines. Starts are 1-based and counts are span lengths.
            sb.AppendLine($"@@ -{origStart + 1},{origEnd - origStart} +{modStart + 1},{modEnd - modStart} @@");
            for (var i = origStart; i < origEnd; i++)
                sb.AppendLine($"-{original[i]}");
            for (var i = modStart; i < modEnd; i++)
                sb.AppendLine($"+{modified[i]}");
        }

        return sb.ToString();
    }

    /// <summary>LCS(Longest Common Subsequence) 계산.</summary>
    private static List<string> ComputeLcs(string[] a, string[] b)
    {
        var m = a.Length;
        var n = b.Length;

        // 큰 파일에서는 LCS 계산 생략 (전체를 하나의 변경 블록으로 처리)
        if ((long)m * n > 10_000_000) return [];

        // Past ten million line pairs, e.g. 4000 by 3000, no common lines come back, so the whole
        // file becomes one hunk. The long cast stops the product overflowing.
        var dp = new int[m + 1, n + 1];
        for (var i = m - 1; i >= 0; i--)
        {
            for (var j = n - 1; j >= 0; j--)
            {
                // dp[i, j] is the LCS length of a[i..] and b[j..]. It is filled from the
                // bottom-right, and the extra row and column stay 0.
                dp[i, j] = a[i] == b[j]
                    ? dp[i + 1, j + 1] + 1
                    : Math.Max(dp[i + 1, j], dp[i, j + 1]);
            }
        }

        var lcs = new List<string>();
        var x = 0;
        var y = 0;
        // Equal lines are taken. Otherwise the side keeping the longer remaining LCS advances,
        // with ties advancing through a.
        while (x < m && y < n)
        {
            if (a[x] == b[y])
            {
                lcs.Add(a[x]);
                x++;
                y++;
            }
            else if (dp[x + 1, y] >= dp[x, y + 1])
            {
                x++;
            }
            else
            {
                y++;
            }
        }

        return lcs;
    }
}
