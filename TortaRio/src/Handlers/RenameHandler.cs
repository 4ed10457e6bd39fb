/*
 * Previews and then performs a batch rename of the files that match a folder-plus-wildcard
 * argument, building each new name from a template with {n}, {date} and {orig} placeholders.
 * GetItemsAsync parses the query, lists and sorts the matches, and computes every new name. It
 * stores the folder, the sorted full paths and the new names together in the first item's Data.
 * ExecuteAsync later takes that tuple and moves the files pairwise, so the preview and the
 * execution use the same order and names. A missing folder, no matches or a missing template yield
 * informational items with no Data instead.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// 파일 일괄 이름변경 핸들러.
/// rename [폴더\*.확장자] [새이름 템플릿]
/// 예: rename C:\photos\*.jpg 날짜_{n}_{orig}
/// </summary>
public class RenameHandler : IActionHandler
{
    public string? Prefix => "rename";
    public PluginMetadata Metadata => new("Rename", "파일 일괄 이름변경 — rename", "1.0", "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var trimmed = query.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem("파일 일괄 이름변경", "rename [폴더\\패턴] [새이름 템플릿]", Symbol: "\uE8AC"),
                new LauncherItem("사용 예시", "rename C:\\work\\*.xlsx 보고서_{n}  →  보고서_1.xlsx, 보고서_2.xlsx ...", Symbol: "\uE946"),
                new LauncherItem("변수: {n} 순번, {date} 날짜, {orig} 원본명", "rename D:\\photos\\*.jpg {date}_{n}  →  2026-03-27_1.jpg ...", Symbol: "\uE946"),
            });

        // 파싱: [경로/패턴] [템플릿]
        var parts = trimmed.Split(' ', 2, StringSplitOptions.TrimEntries);
        // Only the first space splits the query, so the template may contain spaces but the path
        // part may not. For example, "C:\work\*.xlsx report {n}" gives the pattern
        // "C:\work\*.xlsx" and the template "report {n}".
        var pattern = parts[0];
        var template = parts.Length > 1 ? parts[1] : null;

        // 폴더와 패턴 분리
        var dir = Path.GetDirectoryName(pattern);
        // For "C:\photos\*.jpg" the directory is "C:\photos" and "*.jpg" becomes the search
        // pattern. A bare "*.jpg" has no directory and falls into the not-found branch below.
        var searchPattern = Path.GetFileName(pattern);

        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
        {
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem("폴더를 찾을 수 없습니다", $"경로: {dir ?? "(비어 있음)"}", Symbol: "\uE7BA"),
            });
        }

        // 매칭 파일 목록
        string[] files;
        // An invalid search pattern or an access error is treated the same as no matches.
        try
        {
            files = Directory.GetFiles(dir, searchPattern);
        }
        catch
        {
            files = Array.Empty<string>();
        }

        if (files.Length == 0)
        {
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem("일치하는 파일이 없습니다", $"패턴: {searchPattern}  ·  폴더: {dir}", Symbol: "\uE7BA"),
            });
        }

        // Sorting fixes the order that the {n} numbers follow, and this same sorted array is later
        // handed to ExecuteAsync.
        Array.Sort(files);

        // 템플릿 없으면 파일 목록만 보여줌
        if (string.IsNullOrWhiteSpace(template))
        {
            // Without a template, at most 10 names are listed under a count header that prompts
            // for a template.
            var previewItems = files.Take(10).Select((f, i) => new LauncherItem(
                Title: Path.GetFileName(f),
                Subtitle: dir,
                Symbol: "\uE8A5")).ToList();

            previewItems.Insert(0, new LauncherItem(
                Title: $"총 {files.Length}개 파일 발견",
                Subtitle: "뒤에 새 이름 템플릿을 추가하세요 (예: 보고서_{n})",
                Symbol: "\uE946"));

            return Task.FromResult<IEnumerable<LauncherItem>>(previewItems);
        }

        // 새 이름 미리보기
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        var previews = new List<(string oldName, string newName)>();
        for (int i = 0; i < files.Length; i++)
        {
            var origName = Path.GetFileNameWithoutExtension(files[i]);
            var ext = Path.GetExtension(files[i]);
            // {n} is one-based. For "report_{n}" and the first file a.xlsx the result is
            // "report_1", which has no extension, so ".xlsx" is appended. A template such as
            // "{orig}.bak" already has an extension and keeps it instead.
            var nameWithoutExt = template
                .Replace("{n}", (i + 1).ToString())
                .Replace("{date}", today)
                .Replace("{orig}", origName);
            var templateTail = template[(template.LastIndexOf('}') + 1)..];
            if (!Path.HasExtension(templateTail))
                nameWithoutExt += ext;
            previews.Add((Path.GetFileName(files[i]), nameWithoutExt));
        }

        var items = new List<LauncherItem>();
        // Only this item carries Data: a (dir, files, newNames) tuple of the folder, the sorted
        // full paths and the bare new names at matching indexes.
        items.Add(new LauncherItem(
            Title: $"총 {files.Length}개 파일 이름변경 실행",
            Subtitle: $"Enter로 실행  ·  {previews[0].oldName} → {previews[0].newName} ...",
            Data: (dir, files, previews.Select(p => p.newName).ToArray()),
            Symbol: "\uE8AC"));

        foreach (var (oldName, newName) in previews.Take(8))
        {
            items.Add(new LauncherItem(
                Title: $"{oldName}  →  {newName}",
                Subtitle: "미리보기",
                Symbol: "\uE8A5"));
        }

        // With 12 files, 8 preview rows are listed and this adds a row counting the remaining 4.
        if (files.Length > 8)
        {
            items.Add(new LauncherItem(
                Title: $"... 외 {files.Length - 8}개",
                Subtitle: "",
                Symbol: "\uE946"));
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Items that lack this exact tuple, such as the help and preview rows, do nothing.
        if (item.Data is not (string dir, string[] files, string[] newNames)) return Task.CompletedTask;

        int success = 0, failed = 0;
        // Renames run one at a time in sorted order, and checking both lengths keeps the loop
        // within both arrays.
        for (int i = 0; i < files.Length && i < newNames.Length; i++)
        {
            try
            {
                var dest = Path.Combine(dir, newNames[i]);
                // An existing destination is never overwritten: it counts as a failure and the
                // loop moves on, just as it does for any exception from the move.
                if (File.Exists(dest)) { failed++; continue; }
                File.Move(files[i], dest);
                success++;
            }
            catch { failed++; }
        }

        // Only the counts are reported, through a notification rather than a launcher item.
        var msg = failed > 0
            ? $"{success}개 이름변경 완료, {failed}개 실패 (이미 존재하거나 접근 불가)"
            : $"{success}개 파일 이름변경 완료";

        NotificationService.Notify("TortaRio", msg);
        return Task.CompletedTask;
    }
}
