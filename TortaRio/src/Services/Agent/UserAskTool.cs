/*
 * Lets a running agent put a question to the user and returns the answer as a tool result. After
 * reading the arguments from JSON, it sends the question to the context's UserAskCallback if one
 * is set, otherwise to UserDecision, and fails when neither exists. Both paths turn cancellation
 * and other callback exceptions into failed results instead of letting them escape.
 */
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>
/// user_ask 도구 — 실행 중인 에이전트가 사용자에게 질문을 보내고 응답을 대기합니다.
/// 선택지를 제공하거나 자유 형식으로 답변을 받을 수 있습니다.
/// </summary>
public class UserAskTool : IAgentTool
{
    /// <summary>
    /// The same string appears in ToolRiskMapper's table, rated Low.
    /// </summary>
    public string Name => "user_ask";
    // 사용자 질문 방식: native(UserAskCallback) 우선, 없으면 ReAct(UserDecision) fallback
    public string Description =>
        "Ask the user a question and wait for their response. " +
        "Use when you need clarification, confirmation, or a choice from the user. " +
        "Optionally provide predefined options for the user to pick from. " +
        "The user can select from options OR type a custom response.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["question"] = new ToolProperty { Type = "string", Description = "The question to ask the user" },
            ["options"] = new ToolProperty
            {
                Type = "array",
                Description = "Optional list of choices for the user (e.g. ['Option A', 'Option B'])",
                Items = new ToolProperty { Type = "string", Description = "Choice option" }
            },
            ["default_value"] = new ToolProperty
            {
                Type = "string",
                Description = "Default value if user doesn't specify"
            }
        },
        Required = ["question"]
    };

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        // "question" is required: GetProperty throws if it is missing, and a JSON null gives an
        // empty question.
        var question = args.GetProperty("question").GetString() ?? "";
        var defaultVal = args.TryGetProperty("default_value", out var dv) ? dv.GetString() ?? "" : "";

        List<string> options = new();
        // Options that are not an array are ignored, and null or empty entries are dropped, so
        // ["A", "", null] becomes [A].
        if (args.TryGetProperty("options", out var opts) && opts.ValueKind == JsonValueKind.Array)
        {
            foreach (var o in opts.EnumerateArray())
            {
                var s = o.GetString();
                if (!string.IsNullOrEmpty(s)) options.Add(s);
            }
        }

        // 우선 순위 1: Native callback (AskUserQuestionDialog)
        if (context.UserAskCallback != null)
        {
            try
            {
                var response = await context.UserAskCallback(question, options, defaultVal);
                // A null reply from the dialog counts as a cancel; an empty string is still
                // returned as an answer.
                if (response == null)
                    return ToolResult.Fail("사용자가 응답을 취소했습니다.");
                return ToolResult.Ok($"사용자 응답: {response}");
            }
            catch (OperationCanceledException)
            {
                return ToolResult.Fail("사용자가 응답을 취소했습니다.");
            }
            catch (Exception ex)
            {
                return ToolResult.Fail($"사용자 입력 오류: {ex.Message}");
            }
        }

        // 우선 순위 2: ReAct decision callback (PipelineService legacy path — 텍스트 응답)
        if (context.UserDecision != null)
        {
            try
            {
                var prompt = question;
                if (!string.IsNullOrEmpty(defaultVal)) prompt += $"\n(기본값: {defaultVal})";
                // This path always receives at least one choice, so a lone "확인" option is supplied
                // when none were given.
                var effectiveOptions = options.Count > 0 ? options : new List<string> { "확인" };
                var response = await context.UserDecision(prompt, effectiveOptions);
                // Unlike the native path, an empty reply here falls back to default_value. With no
                // default, the result is an empty answer.
                if (string.IsNullOrEmpty(response) && !string.IsNullOrEmpty(defaultVal))
                    response = defaultVal;
                return ToolResult.Ok($"사용자 응답: {response}");
            }
            catch (OperationCanceledException)
            {
                return ToolResult.Fail("사용자가 응답을 취소했습니다.");
            }
            catch (Exception ex)
            {
                return ToolResult.Fail($"사용자 입력 오류: {ex.Message}");
            }
        }

        // Reached only when the context has neither callback, so the question is never shown.
        return ToolResult.Fail("사용자 입력 콜백이 등록되지 않았습니다.");
    }
}
