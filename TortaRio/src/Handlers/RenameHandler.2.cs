/*
 * Turns a "rename <folder\pattern> <template>" query into a preview of sorted matching files and
 * their new names, then renames them on demand. GetItemsAsync does all the parsing, matching and
 * name building. It packs the folder, the full source paths and the new names into the first
 * result's Data. ExecuteAsync only unpacks that tuple and moves each file in order, so both
 * methods must agree on its shape.
 */
using TortaRio.Services;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// 파일 일괄 이름변경 핸들러.
/// 사용법: rename [폴더\패턴] [새이름패턴]
/// 예: rename C:\work\*.xlsx 보고서_{n}  → 보고서_1.xlsx, 보고서_2.xlsx ...
/// </summary>
public class RenameHandler : IActionHandler
{
    public string Prefix => "rename";
    public PluginMetadata Metadata => new("Rename", "파일 일괄 이름변경 — rename", "1.0", "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, System.Threading.CancellationToken ct)
    {
        var q = query.Trim();

        if (string.IsNullOrWhiteSpace(q))
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem("파일 일괄 이름변경", "rename [폴더\\패턴] [새이름 템플릿]", null, null, null, "\uE8AC"),
                new LauncherItem("사용 예시", "rename C:\\work\\*.xlsx 보고서_{n}  →  보고서_1.xlsx, 보고서_2.xlsx ...", null, null, null, "\uE946"),
                new LauncherItem("변수: {n} 순번, {date} 날짜, {orig} 원본명", "rename D:\\photos\\*.jpg {date}_{n}  →  2026-03-27_1.jpg ...", null, null, null, "\uE946"),
            });

        // 파싱: 첫 공백 기준으로 분할
        var parts = q.Split(' ', 2, StringSplitOptions.TrimEntries);
        // The query is split at the first space only, so the template may itself contain spaces.
        var pattern = parts[0];
        var template = parts.Length > 1 ? parts[1] : null;

        // 폴더와 패턴 분리
        var dir = Path.GetDirectoryName(pattern);
        // For "C:\work\*.xlsx" the folder is "C:\work" and the filter is "*.xlsx". A bare pattern
        // with no folder part gives an empty folder, which ends at the not-found item below.
        var filter = Path.GetFileName(pattern);

        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem("폴더를 찾을 수 없습니다", $"경로: {dir ?? "(비어 있음)"}", null, null, null, "\uE7BA"),
            });

        string[] files;
        // A bad filter or an access error is treated as no match instead of raising an exception.
        try { files = Directory.GetFiles(dir, filter); }
        catch { files = Array.Empty<string>(); }

        if (files.Length == 0)
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem("일치하는 파일이 없습니다", $"패턴: {filter}  ·  폴더: {dir}", null, null, null, "\uE7BA"),
            });

        // Sorting fixes the order, so the {n} numbers follow the sorted full paths.
        Array.Sort(files);

        if (string.IsNullOrWhiteSpace(template))
        {
            // 미리보기: 원본 파일 목록 (최대 10개)
            var preview = files.Take(10).Select((f, i) =>
                new LauncherItem(Path.GetFileName(f), $"{dir}", null, null, null, "\uE8A5")).ToList();
            preview.Insert(0, new LauncherItem($"총 {files.Length}개 파일 발견", $"뒤에 새 이름 템플릿을 추가하세요 (예: 보고서_{{n}})", null, null, null, "\uE946"));
            return Task.FromResult<IEnumerable<LauncherItem>>(preview);
        }

        // 새 이름 미리보기 및 실행 준비
        var date = DateTime.Today.ToString("yyyy-MM-dd");
        var newNames = new List<(string orig, string newName)>();

        for (int i = 0; i < files.Length; i++)
        {
            var orig = Path.GetFileNameWithoutExtension(files[i]);
            var ext  = Path.GetExtension(files[i]);
            var n    = (i + 1).ToString();

            // Placeholders are replaced by plain text substitution, and {n} is 1-based. Only the
            // text after the last '}' is checked for an extension. With no '}' at all, LastIndexOf
            // gives -1 and the whole template is checked. "보고서_{n}" has nothing after '}', so
            // ".xlsx" is appended; "{orig}.bak" ends in ".bak", so nothing is added.
            var newFileName = template
                .Replace("{n}",    n)
                .Replace("{date}", date)
                .Replace("{orig}", orig);

            // 확장자가 없으면 원본 확장자 추가
            if (!Path.HasExtension(template[(template.LastIndexOf('}') + 1)..]))
                newFileName += ext;

            newNames.Add((Path.GetFileName(files[i]), newFileName));
        }

        // 실행 전 미리보기 첫 8개
        var result = new List<LauncherItem>();
        // Only this first item carries Data, which ExecuteAsync matches on. The preview rows below
        // carry none.
        result.Add(new LauncherItem(
            $"총 {files.Length}개 파일 이름변경 실행",
            $"Enter로 실행  ·  {newNames[0].orig} → {newNames[0].newName} ...",
            null, (dir, files, newNames.Select(p => p.newName).ToArray()), null, "\uE8AC"));

        foreach (var (orig, newN) in newNames.Take(8))
            result.Add(new LauncherItem($"{orig}  →  {newN}", $"미리보기", null, null, null, "\uE8A5"));

        // For 20 files, eight preview rows are followed by "... 외 12개".
        if (files.Length > 8)
            result.Add(new LauncherItem($"... 외 {files.Length - 8}개", "", null, null, null, "\uE946"));

        return Task.FromResult<IEnumerable<LauncherItem>>(result);
    }

    public Task ExecuteAsync(LauncherItem item, System.Threading.CancellationToken ct)
    {
        // Hint and preview items lack this tuple and do nothing.
        if (item.Data is not (string dir, string[] files, string[] newNames)) return Task.CompletedTask;

        int renamed = 0, failed = 0;
        for (int i = 0; i < files.Length && i < newNames.Length; i++)
        {
            try
            {
                var newPath = Path.Combine(dir, newNames[i]);
                // 이미 존재하는 파일명 충돌 방지
                if (File.Exists(newPath))
                {
                    // This also happens when the new name equals the file's current name, or a
                    // name that an earlier file in this loop already took.
                    failed++;
                    continue;
                }
                File.Move(files[i], newPath);
                renamed++;
            }
            catch { failed++; }
        }

        // Existing targets and exceptions are counted together, so the message cannot say which
        // one occurred.
        var msg = failed > 0
            ? $"{renamed}개 이름변경 완료, {failed}개 실패 (이미 존재하거나 접근 불가)"
            : $"{renamed}개 파일 이름변경 완료";
        NotificationService.Notify("TortaRio", msg);
        return Task.CompletedTask;
    }
}
