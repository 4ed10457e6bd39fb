/*
 * Listens for clipboard updates through a message-only Win32 window and turns each new text or
 * image into a ClipboardEntry. Entries are kept newest-first in a list guarded by _lock. Text is
 * dropped if it matches a configured exclude regex, is deduplicated, and is tagged by
 * DetectCategory. Images are saved as full-size PNGs in a cache folder and kept in memory as
 * thumbnails. Every change raises HistoryChanged and rewrites the whole list to one file,
 * DPAPI-encrypted for the current user, and Dispose writes it once more synchronously. Initialize
 * must run first: it loads the saved list, migrating the plain JSON file when that is the only one
 * present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using TortaRio.Models;

namespace TortaRio.Services;

/// <summary>
/// 시스템 클립보드 변경을 실시간 감시하여 히스토리에 저장합니다.
/// Win32 AddClipboardFormatListener API를 사용합니다 (Clipboard.NotifyClipboardChanged는
/// FrameworkElement가 필요하여 service 계층에서 사용 불가).
/// </summary>
public class ClipboardHistoryService : IDisposable
{
    // 히스토리 파일: AppData (DPAPI 암호화)
    private static readonly string HistoryPath = Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
        "TortaRio", "clipboard_history.dat");

    // 마이그레이션용 평문 파일 경로
    private static readonly string LegacyPath = Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
        "TortaRio", "clipboard_history.json");

    // 원본 이미지 캐시 디렉토리
    private static readonly string ImageCachePath = Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
        "TortaRio", "clipboard_images");

    // 이미지 캐시 최대 크기 (바이트): 500MB
    private const long MaxCacheSizeBytes = 500L * 1024 * 1024;
    // 이미지 캐시 최대 보관 기간 (일)
    private const int MaxCacheAgeDays = 30;

    /// <summary>
    /// Shared by the load and both saves; case-insensitive matching lets property names in the file
    /// match the DTO whatever their casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = false,
        PropertyNameCaseInsensitive = true,
    };

    private readonly SettingsService _settings;
    /// <summary>
    /// Guards _history; every read or write of the list takes it, including the copy made by
    /// History and BuildSnapshot.
    /// </summary>
    private readonly object _lock = new();
    // Lets only one background file write run at a time, in call order.
    private readonly System.Threading.SemaphoreSlim _saveGate = new(1, 1);
    /// <summary>
    /// The newest entry sits at index 0: capture and PromoteEntry insert there, and trimming
    /// removes unpinned entries from the end.
    /// </summary>
    private readonly List<ClipboardEntry> _history = [];

    // Win32 클립보드 리스너 핸들
    private HwndSource? _msgSource;
    /// <summary>
    /// The message Windows sends to a window registered with AddClipboardFormatListener each time
    /// the clipboard content changes.
    /// </summary>
    private const int WM_CLIPBOARDUPDATE = 0x031D;

    // 자기 참조 방지 플래그
    private volatile bool _ignoreNext;
    /// <summary>
    /// Set by Dispose; Initialize refuses to run while it is true, and only Reinitialize clears it.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Registers a window handle to receive WM_CLIPBOARDUPDATE for every clipboard change.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AddClipboardFormatListener(IntPtr hwnd);

    /// <summary>
    /// Undoes the registration; Dispose calls it before destroying the window.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

    /// <summary>히스토리가 변경되었을 때 발생합니다.</summary>
    public event EventHandler? HistoryChanged;

    /// <summary>현재 히스토리 목록 (최신 순).</summary>
    public IReadOnlyList<ClipboardEntry> History
    {
        // Returns a copy taken under the lock, so callers can enumerate it while the list keeps
        // changing.
        get { lock (_lock) return [.. _history]; }
    }

    public ClipboardHistoryService(SettingsService settings)
    {
        _settings = settings;
    }

    /// <summary>서비스를 시작합니다. UI 스레드에서 호출하세요.</summary>
    public void Initialize()
    {
        if (_disposed) return; // Dispose 후 재초기화 방지
        // A non-null source means the listener is already running, so repeated calls do nothing.
        if (_msgSource != null) return;
        // When history is disabled nothing is loaded and no listener is registered, so captures
        // only begin after a later Initialize call with the setting on.
        if (!_settings.Settings.ClipboardHistory.Enabled) return;

        // Loading runs on the calling thread before the window exists, so the restored list is in
        // place before any capture can reach it.
        LoadHistory();

        // Win32 메시지 전용 윈도우 생성 (UI 스레드에서 HwndSource 생성)
        Application.Current.Dispatcher.Invoke(() =>
        {
            var parameters = new HwndSourceParameters("axClipboardMonitor")
            {
                Width = 0,
                Height = 0,
                ParentWindow = new IntPtr(-3), // HWND_MESSAGE: message-only window
                WindowStyle = 0,
                ExtendedWindowStyle = 0,
            };

            // The hook is added before registration so the first WM_CLIPBOARDUPDATE already
            // reaches WndProc.
            _msgSource = new HwndSource(parameters);
            _msgSource.AddHook(WndProc);
            AddClipboardFormatListener(_msgSource.Handle);

            LogService.Info("클립보드 히스토리 서비스 시작");
        });
    }

    /// <summary>메인에서 클립보드에 이미 다른 서비스가 복사했을 때 호출하여 다음 알림을 스킵합니다.</summary>
    public void SuppressNextCapture() => _ignoreNext = true;

    /// <summary>항목을 최신 순으로 승격합니다 (기존 항목 제거 후 맨 앞에 삽입).</summary>
    public void PromoteEntry(ClipboardEntry entry)
    {
        lock (_lock)
        {
            // Remove uses record value equality, so it drops the first entry whose text, time,
            // image, path, pin state and category all match the given one.
            _history.Remove(entry);
            // 새 인스턴스를 만들어 맨 앞에 삽입 (리스트 갱신 유도)
            var promoted = new ClipboardEntry(entry.Text, DateTime.Now)
            {
                Image = entry.Image,
                OriginalImagePath = entry.OriginalImagePath,
                IsPinned = entry.IsPinned,
                Category = entry.Category,
            };
            // Pin state and category carry over; only CopiedAt becomes the current time.
            _history.Insert(0, promoted);
        }
        // The event fires outside the lock so handlers that read History do not wait on it; the
        // save then runs in the background and logs its own failures.
        HistoryChanged?.Invoke(this, EventArgs.Empty);
        SaveHistoryAsync();
    }

    /// <summary>히스토리를 모두 삭제합니다.</summary>
    public void ClearHistory()
    {
        lock (_lock)
        {
            // Pinned entries are removed as well.
            _history.Clear();
        }
        HistoryChanged?.Invoke(this, EventArgs.Empty);
        SaveHistoryAsync();
    }

    /// <summary>항목을 고정/해제합니다.</summary>
    public void TogglePin(ClipboardEntry entry)
    {
        lock (_lock)
        {
            // 고정 해제가 아닌 경우에만 최대 수 제한 적용
            if (!entry.IsPinned)
            {
                // Example: with a limit of 5 and 5 entries already pinned, pinning a sixth returns
                // without any change, event or save.
                var maxPinned = _settings.Settings.Launcher.MaxPinnedClipboardItems;
                var pinnedCount = _history.Count(e => e.IsPinned);
                if (pinnedCount >= maxPinned) return;
            }
            // Unpinning skips the limit check, so it always succeeds.
            entry.IsPinned = !entry.IsPinned;
        }
        HistoryChanged?.Invoke(this, EventArgs.Empty);
        SaveHistoryAsync();
    }

    /// <summary>텍스트 내용으로 카테고리를 자동 감지합니다.</summary>
    private static string DetectCategory(string text)
    {
        var trimmed = text.Trim();

        // URL 감지 — http(s) 절대 URI
        if (Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) &&
            (uri.Scheme == "http" || uri.Scheme == "https"))
            return "URL";

        // 경로 감지 — 드라이브문자\ 또는 \\ 로 시작
        if (trimmed.StartsWith("\\\\") ||
            (trimmed.Length >= 3 && trimmed[1] == ':' && (trimmed[2] == '\\' || trimmed[2] == '/')))
            return "경로";

        // 코드 감지 — 중괄호 패턴 또는 특정 키워드
        if ((trimmed.Contains('{') && trimmed.Contains('}')) ||
            trimmed.Contains("function ") || trimmed.Contains("class ") ||
            trimmed.Contains("public ") || trimmed.Contains("private ") ||
            trimmed.Contains("def ") || trimmed.Contains("import ") ||
            trimmed.Contains("using "))
            return "코드";

        // Anything else lands here: "C:" alone is too short for the path rule, and the keywords
        // need their trailing space, so "classes" is general.
        return "일반";
    }

    /// <summary>둠칫 종료 등 리소스 정리 후 초기 상태로 재실행이 필요할 때 호출.</summary>
    public void Reinitialize()
    {
        // Clears the disposed flag and releases the running window, if any, so that Initialize's
        // guards let it run again.
        _disposed   = false;
        if (_msgSource != null)
        {
            RemoveClipboardFormatListener(_msgSource.Handle);
            _msgSource.Dispose();
        }
        _msgSource  = null;
        Initialize();
        LogService.Info("클립보드 히스토리 서비스 재초기화 완료");
    }

    public void Dispose()
    {
        // Repeated calls return here, so the final save runs only once.
        if (_disposed) return;
        _disposed = true;

        if (_msgSource != null)
        {
            // The registration is removed while the handle is still valid, before the window is
            // destroyed.
            RemoveClipboardFormatListener(_msgSource.Handle);
            _msgSource.Dispose();
            _msgSource = null;
        }

        // 동기 저장 (종료 시 보장)
        SaveHistorySync();
    }

    // ── 히스토리 로드 / 저장 ─────────────────────────────────────────────────

    private void LoadHistory()
    {
        // Any failure, such as a file encrypted by another Windows user or invalid JSON, is only
        // logged and leaves the history as loaded so far.
        try
        {
            // 마이그레이션: 평문 JSON → DPAPI 암호화
            if (!File.Exists(HistoryPath) && File.Exists(LegacyPath))
            {
                // Migration runs only when the encrypted file is absent, so an existing encrypted
                // file always takes precedence over the plain one.
                MigrateLegacyFile();
            }

            if (!File.Exists(HistoryPath)) return;

            var raw = File.ReadAllBytes(HistoryPath);
            // With CurrentUser scope, only the Windows user who wrote the file can unprotect it;
            // for anyone else it throws into the catch below.
            var decrypted = ProtectedData.Unprotect(raw, null, DataProtectionScope.CurrentUser);
            var json = Encoding.UTF8.GetString(decrypted);

            var list = JsonSerializer.Deserialize<List<SavedClipEntry>>(json, JsonOpts);
            if (list == null) return;

            // The saved list is newest first, so the first max entries are the newest: with a limit
            // of 50 and 60 saved, the oldest 10 are dropped unless pinned.
            var max = _settings.Settings.ClipboardHistory.MaxItems;
            lock (_lock)
            {
                _history.Clear();
                foreach (var item in list.Where((e, i) => i < max || e.IsPinned))
                {
                    // Image records come back with the decoded thumbnail as their image; the
                    // full-size file is only referenced by its path.
                    if (!string.IsNullOrEmpty(item.ImageBase64))
                    {
                        var img = Base64ToImage(item.ImageBase64);
                        if (img != null)
                        {
                            _history.Add(new ClipboardEntry("\x00image\x00", item.CopiedAt)
                            {
                                Image = img,
                                OriginalImagePath = item.OriginalImagePath,
                                IsPinned = item.IsPinned,
                                Category = item.Category,
                            });
                            continue;
                        }
                    }
                    // 이미지 복원 실패 시 메타데이터만으로 생성 (Text가 디코딩되지 않는 사일런트 버그 방지)
                    _history.Add(new ClipboardEntry(item.Text, item.CopiedAt)
                    {
                        IsPinned = item.IsPinned,
                        Category = item.Category,
                    });
                }
            }

            // 만료된 이미지 캐시 정리
            System.Threading.Tasks.Task.Run(CleanupImageCache);
            LogService.Info($"클립보드 히스토리 {_history.Count}개 복원 (암호화)");
        }
        catch (Exception ex)
        {
            LogService.Warn($"클립보드 히스토리 로드 실패: {ex.Message}");
        }
    }

    /// <summary>평문 JSON 파일을 암호화 포맷으로 마이그레이션합니다.</summary>
    private void MigrateLegacyFile()
    {
        try
        {
            // The plain text is encrypted as-is without being parsed, so LoadHistory then reads it
            // exactly like a normally saved file.
            var json = File.ReadAllText(LegacyPath);
            var plainBytes = Encoding.UTF8.GetBytes(json);
            var encrypted = ProtectedData.Protect(plainBytes, null, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(HistoryPath)!);
            File.WriteAllBytes(HistoryPath, encrypted);

            // 원본 평문 파일 삭제 (보안)
            File.Delete(LegacyPath);
            LogService.Info("클립보드 히스토리 평문→암호화 마이그레이션 완료");
        }
        catch (Exception ex)
        {
            // If writing fails, the plain file stays in place and the next load tries the
            // migration again.
            LogService.Warn($"클립보드 히스토리 마이그레이션 실패: {ex.Message}");
        }
    }

    /// <summary>
    /// Snapshot, serialization and encryption run synchronously on the caller's thread; only the
    /// wait for an earlier write and the file write are awaited, and the whole file is rewritten each time.
    /// </summary>
    private async System.Threading.Tasks.Task SaveHistoryAsync()
    {
        try
        {
            var snapshot = BuildSnapshot();
            var json = JsonSerializer.Serialize(snapshot, JsonOpts);
            var plainBytes = Encoding.UTF8.GetBytes(json);
            var encrypted = ProtectedData.Protect(plainBytes, null, DataProtectionScope.CurrentUser);
            var dir = Path.GetDirectoryName(HistoryPath)!;
            Directory.CreateDirectory(dir);
            await _saveGate.WaitAsync().ConfigureAwait(false);
            try
            {
                await File.WriteAllBytesAsync(HistoryPath, encrypted).ConfigureAwait(false);
            }
            finally
            {
                _saveGate.Release();
            }
        }
        catch (Exception ex)
        {
            LogService.Warn($"클립보드 히스토리 저장 실패: {ex.Message}");
        }
    }

    /// <summary>
    /// The same steps as SaveHistoryAsync but blocking, for use from Dispose; it waits for a
    /// background write still in progress, and errors are logged.
    /// </summary>
    private void SaveHistorySync()
    {
        try
        {
            var snapshot = BuildSnapshot();
            var json = JsonSerializer.Serialize(snapshot, JsonOpts);
            var plainBytes = Encoding.UTF8.GetBytes(json);
            var encrypted = ProtectedData.Protect(plainBytes, null, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(HistoryPath)!);
            _saveGate.Wait();
            try { File.WriteAllBytes(HistoryPath, encrypted); }
            finally { _saveGate.Release(); }
        }
        catch (Exception ex)
        {
            LogService.Warn($"클립보드 히스토리 저장 실패: {ex.Message}");
        }
    }

    /// <summary>
    /// Text entries store their text. Image entries store the thumbnail as base64 PNG plus the
    /// cache path, and their Text keeps the DTO default.
    /// </summary>
    private List<SavedClipEntry> BuildSnapshot()
    {
        lock (_lock)
        {
            return _history.Select(e =>
                e.IsText
                    ? new SavedClipEntry { Text = e.Text, CopiedAt = e.CopiedAt, IsPinned = e.IsPinned, Category = e.Category }
                    : new SavedClipEntry
                    {
                        CopiedAt = e.CopiedAt,
                        ImageBase64 = ImageToBase64(e.Image!),
                        OriginalImagePath = e.OriginalImagePath,
                        IsPinned = e.IsPinned,
                        Category = e.Category,
                    }).ToList();
        }
    }

    // ── Win32 WndProc ────────────────────────────────────────────────────────

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Only this message triggers a capture; handled stays false so other hooks and default
        // processing still see every message.
        if (msg == WM_CLIPBOARDUPDATE)
        {
            OnClipboardUpdate();
            handled = false;
        }
        return IntPtr.Zero;
    }

    private void OnClipboardUpdate()
    {
        // One suppression skips exactly one update, whatever that update contains.
        if (_ignoreNext)
        {
            _ignoreNext = false;
            return;
        }

        // Checked on every update, so turning the setting off stops captures while the listener
        // stays registered.
        if (!_settings.Settings.ClipboardHistory.Enabled) return;

        // Clipboard access goes through the UI dispatcher; each return inside the lambda drops the
        // update without an event or a save.
        Application.Current.Dispatcher.Invoke(() =>
        {
            try
            {
                ClipboardEntry? entry = null;

                // Text takes precedence when the clipboard holds both text and an image.
                if (Clipboard.ContainsText())
                {
                    var text = Clipboard.GetText();
                    if (string.IsNullOrWhiteSpace(text)) return;
                    // Example: 10,001 characters are ignored, while 10,000 are kept.
                    if (text.Length > 10000) return; // 너무 긴 텍스트 무시

                    // 제외 패턴 확인 (타임아웃 200ms: 악성 정규식 DoS 방지)
                    var trimmed = text.Trim();
                    // Patterns are matched against the trimmed text; a pattern that fails to parse
                    // or times out is skipped rather than counted as a match.
                    foreach (var pattern in _settings.Settings.ClipboardHistory.ExcludePatterns)
                    {
                        try
                        {
                            if (System.Text.RegularExpressions.Regex.IsMatch(trimmed, pattern,
                                    System.Text.RegularExpressions.RegexOptions.None,
                                    System.TimeSpan.FromMilliseconds(200)))
                                return;
                        }
                        catch (System.Exception) { }
                    }

                    // 자동 분류: URL, 경로, 코드 감지
                    var category = _settings.Settings.Launcher.EnableClipboardAutoCategory
                        ? DetectCategory(text)
                        : "일반";

                    // The entry keeps the untrimmed text; only pattern matching and category
                    // detection work on trimmed forms.
                    entry = new ClipboardEntry(text, DateTime.Now) { Category = category };
                }
                else if (Clipboard.ContainsImage())
                {
                    var image = Clipboard.GetImage();
                    if (image == null) return;

                    // 원본 이미지 저장
                    var imagePath = SaveOriginalImage(image);

                    // 썸네일 생성
                    var thumbnail = CreateThumbnail(image, maxWidth: 80);
                    // Image entries are never checked for duplicates; the thumbnail stays in
                    // memory, and the path is null if saving the full image failed.
                    entry = new ClipboardEntry("\x00image\x00", DateTime.Now)
                    {
                        Image = thumbnail,
                        OriginalImagePath = imagePath,
                    };
                }

                // Still null when the clipboard held neither text nor an image, so other formats
                // are not recorded.
                if (entry == null) return;

                lock (_lock)
                {
                    // 중복 검사 (가장 최근 항목과 동일하면 스킵; 이미지는 항상 추가)
                    if (entry.IsText)
                    {
                        // Copying the same text twice in a row changes nothing. Otherwise every
                        // older entry with that text, pinned ones included, is removed so it
                        // appears once, at the top.
                        if (_history.Count > 0 && _history[0].Text == entry.Text) return;
                        // 이전에 복사한 동일 텍스트 제거
                        _history.RemoveAll(e => e.IsText && e.Text == entry.Text);
                    }

                    _history.Insert(0, entry);

                    // 최대 항목 수 초과 시 고정되지 않은 항목부터 제거
                    var max = _settings.Settings.ClipboardHistory.MaxItems;
                    // Example: MaxItems 3 with [new, A, B pinned, C] removes C; if C were also
                    // pinned it would remove A. When only pinned entries remain, the list stays
                    // over the limit.
                    while (_history.Count > max)
                    {
                        int idx = _history.FindLastIndex(e => !e.IsPinned);
                        if (idx >= 0)
                            _history.RemoveAt(idx);
                        else
                            break; // 고정 항목만 남으면 중단
                    }
                }

                HistoryChanged?.Invoke(this, EventArgs.Empty);
                SaveHistoryAsync();
            }
            catch (Exception ex)
            {
                LogService.Warn($"클립보드 캡처 실패: {ex.Message}");
            }
        });
    }

    // ── 이미지 캐시 관리 ───────────────────────────────────────────────────

    /// <summary>클립보드 원본 이미지를 %AppData%\TortaRio\clipboard_images\ 에 PNG로 저장합니다.</summary>
    private static string? SaveOriginalImage(BitmapSource src)
    {
        try
        {
            Directory.CreateDirectory(ImageCachePath);
            // The clip_ prefix is what CleanupImageCache matches, so files named otherwise in this
            // folder are never removed by it.
            var fileName = $"clip_{DateTime.Now:yyyyMMdd_HHmmss_fff}.png";
            var filePath = Path.Combine(ImageCachePath, fileName);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(src));
            using var fs = new System.IO.FileStream(filePath, System.IO.FileMode.Create);
            encoder.Save(fs);

            // On failure null is returned, and the entry is still created, only without a path.
            return filePath;
        }
        catch (Exception ex)
        {
            LogService.Warn($"원본 이미지 저장 실패: {ex.Message}");
            return null;
        }
    }

    /// <summary>캐시된 원본 이미지를 로드합니다. 파일이 없으면 null.</summary>
    public static BitmapSource? LoadOriginalImage(string? path)
    {
        // Returns null for a null or empty path, a missing file, or any decode error.
        if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return null;
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            // OnLoad reads the whole file during EndInit so the file is not kept open, and Freeze
            // lets the bitmap be used from other threads.
            bmp.CacheOption  = BitmapCacheOption.OnLoad;
            bmp.UriSource    = new System.Uri(path, System.UriKind.Absolute);
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
        catch { return null; }
    }

    /// <summary>오래된 이미지 캐시를 정리합니다. (최대 500MB, 30일)</summary>
    public static void CleanupImageCache()
    {
        try
        {
            if (!Directory.Exists(ImageCachePath)) return;
            var dir  = new DirectoryInfo(ImageCachePath);
            // Sorted oldest first by last write time, so index 0 is always the next file to
            // delete.
            var files = dir.GetFiles("clip_*.png").OrderBy(f => f.LastWriteTime).ToList();

            // 30일 초과 파일 삭제
            var cutoff = DateTime.Now.AddDays(-MaxCacheAgeDays);
            // Files that fail to delete stay in the list and still count toward the size total
            // below.
            foreach (var f in files.Where(f => f.LastWriteTime < cutoff).ToList())
            {
                try { f.Delete(); files.Remove(f); } catch (Exception) { }
            }

            // 총 용량 초과 시 오래된 파일부터 삭제
            long total = files.Sum(f => f.Length);
            // Example: 52 files of 10 MB each total 520 MB; the two oldest are removed, leaving
            // 500 MB, which is no longer above the limit.
            while (total > MaxCacheSizeBytes && files.Count > 0)
            {
                var oldest = files[0];
                total -= oldest.Length;
                try { oldest.Delete(); } catch (Exception) { }
                files.RemoveAt(0);
            }
        }
        catch (Exception ex) { LogService.Warn($"이미지 캐시 정리 실패: {ex.Message}"); }
    }

    private static BitmapSource CreateThumbnail(BitmapSource src, int maxWidth)
    {
        // Images no wider than maxWidth are returned unchanged; wider ones scale evenly, so with
        // 80 a 400x300 image becomes 80x60.
        if (src.PixelWidth <= maxWidth) return src;

        double scale = (double)maxWidth / src.PixelWidth;
        return new TransformedBitmap(src, new System.Windows.Media.ScaleTransform(scale, scale));
    }

    private static string? ImageToBase64(BitmapSource img)
    {
        // A null result means the saved record has no image data, so on load it is rebuilt as a
        // text entry.
        if (img == null) return null;
        try
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(img));
            using var ms = new System.IO.MemoryStream();
            encoder.Save(ms);
            return Convert.ToBase64String(ms.ToArray());
        }
        catch (Exception) { return null; }
    }

    private static BitmapSource? Base64ToImage(string base64)
    {
        if (string.IsNullOrEmpty(base64)) return null;
        try
        {
            var bytes = Convert.FromBase64String(base64);
            using var ms = new System.IO.MemoryStream(bytes);
            // OnLoad decodes everything before the stream is disposed at the end of the method;
            // only the first frame is used.
            var decoder = BitmapDecoder.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            return decoder.Frames[0];
        }
        catch (Exception) { return null; }
    }

    // ── JSON 직렬화용 DTO ────────────────────────────────────────────────────

    private class SavedClipEntry
    {
        /// <summary>
        /// Image records keep this empty default.
        /// </summary>
        public string Text { get; set; } = "";
        public DateTime CopiedAt { get; set; }
        public string? ImageBase64 { get; set; }
        /// <summary>원본 이미지 캐시 파일 경로 (이미지 항목 전용)</summary>
        public string? OriginalImagePath { get; set; }
        public bool IsPinned { get; set; }
        public string Category { get; set; } = "일반";
    }
}
