namespace TortaRio.Models;

/// <summary>별칭 (url / folder / app / batch / api / clipboard).</summary>
public class AliasEntry
{
    public string Key { get; set; } = "";
    public string Type { get; set; } = "url";
    public string Target { get; set; } = "";
    public string? Description { get; set; }
    /// <summary>batch 별칭 실행 시 콘솔 창 표시 여부.</summary>
    public bool ShowWindow { get; set; }
}

/// <summary>텍스트 스니펫 (키워드 → 본문).</summary>
public class SnippetEntry
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public string Content { get; set; } = "";
}

/// <summary>AI 스니펫 템플릿: 키워드로 호출해 프롬프트를 LLM에 보냅니다.</summary>
public class AiSnippetTemplate
{
    public string Keyword { get; set; } = "";
    public string Name { get; set; } = "";
    public string Prompt { get; set; } = "";
}

/// <summary>클립보드 변환기 (regex / script / builtin).</summary>
public class ClipboardTransformer
{
    public string Key { get; set; } = "";
    public string Type { get; set; } = "regex";
    public string? Pattern { get; set; }
    public string? Replace { get; set; }
    public string? Command { get; set; }
    /// <summary>실행 제한 시간 (ms).</summary>
    public int Timeout { get; set; } = 5000;
    public string Description { get; set; } = "";
}

/// <summary>사용자 전역 단축키 할당.</summary>
public class HotkeyAssignment
{
    public string Hotkey { get; set; } = "";
    public string Target { get; set; } = "";
    public string Label { get; set; } = "";
    /// <summary>app / url / folder / command</summary>
    public string Type { get; set; } = "app";
}

/// <summary>퀵링크: 키워드 + URL 템플릿.</summary>
public class QuickLinkEntry
{
    public string Keyword { get; set; } = "";
    public string Name { get; set; } = "";
    public string UrlTemplate { get; set; } = "";
    public string Description { get; set; } = "";
}

/// <summary>SSH 호스트.</summary>
public class SshHostEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 22;
    public string User { get; set; } = "";
    public string Note { get; set; } = "";
}

/// <summary>매크로: 순서대로 실행되는 단계 목록.</summary>
public class MacroEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public List<MacroStep> Steps { get; set; } = new();
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}

/// <summary>매크로 단계.</summary>
public class MacroStep
{
    /// <summary>app / url / folder / notification / cmd</summary>
    public string Type { get; set; } = "app";
    public string Target { get; set; } = "";
    public string? Args { get; set; }
    public string Label { get; set; } = "";
    /// <summary>다음 단계 전 대기 (ms).</summary>
    public int DelayMs { get; set; } = 500;
}

/// <summary>예약 작업.</summary>
public class ScheduleEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    /// <summary>daily / weekdays / weekly / once</summary>
    public string TriggerType { get; set; } = "daily";
    /// <summary>HH:mm</summary>
    public string TriggerTime { get; set; } = "09:00";
    /// <summary>once 트리거 날짜 (yyyy-MM-dd).</summary>
    public string? TriggerDate { get; set; }
    /// <summary>weekly 트리거 요일 (0=일요일 … 6=토요일).</summary>
    public List<int> WeekDays { get; set; } = new();
    /// <summary>app / notification / cmd</summary>
    public string ActionType { get; set; } = "app";
    public string ActionTarget { get; set; } = "";
    public string? ActionArgs { get; set; }
    public DateTime? LastRun { get; set; }
    /// <summary>실행 조건 프로세스 이름 (비어 있으면 조건 없음).</summary>
    public string? ConditionProcess { get; set; }
    /// <summary>true: 프로세스가 실행 중일 때만, false: 실행 중이 아닐 때만.</summary>
    public bool ConditionProcessMustRun { get; set; } = true;
}

/// <summary>앱 세션: 한 번에 실행할 앱 묶음.</summary>
public class AppSession
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public List<SessionApp> Apps { get; set; } = new();
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}

/// <summary>세션에 포함된 앱 하나.</summary>
public class SessionApp
{
    public string Path { get; set; } = "";
    public string Arguments { get; set; } = "";
    public string Label { get; set; } = "";
    /// <summary>창 배치 위치 (비어 있으면 배치 안 함).</summary>
    public string SnapPosition { get; set; } = "";
    public int DelayMs { get; set; }
}
