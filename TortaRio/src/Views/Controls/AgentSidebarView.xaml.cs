/*
 * Code-behind that turns the sidebar's clicks into events for a host to handle, and redraws the
 * conversation list from data the host passes in. Tab clicks store the new tab in _activeTab,
 * repaint the three tab borders through UpdateTabHighlight, then raise TabChanged. SetActiveTab
 * does the same but raises no event. RefreshConversations rebuilds the list from scratch, adding a
 * date header whenever GetDateGroup's label changes between neighbouring items. The collapse
 * button flips _isCollapsed, animates Width and hides the text parts before raising
 * CollapseToggled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TortaRio.Views.Controls;

/// <summary>
/// 전체 화면 AIPilot 모드의 좌측 사이드바.
/// Chat/Cowork/Code 탭, 대화 목록, 설정 등을 포함.
/// </summary>
public partial class AgentSidebarView : UserControl
{
    /// <summary>
    /// The click handlers only ever set "Chat", "Cowork" or "Code" here, but SetActiveTab stores
    /// any string, and an unknown one leaves all three tabs unhighlighted.
    /// </summary>
    private string _activeTab = "Chat";
    private bool _isCollapsed;

    /// <summary>탭 변경 이벤트 (Chat/Cowork/Code)</summary>
    public event EventHandler<string>? TabChanged;

    /// <summary>새 대화 요청</summary>
    public event EventHandler? NewChatRequested;

    /// <summary>대화 선택</summary>
    public event EventHandler<string>? ConversationSelected;

    /// <summary>전체 삭제 요청</summary>
    public event EventHandler? DeleteAllRequested;

    /// <summary>설정 열기 요청</summary>
    public event EventHandler? SettingsRequested;

    /// <summary>사이드바 접기/펼치기</summary>
    public event EventHandler<bool>? CollapseToggled;

    public bool IsCollapsed => _isCollapsed;
    public string ActiveTab => _activeTab;

    public AgentSidebarView()
    {
        InitializeComponent();
        // Matches the initial _activeTab so the Chat tab is painted as selected before any click.
        UpdateTabHighlight("Chat");
    }

    /// <summary>현재 탭을 외부에서 설정합니다.</summary>
    public void SetActiveTab(string tab)
    {
        _activeTab = tab;
        // No TabChanged is raised here, so a host can sync the sidebar without its own change
        // being echoed back to it.
        UpdateTabHighlight(tab);
    }

    /// <summary>대화 목록 항목</summary>
    public class ConversationItem
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public DateTime UpdatedAt { get; set; }
        public bool IsActive { get; set; }
    }

    /// <summary>대화 목록을 갱신합니다.</summary>
    public void RefreshConversations(IEnumerable<ConversationItem> items)
    {
        // Every call drops all previous rows and headers, so the full list must be passed each
        // time.
        ConversationList.Children.Clear();

        string? lastGroup = null;
        foreach (var item in items)
        {
            var group = GetDateGroup(item.UpdatedAt);
            // A header is added when the group differs from the previous item's, not once per
            // distinct group, so items must arrive sorted newest first; for example, groups today,
            // yesterday, today would print the "오늘" header twice.
            if (group != lastGroup)
            {
                lastGroup = group;
                var groupLabel = new TextBlock
                {
                    Text = group,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray,
                    Margin = new Thickness(8, 12, 0, 4)
                };
                ConversationList.Children.Add(groupLabel);
            }

            var border = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 1, 0, 1),
                Cursor = System.Windows.Input.Cursors.Hand,
                Tag = item.Id,
                Background = item.IsActive
                    ? TryFindResource("ItemHoverBackground") as Brush ?? Brushes.Transparent
                    : Brushes.Transparent,
            };

            var titleBlock = new TextBlock
            {
                Text = item.Title,
                FontSize = 12,
                Foreground = TryFindResource("PrimaryText") as Brush ?? Brushes.White,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 200,
            };

            border.Child = titleBlock;
            border.MouseLeftButtonUp += (s, e) =>
            {
                // The conversation Id travels in Tag and is read back from the sender rather than
                // captured from the loop variable.
                if (s is Border b && b.Tag is string convId)
                    ConversationSelected?.Invoke(this, convId);
            };
            border.MouseEnter += (s, _) =>
            {
                if (s is Border b) b.Background = TryFindResource("ItemHoverBackground") as Brush ?? Brushes.Transparent;
            };
            border.MouseLeave += (s, _) =>
            {
                // The active state is found by searching the items sequence passed to this call
                // for the row's Id, so only the active row returns to the highlight brush on leave
                // and the others go transparent.
                if (s is Border b && b.Tag is string id)
                    b.Background = items.Any(i => i.Id == id && i.IsActive)
                        ? TryFindResource("ItemHoverBackground") as Brush ?? Brushes.Transparent
                        : Brushes.Transparent;
            };

            ConversationList.Children.Add(border);
        }
    }

    private void TabChat_Click(object sender, MouseButtonEventArgs e)
    {
        _activeTab = "Chat";
        UpdateTabHighlight("Chat");
        TabChanged?.Invoke(this, "Chat");
    }

    private void TabCowork_Click(object sender, MouseButtonEventArgs e)
    {
        _activeTab = "Cowork";
        UpdateTabHighlight("Cowork");
        TabChanged?.Invoke(this, "Cowork");
    }

    private void TabCode_Click(object sender, MouseButtonEventArgs e)
    {
        _activeTab = "Code";
        UpdateTabHighlight("Code");
        TabChanged?.Invoke(this, "Code");
    }

    private void BtnNewChat_Click(object sender, MouseButtonEventArgs e)
    {
        NewChatRequested?.Invoke(this, EventArgs.Empty);
    }

    private void BtnDeleteAll_Click(object sender, MouseButtonEventArgs e)
    {
        DeleteAllRequested?.Invoke(this, EventArgs.Empty);
    }

    private void BtnSettings_Click(object sender, MouseButtonEventArgs e)
    {
        SettingsRequested?.Invoke(this, EventArgs.Empty);
    }

    private void BtnCollapse_Click(object sender, MouseButtonEventArgs e)
    {
        // The state flips first so the animation and the CollapseToggled handlers both see the new
        // value.
        _isCollapsed = !_isCollapsed;
        AnimateCollapse(_isCollapsed);
        CollapseToggled?.Invoke(this, _isCollapsed);
    }

    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
    }

    private void UpdateTabHighlight(string tab)
    {
        var accent = TryFindResource("AccentColor") as Brush ?? Brushes.DodgerBlue;
        var transparent = System.Windows.Media.Brushes.Transparent;

        TabChat.Background = tab == "Chat" ? accent : transparent;
        TabCowork.Background = tab == "Cowork" ? accent : transparent;
        TabCode.Background = tab == "Code" ? accent : transparent;

        // 탭 텍스트 색상
        SetTabTextColor(TabChat, tab == "Chat");
        SetTabTextColor(TabCowork, tab == "Cowork");
        SetTabTextColor(TabCode, tab == "Code");
    }

    private void SetTabTextColor(Border tab, bool isActive)
    {
        if (tab.Child is TextBlock tb)
            tb.Foreground = isActive
                ? System.Windows.Media.Brushes.White
                : TryFindResource("PrimaryText") as Brush ?? Brushes.White;
    }

    private void AnimateCollapse(bool collapse)
    {
        // 260 matches the Width set in the XAML, and 48 leaves a narrow strip for the header
        // button.
        var targetWidth = collapse ? 48.0 : 260.0;
        // The animation starts from the current Width, which during a running animation is its
        // animated value, so a second click mid-animation turns back from where the width is.
        var anim = new DoubleAnimation(Width, targetWidth, TimeSpan.FromMilliseconds(180))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        BeginAnimation(WidthProperty, anim);

        // 접힌 상태에서 텍스트 숨기기
        var vis = collapse ? Visibility.Collapsed : Visibility.Visible;
        // Only the title, search box and list are hidden; the tabs, new-chat button and bottom
        // actions stay in the collapsed strip.
        TxtTitle.Visibility = vis;
        TxtSearch.Visibility = vis;
        ConversationList.Visibility = vis;
    }

    /// <summary>
    /// Compares only the date part with the local today. With today on the 10th, the 9th gives "어제"
    /// and the 4th passes the check against the 3rd to give "이전 7일". The 3rd falls to the 30-day
    /// check. Dates older than 30 days get a year-month label, and future dates land in "이전 7일".
    /// </summary>
    private static string GetDateGroup(DateTime date)
    {
        var today = DateTime.Today;
        if (date.Date == today) return "오늘";
        if (date.Date == today.AddDays(-1)) return "어제";
        if (date.Date > today.AddDays(-7)) return "이전 7일";
        if (date.Date > today.AddDays(-30)) return "이전 30일";
        return date.ToString("yyyy-MM");
    }
}
