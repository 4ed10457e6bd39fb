/*
 * Serves the launcher's help prefix from one fixed table of command entries, refreshed on every
 * call with the user's capture keyword and launcher hotkey. GetItemsAsync gives a single overview
 * item when the search text is blank, and otherwise the entries whose category, command, title or
 * description contain that text. ExecuteAsync receives the chosen item's Data string: the overview
 * sentinel opens the detail window built from the same refreshed table, and any other non-blank
 * string is copied to the clipboard. Both window creation and clipboard writes are marshalled onto
 * the WPF dispatcher.
 */
using System.Windows;
using System.Windows.Media;
using TortaRio.SDK;
using TortaRio.Services;
using TortaRio.Themes;
using TortaRio.Views;

using MediaBrush = System.Windows.Media.Brush;
using MediaColor = System.Windows.Media.Color;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaPen = System.Windows.Media.Pen;
using MediaFontStyles = System.Windows.FontStyles;
using MediaFontWeights = System.Windows.FontWeights;
using MediaSize = System.Windows.Size;
using MediaFormattedText = System.Windows.Media.FormattedText;
using MediaBrushConverter = System.Windows.Media.BrushConverter;

namespace TortaRio.Handlers;

/// <summary>
/// "help" 명령: 사용 가능한 모든 명령어·단축키를 AX Commander에서 바로 조회하는 핸들러.
///
/// 사용법:
///   help            → 전체 기능 개요 (총 N개 명령어)
///   help {검색어}   → 키워드로 명령어 필터 (예: help snip → 스니펫 관련 모두)
///
/// 개요 항목 선택(Enter) 시 HelpDetailWindow(상세 뷰)를 열고, 개별 항목 선택 시 예시를 클립보드에 복사.
/// </summary>
public class HelpHandler : IActionHandler
{
    /// <summary>
    /// Optional; when null, every settings read below falls back to the built-in defaults ("cap"
    /// and "Alt+Space").
    /// </summary>
    private readonly Services.SettingsService? _settings;
    public HelpHandler(Services.SettingsService? settings = null) { _settings = settings; }

    /// <summary>
    /// The launcher routes input starting with this prefix here; GetItemsAsync works only with the
    /// text it receives as query.
    /// </summary>
    public string? Prefix => "help";
    /// <summary>
    /// A new metadata record is built on each access.
    /// </summary>
    public PluginMetadata Metadata => new(
        Id:          "Help",
        Name:        "Help",
        Description: "AX Commander 사용 설명서",
        Version:     "1.0",
        Author:      "AX");
    // ── 기능 목록 ──────────────────────────────────────────────────────────────

    private record HelpEntry(
        string Category,
        string Command,
        string Title,
        string Description,
        string Example,
        string Symbol,
        string ColorHex);

    /// <summary>
    /// Returns a per-call copy of _baseEntries with two entries rewritten from current settings, so
    /// a settings change shows up on the next query without touching the static table.
    /// </summary>
    private HelpEntry[] GetEntries()
    {
        // 캡처: 설정값에서 예약어·핫키를 읽어 동적으로 표시
        string cap   = _settings?.Settings.ScreenCapture.Prefix ?? "cap";
        // The ?? only catches a null settings object or prefix; this line also turns an empty or
        // blank configured keyword back into "cap", so the capture entry never shows an empty
        // command.
        if (string.IsNullOrWhiteSpace(cap)) cap = "cap";
        // 핫키 display는 현재 설정에서 읽음
        string hotkey = _settings?.Settings.Hotkey ?? "Alt+Space";

        // _baseEntries 배열에서 캡처 항목·핫키 항목을 현재 설정으로 덮어씌움
        var entries = (HelpEntry[])_baseEntries.Clone();
        // Entries are located by exact Title text, so renaming either of the two titles in
        // _baseEntries silently stops its override.
        for (int i = 0; i < entries.Length; i++)
        {
            // With a configured keyword "ss", Command becomes "ss" and Example becomes "ss screen
            // /  ss window  /  ss region  /  ss scroll  /  (설정 → 캡처 탭)"; the Description keeps the
            // literal word "cap".
            if (entries[i].Title == "스크린샷 캡처 (예약어 변경 가능)")
            {
                // Records are immutable, so `with` builds a replacement placed only in the cloned
                // array; the shared static entry is unchanged.
                entries[i] = entries[i] with
                {
                    Command = cap,
                    Example = $"{cap} screen  /  {cap} window  /  {cap} region  /  {cap} scroll  /  (설정 → 캡처 탭)",
                };
            }
            // Unlike the capture keyword, the hotkey has only the null fallback, so whatever
            // string the settings hold is shown as the command.
            if (entries[i].Title == "AX Commander 열기 / 닫기")
            {
                entries[i] = entries[i] with { Command = hotkey, Example = "설정 → 핫키에서 변경 가능" };
            }
        }
        // Order is preserved, which decides the order of search results and of the detail window's
        // models.
        return entries;
    }

    /// <summary>
    /// Each row is category, command, title, description, example, symbol and colour hex, in that
    /// positional order. Rows with an empty command are shown without a command in search titles
    /// and as "(퍼지 검색)" in the detail window. Rows in category "키보드" are counted as shortcuts
    /// rather than commands. The Example text is what gets copied when a search result is chosen.
    /// </summary>
    private static readonly HelpEntry[] _baseEntries =
    {
        // ── 검색 ──────────────────────────────────────────────
        new("검색", "",     "앱 · 파일 · 북마크 퍼지 검색",
            "앱 이름, 파일명, 한국어 초성, Chrome·Edge 북마크를 통합 검색",
            "chrome  /  보고서  /  ㅅㄷ (설정)  /  북마크 제목",
            "\uE721", "#0078D4"),

        // ── 계산 ──────────────────────────────────────────────
        new("계산", "=",    "계산기",   "수식 계산 · 단위 변환 · 실시간 환율",
            "= sqrt(144)  /  = 100 USD to KRW  /  = 15km to miles",
            "\uE8EF", "#4B5EFC"),

        // ── 웹 검색 ───────────────────────────────────────────
        new("검색", "?",    "웹 검색 (10개 엔진)",
            "?n 네이버 · ?g 구글 · ?y 유튜브 · ?gh 깃허브 · ?d DuckDuckGo · ?w 위키피디아 · ?nw 나무위키 · ?nm 네이버지도 · ?ni 네이버이미지 · ?gi 구글이미지",
            "? 오늘 날씨  /  ?n 뉴스  /  ?g python  /  ?nw 검색어  /  ?y 음악  /  ?gh axios",
            "\uE774", "#006EAF"),

        // ── 클립보드 ──────────────────────────────────────────
        new("클립보드", "#",   "클립보드 히스토리",
            "복사 이력 검색 & 재사용 · Shift+↑↓로 여러 항목 병합",
            "#  /  # 회의록  /  (Shift+↑↓ 선택 후 Shift+Enter 병합)",
            "\uE81C", "#B7791F"),
        new("클립보드", "$",   "클립보드 텍스트 변환 (12종)",
            "현재 클립보드 내용을 즉시 변환",
            "$json  /  $b64e  /  $upper  /  $url  /  $md5  /  $trim",
            "\uE77F", "#8764B8"),

        // ── 텍스트 ────────────────────────────────────────────
        new("텍스트", ";",   "텍스트 스니펫",
            "저장된 템플릿 불러오기 · 변수 치환 지원",
            ";addr  /  ;sig  /  ;greet",
            "\uE70B", "#0F6CBD"),

        // ── 단축키 ────────────────────────────────────────────
        new("단축키", "@",   "URL 단축키",
            "저장해둔 URL을 키워드로 바로 열기",
            "@gh  /  @notion  /  @jira",
            "\uE774", "#0078D4"),
        new("단축키", "cd",  "폴더 단축키",
            "저장해둔 폴더를 키워드로 바로 열기",
            "cd dl  /  cd work  /  cd desktop",
            "\uE8B7", "#107C10"),
        new("단축키", ">",   "터미널 명령 실행",
            "PowerShell 명령을 AX Commander에서 직접 실행",
            "> git status  /  > ipconfig  /  > cls",
            "\uE756", "#323130"),

        // ── 창 관리 ───────────────────────────────────────────
        new("창관리", "~",   "워크스페이스 저장·복원",
            "현재 창 배치를 스냅샷으로 저장하고 언제든 복원",
            "~save 업무  /  ~restore 업무  /  ~list",
            "\uE8A1", "#C50F1F"),
        new("창관리", "snap", "창 분할 레이아웃",
            "창을 화면의 특정 영역에 즉시 스냅",
            "snap left  /  snap right  /  snap tl  /  snap full",
            "\uE8A0", "#B45309"),
        new("창관리", "cap",  "스크린샷 캡처 (예약어 변경 가능)",
            "영역 선택 · 활성 창 · 스크롤 · 전체 화면. Shift+Enter로 지연 캡처(3/5/10초 타이머). 결과는 클립보드에 복사. 글로벌 단축키(PrintScreen 등)로 바로 캡처 가능. 설정 → 캡처 탭에서 예약어·단축키·스크롤 속도 변경",
            "cap region  /  cap window  /  cap scroll  /  cap screen  /  Shift+Enter → 지연 캡처",
            "\uE722", "#BE185D"),

        // ── 시스템 ────────────────────────────────────────────
        new("시스템", "/",   "시스템 명령",
            "잠금·절전·재시작·종료·타이머·알람",
            "/lock  /  /sleep  /  /shutdown  /  /timer 5m  /  /alarm 14:30",
            "\uE7E8", "#4A4A4A"),
        new("시스템", "info · *",  "시스템 정보",
            "IP · 배터리 · 볼륨 · 가동시간 · CPU · 디스크. `*` 입력으로도 동일하게 사용 가능",
            "info  /  info ip  /  info battery  /  *  /  * ip",
            "\uE7F4", "#5B4E7E"),
        new("알림", "",     "잠금 해제 사용시간 알림",
            "PC 잠금 해제 시 오늘 누적 사용 시간과 격려 문구·명언 팝업 표시. 설정 → 알림 탭에서 활성화",
            "설정 → 알림 탭: 활성화 토글 / 표시 위치(4방향) / 표시 간격(30분~4시간) / 자동 닫힘(5초~3분)",
            "\uEA8F", "#EA8F00"),
        new("시스템", "kill",  "프로세스 종료",
            "프로세스 이름으로 검색 후 강제 종료",
            "kill chrome  /  kill node  /  kill teams",
            "\uEA39", "#CC2222"),
        new("시스템", "media", "미디어 제어",
            "재생·일시정지·이전·다음·볼륨 조절",
            "media play  /  media next  /  media vol+  /  media mute",
            "\uE768", "#1A6B3C"),
        new("개발", "json",    "JSON 포맷 · 검증",
            "클립보드의 JSON을 정렬·압축·유효성 검사",
            "json  →  format / minify / validate",
            "\uE930", "#D97706"),
        new("개발", "encode",  "인코딩 · 해싱",
            "Base64 · URL · HTML · UTF-8 · MD5 · SHA256",
            "encode base64  /  encode url  /  encode sha256",
            "\uE8CB", "#6366F1"),
        new("개발", "color",   "색상 변환",
            "HEX ↔ RGB ↔ HSL ↔ HSV 변환 및 색상명 지원",
            "color #FF5733  /  color 255,87,51  /  color red",
            "\uE771", "#EC4899"),
        new("개발", "port",    "포트 · 프로세스 조회",
            "포트 번호로 점유 프로세스 확인",
            "port 3000  /  port 8080  /  port 443",
            "\uE968", "#006699"),
        new("개발", "env",     "환경변수 조회",
            "시스템 환경변수 검색 및 클립보드 복사",
            "env  /  env PATH  /  env JAVA",
            "\uE8D7", "#0D9488"),
        new("앱",   "emoji",   "이모지 피커",
            "300개+ 이모지 검색 · Enter로 클립보드 복사",
            "emoji  /  emoji 하트  /  emoji wave  /  emoji 불꽃",
            "\uE76E", "#F59E0B"),
        new("앱",   "recent",  "최근 파일",
            "Windows 최근 파일 목록 검색 & 바로 열기",
            "recent  /  recent 보고서  /  recent xlsx",
            "\uE81C", "#059669"),
        new("앱",   "note",    "빠른 메모",
            "간단한 메모를 저장하고 불러오기",
            "note 내일 회의 10시  /  note",
            "\uE70B", "#7C3AED"),
        new("앱",   "uninstall", "앱 제거",
            "설치된 앱 검색 후 제거",
            "uninstall  /  uninstall kakao  /  uninstall zoom",
            "\uE74D", "#DC2626"),
        new("유틸",   "pick",   "스포이드 색상 추출",
            "화면 아무 곳을 클릭하여 HEX 색상 코드 추출 · 돋보기로 실시간 미리보기 · 결과 반투명 창 5초 표시",
            "pick  →  스포이드 모드 진입  →  클릭으로 색상 추출",
            "\uE771", "#EC4899"),
        new("유틸",   "date",   "날짜 계산 · D-day · 타임스탬프",
            "날짜 가감(+30d), D-day 계산, Unix ↔ 날짜 변환, 요일·ISO 주차 조회",
            "date  /  date +30d  /  date 2026-12-25  /  date 1711584000  /  date unix",
            "\uE787", "#0EA5E9"),
        new("시스템", "svc",    "서비스 관리",
            "Windows 서비스 검색·시작·중지·재시작 + AX 클립보드 서비스 강제 재시작",
            "svc  /  svc spooler  /  svc restart clipboard",
            "\uE912", "#6366F1"),
        new("유틸",   "pipe",   "클립보드 파이프라인",
            "변환을 > 로 체이닝: 대문자→공백제거→Base64 등 19종 필터 한 번에 적용",
            "pipe upper > trim > b64e  /  pipe sort > unique > number",
            "\uE8C8", "#8B5CF6"),
        new("유틸",  "journal",   "업무 일지 자동 생성",
            "오늘 사용한 앱·명령어·활성 시간을 마크다운 요약으로 자동 생성. 스탠드업/일일 보고에 바로 사용",
            "journal  /  journal 2026-03-25",
            "\uE70B", "#0EA5E9"),
        new("유틸",  "routine",   "루틴 자동화",
            "등록된 루틴(앱·폴더·URL 조합)을 한 번에 순서대로 실행. 출근/퇴근/회의 전 세팅",
            "routine  /  routine morning  /  routine endofday",
            "\uE82F", "#F59E0B"),
        new("유틸",  "batch",     "텍스트 일괄 처리",
            "클립보드 각 줄에 동시 적용: 접두사·접미사·줄번호·정렬·중복제거·따옴표·치환·CSV 변환",
            "batch number  /  batch prefix >>  /  batch sort  /  batch replace A B",
            "\uE8C6", "#10B981"),
        new("유틸",  "diff",      "텍스트/파일 비교",
            "클립보드 최근 2개 텍스트 또는 파일 2개를 줄 단위 비교. 추가·삭제·동일 줄 하이라이트",
            "diff  /  diff C:\\a.txt C:\\b.txt",
            "\uE89A", "#EF4444"),
        new("유틸",  "win",       "윈도우 포커스 스위처",
            "열린 창을 타이틀·프로세스명으로 검색하여 Alt+Tab 없이 즉시 전환",
            "win  /  win chrome  /  win 보고서",
            "\uE8A7", "#6366F1"),
        new("시스템","^",         "Windows 실행 명령",
            "Win+R 실행 창과 동일하게 명령어 실행. notepad, calc, cmd, control, mstsc 등 모든 Windows 실행 명령 지원",
            "^ notepad  /  ^ cmd  /  ^ calc  /  ^ control  /  ^ mspaint",
            "\uE7C4", "#E08850"),
        new("유틸",  "stats",     "텍스트 통계 분석",
            "클립보드 텍스트 글자·단어·줄 수, 키워드 빈도, 읽기 시간 추정",
            "stats  /  stats 키워드  (클립보드 텍스트 분석)",
            "\uE8D2", "#6366F1"),
        new("유틸",  "fav",       "즐겨찾기 (파일·폴더)",
            "자주 쓰는 경로를 등록하고 빠르게 열기",
            "fav  /  fav add 보고서 C:\\work\\report.xlsx  /  fav del 보고서",
            "\uE728", "#F59E0B"),
        new("유틸",  "rename",    "파일 일괄 이름변경",
            "폴더 내 파일을 패턴·변수로 일괄 이름변경. {n}순번 {date}날짜 {orig}원본명",
            "rename C:\\work\\*.xlsx 보고서_{n}",
            "\uE8AC", "#8B5CF6"),
        new("유틸",  "monitor",   "시스템 리소스 모니터",
            "CPU·메모리·디스크·프로세스 실시간 현황 조회",
            "monitor  /  monitor cpu  /  monitor mem  /  monitor disk",
            "\uE7F4", "#10B981"),
        new("유틸",  "scaffold",  "프로젝트 스캐폴딩",
            "내장/사용자 템플릿으로 프로젝트 폴더 구조 일괄 생성",
            "scaffold  /  scaffold webapi  /  scaffold C:\\new-project webapi",
            "\uE8F1", "#0EA5E9"),

        // ── 키보드 ────────────────────────────────────────────
        new("키보드", "Alt+Space",  "AX Commander 열기 / 닫기",
            "어디서든 AX Commander를 토글",
            "설정 → 핫키에서 변경 가능",
            "\uE946", "#6B7280"),
        new("키보드", "Enter",      "실행",
            "선택된 항목 실행",
            "",
            "\uE946", "#6B7280"),
        new("키보드", "Shift+Enter", "Large Type / 병합 실행 / 지연 캡처",
            "텍스트를 전체화면으로 표시 · 클립보드 항목 병합 · 캡처 모드에서는 지연 캡처(3초/5초/10초) 타이머 선택",
            "(#모드) Shift+↑↓ 선택 후 Shift+Enter 병합  /  (cap모드) Shift+Enter → 타이머 선택",
            "\uE946", "#6B7280"),
        new("키보드", "Tab",        "자동완성",
            "선택 항목으로 입력 자동완성",
            "",
            "\uE946", "#6B7280"),
        new("키보드", "→  (커서 끝)", "파일 액션 메뉴",
            "앱·파일 선택 후 → 키: 경로복사 · 탐색기 · 관리자 · 터미널",
            "",
            "\uE946", "#6B7280"),
        new("키보드", "Ctrl+,",    "설정 열기",
            "TortaRio 설정 창",
            "",
            "\uE946", "#6B7280"),
    };

    // ── 조회 ──────────────────────────────────────────────────────────────────

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // Whitespace-only search text trims to empty and so gets the overview item.
        var q = query.Trim();
        // Built fresh per query so the capture and hotkey rows reflect current settings.
        var entries = GetEntries();

        // With no search text the result is always exactly one item, never the full list.
        if (string.IsNullOrEmpty(q))
        {
            // With the table as shown, this gives 41 commands and 6 shortcuts, so the subtitle
            // reads "총 41개 명령어 · 6개 단축키 …". Adding a row in another category raises the first
            // number.
            int total    = entries.Count(e => e.Category != "키보드");
            int keyboard = entries.Count(e => e.Category == "키보드");

            // Data carries the sentinel string that ExecuteAsync compares against to open the
            // detail window instead of copying text; the two literals must stay identical.
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem(
                    Title:        "AX Commander — 전체 기능 목록 보기",
                    Subtitle:    $"총 {total}개 명령어 · {keyboard}개 단축키  ·  Enter → 기능 설명 창 열기",
                    IconPath:       null,
                    Data:        "__HELP_OVERVIEW__",
                    ActionUrl:       null,
                    Symbol: "\uE946"),
            });
        }

        // Matching is a case-insensitive substring test over four fields; Example is not searched.
        // For example, "kill" matches only the process entry through its Command, yielding "[시스템]
        // kill  —  프로세스 종료". Each result's Data is the entry's Example, so selecting it copies
        // that text.
        var filtered = entries
            .Where(e => e.Category.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                        e.Command.Contains(q, StringComparison.OrdinalIgnoreCase)  ||
                        e.Title.Contains(q,   StringComparison.OrdinalIgnoreCase)  ||
                        e.Description.Contains(q, StringComparison.OrdinalIgnoreCase))
            .Select(e => new LauncherItem(
                Title:        FormatTitle(e),
                Subtitle:    FormatSubtitle(e),
                IconPath:       null,
                Data:        e.Example,
                ActionUrl:       null,
                Symbol: e.Symbol))
            .ToList();

        // An empty result is replaced by one informational item so the list is never blank.
        if (filtered.Count == 0)
        {
            // Data is null, so choosing this item makes ExecuteAsync return at its first check and
            // do nothing.
            filtered.Add(new LauncherItem(
                Title:        $"'{q}'에 해당하는 명령어가 없습니다",
                Subtitle:    "help만 입력하면 전체 기능 창을 열 수 있어요",
                IconPath:       null,
                Data:        null,
                ActionUrl:       null,
                Symbol: "\uE946"));
        }

        // Results are already materialized by ToList, so no work is deferred to the caller.
        return Task.FromResult<IEnumerable<LauncherItem>>(filtered);
    }

    // ── 실행 ──────────────────────────────────────────────────────────────────

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Only string Data is acted on; null Data (the no-match item) ends here.
        if (item.Data is not string example) return Task.CompletedTask;

        // 전체 개요 요청 → 상세 창 열기
        if (example == "__HELP_OVERVIEW__")
        {
            // Invoke blocks until the window is created on the UI thread; WPF windows must be
            // created and shown there.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Read again at click time, so the window reflects settings as they are when it
                // opens, not when the overview item was listed.
                var entries = GetEntries();
                // models is a deferred LINQ query; each time the window enumerates it, new model
                // objects and brushes are created.
                var models = entries.Select(e => new HelpItemModel
                {
                    Category    = e.Category,
                    Command     = string.IsNullOrEmpty(e.Command) ? "(퍼지 검색)" : e.Command,
                    Title       = e.Title,
                    Description = e.Description,
                    Example     = e.Example,
                    Symbol      = e.Symbol,
                    ColorBrush  = ParseColor(e.ColorHex),
                });
                // Same fallback as in GetEntries; only null is replaced here.
                string hotkey = _settings?.Settings.Hotkey ?? "Alt+Space";
                // The count uses the same rule as the overview subtitle (all non-"키보드" rows), so
                // both show the same number. Show is non-modal, so ExecuteAsync returns right
                // after.
                new HelpDetailWindow(models, entries.Count(e => e.Category != "키보드"), hotkey).Show();
            });
            // Returning here keeps the sentinel string from also being copied to the clipboard.
            return Task.CompletedTask;
        }

        // 예시가 있으면 클립보드에 복사
        if (!string.IsNullOrWhiteSpace(example))
        {
            // Clipboard access goes through the UI thread. Any exception, such as the clipboard
            // being held by another process, is reported in a notice, and the clipboard stays
            // unchanged. Entries with an empty Example (most keyboard rows) skip the
            // copy entirely.
            try { Application.Current.Dispatcher.Invoke(() => Clipboard.SetText(example)); }
            catch (Exception) { NotificationService.Notify("Help", "클립보드에 복사하지 못했습니다."); }
        }

        // The method always completes synchronously; no work is awaited.
        return Task.CompletedTask;
    }

    // ── 헬퍼 ──────────────────────────────────────────────────────────────────

    private static SolidColorBrush ParseColor(string hex)
    {
        // ColorConverter accepts the "#RRGGBB" strings used in the table.
        try
        {
            // The converter returns object, so the unboxing cast is needed before building the
            // brush.
            var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
            return new SolidColorBrush(color);
        }
        catch (Exception) { return new SolidColorBrush(System.Windows.Media.Colors.Gray); }
    }

    /// <summary>
    /// Builds the search-result title: "[category]  command  —  title", dropping the command when
    /// it is empty, e.g. "[검색]  —  앱 · 파일 · 북마크 퍼지 검색".
    /// </summary>
    private static string FormatTitle(HelpEntry e)
    {
        string prefix = string.IsNullOrEmpty(e.Command) ? $"[{e.Category}]" : $"[{e.Category}]  {e.Command}";
        return $"{prefix}  —  {e.Title}";
    }

    /// <summary>
    /// Builds the search-result subtitle: the description, then the example marked "예)" when there
    /// is one, joined by a spaced dot.
    /// </summary>
    private static string FormatSubtitle(HelpEntry e)
    {
        var parts = new List<string> { e.Description };
        // For the "Enter" row the example is empty, so the subtitle is just "선택된 항목 실행" with no
        // separator.
        if (!string.IsNullOrEmpty(e.Example))
            parts.Add($"예)  {e.Example}");
        // Join leaves a single part untouched, so no trailing separator appears.
        return string.Join("   ·   ", parts);
    }
}
