/*
 * Checks the TF-IDF ranking of a search over an index database that the test fills itself: the
 * service's scan reads app settings through WPF, which does not load on Linux. TryLoadExisting
 * creates the tables in an empty database file, the test inserts one chunk per file, and a second
 * TryLoadExisting reads the chunk count.
 */
using TortaRio.Services;
using FluentAssertions;
using Microsoft.Data.Sqlite;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace TortaRio.Tests.Services;

public class CodeIndexServiceTests
{
    [Fact]
    public void Search_WeighsOtherChunkTokensByTheirDocumentFrequency()
    {
        var folder = Path.Combine(Path.GetTempPath(), "codeindex-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // Same file name as the service gives the folder's database.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(folder.ToLowerInvariant())))[..16];
        var indexDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TortaRio", "index");
        var dbPath = Path.Combine(indexDir, $"{hash}.db");
        Directory.CreateDirectory(indexDir);
        File.WriteAllBytes(dbPath, []);
        try
        {
            using var sut = new CodeIndexService();
            sut.TryLoadExisting(folder);

            // Both chunks hold the query word once. alpha also appears in three other chunks, so
            // it weighs less than omega and a.txt has the smaller norm.
            using (var db = new SqliteConnection($"Data Source={dbPath}"))
            {
                db.Open();
                AddChunk(db, "a.txt", "needle", "alpha");
                AddChunk(db, "b.txt", "needle", "omega");
                for (var i = 0; i < 3; i++)
                    AddChunk(db, $"c{i}.txt", "alpha");
                using var cmd = db.CreateCommand();
                cmd.CommandText = "INSERT INTO doc_freq (token, df) SELECT token, COUNT(DISTINCT chunk_id) FROM tokens GROUP BY token";
                cmd.ExecuteNonQuery();
            }
            sut.TryLoadExisting(folder);

            var results = sut.Search("needle");

            results.Should().HaveCount(2);
            results[0].FilePath.Should().Be("a.txt");
            results[0].Score.Should().BeGreaterThan(results[1].Score);
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            foreach (var file in Directory.GetFiles(indexDir, $"{hash}.db*"))
                File.Delete(file);
            Directory.Delete(folder, true);
        }
    }

    private static void AddChunk(SqliteConnection db, string path, params string[] tokens)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
            INSERT INTO files (path, last_modified, file_size) VALUES (@path, '', 0);
            INSERT INTO chunks (file_id, start_line, end_line, content) VALUES (last_insert_rowid(), 1, 1, @content);
            SELECT last_insert_rowid();
            """;
        cmd.Parameters.AddWithValue("@path", path);
        cmd.Parameters.AddWithValue("@content", string.Join(" ", tokens));
        var chunkId = Convert.ToInt64(cmd.ExecuteScalar());
        foreach (var token in tokens)
        {
            using var tokenCmd = db.CreateCommand();
            tokenCmd.CommandText = "INSERT INTO tokens (chunk_id, token, tf) VALUES (@cid, @token, 1)";
            tokenCmd.Parameters.AddWithValue("@cid", chunkId);
            tokenCmd.Parameters.AddWithValue("@token", token);
            tokenCmd.ExecuteNonQuery();
        }
    }
}
