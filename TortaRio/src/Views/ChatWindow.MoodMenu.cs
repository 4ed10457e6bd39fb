/*
 * Builds the chat window's pop-up menus for run-log detail, code language, default output format
 * and document mood, plus the bottom-bar buttons that open them and the agent name and color shown
 * for a conversation. The log level, language and format menus all share one popup,
 * FormatMenuPopup. Each one clears FormatMenuItems, refills it with rows for its own options and
 * anchors the popup to its own named button before opening it. The mood menu uses its own
 * MoodMenuPopup and MoodMenuItems. A click on a row writes the choice into Llm, saves the settings
 * (except for the language), closes the popup and rebuilds the bottom bar so its buttons show the
 * new choice. Custom moods are added or edited through a modal dialog, stored in Llm.CustomMoods
 * and then reloaded into TemplateService.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Input;
using TortaRio.Models;
using TortaRio.Services.Agent;

namespace TortaRio.Views;

/// <summary>
/// ChatWindow의 무드·로그레벨·포맷·언어 메뉴 UI 담당.
/// </summary>
public partial class ChatWindow
{
    // ─── 로그 레벨 버튼 (하단바) ───

    private void AppendLogLevelButton()
    {
        // 구분선
        MoodIconPanel.Children.Add(new Border { Width = 1, Height = 18, Background = ThemeResourceHelper.Separator(this), Margin = new Thickness(4, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center });

        // A null level counts as simple. The switch also maps any value other than debug or
        // detailed to the simple label, so the button always has a caption. All three levels use
        // the same green icon color.
        var level = Llm.AgentLogLevel ?? "simple";
        var (label, color) = level switch
        {
            "debug"    => ("디버그", "#059669"),
            "detailed" => ("상세", "#059669"),
            _          => ("간략", "#059669"),
        };

        // The glyph is drawn in the MDL2 icon font by CreateFolderBarButton. The label shows the
        // current level and the tooltip names the setting.
        var btn = CreateFolderBarButton("\uE946", label, "실행 이력 상세도", color);
        // Marking the event handled stops the click from bubbling up to the bottom bar's parent
        // elements once the menu is opening.
        btn.MouseLeftButtonUp += (_, e) => { e.Handled = true; ShowLogLevelMenu(); };

        // The name lets ShowLogLevelMenu find this button with FindName and anchor the popup to
        // it. WPF throws when the name is already registered in the namescope, as happens when
        // this method runs a second time. The catch then drops the old registration and registers
        // the new button. If that also fails, the button still works, but the popup cannot find it
        // as an anchor.
        try { RegisterName("BtnLogLevelMenu", btn); }
        catch (Exception) { try { UnregisterName("BtnLogLevelMenu"); RegisterName("BtnLogLevelMenu", btn); } catch (Exception) { /* WPF 이름 등록 실패 — UI 요소 누락 */ } }
        MoodIconPanel.Children.Add(btn);
    }

    private void ShowLogLevelMenu()
    {
        // The popup is shared with the language and format menus, so the previous menu's rows must
        // be cleared first or they would remain above these.
        FormatMenuItems.Children.Clear();

        var primaryBrush = ThemeResourceHelper.Primary(this);
        var accentBrush = ThemeResourceHelper.Accent(this);
        var secondaryBrush = ThemeResourceHelper.Secondary(this);

        // Each option keeps the key stored in Llm.AgentLogLevel separate from its display label
        // and short description.
        var options = new (string key, string label, string desc)[]
        {
            ("simple", "Simple (간략)", "도구 결과만 한 줄로 표시"),
            ("detailed", "Detailed (상세)", "도구 호출/결과 + 접이식 상세"),
            ("debug", "Debug (디버그)", "모든 정보 + 파라미터 표시"),
        };

        // Uses the same null default as the button. A stored value matching none of the keys
        // leaves every row unchecked.
        var current = Llm.AgentLogLevel ?? "simple";

        foreach (var (key, label, desc) in options)
        {
            // Only the active row gets the check mark and the accent color on its label.
            bool isActive = current == key;
            var item = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            item.Children.Add(CreateCheckIcon(isActive, accentBrush));
            item.Children.Add(new TextBlock { Text = label, FontSize = 13, Foreground = isActive ? accentBrush : primaryBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            item.Children.Add(new TextBlock { Text = desc, FontSize = 10, Foreground = secondaryBrush, VerticalAlignment = VerticalAlignment.Center });

            // The enter and leave handlers below swap the row background between this hover brush
            // and transparent.
            var hoverBg = ThemeResourceHelper.HoverBg(this);
            var border = new Border
            {
                Child = item, Padding = new Thickness(12, 8, 12, 8),
                CornerRadius = new CornerRadius(6), Background = System.Windows.Media.Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            border.MouseEnter += (s, _) => ((Border)s).Background = hoverBg;
            border.MouseLeave += (s, _) => ((Border)s).Background = System.Windows.Media.Brushes.Transparent;
            // Saves the new level and closes the popup. It then rebuilds only the bar of the
            // current tab, Cowork or Code, so its button shows the new label. On any other tab the
            // setting is saved without a rebuild.
            border.MouseLeftButtonUp += (_, _) =>
            {
                Llm.AgentLogLevel = key;
                _settings.Save();
                FormatMenuPopup.IsOpen = false;
                if (_activeTab == "Cowork") BuildBottomBar();
                else if (_activeTab == "Code") BuildCodeBottomBar();
            };
            FormatMenuItems.Children.Add(border);
        }

        // Anchors the popup to the log-level button when it can be found by name. Otherwise the
        // popup keeps whatever PlacementTarget the previous menu set.
        try { if (FindName("BtnLogLevelMenu") is UIElement btn) FormatMenuPopup.PlacementTarget = btn; }
        catch (Exception) { /* UI 요소 조회/배치 실패 — 무시 */ }
        FormatMenuPopup.IsOpen = true;
    }

    // ─── 코드 에이전트 언어 선택 메뉴 ───

    private void ShowLanguageMenu()
    {
        // This is the same shared popup as the other menus, so its rows are cleared before
        // refilling.
        FormatMenuItems.Children.Clear();

        var primaryBrush = ThemeResourceHelper.Primary(this);
        var accentBrush = ThemeResourceHelper.Accent(this);

        // The key is the value held in _selectedLanguage, and auto comes first in the list.
        var languages = new (string key, string label, string icon)[]
        {
            ("auto",       "자동 감지", "🔧"),
            ("python",     "Python",                "🐍"),
            ("java",       "Java",                  "☕"),
            ("csharp",     "C# (.NET)",  "🔷"),
            ("cpp",        "C/C++",           "⚙"),
            ("javascript", "JavaScript / Vue", "🌐"),
        };

        foreach (var (key, label, icon) in languages)
        {
            // A _selectedLanguage that matches no key leaves every row unchecked.
            bool isCurrent = _selectedLanguage == key;
            var item = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            item.Children.Add(CreateCheckIcon(isCurrent, accentBrush));
            item.Children.Add(new TextBlock { Text = icon, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            item.Children.Add(new TextBlock { Text = label, FontSize = 13, Foreground = isCurrent ? accentBrush : primaryBrush,
                FontWeight = isCurrent ? FontWeights.SemiBold : FontWeights.Normal });

            var border = new Border
            {
                Child = item, Background = System.Windows.Media.Brushes.Transparent,
                CornerRadius = new CornerRadius(8), Cursor = System.Windows.Input.Cursors.Hand,
                Padding = new Thickness(8, 7, 12, 7)
            };
            ApplyMenuItemHover(border);
            var capturedKey = key;
            // Unlike the log level and the format, the language choice is kept only in the field
            // and is not written to settings. The Code bar is rebuilt so its button reflects the
            // new choice.
            border.MouseLeftButtonUp += (_, _) =>
            {
                FormatMenuPopup.IsOpen = false;
                _selectedLanguage = capturedKey;
                BuildCodeBottomBar();
            };
            FormatMenuItems.Children.Add(border);
        }

        if (FindName("BtnLangMenu") is UIElement langTarget) FormatMenuPopup.PlacementTarget = langTarget;
        FormatMenuPopup.IsOpen = true;
    }

    // ─── 하단 바 폴더 스타일 버튼 생성 ───

    /// <summary>폴더 탭 스타일 하단 바 버튼을 생성합니다.</summary>
    private Border CreateFolderBarButton(string? mdlIcon, string label, string tooltip, string? iconColorHex = null)
    {
        // Label text always uses the secondary theme brush. The icon uses it too, unless a hex
        // color is given, such as #059669 for the log-level button.
        var textBrush = ThemeResourceHelper.Secondary(this);
        var iconBrush = iconColorHex != null ? BrushFromHex(iconColorHex) : textBrush;
        var stack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // A null icon produces a button with a label only.
        if (mdlIcon != null)
        {
            stack.Children.Add(new TextBlock
            {
                Text = mdlIcon, FontFamily = ThemeResourceHelper.SegoeMdl2,
                FontSize = 12, Foreground = iconBrush, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0),
            });
        }
        stack.Children.Add(new TextBlock
        {
            Text = label, FontSize = 12, Foreground = textBrush, VerticalAlignment = VerticalAlignment.Center,
        });
        // The transparent background, unlike a null one, makes the whole padded area respond to
        // clicks and show the hand cursor, not just the text.
        return new Border
        {
            Child = stack,
            Background = System.Windows.Media.Brushes.Transparent,
            Padding = new Thickness(6, 4, 6, 4),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = tooltip,
        };
    }

    /// <summary>
    /// Maps an output-format key to its display name. Auto and any key not listed both fall back to
    /// AI 자동.
    /// </summary>
    private static string GetFormatLabel(string key) => key switch
    {
        "xlsx" => "Excel",
        "html" => "HTML 보고서",
        "docx" => "Word",
        "md"   => "Markdown",
        "csv"  => "CSV",
        _      => "AI 자동",
    };

    /// <summary>현재 탭의 에이전트 이름·아이콘·색상을 반환합니다.</summary>
    private (string name, string icon, string hexColor) GetAgentIdentity()
    {
        // The conversation reference is read under _convLock, and only its category string is
        // kept, so the switch below runs outside the lock.
        string? cat = null;
        lock (_convLock)
        {
            // A known category wins regardless of the tab. For example, a 데이터 conversation on the
            // Code tab still gets the data-analysis name and #10B981. A null or unlisted category
            // falls through to the Code, Cowork or generic entry, depending on _activeTab.
            cat = _currentConversation?.Category;
        }
        // 카테고리 우선 → 없으면 탭 타입으로 판단
        return cat switch
        {
            "보고서" => ("보고서 에이전트", "◆", "#3B82F6"),
            "데이터" => ("데이터 분석 에이전트",  "◆", "#10B981"),
            "문서"   => ("문서 작성 에이전트", "◆", "#6366F1"),
            "논문"   => ("논문 분석 에이전트",   "◆", "#6366F1"),
            "파일"   => ("파일 관리 에이전트", "◆", "#8B5CF6"),
            "자동화" => ("자동화 에이전트", "◆", "#EF4444"),
            "코드개발" => ("코드 개발 에이전트", "◆", "#3B82F6"),
            "리팩터링" => ("리팩터링 에이전트", "◆", "#6366F1"),
            "코드리뷰" => ("코드 리뷰 에이전트", "◆", "#10B981"),
            "보안점검" => ("보안 점검 에이전트", "◆", "#EF4444"),
            "테스트" => ("테스트 에이전트", "◆", "#F59E0B"),
            "연구개발" => ("연구개발 에이전트", "◆", "#0EA5E9"),
            "시스템" => ("시스템 에이전트", "◆", "#64748B"),
            "수율분석" => ("수율분석 에이전트", "◆", "#F59E0B"),
            "제품분석" => ("제품분석 에이전트", "◆", "#EC4899"),
            "경영" => ("경영 분석 에이전트", "◆", "#8B5CF6"),
            "인사" => ("인사 관리 에이전트", "◆", "#14B8A6"),
            "제조기술" => ("제조기술 에이전트", "◆", "#F97316"),
            "재무" => ("재무 분석 에이전트", "◆", "#6366F1"),

            _ when _activeTab == "Code"    => ("코드 에이전트", "◆", "#3B82F6"),
            _ when _activeTab == "Cowork"  => ("코워크 에이전트", "◆", "#4B5EFC"),
            _                              => ("AX 에이전트", "◆", "#4B5EFC"),
        };
    }

    private void ShowFormatMenu()
    {
        // Shared popup again: the old rows are cleared before the format rows are added.
        FormatMenuItems.Children.Clear();

        var primaryBrush = ThemeResourceHelper.Primary(this);
        var secondaryBrush = ThemeResourceHelper.Secondary(this);
        var accentBrush = ThemeResourceHelper.Accent(this);

        // Null counts as auto, so an unset setting checks the AI 자동 row.
        var currentFormat = Llm.DefaultOutputFormat ?? "auto";

        // Each format has its own glyph and icon color. The label stays in the primary brush even
        // on the current row, which is marked only by the check icon.
        var formats = new (string key, string label, string icon, string color)[]
        {
            ("auto", "AI 자동 선택",  "\uE8BD", "#8B5CF6"),
            ("xlsx", "Excel",        "\uE9F9", "#217346"),
            ("html", "HTML 보고서",  "\uE12B", "#E44D26"),
            ("docx", "Word",         "\uE8A5", "#2B579A"),
            ("md",   "Markdown",     "\uE943", "#6B7280"),
            ("csv",  "CSV",          "\uE9D9", "#10B981"),
        };

        foreach (var (key, label, icon, color) in formats)
        {
            bool isCurrent = currentFormat == key;

            // 아이콘 + 체크 + 텍스트
            var item = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            item.Children.Add(CreateCheckIcon(isCurrent, accentBrush));

            item.Children.Add(new TextBlock
            {
                Text = icon,
                FontFamily = ThemeResourceHelper.SegoeMdl2,
                FontSize = 13,
                Foreground = BrushFromHex(color),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            });
            item.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 13,
                Foreground = primaryBrush,
                VerticalAlignment = VerticalAlignment.Center,
            });

            var border = new Border
            {
                Child = item,
                Background = System.Windows.Media.Brushes.Transparent,
                CornerRadius = new CornerRadius(8),
                Cursor = System.Windows.Input.Cursors.Hand,
                Padding = new Thickness(8, 7, 12, 7)
            };

            ApplyMenuItemHover(border);
            var capturedKey = key;
            // Saves the chosen format, closes the popup and rebuilds the bar through
            // BuildBottomBar so the format button shows the new label.
            border.MouseLeftButtonUp += (_, _) =>
            {
                FormatMenuPopup.IsOpen = false;
                Llm.DefaultOutputFormat = capturedKey;
                _settings.Save();
                BuildBottomBar();
            };

            FormatMenuItems.Children.Add(border);
        }

        if (FindName("BtnFormatMenu") is UIElement fmtTarget) FormatMenuPopup.PlacementTarget = fmtTarget;
        FormatMenuPopup.IsOpen = true;
    }

}
