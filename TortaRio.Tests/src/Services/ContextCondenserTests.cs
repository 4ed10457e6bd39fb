/*
 * Checks that ContextCondenser.CondenseIfNeededAsync edits a chat history in place and reports
 * whether it did, using a conversation with one oversized tool-result message. With
 * includeRecentToolResults false, the call must return false and leave every Content unchanged.
 * With it true, the call must return true and leave the marker text in at least one message. Both
 * tests build a fresh SettingsService and LlmService, then pass the same 2,000-token budget and 80
 * recent turns.
 */
using TortaRio.Models;
using System.Text.Json;
using TortaRio.Services;
using TortaRio.Services.Agent;
using FluentAssertions;

namespace TortaRio.Tests.Services;

public class ContextCondenserTests
{
    [Fact]
    public async Task CondenseIfNeededAsync_WhenProactiveDisabled_ShouldNotChangeMessages()
    {
        var settings = new SettingsService();
        settings.Settings.Llm.Service = "ollama";
        settings.Settings.Llm.Model = "test-model";
        // `using var` disposes the LlmService when the test method ends.
        using var llm = new LlmService(settings);

        var messages = BuildLargeConversation();
        // Copies the contents into a separate list first, so that the later comparison can detect
        // in-place edits to the messages.
        var before = messages.Select(m => m.Content).ToList();

        var changed = await ContextCondenser.CondenseIfNeededAsync(
            messages,
            llm,
            maxTokens: 2_000,
            includeRecentToolResults: false,
            recentTurns: 80,
            proactiveMemoryEnabled: false);

        changed.Should().BeFalse();
        // Equal compares the contents in order, so any changed, dropped or reordered message fails
        // the test.
        messages.Select(m => m.Content).Should().Equal(before);
    }

    [Fact]
    public async Task CondenseIfNeededAsync_ShouldTruncateLargeToolResult_WithoutSummarizeCall()
    {
        var settings = new SettingsService();
        settings.Settings.Llm.Service = "ollama";
        settings.Settings.Llm.Model = "test-model";
        using var llm = new LlmService(settings);

        var messages = BuildLargeConversation();

        var changed = await ContextCondenser.CondenseIfNeededAsync(
            messages,
            llm,
            maxTokens: 2_000,
            includeRecentToolResults: true,
            recentTurns: 80,
            proactiveMemoryEnabled: false);

        changed.Should().BeTrue();
        // The `?? ""` keeps a null Content from throwing inside Contains.
        messages.Any(m => (m.Content ?? "").Contains("[축약됨", StringComparison.Ordinal))
            .Should().BeTrue();
    }

    /// <summary>
    /// Builds twelve messages: a system prompt, five user/assistant exchanges, and one oversized
    /// tool-result JSON as the third entry, early in the history.
    /// </summary>
    private static List<ChatMessage> BuildLargeConversation()
    {
        // 9,000 characters in a single message are far more than the 2,000-token budget alone.
        var bigOutput = new string('A', 9_000);
        var toolResultJson = """{"type":"tool_result","output":"__OUT__","success":true}""";
        // Swaps in the placeholder with Replace, so the raw literal's braces stay plain text and
        // need no interpolation escaping.
        toolResultJson = toolResultJson.Replace("__OUT__", bigOutput);

        return new List<ChatMessage>
        {
            new() { Role = "system", Content = "system prompt" },
            new() { Role = "user", Content = "첫 질문" },
            new() { Role = "assistant", Content = toolResultJson }, // old tool_result
            new() { Role = "assistant", Content = "첫 답변" },
            new() { Role = "user", Content = "둘째 질문" },
            new() { Role = "assistant", Content = "둘째 답변" },
            new() { Role = "user", Content = "셋째 질문" },
            new() { Role = "assistant", Content = "셋째 답변" },
            new() { Role = "user", Content = "넷째 질문" },
            new() { Role = "assistant", Content = "넷째 답변" },
            new() { Role = "user", Content = "다섯째 질문" },
            new() { Role = "assistant", Content = "다섯째 답변" },
        };
    }
}
