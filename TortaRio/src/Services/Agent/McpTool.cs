/*
 * Wraps one tool definition from an MCP server as an agent tool. The name and description are
 * built from the server and tool names, and the parameter schema is rebuilt from the definition on
 * every read. ExecuteAsync checks the connection, converts the JSON arguments to a dictionary and
 * forwards them through the McpClientService passed in. Any exception becomes a failed result.
 */
using System.Text.Json;
using TortaRio.Models;

namespace TortaRio.Services.Agent;

public class McpTool : IAgentTool
{
    private readonly McpClientService _client;
    private readonly McpToolDefinition _def;

    public McpTool(McpClientService client, McpToolDefinition def)
    {
        _client = client;
        _def = def;
    }

    // Unique name for the tool
    public string Name => $"mcp_{_def.ServerName}_{_def.Name}";
    public string Description => $"[MCP:{_def.ServerName}] {_def.Description}";

    public ToolParameterSchema Parameters
    {
        get
        {
            var schema = new ToolParameterSchema
            {
                Properties = new Dictionary<string, ToolProperty>(),
                Required = new List<string>()
            };
            
            // Only Type and Description are copied for each parameter. Keys whose Required flag is
            // set are also added to the required list.
            foreach (var (key, param) in _def.Parameters)
            {
                schema.Properties[key] = new ToolProperty
                {
                    Type = param.Type,
                    Description = param.Description
                };
                
                if (param.Required)
                {
                    schema.Required.Add(key);
                }
            }
            
            return schema;
        }
    }

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        try
        {
            if (!_client.IsConnected)
            {
                return ToolResult.Fail($"MCP 서버 '{_def.ServerName}'에 연결되어 있지 않습니다.");
            }

            // Convert JsonElement to Dictionary<string, object>
            var arguments = new Dictionary<string, object>();
            // Arguments that are not a JSON object are dropped, and the call goes out with an
            // empty dictionary.
            if (args.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in args.EnumerateObject())
                {
                    // Every number becomes a double, so 3 is sent as 3.0. Arrays and objects are
                    // cloned so they stay usable after the source JsonDocument is gone. Other
                    // kinds, such as null, are passed as the element's ToString text.
                    arguments[prop.Name] = prop.Value.ValueKind switch
                    {
                        JsonValueKind.String => prop.Value.GetString()!,
                        JsonValueKind.Number => prop.Value.GetDouble(),
                        JsonValueKind.True => true,
                        JsonValueKind.False => false,
                        JsonValueKind.Array or JsonValueKind.Object => prop.Value.Clone(),
                        _ => prop.Value.ToString()
                    };
                }
            }

            var result = await _client.CallToolAsync(_def.Name, arguments, ct);
            // The text returned by the server call becomes the successful result unchanged.
            return ToolResult.Ok(result);
        }
        catch (Exception ex)
        {
            return ToolResult.Fail($"MCP 도구 실행 실패: {ex.Message}");
        }
    }
}
