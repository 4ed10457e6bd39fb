/*
 * Exercises the agent tools end to end against a throwaway work folder. Each test builds an
 * AgentContext that points at a fresh temp directory and runs tools through ExecuteAsync with JSON
 * arguments parsed inline. It then checks the returned Success and Output, plus the state files
 * the tools leave under the folder's .ax subdirectory. Tools in one test share one context, so
 * later calls see what earlier ones wrote, and the call order inside each test matters.
 */
using System.Text.Json;
using FluentAssertions;
using TortaRio.Services.Agent;
using Xunit;

namespace TortaRio.Tests.Services;

public class AgentParityToolsTests
{
    [Fact]
    public async Task TaskBoardTools_CreateUpdateOutputAndGet_ShouldRoundTrip()
    {
        // A Guid in "N" format (32 hex digits, no hyphens) makes the folder name unique, so tests
        // running in parallel never share task or state files.
        var workDir = Path.Combine(Path.GetTempPath(), "ax-task-board-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workDir);
        try
        {
            // The same context object is passed to all four task tools, so they read and write one
            // board under WorkFolder.
            var context = new AgentContext
            {
                WorkFolder = workDir,
                Permission = "Auto",
                OperationMode = "external",
            };

            var create = new TaskCreateTool();
            var update = new TaskUpdateTool();
            var output = new TaskOutputTool();
            var get = new TaskGetTool();

            // In a fresh folder the first task is expected to be numbered 1, which is why the
            // later update, output and get calls can hard-code id 1.
            var created = await create.ExecuteAsync(
                JsonDocument.Parse("{\"title\":\"Implement parity\",\"priority\":\"high\"}").RootElement,
                context);
            created.Success.Should().BeTrue();
            created.Output.Should().Contain("#1");

            var updated = await update.ExecuteAsync(
                JsonDocument.Parse("{\"id\":1,\"status\":\"in_progress\"}").RootElement,
                context);
            updated.Success.Should().BeTrue();
            updated.Output.Should().Contain("in_progress");

            // Output is attached by id with append set. The get call below only checks that this
            // text is present, not how it was merged with earlier output.
            var outResult = await output.ExecuteAsync(
                JsonDocument.Parse("{\"id\":1,\"output\":\"step-1 done\",\"append\":true}").RootElement,
                context);
            outResult.Success.Should().BeTrue();

            // Reading the task back through a separate tool instance checks that the title and
            // output reach get through shared storage rather than through one tool object.
            var loaded = await get.ExecuteAsync(
                JsonDocument.Parse("{\"id\":1}").RootElement,
                context);
            loaded.Success.Should().BeTrue();
            loaded.Output.Should().Contain("Implement parity");
            loaded.Output.Should().Contain("step-1 done");
        }
        finally
        {
            // Deletion errors are swallowed because an exception thrown from finally would replace
            // any assertion failure from the try block and hide the real cause.
            try
            {
                if (Directory.Exists(workDir))
                    Directory.Delete(workDir, recursive: true);
            }
            catch
            {
                // ignored
            }
        }
    }

    [Fact]
    public async Task TodoWriteTool_AddListDone_ShouldTrackMarkdownChecklist()
    {
        var workDir = Path.Combine(Path.GetTempPath(), "ax-todo-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workDir);
        try
        {
            var context = new AgentContext { WorkFolder = workDir, Permission = "Auto", OperationMode = "external" };
            var tool = new TodoWriteTool();

            var add = await tool.ExecuteAsync(
                JsonDocument.Parse("{\"action\":\"add\",\"text\":\"Check permissions\"}").RootElement,
                context);
            add.Success.Should().BeTrue();

            var list = await tool.ExecuteAsync(
                JsonDocument.Parse("{\"action\":\"list\"}").RootElement,
                context);
            list.Success.Should().BeTrue();
            list.Output.Should().Contain("Check permissions");

            // The index is zero-based here: 0 targets the single item added above. Only Success is
            // asserted, and the item's checked state is not read back.
            var done = await tool.ExecuteAsync(
                JsonDocument.Parse("{\"action\":\"done\",\"index\":0}").RootElement,
                context);
            done.Success.Should().BeTrue();
        }
        finally
        {
            try
            {
                if (Directory.Exists(workDir))
                    Directory.Delete(workDir, recursive: true);
            }
            catch
            {
                // ignored
            }
        }
    }

    [Fact]
    public async Task PlanModeTools_EnterThenExit_ShouldToggleStateFile()
    {
        var workDir = Path.Combine(Path.GetTempPath(), "ax-plan-mode-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workDir);
        try
        {
            var context = new AgentContext { WorkFolder = workDir, Permission = "Auto", OperationMode = "external" };
            var enter = new EnterPlanModeTool();
            var exit = new ExitPlanModeTool();
            // Plan mode is detected purely by this marker file under .ax. Enter must create it and
            // exit must remove it.
            var statePath = Path.Combine(workDir, ".ax", "plan_mode.state");

            var entered = await enter.ExecuteAsync(JsonDocument.Parse("{}").RootElement, context);
            entered.Success.Should().BeTrue();
            File.Exists(statePath).Should().BeTrue();

            // Exit runs after enter on the same context, and the file's absence afterwards is the
            // proof that the mode was left.
            var exited = await exit.ExecuteAsync(JsonDocument.Parse("{}").RootElement, context);
            exited.Success.Should().BeTrue();
            File.Exists(statePath).Should().BeFalse();
        }
        finally
        {
            try
            {
                if (Directory.Exists(workDir))
                    Directory.Delete(workDir, recursive: true);
            }
            catch
            {
                // ignored
            }
        }
    }

    [Fact]
    public async Task WorktreeTeamCronTools_ShouldPersistState()
    {
        var workDir = Path.Combine(Path.GetTempPath(), "ax-worktree-team-cron-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workDir);
        try
        {
            var context = new AgentContext { WorkFolder = workDir, Permission = "Auto", OperationMode = "external" };

            var enterWorktree = new EnterWorktreeTool();
            var exitWorktree = new ExitWorktreeTool();
            // Entering a worktree changes context.WorkFolder in place to the subfolder feature/a,
            // with create set so it is made, and writes worktree_state.json in the original
            // folder's .ax directory.
            var entered = await enterWorktree.ExecuteAsync(
                JsonDocument.Parse("{\"path\":\"feature/a\",\"create\":true}").RootElement,
                context);
            entered.Success.Should().BeTrue();
            File.Exists(Path.Combine(workDir, ".ax", "worktree_state.json")).Should().BeTrue();
            // Backslashes are turned into slashes so the suffix check also passes on Windows
            // paths.
            context.WorkFolder.Replace('\\', '/').Should().EndWith("/feature/a");

            var write = new FileWriteTool();
            // This overload takes a CancellationToken. The relative path notes.txt resolves
            // against the switched WorkFolder, so the file must land in feature/a rather than in
            // the root.
            var writeInWorktree = await write.ExecuteAsync(
                JsonDocument.Parse("{\"path\":\"notes.txt\",\"content\":\"worktree-content\"}").RootElement,
                context,
                CancellationToken.None);
            writeInWorktree.Success.Should().BeTrue();
            File.Exists(Path.Combine(workDir, "feature", "a", "notes.txt")).Should().BeTrue();

            var exited = await exitWorktree.ExecuteAsync(JsonDocument.Parse("{}").RootElement, context);
            exited.Success.Should().BeTrue();
            // GetFullPath on both sides normalises separators and relative segments, so exit must
            // restore exactly the root folder.
            Path.GetFullPath(context.WorkFolder).Should().Be(Path.GetFullPath(workDir));

            // Team and schedule tools run only after the worktree is exited, so their .ax files
            // are expected in the root folder.
            var teamCreate = new TeamCreateTool();
            var teamDelete = new TeamDeleteTool();
            var teamCreated = await teamCreate.ExecuteAsync(
                JsonDocument.Parse("{\"name\":\"worker-1\",\"role\":\"worker\"}").RootElement,
                context);
            teamCreated.Success.Should().BeTrue();
            var teamFile = Path.Combine(workDir, ".ax", "team.json");
            File.Exists(teamFile).Should().BeTrue();
            // The raw JSON is read to confirm that the member's name was written to disk, not just
            // echoed in the tool output.
            var teamJson = await File.ReadAllTextAsync(teamFile);
            teamJson.Should().Contain("worker-1");
            var teamDeleted = await teamDelete.ExecuteAsync(
                JsonDocument.Parse("{\"name\":\"worker-1\"}").RootElement,
                context);
            teamDeleted.Success.Should().BeTrue();

            var cronCreate = new CronCreateTool();
            var cronList = new CronListTool();
            var cronDelete = new CronDeleteTool();
            // The schedule text is passed through as given. The test only needs the entry to show
            // up by name in the list and then be deletable by that same name.
            var cronCreated = await cronCreate.ExecuteAsync(
                JsonDocument.Parse("{\"name\":\"nightly\",\"schedule\":\"daily 02:00\",\"command\":\"build\"}").RootElement,
                context);
            cronCreated.Success.Should().BeTrue();
            var listed = await cronList.ExecuteAsync(JsonDocument.Parse("{}").RootElement, context);
            listed.Success.Should().BeTrue();
            listed.Output.Should().Contain("nightly");
            var cronDeleted = await cronDelete.ExecuteAsync(
                JsonDocument.Parse("{\"name\":\"nightly\"}").RootElement,
                context);
            cronDeleted.Success.Should().BeTrue();
        }
        finally
        {
            try
            {
                if (Directory.Exists(workDir))
                    Directory.Delete(workDir, recursive: true);
            }
            catch
            {
                // ignored
            }
        }
    }

    [Fact]
    [Trait("Suite", "ParityBenchmark")]
    public void ToolRegistry_CreateDefault_ContainsCoreAgenticLoopTools()
    {
        // The registry is disposable, hence using var. CreateDefault builds the full set of tools
        // that the test checks against.
        using var registry = ToolRegistry.CreateDefault();
        // 핵심 도구 목록 — 코드가 늘어나도 이 목록만큼은 반드시 유지되어야 함.
        var requiredCoreTools = new[]
        {
            // 읽기/검색
            "file_read", "file_write", "file_edit", "glob", "grep", "process",
            // 검증
            "git_tool", "build_run", "test_loop",
            // 멀티 에이전트 — spawn_agent / wait_agents
            "spawn_agent", "wait_agents",
            // 작업 추적 — todo_write / task_*
            "todo_write", "task_create", "task_update", "task_output",
            // 안전망 — checkpoint / diff_preview
            "checkpoint", "diff_preview",
            // 다음 단계 UX — suggest_actions
            "suggest_actions",
            // 도구 자기탐색/메타 — tool_search / skill_manager
            "tool_search", "skill_manager",
        };

        // Names are compared case-insensitively, so only a missing tool fails the test, not a
        // change of letter case.
        var toolNames = registry.All.Select(t => t.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Each name is asserted on its own, so a failure message names the exact tool that is
        // missing.
        foreach (var expected in requiredCoreTools)
        {
            toolNames.Should().Contain(expected);
        }
    }

    [Fact]
    public async Task GitTool_Commit_ShouldNotReturnLegacyDisabledMessage()
    {
        var workDir = Path.Combine(Path.GetTempPath(), "ax-git-commit-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workDir);
        // Only an empty .git directory is created, with no repository content inside it.
        Directory.CreateDirectory(Path.Combine(workDir, ".git"));
        try
        {
            var context = new AgentContext
            {
                WorkFolder = workDir,
                Permission = "Auto",
                OperationMode = "external",
            };

            var tool = new GitTool();
            // Success is never asserted, so the commit may succeed or fail. The test pins only
            // that the output contains neither phrase of the disabled-feature notice named in the
            // test.
            var result = await tool.ExecuteAsync(
                JsonDocument.Parse("{\"action\":\"commit\",\"args\":\"테스트 커밋 메시지\"}").RootElement,
                context,
                CancellationToken.None);

            result.Output.Should().NotContain("비활성 상태");
            result.Output.Should().NotContain("향후 버전에서 활성화");
        }
        finally
        {
            try
            {
                if (Directory.Exists(workDir))
                    Directory.Delete(workDir, recursive: true);
            }
            catch
            {
                // ignored
            }
        }
    }

    [Fact]
    public async Task CronCreate_OnUnreadableCronFile_LeavesTheFileAsItWas()
    {
        var workDir = Directory.CreateTempSubdirectory("ax-cron-broken-").FullName;
        try
        {
            var cronFile = Path.Combine(workDir, ".ax", "cron.json");
            Directory.CreateDirectory(Path.GetDirectoryName(cronFile)!);
            const string partlyWritten = "[{\"id\":\"a1\",\"name\":\"nightly\",\"schedule\":\"daily 02:00\"";
            File.WriteAllText(cronFile, partlyWritten);
            var context = new AgentContext { WorkFolder = workDir, Permission = "Auto", OperationMode = "external" };

            var create = () => new CronCreateTool().ExecuteAsync(
                JsonDocument.Parse("{\"name\":\"weekly\",\"schedule\":\"mon 09:00\",\"command\":\"report\"}").RootElement, context);

            await create.Should().ThrowAsync<JsonException>();
            File.ReadAllText(cronFile).Should().Be(partlyWritten);
        }
        finally
        {
            try { Directory.Delete(workDir, true); } catch (IOException) { }
        }
    }

    [Fact]
    public async Task TaskAndTeamTools_UnreadableBoardFile_ShouldFailAndKeepTheFile()
    {
        var workDir = Path.Combine(Path.GetTempPath(), "ax-board-broken-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(workDir, ".ax"));
        try
        {
            var context = new AgentContext { WorkFolder = workDir, Permission = "Auto", OperationMode = "external" };
            var taskFile = Path.Combine(workDir, ".ax", "taskboard.json");
            var teamFile = Path.Combine(workDir, ".ax", "team.json");
            const string broken = "[{\"id\":1,\"title\":\"kept\"";
            File.WriteAllText(taskFile, broken);
            File.WriteAllText(teamFile, broken);

            (await new TaskCreateTool().ExecuteAsync(JsonDocument.Parse("{\"title\":\"new\"}").RootElement, context))
                .Success.Should().BeFalse();
            (await new TeamCreateTool().ExecuteAsync(JsonDocument.Parse("{\"name\":\"worker-2\"}").RootElement, context))
                .Success.Should().BeFalse();
            File.ReadAllText(taskFile).Should().Be(broken);
            File.ReadAllText(teamFile).Should().Be(broken);

            // An id sent as a string is a failed result, not an exception.
            (await new TaskGetTool().ExecuteAsync(JsonDocument.Parse("{\"id\":\"1\"}").RootElement, context))
                .Success.Should().BeFalse();
        }
        finally
        {
            try { Directory.Delete(workDir, recursive: true); } catch { }
        }
    }
}
