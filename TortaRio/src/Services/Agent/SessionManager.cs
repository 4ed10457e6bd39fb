/*
 * Saves finished agent runs as sessions: %APPDATA%\TortaRio\sessions\{id}\session.json, beside the
 * events.jsonl that AgentEventLog writes for the same id.
 */
using System.IO;
using System.Text.Json;
using TortaRio.Models;

namespace TortaRio.Services.Agent;

/// <summary>저장된 에이전트 세션 (대화와 메타데이터).</summary>
public class AgentSession
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Tab { get; set; } = "";
    public string WorkFolder { get; set; } = "";
    public string Model { get; set; } = "";
    public List<ChatMessage> Messages { get; set; } = new();
    public List<string> Tags { get; set; } = new();
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>에이전트 세션 저장소.</summary>
public class SessionManager
{
    private readonly string _sessionsDir;

    public SessionManager(string? sessionsDir = null)
    {
        _sessionsDir = sessionsDir ?? AgentEventLog.SessionsDir;
    }

    public async Task SaveSessionAsync(AgentSession session)
    {
        var dir = Path.Combine(_sessionsDir, session.Id);
        Directory.CreateDirectory(dir);
        await File.WriteAllTextAsync(Path.Combine(dir, "session.json"),
            JsonSerializer.Serialize(session, new JsonSerializerOptions { WriteIndented = true }));
    }
}
