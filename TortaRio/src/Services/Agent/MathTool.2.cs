using System.Data;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>Evaluate mathematical expressions safely using DataTable.Compute.</summary>
public class MathTool : IAgentTool
{
    public string Name => "math_eval";
    public string Description =>
        "Evaluate a mathematical expression and return the result. " +
        "Supports: +, -, *, /, %, parentheses, and common math operations. " +
        "Use for calculations, unit conversions, and numeric analysis.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["expression"] = new() { Type = "string", Description = "Mathematical expression to evaluate (e.g. '(100 * 1.08) / 3')" },
            ["precision"] = new() { Type = "integer", Description = "Decimal places for rounding (default: 6)" },
        },
        Required = ["expression"],
    };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        var expr = args.GetProperty("expression").GetString() ?? "";
        var precision = args.TryGetProperty("precision", out var p) ? p.GetInt32() : 6;

        if (string.IsNullOrWhiteSpace(expr))
            return Task.FromResult(ToolResult.Fail("수식이 비어 있습니다."));

        try
        {
            // Sanitize: remove potentially dangerous characters
            var sanitized = expr.Replace("^", " ")  // prevent XOR injection
                                .Replace("Math.", "")
                                .Replace("System.", "");

            // Only allow math characters
            if (System.Text.RegularExpressions.Regex.IsMatch(sanitized, @"[a-zA-Z]{3,}"))
                return Task.FromResult(ToolResult.Fail("함수 호출은 지원하지 않습니다. 기본 사칙연산만 가능합니다."));

            var dt = new DataTable();
            var raw = Convert.ToDouble(dt.Compute(sanitized, null));
            var rounded = Math.Round(raw, precision);

            return Task.FromResult(ToolResult.Ok($"Expression: {expr}\nResult: {rounded}"));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ToolResult.Fail($"수식 평가 오류: {ex.Message}"));
        }
    }
}
