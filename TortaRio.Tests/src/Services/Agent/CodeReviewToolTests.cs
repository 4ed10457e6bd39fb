/*
 * code_review's diff_review over a real git repository in a throwaway work folder.
 */
using System.Diagnostics;
using System.Text.Json;
using FluentAssertions;
using TortaRio.Services.Agent;
using Xunit;

namespace TortaRio.Tests.Services.Agent;

public sealed class CodeReviewToolTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("tortario-review-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private void Git(params string[] args)
    {
        var psi = new ProcessStartInfo("git") { WorkingDirectory = _dir, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var proc = Process.Start(psi)!;
        proc.WaitForExit();
        proc.ExitCode.Should().Be(0, proc.StandardError.ReadToEnd());
    }

    [Fact]
    public async Task DiffReview_ReportsTheNewFileLineNumber_CountingContextLines()
    {
        var path = Path.Combine(_dir, "calc.cs");
        File.WriteAllText(path, "l1\nl2\nl3\nl4\nl5\nl6\nl7\nl8\nl9\nl10\n");
        Git("init", "-q");
        Git("add", "calc.cs");
        Git("-c", "user.name=t", "-c", "user.email=t@t", "-c", "commit.gpgsign=false", "commit", "-q", "-m", "first");
        // Line 5 changes and a TODO comes in as the new file's line 8, with context lines around both.
        File.WriteAllText(path, "l1\nl2\nl3\nl4\nl5 changed\nl6\nl7\n// TODO tidy\nl8\nl9\nl10\n");

        var result = await new CodeReviewTool().ExecuteAsync(
            JsonDocument.Parse("""{"action":"diff_review"}""").RootElement,
            new AgentContext { WorkFolder = _dir, Permission = "Auto" }, CancellationToken.None);

        result.Success.Should().BeTrue(result.Output);
        result.Output.Should().Contain("Line 8: TODO");
    }

    [Fact]
    public async Task DiffReview_OutsideAGitRepository_FailsInsteadOfReportingNoChanges()
    {
        var result = await new CodeReviewTool().ExecuteAsync(
            JsonDocument.Parse("""{"action":"diff_review"}""").RootElement,
            new AgentContext { WorkFolder = _dir, Permission = "Auto" }, CancellationToken.None);

        result.Success.Should().BeFalse(result.Output);
    }
}
