/*
 * Checks IntentDetector's keyword matching on ordinary Korean messages.
 */
using TortaRio.Services;
using FluentAssertions;
using Xunit;

namespace TortaRio.Tests.Services;

public class IntentDetectorTests
{
    [Fact]
    public void Detect_WordsContainingASingleSyllableKeyword_StayGeneral()
    {
        // "다시" (again) and "시간" (time) contain the syllable of the one-syllable keyword for a poem.
        IntentDetector.Detect("다시 시간 알려줘").Category.Should().Be(IntentDetector.Categories.General);
    }
}
