/*
 * Drives the user's side of an agent run inside the chat window. A plan-decision callback shows
 * each plan in a reusable preview window and as inline approve, edit and cancel buttons. All of
 * these complete one shared TaskCompletionSource, where null means approve, the text "취소" means
 * cancel and any other text is an edit request. If five minutes pass without an answer, the
 * callback returns "취소" itself. While the plan runs, agent events move a step list, a progress bar
 * and the preview window forward, and completion removes the plan button. Suggested next actions
 * become chips that fill or send the input box, and past liked and disliked answers become a
 * prompt snippet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.Themes;
using TortaRio.Services.Agent;
using TortaRio.ViewModels;
using Microsoft.Win32;

namespace TortaRio.Views;

public partial class ChatWindow
{
    #region Agent Decision Callbacks

    /// <summary>AI 응답 후 선택지 버튼을 메시지 영역에 표시. Q&A·문서·실행 공통 UI.</summary>
    private void AddDecisionButtons(System.Threading.Tasks.TaskCompletionSource<string?> tcs, List<string> options)
    {
        // The accent brush is cast to SolidColorBrush so its RGB can be reused at low alpha for
        // the edit button fill, the borders and the text box border; a theme accent of another
        // brush type would throw here.
        var accentBrush = ThemeResourceHelper.Accent(this);
        var accent      = ((SolidColorBrush)accentBrush).Color;
        var secondaryBrush = ThemeResourceHelper.Secondary(this);

        // AI 답변과 동일한 레이아웃 (HorizontalAlignment.Left + MaxWidth 560)
        var wrapper = new Border
        {
            Margin = new Thickness(40, 2, 80, 6),
            HorizontalAlignment = HorizontalAlignment.Left,
            MaxWidth = 560,
        };

        // outerStack holds the button row and the hidden edit panel; CollapseDecisionButtons later
        // replaces both with a single result line, and the completion handler below relies on that
        // child count.
        var outerStack = new StackPanel();

        // ── 버튼 행 ──
        var btnRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 0) };

        // 승인 버튼: 흰 글자 보장
        var btnApprove = new Border
        {
            Background      = accentBrush,
            CornerRadius    = new CornerRadius(16),
            Padding         = new Thickness(16, 7, 16, 7),
            Margin          = new Thickness(0, 0, 8, 0),
            Cursor          = Cursors.Hand,
        };
        var approveContent = new StackPanel { Orientation = Orientation.Horizontal };
        approveContent.Children.Add(new TextBlock
        {
            Text = "\uE73E", FontFamily = ThemeResourceHelper.SegoeMdl2, FontSize = 11,
            Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 5, 0),
        });
        approveContent.Children.Add(new TextBlock
        {
            Text = "승인", FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
        });
        btnApprove.Child = approveContent;
        ApplyMenuItemHover(btnApprove);
        // TrySetResult lets only the first answer win, so an answer already given in the plan
        // viewer is not overwritten by a click here.
        btnApprove.MouseLeftButtonUp += (_, _) =>
        {
            CollapseDecisionButtons(outerStack, "✓ 승인됨", accentBrush);
            // Null is the approve signal; the plan callback treats it as the order to run the plan
            // and switches the viewer to execution mode.
            tcs.TrySetResult(null);
        };
        btnRow.Children.Add(btnApprove);

        // 수정 요청 버튼
        var btnEdit = new Border
        {
            Background   = new SolidColorBrush(Color.FromArgb(24, accent.R, accent.G, accent.B)),
            CornerRadius = new CornerRadius(16),
            Padding      = new Thickness(14, 7, 14, 7),
            Margin       = new Thickness(0, 0, 8, 0),
            Cursor       = Cursors.Hand,
            BorderBrush  = new SolidColorBrush(Color.FromArgb(64, accent.R, accent.G, accent.B)),
            BorderThickness = new Thickness(1),
        };
        var editContent = new StackPanel { Orientation = Orientation.Horizontal };
        editContent.Children.Add(new TextBlock
        {
            Text = "\uE70F", FontFamily = ThemeResourceHelper.SegoeMdl2, FontSize = 11,
            Foreground = accentBrush, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 5, 0),
        });
        editContent.Children.Add(new TextBlock
        {
            Text = "수정 요청", FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = accentBrush,
        });
        btnEdit.Child = editContent;
        ApplyMenuItemHover(btnEdit);

        // 수정 입력창 (초기 숨김)
        var editInputPanel = new Border
        {
            Visibility      = Visibility.Collapsed,
            Background      = ThemeResourceHelper.HexBrush("#F8F9FC"),
            CornerRadius    = new CornerRadius(10),
            Padding         = new Thickness(10, 8, 10, 8),
            Margin          = new Thickness(0, 8, 0, 0),
        };
        var editStack = new StackPanel();
        editStack.Children.Add(new TextBlock
        {
            Text = "수정 사항을 입력하세요:", FontSize = 11.5,
            Foreground = secondaryBrush, Margin = new Thickness(0, 0, 0, 6),
        });
        // AcceptsReturn makes Enter insert a line break, so only the send button below submits the
        // edit.
        var editTextBox = new System.Windows.Controls.TextBox
        {
            MinHeight     = 36,
            MaxHeight     = 100,
            AcceptsReturn = true,
            TextWrapping  = System.Windows.TextWrapping.Wrap,
            FontSize      = 12.5,
            Background    = Brushes.White,
            BorderBrush   = new SolidColorBrush(Color.FromArgb(64, accent.R, accent.G, accent.B)),
            BorderThickness = new Thickness(1),
            Padding       = new Thickness(8, 6, 8, 6),
        };
        editStack.Children.Add(editTextBox);

        var btnSubmitEdit = new Border
        {
            Background = accentBrush,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 5, 12, 5),
            Margin = new Thickness(0, 6, 0, 0),
            Cursor = Cursors.Hand,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
        };
        btnSubmitEdit.Child = new TextBlock
        {
            Text = "전송", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
        };
        ApplyHoverScaleAnimation(btnSubmitEdit, 1.05);
        // Input that is empty after trimming is ignored and the panel stays open; otherwise the
        // trimmed text becomes the result.
        btnSubmitEdit.MouseLeftButtonUp += (_, _) =>
        {
            var editResult = editTextBox.Text.Trim();
            if (string.IsNullOrEmpty(editResult)) return;
            CollapseDecisionButtons(outerStack, "✎ 수정 요청됨", accentBrush);
            tcs.TrySetResult(editResult);
        };
        editStack.Children.Add(btnSubmitEdit);
        editInputPanel.Child = editStack;

        // 수정 버튼 클릭 → 입력창 토글 표시
        btnEdit.MouseLeftButtonUp += (_, _) =>
        {
            // Each click flips the panel, and focus moves into the text box only when the panel
            // has just been shown.
            editInputPanel.Visibility = editInputPanel.Visibility == Visibility.Visible
                ? Visibility.Collapsed : Visibility.Visible;
            if (editInputPanel.Visibility == Visibility.Visible)
                editTextBox.Focus();
        };
        btnRow.Children.Add(btnEdit);

        // 취소 버튼
        var btnCancel = new Border
        {
            Background      = Brushes.Transparent,
            CornerRadius    = new CornerRadius(16),
            Padding         = new Thickness(14, 7, 14, 7),
            Cursor          = Cursors.Hand,
            BorderBrush     = new SolidColorBrush(Color.FromArgb(48, 220, 38, 38)),
            BorderThickness = new Thickness(1),
        };
        var cancelContent = new StackPanel { Orientation = Orientation.Horizontal };
        cancelContent.Children.Add(new TextBlock
        {
            Text = "\uE711", FontFamily = ThemeResourceHelper.SegoeMdl2, FontSize = 11,
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 38, 38)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 5, 0),
        });
        cancelContent.Children.Add(new TextBlock
        {
            Text = "취소", FontSize = 12.5, FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 38, 38)),
        });
        btnCancel.Child = cancelContent;
        ApplyMenuItemHover(btnCancel);
        btnCancel.MouseLeftButtonUp += (_, _) =>
        {
            CollapseDecisionButtons(outerStack, "✕ 취소됨",
                new SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 38, 38)));
            // The cancel result is the fixed string "취소", the same value the five-minute timeout
            // in the plan callback returns, so callers see both the same way.
            tcs.TrySetResult("취소");
        };
        btnRow.Children.Add(btnCancel);

        outerStack.Children.Add(btnRow);
        outerStack.Children.Add(editInputPanel);
        wrapper.Child = outerStack;
        // The wrapper is appended to the end of MessagePanel and scrolled into view, so the
        // buttons appear directly under the latest reply.
        ApplyMessageEntryAnimation(wrapper);
        MessagePanel.Children.Add(wrapper);
        ForceScrollToEnd();

        // TCS 완료 시 결과 텍스트로 교체
        // This continuation covers answers that do not come from these buttons, such as one given
        // in the plan viewer window; it runs on the thread pool, so the UI change is sent back
        // through the Dispatcher.
        tcs.Task.ContinueWith(_ =>
        {
            Dispatcher.BeginInvoke(() =>
            {
                // After a collapse outerStack has exactly one child, so a count of one or less
                // means a button here has already shown the result.
                if (outerStack.Children.Count <= 1) return; // 이미 교체됨
                // The result maps the same way as the buttons: null shows approved, "취소" shows
                // cancelled in red, and any other text shows edit requested in the accent color.
                var resultText = tcs.Task.Result is null ? "✓ 승인됨"
                                 : tcs.Task.Result == "취소" ? "✕ 취소됨"
                                 : "✎ 수정 요청됨";
                var resultFg   = tcs.Task.Result == "취소"
                                 ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 38, 38))
                                 : accentBrush;
                CollapseDecisionButtons(outerStack, resultText, resultFg);
            });
        }, TaskScheduler.Default);
    }

    /// <summary>버튼 행 → 결과 텍스트 교체 (공통 헬퍼).</summary>
    private void CollapseDecisionButtons(StackPanel outerStack, string resultText, Brush fg)
    {
        // Clearing removes the button row and the edit panel together, so no decision button can
        // be clicked again after an answer.
        outerStack.Children.Clear();
        var resultTb = new TextBlock
        {
            Text = resultText, FontSize = 12, FontWeight = FontWeights.SemiBold,
            Foreground = fg, Opacity = 0.8, Margin = new Thickness(0, 2, 0, 2),
        };
        outerStack.Children.Add(resultTb);
    }

    /// <summary>플랜 결정 콜백 — 미리보기 창 + 메시지 버튼 동시 표시, 5분 타임아웃.</summary>
    private Func<string, List<string>, Task<string?>> CreatePlanDecisionCallback()
    {
        // The delegate returned here is what the agent awaits for a plan decision, and its string
        // follows the same convention: null to run, "취소" to cancel, other text as an edit request.
        return async (planSummary, options) =>
        {
            // One completion source is shared by the preview window and the inline buttons, so
            // whichever the user answers first decides the plan.
            var tcs = new TaskCompletionSource<string?>();

            // 플랜 단계 추출
            var steps = TaskDecomposer.ExtractSteps(planSummary);

            // UI 스레드에서 실행 위임
            await Dispatcher.InvokeAsync(() =>
            {
                // The viewer is created once and reused; its Closing handler cancels the close and
                // hides the window instead, so the same instance can be reopened from the plan
                // button and keeps receiving step updates.
                if (_planViewerWindow == null || !IsWindowAlive(_planViewerWindow))
                {
                    _planViewerWindow = new PlanViewerWindow();
                    _planViewerWindow.Closing += (_, e) => { e.Cancel = true; _planViewerWindow.Hide(); };
                }
                // The steps were extracted before this Dispatcher call and are handed over
                // together with the raw summary and the shared completion source.
                _planViewerWindow.ShowPlanAsync(planSummary, steps, tcs);

                // 기존 메시지 영역 버튼도 표시 (하위 호환)
                AddDecisionButtons(tcs, options);

                // 계획 보기 버튼 추가
                ShowPlanButton(true);
            });

            // 5분 타임아웃 — 사용자 미응답 시 자동 "취소"
            var completed = await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromMinutes(5)));
            // On timeout the viewer is hidden and the same "취소" value as a user cancel is
            // returned.
            if (completed != tcs.Task)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    _planViewerWindow?.Hide();
                });
                tcs.TrySetResult("취소");
                return "취소";
            }

            // The task is already complete at this point, so this await only unwraps its value.
            var result = await tcs.Task;
            // Approval switches the viewer into execution mode before hiding it, so a later Show
            // from the plan button presents it in that mode.
            if (result == null) // Execute — switch viewer to execution mode
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    _planViewerWindow?.SwitchToExecutionMode();
                    _planViewerWindow?.Hide();
                });
            }
            else
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    _planViewerWindow?.Hide();
                });
            }

            return result;
        };
    }

    /// <summary>모드 바 아이콘 패널에 계획 보기 버튼 표시/숨김.</summary>
    private void ShowPlanButton(bool show)
    {
        // Removal scans from the end for the border tagged "PlanBtn" and, when the child just
        // before it is tagged "PlanSep", removes that separator as well; it stops after the first
        // tagged button and does nothing when none exists.
        if (!show)
        {
            // 기존 계획 버튼 + 구분선 제거
            for (var i = MoodIconPanel.Children.Count - 1; i >= 0; i--)
            {
                if (MoodIconPanel.Children[i] is Border b && b.Tag?.ToString() == "PlanBtn")
                {
                    // 바로 앞 구분선도 제거
                    if (i > 0 && MoodIconPanel.Children[i - 1] is Border prevSep && prevSep.Tag?.ToString() == "PlanSep")
                        MoodIconPanel.Children.RemoveAt(--i);
                    // 버튼 제거 (sep도 같이 제거했으면 인덱스 조정)
                    if (i < MoodIconPanel.Children.Count)
                        MoodIconPanel.Children.RemoveAt(Math.Min(i, MoodIconPanel.Children.Count - 1));
                    break;
                }
            }
            return;
        }

        // 중복 방지 — 계획 버튼 + 앞에 구분선을 하나의 그룹으로
        foreach (var child in MoodIconPanel.Children)
            if (child is Border existing && existing.Tag?.ToString() == "PlanBtn")
                return;

        // 구분선 + 계획 버튼을 함께 추가 (페어로)
        var sep = new Border
        {
            Width = 1, Height = 18, Background = ThemeResourceHelper.Separator(this),
            Margin = new Thickness(4, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center,
            Tag = "PlanSep",
        };
        // This point is reached only when no "PlanBtn" border exists yet, so repeated plan
        // decisions do not stack buttons, and the separator and button are always added as a pair.
        MoodIconPanel.Children.Add(sep);

        var btn = CreateFolderBarButton("\uE9D2", "계획", "실행 계획 보기", "#10B981");
        btn.Tag = "PlanBtn"; // 스타일 타이머에서 제외
        // The click is marked handled so it does not bubble further up to the icon panel, and it
        // only reopens a viewer that still exists; it never creates one.
        btn.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            if (_planViewerWindow != null && IsWindowAlive(_planViewerWindow))
            {
                _planViewerWindow.Show();
                _planViewerWindow.Activate();
            }
        };
        MoodIconPanel.Children.Add(btn);
    }

    /// <summary>
    /// Agent 이벤트에서 다음 작업 제안 칩 표시.
    /// 1차: ReAct JSON (AI가 추론한 다음 단계 — 풍부한 컨텍스트)
    /// 2차: 도구 결과 기반 규칙 (안전한 폴백)
    /// </summary>
    private void RenderSuggestActionChips(string jsonSummary)
    {
        // Each suggestion pairs the label shown on a chip with the command that is placed in the
        // input box.
        var suggestions = new List<(string label, string command)>();

        try
        {
            // 방식 1: ReAct JSON 파싱 — AI가 추론한 다음 단계 (최우선, 풍부한 컨텍스트)
            if (jsonSummary.Contains("\"label\""))
            {
                // A root that is not an array yields no suggestions, items without a label are
                // skipped, and a missing command falls back to the label; a non-string value or a
                // parse error is caught below, and then no chips appear at all.
                using var doc = JsonDocument.Parse(jsonSummary);
                if (doc.RootElement.ValueKind == JsonValueKind.Array)
                {
                    foreach (var el in doc.RootElement.EnumerateArray())
                    {
                        var label   = el.TryGetProperty("label",   out var lbl) ? lbl.GetString() ?? "" : "";
                        var command = el.TryGetProperty("command", out var cmd) ? cmd.GetString() ?? label : label;
                        if (!string.IsNullOrEmpty(label))
                            suggestions.Add((label, command));
                    }
                }
            }
            else
            {
                // 방식 2: 도구 실행 결과에서 규칙 기반 파싱 (폴백)
                // "1. 화면 분석 → 유튜브 페이지 어떻게 찍혔는지 확인"
                // 또는 plain text 라인
                var lines = jsonSummary.Split('\n');
                foreach (var raw in lines)
                {
                    // Leading digits, dots and spaces are stripped, so "2. Open log → /open log"
                    // becomes "Open log → /open log".
                    var line = raw.Trim().TrimStart('0','1','2','3','4','5','6','7','8','9','.',' ');
                    if (string.IsNullOrEmpty(line)) continue;

                    // "동작 → 레이블" 형식 파싱
                    var parts = line.Split(new[] { '→', ':', '—' });
                    if (parts.Length >= 2)
                        suggestions.Add((parts[0].Trim(), parts[1].Trim()));
                    else if (!string.IsNullOrEmpty(line))
                        suggestions.Add((line, line));
                }
            }
        }
        catch { return; }

        // An empty result, like any exception caught above, leaves the message area unchanged.
        if (suggestions.Count == 0) return;

        var accent    = ThemeResourceHelper.Accent(this);
        var secondary = ThemeResourceHelper.Secondary(this);
        var hoverBg   = ThemeResourceHelper.HoverBg(this);

        var container = new Border
        {
            Margin = new Thickness(40, 4, 40, 8),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };

        var outerStack = new StackPanel();
        // 타이틀
        var titlePanel = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
        titlePanel.Children.Add(new TextBlock
        {
            Text = "💡 다음 작업 제안:",
            FontSize = 12,
            Foreground = secondary,
        });
        outerStack.Children.Add(titlePanel);

        var wrapPanel = new WrapPanel { Margin = new Thickness(0, 2, 0, 0) };

        // At most five chips are shown, in the order the suggestions were found.
        foreach (var (label, command) in suggestions.Take(5))
        {
            var chip = new Border
            {
                CornerRadius    = new CornerRadius(16),
                Padding         = new Thickness(14, 7, 14, 7),
                Margin          = new Thickness(0, 0, 8, 6),
                Cursor          = Cursors.Hand,
                Background      = new SolidColorBrush(Color.FromArgb(21, ((SolidColorBrush)accent).Color.R, ((SolidColorBrush)accent).Color.G, ((SolidColorBrush)accent).Color.B)),
                BorderBrush     = new SolidColorBrush(Color.FromArgb(64, ((SolidColorBrush)accent).Color.R, ((SolidColorBrush)accent).Color.G, ((SolidColorBrush)accent).Color.B)),
                BorderThickness = new Thickness(1),
                Child           = new TextBlock
                {
                    Text       = label,
                    FontSize   = 12.5,
                    Foreground = accent,
                    FontWeight = FontWeights.SemiBold,
                },
            };
            // Hover feedback only changes opacity, so the chip colors stay tied to the accent.
            chip.MouseEnter += (s, _) => ((System.Windows.Controls.Border)s).Opacity = 0.8;
            chip.MouseLeave += (s, _) => ((System.Windows.Controls.Border)s).Opacity = 1.0;
            // The whole suggestion block is removed on the first click, so only one suggestion
            // from a set can be used.
            chip.MouseLeftButtonUp += (_, _) =>
            {
                // 칩/안내 제거
                MessagePanel.Children.Remove(container);

                // A command starting with a slash is only placed in the input box, with a trailing
                // space and the caret at the end so the user can add arguments; anything else is
                // sent at once, and SendMessageAsync is started without being awaited.
                if (command.StartsWith("/"))
                {
                    // 슬래시 명령 → 입력창에 설정 표시만
                    InputBox.Text = command + " ";
                    InputBox.CaretIndex = InputBox.Text.Length;
                    InputBox.Focus();
                }
                else
                {
                    // 일반 요청 → 입력창에 설정 후 전송
                    InputBox.Text = command;
                    _ = SendMessageAsync();
                }
            };

            wrapPanel.Children.Add(chip);
        }

        outerStack.Children.Add(wrapPanel);

        container.Child = outerStack;
        ApplyMessageEntryAnimation(container);
        MessagePanel.Children.Add(container);
        ForceScrollToEnd();
    }

    /// <summary>최근 피드백 기반 컨텍스트를 시스템 프롬프트에 추가합니다.</summary>
    private string BuildFeedbackContext()
    {
        // The note is built from the 20 most recently updated conversations, each loaded in full;
        // any failure returns an empty string, so the prompt simply goes without it.
        try
        {
            // 최근 20 대화에서 피드백이 있는 메시지 수집
            var convs = _storage.LoadAllMeta()
                .OrderByDescending(m => m.UpdatedAt)
                .Take(20)
                .ToList();

            var liked = new List<string>();
            var disliked = new List<string>();

            foreach (var meta in convs)
            {
                var conversation = _storage.Load(meta.Id);
                // Metadata whose conversation can no longer be loaded is skipped.
                if (conversation == null) continue;

                foreach (var msg in conversation.Messages.Where(
                    m => m.Role == "assistant" && m.Feedback != null))
                {
                    // A snippet holds at most the first 80 characters, and null content becomes an
                    // empty snippet; feedback values other than "like" and "dislike" are ignored.
                    var snippet = msg.Content?.Length > 80
                        ? msg.Content[..80] : msg.Content ?? "";
                    if (msg.Feedback == "like")
                        liked.Add(snippet);
                    else if (msg.Feedback == "dislike")
                        disliked.Add(snippet);
                }
            }

            // An empty string when no feedback exists lets callers append the result
            // unconditionally.
            if (liked.Count == 0 && disliked.Count == 0) return "";

            var sb = new System.Text.StringBuilder();
            // The leading newline separates the note from whatever prompt text it is appended to.
            sb.AppendLine("\n[사용자 선호도 참고]");

            if (liked.Count > 0)
            {
                // The count in the header covers every collected answer, while at most five
                // snippets per side are listed; each snippet is quoted and followed by "..." even
                // when it is shorter than 80 characters.
                sb.AppendLine($"사용자가 좋아한 응답 스타일 ({liked.Count}건):");
                foreach (var s in liked.Take(5))
                    sb.AppendLine($"  - \"{s}...\"");
            }

            if (disliked.Count > 0)
            {
                sb.AppendLine($"사용자가 싫어한 응답 스타일 ({disliked.Count}건):");
                foreach (var s in disliked.Take(5))
                    sb.AppendLine($"  - \"{s}...\"");
            }

            sb.AppendLine("위 선호도를 참고하여 응답 스타일을 조정하세요.");
            return sb.ToString();
        }
        catch { return ""; }
    }

    #endregion
    #region 계획 미리보기 창

    /// <summary>AgentEvent에 따라 계획 미리보기 창의 단계 상태를 갱신합니다.</summary>
    private void UpdatePlanViewerStep(AgentEvent evt)
    {
        // Updates go only to a viewer that exists; the 1-based step becomes the viewer's 0-based
        // index, and events with StepCurrent 0 or less are ignored.
        if (_planViewerWindow == null || !IsWindowAlive(_planViewerWindow)) return;
        if (evt.StepCurrent > 0)
            _planViewerWindow.UpdateCurrentStep(evt.StepCurrent - 1);
    }

    /// <summary>작업 완료 시 계획 미리보기 창을 '완료' 상태로 전환합니다.</summary>
    private void CompletePlanViewer()
    {
        // The plan button is removed even when the viewer no longer exists.
        if (_planViewerWindow != null && IsWindowAlive(_planViewerWindow))
            _planViewerWindow.MarkComplete();
        ShowPlanButton(false);
    }

    /// <summary>창이 이미 닫혔는지 안전하게 확인합니다.</summary>
    private static bool IsWindowAlive(Window? w)
    {
        // Returns false only for null or when reading IsVisible throws; otherwise it returns true,
        // so a hidden viewer still counts as alive.
        if (w == null) return false;
        try { return w.IsVisible || true; } // Hide 상태도 alive
        catch (Exception) { return false; }
    }

    #endregion
}
