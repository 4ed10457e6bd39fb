/*
 * Builds a text report of which IDEs, language runtimes and build tools can be found on a Windows
 * machine, filtered by category. IDE checks go through DetectIde with a detector that looks in the
 * registry, a known install folder or PATH. Command-line tools go through DetectCommand, which
 * finds the command with where.exe, runs its version command, and otherwise reports an environment
 * variable. Child processes all start through RunQuick, which turns any failure into null. The
 * finished report sits in a static cache shared by all instances and is reused for 60 seconds.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>
/// 개발 환경에 설치된 도구(IDE, 런타임, 빌드 도구)를 감지합니다.
/// Windows 레지스트리 + PATH 검색으로 설치 여부를 확인합니다.
/// </summary>
public class DevEnvDetectTool : IAgentTool
{
    // 결과 캐시 — 익명 타입 대신 명시적 tuple 사용 (C# 패턴 매칭 제약 회피)
    private static (DateTime At, string Result)? _cache;

    public string Name => "dev_env_detect";
    public string Description => "Detect installed development tools on this machine. " +
        "Returns: IDEs (VS Code, Visual Studio, IntelliJ, PyCharm), " +
        "language runtimes (dotnet, python/conda, java, node, gcc/g++), " +
        "and build tools (MSBuild, Maven, Gradle, CMake, npm/yarn). " +
        "Use this before running build/test commands to know what's available.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["category"] = new ToolProperty
            {
                Type = "string",
                Description = "Detection category: all (default), ides, runtimes, build_tools",
                Enum = ["all", "ides", "runtimes", "build_tools"],
            },
        },
        Required = [],
    };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct)
    {
        // A missing category means all. An unknown value matches no section and yields only the
        // heading, which is still cached.
        var category = args.TryGetProperty("category", out var c) ? c.GetString() ?? "all" : "all";

        // 캐시 확인 (60초)
        if (_cache is var cached && cached is not null)
        {
            // The cache is not keyed by category. Within 60 seconds of the last fresh run, every
            // call gets that run's report, whatever category it asks for.
            var age = DateTime.UtcNow - cached.Value.At;
            if (age.TotalSeconds < 60)
                return Task.FromResult(ToolResult.Ok(cached.Value.Result));
        }

        var sb = new StringBuilder();
        sb.AppendLine("=== 개발 환경 감지 보고서 ===\n");

        if (category is "all" or "ides")
        {
            sb.AppendLine("## IDE");
            DetectIde(sb, "VS Code", DetectVsCode);
            DetectIde(sb, "Visual Studio", DetectVisualStudio);
            DetectIde(sb, "IntelliJ IDEA", () => DetectJetBrains("IntelliJ"));
            DetectIde(sb, "PyCharm", () => DetectJetBrains("PyCharm"));
            sb.AppendLine();
        }

        if (category is "all" or "runtimes")
        {
            sb.AppendLine("## Language Runtimes");
            // The third argument is only a fallback: the variable is reported just when the
            // command itself is not found.
            DetectCommand(sb, "dotnet", "dotnet --version", "DOTNET_ROOT");
            DetectCommand(sb, "python", "python --version", "PYTHON_HOME");
            DetectCommand(sb, "conda", "conda --version", "CONDA_PREFIX");
            DetectCommand(sb, "java", "java -version", "JAVA_HOME");
            DetectCommand(sb, "node", "node --version", "NODE_HOME");
            DetectCommand(sb, "npm", "npm --version", null);
            DetectCommand(sb, "gcc", "gcc --version", null);
            DetectCommand(sb, "g++", "g++ --version", null);
            sb.AppendLine();
        }

        if (category is "all" or "build_tools")
        {
            sb.AppendLine("## Build Tools");
            DetectCommand(sb, "MSBuild", "msbuild -version", null);
            DetectCommand(sb, "Maven", "mvn --version", "MAVEN_HOME");
            DetectCommand(sb, "Gradle", "gradle --version", "GRADLE_HOME");
            DetectCommand(sb, "CMake", "cmake --version", null);
            DetectCommand(sb, "yarn", "yarn --version", null);
            DetectCommand(sb, "pip", "pip --version", null);
            sb.AppendLine();
        }

        var result = sb.ToString();
        // The timestamp is taken after detection ends, so the 60-second window starts when this
        // run finishes.
        _cache = (DateTime.UtcNow, result);

        return Task.FromResult(ToolResult.Ok(result));
    }

    private static void DetectIde(StringBuilder sb, string name, Func<string?> detector)
    {
        var path = detector();
        if (path != null)
            sb.AppendLine($"  ✅ {name}: {path}");
        else
            sb.AppendLine($"  ❌ {name}: 미설치");
    }

    private static void DetectCommand(StringBuilder sb, string name, string versionCmd, string? envVar)
    {
        var envPath = envVar != null ? Environment.GetEnvironmentVariable(envVar) : null;
        // Only the first word of the version command is looked up, e.g. java for java -version.
        // Any non-null output counts as found, and its first line is shown as the location.
        var onPath = RunQuick("where.exe", versionCmd.Split(' ', 2)[0]);

        var version = "";
        if (onPath != null)
        {
            var parts = versionCmd.Split(' ', 2);
            // Only the first line of the version output is kept.
            var ver = RunQuick(parts[0], parts.Length > 1 ? parts[1] : "");
            if (ver != null)
                version = ver.Split('\n')[0].Trim();
        }

        if (onPath != null)
            sb.AppendLine($"  ✅ {name}: {version} ({onPath.Split('\n')[0].Trim()})");
        else if (envPath != null)
            sb.AppendLine($"  ⚠ {name}: 환경변수만 ({envVar}={envPath})");
        else
            sb.AppendLine($"  ❌ {name}: 미설치");
    }

    /// <summary>명령을 실행하고 stdout/stderr를 반환. 5초 타임아웃.</summary>
    private static string? RunQuick(string exe, string args)
    {
        try
        {
            // Going through cmd.exe /c lets PATH and PATHEXT resolve the name, so batch shims such
            // as npm.cmd start like executables.
            var psi = new ProcessStartInfo("cmd.exe", $"/c {exe} {args}")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var proc = Process.Start(psi);
            if (proc == null) return null;

            // Both streams are read to the end before WaitForExit runs. The 5-second wait
            // therefore begins only once the process has closed its output.
            var stdout = proc.StandardOutput.ReadToEnd();
            var stderr = proc.StandardError.ReadToEnd(); // java -version는 stderr에 출력
            proc.WaitForExit(5000);

            // Stdout is used when it has any non-whitespace text, otherwise stderr. Blank output
            // on both gives null, the same as a failed start or an exception.
            var combined = string.IsNullOrWhiteSpace(stdout) ? stderr : stdout;
            return string.IsNullOrWhiteSpace(combined) ? null : combined.Trim();
        }
        catch { return null; }
    }

    // ─── IDE 감지 ───────────────────────────────────────────────────

    private static string? DetectVsCode()
    {
        // 1. PATH에서 code
        var onPath = RunQuick("where.exe", "code");
        // where.exe may list several matches; only the first is used.
        if (onPath != null) return onPath.Split('\n')[0].Trim();

        // 2. 기본 설치 경로
        var userInstall = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "Microsoft VS Code", "Code.exe");
        if (File.Exists(userInstall)) return userInstall;

        return null;
    }

    private static string? DetectVisualStudio()
    {
        // 레지스트리 (64비트/32비트 뷰)
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\SxS\VS7");
            if (key != null)
            {
                // Value names are parsed as versions and tried newest first, e.g. 17.0 before
                // 15.0. Names that don't parse sort as 0.0, last. The first value naming an
                // existing directory wins.
                foreach (var name in key.GetValueNames().OrderByDescending(n => Version.TryParse(n, out var v) ? v : new Version()))
                {
                    var path = key.GetValue(name)?.ToString();
                    if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
                        return $"Visual Studio {name} ({path})";
                }
            }

            // The WOW6432Node key is consulted only when the first key gives no existing
            // directory.
            using var key32 = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\VisualStudio\SxS\VS7");
            if (key32 != null)
            {
                foreach (var name in key32.GetValueNames().OrderByDescending(n => Version.TryParse(n, out var v) ? v : new Version()))
                {
                    var path = key32.GetValue(name)?.ToString();
                    if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
                        return $"Visual Studio {name} ({path})";
                }
            }
        }
        catch { }

        // PATH에서 devenv
        var onPath = RunQuick("where.exe", "devenv");
        // Reached when neither key gives a result or a registry call throws.
        return onPath?.Split('\n')[0].Trim();
    }

    private static string? DetectJetBrains(string product)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey($@"SOFTWARE\JetBrains\{product}");
            if (key != null)
            {
                // 가장 최신 버전
                var subKeys = key.GetSubKeyNames().OrderByDescending(n => n).ToArray();
                if (subKeys.Length > 0)
                {
                    using var latest = key.OpenSubKey(subKeys[0]);
                    // InstallDir is preferred, with the subkey's default value as fallback.
                    var installDir = latest?.GetValue("InstallDir")?.ToString()
                                  ?? latest?.GetValue("")?.ToString();
                    if (!string.IsNullOrEmpty(installDir))
                        return $"{product} {subKeys[0]} ({installDir})";
                }
            }
        }
        catch { }
        return null;
    }
}
