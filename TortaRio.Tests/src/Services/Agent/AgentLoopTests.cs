/*
 * Drives AgentLoopService end to end through LlmService against FakeOllamaServer, which keeps
 * every request body, so a test can see what the loop fed back to the model.
 */
using System.IO;
using System.Text.Json;
using FluentAssertions;
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.Services.Agent;

namespace TortaRio.Tests.Services.Agent;

public class AgentLoopTests : IDisposable
{
    private readonly string _workDir = Path.Combine(Path.GetTempPath(), "tortario-loop-" + Guid.NewGuid().ToString("N"));

    public AgentLoopTests() => Directory.CreateDirectory(_workDir);

    public void Dispose()
    {
        try { Directory.Delete(_workDir, true); } catch (IOException) { }
    }

    [Fact]
    public async Task PlainTextReply_IsTheResult()
    {
        using var server = new FakeOllamaServer(FakeOllamaServer.Text("안녕하세요, 도와드릴게요."));
        var (loop, events) = CreateLoop(server);

        var result = await loop.RunAsync(UserSays("인사해줘"));

        result.Should().Be("안녕하세요, 도와드릴게요.");
        server.Requests.Should().HaveCount(1);
        events.Should().Contain(e => e.Type == AgentEventType.Complete);
        events.Should().NotContain(e => e.Type == AgentEventType.ToolCall);
    }

    [Fact]
    public async Task ToolCall_RunsTool_AndFeedsResultBack()
    {
        using var server = new FakeOllamaServer(FakeOllamaServer.ToolCall("math_eval", new { expression = "6*7" }), FakeOllamaServer.Text("답은 42입니다."));
        var (loop, events) = CreateLoop(server);

        var result = await loop.RunAsync(UserSays("6*7 계산해줘"));

        result.Should().Contain("42");
        events.Should().Contain(e => e.Type == AgentEventType.ToolResult && e.ToolName == "math_eval" && e.Success);
        // The second request carries the tool's output back to the model as a tool message.
        server.Requests.Should().HaveCount(2);
        using var second = JsonDocument.Parse(server.Requests[1]);
        var toolMessage = second.RootElement.GetProperty("messages").EnumerateArray()
            .Single(m => m.GetProperty("role").GetString() == "tool");
        toolMessage.GetProperty("content").GetString().Should().Contain("42");
    }

    [Fact]
    public async Task DeniedPermission_StopsTheWrite()
    {
        var target = Path.Combine(_workDir, "denied.txt");
        using var server = new FakeOllamaServer(FakeOllamaServer.ToolCall("file_write", new { path = target, content = "x" }), FakeOllamaServer.Text("쓰기가 거부되었습니다."));
        var (loop, events) = CreateLoop(server, s => s.Settings.Llm.FilePermission = "Ask");
        var asked = new List<string>();
        loop.AskPermissionCallback = (tool, path) => { asked.Add(tool); return Task.FromResult(false); };

        await loop.RunAsync(UserSays("파일을 저장해줘"));

        asked.Should().Contain("file_write");
        File.Exists(target).Should().BeFalse();
        events.Should().Contain(e => e.Type == AgentEventType.Error && e.ToolName == "file_write");
    }

    [Fact]
    public async Task Hooks_RunBeforeAndAfterTheTool()
    {
        // The hook runner starts .bat/.cmd/.ps1 scripts only; a script that is not there makes each
        // run report a failure, which the loop shows as an error event tagged with the hook name.
        var missing = Path.Combine(_workDir, "missing.cmd");
        using var server = new FakeOllamaServer(FakeOllamaServer.ToolCall("math_eval", new { expression = "1+1" }), FakeOllamaServer.Text("2"));
        var (loop, events) = CreateLoop(server, s =>
        {
            s.Settings.Llm.EnableToolHooks = true;
            s.Settings.Llm.AgentHooks = new List<AgentHookEntry>
            {
                new() { Name = "before", ToolName = "math_eval", Timing = "pre", ScriptPath = missing },
                new() { Name = "after", ToolName = "*", Timing = "post", ScriptPath = missing },
                new() { Name = "other-tool", ToolName = "file_write", Timing = "pre", ScriptPath = missing },
            };
        });

        await loop.RunAsync(UserSays("1+1"));

        var hookEvents = events.Where(e => e.Type == AgentEventType.Error && e.Summary.StartsWith("[Hook:")).ToList();
        hookEvents.Select(e => e.Summary[..e.Summary.IndexOf(']')]).Should().Equal("[Hook:before", "[Hook:after");
        // Both run inside the tool's own step: after its ToolCall event, before its ToolResult event.
        var toolCall = events.FindIndex(e => e.Type == AgentEventType.ToolCall);
        var toolResult = events.FindIndex(e => e.Type == AgentEventType.ToolResult);
        events.IndexOf(hookEvents[0]).Should().BeGreaterThan(toolCall);
        events.IndexOf(hookEvents[1]).Should().BeInRange(events.IndexOf(hookEvents[0]) + 1, toolResult - 1);
    }

    [Fact]
    public async Task CodeChange_WithoutEvidence_FinalAnswerGetsTheCodeQualityGate()
    {
        // The balanced policy's code verification gate answers the first final text after an
        // unverified change to a Services file with a follow-up, and the loop asks the model again.
        var target = Path.Combine(_workDir, "Services", "OrderService.cs");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        using var server = new FakeOllamaServer(FakeOllamaServer.ToolCall("file_write", new { path = target, content = "class OrderService {}" }), FakeOllamaServer.Text("OrderService를 수정했습니다."));
        var (loop, _) = CreateLoop(server, s => { s.Settings.Llm.FilePermission = "Auto"; s.Settings.Llm.Code.EnableCodeVerification = false; });
        loop.ActiveTab = "Code";

        var result = await loop.RunAsync(UserSays("OrderService에 할인 기능을 추가해줘"));

        result.Should().Be("OrderService를 수정했습니다.");
        server.Requests.Should().HaveCountGreaterThan(2);
        server.Requests[2].Should().Contain("CodeQualityGate");
    }

    [Fact]
    public async Task SameFailingCall_IsNotRunAgainOnceItFailedMaxRetryTimes()
    {
        // The model asks three times for the same missing file. With a retry budget of 1 (2 after a
        // poor recent retry quality) the third identical call is refused without running the tool.
        var missing = new { path = Path.Combine(_workDir, "missing.txt") };
        using var server = new FakeOllamaServer(FakeOllamaServer.ToolCall("file_read", missing), FakeOllamaServer.ToolCall("file_read", missing),
            FakeOllamaServer.ToolCall("file_read", missing), FakeOllamaServer.Text("파일이 없어 중단합니다."));
        var (loop, events) = CreateLoop(server, s => s.Settings.Llm.MaxRetryOnError = 1);

        var result = await loop.RunAsync(UserSays("missing.txt를 읽어줘"));

        result.Should().Be("파일이 없어 중단합니다.");
        events.Count(e => e.Type == AgentEventType.ToolCall && e.ToolName == "file_read").Should().BeLessThan(3);
        server.Requests[3].Should().Contain("[System:RepeatedFailure]");
    }

    [Fact]
    public async Task ConcurrentReadsFailingPastMaxRetry_AnswerEachCallOnce()
    {
        // Five reads of missing files in one reply run concurrently; past the retry budget each
        // failure note takes the place of its call's result, so every tool_use id is answered once.
        var calls = Enumerable.Range(1, 5).Select(i => new { id = $"call_{i}", type = "function",
            function = new { name = "file_read", arguments = new { path = Path.Combine(_workDir, $"missing{i}.txt") } } }).ToArray();
        using var server = new FakeOllamaServer(JsonSerializer.Serialize(new { message = new { role = "assistant", content = "", tool_calls = calls }, done = true }),
            FakeOllamaServer.Text("파일이 없습니다."));
        var (loop, _) = CreateLoop(server, s => s.Settings.Llm.MaxRetryOnError = 1);

        await loop.RunAsync(UserSays("missing 파일 다섯 개를 읽어줘"));

        using var second = JsonDocument.Parse(server.Requests[1]);
        second.RootElement.GetProperty("messages").EnumerateArray()
            .Where(m => m.GetProperty("role").GetString() == "tool")
            .Select(m => m.GetProperty("tool_call_id").GetString())
            .Should().Equal("call_1", "call_2", "call_3", "call_4", "call_5");
    }

    [Fact]
    public async Task PlanFirst_FailedPlanningCall_LeavesNoPlanInstructionInTheConversation()
    {
        using var server = new FakeOllamaServer(500, """{"error":"model unavailable"}""");
        var (loop, _) = CreateLoop(server, s => s.Settings.Llm.PlanMode = "always");
        var messages = UserSays("보고서 목차를 만들어줘");

        var result = await loop.RunAsync(messages);

        result.Should().Contain("LLM 오류");
        messages.Should().NotContain(m => m.Content.StartsWith("[System] 도구를 호출하지 마세요"));
    }

    private (AgentLoopService Loop, List<AgentEvent> Events) CreateLoop(FakeOllamaServer server, Action<SettingsService>? configure = null)
    {
        var settings = new SettingsService();
        settings.Settings.OperationMode = "external";
        settings.Settings.Llm.Service = "ollama";
        settings.Settings.Llm.OllamaEndpoint = server.Endpoint;
        settings.Settings.Llm.Endpoint = server.Endpoint;
        settings.Settings.Llm.Model = "test-model";
        settings.Settings.Llm.WorkFolder = _workDir;
        settings.Settings.Llm.MaxAgentIterations = 4;
        settings.Settings.Llm.PlanMode = "off";
        settings.Settings.Llm.EnableToolHooks = false;
        settings.Settings.Llm.EnableAutoRouter = false;
        configure?.Invoke(settings);
        var llm = new LlmService(settings);
        var loop = new AgentLoopService(llm, ToolRegistry.CreateDefault(), settings) { ActiveTab = "Chat" };
        var events = new List<AgentEvent>();
        loop.EventOccurred += e => { lock (events) events.Add(e); };
        return (loop, events);
    }

    private static List<ChatMessage> UserSays(string text) => new() { new() { Role = "user", Content = text } };
}
