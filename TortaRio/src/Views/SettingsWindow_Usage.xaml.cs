/*
 * Shows only the agent settings panel whose sub-tab toggle is checked and collapses the others.
 * Selecting the tools sub-tab also renders its tool cards.
 */
using System.Windows;
using System.Windows.Controls;

namespace TortaRio.Views;

public partial class SettingsWindow
{
    // ── 에이전트 제어: 사이드바 대분류 → 세부 서브탭 ─────────────────────
    private void AgentSubTab_Checked(object sender, RoutedEventArgs e)
    {
        // The Checked event can fire while XAML is still loading, before the named panels exist,
        // so the handler stops if they are not yet created.
        if (AgentPanelCommon == null) return;
        AgentPanelCommon.Visibility     = AgentTabCommon.IsChecked     == true ? Visibility.Visible : Visibility.Collapsed;
        AgentPanelChat.Visibility       = AgentTabChat.IsChecked       == true ? Visibility.Visible : Visibility.Collapsed;
        AgentPanelCoworkCode.Visibility = AgentTabCoworkCode.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        AgentPanelCowork.Visibility     = AgentTabCowork.IsChecked     == true ? Visibility.Visible : Visibility.Collapsed;
        AgentPanelCode.Visibility       = AgentTabCode.IsChecked       == true ? Visibility.Visible : Visibility.Collapsed;
        // The Dev, Etc and Tools panels are null-checked separately from the first five panels.
        if (AgentPanelDev != null)
            AgentPanelDev.Visibility    = AgentTabDev.IsChecked   == true ? Visibility.Visible : Visibility.Collapsed;
        if (AgentPanelEtc != null)
            AgentPanelEtc.Visibility    = AgentTabEtc.IsChecked   == true ? Visibility.Visible : Visibility.Collapsed;
        if (AgentPanelTools != null)
        {
            var show = AgentTabTools.IsChecked == true;
            AgentPanelTools.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            // LoadToolCards runs each time this handler sees the tools tab checked, so the cards
            // are re-rendered on every selection.
            if (show) LoadToolCards();  // 도구 패널 선택 시 카드 렌더링
        }
    }

}
