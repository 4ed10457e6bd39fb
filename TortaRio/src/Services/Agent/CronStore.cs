/*
 * Persists the job list as an indented JSON array at a fixed relative path under a given root.
 * Load and Save always handle the full list, so callers read it, change it and rewrite it as a
 * whole.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TortaRio.Services.Agent;

internal static class CronStore
{
    private const string CronRelativePath = ".ax/cron.json";
    internal static string GetPath(string root) => Path.Combine(root, CronRelativePath);

    internal static List<CronJob> Load(string root)
    {
        var p = GetPath(root);
        if (!File.Exists(p)) return [];
        var raw = TextFileCodec.ReadAllText(p);
        // A file holding JSON null gives an empty list through the fallback below; invalid JSON
        // throws here instead.
        var jobs = JsonSerializer.Deserialize<List<CronJob>>(raw.Text);
        return jobs ?? [];
    }

    internal static void Save(string root, List<CronJob> jobs)
    {
        var p = GetPath(root);
        var dir = Path.GetDirectoryName(p);
        // Creates the folder on first save, so Save works on a root that has never been written
        // to.
        if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);
        var json = JsonSerializer.Serialize(jobs, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(p, json, TextFileCodec.Utf8NoBom);
    }

    internal sealed class CronJob
    {
        /// <summary>
        /// Property defaults apply both to new jobs and to JSON entries that lack a field, so an
        /// entry without an id gets a fresh 32-hex-digit GUID on every load.
        /// </summary>
        [JsonPropertyName("id")] public string Id { get; set; } = Guid.NewGuid().ToString("N");
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("schedule")] public string Schedule { get; set; } = "";
        [JsonPropertyName("command")] public string Command { get; set; } = "";
        [JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;
        /// <summary>
        /// Local time, not UTC; the list tool orders jobs by this value.
        /// </summary>
        [JsonPropertyName("createdAt")] public DateTime CreatedAt { get; set; } = DateTime.Now;
    }
}
