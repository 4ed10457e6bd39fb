/*
 * Nested types of AgentLoopService that other files name and the loop's own pieces don't hold:
 * RunState (retry counters shared with the tool execution coordinator) and PermissionPromptPreview
 * (what the permission window shows about a pending write or edit).
 */
namespace TortaRio.Services.Agent;

public partial class AgentLoopService
{
    /// <summary>한 실행(run)의 LLM 재시도 카운터.</summary>
    public sealed class RunState
    {
        public int TransientLlmErrorRetries { get; set; }
        public int ContextRecoveryAttempts { get; set; }
    }

    /// <summary>권한 요청 창에 보여 줄 변경 미리보기. Kind: file_edit, file_write 등.</summary>
    public sealed record PermissionPromptPreview(
        string Kind,
        string Title,
        string Summary,
        string Content,
        string? PreviousContent = null);
}
