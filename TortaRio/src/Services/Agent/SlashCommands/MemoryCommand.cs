/*
 * Opens one of three AX.md memory files in the system's default program for that file type. If the
 * file is missing, it is first created with a short header.
 */
using TortaRio.Models;

namespace TortaRio.Services.Agent.SlashCommands;

/// <summary>
/// /memory — AX.md 메모리 파일 편집.
/// global(사용자 전역), project(프로젝트 루트), local(비공유) 3계층.
/// </summary>
public class MemoryCommand : ISlashCommand
{
    public string Name => "memory";
    public string[] Aliases => System.Array.Empty<string>();
    public string Description => "AX.md 메모리 파일을 편집합니다 (전역/프로젝트/로컬)";
    public string? ArgumentHint => "[global|project|local]";
    public bool RequiresActiveSession => false;

    public async Task ExecuteAsync(string arguments, IAgentChatContext ctx, CancellationToken ct)
    {
        // global and user pick the per-user file, and local picks AX.local.md in the work folder.
        // Any other text, including no text, falls back to the project AX.md.
        var scope = arguments.Trim().ToLowerInvariant() switch
        {
            "global" or "user" => "user",
            "local" => "local",
            _ => "project",
        };

        var path = scope switch
        {
            "user" => Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".tortario", "AX.md"),
            "local" => Path.Combine(ctx.WorkFolder, "AX.local.md"),
            _ => Path.Combine(ctx.WorkFolder, "AX.md"),
        };

        // Ensure directory exists
        var dir = Path.GetDirectoryName(path);
        // Creates missing parent folders, such as .tortario under the user profile on first use.
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        // Create file if it doesn't exist
        if (!File.Exists(path))
        {
            // Existing content is never overwritten. The file is written before opening so the
            // shell always has a file to open.
            await File.WriteAllTextAsync(path,
                $"# TortaRio 메모리 ({scope})\n\n" +
                "여기에 프로젝트 지시사항을 작성하세요.\n", ct);
        }

        // Open in default editor
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path)
            {
                UseShellExecute = true,
            });
            await ctx.SendSystemMessageAsync(
                $"메모리 파일을 열었습니다: `{path}`\n범위: **{scope}**\n" +
                "편집 후 저장하면 다음 세션부터 반영됩니다.");
        }
        catch (Exception ex)
        {
            await ctx.SendSystemMessageAsync($"파일 열기 실패: {ex.Message}\n경로: {path}");
        }
    }
}
