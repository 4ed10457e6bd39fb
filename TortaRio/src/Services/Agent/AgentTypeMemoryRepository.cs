/*
 * Keeps one Markdown memory file per agent type, at agent-memory/<sanitized type>/MEMORY.md under
 * application data. Appending reads the whole file, adds a timestamped bullet and rewrites it
 * through SaveMemoryAsync, which creates the folder first.
 */
using System.IO;
using System.Text;

namespace TortaRio.Services.Agent;

/// <summary>에이전트 타입별 학습 메모리 저장소.</summary>
public class AgentTypeMemoryRepository : IAgentMemoryRepository
{
    private static readonly string BaseDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TortaRio", "agent-memory");

    public async Task<string?> LoadMemoryAsync(string agentType)
    {
        var path = GetPath(agentType);
        if (!File.Exists(path)) return null;
        return await File.ReadAllTextAsync(path, Encoding.UTF8);
    }

    public async Task SaveMemoryAsync(string agentType, string content)
    {
        Directory.CreateDirectory(GetDir(agentType));
        await File.WriteAllTextAsync(GetPath(agentType), content, Encoding.UTF8);
    }

    public async Task AppendLearnAsync(string agentType, string learning)
    {
        // A first learning starts the file with a heading: "use tabs" on a new type yields the
        // heading, a blank line, then "- [local time] use tabs".
        var existing = await LoadMemoryAsync(agentType) ?? "# 에이전트 메모리\n";
        var entry = $"\n- [{DateTime.Now:yyyy-MM-dd HH:mm}] {learning}";
        await SaveMemoryAsync(agentType, existing + entry);
    }

    public IReadOnlyList<string> GetAgentTypes()
    {
        if (!Directory.Exists(BaseDir)) return Array.Empty<string>();
        // Returns folder names as stored, which are the sanitized forms, not the original type
        // strings.
        return Directory.GetDirectories(BaseDir)
            .Select(d => Path.GetFileName(d) ?? "")
            .Where(n => !string.IsNullOrEmpty(n))
            .ToList();
    }

    public void DeleteMemory(string agentType)
    {
        var dir = GetDir(agentType);
        // Recursive delete removes the whole type folder, not just MEMORY.md.
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    private static string GetDir(string agentType) =>
        Path.Combine(BaseDir, SanitizeAgentType(agentType));

    private static string GetPath(string agentType) =>
        Path.Combine(GetDir(agentType), "MEMORY.md");

    /// <summary>
    /// Keeps letters, digits, underscore and hyphen only, so "code/review" and "codereview" share
    /// one folder.
    /// </summary>
    private static string SanitizeAgentType(string agentType) =>
        new string(agentType.Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '-').ToArray());
}
