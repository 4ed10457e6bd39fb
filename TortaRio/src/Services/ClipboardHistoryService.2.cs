/*
 * Captures clipboard text and images through a hidden message-only window and keeps the newest
 * entries in a locked in-memory list. That list is saved to disk as JSON encrypted for the current
 * Windows user. Initialize loads the saved file first and then registers the listener. Each
 * WM_CLIPBOARDUPDATE goes through WndProc to OnClipboardUpdate, which filters, categorises and
 * de-duplicates the copy, inserts it at the front and trims unpinned entries. Every change raises
 * HistoryChanged and starts a save that is not awaited, built from a snapshot taken under the same
 * lock; Dispose saves synchronously. Each image is kept twice: as a full PNG in the cache folder
 * and as a small thumbnail embedded in the history file.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TortaRio.Services;

/// <summary>
/// 클립보드 히스토리 서비스.
///
/// WM_CLIPBOARDUPDATE 메시지를 받아 클립보드에 복사된 텍스트/이미지를 캡처하고
/// 최근 N개를 메모리에 유지합니다.
///
/// <b>시작 시점</b>: Initialize() 호출.
///   - Settings.ClipboardHistory.Enabled=false면 시작 안 함
/// </summary>
public class ClipboardHistoryService : IDisposable
{
    // ── Win32 ─────────────────────────────────────────
    [DllImport("user32.dll", SetLastError = true)] private static extern bool AddClipboardFormatListener(nint hwnd);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool RemoveClipboardFormatListener(nint hwnd);
    private const int WM_CLIPBOARDUPDATE = 0x031D;

    /// <summary>이미지 캐시 최대 용량 500 MB — 초과 시 오래된 파일부터 삭제.</summary>
    private const long MaxCacheSizeBytes = 500L * 1024 * 1024;
    /// <summary>이미지 캐시 최대 보관 기간 30일 — 초과 파일 자동 삭제.</summary>
    private const int MaxCacheAgeDays = 30;

    // ── 상태 ──────────────────────────────────────────
    private readonly object _lock = new();
    /// <summary>
    /// The newest entry is at index 0. Every read and write takes _lock, because the public
    /// mutators and the snapshot used by saves can run on threads other than the dispatcher that
    /// captures.
    /// </summary>
    private readonly List<ClipboardEntry> _history = [];
    private readonly SettingsService _settings;
    private readonly SemaphoreSlim _saveGate = new(1, 1);
    private long _saveSeq;
    private long _writtenSeq;
    private HwndSource? _msgSource;
    /// <summary>
    /// This is a one-shot flag. It skips exactly the next clipboard update, whatever that update
    /// contains, and is then cleared.
    /// </summary>
    private volatile bool _ignoreNext; // 우리가 setText한 건 재캡처 방지
    private bool _disposed;

    public IReadOnlyList<ClipboardEntry> History
    {
        // Returns a copy of the list, so callers can enumerate it while captures change _history.
        // The entries are the same instances, so a caller's TogglePin on one still affects the
        // stored list.
        get { lock (_lock) return _history.ToList(); }
    }

    public event EventHandler? HistoryChanged;

    public ClipboardHistoryService(SettingsService settings)
    {
        _settings = settings;
    }

    /// <summary>UI 스레드에서 호출. 비활성이면 no-op.</summary>
    public void Initialize()
    {
        if (_disposed) return; // 재호출은 Reinitialize() 사용
        if (_msgSource != null) return; // 기존 핸들 있으면 중복 생성 방지
        // When the feature is disabled, nothing is loaded and no listener is registered, so
        // History stays empty.
        if (!_settings.Settings.ClipboardHistory.Enabled) return;

        // 디스크에서 기존 히스토리 로드
        LoadHistory();

        // The HwndSource is created on the UI dispatcher so that its WndProc is pumped there.
        // Invoke blocks, so _msgSource is set by the time Initialize returns.
        Application.Current.Dispatcher.Invoke(() =>
        {
            var hwndParams = new HwndSourceParameters("axClipboardMonitor")
            {
                Width = 0, Height = 0,
                ParentWindow = new IntPtr(-3), // HWND_MESSAGE — 화면 보이지 않는 메시지 창
                WindowStyle = 0,
                ExtendedWindowStyle = 0
            };
            _msgSource = new HwndSource(hwndParams);
            _msgSource.AddHook(WndProc);
            AddClipboardFormatListener(_msgSource.Handle);
            LogService.Info("클립보드 히스토리 서비스 시작");
        });
    }

    /// <summary>사용자가 항목을 붙여넣을 때 호출 — 다음 클립보드 변경 캡처를 무시.</summary>
    public void SuppressNextCapture() => _ignoreNext = true;

    /// <summary>항목을 맨 위로 이동 (자주 쓰는 항목 빠른 재사용).</summary>
    public void PromoteEntry(ClipboardEntry entry)
    {
        lock (_lock)
        {
            // ClipboardEntry is a record, so Remove matches the first entry equal in every
            // property, not only the same instance.
            _history.Remove(entry);
            // A new record is built because CopiedAt is init-only. The timestamp is refreshed
            // while the image, pin and category are carried over.
            var promoted = new ClipboardEntry(entry.Text, DateTime.Now)
                { Image = entry.Image, OriginalImagePath = entry.OriginalImagePath,
                  IsPinned = entry.IsPinned, Category = entry.Category };
            _history.Insert(0, promoted);
        }
        // The event and the save come after the lock is released, so handlers that read History
        // run outside the critical section.
        HistoryChanged?.Invoke(this, EventArgs.Empty);
        _ = SaveHistoryAsync();
    }

    /// <summary>히스토리 전체 삭제.</summary>
    public void ClearHistory()
    {
        lock (_lock) { _history.Clear(); }
        HistoryChanged?.Invoke(this, EventArgs.Empty);
        _ = SaveHistoryAsync();
    }

    /// <summary>항목 고정 토글 — 고정된 항목은 히스토리 한도 초과 시에도 유지.</summary>
    public void TogglePin(ClipboardEntry entry)
    {
        lock (_lock)
        {
            // 고정 한도에 도달하면 새 고정은 무시 — 고정 해제는 항상 허용
            if (!entry.IsPinned)
            {
                int maxPinned = _settings.Settings.Launcher.MaxPinnedClipboardItems;
                // The limit counts pinned entries across the whole history. For example, with a
                // limit of 5 and five entries already pinned, pinning a sixth returns here with no
                // event and no save; a limit of 0 blocks all new pins.
                if (_history.Count(e => e.IsPinned) >= maxPinned) return;
            }
            entry.IsPinned = !entry.IsPinned;
        }
        HistoryChanged?.Invoke(this, EventArgs.Empty);
        _ = SaveHistoryAsync();
    }

    /// <summary>텍스트 자동 카테고리 분류.</summary>
    private static string DetectCategory(string text)
    {
        // The checks run in order URL, path, code, and the first match wins. A drive path like
        // "C:\temp" parses as a file URI, so the http/https scheme test lets it fall through to
        // the path check, which sees ':' at index 1 and '\' at index 2.
        var trimmed = text.Trim();
        // URL
        if (Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) &&
            (uri.Scheme == "http" || uri.Scheme == "https"))
            return "URL";
        // 파일 경로 패턴
        if (trimmed.StartsWith("\\\\") || (trimmed.Length >= 3 && trimmed[1] == ':' &&
            (trimmed[2] == '\\' || trimmed[2] == '/')))
            return "경로";
        // 코드 키워드 패턴
        if ((trimmed.Contains('{') && trimmed.Contains('}')) ||
            trimmed.Contains("function ") || trimmed.Contains("class ") ||
            trimmed.Contains("public ") || trimmed.Contains("private ") ||
            trimmed.Contains("def ") || trimmed.Contains("import ") ||
            trimmed.Contains("using "))
            return "코드";
        return "일반";
    }

    /// <summary>상태를 초기화한 뒤 다시 시작.</summary>
    public void Reinitialize()
    {
        // Clearing both fields lets Initialize get past its first two guards and run the full
        // start-up again.
        _disposed = false;
        if (_msgSource != null)
        {
            RemoveClipboardFormatListener(_msgSource.Handle);
            _msgSource.Dispose();
        }
        _msgSource = null;
        Initialize();
        LogService.Info("클립보드 히스토리 서비스 재초기화 완료");
    }

    public void Dispose()
    {
        // Dispose can be called more than once; only the first call does anything.
        if (_disposed) return;
        _disposed = true;
        if (_msgSource != null)
        {
            // The listener is removed while the handle is still valid, before the source is
            // disposed.
            RemoveClipboardFormatListener(_msgSource.Handle);
            _msgSource.Dispose();
            _msgSource = null;
        }
        // The synchronous save makes the write complete before shutdown continues, which a
        // discarded async save would not guarantee.
        SaveHistorySync(); // 종료 시 히스토리 저장
    }

    // ── 디스크 저장/로드 ───────────────────────────────

    private static readonly string HistoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TortaRio", "clipboard_history.dat"); // 암호화 파일
    /// <summary>
    /// The plaintext file is read only when the encrypted file does not exist yet.
    /// </summary>
    private static readonly string LegacyPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TortaRio", "clipboard_history.json"); // 평문 마이그레이션용
    private static readonly string ImageCachePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TortaRio", "clipboard_images");

    /// <summary>
    /// Case-insensitive matching lets saved files whose property names differ only in case still
    /// deserialize.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = false,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>디스크 저장용 항목.</summary>
    private class SavedClipEntry
    {
        public string Text { get; set; } = "";
        public DateTime CopiedAt { get; set; }
        /// <summary>
        /// Text entries leave ImageBase64 null, and image entries save Text as empty. LoadHistory
        /// uses this field to tell the two kinds apart.
        /// </summary>
        public string? ImageBase64 { get; set; }
        public string? OriginalImagePath { get; set; }
        public bool IsPinned { get; set; }
        public string Category { get; set; } = "일반";
    }

    private void LoadHistory()
    {
        try
        {
            // 레거시 평문 파일 마이그레이션
            if (!File.Exists(HistoryPath) && File.Exists(LegacyPath))
                MigrateLegacyFile();

            if (!File.Exists(HistoryPath)) return;
            var encrypted = File.ReadAllBytes(HistoryPath);
            // CurrentUser scope means only the same Windows account can decrypt the file. A
            // corrupt file or another user's file throws here, and the catch leaves the history
            // empty.
            var plainBytes = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            var raw = Encoding.UTF8.GetString(plainBytes);
            var saved = JsonSerializer.Deserialize<List<SavedClipEntry>>(raw, JsonOpts);
            if (saved == null) return;

            int max = _settings.Settings.ClipboardHistory.MaxItems;
            lock (_lock)
            {
                _history.Clear();
                // Saved order is newest first, so the first max entries are the newest. Pinned
                // entries beyond the limit are restored as well.
                foreach (var s in saved.Where((e, i) => i < max || e.IsPinned))
                {
                    if (!string.IsNullOrEmpty(s.ImageBase64))
                    {
                        var img = Base64ToImage(s.ImageBase64);
                        // If decoding fails, the loop falls through to the text branch and the
                        // entry is built from the saved Text.
                        if (img != null)
                        {
                            _history.Add(new ClipboardEntry("", s.CopiedAt)
                            {
                                Image = img, OriginalImagePath = s.OriginalImagePath,
                                IsPinned = s.IsPinned, Category = s.Category
                            });
                            continue;
                        }
                    }
                    _history.Add(new ClipboardEntry(s.Text, s.CopiedAt)
                        { IsPinned = s.IsPinned, Category = s.Category });
                }
            }
            // Cache cleanup runs on the thread pool, and only after a history file has been read
            // and parsed.
            _ = Task.Run(CleanupImageCache);
            LogService.Info($"클립보드 히스토리 {_history.Count}개 복원 (암호화)");
        }
        catch (Exception ex) { LogService.Warn("클립보드 히스토리 로드 실패: " + ex.Message); }
    }

    /// <summary>레거시 평문 JSON → 암호화 .dat 마이그레이션.</summary>
    private void MigrateLegacyFile()
    {
        try
        {
            // The JSON is not parsed here. It is encrypted as it is and parsed later by
            // LoadHistory.
            var json = File.ReadAllText(LegacyPath);
            var plainBytes = Encoding.UTF8.GetBytes(json);
            var encrypted = ProtectedData.Protect(plainBytes, null, DataProtectionScope.CurrentUser);
            var dir = Path.GetDirectoryName(HistoryPath)!;
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(HistoryPath, encrypted);
            // The plaintext file is deleted only after the encrypted file is written, so a failed
            // write leaves it to be migrated on the next load.
            File.Delete(LegacyPath);
            LogService.Info("클립보드 히스토리 평문→암호화 마이그레이션 완료");
        }
        catch (Exception ex) { LogService.Warn("클립보드 히스토리 마이그레이션 실패: " + ex.Message); }
    }

    private async Task SaveHistoryAsync()
    {
        try
        {
            // The snapshot, serialization and encryption run synchronously on the calling thread
            // before the first await. Only the file write is asynchronous.
            var json = JsonSerializer.Serialize(BuildSnapshot(), JsonOpts);
            long seq = Interlocked.Increment(ref _saveSeq);
            var plainBytes = Encoding.UTF8.GetBytes(json);
            var encrypted = ProtectedData.Protect(plainBytes, null, DataProtectionScope.CurrentUser);
            var dir = Path.GetDirectoryName(HistoryPath)!;
            Directory.CreateDirectory(dir);
            // ConfigureAwait(false) means the rest of the method does not need the UI dispatcher.
            await _saveGate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (seq < _writtenSeq) return;
                await File.WriteAllBytesAsync(HistoryPath, encrypted).ConfigureAwait(false);
                _writtenSeq = seq;
            }
            finally { _saveGate.Release(); }
        }
        catch (Exception ex) { LogService.Warn("클립보드 히스토리 저장 실패: " + ex.Message); }
    }

    private void SaveHistorySync()
    {
        try
        {
            var json = JsonSerializer.Serialize(BuildSnapshot(), JsonOpts);
            long seq = Interlocked.Increment(ref _saveSeq);
            var plainBytes = Encoding.UTF8.GetBytes(json);
            var encrypted = ProtectedData.Protect(plainBytes, null, DataProtectionScope.CurrentUser);
            var dir = Path.GetDirectoryName(HistoryPath)!;
            Directory.CreateDirectory(dir);
            _saveGate.Wait();
            try
            {
                File.WriteAllBytes(HistoryPath, encrypted);
                _writtenSeq = seq;
            }
            finally { _saveGate.Release(); }
        }
        catch (Exception ex) { LogService.Warn("클립보드 히스토리 저장 실패: " + ex.Message); }
    }

    private List<SavedClipEntry> BuildSnapshot()
    {
        lock (_lock)
        {
            // Each image is encoded to PNG again on every save. The snapshot is built under the
            // lock so a capture cannot change the list mid-enumeration.
            return _history.Select(e => e.IsText
                ? new SavedClipEntry { Text = e.Text, CopiedAt = e.CopiedAt,
                    IsPinned = e.IsPinned, Category = e.Category }
                : new SavedClipEntry
                {
                    CopiedAt = e.CopiedAt,
                    ImageBase64 = ImageToBase64(e.Image!),
                    OriginalImagePath = e.OriginalImagePath,
                    IsPinned = e.IsPinned,
                    Category = e.Category
                }).ToList();
        }
    }

    // ── WndProc ───────────────────────────────────────

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WM_CLIPBOARDUPDATE)
        {
            OnClipboardUpdate();
            handled = false; // 다른 핸들러도 받을 수 있도록
        }
        // The hook never consumes messages; it always returns zero.
        return IntPtr.Zero;
    }

    // ── 클립보드 캡처 ─────────────────────────────────

    private void OnClipboardUpdate()
    {
        // The flag is consumed before the Enabled check, so a suppressed update is skipped either
        // way.
        if (_ignoreNext) { _ignoreNext = false; return; }
        // Disabling the setting at run time stops capture, but the listener stays registered.
        if (!_settings.Settings.ClipboardHistory.Enabled) return;

        // WndProc already runs on the dispatcher thread, so Invoke runs the callback inline. The
        // clipboard calls need that STA thread.
        Application.Current.Dispatcher.Invoke(() =>
        {
            try
            {
                ClipboardEntry? entry = null;

                // When both text and an image are on the clipboard, only the text is recorded.
                if (Clipboard.ContainsText())
                {
                    var text = Clipboard.GetText();
                    if (string.IsNullOrWhiteSpace(text)) return;
                    // A return inside this lambda leaves only the callback, so no event is raised
                    // and nothing is saved. For example, a 10,001-character copy is dropped.
                    if (text.Length > 10_000) return; // 너무 긴 텍스트는 무시
                    // 제외 패턴 확인 (비밀번호·키 등 민감 정보 보호)
                    var patterns = _settings.Settings.ClipboardHistory.ExcludePatterns;
                    foreach (var pat in patterns)
                    {
                        try
                        {
                            // Each pattern is matched against the trimmed text and searches
                            // anywhere in it unless it is anchored, so an unanchored keyword
                            // pattern excludes any copy that contains the keyword.
                            if (Regex.IsMatch(text.Trim(), pat,
                                RegexOptions.None, TimeSpan.FromMilliseconds(200)))
                                return; // 패턴 일치 → 히스토리에서 제외
                        }
                        catch { /* 잘못된 정규식은 무시 */ }
                    }
                    var category = _settings.Settings.Launcher.EnableClipboardAutoCategory
                        ? DetectCategory(text) : "일반";
                    entry = new ClipboardEntry(text, DateTime.Now) { Category = category };
                }
                else if (Clipboard.ContainsImage())
                {
                    var img = Clipboard.GetImage();
                    if (img == null) return;
                    // 원본 이미지를 고품질로 파일 저장
                    string? originalPath = SaveOriginalImage(img);
                    // 히스토리 표시용 썸네일 (80px, 빠른 렌더링) — WPF TransformedBitmap 사용
                    var thumb = CreateThumbnail(img, 80);
                    entry = new ClipboardEntry("", DateTime.Now)
                        { Image = thumb, OriginalImagePath = originalPath };
                }

                if (entry == null) return;

                lock (_lock)
                {
                    // 중복 (직전 항목과 동일하면 건너뜀 — 텍스트만)
                    if (entry.IsText)
                    {
                        // A copy identical to the newest entry changes nothing; its timestamp is
                        // not refreshed and no event is raised.
                        if (_history.Count > 0 && _history[0].Text == entry.Text) return;
                        // Every older entry with the same text is removed, pinned ones included,
                        // so the re-copied text appears once, at the top, unpinned. Images are
                        // never de-duplicated.
                        _history.RemoveAll(e => e.IsText && e.Text == entry.Text);
                    }

                    _history.Insert(0, entry);
                    // 고정 항목은 유지, 미고정 항목만 한도 적용
                    int maxItems = _settings.Settings.ClipboardHistory.MaxItems;
                    // Example with MaxItems 3: the list [new, A pinned, B, C] has four entries,
                    // and the last unpinned one, C, is removed. If every older entry is pinned,
                    // the new entry at index 0 is the only unpinned one and is the one removed.
                    // With no unpinned entries at all, the loop stops and the list stays over the
                    // limit.
                    while (_history.Count > maxItems)
                    {
                        int lastNonPinned = _history.FindLastIndex(e => !e.IsPinned);
                        if (lastNonPinned < 0) break;
                        _history.RemoveAt(lastNonPinned);
                    }
                }

                HistoryChanged?.Invoke(this, EventArgs.Empty);
                _ = SaveHistoryAsync();
            }
            catch (Exception ex)
            {
                LogService.Warn("클립보드 캡처 실패: " + ex.Message);
            }
        });
    }

    // ── 원본 이미지 파일 저장/로드 ──────────────────────

    /// <summary>
    /// 원본 고해상도 이미지를 PNG로 저장합니다.
    /// 파일명: clip_{timestamp}.png
    /// </summary>
    private static string? SaveOriginalImage(BitmapSource src)
    {
        try
        {
            Directory.CreateDirectory(ImageCachePath);
            // The name includes milliseconds. FileMode.Create overwrites an existing file, which
            // happens only for two captures in the same millisecond.
            var fileName = $"clip_{DateTime.Now:yyyyMMdd_HHmmss_fff}.png";
            var filePath = Path.Combine(ImageCachePath, fileName);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(src));
            using var fs = new FileStream(filePath, FileMode.Create);
            encoder.Save(fs);
            return filePath;
        }
        catch (Exception ex)
        {
            LogService.Warn("원본 이미지 저장 실패: " + ex.Message);
            return null;
        }
    }

    /// <summary>저장된 원본 이미지를 파일에서 로드합니다. 파일이 없으면 null 반환.</summary>
    public static BitmapSource? LoadOriginalImage(string? path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not held open and cleanup
            // can delete it. Freeze lets the bitmap be used from other threads.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch { return null; }
    }

    /// <summary>오래된 이미지 캐시 파일 정리.</summary>
    public static void CleanupImageCache()
    {
        try
        {
            if (!Directory.Exists(ImageCachePath)) return;

            var dir = new DirectoryInfo(ImageCachePath);
            // Files are sorted oldest first. Both passes below rely on that order, and only files
            // named clip_*.png are considered.
            var files = dir.GetFiles("clip_*.png")
                .OrderBy(f => f.LastWriteTime)
                .ToList();

            // 30일 초과 파일 삭제
            var cutoff = DateTime.Now.AddDays(-MaxCacheAgeDays);
            foreach (var old in files.Where(f => f.LastWriteTime < cutoff).ToList())
            {
                // A file is dropped from the list only if its delete succeeded, so a locked file
                // still counts toward the size pass.
                try { old.Delete(); files.Remove(old); } catch { }
            }

            // 총 크기 초과 시 오래된 파일부터 삭제
            long totalSize = files.Sum(f => f.Length);
            // The size is reduced even when a delete fails, so the loop always ends. For example,
            // with 520 MB in total and a 30 MB oldest file, one deletion brings the total to 490
            // MB and the loop stops.
            while (totalSize > MaxCacheSizeBytes && files.Count > 0)
            {
                var toDelete = files[0];
                totalSize -= toDelete.Length;
                try { toDelete.Delete(); } catch { }
                files.RemoveAt(0);
            }
        }
        catch (Exception ex)
        {
            LogService.Warn("이미지 캐시 정리 실패: " + ex.Message);
        }
    }

    private static BitmapSource CreateThumbnail(BitmapSource src, int maxWidth)
    {
        // Images are never scaled up. A 400-pixel-wide image gets scale 0.2 on both axes and
        // becomes 80 pixels wide, with its aspect ratio kept.
        if (src.PixelWidth <= maxWidth) return src;
        double scale = (double)maxWidth / src.PixelWidth;
        return new TransformedBitmap(src, new ScaleTransform(scale, scale));
    }

    private static string? ImageToBase64(BitmapSource img)
    {
        if (img == null) return null;
        try
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(img));
            using var ms = new MemoryStream();
            encoder.Save(ms);
            return Convert.ToBase64String(ms.ToArray());
        }
        catch { return null; }
    }

    private static BitmapSource? Base64ToImage(string base64)
    {
        if (string.IsNullOrEmpty(base64)) return null;
        try
        {
            var bytes = Convert.FromBase64String(base64);
            using var ms = new MemoryStream(bytes);
            // OnLoad decodes the pixels before the MemoryStream is disposed. Only the first frame
            // is returned.
            var decoder = BitmapDecoder.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            return decoder.Frames[0];
        }
        catch { return null; }
    }
}

/// <summary>클립보드 히스토리 항목.</summary>
public record ClipboardEntry(string Text, DateTime CopiedAt)
{
    /// <summary>이미지일 경우 BitmapSource (null이면 텍스트).</summary>
    public BitmapSource? Image { get; init; }

    /// <summary>원본 고해상도 이미지 파일 경로 (이미지 항목인 경우).</summary>
    public string? OriginalImagePath { get; init; }

    /// <summary>사용자가 항목을 고정했는지 여부 (고정 항목은 자동 갱신 시에도 유지).</summary>
    public bool IsPinned { get; set; }

    /// <summary>자동 분류된 카테고리 ("일반"|"URL"|"경로"|"코드").</summary>
    public string Category { get; set; } = "일반";

    /// <summary>
    /// The kind of entry depends only on Image; an entry with an image counts as an image even if
    /// it has text.
    /// </summary>
    public bool IsText => Image == null;

    /// <summary>80자 초과 시 "…" 로 잘림.</summary>
    public string Preview
    {
        get
        {
            if (!IsText) return "[이미지]";
            // "\r\n" is replaced first so a Windows line break becomes one marker instead of two.
            var t = Text.Replace("\r\n", "↵ ").Replace("\n", "↵ ").Replace("\r", "↵ ");
            // For example, a 100-character string becomes its first 77 characters plus "…", which
            // is 78 characters.
            return t.Length > 80 ? t[..77] + "…" : t;
        }
    }

    /// <summary>상대 시간: "방금 전"|"N분 전"|"N시간 전"|"MM/dd HH:mm"</summary>
    public string RelativeTime
    {
        get
        {
            // Example: 90 minutes ago has TotalMinutes 90, so it falls to the hours case as "1시간
            // 전". 30 hours ago uses the date format. A CopiedAt in the future gives a negative
            // difference and reads as "방금 전".
            var diff = DateTime.Now - CopiedAt;
            if (diff.TotalSeconds < 60) return "방금 전";
            if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes}분 전";
            if (diff.TotalHours < 24)   return $"{(int)diff.TotalHours}시간 전";
            return CopiedAt.ToString("MM/dd HH:mm");
        }
    }
}
