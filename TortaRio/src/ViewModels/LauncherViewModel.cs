/*
 * Backs the launcher window. Each change to InputText cancels the pending search and schedules a
 * debounced SearchAsync on the UI dispatcher. SearchAsync asks CommandResolver for items, replaces
 * Results, and tries to keep the earlier selection when the same query runs again. Computed
 * properties check the current input against a prefix table and the settings to drive the badge,
 * clipboard mode and merge hint, and every change to the input or the merge queue raises their
 * notifications by hand. Tab action mode swaps Results for a fixed list of file actions on an
 * IndexEntry and remembers the query, so ExitActionMode can search it again. The remaining methods
 * act on the selected IndexEntry or ClipboardEntry: clipboard copies, Explorer, terminal and
 * elevated launches, favorites stored in a JSON file, and merging queued clipboard texts.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using TortaRio.Core;
using TortaRio.Handlers;
using TortaRio.SDK;
using TortaRio.Services;
using TortaRio.Models;

namespace TortaRio.ViewModels;

public class LauncherViewModel : INotifyPropertyChanged
{
    private readonly CommandResolver _resolver;
    private readonly SettingsService _settings;
    private string _inputText = "";
    private LauncherItem? _selectedItem;
    private bool _isLoading;
    /// <summary>
    /// Token source of the latest SearchAsync. InputText cancels it on every change, so an older
    /// resolve that finishes late cannot overwrite newer results.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// One-shot debounce timer. Disposing it on the next keystroke, before it fires, drops the
    /// pending search, so only the last value typed within DebounceMs is searched.
    /// </summary>
    private Timer? _debounceTimer;

    // ── 히스토리: _lastSearchQuery — Tab 순환 후 재검색 스킵 판별 ────────
    private string _lastSearchQuery = "";
    /// <summary>
    /// Query that was in the input when action mode was entered. ExitActionMode searches it again
    /// and then resets it to empty.
    /// </summary>
    private string _savedQuery = "";
    /// <summary>
    /// Milliseconds between the last InputText change and the start of the search. The timer is
    /// created with a Timeout.Infinite period, so it fires only once.
    /// </summary>
    private const int DebounceMs = 30;

    public string InputText
    {
        get => _inputText;
        set
        {
            // An equal value returns early, so assigning the same text neither raises
            // notifications nor restarts the search.
            if (_inputText == value) return;
            _inputText = value;
            OnPropertyChanged();
            // 프리픽스/모드 UI 갱신
            OnPropertyChanged(nameof(HasActivePrefix));
            OnPropertyChanged(nameof(ActivePrefixLabel));
            OnPropertyChanged(nameof(ActivePrefixSymbol));
            OnPropertyChanged(nameof(ActivePrefixBrush));
            OnPropertyChanged(nameof(IsClipboardMode));
            OnPropertyChanged(nameof(ShowMergeHint));
            OnPropertyChanged(nameof(MergeHintText));

            // Cancelling and disposing come before the blank check, so clearing the input also
            // abandons a search that is in flight or still waiting on the timer.
            _searchCts?.Cancel();
            _debounceTimer?.Dispose();

            // Blank input clears Results here without calling SearchAsync, so _lastSearchQuery
            // keeps its previous value.
            if (string.IsNullOrWhiteSpace(value))
            {
                Results.Clear();
                return;
            }

            // 30ms 디바운스 후 UI 스레드에서 검색 실행.
            // The timer callback runs on a thread-pool thread and hands the search to the WPF
            // dispatcher, because SearchAsync changes Results and bound properties. When
            // Application.Current is null the callback does nothing.
            _debounceTimer = new Timer(
                _ => System.Windows.Application.Current?.Dispatcher
                    .InvokeAsync(() => _ = SearchAsync(value)),
                null, DebounceMs, Timeout.Infinite);
        }
    }

    public LauncherItem? SelectedItem
    {
        get => _selectedItem;
        set { _selectedItem = value; OnPropertyChanged(); }
    }

    public bool IsLoading
    {
        get => _isLoading;
        set { _isLoading = value; OnPropertyChanged(); }
    }

    private string _placeholderText = L10n.Get("placeholder");
    public string PlaceholderText
    {
        get => _placeholderText;
        private set { _placeholderText = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// The setting is read on every call, so with random placeholders enabled each call may pick a
    /// new text. The field's initial value is always the fixed placeholder.
    /// </summary>
    public void RefreshPlaceholder()
    {
        PlaceholderText = _settings.Settings.Launcher.EnableRandomPlaceholder
            ? L10n.GetRandomPlaceholder()
            : L10n.Get("placeholder");
    }

    /// <summary>프리픽스 아이콘 애니메이션 ON/OFF</summary>
    public bool EnableIconAnimation => _settings.Settings.Launcher.EnableIconAnimation;

    /// <summary>무지개 네온 보더 발광 ON/OFF</summary>
    public bool EnableRainbowGlow => _settings.Settings.Launcher.EnableRainbowGlow;

    /// <summary>선택된 항목 글로우 효과 ON/OFF</summary>
    public bool EnableSelectionGlow => _settings.Settings.Launcher.EnableSelectionGlow;

    /// <summary>런처 테두리 표시</summary>
    public bool ShowLauncherBorder => _settings.Settings.Launcher.ShowLauncherBorder;

    /// <summary>테마 설정값 ("Light" | "Dark" | "Custom")</summary>
    public string ThemeSetting => _settings.Settings.Launcher.Theme;

    /// <summary>사용자 커스텀 색상 (Theme = "Custom"일 때 사용)</summary>
    public Models.CustomThemeColors CustomThemeColors => _settings.Settings.Launcher.CustomTheme;

    /// <summary>창 표시 위치 설정: CenterScreen | CaretPosition | FixedPosition</summary>
    public string WindowPosition => _settings.Settings.Launcher.Position;

    /// <summary>결과 항목에 숫자 배지 표시 (1-9)</summary>
    public bool ShowNumberBadges => _settings.Settings.Launcher.ShowNumberBadges;

    /// <summary>다른 창 클릭 시 런처 자동 닫기</summary>
    public bool CloseOnFocusLost => _settings.Settings.Launcher.CloseOnFocusLost;

    /// <summary>Tab 액션 메뉴 기능 ON/OFF</summary>
    public bool EnableActionMode => _settings.Settings.Launcher.EnableActionMode;

    /// <summary>AI 기능 전역 활성화 여부</summary>
    private static bool IsAiEnabled() => (System.Windows.Application.Current as App)?.SettingsService?.Settings.AiEnabled ?? true;

    // ── 활성 프리픽스 뱃지 ──────────────────────────────────────────────────────
    // PrefixMap: prefix → (label, SegoeIcon 글리프, hex 색상) 룩업 테이블
    private static readonly Dictionary<string, (string Label, string Symbol, string Color)> PrefixMap = new()
    {
        ["@"]       = ("URL",   "\uE774", "#0078D4"),
        ["~"]       = ("워크",  "\uE8A1", "#C50F1F"),
        [">"]       = ("명령",  "\uE756", "#323130"),
        ["$"]       = ("클립",  "\uE77F", "#8764B8"),
        ["cd"]      = ("폴더",  "\uE8B7", "#107C10"),
        ["#"]       = ("히스",  "\uE81C", "#B7791F"),
        [";"]       = ("스닛",  "\uE70B", "#0F6CBD"),
        ["="]       = ("계산",  "\uE8EF", "#4B5EFC"),
        ["!"]       = ("AI",    "\uE8BD", "#8B2FC9"),
        ["?"]       = ("검색",  "\uE774", "#006EAF"),
        ["/"]       = ("시스템","\uE7E8", "#4A4A4A"),
        ["kill "]   = ("킬",    "\uEA39", "#CC2222"),
        ["media "]  = ("미디어","\uE768", "#1A6B3C"),
        ["info "]   = ("시스템","\uE7F4", "#5B4E7E"),
        ["port"]    = ("포트",  "\uE968", "#006699"),
        ["emoji"]   = ("이모지","\uE76E", "#F59E0B"),
        ["color"]   = ("색상",  "\uE771", "#EC4899"),
        ["recent"]  = ("최근",      "\uE81C", "#059669"),
        ["note"]    = ("메모",      "\uE70B", "#7C3AED"),
        ["uninstall"] = ("제거",   "\uE74D", "#DC2626"),
        ["env"]     = ("환경변수",  "\uE8D7", "#0D9488"),
        ["json"]    = ("JSON",      "\uE930", "#D97706"),
        ["encode "] = ("인코딩",   "\uE8CB", "#6366F1"),
        ["snap"]     = ("스냅",     "\uE8A0", "#B45309"),
        ["cap"]      = ("캡처",    "\uE722", "#BE185D"),
        ["help"]    = ("도움말",   "\uE946", "#6B7280"),
    };

    /// <summary>현재 입력이 특정 프리픽스로 시작하는지 여부</summary>
    public bool HasActivePrefix =>
        _settings.Settings.Launcher.ShowPrefixBadge &&
        _inputText.Length > 0 &&
        PrefixMap.Keys.Any(k => (k != "!" || IsAiEnabled()) && _inputText.StartsWith(k, StringComparison.OrdinalIgnoreCase));

    /// <summary>현재 활성화된 프리픽스 문자열 (없으면 null)</summary>
    public string? ActivePrefix =>
        PrefixMap.Keys.FirstOrDefault(k => (k != "!" || IsAiEnabled()) && _inputText.StartsWith(k, StringComparison.OrdinalIgnoreCase));

    /// <summary>뱃지 표시 라벨 (현재 프리픽스에 대응)</summary>
    public string ActivePrefixLabel =>
        ActivePrefix is { } p && PrefixMap.TryGetValue(p, out var info) ? info.Label : "";

    /// <summary>뱃지 아이콘 Segoe Fluent Icons 글리프</summary>
    public string ActivePrefixSymbol =>
        ActivePrefix is { } p && PrefixMap.TryGetValue(p, out var info) ? info.Symbol : "\uE721";

    /// <summary>뱃지 색상 브러시</summary>
    public System.Windows.Media.SolidColorBrush ActivePrefixBrush =>
        ActivePrefix is { } p && PrefixMap.TryGetValue(p, out var info)
            ? new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(info.Color))
            : new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(75, 94, 252));

    // ── Tab 액션 메뉴 모드 ────────────────────────────────────────────────────
    private bool _isActionMode;
    /// <summary>
    /// Item whose actions are shown. It supplies the breadcrumb title and is cleared on exit and in
    /// OnShown.
    /// </summary>
    private LauncherItem? _actionSourceItem;

    /// <summary>액션 메뉴 모드에 진입 중인지 여부</summary>
    public bool IsActionMode
    {
        get => _isActionMode;
        // EnterActionMode assigns _actionSourceItem before setting this property, so the
        // ActionModeBreadcrumb notification raised here already sees the new title.
        private set
        {
            _isActionMode = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ShowActionModeBar));
            OnPropertyChanged(nameof(ActionModeBreadcrumb));
        }
    }

    /// <summary>액션바를 표시할지 여부 (핫스팟 바인딩용)</summary>
    public bool ShowActionModeBar => IsActionMode;

    /// <summary>브레드크럼 텍스트 (액션 대상 항목의 제목)</summary>
    public string ActionModeBreadcrumb => _actionSourceItem is { } src ? src.Title : "";

    /// <summary>
    /// Tab 키 입력 시 액션 모드 진입 가능 여부.
    /// 파일/앱(AppIndex, FolderIndex) 항목 중 선택된 항목이 있을 때만 true.
    /// </summary>
    public bool CanEnterActionMode() =>
        !IsActionMode && SelectedItem?.Data is IndexEntry;

    /// <summary>현재 입력이 클립보드 프리픽스(#)인지 여부</summary>
    public bool IsClipboardMode => _inputText.StartsWith("#", StringComparison.Ordinal);

    /// <summary>클립보드 합치기 큐</summary>
    private readonly HashSet<ClipboardEntry> _mergeQueue = new();

    public int MergeCount => _mergeQueue.Count;
    public bool ShowMergeHint => _mergeQueue.Count > 0 && IsClipboardMode;
    /// <summary>
    /// The hint is built from the queue size alone; for example, two queued entries give "2개 선택됨"
    /// followed by the key hints. ToggleMergeItem, ClearMerge and InputText raise its notification
    /// by hand.
    /// </summary>
    public string MergeHintText =>
        _mergeQueue.Count > 0
            ? $"{_mergeQueue.Count}개 선택됨  ·  Shift+Enter로 합치기  ·  Esc로 취소"
            : "";

    /// <summary>특정 LauncherItem이 합치기 큐에 포함되었는지 확인</summary>
    public bool IsItemMarkedForMerge(LauncherItem item)
        => item.Data is ClipboardEntry entry && _mergeQueue.Contains(entry);

    /// <summary>
    /// SearchAsync swaps this list in one step with ReplaceAll. Action mode and the delay step use
    /// Clear followed by Add instead.
    /// </summary>
    public Core.BulkObservableCollection<LauncherItem> Results { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler? CloseRequested;
    public event EventHandler<string>? NotificationRequested;

    public LauncherViewModel(CommandResolver resolver, SettingsService settings)
    {
        _resolver = resolver;
        _settings = settings;
    }

    /// <summary>
    /// Resets per-session state. Clearing _lastSearchQuery means the first search after showing is
    /// never treated as a repeat, so selection starts at the first result.
    /// </summary>
    public void OnShown()
    {
        // Leaves action mode directly instead of through ExitActionMode, so no search of the saved
        // query starts here.
        if (IsActionMode) { IsActionMode = false; _actionSourceItem = null; }
        Results.Clear();
        _lastSearchQuery = "";   // 새 런처 세션 — 이력 초기화
        ClearMerge();
    }

    /// <summary>
    /// IME 조합 완료 시 즉시 검색을 트리거합니다.
    /// 동일 쿼리(_lastSearchQuery)이고 현재 결과가 있으면
    /// 검색을 건너뛰어 기존 결과와 SelectedItem을 유지합니다.
    /// </summary>
    internal Task TriggerImeSearchAsync(string text)
    {
        // 동일 쿼리 + 현재 결과 있음 → 결과·선택 항목 유지, 추가 검색 없음
        if (text.Trim().ToLowerInvariant() == _lastSearchQuery && Results.Count > 0)
            return Task.CompletedTask;
        // Skips the debounce and uses the same key normalisation as SearchAsync (trim, then
        // lower-case invariant). For example, " Note " and "note" count as the same query.
        return SearchAsync(text);
    }

    private async Task SearchAsync(string query)
    {
        // A new source is created on each call. The token is copied into a local, so replacing
        // _searchCts later does not change the checks this call makes.
        _searchCts = new CancellationTokenSource();
        var ct = _searchCts.Token;

        var queryKey = query.Trim().ToLowerInvariant();
        // Example: _lastSearchQuery "calc" with results shown, query "Calc " gives key "calc", so
        // isSameQuery is true. The old list then stays visible until ReplaceAll.
        var isSameQuery = queryKey == _lastSearchQuery && Results.Count > 0;

        // 동일 쿼리 재검색 시에는 컬렉션 클리어 스킵.
        // OnShown()이 _lastSearchQuery=""를 보장하므로 새 세션에서는 항상 전체 검색됨.
        if (!isSameQuery)
            Results.Clear();

        // A blank query resets the history key and stops before IsLoading is touched.
        if (string.IsNullOrWhiteSpace(query))
        {
            _lastSearchQuery = "";
            return;
        }

        // 설정값 기반 프리픽스 활성화 체크
        if (!_settings.Settings.Launcher.EnableFavorites &&
            query.StartsWith("fav", StringComparison.OrdinalIgnoreCase))
            return;

        // A disabled fav or recent prefix returns after Results may already have been cleared. The
        // list stays empty, and IsLoading and _lastSearchQuery are left unchanged.
        if (!_settings.Settings.Launcher.EnableRecent &&
            query.StartsWith("recent", StringComparison.OrdinalIgnoreCase))
            return;

        // 동일 쿼리(isSameQuery) 시: 이전 선택 항목 참조 보존.
        // 검색 완료 후 이전 항목이 새 결과에 있으면 원래 선택 항목으로 복원.
        var prevSelected = isSameQuery ? SelectedItem : null;

        // Set only after every early return, so the loading flag is raised only for searches that
        // actually reach the resolver.
        IsLoading = true;
        try
        {
            var results = await _resolver.ResolveAsync(query, ct);
            // A newer keystroke has cancelled this token, so these results are discarded. The
            // finally block then leaves IsLoading for the newer search to clear.
            if (ct.IsCancellationRequested) return;

            // BulkObservableCollection — 결과 일괄 교체
            Results.ReplaceAll(results);
            // The history key is recorded only after Results holds this query's items.
            _lastSearchQuery = queryKey;

            // Restoring matches a new item by the same Data reference or an equal Title. If the
            // earlier selection had Title "Notepad" and a fresh list still contains "Notepad",
            // that item is selected again; otherwise the first result is.
            if (isSameQuery && prevSelected != null)
            {
                // 검색 완료 후 이전 선택 항목 복원 시도 (Data ref 또는 Title 매칭)
                var preserved = Results.FirstOrDefault(r =>
                    ReferenceEquals(r.Data, prevSelected.Data) ||
                    r.Title == prevSelected.Title);
                // 이전 항목 없으면 첫 번째 결과로 fallback
                SelectedItem = preserved ?? Results.FirstOrDefault();
            }
            else
            {
                SelectedItem = Results.FirstOrDefault();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Only logged. Results may already have been cleared above, so a failed search leaves
            // an empty list.
            LogService.Error($"검색 오류: {ex.Message}");
        }
        finally
        {
            if (!ct.IsCancellationRequested)
                IsLoading = false;
        }
    }

    public async Task ExecuteSelectedAsync()
    {
        // 액션 바 모드: Tab 액션 선택 처리
        if (IsActionMode && SelectedItem?.Data is FileActionData fileAction)
        {
            // The action runs first, using the FileActionData taken from the current selection.
            // ExitActionMode then replaces Results and starts a background search of the saved
            // query, and only after that is the window asked to close.
            ExecuteFileAction(fileAction);
            ExitActionMode();
            CloseRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        if (SelectedItem == null) return;

        // Close is requested before the resolver runs, so errors reach the user through
        // NotificationRequested. The full InputText, prefix included, is passed along.
        CloseRequested?.Invoke(this, EventArgs.Empty);

        try
        {
            await _resolver.ExecuteAsync(SelectedItem, InputText, CancellationToken.None);
        }
        catch (Exception ex)
        {
            NotificationRequested?.Invoke(this, $"실행 실패: {ex.Message}");
            LogService.Error($"Execute 오류: {ex.Message}");
        }
    }

    /// <summary>스크린캡처 프리픽스(sc/cap)에서 delay: 항목 → 타이머 선택 단계로 이동</summary>
    public bool ShowDelayTimerItems()
    {
        // Only items with string Data qualify. Data already starting with "delay:" returns false.
        var data = SelectedItem?.Data as string;
        if (data == null || data.StartsWith("delay:")) return false;

        // 현재 프리픽스가 sc/cap인지 확인
        if (!_resolver.RegisteredHandlers.TryGetValue(ActivePrefix ?? "", out var handler))
            return false;
        // Proceeds only when the handler registered for the active prefix is a
        // ScreenCaptureHandler. Without a prefix the lookup uses "".
        if (handler is not ScreenCaptureHandler scHandler)
            return false;

        // The delay items are collected into a list before Results is cleared and refilled one by
        // one.
        var items = scHandler.GetDelayItems(data).ToList();
        Results.Clear();
        foreach (var item in items)
            Results.Add(item);
        SelectedItem = Results.FirstOrDefault();
        return true;
    }

    public void SelectNext()
    {
        if (Results.Count == 0) return;
        // Wraps around. With 5 results and index 4 selected, (4+1)%5 moves to 0. With no
        // selection, -1+1 gives the first item.
        var idx = SelectedItem != null ? Results.IndexOf(SelectedItem) : -1;
        SelectedItem = Results[(idx + 1) % Results.Count];
    }

    public void SelectPrev()
    {
        if (Results.Count == 0) return;
        // With no selection idx starts at 0, so (0-1+5)%5 moves to the last of 5 items. From index
        // 0 it also wraps to the last.
        var idx = SelectedItem != null ? Results.IndexOf(SelectedItem) : 0;
        SelectedItem = Results[(idx - 1 + Results.Count) % Results.Count];
    }

    /// <summary>
    /// 큰 타이핑 뷰 전용 텍스트를 반환합니다.
    /// 현재 선택된 항목에 대해 순수 텍스트만 추출합니다:
    ///   • Data가 문자열인 항목 → Data 문자열
    ///   • 텍스트 클립보드 항목 → 원본 텍스트
    ///   • 기타 앱/파일/URL → Title 텍스트
    /// </summary>
    public string GetLargeTypeText()
    {
        if (SelectedItem == null) return "";

        // Data가 문자열이면 Title 대신 Data에서 순수 텍스트를 추출
        if (SelectedItem.Data is string dataStr && !string.IsNullOrWhiteSpace(dataStr))
        {
            // Whitespace-only string Data skips this branch and falls through to the Title at the
            // end.
            return dataStr;
        }

        // 클립보드 텍스트 항목
        if (SelectedItem.Data is ClipboardEntry clip && clip.IsText)
            return clip.Text;

        // 그 외 (앱, 파일, 폴더 등) → Title 그대로 사용
        return SelectedItem.Title;
    }

    /// <summary>Tab 키 → 선택 항목 액션 메뉴 진입</summary>
    public void EnterActionMode(LauncherItem item)
    {
        // The setting is checked here as well, because CanEnterActionMode checks only the mode and
        // the Data type.
        if (!_settings.Settings.Launcher.EnableActionMode) return;
        if (item.Data is not IndexEntry entry) return;

        _actionSourceItem = item;
        // InputText is left unchanged, so entering action mode starts no search. The saved text is
        // what ExitActionMode searches again.
        _savedQuery = InputText;    // 원래 쿼리 저장
        IsActionMode = true;

        // Environment variables in the indexed path are expanded first. isDir then decides the
        // list: folders get no run-as-admin or properties entries, and the terminal subtitle is
        // the folder itself instead of a file's parent.
        var path = Environment.ExpandEnvironmentVariables(entry.Path);
        bool isDir = Directory.Exists(path);
        var fileName = System.IO.Path.GetFileName(path);

        // 액션 항목 생성 — Data를 FileActionData로 감싸 접두사 로직과 격리
        Results.Clear();

        LauncherItem MakeAction(string title, string subtitle, FileAction action, string symbol, string colorHex)
        {
            var data = new FileActionData(path, action);
            return new LauncherItem(title, subtitle, null, data, Symbol: symbol);
        }

        Results.Add(MakeAction("경로 복사", path, FileAction.CopyPath, "\uE77F", "#8764B8"));
        Results.Add(MakeAction("전체 경로 복사", path, FileAction.CopyFullPath, "\uE77F", "#C55A11"));
        Results.Add(MakeAction("파일 탐색기에서 열기", "Explorer에서 위치 선택됨으로 표시", FileAction.OpenExplorer, "\uE8B7", "#107C10"));
        if (!isDir)
            Results.Add(MakeAction("관리자 권한으로 실행", "UAC 권한 상승 후 실행", FileAction.RunAsAdmin, "\uE72E", "#C50F1F"));
        Results.Add(MakeAction("터미널에서 열기", isDir ? path : (System.IO.Path.GetDirectoryName(path) ?? path), FileAction.OpenTerminal, "\uE756", "#323130"));
        if (!isDir)
            Results.Add(MakeAction("파일 속성 보기", "Windows 속성 대화 상자 열기", FileAction.ShowProperties, "\uE946", "#6B2C91"));
        Results.Add(MakeAction("이름 바꾸기", fileName, FileAction.Rename, "\uE8AC", "#D97706"));
        Results.Add(MakeAction("휴지통으로 삭제", "복구 가능한 삭제  ·  확인 후 실행", FileAction.DeleteToRecycleBin, "\uE74D", "#C50F1F"));

        SelectedItem = Results.FirstOrDefault();
    }

    /// <summary>액션 모드 종료 → 원래 결과 목록으로 복귀</summary>
    public void ExitActionMode()
    {
        // _lastSearchQuery still holds the saved query and Results holds the action items, so
        // SearchAsync treats this as a repeat. The action list stays until ReplaceAll, and
        // selection falls to the first result unless an item matches by Title.
        IsActionMode = false;
        _actionSourceItem = null;
        var saved = _savedQuery;
        _savedQuery = "";
        _ = SearchAsync(saved);
    }

    /// <summary>
    /// Static and synchronous. Clipboard writes go through Dispatcher.Invoke, so they run on the UI
    /// thread whichever thread calls this.
    /// </summary>
    private static void ExecuteFileAction(FileActionData data)
    {
        var path = data.Path;
        switch (data.Action)
        {
            case FileAction.CopyPath:
                Application.Current.Dispatcher.Invoke(() => Clipboard.SetText(path));
                break;

            case FileAction.CopyFullPath:
                Application.Current.Dispatcher.Invoke(() => Clipboard.SetText(path));
                break;

            case FileAction.OpenExplorer:
                // For an existing file, "/select," opens the parent folder with the file
                // highlighted. Anything else is opened as a folder path.
                if (File.Exists(path))
                    Process.Start("explorer.exe", $"/select,\"{path}\"");
                else
                    Process.Start("explorer.exe", $"\"{path}\"");
                break;

            case FileAction.RunAsAdmin:
                try
                {
                    // The "runas" verb requests UAC elevation. A declined prompt surfaces as an
                    // exception, which is only logged.
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "runas" });
                }
                catch (Exception ex) { LogService.Warn($"관리자 실행 취소: {ex.Message}"); }
                break;

            case FileAction.OpenTerminal:
            {
                // A file opens the terminal in its parent folder. Any other path, including one
                // that does not exist, is used as given.
                string dir = File.Exists(path) ? (System.IO.Path.GetDirectoryName(path) ?? path) : path;
                try
                {
                    // If wt.exe cannot be started, this falls back to cmd with /k, which keeps the
                    // window open after cd /d has changed drive and folder.
                    Process.Start("wt.exe", $"-d \"{dir}\"");
                }
                catch
                {
                    try { Process.Start("cmd.exe", $"/k cd /d \"{dir}\""); }
                    catch (Exception ex) { LogService.Warn($"터미널 열기 실패: {ex.Message}"); }
                }
                break;
            }
            case FileAction.DeleteToRecycleBin:
            {
                break;
            }

            case FileAction.Rename:
            {
                break;
            }

            case FileAction.ShowProperties:
            {
                try
                {
                    // Explorer is opened with the item selected first, then the properties verb is
                    // tried. Its failure is ignored, and only a failure to start Explorer is
                    // logged.
                    Process.Start(new ProcessStartInfo("explorer.exe")
                    {
                        Arguments = $"/select,\"{path}\"",
                        UseShellExecute = true
                    });
                    try
                    {
                        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "properties" });
                    }
                    catch { }
                }
                catch (Exception ex) { LogService.Warn($"속성 열기 실패: {ex.Message}"); }
                break;
            }
        }
    }

    // ── 파일 작업 ──────────────────────────────────────

    /// <summary>Ctrl+C: 선택된 파일/폴더의 이름 복사</summary>
    public bool CopySelectedPath()
    {
        // Only the last path segment is copied. For example, C:\a\b.txt gives "b.txt", and a
        // folder path gives its own name.
        if (SelectedItem?.Data is not IndexEntry entry) return false;
        var path = Environment.ExpandEnvironmentVariables(entry.Path);
        var fileName = System.IO.Path.GetFileName(path);
        Application.Current.Dispatcher.Invoke(() => Clipboard.SetText(fileName));
        return true;
    }

    /// <summary>Ctrl+Shift+C: 선택된 파일/폴더의 전체 경로 복사</summary>
    public bool CopySelectedFullPath()
    {
        if (SelectedItem?.Data is not IndexEntry entry) return false;
        var path = Environment.ExpandEnvironmentVariables(entry.Path);
        Application.Current.Dispatcher.Invoke(() => Clipboard.SetText(path));
        return true;
    }

    /// <summary>Ctrl+O: 파일 탐색기에서 파일 위치 선택하며 열기</summary>
    public bool OpenSelectedInExplorer()
    {
        if (SelectedItem?.Data is not IndexEntry entry) return false;
        var path = Environment.ExpandEnvironmentVariables(entry.Path);
        // When the path is neither a file nor a folder, nothing is started, but the method still
        // returns true.
        if (File.Exists(path))
            Process.Start("explorer.exe", $"/select,\"{path}\"");
        else if (Directory.Exists(path))
            Process.Start("explorer.exe", $"\"{path}\"");
        return true;
    }

    /// <summary>Ctrl+Shift+Enter: 선택된 앱을 관리자 권한으로 실행</summary>
    public bool RunSelectedAsAdmin()
    {
        // Returns false both when the selection is not an IndexEntry and when the elevated launch
        // fails or is declined.
        if (SelectedItem?.Data is not IndexEntry entry) return false;
        var path = Environment.ExpandEnvironmentVariables(entry.Path);
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "runas" });
            return true;
        }
        catch (Exception ex) { LogService.Warn($"관리자 실행 취소: {ex.Message}"); }
        return false;
    }

    /// <summary>Ctrl+I: 속성 대화상자 열기 (Windows 시스템 속성 창)</summary>
    public bool ShowSelectedProperties()
    {
        // On a failed properties verb this falls back to Explorer with the item selected. Both
        // paths return true.
        if (SelectedItem?.Data is not IndexEntry entry) return false;
        var path = Environment.ExpandEnvironmentVariables(entry.Path);
        try
        {
            // Windows 속성 대화상자 (Alt+Enter와 동일)
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "properties" });
            return true;
        }
        catch
        {
            // 실패 시 explorer에서 선택 상태로 열기
            Process.Start("explorer.exe", $"/select,\"{path}\"");
            return true;
        }
    }

    /// <summary>Shift+Del: 현재 선택된 최근 항목을 목록에서 제거</summary>
    public bool RemoveSelectedFromRecent()
    {
        // Removes the item from Results only; nothing is persisted here. The same index stays
        // selected where possible: removing index 2 of 3 leaves 2 items, and Math.Min(2, 1)
        // selects index 1.
        if (SelectedItem == null || Results.Count == 0) return false;
        var idx = Results.IndexOf(SelectedItem);
        Results.Remove(SelectedItem);
        if (Results.Count > 0)
            SelectedItem = Results[Math.Min(idx, Results.Count - 1)];
        else
            SelectedItem = null;
        return true;
    }

    /// <summary>Escape 1단계: 입력창 초기화</summary>
    public void ClearInput()
    {
        // Goes through the InputText setter, so pending searches are cancelled and Results is
        // cleared.
        InputText = "";
    }

    /// <summary>Home: 첫 번째 결과로 이동</summary>
    public void SelectFirst()
    {
        if (Results.Count > 0)
            SelectedItem = Results[0];
    }

    /// <summary>End: 마지막 결과로 이동</summary>
    public void SelectLast()
    {
        if (Results.Count > 0)
            SelectedItem = Results[Results.Count - 1];
    }

    /// <summary>Ctrl+D: 즐겨찾기 토글 (추가/제거)</summary>
    public bool? ToggleFavorite()
    {
        // null means the selection is not an IndexEntry or the file work failed. true means added,
        // false means removed.
        if (SelectedItem?.Data is not IndexEntry entry) return null;  // 파일/폴더/앱만
        var path = Environment.ExpandEnvironmentVariables(entry.Path);
        var name = System.IO.Path.GetFileNameWithoutExtension(path);
        // A name that is only an extension, such as ".gitignore", has an empty name without
        // extension, so the full file name is used.
        if (string.IsNullOrWhiteSpace(name)) name = System.IO.Path.GetFileName(path);

        // The favorites file lives under the roaming ApplicationData folder.
        var favFile = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TortaRio", "favorites.json");

        try
        {
            // Case-insensitive property names let files written with "Name" or "name" both load.
            // Indented output keeps the file readable.
            var opts = new System.Text.Json.JsonSerializerOptions { WriteIndented = true, PropertyNameCaseInsensitive = true };
            var list = new List<FavJson>();

            if (File.Exists(favFile))
            {
                var json = File.ReadAllText(favFile);
                // A file containing the JSON literal null deserialises to null and is replaced
                // with an empty list.
                list = System.Text.Json.JsonSerializer.Deserialize<List<FavJson>>(json, opts) ?? new List<FavJson>();
            }

            // 정규화된 경로로 비교 (대소문자 무시)
            var existing = list.FirstOrDefault(f =>
                f.Path.Equals(path, StringComparison.OrdinalIgnoreCase));

            if (existing != null)
            {
                list.Remove(existing);
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(favFile)!);
                System.IO.File.WriteAllText(favFile, System.Text.Json.JsonSerializer.Serialize(list, opts));
                return false;  // 제거됨
            }
            else
            {
                // New favorites go to the front of the list. The folder is created before writing
                // because it may not exist yet.
                list.Insert(0, new FavJson { Name = name, Path = path });
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(favFile)!);
                System.IO.File.WriteAllText(favFile, System.Text.Json.JsonSerializer.Serialize(list, opts));
                return true;   // 추가됨
            }
        }
        catch (Exception ex) { LogService.Warn($"즐겨찾기 토글 실패: {ex.Message}"); }
        return null;
    }

    /// <summary>Ctrl+` : 터미널(Windows Terminal)에서 선택된 경로 또는 홈 폴더 열기</summary>
    public bool OpenSelectedInTerminal()
    {
        // Without an IndexEntry selected, the terminal opens in the user profile folder.
        string dir;
        if (SelectedItem?.Data is IndexEntry entry)
        {
            var path = Environment.ExpandEnvironmentVariables(entry.Path);
            // Any path that is not an existing folder uses its parent. A missing file therefore
            // still opens in its parent directory.
            dir = System.IO.Directory.Exists(path)
                ? path
                : (System.IO.Path.GetDirectoryName(path) ?? path);
        }
        else
        {
            dir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }

        try
        {
            // Windows Terminal (wt.exe) 우선 시도
            Process.Start("wt.exe", $"-d \"{dir}\"");
            return true;
        }
        catch
        {
            try { Process.Start("cmd.exe", $"/k cd /d \"{dir}\""); return true; }
            catch (Exception ex) { LogService.Warn($"터미널 열기 실패: {ex.Message}"); }
            return false;
        }
    }

    /// <summary>cd 프리픽스: 다운로드 폴더로 이동</summary>
    public void NavigateToDownloads()
    {
        var dir = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Downloads");
        // Assigned through InputText, so it runs the same debounced search as typing. The result
        // is "cd <profile>\Downloads".
        InputText = $"cd {dir}";
    }

    // ── 합치기 큐 관리 ────────────────────────────────────────────────────────

    /// <summary>LauncherItem을 합치기 큐에 토글 추가/제거 (ClipboardEntry 텍스트 항목만)</summary>
    public void ToggleMergeItem(LauncherItem? item)
    {
        // Only text clipboard entries are queued. Remove returns false when the entry is absent,
        // which turns the call into a toggle.
        if (item?.Data is not ClipboardEntry entry || !entry.IsText) return;
        if (!_mergeQueue.Remove(entry))
            _mergeQueue.Add(entry);
        OnPropertyChanged(nameof(MergeCount));
        OnPropertyChanged(nameof(ShowMergeHint));
        OnPropertyChanged(nameof(MergeHintText));
    }

    /// <summary>큐에 담긴 클립보드 항목을 줄바꿈으로 합쳐 클립보드에 저장</summary>
    public void ExecuteMerge()
    {
        if (_mergeQueue.Count == 0) return;

        // 큐에 있는 항목 중 현재 Results에서 존재하는 순서대로 정렬
        var merged = Results
            .Where(r => r.Data is ClipboardEntry e && _mergeQueue.Contains(e))
            .Select(r => ((ClipboardEntry)r.Data!).Text)
            .ToList();

        // Results에 없다면 큐에 담긴 항목으로
        if (merged.Count == 0)
            merged = _mergeQueue.Select(e => e.Text).ToList();

        // Entries are joined with "\n" only, not "\r\n".
        var mergedText = string.Join("\n", merged);
        try
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() => Clipboard.SetText(mergedText));
        }
        catch (Exception ex) { LogService.Warn($"병합 클립보드 실패: {ex.Message}"); }

        // The queue is cleared and close is requested even when the clipboard write failed.
        ClearMerge();
        CloseRequested?.Invoke(this, EventArgs.Empty);
        LogService.Info($"클립보드 병합: {merged.Count}개 항목");
    }

    /// <summary>합치기 큐 초기화</summary>
    public void ClearMerge()
    {
        _mergeQueue.Clear();
        OnPropertyChanged(nameof(MergeCount));
        OnPropertyChanged(nameof(ShowMergeHint));
        OnPropertyChanged(nameof(MergeHintText));
    }

    // ── 즐겨찾기 JSON 직렬화용 ──────────────────────────────────────────
    private sealed class FavJson
    {
        /// <summary>
        /// Lower-case JSON names are written. Reading also accepts other casing through
        /// PropertyNameCaseInsensitive.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("path")]
        public string Path { get; set; } = "";
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name when no name is passed.
    /// </summary>
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
