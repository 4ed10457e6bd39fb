/*
 * Builds and queries a per-folder keyword index stored in a SQLite file. IndexAsync scans the
 * folder, deletes rows for vanished files, and re-indexes new or changed files as 50-line chunks
 * with per-chunk token counts. It then recomputes document frequencies from scratch. Search
 * tokenizes the query the same way, gathers chunks sharing any token, and ranks them by cosine
 * similarity of TF-IDF weighted vectors. Every private database method dereferences _db, so
 * EnsureDb must run first, through IndexAsync or TryLoadExisting. _totalDocs and _indexed are the
 * shared state that Search and the IDF formula read.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
namespace TortaRio.Services;
/// <summary>
/// 프로젝트 코드를 SQLite로 인덱싱하여 TF-IDF 기반 RAG 검색 제공.
/// %APPDATA%/TortaRio/index/에 저장.
/// </summary>
public class CodeIndexService : IDisposable
{
    private static App? CurrentApp => System.Windows.Application.Current as App;

    /// <summary>
    /// One open connection at a time, bound to _workFolder. It is replaced when a different folder
    /// is requested and set to null by Dispose.
    /// </summary>
    private SqliteConnection? _db;
    private bool _indexed;
    /// <summary>
    /// Chunk count N used in idf = ln(1 + N/(1+df)). It is refreshed after each index run or load.
    /// </summary>
    private int _totalDocs;

    public bool IsIndexed => _indexed;
    public int ChunkCount => _totalDocs;

    // ─── 경로 / DB 설정 ──────────────────────────────────────────────────────
    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "is", "at", "of", "on", "and", "or", "not", "in", "to", "for", "it", "be", "as",
        "do", "by", "this", "that", "with", "from", "but", "an", "are", "was", "were", "been", "being",
        "have", "has", "had", "if", "else", "then", "than", "so", "no", "yes",
        "var", "int", "string", "void", "null", "new", "return", "get", "set",
        "public", "private", "class", "static", "using", "namespace",
        "true", "false", "import", "export", "function", "const", "let", "def", "self"
    };

    /// <summary>
    /// Only files whose extension appears here, compared case-insensitively, are scanned. Files
    /// without an extension are never indexed.
    /// </summary>
    private static readonly HashSet<string> CodeExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".cs", ".py", ".js", ".ts", ".tsx", ".jsx", ".java", ".cpp", ".c", ".h", ".hpp",
        ".go", ".rs", ".rb", ".php", ".swift", ".kt", ".scala", ".html", ".css", ".scss",
        ".json", ".xml", ".yaml", ".yml", ".md", ".txt", ".sql", ".sh", ".bat", ".ps1",
        ".csproj", ".sln", ".gradle", ".pom"
    };

    private string GetDbPath(string workFolder)
    {
        // The folder path is lowercased before hashing, so paths differing only in letter case
        // share one database file. The first 16 hex characters (8 bytes of the SHA-256 digest)
        // form the file name.
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(workFolder.ToLowerInvariant())))[..16];
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TortaRio", "index");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, $"{hash}.db");
    }

    private string _workFolder = "";

    private void EnsureDb(string workFolder)
    {
        // This comparison is exact and case-sensitive, so a differently cased path to the same
        // folder reopens the same file through a new connection.
        if (_db != null && _workFolder == workFolder) return;
        _db?.Dispose();
        _workFolder = workFolder;

        string dbPath = GetDbPath(workFolder);
        _db = new SqliteConnection($"Data Source={dbPath}");
        _db.Open();

        using (var cmd = _db.CreateCommand())
        {
            // WAL with NORMAL sync gives faster writes during bulk inserts, at the cost of some
            // durability if power is lost.
            cmd.CommandText = @"
PRAGMA journal_mode=WAL;
PRAGMA synchronous=NORMAL;";
            cmd.ExecuteNonQuery();
        }

        using var ddl = _db.CreateCommand();
        // Every statement uses IF NOT EXISTS, so running this on each open leaves an existing
        // database intact. tokens holds one row per chunk and token with its count. doc_freq is
        // derived entirely from tokens.
        ddl.CommandText = @"
    CREATE TABLE IF NOT EXISTS files (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        path TEXT NOT NULL UNIQUE,
        last_modified TEXT NOT NULL,
        file_size INTEGER NOT NULL
    );
    CREATE TABLE IF NOT EXISTS chunks (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        file_id INTEGER NOT NULL,
        start_line INTEGER NOT NULL,
        end_line INTEGER NOT NULL,
        content TEXT NOT NULL,
        FOREIGN KEY (file_id) REFERENCES files(id) ON DELETE CASCADE
    );
    CREATE TABLE IF NOT EXISTS tokens (
        chunk_id INTEGER NOT NULL,
        token TEXT NOT NULL,
        tf INTEGER NOT NULL,
        FOREIGN KEY (chunk_id) REFERENCES chunks(id) ON DELETE CASCADE
    );
    CREATE TABLE IF NOT EXISTS doc_freq (
        token TEXT PRIMARY KEY,
        df INTEGER NOT NULL
    );
    CREATE TABLE IF NOT EXISTS meta (
        key TEXT PRIMARY KEY,
        value TEXT NOT NULL
    );
    CREATE INDEX IF NOT EXISTS idx_tokens_chunk ON tokens(chunk_id);
    CREATE INDEX IF NOT EXISTS idx_tokens_token ON tokens(token);
    CREATE INDEX IF NOT EXISTS idx_chunks_file ON chunks(file_id);";
        ddl.ExecuteNonQuery();
    }

    // ─── 인덱싱 ──────────────────────────────────────────────────────────────

    public async Task IndexAsync(string workFolder, CancellationToken ct = default)
    {
        // A missing or empty folder returns without touching the database or the indexed state.
        if (string.IsNullOrEmpty(workFolder) || !Directory.Exists(workFolder)) return;
        EnsureDb(workFolder);

        // ct only keeps the task from starting if it is already cancelled. Inside the task it is
        // checked once per file.
        await Task.Run(() =>
        {
            var existing = LoadExistingFiles();
            // The default limit is 500 KB. A setting overrides it only when present and positive,
            // and any exception while reading settings keeps the default.
            int maxFileKbForScan = 500;
            try { if (CurrentApp?.SettingsService?.Settings.Llm.Code.CodeIndexMaxFileKb is { } kb and > 0) maxFileKbForScan = kb; } catch { }
            var files = ScanFiles(workFolder, maxFileKbForScan);

            int added = 0, updated = 0, removed = 0;

            // 삭제된 파일 제거
            foreach (var (path, id) in existing)
                if (!files.ContainsKey(path)) { RemoveFileFromIndex(id); removed++; }

            // 추가/갱신된 파일 인덱싱
            foreach (var (path, info) in files)
            {
                // Cancellation stops further files, but doc_freq, the chunk count and meta are
                // still updated below from whatever was processed so far.
                if (ct.IsCancellationRequested) break;
                // Change detection compares the round-trip ISO timestamp string and the byte size
                // with the stored values. A file whose timestamp changed without a content change
                // is still re-indexed.
                var lastMod = info.LastWriteTimeUtc.ToString("O");
                var size = info.Length;

                if (existing.TryGetValue(path, out var fid))
                {
                    if (!IsFileChanged(fid, lastMod, size)) continue;
                    // A changed file is deleted and inserted again under a new id rather than
                    // updated in place.
                    RemoveFileFromIndex(fid);
                    updated++;
                }
                else added++;

                IndexFile(workFolder, path, lastMod, size);
            }

            // Document frequencies are recomputed over all tokens once, after every insert and
            // delete, rather than adjusted per file.
            RebuildDocFreq();
            _totalDocs = GetTotalChunkCount();
            // An empty folder, or one whose matching files are all blank, leaves _indexed false,
            // so Search returns nothing.
            _indexed = _totalDocs > 0;

            SaveMeta("lastIndexed", DateTime.UtcNow.ToString("O"));
            SaveMeta("workFolder", workFolder);

            LogService.Info($"코드 인덱싱 완료: {_totalDocs}개 청크 (추가:{added} 갱신:{updated} 삭제:{removed}) [{workFolder}]");
        }, ct);
    }

    private Dictionary<string, int> LoadExistingFiles()
    {
        // Keys are relative paths compared case-insensitively, matching the keys ScanFiles
        // produces, so both sides of the comparison in IndexAsync line up.
        var dict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        using var cmd = _db!.CreateCommand();
        cmd.CommandText = "SELECT id, path FROM files";
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) dict[reader.GetString(1)] = reader.GetInt32(0);
        return dict;
    }

    private Dictionary<string, FileInfo> ScanFiles(string workFolder, int maxFileKb = 500)
    {
        var result = new Dictionary<string, FileInfo>(StringComparer.OrdinalIgnoreCase);
        // Long arithmetic keeps large settings from overflowing int. For example, 500 gives 512000
        // bytes.
        long maxBytes = maxFileKb * 1024L;

        try
        {
            // Enumeration descends at most 8 directory levels below the root and silently skips
            // folders it cannot open.
            var enumerationOptions = new EnumerationOptions
            {
                RecurseSubdirectories = true,
                IgnoreInaccessible = true,
                MaxRecursionDepth = 8
            };

            var files = Directory.EnumerateFiles(workFolder, "*.*", enumerationOptions);
            foreach (var fileName in files)
            {
                string ext = Path.GetExtension(fileName);
                if (!CodeExtensions.Contains(ext)) continue;

                // A file that fails FileInfo or relative-path resolution is skipped on its own. A
                // failure in the enumeration itself lands in the outer catch, which returns
                // whatever was collected before it.
                try
                {
                    var info = new FileInfo(fileName);
                    if (info.Length > maxBytes) continue;

                    string relativePath = Path.GetRelativePath(workFolder, fileName);
                    result[relativePath] = info;
                }
                catch { }
            }
        }
        catch { }

        return result;
    }

    private bool IsFileChanged(int fileId, string lastMod, long size)
    {
        using var cmd = _db!.CreateCommand();
        cmd.CommandText = "SELECT last_modified, file_size FROM files WHERE id = @id";
        cmd.Parameters.AddWithValue("@id", fileId);
        using var reader = cmd.ExecuteReader();
        // A missing row counts as changed.
        if (!reader.Read()) return true;
        return reader.GetString(0) != lastMod || reader.GetInt64(1) != size;
    }

    private void RemoveFileFromIndex(int fileId)
    {
        // chunk IDs 먼저 수집
        var chunkIds = new List<int>();
        // Child rows are deleted explicitly in order: tokens first, then chunks, then the file
        // row. This leaves nothing referring to a removed parent, whether or not cascading deletes
        // run.
        using (var cmd = _db!.CreateCommand())
        {
            cmd.CommandText = "SELECT id FROM chunks WHERE file_id = @fid";
            cmd.Parameters.AddWithValue("@fid", fileId);
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) chunkIds.Add(reader.GetInt32(0));
        }

        foreach (var cid in chunkIds)
        {
            using var cmd = _db!.CreateCommand();
            cmd.CommandText = "DELETE FROM tokens WHERE chunk_id = @cid";
            cmd.Parameters.AddWithValue("@cid", cid);
            cmd.ExecuteNonQuery();
        }

        using (var cmd = _db!.CreateCommand())
        {
            cmd.CommandText = "DELETE FROM chunks WHERE file_id = @fid";
            cmd.Parameters.AddWithValue("@fid", fileId);
            cmd.ExecuteNonQuery();
        }

        using (var cmd = _db!.CreateCommand())
        {
            cmd.CommandText = "DELETE FROM files WHERE id = @fid";
            cmd.Parameters.AddWithValue("@fid", fileId);
            cmd.ExecuteNonQuery();
        }
    }

    private void IndexFile(string workFolder, string relPath, string lastMod, long size)
    {
        try
        {
            string fullPath = Path.Combine(workFolder, relPath);
            // The file is read as UTF-8. If reading throws, the outer catch skips the file
            // silently. Because no files row is written in that case, the next run treats the file
            // as new.
            string content = File.ReadAllText(fullPath, Encoding.UTF8);

            // 파일 레코드 삽입
            int fileId;
            using (var cmd = _db!.CreateCommand())
            {
                // The file row is inserted outside the transaction so its id is available as the
                // foreign key for every chunk below.
                cmd.CommandText = "INSERT INTO files (path, last_modified, file_size) VALUES (@p, @m, @s) RETURNING id";
                cmd.Parameters.AddWithValue("@p", relPath);
                cmd.Parameters.AddWithValue("@m", lastMod);
                cmd.Parameters.AddWithValue("@s", size);
                fileId = Convert.ToInt32(cmd.ExecuteScalar());
            }

            // 50줄 단위 청크 분할
            var lines = content.Split('\n');
            // Chunk and token inserts share one transaction, committed once per file. If an insert
            // throws, Dispose without Commit rolls them back.
            var tx = _db.BeginTransaction();
            try
            {
                // Chunk ranges are 1-based and inclusive: 120 lines give chunks 1-50, 51-100 and
                // 101-120. Whitespace-only chunks get no row, which leaves gaps in the stored line
                // ranges.
                for (int i = 0; i < lines.Length; i += 50)
                {
                    var chunkLines = lines.AsSpan(i, Math.Min(50, lines.Length - i));
                    string chunkText = string.Join("\n", chunkLines.ToArray());
                    if (string.IsNullOrWhiteSpace(chunkText)) continue;

                    int endLine = Math.Min(i + 50, lines.Length);

                    // 청크 삽입
                    int chunkId;
                    using (var cmd = _db.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = "INSERT INTO chunks (file_id, start_line, end_line, content) VALUES (@f, @s, @e, @c) RETURNING id";
                        cmd.Parameters.AddWithValue("@f", fileId);
                        cmd.Parameters.AddWithValue("@s", i + 1);
                        cmd.Parameters.AddWithValue("@e", endLine);
                        cmd.Parameters.AddWithValue("@c", chunkText);
                        chunkId = Convert.ToInt32(cmd.ExecuteScalar());
                    }

                    // 토큰 TF 계산
                    var tokenCounts = Tokenize(chunkText);
                    // Each distinct token of the chunk, bigrams included, becomes one row holding
                    // its count.
                    foreach (var (token, tf) in tokenCounts)
                    {
                        using var cmd = _db.CreateCommand();
                        cmd.Transaction = tx;
                        cmd.CommandText = "INSERT INTO tokens (chunk_id, token, tf) VALUES (@cid, @t, @tf)";
                        cmd.Parameters.AddWithValue("@cid", chunkId);
                        cmd.Parameters.AddWithValue("@t", token);
                        cmd.Parameters.AddWithValue("@tf", tf);
                        cmd.ExecuteNonQuery();
                    }
                }
                tx.Commit();
            }
            finally { tx.Dispose(); }
        }
        catch { }
    }

    private void RebuildDocFreq()
    {
        using var cmd = _db!.CreateCommand();
        // df is the number of distinct chunks that contain the token. For example, a token
        // appearing 5 times in one chunk and once in another gets df 2.
        cmd.CommandText = @"
    DELETE FROM doc_freq;
    INSERT INTO doc_freq (token, df)
    SELECT token, COUNT(DISTINCT chunk_id) FROM tokens GROUP BY token;";
        cmd.ExecuteNonQuery();
    }

    private int GetTotalChunkCount()
    {
        using var cmd = _db!.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM chunks";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    private void SaveMeta(string key, string value)
    {
        using var cmd = _db!.CreateCommand();
        cmd.CommandText = "INSERT OR REPLACE INTO meta (key, value) VALUES (@k, @v)";
        cmd.Parameters.AddWithValue("@k", key);
        cmd.Parameters.AddWithValue("@v", value);
        cmd.ExecuteNonQuery();
    }

    // ─── TF-IDF 검색 ─────────────────────────────────────────────────────────

    public List<SearchResult> Search(string query, int maxResults = 5)
    {
        // Returns an empty list before any index is loaded and after Dispose.
        if (!_indexed || _db == null || _totalDocs == 0) return [];

        var queryTokens = Tokenize(query);
        if (queryTokens.Count == 0) return [];

        // 쿼리 토큰의 DF 로드
        var dfMap = new Dictionary<string, int>();
        // Query tokens absent from doc_freq get no entry here and are scored with df 0.
        foreach (var token in queryTokens.Keys)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "SELECT df FROM doc_freq WHERE token = @t";
            cmd.Parameters.AddWithValue("@t", token);
            if (cmd.ExecuteScalar() is object val)
                dfMap[token] = Convert.ToInt32(val);
        }

        // 쿼리 토큰을 포함하는 청크 수집
        var chunkIds = new HashSet<int>();
        // Candidates are the chunks containing at least one query word or bigram. Every other
        // chunk would score 0.
        foreach (var token in queryTokens.Keys)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "SELECT DISTINCT chunk_id FROM tokens WHERE token = @t";
            cmd.Parameters.AddWithValue("@t", token);
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) chunkIds.Add(reader.GetInt32(0));
        }

        if (chunkIds.Count == 0) return [];

        // 청크별 TF-IDF 유사도 계산
        var scored = new List<(int chunkId, double score)>();

        foreach (var cid in chunkIds)
        {
            // 이 청크의 토큰 로드
            var docTokens = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // The chunk's full token vector is loaded because its magnitude is needed in the
            // cosine denominator.
            using (var cmd = _db.CreateCommand())
            {
                cmd.CommandText = "SELECT token, tf FROM tokens WHERE chunk_id = @cid";
                cmd.Parameters.AddWithValue("@cid", cid);
                using var reader = cmd.ExecuteReader();
                while (reader.Read()) docTokens[reader.GetString(0)] = reader.GetInt32(1);
            }
            using (var cmd = _db.CreateCommand())
            {
                cmd.CommandText = "SELECT t.token, d.df FROM tokens t JOIN doc_freq d ON d.token = t.token WHERE t.chunk_id = @cid";
                cmd.Parameters.AddWithValue("@cid", cid);
                using var reader = cmd.ExecuteReader();
                while (reader.Read()) dfMap[reader.GetString(0)] = reader.GetInt32(1);
            }

            double score = ComputeTfIdfSimilarity(queryTokens, docTokens, dfMap);
            // Scores at or below 0.01 are discarded.
            if (score > 0.01) scored.Add((cid, score));
        }

        // Only the top maxResults chunks have their path and content read back.
        var topChunks = scored.OrderByDescending(s => s.score).Take(maxResults).ToList();

        var results = new List<SearchResult>();
        foreach (var (cid, score) in topChunks)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = @"
    SELECT f.path, c.start_line, c.end_line, c.content
    FROM chunks c JOIN files f ON c.file_id = f.id
    WHERE c.id = @cid";
            cmd.Parameters.AddWithValue("@cid", cid);
            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                // Preview keeps the first 200 characters plus "..." for longer chunks. Score is
                // the cosine value, which lies between 0 and 1 because all weights are
                // non-negative.
                results.Add(new SearchResult
                {
                    FilePath = reader.GetString(0),
                    StartLine = reader.GetInt32(1),
                    EndLine = reader.GetInt32(2),
                    Preview = reader.GetString(3) is string c && c.Length > 200 ? c[..200] + "..." : reader.GetString(3),
                    Score = score
                });
            }
        }

        return results;
    }

    /// <summary>DB에 인덱스가 있으면 로드.</summary>
    public void TryLoadExisting(string workFolder)
    {
        // Opens an existing database without scanning. If no index file exists, state stays as it
        // was and IndexAsync must build one.
        if (string.IsNullOrEmpty(workFolder) || !Directory.Exists(workFolder)) return;
        string dbPath = GetDbPath(workFolder);
        if (!File.Exists(dbPath)) return;

        EnsureDb(workFolder);
        _totalDocs = GetTotalChunkCount();
        _indexed = _totalDocs > 0;
        if (_indexed) LogService.Info($"기존 코드 인덱스 로드: {_totalDocs}개 청크 [{workFolder}]");
    }

    // ─── TF-IDF 알고리즘 ─────────────────────────────────────────────────────

    private double ComputeTfIdfSimilarity(Dictionary<string, int> queryTf, Dictionary<string, int> docTf, Dictionary<string, int> dfMap)
    {
        // Cosine similarity of TF-IDF vectors, where weight = tf × ln(1 + N/(1+df)). With N = 100
        // chunks and df = 9, idf = ln(1 + 100/10) = ln 11 ≈ 2.40, so a query token occurring twice
        // weighs about 4.80.
        double dotProduct = 0, queryMag = 0, docMag = 0;

        foreach (var (token, qtf) in queryTf)
        {
            int df = dfMap.GetValueOrDefault(token, 0);
            double idf = Math.Log(1.0 + _totalDocs / (1.0 + df));
            double qWeight = qtf * idf;
            queryMag += qWeight * qWeight;

            if (docTf.TryGetValue(token, out int dtf))
            {
                double dWeight = dtf * idf;
                dotProduct += qWeight * dWeight;
            }
        }

        foreach (var (token, dtf) in docTf)
        {
            int df = dfMap.GetValueOrDefault(token, 0);
            double idf = Math.Log(1.0 + _totalDocs / (1.0 + df));
            double dWeight = dtf * idf;
            docMag += dWeight * dWeight;
        }

        // An empty vector on either side scores 0 instead of dividing by zero.
        if (queryMag == 0 || docMag == 0) return 0;
        return dotProduct / (Math.Sqrt(queryMag) * Math.Sqrt(docMag));
    }

    private static Dictionary<string, int> Tokenize(string text)
    {
        // Counts words and adjacent-word bigrams, all lowercased. For example,
        // "parseJsonFile(path)" yields parse, json, file and path once each, plus the bigrams
        // parse_json, json_file and file_path.
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        // 1. 단어 단위 분리 (코드 식별자 CamelCase 분리 포함)
        var words = Regex.Split(text, @"[^a-zA-Z0-9가-힣_]+")
            .SelectMany(SplitCamelCase)
            .Where(w => w.Length >= 2 && !StopWords.Contains(w));

        // Separators are any character other than an ASCII letter, digit, underscore or Hangul
        // syllable, so snake_case names stay whole. Stop words, matched case-insensitively, and
        // one-character pieces are dropped before counting.
        foreach (var w in words)
        {
            _ = counts.TryGetValue(w.ToLowerInvariant(), out int c);
            counts[w.ToLowerInvariant()] = c + 1;
        }

        // 2. 2-gram 바이그램 생성 (인접 단어 조합)
        var lowerWords = words.Select(w => w.ToLowerInvariant()).ToList();
        // Bigrams pair neighbours in the filtered list, so a dropped stop word makes the words
        // around it adjacent. Because "_" is the joiner, the pieces max and Size give the bigram
        // max_size, which shares its count with a snake_case identifier of the same spelling.
        for (int i = 0; i < lowerWords.Count - 1; i++)
        {
            string bigram = lowerWords[i] + "_" + lowerWords[i + 1];
            counts.TryGetValue(bigram, out int bc);
            counts[bigram] = bc + 1;
        }

        return counts;
    }

    /// <summary>
    /// A new piece starts at every uppercase letter after the first character. For example,
    /// "getHTTPClient" gives get, H, T, T, P and Client, so an uppercase run breaks into single
    /// letters that Tokenize then drops.
    /// </summary>
    private static IEnumerable<string> SplitCamelCase(string word)
    {
        if (string.IsNullOrEmpty(word)) yield break;
        var sb = new System.Text.StringBuilder();
        foreach (char ch in word)
        {
            if (char.IsUpper(ch) && sb.Length > 0)
            {
                yield return sb.ToString();
                sb.Clear();
            }
            sb.Append(ch);
        }
        if (sb.Length > 0) yield return sb.ToString();
    }

    /// <summary>
    /// Clearing _db makes Search return empty. A later IndexAsync or TryLoadExisting call opens a
    /// new connection.
    /// </summary>
    public void Dispose()
    {
        _db?.Dispose();
        _db = null;
    }
}

// ─── 데이터 모델 ─────────────────────────────────────────────────────────────

public class CodeChunk
{
    public string FilePath { get; init; } = "";
    public int StartLine { get; init; }
    public int EndLine { get; init; }
    public string Content { get; init; } = "";
    public Dictionary<string, int> Tokens { get; init; } = new();
}

/// <summary>
/// One ranked chunk returned by Search.
/// </summary>
public class SearchResult
{
    public string FilePath { get; init; } = "";
    public int StartLine { get; init; }
    public int EndLine { get; init; }
    public double Score { get; init; }
    public string Preview { get; init; } = "";

    /// <summary>
    /// Formats as path:start-end with the score to three decimals, for example src/a.cs:1-50
    /// (score: 0.523).
    /// </summary>
    public override string ToString() => $"{FilePath}:{StartLine}-{EndLine} (score: {Score:F3})";
}
