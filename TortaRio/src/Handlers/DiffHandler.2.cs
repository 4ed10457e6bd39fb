/*
 * Builds line-by-line comparisons for the launcher's "diff" prefix, either of two file paths typed
 * after the prefix or of the two latest text entries in the clipboard history. GetItemsAsync runs
 * BuildDiff right away and stores the finished report text in each result's Data. ExecuteAsync
 * later copies that text to the clipboard. A sentinel Data value instead opens two file pickers on
 * the UI thread. The pickers' result is diffed, copied and announced in a notification.
 */
using System.IO;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// 텍스트/파일 비교 런처 핸들러 (prefix: "diff").
///
/// 사용법:
///   diff              → 최근 클립보드 2개 비교
///   diff C:\a.txt C:\b.txt → 파일 2개 비교
/// </summary>
public class DiffHandler : IActionHandler
{
    /// <summary>
    /// Optional, so the handler still works without a history service; when it is null the
    /// clipboard mode always reports too little text.
    /// </summary>
    private readonly ClipboardHistoryService? _clipHistory;

    public DiffHandler(ClipboardHistoryService? clipHistory = null)
    {
        _clipHistory = clipHistory;
    }

    public string? Prefix => "diff";

    public PluginMetadata Metadata => new(
        Name: "Diff",
        Description: "텍스트/파일 비교 — diff",
        Version: "1.0",
        Author: "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var args = query.Trim();

        // 두 파일 경로 입력 시 → 파일 비교
        if (!string.IsNullOrWhiteSpace(args))
        {
            // Splits at the first run of spaces only, so the first path cannot contain a space
            // while the second part keeps any spaces it has, e.g. "C:\a.txt C:\my b.txt" gives
            // "C:\a.txt" and "C:\my b.txt".
            var parts = args.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            // Both files must already exist; otherwise control falls through to the one-path hint
            // or to clipboard mode.
            if (parts.Length == 2 && File.Exists(parts[0]) && File.Exists(parts[1]))
            {
                try
                {
                    var textA = File.ReadAllText(parts[0]);
                    var textB = File.ReadAllText(parts[1]);
                    var result = BuildDiff(textA, textB, Path.GetFileName(parts[0]), Path.GetFileName(parts[1]));

                    return Task.FromResult<IEnumerable<LauncherItem>>([
                        new LauncherItem(
                            $"파일 비교: {Path.GetFileName(parts[0])} ↔ {Path.GetFileName(parts[1])}",
                            $"{result.Added}줄 추가, {result.Removed}줄 삭제, {result.Same}줄 동일  ·  Enter로 결과 복사",
                            Data: result.Text, Icon: "\uE8A5"),
                    ]);
                }
                catch (Exception ex)
                {
                    // A read error becomes a single launcher entry showing the exception message
                    // instead of failing the whole query.
                    return Task.FromResult<IEnumerable<LauncherItem>>([
                        new LauncherItem($"파일 읽기 실패: {ex.Message}", "", null, null, null, "\uEA39"),
                    ]);
                }
            }

            // 경로가 하나뿐이면 두 번째 경로 입력 안내
            if (parts.Length >= 1 && (File.Exists(parts[0]) || Directory.Exists(Path.GetDirectoryName(parts[0]) ?? "")))
            {
                // 파일이 존재하지 않더라도 경로 형태면 파일 모드 유지
                return Task.FromResult<IEnumerable<LauncherItem>>([
                    new LauncherItem("비교할 파일 2개의 경로를 입력하세요",
                        "예: diff C:\\a.txt C:\\b.txt",
                        Icon: "\uE946"),
                ]);
            }
        }

        // 클립보드 히스토리 2개 비교
        var history = _clipHistory?.History;
        // At least two history entries are needed before filtering for text, and a null service is
        // treated the same way.
        if (history is null || history.Count < 2)
        {
            return Task.FromResult<IEnumerable<LauncherItem>>([
                new LauncherItem("비교할 텍스트가 부족합니다",
                    "클립보드에 2개 이상의 텍스트를 복사하거나, diff [파일A] [파일B]로 파일 비교",
                    Icon: "\uE946"),
            ]);
        }

        // Non-text entries are skipped, so the two compared texts need not be adjacent in the
        // history.
        var textEntries = history.Where(e => e.IsText).Take(2).ToList();
        if (textEntries.Count < 2)
        {
            return Task.FromResult<IEnumerable<LauncherItem>>([
                new LauncherItem("텍스트 히스토리가 2개 미만입니다", "텍스트를 2번 이상 복사하세요", Icon: "\uE946"),
            ]);
        }

        var older = textEntries[1]; // 이전 항목
        var newer = textEntries[0]; // 최근 항목
        // Older text is side A and newer is side B, so "+" lines are ones new in the latest copy.
        var diffResult = BuildDiff(older.Text, newer.Text, $"이전 ({older.RelativeTime})", $"최근 ({newer.RelativeTime})");

        var items = new List<LauncherItem>
        {
            new($"클립보드 비교: +{diffResult.Added} -{diffResult.Removed} ={diffResult.Same}",
                $"이전 복사 ↔ 최근 복사  ·  Enter로 결과 복사",
                Data: diffResult.Text, Icon: "\uE81C"),
        };

        // diff 미리보기 (변경된 줄만 최대 5줄)
        var changes = diffResult.Text.Split('\n')
            .Where(l => l.StartsWith("+ ") || l.StartsWith("- "))
            .Take(5);

        // Preview rows reuse the report lines as titles and carry no Data, so executing one does
        // nothing.
        foreach (var line in changes)
        {
            var icon = line.StartsWith("+ ") ? "\uE710" : "\uE711";
            items.Add(new LauncherItem(line, "", Icon: icon));
        }

        // 파일 비교 안내
        items.Add(new LauncherItem("파일 선택하여 비교", "파일 선택 대화 상자에서 2개의 파일을 골라 비교합니다",
            Data: "__FILE_DIALOG__", Icon: "\uE8A5"));

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public async Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Items without string Data, such as the preview rows, are ignored.
        if (item.Data is not string text) return;

        // 파일 대화 상자 요청
        if (text == "__FILE_DIALOG__")
        {
            await Task.Delay(200, ct); // 런처 닫기 대기
            // The dialogs and clipboard need the WPF UI thread, and Invoke blocks this method
            // until both dialogs are closed.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "비교할 첫 번째 파일 선택",
                    Filter = "텍스트 파일|*.txt;*.cs;*.json;*.xml;*.md;*.csv;*.log|모든 파일|*.*",
                };

                // Cancelling either dialog ends the action silently with no notification.
                if (dlg.ShowDialog() != true) return;
                var fileA = dlg.FileName;

                // The same dialog object is reused for the second pick, keeping its filter.
                dlg.Title = "비교할 두 번째 파일 선택";
                if (dlg.ShowDialog() != true) return;
                var fileB = dlg.FileName;

                try
                {
                    var textA = File.ReadAllText(fileA);
                    var textB = File.ReadAllText(fileB);
                    var result = BuildDiff(textA, textB, Path.GetFileName(fileA), Path.GetFileName(fileB));
                    Clipboard.SetText(result.Text);
                    NotificationService.Notify("파일 비교 완료", $"+{result.Added} -{result.Removed} ={result.Same}  ·  결과 클립보드 복사됨");
                }
                catch (Exception ex)
                {
                    NotificationService.Notify("비교 실패", ex.Message);
                }
            });
            return;
        }

        // 일반 결과 클립보드 복사
        if (!string.IsNullOrWhiteSpace(text))
        {
            try
            {
                // Clipboard access is marshalled to the UI thread because this method may run
                // elsewhere after the await.
                Application.Current?.Dispatcher.Invoke(() => Clipboard.SetText(text));
                NotificationService.Notify("비교 결과", "클립보드에 복사되었습니다");
            }
            catch (Exception ex)
            {
                NotificationService.Notify("비교 실패", ex.Message);
            }
        }
    }

    private record DiffResult(string Text, int Added, int Removed, int Same);

    /// <summary>간이 라인 기반 diff (LCS 기반이 아닌 줄 단위 비교).</summary>
    private static DiffResult BuildDiff(string textA, string textB, string labelA, string labelB)
    {
        // Splitting on '\n' and trimming '\r' lets CRLF and LF texts compare equal line for line.
        var linesA = textA.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
        var linesB = textB.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();

        // 간이 비교: 각 라인 중 A에만 있는 것 = 삭제, B에만 있는 것 = 추가
        var setA = new HashSet<string>(linesA);
        // The sets answer "does this line occur anywhere on the other side", ignoring position and
        // repeat count.
        var setB = new HashSet<string>(linesB);

        var sb = new StringBuilder();
        sb.AppendLine($"--- {labelA}");
        sb.AppendLine($"+++ {labelB}");
        sb.AppendLine();

        int added = 0, removed = 0, same = 0;
        // Walks both arrays by index up to the longer length; past the end the shorter side yields
        // null, which never equals a real line.
        int maxLen = Math.Max(linesA.Length, linesB.Length);

        // 순서대로 비교
        for (int i = 0; i < maxLen; i++)
        {
            var lineA = i < linesA.Length ? linesA[i] : null;
            var lineB = i < linesB.Length ? linesB[i] : null;

            if (lineA == lineB)
            {
                sb.AppendLine($"  {lineA}");
                same++;
            }
            else
            {
                // Example A="a\nb\nc", B="a\nc\nd": at index 1, "b" is absent from B so it prints
                // "- b", and "c" exists in A so no "+" is printed.
                if (lineA != null && !setB.Contains(lineA))
                {
                    sb.AppendLine($"- {lineA}");
                    removed++;
                }
                if (lineB != null && !setA.Contains(lineB))
                {
                    sb.AppendLine($"+ {lineB}");
                    added++;
                }
                // At index 2 of that example, "c" exists in B, so it prints as unchanged after "+
                // d", giving totals +1 -1 =2.
                if (lineA != null && setB.Contains(lineA) && lineA != lineB)
                {
                    sb.AppendLine($"  {lineA}");
                    same++;
                }
            }
        }

        return new DiffResult(sb.ToString(), added, removed, same);
    }
}
