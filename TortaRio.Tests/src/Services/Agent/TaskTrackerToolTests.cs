/*
 * task_tracker's scan over a throwaway work folder.
 */
using System.Text.Json;
using FluentAssertions;
using TortaRio.Services.Agent;
using Xunit;

namespace TortaRio.Tests.Services.Agent;

public sealed class TaskTrackerToolTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("tortario-tasks-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    [Fact]
    public async Task Scan_FindsMarkersUnderFoldersNamedLikeBin_AndNotInsideIdentifiers()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "cabinet"));
        File.WriteAllText(Path.Combine(_dir, "cabinet", "notes.cs"), "int x = 1; // TODO: rename x\n");
        File.WriteAllText(Path.Combine(_dir, "util.cs"), "var debug = todoList.Count;\n");

        var result = await new TaskTrackerTool().ExecuteAsync(
            JsonDocument.Parse("""{"action":"scan"}""").RootElement,
            new AgentContext { WorkFolder = _dir }, CancellationToken.None);

        result.Success.Should().BeTrue(result.Output);
        result.Output.Should().Contain("rename x");
        result.Output.Should().NotContain("util.cs");
    }
}
