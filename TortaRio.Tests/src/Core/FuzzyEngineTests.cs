/*
 * Pins down the scoring rules of FuzzyEngine, which ranks launcher results. CalculateScore must
 * put exact matches at 1000 or more, prefixes from 800 up to 1000, and substrings from 600 up to
 * 800. Unrelated or empty queries must score 0, and baseScore is added on top. FuzzyMatch scores
 * scattered-letter subsequences, while the Korean helpers match by decomposed letters and by
 * initial consonants. The final two tests compare Korean cases across these paths through
 * CalculateScore, so moving any score band can break them as well as the band tests.
 */
using TortaRio.Core;
using FluentAssertions;
using Xunit;

namespace TortaRio.Tests.Core;

public class FuzzyEngineTests
{
    [Fact]
    public void CalculateScore_ExactMatch_ReturnsHighestScore()
    {
        int score = FuzzyEngine.CalculateScore("notepad", "notepad");
        score.Should().BeGreaterThanOrEqualTo(1000);
    }

    [Fact]
    public void CalculateScore_PrefixMatch_ReturnsHighScore()
    {
        int score = FuzzyEngine.CalculateScore("note", "notepad");
        // "note" starts "notepad" without equalling it, so it must stay below the exact band.
        score.Should().BeGreaterThanOrEqualTo(800);
        score.Should().BeLessThan(1000);
    }

    [Fact]
    public void CalculateScore_ContainsMatch_ReturnsMediumScore()
    {
        int score = FuzzyEngine.CalculateScore("pad", "notepad");
        // "pad" occurs only at the end of "notepad", so it must fall in the substring band, below
        // any prefix.
        score.Should().BeGreaterThanOrEqualTo(600);
        score.Should().BeLessThan(800);
    }

    [Fact]
    public void CalculateScore_NoMatch_ReturnsZero()
    {
        int score = FuzzyEngine.CalculateScore("xyz", "notepad");
        score.Should().Be(0);
    }

    [Fact]
    public void CalculateScore_EmptyQuery_ReturnsZero()
    {
        int score = FuzzyEngine.CalculateScore("", "notepad");
        score.Should().Be(0);
    }

    [Fact]
    public void CalculateScore_BaseScore_AddsToResult()
    {
        int scoreWithBase = FuzzyEngine.CalculateScore("notepad", "notepad", baseScore: 100);
        int scoreWithoutBase = FuzzyEngine.CalculateScore("notepad", "notepad", baseScore: 0);
        // Equality rather than greater-than means baseScore must be added unchanged, not scaled or
        // capped.
        scoreWithBase.Should().Be(scoreWithoutBase + 100);
    }

    [Fact]
    public void CalculateScore_ExactBeforePrefix()
    {
        // Both calls use the same target, so only the kind of match differs.
        int exact = FuzzyEngine.CalculateScore("note", "note");
        int prefix = FuzzyEngine.CalculateScore("not", "note");
        exact.Should().BeGreaterThan(prefix);
    }

    [Fact]
    public void FuzzyMatch_AllCharsPresent_ReturnsPositive()
    {
        // "ntpd" appears in order within "notepad" but not as a run, so only subsequence matching
        // can find it.
        int score = FuzzyEngine.FuzzyMatch("ntpd", "notepad");
        score.Should().BePositive();
    }

    [Fact]
    public void FuzzyMatch_CharsMissing_ReturnsZero()
    {
        int score = FuzzyEngine.FuzzyMatch("xyz", "notepad");
        score.Should().Be(0);
    }

    [Fact]
    public void FuzzyMatch_ConsecutiveCharsScoreHigher()
    {
        int consecutive = FuzzyEngine.FuzzyMatch("not", "notepad");
        int scattered = FuzzyEngine.FuzzyMatch("ntp", "notepad");
        // Both queries are three letters in order, but "not" is adjacent at positions 0 to 2 while
        // "ntp" skips letters, so adjacency must earn extra.
        consecutive.Should().BeGreaterThan(scattered);
    }

    [Fact]
    public void FuzzyMatch_EmptyQuery_ReturnsPositive()
    {
        int score = FuzzyEngine.FuzzyMatch("", "notepad");
        // Only a non-negative result is required for an empty query.
        score.Should().BeGreaterThanOrEqualTo(0);
    }

    [Fact]
    public void FuzzyMatch_FullMatch_ReturnsHighScore()
    {
        int exact = FuzzyEngine.FuzzyMatch("abcde", "abcde");
        int partial = FuzzyEngine.FuzzyMatch("ace", "abcde");
        // Both queries begin with a and end with e, yet the full five-letter run must beat the
        // three letters with gaps.
        exact.Should().BeGreaterThan(partial);
    }

    [Fact]
    public void FuzzyMatch_MinimumScoreGuaranteed()
    {
        // 매칭되는 문자가 있으면 최소 50 반환
        int score = FuzzyEngine.FuzzyMatch("ntpd", "notepad");
        score.Should().BeGreaterThanOrEqualTo(50);
    }

    /// <summary>
    /// Each Hangul syllable splits into its initial, its vowel and any final letter, while other
    /// characters pass through in place, as "가a나" shows.
    /// </summary>
    [Theory]
    [InlineData("가", "ㄱㅏ")]
    [InlineData("한", "ㅎㅏㄴ")]
    [InlineData("글", "ㄱㅡㄹ")]
    [InlineData("abc", "abc")]
    [InlineData("가a나", "ㄱㅏaㄴㅏ")]
    public void DecomposeToJamo_ReturnsCorrectJamo(string input, string expected)
    {
        FuzzyEngine.DecomposeToJamo(input).Should().Be(expected);
    }

    [Fact]
    public void JamoContainsScore_MiddleWord_ReturnsPositive()
    {
        // "메모장"에서 "모장" 검색 → 자모 포함 매칭
        int score = FuzzyEngine.JamoContainsScore("메모장", "모장");
        score.Should().BePositive();
    }

    [Fact]
    public void JamoContainsScore_NoMatch_ReturnsZero()
    {
        int score = FuzzyEngine.JamoContainsScore("메모장", "가나");
        // Neither ㄱ nor ㄴ occurs in the letters of "메모장", so 0 is expected.
        score.Should().Be(0);
    }

    [Fact]
    public void JamoContainsScore_SubsequenceMatch_ReturnsPositive()
    {
        // 자모 부분집합 매칭 ("메모장" ⊇ "메장")
        int score = FuzzyEngine.JamoContainsScore("메모장", "메장");
        score.Should().BePositive();
    }

    [Fact]
    public void JamoContainsScore_NonKorean_ReturnsZero()
    {
        int score = FuzzyEngine.JamoContainsScore("notepad", "pad");
        // Latin input scores 0 here even though "pad" is a substring, so Latin matches must come
        // from the other scoring paths.
        score.Should().Be(0);
    }

    /// <summary>
    /// All three cases consist only of bare initial consonants, with no vowels or other characters.
    /// </summary>
    [Theory]
    [InlineData("ㄴ", true)]     // 단일 초성 → 단일 글자 초성 매칭 가능
    [InlineData("ㄴㅌ", true)]   // 순수 초성 문자열
    [InlineData("ㄱㄴㄷ", true)] // 연속 초성
    public void IsChosung_ValidChosung_ReturnsTrue(string text, bool expected)
    {
        FuzzyEngine.IsChosung(text).Should().Be(expected);
    }

    /// <summary>
    /// Full syllables such as "노트패드" are rejected, and a single Latin letter in "ㄴa" is enough to
    /// reject the whole string.
    /// </summary>
    [Theory]
    [InlineData("notepad", false)]
    [InlineData("노트패드", false)]
    [InlineData("a", false)]
    [InlineData("ㄴa", false)]      // 초성 + 영문 섞임
    public void IsChosung_NonChosung_ReturnsFalse(string text, bool expected)
    {
        FuzzyEngine.IsChosung(text).Should().Be(expected);
    }

    [Fact]
    public void GetChosung_HangulChar_ReturnsCorrectChosung()
    {
        // Each syllable yields the standalone consonant letter it begins with.
        FuzzyEngine.GetChosung('나').Should().Be('ㄴ');
        FuzzyEngine.GetChosung('가').Should().Be('ㄱ');
        FuzzyEngine.GetChosung('하').Should().Be('ㅎ');
    }

    [Fact]
    public void GetChosung_NonHangul_ReturnsNull()
    {
        // Non-Hangul characters yield '\0' instead of throwing.
        FuzzyEngine.GetChosung('a').Should().Be('\0');
        FuzzyEngine.GetChosung('1').Should().Be('\0');
    }

    [Fact]
    public void ContainsChosung_ConsecutiveMatch_ReturnsTrue()
    {
        // "노트패드" → 초성 "ㄴㅌㅍㄷ", "ㄴㅌ"은 연속 매칭
        FuzzyEngine.ContainsChosung("노트패드", "ㄴㅌ").Should().BeTrue();
    }

    [Fact]
    public void ContainsChosung_NonMatchingChosung_ReturnsFalse()
    {
        // "ㅅ"은 "노트패드" 초성에 없음
        FuzzyEngine.ContainsChosung("노트패드", "ㅅ").Should().BeFalse();
    }

    [Fact]
    public void ContainsChosung_PartialMatch_ReturnsTrue()
    {
        // "계산기" → 초성 "ㄱㅅㄱ", "ㄱㅅ"은 연속 매칭
        FuzzyEngine.ContainsChosung("계산기", "ㄱㅅ").Should().BeTrue();
    }

    [Fact]
    public void ContainsChosung_QueryLongerThanTarget_ReturnsFalse()
    {
        // A one-syllable target has only one initial, so a four-consonant query cannot fit.
        FuzzyEngine.ContainsChosung("가", "ㄱㄴㄷㄹ").Should().BeFalse();
    }

    [Fact]
    public void ContainsChosung_NonConsecutive_ReturnsTrue()
    {
        // "메모장" → 초성 "ㅁㅁㅈ", "ㅁㅈ"은 비연속이지만 매칭
        FuzzyEngine.ContainsChosung("메모장", "ㅁㅊ").Should().BeFalse();  // 초성에 ㅊ 없음
        // Gaps between matched initials are accepted, while a consonant missing from ㅁㅁㅈ still
        // fails.
        FuzzyEngine.ContainsChosung("메모장", "ㅁㅈ").Should().BeTrue();   // ㅁ(0), ㅈ(2)
    }

    [Fact]
    public void ChosungMatchScore_PureChosung_Consecutive()
    {
        // "계산기" 초성 "ㄱㅅㄱ", query "ㄱㅅ" 연속
        int score = FuzzyEngine.ChosungMatchScore("계산기", "ㄱㅅ");
        // Adjacent initials must reach at least 500.
        score.Should().BeGreaterThanOrEqualTo(500);
    }

    [Fact]
    public void ChosungMatchScore_PureChosung_Subsequence()
    {
        // "메모장" 초성 "ㅁㅁㅈ", query "ㅁㅈ" 비연속
        int score = FuzzyEngine.ChosungMatchScore("메모장", "ㅁㅈ");
        // Initials with gaps only need to score above zero, and no band is fixed.
        score.Should().BePositive();
    }

    [Fact]
    public void ChosungMatchScore_MixedQuery()
    {
        // 혼합 쿼리 "ㅁ장": 초성(ㅁ) + 완성형 글자(장) 조합
        int score = FuzzyEngine.ChosungMatchScore("메모장", "ㅁ장");
        // Unlike the two tests above, this query is not made purely of initials, yet a positive
        // score is still required.
        score.Should().BePositive();
    }

    [Fact]
    public void ChosungMatchScore_NoMatch_ReturnsZero()
    {
        int score = FuzzyEngine.ChosungMatchScore("메모장", "ㅋㅋ");
        // ㅋ is not among the initials ㅁㅁㅈ.
        score.Should().Be(0);
    }

    [Fact]
    public void CalculateScore_ScoreHierarchy()
    {
        // 완전일치 > 접두사 일치 > 자모포함
        int exact = FuzzyEngine.CalculateScore("메모장", "메모장");
        int chosungConsec = FuzzyEngine.CalculateScore("메모", "메모장");
        // "메모" starts "메모장", while "모장" is only a middle run, so this compares prefix ranking
        // against substring ranking in Korean.
        int jamoContains = FuzzyEngine.CalculateScore("모장", "메모장");

        exact.Should().BeGreaterThan(chosungConsec);
        chosungConsec.Should().BeGreaterThan(jamoContains);
    }

    [Fact]
    public void CalculateScore_JamoBeforeChosung()
    {
        // "모장"은 자모 포함으로 매칭, "ㅁㅈ"는 비연속 초성 매칭
        int jamoScore = FuzzyEngine.CalculateScore("모장", "메모장");
        int chosungScore = FuzzyEngine.CalculateScore("ㅁㅈ", "메모장");

        // "ㅁㅈ" can match only through initials with gaps, so the letter-based match of "모장" must
        // outrank it.
        jamoScore.Should().BeGreaterThan(chosungScore);
    }
}
