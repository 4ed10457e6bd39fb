/*
 * Code-behind for the settings window that builds several settings sections in code and wires each
 * control straight to the stored settings. Dock bar and dock item toggles change the launcher
 * settings object, save it at once, and ask the app to redraw the dock. The storage sections read
 * one analyzer report per refresh and list only non-empty categories; cleanup runs a modal picker,
 * then a confirmation, then the analyzer cleanup and a redraw. Reminder category toggles change
 * the list returned by the view model in place. The version label and the hotkey combo are filled
 * from assembly metadata and from the view model's current hotkey.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using TortaRio.Models;
using TortaRio.Themes;
using TortaRio.Services;
using TortaRio.ViewModels;
using Button        = System.Windows.Controls.Button;
using MouseEventArgs     = System.Windows.Input.MouseEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using KeyEventArgs       = System.Windows.Input.KeyEventArgs;
using Cursors            = System.Windows.Input.Cursors;

namespace TortaRio.Views;

/// <summary>
/// 설정 창.
/// </summary>
public partial class SettingsWindow : Window
{
    private void MoveNotifyTabContent()
    {
        // 탭 헤더를 숨기면서 Grid로 감쌌으므로 Content 경로 변경
        var mainGrid = Content as Grid;
        var tabControl = mainGrid?.Children.OfType<TabControl>().FirstOrDefault()
                         ?? FindVisualChild<TabControl>(this);
        if (tabControl == null) return;

        TabItem? notifyTab = null;
        // The foreach casts every item to TabItem, so every item in the TabControl must be a
        // TabItem; the first tab whose header text equals "알림" wins.
        foreach (TabItem tab in tabControl.Items)
        {
            if (tab.Header?.ToString() == "알림") { notifyTab = tab; break; }
        }

        var scrollViewer = notifyTab?.Content as ScrollViewer;
        if (scrollViewer?.Content is StackPanel panel)
        {
            // The children are copied to a list and the panel is cleared before re-adding, because
            // a WPF element can have only one parent; adding one still attached to the old panel
            // would throw.
            var children = panel.Children.Cast<UIElement>().ToList();
            panel.Children.Clear();
            foreach (var child in children)
                NotifyContent.Children.Add(child);
        }

        // Collapsing the emptied tab leaves the moved controls visible only in NotifyContent; if
        // no matching tab exists, nothing is moved or hidden.
        if (notifyTab != null)
            notifyTab.Visibility = Visibility.Collapsed;
    }
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        // Pre-order search: each child is tested before its own subtree, so for Window > Grid >
        // (Border > TabControl, TabControl) the one inside the Border is returned because the
        // Border comes first.
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T t) return t;
            var result = FindVisualChild<T>(child);
            if (result != null) return result;
        }
        return null;
    }
    private void BuildDockBarSettings()
    {
        var svc = CurrentApp?.SettingsService;
        if (svc == null) return;
        var launcher = svc.Settings.Launcher;

        // Initial values are assigned before any handler is attached, so loading them does not
        // trigger a save or a dock refresh.
        ChkDockAutoShow.IsChecked     = launcher.DockBarAutoShow;
        ChkDockRainbowGlow.IsChecked  = launcher.DockBarRainbowGlow;
        SliderDockOpacity.Value       = launcher.DockBarOpacity;

        // Turning auto-show on also calls ToggleDockBar; turning it off only stores and saves the
        // flag.
        ChkDockAutoShow.Checked   += (_, _) => { launcher.DockBarAutoShow = true;  svc.Save(); CurrentApp?.ToggleDockBar(); };
        ChkDockAutoShow.Unchecked += (_, _) => { launcher.DockBarAutoShow = false; svc.Save(); };
        ChkDockRainbowGlow.Checked   += (_, _) => { launcher.DockBarRainbowGlow = true;  svc.Save(); RefreshDock(); };
        ChkDockRainbowGlow.Unchecked += (_, _) => { launcher.DockBarRainbowGlow = false; svc.Save(); RefreshDock(); };
        // The slider saves and refreshes the dock on every value change, including each step of a
        // drag.
        SliderDockOpacity.ValueChanged += (_, e) => { launcher.DockBarOpacity = e.NewValue; svc.Save(); RefreshDock(); };

        if (DockItemsPanel == null) return;
        DockItemsPanel.Children.Clear();

        var toggleStyle = TryFindResource("ToggleSwitch") as Style;
        // This is the settings list itself, not a copy, so the toggle handlers below change the
        // stored item list directly and svc.Save persists it.
        var enabled = launcher.DockBarItems;
        foreach (var (key, emoji, label) in DockBarWindow.AvailableItems)
        {
            // Each row has a star-width label column and an auto-width toggle column, so the
            // toggle stays on the right edge.
            var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // 라벨만 표시
            var nameBlock = new TextBlock
            {
                Text = label ?? "",
                FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center,
                Foreground = TryFindResource("PrimaryText") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Black,
            };
            Grid.SetColumn(nameBlock, 0);
            row.Children.Add(nameBlock);

            // A toggle starts on when its key is already in the enabled list; toggles appear in
            // the order of AvailableItems, not the stored order.
            var cb = new System.Windows.Controls.CheckBox
            {
                IsChecked = enabled.Contains(key),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment   = VerticalAlignment.Center,
            };
            if (toggleStyle != null) cb.Style = toggleStyle;
            // Checked adds the key only if it is absent, and Unchecked removes every copy, so
            // repeated toggling never leaves duplicates behind.
            cb.Checked   += (_, _) => { if (!enabled.Contains(key)) enabled.Add(key); svc.Save(); RefreshDock(); };
            cb.Unchecked += (_, _) => { enabled.RemoveAll(x => x == key); svc.Save(); RefreshDock(); };
            Grid.SetColumn(cb, 1);
            row.Children.Add(cb);

            DockItemsPanel.Children.Add(row);
        }
    }

    private static SolidColorBrush BrushFromHex(string hex)
    {
        // Any exception from the theme helper, such as a malformed hex string, yields a gray brush
        // instead of propagating.
        try { return ThemeResourceHelper.HexBrush(hex); }
        catch { return new SolidColorBrush(System.Windows.Media.Colors.Gray); }
    }

    private static void RefreshDock() => CurrentApp?.RefreshDockBar();

    private void BtnDockResetPosition_Click(object sender, RoutedEventArgs e)
    {
        var result = CustomMessageBox.Show(
            "독 바를 화면 하단 중앙으로 이동하시겠습니까?",
            "독 바 위치 초기화",
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Any answer other than Yes, including closing the box, leaves the stored position
        // unchanged.
        if (result != MessageBoxResult.Yes) return;

        var svc = CurrentApp?.SettingsService;
        if (svc == null) return;
        // Both coordinates are set to -1 and saved, then the dock is refreshed so it reads the new
        // values.
        svc.Settings.Launcher.DockBarLeft = -1;
        svc.Settings.Launcher.DockBarTop  = -1;
        svc.Save();
        CurrentApp?.RefreshDockBar();
    }
    private void RefreshStorageInfo()
    {
        if (StorageSummaryText == null) return;
        // The analyzer is run again on every refresh, so the summary, drive line and detail rows
        // all come from the same report.
        var report = StorageAnalyzer.Analyze();
        StorageSummaryText.Text = $"앱 전체 사용량: {StorageAnalyzer.FormatSize(report.TotalAppUsage)}";
        StorageDriveText.Text = $"드라이브 {report.DriveLabel} 여유: {StorageAnalyzer.FormatSize(report.DriveFreeSpace)} / {StorageAnalyzer.FormatSize(report.DriveTotalSpace)}";

        if (StorageDetailPanel == null) return;
        StorageDetailPanel.Children.Clear();

        // The array fixes the display order of the categories; each entry pairs a label with one
        // size field of the report.
        var items = new (string Name, long Size)[]
        {
            ("대화 기록", report.Conversations),
            ("감사 로그", report.AuditLogs),
            ("앱 로그", report.Logs),
            ("코드 인덱스", report.CodeIndex),
            ("임베딩 DB", report.EmbeddingDb),
            ("클립보드 히스토리", report.ClipboardHistory),
            ("플러그인", report.Plugins),
            ("JSON 스킬", report.Skills),
        };

        foreach (var (name, size) in items)
        {
            // Categories of size zero get no row; for example, with no plugins installed the
            // plugin row is simply left out.
            if (size == 0) continue;
            var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var nameBlock = new TextBlock
            {
                Text = name, FontSize = 12,
                Foreground = TryFindResource("PrimaryText") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Black,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(nameBlock, 0);
            row.Children.Add(nameBlock);

            var sizeBlock = new TextBlock
            {
                Text = StorageAnalyzer.FormatSize(size), FontSize = 12,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                Foreground = System.Windows.Media.Brushes.Gray,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(sizeBlock, 1);
            row.Children.Add(sizeBlock);

            StorageDetailPanel.Children.Add(row);
        }
    }

    private void BtnStorageRefresh_Click(object sender, RoutedEventArgs e) => RefreshStorageInfo();

    private void RefreshStorageInfo2()
    {
        // Fills a second set of storage controls with the same report layout; it returns early
        // when StorageSummaryText2 or StorageDetailPanel2 is null.
        if (StorageSummaryText2 == null) return;
        var report = StorageAnalyzer.Analyze();
        StorageSummaryText2.Text = $"앱 전체 사용량: {StorageAnalyzer.FormatSize(report.TotalAppUsage)}";
        StorageDriveText2.Text = $"드라이브 {report.DriveLabel} 여유: {StorageAnalyzer.FormatSize(report.DriveFreeSpace)} / {StorageAnalyzer.FormatSize(report.DriveTotalSpace)}";
        if (StorageDetailPanel2 == null) return;
        StorageDetailPanel2.Children.Clear();
        var items = new (string Name, long Size)[]
        {
            ("대화 기록", report.Conversations), ("감사 로그", report.AuditLogs), ("앱 로그", report.Logs),
            ("코드 인덱스", report.CodeIndex), ("임베딩 DB", report.EmbeddingDb),
            ("클립보드 히스토리", report.ClipboardHistory), ("플러그인", report.Plugins), ("JSON 스킬", report.Skills),
        };
        foreach (var (name, size) in items)
        {
            if (size == 0) continue;
            var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var nameBlock = new TextBlock { Text = name, FontSize = 12,
                Foreground = TryFindResource("PrimaryText") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Black };
            Grid.SetColumn(nameBlock, 0); row.Children.Add(nameBlock);
            var sizeBlock = new TextBlock { Text = StorageAnalyzer.FormatSize(size), FontSize = 12,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"), Foreground = System.Windows.Media.Brushes.Gray };
            Grid.SetColumn(sizeBlock, 1); row.Children.Add(sizeBlock);
            StorageDetailPanel2.Children.Add(row);
        }
    }

    private void BtnStorageRefresh2_Click(object sender, RoutedEventArgs e) => RefreshStorageInfo2();

    private void BtnStorageCleanup_Click(object sender, RoutedEventArgs e)
    {
        // Each theme brush falls back to a fixed colour when the resource is missing, so the popup
        // can still be drawn without a loaded theme.
        var bg       = TryFindResource("LauncherBackground") as System.Windows.Media.Brush
                       ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(26, 27, 46));
        var textPri  = TryFindResource("PrimaryText")     as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.White;
        var textSec  = TryFindResource("SecondaryText")   as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;
        var bdr      = TryFindResource("BorderColor")     as System.Windows.Media.Brush
                       ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(75, 94, 252));
        var itemBg   = TryFindResource("ItemBackground")      as System.Windows.Media.Brush
                       ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(16, 255, 255, 255));
        var hoverBg  = TryFindResource("ItemHoverBackground") as System.Windows.Media.Brush
                       ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(34, 255, 255, 255));

        // ShadowColor is matched only as a Color value; a brush stored under that key falls back
        // to black.
        var shadowColor = TryFindResource("ShadowColor") is System.Windows.Media.Color sc
            ? sc : System.Windows.Media.Colors.Black;

        // WPF requires WindowStyle.None when AllowsTransparency is true; together they let the
        // rounded border and its shadow show without a window frame.
        var popup = new System.Windows.Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true,
            Background  = System.Windows.Media.Brushes.Transparent,
            Width = 360, SizeToContent = System.Windows.SizeToContent.Height,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
            Owner = this, ShowInTaskbar = false, Topmost = true,
        };

        // -1 means no choice was made; the cancel button and any other way of closing the popup
        // leave it at -1, and 0 means delete everything.
        int selectedDays = -1;

        // The 16-unit outer margin keeps the drop shadow inside the transparent window so it is
        // not cut off at the edges.
        var outerBorder = new System.Windows.Controls.Border
        {
            Background      = bg,
            CornerRadius    = new CornerRadius(14),
            BorderBrush     = bdr,
            BorderThickness = new Thickness(1),
            Margin          = new Thickness(16),
            Effect          = new DropShadowEffect
            {
                BlurRadius = 20, ShadowDepth = 4, Opacity = 0.30,
                Color = shadowColor,
            },
        };

        var stack = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };

        // 타이틀
        stack.Children.Add(new TextBlock
        {
            Text = "보관 기간 선택", FontSize = 15, FontWeight = FontWeights.SemiBold,
            Foreground = textPri, Margin = new Thickness(0, 0, 0, 6),
        });
        stack.Children.Add(new TextBlock
        {
            Text = "선택한 기간 이전의 데이터를 삭제합니다.\n※ 통계/대화 기록은 삭제되지 않습니다.",
            FontSize = 12, Foreground = textSec,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16),
        });

        // 옵션 버튼들
        var options = new (int Days, string Label)[]
        {
            (7,  "최근 7일만 보관"),
            (14, "최근 14일만 보관"),
            (30, "최근 30일만 보관"),
            (0,  "전체 삭제"),
        };

        foreach (var (days, lbl) in options)
        {
            // The zero-day option is the only one drawn with its own tinted background, border and
            // text colour.
            var isAll   = days == 0;
            var normalBg = isAll
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(24, 255, 68, 68))
                : itemBg;

            var btn = new System.Windows.Controls.Border
            {
                CornerRadius    = new CornerRadius(10),
                Cursor          = Cursors.Hand,
                Padding         = new Thickness(14, 10, 14, 10),
                Margin          = new Thickness(0, 0, 0, 6),
                Background      = normalBg,
                BorderBrush     = isAll
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(64, 255, 68, 68))
                    : bdr,
                BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = lbl, FontSize = 13,
                    Foreground = isAll
                        ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 102, 102))
                        : textPri,
                },
            };

            // The hover handler swaps the background and MouseLeave restores the option's own
            // normal brush, so the delete-all row keeps its tint after hover.
            btn.MouseEnter += (s, _) => { if (s is System.Windows.Controls.Border b) b.Background = hoverBg; };
            btn.MouseLeave += (s, _) => { if (s is System.Windows.Controls.Border b) b.Background = normalBg; };
            // Clicking an option records its day count and closes the popup, which ends the
            // ShowDialog call below.
            btn.MouseLeftButtonUp += (_, _) => { selectedDays = days; popup.Close(); };
            stack.Children.Add(btn);
        }

        // 취소 버튼
        var cancelBtn = new System.Windows.Controls.Border
        {
            CornerRadius = new CornerRadius(10),
            Cursor       = Cursors.Hand,
            Padding      = new Thickness(14, 8, 14, 8),
            Margin       = new Thickness(0, 6, 0, 0),
            Background   = System.Windows.Media.Brushes.Transparent,
            Child = new TextBlock { Text = "취소", FontSize = 12, Foreground = textSec, HorizontalAlignment = System.Windows.HorizontalAlignment.Center },
        };
        cancelBtn.MouseLeftButtonUp += (_, _) => popup.Close();
        stack.Children.Add(cancelBtn);

        outerBorder.Child = stack;
        popup.Content     = outerBorder;
        // ShowDialog blocks until the popup closes, so selectedDays is read only after the user
        // has chosen or cancelled.
        popup.ShowDialog();

        if (selectedDays < 0) return;
        // For example, choosing the 14-day option gives a prompt naming 14 days; choosing delete
        // all gives the separate all-data prompt.
        var desc = selectedDays == 0 ? "전체 데이터를 삭제합니다. 정말 진행하시겠습니까?" : $"최근 {selectedDays}일 이전의 데이터를 삭제합니다. 정말 진행하시겠습니까?";
        var confirm = CustomMessageBox.Show(desc, "삭제 확인", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;
        // The last argument is true only for the zero-day option; the returned byte count is
        // formatted for the result message.
        var freed = StorageAnalyzer.Cleanup(selectedDays, false, true, true, true, selectedDays == 0);
        CustomMessageBox.Show(StorageAnalyzer.FormatSize(freed) + "를 확보했습니다.", "정리 완료", MessageBoxButton.OK, MessageBoxImage.Information);
        // Only the first storage panel is redrawn after cleanup.
        RefreshStorageInfo();
    }


    private void BuildQuoteCategoryCheckboxes()
    {
        if (QuoteCategoryPanel == null) return;
        QuoteCategoryPanel.Children.Clear();

        // The view model's list is changed in place by the toggle handlers below.
        var enabled = _vm.GetReminderCategories();
        var toggleStyle = TryFindResource("ToggleSwitch") as Style;

        foreach (var (key, name, getCount) in TortaRio.Services.QuoteService.Categories)
        {
            // Each count is read once while the panel is built, so the labels keep these numbers
            // until the panel is rebuilt.
            var count = getCount();
            // Only the today_events category also shows today's match count; for example, a count
            // of 12 with 2 matches today gives "name (12개, 오늘 2개)".
            var label = key == "today_events"
                ? $"{name} ({count}개, 오늘 {TortaRio.Services.QuoteService.GetTodayMatchCount()}개)"
                : $"{name} ({count}개)";

            var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var nameBlock = new TextBlock
            {
                Text = label, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center,
                Foreground = TryFindResource("PrimaryText") as System.Windows.Media.Brush
                             ?? System.Windows.Media.Brushes.White,
            };
            Grid.SetColumn(nameBlock, 0);
            row.Children.Add(nameBlock);

            // The initial state matches keys without regard to case, and the key is stored in Tag
            // so the handlers read it from the sender.
            var cb = new System.Windows.Controls.CheckBox
            {
                IsChecked = enabled.Contains(key, StringComparer.OrdinalIgnoreCase),
                Tag = key, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
            };
            if (toggleStyle != null) cb.Style = toggleStyle;
            cb.Checked += (s, _) =>
            {
                if (s is System.Windows.Controls.CheckBox c && c.Tag is string k && !enabled.Contains(k))
                    enabled.Add(k);
            };
            cb.Unchecked += (s, _) =>
            {
                // Removal ignores case, so every stored spelling of the key is dropped.
                if (s is System.Windows.Controls.CheckBox c && c.Tag is string k)
                    enabled.RemoveAll(x => x.Equals(k, StringComparison.OrdinalIgnoreCase));
            };
            Grid.SetColumn(cb, 1);
            row.Children.Add(cb);

            QuoteCategoryPanel.Children.Add(row);
        }
    }

    private void SetVersionText()
    {
        try
        {
            // Reads the file version resource of the running assembly; ProductVersion is used
            // first, then FileVersion, then "?".
            var asm  = System.Reflection.Assembly.GetExecutingAssembly();
            var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(asm.Location);
            var ver  = info.ProductVersion ?? info.FileVersion ?? "?";
            // Build metadata after a plus sign is cut off, so "x.y.z+meta" becomes "x.y.z"; a plus
            // sign at index 0 is left in place.
            var plusIdx = ver.IndexOf('+');
            if (plusIdx > 0) ver = ver[..plusIdx];
            // Any failure while reading the version leaves the label showing only the product
            // name.
            VersionInfoText.Text = $"TortaRio  ·  v{ver}";
        }
        catch { VersionInfoText.Text = "TortaRio"; }
    }

    private void RefreshHotkeyBadges()
    {
    }

    /// <summary>
    /// 현재 Hotkey 값이 콤보에 없으면 맨 위에 사용자 정의 항목으로 추가해 강제 선택.
    /// 기본 항목 외 임의 조합도 표시·유지되도록 함.
    /// </summary>
    private void EnsureHotkeyInCombo()
    {
        if (HotkeyCombo == null) return;
        var hk = _vm.Hotkey;
        // A null, empty or blank hotkey adds nothing and leaves the current selection as it is.
        if (string.IsNullOrWhiteSpace(hk)) return;

        // Every combo item must be a ComboBoxItem for this cast; matching compares Tag to the
        // hotkey with exact, case-sensitive equality.
        foreach (ComboBoxItem existing in HotkeyCombo.Items)
        {
            // When a preset already carries this hotkey, the method returns without touching the
            // selection.
            if (existing.Tag is string t && t == hk) return;
        }
        // Spaces are added around each plus sign for display only; for example "Ctrl+Alt+Space" is
        // shown as "Ctrl + Alt + Space (사용자 정의)" while Tag keeps the compact form.
        var display = hk.Replace("+", " + ");
        var item = new ComboBoxItem
        {
            Content = $"{display} (사용자 정의)",
            Tag     = hk,
        };
        // The custom entry goes to index 0 and is selected, so the combo shows the stored hotkey
        // even when it is not one of the presets.
        HotkeyCombo.Items.Insert(0, item);
        HotkeyCombo.SelectedIndex = 0;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
    }
}
