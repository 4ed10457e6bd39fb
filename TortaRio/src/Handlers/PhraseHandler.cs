/*
 * Serves a fixed in-memory list of Korean business phrases to the launcher and copies a chosen one
 * to the clipboard. The static list is built once by BuildPhrases and grouped by a category key.
 * That key must match the keys in _categories, which both drives the category menu and maps typed
 * keywords to a group. GetItemsAsync tries three stages in order: an empty query lists categories
 * with counts, a keyword matching a category's triggers lists that whole group, and anything else
 * searches phrase text. ExecuteAsync acts only on items tagged "copy".
 */
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// 자주 쓰는 업무 문구 핸들러.
/// prefix: phrase / 문구
///
/// 사용 예:
///   phrase         → 카테고리 목록
///   phrase 요청    → 요청 문구 목록
///   phrase 감사    → 감사 인사 문구
///   phrase 승인    → 승인 요청 문구
///   (검색어 입력 시 관련 문구 검색)
/// </summary>
public class PhraseHandler : IActionHandler
{
    public string Prefix => "phrase";

    public PluginMetadata Metadata => new(
        Id          : "Phrase",
        Name        : "업무 문구",
        Description : "자주 쓰는 업무 문구 — 인사·보고·요청·마무리·승인·회의·사과",
        Version     : "1.0",
        Author      : "AX");

    /// <summary>내장 문구 DB. 카테고리별로 분류.</summary>
    private sealed record PhraseEntry(string Text, string Category, string CategoryKey);

    /// <summary>
    /// Built once at type initialization and only read afterwards, so every query filters the same
    /// 62 entries.
    /// </summary>
    private static readonly List<PhraseEntry> _phrases = BuildPhrases();

    /// <summary>
    /// Order matters here. GetItemsAsync takes the first category whose triggers match, and the
    /// empty-query menu lists categories in this order. Each Key must equal a CategoryKey used in
    /// BuildPhrases, or that category shows 0개 and a keyword hit returns only its header.
    /// </summary>
    private static readonly (string Key, string Label, string[] Triggers)[] _categories =
    {
        ("greeting",  "인사",    new[]{"인사","greeting"}),
        ("report",    "보고",    new[]{"보고","보고서","report"}),
        ("request",   "요청",    new[]{"요청","협조","request"}),
        ("closing",   "마무리",  new[]{"마무리","감사","closing"}),
        ("approval",  "승인결재",new[]{"승인","결재","승인결재","approval"}),
        ("meeting",   "회의",    new[]{"회의","미팅","meeting"}),
        ("apology",   "사과지연",new[]{"사과","지연","사죄","사과지연","apology"}),
    };

    /// <summary>
    /// Each local helper below fixes the display label and key for one category, so a phrase line
    /// supplies only its text. The label strings repeat the Label column of _categories.
    /// </summary>
    private static List<PhraseEntry> BuildPhrases()
    {
        var list = new List<PhraseEntry>();

        void G(string t) => list.Add(new(t, "인사",   "greeting"));
        void R(string t) => list.Add(new(t, "보고",   "report"));
        void Req(string t) => list.Add(new(t, "요청", "request"));
        void C(string t) => list.Add(new(t, "마무리", "closing"));
        void A(string t) => list.Add(new(t, "승인결재","approval"));
        void M(string t) => list.Add(new(t, "회의",   "meeting"));
        void Ap(string t) => list.Add(new(t, "사과지연","apology"));

        // ── 인사 ──
        G("안녕하세요. [이름]입니다.");
        G("수고 많으십니다.");
        G("오랜만에 연락드립니다.");
        G("처음 뵙겠습니다. 잘 부탁드립니다.");
        G("바쁘신 와중에 연락드려 죄송합니다.");
        G("항상 감사드립니다.");
        G("늦은 시간에 연락드려 죄송합니다.");
        G("좋은 하루 보내세요.");
        G("주말 잘 보내세요.");
        G("휴가 잘 다녀오세요.");

        // ── 보고 ──
        R("말씀하신 대로 처리하겠습니다.");
        R("현재 검토 중에 있습니다.");
        R("확인 후 말씀드리겠습니다.");
        R("금일 중으로 처리하겠습니다.");
        // Square-bracket placeholders such as [날짜] are stored and copied verbatim; nothing in this
        // handler substitutes them.
        R("해당 건은 [날짜]까지 완료 예정입니다.");
        R("진행 상황을 공유드립니다.");
        R("결과 보고드립니다.");
        R("관련하여 추가 검토가 필요합니다.");
        R("이슈 사항이 발생하여 공유드립니다.");
        R("문제없이 완료되었습니다.");

        // ── 요청 ──
        Req("검토 부탁드립니다.");
        Req("회신 부탁드립니다.");
        Req("확인 부탁드립니다.");
        Req("협조 부탁드립니다.");
        Req("아래 내용 확인 후 승인 부탁드립니다.");
        Req("첨부 파일 확인 부탁드립니다.");
        Req("가능한 빠른 시일 내 처리 부탁드립니다.");
        Req("[날짜]까지 회신 주시면 감사하겠습니다.");
        Req("필요한 사항 있으시면 알려주세요.");
        Req("문의 사항은 언제든지 연락 주세요.");

        // ── 마무리 ──
        C("감사합니다.");
        C("수고하셨습니다.");
        C("도움 주셔서 감사합니다.");
        C("빠른 처리 감사드립니다.");
        C("앞으로도 잘 부탁드립니다.");
        C("이상입니다.");
        C("이상으로 보고를 마치겠습니다.");
        C("궁금하신 점은 언제든 문의 주세요.");
        C("좋은 결과 있기를 바랍니다.");
        C("다시 한번 감사드립니다.");

        // ── 승인/결재 ──
        A("검토 후 승인 부탁드립니다.");
        A("위 내용으로 진행해도 될까요?");
        A("담당자 확인 후 피드백 주세요.");
        A("위와 같이 결정되었음을 알려드립니다.");
        A("아래와 같이 변경합니다.");
        A("이의 없으시면 그대로 진행하겠습니다.");
        A("검토 의견 부탁드립니다.");

        // ── 회의 ──
        M("오늘 회의 내용을 공유드립니다.");
        M("다음 회의는 [날짜]에 진행 예정입니다.");
        M("회의 참석 부탁드립니다.");
        M("회의 장소 및 일정을 안내드립니다.");
        M("회의록 공유드립니다.");
        M("다음 주 [요일] [시간]에 미팅 가능하신가요?");
        M("일정 조율 부탁드립니다.");
        M("화상 회의 링크 공유드립니다.");
        M("회의 아젠다 공유드립니다.");

        // ── 사과/지연 ──
        Ap("처리가 늦어져 죄송합니다.");
        Ap("불편을 드려 죄송합니다.");
        Ap("확인이 늦었습니다. 죄송합니다.");
        Ap("오류가 발생하여 사과드립니다.");
        Ap("빠른 처리가 어려운 점 양해 부탁드립니다.");
        Ap("답변이 늦어 죄송합니다.");

        return list;
    }

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // query must not be null. Whitespace-only input trims to empty and shows the category
        // menu.
        var q = query.Trim();
        var items = new List<LauncherItem>();

        // ── 카테고리 전체 목록 ──
        if (string.IsNullOrWhiteSpace(q))
        {
            // The header row carries no data, so choosing it copies nothing.
            items.Add(new LauncherItem("업무 문구 카테고리",
                "phrase <카테고리>  또는  phrase <검색어>",
                null, null, null, Symbol: "\uE8A0"));

            foreach (var (key, label, _) in _categories)
            {
                // Counted on every request by scanning the list. With the current data, 인사 shows
                // (10개) and 사과지연 shows (6개).
                int count = _phrases.Count(p => p.CategoryKey == key);
                // The ("category", key) data is not a "copy" tag, so ExecuteAsync does nothing
                // with these rows.
                items.Add(new LauncherItem(
                    $"{label}  ({count}개)",
                    $"phrase {label}  →  문구 목록",
                    null,
                    ("category", key),
                    null, Symbol: "\uE8A0"));
            }
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ── 카테고리 키워드 매칭 ──
        foreach (var (key, label, triggers) in _categories)
        {
            // Contains makes partial input match. q "보" hits trigger "보고" and returns all 보고
            // phrases. q "a" fails greeting, report, request and closing, then matches "approval".
            // Because the loop returns on the first hit, a query fitting several categories shows
            // only the earliest one.
            if (!triggers.Any(t => t.Equals(q, StringComparison.OrdinalIgnoreCase)
                                || t.Contains(q, StringComparison.OrdinalIgnoreCase)))
                continue;

            // Filtering keeps the order in which BuildPhrases added the phrases.
            var phrases = _phrases.Where(p => p.CategoryKey == key).ToList();
            items.Add(new LauncherItem($"{label}  ({phrases.Count}개)",
                "Enter → 클립보드 복사",
                null, null, null, Symbol: "\uE8A0"));

            foreach (var ph in phrases)
            {
                items.Add(new LauncherItem(
                    ph.Text,
                    ph.Category,
                    null,
                    ("copy", ph.Text),
                    null,
                    Symbol: "\uE8A0"));
            }
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ── 검색어 직접 매칭 ──
        var found = _phrases
            .Where(p => p.Text.Contains(q, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (found.Count > 0)
        {
            items.Add(new LauncherItem($"'{q}' 검색 결과  {found.Count}개",
                "Enter → 클립보드 복사",
                null, null, null, Symbol: "\uE8A0"));

            foreach (var ph in found)
                items.Add(new LauncherItem(ph.Text, ph.Category,
                    null, ("copy", ph.Text), null, "\uE8A0"));
        }
        else
        {
            // The no-result row lists the category labels as a hint toward words that trigger a
            // category.
            items.Add(new LauncherItem("'" + q + "' 검색 결과 없음",
                "카테고리: 인사 / 보고 / 요청 / 마무리 / 승인결재 / 회의 / 사과지연",
                null, null, null, Symbol: "\uE783"));
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Accepts any two-element tuple whose first item is "copy" and whose second is a non-blank
        // string. Category and header rows fall through without effect.
        if (item.Data is System.Runtime.CompilerServices.ITuple t
            && t.Length == 2
            && t[0] is string tag
            && tag == "copy"
            && t[1] is string text
            && !string.IsNullOrWhiteSpace(text))
        {
            try
            {
                // WPF clipboard access belongs on the UI thread, so the call is marshaled through
                // the application dispatcher and blocks until it finishes.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    System.Windows.Clipboard.SetText(text));
                // Runs only if SetText returned. Any exception from the dispatcher or clipboard is
                // swallowed, so a failed copy shows no notification.
                NotificationService.Notify("문구", "클립보드에 복사했습니다.");
            }
            catch { }
        }
        return Task.CompletedTask;
    }
}
