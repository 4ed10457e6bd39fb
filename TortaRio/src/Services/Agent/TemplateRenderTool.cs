/*
 * Renders a Mustache-like template against a JSON object of values. ExecuteAsync loads the
 * template from an allowed file or from inline text, requires `variables`, and passes both to
 * Render. It then writes the result to an allowed output path, or returns it as text, cut short
 * when long. Render runs three regex passes in a fixed order: normal sections, then inverted
 * sections, then plain variables. The plain pass also fills tags that the section passes left
 * unresolved.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace TortaRio.Services.Agent;

/// <summary>
/// Mustache 스타일 템플릿 렌더링 도구.
/// </summary>
public class TemplateRenderTool : IAgentTool
{
    public string Name => "template_render";
    public string Description => "Render a template file with variable substitution and loops. " +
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
            ["output_path"] = new() { Type = "string", Description = "Output file path. If not provided, returns rendered text." },
        },
        Required = ["variables"],
    };

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct)
    {
        string template;

        // 템플릿 로드
        if (args.TryGetProperty("template_path", out var tpEl) && !string.IsNullOrEmpty(tpEl.GetString()))
        {
            // When both inputs are non-empty, template_path wins over template_text. The path is
            // resolved against the work folder, and the allowance check runs before the existence
            // check.
            var templatePath = FileReadTool.ResolvePath(tpEl.GetString()!, context.WorkFolder);
            if (!context.IsPathAllowed(templatePath)) return ToolResult.Fail($"경로 접근 차단: {templatePath}");
            if (!File.Exists(templatePath)) return ToolResult.Fail($"템플릿 파일 없음: {templatePath}");
            template = await File.ReadAllTextAsync(templatePath, ct);
        }
        else if (args.TryGetProperty("template_text", out var ttEl) && !string.IsNullOrEmpty(ttEl.GetString()))
        {
            template = ttEl.GetString()!;
        }
        else
        {
            return ToolResult.Fail("template_path 또는 template_text가 필요합니다.");
        }

        // Any JSON kind passes this check. If the template contains a tag and `variables` is not
        // an object, TryGetProperty in Render throws, and the catch below turns that into a
        // failure.
        if (!args.TryGetProperty("variables", out var varsEl))
            return ToolResult.Fail("variables가 필요합니다.");

        try
        {
            var rendered = Render(template, varsEl);

            // 출력
            if (args.TryGetProperty("output_path", out var opEl) && !string.IsNullOrEmpty(opEl.GetString()))
            {
                var outputPath = FileReadTool.ResolvePath(opEl.GetString()!, context.WorkFolder);
                // In the Cowork tab the path is timestamped first, so the allowance and permission
                // checks apply to the final name.
                if (context.ActiveTab == "Cowork") outputPath = AgentContext.EnsureTimestampedPath(outputPath);
                if (!context.IsPathAllowed(outputPath)) return ToolResult.Fail($"경로 접근 차단: {outputPath}");
                if (!await context.CheckWritePermissionAsync(Name, outputPath))
                    return ToolResult.Fail($"쓰기 권한 거부: {outputPath}");

                // Missing parent folders are created. For a bare file name `dir` is empty, so no
                // folder is created.
                var dir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                await File.WriteAllTextAsync(outputPath, rendered, System.Text.Encoding.UTF8, ct);
                return ToolResult.Ok($"✅ 템플릿 렌더링 완료: {Path.GetFileName(outputPath)} ({rendered.Length:N0}자)", outputPath);
            }

            // Results over 4000 characters show only the first 3900. For example, a 5000-character
            // result shows 3900 characters and the marker, while the header still reports 5,000.
            if (rendered.Length > 4000)
                return ToolResult.Ok($"✅ 렌더링 완료 ({rendered.Length:N0}자):\n{rendered[..3900]}...\n[이하 생략]", null);

            return ToolResult.Ok($"✅ 렌더링 완료 ({rendered.Length:N0}자):\n{rendered}", null);
        }
        catch (Exception ex)
        {
            // Any exception in rendering or writing, including cancellation through `ct`, becomes
            // a failure result instead of propagating.
            return ToolResult.Fail($"템플릿 렌더링 실패: {ex.Message}");
        }
    }

    /// <summary>Mustache 스타일 렌더러.</summary>
    internal static string Render(string template, JsonElement variables)
    {
        var result = template;

        // ── {{#section}}...{{/section}} — 리스트/조건 섹션 ──
        result = Regex.Replace(result, @"\{\{#(\w+)\}\}(.*?)\{\{/\1\}\}", match =>
        {
            // A section ends at the first closing tag with the same name. Singleline lets `.`
            // cross newlines, so bodies may span lines.
            var key = match.Groups[1].Value;
            var inner = match.Groups[2].Value;

            // A missing key removes the whole section.
            if (!variables.TryGetProperty(key, out var val))
                return "";

            if (val.ValueKind == JsonValueKind.Array)
            {
                // 배열 — 각 항목에 대해 반복
                var sb = new System.Text.StringBuilder();
                int idx = 0;
                // Each array item renders one copy of the body, and the copies are joined with
                // nothing between them.
                foreach (var item in val.EnumerateArray())
                {
                    var rendered = inner;
                    if (item.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var prop in item.EnumerateObject())
                        {
                            // Each property of an object item fills `{{name}}` and `{{.name}}`.
                            // For example, [{"product":"A","qty":10}] with body "{{@index}}.
                            // {{product}} x{{qty}}" yields "1. A x10". Tags that no property
                            // matches stay for the later top-level pass.
                            rendered = rendered.Replace($"{{{{{prop.Name}}}}}", prop.Value.ToString())
                                               .Replace($"{{{{.{prop.Name}}}}}", prop.Value.ToString());
                        }
                    }
                    else
                    {
                        // A non-object item, such as a string or number, fills only `{{.}}`.
                        rendered = rendered.Replace("{{.}}", item.ToString());
                    }
                    // `{{@index}}` is 1-based, so the first item shows 1.
                    rendered = rendered.Replace("{{@index}}", (idx + 1).ToString());
                    sb.Append(rendered);
                    idx++;
                }
                return sb.ToString();
            }
            else if (val.ValueKind == JsonValueKind.True)
            {
                return RenderSimpleVars(inner, variables);
            }
            else if (val.ValueKind != JsonValueKind.False && val.ValueKind != JsonValueKind.Null && val.ValueKind != default)
            {
                // Numbers (zero included), strings (empty included), and objects all render the
                // body once, using top-level variables only. Undefined is excluded.
                return RenderSimpleVars(inner, variables);
            }

            return ""; // false/null
        }, RegexOptions.Singleline);

        // ── {{^section}}...{{/section}} — inverted (if empty/false) ──
        result = Regex.Replace(result, @"\{\{\^(\w+)\}\}(.*?)\{\{/\1\}\}", match =>
        {
            var key = match.Groups[1].Value;
            var inner = match.Groups[2].Value;

            // A missing key counts as empty, so the body is kept.
            if (!variables.TryGetProperty(key, out var val))
                return inner;

            // Only false, null, an empty array, or an empty string counts as empty. A zero number
            // or an object hides the body.
            var isEmpty = val.ValueKind == JsonValueKind.False || val.ValueKind == JsonValueKind.Null ||
                          (val.ValueKind == JsonValueKind.Array && val.GetArrayLength() == 0) ||
                          (val.ValueKind == JsonValueKind.String && string.IsNullOrEmpty(val.GetString()));

            return isEmpty ? inner : "";
        }, RegexOptions.Singleline);

        // ── {{variable}} — 단순 변수 치환 ──
        result = RenderSimpleVars(result, variables);

        return result;
    }

    private static string RenderSimpleVars(string text, JsonElement variables)
    {
        return Regex.Replace(text, @"\{\{(\w+)\}\}", match =>
        {
            var key = match.Groups[1].Value;
            if (variables.TryGetProperty(key, out var val))
            {
                return val.ValueKind switch
                {
                    JsonValueKind.String => val.GetString() ?? "",
                    JsonValueKind.Number => val.ToString(),
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    _ => val.ToString(),
                };
            }
            return match.Value; // 매칭 안 되면 원본 유지
        });
    }
}
