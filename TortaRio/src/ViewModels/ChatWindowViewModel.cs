using System.Collections.ObjectModel;
using System.Linq;

namespace TortaRio.ViewModels;

/// <summary>
/// ChatWindow ViewModel — Chat/Cowork/Code 3개 모드 통합 상태 관리.
///
/// MVVM 패턴: UI 상태를 ViewModel에서 관리하고 ChatWindow.xaml.cs에서 바인딩합니다.
/// </summary>
public class ChatWindowViewModel : ViewModelBase
{
    // ── 탭 상태 ──
    private string _activeTab = "Chat";
    /// <summary>
    /// A different tab value also raises notifications for IsChat, IsCowork, IsCode and
    /// TabDisplayName, because they are computed from this value and would otherwise stay stale in
    /// bindings.
    /// </summary>
    public string ActiveTab
    {
        get => _activeTab;
        set
        {
            if (SetProperty(ref _activeTab, value))
            {
                OnPropertyChanged(nameof(IsChat));
                OnPropertyChanged(nameof(IsCowork));
                OnPropertyChanged(nameof(IsCode));
                OnPropertyChanged(nameof(TabDisplayName));
            }
        }
    }

    public bool IsChat => ActiveTab == "Chat";
    public bool IsCowork => ActiveTab == "Cowork";
    public bool IsCode => ActiveTab == "Code";

    /// <summary>
    /// Only "Chat" is relabeled; any unknown key is shown unchanged.
    /// </summary>
    public string TabDisplayName => ActiveTab switch
    {
        "Chat" => "AX Agent",
        "Cowork" => "Cowork",
        "Code" => "Code",
        _ => ActiveTab
    };

    // ── 채팅 상태 ──
    private string _chatTitle = "";
    public string ChatTitle
    {
        get => _chatTitle;
        set => SetProperty(ref _chatTitle, value);
    }

    private bool _isStreaming;
    /// <summary>
    /// A change here re-notifies CanSend, SendButtonIcon and StreamingStatusText, which all derive
    /// from this flag, so sending is disabled while a response streams.
    /// </summary>
    public bool IsStreaming
    {
        get => _isStreaming;
        set { if (SetProperty(ref _isStreaming, value))
        {
            OnPropertyChanged(nameof(CanSend));
            OnPropertyChanged(nameof(SendButtonIcon));
            OnPropertyChanged(nameof(StreamingStatusText));
        } }
    }

    public bool CanSend => !IsStreaming;

    /// <summary>전송 버튼 아이콘 — 스트리밍 중이면 중지, 아니면 전송.</summary>
    public string SendButtonIcon => IsStreaming ? "\uE711" : "\uE724"; // Stop vs Send

    /// <summary>Inline streaming status text.</summary>
    public string StreamingStatusText => IsStreaming ? "응답 생성 중..." : "";

    // ── 모델/서비스 정보 ──
    private string _modelLabel = "";
    public string ModelLabel
    {
        get => _modelLabel;
        set => SetProperty(ref _modelLabel, value);
    }

    private string _serviceLabel = "";
    public string ServiceLabel
    {
        get => _serviceLabel;
        set => SetProperty(ref _serviceLabel, value);
    }

    // ── 컨텍스트 토큰 ──
    private int _contextTokens;
    /// <summary>
    /// Both this setter and MaxContextTokens raise notifications for the usage percent and text,
    /// since either value changes the ratio.
    /// </summary>
    public int ContextTokens
    {
        get => _contextTokens;
        set { if (SetProperty(ref _contextTokens, value))
        {
            OnPropertyChanged(nameof(ContextUsagePercent));
            OnPropertyChanged(nameof(ContextUsageText));
        } }
    }

    /// <summary>
    /// Starts at 128,000 tokens until a caller sets another ceiling.
    /// </summary>
    private int _maxContextTokens = 128_000;
    public int MaxContextTokens
    {
        get => _maxContextTokens;
        set { if (SetProperty(ref _maxContextTokens, value))
        {
            OnPropertyChanged(nameof(ContextUsagePercent));
            OnPropertyChanged(nameof(ContextUsageText));
        } }
    }

    /// <summary>
    /// The result is capped at 100, and it is 0 when the maximum is not positive, which avoids
    /// dividing by zero. For example, 32,000 of 128,000 gives 25, and 200,000 of 128,000 gives 100.
    /// </summary>
    public double ContextUsagePercent => MaxContextTokens > 0
        ? Math.Min(100, ContextTokens * 100.0 / MaxContextTokens) : 0;

    /// <summary>
    /// Uses group separators from the current culture, for example "32,000 / 128,000", and is empty
    /// when the maximum is not positive.
    /// </summary>
    public string ContextUsageText => MaxContextTokens > 0
        ? $"{ContextTokens:N0} / {MaxContextTokens:N0}" : "";

    // ── 대화 목록 ──
    public ObservableCollection<ConversationItemViewModel> Conversations { get; } = new();

    private int _remainingConversationCount;
    /// <summary>
    /// HasMoreConversations is derived from this count, so a change re-notifies it.
    /// </summary>
    public int RemainingConversationCount
    {
        get => _remainingConversationCount;
        set { if (SetProperty(ref _remainingConversationCount, value))
        {
            OnPropertyChanged(nameof(HasMoreConversations));
        } }
    }

    public bool HasMoreConversations => RemainingConversationCount > 0;

    private string _emptyConversationText = "";
    public string EmptyConversationText
    {
        get => _emptyConversationText;
        set => SetProperty(ref _emptyConversationText, value);
    }

    private string _selectedCategory = "";
    /// <summary>
    /// SelectedCategory, FailedOnlyFilter, RunningOnlyFilter and SortByRecent only store and
    /// announce values; nothing in this class filters or sorts Conversations.
    /// </summary>
    public string SelectedCategory
    {
        get => _selectedCategory;
        set => SetProperty(ref _selectedCategory, value);
    }

    private bool _failedOnlyFilter;
    public bool FailedOnlyFilter
    {
        get => _failedOnlyFilter;
        set => SetProperty(ref _failedOnlyFilter, value);
    }

    private bool _runningOnlyFilter;
    public bool RunningOnlyFilter
    {
        get => _runningOnlyFilter;
        set => SetProperty(ref _runningOnlyFilter, value);
    }

    private bool _sortByRecent;
    public bool SortByRecent
    {
        get => _sortByRecent;
        set => SetProperty(ref _sortByRecent, value);
    }

    // ── Git 브랜치 ──
    private string _gitBranchName = "";
    /// <summary>
    /// HasGitBranch follows this value, and an empty name makes it false.
    /// </summary>
    public string GitBranchName
    {
        get => _gitBranchName;
        set { if (SetProperty(ref _gitBranchName, value))
        {
            OnPropertyChanged(nameof(HasGitBranch));
        } }
    }

    public bool HasGitBranch => !string.IsNullOrEmpty(GitBranchName);

    // ── Cowork/Code 작업 폴더 ──
    private string _workFolder = "";
    /// <summary>
    /// A change re-notifies HasWorkFolder and WorkFolderDisplay. When no folder is set, the display
    /// falls back to the fixed text "폴더 선택".
    /// </summary>
    public string WorkFolder
    {
        get => _workFolder;
        set { if (SetProperty(ref _workFolder, value))
        {
            OnPropertyChanged(nameof(HasWorkFolder));
            OnPropertyChanged(nameof(WorkFolderDisplay));
        } }
    }

    public bool HasWorkFolder => !string.IsNullOrEmpty(WorkFolder);
    public string WorkFolderDisplay => !string.IsNullOrEmpty(WorkFolder) ? WorkFolder : "폴더 선택";
}

/// <summary>
/// 대화 항목 ViewModel — 대화 목록 각 행을 표현합니다.
/// </summary>
public class ConversationItemViewModel : ViewModelBase
{
    /// <summary>
    /// Only the properties backed by these fields can change after construction; the init-only
    /// properties are fixed when the row is built.
    /// </summary>
    private bool _pinned;
    private bool _isSelected;
    private bool _isRunning;
    private string _title = "";
    private string _updatedAtText = "";

    /// <summary>대화 고유 ID.</summary>
    public string Id { get; init; } = "";

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    /// <summary>카테고리 키.</summary>
    public string Category { get; init; } = "general";

    /// <summary>카테고리 심볼 아이콘.</summary>
    public string Symbol { get; init; } = "\uE8BD";

    /// <summary>카테고리 색상 (HEX, e.g. "#3B82F6").</summary>
    public string ColorHex { get; init; } = "#6B7280";

    /// <summary>마지막 업데이트 시간 (상대 표시).</summary>
    public string UpdatedAtText
    {
        get => _updatedAtText;
        set => SetProperty(ref _updatedAtText, value);
    }

    /// <summary>
    /// Changing Pinned re-notifies IconText, because the pin icon takes priority over the branch
    /// icon and the category icon.
    /// </summary>
    public bool Pinned
    {
        get => _pinned;
        set { if (SetProperty(ref _pinned, value))
        {
            OnPropertyChanged(nameof(IconText));
        } }
    }

    /// <summary>분기 대화의 원본 대화 ID. 루트 대화는 null입니다.</summary>
    public string? ParentId { get; init; }

    /// <summary>
    /// A conversation counts as a branch whenever ParentId is non-empty.
    /// </summary>
    public bool IsBranch => !string.IsNullOrEmpty(ParentId);

    /// <summary>Tab (Chat/Cowork/Code).</summary>
    public string Tab { get; init; } = "Chat";

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    /// <summary>
    /// The icon is chosen in order: pinned first, then branch, then the category Symbol. A pinned
    /// branch therefore shows the pin icon.
    /// </summary>
    public string IconText => Pinned ? "\uE718" : IsBranch ? "\uE8A5" : Symbol;

    /// <summary>대화 미리보기.</summary>
    public string Preview { get; init; } = "";

    /// <summary>현재 실행 중인 백그라운드 작업이 있으면 true.</summary>
    public bool IsRunning
    {
        get => _isRunning;
        set => SetProperty(ref _isRunning, value);
    }

    public int AgentRunCount { get; init; }

    public int FailedAgentRunCount { get; init; }

    public string LastAgentRunSummary { get; init; } = "";

    /// <summary>
    /// Failures take precedence. For example, 5 runs with 2 failed shows "실패 2", 5 runs with none
    /// failed shows "실행 5", and no runs gives an empty string.
    /// </summary>
    public string RunStatusText => FailedAgentRunCount > 0
        ? $"실패 {FailedAgentRunCount}"
        : AgentRunCount > 0 ? $"실행 {AgentRunCount}" : "";

    /// <summary>
    /// True when either count is positive, which matches exactly the cases where RunStatusText is
    /// non-empty.
    /// </summary>
    public bool HasRunStatus => AgentRunCount > 0 || FailedAgentRunCount > 0;
    public bool HasFailed => FailedAgentRunCount > 0;

    public string WorkFolder { get; init; } = "";

    /// <summary>
    /// GroupOrder and Group are supplied at construction; this class does not derive them from the
    /// update time.
    /// </summary>
    public int GroupOrder { get; init; }

    public string Group { get; init; } = "오늘";
}
