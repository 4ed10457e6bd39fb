using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>사용자에게 직접 질문하는 도구 — 에이전트가 선택이 필요할 때 사용</summary>
public class UserAskTool : IAgentTool
{
    public string Name => "user_ask";
    public string Description =>
        "Ask the user a question and wait for their response. " +
        "Use when you need clarification, confirmation, or a choice from the user. " +
        "Optionally provide predefined options for the user to pick from. " +
        "The user can select from options OR type a custom response.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["question"] = new() { Type = "string", Description = "The question to ask the user" },
            ["options"] = new ToolProperty
            {
                Type = "array",
                Description = "Optional list of choices for the user (e.g. ['Option A', 'Option B'])",
                Items = new ToolProperty { Type = "string", Description = "Choice option" },
            },
            ["default_value"] = new() { Type = "string", Description = "Default value if user doesn't specify" },
        },
        Required = ["question"],
    };

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        var question = args.GetProperty("question").GetString() ?? "";
        var defaultVal = args.TryGetProperty("default_value", out var dv) ? dv.GetString() ?? "" : "";

        var options = new List<string>();
        if (args.TryGetProperty("options", out var opts) && opts.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in opts.EnumerateArray())
            {
                var s = item.GetString();
                if (!string.IsNullOrEmpty(s)) options.Add(s);
            }
        }

        // 콜백이 등록된 경우 사용자에게 질문
        if (context.UserAskCallback != null)
        {
            try
            {
                var answer = await context.UserAskCallback(question, options, defaultVal);
                if (answer == null)
                    return ToolResult.Fail("사용자가 응답을 취소했습니다.");
                return ToolResult.Ok($"사용자 응답: {answer}");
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

        // UserDecision 콜백으로 폴백 — 공통 인프라 재사용
        if (context.UserDecision != null)
        {
            try
            {
                var prompt = question;
                if (!string.IsNullOrEmpty(defaultVal))
                    prompt += $"\n(기본값: {defaultVal})";

                // user_ask: options가 비어있으면 기본 확인 버튼 사용
                List<string> choices = options.Count > 0 ? options : new List<string> { "확인" };
                var answer = await context.UserDecision(prompt, choices);
                if (string.IsNullOrEmpty(answer) && !string.IsNullOrEmpty(defaultVal))
                    answer = defaultVal;
                return ToolResult.Ok($"사용자 응답: {answer}");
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

        return ToolResult.Fail("사용자 입력 콜백이 등록되지 않았습니다.");
    }
}
