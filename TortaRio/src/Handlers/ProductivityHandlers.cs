/*
 * Turns launcher queries into actions for three prefixes. "?!" sends a page or search term to the
 * language model and copies the answer to the clipboard. "win" lists visible top-level windows
 * from Win32 enumeration and brings the chosen handle to the front. "~" lists, saves, deletes,
 * renames and restores window-layout profiles through the context manager. Each handler builds
 * items in GetItemsAsync and stores what ExecuteAsync needs in the item's Data: a (mode, value)
 * tuple, a window handle, or a WorkspaceAction record. ExecuteAsync ignores any other Data.
 */
using System.Windows;
using TortaRio.Core;
using TortaRio.Models;
using TortaRio.SDK;
using TortaRio.Services;
using TortaRio.Views;

using System.Windows.Threading;

namespace TortaRio.Handlers;

// ─── WebSearchSummaryHandler ─────────────────────────────────────────────

/// <summary>
/// 웹 검색 AI 요약: "?! <URL or 검색어>"
/// URL → ContentExtractor로 내용 추출 → AI 요약
/// 검색어 → AI에 직접 질문 → 답변 반환
/// </summary>
public class WebSearchSummaryHandler : IActionHandler
{
    private readonly SettingsService _settings;
    private readonly LlmService _llm;

    public string Prefix => "?!";
    public PluginMetadata Metadata => new("WebSearchSummary", "웹 검색 AI 요약 — ?! 뒤에 검색어 또는 URL 입력", "1.0", "AX");

    public WebSearchSummaryHandler(SettingsService settings, LlmService llm)
    {
        _settings = settings;
        _llm = llm;
    }

    /// <summary>
    /// Both GetItemsAsync and ExecuteAsync check this, so turning AI off or internal mode on
    /// between listing and Enter stops the request.
    /// </summary>
    private bool IsAvailable => _settings.Settings.AiEnabled && !_settings.Settings.InternalModeEnabled;

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        if (!IsAvailable)
            return Task.FromResult(Enumerable.Empty<LauncherItem>());

        // An empty query shows one hint item with null Data, and ExecuteAsync drops that item at
        // its null check.
        if (string.IsNullOrWhiteSpace(query))
        {
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem(
                    "웹 검색 AI 요약",
                    "?! [검색어 또는 URL]  — AI가 검색 결과를 요약합니다",
                    null, null, null, "\uE82F"),
            });
        }

        var q = query.Trim();
        // Without a scheme, a single token containing a dot and longer than four characters counts
        // as a URL. "example.com" (11 characters) is a URL, while "a.bc" (4 characters) and
        // "node.js docs" (has a space) become search terms.
        bool isUrl = q.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                  || q.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                  || (!q.Contains(' ') && q.Contains('.') && q.Length > 4);

        if (isUrl)
        {
            string url = q.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                      || q.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? q : "https://" + q;
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem(
                    $"AI 요약: {q}",
                    "Enter → 페이지 내용을 AI가 요약하여 클립보드에 복사",
                    null, ("url", url), null, "\uE82F"),
            });
        }
        else
        {
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem(
                    $"AI 요약: '{q}'",
                    "Enter → 검색어에 대한 AI 답변 생성 후 클립보드에 복사",
                    null, ("query", q), null, "\uE82F"),
            });
        }
    }

    public async Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (!IsAvailable) return;

        // The boxed tuple is unpacked by its element types, so Data of any other shape yields null
        // and the method returns.
        var data = item.Data as (string Mode, string Value)?;
        if (data == null || data.Value.Mode == null || data.Value.Value == null) return;

        string prompt;
        if (data.Value.Mode == "url")
        {
            // 웹 페이지 내용 추출 후 요약
            var content = await ContentExtractor.ExtractAsync(data.Value.Value, maxChars: 3000, ct);
            prompt = $"다음 웹 페이지 내용을 핵심 위주로 한국어로 요약해주세요 ({data.Value.Value}):\n\n{content}";
        }
        else if (data.Value.Mode == "query")
        {
            var q = data.Value.Value;
            // The term is sent without page content, so the answer draws only on the model itself.
            prompt = $"'{q}'에 대해 최신 정보를 바탕으로 핵심을 간결하게 설명해주세요.";
        }
        else
        {
            return;
        }

        try
        {
            var messages = new List<ChatMessage>
            {
                new() { Role = "system", Content = "당신은 정보를 간결하게 요약하는 전문 어시스턴트입니다. 핵심만 추려 명확하게 전달하세요." },
                new() { Role = "user", Content = prompt },
            };

            string result = await _llm.SendAsync(messages, ct);
            // An empty or whitespace reply leaves the clipboard untouched and shows no
            // notification.
            if (!string.IsNullOrWhiteSpace(result))
            {
                // Clipboard and notification calls are marshalled to the WPF dispatcher because
                // the awaits above may resume off the UI thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Clipboard.SetText(result);
                    NotificationService.Notify("AI 요약 완료", "결과가 클립보드에 복사되었습니다.");
                });
            }
        }
        catch (Exception ex)
        {
            // Only the message is logged, and the user gets no notification on failure.
            LogService.Warn($"웹 검색 AI 요약 실패: {ex.Message}");
        }
    }
}


// ─── WindowSwitchHandler ─────────────────────────────────────────────────

/// <summary>
/// 윈도우 포커스 스위처: "win" 프리픽스
/// 현재 열린 창 목록 표시 → 선택 시 해당 창으로 즉시 포커스 전환
/// </summary>
public class WindowSwitchHandler : IActionHandler
{
    public string Prefix => "win";
    public PluginMetadata Metadata => new("WindowSwitch", "윈도우 포커스 스위처 — win", "1.0", "AX");

    // ─── Win32 ────────────────────────────────────────────────────────────

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, nint lParam);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hWnd);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int GetWindowTextLength(nint hWnd);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int GetWindowText(nint hWnd, System.Text.StringBuilder lpString, int nMaxCount);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool IsIconic(nint hWnd);

    /// <summary>
    /// ShowWindow command that restores a minimized window to its previous size and position.
    /// </summary>
    private const int SW_RESTORE = 9;

    private delegate bool EnumWindowsProc(nint hWnd, nint lParam);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint GetShellWindow();

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // With an empty query, every window from GetOpenWindows is listed; otherwise the list is
        // filtered case-insensitively on title or process name.
        var q = query.Trim();
        var windows = GetOpenWindows();

        if (!string.IsNullOrWhiteSpace(q))
            windows = windows.Where(w =>
                w.Title.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                w.ProcessName.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();

        if (!windows.Any())
        {
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem(
                    string.IsNullOrWhiteSpace(q) ? "열린 창이 없습니다" : $"'{q}'에 해당하는 창 없음",
                    "win 뒤에 프로세스명 또는 창 제목 입력",
                    null, null, null, "\uE946")
            });
        }

        // At most 15 windows become items. A title longer than 60 characters is cut to its first
        // 57 plus an ellipsis, so an 80-character title shows as 58 characters.
        var items = windows.Take(15).Select(w => new LauncherItem(
            w.Title.Length > 60 ? w.Title[..57] + "…" : w.Title,
            $"{w.ProcessName}  ·  {(w.IsMinimized ? "[최소화됨]  ·  " : "")}Enter → 전환",
            null, w.Handle, null, "\uE7F4")).ToList();

        // 창 개수 헤더
        items.Insert(0, new LauncherItem(
            $"열린 창 {windows.Count}개", "Enter → 해당 창으로 즉시 전환",
            null, null, null, "\uE946"));

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // A minimized window is restored first, because bringing it to the foreground alone would
        // leave it iconic.
        if (item.Data is nint hWnd && hWnd != IntPtr.Zero)
        {
            if (IsIconic(hWnd))
                ShowWindow(hWnd, SW_RESTORE);
            SetForegroundWindow(hWnd);
        }
        return Task.CompletedTask;
    }

    private record WindowInfo(nint Handle, string Title, string ProcessName, bool IsMinimized);

    /// <summary>
    /// Builds a fresh snapshot on every call. The callback returns true in every branch, so
    /// enumeration always runs through all top-level windows and skipped ones are simply not added.
    /// </summary>
    private static List<WindowInfo> GetOpenWindows()
    {
        var result = new List<WindowInfo>();
        nint shellWnd = GetShellWindow();
        var currentProcessName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;

        EnumWindows((hWnd, _) =>
        {
            // The shell's desktop window is visible and titled, so it has to be excluded
            // explicitly.
            if (hWnd == shellWnd) return true;
            if (!IsWindowVisible(hWnd)) return true;

            int len = GetWindowTextLength(hWnd);
            // Untitled windows are skipped before any buffer is allocated.
            if (len == 0) return true;

            // One extra character of capacity leaves room for the terminator GetWindowText writes,
            // so the full title of len characters fits.
            var sb = new System.Text.StringBuilder(len + 1);
            GetWindowText(hWnd, sb, sb.Capacity);
            var title = sb.ToString();

            // 프로세스명 얻기
            string processName = "";
            try
            {
                GetWindowThreadProcessId(hWnd, out uint pid);
                // If the process has exited or cannot be opened, the exception is swallowed and
                // the window is kept with an empty process name.
                processName = System.Diagnostics.Process.GetProcessById((int)pid).ProcessName;
            }
            catch { }

            // 자기 자신(AX Commander) 창은 제외
            if (processName == currentProcessName) return true;

            // 시스템 창/숨김창 제외
            var skip = new[] { "ApplicationFrameHost", "ShellExperienceHost", "SearchHost",
                               "StartMenuExperienceHost", "TextInputHost" };
            // Windows owned by these host processes are left out of the list by exact process
            // name.
            if (skip.Contains(processName)) return true;

            result.Add(new WindowInfo(hWnd, title, processName, IsIconic(hWnd)));
            return true;
        }, nint.Zero);

        return result;
    }
}

// ─── WorkspaceHandler ───────────────────────────────────────────────────

public class WorkspaceHandler : IActionHandler
{
    private readonly ContextManager _context;
    private readonly SettingsService _settings;

    public string Prefix => "~";
    public PluginMetadata Metadata => new("workspace", "워크스페이스", "1.0", "AX");

    public WorkspaceHandler(ContextManager context, SettingsService settings)
    {
        _context = context;
        _settings = settings;
    }

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // Tokens split on single spaces with empties removed, so profile names taken from parts
        // cannot contain spaces: "save my work" saves as "my".
        var parts = query.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);

        if (parts.Length == 0 || string.IsNullOrEmpty(query))
        {
            // With no query, every saved profile is listed with its window count and creation
            // time.
            var profiles = _settings.Settings.Profiles
                .Select(p => new LauncherItem(
                    $"~{p.Name}", $"{p.Windows.Count}개 창  |  {p.CreatedAt:MM/dd HH:mm}", null,
                    new WorkspaceAction(WorkspaceActionType.Restore, p.Name), null, "\uE8A1")).ToList();

            if (profiles.Count == 0)
                profiles.Add(new LauncherItem("저장된 프로필 없음", "~save <이름> 으로 현재 배치를 저장하세요", null, null, null, "\uE946"));

            return Task.FromResult<IEnumerable<LauncherItem>>(profiles);
        }

        var cmd = parts[0].ToLowerInvariant();

        if (cmd == "save")
        {
            // "save" with no name saves under "default", overwriting or adding according to
            // CaptureProfile.
            var name = parts.Length > 1 ? parts[1] : "default";
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem($"현재 창 배치를 '{name}'으로 저장", "Enter로 확인", null,
                    new WorkspaceAction(WorkspaceActionType.Save, name), null, "\uE74E")
            });
        }

        // "delete" and "rename" need their names, so "delete" alone or "rename a" fall through to
        // the profile search with the raw query text.
        if (cmd == "delete" && parts.Length > 1)
        {
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem($"프로필 '{parts[1]}' 삭제", "Enter로 확인 (되돌릴 수 없습니다)", null,
                    new WorkspaceAction(WorkspaceActionType.Delete, parts[1]), null, "\uE74D")
            });
        }

        if (cmd == "rename" && parts.Length > 2)
        {
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem($"프로필 '{parts[1]}' → '{parts[2]}'로 이름 변경", "Enter로 확인", null,
                    new WorkspaceAction(WorkspaceActionType.Rename, parts[1], parts[2]), null, "\uE8AC")
            });
        }

        // 프로필 검색
        var matches = _settings.Settings.Profiles
            .Where(p => p.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
            .Select(p => new LauncherItem(
                $"~{p.Name} 복원", $"{p.Windows.Count}개 창  |  {p.CreatedAt:MM/dd HH:mm}", null,
                new WorkspaceAction(WorkspaceActionType.Restore, p.Name), null, "\uE72C"));

        return Task.FromResult(matches);
    }

    public async Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is not WorkspaceAction action) return;

        switch (action.Type)
        {
            case WorkspaceActionType.Restore:
                // Restore awaits the context manager and only logs its result message; nothing is
                // shown to the user.
                var result = await _context.RestoreProfileAsync(action.Name, ct);
                LogService.Info($"복원 결과: {result.Message}");
                break;
            case WorkspaceActionType.Save:
                _context.CaptureProfile(action.Name);
                break;
            case WorkspaceActionType.Delete:
                _context.DeleteProfile(action.Name);
                break;
            case WorkspaceActionType.Rename:
                // Rename items are always built with a new name, so this check only guards records
                // created elsewhere.
                if (action.NewName != null)
                    _context.RenameProfile(action.Name, action.NewName);
                break;
        }
    }
}

/// <summary>
/// Carries the chosen workspace command from GetItemsAsync to ExecuteAsync; NewName is set only for
/// Rename.
/// </summary>
public record WorkspaceAction(WorkspaceActionType Type, string Name, string? NewName = null);

public enum WorkspaceActionType { Save, Restore, Delete, Rename }
