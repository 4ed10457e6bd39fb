using FluentAssertions;
using TortaRio.Services.Agent;
using Xunit;

namespace TortaRio.Tests.Services.Agent;

public class CompoundCommandParserTests
{
    [Theory]
    [InlineData("git status\nrm notes.txt")]
    [InlineData("git status & rm notes.txt")]
    public void SecondCommand_AfterNewlineOrSingleAmpersand_IsJudgedOnItsOwn(string command)
    {
        var decision = CompoundCommandParser.EvaluateCompound(command,
            part => part.StartsWith("git ") ? PermissionDecision.Allow : PermissionDecision.Ask);

        decision.Should().Be(PermissionDecision.Ask);
        CompoundCommandParser.Parse("dotnet build 2>&1").Should().Equal("dotnet build 2>&1");
    }
}
