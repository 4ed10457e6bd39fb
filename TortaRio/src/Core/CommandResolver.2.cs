/*
 * Decides which handler answers typed input and which one runs the chosen item. The first
 * registered prefix the input starts with takes the whole query; otherwise FuzzyEngine results are
 * de-duplicated, ranked by usage and joined by up to three items from each prefix-less handler.
 * ExecuteAsync routes by the last input's prefix again, so it must receive the text that produced
 * the item, and otherwise falls back to URL strings and index entries.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Core;

/// <summary>
/// 입력 문자열을 파싱하여 적절한 IActionHandler로 라우팅합니다.
/// Prefix 등록/조회 및 Handler 위임을 담당합니다.
/// </summary>
public class CommandResolver
{
    /// <summary>
    /// Keyed by prefix; registering the same prefix again replaces the earlier handler.
    /// </summary>
    private readonly Dictionary<string, IActionHandler> _handlers = new();
    private readonly List<IActionHandler> _fuzzyHandlers = new(); // prefix == null인 핸들러 목록
    private readonly FuzzyEngine _fuzzy;
    private readonly SettingsService _settings;

    public CommandResolver(FuzzyEngine fuzzy, SettingsService settings)
    {
        _fuzzy = fuzzy;
        _settings = settings;
    }

    /// <summary>Handler를 Prefix에 등록합니다.</summary>
    public void RegisterHandler(IActionHandler handler)
    {
        // A null prefix means the handler never claims input alone and only adds results when no
        // prefix matches.
        if (handler.Prefix == null)
        {
            // prefix가 null인 핸들러는 별도 목록으로 관리
            _fuzzyHandlers.Add(handler);
            LogService.Info($"FuzzyHandler 등록: name='{handler.Metadata.Name}'");
            return;
        }

        if (_handlers.ContainsKey(handler.Prefix))
        {
            LogService.Warn(
                $"Prefix '{handler.Prefix}' 중복 등록: " +
                $"'{handler.Metadata.Name}'이 기존 핸들러를 덮어씁니다.");
        }

        _handlers[handler.Prefix] = handler;
        LogService.Info($"Handler 등록: prefix='{handler.Prefix}', name='{handler.Metadata.Name}'");
    }

    /// <summary>
    /// 사용자 입력 문자열에서 적절한 핸들러를 찾아 결과를 반환합니다.
    /// </summary>
    public async Task<IEnumerable<LauncherItem>> ResolveAsync(string input, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(input))
            return Enumerable.Empty<LauncherItem>();

        // Prefix 매칭 시도
        foreach (var (prefix, handler) in _handlers)
        {
            // Matching ignores case and takes the first hit in dictionary enumeration order, so
            // with overlapping prefixes that order picks the handler.
            if (input.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
            {
                // The prefix is cut and the rest trimmed: "~ save work" gives "save work", and "~"
                // alone gives an empty query.
                var query = input.Length > prefix.Length ? input[prefix.Length..].Trim() : "";
                try
                {
                    return await handler.GetItemsAsync(query, ct);
                }
                catch (System.OperationCanceledException)
                {
                    throw; // 취소는 전파
                }
                catch (System.Exception ex)
                {
                    // Any other handler failure becomes a single item showing the message, while
                    // cancellation is rethrown to the caller.
                    LogService.Error($"Handler '{handler.Metadata.Name}' 오류: {ex.Message}");
                    return new[] { new LauncherItem(
                        $"오류: {ex.Message}",
                        handler.Metadata.Name,
                        null,
                        null) };
                }
            }
        }

        // (Prefix 매칭 실패 시 null Prefix Fuzzy Search(파일/폴더 검색) 수행)
        var maxResults = _settings.Settings.Launcher.MaxResults;

        // 결과를 먼저 모아서 중복 제거 (동일 경로가 앱/폴더 양쪽에 잡히는 케이스)
        var seenPaths = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        // 사용 빈도 기준으로 정렬
        var fuzzyItems = Services.UsageRankingService.SortByUsage(
            _fuzzy.Search(input, maxResults * 2)
            .Where(r => seenPaths.Add(r.Entry.Path))
            .Take(maxResults)
            .Select(r =>
            {
                // FuzzyEngine is asked for twice MaxResults, duplicate paths (ignoring case) are
                // dropped because seenPaths.Add returns false, and the first MaxResults survivors,
                // e.g. 10 of 20, reach here before SortByUsage reorders them by path; the display
                // name becomes the title.
                var score = r.Entry.DisplayName;
                string subtitle;
                if (r.Entry.Type == IndexEntryType.Alias)
                {
                    subtitle = r.Entry.AliasType switch
                    {
                        "url" => "URL 단축키",
                        "batch" => "명령 단축키",
                        _ => r.Entry.Path
                    };
                }
                else
                {
                    // 앱/폴더/파일은 경로와 폴더 열기 안내 표시
                    subtitle = $"{r.Entry.Path}  ⇧ Shift+Enter: 폴더 열기";
                }
                // Data keeps the IndexEntry so ExecuteAsync can launch it and SortByUsage can read
                // its path.
                return new LauncherItem(
                    score,
                    subtitle,
                    null,
                    Data: r.Entry,
                    Badge: null,
                    BadgeIcon: r.Entry.Type switch
                    {
                        IndexEntryType.App => "\uECAA",           // 앱
                        IndexEntryType.Folder => "\uE8B7",        // 폴더
                        IndexEntryType.Alias => r.Entry.AliasType switch
                        {
                            "url" => "\uE774",                    // 링크
                            "batch" => "\uE756",                  // 명령
                            _ => "\uECCA"                         // 기타 별칭
                        },
                        _ => "\uE8A5"                             // 파일
                    });
            }),
            item => (item.Data as IndexEntry)?.Path)
            .ToList();

        // prefix 없는 핸들러(FuzzyHandler)들에게도 쿼리 전달하여 추가 결과 모으기
        if (_fuzzyHandlers.Count > 0)
        {
            // 오류가 난 핸들러는 빈 결과로 처리
            var extraTasks = _fuzzyHandlers
                .Select(h => SafeGetItemsAsync(h, input, ct))
                .ToList();

            // Runs the extra handlers concurrently; SafeGetItemsAsync turns their errors into
            // empty results, so only cancellation makes this await throw.
            await Task.WhenAll(extraTasks);

            foreach (var task in extraTasks)
            {
                // These items are appended after the ranked results without de-duplication or
                // ranking; two handlers with five items each add six.
                if (task.IsCompletedSuccessfully)
                    fuzzyItems.AddRange(task.Result.Take(3)); // 핸들러당 최대 3개
            }
        }

        return fuzzyItems;
    }

    /// <summary>선택된 항목을 실행합니다 — 입력 prefix 또는 항목 데이터 타입으로 핸들러 결정.</summary>
    public async Task ExecuteAsync(LauncherItem item, string lastInput, CancellationToken ct)
    {
        // Prefix 핸들러 결과 (~명령, ;클립보드, @프리셋 등)
        foreach (var (prefix, handler) in _handlers)
        {
            // Routing follows lastInput rather than the item, with the same first-match rule as
            // ResolveAsync, and exceptions from this handler reach the caller.
            if (lastInput.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
            {
                // 실행 명령어(command) 추출: ";count 100"이면 "count"만 추출
                var afterPrefix = lastInput.Length > prefix.Length
                    ? lastInput[prefix.Length..].Trim().Split(' ')[0]
                    : "";
                // Usage is counted per prefix plus first word: ";count 100" records ";count", and
                // a bare ";" records ";".
                var cmdKey = string.IsNullOrEmpty(afterPrefix) ? prefix : prefix + afterPrefix;
                Services.UsageStatisticsService.RecordCommandUsage(cmdKey);
                await handler.ExecuteAsync(item, ct);
                return;
            }
        }

        // URL 검색 결과 (Data = string URL)
        if (item.Data is string urlString && urlString.StartsWith("http", System.StringComparison.OrdinalIgnoreCase))
        {
            // Strings starting with "http" go to the prefix-less handlers in registration order.
            await ExecuteNullPrefixAsync(item, ct);
            return;
        }

        // 파일/폴더 결과
        if (item.Data is IndexEntry entry)
        {
            var expanded = System.Environment.ExpandEnvironmentVariables(entry.Path);
            try
            {
                // Shell execution runs on the thread pool so opening a file or folder does not
                // block the caller.
                await Task.Run(() =>
                    Process.Start(new ProcessStartInfo(expanded) { UseShellExecute = true }));
            }
            catch (System.Exception ex)
            {
                // A failed launch is only logged; the usage record below still runs, is not
                // awaited, and stores the unexpanded path.
                LogService.Error($"실행 실패: {expanded} - {ex.Message}");
            }
            // 백그라운드로 실행 기록
            _ = Task.Run(() => Services.UsageRankingService.RecordExecution(entry.Path));
        }
    }

    // ─── PluginHost용 공개 API ───────────────────────────────────────────

    /// <summary>
    /// 등록된 프리픽스 핸들러 목록을 반환합니다.
    /// </summary>
    public System.Collections.Generic.IReadOnlyDictionary<string, TortaRio.SDK.IActionHandler> RegisteredHandlers
        => _handlers;

    /// <summary>
    /// 항목을 null prefix 핸들러로 실행합니다. 처음으로 성공한 핸들러에서 멈춥니다.
    /// </summary>
    public async Task ExecuteNullPrefixAsync(LauncherItem item, CancellationToken ct)
    {
        // A handler that returns without throwing ends the loop even if it ignored the item; a
        // throwing one is logged and the next is tried.
        foreach (var handler in _fuzzyHandlers)
        {
            try
            {
                await handler.ExecuteAsync(item, ct);
                return;
            }
            catch (System.OperationCanceledException) { throw; }
            catch (System.Exception ex)
            {
                LogService.Error($"FuzzyHandler '{handler.Metadata.Name}' 실행 오류: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// null-prefix FuzzyHandler의 GetItemsAsync를 실행합니다.
    /// 예외 발생 시 빈 목록 반환 (취소는 전파).
    /// </summary>
    private static async Task<IEnumerable<LauncherItem>> SafeGetItemsAsync(
        IActionHandler handler, string query, CancellationToken ct)
    {
        try
        {
            // Lets Task.WhenAll in ResolveAsync see a failing handler as an empty result.
            return await handler.GetItemsAsync(query, ct);
        }
        catch (System.OperationCanceledException)
        {
            throw;
        }
        catch (System.Exception ex)
        {
            LogService.Error($"FuzzyHandler '{handler.Metadata.Name}' 오류: {ex.Message}");
            return Enumerable.Empty<LauncherItem>();
        }
    }
}
