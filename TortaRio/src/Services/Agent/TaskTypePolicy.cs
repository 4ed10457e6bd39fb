/*
 * Maps a task type string to a fixed set of prompt texts for the agent: a guidance message, a
 * failure-pattern focus, and three task lines for follow-up, failure investigation and the final
 * report. FromTaskType builds each policy as a new instance per call, and every property is
 * init-only, so a policy is never changed afterwards. Only the exact lowercase names bugfix,
 * feature, refactor, review and docs are matched. Any other string, including one cased
 * differently, gets the general policy.
 */
namespace TortaRio.Services.Agent;

/// <summary>
/// Holds the texts for one task type. Every required member must be set in the object initializer,
/// so adding a required property means updating every branch of FromTaskType.
/// </summary>
internal sealed class TaskTypePolicy
{
    public required string TaskType { get; init; }
    public required string GuidanceMessage { get; init; }
    public required string FailurePatternFocus { get; init; }
    /// <summary>
    /// When non-empty, each of the three task-line texts ends in "\n", so they join as whole lines.
    /// Docs and general leave the follow-up and investigation lines empty, and general also leaves
    /// the final-report line empty.
    /// </summary>
    public required string FollowUpTaskLine { get; init; }
    public required string FailureInvestigationTaskLine { get; init; }
    public required string FinalReportTaskLine { get; init; }
    /// <summary>
    /// Only the review policy sets this to true; every other branch keeps the default false.
    /// </summary>
    public bool IsReviewTask { get; init; }

    public static TaskTypePolicy FromTaskType(string taskType)
    {
        // The switch uses ordinal string equality, so callers must pass a type that is already
        // normalized. A null argument also falls to the discard branch and gets general.
        return taskType switch
        {
            "bugfix" => new TaskTypePolicy
            {
                TaskType = "bugfix",
                GuidanceMessage = "[System:TaskType] This is a bug-fix task. Prioritize reproduction evidence, root cause linkage, smallest safe fix, and regression verification. Preferred tool order: targeted file_read or grep/glob/lsp -> file_edit -> build_run/test_loop as needed -> git_tool(diff) when it helps confirm the final change.",
                FailurePatternFocus = "Check reproduction conditions and root-cause linkage first.",
                FollowUpTaskLine = "Task type: bugfix. Verify the fix is directly linked to the symptom and confirm non-regression.\n",
                FailureInvestigationTaskLine = "Extra check: confirm the symptom is no longer reproducible and root-cause linkage is valid.\n",
                FinalReportTaskLine = "For bug fixes, include root cause, change summary, and reproduction/regression evidence.\n",
            },
            "feature" => new TaskTypePolicy
            {
                TaskType = "feature",
                GuidanceMessage = "[System:TaskType] This is a feature task. Prioritize affected interfaces/callers, data flow, validation paths, and test/documentation needs. Preferred tool order: targeted file_read or grep/glob/lsp -> file_edit/file_write -> build_run/test_loop as needed -> git_tool(diff). Use folder_map only when the user explicitly needs folder structure or file listing.",
                FailurePatternFocus = "Check new behavior flow and caller linkage first.",
                FollowUpTaskLine = "Task type: feature. Verify behavior flow, input/output path, caller impact, and test additions.\n",
                FailureInvestigationTaskLine = "Extra check: confirm feature path and caller linkage behave as intended.\n",
                FinalReportTaskLine = "For features, include behavior flow, impacted files/callers, and verification evidence.\n",
            },
            "refactor" => new TaskTypePolicy
            {
                TaskType = "refactor",
                GuidanceMessage = "[System:TaskType] This is a refactor task. Prioritize behavior preservation, reference impact, diff review, and non-regression evidence. Preferred tool order: targeted file_read or grep/glob/lsp -> file_edit -> build_run/test_loop as needed -> git_tool(diff).",
                FailurePatternFocus = "Check behavior preservation and impact scope first.",
                FollowUpTaskLine = "Task type: refactor. Prioritize behavior-preservation evidence over cosmetic cleanup.\n",
                FailureInvestigationTaskLine = "Extra check: validate existing call flow remains behavior-compatible.\n",
                FinalReportTaskLine = "For refactors, include behavior-preservation evidence and impact scope.\n",
            },
            "review" => new TaskTypePolicy
            {
                TaskType = "review",
                GuidanceMessage = "[System:TaskType] This is a review task. Prioritize concrete defects, regressions, risky assumptions, and missing tests before summaries. Report findings with P0-P3 severity and file evidence, then separate Fixed vs Unfixed status. Preferred tool order: targeted file_read or grep/glob/lsp -> git_tool(diff) when available -> evidence-first findings.",
                FailurePatternFocus = "Review focus: severity accuracy (P0-P3), file-grounded evidence, and unresolved-risk clarity.",
                FollowUpTaskLine = "Task type: review-follow-up. For each finding, state status as Fixed or Unfixed with verification evidence.\n",
                FailureInvestigationTaskLine = "Extra check: every risk must have either a concrete fix or an explicit unresolved rationale and impact.\n",
                FinalReportTaskLine = "For review, list P0-P3 findings with file evidence and split into Fixed vs Unfixed with residual risk.\n",
                IsReviewTask = true,
            },
            "docs" => new TaskTypePolicy
            {
                TaskType = "docs",
                GuidanceMessage = "[System:TaskType] This is a document/content task. If the user asks you to create or write a new document, skip file exploration entirely and go directly to the creation tool (docx_create, html_create, excel_create, etc.). Use document_plan only when it materially helps structure a multi-section document. Avoid flat, repetitive section writing. Match the structure to the user's purpose and vary the shape with summaries, findings, tables, comparisons, timelines, action items, or appendices when useful. Prefer concrete and business-ready content over generic filler paragraphs. Prefer producing a real file on disk when the request is clearly for a deliverable, but do not force file creation for analysis-only or advisory requests. If the user asks you to read or analyze existing documents, use: glob/grep -> document_read/file_read -> analysis. Use folder_map only when the user explicitly asks for folder contents or directory structure.",
                FailurePatternFocus = "Check source evidence and document completeness first.",
                FollowUpTaskLine = "",
                FailureInvestigationTaskLine = "",
                FinalReportTaskLine = "For document tasks, include output path, document type, key sections with one-line descriptions, and what was checked after generation.\n",
            },
            _ => new TaskTypePolicy
            {
                TaskType = "general",
                GuidanceMessage = "[System:TaskType] Use a cautious analyze -> selective discovery -> implement -> verify workflow. Prefer targeted file_read, grep/glob, or lsp_code_intel before broad scans, and do not finish without concrete evidence.",
                FailurePatternFocus = "Check recent failure patterns first.",
                FollowUpTaskLine = "",
                FailureInvestigationTaskLine = "",
                FinalReportTaskLine = "",
            },
        };
    }
}
