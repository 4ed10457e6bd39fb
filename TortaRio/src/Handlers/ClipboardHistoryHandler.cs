/*
 * Lists clipboard history entries as launcher items and, on selection, puts the chosen entry back
 * on the clipboard and pastes it. GetItemsAsync reads the shared ClipboardHistoryService.History,
 * narrows it by an optional leading category word and a text search, and returns pinned entries
 * first; each item carries its ClipboardEntry in Data. ExecuteAsync takes that entry back, tells
 * the service to skip capturing the coming clipboard write and to promote the entry, then writes
 * the text or image to the clipboard. For text only, it refocuses the window recorded by
 * WindowTracker and sends Ctrl+V through SendInput.
 */
using System.Runtime.InteropServices;
using System.Windows;
using TortaRio.Models;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// # 포워딩 시 표시되는 클립보드 히스토리 핸들러.
///
/// 입력 패턴 (Prefix = "#"):
///   "#"           →  전체 히스토리 표시
///   "#텍스트"     →  히스토리 중 "텍스트" 포함 항목 필터
///
/// Enter          →  선택 항목을 클립보드에 복사 + 이전 앱에 Ctrl+V 붙여넣기
/// </summary>
public class ClipboardHistoryHandler : IActionHandler
{
    /// <summary>
    /// History source that is read on every query and updated through SuppressNextCapture and
    /// PromoteEntry on execute.
    /// </summary>
    private readonly ClipboardHistoryService _historyService;

    public ClipboardHistoryHandler(ClipboardHistoryService historyService)
    {
        _historyService = historyService;
    }

    public string Prefix => "#";

    public PluginMetadata Metadata => new(
        Id:   "ClipboardHistory",
        Name: "ClipboardHistory",
        Description: "클립보드 히스토리 — # 뒤에 검색어 (또는 빈 입력으로 전체 보기)",
        Version: "1.0",
        Author: "AX");

    // 카테고리 필터 프리픽스 (소문자 비교)
    private static readonly Dictionary<string, string> CategoryFilters = new(StringComparer.OrdinalIgnoreCase)
    {
        { "url",   "URL"  },
        { "코드",  "코드" },
        { "code",  "코드" },
        { "경로",  "경로" },
        { "path",  "경로" },
        { "핀",    "핀"   },
        { "pin",   "핀"   },
    };

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var entries = _historyService.History;

        // An empty history returns before any parsing, so even a category query shows the
        // no-history placeholder rather than the no-match one.
        if (entries.Count == 0)
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem(
                    Title:         "클립보드 히스토리가 없습니다",
                    Subtitle:     "텍스트를 복사하면 이 곳에 기록됩니다",
                    IconPath:        null,
                    Data:         null,
                    Symbol: "\uE81C")
            });

        // ── 카테고리 필터 파싱: "#url youtube" → category=URL, q="youtube" ──
        string q = query.Trim().ToLowerInvariant();
        string? catFilter = null;
        // Takes the first key that equals the lowered query or is followed by a space. Keys are
        // already lowercase, so these ordinal tests match. Example: "  URL YouTube" becomes q "url
        // youtube", which gives catFilter "URL" and q "youtube". "url" alone leaves q empty and
        // lists every URL entry. "urlx" matches no key and stays a plain search.
        foreach (var (prefix, cat) in CategoryFilters)
        {
            if (q == prefix || q.StartsWith(prefix + " "))
            {
                catFilter = cat;
                // Drops the key and the space after it; when q equals the key exactly, the
                // remaining search is empty.
                q = q.Length > prefix.Length ? q[(prefix.Length + 1)..].Trim() : "";
                break;
            }
        }

        var filtered = entries.AsEnumerable();
        // "핀" is not compared as a category but selects entries by their pin flag; other values
        // must equal ClipboardEntry.Category exactly.
        if (catFilter == "핀") filtered = filtered.Where(e => e.IsPinned);
        else if (catFilter is not null) filtered = filtered.Where(e => e.Category == catFilter);
        // The search is a case-insensitive substring test on Preview, not on the full text.
        if (!string.IsNullOrEmpty(q))
            filtered = filtered.Where(e => e.Preview.ToLowerInvariant().Contains(q));

        // 핀 항목은 항상 상단, 그 다음 최신순
        var sorted = filtered.OrderByDescending(e => e.IsPinned).ThenByDescending(e => e.CopiedAt);

        // ToList materialises the items so the no-match placeholder can be appended; the entry
        // itself goes in Data for ExecuteAsync.
        var items = sorted.Select(e =>
        {
            string pinPrefix = e.IsPinned ? "📌 " : "";
            // Entries in the default category "일반" get no badge.
            string categoryBadge = e.Category != "일반" ? $"[{e.Category}] " : "";
            string icon = e.IsPinned ? "\uE728"  // Pin 아이콘
                        : e.IsText   ? "\uE81C"  // 텍스트 아이콘
                        : "\uEB9F";              // 이미지 아이콘
            return new LauncherItem(
                Title:         pinPrefix + e.Preview,
                Subtitle:     $"{categoryBadge}{e.RelativeTime}  ·  {e.CopiedAt:MM/dd HH:mm}",
                IconPath:        null,
                Data:         e,
                Symbol: icon);
        }).ToList();

        // Reached when the filters remove every entry; the message echoes the raw query, not the
        // parsed search.
        if (items.Count == 0)
        {
            items.Add(new LauncherItem(
                Title:         $"'{query}'에 해당하는 항목 없음",
                Subtitle:     "#pin #url #코드 #경로 로 필터링 가능",
                IconPath:        null,
                Data:         null,
                Symbol: "\uE81C"));
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public async Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Placeholder items carry null Data, so selecting them does nothing.
        if (item.Data is not ClipboardEntry entry) return;

        try
        {
            // 1. 자기 변경이 재감지되지 않도록 억제
            _historyService.SuppressNextCapture();

            // 2. 항목을 히스토리 최상단으로 승격
            _historyService.PromoteEntry(entry);

            // 3. 클립보드에 설정 (저장된 원본 파일로 복원 — 손실 없음)
            if (!entry.IsText && entry.Image is not null)
            {
                // Prefers the saved original image; when loading yields null, it falls back to the
                // image held in the entry.
                var originalImg = ClipboardHistoryService.LoadOriginalImage(entry.OriginalImagePath);
                System.Windows.Clipboard.SetImage(originalImg ?? entry.Image);
            }
            else if (!string.IsNullOrEmpty(entry.Text))
            {
                System.Windows.Clipboard.SetText(entry.Text);

                // 4. 이전 활성 창으로 포커스 복귀 후 Ctrl+V 시뮬레이션
                var prevWindow = WindowTracker.PreviousWindow;
                // Without a recorded previous window, the text stays on the clipboard and no paste
                // is sent; image entries never reach this paste step.
                if (prevWindow != IntPtr.Zero)
                {
                    // Cancellation during either delay is swallowed below, leaving the clipboard
                    // already set but no paste sent.
                    await Task.Delay(300, ct);

                    uint targetThread = GetWindowThreadProcessId(prevWindow, out _);
                    uint currentThread = GetCurrentThreadId();

                    // Joining this thread's input to the target thread's lets SetForegroundWindow
                    // take effect, and detaching right after separates the input queues again.
                    AttachThreadInput(currentThread, targetThread, true);
                    SetForegroundWindow(prevWindow);
                    AttachThreadInput(currentThread, targetThread, false);

                    await Task.Delay(100, ct);
                    SendCtrlV();
                }
            }
        }
        catch (OperationCanceledException) { /* 취소 시 무시 */ }
        catch (Exception ex) { LogService.Warn("클립보드 히스토리 붙여넣기 실패: " + ex.Message); }
    }

    // ── SendInput helpers ──────────────────────────────────────────────────

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

    [DllImport("user32.dll")]
    private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, [MarshalAs(UnmanagedType.Bool)] bool fAttach);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("user32.dll")]
    private static extern uint SendInput(uint nInputs, [MarshalAs(UnmanagedType.LPArray)] INPUT[] pInputs, int cbSize);

    /// <summary>
    /// Explicit layout puts the keyboard union at offset 8 and fixes the size at 40 bytes, the
    /// 64-bit INPUT layout; SendInput gets Marshal.SizeOf of this struct as cbSize.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    private struct INPUT
    {
        [FieldOffset(0)] public uint Type;
        [FieldOffset(8)] public KEYBDINPUT ki;
    }

    private struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint   dwFlags;
        public uint   time;
        public nint   dwExtraInfo;
    }

    private static void SendCtrlV()
    {
        var inputs = new INPUT[4];
        inputs[0].Type = 1; inputs[0].ki.wVk = 0x11;                         // Ctrl down
        inputs[1].Type = 1; inputs[1].ki.wVk = 0x56;                         // V down
        inputs[2].Type = 1; inputs[2].ki.wVk = 0x56; inputs[2].ki.dwFlags = 0x0002; // V up
        inputs[3].Type = 1; inputs[3].ki.wVk = 0x11; inputs[3].ki.dwFlags = 0x0002; // Ctrl up
        // All four events go in one SendInput call, so they are injected back to back. Type 1
        // marks each event as keyboard input, and the returned count is not checked.
        SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
    }
}
