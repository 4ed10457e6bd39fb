/*
 * Answers the launcher's "key" queries from a fixed, in-memory table of keyboard shortcuts grouped
 * by application tag. GetItemsAsync picks one of three modes: an empty query shows help plus one
 * row per app, a query whose first word is an app alias lists that app's shortcuts, and anything
 * else is a case-insensitive substring search over key text and descriptions. Each shortcut row
 * carries a ("copy", keys) tuple. ExecuteAsync acts only on that tuple, putting the key text on
 * the clipboard and raising a notification. Header, help and overview rows carry no data, so
 * executing them does nothing here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// 키보드 단축키 참조 핸들러.
/// key &lt;앱&gt;  →  앱별 단축키 목록, key &lt;키워드&gt;  →  검색
/// </summary>
public class KeyHandler : IActionHandler
{
    public string Prefix => "key";

    /// <summary>
    /// The expression body builds a new PluginMetadata record on every read, so callers get equal
    /// but separate instances.
    /// </summary>
    public PluginMetadata Metadata => new(
        Id:          "Key",
        Name:        "Key",
        Description: "키보드 단축키 참조 사전 — Windows·VS Code·Chrome·Vim·Excel",
        Version:     "1.0",
        Author:      "Dev Team");

    /// <summary>
    /// Works synchronously and hands back an already completed task. Category mode returns early
    /// from inside the alias loop. Only when no alias matches does control fall through to the
    /// search branch.
    /// </summary>
    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // Trimming first means "  vim " and "vim" take the same path. The later split relies on q
        // having no leading or trailing spaces.
        var q = query.Trim();

        // A query of only spaces or tabs becomes empty here and gets the help screen instead of a
        // search for nothing.
        if (string.IsNullOrWhiteSpace(q))
        {
            // The help row has null data, so ExecuteAsync ignores it when chosen. The subtitle
            // lists the primary command words, which are the catMap keys.
            var helpItems = new List<LauncherItem>
            {
                new("키보드 단축키 참조 사전",
                    "key win / vscode / chrome / vim / excel / terminal / word / ppt / teams / outlook  /  key <키워드 검색>",
                    null, null, null, "\uE92E")
            };
            // Appends ten "key <app>" rows with live entry counts beneath the help row.
            AddAppOverview(helpItems);
            return Task.FromResult<IEnumerable<LauncherItem>>(helpItems);
        }

        // RemoveEmptyEntries collapses runs of spaces, so "ctrl   +  d" splits into three words.
        // parts[0] always exists because q holds at least one non-whitespace character after the
        // check above.
        var parts = q.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        // Only the first word selects a category. "key vim save" therefore lists every vim entry
        // and does not search for "save". Lowercasing leaves the Hangul aliases unchanged.
        var cat = parts[0].ToLowerInvariant();

        // Each key doubles as the App tag used in All and as one of its own aliases. No alias
        // appears under two keys, so at most one category can match a query. The dictionary is
        // rebuilt on every call.
        var catMap = new Dictionary<string, string[]>
        {
            ["win"]      = ["win", "windows"],
            ["vscode"]   = ["vscode", "code", "vs"],
            ["chrome"]   = ["chrome", "edge", "browser"],
            ["vim"]      = ["vim", "vi", "neovim"],
            ["excel"]    = ["excel", "spreadsheet"],
            ["terminal"] = ["terminal", "wt"],
            ["word"]     = ["word", "워드"],
            ["ppt"]      = ["ppt", "powerpoint", "파워포인트", "프레젠테이션"],
            ["teams"]    = ["teams", "팀즈"],
            ["outlook"]  = ["outlook", "아웃룩", "mail"],
        };

        // Because the aliases never overlap, enumeration order cannot change which category wins.
        foreach (var (appCat, aliases) in catMap)
        {
            // Array Contains is an exact, case-sensitive comparison. This only works because cat
            // was lowercased and every alias is written in lowercase. Example: "Code" becomes
            // "code", which matches the vscode aliases, while "cod" matches nothing and falls
            // through to search.
            if (!aliases.Contains(cat)) continue;
            // Where keeps the declaration order of All, so rows appear in the same order as the
            // table below.
            var results = All.Where(s => s.App == appCat).ToList();
            // Turns the tag into a readable heading. The discard arm returns the raw tag, so a key
            // added to catMap without a label here still gets a heading.
            var appLabel = appCat switch
            {
                "win"      => "Windows",
                "vscode"   => "VS Code",
                "chrome"   => "Chrome / Edge",
                "vim"      => "Vim",
                "excel"    => "Excel",
                "terminal" => "Windows Terminal",
                "word"     => "Word",
                "ppt"      => "PowerPoint",
                "teams"    => "Teams",
                "outlook"  => "Outlook",
                _          => appCat,
            };
            // The count header row has an empty subtitle and no data. Example: "key ppt" gives
            // "PowerPoint 단축키  18개" above eighteen shortcut rows.
            var items = new List<LauncherItem>
            {
                new($"{appLabel} 단축키  {results.Count}개", "", null, null, null, "\uE92E")
            };
            foreach (var s in results)
            {
                // Title is the key combination and subtitle the description. The ("copy", Keys)
                // tuple is exactly the shape ExecuteAsync pattern-matches, so the copied text is
                // Keys verbatim, including alternatives such as "Ctrl + Z / Y".
                items.Add(new LauncherItem(
                    s.Keys,
                    s.Description,
                    null,
                    new System.ValueTuple<string, string>("copy", s.Keys),
                    null,
                    "\uE92E"));
            }
            // Returning here stops the loop, so the search below runs only when the first word
            // names no category.
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 검색 모드
        var keyword = string.Join(" ", parts);
        // The keyword is the words rejoined with single spaces, so matching is literal after that
        // normalisation. Example: "ctrl + d" matches "Ctrl + D" and "Win + Ctrl + D", but "ctrl d"
        // matches neither because the key text contains " + ".
        var matched = All.Where(s =>
            s.Keys.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
            s.Description.Contains(keyword, StringComparison.OrdinalIgnoreCase)).ToList();

        // The list is built differently for hits and misses. Only a miss appends the app overview.
        var resultItems = new List<LauncherItem>();
        if (matched.Count > 0)
        {
            // Header row with the echoed keyword and hit count. It has no data, so selecting it
            // copies nothing.
            resultItems.Add(new LauncherItem($"'{keyword}' 검색 결과: {matched.Count}개", "", null, null, null, "\uE92E"));
            foreach (var s in matched)
            {
                // Search results mix apps, so each description gets the uppercased raw tag
                // ("VSCODE", "PPT") rather than the friendly label used in category mode.
                var catLabel = s.App.ToUpperInvariant();
                // Same copy payload as category mode. Identical keys listed under several apps,
                // such as F2, show up as separate rows that differ only by tag.
                resultItems.Add(new LauncherItem(
                    s.Keys,
                    $"[{catLabel}]  {s.Description}",
                    null,
                    new System.ValueTuple<string, string>("copy", s.Keys),
                    null,
                    "\uE92E"));
            }
        }
        else
        {
            // The no-result row uses a different icon glyph from every other row and repeats the
            // command list as a hint.
            resultItems.Add(new LauncherItem(
                $"'{keyword}' 결과 없음",
                "key win / vscode / chrome / vim / excel / terminal / word / ppt / teams / outlook",
                null, null, null, "\uE783"));
            // After a miss the per-app rows follow, giving the user somewhere to go next.
            AddAppOverview(resultItems);
        }
        return Task.FromResult<IEnumerable<LauncherItem>>(resultItems);
    }

    /// <summary>
    /// Acts only when Data is any two-element tuple whose first item is the string "copy" and whose
    /// second is a string. ValueTuple&lt;string,string&gt; implements ITuple, so rows built in
    /// GetItemsAsync qualify. Null or other data falls straight through to the completed task.
    /// </summary>
    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // 단축키 키 조합 복사 기능
        if (item.Data is System.Runtime.CompilerServices.ITuple { Length: 2 } t
            && t[0] is string action && action == "copy"
            && t[1] is string text)
        {
            try
            {
                // WPF clipboard calls must run on the UI thread. Dispatcher.Invoke marshals the
                // call and blocks until it finishes, so the success notice never fires before the
                // text is actually set.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    System.Windows.Clipboard.SetText(text));
                // Reached only if SetText returned without throwing.
                NotificationService.Notify("Key", "클립보드에 복사했습니다.");
            }
            catch
            {
                // The bare catch handles any exception from the dispatcher or the clipboard. It
                // reports failure instead of letting the exception escape ExecuteAsync. A null
                // Application.Current would also end up here, as a NullReferenceException.
                NotificationService.Notify("Key", "클립보드에 복사하지 못했습니다. 다시 시도하세요.");
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Adds one row per app in a fixed order, counting entries by scanning All once per app. That
    /// is ten passes per call, which is cheap at this table size. Titles read "key &lt;tag&gt;" to
    /// show the command to type. The rows have no data, so choosing one does not navigate anywhere
    /// here.
    /// </summary>
    private static void AddAppOverview(List<LauncherItem> items)
    {
        var apps = new[]
        {
            ("win", "Windows 단축키", All.Count(s => s.App == "win")),
            ("vscode", "VS Code 단축키", All.Count(s => s.App == "vscode")),
            ("chrome", "Chrome / Edge 단축키", All.Count(s => s.App == "chrome")),
            ("vim", "Vim 명령", All.Count(s => s.App == "vim")),
            ("excel", "Excel 단축키", All.Count(s => s.App == "excel")),
            ("terminal", "Windows Terminal 단축키", All.Count(s => s.App == "terminal")),
            ("word", "Word 단축키", All.Count(s => s.App == "word")),
            ("ppt", "PowerPoint 단축키", All.Count(s => s.App == "ppt")),
            ("teams", "Teams 단축키", All.Count(s => s.App == "teams")),
            ("outlook", "Outlook 단축키", All.Count(s => s.App == "outlook")),
        };
        foreach (var (cmd, label, count) in apps)
            items.Add(new LauncherItem($"key {cmd}", $"{label}  ({count}개)", null, null, null, "\uE92E"));
    }

    /// <summary>
    /// Keys serves both as the displayed title and as the clipboard text. App must be one of the
    /// catMap keys, otherwise the entry never appears in a category listing or an overview count
    /// and is reachable only through search.
    /// </summary>
    private record Shortcut(string Keys, string Description, string App);

    /// <summary>
    /// Static, read-only table shared by all calls. Its order is the display order in both category
    /// and search results. Keys is free text, not a parsed chord, so search works on the literal
    /// spelling, arrows and slashes included.
    /// </summary>
    private static readonly Shortcut[] All =
    [
        // Windows
        new("Win + D",              "바탕화면 보기/복원",     "win"),
        new("Win + E",              "파일 탐색기 열기",       "win"),
        new("Win + L",              "PC 잠금",                "win"),
        new("Win + R",              "실행 대화상자",          "win"),
        new("Win + S",              "Windows 검색",           "win"),
        new("Win + V",              "클립보드 히스토리",      "win"),
        new("Win + X",              "빠른 링크 메뉴 (전원 메뉴)", "win"),
        new("Win + Tab",            "작업 보기(가상 데스크톱)", "win"),
        new("Win + Ctrl + D",       "새 가상 데스크톱 추가",  "win"),
        new("Win + Ctrl + →/←",     "가상 데스크톱 전환",    "win"),
        new("Win + ↑",              "창 최대화",              "win"),
        new("Win + ↓",              "창 최소화/복원",         "win"),
        new("Win + ←/→",            "창 좌/우 절반 스냅",    "win"),
        new("Win + Shift + S",      "화면 부분 캡처 (Snipping Tool)", "win"),
        new("Alt + Tab",            "실행 중인 앱 전환",      "win"),
        new("Alt + F4",             "현재 창 닫기",           "win"),
        new("Ctrl + Shift + Esc",   "작업 관리자 직접 열기",  "win"),
        new("Ctrl + Alt + Del",     "보안 옵션 화면",         "win"),
        new("F2",                   "선택 항목 이름 변경",    "win"),
        new("F5",                   "새로고침",               "win"),
        new("F11",                  "전체화면 토글",          "win"),
        new("Win + . (점)",         "이모지 피커",            "win"),
        new("Win + P",              "프로젝션 모드 선택 (다중 모니터)", "win"),
        new("Win + I",              "Windows 설정",           "win"),
        new("PrtSc",                "전체 화면 캡처 → 클립보드", "win"),
        new("Alt + PrtSc",          "현재 창 캡처 → 클립보드", "win"),
        
        // VS Code
        new("Ctrl + P",             "파일 빠른 열기",         "vscode"),
        new("Ctrl + Shift + P",     "명령 팔레트",            "vscode"),
        new("Ctrl + `",             "통합 터미널 열기/닫기",  "vscode"),
        new("Ctrl + B",             "사이드바 토글",          "vscode"),
        new("Ctrl + J",             "패널 토글(터미널·출력)", "vscode"),
        new("Ctrl + F",             "파일 내 찾기",           "vscode"),
        new("Ctrl + H",             "파일 내 찾아 바꾸기",    "vscode"),
        new("Ctrl + Shift + F",     "전체 검색",              "vscode"),
        new("Ctrl + Shift + H",     "전체 찾아 바꾸기",       "vscode"),
        new("Ctrl + G",             "줄 이동",                "vscode"),
        new("Ctrl + /",             "줄 주석 토글",           "vscode"),
        new("Alt + ↑/↓",            "현재 줄 위/아래 이동",   "vscode"),
        new("Alt + Shift + ↑/↓",    "현재 줄 위/아래 복사",   "vscode"),
        new("Ctrl + D",             "다음 동일 단어 선택",    "vscode"),
        new("Ctrl + Shift + L",     "동일 단어 모두 선택",    "vscode"),
        new("Ctrl + Shift + K",     "현재 줄 삭제",           "vscode"),
        new("Ctrl + Enter",         "아래에 새 줄 추가",      "vscode"),
        new("Ctrl + Shift + Enter", "위에 새 줄 추가",        "vscode"),
        new("F12",                  "정의로 이동",            "vscode"),
        new("Alt + F12",            "정의 미리보기",          "vscode"),
        new("Shift + F12",          "모든 참조 찾기",         "vscode"),
        new("F2",                   "기호 이름 변경(리팩터링)","vscode"),
        new("Ctrl + .",             "빠른 수정 (Quick Fix)",  "vscode"),
        new("Ctrl + K Ctrl + F",    "선택 영역 포맷",         "vscode"),
        new("Shift + Alt + F",      "전체 파일 포맷",         "vscode"),
        new("Ctrl + Z / Y",         "실행 취소 / 다시 실행",  "vscode"),
        new("Ctrl + W",             "현재 탭 닫기",           "vscode"),
        new("Ctrl + Tab",           "에디터 탭 전환",         "vscode"),
        new("Ctrl + \\",            "에디터 분할",            "vscode"),
        new("Ctrl + 1/2/3",         "에디터 그룹 포커스",     "vscode"),

        // Chrome
        new("Ctrl + T",             "새 탭 열기",             "chrome"),
        new("Ctrl + W",             "현재 탭 닫기",           "chrome"),
        new("Ctrl + Shift + T",     "닫은 탭 다시 열기",      "chrome"),
        new("Ctrl + Tab",           "다음 탭으로 이동",       "chrome"),
        new("Ctrl + Shift + Tab",   "이전 탭으로 이동",       "chrome"),
        new("Ctrl + 1~8",           "번호로 탭 이동",         "chrome"),
        new("Ctrl + L",             "주소창 포커스",          "chrome"),
        new("Ctrl + D",             "현재 페이지 북마크",     "chrome"),
        new("Ctrl + F",             "페이지 내 찾기",         "chrome"),
        new("Ctrl + H",             "방문 기록",              "chrome"),
        new("Ctrl + J",             "다운로드 목록",          "chrome"),
        new("Ctrl + Shift + J",     "개발자 도구 콘솔",       "chrome"),
        new("F12",                  "개발자 도구 토글",       "chrome"),
        new("F5 / Ctrl + R",        "페이지 새로고침",       "chrome"),
        new("Ctrl + Shift + R",     "캐시 무시 새로고침",     "chrome"),
        new("Ctrl + +/-",           "페이지 확대/축소",      "chrome"),
        new("Ctrl + 0",             "확대/축소 기본값 복원",   "chrome"),
        new("Alt + ← / →",          "뒤로/앞으로",           "chrome"),
        new("Ctrl + N",             "새 창 열기",            "chrome"),
        new("Ctrl + Shift + N",     "시크릿 창",             "chrome"),
        new("Ctrl + Shift + B",     "북마크 바 토글",         "chrome"),
        new("Ctrl + U",             "페이지 소스 보기",      "chrome"),

        // Vim
        new("i",                    "삽입 모드 진입",         "vim"),
        new("Esc",                  "노멀 모드로 복귀",      "vim"),
        new(":w",                   "저장",                  "vim"),
        new(":q",                   "종료",                  "vim"),
        new(":wq / :x",             "저장 후 종료",          "vim"),
        new(":q!",                  "저장 없이 강제 종료",    "vim"),
        new("h/j/k/l",              "좌/하/상/우 이동",      "vim"),
        new("w / b",                "단어 앞/뒤로 이동",      "vim"),
        new("gg / G",               "파일 처음 / 끝으로 이동","vim"),
        new("0 / $",                "줄 처음 / 끝으로 이동",  "vim"),
        new("dd",                    "현재 줄 삭제",           "vim"),
        new("yy",                    "현재 줄 복사(yank)",    "vim"),
        new("p / P",                 "붙여넣기 (다음/현재 위치)", "vim"),
        new("u / Ctrl + R",          "실행 취소 / 다시 실행",  "vim"),
        new("/keyword",              "앞으로 검색",             "vim"),
        new("n / N",                 "다음/이전 검색 결과",    "vim"),
        new(":%s/old/new/g",         "전체 치환",              "vim"),
        new("v / V",                 "비주얼 모드 (문자/줄)",  "vim"),
        new("Ctrl + V",              "비주얼 블록 모드",       "vim"),
        new(":split / :vsplit",      "수평/수직 창 분할",      "vim"),
        new("Ctrl + W + W",          "다음 창으로 포커스 이동","vim"),
        new(":noh",                  "검색 하이라이트 제거",   "vim"),
        new(">>  / <<",              "들여쓰기 추가/제거",    "vim"),

        // Excel
        new("Ctrl + Arrow",          "데이터 끝으로 이동",     "excel"),
        new("Ctrl + Shift + Arrow",  "데이터 끝까지 선택",     "excel"),
        new("Ctrl + Home / End", "셀 A1 / 마지막 셀로 이동", "excel"),
        new("Ctrl + Space",          "열 전체 선택",           "excel"),
        new("Shift + Space",         "행 전체 선택",           "excel"),
        new("Ctrl + Shift + +",         "행/열 삽입",             "excel"),
        new("Ctrl + -",          "행/열 삭제",             "excel"),
        new("Ctrl + D",              "아래로 채우기",          "excel"),
        new("Ctrl + R",              "오른쪽으로 채우기",      "excel"),
        new("Alt + =",               "SUM 자동 합계",          "excel"),
        new("F4",                    "참조 절대/상대 전환 ($)", "excel"),
        new("Ctrl + 1",              "셀 서식 창",             "excel"),
        new("Ctrl + ;",              "현재 날짜 입력",         "excel"),
        new("Ctrl + Shift + ;",      "현재 시간 입력",         "excel"),
        new("F2",                    "셀 편집 모드",           "excel"),
        new("Alt + Enter",           "셀 내 줄바꿈",           "excel"),
        new("Ctrl + Z / Y",          "실행 취소 / 다시 실행",  "excel"),
        new("Ctrl + F",              "찾기",                   "excel"),
        new("Ctrl + H",              "찾아 바꾸기",            "excel"),
        new("Ctrl + Shift + L",      "필터 자동 설정 토글",    "excel"),

        // Windows Terminal
        new("Ctrl + Shift + T",      "새 탭 열기",             "terminal"),
        new("Ctrl + Shift + W",      "탭 닫기",                "terminal"),
        new("Ctrl + Tab",            "다음 탭 이동",           "terminal"),
        new("Ctrl + Shift + 1~9",    "번호 탭으로 이동",       "terminal"),
        new("Ctrl + Shift + D",      "창 복제",                "terminal"),
        new("Alt + Shift + D",       "창 분할 (자동 방향)",    "terminal"),
        new("Alt + Shift + +",       "수평 분할",              "terminal"),
        new("Alt + Shift + -",       "수직 분할",              "terminal"),
        new("Alt + Arrow",           "분할된 창 간 포커스 이동", "terminal"),
        new("Ctrl + +/-",            "폰트 크기 변경",         "terminal"),
        new("Ctrl + F",              "터미널 내 텍스트 검색",  "terminal"),
        new("Ctrl + Shift + P",      "명령 팔레트",            "terminal"),
        new("Ctrl + Shift + F",      "전체 화면 토글",         "terminal"),

        // Word
        new("Ctrl + B",              "굵게",                      "word"),
        new("Ctrl + I",              "기울임꼴",                  "word"),
        new("Ctrl + U",              "밑줄",                      "word"),
        new("Ctrl + Z",              "실행 취소",                  "word"),
        new("Ctrl + Y",              "다시 실행",                  "word"),
        new("Ctrl + S",              "저장",                        "word"),
        new("Ctrl + P",              "인쇄",                        "word"),
        new("Ctrl + F",              "찾기",                        "word"),
        new("Ctrl + H",              "찾아 바꾸기",                 "word"),
        new("Ctrl + A",              "전체 선택",                  "word"),
        new("Ctrl + C / X / V",      "복사 / 잘라내기 / 붙여넣기", "word"),
        new("Ctrl + K",              "하이퍼링크 삽입",              "word"),
        new("Ctrl + Enter",          "페이지 나누기 삽입",          "word"),
        new("Alt + Shift + D",       "현재 날짜 삽입",              "word"),
        new("Ctrl + Shift + >/<",    "글꼴 크기 늘리기/줄이기",     "word"),
        new("Ctrl + ]  / [",         "글꼴 크기 +1 / -1",           "word"),
        new("Ctrl + L/E/R/J",        "왼쪽/가운데/오른쪽/양쪽 정렬","word"),
        new("Ctrl + 1 / 2 / 5",      "줄 간격 1 / 2 / 1.5배",      "word"),
        new("Ctrl + Alt + 1/2/3",    "제목1 / 제목2 / 제목3 스타일","word"),
        new("Ctrl + Shift + N",      "기본 스타일 적용",            "word"),
        new("F7",                    "맞춤법 및 문법 검사",         "word"),
        new("Ctrl + Shift + C",      "서식 복사",                   "word"),
        new("Ctrl + Shift + V",      "서식 붙여넣기",               "word"),
        new("Shift + F3",            "대/소문자 전환",              "word"),
        new("Ctrl + Home / End",     "문서 처음 / 끝으로 이동",    "word"),

        // PowerPoint
        new("F5",                  "처음부터 슬라이드 쇼 시작",   "ppt"),
        new("Shift + F5",          "현재 슬라이드부터 시작",      "ppt"),
        new("Esc",                 "슬라이드 쇼 종료",            "ppt"),
        new("B",                   "슬라이드 쇼 중 화면 검정",    "ppt"),
        new("W",                   "슬라이드 쇼 중 화면 흰색",    "ppt"),
        new("Ctrl + M",            "새 슬라이드 삽입",            "ppt"),
        new("Ctrl + D",            "슬라이드 복제",               "ppt"),
        new("Ctrl + Z / Y",        "실행 취소 / 다시 실행",      "ppt"),
        new("Ctrl + S",            "저장",                        "ppt"),
        new("Ctrl + G",            "개체 그룹화",                 "ppt"),
        new("Ctrl + Shift + G",    "그룹 해제",                   "ppt"),
        new("Tab",                 "다음 개체로 포커스 이동",    "ppt"),
        new("Shift + Tab",         "이전 개체로 포커스 이동",    "ppt"),
        new("Ctrl + A",            "모든 개체 선택",              "ppt"),
        new("Alt + Shift + ←/→",   "슬라이드 내 개체 정렬 (왼쪽/오른쪽)", "ppt"),
        new("Ctrl + Shift + >/<",  "글꼴 크기 늘리기/줄이기",     "ppt"),
        new("Arrow Keys",          "슬라이드 쇼 중 다음/이전",    "ppt"),
        new("숫자 + Enter",       "슬라이드 쇼 중 특정 슬라이드로 이동", "ppt"),

        // Microsoft Teams
        new("Ctrl + E",            "검색창 포커스",               "teams"),
        new("Ctrl + /",            "명령 팔레트 열기",            "teams"),
        new("Ctrl + N",            "새 채팅 시작",                "teams"),
        new("Ctrl + Shift + M",    "오디오 뮤트 토글",            "teams"),
        new("Ctrl + Shift + O",    "비디오 카메라 토글",          "teams"),
        new("Ctrl + Shift + H",    "회의 종료",                  "teams"),
        new("Ctrl + Shift + K",    "손 들기/내리기",              "teams"),
        new("Ctrl + Shift + B",    "배경 흐림 토글",              "teams"),
        new("Ctrl + Shift + F",    "전체 화면 토글",              "teams"),
        new("Ctrl + Shift + A",    "팀 활동 피드 열기",           "teams"),
        new("Ctrl + 1",            "활동 탭",                     "teams"),
        new("Ctrl + 2",            "채팅 탭",                     "teams"),
        new("Ctrl + 3",            "팀 탭",                       "teams"),
        new("Ctrl + 4",            "캘린더 탭",                  "teams"),
        new("Ctrl + 5",            "통화 탭",                     "teams"),
        new("Alt + ↑/↓",           "채널 목록 위/아래 이동",      "teams"),
        new("Ctrl + R",            "메시지에 답장",               "teams"),
        new("Enter",               "회의 참가 (알림에서)",       "teams"),

        // Microsoft Outlook
        new("Ctrl + N",            "새 이메일 작성",              "outlook"),
        new("Ctrl + R",            "답장",                        "outlook"),
        new("Ctrl + Shift + R",    "전체 답장",                  "outlook"),
        new("Ctrl + F",            "이메일 전달",                 "outlook"),
        new("Ctrl + Enter",        "이메일 전송",                 "outlook"),
        new("Ctrl + S",            "초안 저장",                   "outlook"),
        new("Delete",              "이메일 삭제",                 "outlook"),
        new("Ctrl + Z",            "실행 취소",                   "outlook"),
        new("Ctrl + 1",            "메일 보기",                   "outlook"),
        new("Ctrl + 2",            "일정 보기",                   "outlook"),
        new("Ctrl + 3",            "연락처 보기",                 "outlook"),
        new("Ctrl + 4",            "작업 보기",                   "outlook"),
        new("F9",                  "모든 계정 보내기/받기",      "outlook"),
        new("Ctrl + Shift + I",    "받은 편지함으로 이동",       "outlook"),
        new("Ctrl + Shift + V",    "이메일 이동",                 "outlook"),
        new("Ctrl + Shift + G",    "플래그 설정",                 "outlook"),
        new("Ctrl + Q",            "읽음 표시",                   "outlook"),
        new("Ctrl + U",            "읽지 않음 표시",             "outlook"),
        new("Ctrl + Shift + J",    "정크 메일 처리",              "outlook"),
        new("Ctrl + K",            "이름 확인 (주소 자동 완성)",  "outlook"),
        new("Alt + S",             "이메일 보내기",               "outlook"),
    ];
}
