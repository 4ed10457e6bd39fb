/*
 * Answers "diff" queries with launcher items, and copies the result or runs a file-picking flow
 * when one of those items is executed. GetItemsAsync first tries to read the query as two existing
 * file paths. Otherwise it falls back to the two newest text entries of the clipboard history.
 * Either way the full diff text from BuildDiff is stored in the item's Data. ExecuteAsync copies
 * that Data to the clipboard, or, for the dialog marker item, asks for two files on the UI thread,
 * diffs them and copies the result; BuildDiff is a static function shared by all three paths.
 */
using System.IO;
using System.Text;
using TortaRio.Services;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// 텍스트/파일 비교 핸들러. 클립보드의 두 텍스트 또는 파일 경로를 비교합니다.
///
/// 키워드: diff
///
/// 사용법:
///   diff                      → 클립보드에 있는 최근 2개 텍스트 비교
///   diff file1.txt file2.txt  → 두 파일 비교
/// </summary>
public class DiffHandler : IActionHandler
{
    /// <summary>
    /// Optional; when it is null the clipboard path always reports that there is too little text.
    /// </summary>
    private readonly ClipboardHistoryService? _clipHistory;

    public DiffHandler(ClipboardHistoryService? clipHistory = null)
    {
        _clipHistory = clipHistory;
    }
    public string Prefix => "diff";

    public PluginMetadata Metadata => new(
        Id:   "Diff",
        Name: "Diff",
        Description: "텍스트/파일 비교 — diff",
        Version: "1.0",
        Author: "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var arg = query.Trim();

        // diff file1 file2
        if (!string.IsNullOrWhiteSpace(arg))
        {
            // With a count of 2, only the first space separates the tokens, so the first path must
            // not contain a space while the second may.
            var parts = arg.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Both files must exist; if either does not, control falls through to the hint or
            // clipboard checks below.
            if (parts.Length == 2 && File.Exists(parts[0]) && File.Exists(parts[1]))
            {
                try
                {
                    var textA = File.ReadAllText(parts[0]);
                    var textB = File.ReadAllText(parts[1]);
                    var diff = BuildDiff(textA, textB, Path.GetFileName(parts[0]), Path.GetFileName(parts[1]));
                    return Task.FromResult<IEnumerable<LauncherItem>>(
                    [
                        new LauncherItem($"파일 비교: {Path.GetFileName(parts[0])} ↔ {Path.GetFileName(parts[1])}",
                            $"{diff.Added}줄 추가, {diff.Removed}줄 삭제, {diff.Same}줄 동일  ·  Enter로 결과 복사",
                            Data: diff.Text, Symbol: "\uE8A5"),
                    ]);
                }
                catch (Exception ex)
                {
                    return Task.FromResult<IEnumerable<LauncherItem>>(
                    [
                        new LauncherItem($"파일 읽기 실패: {ex.Message}", "", Symbol: "\uEA39"),
                    ]);
                }
            }

            // 하나만 존재 (diff file1 file2 형태에서 file2 오타 등)
            if (parts.Length >= 1 && (File.Exists(parts[0]) || Directory.Exists(Path.GetDirectoryName(parts[0]) ?? "")))
            {
                // Reached when the first token is an existing file or lies in an existing
                // directory, so a mistyped second path gets a hint instead of a silent clipboard
                // comparison; any other query text is ignored and the clipboard is compared.
                return Task.FromResult<IEnumerable<LauncherItem>>(
                [
                    new LauncherItem("비교할 파일 2개의 경로를 입력하세요",
                        "예: diff C:\\a.txt C:\\b.txt",
                        Symbol: "\uE946"),
                ]);
            }
        }

        // 클립보드에서 최근 2개 텍스트 비교
        var history = _clipHistory?.History;
        if (history == null || history.Count < 2)
        {
            return Task.FromResult<IEnumerable<LauncherItem>>(
            [
                new LauncherItem("비교할 텍스트가 부족합니다",
                    "클립보드에 2개 이상의 텍스트를 복사하거나, diff [파일A] [파일B]로 파일 비교",
                    Symbol: "\uE946"),
            ]);
        }

        // Non-text entries are filtered out before taking two, so an image copied between two
        // texts is skipped rather than ending the search.
        var textOnly = history.Where(e => e.IsText).Take(2).ToList();
        if (textOnly.Count < 2)
        {
            return Task.FromResult<IEnumerable<LauncherItem>>(
            [
                new LauncherItem("텍스트 히스토리가 2개 미만입니다",
                    "텍스트를 2번 이상 복사하세요",
                    Symbol: "\uE946"),
            ]);
        }

        var older = textOnly[1]; // 이전
        var newer = textOnly[0]; // 최근
        // The older text is side A, so lines that appear only in the newer copy are reported with
        // "+".
        var result = BuildDiff(older.Text, newer.Text, $"이전 ({older.RelativeTime})", $"최근 ({newer.RelativeTime})");

        var items = new List<LauncherItem>
        {
            new($"클립보드 비교: +{result.Added} -{result.Removed} ={result.Same}",
                $"이전 복사 ↔ 최근 복사  ·  Enter로 결과 복사",
                Data: result.Text, Symbol: "\uE81C"),
        };

        // 차이 부분만 요약 표시 (최대 5줄)
        var diffLines = result.Text.Split('\n')
            .Where(l => l.StartsWith("+ ") || l.StartsWith("- "))
            .Take(5);
        // At the same index a "- " line is emitted before its "+ " line, so the five-line summary
        // keeps that order.
        foreach (var line in diffLines)
        {
            var icon = line.StartsWith("+ ") ? "\uE710" : "\uE711";
            items.Add(new LauncherItem(line, "", Symbol: icon));
        }

        // 파일 2개 선택 옵션 추가
        items.Add(new("파일 선택하여 비교", "파일 선택 대화 상자에서 2개의 파일을 골라 비교합니다", Data: "__FILE_DIALOG__", Symbol: "\uE8A5"));

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public async Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // 파일 선택 다이얼로그
        if (item.Data is string marker && marker == "__FILE_DIALOG__")
        {
            await Task.Delay(200, ct);
            // Invoke runs the dialogs synchronously on the UI thread; if there is no current
            // Application, nothing happens and no notification appears.
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "비교할 첫 번째 파일 선택",
                    Filter = "텍스트 파일|*.txt;*.cs;*.json;*.xml;*.md;*.csv;*.log|모든 파일|*.*",
                };
                // Cancelling either dialog ends the flow silently, without a notification.
                if (dialog.ShowDialog() != true) return;
                var file1 = dialog.FileName;

                // Reusing the same dialog keeps its filter for the second pick.
                dialog.Title = "비교할 두 번째 파일 선택";
                if (dialog.ShowDialog() != true) return;
                var file2 = dialog.FileName;

                try
                {
                    var textA = File.ReadAllText(file1);
                    var textB = File.ReadAllText(file2);
                    var result = BuildDiff(textA, textB, Path.GetFileName(file1), Path.GetFileName(file2));
                    System.Windows.Clipboard.SetText(result.Text);
                    Services.NotificationService.Notify("파일 비교 완료",
                        $"+{result.Added} -{result.Removed} ={result.Same}  ·  결과 클립보드 복사됨");
                }
                catch (Exception ex)
                {
                    Services.NotificationService.Notify("비교 실패", ex.Message);
                }
            });
            return;
        }

        // Summary lines carry no Data, so executing them does nothing.
        if (item.Data is string text && !string.IsNullOrWhiteSpace(text))
        {
            // A clipboard failure is reported instead of the success notification.
            try { System.Windows.Application.Current?.Dispatcher.Invoke(() => System.Windows.Clipboard.SetText(text)); }
            catch (Exception ex) { Services.NotificationService.Notify("비교 실패", ex.Message); return; }
            Services.NotificationService.Notify("비교 결과", "클립보드에 복사되었습니다");
        }
    }

    /// <summary>
    /// 간단한 라인 기반 diff 생성. LCS 없이 순차 비교.
    /// </summary>
    private static DiffResult BuildDiff(string textA, string textB, string labelA, string labelB)
    {
        // Splitting on '\n' and trimming '\r' handles both CRLF and LF text; a trailing newline
        // produces a final empty line.
        var linesA = textA.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
        var linesB = textB.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();

        var sb = new StringBuilder();
        sb.AppendLine($"--- {labelA}");
        sb.AppendLine($"+++ {labelB}");
        sb.AppendLine();

        // The sets test whether a line exists anywhere in the other text, regardless of its
        // position.
        var setA = new HashSet<string>(linesA);
        var setB = new HashSet<string>(linesB);

        int added = 0, removed = 0, same = 0;
        int maxLen = Math.Max(linesA.Length, linesB.Length);

        for (int i = 0; i < maxLen; i++)
        {
            // Past the end of the shorter text one side is null, which never equals a string, so
            // these indexes always take the else branch.
            var lineA = i < linesA.Length ? linesA[i] : null;
            var lineB = i < linesB.Length ? linesB[i] : null;

            if (lineA == lineB)
            {
                sb.AppendLine($"  {lineA}");
                same++;
            }
            else
            {
                // With A=[a,b] and B=[a,c], index 1 emits "- b" and "+ c". With A=[x,y] and
                // B=[y,x], index 0 emits only "  x", because each line exists in the other set,
                // and index 1 emits "  y". A reordering therefore counts as 2 unchanged, 0 added
                // and 0 removed.
                if (lineA != null && !setB.Contains(lineA))
                { sb.AppendLine($"- {lineA}"); removed++; }
                if (lineB != null && !setA.Contains(lineB))
                { sb.AppendLine($"+ {lineB}"); added++; }
                // A line that is moved rather than deleted is listed once as unchanged; the B line
                // at that index is not printed when it exists in A.
                if (lineA != null && setB.Contains(lineA) && lineA != lineB)
                { sb.AppendLine($"  {lineA}"); same++; }
            }
        }

        return new DiffResult(sb.ToString(), added, removed, same);
    }

    private record DiffResult(string Text, int Added, int Removed, int Same);
}
