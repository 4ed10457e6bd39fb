/*
 * Builds plain-text code review reports from git output or a single source file, for a language
 * model to finish. ExecuteAsync reads action, target and focus from the JSON arguments and sends
 * the call to one of three report builders. The diff path runs git through RunGitAsync, splits the
 * output per file with ParseDiffFiles and scans only added lines with AnalyzeDiffHunks. The file
 * path reads the file and scans every line with AnalyzeFile. Each check is a one-line regular
 * expression chosen by the focus value, and every report ends with an instruction line for the
 * model.
 */
using System.Text.Json;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace TortaRio.Services.Agent;

/// <summary>
/// Code analysis tool — analyzes Git diff, finds specific files and patterns.
/// Supports: diff review, file review, PR summary generation.
/// </summary>
public class CodeReviewTool : IAgentTool
{
    public string Name => "code_review";
    public string Description =>
        "코드 리뷰를 수행합니다. Git diff 분석, 파일 정적 검사, PR 요약을 생성합니다.\n" +
        "action별 기능:\n" +
        "- diff_review: git diff 출력을 분석하여 이슈/개선점을 구조화\n" +
        "- file_review: 특정 파일의 코드 품질을 정적 검사\n" +
        "- pr_summary: 변경사항을 PR 설명 형식으로 요약";

    /// <summary>
    /// A new schema object is built on each read. Only action is required; ExecuteAsync falls back
    /// to an empty target and to all for focus.
    /// </summary>
    public ToolParameterSchema Parameters => new()
    {
        Properties = new Dictionary<string, ToolProperty>
        {
            ["action"] = new()
            {
                Type = "string",
                Description = "리뷰 유형: diff_review (diff 분석), file_review (파일 검사), pr_summary (PR 요약)",
                Enum = ["diff_review", "file_review", "pr_summary"]
            },
            ["target"] = new()
            {
                Type = "string",
                Description = "대상 지정. diff_review: '--staged' 또는 빈값(working tree). file_review: 파일 경로. pr_summary: 브랜치명(선택)."
            },
            ["focus"] = new()
            {
                Type = "string",
                Description = "리뷰 초점: all (전체), bugs (버그), performance (성능), security (보안), style (스타일). 기본 all.",
                Enum = ["all", "bugs", "performance", "security", "style"]
            }
        },
        Required = ["action"]
    };

    /// <summary>
    /// An explicit false in the code-review setting returns an empty success. A missing setting, or
    /// a missing Llm or Code object, lets the call proceed. Absent or JSON-null properties fall
    /// back to an empty action, an empty target and the all focus.
    /// </summary>
    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        if (context.Llm?.Code?.EnableCodeReview == false) return ToolResult.Ok("");
        var action = args.TryGetProperty("action", out var a) ? a.GetString() ?? "" : "";
        var target = args.TryGetProperty("target", out var t) ? t.GetString() ?? "" : "";
        var focus = args.TryGetProperty("focus", out var f) ? f.GetString() ?? "all" : "all";

        // Every action runs git or resolves paths against WorkFolder, so WorkFolder is checked
        // before dispatch. An unknown action, including the empty default, ends in the failure
        // arm.
        if (string.IsNullOrEmpty(context.WorkFolder))
            return ToolResult.Fail("작업 폴더가 설정되어 있지 않습니다.");

        return action switch
        {
            "diff_review" => await DiffReviewAsync(context, target, focus, ct),
            "file_review" => await FileReviewAsync(context, target, focus, ct),
            "pr_summary" => await PrSummaryAsync(context, target, ct),
            _ => ToolResult.Fail($"지원하지 않는 action: {action}. diff_review, file_review, pr_summary 중 선택하세요.")
        };
    }

    // ─── Diff Review ─────────────────────────────────────────────────

    private async Task<ToolResult> DiffReviewAsync(AgentContext ctx, string target, string focus, CancellationToken ct)
    {
        // With no target, git diff compares the working tree with the index, and --staged compares
        // the index with HEAD. Any other target follows --end-of-options, so git reads it as a
        // revision or path even if it starts with a dash.
        var diffArgs = string.IsNullOrEmpty(target) ? new[] { "diff" } : target == "--staged" ? new[] { "diff", target } : new[] { "diff", "--end-of-options", target };
        var diffResult = await RunGitAsync(ctx.WorkFolder, diffArgs, ct);

        // RunGitAsync returns null when git is missing, exits non-zero, times out or throws. An
        // empty string means the diff ran and found no changes.
        if (diffResult == null)
            return ToolResult.Fail("Git을 찾을 수 없거나 git diff가 실패했습니다.");
        if (string.IsNullOrWhiteSpace(diffResult))
            return ToolResult.Ok("변경사항이 없습니다.");

        // Parse diff into file sections
        var files = ParseDiffFiles(diffResult);
        var sb = new StringBuilder();
        sb.AppendLine("═══ Code Review Report (diff_review) ═══\n");

        // The totals are summed before the per-file sections so the header can show them. They
        // exclude the ---/+++ header lines, as counted in ParseDiffFiles.
        int totalAdded = 0, totalRemoved = 0;
        foreach (var file in files)
        {
            totalAdded += file.Added;
            totalRemoved += file.Removed;
        }

        sb.AppendLine($"📊 파일 {files.Count}개 변경  |  +{totalAdded} 추가  -{totalRemoved} 삭제\n");
        sb.AppendLine($"🔍 리뷰 초점: {focus}\n");

        foreach (var file in files)
        {
            sb.AppendLine($"─── {file.Path} ({file.Status}) ───");
            sb.AppendLine($"  변경: +{file.Added} -{file.Removed}");

            // Quick static analysis on diff content
            var issues = AnalyzeDiffHunks(file.Hunks, focus);
            // Issue line numbers refer to the new version of the file and are derived from the
            // hunk headers.
            if (issues.Count > 0)
            {
                foreach (var issue in issues)
                    sb.AppendLine($"  [{issue.Severity}] Line {issue.Line}: {issue.Message}");
            }
            else
            {
                sb.AppendLine("  [OK] 정적 검사에서 특이사항 없음");
            }
            sb.AppendLine();
        }

        sb.AppendLine("═══ 위 분석 결과를 바탕으로 상세한 코드 리뷰를 작성하세요. ═══");
        return ToolResult.Ok(sb.ToString());
    }

    // ─── File Review ─────────────────────────────────────────────────

    private async Task<ToolResult> FileReviewAsync(AgentContext ctx, string target, string focus, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(target))
            return ToolResult.Fail("file_review에는 target(파일 경로)이 필요합니다.");

        // Rooted targets are used as given, and relative ones resolve under WorkFolder.
        // IsPathAllowed then decides access on the combined path.
        var fullPath = Path.IsPathRooted(target) ? target : Path.Combine(ctx.WorkFolder, target);
        if (!File.Exists(fullPath)) return ToolResult.Fail($"파일을 찾을 수 없습니다: {target}");
        if (!ctx.IsPathAllowed(fullPath)) return ToolResult.Fail($"접근이 차단된 경로입니다: {target}");

        var content = await File.ReadAllTextAsync(fullPath, ct);
        // Splitting on LF alone leaves a trailing CR on each line of a CRLF file, and that CR
        // counts toward the 150-character limit in AnalyzeFile. A file that ends in a newline also
        // yields one extra empty element, which is included in the line count.
        var lines = content.Split('\n');

        var sb = new StringBuilder();
        sb.AppendLine($"═══ Code Review Report (file_review) ═══\n");
        sb.AppendLine($"📁 파일: {target}");
        sb.AppendLine($"📏 {lines.Length}줄  |  🔍 초점: {focus}\n");

        // Static analysis
        var issues = AnalyzeFile(lines, focus);
        if (issues.Count > 0)
        {
            sb.AppendLine($"⚠️ 발견된 이슈 {issues.Count}개:\n");
            foreach (var issue in issues)
                sb.AppendLine($"  [{issue.Severity}] Line {issue.Line}: {issue.Message}");
        }
        else
        {
            sb.AppendLine("✅ 정적 검사에서 특이사항 없음");
        }

        // Append file content for LLM to review
        sb.AppendLine("\n─── 파일 내용 (처음 200줄) ───");
        // Only the first 200 lines go into the report. For example, a 350-line file shows 200
        // lines and reports 150 omitted.
        var preview = string.Join('\n', lines.Take(200));
        sb.AppendLine(preview);
        if (lines.Length > 200)
            sb.AppendLine($"\n... ({lines.Length - 200}줄 생략)");

        sb.AppendLine("\n═══ 위 분석 결과와 코드를 바탕으로 상세한 리뷰를 작성하세요. ═══");
        return ToolResult.Ok(sb.ToString());
    }

    // ─── PR Summary ──────────────────────────────────────────────────

    private async Task<ToolResult> PrSummaryAsync(AgentContext ctx, string target, CancellationToken ct)
    {
        var sb = new StringBuilder();
        sb.AppendLine("═══ PR Summary Data ═══\n");

        // Get commit log
        var logArgs = string.IsNullOrEmpty(target) ? new[] { "log", "--oneline", "-20" } : new[] { "log", "--oneline", "--end-of-options", $"{target}..HEAD" };
        // Without a target, the last 20 commits are listed. With a target, target..HEAD lists
        // commits reachable from HEAD but not from the target.
        var log = await RunGitAsync(ctx.WorkFolder, logArgs, ct);
        // A git section is added only when its command succeeded with non-blank output, so this
        // action never returns a failure. If git is missing, the report holds only the header and
        // the closing instruction.
        if (!string.IsNullOrWhiteSpace(log))
        {
            sb.AppendLine("📋 커밋 이력:");
            sb.AppendLine(log);
            sb.AppendLine();
        }

        // Get diff stat
        var statArgs = string.IsNullOrEmpty(target) ? new[] { "diff", "--stat" } : new[] { "diff", "--stat", "--end-of-options", $"{target}..HEAD" };
        // As with the log, no target gives the working-tree diff stat and a target gives the stat
        // for target..HEAD.
        var stat = await RunGitAsync(ctx.WorkFolder, statArgs, ct);
        if (!string.IsNullOrWhiteSpace(stat))
        {
            sb.AppendLine("📊 변경 통계:");
            sb.AppendLine(stat);
            sb.AppendLine();
        }

        // Get status
        var status = await RunGitAsync(ctx.WorkFolder, new[] { "status", "--short" }, ct);
        // status --short always runs without the target, so uncommitted changes appear whichever
        // branch was given.
        if (!string.IsNullOrWhiteSpace(status))
        {
            sb.AppendLine("📁 현재 상태:");
            sb.AppendLine(status);
            sb.AppendLine();
        }

        sb.AppendLine("═══ 위 데이터를 바탕으로 PR 제목과 설명(Summary, Changes, Test Plan)을 작성하세요. ═══");
        return ToolResult.Ok(sb.ToString());
    }

    // ─── Analysis Helpers ────────────────────────────────────────────

    private static List<ReviewIssue> AnalyzeDiffHunks(List<string> hunks, string focus)
    {
        // Walks the raw diff lines in order and keeps lineNum as the current line in the new file.
        // Only added lines are checked, and removed lines do not advance the counter.
        var issues = new List<ReviewIssue>();
        int lineNum = 0;

        foreach (var hunk in hunks)
        {
            // A hunk header such as @@ -10,3 +12,4 @@ sets lineNum to 11, so the first following
            // context or added line counts as 12.
            var m = Regex.Match(hunk, @"@@ -\d+(?:,\d+)? \+(\d+)");
            if (m.Success) { lineNum = int.Parse(m.Groups[1].Value) - 1; continue; }
            if (hunk.StartsWith(' ')) { lineNum++; continue; }

            // ParseDiffFiles also stores the +++ b/path header among the hunk lines, so it is
            // excluded here. code is the line without its leading plus.
            if (hunk.StartsWith('+') && !hunk.StartsWith("+++"))
            {
                lineNum++;
                var code = hunk[1..];

                // Bug patterns
                if (focus is "all" or "bugs")
                {
                    // Each pattern is matched against a single added line, so only constructs
                    // written entirely on that line are reported.
                    if (Regex.IsMatch(code, @"catch\s*\{?\s*\}"))
                        issues.Add(new(lineNum, "WARNING", "빈 catch 블록 — 예외가 무시됩니다"));
                    if (Regex.IsMatch(code, @"\.Result\b|\.Wait\(\)"))
                        issues.Add(new(lineNum, "WARNING", "동기 대기 (.Result/.Wait()) — 데드락 위험"));
                    // The null hint fires only when the same line also contains a dot, for example
                    // a member access next to the comparison.
                    if (Regex.IsMatch(code, @"==\s*null") && code.Contains('.'))
                        issues.Add(new(lineNum, "INFO", "null 비교 — null 조건 연산자(?.) 사용 검토"));
                }

                // Security patterns
                if (focus is "all" or "security")
                {
                    // Matches one of the listed names, case-insensitively, assigned a non-empty
                    // double-quoted literal, for example ApiKey = "abc".
                    if (Regex.IsMatch(code, @"(password|secret|token|api_?key)\s*=\s*""[^""]+""", RegexOptions.IgnoreCase))
                        issues.Add(new(lineNum, "CRITICAL", "하드코딩된 비밀번호/키 감지"));
                    if (Regex.IsMatch(code, @"(TODO|FIXME|HACK|XXX)\b", RegexOptions.IgnoreCase))
                        issues.Add(new(lineNum, "INFO", $"TODO/FIXME 마커 발견: {code.Trim()}"));
                }

                // Performance patterns
                if (focus is "all" or "performance")
                {
                    if (Regex.IsMatch(code, @"new\s+List<.*>\(\).*\.Add\(") ||
                        Regex.IsMatch(code, @"\.ToList\(\).*\.Where\("))
                        issues.Add(new(lineNum, "INFO", "불필요한 컬렉션 할당 가능성"));
                    // The second alternative matches a string literal followed by a plus and
                    // another literal on the same line.
                    if (Regex.IsMatch(code, @"string\s*\+\s*=|"".*""\s*\+\s*"""))
                        issues.Add(new(lineNum, "INFO", "문자열 연결 — StringBuilder 사용 검토"));
                }

                // Style
                if (focus is "all" or "style")
                {
                    // The length here excludes the diff's leading plus marker.
                    if (code.Length > 150)
                        issues.Add(new(lineNum, "STYLE", $"긴 라인 ({code.Length}자) — 가독성 저하"));
                }
            }
        }
        return issues;
    }

    /// <summary>
    /// Scans every line of the file with much the same checks as the diff scan, plus a long-method
    /// check. Line numbers are reported 1-based.
    /// </summary>
    private static List<ReviewIssue> AnalyzeFile(string[] lines, string focus)
    {
        var issues = new List<ReviewIssue>();
        // braceDepth moves by at most one per line, because only the presence of a brace is
        // tested, not how many there are. A line containing both { and } leaves the depth
        // unchanged.
        int braceDepth = 0;
        int inMethodStart = 0;
        bool inMethod = false;

        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            int lineNo = i + 1;
            var trimmed = line.TrimStart();

            // Method detection for long method check
            if (Regex.IsMatch(trimmed, @"(public|private|protected|internal|static|async|override)\s+.*\(.*\)\s*\{?\s*$") && !trimmed.Contains(';'))
            {
                // A line with a modifier keyword, parentheses and no semicolon counts as a method
                // header. A later header replaces the start line even if the previous method has
                // not closed.
                inMethod = true;
                inMethodStart = lineNo;
            }

            if (trimmed.Contains('{')) braceDepth++;
            if (trimmed.Contains('}'))
            {
                braceDepth--;
                if (inMethod && braceDepth <= 1)
                {
                    var methodLen = lineNo - inMethodStart;
                    if (methodLen > 60 && focus is "all" or "style")
                        issues.Add(new(inMethodStart, "STYLE", $"긴 메서드 ({methodLen}줄) — 분할 검토"));
                    inMethod = false;
                }
            }

            if (focus is "all" or "bugs")
            {
                // Unlike the diff check, this pattern needs both braces on the same line,
                // optionally after catch (Exception).
                if (Regex.IsMatch(trimmed, @"catch\s*(\(\s*Exception)?\s*\)?\s*\{\s*\}"))
                    issues.Add(new(lineNo, "WARNING", "빈 catch 블록"));
                if (Regex.IsMatch(trimmed, @"\.Result\b|\.Wait\(\)"))
                    issues.Add(new(lineNo, "WARNING", "동기 대기 (.Result/.Wait()) — 데드락 위험"));
            }

            if (focus is "all" or "security")
            {
                if (Regex.IsMatch(trimmed, @"(password|secret|token|api_?key)\s*=\s*""[^""]+""", RegexOptions.IgnoreCase))
                    issues.Add(new(lineNo, "CRITICAL", "하드코딩된 비밀번호/키"));
                if (Regex.IsMatch(trimmed, @"(TODO|FIXME|HACK|XXX)\b", RegexOptions.IgnoreCase))
                    issues.Add(new(lineNo, "INFO", $"마커: {trimmed.Trim()}"));
            }

            if (focus is "all" or "performance")
            {
                if (Regex.IsMatch(trimmed, @"string\s*\+\s*="))
                    issues.Add(new(lineNo, "INFO", "루프 내 문자열 연결 — StringBuilder 검토"));
            }

            if (focus is "all" or "style")
            {
                // The length here is taken from the untrimmed line, so indentation counts.
                if (line.Length > 150)
                    issues.Add(new(lineNo, "STYLE", $"긴 라인 ({line.Length}자)"));
            }
        }

        // Check file-level issues
        if (lines.Length > 500 && focus is "all" or "style")
            issues.Add(new(1, "STYLE", $"큰 파일 ({lines.Length}줄) — 클래스 분할 검토"));

        return issues;
    }

    // ─── Git Helpers ─────────────────────────────────────────────────

    private static async Task<string?> RunGitAsync(string workDir, string[] args, CancellationToken ct)
    {
        // The git executable is searched for again on every call, which starts a git --version
        // process each time.
        var gitPath = FindGit();
        if (gitPath == null) return null;

        try
        {
            var psi = new ProcessStartInfo(gitPath)
            {
                WorkingDirectory = workDir,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            // ArgumentList passes each entry as a separate argument, so spaces or quotes in a
            // target need no escaping.
            foreach (var arg in args)
                psi.ArgumentList.Add(arg);

            // The linked source cancels on the caller's token or after 30 seconds. Either way, the
            // exception is caught below and the method returns null.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(30));

            using var proc = Process.Start(psi);
            if (proc == null) return null;
            // Standard output is read to the end before waiting for exit, so the child process
            // cannot block on a full output pipe.
            var stdout = await proc.StandardOutput.ReadToEndAsync(cts.Token);
            await proc.WaitForExitAsync(cts.Token);
            if (proc.ExitCode != 0) return null;
            // Output over 12000 characters is cut to that length and marked, which bounds the size
            // of every report built from git output.
            return stdout.Length > 12000 ? stdout[..12000] + "\n... (출력 잘림)" : stdout;
        }
        catch { return null; }
    }

    private static string? FindGit()
    {
        // The bare name relies on a PATH lookup. The two absolute Windows install paths are tried
        // when that lookup fails.
        string[] candidates = ["git", @"C:\Program Files\Git\bin\git.exe", @"C:\Program Files (x86)\Git\bin\git.exe"];
        foreach (var p in candidates)
        {
            try
            {
                var psi = new ProcessStartInfo(p, "--version") { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
                using var proc = Process.Start(psi);
                // Each probe waits up to 3 seconds. If the process has not exited by then, reading
                // ExitCode throws, and the empty catch moves on to the next candidate.
                proc?.WaitForExit(3000);
                if (proc?.ExitCode == 0) return p;
            }
            catch { }
        }
        return null;
    }

    // ─── Diff Parser ─────────────────────────────────────────────────

    private static List<DiffFile> ParseDiffFiles(string diff)
    {
        // Lines before the first diff --git header are ignored because current is still null.
        var files = new List<DiffFile>();
        DiffFile? current = null;

        foreach (var line in diff.Split('\n'))
        {
            if (line.StartsWith("diff --git"))
            {
                current = new DiffFile();
                files.Add(current);
                // Extract file path from "diff --git a/path b/path"
                var parts = line.Split(" b/");
                // The text after the first " b/" is taken as the path. If that separator is
                // absent, the whole header line is kept.
                current.Path = parts.Length > 1 ? parts[1].Trim() : line;
            }
            else if (current != null)
            {
                // Renames and mode changes keep the default modified status; only the new-file and
                // deleted-file markers change it.
                if (line.StartsWith("new file")) current.Status = "added";
                else if (line.StartsWith("deleted file")) current.Status = "deleted";
                else if (line.StartsWith("@@") || line.StartsWith("+") || line.StartsWith("-") || line.StartsWith(" "))
                {
                    // The --- and +++ header lines are stored as hunk lines but not counted, so
                    // Added and Removed reflect changed lines.
                    current.Hunks.Add(line);
                    if (line.StartsWith("+") && !line.StartsWith("+++")) current.Added++;
                    if (line.StartsWith("-") && !line.StartsWith("---")) current.Removed++;
                }
            }
        }

        return files;
    }

    // ─── Types ───────────────────────────────────────────────────────

    private class DiffFile
    {
        public string Path { get; set; } = "";
        public string Status { get; set; } = "modified";
        public int Added { get; set; }
        public int Removed { get; set; }
        /// <summary>
        /// Holds every raw diff line of the file in order, including @@ headers, context lines and
        /// ---/+++ lines. AnalyzeDiffHunks relies on these to track line numbers.
        /// </summary>
        public List<string> Hunks { get; } = [];
    }

    /// <summary>
    /// Line is 1-based in the reviewed file. Severity is one of CRITICAL, WARNING, INFO or STYLE,
    /// as assigned by the analyzers.
    /// </summary>
    private record ReviewIssue(int Line, string Severity, string Message);
}
