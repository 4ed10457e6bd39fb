/*
 * Decides how a tool permission request is shown by matching substrings of the tool name, then
 * fills a presentation record whose text, icon and colours depend on whether the request is still
 * pending. Resolve tries its categories in a fixed order and returns at the first hit, ending with
 * a generic entry. Every branch goes through Build, which swaps in the resolved wording and a
 * shared icon and colour pair once the request is no longer pending.
 */
namespace TortaRio.Services.Agent;

/// <summary>
/// 권한 요청을 카드, 인박스, 로그에서 같은 문구와 분류로 표시하기 위한 순수 모델.
/// 도구 이름만으로 요청 성격을 나누고 승인 전/후 문구를 모두 제공합니다.
/// </summary>
internal sealed record PermissionRequestPresentation(
    string Kind,
    string Icon,
    string Label,
    string Description,
    string ActionHint,
    string BackgroundHex,
    string ForegroundHex,
    string Severity,
    bool RequiresPreview);

internal static class PermissionRequestPresentationCatalog
{
    /// <summary>
    /// The name is trimmed and lowercased, and null becomes empty, which matches no branch and
    /// yields the generic entry. The tests are plain Contains checks taken in order, so earlier
    /// categories win: "mcp_fetch" hits the web test before the mcp one, and "task" contains "ask",
    /// so it is shown as a question.
    /// </summary>
    public static PermissionRequestPresentation Resolve(string? toolName, bool pending)
    {
        var normalized = (toolName ?? string.Empty).Trim().ToLowerInvariant();

        // Shell runners are tested first, so any name containing bash is a Bash request even if it
        // also contains write or git.
        if (normalized.Contains("bash"))
        {
            return Build(
                "bash",
                pending,
                "\uE756",
                "Bash 실행 권한 요청",
                "Bash 실행 확인",
                "Bash 명령을 실행하기 전에 사용자 확인이 필요합니다.",
                "Bash 실행을 확인해 주시면 같은 흐름으로 이어집니다.",
                "명령과 작업 위치를 먼저 확인해 주세요.",
                "#FEF2F2",
                "#DC2626",
                "high",
                requiresPreview: false);
        }

        if (normalized.Contains("powershell"))
        {
            return Build(
                "powershell",
                pending,
                "\uE756",
                "PowerShell 권한 요청",
                "PowerShell 실행 확인",
                "PowerShell 명령을 실행하기 전에 사용자 확인이 필요합니다.",
                "PowerShell 실행을 승인하면 같은 작업을 이어서 진행합니다.",
                "스크립트와 실행 범위를 확인해 주세요.",
                "#FEF2F2",
                "#DC2626",
                "high",
                requiresPreview: false);
        }

        // Any name containing process, build or test anywhere lands here with high severity, ahead
        // of the web, file and git checks below.
        if (normalized.Contains("process") || normalized.Contains("build") || normalized.Contains("test"))
        {
            return Build(
                "command",
                pending,
                "\uE756",
                "명령 실행 권한 요청",
                "명령 실행 확인",
                "명령이나 빌드 작업을 실행하기 전에 확인이 필요합니다.",
                "명령 실행을 승인하면 현재 흐름을 이어서 진행합니다.",
                "실행 명령과 영향 범위를 먼저 확인해 주세요.",
                "#FEF2F2",
                "#DC2626",
                "high",
                requiresPreview: false);
        }

        if (normalized.Contains("web") || normalized.Contains("fetch") || normalized.Contains("http"))
        {
            return Build(
                "web_fetch",
                pending,
                "\uE774",
                "웹 요청 권한 요청",
                "웹 요청 확인",
                "외부 웹 요청을 보내기 전에 확인이 필요합니다.",
                "요청 대상을 확인해 주시면 이어서 처리합니다.",
                "조회 URL과 전송 범위를 확인해 주세요.",
                "#FFF7ED",
                "#C2410C",
                "medium",
                requiresPreview: false);
        }

        if (normalized.Contains("mcp"))
        {
            return Build(
                "mcp",
                pending,
                "\uE943",
                "MCP 도구 권한 요청",
                "MCP 도구 확인",
                "연결된 MCP 도구를 사용하기 전에 확인이 필요합니다.",
                "MCP 도구 사용을 승인하면 흐름을 이어서 진행합니다.",
                "서버와 호출 도구를 확인해 주세요.",
                "#F5F3FF",
                "#7C3AED",
                "medium",
                requiresPreview: false);
        }

        if (normalized.Contains("skill"))
        {
            return Build(
                "skill",
                pending,
                "\uE8A5",
                "스킬 실행 권한 요청",
                "스킬 실행 확인",
                "연결된 스킬을 실행하기 전에 확인이 필요합니다.",
                "스킬 실행을 승인하면 같은 작업 흐름을 이어갑니다.",
                "사용 도구와 실행 컨텍스트를 확인해 주세요.",
                "#F5F3FF",
                "#7C3AED",
                "medium",
                requiresPreview: false);
        }

        // This check sits before the edit and write checks, so any name containing ask is classed
        // as a low-severity question before the file rules are tried.
        if (normalized.Contains("ask"))
        {
            return Build(
                "question",
                pending,
                "\uE897",
                "질문 요청 확인",
                "질문 요청 완료",
                "사용자에게 추가 질문이나 선택을 요청합니다.",
                "응답을 받으면 다음 단계로 자동으로 이어집니다.",
                "질문 의도와 선택지를 확인해 주세요.",
                "#EFF6FF",
                "#2563EB",
                "low",
                requiresPreview: false);
        }

        // This branch and the write branch below are the only ones that set RequiresPreview.
        if (normalized.Contains("file_edit") || normalized.Contains("edit"))
        {
            return Build(
                "file_edit",
                pending,
                "\uE70F",
                "파일 수정 권한 요청",
                "파일 수정 확인",
                "파일을 변경하기 전에 사용자 확인이 필요합니다.",
                "변경 내용을 확인하면 같은 흐름으로 이어집니다.",
                "변경 diff와 대상 파일을 먼저 확인해 주세요.",
                "#FFF7ED",
                "#C2410C",
                "high",
                requiresPreview: true);
        }

        // Because this check comes before git, a name such as "git_write" is treated as a file
        // write rather than a Git action.
        if (normalized.Contains("file_write") || normalized.Contains("write"))
        {
            return Build(
                "file_write",
                pending,
                "\uE70F",
                "파일 쓰기 권한 요청",
                "파일 쓰기 확인",
                "새 파일 생성이나 덮어쓰기 전에 사용자 확인이 필요합니다.",
                "파일 쓰기를 승인하면 같은 흐름을 이어갑니다.",
                "생성 위치와 내용 미리보기를 확인해 주세요.",
                "#FFF7ED",
                "#C2410C",
                "high",
                requiresPreview: true);
        }

        if (normalized.Contains("git"))
        {
            return Build(
                "git",
                pending,
                "\uE8A7",
                "Git 작업 권한 요청",
                "Git 작업 확인",
                "브랜치나 작업트리 상태를 바꾸기 전에 확인이 필요합니다.",
                "Git 작업을 승인하면 같은 흐름을 이어갑니다.",
                "브랜치와 변경 범위를 확인해 주세요.",
                "#EFF6FF",
                "#2563EB",
                "medium",
                requiresPreview: false);
        }

        // Document, template and format names are caught before the broad file test, so they keep
        // the document wording even when they also contain file or folder.
        if (normalized.Contains("document") || normalized.Contains("template") || normalized.Contains("format"))
        {
            return Build(
                "document",
                pending,
                "\uE8A5",
                "문서 작업 권한 요청",
                "문서 작업 확인",
                "문서 생성이나 변환 작업 전에 확인이 필요합니다.",
                "문서 작업을 승인하면 같은 흐름을 이어갑니다.",
                "출력 형식과 대상 위치를 확인해 주세요.",
                "#FFF7ED",
                "#C2410C",
                "medium",
                requiresPreview: false);
        }

        // The broad file test comes after the edit, write and document checks, so more specific
        // file tools are not absorbed into this read-access category.
        if (normalized.Contains("file") || normalized.Contains("glob") || normalized.Contains("grep") || normalized.Contains("folder"))
        {
            return Build(
                "filesystem",
                pending,
                "\uE8A5",
                "파일 접근 권한 요청",
                "파일 접근 확인",
                "파일이나 폴더를 읽기 전에 확인이 필요합니다.",
                "파일 접근을 승인하면 같은 흐름으로 이어집니다.",
                "읽기 범위와 경로를 확인해 주세요.",
                "#FFF7ED",
                "#C2410C",
                "medium",
                requiresPreview: false);
        }

        // This is the fallback for names that match nothing above, and it uses medium severity.
        return Build(
            "generic",
            pending,
            "\uE897",
            "권한 요청",
            "권한 확인",
            "계속 진행하기 전에 사용자 확인이 필요합니다.",
            "요청을 승인하면 같은 흐름으로 이어집니다.",
            "실행 의도와 대상 범위를 확인해 주세요.",
            "#FFF7ED",
            "#C2410C",
            "medium",
            requiresPreview: false);
    }

    /// <summary>
    /// Kind, ActionHint, Severity and RequiresPreview stay the same either way; only the icon,
    /// label, description and colours depend on pending. Once resolved, every kind shows the same
    /// icon as the AcceptEdits picker entry and the same fixed background and foreground colours,
    /// so resolved cards no longer tell categories apart by colour.
    /// </summary>
    private static PermissionRequestPresentation Build(
        string kind,
        bool pending,
        string icon,
        string pendingLabel,
        string resolvedLabel,
        string pendingDescription,
        string resolvedDescription,
        string actionHint,
        string backgroundHex,
        string foregroundHex,
        string severity,
        bool requiresPreview)
        => new(
            Kind: kind,
            Icon: pending ? icon : "\uE73E",
            Label: pending ? pendingLabel : resolvedLabel,
            Description: pending ? pendingDescription : resolvedDescription,
            ActionHint: actionHint,
            BackgroundHex: pending ? backgroundHex : "#ECFDF5",
            ForegroundHex: pending ? foregroundHex : "#059669",
            Severity: severity,
            RequiresPreview: requiresPreview);
}
