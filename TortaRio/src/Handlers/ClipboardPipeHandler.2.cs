/*
 * Runs the clipboard text through a chain of named text filters typed after the prefix and
 * separated by '>'. GetItemsAsync parses the chain and rejects unknown names. It then reads the
 * clipboard on the WPF dispatcher, applies each filter in order and returns one item that carries
 * the final text plus a shortened preview. ExecuteAsync later takes that text from the chosen item
 * and writes it back to the clipboard. The static filter table drives both the catalogue listing
 * and execution.
 */
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// 클립보드 파이프라인 핸들러.
/// "pipe" 프리픽스로 클립보드 텍스트를 여러 변환 단계로 처리합니다.
///
/// 사용법:
///   pipe upper > trim        → 대문자 변환 후 앞뒤 공백 제거
///   pipe urle > b64e        → URL 인코딩 후 Base64 인코딩
///   pipe unique > sort > lines → 중복 제거 → 정렬 → 빈 줄 제거
///
/// 사용 가능한 필터:
///   upper, lower, trim, trimall, sort, sortd, unique,
///   reverse, number, quote, b64e, b64d, urle, urld,
///   md, lines, count, csv, tab
/// </summary>
public class ClipboardPipeHandler : IActionHandler
{
    public string Prefix => "pipe";
    public PluginMetadata Metadata => new("ClipboardPipe", "클립보드 파이프라인 — pipe", "1.0", "AX");

    // 사용 가능한 필터 목록 (name → 설명, 변환 함수)
    private static readonly Dictionary<string, (string Desc, Func<string, string> Fn)> Filters = new(StringComparer.OrdinalIgnoreCase)
    {
        ["upper"]   = ("대문자 변환",      s => s.ToUpperInvariant()),
        ["lower"]   = ("소문자 변환",      s => s.ToLowerInvariant()),
        ["trim"]    = ("앞뒤 공백 제거",   s => s.Trim()),
        ["trimall"] = ("모든 공백 제거",   s => System.Text.RegularExpressions.Regex.Replace(s, @"\s+", "", System.Text.RegularExpressions.RegexOptions.None, TimeSpan.FromSeconds(1))),
        ["sort"]    = ("줄 정렬 (오름차순)", s => string.Join("\n", s.Split('\n').Order())),
        ["sortd"]   = ("줄 정렬 (내림차순)", s => string.Join("\n", s.Split('\n').OrderDescending())),
        ["unique"]  = ("중복 줄 제거",     s => string.Join("\n", s.Split('\n').Distinct())),
        ["reverse"] = ("줄 순서 뒤집기",   s => string.Join("\n", s.Split('\n').Reverse())),
        ["number"]  = ("줄번호 추가",       s => string.Join("\n", s.Split('\n').Select((l, i) => $"{i+1}. {l}"))),
        ["quote"]   = ("각 줄 따옴표 감싸기",s => string.Join("\n", s.Split('\n').Select(l => $"\"{l}\""))),
        ["b64e"]    = ("Base64 인코딩",    s => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s))),
        ["b64d"]    = ("Base64 디코딩",    s => System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(s.Trim()))),
        ["urle"]    = ("URL 인코딩",       s => Uri.EscapeDataString(s)),
        ["urld"]    = ("URL 디코딩",       s => Uri.UnescapeDataString(s)),
        ["md"]      = ("마크다운 제거",    s => System.Text.RegularExpressions.Regex.Replace(s, @"[#*_`~\[\]()]", "", System.Text.RegularExpressions.RegexOptions.None, TimeSpan.FromSeconds(1))),
        ["lines"]   = ("빈 줄 제거",      s => string.Join("\n", s.Split('\n').Where(l => !string.IsNullOrWhiteSpace(l)))),
        ["count"]   = ("글자/단어/줄 수",  s => $"글자: {s.Length}  단어: {s.Split(null as char[], StringSplitOptions.RemoveEmptyEntries).Length}  줄: {s.Split('\n').Length}"),
        ["csv"]     = ("CSV → 탭 변환",   s => s.Replace(',', '\t')),
        ["tab"]     = ("탭 → CSV 변환",   s => s.Replace('\t', ',')),
    };

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var expr = query.Trim();
        // A blank or whitespace-only query shows the catalogue instead of running anything.
        if (string.IsNullOrWhiteSpace(expr))
        {
            // 전체 목록 표시
            var items = Filters.Select(kv => new LauncherItem(
                kv.Key, kv.Value.Desc, null, null, null, "\uE77F"))
                .ToList();
            // Inserting at index 0 puts the usage hint above the per-filter entries.
            items.Insert(0, new LauncherItem("클립보드 파이프라인", "필터를 > 로 연결: pipe upper > trim > b64e", null, null, null, "\uE946"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 파이프라인 파싱
        var steps = expr.Split('>').Select(s => s.Trim()).Where(s => !string.IsNullOrEmpty(s)).ToArray();
        // Name lookup ignores case because Filters uses OrdinalIgnoreCase, so "UPPER > Trim"
        // passes. Empty segments such as those in "upper >> trim" were already dropped. The hint
        // lists only the first ten keys.
        var unknown = steps.Where(s => !Filters.ContainsKey(s)).ToArray();
        if (unknown.Length > 0)
            return Task.FromResult<IEnumerable<LauncherItem>>(
                new[] { new LauncherItem($"알 수 없는 필터: {string.Join(", ", unknown)}",
                                         $"사용 가능: {string.Join(", ", Filters.Keys.Take(10))} ...",
                                         null, null, null, "\uE7BA") });

        // 클립보드 텍스트 읽기
        string? clip = null;
        try
        {
            // The clipboard is read through the dispatcher, and the result is compared with true.
            // With no Application, or if either call throws, clip stays null and the "no text"
            // item is returned.
            if (System.Windows.Application.Current?.Dispatcher.Invoke(() => System.Windows.Clipboard.ContainsText()) == true)
                clip = System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.Clipboard.GetText());
        }
        catch { }

        if (string.IsNullOrEmpty(clip))
            return Task.FromResult<IEnumerable<LauncherItem>>(
                new[] { new LauncherItem("클립보드에 텍스트가 없습니다", "텍스트를 복사한 후 시도하세요", null, null, null, "\uE7BA") });

        var result = clip;
        var appliedNames = new List<string>();
        try
        {
            // The line-based filters split only on '\n', so any '\r' stays at the end of each
            // line.
            foreach (var step in steps)
            {
                // Each filter receives the previous filter's output. For example, "urle > b64e" on
                // "a b" gives "a%20b" and then its Base64 form. If any step throws, such as b64d
                // on input that is not Base64 or a regex timeout, the catch returns a single error
                // item and no partial result.
                result = Filters[step].Fn(result);
                appliedNames.Add(Filters[step].Desc);
            }
        }
        catch (Exception ex)
        {
            return Task.FromResult<IEnumerable<LauncherItem>>(
                new[] { new LauncherItem($"파이프라인 실행 오류: {ex.Message}", "입력 데이터를 확인하세요", null, null, null, "\uEA39") });
        }

        // A 150-character result becomes its first 97 characters plus "…", while a result of
        // exactly 100 characters is shown whole. "\r\n" is replaced before "\n" so each Windows
        // line break becomes one marker with no stray '\r'.
        var preview = result.Length > 100 ? result[..97] + "…" : result;
        // 줄바꿈은 레이블에서 기호로 표시
        preview = preview.Replace("\r\n", "↵ ").Replace("\n", "↵ ");

        // The full result, not the preview, is the payload that ExecuteAsync copies to the
        // clipboard.
        return Task.FromResult<IEnumerable<LauncherItem>>(
            new[] { new LauncherItem(
                $"[{string.Join(" → ", steps)}] 결과 적용",
                preview + "  ·  Enter로 클립보드 복사",
                null,
                result,
                null,
                "\uE77F") });
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Only items whose Data is a string act. The catalogue, hint and error items pass null
        // there, so selecting them does nothing.
        if (item.Data is string result)
        {
            try
            {
                System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                    System.Windows.Clipboard.SetText(result));
            }
            catch { }
            // The notification is shown even if SetText failed or no Application exists, because
            // the empty catch swallows the failure.
            TortaRio.Services.NotificationService.Notify("파이프라인 완료", "변환 결과가 클립보드에 복사되었습니다");
        }
        return Task.CompletedTask;
    }
}
