/*
 * Calls the template service's private placeholder expansion through reflection.
 */
using TortaRio.Services;
using FluentAssertions;
using System.Reflection;
using Xunit;

namespace TortaRio.Tests.Services;

public class SnippetTemplateServiceTests
{
    [Fact]
    public void ExpandPrompt_KeepsDollarSignsOfTheArgument()
    {
        var expand = typeof(SnippetTemplateService).GetMethod("ExpandPrompt", BindingFlags.NonPublic | BindingFlags.Static)!;

        var prompt = (string)expand.Invoke(null, new object[] { "Translate {input}", "costs $0 or $$5" })!;

        prompt.Should().Be("Translate costs $0 or $$5");
    }
}
