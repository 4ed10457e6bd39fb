/*
 * Fill rebuilds the plan text and one read-only checkbox per step. LoadPlan adds the edit box and
 * decision buttons and keeps the shared TaskCompletionSource, while LoadPlanPreview and
 * SwitchToExecutionMode drop it so no button can answer any more. UpdateCurrentStep and
 * MarkComplete then tick the boxes as the run advances. Decisions use TrySetResult, so only the
 * first click on a source counts.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using TortaRio.SDK;
using WinClipboard = System.Windows.Clipboard;
using MediaColor = System.Windows.Media.Color;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaFontFamily = System.Windows.Media.FontFamily;
using MediaPoint = System.Windows.Point;
using WinMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WinKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WinKeyboard = System.Windows.Input.Keyboard;

namespace TortaRio.Views;

/// <summary>
/// Shows the agent's plan for a decision: "실행" completes the shared source with null (run),
/// "취소" with "취소" and "수정 요청" with the typed request. After approval it follows the run
/// step by step.
/// </summary>
public partial class PlanViewerWindow : Window, IPlanViewerWindow
{
    /// <summary>
    /// Null means no decision is pending; the click handlers use ?. and then do nothing.
    /// </summary>
    private TaskCompletionSource<string>? _tcs;
    /// <summary>
    /// Kept parallel to Steps: box i belongs to Steps[i], an order that Fill builds and
    /// UpdateCurrentStep relies on.
    /// </summary>
    private readonly List<CheckBox> _stepBoxes = new();

    public string PlanText { get; private set; } = "";
    public List<string> Steps { get; private set; } = new();

    public PlanViewerWindow()
    {
        InitializeComponent();
        // Escape only hides the window; a pending decision is not completed, so its awaiting
        // caller keeps waiting.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Hide(); };
    }

    public void LoadPlan(string planText, List<string> steps, TaskCompletionSource<string> tcs)
    {
        _tcs = tcs;
        Fill(planText, steps);
        StatusText.Text = "계획을 검토하고 실행 여부를 선택하세요";
        EditBox.Visibility = Visibility.Visible;
        DecisionPanel.Visibility = Visibility.Visible;
    }

    public void LoadPlanPreview(string planText, List<string> steps)
    {
        // Clearing the source keeps a previous decision from being completed through this window.
        _tcs = null;
        Fill(planText, steps);
        StatusText.Text = "계획 미리보기";
        EditBox.Visibility = Visibility.Collapsed;
        DecisionPanel.Visibility = Visibility.Collapsed;
    }

    public Task<string> ShowPlanAsync(string planText, List<string> steps, TaskCompletionSource<string> tcs)
    {
        // Returns the caller's own tcs.Task, so its result is whatever a click handler sets: null
        // to run, "취소", or the typed request.
        LoadPlan(planText, steps, tcs);
        Show();
        Activate();
        return tcs.Task;
    }

    public void SwitchToExecutionMode()
    {
        // After approval the source is dropped as well as the buttons hidden, so no later click
        // can complete it.
        _tcs = null;
        EditBox.Visibility = Visibility.Collapsed;
        DecisionPanel.Visibility = Visibility.Collapsed;
        StatusText.Text = "실행 중…";
    }

    /// <summary>
    /// stepIndex is zero-based: with 4 steps and stepIndex 1, box 0 is ticked, box 1 is bold and
    /// the status reads "실행 중… 2/4 단계". An index of 4 ticks every box but leaves the status
    /// unchanged.
    /// </summary>
    public void UpdateCurrentStep(int stepIndex)
    {
        for (int i = 0; i < _stepBoxes.Count; i++)
        {
            _stepBoxes[i].IsChecked = i < stepIndex;
            _stepBoxes[i].FontWeight = i == stepIndex ? FontWeights.Bold : FontWeights.Normal;
        }
        if (stepIndex >= 0 && stepIndex < _stepBoxes.Count)
            StatusText.Text = $"실행 중… {stepIndex + 1}/{_stepBoxes.Count} 단계";
    }

    /// <summary>
    /// Ticks every box and removes the bold left on the current step.
    /// </summary>
    public void MarkComplete()
    {
        foreach (var box in _stepBoxes)
        {
            box.IsChecked = true;
            box.FontWeight = FontWeights.Normal;
        }
        StatusText.Text = "완료";
    }

    /// <summary>The approved plan as one message: the prefix, then the steps numbered from 1.</summary>
    public string BuildApprovedDecisionPayload(string prefix)
    {
        // For prefix "승인" and steps A and B the result is "승인\n1. A\n2. B"; with no steps it is
        // just the prefix.
        var sb = new System.Text.StringBuilder(prefix);
        for (int i = 0; i < Steps.Count; i++)
            sb.Append('\n').Append(i + 1).Append(". ").Append(Steps[i]);
        return sb.ToString();
    }

    private void Fill(string planText, List<string> steps)
    {
        // Null plan text or steps become empty values, so PlanText and Steps never return null.
        PlanText = planText ?? "";
        Steps = steps ?? new List<string>();
        PlanTextBlock.Text = PlanText;
        EditBox.Text = "";
        // Old boxes are removed from both the panel and the list so their indexes stay aligned.
        StepsPanel.Children.Clear();
        _stepBoxes.Clear();
        foreach (var step in Steps)
        {
            // Boxes ignore the mouse, so only UpdateCurrentStep and MarkComplete change their
            // ticks.
            var box = new CheckBox
            {
                Content = new TextBlock { Text = step, TextWrapping = TextWrapping.Wrap },
                IsHitTestVisible = false,
                Margin = new Thickness(0, 3, 0, 3),
            };
            // A resource reference, so the text colour follows the PrimaryText resource if it is
            // replaced.
            box.SetResourceReference(ForegroundProperty, "PrimaryText");
            _stepBoxes.Add(box);
            StepsPanel.Children.Add(box);
        }
    }

    /// <summary>
    /// null! completes the source with null, the signal to run.
    /// </summary>
    private void Approve_Click(object sender, RoutedEventArgs e) => _tcs?.TrySetResult(null!);

    private void Cancel_Click(object sender, RoutedEventArgs e) => _tcs?.TrySetResult("취소");

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        var request = EditBox.Text.Trim();
        // An empty request is not sent; focus goes back to the box so the user can type one.
        if (request.Length == 0) { EditBox.Focus(); return; }
        _tcs?.TrySetResult(request);
    }
}
