namespace TortaRio.Models;

/// <summary>MCP 서버가 tools/list 로 알려준 도구 하나.</summary>
public class McpToolDefinition
{
    public string ServerName { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";

    /// <summary>inputSchema.properties 에서 읽은 파라미터 (이름 → 정의).</summary>
    public Dictionary<string, McpParameterDefinition> Parameters { get; set; } = new();
}

/// <summary>MCP 도구 파라미터 하나 (JSON Schema 의 type/description/required).</summary>
public class McpParameterDefinition
{
    public string Type { get; set; } = "string";
    public string Description { get; set; } = "";
    public bool Required { get; set; }
}
