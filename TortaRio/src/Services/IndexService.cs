/*
 * Builds the launcher index from the folders that the settings name (IndexPaths, with environment
 * variables expanded) and the aliases of the settings. Folders become Folder entries; of the files
 * whose extension is in IndexExtensions, shortcuts and programs become App entries, the rest File
 * entries.
 * Entries is swapped as a whole when a build ends, so readers never see a half-built list.
 * StartWatchers keeps it fresh: a change under an indexed folder rebuilds after a short quiet time.
 */
using TortaRio.Core;

namespace TortaRio.Services;

public class IndexService : IDisposable
{
    private static readonly HashSet<string> AppExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".exe", ".lnk", ".url", ".appref-ms" };

    private readonly SettingsService _settings;
    private readonly List<FileSystemWatcher> _watchers = new();
    private readonly SemaphoreSlim _buildLock = new(1, 1);
    private System.Threading.Timer? _rebuildTimer;
    private volatile IReadOnlyList<IndexEntry> _entries = Array.Empty<IndexEntry>();

    public IndexService(SettingsService settings) => _settings = settings;

    public IReadOnlyList<IndexEntry> Entries => _entries;
    public int LastIndexCount { get; private set; }
    public TimeSpan LastIndexDuration { get; private set; }

    /// <summary>Raised after each build, on the thread that ran it.</summary>
    public event EventHandler? IndexRebuilt;

    public async Task BuildAsync(CancellationToken ct = default)
    {
        await _buildLock.WaitAsync(ct);
        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var s = _settings.Settings;
            var extensions = new HashSet<string>(
                s.IndexExtensions.Select(e => e.StartsWith('.') ? e : "." + e), StringComparer.OrdinalIgnoreCase);
            // "fast" never pauses, "slow" pauses longest between folders; other values sit between.
            var pauseMs = s.IndexSpeed switch { "fast" => 0, "slow" => 20, _ => 2 };
            var entries = new List<IndexEntry>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var alias in s.Aliases)
                entries.Add(Make(alias.Key, alias.Target, IndexEntryType.Alias, 30, alias.Type));

            await Task.Run(async () =>
            {
                foreach (var root in s.IndexPaths.Select(Environment.ExpandEnvironmentVariables))
                {
                    if (!Directory.Exists(root)) continue;
                    var pending = new Stack<string>();
                    pending.Push(root);
                    while (pending.Count > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        var dir = pending.Pop();
                        if (!seen.Add(dir)) continue;
                        try
                        {
                            foreach (var sub in Directory.EnumerateDirectories(dir))
                            {
                                if ((File.GetAttributes(sub) & FileAttributes.Hidden) != 0) continue;
                                entries.Add(Make(Path.GetFileName(sub), sub, IndexEntryType.Folder, 10));
                                pending.Push(sub);
                            }
                            foreach (var file in Directory.EnumerateFiles(dir))
                            {
                                var ext = Path.GetExtension(file);
                                if (!extensions.Contains(ext)) continue;
                                entries.Add(AppExtensions.Contains(ext)
                                    ? Make(Path.GetFileNameWithoutExtension(file), file, IndexEntryType.App, 20)
                                    : Make(Path.GetFileName(file), file, IndexEntryType.File, 0));
                            }
                        }
                        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
                        {
                            LogService.Warn($"인덱스 건너뜀: {dir} - {ex.Message}");
                        }
                        if (pauseMs > 0) await Task.Delay(pauseMs, ct);
                    }
                }
            }, ct);

            _entries = entries;
            LastIndexCount = entries.Count;
            LastIndexDuration = sw.Elapsed;
            LogService.Info($"인덱스 완료: {entries.Count}개 항목 ({sw.Elapsed.TotalSeconds:F1}초)");
        }
        finally { _buildLock.Release(); }
        IndexRebuilt?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Watches every indexed folder; changes are gathered for two seconds, then one rebuild runs.</summary>
    public void StartWatchers()
    {
        StopWatchers();
        _rebuildTimer = new System.Threading.Timer(_ => _ = RebuildQuietlyAsync(), null, Timeout.Infinite, Timeout.Infinite);
        foreach (var root in _settings.Settings.IndexPaths.Select(Environment.ExpandEnvironmentVariables))
        {
            if (!Directory.Exists(root)) continue;
            try
            {
                var w = new FileSystemWatcher(root) { IncludeSubdirectories = true };
                FileSystemEventHandler changed = (_, _) => _rebuildTimer?.Change(2000, Timeout.Infinite);
                w.Created += changed;
                w.Deleted += changed;
                w.Renamed += (_, _) => _rebuildTimer?.Change(2000, Timeout.Infinite);
                w.EnableRaisingEvents = true;
                _watchers.Add(w);
            }
            catch (Exception ex) { LogService.Warn($"폴더 감시 실패: {root} - {ex.Message}"); }
        }
    }

    private async Task RebuildQuietlyAsync()
    {
        try { await BuildAsync(); }
        catch (Exception ex) { LogService.Error($"인덱스 재구축 실패: {ex.Message}"); }
    }

    private void StopWatchers()
    {
        foreach (var w in _watchers) w.Dispose();
        _watchers.Clear();
        _rebuildTimer?.Dispose();
        _rebuildTimer = null;
    }

    public void Dispose() => StopWatchers();

    private static IndexEntry Make(string name, string path, IndexEntryType type, int score, string? aliasType = null)
    {
        var lower = name.ToLowerInvariant();
        return new IndexEntry
        {
            Name = name, DisplayName = name, Path = path, Type = type, Score = score, AliasType = aliasType,
            NameLower = lower,
            NameJamo = FuzzyEngine.DecomposeToJamo(lower),
            NameChosung = new string(name.Select(FuzzyEngine.GetChosung).Where(c => c != '\0').ToArray()),
        };
    }
}
