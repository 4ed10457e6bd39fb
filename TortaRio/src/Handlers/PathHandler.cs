/*
 * Lists the directories in the PATH environment variable under the "path" prefix, shows whether
 * each exists, and searches them for executables. GetItemsAsync picks a mode from the first word
 * of the query; directory rows come from MakePathItem and search hits from FindExecutable, both
 * carrying a ("copy", text) payload that ExecuteAsync puts on the clipboard. GetPaths reads and
 * splits one PATH scope, and GetAllPaths de-duplicates the process scope case-insensitively.
 */
using TortaRio.SDK;
using System.Windows;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// PATH 환경변수 뷰어 / 경로 검증 / 실행 파일 찾기.
///
/// 사용법:
///   path           → 전체 PATH 목록
///   path user      → 사용자 PATH만
///   path system    → 시스템 PATH만
///   path which git → PATH에서 git.exe 검색
/// </summary>
public class PathHandler : IActionHandler
{
    public string Prefix => "path";
    public PluginMetadata Metadata =>
        new("Path", "PATH 환경변수 뷰어 — 경로 목록 · 검색 · which", "1.0", "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q     = query.Trim();
        var items = new List<LauncherItem>();

        if (string.IsNullOrWhiteSpace(q))
        {
            var all    = GetAllPaths();
            var exists = all.Count(p => p.Exists);
            var total  = all.Count;

            items.Add(new LauncherItem(
                $"PATH  {total}개 경로 (존재 {exists}개)",
                "path which <파일> 로 실행 파일 위치 검색",
                null, null, null, "\uE838"));

            items.Add(new LauncherItem("path user",   "사용자 PATH만",  null, null, null, "\uE838"));
            items.Add(new LauncherItem("path system", "시스템 PATH만",  null, null, null, "\uE838"));
            items.Add(new LauncherItem("path which git", "git 위치 검색", null, null, null, "\uE838"));

            foreach (var p in all.Take(15))
                items.Add(MakePathItem(p));

            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // Splitting into at most two parts keeps everything after the first word intact, so "which
        // my tool" searches for "my tool"; q is non-blank here, so swParts[0] always exists.
        var swParts = q.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var sw      = swParts[0].ToLowerInvariant();

        switch (sw)
        {
            // which, where and find are aliases; a missing file name shows a hint instead of
            // searching.
            case "which" or "where" or "find":
                var target = swParts.Length > 1 ? swParts[1].Trim() : "";
                if (string.IsNullOrWhiteSpace(target))
                    items.Add(new LauncherItem("파일명 입력", "예: path which git.exe", null, null, null, "\uE783"));
                else
                    items.AddRange(FindExecutable(target));
                break;

            case "user":
                // The user and machine scopes are listed exactly as read, without the
                // de-duplication GetAllPaths applies.
                var userPaths = GetPaths(EnvironmentVariableTarget.User);
                items.Add(new LauncherItem($"사용자 PATH  {userPaths.Count}개", "", null, null, null, "\uE838"));
                foreach (var p in userPaths) items.Add(MakePathItem(p));
                break;

            case "system":
                var sysPaths = GetPaths(EnvironmentVariableTarget.Machine);
                items.Add(new LauncherItem($"시스템 PATH  {sysPaths.Count}개", "", null, null, null, "\uE838"));
                foreach (var p in sysPaths) items.Add(MakePathItem(p));
                break;

            case "search":
                // The keyword matches case-insensitively as a substring anywhere in the directory
                // path.
                var keyword = swParts.Length > 1 ? swParts[1].ToLowerInvariant() : "";
                if (string.IsNullOrWhiteSpace(keyword))
                    items.Add(new LauncherItem("검색어 입력", "예: path search python", null, null, null, "\uE783"));
                else
                {
                    var found = GetAllPaths().Where(p =>
                        p.Directory.Contains(keyword, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (found.Count == 0)
                        items.Add(new LauncherItem("결과 없음", $"'{keyword}' 포함 경로 없음", null, null, null, "\uE946"));
                    else
                        foreach (var p in found) items.Add(MakePathItem(p));
                }
                break;

            default:
                // 기본: 키워드 필터링 또는 실행 파일 검색
                var filtered = GetAllPaths().Where(p =>
                    p.Directory.Contains(q.ToLowerInvariant(), StringComparison.OrdinalIgnoreCase)).ToList();
                if (filtered.Count > 0)
                    foreach (var p in filtered.Take(15)) items.Add(MakePathItem(p));
                else
                    items.AddRange(FindExecutable(q));
                break;
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    /// <summary>
    /// 항목을 클립보드에 복사한다.
    /// </summary>
    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Only items whose Data is a ("copy", string) tuple act; a clipboard failure becomes a
        // notification rather than an exception.
        if (item.Data is ("copy", object content) && content is string text)
        {
            try
            {
                Application.Current.Dispatcher.Invoke(() =>
                    System.Windows.Clipboard.SetText(text));
                NotificationService.Notify("Path", "클립보드에 복사했습니다.");
            }
            catch
            {
                NotificationService.Notify("Path", "클립보드에 복사하지 못했습니다.");
            }
        }
        return Task.CompletedTask;
    }

    // ── PATH 수집 ─────────────────────────────────────────────────────────

    private static List<PathEntry> GetAllPaths()
    {
        var all    = new List<PathEntry>();
        var process = GetPaths(EnvironmentVariableTarget.Process);
        all.AddRange(process);
        // DistinctBy keeps the first occurrence of each directory compared in lower case, so
        // "C:\Tools" followed by "c:\tools" leaves only "C:\Tools".
        return all.DistinctBy(p => p.Directory.ToLowerInvariant()).ToList();
    }

    private static List<PathEntry> GetPaths(EnvironmentVariableTarget target)
    {
        // A missing variable yields an empty list; entries are split on semicolons, blanks
        // skipped, and each is trimmed and checked with Directory.Exists at call time.
        var raw = Environment.GetEnvironmentVariable("PATH", target) ?? "";
        return raw.Split(';', StringSplitOptions.RemoveEmptyEntries)
                  .Where(p => !string.IsNullOrWhiteSpace(p))
                  .Select(p => new PathEntry(p.Trim(), Directory.Exists(p.Trim()), target))
                  .ToList();
    }

    // ── 실행 파일 검색 ────────────────────────────────────────────────────

    private static IEnumerable<LauncherItem> FindExecutable(string name)
    {
        // The empty extension lets "git.exe" match as typed, while "git" also tries git.exe,
        // git.cmd and the rest; every existing combination in every existing directory is
        // reported.
        var exts   = new[] { "", ".exe", ".cmd", ".bat", ".ps1", ".com" };
        // As an iterator, this scan runs only when the result is enumerated, which AddRange does
        // at once.
        var all    = GetAllPaths();
        var found  = new List<string>();

        foreach (var entry in all.Where(p => p.Exists))
        {
            foreach (var ext in exts)
            {
                var full = Path.Combine(entry.Directory, name + ext);
                if (File.Exists(full))
                    found.Add(full);
            }
        }

        if (found.Count == 0)
        {
            yield return new LauncherItem(
                $"'{name}' 찾을 수 없음",
                "PATH에서 해당 실행 파일이 없습니다",
                null, null, null, "\uE946");
        }
        else
        {
            // The summary row copies all hit paths joined by newlines; each following row copies
            // one full path.
            yield return new LauncherItem(
                $"'{name}'  {found.Count}개 발견",
                "전체 복사: Enter",
                null, ("copy", string.Join("\n", found)), null, "\uE838");

            foreach (var p in found)
            {
                var dir  = Path.GetDirectoryName(p) ?? "";
                var file = Path.GetFileName(p);
                yield return new LauncherItem(file, dir, null, ("copy", p), null, "\uE838");
            }
        }
    }

    // ── 단일 항목 생성 ────────────────────────────────────────────────────

    private static LauncherItem MakePathItem(PathEntry p)
    {
        // Missing directories get a different icon and a title suffix but still copy the bare
        // directory.
        var icon = p.Exists ? "\uE838" : "\uE783";
        var hint = p.Exists ? "존재함" : "경로 없음";
        return new LauncherItem(
            p.Directory + (p.Exists ? "" : " (없는 경로)"),
            hint,
            null,
            ("copy", p.Directory),
            null,
            icon);
    }

    /// <summary>
    /// One PATH entry: the trimmed directory, whether it existed when read, and the environment
    /// target it came from.
    /// </summary>
    private record PathEntry(
        string Directory,
        bool Exists,
        EnvironmentVariableTarget Scope);
}
