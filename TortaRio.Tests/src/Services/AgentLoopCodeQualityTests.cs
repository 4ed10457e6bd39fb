/*
 * Pins down how the agent loop's helper methods behave by calling them directly, most of them
 * non-public statics reached through reflection. Each test builds small inputs, such as
 * tool-result chat messages, memory entries, tool-use blocks or hook lists, passes them to one
 * helper and checks the returned flags, counts, tuples or substrings of the generated prompt text.
 * The helpers at the bottom do the plumbing: ResolvePrivateStatic finds a method by name and
 * argument shape, and InvokePrivateStatic and InvokePrivateStaticVoid call it. CreateToolResult
 * fakes a tool-result message, and CreateRuntimeOverridesForHookFilter builds the nested
 * hook-filter objects. A few tests set process environment variables and restore them afterwards.
 */
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.Services.Agent;
using FluentAssertions;
using System.Reflection;
using System.Text.Json;
using Xunit;

namespace TortaRio.Tests.Services;

/// <summary>
/// Holds no instance state. Every test builds fresh inputs, and only the environment-variable tests
/// touch state shared beyond one test; they restore it in finally blocks.
/// </summary>
public class AgentLoopCodeQualityTests
{
    [Fact]
    public void IsHighImpactCodeModification_ReturnsTrueForServiceFile()
    {
        // ToolResult.Ok's second argument is used here as the changed file path. A path under a
        // Services folder is what the assertion expects to count as high impact for an edit in the
        // Code tab.
        var result = ToolResult.Ok("updated", @"E:\TortaRio - Codex\src\TortaRio\Services\OrderService.cs");

        // Arguments are matched by position against the target's parameters: tab, tool name, then
        // the result. If the method's parameters are reordered, ResolvePrivateStatic returns null
        // and the test stops at the existence check, before this assertion runs.
        var highImpact = InvokePrivateStatic<bool>(
            "IsHighImpactCodeModification",
            "Code",
            "file_edit",
            result);

        highImpact.Should().BeTrue();
    }

    /// <summary>
    /// Each row gives a query, the tab it was typed in and the expected type. The tab matters: the
    /// docs row is the only one from the Cowork tab.
    /// </summary>
    [Theory]
    [InlineData("fix this error", "Code", "bugfix")]
    [InlineData("add a new feature", "Code", "feature")]
    [InlineData("refactor this flow", "Code", "refactor")]
    [InlineData("review this code", "Code", "review")]
    [InlineData("write a report", "Cowork", "docs")]
    public void ClassifyTaskType_ReturnsExpectedType(string query, string tab, string expected)
    {
        var taskType = AgentLoopService.ClassifyTaskType(query, tab);

        taskType.Should().Be(expected);
    }

    [Fact]
    public void BuildTaskTypeGuidanceMessage_IncludesToolOrderHints()
    {
        // Only substrings are checked. The wording can change as long as the tool-order header and
        // these exact tool spellings stay in the text.
        var bugfix = AgentLoopService.BuildTaskTypeGuidanceMessage("bugfix");
        var refactor = AgentLoopService.BuildTaskTypeGuidanceMessage("refactor");

        bugfix.Should().Contain("Preferred tool order");
        bugfix.Should().Contain("build_run/test_loop");
        refactor.Should().Contain("git_tool(diff)");
    }

    [Fact]
    public void BuildCodeQualityFollowUpPrompt_IncludesBaselineAndTestReviewForProductionCode()
    {
        // Same service-file result as the high-impact test above. Here both flags below are false,
        // yet the prompt is still expected to ask for a baseline build/test and a grep/glob
        // search.
        var result = ToolResult.Ok("updated", @"E:\TortaRio - Codex\src\TortaRio\Services\OrderService.cs");

        // Arguments are tool name, result, two flags, then task type. The task type is echoed back
        // in the Korean task-type line checked last.
        var prompt = InvokePrivateStatic<string>(
            "BuildCodeQualityFollowUpPrompt",
            "file_edit",
            result,
            false,
            false,
            "bugfix");

        prompt.Should().Contain("baseline build/test");
        prompt.Should().Contain("grep/glob");
        prompt.Should().Contain("build_run");
        // Korean phrases are matched verbatim, so any change of spacing or wording in the prompt
        // template breaks these checks.
        prompt.Should().Contain("테스트 부재 사실");
        prompt.Should().Contain("작업 유형: bugfix");
    }

    [Fact]
    public void BuildCodeQualityFollowUpPrompt_StrengthensHighImpactVerification()
    {
        var result = ToolResult.Ok("updated", @"E:\TortaRio - Codex\src\TortaRio\Services\OrderService.cs");

        // With both flags true, the prompt is expected to add delegation through spawn_agent and a
        // wider-impact warning on top of the build and search steps, and to name the refactor task
        // type.
        var prompt = InvokePrivateStatic<string>(
            "BuildCodeQualityFollowUpPrompt",
            "file_edit",
            result,
            true,
            true,
            "refactor");

        prompt.Should().Contain("spawn_agent");
        prompt.Should().Contain("build_run");
        prompt.Should().Contain("grep 또는 glob");
        prompt.Should().Contain("테스트 부재 사실");
        prompt.Should().Contain("영향 범위가 넓을 가능성");
        prompt.Should().Contain("작업 유형: refactor");
    }

    [Fact]
    public void HasCodeVerificationEvidenceAfterLastModification_RequiresReferenceSearchForHighImpact()
    {
        // Messages are in chronological order, and the helper weighs only the tool results after
        // the last edit. Here a read, git_tool and build_run follow the edit, but none is a
        // reference search, so a high-impact change is still expected to lack evidence.
        var messages = new List<ChatMessage>
        {
            CreateToolResult("file_edit"),
            CreateToolResult("file_read"),
            CreateToolResult("git_tool"),
            CreateToolResult("build_run")
        };

        // The trailing true is the high-impact flag. The last test in this group passes false and
        // shows that a single file_read is then enough.
        var hasEvidence = InvokePrivateStatic<bool>(
            "HasCodeVerificationEvidenceAfterLastModification",
            messages,
            true);

        hasEvidence.Should().BeFalse();
    }

    [Fact]
    public void HasCodeVerificationEvidenceAfterLastModification_AcceptsReferenceSearchAndExecutionForHighImpact()
    {
        // Replacing git_tool with grep turns the same sequence into enough evidence. That isolates
        // the reference search as the piece missing from the previous test.
        var messages = new List<ChatMessage>
        {
            CreateToolResult("file_edit"),
            CreateToolResult("file_read"),
            CreateToolResult("grep"),
            CreateToolResult("build_run")
        };

        var hasEvidence = InvokePrivateStatic<bool>(
            "HasCodeVerificationEvidenceAfterLastModification",
            messages,
            true);

        hasEvidence.Should().BeTrue();
    }

    [Fact]
    public void HasCodeVerificationEvidenceAfterLastModification_AcceptsDelegatedInvestigationForHighImpact()
    {
        // wait_agents takes the place of the reference search: collecting delegated sub-agent
        // results is accepted instead of grep/glob for a high-impact change.
        var messages = new List<ChatMessage>
        {
            CreateToolResult("file_edit"),
            CreateToolResult("file_read"),
            CreateToolResult("wait_agents"),
            CreateToolResult("build_run")
        };

        var hasEvidence = InvokePrivateStatic<bool>(
            "HasCodeVerificationEvidenceAfterLastModification",
            messages,
            true);

        hasEvidence.Should().BeTrue();
    }

    [Fact]
    public void HasCodeVerificationEvidenceAfterLastModification_AcceptsInspectionOnlyForNormalChange()
    {
        // A normal change needs only one inspection after the edit. No build or search result
        // appears in this history.
        var messages = new List<ChatMessage>
        {
            CreateToolResult("file_edit"),
            CreateToolResult("file_read")
        };

        var hasEvidence = InvokePrivateStatic<bool>(
            "HasCodeVerificationEvidenceAfterLastModification",
            messages,
            false);

        hasEvidence.Should().BeTrue();
    }

    [Fact]
    public void BuildFailureInvestigationPrompt_IncludesHighImpactChecks()
    {
        // Arguments are failing tool, file path, high-impact flag and task type. The prompt is
        // expected to contain the bare file name taken from the full path.
        var prompt = InvokePrivateStatic<string>(
            "BuildFailureInvestigationPrompt",
            "build_run",
            @"E:\TortaRio - Codex\src\TortaRio\Services\OrderService.cs",
            true,
            "bugfix");

        prompt.Should().Contain("OrderService.cs");
        prompt.Should().Contain("spawn_agent");
        prompt.Should().Contain("build/test");
        prompt.Should().Contain("테스트 부재 사실");
        prompt.Should().Contain("재현 조건");
    }

    [Fact]
    public void BuildFailureInvestigationPrompt_ChangesByTaskType()
    {
        // Both prompts share the tool, path and flag and differ only in task type. Each Korean
        // phrase checked below can therefore come only from the task-type branch.
        var featurePrompt = InvokePrivateStatic<string>(
            "BuildFailureInvestigationPrompt",
            "build_run",
            @"E:\TortaRio - Codex\src\TortaRio\Services\OrderService.cs",
            false,
            "feature");

        var refactorPrompt = InvokePrivateStatic<string>(
            "BuildFailureInvestigationPrompt",
            "build_run",
            @"E:\TortaRio - Codex\src\TortaRio\Services\OrderService.cs",
            false,
            "refactor");

        featurePrompt.Should().Contain("새 기능 경로");
        refactorPrompt.Should().Contain("동작 보존");
    }

    [Fact]
    public void BuildFailureReflectionMessage_IncludesFallbackSequenceForBuildFailures()
    {
        // A failing build result. The numbers passed below mean retry 2 of 3, and the message is
        // expected to spell out an ordered fallback of read, search and diff.
        var result = ToolResult.Fail("build failed");

        var prompt = InvokePrivateStatic<string>(
            "BuildFailureReflectionMessage",
            "build_run",
            result,
            2,
            3,
            "bugfix");

        prompt.Should().Contain("Fallback sequence");
        prompt.Should().Contain("file_read -> grep/glob -> git_tool(diff)");
        prompt.Should().Contain("repro/root-cause");
    }

    [Fact]
    public void BuildFailureNextToolPriorityPrompt_IncludesOrderedPriority()
    {
        // The priority line is matched as one exact arrow-separated string. Reordering or renaming
        // any tool in it breaks the test.
        var prompt = InvokePrivateStatic<string>(
            "BuildFailureNextToolPriorityPrompt",
            "build_run",
            @"E:\TortaRio - Codex\src\TortaRio\Services\OrderService.cs",
            true,
            "feature");

        prompt.Should().Contain("[System:NextToolPriority]");
        prompt.Should().Contain("file_read -> grep/glob -> git_tool(diff) -> file_edit -> build_run/test_loop");
        prompt.Should().Contain("작업유형: feature");
        prompt.Should().Contain("고영향 변경");
    }

    [Fact]
    public void ComputeAdaptiveMaxRetry_AdjustsByTaskType()
    {
        // A base retry count of 3 becomes 4 for bugfix, stays 3 for feature and drops to 2 for
        // refactor.
        InvokePrivateStatic<int>("ComputeAdaptiveMaxRetry", 3, "bugfix").Should().Be(4);
        InvokePrivateStatic<int>("ComputeAdaptiveMaxRetry", 3, "feature").Should().Be(3);
        InvokePrivateStatic<int>("ComputeAdaptiveMaxRetry", 3, "refactor").Should().Be(2);
    }

    [Fact]
    public void ComputeQualityAwareMaxRetry_AdjustsByRecentQuality()
    {
        // The middle argument is a recent quality score. For feature, 0.30 raises the limit from 3
        // to 4 and 0.90 lowers it to 2, while bugfix at 0.90 stays at 3, so both task type and
        // quality move the result.
        InvokePrivateStatic<int>("ComputeQualityAwareMaxRetry", 3, 0.30, "feature").Should().Be(4);
        InvokePrivateStatic<int>("ComputeQualityAwareMaxRetry", 3, 0.90, "feature").Should().Be(2);
        InvokePrivateStatic<int>("ComputeQualityAwareMaxRetry", 3, 0.90, "bugfix").Should().Be(3);
    }

    [Fact]
    public void HasSufficientFinalReportEvidence_RequiresRiskForHighImpact()
    {
        // The Korean report names a change and a passing build/test but no risk. The English one
        // adds the feature path, caller impact and remaining risk, which a high-impact feature
        // report is expected to need.
        var missingRisk = "변경: 서비스 파일 수정. 검증: build/test 통과.";
        var enoughEvidence = "Changed service file. Verified by build and test. Feature flow path reviewed. Caller reference impact scope checked. Remaining risk: integration follow-up needed.";

        // This three-argument form takes no message history. The four-argument overload further
        // down also inspects tool results, and ResolvePrivateStatic tells them apart by argument
        // count.
        InvokePrivateStatic<bool>(
            "HasSufficientFinalReportEvidence",
            missingRisk,
            "feature",
            true).Should().BeFalse();

        InvokePrivateStatic<bool>(
            "HasSufficientFinalReportEvidence",
            enoughEvidence,
            "feature",
            true).Should().BeTrue();
    }

    [Fact]
    public void HasSufficientFinalReportEvidence_BugfixRequiresTaskSpecificSignals()
    {
        // The first text has only the change and its verification. The second adds root-cause,
        // applied-change and repro wording, the signals expected for a bugfix even without high
        // impact.
        var missingTaskSignals = "Changed file and build/test verified.";
        var hasTaskSignals = "Changed file and build/test verified. Root cause was null path; fix applied; repro steps now pass.";

        InvokePrivateStatic<bool>(
            "HasSufficientFinalReportEvidence",
            missingTaskSignals,
            "bugfix",
            false).Should().BeFalse();

        InvokePrivateStatic<bool>(
            "HasSufficientFinalReportEvidence",
            hasTaskSignals,
            "bugfix",
            false).Should().BeTrue();
    }

    [Fact]
    public void TryParseApprovedPlanDecision_ParsesEditedSteps()
    {
        // The marker line starts an edited plan. The numbered lines after it become steps with
        // their numbering removed, while the normalized text keeps the numbered form.
        var decision = "[PLAN_APPROVED_STEPS]\n1. 파일 구조 점검\n2. 테스트 실행";

        var ok = AgentLoopService.TryParseApprovedPlanDecision(decision, out var normalized, out var steps);

        ok.Should().BeTrue();
        steps.Should().Equal("파일 구조 점검", "테스트 실행");
        normalized.Should().Contain("1. 파일 구조 점검");
        normalized.Should().Contain("2. 테스트 실행");
    }

    [Fact]
    public void TryParseApprovedPlanDecision_ReturnsFalseForNormalDecision()
    {
        // A plain approval word without the marker is not an edited plan. The out values are
        // expected to be empty rather than null, because BeEmpty also fails on null.
        var ok = AgentLoopService.TryParseApprovedPlanDecision("승인", out var normalized, out var steps);

        ok.Should().BeFalse();
        normalized.Should().BeEmpty();
        steps.Should().BeEmpty();
    }

    [Fact]
    public void HasSufficientFinalReportEvidence_FeatureRequiresBehaviorAndImpactSignals()
    {
        // Caller references alone are not enough for a feature. The second text adds a new
        // input/output flow, the behavior signal the check also looks for.
        var missingSignals = "Changed files and build/test verified. caller references checked.";
        var hasSignals = "Changed files and build/test verified. New input/output flow added and caller impact scope checked via references.";

        InvokePrivateStatic<bool>(
            "HasSufficientFinalReportEvidence",
            missingSignals,
            "feature",
            false).Should().BeFalse();

        InvokePrivateStatic<bool>(
            "HasSufficientFinalReportEvidence",
            hasSignals,
            "feature",
            false).Should().BeTrue();
    }

    [Fact]
    public void BuildFinalReportQualityPrompt_IncludesTaskSpecificGuidance()
    {
        // Arguments are task type and a flag set to true. The prompt is expected to carry
        // bugfix-specific cause, change and repro guidance plus a remaining-risk item.
        var prompt = InvokePrivateStatic<string>(
            "BuildFinalReportQualityPrompt",
            "bugfix",
            true);

        prompt.Should().Contain("무엇을 변경했는지");
        prompt.Should().Contain("build/test/검증 근거");
        prompt.Should().Contain("원인, 수정 내용, 재현/회귀 검증 근거");
        prompt.Should().Contain("남은 리스크");
    }

    [Fact]
    public void BuildFailurePatternGuidance_ReturnsEmptyWhenNoPatterns()
    {
        // No stored patterns means no guidance block at all, rather than a header over an empty
        // list.
        var result = AgentLoopService.BuildFailurePatternGuidance(Array.Empty<string>(), "bugfix");

        result.Should().BeEmpty();
    }

    [Fact]
    public void BuildFailurePatternGuidance_IncludesTaskSpecificFocusAndPatterns()
    {
        // Stored patterns are pipe-separated key:value tokens. The error codes from both entries
        // are expected under the failure-patterns header, together with bugfix-specific advice.
        var result = AgentLoopService.BuildFailurePatternGuidance(
            new[]
            {
                "code-failure | task:bugfix | tool:build_run | retry:1/3 | error:CS1002",
                "code-failure | task:bugfix | tool:test_loop | retry:2/3 | error:NRE"
            },
            "bugfix");

        result.Should().Contain("[System:FailurePatterns]");
        result.Should().Contain("재현 조건과 원인 연결");
        result.Should().Contain("CS1002");
        result.Should().Contain("NRE");
    }

    [Fact]
    public void UnknownAndDisallowedRecoveryPrompts_ShouldGuideToolSearch()
    {
        // The argument types differ between calls: an array here and a List later in the file. The
        // resolved parameter must accept both, or resolution returns null and the test stops at
        // the existence check.
        var unknown = InvokePrivateStatic<string>(
            "BuildUnknownToolRecoveryPrompt",
            "read_file_typo",
            new[] { "file_read", "file_edit", "tool_search" });

        // The disallowed-tool prompt takes the allowed set, built case-insensitive, and the active
        // tool list. Both prompts are expected to point the model to tool_search.
        var disallowed = InvokePrivateStatic<string>(
            "BuildDisallowedToolRecoveryPrompt",
            "shell_exec",
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "file_read", "tool_search" },
            new[] { "file_read", "tool_search" });

        unknown.Should().Contain("tool_search");
        disallowed.Should().Contain("tool_search");
    }

    [Fact]
    public void IsFailurePatternForTaskType_MatchesCaseInsensitiveTaskToken()
    {
        // task:BugFix matches lowercase bugfix and task:feature does not. Only the task token
        // decides, and it is compared without regard to case.
        var matched = InvokePrivateStatic<bool>(
            "IsFailurePatternForTaskType",
            "code-failure | task:BugFix | tool:build_run | error:CS1002",
            "bugfix");

        var notMatched = InvokePrivateStatic<bool>(
            "IsFailurePatternForTaskType",
            "code-failure | task:feature | tool:build_run | error:CS1002",
            "bugfix");

        matched.Should().BeTrue();
        notMatched.Should().BeFalse();
    }

    [Fact]
    public void IsFailurePatternForTaskType_HandlesSpacedAndShuffledTokens()
    {
        // The tokens are out of their usual order, with spaces after colons and inside the retry
        // token. The match must therefore find the task token anywhere and trim its value.
        var matched = InvokePrivateStatic<bool>(
            "IsFailurePatternForTaskType",
            "code-failure | retry: 2 / 3 | impact:high | tool:build_run | task: bugfix | error:CS1002",
            "bugfix");

        matched.Should().BeTrue();
    }

    [Fact]
    public void ExtractRetryCurrent_ReturnsZeroForMalformedPattern()
    {
        // A non-numeric retry token yields 0 instead of throwing.
        var current = InvokePrivateStatic<int>(
            "ExtractRetryCurrent",
            "code-failure | task:bugfix | retry:abc | error:CS1002");

        current.Should().Be(0);
    }

    [Fact]
    public void BuildFailureMemoryContent_SanitizesPipeAndNewlineInErrorAndPath()
    {
        // The content holds a pipe and a newline, either of which would split or break a
        // single-line, pipe-delimited memory entry. Only the text matters here, not the Ok status.
        var result = ToolResult.Ok("line1|line2\nline3", null);

        // Arguments are tool, result, task type, file path, current retry and max retry, and the
        // two retries form retry:2/3. Pipes become slashes and newlines become spaces, so the
        // content turns into line1/line2 line3 and A|B in the path becomes A/B.
        var content = InvokePrivateStatic<string>(
            "BuildFailureMemoryContent",
            "build_run",
            result,
            "bugfix",
            @"E:\TortaRio - Codex\src\A|B\Foo.cs",
            2,
            3);

        content.Should().Contain("task:bugfix");
        content.Should().Contain("retry:2/3");
        content.Should().NotContain("|line2\n");
        content.Should().Contain("line1/line2 line3");
        content.Should().Contain(@"file:E:\TortaRio - Codex\src\A/B\Foo.cs");
    }

    [Fact]
    public void BuildFailureMemoryContent_NormalizesToolNameDelimiters()
    {
        var result = ToolResult.Ok("err", null);

        // A pipe inside the tool name is replaced too, giving tool:build/run. The null file path
        // must be accepted without throwing.
        var content = InvokePrivateStatic<string>(
            "BuildFailureMemoryContent",
            "build|run",
            result,
            "feature",
            null,
            1,
            3);

        content.Should().Contain("tool:build/run");
    }

    [Fact]
    public void SelectTopFailurePatterns_PrioritizesExactTaskAndHighRetry()
    {
        // All timestamps are offsets from one captured now, so the recency order between entries
        // cannot drift while the test runs.
        var now = DateTime.Now;
        // The feature entry has the lowest relevance, 0.2, yet is expected first. An exact task
        // match outweighs the other entries' relevance of 0.8 and 0.9, their use counts and the
        // general task.
        var entries = new List<MemoryEntry>
        {
            new()
            {
                Type = "correction",
                Content = "code-failure | task:feature | tool:build_run | retry:3/3 | impact:high | error:CS1002",
                LastUsedAt = now,
                UseCount = 4,
                Relevance = 0.2
            },
            new()
            {
                Type = "correction",
                Content = "code-failure | task:bugfix | tool:build_run | retry:1/3 | error:NRE",
                LastUsedAt = now.AddDays(-2),
                UseCount = 1,
                Relevance = 0.8
            },
            new()
            {
                Type = "correction",
                Content = "code-failure | task:general | tool:test_loop | retry:3/3 | error:timeout",
                LastUsedAt = now,
                UseCount = 5,
                Relevance = 0.9
            }
        };

        // Asks for 2 of the 3 entries. Only the first slot is checked, so the order of the rest is
        // left open.
        var selected = AgentLoopService.SelectTopFailurePatterns(entries, "feature", 2);

        selected.Should().HaveCount(2);
        selected[0].Should().Contain("task:feature");
    }

    [Fact]
    public void SelectTopFailurePatterns_PrioritizesRecentPatternsWhenTaskMatches()
    {
        var now = DateTime.Now;
        // Both entries match bugfix. The 40-day-old one has ten uses and relevance 0.7; the
        // 5-hour-old one has one use and 0.4. The recent one is expected to win.
        var entries = new List<MemoryEntry>
        {
            new()
            {
                Type = "correction",
                Content = "code-failure | task:bugfix | tool:build_run | retry:1/3 | error:old",
                LastUsedAt = now.AddDays(-40),
                UseCount = 10,
                Relevance = 0.7
            },
            new()
            {
                Type = "correction",
                Content = "code-failure | task:bugfix | tool:build_run | retry:1/3 | error:new",
                LastUsedAt = now.AddHours(-5),
                UseCount = 1,
                Relevance = 0.4
            }
        };

        var selected = AgentLoopService.SelectTopFailurePatterns(entries, "bugfix", 1);

        selected.Should().HaveCount(1);
        selected[0].Should().Contain("error:new");
    }

    [Fact]
    public void SelectTopFailurePatterns_DeduplicatesSameRootCauseSignature()
    {
        var now = DateTime.Now;
        // The first two entries share task, tool and error text and differ only in retry count and
        // timing, so they count as one root cause.
        var entries = new List<MemoryEntry>
        {
            new()
            {
                Type = "correction",
                Content = "code-failure | task:bugfix | tool:build_run | retry:1/3 | error:CS1002 token missing",
                LastUsedAt = now.AddHours(-1),
                UseCount = 1,
                Relevance = 0.6
            },
            new()
            {
                Type = "correction",
                Content = "code-failure | task:bugfix | tool:build_run | retry:3/3 | error:CS1002 token missing",
                LastUsedAt = now,
                UseCount = 2,
                Relevance = 0.4
            },
            new()
            {
                Type = "correction",
                Content = "code-failure | task:bugfix | tool:test_loop | retry:1/3 | error:NRE",
                LastUsedAt = now,
                UseCount = 1,
                Relevance = 0.4
            }
        };

        // Three slots are requested but only two distinct causes exist, so two come back. Of the
        // duplicate pair, the retry:3/3 entry is the one kept.
        var selected = AgentLoopService.SelectTopFailurePatterns(entries, "bugfix", 3);

        selected.Should().HaveCount(2);
        selected.Count(x => x.Contains("CS1002", StringComparison.OrdinalIgnoreCase)).Should().Be(1);
        selected.Should().Contain(x => x.Contains("retry:3/3", StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public void BuildToolCallSignature_IncludesToolAndCanonicalInput()
    {
        // Clone detaches the element from the parsed document, so it stays valid however long the
        // document lives.
        var doc = JsonDocument.Parse("{\"path\":\"src/A.cs\",\"line\":10}");
        var block = new LlmService.ContentBlock
        {
            Type = "tool_use",
            ToolName = "file_edit",
            ToolId = "t1",
            ToolInput = doc.RootElement.Clone()
        };

        // The signature is the tool name and a pipe followed by the input as compact JSON, which
        // is why the expected substring has no spaces.
        var signature = InvokePrivateStatic<string>("BuildToolCallSignature", block);

        signature.Should().StartWith("file_edit|");
        signature.Should().Contain("\"path\":\"src/A.cs\"");
    }

    [Fact]
    public void ShouldBlockRepeatedFailedCall_ReturnsTrueWhenThresholdReached()
    {
        // Arguments are current signature, previous signature, failure count and threshold. The
        // same signature with 3 failures at threshold 3 blocks; different signatures do not block
        // even at 5 against 3.
        var blocked = InvokePrivateStatic<bool>(
            "ShouldBlockRepeatedFailedCall",
            "sig",
            "sig",
            3,
            3);

        var notBlocked = InvokePrivateStatic<bool>(
            "ShouldBlockRepeatedFailedCall",
            "sig-a",
            "sig-b",
            5,
            3);

        blocked.Should().BeTrue();
        notBlocked.Should().BeFalse();
    }

    [Fact]
    public void CreateParallelExecutionPlan_DisabledFlagKeepsSequentialOnly()
    {
        // A read followed by an edit of the same file. With the parallel flag false, both are
        // expected in the sequential list and none in the parallel one.
        var toolUses = new List<LlmService.ContentBlock>
        {
            new()
            {
                Type = "tool_use",
                ToolName = "file_read",
                ToolId = "t1",
                ToolInput = JsonDocument.Parse("{\"path\":\"a.txt\"}").RootElement.Clone()
            },
            new()
            {
                Type = "tool_use",
                ToolName = "file_edit",
                ToolId = "t2",
                ToolInput = JsonDocument.Parse("{\"path\":\"a.txt\",\"old\":\"a\",\"new\":\"b\"}").RootElement.Clone()
            }
        };

        // The tuple labels only name positions. The boxed result is unboxed by element types
        // alone, so the method must return the flag first, then the parallel list, then the
        // sequential list.
        var plan = InvokePrivateStatic<(bool useParallel, List<LlmService.ContentBlock> parallel, List<LlmService.ContentBlock> sequential)>(
            "CreateParallelExecutionPlan",
            false,
            toolUses);

        plan.useParallel.Should().BeFalse();
        plan.parallel.Should().BeEmpty();
        plan.sequential.Should().HaveCount(2);
    }

    [Fact]
    public void CreateParallelExecutionPlan_UsesOnlyReadOnlyPrefixForParallelBatch()
    {
        // Only the leading run of read-only calls goes into the parallel batch. t1 and t2 do; the
        // edit t3 ends the run, and the later read t4 stays sequential, keeping its place after
        // the edit.
        var toolUses = new List<LlmService.ContentBlock>
        {
            new()
            {
                Type = "tool_use",
                ToolName = "file_read",
                ToolId = "t1",
                ToolInput = JsonDocument.Parse("{\"path\":\"a.txt\"}").RootElement.Clone()
            },
            new()
            {
                Type = "tool_use",
                ToolName = "glob",
                ToolId = "t2",
                ToolInput = JsonDocument.Parse("{\"pattern\":\"*.cs\"}").RootElement.Clone()
            },
            new()
            {
                Type = "tool_use",
                ToolName = "file_edit",
                ToolId = "t3",
                ToolInput = JsonDocument.Parse("{\"path\":\"a.txt\",\"old\":\"a\",\"new\":\"b\"}").RootElement.Clone()
            },
            new()
            {
                Type = "tool_use",
                ToolName = "file_read",
                ToolId = "t4",
                ToolInput = JsonDocument.Parse("{\"path\":\"b.txt\"}").RootElement.Clone()
            }
        };

        var plan = InvokePrivateStatic<(bool useParallel, List<LlmService.ContentBlock> parallel, List<LlmService.ContentBlock> sequential)>(
            "CreateParallelExecutionPlan",
            true,
            toolUses);

        plan.useParallel.Should().BeTrue();
        plan.parallel.Select(x => x.ToolId).Should().Equal("t1", "t2");
        plan.sequential.Select(x => x.ToolId).Should().Equal("t3", "t4");
    }

    [Fact]
    public void CreateParallelExecutionPlan_RecognizesAliasReadOnlyToolInPrefix()
    {
        var toolUses = new List<LlmService.ContentBlock>
        {
            new()
            {
                // Read is an alias, not the registered tool name, yet it still counts as read-only
                // for the parallel prefix.
                Type = "tool_use",
                ToolName = "Read",
                ToolId = "t1",
                ToolInput = JsonDocument.Parse("{\"path\":\"a.txt\"}").RootElement.Clone()
            },
            new()
            {
                Type = "tool_use",
                ToolName = "glob",
                ToolId = "t2",
                ToolInput = JsonDocument.Parse("{\"pattern\":\"*.cs\"}").RootElement.Clone()
            },
            new()
            {
                Type = "tool_use",
                ToolName = "file_edit",
                ToolId = "t3",
                ToolInput = JsonDocument.Parse("{\"path\":\"a.txt\",\"old\":\"a\",\"new\":\"b\"}").RootElement.Clone()
            }
        };

        var plan = InvokePrivateStatic<(bool useParallel, List<LlmService.ContentBlock> parallel, List<LlmService.ContentBlock> sequential)>(
            "CreateParallelExecutionPlan",
            true,
            toolUses);

        plan.useParallel.Should().BeTrue();
        plan.parallel.Select(x => x.ToolId).Should().Equal("t1", "t2");
        plan.sequential.Select(x => x.ToolId).Should().Equal("t3");
    }

    [Fact]
    public void ComputeFailureTransitionState_IncrementsRepeatAndConsecutiveOnSameSignature()
    {
        // Arguments are new signature, previous signature, two counters and a limit; the labels
        // below only name tuple positions. With the same signature, 2 becomes 3 in the second slot
        // and 1 becomes 2 in the third, and abort is true at limit 3.
        var result = InvokePrivateStatic<(string nextSignature, int consecutiveFailCount, int repeatCount, bool shouldAbort)>(
            "ComputeFailureTransitionState",
            "sig-a",
            "sig-a",
            2,
            1,
            3);

        result.nextSignature.Should().Be("sig-a");
        result.consecutiveFailCount.Should().Be(3);
        result.repeatCount.Should().Be(2);
        result.shouldAbort.Should().BeTrue();
    }

    [Fact]
    public void ComputeFailureTransitionState_ResetsRepeatOnDifferentSignatureAndDetectsRetryLimit()
    {
        // With a different signature, the second slot restarts at 1 instead of growing from 4, and
        // the third still goes from 2 to 3. Abort is false at limit 2.
        var result = InvokePrivateStatic<(string nextSignature, int consecutiveFailCount, int repeatCount, bool shouldAbort)>(
            "ComputeFailureTransitionState",
            "sig-new",
            "sig-old",
            4,
            2,
            2);

        result.nextSignature.Should().Be("sig-new");
        result.consecutiveFailCount.Should().Be(1);
        result.repeatCount.Should().Be(3);
        result.shouldAbort.Should().BeFalse();
    }

    [Fact]
    public void IsNonRetriableToolFailure_DetectsPermissionAndSchemaFailures()
    {
        // Permission and schema failures are expected to be not worth retrying, while a timeout
        // is. The check reads the failure message text.
        var permission = ToolResult.Fail("Permission denied while writing file");
        var schema = ToolResult.Fail("schema validation failed: missing path");
        var timeout = ToolResult.Fail("timeout while executing command");

        InvokePrivateStatic<bool>("IsNonRetriableToolFailure", permission).Should().BeTrue();
        InvokePrivateStatic<bool>("IsNonRetriableToolFailure", schema).Should().BeTrue();
        InvokePrivateStatic<bool>("IsNonRetriableToolFailure", timeout).Should().BeFalse();
    }

    [Fact]
    public void IsNonRetriableToolFailure_DetectsUnknownToolFailures()
    {
        // A Korean unknown-tool error message is also classed as non-retriable.
        var unknown = ToolResult.Fail("알 수 없는 도구: x_tool");

        InvokePrivateStatic<bool>("IsNonRetriableToolFailure", unknown).Should().BeTrue();
    }

    [Fact]
    public void ShouldBlockNoProgressReadOnlyLoop_BlocksAfterThresholdForReadOnlyTools()
    {
        // Arguments are tool name and consecutive read-only count. For file_read the block starts
        // at 4, not at 3.
        var blocked = InvokePrivateStatic<bool>(
            "ShouldBlockNoProgressReadOnlyLoop",
            "file_read",
            4);

        var notBlocked = InvokePrivateStatic<bool>(
            "ShouldBlockNoProgressReadOnlyLoop",
            "file_read",
            3);

        blocked.Should().BeTrue();
        notBlocked.Should().BeFalse();
    }

    [Fact]
    public void ShouldBlockNoProgressReadOnlyLoop_DoesNotBlockWriteTools()
    {
        // A write tool is not blocked here, even at a count of 8.
        var result = InvokePrivateStatic<bool>(
            "ShouldBlockNoProgressReadOnlyLoop",
            "file_edit",
            8);

        result.Should().BeFalse();
    }

    [Fact]
    public void ShouldRequestDocumentArtifact_RequiresDocsTaskAndMissingArtifact()
    {
        // GetTempFileName creates an empty file on disk, giving an existing path for the
        // has-artifact case.
        var artifactPath = Path.GetTempFileName();

        // Arguments are task type, artifact path and progress count. Only docs with no artifact
        // and a count of 0 asks for a document; an existing file, a progress count of 2 or a
        // bugfix task each turns it off.
        var trueCase = InvokePrivateStatic<bool>(
            "ShouldRequestDocumentArtifact",
            "docs",
            null,
            0);

        var hasArtifactCase = InvokePrivateStatic<bool>(
            "ShouldRequestDocumentArtifact",
            "docs",
            artifactPath,
            0);

        var progressedCase = InvokePrivateStatic<bool>(
            "ShouldRequestDocumentArtifact",
            "docs",
            null,
            2);

        var otherTaskCase = InvokePrivateStatic<bool>(
            "ShouldRequestDocumentArtifact",
            "bugfix",
            null,
            0);

        trueCase.Should().BeTrue();
        hasArtifactCase.Should().BeFalse();
        progressedCase.Should().BeFalse();
        otherTaskCase.Should().BeFalse();

        File.Delete(artifactPath);
    }

    [Fact]
    public void HasMaterializedArtifact_ReturnsTrueOnlyForExistingFiles()
    {
        // An empty temp file counts as materialized, so existence alone decides, not file size.
        var artifactPath = Path.GetTempFileName();
        try
        {
            InvokePrivateStatic<bool>("HasMaterializedArtifact", artifactPath).Should().BeTrue();
            InvokePrivateStatic<bool>("HasMaterializedArtifact", artifactPath + ".missing").Should().BeFalse();
            // Passing an object array directly makes it the whole argument list, here a single
            // null. A bare null would instead make the list itself null.
            InvokePrivateStatic<bool>("HasMaterializedArtifact", new object?[] { null }).Should().BeFalse();
        }
        finally
        {
            if (File.Exists(artifactPath)) File.Delete(artifactPath);
        }
    }

    [Fact]
    public void HasDocumentVerificationEvidenceAfterLastArtifact_ReturnsFalseWithoutReadAfterCreate()
    {
        // A grep_tool result after html_create is not read verification; the next test shows that
        // file_read is.
        var messages = new List<ChatMessage>
        {
            CreateToolResult("html_create"),
            CreateToolResult("grep_tool")
        };

        var hasEvidence = InvokePrivateStatic<bool>(
            "HasDocumentVerificationEvidenceAfterLastArtifact",
            messages);

        hasEvidence.Should().BeFalse();
    }

    [Fact]
    public void HasDocumentVerificationEvidenceAfterLastArtifact_ReturnsTrueWithReadAfterCreate()
    {
        var messages = new List<ChatMessage>
        {
            CreateToolResult("html_create"),
            CreateToolResult("file_read")
        };

        var hasEvidence = InvokePrivateStatic<bool>(
            "HasDocumentVerificationEvidenceAfterLastArtifact",
            messages);

        hasEvidence.Should().BeTrue();
    }

    [Fact]
    public void HasSufficientFinalReportEvidence_DocsRequiresVerificationEvidenceAfterArtifact()
    {
        // The same report text passes or fails depending only on whether a file_read follows
        // html_create in the history. For docs, the history decides over what the report claims.
        var report = "Changed report file and verified structure with file_read. File: report.html";
        var messagesWithoutVerification = new List<ChatMessage>
        {
            CreateToolResult("html_create")
        };
        var messagesWithVerification = new List<ChatMessage>
        {
            CreateToolResult("html_create"),
            CreateToolResult("file_read")
        };

        // Four arguments select the overload that also inspects the message history.
        InvokePrivateStatic<bool>(
            "HasSufficientFinalReportEvidence",
            report,
            "docs",
            false,
            messagesWithoutVerification).Should().BeFalse();

        InvokePrivateStatic<bool>(
            "HasSufficientFinalReportEvidence",
            report,
            "docs",
            false,
            messagesWithVerification).Should().BeTrue();
    }

    [Fact]
    public void HasExplicitDocumentVerificationToolMention_DetectsReadVerificationKeywords()
    {
        // Three Korean texts: one names file_read, one describes rechecking the document in plain
        // words, and one only reports creating and saving the file, which is expected to fail.
        var hasKorean = InvokePrivateStatic<bool>(
            "HasExplicitDocumentVerificationToolMention",
            "검증은 file_read로 수행했습니다.");

        var hasKoreanHuman = InvokePrivateStatic<bool>(
            "HasExplicitDocumentVerificationToolMention",
            "문서 내용을 다시 확인 후 문제 없음으로 판단했습니다.");

        var withoutVerification = InvokePrivateStatic<bool>(
            "HasExplicitDocumentVerificationToolMention",
            "문서 생성 완료. report.html 저장.");

        hasKorean.Should().BeTrue();
        hasKoreanHuman.Should().BeTrue();
        withoutVerification.Should().BeFalse();
    }

    [Fact]
    public void HasExplicitDiffToolMention_DetectsDiffSignals()
    {
        // Either a git_tool or git diff mention, or the English phrase Changed files followed by
        // diff, counts as a diff signal. Text about checking files and running tests does not.
        var hasDiff = InvokePrivateStatic<bool>(
            "HasExplicitDiffToolMention",
            "검증은 git_tool과 git diff 기준으로 확인했습니다.");

        var hasFileChanged = InvokePrivateStatic<bool>(
            "HasExplicitDiffToolMention",
            "Changed files diff를 검토했습니다.");

        var noDiff = InvokePrivateStatic<bool>(
            "HasExplicitDiffToolMention",
            "파일 확인 및 테스트 검증 완료.");

        hasDiff.Should().BeTrue();
        hasFileChanged.Should().BeTrue();
        noDiff.Should().BeFalse();
    }

    [Fact]
    public void HasExplicitVerificationToolMention_DetectsCommonExecutionCommands()
    {
        // Tool names or dotnet build/test commands count as explicit execution. Vague verification
        // wording does not.
        var hasCommand = InvokePrivateStatic<bool>(
            "HasExplicitVerificationToolMention",
            "Verified with build_run and test_loop. dotnet test passed.");

        var hasDotnetBuild = InvokePrivateStatic<bool>(
            "HasExplicitVerificationToolMention",
            "Validation: dotnet build succeeded.");

        var hasNoCommand = InvokePrivateStatic<bool>(
            "HasExplicitVerificationToolMention",
            "Verified behavior and checked logs.");

        hasCommand.Should().BeTrue();
        hasDotnetBuild.Should().BeTrue();
        hasNoCommand.Should().BeFalse();
    }

    [Fact]
    public void HasExplicitFileLikeMention_DetectsCommonSourcePaths()
    {
        // A forward-slash relative path and a Windows absolute path with an extension both count
        // as file mentions. Prose without a path does not.
        var hasPath = InvokePrivateStatic<bool>(
            "HasExplicitFileLikeMention",
            "Changed src/TortaRio/Services/AgentLoopService.cs and verified build.");

        var hasWindowsPath = InvokePrivateStatic<bool>(
            "HasExplicitFileLikeMention",
            "Updated E:\\TortaRio - Codex\\src\\TortaRio\\Views\\ChatWindow.xaml.");

        var noPath = InvokePrivateStatic<bool>(
            "HasExplicitFileLikeMention",
            "Changed the flow and verified tests.");

        hasPath.Should().BeTrue();
        hasWindowsPath.Should().BeTrue();
        noPath.Should().BeFalse();
    }

    [Fact]
    public void UpdateConsecutiveReadOnlySuccessTools_IncrementsForReadOnlyAndResetsForWrite()
    {
        // Arguments are previous count, tool name and success flag. A successful read adds one, 2
        // to 3; a successful write resets 5 to 0.
        var incremented = InvokePrivateStatic<int>(
            "UpdateConsecutiveReadOnlySuccessTools",
            2,
            "file_read",
            true);

        var reset = InvokePrivateStatic<int>(
            "UpdateConsecutiveReadOnlySuccessTools",
            5,
            "file_edit",
            true);

        incremented.Should().Be(3);
        reset.Should().Be(0);
    }

    [Fact]
    public void UpdateConsecutiveReadOnlySuccessTools_ResetsOnFailure()
    {
        // A read-only tool still resets the count to 0 when it fails.
        var reset = InvokePrivateStatic<int>(
            "UpdateConsecutiveReadOnlySuccessTools",
            4,
            "file_read",
            false);

        reset.Should().Be(0);
    }

    [Fact]
    public void ShouldTriggerNoProgressExecutionRecovery_MatchesThresholdAndRetryLimit()
    {
        // Arguments are the non-progress count and the recovery attempts used. 8 with none used
        // triggers recovery, 7 does not, and 10 with 2 already used does not.
        var trigger = InvokePrivateStatic<bool>(
            "ShouldTriggerNoProgressExecutionRecovery",
            8,
            0);

        var noTriggerBelowThreshold = InvokePrivateStatic<bool>(
            "ShouldTriggerNoProgressExecutionRecovery",
            7,
            0);

        var noTriggerRetryExhausted = InvokePrivateStatic<bool>(
            "ShouldTriggerNoProgressExecutionRecovery",
            10,
            2);

        trigger.Should().BeTrue();
        noTriggerBelowThreshold.Should().BeFalse();
        noTriggerRetryExhausted.Should().BeFalse();
    }

    [Fact]
    public void ShouldAbortNoProgressExecution_RequiresHighCountAfterRecoveryRetries()
    {
        // Abort is expected at 12 with 2 recovery attempts, but not at 11 with 3 or at 20 with
        // only 1.
        var abortCase = InvokePrivateStatic<bool>(
            "ShouldAbortNoProgressExecution",
            12,
            2);

        var noAbortAtNine = InvokePrivateStatic<bool>(
            "ShouldAbortNoProgressExecution",
            11,
            3);

        var noAbortNoRetry = InvokePrivateStatic<bool>(
            "ShouldAbortNoProgressExecution",
            20,
            1);

        abortCase.Should().BeTrue();
        noAbortAtNine.Should().BeFalse();
        noAbortNoRetry.Should().BeFalse();
    }

    [Fact]
    public void GetReadOnlySignatureLoopThreshold_UsesEnvAndClamp()
    {
        // Environment variables are process-wide, so the previous value is saved and restored in
        // finally. SetEnvironmentVariable with null removes the variable.
        var previous = Environment.GetEnvironmentVariable("TORTARIO_READONLY_SIGNATURE_LOOP_THRESHOLD");
        try
        {
            Environment.SetEnvironmentVariable("TORTARIO_READONLY_SIGNATURE_LOOP_THRESHOLD", "1");
            // Values are clamped to 2..12: 1 becomes 2, 9 passes through and 999 becomes 12.
            InvokePrivateStatic<int>("GetReadOnlySignatureLoopThreshold").Should().Be(2);

            Environment.SetEnvironmentVariable("TORTARIO_READONLY_SIGNATURE_LOOP_THRESHOLD", "9");
            InvokePrivateStatic<int>("GetReadOnlySignatureLoopThreshold").Should().Be(9);

            Environment.SetEnvironmentVariable("TORTARIO_READONLY_SIGNATURE_LOOP_THRESHOLD", "999");
            InvokePrivateStatic<int>("GetReadOnlySignatureLoopThreshold").Should().Be(12);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TORTARIO_READONLY_SIGNATURE_LOOP_THRESHOLD", previous);
        }
    }

    [Fact]
    public void GetNoProgressRecoveryMaxRetries_UsesDefaultWhenEnvMissing()
    {
        var previous = Environment.GetEnvironmentVariable("TORTARIO_NOPROGRESS_RECOVERY_MAX_RETRIES");
        try
        {
            // Removing the variable forces the default of 2.
            Environment.SetEnvironmentVariable("TORTARIO_NOPROGRESS_RECOVERY_MAX_RETRIES", null);
            InvokePrivateStatic<int>("GetNoProgressRecoveryMaxRetries").Should().Be(2);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TORTARIO_NOPROGRESS_RECOVERY_MAX_RETRIES", previous);
        }
    }

    [Fact]
    public void ResolveThresholdValue_ReturnsDefaultWhenInputInvalid()
    {
        // Arguments are raw text, default, minimum and maximum. Text that does not parse falls
        // back to the default 7.
        InvokePrivateStatic<int>("ResolveThresholdValue", "abc", 7, 2, 10).Should().Be(7);
    }

    [Fact]
    public void ResolveThresholdValue_AppliesClamp()
    {
        // Parsed values are clamped: 1 rises to the minimum 2 and 99 falls to the maximum 10.
        InvokePrivateStatic<int>("ResolveThresholdValue", "1", 7, 2, 10).Should().Be(2);
        InvokePrivateStatic<int>("ResolveThresholdValue", "99", 7, 2, 10).Should().Be(10);
    }

    [Fact]
    public void ResolveConfiguredOrEnvThresholdValue_PrefersConfiguredValue()
    {
        // A configured 9 wins over the environment text 4. The last three arguments are default,
        // minimum and maximum.
        var resolved = InvokePrivateStatic<int>(
            "ResolveConfiguredOrEnvThresholdValue",
            9,
            "4",
            7,
            2,
            10);

        resolved.Should().Be(9);
    }

    [Fact]
    public void ResolveConfiguredOrEnvThresholdValue_UsesEnvThenDefault()
    {
        // With no configured value, the environment value 15 is parsed and clamped to 10, and
        // invalid text falls back to the default 7. The leading null matches any parameter type
        // during resolution.
        var fromEnv = InvokePrivateStatic<int>(
            "ResolveConfiguredOrEnvThresholdValue",
            null,
            "15",
            7,
            2,
            10);

        var fromDefault = InvokePrivateStatic<int>(
            "ResolveConfiguredOrEnvThresholdValue",
            null,
            "invalid",
            7,
            2,
            10);

        fromEnv.Should().Be(10);
        fromDefault.Should().Be(7);
    }

    [Fact]
    public void ResolveToolExecutionTimeoutMs_PrioritizesConfiguredValue()
    {
        // A configured 45000 ms wins over the environment's 120000.
        var resolved = InvokePrivateStatic<int>(
            "ResolveToolExecutionTimeoutMs",
            45000,
            "120000");

        resolved.Should().Be(45000);
    }

    [Fact]
    public void ResolveToolExecutionTimeoutMs_UsesEnvWhenConfiguredIsZero()
    {
        // A configured 0 counts as unset, so the environment value is used.
        var resolved = InvokePrivateStatic<int>(
            "ResolveToolExecutionTimeoutMs",
            0,
            "120000");

        resolved.Should().Be(120000);
    }

    [Fact]
    public void ResolveToolExecutionTimeoutMs_UsesDefaultWhenBothMissing()
    {
        // With neither value usable, the default is 90000 ms, the same default
        // GetToolExecutionTimeoutMs returns when its variable is missing.
        var resolved = InvokePrivateStatic<int>(
            "ResolveToolExecutionTimeoutMs",
            0,
            "not-a-number");

        resolved.Should().Be(90000);
    }

    [Fact]
    public void ResolveNoToolCallResponseThreshold_UsesDefaultAndClamps()
    {
        // Casting null to string makes it one null argument; a bare null would be taken as the
        // whole params array. Null gives the default 2, 0 rises to 1 and 99 falls to 6.
        InvokePrivateStatic<int>("ResolveNoToolCallResponseThreshold", (string?)null).Should().Be(2);
        InvokePrivateStatic<int>("ResolveNoToolCallResponseThreshold", "0").Should().Be(1);
        InvokePrivateStatic<int>("ResolveNoToolCallResponseThreshold", "99").Should().Be(6);
    }

    [Fact]
    public void ResolveNoToolCallRecoveryMaxRetries_UsesDefaultAndClamps()
    {
        // Same pattern with a floor of 0: null gives 2, -1 becomes 0 and 99 becomes 6.
        InvokePrivateStatic<int>("ResolveNoToolCallRecoveryMaxRetries", (string?)null).Should().Be(2);
        InvokePrivateStatic<int>("ResolveNoToolCallRecoveryMaxRetries", "-1").Should().Be(0);
        InvokePrivateStatic<int>("ResolveNoToolCallRecoveryMaxRetries", "99").Should().Be(6);
    }

    [Fact]
    public void ResolvePlanExecutionRetryMax_UsesDefaultAndClamps()
    {
        // Null gives 2, -5 becomes 0 and 10 becomes 6.
        InvokePrivateStatic<int>("ResolvePlanExecutionRetryMax", (string?)null).Should().Be(2);
        InvokePrivateStatic<int>("ResolvePlanExecutionRetryMax", "-5").Should().Be(0);
        InvokePrivateStatic<int>("ResolvePlanExecutionRetryMax", "10").Should().Be(6);
    }

    [Fact]
    public void ResolveTerminalEvidenceGateMaxRetries_UsesDefaultAndClamps()
    {
        // This gate allows fewer retries: null gives 1, -2 becomes 0 and 9 becomes 3.
        InvokePrivateStatic<int>("ResolveTerminalEvidenceGateMaxRetries", (string?)null).Should().Be(1);
        InvokePrivateStatic<int>("ResolveTerminalEvidenceGateMaxRetries", "-2").Should().Be(0);
        InvokePrivateStatic<int>("ResolveTerminalEvidenceGateMaxRetries", "9").Should().Be(3);
    }

    [Fact]
    public void ShouldSkipTerminalEvidenceGateForAnalysisQuery_MatchesAnalysisKeywords()
    {
        // The policy comes from the public factory, and the query text decides here. A request to
        // analyze and explain skips the gate; a request to modify a file does not.
        var policy = TaskTypePolicy.FromTaskType("feature");

        InvokePrivateStatic<bool>(
            "ShouldSkipTerminalEvidenceGateForAnalysisQuery",
            "코드 분석 결과 설명해줘",
            policy).Should().BeTrue();

        InvokePrivateStatic<bool>(
            "ShouldSkipTerminalEvidenceGateForAnalysisQuery",
            "OrderService 파일을 수정해줘",
            policy).Should().BeFalse();
    }

    [Fact]
    public void HasAnySuccessfulProgressToolResult_DetectsMutatingOrExecutionSuccess()
    {
        // Success is read from the message content, since CreateToolResult carries no status
        // field. A lone file_read is not progress; an edit plus a build is.
        var readOnly = new List<ChatMessage>
        {
            CreateToolResult("file_read", "ok")
        };

        var withWrite = new List<ChatMessage>
        {
            CreateToolResult("file_edit", "updated"),
            CreateToolResult("build_run", "Build succeeded")
        };

        InvokePrivateStatic<bool>("HasAnySuccessfulProgressToolResult", readOnly).Should().BeFalse();
        InvokePrivateStatic<bool>("HasAnySuccessfulProgressToolResult", withWrite).Should().BeTrue();
    }

    [Fact]
    public void UpdateConsecutiveNonMutatingSuccessTools_ResetsOnMutatingTools()
    {
        // A read adds one, 3 to 4. file_edit, a mutating tool, resets 6 to 0.
        var incremented = InvokePrivateStatic<int>(
            "UpdateConsecutiveNonMutatingSuccessTools",
            3,
            "file_read",
            true);

        var reset = InvokePrivateStatic<int>(
            "UpdateConsecutiveNonMutatingSuccessTools",
            6,
            "file_edit",
            true);

        incremented.Should().Be(4);
        reset.Should().Be(0);
    }

    [Fact]
    public void BuildIterationLimitFallbackResponse_IncludesArtifactAndMetrics()
    {
        // The history mixes a tool result with an assistant message that names a changed file.
        var messages = new List<ChatMessage>
        {
            CreateToolResult("build_run", "ok"),
            new()
            {
                Role = "assistant",
                Content = "updated src/TortaRio/Services/AgentLoopService.cs"
            }
        };

        var taskPolicy = TaskTypePolicy.FromTaskType("docs");

        // Arguments in order: iteration limit 25, the policy, then 12, 8 and 4, an artifact path,
        // the tools used, per-tool counts and the history. The response is expected to report 12
        // as the total tool calls and to name the artifact and html_create.
        var response = InvokePrivateStatic<string>(
            "BuildIterationLimitFallbackResponse",
            25,
            taskPolicy,
            12,
            8,
            4,
            @"E:\TortaRio - Codex\out\report.html",
            new List<string> { "file_read", "html_create" },
            new Dictionary<string, int> { ["file_read"] = 2, ["html_create"] = 1 },
            messages);

        response.Should().Contain("최대 반복 횟수");
        response.Should().Contain("도구 호출: 총 12회");
        response.Should().Contain(@"E:\TortaRio - Codex\out\report.html");
        response.Should().Contain("html_create");
    }

    [Fact]
    public void BuildVerificationReport_UsesStructuredFormatAndPassMetadata()
    {
        // Arguments are file name, full path, a flag, the verifier's text, a second flag and the
        // read-tool count. With a path given, Target shows the full path; the two false flags give
        // document and PASS, and ReadTools echoes 2.
        var response = InvokePrivateStatic<string>(
            "BuildVerificationReport",
            "draft.md",
            @"E:\TortaRio - Codex\out\draft.md",
            false,
            "검증 통과\n핵심 근거: markdown 구조 정상",
            false,
            2);

        response.Should().Contain("[VerificationReport]");
        response.Should().Contain("- Status: PASS");
        response.Should().Contain("- Type: document");
        response.Should().Contain(@"- Target: E:\TortaRio - Codex\out\draft.md");
        response.Should().Contain("- ReadTools: 2");
        response.Should().Contain("- Highlights:");
    }

    [Fact]
    public void BuildVerificationReport_UsesFallbackTargetAndFailMetadata()
    {
        // A null path makes Target fall back to the file name, and with both flags true the report
        // reads code and FAIL. Both flags flip together between the two cases, so each case pins
        // down only the combination.
        var response = InvokePrivateStatic<string>(
            "BuildVerificationReport",
            "OrderService.cs",
            null,
            true,
            "오류 발견: null 검사 누락",
            true,
            4);

        response.Should().Contain("- Status: FAIL");
        response.Should().Contain("- Type: code");
        response.Should().Contain("- Target: OrderService.cs");
        response.Should().Contain("- ReadTools: 4");
    }

    [Fact]
    public void BuildTopFailureSummary_OrdersByCountAndLimitsToTopThree()
    {
        // The dictionary has case-insensitive keys, and two tools tie at 7.
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["build_run"] = 4,
            ["file_edit"] = 7,
            ["grep_tool"] = 3,
            ["test_loop"] = 7,
            ["file_read"] = 1
        };

        var summary = InvokePrivateStatic<string>(
            "BuildTopFailureSummary",
            map);

        // Sorted by descending count and cut to three: both 7s, then build_run at 4, dropping the
        // 3 and the 1. The expected string puts file_edit before test_loop in the tie and joins
        // items with a comma and a space.
        summary.Should().Be("file_edit(7), test_loop(7), build_run(4)");
    }

    [Fact]
    public void BuildNoProgressAbortResponse_IncludesRetrySummaryAndNextAction()
    {
        var taskPolicy = TaskTypePolicy.FromTaskType("bugfix");
        // Arguments are the policy, non-progress count 14, recovery attempts 2, a file path and
        // recent tools. Both numbers and the file name are expected verbatim in the response.
        var response = InvokePrivateStatic<string>(
            "BuildNoProgressAbortResponse",
            taskPolicy,
            14,
            2,
            @"E:\TortaRio - Codex\src\TortaRio\Services\OrderService.cs",
            new List<string> { "file_read", "grep_tool", "build_run" });

        response.Should().Contain("비진행 상태");
        response.Should().Contain("연속 비진행 호출: 14");
        response.Should().Contain("복구 시도 횟수: 2");
        response.Should().Contain("OrderService.cs");
    }

    [Fact]
    public void HasDiffEvidenceAfterLastModification_ReturnsFalseWithoutGitDiffAfterEdit()
    {
        // A read after the edit is not diff evidence; only a diff-shaped git_tool result after the
        // last edit is.
        var messages = new List<ChatMessage>
        {
            CreateToolResult("file_edit", "ok"),
            CreateToolResult("file_read", "ok")
        };

        var hasEvidence = InvokePrivateStatic<bool>(
            "HasDiffEvidenceAfterLastModification",
            messages);

        hasEvidence.Should().BeFalse();
    }

    [Fact]
    public void HasDiffEvidenceAfterLastModification_ReturnsTrueWithGitDiffAfterEdit()
    {
        // The git_tool content looks like unified diff output, with a diff --git header and a hunk
        // marker.
        var messages = new List<ChatMessage>
        {
            CreateToolResult("file_edit", "ok"),
            CreateToolResult("git_tool", "diff --git a/src/A.cs b/src/A.cs\n@@ -1,2 +1,2 @@")
        };

        var hasEvidence = InvokePrivateStatic<bool>(
            "HasDiffEvidenceAfterLastModification",
            messages);

        hasEvidence.Should().BeTrue();
    }

    [Fact]
    public void HasDiffEvidenceAfterLastModification_ReturnsFalseForGitStatusOnly()
    {
        // git status text from git_tool does not count, so the tool name alone is not enough; the
        // output must look like a diff.
        var messages = new List<ChatMessage>
        {
            CreateToolResult("file_edit", "ok"),
            CreateToolResult("git_tool", "On branch main\nnothing to commit, working tree clean")
        };

        var hasEvidence = InvokePrivateStatic<bool>(
            "HasDiffEvidenceAfterLastModification",
            messages);

        hasEvidence.Should().BeFalse();
    }

    [Fact]
    public void HasBuildOrTestEvidenceAfterLastModification_ReturnsFalseWhenExecutionIsBeforeEdit()
    {
        // A build that ran before the edit says nothing about the edited code. Only results after
        // the last modification are examined.
        var messages = new List<ChatMessage>
        {
            CreateToolResult("build_run", "ok"),
            CreateToolResult("file_edit", "ok")
        };

        var hasEvidence = InvokePrivateStatic<bool>(
            "HasBuildOrTestEvidenceAfterLastModification",
            messages);

        hasEvidence.Should().BeFalse();
    }

    [Fact]
    public void HasBuildOrTestEvidenceAfterLastModification_ReturnsTrueWhenExecutionIsAfterEdit()
    {
        var messages = new List<ChatMessage>
        {
            CreateToolResult("file_edit", "ok"),
            CreateToolResult("test_loop", "ok")
        };

        var hasEvidence = InvokePrivateStatic<bool>(
            "HasBuildOrTestEvidenceAfterLastModification",
            messages);

        hasEvidence.Should().BeTrue();
    }

    [Fact]
    public void HasBuildOrTestEvidenceAfterLastModification_IgnoresFailedExecution()
    {
        // Failure is recognized from the output text, so a build that reports an error after the
        // edit gives no evidence.
        var messages = new List<ChatMessage>
        {
            CreateToolResult("file_edit", "ok"),
            CreateToolResult("build_run", "Build failed with error CS1002")
        };

        var hasEvidence = InvokePrivateStatic<bool>(
            "HasBuildOrTestEvidenceAfterLastModification",
            messages);

        hasEvidence.Should().BeFalse();
    }

    [Fact]
    public void IsSuccessfulBuildOrTestResult_DetectsSuccessAndFailureSignals()
    {
        // English success wording passes and Korean failure wording fails.
        var success = InvokePrivateStatic<bool>(
            "IsSuccessfulBuildOrTestResult",
            "Build succeeded. Tests passed.");

        var failure = InvokePrivateStatic<bool>(
            "IsSuccessfulBuildOrTestResult",
            "빌드 실패: 오류가 발생했습니다.");

        success.Should().BeTrue();
        failure.Should().BeFalse();
    }

    [Fact]
    public void HasAnyBuildOrTestAttempt_DetectsAttemptsRegardlessOfOutcome()
    {
        // Unlike the evidence checks, any build or test attempt counts here, even a failed one.
        var messages = new List<ChatMessage>
        {
            CreateToolResult("file_edit", "ok"),
            CreateToolResult("build_run", "Build failed with error")
        };

        var hasAttempt = InvokePrivateStatic<bool>(
            "HasAnyBuildOrTestAttempt",
            messages);

        hasAttempt.Should().BeTrue();
    }

    [Fact]
    public void HasSuccessfulBuildAndTestAfterLastModification_RequiresBothSuccessfulSignals()
    {
        // A successful build alone is not enough; a passing test_loop must also follow the edit.
        var buildOnly = new List<ChatMessage>
        {
            CreateToolResult("file_edit", "ok"),
            CreateToolResult("build_run", "Build succeeded")
        };

        var buildAndTest = new List<ChatMessage>
        {
            CreateToolResult("file_edit", "ok"),
            CreateToolResult("build_run", "Build succeeded"),
            CreateToolResult("test_loop", "Tests passed")
        };

        InvokePrivateStatic<bool>(
            "HasSuccessfulBuildAndTestAfterLastModification",
            buildOnly).Should().BeFalse();

        InvokePrivateStatic<bool>(
            "HasSuccessfulBuildAndTestAfterLastModification",
            buildAndTest).Should().BeTrue();
    }

    [Fact]
    public void HasSufficientFinalReportEvidence_HighImpactRequiresBothBuildAndTestSignals()
    {
        // The report mentions a build but no test, and with build-only history the high-impact
        // feature check fails.
        var report = "Changed src/TortaRio/Services/OrderService.cs. build_run success with output logs. Feature flow path validated and caller impact scope reviewed. Remaining risk documented.";
        var buildOnly = new List<ChatMessage>
        {
            CreateToolResult("file_edit", "ok"),
            CreateToolResult("build_run", "Build succeeded")
        };

        var buildAndTest = new List<ChatMessage>
        {
            CreateToolResult("file_edit", "ok"),
            CreateToolResult("build_run", "Build succeeded"),
            CreateToolResult("test_loop", "Tests passed")
        };

        InvokePrivateStatic<bool>(
            "HasSufficientFinalReportEvidence",
            report,
            "feature",
            true,
            buildOnly).Should().BeFalse();

        // The passing case adds a test mention to the report and a successful test_loop to the
        // history, so both the report and the history change at once.
        InvokePrivateStatic<bool>(
            "HasSufficientFinalReportEvidence",
            report + " test_loop success.",
            "feature",
            true,
            buildAndTest).Should().BeTrue();
    }

    [Fact]
    public void BuildRecentExecutionEvidencePrompt_IncludesExecutionGuidance()
    {
        var taskPolicy = TaskTypePolicy.FromTaskType("feature");

        // Both gate prompts are expected to carry their gate tag and to name build_run and
        // test_loop as the tools to run.
        var prompt = InvokePrivateStatic<string>(
            "BuildRecentExecutionEvidencePrompt",
            taskPolicy);

        prompt.Should().Contain("RecentExecutionGate");
        prompt.Should().Contain("build_run");
        prompt.Should().Contain("test_loop");
    }

    [Fact]
    public void BuildExecutionSuccessGatePrompt_IncludesSuccessGuidance()
    {
        var taskPolicy = TaskTypePolicy.FromTaskType("bugfix");

        var prompt = InvokePrivateStatic<string>(
            "BuildExecutionSuccessGatePrompt",
            taskPolicy);

        prompt.Should().Contain("ExecutionSuccessGate");
        prompt.Should().Contain("build_run");
        prompt.Should().Contain("test_loop");
    }

    [Fact]
    public void BuildUnknownToolRecoveryPrompt_ContainsFallbackToolList()
    {
        // write_file is not active. The prompt is expected to echo it and list the active tools,
        // including file_write.
        var prompt = InvokePrivateStatic<string>(
            "BuildUnknownToolRecoveryPrompt",
            "write_file",
            new List<string> { "file_write", "file_read", "glob", "grep_tool" });

        prompt.Should().Contain("UnknownToolRecovery");
        prompt.Should().Contain("write_file");
        prompt.Should().Contain("file_write");
    }

    [Fact]
    public void BuildUnknownToolRecoveryPrompt_IncludesAliasHintWhenAvailable()
    {
        // Read has a known alias target in the active list. The prompt is expected to offer
        // file_read as an automatic mapping candidate, introduced by the Korean label checked
        // first.
        var prompt = InvokePrivateStatic<string>(
            "BuildUnknownToolRecoveryPrompt",
            "Read",
            new List<string> { "file_read", "file_write", "glob" });

        prompt.Should().Contain("자동 매핑 후보");
        prompt.Should().Contain("Read");
        prompt.Should().Contain("file_read");
    }

    [Fact]
    public void BuildUnknownToolLoopAbortResponse_ContainsAbortSummary()
    {
        // Arguments are tool name, repeat count and active tools. The count appears in the
        // repeat-count line.
        var response = InvokePrivateStatic<string>(
            "BuildUnknownToolLoopAbortResponse",
            "bad_tool",
            3,
            new List<string> { "file_read", "file_write", "glob" });

        response.Should().Contain("중단");
        response.Should().Contain("bad_tool");
        response.Should().Contain("반복 횟수: 3");
    }

    [Fact]
    public void BuildDisallowedToolRecoveryPrompt_ContainsPolicyAndActiveToolHints()
    {
        // The allowed set and the active list are separate inputs, and both allowed names are
        // expected in the prompt.
        var prompt = InvokePrivateStatic<string>(
            "BuildDisallowedToolRecoveryPrompt",
            "write_file",
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "file_read", "file_write" },
            new List<string> { "file_read", "file_write", "glob" });

        prompt.Should().Contain("DisallowedToolRecovery");
        prompt.Should().Contain("write_file");
        prompt.Should().Contain("file_read");
        prompt.Should().Contain("file_write");
    }

    [Fact]
    public void BuildDisallowedToolLoopAbortResponse_ContainsAbortSummary()
    {
        var response = InvokePrivateStatic<string>(
            "BuildDisallowedToolLoopAbortResponse",
            "delete_all",
            3,
            new List<string> { "file_read", "file_write", "glob" });

        response.Should().Contain("중단");
        response.Should().Contain("delete_all");
        response.Should().Contain("반복 횟수: 3");
    }

    [Fact]
    public void BuildUnknownToolLoopAbortResponse_ShouldGuideToolSearch()
    {
        var response = InvokePrivateStatic<string>(
            "BuildUnknownToolLoopAbortResponse",
            "unknown_exec",
            4,
            new List<string> { "tool_search", "file_read", "process" });

        response.Should().Contain("tool_search");
        response.Should().Contain("unknown_exec");
    }

    [Fact]
    public void BuildDisallowedToolLoopAbortResponse_ShouldGuideToolSearch()
    {
        var response = InvokePrivateStatic<string>(
            "BuildDisallowedToolLoopAbortResponse",
            "dangerous_exec",
            5,
            new List<string> { "tool_search", "file_read", "file_edit" });

        response.Should().Contain("tool_search");
        response.Should().Contain("dangerous_exec");
    }

    [Fact]
    public void MixedRecoverySignals_ShouldRemainConsistentAcrossUnknownDisallowedAndNoProgress()
    {
        // Both recovery prompts must name the rejected tool and point to tool_search, so the two
        // paths give the model the same way out.
        var unknown = InvokePrivateStatic<string>(
            "BuildUnknownToolRecoveryPrompt",
            "bad_tool",
            new List<string> { "tool_search", "file_read", "glob" });

        var disallowed = InvokePrivateStatic<string>(
            "BuildDisallowedToolRecoveryPrompt",
            "unsafe_tool",
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "tool_search", "file_read" },
            new List<string> { "tool_search", "file_read" });

        unknown.Should().Contain("tool_search");
        disallowed.Should().Contain("tool_search");
        unknown.Should().Contain("bad_tool");
        disallowed.Should().Contain("unsafe_tool");
    }

    [Fact]
    public void ResolveRequestedToolName_MapsCommonAliasWhenTargetIsActive()
    {
        // Read maps to file_read only because file_read is in the active list. The Write test
        // below shows that the original name comes back when the target is missing.
        var resolved = InvokePrivateStatic<string>(
            "ResolveRequestedToolName",
            "Read",
            new List<string> { "file_read", "file_write", "process" });

        resolved.Should().Be("file_read");
    }

    [Fact]
    public void GetRuntimeHooksForCall_AppliesTimingAndToolFilter()
    {
        // Both hooks apply to every tool and differ only in timing. The filter and the requested
        // timing together must select only lint-pre.
        var hooks = new List<AgentHookEntry>
        {
            new()
            {
                Name = "lint-pre",
                ToolName = "*",
                Timing = "pre",
                ScriptPath = "x.cmd",
                Enabled = true
            },
            new()
            {
                Name = "verify-post",
                ToolName = "*",
                Timing = "post",
                ScriptPath = "x.cmd",
                Enabled = true
            }
        };

        // The filter syntax is name@timing@tool, comma-separated, with a leading ! to exclude.
        var runtimeOverrides = CreateRuntimeOverridesForHookFilter("lint-pre@pre@file_edit");
        var result = InvokePrivateStatic<IReadOnlyList<AgentHookEntry>>(
            "GetRuntimeHooksForCall",
            hooks.AsReadOnly(),
            runtimeOverrides!,
            "file_edit",
            "pre");

        result.Select(h => h.Name).Should().Equal("lint-pre");
    }

    [Fact]
    public void GetRuntimeHooksForCall_ReturnsEmptyWhenFilterDoesNotMatch()
    {
        var hooks = new List<AgentHookEntry>
        {
            new()
            {
                Name = "lint-pre",
                ToolName = "*",
                Timing = "pre",
                ScriptPath = "x.cmd",
                Enabled = true
            }
        };

        // The filter names file_write while the call is for file_edit, so no rule includes the
        // hook and none runs.
        var runtimeOverrides = CreateRuntimeOverridesForHookFilter("lint-pre@pre@file_write");
        var result = InvokePrivateStatic<IReadOnlyList<AgentHookEntry>>(
            "GetRuntimeHooksForCall",
            hooks.AsReadOnly(),
            runtimeOverrides!,
            "file_edit",
            "pre");

        result.Should().BeEmpty();
    }

    [Fact]
    public void GetRuntimeHooksForCall_ExcludeRuleOverridesWildcardAllow()
    {
        var hooks = new List<AgentHookEntry>
        {
            new()
            {
                Name = "hook-a",
                ToolName = "*",
                Timing = "pre",
                ScriptPath = "x.cmd",
                Enabled = true
            },
            new()
            {
                Name = "hook-b",
                ToolName = "*",
                Timing = "pre",
                ScriptPath = "x.cmd",
                Enabled = true
            }
        };

        // hook-a is included for every timing and tool, and hook-b is excluded for pre calls to
        // math_eval. For this call hook-b stays out and hook-a remains.
        var runtimeOverrides = CreateRuntimeOverridesForHookFilter("hook-a@*@*, !hook-b@pre@math_eval");
        var result = InvokePrivateStatic<IReadOnlyList<AgentHookEntry>>(
            "GetRuntimeHooksForCall",
            hooks.AsReadOnly(),
            runtimeOverrides!,
            "math_eval",
            "pre");

        result.Select(h => h.Name).Should().Equal("hook-a");
    }

    [Fact]
    public void GetRuntimeHooksForCall_MoreSpecificRuleWins()
    {
        var hooks = new List<AgentHookEntry>
        {
            new()
            {
                Name = "hook-a",
                ToolName = "*",
                Timing = "pre",
                ScriptPath = "x.cmd",
                Enabled = true
            }
        };

        // The include rule hook-a@*@* has specificity 1 and the exclude rule hook-a@pre@math_eval
        // has 3. For a pre call to math_eval, the more specific exclude removes the hook.
        var runtimeOverrides = CreateRuntimeOverridesForHookFilter("hook-a@*@*, !hook-a@pre@math_eval");
        var result = InvokePrivateStatic<IReadOnlyList<AgentHookEntry>>(
            "GetRuntimeHooksForCall",
            hooks.AsReadOnly(),
            runtimeOverrides!,
            "math_eval",
            "pre");

        result.Should().BeEmpty();
    }

    [Fact]
    public void ResolveRequestedToolName_UsesNormalizedNameMatchBeforeUnknown()
    {
        // A hyphen in place of the underscore still matches grep_tool, so names are normalized
        // before being treated as unknown.
        var resolved = InvokePrivateStatic<string>(
            "ResolveRequestedToolName",
            "grep-tool",
            new List<string> { "file_read", "grep_tool", "glob" });

        resolved.Should().Be("grep_tool");
    }

    [Fact]
    public void ResolveRequestedToolName_ReturnsOriginalWhenAliasTargetIsUnavailable()
    {
        // Write has no active target because file_write is absent, so the name comes back
        // unchanged for the unknown-tool path.
        var resolved = InvokePrivateStatic<string>(
            "ResolveRequestedToolName",
            "Write",
            new List<string> { "file_read", "glob" });

        resolved.Should().Be("Write");
    }

    [Fact]
    public void ResolveRequestedToolName_MapsRgAliasToGrep()
    {
        // rg maps to grep, and in the next test code_search maps to search_codebase; each target
        // is in its active list.
        var resolved = InvokePrivateStatic<string>(
            "ResolveRequestedToolName",
            "rg",
            new List<string> { "file_read", "grep", "glob" });

        resolved.Should().Be("grep");
    }

    [Fact]
    public void ResolveRequestedToolName_MapsCodeSearchAliasToSearchCodebase()
    {
        var resolved = InvokePrivateStatic<string>(
            "ResolveRequestedToolName",
            "code_search",
            new List<string> { "search_codebase", "file_read" });

        resolved.Should().Be("search_codebase");
    }

    [Fact]
    public void ShouldRunPostToolVerification_MatchesTabAndToolTypeRules()
    {
        // Arguments are tab, tool and three flags. A Code-tab edit verifies when the first two
        // flags are true, a document tool in the Code tab does not, a Cowork document tool does,
        // and a false first flag turns off even the Code edit.
        var codeMutation = InvokePrivateStatic<bool>(
            "ShouldRunPostToolVerification",
            "Code",
            "file_edit",
            true,
            true,
            false);

        var codeDocument = InvokePrivateStatic<bool>(
            "ShouldRunPostToolVerification",
            "Code",
            "document_plan",
            true,
            true,
            true);

        var coworkDocument = InvokePrivateStatic<bool>(
            "ShouldRunPostToolVerification",
            "Cowork",
            "html_create",
            true,
            false,
            true);

        var notMutation = InvokePrivateStatic<bool>(
            "ShouldRunPostToolVerification",
            "Code",
            "file_edit",
            false,
            true,
            true);

        codeMutation.Should().BeTrue();
        codeDocument.Should().BeFalse();
        coworkDocument.Should().BeTrue();
        notMutation.Should().BeFalse();
    }

    [Fact]
    public void EvaluateDecisionHelpers_ReturnExpectedTransitionShape()
    {
        // The decision strings are the Korean choices offered to the user. The tuple labels again
        // only name positions.
        var devSkip = InvokePrivateStatic<(bool shouldContinue, string? stopMessage, string toolResult)>(
            "EvaluateDevStepDecision",
            "건너뛰기");

        var devAbort = InvokePrivateStatic<(bool shouldContinue, string? stopMessage, string toolResult)>(
            "EvaluateDevStepDecision",
            "중단");

        var scopeSkip = InvokePrivateStatic<(bool shouldContinue, string? stopMessage, string toolResult)>(
            "EvaluateScopeDecision",
            "건너뛰기");

        var scopeCancel = InvokePrivateStatic<(bool shouldContinue, string? stopMessage, string toolResult)>(
            "EvaluateScopeDecision",
            "취소");

        // Skip continues and reports SKIPPED as the tool result, while abort and cancel each
        // produce a stop message.
        devSkip.shouldContinue.Should().BeTrue();
        devSkip.toolResult.Should().Contain("SKIPPED");

        devAbort.stopMessage.Should().NotBeNull();

        scopeSkip.shouldContinue.Should().BeTrue();
        scopeCancel.stopMessage.Should().NotBeNull();
    }

    [Fact]
    public void IsTransientLlmError_DetectsRateLimitAndTimeoutPatterns()
    {
        // A 429 or rate-limit message and a TimeoutException count as transient; an invalid API
        // key does not.
        var rateLimited = InvokePrivateStatic<bool>(
            "IsTransientLlmError",
            new Exception("429 Too Many Requests: rate limit exceeded"));

        var timeout = InvokePrivateStatic<bool>(
            "IsTransientLlmError",
            new TimeoutException("request timed out"));

        var nonTransient = InvokePrivateStatic<bool>(
            "IsTransientLlmError",
            new Exception("invalid api key"));

        rateLimited.Should().BeTrue();
        timeout.Should().BeTrue();
        nonTransient.Should().BeFalse();
    }

    [Fact]
    public void ComputeTransientLlmBackoffDelayMs_UsesRetryAfterWhenPresent()
    {
        // Arguments are retry number and error. A retry-after of 7 seconds in the message becomes
        // 7000 ms and replaces the computed backoff.
        var waitMs = InvokePrivateStatic<int>(
            "ComputeTransientLlmBackoffDelayMs",
            1,
            new Exception("Rate limited. retry-after: 7"));

        waitMs.Should().Be(7000);
    }

    [Fact]
    public void ComputeTransientLlmBackoffDelayMs_GrowsWithRetryCountWithoutRetryAfter()
    {
        // Without retry-after, the delay grows with the retry number. The bounds allow 800 to 1049
        // ms for retry 1 and 1600 to 1849 ms for retry 2, leaving room for a variable addition
        // under 250 ms.
        var first = InvokePrivateStatic<int>(
            "ComputeTransientLlmBackoffDelayMs",
            1,
            new Exception("service unavailable"));

        var second = InvokePrivateStatic<int>(
            "ComputeTransientLlmBackoffDelayMs",
            2,
            new Exception("service unavailable"));

        first.Should().BeGreaterThanOrEqualTo(800);
        first.Should().BeLessThan(1050);
        second.Should().BeGreaterThanOrEqualTo(1600);
        second.Should().BeLessThan(1850);
    }

    [Fact]
    public void IsContextOverflowError_DetectsMaxOutputTokenPatterns()
    {
        // A maximum-output-tokens message and a truncation due to a token limit both count as
        // overflow.
        var overflow = InvokePrivateStatic<bool>(
            "IsContextOverflowError",
            "Request failed: maximum output tokens exceeded");

        var outputTruncated = InvokePrivateStatic<bool>(
            "IsContextOverflowError",
            "response was truncated due to token limit");

        var nonOverflow = InvokePrivateStatic<bool>(
            "IsContextOverflowError",
            "invalid api key");

        overflow.Should().BeTrue();
        outputTruncated.Should().BeTrue();
        nonOverflow.Should().BeFalse();
    }

    [Fact]
    public void IsLikelyWithheldOrOverflowResponse_DetectsWithheldAndLimitHints()
    {
        // Hints of withheld output, a prompt that is too long or max_output_tokens all count; an
        // ordinary completion message does not.
        var withheld = InvokePrivateStatic<bool>(
            "IsLikelyWithheldOrOverflowResponse",
            "output withheld because prompt too long");

        var maxTokens = InvokePrivateStatic<bool>(
            "IsLikelyWithheldOrOverflowResponse",
            "max_output_tokens reached");

        var normal = InvokePrivateStatic<bool>(
            "IsLikelyWithheldOrOverflowResponse",
            "completed successfully");

        withheld.Should().BeTrue();
        maxTokens.Should().BeTrue();
        normal.Should().BeFalse();
    }

    [Fact]
    public void GetToolExecutionTimeoutMs_UsesDefaultWhenEnvMissing()
    {
        var previous = Environment.GetEnvironmentVariable("TORTARIO_TOOL_TIMEOUT_MS");
        try
        {
            // With the variable removed, the default of 90000 ms applies.
            Environment.SetEnvironmentVariable("TORTARIO_TOOL_TIMEOUT_MS", null);
            var timeout = InvokePrivateStatic<int>("GetToolExecutionTimeoutMs");
            timeout.Should().Be(90000);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TORTARIO_TOOL_TIMEOUT_MS", previous);
        }
    }

    [Fact]
    public void GetToolExecutionTimeoutMs_ClampsOutOfRangeValues()
    {
        var previous = Environment.GetEnvironmentVariable("TORTARIO_TOOL_TIMEOUT_MS");
        try
        {
            // Values are clamped to 5000..600000 ms: 1000 rises to 5000 and 9999999 falls to
            // 600000.
            Environment.SetEnvironmentVariable("TORTARIO_TOOL_TIMEOUT_MS", "1000");
            InvokePrivateStatic<int>("GetToolExecutionTimeoutMs").Should().Be(5000);

            Environment.SetEnvironmentVariable("TORTARIO_TOOL_TIMEOUT_MS", "9999999");
            InvokePrivateStatic<int>("GetToolExecutionTimeoutMs").Should().Be(600000);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TORTARIO_TOOL_TIMEOUT_MS", previous);
        }
    }

    [Fact]
    public void InjectTaskTypeGuidance_AddsBugfixGuidanceOnlyOnce()
    {
        // Starts with a single user message; two calls to the injector must leave exactly one
        // task-type message.
        var messages = new List<ChatMessage>
        {
            new() { Role = "user", Content = "fix this error" }
        };

        // The list is changed in place. The second call must notice the guidance already present
        // instead of adding another copy.
        InvokePrivateStaticVoid("InjectTaskTypeGuidance", messages, "bugfix");
        InvokePrivateStaticVoid("InjectTaskTypeGuidance", messages, "bugfix");

        messages.Count(m => m.Role == "user" && m.Content.StartsWith("[System:TaskType]", StringComparison.Ordinal))
            .Should().Be(1);
        // The original message says fix this error, not bug-fix, so this check expects the
        // guidance text in the first message.
        messages[0].Content.Should().Contain("bug-fix");
    }

    [Fact]
    public void ShouldEnforceForkExecution_RequiresNonCompliantToolWithinAttemptLimit()
    {
        // Arguments are two flags, the tool, attempts used and the attempt limit. First flag on,
        // second flag off, a non-spawn tool and 0 of 2 attempts is expected to enforce.
        var enforce = InvokePrivateStatic<bool>(
            "ShouldEnforceForkExecution",
            true,
            false,
            "file_read",
            0,
            2);

        enforce.Should().BeTrue();
    }

    [Fact]
    public void ShouldEnforceForkExecution_DoesNotEnforceForSpawnAgentOrAfterLimit()
    {
        // Each case changes one input from the enforcing case: spawn_agent as the tool, attempts
        // at the limit of 2 of 2, or the second flag on. Each stops enforcement.
        var allowSpawn = InvokePrivateStatic<bool>(
            "ShouldEnforceForkExecution",
            true,
            false,
            "spawn_agent",
            0,
            2);

        var blocked = InvokePrivateStatic<bool>(
            "ShouldEnforceForkExecution",
            true,
            false,
            "file_edit",
            2,
            2);

        var inactive = InvokePrivateStatic<bool>(
            "ShouldEnforceForkExecution",
            true,
            true,
            "file_edit",
            0,
            2);

        allowSpawn.Should().BeFalse();
        blocked.Should().BeFalse();
        inactive.Should().BeFalse();
    }

    /// <summary>
    /// Builds the nested, non-public runtime-overrides object that GetRuntimeHooksForCall reads,
    /// filled only with hook rules parsed from a compact filter string.
    /// </summary>
    private static object CreateRuntimeOverridesForHookFilter(string filter)
    {
        var agentType = typeof(AgentLoopService);
        // Both nested types are looked up by name, so renaming either one makes the NotBeNull
        // checks fail.
        var hookRuleType = agentType.GetNestedType("HookFilterRule", BindingFlags.NonPublic);
        var overridesType = agentType.GetNestedType("SkillRuntimeOverrides", BindingFlags.NonPublic);

        hookRuleType.Should().NotBeNull();
        overridesType.Should().NotBeNull();

        // The rule constructor is the one with six parameters, filled by position as name, timing,
        // tool, exclude, specificity and order, so its parameter order must match.
        var ruleCtor = hookRuleType!.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            .First(c => c.GetParameters().Length == 6);
        // The list is created through reflection with the rule type as its element type, because
        // that type cannot be named here.
        var listType = typeof(List<>).MakeGenericType(hookRuleType);
        var hookRules = (System.Collections.IList)Activator.CreateInstance(listType)!;

        // For example, hook-a@*@*, !hook-b@pre@math_eval splits into two parts at the comma.
        var parts = filter.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        int order = 0;
        foreach (var part in parts)
        {
            // Missing segments default to *, so hook-a alone means every timing and every tool.
            var seg = part.Trim().Split('@', StringSplitOptions.TrimEntries);
            var rawName = seg.Length > 0 ? seg[0] : "*";
            var exclude = rawName.StartsWith("!");
            // A lone ! leaves an empty name, which the next line turns into *.
            var name = exclude ? rawName[1..] : rawName;
            if (string.IsNullOrWhiteSpace(name)) name = "*";
            var timing = seg.Length > 1 ? seg[1] : "*";
            var tool = seg.Length > 2 ? seg[2] : "*";
            // Specificity counts the fields that are not wildcards: hook-a@*@* scores 1 and
            // !hook-b@pre@math_eval scores 3.
            var specificity = (name == "*" ? 0 : 1) + (timing == "*" ? 0 : 1) + (tool == "*" ? 0 : 1);
            // order records each rule's position in the filter string, starting at 0.
            var rule = ruleCtor.Invoke(new object?[] { name, timing, tool, exclude, specificity, order++ });
            hookRules.Add(rule);
        }

        // The overrides constructor is the one with eight parameters. Only the last, the hook
        // rules, carries data; the rest are nulls, false and two empty case-insensitive sets.
        var overridesCtor = overridesType!.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            .First(c => c.GetParameters().Length == 8);

        return overridesCtor.Invoke(new object?[]
        {
            null, null, null, null, false,
            new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            hookRules
        })!;
    }

    private static ChatMessage CreateToolResult(string toolName, string content = "ok")
    {
        // Produces a user-role message whose content is JSON with the keys type, tool_name and
        // content, for example {"type":"tool_result","tool_name":"grep","content":"ok"}. The
        // anonymous type's member names become the JSON keys unchanged, and the evidence helpers
        // read tool names and output from this shape.
        var payload = new
        {
            type = "tool_result",
            tool_name = toolName,
            content
        };

        return new ChatMessage
        {
            Role = "user",
            Content = JsonSerializer.Serialize(payload)
        };
    }

    /// <summary>
    /// Finds the method by name and argument shape and calls it with no instance, since it is
    /// static. A null return fails the test, so void methods go through InvokePrivateStaticVoid.
    /// Value types and tuples come back boxed, and the cast unboxes them, which needs the exact
    /// type.
    /// </summary>
    private static T InvokePrivateStatic<T>(string methodName, params object?[] arguments)
    {
        var method = ResolvePrivateStatic(methodName, arguments);
        method.Should().NotBeNull($"{methodName} should exist on AgentLoopService");
        // Exceptions thrown inside the target arrive wrapped in TargetInvocationException.
        var result = method!.Invoke(null, arguments);
        result.Should().NotBeNull();
        return (T)result!;
    }

    private static void InvokePrivateStaticVoid(string methodName, params object?[] arguments)
    {
        // Used where the method changes an argument, such as the message list, and the test
        // inspects that argument afterwards.
        var method = ResolvePrivateStatic(methodName, arguments);
        method.Should().NotBeNull($"{methodName} should exist on AgentLoopService");
        method!.Invoke(null, arguments);
    }

    private static MethodInfo? ResolvePrivateStatic(string methodName, object?[] arguments)
    {
        // Only non-public statics are searched. A candidate must have exactly as many parameters
        // as there are arguments and accept each non-null argument's type. Null arguments match
        // any parameter, so among same-length overloads that differ only there, the first one
        // reflection lists wins.
        return typeof(AgentLoopService)
            .GetMethods(BindingFlags.NonPublic | BindingFlags.Static)
            .Where(m => m.Name == methodName)
            .FirstOrDefault(m =>
            {
                var ps = m.GetParameters();
                if (ps.Length != arguments.Length) return false;
                for (int i = 0; i < ps.Length; i++)
                {
                    var arg = arguments[i];
                    if (arg == null) continue;
                    // IsInstanceOfType accepts derived and implementing types, so a List or an
                    // array can fill an interface-typed parameter, and a boxed int fills an int
                    // parameter.
                    if (!ps[i].ParameterType.IsInstanceOfType(arg)) return false;
                }
                return true;
            });
    }
}
