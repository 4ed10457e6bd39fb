/*
 * JSON-RPC 2.0 client for one MCP server. With McpServerEntry.Url set it speaks the HTTP+SSE
 * transport (GET the SSE stream, wait for its "endpoint" event, POST requests there and read the
 * answers from the stream); otherwise it starts Command with Args and exchanges one JSON message
 * a line over stdin/stdout. ConnectAsync runs the initialize handshake; the rest lists and calls
 * the server's tools and lists and reads its resources.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TortaRio.Models;

namespace TortaRio.Services;

/// <summary>MCP 서버 리소스 (resources/list 항목).</summary>
public class McpResourceDefinition
{
    public string Uri { get; init; } = "";
    public string Name { get; init; } = "";
    public string? Description { get; init; }
    public string? MimeType { get; init; }
}

/// <summary>MCP 서버 1개에 대한 클라이언트 (stdio 또는 SSE).</summary>
public class McpClientService : IDisposable
{
    private readonly McpServerEntry _server;
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _pending = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private Process? _process;
    private HttpClient? _http;
    private Uri? _postUri;
    private int _nextId;
    private bool _hasResources;

    public McpClientService(McpServerEntry server) => _server = server;

    public string ServerName => _server.Name;
    public bool IsConnected { get; private set; }

    /// <summary>마지막 연결 실패 사유.</summary>
    public string? LastError { get; private set; }

    /// <summary>tools/list 결과 (ConnectAsync 후 채워짐).</summary>
    public List<McpToolDefinition> Tools { get; private set; } = new();

    public async Task<bool> ConnectAsync(CancellationToken ct = default)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(_server.Url)) await OpenSseAsync(ct);
            else StartProcess();

            var init = await RequestAsync("initialize", new JsonObject
            {
                ["protocolVersion"] = "2024-11-05",
                ["capabilities"] = new JsonObject(),
                ["clientInfo"] = new JsonObject { ["name"] = "TortaRio", ["version"] = "1.0" },
            }, ct);
            _hasResources = init.TryGetProperty("capabilities", out var caps) && caps.TryGetProperty("resources", out _);
            await SendAsync(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = "notifications/initialized" }, ct);
            IsConnected = true;
            Tools = await ListToolsAsync(ct);
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            IsConnected = false;
            return false;
        }
    }

    public async Task<List<McpToolDefinition>> ListToolsAsync(CancellationToken ct = default)
    {
        var result = await RequestAsync("tools/list", new JsonObject(), ct);
        var list = new List<McpToolDefinition>();
        if (!result.TryGetProperty("tools", out var tools)) return list;
        foreach (var t in tools.EnumerateArray())
        {
            var def = new McpToolDefinition
            {
                ServerName = ServerName,
                Name = Str(t, "name"),
                Description = Str(t, "description"),
            };
            if (t.TryGetProperty("inputSchema", out var schema))
            {
                var required = schema.TryGetProperty("required", out var req) && req.ValueKind == JsonValueKind.Array
                    ? req.EnumerateArray().Select(r => r.GetString()).ToHashSet()
                    : new HashSet<string?>();
                if (schema.TryGetProperty("properties", out var props) && props.ValueKind == JsonValueKind.Object)
                    foreach (var p in props.EnumerateObject())
                        def.Parameters[p.Name] = new McpParameterDefinition
                        {
                            Type = p.Value.TryGetProperty("type", out var ty) && ty.ValueKind == JsonValueKind.String ? ty.GetString()! : "string",
                            Description = Str(p.Value, "description"),
                            Required = required.Contains(p.Name),
                        };
            }
            list.Add(def);
        }
        return list;
    }

    /// <summary>tools/call — 결과 content 의 텍스트를 이어 붙여 반환. isError 면 예외.</summary>
    public async Task<string> CallToolAsync(string name, Dictionary<string, object?> arguments, CancellationToken ct = default)
    {
        var result = await RequestAsync("tools/call", new JsonObject
        {
            ["name"] = name,
            ["arguments"] = JsonSerializer.SerializeToNode(arguments),
        }, ct);
        var text = ContentText(result, "content");
        if (result.TryGetProperty("isError", out var err) && err.ValueKind == JsonValueKind.True)
            throw new InvalidOperationException(text);
        return text;
    }

    /// <summary>resources/list — 서버가 resources 기능을 알리지 않았으면 빈 목록.</summary>
    public async Task<List<McpResourceDefinition>> ListResourcesAsync(CancellationToken ct = default)
    {
        var list = new List<McpResourceDefinition>();
        if (!_hasResources) return list;
        var result = await RequestAsync("resources/list", new JsonObject(), ct);
        if (result.TryGetProperty("resources", out var res))
            foreach (var r in res.EnumerateArray())
                list.Add(new McpResourceDefinition
                {
                    Uri = Str(r, "uri"),
                    Name = Str(r, "name"),
                    Description = Str(r, "description"),
                    MimeType = Str(r, "mimeType"),
                });
        return list;
    }

    public async Task<string> ReadResourceAsync(string uri, CancellationToken ct = default)
    {
        var result = await RequestAsync("resources/read", new JsonObject { ["uri"] = uri }, ct);
        return ContentText(result, "contents");
    }

    // ─── JSON-RPC ────────────────────────────────────────────────────────

    private async Task<JsonElement> RequestAsync(string method, JsonObject @params, CancellationToken ct)
    {
        var id = Interlocked.Increment(ref _nextId);
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = tcs;
        try
        {
            await SendAsync(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = @params }, ct);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(60));
            return await tcs.Task.WaitAsync(timeout.Token);
        }
        finally { _pending.TryRemove(id, out _); }
    }

    private async Task SendAsync(JsonObject message, CancellationToken ct)
    {
        var json = message.ToJsonString();
        await _writeLock.WaitAsync(ct);
        try
        {
            if (_process != null)
            {
                await _process.StandardInput.WriteLineAsync(json.AsMemory(), ct);
                await _process.StandardInput.FlushAsync(ct);
            }
            else if (_http != null && _postUri != null)
            {
                using var resp = await _http.PostAsync(_postUri, new StringContent(json, Encoding.UTF8, "application/json"), ct);
                resp.EnsureSuccessStatusCode();
            }
            else throw new InvalidOperationException("MCP 전송 채널이 열려 있지 않습니다.");
        }
        finally { _writeLock.Release(); }
    }

    /// <summary>서버에서 온 메시지 1개 처리: 응답이면 대기 중인 요청을 완료, 서버 요청이면 미지원 오류로 답함.</summary>
    private void Dispatch(string json)
    {
        JsonElement msg;
        try { msg = JsonDocument.Parse(json).RootElement; }
        catch (JsonException) { return; }
        if (msg.ValueKind != JsonValueKind.Object) return;

        var hasMethod = msg.TryGetProperty("method", out _);
        if (msg.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number && !hasMethod)
        {
            if (!_pending.TryGetValue(idEl.GetInt32(), out var tcs)) return;
            if (msg.TryGetProperty("error", out var error))
                tcs.TrySetException(new InvalidOperationException($"MCP 오류: {Str(error, "message")}"));
            else
                tcs.TrySetResult(msg.TryGetProperty("result", out var result) ? result.Clone() : default);
        }
        else if (hasMethod && msg.TryGetProperty("id", out var reqId))
        {
            _ = SendAsync(new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = JsonNode.Parse(reqId.GetRawText()),
                ["error"] = new JsonObject { ["code"] = -32601, ["message"] = "Method not found" },
            }, CancellationToken.None);
        }
    }

    private void StartProcess()
    {
        var args = _server.Args?.ToList() ?? new List<string>();
        var command = _server.Command.Trim();
        // 설정 화면은 "npx -y pkg" 처럼 명령 전체를 Command 하나에 저장한다.
        if (args.Count == 0 && command.Contains(' '))
        {
            var parts = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            command = parts[0];
            args = parts.Skip(1).ToList();
        }
        // Windows 에서 npx/uvx 같은 .cmd 스크립트는 cmd /c 로만 실행된다.
        if (OperatingSystem.IsWindows() && !Path.HasExtension(command))
        {
            args.InsertRange(0, new[] { "/c", command });
            command = "cmd.exe";
        }

        var psi = new ProcessStartInfo(command)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = new UTF8Encoding(false),
            StandardInputEncoding = new UTF8Encoding(false),
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        if (_server.Env != null)
            foreach (var (k, v) in _server.Env) psi.Environment[k] = v;

        _process = Process.Start(psi) ?? throw new InvalidOperationException($"프로세스 시작 실패: {command}");
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginErrorReadLine();
        _ = Task.Run(async () =>
        {
            try
            {
                string? line;
                while ((line = await _process.StandardOutput.ReadLineAsync(_cts.Token)) != null)
                    if (!string.IsNullOrWhiteSpace(line)) Dispatch(line);
            }
            catch (Exception) { }
            Disconnected();
        });
    }

    private async Task OpenSseAsync(CancellationToken ct)
    {
        _http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        var baseUri = new Uri(_server.Url!);
        var req = new HttpRequestMessage(HttpMethod.Get, baseUri);
        req.Headers.Accept.ParseAdd("text/event-stream");
        var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        var stream = await resp.Content.ReadAsStreamAsync(ct);

        var endpoint = new TaskCompletionSource<Uri>(TaskCreationOptions.RunContinuationsAsynchronously);
        _ = Task.Run(async () =>
        {
            try
            {
                using var reader = new StreamReader(stream, Encoding.UTF8);
                string evt = "message";
                var data = new StringBuilder();
                string? line;
                while ((line = await reader.ReadLineAsync(_cts.Token)) != null)
                {
                    if (line.Length == 0)
                    {
                        if (evt == "endpoint") endpoint.TrySetResult(new Uri(baseUri, data.ToString().Trim()));
                        else if (data.Length > 0) Dispatch(data.ToString());
                        evt = "message";
                        data.Clear();
                    }
                    else if (line.StartsWith("event:")) evt = line[6..].Trim();
                    else if (line.StartsWith("data:"))
                    {
                        if (data.Length > 0) data.Append('\n');
                        data.Append(line[5..].TrimStart());
                    }
                }
            }
            catch (Exception ex) { endpoint.TrySetException(ex); }
            endpoint.TrySetException(new IOException("SSE 스트림이 닫혔습니다."));
            Disconnected();
        });
        _postUri = await endpoint.Task.WaitAsync(TimeSpan.FromSeconds(30), ct);
    }

    private void Disconnected()
    {
        IsConnected = false;
        foreach (var tcs in _pending.Values)
            tcs.TrySetException(new IOException($"MCP 서버 '{ServerName}' 연결이 끊어졌습니다."));
    }

    private static string Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    /// <summary>content/contents 배열의 text 항목을 줄바꿈으로 잇는다 (텍스트가 아닌 항목은 종류만 표시).</summary>
    private static string ContentText(JsonElement result, string arrayName)
    {
        if (!result.TryGetProperty(arrayName, out var items) || items.ValueKind != JsonValueKind.Array) return "";
        var parts = new List<string>();
        foreach (var item in items.EnumerateArray())
        {
            if (item.TryGetProperty("text", out var text)) parts.Add(text.GetString() ?? "");
            else if (item.TryGetProperty("blob", out _)) parts.Add($"[binary {Str(item, "mimeType")}]");
            else parts.Add($"[{Str(item, "type")}]");
        }
        return string.Join("\n", parts);
    }

    public void Dispose()
    {
        IsConnected = false;
        _cts.Cancel();
        try { if (_process is { HasExited: false }) _process.Kill(entireProcessTree: true); } catch (Exception) { }
        _process?.Dispose();
        _http?.Dispose();
    }
}
