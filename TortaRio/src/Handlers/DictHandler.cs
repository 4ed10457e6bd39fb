/*
 * Answers launcher queries from two small built-in dictionaries, one of Korean words and one of
 * business English terms with Korean glosses. GetItemsAsync trims the query and picks one of three
 * paths: a usage hint when it is blank, a substring search of the English table when it starts
 * with "en ", or otherwise a search of the Korean table. Each result carries a ("copy", text)
 * tuple in its data slot. ExecuteAsync later matches that tuple and puts the text on the
 * clipboard. Both tables are static and read-only, so no state changes between calls.
 */
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

public class DictHandler : IActionHandler
{
    /// <summary>
    /// The prefix is the keyword that appears in the hint text ("dict {단어}"), so queries for this
    /// handler are searched against the tables below.
    /// </summary>
    public string Prefix => "dict";
    public PluginMetadata Metadata => new("국어사전", "오프라인 국어·영한 사전 — 뜻풀이·유의어·혼동어", "1.0", "AX");

    /// <summary>큐레이션 국어 사전 (사내 문서·음성 자주 오인되는 어휘 중심).</summary>
    private static readonly KorEntry[] KorDict =
    {
        new("가르치다",  "동사", "지식·기술을 알려 주다", null, null, "'가리키다'와 혼동 주의. 가리키다=손가락으로 방향을 보여 주다"),
        new("가리키다",  "동사", "손가락 등으로 방향이나 대상을 보여 주다", null, null, "'가르치다'와 혼동 주의"),
        new("다르다",    "형용사", "비교 대상이 같지 아니하다", "상이하다", "같다", "'틀리다'와 혼동 주의. 틀리다=옳지 않다"),
        new("틀리다",    "동사", "사실이나 이치에 맞지 아니하다, 잘못되다", "그르다", "맞다", "'다르다'와 혼동 주의"),
        new("바라다",    "동사", "생각대로 되기를 기대하다", null, null, "'바래다(햇볕에 색이 변하다)'와 혼동 주의"),
        new("바래다",    "동사", "1. 햇볕·비에 색이 변하다  2. 어떤 곳까지 배웅하다", null, null, null),
        new("늘이다",    "동사", "길이를 길게 하다 (고무줄을 늘이다)", null, null, "'늘리다'와 혼동 주의. 늘리다=수량·범위를 크게 하다"),
        new("늘리다",    "동사", "수량·범위·세력을 크게 하다 (매출을 늘리다)", null, null, "'늘이다'와 혼동 주의. 늘이다=길이를 길게 하다"),
        new("부치다",    "동사", "1. 편지를 보내다  2. 부침개를 만들다  3. 세금을 매기다", null, null, null),
        new("붙이다",    "동사", "1. 떨어지지 않게 접합하다  2. 이름을 정하다  3. 조건을 달다", null, null, null),
        new("맞추다",    "동사", "1. 서로 대어 비교하다  2. 정답을 알아 내다", null, null, "'맞히다(맞다의 사동사)'와 혼동 주의"),
        new("맞히다",    "동사", "'맞다'의 사동사. 1. 적중시키다  2. 정답을 고르게 하다", null, null, null),
        new("받치다",    "동사", "1. 밑에서 떠받치다  2. 감정이 치밀다", null, null, "'바치다(드리다)'와 혼동 주의"),
        new("바치다",    "동사", "웃어른에게 물건이나 정성을 드리다", null, null, null),
        new("반듯이",    "부사", "모양이 기울거나 비뚤어지지 않게", null, null, "'반드시'와 혼동 주의"),
        new("반드시",    "부사", "틀림없이, 꼭", "기필코, 필히", null, null),
        new("어이없다",  "형용사", "뜻밖에 기가 막혀 말이 나오지 않다", null, null, "'어의(御醫)없다'가 아님"),
        new("설레다",    "동사", "마음이 가라앉지 아니하고 들뜨다", null, null, "'설레이다'는 비표준"),
        new("깨끗이",    "부사", "깨끗하게", null, null, "'-이'로 적음 (깨끗히 ×)"),
        new("일찍이",    "부사", "일찍", null, null, "'-이'로 적음 (일찍히 ×)"),
        // ── 사내·결재 어휘 ──
        new("품의",      "명사", "윗사람에게 어떤 일의 처리를 의논하여 품함", null, null, null),
        new("결재",      "명사", "윗사람이 아랫사람이 제출한 안건을 승인함", null, null, "'결제(대금 지불)'와 혼동 주의"),
        new("결제",      "명사", "대금을 주고받아 거래를 끝맺음", null, null, "'결재(승인)'와 혼동 주의"),
        new("수립",      "명사", "계획이나 정책을 세움", "설정, 설립", null, null),
        new("이관",      "명사", "관할이나 담당을 다른 곳으로 옮김", null, null, null),
        new("선결",      "명사", "다른 것보다 앞서 먼저 해결함", null, null, null),
        new("귀결",      "명사", "어떤 결론에 다다름", null, null, null),
        new("전결",      "명사", "위임을 받아 대신 결재함", null, null, null),
        new("대조",      "명사", "둘 이상을 맞대어 비교함", "비교", null, null),
        new("취합",      "명사", "여러 곳의 자료를 모아서 합침", "수합", null, null),
        new("회람",      "명사", "문서를 여러 사람이 돌려 봄", null, null, null),
        new("시달",      "명사", "상급 기관이 하급 기관에 지시를 내림", null, null, null),
        new("협조",      "명사", "힘을 합하여 도움", "협력", null, null),
        new("검토",      "명사", "자세히 살펴서 따져 봄", "심사, 분석", null, null),
        new("조율",      "명사", "서로 다른 의견을 맞추어 조정함", "조정", null, null),
        new("후속",      "명사", "앞에 한 일의 뒤를 이음", null, null, null),
        new("단축",      "명사", "시간·거리를 줄임", null, "연장", null),
        new("지양",      "명사", "바람직하지 않은 것을 피하거나 그만둠", null, null, "'지향(나아감)'과 혼동 주의"),
        new("지향",      "명사", "목표를 향하여 나아감", null, null, "'지양(피함)'과 혼동 주의"),
        new("이상",      "명사", "1. 보통 정도를 넘어선 상태 (以上)  2. 생각하는 것 중 가장 완전한 상태 (理想)", null, null, null),
        new("이하",      "명사", "기준이 되는 정도에 미치지 못하는 상태", null, "이상(以上)", null),
        new("과반",      "명사", "절반을 넘는 수", null, null, null),
        new("역할",      "명사", "자기가 마땅히 하여야 할 임무나 직책", null, null, "'역활'은 비표준"),
        new("요지",      "명사", "중요한 내용의 핵심", "골자, 핵심", null, null),
        new("명시",      "명사", "분명하게 드러내어 보임", null, null, null),
        new("고지",      "명사", "1. 알려 줌  2. 높은 곳의 땅", null, null, null),
        new("기한",      "명사", "미리 정해 놓은 시한", "시한, 마감", null, null),
    };

    /// <summary>
    /// Only Word, Def, Synonym and Note are searched; Antonym is shown in results but never matched
    /// against. Synonym holds a comma-separated string rather than a list, so a match can hit any
    /// part of it.
    /// </summary>
    private sealed record KorEntry(string Word, string Pos, string Def, string? Synonym = null, string? Antonym = null, string? Note = null);

    /// <summary>큐레이션 영한 사전 (업무 영어 어휘).</summary>
    private static readonly EngEntry[] EngDict =
    {
        new("agenda",       "명사", "의제, 안건", "Let's move to the next agenda item."),
        new("align",        "동사", "맞추다, 조율하다", "We need to align our goals."),
        new("approve",      "동사", "승인하다", "The manager approved the budget."),
        new("assign",       "동사", "배정하다, 할당하다", "I'll assign this task to you."),
        new("brief",        "동사", "간략히 보고하다", "Can you brief me on the project?"),
        new("deadline",     "명사", "마감일, 기한", "The deadline is next Friday."),
        new("delegate",     "동사", "위임하다", "You should delegate this to the team."),
        new("deploy",       "동사", "배포하다, 배치하다", "We'll deploy the update tonight."),
        new("escalate",     "동사", "상부에 보고하다, 확대하다", "Let's escalate this issue."),
        new("feasible",     "형용사", "실현 가능한", "Is this plan feasible?"),
        new("follow-up",    "명사", "후속 조치", "I'll send a follow-up email."),
        new("implement",    "동사", "구현하다, 시행하다", "We need to implement this feature."),
        new("initiative",   "명사", "주도적 행동, 계획", "This is a company-wide initiative."),
        new("milestone",    "명사", "중요 시점, 이정표", "We've reached a major milestone."),
        new("onboard",      "동사", "입사시키다, 적응시키다", "We'll onboard new hires next week."),
        new("optimize",     "동사", "최적화하다", "Let's optimize the workflow."),
        new("prioritize",   "동사", "우선순위를 정하다", "We need to prioritize these tasks."),
        new("provisional",  "형용사", "잠정적인, 임시의", "This is a provisional plan."),
        new("regarding",    "전치사", "~에 관하여", "Regarding your request..."),
        new("scope",        "명사", "범위", "This is out of scope."),
        new("stakeholder",  "명사", "이해관계자", "All stakeholders should attend."),
        new("sync",         "동사", "동기화하다, 맞추다", "Let's sync on this topic."),
        new("tentative",    "형용사", "잠정적인, 시험적인", "This is a tentative schedule."),
        new("throughput",   "명사", "처리량", "We need to improve throughput."),
        new("viable",       "형용사", "실행 가능한", "Is this a viable option?"),
    };

    /// <summary>
    /// Kor is the Korean gloss, and it is also the text copied to the clipboard. Example is
    /// appended to the subtitle only when it is present.
    /// </summary>
    private sealed record EngEntry(string Word, string Pos, string Kor, string? Example = null);

    /// <summary>
    /// Matching is a case-insensitive substring test against the static arrays, and results keep
    /// array order. For example, the query "결재" returns 결재 (by its word), 결제 (its note mentions 결재)
    /// and 전결 (its definition contains 결재), in that order.
    /// </summary>
    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // Trimming here means surrounding spaces never affect the "en " check or the substring
        // match.
        var input = query.Trim();
        var items = new List<LauncherItem>();

        // A blank query gets a single hint item showing both table sizes in place of search
        // results.
        if (string.IsNullOrWhiteSpace(input))
        {
            items.Add(new LauncherItem("국어·영한 사전",
                $"국어 {KorDict.Length}개 · 영한 {EngDict.Length}개 · dict {{단어}} / dict en {{word}}",
                null, null, null, "\uE82D"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 영한 사전: "en " 접두
        if (input.StartsWith("en ", StringComparison.OrdinalIgnoreCase))
        {
            // Everything after the three-character "en " marker becomes the search word. For "en
            // ON" the word is "on", which matches milestone, onboard and provisional.
            var word = input[3..].Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(word))
            {
                items.Add(new LauncherItem("dict en {영단어}", "예: dict en deadline", null, null, null, "\uE774"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }
            // The English results are not capped, unlike the Korean path's limit of twelve.
            var hits = EngDict.Where(e => e.Word.Contains(word, StringComparison.OrdinalIgnoreCase)).ToList();
            // When nothing matches, the handler returns one "no result" item that has no data
            // tuple, so executing it copies nothing.
            if (hits.Count == 0)
                items.Add(new LauncherItem($"'{word}' 검색 결과 없음", "내장 업무 영어 사전에 없는 단어입니다",
                    null, null, null, "\uE783"));
            else
                foreach (var e in hits)
                {
                    // This builds a subtitle like "[동사] 맞추다, 조율하다  ·  We need to align our goals."
                    // for the entry align.
                    var sub = $"[{e.Pos}] {e.Kor}";
                    if (e.Example != null) sub += $"  ·  {e.Example}";
                    // The copy payload is "word: gloss". ExecuteAsync recognises it by the "copy"
                    // tag in the tuple's first element.
                    items.Add(new LauncherItem(e.Word, sub, null, ("copy", $"{e.Word}: {e.Kor}"), null, "\uE774"));
                }
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 국어 사전
        var kHits = KorDict.Where(e =>
            e.Word.Contains(input, StringComparison.OrdinalIgnoreCase) ||
            e.Def.Contains(input, StringComparison.OrdinalIgnoreCase) ||
            (e.Synonym?.Contains(input, StringComparison.OrdinalIgnoreCase) ?? false) ||
            (e.Note?.Contains(input, StringComparison.OrdinalIgnoreCase) ?? false)).ToList();

        // Any query that does not start with "en " falls through to the Korean table, including
        // the bare text "en".
        if (kHits.Count == 0)
            items.Add(new LauncherItem($"'{input}' 검색 결과 없음", "내장 국어 사전에 없는 단어입니다",
                null, null, null, "\uE783"));
        else
        {
            // At most twelve Korean matches are shown, and which twelve depends on their order in
            // KorDict.
            foreach (var e in kHits.Take(12))
            {
                var body = $"{e.Word}  [{e.Pos}]";
                // Synonym, antonym and note are each appended only when they are non-null, so the
                // subtitle grows with whatever optional fields an entry has.
                var sub = e.Def;
                if (e.Synonym != null) sub += $"  ·  유의어: {e.Synonym}";
                if (e.Antonym != null) sub += $"  ·  반의어: {e.Antonym}";
                if (e.Note != null) sub += $"  ·  💡 {e.Note}";
                // Only the word and its definition are copied; the synonym and note shown in the
                // subtitle are left out.
                items.Add(new LauncherItem(body, sub, null, ("copy", $"{e.Word}: {e.Def}"), null, "\uE82D"));
            }
        }
        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    /// <summary>
    /// Only items whose Data is a two-element tuple with the tag "copy" and a string second element
    /// do anything. Any other item, including the hint and "no result" items, completes without
    /// effect.
    /// </summary>
    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is ("copy", string text))
        {
            try
            {
                // The WPF clipboard must be set on the UI thread, so the call is marshalled
                // through the application dispatcher. Invoke blocks until the call finishes.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    System.Windows.Clipboard.SetText(text));
                // The success notice is raised only after SetText returns. Any exception from the
                // dispatcher or clipboard is caught and replaced by a failure notice.
                NotificationService.Notify("dict", "뜻풀이가 클립보드에 복사되었습니다.");
            }
            catch { NotificationService.Notify("dict", "클립보드에 복사하지 못했습니다."); }
        }
        // The work is synchronous, so an already-completed task is returned.
        return Task.CompletedTask;
    }
}
