/*
 * Builds a text report of which IDEs, language runtimes and build tools are present on a Windows
 * machine. ExecuteAsync picks the report sections from the category argument. For each tool it
 * calls DetectIde with a detector function or DetectCommand with a command line, and both append
 * one marked line to a shared StringBuilder. Command-line tools are located with where.exe and
 * queried for their version through RunQuick, which starts a hidden process and returns its
 * trimmed output or null. IDEs are looked up in the registry, on the PATH or at a default install
 * path, and each finished report is cached for 60 seconds.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace TortaRio.Services.Agent;

/// <summary>
/// Development environment detection tool.
/// Detects IDEs, language runtimes and build tools.
/// </summary>
public class DevEnvDetectTool : IAgentTool
{
    /// <summary>
    /// The cache is static, so every instance shares it. It holds only the most recent category, so
    /// alternating between two categories rebuilds the report each time.
    /// </summary>
    private static (DateTime At, string Category, string Result)? _cache;

    public string Name => "dev_env_detect";
    public string Description =>
        "Detect installed development tools on this machine. Returns: " +
        "IDEs (VS Code, Visual Studio, IntelliJ, PyCharm), " +
        "language runtimes (dotnet, python/conda, java, node, gcc/g++), " +
        "and build tools (MSBuild, Maven, Gradle, CMake, npm/yarn). " +
        "Use this before running build/test commands to know what's available.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["category"] = new()
            {
                Type = "string",
                Description = "Detection category: all (default), ides, runtimes, build_tools",
                Enum = new() { "all", "ides", "runtimes", "build_tools" }
            }
        },
        Required = new()
    };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct)
    {
        // An unknown category string matches none of the sections below. It yields only the report
        // heading, which is then cached like any other result.
        var category = args.TryGetProperty("category", out var cp) ? cp.GetString() ?? "all" : "all";

        // 60초 캐시 — IDE/런타임 설치 상태는 분 단위로 변하지 않으므로 재사용
        if (_cache.HasValue && _cache.Value.Category == category && (DateTime.UtcNow - _cache.Value.At).TotalSeconds < 60)
            return Task.FromResult(ToolResult.Ok(_cache.Value.Result));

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
            // The name argument is the display label, and where.exe searches for the executable of
            // the version command. The environment variable is only a fallback, shown when the
            // command is not found.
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

        // The timestamp stored with the report is taken after all probes finish, so the 60-second
        // window counts from the end of detection.
        var result = sb.ToString();

        // 캐시에 저장
        _cache = (DateTime.UtcNow, category, result);

        return Task.FromResult(ToolResult.Ok(result));
    }

    private static void DetectIde(StringBuilder sb, string name, Func<string?> detector)
    {
        var result = detector();
        // A null from the detector means not found. Any non-null text, a path or a version
        // description, is printed as is.
        sb.AppendLine(result != null ? $"  ✅ {name}: {result}" : $"  ❌ {name}: 미설치");
    }

    private static void DetectCommand(StringBuilder sb, string name, string versionCmd, string? envVar)
    {
        string? envValue = null;
        if (envVar != null)
            envValue = Environment.GetEnvironmentVariable(envVar);

        // where.exe may print several matching paths, one per line, and only the first is shown.
        // The version command runs only after the tool has been found.
        string? cmdPath = RunQuick("where.exe", versionCmd.Split(' ', 2)[0]);
        string version = "";

        if (cmdPath != null)
        {
            // The command string is split at its first space into executable and arguments, so
            // java -version gives java and -version. Only the first line of the output is kept as
            // the version.
            var parts = versionCmd.Split(' ', 2);
            version = RunQuick(parts[0], parts.Length > 1 ? parts[1] : "") is { } v
                ? v.Split('\n')[0].Trim()
                : "";
        }

        // There are three outcomes: found on the PATH (check mark with version and path), only the
        // environment variable set (warning with its value), or neither (not installed).
        if (cmdPath != null)
            sb.AppendLine($"  ✅ {name}: {version} ({cmdPath.Split('\n')[0].Trim()})");
        else if (envValue != null)
            sb.AppendLine($"  ⚠ {name}: 환경변수만 ({envVar}={envValue})");
        else
            sb.AppendLine($"  ❌ {name}: 미설치");
    }

    private static string? RunQuick(string exe, string args)
    {
        try
        {
            // Output is redirected and no window is created, so the probe runs hidden. The command
            // runs through cmd.exe so batch and cmd scripts on the PATH also start. Any start
            // failure lands in the catch and returns null.
            var psi = new ProcessStartInfo("cmd.exe", $"/c {exe} {args}")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var p = Process.Start(psi);
            if (p == null) return null;
            // Both streams are read to the end before waiting, and the wait is capped at 5000 ms.
            // stderr is used when stdout is blank, because some tools, such as java -version,
            // print their version there.
            var stdout = p.StandardOutput.ReadToEnd();
            var stderr = p.StandardError.ReadToEnd();
            p.WaitForExit(5000);
            var output = string.IsNullOrWhiteSpace(stdout) ? stderr : stdout;
            return string.IsNullOrWhiteSpace(output) ? null : output.Trim();
        }
        catch (Exception) { return null; }
    }

    private static string? DetectVsCode()
    {
        // The code launcher on the PATH is preferred. Otherwise the per-user default install
        // location under local application data is checked.
        var codePath = RunQuick("where.exe", "code");
        if (codePath != null) return codePath.Split('\n')[0].Trim();

        // Check common install path
        var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var defaultPath = Path.Combine(localApp, "Programs", "Microsoft VS Code", "Code.exe");
        return File.Exists(defaultPath) ? defaultPath : null;
    }

    private static string? DetectVisualStudio()
    {
        try
        {
            // Each value under the VS7 key maps a version name to an install folder. Names are
            // tried in descending version order, and the first whose folder still exists wins. The
            // native registry view is checked first, then WOW6432Node, then devenv on the PATH; a
            // registry error skips straight to that last step.
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\SxS\VS7");
            if (key != null)
            {
                foreach (var name in key.GetValueNames().OrderByDescending(n => Version.TryParse(n, out var v) ? v : new Version()))
                {
                    var path = key.GetValue(name)?.ToString();
                    if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
                        return $"Visual Studio {name} ({path})";
                }
            }

            // Try WOW6432Node path
            using var key2 = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\WOW6432Node\Microsoft\VisualStudio\SxS\VS7");
            if (key2 != null)
            {
                foreach (var name in key2.GetValueNames().OrderByDescending(n => Version.TryParse(n, out var v) ? v : new Version()))
                {
                    var path = key2.GetValue(name)?.ToString();
                    if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
                        return $"Visual Studio {name} ({path})";
                }
            }
        }
        catch (Exception) { }

        var devenv = RunQuick("where.exe", "devenv");
        return devenv != null ? devenv.Split('\n')[0].Trim() : null;
    }

    private static string? DetectJetBrains(string product)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                $@"SOFTWARE\JetBrains\{product}");
            if (key != null)
            {
                // Only the subkey with the greatest name in descending string order is inspected.
                // Its InstallDir value is used, else its default value, and if neither is set no
                // other subkey is tried.
                var subKeys = key.GetSubKeyNames().OrderByDescending(n => n).ToArray();
                if (subKeys.Length > 0)
                {
                    using var subKey = key.OpenSubKey(subKeys[0]);
                    var installDir = subKey?.GetValue("InstallDir")?.ToString()
                                     ?? subKey?.GetValue("")?.ToString();
                    if (!string.IsNullOrEmpty(installDir))
                        return $"{product} {subKeys[0]} ({installDir})";
                }
            }
        }
        catch (Exception) { }

        // Registry errors and missing keys both report the product as not installed.
        return null;
    }
}
