/*
 * A fake Ollama chat server on 127.0.0.1 for the agent tests: it answers each request with the
 * next scripted reply (repeating the last one) and keeps every request body.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace TortaRio.Tests.Services.Agent;

internal sealed class FakeOllamaServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string[] _replies;
    private readonly int _statusCode;
    private readonly Task _loop;

    public List<string> Requests { get; } = new();
    public string Endpoint { get; }

    public FakeOllamaServer(params string[] replies) : this(200, replies) { }

    public FakeOllamaServer(int statusCode, params string[] replies)
    {
        _statusCode = statusCode;
        _replies = replies;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Endpoint = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Endpoint + "/");
        _listener.Start();
        _loop = Task.Run(ServeAsync);
    }

    public static string Text(string content)
        => JsonSerializer.Serialize(new { message = new { role = "assistant", content }, done = true });

    public static string ToolCall(string name, object args) => JsonSerializer.Serialize(new
    {
        message = new
        {
            role = "assistant",
            content = "",
            tool_calls = new[] { new { id = "call_1", type = "function", function = new { name, arguments = args } } },
        },
        done = true,
    });

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
            var body = await reader.ReadToEndAsync();
            string reply;
            lock (Requests)
            {
                Requests.Add(body);
                reply = _replies[Math.Min(Requests.Count - 1, _replies.Length - 1)];
            }
            var bytes = Encoding.UTF8.GetBytes(reply);
            ctx.Response.StatusCode = _statusCode;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = bytes.Length;
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    public void Dispose()
    {
        // On Linux, unbinding can fail with "address already in use" while other tests' servers
        // come and go on nearby ports; every answer has been given by then.
        try { _listener.Close(); } catch (HttpListenerException) { }
        _loop.Wait(TimeSpan.FromSeconds(2));
    }
}
