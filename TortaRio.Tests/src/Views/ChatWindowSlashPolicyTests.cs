/*
 * Exercises ChatWindow's static slash-command helpers directly, calling each with a literal input
 * and asserting the exact parsed tuple or label, so no window instance is created. NextPermission
 * is not public and is reached through reflection by name, so renaming it or making it an instance
 * method fails the NotBeNull check at run time rather than the build. The tests share no state and
 * may run in any order.
 */
using System;
using System.Reflection;
using TortaRio.Views;
using FluentAssertions;
using Xunit;

namespace TortaRio.Tests.Views;

public class ChatWindowSlashPolicyTests
{
    /// <summary>
    /// The cases form a ring Deny, Default, AcceptEdits, Plan, BypassPermissions and back to Deny;
    /// DontAsk is outside the ring and is expected to map back to Deny.
    /// </summary>
    [Theory]
    [InlineData("Deny", "Default")]
    [InlineData("Default", "AcceptEdits")]
    [InlineData("AcceptEdits", "Plan")]
    [InlineData("Plan", "BypassPermissions")]
    [InlineData("BypassPermissions", "Deny")]
    [InlineData("DontAsk", "Deny")]
    public void NextPermission_ShouldCycleCoreModesAndReturnToDeny(string current, string expected)
    {
        // NonPublic | Static finds only a non-public static method, which is why Invoke below can
        // pass null as the target.
        var method = typeof(ChatWindow).GetMethod("NextPermission", BindingFlags.NonPublic | BindingFlags.Static);
        method.Should().NotBeNull();

        // Invoke returns object, and a change of return type makes the as-cast yield null, so the
        // assertion fails instead of throwing.
        var next = method!.Invoke(null, new object[] { current }) as string;
        next.Should().Be(expected);
    }

    [Fact]
    public void BuildVerifySystemPrompt_ShouldContainStructuredSections()
    {
        // Only the presence of the four bracketed headers is checked, not their order or the text
        // around them.
        var prompt = ChatWindow.BuildVerifySystemPrompt("/verify");

        prompt.Should().Contain("[검증결과]");
        prompt.Should().Contain("[실행요약]");
        prompt.Should().Contain("[변경파일]");
        prompt.Should().Contain("[잔여리스크]");
    }

    /// <summary>
    /// The bare "/mcp" defaults to action "status" with an empty target. Otherwise the first word
    /// is the action and the whole remainder, spaces and "::" included, is the target, e.g. "add
    /// chrome :: stdio node server.js" gives "add" and "chrome :: stdio node server.js".
    /// </summary>
    [Theory]
    [InlineData("/mcp", "status", "")]
    [InlineData("enable all", "enable", "all")]
    [InlineData("reconnect chrome", "reconnect", "chrome")]
    [InlineData("add chrome :: stdio node server.js", "add", "chrome :: stdio node server.js")]
    [InlineData("remove all", "remove", "all")]
    [InlineData("reset", "reset", "")]
    [InlineData("login chrome token-123", "login", "chrome token-123")]
    [InlineData("logout all", "logout", "all")]
    [InlineData("status", "status", "")]
    public void ParseMcpAction_ShouldParseExpected(string displayText, string expectedAction, string expectedTarget)
    {
        var (action, target) = ChatWindow.ParseMcpAction(displayText);

        action.Should().Be(expectedAction);
        target.Should().Be(expectedTarget);
    }

    [Theory]
    [InlineData("/settings", "open", "")]
    [InlineData("model", "model", "")]
    [InlineData("ask", "ask", "")]
    [InlineData("reconnect all", "reconnect", "all")]
    [InlineData("/compact", "open", "")]
    [InlineData("compact now", "compact", "now")]
    public void ParseGenericAction_ShouldParseExpected(string displayText, string expectedAction, string expectedArgument)
    {
        // ParseGenericAction needs the command name to recognize the bare command, so inputs
        // starting with "/compact" pass "/compact"; each bare command then maps to "open".
        var cmd = displayText.StartsWith("/compact", StringComparison.OrdinalIgnoreCase) ? "/compact" : "/settings";
        var (action, argument) = ChatWindow.ParseGenericAction(displayText, cmd);

        action.Should().Be(expectedAction);
        argument.Should().Be(expectedArgument);
    }

    [Theory]
    [InlineData("/allowed-tools", "open", "")]
    [InlineData("status", "status", "")]
    [InlineData("ask", "ask", "")]
    public void ParseGenericAction_ForAllowedTools_ShouldParseExpected(string displayText, string expectedAction, string expectedArgument)
    {
        var (action, argument) = ChatWindow.ParseGenericAction(displayText, "/allowed-tools");
        action.Should().Be(expectedAction);
        argument.Should().Be(expectedArgument);
    }

    [Theory]
    [InlineData("/status", "open", "")]
    [InlineData("test", "test", "")]
    [InlineData("connection", "connection", "")]
    [InlineData("diag now", "diag", "now")]
    public void ParseGenericAction_ForStatus_ShouldParseExpected(string displayText, string expectedAction, string expectedArgument)
    {
        var (action, argument) = ChatWindow.ParseGenericAction(displayText, "/status");
        action.Should().Be(expectedAction);
        argument.Should().Be(expectedArgument);
    }

    /// <summary>
    /// The cases imply this order: disabled gives "Disabled" whatever else is set; without
    /// runtimeCheck it is "Enabled"; sse gives "Configured" even with runtimeCheck; stdio not
    /// connected is "Disconnected"; once connected, 0 tools gives NeedsAuth and 3 tools gives
    /// Connected, with the count in parentheses.
    /// </summary>
    [Theory]
    [InlineData(false, "stdio", true, false, null, "Disabled")]
    [InlineData(true, "stdio", false, false, null, "Enabled")]
    [InlineData(true, "sse", true, false, null, "Configured")]
    [InlineData(true, "stdio", true, false, null, "Disconnected")]
    [InlineData(true, "stdio", true, true, 0, "NeedsAuth (도구 0개)")]
    [InlineData(true, "stdio", true, true, 3, "Connected (도구 3개)")]
    public void ResolveMcpDisplayStatus_ShouldReturnNormalizedLabel(bool enabled, string transport, bool runtimeCheck, bool connected, int? toolCount, string expected)
    {
        var result = ChatWindow.ResolveMcpDisplayStatus(enabled, transport, runtimeCheck, connected, toolCount);
        result.Should().Be(expected);
    }

    /// <summary>
    /// A "files:" prefix lists comma-separated paths, and "::" separates them from the message.
    /// Spaces after commas are tolerated, and a repeated path counts once, so "src/A.cs,src/A.cs"
    /// gives one file and an empty message.
    /// </summary>
    [Theory]
    [InlineData("/commit", 0, "")]
    [InlineData("feat: 로그인 오류 수정", 0, "feat: 로그인 오류 수정")]
    [InlineData("files:src/A.cs, src/B.cs :: feat: 부분 커밋", 2, "feat: 부분 커밋")]
    [InlineData("files:src/A.cs,src/A.cs", 1, "")]
    public void ParseCommitCommandInput_ShouldParseExpected(string input, int expectedFileCount, string expectedMessage)
    {
        var (files, message) = ChatWindow.ParseCommitCommandInput(input);

        files.Count.Should().Be(expectedFileCount);
        message.Should().Be(expectedMessage);
    }

    [Fact]
    public void ParseMcpAddTarget_ShouldParseStdioEntry()
    {
        // Text before "::" is the server name; after it the first token is the transport, the next
        // the command, and the rest its arguments in order.
        var (ok, entry, error) = ChatWindow.ParseMcpAddTarget("chrome :: stdio node server.js --port 3000");

        // Passing error as the reason makes a failure show the parser's own rejection message.
        ok.Should().BeTrue(error);
        entry.Should().NotBeNull();
        entry!.Name.Should().Be("chrome");
        entry.Transport.Should().Be("stdio");
        entry.Command.Should().Be("node");
        entry.Args.Should().ContainInOrder("server.js", "--port", "3000");
    }

    [Fact]
    public void ParseMcpAddTarget_ShouldParseSseEntry()
    {
        // For sse the token after the transport is stored as Url rather than as Command.
        var (ok, entry, error) = ChatWindow.ParseMcpAddTarget("internal-sse :: sse https://intra.example.local/mcp/sse");

        ok.Should().BeTrue(error);
        entry.Should().NotBeNull();
        entry!.Name.Should().Be("internal-sse");
        entry.Transport.Should().Be("sse");
        entry.Url.Should().Be("https://intra.example.local/mcp/sse");
    }

    [Fact]
    public void ParseMcpAddTarget_ShouldFailWithoutSeparator()
    {
        var (ok, _, error) = ChatWindow.ParseMcpAddTarget("chrome stdio node server.js");

        ok.Should().BeFalse();
        // Only checks that the error mentions the missing "::" separator.
        error.Should().Contain("::");
    }

    [Fact]
    public void TokenizeCommand_ShouldKeepQuotedSegments()
    {
        // Each "\\\\" in the literal is two backslash characters, and the expected token keeps
        // both, so the tokenizer strips quotes without unescaping and keeps quoted spaces in one
        // token.
        var tokens = ChatWindow.TokenizeCommand("stdio \"C:\\\\Program Files\\\\node.exe\" \"server path.js\" --flag");

        tokens.Should().ContainInOrder("stdio", "C:\\\\Program Files\\\\node.exe", "server path.js", "--flag");
    }

    [Fact]
    public void ParseMcpLoginTarget_ShouldParseServerAndToken()
    {
        // The first word is the server and the rest is the token, dots included.
        var (ok, serverName, token, error) = ChatWindow.ParseMcpLoginTarget("chrome abc.def.123");

        ok.Should().BeTrue(error);
        serverName.Should().Be("chrome");
        token.Should().Be("abc.def.123");
    }

    [Fact]
    public void ParseMcpLoginTarget_ShouldFailWhenTokenMissing()
    {
        var (ok, _, _, error) = ChatWindow.ParseMcpLoginTarget("chrome");

        ok.Should().BeFalse();
        // A server name with no token must fail, with an error containing "토큰".
        error.Should().Contain("토큰");
    }
}
