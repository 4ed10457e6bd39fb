namespace TortaRio.Models;

/// <summary>대화 한 건. ChatStorageService가 암호화된 .axchat 파일(JSON)로 저장합니다.</summary>
public class ChatConversation
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = "새 대화";
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
    public bool Pinned { get; set; }
    /// <summary>대화 목록에서 사용자가 옮긴 순서.</summary>
    public int PinOrder { get; set; }
    public string Category { get; set; } = "일반";
    public string Tab { get; set; } = "Chat";
    public string SystemCommand { get; set; } = "";
    public string WorkFolder { get; set; } = "";
    public string? Preview { get; set; }

    // 분기 대화
    public string? ParentId { get; set; }
    public string? BranchLabel { get; set; }
    public int? BranchAtIndex { get; set; }

    // 대화별 설정
    public string? Permission { get; set; }
    public string? DataUsage { get; set; }
    public string? OutputFormat { get; set; }
    public string? Mood { get; set; }

    // 실행 이력 표시
    public bool ShowExecutionHistory { get; set; } = true;
    public bool ConversationFailedOnlyFilter { get; set; }
    public bool ConversationRunningOnlyFilter { get; set; }
    public string ConversationSortMode { get; set; } = "activity";

    public List<ChatMessage> Messages { get; set; } = new();
    public List<ChatExecutionEvent> ExecutionEvents { get; set; } = new();
    public List<ChatAgentRunRecord> AgentRunHistory { get; set; } = new();
    public List<DraftQueueItem> DraftQueueItems { get; set; } = new();
}

/// <summary>대화 메시지 한 건.</summary>
public class ChatMessage
{
    public string MsgId { get; set; } = Guid.NewGuid().ToString("N");
    public string Role { get; set; } = "user";
    public string Content { get; set; } = "";
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public List<string>? AttachedFiles { get; set; }
    public List<ImageAttachment>? Images { get; set; }
    /// <summary>메타 메시지 종류 (branch_context, post_compact_context 등). 일반 메시지는 null.</summary>
    public string? MetaKind { get; set; }
    public string? MetaRunId { get; set; }
    /// <summary>"like" / "dislike" / null</summary>
    public string? Feedback { get; set; }
    public long? ResponseElapsedMs { get; set; }
    public int PromptTokens { get; set; }
    public int CompletionTokens { get; set; }
}

/// <summary>메시지에 첨부된 이미지 (Base64).</summary>
public class ImageAttachment
{
    public string Base64 { get; set; } = "";
    public string MimeType { get; set; } = "image/png";
    public string FileName { get; set; } = "";
}

/// <summary>대화에 기록되는 에이전트 실행 이벤트 (AgentEvent의 저장용 사본).</summary>
public class ChatExecutionEvent
{
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public string RunId { get; set; } = "";
    public string Type { get; set; } = "";
    public string ToolName { get; set; } = "";
    public string Summary { get; set; } = "";
    public string? FilePath { get; set; }
    public bool Success { get; set; } = true;
    public int StepCurrent { get; set; }
    public int StepTotal { get; set; }
    public List<string>? Steps { get; set; }
    public long ElapsedMs { get; set; }
    public int InputTokens { get; set; }
    public int OutputTokens { get; set; }
    public string? ToolInput { get; set; }
    public int Iteration { get; set; }
}

/// <summary>대화별 에이전트 실행 기록.</summary>
public class ChatAgentRunRecord
{
    public string RunId { get; set; } = "";
    public string Status { get; set; } = "";
    public string Summary { get; set; } = "";
    public int LastIteration { get; set; }
    public DateTime StartedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
}
