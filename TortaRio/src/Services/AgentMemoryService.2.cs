/*
 * Keeps memory entries in one list guarded by a lock and stores them as encrypted JSON files in
 * the user's application-data folder: one global file, plus one file per work folder named by a
 * hash of its path. Load sets the current work folder, which Save uses to choose the folder file.
 * Add, Touch, Remove and Clear write the files whenever they change the list. Add skips
 * near-duplicates by token overlap and trims the list to a configured size. GetRelevant ranks
 * entries against a query by shared tokens, with bonuses for usage and recency.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TortaRio.Models;

namespace TortaRio.Services;

/// <summary>
/// 에이전트 장기 메모리 서비스.
/// 대화 간 중요한 정보(사실, 선호, 컨텍스트)를 영속 저장하고 검색합니다.
/// 글로벌 메모리 + 폴더별 메모리 지원.
/// </summary>
public class AgentMemoryService
{
    private static readonly string MemoryDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TortaRio", "memory");

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Holds global and folder entries together; a null WorkFolder marks a global entry, and Save
    /// splits the list on that.
    /// </summary>
    private readonly List<MemoryEntry> _entries = new();
    /// <summary>
    /// Public members take this lock, and the private helpers they call assume it is already held.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Set only by Load; when null or empty, Save writes only the global file.
    /// </summary>
    private string? _currentWorkFolder;

    public int Count { get { lock (_lock) return _entries.Count; } }
    /// <summary>
    /// Returns a copied list so callers can enumerate without holding the lock, though the entry
    /// objects are shared.
    /// </summary>
    public IReadOnlyList<MemoryEntry> All { get { lock (_lock) return _entries.ToList(); } }

    /// <summary>메모리 로드 (글로벌 + 폴더별).</summary>
    public void Load(string? workFolder)
    {
        lock (_lock)
        {
            // Discards the current list so that switching folders does not mix in the previous
            // folder's entries.
            _entries.Clear();
            _currentWorkFolder = workFolder;

            // 글로벌 메모리
            var globalFile = GetFilePath(null);
            // Global entries are read first, so they precede folder entries in the list.
            LoadFromFile(globalFile);

            // 폴더별 메모리
            if (!string.IsNullOrEmpty(workFolder))
            {
                var folderFile = GetFilePath(workFolder);
                LoadFromFile(folderFile);
            }
        }
    }

    /// <summary>메모리 항목 추가 (중복 자동 필터).</summary>
    public MemoryEntry Add(string type, string content, string? source = null, string? workFolder = null)
    {
        lock (_lock)
        {
            // 중복 검출: 유사한 내용이 이미 있으면 스킵
            var existing = _entries.FirstOrDefault(e =>
                e.Type == type && CalculateSimilarity(e.Content, content) > 0.8);
            // A match needs the same type and a Jaccard token similarity above 0.8; for example, 9
            // shared tokens in a 10-token union gives 0.9. The existing entry's use stats are
            // bumped, and its content and work folder are kept.
            if (existing != null)
            {
                existing.LastUsedAt = DateTime.Now;
                existing.UseCount++;
                Save();
                return existing;
            }

            // Id is the first 12 hex characters of a dashless GUID.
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
                WorkFolder = workFolder
            };

            _entries.Add(entry);
            // Prune runs before Save so the written files never exceed the limit.
            Prune();
            Save();
            return entry;
        }
    }

    /// <summary>쿼리 키워드 매칭으로 관련 메모리 검색 (간단한 TF-IDF 스타일 스코어링).</summary>
    public List<MemoryEntry> GetRelevant(string query, int maxCount = 10)
    {
        // A blank query returns an empty list without taking the lock.
        if (string.IsNullOrWhiteSpace(query)) return new();

        lock (_lock)
        {
            var queryTokens = Tokenize(query);
            // Each returned entry gets its score written into Relevance on the shared object; this
            // change is not saved here.
            return _entries
                .Select(e =>
                {
                    var entryTokens = Tokenize(e.Content);
                    int matchCount = queryTokens.Intersect(entryTokens, StringComparer.OrdinalIgnoreCase).Count();
                    // This is the fraction of distinct query tokens found in the entry; for
                    // example, 2 of 4 gives 0.5.
                    double tfidf = queryTokens.Count > 0 ? (double)matchCount / queryTokens.Count : 0;
                    // 사용 빈도 보너스 (최대 0.3)
                    double usageBonus = Math.Min(e.UseCount * 0.05, 0.3);
                    // 최근성 보너스 (7일 이내 +0.1)
                    double recencyBonus = (DateTime.Now - e.LastUsedAt).TotalDays < 7 ? 0.1 : 0;
                    // An entry with no shared token scores 0 whatever its bonuses. Example: 0.5 +
                    // UseCount 3 (0.15) + used within 7 days (0.1) = 0.75. One match out of 20
                    // query tokens with UseCount 1 gives exactly 0.1, which the filter below
                    // drops.
                    return (entry: e, score: matchCount > 0 ? tfidf + usageBonus + recencyBonus : 0);
                })
                .Where(x => x.score > 0.1)
                .OrderByDescending(x => x.score)
                .Take(maxCount)
                .Select(x => { x.entry.Relevance = x.score; return x.entry; })
                .ToList();
        }
    }

    /// <summary>메모리 사용 기록 (useCount 증가 + lastUsedAt 갱신).</summary>
    public void Touch(string id)
    {
        lock (_lock)
        {
            var e = _entries.FirstOrDefault(x => x.Id == id);
            if (e != null)
            {
                e.UseCount++;
                e.LastUsedAt = DateTime.Now;
                Save();
            }
        }
    }

    /// <summary>메모리 항목 삭제.</summary>
    public bool Remove(string id)
    {
        lock (_lock)
        {
            // Files are rewritten only when at least one entry was removed.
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
            // Save then writes an empty list to the global file and, if a folder is loaded, to
            // that folder's file.
            _entries.Clear();
            Save();
        }
    }

    // ─── 내부 메서드 ───

    private void Prune()
    {
        int maxCount = 100;
        // If the current application is not App or its settings are missing, the null-coalescing
        // keeps 100; any exception also keeps 100.
        try { maxCount = (System.Windows.Application.Current as App)?.SettingsService?.Settings.Llm.MaxMemoryEntries ?? 100; }
        catch { /* 설정 미초기화 시 기본값 유지 */ }

        if (_entries.Count <= maxCount) return;

        // 사용 횟수 낮고 오래된 항목 먼저 정리
        var toRemove = _entries
            .OrderBy(e => e.UseCount)
            .ThenBy(e => e.LastUsedAt)
            .Take(_entries.Count - maxCount)
            .ToList();
        // Entries with the lowest use counts go first, with the oldest LastUsedAt breaking ties;
        // for example, 103 entries against a limit of 100 drop three.
        foreach (var e in toRemove)
            _entries.Remove(e);
    }

    private void Save()
    {
        Directory.CreateDirectory(MemoryDir);

        // 글로벌 메모리 저장
        var globalEntries = _entries.Where(e => e.WorkFolder == null).ToList();
        SaveToFile(GetFilePath(null), globalEntries);

        // 현재 폴더 메모리 저장
        if (!string.IsNullOrEmpty(_currentWorkFolder))
        {
            // Every entry with any WorkFolder value goes into the current folder's file.
            var folderEntries = _entries.Where(e => e.WorkFolder != null).ToList();
            SaveToFile(GetFilePath(_currentWorkFolder), folderEntries);
        }
    }

    private void SaveToFile(string path, List<MemoryEntry> entries)
    {
        try
        {
            // 암호화 저장 (LLM 추출 데이터 보호)
            var plainJson = JsonSerializer.Serialize(entries, JsonOptions);
            // The file holds the PortableEncrypt output rather than plain JSON, and LoadFromFile
            // reverses it with PortableDecrypt.
            var encrypted = CryptoService.PortableEncrypt(plainJson);
            // 원자적 쓰기: tmp → move
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, encrypted);
            // Writing to a .tmp file and then moving it over the target leaves the previous file
            // intact if the write fails partway.
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so the in-memory list stays changed even when the
            // file is not.
            LogService.Warn($"메모리 저장 실패: {ex.Message}");
        }
    }

    private void LoadFromFile(string path)
    {
        if (!File.Exists(path)) return;
        try
        {
            var content = File.ReadAllText(path);
            var json = CryptoService.PortableDecrypt(content);
            // An empty decrypt result is treated as no data.
            if (string.IsNullOrEmpty(json)) return;
            var loaded = JsonSerializer.Deserialize<List<MemoryEntry>>(json, JsonOptions);
            // Appends rather than replaces, which lets Load combine the global and folder files.
            if (loaded != null)
                _entries.AddRange(loaded);
        }
        catch (Exception ex)
        {
            LogService.Warn($"메모리 로드 실패 ({path}): {ex.Message}");
        }
    }

    private static string GetFilePath(string? workFolder)
    {
        if (string.IsNullOrEmpty(workFolder))
            return Path.Combine(MemoryDir, "_global.dat");

        // 폴더 경로 해시
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes(workFolder.ToLowerInvariant()))).Substring(0, 16);
        // The path is lowercased before hashing, so paths differing only in case share a file; the
        // file is named by the first 16 hex digits of the SHA-256.
        return Path.Combine(MemoryDir, $"{hash}.dat");
    }

    /// <summary>간단한 Jaccard 유사도.</summary>
    private static double CalculateSimilarity(string a, string b)
    {
        var setA = Tokenize(a);
        var setB = Tokenize(b);
        // An empty token set on either side yields 0, so text with no token of two or more
        // characters is never a duplicate.
        if (setA.Count == 0 || setB.Count == 0) return 0;
        int intersection = setA.Intersect(setB, StringComparer.OrdinalIgnoreCase).Count();
        int union = setA.Union(setB, StringComparer.OrdinalIgnoreCase).Count();
        return union > 0 ? (double)intersection / union : 0;
    }

    /// <summary>텍스트를 키워드 토큰으로 분할 (2글자 이상).</summary>
    private static HashSet<string> Tokenize(string text)
    {
        var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var sb = new StringBuilder();
        foreach (var c in text)
        {
            // Letters, digits and underscores build a token, and any other character ends it.
            if (char.IsLetterOrDigit(c) || c == '_')
                sb.Append(c);
            else
            {
                // Single-character runs are dropped; for example, "a b_c de" yields b_c and de.
                if (sb.Length > 1) tokens.Add(sb.ToString());
                sb.Clear();
            }
        }
        // Flushes the last token when the text ends without a separator.
        if (sb.Length > 1) tokens.Add(sb.ToString());
        return tokens;
    }
}

/// <summary>메모리 항목.</summary>
public class MemoryEntry
{
    /// <summary>
    /// These attribute names fix the JSON format, so renaming a property leaves stored files
    /// readable.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("type")] public string Type { get; set; } = "fact";
    [JsonPropertyName("content")] public string Content { get; set; } = "";
    [JsonPropertyName("source")] public string Source { get; set; } = "";
    [JsonPropertyName("createdAt")] public DateTime CreatedAt { get; set; }
    [JsonPropertyName("lastUsedAt")] public DateTime LastUsedAt { get; set; }
    [JsonPropertyName("useCount")] public int UseCount { get; set; }
    [JsonPropertyName("relevance")] public double Relevance { get; set; }
    /// <summary>
    /// Null marks a global entry, and Save uses this to choose the file.
    /// </summary>
    [JsonPropertyName("workFolder")] public string? WorkFolder { get; set; }
}
