/*
 * Sends the typed keyword to the Everything search engine through its native DLL and turns up to
 * 30 matches into items showing name, size and folder, with the full path in Data. GetItemsAsync
 * first checks IsAvailable, which probes the DLL once and caches the answer, then sets up the
 * search, runs it and reads each result's path and size through one unmanaged buffer. ExecuteAsync
 * opens the chosen path with the shell. Failures in either step become a warning log or an error
 * item rather than an exception.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using TortaRio.Services;
using TortaRio.SDK;
namespace TortaRio.Handlers;

/// <summary>
/// Everything 검색 엔진 핸들러 — "es" 프리픽스.
///
/// 사용법:
///   es 보고서          — 파일명에 "보고서"가 포함된 파일 검색
///   es *.xlsx          — Excel 파일 전체 검색
///   es 2026 예산       — 복합 키워드
///   es path:C:\Work    — 특정 경로 하위 검색
///
/// Everything는 별도 설치 필요: https://www.voidtools.com
/// </summary>
public class EverythingHandler : IActionHandler
{
    // Everything SDK DLL P/Invoke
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

    /// <summary>
    /// The path is written into lpString as null-terminated UTF-16, and nMaxCount is a count of
    /// characters, not bytes.
    /// </summary>
    [DllImport("Everything64.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr Everything_GetResultFullPathNameW(
        uint nIndex, IntPtr lpString, uint nMaxCount);

    [DllImport("Everything64.dll", CharSet = CharSet.Unicode)]
    private static extern void Everything_GetResultSize(
        uint nIndex, out long lpFileSize);

    [DllImport("Everything64.dll")]
    private static extern uint Everything_GetMajorVersion();

    // Everything 상수
    private const int EVERYTHING_OK = 0;
    /// <summary>
    /// The flags are single bits OR-ed together: 0x1 | 0x2 | 0x10 = 0x13 asks for name, path and
    /// size.
    /// </summary>
    private const int EVERYTHING_REQUEST_FILE_NAME = 0x00000001;
    private const int EVERYTHING_REQUEST_PATH      = 0x00000002;
    private const int EVERYTHING_REQUEST_SIZE      = 0x00000010;

    public string Prefix => "es";

    public PluginMetadata Metadata => new(
        Id:   "EverythingSearch",
        Name: "EverythingSearch",
        Description: "Everything 초고속 파일 검색 — es [키워드]",
        Version: "1.0",
        Author: "AX");

    /// <summary>Everything 서비스 설치/실행 여부 캐시.</summary>
    private bool? _isAvailable;

    /// <summary>
    /// The answer is null until first read and then reused for the life of this instance; the
    /// version call's return value is ignored, so availability means only that the DLL could be
    /// loaded and called without an exception such as DllNotFoundException.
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
            catch (Exception)
            {
                _isAvailable = false;
            }
            return _isAvailable.Value;
        }
    }

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        if (!IsAvailable)
        {
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem(
                    Title: "Everything이 설치되어 있지 않습니다",
                    Subtitle: "voidtools.com에서 Everything을 설치하면 초고속 파일 검색을 사용할 수 있습니다",
                    Symbol: "\uE7BA")
            });
        }

        var keyword = query.Trim();

        if (string.IsNullOrWhiteSpace(keyword))
        {
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem(
                    "Everything 파일 검색",
                    "검색어를 입력하세요 — 파일명, 확장자(*.xlsx), 경로 일부 등",
                    Symbol: "\uE721")
            });
        }

        try
        {
            // These calls take no handle, so the DLL holds the search text, limit and flags
            // itself, and they must all be set before Everything_QueryW runs the search.
            Everything_SetSearchW(keyword);
            Everything_SetMax(30); // 최대 30개 결과

            // 결과에 파일명 + 전체 경로 + 크기 포함 요청
            Everything_SetRequestFlags(
                EVERYTHING_REQUEST_FILE_NAME |
                EVERYTHING_REQUEST_PATH |
                EVERYTHING_REQUEST_SIZE);

            // Passing true makes the call wait for the search to finish, so the count and results
            // can be read immediately, at the cost of blocking the calling thread meanwhile.
            var success = Everything_QueryW(true);

            if (!success)
            {
                var err = Everything_GetLastError();
                return Task.FromResult<IEnumerable<LauncherItem>>(new[]
                {
                    new LauncherItem(
                        "Everything 검색 실패",
                        $"오류 코드: {err} — Everything 서비스가 실행 중인지 확인하세요",
                        Symbol: "\uE7BA")
                });
            }

            var count = Everything_GetNumResults();

            if (count == 0)
            {
                return Task.FromResult<IEnumerable<LauncherItem>>(new[]
                {
                    new LauncherItem(
                        $"검색 결과 없음: {keyword}",
                        "다른 키워드나 와일드카드(*.xlsx)를 시도해 보세요",
                        Symbol: "\uE946")
                });
            }

            var items = new List<LauncherItem>();

            // The buffer holds 520 UTF-16 characters, which is 1,040 bytes at two bytes per
            // character, while the length passed to the DLL stays in characters; the one buffer is
            // reused for every result.
            const int pathBufferChars = 520;
            var buffer = Marshal.AllocHGlobal(pathBufferChars * 2);

            try
            {
                // Math.Min caps the loop at 30 even if the engine reports more results than the
                // limit set above.
                for (uint i = 0; i < Math.Min(count, 30); i++)
                {
                    // 전체 경로 가져오기
                    Everything_GetResultFullPathNameW(i, buffer, pathBufferChars);
                    // PtrToStringUni stops at the null terminator the DLL writes, so reusing the
                    // buffer yields only the current result's path.
                    var fullPath = Marshal.PtrToStringUni(buffer) ?? "";

                    // 파일 크기
                    Everything_GetResultSize(i, out var fileSize);

                    var fileName = Path.GetFileName(fullPath);
                    var dir      = Path.GetDirectoryName(fullPath) ?? "";
                    // A zero size leaves sizeStr empty, so the subtitle shows only the containing
                    // folder; otherwise it reads like "1.5 KB  ·  C:\Work".
                    var sizeStr  = fileSize > 0 ? FormatSize(fileSize) : "";

                    var subText = string.IsNullOrEmpty(sizeStr)
                        ? dir
                        : $"{sizeStr}  ·  {dir}";

                    // Directory.Exists checks the disk for each result, so folders get their own
                    // glyph and files are matched by extension.
                    var symbol = Directory.Exists(fullPath) ? "\uE8B7" : GetFileSymbol(fullPath);

                    items.Add(new LauncherItem(
                        Title: fileName,
                        Subtitle: subText,
                        Data: fullPath,
                        Symbol: symbol));
                }
            }
            finally
            {
                // Freeing in finally releases the unmanaged buffer even when a DLL call or path
                // parsing throws partway through the loop.
                Marshal.FreeHGlobal(buffer);
            }

            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }
        catch (Exception ex)
        {
            // The exception is both logged and returned as an item, so the launcher shows the
            // message instead of the query failing.
            LogService.Warn($"Everything 검색 오류: {ex.Message}");
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem(
                    "Everything 검색 오류",
                    ex.Message,
                    Symbol: "\uE7BA")
            });
        }
    }

    /// <summary>선택한 파일/폴더를 열거나 탐색기로 표시합니다.</summary>
    public async Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Items with no path, such as the help and error entries, are ignored.
        if (item.Data is not string path || string.IsNullOrEmpty(path)) return;

        try
        {
            // Both branches use shell execution, so a folder opens in the system file browser and
            // a file in its associated application; a path that no longer exists matches neither
            // branch and nothing happens.
            if (Directory.Exists(path))
            {
                // 폴더: 탐색기로 열기
                Process.Start(new ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true,
                });
            }
            else if (File.Exists(path))
            {
                // 파일: 기본 앱으로 열기
                Process.Start(new ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true,
                });
            }
        }
        catch (Exception ex)
        {
            LogService.Warn($"Everything 결과 열기 실패: {ex.Message}");
        }

        // Awaiting a completed task only gives this async method an await; all the work above runs
        // synchronously.
        await Task.CompletedTask;
    }

    // ── 유틸 ─────────────────────────────────────────────────────────

    private static string FormatSize(long bytes)
    {
        // Each step divides by 1024: 1536 gives "1.5 KB", 5,242,880 gives "5.0 MB", and gigabytes
        // keep two decimals.
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        if (bytes < 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024):F1} MB";
        return $"{bytes / (1024.0 * 1024 * 1024):F2} GB";
    }

    private static string GetFileSymbol(string path)
    {
        // Path.GetExtension returns an empty string for a name without a dot, which, like any
        // unlisted extension, falls to the default glyph; lowercasing lets ".XLSX" match ".xlsx".
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext switch
        {
            ".xlsx" or ".xls" or ".csv" => "\uE9F9",  // Excel
            ".docx" or ".doc"           => "\uE8A5",   // Word
            ".pptx" or ".ppt"           => "\uEE71",   // PowerPoint
            ".pdf"                       => "\uEA90",  // PDF
            ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".svg" => "\uEB9F", // 이미지
            ".mp4" or ".avi" or ".mkv" or ".mov"    => "\uE714",     // 동영상
            ".mp3" or ".wav" or ".flac"             => "\uEC4F",     // 음악
            ".zip" or ".rar" or ".7z" or ".tar" or ".gz" => "\uE8C6", // 압축
            ".exe" or ".msi"            => "\uECAA",  // 실행파일
            ".cs" or ".py" or ".js" or ".ts" or ".java" or ".cpp" or ".c" or ".go" => "\uE943", // 코드
            ".json" or ".xml" or ".yaml" or ".yml"  => "\uE713",     // 설정
            ".txt" or ".md" or ".log"   => "\uE8D2",  // 텍스트
            ".html" or ".htm" or ".css" => "\uE774",  // 웹
            _ => "\uE8A5"
        };
    }
}
