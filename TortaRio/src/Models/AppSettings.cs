namespace TortaRio.Models;

/// <summary>
/// 앱 전체 설정. SettingsService가 JSON으로 직렬화해 settings.dat에 암호화 저장합니다.
/// 영역별 설정은 하위 객체(Launcher, Llm, Reminder …)에 둡니다.
/// </summary>
public class AppSettings
{
    /// <summary>설정 스키마 버전 (마이그레이션 판별용). 없으면 1.0으로 취급.</summary>
    public string? Version { get; set; }

    /// <summary>런처 호출 단축키.</summary>
    public string Hotkey { get; set; } = "Alt+Space";

    /// <summary>워크스페이스 복원 시 모니터 구성이 다를 때의 정책 (warn / skip / force).</summary>
    public string MonitorMismatch { get; set; } = "warn";

    /// <summary>임시 파일·로그 정리 주기 (일).</summary>
    public int CleanupPeriodDays { get; set; } = 30;

    /// <summary>AI 기능 사용 여부. 켜려면 설정 창에서 비밀번호 확인을 거칩니다.</summary>
    public bool AiEnabled { get; set; }

    /// <summary>사내 모드 (외부 호스트 차단). 끄려면 비밀번호 확인을 거칩니다.</summary>
    public bool InternalModeEnabled { get; set; } = true;

    /// <summary>운영 모드 (internal / external).</summary>
    public string OperationMode { get; set; } = "internal";

    // ─── 인덱싱 ───────────────────────────────────────────────
    public List<string> IndexPaths { get; set; } = new()
    {
        @"%USERPROFILE%\Desktop",
        @"%APPDATA%\Microsoft\Windows\Start Menu",
    };
    public List<string> IndexExtensions { get; set; } = new() { ".exe", ".lnk", ".bat", ".ps1", ".url", ".cmd", ".msi" };
    /// <summary>인덱싱 속도 (fast / normal / slow).</summary>
    public string? IndexSpeed { get; set; } = "normal";

    // ─── 영역별 설정 ──────────────────────────────────────────
    public LauncherSettings Launcher { get; set; } = new();
    public LlmSettings Llm { get; set; } = new();
    public ClipboardHistorySettings ClipboardHistory { get; set; } = new();
    public ReminderSettings Reminder { get; set; } = new();
    public ScreenCaptureSettings ScreenCapture { get; set; } = new();
    public SystemCommandSettings SystemCommands { get; set; } = new();

    // ─── 목록 ─────────────────────────────────────────────────
    public List<AliasEntry> Aliases { get; set; } = new();
    public List<SnippetEntry> Snippets { get; set; } = new();
    public List<AiSnippetTemplate> AiSnippetTemplates { get; set; } = new();
    public List<ClipboardTransformer> ClipboardTransformers { get; set; } = new();
    public List<HotkeyAssignment> CustomHotkeys { get; set; } = new();
    public List<QuickLinkEntry> QuickLinks { get; set; } = new();
    public List<WorkspaceProfile> Profiles { get; set; } = new();
    public List<AppSession> AppSessions { get; set; } = new();
    public List<MacroEntry> Macros { get; set; } = new();
    public List<ScheduleEntry> Schedules { get; set; } = new();
    public List<SshHostEntry> SshHosts { get; set; } = new();
}

/// <summary>클립보드 히스토리 설정.</summary>
public class ClipboardHistorySettings
{
    public bool Enabled { get; set; } = true;
    public int MaxItems { get; set; } = 50;
    /// <summary>기록하지 않을 텍스트 패턴 (정규식).</summary>
    public List<string> ExcludePatterns { get; set; } = new();
}

/// <summary>근무 시간 리마인더 팝업 설정.</summary>
public class ReminderSettings
{
    public bool Enabled { get; set; }
    /// <summary>팝업 위치 (top-left / top-right / bottom-left / bottom-right).</summary>
    public string Corner { get; set; } = "bottom-right";
    public int IntervalMinutes { get; set; } = 60;
    public int DisplaySeconds { get; set; } = 15;
    /// <summary>표시할 문구 분류 (비어 있으면 전체).</summary>
    public List<string> EnabledCategories { get; set; } = new();
}

/// <summary>화면 캡처 설정.</summary>
public class ScreenCaptureSettings
{
    /// <summary>캡처 명령 예약어.</summary>
    public string Prefix { get; set; } = "cap";
    public bool GlobalHotkeyEnabled { get; set; }
    public string GlobalHotkey { get; set; } = "PrintScreen";
    /// <summary>전역 단축키 캡처 모드 (screen / window / region).</summary>
    public string GlobalHotkeyMode { get; set; } = "screen";
    /// <summary>스크롤 캡처 시 스크롤 간 대기 (ms).</summary>
    public int ScrollDelayMs { get; set; } = 120;
}

/// <summary>시스템 명령(잠금·절전·종료 …) 표시 설정.</summary>
public class SystemCommandSettings
{
    public bool ShowLock { get; set; } = true;
    public bool ShowSleep { get; set; } = true;
    public bool ShowRestart { get; set; } = true;
    public bool ShowShutdown { get; set; } = true;
    public bool ShowHibernate { get; set; }
    public bool ShowLogout { get; set; } = true;
    public bool ShowRecycleBin { get; set; } = true;
    /// <summary>명령 키(lock, sleep …) → 사용자 별칭 목록.</summary>
    public Dictionary<string, List<string>> CommandAliases { get; set; } = new();
}
