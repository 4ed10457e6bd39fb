/*
 * JSON-RPC 2.0 client for one language server over stdio, with the Content-Length framing that
 * LSP uses. StartAsync starts the server that serves the language (clangd, typescript-language-
 * server, pylsp, csharp-ls, jdtls) and runs initialize/initialized with the work folder as root.
 * Each query opens the file once (textDocument/didOpen), resends it when it has changed on disk
 * (didChange), and asks for definition, references or document symbols; answers come back as
 * LspLocation / LspWorkspaceSymbol.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TortaRio.Services;

/// <summary>LSP 위치 (파일 + 0-based 라인/문자).</summary>
public class LspLocation
{
    public string FilePath { get; init; } = "";
    public int Line { get; init; }
    public int Character { get; init; }

    public override string ToString() => $"{FilePath}:{Line + 1}:{Character + 1}";
}

/// <summary>언어 서버 1개에 대한 LSP 클라이언트 (stdio).</summary>
public class LspClientService : IDisposable
{
    private static readonly string[] SymbolKinds =
    {
        "", "File", "Module", "Namespace", "Package", "Class", "Method", "Property", "Field",
        "Constructor", "Enum", "Interface", "Function", "Variable", "Constant", "String", "Number",
        "Boolean", "Array", "Object", "Key", "Null", "EnumMember", "Struct", "Event", "Operator", "TypeParameter",
    };

    private readonly string _language;
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _pending = new();
    /// <summary>열린 문서 → (마지막으로 보낸 수정 시각, 버전).</summary>
    private readonly Dictionary<string, (DateTime WriteTime, int Version)> _opened = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private Process? _process;
    private int _nextId;

    public LspClientService(string language) => _language = language;

    public bool IsConnected { get; private set; }

    /// <summary>언어 → 언어 서버 실행 명령.</summary>
    private static (string Command, string[] Args)? ServerFor(string language) => language switch
    {
        "cpp" or "c" => ("clangd", Array.Empty<string>()),
        "typescript" or "javascript" => ("typescript-language-server", new[] { "--stdio" }),
        "python" => ("pylsp", Array.Empty<string>()),
        "csharp" => ("csharp-ls", Array.Empty<string>()),
        "java" => ("jdtls", Array.Empty<string>()),
        _ => null,
    };

    public async Task<bool> StartAsync(string? workFolder, CancellationToken ct = default)
    {
        if (ServerFor(_language) is not var (command, serverArgs)) return false;
        try
        {
            var psi = new ProcessStartInfo
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // Windows 에서 npm 으로 설치된 서버는 .cmd 스크립트라 cmd /c 로 실행한다.
            if (OperatingSystem.IsWindows()) { psi.FileName = "cmd.exe"; psi.ArgumentList.Add("/c"); psi.ArgumentList.Add(command); }
            else psi.FileName = command;
            foreach (var a in serverArgs) psi.ArgumentList.Add(a);
            if (!string.IsNullOrEmpty(workFolder) && Directory.Exists(workFolder)) psi.WorkingDirectory = workFolder;

            _process = Process.Start(psi);
            if (_process == null) return false;
            _process.ErrorDataReceived += (_, _) => { };
            _process.BeginErrorReadLine();
            _ = Task.Run(ReadLoopAsync);

            var root = string.IsNullOrEmpty(workFolder) ? null : ToUri(workFolder);
            await RequestAsync("initialize", new JsonObject
            {
                ["processId"] = Environment.ProcessId,
                ["rootUri"] = root,
                ["capabilities"] = new JsonObject
                {
                    ["textDocument"] = new JsonObject
                    {
                        ["documentSymbol"] = new JsonObject { ["hierarchicalDocumentSymbolSupport"] = true },
                    },
                },
            }, ct);
            await NotifyAsync("initialized", new JsonObject(), ct);
            IsConnected = true;
            return true;
        }
        catch (Exception)
        {
            IsConnected = false;
            return false;
        }
    }

    public async Task<LspLocation?> GotoDefinitionAsync(string filePath, int line, int character, CancellationToken ct = default)
    {
        var result = await PositionRequestAsync("textDocument/definition", filePath, line, character, null, ct);
        return ParseLocations(result).FirstOrDefault();
    }

    public async Task<List<LspLocation>> FindReferencesAsync(string filePath, int line, int character, CancellationToken ct = default)
    {
        var result = await PositionRequestAsync("textDocument/references", filePath, line, character,
            new JsonObject { ["includeDeclaration"] = true }, ct);
        return ParseLocations(result);
    }

    public async Task<List<LspWorkspaceSymbol>> GetDocumentSymbolsAsync(string filePath, CancellationToken ct = default)
    {
        await EnsureOpenAsync(filePath, ct);
        var result = await RequestAsync("textDocument/documentSymbol", new JsonObject
        {
            ["textDocument"] = new JsonObject { ["uri"] = ToUri(filePath) },
        }, ct);
        var list = new List<LspWorkspaceSymbol>();
        if (result.ValueKind == JsonValueKind.Array)
            foreach (var s in result.EnumerateArray()) AddSymbol(s, filePath, list);
        return list;
    }

    private void AddSymbol(JsonElement s, string filePath, List<LspWorkspaceSymbol> list)
    {
        var kind = s.TryGetProperty("kind", out var k) && k.TryGetInt32(out var ki) && ki > 0 && ki < SymbolKinds.Length
            ? SymbolKinds[ki] : "Unknown";
        // DocumentSymbol 은 selectionRange/children, SymbolInformation 은 location 을 갖는다.
        LspLocation? loc = s.TryGetProperty("location", out var l) ? ParseLocation(l)
            : s.TryGetProperty("selectionRange", out var r) ? RangeLocation(filePath, r) : null;
        list.Add(new LspWorkspaceSymbol { Name = s.GetProperty("name").GetString() ?? "", Kind = kind, Location = loc });
        if (s.TryGetProperty("children", out var children) && children.ValueKind == JsonValueKind.Array)
            foreach (var c in children.EnumerateArray()) AddSymbol(c, filePath, list);
    }

    private async Task<JsonElement> PositionRequestAsync(string method, string filePath, int line, int character,
        JsonObject? context, CancellationToken ct)
    {
        await EnsureOpenAsync(filePath, ct);
        var p = new JsonObject
        {
            ["textDocument"] = new JsonObject { ["uri"] = ToUri(filePath) },
            ["position"] = new JsonObject { ["line"] = line, ["character"] = character },
        };
        if (context != null) p["context"] = context;
        return await RequestAsync(method, p, ct);
    }

    /// <summary>처음이면 didOpen, 파일이 그 뒤 바뀌었으면 didChange 로 전체 내용을 다시 보낸다.</summary>
    private async Task EnsureOpenAsync(string filePath, CancellationToken ct)
    {
        var full = Path.GetFullPath(filePath);
        var writeTime = File.GetLastWriteTimeUtc(full);
        if (_opened.TryGetValue(full, out var open))
        {
            if (open.WriteTime == writeTime) return;
            _opened[full] = (writeTime, open.Version + 1);
            await NotifyAsync("textDocument/didChange", new JsonObject
            {
                ["textDocument"] = new JsonObject { ["uri"] = ToUri(full), ["version"] = open.Version + 1 },
                ["contentChanges"] = new JsonArray(new JsonObject { ["text"] = await File.ReadAllTextAsync(full, ct) }),
            }, ct);
            return;
        }
        _opened[full] = (writeTime, 1);
        var ext = Path.GetExtension(full).ToLowerInvariant();
        var languageId = _language switch
        {
            "cpp" => ext is ".c" or ".h" ? "c" : "cpp",
            "typescript" => ext == ".tsx" ? "typescriptreact" : "typescript",
            "javascript" => ext == ".jsx" ? "javascriptreact" : "javascript",
            _ => _language,
        };
        await NotifyAsync("textDocument/didOpen", new JsonObject
        {
            ["textDocument"] = new JsonObject
            {
                ["uri"] = ToUri(full),
                ["languageId"] = languageId,
                ["version"] = 1,
                ["text"] = await File.ReadAllTextAsync(full, ct),
            },
        }, ct);
    }

    private static List<LspLocation> ParseLocations(JsonElement result)
    {
        var list = new List<LspLocation>();
        if (result.ValueKind == JsonValueKind.Array)
        {
            foreach (var e in result.EnumerateArray())
                if (ParseLocation(e) is { } loc) list.Add(loc);
        }
        else if (result.ValueKind == JsonValueKind.Object && ParseLocation(result) is { } single)
            list.Add(single);
        return list;
    }

    /// <summary>Location({uri,range}) 또는 LocationLink({targetUri,targetSelectionRange}).</summary>
    private static LspLocation? ParseLocation(JsonElement e)
    {
        if (e.TryGetProperty("uri", out var uri) && e.TryGetProperty("range", out var range))
            return RangeLocation(FromUri(uri.GetString()!), range);
        if (e.TryGetProperty("targetUri", out var tUri) && e.TryGetProperty("targetSelectionRange", out var tRange))
            return RangeLocation(FromUri(tUri.GetString()!), tRange);
        return null;
    }

    private static LspLocation RangeLocation(string filePath, JsonElement range)
    {
        var start = range.GetProperty("start");
        return new LspLocation
        {
            FilePath = filePath,
            Line = start.GetProperty("line").GetInt32(),
            Character = start.GetProperty("character").GetInt32(),
        };
    }

    private static string ToUri(string path) => new Uri(Path.GetFullPath(path)).AbsoluteUri;
    private static string FromUri(string uri) => uri.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? new Uri(uri).LocalPath : uri;

    // ─── JSON-RPC (Content-Length 프레이밍) ─────────────────────────────

    private async Task<JsonElement> RequestAsync(string method, JsonObject @params, CancellationToken ct)
    {
        var id = Interlocked.Increment(ref _nextId);
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = tcs;
        try
        {
            await WriteAsync(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = @params }, ct);
            return await tcs.Task.WaitAsync(TimeSpan.FromSeconds(60), ct);
        }
        finally { _pending.TryRemove(id, out _); }
    }

    private Task NotifyAsync(string method, JsonObject @params, CancellationToken ct)
        => WriteAsync(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = @params }, ct);

    private async Task WriteAsync(JsonNode message, CancellationToken ct)
    {
        var body = Encoding.UTF8.GetBytes(message.ToJsonString());
        var header = Encoding.ASCII.GetBytes($"Content-Length: {body.Length}\r\n\r\n");
        await _writeLock.WaitAsync(ct);
        try
        {
            var stdin = _process!.StandardInput.BaseStream;
            await stdin.WriteAsync(header, ct);
            await stdin.WriteAsync(body, ct);
            await stdin.FlushAsync(ct);
        }
        finally { _writeLock.Release(); }
    }

    private async Task ReadLoopAsync()
    {
        var stdout = _process!.StandardOutput.BaseStream;
        try
        {
            while (true)
            {
                var length = -1;
                string? header;
                while (!string.IsNullOrEmpty(header = await ReadHeaderLineAsync(stdout)))
                    if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        length = int.Parse(header[15..].Trim());
                if (header == null) break;
                if (length < 0) continue;
                var body = new byte[length];
                await stdout.ReadExactlyAsync(body);
                Dispatch(JsonDocument.Parse(body).RootElement);
            }
        }
        catch (Exception) { }
        IsConnected = false;
        foreach (var tcs in _pending.Values) tcs.TrySetException(new IOException("언어 서버 연결이 끊어졌습니다."));
    }

    /// <summary>CRLF 로 끝나는 헤더 한 줄 (스트림 끝이면 null).</summary>
    private static async Task<string?> ReadHeaderLineAsync(Stream s)
    {
        var sb = new StringBuilder();
        var one = new byte[1];
        while (true)
        {
            if (await s.ReadAsync(one) == 0) return null;
            if (one[0] == '\n') return sb.ToString().TrimEnd('\r');
            sb.Append((char)one[0]);
        }
    }

    private void Dispatch(JsonElement msg)
    {
        var hasMethod = msg.TryGetProperty("method", out _);
        if (msg.TryGetProperty("id", out var id))
        {
            if (hasMethod)
            {
                // 서버 → 클라이언트 요청 (workDoneProgress/create, configuration 등): 빈 결과로 응답.
                _ = WriteAsync(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = JsonNode.Parse(id.GetRawText()), ["result"] = null },
                    CancellationToken.None);
            }
            else if (id.TryGetInt32(out var n) && _pending.TryGetValue(n, out var tcs))
            {
                if (msg.TryGetProperty("error", out var err))
                    tcs.TrySetException(new InvalidOperationException(err.TryGetProperty("message", out var m) ? m.GetString() : "LSP error"));
                else
                    tcs.TrySetResult(msg.TryGetProperty("result", out var r) ? r.Clone() : default);
            }
        }
    }

    public void Dispose()
    {
        if (_process == null) return;
        try
        {
            if (IsConnected)
            {
                _ = RequestAsync("shutdown", new JsonObject(), CancellationToken.None).ContinueWith(_ =>
                    NotifyAsync("exit", new JsonObject(), CancellationToken.None));
            }
            if (!_process.WaitForExit(2000)) _process.Kill(entireProcessTree: true);
        }
        catch (Exception) { }
        IsConnected = false;
        _process.Dispose();
    }
}
