/*
 * Keeps a local list of teammate entries in a JSON file under the work folder, and offers two
 * agent tools that create and delete entries. TeamStore holds all file access. Load returns an
 * empty list when the file is absent, and Save rewrites the whole list. Each tool therefore loads
 * the list, changes it in memory and saves it back. Both tools turn load failures into tool
 * failure messages.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TortaRio.Services.Agent;

internal static class TeamStore
{
    /// <summary>
    /// Combined with the work folder root, so the file sits at &lt;root&gt;/.ax/team.json.
    /// </summary>
    private const string TeamRelativePath = ".ax/team.json";

    /// <summary>
    /// Property initializers also act as defaults when reading the file. An entry stored without an
    /// id gets a fresh GUID on each load, and one without a role reads as worker.
    /// </summary>
    internal sealed class Member
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";
        [JsonPropertyName("role")]
        public string Role { get; set; } = "worker";
        [JsonPropertyName("createdAt")]
        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }

    internal static string GetPath(string root) => Path.Combine(root, TeamRelativePath);

    internal static List<Member> Load(string root)
    {
        var path = GetPath(root);
        if (!File.Exists(path))
            return [];
        try
        {
            var read = TextFileCodec.ReadAllText(path);
            // A JSON document that is just null deserializes to null and is mapped to an empty
            // list.
            return JsonSerializer.Deserialize<List<Member>>(read.Text) ?? [];
        }
        catch (Exception ex) { throw new InvalidOperationException($"Failed to read team file: {path}", ex); }
    }

    internal static void Save(string root, List<Member> members)
    {
        var path = GetPath(root);
        var dir = Path.GetDirectoryName(path);
        // Creates the .ax directory on the first save.
        if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);
        // Writes indented JSON of the full list, replacing the previous contents of the file.
        var json = JsonSerializer.Serialize(members, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(path, json, TextFileCodec.Utf8NoBom);
    }
}

/// <summary>team_create</summary>
public sealed class TeamCreateTool : IAgentTool
{
    public string Name => "team_create";
    public string Description => "Create a teammate descriptor in local team board.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["name"] = new() { Type = "string", Description = "Teammate name." },
            ["role"] = new() { Type = "string", Description = "Role (worker/explorer/reviewer...)." },
        },
        Required = ["name"]
    };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        var name = args.SafeTryGetProperty("name", out var nEl) ? (nEl.SafeGetString() ?? "").Trim() : "";
        if (string.IsNullOrWhiteSpace(name))
            return Task.FromResult(ToolResult.Fail("name is required."));
        if (string.IsNullOrWhiteSpace(context.WorkFolder) || !Directory.Exists(context.WorkFolder))
            return Task.FromResult(ToolResult.Fail("valid WorkFolder is required."));

        // A missing role falls back to worker. Names are not checked for duplicates, so the same
        // name can be added twice with different ids.
        var role = args.SafeTryGetProperty("role", out var rEl) ? (rEl.SafeGetString() ?? "worker").Trim() : "worker";
        List<TeamStore.Member> members;
        try { members = TeamStore.Load(context.WorkFolder); }
        catch (Exception ex) { return Task.FromResult(ToolResult.Fail($"Failed to load team file: {ex.Message}")); }
        var member = new TeamStore.Member
        {
            Name = name,
            Role = role
        };
        members.Add(member);
        TeamStore.Save(context.WorkFolder, members);
        return Task.FromResult(ToolResult.Ok($"Created team member: {member.Name} ({member.Role}) id={member.Id}"));
    }
}

/// <summary>team_delete</summary>
public sealed class TeamDeleteTool : IAgentTool
{
    public string Name => "team_delete";
    public string Description => "Delete a teammate by id or name from local team board.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["id"] = new() { Type = "string", Description = "Member id." },
            ["name"] = new() { Type = "string", Description = "Member name (fallback)." },
        },
        Required = []
    };

    /// <summary>
    /// Removes every member whose id or name matches, ignoring case. One name can therefore delete
    /// several members, and an id and a name given together can hit two different entries.
    /// </summary>
    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(context.WorkFolder) || !Directory.Exists(context.WorkFolder))
            return Task.FromResult(ToolResult.Fail("valid WorkFolder is required."));
        var id = args.SafeTryGetProperty("id", out var idEl) ? (idEl.SafeGetString() ?? "").Trim() : "";
        var name = args.SafeTryGetProperty("name", out var nEl) ? (nEl.SafeGetString() ?? "").Trim() : "";
        if (string.IsNullOrWhiteSpace(id) && string.IsNullOrWhiteSpace(name))
            return Task.FromResult(ToolResult.Fail("id or name is required."));

        List<TeamStore.Member> members;
        try { members = TeamStore.Load(context.WorkFolder); }
        catch (Exception ex) { return Task.FromResult(ToolResult.Fail($"Failed to load team file: {ex.Message}")); }
        var removed = members.RemoveAll(m =>
            (!string.IsNullOrWhiteSpace(id) && string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase)) ||
            (!string.IsNullOrWhiteSpace(name) && string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)));
        // The file is rewritten even when nothing matched.
        TeamStore.Save(context.WorkFolder, members);
        return Task.FromResult(ToolResult.Ok(removed > 0 ? $"Deleted {removed} team member(s)." : "No matching member found."));
    }
}
