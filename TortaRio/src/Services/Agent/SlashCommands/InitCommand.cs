/*
 * Builds an AX.md rules file for the work folder by gathering facts about it and asking the model
 * to write the file. ExecuteAsync collects several pieces into one markdown block: a bounded
 * directory tree from GetDirectoryTree, the git branch, remotes and recent commits through
 * RunCommandAsync, a stack list from DetectTechStack, and excerpts of top-level package files. It
 * embeds that block in a prompt sent once to ctx.Llm. The reply loses any outer code fence and is
 * written to AX.md in the folder root. Nothing is written when the folder is missing or AX.md
 * already exists.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using TortaRio.Models;

namespace TortaRio.Services.Agent.SlashCommands;

/// <summary>
/// 프로젝트 루트를 탐색하여 AX.md 파일을 자동 생성하는 슬래시 커맨드.
///
/// 생성물: 프로젝트 구조, 기술 스택, 의존성 등을 분석하여
/// AX.md (프로젝트 루트에 위치)를 자동으로 만듦.
/// </summary>
public class InitCommand : ISlashCommand
{
    public string Name => "init";
    public string[] Aliases => System.Array.Empty<string>();
    public string Description => "프로젝트를 분석하여 AX.md 프로젝트 규칙을 자동 생성합니다";
    public string? ArgumentHint => null;
    public bool RequiresActiveSession => false;

    public async Task ExecuteAsync(string arguments, IAgentChatContext ctx, CancellationToken ct)
    {
        var workDir = ctx.WorkFolder;
        if (string.IsNullOrEmpty(workDir) || !Directory.Exists(workDir))
        {
            await ctx.SendSystemMessageAsync("작업 폴더가 설정되지 않았습니다.");
            return;
        }

        var axMdPath = Path.Combine(workDir, "AX.md");
        // An existing AX.md is never overwritten, so running the command again only prints this
        // message until the user deletes the file.
        if (File.Exists(axMdPath))
        {
            await ctx.SendSystemMessageAsync(
                $"AX.md가 이미 존재합니다: `{axMdPath}`\n" +
                "기존 파일을 덮어쓰려면 삭제 후 다시 실행하세요.");
            return;
        }

        await ctx.SendSystemMessageAsync("프로젝트를 분석하고 있습니다...");

        // 프로젝트 구조 스캔
        var info = new StringBuilder();
        info.AppendLine("## 프로젝트 구조");

        // 디렉토리 트리 (깊이 3, 최대 50항목)
        var structure = GetDirectoryTree(workDir, maxDepth: 3, maxItems: 50);
        info.AppendLine($"```\n{structure}\n```");

        // Git 정보
        var gitDir = Path.Combine(workDir, ".git");
        // Git details are gathered only when a .git directory sits in the folder root. Each git
        // call yields an empty string on failure or timeout, and empty outputs are left out of the
        // section.
        if (Directory.Exists(gitDir))
        {
            info.AppendLine("\n## Git 정보");
            var branch = await RunCommandAsync("git", "branch --show-current", workDir, ct);
            var remotes = await RunCommandAsync("git", "remote -v", workDir, ct);
            var recentCommits = await RunCommandAsync("git", "log --oneline -5", workDir, ct);
            if (!string.IsNullOrWhiteSpace(branch)) info.AppendLine($"- 현재 브랜치: {branch.Trim()}");
            if (!string.IsNullOrWhiteSpace(remotes)) info.AppendLine($"- 리모트:\n```\n{remotes.Trim()}\n```");
            if (!string.IsNullOrWhiteSpace(recentCommits)) info.AppendLine($"- 최근 커밋:\n```\n{recentCommits.Trim()}\n```");
        }

        // 기술 스택 감지
        info.AppendLine("\n## 감지된 기술 스택");
        var detectedStack = DetectTechStack(workDir);
        foreach (var s in detectedStack) info.AppendLine($"- {s}");

        // 패키지 파일 내용 (참고용)
        var configFiles = new[]
        {
            "package.json", "tsconfig.json", "*.csproj", "Cargo.toml",
            "go.mod", "pyproject.toml", "requirements.txt"
        };
        foreach (var pattern in configFiles)
        {
            // Patterns with a wildcard are matched against top-level files only, while plain names
            // are checked directly. At most two files per pattern are read, and each is cut to
            // 3000 characters plus an ellipsis line, so a 5000-character package.json contributes
            // its first 3000.
            var files = pattern.Contains('*')
                ? Directory.GetFiles(workDir, pattern, SearchOption.TopDirectoryOnly)
                : File.Exists(Path.Combine(workDir, pattern))
                    ? new[] { Path.Combine(workDir, pattern) }
                    : System.Array.Empty<string>();

            foreach (var file in files.Take(2))
            {
                var content = File.ReadAllText(file, Encoding.UTF8);
                if (content.Length > 3000)
                    content = content[..3000] + "\n...";
                info.AppendLine($"\n## {Path.GetFileName(file)}");
                info.AppendLine($"```\n{content.Trim()}\n```");
            }
        }

        // LLM에게 분석 요청
        var prompt = $"""
            아래 프로젝트 정보를 분석하여 AX.md (프로젝트 규칙 파일)를 생성하세요.

            AX.md는 AI 에이전트가 이 프로젝트에서 작업할 때 참고하는 규칙 파일입니다.
            다음 섹션을 포함하세요:

            1. **프로젝트 개요** — 프로젝트 이름, 목적, 기술 스택 요약 (2-3문장)
            2. **코드 컨벤션** — 언어/프레임워크에 맞는 명명 규칙, 파일 구조, 코딩 스타일
            3. **빌드 & 테스트** — 빌드 명령, 테스트 실행 방법, 린트/포맷 도구
            4. **작업 가이드라인** — PR 규칙, 커밋 메시지 형식, 브랜치 전략
            5. **주의사항** — 민감 파일, 수정 금지 영역, 환경별 차이

            마크다운 형식으로 작성하세요. AX.md 내용만 출력하세요 (다른 설명 없이).

            {info}
            """;

        // The model call, the fence stripping and the file write share one try, so a failure in
        // any of them is reported as a chat message instead of propagating.
        try
        {
            var messages = new System.Collections.Generic.List<ChatMessage>
            {
                new() { Role = "user", Content = prompt }
            };

            var axMdContent = await ctx.Llm.SendAsync(messages, ct);

            // LLM 응답에서 코드블록 마커 제거 (```markdown ... ``` 처리)
            axMdContent = axMdContent.Trim();
            // Removes one outer fence if the model wrapped its answer. For a reply of ```markdown,
            // a newline, # Title, a newline and ```, the 11-character opener and the 3-character
            // closer are cut, and the final Trim leaves # Title.
            if (axMdContent.StartsWith("```markdown"))
                axMdContent = axMdContent[11..];
            else if (axMdContent.StartsWith("```"))
                axMdContent = axMdContent[3..];
            if (axMdContent.EndsWith("```"))
                axMdContent = axMdContent[..^3];
            axMdContent = axMdContent.Trim();

            File.WriteAllText(axMdPath, axMdContent, Encoding.UTF8);

            await ctx.SendSystemMessageAsync(
                $"## AX.md 생성 완료\n\n`{axMdPath}`에 프로젝트 규칙이 생성되었습니다.\n" +
                "내용을 검토하고 필요에 따라 수정하세요.");
        }
        catch (Exception ex)
        {
            await ctx.SendSystemMessageAsync($"AX.md 생성 실패: {ex.Message}");
        }
    }

    private static string GetDirectoryTree(string rootDir, int maxDepth, int maxItems)
    {
        var sb = new StringBuilder();
        var count = 0;
        // The counter is passed by reference through every recursive call, so maxItems caps
        // entries across all levels rather than per directory.
        BuildTree(sb, rootDir, "", maxDepth, 0, ref count, maxItems);
        return sb.ToString();
    }

    private static void BuildTree(StringBuilder sb, string dir, string indent,
        int maxDepth, int depth, ref int count, int maxItems)
    {
        // Depth starts at 0 for the root, so a maxDepth of 3 lists the root's entries, their
        // children and their grandchildren, then stops.
        if (depth >= maxDepth || count >= maxItems) return;

        // Only directories are filtered by these names, so a file called build or bin is still
        // listed.
        var skipDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "node_modules", ".git", "bin", "obj", ".vs", ".idea", "__pycache__",
            "venv", ".venv", "dist", "build", ".next", "target", ".cache"
        };

        // An unreadable directory, such as one with denied access, is skipped silently, and
        // whatever was already appended stays in the tree.
        try
        {
            // Directories come before files, and each group is sorted by name. Directory.Exists
            // decides both the folder marker and whether to recurse.
            var entries = Directory.GetFileSystemEntries(dir)
                .Select(e => new { Path = e, IsDir = Directory.Exists(e), Name = Path.GetFileName(e)! })
                .Where(e => !e.IsDir || !skipDirs.Contains(e.Name))
                .OrderByDescending(e => e.IsDir)
                .ThenBy(e => e.Name)
                .ToList();

            foreach (var entry in entries)
            {
                // When the shared budget runs out, one "more" line is written and the rest of this
                // directory is skipped. Each enclosing level that still has entries writes its own
                // such line when it resumes.
                if (count >= maxItems)
                {
                    sb.AppendLine($"{indent}... ({entries.Count - entries.IndexOf(entry)}+ more)");
                    break;
                }

                sb.AppendLine($"{indent}{(entry.IsDir ? "📁 " : "  ")}{entry.Name}");
                count++;

                if (entry.IsDir)
                    BuildTree(sb, entry.Path, indent + "  ", maxDepth, depth + 1, ref count, maxItems);
            }
        }
        catch (Exception) { /* 접근 거부 등 무시 */ }
    }

    /// <summary>
    /// Looks only at the folder's top level for marker files and returns labels in a fixed order.
    /// Several labels can match, and a placeholder is returned when none do, so the section is
    /// never empty.
    /// </summary>
    private static System.Collections.Generic.List<string> DetectTechStack(string dir)
    {
        var stack = new System.Collections.Generic.List<string>();

        bool Has(string file) => File.Exists(Path.Combine(dir, file));
        bool HasGlob(string pattern) => Directory.GetFiles(dir, pattern, SearchOption.TopDirectoryOnly).Length > 0;

        if (Has("package.json")) stack.Add("Node.js / npm");
        if (Has("tsconfig.json")) stack.Add("TypeScript");
        if (HasGlob("*.csproj")) stack.Add(".NET / C#");
        if (HasGlob("*.sln")) stack.Add("Visual Studio Solution");
        if (Has("Cargo.toml")) stack.Add("Rust / Cargo");
        if (Has("go.mod")) stack.Add("Go");
        if (Has("pyproject.toml") || Has("setup.py") || Has("requirements.txt")) stack.Add("Python");
        if (Has("Gemfile")) stack.Add("Ruby");
        if (Has("pom.xml") || Has("build.gradle")) stack.Add("Java");
        if (Has("docker-compose.yml") || Has("Dockerfile")) stack.Add("Docker");
        if (Directory.Exists(Path.Combine(dir, ".github", "workflows"))) stack.Add("GitHub Actions CI");
        if (Has("Makefile")) stack.Add("Make");

        if (stack.Count == 0) stack.Add("(감지된 프레임워크 없음)");

        return stack;
    }

    /// <summary>
    /// Returns the command's standard output, with a 10-second limit linked to the caller's token.
    /// It returns an empty string if the process cannot start, times out, is cancelled or throws.
    /// </summary>
    private static async Task<string> RunCommandAsync(string cmd, string args, string workDir, CancellationToken ct)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(10));

            var psi = new ProcessStartInfo
            {
                FileName = cmd, Arguments = args, WorkingDirectory = workDir,
                UseShellExecute = false, RedirectStandardOutput = true,
                RedirectStandardError = true, CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            using var proc = Process.Start(psi);
            if (proc == null) return "";

            var output = await proc.StandardOutput.ReadToEndAsync(cts.Token);
            await proc.WaitForExitAsync(cts.Token);
            return output;
        }
        catch (Exception) { return ""; }
    }
}
