/*
 * Scores every index entry against the typed query and returns the best few, highest first. Search
 * trims and lowercases the query, checks once whether it holds Hangul syllables or initial
 * consonants, and passes each entry to CalculateScoreFast. That method tries exact, prefix,
 * substring, jamo, initial-consonant and in-order letter matching, stops at the first that hits,
 * and adds the entry's own Score. The Korean steps reuse the entry's precomputed lowercase, jamo
 * and initial strings when present; CalculateScore runs the same ladder on a bare string,
 * rebuilding them each call.
 */
using TortaRio.Services;
using System.Linq;

namespace TortaRio.Core;

public class FuzzyEngine
{
    private readonly IndexService _index;

    // ─── 한글 초성 테이블 ────────────────────────────────────────────────────
    private static readonly char[] Chosungs = { 'ㄱ','ㄲ','ㄴ','ㄷ','ㄸ','ㄹ','ㅁ','ㅂ','ㅃ','ㅅ','ㅆ','ㅇ','ㅈ','ㅉ','ㅊ','ㅋ','ㅌ','ㅍ','ㅎ' };
    /// <summary>
    /// Lets query characters be classed as initial consonants in constant time.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<char> ChosungSet = new(Chosungs);
    /// <summary>
    /// 21 vowels × 28 final slots = 588 syllables per initial, the divisor DecomposeToJamo uses.
    /// </summary>
    private static readonly char[] Jungsungs = { 'ㅏ','ㅐ','ㅑ','ㅒ','ㅓ','ㅔ','ㅕ','ㅖ','ㅗ','ㅘ','ㅙ','ㅚ','ㅛ','ㅜ','ㅝ','ㅞ','ㅟ','ㅠ','ㅡ','ㅢ','ㅣ' };
    /// <summary>
    /// Slot 0 means no final consonant; its '\0' is never emitted.
    /// </summary>
    private static readonly char[] Jongsungs = { '\0','ㄱ','ㄲ','ㄳ','ㄴ','ㄵ','ㄶ','ㄷ','ㄹ','ㄺ','ㄻ','ㄼ','ㄽ','ㄾ','ㄿ','ㅀ','ㅁ','ㅂ','ㅄ','ㅅ','ㅆ','ㅇ','ㅈ','ㅊ','ㅋ','ㅌ','ㅍ','ㅎ' };

    public FuzzyEngine(IndexService index)
    {
        _index = index;
    }

    /// <summary>
    /// Lazy: scoring runs only when the caller enumerates, and again on each enumeration. Blank
    /// queries yield nothing, zero scores are dropped, and at most maxResults remain.
    /// </summary>
    public System.Collections.Generic.IEnumerable<FuzzyResult> Search(string query, int maxResults = 7)
    {
        if (string.IsNullOrWhiteSpace(query)) return Enumerable.Empty<FuzzyResult>();

        // The scorers use case-sensitive comparisons against lowercase names, so the query must be
        // lowercased too; "  Note " becomes "note".
        var normalized = query.Trim().ToLowerInvariant();
        var entries = _index.Entries; // 스냅샷 직접 참조 — 복사 없음

        // 쿼리에 한글이 있는지 한 번만 확인 (루프 바깥으로 끌어올림)
        bool queryHasKorean = false;
        // When no character is a syllable or initial consonant, every entry skips both Korean
        // steps.
        foreach (char c in normalized)
        {
            if (c >= 0xAC00 && c <= 0xD7A3 || ChosungSet.Contains(c)) { queryHasKorean = true; break; }
        }

        // 항목 수가 300개를 넘으면 PLINQ(병렬)로 처리
        if (entries.Count > 300)
        {
            // CalculateScoreFast only reads static tables, so entries can be scored on any thread.
            return entries
                .AsParallel()
                .Select(e => new FuzzyResult(e, CalculateScoreFast(normalized, e, queryHasKorean)))
                .Where(r => r.Score > 0)
                .OrderByDescending(r => r.Score)
                .Take(maxResults);
        }

        return entries
            .Select(e => new FuzzyResult(e, CalculateScoreFast(normalized, e, queryHasKorean)))
            .Where(r => r.Score > 0)
            .OrderByDescending(r => r.Score)
            .Take(maxResults);
    }

    /// <summary>
    /// 인덱스 항목에 사전 계산된 lowercase name을 활용하는 가속 스코어링.
    /// </summary>
    private static int CalculateScoreFast(string query, IndexEntry entry, bool queryHasKorean)
    {
        // NameLower가 없는 경우 폴백
        var targetLower = string.IsNullOrEmpty(entry.NameLower) ? entry.Name.ToLowerInvariant() : entry.NameLower;

        // Each tier returns at once, so an entry gets only its best tier plus entry.Score: query
        // "note" gives 1000 for "note", 800 for "notepad", 600 for "my notes". An empty NameLower
        // falls back to lowercasing Name.
        if (query.Length == 0) return 0;

        // 1. Exact match (Highest priority)
        if (targetLower == query) return 1000 + entry.Score;

        // 2. StartsWith match (High priority)
        if (targetLower.StartsWith(query)) return 800 + entry.Score;

        // 3. Contains match
        if (targetLower.Contains(query)) return 600 + entry.Score;

        if (!queryHasKorean)
        {
            // 한글 없는 쿼리: 단일 FuzzyMatch 호출
            int f = FuzzyMatch(query, targetLower);
            // A miss returns 0 without entry.Score, so Search drops the entry whatever its Score.
            return f > 0 ? f + entry.Score : 0;
        }

        // 한글 쿼리: NameJamo / NameChosung 사전 계산 활용
        // 4. Jamo contains
        int jamo = JamoContainsScoreFast(!string.IsNullOrEmpty(entry.NameJamo) ? entry.NameJamo : DecomposeToJamo(targetLower), query);
        // Needs a full syllable in the query; bare initials such as "ㅎㄱ" score 0 here and fall to
        // the initial-consonant step.
        if (jamo > 0) return jamo + entry.Score;

        // 5. Chosung match
        int chosung = ChosungMatchScoreFast(!string.IsNullOrEmpty(entry.NameChosung) ? entry.NameChosung : null, targetLower, query);
        // With null, an all-initial query scores 0, but mixed queries still match because they
        // read targetLower.
        if (chosung > 0) return chosung + entry.Score;

        // 6. Subsequence Fuzzy match
        int fuzzy = FuzzyMatch(query, targetLower);
        if (fuzzy > 0) return fuzzy + entry.Score;

        return 0;
    }

    /// <summary>단일 쿼리 채점</summary>
    internal static int CalculateScore(string query, string target, int baseScore = 0)
    {
        // No lowercasing or precomputed forms here, so comparisons are case-sensitive: target
        // "Note" never equals query "note".
        if (query.Length == 0) return 0;

        // 1. Exact match (Highest priority)
        if (target == query) return 1000 + baseScore;

        // 2. StartsWith match (High priority)
        if (target.StartsWith(query)) return 800 + baseScore;

        // 3. Contains match
        if (target.Contains(query)) return 600 + baseScore;

        // 4. Jamo match (Korean) — 타겟을 자모로 분해하여 쿼리 매칭
        int jamoScore = JamoContainsScore(target, query);
        if (jamoScore > 0) return jamoScore + baseScore;

        // 5. Chosung match (Korean)
        int chosungScore = ChosungMatchScore(target, query);
        if (chosungScore > 0) return chosungScore + baseScore;

        // 6. Subsequence Fuzzy match
        int fuzzyScore = FuzzyMatch(query, target);
        if (fuzzyScore > 0) return fuzzyScore + baseScore;

        return 0;
    }

    /// <summary>
    /// Greedy in-order match: each query character takes the next equal target character, earning
    /// 30 if adjacent to the previous match, else 10, plus 15 at index 0. lastMatchIndex starts at
    /// -1, so a match at index 0 earns 45. E.g. "vsc" in "visual studio code" hits 0, 2 and 14 for
    /// 45+10+10 = 65.
    /// </summary>
    internal static int FuzzyMatch(string query, string target)
    {
        int qIdx = 0;
        int tIdx = 0;
        int score = 0;
        int lastMatchIndex = -1;

        while (qIdx < query.Length && tIdx < target.Length)
        {
            if (query[qIdx] == target[tIdx])
            {
                // Bonus for consecutive matches
                if (lastMatchIndex == tIdx - 1) score += 30;
                else score += 10;

                // Bonus for matching at start
                if (tIdx == 0) score += 15;

                lastMatchIndex = tIdx;
                qIdx++;
            }
            tIdx++;
        }

        // A full match earns at least 50: "xz" in "axbz" earns 20 and is lifted to 50. An empty
        // query also gets 50.
        return qIdx == query.Length ? Math.Max(score, 50) : 0;
    }

    /// <summary>한글 음절을 초성+중성+종성 자모로 분해</summary>
    internal static string DecomposeToJamo(string text)
    {
        // At most three jamo per syllable; other characters stay single.
        var sb = new System.Text.StringBuilder(text.Length * 3);
        foreach (char c in text)
        {
            if (c >= 0xAC00 && c <= 0xD7A3)
            {
                // Syllables count from 0xAC00 as initial × 588 + vowel × 28 + final. E.g. '한' is
                // 0xD55C: code 10588 gives initial 18 'ㅎ', vowel 0 'ㅏ', final 4 'ㄴ'.
                int code = c - 0xAC00;
                int cho = code / 588;
                int jung = (code % 588) / 28;
                int jong = code % 28;
                sb.Append(Chosungs[cho]);
                sb.Append(Jungsungs[jung]);
                if (jong > 0) sb.Append(Jongsungs[jong]);
            }
            else
            {
                // Letters, digits, spaces and standalone jamo pass through, so only syllables
                // expand.
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    /// <summary>한글 음절에서 초성만 추출</summary>
    internal static char GetChosung(char hangul)
    {
        if (hangul < 0xAC00 || hangul > 0xD7A3) return '\0';
        int code = hangul - 0xAC00;
        return Chosungs[code / 588];
    }

    /// <summary>자모 분해 매칭 — 타겟을 자모로 분해 후 쿼리 문자열 포함 여부 확인</summary>
    internal static int JamoContainsScore(string target, string query)
    {
        // Only queries with a full syllable get jamo matching.
        if (!HasKorean(query)) return 0;
        var targetJamo = DecomposeToJamo(target);
        var queryJamo = DecomposeToJamo(query);

        if (queryJamo.Length == 0 || targetJamo.Length == 0) return 0;

        // 완전 자모 포함
        if (targetJamo.Contains(queryJamo))
        {
            // A syllable typed without its final still hits: "하" becomes "ㅎㅏ", which starts
            // "ㅎㅏㄴㄱㅡㄹ" for "한글" and scores 580; found later it scores 550, and a gapped in-order
            // match scores 400.
            int pos = targetJamo.IndexOf(queryJamo);
            return pos == 0 ? 580 : 550;
        }

        // 자모 subsequence fuzzy
        int qi = 0;
        for (int ti = 0; ti < targetJamo.Length && qi < queryJamo.Length; ti++)
        {
            if (queryJamo[qi] == targetJamo[ti]) qi++;
        }
        if (qi == queryJamo.Length) return 400;

        return 0;
    }

    /// <summary>문자열에 초성이 하나라도 포함되어 있는지</summary>
    internal static bool HasChosung(string text) => text.Any(c => ChosungSet.Contains(c));
    /// <summary>
    /// False on empty, so an empty query never takes the initials-only path.
    /// </summary>
    internal static bool IsChosung(string text) => text.Length > 0 && text.All(c => ChosungSet.Contains(c));
    private static bool HasKorean(string text) => text.Any(c => c >= 0xAC00 && c <= 0xD7A3);


    /// <summary>초성 매칭 — 타겟에서 초성만 추출하여 쿼리 초성과 비교</summary>
    internal static int ChosungMatchScore(string target, string query)
    {
        if (!HasChosung(query)) return 0;

        // 타겟에서 초성만 추출
        var targetChosungs = new System.Collections.Generic.List<char>();
        // Parallel lists, one slot per kept character: its initial, or the lowercase letter or
        // digit itself, beside the original. Spaces, punctuation and uppercase letters are
        // dropped.
        var targetChars = new System.Collections.Generic.List<char>();
        foreach (char c in target)
        {
            char cho = GetChosung(c);
            if (cho != '\0')
            {
                targetChosungs.Add(cho);
                targetChars.Add(c);
            }
            else if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'))
            {
                targetChosungs.Add(c);
                targetChars.Add(c);
            }
        }

        if (targetChosungs.Count == 0) return 0;

        // 쿼리 전체가 초성인 경우: 초성 연속 매칭
        if (IsChosung(query))
        {
            // target 초성 리스트에서 query 초성열이 연속으로 나타나는지
            if (ContainsChosungConsecutive(targetChosungs, query))
                return 520;

            // subsequence 허용
            if (ContainsChosungSubsequence(targetChosungs, query))
                return 480;

            return 0;
        }

        // 혼합 매칭: 초성과 일반 문자가 섞인 쿼리 (예: 'ㅋaㅎe')
        return MixedChosungMatch(targetChars, targetChosungs, query);
    }

    /// <summary>
    /// Adjacent run of initials, scoring 520 above the gapped 480. E.g. "ㅎㄱ" matches [ㅎ,ㄱ,ㅇ] at 0.
    /// A query longer than the list never loops and is false.
    /// </summary>
    private static bool ContainsChosungConsecutive(System.Collections.Generic.List<char> targetChosungs, string query)
    {
        for (int i = 0; i <= targetChosungs.Count - query.Length; i++)
        {
            bool match = true;
            for (int j = 0; j < query.Length; j++)
            {
                if (targetChosungs[i + j] != query[j]) { match = false; break; }
            }
            if (match) return true;
        }
        return false;
    }

    private static bool ContainsChosungSubsequence(System.Collections.Generic.List<char> targetChosungs, string query)
    {
        int qi = 0;
        for (int ti = 0; ti < targetChosungs.Count && qi < query.Length; ti++)
        {
            if (targetChosungs[ti] == query[qi]) qi++;
        }
        return qi == query.Length;
    }

    /// <summary>
    /// An initial in the query is compared with the slot's initial, any other character with the
    /// original; the target index always advances. E.g. "한글 doc" keeps [한,글,d,o,c] with initials
    /// [ㅎ,ㄱ,d,o,c], and "ㅎ글" matches at 0 and 1 for 460.
    /// </summary>
    private static int MixedChosungMatch(
        System.Collections.Generic.List<char> targetChars,
        System.Collections.Generic.List<char> targetChosungs,
        string query)
    {
        int qi = 0;
        int ti = 0;
        while (qi < query.Length && ti < targetChars.Count)
        {
            char qc = query[qi];
            if (ChosungSet.Contains(qc))
            {
                // 쿼리 초성이면 타겟 초성과 비교
                if (targetChosungs[ti] == qc) qi++;
            }
            else
            {
                if (targetChars[ti] == qc) qi++;
            }
            ti++;
        }
        return qi == query.Length ? 460 : 0;
    }

    /// <summary>자모 분해 매칭 (사전 분해된 타겟 사용 — 매 검색마다 재분해하지 않음)</summary>
    private static int JamoContainsScoreFast(string targetJamo, string query)
    {
        // Same scores as JamoContainsScore; only the query is decomposed per entry.
        if (!HasKorean(query)) return 0;
        var queryJamo = DecomposeToJamo(query);
        if (queryJamo.Length == 0 || targetJamo.Length == 0) return 0;

        if (targetJamo.Contains(queryJamo))
        {
            int pos = targetJamo.IndexOf(queryJamo, StringComparison.Ordinal);
            return pos == 0 ? 580 : 550;
        }

        int qi = 0;
        for (int ti = 0; ti < targetJamo.Length && qi < queryJamo.Length; ti++)
        {
            if (queryJamo[qi] == targetJamo[ti]) qi++;
        }
        return qi == queryJamo.Length ? 400 : 0;
    }

    /// <summary>초성 매칭 (사전 계산된 초성 열 사용 — GetChosung 반복 호출 제거)</summary>
    private static int ChosungMatchScoreFast(string? targetChosung, string targetLower, string query)
    {
        if (!HasChosung(query)) return 0;

        if (IsChosung(query))
        {
            if (string.IsNullOrEmpty(targetChosung)) return 0;
            // An ordinal substring test gives 520 for an adjacent run; an in-order match with gaps
            // gives 480.
            if (targetChosung.Contains(query, StringComparison.Ordinal)) return 520;
            // subsequence
            int qi = 0;
            for (int ti = 0; ti < targetChosung.Length && qi < query.Length; ti++)
                if (targetChosung[ti] == query[qi]) qi++;
            return qi == query.Length ? 480 : 0;
        }

        // 혼합 매칭 (targetLower 기반으로 처리)
        int q = 0, t = 0;
        // Walks targetLower directly, so spaces and punctuation also take a step and match only an
        // identical plain query character.
        while (q < query.Length && t < targetLower.Length)
        {
            var qc = query[q];
            char tc = targetLower[t];
            if (ChosungSet.Contains(qc))
            {
                char tcCho = GetChosung(tc);
                if (tcCho == '\0' && ((tc >= 'a' && tc <= 'z') || (tc >= '0' && tc <= '9'))) tcCho = tc;
                if (tcCho == qc) q++;
            }
            else
            {
                if (tc == qc) q++;
            }
            t++;
        }
        return q == query.Length ? 460 : 0;
    }

    /// <summary>채점용 초성 포함 확인</summary>
    internal static bool ContainsChosung(string target, string chosungQuery)
    {
        var targetChosungs = target.Select(GetChosung).Where(c => c != '\0').ToList();
        // Keeps only syllable initials, dropping letters and digits. A query longer than that list
        // fails, and an empty query passes.
        if (targetChosungs.Count < chosungQuery.Length) return false;
        return ContainsChosungConsecutive(targetChosungs, chosungQuery)
            || ContainsChosungSubsequence(targetChosungs, chosungQuery);
    }
}
