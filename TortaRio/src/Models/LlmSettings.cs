using TortaRio.Services.Agent;

namespace TortaRio.Models;

/// <summary>
/// AI 대화·에이전트 설정. 서비스별 접속 정보(API 키는 EncryptionEnabled이면 암호문으로 저장),
/// 에이전트 실행 한도, 대화 창 표시 옵션, 사용자 정의 항목 목록을 담습니다.
/// </summary>
public class LlmSettings
{
    // ─── 서비스 / 모델 ─────────────────────────────────────────
    /// <summary>ollama / vllm / gemini / claude</summary>
    public string Service { get; set; } = "ollama";
    public string Endpoint { get; set; } = "http://localhost:11434";
    public string Model { get; set; } = "";
    /// <summary>현재 서비스용 평문 키 (런타임 전용, 디스크 미기록).</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string ApiKey { get; set; } = "";
    /// <summary>구버전 단일 키 (마이그레이션 읽기용).</summary>
    public string EncryptedApiKey { get; set; } = "";
    /// <summary>API 키·모델명 암호화 저장 여부 (기본 꺼짐: 평문 모델명이 그대로 쓰인다).</summary>
    public bool EncryptionEnabled { get; set; }
    public bool Streaming { get; set; } = true;
    public double Temperature { get; set; } = 0.7;
    public int MaxContextTokens { get; set; } = 4096;

    public string OllamaEndpoint { get; set; } = "http://localhost:11434";
    public string OllamaApiKey { get; set; } = "";
    public string OllamaModel { get; set; } = "";
    public string VllmEndpoint { get; set; } = "";
    public string VllmApiKey { get; set; } = "";
    /// <summary>vLLM 서버의 자체 서명 인증서 허용 (사내 서버용).</summary>
    public bool VllmAllowInsecureTls { get; set; }
    public string VllmModel { get; set; } = "";
    public string GeminiApiKey { get; set; } = "";
    public string GeminiModel { get; set; } = "gemini-2.5-flash";
    public string ClaudeApiKey { get; set; } = "";
    public string ClaudeModel { get; set; } = "claude-sonnet-4-6";

    public List<RegisteredModel> RegisteredModels { get; set; } = new();
    /// <summary>기본 모델 호출 실패 시 차례로 시도할 모델.</summary>
    public List<string> FallbackModels { get; set; } = new();
    public bool EnableAutoRouter { get; set; }
    public double AutoRouterConfidence { get; set; } = 0.7;
    public bool FreeTierMode { get; set; }
    public int FreeTierDelaySeconds { get; set; } = 4;

    // ─── 대화 ─────────────────────────────────────────────────
    /// <summary>대화 보관 기간 (일). 0이면 무제한.</summary>
    public int RetentionDays { get; set; } = 30;
    public string DefaultOutputFormat { get; set; } = "auto";
    public string DefaultMood { get; set; } = "modern";
    public string LastActiveTab { get; set; } = "Chat";
    /// <summary>탭별 마지막 대화 ID.</summary>
    public Dictionary<string, string> LastConversationIds { get; set; } = new();
    public List<string> FavoriteSlashCommands { get; set; } = new();
    public int SlashPopupPageSize { get; set; } = 6;
    public List<PromptTemplate> PromptTemplates { get; set; } = new();
    public List<CustomMoodEntry> CustomMoods { get; set; } = new();
    public List<CustomPresetEntry> CustomPresets { get; set; } = new();
    public bool EnableChatRainbowGlow { get; set; }
    public bool EnableFilePathHighlight { get; set; } = true;
    public bool EnableImageInput { get; set; } = true;
    public int MaxImageSizeKb { get; set; } = 5120;
    public bool EnableDragDropAiActions { get; set; } = true;
    public bool DragDropAutoSend { get; set; }
    public bool NotifyOnComplete { get; set; } = true;
    public bool ShowTips { get; set; } = true;
    public int TipDurationSeconds { get; set; } = 5;
    public bool ShowTotalCallStats { get; set; }
    public string PdfExportPath { get; set; } = "";

    // ─── 작업 폴더 ─────────────────────────────────────────────
    public string? WorkFolder { get; set; }
    public List<string> RecentWorkFolders { get; set; } = new();
    public int MaxRecentFolders { get; set; } = 10;
    public bool ShowFileBrowser { get; set; }
    /// <summary>파일 접근 권한 (Ask / Auto / Deny).</summary>
    public string FilePermission { get; set; } = "Deny";
    /// <summary>폴더 데이터 활용 (active / passive / none).</summary>
    public string FolderDataUsage { get; set; } = "active";
    /// <summary>미리보기 자동 열기 (auto / manual / off).</summary>
    public string AutoPreview { get; set; } = "off";
    public List<string> BlockedPaths { get; set; } = new();
    public List<string> BlockedExtensions { get; set; } = new();

    // ─── 에이전트 ──────────────────────────────────────────────
    public string DefaultAgentPermission { get; set; } = "Ask";
    public PermissionSettings? Permissions { get; set; }
    public Dictionary<string, string> ToolPermissions { get; set; } = new();
    public List<string> DisabledTools { get; set; } = new();
    public int MaxAgentIterations { get; set; } = 25;
    public int MaxRetryOnError { get; set; } = 3;
    public int MaxSubAgents { get; set; } = 3;
    public int MaxTestFixIterations { get; set; } = 5;
    /// <summary>자동 압축 임계값 (컨텍스트 사용률 %).</summary>
    public int AutoCompactThreshold { get; set; } = 80;

    // 루프 감지·복구 스레시홀드. 0이면 미설정 (정책 기본값 사용). 로드 시 SettingsService가 범위를 보정합니다.
    public int ReadOnlySignatureLoopThreshold { get; set; }
    public int ReadOnlyStagnationThreshold { get; set; }
    public int NoProgressRecoveryThreshold { get; set; }
    public int NoProgressAbortThreshold { get; set; }
    public int NoProgressRecoveryMaxRetries { get; set; }
    public int ToolExecutionTimeoutMs { get; set; }
    public bool EnableParallelTools { get; set; } = true;
    /// <summary>simple / detailed / debug</summary>
    public string AgentLogLevel { get; set; } = "simple";
    /// <summary>minimal / normal / detailed</summary>
    public string AgentDecisionLevel { get; set; } = "detailed";
    public string? AgentUiExpressionLevel { get; set; }
    /// <summary>off / auto / always</summary>
    public string PlanMode { get; set; } = "off";
    public bool EnableMultiPassDocument { get; set; }
    public bool EnableCoworkVerification { get; set; }
    public bool EnableAuditLog { get; set; } = true;
    public bool EnableAgentMemory { get; set; } = true;
    public bool EnableProjectRules { get; set; } = true;
    public int MaxMemoryEntries { get; set; } = 100;
    public bool EnableSkillSystem { get; set; } = true;
    public string SkillsFolderPath { get; set; } = "";
    public bool EnableToolHooks { get; set; } = true;
    /// <summary>pre 훅 출력의 updatedInput으로 도구 입력을 바꿀지 여부.</summary>
    public bool EnableHookInputMutation { get; set; }
    /// <summary>execution_context: fork 스킬이면 spawn_agent 위임을 요구할지 여부.</summary>
    public bool EnableForkSkillDelegationEnforcement { get; set; } = true;
    public int ToolHookTimeoutMs { get; set; } = 10_000;
    public List<AgentHookEntry> AgentHooks { get; set; } = new();
    public List<McpServerEntry> McpServers { get; set; } = new();
    public EventLogSettings? EventLog { get; set; }
    public bool DevMode { get; set; }
    public bool DevModeStepApproval { get; set; }
    public bool WorkflowVisualizer { get; set; }

    /// <summary>코드 탭 전용 설정.</summary>
    public CodeSettings Code { get; set; } = new();
}

/// <summary>코드 탭 설정.</summary>
public class CodeSettings
{
    public bool EnableCodeVerification { get; set; } = true;
    public bool EnableCodeReview { get; set; } = true;
    public bool EnableCodeIndex { get; set; } = true;
    public int CodeIndexMaxFileKb { get; set; } = 500;
    public bool EnableLsp { get; set; } = true;
    /// <summary>빌드·테스트 명령 제한 시간 (초).</summary>
    public int BuildTimeout { get; set; } = 120;
    public bool EnablePlanModeTools { get; set; } = true;
    public bool EnableWorktreeTools { get; set; } = true;
    public bool EnableTeamTools { get; set; } = true;
    public bool EnableCronTools { get; set; } = true;
    /// <summary>패키지 저장소 주소와 선호 IDE — 코드 탭 시스템 프롬프트에 적힘.</summary>
    public string NexusBaseUrl { get; set; } = "";
    public string NugetSource { get; set; } = "";
    public string PypiSource { get; set; } = "";
    public string MavenSource { get; set; } = "";
    public string NpmSource { get; set; } = "";
    public string PreferredIdePath { get; set; } = "";
}

/// <summary>도구 허용/차단 규칙.</summary>
public class PermissionSettings
{
    public List<PermissionRule> AllowRules { get; set; } = new();
    public List<PermissionRule> DenyRules { get; set; } = new();
}

/// <summary>에이전트 이벤트 로그 설정.</summary>
public class EventLogSettings
{
    public bool Enabled { get; set; } = true;
}

/// <summary>사용자가 등록한 모델 (별칭 → 서비스·엔드포인트·인증).</summary>
public class RegisteredModel
{
    public string Alias { get; set; } = "";
    /// <summary>모델명 (EncryptionEnabled이면 암호문).</summary>
    public string EncryptedModelName { get; set; } = "";
    public string Service { get; set; } = "ollama";
    public string Endpoint { get; set; } = "";
    public string ApiKey { get; set; } = "";
    /// <summary>bearer / cp4d / ibm_iam</summary>
    public string AuthType { get; set; } = "bearer";
    /// <summary>이 모델의 서버에 자체 서명 인증서 허용.</summary>
    public bool AllowInsecureTls { get; set; }
    public string Cp4dUrl { get; set; } = "";
    public string Cp4dUsername { get; set; } = "";
    public string Cp4dPassword { get; set; } = "";
}

/// <summary>프롬프트 템플릿.</summary>
public class PromptTemplate
{
    public string Name { get; set; } = "";
    public string Content { get; set; } = "";
    public string Icon { get; set; } = "";
}

/// <summary>MCP 서버 등록 항목.</summary>
public class McpServerEntry
{
    public string Name { get; set; } = "";
    public string Command { get; set; } = "";
    public List<string> Args { get; set; } = new();
    public Dictionary<string, string> Env { get; set; } = new();
    /// <summary>HTTP 방식 서버 주소 (stdio 서버는 비움).</summary>
    public string? Url { get; set; }
    /// <summary>stdio / http</summary>
    public string Transport { get; set; } = "stdio";
    public bool Enabled { get; set; } = true;
}

/// <summary>도구 실행 전후에 실행할 사용자 스크립트 훅.</summary>
public class AgentHookEntry
{
    public string Name { get; set; } = "";
    /// <summary>대상 도구 이름. "*"이면 모든 도구.</summary>
    public string ToolName { get; set; } = "*";
    /// <summary>pre / post</summary>
    public string Timing { get; set; } = "post";
    public string ScriptPath { get; set; } = "";
    public string Arguments { get; set; } = "";
    public bool Enabled { get; set; } = true;
}

/// <summary>사용자 정의 응답 분위기(무드).</summary>
public class CustomMoodEntry
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    public string Icon { get; set; } = "🎯";
    public string Description { get; set; } = "";
    public string Css { get; set; } = "";
}

/// <summary>사용자 정의 대화 주제 프리셋.</summary>
public class CustomPresetEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Label { get; set; } = "";
    public string Description { get; set; } = "";
    public string SystemPrompt { get; set; } = "";
    public string Color { get; set; } = "#6366F1";
    public string Symbol { get; set; } = "\uE713";
    public string Tab { get; set; } = "Chat";
}
