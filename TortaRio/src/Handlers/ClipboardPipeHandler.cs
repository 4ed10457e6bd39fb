/*
 * Applies a chain of named text filters to the current clipboard text and offers the result for
 * copying back. On empty input GetItemsAsync lists the filters. Otherwise it splits the query on
 * '>' into stages, rejects unknown names, reads the clipboard text on the UI thread, feeds each
 * stage the previous stage's output and shows a shortened preview. The full result travels in the
 * item's Data. ExecuteAsync only writes that string to the clipboard and posts a notification, so
 * the transforms run on each query, not on execute.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// 클립보드 파이프라인 핸들러 — 클립보드 텍스트에 변환 체인을 적용하여 결과를 클립보드에 삽입합니다.
/// 키워드: pipe
///
/// 사용법:
///   pipe upper                  → 대문자 변환
///   pipe trim                   → 앞뒤 공백 제거
///   pipe b64e                   → Base64 인코딩
///   pipe upper > trim > b64e    → 체인 연속 적용
///   pipe                        → 가능한 파이프라인 명령 목록
/// </summary>
public class ClipboardPipeHandler : IActionHandler
{
    public string Prefix => "pipe";

    public PluginMetadata Metadata => new PluginMetadata(
        Id:   "ClipboardPipe",
        Name: "ClipboardPipe",
        Description: "클립보드 파이프라인 — pipe",
        Version: "1.0",
        Author: "AX");

    // 지원 필터 정의 (이름 → 설명, 변환 함수)
    private static readonly Dictionary<string, (string Description, Func<string, string> Transform)> Filters = new(StringComparer.OrdinalIgnoreCase)
    {
        ["upper"]    = ("대문자 변환",       s => s.ToUpperInvariant()),
        ["lower"]    = ("소문자 변환",       s => s.ToLowerInvariant()),
        ["trim"]     = ("앞뒤 공백 제거",    s => s.Trim()),
        ["trimall"]  = ("모든 공백 제거",    s => Regex.Replace(s, @"\s+", "", RegexOptions.None, TimeSpan.FromSeconds(1))),
        ["sort"]     = ("줄 정렬 (오름차순)", s => string.Join("\n", s.Split('\n').Order())),
        ["sortd"]    = ("줄 정렬 (내림차순)", s => string.Join("\n", s.Split('\n').OrderDescending())),
        ["unique"]   = ("중복 줄 제거",     s => string.Join("\n", s.Split('\n').Distinct())),
        ["reverse"]  = ("줄 순서 뒤집기",   s => string.Join("\n", Enumerable.Reverse(s.Split('\n')))),
        ["number"]   = ("줄번호 추가",      s => string.Join("\n", s.Split('\n').Select((l, i) => $"{i + 1}. {l}"))),
        ["quote"]    = ("각 줄 따옴표 감싸기", s => string.Join("\n", s.Split('\n').Select(l => $"\"{l}\""))),
        ["b64e"]     = ("Base64 인코딩",     s => Convert.ToBase64String(Encoding.UTF8.GetBytes(s))),
        ["b64d"]     = ("Base64 디코딩",     s => Encoding.UTF8.GetString(Convert.FromBase64String(s.Trim()))),
        ["urle"]     = ("URL 인코딩",        s => Uri.EscapeDataString(s)),
        ["urld"]     = ("URL 디코딩",        s => Uri.UnescapeDataString(s)),
        ["md"]       = ("마크다운 제거",     s => Regex.Replace(s, @"[#*_`~\[\]()]", "", RegexOptions.None, TimeSpan.FromSeconds(1))),
        ["lines"]    = ("빈 줄 제거",        s => string.Join("\n", s.Split('\n').Where(l => !string.IsNullOrWhiteSpace(l)))),
        ["count"]    = ("글자/단어/줄 수",   s => $"글자: {s.Length}  단어: {s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length}  줄: {s.Split('\n').Length}"),
        ["csv"]      = ("CSV → 탭 변환",    s => s.Replace(',', '\t')),
        ["tab"]      = ("탭 → CSV 변환",    s => s.Replace('\t', ',')),
    };

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var trimmed = query.Trim();

        if (string.IsNullOrWhiteSpace(trimmed))
        {
            // Empty input lists every filter in dictionary insertion order, with the usage header
            // inserted at the top.
            var items = Filters.Select(kv => new LauncherItem(
                kv.Key,
                kv.Value.Description,
                null, null, null, "\uE77F"))
                .ToList();
            items.Insert(0, new LauncherItem("클립보드 파이프라인", "필터를 > 로 연결: pipe upper > trim > b64e", null, null, null, "\uE946"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 파이프라인 파싱
        var stages = trimmed.Split('>').Select(s => s.Trim()).Where(s => !string.IsNullOrEmpty(s)).ToArray();
        // Filter names match case-insensitively because Filters uses OrdinalIgnoreCase, so "UPPER
        // > Trim" is valid. Empty pieces are dropped, so "upper >> trim >" yields the stages upper
        // and trim. Any unknown stage stops the run before the clipboard is read.
        var unknownFilters = stages.Where(s => !Filters.ContainsKey(s)).ToArray();
        if (unknownFilters.Length > 0)
        {
            // The hint names only the first ten filters.
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem($"알 수 없는 필터: {string.Join(", ", unknownFilters)}",
                    $"사용 가능: {string.Join(", ", Filters.Keys.Take(10))} ...", null, null, null, "\uE7BA")
            });
        }

        // 클립보드 텍스트 읽기
        string? clipText = null;
        try
        {
            // WPF clipboard access needs the UI thread, so both calls go through the dispatcher.
            // Without an application, or on any exception, clipText stays null and the no-text
            // item is shown.
            if (Application.Current?.Dispatcher.Invoke(() => System.Windows.Clipboard.ContainsText()) == true)
                clipText = Application.Current.Dispatcher.Invoke(() => System.Windows.Clipboard.GetText());
        }
        catch (Exception) { /* suppressed */ }

        if (string.IsNullOrEmpty(clipText))
        {
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem("클립보드에 텍스트가 없습니다", "텍스트를 복사한 후 시도하세요", null, null, null, "\uE7BA")
            });
        }

        // 파이프라인 적용
        var result = clipText;
        var appliedFilters = new List<string>();
        // A throwing transform, such as b64d on non-Base64 text or a regex that exceeds its
        // one-second timeout, aborts the whole chain and yields a single error item.
        try
        {
            // Example: clipboard " ab " with "upper > trim > b64e" becomes " AB ", then "AB", then
            // the Base64 of its UTF-8 bytes.
            foreach (var stage in stages)
            {
                result = Filters[stage].Transform(result);
                appliedFilters.Add(Filters[stage].Description);
            }
        }
        catch (Exception ex)
        {
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem($"파이프라인 실행 오류: {ex.Message}", "입력 데이터를 확인하세요", null, null, null, "\uEA39")
            });
        }

        // 결과 미리보기 (최대 100자)
        var preview = result.Length > 100 ? result[..97] + "…" : result;
        // A result over 100 characters keeps its first 97 characters plus an ellipsis, so a
        // 150-character result shows 98. Line breaks become ↵ so the preview stays on one line.
        preview = preview.Replace("\r\n", "↵ ").Replace("\n", "↵ ");

        // Data holds the full, untruncated result, which ExecuteAsync copies.
        return Task.FromResult<IEnumerable<LauncherItem>>(new[]
        {
            new LauncherItem(
                $"[{string.Join(" → ", stages)}] 결과 적용",
                $"{preview}  ·  Enter로 클립보드 복사",
                null, result, null, "\uE77F")
        });
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Only items from a successful run carry a string in Data; the list and error items carry
        // null and are ignored.
        if (item.Data is string result)
        {
            try
            {
                Application.Current?.Dispatcher.Invoke(() => System.Windows.Clipboard.SetText(result));
                NotificationService.Notify("파이프라인 완료", "변환 결과가 클립보드에 복사되었습니다");
            }
            catch (Exception) { NotificationService.Notify("파이프라인 완료", "변환 결과를 클립보드에 복사하지 못했습니다"); }
        }
        return Task.CompletedTask;
    }
}
