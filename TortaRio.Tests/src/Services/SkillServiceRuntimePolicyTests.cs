/*
 * Checks SkillService in two ways: the public static BuildRuntimeDirective is called directly on
 * SkillDefinition objects built in memory, and the non-public static ParseSkillFile is reached by
 * reflection and given a SKILL.md written to a new temp directory. Each file test writes front
 * matter between "---" lines, parses it, and checks Hooks, HookFilters or IsSample. It then
 * deletes its directory in a finally block, so the directory is removed even when an assertion
 * throws. The tests share no state.
 */
using TortaRio.Services.Agent;
using FluentAssertions;
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace TortaRio.Tests.Services;

public class SkillServiceRuntimePolicyTests
{
    [Fact]
    public void BuildRuntimeDirective_ReturnsEmpty_WhenNoRuntimeMetadata()
    {
        var skill = new SkillDefinition
        {
            Name = "plain-skill",
            SystemPrompt = "do work",
        };

        // Only Name and SystemPrompt are set, so an empty result means even the "[Skill Runtime
        // Policy]" header is left out when there are no runtime fields.
        var directive = SkillService.BuildRuntimeDirective(skill);

        directive.Should().BeEmpty();
    }

    [Fact]
    public void BuildRuntimeDirective_ContainsForkAgentEffortAndModelHints()
    {
        var skill = new SkillDefinition
        {
            Name = "advanced-skill",
            ExecutionContext = "fork",
            Agent = "worker",
            Effort = "high",
            Model = "gpt-5.4",
            DisableModelInvocation = true,
            AllowedTools = "Read, process, WebFetch",
            Hooks = "lint-pre, verify-post",
            HookFilters = "lint-pre@pre@file_edit, verify-post@post@*",
        };

        var directive = SkillService.BuildRuntimeDirective(skill);

        directive.Should().Contain("[Skill Runtime Policy]");
        directive.Should().Contain("execution_context: fork");
        directive.Should().Contain("preferred_agent: worker");
        directive.Should().Contain("reasoning_effort: high");
        directive.Should().Contain("preferred_model: gpt-5.4");
        // The input "Read, process, WebFetch" is expected back as "file_read, http_tool, process":
        // Read becomes file_read, WebFetch becomes http_tool, and the list comes out in a
        // different order than it was given.
        directive.Should().Contain("allowed_tools: file_read, http_tool, process");
        directive.Should().Contain("hook_names: lint-pre, verify-post");
        // Filters use the form name@timing@tool, with * as the tool wildcard, and are expected
        // back unchanged.
        directive.Should().Contain("hook_filters: lint-pre@pre@file_edit, verify-post@post@*");
        // Only the flag name is checked, not any value written next to it.
        directive.Should().Contain("disable_model_invocation");
    }

    [Fact]
    public async Task PrepareSkillBody_FillsArgumentsWithTheTypedText()
    {
        // The chat window's skills loop hands the prompt through this with the text typed after
        // "/review" and the chat's work folder.
        var skill = new SkillDefinition { Name = "review", SystemPrompt = "Review $ARGUMENTS carefully." };

        var body = await SkillService.PrepareSkillBodyAsync(skill, "src/App.cs tests", Path.GetTempPath(), CancellationToken.None);

        body.Should().Be("Review src/App.cs tests carefully.");
    }

    [Fact]
    public void ParseSkillFile_HooksMapAndList_AreNormalizedIntoHooksField()
    {
        // The "N" format gives 32 hex digits with no hyphens, so each run gets its own directory
        // and runs don't collide.
        var tempDir = Path.Combine(Path.GetTempPath(), "tortario-skill-hooks-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);
        var filePath = Path.Combine(tempDir, "SKILL.md");

        try
        {
            // The closing quotes sit at column 0, so the raw string keeps no leading indent. The
            // hooks map gives pre as a comma string and post as a YAML list.
            var content = """
---
name: hook-skill
hooks:
  pre: lint-pre, verify-pre
  post:
    - verify-post
    - report-post
---

body
""";
            File.WriteAllText(filePath, content, System.Text.Encoding.UTF8);

            // Static | NonPublic finds the private static parser. If it is renamed, GetMethod
            // returns null and the next assertion fails.
            var method = typeof(SkillService).GetMethod("ParseSkillFile",
                BindingFlags.Static | BindingFlags.NonPublic);
            method.Should().NotBeNull();

            // The target is null because the method is static. Using as gives null instead of
            // throwing if the return type changes.
            var skill = method!.Invoke(null, new object?[] { filePath }) as SkillDefinition;
            skill.Should().NotBeNull();
            skill!.Hooks.Should().Contain("lint-pre");
            skill.Hooks.Should().Contain("verify-pre");
            skill.Hooks.Should().Contain("verify-post");
            skill.Hooks.Should().Contain("report-post");
            // Timing keys with no tool level are expected to get the * tool. Pre names each get
            // their own filter, while the post list is expected as "*@post@*".
            skill.HookFilters.Should().Contain("lint-pre@pre@*");
            skill.HookFilters.Should().Contain("verify-pre@pre@*");
            skill.HookFilters.Should().Contain("*@post@*");
        }
        finally
        {
            try
            {
                // The catch swallows cleanup errors, such as a locked file, so they can't hide the
                // real test result.
                if (Directory.Exists(tempDir))
                    Directory.Delete(tempDir, recursive: true);
            }
            catch
            {
                // ignore test cleanup failure
            }
        }
    }

    [Fact]
    public void ParseSkillFile_NestedHooksMap_PreservesToolTimingFilters()
    {
        var tempDir = Path.Combine(Path.GetTempPath(), "tortario-skill-hooks-nested-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);
        var filePath = Path.Combine(tempDir, "SKILL.md");

        try
        {
            // This nests the hooks as tool, then timing, then names. The pre value is a list and
            // the post value is a plain string.
            var content = """
---
name: nested-hook-skill
hooks:
  file_edit:
    pre:
      - lint-pre
    post: verify-post
---

body
""";
            File.WriteAllText(filePath, content, System.Text.Encoding.UTF8);

            var method = typeof(SkillService).GetMethod("ParseSkillFile",
                BindingFlags.Static | BindingFlags.NonPublic);
            method.Should().NotBeNull();

            var skill = method!.Invoke(null, new object?[] { filePath }) as SkillDefinition;
            skill.Should().NotBeNull();
            skill!.Hooks.Should().Contain("lint-pre");
            skill.Hooks.Should().Contain("verify-post");
            // The tool key from the outer map becomes the third segment of each filter.
            skill.HookFilters.Should().Contain("lint-pre@pre@file_edit");
            skill.HookFilters.Should().Contain("verify-post@post@file_edit");
        }
        finally
        {
            try
            {
                if (Directory.Exists(tempDir))
                    Directory.Delete(tempDir, recursive: true);
            }
            catch
            {
                // ignore test cleanup failure
            }
        }
    }

    [Fact]
    public void ParseSkillFile_SampleFlag_SetsIsSample()
    {
        var tempDir = Path.Combine(Path.GetTempPath(), "tortario-skill-sample-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);
        var filePath = Path.Combine(tempDir, "SKILL.md");

        try
        {
            // Front matter with sample: true is expected to set IsSample.
            var content = """
---
name: sample-skill
sample: true
---

body
""";
            File.WriteAllText(filePath, content, System.Text.Encoding.UTF8);

            var method = typeof(SkillService).GetMethod("ParseSkillFile",
                BindingFlags.Static | BindingFlags.NonPublic);
            method.Should().NotBeNull();

            var skill = method!.Invoke(null, new object?[] { filePath }) as SkillDefinition;
            skill.Should().NotBeNull();
            skill!.IsSample.Should().BeTrue();
        }
        finally
        {
            try
            {
                if (Directory.Exists(tempDir))
                    Directory.Delete(tempDir, recursive: true);
            }
            catch
            {
                // ignore test cleanup failure
            }
        }
    }
}
