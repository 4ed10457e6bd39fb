/*
 * Keeps a set of FileSystemWatcher instances, one per Watch call, each calling the given callback
 * with the full path of any file that is created or changed. A pattern is split into a folder part
 * and a wildcard filter, and a "**" anywhere in it turns on subfolder watching. Watchers stay
 * active until ClearAll or Dispose stops and releases all of them.
 */
namespace TortaRio.Services.Agent;

/// <summary>
/// 글로벌 파일 감시 서비스 — glob 패턴 기반 파일/폴더 변경 감지.
///
///   • Watch(pattern, callback) — 파일 위치 또는 glob 패턴 구독
///   • Changed / Created 이벤트 감지
///
/// 내부 FileSystemWatcher 인스턴스 사용으로 전역(static) 상태 오염 방지.
/// Dispose() 호출 시 모든 watcher 정리.
/// </summary>
public class FileWatcherService : IDisposable
{
    private readonly List<FileSystemWatcher> _watchers = new();

    /// <summary>등록된 콜백 목록.</summary>
    private readonly List<Action<string>> _callbacks  = new();
    public void RegisterCallback(Action<string> onChanged) => _callbacks.Add(onChanged);

    /// <summary>
    /// 감시 대상을 등록합니다.
    /// </summary>
    /// <param name="pattern">파일 경로 또는 glob 패턴 (예: "input/*.csv")</param>
    /// <param name="onChanged">변경 시 호출될 콜백 — 변경된 파일 전체 경로 전달</param>
    public void Watch(string pattern, Action<string> onChanged)
    {
        try
        {
            var (dir, filter) = SplitPattern(pattern);
            // A missing folder, or any error during setup, makes Watch return without registering
            // anything.
            if (!Directory.Exists(dir)) return;

            var fsw = new FileSystemWatcher(dir)
            {
                Filter               = filter.Replace("**", "*"),
                IncludeSubdirectories = pattern.Contains("**"),
                NotifyFilter         = NotifyFilters.FileName
                                     | NotifyFilters.DirectoryName
                                     | NotifyFilters.LastWrite,
                EnableRaisingEvents  = true,
            };

            // The callback is wrapped so that an exception it throws is swallowed and the watcher
            // keeps raising later events.
            fsw.Changed += (_, e) => { try { onChanged(e.FullPath); } catch (Exception) { } };
            fsw.Created += (_, e) => { try { onChanged(e.FullPath); } catch (Exception) { } };

            _watchers.Add(fsw);
        }
        catch (Exception)
        {
            // 감시 경로 오류는 무시 (워크플로우 흐름 차단 금지)
        }
    }

    /// <summary>
    /// 모든 감시 상태를 초기화합니다.
    /// </summary>
    public void ClearAll()
    {
        foreach (var fsw in _watchers)
        {
            // Events are switched off before Dispose so that no further callbacks are raised.
            fsw.EnableRaisingEvents = false;
            fsw.Dispose();
        }
        _watchers.Clear();
    }

    // ── glob → 디렉토리/필터 분리 ────────────────────────────────────────────

    private static (string dir, string filter) SplitPattern(string glob)
    {
        // "input/data/*.csv" → dir="input/data", filter="*.csv"
        var normalized = glob.Replace('/', '\\');
        var parts      = normalized.Split('\\');
        // Segments before the first one containing "*" form the folder, and the last of the rest
        // forms the filter. If there is no "*" at all, an existing file path is split into its
        // folder and file name; otherwise the whole pattern becomes the folder and the filter
        // falls back to "*".
        var dirParts   = parts.TakeWhile(p => !p.Contains('*')).ToArray();
        var filterParts = parts.SkipWhile(p => !p.Contains('*')).ToArray();
        if (filterParts.Length == 0 && dirParts.Length > 0 && File.Exists(normalized))
        {
            filterParts = new[] { dirParts[^1] };
            dirParts    = dirParts[..^1];
        }

        var dir    = dirParts.Length > 0 ? string.Join('\\', dirParts) : ".";
        // A relative folder is resolved against the process's current directory, not against any
        // agent work folder.
        if (!Path.IsPathRooted(dir))
            dir = Path.GetFullPath(dir);

        var filter = filterParts.Length > 0 ? filterParts[^1] : "*";
        return (dir, filter);
    }

    public void Dispose() => ClearAll();
}
