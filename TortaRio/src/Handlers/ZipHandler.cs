/*
 * Offers zip archive actions in the launcher: GetItemsAsync turns the typed text, or failing that
 * a path on the clipboard, into result items, and ExecuteAsync later runs whichever item is
 * chosen. The two halves are linked only through each item's Data tuple, whose first string
 * selects the action ("list", "extract", "compress", "copy_entry") and whose other strings carry
 * paths. The tuple shapes built in one method must therefore match the patterns in the other.
 * Archives are read and written with System.IO.Compression, clipboard calls go through the WPF
 * dispatcher, and outcomes are reported through NotificationService.
 */
using System.IO;
using System.IO.Compression;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// zip / 압축 명령어 핸들러.
///
/// 사용법:
///   zip                     → 클립보드 경로로 동작 또는 도움말
///   zip list &lt;경로&gt;         → zip 내 파일 목록 조회
///   zip extract &lt;경로&gt;      → 압축 해제 (같은 폴더에 폴더명으로 생성)
///   zip folder &lt;폴더&gt;       → 폴더를 zip으로 압축 (폴더명.zip)
/// </summary>
public class ZipHandler : IActionHandler
{
    public string Prefix => "zip";

    public PluginMetadata Metadata => new(
        Id:   "Zip",
        Name: "Zip",
        Description: "아카이브 관리 — zip 목록 · 압축 해제 · 폴더 압축",
        Version: "1.0",
        Author: "AX");

    // ─── 자동완성 목록 ───────────────────────────────────────────────────

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // Builds the result list for one query; every branch returns an already completed task, so
        // the archive reading and file counting done here run synchronously on the caller's
        // thread.
        var raw = query.Trim();
        var items = new List<LauncherItem>();

        // An empty query offers quick actions for a clipboard path, then always adds three usage
        // hints whose Data is null, so ExecuteAsync does nothing with them.
        if (string.IsNullOrWhiteSpace(raw))
        {
            // 클립보드에 .zip 경로 또는 폴더 경로가 있으면 Quick 동작
            var clip = GetClipboardPath();
            if (!string.IsNullOrEmpty(clip))
            {
                bool isZip = clip.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
                bool isDir = Directory.Exists(clip);

                // isZip checks only the extension, so the file must also exist; a directory named
                // like "x.zip" fails File.Exists and falls to the folder branch.
                if (isZip && File.Exists(clip))
                {
                    var (count, sizeMb) = GetZipInfo(clip);
                    items.Add(new LauncherItem(Path.GetFileName(clip),
                        $"{count}개 파일  ·  {sizeMb:F1} MB (압축 전)",
                        null, null, Symbol: "\uE8B7"));
                    items.Add(new LauncherItem("zip list", "파일 목록 표시 및 클립보드 복사",
                        null, ("list", clip), Symbol: "\uE8A4"));
                    // The empty third element makes ExecuteAsync derive the destination, so
                    // C:\a\b.zip extracts to C:\a\b.
                    items.Add(new LauncherItem("zip extract", "압축 해제 → " + Path.GetDirectoryName(clip),
                        null, ("extract", clip, ""), Symbol: "\uE8B7"));
                }
                else if (isDir)
                {
                    // Trailing separators are trimmed so "C:\docs\" yields "C:\docs.zip" rather
                    // than "C:\docs\.zip", a file inside the folder being zipped.
                    var outPath = clip.TrimEnd('\\', '/') + ".zip";
                    items.Add(new LauncherItem("zip folder", Path.GetFileName(clip) + " → " + Path.GetFileName(outPath),
                        null, ("compress", clip, outPath), Symbol: "\uE8B7"));
                }
            }

            items.Add(new LauncherItem("zip <경로>", "zip 파일 목록 미리보기", null, null, Symbol: "\uE8B7"));
            items.Add(new LauncherItem("zip extract <경로>", "압축 해제", null, null, Symbol: "\uE8B7"));
            items.Add(new LauncherItem("zip folder <폴더>", "폴더를 zip으로 압축", null, null, Symbol: "\uE8B7"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // parts always has at least one element because raw is non-empty here; SplitArgs decides
        // how a path containing spaces stays together.
        var parts   = SplitArgs(raw);
        var sub     = parts[0].ToLowerInvariant();

        // zip extract <파일> [대상폴더]
        if (sub is "extract" or "unzip")
        {
            // SplitArgs keeps the quotes around a quoted path, so they are removed here and in the
            // other branches.
            var filePath = parts.Length >= 2 ? parts[1].Trim('"') : "";
            var destArg  = parts.Length >= 3 ? parts[2].Trim('"') : "";

            // With no file argument the clipboard is tried; if neither yields an existing file,
            // the item below shows the empty or wrong path.
            if (string.IsNullOrEmpty(filePath))
            {
                var clip = GetClipboardPath();
                if (!string.IsNullOrEmpty(clip) && File.Exists(clip)) filePath = clip;
            }

            if (!File.Exists(filePath))
            {
                items.Add(new LauncherItem("파일을 찾을 수 없음", filePath, null, null, Symbol: "\uE783"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }

            // The destination is resolved here and stored in Data, so ExecuteAsync uses this value
            // instead of deriving its own.
            var dest = string.IsNullOrEmpty(destArg)
                ? Path.Combine(Path.GetDirectoryName(filePath)!, Path.GetFileNameWithoutExtension(filePath))
                : destArg;

            // An unreadable archive gives a count of 0 from GetZipInfo rather than an error item.
            var (count, _) = GetZipInfo(filePath);
            items.Add(new LauncherItem($"압축 해제 — {count}개 파일", "→ " + dest,
                null, ("extract", filePath, dest), Symbol: "\uE8B7"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // zip folder <폴더> [출력.zip]
        if (sub is "folder" or "compress")
        {
            var folder  = parts.Length >= 2 ? parts[1].Trim('"') : "";

            // Any argument that is not an existing folder, including none, is replaced by a folder
            // path from the clipboard when one is there.
            if (!Directory.Exists(folder))
            {
                var clip = GetClipboardPath();
                if (!string.IsNullOrEmpty(clip) && Directory.Exists(clip)) folder = clip;
                else { items.Add(new LauncherItem("폴더를 찾을 수 없음", folder, null, null, Symbol: "\uE783")); return Task.FromResult<IEnumerable<LauncherItem>>(items); }
            }

            // An explicit third argument sets the output path; otherwise "C:\docs" becomes
            // "C:\docs.zip" beside it.
            var outPath = parts.Length >= 3 ? parts[2].Trim('"') : folder.TrimEnd('\\', '/') + ".zip";
            // The count is recursive and skips inaccessible entries, so it only previews what
            // ZipFile later packs.
            var count   = Directory.EnumerateFiles(folder, "*",
                new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }).Count();
            items.Add(new LauncherItem($"압축 — {count}개 파일", Path.GetFileName(folder) + " → " + Path.GetFileName(outPath),
                null, ("compress", folder, outPath), Symbol: "\uE8B7"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // zip list <파일>
        var zipPath = sub == "list" && parts.Length >= 2 ? parts[1].Trim('"') : raw.Trim('"');
        if (!File.Exists(zipPath))
        {
            var clip = GetClipboardPath();
            zipPath = !string.IsNullOrEmpty(clip) && File.Exists(clip) ? clip : zipPath;
        }

        if (!File.Exists(zipPath))
        {
            items.Add(new LauncherItem("파일을 찾을 수 없음", zipPath, null, null, Symbol: "\uE783"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 목록 표시
        try
        {
            using var za    = ZipFile.OpenRead(zipPath);
            var entries     = za.Entries.OrderBy(e => e.FullName).ToList();
            // Length is the uncompressed size: entries totalling 5,242,880 bytes show as 5.0 MB.
            var totalSize   = entries.Sum(e => e.Length);
            // This header item carries ("list", zipPath), so choosing it copies the full entry
            // list; the overflow row at the end points the user here.
            items.Add(new LauncherItem(Path.GetFileName(zipPath),
                $"{entries.Count}개 항목  ·  {totalSize / 1024.0 / 1024.0:F1} MB",
                null, ("list", zipPath), Symbol: "\uE8B7"));

            items.Add(new LauncherItem("압축 해제 →",
                Path.Combine(Path.GetDirectoryName(zipPath)!,
                    Path.GetFileNameWithoutExtension(zipPath)),
                null, ("extract", zipPath, ""), Symbol: "\uE8B7"));

            // At most 20 entries are shown; names ending in '/' are directory entries and get a
            // folder glyph, and sizes are whole KB, e.g. 2048 bytes gives "2 KB".
            foreach (var entry in entries.Take(20))
            {
                var icon = entry.FullName.EndsWith('/') ? "\uED25" : "\uE8A5";
                // Choosing an entry copies its path inside the archive, not its contents.
                items.Add(new LauncherItem(entry.FullName,
                    $"{entry.Length / 1024.0:F0} KB",
                    null, ("copy_entry", entry.FullName), Symbol: icon));
            }
            if (entries.Count > 20)
                items.Add(new LauncherItem($"… +{entries.Count - 20}개 더", "전체 목록: 첫 항목 Enter → 클립보드 복사",
                    null, null, Symbol: "\uE712"));
        }
        catch (Exception ex)
        {
            // Any error opening or reading the archive becomes one item holding the exception
            // message; items added before the failure remain.
            items.Add(new LauncherItem("zip 읽기 실패", ex.Message, null, null, Symbol: "\uE783"));
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    // ─── 실행 ────────────────────────────────────────────────────────────

    public async Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Dispatches on the tuple shapes built in GetItemsAsync; Data that matches no case, such
        // as null, is ignored.
        switch (item.Data)
        {
            case ("extract", string zipPath, string destArg):
                // The work runs on a thread-pool thread; ct can only stop it from starting, and
                // exceptions from this branch and the compress branch are not caught here, so they
                // reach the caller.
                await Task.Run(() =>
                {
                    var dest = string.IsNullOrEmpty(destArg)
                        ? Path.Combine(Path.GetDirectoryName(zipPath)!, Path.GetFileNameWithoutExtension(zipPath))
                        : destArg;
                    // overwriteFiles: true replaces same-named files already in dest; other files
                    // there are left in place.
                    ZipFile.ExtractToDirectory(zipPath, dest, overwriteFiles: true);
                    NotificationService.Notify("압축 해제 완료", dest);
                }, ct);
                break;

            case ("compress", string folderPath, string outPath):
                await Task.Run(() =>
                {
                    // CreateFromDirectory throws when the output file exists, so an earlier
                    // archive at that path is deleted first.
                    if (File.Exists(outPath)) File.Delete(outPath);
                    // includeBaseDirectory false stores paths relative to the folder, so
                    // docs\a.txt is stored as "a.txt".
                    ZipFile.CreateFromDirectory(folderPath, outPath,
                        CompressionLevel.Optimal, includeBaseDirectory: false);
                    // Measured on the finished archive, so this is the compressed size, unlike the
                    // uncompressed sum from GetZipInfo.
                    var sizeMb = new FileInfo(outPath).Length / 1024.0 / 1024.0;
                    NotificationService.Notify("압축 완료", $"{Path.GetFileName(outPath)}  ({sizeMb:F1} MB)");
                }, ct);
                break;

            // Only this branch catches its own errors and turns them into a notification.
            case ("list", string zipPath):
                // zip 목록을 클립보드에 복사
                try
                {
                    using var za  = ZipFile.OpenRead(zipPath);
                    // One name per line, in archive order rather than the sorted order shown in
                    // the list.
                    var lines     = string.Join("\n", za.Entries.Select(e => e.FullName));
                    // WPF clipboard calls are made on the UI thread through the dispatcher, as in
                    // the helpers below.
                    System.Windows.Application.Current.Dispatcher.Invoke(
                        () => System.Windows.Clipboard.SetText(lines));
                    NotificationService.Notify("Zip", $"{za.Entries.Count}개 항목을 클립보드에 복사했습니다.");
                }
                catch (Exception ex)
                {
                    NotificationService.Notify("Zip 오류", ex.Message);
                }
                break;

            case ("copy_entry", string entryName):
                TryCopyToClipboard(entryName);
                break;
        }
    }

    // ─── 헬퍼 ────────────────────────────────────────────────────────────

    private static (int count, double sizeMb) GetZipInfo(string zipPath)
    {
        // Returns the entry count and the total uncompressed size in MB; any failure, such as a
        // missing or non-zip file, gives (0, 0).
        try
        {
            using var za = ZipFile.OpenRead(zipPath);
            return (za.Entries.Count, za.Entries.Sum(e => e.Length) / 1024.0 / 1024.0);
        }
        catch { return (0, 0); }
    }

    /// <summary>
    /// Returns clipboard text trimmed and stripped of surrounding quotes, without checking that it
    /// is a path, so callers test File.Exists or Directory.Exists; returns null when there is no
    /// text or any call throws.
    /// </summary>
    private static string? GetClipboardPath()
    {
        try
        {
            string? text = null;
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                if (System.Windows.Clipboard.ContainsText())
                    text = System.Windows.Clipboard.GetText()?.Trim().Trim('"');
            });
            return text;
        }
        catch { return null; }
    }

    /// <summary>
    /// Splits the query into at most three parts: the subcommand, a path and an optional extra
    /// argument.
    /// </summary>
    private static string[] SplitArgs(string raw)
    {
        var head = raw.Split(' ', 2);
        if (head.Length < 2) return head;
        var rest = head[1].Trim();
        // A quoted path runs to the next quote and keeps both quotes: extract "C:\My Files\a.zip"
        // D:\out gives extract, "C:\My Files\a.zip" with quotes, and D:\out; an unclosed quote
        // falls through to the checks below.
        if (rest.StartsWith('"'))
        {
            var end = rest.IndexOf('"', 1);
            if (end > 0)
            {
                var tail = rest[(end + 1)..].Trim();
                return tail.Length > 0
                    ? new[] { head[0], rest[..(end + 1)], tail }
                    : new[] { head[0], rest[..(end + 1)] };
            }
        }
        // An unquoted rest naming an existing file or folder is kept whole, so "list C:\My
        // Files\a.zip" still works.
        if (File.Exists(rest) || Directory.Exists(rest)) return new[] { head[0], rest };
        // Otherwise the query splits on spaces into at most three parts, and the last keeps any
        // remaining spaces.
        return raw.Split(' ', 3);
    }

    /// <summary>
    /// Copies text on the UI thread; a failure shows a notification instead of throwing.
    /// </summary>
    private static void TryCopyToClipboard(string text)
    {
        try
        {
            System.Windows.Application.Current.Dispatcher.Invoke(
                () => System.Windows.Clipboard.SetText(text));
        }
        catch { NotificationService.Notify("Zip", "클립보드에 복사하지 못했습니다."); }
    }
}
