/*
 * Previews and applies a whole-file rewrite. ExecuteAsync resolves the path and checks it is
 * allowed. It reads the current text if the file exists and splits old and new text into lines.
 * GenerateUnifiedDiff uses ComputeLcs to find the shared lines and prints every other line as a
 * removal or addition. The preview is built before write permission is asked for, and new_content
 * is written only after approval.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>
/// 파일 변경 미리보기 도구 — 변경 내용을 diff 형태로 보여주고 승인 후 적용합니다.
/// diff 텍스트를 [PREVIEW_PENDING] 접두사와 함께 출력하면,
/// AgentLoopService가 사용자 승인 UI를 표시하고 승인 시 파일에 기록합니다.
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
            ["path"] = new() { Type = "string", Description = "File path to modify" },
            ["new_content"] = new() { Type = "string", Description = "Proposed new content for the file" },
            ["description"] = new() { Type = "string", Description = "Description of the changes (optional)" },
        },
        Required = ["path", "new_content"],
    };

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        var rawPath = args.GetProperty("path").GetString() ?? "";
        var newContent = args.GetProperty("new_content").GetString() ?? "";
        var description = args.TryGetProperty("description", out var dEl) ? dEl.GetString() ?? "" : "";

        // Relative paths are joined to the work folder before the allow check, so the check sees
        // the same path that is later read and written.
        var path = Path.IsPathRooted(rawPath) ? rawPath : Path.Combine(context.WorkFolder, rawPath);
        if (!context.IsPathAllowed(path))
            return ToolResult.Fail($"경로 접근 차단: {path}");

        try
        {
            var originalContent = "";
            // For a missing file the original stays empty, and splitting an empty string gives one
            // empty line, so creating a file with "a" shows "@@ -1,1 +1,1 @@", "-" and "+a".
            var isNewFile = !File.Exists(path);
            if (!isNewFile)
                originalContent = await File.ReadAllTextAsync(path, ct);

            // Trimming the trailing '\r' lets CRLF and LF texts compare equal line by line, while
            // the write uses newContent itself, so its line endings are kept as given.
            var originalLines = originalContent.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
            var newLines = newContent.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();

            var diff = GenerateUnifiedDiff(originalLines, newLines, path);

            var sb = new StringBuilder();
            sb.AppendLine("[PREVIEW_PENDING]");
            if (!string.IsNullOrEmpty(description))
                sb.AppendLine($"변경 설명: {description}");
            sb.AppendLine($"파일: {path}");
            sb.AppendLine(isNewFile ? "상태: 새 파일 생성" : "상태: 기존 파일 수정");
            sb.AppendLine();

            if (string.IsNullOrEmpty(diff))
                sb.AppendLine("변경 사항 없음 — 내용이 동일합니다.");
            else
                sb.Append(diff);

            // 사용자 승인 요청
            var approved = await context.CheckWritePermissionAsync("diff_preview", sb.ToString());
            // A refusal is returned as Ok with the same preview, and the file on disk is left
            // untouched.
            if (!approved)
            {
                return ToolResult.Ok(
                    $"사용자가 파일 변경을 거부했습니다.\n\n{sb}");
            }

            // 승인 시 파일 쓰기
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            await File.WriteAllTextAsync(path, newContent, ct);

            return ToolResult.Ok($"변경 사항이 적용되었습니다: {path}\n\n{sb}",
                filePath: path);
        }
        catch (Exception ex)
        {
            return ToolResult.Fail($"미리보기 오류: {ex.Message}");
        }
    }

    /// <summary>LCS 기반 unified diff 생성.</summary>
    private static string GenerateUnifiedDiff(string[] original, string[] modified, string filePath)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"--- {filePath} (원본)");
        sb.AppendLine($"+++ {filePath} (수정)");

        // 간이 LCS 기반 diff
        var lcs = ComputeLcs(original, modified);

        // diff 헝크 생성
        int oi = 0, mi = 0, li = 0;
        var hunks = new List<(int oStart, int oEnd, int mStart, int mEnd)>();

        while (oi < original.Length || mi < modified.Length)
        {
            // 매칭 스킵
            if (li < lcs.Count && oi < original.Length && mi < modified.Length
                && original[oi] == lcs[li] && modified[mi] == lcs[li])
            {
                oi++; mi++; li++;
            }
            else
            {
                // 변경 구간 시작
                var oStart = oi;
                var mStart = mi;

                // original에서 lcs[li] 전까지
                while (oi < original.Length && (li >= lcs.Count || original[oi] != lcs[li]))
                    oi++;
                // modified에서 lcs[li] 전까지
                while (mi < modified.Length && (li >= lcs.Count || modified[mi] != lcs[li]))
                    mi++;

                // Example: original a,b,c and modified a,x,c give LCS a,c; after matching a, oi
                // and mi both stop at c, so the hunk is (1,2,1,2), printed as "@@ -2,1 +2,1 @@",
                // "-b", "+x".
                hunks.Add((oStart, oi, mStart, mi));
            }
        }

        if (hunks.Count == 0)
            return "";

        foreach (var (oStart, oEnd, mStart, mEnd) in hunks)
        {
            // Starts are 1-based, a count can be 0 for a pure insertion or deletion, and no
            // context lines are written.
            sb.AppendLine($"@@ -{oStart + 1},{oEnd - oStart} +{mStart + 1},{mEnd - mStart} @@");
            for (int i = oStart; i < oEnd; i++)
                sb.AppendLine($"-{original[i]}");
            for (int i = mStart; i < mEnd; i++)
                sb.AppendLine($"+{modified[i]}");
        }

        return sb.ToString();
    }

    /// <summary>두 배열의 LCS(최장 공통 부분 수열)를 계산합니다.</summary>
    private static List<string> ComputeLcs(string[] a, string[] b)
    {
        // The product is taken as long so large line counts cannot overflow int; 4000 by 3000
        // lines is 12,000,000 cells, above the limit, so the whole text becomes one hunk.
        int m = a.Length, n = b.Length;

        // 메모리 절약을 위해 큰 파일은 공통 부분 없이 전체 교체로 처리
        if ((long)m * n > 10_000_000)
            return new List<string>();

        // dp[i, j] is the LCS length of a[i..] and b[j..], filled from the end backward; the extra
        // last row and column stay zero as the base case.
        var dp = new int[m + 1, n + 1];
        for (int i = m - 1; i >= 0; i--)
            for (int j = n - 1; j >= 0; j--)
                dp[i, j] = a[i] == b[j] ? dp[i + 1, j + 1] + 1 : Math.Max(dp[i + 1, j], dp[i, j + 1]);

        var result = new List<string>();
        int x = 0, y = 0;
        // Equal lines are taken at once; otherwise the side whose skip keeps the longer LCS
        // advances, and a tie skips a line of a.
        while (x < m && y < n)
        {
            if (a[x] == b[y]) { result.Add(a[x]); x++; y++; }
            else if (dp[x + 1, y] >= dp[x, y + 1]) x++;
            else y++;
        }
        return result;
    }
}
