/*
 * Scores a message against weighted keyword tables for six categories and returns the best
 * category with a confidence value, or "general" when nothing scores enough. Detect lowercases the
 * text once and splits it into a set of words. Each keyword is then checked in one of two ways:
 * Hangul keywords of two or more characters (found with IsKorean) are searched for in the raw
 * lowercased text, and all other keywords are looked up in the word set. The summed weights per
 * category decide the winner; the top score sets the confidence, and a close runner-up lowers it.
 * Nothing is stored between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TortaRio.Services;

/// <summary>
/// Keyword-rule-based intent detector for automatic model routing.
/// Classifies user messages into intent categories.
///
/// Categories: coding / translation / analysis / creative / document / math / general
///
/// Detection is lightweight (no LLM call) — pure keyword + heuristic matching.
/// Falls back to "general" when no category reaches the minimum score.
/// </summary>
public static class IntentDetector
{
    // ─── 분류 키워드 정의 ───────────────────────────────────────────────────

    // 각 카테고리의 트리거 키워드 (한국어 + 영어)
    // 가중치(weight): 높을수록 해당 카테고리 확률 상승
    private static readonly Dictionary<string, (string Keyword, double Weight)[]> _keywords = new()
    {
        // ── 코딩 ──
        ["coding"] =
        [
            ("코드", 1.0), ("함수", 1.0), ("클래스", 1.0), ("버그", 1.2), ("디버그", 1.2),
            ("리팩토링", 1.5), ("컴파일", 1.2), ("에러", 0.8), ("구현", 0.9),
            ("개발", 0.7), ("테스트", 0.8), ("빌드", 1.0), ("배포", 0.8),
            ("커밋", 1.2), ("브랜치", 1.2), ("머지", 1.0), ("풀리퀘", 1.2),
            ("변수", 1.0), ("메서드", 1.2), ("인터페이스", 1.0), ("타입", 0.6),
            ("파라미터", 1.0), ("반환", 0.8), ("예외", 1.0), ("스택", 0.9),
            ("알고리즘", 1.2), ("자료구조", 1.2), ("정렬", 0.8), ("재귀", 1.0),
            ("루프", 0.9), ("API", 1.0), ("SDK", 1.0), ("라이브러리", 0.8),
            ("패키지", 0.8), ("모듈", 0.8), ("깃", 1.0), ("레포", 1.0),
            ("소스", 0.7), ("프로그래밍", 1.0), ("코딩", 1.2),
            ("code", 1.0), ("function", 1.0), ("class", 0.8), ("bug", 1.2),
            ("debug", 1.2), ("refactor", 1.5), ("compile", 1.2), ("error", 0.6),
            ("implement", 1.0), ("develop", 0.7), ("test", 0.7), ("build", 0.8),
            ("deploy", 0.8), ("commit", 1.2), ("branch", 1.2), ("merge", 1.0),
            ("variable", 1.0), ("method", 1.0), ("interface", 0.8), ("parameter", 1.0),
            ("return", 0.6), ("exception", 1.0), ("stack", 0.7), ("algorithm", 1.2),
            ("syntax", 1.2), ("runtime", 1.0), ("compile", 1.0),
            ("git", 1.2), ("npm", 1.0), ("pip", 1.0), ("nuget", 1.0), ("docker", 1.0),
        ],

        // ── 번역 ──
        ["translation"] =
        [
            ("번역", 2.0), ("영어로", 2.0), ("한국어로", 2.0), ("일본어로", 2.0),
            ("중국어로", 2.0), ("영문", 1.5), ("국문", 1.5), ("통역", 1.5),
            ("원문", 1.2), ("의역", 1.5), ("직역", 1.5),
            ("translate", 2.0), ("English", 1.0), ("Korean", 1.0), ("Japanese", 1.0),
            ("Chinese", 1.0), ("translation", 2.0), ("localize", 1.5), ("localization", 1.5),
        ],

        // ── 분석 ──
        ["analysis"] =
        [
            ("분석", 1.5), ("요약", 1.5), ("비교", 1.2), ("장점", 1.5), ("평가", 1.2),
            ("검토", 1.0), ("리뷰", 0.8), ("통계", 1.2), ("데이터", 0.8),
            ("트렌드", 1.0), ("인사이트", 1.2), ("근거", 1.0), ("원인", 0.8),
            ("결론", 0.8), ("핵심", 0.7),
            ("analyze", 1.5), ("summarize", 1.5), ("compare", 1.2), ("evaluate", 1.2),
            ("review", 0.8), ("statistics", 1.2), ("data", 0.6), ("trend", 1.0),
            ("insight", 1.2), ("pros", 1.0), ("cons", 1.0), ("conclusion", 0.8),
        ],

        // ── 창작 ──
        ["creative"] =
        [
            ("작성", 0.8), ("글쓰기", 1.5), ("스토리", 1.5), ("시", 1.2),
            ("소설", 1.5), ("에세이", 1.5), ("블로그", 1.2), ("카피", 1.2),
            ("슬로건", 1.5), ("제목", 0.8), ("아이디어", 1.0), ("창작",1.5),
            ("묘사", 1.2), ("대본", 1.5), ("가사", 1.5),
            ("story", 1.5), ("poem", 1.5), ("essay", 1.5), ("blog", 1.2),
            ("creative", 1.5), ("slogan", 1.5), ("copy", 0.8), ("fiction", 1.5),
            ("narrative", 1.2), ("lyrics", 1.5),
        ],

        // ── 문서 ──
        ["document"] =
        [
            ("보고서", 2.0), ("문서", 1.2), ("제안서", 2.0), ("기획서", 2.0),
            ("계획서", 1.8), ("발표자료", 2.0), ("프레젠테이션", 2.0), ("양식", 1.5),
            ("서식", 1.5), ("템플릿", 1.2), ("엑셀", 1.5), ("워드", 1.2),
            ("파워포인트", 1.5), ("PDF", 0.8), ("CSV", 1.0), ("회의록", 2.0),
            ("업무일지", 2.0), ("주간보고", 2.0), ("월간보고", 2.0),
            ("report", 1.8), ("document", 1.0), ("proposal", 2.0), ("presentation", 2.0),
            ("template", 1.2), ("spreadsheet", 1.5), ("excel", 1.5), ("memo", 1.2),
        ],

        // ── 수학 ──
        ["math"] =
        [
            ("수학", 1.5), ("계산", 1.2), ("방정식", 2.0), ("증명", 2.0),
            ("미적분", 2.0), ("통계", 1.0), ("확률", 1.5), ("행렬", 2.0),
            ("벡터", 1.5), ("미분", 2.0), ("적분", 2.0), ("함수", 0.5),
            ("그래프", 0.8), ("좌표", 1.5), ("기하", 1.5), ("삼각함수", 2.0),
            ("로그", 1.0), ("지수", 1.0), ("급수", 2.0), ("극한", 2.0),
            ("math", 1.5), ("calculate", 1.2), ("equation", 2.0), ("proof", 2.0),
            ("calculus", 2.0), ("probability", 1.5), ("matrix", 2.0), ("vector", 1.5),
            ("derivative", 2.0), ("integral", 2.0), ("theorem", 2.0), ("formula", 1.5),
            ("algebra", 1.5),
        ],
    };

    // ─── 카테고리 상수 ────────────────────────────────────────────────────────

    public static class Categories
    {
        /// <summary>
        /// These strings must match the keyword table keys exactly, because Detect returns the key
        /// it scored rather than a constant from here.
        /// </summary>
        public const string Coding      = "coding";
        public const string Translation = "translation";
        public const string Analysis    = "analysis";
        public const string Creative    = "creative";
        public const string Document    = "document";
        public const string Math        = "math";
        /// <summary>
        /// General has no keyword list; Detect returns it only from the empty-input exit and the
        /// low-score exit.
        /// </summary>
        public const string General     = "general";

        /// <summary>
        /// Lists all seven categories, General included, in the order they are declared above.
        /// </summary>
        public static readonly string[] All =
            [Coding, Translation, Analysis, Creative, Document, Math, General];
    }

    // ─── 메인 API ────────────────────────────────────────────────────────────

    /// <summary>
    /// 사용자 메시지를 분류하고 가장 가능성이 높은 의도 카테고리와 신뢰도를 반환합니다.
    /// </summary>
    /// <param name="message">사용자 입력 텍스트</param>
    /// <returns>(category, confidence): category = 카테고리 문자열, confidence = 0.0~1.0</returns>
    public static (string Category, double Confidence) Detect(string message)
    {
        // Null, empty or whitespace-only input skips scoring entirely and reports zero confidence.
        if (string.IsNullOrWhiteSpace(message))
            return (Categories.General, 0.0);

        // Lowercasing the message here and each keyword below makes matching case-insensitive, so
        // "English" in the table matches "english" or "ENGLISH" in the message.
        var lower = message.ToLowerInvariant();
        // Splitting is on whitespace and common punctuation only, so hyphens, slashes and quotes
        // stay inside tokens: "git-flow" is one token and does not match "git". The set drops
        // repeats, so a word used twice adds its weight once.
        var words = new HashSet<string>(
            lower.Split([' ', '\t', '\n', '\r', ',', '.', '!', '?', ';', ':', '(', ')', '[', ']', '{', '}'],
                       StringSplitOptions.RemoveEmptyEntries));

        var scores = new Dictionary<string, double>();
        // Despite its name, this ends up holding the highest single category score rather than a
        // sum; it is used only for the fallback check below.
        var totalMatches = 0.0;

        foreach (var (category, keywords) in _keywords)
        {
            var catScore = 0.0;
            // Each keyword adds its weight at most once per message. One keyword can sit under
            // several categories, e.g. "함수" scores for both coding and math.
            foreach (var (kw, weight) in keywords)
            {
                // 한영 혼합: 두 글자 이상의 한국어는 단어 경계 없이 포함 여부만 확인
                var isKorean = IsKorean(kw) && kw.Length > 1;
                // Hangul keywords of two or more characters match anywhere in the text, even
                // inside longer words or with particles attached ("번역해줘" contains "번역"). Every
                // other keyword, including single-syllable Hangul ones such as "시", must equal a
                // whole token.
                var matched = isKorean
                    ? lower.Contains(kw.ToLowerInvariant())
                    : words.Contains(kw.ToLowerInvariant());

                if (matched)
                {
                    catScore += weight;
                }
            }
            // Every category gets an entry, even zero when nothing matched, so the sorted array
            // below always holds six values.
            scores[category] = catScore;
            if (catScore > totalMatches) totalMatches = catScore;
        }

        // The top category needs at least 1.0 of weight. A message whose only hit is "error" (0.6)
        // falls back to general with confidence 0.
        if (totalMatches < 1.0)
            return (Categories.General, 0.0);

        // This starting value is never returned: the check above guarantees some score of at least
        // 1.0, so the loop always replaces it.
        var best = "general";
        var bestScore = 0.0;
        foreach (var (cat, score) in scores)
        {
            // Because the comparison is strict, on a tie the category met first during enumeration
            // keeps the win.
            if (score > bestScore)
            {
                bestScore = score;
                best = cat;
            }
        }

        // 신뢰도 = bestScore / 4 + 0.3, 최대 1.0으로 클리핑
        var confidence = Math.Min(1.0, bestScore / 4.0 + 0.3);

        // 두 번째 카테고리와 점수差가 작으면 confidence 감소 (모호한 입력)
        var sorted = scores.Values.OrderByDescending(s => s).ToArray();
        // sorted[0] equals bestScore, which is at least 1.0 here, so the ratio is defined.
        // Example: translation 2.0 and analysis 1.5 give 1.5/2.0 = 0.75 > 0.7, so the confidence
        // min(1, 0.5 + 0.3) = 0.8 drops to 0.64. An exact tie also triggers the cut.
        if (sorted.Length >= 2 && sorted[1] > 0 && sorted[1] / sorted[0] > 0.7)
            confidence *= 0.8;

        // The result ranges from 0.44 (a score of 1.0 with a close second: 0.55 × 0.8) up to 1.0,
        // which is reached once the top score is 2.8 or more with no close second.
        return (best, Math.Round(confidence, 2));
    }

    // ─── 내부 헬퍼 ───────────────────────────────────────────────────────────

    /// <summary>한글 포함 여부 (간단한 유니코드 범위 검사)</summary>
    private static bool IsKorean(string text)
    {
        // Returns true at the first Hangul character, so mixed Hangul and Latin text counts as
        // Korean; an empty string returns false.
        foreach (var ch in text)
        {
            // Precomposed syllables, the form ordinary Korean text uses.
            if (ch >= '\uAC00' && ch <= '\uD7A3') return true; // 한글 음절
            // Compatibility jamo, so standalone consonants and vowels also count.
            if (ch >= '\u3131' && ch <= '\u318E') return true; // 한글 자모
        }
        // Reached only when no character fell in either range, e.g. for keywords written purely in
        // Latin letters such as "API" or "git".
        return false;
    }
}
