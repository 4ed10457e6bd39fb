/*
 * Helpers that SkillService, SkillDefinition and PathBasedSkillActivator call: the runtime check
 * behind a skill's "requires", the $ARGUMENTS substitution and the !`command` expansion of a skill
 * body, and the path patterns of a path-scoped skill.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace TortaRio.Services.Agent;

/// <summary>스킬 requires 런타임(python, node ...)이 PATH에 있는지 확인합니다. 결과는 캐시됩니다.</summary>
public static class RuntimeDetector
{
    private static readonly ConcurrentDictionary<string, bool> _cache = new(StringComparer.OrdinalIgnoreCase);

    public static bool IsAvailable(string runtime)
    {
        if (string.IsNullOrWhiteSpace(runtime)) return true;
        return _cache.GetOrAdd(runtime.Trim(), r => CandidateNames(r).Any(IsOnPath));
    }

    private static IEnumerable<string> CandidateNames(string runtime) => runtime.ToLowerInvariant() switch
    {
        "python" or "python3" => new[] { "python", "python3", "py" },
        "node" or "nodejs" or "node.js" => new[] { "node" },
        _ => new[] { runtime },
    };

    private static bool IsOnPath(string exe)
    {
        var exts = OperatingSystem.IsWindows()
            ? (Environment.GetEnvironmentVariable("PATHEXT") ?? ".EXE;.CMD;.BAT").Split(';')
            : new[] { "" };
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
        {
            if (string.IsNullOrWhiteSpace(dir)) continue;
            foreach (var ext in exts)
            {
                try
                {
                    if (File.Exists(Path.Combine(dir.Trim(), exe + ext))) return true;
                }
                catch (ArgumentException) { }
            }
        }
        return false;
    }
}

/// <summary>스킬 본문의 $ARGUMENTS, $1..$N, $이름 치환.</summary>
public static class SkillArgumentSubstitution
{
    public static string Substitute(string body, IReadOnlyList<string>? namedArgs, string? arguments)
    {
        if (string.IsNullOrEmpty(body)) return body;
        var args = arguments?.Trim() ?? "";
        var parts = Regex.Matches(args, "\"([^\"]*)\"|(\\S+)")
            .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)
            .ToList();

        var result = body.Replace("$ARGUMENTS", args);
        if (namedArgs != null)
        {
            // 긴 이름부터 치환해 $lib가 $lib_name을 먼저 먹지 않게 합니다.
            foreach (var (name, index) in namedArgs.Select((n, i) => (n, i)).OrderByDescending(x => x.n.Length))
                result = result.Replace("$" + name, index < parts.Count ? parts[index] : "");
        }
        return Regex.Replace(result, @"\$(\d+)", m =>
        {
            var n = int.Parse(m.Groups[1].Value);
            // Out of range ($5 with two arguments, or a price such as $100) stays as written.
            return n >= 1 && n <= parts.Count ? parts[n - 1] : m.Value;
        });
    }
}

/// <summary>스킬 본문의 !`command`를 그 명령의 출력으로 바꿉니다 (작업 폴더에서 병렬 실행).</summary>
public static class SkillInlineCommandProcessor
{
    private static readonly Regex CommandPattern = new(@"!`([^`]+)`", RegexOptions.Compiled);
    private const int TimeoutMs = 15_000;

    public static async Task<string> ProcessAsync(string body, string? workFolder, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(body)) return body;
        var matches = CommandPattern.Matches(body).Cast<Match>().ToList();
        if (matches.Count == 0) return body;

        var outputs = await Task.WhenAll(matches.Select(m => RunAsync(m.Groups[1].Value, workFolder, ct)));
        var sb = new StringBuilder(body);
        for (var i = matches.Count - 1; i >= 0; i--)
            sb.Remove(matches[i].Index, matches[i].Length).Insert(matches[i].Index, outputs[i]);
        return sb.ToString();
    }

    private static async Task<string> RunAsync(string command, string? workFolder, CancellationToken ct)
    {
        try
        {
            var psi = OperatingSystem.IsWindows()
                ? new ProcessStartInfo("cmd.exe") { ArgumentList = { "/c", command } }
                : new ProcessStartInfo("/bin/sh") { ArgumentList = { "-c", command } };
            psi.WorkingDirectory = !string.IsNullOrEmpty(workFolder) && Directory.Exists(workFolder)
                ? workFolder : Environment.CurrentDirectory;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;

            using var proc = Process.Start(psi);
            if (proc == null) return "";
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeoutMs);
            var stdout = proc.StandardOutput.ReadToEndAsync(cts.Token);
            var stderr = proc.StandardError.ReadToEndAsync(cts.Token);
            try { await proc.WaitForExitAsync(cts.Token); }
            catch (OperationCanceledException)
            {
                try { proc.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                return $"[명령 시간 초과: {command}]";
            }
            var output = (await stdout).TrimEnd();
            return output.Length > 0 ? output : (await stderr).TrimEnd();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return $"[명령 실행 실패: {ex.Message}]";
        }
    }
}

public static class SkillDefinitionPathExtensions
{
    /// <summary>Paths 값(쉼표 또는 줄 구분, YAML 목록의 "- " 허용)을 패턴 목록으로 나눕니다.</summary>
    public static List<string> GetPathPatterns(this SkillDefinition skill)
        => (skill.Paths ?? "")
            .Split(new[] { ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim().TrimStart('-').Trim().Trim('"', '\''))
            .Where(p => p.Length > 0)
            .ToList();
}
