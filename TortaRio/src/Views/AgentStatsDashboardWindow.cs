/*
 * The agent statistics dashboard opened from the settings: totals of the recorded agent sessions
 * for a chosen period (7 days, 30 days or all), with the most used tools, models, tabs and the
 * sessions per day.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TortaRio.Services;

namespace TortaRio.Views;

public sealed class AgentStatsDashboardWindow : Window
{
    private readonly StackPanel _body = new() { Margin = new Thickness(20, 12, 20, 20) };

    public AgentStatsDashboardWindow()
    {
        Title = "에이전트 통계";
        Width = 560;
        Height = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "LauncherBackground");

        var periods = new ComboBox { Width = 120, Margin = new Thickness(20, 16, 20, 0), HorizontalAlignment = HorizontalAlignment.Left };
        periods.Items.Add(new ComboBoxItem { Content = "최근 7일", Tag = 7 });
        periods.Items.Add(new ComboBoxItem { Content = "최근 30일", Tag = 30 });
        periods.Items.Add(new ComboBoxItem { Content = "전체", Tag = 0 });
        periods.SelectionChanged += (_, _) => Render((int)((ComboBoxItem)periods.SelectedItem).Tag);

        var root = new DockPanel();
        DockPanel.SetDock(periods, Dock.Top);
        root.Children.Add(periods);
        root.Children.Add(new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
        periods.SelectedIndex = 1;
    }

    private void Render(int days)
    {
        _body.Children.Clear();
        var s = AgentStatsService.Aggregate(days);
        Add($"세션 {s.TotalSessions:N0}회 · 도구 호출 {s.TotalToolCalls:N0}회", 16, "PrimaryText");
        Add($"토큰 {s.TotalTokens:N0} (입력 {s.TotalInputTokens:N0} / 출력 {s.TotalOutputTokens:N0})", 13, "SecondaryText");
        Add($"총 실행 시간 {TimeSpan.FromMilliseconds(s.TotalDurationMs):hh\\:mm\\:ss}", 13, "SecondaryText");
        Section("자주 쓴 도구", s.ToolFrequency);
        Section("모델별 세션", s.ModelBreakdown);
        Section("탭별 세션", s.TabBreakdown);
        Section("일자별 세션", s.DailySessions, byKey: true);
    }

    private void Section(string title, Dictionary<string, int> data, bool byKey = false)
    {
        var head = Add(title, 14, "AccentColor");
        head.Margin = new Thickness(0, 16, 0, 6);
        if (data.Count == 0) { Add("기록 없음", 12, "SecondaryText"); return; }
        var rows = byKey ? data.OrderBy(kv => kv.Key) : data.OrderByDescending(kv => kv.Value);
        int max = Math.Max(1, data.Values.Max());
        foreach (var (key, count) in rows)
        {
            var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
            var name = Text(key, 12, "PrimaryText");
            var bar = new Border { Height = 8, CornerRadius = new CornerRadius(4), HorizontalAlignment = HorizontalAlignment.Left, Width = 240.0 * count / max };
            bar.SetResourceReference(Border.BackgroundProperty, "AccentColor");
            var num = Text(count.ToString("N0"), 12, "SecondaryText");
            num.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(bar, 1);
            Grid.SetColumn(num, 2);
            grid.Children.Add(name);
            grid.Children.Add(bar);
            grid.Children.Add(num);
            _body.Children.Add(grid);
        }
    }

    private TextBlock Add(string text, double size, string brushKey)
    {
        var t = Text(text, size, brushKey);
        _body.Children.Add(t);
        return t;
    }

    private static TextBlock Text(string text, double size, string brushKey)
    {
        var t = new TextBlock { Text = text, FontSize = size, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        t.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        return t;
    }
}
