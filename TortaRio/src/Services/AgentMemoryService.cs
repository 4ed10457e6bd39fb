/*
 * Keeps agent memory entries in one list guarded by a single lock and mirrors that list to
 * encrypted JSON files: one global file, plus one file per work folder named by a hash of its
 * path. Load must run first, because it resets the list and records the folder that later saves
 * write to. Add merges text into an existing entry of the same type when their word sets overlap
 * strongly; otherwise it appends and prunes the least-used entries. GetRelevant scores entries by
 * shared words, use count and recency. Every change is saved immediately.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TortaRio.Services;

/// <summary>
/// 에이전트 영구 메모리 서비스.
/// 사용자의 작업 목표/진행 상황/사실/선호도를 CryptoService로 암호화 저장합니다.
/// 전역 메모리(_global.dat)와 workFolder별 메모리(hash.dat)를 분리 관리합니다.
/// </summary>
public class AgentMemoryService
{
    private static readonly string MemoryDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TortaRio", "memory");

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Holds global entries (WorkFolder null) and folder entries together. Public members take
    /// _lock, and the private helpers assume the caller already holds it.
    /// </summary>
    private readonly List<MemoryEntry> _entries = new();
    private readonly object _lock = new();
    private string? _currentWorkFolder;

    private static App? CurrentApp => System.Windows.Application.Current as App;

    /// <summary>저장된 메모리 항목 수.</summary>
    public int Count
    {
        get { lock (_lock) return _entries.Count; }
    }

    /// <summary>모든 항목 (읽기 전용 스냅샷).</summary>
    public IReadOnlyList<MemoryEntry> All
    {
        // The list is copied so callers can enumerate it safely, but the MemoryEntry objects
        // inside are the same instances.
        get { lock (_lock) return _entries.ToList(); }
    }

    /// <summary>
    /// 메모리 로드. 전역 + workFolder별 항목 모두 로드.
    /// </summary>
    public void Load(string? workFolder)
    {
        lock (_lock)
        {
            // Loading replaces rather than merges. The global file is read first, then the folder
            // file, and a missing or unreadable file adds nothing.
            _entries.Clear();
            _currentWorkFolder = workFolder;

            // 전역 메모리 로드
            var globalPath = GetFilePath(null);
            LoadFromFile(globalPath);

            // workFolder별 메모리 로드 (있으면)
            if (!string.IsNullOrEmpty(workFolder))
            {
                var folderPath = GetFilePath(workFolder);
                LoadFromFile(folderPath);
            }
        }
    }

    /// <summary>
    /// 새 메모리 추가. 중복 제거: 동일 type + Jaccard 유사도 &gt; 0.8이면 추가하지 않고 기존 항목 갱신.
    /// 무한 성장 방지: Prune() 호출.
    /// workFolder가 지정되면 해당 폴더 전용으로 저장, null이면 전역.
    /// </summary>
    public MemoryEntry Add(string type, string content, string? source = null, string? workFolder = null)
    {
        lock (_lock)
        {
            // 유사 항목 검색 (Jaccard 유사도 > 0.8이면 갱신)
            var existing = _entries.FirstOrDefault(e =>
                e.Type == type && CalculateSimilarity(e.Content, content) > 0.8);

            if (existing != null)
            {
                // A merged match keeps its original content, source and WorkFolder, and Prune is
                // skipped because the count did not grow.
                existing.LastUsedAt = DateTime.Now;
                existing.UseCount++;
                Save();
                return existing;
            }

            var entry = new MemoryEntry
            {
                Id = Guid.NewGuid().ToString("N")[..12],
                Type = type,
                Content = content,
                Source = source ?? "",
                CreatedAt = DateTime.Now,
                LastUsedAt = DateTime.Now,
                UseCount = 1,
                Relevance = 1.0,
                WorkFolder = workFolder,
            };

            _entries.Add(entry);
            // Prune runs before Save, so the written files never exceed the limit.
            Prune();
            Save();
            return entry;
        }
    }

    /// <summary>
    /// 쿼리 관련 메모리를 관련도 점수 순으로 반환 (상위 maxCount개).
    /// 점수: 키워드 포함률 + 사용빈도 + 최신성 보정.
    /// </summary>
    public List<MemoryEntry> GetRelevant(string query, int maxCount = 10)
    {
        if (string.IsNullOrWhiteSpace(query)) return new List<MemoryEntry>();

        lock (_lock)
        {
            var queryTokens = Tokenize(query);

            var scored = _entries
                .Select(e =>
                {
                    var entryTokens = Tokenize(e.Content);
                    var hits = queryTokens.Intersect(entryTokens, StringComparer.OrdinalIgnoreCase).Count();
                    // Worked score: the query "deploy script path" (3 tokens) against an entry
                    // containing "deploy" and "path", used twice and last used yesterday, gives
                    // 2/3 + 0.1 + 0.1 ≈ 0.87. The frequency bonus is 0.05 per use, capped at 0.3.
                    var baseScore = queryTokens.Count > 0 ? (double)hits / queryTokens.Count : 0;

                    // 사용빈도 보너스 (최대 0.3)
                    var freqBonus = Math.Min(e.UseCount * 0.05, 0.3);

                    // 최신성 보너스 (7일 이내 0.1)
                    var recencyBonus = (DateTime.Now - e.LastUsedAt).TotalDays < 7 ? 0.1 : 0;

                    return (entry: e, score: hits > 0 ? baseScore + freqBonus + recencyBonus : 0);
                })
                .Where(x => x.score > 0.1)
                .OrderByDescending(x => x.score)
                .Take(maxCount)
                .Select(x =>
                {
                    // The score is written into the shared entry, so Relevance reflects the latest
                    // query. Nothing is saved here.
                    x.entry.Relevance = x.score;
                    return x.entry;
                })
                .ToList();

            return scored;
        }
    }

    /// <summary>항목 접근 시 빈도/시간 갱신.</summary>
    public void Touch(string id)
    {
        lock (_lock)
        {
            var entry = _entries.FirstOrDefault(e => e.Id == id);
            if (entry != null)
            {
                entry.UseCount++;
                entry.LastUsedAt = DateTime.Now;
                Save();
            }
        }
    }

    /// <summary>특정 항목 삭제.</summary>
    public bool Remove(string id)
    {
        lock (_lock)
        {
            var removed = _entries.RemoveAll(e => e.Id == id) > 0;
            if (removed) Save();
            return removed;
        }
    }

    /// <summary>전체 메모리 초기화.</summary>
    public void Clear()
    {
        lock (_lock)
        {
            _entries.Clear();
            Save();
        }
    }

    // ─── 무한 성장 방지 ──────────────────────────────────────────────────
    private void Prune()
    {
        int max = 100;
        // A null App or settings service, or any exception, leaves the limit at 100.
        try { max = CurrentApp?.SettingsService?.Settings.Llm.MaxMemoryEntries ?? 100; } catch { }
        if (_entries.Count <= max) return;

        // The least-used entries go first, and ties are broken by the oldest LastUsedAt. Example:
        // a limit of 100 and 101 entries removes one. Global and folder entries compete for the
        // same limit.
        var toRemove = _entries
            .OrderBy(e => e.UseCount)
            .ThenBy(e => e.LastUsedAt)
            .Take(_entries.Count - max)
            .ToList();

        foreach (var entry in toRemove)
            _entries.Remove(entry);
    }

    // ─── 저장/로드 ──────────────────────────────────────────────────────
    private void Save()
    {
        Directory.CreateDirectory(MemoryDir);

        // 전역 메모리 저장
        var globalEntries = _entries.Where(e => e.WorkFolder == null).ToList();
        SaveToFile(GetFilePath(null), globalEntries);

        // workFolder별 메모리 저장
        if (!string.IsNullOrEmpty(_currentWorkFolder))
        {
            var folderEntries = _entries.Where(e => e.WorkFolder != null).ToList();
            SaveToFile(GetFilePath(_currentWorkFolder), folderEntries);
        }
    }

    private void SaveToFile(string path, List<MemoryEntry> entries)
    {
        try
        {
            var json = JsonSerializer.Serialize(entries, JsonOptions);
            var encrypted = CryptoService.PortableEncrypt(json);
            // Writing a temporary file and then moving it over the target leaves the previous file
            // intact if the write fails. Errors are only logged, so callers never see a failed
            // save.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, encrypted);
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex)
        {
            LogService.Warn($"메모리 저장 실패: {ex.Message}");
        }
    }

    private void LoadFromFile(string path)
    {
        if (!File.Exists(path)) return;

        try
        {
            var encrypted = File.ReadAllText(path);
            var json = CryptoService.PortableDecrypt(encrypted);
            // An empty decryption result counts as no entries. Decryption and JSON errors are
            // logged and the file is skipped.
            if (string.IsNullOrEmpty(json)) return;

            var loaded = JsonSerializer.Deserialize<List<MemoryEntry>>(json, JsonOptions);
            if (loaded != null) _entries.AddRange(loaded);
        }
        catch (Exception ex)
        {
            LogService.Warn($"메모리 로드 실패 ({path}): {ex.Message}");
        }
    }

    /// <summary>
    /// null이면 전역 경로, 지정하면 SHA256(workFolder).Substring(0,16) + ".dat".
    /// </summary>
    private static string GetFilePath(string? workFolder)
    {
        if (string.IsNullOrEmpty(workFolder))
            return Path.Combine(MemoryDir, "_global.dat");

        // The path is lowercased before hashing, so folders that differ only in case share one
        // file. The 16 hex characters keep the first 8 bytes of the SHA-256 digest.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(workFolder.ToLowerInvariant()))).Substring(0, 16);
        return Path.Combine(MemoryDir, $"{hash}.dat");
    }

    /// <summary>Jaccard 유사도 계산 (0.0 ~ 1.0).</summary>
    private static double CalculateSimilarity(string a, string b)
    {
        var tokensA = Tokenize(a);
        var tokensB = Tokenize(b);

        // Texts made only of punctuation or single characters have no tokens, so they score 0 and
        // never merge.
        if (tokensA.Count == 0 || tokensB.Count == 0) return 0;

        var intersection = tokensA.Intersect(tokensB, StringComparer.OrdinalIgnoreCase).Count();
        var union = tokensA.Union(tokensB, StringComparer.OrdinalIgnoreCase).Count();

        return union > 0 ? (double)intersection / union : 0;
    }

    /// <summary>
    /// Splits on anything other than a letter, digit or underscore, keeps runs of two or more
    /// characters, and compares them case-insensitively. Example: "C# is a_b OK" yields {is, a_b,
    /// OK}.
    /// </summary>
    private static HashSet<string> Tokenize(string text)
    {
        var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var sb = new StringBuilder();
        foreach (var c in text)
        {
            if (char.IsLetterOrDigit(c) || c == '_')
                sb.Append(c);
            else if (sb.Length > 1)
            {
                tokens.Add(sb.ToString());
                sb.Clear();
            }
            else
                sb.Clear();
        }
        // The last run has no separator after it, so it is added here.
        if (sb.Length > 1) tokens.Add(sb.ToString());
        return tokens;
    }
}

/// <summary>
/// 에이전트 메모리 항목. 목표/사실/선호도/진행상황을 저장.
/// </summary>
public class MemoryEntry
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("type")]
    public string Type { get; set; } = "fact";

    [JsonPropertyName("content")]
    public string Content { get; set; } = "";

    [JsonPropertyName("source")]
    public string Source { get; set; } = "";

    [JsonPropertyName("createdAt")]
    public DateTime CreatedAt { get; set; }

    [JsonPropertyName("lastUsedAt")]
    public DateTime LastUsedAt { get; set; }

    [JsonPropertyName("useCount")]
    public int UseCount { get; set; }

    /// <summary>
    /// GetRelevant overwrites this with the latest query score, and Add starts it at 1.0.
    /// </summary>
    [JsonPropertyName("relevance")]
    public double Relevance { get; set; }

    /// <summary>이 메모리가 속한 작업 폴더. null = 전역 공용.</summary>
    [JsonPropertyName("workFolder")]
    public string? WorkFolder { get; set; }
}
