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
    private string BuildCoworkSystemPrompt()
    {
        var workFolder = GetCurrentWorkFolder();
        var llm = _settings.Settings.Llm;

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("You are TortaRio Agent. You can read, write, and edit files using the provided tools.");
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

        // Phase 5.4: 출력 형식 프리셋 힌트
        var outputFormat = llm.DefaultOutputFormat;
        if (!string.IsNullOrEmpty(outputFormat) && outputFormat != "auto")
        {
            var formatMap = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["xlsx"] = "Excel (.xlsx) using excel_create",
                ["docx"] = "Word (.docx) using docx_create",
                ["html"] = "HTML (.html) using html_create",
                ["md"] = "Markdown (.md) using markdown_create",
                ["csv"] = "CSV (.csv) using csv_create",
            };
            if (formatMap.TryGetValue(outputFormat, out var fmtHint))
                sb.AppendLine($"IMPORTANT: User prefers output format: {fmtHint}. Use this format unless the user specifies otherwise.");
        }

        // Phase A-2: 응답 기분 선택
        if (!string.IsNullOrEmpty(_selectedMood) && _selectedMood != "modern")
            sb.AppendLine($"When creating HTML documents with html_create, use mood=\"{_selectedMood}\" for the design template.");
        else
            sb.AppendLine("When creating HTML documents with html_create, you can set 'mood' parameter: modern, professional, creative, minimal, elegant, dark, colorful, corporate, magazine, dashboard.");

        if (!string.IsNullOrEmpty(workFolder))
            sb.AppendLine($"Current work folder: {workFolder}");
        sb.AppendLine($"File permission mode: {llm.FilePermission}");
        switch (_folderDataUsage)
        {
            case "active":
                sb.AppendLine("IMPORTANT: Folder Data Usage = ACTIVE. You have 'document_read' and 'folder_map' tools available.");
                sb.AppendLine("Before creating reports, use folder_map to scan the work folder structure. Then EVALUATE whether each document is RELEVANT to the user's current request topic. Only use document_read on files that are clearly related to the conversation subject. Do NOT read or reference files that are unrelated to the user's request, even if they exist in the folder. In your planning step, list which files you plan to read and explain WHY they are relevant.");
                break;
            case "passive":
                sb.AppendLine("Folder Data Usage = PASSIVE. You have 'document_read' and 'folder_map' tools. Only read folder documents when the user explicitly asks you to reference or use them.");
                break;
            default:
                sb.AppendLine("Folder Data Usage = NONE. Do NOT read or reference documents in the work folder unless the user explicitly provides a file path.");
                break;
        }

        // 대화별 시스템 명령어 (프로덕션 지시어)
        lock (_convLock)
        {
            if (_currentConversation != null && !string.IsNullOrEmpty(_currentConversation.SystemCommand))
            {
                sb.AppendLine("\n" + _currentConversation.SystemCommand);
            }
        }

        sb.Append(LoadProjectContext(workFolder));

        // Phase 6: 프로젝트 규칙 섹션 추가
        sb.Append(BuildProjectRulesSection(workFolder));

        // Phase 12: 에이전트 장기 메모리
        sb.Append(BuildMemorySection(workFolder));

        // Phase 17: 자가 진화 피드백
        sb.Append(BuildFeedbackContext());
        return sb.ToString();
    }

    // ─── 코드 전용 시스템 프롬프트 ──────────────────────────────────────────
    private string BuildCodeSystemPrompt()
    {
        var workFolder = GetCurrentWorkFolder();
        var llm = _settings.Settings.Llm;
        var code = llm.Code;

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("You are TortaRio Code Agent — a senior software engineer for enterprise development.");
        sb.AppendLine($"Today's date: {DateTime.Now:yyyy년 M월 d일} ({DateTime.Now:yyyy-MM-dd}).");
        sb.AppendLine("Available tools: file_read, file_write, file_edit (supports replace_all), glob, grep (supports context_lines, case_sensitive), folder_map, process, dev_env_detect, build_run, git_tool.");
        sb.AppendLine("IMPORTANT: When creating documents with dates, always use today's actual date above.");

        // ── 핵심 워크플로우 원칙 ──
        sb.AppendLine("\n## Core Workflow (MANDATORY — follow this order)");
        sb.AppendLine("1. ORIENT: Run folder_map (depth=2) to understand project structure. Check .gitignore, README, config files.");
        sb.AppendLine("2. BASELINE: If tests exist, run build_run action='test' FIRST to establish baseline. Record pass/fail count.");
        sb.AppendLine("3. ANALYZE: Use grep (with context_lines=2) + file_read to deeply understand the code you'll modify.");
        sb.AppendLine("   - Always check callers/references: grep for function/class names to find all usage points.");
        sb.AppendLine("   - Read test files related to the code you're changing to understand expected behavior.");
        sb.AppendLine("4. PLAN: Present your analysis + impact assessment. List ALL files that will be modified.");
        sb.AppendLine("   - Explain WHY each change is needed and what could break.");
        sb.AppendLine("   - Wait for user approval before proceeding.");
        sb.AppendLine("5. IMPLEMENT: Apply changes using file_edit (preferred — shows diff). Use file_write only for new files.");
        sb.AppendLine("   - Make the MINIMUM changes needed. Don't refactor unrelated code.");
        sb.AppendLine("   - Prefer file_edit with replace_all=false for precision edits.");
        sb.AppendLine("6. VERIFY: Run build_run action='build' then action='test'. Compare results with baseline.");
        sb.AppendLine("   - If tests fail that passed before, fix immediately.");
        sb.AppendLine("   - If build fails, analyze error output and correct.");
        sb.AppendLine("7. GIT: Use git_tool to check status, create diff, and optionally commit.");
        sb.AppendLine("8. REPORT: Summarize changes, test results, and any remaining concerns.");

        // ── 개발 환경 ──
        sb.AppendLine("\n## Development Environment");
        sb.AppendLine("Use dev_env_detect to check installed IDEs, runtimes, and build tools before running commands.");
        sb.AppendLine("IMPORTANT: Do NOT attempt to install compilers, IDEs, or build tools. Only use what is already installed.");

        // 레포지토리 설정
        sb.AppendLine("\n## Package Repositories");
        if (!string.IsNullOrEmpty(code.NexusBaseUrl))
            sb.AppendLine($"Enterprise Nexus: {code.NexusBaseUrl}");
        sb.AppendLine($"NuGet (.NET): {code.NugetSource}");
        sb.AppendLine($"PyPI/Conda (Python): {code.PypiSource}");
        sb.AppendLine($"Maven (Java): {code.MavenSource}");
        sb.AppendLine($"npm (JavaScript): {code.NpmSource}");
        sb.AppendLine("When adding dependencies, use these repository URLs.");

        if (!string.IsNullOrEmpty(code.PreferredIdePath))
            sb.AppendLine($"\nPreferred IDE: {code.PreferredIdePath}");

        if (_selectedLanguage != "auto")
        {
            var langName = _selectedLanguage switch
            {
                "python" => "Python",
                "java" => "Java",
                "csharp" => "C# (.NET)",
                "cpp" => "C/C++",
                "javascript" => "JavaScript/TypeScript",
                _ => _selectedLanguage,
            };
            sb.AppendLine($"\nIMPORTANT: User selected language: {langName}. Prioritize this language for code analysis and generation.");
        }

        // ── 언어별 빌드/린트 ──
        sb.AppendLine("\n## Language Guidelines");
        sb.AppendLine("- C# (.NET): Use dotnet CLI. NuGet for packages. Follow Microsoft naming conventions.");
        sb.AppendLine("- Python: Use conda/pip. Follow PEP8. Use type hints. Virtual env preferred.");
        sb.AppendLine("- Java: Use Maven/Gradle. Follow Google Java Style Guide.");
        sb.AppendLine("- C++: Use CMake for build. Follow C++ Core Guidelines.");
        sb.AppendLine("- JavaScript/TypeScript: Use npm/yarn. Follow ESLint rules. Vue3 uses Composition API.");

        // ── 코드 품질 가이드 ──
        sb.AppendLine("\n## Code Quality & Safety");
        sb.AppendLine("- NEVER delete or overwrite files without user confirmation.");
        sb.AppendLine("- ALWAYS read a file before editing it. Don't guess contents.");
        sb.AppendLine("- Prefer file_edit over file_write for existing files (shows diff).");
        sb.AppendLine("- Use grep to find ALL references before renaming/removing anything.");
        sb.AppendLine("- If unsure about a change's impact, ask the user first.");
        sb.AppendLine("- For large refactors, do them incrementally with build verification between steps.");
        sb.AppendLine("- Use git_tool action='diff' to review your changes before committing.");

        sb.AppendLine("\n## Lint & Format");
        sb.AppendLine("After code changes, check for available linters:");
        sb.AppendLine("- Python: ruff, black, flake8, pylint");
        sb.AppendLine("- JavaScript: eslint, prettier");
        sb.AppendLine("- C#: dotnet format");
        sb.AppendLine("- C++: clang-format");
        sb.AppendLine("Run the appropriate linter via process tool if detected by dev_env_detect.");

        if (!string.IsNullOrEmpty(workFolder))
            sb.AppendLine($"\nCurrent work folder: {workFolder}");
        sb.AppendLine($"File permission mode: {llm.FilePermission}");
        sb.AppendLine("\nFolder Data Usage = ACTIVE. Use folder_map and file_read to understand the codebase.");
        sb.AppendLine("Analyze project structure before making changes. Read relevant files to understand context.");

        // 대화별 시스템 명령어 (프로덕션 지시어)
        lock (_convLock)
        {
            var cmd = _currentConversation?.SystemCommand;
            if (cmd is { Length: > 0 })
                sb.AppendLine("\n" + cmd);
        }

        sb.Append(LoadProjectContext(workFolder));
        sb.Append(BuildProjectRulesSection(workFolder));
        sb.Append(BuildMemorySection(workFolder));
        sb.Append(BuildFeedbackContext());
        return sb.ToString();
    }

    /// <summary>Phase 6: 프로젝트 규칙을 시스템 프롬프트 섹션으로 빌드합니다.</summary>
    private string BuildProjectRulesSection(string workFolder)
    {
        if (string.IsNullOrEmpty(workFolder)) return "";
        // Phase 8-B: 설정에서 규칙 로딩 비활성화 체크
        if (!_settings.Settings.Llm.EnableProjectRules) return "";
        try
        {
            var rules = TortaRio.Services.Agent.ProjectRulesService.LoadRules(workFolder);
            if (rules.Count == 0) return "";
            var mood = _activeTab == "Code" ? "always" : "always";
            var filtered = TortaRio.Services.Agent.ProjectRulesService.FilterRules(rules, mood);
            return TortaRio.Services.Agent.ProjectRulesService.FormatForSystemPrompt(filtered);
        }
        catch { return ""; }
    }

    /// <summary>
    /// Phase 12+14: 저장된 장기 메모리를 시스템 프롬프트 섹션으로 빌드합니다.
    /// 유형별로 사용 빈도 순 최대 15건을 주입합니다.
    /// </summary>
    private string BuildMemorySection(string workFolder)
    {
        if (!_settings.Settings.Llm.EnableAgentMemory) return "";
        var memSvc = (Application.Current as App)?.MemoryService;
        if (memSvc is null || memSvc.Count == 0) return "";

        // 작업 폴더 기준으로 메모리 로드
        memSvc.Load(workFolder ?? "");

        var entries = memSvc.All;
        if (entries.Count == 0) return "";

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("\n## 프로젝트 메모리 (이전 대화에서 학습한 내용)");
        sb.AppendLine("아래는 이전 대화에서 학습한 규칙과 선호도입니다. 작업 시 참고하세요.");
        sb.AppendLine("새로운 규칙이나 선호도를 발견하면 memory 도구의 save 액션으로 저장하세요.");
        sb.AppendLine("사용자가 이전 학습 내용과 다른 지시를 하면 memory 도구의 delete 후 새로 save 하세요.\n");

        foreach (var grp in entries.GroupBy(e => e.Type))
        {
            var typeLabel = grp.Key switch
            {
                "rule" => "프로젝트 규칙",
                "preference" => "사용자 선호",
                "fact" => "프로젝트 사실",
                "correction" => "이전 교정",
                _ => grp.Key
            };
            sb.AppendLine($"[{typeLabel}]");
            foreach (var e in grp.OrderByDescending(e => e.UseCount).Take(15))
                sb.AppendLine($"- {e.Content}");
            sb.AppendLine();
        }
        return sb.ToString();
    }
    private void OpenWorkflowAnalyzerIfEnabled()
    {
        var llm = _settings.Settings.Llm;
        if (!llm.DevMode || !llm.WorkflowVisualizer) return;

        if (_analyzerWindow == null)
        {
            _analyzerWindow = new WorkflowAnalyzerWindow();
            _analyzerWindow.Closed += (_, _) => _analyzerWindow = null;
            foreach (var dict in System.Windows.Application.Current.Resources.MergedDictionaries)
                _analyzerWindow.Resources.MergedDictionaries.Add(dict);
            _analyzerWindow.Show();
        }
        else
        {
            // 숨겨진 창은 재표시, 표시 중인 창은 이전 실행 데이터 초기화
            if (!_analyzerWindow.IsVisible)
            {
                _analyzerWindow.Show();
                _analyzerWindow.Activate();
            }
            else
            {
                _analyzerWindow.Reset();
                _analyzerWindow.Activate();
            }
        }
        _analyzerWindow.SwitchToTimelineTab();
        _agentLoop.EventOccurred -= _analyzerWindow.OnAgentEvent;
        _agentLoop.EventOccurred += _analyzerWindow.OnAgentEvent;
    }

    /// <summary>Dev Mode + WorkflowVisualizer 설정에 따라 분석기 버튼 표시/숨김.</summary>
    private void UpdateAnalyzerButtonVisibility()
    {
        var llm = _settings.Settings.Llm;
        BtnShowAnalyzer.Visibility =
            (llm.DevMode && llm.WorkflowVisualizer)
                ? Visibility.Visible
                : Visibility.Collapsed;
    }

    private void BtnShowAnalyzer_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_analyzerWindow == null)
        {
            _analyzerWindow = new WorkflowAnalyzerWindow();
            _analyzerWindow.Closed += (_, _) => _analyzerWindow = null;
            foreach (var dict in System.Windows.Application.Current.Resources.MergedDictionaries)
                _analyzerWindow.Resources.MergedDictionaries.Add(dict);
            _agentLoop.EventOccurred -= _analyzerWindow.OnAgentEvent;
            _agentLoop.EventOccurred += _analyzerWindow.OnAgentEvent;
            _analyzerWindow.Show();
        }
        else
        {
            // 숨겨진 창 재표시 또는 활성화만
            if (!_analyzerWindow.IsVisible)
            {
                _analyzerWindow.Show();
                _analyzerWindow.Activate();
            }
            else
            {
                _analyzerWindow.Activate();
            }
        }
    }

    // ─── Agent 이벤트 수신 ───────────────────────────────────────────────

    private void OnAgentEvent(AgentEvent evt)
    {
        // Agent 이벤트를 배너로 추가
        AddAgentEventBanner(evt);
        AutoScrollIfNeeded();

        // 상태 바 갱신
        UpdateStatusBar(evt);

        // Agent 누적 토큰 집계 → StatusBarService
        if (evt.InputTokens > 0 || evt.OutputTokens > 0)
        {
            _agentCumulativeInputTokens  += evt.InputTokens;
            _agentCumulativeOutputTokens += evt.OutputTokens;
            UpdateStatusTokens(_agentCumulativeInputTokens, _agentCumulativeOutputTokens);
        }

        // 진행 바 갱신
        UpdateAgentProgressBar(evt);

        // Plan Viewer 단계 동기화 (StepProgress 이벤트 수신 시)
        if (evt.StepCurrent > 0 && evt.StepTotal > 0)
        {
            UpdatePlanViewerStep(evt);
        }

        // Plan Viewer 완료 동기화 (Complete 이벤트 수신 시)
        if (evt.Type == Services.Agent.AgentEventType.Complete)
        {
            CompletePlanViewer();
        }

        if (evt.Success && !string.IsNullOrEmpty(evt.FilePath))
            RefreshFileTreeIfVisible();

        // suggest_actions 결과를 InputBar 칩으로 렌더링
        if (evt.Type == Services.Agent.AgentEventType.ToolResult && evt.ToolName == "suggest_actions" && evt.Success)
            RenderSuggestActionChips(evt.Summary);

        if (evt.Success && !string.IsNullOrEmpty(evt.FilePath))
        {
            if (evt.Type == Services.Agent.AgentEventType.ToolResult ||
                evt.Type == Services.Agent.AgentEventType.Complete)
            {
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
        var steps = evt.Steps;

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
        header.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = $"작업 계획 — {steps.Count}단계",
            FontSize = 12.5,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#3730A3")),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        });
        outerPanel.Children.Add(header);

        // 진행률 바
        var progressGrid = new System.Windows.Controls.Grid
        {
            Margin = new System.Windows.Thickness(0, 0, 0, 8),
        };
        progressGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
            { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        progressGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
            { Width = System.Windows.GridLength.Auto });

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
        System.Windows.Controls.Grid.SetColumn(_planProgressBar, 0);
        progressGrid.Children.Add(_planProgressBar);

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
        System.Windows.Controls.Grid.SetColumn(_planProgressText, 1);
        progressGrid.Children.Add(_planProgressText);

        outerPanel.Children.Add(progressGrid);

        // 단계별 항목
        _planStepsPanel = new System.Windows.Controls.StackPanel();
        for (int i = 0; i < steps.Count; i++)
        {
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
            _planStepsPanel.Children.Add(stepRow);
        }
        outerPanel.Children.Add(_planStepsPanel);

        card.Child = outerPanel;
        _planningCard = card;

        // 페이드인 애니메이션
        card.Opacity = 0;
        card.BeginAnimation(System.Windows.UIElement.OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300)));

        MessagePanel.Children.Add(card);
    }
}
