/*
 * Runs a build, test, run, lint, format or caller-supplied command in the work folder or one of
 * its subfolders, and reports the exit code and captured output. ExecuteAsync resolves the
 * directory and confirms it lies inside the work folder. It detects the project type from marker
 * files, then either reports that detection or maps the action to a command. Custom commands are
 * screened against a substring blocklist and write permission is requested. The command then runs
 * through cmd.exe under a timeout linked to the caller's token, and a nonzero exit code becomes a
 * failure result.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>
/// 빌드/테스트/런 도구.
/// 프로젝트 타입을 자동 감지하여 적절한 빌드 명령을 실행합니다.
/// 지원: .NET (dotnet), Maven (mvn), Gradle, Node.js (npm), Python (pytest), CMake, Make.
/// </summary>
public class BuildRunTool : IAgentTool
{
    public string Name => "build_run";
    public string Description =>
        "Detect project type and run build/test commands. " +
        "Supports: .NET (dotnet), Maven (mvn), Gradle, Node.js (npm), Python (pytest), CMake, Make. " +
        "Actions: detect (show project type), build, test, run, custom (run arbitrary command with longer timeout).";

    /// <summary>프로젝트 타입별 빌드 설정.</summary>
    private record ProjectInfo(
        string Type,
        string Marker,
        string BuildCommand,
        string TestCommand,
        string RunCommand,
        string LintCommand,
        string FormatCommand);

    /// <summary>위험한 명령어 패턴 — 차단 대상.</summary>
    private static readonly string[] DangerousPatterns =
    [
        "format ", "del /s", "rd /s", "rmdir /s", "rm -rf",
        "Remove-Item -Recurse -Force", "Stop-Computer", "Restart-Computer",
        "shutdown", "taskkill /f", "reg delete", "reg add",
        "net user", "net localgroup", "schtasks /create", "schtasks /delete",
    ];

    /// <summary>
    /// A new schema object is built on every access.
    /// </summary>
    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["action"] = new()
            {
                Type = "string",
                Description = "Action to perform: detect, build, test, run, lint, format, custom",
                Enum = ["detect", "build", "test", "run", "lint", "format", "custom"]
            },
            ["command"] = new()
            {
                Type = "string",
                Description = "Custom command to execute (required for action='custom')"
            },
            ["project_path"] = new()
            {
                Type = "string",
                Description = "Subdirectory within work folder (optional, defaults to work folder root)"
            },
        },
        Required = ["action"]
    };

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct)
    {
        // The "detect" fallback applies only when the value is JSON null; a missing action
        // property throws from GetProperty.
        var action = args.GetProperty("action").GetString() ?? "detect";
        var customCmd = args.TryGetProperty("command", out var cmd) ? cmd.GetString() ?? "" : "";
        var subPath = args.TryGetProperty("project_path", out var pp) ? pp.GetString() ?? "" : "";

        // 작업 디렉토리 결정
        var workDir = context.WorkFolder;
        if (!string.IsNullOrEmpty(subPath))
        {
            // Path.Combine returns subPath alone when it is rooted and keeps ".." segments, so
            // only the normalized check below decides whether the result stays inside the work
            // folder.
            workDir = Path.Combine(workDir, subPath);
            if (!IsInsideFolder(context.WorkFolder, workDir))
                return ToolResult.Fail($"작업 폴더 외부 경로는 사용할 수 없습니다: {subPath}");
        }
        // With no subPath, workDir is the raw work folder, and this is where an empty or missing
        // folder is rejected.
        if (string.IsNullOrEmpty(workDir) || !Directory.Exists(workDir))
            return ToolResult.Fail($"작업 폴더가 유효하지 않습니다: {workDir}");

        // 프로젝트 타입 감지
        var project = DetectProjectType(workDir);

        // detect returns before the permission check and before any process starts, and it reports
        // a missing project as Ok rather than Fail.
        if (action == "detect")
        {
            if (project == null)
                return ToolResult.Ok($"프로젝트 감지 실패: {workDir}\n알려진 프로젝트 마커 파일이 없습니다.");

            return ToolResult.Ok(
                $"프로젝트 감지 완료:\n" +
                $"  타입: {project.Type}\n" +
                $"  마커: {project.Marker}\n" +
                $"  빌드: {project.BuildCommand}\n" +
                $"  테스트: {project.TestCommand}\n" +
                $"  실행: {project.RunCommand}\n" +
                $"  린트: {(string.IsNullOrEmpty(project.LintCommand) ? "(미지원)" : project.LintCommand)}\n" +
                $"  포맷: {(string.IsNullOrEmpty(project.FormatCommand) ? "(미지원)" : project.FormatCommand)}\n" +
                $"  경로: {workDir}");
        }

        // 실행할 명령 결정
        string? command;
        // custom needs no detected project, so project may be null on this branch.
        if (action == "custom")
        {
            if (string.IsNullOrWhiteSpace(customCmd))
                return ToolResult.Fail("custom 액션에는 command 파라미터가 필요합니다.");
            command = customCmd;
        }
        else
        {
            if (project == null)
            {
                return ToolResult.Fail(
                    $"프로젝트 타입을 감지할 수 없습니다. action='custom'으로 직접 명령을 지정하세요.");
            }

            // Unlisted actions fall back to the build command. Lint and format map empty strings
            // to null, so the check below rejects them, as it rejects CMake's empty run command.
            command = action switch
            {
                "build" => project.BuildCommand,
                "test" => project.TestCommand,
                "run" => project.RunCommand,
                "lint" => string.IsNullOrEmpty(project.LintCommand) ? null : project.LintCommand,
                "format" => string.IsNullOrEmpty(project.FormatCommand) ? null : project.FormatCommand,
                _ => project.BuildCommand
            };

            if (string.IsNullOrEmpty(command))
                return ToolResult.Fail($"이 프로젝트 타입({project.Type})에서 '{action}' 작업은 지원되지 않습니다.");
        }

        // 위험 명령 차단
        foreach (var pattern in DangerousPatterns)
        {
            // Only custom commands are screened, with case-insensitive substring matching, so "RM
            // -RF build" is refused. Detected commands skip this step, and "dotnet format
            // --verify-no-changes" would otherwise match "format ".
            if (action == "custom" && command.Contains(pattern, StringComparison.OrdinalIgnoreCase))
                return ToolResult.Fail($"차단된 명령 패턴: {pattern}");
        }

        // 쓰기 권한 체크
        if (!await context.CheckWritePermissionAsync(Name, workDir))
            return ToolResult.Fail("빌드 실행 권한이 거부되었습니다.");

        // 빌드 타임아웃 (설정에서 가져오기, 또는 기본 120초)
        var timeout = context.Llm?.Code?.BuildTimeout ?? 120;

        try
        {
            // Both streams are redirected, which requires UseShellExecute to be false. cmd.exe /C
            // runs the whole string as one shell command line.
            var psi = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/C {command}",
                WorkingDirectory = workDir,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };

            // The linked source fires on caller cancellation or after timeout seconds, whichever
            // comes first; the catch clauses at the end tell the two apart by checking ct.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(timeout));

            using var proc = Process.Start(psi);
            // Process.Start can return null instead of throwing, so that case is reported
            // separately.
            if (proc == null) return ToolResult.Fail("프로세스 시작 실패");

            // stdout과 stderr를 동시에 읽기 — 데드락 방지.
            var stdoutTask = proc.StandardOutput.ReadToEndAsync(cts.Token);
            var stderrTask = proc.StandardError.ReadToEndAsync(cts.Token);
            try
            {
                await proc.WaitForExitAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
                // Killing the whole tree also stops programs that cmd.exe launched. Errors from
                // Kill are ignored, and the rethrow lets the outer catch classify the
                // cancellation.
                try { proc.Kill(entireProcessTree: true); } catch { }
                throw;
            }

            // Both reads are awaited only after exit, so the strings hold the complete output.
            var stdout = await stdoutTask;
            var stderr = await stderrTask;

            // 출력 크기 제한 (stdout 8000, stderr 4000자)
            if (stdout.Length > 8000) stdout = stdout[..8000] + "\n... (출력 잘림)";
            // For example, a 10,000-character stdout keeps its first 8000 characters plus the
            // truncation marker.
            if (stderr.Length > 4000) stderr = stderr[..4000] + "\n... (출력 잘림)";

            var sb = new StringBuilder();
            sb.AppendLine($"[{action}] {command}");
            sb.AppendLine($"[Exit code: {proc.ExitCode}]");
            if (!string.IsNullOrWhiteSpace(stdout)) sb.AppendLine(stdout);
            if (!string.IsNullOrWhiteSpace(stderr)) sb.AppendLine($"[stderr]\n{stderr}");

            // The exit code alone decides the outcome, so stderr text with exit code 0 still
            // yields Ok.
            return proc.ExitCode == 0
                ? ToolResult.Ok(sb.ToString())
                : ToolResult.Fail(sb.ToString());
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // This branch is chosen only when the caller's token was cancelled; any other
            // cancellation came from CancelAfter and is reported as a timeout.
            return ToolResult.Fail($"빌드가 취소되었습니다: {command}");
        }
        catch (OperationCanceledException)
        {
            return ToolResult.Fail($"빌드 타임아웃 ({timeout}초 초과): {command}");
        }
        catch (Exception ex)
        {
            // Any other exception, such as cmd.exe failing to start, becomes a failure carrying
            // its message.
            return ToolResult.Fail($"실행 오류: {ex.Message}");
        }
    }

    /// <summary>
    /// 경로가 기준 폴더(또는 그 하위)에 속하는지 확인합니다.
    /// </summary>
    private static bool IsInsideFolder(string baseDir, string path)
    {
        // An empty base resolves to the current directory. Both sides are made absolute, lose
        // their trailing separators and are compared without regard to case.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir));
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        if (full.Equals(root, StringComparison.OrdinalIgnoreCase))
            return true;
        // A drive root such as C:\ keeps its separator after trimming, hence the check. Requiring
        // the separator makes C:\work2 fail against root C:\work while C:\work\src passes.
        var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 작업 폴더에서 프로젝트 마커 파일을 감지하여 프로젝트 타입을 판별합니다.
    /// </summary>
    private static ProjectInfo? DetectProjectType(string dir)
    {
        // .NET Solution
        if (Directory.GetFiles(dir, "*.sln").Length > 0)
            return new ProjectInfo(".NET Solution", "*.sln", "dotnet build", "dotnet test", "dotnet run",
                "dotnet format --verify-no-changes", "dotnet format");

        // .NET Project
        if (Directory.GetFiles(dir, "*.csproj").Length > 0)
            return new ProjectInfo(".NET Project", "*.csproj", "dotnet build", "dotnet test", "dotnet run",
                "dotnet format --verify-no-changes", "dotnet format");

        // Maven
        if (File.Exists(Path.Combine(dir, "pom.xml")))
            return new ProjectInfo("Maven", "pom.xml", "mvn compile", "mvn test", "mvn exec:java",
                "mvn checkstyle:check", "");

        // Gradle
        if (Directory.GetFiles(dir, "build.gradle*").Length > 0)
            return new ProjectInfo("Gradle", "build.gradle", "gradle build", "gradle test", "gradle run",
                "gradle check", "");

        // Node.js
        if (File.Exists(Path.Combine(dir, "package.json")))
            return new ProjectInfo("Node.js", "package.json", "npm run build", "npm test", "npm start",
                "npx eslint .", "npx prettier --write .");

        // CMake
        if (File.Exists(Path.Combine(dir, "CMakeLists.txt")))
            return new ProjectInfo("CMake", "CMakeLists.txt", "cmake --build build", "ctest --test-dir build", "",
                "", "");

        // Python (pyproject.toml)
        if (File.Exists(Path.Combine(dir, "pyproject.toml")))
            return new ProjectInfo("Python (pyproject)", "pyproject.toml", "python -m build", "python -m pytest",
                "", "python -m ruff check .", "python -m black .");

        // Python (setup.py)
        if (File.Exists(Path.Combine(dir, "setup.py")))
            return new ProjectInfo("Python (setup.py)", "setup.py", "python setup.py build", "python -m pytest",
                "python", "python -m ruff check .", "python -m black .");

        // Makefile
        if (File.Exists(Path.Combine(dir, "Makefile")))
            return new ProjectInfo("Make", "Makefile", "make", "make test", "make run", "make lint", "make format");

        // Python scripts (.py files)
        if (Directory.GetFiles(dir, "*.py").Length > 0)
            return new ProjectInfo("Python Scripts", "*.py", "", "python -m pytest", "python",
                "python -m ruff check .", "python -m black .");

        // No marker matched. The checks run in a fixed order and the first hit wins, so a folder
        // holding both a .sln and a package.json is reported as a .NET Solution. Only the top
        // level of dir is searched.
        return null;
    }
}
