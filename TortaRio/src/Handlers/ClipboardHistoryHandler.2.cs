using System.Runtime.InteropServices;
using System.Windows;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// 클립보드 히스토리 핸들러.
///
/// "#" 프리픽스 — 히스토리 검색 + 선택 시 클립보드에 복사 후 자동 Ctrl+V
///
/// 사용법:
///   # 검색어   복사 후 붙여넣은 클립보드 히스토리 생성 보기
///   #          (빈 입력) 전체 표시
///   Enter      해당 항목 클립보드에 복사 + 런처 닫고 이전 창에 Ctrl+V
/// </summary>
public class ClipboardHistoryHandler : IActionHandler
{
    private readonly ClipboardHistoryService _historyService;

    /// <summary>
    /// 클립보드 카테고리 필터 프리픽스 매핑.
    /// 입력 시작에 키워드가 있으면 해당 카테고리로 자동 필터링.
    /// 예: "#url github" → URL 카테고리 내 "github" 검색.
    ///
    /// 프리픽스가 항목 *Preview* 와 충돌해도 명령이 우선 — 예: "코드 검토 의견" 같은
    /// 일반 메모가 있어도 `#코드` 입력 시 Code 카테고리로 라우팅된다. 정확히 프리픽스만
    /// 입력하면 (예: 그냥 "코드") 해당 카테고리 전체를 보여주므로 발견성도 확보된다.
    /// </summary>
    private static readonly Dictionary<string, string> CategoryFilters =
        new(StringComparer.OrdinalIgnoreCase)
        {
            { "url",  "URL"  },
            { "코드", "코드" }, { "code", "코드" },
            { "경로", "경로" }, { "path", "경로" },
            { "핀",   "핀"   }, { "pin",  "핀"   },
        };

    public ClipboardHistoryHandler(ClipboardHistoryService historyService)
    {
        _historyService = historyService;
    }

    public string Prefix => "#";
    public PluginMetadata Metadata => new("ClipboardHistory", "클립보드 히스토리 — # 뒤에 검색어 (또는 빈 입력으로 전체 보기)", "1.0", "Northwind");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var history = _historyService.History;
        if (history.Count == 0)
        {
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem("클립보드 히스토리가 없습니다", "텍스트를 복사하면 이 곳에 기록됩니다", null, null, Symbol: "\uE81C")
            });
        }

        var q = query.Trim().ToLowerInvariant();

        // ── 카테고리 프리픽스 감지 ──
        // 입력 시작에 프리픽스를 *공백 또는 입력 끝* 으로 둘러싸여 있을 때만 명령으로 인식.
        // 예: "코드 검토", "코드" 는 명령 / "코드리뷰" 는 그대로 Preview 검색으로 처리.
        string? catFilter = null;
        foreach (var (prefix, cat) in CategoryFilters)
        {
            if (q == prefix || q.StartsWith(prefix + " "))
            {
                catFilter = cat;
                q = q.Length > prefix.Length ? q[(prefix.Length + 1)..].Trim() : "";
                break;
            }
        }

        IEnumerable<ClipboardEntry> filtered = history;

        // 카테고리 필터
        if (catFilter == "핀")
            filtered = filtered.Where(e => e.IsPinned);
        else if (catFilter != null)
            filtered = filtered.Where(e => e.Category == catFilter);

        // 키워드 필터
        if (!string.IsNullOrEmpty(q))
            filtered = filtered.Where(e => e.Preview.ToLowerInvariant().Contains(q));

        var items = filtered
            .OrderByDescending(e => e.IsPinned)    // 고정 항목 최상단
            .ThenByDescending(e => e.CopiedAt)
            .Select(e =>
            {
                var pinMark = e.IsPinned ? "📌 " : "";
                var catTag = e.Category != "일반" ? $"[{e.Category}] " : "";
                return new LauncherItem(
                    pinMark + e.Preview,
                    $"{catTag}{e.RelativeTime}  ·  {e.CopiedAt:MM/dd HH:mm}",
                    null,
                    e,
                    Symbol: e.IsPinned ? "\uE728" : e.IsText ? "\uE81C" : "\uEB9F");
            })
            .ToList();

        if (items.Count == 0)
            items.Add(new LauncherItem($"'{query}'에 해당하는 항목 없음", "#pin #url #코드 #경로 로 필터링 가능", null, null, Symbol: "\uE81C"));

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public async Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is not ClipboardEntry entry) return;

        try
        {
            // suppress: 이 함수가 SetImage/SetText 로 클립보드를 건드리는데,
            // 서비스는 복사 이벤트를 감지해 "이 항목을 맨 위로 승격"해 버린다.
            // 서비스 측 콜백을 1회 흡수해 클릭한 항목을 여기서 직접 승격시킨다.
            _historyService.SuppressNextCapture();
            _historyService.PromoteEntry(entry);

            // 이미지는 이미지로 그대로 복원.
            if (!entry.IsText && entry.Image != null)
            {
                var originalImage = ClipboardHistoryService.LoadOriginalImage(entry.OriginalImagePath);
                Clipboard.SetImage(originalImage ?? entry.Image);
                return;
            }

            if (string.IsNullOrEmpty(entry.Text)) return;

            Clipboard.SetText(entry.Text);

            var prevWindow = WindowTracker.PreviousWindow;
            if (prevWindow == nint.Zero) return;

            await Task.Delay(300, ct);

            var targetThread  = GetWindowThreadProcessId(prevWindow, out _);
            var currentThread = GetCurrentThreadId();
            AttachThreadInput(currentThread, targetThread, true);
            SetForegroundWindow(prevWindow);
            AttachThreadInput(currentThread, targetThread, false);

            await Task.Delay(100, ct);
            SendCtrlV();
        }
        catch (OperationCanceledException)
        {
            // 런처가 닫히는 등 정상 취소 — 로그 제외
        }
        catch (Exception ex)
        {
            LogService.Warn($"클립보드 히스토리 붙여넣기 실패: {ex.Message}");
        }
    }

    // ─── SendInput API — Ctrl+V 입력 ──────────

    private static void SendCtrlV()
    {
        var inputs = new INPUT[]
        {
            new() { Type = 1, ki = new KEYBDINPUT { wVk = 0x11 } },              // Ctrl down
            new() { Type = 1, ki = new KEYBDINPUT { wVk = 0x56 } },              // V down
            new() { Type = 1, ki = new KEYBDINPUT { wVk = 0x56, dwFlags = 0x2 } }, // V up
            new() { Type = 1, ki = new KEYBDINPUT { wVk = 0x11, dwFlags = 0x2 } }, // Ctrl up
        };
        SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
    }

    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hWnd);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);
    [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, [MarshalAs(UnmanagedType.Bool)] bool fAttach);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] private static extern uint SendInput(uint nInputs, [MarshalAs(UnmanagedType.LPArray)] INPUT[] pInputs, int cbSize);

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
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }
}
