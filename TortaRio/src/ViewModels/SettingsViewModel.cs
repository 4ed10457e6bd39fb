/*
 * Holds an editable copy of the launcher and assistant preferences for a settings screen, then
 * writes them all back in one pass. The constructor copies every value from
 * SettingsService.Settings into private fields and observable collections. Along the way it fills
 * defaults and carries values from the shared single-service LLM fields into the per-service
 * fields. Property setters change only these copies and raise PropertyChanged, so nothing reaches
 * the settings object before Save. Add and Remove helpers edit the lists with trimming and
 * case-insensitive duplicate checks. Save runs ValidateBeforeSave first, stops at the first
 * problem, and otherwise copies every field back, encrypts newly typed internal API keys, calls
 * SettingsService.Save and raises SaveCompleted.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.Views;

namespace TortaRio.ViewModels;

/// <summary>
/// The settings view binds to this class. Each public property is a staged copy of one setting.
/// Computed properties such as IsCustomTheme or IndexSpeedHint have no setter of their own, so the
/// setters they depend on raise their names as well.
/// </summary>
public class SettingsViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Source and sink of every value. The constructor reads _service.Settings, and Save writes
    /// into that same object before calling _service.Save, so any change made to that object
    /// elsewhere in the meantime is overwritten by these staged fields.
    /// </summary>
    private readonly SettingsService _service;

    /// <summary>
    /// Each backing field below is filled once by the constructor from the loaded settings and
    /// copied back by Save; the view changes them only through the public properties.
    /// </summary>
    private string _hotkey;
    private int _maxResults;
    private double _opacity;
    private string _selectedThemeKey;
    private string _launcherPosition;
    private string _webSearchEngine;
    private bool _snippetAutoExpand;
    private string _language;
    private string _indexSpeed;

    private bool _showNumberBadges;
    private bool _enableFavorites;
    private bool _enableRecent;
    private bool _enableActionMode;
    private bool _closeOnFocusLost;
    private bool _showPrefixBadge;
    private bool _enableIconAnimation;
    private bool _enableRainbowGlow;
    private bool _enableSelectionGlow;
    private bool _enableRandomPlaceholder;
    private bool _showLauncherBorder;
    private bool _shortcutHelpUseThemeColor;

    /// <summary>
    /// These initializers only hold until the constructor runs, which overwrites each of them from
    /// the loaded settings; _enableFileDialogIntegration is set to false there no matter what was
    /// stored.
    /// </summary>
    private bool _enableTextAction = true;
    private bool _enableFileDialogIntegration = false;
    private bool _enableClipboardAutoCategory = true;
    private int _maxPinnedClipboardItems = 20;
    private string _textActionTranslateLanguage = "auto";
    private int _maxSubAgents = 3;
    private string _pdfExportPath = "";
    private int _tipDurationSeconds = 5;

    // LLM 에이전트
    private string _llmService;
    private bool _llmStreaming;
    private int _llmMaxContextTokens;
    private int _llmRetentionDays;
    private double _llmTemperature;
    private string _defaultAgentPermission;
    private string _defaultOutputFormat;
    private string _autoPreview;
    private int _maxAgentIterations;
    private int _maxRetryOnError;
    private string _agentLogLevel;
    private bool _enableMultiPassDocument;
    private bool _enableCoworkVerification;
    private string _folderDataUsage;
    private bool _enableAuditLog;
    private bool _enableAgentMemory;
    private int _maxMemoryEntries;
    private bool _enableAutoRouter;
    private bool _dragDropAutoSend;
    private bool _enableChatRainbowGlow;
    private bool _notifyOnComplete;
    private bool _showTips;
    private bool _devMode;
    private bool _devModeStepApproval;
    private bool _workflowVisualizer;

    // 무료티어 보호 모드
    private bool _freeTierMode;

    // 총 LLM 호출 횟수 HUD 표시
    private bool _showTotalCallStats;

    private bool _newBatchShowWindow = false;

    // 클립보드 히스토리
    private bool _clipboardEnabled;
    private int _clipboardMaxItems;

    // 캡처 전역 단축키 (키 조합 캡처 방식)
    private bool _capGlobalHotkeyEnabled;

    // 리마인더 전역 설정
    private bool _reminderEnabled;

    // 시스템 명령어 토글 + 별칭
    private bool _sysShowLock;
    private bool _sysShowSleep;
    private bool _sysShowRestart;
    private bool _sysShowShutdown;
    private bool _sysShowHibernate;
    private bool _sysShowLogout;
    private bool _sysShowRecycleBin;


    /// <summary>
    /// Exposes the underlying service to other code in the assembly, bypassing the staged fields of
    /// this class.
    /// </summary>
    internal SettingsService Service => _service;
    /// <summary>
    /// Returns the live CodeSettings object rather than a staged copy, so a change made through it
    /// lands in the settings at once and is not undone when Save is never called; only
    /// EnableCodeReview is also staged, through _enableCodeReview.
    /// </summary>
    public CodeSettings Code => _service.Settings.Llm.Code;

    // ─── LLM 에이전트 ──────────────────────────────────────────────────────

    public string LlmService
    {
        get => _llmService;
        set
        {
            // Every computed service flag below reads _llmService, so their names must be raised
            // here too; without that, a binding to IsClaudeSelected, for example, would keep its
            // old value after the user switches service.
            _llmService = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsInternalService));
            OnPropertyChanged(nameof(IsExternalService));
            OnPropertyChanged(nameof(NeedsEndpoint));
            OnPropertyChanged(nameof(NeedsApiKey));
            OnPropertyChanged(nameof(IsGeminiSelected));
            OnPropertyChanged(nameof(IsClaudeSelected));
        }
    }
    /// <summary>
    /// The keys "ollama" and "vllm" count as internal and need an endpoint, while "gemini" and
    /// "claude" count as external; any other value, including null, makes IsInternalService,
    /// IsExternalService and NeedsEndpoint all false.
    /// </summary>
    public bool IsInternalService => _llmService is "ollama" or "vllm";
    public bool IsExternalService => _llmService is "gemini" or "claude";
    public bool NeedsEndpoint => _llmService is "ollama" or "vllm";
    /// <summary>
    /// True for every value except "ollama", so "vllm", "gemini", "claude" and even an empty or
    /// unknown service key all show the API key field.
    /// </summary>
    public bool NeedsApiKey => _llmService != "ollama";

    // 서비스별 전용 설정 (각 서비스 고유 값을 보존)
    private string _ollamaEndpoint = "http://localhost:11434";
    private string _ollamaApiKey = "";
    private string _ollamaModel = "";
    private string _vllmEndpoint = "";
    private string _vllmApiKey = "";
    private string _vllmModel = "";
    private string _geminiApiKey = "";
    private string _geminiModel = "gemini-2.5-flash";
    private string _claudeApiKey = "";
    private string _claudeModel = "claude-sonnet-4-6";

    /// <summary>
    /// Rows are copied from llm.RegisteredModels in the constructor, with a null AuthType read as
    /// "bearer" and null Cp4d values as empty strings; Save copies them back and drops any row
    /// whose Alias is blank.
    /// </summary>
    public ObservableCollection<RegisteredModelRow> RegisteredModels { get; } = new();

    public bool IsGeminiSelected => _llmService == "gemini";
    public bool IsClaudeSelected => _llmService == "claude";

    /// <summary>
    /// Plain setters with no checks; Save copies endpoints and models as given and runs only the
    /// two internal keys through encryption.
    /// </summary>
    public string OllamaEndpoint { get => _ollamaEndpoint; set { _ollamaEndpoint = value; OnPropertyChanged(); } }
    public string OllamaApiKey { get => _ollamaApiKey; set { _ollamaApiKey = value; OnPropertyChanged(); } }
    public string OllamaModel { get => _ollamaModel; set { _ollamaModel = value; OnPropertyChanged(); } }

    public string VllmEndpoint { get => _vllmEndpoint; set { _vllmEndpoint = value; OnPropertyChanged(); } }
    public string VllmApiKey { get => _vllmApiKey; set { _vllmApiKey = value; OnPropertyChanged(); } }
    public string VllmModel { get => _vllmModel; set { _vllmModel = value; OnPropertyChanged(); } }

    public string GeminiApiKey { get => _geminiApiKey; set { _geminiApiKey = value; OnPropertyChanged(); } }
    public string GeminiModel { get => _geminiModel; set { _geminiModel = value; OnPropertyChanged(); } }

    public string ClaudeApiKey { get => _claudeApiKey; set { _claudeApiKey = value; OnPropertyChanged(); } }
    public string ClaudeModel { get => _claudeModel; set { _claudeModel = value; OnPropertyChanged(); } }

    public bool LlmStreaming
    {
        get => _llmStreaming;
        set { _llmStreaming = value; OnPropertyChanged(); }
    }

    public int LlmMaxContextTokens
    {
        get => _llmMaxContextTokens;
        set { _llmMaxContextTokens = value; OnPropertyChanged(); }
    }

    public int LlmRetentionDays
    {
        get => _llmRetentionDays;
        set { _llmRetentionDays = value; OnPropertyChanged(); }
    }

    public double LlmTemperature
    {
        get => _llmTemperature;
        // Clamps to 0.0–2.0 and then rounds to one decimal, so 0.76 becomes 0.8 and 2.7 becomes
        // 2.0; the constructor assigns _llmTemperature directly, so a loaded value skips this
        // step.
        set { _llmTemperature = Math.Round(Math.Clamp(value, 0.0, 2.0), 1); OnPropertyChanged(); }
    }

    public string DefaultAgentPermission
    {
        get => _defaultAgentPermission;
        set { _defaultAgentPermission = value; OnPropertyChanged(); }
    }

    public string DefaultOutputFormat
    {
        get => _defaultOutputFormat;
        set { _defaultOutputFormat = value; OnPropertyChanged(); }
    }

    public string AutoPreview
    {
        get => _autoPreview;
        set { _autoPreview = value; OnPropertyChanged(); }
    }

    public int MaxAgentIterations
    {
        get => _maxAgentIterations;
        // Clamped to 1–100, so 0 is stored as 1 and 250 as 100; on load, a value of zero or below
        // becomes 25 instead.
        set { _maxAgentIterations = Math.Clamp(value, 1, 100); OnPropertyChanged(); }
    }

    public int MaxRetryOnError
    {
        get => _maxRetryOnError;
        // Clamped to 0–10 when edited, while the constructor turns a loaded value of zero or below
        // into 3, so a saved 0 comes back as 3 on the next load.
        set { _maxRetryOnError = Math.Clamp(value, 0, 10); OnPropertyChanged(); }
    }

    public string AgentLogLevel
    {
        get => _agentLogLevel;
        set { _agentLogLevel = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// The initializer is overwritten in the constructor by the loaded AgentDecisionLevel, which is
    /// taken as is, with no fallback for a blank value.
    /// </summary>
    private string _agentDecisionLevel = "detailed";
    public string AgentDecisionLevel
    {
        get => _agentDecisionLevel;
        set { _agentDecisionLevel = value; OnPropertyChanged(); }
    }

    private string _planMode = "off";
    public string PlanMode
    {
        get => _planMode;
        set { _planMode = value; OnPropertyChanged(); }
    }

    public bool EnableMultiPassDocument
    {
        get => _enableMultiPassDocument;
        set { _enableMultiPassDocument = value; OnPropertyChanged(); }
    }

    public bool EnableCoworkVerification
    {
        get => _enableCoworkVerification;
        set { _enableCoworkVerification = value; OnPropertyChanged(); }
    }

    private bool _enableFilePathHighlight = true;
    public bool EnableFilePathHighlight
    {
        get => _enableFilePathHighlight;
        set { _enableFilePathHighlight = value; OnPropertyChanged(); }
    }

    public string FolderDataUsage
    {
        get => _folderDataUsage;
        set { _folderDataUsage = value; OnPropertyChanged(); }
    }

    public bool EnableAuditLog
    {
        get => _enableAuditLog;
        set { _enableAuditLog = value; OnPropertyChanged(); }
    }

    public bool EnableAgentMemory
    {
        get => _enableAgentMemory;
        set { _enableAgentMemory = value; OnPropertyChanged(); }
    }

    private bool _enableProjectRules = true;
    public bool EnableProjectRules
    {
        get => _enableProjectRules;
        set { _enableProjectRules = value; OnPropertyChanged(); }
    }

    public int MaxMemoryEntries
    {
        get => _maxMemoryEntries;
        set { _maxMemoryEntries = value; OnPropertyChanged(); }
    }

    private bool _enableImageInput = true;
    public bool EnableImageInput
    {
        get => _enableImageInput;
        set { _enableImageInput = value; OnPropertyChanged(); }
    }

    private int _maxImageSizeKb = 5120;
    public int MaxImageSizeKb
    {
        get => _maxImageSizeKb;
        set { _maxImageSizeKb = value; OnPropertyChanged(); }
    }

    public bool EnableAutoRouter
    {
        get => _enableAutoRouter;
        set { _enableAutoRouter = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Neither clamped nor checked here; the confidence is saved exactly as entered.
    /// </summary>
    private double _autoRouterConfidence = 0.7;
    public double AutoRouterConfidence
    {
        get => _autoRouterConfidence;
        set { _autoRouterConfidence = value; OnPropertyChanged(); }
    }

    // ── 도구 hooks ───────────────────────────────────────────────────────
    private bool _enableToolHooks = true;
    public bool EnableToolHooks
    {
        get => _enableToolHooks;
        set { _enableToolHooks = value; OnPropertyChanged(); }
    }

    private int _toolHookTimeoutMs = 10_000;
    public int ToolHookTimeoutMs
    {
        get => _toolHookTimeoutMs;
        set { _toolHookTimeoutMs = value; OnPropertyChanged(); }
    }

    // ── 스킬 시스템 ──────────────────────────────────────────────────────
    private bool _enableSkillSystem = true;
    public bool EnableSkillSystem
    {
        get => _enableSkillSystem;
        set { _enableSkillSystem = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// 스킬 파일이 있는 추가 폴더 경로 (Settings에서 편집 가능).
    /// 비어 있으면 %AppData%\TortaRio\skills\ 만 사용.
    /// </summary>
    private string _skillsFolderPath = "";
    public string SkillsFolderPath
    {
        get => _skillsFolderPath;
        set { _skillsFolderPath = value; OnPropertyChanged(); }
    }

    /// <summary>슬래시 팝업 한 묶음 크기 (3/6/10, 기본 6).</summary>
    private int _slashPopupPageSize = 6;
    public int SlashPopupPageSize
    {
        get => _slashPopupPageSize;
        // Clamped to 3–10, so 11 is stored as 10 and 2 as 3; the constructor applies the same
        // clamp and maps a loaded value of zero or below to 6.
        set { _slashPopupPageSize = Math.Clamp(value, 3, 10); OnPropertyChanged(); }
    }

    private bool _enableDragDropAiActions = true;
    public bool EnableDragDropAiActions
    {
        get => _enableDragDropAiActions;
        set { _enableDragDropAiActions = value; OnPropertyChanged(); }
    }

    public bool DragDropAutoSend
    {
        get => _dragDropAutoSend;
        set { _dragDropAutoSend = value; OnPropertyChanged(); }
    }

    private bool _enableCodeReview = true;
    public bool EnableCodeReview
    {
        get => _enableCodeReview;
        set { _enableCodeReview = value; OnPropertyChanged(); }
    }

    public bool EnableChatRainbowGlow
    {
        get => _enableChatRainbowGlow;
        set { _enableChatRainbowGlow = value; OnPropertyChanged(); }
    }

    public bool NotifyOnComplete
    {
        get => _notifyOnComplete;
        set { _notifyOnComplete = value; OnPropertyChanged(); }
    }

    public bool ShowTips
    {
        get => _showTips;
        set { _showTips = value; OnPropertyChanged(); }
    }

    public bool DevMode
    {
        get => _devMode;
        set { _devMode = value; OnPropertyChanged(); }
    }

    public bool DevModeStepApproval
    {
        get => _devModeStepApproval;
        set { _devModeStepApproval = value; OnPropertyChanged(); }
    }

    public bool WorkflowVisualizer
    {
        get => _workflowVisualizer;
        set { _workflowVisualizer = value; OnPropertyChanged(); }
    }

    // ── 무료티어 보호 모드 ──────────────────────────────────────────────
    public bool FreeTierMode
    {
        get => _freeTierMode;
        set { _freeTierMode = value; OnPropertyChanged(); }
    }

    private int _freeTierDelaySeconds = 4;
    public int FreeTierDelaySeconds
    {
        get => _freeTierDelaySeconds;
        set { _freeTierDelaySeconds = value; OnPropertyChanged(); }
    }

    // ── 총 LLM 호출 횟수 HUD 표시 ────────────────────────────────
    public bool ShowTotalCallStats
    {
        get => _showTotalCallStats;
        set { _showTotalCallStats = value; OnPropertyChanged(); }
    }

    private string _defaultMood = "modern";
    public string DefaultMood
    {
        get => _defaultMood;
        set { _defaultMood = value; OnPropertyChanged(); }
    }

    // ─── 런처 ─────────────────────────────────────────────────────────────

    public string Hotkey
    {
        get => _hotkey;
        set { _hotkey = value; OnPropertyChanged(); }
    }

    public int MaxResults
    {
        get => _maxResults;
        set { _maxResults = value; OnPropertyChanged(); }
    }

    public double Opacity
    {
        get => _opacity;
        // OpacityPercent is computed from _opacity, so its name is raised here as well.
        set { _opacity = value; OnPropertyChanged(); OnPropertyChanged(nameof(OpacityPercent)); }
    }

    /// <summary>
    /// Scales the stored fraction to a whole percent for display: 0.9 gives 90 and 0.25 gives 25.
    /// </summary>
    public int OpacityPercent => (int)Math.Round(_opacity * 100);

    public string SelectedThemeKey
    {
        get => _selectedThemeKey;
        set
        {
            _selectedThemeKey = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsCustomTheme));
            // Marks as selected exactly the card whose Key equals the new value. The comparison is
            // case-sensitive, which works because the constructor lowercases the stored theme and
            // all card keys are lowercase. ThemeCards is filled by its initializer before any
            // setter can run.
            foreach (var card in ThemeCards)
                card.IsSelected = card.Key == value;
        }
    }

    /// <summary>
    /// Only the "custom" key turns on the color rows and corner radii; PickColor also raises a
    /// preview only in this case.
    /// </summary>
    public bool IsCustomTheme => _selectedThemeKey == "custom";

    /// <summary>
    /// Filled from llm.BlockedPaths and llm.BlockedExtensions in the constructor.
    /// </summary>
    public ObservableCollection<string> BlockedPaths { get; } = new();

    public ObservableCollection<string> BlockedExtensions { get; } = new();

    // ─── 기능 토글 ───────────────────────────────────────────────────────

    public string LauncherPosition
    {
        get => _launcherPosition;
        set { _launcherPosition = value; OnPropertyChanged(); }
    }

    public string WebSearchEngine
    {
        get => _webSearchEngine;
        set { _webSearchEngine = value; OnPropertyChanged(); }
    }

    public bool SnippetAutoExpand
    {
        get => _snippetAutoExpand;
        set { _snippetAutoExpand = value; OnPropertyChanged(); }
    }

    public string Language
    {
        get => _language;
        set { _language = value; OnPropertyChanged(); }
    }

    public string IndexSpeed
    {
        get => _indexSpeed;
        set { _indexSpeed = value; OnPropertyChanged(); OnPropertyChanged(nameof(IndexSpeedHint)); }
    }

    /// <summary>
    /// Any value other than "fast" or "slow", including null, falls through to the balanced
    /// description; the IndexSpeed setter raises IndexSpeedHint so the text follows the selection.
    /// </summary>
    public string IndexSpeedHint => _indexSpeed switch
    {
        "fast"   => "CPU 사용률이 높아질 수 있습니다. 고성능 PC에 권장합니다.",
        "slow"   => "인덱싱이 오래 걸리지만 PC 성능에 영향을 주지 않습니다.",
        _        => "일반적인 PC에 적합한 균형 설정입니다."
    };

    public bool ShowNumberBadges
    {
        get => _showNumberBadges;
        set { _showNumberBadges = value; OnPropertyChanged(); }
    }

    public bool EnableFavorites
    {
        get => _enableFavorites;
        set { _enableFavorites = value; OnPropertyChanged(); }
    }

    public bool EnableRecent
    {
        get => _enableRecent;
        set { _enableRecent = value; OnPropertyChanged(); }
    }

    public bool EnableActionMode
    {
        get => _enableActionMode;
        set { _enableActionMode = value; OnPropertyChanged(); }
    }

    public bool CloseOnFocusLost
    {
        get => _closeOnFocusLost;
        set { _closeOnFocusLost = value; OnPropertyChanged(); }
    }

    public bool ShowPrefixBadge
    {
        get => _showPrefixBadge;
        set { _showPrefixBadge = value; OnPropertyChanged(); }
    }

    public bool EnableIconAnimation
    {
        get => _enableIconAnimation;
        set { _enableIconAnimation = value; OnPropertyChanged(); }
    }

    public bool EnableRainbowGlow
    {
        get => _enableRainbowGlow;
        set { _enableRainbowGlow = value; OnPropertyChanged(); }
    }

    public bool EnableSelectionGlow
    {
        get => _enableSelectionGlow;
        set { _enableSelectionGlow = value; OnPropertyChanged(); }
    }

    public bool EnableRandomPlaceholder
    {
        get => _enableRandomPlaceholder;
        set { _enableRandomPlaceholder = value; OnPropertyChanged(); }
    }

    public bool ShowLauncherBorder
    {
        get => _showLauncherBorder;
        set { _showLauncherBorder = value; OnPropertyChanged(); }
    }

    public bool EnableTextAction
    {
        get => _enableTextAction;
        set { _enableTextAction = value; OnPropertyChanged(); }
    }

    public bool EnableFileDialogIntegration
    {
        get => _enableFileDialogIntegration;
        set { _enableFileDialogIntegration = value; OnPropertyChanged(); }
    }

    public bool EnableClipboardAutoCategory
    {
        get => _enableClipboardAutoCategory;
        set { _enableClipboardAutoCategory = value; OnPropertyChanged(); }
    }

    public int MaxPinnedClipboardItems
    {
        get => _maxPinnedClipboardItems;
        set { _maxPinnedClipboardItems = value; OnPropertyChanged(); }
    }

    public string TextActionTranslateLanguage
    {
        get => _textActionTranslateLanguage;
        set { _textActionTranslateLanguage = value; OnPropertyChanged(); }
    }

    public int MaxSubAgents
    {
        get => _maxSubAgents;
        set { _maxSubAgents = value; OnPropertyChanged(); }
    }

    public string PdfExportPath
    {
        get => _pdfExportPath;
        set { _pdfExportPath = value; OnPropertyChanged(); }
    }

    public int TipDurationSeconds
    {
        get => _tipDurationSeconds;
        set { _tipDurationSeconds = value; OnPropertyChanged(); }
    }

    public bool ShortcutHelpUseThemeColor
    {
        get => _shortcutHelpUseThemeColor;
        set { _shortcutHelpUseThemeColor = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Fixed list of selectable themes with preview colors. Each Key is the value stored in
    /// settings.Launcher.Theme, and IsSelected is kept in step by the SelectedThemeKey setter and
    /// by the constructor.
    /// </summary>
    public List<ThemeCardModel> ThemeCards { get; } = new()
    {
        new() { Key = "system",       Name = "시스템",       PreviewBackground = "#1E1E1E", PreviewText = "#FFFFFF", PreviewSubText = "#888888", PreviewAccent = "#0078D4", PreviewItem = "#2D2D2D", PreviewBorder = "#3D3D3D" },
        new() { Key = "dark",         Name = "Dark",         PreviewBackground = "#1A1B2E", PreviewText = "#F0F0FF", PreviewSubText = "#7A7D9C", PreviewAccent = "#4B5EFC", PreviewItem = "#252637", PreviewBorder = "#2E2F4A" },
        new() { Key = "light",        Name = "Light",        PreviewBackground = "#FAFAFA", PreviewText = "#1A1B2E", PreviewSubText = "#666680", PreviewAccent = "#4B5EFC", PreviewItem = "#F0F0F8", PreviewBorder = "#E0E0F0" },
        new() { Key = "oled",         Name = "OLED",         PreviewBackground = "#000000", PreviewText = "#FFFFFF", PreviewSubText = "#888899", PreviewAccent = "#5C6EFF", PreviewItem = "#0A0A14", PreviewBorder = "#1A1A2E" },
        new() { Key = "nord",         Name = "Nord",         PreviewBackground = "#2E3440", PreviewText = "#ECEFF4", PreviewSubText = "#D8DEE9", PreviewAccent = "#88C0D0", PreviewItem = "#3B4252", PreviewBorder = "#434C5E" },
        new() { Key = "monokai",      Name = "Monokai",      PreviewBackground = "#272822", PreviewText = "#F8F8F2", PreviewSubText = "#75715E", PreviewAccent = "#A6E22E", PreviewItem = "#3E3D32", PreviewBorder = "#49483E" },
        new() { Key = "catppuccin",   Name = "Catppuccin",   PreviewBackground = "#1E1E2E", PreviewText = "#CDD6F4", PreviewSubText = "#A6ADC8", PreviewAccent = "#CBA6F7", PreviewItem = "#313244", PreviewBorder = "#45475A" },
        new() { Key = "sepia",        Name = "Sepia",        PreviewBackground = "#F5EFE0", PreviewText = "#3C2F1A", PreviewSubText = "#7A6040", PreviewAccent = "#C0822A", PreviewItem = "#EDE6D6", PreviewBorder = "#D8CCBA" },
        new() { Key = "alfred",       Name = "Indigo",       PreviewBackground = "#26273B", PreviewText = "#EEEEFF", PreviewSubText = "#8888BB", PreviewAccent = "#8877EE", PreviewItem = "#3B3D60", PreviewBorder = "#40416A" },
        new() { Key = "alfredlight",  Name = "Frost",        PreviewBackground = "#FFFFFF", PreviewText = "#1A1A2E", PreviewSubText = "#9090AA", PreviewAccent = "#5555EE", PreviewItem = "#E8E9FF", PreviewBorder = "#DCDCEE" },
        new() { Key = "codex",        Name = "Codex",        PreviewBackground = "#FFFFFF", PreviewText = "#111111", PreviewSubText = "#6B7280", PreviewAccent = "#7C3AED", PreviewItem = "#F5F5F7", PreviewBorder = "#E5E7EB" },
        new() { Key = "custom",       Name = "커스텀",       PreviewBackground = "#1A1B2E", PreviewText = "#F0F0FF", PreviewSubText = "#7A7D9C", PreviewAccent = "#4B5EFC", PreviewItem = "#252637", PreviewBorder = "#2E2F4A" },
    };

    /// <summary>
    /// Loaded from llm.PromptTemplates; Save keeps only rows with a non-blank Name.
    /// </summary>
    public ObservableCollection<PromptTemplateRow> PromptTemplates { get; } = new();

    // ─── 배치 명령 모음 ──────────────────────────────────────────────────

    public ObservableCollection<BatchCommandModel> BatchCommands { get; } = new();

    /// <summary>
    /// Input fields for the next batch command; AddBatchCommand reads them and clears them after a
    /// successful add.
    /// </summary>
    private string _newBatchKey = "";
    private string _newBatchCommand = "";

    public string NewBatchKey { get => _newBatchKey; set { _newBatchKey = value; OnPropertyChanged(); } }
    public string NewBatchCommand { get => _newBatchCommand; set { _newBatchCommand = value; OnPropertyChanged(); } }

    public bool NewBatchShowWindow
    {
        get => _newBatchShowWindow;
        set { _newBatchShowWindow = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Returns false and changes nothing when the key or command is blank, or when the trimmed key
    /// already exists ignoring case; with "Build" present, " build " is rejected. On success both
    /// texts are stored trimmed, and the inputs are reset through their properties so the bound
    /// boxes clear.
    /// </summary>
    public bool AddBatchCommand()
    {
        if (string.IsNullOrWhiteSpace(_newBatchKey) || string.IsNullOrWhiteSpace(_newBatchCommand)) return false;
        if (BatchCommands.Any(b => b.Key.Equals(_newBatchKey.Trim(), StringComparison.OrdinalIgnoreCase))) return false;
        BatchCommands.Add(new BatchCommandModel { Key = _newBatchKey.Trim(), Command = _newBatchCommand.Trim(), ShowWindow = _newBatchShowWindow });
        NewBatchKey = ""; NewBatchCommand = ""; NewBatchShowWindow = false;
        return true;
    }

    /// <summary>
    /// Removes by reference; a command that is not in the list is ignored.
    /// </summary>
    public void RemoveBatchCommand(BatchCommandModel cmd) => BatchCommands.Remove(cmd);

    // ─── 앱 바로가기 ─────────────────────────────────────────────────────

    public ObservableCollection<AppShortcutModel> AppShortcuts { get; } = new();

    /// <summary>
    /// Input fields for the next app shortcut; _newType starts as "app" and AddShortcut resets it
    /// to that value.
    /// </summary>
    private string _newKey = "";
    private string _newDescription = "";
    private string _newTarget = "";
    private string _newType = "app";

    /// <summary>
    /// Defaults that stand until the constructor loads the custom theme's radii.
    /// </summary>
    private int _customWindowCornerRadius = 20;
    private int _customItemCornerRadius = 10;

    public string NewKey { get => _newKey; set { _newKey = value; OnPropertyChanged(); } }
    public string NewDescription { get => _newDescription; set { _newDescription = value; OnPropertyChanged(); } }
    public string NewTarget { get => _newTarget; set { _newTarget = value; OnPropertyChanged(); } }
    public string NewType { get => _newType; set { _newType = value; OnPropertyChanged(); } }

    // ─── 커스텀 색상 편집 ────────────────────────────────────────────────

    public List<ColorRowModel> ColorRows { get; }

    public int CustomWindowCornerRadius
    {
        get => _customWindowCornerRadius;
        // Clamped to 0–30, so 45 is stored as 30; the constructor assigns the loaded radius
        // directly, so it is not clamped.
        set { _customWindowCornerRadius = Math.Clamp(value, 0, 30); OnPropertyChanged(); }
    }

    public int CustomItemCornerRadius
    {
        get => _customItemCornerRadius;
        set { _customItemCornerRadius = Math.Clamp(value, 0, 20); OnPropertyChanged(); }
    }

    // ─── 파일 인덱서 ─────────────────────────────────────────────────────

    public ObservableCollection<string> IndexPaths { get; } = new();

    public ObservableCollection<string> IndexExtensions { get; } = new();

    // ─── 스니펫 ─────────────────────────────────────────────────

    public ObservableCollection<SnippetRowModel> Snippets { get; } = new();

    private string _newSnippetKey = "";
    private string _newSnippetName = "";
    private string _newSnippetContent = "";

    public string NewSnippetKey
    {
        get => _newSnippetKey;
        set { _newSnippetKey = value; OnPropertyChanged(); }
    }

    public string NewSnippetName
    {
        get => _newSnippetName;
        set { _newSnippetName = value; OnPropertyChanged(); }
    }

    public string NewSnippetContent
    {
        get => _newSnippetContent;
        set { _newSnippetContent = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Requires a non-blank key and content, while the name may be blank, and the trimmed key must
    /// not match an existing snippet key ignoring case. Stored values are trimmed, so leading and
    /// trailing whitespace in the content is dropped. The three inputs are cleared only on success.
    /// </summary>
    public bool AddSnippet()
    {
        if (string.IsNullOrWhiteSpace(_newSnippetKey) || string.IsNullOrWhiteSpace(_newSnippetContent))
            return false;
        if (Snippets.Any(sn => sn.Key.Equals(_newSnippetKey.Trim(), StringComparison.OrdinalIgnoreCase)))
            return false;

        Snippets.Add(new SnippetRowModel
        {
            Key = _newSnippetKey.Trim(),
            Name = _newSnippetName.Trim(),
            Content = _newSnippetContent.Trim()
        });
        NewSnippetKey = "";
        NewSnippetName = "";
        NewSnippetContent = "";
        return true;
    }

    /// <summary>
    /// Removes by reference; a row that is not in the list is ignored.
    /// </summary>
    public void RemoveSnippet(SnippetRowModel row) => Snippets.Remove(row);

    // ─── 클립보드 히스토리 ──────────────────────────────────────

    public bool ClipboardEnabled
    {
        get => _clipboardEnabled;
        set { _clipboardEnabled = value; OnPropertyChanged(); }
    }

    public int ClipboardMaxItems
    {
        get => _clipboardMaxItems;
        set { _clipboardMaxItems = value; OnPropertyChanged(); }
    }

    // ─── 스크린 캡처 ──────────────────────────────────────────

    private string _capPrefix = "cap";
    /// <summary>
    /// Defaults that hold until the constructor loads the ScreenCapture settings; blank loaded
    /// values fall back to these same values there.
    /// </summary>
    private string _capGlobalHotkey = "PrintScreen";
    private string _capGlobalMode   = "screen";
    private int    _capScrollDelayMs = 120;

    public string CapPrefix
    {
        get => _capPrefix;
        set { _capPrefix = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Restores the default prefix, which ValidateBeforeSave always accepts because "cap" is exempt
    /// from the reserved-word check.
    /// </summary>
    public void ResetCapPrefix() => CapPrefix = "cap";

    public bool CapGlobalHotkeyEnabled
    {
        get => _capGlobalHotkeyEnabled;
        set { _capGlobalHotkeyEnabled = value; OnPropertyChanged(); }
    }
    public string CapGlobalHotkey
    {
        get => _capGlobalHotkey;
        set { _capGlobalHotkey = value; OnPropertyChanged(); }
    }
    public string CapGlobalMode
    {
        get => _capGlobalMode;
        set { _capGlobalMode = value; OnPropertyChanged(); }
    }
    public int CapScrollDelayMs
    {
        get => _capScrollDelayMs;
        // CapScrollDelayMsStr is a text view of the same field, so its name is raised here too.
        set { _capScrollDelayMs = value; OnPropertyChanged(); OnPropertyChanged(nameof(CapScrollDelayMsStr)); }
    }
    public string CapScrollDelayMsStr
    {
        get => _capScrollDelayMs.ToString();
        // Text that does not parse as an integer is ignored and the previous delay stays. Parsed
        // values are not limited here, but Save stores at least 50, so 20 is written as 50.
        set { if (int.TryParse(value, out var v)) CapScrollDelayMs = v; }
    }

    // ─── 리마인더 ─────────────────────────────────────────────

    private string _reminderCorner = "bottom-right";
    private int    _reminderIntervalMinutes = 60;
    private int    _reminderDisplaySeconds  = 15;

    public bool ReminderEnabled
    {
        get => _reminderEnabled;
        set { _reminderEnabled = value; OnPropertyChanged(); }
    }
    public string ReminderCorner
    {
        get => _reminderCorner;
        set { _reminderCorner = value; OnPropertyChanged(); }
    }
    public int ReminderIntervalMinutes
    {
        get => _reminderIntervalMinutes;
        set { _reminderIntervalMinutes = value; OnPropertyChanged(); }
    }
    public int ReminderDisplaySeconds
    {
        get => _reminderDisplaySeconds;
        set { _reminderDisplaySeconds = value; OnPropertyChanged(); }
    }
    /// <summary>
    /// Restores the hotkey and its capture mode together to their defaults.
    /// </summary>
    public void ResetCapGlobalHotkey()
    {
        CapGlobalHotkey = "PrintScreen";
        CapGlobalMode   = "screen";
    }

    /// <summary>
    /// Reads the category list straight from the service settings instead of a staged field; Save
    /// writes no categories, so anything done with this list does not go through Save.
    /// </summary>
    public List<string> GetReminderCategories() => _service.Settings.Reminder.EnabledCategories;

    // ─── 시스템 명령어 ───────────────────────────────────────────────────

    public bool SysShowLock
    {
        get => _sysShowLock;
        set { _sysShowLock = value; OnPropertyChanged(); }
    }
    public bool SysShowSleep
    {
        get => _sysShowSleep;
        set { _sysShowSleep = value; OnPropertyChanged(); }
    }
    public bool SysShowRestart
    {
        get => _sysShowRestart;
        set { _sysShowRestart = value; OnPropertyChanged(); }
    }
    public bool SysShowShutdown
    {
        get => _sysShowShutdown;
        set { _sysShowShutdown = value; OnPropertyChanged(); }
    }
    public bool SysShowHibernate
    {
        get => _sysShowHibernate;
        set { _sysShowHibernate = value; OnPropertyChanged(); }
    }
    public bool SysShowLogout
    {
        get => _sysShowLogout;
        set { _sysShowLogout = value; OnPropertyChanged(); }
    }
    public bool SysShowRecycleBin
    {
        get => _sysShowRecycleBin;
        set { _sysShowRecycleBin = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Each alias text holds a comma-separated list as produced by FormatAliases, and ParseAliases
    /// splits it again when saving.
    /// </summary>
    private string _aliasLock = "";
    private string _aliasSleep = "";
    private string _aliasRestart = "";
    private string _aliasShutdown = "";
    private string _aliasHibernate = "";
    private string _aliasLogout = "";
    private string _aliasRecycle = "";

    public string AliasLock { get => _aliasLock; set { _aliasLock = value; OnPropertyChanged(); } }
    public string AliasSleep { get => _aliasSleep; set { _aliasSleep = value; OnPropertyChanged(); } }
    public string AliasRestart { get => _aliasRestart; set { _aliasRestart = value; OnPropertyChanged(); } }
    public string AliasShutdown { get => _aliasShutdown; set { _aliasShutdown = value; OnPropertyChanged(); } }
    public string AliasHibernate { get => _aliasHibernate; set { _aliasHibernate = value; OnPropertyChanged(); } }
    public string AliasLogout { get => _aliasLogout; set { _aliasLogout = value; OnPropertyChanged(); } }
    public string AliasRecycle { get => _aliasRecycle; set { _aliasRecycle = value; OnPropertyChanged(); } }

    /// <summary>
    /// Blanks all seven alias boxes; Save then leaves every one of these keys out of
    /// CommandAliases, because empty boxes are not written.
    /// </summary>
    public void ResetSystemCommandAliases()
    {
        AliasLock = AliasSleep = AliasRestart = AliasShutdown = "";
        AliasHibernate = AliasLogout = AliasRecycle = "";
    }

    /// <summary>
    /// Joins the stored aliases for one command with a comma and a space, so ["lk", "l"] becomes
    /// "lk, l"; a missing key gives an empty string.
    /// </summary>
    private static string FormatAliases(Dictionary<string, List<string>> dict, string key)
    {
        return dict.TryGetValue(key, out var vals) ? string.Join(", ", vals) : "";
    }

    /// <summary>
    /// Inverse of FormatAliases: " lk, ,l ," becomes ["lk", "l"], because empty entries are removed
    /// and the remaining ones trimmed before the blank filter runs.
    /// </summary>
    private static List<string> ParseAliases(string input)
    {
        return input.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .ToList();
    }

    // ─── 이벤트 ─────────────────────────────────────────────────────────

    // 테마 미리보기 요청 이벤트 (Code-Behind에서 처리)
    public event EventHandler? ThemePreviewRequested;

    // 저장 완료 이벤트
    public event EventHandler? SaveCompleted;

    // ─── 생성자 ──────────────────────────────────────────────────────────

    public SettingsViewModel(SettingsService service)
    {
        // Values are copied into the backing fields rather than through the setters. So no
        // PropertyChanged fires during construction, and setter clamps such as those on
        // LlmTemperature or the corner radii do not touch loaded values.
        _service = service;
        var settings = service.Settings;

        _hotkey = settings.Hotkey;
        _maxResults = settings.Launcher.MaxResults;
        _opacity = settings.Launcher.Opacity;
        // Lowercased, with "system" as the fallback, so the value matches the lowercase ThemeCards
        // keys; a stored "Dark" selects the "dark" card.
        _selectedThemeKey = (settings.Launcher.Theme ?? "system").ToLowerInvariant();
        _launcherPosition = settings.Launcher.Position;
        _webSearchEngine = settings.Launcher.WebSearchEngine;
        _snippetAutoExpand = settings.Launcher.SnippetAutoExpand;
        _language = settings.Launcher.Language;
        // A missing speed becomes "normal", which IndexSpeedHint treats as the balanced case.
        _indexSpeed = settings.IndexSpeed ?? "normal";
        _showNumberBadges = settings.Launcher.ShowNumberBadges;
        _enableFavorites = settings.Launcher.EnableFavorites;
        _enableRecent = settings.Launcher.EnableRecent;
        _enableActionMode = settings.Launcher.EnableActionMode;
        _closeOnFocusLost = settings.Launcher.CloseOnFocusLost;
        _showPrefixBadge = settings.Launcher.ShowPrefixBadge;
        _enableIconAnimation = settings.Launcher.EnableIconAnimation;
        _enableRainbowGlow = settings.Launcher.EnableRainbowGlow;
        _enableSelectionGlow = settings.Launcher.EnableSelectionGlow;
        _enableRandomPlaceholder = settings.Launcher.EnableRandomPlaceholder;
        _showLauncherBorder = settings.Launcher.ShowLauncherBorder;
        _shortcutHelpUseThemeColor = settings.Launcher.ShortcutHelpUseThemeColor;
        _enableTextAction = settings.Launcher.EnableTextAction;
        _enableFileDialogIntegration = false; // 미지원 기능 비활성화
        // The loaded settings object is changed as well, so the in-memory setting is false from
        // construction on, whether or not Save runs.
        settings.Launcher.EnableFileDialogIntegration = false;
        _enableClipboardAutoCategory = settings.Launcher.EnableClipboardAutoCategory;
        _maxPinnedClipboardItems = settings.Launcher.MaxPinnedClipboardItems;
        _textActionTranslateLanguage = settings.Launcher.TextActionTranslateLanguage;
        _maxSubAgents = settings.Llm.MaxSubAgents;
        _pdfExportPath = settings.Llm.PdfExportPath;
        _tipDurationSeconds = settings.Llm.TipDurationSeconds;

        // LLM 에이전트
        var llm = settings.Llm;
        _llmService = llm.Service;
        _llmStreaming = llm.Streaming;
        _llmMaxContextTokens = llm.MaxContextTokens;
        _llmRetentionDays = llm.RetentionDays;
        _llmTemperature = llm.Temperature;
        _defaultAgentPermission = llm.DefaultAgentPermission;
        _defaultOutputFormat = llm.DefaultOutputFormat;
        // Blank mood, plan mode and folder usage fall back to "modern", "off" and "active".
        // Numeric limits that load as zero or below fall back to fixed defaults: 25 iterations, 3
        // retries, 5120 KB images, a 10 000 ms hook timeout and a 4 second delay.
        _defaultMood = string.IsNullOrEmpty(llm.DefaultMood) ? "modern" : llm.DefaultMood;
        _autoPreview = llm.AutoPreview;
        _maxAgentIterations = llm.MaxAgentIterations > 0 ? llm.MaxAgentIterations : 25;
        _maxRetryOnError = llm.MaxRetryOnError > 0 ? llm.MaxRetryOnError : 3;
        _agentLogLevel = llm.AgentLogLevel;
        _agentDecisionLevel = llm.AgentDecisionLevel;
        _planMode = string.IsNullOrEmpty(llm.PlanMode) ? "off" : llm.PlanMode;
        _enableMultiPassDocument = llm.EnableMultiPassDocument;
        _enableCoworkVerification = llm.EnableCoworkVerification;
        _enableFilePathHighlight = llm.EnableFilePathHighlight;
        _folderDataUsage = string.IsNullOrEmpty(llm.FolderDataUsage) ? "active" : llm.FolderDataUsage;
        _enableAuditLog = llm.EnableAuditLog;
        _enableAgentMemory = llm.EnableAgentMemory;
        _enableProjectRules = llm.EnableProjectRules;
        _maxMemoryEntries = llm.MaxMemoryEntries;
        _enableImageInput = llm.EnableImageInput;
        _maxImageSizeKb = llm.MaxImageSizeKb > 0 ? llm.MaxImageSizeKb : 5120;
        _enableToolHooks = llm.EnableToolHooks;
        _toolHookTimeoutMs = llm.ToolHookTimeoutMs > 0 ? llm.ToolHookTimeoutMs : 10_000;
        _enableSkillSystem = llm.EnableSkillSystem;
        _skillsFolderPath = llm.SkillsFolderPath;
        // A loaded 0 becomes 6, 2 becomes 3 and 12 becomes 10.
        _slashPopupPageSize = llm.SlashPopupPageSize > 0 ? Math.Clamp(llm.SlashPopupPageSize, 3, 10) : 6;
        _enableDragDropAiActions = llm.EnableDragDropAiActions;
        _dragDropAutoSend = llm.DragDropAutoSend;
        _enableCodeReview = llm.Code.EnableCodeReview;
        _enableAutoRouter = llm.EnableAutoRouter;
        _autoRouterConfidence = llm.AutoRouterConfidence;
        _enableChatRainbowGlow = llm.EnableChatRainbowGlow;
        _notifyOnComplete = llm.NotifyOnComplete;
        _showTips = llm.ShowTips;
        _devMode = llm.DevMode;
        _devModeStepApproval = llm.DevModeStepApproval;
        _workflowVisualizer = llm.WorkflowVisualizer;
        _freeTierMode = llm.FreeTierMode;
        _freeTierDelaySeconds = llm.FreeTierDelaySeconds > 0 ? llm.FreeTierDelaySeconds : 4;
        _showTotalCallStats = llm.ShowTotalCallStats;

        // ── 서비스별 전용 설정 로드 ──
        _ollamaEndpoint = llm.OllamaEndpoint;
        _ollamaModel = llm.OllamaModel;
        _vllmEndpoint = llm.VllmEndpoint;
        _vllmModel = llm.VllmModel;
        // Blank model names fall back to the same default model strings the field initializers
        // use.
        _geminiModel = string.IsNullOrEmpty(llm.GeminiModel) ? "gemini-2.5-flash" : llm.GeminiModel;
        _claudeModel = string.IsNullOrEmpty(llm.ClaudeModel) ? "claude-sonnet-4-6" : llm.ClaudeModel;

        // API 키: UI 리터럴(GeminiApiKey/ClaudeApiKey)은 JsonIgnore 전용 — 하위 호환으로만 사용
        _geminiApiKey = llm.GeminiApiKey;
        _claudeApiKey = llm.ClaudeApiKey;

        // 암복호화
        if (llm.EncryptionEnabled)
        {
            // With encryption on, the stored internal key is never shown. Instead the field holds
            // the marker "(저장됨)" when a key exists, and Save treats that marker as unchanged so
            // the stored encrypted value is kept.
            // A key kept only in the shared encrypted field is carried into the active service.
            if (string.IsNullOrEmpty(llm.OllamaApiKey) && !string.IsNullOrEmpty(llm.EncryptedApiKey) && llm.Service == "ollama") llm.OllamaApiKey = llm.EncryptedApiKey;
            if (string.IsNullOrEmpty(llm.VllmApiKey) && !string.IsNullOrEmpty(llm.EncryptedApiKey) && llm.Service == "vllm") llm.VllmApiKey = llm.EncryptedApiKey;
            _ollamaApiKey = string.IsNullOrEmpty(llm.OllamaApiKey) ? "" : "(저장됨)";
            _vllmApiKey = string.IsNullOrEmpty(llm.VllmApiKey) ? "" : "(저장됨)";
        }
        else
        {
            // Without encryption the stored key text is loaded as is; Save passes it back through
            // CryptoService.EncryptIfEnabled with encryption off.
            _ollamaApiKey = llm.OllamaApiKey;
            _vllmApiKey = llm.VllmApiKey;
        }

        // 마이그레이션: 이전 버전에서 Endpoint/Model만 사용하던 시절 호환
        if (string.IsNullOrEmpty(llm.OllamaEndpoint) && !string.IsNullOrEmpty(llm.Endpoint) && llm.Service == "ollama")
        {
            // Runs only when the per-service endpoint is empty, a shared Endpoint exists and the
            // active service is "ollama", so settings that use only the shared Endpoint, Model and
            // key fields still fill the per-service fields. The key is copied only when encryption
            // is off; otherwise the marker set above stays.
            _ollamaEndpoint = llm.Endpoint;
            _ollamaModel = llm.Model;
            if (!llm.EncryptionEnabled) _ollamaApiKey = llm.EncryptedApiKey;
        }
        if (string.IsNullOrEmpty(llm.VllmEndpoint) && !string.IsNullOrEmpty(llm.Endpoint) && llm.Service == "vllm")
        {
            // Same carry-over for "vllm", from the same shared Endpoint, Model and key.
            _vllmEndpoint = llm.Endpoint;
            _vllmModel = llm.Model;
            if (!llm.EncryptionEnabled) _vllmApiKey = llm.EncryptedApiKey;
        }
        if (string.IsNullOrEmpty(llm.GeminiApiKey) && !string.IsNullOrEmpty(llm.ApiKey) && llm.Service == "gemini")
        {
            // The two external services have no endpoint field here, so they are carried over from
            // the shared ApiKey and Model instead, and only when their own key is empty.
            _geminiApiKey = llm.ApiKey;
            _geminiModel = llm.Model;
        }
        if (string.IsNullOrEmpty(llm.ClaudeApiKey) && !string.IsNullOrEmpty(llm.ApiKey) && llm.Service == "claude")
        {
            _claudeApiKey = llm.ApiKey;
            _claudeModel = llm.Model;
        }

        foreach (var path in llm.BlockedPaths)
            BlockedPaths.Add(path);
        foreach (var ext in llm.BlockedExtensions)
            BlockedExtensions.Add(ext);

        // 등록 모델 로드
        foreach (var m in llm.RegisteredModels)
            RegisteredModels.Add(new RegisteredModelRow
            {
                Alias = m.Alias, EncryptedModelName = m.EncryptedModelName,
                Service = m.Service, Endpoint = m.Endpoint, ApiKey = m.ApiKey,
                AuthType = m.AuthType ?? "bearer",
                Cp4dUrl = m.Cp4dUrl ?? "", Cp4dUsername = m.Cp4dUsername ?? "", Cp4dPassword = m.Cp4dPassword ?? "",
            });

        // Templates are copied into rows so that edits stay staged until Save rebuilds the list.
        foreach (var pt in llm.PromptTemplates)
            PromptTemplates.Add(new PromptTemplateRow { Name = pt.Name, Content = pt.Content, Icon = pt.Icon });

        // Needed because _selectedThemeKey was set directly, bypassing the setter that normally
        // marks the selected card.
        foreach (var card in ThemeCards)
            card.IsSelected = card.Key == _selectedThemeKey;

        // 리마인더
        _reminderEnabled         = settings.Reminder.Enabled;
        _reminderCorner          = settings.Reminder.Corner;
        _reminderIntervalMinutes = settings.Reminder.IntervalMinutes;
        _reminderDisplaySeconds  = settings.Reminder.DisplaySeconds;

        // 캡처
        _capPrefix           = string.IsNullOrWhiteSpace(settings.ScreenCapture.Prefix) ? "cap" : settings.ScreenCapture.Prefix;
        _capGlobalHotkeyEnabled = settings.ScreenCapture.GlobalHotkeyEnabled;
        _capGlobalHotkey     = string.IsNullOrWhiteSpace(settings.ScreenCapture.GlobalHotkey) ? "PrintScreen" : settings.ScreenCapture.GlobalHotkey;
        _capGlobalMode       = string.IsNullOrWhiteSpace(settings.ScreenCapture.GlobalHotkeyMode) ? "screen" : settings.ScreenCapture.GlobalHotkeyMode;
        // A delay of zero or below loads as 120 ms, and a blank prefix, hotkey or mode falls back
        // to "cap", "PrintScreen" or "screen".
        _capScrollDelayMs    = settings.ScreenCapture.ScrollDelayMs > 0 ? settings.ScreenCapture.ScrollDelayMs : 120;

        // 클립보드
        _clipboardEnabled = settings.ClipboardHistory.Enabled;
        _clipboardMaxItems = settings.ClipboardHistory.MaxItems;

        // 시스템 명령어
        var sc = settings.SystemCommands;
        _sysShowLock = sc.ShowLock;
        _sysShowSleep = sc.ShowSleep;
        _sysShowRestart = sc.ShowRestart;
        _sysShowShutdown = sc.ShowShutdown;
        _sysShowHibernate = sc.ShowHibernate;
        _sysShowLogout = sc.ShowLogout;
        _sysShowRecycleBin = sc.ShowRecycleBin;

        // Aliases are kept as one list per command key; each of the seven known keys becomes one
        // comma-separated text box, and keys outside these seven are not shown.
        var aliases = sc.CommandAliases;
        _aliasLock = FormatAliases(aliases, "lock");
        _aliasSleep = FormatAliases(aliases, "sleep");
        _aliasRestart = FormatAliases(aliases, "restart");
        _aliasShutdown = FormatAliases(aliases, "shutdown");
        _aliasHibernate = FormatAliases(aliases, "hibernate");
        _aliasLogout = FormatAliases(aliases, "logout");
        _aliasRecycle = FormatAliases(aliases, "recycle");

        // Paths, extensions and snippets are copied into observable collections, so additions and
        // removals update the view while staying staged.
        foreach (var path in settings.IndexPaths)
            IndexPaths.Add(path);
        foreach (var ext in settings.IndexExtensions)
            IndexExtensions.Add(ext);
        foreach (var snippet in settings.Snippets)
            Snippets.Add(new SnippetRowModel { Key = snippet.Key, Name = snippet.Name, Content = snippet.Content });

        // 배치 명령 로드
        foreach (var alias in settings.Aliases.Where(a => a.Type == "batch"))
        {
            // Only aliases of type "batch" become batch commands, with Target used as the command
            // text.
            BatchCommands.Add(new BatchCommandModel { Key = alias.Key, Command = alias.Target, ShowWindow = alias.ShowWindow });
        }

        // 앱 바로가기 로드
        foreach (var alias in settings.Aliases.Where(a => a.Type is "app" or "url" or "folder"))
        {
            // Aliases of type "app", "url" or "folder" become shortcut rows, with a null
            // description read as an empty string. Aliases of any other type stay untouched in
            // settings, and Save keeps them.
            AppShortcuts.Add(new AppShortcutModel
            {
                Key = alias.Key,
                Description = alias.Description ?? "",
                Target = alias.Target,
                Type = alias.Type
            });
        }

        // 커스텀 색상 로드
        var ct = settings.Launcher.CustomTheme ?? new CustomThemeColors();
        // Each row pairs a display label with a CustomThemeColors property name taken by nameof,
        // so Save can write the edited hex back through reflection. When CustomTheme is missing, a
        // fresh CustomThemeColors supplies the starting values.
        ColorRows = new List<ColorRowModel>
        {
            new("런처 배경",     nameof(ct.LauncherBackground),    ct.LauncherBackground),
            new("항목 배경",     nameof(ct.ItemBackground),          ct.ItemBackground),
            new("선택 항목 배경", nameof(ct.ItemSelectedBackground), ct.ItemSelectedBackground),
            new("호버 배경",     nameof(ct.ItemHoverBackground),     ct.ItemHoverBackground),
            new("기본 텍스트",   nameof(ct.PrimaryText),             ct.PrimaryText),
            new("보조 텍스트",   nameof(ct.SecondaryText),           ct.SecondaryText),
            new("플레이스홀더",  nameof(ct.PlaceholderText),         ct.PlaceholderText),
            new("강조색",        nameof(ct.AccentColor),             ct.AccentColor),
            new("구분선",        nameof(ct.SeparatorColor),          ct.SeparatorColor),
            new("힌트 배경",     nameof(ct.HintBackground),          ct.HintBackground),
            new("힌트 텍스트",   nameof(ct.HintText),                ct.HintText),
            new("테두리",        nameof(ct.BorderColor),             ct.BorderColor),
            new("스크롤바",      nameof(ct.ScrollbarThumb),          ct.ScrollbarThumb),
            new("그림자",        nameof(ct.ShadowColor),             ct.ShadowColor),
        };

        // Loaded directly into the fields, so the 0–30 and 0–20 clamps of the properties apply
        // only to later edits.
        _customWindowCornerRadius = ct.WindowCornerRadius;
        _customItemCornerRadius = ct.ItemCornerRadius;
    }

    // ─── 폴더 / 확장자 관리 ─────────────────────────────────────────────

    public void AddIndexPath(string path)
    {
        // Trims, ignores blank input and skips a path already listed ignoring case, so "C:\Data"
        // and "c:\data " count as the same path.
        var trimmed = path.Trim();
        if (string.IsNullOrWhiteSpace(trimmed)) return;
        if (IndexPaths.Any(p => p.Equals(trimmed, StringComparison.OrdinalIgnoreCase))) return;
        IndexPaths.Add(trimmed);
    }

    public void RemoveIndexPath(string path) => IndexPaths.Remove(path);

    public void AddExtension(string ext)
    {
        // Lowercases and adds a leading dot when missing, so "TXT" and " .Txt " both become
        // ".txt"; blank input and an extension already listed are ignored.
        var trimmed = ext.Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(trimmed)) return;
        if (!trimmed.StartsWith(".")) trimmed = "." + trimmed;
        if (IndexExtensions.Any(e => e.Equals(trimmed, StringComparison.OrdinalIgnoreCase))) return;
        IndexExtensions.Add(trimmed);
    }

    public void RemoveExtension(string ext) => IndexExtensions.Remove(ext);

    public void BrowseIndexPath()
    {
        // Modal Windows Forms folder picker; only an OK result adds the path, and it goes through
        // AddIndexPath so trimming and the duplicate check still apply.
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "인덱스할 폴더 선택",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = false
        };
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            AddIndexPath(dialog.SelectedPath);
    }

    // ─── 바로가기 관리 ──────────────────────────────────────────────────

    public bool AddShortcut()
    {
        // Returns false for a blank key or target, and for a trimmed key already used by another
        // shortcut ignoring case; the type is taken as is.
        if (string.IsNullOrWhiteSpace(_newKey) || string.IsNullOrWhiteSpace(_newTarget)) return false;
        if (AppShortcuts.Any(s => s.Key.Equals(_newKey.Trim(), StringComparison.OrdinalIgnoreCase))) return false;

        AppShortcuts.Add(new AppShortcutModel
        {
            Key = _newKey.Trim(),
            Description = _newDescription.Trim(),
            Target = _newTarget.Trim(),
            Type = _newType
        });

        // The inputs are reset through the properties so the bound boxes clear, with the type set
        // back to "app".
        NewKey = "";
        NewDescription = "";
        NewTarget = "";
        NewType = "app";
        return true;
    }

    public void RemoveShortcut(AppShortcutModel shortcut) => AppShortcuts.Remove(shortcut);

    public void BrowseTarget()
    {
        // Picking a file sets the target and forces the type to "app". The description is filled
        // from the file name without its extension only when the user left it blank, so notes.exe
        // gives "notes".
        using var dialog = new System.Windows.Forms.OpenFileDialog
        {
            Filter = "실행 파일 (*.exe)|*.exe|모든 파일 (*.*)|*.*",
            Title = "앱 선택"
        };
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            NewTarget = dialog.FileName;
            NewType = "app";
            if (string.IsNullOrWhiteSpace(NewDescription))
                NewDescription = Path.GetFileNameWithoutExtension(dialog.FileName);
        }
    }

    public void SelectTheme(string key)
    {
        // The property setter updates the card selection before the event is raised, so the
        // preview handler sees the new key.
        SelectedThemeKey = key;
        ThemePreviewRequested?.Invoke(this, EventArgs.Empty);
    }

    public void PickColor(ColorRowModel row)
    {
        using var dialog = new System.Windows.Forms.ColorDialog
        {
            FullOpen = true
        };
        try
        {
            // Seeds the dialog with the row's current color; if the hex cannot be parsed, the
            // exception is swallowed and the dialog opens with its own default color.
            var c = Views.ThemeResourceHelper.HexColor(row.Hex);
            dialog.Color = System.Drawing.Color.FromArgb(c.R, c.G, c.B);
        }
        catch { /* intentionally silent */ }
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            // Writes uppercase #RRGGBB with no alpha, so red 255, green 128, blue 0 gives
            // "#FF8000". The preview is raised only while the custom theme is selected, since only
            // that theme uses these rows.
            row.Hex = $"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
            if (_selectedThemeKey == "custom")
                ThemePreviewRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    // ─── 예약어 & 충돌 검증 ─────────────────────────────────────────────

    // 시스템 예약어 — 빠른 실행 키워드로 사용할 수 없는 단어
    private static readonly HashSet<string> ReservedPrefixes = new(StringComparer.OrdinalIgnoreCase)
    {
        // ActionClassifier 특수 접두사
        "=", "?", "#", "$", ";", "@", "~", ">", "!",
        // 액션 키워드
        "emoji", "color", "recent", "note", "uninstall", "kill", "media",
        "info", "*", "json", "encode", "port", "env", "snap", "help",
        "pick", "date", "svc", "pipe", "journal", "routine", "batch",
        "diff", "win", "stats", "fav", "rename", "monitor", "scaffold",
    };

    /// <summary>저장 전 유효성 검사. 문제가 있으면 오류 메시지 반환, 정상이면 null.</summary>
    public string? ValidateBeforeSave()
    {
        // 1) 캡처 프리픽스 예약어 충돌 검사
        var capPrefix = string.IsNullOrWhiteSpace(_capPrefix) ? "cap" : _capPrefix.Trim();
        // A blank prefix counts as "cap", which is always allowed. Any other trimmed prefix fails
        // if it is in the reserved set, and the set ignores case because it uses
        // OrdinalIgnoreCase, so "Emoji" is rejected.
        if (capPrefix != "cap" && ReservedPrefixes.Contains(capPrefix))
            return $"캡처 프리픽스 '{capPrefix}'은(는) 이미 사용 중인 예약어입니다.";

        // 2) AppShortcut 키 중복 검사
        var keys = AppShortcuts.Select(s => s.Key.ToLowerInvariant()).ToList();
        // Keys are lowercased before grouping, so "Go" and "go" form one group of two and the
        // message names "go"; only the first duplicate group found is reported.
        var dupKey = keys.GroupBy(k => k).FirstOrDefault(g => g.Count() > 1);
        if (dupKey is not null)
            return $"빠른 실행 키워드 '{dupKey.Key}'이(가) 중복되었습니다.";

        // 3) AppShortcut 키가 시스템 예약어와 충돌하는지 검사
        foreach (var k in keys)
        {
            // Each lowercased shortcut key is checked against the reserved set, so a shortcut
            // named "help" or "=" is refused. The checks run in order, and the first failure is
            // the message returned.
            if (ReservedPrefixes.Contains(k))
                return $"빠른 실행 키워드 '{k}'은(는) 시스템 예약어와 충돌합니다.";
        }

        // 4) 배치 명령 키 중복 검사
        var batchKeys = BatchCommands.Select(b => b.Key.ToLowerInvariant()).ToList();
        // Batch keys are checked only against each other, with the same lowercasing; null comes
        // back only when all four checks pass.
        var dupBatch = batchKeys.GroupBy(k => k).FirstOrDefault(g => g.Count() > 1);
        if (dupBatch is not null)
            return $"배치 명령 키워드 '{dupBatch.Key}'이(가) 중복되었습니다.";

        return null;
    }

    /// <summary>
    /// Nothing is written to the settings object unless validation passes. After that the staged
    /// fields are copied back section by section, then SettingsService.Save persists them and
    /// SaveCompleted is raised.
    /// </summary>
    public void Save()
    {
        // 저장 전 예약어/중복 검사
        var validError = ValidateBeforeSave();
        if (validError is not null)
        {
            // The error is shown in a warning box and Save returns early, leaving every staged
            // edit in place so the user can correct it.
            CustomMessageBox.Show(validError, "TortaRio — 설정 저장 오류",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // From here on each field overwrites its setting unconditionally, so values the user did
        // not touch are written back exactly as the constructor loaded them, defaults included.
        var settings = _service.Settings;

        settings.Hotkey = _hotkey;
        settings.Launcher.MaxResults = _maxResults;
        settings.Launcher.Opacity = _opacity;
        settings.Launcher.Theme = _selectedThemeKey;
        settings.Launcher.Position = _launcherPosition;
        settings.Launcher.WebSearchEngine = _webSearchEngine;
        settings.Launcher.SnippetAutoExpand = _snippetAutoExpand;
        settings.Launcher.Language = _language;
        // The language takes effect at once, before the rest of the settings are written or
        // persisted.
        L10n.SetLanguage(_language);
        settings.Launcher.ShowNumberBadges = _showNumberBadges;
        settings.Launcher.EnableFavorites = _enableFavorites;
        settings.Launcher.EnableRecent = _enableRecent;
        settings.Launcher.EnableActionMode = _enableActionMode;
        settings.Launcher.CloseOnFocusLost = _closeOnFocusLost;
        settings.Launcher.ShowPrefixBadge = _showPrefixBadge;
        settings.Launcher.EnableIconAnimation = _enableIconAnimation;
        settings.Launcher.EnableRainbowGlow = _enableRainbowGlow;
        settings.Launcher.EnableSelectionGlow = _enableSelectionGlow;
        settings.Launcher.EnableRandomPlaceholder = _enableRandomPlaceholder;
        settings.Launcher.ShowLauncherBorder = _showLauncherBorder;
        settings.Launcher.ShortcutHelpUseThemeColor = _shortcutHelpUseThemeColor;
        settings.Launcher.EnableTextAction = _enableTextAction;
        settings.Launcher.EnableFileDialogIntegration = _enableFileDialogIntegration;
        settings.Launcher.EnableClipboardAutoCategory = _enableClipboardAutoCategory;
        settings.Launcher.MaxPinnedClipboardItems = _maxPinnedClipboardItems;
        settings.Launcher.TextActionTranslateLanguage = _textActionTranslateLanguage;
        settings.Llm.MaxSubAgents = _maxSubAgents;
        settings.Llm.PdfExportPath = _pdfExportPath;
        settings.Llm.TipDurationSeconds = _tipDurationSeconds;

        // LLM 에이전트
        settings.Llm.Service = _llmService;
        settings.Llm.Streaming = _llmStreaming;
        settings.Llm.MaxContextTokens = _llmMaxContextTokens;
        settings.Llm.RetentionDays = _llmRetentionDays;
        settings.Llm.Temperature = _llmTemperature;
        settings.Llm.DefaultAgentPermission = _defaultAgentPermission;
        settings.Llm.DefaultOutputFormat = _defaultOutputFormat;
        settings.Llm.DefaultMood = _defaultMood;
        settings.Llm.AutoPreview = _autoPreview;
        settings.Llm.MaxAgentIterations = _maxAgentIterations;
        settings.Llm.MaxRetryOnError = _maxRetryOnError;
        settings.Llm.AgentLogLevel = _agentLogLevel;
        settings.Llm.AgentDecisionLevel = _agentDecisionLevel;
        settings.Llm.PlanMode = _planMode;
        settings.Llm.EnableMultiPassDocument = _enableMultiPassDocument;
        settings.Llm.EnableCoworkVerification = _enableCoworkVerification;
        settings.Llm.EnableFilePathHighlight = _enableFilePathHighlight;
        settings.Llm.FolderDataUsage = _folderDataUsage;
        settings.Llm.EnableAuditLog = _enableAuditLog;
        settings.Llm.EnableAgentMemory = _enableAgentMemory;
        settings.Llm.EnableProjectRules = _enableProjectRules;
        settings.Llm.MaxMemoryEntries = _maxMemoryEntries;
        settings.Llm.EnableImageInput = _enableImageInput;
        settings.Llm.MaxImageSizeKb = _maxImageSizeKb;
        settings.Llm.EnableToolHooks = _enableToolHooks;
        settings.Llm.ToolHookTimeoutMs = _toolHookTimeoutMs;
        settings.Llm.EnableSkillSystem = _enableSkillSystem;
        settings.Llm.SkillsFolderPath = _skillsFolderPath;
        settings.Llm.SlashPopupPageSize = _slashPopupPageSize;
        settings.Llm.EnableDragDropAiActions = _enableDragDropAiActions;
        settings.Llm.DragDropAutoSend = _dragDropAutoSend;
        settings.Llm.Code.EnableCodeReview = _enableCodeReview;
        settings.Llm.EnableAutoRouter = _enableAutoRouter;
        settings.Llm.AutoRouterConfidence = _autoRouterConfidence;
        settings.Llm.EnableChatRainbowGlow = _enableChatRainbowGlow;
        settings.Llm.NotifyOnComplete = _notifyOnComplete;
        settings.Llm.ShowTips = _showTips;
        settings.Llm.DevMode = _devMode;
        settings.Llm.DevModeStepApproval = _devModeStepApproval;
        settings.Llm.WorkflowVisualizer = _workflowVisualizer;
        settings.Llm.FreeTierMode = _freeTierMode;
        settings.Llm.FreeTierDelaySeconds = _freeTierDelaySeconds;
        settings.Llm.ShowTotalCallStats = _showTotalCallStats;

        // 서비스별 전용 설정 저장
        settings.Llm.OllamaEndpoint = _ollamaEndpoint;
        settings.Llm.OllamaModel = _ollamaModel;
        settings.Llm.VllmEndpoint = _vllmEndpoint;
        settings.Llm.VllmModel = _vllmModel;
        settings.Llm.GeminiModel = _geminiModel;
        settings.Llm.ClaudeModel = _claudeModel;

        // 레거시 리터럴(GeminiApiKey/ClaudeApiKey)은 JsonIgnore 전용 임시 저장소.
        // 디스크에는 외부(Gemini·Claude) API 키가 기록되지 않습니다.
        settings.Llm.GeminiApiKey = _geminiApiKey;
        settings.Llm.ClaudeApiKey = _claudeApiKey;

        // API 키 암복호화 저장 (내부망 서비스만 — Gemini/Claude는 직접 접근)
        if (_ollamaApiKey != "(저장됨)")
            settings.Llm.OllamaApiKey = string.IsNullOrEmpty(_ollamaApiKey) ? "" : CryptoService.EncryptIfEnabled(_ollamaApiKey, settings.Llm.EncryptionEnabled);
        if (_vllmApiKey != "(저장됨)")
            settings.Llm.VllmApiKey = string.IsNullOrEmpty(_vllmApiKey) ? "" : CryptoService.EncryptIfEnabled(_vllmApiKey, settings.Llm.EncryptionEnabled);

        // 현재 선택된 서비스의 Endpoint/Model/ApiKey도 동기화
        switch (_llmService)
        {
            // Mirrors the active service into the shared Endpoint, Model and key settings. The
            // internal services copy the already encrypted per-service key, which is why this
            // switch must run after the encryption step above. A service key matching no case
            // updates none of them.
            case "ollama":
                settings.Llm.Endpoint = _ollamaEndpoint;
                settings.Llm.Model = _ollamaModel;
                settings.Llm.EncryptedApiKey = settings.Llm.OllamaApiKey;
                break;
            case "vllm":
                settings.Llm.Endpoint = _vllmEndpoint;
                settings.Llm.Model = _vllmModel;
                settings.Llm.EncryptedApiKey = settings.Llm.VllmApiKey;
                break;
            // The external services have no endpoint, so only ApiKey and Model are mirrored and
            // the shared Endpoint keeps whatever it held.
            case "gemini":
                settings.Llm.ApiKey = _geminiApiKey;  // 현재 서비스용 (JsonIgnore, 디스크 미기록)
                settings.Llm.Model = _geminiModel;
                break;
            case "claude":
                settings.Llm.ApiKey = _claudeApiKey;  // 현재 서비스용 (JsonIgnore, 디스크 미기록)
                settings.Llm.Model = _claudeModel;
                break;
        }

        // 등록 모델 저장
        settings.Llm.RegisteredModels = RegisteredModels
            .Where(rm => !string.IsNullOrWhiteSpace(rm.Alias))
            .Select(rm => new RegisteredModel
            {
                Alias = rm.Alias, EncryptedModelName = rm.EncryptedModelName,
                Service = rm.Service, Endpoint = rm.Endpoint, ApiKey = rm.ApiKey,
                AuthType = rm.AuthType ?? "bearer",
                Cp4dUrl = rm.Cp4dUrl ?? "", Cp4dUsername = rm.Cp4dUsername ?? "", Cp4dPassword = rm.Cp4dPassword ?? "",
            }).ToList();

        // Rows with a blank name are dropped, the same rule RegisteredModels uses for a blank
        // alias.
        settings.Llm.PromptTemplates = PromptTemplates
            .Where(pt => !string.IsNullOrWhiteSpace(pt.Name))
            .Select(pt => new PromptTemplate { Name = pt.Name, Content = pt.Content, Icon = pt.Icon })
            .ToList();

        // The index lists are replaced by fresh lists built from the staged collections.
        settings.IndexPaths = IndexPaths.ToList();
        settings.IndexExtensions = IndexExtensions.ToList();
        settings.IndexSpeed = _indexSpeed;

        // 커스텀 테마 색상 저장
        var ct = settings.Launcher.CustomTheme ??= new CustomThemeColors();
        // Creates CustomTheme if it is missing, then writes each row's hex to the property named
        // by row.Property; a name that matches no property gives null and is skipped.
        foreach (var row in ColorRows)
        {
            var prop = typeof(CustomThemeColors).GetProperty(row.Property);
            prop?.SetValue(ct, row.Hex);
        }
        ct.WindowCornerRadius = _customWindowCornerRadius;
        ct.ItemCornerRadius = _customItemCornerRadius;

        // Aliases of any other type are kept in front. Every app, url, folder and batch entry is
        // dropped and rebuilt from AppShortcuts and BatchCommands, in that order.
        var otherAliases = settings.Aliases
            .Where(a => a.Type is not ("app" or "url" or "folder" or "batch"))
            .ToList();

        // A blank shortcut description is saved as null; batch entries always get Type "batch" and
        // carry their ShowWindow flag.
        settings.Aliases = otherAliases
            .Concat(AppShortcuts.Select(sc => new AliasEntry
            {
                Key = sc.Key, Type = sc.Type, Target = sc.Target,
                Description = string.IsNullOrWhiteSpace(sc.Description) ? null : sc.Description
            }))
            .Concat(BatchCommands.Select(b => new AliasEntry
            {
                Key = b.Key, Type = "batch", Target = b.Command, ShowWindow = b.ShowWindow
            })).ToList();

        // 스니펫
        settings.Snippets = Snippets.Select(sn => new SnippetEntry
        {
            Key = sn.Key,
            Name = sn.Name,
            Content = sn.Content
        }).ToList();

        // 리마인더
        settings.Reminder.Enabled         = _reminderEnabled;
        settings.Reminder.Corner          = _reminderCorner;
        settings.Reminder.IntervalMinutes = _reminderIntervalMinutes;
        settings.Reminder.DisplaySeconds  = _reminderDisplaySeconds;

        // 캡처
        settings.ScreenCapture.Prefix           = string.IsNullOrWhiteSpace(_capPrefix) ? "cap" : _capPrefix.Trim();
        settings.ScreenCapture.GlobalHotkeyEnabled = _capGlobalHotkeyEnabled;
        // A blank hotkey falls back to "PrintScreen" and is trimmed otherwise, matching the prefix
        // rule above and the load path.
        settings.ScreenCapture.GlobalHotkey     = string.IsNullOrWhiteSpace(_capGlobalHotkey) ? "PrintScreen" : _capGlobalHotkey.Trim();
        settings.ScreenCapture.GlobalHotkeyMode = _capGlobalMode;
        // The scroll delay is stored as at least 50 ms, so 20 becomes 50 and 120 stays 120.
        settings.ScreenCapture.ScrollDelayMs    = Math.Max(50, _capScrollDelayMs);

        // 클립보드
        settings.ClipboardHistory.Enabled = _clipboardEnabled;
        settings.ClipboardHistory.MaxItems = _clipboardMaxItems;

        // 시스템 명령어
        var sc = settings.SystemCommands;
        // The system command toggles are written directly; their aliases are rebuilt below.
        sc.ShowLock = _sysShowLock;
        sc.ShowSleep = _sysShowSleep;
        sc.ShowRestart = _sysShowRestart;
        sc.ShowShutdown = _sysShowShutdown;
        sc.ShowHibernate = _sysShowHibernate;
        sc.ShowLogout = _sysShowLogout;
        sc.ShowRecycleBin = _sysShowRecycleBin;

        // The alias dictionary is rebuilt from the seven text boxes and replaces the old one. A
        // box that parses to no entries leaves its key out, and any key other than these seven is
        // not carried over.
        var newAliases = new Dictionary<string, List<string>>();
        void SetAlias(string key, string val) { var list = ParseAliases(val); if (list.Count > 0) newAliases[key] = list; }
        SetAlias("lock", _aliasLock);
        SetAlias("sleep", _aliasSleep);
        SetAlias("restart", _aliasRestart);
        SetAlias("shutdown", _aliasShutdown);
        SetAlias("hibernate", _aliasHibernate);
        SetAlias("logout", _aliasLogout);
        SetAlias("recycle", _aliasRecycle);
        sc.CommandAliases = newAliases;

        // Persisting happens only after every section has been copied, and SaveCompleted fires
        // only after that call returns.
        _service.Save();
        SaveCompleted?.Invoke(this, EventArgs.Empty);
    }

    // ─── PropertyChanged ─────────────────────────────────────────────────

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters call OnPropertyChanged()
    /// with no argument, and dependent properties pass their names explicitly.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
