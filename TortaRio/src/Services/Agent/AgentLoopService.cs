/*
 * Runs an agent loop that sends the conversation and the allowed tools to the language model,
 * splits each reply into text and tool_use blocks, runs the requested tools and appends their
 * results. It repeats until the model answers with text only, a terminal document tool finishes
 * alone, the user cancels, or the iteration cap is reached. Read-only calls can run together
 * through ExecuteToolsInParallelAsync, and the rest go one by one through
 * ProcessSingleToolCallAsync. Loop counters travel in ToolExecutionState or ParallelState and are
 * copied back into RunAsync's locals after each batch. Pausing works through a one-slot semaphore
 * that every iteration takes and releases at once.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using TortaRio.Models;

namespace TortaRio.Services.Agent;

/// <summary>
/// 에이전트 루프 엔진.
/// 사용자 요청 → LLM 호출 → 도구 실행 → 결과 전달 → 반복 → 최종 응답.
/// Code/Cowork/Chat 탭에서 범용 에이전트로 사용.
/// </summary>
public partial class AgentLoopService
{
    /// <summary>상수 정의</summary>
    private static class Defaults
    {
        /// <summary>
        /// Fallback cap used when the MaxAgentIterations setting is zero or negative. During a run
        /// the working cap can rise above it, to at most 50 after many tool calls or to at most 60
        /// for test_loop auto-fix cycles.
        /// </summary>
        public const int MaxIterations = 25;
        /// <summary>
        /// Fallback for the MaxRetryOnError setting. It is the number of consecutive tool failures
        /// that get a self-reflection prompt before the model is told to stop retrying.
        /// </summary>
        public const int MaxRetryOnError = 3;
        /// <summary>
        /// Fallback for the MaxTestFixIterations setting. Each fix cycle reserves three iterations
        /// on top of the base cap, so with base 25 and 5 cycles the cap becomes 25 + 5 * 3 = 40.
        /// </summary>
        public const int MaxTestFixIterations = 5;
        /// <summary>
        /// Bounds the request-changes cycle in plan mode "always". After this many regenerations
        /// the last plan text is used even if the user still asked for changes.
        /// </summary>
        public const int MaxPlanRegenerationRetries = 3;
        public const int MaxToolExecutionRetries = 2;
        /// <summary>
        /// Number of times the loop re-prompts for html_create after a document_plan call before it
        /// builds the HTML itself from the scaffold.
        /// </summary>
        public const int MaxPostDocPlanRetries = 2;
        public const int FreeTierDelaySeconds = 4;
        public const int AutoCompactThresholdPercent = 80;
        public const double ContextCompressionTargetRatio = 0.6;
        public const int ToolCallThresholdForExpansion = 15;
        /// <summary>
        /// Length at which the user query is cut to name the saved session. A longer query gets an
        /// ellipsis added, so a 50-character query becomes 40 characters plus "…".
        /// </summary>
        public const int QueryNameMaxLength = 40;
        /// <summary>
        /// Length at which the user query is cut before it becomes the auto-saved HTML file name
        /// and page title.
        /// </summary>
        public const int QueryTitleMaxLength = 60;
        /// <summary>
        /// Length at which model text that comes with tool calls is cut before it is shown as a
        /// Thinking event.
        /// </summary>
        public const int ThinkingTextMaxLength = 150;
        /// <summary>
        /// Length at which the verification answer is cut for the "검증 결과" event. The full text
        /// still goes into the fix request.
        /// </summary>
        public const int VerificationSummaryMaxLength = 300;
        /// <summary>
        /// Length at which summaries are cut in "simple" log mode and tool output is cut in
        /// ToolResult events. Developer-mode result logging uses twice this plus 100, which is 500
        /// characters.
        /// </summary>
        public const int LogSummaryMaxLength = 200;
        public const int ToolResultTruncateLength = 4000;
    }

    /// <summary>
    /// Result of one tool call for RunAsync. Continue goes on to the next call in the batch, Break
    /// stops the batch and leaves the main loop, and Return ends RunAsync with the paired string.
    /// </summary>
    private enum ToolCallAction { Continue, Break, Return }

    /// <summary>tool_loop 시 실행 상태를 관리하는 내부 클래스</summary>
    private class ToolExecutionState
    {
        /// <summary>
        /// Zero-based index into PlanSteps of the step the agent is on. It only moves when
        /// TaskDecomposer.EstimateCurrentStep returns a different index.
        /// </summary>
        public int CurrentStep;
        public int TotalToolCalls;
        /// <summary>
        /// Working iteration cap. RunAsync copies it back after every batch, so raises made during
        /// tool handling change the while condition on the next pass.
        /// </summary>
        public int MaxIterations;
        /// <summary>
        /// Base cap from settings. It is kept apart from MaxIterations so that expansion is always
        /// computed from the original value and never compounds.
        /// </summary>
        public int BaseMax;
        public int MaxRetry;
        /// <summary>
        /// Reset to zero by any successful call. It is compared against MaxRetry to choose between
        /// a reflection prompt and a stop-retrying message.
        /// </summary>
        public int ConsecutiveErrors;
        public int StatsSuccessCount;
        public int StatsFailCount;
        public int StatsInputTokens;
        public int StatsOutputTokens;
        public bool UsageCounted;
        /// <summary>
        /// The same list instance as RunAsync's statsUsedTools, so names added here need no
        /// copy-back.
        /// </summary>
        public List<string> StatsUsedTools = new();
        /// <summary>
        /// Shares the RunAsync list reference. It is only read here, to estimate and announce the
        /// current step.
        /// </summary>
        public List<string> PlanSteps = new();
        /// <summary>
        /// Set when document_plan succeeds. RunAsync reads it back to force a follow-up html_create
        /// call or to run the direct-generation fallback.
        /// </summary>
        public bool DocumentPlanCalled;
        public string? DocumentPlanPath;
        public string? DocumentPlanTitle;
        /// <summary>
        /// The "body" field of the document_plan output. The fallbacks ask the model to fill this
        /// HTML skeleton when it does not call html_create itself.
        /// </summary>
        public string? DocumentPlanScaffold;
    }

    /// <summary>병렬 실행 시 카운터를 주고받는 내부 클래스</summary>
    private class ParallelState
    {
        /// <summary>
        /// Counters passed into ExecuteToolsInParallelAsync and read back afterwards. There are no
        /// plan or document fields, and the used-tool list is passed as a separate argument.
        /// </summary>
        public int CurrentStep;
        public int TotalToolCalls;
        public int MaxIterations;
        public int ConsecutiveErrors;
        public int StatsSuccessCount;
        public int StatsFailCount;
        public int StatsInputTokens;
        public int StatsOutputTokens;
    }

    private readonly LlmService _llm;
    private readonly ToolRegistry _tools;
    private readonly SettingsService _settings;
    /// <summary>
    /// Optional. When it is null, RunAsync skips saving the session at the end of a run.
    /// </summary>
    private readonly SessionManager? _sessionManager;
    /// <summary>
    /// Reset at the start of every run and shared by the tool-refusal path and the no-tool-call
    /// path. Whichever path runs first blocks the other, so at most one direct HTML generation or
    /// auto-save happens per run.
    /// </summary>
    private bool _docFallbackAttempted;
    /// <summary>
    /// Created per run only when event logging is enabled, with a missing setting counting as
    /// enabled. While it is null, all file-log writes in this class are skipped.
    /// </summary>
    private AgentEventLog? _eventLog;
    private DelegateAgentTool? _delegateAgentTool;
    /// <summary>Sends the model requests of the loop, retrying transient errors and context overflows.</summary>
    private readonly StreamingToolExecutionCoordinator _coordinator;
    /// <summary>The run's skill runtime policy, or null when the conversation holds none.</summary>
    private SkillRuntimeOverrides? _runtimeOverrides;
    /// <summary>Names of the tools offered in the current iteration (before the skill's allowed-tools filter).</summary>
    private List<string> _activeToolNames = new();
    /// <summary>The run's task type (ClassifyTaskType); it tags failure patterns stored in memory.</summary>
    private string _taskType = "general";
    private bool _forkDelegated;
    private int _forkEnforcementAttempts;
    /// <summary>The last rejected (unknown or disallowed) tool name, in how many replies in a row it was asked for, and the last of them.</summary>
    private string? _rejectedToolName;
    private int _rejectedToolRepeats;
    private int _rejectedToolIteration;

    /// <summary>
    /// Null when the WPF application object is missing or is not an App. The repeated-failure
    /// memory write then does nothing.
    /// </summary>
    private static App? CurrentApp => System.Windows.Application.Current as App;

    /// <summary>
    /// Kept out of the tool-call path's own body, so that path never names App (a WPF type) unless
    /// memory is actually written.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static AgentMemoryService? CurrentMemoryService() => CurrentApp?.MemoryService;

    /// <summary>후속 검증 도구 호출에서 허용되는 읽기 전용 도구</summary>
    private static readonly HashSet<string> VerificationAllowedTools = new()
    {
        "file_read", "directory_list"
    };

    /// <summary>읽기 전용 도구 — 동일 iteration 내 병렬 실행 가능 (부작용 없음)</summary>
    private static readonly HashSet<string> ReadOnlyTools = new(StringComparer.OrdinalIgnoreCase)
    {
        "file_read", "glob", "grep_tool", "folder_map", "document_read",
        "search_codebase", "code_search",
        "env_tool", "datetime_tool", "dev_env_detect",
        "memory", "skill_manager",
        "json_tool", "regex_tool", "base64_tool", "hash_tool",
        "image_analyze",
    };

    /// <summary>현재 에이전트가 실행 중인지 여부</summary>
    public bool IsRunning { get; private set; }

    /// <summary>에이전트 이벤트 스트림 (UI 바인딩)</summary>
    public ObservableCollection<AgentEvent> Events { get; } = [];

    /// <summary>에이전트 이벤트 발생 시 — UI 스레드에서 호출됨</summary>
    public event Action<AgentEvent>? EventOccurred;

    /// <summary>UI 스레드 디스패처</summary>
    public Action<Action>? Dispatcher { get; set; }

    /// <summary>도구 실행 권한 요청 콜백. (도구이름, 설명) → 허용 여부</summary>
    public Func<string, string, Task<bool>>? AskPermissionCallback { get; set; }

    /// <summary>에이전트의 대화형 사용자 질문 콜백 (ask_user 도구). (질문, 선택지, 탭) → 사용자 답변</summary>
    public Func<string, List<string>, string, Task<string>>? UserAskCallback { get; set; }

    /// <summary>현재 활성 탭 (Code/Cowork/Chat)</summary>
    public string ActiveTab { get; set; } = "Chat";

    /// <summary>에이전트가 일시정지 상태인지 여부</summary>
    public bool IsPaused { get; private set; }

    /// <summary>현재 세션 ID (파일 로그 연동)</summary>
    private string _conversationId = "";
    /// <summary>
    /// The first 12 hex characters of a new Guid for each run. It names the file event log and
    /// becomes the saved session Id.
    /// </summary>
    private string _sessionId = "";

    /// <summary>일시정지 시 await하는 세마포어 (허용된 스레드 1개)</summary>
    private readonly SemaphoreSlim _pauseSemaphore = new(1, 1);

    /// <summary>사용자 의사결정 요청 콜백. (메시지, 선택지 목록) → 사용자 선택</summary>
    public Func<string, List<string>, Task<string>>? UserDecisionCallback { get; set; }

    /// <summary>
    /// Registers RunSubAgentAsync with the registry's "delegate" tool only when that tool is a
    /// DelegateAgentTool (and with "spawn_agent" when it is a SubAgentTool). Otherwise delegation is
    /// left without a runner.
    /// </summary>
    public AgentLoopService(LlmService llm, ToolRegistry tools, SettingsService settings, SessionManager? sessionManager = null)
    {
        _llm = llm;
        _tools = tools;
        _settings = settings;
        _sessionManager = sessionManager;
        _coordinator = new StreamingToolExecutionCoordinator(llm, ResolveRequestedToolName,
            (name, input, ctx, _, token) => _tools.Get(name)?.ExecuteAsync(input, ctx, token)
                ?? Task.FromResult(ToolResult.Fail($"알 수 없는 도구: {name}")),
            (type, toolName, summary) => EmitEvent(type, toolName, summary),
            IsContextOverflowError, ForceContextRecovery, IsTransientLlmError, ComputeTransientLlmBackoffDelayMs);

        // Sub-Agent 실행 콜백 등록
        _delegateAgentTool = tools.Get("delegate") as DelegateAgentTool;
        _delegateAgentTool?.SetSubAgentRunner(RunSubAgentAsync);
        (tools.Get("spawn_agent") as SubAgentTool)?.SetSubAgentRunner(RunSubAgentAsync);
    }

    /// <summary>에이전트 일시정지. 다음 LLM 호출 전에 대기합니다.</summary>
    public async Task PauseAsync()
    {
        // Does nothing when already paused or when no run is active. Otherwise it takes the slot,
        // which can briefly wait while an iteration is passing through the gate.
        if (IsPaused || !IsRunning) return;
        await _pauseSemaphore.WaitAsync().ConfigureAwait(false);
        IsPaused = true;
        EmitEvent(AgentEventType.Paused, "", "에이전트가 일시정지되었습니다");
    }

    /// <summary>에이전트 재개.</summary>
    public void Resume()
    {
        // Returns at once unless PauseAsync set the flag. The catch ignores a release that would
        // go past the single slot.
        if (!IsPaused) return;
        IsPaused = false;
        try { _pauseSemaphore.Release(); } catch (SemaphoreFullException) { }
        EmitEvent(AgentEventType.Resumed, "", "에이전트가 재개되었습니다");
    }

    /// <summary>
    /// 에이전트 루프 실행. 사용자 메시지를 받아 도구를 자율적으로 사용하며 작업을 완료합니다.
    /// </summary>
    public async Task<string> RunAsync(List<ChatMessage> messages, CancellationToken ct = default)
    {
        // A second concurrent run is rejected because the counters, session id, event log and
        // fallback flag are per-instance fields.
        if (IsRunning)
            throw new InvalidOperationException("에이전트가 이미 실행 중입니다.");

        IsRunning = true;
        _docFallbackAttempted = false;
        // 파일 로그 세션 시작
        _sessionId = Guid.NewGuid().ToString("N")[..12];
        _eventLog = null;
        // Snapshots the tab so that a change to ActiveTab during the run does not alter tool
        // filtering, verification or saved metadata.
        var activeTabSnapshot = ActiveTab ?? "Chat";
        var llm = _settings.Settings.Llm;
        // The AppendAsync call is not awaited. Log writes run in the background and their
        // completion is not observed.
        if (llm.EventLog?.Enabled ?? true)
        {
            _eventLog = new AgentEventLog(_sessionId);
            _eventLog.AppendAsync(AgentEventLogType.SessionStart, System.Text.Json.JsonSerializer.Serialize(new { tab = activeTabSnapshot, model = llm.Model ?? "" }));
        }
        // Settings values of zero or below fall back to Defaults. For example, a
        // MaxAgentIterations of 0 gives a cap of 25.
        var baseMax = llm.MaxAgentIterations > 0 ? llm.MaxAgentIterations : Defaults.MaxIterations;
        var maxIterations = baseMax;
        var maxRetry = llm.MaxRetryOnError > 0 ? llm.MaxRetryOnError : Defaults.MaxRetryOnError;
        var iteration = 0;
        // The latest user message drives file names, document-request detection and the session
        // name. It is empty when there is no user message.
        var userQuery = messages.LastOrDefault(m => m.Role == "user")?.Content ?? "";
        var consecutiveErrors = 0;
        var totalToolCalls = 0;
        var statsStart = DateTime.Now;
        var statsSuccessCount = 0;
        var statsFailCount = 0;
        var statsInputTokens = 0;
        var statsOutputTokens = 0;
        var statsUsedTools = new List<string>();

        // Task decomposition: plan steps for step-level progress
        List<string> planSteps = new();
        // Zero-based step index. Step events report it plus one.
        int currentStep = 0;
        // Makes plan extraction happen once per run. The auto-mode feedback path resets it so that
        // the regenerated answer is parsed again.
        bool planExtracted = false;
        // Counts re-prompts when a plan exists but the model answered without tools. At most the
        // policy's PlanExecutionRetryMax (2 when balanced) are made before the text answer is accepted.
        int planExecutionRetry = 0;

        // document_plan 후속 html_create 강제용
        bool documentPlanCalled = false;
        // Counts html_create re-prompts after document_plan, up to Defaults.MaxPostDocPlanRetries.
        int postDocumentPlanRetry = 0;
        string? documentPlanPath = null;
        string? documentPlanTitle = null;
        string? documentPlanScaffold = null;  // fallback 시 참조용
        // "always" asks for a plan before any tool runs. "auto" parses the first text reply and
        // asks for approval only when that reply had no tool calls. Any other value, including
        // "off", only extracts steps for progress display.
        var planMode = llm.PlanMode ?? "off";  // off / auto / always
        // One context per run, built from the snapshotted tab. All tools and the fallbacks share
        // it.
        var context = BuildContext(activeTabSnapshot);

        // Retry counters of the model calls, shared over the run.
        var runState = new RunState();
        // Skill runtime policy: model/effort overrides for this run, allowed tools, hooks, fork.
        _runtimeOverrides = ResolveSkillRuntimeOverrides(messages);
        _forkDelegated = false;
        _forkEnforcementAttempts = 0;
        _rejectedToolName = null;
        _rejectedToolRepeats = 0;
        ResetEvidenceGates();
        ResetFailureTracking();
        ResetProgressTracking(llm);
        var inferenceOverridden = _runtimeOverrides is { } ro
            && (ro.Service != null || ro.Model != null || ro.ReasoningEffort != null || ro.Temperature != null);
        if (inferenceOverridden)
            _llm.PushInferenceOverride(service: _runtimeOverrides!.Service, model: _runtimeOverrides.Model,
                temperature: _runtimeOverrides.Temperature, reasoningEffort: _runtimeOverrides.ReasoningEffort);

        // Code/Cowork runs get their task type's guidance and the failure patterns remembered for it.
        _taskType = ClassifyTaskType(userQuery, activeTabSnapshot);
        // The retry budget of failed tools follows the task type and its recent retry quality.
        maxRetry = ResolveRunMaxRetry(maxRetry, _taskType);
        if (activeTabSnapshot is "Code" or "Cowork")
        {
            InjectTaskTypeGuidance(messages, _taskType);
            var failureGuidance = llm.EnableAgentMemory ? LoadFailurePatternGuidance(_taskType) : "";
            // The latest patterns replace those an earlier run of this conversation added.
            messages.RemoveAll(m => m.Role == "user" && (m.Content ?? "").StartsWith(FailurePatternGuidancePrefix, StringComparison.Ordinal));
            if (failureGuidance.Length > 0)
                messages.Insert(Math.Max(0, messages.FindLastIndex(m => m.Role == "user")),
                    new ChatMessage { Role = "user", Content = failureGuidance });
        }

        try
        {
            // plan mode가 always이면 실행 전에 계획을 생성
            if (planMode == "always")
            {
                // The planning request uses up one iteration of the loop budget.
                iteration++;
                EmitEvent(AgentEventType.Thinking, "", "실행 계획 생성 중...");

                // 도구 호출 없이 텍스트 계획만 요청하는 시스템 메시지 추가
                var planInstruction = new ChatMessage
                {
                    Role = "user",
                    Content = "[System] 도구를 호출하지 마세요. 먼저 실행 계획을 번호 매긴 단계로 작성하세요. " +
                               "각 단계에 사용할 도구와 대상을 구체적으로 명시하세요. " +
                               "계획만 제시하고 실행은 하지 마세요."
                };
                // The planning instruction is added only for this call and removed afterwards.
                messages.Add(planInstruction);
                string planText;
                try { planText = await _llm.SendAsync(messages, ct); }
                catch (Exception ex) { messages.Remove(planInstruction); EmitEvent(AgentEventType.Error, "", $"LLM 오류: {ex.Message}"); return $"⚠ LLM 오류: {ex.Message}"; }

                // 도구 없는 지시 메시지는 부수효과 없이 제거
                messages.Remove(planInstruction);

                // 계획 단계 추출
                planSteps = TaskDecomposer.ExtractSteps(planText);
                // From here on, the main loop does not parse the first reply for steps again.
                planExtracted = true;
                if (planSteps.Count > 0)
                {
                    EmitEvent(AgentEventType.Planning, "", $"작업 계획: {planSteps.Count}단계", steps: planSteps);

                    // 사용자 피드백 루프: 승인/수정요청/취소
                    if (UserDecisionCallback is not null)
                    {
                        // A null answer counts as approval. Any answer other than approve or
                        // cancel is treated as feedback text and sent back to the model.
                        var decision = await UserDecisionCallback(planText,
                            ["승인", "수정 요청", "취소"]);
                        ApplyApprovedPlanDecision(ref decision, ref planText, ref planSteps);
                        if (decision == "취소")
                        {
                            EmitEvent(AgentEventType.Complete, "", "사용자가 작업을 취소했습니다");
                            return "작업이 취소되었습니다.";
                        }
                        // The user's answer itself becomes the feedback message. The rejected plan
                        // is kept as an assistant turn so that the model can revise it.
                        if (decision is not (null or "승인"))
                        {
                            // 수정 요청 → 피드백 반영하여 재생성 (최대 3회)
                            messages.Add(new ChatMessage { Role = "assistant", Content = planText });
                            messages.Add(new ChatMessage { Role = "user", Content = $"{decision}\n위 피드백을 반영하여 실행 계획을 다시 작성하세요." });
                            // Each pass regenerates the plan, re-extracts steps and asks again. A
                            // failing model call ends the run.
                            for (var retry = 0; retry < Defaults.MaxPlanRegenerationRetries; retry++)
                            {
                                try { planText = await _llm.SendAsync(messages, ct); }
                                catch (Exception ex) { LogService.Warn($"[AgentLoop] 계획 재생성 실패: {ex.Message}"); EmitEvent(AgentEventType.Error, "", $"LLM 오류: {ex.Message}"); return $"⚠ LLM 오류: {ex.Message}"; }
                                planSteps = TaskDecomposer.ExtractSteps(planText);
                                if (planSteps.Count > 0)
                                    EmitEvent(AgentEventType.Planning, "", $"수정된 계획: {planSteps.Count}단계", steps: planSteps);
                                decision = await UserDecisionCallback(planText, ["승인", "수정 요청", "취소"]);
                                ApplyApprovedPlanDecision(ref decision, ref planText, ref planSteps);
                                if (decision == "취소")
                                {
                                    EmitEvent(AgentEventType.Complete, "", "사용자가 작업을 취소했습니다");
                                    return "작업이 취소되었습니다.";
                                }
                                // Approval or null ends the retries. Any other answer queues
                                // another revision round.
                                if (decision is null or "승인") break;
                                messages.Add(new ChatMessage { Role = "assistant", Content = planText });
                                messages.Add(new ChatMessage { Role = "user", Content = $"{decision}\n위 피드백을 반영하여 실행 계획을 다시 작성하세요." });
                            }
                        }
                    }

                    // The accepted plan is recorded as an assistant turn before the instruction
                    // that tells the model to start calling tools.
                    messages.Add(new ChatMessage { Role = "assistant", Content = planText });
                    // 계획 승인 후 즉시 실행 유도 (사일런트 리셋 방지)
                    var planSectionsHint = planSteps.Count > 0 ? string.Join(", ", planSteps) : "";
                    // The plan steps joined with commas. Example: steps "Intro", "Data" give
                    // "Intro, Data", which is passed to the model as the sections_hint value for
                    // document_plan.
                    var sectionInstruction = !string.IsNullOrEmpty(planSectionsHint)
                        ? $"document_plan 도구를 호출할 때 sections_hint 파라미터에 위 계획의 섹션/단계를 그대로 넣으세요: \"{planSectionsHint}\""
                        : "";
                    messages.Add(new ChatMessage
                    {
                        Role = "user",
                        Content = "계획이 승인되었습니다. 지금 즉시 1단계부터 도구(tool)를 호출하여 실행을 시작하세요. 텍스트로 설명하지 말고 반드시 도구를 호출하세요."
                            + (string.IsNullOrEmpty(sectionInstruction) ? "" : "\n" + sectionInstruction)
                    });
                }
                else if (!string.IsNullOrEmpty(planText))
                {
                    // When no steps could be extracted, the plan text is still kept in the
                    // conversation but no execute instruction is added.
                    messages.Add(new ChatMessage { Role = "assistant", Content = planText });
                }
            }

            // Ends on the iteration cap or on cancellation. Cancellation leads to the "(취소됨)"
            // return below unless an await throws first.
            while (iteration < maxIterations && !ct.IsCancellationRequested)
            {
                iteration++;

                // 일시정지 대기
                await _pauseSemaphore.WaitAsync(ct).ConfigureAwait(false);
                // Releases right after the wait so the gate blocks only while PauseAsync holds the
                // slot. The catch ignores a release past capacity.
                try { _pauseSemaphore.Release(); } catch (SemaphoreFullException) { }

                // 비진행 감지: 변경·실행 없는 호출이 이어지면 복구 요청, 복구 뒤에도 이어지면 중단
                if (CheckNoProgress(messages) is { } noProgressResponse)
                    return noProgressResponse;

                // 사전 컴팩션: 토큰 한도 80% 초과 시 대화 압축
                if (llm.MaxContextTokens > 0)
                {
                    // Compaction runs only when a context limit is configured. It may rewrite
                    // messages in place before the next model call.
                    bool condensed = await ContextCondenser.CondenseIfNeededAsync(
                        messages, _llm, llm.MaxContextTokens, ct);
                    if (condensed)
                        EmitEvent(AgentEventType.Thinking, "", "컨텍스트 압축 완료 — 입력 토큰을 절감했습니다");

                    // AutoCompact: 컨텍스트 사용량 80% 초과 시 사용자 알림 + 적극적 컴팩션
                    if (!condensed && _llm.LastTokenUsage != null)
                    {
                        // The threshold percentage comes from settings, with 80 used when the
                        // setting is not positive.
                        var autoCompactThreshold = llm.AutoCompactThreshold > 0 ? llm.AutoCompactThreshold : Defaults.AutoCompactThresholdPercent;
                        var monitor = new AutoCompactMonitor(autoCompactThreshold);
                        // Uses the prompt tokens of the previous response. On the first iteration
                        // LastTokenUsage may be null and this check is skipped.
                        if (monitor.ShouldCompact(_llm.LastTokenUsage.PromptTokens, llm.MaxContextTokens))
                        {
                            var usagePct = AutoCompactMonitor.CalculateUsagePercent(_llm.LastTokenUsage.PromptTokens, llm.MaxContextTokens);
                            EmitEvent(AgentEventType.Thinking, "", $"⚠ 컨텍스트 사용량 {usagePct}% — 적극적 컴팩션 실행");
                            // 더 공격적인 목표: 한도의 60%로 압축
                            var targetTokens = (int)(llm.MaxContextTokens * Defaults.ContextCompressionTargetRatio);
                            // Aims at 60 percent of the limit. For example, a 100000-token limit
                            // targets 60000 tokens.
                            var compacted = await ContextCondenser.CondenseIfNeededAsync(messages, _llm, targetTokens, ct);
                            if (compacted)
                                EmitEvent(AgentEventType.Thinking, "", "적극적 컴팩션 완료");
                        }
                    }
                }

                EmitEvent(AgentEventType.Thinking, "", $"LLM에 요청 중... (반복 {iteration}/{maxIterations})");

                // 무료 티어 모드: 반복 사이 딜레이 삽입
                if (llm.FreeTierMode && iteration > 1)
                {
                    // The delay is inserted from the second iteration on. A non-positive setting
                    // falls back to 4 seconds, which is 4000 ms.
                    var delaySec = llm.FreeTierDelaySeconds > 0 ? llm.FreeTierDelaySeconds : Defaults.FreeTierDelaySeconds;
                    EmitEvent(AgentEventType.Thinking, "", $"무료 티어 모드: {delaySec}초 대기 중...");
                    await Task.Delay(delaySec * 1000, ct);
                }

                List<LlmService.ContentBlock> blocks;
                try
                {
                    // ToolPermissions 기반 필터링 + DisabledTools는 조건 없이 항상 제외
                    var toolEnv = new ToolEnvironmentContext
                    {
                        Settings = _settings.Settings,
                        ActiveTab = activeTabSnapshot,
                        WorkFolder = llm.WorkFolder,
                        HasGitRepo = !string.IsNullOrEmpty(llm.WorkFolder) && Directory.Exists(Path.Combine(llm.WorkFolder!, ".git")),
                        AiEnabled = _settings.Settings.AiEnabled,
                        InternalModeEnabled = _settings.Settings.InternalModeEnabled,
                    };
                    // Tools are filtered per iteration with the current settings and a git flag.
                    // The flag is true only when WorkFolder contains a .git directory.
                    // The Code tab also leaves out the tool groups its settings switch off.
                    var disabledTools = activeTabSnapshot == "Code"
                        ? llm.DisabledTools.Concat(AgentTabSettingsResolver.EnumerateCodeTabDisabledTools(llm.Code))
                        : llm.DisabledTools;
                    var activeTools = _tools.GetActiveTools(disabledTools, toolEnv);
                    _activeToolNames = activeTools.Select(t => t.Name).ToList();
                    // A skill's allowed_tools narrows what the model is offered.
                    if (_runtimeOverrides is { AllowedToolNames.Count: > 0 } policy)
                        activeTools = activeTools.Where(t => policy.AllowedToolNames.Contains(t.Name)).ToList();
                    var sent = await _coordinator.SendWithToolsWithRecoveryAsync(messages, activeTools, ct, "LLM", runState);
                    blocks = sent.Select(b => new LlmService.ContentBlock
                        { Type = b.Type, Text = b.Text, ToolName = b.ToolName, ToolId = b.ToolId, ToolInput = b.ToolInput }).ToList();
                }
                catch (NotSupportedException)
                {
                    // 프로바이더가 Tool Use를 지원하지 않음 → 일반 응답으로 폴백
                    var textResp = await _llm.SendAsync(messages, ct);
                    // The provider cannot use tools, so the plain reply becomes the result. No
                    // Complete event is raised and the reply is not added to messages.
                    return textResp;
                }
                catch (ToolCallNotSupportedException ex)
                {
                    // 모델이 이 호출에서 도구를 거부함 → 일반 응답으로 전환
                    LogService.Warn($"[AgentLoop] 도구 호출 거부됨, 일반 응답으로 폴백: {ex.Message}");
                    EmitEvent(AgentEventType.Thinking, "", "도구 호출이 거부되어 일반 응답으로 전환합니다…");

                    // document_plan으로 개요가 생성된 경우: 앱이 직접 문서 생성 시도
                    if (documentPlanCalled && !string.IsNullOrEmpty(documentPlanScaffold) && !_docFallbackAttempted)
                    {
                        // Set before trying, so that a failed attempt is also not repeated by the
                        // no-tool-call path.
                        _docFallbackAttempted = true;
                        EmitEvent(AgentEventType.Thinking, "", "앱에서 직접 문서를 생성합니다...");
                        try
                        {
                            var bodyRequest = new List<ChatMessage>
                            {
                                new ChatMessage { Role = "user", Content =
                                    "아래 HTML 골격의 각 h2 섹션에 주석의 핵심 항목을 참고하여 " +
                                    "풍부한 내용을 채워 완전한 HTML body를 출력하세요. " +
                                    "도구를 호출하지 말고 HTML 코드만 출력하세요.\n\n" +
                                    $"주제: {documentPlanTitle ?? userQuery}\n\n" +
                                    $"골격:\n{documentPlanScaffold}" }
                            };
                            // A separate one-message request without tools. The current
                            // conversation is not sent, only the topic and the skeleton.
                            var bodyText = await _llm.SendAsync(bodyRequest, ct);
                            if (!string.IsNullOrEmpty(bodyText))
                            {
                                var htmlTool = _tools.Get("html_create");
                                if (htmlTool is not null)
                                {
                                    // Prefers the path returned by document_plan. Without it, a
                                    // file name is made from the query.
                                    var fallbackPath = documentPlanPath ?? "";
                                    if (string.IsNullOrEmpty(fallbackPath))
                                    {
                                        // 파일명 생성
                                        var safe = userQuery.Length > 40 ? userQuery[..40] : userQuery;
                                        // First 40 characters of the query, with invalid file-name
                                        // characters replaced by '_'. Example: "Q3 sales: summary"
                                        // becomes "Q3 sales_ summary.html".
                                        foreach (var c in Path.GetInvalidFileNameChars()) safe = safe.Replace(c, '_');
                                        fallbackPath = safe.Trim() + ".html";
                                    }
                                    // The arguments follow html_create's parameter shape. The
                                    // title and brand text fall back to the raw query.
                                    var argsJson = JsonSerializer.SerializeToElement(new
                                    {
                                        path = fallbackPath,
                                        title = documentPlanTitle ?? userQuery,
                                        content = bodyText,
                                        use_github_css = true,
                                        include_toc = true,
                                        template = "professional",
                                        nav_brand = new { text = documentPlanTitle ?? userQuery, sub = "TortaRio Agent" }
                                    });
                                    // The tool is run directly with the run's context, skipping
                                    // approval checks and hooks.
                                    var htmlResult = await htmlTool.ExecuteAsync(argsJson, context, ct);
                                    if (htmlResult.Success)
                                    {
                                        EmitEvent(AgentEventType.ToolResult, "html_create", $"✅ 보고서 파일 생성: {Path.GetFileName(htmlResult.FilePath ?? "")}", filePath: htmlResult.FilePath);
                                        EmitEvent(AgentEventType.Complete, "", "에이전트 작업 완료");
                                        // Success ends the run with the tool output. Failure or an
                                        // empty body falls through to a plain model reply.
                                        return htmlResult.Output;
                                    }
                                }
                            }
                        }
                        catch (Exception docEx)
                        {
                            LogService.Warn($"[AgentLoop] document_plan 직접 생성 실패: {docEx.Message}");
                        }
                    }

                    try
                    {
                        // A plain reply from the full conversation is the last resort. Its failure
                        // is reported as an error string, not thrown.
                        return await _llm.SendAsync(messages, ct);
                    }
                    catch (Exception fallbackEx)
                    {
                        EmitEvent(AgentEventType.Error, "", $"LLM 오류: {fallbackEx.Message}");
                        return $"⚠ LLM 오류 (도구 호출 실패 후 폴백도 실패): {fallbackEx.Message}";
                    }
                }
                catch (Exception ex)
                {
                    // Any other model failure ends the run with an error string.
                    EmitEvent(AgentEventType.Error, "", $"LLM 오류: {ex.Message}");
                    return $"⚠ LLM 오류: {ex.Message}";
                }

                // 텍스트 vs Tool 블록 분리
                var textParts = new List<string>();
                var toolCalls = new List<LlmService.ContentBlock>();

                // Blank text blocks and block types other than text and tool_use are dropped.
                foreach (var block in blocks)
                {
                    if (block.Type == "text" && !string.IsNullOrWhiteSpace(block.Text))
                        textParts.Add(block.Text);
                    else if (block.Type == "tool_use")
                        toolCalls.Add(block);
                }

                // Text blocks are joined with newlines. The result is empty when the reply held
                // only tool calls.
                var textResponse = string.Join("\n", textParts);

                // 첫 LLM 응답에서 계획 추출 (plan_mode="auto"용)
                if (!planExtracted && !string.IsNullOrEmpty(textResponse))
                {
                    // In the auto and off modes the first non-empty text reply is parsed for plan
                    // steps, even when tool calls came with it.
                    planSteps = TaskDecomposer.ExtractSteps(textResponse);
                    planExtracted = true;
                    if (planSteps.Count > 0)
                    {
                        EmitEvent(AgentEventType.Planning, "", $"작업 계획: {planSteps.Count}단계", steps: planSteps);

                        // plan_mode="auto": 계획 승인 후 실행
                        var requireApproval = planMode == "auto" && toolCalls.Count == 0;
                        // Approval is asked for only in auto mode, only when the reply was a plan
                        // with no tool calls, and only when a decision callback exists.
                        if (requireApproval && UserDecisionCallback is not null)
                        {
                            var decision = await UserDecisionCallback(textResponse,
                                ["승인", "수정 요청", "취소"]);
                            ApplyApprovedPlanDecision(ref decision, ref textResponse, ref planSteps);
                            if (decision == "취소")
                            {
                                EmitEvent(AgentEventType.Complete, "", "사용자가 작업을 취소했습니다");
                                return "작업이 취소되었습니다.";
                            }
                            if (decision is not (null or "승인"))
                            {
                                // 수정 요청 → 사용자 피드백을 반영하여 계획 재생성
                                messages.Add(new ChatMessage { Role = "assistant", Content = textResponse });
                                messages.Add(new ChatMessage { Role = "user", Content = decision });
                                EmitEvent(AgentEventType.Thinking, "", "사용자 피드백 반영 중...");
                                // Clearing the flag lets the next reply be parsed as the revised
                                // plan. The continue uses up one iteration.
                                planExtracted = false;
                                continue; // 루프 재시작
                            }
                        }
                    }
                }

                // 계획 수립 + 도구 호출 동시: 계획 텍스트를 활동보드에도 표시
                if (!string.IsNullOrEmpty(textResponse) && toolCalls.Count > 0)
                {
                    // 텍스트가 있으면 계획/사고로 표시
                    var thinkingSummary = textResponse.Length > Defaults.ThinkingTextMaxLength
                        ? textResponse[..Defaults.ThinkingTextMaxLength] + "…" : textResponse;
                    // Text that comes with tool calls is shown as thinking, cut to 150 characters
                    // plus "…".
                    EmitEvent(AgentEventType.Thinking, "", thinkingSummary);
                }

                // TOOL USE가 없는 경우. (TOOL CALL AND TEXT는 TOOL CALL로 처리)
                if (toolCalls.Count == 0)
                {
                    // A short reply that only says its output was withheld or hit a token limit is no
                    // answer: the tool results are shrunk and the model asked again, within the run's
                    // context recovery budget (shared with the request-error recovery, at most 2).
                    if (textResponse.Length <= 500 && IsLikelyWithheldOrOverflowResponse(textResponse) && runState.ContextRecoveryAttempts < 2
                        && ForceContextRecovery(messages))
                    {
                        runState.ContextRecoveryAttempts++;
                        EmitEvent(AgentEventType.Thinking, "", $"응답이 한도 초과로 보류되어 대화를 압축한 후 재시도합니다 ({runState.ContextRecoveryAttempts}/2)");
                        continue;
                    }

                    // 계획은 있지만 도구 호출 없이 종료 → 실행 유도 재시도
                    if (planSteps.Count > 0 && totalToolCalls == 0 && planExecutionRetry < _progressLimits.PlanExecutionRetryMax)
                    {
                        // Applies only when a plan exists and no tool has run yet in this run. The
                        // counter limits the re-prompts to PlanExecutionRetryMax.
                        planExecutionRetry++;
                        if (!string.IsNullOrEmpty(textResponse))
                            messages.Add(new ChatMessage { Role = "assistant", Content = textResponse });
                        messages.Add(new ChatMessage
                        {
                            Role = "user",
                            Content = "도구를 호출하지 않았습니다. 계획 1단계를 지금 즉시 도구(tool call)로 실행하세요. 설명 없이 도구 호출만 하세요."
                        });
                        EmitEvent(AgentEventType.Thinking, "", $"도구 미호출 감지 — 실행 재시도 {planExecutionRetry}/{_progressLimits.PlanExecutionRetryMax}...");
                        continue;
                    }

                    // document_plan 호출 후 html_create가 호출되지 않고 루프 종료 → 강제 재시도
                    if (documentPlanCalled && postDocumentPlanRetry < Defaults.MaxPostDocPlanRetries)
                    {
                        // The model gave text after document_plan instead of the document. It is
                        // re-prompted up to the configured limit.
                        postDocumentPlanRetry++;
                        if (!string.IsNullOrEmpty(textResponse))
                            messages.Add(new ChatMessage { Role = "assistant", Content = textResponse });
                        messages.Add(new ChatMessage
                        {
                            Role = "user",
                            Content = "html_create 도구를 호출하지 않았습니다. document_plan 결과의 body 골격을 바탕으로 각 섹션에 충분한 내용을 채워서 html_create 도구를 지금 즉시 호출하세요. 설명 없이 도구 호출만 하세요."
                        });
                        EmitEvent(AgentEventType.Thinking, "", $"html_create 미호출 재시도 {postDocumentPlanRetry}/{Defaults.MaxPostDocPlanRetries}...");
                        continue;
                    }

                    // 변경 뒤 최종 답변: 근거가 부족하고 재시도가 남은 게이트는 후속 프롬프트를 보내고 루프를 잇는다.
                    var gatePrompt = iteration < maxIterations
                        ? EvaluateFinalAnswerGates(messages, textResponse, activeTabSnapshot, userQuery, totalToolCalls) : null;
                    if (gatePrompt != null)
                    {
                        if (!string.IsNullOrEmpty(textResponse))
                            messages.Add(new ChatMessage { Role = "assistant", Content = textResponse });
                        messages.Add(new ChatMessage { Role = "user", Content = gatePrompt });
                        continue;
                    }

                    // document_plan 호출 후 재시도도 실패 → 앱에서 직접 문서 생성 시도
                    if (documentPlanCalled && !string.IsNullOrEmpty(documentPlanScaffold) && !_docFallbackAttempted)
                    {
                        // Once the re-prompts run out, the scaffold is filled by a plain call and
                        // html_create is run directly. This happens at most once per run.
                        _docFallbackAttempted = true; // 무한 루프 방지: fallback은 1회만 시도
                        EmitEvent(AgentEventType.Thinking, "", "LLM이 html_create를 호출하지 않아 앱에서 직접 문서를 생성합니다...");
                        try
                        {
                            // 짧은 LLM 호출로 본문만 생성
                            var bodyRequest = new List<ChatMessage>
                            {
                                new ChatMessage { Role = "user", Content =
                                    "아래 HTML 골격의 각 h2 섹션에 주석(<!-- -->)의 핵심 항목을 참고하여 " +
                                    "풍부한 내용을 채워 완전한 HTML body를 출력하세요. " +
                                    "도구를 호출하지 말고 HTML 코드만 출력하세요.\n\n" +
                                    $"주제: {documentPlanTitle ?? userQuery}\n\n" +
                                    $"골격:\n{documentPlanScaffold}" }
                            };
                            // Only the skeleton and topic are sent, which keeps the request small
                            // and without tools.
                            var bodyText = await _llm.SendAsync(bodyRequest, ct);
                            if (!string.IsNullOrEmpty(bodyText))
                            {
                                // html_create 도구 직접 호출 (LLM 우회)
                                var htmlTool = _tools.Get("html_create");
                                if (htmlTool is not null)
                                {
                                    var fallbackPath = documentPlanPath ?? "";
                                    if (string.IsNullOrEmpty(fallbackPath))
                                    {
                                        var safe = userQuery.Length > 40 ? userQuery[..40] : userQuery;
                                        foreach (var c in Path.GetInvalidFileNameChars()) safe = safe.Replace(c, '_');
                                        fallbackPath = safe.Trim() + ".html";
                                    }
                                    var htmlArgsJson = JsonSerializer.SerializeToElement(new
                                    {
                                        path = fallbackPath,
                                        title = documentPlanTitle ?? userQuery,
                                        content = bodyText,
                                        use_github_css = true,
                                        include_toc = true,
                                        template = "professional",
                                        nav_brand = new { text = documentPlanTitle ?? userQuery, sub = "TortaRio Agent" }
                                    });
                                    var htmlResult = await htmlTool.ExecuteAsync(htmlArgsJson, context, ct);
                                    if (htmlResult.Success)
                                    {
                                        EmitEvent(AgentEventType.ToolResult, "html_create", $"✅ 보고서 파일 생성: {Path.GetFileName(htmlResult.FilePath ?? "")}", filePath: htmlResult.FilePath);
                                        // On success the tool output replaces the model's text as
                                        // the final answer. On failure the original text is
                                        // returned.
                                        textResponse = htmlResult.Output;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            EmitEvent(AgentEventType.Thinking, "", $"직접 생성 실패: {ex.Message}");
                        }
                    }

                    // 문서 생성 요청인데 LLM이 파일을 만들지 않고 텍스트로만 답변한 경우
                    // 코드 블록 대신 실제 문서(HTML) 파일을 자동 저장
                    if (!_docFallbackAttempted && totalToolCalls == 0 && !string.IsNullOrEmpty(textResponse)
                        && IsDocumentCreationRequest(userQuery))
                    {
                        // Auto-save happens only when no tool ran and no fallback has been tried.
                        // The query must look like a document request, such as one containing
                        // "보고서" or "report".
                        _docFallbackAttempted = true; // 도구 호출 루프에서 재시도하지 않도록 차단
                        // Returns null on any failure, and then the text answer is returned
                        // unchanged.
                        var savedPath = AutoSaveAsHtml(textResponse, userQuery, context);
                        if (savedPath is not null)
                        {
                            EmitEvent(AgentEventType.ToolResult, "html_create",
                                $"✅ 보고서 파일 자동 생성: {Path.GetFileName(savedPath)}",
                                filePath: savedPath);
                            // The saved path is added to the answer so that the user sees where
                            // the file went.
                            textResponse += $"\n\n📄 파일이 저장되었습니다: {savedPath}";
                        }
                    }

                    // The final answer is stored as an assistant turn, so it is included in the
                    // saved session.
                    if (!string.IsNullOrEmpty(textResponse))
                        messages.Add(new ChatMessage { Role = "assistant", Content = textResponse });
                    EmitEvent(AgentEventType.Complete, "", "에이전트 작업 완료");
                    return textResponse;
                }

                // Tool Call이 있는 경우: assistant 메시지에 모든 ContentBlock 기록
                var contentBlocks = new List<object>();
                // The assistant turn is stored as JSON of the form {"_tool_use_blocks":[...]}. Text comes
                // first, then every tool_use with its id, so that later tool-result messages can
                // be matched to it.
                if (!string.IsNullOrEmpty(textResponse))
                    contentBlocks.Add(new { type = "text", text = textResponse });
                foreach (var tc in toolCalls)
                    contentBlocks.Add(new { type = "tool_use", id = tc.ToolId, name = tc.ToolName, input = tc.ToolInput });

                var assistantContent = System.Text.Json.JsonSerializer.Serialize(new { _tool_use_blocks = contentBlocks });
                messages.Add(new ChatMessage { Role = "assistant", Content = assistantContent });

                // ── 병렬 실행: 읽기 전용 도구만 동시에 실행 ─────────────────────
                var executionPolicy = _llm.GetActiveExecutionPolicy();
                var parallelEnabled = llm.EnableParallelTools && executionPolicy.EnableParallelReadBatch && toolCalls.Count > 1;
                // Concurrency is considered only when the setting and the execution policy allow
                // it and the reply asked for two or more tools.
                if (parallelEnabled)
                {
                    // Example: file_read, grep_tool, file_write and file_read give a concurrent
                    // batch of the first file_read and grep_tool (at most MaxParallelReadBatch);
                    // file_write and the later file_read then run in their order.
                    var (useParallel, parallelBatch, sequentialBatch) =
                        CreateParallelExecutionPlan(parallelEnabled, toolCalls, executionPolicy.MaxParallelReadBatch);
                    // A single leading read-only call stays in the sequential list.
                    if (useParallel)
                    {
                        var pState = new ParallelState
                        {
                            CurrentStep = currentStep,
                            TotalToolCalls = totalToolCalls,
                            MaxIterations = maxIterations,
                            ConsecutiveErrors = consecutiveErrors,
                            StatsSuccessCount = statsSuccessCount,
                            StatsFailCount = statsFailCount,
                            StatsInputTokens = statsInputTokens,
                            StatsOutputTokens = statsOutputTokens,
                        };
                        // The concurrent path has no approval prompts, hooks, plan-step updates or
                        // verification. Those run only in ProcessSingleToolCallAsync.
                        await ExecuteToolsInParallelAsync(parallelBatch, messages, context, planSteps, pState, baseMax, maxRetry, llm, iteration, ct, statsUsedTools);
                        currentStep = pState.CurrentStep;
                        totalToolCalls = pState.TotalToolCalls;
                        maxIterations = pState.MaxIterations;
                        consecutiveErrors = pState.ConsecutiveErrors;
                        statsSuccessCount = pState.StatsSuccessCount;
                        statsFailCount = pState.StatsFailCount;
                        statsInputTokens = pState.StatsInputTokens;
                        statsOutputTokens = pState.StatsOutputTokens;
                    }
                    // 순차 실행 대상만 남겨서 아래 루프로 처리
                    toolCalls = sequentialBatch;
                    // When every call was read-only and ran concurrently, the next iteration sends
                    // the results to the model.
                    if (toolCalls.Count == 0)
                        continue; // 다음 iteration으로 이동
                }

                // Tool Call 각각 실행
                var execState = new ToolExecutionState
                {
                    CurrentStep = currentStep, TotalToolCalls = totalToolCalls,
                    MaxIterations = maxIterations, BaseMax = baseMax, MaxRetry = maxRetry,
                    ConsecutiveErrors = consecutiveErrors,
                    StatsSuccessCount = statsSuccessCount, StatsFailCount = statsFailCount,
                    StatsInputTokens = statsInputTokens, StatsOutputTokens = statsOutputTokens,
                    StatsUsedTools = statsUsedTools, PlanSteps = planSteps,
                    DocumentPlanCalled = documentPlanCalled, DocumentPlanPath = documentPlanPath,
                    DocumentPlanTitle = documentPlanTitle, DocumentPlanScaffold = documentPlanScaffold,
                };
                // Set when a call returns Break, so that the outer loop ends after the counters
                // are copied back.
                var loopBreak = false;
                foreach (var call in toolCalls)
                {
                    // Cancellation stops the batch. Calls that were not reached get no tool-result
                    // message.
                    if (ct.IsCancellationRequested) break;

                    var (action, returnValue) = await ProcessSingleToolCallAsync(
                        call, messages, context, execState, toolCalls, activeTabSnapshot, iteration, ct);

                    // Return ends the run at once, so the counters of this batch are not copied
                    // back.
                    if (action == ToolCallAction.Return)
                        return returnValue ?? "";
                    if (action == ToolCallAction.Break)
                    {
                        loopBreak = true;
                        break;
                    }
                    // Continue → 다음 도구 처리
                }

                // execState → local 변수 동기화
                currentStep = execState.CurrentStep;
                // Copying back is what makes raised caps and updated counters take effect in the
                // while condition and the final statistics.
                totalToolCalls = execState.TotalToolCalls;
                maxIterations = execState.MaxIterations;
                consecutiveErrors = execState.ConsecutiveErrors;
                statsSuccessCount = execState.StatsSuccessCount;
                statsFailCount = execState.StatsFailCount;
                statsInputTokens = execState.StatsInputTokens;
                statsOutputTokens = execState.StatsOutputTokens;
                documentPlanCalled = execState.DocumentPlanCalled;
                documentPlanPath = execState.DocumentPlanPath;
                documentPlanTitle = execState.DocumentPlanTitle;
                documentPlanScaffold = execState.DocumentPlanScaffold;

                if (loopBreak) break;
            }

            // Cap reached. Any other exit from the loop, such as cancellation or Break, lands on
            // the "(취소됨)" return.
            if (iteration >= maxIterations)
            {
                EmitEvent(AgentEventType.Error, "", $"최대 반복 횟수 도달 ({maxIterations}회)");
                return BuildIterationLimitFallbackResponse(maxIterations, TaskTypePolicy.FromTaskType(_taskType), totalToolCalls,
                    statsSuccessCount, statsFailCount, _lastArtifactPath, statsUsedTools, _toolCallCounts, messages);
            }

            return "(취소됨)";
        }
        finally
        {
            if (inferenceOverridden) _llm.PopInferenceOverride();
            // The SessionEnd record is written in the background, like the other log entries, and
            // also runs on early returns.
            if (_eventLog != null)
                _ = _eventLog.AppendAsync(AgentEventLogType.SessionEnd, System.Text.Json.JsonSerializer.Serialize(new { totalToolCalls, iterations = iteration }));
            // Cleared first so that a late PauseAsync call becomes a no-op while cleanup
            // continues.
            IsRunning = false;
            // 일시정지 상태로 끝난 경우 세마포어 정리
            if (IsPaused)
            {
                // A run that ends while paused would otherwise leave the slot taken and block the
                // next run's first iteration.
                IsPaused = false;
                try { _pauseSemaphore.Release(); } catch (SemaphoreFullException) { }
            }

            // ── 세션 자동 저장 ────────────────────────────────────────────────
            if (_sessionManager != null)
            {
                try
                {
                    var capturedTab = activeTabSnapshot;
                    // The whole message list is saved, including the plan and tool turns added
                    // during the run.
                    var session = new AgentSession
                    {
                        Id = _sessionId ?? Guid.NewGuid().ToString("N")[..12],
                        Name = userQuery.Length > Defaults.QueryNameMaxLength ? userQuery[..Defaults.QueryNameMaxLength] + "…" : userQuery,
                        Tab = capturedTab,
                        WorkFolder = llm.WorkFolder ?? "",
                        Model = llm.Model ?? "",
                        Messages = messages,
                        Tags = [capturedTab],
                        CreatedAt = statsStart,
                        UpdatedAt = DateTime.UtcNow,
                    };
                    // A save failure becomes an Error event and does not replace the run's return
                    // value.
                    await _sessionManager.SaveSessionAsync(session);
                }
                catch (Exception ex)
                {
                    EmitEvent(AgentEventType.Error, "", $"세션 저장 실패: {ex.Message}");
                }
            }

            // ── 통계 기록 ─────────────────────────────────────────────────────
            if (totalToolCalls > 0)
            {
                // Statistics are recorded only when at least one tool ran. Duration runs from the
                // run start to the end of finally.
                var durationMs = (long)(DateTime.Now - statsStart).TotalMilliseconds;
                AgentStatsService.RecordSession(new AgentStatsService.AgentSessionRecord
                {
                    Timestamp = statsStart,
                    Tab = activeTabSnapshot,
                    Model = _settings.Settings.Llm.Model ?? "",
                    ToolCalls = totalToolCalls,
                    SuccessCount = statsSuccessCount,
                    FailCount = statsFailCount,
                    InputTokens = statsInputTokens,
                    OutputTokens = statsOutputTokens,
                    DurationMs = durationMs,
                    UsedTools = statsUsedTools,
                    TaskType = _taskType,
                    RecoveredAfterFailureCount = _recoveredAfterFailureCount,
                    RepeatedFailureBlockedCount = _repeatedFailureBlockedCount
                });

                var showStats = llm.ShowTotalCallStats;
                if (showStats)
                {
                    var totalTokens = statsInputTokens + statsOutputTokens;
                    var durationSec = durationMs / 1000.0;
                    var toolList = string.Join(", ", statsUsedTools);
                    // Example: 3 iterations and 4 tool calls, 3 of them successful, give "LLM 3회
                    // 호출 | 도구 4회 (성공 3, 실패 1)", with tokens shown with thousands separators.
                    var summary = $"📊 전체 통계: LLM {iteration}회 호출 | 도구 {totalToolCalls}회 (성공 {statsSuccessCount}, 실패 {statsFailCount}) | " +
                                  $"토큰 {statsInputTokens:N0}→{statsOutputTokens:N0} (합계 {totalTokens:N0}) | " +
                                  $"소요 {durationSec:F1}초 | 사용 도구: {toolList}";
                    var topFailures = BuildTopFailureSummary(_toolFailureCounts);
                    if (topFailures.Length > 0) summary += $" | 실패 도구: {topFailures}";
                    EmitEvent(AgentEventType.StepDone, "total_stats", summary);
                }
            }
        }
    }

    /// <summary>
    /// LLM이 텍스트로만 보고서를 생성한 경우 HTML 파일로 자동 저장합니다.
    /// </summary>
    private string? AutoSaveAsHtml(string textContent, string userQuery, AgentContext context)
    {
        // The file name is made from the query, and the text is rendered as simple HTML with the
        // professional CSS. Any exception is logged and null is returned.
        try
        {
            // 파일명 생성: 사용자 요청에서 핵심 키워드 추출
            var baseName = userQuery.Length > Defaults.QueryTitleMaxLength ? userQuery[..Defaults.QueryTitleMaxLength] : userQuery;
            // 저장/작성/만들어 등 요청어 제거
            var removePatterns = new[] { "작성해줘", "작성해 줘", "만들어줘", "만들어 줘", "써줘", "써 줘",
                                          "생성해줘", "생성해 줘", "작성해", "만들어", "생성해", "해줘", "해 줘", "부탁해" };
            var fileName = baseName;
            // Longer phrases come before their shorter forms. If "해줘" were removed first, "작성해줘"
            // would lose only "해줘" and leave "작성" in the file name.
            foreach (var p in removePatterns)
                fileName = fileName.Replace(p, "", StringComparison.OrdinalIgnoreCase);

            // 불필요한 문자 제거
            foreach (var c in Path.GetInvalidFileNameChars())
                fileName = fileName.Replace(c, '_');
            // Trailing dots are trimmed. A query made only of removed phrases leaves an empty
            // name, which gives ".html".
            fileName = fileName.Trim().TrimEnd('.').Trim();

            var htmlFile = fileName + ".html";
            // Relative names resolve against the work folder. In the Cowork tab the path is then
            // moved into a timestamped subfolder.
            var resolvedPath = FileReadTool.ResolvePath(htmlFile, context.WorkFolder);

            // Cowork 탭: 타임스탬프 서브폴더에 저장
            if (context.ActiveTab == "Cowork")
                resolvedPath = Agent.AgentContext.EnsureTimestampedPath(resolvedPath);

            // 디렉토리 생성
            var dir = Path.GetDirectoryName(resolvedPath);
            // Creates the target folder, including the timestamped one, before writing.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            // 마크다운 스타일 텍스트를 기본 HTML로 변환
            var professionalCss = TemplateService.GetCss("professional");
            // The model text is converted line by line. The page title and h1 use the cut query,
            // not a heading from the text.
            var htmlBody = ConvertTextToHtml(textContent);
            // Doubled braces in the CSS escape the interpolation. The date line uses the local
            // date at save time.
            var html = $@"<!DOCTYPE html>
<html lang=""ko"">
<head>
<meta charset=""utf-8"">
<title>{EscapeHtml(baseName)}</title>
<style>
{professionalCss}
.doc {{ max-width: 900px; margin: 0 auto; padding: 40px 30px 60px; }}
.doc h1 {{ font-size: 28px; margin-bottom: 8px; border-bottom: 3px solid var(--accent, #4B5EFC); padding-bottom: 10px; }}
.doc h2 {{ font-size: 22px; margin-top: 36px; margin-bottom: 12px; border-bottom: 2px solid var(--accent, #4B5EFC); padding-bottom: 6px; }}
.doc h3 {{ font-size: 18px; margin-top: 24px; margin-bottom: 8px; }}
.doc .meta {{ color: #888; font-size: 13px; margin-bottom: 24px; }}
.doc p {{ line-height: 1.8; margin-bottom: 12px; }}
.doc ul, .doc ol {{ line-height: 1.8; margin-bottom: 16px; }}
.doc table {{ border-collapse: collapse; width: 100%; margin: 16px 0; }}
.doc th {{ background: var(--accent, #4B5EFC); color: #fff; padding: 10px 14px; text-align: left; }}
.doc td {{ padding: 8px 14px; border-bottom: 1px solid #e5e7eb; }}
.doc tr:nth-child(even) {{ background: #f8f9fa; }}
</style>
</head>
<body>
<div class=""doc"">
<h1>{EscapeHtml(baseName)}</h1>
<div class=""meta"">작성일: {DateTime.Now:yyyy-MM-dd} | TortaRio 자동 생성</div>
{htmlBody}
</div>
</body>
</html>";

            // Overwrites any existing file at that path, using UTF-8.
            File.WriteAllText(resolvedPath, html, System.Text.Encoding.UTF8);
            LogService.Info($"[AgentLoop] 문서 자동 저장 완료: {resolvedPath}");
            return resolvedPath;
        }
        catch (Exception ex)
        {
            LogService.Warn($"[AgentLoop] 문서 자동 저장 실패: {ex.Message}");
            return null;
        }
    }

    /// <summary>마크다운 스타일 텍스트를 기본 HTML로 변환합니다.</summary>
    private static string ConvertTextToHtml(string text)
    {
        // Works line by line with at most one list open at a time. Headings, blank lines and
        // paragraphs close it.
        var sb = new System.Text.StringBuilder();
        // Splits on '\n' only. The TrimEnd below removes a trailing '\r' from Windows line
        // endings.
        var lines = text.Split('\n');
        bool inList = false;
        string listTag = "ul";

        foreach (var rawLine in lines)
        {
            var line = rawLine.TrimEnd();

            // 빈 줄
            if (string.IsNullOrWhiteSpace(line))
            {
                // A blank line ends the current list without writing a paragraph.
                if (inList) { sb.AppendLine($"</{listTag}>"); inList = false; }
                continue;
            }

            // 제목 (## 또는 # 또는 숫자. 제목: 패턴)
            if (line.StartsWith("### "))
            {
                if (inList) { sb.AppendLine($"</{listTag}>"); inList = false; }
                // Marker prefixes are removed by fixed offsets: 4 for "### ", 3 for "## " and 2
                // for "# ".
                sb.AppendLine($"<h3>{EscapeHtml(line[4..])}</h3>");
            }
            else if (line.StartsWith("## "))
            {
                if (inList) { sb.AppendLine($"</{listTag}>"); inList = false; }
                sb.AppendLine($"<h2>{EscapeHtml(line[3..])}</h2>");
            }
            else if (line.StartsWith("# "))
            {
                if (inList) { sb.AppendLine($"</{listTag}>"); inList = false; }
                // A single "#" heading also becomes h2, because the page already writes its own h1
                // title.
                sb.AppendLine($"<h2>{EscapeHtml(line[2..])}</h2>");
            }
            // 번호 있는 줄 (1. 항목) — 짧고 마침표가 없으면 제목, 아니면 번호 목록
            else if (System.Text.RegularExpressions.Regex.IsMatch(line, @"^\d+\.\s+\S"))
            {
                var itemText = System.Text.RegularExpressions.Regex.Replace(line, @"^\d+\.\s+", "");
                // Example: "1. Overview" is short with no period, so it becomes an h2 that keeps
                // "1.". "2. Sales rose 5%." contains a period, so it becomes a list item.
                if (itemText.Length < 80 && !itemText.Contains('.') && !line.StartsWith("  "))
                {
                    if (inList) { sb.AppendLine($"</{listTag}>"); inList = false; }
                    sb.AppendLine($"<h2>{EscapeHtml(line)}</h2>");
                }
                else
                {
                    // If a bulleted list is already open, the numbered item goes into that ul
                    // instead of starting an ol.
                    if (!inList) { sb.AppendLine("<ol>"); inList = true; listTag = "ol"; }
                    sb.AppendLine($"<li>{EscapeHtml(itemText)}</li>");
                }
            }
            // 불릿 리스트 (- 또는 * 또는 •)
            else if (line.TrimStart().StartsWith("- ") || line.TrimStart().StartsWith("* ") || line.TrimStart().StartsWith("• "))
            {
                // Bullets may be indented. Two characters are dropped after the leading
                // whitespace, for example "  - item" gives "item".
                var content = line.TrimStart()[2..].Trim();
                if (!inList) { sb.AppendLine("<ul>"); inList = true; listTag = "ul"; }
                sb.AppendLine($"<li>{EscapeHtml(content)}</li>");
            }
            // 일반 텍스트
            else
            {
                if (inList) { sb.AppendLine($"</{listTag}>"); inList = false; }
                sb.AppendLine($"<p>{EscapeHtml(line)}</p>");
            }
        }

        // Closes a list that runs to the end of the text.
        if (inList) sb.AppendLine($"</{listTag}>");
        return sb.ToString();
    }

    /// <summary>
    /// Replaces "&amp;" first, so the entities produced by the later replacements are not escaped
    /// again.
    /// </summary>
    private static string EscapeHtml(string text) =>
        text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    /// <summary>사용자 요청이 문서 생성 요청인지 판단합니다.</summary>
    private static bool IsDocumentCreationRequest(string query)
    {
        // Null or whitespace queries never count as document requests.
        if (string.IsNullOrWhiteSpace(query)) return false;
        var keywords = new[] { "보고서", "리포트", "report", "문서", "작성해", "써줘", "써 줘",
                                "만들어", "분석서", "제안서", "기획서", "회의록", "매뉴얼", "가이드",
                                "excel", "엑셀", "docx", "word", "html",
                                "pptx", "ppt", "프레젠테이션", "발표자료", "슬라이드" };
        var q = query.ToLowerInvariant();
        // Plain substring match. For example "ppt" also matches "pptx", and a word such as "html"
        // anywhere in the query is enough.
        return keywords.Any(k => q.Contains(k, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>문서/파일 생성 도구 여부 (생성 또는 HTML 변환)</summary>
    private static bool IsDocumentCreationTool(string toolName)
    {
        // Tools whose success can trigger Cowork verification. These include file_write and
        // script_create, which are not terminal tools.
        return toolName is "file_write" or "docx_create" or "html_create" or "excel_create" or "csv_create" or "script_create" or "pptx_create";
    }

    /// <summary>직접 결과물로 선언하는 터미널 도구</summary>
    private static bool IsTerminalDocumentTool(string toolName)
    {
        // A successful call to one of these ends the run when it is the only tool call in its
        // response. file_write is not among them, so plain writes never end the loop by
        // themselves.
        return toolName is "html_create" or "docx_create" or "excel_create" or "pptx_create" or "document_assemble" or "csv_create";
    }

    /// <summary>
    /// Whether a tool result is checked by RunPostToolVerificationAsync: in the Code tab a successful
    /// code change with code verification on, elsewhere a successful document tool with Cowork
    /// verification on.
    /// </summary>
    private static bool ShouldRunPostToolVerification(string activeTab, string toolName, bool success,
        bool codeVerificationEnabled, bool coworkVerificationEnabled)
        => success && (activeTab == "Code"
            ? codeVerificationEnabled && IsCodeVerificationTarget(toolName)
            : coworkVerificationEnabled && IsDocumentCreationTool(toolName));

    /// <summary>
    /// Developer step approval answer: "건너뛰기" skips the call (with the tool result to send),
    /// "중단" stops the run (with the final message); anything else runs the tool.
    /// </summary>
    private static (bool shouldContinue, string? stopMessage, string toolResult) EvaluateDevStepDecision(string? choice)
        => choice switch
        {
            "중단" => (false, "사용자가 개발자 모드에서 실행을 중단했습니다.", ""),
            "건너뛰기" => (true, null, "[SKIPPED by developer] 사용자가 이 도구 실행을 건너뛰었습니다."),
            _ => (false, null, ""),
        };

    /// <summary>Risky-tool approval answer: "건너뛰기" skips the call, "취소" stops the run; anything else runs the tool.</summary>
    private static (bool shouldContinue, string? stopMessage, string toolResult) EvaluateScopeDecision(string? choice)
        => choice switch
        {
            "취소" => (false, "사용자가 작업을 취소했습니다.", ""),
            "건너뛰기" => (true, null, "[SKIPPED] 사용자가 이 작업을 건너뛰었습니다."),
            _ => (false, null, ""),
        };

    /// <summary>Code 탭에서 검증이 필요한 코드 생성/수정 도구</summary>
    private static bool IsCodeVerificationTarget(string toolName)
    {
        // Tools whose success can trigger verification in the Code tab, including process runs.
        return toolName is "file_write" or "file_edit" or "script_create" or "process";
    }

    /// <summary>
    /// 문서/코드 생성 도구 실행 후 별도 LLM 호출로 결과물을 검증합니다.
    /// 검증 중 수행된 file_read 등 읽기 전도구 호출은 최종 메시지 리스트에서 정리됩니다.
    /// </summary>
    private async Task RunPostToolVerificationAsync(List<ChatMessage> messages, string toolName,
        ToolResult result, AgentContext context, CancellationToken ct)
    {
        // Asks the model, in a side exchange, to read the output and report on it. Unless issues
        // are found, every message added here is removed again.
        EmitEvent(AgentEventType.Thinking, "", "🔍 생성 결과물 검증 중...");

        var filePath = result.FilePath ?? "";
        // When the tool reported no file path, the prompt refers to the output in general terms.
        var fileRef = string.IsNullOrEmpty(filePath) ? "방금 생성한 결과물" : $"파일 '{filePath}'";

        // The checklist depends on the tab. Code gets syntax and reference checks, and other tabs
        // get content and completeness checks.
        var isCodeTab = context.ActiveTab == "Code";
        var checkList = isCodeTab
            ? "   - 구문 오류가 없는가?\n   - 참조하는 클래스/메서드/변수가 존재하는가?\n   - 코딩 컨벤션이 일관적인가?\n   - 에지 케이스 처리가 누락되지 않았는가?"
            : "   - 사용자 요청에 맞는 내용이 모두 포함되었는가?\n   - 구조와 형식이 올바른가?\n   - 누락된 섹션이나 불완전한 내용이 없는가?\n   - 한국어 맞춤법/표현이 자연스러운가?";

        var verificationPrompt = new ChatMessage
        {
            Role = "user",
            Content = $"[System:Verification] {fileRef}을 검증하세요.\n" +
                $"1. file_read 도구로 생성된 파일의 내용을 읽으세요.\n" +
                $"2. 다음 항목을 확인하세요:\n{checkList}\n" +
                $"3. 결과를 간단히 보고하세요. 문제가 있으면 구체적으로 무엇이 잘못되었는지 설명하세요.\n" +
                $"⚠️ 중요: 이 단계에서는 파일을 직접 수정하지 마세요. 보고만 하세요."
        };

        // 검증 과정에서 추가된 메시지 추적 (최종 리스트에서 정리용)
        var insertIndex = messages.Count;
        messages.Add(verificationPrompt);
        // Every message appended in this method is tracked here and removed later by reference,
        // leaving the conversation as it was before.
        var addedMessages = new List<ChatMessage> { verificationPrompt };
        // What was checked stays in the conversation as a short report, also when no issue was found.
        string? verificationReport = null;

        try
        {
            // Verification은 해당 도구만 허용 (file_read, directory_list)
            var allTools = _tools.GetActiveTools(_settings.Settings.Llm.DisabledTools);
            // Uses the active tools without the tab or environment filter of the main loop, then
            // keeps only file_read and directory_list.
            var readOnlyTools = allTools.Where(t => VerificationAllowedTools.Contains(t.Name)).ToList();
            var verifyBlocks = await _llm.SendWithToolsAsync(messages, readOnlyTools, ct);

            // 검증 응답 분류
            var verifyText = new List<string>();
            var verifyToolCalls = new List<LlmService.ContentBlock>();
            foreach (var block in verifyBlocks)
            {
                if (block.Type == "text" && !string.IsNullOrWhiteSpace(block.Text))
                    verifyText.Add(block.Text);
                else if (block.Type == "tool_use")
                    verifyToolCalls.Add(block);
            }
            var verifyResponse = string.Join("\n", verifyText);

            // 검증 중 추가 도구 호출이 있으면 실행 (file_read 등)
            if (verifyToolCalls.Count > 0)
            {
                // The verification assistant turn is built in the same _tool_use_blocks JSON shape as in the
                // main loop.
                var contentBlocks = new List<object>();
                if (!string.IsNullOrEmpty(verifyResponse))
                    contentBlocks.Add(new { type = "text", text = verifyResponse });
                foreach (var tc in verifyToolCalls)
                    contentBlocks.Add(new { type = "tool_use", id = tc.ToolId, name = tc.ToolName, input = tc.ToolInput });

                var assistantContent = System.Text.Json.JsonSerializer.Serialize(new { _tool_use_blocks = contentBlocks });
                var assistantMsg = new ChatMessage { Role = "assistant", Content = assistantContent };
                messages.Add(assistantMsg);
                addedMessages.Add(assistantMsg);

                foreach (var tc in verifyToolCalls)
                {
                    // Looks the tool up in the full registry by name. Unknown and non-read-only
                    // names get the read-only notice as their result.
                    var tool = _tools.Get(tc.ToolName);
                    if (tool == null || !VerificationAllowedTools.Contains(tc.ToolName))
                    {
                        var errMsg = LlmService.CreateToolResultMessage(tc.ToolId, tc.ToolName, $"검증 단계에서는 읽기 도구만 사용 가능합니다.");
                        messages.Add(errMsg);
                        addedMessages.Add(errMsg);
                        continue;
                    }

                    EmitEvent(AgentEventType.ToolCall, tc.ToolName, $"[검증] {AgentLoopService.FormatToolCallSummary(tc)}");
                    try
                    {
                        // A call without input is run with an empty JSON object.
                        var input = tc.ToolInput ?? JsonDocument.Parse("{}").RootElement;
                        var verifyResult = await tool.ExecuteAsync(input, context, ct);
                        // Output is cut to 4000 characters before the model sees it.
                        var toolMsg = LlmService.CreateToolResultMessage(tc.ToolId, tc.ToolName,
                            TruncateOutput(verifyResult.Output, Defaults.ToolResultTruncateLength));
                        messages.Add(toolMsg);
                        addedMessages.Add(toolMsg);
                    }
                    catch (Exception ex)
                    {
                        var errMsg = LlmService.CreateToolResultMessage(tc.ToolId, tc.ToolName,
                            $"검증 도구 실행 오류: {ex.Message}");
                        messages.Add(errMsg);
                        addedMessages.Add(errMsg);
                    }
                }

                // 도구 결과를 포함한 최종 검증 응답 요청
                var finalBlocks = await _llm.SendWithToolsAsync(messages, readOnlyTools, ct);
                // The second reply contributes only its text, and any further tool_use blocks in
                // it are ignored.
                verifyResponse = string.Join("\n", finalBlocks
                    .Where(b => b.Type == "text" && !string.IsNullOrWhiteSpace(b.Text))
                    .Select(b => b.Text!));
            }

            if (!string.IsNullOrEmpty(verifyResponse))
            {
                // Example: a 500-character report is shown as its first 300 characters plus "…".
                var summary = verifyResponse.Length > Defaults.VerificationSummaryMaxLength
                    ? verifyResponse[..Defaults.VerificationSummaryMaxLength] + "…"
                    : verifyResponse;
                EmitEvent(AgentEventType.Thinking, "", $"✅ 검증 결과: {summary}");

                // 문제 발견 시 수정 루프: 검증 중 추가된 메시지 정리
                var hasIssues = verifyResponse.Contains("문제") || verifyResponse.Contains("수정") ||
                                verifyResponse.Contains("누락") || verifyResponse.Contains("오류") ||
                                verifyResponse.Contains("잘못") || verifyResponse.Contains("부족");
                verificationReport = BuildVerificationReport(string.IsNullOrEmpty(filePath) ? toolName : Path.GetFileName(filePath),
                    filePath, isCodeTab, verifyResponse, hasIssues, verifyToolCalls.Count);
                // Issues are detected by keywords in the report, such as "문제" (problem), "누락"
                // (missing) or "오류" (error). When one is found, the side exchange is replaced by a
                // single fix request that the main loop acts on next.
                if (hasIssues)
                {
                    foreach (var msg in addedMessages)
                        messages.Remove(msg);
                    messages.Add(new ChatMessage
                    {
                        Role = "user",
                        Content = $"[System] 방금 생성한 {fileRef}에 대한 자동 검증 결과, 다음 문제가 발견되었습니다:\n{verifyResponse}\n\n{verificationReport}\n\n위 문제를 수정해 주세요."
                    });
                    // Returns early because the side messages were already removed before the fix
                    // request was added.
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            // A failed verification call is reported and then handled like a clean result, so its
            // messages are removed below.
            EmitEvent(AgentEventType.Error, "", $"검증 LLM 호출 실패: {ex.Message}");
        }

        // 문제 없음 또는 검증 실패: 검증 중 추가된 메시지 정리
        foreach (var msg in addedMessages)
            messages.Remove(msg);
        if (verificationReport != null)
            messages.Add(new ChatMessage { Role = "user", Content = verificationReport });
    }

    /// <summary>
    /// Builds a fresh context from the current settings and callbacks. tabOverride wins over
    /// ActiveTab, and "Chat" is the final fallback.
    /// </summary>
    private AgentContext BuildContext(string? tabOverride = null)
    {
        var llm = _settings.Settings.Llm;
        return new AgentContext
        {
            Settings = _settings.Settings,
            WorkFolder = ResolveActiveWorkFolder(llm.WorkFolder ?? ""),
            Permission = llm.FilePermission,
            BlockedPaths = llm.BlockedPaths,
            BlockedExtensions = llm.BlockedExtensions,
            AskPermission = AskPermissionCallback is null ? null : AskPermissionWithEventsAsync,
            UserDecision = UserDecisionCallback,
            UserAskCallback = UserAskCallback,
            ToolPermissions = llm.ToolPermissions ?? new(),
            ActiveTab = tabOverride ?? ActiveTab ?? "Chat",
            DevMode = llm.DevMode,
            DevModeStepApproval = llm.DevModeStepApproval,
        };
    }

    /// <summary>
    /// The worktree that enter_worktree made active under this work folder (kept in
    /// .ax/worktree_state.json), so a new run goes on where the last one left off.
    /// </summary>
    private static string ResolveActiveWorkFolder(string workFolder)
    {
        if (string.IsNullOrWhiteSpace(workFolder) || !Directory.Exists(workFolder)) return workFolder;
        var active = WorktreeStateStore.Load(WorktreeStateStore.ResolveRoot(workFolder)).Active;
        return !string.IsNullOrWhiteSpace(active) && Directory.Exists(active) ? active : workFolder;
    }

    /// <summary>Asks AskPermissionCallback and reports the request and the answer as permission events.</summary>
    private async Task<bool> AskPermissionWithEventsAsync(string toolName, string target)
    {
        EmitEvent(AgentEventType.PermissionRequest, toolName, target, filePath: target);
        var granted = AskPermissionCallback != null && await AskPermissionCallback(toolName, target);
        EmitEvent(granted ? AgentEventType.PermissionGranted : AgentEventType.PermissionDenied, toolName, target,
            filePath: target, success: granted);
        return granted;
    }

    /// <summary>이벤트 발생시키기 (UI 스레드 호출 보장)</summary>
    private void EmitEvent(AgentEventType type, string toolName, string summary,
        string? filePath = null, int stepCurrent = 0, int stepTotal = 0, List<string>? steps = null,
        long elapsedMs = 0, int inputTokens = 0, int outputTokens = 0, string? toolInput = null, int iteration = 0,
        bool? success = null)
    {
        // AgentLogLevel에 따라 이벤트 필터링
        var logLevel = _settings.Settings.Llm.AgentLogLevel;
        // In "simple" mode, Thinking and Planning events are dropped entirely, and the remaining
        // summaries are cut to 200 characters plus "…".
        if (logLevel == "simple" && type is AgentEventType.Thinking or AgentEventType.Planning)
            return;
        if (logLevel == "simple" && summary.Length > Defaults.LogSummaryMaxLength)
            summary = summary[..Defaults.LogSummaryMaxLength] + "…";
        // Raw tool input is passed on only in "debug" mode.
        if (logLevel != "debug")
            toolInput = null;

        // Without an explicit success, it is false only for Error events, so a failed tool result
        // is marked by using the Error type.
        var evt = new AgentEvent
        {
            Type = type,
            ToolName = toolName,
            Summary = summary,
            FilePath = filePath,
            Success = success ?? type != AgentEventType.Error,
            StepCurrent = stepCurrent,
            StepTotal = stepTotal,
            Steps = steps,
            ElapsedMs = elapsedMs,
            InputTokens = inputTokens,
            OutputTokens = outputTokens,
            ToolInput = toolInput,
            Iteration = iteration,
            RunId = _sessionId ?? "",
        };

        // With a dispatcher, both the collection add and the event callback run on the UI thread,
        // in the order they were emitted.
        if (Dispatcher != null)
            Dispatcher(() => { Events.Add(evt); EventOccurred?.Invoke(evt); });
        else
        {
            Events.Add(evt);
            EventOccurred?.Invoke(evt);
        }
    }

    /// <summary>
    /// AgentDecisionLevel에 따라 위험 도구 호출 전 사용자 승인을 요청합니다.
    /// minimal: git 커밋, 외부 명령(process)
    /// normal: minimal + 새 파일 생성, 문서 생성, 빌드/테스트
    /// detailed: normal + 파일 수정
    /// </summary>
    private string? CheckDecisionRequired(LlmService.ContentBlock call, AgentContext context)
    {
        // Returns a prompt text when the tool needs approval and null otherwise. A missing level
        // counts as "normal".
        var level = _settings.Settings.Llm.AgentDecisionLevel ?? "normal";
        var toolName = call.ToolName ?? "";

        // 1) git 커밋은 세 등급 모두 승인 필요
        if (toolName == "git_tool" && call.ToolInput?.TryGetProperty("action", out var gitAction) == true
            && gitAction.GetString() == "commit")
        {
            // A git commit asks for approval at every level. The message shown is taken from the
            // "args" field.
            var message = call.ToolInput?.TryGetProperty("args", out var gitArgs) == true ? gitArgs.GetString() : "";
            return "Git 커밋을 실행하시겠습니까?\n\n커밋 메시지: " + message;
        }

        // 2) minimal 등급: 외부 명령만 승인
        if (level == "minimal")
        {
            // minimal asks only for process commands. Everything else, including file writes, runs
            // without a prompt.
            if (toolName == "process")
            {
                var cmd = call.ToolInput?.TryGetProperty("command", out var c) == true ? c.GetString() : "";
                return "외부 명령을 실행하시겠습니까?\n\n명령: " + cmd;
            }
            // Also the exit for minimal, so the stricter checks below are never reached for it.
            return null;
        }

        // 3) normal/detailed 등급: 외부 명령 승인
        if (level is "normal" or "detailed")
        {
            // Unknown level names fall through both blocks and never prompt, apart from git
            // commits.
            if (toolName == "process")
            {
                var cmd = call.ToolInput?.TryGetProperty("command", out var c) == true ? c.GetString() : "";
                return "외부 명령을 실행하시겠습니까?\n\n명령: " + cmd;
            }

            // 새 파일 생성 감지 (기존 파일 덮어쓰기가 아닌 경우)
            if (toolName == "file_write" && call.ToolInput?.TryGetProperty("path", out var fp) == true)
            {
                var filePath = fp.GetString();
                if (!string.IsNullOrEmpty(filePath))
                {
                    // Relative paths resolve against WorkFolder. An existing file gets no prompt
                    // here, but the detailed block below then asks about modifying it.
                    var resolvedPath = Path.IsPathRooted(filePath) ? filePath : Path.Combine(context.WorkFolder, filePath);
                    if (!File.Exists(resolvedPath))
                        return "새 파일을 생성하시겠습니까?\n\n경로: " + filePath;
                }
            }

            // 출력 문서 생성 도구 승인
            if (toolName is "excel_create" or "docx_create" or "html_create" or "csv_create" or "script_create")
            {
                // Asks about document generation at both normal and detailed. The path is read
                // from "path", the tools' own parameter, and is shown as empty when it is absent.
                var outPath = call.ToolInput?.TryGetProperty("path", out var op) == true ? op.GetString() : "";
                return "문서를 생성하시겠습니까?\n\n도구: " + toolName + "\n경로: " + outPath;
            }

            // 빌드/테스트 승인
            if (toolName is "build_run" or "test_loop")
            {
                // Build and test tools prompt with their action name, for example "build_run" with
                // action "test".
                var buildAction = call.ToolInput?.TryGetProperty("action", out var ba) == true ? ba.GetString() : "";
                return "빌드/테스트를 실행하시겠습니까?\n\n도구: " + toolName + "\n액션: " + buildAction;
            }
        }

        // 4) detailed 등급: 파일 수정도 승인 필요
        if (level == "detailed")
        {
            // Only reached for edits and for writes to existing files, because new files already
            // returned a prompt above.
            if (toolName is "file_write" or "file_edit")
            {
                var filePath = call.ToolInput?.TryGetProperty("path", out var fp) == true ? fp.GetString() : "";
                return "파일을 수정하시겠습니까?\n\n경로: " + filePath;
            }
        }

        // No rule matched, so the call runs without asking.
        return null;
    }

    /// <summary>도구 호출 요약 생성</summary>
    private static string FormatToolCallSummary(LlmService.ContentBlock call)
    {
        // Picks the first present field of path, command and pattern. Example: {"path":"a.txt"}
        // gives "file_read: a.txt". A field that is not a string throws, and the plain tool name
        // is returned.
        if (!call.ToolInput.HasValue)
            return call.ToolName;

        try
        {
            var input = call.ToolInput.Value;

            // 흔한 파라미터 추출
            if (input.TryGetProperty("path", out var pathProp))
                return $"{call.ToolName}: {pathProp.GetString()}";
            if (input.TryGetProperty("command", out var cmdProp))
                return $"{call.ToolName}: {cmdProp.GetString()}";
            if (input.TryGetProperty("pattern", out var patProp))
                return $"{call.ToolName}: {patProp.GetString()}";

            return call.ToolName;
        }
        catch (Exception)
        {
            return call.ToolName;
        }
    }

    /// <summary>출력 길이 제한 (컨텍스트 토큰 절약)</summary>
    private static string TruncateOutput(string output, int maxLength)
    {
        // Example: a 4500-character output with max 4000 keeps the first 4000 characters and adds
        // a cut marker line.
        if (output.Length <= maxLength) return output;
        return output[..maxLength] + "\n... (출력 잘림)";
    }

    /// <summary>
    /// Tool Call 목록을 병렬 그룹(읽기 전용)과 순차 그룹(쓰기/명령)으로 분류합니다.
    /// 병렬 그룹이 2개 이상이면 병렬 실행 대상, 1개면 순차로 처리합니다.
    /// </summary>
    private static (List<LlmService.ContentBlock> parallel, List<LlmService.ContentBlock> sequential)
        ClassifyToolCalls(List<LlmService.ContentBlock> calls)
    {
        // The sequential list keeps the model's order. When only one read-only call exists, it is
        // placed at the front of the sequential list.
        var parallel = new List<LlmService.ContentBlock>();
        var sequential = new List<LlmService.ContentBlock>();

        foreach (var call in calls)
            (ReadOnlyTools.Contains(call.ToolName ?? "") ? parallel : sequential).Add(call);

        // 병렬 그룹이 1개 이하이면 순차로 합침 (병렬화 이득 없음)
        if (parallel.Count <= 1)
        {
            sequential.InsertRange(0, parallel);
            parallel.Clear();
        }

        return (parallel, sequential);
    }

    /// <summary>단일 도구 호출 처리</summary>
    private async Task<(ToolCallAction action, string? returnValue)> ProcessSingleToolCallAsync(
        LlmService.ContentBlock call, List<ChatMessage> messages, AgentContext context,
        ToolExecutionState state, List<LlmService.ContentBlock> toolCalls,
        string activeTabSnapshot, int iteration, CancellationToken ct)
    {
        // Order of steps: step tracking, dev approval, decision approval, pre hooks, execution,
        // post hooks, statistics, cap expansion, then result handling. Each approval can skip the
        // call or end the run.
        var llm = _settings.Settings.Llm;
        // The requested name is matched to an active tool (aliases, normalized form); a name that
        // stays unknown, or that the skill policy does not allow, is answered with a recovery
        // prompt. Repeating the same rejected name ends the run.
        var (resolvedCall, rejection, abortResponse) = ResolveToolCall(call, iteration);
        call = resolvedCall;
        if (rejection != null)
        {
            messages.Add(LlmService.CreateToolResultMessage(call.ToolId, call.ToolName, rejection));
            if (abortResponse != null)
            {
                EmitEvent(AgentEventType.Complete, "", "반복된 도구 오류로 작업을 중단했습니다");
                return (ToolCallAction.Return, abortResponse);
            }
            return (ToolCallAction.Continue, null);
        }
        var tool = _tools.Get(call.ToolName)!;

        // A fork skill is meant to run in a sub-agent: other tools wait until spawn_agent is used.
        if (ShouldEnforceForkExecution(_runtimeOverrides?.RequireForkExecution == true && llm.EnableForkSkillDelegationEnforcement,
                _forkDelegated, call.ToolName, _forkEnforcementAttempts, MaxForkEnforcementAttempts))
        {
            _forkEnforcementAttempts++;
            EmitEvent(AgentEventType.Thinking, call.ToolName, $"fork 스킬: spawn_agent 위임 요청 ({_forkEnforcementAttempts}/{MaxForkEnforcementAttempts})");
            messages.Add(LlmService.CreateToolResultMessage(call.ToolId, call.ToolName,
                "[System:ForkExecution] 이 스킬은 execution_context: fork 입니다. 작업을 직접 실행하지 말고 spawn_agent로 서브 에이전트에 위임하세요."));
            return (ToolCallAction.Continue, null);
        }

        // The same call with the same input that already failed MaxRetry times in a row is not run again.
        var repeatedFailure = CheckRepeatedFailedCall(call, state.MaxRetry);
        if (repeatedFailure != null)
        {
            messages.Add(LlmService.CreateToolResultMessage(call.ToolId, call.ToolName, repeatedFailure));
            return (ToolCallAction.Continue, null);
        }
        // So is a read-only call that already succeeded ReadOnlySignatureLoopThreshold times in a row.
        if (CheckReadOnlySignatureLoop(call) is { } readOnlyLoop)
        {
            messages.Add(LlmService.CreateToolResultMessage(call.ToolId, call.ToolName, readOnlyLoop));
            return (ToolCallAction.Continue, null);
        }

        // 단계 계산
        if (state.PlanSteps.Count > 0)
        {
            var toolSummary = FormatToolCallSummary(call);
            // Step changes are inferred from the tool name and its summary. An event is raised
            // only when the estimate moves.
            var estimated = TaskDecomposer.EstimateCurrentStep(state.PlanSteps, call.ToolName, toolSummary, state.CurrentStep);
            if (estimated != state.CurrentStep)
            {
                state.CurrentStep = estimated;
                EmitEvent(AgentEventType.StepStart, "", state.PlanSteps[state.CurrentStep],
                    stepCurrent: state.CurrentStep + 1, stepTotal: state.PlanSteps.Count);
            }
        }

        // 개발자 모드: 파라미터 상세 로깅
        if (context.DevMode)
        {
            // Developer mode shows parameters cut to 500 characters plus "...".
            var paramPreview = call.ToolInput?.ToString() ?? "{}";
            if (paramPreview.Length > 500)
                paramPreview = paramPreview[..500] + "...";
            EmitEvent(AgentEventType.Thinking, call.ToolName,
                $"[DEV] 도구 호출: {call.ToolName}\n파라미터: {paramPreview}");
        }

        // 파일 로그: tool_request
        if (_eventLog != null)
            _ = _eventLog.AppendAsync(AgentEventLogType.ToolRequest,
                System.Text.Json.JsonSerializer.Serialize(new { tool = call.ToolName, iteration }));

        EmitEvent(AgentEventType.ToolCall, call.ToolName, FormatToolCallSummary(call));

        // 개발자 모드: 단계별 승인 대기
        if (context.DevModeStepApproval && UserDecisionCallback is not null)
        {
            // Developer step approval comes before the risk check, so a risky call can require two
            // approvals.
            var devChoice = await UserDecisionCallback(
                $"[DEV] 도구 '{call.ToolName}' 실행을 승인하시겠습니까?\n{FormatToolCallSummary(call)}",
                ["승인", "건너뛰기", "중단"]);
            var (devSkip, devStop, devToolResult) = EvaluateDevStepDecision(devChoice);
            if (devStop != null)
            {
                EmitEvent(AgentEventType.Complete, "", "[DEV] 사용자가 실행을 중단했습니다");
                return (ToolCallAction.Return, devStop);
            }
            // A skipped call gets a tool-result message so the model sees that it did not run.
            if (devSkip)
            {
                messages.Add(LlmService.CreateToolResultMessage(call.ToolId, call.ToolName, devToolResult));
                return (ToolCallAction.Continue, null);
            }
        }

        // 의사결정 레벨 체크: 위험 도구 호출 전 사용자 승인 요청
        var decisionMessage = CheckDecisionRequired(call, context);
        // Without a decision callback, risky calls run without asking.
        if (decisionMessage != null && UserDecisionCallback is not null)
        {
            var userChoice = await UserDecisionCallback(decisionMessage, ["승인", "건너뛰기", "취소"]);
            var (scopeSkip, scopeStop, scopeToolResult) = EvaluateScopeDecision(userChoice);
            if (scopeStop != null)
            {
                EmitEvent(AgentEventType.Complete, "", "사용자가 작업을 취소했습니다");
                return (ToolCallAction.Return, scopeStop);
            }
            if (scopeSkip)
            {
                messages.Add(LlmService.CreateToolResultMessage(call.ToolId, call.ToolName, scopeToolResult));
                return (ToolCallAction.Continue, null);
            }
        }

        // Hook: pre_tool_use — with input mutation on, a hook's updatedInput replaces the arguments.
        var updatedInput = await RunToolHooksAsync(llm, call, context, "pre", ct);
        if (updatedInput is not null)
            call = new LlmService.ContentBlock { Type = call.Type, ToolName = call.ToolName, ToolId = call.ToolId, ToolInput = updatedInput };

        // The timer covers only the tool execution, not hooks or approvals.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        ToolResult result;
        try
        {
            var input = call.ToolInput ?? JsonDocument.Parse("{}").RootElement;
            result = await ExecuteToolWithTimeoutAsync(tool, input, context, ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation inside a tool ends the run. Other exceptions become a failed result and
            // the loop goes on.
            EmitEvent(AgentEventType.Complete, "", "사용자가 작업을 취소했습니다.");
            return (ToolCallAction.Return, "사용자가 작업을 취소했습니다.");
        }
        catch (Exception ex)
        {
            result = ToolResult.Fail($"도구 실행 오류: {ex.Message}");
        }
        sw.Stop();
        if (result.Success && call.ToolName is "spawn_agent" or "delegate") _forkDelegated = true;
        RecordEvidenceToolResult(call.ToolName, result);
        NoteProgressToolResult(call, result);

        // Post hooks receive the result, including failed ones, before it is logged or counted.
        await RunToolHooksAsync(llm, call, context, "post", ct, result);

        // 개발자 모드: 결과 로깅
        if (context.DevMode)
        {
            EmitEvent(AgentEventType.Thinking, call.ToolName,
                $"[DEV] 결과: {(result.Success ? "성공" : "실패")}\n{TruncateOutput(result.Output, Defaults.LogSummaryMaxLength * 2 + 100)}");
        }

        // Usage comes from the latest model response, so it is added once per response.
        var lastUsage = _llm.LastTokenUsage;
        EmitEvent(result.Success ? AgentEventType.ToolResult : AgentEventType.Error,
            call.ToolName, TruncateOutput(result.Output, Defaults.LogSummaryMaxLength), filePath: result.FilePath,
            elapsedMs: sw.ElapsedMilliseconds, inputTokens: lastUsage?.PromptTokens ?? 0,
            outputTokens: lastUsage?.CompletionTokens ?? 0,
            toolInput: call.ToolInput?.ToString(), iteration: iteration);

        // 통계 집계
        if (result.Success) state.StatsSuccessCount++; else state.StatsFailCount++;
        if (!state.UsageCounted)
        {
            state.StatsInputTokens += lastUsage?.PromptTokens ?? 0;
            state.StatsOutputTokens += lastUsage?.CompletionTokens ?? 0;
            state.UsageCounted = true;
        }
        // Each tool name is added once per run, in the order of first use.
        if (!state.StatsUsedTools.Contains(call.ToolName))
            state.StatsUsedTools.Add(call.ToolName);

        // 감사 로그: 도구 호출 기록
        if (llm.EnableAuditLog)
        {
            // Output in the audit log is cut to 500 characters.
            AuditLogService.LogToolCall(
                _conversationId, activeTabSnapshot,
                call.ToolName, call.ToolInput?.ToString() ?? "",
                TruncateOutput(result.Output, 500), result.FilePath, result.Success);
        }

        // 파일 로그: tool_result
        if (_eventLog != null)
            _ = _eventLog.AppendAsync(AgentEventLogType.ToolResult,
                System.Text.Json.JsonSerializer.Serialize(new { tool = call.ToolName, success = result.Success, outputLen = result.Output?.Length ?? 0 }));

        // After more than 15 calls the cap becomes min(2 * BaseMax, 50), never lower than it is.
        // For example, base 25 gives 50, base 10 gives 20 and base 40 gives 50.
        state.TotalToolCalls++;

        // 동적 MaxAgentIterations 확장: tool call이 임계값을 초과하면 상한 상향
        if (state.TotalToolCalls > Defaults.ToolCallThresholdForExpansion && state.MaxIterations < state.BaseMax * 2)
            state.MaxIterations = Math.Max(state.MaxIterations, Math.Min(state.BaseMax * 2, 50));

        // test_loop AUTO_FIX 연동: 수정-빌드-테스트 사이클에 필요한 반복 횟수 확보
        if (call.ToolName == "test_loop" && result.Output?.Contains("[AUTO_FIX:") == true)
        {
            // The cap is raised only when the test_loop output contains the AUTO_FIX marker.
            // Example: base 25 with 5 cycles needs 25 + 15 = 40, and the result is capped at 60
            // without going below the current cap.
            var testFixMax = llm.MaxTestFixIterations > 0 ? llm.MaxTestFixIterations : Defaults.MaxTestFixIterations;
            var neededForTestFix = state.BaseMax + testFixMax * 3;
            if (state.MaxIterations < neededForTestFix)
                state.MaxIterations = Math.Max(state.MaxIterations, Math.Min(neededForTestFix, 60));
        }

        // 안전 지연 (도구 간 간격)
        await Task.Delay(80, ct);

        if (!result.Success)
        {
            // With MaxRetry 3, failures one to three get a reflection prompt and the fourth
            // consecutive failure gets the stop-retrying message. A success in between resets the
            // count. The same call failing MaxRetry times, or a failure that retrying cannot mend,
            // gets the stop-retrying message at once.
            var failureResponse = BuildToolFailureResponse(call, result, state, activeTabSnapshot, out var stopRetrying);
            messages.Add(LlmService.CreateToolResultMessage(call.ToolId, call.ToolName, failureResponse));
            if (!stopRetrying)
            {
                // Self-Reflection: 실패 분석 유도
                EmitEvent(AgentEventType.Thinking, "", $"Self-Reflection: 실패 분석 후 재시도 ({state.ConsecutiveErrors}/{state.MaxRetry})");
            }
            else
            {
                // MaxRetryOnError 초과 시 사용자에게 알림
                // 에이전트 메모리: 반복 실패 기록
                try
                {
                    // A repeated failure is stored as a correction in agent memory when the
                    // setting allows it. Errors here are only logged.
                    var agentMemory = CurrentMemoryService();
                    if (agentMemory != null && _settings.Settings.Llm.EnableAgentMemory)
                    {
                        // One pattern line that the next run of the same task type reads back.
                        agentMemory.Add("correction",
                            BuildFailureMemoryContent(call.ToolName, result, _taskType, result.FilePath, state.ConsecutiveErrors, state.MaxRetry),
                            $"conv:{_conversationId}", context.WorkFolder);
                    }
                }
                catch (Exception memEx) { LogService.Warn($"[AgentLoop] 에이전트 메모리 저장 실패: {memEx.Message}"); }
            }
        }
        else
        {
            // Only successful output passes through ToolResultSizer with a 50000 limit. Failures
            // send only the reflection or stop text.
            NoteToolSuccess(state);

            // 툴 결과 사이즈 체크 + 파일 저장
            var sizeInfo = Agent.ToolResultSizer.Apply(result.Output ?? "", call.ToolName, 50000);
            messages.Add(LlmService.CreateToolResultMessage(call.ToolId, call.ToolName, sizeInfo.Output));

            // document_plan 감지: 후속 html_create 강제용
            if (call.ToolName == "document_plan" && result.Success)
            {
                state.DocumentPlanCalled = true;
                try
                {
                    // The output is parsed as JSON for path, title and body. If the output is not
                    // JSON, the flag stays set but the scaffold remains null, so the
                    // direct-generation fallbacks stay off.
                    var doc = System.Text.Json.JsonDocument.Parse(result.Output ?? "{}");
                    if (doc.RootElement.TryGetProperty("path", out var p)) state.DocumentPlanPath = p.GetString();
                    if (doc.RootElement.TryGetProperty("title", out var t)) state.DocumentPlanTitle = t.GetString();
                    if (doc.RootElement.TryGetProperty("body", out var b)) state.DocumentPlanScaffold = b.GetString();
                }
                catch { }

                // 즉시 html_create를 유도하는 시스템 메시지 추가
                var nextStep = result.Output?.Contains("document_assemble") == true ? "document_assemble"
                    : result.Output?.Contains("file_write") == true ? "file_write"
                    : "html_create";
                // The next tool is named from a text match in the output. document_assemble wins
                // over file_write, and html_create is the default.
                messages.Add(new ChatMessage
                {
                    Role = "user",
                    Content = $"document_plan이 완료되었습니다. " +
                        $"위 결과의 body/sections의 [내용...] 부분을 실제 상세 내용으로 모두 채워서 {nextStep} 도구를 지금 즉시 호출하세요. " +
                        $"각 섹션마다 반드시 충분한 내용을 작성하고, 설명 없이 도구를 바로 호출하세요."
                });
                EmitEvent(AgentEventType.Thinking, "", $"문서 개요 완성 — {nextStep} 호출 중...");
            }

            // 종료 도구 호출은 루프를 끊는다. 추가 LLM 요약 호출은 긴 보고서를 불필요하게 다시 출력하므로 하지 않는다.
            if (result.Success && IsTerminalDocumentTool(call.ToolName) && toolCalls.Count == 1)
            {
                // 검증 단계 (Cowork: 문서 도구, Code: 파일 변경 도구)
                var shouldVerify = ShouldRunPostToolVerification(activeTabSnapshot, call.ToolName, result.Success,
                    llm.Code.EnableCodeVerification, llm.EnableCoworkVerification);
                // Verification runs before the run ends, so that a fix request it adds is still
                // saved with the session.
                if (shouldVerify) await RunPostToolVerificationAsync(messages, call.ToolName, result, context, ct);

                EmitEvent(AgentEventType.Complete, "", "에이전트 작업 완료");
                // A successful terminal tool that was the only call ends the run with its output.
                // No further model call is made.
                return (ToolCallAction.Return, result.Output ?? "");
            }

            // 검증 단계 (Cowork: 문서 도구, Code: 파일 변경 도구)
            if (ShouldRunPostToolVerification(activeTabSnapshot, call.ToolName, result.Success,
                    llm.Code.EnableCodeVerification, llm.EnableCoworkVerification))
                await RunPostToolVerificationAsync(messages, call.ToolName, result, context, ct);
        }
        // Verification may also have run for non-terminal successes, or for terminal tools that
        // shared their response with other calls. The batch then continues.
        return (ToolCallAction.Continue, null);
    }

    /// <summary>
    /// Pre/Post tool use 훅 실행. Returns the last updatedInput of a successful pre hook when
    /// EnableHookInputMutation is on, otherwise null.
    /// </summary>
    private async Task<JsonElement?> RunToolHooksAsync(LlmSettings llm, LlmService.ContentBlock call, AgentContext context,
        string phase, CancellationToken ct, ToolResult? result = null)
    {
        // Skipped when hooks are disabled or none are configured. Pre hooks get null output and
        // false success.
        if (!llm.EnableToolHooks || llm.AgentHooks.Count == 0) return null;
        JsonElement? updatedInput = null;
        try
        {
            // The skill policy's hook names and filters narrow the hooks for this call.
            var hooks = GetRuntimeHooksForCall(llm.AgentHooks, _runtimeOverrides, call.ToolName, phase);
            // Input is passed as raw JSON text and output is cut to 2048 characters. Every run
            // becomes a HookResult event, failed ones also an Error event, but never blocks the tool.
            var hookResults = await AgentHookRunner.RunAsync(
                hooks, call.ToolName, phase,
                call.ToolInput.ToString(),
                result != null ? TruncateOutput(result.Output, 2048) : null,
                result?.Success ?? false,
                context.WorkFolder, llm.ToolHookTimeoutMs, ct);

            foreach (var hr in hookResults)
            {
                EmitEvent(AgentEventType.HookResult, call.ToolName, $"[Hook:{hr.HookName}] {hr.Output}", success: hr.Success);
                if (!hr.Success)
                    EmitEvent(AgentEventType.Error, call.ToolName, $"[Hook:{hr.HookName}] {hr.Output}");
                if (phase == "pre" && hr.Success && llm.EnableHookInputMutation && hr.UpdatedInput is { ValueKind: JsonValueKind.Object })
                    updatedInput = hr.UpdatedInput;
            }
        }
        catch (Exception ex)
        {
            LogService.Warn($"[AgentLoop] {phase}ToolUse 훅 실패: {ex.Message}");
        }
        return updatedInput;
    }

    /// <summary>Sub-Agent 실행 (delegate 도구에서 호출됨)</summary>
    private async Task<string> RunSubAgentAsync(string agentType, string task, string workFolder, CancellationToken ct)
    {
        // The sub-agent is a single model call with a role-based system prompt and no tools.
        // Errors come back as text instead of being thrown.
        try
        {
            var systemPrompt = $"당신은 전문 {agentType} 에이전트입니다. 주어진 작업을 수행하세요.";
            var msgs = new List<ChatMessage>
            {
                new() { Role = "system", Content = systemPrompt },
                new() { Role = "user", Content = task }
            };
            return await _llm.SendAsync(msgs, ct);
        }
        catch (Exception ex)
        {
            return $"서브에이전트 실행 오류: {ex.Message}";
        }
    }

    /// <summary>
    /// 읽기 전용 도구 호출을 SemaphoreSlim 없이 Task.WhenAll로 병렬 실행합니다.
    /// 결과는 원래 순서대로 messages에 추가됩니다.
    /// </summary>
    private async Task ExecuteToolsInParallelAsync(
        List<LlmService.ContentBlock> calls,
        List<ChatMessage> messages,
        AgentContext context,
        List<string> planSteps,
        ParallelState state,
        int baseMax, int maxRetry,
        TortaRio.Models.LlmSettings llm,
        int iteration,
        CancellationToken ct,
        List<string> statsUsedTools)
    {
        // Runs every call at once with no approval or hooks and then handles the results in
        // request order.
        EmitEvent(AgentEventType.Thinking, "", $"읽기 전용 도구 {calls.Count}개를 병렬 실행 중...");

        // ToList starts every async lambda immediately, so all tools run at the same time on the
        // shared context.
        var tasks = calls.Select(async call =>
        {
            // An alias (Read) runs as the tool it names (file_read).
            call = new LlmService.ContentBlock { Type = call.Type, ToolId = call.ToolId, ToolInput = call.ToolInput,
                ToolName = ResolveRequestedToolName(call.ToolName, _activeToolNames) };
            var tool = _tools.Get(call.ToolName);
            // An unknown tool becomes a failed result with 0 ms elapsed, so its tool_use id is
            // still answered below.
            if (tool is null)
                return (call, ToolResult.Fail($"알 수 없는 도구: {call.ToolName}"), 0L);
            // So does a tool that the skill policy does not allow.
            if (_runtimeOverrides is { AllowedToolNames.Count: > 0 } policy && !policy.AllowedToolNames.Contains(call.ToolName))
                return (call, ToolResult.Fail(BuildDisallowedToolRecoveryPrompt(call.ToolName, policy.AllowedToolNames, _activeToolNames)), 0L);

            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var input = call.ToolInput ?? System.Text.Json.JsonDocument.Parse("{}").RootElement;
                var result = await ExecuteToolWithTimeoutAsync(tool, input, context, ct);
                sw.Stop();
                return (call, result, sw.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                sw.Stop();
                return (call, ToolResult.Fail($"도구 실행 오류: {ex.Message}"), sw.ElapsedMilliseconds);
            }
        }).ToList();

        // 모든 읽기 전용 도구를 동시에 실행 (SemaphoreSlim 미적용 — 부작용 없음)
        var results = await Task.WhenAll(tasks);

        // 원래 순서대로 messages에 결과 추가 (LLM이 tool_use 순서와 result 순서를 맞춰야 함)
        foreach (var (call, result, elapsed) in results)
        {
            // Task.WhenAll returns results in input order, which keeps the tool-result messages
            // aligned with the tool_use blocks.
            EmitEvent(result.Success ? AgentEventType.ToolResult : AgentEventType.Error,
                call.ToolName, TruncateOutput(result.Output, Defaults.LogSummaryMaxLength), filePath: result.FilePath,
                elapsedMs: elapsed, iteration: iteration);

            // 카운터 갱신
            if (result.Success) state.StatsSuccessCount++; else state.StatsFailCount++;
            if (!statsUsedTools.Contains(call.ToolName)) statsUsedTools.Add(call.ToolName);
            state.TotalToolCalls++;
            NoteProgressToolResult(call, result);

            // Output is cut to 4000 characters here, without ToolResultSizer or reflection
            // prompts.
            if (result.Success || state.ConsecutiveErrors + 1 <= maxRetry)
                messages.Add(LlmService.CreateToolResultMessage(
                    call.ToolId, call.ToolName, TruncateOutput(result.Output, Defaults.ToolResultTruncateLength)));

            if (!result.Success)
            {
                state.ConsecutiveErrors++;
                _toolFailureCounts[call.ToolName] = _toolFailureCounts.GetValueOrDefault(call.ToolName) + 1;
                // Past maxRetry consecutive failures, a failure note takes the place of the call's
                // result. Within the limit no reflection prompt is added.
                if (state.ConsecutiveErrors > maxRetry)
                {
                    messages.Add(LlmService.CreateToolResultMessage(call.ToolId, call.ToolName,
                        $"[FAILED after retries] {TruncateOutput(result.Output, 500)}"));
                }
            }
            else
            {
                state.ConsecutiveErrors = 0;
            }

            // Audit entries use the context's tab instead of the run snapshot, with an empty
            // string when the tab is null.
            if (llm.EnableAuditLog)
                AuditLogService.LogToolCall(_conversationId, context.ActiveTab ?? "",
                    call.ToolName, call.ToolInput?.ToString() ?? "",
                    TruncateOutput(result.Output, 500), result.FilePath, result.Success);
        }
    }
}
