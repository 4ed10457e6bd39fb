/*
 * Drives the chat window's visual feedback: fading out the input glow, showing short toast
 * notices, and keeping the agent status bar current. Agent events go through UpdateStatusBar,
 * which maps tool names to display labels and calls SetStatus. SetStatus only ever starts the
 * spinning diamond; StopStatusAnimation stops it. The _statusSpinStoryboard field is shared
 * between those paths and tells whether the spin is running. SetStatusIdle resets the label,
 * elapsed time and token text, and UpdateStatusTokens writes token counts with an estimated cost
 * for the current model.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using TortaRio.Handlers;
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.Services.Agent;
using TortaRio.Themes;
using TortaRio.Views.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using DocumentFormat.OpenXml.Packaging;
using UglyToad.PdfPig;

namespace TortaRio.Views;

public partial class ChatWindow : Window
{
    // ─── 무지개 RGB 글로우 ──────────────────────────
    private void StopRainbowGlow()
    {
        // Nulling the timer after stopping it lets any later glow start create a fresh timer
        // instead of reusing this one.
        _rainbowTimer?.Stop();
        _rainbowTimer = null;
        if (InputGlowBorder.Opacity > 0)
        {
            // The fade starts from the current opacity, so a glow that is only partly visible
            // fades out without first jumping to full brightness.
            var fadeOut = new DoubleAnimation(InputGlowBorder.Opacity, 0, TimeSpan.FromMilliseconds(600));
            fadeOut.Completed += (_, _) => InputGlowBorder.Opacity = 0;
            InputGlowBorder.BeginAnimation(OpacityProperty, fadeOut);
        }
    }

    // ─── ToastNotification ──────────────────────────────────────────────────
    private void ShowToast(string message, string icon = "\uE73E", int durationMs = 2000)
    {
        // Stopping the earlier hide timer keeps its tick from hiding a toast shown after it.
        _toastHideTimer?.Stop();

        ToastText.Text = message;
        ToastIcon.Text = icon;
        ToastBorder.Visibility = Visibility.Visible;

        // Fade in
        var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
        // The fade always starts at 0, so a toast that is replacing a visible one blinks in again.
        ToastBorder.BeginAnimation(OpacityProperty, fadeIn);

        // With the default 2000 ms, the fade-out begins after 2 s and the toast collapses at about
        // 2.3 s.
        _toastHideTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(durationMs) };
        _toastHideTimer.Tick += (_, _) =>
        {
            // Stopping the timer here makes it tick only once per toast.
            _toastHideTimer.Stop();
            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(300));
            // Collapsing the toast only after the fade finishes keeps it visible for the whole 300
            // ms fade.
            fadeOut.Completed += (_, _) => ToastBorder.Visibility = Visibility.Collapsed;
            ToastBorder.BeginAnimation(OpacityProperty, fadeOut);
        };
        _toastHideTimer.Start();
    }

    // ─── AgentStatusBar ──────────────────────────────────────────────────
    private void UpdateStatusBar(AgentEvent evt)
    {
        // 도구 이름 → 사용자 친화적 표시명
        var toolDisplayName = evt.ToolName switch
        {
            "file_read" or "document_read" => "파일 읽기",
            "file_write" => "파일 쓰기",
            "file_edit" => "파일 수정",
            "html_create" => "HTML 생성",
            "xlsx_create" => "Excel 생성",
            "docx_create" => "Word 생성",
            "csv_create" => "CSV 생성",
            "md_create" => "Markdown 생성",
            "folder_map" => "폴더 탐색",
            "glob" => "파일 검색",
            "grep" => "내용 검색",
            "process" => "명령 실행",
            _ => evt.ToolName
        };

        // Event types not listed here leave the label unchanged. Passing spinning: false does not
        // stop a spin already running; only Complete, Error and Paused stop it.
        switch (evt.Type)
        {
            case AgentEventType.Thinking:
                SetStatus("생각 중...", spinning: true);
                break;
            case AgentEventType.Planning:
                SetStatus($"계획 수립 중 — {evt.StepTotal}단계", spinning: true);
                break;
            case AgentEventType.ToolCall:
                SetStatus($"{toolDisplayName} 실행 중...", spinning: true);
                break;
            case AgentEventType.ToolResult:
                SetStatus(evt.Success ? $"{toolDisplayName} 완료" : $"{toolDisplayName} 실패", spinning: false);
                break;
            case AgentEventType.StepStart:
                // The step summary is cut to 40 characters so a long step description stays within
                // the status line.
                SetStatus($"[{evt.StepCurrent}/{evt.StepTotal}] {TruncateForStatus(evt.Summary)}", spinning: true);
                break;
            case AgentEventType.StepDone:
                SetStatus($"[{evt.StepCurrent}/{evt.StepTotal}] 단계 완료", spinning: true);
                break;
            case AgentEventType.SkillCall:
                SetStatus("스킬 실행 중: " + TruncateForStatus(evt.Summary), spinning: true);
                break;
            case AgentEventType.Complete:
                SetStatus("작업 완료", spinning: false);
                StopStatusAnimation();
                break;
            case AgentEventType.Error:
                SetStatus("오류 발생", spinning: false);
                StopStatusAnimation();
                break;
            case AgentEventType.Paused:
                SetStatus("⏸ 일시정지", spinning: false);
                StopStatusAnimation();
                break;
            case AgentEventType.Resumed:
                SetStatus("▶ 재개됨", spinning: true);
                break;
        }
    }

    private void SetStatus(string text, bool spinning)
    {
        if (StatusLabel != null) StatusLabel.Text = text;
        // SetStatus never stops the animation, so stopping is left to the callers.
        if (spinning) StartStatusAnimation();
    }

    private void StartStatusAnimation()
    {
        // A non-null storyboard means the spin is already running, so repeated calls do not stack
        // animations.
        if (_statusSpinStoryboard != null) return;
        var spin = new DoubleAnimation { From = 0, To = 360, Duration = TimeSpan.FromSeconds(2), RepeatBehavior = RepeatBehavior.Forever };
        _statusSpinStoryboard = new Storyboard();
        Storyboard.SetTarget(spin, StatusDiamond);
        // This path needs StatusDiamond's RenderTransform to be a RotateTransform.
        Storyboard.SetTargetProperty(spin, new PropertyPath("(UIElement.RenderTransform).(RotateTransform.Angle)"));
        _statusSpinStoryboard.Children.Add(spin);
        _statusSpinStoryboard.Begin();
    }

    private void StopStatusAnimation()
    {
        _statusSpinStoryboard?.Stop();
        // Clearing the field lets the next StartStatusAnimation build and begin a new storyboard.
        _statusSpinStoryboard = null;
    }

    /// <summary>작업 종료 시 StatusBar와 모니터를 초기 상태로 리셋.</summary>
    private void SetStatusIdle()
    {
        // The spinner is stopped before the texts are reset, so an idle label never shows next to
        // a spinning diamond.
        StopStatusAnimation();
        if (StatusLabel != null) StatusLabel.Text = "대기 중";
        if (StatusElapsed != null) StatusElapsed.Text = "";
        if (StatusTokens != null) StatusTokens.Text = "";
    }

    /// <summary>실시간 토큰 + 비용 표시 갱신.</summary>
    private void UpdateStatusTokens(int inputTokens, int outputTokens)
    {
        if (StatusTokens == null) return;

        var llm = Llm;
        // The cost is estimated from the current service and model, so the same token counts can
        // show different costs after a model change.
        var (inCost, outCost) = TokenEstimator.EstimateCost(inputTokens, outputTokens, llm.Service, llm.Model);
        var totalCost = inCost + outCost;
        // When the total cost is 0, the cost part and its separator are left out, leaving only the
        // two token counts.
        var costText = totalCost > 0 ? $" · {TokenEstimator.FormatCost(totalCost)}" : "";
        StatusTokens.Text = $"↑{TokenEstimator.Format(inputTokens)} ↓{TokenEstimator.Format(outputTokens)}{costText}";
    }

    private static string TruncateForStatus(string text, int max = 40)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // A 50-character text becomes its first 40 characters plus "…", 41 in all; null or empty
        // gives "".
        return text.Length <= max ? text : text[..max] + "…";
    }

    private static SolidColorBrush BrushFromHex(string hex)
    {
        return new SolidColorBrush(ThemeResourceHelper.HexColor(hex));
    }
}
