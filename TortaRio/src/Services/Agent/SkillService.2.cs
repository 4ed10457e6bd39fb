using System.IO;
using System.IO.Compression;
using System.Text;

namespace TortaRio.Services.Agent;

/// <summary>
/// 스킬(Skill) 로더 — 폴더에서 .skill.md 파일을 스캔하여 사용자 정의 스킬을 로드합니다.
///
/// 지원 경로:
///   1. exe 옆 skills/ 폴더 (기본 제공 스킬)
///   2. %APPDATA%\TortaRio\skills\ 폴더 (사용자 설치 스킬)
///   3. 설정에서 지정한 추가 경로
///
/// 스킬 파일 형식:
/// ---
/// name: skill-name
/// label: UI에 표시될 이름
/// description: 설명
/// icon: \uE768
/// ---
/// (시스템 프롬프트 본문 — AX Agent로 실행됨)
/// </summary>
public static class SkillService
{
    private static List<SkillDefinition> _skills = new();
    private static string _lastFolder = "";

    /// <summary>로드된 스킬 목록.</summary>
    public static IReadOnlyList<SkillDefinition> Skills => _skills;

    /// <summary>지정한 폴더에서 스킬을 로드합니다. 표준 경로도 함께 스캔.</summary>
    public static void LoadSkills(string? customFolder = null)
    {
        var folders = new List<string>();

        // 1) exe 옆 skills/
        string exeSkills = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "skills");
        if (Directory.Exists(exeSkills)) folders.Add(exeSkills);

        // 2) %APPDATA%/TortaRio/skills/
        string appDataSkills = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TortaRio", "skills");
        if (Directory.Exists(appDataSkills)) folders.Add(appDataSkills);

        // 3) 사용자 지정 폴더
        if (!string.IsNullOrEmpty(customFolder) && Directory.Exists(customFolder))
            folders.Add(customFolder);

        var loaded = new List<SkillDefinition>();
        var seenNames = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var folder in folders)
        {
            // 레거시 형식: *.skill.md 단일 파일
            foreach (var file in Directory.GetFiles(folder, "*.skill.md"))
            {
                try
                {
                    var skill = ParseSkillFile(file);
                    if (skill != null && seenNames.Add(skill.Name))
                        loaded.Add(skill);
                }
                catch (Exception ex)
                {
                    LogService.Warn($"스킬 로드 실패 [{file}]: {ex.Message}");
                }
            }

            // 표준 형식: <folder>/SKILL.md (폴더명으로 식별)
            try
            {
                foreach (var skillDir in Directory.GetDirectories(folder))
                {
                    var skillMd = Path.Combine(skillDir, "SKILL.md");
                    if (!File.Exists(skillMd)) continue;
                    try
                    {
                        var skill = ParseSkillFile(skillMd);
                        if (skill != null && seenNames.Add(skill.Name))
                            loaded.Add(skill);
                    }
                    catch (Exception ex)
                    {
                        LogService.Warn($"스킬 로드 실패 [{skillMd}]: {ex.Message}");
                    }
                }
            }
            catch { /* 디렉토리 접근 실패 무시 */ }
        }

        // ── 런타임 요구사항 검사 ──
        foreach (var skill in loaded)
        {
            if (!string.IsNullOrEmpty(skill.Requires))
            {
                var runtimes = skill.Requires.Split(',').Select(r => r.Trim());
                skill.IsAvailable = runtimes.All(r => RuntimeDetector.IsAvailable(r));
            }
        }

        _skills = loaded;
        _lastFolder = customFolder ?? "";

        int unavailableCount = loaded.Count(s => !s.IsAvailable);
        LogService.Info($"스킬 {loaded.Count}개 로드 완료" + (unavailableCount > 0 ? $" (런타임 미충족 {unavailableCount}개)" : ""));
    }

    /// <summary>이름으로 스킬을 찾습니다.</summary>
    public static SkillDefinition? Find(string name)
    {
        return _skills.FirstOrDefault(s =>
            s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// 슬래시 명령어 매칭: '/' 뒤에 입력된 텍스트에 매칭되는 스킬 목록 반환.
    /// 예: "/stan" → { daily-standup }
    /// </summary>
    public static List<SkillDefinition> MatchSlashCommand(string input)
    {
        if (!input.StartsWith('/')) return new();
        var query = input; // "/stan"
        return _skills.Where(s =>
            ("/" + s.Name).StartsWith(query, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// 사용자 스킬 폴더를 만들고, 없는 예제 스킬 파일 3개를 생성합니다.
    /// </summary>
    public static void EnsureSkillFolder()
    {
        string folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TortaRio", "skills");
        if (!Directory.Exists(folder))
            Directory.CreateDirectory(folder);

        CreateExampleSkill(folder, "daily-standup.skill.md", "daily-standup", "데일리 스탠드업",
            "작업 폴더의 최근 변경사항을 요약하여 데일리 스탠드업 보고서를 생성합니다.",
            @"작업 폴더의 Git 상태와 최근 커밋을 분석하여 데일리 스탠드업 보고서를 작성하세요.

다음 도구를 사용하세요:
1. git_tool (action: log, args: ""--oneline -10"") — 최근 커밋 확인
2. git_tool (action: status) — 현재 변경사항 확인
3. git_tool (action: diff, args: ""--stat"") — 변경 파일 통계

보고서 형식:
## 📋 데일리 스탠드업 보고서

### ✅ 완료한 작업
- 최근 커밋 기반으로 정리

### 🔄 진행 중인 작업
- 현재 수정 중인 파일 기반

### ⚠️ 블로커/이슈
- TODO/FIXME가 있으면 표시

한국어로 작성하세요.");

        CreateExampleSkill(folder, "bug-hunt.skill.md", "bug-hunt", "버그 탐색",
            "작업 폴더에서 잠재적 버그 패턴을 검색합니다.",
            @"작업 폴더의 코드에서 잠재적 버그 패턴을 찾아 보고하세요.

다음 도구를 사용하세요:
1. grep_tool — 위험 패턴 검색:
   - 빈 catch 블록: catch\s*\{\s*\}
   - TODO/FIXME: (TODO|FIXME|HACK|XXX)
   - .Result/.Wait(): \.(Result|Wait\(\))
   - 하드코딩된 자격증명: (password|secret|apikey)\s*=\s*""
2. code_review (action: diff_review, focus: bugs) — 최근 변경사항 버그 검사

결과를 심각도별로 분류하여 보고하세요:
- 🔴 CRITICAL: 즉시 수정 필요
- 🟡 WARNING: 검토 필요
- 🔵 INFO: 개선 권장

한국어로 작성하세요.");

        CreateExampleSkill(folder, "code-explain.skill.md", "code-explain", "코드 설명",
            "지정한 파일의 코드를 상세히 설명합니다.",
            @"사용자가 지정한 파일 또는 작업 폴더의 주요 파일을 읽고 상세히 설명하세요.

다음 도구를 사용하세요:
1. file_read — 파일 내용 읽기
2. folder_map — 프로젝트 구조 파악 (필요시)

설명 포함 사항:
- 파일의 역할과 책임
- 주요 클래스/함수의 목적
- 데이터 흐름
- 외부 의존성
- 개선 포인트 (있다면)

한국어로 쉽게 설명하세요. 코드 블록을 활용하여 핵심 부분을 인용하세요.");
    }

    // ─── 스킬 내보내기/가져오기 ─────────────────────────────────────

    /// <summary>
    /// 스킬을 .skill.zip으로 내보냅니다.
    /// 스킬 .md 파일 + 번들 루틴을 포함합니다.
    /// </summary>
    public static string? ExportSkill(SkillDefinition skill, string outputDir)
    {
        try
        {
            if (!File.Exists(skill.FilePath))
            {
                LogService.Warn($"스킬 내보내기 실패: 파일 없음 — {skill.FilePath}");
                return null;
            }

            string safeName = skill.Name + ".skill.zip";
            string outputPath = Path.Combine(outputDir, safeName);
            if (!IsInsideFolder(outputDir, outputPath))
            {
                LogService.Warn($"스킬 내보내기 실패: 잘못된 스킬 이름 — {skill.Name}");
                return null;
            }

            if (File.Exists(outputPath)) File.Delete(outputPath);

            using var zip = ZipFile.Open(outputPath, ZipArchiveMode.Create);

            if (skill.IsStandardFormat)
            {
                // 표준 폴더 형식: 폴더 전체를 포함 (스크립트 제외 — 바이너리 안전)
                string? dir = Path.GetDirectoryName(skill.FilePath);
                if (dir != null && Directory.Exists(dir))
                {
                    string folderName = Path.GetFileName(dir);
                    foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                    {
                        // exe/dll/bat/ps1 등 실행 파일은 제외
                        string ext = Path.GetExtension(file).ToLowerInvariant();
                        if (ext is ".exe" or ".dll" or ".bat" or ".cmd" or ".ps1" or ".sh") continue;

                        string entryName = folderName + "/" + Path.GetRelativePath(dir, file).Replace('\\', '/');
                        zip.CreateEntryFromFile(file, entryName, CompressionLevel.Optimal);
                    }
                }
            }
            else
            {
                // 레거시 단일 파일: 스킬 .md만
                string entryName = Path.GetFileName(skill.FilePath);
                zip.CreateEntryFromFile(skill.FilePath, entryName, CompressionLevel.Optimal);
            }

            LogService.Info($"스킬 내보내기 완료: {outputPath}");
            return outputPath;
        }
        catch (Exception ex)
        {
            LogService.Warn($"스킬 내보내기 실패: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// .skill.zip / .zip 파일에서 스킬을 가져옵니다.
    /// 반환값: 가져온 스킬 수
    /// </summary>
    public static int ImportSkills(string zipPath)
    {
        try
        {
            if (!File.Exists(zipPath))
            {
                LogService.Warn($"스킬 가져오기 실패: 파일 없음 — {zipPath}");
                return 0;
            }

            string appDataSkills = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "TortaRio", "skills");
            if (!Directory.Exists(appDataSkills))
                Directory.CreateDirectory(appDataSkills);

            using var zip = ZipFile.OpenRead(zipPath);

            // 실행 파일 차단: .exe/.dll/.bat/.ps1/.cmd/.sh 등
            var blockedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                { ".exe", ".dll", ".bat", ".cmd", ".ps1", ".sh", ".com", ".scr", ".msi" };
            foreach (var entry in zip.Entries)
            {
                if (blockedExtensions.Contains(Path.GetExtension(entry.Name)))
                {
                    LogService.Warn($"스킬 가져오기 차단: 실행 가능 파일 포함 — {entry.FullName}");
                    return 0;
                }
            }

            bool hasSkillMd = zip.Entries.Any(e =>
                e.Name.EndsWith(".skill.md", StringComparison.OrdinalIgnoreCase)
                || e.Name.Equals("SKILL.md", StringComparison.OrdinalIgnoreCase));

            if (!hasSkillMd)
            {
                LogService.Warn("스킬 가져오기 실패: zip에 .skill.md 또는 SKILL.md 파일 없음");
                return 0;
            }

            int imported = 0;
            foreach (var entry in zip.Entries)
            {
                if (string.IsNullOrEmpty(entry.Name)) continue;

                string destPath = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                // zip slip 방어: 상위 디렉토리 탈출 차단
                if (destPath.Contains("..")) continue;
                destPath = Path.Combine(appDataSkills, destPath);
                if (!IsInsideFolder(appDataSkills, destPath)) continue;

                // 상위 디렉토리 생성 (폴더 구조 보존)
                string? destDir = Path.GetDirectoryName(destPath);
                if (destDir != null && !Directory.Exists(destDir))
                    Directory.CreateDirectory(destDir);

                entry.ExtractToFile(destPath, overwrite: true);
                if (entry.Name.EndsWith(".skill.md", StringComparison.OrdinalIgnoreCase)
                    || entry.Name.Equals("SKILL.md", StringComparison.OrdinalIgnoreCase))
                    imported++;
            }

            if (imported > 0)
            {
                LogService.Info($"스킬 가져오기 완료: {imported}개 스킬 ({zipPath})");
                LoadSkills(_lastFolder); // 재로드
            }

            return imported;
        }
        catch (Exception ex)
        {
            LogService.Warn($"스킬 가져오기 실패: {ex.Message}");
            return 0;
        }
    }

    /// <summary>
    /// 다양한 도구 이름을 AX Commander 도구 이름으로 변환합니다.
    /// Claude Code: Bash → process, Read → file_read 등.
    /// </summary>
    public static string MapToolNames(string skillBody)
    {
        if (string.IsNullOrEmpty(skillBody)) return skillBody;

        foreach (var (source, target) in ToolNameMap)
        {
            // 단어 경계를 고려한 치환 (부분 매칭 방지)
            // 코드 블록 내부(`Bash`) 또는 괄호 내부(Bash) 패턴만 치환
            skillBody = skillBody.Replace($"`{source}`", $"`{target}`");
            skillBody = skillBody.Replace($"({source})", $"({target})");
        }
        return skillBody;
    }

    // 도구 이름 매핑 테이블 (소스 → 대상)
    private static readonly Dictionary<string, string> ToolNameMap = new(StringComparer.Ordinal)
    {
        // Claude Code 도구 매핑
        ["Bash"] = "process", ["bash"] = "process",
        ["Read"] = "file_read", ["Write"] = "file_write", ["Edit"] = "file_edit",
        ["Glob"] = "glob", ["Grep"] = "grep_tool",
        ["WebSearch"] = "http_tool", ["WebFetch"] = "http_tool",
        // 대안 도구 이름 매핑
        ["execute_command"] = "process",
        ["read_file"] = "file_read", ["write_file"] = "file_write", ["edit_file"] = "file_edit",
        ["search_files"] = "glob", ["search_content"] = "grep_tool",
        ["list_files"] = "folder_map",
        ["shell"] = "process", ["terminal"] = "process",
        ["cat"] = "file_read", ["find"] = "glob", ["rg"] = "grep_tool",
        ["git"] = "git_tool",
    };

    private static bool IsInsideFolder(string baseFolder, string path)
    {
        string baseFull = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
        if (!Path.EndsInDirectorySeparator(baseFull))
            baseFull += Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(path);
        return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
    }

    private static void CreateExampleSkill(string folder, string fileName, string name,
        string label, string description, string body)
    {
        var path = Path.Combine(folder, fileName);
        if (File.Exists(path)) return; // 이미 존재하면 생성 안 함

        var content = $@"---
name: {name}
label: {label}
description: {description}
icon: \uE768
---

{body.Trim()}";

        // 줄마다 앞 공백을 제거하고 UTF-8로 저장
        File.WriteAllText(path, string.Join('\n', content.Split('\n').Select(l => l.TrimStart())),
            Encoding.UTF8);
    }

    // ─── 스킬 파서 ───────────────────────────────────────────────

    /// <summary>
    /// .skill.md 파일을 파싱하여 SkillDefinition으로 변환.
    /// 파일 형식: YAML 프론트매터(---) + 본문
    /// </summary>
    private static SkillDefinition? ParseSkillFile(string filePath)
    {
        var text = File.ReadAllText(filePath, Encoding.UTF8);

        // 프론트매터 추출: 첫 번째 --- 이후 두 번째 --- 사이
        if (!text.TrimStart().StartsWith("---"))
            return null;

        int firstDash = text.IndexOf("---", StringComparison.Ordinal);
        int secondDash = text.IndexOf("---", firstDash + 3, StringComparison.Ordinal);
        if (secondDash < 0) return null;

        var frontmatter = text[(firstDash + 3)..secondDash].Trim();
        var body = text[(secondDash + 3)..].Trim();

        // 간단한 YAML 파싱 (key: value)
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string? currentParent = null; // 중첩 키 추적 (metadata:)
        foreach (var line in frontmatter.Split('\n'))
        {
            // 들여쓰기된 하위 키 처리 (metadata.label, metadata.icon 등)
            if (currentParent != null && (line.StartsWith("  ") || line.StartsWith("\t")))
            {
                var trimmed = line.TrimStart();
                var subColonIdx = trimmed.IndexOf(':');
                if (subColonIdx <= 0) continue;
                var subKey = trimmed[..subColonIdx].Trim();
                var subVal = trimmed[(subColonIdx + 1)..].Trim().Trim('"', '\'');
                fields[$"{currentParent}.{subKey}"] = subVal;
                continue;
            }

            currentParent = null;
            var colonIdx = line.IndexOf(':');
            if (colonIdx <= 0) continue;
            var key = line[..colonIdx].Trim();
            var value = line[(colonIdx + 1)..].Trim().Trim('"', '\'');
            // 값이 비었으면 중첩 객체의 부모 키일 수 있음 (metadata:)
            if (string.IsNullOrEmpty(value))
                currentParent = key;
            else
                fields[key] = value;
        }

        // 표준 형식(SKILL.md): name이 프론트매터에 없으면 폴더명에서 추출
        string folderName = Path.GetFileName(Path.GetDirectoryName(filePath) ?? "");
        string fileBaseName = Path.GetFileNameWithoutExtension(filePath).Replace(".skill", "");
        string defaultName = filePath.EndsWith("SKILL.md", StringComparison.OrdinalIgnoreCase)
            ? folderName
            : fileBaseName;

        var name = fields.GetValueOrDefault("name", defaultName);
        if (string.IsNullOrEmpty(name)) return null;

        // 표준 형식: metadata.label, metadata.icon 지원 (중첩 키)
        var label = fields.GetValueOrDefault("label", "") ?? "";
        var icon = fields.GetValueOrDefault("icon", "") ?? "";
        if (string.IsNullOrEmpty(label) && fields.TryGetValue("metadata.label", out var metaLabel))
            label = metaLabel ?? "";
        if (string.IsNullOrEmpty(icon) && fields.TryGetValue("metadata.icon", out var metaIcon))
            icon = metaIcon ?? "";

        return new SkillDefinition
        {
            Id = name,
            Name = name,
            Label = string.IsNullOrEmpty(label) ? name : label,
            Description = fields.GetValueOrDefault("description", "") ?? "",
            Icon = string.IsNullOrEmpty(icon) ? "\uE768" : ConvertUnicodeEscape(icon),
            SystemPrompt = MapToolNames(body),
            FilePath = filePath,
            // 표준 메타데이터 필드
            License = fields.GetValueOrDefault("license", "") ?? "",
            Compatibility = fields.GetValueOrDefault("compatibility", "") ?? "",
            AllowedTools = fields.GetValueOrDefault("allowed-tools", "") ?? "",
            // 런타임 요구사항
            Requires = fields.GetValueOrDefault("requires", "") ?? "",
            // 탭별 표시 제어
            Tabs = fields.GetValueOrDefault("tabs", "all") ?? "all",
        };
    }

    /// <summary>
    /// JSON 기반 유니코드 이스케이프(\uXXXX)를 실제 유니코드 문자로 변환합니다.
    /// YAML 프론트매터에서는 \\uE768 형식으로 저장되므로, 더블 백슬래시도 처리합니다.
    /// </summary>
    private static string ConvertUnicodeEscape(string value)
    {
        if (string.IsNullOrEmpty(value)) return value;
        // \\uE768 또는 \uE768 형식 모두 처리
        return System.Text.RegularExpressions.Regex.Replace(value,
            @"\\u([0-9a-fA-F]{4})",
            m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
    }
}

/// <summary>스킬 정의.</summary>
public class SkillDefinition
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Label { get; init; } = "";
    public string Description { get; init; } = "";
    public string Icon { get; init; } = "\uE768";
    public string SystemPrompt { get; init; } = "";
    public string FilePath { get; init; } = "";

    // 표준 호환 메타데이터 필드
    /// <summary>라이선스 (참조용)</summary>
    public string License { get; init; } = "";
    /// <summary>호환성 설명</summary>
    public string Compatibility { get; init; } = "";
    /// <summary>허용된 도구 (참조용, AX Commander 도구명으로 자동 매핑)</summary>
    public string AllowedTools { get; init; } = "";

    /// <summary>
    /// 런타임 요구사항 (쉼표 구분). 예: "python,node" 또는 "git"
    /// 빈 문자열이면 모든 환경에서 사용 가능.
    /// </summary>
    public string Requires { get; init; } = "";

    /// <summary>
    /// 탭별 스킬 표시 제어. 빈 문자열이면 모든 탭에서 표시.
    /// 예: "코드" → 코드 탭에서만, "코드,파일" → 코드/파일 탭에서만
    /// </summary>
    public string Tabs { get; init; } = "all";

    /// <summary>현재 활성 탭에서 이 스킬을 표시해야 하는지.</summary>
    public bool IsVisibleInTab(string activeTab)
    {
        if (string.IsNullOrEmpty(Tabs) || Tabs.Equals("all", StringComparison.OrdinalIgnoreCase))
            return true;

        return Tabs.Split(',')
            .Select(t => t.Trim().ToLowerInvariant())
            .Any(t => t == "all" || t == activeTab.ToLowerInvariant());
    }

    /// <summary>필수 런타임이 모두 설치되어 실행 가능한지.</summary>
    public bool IsAvailable { get; set; } = true;

    /// <summary>표준 폴더 형식(폴더/SKILL.md)인지 여부.</summary>
    public bool IsStandardFormat
        => FilePath.EndsWith("SKILL.md", StringComparison.OrdinalIgnoreCase);

    /// <summary>런타임 미충족 시 UI에 표시할 힌트.</summary>
    public string UnavailableHint
    {
        get
        {
            if (IsAvailable || string.IsNullOrEmpty(Requires)) return "";
            var missing = Requires.Split(',')
                .Select(r => r.Trim())
                .Where(r => !RuntimeDetector.IsAvailable(r))
                .ToArray();
            if (missing.Length == 0) return "";
            return $"({string.Join(", ", missing.Select(r => char.ToUpper(r[0]) + r[1..]))} 필요)";
        }
    }
}
