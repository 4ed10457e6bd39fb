/*
 * Drives the agent loop end to end against a local HTTP server that plays back scripted model
 * replies, one per request, and then checks the emitted events and the final answer. Each test
 * queues JSON replies built by BuildToolCallResponse or BuildTextResponse. It starts a
 * FakeOllamaServer on a free loopback port, points settings from BuildLoopSettings at it, and
 * wires LlmService, the default ToolRegistry and AgentLoopService together. Events are collected
 * through EventOccurred before RunAsync is awaited, so the assertions see every event of the run.
 * Tests that touch files or scripts work in a fresh temp folder that a finally block removes.
 */
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.Services.Agent;
using FluentAssertions;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

namespace TortaRio.Tests.Services;

/// <summary>
/// The trait lets a test runner select or skip this whole suite by the ParityBenchmark name.
/// </summary>
[Trait("Suite", "ParityBenchmark")]
public class AgentLoopE2ETests
{
    /// <summary>
    /// Two replies are scripted: the first asks for math_eval on 1+2 and the second is plain text.
    /// The loop must run the tool between the two model requests and then finish with the text.
    /// </summary>
    [Fact]
    public async Task RunAsync_ExecutesToolCall_AndCompletesWithFinalText()
    {
        var responses = new Queue<string>(new[]
        {
            BuildToolCallResponse(
                "math_eval",
                new { expression = "1+2" },
                "계산 중"),
            BuildTextResponse("최종 답변: 3")
        });

        using var server = new FakeOllamaServer(responses);
        var settings = BuildLoopSettings(server.Endpoint);
        using var llm = new LlmService(settings);
        using var tools = ToolRegistry.CreateDefault();
        // ActiveTab is set at construction; each test picks Chat or Code for its scenario.
        var loop = new AgentLoopService(llm, tools, settings) { ActiveTab = "Chat" };

        var events = new List<AgentEvent>();
        // The handler is attached before RunAsync because a .NET event only reaches handlers that
        // are subscribed when it is raised, so earlier events would be lost.
        loop.EventOccurred += evt => events.Add(evt);

        var result = await loop.RunAsync(new List<ChatMessage>
        {
            new() { Role = "user", Content = "1+2 계산해줘" }
        });

        result.Should().Contain("3");
        events.Should().Contain(e => e.Type == AgentEventType.ToolCall && e.ToolName == "math_eval");
        // Success must be true, so math_eval has to have evaluated the expression without error.
        events.Should().Contain(e => e.Type == AgentEventType.ToolResult && e.ToolName == "math_eval" && e.Success);
        events.Should().Contain(e => e.Type == AgentEventType.Completed);
    }

    /// <summary>
    /// The first reply names a tool the test expects the default registry to lack. The loop must
    /// report an Error event tagged with that name and go on to the second reply rather than stop.
    /// </summary>
    [Fact]
    public async Task RunAsync_UnknownTool_RecoversAndCompletes()
    {
        var responses = new Queue<string>(new[]
        {
            BuildToolCallResponse(
                "UnknownTool",
                new { path = "x.txt" },
                "unknown tool call"),
            BuildTextResponse("알 수 없는 도구를 정정하고 완료했습니다.")
        });

        using var server = new FakeOllamaServer(responses);
        var settings = BuildLoopSettings(server.Endpoint);
        using var llm = new LlmService(settings);
        using var tools = ToolRegistry.CreateDefault();
        var loop = new AgentLoopService(llm, tools, settings) { ActiveTab = "Chat" };

        var events = new List<AgentEvent>();
        loop.EventOccurred += evt => events.Add(evt);

        var result = await loop.RunAsync(new List<ChatMessage>
        {
            new() { Role = "user", Content = "테스트 작업" }
        });

        result.Should().Contain("완료");
        events.Should().Contain(e => e.Type == AgentEventType.Error && e.ToolName == "UnknownTool");
        events.Should().Contain(e => e.Type == AgentEventType.Completed);
    }

    [Fact]
    public async Task RunAsync_PlanModeAlways_EmitsPlanningThenExecutesTool()
    {
        // The queue assumes the planning request comes first under plan mode always, so three
        // replies are scripted: the plan text, the tool call, then the final text.
        var responses = new Queue<string>(new[]
        {
            BuildTextOnlyResponse("1. math_eval 도구로 계산\n2. 결과를 검증하고 보고"),
            BuildToolCallResponse(
                "math_eval",
                new { expression = "10/2" },
                "계획 실행"),
            BuildTextResponse("완료: 결과는 5")
        });

        using var server = new FakeOllamaServer(responses);
        var settings = BuildLoopSettings(server.Endpoint);
        // Plan mode is switched on after BuildLoopSettings returns, overriding its default of off,
        // and before the services are built.
        settings.Settings.Llm.PlanMode = "always";
        using var llm = new LlmService(settings);
        using var tools = ToolRegistry.CreateDefault();
        var loop = new AgentLoopService(llm, tools, settings) { ActiveTab = "Chat" };

        var events = new List<AgentEvent>();
        loop.EventOccurred += evt => events.Add(evt);

        var result = await loop.RunAsync(new List<ChatMessage>
        {
            new() { Role = "user", Content = "10/2 계산해줘" }
        });

        result.Should().Contain("5");
        // Three or more requests means the planning text, the tool call and the final text each
        // took one request. Once the queue is drained the server keeps repeating the last reply,
        // so any extra request still gets an answer.
        server.RequestCount.Should().BeGreaterThanOrEqualTo(3);
        events.Should().Contain(e => e.Type == AgentEventType.ToolCall && e.ToolName == "math_eval");
        events.Should().Contain(e => e.Type == AgentEventType.Completed);
    }

    [Fact]
    public async Task RunAsync_AskPermissionDenied_EmitsPermissionEvents_AndCompletes()
    {
        // With Ask as the default permission the file_write call needs approval, and the callback
        // below refuses every request. The loop must still consume the second reply and finish.
        var responses = new Queue<string>(new[]
        {
            BuildToolCallResponse(
                "file_write",
                new { file_path = "deny-test.txt", content = "x" },
                "파일 작성 시도"),
            BuildTextResponse("권한 거부를 확인하고 완료했습니다.")
        });

        using var server = new FakeOllamaServer(responses);
        var settings = BuildLoopSettings(server.Endpoint);
        settings.Settings.Llm.DefaultAgentPermission = "Ask";
        using var llm = new LlmService(settings);
        using var tools = ToolRegistry.CreateDefault();
        var loop = new AgentLoopService(llm, tools, settings) { ActiveTab = "Chat" };
        // Both callback arguments are ignored, and the already completed false task refuses at
        // once without waiting on anyone.
        loop.AskPermissionCallback = (_, _) => Task.FromResult(false);

        var events = new List<AgentEvent>();
        loop.EventOccurred += evt => events.Add(evt);

        var result = await loop.RunAsync(new List<ChatMessage>
        {
            new() { Role = "user", Content = "파일을 저장해줘" }
        });

        result.Should().Contain("완료");
        // A PermissionRequest for file_write shows that the approval step was reached before the
        // refusal.
        events.Should().Contain(e => e.Type == AgentEventType.PermissionRequest && e.ToolName == "file_write");
        // 실환경 ExecutionPolicy 동작에 따라 denied(error)로 분류될 수 있으므로 둘 다 허용한다.
        events.Should().Contain(e =>
            (e.Type == AgentEventType.PermissionDenied || e.Type == AgentEventType.Error) &&
            e.ToolName == "file_write");
        events.Should().Contain(e => e.Type == AgentEventType.Completed);
    }

    [Fact]
    public async Task RunAsync_PreHookInputMutation_ChangesToolArguments()
    {
        // A Guid-suffixed folder keeps concurrent or repeated runs from sharing the hook script.
        var tempDir = Path.Combine(Path.GetTempPath(), "tortario-hook-e2e-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);
        var scriptPath = Path.Combine(tempDir, "mutate_math.cmd");
        try
        {
            // The script prints one JSON line whose updatedInput replaces the expression with 2+3.
            // Writing without a byte-order mark keeps @echo as the very first bytes of the file.
            await File.WriteAllTextAsync(
                scriptPath,
                "@echo {\"updatedInput\":{\"expression\":\"2+3\"},\"message\":\"hook applied\"}",
                new System.Text.UTF8Encoding(false));

        // The model asks for 1+1, which would give 2. Only if the pre hook rewrites the input does
        // the tool see 2+3 and report 5.
        var responses = new Queue<string>(new[]
        {
            BuildToolCallResponse(
                "math_eval",
                new { expression = "1+1" },
                "hook test"),
            BuildTextResponse("최종 완료")
        });

        using var server = new FakeOllamaServer(responses);
        var settings = BuildLoopSettings(server.Endpoint);
        // BuildLoopSettings turns hooks off, so hooks and input mutation are both switched on
        // here.
        settings.Settings.Llm.EnableToolHooks = true;
        settings.Settings.Llm.EnableHookInputMutation = true;
        // A single enabled pre hook is bound to math_eval and runs the script written above.
        settings.Settings.Llm.AgentHooks = new List<AgentHookEntry>
        {
            new()
            {
                Name = "mutate-math",
                ToolName = "math_eval",
                Timing = "pre",
                ScriptPath = scriptPath,
                Enabled = true
            }
        };
        using var llm = new LlmService(settings);
        using var tools = ToolRegistry.CreateDefault();
        var loop = new AgentLoopService(llm, tools, settings) { ActiveTab = "Chat" };

        var events = new List<AgentEvent>();
        loop.EventOccurred += evt => events.Add(evt);

        var result = await loop.RunAsync(new List<ChatMessage>
        {
            new() { Role = "user", Content = "1+1 계산" }
        });

        result.Should().Contain("완료");
        events.Should().Contain(e => e.Type == AgentEventType.HookResult && e.Success);
        // A summary showing Result: 5 rather than 2 proves the arguments were replaced, not merely
        // that the hook ran.
        events.Should().Contain(e => e.Type == AgentEventType.ToolResult &&
                                     e.ToolName == "math_eval" &&
                                     e.Summary.Contains("Result: 5", StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            try
            {
                if (Directory.Exists(tempDir))
                    Directory.Delete(tempDir, true);
            }
            catch
            {
                // best effort cleanup
            }
        }
    }

    [Fact]
    public async Task RunAsync_DisallowedTool_ByRuntimePolicy_EmitsPolicyRecoveryError()
    {
        var responses = new Queue<string>(new[]
        {
            BuildToolCallResponse(
                "file_read",
                new { file_path = "README.md" },
                "disallowed tool call"),
            BuildTextResponse("정책 위반 복구 후 종료")
        });

        using var server = new FakeOllamaServer(responses);
        var settings = BuildLoopSettings(server.Endpoint);
        using var llm = new LlmService(settings);
        using var tools = ToolRegistry.CreateDefault();
        var loop = new AgentLoopService(llm, tools, settings) { ActiveTab = "Code" };

        var events = new List<AgentEvent>();
        loop.EventOccurred += evt => events.Add(evt);

        // A system message in the runtime-policy format lists math_eval as the only allowed tool,
        // so the file_read call in the first reply falls outside that list.
        var result = await loop.RunAsync(new List<ChatMessage>
        {
            new()
            {
                Role = "system",
                Content = "[Skill Runtime Policy]\n- allowed_tools: math_eval"
            },
            new() { Role = "user", Content = "파일 읽기" }
        });

        result.Should().Contain("종료");
        // The summary must carry the policy's disallowed-tool wording, which tells this rejection
        // apart from the unknown-tool case.
        events.Should().Contain(e =>
            e.Type == AgentEventType.Error &&
            e.ToolName == "file_read" &&
            e.Summary.Contains("허용되지 않은 도구", StringComparison.OrdinalIgnoreCase));
        events.Should().Contain(e => e.Type == AgentEventType.Completed);
    }

    [Fact]
    public async Task RunAsync_HookFilters_ExecuteOnlyMatchingHookForToolAndTiming()
    {
        var tempDir = Path.Combine(Path.GetTempPath(), "tortario-hook-filter-e2e-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);
        // Each script prints its own message, so the two hooks' runs can be told apart.
        var hookAScript = Path.Combine(tempDir, "hook_a.cmd");
        var hookBScript = Path.Combine(tempDir, "hook_b.cmd");
        try
        {
            await File.WriteAllTextAsync(
                hookAScript,
                "@echo {\"message\":\"hook-a hit\"}",
                new System.Text.UTF8Encoding(false));
            await File.WriteAllTextAsync(
                hookBScript,
                "@echo {\"message\":\"hook-b hit\"}",
                new System.Text.UTF8Encoding(false));

            var responses = new Queue<string>(new[]
            {
                BuildToolCallResponse(
                    "math_eval",
                    new { expression = "2+2" },
                    "hook filter test"),
                BuildTextResponse("완료")
            });

            using var server = new FakeOllamaServer(responses);
            var settings = BuildLoopSettings(server.Endpoint);
            settings.Settings.Llm.EnableToolHooks = true;
            // Both hooks match math_eval at pre timing, so on tool and timing alone both would
            // qualify.
            settings.Settings.Llm.AgentHooks = new List<AgentHookEntry>
            {
                new()
                {
                    Name = "hook-a",
                    ToolName = "math_eval",
                    Timing = "pre",
                    ScriptPath = hookAScript,
                    Enabled = true
                },
                new()
                {
                    Name = "hook-b",
                    ToolName = "math_eval",
                    Timing = "pre",
                    ScriptPath = hookBScript,
                    Enabled = true
                }
            };
            using var llm = new LlmService(settings);
            using var tools = ToolRegistry.CreateDefault();
            var loop = new AgentLoopService(llm, tools, settings) { ActiveTab = "Code" };

            var events = new List<AgentEvent>();
            loop.EventOccurred += evt => events.Add(evt);

            var result = await loop.RunAsync(new List<ChatMessage>
            {
                new()
                {
                    // Each hook_filters entry reads name@timing@tool. This one admits only hook-a
                    // for pre math_eval and leaves hook-b out, even though hook-b's settings
                    // match.
                    Role = "system",
                    Content = "[Skill Runtime Policy]\n- allowed_tools: math_eval\n- hook_filters: hook-a@pre@math_eval"
                },
                new() { Role = "user", Content = "2+2 계산" }
            });

            result.Should().Contain("완료");
            events.Should().Contain(e =>
                e.Type == AgentEventType.HookResult &&
                e.Summary.Contains("[Hook:hook-a]", StringComparison.OrdinalIgnoreCase));
            // The negative check is the key one: once a filter is given, matching on tool and
            // timing alone must not be enough for hook-b to run.
            events.Should().NotContain(e =>
                e.Type == AgentEventType.HookResult &&
                e.Summary.Contains("[Hook:hook-b]", StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            try
            {
                if (Directory.Exists(tempDir))
                    Directory.Delete(tempDir, true);
            }
            catch
            {
                // best effort cleanup
            }
        }
    }

    [Fact]
    public async Task RunAsync_TaskCreateAlias_ResolvesAndExecutes()
    {
        var tempDir = Path.Combine(Path.GetTempPath(), "tortario-task-alias-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);
        try
        {
            // TaskCreate is the name the model sends, and the events are expected under the
            // resolved name task_create.
            var responses = new Queue<string>(new[]
            {
                BuildToolCallResponse(
                    "TaskCreate",
                    new { subject = "Alias task", priority = "high" },
                    "task alias"),
                BuildTextResponse("완료")
            });

            using var server = new FakeOllamaServer(responses);
            var settings = BuildLoopSettings(server.Endpoint);
            // WorkFolder points the tools at the temp folder, so any files they write land there
            // and are removed in finally.
            settings.Settings.Llm.WorkFolder = tempDir;
            using var llm = new LlmService(settings);
            using var tools = ToolRegistry.CreateDefault();
            var loop = new AgentLoopService(llm, tools, settings) { ActiveTab = "Code" };

            var events = new List<AgentEvent>();
            loop.EventOccurred += evt => events.Add(evt);

            var result = await loop.RunAsync(new List<ChatMessage>
            {
                new() { Role = "user", Content = "task create alias" }
            });

            result.Should().Contain("완료");
            // The ToolCall event reports the resolved name, not the one the model used.
            events.Should().Contain(e => e.Type == AgentEventType.ToolCall && e.ToolName == "task_create");
            events.Should().Contain(e => e.Type == AgentEventType.ToolResult && e.ToolName == "task_create" && e.Success);
        }
        finally
        {
            try
            {
                if (Directory.Exists(tempDir))
                    Directory.Delete(tempDir, true);
            }
            catch
            {
                // best effort cleanup
            }
        }
    }

    [Fact]
    public async Task RunAsync_EnterPlanModeAlias_ResolvesAndExecutes()
    {
        var tempDir = Path.Combine(Path.GetTempPath(), "tortario-plan-alias-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);
        try
        {
            // EnterPlanMode with empty arguments is expected to resolve to enter_plan_mode.
            var responses = new Queue<string>(new[]
            {
                BuildToolCallResponse(
                    "EnterPlanMode",
                    new { },
                    "plan alias"),
                BuildTextResponse("?꾨즺")
            });

            using var server = new FakeOllamaServer(responses);
            var settings = BuildLoopSettings(server.Endpoint);
            settings.Settings.Llm.WorkFolder = tempDir;
            using var llm = new LlmService(settings);
            using var tools = ToolRegistry.CreateDefault();
            var loop = new AgentLoopService(llm, tools, settings) { ActiveTab = "Code" };

            var events = new List<AgentEvent>();
            loop.EventOccurred += evt => events.Add(evt);

            var result = await loop.RunAsync(new List<ChatMessage>
            {
                new() { Role = "user", Content = "enter plan mode alias" }
            });

            // The result check reuses the exact text of the scripted final reply.
            result.Should().Contain("?꾨즺");
            events.Should().Contain(e => e.Type == AgentEventType.ToolCall && e.ToolName == "enter_plan_mode");
            events.Should().Contain(e => e.Type == AgentEventType.ToolResult && e.ToolName == "enter_plan_mode" && e.Success);
        }
        finally
        {
            try
            {
                if (Directory.Exists(tempDir))
                    Directory.Delete(tempDir, true);
            }
            catch
            {
                // best effort cleanup
            }
        }
    }

    [Fact]
    public async Task RunAsync_WorktreeState_PersistsAcrossRuns()
    {
        var tempDir = Path.Combine(Path.GetTempPath(), "tortario-worktree-persist-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);
        try
        {
            // In the first run the model enters worktree wt1 with auto_create set.
            var enterResponses = new Queue<string>(new[]
            {
                BuildToolCallResponse(
                    "EnterWorktree",
                    new { name = "wt1", auto_create = true },
                    "enter worktree"),
                BuildTextResponse("done-1")
            });

            // Each run gets its own server, settings, services and loop inside a using block. The
            // second run therefore shares nothing built here with the first except the WorkFolder
            // path.
            using (var enterServer = new FakeOllamaServer(enterResponses))
            {
                var enterSettings = BuildLoopSettings(enterServer.Endpoint);
                enterSettings.Settings.Llm.WorkFolder = tempDir;
                // Auto file permission is set because this test gives no permission callback.
                enterSettings.Settings.Llm.FilePermission = "Auto";
                using var enterLlm = new LlmService(enterSettings);
                using var enterTools = ToolRegistry.CreateDefault();
                var enterLoop = new AgentLoopService(enterLlm, enterTools, enterSettings) { ActiveTab = "Code" };

                var first = await enterLoop.RunAsync(new List<ChatMessage>
                {
                    new() { Role = "user", Content = "enter worktree now" }
                });
                first.Should().Contain("done-1");
            }

            // The second run creates a task without naming a worktree, and the taskboard path
            // checked at the end shows where it went.
            var writeResponses = new Queue<string>(new[]
            {
                BuildToolCallResponse(
                    "TaskCreate",
                    new { subject = "persisted-task", priority = "high" },
                    "create task in persisted worktree"),
                BuildTextResponse("done-2")
            });

            using (var writeServer = new FakeOllamaServer(writeResponses))
            {
                var writeSettings = BuildLoopSettings(writeServer.Endpoint);
                writeSettings.Settings.Llm.WorkFolder = tempDir;
                writeSettings.Settings.Llm.FilePermission = "Auto";
                using var writeLlm = new LlmService(writeSettings);
                using var writeTools = ToolRegistry.CreateDefault();
                var writeLoop = new AgentLoopService(writeLlm, writeTools, writeSettings) { ActiveTab = "Code" };

                var second = await writeLoop.RunAsync(new List<ChatMessage>
                {
                    new() { Role = "user", Content = "write file in active worktree" }
                });
                second.Should().Contain("done-2");
            }

            // The taskboard sits under wt1 rather than directly in the work folder. So the second
            // loop must have picked up the worktree chosen in the first run, carried across the
            // two runs.
            File.Exists(Path.Combine(tempDir, "wt1", ".ax", "taskboard.json")).Should().BeTrue();
        }
        finally
        {
            try
            {
                if (Directory.Exists(tempDir))
                    Directory.Delete(tempDir, true);
            }
            catch
            {
                // best effort cleanup
            }
        }
    }

    [Fact]
    public async Task RunAsync_CodeSetting_DisablesPlanModeTools()
    {
        var tempDir = Path.Combine(Path.GetTempPath(), "tortario-disable-plan-tool-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);
        try
        {
            var responses = new Queue<string>(new[]
            {
                BuildToolCallResponse(
                    "EnterPlanMode",
                    new { },
                    "attempt disabled tool"),
                BuildTextResponse("done")
            });

            using var server = new FakeOllamaServer(responses);
            var settings = BuildLoopSettings(server.Endpoint);
            settings.Settings.Llm.WorkFolder = tempDir;
            // This disables the plan-mode tools for Code, so the same EnterPlanMode call that
            // resolves in the alias test must now fail.
            settings.Settings.Llm.Code.EnablePlanModeTools = false;
            using var llm = new LlmService(settings);
            using var tools = ToolRegistry.CreateDefault();
            var loop = new AgentLoopService(llm, tools, settings) { ActiveTab = "Code" };

            var events = new List<AgentEvent>();
            loop.EventOccurred += evt => events.Add(evt);

            var result = await loop.RunAsync(new List<ChatMessage>
            {
                new() { Role = "user", Content = "run plan mode tool" }
            });

            result.Should().Contain("done");
            // The Error carries the name as the model sent it, EnterPlanMode, unlike the alias
            // test, where events use enter_plan_mode.
            events.Should().Contain(e =>
                e.Type == AgentEventType.Error &&
                e.ToolName == "EnterPlanMode");
        }
        finally
        {
            try
            {
                if (Directory.Exists(tempDir))
                    Directory.Delete(tempDir, true);
            }
            catch
            {
                // best effort cleanup
            }
        }
    }

    [Fact]
    public async Task RunAsync_MixedRecovery_UnknownToolAndPermissionDenied_TerminatesSafely()
    {
        // Three tool calls come in a row before the final text: an unknown tool, a write the
        // callback refuses, then math_eval on 6*7, which should give 42.
        var responses = new Queue<string>(new[]
        {
            BuildToolCallResponse(
                "UnknownTool",
                new { path = "x.txt" },
                "unknown tool call"),
            BuildToolCallResponse(
                "file_write",
                new { file_path = "deny-test.txt", content = "x" },
                "permission required"),
            BuildToolCallResponse(
                "math_eval",
                new { expression = "6*7" },
                "fallback to safe tool"),
            BuildTextResponse("복구 완료: 결과 42")
        });

        using var server = new FakeOllamaServer(responses);
        var settings = BuildLoopSettings(server.Endpoint);
        settings.Settings.Llm.DefaultAgentPermission = "Ask";
        using var llm = new LlmService(settings);
        using var tools = ToolRegistry.CreateDefault();
        var loop = new AgentLoopService(llm, tools, settings) { ActiveTab = "Code" };
        // Every permission request is refused, as in the single-denial test.
        loop.AskPermissionCallback = (_, _) => Task.FromResult(false);

        var events = new List<AgentEvent>();
        loop.EventOccurred += evt => events.Add(evt);

        var result = await loop.RunAsync(new List<ChatMessage>
        {
            new() { Role = "user", Content = "장애가 있어도 복구해서 끝내줘" }
        });

        // The result is asserted to carry the iteration-cap wording rather than the scripted final
        // text. The cap of 6 comes from BuildLoopSettings, and once the queue is empty the server
        // keeps returning the last reply.
        result.Should().Contain("최대 반복");
        events.Should().Contain(e => e.Type == AgentEventType.Error && e.ToolName == "UnknownTool");
        events.Should().Contain(e => e.Type == AgentEventType.ToolCall && e.ToolName == "file_write");
        events.Should().Contain(e => e.Type == AgentEventType.ToolCall && e.ToolName == "math_eval");
        // math_eval must still succeed after the two earlier errors, which shows the loop kept
        // running tools after they failed.
        events.Should().Contain(e => e.Type == AgentEventType.ToolResult && e.ToolName == "math_eval" && e.Success);
    }

    /// <summary>
    /// Builds settings that send every model request to the fake server: external mode, the ollama
    /// service, both endpoint fields set to one address, and a fixed model name. Iterations are
    /// capped at 6 and error retries at 1, so a runaway script ends quickly. Plan mode, hooks and
    /// auto routing start off, and tests change single fields after this returns and before
    /// building services.
    /// </summary>
    private static SettingsService BuildLoopSettings(string endpoint)
    {
        var settings = new SettingsService();
        settings.Settings.OperationMode = "external";
        settings.Settings.Llm.Service = "ollama";
        settings.Settings.Llm.OllamaEndpoint = endpoint;
        // Both endpoint fields get the same address, so the request reaches the fake server
        // whichever field the service reads.
        settings.Settings.Llm.Endpoint = endpoint;
        settings.Settings.Llm.Model = "test-model";
        settings.Settings.Llm.MaxAgentIterations = 6;
        settings.Settings.Llm.MaxRetryOnError = 1;
        settings.Settings.Llm.PlanMode = "off";
        settings.Settings.Llm.EnableToolHooks = false;
        settings.Settings.Llm.EnableAutoRouter = false;
        settings.Settings.Llm.EnableForkSkillDelegationEnforcement = true;
        return settings;
    }

    /// <summary>
    /// Serializes a chat reply shaped as message with content and a tool_calls array holding one
    /// entry with id, type function, and a function object with name and arguments. The args object
    /// is nested as a JSON object, so new { expression = "1+2" } becomes {"expression":"1+2"}
    /// rather than a quoted string. Every call uses the id call_1, and a reply never holds more
    /// than one tool call.
    /// </summary>
    private static string BuildToolCallResponse(string toolName, object args, string content)
    {
        var payload = new
        {
            message = new
            {
                content,
                tool_calls = new[]
                {
                    new
                    {
                        id = "call_1",
                        type = "function",
                        function = new
                        {
                            name = toolName,
                            arguments = args
                        }
                    }
                }
            }
        };

        return JsonSerializer.Serialize(payload);
    }

    /// <summary>
    /// Serializes a plain reply with only message content and no tool_calls; the tests use it as
    /// the final answer.
    /// </summary>
    private static string BuildTextResponse(string content)
    {
        var payload = new
        {
            message = new
            {
                content
            }
        };
        return JsonSerializer.Serialize(payload);
    }

    /// <summary>
    /// Produces the same payload as BuildTextResponse; the separate name marks the plan reply in
    /// the plan-mode test.
    /// </summary>
    private static string BuildTextOnlyResponse(string content)
        => BuildTextResponse(content);

    /// <summary>
    /// Serves scripted replies over HTTP on a loopback port, one queued body per request in order,
    /// whatever the request contains. The serve loop runs on a background task from construction
    /// until Dispose.
    /// </summary>
    private sealed class FakeOllamaServer : IDisposable
    {
        private readonly HttpListener _listener;
        private readonly CancellationTokenSource _cts = new();
        private readonly Task _serveTask;
        private readonly Queue<string> _responses;
        private readonly string _fallbackResponse;
        /// <summary>
        /// Incremented with Interlocked on the serve task and read by tests through RequestCount.
        /// </summary>
        private int _requestCount;

        public string Endpoint { get; }
        public int RequestCount => _requestCount;

        public FakeOllamaServer(IEnumerable<string> responses)
        {
            // The sequence is copied into a queue owned by the server, so the caller's queue is
            // never dequeued.
            _responses = new Queue<string>(responses);
            // The last scripted reply is kept before any dequeue and repeated for every request
            // after the queue runs out. With the replies [tool call, text], requests 3 and later
            // all get the text. An empty list falls back to a text reply of (empty).
            _fallbackResponse = _responses.Count > 0 ? _responses.Last() : BuildTextResponse("(empty)");

            // The port is found first so the listener prefix can name it; HttpListener requires
            // the trailing slash added to the prefix.
            var port = GetFreePort();
            Endpoint = $"http://127.0.0.1:{port}";

            _listener = new HttpListener();
            _listener.Prefixes.Add(Endpoint + "/");
            _listener.Start();
            // The listener is started before the serve task, so GetContextAsync has a running
            // listener to wait on.
            _serveTask = Task.Run(() => ServeLoopAsync(_cts.Token));
        }

        /// <summary>
        /// Cancels first so the serve loop can tell that a failing GetContextAsync means shutdown.
        /// It then stops and closes the listener to break that wait, and waits at most two seconds
        /// for the loop to end. Errors from stop, close and wait are swallowed.
        /// </summary>
        public void Dispose()
        {
            _cts.Cancel();
            try { _listener.Stop(); } catch { }
            try { _listener.Close(); } catch { }
            try { _serveTask.Wait(TimeSpan.FromSeconds(2)); } catch { }
            _cts.Dispose();
        }

        /// <summary>
        /// Handles one request at a time, so the queue and the fallback are only ever touched from
        /// this loop.
        /// </summary>
        private async Task ServeLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                HttpListenerContext context;
                try
                {
                    // GetContextAsync takes no token, so stopping the listener in Dispose is what
                    // ends this wait.
                    context = await _listener.GetContextAsync();
                }
                catch
                {
                    // A failure after cancellation ends the loop; any other failure is ignored and
                    // the next request is awaited.
                    if (ct.IsCancellationRequested)
                        break;
                    continue;
                }

                try
                {
                    // The count rises before the body is read, so a request that later fails is
                    // still counted.
                    Interlocked.Increment(ref _requestCount);

                    using var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding ?? System.Text.Encoding.UTF8);
                    // The request body is read to the end and discarded, because replies depend
                    // only on arrival order.
                    _ = await reader.ReadToEndAsync();

                    var body = _responses.Count > 0 ? _responses.Dequeue() : _fallbackResponse;
                    var bytes = System.Text.Encoding.UTF8.GetBytes(body);

                    context.Response.StatusCode = 200;
                    context.Response.ContentType = "application/json";
                    context.Response.ContentEncoding = System.Text.Encoding.UTF8;
                    // Content length is set before writing, so the reply is sent with a fixed
                    // length rather than in chunks.
                    context.Response.ContentLength64 = bytes.Length;
                    await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length, ct);
                }
                catch
                {
                    // test server best-effort
                }
                finally
                {
                    // Closing in finally ends the exchange even when writing failed, so the client
                    // is not left waiting for a response.
                    try { context.Response.OutputStream.Close(); } catch { }
                    try { context.Response.Close(); } catch { }
                }
            }
        }

        /// <summary>
        /// Binds port 0 so the OS picks a free loopback port, reads the chosen number, then
        /// releases it for HttpListener to take.
        /// </summary>
        private static int GetFreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
