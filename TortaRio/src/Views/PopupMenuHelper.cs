/*
 * Builds dark-themed pop-up menus from plain WPF elements: Create nests a StackPanel inside a
 * ScrollViewer inside a rounded, shadowed Border hosted by a Popup, and returns the popup together
 * with that panel. Callers append the Border, separator and header elements produced by the other
 * methods to the panel, then show the popup themselves. Colors come from ThemeResourceHelper or
 * from brushes the caller passes in.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace TortaRio.Views;

/// <summary>
/// 다크 테마 팝업 메뉴를 생성하는 경량 헬퍼.
/// Popup + Border + StackPanel(ScrollViewer 내장)로 구성되어
/// 기본 WPF ContextMenu의 흰색/Gold 테마를 완전히 대체합니다.
/// </summary>
public static class PopupMenuHelper
{
    /// <summary>
    /// 팝업 메뉴 컨테이너를 생성합니다.
    /// </summary>
    public static (Popup popup, StackPanel panel) Create(UIElement target, FrameworkElement owner,
        PlacementMode placement = PlacementMode.Top, double minWidth = 220, double maxHeight = 460)
    {
        // The owner element is used only for these two brush lookups; the popup is anchored to
        // target, not to owner.
        var bg = ThemeResourceHelper.Background(owner);
        var border = ThemeResourceHelper.Border(owner);

        // Fade animation and the rounded, shadowed container only render properly with
        // AllowsTransparency on. Because StaysOpen is false, a click outside the popup closes it.
        var popup = new Popup
        {
            StaysOpen = false,
            AllowsTransparency = true,
            PopupAnimation = PopupAnimation.Fade,
            PlacementTarget = target,
            Placement = placement,
        };

        var container = new Border
        {
            Background = bg,
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(6),
            MinWidth = minWidth,
            MaxHeight = maxHeight,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 16,
                ShadowDepth = 4,
                Opacity = 0.3,
                Color = Colors.Black,
            },
        };

        // The extra 20 covers the border's 6px padding and 1px edge on both sides (14px) plus
        // slack. With the default maxHeight of 460 the list scrolls past 440px, and the scroll bar
        // appears only then.
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = maxHeight - 20,
        };

        var panel = new StackPanel();
        scroll.Content = panel;
        container.Child = scroll;
        popup.Child = container;

        // Nothing here opens the popup, and the panel starts empty.
        return (popup, panel);
    }

    /// <summary>
    /// 팝업 메뉴 항목 (클릭 가능한 Border)을 생성합니다.
    /// </summary>
    public static Border MenuItem(string text, Brush foreground, Brush hoverBackground,
        Action? onClick = null, bool isChecked = false, string? icon = null,
        Brush? iconColor = null, double fontSize = 13)
    {
        // A Transparent background, rather than none, keeps the padding area hit-testable, so
        // hover and clicks register across the whole row.
        var item = new Border
        {
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 7, 10, 7),
            Margin = new Thickness(0, 1, 0, 1),
            Cursor = Cursors.Hand,
        };

        var grid = new Grid();
        // col is the label's column: 0 without an icon, 1 when an icon column comes first.
        int col = 0;
        if (!string.IsNullOrEmpty(icon))
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
            var iconBlock = new TextBlock
            {
                Text = icon,
                FontFamily = ThemeResourceHelper.SegoeMdl2,
                FontSize = 13,
                Foreground = iconColor ?? foreground,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(iconBlock, 0);
            grid.Children.Add(iconBlock);
            col = 1;
        }

        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var label = new TextBlock
        {
            Text = text,
            FontSize = fontSize,
            Foreground = foreground,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(label, col);
        grid.Children.Add(label);

        // 체크마크 칸 (항상 20px 공간 확보 — 텍스트 정렬 통일)
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        if (isChecked)
        {
            var check = new TextBlock
            {
                Text = "\uE73E",
                FontFamily = ThemeResourceHelper.SegoeMdl2,
                FontSize = 12,
                Foreground = ThemeResourceHelper.Brush("AccentColor", Brushes.DodgerBlue),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            // Columns are label and check (0, 1) without an icon, or icon, label and check (0, 1,
            // 2) with one. That places the check mark in the last column either way.
            Grid.SetColumn(check, (string.IsNullOrEmpty(icon) ? 1 : 2));
            grid.Children.Add(check);
        }

        item.Child = grid;

        // 호버 효과
        item.MouseEnter += (_, _) => item.Background = hoverBackground;
        // Leaving always resets to Transparent and does not restore any other background set
        // later.
        item.MouseLeave += (_, _) => item.Background = Brushes.Transparent;

        // 클릭 효과
        if (onClick != null)
            item.MouseLeftButtonUp += (_, _) => onClick();

        // The item holds no reference to the popup, so a click does not close the menu unless
        // onClick does.
        return item;
    }

    /// <summary>
    /// 팝업 메뉴 구분선을 생성합니다.
    /// </summary>
    public static Border Separator(Brush? color = null)
    {
        // The 8px side margins inset the 1px line from the menu's rounded edges.
        return new Border
        {
            Height = 1,
            Background = color ?? ThemeResourceHelper.Brush("SeparatorColor", Brushes.Gray),
            Margin = new Thickness(8, 4, 8, 4),
        };
    }

    /// <summary>
    /// 팝업 메뉴 섹션 헤더를 생성합니다.
    /// </summary>
    public static TextBlock SectionHeader(string text, Brush? foreground = null)
    {
        // The header is a bare TextBlock with no mouse handlers, so it never reacts to hover or
        // clicks.
        return new TextBlock
        {
            Text = text,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = foreground ?? ThemeResourceHelper.Brush("SecondaryText", Brushes.Gray),
            Margin = new Thickness(10, 8, 10, 4),
        };
    }

    /// <summary>Adds an icon item to the panel; the hover colour comes from the current theme.</summary>
    public static void AddItem(Panel panel, string icon, string text, Action onClick, Brush foreground,
        Brush iconColor, Brush? textColor = null)
        => panel.Children.Add(MenuItem(text, textColor ?? foreground,
            ThemeResourceHelper.Brush("ItemHoverBackground", Brushes.Transparent), onClick, icon: icon, iconColor: iconColor));

    /// <summary>Adds a separator line to the panel.</summary>
    public static void AddSeparator(Panel panel) => panel.Children.Add(Separator());

    /// <summary>Repaints the popup's frame with the owner's current theme brushes.</summary>
    public static void ApplyTheme(Popup popup, FrameworkElement owner)
    {
        if (popup.Child is not Border frame) return;
        frame.Background = ThemeResourceHelper.Background(owner);
        frame.BorderBrush = ThemeResourceHelper.Border(owner);
    }
}
