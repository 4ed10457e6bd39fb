/*
 * Turns agent progress events into chat elements appended to MessagePanel. AddAgentEventBanner is
 * the entry point. A Planning event with steps is handed to AddPlanningCard. A StepStart event
 * with a step total restyles the plan card through UpdateProgressBar, using the _planProgressBar,
 * _planStepsPanel and _planProgressText fields. Every other event becomes a coloured Border banner
 * whose detail depends on the AgentLogLevel setting ("simple", "debug" or anything else). Long
 * tool summaries collapse behind a click and render as a coloured diff when they carry diff
 * headers. File paths get inline action buttons from BuildFileQuickActions.
 */
using System;
using System.Threading.Tasks;
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.Services.Agent;
using TortaRio.Themes;
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TortaRio.Views;

/// <summary>
/// Agent 진행 이벤트를 표시용 배너로 변환하여 채팅 영역에 삽입합니다.
/// 계획→작업 2단계 카드 패턴.
/// </summary>
public partial class ChatWindow
{
    // ─── 진행 바 업데이트 ──────────────────────────────────────────────────

    /// <summary>
    /// StepStart 이벤트마다 진행 바와 퍼센트 라벨을 갱신합니다.
    /// </summary>
    private void UpdateProgressBar(TortaRio.Services.Agent.AgentEvent evt)
    {
        // These fields belong to the plan card. While any of them is null, a StepStart event
        // changes nothing and is not shown in any other way.
        if (_planProgressBar == null || _planStepsPanel == null || _planProgressText == null)
            return;

        // StepCurrent is 1-based. For StepCurrent = 3, current = 2, so rows 0 and 1 become done,
        // row 2 becomes active and the remaining rows become pending.
        var current = evt.StepCurrent - 1; // 0-based index of the step that just started
        var total = evt.StepTotal;

        // 진행 바 값 업데이트
        _planProgressBar.Value = evt.StepCurrent;
        // The caller only sends events with StepTotal > 0, so this never divides by zero. The cast
        // truncates, so step 2 of 3 gives 66.67 and shows "66%".
        var percent = (int)((double)evt.StepCurrent / total * 100);
        _planProgressText.Text = $"{percent}%";

        // 계획 단계 목록에서 현재 단계 강조 표시
        for (int i = 0; i < _planStepsPanel.Children.Count; i++)
        {
            // Each step row must be a StackPanel with the number TextBlock at index 0 and the text
            // TextBlock at index 1; other children are skipped. i counts every child, so a non-row
            // child placed before the rows would shift which row counts as current.
            if (_planStepsPanel.Children[i] is not StackPanel row || row.Children.Count < 2)
                continue;

            if (row.Children[0] is not TextBlock numTb || row.Children[1] is not TextBlock textTb)
                continue;

            if (i < current)
            {
                // 완료 단계: 초록
                numTb.Text = "●";
                numTb.Foreground = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#16A34A"));
                textTb.Foreground = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#6B7280"));
            }
            else if (i == current)
            {
                // 현재 진행 중 단계: 파란 강조
                numTb.Text = "◉";
                numTb.Foreground = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#4B5EFC"));
                textTb.Foreground = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#1E293B"));
                // Only the active row is bolded, and pending rows are reset to Normal below.
                textTb.FontWeight = FontWeights.SemiBold;
            }
            else
            {
                // 대기 단계: 회색
                numTb.Text = "○";
                numTb.Foreground = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#9CA3AF"));
                textTb.Foreground = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#4B5563"));
                textTb.FontWeight = FontWeights.Normal;
            }
        }
    }

    /// <summary>
    /// unified diff 텍스트를 색상 구분된 뷰로 변환합니다.
    /// + 줄: 초록 배경, - 줄: 빨간 배경, @@ 줄: 파란 배경.
    /// </summary>
    private static System.Windows.UIElement BuildDiffView(string diffText)
    {
        // Builds one TextBlock per line. The panel width is capped so wide diff lines do not
        // stretch the banner.
        var panel = new StackPanel { MaxWidth = 520, Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FAFAFA")) };
        // Stays false until the first line starting with "--- ". Lines before that are treated as
        // a plain preamble and drawn without colour coding.
        bool inDiff = false;

        foreach (var rawLine in diffText.Split('\n'))
        {
            // Splitting on '\n' and then trimming '\r' handles both LF and CRLF input.
            var line = rawLine.TrimEnd('\r');

            // --- 와 +++ 줄 이전의 내용
            if (!inDiff && !line.StartsWith("--- "))
            {
                panel.Children.Add(new TextBlock
                {
                    Text = line,
                    FontSize = 11,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4B5563")),
                    FontFamily = new FontFamily("Consolas"),
                    Margin = new Thickness(0, 0, 0, 1),
                });
                continue;
            }

            // Once set, the flag never resets, so every later line is classified as diff content,
            // including blank lines.
            inDiff = true;
            string bgHex, fgHex;

            // The file-header check must come before the "+" and "-" checks. Otherwise "--- a/x"
            // would be coloured as a removed line and "+++ b/x" as an added one.
            if (line.StartsWith("---") || line.StartsWith("+++"))
            {
                bgHex = "#F3F4F6"; fgHex = "#374151";
            }
            else if (line.StartsWith("@@"))
            {
                bgHex = "#EFF6FF"; fgHex = "#3B82F6";
            }
            else if (line.StartsWith("+"))
            {
                bgHex = "#ECFDF5"; fgHex = "#059669";
            }
            else if (line.StartsWith("-"))
            {
                bgHex = "#FEF2F2"; fgHex = "#DC2626";
            }
            else
            {
                // "Transparent" is a marker meaning no background. The check below skips creating
                // a brush for it.
                bgHex = "Transparent"; fgHex = "#6B7280";
            }

            var tb = new TextBlock
            {
                Text = line,
                FontSize = 10.5,
                FontFamily = new FontFamily("Consolas"),
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(fgHex)),
                Padding = new Thickness(4, 1, 4, 1),
            };
            if (bgHex != "Transparent")
                tb.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(bgHex));

            panel.Children.Add(tb);
        }

        return panel;
    }

    // ─── 진행 배너 ─────────────────────────────────────────────────────────

    private void AddAgentEventBanner(AgentEvent evt)
    {
        // Only "simple" and "debug" are compared below. Any other value takes the normal path: a
        // full summary without tool input.
        var logLevel = _settings.Settings.Llm.AgentLogLevel;

        // ── Planning 이벤트: 2단계 카드로 대체 ──
        if (evt.Type == AgentEventType.Planning && evt.Steps is { Count: > 0 })
        {
            // Planning events with a null or empty Steps list skip this branch. Planning has no
            // case in the switch, so they fall through to a generic "Agent" banner.
            AddPlanningCard(evt);
            return; // 일반 배너는 건너뜀
        }

        // StepStart: 진행 바 갱신 (step progress)
        if (evt.Type == AgentEventType.StepStart && evt.StepTotal > 0)
        {
            // A StepStart with StepTotal of 0 falls through and is drawn as a generic "Agent"
            // banner, since StepStart also has no switch case.
            UpdateProgressBar(evt);
            return; // 일반 배너는 StepStart 자체를 렌더링하지 않음
        }

        // simple 모드에서는 ToolCall 이벤트를 숨긴다 (ToolResult만 표시)
        if (logLevel == "simple" && evt.Type == AgentEventType.ToolCall)
            return;

        // A StepDone tagged "total_stats" gets its own purple style and a click handler further
        // down that opens the analyzer.
        var isTotalStats = evt.Type == AgentEventType.StepDone && evt.ToolName == "total_stats";

        // The tuple holds the glyph, title text, background colour and accent colour. Tool and
        // skill events use the tool name as their title.
        var (icon, label, bgHex, iconHex) = isTotalStats
            ? ("\uE9D2", "Total Stats", "#F3EEFF", "#7C3AED")
            : evt.Type switch
            {
                AgentEventType.Thinking => ("\uE8BD", "Thinking", "#F0F0FF", "#6B7BC4"),
                AgentEventType.ToolCall => ("\uE8A7", evt.ToolName, "#EEF6FF", "#3B82F6"),
                AgentEventType.ToolResult => ("\uE73E", evt.ToolName, "#EEF9EE", "#16A34A"),
                AgentEventType.SkillCall => ("\uE8A5", evt.ToolName, "#FFF7ED", "#EA580C"),
                AgentEventType.Error => ("\uE783", "Error", "#FEF2F2", "#DC2626"),
                AgentEventType.Complete => ("\uE930", "Complete", "#F0FFF4", "#15803D"),
                AgentEventType.StepDone => ("\uE73E", "Step Done", "#EEF9EE", "#16A34A"),
                AgentEventType.Paused => ("\uE769", "Paused", "#FFFBEB", "#D97706"),
                AgentEventType.Resumed => ("\uE768", "Resumed", "#ECFDF5", "#059669"),
                _ => ("\uE946", "Agent", "#F5F5F5", "#6B7280"),
            };

        var banner = new Border
        {
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(bgHex)),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(40, 2, 40, 2),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
        };

        var content = new StackPanel();

        // 제목 행
        var titleRow = new Grid();
        // The left column takes the remaining width and the right column fits its content, so
        // timing and token info sit at the right edge.
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // 좌측: 아이콘 + 라벨
        var leftPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        leftPanel.Children.Add(new TextBlock
        {
            Text = icon, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 11,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(iconHex)),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0),
        });
        leftPanel.Children.Add(new TextBlock
        {
            Text = label, FontSize = 11.5, FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(iconHex)),
            VerticalAlignment = VerticalAlignment.Center,
        });
        Grid.SetColumn(leftPanel, 0);

        // 우측: 소요 시간 + 토큰 (simple 모드에서는 숨김)
        var rightPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // Under one second the time shows in milliseconds, e.g. 850 gives "850ms". From one second
        // up it shows seconds with one decimal, e.g. 1234 gives "1.2s".
        if (logLevel != "simple" && evt.ElapsedMs > 0)
        {
            rightPanel.Children.Add(new TextBlock
            {
                Text = evt.ElapsedMs < 1000 ? $"{evt.ElapsedMs}ms" : $"{evt.ElapsedMs / 1000.0:F1}s",
                FontSize = 10,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9CA3AF")),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
            });
        }
        if (logLevel != "simple" && (evt.InputTokens > 0 || evt.OutputTokens > 0))
        {
            // With both counts, 120 input and 45 output give "120→45t". With only one count, it
            // shows "↑120t" for input or "↓45t" for output.
            var tokenText = evt.InputTokens > 0 && evt.OutputTokens > 0
                ? $"{evt.InputTokens}→{evt.OutputTokens}t"
                : evt.InputTokens > 0 ? $"↑{evt.InputTokens}t" : $"↓{evt.OutputTokens}t";
            rightPanel.Children.Add(new Border
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0F0F5")),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(5, 1, 5, 1),
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = tokenText, FontSize = 9.5,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8B8FA3")),
                    FontFamily = new FontFamily("Consolas"),
                },
            });
        }
        Grid.SetColumn(rightPanel, 1);
        titleRow.Children.Add(leftPanel);
        titleRow.Children.Add(rightPanel);

        content.Children.Add(titleRow);

        // simple 모드: ToolCall 제외, Summary만 간결하게 1줄 표시
        if (logLevel == "simple")
        {
            if (!string.IsNullOrEmpty(evt.Summary))
            {
                // In simple mode the summary is cut at 100 characters with an ellipsis added, and
                // shown on a single non-wrapping line.
                var simpleSummary = evt.Summary.Length > 100 ? evt.Summary[..100] + "…" : evt.Summary;
                content.Children.Add(new TextBlock
                {
                    Text = simpleSummary, FontSize = 11,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6B7280")),
                    TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 2, 0, 0),
                });
            }
        }
        else
        {
            // normal 이상: Summary 표시
            if (!string.IsNullOrEmpty(evt.Summary))
            {
                var summary = evt.Summary;
                // Only tool call and tool result summaries longer than 60 characters become
                // collapsible. Because the preview cuts at 80 characters, a 61 to 80 character
                // summary shows its full text in both states.
                var needsExpand = (evt.Type == AgentEventType.ToolCall || evt.Type == AgentEventType.ToolResult)
                    && summary.Length > 60;

                if (needsExpand)
                {
                    // 접기/펼치기 가능한 요약 (클릭으로 전체 내용 토글)
                    var shortSummary = summary.Length > 80 ? summary[..80] + "..." : summary;
                    var summaryTb = new TextBlock
                    {
                        Text = shortSummary,
                        FontSize = 11.5,
                        Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4B5563")),
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 3, 0, 0),
                        Cursor = System.Windows.Input.Cursors.Hand,
                    };

                    // diff 감지: "--- " + "+++ " 헤더가 있으면 diff 뷰로 렌더링
                    UIElement fullContentElement;
                    // Both markers are searched anywhere in the text. BuildDiffView then shows any
                    // text before the first "--- " line as an uncoloured preamble.
                    if (summary.Contains("--- ") && summary.Contains("+++ "))
                    {
                        fullContentElement = BuildDiffView(summary);
                    }
                    else
                    {
                        fullContentElement = new TextBlock
                        {
                            Text = summary,
                            FontSize = 11,
                            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6B7280")),
                            TextWrapping = TextWrapping.Wrap,
                            FontFamily = new FontFamily("Consolas"),
                        };
                    }
                    // The full view starts hidden. Both branches produce FrameworkElement
                    // subclasses, which is why the Margin cast below holds.
                    fullContentElement.Visibility = Visibility.Collapsed;
                    ((FrameworkElement)fullContentElement).Margin = new Thickness(0, 4, 0, 0);

                    var expandIcon = new TextBlock
                    {
                        Text = "\uE70D", // ChevronDown
                        FontFamily = new FontFamily("Segoe MDL2 Assets"),
                        FontSize = 9,
                        Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9CA3AF")),
                        Margin = new Thickness(6, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                    };
                    // The chevron goes into the title row's left panel, so only collapsible
                    // banners show it.
                    leftPanel.Children.Add(expandIcon);

                    bool isExpanded = false;
                    // The whole banner is the click target. isExpanded is captured per banner, and
                    // each click swaps which of the preview and the full view is visible.
                    banner.MouseLeftButtonDown += (_, _) =>
                    {
                        isExpanded = !isExpanded;
                        fullContentElement.Visibility = isExpanded ? Visibility.Visible : Visibility.Collapsed;
                        summaryTb.Visibility = isExpanded ? Visibility.Collapsed : Visibility.Visible;
                        expandIcon.Text = isExpanded ? "\uE70E" : "\uE70D"; // ChevronUp / ChevronDown
                    };

                    content.Children.Add(summaryTb);
                    content.Children.Add(fullContentElement);
                }
                else
                {
                    content.Children.Add(new TextBlock
                    {
                        Text = summary, FontSize = 11.5,
                        Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4B5563")),
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 3, 0, 0),
                    });
                }
            }
        }

        // debug 모드: 도구 입력 파라미터 표시
        if (logLevel == "debug" && !string.IsNullOrEmpty(evt.ToolInput))
        {
            // Debug mode only. The tool input is capped at 500 characters so a large payload
            // cannot blow up the banner's height.
            content.Children.Add(new Border
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F8F8FC")),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(0, 4, 0, 0),
                Child = new TextBlock
                {
                    Text = evt.ToolInput.Length > 500 ? evt.ToolInput[..500] + "…" : evt.ToolInput,
                    FontSize = 10,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7C7F93")),
                    FontFamily = new FontFamily("Consolas"),
                    TextWrapping = TextWrapping.Wrap,
                },
            });
        }

        // 파일 경로 표시
        if (!string.IsNullOrEmpty(evt.FilePath))
        {
            // 파일 경로 + 빠른 액션 (채팅 인라인)
            var fileRow = new Border
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F8FAFC")),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(0, 4, 0, 0),
            };
            // The row shows a file glyph, the path in monospace, and the quick-action buttons
            // after them.
            var fileStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            fileStack.Children.Add(new TextBlock
            {
                Text = "\uE8B7", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 10,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9CA3AF")),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0),
            });
            fileStack.Children.Add(new TextBlock
            {
                Text = evt.FilePath, FontSize = 10.5,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6B7280")),
                FontFamily = new FontFamily("Consolas"),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            // 빠른 액션 버튼: 프리뷰, 열기, 폴더, 복사
            var actionBtnStack = BuildFileQuickActions(evt.FilePath);
            // The button row is built separately for each banner, so each button's click handler
            // captures this banner's path.
            fileStack.Children.Add(actionBtnStack);

            fileRow.Child = fileStack;
            content.Children.Add(fileRow);
        }

        // The banner's content is assigned before the click handlers are wired and before the
        // fade-in starts.
        banner.Child = content;

        // StepDone이 Total_Stats인 경우: 클릭으로 분석창 열기
        if (isTotalStats)
        {
            banner.Cursor = System.Windows.Input.Cursors.Hand;
            banner.ToolTip = "클릭하여 병목 분석 보기";
            // This uses MouseLeftButtonUp, unlike the expand toggle, which uses
            // MouseLeftButtonDown. The null-conditional calls leave the click with no further
            // effect if _analyzerWindow is still null after OpenWorkflowAnalyzerIfEnabled.
            banner.MouseLeftButtonUp += (_, _) =>
            {
                OpenWorkflowAnalyzerIfEnabled();
                _analyzerWindow?.SwitchToBottleneckTab();
                _analyzerWindow?.Activate();
            };
        }
        // Opacity starts at 0 and is animated to 1 over 200 ms, so each new banner fades in. The
        // banner is added to the panel after the animation starts.
        banner.Opacity = 0;

        // 간단한 페이드인 애니메이션
        var anim = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
        banner.BeginAnimation(UIElement.OpacityProperty, anim);

        // Banners are appended in the order events arrive, below earlier chat content.
        MessagePanel.Children.Add(banner);
    }

    /// <summary>파일 경로 배너용 인라인 빠른 액션 (프리뷰, 열기, 폴더, 복사)</summary>
    private StackPanel BuildFileQuickActions(string filePath)
    {
        // Returns a horizontal row of glyph buttons placed beside the file path. A Preview button
        // is added only for extensions listed in _previewableExtensions.
        var panel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };

        // A single accent brush is shared by every button in this row through the local helper.
        var accentColor = (System.Windows.Media.Color)ColorConverter.ConvertFromString("#3B82F6");
        var accentBrush = new System.Windows.Media.SolidColorBrush(accentColor);

        // 프리뷰 가능 확장자면 프리뷰 버튼 추가
        var ext = System.IO.Path.GetExtension(filePath).ToLowerInvariant();
        if (_previewableExtensions.Contains(ext))
            panel.Children.Add(MakeFileActionBtn("\uE8A1", "프리뷰", () => TryShowPreview(filePath)));

        // With UseShellExecute, the file opens in the application Windows associates with its
        // type. Failures are logged as warnings instead of being thrown from the click.
        panel.Children.Add(MakeFileActionBtn("\uE8A7", "열기", () =>
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(filePath) { UseShellExecute = true }); }
            catch (Exception ex) { LogService.Warn($"파일 열기 실패: {ex.Message}"); }
        }));

        panel.Children.Add(MakeFileActionBtn("\uED25", "폴더", () =>
        {
            // The /select switch opens the containing folder with the file highlighted. The path
            // is quoted so paths containing spaces stay one argument.
            try { System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{filePath}\""); }
            catch (Exception ex) { LogService.Warn($"탐색기 열기 실패: {ex.Message}"); }
        }));

        panel.Children.Add(MakeFileActionBtn("\uE8C8", "복사", () =>
        {
            // Clipboard access can fail when another process holds the clipboard, so errors are
            // caught and logged.
            try { Clipboard.SetText(filePath); }
            catch (Exception ex) { LogService.Warn($"경로 복사 실패: {ex.Message}"); }
        }));

        return panel;

        // ── Local Helpers ─────────────────────────────────────────────────
        Button MakeFileActionBtn(string glyph, string tip, Action action)
        {
            var btn = new Button
            {
                Content = new TextBlock
                {
                    Text = glyph,
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 10,
                    Foreground = accentBrush,
                },
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                ToolTip = tip,
                Cursor = System.Windows.Input.Cursors.Hand,
                Padding = new Thickness(4, 2, 4, 2),
                Margin = new Thickness(2, 0, 0, 0),
            };
            // The action runs synchronously on the UI thread when the button is clicked.
            btn.Click += (_, _) => action();
            return btn;
        }
    }

}
