/*
 * Builds and searches a per-folder SQLite index of code chunks ranked by TF-IDF. IndexAsync opens
 * the folder's database through EnsureDb and compares scanned files with stored rows by write time
 * and size. Rows of vanished or changed files are deleted, and new or changed files are re-split
 * into 50-line chunks with per-chunk token counts. doc_freq is then rebuilt from the tokens table.
 * Search tokenizes the query the same way, collects chunks sharing any token, scores each by
 * cosine similarity and returns the best with a preview. _indexed and _totalDocs are set by
 * IndexAsync and TryLoadExisting and gate Search; every DB helper dereferences _db with "!", so
 * EnsureDb must have run first.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using Microsoft.Data.Sqlite;

namespace TortaRio.Services;

/// <summary>
/// 코드 인덱싱 서비스 (SQLite + TF-IDF).
/// 작업 폴더의 코드 파일을 청크로 분할하고 SQLite DB에 TF-IDF 인덱스를 저장/검색합니다.
/// </summary>
public class CodeIndexService : IDisposable
{
    /// <summary>
    /// Applied in Tokenize after camelCase splitting and compared case-insensitively, so "Return"
    /// and "RETURN" are dropped as well; such words never reach the index or a query.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "the","is","at","of","on","and","or","not","in","to","for","it","be","as","do",
        "by","this","that","with","from","but","an","are","was","were","been","being",
        "have","has","had","if","else","then","than","so","no","yes","var","int","string",
        "void","null","new","return","get","set","public","private","class","static","using",
        "namespace","true","false","import","export","function","const","let","def","self"
    };

    /// <summary>
    /// Path.GetExtension returns the extension with its dot, which is why the entries carry one; a
    /// file with no extension yields "" and is skipped.
    /// </summary>
    private static readonly HashSet<string> CodeExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".cs",".py",".js",".ts",".tsx",".jsx",".java",".cpp",".c",".h",".hpp",
        ".go",".rs",".rb",".php",".swift",".kt",".scala",".html",".css",".scss",
        ".json",".xml",".yaml",".yml",".md",".txt",".sql",".sh",".bat",".ps1",
        ".csproj",".sln",".gradle",".pom"
    };

    /// <summary>
    /// Single connection for the current work folder; replaced by EnsureDb when the folder changes
    /// and released in Dispose.
    /// </summary>
    private SqliteConnection? _db;
    private bool _indexed;
    /// <summary>
    /// Used as N in the IDF formula and as the public chunk count; refreshed only after an index
    /// run or TryLoadExisting.
    /// </summary>
    private int _totalDocs;

    public bool IsIndexed => _indexed;
    public int ChunkCount => _totalDocs;

    // ─── DB 경로·초기화 ──────────────────────────────────────────────

    private string GetDbPath(string workFolder)
    {
        // 작업 폴더 경로 해시 기반으로 DB 파일명 결정 (공백/특수문자 문제 방지)
        var hash = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(workFolder.ToLowerInvariant())))[..16];
        // Index files sit under the roaming AppData folder, one per hashed work folder, so the
        // same folder always maps to the same file.
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TortaRio", "index");
        // CreateDirectory does nothing if the folder exists; it must exist before SQLite can
        // create the database file there.
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, $"{hash}.db");
    }

    /// <summary>
    /// Reuses the open connection only for the same folder string, otherwise disposes it and opens
    /// the folder's database; the schema uses IF NOT EXISTS so reopening an existing index leaves
    /// its data intact.
    /// </summary>
    private void EnsureDb(string workFolder)
    {
        // Ordinal comparison: "C:\a" and "c:\a" reopen the connection even though both hash to the
        // same database file.
        if (_db is not null && _workFolder == workFolder)
            return;

        _db?.Dispose();
        _workFolder = workFolder;
        var dbPath = GetDbPath(workFolder);
        _db = new SqliteConnection($"Data Source={dbPath}");
        _db.Open();

        using var pragmaCmd = _db.CreateCommand();
        // WAL journaling with NORMAL synchronous mode reduces disk syncs during the many small
        // inserts of an index run.
        pragmaCmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;";
        pragmaCmd.ExecuteNonQuery();

        using var cmd = _db.CreateCommand();
        cmd.CommandText = """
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
            CREATE INDEX IF NOT EXISTS idx_chunks_file ON chunks(file_id);
            """;
        cmd.ExecuteNonQuery();
    }

    // ─── 인덱서 ────────────────────────────────────────────────────

    /// <summary>작업 폴더를 인덱싱합니다. 변경된 파일만 증분 처리.</summary>
    public async Task IndexAsync(string workFolder, CancellationToken ct = default)
    {
        // A blank or missing folder returns without touching the current index state.
        if (string.IsNullOrEmpty(workFolder) || !Directory.Exists(workFolder)) return;

        // The connection is opened on the caller's thread and then used from the Task.Run worker.
        EnsureDb(workFolder);

        // A token already cancelled keeps the work from starting; once running, cancellation is
        // checked only per file below, and after a break doc_freq and meta are still rebuilt from
        // what was indexed.
        await Task.Run(() =>
        {
            // 현재 DB에 있는 파일 목록 로드
            var existingFiles = LoadExistingFiles();

            // 설정의 CodeIndexMaxFileKb 반영 (기본 500KB)
            int maxFileKb = 500;
            try
            {
                // Any null in the chain yields null, and the "is > 0" pattern rejects null, zero
                // and negative values, keeping 500.
                var maxConfigured = (Application.Current as App)?.SettingsService?.Settings.Llm.Code.CodeIndexMaxFileKb;
                if (maxConfigured is > 0) maxFileKb = maxConfigured.Value;
            }
            catch { /* 설정 조회 실패 시 기본값 유지 */ }

            // 실제 폴더의 파일 목록 스캔
            var currentFiles = ScanFiles(workFolder, maxFileKb);

            var added = 0; var updated = 0; var removed = 0;

            // 삭제된 파일 제거
            foreach (var (path, fileId) in existingFiles)
            {
                // Both dictionaries key on relative paths with OrdinalIgnoreCase, so a case-only
                // rename does not count as a deletion.
                if (!currentFiles.ContainsKey(path))
                {
                    RemoveFileFromIndex(fileId);
                    removed++;
                }
            }

            // 추가/변경된 파일 처리
            foreach (var (path, fileInfo) in currentFiles)
            {
                if (ct.IsCancellationRequested) break;

                // The round-trip "O" text is stored and later compared as a string in
                // IsFileChanged, so both sides must use this same format.
                var lastMod = fileInfo.LastWriteTimeUtc.ToString("O");
                var size = fileInfo.Length;

                // A changed file is not updated in place: its rows are deleted and it is
                // reinserted under a new file id.
                if (existingFiles.TryGetValue(path, out var existingId))
                {
                    // 변경 여부 확인
                    if (!IsFileChanged(existingId, lastMod, size))
                        continue; // 변경 없음

                    RemoveFileFromIndex(existingId);
                    updated++;
                }
                else
                {
                    added++;
                }

                // IndexFile swallows its own errors, so added and updated count attempts, not
                // successful inserts.
                IndexFile(workFolder, path, lastMod, size);
            }

            // 문서 주파수 재계산
            RebuildDocFreq();

            // 메타 업데이트
            _totalDocs = GetTotalChunkCount();
            // A folder with no indexable content leaves the service unindexed, and Search then
            // returns nothing.
            _indexed = _totalDocs > 0;
            SaveMeta("lastIndexed", DateTime.UtcNow.ToString("O"));
            SaveMeta("workFolder", workFolder);

            LogService.Info($"코드 인덱싱 완료: {_totalDocs}개 청크 (추가:{added} 갱신:{updated} 삭제:{removed}) [{workFolder}]");
        }, ct);
    }

    /// <summary>
    /// Maps stored relative path to file id case-insensitively; if two stored paths differ only by
    /// case, the later row read wins.
    /// </summary>
    private Dictionary<string, int> LoadExistingFiles()
    {
        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        using var cmd = _db!.CreateCommand();
        cmd.CommandText = "SELECT id, path FROM files";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            result[reader.GetString(1)] = reader.GetInt32(0);
        }
        return result;
    }

    private Dictionary<string, FileInfo> ScanFiles(string workFolder, int maxFileKb = 500)
    {
        var result = new Dictionary<string, FileInfo>(StringComparer.OrdinalIgnoreCase);
        // Multiplying by a long avoids int overflow; with 500 KB the limit is 512000 bytes, so a
        // 512000-byte file is kept and a 512001-byte one skipped.
        long maxFileSize = maxFileKb * 1024L;

        try
        {
            // Inaccessible directories are skipped and recursion stops eight levels below the
            // root; an exception escaping enumeration ends the scan with the files collected so
            // far.
            var enumerateOptions = new EnumerationOptions
            {
                RecurseSubdirectories = true,
                IgnoreInaccessible = true,
                MaxRecursionDepth = 8,
            };
            foreach (var filePath in Directory.EnumerateFiles(workFolder, "*.*", enumerateOptions))
            {
                // 확장자 필터 (대소문자 무시)
                var ext = Path.GetExtension(filePath);
                // HashSet lookup is case-insensitive, so ".CS" matches ".cs".
                if (!CodeExtensions.Contains(ext)) continue;
                try
                {
                    var fi = new FileInfo(filePath);
                    if (fi.Length > maxFileSize) continue;
                    // The relative path is both the dictionary key and the value stored in
                    // files.path.
                    var rel = Path.GetRelativePath(workFolder, filePath);
                    result[rel] = fi;
                }
                catch { }
            }
        }
        catch { }

        return result;
    }

    /// <summary>
    /// A missing row counts as changed; otherwise the file is changed when either the stored
    /// write-time text or the byte size differs.
    /// </summary>
    private bool IsFileChanged(int fileId, string lastMod, long size)
    {
        using var cmd = _db!.CreateCommand();
        cmd.CommandText = "SELECT last_modified, file_size FROM files WHERE id = @id";
        cmd.Parameters.AddWithValue("@id", fileId);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) return true;
        return reader.GetString(0) != lastMod || reader.GetInt64(1) != size;
    }

    /// <summary>
    /// Deletes tokens, then chunks, then the file row, one auto-committed statement at a time.
    /// </summary>
    private void RemoveFileFromIndex(int fileId)
    {
        // chunk id 목록 조회 후 tokens 삭제 (FK 미지원)
        var chunkIds = new List<int>();
        using (var sel = _db!.CreateCommand())
        {
            sel.CommandText = "SELECT id FROM chunks WHERE file_id = @fid";
            sel.Parameters.AddWithValue("@fid", fileId);
            using var reader = sel.ExecuteReader();
            while (reader.Read()) chunkIds.Add(reader.GetInt32(0));
        }
        // One DELETE per chunk id collected above.
        foreach (var cid in chunkIds)
        {
            using var tokCmd = _db!.CreateCommand();
            tokCmd.CommandText = "DELETE FROM tokens WHERE chunk_id = @cid";
            tokCmd.Parameters.AddWithValue("@cid", cid);
            tokCmd.ExecuteNonQuery();
        }

        using var cmd1 = _db!.CreateCommand();
        cmd1.CommandText = "DELETE FROM chunks WHERE file_id = @fid";
        cmd1.Parameters.AddWithValue("@fid", fileId);
        cmd1.ExecuteNonQuery();

        using var cmd2 = _db.CreateCommand();
        cmd2.CommandText = "DELETE FROM files WHERE id = @fid";
        cmd2.Parameters.AddWithValue("@fid", fileId);
        cmd2.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads the file as UTF-8, registers it in files outside any transaction, then writes all its
    /// chunks and tokens in one transaction; any exception skips just this file.
    /// </summary>
    private void IndexFile(string workFolder, string relPath, string lastMod, long size)
    {
        try
        {
            var fullPath = Path.Combine(workFolder, relPath);
            var content = File.ReadAllText(fullPath, Encoding.UTF8);

            // 파일 등록
            int fileId;
            using (var cmd = _db!.CreateCommand())
            {
                // RETURNING yields the new autoincrement id from the same statement.
                cmd.CommandText = "INSERT INTO files (path, last_modified, file_size) VALUES (@p, @m, @s) RETURNING id";
                cmd.Parameters.AddWithValue("@p", relPath);
                cmd.Parameters.AddWithValue("@m", lastMod);
                cmd.Parameters.AddWithValue("@s", size);
                fileId = Convert.ToInt32(cmd.ExecuteScalar());
            }

            // 청크로 분할 (50줄 단위)
            var lines = content.Split('\n');
            // A 120-line file gives chunks 1–50, 51–100 and 101–120; a trailing newline adds an
            // empty last element that counts toward lines.Length.
            const int chunkSize = 50;

            var tx = _db.BeginTransaction();
            try
            {
                for (int start = 0; start < lines.Length; start += chunkSize)
                {
                    var chunkLines = lines.AsSpan(start, Math.Min(chunkSize, lines.Length - start));
                    var chunkContent = string.Join('\n', chunkLines.ToArray());
                    // Whitespace-only chunks are not stored, so stored line ranges can have gaps.
                    if (string.IsNullOrWhiteSpace(chunkContent)) continue;

                    var endLine = Math.Min(start + chunkSize, lines.Length);

                    // 청크 저장
                    int chunkId;
                    using (var cmd = _db.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = "INSERT INTO chunks (file_id, start_line, end_line, content) VALUES (@f, @s, @e, @c) RETURNING id";
                        cmd.Parameters.AddWithValue("@f", fileId);
                        cmd.Parameters.AddWithValue("@s", start + 1);
                        cmd.Parameters.AddWithValue("@e", endLine);
                        cmd.Parameters.AddWithValue("@c", chunkContent);
                        chunkId = Convert.ToInt32(cmd.ExecuteScalar());
                    }

                    // 토큰 저장
                    var tokens = Tokenize(chunkContent);
                    // One row per distinct token, bigrams included, with its count in this chunk.
                    foreach (var (token, tf) in tokens)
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
            finally
            {
                // Disposing an uncommitted transaction rolls back this file's chunk and token
                // rows.
                tx.Dispose();
            }
        }
        catch { } // 개별 파일 실패 시 계속 진행
    }

    /// <summary>
    /// df is the number of distinct chunks containing a token, recomputed from scratch over the
    /// whole tokens table after every run.
    /// </summary>
    private void RebuildDocFreq()
    {
        using var cmd = _db!.CreateCommand();
        cmd.CommandText = """
            DELETE FROM doc_freq;
            INSERT INTO doc_freq (token, df)
            SELECT token, COUNT(DISTINCT chunk_id) FROM tokens GROUP BY token;
            """;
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
        // key is the primary key, so saving an existing key replaces its value.
        cmd.CommandText = "INSERT OR REPLACE INTO meta (key, value) VALUES (@k, @v)";
        cmd.Parameters.AddWithValue("@k", key);
        cmd.Parameters.AddWithValue("@v", value);
        cmd.ExecuteNonQuery();
    }

    // ─── 검색 ────────────────────────────────────────────────────────

    /// <summary>쿼리와 유사한 코드 청크를 TF-IDF 코사인 유사도로 검색합니다.</summary>
    public List<SearchResult> Search(string query, int maxResults = 5)
    {
        // Returns an empty list until an index has been built or loaded and holds at least one
        // chunk.
        if (!_indexed || _db is null || _totalDocs == 0) return [];

        // The query goes through the same tokenizer, so a query of only stop words or
        // one-character words finds nothing.
        var queryTokens = Tokenize(query);
        if (queryTokens.Count == 0) return [];

        // 쿼리 토큰의 doc_freq 로드
        var dfMap = new Dictionary<string, int>();
        // Tokens missing from doc_freq are left out and count as df 0 in the scoring.
        foreach (var token in queryTokens.Keys)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "SELECT df FROM doc_freq WHERE token = @t";
            cmd.Parameters.AddWithValue("@t", token);
            var result = cmd.ExecuteScalar();
            if (result is not null)
                dfMap[token] = Convert.ToInt32(result);
        }

        // 후보 청크 조회 (쿼리 토큰 하나라도 포함된 청크)
        var candidateChunkIds = new HashSet<int>();
        // Candidates are the union of chunks containing at least one query token.
        foreach (var token in queryTokens.Keys)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "SELECT DISTINCT chunk_id FROM tokens WHERE token = @t";
            cmd.Parameters.AddWithValue("@t", token);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                candidateChunkIds.Add(reader.GetInt32(0));
        }

        if (candidateChunkIds.Count == 0) return [];

        // 각 후보 청크의 TF 로드 및 스코어 계산
        var scored = new List<(int chunkId, double score)>();
        foreach (var chunkId in candidateChunkIds)
        {
            var docTf = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = _db.CreateCommand())
            {
                cmd.CommandText = "SELECT token, tf FROM tokens WHERE chunk_id = @cid";
                cmd.Parameters.AddWithValue("@cid", chunkId);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                    docTf[reader.GetString(0)] = reader.GetInt32(1);
            }
            // Adds the df of every token in this chunk to the shared dfMap, which the document
            // norm needs; the map grows across candidates.
            using (var cmd = _db.CreateCommand())
            {
                cmd.CommandText = "SELECT t.token, d.df FROM tokens t JOIN doc_freq d ON d.token = t.token WHERE t.chunk_id = @cid";
                cmd.Parameters.AddWithValue("@cid", chunkId);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                    dfMap[reader.GetString(0)] = reader.GetInt32(1);
            }

            // 간단한 TF-IDF 코사인 유사도
            var score = ComputeTfIdfSimilarity(queryTokens, docTf, dfMap);
            // Drops near-zero scores so weak overlaps do not fill the result list.
            if (score > 0.01)
                scored.Add((chunkId, score));
        }

        // Highest scores first, at most maxResults of them.
        var topIds = scored.OrderByDescending(s => s.score).Take(maxResults).ToList();

        // 청크 상세 정보 조회
        var results = new List<SearchResult>();
        foreach (var (chunkId, score) in topIds)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = """
                SELECT f.path, c.start_line, c.end_line, c.content
                FROM chunks c JOIN files f ON c.file_id = f.id
                WHERE c.id = @cid
                """;
            cmd.Parameters.AddWithValue("@cid", chunkId);
            using var reader = cmd.ExecuteReader();
            // A chunk whose row is gone is skipped, so fewer than maxResults may come back.
            if (reader.Read())
            {
                // 미리보기: 처음 200자
                var content = reader.GetString(3);
                // A 350-char chunk gives its first 200 UTF-16 chars plus "...", 203 in total;
                // shorter content is returned whole.
                var preview = content.Length > 200 ? string.Concat(content.AsSpan(0, 200), "...") : reader.GetString(3);
                results.Add(new SearchResult
                {
                    FilePath = reader.GetString(0),
                    StartLine = reader.GetInt32(1),
                    EndLine = reader.GetInt32(2),
                    Score = score,
                    Preview = preview,
                });
            }
        }

        return results;
    }

    /// <summary>기존 인덱스 DB 파일을 로드합니다 (앱 시작 시 호출).</summary>
    public void TryLoadExisting(string workFolder)
    {
        if (string.IsNullOrEmpty(workFolder) || !Directory.Exists(workFolder)) return;
        var dbPath = GetDbPath(workFolder);
        // Without an existing database file nothing is opened, so no empty index is created here.
        if (!File.Exists(dbPath)) return;

        EnsureDb(workFolder);
        // Restores the chunk count and indexed flag from the stored data, without rescanning the
        // folder.
        _totalDocs = GetTotalChunkCount();
        _indexed = _totalDocs > 0;
        if (_indexed)
            LogService.Info($"기존 코드 인덱스 로드: {_totalDocs}개 청크 [{workFolder}]");
    }

    /// <summary>
    /// Folder of the open connection; compared in EnsureDb to decide whether the connection can be
    /// reused.
    /// </summary>
    private string _workFolder = "";

    // ─── TF-IDF 유틸 ────────────────────────────────────────────────

    private double ComputeTfIdfSimilarity(
        Dictionary<string, int> queryTf, Dictionary<string, int> docTf, Dictionary<string, int> dfMap)
    {
        // Cosine of two TF-IDF vectors with idf = ln(1 + N/(1+df)); with N=100 and df=9, idf = ln
        // 11 ≈ 2.398, so a query token seen once weighs 2.398.
        double dot = 0, queryNorm = 0, docNorm = 0;
        foreach (var (token, qtf) in queryTf)
        {
            int df = dfMap.GetValueOrDefault(token, 0);
            // Query tokens that appear in no chunk get df 0, the largest idf ln(1+N), and add only
            // to queryNorm.
            double idf = Math.Log(1.0 + _totalDocs / (1.0 + df));
            double qVal = qtf * idf;
            queryNorm += qVal * qVal;

            if (docTf.TryGetValue(token, out var dtf))
            {
                double dVal = dtf * idf;
                dot += qVal * dVal;
            }
        }

        // The document norm covers every token of the chunk, so a chunk with many unrelated tokens
        // scores lower than a short one with the same matches.
        foreach (var (token, dtf) in docTf)
        {
            int df = dfMap.GetValueOrDefault(token, 0);
            double idf = Math.Log(1.0 + _totalDocs / (1.0 + df));
            double dVal = dtf * idf;
            docNorm += dVal * dVal;
        }

        // Guards against division by zero; with N above zero every idf is positive, so a non-empty
        // vector always has a positive norm.
        if (queryNorm == 0 || docNorm == 0) return 0;
        return dot / (Math.Sqrt(queryNorm) * Math.Sqrt(docNorm));
    }

    /// <summary>텍스트를 토큰화 (camelCase 분리, snake_case 분리, 불용어 제거).</summary>
    private static Dictionary<string, int> Tokenize(string text)
    {
        var freq = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Splits on anything other than ASCII letters, digits, Hangul syllables and underscore, so
        // "max_size" stays one token; "getUserName()" becomes "get", "User", "Name", and "get" is
        // dropped as a stop word.
        var words = Regex.Split(text, @"[^a-zA-Z0-9가-힣_]+")
            .SelectMany(SplitCamelCase)
            .Where(w => w.Length >= 2 && !StopWords.Contains(w));

        foreach (var word in words)
        {
            // Counts are keyed in lower case, so "User" and "user" add up.
            var lower = word.ToLowerInvariant();
            freq.TryGetValue(lower, out var count);
            freq[lower] = count + 1;
        }

        // Re-enumerates the lazy query and builds bigrams of adjacent surviving words, so
        // "getUserName" adds "user_name"; a snake_case token with the same spelling shares that
        // count.
        var tokenList = words.Select(w => w.ToLowerInvariant()).ToList();
        // With fewer than two words the loop does not run and no bigram is added.
        for (int i = 0; i < tokenList.Count - 1; i++)
        {
            var bigram = tokenList[i] + "_" + tokenList[i + 1];
            freq.TryGetValue(bigram, out var count);
            freq[bigram] = count + 1;
        }

        return freq;
    }

    /// <summary>
    /// Starts a new piece before each uppercase letter except the first; "HTTPServer" gives "H",
    /// "T", "T", "P", "Server", and the length filter later keeps only "Server".
    /// </summary>
    private static IEnumerable<string> SplitCamelCase(string word)
    {
        if (string.IsNullOrEmpty(word)) yield break;
        var sb = new StringBuilder();
        foreach (var ch in word)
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
    /// Nulls _db so a later EnsureDb opens a fresh connection; Search returns nothing while it is
    /// null.
    /// </summary>
    public void Dispose()
    {
        _db?.Dispose();
        _db = null;
    }
}

/// <summary>코드 청크 (파일의 한 구간).</summary>
public class CodeChunk
{
    public string FilePath { get; init; } = "";
    public int    StartLine { get; init; }
    public int    EndLine   { get; init; }
    public string Content   { get; init; } = "";
    public Dictionary<string, int> Tokens { get; init; } = new();
}

/// <summary>코드 검색 결과.</summary>
public class SearchResult
{
    /// <summary>
    /// Path relative to the work folder, as stored in the files table.
    /// </summary>
    public string FilePath  { get; init; } = "";
    /// <summary>
    /// StartLine and EndLine are 1-based and inclusive.
    /// </summary>
    public int    StartLine { get; init; }
    public int    EndLine   { get; init; }
    /// <summary>
    /// Cosine similarity, above 0.01 and at most 1.
    /// </summary>
    public double Score     { get; init; }
    public string Preview   { get; init; } = "";

    /// <summary>
    /// Reads like "src/A.cs:51-100 (score: 0.437)".
    /// </summary>
    public override string ToString() => $"{FilePath}:{StartLine}-{EndLine} (score: {Score:F3})";
}
