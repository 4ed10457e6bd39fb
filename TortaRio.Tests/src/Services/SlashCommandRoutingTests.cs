/*
 * Runs chat input through InputRouter over SlashCommandRegistry.CreateDefault, as the chat window's
 * send path does with an action token, against a small chat context in place of the window.
 */
using System.Diagnostics;
using FluentAssertions;
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.Services.Agent;
using TortaRio.Services.Agent.SlashCommands;
using Xunit;

namespace TortaRio.Tests.Services;

/// <summary>What the chat window gives a slash command, over a plain message list.</summary>
public sealed class TestChatContext : IAgentChatContext
{
    public TestChatContext(string workFolder = "") { WorkFolder = workFolder; Llm = new LlmService(Settings); }
    public SettingsService Settings { get; } = new();
    public LlmService Llm { get; }
    public string WorkFolder { get; }
    public IReadOnlyList<SkillDefinition> LoadedSkills => SkillService.Skills;
    public List<ChatMessage> Conversation { get; } = new();
    public List<string> SystemLines { get; } = new();
    public Task SendSystemMessageAsync(string message) { SystemLines.Add(message); return Task.CompletedTask; }
    public void UpdateSessionHeader() { }
    public void ClearConversation() => Conversation.Clear();
    public Task CompactConversationAsync(CancellationToken ct) => Task.CompletedTask;
}

// /model saves settings.dat, which the tests of this collection set aside and restore.
[Collection("SettingsStorageTests")]
public class SlashCommandRoutingTests
{
    private static async Task RunAsync(string input, TestChatContext ctx)
    {
        var route = new InputRouter(SlashCommandRegistry.CreateDefault()).Route(input);
        route.Type.Should().Be(InputRouteType.SlashCommand);
        await route.Command!.ExecuteAsync(route.CommandArgs, ctx, CancellationToken.None);
    }

    [Fact]
    public async Task Clear_EmptiesTheConversation()
    {
        var ctx = new TestChatContext();
        ctx.Conversation.Add(new ChatMessage { Role = "user", Content = "hi" });
        ctx.Conversation.Add(new ChatMessage { Role = "assistant", Content = "hello" });

        await RunAsync("/clear", ctx);

        ctx.Conversation.Should().BeEmpty();
    }

    [Fact]
    public async Task Model_ChangesTheModelInTheSettings()
    {
        var path = SettingsService.SettingsPath;
        var saved = File.Exists(path) ? File.ReadAllBytes(path) : null;
        var ctx = new TestChatContext();

        await RunAsync("/model qwen-test", ctx);

        if (saved != null) File.WriteAllBytes(path, saved); else File.Delete(path);
        ctx.Settings.Settings.Llm.Model.Should().Be("qwen-test");
    }

    [Fact]
    public async Task Commit_CommitsTheStagedChangesWithTheMessage()
    {
        var repo = Directory.CreateTempSubdirectory("slash-commit").FullName;
        Git(repo, "init", "-q");
        Git(repo, "config", "user.email", "t@example.com");
        Git(repo, "config", "user.name", "t");
        File.WriteAllText(Path.Combine(repo, "a.txt"), "a");
        Git(repo, "add", "a.txt");

        await RunAsync("/commit first file", new TestChatContext(repo));

        Git(repo, "log", "-1", "--format=%s").Trim().Should().Be("first file");
        Directory.Delete(repo, true);
    }

    private static string Git(string dir, params string[] args)
    {
        var psi = new ProcessStartInfo("git") { WorkingDirectory = dir, RedirectStandardOutput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }
}
