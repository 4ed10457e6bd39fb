/*
 * Runs a detected build, test, run, lint or format command, or a caller-supplied command, in a
 * project folder, or just reports what it detected. ExecuteAsync builds the folder from the work
 * folder plus the optional project_path. DetectProjectType then picks a ProjectInfo from marker
 * files, and the command comes from it or from the custom text. After the pattern check for custom
 * commands and the write-permission check, the command runs through cmd.exe with its output
 * captured. The run is bounded by a timeout from settings and by the caller's token. The exit code
 * decides success or failure, and long output is truncated before it is returned.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;

namespace TortaRio.Services.Agent;

/// <summary>
/// 프로젝트 빌드 및 테스트 실행 도구.
/// 프로젝트 마커 파일(csproj, pom.xml, package.json 등)을 자동 감지하여
/// 적절한 빌드/테스트/실행 명령을 선택한다.
/// </summary>
public class BuildRunTool : IAgentTool
{
    /// <summary>보안 차단 패턴 — dotnet publish/run 은 build 계열로 허용.</summary>
    private static readonly string[] DangerousPatterns =
    [
        "format ", "del /s", "rd /s", "rmdir /s", "rm -rf",
        "Remove-Item -Recurse -Force",
        "Stop-Computer", "Restart-Computer", "shutdown",
        "taskkill /f", "reg delete", "reg add", "net user",
        "net localgroup", "schtasks /create", "schtasks /delete",
    ];

    public string Name => "build_run";

    public string Description =>
        "Detect project type and run build/test commands. " +
        "Supports: .NET (dotnet), Maven (mvn), Gradle, Node.js (npm), Python (pytest), CMake, Make. " +
        "Actions: detect (show project type), build, test, run, custom (run arbitrary command with longer timeout).";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["action"] = new()
            {
                Type = "string",
                Description = "Action to perform: detect, build, test, run, lint, format, custom",
                Enum = new() { "detect", "build", "test", "run", "lint", "format", "custom" },
            },
            ["command"] = new()
            {
                Type = "string",
                Description = "Custom command to execute (required for action='custom')",
            },
            ["project_path"] = new()
            {
                Type = "string",
                Description = "Subdirectory within work folder (optional, defaults to work folder root)",
            },
        },
        Required = new() { "action" },
    };

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct)
    {
        // The 'detect' default applies only when the JSON value is null, since the schema requires
        // 'action'.
        var action = args.GetProperty("action").GetString() ?? "detect";
        var command = args.TryGetProperty("command", out var c) ? c.GetString() ?? "" : "";
        var projectPath = args.TryGetProperty("project_path", out var p) ? p.GetString() ?? "" : "";

        var workDir = context.WorkFolder;
        if (!string.IsNullOrEmpty(projectPath))
            workDir = Path.Combine(workDir, projectPath);

        // An empty work folder or a subfolder that does not exist fails here, before any detection
        // or process start.
        if (string.IsNullOrEmpty(workDir) || !Directory.Exists(workDir))
            return ToolResult.Fail($"작업 폴더가 유효하지 않습니다: {workDir}");

        // ── 프로젝트 타입 감지 ─────────────────────────────────────────────────────────
        var projectInfo = DetectProjectType(workDir);

        // ── detect: 프로젝트 감지 결과만 반환 ──────────────────────────────────────────
        if (action == "detect")
        {
            // In detect mode, finding no markers is still an Ok answer. The same null is a failure
            // for non-custom actions below.
            if (projectInfo == null)
                return ToolResult.Ok($"프로젝트 감지 실패: {workDir}\n알려진 프로젝트 마커 파일이 없습니다.");

            return ToolResult.Ok(
                $"프로젝트 감지 완료:\n" +
                $"  타입: {projectInfo.Type}\n" +
                $"  마커: {projectInfo.Marker}\n" +
                $"  빌드: {projectInfo.BuildCommand}\n" +
                $"  테스트: {projectInfo.TestCommand}\n" +
                $"  실행: {projectInfo.RunCommand}\n" +
                $"  린트: {(string.IsNullOrEmpty(projectInfo.LintCommand) ? "(미지원)" : projectInfo.LintCommand)}\n" +
                $"  포맷: {(string.IsNullOrEmpty(projectInfo.FormatCommand) ? "(미지원)" : projectInfo.FormatCommand)}\n" +
                $"  경로: {workDir}");
        }

        // ── 명령 결정 ───────────────────────────────────────────────────────────────────
        string? cmd;
        // custom skips the ProjectInfo lookup, so it works even in a folder with no marker files.
        if (action == "custom")
        {
            // 사용자 지정 명령 — 프로젝트 감지 불필요
            if (string.IsNullOrWhiteSpace(command))
                return ToolResult.Fail("custom 액션에는 command 파라미터가 필요합니다.");
            cmd = command;
        }
        else
        {
            if (projectInfo == null)
                return ToolResult.Fail("프로젝트 타입을 감지할 수 없습니다. action='custom'으로 직접 명령을 지정하세요.");

            // Any unlisted action falls to the default arm and runs the build command. Build, test
            // or run can also be empty, for example CMake has no run command and Python Scripts
            // has no build command. The IsNullOrEmpty check below rejects those, as well as lint
            // and format mapped to null.
            cmd = action switch
            {
                "build" => projectInfo.BuildCommand,
                "test" => projectInfo.TestCommand,
                "run" => projectInfo.RunCommand,
                "lint" => !string.IsNullOrEmpty(projectInfo.LintCommand) ? projectInfo.LintCommand : null,
                "format" => !string.IsNullOrEmpty(projectInfo.FormatCommand) ? projectInfo.FormatCommand : null,
                _ => projectInfo.BuildCommand, // 기본값: 빌드
            };

            if (string.IsNullOrEmpty(cmd))
                return ToolResult.Fail($"이 프로젝트 타입({projectInfo.Type})에서 '{action}' 작업은 지원되지 않습니다.");
        }

        // ── 보안 검증 ───────────────────────────────────────────────────────────────────
        foreach (var pattern in DangerousPatterns)
        {
            // The pattern scan applies only when the action is custom. Detected commands come from
            // the fixed table in DetectProjectType. Matching is a plain case-insensitive substring
            // test.
            if (action == "custom" && cmd.Contains(pattern, StringComparison.OrdinalIgnoreCase))
                return ToolResult.Fail($"차단된 명령 패턴: {pattern}");
        }

        // Permission is requested for the working folder as a whole, not for individual files the
        // command may touch.
        if (!await context.CheckWritePermissionAsync(Name, workDir))
            return ToolResult.Fail("빌드 실행 권한이 거부되었습니다.");

        // ── 타임아웃: BuildTimeout 설정 기준 ────────────────────────────────────────────
        var settings = (Application.Current as App)?.SettingsService?.Settings;
        // BuildTimeout is in seconds. If the App, its settings service or its settings are
        // unavailable, 120 seconds is used.
        var timeout = settings?.Llm.Code.BuildTimeout ?? 120;

        // ── 프로세스 실행 ───────────────────────────────────────────────────────────────
        try
        {
            // The command runs as 'cmd.exe /C', so cmd syntax such as && and redirection works.
            // Redirecting stdout and stderr requires UseShellExecute to be false, and both are
            // decoded as UTF-8.
            var psi = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/C {cmd}",
                WorkingDirectory = workDir,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };

            // The linked source fires on either the caller's token or the timeout, so one token
            // drives the reads, the wait and the kill.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(timeout));

            using var proc = Process.Start(psi);
            if (proc == null) return ToolResult.Fail("프로세스 시작 실패");
            // On cancellation Kill(true) ends the whole process tree, so children started by
            // cmd.exe, such as dotnet or npm, stop too. Exceptions from Kill, for example when the
            // process has already exited, are swallowed.
            using var killReg = cts.Token.Register(() => { try { proc.Kill(true); } catch { } });

            // Both streams are read concurrently before waiting for exit. Reading them only after
            // exit could stall once a pipe buffer fills and the child blocks on writing.
            var stdoutTask = proc.StandardOutput.ReadToEndAsync(cts.Token);
            var stderrTask = proc.StandardError.ReadToEndAsync(cts.Token);

            await proc.WaitForExitAsync(cts.Token);

            var stdout = await stdoutTask;
            var stderr = await stderrTask;

            // 출력 길이 제한 (LLM 컨텍스트 절약)
            if (stdout.Length > 8000) stdout = stdout[..8000] + "\n... (출력 잘림)";
            // stdout keeps at most 8000 characters and stderr at most 4000, each with a truncation
            // marker. For example, a 12,000-character build log is cut to its first 8000
            // characters.
            if (stderr.Length > 4000) stderr = stderr[..4000] + "\n... (출력 잘림)";

            var sb = new StringBuilder();
            sb.AppendLine($"[{action}] {cmd}");
            // The exit code is recorded in the report for both outcomes.
            sb.AppendLine($"[Exit code: {proc.ExitCode}]");
            if (!string.IsNullOrWhiteSpace(stdout)) sb.AppendLine(stdout);
            if (!string.IsNullOrWhiteSpace(stderr)) sb.AppendLine($"[stderr]\n{stderr}");

            // A non-zero exit returns Fail carrying the same full report, so the caller still sees
            // compiler or test errors.
            return proc.ExitCode == 0
                ? ToolResult.Ok(sb.ToString())
                : ToolResult.Fail(sb.ToString());
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // This 'when' filter separates the two cancellations. If the caller's token fired, it
            // is a user cancel. Otherwise only the linked source's timer could have fired, and the
            // next catch reports it as a timeout.
            return ToolResult.Fail($"빌드가 취소되었습니다: {cmd}");
        }
        catch (OperationCanceledException)
        {
            return ToolResult.Fail($"빌드 타임아웃 ({timeout}초 초과): {cmd}");
        }
        catch (Exception ex)
        {
            // Any other error, such as cmd.exe failing to start, becomes a failure result with its
            // message.
            return ToolResult.Fail($"실행 오류: {ex.Message}");
        }
    }

    // ── 프로젝트 감지 ──────────────────────────────────────────────────────────────────────

    /// <summary>작업 폴더의 마커 파일을 기준으로 프로젝트 타입을 감지한다.</summary>
    private static ProjectInfo? DetectProjectType(string dir)
    {
        // .NET: .sln 또는 .csproj
        if (Directory.GetFiles(dir, "*.sln").Length > 0)
            return new ProjectInfo(".NET Solution", "*.sln", "dotnet build", "dotnet test", "dotnet run",
                "dotnet format --verify-no-changes", "dotnet format");

        // Checks run in a fixed order and the first hit wins. A .sln beats a .csproj, a folder
        // with both a .sln and package.json counts as .NET, and any marker beats the *.py fallback
        // at the end. GetFiles here searches only the top level of dir.
        if (Directory.GetFiles(dir, "*.csproj").Length > 0)
            return new ProjectInfo(".NET Project", "*.csproj", "dotnet build", "dotnet test", "dotnet run",
                "dotnet format --verify-no-changes", "dotnet format");

        // Maven: pom.xml
        if (File.Exists(Path.Combine(dir, "pom.xml")))
            return new ProjectInfo("Maven", "pom.xml", "mvn compile", "mvn test", "mvn exec:java",
                "mvn checkstyle:check", "");

        // Gradle: build.gradle / build.gradle.kts
        if (Directory.GetFiles(dir, "build.gradle*").Length > 0)
            return new ProjectInfo("Gradle", "build.gradle", "gradle build", "gradle test", "gradle run",
                "gradle check", "");

        // Node.js: package.json
        if (File.Exists(Path.Combine(dir, "package.json")))
            return new ProjectInfo("Node.js", "package.json", "npm run build", "npm test", "npm start",
                "npx eslint .", "npx prettier --write .");

        // CMake: CMakeLists.txt
        if (File.Exists(Path.Combine(dir, "CMakeLists.txt")))
            return new ProjectInfo("CMake", "CMakeLists.txt", "cmake --build build", "ctest --test-dir build", "",
                "", "");

        // Python: pyproject.toml / setup.py
        if (File.Exists(Path.Combine(dir, "pyproject.toml")))
            return new ProjectInfo("Python (pyproject)", "pyproject.toml", "python -m build", "python -m pytest",
                "", "python -m ruff check .", "python -m black .");

        // setup.py is reached only when no pyproject.toml exists. Its run command is a bare
        // 'python' with no script argument.
        if (File.Exists(Path.Combine(dir, "setup.py")))
            return new ProjectInfo("Python (setup.py)", "setup.py", "python setup.py build", "python -m pytest",
                "python", "python -m ruff check .", "python -m black .");

        // Make: Makefile
        if (File.Exists(Path.Combine(dir, "Makefile")))
            return new ProjectInfo("Make", "Makefile", "make", "make test", "make run",
                "make lint", "make format");

        // Python scripts (fallback)
        if (Directory.GetFiles(dir, "*.py").Length > 0)
            return new ProjectInfo("Python Scripts", "*.py", "", "python -m pytest", "python",
                "python -m ruff check .", "python -m black .");

        // Null means no marker matched. ExecuteAsync treats it as an Ok answer for detect and as a
        // failure for the other non-custom actions.
        return null;
    }

    /// <summary>감지된 프로젝트 정보.</summary>
    private record ProjectInfo(
        string Type,
        string Marker,
        string BuildCommand,
        string TestCommand,
        string RunCommand,
        string LintCommand,
        string FormatCommand);
}
