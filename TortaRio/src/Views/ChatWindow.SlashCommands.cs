/*
 * Defines the built-in slash-command table and its prefix matcher, the state of the slash palette,
 * a borderless tool-approval dialog, and the chat window's parsing of slash-command arguments and
 * its dispatch of action tokens. Typed input is matched against the table by prefix and filtered
 * by tab; a chosen entry carries either literal prompt text or a double-underscore action token.
 * RunSlashActionAsync first offers the raw text to the registry-backed InputRouter and falls back
 * to the window's own switch only when the router does not return a slash command. The parse
 * helpers are static and share StripCommand and SplitAction, so each one sees the argument text
 * without the command word. The window implements IAgentChatContext so that registry commands can
 * read settings and the work folder and can post messages back into the chat.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.Services.Agent;
using TortaRio.Services.Agent.SlashCommands;

namespace TortaRio.Views;

/// <summary>슬래시 명령어 카탈로그 + 매칭 (순수 로직).</summary>
internal static class SlashCommandCatalog
{
    /// <summary>기본 슬래시 명령어 카탈로그 (Tag: all = 일반 탭, dev = 개발 탭).</summary>
    internal static readonly IReadOnlyDictionary<string, (string Label, string Prompt, string Tag)> Commands =
        new Dictionary<string, (string, string, string)>(StringComparer.OrdinalIgnoreCase)
        {
            // ─── 공통 명령어 ───
            ["/clear"] = ("Clear", "__CLEAR__", "all"),
            ["/new"] = ("New", "__NEW__", "all"),
            ["/reset"] = ("Reset", "__RESET__", "all"),
            ["/status"] = ("Status", "__STATUS__", "all"),
            ["/model"] = ("Model", "__MODEL__", "all"),
            ["/permissions"] = ("Permissions", "__PERMISSIONS__", "all"),
            ["/allowed-tools"] = ("Allowed Tools", "__ALLOWED_TOOLS__", "all"),
            ["/theme"] = ("Theme", "__THEME__", "all"),
            ["/color"] = ("Color", "현재 테마/색상 구성을 점검하고 가독성 중심 개선안을 제시하세요.", "all"),
            ["/config"] = ("Config", "현재 설정 상태를 점검하고, 목적에 맞는 권장 설정 변경안을 제시하세요.", "all"),
            ["/settings"] = ("Settings", "__SETTINGS__", "all"),
            ["/session"] = ("Session", "현재 세션의 핵심 맥락과 이어서 할 일을 5개 이내로 정리하세요.", "all"),
            ["/usage"] = ("Usage", "현재 사용 흐름을 개선할 수 있는 사용 팁을 간결히 제시하세요.", "all"),
            ["/upgrade"] = ("Upgrade", "현재 작업/구성 기준으로 안전한 업그레이드 체크리스트를 제시하세요.", "all"),
            ["/copy"] = ("Copy", "사용자가 바로 복사해 쓸 수 있는 최종 결과 형태로 간결하게 답변하세요.", "all"),
            ["/rename"] = ("Rename", "__RENAME__", "all"),
            ["/feedback"] = ("Feedback", "__FEEDBACK__", "all"),
            ["/skills"] = ("Skills", "__SKILLS__", "all"),
            ["/sandbox-toggle"] = ("Sandbox Toggle", "__SANDBOX_TOGGLE__", "all"),
            ["/statusline"] = ("Statusline", "__STATUSLINE__", "all"),
            ["/heapdump"] = ("Heap Dump", "__HEAPDUMP__", "all"),
            ["/passes"] = ("Passes", "__PASSES__", "all"),
            ["/chrome"] = ("Chrome", "__CHROME__", "all"),
            ["/stickers"] = ("Stickers", "__STICKERS__", "all"),
            ["/thinkback"] = ("Thinkback", "__THINKBACK__", "all"),
            ["/thinkback-play"] = ("Thinkback Play", "__THINKBACK_PLAY__", "all"),
            ["/exit"] = ("Exit", "현재 대화를 마무리하기 위한 요약과 다음 재개 지점을 3줄 이내로 제시하세요.", "all"),
            ["/login"] = ("Login", "인증/연결 점검 절차를 단계별로 안내하세요.", "all"),
            ["/logout"] = ("Logout", "안전한 로그아웃 및 세션 정리 체크리스트를 안내하세요.", "all"),
            ["/desktop"] = ("Desktop", "데스크톱 실행/연결 환경 점검 체크리스트를 제시하세요.", "all"),
            ["/mobile"] = ("Mobile", "모바일 연동/사용 시 주의사항과 권장 구성을 제시하세요.", "all"),
            ["/ide"] = ("IDE", "IDE 연동 상태를 점검하고 생산성 향상 팁을 제시하세요.", "all"),
            ["/terminal-setup"] = ("Terminal Setup", "터미널 환경 초기 설정 체크리스트를 제시하세요.", "all"),
            ["/add-dir"] = ("Add Dir", "작업 디렉터리 추가 시 권장 구조와 주의사항을 제시하세요.", "all"),
            ["/advisor"] = ("Advisor", "현재 요청에 대한 실행 전략을 조언자 관점으로 간결히 제시하세요.", "all"),
            ["/mcp"] = ("MCP", "__MCP__", "all"),
            ["/agents"] = ("Agents", "현재 작업에 적합한 에이전트 분담 전략을 제시하세요.", "all"),
            ["/plugin"] = ("Plugin", "플러그인 사용/구성 상태를 점검하고 권장 구성을 제시하세요.", "all"),
            ["/reload-plugins"] = ("Reload Plugins", "플러그인 재로드 전후 점검 체크리스트를 제시하세요.", "all"),
            ["/output-style"] = ("Output Style", "현재 작업 목적에 맞는 출력 스타일 가이드를 제시하세요.", "all"),
            ["/remote-env"] = ("Remote Env", "원격 환경 연결 시 필수 점검 항목을 제시하세요.", "all"),
            ["/install-github-app"] = ("Install GitHub App", "GitHub 앱 연동 절차와 점검 항목을 제시하세요.", "all"),
            ["/install-slack-app"] = ("Install Slack App", "Slack 앱 연동 절차와 점검 항목을 제시하세요.", "all"),
            ["/btw"] = ("BTW", "현재 맥락에서 추가로 유용한 보조 팁을 짧게 제시하세요.", "all"),
            ["/keybindings"] = ("Keybindings", "주요 단축키/입력 효율화 팁을 현재 작업 기준으로 정리하세요.", "all"),
            ["/privacy-settings"] = ("Privacy", "보안/개인정보 관점의 권장 설정을 점검표 형태로 제시하세요.", "all"),
            ["/rate-limit-options"] = ("Rate Limit", "요청 한도 이슈를 줄이기 위한 설정/사용 전략을 제시하세요.", "all"),
            ["/release-notes"] = ("Release Notes", "최근 변경사항을 릴리즈 노트 형식으로 정리하세요.", "all"),
            ["/rewind"] = ("Rewind", "직전 변경 이전 상태로 되돌릴 때의 안전 절차를 제시하세요.", "all"),
            ["/tag"] = ("Tag", "현재 작업 결과를 태깅/분류하는 기준을 제안하세요.", "all"),
            ["/vim"] = ("Vim", "Vim 스타일 작업 효율 팁을 현재 작업에 맞춰 제시하세요.", "all"),
            ["/plan"] = ("Plan", "요청을 바로 실행하지 말고 먼저 3~7단계 실행 계획을 간결히 제시한 뒤, 사용자 승인 후 실행하세요.", "all"),
            ["/memory"] = ("Memory", "대화 맥락에서 지속적으로 참고할 핵심 사실을 정리하고, 필요한 경우 memory 도구 저장/갱신 관점으로 답변하세요.", "all"),
            ["/context"] = ("Context", "현재 작업 컨텍스트(목표, 제약, 현재 상태, 다음 액션)를 구조화해 요약하세요.", "all"),
            ["/stats"] = ("Stats", "__STATS__", "all"),
            ["/cost"] = ("Cost", "__COST__", "all"),
            ["/export"] = ("Export", "__EXPORT__", "all"),
            ["/compact"] = ("Compact", "__COMPACT__", "all"),
            ["/summary"] = ("Summary", "사용자가 제공한 내용을 핵심 포인트 위주로 간결하게 요약해 주세요. 불릿 포인트 형식을 사용하세요.", "all"),
            ["/translate"] = ("Translate", "사용자가 제공한 텍스트를 영어로 번역해 주세요. 원문의 톤과 뉘앙스를 유지하세요.", "all"),
            ["/explain"] = ("Explain", "사용자가 제공한 내용을 쉽고 자세하게 설명해 주세요. 필요하면 예시를 포함하세요.", "all"),
            ["/fix"] = ("Fix", "사용자가 제공한 텍스트의 맞춤법, 문법, 자연스러운 표현을 교정해 주세요. 수정 사항을 명확히 표시하세요.", "all"),

            // ─── 개발 전용 명령어 ───
            ["/review"] = ("Code Review", "작업 폴더의 git diff를 분석하여 코드 리뷰를 수행해 주세요. code_review 도구를 사용하세요.", "dev"),
            ["/commit"] = ("Commit", "__COMMIT__", "dev"),
            ["/ultrareview"] = ("Ultra Review", "작업 폴더의 변경을 P0/P1 우선순위 기준으로 강도 높게 리뷰하고, 재현 조건/수정 방향/테스트 누락까지 제시하세요.", "dev"),
            ["/security-review"] = ("Security Review", "작업 폴더 코드를 보안 중심으로 점검하고 취약점/개선안을 제시하세요.", "dev"),
            ["/pr"] = ("PR Summary", "작업 폴더의 변경사항을 PR 설명 형식으로 요약해 주세요. code_review(action: pr_summary) 도구를 사용하세요.", "dev"),
            ["/pr-comments"] = ("PR Comments", "변경사항을 검토하고 PR 코멘트 형태로 개선 의견을 작성하세요.", "dev"),
            ["/test"] = ("Test", "작업 폴더의 코드에 대한 단위 테스트를 생성해 주세요. test_loop 도구를 사용하세요.", "dev"),
            ["/verify"] = ("Verify", "__VERIFY__", "dev"),
            ["/structure"] = ("Structure", "작업 폴더의 프로젝트 구조를 분석하고 설명해 주세요. folder_map 도구를 사용하세요.", "dev"),
            ["/build"] = ("Build", "작업 폴더의 프로젝트를 빌드해 주세요. build_run 도구를 사용하세요.", "dev"),
            ["/search"] = ("Search", "작업 폴더에서 관련 코드를 검색해 주세요. search_codebase 도구를 사용하세요.", "dev"),
            ["/diff"] = ("Diff", "현재 작업 폴더의 변경(diff)을 분석해 핵심 변경점과 리스크를 요약하세요.", "dev"),
            ["/doctor"] = ("Doctor", "현재 프로젝트/환경의 잠재 이슈를 점검하고 우선순위별 개선안을 제시하세요.", "dev"),
            ["/hooks"] = ("Hooks", "현재 훅/자동화 관련 설정을 점검하고 안전한 운영 가이드를 제시하세요.", "dev"),
            ["/tasks"] = ("Tasks", "현재 작업을 태스크 단위로 분해해 우선순위와 다음 실행 항목을 제시하세요.", "dev"),
            ["/branch"] = ("Branch", "현재 변경 기준으로 적절한 브랜치/커밋 전략을 제안하세요.", "dev"),
            ["/files"] = ("Files", "현재 작업에서 핵심 파일과 변경 후보를 우선순위로 정리하세요.", "dev"),
            ["/resume"] = ("Resume", "이전 작업 맥락을 복원한다고 가정하고 현재 상태/남은 작업을 이어서 정리하세요.", "dev"),
            ["/init"] = ("Init", "프로젝트 온보딩 관점에서 초기 점검 체크리스트를 제시하세요.", "dev"),
            ["/init-verifiers"] = ("Init Verifiers", "검증 자동화(빌드/테스트/리뷰) 초기 구성을 위한 체크리스트를 제시하세요.", "dev"),
            ["/effort"] = ("Effort", "현재 요청의 난이도와 권장 추론 강도를 제안하세요.", "dev"),
            ["/fast"] = ("Fast", "속도 우선 모드로 진행할 때의 최소 안전 절차를 제시하세요.", "dev"),
            ["/help"] = ("Help", "__HELP__", "all"),
        };

    /// <summary>입력값에 일치하는 슬래시 명령어 목록을 반환합니다.</summary>
    internal static List<(string cmd, string Label, bool IsCustom)> MatchBuiltinCommands(string input, bool isTerminalTab)
    {
        // Null, empty and whitespace-only input all produce an empty list. A lone "/" is a prefix
        // of every key, so it lists every command the tab allows.
        if (string.IsNullOrWhiteSpace(input))
            return new();

        // Keeps each key that begins with the input, ignoring case, and then keeps "all" entries
        // plus "dev" entries when isTerminalTab is true. For example, "/re" on a non-terminal tab
        // yields /reset, /rename, /reload-plugins, /remote-env, /release-notes and /rewind, while
        // /review and /resume are added only on the terminal tab. Every result is marked IsCustom
        // = false.
        return Commands
            .Where(kv => kv.Key.StartsWith(input, StringComparison.OrdinalIgnoreCase))
            .Where(kv => kv.Value.Tag == "all" || (isTerminalTab && kv.Value.Tag == "dev"))
            .Select(kv => (kv.Key, kv.Value.Label, false))
            .ToList();
    }

    /// <summary>명령어 토큰에 대한 기본 명령어 엔트리를 조회합니다.</summary>
    internal static bool TryGetEntry(string commandToken, out (string Label, string action, string Tag) entry)
        => Commands.TryGetValue(commandToken, out entry);
}

/// <summary>슬래시 팔레트 상태 컨테이너.</summary>
internal sealed class SlashPaletteState
{
    /// <summary>
    /// The palette's current candidates; SelectedIndex points into this list.
    /// </summary>
    public List<(string Key, string Label, bool IsCustom)> Matches { get; set; } = new();
    /// <summary>
    /// -1 means no candidate is highlighted. Both ResetMatches and Clear return it to this value so
    /// that an old index never points into a new list.
    /// </summary>
    public int SelectedIndex { get; set; } = -1;
    public string? ActiveCommand { get; set; }

    /// <summary>
    /// Replaces the candidates and drops the selection but leaves ActiveCommand untouched. Clear is
    /// the call that also forgets the active command.
    /// </summary>
    public void ResetMatches(List<(string Key, string Label, bool IsCustom)> matches)
    {
        Matches = matches;
        SelectedIndex = -1;
    }

    public void Clear()
    {
        Matches = new();
        SelectedIndex = -1;
        ActiveCommand = null;
    }
}


// ─── ToolApprovalWindow — 반투명 오버레이 승인 팝업 ───
// 폴더 확인 팝업과 유사한 스타일: 반투명 배경 + 둥근 카드 + 이유 표시

internal sealed class ToolApprovalWindow : Window
{
    /// <summary>
    /// Set only by an option button, the close button or Escape. If the window closes any other
    /// way, Show returns the field's default value.
    /// </summary>
    private string _result;

    /// <summary>승인 팝업을 표시하고 사용자 선택("승인"/"이번만" 등)을 반환합니다.</summary>
    internal static string Show(Window owner, string message, List<string> options)
    {
        // ShowDialog blocks until one of the handlers sets _result and calls Close, so the value
        // read after it is the user's choice.
        var win = new ToolApprovalWindow(message, options);
        // An owner is attached and used for centering only when it passes IsWindowAlive; otherwise
        // the CenterScreen value from the constructor stays in effect.
        if (owner != null && IsWindowAlive(owner))
        {
            win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            win.Owner = owner;
        }
        // Owner 없으면 CenterScreen으로 fallback (생성자에서 설정됨)

        win.ShowDialog();
        return win._result;
    }

    /// <summary>Owner가 살아있는지 확인합니다 (타이밍 이슈 방어).</summary>
    private static bool IsWindowAlive(Window w)
    {
        if (w == null) return false;
        // Reading IsVisible is used as a probe: any exception thrown by that read is taken to mean
        // the owner can no longer be used.
        try { _ = w.IsVisible; return true; }
        catch { return false; }
    }

    private ToolApprovalWindow(string message, List<string> options)
    {
        Width = 480;
        MinWidth = 400;
        MaxWidth = 600;
        // The width is fixed at 480 within a 400–600 range, and the height follows the wrapped
        // message and the button row.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen; // Owner 없는 경우 fallback
        ResizeMode = ResizeMode.NoResize;
        // WPF requires WindowStyle.None when AllowsTransparency is true. Together with the
        // transparent background, this leaves only the rounded Border below visible.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        // Topmost keeps the approval prompt above other windows even when no owner was attached.
        Topmost = true;

        // Each brush is looked up in the application resources so the dialog follows the current
        // theme, and a fixed brush is used when a key is missing or is not a Brush.
        var bgBrush = Application.Current.TryFindResource("LauncherBackground") as Brush
                      ?? new SolidColorBrush(Color.FromRgb(0x1A, 0x1B, 0x2E));
        var primaryText = Application.Current.TryFindResource("PrimaryText") as Brush ?? Brushes.White;
        var secondaryText = Application.Current.TryFindResource("SecondaryText") as Brush ?? Brushes.Gray;
        var accentBrush = Application.Current.TryFindResource("AccentColor") as Brush
                          ?? new SolidColorBrush(Color.FromRgb(0x4B, 0x5E, 0xFC));
        var borderColor = Application.Current.TryFindResource("BorderColor") as Brush ?? Brushes.Gray;
        var msgBg = Application.Current.TryFindResource("ItemBackground") as Brush
                    ?? new SolidColorBrush(Color.FromRgb(0x2A, 0x2B, 0x40));

        // ── 메인 컨테이너 ──
        var root = new Border
        {
            Background = bgBrush,
            BorderBrush = borderColor,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(20, 16, 20, 16),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 20, ShadowDepth = 4, Opacity = 0.35, Color = Colors.Black
            }
        };

        var panel = new StackPanel();

        // ── 헤더 행: 아이콘 + 제목 + 닫기 ──
        var headerRow = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        // DragMove throws when the left button is no longer pressed, so the exception is
        // swallowed. Dragging the header moves the whole borderless window.
        headerRow.MouseLeftButtonDown += (_, _) => { try { DragMove(); } catch { } };

        var headerLeft = new StackPanel { Orientation = Orientation.Horizontal };
        headerLeft.Children.Add(new TextBlock
        {
            Text = "\uE946", FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 15, Foreground = accentBrush,
            Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center
        });
        headerLeft.Children.Add(new TextBlock
        {
            Text = "실행 확인", FontSize = 13.5, FontWeight = FontWeights.SemiBold,
            Foreground = primaryText, VerticalAlignment = VerticalAlignment.Center
        });
        headerRow.Children.Add(headerLeft);

        var closeBtn = new Border
        {
            Width = 26, Height = 26, CornerRadius = new CornerRadius(7),
            Background = Brushes.Transparent, Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = "\uE8BB", FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 10, Foreground = secondaryText,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        // Marking the press handled stops it from bubbling to headerRow, where it would start a
        // DragMove. The close button's release handler then still runs.
        closeBtn.MouseLeftButtonDown += (_, e) => e.Handled = true;
        // Closing with the X counts as the same "취소" answer as the cancel option and Escape.
        closeBtn.MouseLeftButtonUp += (_, _) => { _result = "취소"; Close(); };
        // Low-alpha white overlay used as the hover highlight; MouseLeave restores transparency.
        closeBtn.MouseEnter += (_, _) => closeBtn.Background = new SolidColorBrush(Color.FromArgb(32, 255, 255, 255));
        closeBtn.MouseLeave += (_, _) => closeBtn.Background = Brushes.Transparent;
        headerRow.Children.Add(closeBtn);

        panel.Children.Add(headerRow);

        // ── 메시지 영역 ──
        var msgBorder = new Border
        {
            Background = msgBg, CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 11, 14, 11),
            Margin = new Thickness(0, 0, 0, 14)
        };
        // Wrapping is turned on because the width is capped, which lets a long tool description
        // grow the dialog downward.
        var msgText = new TextBlock
        {
            Text = message, FontSize = 12.5,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            Foreground = primaryText, TextWrapping = TextWrapping.Wrap, LineHeight = 19
        };
        msgBorder.Child = msgText;
        panel.Children.Add(msgBorder);

        // ── 버튼 행 ──
        var btnRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        // Buttons appear in the order given by options and are right-aligned. Each click handler
        // captures its own option value, because foreach declares a new variable on every
        // iteration, so every button reports its own label.
        foreach (var option in options)
        {
            var btn = CreateOptionButton(option, primaryText, secondaryText, accentBrush, bgBrush);
            btn.MouseLeftButtonUp += (_, _) =>
            {
                _result = option;
                Close();
            };
            btnRow.Children.Add(btn);
        }

        panel.Children.Add(btnRow);
        root.Child = panel;
        Content = root;

        // ── 진입 애니메이션 (폴더 확인 팝업과 동일) ──
        root.Opacity = 0;
        // The scale runs from the center of the card, so it grows outward evenly instead of from
        // the top-left corner.
        root.RenderTransformOrigin = new Point(0.5, 0.5);
        root.RenderTransform = new System.Windows.Media.ScaleTransform(0.96, 0.96);
        // The card starts at opacity 0 and 96% scale and animates only after Loaded, when the
        // visual is ready. Fade takes 140 ms and scale 180 ms with ease-out, and one animation
        // object drives both ScaleX and ScaleY.
        Loaded += (_, _) =>
        {
            root.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(140)));
            var scaleAnim = new System.Windows.Media.Animation.DoubleAnimation(0.96, 1, TimeSpan.FromMilliseconds(180))
            {
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
            };
            ((System.Windows.Media.ScaleTransform)root.RenderTransform).BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, scaleAnim);
            ((System.Windows.Media.ScaleTransform)root.RenderTransform).BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, scaleAnim);
        };

        // Escape has the same effect as the close button and returns "취소".
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                _result = "취소";
                Close();
            }
        };
    }

    private Border CreateOptionButton(string label, Brush primary, Brush secondary, Brush accent, Brush bg)
    {
        // 버튼 종류별 스타일
        Brush fg, btnBg, border;
        // Styling is chosen by exact label text: "확인" and "승인" get a filled accent button, "취소"
        // and "중단" an outlined button in a fixed color, and any other label a transparent button
        // with a secondary-colored border.
        switch (label)
        {
            case "확인" or "승인":
                fg = Brushes.White;
                btnBg = accent;
                border = accent;
                break;
            case "취소" or "중단":
                fg = new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26));
                btnBg = Brushes.Transparent;
                border = new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26));
                break;
            default: // "이번만" 등 보조 버튼
                fg = primary;
                btnBg = Brushes.Transparent;
                border = secondary;
                break;
        }

        var btn = new Border
        {
            MinWidth = 70, Height = 32, CornerRadius = new CornerRadius(8),
            Background = btnBg, BorderBrush = border, BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 0, 14, 0), Margin = new Thickness(6, 0, 0, 0),
            Cursor = Cursors.Hand,
            Child = new TextBlock
            {
                Text = label, FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = fg,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };

        // Hover feedback only changes opacity, so each button's own colors stay intact.
        btn.MouseEnter += (_, _) => btn.Opacity = 0.85;
        btn.MouseLeave += (_, _) => btn.Opacity = 1.0;
        return btn;
    }
}

/// <summary>슬래시 명령어 인자 해석 (순수 로직): 권한 순환, /verify 프롬프트, /mcp · /commit · 일반 명령의 인자.</summary>
public partial class ChatWindow
{
    /// <summary>
    /// Order defines the cycle used by NextPermission; the last entry wraps back to the first.
    /// </summary>
    private static readonly string[] PermissionRing = ["Deny", "Default", "AcceptEdits", "Plan", "BypassPermissions"];

    /// <summary>The next permission mode of the ring; a mode outside it goes back to Deny.</summary>
    private static string NextPermission(string current)
    {
        // Array.IndexOf uses ordinal, case-sensitive equality, so "plan" is not found and leads to
        // "Deny". For example, "Plan" is at index 3 and gives "BypassPermissions", and index 4
        // gives (4 + 1) % 5 = 0, which is "Deny".
        int i = Array.IndexOf(PermissionRing, current);
        return i < 0 ? "Deny" : PermissionRing[(i + 1) % PermissionRing.Length];
    }

    /// <summary>
    /// The command text is placed at the start, followed by a fixed instruction to verify with
    /// build and test and to report in exactly four bracketed sections.
    /// </summary>
    internal static string BuildVerifySystemPrompt(string command)
        => $"{command}: 작업 폴더의 변경 사항을 빌드와 테스트로 검증하고, 아래 네 섹션으로만 보고하세요.\n"
         + "[검증결과] 통과/실패와 실행한 명령\n"
         + "[실행요약] 수행한 검증 단계와 그 결과\n"
         + "[변경파일] 검증 대상이 된 파일 목록\n"
         + "[잔여리스크] 검증하지 못한 부분과 남은 위험";

    /// <summary>"/mcp" alone is "status"; otherwise the first word is the action and the rest the target.</summary>
    internal static (string action, string target) ParseMcpAction(string displayText)
    {
        // For example, "/mcp Enable my server" is stripped to "Enable my server" and split at the
        // first space into ("enable", "my server"); the action is lowercased and the rest keeps
        // its case.
        var (action, rest) = SplitAction(StripCommand(displayText, "/mcp"));
        return (action.Length == 0 ? "status" : action, rest);
    }

    /// <summary>The bare command is "open"; otherwise the first word is the action and the rest its argument.</summary>
    internal static (string action, string argument) ParseGenericAction(string displayText, string command)
    {
        // Works like ParseMcpAction with the command passed in, and an empty action becomes
        // "open". For example, "/skills" alone gives ("open", "").
        var (action, rest) = SplitAction(StripCommand(displayText, command));
        return (action.Length == 0 ? "open" : action, rest);
    }

    /// <summary>
    /// Checks run in a fixed order and the first failing one decides the label: disabled, then no
    /// runtime check, then any transport other than stdio (compared ignoring case), then not
    /// connected.
    /// </summary>
    internal static string ResolveMcpDisplayStatus(bool enabled, string transport, bool runtimeCheck, bool connected, int? toolCount)
    {
        if (!enabled) return "Disabled";
        if (!runtimeCheck) return "Enabled";
        if (!string.Equals(transport, "stdio", StringComparison.OrdinalIgnoreCase)) return "Configured";
        if (!connected) return "Disconnected";
        // A null tool count is treated as zero. A connected stdio server with zero tools is
        // reported as NeedsAuth rather than Connected.
        int n = toolCount ?? 0;
        return n > 0 ? $"Connected (도구 {n}개)" : $"NeedsAuth (도구 {n}개)";
    }

    /// <summary>"files:a, b :: message" commits only the listed files (each once); anything else is the message.</summary>
    internal static (List<string> files, string message) ParseCommitCommandInput(string input)
    {
        // The "files:" prefix is matched ignoring case. Text without it becomes the whole commit
        // message with an empty file list.
        var text = StripCommand(input, "/commit");
        if (!text.StartsWith("files:", StringComparison.OrdinalIgnoreCase)) return (new List<string>(), text);
        var body = text["files:".Length..];
        // Only the first "::" splits files from message. Without one, all of the body is the file
        // list and the message is empty.
        int sep = body.IndexOf("::", StringComparison.Ordinal);
        var fileList = sep < 0 ? body : body[..sep];
        var message = sep < 0 ? "" : body[(sep + 2)..].Trim();
        // For example, "files: a.cs, b.cs, a.cs :: fix" gives the files [a.cs, b.cs] and the
        // message "fix". Empty items and surrounding spaces are dropped, and duplicates are
        // removed with case-sensitive comparison, so "A.cs" and "a.cs" both stay.
        var files = fileList.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.Ordinal).ToList();
        return (files, message);
    }

    /// <summary>"name :: stdio command args..." or "name :: sse url" as an MCP server entry.</summary>
    internal static (bool ok, McpServerEntry? entry, string error) ParseMcpAddTarget(string target)
    {
        // The same usage text is appended to every error so the user sees the expected form.
        const string usage = "형식: <이름> :: stdio <명령> [인자...] 또는 <이름> :: sse <URL>";
        int sep = target.IndexOf("::", StringComparison.Ordinal);
        if (sep < 0) return (false, null, "'::' 구분자가 없습니다. " + usage);
        var name = target[..sep].Trim();
        // Everything after the first "::" is tokenized, so quoted commands or arguments that
        // contain spaces stay whole.
        var tokens = TokenizeCommand(target[(sep + 2)..]);
        // At least a transport and one more token are required; a blank name also fails.
        if (name.Length == 0 || tokens.Count < 2) return (false, null, usage);
        // The transport is lowercased for matching, but the error message below quotes the token
        // exactly as typed.
        var transport = tokens[0].ToLowerInvariant();
        var entry = new McpServerEntry { Name = name, Transport = transport };
        if (transport == "stdio")
        {
            // For example, "fs :: stdio npx -y srv" gives Command "npx" and Args [-y, srv].
            entry.Command = tokens[1];
            entry.Args = tokens.Skip(2).ToList();
        }
        else if (transport is "sse" or "http")
            entry.Url = tokens[1];
        else
            return (false, null, $"알 수 없는 전송 방식 '{tokens[0]}'. " + usage);
        // For "sse" and "http" only tokens[1] becomes the Url; any tokens after it are not used.
        return (true, entry, "");
    }

    /// <summary>Splits on spaces; a double-quoted part stays one token without its quotes.</summary>
    internal static List<string> TokenizeCommand(string text)
    {
        var tokens = new List<string>();
        var current = new System.Text.StringBuilder();
        // any records that the current token has started, so a pair of empty quotes still produces
        // an empty-string token and runs of spaces produce none.
        bool quoted = false, any = false;
        foreach (var ch in text)
        {
            // Quote characters only toggle quoting and are never copied, so a"b c"d becomes the
            // single token "ab cd".
            if (ch == '"') { quoted = !quoted; any = true; }
            else if (char.IsWhiteSpace(ch) && !quoted)
            {
                // Whitespace outside quotes ends the current token. Inside quotes it is appended
                // like any other character, so an unclosed quote carries the rest of the text into
                // one token.
                if (any) tokens.Add(current.ToString());
                current.Clear();
                any = false;
            }
            else { current.Append(ch); any = true; }
        }
        // Flushes the last token, since the text need not end with whitespace.
        if (any) tokens.Add(current.ToString());
        return tokens;
    }

    /// <summary>"server token": the first word is the server, the rest the token.</summary>
    internal static (bool ok, string serverName, string token, string error) ParseMcpLoginTarget(string target)
    {
        // lower is false so the server name and token keep their case. The token is everything
        // after the first space, trimmed, and may itself contain spaces.
        var (server, token) = SplitAction(target.Trim(), lower: false);
        if (server.Length == 0) return (false, "", "", "서버 이름과 토큰을 입력하세요: login <서버> <토큰>");
        if (token.Length == 0) return (false, server, "", $"'{server}'의 토큰을 입력하세요: login <서버> <토큰>");
        return (true, server, token, "");
    }

    private static string StripCommand(string text, string command)
    {
        var t = text.Trim();
        // The prefix match ignores case. If the text does not start with the command, it is
        // returned trimmed but otherwise unchanged, which is what lets the parsers also accept
        // argument-only text.
        return t.StartsWith(command, StringComparison.OrdinalIgnoreCase) ? t[command.Length..].Trim() : t;
    }

    private static (string first, string rest) SplitAction(string text, bool lower = true)
    {
        // Only a literal space is a separator; a tab leaves the whole text as the first word. Text
        // without a space gives ("text", "").
        int sp = text.IndexOf(' ');
        var first = sp < 0 ? text : text[..sp];
        return (lower ? first.ToLowerInvariant() : first, sp < 0 ? "" : text[(sp + 1)..].Trim());
    }
}

/// <summary>
/// The table's action tokens: a token whose command the registry holds runs it against the window
/// (IAgentChatContext); the others run the window's own action, or answer that they have none.
/// </summary>
public partial class ChatWindow : IAgentChatContext
{
    /// <summary>
    /// One router per window, built from the default registry. RunSlashActionAsync consults it
    /// before its own switch.
    /// </summary>
    private readonly InputRouter _inputRouter = new(SlashCommandRegistry.CreateDefault());

    SettingsService IAgentChatContext.Settings => _settings;
    LlmService IAgentChatContext.Llm => _llm;
    string IAgentChatContext.WorkFolder => GetCurrentWorkFolder();
    IReadOnlyList<SkillDefinition> IAgentChatContext.LoadedSkills => SkillService.Skills;
    /// <summary>
    /// A registry command that changes the model or plan mode calls this to refresh both header
    /// labels at once.
    /// </summary>
    void IAgentChatContext.UpdateSessionHeader() { UpdateModelLabel(); UpdatePlanModeUI(); }
    /// <summary>
    /// Removing from index 0 clears every message of the current conversation.
    /// </summary>
    void IAgentChatContext.ClearConversation() => RemoveMessagesFrom(0);

    Task IAgentChatContext.SendSystemMessageAsync(string message)
    {
        // Runs synchronously on the caller's thread and returns a completed task. It hides the
        // empty-state placeholder, since the chat now has content.
        AddMessageBubble("system", message);
        EmptyState.Visibility = Visibility.Collapsed;
        ForceScrollToEnd();
        return Task.CompletedTask;
    }

    async Task IAgentChatContext.CompactConversationAsync(CancellationToken ct)
    {
        ChatConversation? conv;
        // The current conversation is read under _convLock, and the work after that uses the local
        // copy. A missing conversation makes compaction a no-op.
        lock (_convLock) conv = _currentConversation;
        if (conv == null) return;
        // A budget of one token puts every conversation over it, so the condenser always runs.
        await ContextCondenser.CondenseIfNeededAsync(conv.Messages, _llm, 1, ct);
        // The condensed message list is saved and then re-rendered so that storage and the view
        // both show the compacted history.
        _storage.Save(conv);
        RenderMessages();
    }

    private async Task RunSlashActionAsync(string token, string text)
    {
        IAgentChatContext ctx = this;
        // The full input text is routed, not the token, so any command the registry recognizes
        // runs and skips the switch below even if the table gives it a token here.
        var route = _inputRouter.Route(text);
        if (route.Type == InputRouteType.SlashCommand)
        {
            // CancellationToken.None means a registry command run from here cannot be cancelled
            // through this call.
            await route.Command!.ExecuteAsync(route.CommandArgs, ctx, CancellationToken.None);
            return;
        }
        switch (token)
        {
            case "__NEW__": ExecuteCommand("new_conversation"); break;
            // 테마는 설정 창에서 고릅니다.
            case "__THEME__": ExecuteCommand("open_settings"); break;
            case "__EXPORT__": ExecuteCommand("export_conversation"); break;
            case "__STATS__": ExecuteCommand("open_statistics"); break;
            case "__RENAME__":
                // Calls the title's mouse-down handler directly with a null event argument.
                ChatTitle_MouseDown(ChatTitle, null!);
                var title = StripCommand(text, "/rename");
                // An argument after /rename is written into the title editor and committed at
                // once; a bare /rename calls only the handler above.
                if (title.Length > 0) { ChatTitleEdit.Text = title; CommitTitleEdit(); }
                break;
            case "__STATUS__":
                // Composed from the text currently shown in the status, model, plan-mode and
                // permission labels.
                await ctx.SendSystemMessageAsync($"상태: {StatusLabel.Text} · 모델: {ModelLabel.Text} · 플랜: {PlanModeValue.Text} · 권한: {PermissionLabel.Text}");
                break;
            case "__COST__":
                // An empty token/cost label gives a "no usage yet" message instead of an empty
                // figure.
                await ctx.SendSystemMessageAsync(StatusTokens.Text.Length > 0 ? $"토큰 · 비용: {StatusTokens.Text}" : "아직 표시할 사용량이 없습니다.");
                break;
            default:
                // Tokens the registry does not handle and the switch does not list end here. The
                // message names the first space-separated word of the input, for example
                // "/heapdump".
                await ctx.SendSystemMessageAsync($"{text.Split(' ')[0]}: 이 버전에서는 동작이 없는 명령입니다.");
                break;
        }
    }
}
