/*
 * Gives the launcher a git prefix that lists a fixed set of git subcommands, previews their output
 * while the user types, and copies a chosen command's output to the clipboard. GetItemsAsync finds
 * the repository once per query through FindGitRoot and stores what to run in each item's Data as
 * a tuple. ExecuteAsync pattern-matches that tuple and runs git through RunGitAsync in the found
 * folder. A two-element tuple names a SubCommands entry or the status summary, and a three-element
 * tuple carries the literal arguments. Without a repository the folder is an empty string, so
 * RunGitAsync returns null and nothing is copied.
 */
using System.Diagnostics;
using System.Text;
using System.Windows;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// Git 빠른 조회 런처 (<c>git</c>).
///
/// 현재 작업 폴더의 Git 저장소에서
/// 자주 사용하는 명령을 단축 실행하고 결과를 클립보드에 복사합니다.
///
/// 서브커맨드:
///   <c>git status</c>  — 변경/스테이징 파일 목록
///   <c>git log</c>     — 최근 커밋 10개
///   <c>git branch</c>  — 브랜치 목록
///   <c>git stash</c>   — Stash 목록
///   <c>git diff</c>    — 변경 통계
///   <c>git pull</c>    — 원격 저장소 최신화
/// </summary>
public class GitHandler : IActionHandler
{
    public string Prefix   => "git";
    public PluginMetadata Metadata => new("Git", "Git 빠른 조회 — git status · log · branch · stash", "1.0", "AX");

    /// <summary>
    /// Cmd is both the prefix the user types and the key ExecuteAsync looks up, while Args is the
    /// command line passed to git.
    /// </summary>
    private static readonly (string Cmd, string Args, string Label, string Icon)[] SubCommands =
    [
        ("status",  "status --short",      "변경 파일 목록",    "\uE9F5"),
        ("log",     "log --oneline -10",   "최근 커밋 10개",    "\uE81C"),
        ("branch",  "branch -a",           "브랜치 목록",       "\uE8FB"),
        ("stash",   "stash list",          "Stash 목록",        "\uE7C4"),
        ("diff",    "diff --stat",         "변경 통계",         "\uE8A1"),
        ("pull",    "pull",                "git pull 실행",     "\uE8AF"),
    ];

    public async Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // The query is lowercased only for prefix matching; the free-form command item below uses
        // the original trimmed query, so the case of the arguments is kept.
        var q = query.Trim().ToLowerInvariant();
        var items = new List<LauncherItem>();

        // git 저장소 경로 탐색
        var workDir = FindGitRoot();

        if (string.IsNullOrEmpty(q))
        {
            // 저장소 상태 요약 표시
            if (!string.IsNullOrEmpty(workDir))
            {
                var branch = await RunGitAsync("branch --show-current", workDir, ct);
                var statusText = await RunGitAsync("status --short", workDir, ct);
                // RunGitAsync returns a placeholder for empty output, so it is mapped back to an
                // empty string to count zero changed files. Otherwise each non-empty line of the
                // short status is one file, so two lines give 2.
                var statusLines = (statusText == "(출력 없음)" ? "" : statusText)?.Split('\n',
                    StringSplitOptions.RemoveEmptyEntries).Length ?? 0;

                items.Add(new LauncherItem(
                    $"Git: {branch?.Trim() ?? "unknown"}",
                    statusLines == 0 ? "변경 없음" : $"{statusLines}개 파일 변경됨 · {Path.GetFileName(workDir)}",
                    null, ("status_summary", workDir), null, "\uE9F5"));
            }
            else
            {
                items.Add(new LauncherItem(
                    "Git 저장소 없음",
                    "현재 작업 폴더에 .git 디렉토리가 없습니다",
                    null, null, null, "\uE783"));
                // 저장소 없어도 명령 목록은 표시
            }

            // 서브커맨드 목록 항상 표시
            foreach (var (cmd, _, label, icon) in SubCommands)
            {
                items.Add(new LauncherItem(
                    $"git {cmd}",
                    label,
                    null,
                    (cmd, workDir ?? ""),
                    null, icon));
            }

            return items;
        }

        // 쿼리 기반 검색
        var matched = SubCommands.Where(sc =>
            sc.Cmd.StartsWith(q, StringComparison.OrdinalIgnoreCase)).ToList();

        // Input that matches no subcommand becomes a custom item whose Data carries the whole
        // trimmed query as git arguments, e.g. 'checkout main'.
        if (matched.Count > 0)
        {
            foreach (var (cmd, args, label, icon) in matched)
            {
                // 미리보기 결과
                string? preview = null;
                // Every matched command except pull runs at once for its preview, so pull only
                // happens on Enter.
                if (!string.IsNullOrEmpty(workDir) && cmd != "pull")
                    preview = await RunGitAsync(args, workDir, ct);

                // The preview shows at most three output lines; without a repository the static
                // label is shown instead.
                var displayLabel = preview != null ? TruncateLines(preview, 3) : label;
                items.Add(new LauncherItem(
                    $"git {cmd}",
                    displayLabel,
                    null, (cmd, workDir ?? "", args), null, icon));
            }
        }
        else
        {
            // 임의 git 명령 실행
            items.Add(new LauncherItem(
                $"git {query.Trim()}",
                "실행 후 결과 클립보드 복사",
                null, ("custom", workDir ?? "", query.Trim()), null, "\uE9F5"));
        }

        return items;
    }

    public async Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        string? result = null;

        // The tuple's arity picks the path: two elements come from the empty-query list, three
        // from query-matched or custom items.
        switch (item.Data)
        {
            case (string cmd, string workDir):
                if (cmd == "status_summary")
                {
                    result = await RunGitAsync("status", workDir, ct);
                }
                else
                {
                    // FirstOrDefault on a value-tuple array yields a tuple with a null Cmd when
                    // nothing matches, which the next line checks.
                    var gitCmd = SubCommands.FirstOrDefault(sc => sc.Cmd == cmd);
                    if (gitCmd.Cmd == null) break;
                    result = await RunGitAsync(gitCmd.Args, workDir, ct);
                }
                break;

            case (string cmd, string workDir, string args):
                // Only the three-element pull item opens a visible PowerShell window that runs git
                // pull and waits for Enter, and nothing is copied. The two-element pull item from
                // the empty-query list runs pull through RunGitAsync instead.
                if (cmd == "pull")
                {
                    if (!string.IsNullOrEmpty(workDir))
                    {
                        var quotedDir = workDir.Replace("'", "''");
                        Process.Start(new ProcessStartInfo
                        {
                            FileName        = "powershell.exe",
                            Arguments       = $"-NoProfile -Command \"cd '{quotedDir}'; git pull; Read-Host 'Enter 키를 누르면 닫힙니다'\"",
                            UseShellExecute = true,
                        });
                    }
                    return;
                }
                result = await RunGitAsync(args, workDir, ct);
                break;
        }

        // A null result from a missing repository, cancellation or an unknown subcommand ends here
        // without touching the clipboard.
        if (string.IsNullOrWhiteSpace(result)) return;

        try
        {
            // The clipboard is set through the WPF dispatcher because clipboard calls must run on
            // the UI thread; any exception from this block is ignored.
            Application.Current.Dispatcher.Invoke(() => System.Windows.Clipboard.SetText(result));
            Services.NotificationService.Notify("Git", "결과를 클립보드에 복사했습니다.");
        }
        catch { }
    }

    // ─── 헬퍼 ──────────────────────────────────────────────────────────────────

    private static string? FindGitRoot()
    {
        // 설정된 작업 폴더 우선
        var workFolder = (Application.Current as App)?.SettingsService?.Settings.Llm.WorkFolder ?? "";

        // Falls back to the application's own folder when no work folder is set or the set folder
        // does not exist.
        if (string.IsNullOrEmpty(workFolder) || !Directory.Exists(workFolder))
            workFolder = AppDomain.CurrentDomain.BaseDirectory;

        var dir = new DirectoryInfo(workFolder);
        // Walks up through parent directories until one holds a .git directory, e.g. from
        // repo\src\app up to repo. Returns null once it has passed the root.
        while (dir != null)
        {
            if (Directory.Exists(Path.Combine(dir.FullName, ".git")))
                return dir.FullName;
            dir = dir.Parent;
        }
        return null;
    }

    /// <summary>
    /// Runs git with the given arguments in workDir and returns its trimmed output. It falls back
    /// to trimmed stderr when stdout is empty and to a placeholder when both are empty. It returns
    /// null for an empty workDir, a process that fails to start, or cancellation, and an
    /// error-prefixed message for any other exception.
    /// </summary>
    private static async Task<string?> RunGitAsync(string args, string workDir, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(workDir)) return null;

        try
        {
            var psi = new ProcessStartInfo("git", args)
            {
                WorkingDirectory       = workDir,
                UseShellExecute        = false,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                CreateNoWindow         = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            using var proc = Process.Start(psi);
            if (proc == null) return null;

            // Both streams are read at the same time before waiting for exit, so neither
            // redirected pipe can fill up and block git.
            var outputTask = proc.StandardOutput.ReadToEndAsync(ct);
            var errorTask  = proc.StandardError.ReadToEndAsync(ct);
            string output = await outputTask;
            string error  = await errorTask;
            await proc.WaitForExitAsync(ct);

            var result = output.Trim();
            if (string.IsNullOrWhiteSpace(result) && !string.IsNullOrWhiteSpace(error))
                result = error.Trim();
            return string.IsNullOrWhiteSpace(result) ? "(출력 없음)" : result;
        }
        catch (OperationCanceledException) { return null; }
        catch (Exception ex) { return $"오류: {ex.Message}"; }
    }


    /// <summary>
    /// Joins at most maxLines non-empty lines with a dot separator. When more lines exist it
    /// appends the hidden count, so five lines with maxLines 3 give the first three followed by
    /// '(+2줄)'.
    /// </summary>
    private static string TruncateLines(string text, int maxLines)
    {
        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length <= maxLines) return string.Join(" · ", lines.Take(maxLines)).Trim();
        return string.Join(" · ", lines.Take(maxLines)) + $" … (+{lines.Length - maxLines}줄)";
    }
}
