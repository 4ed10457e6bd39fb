/*
 * Gathers instruction notes in Markdown from four levels: a machine-wide folder, the user's
 * roaming folder, the work folder and a local file in it. They are joined in that order into one
 * context string. CollectAll produces the ordered list that BuildMergedContext and GetByLevel both
 * build on, so each call rereads the disk. Unreadable files still appear, holding a placeholder
 * message instead of their text.
 */
using System.IO;

namespace TortaRio.Services.Agent;

/// <summary>
/// 계층형 메모리 서비스 (Managed → User → Project → Local).
///
/// 4단계 메모리 파일을 상향식(낮은 우선순위 → 높은 우선순위)으로 로드합니다:
///   Managed : %ProgramData%/TortaRio/AX.md  (조직 공통)
///   User    : %AppData%/TortaRio/AX.md       (사용자 개인 규칙)
///   Project : {workFolder}/AX.md              (프로젝트 공유, Git 커밋)
///   Local   : {workFolder}/AX.local.md        (개인 로컬, .gitignore)
///
/// 나중에 로드된 항목이 이전 항목을 덮어씁니다 (충돌 시 더 구체적인 로컬이 우선).
/// </summary>
public class HierarchicalMemoryService
{
    /// <summary>
    /// The numeric values follow the load order, lowest priority first.
    /// </summary>
    public enum MemoryLevel { Managed = 0, User = 1, Project = 2, Local = 3 }

    public record MemoryFile(MemoryLevel Level, string FilePath, string Content);

    private static readonly string ManagedDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TortaRio");

    private static readonly string UserDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TortaRio");

    /// <summary>
    /// 4단계 메모리 파일을 모두 로드합니다 (존재하는 것만).
    /// </summary>
    public IReadOnlyList<MemoryFile> CollectAll(string workFolder)
    {
        var result = new List<MemoryFile>();

        // Managed (조직 공통 — ProgramData)
        CollectFromDir(result, MemoryLevel.Managed, ManagedDir);

        // User
        CollectFromDir(result, MemoryLevel.User, UserDir);

        // User rules/ directory (all .md files — no frontmatter globbing needed globally)
        var userRules = Path.Combine(UserDir, "rules");
        // After the user AX.md, every .md file in the user rules folder is added at the same User
        // level.
        CollectRules(result, MemoryLevel.User, userRules);

        // Project (workspace)
        if (!string.IsNullOrEmpty(workFolder) && Directory.Exists(workFolder))
        {
            // Project files need an existing work folder, while the local file below only needs a
            // non-empty folder name; its File.Exists check covers a missing folder.
            CollectFromDir(result, MemoryLevel.Project, workFolder);

            var projectRules = Path.Combine(workFolder, ".ax", "rules");
            CollectRules(result, MemoryLevel.Project, projectRules);
        }

        // Local (workspace/AX.local.md)
        if (!string.IsNullOrEmpty(workFolder))
        {
            var localFile = Path.Combine(workFolder, "AX.local.md");
            if (File.Exists(localFile))
                result.Add(new MemoryFile(MemoryLevel.Local, localFile, ReadSafe(localFile)));
        }

        return result;
    }

    /// <summary>
    /// 모든 메모리 파일을 하나의 문자열로 결합합니다 (낮은 우선순위 ↑).
    /// </summary>
    public string BuildMergedContext(string workFolder, int maxChars = 40000)
    {
        var files = CollectAll(workFolder);
        if (files.Count == 0) return string.Empty;

        var sb = new System.Text.StringBuilder();
        foreach (var f in files)
        {
            // The size check uses only the content length, not the header line. With maxChars
            // 40000, 39800 chars already built and a 500-char file, remaining is 200, so a partial
            // header and the first 200 chars are added.
            if (sb.Length + f.Content.Length > maxChars)
            {
                var remaining = maxChars - sb.Length;
                if (remaining > 100)
                {
                    sb.AppendLine($"# [{f.Level}] {Path.GetFileName(f.FilePath)} (일부)");
                    sb.AppendLine(f.Content[..remaining]);
                }
                // Once one file overflows, all later files are dropped even if they are small. If
                // 100 or fewer chars remain, the overflowing file is left out entirely.
                break;
            }

            sb.AppendLine($"# [{f.Level}] {Path.GetFileName(f.FilePath)}");
            sb.AppendLine(f.Content);
            sb.AppendLine();
        }

        return sb.ToString();
    }

    /// <summary>레벨별 파일을 반환합니다.</summary>
    public IReadOnlyList<MemoryFile> GetByLevel(string workFolder, MemoryLevel level) =>
        CollectAll(workFolder).Where(f => f.Level == level).ToList();

    // ─── 내부 헬퍼 ──────────────────────────────────────────────────────

    private static void CollectFromDir(List<MemoryFile> result, MemoryLevel level, string dir)
    {
        // AX.md
        var main = Path.Combine(dir, "AX.md");
        if (File.Exists(main))
            result.Add(new MemoryFile(level, main, ReadSafe(main)));
    }

    private static void CollectRules(List<MemoryFile> result, MemoryLevel level, string rulesDir)
    {
        if (!Directory.Exists(rulesDir)) return;

        // Rule files are sorted by path, so they load in name order within their level.
        foreach (var rulesFile in Directory.GetFiles(rulesDir, "*.md").OrderBy(f => f))
        {
            result.Add(new MemoryFile(level, rulesFile, ReadSafe(rulesFile)));
        }
    }

    private static string ReadSafe(string path)
    {
        // A read failure yields a bracketed failure note naming the path, so the file still takes
        // its place in the merged output.
        try { return File.ReadAllText(path, System.Text.Encoding.UTF8); }
        catch (Exception) { return "[파일 읽기 실패: " + path + "]"; }
    }
}
