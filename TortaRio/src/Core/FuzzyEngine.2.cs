/*
 * Scores every index entry against a typed query and returns the best few. Each entry goes down a
 * fixed ladder of match kinds and stops at the first that hits: exact name, prefix, substring,
 * Korean letter-component (jamo) match, Korean initial-consonant (chosung) match, then a loose
 * in-order letter match. Search drives the cached path (CalculateScoreFast and the Fast helpers).
 * That path reuses each entry's precomputed NameLower, NameJamo and NameChosung, and computes them
 * when they are empty. CalculateScore and its helpers run the same ladder on a raw target string.
 * Each tier returns a fixed base plus the entry's own Score, so the tier mostly decides rank and
 * Score orders items within it.
 */
using System.Linq;
using TortaRio.Services;

namespace TortaRio.Core;

/// <summary>
/// 런처 인덱스에서 쿼리에 맞는 항목을 Fuzzy 매칭으로 찾습니다.
/// </summary>
public class FuzzyEngine
{
    /// <summary>
    /// Source of the entries; Entries is read once per Search call.
    /// </summary>
    private readonly IndexService _index;

    public FuzzyEngine(IndexService index)
    {
        _index = index;
    }

    /// <summary>
    /// 쿼리 문자열과 일치하는 인덱스 항목들을 점수가 높은 순으로 반환합니다.
    /// 검색은 완전 일치 → 시작 일치 → 포함 일치 → 자모/초성 일치 → 순차 일치(Fuzzy) 순으로 평가됩니다.
    /// </summary>
    public IEnumerable<FuzzyResult> Search(string query, int maxResults = 7)
    {
        // Blank or whitespace-only input yields no results rather than listing everything.
        if (string.IsNullOrWhiteSpace(query)) return Enumerable.Empty<FuzzyResult>();

        // The query is lowered once here and names are lowered the same way, so matching ignores
        // case wherever ToLowerInvariant folds it.
        var normalized = query.Trim().ToLowerInvariant();
        var entries = _index.Entries;

        // 쿼리에 한글이 포함되어 있는지 사전 판단 (엔트리마다 반복 체크 방지)
        var queryHasKorean = false;
        // Set when any character is a full Hangul syllable or a standalone initial consonant; when
        // false, both Korean tiers are skipped for every entry. Example: "code" leaves it false,
        // while "ㅋㄷ" and "코드" set it true.
        foreach (var qc in normalized)
        {
            if ((qc >= '가' && qc <= '힣') || ChosungSet.Contains(qc))
            {
                queryHasKorean = true;
                break;
            }
        }

        // 대용량 인덱스는 PLINQ로 병렬 처리 (300건 초과)
        if (entries.Count > 300)
        {
            // The result is lazy: scoring runs when the caller enumerates it, and runs again on
            // every enumeration. Only entries scoring above zero are kept, and then the top
            // maxResults.
            return entries.AsParallel()
                .Select(e => new FuzzyResult(e, CalculateScoreFast(normalized, e, queryHasKorean)))
                .Where(r => r.Score > 0)
                .OrderByDescending(r => r.Score)
                .Take(maxResults);
        }

        // The sequential LINQ sort is stable, so entries with equal scores keep their index order.
        return entries
            .Select(e => new FuzzyResult(e, CalculateScoreFast(normalized, e, queryHasKorean)))
            .Where(r => r.Score > 0)
            .OrderByDescending(r => r.Score)
            .Take(maxResults);
    }

    /// <summary>
    /// 캐시된 NameLower/NameJamo 필드를 활용하여 ToLowerInvariant() 및 DecomposeToJamo() 재계산을 제거합니다.
    /// </summary>
    private static int CalculateScoreFast(string query, IndexEntry entry, bool queryHasKorean)
    {
        // Falls back to lowering Name when no cached lowercase name is set.
        var target = string.IsNullOrEmpty(entry.NameLower) ? entry.Name.ToLowerInvariant() : entry.NameLower;
        // Without this guard an empty query would match every entry at the exact or prefix tier,
        // since any string starts with "".
        if (query.Length == 0) return 0;

        // ① 완전 일치 (최고점)
        if (target == query) return 1000 + entry.Score;

        // ② 시작 일치 (높은 점수)
        if (target.StartsWith(query)) return 800 + entry.Score;

        // ③ 포함 일치
        if (target.Contains(query)) return 600 + entry.Score;

        // A query without Korean can score at neither Korean tier, so only the in-order letter
        // match is left.
        if (!queryHasKorean)
        {
            // 한글 쿼리가 아님: ④ Fuzzy 순차 일치만 시도 (자모/초성 처리 건너뜀)
            var fuzzyScore = FuzzyMatch(query, target);
            return fuzzyScore > 0 ? fuzzyScore + entry.Score : 0;
        }

        // ④ 자모 분리 매칭 (한글) — 캐시된 NameJamo 활용
        var jamoTarget = string.IsNullOrEmpty(entry.NameJamo) ? DecomposeToJamo(target) : entry.NameJamo;
        var jamoScore = JamoContainsScoreFast(jamoTarget, query);
        // A query made only of initial consonants has no full syllable, so this tier returns 0 and
        // it reaches the chosung tier below.
        if (jamoScore > 0) return jamoScore + entry.Score;

        // ⑤ 초성 매칭 (한글, 점수차등) — 캐시된 NameChosung 활용
        var chosungScore = ChosungMatchScoreFast(
            string.IsNullOrEmpty(entry.NameChosung) ? null : entry.NameChosung, target, query);
        if (chosungScore > 0) return chosungScore + entry.Score;

        // ⑥ 순차 일치 (Fuzzy)
        var fuzzy = FuzzyMatch(query, target);
        return fuzzy > 0 ? fuzzy + entry.Score : 0;
    }

    // ────────────── 점수 계산 (단일 + 스코어 누적) ──────────────

    /// <summary>
    /// 쿼리와 항목 이름을 비교하여 Fuzzy 점수를 산정합니다.
    /// 0 반환 시 매칭되지 않은 것을 의미합니다.
    /// </summary>
    internal static int CalculateScore(string query, string target, int baseScore)
    {
        // Same ladder as CalculateScoreFast, but decompositions are recomputed on every call and
        // nothing is lowered here, so the caller must pass query and target in the same casing.
        if (query.Length == 0) return 0;

        // ① 완전 일치 (최고점)
        if (target == query) return 1000 + baseScore;

        // ② 시작 일치 (높은 점수)
        if (target.StartsWith(query)) return 800 + baseScore;

        // ③ 포함 일치
        if (target.Contains(query)) return 600 + baseScore;

        // ④ 자모 분리 매칭 (한글)
        var jamoScore = JamoContainsScore(target, query);
        if (jamoScore > 0) return jamoScore + baseScore;

        // ⑤ 초성 매칭 (한글, 점수차등)
        var chosungScore = ChosungMatchScore(target, query);
        if (chosungScore > 0) return chosungScore + baseScore;

        // ⑥ 순차 일치 (Fuzzy)
        var fuzzy = FuzzyMatch(query, target);
        return fuzzy > 0 ? fuzzy + baseScore : 0;
    }

    /// <summary>
    /// 쿼리의 모든 글자가 target 안에 순서대로 등장하는지 확인합니다.
    /// 매칭 간격이 좁을수록 높은 점수를 부여합니다.
    /// </summary>
    internal static int FuzzyMatch(string query, string target)
    {
        int qi = 0, score = 0;
        // Starting at -1 makes a match at index 0 count as consecutive, so a first-letter hit
        // earns 30 plus 15.
        int lastMatch = -1;

        // Greedy: each query letter takes the earliest target position after the previous match,
        // and a tighter later alignment is never tried.
        for (int ti = 0; ti < target.Length && qi < query.Length; ti++)
        {
            if (query[qi] != target[ti]) continue;

            // 연속 매칭 보너스
            if (lastMatch == ti - 1) score += 30;
            else score += 10;

            // 첫 글자 보너스
            if (ti == 0) score += 15;

            lastMatch = ti;
            qi++;
        }

        // Example: for "vsc" in "visual studio code", v at 0 gives 45, s at 2 adds 10 and c at 14
        // adds 10, for 65. Totals below 50 are raised to 50, and any unmatched letter gives 0.
        return qi == query.Length ? Math.Max(score, 50) : 0;
    }

    // ────────────── 한글 자모 분리 ──────────────

    // 19개 초성 (Chosungs)
    private static readonly char[] Chosungs = "ㄱㄲㄴㄷㄸㄹㅁㅂㅃㅅㅆㅇㅈㅉㅊㅋㅌㅍㅎ".ToCharArray();

    // 21개 중성 (Jungsungs)
    private static readonly char[] Jungsungs = "ㅏㅐㅑㅒㅓㅔㅕㅖㅗㅘㅙㅚㅛㅜㅝㅞㅟㅠㅡㅢㅣ".ToCharArray();

    // 28개 종성 (첫 번째는 받침 없음 '\0')
    private static readonly char[] Jongsungs = { '\0', 'ㄱ', 'ㄲ', 'ㄳ', 'ㄴ', 'ㄵ', 'ㄶ', 'ㄷ', 'ㄹ', 'ㄺ', 'ㄻ', 'ㄼ', 'ㄽ', 'ㄾ', 'ㄿ', 'ㅀ', 'ㅁ', 'ㅂ', 'ㅄ', 'ㅅ', 'ㅆ', 'ㅇ', 'ㅈ', 'ㅊ', 'ㅋ', 'ㅌ', 'ㅍ', 'ㅎ' };

    /// <summary>한글 문자열을 자모 단위로 분리합니다.</summary>
    internal static string DecomposeToJamo(string text)
    {
        // Three slots per character cover the longest output of one syllable: initial, medial and
        // final.
        var sb = new System.Text.StringBuilder(text.Length * 3);
        foreach (var ch in text)
        {
            if (ch >= '가' && ch <= '힣')
            {
                // Syllables run from 0xAC00 as initial*588 + medial*28 + final. Example: '한' gives
                // code 10588, which is initial 18 (ㅎ), medial 0 (ㅏ) and final 4 (ㄴ), so it is
                // written as "ㅎㅏㄴ".
                int code = ch - 0xAC00;
                int initialIdx = code / (21 * 28);
                int medialIdx = (code / 28) % 21;
                int finalIdx = code % 28;
                sb.Append(Chosungs[initialIdx]);
                sb.Append(Jungsungs[medialIdx]);
                // Final index 0 means no final consonant, so the '\0' slot is never written out.
                if (finalIdx > 0) sb.Append(Jongsungs[finalIdx]);
            }
            else
            {
                // Other characters pass through unchanged, including standalone jamo typed by the
                // user, which lets a half-typed query like "부ㅈㅐ" line up with a decomposed name.
                sb.Append(ch);
            }
        }
        return sb.ToString();
    }

    /// <summary>완성형 한글 문자에서 초성만 추출합니다.</summary>
    internal static char GetChosung(char hangul)
    {
        // '\0' is the "no initial" marker that callers test for.
        if (hangul < '가' || hangul > '힣') return '\0';
        int code = hangul - 0xAC00;
        return Chosungs[code / (21 * 28)];
    }

    /// <summary>
    /// 대상 문자열이 쿼리의 자모를 포함하는지 확인합니다.
    /// "부ㅈㅐ" → "부재" 분해 후 "ㅂㅜㅈㅐ..." 포함 여부 검사.
    /// </summary>
    internal static int JamoContainsScore(string target, string query)
    {
        // The query needs at least one full syllable; pure-consonant queries are left to the
        // chosung tier.
        if (!HasKorean(query)) return 0;

        var targetJamo = DecomposeToJamo(target);
        var queryJamo = DecomposeToJamo(query);
        if (queryJamo.Length == 0 || targetJamo.Length == 0) return 0;

        // 완전 포함
        if (targetJamo.Contains(queryJamo))
        {
            // 맨 앞에서 시작하면 높은 점수
            return targetJamo.IndexOf(queryJamo) == 0 ? 580 : 550;
        }

        // 자모 순차 매칭 (부분 일치)
        int qi = 0;
        // Fallback: all query jamo must appear in order, gaps allowed, for the lowest Korean score
        // of 400.
        for (int ti = 0; ti < targetJamo.Length && qi < queryJamo.Length; ti++)
        {
            if (queryJamo[qi] == targetJamo[ti]) qi++;
        }

        return qi == queryJamo.Length ? 400 : 0;
    }

    // ────────────── 초성 검색 ──────────────

    private static readonly HashSet<char> ChosungSet = new("ㄱㄲㄴㄷㄸㄹㅁㅂㅃㅅㅆㅇㅈㅉㅊㅋㅌㅍㅎ");

    /// <summary>
    /// 초성 검색 점수를 구합니다.
    /// 혼합 입력 지원: "ㅍㄹㅈ" (전부 초성) 또는 "포ㄹㅈ" (부분 초성)
    /// 완성형 문자에서 초성만 추출하여 쿼리와 매칭합니다.
    /// </summary>
    internal static int ChosungMatchScore(string target, string query)
    {
        if (!HasChosung(query)) return 0;

        // 대상 문자열에서 초성 추출 + 나머지 문자 보존
        var targetChosungs = new List<char>();
        // The two lists stay index-aligned: each kept character adds one item to both, and spaces
        // and punctuation go to neither.
        var targetChars = new List<char>(); // 원본 문자 보존 (초성 아닌 글자 매칭용)
        foreach (var ch in target)
        {
            var cho = GetChosung(ch);
            if (cho != '\0')
            {
                targetChosungs.Add(cho);
                targetChars.Add(ch);
            }
            else if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9'))
            {
                // 영숫자도 포함
                targetChosungs.Add(ch);
                targetChars.Add(ch);
            }
        }

        // A name with no syllable, lowercase letter or digit cannot match at this tier.
        if (targetChosungs.Count == 0) return 0;

        // 전부 초성 쿼리 ("ㅍㄹㅈ"): 기존 초성 매칭
        if (IsChosung(query))
        {
            // Adjacent initials rank above spread-out ones. For "포털 자료" the initials are ㅍㅌㅈㄹ (the
            // space is dropped), so "ㅌㅈ" is consecutive and scores 520, while "ㅍㅈ" is only in
            // order and scores 480.
            if (ContainsChosungConsecutive(targetChosungs, query)) return 520;
            if (ContainsChosungSubsequence(targetChosungs, query)) return 480;
            return 0;
        }

        // 혼합 쿼리 ("포ㄹㅈ"): 초성 또는 일치 문자로 순차 매칭
        return MixedChosungMatch(targetChars, targetChosungs, query);
    }

    /// <summary>
    /// 초성 연속 부분 문자열 매칭. 예: targetChosungs=['ㅍ','ㄹ','ㅈ','ㄹ'], query="ㄹㅈ" → true
    /// </summary>
    private static bool ContainsChosungConsecutive(List<char> targetChosungs, string query)
    {
        // When the query is longer than the list the loop never runs and the result is false.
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

    /// <summary>
    /// 초성 순차(subsequence) 매칭 — 간격이 있어도 순서대로 매칭.
    /// 예: targetChosungs=['ㅎ','ㄱ','ㄹ'], query="ㅎㄹ" → true
    /// </summary>
    private static bool ContainsChosungSubsequence(List<char> targetChosungs, string query)
    {
        int qi = 0;
        for (int ti = 0; ti < targetChosungs.Count && qi < query.Length; ti++)
        {
            if (targetChosungs[ti] == query[qi]) qi++;
        }
        return qi == query.Length;
    }

    /// <summary>
    /// 혼합 초성 매칭: 쿼리 글자가 초성이면 초성 비교, 아닌 부분은 원문 그대로 비교.
    /// </summary>
    private static int MixedChosungMatch(List<char> targetChars, List<char> targetChosungs, string query)
    {
        // One index walks both aligned lists, and the query letters must appear in order with gaps
        // allowed. Example: "포ㅈㄹ" against "포털 자료" matches 포 at 0, ㅈ at 2 and ㄹ at 3, scoring 460.
        int qi = 0;
        for (int ti = 0; ti < targetChars.Count && qi < query.Length; ti++)
        {
            var qc = query[qi];
            if (ChosungSet.Contains(qc))
            {
                // 초성 쿼리 글자 → 대상의 초성과 비교
                if (targetChosungs[ti] == qc)
                    qi++;
            }
            else
            {
                // 일반 글자 → 대상의 원문 글자와 비교
                if (targetChars[ti] == qc)
                    qi++;
            }
        }
        return qi == query.Length ? 460 : 0;
    }

    // ────────────── 캐시 기반 Fast 오버로드 ──────────────

    /// <summary>자모 분리 매칭 (캐시된 jamo 문자열을 사용)</summary>
    private static int JamoContainsScoreFast(string targetJamo, string query)
    {
        // Same scoring as JamoContainsScore, but only the query is decomposed; the target jamo
        // comes from the cache.
        if (!HasKorean(query)) return 0;

        var queryJamo = DecomposeToJamo(query);
        if (queryJamo.Length == 0 || targetJamo.Length == 0) return 0;

        if (targetJamo.Contains(queryJamo))
            return targetJamo.IndexOf(queryJamo, StringComparison.Ordinal) == 0 ? 580 : 550;

        int qi = 0;
        for (int ti = 0; ti < targetJamo.Length && qi < queryJamo.Length; ti++)
        {
            if (queryJamo[qi] == targetJamo[ti]) qi++;
        }
        return qi == queryJamo.Length ? 400 : 0;
    }

    /// <summary>
    /// 초성 매칭 (캐시된 chosung·lower 문자열을 사용, target 재계산 없음)
    /// </summary>
    private static int ChosungMatchScoreFast(string? targetChosung, string targetLower, string query)
    {
        if (!HasChosung(query)) return 0;

        if (IsChosung(query))
        {
            // A pure-consonant query needs the cached initials string; when it is missing this
            // tier scores 0 instead of deriving initials from the name.
            if (string.IsNullOrEmpty(targetChosung)) return 0;
            // 초성 연속 매칭
            if (targetChosung.Contains(query, StringComparison.Ordinal)) return 520;
            // 초성 순차 매칭
            int qi2 = 0;
            // The same in-order test as ContainsChosungSubsequence, run on the cached string.
            for (int ti2 = 0; ti2 < targetChosung.Length && qi2 < query.Length; ti2++)
            {
                if (targetChosung[ti2] == query[qi2]) qi2++;
            }
            return qi2 == query.Length ? 480 : 0;
        }

        // 혼합 쿼리: targetLower를 직접 순회하여 DecomposeToJamo 재계산 없이 처리
        int qi = 0;
        // Walks every character of the lowered name, unlike MixedChosungMatch, so a space or
        // punctuation mark in the query can match the same character in the name here.
        for (int ti = 0; ti < targetLower.Length && qi < query.Length; ti++)
        {
            var qc = query[qi];
            var tc = targetLower[ti];
            if (ChosungSet.Contains(qc))
            {
                // 초성 쿼리 글자 → 대상 글자의 초성 추출 후 비교
                char toc = GetChosung(tc);
                if (toc == '\0')
                {
                    // 영숫자 포함 컬럼 처리
                    if ((tc >= 'a' && tc <= 'z') || (tc >= '0' && tc <= '9')) toc = tc;
                }
                if (toc == qc) qi++;
            }
            else
            {
                if (tc == qc) qi++;
            }
        }
        return qi == query.Length ? 460 : 0;
    }

    /// <summary>
    /// Counts only full syllables; standalone jamo do not make text Korean here.
    /// </summary>
    private static bool HasKorean(string text)
        => text.Any(c => c >= '가' && c <= '힣');

    internal static bool HasChosung(string text)
        => text.Any(c => ChosungSet.Contains(c));

    /// <summary>
    /// 특정 문자열의 특정 부분 문자열이 포함되어 있는지 확인합니다. (초성 전용)
    /// </summary>
    internal static bool ContainsChosung(string target, string chosungQuery)
    {
        // Only syllables contribute initials here; letters and digits are dropped, unlike in
        // ChosungMatchScore.
        var targetChosungs = target.Select(c => GetChosung(c)).Where(c => c != '\0').ToList();
        // Fewer initials than query letters can match neither consecutively nor in order.
        if (targetChosungs.Count < chosungQuery.Length) return false;
        return ContainsChosungConsecutive(targetChosungs, chosungQuery)
            || ContainsChosungSubsequence(targetChosungs, chosungQuery);
    }

    /// <summary>
    /// Empty text is not treated as a consonant query, even though All would be true for it.
    /// </summary>
    internal static bool IsChosung(string text)
        => text.Length > 0 && text.All(c => ChosungSet.Contains(c));
}

/// <summary>Fuzzy 매칭 결과 (항목 + 관련성 점수)</summary>
public record FuzzyResult(IndexEntry Entry, int Score);
