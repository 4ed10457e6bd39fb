using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TortaRio.Services.Agent;

/// <summary>
/// Mustache 스타일 템플릿 렌더러.
/// {{variable}} 치환 + {{#list}}...{{/list}} 루프.
/// 이메일/보고서/청구서 등 반복 문서 생성에 활용.
/// </summary>
public class TemplateRenderTool : IAgentTool
{
    public string Name => "template_render";
    public string Description =>
        "Render a template file with variable substitution and loops. " +
        "Supports Mustache-style syntax: {{variable}}, {{#list}}...{{/list}} loops, " +
        "{{^variable}}...{{/variable}} inverted sections (if empty/false). " +
        "Useful for generating repetitive documents like emails, reports, invoices from templates.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["template_path"] = new() { Type = "string", Description = "Path to template file (.html, .md, .txt). Relative to work folder." },
            ["template_text"] = new() { Type = "string", Description = "Inline template text (used if template_path is not provided)." },
            ["variables"] = new() { Type = "object", Description = "Key-value pairs for substitution. Values can be strings, numbers, or arrays of objects for loops. Example: {\"name\": \"홍길동\", \"items\": [{\"product\": \"A\", \"qty\": 10}]}" },
            ["output_path"] = new() { Type = "string", Description = "Output file path. If not provided, returns rendered text." }
        },
        Required = new() { "variables" }
    };

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct)
    {
        // 템플릿 소스
        string template;
        if (args.TryGetProperty("template_path", out var tp) && !string.IsNullOrEmpty(tp.GetString()))
        {
            var path = FileReadTool.ResolvePath(tp.GetString()!, context.WorkFolder);
            if (!context.IsPathAllowed(path))
                return ToolResult.Fail($"경로 접근 차단: {path}");
            if (!File.Exists(path))
                return ToolResult.Fail($"템플릿 파일 없음: {path}");
            template = await File.ReadAllTextAsync(path, ct);
        }
        else if (args.TryGetProperty("template_text", out var tt) && !string.IsNullOrEmpty(tt.GetString()))
        {
            template = tt.GetString()!;
        }
        else
        {
            return ToolResult.Fail("template_path 또는 template_text가 필요합니다.");
        }

        // 변수
        if (!args.TryGetProperty("variables", out var varsElement))
            return ToolResult.Fail("variables가 필요합니다.");

        try
        {
            var rendered = Render(template, varsElement);

            // 파일 저장 또는 텍스트 반환
            if (args.TryGetProperty("output_path", out var op) && !string.IsNullOrEmpty(op.GetString()))
            {
                var outputPath = FileReadTool.ResolvePath(op.GetString()!, context.WorkFolder);
                if (context.ActiveTab == "Cowork")
                    outputPath = AgentContext.EnsureTimestampedPath(outputPath);
                if (!context.IsPathAllowed(outputPath))
                    return ToolResult.Fail($"경로 접근 차단: {outputPath}");
                if (!await context.CheckWritePermissionAsync(Name, outputPath))
                    return ToolResult.Fail($"쓰기 권한 거부: {outputPath}");
                var dir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                await File.WriteAllTextAsync(outputPath, rendered, Encoding.UTF8, ct);
                return ToolResult.Ok($"✅ 템플릿 렌더링 완료: {Path.GetFileName(outputPath)} ({rendered.Length:N0}자)", outputPath);
            }

            // 길이 제한
            if (rendered.Length > 4000)
                return ToolResult.Ok($"✅ 렌더링 완료 ({rendered.Length:N0}자):\n{rendered[..3900]}...\n[이하 생략]");

            return ToolResult.Ok($"✅ 렌더링 완료 ({rendered.Length:N0}자):\n{rendered}");
        }
        catch (Exception ex)
        {
            return ToolResult.Fail($"템플릿 렌더링 실패: {ex.Message}");
        }
    }

    /// <summary>Mustache 스타일 렌더링</summary>
    internal static string Render(string template, JsonElement variables)
    {
        // 1. {{#array}}...{{/array}} 섹션 처리
        var result = Regex.Replace(template, @"\{\{#(\w+)\}\}(.*?)\{\{/\1\}\}",
            match =>
            {
                var key = match.Groups[1].Value;
                var body = match.Groups[2].Value;

                if (!variables.TryGetProperty(key, out var val))
                    return "";

                if (val.ValueKind == JsonValueKind.Array)
                {
                    var sb = new StringBuilder();
                    var idx = 0;
                    foreach (var item in val.EnumerateArray())
                    {
                        var rendered = body;
                        if (item.ValueKind == JsonValueKind.Object)
                        {
                            foreach (var prop in item.EnumerateObject())
                                rendered = rendered.Replace($"{{{{{prop.Name}}}}}", prop.Value.ToString())
                                                   .Replace($"{{{{.{prop.Name}}}}}", prop.Value.ToString());
                        }
                        else
                        {
                            rendered = rendered.Replace("{{.}}", item.ToString());
                        }
                        rendered = rendered.Replace("{{@index}}", (idx + 1).ToString());
                        sb.Append(rendered);
                        idx++;
                    }
                    return sb.ToString();
                }

                // 단일 값 섹션 (true/값 있음 → 렌더링, false/null → 제거)
                if (val.ValueKind == JsonValueKind.True)
                    return RenderSimpleVars(body, variables);
                if (val.ValueKind != JsonValueKind.False && val.ValueKind != JsonValueKind.Null
                    && val.ValueKind != JsonValueKind.Undefined)
                    return RenderSimpleVars(body, variables);
                return "";
            }, RegexOptions.Singleline);

        // 2. {{^key}}...{{/key}} 반전 섹션 (값 없을 때만 표시)
        result = Regex.Replace(result, @"\{\{\^(\w+)\}\}(.*?)\{\{/\1\}\}",
            match =>
            {
                var key = match.Groups[1].Value;
                var body = match.Groups[2].Value;

                if (!variables.TryGetProperty(key, out var val))
                    return body; // 변수 없으면 렌더링

                if (val.ValueKind == JsonValueKind.False || val.ValueKind == JsonValueKind.Null
                    || (val.ValueKind == JsonValueKind.Array && val.GetArrayLength() == 0)
                    || (val.ValueKind == JsonValueKind.String && string.IsNullOrEmpty(val.GetString())))
                    return body;

                return "";
            }, RegexOptions.Singleline);

        // 3. {{variable}} 단순 치환
        return RenderSimpleVars(result, variables);
    }

    private static string RenderSimpleVars(string text, JsonElement variables)
    {
        return Regex.Replace(text, @"\{\{(\w+)\}\}", match =>
        {
            var key = match.Groups[1].Value;
            if (!variables.TryGetProperty(key, out var val))
                return match.Value; // 매칭 안 되면 원본 유지

            return val.ValueKind switch
            {
                JsonValueKind.String => val.GetString() ?? "",
                JsonValueKind.Number => val.ToString(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                _ => val.ToString()
            };
        });
    }
}
