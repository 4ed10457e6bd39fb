/*
 * Keeps a case-insensitive map from file paths to tag sets, stored as JSON in a TortaRio folder
 * under the user's application data folder. Every public method first calls EnsureLoaded, which
 * reads the file once, then normalizes its path and tag arguments the same way so lookups match
 * what was stored. Every change rewrites the whole file through Save.
 */
using System.IO;
using System.Text.Json;

namespace TortaRio.Services;

/// <summary>
/// 파일 태그 관리 서비스.
/// 파일 경로 → 태그 매핑을 %APPDATA%/TortaRio/file_tags.json에 저장.
/// </summary>
public class FileTagService
{
    private static readonly string TagFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TortaRio", "file_tags.json");

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    private static FileTagService? _instance;
    /// <summary>
    /// One shared instance is created on first access; the private constructor blocks any other.
    /// </summary>
    public static FileTagService Instance => _instance ??= new FileTagService();

    // path → set of tags
    private Dictionary<string, HashSet<string>> _data = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set before the file is read, so a failed read is not retried on every call.
    /// </summary>
    private bool _loaded;

    private FileTagService() { }

    // ─── 공개 API ────────────────────────────────────────────────────────────

    /// <summary>태그 추가 (중복 시 무시).</summary>
    public void AddTag(string path, string tag)
    {
        EnsureLoaded();
        path = NormalizePath(path);
        tag = NormalizeTag(tag);
        // After normalizing, a blank path or tag is dropped without saving.
        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(tag)) return;

        if (!_data.TryGetValue(path, out var set))
        {
            set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _data[path] = set;
        }
        set.Add(tag);
        Save();
    }

    /// <summary>태그 제거.</summary>
    public void RemoveTag(string path, string tag)
    {
        EnsureLoaded();
        path = NormalizePath(path);
        tag = NormalizeTag(tag);
        if (!_data.TryGetValue(path, out var set)) return;
        set.Remove(tag);
        // Removing a path's last tag also removes the path, so HasTags and GetAllTags never see an
        // empty set.
        if (set.Count == 0) _data.Remove(path);
        Save();
    }

    /// <summary>경로의 모든 태그 제거.</summary>
    public void ClearTags(string path)
    {
        EnsureLoaded();
        path = NormalizePath(path);
        _data.Remove(path);
        Save();
    }

    /// <summary>경로의 모든 태그 조회.</summary>
    public IReadOnlyList<string> GetTags(string path)
    {
        EnsureLoaded();
        path = NormalizePath(path);
        if (!_data.TryGetValue(path, out var set)) return Array.Empty<string>();
        // Returns a sorted copy rather than the live set.
        return set.OrderBy(t => t).ToList();
    }

    /// <summary>특정 태그를 가진 파일 목록.</summary>
    public IReadOnlyList<string> GetFilesByTag(string tag)
    {
        EnsureLoaded();
        tag = NormalizeTag(tag);
        return _data.Where(kv => kv.Value.Contains(tag)).Select(kv => kv.Key).OrderBy(p => p).ToList();
    }

    /// <summary>전체 태그 목록과 각 태그를 사용하는 파일 수.</summary>
    public IReadOnlyDictionary<string, int> GetAllTags()
    {
        EnsureLoaded();
        // Each set holds a tag at most once, so each group's count is the number of paths that
        // carry that tag.
        return _data.SelectMany(kv => kv.Value)
                    .GroupBy(t => t, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>경로에 태그가 있는지 확인.</summary>
    public bool HasTags(string path)
    {
        EnsureLoaded();
        path = NormalizePath(path);
        return _data.TryGetValue(path, out var set) && set.Count > 0;
    }

    // ─── 내부 helpers ─────────────────────────────────────────────────────────

    private void EnsureLoaded()
    {
        if (_loaded) return;
        _loaded = true;
        try
        {
            if (!File.Exists(TagFile)) return;
            var json = File.ReadAllText(TagFile);
            var raw = JsonSerializer.Deserialize<Dictionary<string, List<string>>>(json, JsonOpts);
            if (raw is not null)
                _data = raw.ToDictionary(
                    kv => kv.Key,
                    kv => new HashSet<string>(kv.Value, StringComparer.OrdinalIgnoreCase),
                    StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            // On a JsonException the flag stays true, so the service carries on with an empty map
            // and the next Save replaces the file. Any other error clears the flag, so the next
            // call tries to load again, and Save writes nothing until then.
            if (ex is not JsonException) _loaded = false;
            LogService.Warn($"[FileTagService] 로드 실패: {ex.Message}");
        }
    }

    private void Save()
    {
        // Writes nothing until a load has succeeded or been accepted, so a file that could not be
        // read is not overwritten.
        if (!_loaded) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(TagFile)!);
            // Tags are sorted into lists, which keeps the output stable and matches the shape
            // EnsureLoaded reads back.
            var serializable = _data.ToDictionary(
                kv => kv.Key,
                kv => kv.Value.OrderBy(t => t).ToList());
            File.WriteAllText(TagFile, JsonSerializer.Serialize(serializable, JsonOpts));
        }
        catch (Exception ex)
        {
            LogService.Warn($"[FileTagService] 저장 실패: {ex.Message}");
        }
    }

    /// <summary>
    /// For example, " C:\docs\ " becomes "C:\docs".
    /// </summary>
    private static string NormalizePath(string path) => path.Trim().TrimEnd('\\', '/');
    /// <summary>
    /// For example, " My Tag " becomes "my-tag".
    /// </summary>
    private static string NormalizeTag(string tag) => tag.Trim().ToLowerInvariant().Replace(" ", "-");
}
