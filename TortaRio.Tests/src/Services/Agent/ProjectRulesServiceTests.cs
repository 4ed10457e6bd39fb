/*
 * Project rule files under .ax/rules/, read and filtered through ProjectRulesService as the chat
 * window does when it builds its system prompt.
 */
using System.IO;
using FluentAssertions;
using TortaRio.Services.Agent;

namespace TortaRio.Tests.Services.Agent;

public class ProjectRulesServiceTests : IDisposable
{
    private readonly string _workDir = Path.Combine(Path.GetTempPath(), "tortario-rules-" + Guid.NewGuid().ToString("N"));

    public ProjectRulesServiceTests() => Directory.CreateDirectory(Path.Combine(_workDir, ".ax", "rules"));

    public void Dispose()
    {
        try { Directory.Delete(_workDir, true); } catch (IOException) { }
    }

    [Fact]
    public void RuleWithInlineCommentAfterWhen_IsKeptForThatMode()
    {
        File.WriteAllText(Path.Combine(_workDir, ".ax", "rules", "coding.md"),
            "---\nname: Coding\nwhen: always  # always | coding | review | commit\n---\n\n- Use four spaces.\n");

        var rules = ProjectRulesService.FilterRules(ProjectRulesService.LoadRules(_workDir), "always");

        rules.Should().ContainSingle(r => r.Name == "Coding" && r.When == "always");
    }
}
