/*
 * Runs file searches through Everything64.dll and turns up to 30 hits into launcher items whose
 * Data is the full path. GetItemsAsync first checks IsAvailable, which probes the library once per
 * instance and caches the outcome. It then sets the search text, result cap and requested fields,
 * runs a blocking query and reads each result by index into one reused unmanaged buffer that is
 * freed afterwards. ExecuteAsync opens the chosen path through the shell, and the two helpers
 * format sizes and pick a glyph by extension.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// es [키워드] — Everything.exe IPC SDK 기반 초고속 파일 검색 핸들러.
/// Everything.exe가 실행 중이어야 동작합니다. (https://www.voidtools.com/)
/// </summary>
public class EverythingHandler : IActionHandler
{
    public string? Prefix => "es";

    public PluginMetadata Metadata => new(
        Name: "EverythingSearch",
        Description: "Everything 초고속 파일 검색 — es [키워드]",
        Version: "1.0",
        Author: "AX");

    // ── P/Invoke ──────────────────────────────────────────────────────────

    [DllImport("Everything64.dll", CharSet = CharSet.Unicode)]
    private static extern uint Everything_SetSearchW(string lpSearchString);

    [DllImport("Everything64.dll")]
    private static extern void Everything_SetMax(uint dwMax);

    [DllImport("Everything64.dll")]
    private static extern void Everything_SetRequestFlags(uint dwRequestFlags);

    [DllImport("Everything64.dll")]
    private static extern bool Everything_QueryW(bool bWait);

    [DllImport("Everything64.dll")]
    private static extern uint Everything_GetNumResults();

    [DllImport("Everything64.dll")]
    private static extern uint Everything_GetLastError();

    [DllImport("Everything64.dll", CharSet = CharSet.Unicode)]
    private static extern nint Everything_GetResultFullPathNameW(uint nIndex, nint lpString, uint nMaxCount);

    [DllImport("Everything64.dll", CharSet = CharSet.Unicode)]
    private static extern void Everything_GetResultSize(uint nIndex, out long lpFileSize);

    [DllImport("Everything64.dll")]
    private static extern uint Everything_GetMajorVersion();

    // ── 상수 ──────────────────────────────────────────────────────────────
    private const int EVERYTHING_OK           = 0;
    private const int EVERYTHING_REQUEST_FILE_NAME = 0x00000001;
    private const int EVERYTHING_REQUEST_PATH      = 0x00000002;
    private const int EVERYTHING_REQUEST_SIZE      = 0x00000010;

    // 사용 가능 여부 캐시
    private bool? _isAvailable;

    /// <summary>
    /// The first read calls Everything_GetMajorVersion only to force the library to load; a missing
    /// DLL or export throws, and that is cached as false. The cached result lasts for the life of
    /// the instance, so a library installed later is seen only by a new handler instance.
    /// </summary>
    private bool IsAvailable
    {
        get
        {
            if (_isAvailable.HasValue) return _isAvailable.Value;
            try
            {
                Everything_GetMajorVersion();
                _isAvailable = true;
            }
            catch
            {
                _isAvailable = false;
            }
            return _isAvailable.Value;
        }
    }

    // ── GetItemsAsync ──────────────────────────────────────────────────────

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        if (!IsAvailable)
        {
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem(
                    Title: "Everything이 설치되어 있지 않습니다",
                    SubText: "voidtools.com에서 Everything을 설치하면 초고속 파일 검색을 사용할 수 있습니다",
                    Symbol: "\uE7BA")
            });
        }

        var raw = query.Trim();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem(
                    Title: "Everything 파일 검색",
                    SubText: "검색어를 입력하세요 — 파일명, 확장자(*.xlsx), 경로 일부 등",
                    Symbol: "\uE721")
            });
        }

        try
        {
            // These three setters prepare the query that Everything_QueryW then runs, so they must
            // come first. The cap of 30 matches the loop bound below.
            Everything_SetSearchW(raw);
            Everything_SetMax(30);
            Everything_SetRequestFlags(EVERYTHING_REQUEST_FILE_NAME | EVERYTHING_REQUEST_PATH | EVERYTHING_REQUEST_SIZE);

            // Passing bWait as true blocks this call until results are ready. On failure, the
            // numeric code from Everything_GetLastError is shown as is.
            var result = Everything_QueryW(bWait: true);
            if (!result)
            {
                var err = Everything_GetLastError();
                return Task.FromResult<IEnumerable<LauncherItem>>(new[]
                {
                    new LauncherItem($"Everything 검색 실패",
                        $"오류 코드: {err} — Everything 서비스가 실행 중인지 확인하세요",
                        Symbol: "\uE7BA")
                });
            }

            var count = Everything_GetNumResults();
            if (count == 0)
            {
                return Task.FromResult<IEnumerable<LauncherItem>>(new[]
                {
                    new LauncherItem($"검색 결과 없음: {raw}", "다른 키워드나 와일드카드(*.xlsx)를 시도해 보세요", Symbol: "\uE946")
                });
            }

            var items = new List<LauncherItem>();
            const uint maxPath = 520;
            // 520 UTF-16 characters need 1040 bytes. The same buffer receives every result path
            // and is freed in the finally block even if a read throws.
            var buffer = Marshal.AllocHGlobal((int)(maxPath * 2));

            try
            {
                // The i < 30 bound repeats the SetMax cap, so at most 30 items are built even if
                // the reported count is larger.
                for (uint i = 0; i < count && i < 30; i++)
                {
                    Everything_GetResultFullPathNameW(i, buffer, maxPath);
                    // PtrToStringUni reads up to the first null character in the buffer.
                    var fullPath = Marshal.PtrToStringUni(buffer) ?? "";
                    Everything_GetResultSize(i, out long size);

                    var fileName = Path.GetFileName(fullPath);
                    var dir = Path.GetDirectoryName(fullPath) ?? "";
                    // A zero or negative size leaves the directory alone as subtext; otherwise the
                    // subtext reads like "1.5 KB  ·  C:\docs".
                    var sizeStr = size > 0 ? FormatSize(size) : "";
                    var sub = string.IsNullOrEmpty(sizeStr) ? dir : $"{sizeStr}  ·  {dir}";

                    // Directory.Exists checks the file system for each result to choose between
                    // the folder glyph and the extension-based one.
                    var symbol = Directory.Exists(fullPath)
                        ? "\uE8B7"   // 폴더
                        : GetFileSymbol(fullPath);

                    items.Add(new LauncherItem(
                        Title: fileName,
                        SubText: sub,
                        Symbol: symbol,
                        Data: fullPath));
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }

            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }
        catch (Exception ex)
        {
            // Exceptions from the native calls or the path handling are logged and shown as one
            // error item instead of reaching the caller.
            LogService.Warn($"Everything 검색 오류: {ex.Message}");
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem("Everything 검색 오류", ex.Message, Symbol: "\uE7BA")
            });
        }
    }

    // ── ExecuteAsync ──────────────────────────────────────────────────────

    public async Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Items without a non-empty string path, such as the message items built above, do
        // nothing.
        if (item.Data is not string path || string.IsNullOrEmpty(path)) return;

        try
        {
            // Both branches start the path with shell execution, which opens it with its
            // associated program, and a path that no longer exists is skipped without notice.
            if (Directory.Exists(path))
                Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
            else if (File.Exists(path))
                Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            LogService.Warn($"Everything 결과 열기 실패: {ex.Message}");
        }

        // Awaiting a completed task only satisfies the async signature.
        await Task.CompletedTask;
    }

    // ── 헬퍼 ──────────────────────────────────────────────────────────────

    private static string FormatSize(long bytes)
    {
        // Each unit step divides by 1024: 1536 bytes gives "1.5 KB" and 3221225472 bytes gives
        // "3.00 GB". The decimal separator follows the current culture.
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        if (bytes < 1024 * 1024 * 1024) return $"{bytes / (1024.0 * 1024):F1} MB";
        return $"{bytes / (1024.0 * 1024 * 1024):F2} GB";
    }

    private static string GetFileSymbol(string path)
    {
        // Lowercasing lets ".XLSX" match, and a name without an extension yields an empty string
        // that falls to the default glyph, the same one the .docx case uses.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext switch
        {
            ".xlsx" or ".xls" or ".csv"        => "\uE9F9",
            ".docx" or ".doc"                  => "\uE8A5",
            ".pptx" or ".ppt"                  => "\uEE71",
            ".pdf"                             => "\uEA90",
            ".jpg" or ".png" or ".gif" or ".bmp" or ".svg" or ".jpeg" => "\uEB9F",
            ".mp4" or ".avi" or ".mkv" or ".mov" => "\uE714",
            ".mp3" or ".wav" or ".flac"        => "\uEC4F",
            ".zip" or ".rar" or ".7z" or ".tar" or ".gz" => "\uE8C6",
            ".exe" or ".msi"                   => "\uECAA",
            ".cs" or ".ts" or ".js" or ".py" or ".cpp" or ".c" or ".java" or ".go" => "\uE943",
            ".json" or ".xml" or ".yaml" or ".yml" => "\uE713",
            ".txt" or ".log" or ".md"          => "\uE8D2",
            ".html" or ".htm" or ".css"        => "\uE774",
            _                                  => "\uE8A5",
        };
    }
}
