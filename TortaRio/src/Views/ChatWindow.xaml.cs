/*
 * Runs the chat window's agent mode and builds the instructions that go with it. RunAgentLoopAsync
 * picks the Code or Cowork system prompt and puts it first in the outgoing messages. It attaches
 * its event handler and decision callback to the shared AgentLoopService for one run, then
 * detaches them in a finally block. Each prompt builder writes fixed instruction text, then lines
 * driven by the user's settings (output format, design mood, language, package sources, file
 * permission, folder-data usage) and the conversation's own system command, read under _convLock.
 * It ends with sections that depend on the work folder, such as project rules. The static tables
 * hold model labels, previewable, code and data extensions, slash commands and drop-action prompt
 * templates.
 */
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.Services.Agent;
using TortaRio.Themes;
using TortaRio.ViewModels;
using Microsoft.Win32;
using System.Diagnostics;

namespace TortaRio.Views;

public partial class ChatWindow : Window
{
    /// <summary>Agent 루프 실행 중 누적 토큰 수.</summary>
    private int _agentCumulativeInputTokens;
    /// <summary>
    /// Paired with the input counter above. Both are set to zero at the start of every
    /// RunAgentLoopAsync call, so the totals describe a single agent run, not the whole
    /// conversation.
    /// </summary>
    private int _agentCumulativeOutputTokens;

    /// <summary>파일 쓰기 성공 여부 판별용 도구 이름 집합.</summary>
    private static readonly System.Collections.Generic.HashSet<string> WriteToolNames = new()
    {
        "file_write", "file_edit", "document_assemble", "docx_create", "excel_create",
        "csv_create", "html_create", "markdown_create", "script_create",
    };

    // ─── 모델 이름 변환 (Gemini API → 표시용) ────────────────────────────────
    private static readonly (string apiName, string displayName)[] GeminiModels =
    {
        ("gemini-3-pro-preview",        "Gemini 3.0 Pro"),
        ("gemini-3-flash-preview",      "Gemini 3.0 Flash"),
        ("gemini-2.5-pro",              "Gemini 2.5 Pro"),
        ("gemini-2.5-flash",            "Gemini 2.5 Flash"),
        ("gemini-2.5-flash-preview-09-2025", "Gemini 2.5 Flash Preview 09-2025"),
        ("gemini-2.0-flash-exp",        "Gemini 2.0 Flash (Experimental)"),
        ("gemini-2.0-flash-001",        "Gemini 2.0 Flash"),
        ("gemini-2.0-flash-lite-preview-02-05", "Gemini 2.0 Flash Lite Preview 02-05"),
        ("gemini-2.0-flash-lite",       "Gemini 2.0 Flash Lite"),
        ("gemini-1.5-pro",              "Gemini 1.5 Pro"),
        ("gemini-1.5-flash",            "Gemini 1.5 Flash"),
    };

    /// <summary>
    /// Same (apiName, displayName) shape as the table above: each entry maps the model id sent to
    /// the API to the shorter label shown to the user. An id not listed has no label in this table.
    /// </summary>
    private static readonly (string apiName, string displayName)[] ClaudeModels =
    {
        ("claude-sonnet-4-20250514", "Sonnet 4"),
        ("claude-opus-4-20250514", "Opus 4"),
        ("claude-haiku-3-5-20241022", "Haiku 3.5"),
    };

    // ─── Agent Permission Card 상태 ──────────────────────────────────────
    /// <summary>프롬프트 카드 플레이스홀더.</summary>
    private string? _promptCardPlaceholder;

    // ─── Agent File Preview 상태 ─────────────────────────────────────────
    private static readonly HashSet<string> _previewableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        // 오피스 문서
        ".docx", ".doc", ".xlsx", ".xls", ".pptx", ".ppt", ".csv",
        // 텍스트 / 코드
        ".md", ".txt", ".log", ".json", ".jsonl", ".yaml", ".yml", ".toml",
        ".xml", ".ini", ".conf", ".cfg",
        // 코드 파일
        ".cs", ".py", ".js", ".ts", ".tsx", ".jsx",
        ".java", ".kt", ".go", ".rs", ".php", ".rb", ".erb", ".swift",
        ".c", ".cpp", ".h", ".hpp", ".sql", ".sh", ".bat", ".ps1", ".psm1",
        // 웹
        ".html", ".htm", ".vue", ".svelte", ".css", ".scss", ".less", ".styl",
        ".svg", ".xaml",
        // 기타 구성 파일
        ".env", ".editorconfig", ".properties", ".gradle", ".cmake",
        ".dockerfile", ".makefile", ".diff", ".patch",
        // PDF
        ".pdf",
        // 이미지
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp",
    };
    private string _activePreviewTab = "text";

    /// <summary>WebView2 초기화 여부.</summary>
    private bool _webViewInitialized;

    /// <summary>
    /// Static readonly, so it is worked out once per process as %APPDATA%\TortaRio\WebView2 under
    /// the user's roaming application data and never changes while the app runs.
    /// </summary>
    private static readonly string WebView2DataFolder = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TortaRio", "WebView2");

    /// <summary>미리보기 탭 액션 팝업.</summary>
    private System.Windows.Controls.Primitives.Popup? _previewTabPopup;

    // ─── Agent Progress 상태 ─────────────────────────────────────────────
    /// <summary>에이전트 진행 시작 시각.</summary>
    private System.DateTime _progressStartTime;

    /// <summary>경과 시간 갱신 타이머.</summary>
    private System.Windows.Threading.DispatcherTimer? _progressElapsedTimer;

    // Agent File Browser — 재귀 스캔 시 제외할 폴더
    private static readonly HashSet<string> _ignoredDirs = new(StringComparer.OrdinalIgnoreCase)
        { "bin", "obj", "node_modules", ".git", ".vs", "__pycache__", "Debug", "Release", ".tortario", ".idea", ".vscode" };

    /// <summary>파일 브라우저 자동 갱신 타이머.</summary>
    private System.Windows.Threading.DispatcherTimer? _fileBrowserRefreshTimer;

    // ─── Slash Command 상태 ─────────────────────────────────────────────
    private static readonly Dictionary<string, (string Name, string Desc, string Icon)> SlashCommands = new()
    {
        ["indent"]    = ("줄 들여쓰기",    "코드 선택 영역의 줄 앞에 들여쓰기 추가", "📥"),
        ["unindent"]  = ("줄 내어쓰기",    "코드 선택 영역의 줄 앞에서 들여쓰기 제거", "📤"),
        ["comment"]   = ("줄 주석 추가",    "선택된 코드의 각 줄 앞에 주석 기호 추가", "💬"),
        ["uncomment"] = ("줄 주석 제거",    "선택된 코드의 각 줄에서 주석 기호 제거", "🗑️"),
    };

    // ─── Drag & Drop 상태 ────────────────────────────────────────────────
    private static readonly Dictionary<string, List<(string Label, string Icon, string Prompt)>> DropActions = new()
    {
        [".cs"] = [
            ("코드 분석", "🔍", "이 C# 파일을 분석하고 코드 품질, 패턴, 잠재적 문제를 알려줘: {0}"),
            ("리팩터링 제안", "♻️", "이 C# 파일의 리팩터링이 필요한 부분을 찾아 개선 방안을 제시해줘: {0}"),
            ("보안 검토", "🔒", "이 C# 파일에서 보안 취약점을 찾아 수정 방안을 알려줘: {0}"),
        ],
        [".py"] = [
            ("코드 분석", "🔍", "이 Python 파일을 분석하고 코드 품질, 패턴, 잠재적 문제를 알려줘: {0}"),
            ("PEP8 검사", "🐍", "이 Python 파일이 PEP8 스타일 가이드를 준수하는지 확인하고 위반 사항을 알려줘: {0}"),
            ("타입 힌트 추가", "📝", "이 Python 파일에 타입 힌트를 추가해줘: {0}"),
        ],
        [".js"] = [
            ("코드 분석", "🔍", "이 JavaScript 파일을 분석하고 코드 품질, 패턴, 잠재적 문제를 알려줘: {0}"),
            ("모던 JS 변환", "✨", "이 JavaScript 파일을 최신 ES6+ 문법으로 변환해줘: {0}"),
            ("에러 처리 개선", "🛡️", "이 JavaScript 파일의 에러 처리를 개선해줘: {0}"),
        ],
        [".ts"] = [
            ("코드 분석", "🔍", "이 TypeScript 파일을 분석하고 코드 품질, 타입 안전성, 잠재적 문제를 알려줘: {0}"),
            ("타입 강화", "📘", "이 TypeScript 파일의 타입 정의를 강화해줘 (any 제거, 제네릭 활용): {0}"),
        ],
        [".tsx"] = [
            ("컴포넌트 분석", "⚛️", "이 React/Next.js 컴포넌트를 분석하고 개선 방안을 알려줘: {0}"),
            ("성능 최적화", "⚡", "이 React 컴포넌트의 렌더링 성능을 최적화해줘 (memo, useMemo, useCallback): {0}"),
            ("접근성 검토", "♿", "이 컴포넌트의 접근성(a11y)을 검토하고 개선해줘: {0}"),
        ],
        [".java"] = [
            ("코드 분석", "🔍", "이 Java 파일을 분석하고 코드 품질, 패턴, 잠재적 문제를 알려줘: {0}"),
            ("Google 스타일", "☕", "이 Java 파일이 Google Java Style Guide를 준수하는지 확인해줘: {0}"),
        ],
        [".xlsx"] = [
            ("데이터 분석", "📊", "이 Excel 파일의 데이터를 분석하고 주요 인사이트를 요약해줘: {0}"),
            ("차트 생성", "📈", "이 Excel 파일의 데이터로 차트를 만들 수 있도록 분석해줘: {0}"),
        ],
        [".csv"] = [
            ("데이터 분석", "📊", "이 CSV 파일의 데이터를 분석하고 주요 인사이트를 요약해줘: {0}"),
            ("정제 제안", "🧹", "이 CSV 파일의 데이터 품질 문제(누락값, 중복, 이상치)를 찾아줘: {0}"),
        ],
        [".json"] = [
            ("구조 분석", "🔍", "이 JSON 파일의 구조와 스키마를 분석해줘: {0}"),
            ("검증", "✅", "이 JSON 파일의 유효성을 검증하고 문제점을 알려줘: {0}"),
        ],
        [".sql"] = [
            ("쿼리 최적화", "🗄️", "이 SQL 쿼리의 성능을 분석하고 최적화 방안을 제시해줘: {0}"),
            ("보안 검토", "🔒", "이 SQL 쿼리에 SQL 인젝션 등 보안 문제가 없는지 확인해줘: {0}"),
        ],
        [".xml"] = [
            ("구조 분석", "🔍", "이 XML 파일의 구조를 분석하고 개선 방안을 알려줘: {0}"),
            ("스키마 검증", "✅", "이 XML 파일의 스키마 유효성을 검증해줘: {0}"),
        ],
        [".yaml"] = [
            ("구조 분석", "🔍", "이 YAML 파일의 구조를 분석하고 문제점을 알려줘: {0}"),
            ("보안 검토", "🔒", "이 YAML 설정 파일의 보안 이슈를 확인해줘: {0}"),
        ],
        [".md"] = [
            ("문서 분석", "📖", "이 Markdown 문서를 분석하고 개선 방안을 알려줘: {0}"),
            ("Mermaid 검증", "🔄", "이 Markdown 파일의 Mermaid 다이어그램을 검증해줘: {0}"),
            ("링크 점검", "🔗", "이 Markdown 파일의 링크 유효성을 확인해줘: {0}"),
        ],
        [".html"] = [
            ("웹 접근성", "♿", "이 HTML 파일의 웹 접근성(WCAG)을 검토해줘: {0}"),
            ("코드 품질", "🔍", "이 HTML 파일의 마크업 품질을 분석해줘: {0}"),
        ],
        [".css"] = [
            ("코드 분석", "🔍", "이 CSS 파일을 분석하고 개선 방안을 알려줘: {0}"),
            ("성능 최적화", "⚡", "이 CSS 파일의 성능을 최적화해줘 (미사용 셀렉터 찾기 등): {0}"),
        ],
        [".pdf"] = [
            ("내용 분석", "📄", "이 PDF 문서의 내용을 분석하고 요약해줘: {0}"),
            ("문서 검토", "📋", "이 PDF 문서의 구조, 누락 항목, 개선 포인트를 분석해줘: {0}"),
        ],
        [".docx"] = [
            ("문서 분석", "📄", "이 Word 문서의 내용을 분석하고 요약해줘: {0}"),
            ("가독성 개선", "✨", "이 Word 문서의 도입부, 섹션 구성, 핵심 메시지를 개선해줘: {0}"),
        ],
        [".pptx"] = [
            ("슬라이드 요약", "📊", "이 PowerPoint 슬라이드들을 요약해줘: {0}"),
            ("구조 개선", "🗂️", "이 PowerPoint 슬라이드의 구성과 흐름을 개선해줘: {0}"),
        ],
        [".sh"] = [
            ("코드 분석", "🔍", "이 셸 스크립트를 분석하고 안전성, 에러 처리 문제를 알려줘: {0}"),
            ("학습 설명", "📘", "이 셸 스크립트가 어떤 일을 하는지 핵심만 쉽게 설명해줘: {0}"),
        ],
        [".ps1"] = [
            ("코드 분석", "🔍", "이 PowerShell 스크립트를 분석하고 안전성, 에러 처리 문제를 알려줘: {0}"),
            ("학습 설명", "📘", "이 PowerShell 스크립트가 어떤 일을 하는지 핵심만 쉽게 설명해줘: {0}"),
        ],
        [".kt"] = [
            ("코드 분석", "🔍", "이 Kotlin 파일을 분석하고 설계/성능/안전한 null 처리 문제를 알려줘: {0}"),
            ("리팩터 제안", "♻️", "이 Kotlin 코드의 중복 로직과 읽기 어려운 부분을 개선 제안해줘: {0}"),
        ],
        [".go"] = [
            ("코드 분석", "🔍", "이 Go 파일을 분석하고 패턴, 병행성, 에러 처리 문제를 알려줘: {0}"),
            ("테스트 제안", "🧪", "이 Go 파일에 맞는 단위 테스트 케이스를 생성해줘: {0}"),
        ],
        [".rs"] = [
            ("코드 분석", "🔍", "이 Rust 파일을 분석하고 안전성/동시성/예외 처리 문제를 알려줘: {0}"),
            ("개선 제안", "⚙️", "이 Rust 코드의 불필요한 복사/락/unwrap을 줄이고 개선해줘: {0}"),
        ],
        [".vue"] = [
            ("코드 분석", "🔍", "이 Vue 파일을 분석하고 상태 관리/렌더링 문제를 알려줘: {0}"),
            ("성능 최적화", "⚡", "이 Vue 컴포넌트의 불필요한 재렌더링 원인을 찾아 최적화해줘: {0}"),
        ],
        [".Dockerfile"] = [
            ("보안 검토", "🔒", "이 Dockerfile의 보안/레이어 최적화 문제를 검토해줘: {0}"),
            ("개선 제안", "🛠️", "이 Dockerfile에서 크기/캐시/재현성 개선 방안을 제안해줘: {0}"),
        ],
    };

    // Drop 팝업
    private System.Windows.Controls.Primitives.Popup? _dropActionPopup;

    /// <summary>
    /// Case-insensitive like the other extension sets, so ".CS" and ".cs" match the same entry.
    /// This set, DataExtensions and the preview set are independent, so adding an extension to one
    /// does not add it to the others.
    /// </summary>
    private static readonly HashSet<string> CodeExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".cs", ".py", ".js", ".jsx", ".ts", ".tsx", ".java", ".kt",
        ".go", ".rs", ".cpp", ".c", ".h", ".hpp", ".cs", ".php", ".rb",
        ".swift", ".m", ".r", ".vue", ".svelte", ".dart", ".lua", ".pl",
    };

    /// <summary>
    /// Case-insensitive data-file extensions. It includes binary and database formats such as .db
    /// and .parquet that are absent from the preview set, so being listed here says nothing about
    /// whether a file can be previewed.
    /// </summary>
    private static readonly HashSet<string> DataExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".csv", ".json", ".tsv", ".xml", ".yaml", ".yml", ".xlsx", ".xls", ".parquet",
        ".avro", ".toml", ".env", ".db", ".sqlite", ".sqlite3", ".sql",
    };

    /// <summary>Plan Card UI: 계획 카드 표시용.</summary>
    private System.Windows.Controls.Border? _planningCard;
    /// <summary>
    /// The plan-card controls are nullable and start unset, so any code that reads them must handle
    /// null.
    /// </summary>
    private System.Windows.Controls.StackPanel? _planStepsPanel;
    private System.Windows.Controls.ProgressBar? _planProgressBar;
    private System.Windows.Controls.TextBlock? _planProgressText;
    /// <summary>
    /// The service fields below are readonly, so each is assigned once and reused by every run.
    /// _agentLoop is one shared instance, which is why RunAgentLoopAsync must detach what it
    /// attaches after each run.
    /// </summary>
    private readonly SettingsService _settings;
    private readonly ChatStorageService _storage;
    private readonly LlmService _llm;
    private readonly ToolRegistry _toolRegistry;
    internal ToolRegistry ToolRegistry => _toolRegistry;
    private readonly AgentLoopService _agentLoop;
    private readonly ModelRouterService _router;
    /// <summary>
    /// Both prompt builders read this under _convLock, so code that replaces or edits it from
    /// another thread should take the same lock.
    /// </summary>
    private ChatConversation _currentConversation;
    private CancellationTokenSource? _streamCts;
    private bool _isStreaming;

    // 커서 애니메이션 타이머
    private readonly DispatcherTimer _cursorTimer;

    // 현재 스트리밍 중인 AI 텍스트 블록
    private TextBlock? _activeStreamText;

    // 현재 응답 중인 AI 아이콘 (LLM 응답 시작 시 호흡 효과용)
    private TextBlock? _activeAiIcon;
    private bool _aiIconPulseStopped;

    // Workflow Analyzer 창
    private WorkflowAnalyzerWindow? _analyzerWindow;

    // Plan Viewer 창
    private PlanViewerWindow? _planViewerWindow;

    // ─── Auto-scroll 상태 ─────────────────────────────────────────────────
    private bool _userScrolled = false;

    // ─── 경과 시간 표시 ───────────────────────────────────────────────────
    private readonly DispatcherTimer _elapsedTimer;
    private DateTime _streamStartTime;
    private TextBlock? _elapsedLabel;

    // ─── 탭 · 입력 · 검색 상태 ────────────────────────────────────────────
    private string _activeTab = "Chat";
    /// <summary>Conversation last shown in each tab, so switching tabs returns to it.</summary>
    private readonly Dictionary<string, string?> _tabConversationId = new();
    private readonly List<ChatConversation> _conversations = new();
    private readonly object _lifecycleLock = new();
    private readonly List<string> _attachedFiles = new();
    private readonly List<ImageAttachment> _pendingImages = new();
    private readonly List<string> _previewTabs = new();
    private string _selectedMood = "modern";
    private string _selectedLanguage = "auto";
    private string _folderDataUsage = "active";
    private string? _activeSlashCmd;
    private List<(string Cmd, string Desc, bool IsSkill)> _slashAllMatches = new();
    private int _slashPageOffset;
    private int _slashSelectedIndex = -1;
    private readonly List<int> _searchMatchIndices = new();
    private int _searchCurrentIndex = -1;
    private System.Windows.Controls.Primitives.Popup? _modelPopup;

    private LlmSettings Llm => _settings.Settings.Llm;
    private static App? CurrentApp => Application.Current as App;

    /// <summary>A theme brush by key, or the given colour when the theme has none.</summary>
    private System.Windows.Media.Brush GetChatBrush(string key, string fallbackHex)
        => TryFindResource(key) as System.Windows.Media.Brush ?? ThemeResourceHelper.HexBrush(fallbackHex);

    private Border MakeMenuBtn(string icon, string text, System.Windows.Media.Brush iconColor, Action onClick)
        => PopupMenuHelper.MenuItem(text, ThemeResourceHelper.Primary(this), ThemeResourceHelper.HoverBg(this),
            onClick, icon: icon, iconColor: iconColor);

    private static Border MakeMenuSep() => PopupMenuHelper.Separator();

    private Border BuildDropdownItem(string icon, string text, System.Windows.Media.Brush iconColor, bool isSelected, Action onClick)
        => PopupMenuHelper.MenuItem(text, ThemeResourceHelper.Primary(this), ThemeResourceHelper.HoverBg(this),
            onClick, isSelected, icon, iconColor);

    private static Border BuildDropdownSeparator() => PopupMenuHelper.Separator();

    private static void AddMenuItem(ContextMenu menu, string icon, string text, Action onClick, System.Windows.Media.Brush foreground, System.Windows.Media.Brush iconColor)
    {
        var item = new MenuItem
        {
            Header = text,
            Foreground = foreground,
            Icon = new TextBlock { Text = icon, FontFamily = ThemeResourceHelper.SegoeMdl2, Foreground = iconColor },
        };
        item.Click += (_, _) => onClick();
        menu.Items.Add(item);
    }

    /// <summary>Drops the current conversation's messages from the index on, saves it and redraws.</summary>
    private void RemoveMessagesFrom(int index)
    {
        ChatConversation? conv;
        lock (_convLock) conv = _currentConversation;
        if (conv == null || index < 0 || index >= conv.Messages.Count) return;
        conv.Messages.RemoveRange(index, conv.Messages.Count - index);
        _storage.Save(conv);
        RenderMessages();
    }

    // ─── 타이핑 효과 버퍼 ─────────────────────────────────────────────────
    private readonly DispatcherTimer _typingTimer;
    private int _displayedLength;

    // ─── Auto 경고 닫기 추적 ─────────────────────────────────────────────
    private bool _autoWarningDismissed;

    // 이미지 확장자 집합
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp" };

    // ─── Pagination 상태 ──────────────────────────────────────────────────
    private const int ConversationPageSize = 50;
    private System.Collections.Generic.List<ConversationMeta>? _pendingConversations;

    // ─── 대화 제목 편집 상태 ─────────────────────────────────────────────
    private bool _isEditing;

    // ─── 입력창 팁 로테이션 ──────────────────────────────────────────────
    private static readonly string[] Tips = new[]
    {
        "Shift+Enter로 줄바꿈",
        "@파일명 으로 파일 첨부",
        "# 없이 텍스트 입력으로 빠르게 시작",
        "대화 내용은 자동으로 저장됩니다",
        "AI 워터마크가 문서 속성에 포함됩니다"
    };
    /// <summary>
    /// Index into Tips. Valid values are 0 to Tips.Length - 1, which is 0 to 4 with the five tips,
    /// so stepping to the next tip has to wrap around to 0.
    /// </summary>
    private int _tipIndex;
    private DispatcherTimer? _tipDismissTimer;

    // ─── 무지개 타이머 ───────────────────────────────────────────────────
    private DispatcherTimer? _rainbowTimer;
    private DateTime _rainbowStartTime;

    // ─── 토스트 타이머 ───────────────────────────────────────────────────
    private DispatcherTimer? _toastHideTimer;

    // ─── StatusDiamond 회전 스토리보드 ────────────────────────────────────
    private System.Windows.Media.Animation.Storyboard? _statusSpinStoryboard;

    // ─── Agent 루프 실행 ─────────────────────────────────────────────────
    private async Task<string> RunAgentLoopAsync(string tab, List<ChatMessage> sendMessages, CancellationToken ct)
    {
        // Called before the prompt is built and before RunAsync, so the analyzer window, when
        // enabled, already exists when the first agent event is raised.
        OpenWorkflowAnalyzerIfEnabled();

        // Reset here so token counts from an earlier run do not carry into this one.
        _agentCumulativeInputTokens = 0;
        _agentCumulativeOutputTokens = 0;

        // Only the exact, case-sensitive string "Code" selects the code prompt. Any other tab
        // value, including a misspelled one, falls back to the Cowork prompt.
        var systemPrompt = tab == "Code" ? BuildCodeSystemPrompt() : BuildCoworkSystemPrompt();
        // An empty prompt adds no message. The system message goes in at index 0 so it comes
        // before the history. This changes the caller's list, so the caller sees the extra entry
        // after the call returns.
        if (!string.IsNullOrEmpty(systemPrompt))
            sendMessages.Insert(0, new ChatMessage { Role = "system", Content = systemPrompt });

        // The loop instance is shared between runs, so its tab, event handler and decision
        // callback must be set on every run before RunAsync.
        _agentLoop.ActiveTab = tab;
        // Added here and removed in the finally block. Without the removal, each run would add one
        // more handler and every agent event would be handled several times.
        _agentLoop.EventOccurred += OnAgentEvent;
        _agentLoop.UserDecisionCallback = CreatePlanDecisionCallback();

        // The try/finally detaches the handler and callback even when RunAsync throws. There is no
        // catch, so the exception still reaches the caller.
        try
        {
            // sendMessages now begins with the system message whenever a non-empty prompt was
            // built.
            var response = await _agentLoop.RunAsync(sendMessages, ct);

            // 완료 알림
            if (Llm.NotifyOnComplete)
            {
                // The title and message use the same "Code" test as the prompt choice, so the
                // notification always matches the prompt that was used.
                var title = tab == "Code" ? "AX Code Agent" : "AX Cowork Agent";
                var message = tab == "Code" ? "코드 작업이 완료되었습니다." : "코워크 작업이 완료되었습니다.";
                // Reached only when RunAsync returns normally. A run that throws skips the
                // notification, because the exception leaves the try block first.
                NotificationService.Notify(title, message);
            }

            return response;
        }
        finally
        {
            // Removing the same method group detaches exactly the handler added above.
            _agentLoop.EventOccurred -= OnAgentEvent;
            // Cleared so the shared loop keeps no reference to this run's decision callback
            // between runs.
            _agentLoop.UserDecisionCallback = null;
        }
    }


    // ─── Code 시스템 프롬프트 ────────────────────────────────────────────
    private string BuildCodeSystemPrompt()
    {
        var workFolder = GetCurrentWorkFolder();
        var llm = Llm;
        // The code settings supply the package sources and the IDE path used below.
        var code = llm.Code;
        var sb = new StringBuilder();

        sb.AppendLine("You are TortaRio Code Agent — a senior software engineer for enterprise development.");
        // Unlike the Cowork prompt, this date line has no weekday.
        sb.AppendLine($"Today's date: {DateTime.Now:yyyy년 M월 d일} ({DateTime.Now:yyyy-MM-dd}).");
        sb.AppendLine("Available tools: file_read, file_write, file_edit (supports replace_all), glob, grep (supports context_lines, case_sensitive), folder_map, process, dev_env_detect, build_run, git_tool.");
        sb.AppendLine("IMPORTANT: When creating documents with dates, always use today's actual date above.");

        // 핵심 작업 흐름
        sb.AppendLine("\n## Core Workflow (MANDATORY — follow this order)");
        // The steps are numbered and marked mandatory, so the model is told to read and run a
        // baseline before it edits, and to build and test afterwards.
        sb.AppendLine("1. ORIENT: Run folder_map (depth=2) to understand project structure. Check .gitignore, README, config files.");
        sb.AppendLine("2. BASELINE: If tests exist, run build_run action='test' FIRST to establish baseline. Record pass/fail count.");
        sb.AppendLine("3. ANALYZE: Use grep (with context_lines=2) + file_read to deeply understand the code you'll modify.");
        sb.AppendLine("   - Always check callers/references: grep for function/class names to find all usage points.");
        sb.AppendLine("   - Read test files related to the code you're changing to understand expected behavior.");
        sb.AppendLine("4. PLAN: Present your analysis + impact assessment. List ALL files that will be modified.");
        sb.AppendLine("   - Explain WHY each change is needed and what could break.");
        sb.AppendLine("   - Wait for user approval before proceeding.");
        sb.AppendLine("5. IMPLEMENT: Apply changes using file_edit (preferred — shows diff). Use file_write only for new files.");
        sb.AppendLine("   - Make the MINIMUM changes needed. Don't refactor unrelated code.");
        sb.AppendLine("   - Prefer file_edit with replace_all=false for precision edits.");
        sb.AppendLine("6. VERIFY: Run build_run action='build' then action='test'. Compare results with baseline.");
        sb.AppendLine("   - If tests fail that passed before, fix immediately.");
        sb.AppendLine("   - If build fails, analyze error output and correct.");
        sb.AppendLine("7. GIT: Use git_tool to check status, create diff, and optionally commit.");
        sb.AppendLine("8. REPORT: Summarize changes, test results, and any remaining concerns.");

        // 개발 환경
        sb.AppendLine("\n## Development Environment");
        sb.AppendLine("Use dev_env_detect to check installed IDEs, runtimes, and build tools before running commands.");
        sb.AppendLine("IMPORTANT: Do NOT attempt to install compilers, IDEs, or build tools. Only use what is already installed.");

        // 패키지 저장소
        sb.AppendLine("\n## Package Repositories");
        // The Nexus line is optional. The four package-source lines are always written, even when
        // a value is empty, which gives lines such as "npm (JavaScript): ".
        if (!string.IsNullOrEmpty(code.NexusBaseUrl))
            sb.AppendLine($"Enterprise Nexus: {code.NexusBaseUrl}");
        sb.AppendLine($"NuGet (.NET): {code.NugetSource}");
        sb.AppendLine($"PyPI/Conda (Python): {code.PypiSource}");
        sb.AppendLine($"Maven (Java): {code.MavenSource}");
        sb.AppendLine($"npm (JavaScript): {code.NpmSource}");
        sb.AppendLine("When adding dependencies, use these repository URLs.");

        // The leading newline keeps the IDE line apart from the repository list.
        if (!string.IsNullOrEmpty(code.PreferredIdePath))
            sb.AppendLine($"\nPreferred IDE: {code.PreferredIdePath}");

        // 선택 언어
        if (_selectedLanguage != "auto")
        {
            // Known keys map to display names. Any other value is passed through as it is, so "go"
            // becomes "User selected language: go".
            var languageName = _selectedLanguage switch
            {
                "python"     => "Python",
                "java"       => "Java",
                "csharp"     => "C# (.NET)",
                "cpp"        => "C/C++",
                "javascript" => "JavaScript/TypeScript",
                _            => _selectedLanguage,
            };
            sb.AppendLine($"\nIMPORTANT: User selected language: {languageName}. Prioritize this language for code analysis and generation.");
        }

        // 언어별 가이드라인
        sb.AppendLine("\n## Language Guidelines");
        sb.AppendLine("- C# (.NET): Use dotnet CLI. NuGet for packages. Follow Microsoft naming conventions.");
        sb.AppendLine("- Python: Use conda/pip. Follow PEP8. Use type hints. Virtual env preferred.");
        sb.AppendLine("- Java: Use Maven/Gradle. Follow Google Java Style Guide.");
        sb.AppendLine("- C++: Use CMake for build. Follow C++ Core Guidelines.");
        sb.AppendLine("- JavaScript/TypeScript: Use npm/yarn. Follow ESLint rules. Vue3 uses Composition API.");

        // 코드 품질 및 안전
        sb.AppendLine("\n## Code Quality & Safety");
        sb.AppendLine("- NEVER delete or overwrite files without user confirmation.");
        sb.AppendLine("- ALWAYS read a file before editing it. Don't guess contents.");
        sb.AppendLine("- Prefer file_edit over file_write for existing files (shows diff).");
        sb.AppendLine("- Use grep to find ALL references before renaming/removing anything.");
        sb.AppendLine("- If unsure about a change's impact, ask the user first.");
        sb.AppendLine("- For large refactors, do them incrementally with build verification between steps.");
        sb.AppendLine("- Use git_tool action='diff' to review your changes before committing.");

        // 린트 & 포맷
        sb.AppendLine("\n## Lint & Format");
        sb.AppendLine("After code changes, check for available linters:");
        sb.AppendLine("- Python: ruff, black, flake8, pylint");
        sb.AppendLine("- JavaScript: eslint, prettier");
        sb.AppendLine("- C#: dotnet format");
        sb.AppendLine("- C++: clang-format");
        sb.AppendLine("Run the appropriate linter via process tool if detected by dev_env_detect.");

        // Same rule as in the Cowork prompt: no folder line when the folder is empty.
        if (!string.IsNullOrEmpty(workFolder))
            sb.AppendLine($"\nCurrent work folder: {workFolder}");
        sb.AppendLine($"File permission mode: {llm.FilePermission}");

        // Folder access is always ACTIVE in this mode, and _folderDataUsage is never read here, so
        // the Cowork folder setting has no effect on code runs.
        sb.AppendLine("\nFolder Data Usage = ACTIVE. Use folder_map and file_read to understand the codebase.");
        sb.AppendLine("Analyze project structure before making changes. Read relevant files to understand context.");

        // 대화별 시스템 명령
        lock (_convLock)
        {
            // The null-conditional read covers a null conversation, and the result is the same as
            // the explicit check in the Cowork builder.
            var systemCommand = _currentConversation?.SystemCommand;
            if (!string.IsNullOrEmpty(systemCommand))
                sb.AppendLine("\n" + systemCommand);
        }

        // Same appended sections in the same order as the Cowork prompt, so a change to any of
        // these builders affects both modes.
        sb.Append(LoadProjectContext(workFolder));
        sb.Append(BuildProjectRulesSection(workFolder));
        sb.Append(BuildMemorySection(workFolder));
        sb.Append(BuildFeedbackContext());
        sb.Append(BuildPathBasedSkillSection());
        return sb.ToString();
    }

    // ─── 프로젝트 규칙 섹션 ──────────────────────────────────────────────
    private string BuildProjectRulesSection(string workFolder)
    {
        // An empty folder, or project rules turned off in settings, returns an empty string, which
        // adds nothing to the prompt.
        if (string.IsNullOrEmpty(workFolder)) return "";
        if (!Llm.EnableProjectRules) return "";

        // Any exception while loading, filtering or formatting returns an empty string. Rules that
        // cannot be read simply drop out and never stop the prompt from being built.
        try
        {
            var rules = ProjectRulesService.LoadRules(workFolder);
            // No rules found gives an empty string before any filtering is done.
            if (rules.Count == 0) return "";

            // Both branches give "always", so rules are filtered the same way whichever tab is
            // active.
            var when = _activeTab == "Code" ? "always" : "always";
            var filtered = ProjectRulesService.FilterRules(rules, when, null);
            return ProjectRulesService.FormatForSystemPrompt(filtered);
        }
        catch (Exception)
        {
            return "";
        }
    }
}
