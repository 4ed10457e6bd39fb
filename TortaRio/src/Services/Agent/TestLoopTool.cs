/*
 * Runs the work folder's tests with the runner its project files point to (dotnet, npm, pytest,
 * cargo, go, or a given command), and pulls the failing lines out of the output. A failed run ends
 * with an [AUTO_FIX: ...] marker, which the agent loop reads to allow more iterations for the
 * fix-build-test cycle.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TortaRio.Services.Agent;

/// <summary>테스트 루프 도구 — 테스트 실행 + 실패 분석.</summary>
public class TestLoopTool : IAgentTool
{
    public string Name => "test_loop";
    public string Description =>
        "Run the project's tests (auto-detected: dotnet test, npm test, pytest, cargo test, go test) and report failures. " +
        "When tests fail, fix the code and call test_loop again.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["action"] = new() { Type = "string", Description = "run (default) or detect", Enum = ["run", "detect"] },
            ["command"] = new() { Type = "string", Description = "Test command to use instead of the detected one (e.g. 'dotnet test --filter X')" },
            ["timeout"] = new() { Type = "integer", Description = "Timeout in seconds. Default 300, max 900." },
        },
    };

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        var action = args.SafeTryGetProperty("action", out var a) ? a.SafeGetString() ?? "run" : "run";
        var command = args.SafeTryGetProperty("command", out var c) ? c.SafeGetString() ?? "" : "";
        var timeout = args.SafeTryGetProperty("timeout", out var t) ? Math.Clamp(t.SafeGetInt32(300), 10, 900) : 300;
        var dir = context.WorkFolder;
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            return ToolResult.Fail("작업 폴더가 설정되지 않았습니다.");

        if (string.IsNullOrWhiteSpace(command)) command = DetectTestCommand(dir) ?? "";
        if (string.IsNullOrWhiteSpace(command))
            return ToolResult.Fail("테스트 러너를 감지할 수 없습니다. command로 테스트 명령을 지정하세요.");
        if (action == "detect") return ToolResult.Ok($"테스트 명령: {command}");
        if (!await context.CheckWritePermissionAsync(Name, command))
            return ToolResult.Fail("테스트 실행 권한 거부");

        var parts = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int exit;
        string output;
        try { (exit, output) = await ToolProcess.RunAsync(parts[0], parts.Skip(1), dir, timeout, ct, 20000); }
        catch (Exception ex) { return ToolResult.Fail($"테스트 실행 실패: {ex.Message}"); }

        var sb = new StringBuilder($"[test] {command} → exit {exit}\n");
        var failures = output.Split('\n')
            .Where(l => Regex.IsMatch(l, @"\b(FAIL(ED)?|Failed|failed|Error|ERROR|panicked|AssertionError|Assert\.)\b"))
            .Select(l => l.TrimEnd()).Distinct().Take(40).ToList();
        if (exit == 0)
        {
            sb.AppendLine("테스트 통과.");
            sb.AppendLine(Tail(output, 15));
            return ToolResult.Ok(sb.ToString());
        }
        sb.AppendLine($"테스트 실패 ({failures.Count}개 실패 줄):");
        foreach (var f in failures) sb.AppendLine("  " + f);
        sb.AppendLine("--- 출력 끝부분 ---");
        sb.AppendLine(Tail(output, 40));
        sb.AppendLine("[AUTO_FIX: 실패 원인을 분석해 코드를 수정한 뒤 test_loop를 다시 실행하세요]");
        return ToolResult.Ok(sb.ToString());
    }

    internal static string? DetectTestCommand(string dir)
    {
        bool Any(string pattern) => Directory.EnumerateFiles(dir, pattern).Any();
        if (Any("*.sln") || Any("*.slnx") || Any("*.csproj")) return "dotnet test";
        if (File.Exists(Path.Combine(dir, "package.json"))) return "npm test";
        if (File.Exists(Path.Combine(dir, "Cargo.toml"))) return "cargo test";
        if (File.Exists(Path.Combine(dir, "go.mod"))) return "go test ./...";
        if (File.Exists(Path.Combine(dir, "pyproject.toml")) || File.Exists(Path.Combine(dir, "setup.py")) || Any("*.py"))
            return OperatingSystem.IsWindows() ? "python -m pytest" : "python3 -m pytest";
        return null;
    }

    private static string Tail(string text, int lines)
    {
        var all = text.Split('\n');
        return string.Join('\n', all.Skip(Math.Max(0, all.Length - lines)));
    }
}
