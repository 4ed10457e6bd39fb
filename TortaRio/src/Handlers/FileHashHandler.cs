/*
 * Computes and compares file hashes for the "hash" prefix, copying results to the clipboard.
 * GetItemsAsync parses the query into three forms: empty (offer algorithms for a file path found
 * on the clipboard), "check <hash>" (compare against clipboard text), or "[algo] <path>". Rows
 * carry tuples in Data: ("compute", algo, path) or ("copy", hash), which ExecuteAsync unpacks to
 * hash and copy or just copy. Clipboard access goes through the WPF dispatcher in small helpers
 * that swallow errors and return null. When an algorithm is named, hashing runs inside
 * GetItemsAsync itself so the result row replaces the placeholder.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// 파일 해시 검증 핸들러 (prefix: "hash").
///
/// 사용 형식:
///   hash               → 클립보드에 파일 경로가 있으면 즉시 계산, 없으면 안내
///   hash sha256 경로   → 특정 알고리즘으로 계산
///   hash check HASH    → 클립보드에 복사된 텍스트와 비교
///
/// 지원 알고리즘: md5, sha1, sha256 (기본), sha512
/// 계산 결과는 자동으로 클립보드에 복사됩니다.
/// </summary>
public class FileHashHandler : IActionHandler
{
    public string Prefix => "hash";
    public PluginMetadata Metadata => new("FileHash",
        "파일 해시 검증 — MD5 · SHA1 · SHA256 · SHA512", "1.0", "AX");

    /// <summary>
    /// Order here sets the order of the per-algorithm rows, and membership decides whether the
    /// first query word is taken as an algorithm.
    /// </summary>
    private static readonly string[] Algos = ["md5", "sha1", "sha256", "sha512"];

    public async Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();
        var items = new List<LauncherItem>();

        // hash <- no args: clipboard hint
        if (string.IsNullOrWhiteSpace(q))
        {
            // Only clipboard text naming an existing file counts; otherwise the two usage rows are
            // shown.
            var clipPath = GetClipboardFilePath();
            if (!string.IsNullOrEmpty(clipPath))
            {
                items.Add(new LauncherItem(
                    "SHA256: " + Path.GetFileName(clipPath),
                    clipPath,
                    null,
                    ("compute", "sha256", clipPath),
                    null, "\uE8C4"));

                foreach (var a in Algos)
                {
                    items.Add(new LauncherItem(
                        $"hash {a}",
                        $"{a.ToUpperInvariant()} 계산",
                        null,
                        ("compute", a, clipPath),
                        null, "\uE8C4"));
                }
            }
            else
            {
                items.Add(new LauncherItem("파일 해시 계산",
                    "hash <경로>  또는  hash md5|sha1|sha256|sha512 <경로>",
                    null, null, null, "\uE8C4"));
                items.Add(new LauncherItem("hash check <기대 해시값>",
                    "클립보드의 해시와 비교 검증", null, null, null, "\uE73E"));
            }
            return items;
        }

        // hash check <HASH>
        if (q.StartsWith("check ", StringComparison.OrdinalIgnoreCase))
        {
            // Skips the six characters of "check " so "check ABC" yields "ABC".
            var expected = q[6..].Trim();
            var actual  = GetClipboardText()?.Trim();
            if (!string.IsNullOrEmpty(actual) && !string.IsNullOrEmpty(expected))
            {
                // Hex case is ignored, so an uppercase expected hash still matches the lowercase
                // output of ComputeHashAsync.
                var match = string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase);
                items.Add(new LauncherItem(
                    match ? "✓ 해시 일치" : "✗ 해시 불일치",
                    "기대값: " + Truncate(expected, 40),
                    null, null, null,
                    match ? "\uE73E" : "\uE711"));
                if (!match)
                    items.Add(new LauncherItem("클립보드", Truncate(actual, 60), null, null, null, "\uE8C8"));
            }
            else
            {
                items.Add(new LauncherItem("비교 대상 없음",
                    "먼저 해시 계산 결과를 클립보드에 복사하세요",
                    null, null, null, "\uE783"));
            }
            return items;
        }

        // hash [algo] <path>
        var algo = "sha256";
        string filePath;
        // Splits at the first space only, so "sha1 C:\a b.txt" gives "sha1" and "C:\a b.txt";
        // "C:\a b.txt" alone gives a non-algorithm first part, so the whole query becomes the
        // path.
        var parts = q.Split(' ', 2);
        if (parts.Length == 2 && Algos.Contains(parts[0].ToLowerInvariant()))
        {
            algo = parts[0].ToLowerInvariant();
            filePath = parts[1].Trim().Trim('"');
        }
        else
        {
            filePath = q.Trim('"');
        }

        // A missing path falls back to the clipboard file, so "hash md5" with no path but a copied
        // path still works, though it then lists all algorithms because only one part was given.
        if (!File.Exists(filePath))
        {
            var clipPath = GetClipboardFilePath();
            if (!string.IsNullOrEmpty(clipPath) && File.Exists(clipPath))
            {
                filePath = clipPath;
            }
            else
            {
                items.Add(new LauncherItem("파일을 찾을 수 없음", filePath, null, null, null, "\uE783"));
                return items;
            }
        }

        // 알고리즘 미지정 → 전체 표시
        var fileName = Path.GetFileName(filePath);
        var fi = new FileInfo(filePath);
        // Used only for display, e.g. 3,145,728 bytes shows as "3.0 MB".
        var sizeMb = fi.Length / 1024.0 / 1024.0;

        // Repeats the algorithm test from the parse so that an algorithm given without a path
        // still takes the show-all branch.
        if (!(parts.Length == 2 && Algos.Contains(parts[0].ToLowerInvariant())))
        {
            items.Add(new LauncherItem(fileName, $"{sizeMb:F1} MB", null, null, null, "\uE8F4"));
            foreach (var a in Algos)
            {
                items.Add(new LauncherItem(
                    a.ToUpperInvariant(),
                    "계산 중... (Enter로 실행)",
                    null,
                    ("compute", a, filePath),
                    null, "\uE8C4"));
            }
        }
        else
        {
            items.Add(new LauncherItem($"계산 중: {algo.ToUpperInvariant()}",
                $"{fileName}  ({sizeMb:F1} MB)",
                null,
                ("compute", algo, filePath),
                null, "\uE8C4"));

            // 비동기 계산 첫 실행 (결과는 항목 갱신 대신 즉시 수행)
            try
            {
                // The hash is awaited before returning, so the list appears only after the whole
                // file is read. On success the placeholder is replaced by a row carrying ("copy",
                // hash); on cancellation the placeholder remains, and on another error a failure
                // row is added beside it.
                var hash = await ComputeHashAsync(filePath, algo, ct);
                items.Clear();
                items.Add(new LauncherItem(hash, $"{algo.ToUpperInvariant()}  ·  {fileName}",
                    null, ("copy", hash), null, "\uE8C4"));
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                items.Add(new LauncherItem("해시 계산 실패", ex.Message, null, null, null, "\uE783"));
            }
        }

        return items;
    }

    public async Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is not ITuple tuple) return;
        // Value tuples implement ITuple, so both tuple shapes stored in Data are read by position;
        // any other length leaves action null and nothing happens.
        var action = tuple.Length is 2 or 3 ? tuple[0] as string : null;
        if (action == "copy" && tuple.Length == 2 && tuple[1] is string hash)
        {
            TryCopyToClipboard(hash);
            NotificationService.Notify("FileHash", "해시를 클립보드에 복사했습니다.");
            return;
        }
        if (action == "compute" && tuple.Length == 3 && tuple[1] is string algo && tuple[2] is string filePath)
        {
            try
            {
                // Recomputes from the file rather than reusing a listed value, so Enter on a
                // "compute" row always reads the file again.
                var computed = await ComputeHashAsync(filePath, algo, ct);
                TryCopyToClipboard(computed);
                // The notification shows at most the first 32 hex characters, e.g. half of a
                // 64-character SHA256 value.
                NotificationService.Notify(
                    $"{algo.ToUpperInvariant()} 완료",
                    Path.GetFileName(filePath) + ": " + Truncate(computed, 32) + "…");
            }
            catch (Exception ex)
            {
                NotificationService.Notify("FileHash 오류", ex.Message);
            }
        }
    }

    // ─── Helpers ─────────────────────────────────────────────────────────────

    private static async Task<string> ComputeHashAsync(
        string filePath, string algo, CancellationToken ct)
    {
        using HashAlgorithm hasher = algo.ToLowerInvariant() switch
        {
            "md5"    => MD5.Create(),
            "sha1"   => SHA1.Create(),
            "sha512" => SHA512.Create(),
            _        => SHA256.Create(),
        };

        await using var stream = File.OpenRead(filePath);
        // Hashing runs on the thread pool; the token is passed only to Task.Run, so it can stop
        // the work before it starts but not during ComputeHash.
        var bytes = await Task.Run(() => hasher.ComputeHash(stream), ct);
        // Produces lowercase hex with two characters per byte, so SHA256's 32 bytes become 64
        // characters.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    private static string? GetClipboardFilePath()
    {
        try
        {
            string? text = null;
            // WPF clipboard calls must run on the UI thread, so the read is marshalled through the
            // dispatcher and the result is passed back through the captured variable.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (Clipboard.ContainsText())
                    text = Clipboard.GetText()?.Trim().Trim('"');
            });
            // Surrounding quotes are stripped first so a copied "C:\x.txt" with quotes still
            // resolves.
            return !string.IsNullOrEmpty(text) && File.Exists(text) ? text : null;
        }
        catch { return null; }
    }

    private static string? GetClipboardText()
    {
        try
        {
            string? text = null;
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (Clipboard.ContainsText()) text = Clipboard.GetText();
            });
            return text;
        }
        catch { return null; }
    }

    private static void TryCopyToClipboard(string text)
    {
        try
        {
            // A clipboard failure is silently ignored, so callers report success either way.
            Application.Current.Dispatcher.Invoke(() => Clipboard.SetText(text));
        }
        catch { }
    }

    /// <summary>
    /// Cuts to the first max characters with no marker; shorter strings are returned unchanged.
    /// </summary>
    private static string Truncate(string s, int max) =>
        s.Length > max ? s[..max] : s;
}
