/*
 * The LLM side of the agent loop, through LlmService and the Ollama chat API: tools go out with
 * the request, a tool call comes back as a tool_use block, a tool result goes back as a tool
 * message, and a 400 reply means the model takes no tools.
 */
using System.Text.Json;
using FluentAssertions;
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.Services.Agent;

namespace TortaRio.Tests.Services.Agent;

public class LlmServiceToolCallTests
{
    [Fact]
    public async Task ToolCall_ComesBackAsToolUse_AndResultGoesBackAsToolMessage()
    {
        using var server = new FakeOllamaServer(
            FakeOllamaServer.ToolCall("math_eval", new { expression = "2+3" }),
            FakeOllamaServer.Text("5입니다"));
        using var llm = new LlmService(Settings(server));
        var tools = new IAgentTool[] { new MathTool() };
        var messages = new List<ChatMessage> { new() { Role = "user", Content = "2+3?" } };

        var blocks = await llm.SendWithToolsAsync(messages, tools);

        var call = blocks.Single(b => b.Type == "tool_use");
        call.ToolName.Should().Be("math_eval");
        call.ToolInput!.Value.GetProperty("expression").GetString().Should().Be("2+3");
        using (var first = JsonDocument.Parse(server.Requests[0]))
            first.RootElement.GetProperty("tools")[0].GetProperty("function").GetProperty("name").GetString()
                .Should().Be("math_eval");

        messages.Add(LlmService.CreateToolResultMessage(call.ToolId, call.ToolName, "5"));
        var answer = await llm.SendWithToolsAsync(messages, tools);

        answer.Should().ContainSingle(b => b.Type == "text" && b.Text == "5입니다");
        using var second = JsonDocument.Parse(server.Requests[1]);
        var toolMessage = second.RootElement.GetProperty("messages").EnumerateArray()
            .Single(m => m.GetProperty("role").GetString() == "tool");
        toolMessage.GetProperty("tool_call_id").GetString().Should().Be(call.ToolId);
        toolMessage.GetProperty("content").GetString().Should().Be("5");
    }

    [Fact]
    public async Task ToolParameter_AllowedValues_GoOutUnderTheEnumKey()
    {
        using var server = new FakeOllamaServer(FakeOllamaServer.Text("ok"));
        using var llm = new LlmService(Settings(server));

        await llm.SendWithToolsAsync(
            new List<ChatMessage> { new() { Role = "user", Content = "hi" } },
            new IAgentTool[] { new Base64Tool() });

        using var request = JsonDocument.Parse(server.Requests[0]);
        request.RootElement.GetProperty("tools")[0].GetProperty("function").GetProperty("parameters")
            .GetProperty("properties").GetProperty("action").GetProperty("enum")[0].GetString()
            .Should().Be("b64encode");
    }

    [Fact]
    public async Task BadRequest_MeansToolsNotSupported()
    {
        using var server = new FakeOllamaServer(400, """{"error":"model does not support tools"}""");
        using var llm = new LlmService(Settings(server));

        var act = () => llm.SendWithToolsAsync(
            new List<ChatMessage> { new() { Role = "user", Content = "hi" } },
            new IAgentTool[] { new MathTool() });

        await act.Should().ThrowAsync<ToolCallNotSupportedException>();
    }

    private static SettingsService Settings(FakeOllamaServer server)
    {
        var settings = new SettingsService();
        settings.Settings.OperationMode = "external";
        settings.Settings.Llm.Service = "ollama";
        settings.Settings.Llm.OllamaEndpoint = server.Endpoint;
        settings.Settings.Llm.Endpoint = server.Endpoint;
        settings.Settings.Llm.Model = "test-model";
        return settings;
    }
}
