namespace TortaRio.Services.Agent;

/// <summary>
/// .skill.md 파일에 정의되는 확장 스킬.
/// YAML frontmatter(---) + 시스템 프롬프트 본문으로 구성됩니다.
///
/// 형식:
/// ---
/// name: "daily-standup"
/// label: "데일리 스탠드업"
/// description: "작업 폴더의 최근 변경사항을 요약합니다."
/// icon: "\uE768"
/// tabs: "code,cowork"
/// ---
/// {시스템 프롬프트 본문}
/// </summary>
public class SkillDefinition
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Label { get; init; } = "";
    public string Description { get; init; } = "";
    public string Icon { get; init; } = "\uE768";
    public string SystemPrompt { get; init; } = "";
    public string FilePath { get; init; } = "";
    /// <summary>license 필드 (YAML frontmatter).</summary>
    public string License { get; init; } = "";
    /// <summary>compatibility 필드 (YAML frontmatter).</summary>
    public string Compatibility { get; init; } = "";
    /// <summary>allowed-tools 필드 (YAML frontmatter).</summary>
    public string AllowedTools { get; init; } = "";

    /// <summary>
    /// 스킬 실행에 필요한 런타임 목록 (쉼표 구분).
    /// 예: "node-runtime,python-runtime"
    /// 지원 키워드: node-runtime | deno-runtime | python-runtime | ruby-runtime | golang-runtime | java-runtime | dotnet-runtime
    /// </summary>
    public string Requires { get; init; } = "";

    /// <summary>
    /// 이 스킬을 표시할 탭 목록.
    /// 쉼표로 구분: "code,cowork" 또는 "all"(기본값).
    /// </summary>
    public string Tabs { get; init; } = "all";

    /// <summary>
    /// 스킬 실행 컨텍스트 모드: "fork" 또는 "" (기본: 인라인).
    /// fork: 대화 히스토리를 상속받지 않는 보조 라우터로 실행 (핸드오프 패턴).
    /// </summary>
    public string Context { get; init; } = "";

    /// <summary>
    /// 스킬 실행 시 사용할 모델 오버라이드.
    /// 비어있으면 현재 탭 기본 모델 사용. 예: "gpt-4o", "claude-opus-4-5"
    /// </summary>
    public string ModelOverride { get; init; } = "";

    /// <summary>
    /// false이면 슬래시 명령 목록에서 숨기고 programmatic-only로 사용.
    /// YAML: user-invocable: false
    /// </summary>
    public bool UserInvocable { get; init; } = true;

    /// <summary>
    /// 스킬이 사용 가능한지 여부. requires 런타임 미충족 시 false.
    /// 로드 시 RuntimeDetector로 평가 후 설정됩니다.
    /// </summary>
    public bool IsAvailable { get; set; } = true;

    // ── 확장 필드 ────────────────────────────────────────────

    /// <summary>경로 조건부 활성화 패턴 목록 (쉼표 구분 또는 YAML 리스트 형식). 예: "src/**/*.ts"</summary>
    public string Paths { get; init; } = "";

    /// <summary>스킬 전용 훅 YAML — hooks: key 값. 스킬 실행 scope에 자동 등록됩니다.</summary>
    public string ScopedHooks { get; init; } = "";

    /// <summary>$ARGUMENTS 명명 인자 목록. 예: [lib_name, label] → $lib_name, $label로 참조.</summary>
    public IReadOnlyList<string> Arguments { get; init; } = Array.Empty<string>();

    /// <summary>when_to_use YAML 키 — 스킬 매칭 정밀도 향상 (description과 병합하여 사용).</summary>
    public string WhenToUse { get; init; } = "";

    /// <summary>version YAML 키.</summary>
    public string Version { get; init; } = "";

    // ── 런타임 정책 필드 (SkillService.BuildRuntimeDirective) ─────────────

    /// <summary>Context의 다른 이름 — 정책의 execution_context.</summary>
    public string ExecutionContext { get => Context; init => Context = value; }

    /// <summary>ModelOverride의 다른 이름 — 정책의 preferred_model.</summary>
    public string Model { get => ModelOverride; init => ModelOverride = value; }

    /// <summary>agent YAML 키 — 스킬을 맡길 에이전트 이름 (정책의 preferred_agent).</summary>
    public string Agent { get; init; } = "";

    /// <summary>effort YAML 키 — 추론 강도 (low | medium | high, 정책의 reasoning_effort).</summary>
    public string Effort { get; init; } = "";

    /// <summary>disable-model-invocation YAML 키 — 모델이 스스로 이 스킬을 부르지 않습니다.</summary>
    public bool DisableModelInvocation { get; init; }

    /// <summary>hooks 블록의 훅 이름 목록 (쉼표 구분).</summary>
    public string Hooks { get; init; } = "";

    /// <summary>hooks 블록의 훅 필터 목록 (쉼표 구분, name@timing@tool, *는 전체).</summary>
    public string HookFilters { get; init; } = "";

    /// <summary>sample: true — 예제 스킬.</summary>
    public bool IsSample { get; init; }

    /// <summary>
    /// Fork 컨텍스트 모드 여부.
    /// true: 대화 히스토리를 상속받지 않는 격리 에이전트로 실행합니다.
    /// (sub_agent 호출 패턴)
    /// </summary>
    public bool IsForkContext => "fork".Equals(Context, StringComparison.OrdinalIgnoreCase);

    public bool IsVisibleInTab(string activeTab)
    {
        if (string.IsNullOrEmpty(Tabs) || Tabs.Equals("all", StringComparison.OrdinalIgnoreCase))
            return true;

        var tabs = Tabs.Split(',').Select(t => t.Trim().ToLowerInvariant());
        var tab  = activeTab.ToLowerInvariant();
        return tabs.Any(t => t == "all" || t == tab);
    }

    /// <summary>
    /// Standard 디렉토리 형식 여부.
    /// FilePath가 SKILL.md로 끝나면 true — 보조 리소스가 있는 확장 스킬.
    /// </summary>
    public bool IsStandardFormat => FilePath.EndsWith("SKILL.md", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 런타임 체크 UI 표시용 문자열.
    /// 사용 가능하면 빈 문자열, 불가능하면 "(Node.js 필요)" 같은 형태.
    /// </summary>
    public string UnavailableHint
    {
        get
        {
            if (IsAvailable || string.IsNullOrEmpty(Requires)) return "";
            var reqs = Requires.Split(',').Select(r => r.Trim());
            var missing = reqs.Where(r => !RuntimeDetector.IsAvailable(r)).ToArray();
            return missing.Length > 0
                ? $"({string.Join(", ", missing.Select(r => char.ToUpper(r[0]) + r[1..]))} 필요)"
                : "";
        }
    }
}
