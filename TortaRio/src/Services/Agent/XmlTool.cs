using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace TortaRio.Services.Agent;

/// <summary>XML 파싱 및 XPath 쿼리 도구 — XML 파일을 분석/추출합니다.</summary>
public class XmlTool : IAgentTool
{
    public string Name => "xml_tool";
    public string Description =>
        "Parse and query XML documents. Actions: " +
        "'parse' — parse XML file/string and return structure summary; " +
        "'xpath' — evaluate XPath expression and return matching nodes; " +
        "'to_json' — convert XML to JSON; " +
        "'format' — pretty-print XML with indentation.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["action"] = new() { Type = "string", Description = "Action: parse, xpath, to_json, format", Enum = ["parse", "xpath", "to_json", "format"] },
            ["path"] = new() { Type = "string", Description = "XML file path (optional if 'xml' is provided)" },
            ["xml"] = new() { Type = "string", Description = "XML string (optional if 'path' is provided)" },
            ["expression"] = new() { Type = "string", Description = "XPath expression (for 'xpath' action)" },
        },
        Required = ["action"],
    };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        var action = args.GetProperty("action").GetString() ?? "";
        var xml = args.TryGetProperty("xml", out var xi) ? xi.GetString() ?? "" : "";
        var path = args.TryGetProperty("path", out var pi) ? pi.GetString() ?? "" : "";
        var xpathExpr = args.TryGetProperty("expression", out var xe) ? xe.GetString() ?? "" : "";

        try
        {
            if (string.IsNullOrEmpty(xml) && !string.IsNullOrEmpty(path))
            {
                var fp = Path.IsPathRooted(path) ? path : Path.Combine(context.WorkFolder, path);
                if (!context.IsPathAllowed(fp)) return Task.FromResult(ToolResult.Fail($"경로 접근 차단: {fp}"));
                if (!File.Exists(fp)) return Task.FromResult(ToolResult.Fail($"파일 없음: {fp}"));
                xml = File.ReadAllText(fp);
            }

            if (string.IsNullOrEmpty(xml))
                return Task.FromResult(ToolResult.Fail("'xml' 또는 'path' 중 하나를 지정해야 합니다."));

            var doc = XDocument.Parse(xml);

            return Task.FromResult(action switch
            {
                "parse" => ParseSummary(doc),
                "xpath" => EvalXPath(doc, xpathExpr),
                "to_json" => XmlToJson(doc),
                "format" => FormatXml(doc),
                _ => ToolResult.Fail($"Unknown action: {action}"),
            });
        }
        catch (XmlException ex)
        {
            return Task.FromResult(ToolResult.Fail($"XML 파싱 오류: {ex.Message}"));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ToolResult.Fail($"XML 처리 오류: {ex.Message}"));
        }
    }

    private static ToolResult ParseSummary(XDocument doc)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Root: {doc.Root?.Name.LocalName ?? "(none)"}");
        if (doc.Root != null)
        {
            var ns = doc.Root.Name.Namespace;
            if (!string.IsNullOrEmpty(ns.NamespaceName))
                sb.AppendLine($"Namespace: {ns.NamespaceName}");

            var allElements = doc.Descendants().Count();
            var allAttrs = doc.Descendants().SelectMany(e => e.Attributes()).Count();
            sb.AppendLine($"Elements: {allElements}");
            sb.AppendLine($"Attributes: {allAttrs}");

            var children = doc.Root.Elements().Take(20).ToList();
            sb.AppendLine($"Top-level children ({doc.Root.Elements().Count()}):");
            foreach (var child in children)
                sb.AppendLine($"  <{child.Name.LocalName}> ({child.Elements().Count()} children)");
        }
        return ToolResult.Ok(sb.ToString());
    }

    private static ToolResult EvalXPath(XDocument doc, string xpath)
    {
        if (string.IsNullOrEmpty(xpath))
            return ToolResult.Fail("XPath 'expression'이 필요합니다.");

        var results = doc.XPathSelectElements(xpath).Take(50).ToList();
        if (results.Count == 0)
            return ToolResult.Ok("");

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"매칭: {results.Count}개 노드");
        foreach (var r in results)
        {
            var text = r.ToString();
            if (text.Length > 500) text = text[..500] + "...";
            sb.AppendLine(text);
        }
        return ToolResult.Ok(sb.ToString());
    }

    private static ToolResult XmlToJson(XDocument doc)
    {
        var dict = XmlToDict(doc.Root!);
        var json = System.Text.Json.JsonSerializer.Serialize(dict, new JsonSerializerOptions { WriteIndented = true });
        if (json.Length > 50_000) json = json[..50_000] + "\n... (truncated)";
        return ToolResult.Ok(json);
    }

    private static Dictionary<string, object?> XmlToDict(XElement el)
    {
        var dict = new Dictionary<string, object?>();

        // 속성
        foreach (var attr in el.Attributes())
            dict[$"@{attr.Name.LocalName}"] = attr.Value;

        // 자식 요소
        var children = el.Elements().GroupBy(e => e.Name.LocalName).ToList();
        foreach (var group in children)
        {
            var items = group.ToList();
            if (items.Count == 1)
            {
                var child = items[0];
                dict[group.Key] = child.HasElements
                    ? XmlToDict(child)
                    : child.Value;
            }
            else
            {
                dict[group.Key] = items.Select(c => c.HasElements ? (object?)XmlToDict(c) : c.Value).ToList();
            }
        }

        // 텍스트 노드만 있는 경우
        if (!el.HasElements && children.Count == 0 && !string.IsNullOrEmpty(el.Value))
            dict["#text"] = el.Value;

        return dict;
    }

    private static ToolResult FormatXml(XDocument doc)
    {
        var sb = new System.Text.StringBuilder();
        using var writer = XmlWriter.Create(sb, new XmlWriterSettings
        {
            Indent = true,
            IndentChars = "  ",
            OmitXmlDeclaration = false,
        });
        doc.WriteTo(writer);
        writer.Flush();

        var result = sb.ToString();
        if (result.Length > 50_000) result = result[..50_000] + "\n... (truncated)";
        return ToolResult.Ok(result);
    }
}
