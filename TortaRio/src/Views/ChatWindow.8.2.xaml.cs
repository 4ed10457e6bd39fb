/*
 * Builds the chat window's inline agent-decision UI and the helpers around it.
 * CreatePlanDecisionCallback gives the agent a delegate that shows a plan in a reused
 * PlanViewerWindow, adds approve/edit/cancel buttons through AddDecisionButtons, adds a plan
 * button through ShowPlanButton, and waits up to five minutes on one TaskCompletionSource shared
 * by the inline buttons and the viewer. The result is null for approval, the typed text for an
 * edit, or the literal "취소" for cancel or timeout. During execution UpdatePlanViewerStep and
 * CompletePlanViewer act on the shared _planViewerWindow field, and CompletePlanViewer removes the
 * plan button. RenderSuggestActionChips turns agent output into clickable follow-up chips, and
 * BuildFeedbackContext summarizes liked and disliked replies from recent stored conversations into
 * prompt text.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.Services.Agent;

namespace TortaRio.Views;

/// <summary>
/// 플로팅 AI 채팅창 — OpenAI API (SSE 스트리밍) 연동.
/// - 왼쪽에 대화 히스토리 사이드바 (접기/펼치기)
/// - 메시지 버블 형태 UI (사용자: 우측 파랑, 어시스턴트: 좌측 카드)
/// - API 키 미설정 시 설정 패널 표시
/// </summary>
public partial class ChatWindow : Window
{
    #region 승인/수정/취소 패널

    /// <summary>
    /// 에이전트의 의사결정 콜백에 연결된 승인/수정/취소 버튼 인라인 패널을 생성합니다.
    /// 승인 시 null, 수정 시 사용자 입력 텍스트, 취소 시 "취소"를 반환합니다.
    /// </summary>
    private void AddDecisionButtons(TaskCompletionSource<string?> tcs, List<string> options)
    {
        // The accent colour's R, G and B are reused below with alpha 24, 64 or 48 out of 255 to
        // build translucent tints for the edit button, its border and the text box border.
        var accentBrush = TryFindResource("AccentColor") as Brush ?? Brushes.CornflowerBlue;
        var accentColor = ((SolidColorBrush)accentBrush).Color;
        var secondaryText = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray;

        // ── 컨테이너 ──
        var container = new Border
        {
            Margin = new Thickness(40, 2, 80, 6),
            HorizontalAlignment = HorizontalAlignment.Left,
            MaxWidth = 560,
        };

        // outerStack first holds two children, the button row and the hidden edit panel, and holds
        // one once CollapseDecisionButtons replaces them with a label. The continuation at the end
        // of this method relies on that count.
        var outerStack = new StackPanel();

        // ── 버튼 행 ──
        var btnRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 0) };

        // 승인 버튼
        var approveBtn = new Border
        {
            Background = accentBrush,
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(16, 7, 16, 7),
            Margin = new Thickness(0, 0, 8, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        var approveContent = new StackPanel { Orientation = Orientation.Horizontal };
        approveContent.Children.Add(new TextBlock
        {
            Text = "\uE73E", // Checkmark
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 11,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 5, 0),
        });
        approveContent.Children.Add(new TextBlock
        {
            Text = "승인",
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
        });
        approveBtn.Child = approveContent;
        ApplyMenuItemHover(approveBtn);
        approveBtn.MouseLeftButtonUp += (_, _) =>
        {
            // The label is swapped in before the task completes, so the queued continuation later
            // finds one child and leaves it alone. A null result is how approval is signalled to
            // the awaiting agent.
            CollapseDecisionButtons(outerStack, "✓ 승인됨", accentBrush);
            tcs.TrySetResult(null);
        };

        // 수정 요청 버튼
        var editBtn = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(24, accentColor.R, accentColor.G, accentColor.B)),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(14, 7, 14, 7),
            Margin = new Thickness(0, 0, 8, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            BorderBrush = new SolidColorBrush(Color.FromArgb(64, accentColor.R, accentColor.G, accentColor.B)),
            BorderThickness = new Thickness(1),
        };
        var editContent = new StackPanel { Orientation = Orientation.Horizontal };
        editContent.Children.Add(new TextBlock
        {
            Text = "\uE70F", // Edit pencil
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 11,
            Foreground = accentBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 5, 0),
        });
        editContent.Children.Add(new TextBlock
        {
            Text = "수정 요청",
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = accentBrush,
        });
        editBtn.Child = editContent;
        ApplyMenuItemHover(editBtn);

        // 수정 텍스트 입력 패널 (숨김)
        var editInputPanel = new Border
        {
            Visibility = Visibility.Collapsed,
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F8F9FC")),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 8, 0, 0),
        };
        var editStack = new StackPanel();
        editStack.Children.Add(new TextBlock
        {
            Text = "수정 사항을 입력하세요:",
            FontSize = 11.5,
            Foreground = secondaryText,
            Margin = new Thickness(0, 0, 0, 6),
        });
        var editTextBox = new TextBox
        {
            MinHeight = 36,
            MaxHeight = 100,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12.5,
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromArgb(64, accentColor.R, accentColor.G, accentColor.B)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 6, 8, 6),
        };
        editStack.Children.Add(editTextBox);

        var submitEditBtn = new Border
        {
            Background = accentBrush,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 5, 12, 5),
            Margin = new Thickness(0, 6, 0, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        submitEditBtn.Child = new TextBlock
        {
            Text = "전송",
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
        };
        ApplyHoverScaleAnimation(submitEditBtn, 1.05);
        // TrySetResult is used because the same task may already have been completed by the plan
        // viewer or the timeout, and a second completion must not throw.
        submitEditBtn.MouseLeftButtonUp += (_, _) =>
        {
            var text = editTextBox.Text.Trim();
            // Empty or whitespace-only input is ignored and the panel stays open, so an edit
            // result is never null or empty and cannot be mistaken for approval.
            if (string.IsNullOrEmpty(text)) return;
            CollapseDecisionButtons(outerStack, "✎ 수정 요청됨", accentBrush);
            tcs.TrySetResult(text);
        };
        editStack.Children.Add(submitEditBtn);
        editInputPanel.Child = editStack;

        // 수정 버튼 클릭 → 입력 패널 토글
        editBtn.MouseLeftButtonUp += (_, _) =>
        {
            // The edit button only toggles the input panel. Nothing is returned until the inner
            // send button is clicked with non-empty text.
            editInputPanel.Visibility = editInputPanel.Visibility == Visibility.Visible
                ? Visibility.Collapsed : Visibility.Visible;
            if (editInputPanel.Visibility == Visibility.Visible)
                editTextBox.Focus();
        };

        // 취소 버튼
        var cancelBtn = new Border
        {
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(14, 7, 14, 7),
            Cursor = System.Windows.Input.Cursors.Hand,
            BorderBrush = new SolidColorBrush(Color.FromArgb(48, 220, 38, 38)),
            BorderThickness = new Thickness(1),
        };
        var cancelContent = new StackPanel { Orientation = Orientation.Horizontal };
        cancelContent.Children.Add(new TextBlock
        {
            Text = "\uE711", // Cancel X
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 5, 0),
        });
        cancelContent.Children.Add(new TextBlock
        {
            Text = "취소",
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38)),
        });
        cancelBtn.Child = cancelContent;
        ApplyMenuItemHover(cancelBtn);
        cancelBtn.MouseLeftButtonUp += (_, _) =>
        {
            CollapseDecisionButtons(outerStack, "✕ 취소됨", new SolidColorBrush(Color.FromRgb(220, 38, 38)));
            // Cancel returns the fixed string "취소", the same value the plan callback sets on
            // timeout, so callers cannot tell the two apart.
            tcs.TrySetResult("취소");
        };

        btnRow.Children.Add(approveBtn);
        btnRow.Children.Add(editBtn);
        btnRow.Children.Add(cancelBtn);
        outerStack.Children.Add(btnRow);
        outerStack.Children.Add(editInputPanel);

        container.Child = outerStack;
        ApplyMessageEntryAnimation(container);
        // The panel is appended as the last item of the message list, and the list is scrolled so
        // the buttons are in view.
        MessagePanel.Children.Add(container);
        ForceScrollToEnd();

        // 타임아웃 또는 결과 후 패널을 결과 텍스트로 전환
        tcs.Task.ContinueWith(t =>
        {
            // The continuation runs on the thread pool (TaskScheduler.Default), so UI work is
            // marshalled back with Dispatcher.BeginInvoke. It covers completions that did not come
            // from these buttons, such as the five-minute timeout or the plan viewer that received
            // the same tcs.
            Dispatcher.BeginInvoke(() =>
            {
                // More than one child means the buttons are still showing. After a click has
                // already collapsed the panel, this does nothing.
                if (outerStack.Children.Count > 1) // 아직 결과 텍스트로 전환되지 않은 경우만
                {
                    // Maps the result back to a label: null gives approved, "취소" gives cancelled
                    // in red, and any other string gives edit requested. For example, a timeout
                    // sets "취소" and shows "✕ 취소됨".
                    var resultText = t.Result == null ? "✓ 승인됨" : t.Result == "취소" ? "✕ 취소됨" : "✎ 수정 요청됨";
                    var fg = t.Result == "취소"
                        ? new SolidColorBrush(Color.FromRgb(220, 38, 38)) as Brush
                        : accentBrush;
                    CollapseDecisionButtons(outerStack, resultText, fg);
                }
            });
        }, TaskScheduler.Default);
    }

    /// <summary>승인/수정/취소 버튼을 결과 텍스트로 대체합니다.</summary>
    private void CollapseDecisionButtons(StackPanel outerStack, string resultText, Brush fg)
    {
        // Clearing removes the button row and edit panel together, so their click handlers can no
        // longer be reached once a decision is shown.
        outerStack.Children.Clear();
        var resultLabel = new TextBlock
        {
            Text = resultText,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = fg,
            Opacity = 0.8,
            Margin = new Thickness(0, 2, 0, 2),
        };
        outerStack.Children.Add(resultLabel);
    }

    #endregion

    // ─── 실행 계획 인라인 승인 ────────────────

    /// <summary>
    /// 에이전트의 계획 승인 콜백 팩토리.
    /// 실행 계획 보기 창에 계획 데이터를 로드하고, 메시지 하단에
    /// 승인/수정/취소 버튼을, 입력창 옆에 계획 보기 버튼을 표시한다.
    /// </summary>
    private Func<string, List<string>, Task<string?>> CreatePlanDecisionCallback()
    {
        // The delegate may be invoked off the UI thread. For that reason every window and panel
        // change below goes through Dispatcher.InvokeAsync.
        return async (planSummary, options) =>
        {
            // One TaskCompletionSource is handed to both the viewer and the inline buttons, so
            // whichever side answers first decides, and later attempts are ignored by
            // TrySetResult.
            var tcs = new TaskCompletionSource<string?>();
            var planSteps = TaskDecomposer.ExtractSteps(planSummary);

            // 계획 창 표시 + 승인/수정/취소 버튼을 메시지에 추가
            await Dispatcher.InvokeAsync(() =>
            {
                // PlanViewerWindow 생성/표시 (Close 대신 Hide로 재사용)
                if (_planViewerWindow == null || !IsWindowAlive(_planViewerWindow))
                {
                    // A new viewer is created only when none exists or IsWindowAlive rejects the
                    // old one. Otherwise the hidden window is reused for the next plan.
                    _planViewerWindow = new PlanViewerWindow();
                    _planViewerWindow.Closing += (_, e) =>
                    {
                        // Cancelling Closing and hiding instead keeps the window object usable, so
                        // the plan button can show it again and later steps can update it.
                        e.Cancel = true; // 창 닫기 대신 숨기기
                        _planViewerWindow.Hide();
                    };
                }
                _planViewerWindow.ShowPlanAsync(planSummary, planSteps, tcs);

                // 메시지에는 승인/수정/취소 버튼만 표시
                AddDecisionButtons(tcs, options);

                // 입력창 오른쪽에 계획 보기 버튼 추가
                ShowPlanButton(true);
            });

            // 사용자 응답 대기 (최대 5분)
            var completed = await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromMinutes(5)));
            // The decision races a five-minute delay. If the delay wins, the result is forced to
            // "취소", which also makes the AddDecisionButtons continuation show the cancelled label
            // before the viewer is hidden.
            if (completed != tcs.Task)
            {
                tcs.TrySetResult("취소");
                await Dispatcher.InvokeAsync(() => { _planViewerWindow?.Hide(); });
                return "취소";
            }

            // The task has already completed at this point, so awaiting it only unwraps the value.
            var result = await tcs.Task;

            if (result == null)
            {
                // 승인됨 → 창을 실행 모드로 전환한 뒤 숨기기
                await Dispatcher.InvokeAsync(() =>
                {
                    // On approval the viewer switches to execution mode before being hidden, so
                    // step updates and MarkComplete later land on that view. The user can reopen
                    // it with the plan button.
                    _planViewerWindow?.SwitchToExecutionMode();
                    _planViewerWindow?.Hide();
                });
            }
            else
            {
                // 취소/수정: PlanViewer 숨기기
                await Dispatcher.InvokeAsync(() =>
                {
                    _planViewerWindow?.Hide();
                });
            }

            // Returns null for approval, the edit text, or "취소" to the agent.
            return result;
        };
    }

    /// <summary>
    /// 입력창 오른쪽에 계획 보기 버튼 추가/제거.
    /// MoodIconPanel에 추가하여 입력창과 가로로 배치.
    /// </summary>
    private void ShowPlanButton(bool show)
    {
        if (!show)
        {
            // PlanBtn + 구분선 제거
            for (int i = MoodIconPanel.Children.Count - 1; i >= 0; i--)
            {
                // Removal scans from the end for the Border tagged "PlanBtn" and removes only the
                // first match found.
                if (MoodIconPanel.Children[i] is Border b && b.Tag?.ToString() == "PlanBtn")
                {
                    // 구분선 제거 (버튼 인덱스가 하나 앞당겨짐)
                    if (i > 0 && MoodIconPanel.Children[i - 1] is Border sep && sep.Tag?.ToString() == "PlanSep")
                    {
                        // The separator sits directly before the button. Removing it shifts the
                        // button down one slot, hence the decrement. For example, [X, Sep, Btn]
                        // with i=2 becomes [X, Btn], i becomes 1, and the button is then removed,
                        // leaving [X].
                        MoodIconPanel.Children.RemoveAt(i - 1);
                        i--;
                    }
                    MoodIconPanel.Children.RemoveAt(i);
                    break;
                }
            }
            return;
        }

        // 이미 있으면 무시
        foreach (var child in MoodIconPanel.Children)
            if (child is Border b && b.Tag?.ToString() == "PlanBtn")
                return;

        // 구분선
        var separator = new Border
        {
            Width = 1,
            Height = 18,
            Background = TryFindResource("SeparatorColor") as Brush ?? Brushes.Gray,
            Margin = new Thickness(4, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Tag = "PlanSep",
        };
        // The separator is added immediately before the button, which is the position the removal
        // branch looks for.
        MoodIconPanel.Children.Add(separator);

        // 계획 보기 버튼
        var btn = CreateFolderBarButton("\uE9D2", "계획", "실행 계획 보기", "#10B981");
        // The "PlanBtn" tag is the only marker that both the duplicate check and the removal
        // branch match.
        btn.Tag = "PlanBtn";
        btn.MouseLeftButtonUp += (_, e) =>
        {
            // Marking the event handled stops the click from bubbling further. The viewer is only
            // re-shown if it still passes IsWindowAlive.
            e.Handled = true;
            if (_planViewerWindow != null && IsWindowAlive(_planViewerWindow))
            {
                _planViewerWindow.Show();
                _planViewerWindow.Activate();
            }
        };
        MoodIconPanel.Children.Add(btn);
    }

    /// <summary>실행 중 단계 업데이트 → PlanViewerWindow에 체크박스 동기화.</summary>
    private void UpdatePlanViewerStep(AgentEvent evt)
    {
        if (_planViewerWindow == null || !IsWindowAlive(_planViewerWindow)) return;
        // StepCurrent is treated as 1-based while the viewer takes a 0-based index: step 3 selects
        // index 2, and 0 or a negative value is ignored.
        if (evt.StepCurrent > 0)
            _planViewerWindow.UpdateCurrentStep(evt.StepCurrent - 1);
    }

    /// <summary>실행 완료 시 계획 창을 완료 표시하고 계획 버튼을 제거.</summary>
    private void CompletePlanViewer()
    {
        if (_planViewerWindow != null && IsWindowAlive(_planViewerWindow))
            _planViewerWindow.MarkComplete();
        // The plan button is removed even when the viewer is gone.
        ShowPlanButton(false);
    }

    private static bool IsWindowAlive(Window? w)
    {
        if (w == null) return false;
        // The window counts as dead only if reading IsVisible throws. A hidden but live window
        // still returns true.
        try { _ = w.IsVisible; return true; }
        catch { return false; }
    }

    /// <summary>
    /// 에이전트 실행 완료 후 제안 액션 chip을 채팅에 인라인으로 표시합니다.
    /// text_out 이벤트의 JSON 내용(suggest_action의 반환값)을 파싱하여 chip UI를 만듭니다.
    /// </summary>
    private void RenderSuggestActionChips(string jsonSummary)
    {
        var commands = new List<(string Label, string Command)>();
        try
        {
            // "label" 키가 있으면 JSON 배열로 파싱
            if (jsonSummary.Contains("\"label\""))
            {
                // JSON 배열 직접 파싱
                using var doc = System.Text.Json.JsonDocument.Parse(jsonSummary);
                // This branch runs only when the text contains a quoted "label" key, and the root
                // must be an array. Items without a label are skipped, and a missing or null
                // command falls back to the label.
                if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    foreach (var item in doc.RootElement.EnumerateArray())
                    {
                        var label = item.TryGetProperty("label", out var la) ? la.GetString() ?? "" : "";
                        var cmd = item.TryGetProperty("command", out var ca) ? ca.GetString() ?? label : label;
                        if (!string.IsNullOrEmpty(label))
                            commands.Add((label, cmd));
                    }
                }
            }
            else
            {
                // 번호 목록 파싱 (폴백): "1. Label → command" 형태
                foreach (var line in jsonSummary.Split('\n'))
                {
                    // The fallback strips leading digits, dots and spaces from each line. For
                    // example, "2. Run tests → /test" becomes "Run tests → /test", which splits
                    // into label "Run tests" and command "/test". A line with no arrow, colon or
                    // em dash is used as both label and command, and any parts after the second
                    // are dropped.
                    var trimmed = line.Trim().TrimStart('0','1','2','3','4','5','6','7','8','9','.',' ');
                    if (string.IsNullOrEmpty(trimmed)) continue;
                    var parts = trimmed.Split(new[] { '→', ':', '—' });
                    if (parts.Length >= 2)
                        commands.Add((parts[0].Trim(), parts[1].Trim()));
                    else if (!string.IsNullOrEmpty(trimmed))
                        commands.Add((trimmed, trimmed));
                }
            }
        }
        catch { return; }

        // A parse exception returns before this point, so both malformed input and an empty list
        // add nothing to the chat.
        if (commands.Count == 0) return;

        var accentBrush = TryFindResource("AccentColor") as Brush ?? Brushes.CornflowerBlue;
        var secondaryText = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray;

        // 컨테이너
        var container = new Border
        {
            Margin = new Thickness(40, 4, 40, 8),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };

        var stack = new StackPanel();
        var headerLabel = new TextBlock
        {
            Text = "💡 다음 작업 제안:",
            FontSize = 12,
            Foreground = secondaryText,
            Margin = new Thickness(0, 0, 0, 6),
        };
        stack.Children.Add(headerLabel);

        // WrapPanel로 chip 배치
        var wrap = new WrapPanel { Margin = new Thickness(0, 2, 0, 0) };
        // No more than the first five suggestions become chips.
        foreach (var (cmdLabel, cmd) in commands.Take(5))
        {
            // Each chip's handler gets its own copy of the command string.
            var capturedCmd = cmd;
            var chip = new Border
            {
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(14, 7, 14, 7),
                Margin = new Thickness(0, 0, 8, 6),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = new SolidColorBrush(Color.FromArgb(21,
                    ((SolidColorBrush)accentBrush).Color.R,
                    ((SolidColorBrush)accentBrush).Color.G,
                    ((SolidColorBrush)accentBrush).Color.B)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(64,
                    ((SolidColorBrush)accentBrush).Color.R,
                    ((SolidColorBrush)accentBrush).Color.G,
                    ((SolidColorBrush)accentBrush).Color.B)),
                BorderThickness = new Thickness(1),
            };
            chip.Child = new TextBlock
            {
                Text = cmdLabel,
                FontSize = 12.5,
                Foreground = accentBrush,
                FontWeight = FontWeights.SemiBold,
            };
            chip.MouseEnter += (s, _) => ((Border)s).Opacity = 0.8;
            chip.MouseLeave += (s, _) => ((Border)s).Opacity = 1.0;
            // The whole suggestion block is removed on the first click, so the chips can only be
            // used once.
            chip.MouseLeftButtonUp += (_, _) =>
            {
                // 제안 메시지 자체를 채팅에서 제거
                MessagePanel.Children.Remove(container);

                // Commands starting with "/" are placed in the input with a trailing space and the
                // caret at the end, ready for arguments.
                if (capturedCmd.StartsWith("/"))
                {
                    // /명령 형태 → 입력창에 채우기
                    InputBox.Text = capturedCmd + " ";
                    InputBox.CaretIndex = InputBox.Text.Length;
                    InputBox.Focus();
                }
                else
                {
                    // 자연어 → 즉시 전송
                    InputBox.Text = capturedCmd;
                    // Other commands are sent at once. SendMessageAsync is called without await,
                    // so the click handler returns immediately.
                    SendMessageAsync();
                }
            };
            wrap.Children.Add(chip);
        }

        stack.Children.Add(wrap);
        container.Child = stack;
        ApplyMessageEntryAnimation(container);
        MessagePanel.Children.Add(container);
        ForceScrollToEnd();
    }

    /// <summary>
    /// [Advanced-4] 피드백(like/dislike)이 남겨진 어시스턴트 메시지들을 분석하여
    /// API 시스템 프롬프트에 주입할 선호도 컨텍스트를 생성한다.
    /// 최근 20개 대화에서 피드백 집계하여 반영.
    /// </summary>
    private string BuildFeedbackContext()
    {
        // Any failure during loading or building yields an empty string, so the prompt simply gets
        // no preference block.
        try
        {
            // 최근 20개 대화만 빠르게 스캔 (무거운 로드 방지)
            var meta = _storage.LoadAllMeta().OrderByDescending(m => m.UpdatedAt).Take(20).ToList();
            // Only the 20 most recently updated conversations are read. Each one is loaded in
            // full, and a null load is skipped.
            var likedMessages = new List<string>();
            var dislikedMessages = new List<string>();

            foreach (var m in meta)
            {
                var conv = _storage.Load(m.Id);
                if (conv == null) continue;
                // Only assistant messages with feedback count, and values other than "like" or
                // "dislike" fall into neither list.
                foreach (var msg in conv.Messages.Where(msg => msg.Role == "assistant" && msg.Feedback != null))
                {
                    // The preview is the first 80 characters, shorter content is kept whole, and
                    // null content becomes empty. "..." is appended on output regardless of
                    // length.
                    var preview = msg.Content?.Length > 80 ? msg.Content[..80] : msg.Content ?? "";
                    if (msg.Feedback == "like") likedMessages.Add(preview);
                    else if (msg.Feedback == "dislike") dislikedMessages.Add(preview);
                }
            }

            // With no feedback at all the result is an empty string rather than an empty header.
            if (likedMessages.Count == 0 && dislikedMessages.Count == 0) return "";

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("\n[사용자 선호도 참고]");
            if (likedMessages.Count > 0)
            {
                // Counts report every collected message, but at most five examples per kind are
                // listed, newest conversations first. For example, seven likes give "(7건)"
                // followed by five lines.
                sb.AppendLine($"사용자가 좋아한 응답 스타일 ({likedMessages.Count}건):");
                foreach (var msg in likedMessages.Take(5))
                    sb.AppendLine($"  - \"{msg}...\"");
            }
            if (dislikedMessages.Count > 0)
            {
                sb.AppendLine($"사용자가 싫어한 응답 스타일 ({dislikedMessages.Count}건):");
                foreach (var msg in dislikedMessages.Take(5))
                    sb.AppendLine($"  - \"{msg}...\"");
            }
            sb.AppendLine("위 선호도를 참고하여 응답 스타일을 조정하세요.");
            return sb.ToString();
        }
        catch { return ""; }
    }
}
