/*
 * Offers one row that opens the batch-rename window, plus two rows that list the name-pattern
 * variables. The first row's Data holds the trimmed query or the "__open__" marker. ExecuteAsync
 * builds the window on the dispatcher thread and, when given a path, preloads the matching files
 * before showing it.
 */
using System.Windows;
using TortaRio.Views;

namespace TortaRio.Handlers;

/// <summary>
/// 배치 파일 이름변경 핸들러.
///
/// 트리거: "batchren "
///   batchren C:\...\*.jpg         → BatchRenameWindow 열기 (절대 경로 전달 시 초기 로드)
///   batchren                      → 창 열기
/// </summary>
public class BatchRenameHandler : IActionHandler
{
    public string? Prefix => "batchren";

    public PluginMetadata Metadata => new(
        "BatchRename",
        "배치 파일 이름변경 — batchren",
        "1.0",
        "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();

        return Task.FromResult<IEnumerable<LauncherItem>>(new List<LauncherItem>
        {
            new("배치 파일 이름변경 창 열기",
                "변수 패턴 또는 정규식으로 여러 파일을 한 번에 이름변경합니다",
                Symbol: "\uE8AC",
                Data: string.IsNullOrWhiteSpace(q) ? "__open__" : q),

            new("변수: {name} 원본명 · {n} 순번 · {n:3} 세 자리 · {date} 날짜",
                "예: 보고서_{n:3}_{date}  →  보고서_001_2026-04-04.xlsx",
                Symbol: "\uE946"),

            new("변수: {ext} 확장자 · {date:yyyyMMdd} 날짜 형식 지정",
                "정규식 모드: /old_pattern/new_text/  → 패턴 일치 부분 치환",
                Symbol: "\uE946"),
        });
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // The two help rows carry no Data, so choosing them does nothing.
        if (item.Data is not string dataStr) return Task.CompletedTask;

        Application.Current.Dispatcher.Invoke(() =>
        {
            var win = new BatchRenameWindow();

            if (dataStr != "__open__" && !string.IsNullOrWhiteSpace(dataStr))
            {
                // 경로 / glob 패턴 처리
                try
                {
                    // A glob such as C:\pics\*.jpg splits into folder C:\pics and pattern *.jpg. A
                    // trailing separator leaves the pattern empty, and "*" is then used to list
                    // every file.
                    var dir     = System.IO.Path.GetDirectoryName(dataStr);
                    var pattern = System.IO.Path.GetFileName(dataStr);
                    if (!string.IsNullOrWhiteSpace(dir) && System.IO.Directory.Exists(dir))
                    {
                        var files = System.IO.Directory.GetFiles(dir, string.IsNullOrEmpty(pattern) ? "*" : pattern);
                        // Sorting with the default string comparer hands files to the window in
                        // name order.
                        Array.Sort(files);
                        win.AddFiles(files);
                    }
                }
                catch (Exception ex) { Services.LogService.Warn($"BatchRenameHandler: 초기 로드 실패 — {ex.Message}"); }
            }

            // The window is shown even when the folder is missing or loading throws; a throw is
            // only logged, so the user still gets an empty window.
            win.Show();
        });
        return Task.CompletedTask;
    }
}
