using System.IO.Compression;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>Zip 압축/해제 도구 — 파일 및 폴더를 아카이브로 압축하거나 해제합니다.</summary>
public class ZipTool : IAgentTool
{
    private const long MaxExtractSize = 500 * 1024 * 1024; // 500MB

    public string Name => "zip_tool";
    public string Description =>
        "Compress or extract zip archives. Actions: " +
        "'compress' — create a zip file from files/folders; " +
        "'extract' — extract a zip file to a directory; " +
        "'list' — list contents of a zip file without extracting.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["action"] = new() { Type = "string", Description = "Action to perform", Enum = ["compress", "extract", "list"] },
            ["zip_path"] = new() { Type = "string", Description = "Path to the zip file (to create or extract)" },
            ["source_path"] = new() { Type = "string", Description = "Source file or directory path (for compress action)" },
            ["dest_path"] = new() { Type = "string", Description = "Destination directory (for extract action)" },
        },
        Required = ["action", "zip_path"],
    };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        var action = args.GetProperty("action").GetString() ?? "";
        var zipPath = args.GetProperty("zip_path").GetString() ?? "";

        if (!Path.IsPathRooted(zipPath))
            zipPath = Path.Combine(context.WorkFolder, zipPath);

        if (!context.IsPathAllowed(zipPath))
            return Task.FromResult(ToolResult.Fail($"경로 접근 차단: {zipPath}"));

        try
        {
            return Task.FromResult(action switch
            {
                "compress" => Compress(args, zipPath, context),
                "extract" => Extract(args, zipPath, context),
                "list" => ListContents(zipPath),
                _ => ToolResult.Fail($"Unknown action: {action}"),
            });
        }
        catch (Exception ex)
        {
            return Task.FromResult(ToolResult.Fail($"Zip 오류: {ex.Message}"));
        }
    }

    private static ToolResult Compress(JsonElement args, string zipPath, AgentContext context)
    {
        if (!args.TryGetProperty("source_path", out var sp))
            return ToolResult.Fail("'source_path' is required for compress action");

        var source = sp.GetString() ?? "";
        if (!Path.IsPathRooted(source))
            source = Path.Combine(context.WorkFolder, source);

        if (!context.IsPathAllowed(source))
            return ToolResult.Fail($"경로 접근 차단: {source}");

        if (File.Exists(zipPath))
            return ToolResult.Fail($"Zip file already exists: {zipPath}");

        if (Directory.Exists(source))
        {
            ZipFile.CreateFromDirectory(source, zipPath, CompressionLevel.Optimal, includeBaseDirectory: false);
            var info = new System.IO.FileInfo(zipPath);
            return ToolResult.Ok($"✓ Created {zipPath} ({info.Length / 1024}KB)", zipPath);
        }
        else if (File.Exists(source))
        {
            using var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create);
            archive.CreateEntryFromFile(source, Path.GetFileName(source), CompressionLevel.Optimal);
            var info = new System.IO.FileInfo(zipPath);
            return ToolResult.Ok($"✓ Created {zipPath} ({info.Length / 1024}KB)", zipPath);
        }
        else
        {
            return ToolResult.Fail($"Source not found: {source}");
        }
    }

    private static ToolResult Extract(JsonElement args, string zipPath, AgentContext context)
    {
        if (!File.Exists(zipPath))
            return ToolResult.Fail($"Zip file not found: {zipPath}");

        var dest = args.TryGetProperty("dest_path", out var dp) ? dp.GetString() ?? "" : "";
        if (string.IsNullOrEmpty(dest))
            dest = Path.Combine(Path.GetDirectoryName(zipPath) ?? context.WorkFolder, Path.GetFileNameWithoutExtension(zipPath));

        if (!Path.IsPathRooted(dest))
            dest = Path.Combine(context.WorkFolder, dest);

        if (!context.IsPathAllowed(dest))
            return ToolResult.Fail($"경로 접근 차단: {dest}");

        // Zip Slip prevention: validate all entry paths stay within dest
        using (var checkArchive = ZipFile.OpenRead(zipPath))
        {
            var totalSize = checkArchive.Entries.Sum(e => e.Length);
            if (totalSize > MaxExtractSize)
                return ToolResult.Fail($"Uncompressed size ({totalSize / 1024 / 1024}MB) exceeds 500MB limit");

            foreach (var entry in checkArchive.Entries)
            {
                var targetPath = Path.GetFullPath(Path.Combine(dest, entry.FullName));
                if (!targetPath.StartsWith(Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
                    return ToolResult.Fail($"Security: entry '{entry.FullName}' escapes destination directory");
            }
        }

        Directory.CreateDirectory(dest);
        ZipFile.ExtractToDirectory(zipPath, dest, overwriteFiles: true);

        var extractedCount = Directory.GetFiles(dest, "*", SearchOption.AllDirectories).Length;
        return ToolResult.Ok($"✓ Extracted {extractedCount} files to {dest}");
    }

    private static ToolResult ListContents(string zipPath)
    {
        if (!File.Exists(zipPath))
            return ToolResult.Fail($"Zip file not found: {zipPath}");

        using var archive = ZipFile.OpenRead(zipPath);
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Archive: {Path.GetFileName(zipPath)} ({new System.IO.FileInfo(zipPath).Length / 1024}KB)");
        sb.AppendLine($"Entries: {archive.Entries.Count}");
        sb.AppendLine();
        sb.AppendLine($"{"Size",10}  {"Compressed",10}  {"Name"}");
        sb.AppendLine(new string('-', 60));

        var shown = Math.Min(archive.Entries.Count, 200);
        foreach (var entry in archive.Entries.Take(shown))
            sb.AppendLine($"{entry.Length,10}  {entry.CompressedLength,10}  {entry.FullName}");

        if (archive.Entries.Count > shown)
            sb.AppendLine($"\n... and {archive.Entries.Count - shown} more entries");

        var totalSize = archive.Entries.Sum(e => e.Length);
        sb.AppendLine($"\nTotal uncompressed: {totalSize / 1024}KB");

        return ToolResult.Ok(sb.ToString());
    }
}
