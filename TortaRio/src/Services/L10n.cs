/*
 * Supplies UI strings and random input-box hints in one of five languages, chosen by a single
 * process-wide language code. SetLanguage stores the code. Get and GetRandomPlaceholder read it on
 * every call and map it to a string table or hint array, using Korean for any unrecognised code.
 * Get falls back from the chosen table to the Korean table and finally to the key itself, so a
 * missing translation shows Korean text and a missing key shows its own name. The tables and pools
 * are set up once when the type initialises; only the language code changes at run time.
 */
using System;
using System.Collections.Generic;

namespace TortaRio.Services;

/// <summary>
/// 다국어(i18n) 서비스 — 한국어/영어/일본어/중국어/베트남어 UI 문자열 제공.
/// </summary>
public static class L10n
{
    /// <summary>
    /// Holds a lowercase code. "en", "ja", "zh" and "vi" select their own tables; anything else,
    /// including this default, selects Korean.
    /// </summary>
    private static string _lang = "ko";

    /// <summary>
    /// The Korean hint pool is far larger than the others and mixes greetings with usage tips for
    /// commands and shortcuts. Each entry is shown exactly as written, so leading symbols such as
    /// "=", "#" or "?" are part of the text.
    /// </summary>
    private static readonly string[] _koPlaceholders = { "무엇을 도와드릴까요?", "오늘도 좋은 하루 되세요. 무엇을 찾으시나요?", "안녕하세요! 어떤 작업을 도와드릴까요?", "필요하신 것이 있으시면 입력해 주세요.", "편하게 검색해 보세요.", "명령어를 입력하시면 바로 실행해 드리겠습니다.", "무엇이든 빠르게 찾아드리겠습니다.", "오늘도 효율적인 하루를 응원합니다.", "언제든 도움이 필요하시면 말씀해 주세요.", "어떤 파일이나 앱이든 바로 열어드릴 수 있습니다.", "찾으시는 것을 입력해 보세요.", "앱, 파일, 명령어 모두 여기서 시작됩니다.", "빠른 실행을 도와드리겠습니다.", "키보드 하나로 모든 업무를 시작해 보세요.", "입력 한 번이면 원하는 앱이 바로 열립니다.", "= 1920*1080 으로 수식 계산을 해보세요.", "= 100/3 처럼 입력하면 바로 계산됩니다.", "= sqrt(144) 같은 함수도 지원합니다.", "= 2^10 으로 거듭제곱도 계산할 수 있습니다.", "= (100+200)*1.1 괄호·소수점 모두 지원됩니다.", "# 을 입력하면 클립보드 히스토리를 열 수 있습니다.", "Ctrl+H로 클립보드 히스토리를 바로 열어보세요.", "Shift+↑↓로 여러 클립보드 항목을 한 번에 합칠 수 있습니다.", "# 회의 로 클립보드에서 '회의' 관련 항목만 필터링됩니다.", "클립보드 히스토리는 DPAPI로 안전하게 암호화됩니다.", "$ upper 로 클립보드 텍스트를 대문자로 변환할 수 있습니다.", "? 키워드 로 웹 검색을 즉시 실행할 수 있습니다.", "?n 키워드 로 네이버 검색도 가능합니다.", "? WPF DataBinding 처럼 바로 검색할 수 있습니다.", "검색 엔진은 설정에서 변경할 수 있습니다.", "? 환율 달러 같은 검색도 한 번에 가능합니다.", "info cpu 로 CPU 사용률을 확인해 보세요.", "* ip 로 내 IP 주소를 빠르게 확인할 수 있습니다.", "info disk 에서 드라이브를 Enter하면 탐색기가 열립니다.", "info ram 을 Enter하면 실시간 리소스 모니터를 열 수 있습니다.", "info battery 로 배터리 상태를 확인할 수 있습니다.", "info volume 으로 현재 볼륨 레벨을 볼 수 있습니다.", "info uptime 으로 PC 가동 시간을 확인할 수 있습니다.", "info 를 입력하면 시스템 전체 상태를 한눈에 볼 수 있습니다.", "Ctrl+P로 자주 쓰는 파일을 즐겨찾기에 추가해 보세요.", "fav 을 입력하면 즐겨찾기 목록을 볼 수 있습니다.", "Ctrl+B를 누르면 즐겨찾기 목록을 바로 토글할 수 있습니다.", "자주 여는 폴더를 즐겨찾기에 등록하면 한 번에 열립니다.", "즐겨찾기에 등록된 항목은 Ctrl+P로 간편하게 해제됩니다.", "; 키워드 로 미리 등록한 텍스트를 즉시 확장할 수 있습니다.", "스니펫은 런처 없이 어디서든 자동 확장됩니다.", "자주 쓰는 이메일 서명을 스니펫으로 등록해 보세요.", "스니펫에 {{date}} 변수를 넣으면 오늘 날짜가 자동 삽입됩니다.", "설정 › 스니펫에서 키워드·내용을 자유롭게 관리하세요.", "~save 이름 으로 현재 창 배치를 저장해 보세요.", "~이름 으로 저장된 창 배치를 한 번에 복원할 수 있습니다.", "여러 모니터 창 배치를 워크스페이스로 관리해 보세요.", "~list 로 저장된 워크스페이스 목록을 확인할 수 있습니다.", "color #FF5733 으로 색상 코드를 변환할 수 있습니다.", "pick 을 입력하면 화면에서 색상을 추출할 수 있습니다.", "color rgb(75,94,252) 처럼 RGB 형식도 지원됩니다.", "추출한 색상은 HEX·RGB·HSL로 자동 변환됩니다.", "date +30 으로 30일 후 날짜를 계산할 수 있습니다.", "date -7 로 일주일 전 날짜도 바로 확인됩니다.", "date 로 오늘 날짜와 요일을 바로 확인할 수 있습니다.", "date +365 로 1년 후 날짜도 계산할 수 있습니다.", "파일을 선택하고 → 키를 누르면 다양한 액션을 사용할 수 있습니다.", "Ctrl+Shift+E로 선택한 파일을 탐색기에서 바로 열 수 있습니다.", "Ctrl+T로 해당 경로에서 터미널을 열 수 있습니다.", "Ctrl+C로 파일 이름만 복사, Ctrl+Shift+C로 전체 경로를 복사합니다.", "Ctrl+Enter로 관리자 권한으로 실행할 수 있습니다.", "Alt+Enter로 파일 속성 대화상자를 열 수 있습니다.", "F1 을 누르면 전체 도움말을 확인할 수 있습니다.", "Ctrl+K로 단축키 참조 창을 열어보세요.", "Ctrl+1~9로 원하는 번호의 항목을 즉시 실행할 수 있습니다.", "Ctrl+L로 입력창을 즉시 비울 수 있습니다.", "Ctrl+, 로 설정 창을 바로 열 수 있습니다.", "> ipconfig 로 터미널 명령을 바로 실행할 수 있습니다.", "> ping google.com 같은 네트워크 진단도 가능합니다.", "> dir 로 현재 디렉터리 목록을 확인할 수 있습니다.", "^ notepad 로 메모장을 직접 실행할 수 있습니다.", "cap screen 으로 화면을 캡처할 수 있습니다.", "cap region 으로 원하는 영역만 캡처할 수 있습니다.", "cap window 로 현재 활성 창만 캡처할 수 있습니다.", "설정에서 캡처 글로벌 단축키를 지정할 수 있습니다.", "/ lock 으로 화면을 즉시 잠글 수 있습니다.", "/ shutdown 으로 PC를 종료할 수 있습니다.", "/ restart 로 PC를 재시작할 수 있습니다.", "/ sleep 으로 절전 모드로 전환할 수 있습니다.", "/ recycle 로 휴지통을 비울 수 있습니다.", "encode base64 hello 로 인코딩/디코딩이 됩니다.", "json 을 입력하면 클립보드 JSON을 정리해 줍니다.", "emoji 웃음 으로 이모지를 검색할 수 있습니다.", "kill 프로세스명 으로 프로세스를 종료할 수 있습니다.", "recent 를 입력하면 최근 실행 목록을 확인할 수 있습니다.", "note 내용 으로 빠른 메모를 저장할 수 있습니다.", "journal 오늘 할 일 로 업무 일지를 기록할 수 있습니다.", "pipe upper | trim 으로 텍스트를 파이프라인 처리할 수 있습니다.", "diff 로 클립보드의 두 텍스트를 비교할 수 있습니다.", "stats 로 클립보드 텍스트의 글자수·단어수를 확인합니다.", "cd desktop 으로 바탕화면 폴더를 바로 열 수 있습니다.", "@blog 으로 등록된 URL을 즉시 열 수 있습니다.", "cd 경로 로 원하는 폴더를 바로 열 수 있습니다.", "Ctrl+D로 다운로드 폴더를 바로 열 수 있습니다.", "win chrome 으로 크롬 창을 바로 전환할 수 있습니다.", "snap left 로 현재 창을 왼쪽에 정렬할 수 있습니다.", "snap grid 로 여러 창을 격자 배치할 수 있습니다.", "Tab 키로 선택한 항목의 제목을 자동완성할 수 있습니다.", "설정에서 8종 테마(Dark·Light·OLED 등)를 선택할 수 있습니다.", "커스텀 테마로 나만의 색상 조합을 만들어 보세요.", "! 질문 으로 AX Agent에게 바로 물어볼 수 있습니다.", "! 오늘 회의 내용 정리해줘 처럼 AX Agent과 대화해 보세요.", "AX Agent은 ! 를 입력하는 것만으로 시작됩니다.", "! 를 입력하면 AX Agent이 업무를 도와드립니다.", "AX Agent이 직관적으로 답변합니다. ! 로 바로 시작해 보세요.", "! 이메일 초안 작성해줘 같은 요청도 가능합니다.", "AX Agent 대화 내역은 암호화되어 안전하게 보관됩니다.", "! 보고서 요약해줘 처럼 업무 보조에 활용해 보세요.", "AX Agent에서 코드 구문 강조와 마크다운 렌더링을 지원합니다.", "Ollama/vLLM/Gemini/Claude 4종 LLM을 지원합니다.", "AX Agent 대화에서 프롬프트 카드로 AI 역할을 바로 지정할 수 있습니다.", "AX Agent에서 대화를 분류하고 검색할 수 있습니다. ! 로 시작하세요!", "AX Agent은 토큰 사용량과 응답 시간을 실시간으로 표시합니다.", "AX Agent에서 타이핑 효과로 자연스러운 대화를 경험해 보세요.", "대화 제목을 클릭하면 바로 이름을 변경할 수 있습니다.", "프롬프트 템플릿으로 자주 쓰는 지시를 저장해 보세요.", "cap 모드에서 Shift+Enter로 지연 캡처(3/5/10초)를 할 수 있습니다.", "cap region 으로 원하는 영역만 정확하게 캡처할 수 있습니다.", "지연 캡처로 메뉴가 열린 상태도 캡처할 수 있습니다." };
    /// <summary>
    /// The English pool has eight entries and the Japanese, Chinese and Vietnamese pools five each.
    /// The pools are separate lists, not index-aligned translations of the Korean one, so adding a
    /// hint to one pool leaves the others unchanged.
    /// </summary>
    private static readonly string[] _enPlaceholders = { "What can I help you with?", "Type anything to search or run commands.", "Try = 1920*1080 for quick calculations.","Press # to browse clipboard history.", "Type ? keyword to search the web instantly.","Press F1 for the full help guide.", "Use Ctrl+P to bookmark your favorite files.","Type info cpu to check system resources." };
    /// <summary>
    /// Read only when the stored code is exactly "ja" after lowercasing; the same holds for "zh"
    /// and "vi" below.
    /// </summary>
    private static readonly string[] _jaPlaceholders = { "何をお手伝いしますか？", "検索やコマンドを入力してください。", "= 1920*1080 で計算ができます。", "# でクリップボード履歴を表示できます。", "F1 でヘルプを表示できます。" };
    private static readonly string[] _zhPlaceholders = { "我能帮你做什么？", "输入内容进行搜索或执行命令。", "试试 = 1920*1080 进行快速计算。", "按 # 浏览剪贴板历史。", "按 F1 查看完整帮助。" };
    private static readonly string[] _viPlaceholders = { "Tôi có thể giúp gì cho bạn?", "Nhập nội dung để tìm kiếm hoặc chạy lệnh.", "Thử = 1920*1080 để tính toán nhanh.", "Nhấn # để xem lịch sử clipboard.", "Nhấn F1 để xem hướng dẫn đầy đủ." };

    /// <summary>
    /// Lowercases before storing, so "EN" selects English; null resets the code to Korean. Unknown
    /// codes are stored as given: "fr" is kept, but every lookup then uses Korean.
    /// </summary>
    public static void SetLanguage(string lang) => _lang = lang?.ToLowerInvariant() ?? "ko";
    /// <summary>
    /// Resolves in three steps: the current language's table, then the Korean table, then the key
    /// itself. Example: with "ja" set, Get("no_results") gives "結果なし", a key present only in the
    /// Korean table returns Korean text, and Get("unknown") returns "unknown". Strings containing
    /// {0} or {1} are returned unformatted.
    /// </summary>
    public static string Get(string key) => (_lang switch { "en" => _en, "ja" => _ja, "zh" => _zh, "vi" => _vi, _ => _ko }).TryGetValue(key, out var v) ? v : _ko.GetValueOrDefault(key, key);

    /// <summary>현재 언어의 랜덤 플레이스홀더 반환</summary>
    public static string GetRandomPlaceholder()
    {
        // Uses the same code-to-language mapping as Get, so both methods agree on which language
        // is active.
        var pool = _lang switch
        {
            "en" => _enPlaceholders,
            "ja" => _jaPlaceholders,
            "zh" => _zhPlaceholders,
            "vi" => _viPlaceholders,
            _ => _koPlaceholders,
        };
        // Random.Shared.Next(n) returns a value from 0 to n − 1, so every hint in the pool is
        // equally likely. Each call picks independently, so the same hint can appear several times
        // in a row.
        return pool is null ? Get("placeholder") : pool[Random.Shared.Next(pool.Length)];
    }

    /// <summary>
    /// The Korean table is also the fallback for every language in Get, so a key must exist here
    /// for a missing translation to show anything other than the raw key. All five tables currently
    /// carry the same thirteen keys.
    /// </summary>
    private static readonly Dictionary<string, string> _ko = new()
    {
        ["placeholder"] = "무엇을 도와드릴까요?",
        ["loading"] = "검색 중...", ["no_results"] = "결과 없음",
        ["help_copy_hint"] = "Enter로 예시를 클립보드에 복사",
        ["help_total"] = "총 {0}개 명령어 · {1}개 단축키  ·  Enter → 전체 기능 창 열기",
        ["clipboard_empty"] = "클립보드 히스토리가 없습니다",
        ["clipboard_empty_hint"] = "텍스트를 복사하면 이 곳에 기록됩니다",
        ["merge_hint"] = "✓ {0}개 선택됨  ·  Shift+Enter로 합치기  ·  Esc로 취소",
        ["action_breadcrumb"] = "파일 액션",
        ["large_type_hint"] = "Shift+Enter: Large Type",
        ["settings_hotkey"] = "단축키", ["settings_theme"] = "테마", ["settings_language"] = "언어",
    };

    /// <summary>
    /// When editing translations, keep the {0} and {1} markers in help_total and the {0} marker in
    /// merge_hint. These are composite-format positions that Get leaves unfilled, and their order
    /// must stay the same in every language.
    /// </summary>
    private static readonly Dictionary<string, string> _en = new()
    {
        ["placeholder"] = "What can I help you with?",
        ["loading"] = "Searching...", ["no_results"] = "No results",
        ["help_copy_hint"] = "Press Enter to copy example to clipboard",
        ["help_total"] = "{0} commands · {1} shortcuts  ·  Enter → Show all features",
        ["clipboard_empty"] = "No clipboard history",
        ["clipboard_empty_hint"] = "Copy text and it will appear here",
        ["merge_hint"] = "✓ {0} selected  ·  Shift+Enter to merge  ·  Esc to cancel",
        ["action_breadcrumb"] = "File Action",
        ["large_type_hint"] = "Shift+Enter: Large Type",
        ["settings_hotkey"] = "Hotkey", ["settings_theme"] = "Theme", ["settings_language"] = "Language",
    };

    /// <summary>
    /// Has the same keys as the Korean table; a key left out here would make Get show the Korean
    /// string to Japanese users.
    /// </summary>
    private static readonly Dictionary<string, string> _ja = new()
    {
        ["placeholder"] = "何をお手伝いしますか？",
        ["loading"] = "検索中...", ["no_results"] = "結果なし",
        ["help_copy_hint"] = "Enterで例をクリップボードにコピー",
        ["help_total"] = "コマンド {0}個 · ショートカット {1}個  ·  Enter → 全機能表示",
        ["clipboard_empty"] = "クリップボード履歴がありません",
        ["clipboard_empty_hint"] = "テキストをコピーするとここに表示されます",
        ["merge_hint"] = "✓ {0}件選択  ·  Shift+Enterで結合  ·  Escでキャンセル",
        ["action_breadcrumb"] = "ファイルアクション",
        ["large_type_hint"] = "Shift+Enter: 拡大表示",
        ["settings_hotkey"] = "ショートカット", ["settings_theme"] = "テーマ", ["settings_language"] = "言語",
    };

    /// <summary>
    /// Has the same keys and format markers as the Korean table; any key missing here falls back to
    /// Korean text.
    /// </summary>
    private static readonly Dictionary<string, string> _zh = new()
    {
        ["placeholder"] = "我能帮你做什么？",
        ["loading"] = "搜索中...", ["no_results"] = "无结果",
        ["help_copy_hint"] = "按 Enter 复制示例到剪贴板",
        ["help_total"] = "{0} 个命令 · {1} 个快捷键  ·  Enter → 显示全部功能",
        ["clipboard_empty"] = "没有剪贴板历史",
        ["clipboard_empty_hint"] = "复制文本后将显示在此处",
        ["merge_hint"] = "✓ 已选 {0} 项  ·  Shift+Enter 合并  ·  Esc 取消",
        ["action_breadcrumb"] = "文件操作",
        ["large_type_hint"] = "Shift+Enter: 大字显示",
        ["settings_hotkey"] = "热键", ["settings_theme"] = "主题", ["settings_language"] = "语言",
    };

    /// <summary>
    /// Has the same keys and format markers as the Korean table; any key missing here falls back to
    /// Korean text.
    /// </summary>
    private static readonly Dictionary<string, string> _vi = new()
    {
        ["placeholder"] = "Tôi có thể giúp gì cho bạn?",
        ["loading"] = "Đang tìm kiếm...", ["no_results"] = "Không có kết quả",
        ["help_copy_hint"] = "Nhấn Enter để sao chép ví dụ vào clipboard",
        ["help_total"] = "{0} lệnh · {1} phím tắt  ·  Enter → Xem tất cả tính năng",
        ["clipboard_empty"] = "Không có lịch sử clipboard",
        ["clipboard_empty_hint"] = "Sao chép văn bản và nó sẽ xuất hiện ở đây",
        ["merge_hint"] = "✓ Đã chọn {0} mục  ·  Shift+Enter để gộp  ·  Esc hủy",
        ["action_breadcrumb"] = "Hành động tệp",
        ["large_type_hint"] = "Shift+Enter: Hiển thị lớn",
        ["settings_hotkey"] = "Phím tắt", ["settings_theme"] = "Giao diện", ["settings_language"] = "Ngôn ngữ",
    };
}
