/*
 * Runs one SQL statement on a local SQLite file through Microsoft.Data.Sqlite. A statement that
 * returns rows comes back as a Markdown table (up to 200 rows); any other reports the affected
 * row count, and one that does not start with SELECT/WITH/PRAGMA/EXPLAIN needs the write permission. A missing database file is not created.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace TortaRio.Services.Agent;

/// <summary>SQLite 도구 — 로컬 DB 파일에 쿼리 실행.</summary>
public class SqlTool : IAgentTool
{
    private const int MaxRows = 200;

    public string Name => "sql_tool";
    public string Description => "Run a SQL statement on a local SQLite database file. SELECT returns a table; other statements return the affected row count.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["path"] = new() { Type = "string", Description = "SQLite database file (absolute or relative to work folder)" },
            ["query"] = new() { Type = "string", Description = "SQL statement" },
        },
        Required = ["path", "query"],
    };

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        var path = args.SafeTryGetProperty("path", out var p) ? p.SafeGetString() ?? "" : "";
        var query = args.SafeTryGetProperty("query", out var q) ? q.SafeGetString() ?? "" : "";
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(query))
            return ToolResult.Fail("path와 query가 필요합니다.");
        var fullPath = FileReadTool.ResolvePath(path, context.WorkFolder);
        if (!context.IsPathAllowed(fullPath)) return ToolResult.Fail($"경로 접근 차단: {fullPath}");
        if (!File.Exists(fullPath)) return ToolResult.Fail($"DB 파일이 존재하지 않습니다: {fullPath}");
        var firstWord = query.TrimStart().Split((char[]?)null, 2)[0].ToUpperInvariant();
        if (firstWord is not ("SELECT" or "WITH" or "PRAGMA" or "EXPLAIN") && !await context.CheckWritePermissionAsync(Name, fullPath))
            return ToolResult.Fail($"DB 쓰기 권한 거부: {fullPath}");

        try
        {
            await using var conn = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = fullPath,
                Mode = SqliteOpenMode.ReadWrite,
                Pooling = false,
            }.ToString());
            await conn.OpenAsync(ct);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = query;
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            if (reader.FieldCount == 0)
                return ToolResult.Ok($"{reader.RecordsAffected}개 행이 변경되었습니다.");
            var sb = new StringBuilder();
            var cols = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
            sb.AppendLine("| " + string.Join(" | ", cols) + " |");
            sb.AppendLine("|" + string.Concat(cols.Select(_ => "---|")));
            var rows = 0;
            while (await reader.ReadAsync(ct))
            {
                if (++rows > MaxRows) continue;
                sb.AppendLine("| " + string.Join(" | ", Enumerable.Range(0, reader.FieldCount)
                    .Select(i => reader.IsDBNull(i) ? "NULL" : Convert.ToString(reader.GetValue(i))?.Replace("|", "\\|"))) + " |");
            }
            sb.AppendLine(rows > MaxRows ? $"({rows}행 중 {MaxRows}행 표시)" : $"({rows}행)");
            return ToolResult.Ok(sb.ToString());
        }
        catch (SqliteException ex)
        {
            return ToolResult.Fail($"SQL 오류: {ex.Message}");
        }
    }
}
