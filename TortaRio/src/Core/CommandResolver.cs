/*
 * Routes a typed query either to the one handler whose prefix starts the input or, when no prefix
 * matches, to the fuzzy index plus every prefix-less handler, and later executes the chosen item
 * along the same split. RegisterHandler fills two collections that ResolveAsync, ExecuteAsync and
 * ExecuteNullPrefixAsync all read. Fuzzy results are de-duplicated by path, capped, turned into
 * launcher items and reordered by usage before prefix-less handler results are appended. Handler
 * failures other than cancellation become log entries, an error item or an empty result, while
 * cancellation always propagates to the caller.
 */
using TortaRio.Services;
using TortaRio.SDK;

namespace TortaRio.Core;

/// <summary>
/// 입력을 파싱하여 퍼지 검색 또는 Action Handler로 라우팅합니다.
/// Prefix 경로 → 퍼지 추정 순으로 처리합니다.
/// </summary>
public class CommandResolver
{
    /// <summary>
    /// Keys use the default ordinal comparer, so prefixes differing only in case are stored
    /// separately even though matching ignores case. When two prefixes both start an input, the one
    /// the dictionary enumerates first wins.
    /// </summary>
    private readonly Dictionary<string, IActionHandler> _handlers = new();
    /// <summary>
    /// Registration order is the order ExecuteNullPrefixAsync tries them in and the order their
    /// results are appended.
    /// </summary>
    private readonly List<IActionHandler> _fuzzyHandlers = new();  // Prefix 없는 추정 핸들러
    private readonly FuzzyEngine _fuzzy;
    private readonly SettingsService _settings;

    public CommandResolver(FuzzyEngine fuzzy, SettingsService settings)
    {
        _fuzzy    = fuzzy;
        _settings = settings;
    }

    /// <summary>
    /// Action Handler 등록.
    /// Prefix가 null이면 퍼지 추정 대상으로 등록됩니다.
    /// </summary>
    public void RegisterHandler(IActionHandler handler)
    {
        // Only a null prefix selects the fuzzy list. An empty-string prefix goes to the dictionary
        // instead, where StartsWith matches every input.
        if (handler.Prefix is null)
        {
            _fuzzyHandlers.Add(handler);
            LogService.Info($"FuzzyHandler 등록: name='{handler.Metadata.Name}'");
        }
        else
        {
            if (_handlers.ContainsKey(handler.Prefix))
                LogService.Warn($"Prefix '{handler.Prefix}' 중복 등록: " +
                                $"'{handler.Metadata.Name}'이 기존 핸들러를 덮어씁니다.");
            // Indexer assignment replaces the earlier handler with the same key, so the last
            // registration wins after the warning.
            _handlers[handler.Prefix] = handler;
            LogService.Info($"Handler 등록: prefix='{handler.Prefix}', name='{handler.Metadata.Name}'");
        }
    }

    /// <summary>
    /// 쿼리에 대해 검색 결과 목록을 반환합니다.
    /// Prefix 매칭 → 퍼지 검색 순서로 시도합니다.
    /// </summary>
    public async Task<IEnumerable<LauncherItem>> ResolveAsync(string input, CancellationToken ct)
    {
        // Whitespace-only input returns nothing before any handler or the fuzzy engine is
        // consulted.
        if (string.IsNullOrWhiteSpace(input))
            return Enumerable.Empty<LauncherItem>();

        // Prefix 매칭
        foreach (var (prefix, handler) in _handlers)
        {
            // The first matching prefix takes the whole query. Once a prefix matches, the method
            // returns from inside the loop and never reaches fuzzy search.
            if (input.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                // For example, prefix "g" with input "g  cats " passes "cats". Input equal to the
                // prefix passes an empty query.
                var query = input.Length > prefix.Length
                    ? input[prefix.Length..].Trim()
                    : "";

                try
                {
                    return await handler.GetItemsAsync(query, ct);
                }
                catch (OperationCanceledException)
                {
                    throw;   // 검색 취소는 상위로 전파
                }
                catch (Exception ex)
                {
                    LogService.Error($"Handler '{handler.Metadata.Name}' 오류: {ex.Message}");
                    // A failing handler yields a single item whose title carries the exception
                    // message, so the list shows the error rather than nothing.
                    return new[]
                    {
                        new LauncherItem(
                            $"오류: {ex.Message}",
                            handler.Metadata.Name)
                    };
                }
            }
        }

        // 퍼지 검색 (Prefix 없는 일반 쿼리)
        var maxResults  = _settings.Settings.Launcher.MaxResults;
        // 경로 기준 중복 제거 + MaxResults 상한 적용
        var seenPaths   = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // For example, MaxResults 8 requests 16 matches and keeps the first 8 distinct paths in
        // engine order. SortByUsage then reorders them, keyed by each item's IndexEntry path.
        // Aliases get a type label as subtitle, or their path for unknown alias types. Other
        // entries show their path plus the Shift+Enter hint.
        var fuzzyItems  = UsageRankingService.SortByUsage(
            _fuzzy.Search(input, maxResults * 2)  // 후처리 여유분 확보
            .Where(r => seenPaths.Add(r.Entry.Path))
            .Take(maxResults)
            .Select(r => new LauncherItem(
                Title:              r.Entry.DisplayName,
                Subtitle:           r.Entry.Type == IndexEntryType.Alias
                                        ? r.Entry.AliasType switch
                                        {
                                            "url"   => "URL 단축키",
                                            "batch" => "명령 단축키",
                                            _       => r.Entry.Path
                                        }
                                        : r.Entry.Path + "  ⇧ Shift+Enter: 폴더 열기",
                Data:               r.Entry,
                Symbol:               r.Entry.Type switch
                                    {
                                        IndexEntryType.App    => "\uECAA",
                                        IndexEntryType.Folder => "\uE8B7",
                                        IndexEntryType.Alias  => r.Entry.AliasType switch
                                                                 {
                                                                     "url"   => "\uE774",  // 🌐 URL
                                                                     "batch" => "\uE756",  // ▶ Batch
                                                                     _       => "\uECCA"   // ⌨ 기본
                                                                 },
                                        _                     => "\uE8A5"
                                    })),
            item => (item.Data as IndexEntry)?.Path)
            .ToList();

        // Prefix 없는 핸들러 결과 병합
        if (_fuzzyHandlers.Count > 0)
        {
            // All prefix-less handlers run concurrently through SafeGetItemsAsync, which turns
            // failures into empty results. As a result, WhenAll throws only when a handler is
            // cancelled.
            var extraTasks = _fuzzyHandlers.Select(h => SafeGetItemsAsync(h, input, ct)).ToList();
            await Task.WhenAll(extraTasks);
            // Each handler contributes at most three items, appended after the usage-sorted list
            // in registration order. The total can therefore exceed MaxResults.
            foreach (var task in extraTasks)
                if (task.IsCompletedSuccessfully)
                    fuzzyItems.AddRange(task.Result.Take(3));
        }

        return fuzzyItems;
    }

    /// <summary>선택된 항목을 실행합니다.</summary>
    public async Task ExecuteAsync(LauncherItem item, string lastInput, CancellationToken ct)
    {
        // 명령어 키 집계 (실행 전 기록)
        foreach (var (prefix, handler) in _handlers)
        {
            // lastInput, not the item, decides routing. This mirrors ResolveAsync, so the handler
            // that produced the items also executes them.
            if (lastInput.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                // Usage is keyed by prefix plus the first word after it. For example, prefix "g"
                // and input "g cats dogs" record "gcats", while a bare prefix records just the
                // prefix.
                var suffix  = lastInput.Length > prefix.Length
                    ? lastInput[prefix.Length..].Trim().Split(' ')[0]
                    : "";
                var cmdKey  = string.IsNullOrEmpty(suffix) ? prefix : prefix + suffix;
                UsageStatisticsService.RecordCommandUsage(cmdKey);

                // Usage is counted before the handler runs, and exceptions from a prefix handler
                // are not caught here.
                await handler.ExecuteAsync(item, ct);
                return;
            }
        }

        // 퍼지 검색 결과 실행 (단순 URL 문자열 시작값)
        if (item.Data is string urlData && urlData.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            // String data starting with "http" goes to the prefix-less handlers, which are tried
            // until one completes.
            await ExecuteNullPrefixAsync(item, ct);
            return;
        }

        if (item.Data is IndexEntry entry)
        {
            // Environment variables are expanded only for launching. Usage is recorded under the
            // unexpanded path, the same key SortByUsage reads.
            var expanded = Environment.ExpandEnvironmentVariables(entry.Path);
            try
            {
                // Shell execution lets the path name an executable, folder, document or URL.
                // Running the start on the thread pool keeps the caller from blocking.
                await Task.Run(() => System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(expanded) { UseShellExecute = true }));
            }
            catch (Exception ex)
            {
                // A failed start is only logged, and the execution is still counted below.
                LogService.Error($"실행 실패: {expanded} - {ex.Message}");
            }

            // 실행 횟수 기록 (백그라운드)
            _ = Task.Run(() => UsageRankingService.RecordExecution(entry.Path));
        }
    }

    /// <summary>등록된 Prefix 핸들러 컬렉션 (읽기 전용)</summary>
    public IReadOnlyDictionary<string, IActionHandler> RegisteredHandlers => _handlers;

    /// <summary>null-prefix 핸들러에게 실행을 위임합니다.</summary>
    public async Task ExecuteNullPrefixAsync(LauncherItem item, CancellationToken ct)
    {
        // Handlers are tried in registration order. The first one that returns without throwing
        // ends the loop, a throwing one is logged and the next is tried, and if all throw nothing
        // runs.
        foreach (var handler in _fuzzyHandlers)
        {
            try
            {
                await handler.ExecuteAsync(item, ct);
                break;
            }
            catch (OperationCanceledException)
            {
                throw;   // 취소는 상위로 전파
            }
            catch (Exception ex)
            {
                LogService.Error($"FuzzyHandler '{handler.Metadata.Name}' 실행 오류: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Wraps one prefix-less handler so that a failure becomes an empty sequence while cancellation
    /// still escapes. This lets ResolveAsync await all handlers together.
    /// </summary>
    private static async Task<IEnumerable<LauncherItem>> SafeGetItemsAsync(
        IActionHandler handler, string query, CancellationToken ct)
    {
        try   { return await handler.GetItemsAsync(query, ct); }
        catch (OperationCanceledException) { throw; }   // 취소는 상위로 전파
        catch (Exception ex)
        {
            LogService.Error($"FuzzyHandler '{handler.Metadata.Name}' 오류: {ex.Message}");
            return Enumerable.Empty<LauncherItem>();
        }
    }
}
