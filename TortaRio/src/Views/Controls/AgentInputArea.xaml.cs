/*
 * Turns typed text into a MessageSent event and keeps the panel's chips and send button in step
 * with the host. Ctrl+Enter and the send button both go through TrySend, which trims the text,
 * raises the event only when something is left, then clears the box and the attachment chips.
 * Setting IsStreaming turns the send button into a stop button, so the same click raises
 * StopRequested instead. The @, / and attach buttons only raise events; the host decides what to
 * do and calls back through AddAttachmentChip or UpdateChips.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TortaRio.Views.Controls;

/// <summary>
/// 에이전트 입력 영역 — 컨텍스트 칩 + 멀티라인 입력 + 도구 버튼 + 전송.
/// 전송 시 MessageSent 이벤트를 발생시킵니다.
/// </summary>
public partial class AgentInputArea : UserControl
{
    /// <summary>
    /// Backing flag for IsStreaming; BtnSend_Click reads it to choose between stopping and sending.
    /// </summary>
    private bool _isStreaming;

    /// <summary>
    /// Carries only the trimmed text; attachment chips hold just file names for display, so the
    /// host must track the attached files itself.
    /// </summary>
    public event EventHandler<string>? MessageSent;
    public event EventHandler? StopRequested;
    public event EventHandler? MentionRequested;
    public event EventHandler? SkillRequested;
    public event EventHandler? AttachRequested;

    public string Text
    {
        get => InputBox.Text;
        set => InputBox.Text = value;
    }

    public bool IsStreaming
    {
        get => _isStreaming;
        // Every set repaints the button, even when the value is unchanged.
        set { _isStreaming = value; UpdateSendButton(value); }
    }

    public AgentInputArea()
    {
        InitializeComponent();
    }

    public void UpdateChips(string model, string permission, string planMode)
    {
        // Names over 15 characters keep their first 15 plus an ellipsis, so a 16-character name
        // shows as 15 characters and "…".
        TxtModelChip.Text = model.Length > 15 ? model[..15] + "…" : model;
        TxtPermissionChip.Text = permission;
        // Any value other than "auto" or "always", including other casing such as "Auto", shows
        // Plan: Off.
        TxtPlanChip.Text = planMode switch
        {
            "auto" => "Plan: Auto",
            "always" => "Plan: Always",
            _ => "Plan: Off",
        };
    }

    public void AddAttachmentChip(string fileName)
    {
        // Brushes are looked up once here, so a chip keeps the theme colours it was created with;
        // a missing key yields null and leaves that brush unset.
        var chip = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(6, 2, 6, 2),
            Margin = new Thickness(0, 0, 4, 0),
            Background = TryFindResource("ItemBackground") as System.Windows.Media.Brush,
        };
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new TextBlock
        {
            Text = fileName, FontSize = 10,
            Foreground = TryFindResource("SecondaryText") as System.Windows.Media.Brush,
            MaxWidth = 100, TextTrimming = TextTrimming.CharacterEllipsis,
        });
        var removeBtn = new TextBlock
        {
            Text = "\uE711", FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            FontSize = 8, Foreground = TryFindResource("SecondaryText") as System.Windows.Media.Brush,
            Margin = new Thickness(4, 0, 0, 0), Cursor = System.Windows.Input.Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The closure captures this chip, so clicking its remove glyph drops only this chip and
        // leaves the others in place.
        removeBtn.MouseLeftButtonUp += (_, _) => AttachmentChips.Children.Remove(chip);
        panel.Children.Add(removeBtn);
        chip.Child = panel;
        AttachmentChips.Children.Add(chip);
    }

    public void ClearAttachments() => AttachmentChips.Children.Clear();

    public void FocusInput() => InputBox.Focus();

    private void InputBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Plain Enter is left to the TextBox, which takes returns because AcceptsReturn is true;
        // only Ctrl+Enter sends.
        if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            e.Handled = true;
            TrySend();
        }
    }

    private void InputBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // @ 멘션 자동 팝업은 UX 방해 — 수동 버튼 클릭만 허용
    }

    private void BtnSend_Click(object sender, MouseButtonEventArgs e)
    {
        // While streaming, the button only stops and never sends, so text typed during a reply
        // stays in the box.
        if (_isStreaming)
            StopRequested?.Invoke(this, EventArgs.Empty);
        else
            TrySend();
    }

    private void BtnMention_Click(object sender, MouseButtonEventArgs e)
        => MentionRequested?.Invoke(this, EventArgs.Empty);

    private void BtnSkill_Click(object sender, MouseButtonEventArgs e)
        => SkillRequested?.Invoke(this, EventArgs.Empty);

    private void BtnAttach_Click(object sender, MouseButtonEventArgs e)
        => AttachRequested?.Invoke(this, EventArgs.Empty);

    private void TrySend()
    {
        // Trimming first makes whitespace-only input count as empty, and handlers receive the
        // trimmed text rather than the raw box content.
        var text = InputBox.Text.Trim();
        if (string.IsNullOrEmpty(text)) return;

        // Handlers run before the box is cleared, so one reading Text during the event still sees
        // the untrimmed input.
        MessageSent?.Invoke(this, text);
        InputBox.Clear();
        ClearAttachments();
    }

    private void UpdateSendButton(bool streaming)
    {
        if (streaming)
        {
            IconSend.Text = "\uE71A"; // Cancel
            TxtSendLabel.Text = " 중단";
            BtnSend.Background = TryFindResource("ItemBackground") as System.Windows.Media.Brush;
        }
        else
        {
            IconSend.Text = "\uE724"; // Send
            TxtSendLabel.Text = " 전송";
            BtnSend.Background = TryFindResource("AccentColor") as System.Windows.Media.Brush;
        }
    }
}
