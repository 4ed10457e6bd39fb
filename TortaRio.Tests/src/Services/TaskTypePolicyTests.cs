/*
 * Checks that TaskTypePolicy.FromTaskType turns a task-type string into a policy whose guidance
 * and report lines fit that type, and that an unrecognised type falls back to a general policy.
 */
using TortaRio.Services.Agent;
using FluentAssertions;

namespace TortaRio.Tests.Services;

/// <summary>
/// TaskTypePolicy - 작업 유형별 정책 생성 및 가이던스 메시지 테스트
/// </summary>
public class TaskTypePolicyTests
{
    [Fact]
    public void FromTaskType_Bugfix_ProvidesExpectedFields()
    {
        var policy = TaskTypePolicy.FromTaskType("bugfix");

        policy.TaskType.Should().Be("bugfix");
        policy.GuidanceMessage.Should().Contain("bug-fix");
        // Text fields are checked by substring, so wording around these English and Korean phrases
        // can change without failing the test.
        policy.FailurePatternFocus.Should().Contain("재현 조건");
        policy.FollowUpTaskLine.Should().Contain("작업 유형: bugfix");
        policy.FinalReportTaskLine.Should().Contain("버그 수정");
        // A bug fix is not a review, so the review flag stays off.
        policy.IsReviewTask.Should().BeFalse();
    }

    [Fact]
    public void FromTaskType_Review_SetsReviewFlag()
    {
        var policy = TaskTypePolicy.FromTaskType("review");

        policy.TaskType.Should().Be("review");
        policy.IsReviewTask.Should().BeTrue();
        policy.GuidanceMessage.Should().Contain("review task");
        policy.FailureInvestigationTaskLine.Should().Contain("리뷰에서 지적된 위험");
    }

    [Fact]
    public void FromTaskType_Unknown_FallsBackToGeneral()
    {
        var policy = TaskTypePolicy.FromTaskType("unknown_type");

        // The unrecognised name is not echoed back: the policy reports "general" and leaves its
        // follow-up, investigation and final-report lines empty.
        policy.TaskType.Should().Be("general");
        policy.GuidanceMessage.Should().Contain("cautious analyze");
        policy.FollowUpTaskLine.Should().BeEmpty();
        policy.FailureInvestigationTaskLine.Should().BeEmpty();
        policy.FinalReportTaskLine.Should().BeEmpty();
    }
}
