/*
 * Implements three input helpers of the chat window: running a slash command picked from a paged
 * popup list, a popup of ready-made prompts for dropped files, and a card that lists an agent's
 * planned steps. A picked command is shown as a chip inside InputBox. _activeSlashCmd records
 * which command the chip holds, and the box's left padding is widened so typed text starts after
 * the chip. HideSlashChip undoes both. ParseSlashCommand later splits the sent text into a system
 * prompt and the visible message. The planning card keeps its progress bar, percentage text and
 * step rows in fields so later events can update them in place.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.Services.Agent;
using TortaRio.SDK;
using TortaRio.Themes;

namespace TortaRio.Views;

public partial class ChatWindow : Window
{
    private void ExecuteSlashSelectedItem()
    {
        // The selected index is relative to the visible page, so the page offset is added. For
        // example, offset 8 and selected index 2 gives item 10 of the full match list.
        var absoluteIdx = _slashPageOffset + _slashSelectedIndex;
        // No selection (-1) or an index past a list that has shrunk both return without acting.
        if (absoluteIdx < 0 || absoluteIdx >= _slashAllMatches.Count) return;

        var (cmd, _, isSkill) = _slashAllMatches[absoluteIdx];
        // Only entries flagged as skills are looked up. A built-in command has no skill and counts
        // as available, and so does a skill that Find does not return.
        var skill   = isSkill ? SkillService.Find(cmd.TrimStart('/')) : null;
        var isAvail = skill?.IsAvailable ?? true;
        if (!isAvail) return;

        SlashPopup.IsOpen   = false;
        // Resetting to -1 puts the selection back into the value the range check above rejects.
        _slashSelectedIndex = -1;

        // /help is never made into a chip. It empties the input and opens the help window instead.
        if (cmd.Equals("/help", StringComparison.OrdinalIgnoreCase))
        {
            InputBox.Text = "";
            ShowSlashHelpWindow();
        }
        else
        {
            // ShowSlashChip empties the input, so focus returns to an empty box ready for the
            // command's argument.
            ShowSlashChip(cmd);
            InputBox.Focus();
        }
    }

    /// <summary>슬래시 명령 즐겨찾기 토글.</summary>
    private void ToggleSlashFavorite(string cmd)
    {
        var favs = Llm.FavoriteSlashCommands;
        // The match ignores case, and the stored spelling is the one removed. Toggling "/search"
        // removes a stored "/Search".
        var existing = favs.FirstOrDefault(f => f.Equals(cmd, StringComparison.OrdinalIgnoreCase));
        if (existing != null) favs.Remove(existing); else favs.Add(cmd);
        _settings.Save();
        // 팝업 새로고침 (입력 텍스트 트리거)
        var text = InputBox.Text;
        // The text is cleared while the handler is detached, so no popup logic runs on empty text.
        // Restoring the original text with the handler attached fires TextChanged once, which
        // rebuilds the popup with the new favorites.
        InputBox.TextChanged -= InputBox_TextChanged;
        InputBox.Text = "";
        InputBox.TextChanged += InputBox_TextChanged;
        InputBox.Text = text; // 팝업 다시 트리거
    }

    // ─── 슬래시 명령 칩 ──────────────────────────────────────────────────────

    private void ShowSlashChip(string cmd)
    {
        // A non-null _activeSlashCmd is what HideSlashChip checks to know a chip is shown.
        _activeSlashCmd        = cmd;
        SlashChipText.Text     = cmd;
        SlashCommandChip.Visibility = Visibility.Visible;
        // A forced layout pass updates ActualWidth for the new text. A chip that was collapsed
        // until now would otherwise still measure 0.
        SlashCommandChip.UpdateLayout();
        // For example, a left margin of 8 and a chip width of 60 give padding 74, so typed text
        // begins 6 px right of the chip.
        var pad = SlashCommandChip.Margin.Left + SlashCommandChip.ActualWidth + 6;
        InputBox.Padding = new Thickness(pad, 10, 14, 10);
        InputBox.Text    = "";
    }

    /// <summary>슬래시 명령 칩 제거.
    /// restoreText=true 이면 칩 명령어(예: "/검색 ")를 InputBox 에 복원합니다.
    /// 백스페이스로 칩을 지울 때는 false 를 전달해 기존 텍스트 보존.</summary>
    private void HideSlashChip(bool restoreText = false)
    {
        // Calling this while no chip is shown does nothing.
        if (_activeSlashCmd == null) return;
        var cmd = _activeSlashCmd;
        _activeSlashCmd = null;
        SlashCommandChip.Visibility = Visibility.Collapsed;
        // This returns the left padding to 14, matching the right, which removes the offset
        // ShowSlashChip added.
        InputBox.Padding = new Thickness(14, 10, 14, 10);
        if (restoreText)
        {
            InputBox.Text    = cmd + " ";
            // The caret goes after the trailing space so typing continues as the command's
            // argument.
            InputBox.CaretIndex = InputBox.Text.Length;
        }
    }

    // 시스템 프롬프트와 실제 입력을 분리하여 반환.
    // LLM 에는 systemPrompt 가 실리고, UI 메시지와 세션 저장에는 원문만 표시됩니다.
    private (string? systemPrompt, string userMessage) ParseSlashCommand(string input)
    {
        // 고정 슬래시 명령
        foreach (var (cmd, (_, prompt, _)) in SlashCommandCatalog.Commands)
        {
            // The command must end the input or be followed by white space, so "/statusline" is
            // not read as "/status".
            if (!input.StartsWith(cmd, StringComparison.OrdinalIgnoreCase)
                || input.Length > cmd.Length && !char.IsWhiteSpace(input[cmd.Length])) continue;
            // The "__HELP__" prompt marks help: no system prompt is sent and the input is returned
            // unchanged.
            if (prompt == "__HELP__") return (null, input); // /help는 시스템 프롬프트 없이 원문 반환
            string msg = input[cmd.Length..].Trim();
            // "/cmd  hello " yields "hello". A bare "/cmd" yields "/cmd" itself, so the message is
            // never empty.
            return (prompt, string.IsNullOrEmpty(msg) ? cmd : msg);
        }

        // 사용자 정의 스킬 — 이름만으로 인식
        foreach (var skill in SkillService.Skills)
        {
            // Skills are checked only after every built-in command has failed, so a built-in that
            // matches the same prefix takes precedence.
            var cmd = $"/{skill.Name}";
            if (!input.StartsWith(cmd, StringComparison.OrdinalIgnoreCase)) continue;
            string msg = input[cmd.Length..].Trim();
            // With no argument the skill's Label becomes the message. The prompt gets the typed
            // arguments and its inline commands' output (run off the UI thread in the chat's work
            // folder); the skill's runtime policy, when it has one, follows for the agent loop.
            var directive = SkillService.BuildRuntimeDirective(skill);
            var folder = GetCurrentWorkFolder();
            var body = Task.Run(() => SkillService.PrepareSkillBodyAsync(skill, msg, folder, CancellationToken.None)).GetAwaiter().GetResult();
            var prompt = directive.Length == 0 ? body : body + "\n\n" + directive;
            return (prompt, string.IsNullOrEmpty(msg) ? skill.Label : msg);
        }

        // Input that matches nothing goes out as-is, with no system prompt.
        return (null, input);
    }

    // ─── 드래그 앤 드롭 액션 메뉴 ────────────────────────────────────────────

    private void ShowDropActionMenu(string[] files)
    {
        // Only the first file's extension picks the category for the whole drop, so the array must
        // hold at least one path.
        var ext = Path.GetExtension(files[0]).ToLowerInvariant();
        // The sets are tested in the order code, data, image. An extension found in none of them
        // falls to "document".
        var category = CodeExtensions.Contains(ext) ? "code"
            : DataExtensions.Contains(ext) ? "data"
            : ImageExtensions.Contains(ext) ? "image"
            : "document";

        // A category with no entry falls back to the "document" actions. The indexer throws if
        // that key is also absent.
        var actions = DropActions.GetValueOrDefault(category) ?? DropActions["document"];

        // The field is replaced below, so the previous popup is closed while it can still be
        // reached.
        _dropActionPopup?.SetValue(Popup.IsOpenProperty, false);

        var panel = new StackPanel();

        // 파일 미리보기 헤더
        var header = new TextBlock
        {
            Text = "📎 " + Path.GetFileName(files[0]) + (files.Length > 1 ? $" 외 {files.Length - 1}개" : ""),
            FontSize = 11, Foreground = ThemeResourceHelper.Secondary(this),
            Margin = new Thickness(12, 8, 12, 6),
        };
        // With three files the header shows the first name followed by " 외 2개".
        panel.Children.Add(header);

        var hoverBrush = ThemeResourceHelper.HoverBg(this);
        var accentBrush = ThemeResourceHelper.Accent(this);
        var primaryBrush = ThemeResourceHelper.Primary(this);

        foreach (var (label, icon, prompt) in actions)
        {

            var row = new Border
            {
                Background = Brushes.Transparent, CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(4, 1, 4, 1),
                Cursor = Cursors.Hand,
            };
            var rowPanel = new StackPanel { Orientation = Orientation.Horizontal };
            rowPanel.Children.Add(new TextBlock { Text = icon, FontFamily = ThemeResourceHelper.SegoeMdl2, FontSize = 13,
                Foreground = accentBrush, VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0) });
            rowPanel.Children.Add(new TextBlock { Text = label, FontSize = 13,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = primaryBrush, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            row.Child = rowPanel;
            row.MouseEnter += (_, _) => row.Background = hoverBrush;
            row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
            // A click closes the popup and attaches every dropped file, not just the first. It
            // then puts the action's prompt in the input with the caret at the end, and sends
            // right away when DragDropAutoSend is on.
            row.MouseLeftButtonUp += (_, _) =>
            {
                if (_dropActionPopup != null) _dropActionPopup.IsOpen = false;
                foreach (var f in files) AddAttachedFile(f);
                InputBox.Text = prompt;
                InputBox.CaretIndex = InputBox.Text.Length;
                InputBox.Focus();
                if (Llm.DragDropAutoSend) SendMessageAsync();
            };
            panel.Children.Add(row);
        }

        // "첨부만 하기" 버튼
        var attachOnly = new Border
        {
            Background = Brushes.Transparent, CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(4, 1, 4, 1),
            Cursor = Cursors.Hand,
        };
        var attachPanel = new StackPanel { Orientation = Orientation.Horizontal };
        attachPanel.Children.Add(new TextBlock { Text = "\uE723", FontFamily = ThemeResourceHelper.SegoeMdl2, FontSize = 13,
            Foreground = ThemeResourceHelper.Secondary(this),
            VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        attachPanel.Children.Add(new TextBlock { Text = "첨부만", FontSize = 13, Foreground = ThemeResourceHelper.Secondary(this),
            VerticalAlignment = System.Windows.VerticalAlignment.Center });
        attachOnly.Child = attachPanel;
        attachOnly.MouseEnter += (_, _) => attachOnly.Background = hoverBrush;
        attachOnly.MouseLeave += (_, _) => attachOnly.Background = Brushes.Transparent;
        // The attach-only path attaches the files but leaves the input text unchanged.
        attachOnly.MouseLeftButtonUp += (_, _) =>
        {
            if (_dropActionPopup != null) _dropActionPopup.IsOpen = false;
            foreach (var f in files) AddAttachedFile(f);
            InputBox.Focus();
        };
        panel.Children.Add(attachOnly);

        var popupBorder = new Border
        {
            Background = ThemeResourceHelper.Background(this), CornerRadius = new CornerRadius(12),
            BorderBrush = ThemeResourceHelper.Border(this), BorderThickness = new Thickness(1),
            Padding = new Thickness(4, 4, 4, 6), Child = panel, MinWidth = 200,
            Effect = new DropShadowEffect
            {
                Color = Colors.Black, BlurRadius = 16, ShadowDepth = 4, Opacity = 0.3,
            },
        };

        // StaysOpen false closes the popup on any click outside it. AllowsTransparency must be
        // true for the fade animation and the rounded, shadowed border to render.
        _dropActionPopup = new Popup
        {
            PlacementTarget    = InputBorder,
            Placement          = PlacementMode.Top,
            StaysOpen          = false,
            AllowsTransparency = true,
            PopupAnimation     = PopupAnimation.Fade,
            Child              = popupBorder,
        };
        _dropActionPopup.IsOpen = true;
    }

}
