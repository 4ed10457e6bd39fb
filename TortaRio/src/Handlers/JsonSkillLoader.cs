/*
 * Turns a skill definition file into a launcher handler. The file is read, deserialized into the
 * definition classes below with case-insensitive property names, and wrapped in a
 * JsonSkillHandler. Exceptions from reading or parsing reach the caller, and a file that holds
 * only null gives null.
 */
using System.Text.Json;using TortaRio.SDK;
namespace TortaRio.Handlers;
public static class JsonSkillLoader
{
    public static IActionHandler? Load(string filePath)
    {var json = File.ReadAllText(filePath);
        var def  = JsonSerializer.Deserialize<JsonSkillDefinition>(json,new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        if (def is null) return null;
        return new JsonSkillHandler(def);
    }
}
public class JsonSkillDefinition
{
    public string Id      { get; set; } = "";
    public string Name    { get; set; } = "";
    public string Version { get; set; } = "1.0";public string Prefix  { get; set; } = "";
    public JsonSkillCredential? Credential { get; set; }
    public JsonSkillRequest?    Request    { get; set; }
    public JsonSkillResponse?   Response   { get; set; }
    public JsonSkillCache?      Cache      { get; set; }
}
public class JsonSkillCredential { public string Type { get; set; } = "bearer_token";public string CredentialKey { get; set; } = ""; }
public class JsonSkillRequest
{
    public string Method { get; set; } = "GET";public string Url    { get; set; } = ""; 
    public Dictionary<string,string>? Headers { get; set; }
    /// <summary>
    /// Body is left untyped, so System.Text.Json fills it as a JsonElement, which BuildBody
    /// serializes back.
    /// </summary>
    public object? Body { get; set; } }
public class JsonSkillResponse
{
    public string ResultsPath  { get; set; } = "results";public string TitleField   { get; set; } = "title";
    public string? SubtitleField { get; set; }public string? ActionUrl    { get; set; } }
/// <summary>
/// Ttl is in seconds; zero or less turns caching off.
/// </summary>
public class JsonSkillCache { public int Ttl { get; set; }= 0; }
