namespace TortaRio.Models;

/// <summary>런처 창과 독 바의 표시·동작 설정.</summary>
public class LauncherSettings
{
    /// <summary>표시할 최대 결과 수.</summary>
    public int MaxResults { get; set; } = 7;
    /// <summary>창 불투명도 (0.0~1.0).</summary>
    public double Opacity { get; set; } = 0.96;
    /// <summary>system / dark / light / oled / nord / monokai / catppuccin / sepia / alfred / alfredlight / codex / custom</summary>
    public string Theme { get; set; } = "system";
    /// <summary>theme = custom일 때 사용하는 색상.</summary>
    public CustomThemeColors? CustomTheme { get; set; }
    /// <summary>창 세로 위치 (center-top / center / bottom).</summary>
    public string Position { get; set; } = "center-top";
    /// <summary>웹 검색 기본 엔진 키 (g=Google, n=Naver …).</summary>
    public string WebSearchEngine { get; set; } = "g";
    /// <summary>UI 언어 (ko / en / ja / zh / vi).</summary>
    public string Language { get; set; } = "ko";

    public bool SnippetAutoExpand { get; set; } = true;
    public bool ShowNumberBadges { get; set; } = true;
    public bool EnableFavorites { get; set; } = true;
    public bool EnableRecent { get; set; } = true;
    public bool EnableActionMode { get; set; } = true;
    public bool CloseOnFocusLost { get; set; } = true;
    public bool ShowPrefixBadge { get; set; } = true;
    public bool EnableIconAnimation { get; set; } = true;
    public bool EnableRainbowGlow { get; set; }
    public bool EnableSelectionGlow { get; set; } = true;
    public bool EnableRandomPlaceholder { get; set; } = true;
    public bool ShowLauncherBorder { get; set; } = true;
    public bool ShortcutHelpUseThemeColor { get; set; } = true;

    /// <summary>텍스트 선택 후 액션 팝업.</summary>
    public bool EnableTextAction { get; set; } = true;
    /// <summary>텍스트 액션 팝업에 표시할 명령 키.</summary>
    public List<string> TextActionCommands { get; set; } = new();
    public string TextActionTranslateLanguage { get; set; } = "auto";

    /// <summary>파일 열기/저장 대화상자 연동 (1.2부터 기본 해제).</summary>
    public bool EnableFileDialogIntegration { get; set; }
    public bool EnableClipboardAutoCategory { get; set; } = true;
    public int MaxPinnedClipboardItems { get; set; } = 20;

    // ─── 독 바 ───────────────────────────────────────────────
    public bool DockBarAutoShow { get; set; }
    public List<string> DockBarItems { get; set; } = new() { "launcher", "clipboard", "capture", "agent", "clock", "cpu" };
    public double DockBarOpacity { get; set; } = 0.92;
    /// <summary>독 바 위치 (-1이면 기본 위치).</summary>
    public double DockBarLeft { get; set; } = -1;
    public double DockBarTop { get; set; } = -1;
    public bool DockBarRainbowGlow { get; set; }
}

/// <summary>사용자 정의 테마 색상 (hex 문자열).</summary>
public class CustomThemeColors
{
    public string LauncherBackground { get; set; } = "#1A1B2E";
    public string ItemBackground { get; set; } = "#252637";
    public string ItemSelectedBackground { get; set; } = "#3B4BDB";
    public string ItemHoverBackground { get; set; } = "#2E2F4A";
    public string PrimaryText { get; set; } = "#F0F0FF";
    public string SecondaryText { get; set; } = "#8899CC";
    public string PlaceholderText { get; set; } = "#666688";
    public string AccentColor { get; set; } = "#4B5EFC";
    public string SeparatorColor { get; set; } = "#252637";
    public string HintBackground { get; set; } = "#252637";
    public string HintText { get; set; } = "#4B5070";
    public string BorderColor { get; set; } = "#2E2F4A";
    public string ScrollbarThumb { get; set; } = "#3A3B5A";
    public string ShadowColor { get; set; } = "#000000";
    public int WindowCornerRadius { get; set; } = 20;
    public int ItemCornerRadius { get; set; } = 10;
}
