/*
 * Each provider's request as LlmService builds it, against FakeCloudServer: an agent run on the
 * cloud providers sends its earlier tool call back as that protocol's tool-call part, and a plain
 * chat send carries the conversation's system message. One class, because the fake is the
 * process's default proxy while it lives.
 */
using System.IO;
using FluentAssertions;
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.Services.Agent;

namespace TortaRio.Tests.Services.Agent;

public class LlmProviderTests : IDisposable
{
    private readonly string _workDir = Path.Combine(Path.GetTempPath(), "tortario-provider-" + Guid.NewGuid().ToString("N"));

    public LlmProviderTests() => Directory.CreateDirectory(_workDir);

    public void Dispose()
    {
        try { Directory.Delete(_workDir, true); } catch (IOException) { }
    }

    [Theory]
    [InlineData("claude", """{"content":[{"type":"tool_use","id":"toolu_1","name":"file_read","input":{"path":"PATH"}}]}""",
        """{"content":[{"type":"text","text":"It says purple umbrella."}]}""", "\"type\":\"tool_use\",\"id\":\"toolu_1\"")]
    [InlineData("gemini", """{"candidates":[{"content":{"parts":[{"functionCall":{"name":"file_read","args":{"path":"PATH"}}}]}}]}""",
        """{"candidates":[{"content":{"parts":[{"text":"It says purple umbrella."}]}}]}""", "\"functionCall\":{\"name\":\"file_read\"")]
    public async Task AgentRun_ReadsAFileWithATool_AndAnswersWithWhatItRead(string service, string toolCall, string answer, string toolCallPart)
    {
        var file = Path.Combine(_workDir, "note.txt");
        File.WriteAllText(file, "purple umbrella");
        using var server = new FakeCloudServer(toolCall.Replace("PATH", file), answer);
        var settings = Settings(service, server);
        settings.Settings.Llm.WorkFolder = _workDir;
        settings.Settings.Llm.MaxAgentIterations = 4;
        settings.Settings.Llm.PlanMode = "off";
        settings.Settings.Llm.EnableToolHooks = false;
        settings.Settings.Llm.EnableAutoRouter = false;
        var loop = new AgentLoopService(new LlmService(settings), ToolRegistry.CreateDefault(), settings) { ActiveTab = "Chat" };

        var result = await loop.RunAsync(new List<ChatMessage> { new() { Role = "user", Content = "note.txt를 읽어줘" } });

        result.Should().Be("It says purple umbrella.");
        server.Requests[1].Should().Contain(toolCallPart).And.Contain("purple umbrella");
    }

    [Theory]
    [InlineData("ollama", """{"message":{"role":"assistant","content":"ok"},"done":true}""")]
    [InlineData("vllm", """{"choices":[{"message":{"content":"ok"}}]}""")]
    [InlineData("claude", """{"content":[{"type":"text","text":"ok"}]}""")]
    [InlineData("gemini", """{"candidates":[{"content":{"parts":[{"text":"ok"}]}}]}""")]
    public async Task ChatSend_CarriesTheConversationsSystemMessage(string service, string reply)
    {
        using var server = new FakeCloudServer(reply);
        using var llm = new LlmService(Settings(service, server));

        var answer = await llm.SendAsync(new List<ChatMessage>
        {
            new() { Role = "system", Content = "Answer in one line." },
            new() { Role = "user", Content = "hi" },
        });

        answer.Should().Be("ok");
        server.Requests.Single().Should().Contain("Answer in one line.");
    }

    [Fact]
    public async Task ChatSend_FallbackEntry_UsesItsOwnServerAndModel()
    {
        using var server = new FakeCloudServer("""{"message":{"role":"assistant","content":"ok"},"done":true}""");
        var settings = Settings("vllm", server);
        settings.Settings.Llm.VllmEndpoint = "http://127.0.0.1:1";
        settings.Settings.Llm.FallbackModels = new List<string> { "ollama:fallback-model" };
        using var llm = new LlmService(settings);

        var answer = await llm.SendAsync(new List<ChatMessage> { new() { Role = "user", Content = "hi" } });

        answer.Should().Be("ok");
        server.Requests.Single().Should().Contain("\"model\":\"fallback-model\"");
    }

    [Fact]
    public async Task ChatSend_RouteOverride_SendsTheRoutedModel()
    {
        using var server = new FakeCloudServer("""{"message":{"role":"assistant","content":"ok"},"done":true}""");
        using var llm = new LlmService(Settings("ollama", server));
        llm.PushRouteOverride("ollama", "routed-model");

        await llm.SendAsync(new List<ChatMessage> { new() { Role = "user", Content = "hi" } });

        server.Requests.Single().Should().Contain("\"model\":\"routed-model\"");
    }

    [Fact]
    public async Task TestConnection_Ollama_ProbesTheOllamaEndpoint()
    {
        using var server = new FakeCloudServer("""{"models":[]}""");
        var settings = Settings("ollama", server);
        settings.Settings.Llm.Endpoint = "http://127.0.0.1:1";
        using var llm = new LlmService(settings);

        var (ok, _) = await llm.TestConnectionAsync();

        ok.Should().BeTrue();
    }

    [Fact]
    public async Task TestConnection_Gemini_UsesTheGeminiKey()
    {
        using var server = new FakeCloudServer("""{"models":[]}""");
        var settings = Settings("gemini", server);
        settings.Settings.Llm.ApiKey = "";
        using var llm = new LlmService(settings);

        var (ok, _) = await llm.TestConnectionAsync();

        ok.Should().BeTrue();
    }

    [Fact]
    public async Task ClaudeStream_MessageDelta_KeepsTheInputTokenCount()
    {
        using var server = new FakeCloudServer(
            "data: {\"type\":\"message_start\",\"message\":{\"usage\":{\"input_tokens\":25,\"output_tokens\":1}}}\n\n" +
            "data: {\"type\":\"content_block_delta\",\"delta\":{\"type\":\"text_delta\",\"text\":\"ok\"}}\n\n" +
            "data: {\"type\":\"message_delta\",\"usage\":{\"output_tokens\":7}}\n\n");
        using var llm = new LlmService(Settings("claude", server));

        await foreach (var _ in llm.StreamAsync(new List<ChatMessage> { new() { Role = "user", Content = "hi" } })) { }

        llm.LastTokenUsage.Should().Be(new TokenUsage(25, 7));
    }

    [Fact]
    public async Task OllamaStream_ServerGoesSilentAfterALine_CancellingEndsTheStream()
    {
        // A server on this machine that sends one chunked line and then keeps the connection open.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var served = Task.Run(async () =>
        {
            var client = await listener.AcceptTcpClientAsync();
            var net = client.GetStream();
            await net.ReadAsync(new byte[65536]);
            var line = "{\"message\":{\"content\":\"hi\"},\"done\":false}\n";
            var head = "HTTP/1.1 200 OK\r\nContent-Type: application/x-ndjson\r\nTransfer-Encoding: chunked\r\n\r\n";
            await net.WriteAsync(System.Text.Encoding.UTF8.GetBytes($"{head}{line.Length:x}\r\n{line}\r\n"));
            return client;
        });
        var settings = new SettingsService();
        settings.Settings.Llm.Service = "ollama";
        settings.Settings.Llm.Model = "test-model";
        settings.Settings.Llm.Endpoint = settings.Settings.Llm.OllamaEndpoint = $"http://127.0.0.1:{((System.Net.IPEndPoint)listener.LocalEndpoint).Port}";
        using var llm = new LlmService(settings);
        using var cts = new CancellationTokenSource();
        var chunks = new List<string>();
        var read = Task.Run(async () =>
        {
            await foreach (var chunk in llm.StreamAsync(new List<ChatMessage> { new() { Role = "user", Content = "hi" } }, cts.Token))
            {
                chunks.Add(chunk);
                cts.Cancel();
            }
        });
        try
        {
            (await Task.WhenAny(read, Task.Delay(TimeSpan.FromSeconds(10)))).Should().BeSameAs(read, "the silent server must not hold the stream");
            chunks.Should().Equal("hi");
        }
        finally
        {
            (await served).Close();
            listener.Stop();
        }
    }

    private static SettingsService Settings(string service, FakeCloudServer server)
    {
        var settings = new SettingsService();
        var llm = settings.Settings.Llm;
        settings.Settings.OperationMode = "external";
        llm.Service = service;
        llm.Model = "test-model";
        llm.Endpoint = llm.OllamaEndpoint = llm.VllmEndpoint = server.Endpoint;
        llm.ApiKey = llm.GeminiApiKey = "test-key";
        // The fake's certificate is self-signed, which the app accepts for a registered model that
        // allows it on its host.
        if (service is "claude" or "gemini")
            llm.RegisteredModels.Add(new RegisteredModel
            {
                Service = service, Alias = "test-model", AllowInsecureTls = true,
                Endpoint = service == "claude" ? "https://api.anthropic.com" : "https://generativelanguage.googleapis.com",
            });
        return settings;
    }
}
