/*
 * Builds the footer buttons for the Code subtab and the popup menus that change the log level, the
 * code language and the default output format. It also maps the current conversation's category to
 * an agent name, icon and color. All three menus share FormatMenuPopup and FormatMenuItems. Each
 * one clears the shared rows, adds one clickable Border per option, points the popup at a footer
 * button found by name, and opens it. Picking an option closes the popup, stores the choice, and
 * rebuilds the footer so the button labels show the new value. Footer buttons are registered by
 * name so that the menus can find them again after each rebuild.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using TortaRio.SDK;
using TortaRio.Handlers;
using TortaRio.Models;
using TortaRio.Services;
using Markdig;
using Microsoft.Web.WebView2.Core;

namespace TortaRio.Views;

public partial class ChatWindow : Window
{
    private void BuildCodeBottomBar()
    {
        // The footer is rebuilt every time a menu choice changes, so the old buttons are cleared
        // first; without this, each rebuild would add a second set.
        MoodIconPanel.Children.Clear();
        var t = TryFindResource("SecondaryText") as System.Windows.Media.Brush
                ?? System.Windows.Media.Brushes.Gray;

        // 언어 선택 버튼
        var langLabel = _selectedLanguage switch
        {
            "python" => "🐍 Python",
            "java"   => "☕ Java",
            "csharp" => "🔷 C#",
            "cpp"    => "⚙ C++",
            "javascript" => "🌐 JavaScript",
            _        => "🔧 자동 감지",
        };
        // A null icon makes CreateFolderBarButton add only the label, because the emoji is already
        // part of langLabel. Any unlisted value, including "auto", gets the auto-detect label.
        var langBtn = CreateFolderBarButton(null, langLabel, "개발 언어 선택");
        // Marking the event handled keeps the click from bubbling to handlers on parent elements
        // once the menu has opened.
        langBtn.MouseLeftButtonUp += (_, e) => { e.Handled = true; ShowLanguageMenu(); };
        // RegisterName throws if the name is still bound to the button from an earlier rebuild.
        // The catch unregisters it and registers the new button so that FindName in
        // ShowLanguageMenu finds the button that is on screen. A second failure is ignored, and
        // the popup then keeps its previous target.
        try { RegisterName("BtnLangMenu", langBtn); }
        catch { try { UnregisterName("BtnLangMenu"); RegisterName("BtnLangMenu", langBtn); } catch { } }
        MoodIconPanel.Children.Add(langBtn);

        // Thin vertical divider, 1 pixel wide and 18 high, between the language button and the
        // file button.
        MoodIconPanel.Children.Add(new Border
        {
            Width = 1, Height = 18,
            Background = TryFindResource("SeparatorColor") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray,
            Margin = new Thickness(4, 0, 4, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        });

        // 파일 탐색기 버튼
        var fileBtn = CreateFolderBarButton("\uED25", "파일", "파일 탐색기 열기/닫기", "#D97706");
        // The file button has a hex color, so only its MDL2 icon is tinted and its label keeps the
        // secondary text brush.
        fileBtn.MouseLeftButtonUp += (_, e) => { e.Handled = true; ToggleFileBrowser(); };
        MoodIconPanel.Children.Add(fileBtn);

        // 로그 레벨 버튼 (코드 서브탭에서도 표시)
        AppendLogLevelButton();

        // 코드 서브탭에서는 구분선 표시
        if (FormatMoodSeparator is not null)
            FormatMoodSeparator.Visibility = Visibility.Visible;
    }

    /// <summary>풋터에 로그 레벨 버튼을 추가합니다 (Cowork/Code 공용).</summary>
    private void AppendLogLevelButton()
    {
        // The divider is added here and not by the callers, so the log button always gets its own
        // separator on both the Cowork and Code footers.
        MoodIconPanel.Children.Add(new Border
        {
            Width = 1, Height = 18,
            Background = TryFindResource("SeparatorColor") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray,
            Margin = new Thickness(4, 0, 4, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        });

        // A null setting counts as "simple". The label switch maps "debug" and "detailed" and
        // sends every other string, unknown ones included, to the brief label.
        var logLevel = _settings.Settings.Llm.AgentLogLevel ?? "simple";
        var label = logLevel switch { "debug" => "디버그", "detailed" => "상세", _ => "간략" };
        var logBtn = CreateFolderBarButton("\uE946", label, "실행 이력 상세도", "#059669");
        logBtn.MouseLeftButtonUp += (_, e) => { e.Handled = true; ShowLogLevelMenu(); };
        // The same remove-and-retry registration as the language button; ShowLogLevelMenu looks up
        // this name to anchor its popup.
        try { RegisterName("BtnLogLevelMenu", logBtn); }
        catch { try { UnregisterName("BtnLogLevelMenu"); RegisterName("BtnLogLevelMenu", logBtn); } catch { } }
        MoodIconPanel.Children.Add(logBtn);
    }

    /// <summary>실행 이력 로그 레벨 전환 메뉴를 표시합니다.</summary>
    private void ShowLogLevelMenu()
    {
        // The row panel is shared with the language and format menus, so rows from whichever menu
        // was last open are removed first.
        FormatMenuItems.Children.Clear();
        var textBrush   = TryFindResource("PrimaryText")    as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.White;
        var accentB     = TryFindResource("AccentColor")    as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.CornflowerBlue;
        var subTextB    = TryFindResource("SecondaryText")  as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;

        // Each tuple holds the key stored in settings, the row label and a short description shown
        // in smaller, dimmer text.
        var options = new[]
        {
            ("simple",   "Simple (간략)",  "도구 결과만 한 줄로 표시"),
            ("detailed", "Detailed (상세)", "도구 호출/결과 + 접이식 상세"),
            ("debug",    "Debug (디버그)",  "모든 정보 + 파라미터 표시"),
        };
        // This uses the same null default as AppendLogLevelButton, so the checked row matches the
        // footer label.
        var current = _settings.Settings.Llm.AgentLogLevel ?? "simple";

        foreach (var (key, label, desc) in options)
        {
            // This is an exact string compare. A stored value outside the three keys leaves no row
            // checked, while the footer still shows the brief label.
            bool selected = current == key;
            var item = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            item.Children.Add(CreateCheckIcon(selected, accentB));
            item.Children.Add(new TextBlock
            {
                Text = label, FontSize = 13,
                Foreground = selected ? accentB : textBrush,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            });
            item.Children.Add(new TextBlock
            {
                Text = desc, FontSize = 10,
                Foreground = subTextB,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            });

            var btn = new Border
            {
                Child = item, Padding = new Thickness(12, 8, 12, 8),
                CornerRadius = new System.Windows.CornerRadius(6),
                Background = System.Windows.Media.Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            // If the theme has no hover brush, the fallback is white with alpha 0x18 out of 0xFF,
            // a faint highlight over the dark background.
            var hoverBg = TryFindResource("ItemHoverBackground") as System.Windows.Media.Brush
                          ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x18, 0xFF, 0xFF, 0xFF));
            // The handlers cast the sender back to Border instead of closing over btn, which gives
            // the same result for each row.
            btn.MouseEnter += (s, _) => ((Border)s).Background = hoverBg;
            btn.MouseLeave += (s, _) => ((Border)s).Background = System.Windows.Media.Brushes.Transparent;
            // Since C# 5 each foreach pass has its own key variable, so every row's handler stores
            // its own option.
            btn.MouseLeftButtonUp += (_, _) =>
            {
                // The setting is saved right away. The popup then closes, and the footer for the
                // active tab is rebuilt so the button shows the new level. On any other tab only
                // the setting changes.
                _settings.Settings.Llm.AgentLogLevel = key;
                _settings.Save();
                FormatMenuPopup.IsOpen = false;
                if (_activeTab == "Cowork") BuildBottomBar();
                else if (_activeTab == "Code") BuildCodeBottomBar();
            };
            FormatMenuItems.Children.Add(btn);
        }

        // If the lookup fails or finds nothing, the popup keeps whatever PlacementTarget the last
        // menu set.
        try
        {
            if (FindName("BtnLogLevelMenu") is System.Windows.UIElement ele)
                FormatMenuPopup.PlacementTarget = ele;
        }
        catch { }

        // The popup opens only after the rows and the target are set, so it appears next to the
        // right button.
        FormatMenuPopup.IsOpen = true;
    }

    /// <summary>코드 언어 선택 메뉴를 표시합니다.</summary>
    private void ShowLanguageMenu()
    {
        // This clears the rows left by the log-level or format menu, because they share the panel.
        FormatMenuItems.Children.Clear();
        var textBrush   = TryFindResource("PrimaryText")    as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.White;
        var accentB     = TryFindResource("AccentColor")    as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.CornflowerBlue;

        // The "auto" key is not in BuildCodeBottomBar's switch. It falls to the default arm, which
        // shows the same auto-detect text.
        var languages = new[]
        {
            ("auto",       "자동 감지",       "🔧"),
            ("python",     "Python",          "🐍"),
            ("java",       "Java",            "☕"),
            ("csharp",     "C# (.NET)",       "🔷"),
            ("cpp",        "C/C++",           "⚙"),
            ("javascript", "JavaScript / Vue","🌐"),
        };

        foreach (var (key, label, icon) in languages)
        {
            // This compares against the in-memory field. A language chosen earlier in this window
            // is checked, but nothing is read from settings.
            bool selected = _selectedLanguage == key;
            var item = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            item.Children.Add(CreateCheckIcon(selected, accentB));
            item.Children.Add(new TextBlock
            {
                Text = icon, FontSize = 13, VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            });
            item.Children.Add(new TextBlock
            {
                Text = label, FontSize = 13,
                Foreground = selected ? accentB : textBrush,
                FontWeight = selected ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
            });

            var btn = new Border
            {
                Child = item, Background = System.Windows.Media.Brushes.Transparent,
                CornerRadius = new System.Windows.CornerRadius(8),
                Cursor = System.Windows.Input.Cursors.Hand,
                Padding = new Thickness(8, 7, 12, 7),
            };
            // Hover styling comes from the shared helper, unlike the log-level menu, which wires
            // its own enter and leave handlers.
            ApplyMenuItemHover(btn);
            var capturedKey = key;
            btn.MouseLeftButtonUp += (_, _) =>
            {
                // The language lives only in _selectedLanguage and is not saved, unlike the log
                // level and the output format.
                FormatMenuPopup.IsOpen = false;
                _selectedLanguage = capturedKey;
                // The rebuild re-registers BtnLangMenu and updates its label, for example to the
                // Python label after choosing "python".
                BuildCodeBottomBar();
            };
            FormatMenuItems.Children.Add(btn);
        }

        // PlacementTarget 설정 — BtnLangMenu 찾기
        if (FindName("BtnLangMenu") is System.Windows.UIElement langMenuEle)
            FormatMenuPopup.PlacementTarget = langMenuEle;

        FormatMenuPopup.IsOpen = true;
    }

    /// <summary>폴더바 하단 버튼을 생성합니다 (MDL2 아이콘 + 텍스트).</summary>
    private Border CreateFolderBarButton(string? mdlIcon, string label, string tooltip, string? iconColorHex = null)
    {
        // The label always uses SecondaryText; only the optional icon takes iconColorHex.
        var subText  = TryFindResource("SecondaryText") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;
        var iconBrush = iconColorHex != null ? BrushFromHex(iconColorHex) : subText;
        var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // With a null mdlIcon the button holds only its label, as the language button does.
        if (mdlIcon != null)
            sp.Children.Add(new TextBlock
            {
                Text = mdlIcon,
                FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                FontSize = 12, Foreground = iconBrush,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0),
            });
        sp.Children.Add(new TextBlock
        {
            Text = label, FontSize = 12, Foreground = subText,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        });

        // A Transparent background, not null, makes the whole padded area hit-testable in WPF, so
        // clicks between or around the text still reach the handler.
        return new Border
        {
            Child = sp, Background = System.Windows.Media.Brushes.Transparent,
            Padding = new Thickness(6, 4, 6, 4), Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = tooltip,
        };
    }

    // ─── 출력 형식 메뉴 ──────────────────────────────────────

    private static string GetFormatLabel(string key) => key switch
    {
        "xlsx" => "Excel",
        "html" => "HTML 보고서",
        "docx" => "Word",
        "md" => "Markdown",
        "csv" => "CSV",
        _ => "AI 자동",
    };

    // ─── 에이전트 정체성 (아이콘 + 이름 + 색상) ─────────────

    /// <summary>카테고리에 따른 에이전트 정체성을 반환합니다.</summary>
    private (string Name, string Icon, string Hex) GetAgentIdentity()
    {
        // The category is read under _convLock so the conversation cannot be swapped during the
        // read. The switch then runs outside the lock on the local copy.
        string? cat;
        lock (_convLock) { cat = _currentConversation?.Category; }
        // The category arms are tried first, and the tab guards apply only when none of them
        // matches. For example, a null category on the Code tab gives the code agent, and on any
        // tab other than Code or Cowork it falls to the last arm.
        return cat switch
        {
            "보고서" => ("보고서 에이전트", "◆", "#3B82F6"),
            "데이터" => ("데이터 분석 에이전트", "◆", "#10B981"),
            "문서" => ("문서 작성 에이전트", "◆", "#6366F1"),
            "논문" => ("논문 분석 에이전트", "◆", "#6366F1"),
            "파일" => ("파일 관리 에이전트", "◆", "#8B5CF6"),
            "자동화" => ("자동화 에이전트", "◆", "#EF4444"),
            // Code 직군
            "코드개발"   => ("코드 개발 에이전트", "◆", "#3B82F6"),
            "리팩터링"   => ("리팩터링 에이전트", "◆", "#6366F1"),
            "코드리뷰"   => ("코드 리뷰 에이전트", "◆", "#10B981"),
            "보안점검"   => ("보안 점검 에이전트", "◆", "#EF4444"),
            "테스트"     => ("테스트 에이전트", "◆", "#F59E0B"),
            // Part 직군
            "연구개발"   => ("연구개발 에이전트", "◆", "#0EA5E9"),
            "시스템"     => ("시스템 에이전트", "◆", "#64748B"),
            "수율분석"   => ("수율분석 에이전트", "◆", "#F59E0B"),
            "제품분석"   => ("제품분석 에이전트", "◆", "#EC4899"),
            "경영"       => ("경영 분석 에이전트", "◆", "#8B5CF6"),
            "인사"       => ("인사 관리 에이전트", "◆", "#14B8A6"),
            "제조기술"   => ("제조기술 에이전트", "◆", "#F97316"),
            "재무"       => ("재무 분석 에이전트", "◆", "#6366F1"),
            _ when _activeTab == "Code" => ("코드 에이전트", "◆", "#3B82F6"),
            _ when _activeTab == "Cowork" => ("코워크 에이전트", "◆", "#4B5EFC"),
            _ => ("AX 에이전트", "◆", "#4B5EFC"),
        };
    }

    // ─── 형식 선택 팝업 ──────────────────────────────────

    private void ShowFormatMenu()
    {
        // This clears the shared row panel before the format rows are added.
        FormatMenuItems.Children.Clear();
        // Each tuple holds the key stored in settings, the label, an MDL2 glyph and the glyph's
        // own color.
        var options = new[]
        {
            ("auto", "AI 자동 선택", "\uE8BD", "#8B5CF6"),
            ("xlsx", "Excel", "\uE9F9", "#217346"),
            ("html", "HTML 보고서", "\uE12B", "#E44D26"),
            ("docx", "Word", "\uE8A5", "#2B579A"),
            ("md", "Markdown", "\uE943", "#6B7280"),
            ("csv", "CSV", "\uE9D9", "#10B981"),
        };
        var textBrush = TryFindResource("PrimaryText") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.White;
        var subText = TryFindResource("SecondaryText") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;
        var accentB = TryFindResource("AccentColor") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.CornflowerBlue;
        // A null format counts as "auto", so the AI auto-select row is checked by default.
        var currentFormat = _settings.Settings.Llm.DefaultOutputFormat ?? "auto";

        foreach (var (key, label, mdl, hex) in options)
        {
            // A stored key outside the six options leaves every row unchecked.
            bool selected = key == currentFormat;
            var item = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            item.Children.Add(CreateCheckIcon(selected, accentB));
            item.Children.Add(new TextBlock { Text = mdl, FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"), FontSize = 13, Foreground = BrushFromHex(hex), VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            item.Children.Add(new TextBlock { Text = label, FontSize = 13, Foreground = textBrush, VerticalAlignment = System.Windows.VerticalAlignment.Center });

            var btn = new Border
            {
                Child = item, Background = System.Windows.Media.Brushes.Transparent,
                CornerRadius = new System.Windows.CornerRadius(8), Cursor = System.Windows.Input.Cursors.Hand,
                Padding = new Thickness(8, 7, 12, 7),
            };
            // This uses the same hover helper as the language menu.
            ApplyMenuItemHover(btn);
            var capturedKey = key;
            btn.MouseLeftButtonUp += (_, _) =>
            {
                FormatMenuPopup.IsOpen = false;
                // The format is saved immediately. BuildBottomBar is then always called, whatever
                // the active tab, so the footer that holds BtnFormatMenu shows the new label from
                // GetFormatLabel.
                _settings.Settings.Llm.DefaultOutputFormat = capturedKey;
                _settings.Save();
                BuildBottomBar();
            };
            FormatMenuItems.Children.Add(btn);
        }
        // PlacementTarget 설정
        if (FindName("BtnFormatMenu") is UIElement formatMenuEle)
            FormatMenuPopup.PlacementTarget = formatMenuEle;
        // As in the other menus, the popup opens last; if BtnFormatMenu is not found, it keeps the
        // previous placement target.
        FormatMenuPopup.IsOpen = true;
    }
}
