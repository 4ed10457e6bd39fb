/*
 * The dock bar: a small topmost strip of quick tools chosen in the settings (search box,
 * clipboard, capture, agent, clock, CPU/RAM). The app hands in what each tool does through the
 * On* callbacks; dragging the bar moves it and reports the new position.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TortaRio.Services;

namespace TortaRio.Views;

public sealed class DockBarWindow : FloatingWindow
{
    /// <summary>Every tool the bar can show: settings key, icon and label.</summary>
    public static readonly IReadOnlyList<(string Key, string Emoji, string Label)> AvailableItems =
    [
        ("launcher", "🔍", "빠른 검색"),
        ("clipboard", "📋", "클립보드 기록"),
        ("capture", "📷", "화면 캡처"),
        ("agent", "🤖", "에이전트"),
        ("clock", "🕐", "시계"),
        ("cpu", "📊", "CPU / 메모리"),
    ];

    public Action<string>? OnQuickSearch { get; set; }
    public Func<Task>? OnCapture { get; set; }
    public Action? OnOpenAgent { get; set; }
    public Action<double, double>? OnPositionChanged { get; set; }

    private readonly StackPanel _panel = new() { Orientation = Orientation.Horizontal };
    private readonly Border _frame;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private TextBlock? _clock;
    private TextBlock? _cpu;

    public DockBarWindow()
    {
        SizeToContent = SizeToContent.WidthAndHeight;

        _frame = SetFrame(_panel, 12, 1.5, new Thickness(8, 4, 8, 4));

        MouseLeftButtonDown += (_, e) =>
        {
            if (e.OriginalSource is TextBox) return;
            DragMove();
            OnPositionChanged?.Invoke(Left, Top);
        };
        _timer.Tick += (_, _) => Tick();
        Closed += (_, _) => { _timer.Stop(); PerformanceMonitorService.Instance.StopPolling(); };
    }

    /// <summary>Rebuilds the bar from the enabled keys, in their order.</summary>
    public void BuildFromSettings(List<string> items)
    {
        _panel.Children.Clear();
        _clock = _cpu = null;
        foreach (var key in items)
        {
            UIElement? el = key switch
            {
                "launcher" => MakeSearchBox(),
                "clipboard" => MakeButton("📋", "클립보드 기록", () => OnQuickSearch?.Invoke("#")),
                "capture" => MakeButton("📷", "화면 캡처", () => _ = OnCapture?.Invoke()),
                "agent" => MakeButton("🤖", "에이전트", () => OnOpenAgent?.Invoke()),
                "clock" => _clock = MakeText(),
                "cpu" => _cpu = MakeText(),
                _ => null,
            };
            if (el != null) _panel.Children.Add(el);
        }
        if (_cpu != null) PerformanceMonitorService.Instance.StartPolling();
        else PerformanceMonitorService.Instance.StopPolling();
        Tick();
        if (_clock != null || _cpu != null) _timer.Start(); else _timer.Stop();
    }

    /// <summary>Opacity, position (negative = centred at the top of the work area) and the rainbow border.</summary>
    public void ApplySettings(double opacity, double left, double top, bool rainbowGlow)
    {
        Opacity = Math.Clamp(opacity, 0.2, 1.0);
        UpdateLayout();
        var area = SystemParameters.WorkArea;
        if (left < 0 || top < 0)
        {
            Left = area.Left + (area.Width - ActualWidth) / 2;
            Top = area.Top + 8;
        }
        else
        {
            Left = left;
            Top = top;
        }

        if (rainbowGlow)
        {
            var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
            string[] hues = ["#FF5F6D", "#FFC371", "#47E891", "#2EC5FF", "#8E54E9"];
            for (int i = 0; i < hues.Length; i++)
                brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(hues[i]), i / (double)(hues.Length - 1)));
            _frame.BorderBrush = brush;
        }
        else
        {
            _frame.SetResourceReference(Border.BorderBrushProperty, "BorderColor");
        }
    }

    private void Tick()
    {
        if (_clock != null) _clock.Text = DateTime.Now.ToString("HH:mm");
        if (_cpu != null)
        {
            var perf = PerformanceMonitorService.Instance;
            _cpu.Text = $"CPU {perf.CpuPercent:0}%  RAM {perf.RamPercent:0}%";
        }
    }

    private TextBox MakeSearchBox()
    {
        var box = new TextBox { Width = 160, Margin = new Thickness(4), VerticalContentAlignment = VerticalAlignment.Center, BorderThickness = new Thickness(0) };
        box.SetResourceReference(TextBox.BackgroundProperty, "ItemBackground");
        box.SetResourceReference(TextBox.ForegroundProperty, "PrimaryText");
        box.ToolTip = "빠른 검색 (Enter)";
        box.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            OnQuickSearch?.Invoke(box.Text);
            box.Clear();
        };
        return box;
    }

    private static Border MakeButton(string emoji, string tip, Action onClick)
    {
        var b = new Border
        {
            Child = new TextBlock { Text = emoji, FontSize = 16 },
            Padding = new Thickness(6, 3, 6, 3),
            Margin = new Thickness(2),
            CornerRadius = new CornerRadius(6),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            ToolTip = tip,
        };
        b.MouseEnter += (_, _) => b.SetResourceReference(Border.BackgroundProperty, "ItemHoverBackground");
        b.MouseLeave += (_, _) => b.Background = Brushes.Transparent;
        b.MouseLeftButtonUp += (_, e) => { e.Handled = true; onClick(); };
        b.MouseLeftButtonDown += (_, e) => e.Handled = true;
        return b;
    }

    private static TextBlock MakeText()
    {
        var t = new TextBlock { FontSize = 12, Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        t.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryText");
        return t;
    }
}
