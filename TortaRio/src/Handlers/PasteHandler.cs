/*
 * Offers clipboard-history text entries under the "paste" prefix and pastes one or several of
 * them, in a chosen order, into the window that was in front before the launcher. GetItemsAsync
 * turns the query into items whose Data carries either ("single", text) or ("seq", list of texts).
 * ExecuteAsync matches those tuples and passes the texts to PasteTexts, which restores the
 * previous window once, then sets the clipboard and sends a paste for each text in turn.
 */
using TortaRio.SDK;
using System.Windows;
using TortaRio.Services;

namespace TortaRio.Handlers;

// ─── SDK 기반 클립보드 붙여넣기 ────────────────────────────────────────────
public class PasteHandler : IActionHandler
{
    /// <summary>
    /// History source; entries are read from it for listing, and SuppressNextCapture is called on
    /// it before each clipboard write.
    /// </summary>
    private readonly ClipboardHistoryService _history;

    public string Prefix => "paste";
    public PluginMetadata Metadata =>
        new("순차 붙여넣기", "클립보드 히스토리를 순서대로 붙여넣기 (Paste Sequentially)", "1.0", "AX");

    public PasteHandler(ClipboardHistoryService historyService)
    {
        _history = historyService;
    }

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q       = query.Trim();
        var results = new List<LauncherItem>();
        // Only text entries with non-empty text count, and every number shown (#1, #2, …) is a
        // 1-based position in this filtered list, not in the full history.
        var allList = _history.History.Where(e => e.IsText && string.IsNullOrEmpty(e.Text) == false).ToList();

        if (allList.Count == 0)
        {
            results.Add(new LauncherItem(
                "클립보드 히스토리가 비어 있습니다",
                "텍스트를 복사하면 사용할 수 있습니다",
                null, null, null, "\uE77F"));
            return Task.FromResult<IEnumerable<LauncherItem>>(results);
        }

        // 번호 파싱: "paste 1 3 5" → 번호 [1, 3, 5]
        if (string.IsNullOrWhiteSpace(q) == false && q != "all")
        {
            // Tokens that are not integers or fall outside 1..allList.Count are dropped silently,
            // while duplicates are kept, so with five entries "3 1 9 1" yields [3, 1, 1]; if
            // nothing survives, the query falls through to the later branches.
            var parts   = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var indices = new List<int>();
            foreach (var part in parts)
            {
                if (int.TryParse(part, out var n) && n >= 1 && n <= allList.Count)
                    indices.Add(n);
            }

            if (indices.Count > 0)
            {
                // 선택된 항목 미리보기
                var preview = string.Join(" · ", indices.Select(i => $"#{i}"));
                // Texts follow the typed order, so "3 1" pastes entry #3 before #1; combined is
                // their summed character count.
                var texts   = indices.Select(i => allList[i - 1].Text ?? "").ToList();
                var combined = texts.Sum(t => t.Length);
                results.Add(new LauncherItem(
                    $"순차 붙여넣기: {preview}",
                    $"{indices.Count}개 항목 · 총 {combined}자 · Enter로 순서대로 붙여넣기",
                    null,
                    ("seq", texts),
                    null, "\uE77F"));

                // 순서대로 항목 미리보기
                for (int i = 0; i < indices.Count; i++)
                {
                    var e = allList[indices[i] - 1];
                    results.Add(new LauncherItem(
                        $"  {i+1}. #{indices[i]}: {Truncate(e.Preview, 60)}",
                        e.RelativeTime, null, null, null, "\uE81C"));
                }
                return Task.FromResult<IEnumerable<LauncherItem>>(results);
            }
        }

        // "all" → 전체 순차
        if (q.Equals("all", StringComparison.OrdinalIgnoreCase))
        {
            // Also reached by "ALL" or "All", since the earlier check is case-sensitive and such
            // input parses no numbers and falls through; at most the first 20 entries are taken,
            // in list order.
            var allTexts = allList.Take(20).Select(e => e.Text ?? "").ToList();
            results.Add(new LauncherItem(
                $"전체 순차 붙여넣기 ({allTexts.Count}개)",
                $"Enter로 최근 {allTexts.Count}개 항목을 순서대로 붙여넣기",
                null,
                ("seq", allTexts),
                null, "\uE77F"));
            return Task.FromResult<IEnumerable<LauncherItem>>(results);
        }

        // 일반 리스트 표시
        results.Add(new LauncherItem(
            "순차 붙여넣기 번호를 입력하세요",
            "예: paste 3 1 5 · paste all",
            null, null, null, "\uE77F"));

        // Without a selection, up to 15 entries are listed, each with a single-text payload so
        // Enter pastes just that one.
        for (int i = 0; i < Math.Min(allList.Count, 15); i++)
        {
            var e  = allList[i];
            var pc = e.IsPinned ? "📌 " : "";
            results.Add(new LauncherItem(
                $"  #{i+1}  {pc}{Truncate(e.Preview, 50)}",
                $"{e.RelativeTime}  ·  {e.CopiedAt:MM/dd HH:mm}",
                null,
                ("single", e.Text ?? ""),
                null, "\uE81C"));
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(results);
    }

    public async Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Data is matched by its tag; header rows and others with null Data do nothing.
        if (item.Data is ("single", string text))
        {
            await PasteTexts(new List<string> { text }, ct);
            return;
        }
        if (item.Data is ("seq", List<string> texts))
            await PasteTexts(texts, ct);
    }

    private async Task PasteTexts(List<string> texts, CancellationToken ct)
    {
        if (texts.Count == 0) return;

        try
        {
            var prevWindow = WindowTracker.PreviousWindow;
            // With no recorded previous window, or when RestoreWindowAsync returns false, nothing
            // is pasted and no notification is shown.
            if (prevWindow == IntPtr.Zero) return;

            _history.SuppressNextCapture();
            if (await ForegroundPasteHelper.RestoreWindowAsync(prevWindow, ct, 260, 60, 4) == false)
                return;

            foreach (var text in texts)
            {
                // Cancellation stops before the next item; cancellation thrown by the delays or
                // helpers is caught below without a notification.
                if (ct.IsCancellationRequested) break;

                _history.SuppressNextCapture();
                // The clipboard is set through the WPF dispatcher because clipboard access must
                // run on the UI thread.
                Application.Current.Dispatcher.Invoke(() =>
                    System.Windows.Clipboard.SetText(text));

                await Task.Delay(50, ct);
                await ForegroundPasteHelper.PasteClipboardAsync(prevWindow, ct, 0);
                await Task.Delay(200, ct); // 항목 간 대기
            }

            NotificationService.Notify("paste", $"{texts.Count}개 항목 붙여넣기 완료");
        }
        catch (OperationCanceledException) { /* 정상 */ }
        catch (Exception ex)
        {
            NotificationService.Notify("paste", $"붙여넣기 실패: {ex.Message}");
        }
    }

    /// <summary>
    /// Cuts to max characters and appends an ellipsis, e.g. Truncate("abcdef", 3) gives "abc…";
    /// shorter strings are returned unchanged.
    /// </summary>
    private static string Truncate(string s, int max) =>
        s.Length > max ? s[..max] + "…" : s;
}
