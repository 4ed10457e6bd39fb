/*
 * Shows the session, model, plan and permission chips, and cycles the plan and permission modes on
 * click. Both mode strings live in fields so each click steps from the current value, and the
 * click handlers repaint through the same Set methods the host calls, keeping host-set and clicked
 * values on one path. After repainting, a click raises PlanModeChanged or PermissionModeChanged
 * with the new string; the model and settings buttons only raise events.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TortaRio.Views.Controls;

/// <summary>
/// 에이전트 세션 헤더바 — 세션 탭, 모델 선택, Plan/권한 토글, 설정 버튼.
/// </summary>
public partial class AgentSessionHeaderBar : UserControl
{
    public event EventHandler? ModelChipClicked;
    public event EventHandler<string>? PlanModeChanged;
    public event EventHandler<string>? PermissionModeChanged;
    public event EventHandler? SettingsRequested;

    /// <summary>
    /// Start values match the XAML's initial texts, Plan: Off and Ask.
    /// </summary>
    private string _planMode = "off";
    private string _permissionMode = "Ask";

    public AgentSessionHeaderBar()
    {
        InitializeComponent();
    }

    public void SetTabLabel(string tab) => TxtTabLabel.Text = tab;
    public void SetModel(string modelName)
    {
        // 모델명 축약 (20자 초과 시 말줄임)
        var display = modelName.Length > 20 ? modelName[..20] + "…" : modelName;
        // The cut here is at 20 characters, so a 25-character name shows its first 20 and "…".
        TxtModelChip.Text = display;
    }

    public void SetPlanMode(string mode)
    {
        // Stored as given, so an unrecognised mode displays Plan: Off yet is kept, and the next
        // click turns it into "off".
        _planMode = mode;
        // The icon then gets the accent brush and, for "off" only, is set back to secondary text;
        // each falls back to a fixed brush when the resource is missing.
        TxtPlanChip.Text = mode switch
        {
            "auto" => "Plan: Auto",
            "always" => "Plan: Always",
            _ => "Plan: Off",
        };
        // 색상 업데이트
        if (ChipPlan.Child is StackPanel sp && sp.Children[0] is TextBlock icon)
            icon.Foreground = TryFindResource("AccentColor") as System.Windows.Media.Brush
                ?? System.Windows.Media.Brushes.DodgerBlue;
        // off일 때는 약간 흐리게
        if (mode == "off" && ChipPlan.Child is StackPanel sp2 && sp2.Children[0] is TextBlock icon2)
            icon2.Foreground = TryFindResource("SecondaryText") as System.Windows.Media.Brush
                ?? System.Windows.Media.Brushes.Gray;
    }

    public void SetPermissionMode(string mode)
    {
        _permissionMode = mode;
        // The mode string is shown as is, with no mapping or truncation.
        TxtPermissionChip.Text = mode;
    }

    private void ChipModel_Click(object sender, MouseButtonEventArgs e)
        => ModelChipClicked?.Invoke(this, EventArgs.Empty);

    private void ChipPlan_Click(object sender, MouseButtonEventArgs e)
    {
        // Steps off → auto → always → off; any other stored value also goes to off.
        _planMode = _planMode switch
        {
            "off" => "auto",
            "auto" => "always",
            _ => "off",
        };
        SetPlanMode(_planMode);
        // Raised after the chip is repainted, so handlers find the header already showing the new
        // mode.
        PlanModeChanged?.Invoke(this, _planMode);
    }

    private void ChipPermission_Click(object sender, MouseButtonEventArgs e)
    {
        // Steps Ask → Auto → Deny → Bypass → Ask; matching is case-sensitive, so a stored "ask"
        // restarts at Ask.
        _permissionMode = _permissionMode switch
        {
            "Ask" => "Auto",
            "Auto" => "Deny",
            "Deny" => "Bypass",
            _ => "Ask",
        };
        SetPermissionMode(_permissionMode);
        PermissionModeChanged?.Invoke(this, _permissionMode);
    }

    private void BtnSettings_Click(object sender, MouseButtonEventArgs e)
        => SettingsRequested?.Invoke(this, EventArgs.Empty);
}
