/*
 * Serves an in-launcher help list built from a fixed table of entries that describe commands and
 * keys. Each call copies the table and swaps in the capture command and toggle hotkey from the
 * optional settings. GetItemsAsync turns an empty query into one overview item that carries a
 * sentinel string, and turns any other query into the entries whose category, command, title or
 * description contains it. ExecuteAsync opens a detail window built from the same entries when it
 * sees the sentinel, and otherwise copies the chosen item's example text to the clipboard. Both UI
 * actions run on the application dispatcher.
 */
using System.Windows;
using System.Windows.Media;
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.SDK;
using TortaRio.Views;

namespace TortaRio.Handlers;

/// <summary>
/// "help" 입력 시 사용 가능한 명령어 목록을 런처에서 바로 확인합니다.
///   help          → 전체 기능 창 열기 항목
///   help 스니펫   → "스니펫" 포함 항목만 필터
/// </summary>
public class HelpHandler : IActionHandler
{
    /// <summary>
    /// May be null. GetEntries and ExecuteAsync then fall back to "cap" for the capture command and
    /// "Alt+Space" for the toggle hotkey.
    /// </summary>
    private readonly SettingsService? _settings;

    /// <summary>
    /// The parameter is optional, so the handler can be built without settings and still produce a
    /// complete help table from defaults.
    /// </summary>
    public HelpHandler(SettingsService? settings = null) { _settings = settings; }

    public string Prefix => "help";

    /// <summary>
    /// Because this property is expression-bodied, every read builds a new metadata record.
    /// </summary>
    public PluginMetadata Metadata => new(
        Name: "Help",
        Description: "AX Commander 사용 설명서",
        Version: "1.0",
        Author: "AX");

    // ─────────────────────────────────────────
    // 도움말 데이터
    // 실제 핸들러 동작을 정확히 기술합니다.
    // ─────────────────────────────────────────
    /// <summary>기본 도움말 엔트리 (캡처 예약어·핫키는 설정값으로 대체).</summary>
    private static readonly HelpEntry[] _baseEntries =
    [
        // ── 기본 ────────────────────────────────────────────────────────────
        new("검색",    "",        "앱 · 파일 · 북마크 퍼지 검색",
         "앱 이름, 파일명, 한국어 초성, Chrome·Edge 북마크를 통합 검색",
         "chrome  /  보고서  /  ㅅㄷ (설정)  /  북마크 제목",
         "\uE721", "#0078D4"),
        new("계산",    "=",       "계산기",
         "수식 계산 · 단위 변환 · 실시간 환율",
         "= sqrt(144)  /  = 100 USD to KRW  /  = 15km to miles",
         "\uE8EF", "#4B5EFC"),
        new("검색",    "?",       "웹 검색 (10개 엔진)",
         "?n 네이버 · ?g 구글 · ?y 유튜브 · ?gh 깃허브 · ?d DuckDuckGo · ?w 위키피디아 · ?nw 나무위키 · ?nm 네이버지도 · ?ni 네이버이미지 · ?gi 구글이미지",
         "? 오늘 날씨  /  ?n 뉴스  /  ?g python  /  ?nw 검색어  /  ?y 음악  /  ?gh axios",
         "\uE774", "#006EAF"),
        new("클립보드", "#",     "클립보드 히스토리",
         "복사 이력 검색 & 재사용 · Shift+↑↓로 여러 항목 병합",
         "#  /  # 회의록  /  (Shift+↑↓ 선택 후 Shift+Enter 병합)",
         "\uE81C", "#B7791F"),
        new("클립보드", "$",     "클립보드 텍스트 변환 (12종)",
         "현재 클립보드 내용을 즉시 변환",
         "$json  /  $b64e  /  $upper  /  $url  /  $md5  /  $trim",
         "\uE77F", "#8764B8"),
        new("텍스트",  ";",       "텍스트 스니펫",
         "저장된 템플릿 불러오기 · 변수 치환 지원",
         ";addr  /  ;sig  /  ;greet",
         "\uE70B", "#0F6CBD"),
        new("단축키",  "@",       "URL 단축키",
         "저장해둔 URL을 키워드로 바로 열기",
         "@gh  /  @notion  /  @jira",
         "\uE774", "#0078D4"),
        new("단축키",  "cd",      "폴더 단축키",
         "저장해둔 폴더를 키워드로 바로 열기",
         "cd dl  /  cd work  /  cd desktop",
         "\uE8B7", "#107C10"),
        new("단축키",  ">",       "터미널 명령 실행",
         "PowerShell 명령을 AX Commander에서 직접 실행",
         "> git status  /  > ipconfig  /  > cls",
         "\uE756", "#323130"),
        new("창관리",  "~",       "워크스페이스 저장·복원",
         "현재 창 배치를 스냅샷으로 저장하고 언제든 복원",
         "~save 업무  /  ~restore 업무  /  ~list",
         "\uE8A1", "#C50F1F"),
        new("창관리",  "snap",    "창 분할 레이아웃",
         "창을 화면의 특정 영역에 즉시 스냅",
         "snap left  /  snap right  /  snap tl  /  snap full",
         "\uE8A0", "#B45309"),
        new("창관리",  "cap",     "스크린샷 캡처 (예약어 변경 가능)",
         "영역 선택 · 활성 창 · 스크롤 · 전체 화면. Shift+Enter로 지연 캡처(3/5/10초 타이머). 결과는 클립보드에 복사. 글로벌 단축키(PrintScreen 등)로 바로 캡처 가능. 설정 → 캡처 탭에서 예약어·단축키·스크롤 속도 변경",
         "cap region  /  cap window  /  cap scroll  /  cap screen  /  Shift+Enter → 지연 캡처",
         "\uE722", "#BE185D"),
        new("시스템",  "/",       "시스템 명령",
         "잠금·절전·재시작·종료·타이머·알람",
         "/lock  /  /sleep  /  /shutdown  /  /timer 5m  /  /alarm 14:30",
         "\uE7E8", "#4A4A4A"),
        new("시스템",  "info · *", "시스템 정보",
         "IP · 배터리 · 볼륨 · 가동시간 · CPU · 디스크. `*` 입력으로도 동일하게 사용 가능",
         "info  /  info ip  /  info battery  /  *  /  * ip",
         "\uE7F4", "#5B4E7E"),
        new("알림",    "",         "잠금 해제 사용시간 알림",
         "PC 잠금 해제 시 오늘 누적 사용 시간과 격려 문구·명언 팝업 표시. 설정 → 알림 탭에서 활성화",
         "설정 → 알림 탭: 활성화 토글 / 표시 위치(4방향) / 표시 간격(30분~4시간) / 자동 닫힘(5초~3분)",
         "\uEA8F", "#EA8F00"),
        new("시스템",  "kill",    "프로세스 종료",
         "프로세스 이름으로 검색 후 강제 종료",
         "kill chrome  /  kill node  /  kill teams",
         "\uEA39", "#CC2222"),
        new("시스템",  "media",   "미디어 제어",
         "재생·일시정지·이전·다음·볼륨 조절",
         "media play  /  media next  /  media vol+  /  media mute",
         "\uE768", "#1A6B3C"),
        // ── 개발 도구 ────────────────────────────────────────────────────────
        new("개발",   "json",    "JSON 포맷 · 검증",
         "클립보드의 JSON을 정렬·압축·유효성 검사",
         "json  →  format / minify / validate",
         "\uE930", "#D97706"),
        new("개발",   "encode",  "인코딩 · 해싱",
         "Base64 · URL · HTML · UTF-8 · MD5 · SHA256",
         "encode base64  /  encode url  /  encode sha256",
         "\uE8CB", "#6366F1"),
        new("개발",   "color",   "색상 변환",
         "HEX ↔ RGB ↔ HSL ↔ HSV 변환 및 색상명 지원",
         "color #FF5733  /  color 255,87,51  /  color red",
         "\uE771", "#EC4899"),
        new("개발",   "port",    "포트 · 프로세스 조회",
         "포트 번호로 점유 프로세스 확인",
         "port 3000  /  port 8080  /  port 443",
         "\uE968", "#006699"),
        new("개발",   "env",     "환경변수 조회",
         "시스템 환경변수 검색 및 클립보드 복사",
         "env  /  env PATH  /  env JAVA",
         "\uE8D7", "#0D9488"),
        // ── 앱 편의 ──────────────────────────────────────────────────────────
        new("앱",     "emoji",   "이모지 피커",
         "300개+ 이모지 검색 · Enter로 클립보드 복사",
         "emoji  /  emoji 하트  /  emoji wave  /  emoji 불꽃",
         "\uE76E", "#F59E0B"),
        new("앱",     "recent",  "최근 파일",
         "Windows 최근 파일 목록 검색 & 바로 열기",
         "recent  /  recent 보고서  /  recent xlsx",
         "\uE81C", "#059669"),
        new("앱",     "note",    "빠른 메모",
         "간단한 메모를 저장하고 불러오기",
         "note 내일 회의 10시  /  note",
         "\uE70B", "#7C3AED"),
        new("앱",     "uninstall", "앱 제거",
         "설치된 앱 검색 후 제거",
         "uninstall  /  uninstall kakao  /  uninstall zoom",
         "\uE74D", "#DC2626"),
        // ── v0.4.7 신기능 ────────────────────────────────────────────────────
        new("유틸",    "pick",    "스포이드 색상 추출",
         "화면 아무 곳을 클릭하여 HEX 색상 코드 추출 · 돋보기로 실시간 미리보기 · 결과 반투명 창 5초 표시",
         "pick  →  스포이드 모드 진입  →  클릭으로 색상 추출",
         "\uE771", "#EC4899"),
        new("유틸",    "date",    "날짜 계산 · D-day · 타임스탬프",
         "날짜 가감(+30d), D-day 계산, Unix ↔ 날짜 변환, 요일·ISO 주차 조회",
         "date  /  date +30d  /  date 2026-12-25  /  date 1711584000  /  date unix",
         "\uE787", "#0EA5E9"),
        new("시스템",  "svc",     "서비스 관리",
         "Windows 서비스 검색·시작·중지·재시작 + AX 클립보드 서비스 강제 재시작",
         "svc  /  svc spooler  /  svc restart clipboard",
         "\uE912", "#6366F1"),
        // ── v1.1.1 신기능 ────────────────────────────────────────────────────
        new("유틸",    "pipe",     "클립보드 파이프라인",
         "변환을 > 로 체이닝: 대문자→공백제거→Base64 등 19종 필터 한 번에 적용",
         "pipe upper > trim > b64e  /  pipe sort > unique > number",
         "\uE8C8", "#8B5CF6"),
        new("유틸",    "journal",  "업무 일지 자동 생성",
         "오늘 사용한 앱·명령어·활성 시간을 마크다운 요약으로 자동 생성. 스탠드업/일일 보고에 바로 사용",
         "journal  /  journal 2026-03-25",
         "\uE70B", "#0EA5E9"),
        new("유틸",    "routine",  "루틴 자동화",
         "등록된 루틴(앱·폴더·URL 조합)을 한 번에 순서대로 실행. 출근/퇴근/회의 전 세팅",
         "routine  /  routine morning  /  routine endofday",
         "\uE82F", "#F59E0B"),
        new("유틸",    "batch",    "텍스트 일괄 처리",
         "클립보드 각 줄에 동시 적용: 접두사·접미사·줄번호·정렬·중복제거·따옴표·치환·CSV 변환",
         "batch number  /  batch prefix >>  /  batch sort  /  batch replace A B",
         "\uE8C6", "#10B981"),
        new("유틸",    "diff",     "텍스트/파일 비교",
         "클립보드 최근 2개 텍스트 또는 파일 2개를 줄 단위 비교. 추가·삭제·동일 줄 하이라이트",
         "diff  /  diff C:\\a.txt C:\\b.txt",
         "\uE89A", "#EF4444"),
        new("유틸",    "win",      "윈도우 포커스 스위처",
         "열린 창을 타이틀·프로세스명으로 검색하여 Alt+Tab 없이 즉시 전환",
         "win  /  win chrome  /  win 보고서",
         "\uE8A7", "#6366F1"),
        new("시스템",  "^",        "Windows 실행 명령",
         "Win+R 실행 창과 동일하게 명령어 실행. notepad, calc, cmd, control, mstsc 등 모든 Windows 실행 명령 지원",
         "^ notepad  /  ^ cmd  /  ^ calc  /  ^ control  /  ^ mspaint",
         "\uE7C4", "#E08850"),
        // ── v1.1.2 신기능 ────────────────────────────────────────────────────
        new("유틸",    "stats",   "텍스트 통계 분석",
         "클립보드 텍스트 글자·단어·줄 수, 키워드 빈도, 읽기 시간 추정",
         "stats  /  stats 키워드  (클립보드 텍스트 분석)",
         "\uE8D2", "#6366F1"),
        new("유틸",    "fav",     "즐겨찾기 (파일·폴더)",
         "자주 쓰는 경로를 등록하고 빠르게 열기",
         "fav  /  fav add 보고서 C:\\work\\report.xlsx  /  fav del 보고서",
         "\uE728", "#F59E0B"),
        new("유틸",    "rename",  "파일 일괄 이름변경",
         "폴더 내 파일을 패턴·변수로 일괄 이름변경. {n}순번 {date}날짜 {orig}원본명",
         "rename C:\\work\\*.xlsx 보고서_{n}",
         "\uE8AC", "#8B5CF6"),
        new("유틸",    "monitor", "시스템 리소스 모니터",
         "CPU·메모리·디스크·프로세스 실시간 현황 조회",
         "monitor  /  monitor cpu  /  monitor mem  /  monitor disk",
         "\uE7F4", "#10B981"),
        new("유틸",    "scaffold", "프로젝트 스캐폴딩",
         "내장/사용자 템플릿으로 프로젝트 폴더 구조 일괄 생성",
         "scaffold  /  scaffold webapi  /  scaffold C:\\new-project webapi",
         "\uE8F1", "#0EA5E9"),
        new("키보드", "Alt+Space", "AX Commander 열기 / 닫기",
         "어디서든 AX Commander를 토글",
         "설정 → 핫키에서 변경 가능",
         "\uE946", "#6B7280"),
        new("키보드", "Enter", "실행",
         "선택된 항목 실행",
         "",
         "\uE946", "#6B7280"),
        new("키보드", "Shift+Enter", "Large Type / 병합 실행 / 지연 캡처",
         "텍스트를 전체화면으로 표시 · 클립보드 항목 병합 · 캡처 모드에서는 지연 캡처(3초/5초/10초) 타이머 선택",
         "(#모드) Shift+↑↓ 선택 후 Shift+Enter 병합  /  (cap모드) Shift+Enter → 타이머 선택",
         "\uE946", "#6B7280"),
        new("키보드", "Tab", "자동완성",
         "선택 항목으로 입력 자동완성",
         "",
         "\uE946", "#6B7280"),
        new("키보드", "→  (커서 끝)", "파일 액션 메뉴",
         "앱·파일 선택 후 → 키: 경로복사 · 탐색기 · 관리자 · 터미널",
         "",
         "\uE946", "#6B7280"),
        new("키보드", "Ctrl+,", "설정 열기",
         "TortaRio 설정 창",
         "",
         "\uE946", "#6B7280"),
    ];

    /// <summary>
    /// Returns a per-call copy of the table with the two settings-dependent entries rewritten, so
    /// the static table itself is never changed.
    /// </summary>
    private HelpEntry[] GetEntries()
    {
        // If settings are absent, the capture prefix falls back to "cap".
        var screenPrefix = _settings?.Settings.ScreenCapture.Prefix ?? "cap";
        // A configured prefix that is empty or only spaces is also replaced by "cap", so the entry
        // never shows a blank command.
        if (string.IsNullOrWhiteSpace(screenPrefix)) screenPrefix = "cap";
        // Only a null hotkey is replaced here; any configured string is used as it is.
        var hotkeyStr = _settings?.Settings.Hotkey ?? "Alt+Space";
        // Clone copies only the array. The record elements are shared, but they are immutable, and
        // the loop swaps in new records through `with`.
        var entries = (HelpEntry[])_baseEntries.Clone();
        // Entries are found by exact title text, so the substitution only works while these
        // literals match the titles in the table.
        for (int i = 0; i < entries.Length; i++)
        {
            // With a prefix of "shot", this entry's Command becomes "shot" and its Example starts
            // "shot screen  /  shot window", so searching and copying both reflect the user's
            // choice.
            if (entries[i].Title == "스크린샷 캡처 (예약어 변경 가능)")
                entries[i] = entries[i] with { Command = screenPrefix, Example = $"{screenPrefix} screen  /  {screenPrefix} window  /  {screenPrefix} region  /  {screenPrefix} scroll  /  (설정 → 캡처 탭)" };
            // The toggle-key entry shows the configured hotkey as its command, with a fixed
            // example pointing to where it can be changed.
            if (entries[i].Title == "AX Commander 열기 / 닫기")
                entries[i] = entries[i] with { Command = hotkeyStr, Example = "설정 → 핫키에서 변경 가능" };
        }
        return entries;
    }

    // ─────────────────────────────────────────
    // 목록 반환
    // ─────────────────────────────────────────
    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // The trim makes a query of only spaces take the overview branch below.
        var q = query.Trim();
        // Entries are rebuilt on every query, so a change to the settings shows up on the next
        // keystroke.
        var entries = GetEntries();

        // "help" (쿼리 없음) → 개요/요약 항목
        if (string.IsNullOrEmpty(q))
        {
            // With the current table this gives 41, which includes the two entries whose Command
            // is empty.
            var cmdCount = entries.Count(e => e.Category != "키보드");
            // This counts the six keyboard entries, so the overview reads "총 41개 명령어 · 6개 단축키".
            var kbCount  = entries.Count(e => e.Category == "키보드");
            // The Data value is the sentinel string that ExecuteAsync checks to open the detail
            // window instead of copying text.
            return Task.FromResult<IEnumerable<LauncherItem>>(
            [
                new LauncherItem(
                    Name:        "AX Commander — 전체 기능 목록 보기",
                    Description: $"총 {cmdCount}개 명령어 · {kbCount}개 단축키  ·  Enter → 기능 설명 창 열기",
                    Icon:        null,
                    Data:        "__HELP_OVERVIEW__",
                    Symbol:      "\uE946"),
            ]);
        }

        // The match is a case-insensitive substring test on four fields. Example is not searched,
        // so text that appears only in an example finds nothing. For example, "스니펫" matches only
        // the title "텍스트 스니펫" and yields one item.
        var items = entries
            .Where(e =>
                e.Category.Contains(q, StringComparison.OrdinalIgnoreCase)    ||
                e.Command.Contains(q,  StringComparison.OrdinalIgnoreCase)    ||
                e.Title.Contains(q,    StringComparison.OrdinalIgnoreCase)    ||
                e.Description.Contains(q, StringComparison.OrdinalIgnoreCase))
            .Select(e => new LauncherItem(
                Name:        FormatTitle(e),
                Description: FormatSubtitle(e),
                Icon:        null,
                Data:        e.Example,
                Symbol:      e.Symbol))
            .ToList();

        // This placeholder has null Data, so pressing Enter on it does nothing in ExecuteAsync.
        if (items.Count == 0)
            items.Add(new LauncherItem($"'{q}'에 해당하는 명령어가 없습니다", "help만 입력하면 전체 기능 창을 열 수 있어요", Data: null, Symbol: "\uE946"));

        // The work is synchronous, so the result is wrapped in an already-completed task and the
        // token is not consulted.
        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    // ─────────────────────────────────────────
    // Enter → 예시 클립보드 복사
    // ─────────────────────────────────────────
    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // 개요 항목이면 기능 설명 창을 열고, 그 외에는 예시를 클립보드에 복사
        if (item.Data is string example)
        {
            // Only the overview item carries this exact string. Every other item carries an
            // example text or null.
            if (example == "__HELP_OVERVIEW__")
            {
                // Invoke runs the delegate on the UI thread and waits for it. This is required
                // because the WPF window must be created and shown there.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Entries are fetched again inside the dispatcher call, so the window uses the
                    // settings that apply at the moment Enter is pressed.
                    var all  = GetEntries();
                    // An empty Command, as on the fuzzy-search entry, is displayed as "(퍼지 검색)" in
                    // the window. ColorHex becomes a brush here, and this is the only place it is
                    // used.
                    var models = all.Select(e => new HelpItemModel
                    {
                        Category    = e.Category,
                        Command     = string.IsNullOrEmpty(e.Command) ? "(퍼지 검색)" : e.Command,
                        Title       = e.Title,
                        Description = e.Description,
                        Example     = e.Example,
                        Symbol      = e.Symbol,
                        ColorBrush  = ParseColor(e.ColorHex),
                    });
                    // This uses the same rule as the overview description, so the window and the
                    // list item report the same command count.
                    var totalCmds = all.Count(e => e.Category != "키보드");
                    // The hotkey is read with the same fallback as in GetEntries, and is passed
                    // separately for the window's own display.
                    var hotkeyStr = _settings?.Settings.Hotkey ?? "Alt+Space";
                    var win = new HelpDetailWindow(models, totalCmds, hotkeyStr);
                    // Show is non-modal, so the method returns right after the window opens.
                    win.Show();
                });
                // The copy branch is skipped, so choosing the overview never touches the
                // clipboard.
                return Task.CompletedTask;
            }

            // Keyboard entries such as Enter, Tab and Ctrl+, have empty examples, so choosing them
            // copies nothing.
            if (!string.IsNullOrWhiteSpace(example))
            {
                // The clipboard is set on the UI thread through the dispatcher. Any exception is
                // swallowed, so a failed copy ends silently with a completed task.
                try { Application.Current.Dispatcher.Invoke(() => Clipboard.SetText(example)); }
                catch { }
            }
        }
        // Items whose Data is not a string, including the no-match placeholder, end here without
        // any action.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Turns a hex colour string into a brush for the detail window.
    /// </summary>
    private static SolidColorBrush ParseColor(string hex)
    {
        // ConvertFromString throws on text it cannot parse. In that case the catch returns a gray
        // brush, so one bad table value cannot stop the window from opening.
        try   { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); }
        catch { return new SolidColorBrush(Colors.Gray); }
    }

    /// <summary>
    /// Builds the list title. The "=" entry gives "[계산]  =  —  계산기", and an entry with an empty
    /// command drops that slot, giving "[검색]  —  앱 · 파일 · 북마크 퍼지 검색".
    /// </summary>
    private static string FormatTitle(HelpEntry e) =>
        string.IsNullOrEmpty(e.Command)
            ? $"[{e.Category}]  —  {e.Title}"
            : $"[{e.Category}]  {e.Command}  —  {e.Title}";

    /// <summary>
    /// Builds the list subtitle from the description plus an optional example part.
    /// </summary>
    private static string FormatSubtitle(HelpEntry e)
    {
        // The description always comes first, even when it is empty.
        var parts = new List<string> { e.Description };
        // The "예)" part is added only when an example exists, so keyboard entries with empty
        // examples show only their description.
        if (!string.IsNullOrEmpty(e.Example)) parts.Add($"예)  {e.Example}");
        // With two parts the result is "description   ·   예)  example", and with one part there is
        // no separator.
        return string.Join("   ·   ", parts);
    }

    /// <summary>
    /// A positional record keeps every table entry immutable, which GetEntries depends on when it
    /// replaces elements through `with` on a cloned array. Symbol is used by both the list and the
    /// window; ColorHex is used only by the window.
    /// </summary>
    private record HelpEntry(
        string Category,
        string Command,
        string Title,
        string Description,
        string Example,
        string Symbol,
        string ColorHex);
}
