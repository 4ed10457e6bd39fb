/*
 * Contract for a plan window: load a plan for a decision or as a read-only preview, show it and
 * await the decision, then follow execution step by step and build an approval message from the
 * steps.
 */
namespace TortaRio.Views;

internal interface IPlanViewerWindow
{
    void LoadPlan(string planText, List<string> steps, TaskCompletionSource<string> tcs);
    void LoadPlanPreview(string planText, List<string> steps);
    Task<string> ShowPlanAsync(string planText, List<string> steps, TaskCompletionSource<string> tcs);
    void SwitchToExecutionMode();
    void UpdateCurrentStep(int stepIndex);
    void MarkComplete();
    string PlanText { get; }
    List<string> Steps { get; }
    string BuildApprovedDecisionPayload(string prefix);
}
