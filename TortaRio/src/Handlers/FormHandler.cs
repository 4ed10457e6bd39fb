/*
 * Serves a launcher command that lists office document templates (meeting minutes, reports,
 * emails, project papers and similar) and copies a chosen one to the clipboard. GetItemsAsync
 * handles three cases. An empty query gives a header plus one entry per category. A query that
 * hits a category alias gives that category's templates. Any other query is searched against
 * template names, descriptions and tags. Each template item carries a ("copy", text) tuple in
 * Data, built while the list is produced, and ExecuteAsync acts only on such tuples, writing the
 * text to the clipboard on the UI dispatcher and reporting the outcome as a notification.
 */
using TortaRio.SDK;

namespace TortaRio.Handlers;

public class FormHandler : IActionHandler
{
    /// <summary>
    /// The category entries built for an empty query are titled with the literal "form" plus a
    /// category key, for example "form meeting", which matches this value; the two have to be
    /// changed together to stay consistent.
    /// </summary>
    public string Prefix => "form";
    /// <summary>
    /// Expression-bodied, so a new metadata object is created on every read.
    /// </summary>
    public PluginMetadata Metadata => new("업무 양식", "업무 문서 템플릿 — 회의록·보고서·이메일·프로젝트 양식", "1.0", "AX");

    // ─── 템플릿 정의 ──────────────────────────────────────────────────────

    private sealed record FormTemplate(string Name, string Description, string Category,
                                       string[] Tags, Func<string> Build);

    /// <summary>
    /// Declaration order here is the display order in both category listings and search results. A
    /// template's Category must equal a Key in Categories to be counted and listed under that
    /// category, but search still finds it by name, description or tag either way. Each Build
    /// lambda calls a static builder, so the text is regenerated, with the current date, every time
    /// it is invoked.
    /// </summary>
    private static readonly FormTemplate[] Templates =
    [
        // ══════════════════ 회의록 ══════════════════
        new("회의록 (기본)", "날짜·참석자·안건·결정사항·액션아이템 포함 기본 회의록",
            "meeting", ["meeting", "회의", "minutes", "미팅"], () => BuildMeeting()),
        new("주간 팀 회의록", "주간 스탠드업·스프린트 팀 회의에 적합한 형식",
            "meeting", ["meeting", "weekly", "주간", "팀"], () => BuildWeeklyMeeting()),

        // ══════════════════ 보고서 ══════════════════
        new("주간 업무 보고서", "이번 주 완료·진행·예정·이슈 항목 중심 보고서",
            "report", ["report", "주간", "weekly", "보고"], () => BuildWeeklyReport()),
        new("월간 업무 보고서", "월간 성과·지표·이슈·다음 달 계획 포함",
            "report", ["report", "월간", "monthly", "보고"], () => BuildMonthlyReport()),
        new("업무 현황 보고서", "프로젝트/업무 진행 상황 보고",
            "report", ["report", "현황", "status"], () => BuildStatusReport()),

        // ══════════════════ 이메일 ══════════════════
        new("업무 요청 이메일", "협조 요청·업무 의뢰 이메일 기본 양식",
            "email", ["email", "이메일", "mail", "요청"], () => BuildRequestEmail()),
        new("사과·사안 처리 이메일", "오류·지연 등 사안 발생 시 사과 및 대응 안내 이메일",
            "email", ["email", "이메일", "사과", "sorry"], () => BuildApologyEmail()),
        new("공지·안내 이메일", "팀·전사 공지 및 안내 이메일 양식",
            "email", ["email", "공지", "notice", "안내"], () => BuildNoticeEmail()),

        // ══════════════════ 프로젝트 문서 ══════════════════
        new("프로젝트 계획서", "목표·범위·일정·역할·리스크 포함 프로젝트 킥오프 문서",
            "project", ["project", "프로젝트", "plan", "계획"], () => BuildProjectPlan()),
        new("프로젝트 완료 보고서", "결과·성과·교훈·후속조치 중심 완료 보고서",
            "project", ["project", "완료", "close", "closure"], () => BuildProjectClose()),

        // ══════════════════ 리뷰·평가 ══════════════════
        new("성과 자기평가서", "반기·연간 성과평가 자기 서술 양식",
            "review", ["review", "평가", "self", "성과"], () => BuildSelfReview()),
        new("코드 리뷰 체크리스트", "PR·코드리뷰 시 확인사항 체크리스트",
            "review", ["review", "code", "코드", "pr", "checklist"], () => BuildCodeReview()),

        // ══════════════════ 온보딩 ══════════════════
        new("신규 입사자 온보딩 체크리스트", "첫 1·2·4주 온보딩 단계별 체크리스트",
            "onboard", ["onboard", "온보딩", "신입", "입사"], () => BuildOnboard()),

        // ══════════════════ 인수인계 / 지시 / 품의 ══════════════════
        new("업무 인수인계서", "퇴직·이동 시 업무 인수인계 목록 및 주의사항",
            "handover", ["handover", "인수인계", "transfer", "인계"], () => BuildHandover()),
        new("업무 지시서", "담당자·기한·우선순위 포함 업무 지시 양식",
            "handover", ["handover", "지시", "task", "업무지시"], () => BuildTaskOrder()),
        new("품의서", "결재 요청을 위한 품의서 양식",
            "handover", ["handover", "품의", "approval", "결재"], () => BuildApproval()),

        // ══════════════════ 일일 업무 ══════════════════
        new("업무 일지", "일별 업무 처리 현황 기록 양식",
            "daily", ["daily", "일지", "업무일지", "log"], () => BuildWorkLog()),
        new("일일 업무 보고", "당일 완료·진행·내일 예정 업무 보고 양식",
            "daily", ["daily", "일일보고", "daily report", "eod"], () => BuildDailyReport()),
        new("주요 업무 계획표", "월간·분기 주요 업무 계획 및 일정표",
            "daily", ["daily", "계획표", "plan", "일정"], () => BuildWorkPlan()),
    ];

    // 카테고리 목록 (첫 입력 시 안내용)
    private static readonly (string Key, string[] Aliases, string Label)[] Categories =
    [
        ("meeting", ["meeting", "회의", "미팅"],              "회의록"),
        ("report",  ["report", "보고", "보고서"],             "보고서"),
        ("email",   ["email", "이메일", "mail"],               "이메일 템플릿"),
        ("project", ["project", "프로젝트"],                   "프로젝트 문서"),
        ("review",  ["review", "리뷰", "평가"],               "리뷰·평가"),
        ("onboard", ["onboard", "온보딩", "입사"],             "온보딩"),
        ("handover",["handover", "인수인계", "지시", "품의"],  "인수인계·지시·품의"),
        ("daily",   ["daily", "일지", "일일", "계획"],        "업무 일지·계획"),
    ];

    /// <summary>
    /// Does all work synchronously and wraps the list in Task.FromResult. The first result item is
    /// always a header or message row, and the template rows follow it. Category matching runs
    /// before free-text search, so a keyword that matches a category alias never reaches the search
    /// branch.
    /// </summary>
    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // Trimming lets "  report " match the category alias, and turns a whitespace-only query
        // into the empty case below.
        var q = query.Trim();
        var items = new List<LauncherItem>();

        // ── 비어 있을 때: 카테고리 목록 ──
        if (string.IsNullOrWhiteSpace(q))
        {
            // Header row with no Data, so executing it does nothing in ExecuteAsync. It shares the
            // icon string used by template rows.
            items.Add(new LauncherItem("업무 양식 템플릿", "카테고리: meeting · report · email · project · review · onboard · handover · daily",
                null, null, null, "\uE8A5"));

            // Walks Categories in declared order and counts matching templates by scanning the
            // whole array each time; for example "meeting" has two templates and renders as "회의록
            // (2개 양식)". The counts across all eight categories add up to the nineteen entries in
            // Templates.
            foreach (var (key, _, label) in Categories)
            {
                var count = Templates.Count(t => t.Category == key);
                // Category rows carry no Data either, so ExecuteAsync ignores them.
                items.Add(new LauncherItem(
                    $"form {key}", $"{label}  ({count}개 양식)",
                    null, null, null, "\uE8A5"));
            }
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // Lowercasing makes "Report" match the lowercase ASCII aliases. Hangul has no case, so
        // Korean input passes through unchanged.
        var kw = q.ToLowerInvariant();

        // ── 카테고리 매칭 ──
        var cat = Categories.FirstOrDefault(c =>
            c.Aliases.Any(a => a == kw || kw.StartsWith(a)));

        // FirstOrDefault over an array of value tuples returns the default tuple when nothing
        // matches, and its Key is then null, which is what this check detects. A category matches
        // when the keyword equals one of its aliases or starts with one, and the first category in
        // declared order wins. So "reports" lands in report, "daily report" lands in daily through
        // the "daily" prefix, and "계획서" lands in daily through the "계획" alias instead of reaching
        // the project plan template.
        if (cat.Key is not null)
        {
            // Keeps declaration order and materializes the list so Count and the loop share one
            // pass over Templates.
            var catTemplates = Templates.Where(t => t.Category == cat.Key).ToList();
            // Header row showing the category label and how many templates follow, with a hint
            // that Enter copies the whole form.
            items.Add(new LauncherItem(
                $"{cat.Label} {catTemplates.Count}개",
                "Enter: 양식 전체를 클립보드에 복사",
                null, null, null, "\uE8A5"));

            // TmplItem builds each template's full text right here, so every listed template is
            // generated on every query.
            foreach (var t in catTemplates)
                items.Add(TmplItem(t));

            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ── 양식 이름/키워드 검색 ──
        var matched = Templates.Where(t =>
            t.Name.Contains(kw, StringComparison.OrdinalIgnoreCase) ||
            t.Description.Contains(kw, StringComparison.OrdinalIgnoreCase) ||
            t.Tags.Any(tag => tag.Contains(kw, StringComparison.OrdinalIgnoreCase))).ToList();

        // The search above is a case-insensitive substring test, so short keywords fan out widely.
        // For example "pr" matches the two project templates through the "project" tag, the code
        // review checklist through "PR" in its description, and the approval form through the
        // "approval" tag, giving four results. If nothing matches, a single message row is
        // returned.
        if (matched.Count == 0)
        {
            // Echoes the trimmed query in its original case, not the lowercased keyword, and uses
            // a different icon string from the result rows.
            items.Add(new LauncherItem($"'{q}' 양식을 찾을 수 없습니다",
                "카테고리: meeting · report · email · project · review · onboard · handover · daily",
                null, null, null, "\uE783"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // Summary row with the match count, placed before the matching template rows.
        items.Add(new LauncherItem($"'{q}' 검색 결과 {matched.Count}개",
            "Enter: 양식 전체를 클립보드에 복사",
            null, null, null, "\uE8A5"));

        // Results follow Templates order, not relevance.
        foreach (var t in matched)
            items.Add(TmplItem(t));

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    /// <summary>
    /// Only items whose Data is a two-element tuple starting with "copy" and holding a string are
    /// handled. Header, category and message rows have null Data and fall straight through to the
    /// completed task.
    /// </summary>
    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Positional pattern that checks the tag and extracts the text in one step. The "copy" tag
        // must stay identical to the one written in TmplItem.
        if (item.Data is ("copy", string text))
        {
            try
            {
                // WPF clipboard access has to run on the UI thread, so the call is marshalled
                // through the application dispatcher. Dispatcher.Invoke blocks until it finishes
                // and rethrows any exception raised inside, such as the clipboard being held by
                // another process, so the catch below sees it.
                System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.Clipboard.SetText(text));
                // The success notice is sent only after SetText has returned without throwing.
                Services.NotificationService.Notify("업무 양식", "양식을 클립보드에 복사했습니다.");
            }
            catch (Exception ex)
            {
                // Failure is reported through the same notification channel with the exception
                // message, and nothing propagates to the caller.
                Services.NotificationService.Notify("업무 양식", $"클립보드 복사에 실패했습니다: {ex.Message}");
            }
        }
        // No asynchronous work is done, so a completed task is returned in every case.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds the template text now, not when Enter is pressed, so any date in the copied text is
    /// the date of the query. The ("copy", text) tuple in Data is the contract ExecuteAsync matches
    /// on.
    /// </summary>
    private static LauncherItem TmplItem(FormTemplate t) =>
        new(t.Name, t.Description,
            null, ("copy", t.Build()), null, "\uE8A5");

    // ══════════════════════════════════════
    //  회의록 빌더
    // ══════════════════════════════════════

    private static string BuildMeeting()
    {
        // Local calendar date. In "yyyy-MM-dd" the hyphens are literal characters, so the output
        // does not depend on culture separators.
        var d = DateTime.Today.ToString("yyyy-MM-dd");
        // Interpolated raw string literal: the indentation of the closing quotes is stripped from
        // every line, so content lines must stay indented at least that far. Literal braces would
        // need doubling because a single $ makes each brace start an interpolation.
        return $"""
            ■ 회의록

            ▸ 일시: {d} (  :  ~  :  )
            ▸ 장소:
            ▸ 참석자:
            ▸ 작성자:

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            ▸ 안건

            1.
            2.
            3.

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            ▸ 논의 내용

            ▸ 안건 1.
              -
              -

            ▸ 안건 2.
              -

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            ▸ 결정사항

            1.
            2.

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            ▸ 액션아이템 (Action Items)

            담당자         | 내용                      | 기한
            ─────────────────────────────────────────
                           |                           |
                           |                           |

            ▸ 다음 회의:
            """;
    }

    /// <summary>
    /// Only the title carries a date; every other field is left blank to fill in.
    /// </summary>
    private static string BuildWeeklyMeeting()
    {
        var d = DateTime.Today.ToString("yyyy-MM-dd");
        return $"""
            ■ 주간 팀 회의록 — {d}

            ▸ 참석:

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            ▸ 지난 주 회고 (Done)
              - 완료:
              - 미완료 및 이유:

            ▸ 이번 주 목표 (Plan)
              -
              -

            ▸ 이슈 / 블로킹 사항
              -

            ▸ 공유 사항
              -

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            ▸ 액션아이템

            담당자         | 내용                      | 기한
            ─────────────────────────────────────────
                           |                           |
            """;
    }

    // ══════════════════════════════════════
    //  보고서 빌더
    // ══════════════════════════════════════

    private static string BuildWeeklyReport()
    {
        // DayOfWeek runs from Sunday=0 to Saturday=6, and adding 6 modulo 7 gives days elapsed
        // since Monday. Wednesday (3) gives (3+6)%7 = 2, so the code steps back two days, while
        // Sunday (0) gives 6 and steps back to the previous Monday, placing Sunday in the week
        // just ending.
        var monday = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7));
        // The report period is Monday through Friday of that week, four days after Monday.
        var friday = monday.AddDays(4);
        return $"""
            ■ 주간 업무 보고서

            ▸ 기간: {monday:yyyy-MM-dd} ~ {friday:yyyy-MM-dd}
            ▸ 보고자:
            ▸ 소속:

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            1. 이번 주 완료 업무

              □
              □
              □

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            2. 진행 중 업무 (진척률)

              □ 업무명                    진척: 0%
                - 현황:

              □ 업무명                    진척: 0%
                - 현황:

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            3. 다음 주 예정 업무

              □
              □

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            4. 이슈 / 요청 사항

              -
            """;
    }

    /// <summary>
    /// Year and Month are interpolated as plain integers, so a single-digit month prints without a
    /// leading zero, unlike the padded MM format in other builders.
    /// </summary>
    private static string BuildMonthlyReport()
    {
        var now = DateTime.Today;
        return $"""
            ■ 월간 업무 보고서

            ▸ 기간: {now.Year}년 {now.Month}월
            ▸ 보고자:
            ▸ 소속:

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            1. 이달의 주요 성과

              ·
              ·
              ·

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            2. 핵심 지표 (KPI)

              항목                | 목표      | 실적      | 달성률
              ────────────────────────────────────────────────
                                  |           |           |
                                  |           |           |

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            3. 이슈 및 리스크

              · 이슈:
              · 대응:

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            4. 다음 달 계획

              ·
              ·

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            5. 지원 요청

              ·
            """;
    }

    /// <summary>
    /// The stage table comes with status values already filled in as placeholders, and only the
    /// reference date is generated.
    /// </summary>
    private static string BuildStatusReport()
    {
        var d = DateTime.Today.ToString("yyyy-MM-dd");
        return $"""
            ■ 업무 현황 보고서

            ▸ 기준일: {d}
            ▸ 보고자:
            ▸ 프로젝트/업무명:

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            ▸ 전체 진행률: [          ] 0%

            ▸ 단계별 현황

              단계             | 시작일      | 완료예정    | 상태
              ────────────────────────────────────────────────
              계획             |             |             | 완료
              개발/실행        |             |             | 진행중
              검토             |             |             | 예정
              완료             |             |             | 예정

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            ▸ 주요 완료 항목
              -

            ▸ 현재 진행 항목
              -

            ▸ 이슈 / 리스크
              - 이슈:
              - 영향도: 상 / 중 / 하
              - 대응방안:

            ▸ 다음 주요 마일스톤
              - 목표:         기한:
            """;
    }

    // ══════════════════════════════════════
    //  이메일 빌더
    // ══════════════════════════════════════

    private static string BuildRequestEmail()
    {
        // Long Korean date format. The Hangul characters are not format specifiers, so they are
        // copied literally between the year, month and day numbers.
        var today = DateTime.Today.ToString("yyyy년 MM월 dd일");
        // The date marks the day from which the blank number of business days in the deadline line
        // is counted.
        return $"""
            수신:
            참조:
            제목: [협조 요청]

            안녕하십니까, [발신자 소속/이름]입니다.

            [인사말 또는 감사 인사]

            다름이 아니라, [요청 배경 및 목적]과 관련하여 아래와 같이 협조를 요청드립니다.

            ─────────────────────────────────────
            ▸ 요청 내용

            1.
            2.

            ▸ 요청 기한:        {today} 기준  __ 영업일 이내
            ▸ 담당자:
            ▸ 관련 자료:        (별첨 참조)
            ─────────────────────────────────────

            바쁘신 중에 협조 부탁드리며, 문의사항은 언제든지 연락 주시기 바랍니다.

            감사합니다.

            [이름]  드림
            [소속] | [연락처] | [이메일]
            """;
    }

    private static string BuildApologyEmail()
    {
        // Today's date opens the apology sentence as the occurrence date of the matter.
        var today = DateTime.Today.ToString("yyyy년 MM월 dd일");
        return $"""
            수신:
            참조:
            제목: [사과]

            안녕하십니까, [발신자 소속/이름]입니다.

            {today} [사안 명칭]과 관련하여 [불편·피해] 사항이 발생한 것에 대해
            진심으로 사과의 말씀을 드립니다.

            ─────────────────────────────────────
            ▸ 발생 경위

              [사안 발생 일시·상황 간략 설명]

            ▸ 영향 범위

              [영향 받은 대상·범위]

            ▸ 원인 분석

              [근본 원인]

            ▸ 즉시 조치 내용

              ·
              ·

            ▸ 재발 방지 대책

              ·
              ·
            ─────────────────────────────────────

            다시 한번 불편을 드린 점 진심으로 사과드리며,
            추가 문의사항은 아래 연락처로 알려 주시면 신속히 처리하겠습니다.

            [이름]  드림
            [소속] | [연락처] | [이메일]
            """;
    }

    private static string BuildNoticeEmail()
    {
        // Today's date fills the start of the effective period, and the hour and minute stay blank
        // after it.
        var today = DateTime.Today.ToString("yyyy년 MM월 dd일");
        return $"""
            수신: 전체 / 해당팀
            참조:
            제목: [공지]

            안녕하십니까.

            [소속/담당자]에서 아래와 같이 안내드립니다.

            ─────────────────────────────────────
            ▸ 공지 제목:
            ▸ 적용 일시: {today}  시 분 ~
            ▸ 대상:

            ▸ 주요 내용

            1.
            2.
            3.

            ▸ 참고 사항

              -
            ─────────────────────────────────────

            문의사항은 [담당자명] ([연락처])으로 연락 부탁드립니다.

            감사합니다.
            [소속] [발신자명] 드림
            """;
    }

    // ══════════════════════════════════════
    //  프로젝트 빌더
    // ══════════════════════════════════════

    private static string BuildProjectPlan()
    {
        // The same date is used twice: as the written date and as the kickoff target in the
        // milestone table. The spaces after the kickoff date pad its ten characters out to the
        // column width.
        var d = DateTime.Today.ToString("yyyy-MM-dd");
        return $"""
            ■ 프로젝트 계획서

            ▸ 프로젝트명:
            ▸ 작성일: {d}
            ▸ PM / 담당팀:
            ▸ 문서 버전: v0.1

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            1. 배경 및 목적

              [프로젝트 추진 배경, 해결하려는 문제, 기대 효과]

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            2. 범위 (Scope)

              ▸ 포함 (In-Scope)
                -
                -

              ▸ 제외 (Out-of-Scope)
                -

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            3. 주요 일정 (Milestone)

              마일스톤            | 목표일        | 담당
              ──────────────────────────────────────────
              킥오프              | {d}       |
              요구사항 확정       |               |
              개발 완료           |               |
              테스트 완료         |               |
              오픈 / 완료         |               |

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            4. 역할 및 담당자 (RACI)

              역할                | 담당자        | 책임 범위
              ──────────────────────────────────────────────
              PM                  |               |
              개발                |               |
              QA                  |               |
              이해관계자          |               |

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            5. 리스크 관리

              리스크              | 영향도 | 대응방안
              ──────────────────────────────────────
                                  | 상/중/하|
                                  | 상/중/하|

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            6. 성공 기준 (Success Criteria)

              ·
              ·
            """;
    }

    private static string BuildProjectClose()
    {
        // The completion date defaults to the day the text is generated.
        var d = DateTime.Today.ToString("yyyy-MM-dd");
        return $"""
            ■ 프로젝트 완료 보고서

            ▸ 프로젝트명:
            ▸ 완료일: {d}
            ▸ PM:

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            1. 최종 결과 요약

              [1~2문장으로 프로젝트 완료 내용 요약]

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            2. 성과 vs 목표

              항목          | 목표        | 실적        | 비고
              ────────────────────────────────────────────────
              일정          |             |             |
              예산          |             |             |
              품질 기준     |             |             |

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            3. 주요 교훈 (Lessons Learned)

              ▸ 잘 된 점:
                -

              ▸ 개선이 필요한 점:
                -

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            4. 후속 조치

              항목                | 담당자    | 기한
              ──────────────────────────────────────
                                  |           |
            """;
    }

    // ══════════════════════════════════════
    //  리뷰·평가 빌더
    // ══════════════════════════════════════

    private static string BuildSelfReview()
    {
        // The year alone fills the evaluation period line, where the user picks half-year or full
        // year by hand, and the full date fills the written date.
        var d = DateTime.Today;
        return $"""
            ■ 성과 자기평가서

            ▸ 평가 기간: {d.Year}년 상반기 / 하반기 / 연간
            ▸ 성명:
            ▸ 소속·직책:
            ▸ 작성일:    {d:yyyy-MM-dd}

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            1. 기간 내 주요 업무 및 성과

              ▸ 업무/프로젝트명:
                - 내용:
                - 기여도:
                - 정량적 성과 (수치 포함):

              ▸ 업무/프로젝트명:
                - 내용:
                - 기여도:
                - 정량적 성과:

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            2. 역량 발전 사항

              ▸ 향상된 기술·역량:
                -

              ▸ 이수한 교육·자격:
                -

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            3. 미달 사항 및 원인·개선 계획

              ▸ 미달 항목:
                - 원인:
                - 개선 방향:

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            4. 차기 목표

              ▸ 업무 목표:
                -

              ▸ 역량 개발 계획:
                -

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            5. 지원 요청 사항

              -
            """;
    }

    private static string BuildCodeReview()
    {
        // Plain raw string with no $ and no date, so every call returns the same text.
        return """
            ■ 코드 리뷰 체크리스트

            ▸ PR 번호:    #
            ▸ 리뷰어:
            ▸ 작성자:
            ▸ 리뷰 일자:

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            ▸ 기능·로직

              [ ] 요구사항을 올바르게 구현했는가
              [ ] 엣지 케이스를 처리했는가
              [ ] 버그 또는 논리적 오류가 없는가
              [ ] 비즈니스 규칙을 준수했는가

            ▸ 코드 품질

              [ ] 변수/함수명이 의미를 명확히 전달하는가
              [ ] 코드 중복이 없는가 (DRY 원칙)
              [ ] 단일 책임 원칙을 지키는가
              [ ] 매직 넘버/문자열을 상수로 분리했는가

            ▸ 성능·보안

              [ ] 불필요한 DB·API 호출이 없는가
              [ ] 민감 정보가 코드에 노출되지 않는가
              [ ] SQL 인젝션·XSS 등 취약점이 없는가
              [ ] 메모리 누수 위험 요소가 없는가

            ▸ 테스트

              [ ] 핵심 로직의 단위 테스트가 있는가
              [ ] 테스트 커버리지가 충분한가
              [ ] 기존 테스트가 모두 통과하는가

            ▸ 문서·주석

              [ ] 복잡한 로직에 주석이 있는가
              [ ] API 문서가 업데이트되었는가
              [ ] README 또는 CHANGELOG가 갱신되었는가

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            ▸ 코멘트

              -
              -

            ▸ 결론: ☐ 승인  ☐ 수정 요청  ☐ 추가 논의 필요
            """;
    }

    // ══════════════════════════════════════
    //  온보딩 빌더
    // ══════════════════════════════════════

    private static string BuildOnboard()
    {
        // Non-interpolated like the code review checklist, so the text is fixed and contains no
        // generated date.
        return """
            ■ 신규 입사자 온보딩 체크리스트

            ▸ 입사자:
            ▸ 소속·직책:
            ▸ 입사일:
            ▸ 담당 멘토:

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            ▸ 입사 첫날 (D-Day)

              [ ] 사원증·출입 카드 수령
              [ ] PC / 업무 장비 수령
              [ ] 사내 계정 생성 (이메일·그룹웨어·VPN)
              [ ] 팀 소개 및 자리 배치
              [ ] 보안 서약서 서명
              [ ] 사내 규정·복무 안내 확인

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            ▸ 첫째 주 (1~5일)

              [ ] 팀 업무·프로세스 소개
              [ ] 주요 시스템·툴 접근 권한 설정
              [ ] 관련 부서 담당자 소개
              [ ] 업무 목표 초안 협의
              [ ] 사내 교육 이수 (필수 과정)

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            ▸ 첫째 달 (2~4주)

              [ ] 주요 프로젝트·업무 파악
              [ ] 첫 독립 업무 수행
              [ ] 1차 멘토·팀장 면담
              [ ] 개인 업무 목표 확정

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            ▸ 메모

              -
            """;
    }

    // ══════════════════════════════════════
    //  인수인계 / 지시 / 품의 빌더
    // ══════════════════════════════════════

    private static string BuildHandover()
    {
        // The format after the colon in the interpolation hole runs to the closing brace, so it
        // may contain spaces and Hangul literals.
        var d = DateTime.Today;
        return $"""
            업무 인수인계서

            인계자: ___________   인수자: ___________
            인계일: {d:yyyy년 MM월 dd일}   완료 예정일: ___________
            부서: ___________

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            1. 담당 업무 목록

              번호 | 업무명 | 진행상태 | 담당기간 | 비고
              -----|--------|----------|----------|----
                1  |        |          |          |
                2  |        |          |          |
                3  |        |          |          |

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            2. 진행 중인 업무 상세

              [업무명]
              - 현재 진행 단계:
              - 다음 처리 내용:
              - 관련 담당자:
              - 위치/경로: (파일/시스템/폴더)
              - 주의사항:

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            3. 관련 시스템·계정

              시스템명 | ID | 비고
              ---------|----|----
                       |    |

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            4. 주요 연락처

              이름 | 소속 | 연락처 | 관계
              -----|------|--------|----
                  |      |        |

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            5. 인수인계 특이사항 및 요청사항

              -

            인계자 서명: ___________   인수자 서명: ___________
            """;
    }

    private static string BuildTaskOrder()
    {
        var d = DateTime.Today;
        // The issue date is the only generated value; the remaining fields use underscore blanks
        // and check boxes.
        return $"""
            업무 지시서

            지시일: {d:yyyy년 MM월 dd일}
            지시자: ___________   수신자: ___________

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            ■ 업무 개요

              업무명:
              우선순위: □ 긴급  □ 높음  □ 보통  □ 낮음
              완료 기한:
              관련 프로젝트:

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            ■ 업무 내용 및 지시 사항

              1.
              2.
              3.

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            ■ 세부 요구사항

              -
              -

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            ■ 산출물·보고 방법

              산출물:
              보고 방법: □ 구두  □ 이메일  □ 문서  □ 시스템 등록
              보고 기한:

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            ■ 참고 자료

              -

            수신 확인: ___________   확인일: ___________
            """;
    }

    private static string BuildApproval()
    {
        var today = DateTime.Today;
        // The approval grid columns are fixed text. Only the drafting date is generated.
        return $"""
            품  의  서

            기안일: {today:yyyy년 MM월 dd일}
            기안자: ___________   부서: ___________

             결재 | 담당 | 팀장 | 부장 | 이사
             -----|------|------|------|----
                  |      |      |      |

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            ■ 제목:

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            ■ 목적 및 배경

              -

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            ■ 추진 내용

              1.
              2.
              3.

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            ■ 예산 현황 (해당 시)

              항목 | 금액 | 비고
              -----|------|----
                  |      |
              합계 |      |

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            ■ 일정

              착수: ___________   완료: ___________

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            ■ 기대 효과

              -

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            ■ 첨부 자료

              □ 없음   □ 견적서   □ 계획서   □ 기타: ___________
            """;
    }

    // ══════════════════════════════════════
    //  일일 업무 빌더
    // ══════════════════════════════════════

    private static string BuildWorkLog()
    {
        var d = DateTime.Today;
        // Explicit mapping keeps the weekday label in Korean whatever the current culture is,
        // which the "ddd" format would not. The discard arm covers Sunday, the only value not
        // listed.
        var week = d.DayOfWeek switch
        {
            DayOfWeek.Monday    => "월",
            DayOfWeek.Tuesday   => "화",
            DayOfWeek.Wednesday => "수",
            DayOfWeek.Thursday  => "목",
            DayOfWeek.Friday    => "금",
            DayOfWeek.Saturday  => "토",
            _                   => "일"
        };
        // The weekday character is placed in parentheses right after the long-format date.
        return $"""
            업무 일지

            날짜: {d:yyyy년 MM월 dd일} ({week}요일)   작성자: ___________

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            ■ 오늘 처리한 업무

              번호 | 업무 내용 | 소요 시간 | 완료 여부
              -----|-----------|-----------|----------
                1  |           |           | □
                2  |           |           | □
                3  |           |           | □
                4  |           |           | □
                5  |           |           | □

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            ■ 미완료·이월 업무

              -

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            ■ 협의·회의 사항

              -

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            ■ 특이사항 / 이슈

              -

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            ■ 내일 예정 업무

              1.
              2.
              3.
            """;
    }

    private static string BuildDailyReport()
    {
        var today = DateTime.Today;
        // Only the date is generated. The in-progress table keeps a percent sign in the progress
        // column for the user to put a number in front of.
        return $"""
            일일 업무 보고

            날짜: {today:yyyy년 MM월 dd일}   보고자: ___________   팀: ___________

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            ■ 금일 완료 업무

              1.
              2.
              3.

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            ■ 진행 중 업무

              업무명 | 진행률 | 완료 예정일 | 비고
              -------|--------|-------------|----
                    |       % |             |

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            ■ 내일 예정 업무

              1.
              2.
              3.

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            ■ 이슈 / 협조 요청

              □ 없음
              -

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            ■ 기타 공유 사항

              -
            """;
    }

    private static string BuildWorkPlan()
    {
        var today = DateTime.Today;
        // Day 1 exists in every month, so this constructor call is valid for any current date.
        var monthStart = new DateTime(today.Year, today.Month, 1);
        // Week headings are fixed seven-day blocks from the 1st (day 01, 08, 15 and 22), not
        // calendar weeks, and days after the 28th have no heading of their own. In the MM/dd
        // format the slash is the current culture's date separator, so the printed character may
        // not be a slash.
        return $"""
            주요 업무 계획표

            기간: {today:yyyy년 MM월}   작성자: ___________   부서: ___________
            작성일: {today:yyyy-MM-dd}

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            ■ 월간 주요 목표

              1.
              2.
              3.

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            ■ 주차별 업무 계획

              ▶ 1주차 ({monthStart:MM/dd} ~)
                -

              ▶ 2주차 ({monthStart.AddDays(7):MM/dd} ~)
                -

              ▶ 3주차 ({monthStart.AddDays(14):MM/dd} ~)
                -

              ▶ 4주차 ({monthStart.AddDays(21):MM/dd} ~)
                -

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            ■ 프로젝트·업무별 세부 계획

              번호 | 업무명 | 담당자 | 시작일 | 완료 예정일 | 우선순위 | 진행률
              -----|--------|--------|--------|-------------|----------|-------
                1  |        |        |        |             |          |    %
                2  |        |        |        |             |          |    %
                3  |        |        |        |             |          |    %

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            ■ 리스크 및 이슈

              -

            ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
            ■ 협조 필요 사항

              -
            """;
    }
}
