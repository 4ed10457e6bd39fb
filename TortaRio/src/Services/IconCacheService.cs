using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace TortaRio.Services;

/// <summary>
/// SHGetFileInfo 기반 Shell 아이콘 추출 + 디스크 PNG 캐시.
/// 확장자별 아이콘 한 개를 공유하므로 수천 개 파일도 수십 개 아이콘으로 처리.
///
/// 캐시 위치: %LOCALAPPDATA%\TortaRio\IconCache\{ext}.png
/// 폴더 아이콘: %LOCALAPPDATA%\TortaRio\IconCache\folder.png
/// </summary>
internal static class IconCacheService
{
    private static readonly string _cacheDir = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TortaRio", "IconCache");

    // 메모리 캐시: key=확장자("exe","txt") 또는 "folder" → 디스크 경로(null=추출실패)
    // ConcurrentDictionary: 백그라운드 스레드(WarmUp)와 UI 스레드 동시 접근 안전
    private static readonly ConcurrentDictionary<string, string?> _cache = new(StringComparer.OrdinalIgnoreCase);

    // WarmUp 완료 여부 (Interlocked 대신 volatile bool — .NET 내 int/bool read는 atomic)
    private static volatile bool _warmupDone = false;

    // ── SHGetFileInfo 상수 ────────────────────────────────────────────────────

    private const uint SHGFI_ICON = 0x000000100;
    private const uint SHGFI_LARGEICON = 0x000000000;
    private const uint SHGFI_USEFILEATTRIBUTES = 0x000000010;
    private const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;
    private const uint FILE_ATTRIBUTE_DIRECTORY = 0x00000010;

    [DllImport("shell32.dll", CharSet = CharSet.Auto)]
    private static extern nint SHGetFileInfo(string pszPath, uint dwFileAttributes,
        ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(nint hIcon);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct SHFILEINFO
    {
        public nint hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    // ── 공개 API ──────────────────────────────────────────────────────────────

    /// <summary>
    /// 파일(또는 폴더) 아이콘 PNG 경로 반환.
    /// 캐시 없으면 백그라운드 추출 후 null 반환(호출자는 이모지 폴백 사용).
    /// </summary>
    public static string? GetIconPath(string filePath, bool isDirectory = false)
    {
        var key = isDirectory ? "folder" : GetExtKey(filePath);

        if (_cache.TryGetValue(key, out var cached))
            return cached; // null = 추출 실패 또는 아직 미캐시

        // 비동기 추출 시작 — 현재 호출은 null 반환
        _ = ExtractAsync(filePath, key, isDirectory);
        return null;
    }

    /// <summary>앱 시작 시 한 번 호출 — 디스크 캐시 → 메모리 캐시 프리로드 후 자주 쓰는 아이콘 선추출.</summary>
    public static void WarmUp()
    {
        if (_warmupDone) return;
        _warmupDone = true;

        // 1단계: 디스크 캐시 → 메모리 캐시 로드 (즉시)
        Task.Run(() =>
        {
            try
            {
                Directory.CreateDirectory(_cacheDir);
                foreach (var png in Directory.GetFiles(_cacheDir, "*.png"))
                {
                    var key = Path.GetFileNameWithoutExtension(png);
                    _cache.TryAdd(key, png);
                }
            }
            catch { }
        });

        // 2단계: 자주 쓰는 확장자 + 폴더 아이콘 선추출
        _ = Task.Run(async () =>
        {
            await Task.Delay(2000);
            var commonTypes = new[]
            {
                ("dummy.exe", "exe"),   // 파일: dummy 이름이지만 type만 사용
                ("dummy.lnk", "lnk"),
                ("dummy.pdf", "pdf"),
                ("dummy.docx", "docx"),
                ("dummy.xlsx", "xlsx"),
                ("dummy.pptx", "pptx"),
                ("dummy.txt", "txt"),
                ("dummy.png", "png"),
                ("dummy.zip", "zip"),
                ("dummy.mp4", "mp4"),
                ("C:\\",  "folder"),    // 폴더: 실제 경로 사용
            };
            foreach (var (dummyPath, key, isDir) in
                commonTypes.Select(t => (t.Item1, t.Item2, t.Item2 == "folder")))
            {
                if (!_cache.ContainsKey(key))
                {
                    await ExtractAsync(dummyPath, key, isDir);
                    await Task.Delay(80);
                }
            }
        });
    }

    // ── 내부 구현 ─────────────────────────────────────────────────────────────

    private static string GetExtKey(string filePath)
    {
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        return string.IsNullOrEmpty(ext) ? "noext" : ext.TrimStart('.');
    }

    private static async Task ExtractAsync(string filePath, string key, bool isDirectory)
    {
        // 이미 캐시됨?
        if (_cache.ContainsKey(key)) return;

        try
        {
            Directory.CreateDirectory(_cacheDir);
            var cachePath = Path.Combine(_cacheDir, key + ".png");

            // 디스크 캐시 있으면 로드만
            if (File.Exists(cachePath))
            {
                _cache.TryAdd(key, cachePath);
                return;
            }

            // SHGetFileInfo는 STA 스레드 필요 → Dispatcher에서 실행
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null) return;

            var success = await dispatcher.InvokeAsync(() => TryExtractAndSave(filePath, cachePath, isDirectory));
            _cache.TryAdd(key, success ? cachePath : null);
        }
        catch (Exception ex)
        {
            LogService.Warn($"[IconCache] '{key}' 추출 실패: {ex.Message}");
            _cache.TryAdd(key, null);
        }
    }

    private static bool TryExtractAndSave(string filePath, string cachePath, bool isDirectory)
    {
        var shfi = new SHFILEINFO();
        var flags = SHGFI_ICON | SHGFI_LARGEICON | SHGFI_USEFILEATTRIBUTES;
        var attr = isDirectory ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL;

        SHGetFileInfo(filePath, attr, ref shfi, (uint)Marshal.SizeOf<SHFILEINFO>(), flags);

        if (shfi.hIcon == nint.Zero) return false;

        try
        {
            var bmpSource = Imaging.CreateBitmapSourceFromHIcon(shfi.hIcon, System.Windows.Int32Rect.Empty,
                System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            bmpSource.Freeze();

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmpSource));

            using var fs = File.OpenWrite(cachePath);
            encoder.Save(fs);
            return true;
        }
        catch { return false; }
        finally { DestroyIcon(shfi.hIcon); }
    }
}
