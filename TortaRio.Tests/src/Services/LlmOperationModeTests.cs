/*
 * Checks that the operation mode gates outbound model calls. With OperationMode set to "internal",
 * SendAsync and SendWithToolsAsync must throw InvalidOperationException for the external gemini
 * and claude services. With "external" mode the call gets far enough to fail on the missing API
 * key instead. Each test builds fresh settings and disposes LlmService through using.
 */
using TortaRio.Models;
using TortaRio.Services;
using FluentAssertions;
using Xunit;

namespace TortaRio.Tests.Services;

public class LlmOperationModeTests
{
    [Fact]
    public async Task SendAsync_InternalMode_BlocksExternalGemini()
    {
        var settings = new SettingsService();
        settings.Settings.OperationMode = "internal";
        settings.Settings.Llm.Service = "gemini";
        settings.Settings.Llm.Model = "gemini-2.5-flash";

        using var llm = new LlmService(settings);
        var action = async () =>
            await llm.SendAsync(new List<ChatMessage>
            {
                new() { Role = "user", Content = "test" }
            });

        // The message is matched on fixed Korean fragments, so rewording the text in LlmService
        // breaks these assertions.
        var ex = await action.Should().ThrowAsync<InvalidOperationException>();
        ex.Which.Message.Should().Contain("사내 모드");
        ex.Which.Message.Should().Contain("외부 LLM 호출이 차단");
    }

    [Fact]
    public async Task SendWithToolsAsync_InternalMode_BlocksExternalClaude()
    {
        var settings = new SettingsService();
        settings.Settings.OperationMode = "internal";
        settings.Settings.Llm.Service = "claude";
        settings.Settings.Llm.Model = "claude-sonnet-4-5";

        using var llm = new LlmService(settings);
        // A real tool list is passed so that the tool-calling path is exercised, not the plain
        // send path.
        var tools = new List<TortaRio.Services.Agent.IAgentTool>
        {
            new TortaRio.Services.Agent.FileReadTool()
        };

        var action = async () =>
            await llm.SendWithToolsAsync(
                new List<ChatMessage>
                {
                    new() { Role = "user", Content = "test" }
                },
                tools);

        var ex = await action.Should().ThrowAsync<InvalidOperationException>();
        ex.Which.Message.Should().Contain("사내 모드");
        ex.Which.Message.Should().Contain("Claude");
    }

    [Fact]
    public async Task SendAsync_ExternalMode_DoesNotUseInternalModeBlockMessage()
    {
        var settings = new SettingsService();
        settings.Settings.OperationMode = "external";
        settings.Settings.Llm.Service = "gemini";
        settings.Settings.Llm.Model = "gemini-2.5-flash";
        // With the key empty, the expected failure is the missing-key error, which shows the
        // internal-mode block did not fire first.
        settings.Settings.Llm.GeminiApiKey = "";

        using var llm = new LlmService(settings);
        var action = async () =>
            await llm.SendAsync(new List<ChatMessage>
            {
                new() { Role = "user", Content = "test" }
            });

        var ex = await action.Should().ThrowAsync<InvalidOperationException>();
        ex.Which.Message.Should().NotContain("사내 모드에서는 외부 LLM 호출이 차단");
        ex.Which.Message.Should().Contain("API 키");
    }
}
