/*
 * Turns launcher queries under the "tag" prefix into preview items, and applies tag changes only
 * when one of those items is executed, through the shared FileTagService instance. GetItemsAsync
 * parses the query and reads tags but never changes them; the action is stored in each item's Data
 * as a tuple that starts with a marker string. ExecuteAsync matches those tuple shapes, so the two
 * methods must keep the same markers and element order. Search results carry a plain path string
 * instead, which ExecuteAsync opens with the shell.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// 파일 태그 런처 핸들러. tag 프리픽스.
///
/// 런처 쿼리:
///   tag               → 태그 목록 (빈도 순)
///   tag [태그]        → 해당 태그를 가진 파일 목록
///   tag add [태그] [경로]  → 태그 추가
///   tag del [태그] [경로]  → 태그 제거
///   tag clear [경로]        → 파일의 모든 태그 제거
/// </summary>
public class TagHandler : IActionHandler
{
    public string Prefix => "tag";

    public PluginMetadata Metadata => new(
        "FileTag",
        "파일 태그 — tag",
        "1.0", "AX",
        "파일·폴더에 사용자 태그를 부여하고 태그 기반으로 검색합니다.");

    /// <summary>
    /// Every read and change in this handler goes through this one shared instance, so tags added
    /// here show up in the next query.
    /// </summary>
    private static FileTagService Tags => FileTagService.Instance;

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // Because of the trim, a bare "add", "del" or "clear" has no trailing space and falls
        // through to a tag search for that word.
        var q = query.Trim();

        // tag add [태그] [경로] - 경로에 공백이 있을 수 있으므로 첫 공백까지만 태그로 파싱한다.
        if (q.StartsWith("add ", StringComparison.OrdinalIgnoreCase))
        {
            var raw = q[4..].Trim();
            // The tag ends at the first space and the rest is the path, so paths may contain
            // spaces. For example, raw "work C:\My Docs\a.txt" gives tag "work" and path "C:\My
            // Docs\a.txt". A value of -1 means no path was given, and the help item is shown
            // instead.
            var tagSepAdd = raw.IndexOf(' ');
            if (tagSepAdd > 0)
            {
                var tag  = raw[..tagSepAdd].Trim();
                // The path is not checked here; the preview only shows Path.GetFileName, which is
                // empty for a path ending in a separator.
                var path = raw[(tagSepAdd + 1)..].Trim();
                return Task.FromResult<IEnumerable<LauncherItem>>(new[]
                {
                    new LauncherItem(
                        $"태그 추가: [{tag}] → {Path.GetFileName(path)}",
                        $"{path}  ·  Enter로 추가",
                        null, ("__TAG_ADD__", tag, path), null, "\uEAB4"),
                });
            }
            return HelpItems("tag add [태그] [경로]", "예: tag add work C:\\project\\report.docx");
        }

        // tag del [태그] [경로] - 경로에 공백이 있을 수 있으므로 첫 공백까지만 태그로 파싱한다.
        if (q.StartsWith("del ", StringComparison.OrdinalIgnoreCase))
        {
            // Parsed exactly like the add case: the first word is the tag and the remainder is the
            // path.
            var raw = q[4..].Trim();
            var tagSep = raw.IndexOf(' ');
            if (tagSep > 0)
            {
                var tag  = raw[..tagSep].Trim();
                var path = raw[(tagSep + 1)..].Trim();
                return Task.FromResult<IEnumerable<LauncherItem>>(new[]
                {
                    new LauncherItem(
                        $"태그 제거: [{tag}] ← {Path.GetFileName(path)}",
                        $"{path}  ·  Enter로 제거",
                        null, ("__TAG_DEL__", tag, path), null, "\uE74D"),
                });
            }
            return HelpItems("tag del [태그] [경로]", "예: tag del work C:\\project\\report.docx");
        }

        // tag clear [경로]
        if (q.StartsWith("clear ", StringComparison.OrdinalIgnoreCase))
        {
            var path = q[6..].Trim();
            if (!string.IsNullOrEmpty(path))
            {
                // The current tags are listed in the subtitle so the user sees what Enter will
                // delete.
                var existing = Tags.GetTags(path);
                var info = existing.Count > 0
                    ? string.Join(", ", existing.Select(t => $"[{t}]"))
                    : "태그 없음";
                return Task.FromResult<IEnumerable<LauncherItem>>(new[]
                {
                    new LauncherItem(
                        $"태그 전체 제거: {Path.GetFileName(path)}",
                        $"{info}  ·  Enter로 모두 삭제",
                        null, ("__TAG_CLEAR__", path), null, "\uE74D"),
                });
            }
            return HelpItems("tag clear [경로]", "예: tag clear C:\\project\\report.docx");
        }

        // tag [태그] — 해당 태그 파일 검색
        if (!string.IsNullOrEmpty(q))
            return BuildTagSearchItems(q);

        // tag — 전체 태그 목록
        return BuildTagListItems();
    }

    /// <summary>
    /// Items with no matching Data shape, such as help rows and tag-list rows whose Data is null,
    /// fall through and do nothing.
    /// </summary>
    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // tag add
        if (item.Data is ("__TAG_ADD__", string tag, string path))
        {
            Tags.AddTag(path, tag);
            NotificationService.Notify("TortaRio", $"태그 추가: [{tag}] → {Path.GetFileName(path)}");
            return Task.CompletedTask;
        }

        // tag del
        if (item.Data is ("__TAG_DEL__", string tagDel, string pathDel))
        {
            Tags.RemoveTag(pathDel, tagDel);
            NotificationService.Notify("TortaRio", $"태그 제거: [{tagDel}] ← {Path.GetFileName(pathDel)}");
            return Task.CompletedTask;
        }

        // tag clear
        if (item.Data is ("__TAG_CLEAR__", string pathClr))
        {
            Tags.ClearTags(pathClr);
            NotificationService.Notify("TortaRio", $"태그 전체 제거: {Path.GetFileName(pathClr)}");
            return Task.CompletedTask;
        }

        // 파일 열기 (태그 검색 결과 클릭)
        if (item.Data is string filePath)
        {
            // UseShellExecute lets the shell open a file with its associated program or open a
            // folder. A failure, such as a missing path, is logged rather than thrown.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(filePath) { UseShellExecute = true }); }
            catch (Exception ex) { LogService.Warn($"[TagHandler] 파일 열기 실패: {ex.Message}"); }
        }

        return Task.CompletedTask;
    }

    // ─── 아이템 빌더 ─────────────────────────────────────────────────────

    private static Task<IEnumerable<LauncherItem>> BuildTagListItems()
    {
        var all = Tags.GetAllTags();
        if (all.Count == 0)
        {
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem("등록된 태그가 없습니다", "tag add [태그] [경로]로 태그를 추가하세요",
                    null, null, null, "\uE946"),
                new LauncherItem("사용법 보기", "tag add work C:\\path\\file.docx  /  tag work  /  tag clear C:\\path",
                    null, null, null, "\uE946"),
            });
        }

        // Sorted by count, highest first, then by name, and capped at 12. For example, {work:5,
        // home:5, misc:2} lists home, work, misc.
        var items = all
            .OrderByDescending(kv => kv.Value)
            .ThenBy(kv => kv.Key)
            .Take(12)
            .Select(kv => new LauncherItem(
                $"[{kv.Key}]",
                $"{kv.Value}개 파일  ·  tag {kv.Key}로 파일 목록 보기",
                null, null, null, "\uEAB4"))
            .ToList();

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    private static Task<IEnumerable<LauncherItem>> BuildTagSearchItems(string q)
    {
        IReadOnlyList<string> matches;

        // Tags are matched case-insensitively by substring, and prefix matches come first. For q
        // "or", "order" sorts before "work".
        var allTags = Tags.GetAllTags();
        // 접두 매칭 우선, 부분 매칭 순
        matches = allTags.Keys
            .Where(t => t.Contains(q, StringComparison.OrdinalIgnoreCase))
            .OrderBy(t => t.StartsWith(q, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(t => t)
            .ToList();

        if (matches.Count == 0)
        {
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem($"[{q}] 태그에 해당하는 파일 없음",
                    "tag add [태그] [경로]로 태그를 추가하세요",
                    null, null, null, "\uE946"),
            });
        }

        // 매칭된 각 태그별 파일 목록 (최대 각 태그 6개, 총 최대 12개)
        var items = new List<LauncherItem>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Only the first two matching tags are used, with up to six paths each, so at most 12 rows
        // are shown.
        foreach (var matchTag in matches.Take(2))
        {
            var paths = Tags.GetFilesByTag(matchTag).Take(6);
            foreach (var path in paths)
            {
                // A path found under both tags is shown once, and paths are compared
                // case-insensitively. A skipped duplicate is not replaced by a seventh path.
                if (!seen.Add(path)) continue;
                // Existence is checked on every query, and a directory is checked before a file.
                // Missing paths stay in the list with a warning icon; opening one only logs a
                // warning.
                var isDir = Directory.Exists(path);
                var isFile = File.Exists(path);
                var icon = isDir ? "\uE8B7" : isFile ? "\uE8A5" : "\uE7BA";
                var info = isDir ? "폴더 열기" : isFile ? "파일 열기" : "경로를 찾을 수 없음";
                items.Add(new LauncherItem(
                    Path.GetFileName(path),
                    $"[{matchTag}]  ·  {path}  ·  {info}",
                    null, path, null, icon));
            }
        }

        // This happens only when tags matched but returned no paths.
        if (items.Count == 0)
        {
            items.Add(new LauncherItem(
                $"[{q}] 태그 파일 접근 불가", "파일이 삭제되었거나 경로가 변경되었을 수 있습니다",
                null, null, null, "\uE7BA"));
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    /// <summary>
    /// The help row has null Data, so pressing Enter on it has no effect.
    /// </summary>
    private static Task<IEnumerable<LauncherItem>> HelpItems(string usage, string example)
    {
        return Task.FromResult<IEnumerable<LauncherItem>>(new[]
        {
            new LauncherItem($"사용법: {usage}", example, null, null, null, "\uE946"),
        });
    }
}
