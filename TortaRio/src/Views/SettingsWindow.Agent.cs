/*
 * Builds parts of the settings window's agent tab in code instead of markup. A reusable helper
 * wraps any element under a clickable header, where a rotating arrow shows whether the content
 * below is visible or collapsed; an overload first gathers a sequence of elements into one stack.
 * BuildToolRegistryPanel turns a fixed table of tool categories into a count header, a short
 * description and one card per category, each with a hidden list of name and description rows. It
 * appends all of these to AgentEtcContent, then passes the resulting end position to the skill
 * list builder. Colours come from window resources when present, with literal fallbacks.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TortaRio.Services;
using TortaRio.Services.Agent;

namespace TortaRio.Views;

public partial class SettingsWindow
{
    // ─── 접이식 섹션 헬퍼 ────────────────────────────────────────────

    /// <summary>클릭으로 펼치기/접기가 가능한 섹션을 생성합니다.</summary>
    private Border CreateCollapsibleSection(string title,
        System.Windows.UIElement content, bool expanded = true)
    {
        // This brush is created once and shared by the arrow and the title; MouseLeave sets the
        // title back to this same instance, undoing the lighter brush that MouseEnter sets.
        var headerColor = new SolidColorBrush(
            (Color)ColorConverter.ConvertFromString("#AAAACC"));

        // outerStack ends up with two children, the header first and the content panel below it.
        var outerStack = new StackPanel();

        // The initial visibility and the arrow's starting angle both come from expanded, so they
        // agree from the start: true gives Visible and 90 degrees, false gives Collapsed and 0
        // degrees.
        var contentPanel = new StackPanel
        {
            Visibility = expanded ? Visibility.Visible : Visibility.Collapsed
        };
        if (content is Panel panel)
            contentPanel.Children.Add(panel);
        else
            contentPanel.Children.Add(content);

        // ▶ 화살표
        var arrow = new TextBlock
        {
            Text = "\uE70D",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 9,
            Foreground = headerColor,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform(expanded ? 90 : 0)
        };

        var titleBlock = new TextBlock
        {
            Text = title,
            FontSize = 10.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = headerColor,
            VerticalAlignment = VerticalAlignment.Center
        };

        // The arrow is added before the title, so it sits to the left of the text in the
        // horizontal row.
        var headerRow = new StackPanel { Orientation = Orientation.Horizontal };
        headerRow.Children.Add(arrow);
        headerRow.Children.Add(titleBlock);

        // A Transparent background, unlike no background, makes the whole padded area
        // hit-testable, so clicks in the gaps around the texts still reach the handler.
        var header = new Border
        {
            Background = Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.Hand,
            Padding = new Thickness(2, 10, 2, 6),
            Child = headerRow
        };

        // The toggle reads the panel's current visibility instead of a captured flag, so the panel
        // is the only place the state lives; each release of the left button flips it and sets the
        // arrow to the matching angle.
        header.MouseLeftButtonUp += (s, e) =>
        {
            var showing = contentPanel.Visibility == Visibility.Visible;
            contentPanel.Visibility = showing ? Visibility.Collapsed : Visibility.Visible;
            // RenderTransformOrigin of (0.5, 0.5) makes the new rotation turn the arrow about its
            // own centre rather than its top-left corner.
            arrow.RenderTransform = new RotateTransform(showing ? 0 : 90);
        };

        // 호버 시 제목 밝게
        header.MouseEnter += (s, _) => titleBlock.Foreground = new SolidColorBrush(
            (Color)ColorConverter.ConvertFromString("#CCCCEE"));
        header.MouseLeave += (s, _) => titleBlock.Foreground = headerColor;

        outerStack.Children.Add(header);
        outerStack.Children.Add(contentPanel);

        // The outer Border adds a 2-unit top margin between sections placed one after another;
        // callers receive this Border, not the inner stack.
        return new Border { Child = outerStack, Margin = new Thickness(0, 2, 0, 0) };
    }

    /// <summary>
    /// Each element of the sequence is added in order to a new StackPanel, which goes to the
    /// single-element overload with the same title and flag; an empty sequence gives a header over
    /// an empty body.
    /// </summary>
    private Border CreateCollapsibleSection(string title,
        IEnumerable<System.Windows.UIElement> children, bool expanded = true)
    {
        var panel = new StackPanel();
        foreach (var child in children) panel.Children.Add(child);
        return CreateCollapsibleSection(title, panel, expanded);
    }

    // ─── 도구/커넥터 레지스트리 카드 UI ──────────────────────────

    /// <summary>모든 도구/커넥터를 카테고리별 카드로 표시합니다.</summary>
    private void BuildToolRegistryPanel()
    {
        // When the target panel is null the method returns before building anything, so neither
        // the tool cards nor the skill section are added.
        if (AgentEtcContent == null) return;

        // 도구/커넥터 통합 목록
        var tools = new (string Category, string Icon, string Color, (string Name, string Desc)[] Items)[]
        {
            ("파일/검색", "\uE8B7", "#F59E0B", new[] {
                ("file_read", "파일 읽기 — 텍스트/바이너리 파일의 내용을 읽습니다"),
                ("file_write", "파일 쓰기 — 새 파일을 생성하거나 기존 파일을 덮어씁니다"),
                ("file_edit", "파일 편집 — 줄 번호 기반으로 파일의 특정 부분을 수정합니다"),
                ("glob", "파일 패턴 검색 — 글로브 패턴으로 파일을 찾습니다 (예: **/*.cs)"),
                ("grep_tool", "텍스트 검색 — 정규식으로 파일 내용을 검색합니다"),
                ("folder_map", "폴더 구조 — 프로젝트의 디렉토리 트리를 조회합니다"),
                ("document_read", "문서 읽기 — PDF, DOCX 등 문서 파일의 텍스트를 추출합니다"),
            }),
            ("프로세스/빌드", "\uE756", "#06B6D4", new[] {
                ("process", "프로세스 실행 — 외부 명령/프로그램을 실행합니다"),
                ("build_run", "빌드/테스트 — 프로젝트 타입을 감지하여 빌드/테스트를 실행합니다"),
                ("dev_env_detect", "개발 환경 감지 — IDE, 런타임, 빌드 도구를 자동으로 인식합니다"),
            }),
            ("코드 분석", "\uE943", "#818CF8", new[] {
                ("search_codebase", "코드 키워드 검색 — TF-IDF 기반으로 관련 코드를 찾습니다"),
                ("code_review", "AI 코드 리뷰 — Git diff 분석, 파일 정적 검사, PR 요약"),
                ("lsp", "LSP 인텔리전스 — 정의 이동, 참조 검색, 심볼 목록 (C#/TS/Python)"),
                ("test_loop", "테스트 루프 — 테스트 생성/실행/분석 자동화"),
                ("git_tool", "Git 작업 — status, log, diff, commit 등 Git 명령 실행"),
                ("snippet_runner", "코드 실행 — C#/Python/JavaScript 스니펫 즉시 실행"),
            }),
            ("문서 생성", "\uE8A5", "#34D399", new[] {
                ("excel_create", "Excel 생성 — .xlsx 스프레드시트를 생성합니다"),
                ("docx_create", "Word 생성 — .docx 문서를 생성합니다"),
                ("csv_create", "CSV 생성 — CSV 파일을 생성합니다"),
                ("markdown_create", "마크다운 생성 — .md 파일을 생성합니다"),
                ("html_create", "HTML 생성 — HTML 파일을 생성합니다"),
                ("chart_create", "차트 생성 — 데이터 시각화 차트를 생성합니다"),
                ("batch_create", "배치 생성 — 스크립트 파일을 생성합니다"),
                ("document_review", "문서 검증 — 문서 품질을 검사합니다"),
                ("format_convert", "포맷 변환 — 문서 형식을 변환합니다"),
            }),
            ("데이터 처리", "\uE9F5", "#F59E0B", new[] {
                ("json_tool", "JSON 처리 — JSON 파싱, 변환, 검증, 포맷팅"),
                ("regex_tool", "정규식 — 정규식 테스트, 추출, 치환"),
                ("diff_tool", "텍스트 비교 — 두 파일/텍스트 비교, 통합 diff 출력"),
                ("base64_tool", "인코딩 — Base64/URL 인코딩, 디코딩"),
                ("hash_tool", "해시 계산 — MD5/SHA256 해시 계산 (파일/텍스트)"),
                ("datetime_tool", "날짜/시간 — 날짜 변환, 타임존, 기간 계산"),
            }),
            ("시스템/환경", "\uE770", "#06B6D4", new[] {
                ("clipboard_tool", "클립보드 — Windows 클립보드 읽기/쓰기 (텍스트/이미지)"),
                ("notify_tool", "알림 — Windows 시스템 알림 전송"),
                ("env_tool", "환경변수 — 환경변수 읽기/설정 (프로세스 범위)"),
                ("zip_tool", "압축 — 파일 압축(zip) / 해제"),
                ("http_tool", "HTTP — 로컬/사내 HTTP API 호출 (GET/POST)"),
                ("sql_tool", "SQLite — SQLite DB 쿼리 실행 (로컬 파일)"),
            }),
            ("에이전트", "\uE99A", "#F472B6", new[] {
                ("spawn_agent", "서브에이전트 — 하위 작업을 병렬로 실행하는 서브에이전트를 생성합니다"),
                ("wait_agents", "에이전트 대기 — 실행 중인 서브에이전트의 결과를 수집합니다"),
                ("memory", "에이전트 메모리 — 프로젝트 규칙, 선호도를 저장/검색합니다"),
                ("skill_manager", "스킬 관리 — 스킬 목록 조회, 상세 정보, 재로드"),
                ("project_rules", "프로젝트 지침 — AX.md 개발 지침을 읽고 씁니다"),
            }),
        };

        // 요약 헤더
        var summaryItems = new List<System.Windows.UIElement>();

        // The count is the sum of the item array lengths across the category table: 7 + 3 + 6 + 9
        // + 6 + 6 + 5 gives 42. Adding or removing a tuple updates the header with no other edits.
        var countText = new TextBlock
        {
            Text = $"등록된 도구/커넥터 ({tools.Sum(g => g.Items.Length)})",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = TryFindResource("PrimaryText") as Brush ?? Brushes.White,
            Margin = new Thickness(2, 4, 0, 4),
        };
        // summaryItems collects the header, the description and then the cards in display order;
        // none of them reaches the visual tree until the append loop at the end.
        summaryItems.Add(countText);

        // TryFindResource gives null for a missing key, and the as cast gives null for a resource
        // that is not a Brush; in either case the literal colour is used.
        summaryItems.Add(new TextBlock
        {
            Text = "에이전트가 사용할 수 있는 도구 목록입니다. 코워크/코드 탭에서 LLM이 자동으로 호출합니다.",
            FontSize = 11,
            Foreground = TryFindResource("SecondaryText") as Brush
                ?? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9999BB")),
            Margin = new Thickness(2, 0, 0, 10),
            TextWrapping = TextWrapping.Wrap,
        });

        // One card is built per category, in table order. Unlike the helper's default, each card's
        // item panel starts collapsed and its arrow starts at 0 degrees.
        foreach (var cat in tools)
        {
            var card = new Border
            {
                Background = TryFindResource("ItemBackground") as Brush ?? Brushes.White,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 6),
            };

            var stack = new StackPanel();

            // 접을 수 있는 아이템 컨테이너
            var toolItemsPanel = new StackPanel { Visibility = Visibility.Collapsed };

            // 화살표 + 헤더 (카테고리 + 개수, 클릭으로 접기/펼치기)
            var arrow = new TextBlock
            {
                Text = "\uE70D", FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 9,
                Foreground = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new RotateTransform(0),
            };

            // This header also has a Transparent background so that its whole area takes clicks,
            // even though it sets no cursor padding of its own.
            var headerRow = new Border
            {
                Background = Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            var headerStack = new StackPanel { Orientation = Orientation.Horizontal };
            headerStack.Children.Add(arrow);
            // The glyph and colour come from the category tuple; the colour string must be one
            // ColorConverter can parse, since the result is cast straight to Color.
            headerStack.Children.Add(new TextBlock
            {
                Text = cat.Icon,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 14,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(cat.Color)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            });
            // Two spaces separate the category name from its item count, so the document category
            // reads as its name followed by (9).
            headerStack.Children.Add(new TextBlock
            {
                Text = $"{cat.Category}  ({cat.Items.Length})",
                FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                Foreground = TryFindResource("PrimaryText") as Brush
                    ?? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1A1B2E")),
                VerticalAlignment = VerticalAlignment.Center,
            });

            headerRow.Child = headerStack;
            // Button-down is used here and the event is marked handled, so the routed event stops
            // bubbling to the card and its ancestors; the toggle itself works like the section
            // helper's.
            headerRow.MouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                var showing = toolItemsPanel.Visibility == Visibility.Visible;
                toolItemsPanel.Visibility = showing ? Visibility.Collapsed : Visibility.Visible;
                arrow.RenderTransform = new RotateTransform(showing ? 0 : 90);
            };

            stack.Children.Add(headerRow);

            // 구분선
            toolItemsPanel.Children.Add(new Border
            {
                Height = 1,
                Background = TryFindResource("BorderColor") as Brush
                    ?? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0F0F4")),
                Margin = new Thickness(0, 6, 0, 4),
            });

            // 각 도구 행
            foreach (var (name, desc) in cat.Items)
            {
                // The first column is Auto-sized to fit the name, which is at least 130 wide
                // because of MinWidth; the second column is star-sized by default and takes the
                // remaining width, where the description wraps.
                var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
                row.ColumnDefinitions.Add(new ColumnDefinition());

                // 도구 이름
                var nameText = new TextBlock
                {
                    Text = name,
                    FontSize = 12,
                    FontFamily = new FontFamily("Consolas, Cascadia Code, Segoe UI"),
                    Foreground = TryFindResource("AccentColor") as Brush
                        ?? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4B5EFC")),
                    VerticalAlignment = VerticalAlignment.Center,
                    MinWidth = 130,
                    Margin = new Thickness(4, 0, 12, 0),
                };
                // The name goes in the fixed column 0 so every name in a card lines up on the
                // left.
                Grid.SetColumn(nameText, 0);
                row.Children.Add(nameText);

                // 설명
                var descText = new TextBlock
                {
                    Text = desc,
                    FontSize = 11.5,
                    Foreground = TryFindResource("SecondaryText") as Brush
                        ?? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6666AA")),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                };
                // Placing the description in column 1 lets long text wrap inside the remaining
                // width instead of pushing the row wider.
                Grid.SetColumn(descText, 1);
                row.Children.Add(descText);

                // The divider was added before this loop, so it is the first child of the
                // collapsed panel and shows only when the card is expanded.
                toolItemsPanel.Children.Add(row);
            }

            // The card's stack holds the header above the item panel, so expanding a card pushes
            // the cards below it downward.
            stack.Children.Add(toolItemsPanel);

            card.Child = stack;

            // 카드 리스트에 추가 (나중에 AgentEtcContent에 배치)
            summaryItems.Add(card);
        }

        // AgentEtcContent 맨 아래에 도구 카드 섹션 추가
        foreach (var item in summaryItems)
            AgentEtcContent.Children.Insert(AgentEtcContent.Children.Count, item);

        // 스킬 UI (기타 탭 하단)
        int skillIdx = AgentEtcContent.Children.Count;
        // Inserting at Count appends, so the new items follow whatever AgentEtcContent already
        // held; nothing clears it first, so each call adds another full set. skillIdx is the child
        // count after the cards, passed by reference so the skill section lands below them.
        BuildSkillListSection(ref skillIdx);
    }
}
