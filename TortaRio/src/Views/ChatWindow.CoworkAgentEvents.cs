/*
 * Builds the agent's system prompt and handles agent events in the chat window.
 * BuildCoworkSystemPrompt joins fixed tool instructions with text chosen from the LLM settings,
 * the selected mood, the folder data usage mode and the current conversation, then appends project
 * context, rules, memory and feedback sections. OnAgentEvent runs once per agent event: it adds a
 * banner, scrolls, updates the status bar, token totals and progress bar, syncs the plan viewer,
 * refreshes the file tree and preview, and renders suggestion chips. AddPlanningCard builds the
 * plan card and keeps its progress bar, percentage text and step panel in fields for later
 * updates. The workflow analyzer window opens from a button that is shown only when both dev mode
 * and the workflow visualizer are enabled.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TortaRio.Handlers;
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.Views.Helpers;
using TortaRio.Services.Agent;
using TortaRio.Themes;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;
using WpfCursors = System.Windows.Input.Cursors;
using WpfButton = System.Windows.Controls.Button;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfSize = System.Windows.Size;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace TortaRio.Views;

public partial class ChatWindow : Window
{
    /// <summary>
    /// Sections are appended in a fixed order: tool and quality instructions, the output format
    /// hint, the mood hint, the work folder and permission mode, the folder usage rule, the
    /// conversation's own command, then whatever the four helper methods return. The result is one
    /// plain string, rebuilt on every call from current settings.
    /// </summary>
    private string BuildCoworkSystemPrompt()
    {
        var workFolder = GetCurrentWorkFolder();
        var llm = _settings.Settings.Llm;

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("You are TortaRio Agent. You can read, write, and edit files using the provided tools.");
        // Writes the current local date three ways (a localized long form, ISO yyyy-MM-dd and the
        // weekday name), so the model has the real date that the later instruction tells it to
        // use.
        sb.AppendLine($"Today's date: {DateTime.Now:yyyy년 M월 d일} ({DateTime.Now:yyyy-MM-dd}, {DateTime.Now:dddd}).");
        sb.AppendLine("Available skills: excel_create (.xlsx), docx_create (.docx), csv_create (.csv), markdown_create (.md), html_create (.html), script_create (.bat/.ps1), document_review (품질 검증), format_convert (포맷 변환).");
        sb.AppendLine("Always explain your plan step by step BEFORE executing tools. After creating files, summarize what was created.");
        sb.AppendLine("IMPORTANT: When creating documents with dates, always use today's actual date above. Never use placeholder or fictional dates.");
        sb.AppendLine("IMPORTANT: When asked to create a document with multiple sections (reports, proposals, analyses, etc.), you MUST:");
        sb.AppendLine("  1. First, plan the document: decide the exact sections (headings), their order, and key points for each section based on the topic.");
        sb.AppendLine("  2. Call document_plan with sections_hint = your planned section titles (comma-separated). Example: sections_hint=\"회사 개요, 사업 현황, 재무 분석, SWOT, 전략 제언, 결론\"");
        sb.AppendLine("     This ensures the document structure matches YOUR plan, not a generic template.");
        sb.AppendLine("  3. Then immediately call html_create (or docx_create/file_write) using the scaffold from document_plan.");
        sb.AppendLine("  4. Write actual detailed content for EVERY section — no skipping, no placeholders, no minimal content.");
        sb.AppendLine("  5. Do NOT call html_create directly without document_plan for multi-section documents.");
        sb.AppendLine("\n## Document Quality Review");
        sb.AppendLine("After creating any document (html_create, docx_create, excel_create, etc.), you MUST perform a self-review:");
        sb.AppendLine("1. Use file_read to read the generated file and verify the content is complete");
        sb.AppendLine("2. Check for logical errors: incorrect dates, inconsistent data, missing sections, broken formatting");
        sb.AppendLine("3. Verify all requested topics/sections from the user's original request are covered");
        sb.AppendLine("4. If issues found, fix them using file_write or file_edit, then re-verify");
        sb.AppendLine("5. Report the review result to the user: what was checked and whether corrections were made");
        sb.AppendLine("\n## Format Conversion");
        sb.AppendLine("When the user requests format conversion (e.g., HTML→Word, Excel→CSV, Markdown→HTML):");
        sb.AppendLine("1. Use file_read or document_read to read the source file content");
        sb.AppendLine("2. Create a new file in the target format using the appropriate skill (docx_create, html_create, etc.)");
        sb.AppendLine("3. Preserve the content structure, formatting, and data as closely as possible");

        // 출력 형식 프리셋 힌트
        var outputFormat = llm.DefaultOutputFormat;
        // Empty or "auto" adds no format hint, so the model picks the format itself.
        if (!string.IsNullOrEmpty(outputFormat) && outputFormat != "auto")
        {
            // Lookup ignores case, so "XLSX" and "xlsx" both match.
            var formatMap = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["xlsx"] = "Excel (.xlsx) using excel_create",
                ["docx"] = "Word (.docx) using docx_create",
                ["html"] = "HTML (.html) using html_create",
                ["md"] = "Markdown (.md) using markdown_create",
                ["csv"] = "CSV (.csv) using csv_create",
            };
            // A value missing from the map, such as "pdf", adds nothing to the prompt.
            if (formatMap.TryGetValue(outputFormat, out var fmtHint))
                sb.AppendLine($"IMPORTANT: User prefers output format: {fmtHint}. Use this format unless the user specifies otherwise.");
        }

        // 응답 기분 선택
        if (!string.IsNullOrEmpty(_selectedMood) && _selectedMood != "modern")
            sb.AppendLine($"When creating HTML documents with html_create, use mood=\"{_selectedMood}\" for the design template.");
        else
            sb.AppendLine("When creating HTML documents with html_create, you can set 'mood' parameter: modern, professional, creative, minimal, elegant, dark, colorful, corporate, magazine, dashboard.");

        // An empty work folder leaves out the folder line but is still passed to the helper
        // sections below.
        if (!string.IsNullOrEmpty(workFolder))
            sb.AppendLine($"Current work folder: {workFolder}");
        // The permission mode is written as-is, using the setting's own string form.
        sb.AppendLine($"File permission mode: {llm.FilePermission}");
        // Only "active" and "passive" get their own text; null or any other value falls to the
        // NONE rule.
        switch (_folderDataUsage)
        {
            // Active mode tells the model to scan with folder_map and read only documents relevant
            // to the request.
            case "active":
                sb.AppendLine("IMPORTANT: Folder Data Usage = ACTIVE. You have 'document_read' and 'folder_map' tools available.");
                sb.AppendLine("Before creating reports, use folder_map to scan the work folder structure. Then EVALUATE whether each document is RELEVANT to the user's current request topic. Only use document_read on files that are clearly related to the conversation subject. Do NOT read or reference files that are unrelated to the user's request, even if they exist in the folder. In your planning step, list which files you plan to read and explain WHY they are relevant.");
                break;
            case "passive":
                sb.AppendLine("Folder Data Usage = PASSIVE. You have 'document_read' and 'folder_map' tools. Only read folder documents when the user explicitly asks you to reference or use them.");
                break;
            // Default also covers an unset value, so the prompt always carries exactly one folder
            // usage rule.
            default:
                sb.AppendLine("Folder Data Usage = NONE. Do NOT read or reference documents in the work folder unless the user explicitly provides a file path.");
                break;
        }

        // 대화별 시스템 명령어 (프로덕션 지시어)
        lock (_convLock)
        {
            // Read inside _convLock, so the conversation and its command are taken together while
            // other code holding the same lock cannot swap them.
            if (_currentConversation != null && !string.IsNullOrEmpty(_currentConversation.SystemCommand))
            {
                // The leading newline separates the per-conversation command from the settings
                // text above it.
                sb.AppendLine("\n" + _currentConversation.SystemCommand);
            }
        }

        // Each helper returns text that is appended directly, so helpers that have nothing to add
        // can return an empty string.
        sb.Append(LoadProjectContext(workFolder));

        // 프로젝트 규칙 섹션 추가
        sb.Append(BuildProjectRulesSection(workFolder));

        // 에이전트 장기 메모리
        sb.Append(BuildMemorySection(workFolder));

        // 자가 진화 피드백
        sb.Append(BuildFeedbackContext());
        // The returned string reflects the state at call time; later setting changes need a new
        // call.
        return sb.ToString();
    }


    /// <summary>Dev Mode + WorkflowVisualizer 설정에 따라 분석기 버튼 표시/숨김.</summary>
    private void UpdateAnalyzerButtonVisibility()
    {
        // Both DevMode and WorkflowVisualizer must be true; Collapsed also removes the button from
        // layout.
        var llm = _settings.Settings.Llm;
        BtnShowAnalyzer.Visibility =
            (llm.DevMode && llm.WorkflowVisualizer)
                ? Visibility.Visible
                : Visibility.Collapsed;
    }

    /// <summary>
    /// Keeps at most one analyzer window per chat window, reusing it until it is closed.
    /// </summary>
    private void BtnShowAnalyzer_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A null field means no window was opened yet or the last one was closed.
        if (_analyzerWindow == null)
        {
            // A new window starts without the app's merged theme dictionaries, so they are copied
            // in below.
            _analyzerWindow = new WorkflowAnalyzerWindow();
            // Clearing the field on close makes the next click create a fresh window.
            _analyzerWindow.Closed += (_, _) => _analyzerWindow = null;
            // Adds each application-level merged dictionary so themed resources resolve in the new
            // window.
            foreach (var dict in System.Windows.Application.Current.Resources.MergedDictionaries)
                _analyzerWindow.Resources.MergedDictionaries.Add(dict);
            // Removing before adding keeps the handler from being attached twice to the agent
            // loop's event.
            _agentLoop.EventOccurred -= _analyzerWindow.OnAgentEvent;
            _agentLoop.EventOccurred += _analyzerWindow.OnAgentEvent;
            _analyzerWindow.Show();
        }
        else
        {
            // 숨겨진 창 재표시 또는 활성화만
            if (!_analyzerWindow.IsVisible)
            {
                // A hidden window is shown again and then brought to the front.
                _analyzerWindow.Show();
                _analyzerWindow.Activate();
            }
            else
            {
                // An already visible window is only activated.
                _analyzerWindow.Activate();
            }
        }
    }

    // ─── Agent 이벤트 수신 ───────────────────────────────────────────────

    private void OnAgentEvent(AgentEvent evt)
    {
        // Agent 이벤트를 배너로 추가
        AddAgentEventBanner(evt);
        // Scrolls after the banner is added so the new banner can be brought into view.
        AutoScrollIfNeeded();

        // 상태 바 갱신
        UpdateStatusBar(evt);

        // Agent 누적 토큰 집계 → StatusBarService
        if (evt.InputTokens > 0 || evt.OutputTokens > 0)
        {
            // Totals accumulate across events; for example 100 input tokens then 50 gives 150, and
            // events with zero tokens leave them unchanged.
            _agentCumulativeInputTokens  += evt.InputTokens;
            _agentCumulativeOutputTokens += evt.OutputTokens;
            UpdateStatusTokens(_agentCumulativeInputTokens, _agentCumulativeOutputTokens);
        }

        // 진행 바 갱신
        UpdateAgentProgressBar(evt);

        // Plan Viewer 단계 동기화 (StepProgress 이벤트 수신 시)
        if (evt.StepCurrent > 0 && evt.StepTotal > 0)
        {
            // Runs only when the event carries both a current step and a total above zero.
            UpdatePlanViewerStep(evt);
        }

        // Plan Viewer 완료 동기화 (Complete 이벤트 수신 시)
        if (evt.Type == Services.Agent.AgentEventType.Complete)
        {
            // A Complete event finishes the plan viewer whatever its step fields hold.
            CompletePlanViewer();
        }

        // Any successful event with a file path refreshes the file tree, not only write tools.
        if (evt.Success && !string.IsNullOrEmpty(evt.FilePath))
            RefreshFileTreeIfVisible();

        // suggest_actions 결과를 InputBar 칩으로 렌더링
        if (evt.Type == Services.Agent.AgentEventType.ToolResult && evt.ToolName == "suggest_actions" && evt.Success)
            RenderSuggestActionChips(evt.Summary);

        // Preview handling needs a success and a file path, and then a ToolResult or Complete
        // event.
        if (evt.Success && !string.IsNullOrEmpty(evt.FilePath))
        {
            if (evt.Type == Services.Agent.AgentEventType.ToolResult ||
                evt.Type == Services.Agent.AgentEventType.Complete)
            {
                // The tool must be listed in WriteToolNames and AutoPreview must be exactly
                // "auto"; the string comparison is case-sensitive.
                if (WriteToolNames.Contains(evt.ToolName) &&
                    _settings.Settings.Llm.AutoPreview == "auto")
                {
                    if (PreviewWindow.IsOpen)
                        PreviewWindow.RefreshIfOpen(evt.FilePath);   // 2번째 이후: 열린 창 갱신
                    else
                        TryShowPreview(evt.FilePath);                // 최초 1번만 창 열기
                    if (!PreviewWindow.IsOpen)
                        TryShowPreview(evt.FilePath);
                }
            }
        }
    }

    // ─── Read-Only 계획 카드 UI ─────────────────────────────────────────────
    /// <summary>계획 단계 목록을 진행률 바와 함께 카드로 표시합니다.</summary>
    private void AddPlanningCard(Services.Agent.AgentEvent evt)
    {
        // The step count sets the header text, the progress bar maximum and the number of rows.
        var steps = evt.Steps;

        // Light blue card aligned left, with a larger right margin and a 560 pixel width cap.
        var card = new System.Windows.Controls.Border
        {
            Background = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F0F4FF")),
            CornerRadius = new System.Windows.CornerRadius(10),
            Padding = new System.Windows.Thickness(14, 10, 14, 10),
            Margin = new System.Windows.Thickness(40, 4, 80, 4),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            MaxWidth = 560,
        };

        var outerPanel = new System.Windows.Controls.StackPanel();

        // 헤더
        var header = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new System.Windows.Thickness(0, 0, 0, 6),
        };
        // The icon glyph comes from the Segoe MDL2 Assets font.
        header.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "\uE9D5",
            FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            FontSize = 13,
            Foreground = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#4B5EFC")),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 0, 6, 0),
        });
        // Header shows the number of planned steps.
        header.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = $"작업 계획 — {steps.Count}단계",
            FontSize = 12.5,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#3730A3")),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        });
        // Header sits above the progress row inside the vertical panel.
        outerPanel.Children.Add(header);

        // 진행률 바
        var progressGrid = new System.Windows.Controls.Grid
        {
            Margin = new System.Windows.Thickness(0, 0, 0, 8),
        };
        // The star column lets the bar fill the remaining width.
        progressGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
            { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        // The auto column sizes to the percentage text.
        progressGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
            { Width = System.Windows.GridLength.Auto });

        // Range runs from 0 to the number of steps; with zero steps both ends are 0.
        _planProgressBar = new System.Windows.Controls.ProgressBar
        {
            Minimum = 0,
            Maximum = steps.Count,
            Value = 0,
            Height = 4,
            Foreground = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#4B5EFC")),
            Background = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#D0D5FF")),
            BorderThickness = new System.Windows.Thickness(0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        // Bar goes in the wide first column.
        System.Windows.Controls.Grid.SetColumn(_planProgressBar, 0);
        progressGrid.Children.Add(_planProgressBar);

        // Kept in a field alongside the bar; it starts at "0%".
        _planProgressText = new System.Windows.Controls.TextBlock
        {
            Text = "0%",
            FontSize = 10.5,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#4B5EFC")),
            Margin = new System.Windows.Thickness(8, 0, 0, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        // Text goes in the auto-sized second column.
        System.Windows.Controls.Grid.SetColumn(_planProgressText, 1);
        progressGrid.Children.Add(_planProgressText);

        outerPanel.Children.Add(progressGrid);

        // 단계별 항목
        _planStepsPanel = new System.Windows.Controls.StackPanel();
        // Builds one row per step, in plan order.
        for (int i = 0; i < steps.Count; i++)
        {
            // Tag holds the zero-based step index so a row can be matched to its step.
            var stepRow = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new System.Windows.Thickness(0, 1, 0, 1),
                Tag = i,
            };
            // 상태 아이콘 (대기 중 = ○)
            stepRow.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "○",
                FontSize = 11,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#9CA3AF")),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 0, 6, 0),
                Tag = "status",
            });
            // Step text is numbered from one: index 0 shows as "1. " followed by the step.
            stepRow.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = $"{i + 1}. {steps[i]}",
                FontSize = 11.5,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#4B5563")),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                MaxWidth = 480,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            });
            // Rows are added in index order, so a child's position equals its Tag.
            _planStepsPanel.Children.Add(stepRow);
        }
        // The step panel goes below the progress row.
        outerPanel.Children.Add(_planStepsPanel);

        card.Child = outerPanel;
        // Each call overwrites _planningCard and the other plan fields, so updates go to the
        // newest card.
        _planningCard = card;

        // 페이드인 애니메이션
        card.Opacity = 0;
        // Fades the card from transparent to opaque over 300 milliseconds.
        card.BeginAnimation(System.Windows.UIElement.OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300)));

        // Appended at the end of the message list, after any existing messages.
        MessagePanel.Children.Add(card);
    }
}
