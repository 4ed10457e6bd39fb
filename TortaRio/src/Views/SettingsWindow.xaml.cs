/*
 * Builds and rearranges parts of the settings window that the XAML does not lay out by itself. The
 * constructor binds the window to a SettingsViewModel and forwards its theme-preview and
 * save-completed events to the caller's preview callback and to closing the window. The agent
 * blocking section is detached from its XAML parent and re-parented under AgentEtcContent. A fixed
 * table of agent tools is turned into folding category cards appended to the same panel, followed
 * by the skill list. Folding sections keep no expanded flag; the content panel's Visibility is the
 * state, and each click flips it together with the arrow's rotation.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using TortaRio.Services;
using TortaRio.Services.Agent;
using TortaRio.ViewModels;
using Microsoft.Win32;

namespace TortaRio.Views;

public partial class SettingsWindow : Window
{
    private readonly SettingsViewModel _vm;
    /// <summary>
    /// Receives the theme key that the view model holds when it raises ThemePreviewRequested.
    /// </summary>
    private readonly Action<string>? _previewCallback;
    private readonly Action? _revertCallback;
    private bool _saved;
    private bool _notifyMoved;
    private bool _toolCardsLoaded;

    /// <summary>설정 화면 비밀번호.</summary>
    private const string SettingsPassword = "<settings-password>";
    /// <summary>
    /// Null whenever the running Application is not an App instance.
    /// </summary>
    private static App? CurrentApp => System.Windows.Application.Current as App;

    /// <summary>핫키 전파 제어 콜백 — 설정창 열릴 때 true, 닫힐 때 false.</summary>
    public Action<bool>? SuspendHotkeyCallback { get; set; }

    // 비활성화된 도구 목록
    private HashSet<string> _disabledTools = new(StringComparer.OrdinalIgnoreCase);


    /// <summary>에이전트 차단 정책을 도구/스킬 탭에서 분리해 "기타" 섹션으로 이동합니다.</summary>
    private void MoveBlockSectionToEtc()
    {
        // Either named element can be absent from the loaded XAML, in which case nothing moves.
        if (AgentBlockSection == null || AgentEtcContent == null) return;

        // Only a Panel parent can be detached through Children.Remove; under any other kind of
        // parent the section stays where it is.
        var parent = AgentBlockSection.Parent as System.Windows.Controls.Panel;
        if (parent != null)
        {
            // A WPF element may have only one logical parent, so it must be removed before the Add
            // below or the Add throws.
            parent.Children.Remove(AgentBlockSection);
            // Adds a 16-unit bottom gap so the moved section is separated from whatever is
            // appended after it in the etc panel.
            AgentBlockSection.Margin = new Thickness(0, 0, 0, 16);
            // Appended at the end, so its position relative to the tool registry cards depends on
            // which of this method and BuildToolRegistryPanel runs first.
            AgentEtcContent.Children.Add(AgentBlockSection);
        }
    }

    // ── 접이식 설정 섹션 헬퍼 ──────────────────────────────────────────────

    /// <summary>접이식 섹션 생성. 헤더 클릭 시 콘텐츠 표시/숨김 전환.</summary>
    private Border CreateCollapsibleSection(string title, UIElement content, bool expanded = true)
    {
        // Kept in a variable so MouseLeave can restore exactly this brush after the hover colour.
        var headerColor = ThemeResourceHelper.HexBrush("#AAAACC");

        // 콘텐츠 패널
        var contentPanel = new StackPanel
        {
            Visibility   = expanded ? Visibility.Visible : Visibility.Collapsed,
        };
        // Wrapping content in its own panel lets the toggle hide it without changing the content's
        // own Visibility.
        contentPanel.Children.Add(content);

        // 화살표 + 제목 헤더
        var arrow = new TextBlock
        {
            Text       = "\uE70D", // ChevronDown
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize   = 9,
            Foreground = headerColor,
            VerticalAlignment = VerticalAlignment.Center,
            Margin     = new Thickness(0, 0, 6, 0),
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform(expanded ? 90 : 0),
        };

        // Captured by the hover handlers below, which recolour only the title and leave the arrow
        // unchanged.
        var titleBlock = new TextBlock
        {
            Text       = title,
            FontSize   = 10.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = headerColor,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // Arrow and title sit side by side, so the whole row acts as the click target.
        var headerPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
        };
        headerPanel.Children.Add(arrow);
        headerPanel.Children.Add(titleBlock);

        // A Transparent background rather than none makes the padded gaps around the text
        // hit-testable, so clicks anywhere in the header register.
        var headerBorder = new Border
        {
            Background = System.Windows.Media.Brushes.Transparent,
            Cursor     = Cursors.Hand,
            Padding    = new Thickness(2, 10, 2, 6),
        };
        headerBorder.Child = headerPanel;

        // 클릭 시 토글
        headerBorder.MouseLeftButtonUp += (s, e) =>
        {
            // Visibility is the only expansion state: with expanded true the panel starts Visible
            // and the arrow at 90 degrees, and the first click collapses it and rotates the arrow
            // back to 0.
            bool isExpanded = contentPanel.Visibility == Visibility.Visible;
            contentPanel.Visibility = isExpanded ? Visibility.Collapsed : Visibility.Visible;
            // A new RotateTransform is assigned instead of animating the old one, so the arrow
            // snaps between 0 and 90 degrees.
            arrow.RenderTransform = new RotateTransform(isExpanded ? 0 : 90);
        };

        // 호버 효과
        headerBorder.MouseEnter += (s, _) => titleBlock.Foreground = ThemeResourceHelper.HexBrush("#CCCCEE");
        // Restores the base colour captured at the start, not a theme resource.
        headerBorder.MouseLeave += (s, _) => titleBlock.Foreground = headerColor;

        // 조립
        var wrapper = new StackPanel();
        // Header first, content second, so the content unfolds below the header.
        wrapper.Children.Add(headerBorder);
        wrapper.Children.Add(contentPanel);

        // The outer Border only adds a 2-unit top margin between consecutive sections.
        return new Border
        {
            Child  = wrapper,
            Margin = new Thickness(0, 2, 0, 0),
        };
    }

    /// <summary>TextBox 등 Panel이 아닌 요소를 StackPanel에 감싸서 접이식 섹션 생성.</summary>
    private Border CreateCollapsibleSection(string title, IEnumerable<UIElement> children, bool expanded = true)
    {
        // The sequence is enumerated once into a new StackPanel; an empty sequence still yields a
        // header with an empty body.
        var sp = new StackPanel();
        foreach (var c in children) sp.Children.Add(c);
        // Delegates to the single-element overload, so both overloads share the same header and
        // toggle behaviour.
        return CreateCollapsibleSection(title, sp, expanded);
    }

    // ── 도구 레지스트리 접이식 목록 ──────────────────────────────────────────

    /// <summary>등록된 도구 목록을 카테고리별 접이식 섹션으로 생성.</summary>
    private void BuildToolRegistryPanel()
    {
        // Without the etc panel there is nowhere to place the cards or the skill list, so both are
        // skipped.
        if (AgentEtcContent == null) return;

        // ── 도구 정의 (카테고리 → 도구 목록) ──
        var toolCategories = new (string Category, string Icon, string IconColor, (string Name, string Desc)[] Tools)[]
        {
            ("파일/검색", "\uE8B7", "#F59E0B", new[]
            {
                ("file_read",       "파일 읽기 — 텍스트/바이너리 파일의 내용을 읽습니다"),
                ("file_write",      "파일 쓰기 — 새 파일을 생성하거나 기존 파일을 덮어씁니다"),
                ("file_edit",       "파일 편집 — 줄 번호 기반으로 파일의 특정 부분을 수정합니다"),
                ("glob",            "파일 패턴 검색 — 글로브 패턴으로 파일을 찾습니다 (예: **/*.cs)"),
                ("grep_tool",       "텍스트 검색 — 정규식으로 파일 내용을 검색합니다"),
                ("folder_map",      "폴더 구조 — 프로젝트의 디렉토리 트리를 조회합니다"),
                ("document_read",   "문서 읽기 — PDF, DOCX 등 문서 파일의 텍스트를 추출합니다"),
            }),
            ("프로세스/빌드", "\uE756", "#06B6D4", new[]
            {
                ("process",         "프로세스 실행 — 외부 명령/프로그램을 실행합니다"),
                ("build_run",       "빌드/테스트 — 프로젝트 타입을 감지하여 빌드/테스트를 실행합니다"),
                ("dev_env_detect",  "개발 환경 감지 — IDE, 런타임, 빌드 도구를 자동으로 인식합니다"),
            }),
            ("코드 분석", "\uE943", "#818CF8", new[]
            {
                ("search_codebase", "코드 키워드 검색 — TF-IDF 기반으로 관련 코드를 찾습니다"),
                ("code_review",     "AI 코드 리뷰 — Git diff 분석, 파일 정적 검사, PR 요약"),
                ("lsp",             "LSP 인텔리전스 — 정의 이동, 참조 검색, 심볼 목록 (C#/TS/Python)"),
                ("test_loop",       "테스트 루프 — 테스트 생성/실행/분석 자동화"),
                ("git_tool",        "Git 작업 — status, log, diff, commit 등 Git 명령 실행"),
                ("snippet_runner",   "코드 실행 — C#/Python/JavaScript 스니펫 즉시 실행"),
            }),
            ("문서 생성", "\uE8A5", "#34D399", new[]
            {
                ("excel_create",        "Excel 생성 — .xlsx 스프레드시트를 생성합니다"),
                ("docx_create",         "Word 생성 — .docx 문서를 생성합니다"),
                ("csv_create",          "CSV 생성 — CSV 파일을 생성합니다"),
                ("markdown_create",     "마크다운 생성 — .md 파일을 생성합니다"),
                ("html_create",         "HTML 생성 — HTML 파일을 생성합니다"),
                ("chart_create",        "차트 생성 — 데이터 시각화 차트를 생성합니다"),
                ("batch_create",        "배치 생성 — 스크립트 파일을 생성합니다"),
                ("document_review",     "문서 검증 — 문서 품질을 검사합니다"),
                ("format_convert",      "포맷 변환 — 문서 형식을 변환합니다"),
            }),
            ("데이터 처리", "\uE9F5", "#F59E0B", new[]
            {
                ("json_tool",       "JSON 처리 — JSON 파싱, 변환, 검증, 포맷팅"),
                ("regex_tool",      "정규식 — 정규식 테스트, 추출, 치환"),
                ("diff_tool",       "텍스트 비교 — 두 파일/텍스트 비교, 통합 diff 출력"),
                ("base64_tool",     "인코딩 — Base64/URL 인코딩, 디코딩"),
                ("hash_tool",       "해시 계산 — MD5/SHA256 해시 계산 (파일/텍스트)"),
                ("datetime_tool",   "날짜/시간 — 날짜 변환, 타임존, 기간 계산"),
            }),
            ("시스템/환경", "\uE770", "#06B6D4", new[]
            {
                ("clipboard_tool",  "클립보드 — Windows 클립보드 읽기/쓰기 (텍스트/이미지)"),
                ("notify_tool",     "알림 — Windows 시스템 알림 전송"),
                ("env_tool",        "환경변수 — 환경변수 읽기/설정 (프로세스 범위)"),
                ("zip_tool",        "압축 — 파일 압축(zip) / 해제"),
                ("http_tool",       "HTTP — 로컬/사내 HTTP API 호출 (GET/POST)"),
                ("sql_tool",        "SQLite — SQLite DB 쿼리 실행 (로컬 파일)"),
            }),
            ("에이전트", "\uE99A", "#F472B6", new[]
            {
                ("spawn_agent",     "서브에이전트 — 하위 작업을 병렬로 실행하는 서브에이전트를 생성합니다"),
                ("wait_agents",     "에이전트 대기 — 실행 중인 서브에이전트의 결과를 수집합니다"),
                ("memory",          "에이전트 메모리 — 프로젝트 규칙, 선호도를 저장/검색합니다"),
                ("skill_manager",   "스킬 관리 — 스킬 목록 조회, 상세 정보, 재로드"),
                ("project_rules",   "프로젝트 지침 — AX.md 개발 지침을 읽고 씁니다"),
            }),
        };

        // Cards are collected here first and appended to AgentEtcContent together after all
        // categories are built.
        var children = new List<UIElement>();

        // ── 상단 요약 ──
        int totalTools = toolCategories.Sum(c => c.Tools.Length);
        // The count sums every category's array: 7+3+6+9+6+6+5 gives 42. Each TryFindResource
        // falls back to a fixed brush when the theme lacks the key.
        children.Add(new TextBlock
        {
            Text = $"등록된 도구/커넥터 ({totalTools})",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = TryFindResource("PrimaryText") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.White,
            Margin = new Thickness(2, 4, 0, 4),
        });
        // Static explanatory text; the panel only lists tools and offers no control to enable or
        // disable them.
        children.Add(new TextBlock
        {
            Text = "에이전트가 사용할 수 있는 도구 목록입니다. 코워크/코드 탭에서 LLM이 자동으로 호출합니다.",
            FontSize = 11,
            Foreground = TryFindResource("SecondaryText") as System.Windows.Media.Brush ?? ThemeResourceHelper.HexBrush("#9999BB"),
            Margin = new Thickness(2, 0, 0, 10),
            TextWrapping = TextWrapping.Wrap,
        });

        // ── 카테고리별 접이식 섹션 ──
        foreach (var (category, icon, iconColor, tools) in toolCategories)
        {
            // One card per category, in the order of the tool table.
            var sectionBorder = new Border
            {
                Background   = TryFindResource("ItemBackground") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.White,
                CornerRadius = new CornerRadius(10),
                Padding      = new Thickness(14, 10, 14, 10),
                Margin       = new Thickness(0, 0, 0, 6),
            };

            // Holds the header and the folding item list, since a Border takes only one child.
            var innerPanel = new StackPanel();

            // 도구 항목 컨테이너 (접이식 대상)
            var toolItemsPanel = new StackPanel { Visibility = Visibility.Collapsed };

            // 화살표 + 아이콘 + 카테고리 제목 + 개수 헤더
            var arrow = new TextBlock
            {
                Text = "\uE70D",
                FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                FontSize = 9,
                Foreground = TryFindResource("SecondaryText") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new RotateTransform(0),
            };

            // Transparent background so the full header width responds to clicks.
            var catHeader = new Border
            {
                Background = System.Windows.Media.Brushes.Transparent,
                Cursor = Cursors.Hand,
            };
            var catHeaderPanel = new StackPanel { Orientation = Orientation.Horizontal };
            catHeaderPanel.Children.Add(arrow);
            catHeaderPanel.Children.Add(new TextBlock
            {
                Text = icon,
                FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                FontSize = 14,
                Foreground = ThemeResourceHelper.HexBrush(iconColor),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            });
            catHeaderPanel.Children.Add(new TextBlock
            {
                Text = $"{category}  ({tools.Length})",
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = TryFindResource("PrimaryText") as System.Windows.Media.Brush ?? ThemeResourceHelper.HexBrush("#1A1B2E"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            catHeader.Child = catHeaderPanel;

            // Uses MouseLeftButtonDown rather than Up, unlike CreateCollapsibleSection.
            catHeader.MouseLeftButtonDown += (s, e) =>
            {
                // Marking the event handled stops it bubbling to ancestor elements, so an
                // enclosing element does not also react to this click.
                e.Handled = true;
                // Categories start collapsed with the arrow at 0, so the first click expands and
                // rotates it to 90.
                bool expanded = toolItemsPanel.Visibility == Visibility.Visible;
                toolItemsPanel.Visibility = expanded ? Visibility.Collapsed : Visibility.Visible;
                arrow.RenderTransform = new RotateTransform(expanded ? 0 : 90);
            };

            // The header is added before the item list so the items unfold beneath it.
            innerPanel.Children.Add(catHeader);

            // 구분선
            toolItemsPanel.Children.Add(new Border
            {
                Height = 1,
                Background = TryFindResource("BorderColor") as System.Windows.Media.Brush ?? ThemeResourceHelper.HexBrush("#F0F0F4"),
                Margin = new Thickness(0, 6, 0, 4),
            });

            // 도구 항목
            foreach (var (name, desc) in tools)
            {
                // Each tool row gets its own two-column grid; the rows share no column sizing.
                var itemGrid = new Grid { Margin = new Thickness(0, 3, 0, 3) };
                // The Auto column fits the name, and the name's MinWidth of 130 lines up
                // descriptions across rows unless a name is wider.
                itemGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
                // The default star column takes the remaining width, so long descriptions wrap
                // instead of widening the card.
                itemGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());

                // The font family string is a comma-separated fallback list, so the first
                // installed face is used.
                var nameBlock = new TextBlock
                {
                    Text = name,
                    FontSize = 12,
                    FontFamily = new System.Windows.Media.FontFamily("Consolas, Cascadia Code, Segoe UI"),
                    Foreground = TryFindResource("AccentColor") as System.Windows.Media.Brush ?? ThemeResourceHelper.HexBrush("#4B5EFC"),
                    VerticalAlignment = VerticalAlignment.Center,
                    MinWidth = 130,
                    Margin = new Thickness(4, 0, 12, 0),
                };
                // Grid.SetColumn is an attached property and must be set before the row is
                // rendered.
                System.Windows.Controls.Grid.SetColumn(nameBlock, 0);

                var descBlock = new TextBlock
                {
                    Text = desc,
                    FontSize = 11.5,
                    Foreground = TryFindResource("SecondaryText") as System.Windows.Media.Brush ?? ThemeResourceHelper.HexBrush("#6666AA"),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                };
                System.Windows.Controls.Grid.SetColumn(descBlock, 1);

                itemGrid.Children.Add(nameBlock);
                itemGrid.Children.Add(descBlock);
                // Rows land after the separator line added to the same panel above.
                toolItemsPanel.Children.Add(itemGrid);
            }

            // The item list follows the header in the card, so expanding pushes later cards down.
            innerPanel.Children.Add(toolItemsPanel);
            sectionBorder.Child = innerPanel;
            // Inserting at Children.Count in the loop below is the same as appending, so the cards
            // follow whatever the etc panel already holds.
            children.Add(sectionBorder);
        }

        // ── 도구 목록을 기타 섹션에 추가 ──
        foreach (var child in children)
            AgentEtcContent.Children.Insert(AgentEtcContent.Children.Count, child);

        // ── 스킬 목록 섹션 추가 ──
        int childCount = AgentEtcContent.Children.Count;
        // childCount is the etc panel's child count after the cards are appended, passed by
        // reference so BuildSkillListSection can use it and advance it as its insertion position.
        BuildSkillListSection(ref childCount);
    }

    /// <summary>
    /// Fills the Tools tab once with one switch per registered tool. A switch turned off puts the
    /// tool's name in _disabledTools, which saving writes to the settings.
    /// </summary>
    private void LoadToolCards()
    {
        if (_toolCardsLoaded || AgentToolsContent == null) return;
        _disabledTools = new HashSet<string>(_vm.Service.Settings.Llm.DisabledTools, StringComparer.OrdinalIgnoreCase);
        using var registry = ToolRegistry.CreateDefault();
        foreach (var tool in registry.All.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
        {
            var name = tool.Name;
            var chk = new CheckBox
            {
                Content = $"{name} — {tool.Description}",
                IsChecked = !_disabledTools.Contains(name),
                Margin = new Thickness(0, 3, 0, 3),
            };
            chk.SetResourceReference(ForegroundProperty, "PrimaryText");
            chk.Checked += (_, _) => _disabledTools.Remove(name);
            chk.Unchecked += (_, _) => _disabledTools.Add(name);
            AgentToolsContent.Children.Add(chk);
        }
        _toolCardsLoaded = true;
    }

    /// <summary>The AI switch mirrors the state and the AI tab shows only while AI is on, fading in when animate is set.</summary>
    private void ApplyAiEnabledState(bool enabled, bool animate)
    {
        if (AiEnabledToggle != null && AiEnabledToggle.IsChecked != enabled) AiEnabledToggle.IsChecked = enabled;
        if (AgentSettingsTab == null) return;
        AgentSettingsTab.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        if (enabled && animate)
            AgentSettingsTab.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250)));
    }

    /// <summary>The developer options below the developer-mode switch show only while developer mode is on.</summary>
    private void UpdateDevModeContentVisibility()
    {
        if (DevModeContent != null)
            DevModeContent.Visibility = _vm.DevMode ? Visibility.Visible : Visibility.Collapsed;
    }
}
