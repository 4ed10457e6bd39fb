using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TortaRio.Services.Agent;

/// <summary>
/// 외부 스킬/플러그인 로더. 지원 형식:
///
/// 1) 단일 파일: {name}.skill.md — 하위 호환
/// 2) 표준 구조: {name}/SKILL.md + 보조 리소스 — 하위 호환
/// 3) Claude Code 구조: {name}/skills/{scope}/SKILL.md
/// 4) OpenCode 구조: {name}/command/{name}.md 또는 .opencode/commands/*.md (재귀)
///
/// 형식:
/// ---
/// name: "skill-name"
/// label: "표시 이름"
/// description: "대한 설명"
/// icon: "\uE768"
/// tabs: "code,cowork"
/// ---
/// {시스템 프롬프트 본문}
/// </summary>
public static class SkillService
{
    private static List<SkillDefinition> _skills = new();
    private static string _lastFolder = "";

    public static IReadOnlyList<SkillDefinition> Skills => _skills;

    /// <summary>스킬 폴더에서 .skill.md 및 SKILL.md 파일을 로드합니다.</summary>
    public static void LoadSkills(string? customFolder = null)
    {
        var folders = new List<string>();
        var appFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "skills");
        if (Directory.Exists(appFolder))
            folders.Add(appFolder);
        var userFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                      "TortaRio", "skills");
        if (Directory.Exists(userFolder))
            folders.Add(userFolder);
        if (!string.IsNullOrEmpty(customFolder) && Directory.Exists(customFolder))
            folders.Add(customFolder);

        var allSkills = new List<SkillDefinition>();
        var seen      = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var folder in folders)
        {
            // 1) 하위 호환: {name}.skill.md 단일 파일
            foreach (var file in Directory.GetFiles(folder, "*.skill.md"))
            {
                try
                {
                    var skill = ParseSkillFile(file);
                    if (skill != null && seen.Add(skill.Name))
                        allSkills.Add(skill);
                }
                catch (Exception ex)
                {
                    LogService.Warn($"스킬 로드 실패 [{file}]: {ex.Message}");
                }
            }

            // 2) 표준/확장 구조 탐색:
            //    - root/{skill}/SKILL.md
            //    - root/{scope}/{skill}/SKILL.md  (Claude Code 형태)
            //    - root/command/{name}.md          (OpenCode 형태)
            try
            {
                LoadSkillsRecursive(folder, folder, allSkills, seen);
            }
            catch (Exception)
            {
                // 루트 디렉토리 접근 오류는 무시
            }
        }

        // 3) requires 평가 — 필요 런타임 가용 여부 체크
        foreach (var skill in allSkills)
        {
            if (!string.IsNullOrEmpty(skill.Requires))
            {
                var required = skill.Requires.Split(',').Select(r => r.Trim());
                skill.IsAvailable = required.All(r => RuntimeDetector.IsAvailable(r));
            }
        }

        _skills = allSkills;
        _lastFolder = customFolder ?? "";
        var unavailable = allSkills.Count(s => !s.IsAvailable);
        LogService.Info($"스킬 {allSkills.Count}개 로드 완료" +
            (unavailable > 0 ? $" (런타임 미충족 {unavailable}개)" : ""));
    }

    /// <summary>이름으로 스킬 조회</summary>
    public static SkillDefinition? Find(string name) =>
        _skills.FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>내장 도구명 → tortario 도구명 매핑.</summary>
    private static readonly Dictionary<string, string> ToolNameMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Bash"] = "process",
        ["bash"] = "process",
        ["Read"] = "file_read",
        ["Write"] = "file_write",
        ["Edit"] = "file_edit",
        ["Glob"] = "glob",
        ["Grep"] = "grep_tool",
        ["WebSearch"] = "http_tool",
        ["WebFetch"] = "http_tool",
        ["execute_command"] = "process",
        ["read_file"] = "file_read",
        ["write_file"] = "file_write",
        ["edit_file"] = "file_edit",
        ["search_files"] = "glob",
        ["search_content"] = "grep_tool",
        ["list_files"] = "folder_map",
        ["shell"] = "process",
        ["terminal"] = "process",
        ["cat"] = "file_read",
        ["find"] = "glob",
        ["rg"] = "grep_tool",
        ["git"] = "git_tool",
    };

    /// <summary>
    /// 스킬 본문에 주입 데이터를 적용합니다 (백그라운드에서 셸 실행).
    /// 1. $ARGUMENTS / $N / $name 치환
    /// 2. !`command` 치환 (비동기 병렬 실행)
    /// </summary>
    public static async Task<string> PrepareSkillBodyAsync(
        SkillDefinition skill, string? arguments, string? workFolder,
        CancellationToken ct)
    {
        var body = skill.SystemPrompt;

        // 1. $ARGUMENTS / $N / $name 치환
        var namedArgs = skill.Arguments.Count > 0 ? skill.Arguments : null;
        body = SkillArgumentSubstitution.Substitute(body, namedArgs, arguments);

        // 2. 인라인 셸 명령 치환 !`command`
        body = await SkillInlineCommandProcessor.ProcessAsync(body, workFolder, ct);

        return body;
    }

    /// <summary>내장 도구명을 tortario 도구명으로 매핑합니다.</summary>
    public static string MapToolNames(string skillBody)
    {
        if (string.IsNullOrEmpty(skillBody)) return skillBody;

        foreach (var (external, tortario) in ToolNameMap)
        {
            // 코드 블록 내 도구명 치환: `Bash` → `process`
            skillBody = skillBody.Replace($"`{external}`", $"`{tortario}`", StringComparison.OrdinalIgnoreCase);
            // 괄호 내 치환: (Bash) → (process)
            skillBody = skillBody.Replace($"({external})", $"({tortario})", StringComparison.OrdinalIgnoreCase);
        }

        return skillBody;
    }

    /// <summary>
    /// 슬래시 명령 입력이 일치하는 스킬을 반환합니다.
    /// 입력이 "/"로 시작하면 이름이 포함된 스킬 필터링.
    /// </summary>
    public static List<SkillDefinition> MatchSlashCommand(string input)
    {
        if (!input.StartsWith('/')) return [];
        return _skills.Where(s => s.UserInvocable)
            .Where(s => ("/" + s.Name).StartsWith(input, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>기본 스킬 폴더를 생성하고 예제 파일을 배치합니다.</summary>
    public static void EnsureSkillFolder()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TortaRio", "skills");
        if (!Directory.Exists(folder))
            Directory.CreateDirectory(folder);

        // 예제 스킬 파일
        CreateExampleSkill(folder, "daily-standup.skill.md",
            name: "daily-standup",
            label: "데일리 스탠드업",
            description: "작업 폴더의 최근 변경사항을 요약하여 데일리 스탠드업 보고서를 생성합니다.",
            body: """
                작업 폴더의 Git 상태와 최근 커밋을 분석하여 데일리 스탠드업 보고서를 작성하세요.

                다음 도구를 사용하세요:
                1. git_tool (action: log, args: "--oneline -10") — 최근 커밋 확인
                2. git_tool (action: status) — 현재 변경사항 확인
                3. git_tool (action: diff, args: "--stat") — 변경 파일 통계

                보고서 형식:
                ## 📋 데일리 스탠드업 보고서

                ### ✅ 완료한 작업
                - 최근 커밋 기반으로 정리

                ### 🔄 진행 중인 작업
                - 현재 수정 중인 파일 기반

                ### ⚠️ 블로커/이슈
                - TODO/FIXME가 있으면 표시

                한국어로 작성하세요.
                """);

        CreateExampleSkill(folder, "bug-hunt.skill.md",
            name: "bug-hunt",
            label: "버그 탐색",
            description: "작업 폴더에서 잠재적 버그 패턴을 검색합니다.",
            body: """
                작업 폴더의 코드에서 잠재적 버그 패턴을 찾아 보고하세요.

                다음 도구를 사용하세요:
                1. grep_tool — 위험 패턴 검색:
                   - 빈 catch 블록: catch\s*\{\s*\}
                   - TODO/FIXME: (TODO|FIXME|HACK|XXX)
                   - .Result/.Wait(): \.(Result|Wait\(\))
                   - 하드코딩된 자격증명: (password|secret|apikey)\s*=\s*"
                2. code_review (action: diff_review, focus: bugs) — 최근 변경사항 버그 검사

                결과를 심각도별로 분류하여 보고하세요:
                - 🔴 CRITICAL: 즉시 수정 필요
                - 🟡 WARNING: 검토 필요
                - 🔵 INFO: 개선 권장

                한국어로 작성하세요.
                """);

        CreateExampleSkill(folder, "code-explain.skill.md",
            name: "code-explain",
            label: "코드 설명",
            description: "지정한 파일의 코드를 상세히 설명합니다.",
            body: """
                사용자가 지정한 파일 또는 작업 폴더의 주요 파일을 읽고 상세히 설명하세요.

                다음 도구를 사용하세요:
                1. file_read — 파일 내용 읽기
                2. folder_map — 프로젝트 구조 파악 (필요시)

                설명 포함 사항:
                - 파일의 역할과 책임
                - 주요 클래스/함수의 목적
                - 데이터 흐름
                - 외부 의존성
                - 개선 포인트 (있다면)

                한국어로 쉽게 설명하세요. 코드 블록을 활용하여 핵심 부분을 인용하세요.
                """);
    }

    private static void CreateExampleSkill(string folder, string fileName,
        string name, string label, string description, string body)
    {
        var path = Path.Combine(folder, fileName);
        if (File.Exists(path)) return;

        var content = $"---\nname: {name}\nlabel: {label}\ndescription: {description}\nicon: \\uE768\n---\n\n{body.Trim()}";
        // 줄 앞 공백 제거
        var lines = content.Split('\n').Select(l => l.TrimStart()).ToArray();
        File.WriteAllText(path, string.Join('\n', lines), Encoding.UTF8);
    }

    private static SkillDefinition? ParseSkillFile(string filePath)
        => ParseNamespacedSkillFile(filePath, namespacedName: null);

    private static SkillDefinition? ParseNamespacedSkillFile(string filePath, string? namespacedName)
    {
        var content = File.ReadAllText(filePath, Encoding.UTF8);

        if (!content.TrimStart().StartsWith("---")) return null;

        var first = content.IndexOf("---", StringComparison.Ordinal);
        var second = content.IndexOf("---", first + 3, StringComparison.Ordinal);
        if (second < 0) return null;

        var frontmatter = content[(first + 3)..second].Trim();
        var body = content[(second + 3)..].Trim();

        var meta = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string? currentObjKey = null;
        var hookLines = new List<string>();

        foreach (var line in frontmatter.Split('\n'))
        {
            // YAML 중첩 객체 처리: "metadata:" 이후 "  label:" 형태의 들여쓰기 라인
            if (currentObjKey != null && (line.StartsWith("  ") || line.StartsWith("\t")))
            {
                // hooks: 블록은 목록(- name)과 여러 단계를 담으므로 줄째 따로 모읍니다.
                if (currentObjKey.Equals("hooks", StringComparison.OrdinalIgnoreCase))
                    hookLines.Add(line);
                var innerLine = line.TrimStart();
                var innerColon = innerLine.IndexOf(':');
                if (innerColon > 0)
                {
                    var innerKey = innerLine[..innerColon].Trim();
                    var innerValue = innerLine[(innerColon + 1)..].Trim().Trim('"', '\'');
                    meta[$"{currentObjKey}.{innerKey}"] = innerValue;
                }
                continue;
            }

            currentObjKey = null;
            var colon = line.IndexOf(':');
            if (colon <= 0) continue;

            var key = line[..colon].Trim();
            var value = line[(colon + 1)..].Trim().Trim('"', '\'');

            // "metadata:" 처럼 값 없이 콜론으로 끝나는 경우 → 중첩 객체 시작
            if (string.IsNullOrEmpty(value))
            {
                currentObjKey = key;
                continue;
            }

            meta[key] = value;
        }

        var dirName   = Path.GetFileName(Path.GetDirectoryName(filePath) ?? "");
        var baseName  = Path.GetFileNameWithoutExtension(filePath).Replace(".skill", "");
        // SKILL.md는 폴더명, *.skill.md는 스킬명에서 이름 결정
        var standardName = filePath.EndsWith("SKILL.md", StringComparison.OrdinalIgnoreCase) ? dirName : baseName;

        var resolvedName = namespacedName
            ?? meta.GetValueOrDefault("name", standardName);
        if (string.IsNullOrEmpty(resolvedName)) return null;

        // YAML map 형식(label: "스킬명" in metadata 블록) 또는 최상위 키 모두 지원
        var resolvedLabel = meta.GetValueOrDefault("label", "") ?? "";
        var resolvedIcon  = meta.GetValueOrDefault("icon",  "") ?? "";
        if (string.IsNullOrEmpty(resolvedLabel) && meta.TryGetValue("metadata.label", out var ml)) resolvedLabel = ml ?? "";
        if (string.IsNullOrEmpty(resolvedIcon)  && meta.TryGetValue("metadata.icon",  out var mi)) resolvedIcon  = mi ?? "";

        // arguments 파싱: "key1, key2" 또는 "[key1, key2]" 형식
        var argsStr = meta.GetValueOrDefault("arguments", "") ?? "";
        var namedArgs = string.IsNullOrWhiteSpace(argsStr)
            ? Array.Empty<string>()
            : argsStr.Trim('[', ']').Split(',')
                     .Select(a => a.Trim().Trim('"', '\''))
                     .Where(a => a.Length > 0).ToArray();

        // user_invocable: "false"이면 /명령 목록에서 숨김
        var userInvocable = !(meta.GetValueOrDefault("user-invocable", "true") ?? "true")
                                .Equals("false", StringComparison.OrdinalIgnoreCase);

        var (hookNames, hookFilters) = ParseHookBlock(hookLines);
        if (hookNames.Length == 0)
            hookNames = string.Join(", ", SplitList(meta.GetValueOrDefault("hooks", "") ?? ""));
        bool IsTrue(string key) => (meta.GetValueOrDefault(key, "") ?? "").Equals("true", StringComparison.OrdinalIgnoreCase);

        return new SkillDefinition
        {
            Id              = resolvedName,
            Name            = resolvedName,
            Label           = string.IsNullOrEmpty(resolvedLabel) ? resolvedName : resolvedLabel,
            Description     = meta.GetValueOrDefault("description", "") ?? "",
            Icon            = string.IsNullOrEmpty(resolvedIcon) ? "\uE768" : ConvertUnicodeEscape(resolvedIcon),
            SystemPrompt    = MapToolNames(body),
            FilePath        = filePath,
            License         = meta.GetValueOrDefault("license", "") ?? "",
            Compatibility   = meta.GetValueOrDefault("compatibility", "") ?? "",
            AllowedTools    = meta.GetValueOrDefault("allowed-tools", "") ?? "",
            Requires        = meta.GetValueOrDefault("requires", "") ?? "",
            Tabs            = meta.GetValueOrDefault("tabs", "all") ?? "all",
            Context         = meta.GetValueOrDefault("context", "") ?? "",
            ModelOverride   = meta.GetValueOrDefault("model", "") ?? "",
            UserInvocable   = userInvocable,
            Paths           = meta.GetValueOrDefault("paths", "") ?? "",
            ScopedHooks     = meta.GetValueOrDefault("hooks", "") ?? "",
            Arguments       = namedArgs,
            WhenToUse       = meta.GetValueOrDefault("when_to_use", meta.GetValueOrDefault("when-to-use", "") ?? "") ?? "",
            Version         = meta.GetValueOrDefault("version", "") ?? "",
            Agent           = meta.GetValueOrDefault("agent", "") ?? "",
            Effort          = meta.GetValueOrDefault("effort", "") ?? "",
            DisableModelInvocation = IsTrue("disable-model-invocation") || IsTrue("disable_model_invocation"),
            Hooks           = hookNames,
            HookFilters     = hookFilters,
            IsSample        = IsTrue("sample"),
        };
    }

    /// <summary>
    /// hooks: 블록을 훅 이름 목록과 name@timing@tool 필터로 바꿉니다. 첫 단계의 pre/post 키는 모든
    /// 도구(*)에, 그 밖의 키는 도구 이름으로 그 아래의 pre/post에 적용됩니다. 한 줄 값("a, b")과
    /// 도구 아래의 목록은 이름마다 필터를 하나씩 만들고, 도구 없이 timing 아래에 둔 목록은 그 timing의
    /// 훅 전체(*@timing@*)로 둡니다 — 이름은 hook_names가 따로 제한합니다.
    /// </summary>
    private static (string Hooks, string HookFilters) ParseHookBlock(List<string> lines)
    {
        var names = new List<string>();
        var filters = new List<string>();
        string tool = "*", timing = "";
        var toolIndent = -1;

        void Add(string name, bool listed)
        {
            name = name.Trim().Trim('"', '\'');
            if (name.Length == 0 || timing.Length == 0) return;
            if (!names.Contains(name)) names.Add(name);
            var filter = listed && tool == "*" ? $"*@{timing}@*" : $"{name}@{timing}@{tool}";
            if (!filters.Contains(filter)) filters.Add(filter);
        }

        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0) continue;
            if (trimmed.StartsWith('-'))
            {
                Add(trimmed[1..], listed: true);
                continue;
            }
            var colon = trimmed.IndexOf(':');
            if (colon <= 0) continue;
            var key = trimmed[..colon].Trim();
            var indent = line.Length - line.TrimStart().Length;
            if (key.Equals("pre", StringComparison.OrdinalIgnoreCase) || key.Equals("post", StringComparison.OrdinalIgnoreCase))
            {
                // 도구 키와 같은 깊이 이하로 돌아온 timing은 다시 모든 도구에 적용됩니다.
                if (indent <= toolIndent) { tool = "*"; toolIndent = -1; }
                timing = key.ToLowerInvariant();
                foreach (var name in trimmed[(colon + 1)..].Trim().Trim('[', ']').Split(','))
                    Add(name, listed: false);
            }
            else
            {
                tool = key;
                toolIndent = indent;
                timing = "";
            }
        }
        return (string.Join(", ", names), string.Join(", ", filters));
    }

    private static IEnumerable<string> SplitList(string value) =>
        value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// 스킬의 실행 메타데이터를 에이전트 루프가 읽는 "[Skill Runtime Policy]" 블록("- key: value" 줄)으로
    /// 만듭니다. allowed_tools는 내장 도구명을 tortario 도구명으로 바꾼 집합(정렬)입니다.
    /// 메타데이터가 하나도 없으면 빈 문자열을 돌려줍니다.
    /// </summary>
    public static string BuildRuntimeDirective(SkillDefinition skill)
    {
        var lines = new List<string>();
        void Add(string key, string value)
        {
            if (!string.IsNullOrWhiteSpace(value)) lines.Add($"- {key}: {value.Trim()}");
        }

        Add("execution_context", skill.ExecutionContext);
        Add("preferred_agent", skill.Agent);
        Add("reasoning_effort", skill.Effort);
        Add("preferred_model", skill.Model);
        Add("allowed_tools", string.Join(", ", SplitList(skill.AllowedTools)
            .Select(t => ToolNameMap.GetValueOrDefault(t, t))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(t => t, StringComparer.Ordinal)));
        Add("hook_names", string.Join(", ", SplitList(skill.Hooks)));
        Add("hook_filters", string.Join(", ", SplitList(skill.HookFilters)));
        if (skill.DisableModelInvocation) lines.Add("- disable_model_invocation: true");

        return lines.Count == 0 ? "" : "[Skill Runtime Policy]\n" + string.Join("\n", lines);
    }

    /// <summary>\uXXXX 유니코드 이스케이프 표현을 실제 유니코드 문자로 변환합니다.</summary>
    private static string ConvertUnicodeEscape(string value)
    {
        if (string.IsNullOrEmpty(value)) return value;
        return Regex.Replace(value, @"\\u([0-9a-fA-F]{4})",
            m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
    }

    /// <summary>
    /// 스킬을 zip 패키지로 내보냅니다.
    /// - 표준 구조 스킬(폴더 내 SKILL.md): 폴더 전체(보조 리소스 포함) 압축
    /// - 단일 파일 스킬(.skill.md): 해당 파일만 압축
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

            var zipName  = $"{skill.Name.Replace(':', '-')}.skill.zip";
            var zipPath  = Path.Combine(outputDir, zipName);

            if (File.Exists(zipPath)) File.Delete(zipPath);

            using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);

            if (skill.IsStandardFormat)
            {
                // 표준 구조: 폴더 전체 압축 (실행 파일 및 스크립트 제외)
                var skillDir = Path.GetDirectoryName(skill.FilePath);
                if (skillDir != null && Directory.Exists(skillDir))
                {
                    var folderName = Path.GetFileName(skillDir);
                    foreach (var file in Directory.EnumerateFiles(skillDir, "*", SearchOption.AllDirectories))
                    {
                        // 실행 파일 및 스크립트 제외
                        var ext = Path.GetExtension(file).ToLowerInvariant();
                        if (ext is ".exe" or ".dll" or ".bat" or ".cmd" or ".ps1" or ".sh") continue;
                        var entryName = folderName + "/" + Path.GetRelativePath(skillDir, file).Replace('\\', '/');
                        zip.CreateEntryFromFile(file, entryName, CompressionLevel.Optimal);
                    }
                }
            }
            else
            {
                // 단일 파일: 해당 파일만 압축 (가져오면 스킬 폴더 최상위에 위치)
                var entryName = Path.GetFileName(skill.FilePath);
                zip.CreateEntryFromFile(skill.FilePath, entryName, CompressionLevel.Optimal);
            }

            LogService.Info($"스킬 내보내기 완료: {zipPath}");
            return zipPath;
        }
        catch (Exception ex)
        {
            LogService.Warn($"스킬 내보내기 실패: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// .skill.zip 패키지에서 스킬을 가져옵니다.
    /// zip 내의 .skill.md 파일을 스킬 폴더에 압축 해제합니다.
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

            var skillFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "TortaRio", "skills");

            if (!Directory.Exists(skillFolder))
                Directory.CreateDirectory(skillFolder);

            using var zip = ZipFile.OpenRead(zipPath);

            // zip 전체에서 실행 가능 파일 사전 검사
            var executableExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                { ".exe", ".dll", ".bat", ".cmd", ".ps1", ".sh", ".com", ".scr", ".msi" };
            foreach (var entry in zip.Entries)
            {
                if (executableExts.Contains(Path.GetExtension(entry.Name)))
                {
                    LogService.Warn($"스킬 가져오기 차단: 실행 가능 파일 포함 — {entry.FullName}");
                    return 0;
                }
            }

            // zip 내 스킬 항목 탐색 (*.skill.md 또는 SKILL.md)
            var skillEntries = zip.Entries
                .Where(e => e.Name.EndsWith(".skill.md", StringComparison.OrdinalIgnoreCase)
                         || e.Name.Equals("SKILL.md", StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (skillEntries.Count == 0)
            {
                LogService.Warn("스킬 가져오기 실패: zip에 .skill.md 또는 SKILL.md 파일 없음");
                return 0;
            }

            int imported = 0;

            foreach (var entry in zip.Entries)
            {
                if (string.IsNullOrEmpty(entry.Name)) continue; // 폴더 항목 건너뜀

                // 상대 경로 결정: 최상위 폴더명 유지하여 구조 보존
                var entryRelPath = entry.FullName.Replace('/', Path.DirectorySeparatorChar);

                // 상위 폴더 탈출(../ 공격) 방지: 경로에 ".." 포함 또는 루트 경로면 건너뜀
                if (entryRelPath.Contains("..") || Path.IsPathRooted(entryRelPath)) continue;

                var destPath = Path.Combine(skillFolder, entryRelPath);
                var destDir  = Path.GetDirectoryName(destPath);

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
                LoadSkills(_lastFolder); // 가져온 즉시 스킬 목록 갱신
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
    /// 확장형 폴더 탐색: rootFolder의 하위 디렉토리를 깊이 우선으로 탐색하며 SKILL.md 파일을 찾습니다.
    /// 중첩 폴더(Claude Code {scope}/{skill}, OpenCode command/** 등)는 duplicate name 방지를 위해 상위 경로를 namespace로 붙입니다.
    /// </summary>
    private static void LoadSkillsRecursive(
        string rootFolder,
        string currentFolder,
        List<SkillDefinition> allSkills,
        HashSet<string> seen)
    {
        foreach (var subDir in Directory.GetDirectories(currentFolder))
        {
            var skillPath = Path.Combine(subDir, "SKILL.md");
            if (File.Exists(skillPath))
            {
                try
                {
                    // 중첩 경로 기반 네임스페이스 생성
                    var relative = Path.GetRelativePath(rootFolder, subDir).Replace('\\', '/');
                    var namespaced = relative.Replace('/', ':');
                    var skill = ParseNamespacedSkillFile(skillPath, namespacedName: namespaced);
                    if (skill != null && seen.Add(skill.Name))
                        allSkills.Add(skill);
                }
                catch (Exception ex)
                {
                    LogService.Warn($"스킬 로드 실패 [{skillPath}]: {ex.Message}");
                }
            }
            else
            {
                // SKILL.md가 없으면 더 깊이 탐색 (Claude Code {scope}/{skill}, OpenCode command/** 등)
                try
                {
                    LoadSkillsRecursive(rootFolder, subDir, allSkills, seen);
                }
                catch (Exception ex)
                {
                    LogService.Warn($"스킬 폴더 탐색 실패 [{subDir}]: {ex.Message}");
                }
            }
        }
    }
}
