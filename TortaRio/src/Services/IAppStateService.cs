/*
 * Contract for application state. It exposes the attached chat session and the skill, MCP,
 * permission, agent-catalog and agent-run state objects, and loads them from settings. It also
 * records tasks by id, with status "running" by default on upsert and "completed" on completion,
 * applies agent events, and builds background-job and permission summaries, the latter optionally
 * for one conversation.
 */
using TortaRio.Models;
using TortaRio.Services.Agent;

namespace TortaRio.Services;

public interface IAppStateService
{
    ChatSessionStateService ChatSession { get; }

    void AttachChatSession(ChatSessionStateService session);
    void LoadFromSettings(ISettingsService settings);
    AppStateService.SkillCatalogState Skills { get; }
    AppStateService.McpCatalogState Mcp { get; }
    AppStateService.PermissionPolicyState Permissions { get; }
    AppStateService.AgentCatalogState AgentCatalog { get; }
    AppStateService.AgentRunState AgentRun { get; }
    void UpsertTask(string id, string kind, string title, string summary, string status = "running", string? filePath = null);
    void CompleteTask(string id, string? summary = null, string status = "completed");
    void ApplyAgentEvent(AgentEvent evt);
    AppStateService.BackgroundJobSummaryState GetBackgroundJobSummary();
    AppStateService.PermissionSummaryState GetPermissionSummary(ChatConversation? conversation = null);
}
