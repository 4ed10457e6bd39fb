/*
 * Evaluates an arithmetic expression with DataTable.Compute. The text first has "^", "Math." and
 * "System." removed and is rejected if any run of three or more letters remains. It is then
 * computed, converted to double and rounded to the requested number of decimal places. Errors
 * inside the try block, including syntax errors from Compute, come back as failed results.
 */
using System.Data;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>수학 수식 평가 도구. DataTable.Compute 기반.</summary>
public class MathTool : IAgentTool
{
    public string Name => "math_eval";
    public string Description => "Evaluate a mathematical expression and return the result. " +
        "Supports: +, -, *, /, %, parentheses, and common math operations. " +
        "Use for calculations, unit conversions, and numeric analysis.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["expression"] = new() { Type = "string", Description = "Mathematical expression to evaluate (e.g. '(100 * 1.08) / 3')" },
            ["precision"] = new() { Type = "integer", Description = "Decimal places for rounding (default: 6)" },
        },
        Required = ["expression"]
    };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        var expr = args.GetProperty("expression").GetString() ?? "";
        // Precision defaults to 6. Math.Round accepts only 0 to 15 digits, so other values throw
        // inside the try block and become a failure.
        int precision = args.TryGetProperty("precision", out var pEl) ? pEl.GetInt32() : 6;

        if (string.IsNullOrWhiteSpace(expr))
            return Task.FromResult(ToolResult.Fail("수식이 비어 있습니다."));

        try
        {
            // 보안: 숫자 + 연산자만 허용 (함수 호출 등 차단)
            var cleaned = expr.Replace("^", " ").Replace("Math.", "").Replace("System.", "");
            // Runs of one or two letters pass this check. Example: "sqrt(4)" is rejected here,
            // while "ab" goes on to Compute.
            if (System.Text.RegularExpressions.Regex.IsMatch(cleaned, @"[a-zA-Z]{3,}"))
                return Task.FromResult(ToolResult.Fail("함수 호출은 지원하지 않습니다. 기본 사칙연산만 가능합니다."));

            var dt = new DataTable();
            var result = dt.Compute(cleaned, null);
            var doubleResult = Convert.ToDouble(result);
            var rounded = Math.Round(doubleResult, precision);

            // The message echoes the original expression, not the cleaned one.
            return Task.FromResult(ToolResult.Ok($"Expression: {expr}\nResult: {rounded}"));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ToolResult.Fail($"수식 평가 오류: {ex.Message}"));
        }
    }
}
