/*
 * Turns the saved application settings into bindable properties and lists so the settings window
 * can edit them, then writes them back on request. The constructor reads SettingsService.Settings
 * once and fills private fields and observable collections directly. At this step it applies
 * fallbacks for missing or non-positive values and moves LLM values stored in the older
 * single-service fields into the per-service fields. Setters update a field and raise
 * PropertyChanged; some also clamp the value or raise dependent properties. Save runs
 * ValidateBeforeSave and stops with a warning box on the first problem; otherwise it copies
 * everything into the same settings object, calls SettingsService.Save and raises SaveCompleted.
 * The Add, Remove and Browse helpers change only the in-memory lists, and those changes reach
 * settings only through Save.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using TortaRio.Core;
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.Services.Agent;

namespace TortaRio.ViewModels;

/// <summary>
/// 설정 윈도우의 데이터 바인딩 제공 클래스.
/// <see cref="AppSettings"/> 변경 시 <see cref="PropertyChanged"/> 발행으로 UI 즉시 반영.
/// </summary>
public class SettingsViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Both ends use this one object. The constructor reads _service.Settings, and Save writes into
    /// that same Settings instance before calling _service.Save, so values assigned in Save are
    /// already in memory when the file write happens.
    /// </summary>
    private readonly SettingsService _service;

    // ─── 바인딩 속성 ─────────────────────────────────────────────────────────

    private string _hotkey;
    private int _maxResults;
    private double _opacity;
    private string _selectedThemeKey;
    private string _launcherPosition;
    private string _webSearchEngine;
    private bool _snippetAutoExpand;
    private string _language;
    private string _indexSpeed;

    // 런처 UI 옵션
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

    // LLM 관련
    private string _llmService;
    private bool _llmStreaming;
    private int _llmMaxContextTokens;
    private int _llmRetentionDays;
    private double _llmTemperature;
    /// <summary>
    /// The initializers on the per-service fields are always replaced in the constructor, which
    /// assigns each one from LlmSettings. Only the two model names fall back to these same literals
    /// when the stored value is null or empty.
    /// </summary>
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
    /// The rows are copies of LlmSettings.RegisteredModels made in the constructor. Save builds a
    /// new settings list from them and drops every row whose Alias is blank, so a row left without
    /// an alias disappears on save.
    /// </summary>
    public ObservableCollection<RegisteredModelRow> RegisteredModels { get; } = new();
    private string _defaultAgentPermission;
    private string _defaultOutputFormat;
    private string _autoPreview;
    private int _maxAgentIterations;
    private int _maxRetryOnError;
    private string _agentLogLevel;
    /// <summary>
    /// The constructor also replaces these initializers. PlanMode and DefaultMood fall back to the
    /// same literals when the stored text is empty, and MaxImageSizeKb, ToolHookTimeoutMs,
    /// SlashPopupPageSize and FreeTierDelaySeconds fall back when the stored number is zero or
    /// less. AgentDecisionLevel is taken as stored.
    /// </summary>
    private string _agentDecisionLevel = "detailed";
    private string _planMode = "off";
    private bool _enableMultiPassDocument;
    private bool _enableCoworkVerification;
    private bool _enableFilePathHighlight = true;
    private string _folderDataUsage;
    private bool _enableAuditLog;
    private bool _enableAgentMemory;
    private bool _enableProjectRules = true;
    private int _maxMemoryEntries;
    private bool _enableImageInput = true;
    private int _maxImageSizeKb = 5120;
    private bool _enableAutoRouter;
    private double _autoRouterConfidence = 0.7;
    private bool _enableToolHooks = true;
    private int _toolHookTimeoutMs = 10000;
    private bool _enableSkillSystem = true;
    private string _skillsFolderPath = "";
    private int _slashPopupPageSize = 6;
    private bool _enableDragDropAiActions = true;
    private bool _dragDropAutoSend;
    private bool _enableCodeReview = true;
    private bool _enableChatRainbowGlow;
    private bool _notifyOnComplete;
    private bool _showTips;
    private bool _devMode;
    private bool _devModeStepApproval;
    private bool _workflowVisualizer;
    private bool _freeTierMode;
    private int _freeTierDelaySeconds = 4;
    private bool _showTotalCallStats;
    private string _defaultMood = "modern";
    public ObservableCollection<string> BlockedPaths { get; } = new();
    public ObservableCollection<string> BlockedExtensions { get; } = new();

    // 텍스트 선택 → Action Bar 트리거
    private bool _enableTextAction = true;
    private bool _enableFileDialogIntegration;
    private bool _enableClipboardAutoCategory = true;
    private int _maxPinnedClipboardItems = 20;
    private string _textActionTranslateLanguage = "auto";

    /// <summary>서브 에이전트 최대 동시 실행 수.</summary>
    private int _maxSubAgents = 3;

    /// <summary>문서 내보내기 기본 경로.</summary>
    private string _pdfExportPath = "";

    /// <summary>오늘의 팁 표시 시간 (초).</summary>
    private int _tipDurationSeconds = 5;

    public bool ShortcutHelpUseThemeColor
    {
        get => _shortcutHelpUseThemeColor;
        set { _shortcutHelpUseThemeColor = value; OnPropertyChanged(nameof(ShortcutHelpUseThemeColor)); }
    }

    // ─── 서비스 접근 ─────────────────────────────────────────────────────────

    internal SettingsService Service => _service;

    /// <summary>
    /// Returns _service.Settings.Llm.Code itself instead of a field of this view model, so it is
    /// outside the load/Save copying. Save still writes _enableCodeReview into
    /// Code.EnableCodeReview, and that value wins over any direct edit of the same member.
    /// </summary>
    public CodeSettings Code => _service.Settings.Llm.Code;

    // ─── LLM 속성 ────────────────────────────────────────────────────────────

    public string LlmService
    {
        get => _llmService;
        set
        {
            _llmService = value;
            OnPropertyChanged();
            // The derived flags below are computed from _llmService, so each has to be raised
            // here. Without these notifications, panels bound to IsGeminiSelected or NeedsEndpoint
            // would keep the previous service's layout after the selection changes.
            OnPropertyChanged(nameof(IsInternalService));
            OnPropertyChanged(nameof(IsExternalService));
            OnPropertyChanged(nameof(NeedsEndpoint));
            OnPropertyChanged(nameof(NeedsApiKey));
            OnPropertyChanged(nameof(IsGeminiSelected));
            OnPropertyChanged(nameof(IsClaudeSelected));
        }
    }

    /// <summary>
    /// All of these are exact, case-sensitive string matches. "ollama" and "vllm" count as internal
    /// and need an endpoint; "gemini" and "claude" count as external. NeedsApiKey is true for every
    /// value except "ollama", including "vllm", null and unknown names. For an unknown service,
    /// IsInternalService and IsExternalService are both false.
    /// </summary>
    public bool IsInternalService => _llmService is "ollama" or "vllm";
    public bool IsExternalService => _llmService is "gemini" or "claude";
    public bool NeedsEndpoint     => _llmService is "ollama" or "vllm";
    public bool NeedsApiKey       => _llmService != "ollama";
    public bool IsGeminiSelected  => _llmService == "gemini";
    public bool IsClaudeSelected  => _llmService == "claude";

    /// <summary>
    /// Each service keeps its own endpoint, key and model, so switching LlmService loses none of
    /// them. Save writes all four sets and then copies only the selected service's values into the
    /// older shared Endpoint, Model and key fields.
    /// </summary>
    public string OllamaEndpoint { get => _ollamaEndpoint; set { _ollamaEndpoint = value; OnPropertyChanged(); } }
    /// <summary>
    /// When encryption is enabled, this holds the placeholder "(저장됨)" instead of the stored key.
    /// Save replaces the stored key only when the text is neither empty nor that placeholder, so
    /// clearing the box keeps the old key.
    /// </summary>
    public string OllamaApiKey   { get => _ollamaApiKey;   set { _ollamaApiKey   = value; OnPropertyChanged(); } }
    public string OllamaModel    { get => _ollamaModel;    set { _ollamaModel    = value; OnPropertyChanged(); } }
    public string VllmEndpoint   { get => _vllmEndpoint;   set { _vllmEndpoint   = value; OnPropertyChanged(); } }
    public string VllmApiKey     { get => _vllmApiKey;     set { _vllmApiKey     = value; OnPropertyChanged(); } }
    public string VllmModel      { get => _vllmModel;      set { _vllmModel      = value; OnPropertyChanged(); } }
    public string GeminiApiKey   { get => _geminiApiKey;   set { _geminiApiKey   = value; OnPropertyChanged(); } }
    public string GeminiModel    { get => _geminiModel;    set { _geminiModel    = value; OnPropertyChanged(); } }
    public string ClaudeApiKey   { get => _claudeApiKey;   set { _claudeApiKey   = value; OnPropertyChanged(); } }
    public string ClaudeModel    { get => _claudeModel;    set { _claudeModel    = value; OnPropertyChanged(); } }

    public bool LlmStreaming        { get => _llmStreaming;        set { _llmStreaming        = value; OnPropertyChanged(); } }
    public int  LlmMaxContextTokens { get => _llmMaxContextTokens; set { _llmMaxContextTokens = value; OnPropertyChanged(); } }
    public int  LlmRetentionDays    { get => _llmRetentionDays;    set { _llmRetentionDays    = value; OnPropertyChanged(); } }

    public double LlmTemperature
    {
        get => _llmTemperature;
        // The setter clamps to 0.0–2.0 and then rounds to one decimal. For example, 0.74 becomes
        // 0.7, 2.37 becomes 2.0 and −0.5 becomes 0.0.
        set { _llmTemperature = Math.Round(Math.Clamp(value, 0.0, 2.0), 1); OnPropertyChanged(); }
    }

    // ─── 에이전트 속성 ───────────────────────────────────────────────────────

    public string DefaultAgentPermission { get => _defaultAgentPermission; set { _defaultAgentPermission = value; OnPropertyChanged(); } }
    public string DefaultOutputFormat    { get => _defaultOutputFormat;    set { _defaultOutputFormat    = value; OnPropertyChanged(); } }
    public string AutoPreview            { get => _autoPreview;            set { _autoPreview            = value; OnPropertyChanged(); } }

    public int MaxAgentIterations
    {
        get => _maxAgentIterations;
        // The setter keeps the value within 1–100, so 0 becomes 1 and 250 becomes 100. At load, a
        // stored value of zero or less becomes 25.
        set { _maxAgentIterations = Math.Clamp(value, 1, 100); OnPropertyChanged(); }
    }

    public int MaxRetryOnError
    {
        get => _maxRetryOnError;
        // The setter keeps the value within 0–10, so 15 becomes 10 and −2 becomes 0.
        set { _maxRetryOnError = Math.Clamp(value, 0, 10); OnPropertyChanged(); }
    }

    public string AgentLogLevel            { get => _agentLogLevel;            set { _agentLogLevel            = value; OnPropertyChanged(); } }
    public string AgentDecisionLevel       { get => _agentDecisionLevel;       set { _agentDecisionLevel       = value; OnPropertyChanged(); } }
    public string PlanMode                 { get => _planMode;                 set { _planMode                 = value; OnPropertyChanged(); } }
    public bool   EnableMultiPassDocument  { get => _enableMultiPassDocument;  set { _enableMultiPassDocument  = value; OnPropertyChanged(); } }
    public bool   EnableCoworkVerification { get => _enableCoworkVerification; set { _enableCoworkVerification = value; OnPropertyChanged(); } }
    public bool   EnableFilePathHighlight  { get => _enableFilePathHighlight;  set { _enableFilePathHighlight  = value; OnPropertyChanged(); } }
    public string FolderDataUsage          { get => _folderDataUsage;          set { _folderDataUsage          = value; OnPropertyChanged(); } }
    public bool   EnableAuditLog           { get => _enableAuditLog;           set { _enableAuditLog           = value; OnPropertyChanged(); } }
    public bool   EnableAgentMemory        { get => _enableAgentMemory;        set { _enableAgentMemory        = value; OnPropertyChanged(); } }
    public bool   EnableProjectRules       { get => _enableProjectRules;       set { _enableProjectRules       = value; OnPropertyChanged(); } }
    public int    MaxMemoryEntries         { get => _maxMemoryEntries;         set { _maxMemoryEntries         = value; OnPropertyChanged(); } }
    public bool   EnableImageInput         { get => _enableImageInput;         set { _enableImageInput         = value; OnPropertyChanged(); } }
    public int    MaxImageSizeKb           { get => _maxImageSizeKb;           set { _maxImageSizeKb           = value; OnPropertyChanged(); } }
    public bool   EnableAutoRouter         { get => _enableAutoRouter;         set { _enableAutoRouter         = value; OnPropertyChanged(); } }
    public double AutoRouterConfidence     { get => _autoRouterConfidence;     set { _autoRouterConfidence     = value; OnPropertyChanged(); } }
    public bool   EnableToolHooks          { get => _enableToolHooks;          set { _enableToolHooks          = value; OnPropertyChanged(); } }
    public int    ToolHookTimeoutMs        { get => _toolHookTimeoutMs;        set { _toolHookTimeoutMs        = value; OnPropertyChanged(); } }
    public bool   EnableSkillSystem        { get => _enableSkillSystem;        set { _enableSkillSystem        = value; OnPropertyChanged(); } }
    public string SkillsFolderPath         { get => _skillsFolderPath;         set { _skillsFolderPath         = value; OnPropertyChanged(); } }

    public int SlashPopupPageSize
    {
        get => _slashPopupPageSize;
        // The value is kept within 3–10 here and also in the constructor. At load, a stored value
        // of zero or less becomes 6 and a stored 15 becomes 10.
        set { _slashPopupPageSize = Math.Clamp(value, 3, 10); OnPropertyChanged(); }
    }

    public bool   EnableDragDropAiActions  { get => _enableDragDropAiActions;  set { _enableDragDropAiActions  = value; OnPropertyChanged(); } }
    public bool   DragDropAutoSend         { get => _dragDropAutoSend;         set { _dragDropAutoSend         = value; OnPropertyChanged(); } }
    public bool   EnableCodeReview         { get => _enableCodeReview;         set { _enableCodeReview         = value; OnPropertyChanged(); } }
    public bool   EnableChatRainbowGlow    { get => _enableChatRainbowGlow;    set { _enableChatRainbowGlow    = value; OnPropertyChanged(); } }
    public bool   NotifyOnComplete         { get => _notifyOnComplete;         set { _notifyOnComplete         = value; OnPropertyChanged(); } }
    public bool   ShowTips                 { get => _showTips;                 set { _showTips                 = value; OnPropertyChanged(); } }
    public bool   DevMode                  { get => _devMode;                  set { _devMode                  = value; OnPropertyChanged(); } }
    public bool   DevModeStepApproval      { get => _devModeStepApproval;      set { _devModeStepApproval      = value; OnPropertyChanged(); } }
    public bool   WorkflowVisualizer       { get => _workflowVisualizer;       set { _workflowVisualizer       = value; OnPropertyChanged(); } }
    public bool   FreeTierMode             { get => _freeTierMode;             set { _freeTierMode             = value; OnPropertyChanged(); } }
    public int    FreeTierDelaySeconds     { get => _freeTierDelaySeconds;     set { _freeTierDelaySeconds     = value; OnPropertyChanged(); } }
    public bool   ShowTotalCallStats       { get => _showTotalCallStats;       set { _showTotalCallStats       = value; OnPropertyChanged(); } }
    public string DefaultMood              { get => _defaultMood;              set { _defaultMood              = value; OnPropertyChanged(); } }

    // ─── 런처 속성 ───────────────────────────────────────────────────────────

    public string Hotkey     { get => _hotkey;     set { _hotkey     = value; OnPropertyChanged(); } }
    public int    MaxResults { get => _maxResults; set { _maxResults = value; OnPropertyChanged(); } }

    public double Opacity
    {
        get => _opacity;
        // OpacityPercent is computed from _opacity and has no setter of its own, so it is raised
        // here. Otherwise a percentage label bound to it would keep showing the old number.
        set { _opacity = value; OnPropertyChanged(); OnPropertyChanged(nameof(OpacityPercent)); }
    }

    /// <summary>
    /// Scales the stored fraction to a whole percent with Math.Round, which rounds exact halves to
    /// even. For example, 0.857 gives 86 and 0.9 gives 90.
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
            // Marks selected the card whose Key equals the new value under ordinal, case-sensitive
            // string equality, and clears all the others. A key that matches no card leaves every
            // card unselected, which is why the constructor lowercases the stored key before this
            // comparison.
            foreach (var card in ThemeCards)
                card.IsSelected = card.Key == value;
        }
    }

    /// <summary>
    /// True only for the lowercase key "custom". PickColor uses the same test to decide whether a
    /// colour change should request a live preview.
    /// </summary>
    public bool IsCustomTheme => _selectedThemeKey == "custom";

    public string LauncherPosition  { get => _launcherPosition;  set { _launcherPosition  = value; OnPropertyChanged(); } }
    public string WebSearchEngine   { get => _webSearchEngine;   set { _webSearchEngine   = value; OnPropertyChanged(); } }
    public bool   SnippetAutoExpand { get => _snippetAutoExpand; set { _snippetAutoExpand = value; OnPropertyChanged(); } }
    public string Language          { get => _language;          set { _language          = value; OnPropertyChanged(); } }

    public string IndexSpeed
    {
        get => _indexSpeed;
        set { _indexSpeed = value; OnPropertyChanged(); OnPropertyChanged(nameof(IndexSpeedHint)); }
    }

    /// <summary>
    /// Any value other than "fast" or "slow", including "normal", null and unknown text, falls
    /// through to the balanced-setting hint.
    /// </summary>
    public string IndexSpeedHint => _indexSpeed switch
    {
        "fast" => "CPU 사용률이 높아질 수 있습니다. 고성능 PC에 권장합니다.",
        "slow" => "인덱싱이 오래 걸리지만 PC 성능에 영향을 주지 않습니다.",
        _      => "일반적인 PC에 적합한 균형 설정입니다.",
    };

    public bool ShowNumberBadges        { get => _showNumberBadges;        set { _showNumberBadges        = value; OnPropertyChanged(); } }
    public bool EnableFavorites         { get => _enableFavorites;         set { _enableFavorites         = value; OnPropertyChanged(); } }
    public bool EnableRecent            { get => _enableRecent;            set { _enableRecent            = value; OnPropertyChanged(); } }
    public bool EnableActionMode        { get => _enableActionMode;        set { _enableActionMode        = value; OnPropertyChanged(); } }
    public bool CloseOnFocusLost        { get => _closeOnFocusLost;        set { _closeOnFocusLost        = value; OnPropertyChanged(); } }
    public bool ShowPrefixBadge         { get => _showPrefixBadge;         set { _showPrefixBadge         = value; OnPropertyChanged(); } }
    public bool EnableIconAnimation     { get => _enableIconAnimation;     set { _enableIconAnimation     = value; OnPropertyChanged(); } }
    public bool EnableRainbowGlow       { get => _enableRainbowGlow;       set { _enableRainbowGlow       = value; OnPropertyChanged(); } }
    public bool EnableSelectionGlow     { get => _enableSelectionGlow;     set { _enableSelectionGlow     = value; OnPropertyChanged(); } }
    public bool EnableRandomPlaceholder { get => _enableRandomPlaceholder; set { _enableRandomPlaceholder = value; OnPropertyChanged(); } }
    public bool ShowLauncherBorder      { get => _showLauncherBorder;      set { _showLauncherBorder      = value; OnPropertyChanged(); } }
    public bool EnableTextAction        { get => _enableTextAction;        set { _enableTextAction        = value; OnPropertyChanged(); } }
    public bool EnableFileDialogIntegration { get => _enableFileDialogIntegration; set { _enableFileDialogIntegration = value; OnPropertyChanged(); } }
    public bool EnableClipboardAutoCategory { get => _enableClipboardAutoCategory; set { _enableClipboardAutoCategory = value; OnPropertyChanged(); } }
    public int  MaxPinnedClipboardItems { get => _maxPinnedClipboardItems; set { _maxPinnedClipboardItems = value; OnPropertyChanged(); } }
    public string TextActionTranslateLanguage { get => _textActionTranslateLanguage; set { _textActionTranslateLanguage = value; OnPropertyChanged(); } }
    public int    MaxSubAgents       { get => _maxSubAgents;       set { _maxSubAgents       = value; OnPropertyChanged(); } }
    public string PdfExportPath      { get => _pdfExportPath;      set { _pdfExportPath      = value; OnPropertyChanged(); } }
    public int    TipDurationSeconds { get => _tipDurationSeconds; set { _tipDurationSeconds = value; OnPropertyChanged(); } }

    /// <summary>
    /// Fixed list of selectable themes with their preview colours. Key is the value saved as
    /// Launcher.Theme, while Name is only the caption, so a key and its caption can differ, as with
    /// "alfred" shown as "Indigo". As a field initializer the list exists before the constructor
    /// body runs, which lets the constructor mark the stored theme's card as selected.
    /// </summary>
    public List<ThemeCardModel> ThemeCards { get; } = new()
    {
        new ThemeCardModel { Key = "system",       Name = "시스템", PreviewBackground = "#1E1E1E", PreviewText = "#FFFFFF",    PreviewSubText = "#888888",  PreviewAccent = "#0078D4", PreviewItem = "#2D2D2D", PreviewBorder = "#3D3D3D" },
        new ThemeCardModel { Key = "dark",         Name = "Dark",   PreviewBackground = "#1A1B2E", PreviewText = "#F0F0FF",    PreviewSubText = "#7A7D9C",  PreviewAccent = "#4B5EFC", PreviewItem = "#252637", PreviewBorder = "#2E2F4A" },
        new ThemeCardModel { Key = "light",        Name = "Light",  PreviewBackground = "#FAFAFA", PreviewText = "#1A1B2E",    PreviewSubText = "#666680",  PreviewAccent = "#4B5EFC", PreviewItem = "#F0F0F8", PreviewBorder = "#E0E0F0" },
        new ThemeCardModel { Key = "oled",         Name = "OLED",   PreviewBackground = "#000000", PreviewText = "#FFFFFF",    PreviewSubText = "#888899",  PreviewAccent = "#5C6EFF", PreviewItem = "#0A0A14", PreviewBorder = "#1A1A2E" },
        new ThemeCardModel { Key = "nord",         Name = "Nord",   PreviewBackground = "#2E3440", PreviewText = "#ECEFF4",    PreviewSubText = "#D8DEE9",  PreviewAccent = "#88C0D0", PreviewItem = "#3B4252", PreviewBorder = "#434C5E" },
        new ThemeCardModel { Key = "monokai",      Name = "Monokai",PreviewBackground = "#272822", PreviewText = "#F8F8F2",    PreviewSubText = "#75715E",  PreviewAccent = "#A6E22E", PreviewItem = "#3E3D32", PreviewBorder = "#49483E" },
        new ThemeCardModel { Key = "catppuccin",   Name = "Catppuccin",PreviewBackground = "#1E1E2E", PreviewText = "#CDD6F4", PreviewSubText = "#A6ADC8",  PreviewAccent = "#CBA6F7", PreviewItem = "#313244", PreviewBorder = "#45475A" },
        new ThemeCardModel { Key = "sepia",        Name = "Sepia",  PreviewBackground = "#F5EFE0", PreviewText = "#3C2F1A",    PreviewSubText = "#7A6040",  PreviewAccent = "#C0822A", PreviewItem = "#EDE6D6", PreviewBorder = "#D8CCBA" },
        new ThemeCardModel { Key = "alfred",      Name = "Indigo",  PreviewBackground = "#26273B", PreviewText = "#EEEEFF",    PreviewSubText = "#8888BB",  PreviewAccent = "#8877EE", PreviewItem = "#3B3D60", PreviewBorder = "#40416A" },
        new ThemeCardModel { Key = "alfredlight", Name = "Frost",  PreviewBackground = "#FFFFFF", PreviewText = "#1A1A2E",    PreviewSubText = "#9090AA",  PreviewAccent = "#5555EE", PreviewItem = "#E8E9FF", PreviewBorder = "#DCDCEE" },
        new ThemeCardModel { Key = "codex",       Name = "Codex",  PreviewBackground = "#FFFFFF", PreviewText = "#111111",    PreviewSubText = "#6B7280",  PreviewAccent = "#7C3AED", PreviewItem = "#F5F5F7", PreviewBorder = "#E5E7EB" },
        new ThemeCardModel { Key = "custom",      Name = "커스텀",  PreviewBackground = "#1A1B2E", PreviewText = "#F0F0FF",    PreviewSubText = "#7A7D9C",  PreviewAccent = "#4B5EFC", PreviewItem = "#252637", PreviewBorder = "#2E2F4A" },
    };
    /// <summary>
    /// Save keeps only the templates whose Name is not blank and stores Name, Content and Icon.
    /// </summary>
    public ObservableCollection<PromptTemplateRow> PromptTemplates { get; } = new();
    /// <summary>
    /// Loaded from the aliases whose Type is "batch". Save writes them back as "batch" aliases
    /// after the app shortcuts, and ValidateBeforeSave rejects two keys that differ only in case.
    /// </summary>
    public ObservableCollection<BatchCommandModel> BatchCommands { get; } = new();
    private string _newBatchKey = "";
    private string _newBatchCommand = "";
    /// <summary>
    /// Holds the aliases whose Type is "app", "url" or "folder". Aliases of other types stay in
    /// settings untouched, because Save keeps them and appends these shortcuts after them.
    /// </summary>
    public ObservableCollection<AppShortcutModel> AppShortcuts { get; } = new();
    /// <summary>
    /// Backing fields for the add-shortcut form. AddShortcut reads them directly and clears them
    /// through the public properties so bound inputs empty too; _newType starts as "app" and is
    /// reset to "app".
    /// </summary>
    private string _newKey = "";
    private string _newDescription = "";
    private string _newTarget = "";
    private string _newType = "app";

    // 커스텀 테마 색상
    public List<ColorRowModel> ColorRows { get; }
    /// <summary>
    /// The constructor replaces these initial radii with the custom theme's stored values,
    /// assigning the fields directly. The setters below clamp to 0–30 and 0–20, so 45 becomes 30
    /// for the window and 25 becomes 20 for items.
    /// </summary>
    private int _customWindowCornerRadius = 20;
    private int _customItemCornerRadius = 10;

    public int CustomWindowCornerRadius
    {
        get => _customWindowCornerRadius;
        set { _customWindowCornerRadius = Math.Clamp(value, 0, 30); OnPropertyChanged(nameof(CustomWindowCornerRadius)); }
    }

    public int CustomItemCornerRadius
    {
        get => _customItemCornerRadius;
        set { _customItemCornerRadius = Math.Clamp(value, 0, 20); OnPropertyChanged(nameof(CustomItemCornerRadius)); }
    }
    /// <summary>
    /// Both lists are filled from settings in the constructor. AddIndexPath and AddExtension
    /// normalise new entries and skip case-insensitive duplicates, and Save replaces the stored
    /// lists with copies of these.
    /// </summary>
    public ObservableCollection<string> IndexPaths { get; } = new();
    public ObservableCollection<string> IndexExtensions { get; } = new();
    /// <summary>
    /// Rows are copied from settings when the window opens. AddSnippet adds trimmed entries with
    /// unique keys, and Save writes the whole list back in its current order.
    /// </summary>
    public ObservableCollection<SnippetRowModel> Snippets { get; } = new();
    private string _newSnippetKey = "";
    private string _newSnippetName = "";
    private string _newSnippetContent = "";

    // 화면 캡처
    private string _capPrefix = "cap";
    private bool _capGlobalHotkeyEnabled;
    /// <summary>
    /// These defaults match the fallbacks in the constructor and in Save. A blank prefix or hotkey
    /// becomes "cap" or "PrintScreen", a blank mode becomes "screen", and a delay of zero or less
    /// becomes 120.
    /// </summary>
    private string _capGlobalHotkey = "PrintScreen";
    private string _capGlobalMode = "screen";
    private int _capScrollDelayMs = 120;

    // 리마인더
    private bool _reminderEnabled;
    private string _reminderCorner = "bottom-right";
    private int _reminderIntervalMinutes = 60;
    private int _reminderDisplaySeconds = 15;

    // 클립보드 히스토리
    private bool _clipboardEnabled;
    private int _clipboardMaxItems;

    // 시스템 명령
    private bool _sysShowLock;
    private bool _sysShowSleep;
    private bool _sysShowRestart;
    private bool _sysShowShutdown;
    private bool _sysShowHibernate;
    private bool _sysShowLogout;
    private bool _sysShowRecycleBin;
    /// <summary>
    /// Each field holds one system command's aliases as a single comma-separated string.
    /// FormatAliases builds it at load, and ParseAliases splits it again in Save.
    /// </summary>
    private string _aliasLock = "";
    private string _aliasSleep = "";
    private string _aliasRestart = "";
    private string _aliasShutdown = "";
    private string _aliasHibernate = "";
    private string _aliasLogout = "";
    private string _aliasRecycle = "";

    /// <summary>
    /// Reads every option from service.Settings into backing fields and collections, assigning
    /// fields directly so no setter clamp or notification runs here. Fallbacks are applied at this
    /// step, and LLM values saved in the older single-service fields are moved into the per-service
    /// fields. ColorRows is get-only and depends on the stored custom theme, so it can only be
    /// created here.
    /// </summary>
    public SettingsViewModel(SettingsService service)
    {
        _service  = service;
        var s     = service.Settings;

        _hotkey          = s.Hotkey;
        _maxResults      = s.Launcher.MaxResults;
        _opacity         = s.Launcher.Opacity;
        // A null theme falls back to "system", and the key is lowercased so that a stored "Dark"
        // matches the card key "dark". Save then writes the lowercase form back.
        _selectedThemeKey = (s.Launcher.Theme ?? "system").ToLowerInvariant();
        _launcherPosition = s.Launcher.Position;
        _webSearchEngine  = s.Launcher.WebSearchEngine;
        _snippetAutoExpand = s.Launcher.SnippetAutoExpand;
        _language         = s.Launcher.Language;
        // A null IndexSpeed becomes "normal", which IndexSpeedHint treats like any other value
        // that is neither "fast" nor "slow".
        _indexSpeed       = s.IndexSpeed ?? "normal";

        // 런처 UI 옵션
        _showNumberBadges       = s.Launcher.ShowNumberBadges;
        _enableFavorites        = s.Launcher.EnableFavorites;
        _enableRecent           = s.Launcher.EnableRecent;
        _enableActionMode       = s.Launcher.EnableActionMode;
        _closeOnFocusLost       = s.Launcher.CloseOnFocusLost;
        _showPrefixBadge        = s.Launcher.ShowPrefixBadge;
        _enableIconAnimation    = s.Launcher.EnableIconAnimation;
        _enableRainbowGlow      = s.Launcher.EnableRainbowGlow;
        _enableSelectionGlow    = s.Launcher.EnableSelectionGlow;
        _enableRandomPlaceholder = s.Launcher.EnableRandomPlaceholder;
        _showLauncherBorder     = s.Launcher.ShowLauncherBorder;
        _shortcutHelpUseThemeColor = s.Launcher.ShortcutHelpUseThemeColor;
        _enableTextAction       = s.Launcher.EnableTextAction;
        // Whatever was stored, the option always starts off here. false is also written into the
        // loaded settings object itself, and Save later stores whatever the user chose.
        _enableFileDialogIntegration = false;
        s.Launcher.EnableFileDialogIntegration = false;
        _enableClipboardAutoCategory = s.Launcher.EnableClipboardAutoCategory;
        _maxPinnedClipboardItems     = s.Launcher.MaxPinnedClipboardItems;
        _textActionTranslateLanguage = s.Launcher.TextActionTranslateLanguage;
        _maxSubAgents = s.Llm.MaxSubAgents;
        _pdfExportPath = s.Llm.PdfExportPath;
        _tipDurationSeconds = s.Llm.TipDurationSeconds;

        // LLM 관련
        var llm = s.Llm;
        _llmService        = llm.Service;
        _llmStreaming       = llm.Streaming;
        _llmMaxContextTokens = llm.MaxContextTokens;
        _llmRetentionDays   = llm.RetentionDays;
        _llmTemperature     = llm.Temperature;
        // 서비스별 엔드포인트/키/모델 로드
        _ollamaEndpoint = llm.OllamaEndpoint;
        _ollamaModel = llm.OllamaModel;
        _vllmEndpoint = llm.VllmEndpoint;
        _vllmModel = llm.VllmModel;
        // Only the Gemini and Claude models get a fallback name when the stored text is null or
        // empty; the Ollama and vLLM endpoints and models are taken as stored.
        _geminiModel = string.IsNullOrEmpty(llm.GeminiModel) ? "gemini-2.5-flash" : llm.GeminiModel;
        _claudeModel = string.IsNullOrEmpty(llm.ClaudeModel) ? "claude-sonnet-4-6" : llm.ClaudeModel;
        _geminiApiKey = llm.GeminiApiKey;
        _claudeApiKey = llm.ClaudeApiKey;
        // 내부 서비스 키 = 암호화된 상태 그대로 표시
        if (llm.EncryptionEnabled)
        {
            // With encryption on, the stored key text is not shown. A non-empty key appears as the
            // placeholder "(저장됨)" and an empty one as empty text. Save recognises the placeholder
            // and does not pass it to CryptoService, so opening and saving the window keeps the
            // stored key as it was. A key kept only in the shared encrypted field is carried into
            // the active service.
            if (string.IsNullOrEmpty(llm.OllamaApiKey) && !string.IsNullOrEmpty(llm.EncryptedApiKey) && llm.Service == "ollama") llm.OllamaApiKey = llm.EncryptedApiKey;
            if (string.IsNullOrEmpty(llm.VllmApiKey) && !string.IsNullOrEmpty(llm.EncryptedApiKey) && llm.Service == "vllm") llm.VllmApiKey = llm.EncryptedApiKey;
            _ollamaApiKey = string.IsNullOrEmpty(llm.OllamaApiKey) ? "" : "(저장됨)";
            _vllmApiKey = string.IsNullOrEmpty(llm.VllmApiKey) ? "" : "(저장됨)";
        }
        else
        {
            // With encryption off, the stored key text is shown and edited as it is.
            _ollamaApiKey = llm.OllamaApiKey;
            _vllmApiKey = llm.VllmApiKey;
        }
        // 하위호환: 기존 Endpoint/Model 필드 → 서비스별 필드로 재배치
        if (string.IsNullOrEmpty(llm.OllamaEndpoint) && !string.IsNullOrEmpty(llm.Endpoint) && llm.Service == "ollama")
        {
            // Runs only when OllamaEndpoint is empty, the older shared Endpoint is set and the
            // saved service is "ollama". In that case Endpoint and Model load into the Ollama
            // fields. The older EncryptedApiKey replaces the key only when encryption is off; with
            // encryption on, the value chosen above stays.
            _ollamaEndpoint = llm.Endpoint;
            _ollamaModel = llm.Model;
            if (!llm.EncryptionEnabled) _ollamaApiKey = llm.EncryptedApiKey;
        }
        // Performs the same move for "vllm". Each of these four blocks also tests llm.Service, so
        // at most one of them applies on any load.
        if (string.IsNullOrEmpty(llm.VllmEndpoint) && !string.IsNullOrEmpty(llm.Endpoint) && llm.Service == "vllm")
        {
            _vllmEndpoint = llm.Endpoint;
            _vllmModel = llm.Model;
            if (!llm.EncryptionEnabled) _vllmApiKey = llm.EncryptedApiKey;
        }
        // Gemini and Claude read the older ApiKey field instead of EncryptedApiKey and copy it
        // whatever the encryption flag is. The older Model then replaces the fallback model name
        // set above.
        if (string.IsNullOrEmpty(llm.GeminiApiKey) && !string.IsNullOrEmpty(llm.ApiKey) && llm.Service == "gemini")
        {
            _geminiApiKey = llm.ApiKey;
            _geminiModel = llm.Model;
        }
        if (string.IsNullOrEmpty(llm.ClaudeApiKey) && !string.IsNullOrEmpty(llm.ApiKey) && llm.Service == "claude")
        {
            _claudeApiKey = llm.ApiKey;
            _claudeModel = llm.Model;
        }
        _defaultAgentPermission = llm.DefaultAgentPermission;
        _defaultOutputFormat = llm.DefaultOutputFormat;
        _defaultMood = string.IsNullOrEmpty(llm.DefaultMood) ? "modern" : llm.DefaultMood;
        _autoPreview            = llm.AutoPreview;
        // Stored counts of zero or less fall back to 25 and 3; positive values are taken as
        // stored.
        _maxAgentIterations     = llm.MaxAgentIterations > 0 ? llm.MaxAgentIterations : 25;
        _maxRetryOnError        = llm.MaxRetryOnError > 0 ? llm.MaxRetryOnError : 3;
        _agentLogLevel          = llm.AgentLogLevel;
        _agentDecisionLevel     = llm.AgentDecisionLevel;
        _planMode               = string.IsNullOrEmpty(llm.PlanMode) ? "off" : llm.PlanMode;
        _enableMultiPassDocument = llm.EnableMultiPassDocument;
        _enableCoworkVerification = llm.EnableCoworkVerification;
        _enableFilePathHighlight = llm.EnableFilePathHighlight;
        // An empty or null FolderDataUsage becomes "active".
        _folderDataUsage        = string.IsNullOrEmpty(llm.FolderDataUsage) ? "active" : llm.FolderDataUsage;
        _enableAuditLog         = llm.EnableAuditLog;
        _enableAgentMemory      = llm.EnableAgentMemory;
        _enableProjectRules     = llm.EnableProjectRules;
        _maxMemoryEntries       = llm.MaxMemoryEntries;
        // 이미지 입력
        _enableImageInput       = llm.EnableImageInput;
        _maxImageSizeKb         = llm.MaxImageSizeKb > 0 ? llm.MaxImageSizeKb : 5120;
        // 에이전트 Hook
        _enableToolHooks        = llm.EnableToolHooks;
        _toolHookTimeoutMs      = llm.ToolHookTimeoutMs > 0 ? llm.ToolHookTimeoutMs : 10_000;
        // Skill 시스템
        _enableSkillSystem      = llm.EnableSkillSystem;
        _skillsFolderPath       = llm.SkillsFolderPath;
        // A non-positive stored size becomes 6, and any other value is clamped to 3–10, matching
        // the property setter.
        _slashPopupPageSize     = llm.SlashPopupPageSize > 0 ? Math.Clamp(llm.SlashPopupPageSize, 3, 10) : 6;
        // Drag & Drop → AI 액션
        _enableDragDropAiActions = llm.EnableDragDropAiActions;
        _dragDropAutoSend        = llm.DragDropAutoSend;
        // This is the only agent flag read from the nested Code settings, and Save writes it back
        // to the same place.
        _enableCodeReview        = llm.Code.EnableCodeReview;
        _enableAutoRouter       = llm.EnableAutoRouter;
        _autoRouterConfidence   = llm.AutoRouterConfidence;
        _enableChatRainbowGlow  = llm.EnableChatRainbowGlow;
        _notifyOnComplete       = llm.NotifyOnComplete;
        _showTips               = llm.ShowTips;
        _devMode                = llm.DevMode;
        _devModeStepApproval    = llm.DevModeStepApproval;
        _workflowVisualizer     = llm.WorkflowVisualizer;
        _freeTierMode           = llm.FreeTierMode;
        _freeTierDelaySeconds   = llm.FreeTierDelaySeconds > 0 ? llm.FreeTierDelaySeconds : 4;
        _showTotalCallStats     = llm.ShowTotalCallStats;

        // 에이전트 차단 설정 로드
        foreach (var p in llm.BlockedPaths) BlockedPaths.Add(p);
        foreach (var e in llm.BlockedExtensions) BlockedExtensions.Add(e);

        // 다중 모델 로드
        foreach (var rm in llm.RegisteredModels)
            RegisteredModels.Add(new RegisteredModelRow
            {
                Alias = rm.Alias,
                EncryptedModelName = rm.EncryptedModelName,
                Service = rm.Service,
                Endpoint = rm.Endpoint,
                ApiKey = rm.ApiKey,
                AuthType = rm.AuthType ?? "bearer",
                Cp4dUrl = rm.Cp4dUrl ?? "",
                Cp4dUsername = rm.Cp4dUsername ?? "",
                Cp4dPassword = rm.Cp4dPassword ?? ""
            });

        // 프롬프트 템플릿 로드
        foreach (var t in llm.PromptTemplates)
            PromptTemplates.Add(new PromptTemplateRow { Name = t.Name, Content = t.Content, Icon = t.Icon });

        // 테마 카드 선택 상태 설정
        foreach (var card in ThemeCards)
            card.IsSelected = card.Key == _selectedThemeKey;

        // 리마인더 로드
        _reminderEnabled         = s.Reminder.Enabled;
        // Reminder values are taken as stored, with no fallbacks or range checks at load or in
        // Save.
        _reminderCorner          = s.Reminder.Corner;
        _reminderIntervalMinutes = s.Reminder.IntervalMinutes;
        _reminderDisplaySeconds  = s.Reminder.DisplaySeconds;

        // 화면 캡처 로드
        _capPrefix              = string.IsNullOrWhiteSpace(s.ScreenCapture.Prefix)
                                    ? "cap" : s.ScreenCapture.Prefix;
        _capGlobalHotkeyEnabled = s.ScreenCapture.GlobalHotkeyEnabled;
        _capGlobalHotkey        = string.IsNullOrWhiteSpace(s.ScreenCapture.GlobalHotkey)
                                    ? "PrintScreen" : s.ScreenCapture.GlobalHotkey;
        _capGlobalMode          = string.IsNullOrWhiteSpace(s.ScreenCapture.GlobalHotkeyMode)
                                    ? "screen" : s.ScreenCapture.GlobalHotkeyMode;
        // A stored delay of zero or less loads as 120. Save later raises anything below 50 to 50.
        _capScrollDelayMs       = s.ScreenCapture.ScrollDelayMs > 0
                                    ? s.ScreenCapture.ScrollDelayMs : 120;

        // 클립보드 히스토리 로드
        _clipboardEnabled      = s.ClipboardHistory.Enabled;
        _clipboardMaxItems     = s.ClipboardHistory.MaxItems;

        // 시스템 명령
        var sysCmds = s.SystemCommands;
        _sysShowLock     = sysCmds.ShowLock;
        _sysShowSleep    = sysCmds.ShowSleep;
        _sysShowRestart  = sysCmds.ShowRestart;
        _sysShowShutdown = sysCmds.ShowShutdown;
        _sysShowHibernate = sysCmds.ShowHibernate;
        _sysShowLogout   = sysCmds.ShowLogout;
        _sysShowRecycleBin = sysCmds.ShowRecycleBin;
        // FormatAliases joins a command's list with ", ", so ["lk", "잠금"] shows as "lk, 잠금". A
        // command missing from the dictionary shows as an empty string.
        var aliases = sysCmds.CommandAliases;
        _aliasLock      = FormatAliases(aliases, "lock");
        _aliasSleep     = FormatAliases(aliases, "sleep");
        _aliasRestart   = FormatAliases(aliases, "restart");
        _aliasShutdown  = FormatAliases(aliases, "shutdown");
        _aliasHibernate = FormatAliases(aliases, "hibernate");
        _aliasLogout    = FormatAliases(aliases, "logout");
        _aliasRecycle   = FormatAliases(aliases, "recycle");

        // 파일 인덱스 대상 초기화
        foreach (var path in s.IndexPaths)
            IndexPaths.Add(path);
        foreach (var ext in s.IndexExtensions)
            IndexExtensions.Add(ext);

        // 스니펫 초기화
        foreach (var sn in s.Snippets)
            Snippets.Add(new SnippetRowModel { Key = sn.Key, Name = sn.Name, Content = sn.Content });

        // 배치 명령 초기화 (type="batch" 별칭)
        foreach (var b in s.Aliases.Where(a => a.Type == "batch"))
            BatchCommands.Add(new BatchCommandModel { Key = b.Key, Command = b.Target, ShowWindow = b.ShowWindow });

        // 앱/URL/폴더 단축키 초기화 (type이 app/url/folder인 별칭)
        foreach (var a in s.Aliases.Where(a => a.Type is "app" or "url" or "folder"))
            AppShortcuts.Add(new AppShortcutModel
            {
                Key         = a.Key,
                Description = a.Description ?? "",
                Target      = a.Target,
                Type        = a.Type,
            });

        // 커스텀 테마 색상 행 초기화
        var ct = s.Launcher.CustomTheme ?? new CustomThemeColors();
        // Each row pairs a caption, the name of a CustomThemeColors property and that property's
        // current hex value. Save sets the property by reflection from the name, so each nameof
        // here must match a real property. A null CustomTheme is replaced by a fresh instance only
        // for reading; settings gets its own instance in Save.
        ColorRows = new List<ColorRowModel>
        {
            new("런처 배경",      nameof(CustomThemeColors.LauncherBackground), ct.LauncherBackground),
            new("항목 배경",      nameof(CustomThemeColors.ItemBackground),     ct.ItemBackground),
            new("선택 항목 배경", nameof(CustomThemeColors.ItemSelectedBackground), ct.ItemSelectedBackground),
            new("호버 배경",      nameof(CustomThemeColors.ItemHoverBackground),  ct.ItemHoverBackground),
            new("기본 텍스트",    nameof(CustomThemeColors.PrimaryText),          ct.PrimaryText),
            new("보조 텍스트",    nameof(CustomThemeColors.SecondaryText),        ct.SecondaryText),
            new("플레이스홀더",   nameof(CustomThemeColors.PlaceholderText),      ct.PlaceholderText),
            new("강조색",         nameof(CustomThemeColors.AccentColor),          ct.AccentColor),
            new("구분선",         nameof(CustomThemeColors.SeparatorColor),       ct.SeparatorColor),
            new("힌트 배경",      nameof(CustomThemeColors.HintBackground),       ct.HintBackground),
            new("힌트 텍스트",    nameof(CustomThemeColors.HintText),             ct.HintText),
            new("테두리",         nameof(CustomThemeColors.BorderColor),          ct.BorderColor),
            new("스크롤바",       nameof(CustomThemeColors.ScrollbarThumb),       ct.ScrollbarThumb),
            new("그림자",         nameof(CustomThemeColors.ShadowColor),          ct.ShadowColor),
        };
        // Assigned directly, so stored radii skip the setters' 0–30 and 0–20 clamps until the user
        // edits them.
        _customWindowCornerRadius = ct.WindowCornerRadius;
        _customItemCornerRadius   = ct.ItemCornerRadius;
    }

    /// <summary>색인 대상 경로를 추가합니다.</summary>
    public void AddIndexPath(string path)
    {
        // Trims the input, ignores blank text and skips a path already listed under
        // case-insensitive comparison. A path differing only in letter case or surrounding spaces
        // therefore adds nothing.
        var trimmed = path.Trim();
        if (string.IsNullOrWhiteSpace(trimmed)) return;
        if (IndexPaths.Any(p => p.Equals(trimmed, StringComparison.OrdinalIgnoreCase))) return;
        IndexPaths.Add(trimmed);
    }

    /// <summary>색인 대상 경로를 제거합니다.</summary>
    public void RemoveIndexPath(string path) => IndexPaths.Remove(path);

    /// <summary>색인 대상 확장자를 추가합니다.</summary>
    public void AddExtension(string ext)
    {
        // Normalises to lowercase with a leading dot, so " PDF " becomes ".pdf" and "txt" becomes
        // ".txt". Blank input and duplicates are ignored.
        var trimmed = ext.Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(trimmed)) return;
        if (!trimmed.StartsWith(".")) trimmed = "." + trimmed;
        if (IndexExtensions.Any(e => e.Equals(trimmed, StringComparison.OrdinalIgnoreCase))) return;
        IndexExtensions.Add(trimmed);
    }

    /// <summary>색인 대상 확장자를 제거합니다.</summary>
    public void RemoveExtension(string ext) => IndexExtensions.Remove(ext);

    /// <summary>폴더 선택 다이얼로그를 열어 색인 대상 경로를 추가합니다.</summary>
    public void BrowseIndexPath()
    {
        // Opens a modal folder picker. Cancel returns with no change; otherwise the chosen folder
        // goes through AddIndexPath and gets the same trimming and duplicate check. The using
        // declaration disposes the dialog when the method returns.
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description             = "인덱스할 폴더 선택",
            UseDescriptionForTitle  = true,
            ShowNewFolderButton     = false
        };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        AddIndexPath(dialog.SelectedPath);
    }

    /// <summary>새 단축키를 추가합니다. 유효성 검증 후 목록에 추가.</summary>
    public bool AddShortcut()
    {
        // Returns false and changes nothing when the key or target is blank, or when the trimmed
        // key already exists under case-insensitive comparison, as when adding "Calc" while "calc"
        // exists. On success the trimmed entry is added, Type is stored as set, and the form is
        // cleared through the properties.
        if (string.IsNullOrWhiteSpace(_newKey) || string.IsNullOrWhiteSpace(_newTarget))
            return false;

        // 키 중복 체크
        if (AppShortcuts.Any(s => s.Key.Equals(_newKey.Trim(), StringComparison.OrdinalIgnoreCase)))
            return false;

        AppShortcuts.Add(new AppShortcutModel
        {
            Key         = _newKey.Trim(),
            Description = _newDescription.Trim(),
            Target      = _newTarget.Trim(),
            Type        = _newType,
        });

        NewKey         = "";
        NewDescription = "";
        NewTarget      = "";
        NewType        = "app";
        return true;
    }

    /// <summary>단축키를 목록에서 제거합니다.</summary>
    public void RemoveShortcut(AppShortcutModel shortcut) => AppShortcuts.Remove(shortcut);

    /// <summary>파일 선택 다이얼로그를 열어 NewTarget에 경로를 설정합니다.</summary>
    public void BrowseTarget()
    {
        // Cancel leaves the form untouched. A chosen file sets NewTarget and forces NewType to
        // "app", and fills NewDescription with the file name without extension only when the
        // description is blank, so "editor.exe" gives "editor". Nothing is added to AppShortcuts
        // until AddShortcut runs.
        using var dialog = new System.Windows.Forms.OpenFileDialog
        {
            Filter = "실행 파일 (*.exe)|*.exe|모든 파일 (*.*)|*.*",
            Title  = "앱 선택"
        };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

        NewTarget = dialog.FileName;
        NewType   = "app";
        if (string.IsNullOrWhiteSpace(NewDescription))
            NewDescription = System.IO.Path.GetFileNameWithoutExtension(dialog.FileName);
    }

    /// <summary>테마 카드, 드롭다운 등에서 테마 선택 시 미리보기 트리거.</summary>
    public void SelectTheme(string key)
    {
        // Sets the key before raising the event, so a preview handler that reads SelectedThemeKey
        // or the cards' IsSelected already sees the new choice.
        SelectedThemeKey = key;
        ThemePreviewRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>색상 다이얼로그 열기.</summary>
    public void PickColor(ColorRowModel row)
    {
        // The dialog starts from the row's current colour when row.Hex parses as a WPF colour. If
        // parsing fails, the exception is swallowed and the dialog keeps its own default. Only R,
        // G and B are passed in, so any alpha in the row is not shown.
        using var dialog = new System.Windows.Forms.ColorDialog { FullOpen = true };

        // 현재 색상을 다이얼로그에 설정
        try
        {
            var c = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(row.Hex);
            dialog.Color = System.Drawing.Color.FromArgb(c.R, c.G, c.B);
        }
        catch { /* 파싱 실패 시 기본 색상 */ }

        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

        // Writes "#RRGGBB" with two uppercase hex digits per channel, so R=255, G=128, B=0 gives
        // "#FF8000". Any alpha the row held is gone after this, and a cancelled dialog returns
        // before reaching this line.
        row.Hex = $"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";

        // 커스텀 테마 선택 중이면 즉시 미리보기 반영
        if (_selectedThemeKey == "custom")
            ThemePreviewRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>저장 전 유효성 검증. 오류 메시지 반환 (null이면 통과).</summary>
    public string? ValidateBeforeSave()
    {
        // 1) 캡처 프리픽스 검증
        var capPrefix = string.IsNullOrWhiteSpace(_capPrefix) ? "cap" : _capPrefix.Trim();
        // Returns the first problem in this order: reserved capture prefix, duplicate shortcut
        // keyword, shortcut keyword equal to a reserved prefix, duplicate batch keyword. Null
        // means no problem. The prefix gets the same normalisation as in Save, blank to "cap" and
        // otherwise trimmed, so " kill " is rejected as "kill", while the default "cap" is always
        // exempt.
        if (capPrefix != "cap" && ReservedPrefixes.Contains(capPrefix))
            return $"캡처 프리픽스 '{capPrefix}'은(는) 이미 사용 중인 예약어입니다.";

        // 2) 앱 단축키 키워드 중복 검증
        var keys = AppShortcuts.Select(s => s.Key.ToLowerInvariant()).ToList();
        // Keys are lowercased before grouping, so "Calc" and "calc" collide and the message names
        // "calc". The first group with more than one entry is reported. The reserved-word loop
        // then relies on the set's case-insensitive comparer.
        var appDup = keys.GroupBy(k => k).FirstOrDefault(g => g.Count() > 1);
        if (appDup != null)
            return $"빠른 실행 키워드 '{appDup.Key}'이(가) 중복되었습니다.";

        // 3) 앱 단축키 vs 시스템 예약어 충돌
        foreach (var key in keys)
            if (ReservedPrefixes.Contains(key))
                return $"빠른 실행 키워드 '{key}'은(는) 시스템 예약어와 충돌합니다.";

        // 4) 배치 명령 키워드 중복 검증
        var batchKeys = BatchCommands.Select(b => b.Key.ToLowerInvariant()).ToList();
        // Batch keywords are compared among themselves the same way, lowercased and grouped, so
        // "Build" and "build" produce a duplicate message for "build".
        var batchDup = batchKeys.GroupBy(k => k).FirstOrDefault(g => g.Count() > 1);
        if (batchDup != null)
            return $"배치 명령 키워드 '{batchDup.Key}'이(가) 중복되었습니다.";

        return null;
    }

    /// <summary>현재 ViewModel 상태를 <see cref="AppSettings"/>에 반영 후 파일에 저장합니다.</summary>
    public void Save()
    {
        // 저장 전 유효성 검증
        var validationError = ValidateBeforeSave();
        // When validation fails, nothing is written. The warning box shows the message and the
        // method returns before touching settings, so SaveCompleted is not raised and the window
        // is not closed by it.
        if (validationError != null)
        {
            TortaRio.Views.CustomMessageBox.Show(
                validationError,
                "TortaRio — 설정 저장 오류",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        // From here on, every field and collection is copied into the same Settings object the
        // constructor read from. The file itself is written only at the end by _service.Save.
        var s = _service.Settings;

        s.Hotkey                = _hotkey;
        s.Launcher.MaxResults   = _maxResults;
        s.Launcher.Opacity      = _opacity;
        s.Launcher.Theme        = _selectedThemeKey;
        s.Launcher.Position     = _launcherPosition;
        s.Launcher.WebSearchEngine = _webSearchEngine;
        s.Launcher.SnippetAutoExpand = _snippetAutoExpand;
        s.Launcher.Language     = _language;
        // The language change is applied to L10n straight away, before the settings file is
        // written.
        L10n.SetLanguage(_language);

        // 런처 UI 옵션 저장
        s.Launcher.ShowNumberBadges       = _showNumberBadges;
        s.Launcher.EnableFavorites        = _enableFavorites;
        s.Launcher.EnableRecent           = _enableRecent;
        s.Launcher.EnableActionMode       = _enableActionMode;
        s.Launcher.CloseOnFocusLost       = _closeOnFocusLost;
        s.Launcher.ShowPrefixBadge        = _showPrefixBadge;
        s.Launcher.EnableIconAnimation    = _enableIconAnimation;
        s.Launcher.EnableRainbowGlow      = _enableRainbowGlow;
        s.Launcher.EnableSelectionGlow    = _enableSelectionGlow;
        s.Launcher.EnableRandomPlaceholder = _enableRandomPlaceholder;
        s.Launcher.ShowLauncherBorder     = _showLauncherBorder;
        s.Launcher.ShortcutHelpUseThemeColor = _shortcutHelpUseThemeColor;
        s.Launcher.EnableTextAction       = _enableTextAction;
        s.Launcher.EnableFileDialogIntegration = _enableFileDialogIntegration;
        s.Launcher.EnableClipboardAutoCategory = _enableClipboardAutoCategory;
        s.Launcher.MaxPinnedClipboardItems     = _maxPinnedClipboardItems;
        s.Launcher.TextActionTranslateLanguage = _textActionTranslateLanguage;
        s.Llm.MaxSubAgents = _maxSubAgents;
        s.Llm.PdfExportPath = _pdfExportPath;
        s.Llm.TipDurationSeconds = _tipDurationSeconds;

        // LLM 관련 저장
        s.Llm.Service            = _llmService;
        s.Llm.Streaming           = _llmStreaming;
        s.Llm.MaxContextTokens   = _llmMaxContextTokens;
        s.Llm.RetentionDays      = _llmRetentionDays;
        s.Llm.Temperature        = _llmTemperature;

        // 서비스별 설정 저장
        s.Llm.OllamaEndpoint = _ollamaEndpoint;
        s.Llm.OllamaModel = _ollamaModel;
        s.Llm.VllmEndpoint = _vllmEndpoint;
        s.Llm.VllmModel = _vllmModel;
        s.Llm.GeminiModel = _geminiModel;
        s.Llm.ClaudeModel = _claudeModel;
        // All four services' endpoints, models and external keys are saved whichever service is
        // selected, so switching back later restores them. Gemini and Claude keys are saved as
        // typed, without the placeholder handling used for the internal services.
        s.Llm.GeminiApiKey = _geminiApiKey;
        s.Llm.ClaudeApiKey = _claudeApiKey;
        // 내부: "(저장됨)" 표시가 아니면 교체 (빈 값은 키 삭제)
        if (_ollamaApiKey != "(저장됨)")
            s.Llm.OllamaApiKey = string.IsNullOrEmpty(_ollamaApiKey) ? "" : CryptoService.EncryptIfEnabled(_ollamaApiKey, s.Llm.EncryptionEnabled);
        // This check and the Ollama check above keep a stored internal key only for the "(저장됨)"
        // placeholder; empty text clears it. New text goes through CryptoService.EncryptIfEnabled
        // with the current EncryptionEnabled flag.
        if (_vllmApiKey != "(저장됨)")
            s.Llm.VllmApiKey = string.IsNullOrEmpty(_vllmApiKey) ? "" : CryptoService.EncryptIfEnabled(_vllmApiKey, s.Llm.EncryptionEnabled);

        // 하위호환: 기존 Endpoint/Model/EncryptedApiKey/ApiKey는 현재 서비스 값으로 세팅
        switch (_llmService)
        {
            // This switch runs after the key replacement, so EncryptedApiKey copies the
            // just-updated OllamaApiKey or VllmApiKey. Only the selected service's values go into
            // the older shared fields. For an unknown service nothing here changes, and the gemini
            // and claude cases leave Endpoint and EncryptedApiKey as they were.
            case "ollama":
                s.Llm.Endpoint = _ollamaEndpoint;
                s.Llm.Model = _ollamaModel;
                s.Llm.EncryptedApiKey = s.Llm.OllamaApiKey;
                break;
            case "vllm":
                s.Llm.Endpoint = _vllmEndpoint;
                s.Llm.Model = _vllmModel;
                s.Llm.EncryptedApiKey = s.Llm.VllmApiKey;
                break;
            case "gemini":
                s.Llm.ApiKey = _geminiApiKey;
                s.Llm.Model = _geminiModel;
                break;
            case "claude":
                s.Llm.ApiKey = _claudeApiKey;
                s.Llm.Model = _claudeModel;
                break;
        }

        // Rebuilt as a new list, so a row removed in the UI is removed from settings. Rows with a
        // blank Alias are dropped, and null AuthType or Cp4d fields become "bearer" or empty, the
        // same defaults used at load.
        s.Llm.RegisteredModels = RegisteredModels
            .Where(rm => !string.IsNullOrWhiteSpace(rm.Alias))
            .Select(rm => new RegisteredModel
            {
                Alias              = rm.Alias,
                EncryptedModelName = rm.EncryptedModelName,
                Service            = rm.Service,
                Endpoint           = rm.Endpoint,
                ApiKey             = rm.ApiKey,
                AuthType           = rm.AuthType ?? "bearer",
                Cp4dUrl            = rm.Cp4dUrl ?? "",
                Cp4dUsername       = rm.Cp4dUsername ?? "",
                Cp4dPassword       = rm.Cp4dPassword ?? ""
            })
            .ToList();
        s.Llm.DefaultAgentPermission = _defaultAgentPermission;
        s.Llm.DefaultOutputFormat = _defaultOutputFormat;
        s.Llm.DefaultMood = _defaultMood;
        s.Llm.AutoPreview = _autoPreview;
        s.Llm.MaxAgentIterations = _maxAgentIterations;
        s.Llm.MaxRetryOnError = _maxRetryOnError;
        s.Llm.AgentLogLevel = _agentLogLevel;
        s.Llm.AgentDecisionLevel = _agentDecisionLevel;
        s.Llm.PlanMode = _planMode;
        s.Llm.EnableMultiPassDocument = _enableMultiPassDocument;
        s.Llm.EnableCoworkVerification = _enableCoworkVerification;
        s.Llm.EnableFilePathHighlight = _enableFilePathHighlight;
        s.Llm.FolderDataUsage = _folderDataUsage;
        s.Llm.EnableAuditLog = _enableAuditLog;
        s.Llm.EnableAgentMemory = _enableAgentMemory;
        s.Llm.EnableProjectRules = _enableProjectRules;
        s.Llm.MaxMemoryEntries = _maxMemoryEntries;
        s.Llm.EnableImageInput = _enableImageInput;
        s.Llm.MaxImageSizeKb = _maxImageSizeKb;
        s.Llm.EnableToolHooks = _enableToolHooks;
        s.Llm.ToolHookTimeoutMs = _toolHookTimeoutMs;
        s.Llm.EnableSkillSystem = _enableSkillSystem;
        s.Llm.SkillsFolderPath = _skillsFolderPath;
        s.Llm.SlashPopupPageSize = _slashPopupPageSize;
        s.Llm.EnableDragDropAiActions = _enableDragDropAiActions;
        s.Llm.DragDropAutoSend = _dragDropAutoSend;
        // Writes to the nested Code settings, the same place the constructor read this flag from.
        s.Llm.Code.EnableCodeReview = _enableCodeReview;
        s.Llm.EnableAutoRouter = _enableAutoRouter;
        s.Llm.AutoRouterConfidence = _autoRouterConfidence;
        s.Llm.EnableChatRainbowGlow = _enableChatRainbowGlow;
        s.Llm.NotifyOnComplete = _notifyOnComplete;
        s.Llm.ShowTips = _showTips;
        s.Llm.DevMode = _devMode;
        s.Llm.DevModeStepApproval = _devModeStepApproval;
        s.Llm.WorkflowVisualizer = _workflowVisualizer;
        s.Llm.FreeTierMode = _freeTierMode;
        s.Llm.FreeTierDelaySeconds = _freeTierDelaySeconds;
        s.Llm.ShowTotalCallStats = _showTotalCallStats;

        // 프롬프트 템플릿 저장
        s.Llm.PromptTemplates = PromptTemplates
            .Where(t => !string.IsNullOrWhiteSpace(t.Name))
            .Select(t => new PromptTemplate { Name = t.Name, Content = t.Content, Icon = t.Icon })
            .ToList();

        // 색인 설정 저장
        s.IndexPaths      = IndexPaths.ToList();
        // ToList creates new lists, so later changes to the observable collections do not reach
        // settings until the next Save.
        s.IndexExtensions = IndexExtensions.ToList();
        s.IndexSpeed      = _indexSpeed;

        // 커스텀 테마 색상 + 윈도우/아이템 둥글기 저장
        var theme = s.Launcher.CustomTheme ??= new CustomThemeColors();
        // The ??= above stores a new CustomThemeColors in settings when none exists, so the rows
        // always have a target. Each row's Property name is looked up by reflection; a name with
        // no matching public property returns null, and that row is skipped without error.
        foreach (var row in ColorRows)
        {
            var prop = typeof(CustomThemeColors).GetProperty(row.Property);
            prop?.SetValue(theme, row.Hex);
        }
        // The radii come from the clamped properties, or, if never edited, from the values loaded
        // in the constructor.
        theme.WindowCornerRadius = _customWindowCornerRadius;
        theme.ItemCornerRadius   = _customItemCornerRadius;

        // 앱/URL/폴더 단축키 → Aliases에 동기화 (그 외 타입 별칭 보존)
        var otherAliases = s.Aliases.Where(a => a.Type is not ("app" or "url" or "folder" or "batch")).ToList();
        // The alias list is rebuilt in three parts. Aliases of any type other than "app", "url",
        // "folder" or "batch" come first, in their old order, followed by the app shortcuts and
        // then the batch commands. With one alias of another type and two shortcuts, for example,
        // that alias stays first and the two shortcuts follow. An empty description is stored as
        // null.
        s.Aliases        = otherAliases
            .Concat(AppShortcuts.Select(sc => new AliasEntry
            {
                Key         = sc.Key,
                Type        = sc.Type,
                Target      = sc.Target,
                Description = string.IsNullOrWhiteSpace(sc.Description) ? null : sc.Description,
            }))
            .Concat(BatchCommands.Select(b => new AliasEntry
            {
                Key        = b.Key,
                Type       = "batch",
                Target     = b.Command,
                ShowWindow = b.ShowWindow,
            }))
            .ToList();

        // 스니펫 저장
        s.Snippets = Snippets
            .Select(sn => new SnippetEntry { Key = sn.Key, Name = sn.Name, Content = sn.Content })
            .ToList();

        // 리마인더 저장
        s.Reminder.Enabled          = _reminderEnabled;
        // Reminder values are written as held, with no range checks.
        s.Reminder.Corner           = _reminderCorner;
        s.Reminder.IntervalMinutes  = _reminderIntervalMinutes;
        s.Reminder.DisplaySeconds   = _reminderDisplaySeconds;

        // 화면 캡처 저장
        s.ScreenCapture.Prefix               = string.IsNullOrWhiteSpace(_capPrefix) ? "cap" : _capPrefix.Trim();
        s.ScreenCapture.GlobalHotkeyEnabled  = _capGlobalHotkeyEnabled;
        // A blank prefix or hotkey falls back to "cap" or "PrintScreen", and other values are
        // trimmed, matching the normalisation in ValidateBeforeSave. The mode is saved as it is.
        s.ScreenCapture.GlobalHotkey          = string.IsNullOrWhiteSpace(_capGlobalHotkey) ? "PrintScreen" : _capGlobalHotkey.Trim();
        s.ScreenCapture.GlobalHotkeyMode      = _capGlobalMode;
        // A delay below 50 is raised to 50, so 20 saves as 50 and 120 stays 120. The view model
        // keeps the unraised value until it is reloaded.
        s.ScreenCapture.ScrollDelayMs         = Math.Max(50, _capScrollDelayMs);

        // 클립보드 히스토리 저장
        s.ClipboardHistory.Enabled   = _clipboardEnabled;
        s.ClipboardHistory.MaxItems  = _clipboardMaxItems;

        // 시스템 명령 저장
        var cmd = s.SystemCommands;
        cmd.ShowLock      = _sysShowLock;
        cmd.ShowSleep     = _sysShowSleep;
        cmd.ShowRestart   = _sysShowRestart;
        cmd.ShowShutdown  = _sysShowShutdown;
        cmd.ShowHibernate = _sysShowHibernate;
        cmd.ShowLogout    = _sysShowLogout;
        cmd.ShowRecycleBin = _sysShowRecycleBin;

        // A fresh dictionary replaces the old one. SaveAlias adds a key only when ParseAliases
        // yields at least one alias, so a command whose box is empty disappears from
        // CommandAliases. For example, "lk, , 잠금 " splits, trims and drops the empty entry,
        // storing ["lk", "잠금"] under "lock".
        var cmdAliases = new Dictionary<string, List<string>>();
        void SaveAlias(string key, string val)
        {
            var parsed = ParseAliases(val);
            if (parsed.Count > 0)
                cmdAliases[key] = parsed;
        }
        SaveAlias("lock",      _aliasLock);
        SaveAlias("sleep",     _aliasSleep);
        SaveAlias("restart",   _aliasRestart);
        SaveAlias("shutdown",  _aliasShutdown);
        SaveAlias("hibernate", _aliasHibernate);
        SaveAlias("logout",    _aliasLogout);
        SaveAlias("recycle",   _aliasRecycle);
        cmd.CommandAliases = cmdAliases;

        // The file write comes after every assignment so it captures all of them. SaveCompleted is
        // raised only after _service.Save returns, so an exception from the write skips the event.
        _service.Save();
        SaveCompleted?.Invoke(this, EventArgs.Empty);
    }

    // ─── 스니펫 속성 ──────────────────────────────────────────────────────────

    /// <summary>새 스니펫 키워드</summary>
    public string NewSnippetKey
    {
        get => _newSnippetKey;
        set { _newSnippetKey = value; OnPropertyChanged(); }
    }

    /// <summary>새 스니펫 이름</summary>
    public string NewSnippetName
    {
        get => _newSnippetName;
        set { _newSnippetName = value; OnPropertyChanged(); }
    }

    /// <summary>새 스니펫 본문</summary>
    public string NewSnippetContent
    {
        get => _newSnippetContent;
        set { _newSnippetContent = value; OnPropertyChanged(); }
    }

    /// <summary>새 스니펫을 목록에 추가합니다.</summary>
    public bool AddSnippet()
    {
        // Needs a non-blank key and content; the name may be blank. A key already present,
        // compared trimmed and case-insensitively, makes the method return false and leaves the
        // form as typed. Key, name and content are stored trimmed, so leading and trailing spaces
        // in the body are removed.
        if (string.IsNullOrWhiteSpace(_newSnippetKey) || string.IsNullOrWhiteSpace(_newSnippetContent))
            return false;
        if (Snippets.Any(s => s.Key.Equals(_newSnippetKey.Trim(), StringComparison.OrdinalIgnoreCase)))
            return false;

        Snippets.Add(new SnippetRowModel
        {
            Key     = _newSnippetKey.Trim(),
            Name    = _newSnippetName.Trim(),
            Content = _newSnippetContent.Trim(),
        });

        // Clearing goes through the properties so bound inputs empty as well.
        NewSnippetKey     = "";
        NewSnippetName    = "";
        NewSnippetContent = "";
        return true;
    }

    /// <summary>스니펫을 목록에서 제거합니다.</summary>
    public void RemoveSnippet(SnippetRowModel row) => Snippets.Remove(row);

    // ─── 클립보드 히스토리 ──────────────────────────────────────────────────

    /// <summary>클립보드 히스토리 활성화 여부</summary>
    public bool ClipboardEnabled
    {
        get => _clipboardEnabled;
        set { _clipboardEnabled = value; OnPropertyChanged(); }
    }

    /// <summary>최대 보관 항목 수</summary>
    public int ClipboardMaxItems
    {
        get => _clipboardMaxItems;
        set { _clipboardMaxItems = value; OnPropertyChanged(); }
    }

    // ─── 화면 캡처 속성 ─────────────────────────────────────────────────────

    /// <summary>캡처 명령어 키워드 (예: cap → "cap 영역")</summary>
    public string CapPrefix
    {
        // Held untrimmed while editing. Trimming and the "cap" fallback are applied only in
        // ValidateBeforeSave and Save.
        get => _capPrefix;
        set { _capPrefix = value; OnPropertyChanged(); }
    }

    /// <summary>캡처 프리픽스를 기본값(cap)으로 초기화합니다.</summary>
    public void ResetCapPrefix() => CapPrefix = "cap";

    /// <summary>전역 PrintScreen 핫키 활성화 여부</summary>
    public bool CapGlobalHotkeyEnabled
    {
        get => _capGlobalHotkeyEnabled;
        set { _capGlobalHotkeyEnabled = value; OnPropertyChanged(); }
    }

    /// <summary>전역 핫키 키</summary>
    public string CapGlobalHotkey
    {
        get => _capGlobalHotkey;
        set { _capGlobalHotkey = value; OnPropertyChanged(); }
    }

    /// <summary>전역 핫키 발화 시 캡처 모드: "region" / "screen" / "window"</summary>
    public string CapGlobalMode
    {
        get => _capGlobalMode;
        set { _capGlobalMode = value; OnPropertyChanged(); }
    }

    // ─── 스크롤 캡처 선행 대기 시간 ─────────────────────────────────────────

    /// <summary>스크롤 캡처 선행 대기 시간 (ms). 저장 시 최소 50. 기본 120.</summary>
    public int CapScrollDelayMs
    {
        get => _capScrollDelayMs;
        // Also raises CapScrollDelayMsStr, because a text box bound to the string form would
        // otherwise keep showing the old number. This setter has no lower limit; Save applies the
        // minimum of 50.
        set { _capScrollDelayMs = value; OnPropertyChanged(); OnPropertyChanged(nameof(CapScrollDelayMsStr)); }
    }

    public string CapScrollDelayMsStr
    {
        // Text bridge for the delay. Input that int.TryParse rejects, such as "12a" or empty text,
        // is ignored and the previous value stays. Valid text goes through CapScrollDelayMs, so
        // both notifications fire.
        get => _capScrollDelayMs.ToString();
        set { if (int.TryParse(value, out var v)) CapScrollDelayMs = v; }
    }

    /// <summary>전역 핫키를 기본값(PrintScreen/screen)으로 초기화합니다.</summary>
    public void ResetCapGlobalHotkey()
    {
        // Resets through the properties so bound controls update. The same values are the
        // fallbacks Save uses for a blank hotkey, while the mode is otherwise saved as set.
        CapGlobalHotkey        = "PrintScreen";
        CapGlobalMode          = "screen";
    }

    // ─── 리마인더 속성 ────────────────────────────────────────────────────────

    /// <summary>활성화된 리마인더 카테고리 목록을 반환합니다.</summary>
    public List<string> GetReminderCategories() => _service.Settings.Reminder.EnabledCategories;

    /// <summary>리마인더 활성화 여부</summary>
    public bool ReminderEnabled
    {
        get => _reminderEnabled;
        set { _reminderEnabled = value; OnPropertyChanged(); }
    }

    /// <summary>알림 표시 위치: top-right / bottom-right / top-left / bottom-left</summary>
    public string ReminderCorner
    {
        get => _reminderCorner;
        set { _reminderCorner = value; OnPropertyChanged(); }
    }

    /// <summary>알림 반복 주기 (분)</summary>
    public int ReminderIntervalMinutes
    {
        get => _reminderIntervalMinutes;
        set { _reminderIntervalMinutes = value; OnPropertyChanged(); }
    }

    /// <summary>알림 표시 시간 (초)</summary>
    public int ReminderDisplaySeconds
    {
        get => _reminderDisplaySeconds;
        set { _reminderDisplaySeconds = value; OnPropertyChanged(); }
    }

    // ─── 시스템 명령 속성 ─────────────────────────────────────────────────────

    public bool SysShowLock      { get => _sysShowLock;      set { _sysShowLock      = value; OnPropertyChanged(); } }
    public bool SysShowSleep     { get => _sysShowSleep;     set { _sysShowSleep     = value; OnPropertyChanged(); } }
    public bool SysShowRestart   { get => _sysShowRestart;   set { _sysShowRestart   = value; OnPropertyChanged(); } }
    public bool SysShowShutdown  { get => _sysShowShutdown;  set { _sysShowShutdown  = value; OnPropertyChanged(); } }
    public bool SysShowHibernate { get => _sysShowHibernate; set { _sysShowHibernate = value; OnPropertyChanged(); } }
    public bool SysShowLogout    { get => _sysShowLogout;    set { _sysShowLogout    = value; OnPropertyChanged(); } }
    public bool SysShowRecycleBin{ get => _sysShowRecycleBin;set { _sysShowRecycleBin= value; OnPropertyChanged(); } }

    public string AliasLock      { get => _aliasLock;      set { _aliasLock      = value; OnPropertyChanged(); } }
    public string AliasSleep     { get => _aliasSleep;     set { _aliasSleep     = value; OnPropertyChanged(); } }
    public string AliasRestart   { get => _aliasRestart;   set { _aliasRestart   = value; OnPropertyChanged(); } }
    public string AliasShutdown  { get => _aliasShutdown;  set { _aliasShutdown  = value; OnPropertyChanged(); } }
    public string AliasHibernate { get => _aliasHibernate; set { _aliasHibernate = value; OnPropertyChanged(); } }
    public string AliasLogout    { get => _aliasLogout;    set { _aliasLogout    = value; OnPropertyChanged(); } }
    public string AliasRecycle   { get => _aliasRecycle;   set { _aliasRecycle   = value; OnPropertyChanged(); } }

    /// <summary>시스템 명령 별칭을 기본값으로 초기화합니다.</summary>
    public void ResetSystemCommandAliases()
    {
        // Each link of the chained assignment calls a setter, so every alias property raises its
        // own notification. Empty strings make SaveAlias store nothing, so after the next save no
        // system command has any alias.
        AliasLock = AliasSleep = AliasRestart = AliasShutdown = AliasHibernate = "";
        AliasLogout = AliasRecycle = "";
    }

    /// <summary>별칭 목록을 쉼표 구분 문자열로 변환합니다.</summary>
    private static string FormatAliases(Dictionary<string, List<string>> dict, string key)
        => dict.TryGetValue(key, out var list) ? string.Join(", ", list) : "";

    /// <summary>쉼표 구분 문자열을 별칭 목록으로 변환합니다.</summary>
    private static List<string> ParseAliases(string input)
        => input.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .ToList();

    // ─── 배치 명령 추가 ──────────────────────────────────────────────────────

    public string NewBatchKey
    {
        get => _newBatchKey;
        set { _newBatchKey = value; OnPropertyChanged(); }
    }

    public string NewBatchCommand
    {
        get => _newBatchCommand;
        set { _newBatchCommand = value; OnPropertyChanged(); }
    }

    private bool _newBatchShowWindow;
    /// <summary>
    /// Holds the ShowWindow choice for the next batch entry. AddBatchCommand copies it into the new
    /// row and then resets it to false.
    /// </summary>
    public bool NewBatchShowWindow
    {
        get => _newBatchShowWindow;
        set { _newBatchShowWindow = value; OnPropertyChanged(); }
    }

    /// <summary>새 배치 명령을 목록에 추가합니다.</summary>
    public bool AddBatchCommand()
    {
        // Rejects a blank key or command, and a key already present under trimmed,
        // case-insensitive comparison. On success it stores the trimmed key and command with the
        // ShowWindow choice, then clears the form through the properties.
        if (string.IsNullOrWhiteSpace(_newBatchKey) || string.IsNullOrWhiteSpace(_newBatchCommand))
            return false;
        if (BatchCommands.Any(b => b.Key.Equals(_newBatchKey.Trim(), StringComparison.OrdinalIgnoreCase)))
            return false;
        BatchCommands.Add(new BatchCommandModel
        {
            Key = _newBatchKey.Trim(), Command = _newBatchCommand.Trim(),
            ShowWindow = _newBatchShowWindow,
        });
        NewBatchKey = ""; NewBatchCommand = "";
        NewBatchShowWindow = false;
        return true;
    }

    /// <summary>
    /// Removes the row by reference; settings change only when Save rebuilds the alias list.
    /// </summary>
    public void RemoveBatchCommand(BatchCommandModel cmd) => BatchCommands.Remove(cmd);

    // ─── 앱/폴더 단축키 추가 폼 프로퍼티 ──────────────────────────────────

    public string NewKey
    {
        get => _newKey;
        set { _newKey = value; OnPropertyChanged(); }
    }

    public string NewDescription
    {
        get => _newDescription;
        set { _newDescription = value; OnPropertyChanged(); }
    }

    public string NewTarget
    {
        get => _newTarget;
        set { _newTarget = value; OnPropertyChanged(); }
    }

    public string NewType
    {
        get => _newType;
        set { _newType = value; OnPropertyChanged(); }
    }

    // ─── INotifyPropertyChanged ──────────────────────────────────────────────

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills n with the calling property's name when no argument is passed, so a
    /// plain OnPropertyChanged() in a setter raises that property. Setters that also refresh
    /// another property pass its nameof explicitly. With no subscribers, the null-conditional call
    /// does nothing.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>테마 미리보기 요청 이벤트 — View가 구독하여 PreviewTheme 호출.</summary>
    public event EventHandler? ThemePreviewRequested;

    /// <summary>저장 완료 이벤트 — View가 구독하여 Close 처리.</summary>
    public event EventHandler? SaveCompleted;

    /// <summary>런처 예약 프리픽스 — 사용자 키워드와의 충돌 검사에 사용.</summary>
    private static readonly HashSet<string> ReservedPrefixes = new(StringComparer.OrdinalIgnoreCase)
    {
        "=", "?", "#", "$", ";", "@", "~", ">", "!",
        "emoji", "color", "recent", "note", "uninstall", "kill", "media", "info", "*", "json",
        "encode", "port", "env", "snap",
        "help", "pick", "date", "svc", "pipe", "journal", "routine", "batch", "diff",
        "win", "stats", "fav", "rename", "monitor", "scaffold",
    };
}
