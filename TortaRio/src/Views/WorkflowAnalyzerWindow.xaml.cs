/*
 * Shows a stream of agent events as a clickable timeline and turns the same events into three
 * bottleneck charts: a waterfall, time per tool, and a token trend. OnAgentEvent moves each event
 * onto the UI thread and updates the running totals and summary cards. It then hands the event to
 * CollectBottleneckData, which fills the waterfall list, the per-tool time table and the
 * per-iteration token list, and appends a timeline node. The charts are rebuilt from scratch from
 * those collections whenever a Complete event arrives or the bottleneck tab is opened. All timings
 * are millisecond offsets from _startTime, so Reset, which restarts that clock and clears every
 * collection and counter, should run before a new session. The window draws its own title bar,
 * hides rather than closes, and answers WM_NCHITTEST itself so its borders resize.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using TortaRio.Services.Agent;

namespace TortaRio.Views;

/// <summary>
/// 에이전트 워크플로우 분석기 — 독립 윈도우.
/// 타임라인 + 병목 분석(폭포수/도구시간/토큰추이) 표시.
/// X로 닫기, 최소화 가능.
/// </summary>
public partial class WorkflowAnalyzerWindow : Window
{
    /// <summary>
    /// Running totals shown on the summary cards; only OnAgentEvent increments them and only Reset
    /// zeroes them.
    /// </summary>
    private int _totalToolCalls;
    private int _totalInputTokens;
    private int _totalOutputTokens;
    private int _maxIteration;
    private int _successCount;
    private int _failCount;
    /// <summary>
    /// Zero point both for the elapsed-time card and for every waterfall offset; set at
    /// construction and again at each Reset.
    /// </summary>
    private DateTime _startTime = DateTime.Now;
    /// <summary>
    /// Read once from settings in the constructor; here it only decides the badge text.
    /// </summary>
    private string _logLevel = "simple";
    /// <summary>
    /// Turned off by the ScrollChanged handler when the user scrolls away from the bottom, so new
    /// nodes do not pull the view down while older ones are being read.
    /// </summary>
    private bool _autoScroll = true;
    /// <summary>
    /// Holds "timeline" or "bottleneck"; UpdateTabVisuals shows one scroller and collapses the
    /// other based on it.
    /// </summary>
    private string _activeTab = "timeline";

    // 병목 분석 데이터
    private readonly List<WaterfallEntry> _waterfallEntries = new();
    /// <summary>
    /// Key is the tool name, value is the sum of ElapsedMs over every ToolResult for that tool.
    /// </summary>
    private readonly Dictionary<string, long> _toolTimeAccum = new();
    /// <summary>
    /// Holds one tuple per iteration number; token counts from several events of the same iteration
    /// are added into that single entry.
    /// </summary>
    private readonly List<(int iteration, int inTokens, int outTokens)> _tokenTrend = new();
    /// <summary>
    /// Offset in ms of the last Thinking, ToolCall or ToolResult, used as the start of the next LLM
    /// segment; 0 means no anchor yet, so no LLM segment is recorded.
    /// </summary>
    private long _lastEventMs;

    /// <summary>
    /// One waterfall bar: StartMs is an offset from _startTime, and Type ("llm" or "tool") picks
    /// the bar colour when it is not highlighted as slow.
    /// </summary>
    private record WaterfallEntry(string Label, long StartMs, long DurationMs, string Type, bool IsBottleneck = false);

    public WorkflowAnalyzerWindow()
    {
        InitializeComponent();
        // The hook is added on SourceInitialized because the window handle, and with it the
        // HwndSource, does not exist before then.
        SourceInitialized += (_, _) =>
        {
            var h = (HwndSource?)PresentationSource.FromVisual(this);
            h?.AddHook(WndProc);
        };
        var app = System.Windows.Application.Current as App;
        // Falls back to "simple" when the app, the settings service or the value is missing; any
        // unrecognised value also shows as SIMPLE below.
        _logLevel = app?.SettingsService?.Settings.Llm.AgentLogLevel ?? "simple";
        LogLevelBadge.Text = _logLevel switch
        {
            "debug" => "DEBUG",
            "detailed" => "DETAILED",
            _ => "SIMPLE",
        };
        // Positioned on Loaded because ActualWidth and ActualHeight are only known after layout;
        // this puts the window 20 px in from the bottom-right corner of the work area.
        Loaded += (_, _) =>
        {
            var wa = SystemParameters.WorkArea;
            Left = wa.Right - ActualWidth - 20;
            Top = wa.Bottom - ActualHeight - 20;
            UpdateTabVisuals();
        };

        TimelineScroller.ScrollChanged += (_, e) =>
        {
            // Being within 30 px of the bottom counts as "at the end". For example, extent 1000,
            // viewport 400 and offset 580 leave a gap of 20, so auto-scroll stays on.
            _autoScroll = Math.Abs(e.ExtentHeight - e.ViewportHeight - e.VerticalOffset) < 30;
        };
    }

    // ─── 이벤트 수신 ──────────────────────────────────────────────────────

    /// <summary>외부에서 에이전트 이벤트를 전달한다.</summary>
    public void OnAgentEvent(AgentEvent evt)
    {
        // Events may come from a worker thread. Invoke blocks the caller until the re-entrant call
        // has finished on the UI thread, and the return stops the event being handled twice.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => OnAgentEvent(evt));
            return;
        }

        // 요약 갱신
        if (evt.Iteration > _maxIteration) _maxIteration = evt.Iteration;
        // Only positive token counts are added, so zero or negative fields never lower the totals.
        if (evt.InputTokens > 0) _totalInputTokens += evt.InputTokens;
        if (evt.OutputTokens > 0) _totalOutputTokens += evt.OutputTokens;
        // A ToolResult counts as a success and an Error as a failure; ToolCall counts attempts
        // separately.
        if (evt.Type == AgentEventType.ToolCall) _totalToolCalls++;
        if (evt.Type == AgentEventType.ToolResult) _successCount++;
        if (evt.Type == AgentEventType.Error) _failCount++;

        // The elapsed card is recomputed only here and in Reset, so it advances when events arrive
        // rather than on a timer.
        UpdateSummaryCards();

        // 병목 분석 데이터 수집
        CollectBottleneckData(evt);

        // 타임라인 노드 추가
        var node = CreateTimelineNode(evt);
        // Nodes are added whichever tab is active, so the timeline stays complete while the
        // bottleneck tab is showing.
        TimelinePanel.Children.Add(node);

        // Auto-scroll follows the newest node only when the user has not scrolled up.
        if (_autoScroll)
            TimelineScroller.ScrollToEnd();

        // 상태 바 갱신
        StatusText.Text = evt.Type switch
        {
            AgentEventType.Complete => "✓ 완료",
            AgentEventType.Error => $"⚠ 오류: {Truncate(evt.Summary, 60)}",
            AgentEventType.ToolCall => $"실행 중: {evt.ToolName}",
            AgentEventType.Thinking => "사고 중...",
            AgentEventType.Planning => "계획 수립 중...",
            _ => StatusText.Text,
        };

        // 완료 시 병목 차트 자동 렌더링
        if (evt.Type == AgentEventType.Complete)
            RenderBottleneckCharts();
    }

    /// <summary>타임라인 초기화.</summary>
    public void Reset()
    {
        // Clears the visible timeline; the detail panel's Tag is cleared too so UpdateTabVisuals
        // does not bring back details for a node that no longer exists.
        TimelinePanel.Children.Clear();
        DetailPanel.Visibility = Visibility.Collapsed;
        DetailPanel.Tag = null;
        _startTime = DateTime.Now;
        _totalToolCalls = _totalInputTokens = _totalOutputTokens = 0;
        _maxIteration = _successCount = _failCount = 0;
        _waterfallEntries.Clear();
        _toolTimeAccum.Clear();
        _tokenTrend.Clear();
        // Zeroing the anchor stops the first ToolCall of the next run from creating an LLM segment
        // that spans back into the previous run.
        _lastEventMs = 0;
        UpdateSummaryCards();
        // Charts are only emptied here; their placeholder messages appear on the next render.
        ClearBottleneckCharts();
        StatusText.Text = "대기 중...";
    }

    /// <summary>병목 분석 탭으로 전환.</summary>
    public void SwitchToBottleneckTab()
    {
        // Public entry point that matches the tab click; it re-renders because the charts are
        // otherwise rebuilt only on Complete.
        _activeTab = "bottleneck";
        UpdateTabVisuals();
        RenderBottleneckCharts();
    }

    /// <summary>타임라인 탭으로 전환.</summary>
    public void SwitchToTimelineTab()
    {
        _activeTab = "timeline";
        UpdateTabVisuals();
    }

    // ─── 탭 전환 ─────────────────────────────────────────────────────────

    private void TabTimeline_Click(object sender, MouseButtonEventArgs e)
    {
        _activeTab = "timeline";
        UpdateTabVisuals();
    }

    /// <summary>
    /// Re-rendering on every switch picks up events that arrived since the last Complete.
    /// </summary>
    private void TabBottleneck_Click(object sender, MouseButtonEventArgs e)
    {
        _activeTab = "bottleneck";
        UpdateTabVisuals();
        RenderBottleneckCharts();
    }

    /// <summary>
    /// Restyles both tab headers from _activeTab and swaps the visible content area.
    /// </summary>
    private void UpdateTabVisuals()
    {
        // Theme brushes are looked up at call time, with hard-coded fallbacks when the resource
        // dictionary lacks them.
        var accent = TryFindResource("AccentColor") as Brush ?? Brushes.CornflowerBlue;
        var itemBg = TryFindResource("ItemBackground") as Brush ?? new SolidColorBrush(Color.FromArgb(0x15, 0xFF, 0xFF, 0xFF));
        var primaryText = TryFindResource("PrimaryText") as Brush ?? Brushes.White;
        bool isTimeline = _activeTab == "timeline";

        TabTimeline.Background = isTimeline ? accent : itemBg;
        TabBottleneck.Background = !isTimeline ? accent : itemBg;
        TabTimelineIcon.Foreground = isTimeline ? Brushes.White : primaryText;
        TabTimelineText.Foreground = isTimeline ? Brushes.White : primaryText;
        TabBottleneckIcon.Foreground = !isTimeline ? Brushes.White : primaryText;
        TabBottleneckText.Foreground = !isTimeline ? Brushes.White : primaryText;

        TimelineScroller.Visibility = isTimeline ? Visibility.Visible : Visibility.Collapsed;
        BottleneckScroller.Visibility = !isTimeline ? Visibility.Visible : Visibility.Collapsed;
        // The detail panel shows only on the timeline tab, and only after a node has been clicked
        // (Tag holds the selected event).
        DetailPanel.Visibility = isTimeline && DetailPanel.Tag != null ? Visibility.Visible : Visibility.Collapsed;
    }

    // ─── 병목 데이터 수집 ─────────────────────────────────────────────────

    private void CollectBottleneckData(AgentEvent evt)
    {
        // Converts the event time to an offset: an event 2.5 s after _startTime gives 2500.
        long currentMs = (long)(evt.Timestamp - _startTime).TotalMilliseconds;

        // A Thinking event with a positive iteration only sets the anchor; the time until the next
        // ToolCall is then counted as LLM time.
        if (evt.Type == AgentEventType.Thinking && evt.Iteration > 0)
        {
            _lastEventMs = currentMs;
        }
        else if (evt.Type == AgentEventType.ToolCall)
        {
            if (_lastEventMs > 0)
            {
                // For example, an anchor at 1200 and a ToolCall at 4700 give "LLM #n" starting at
                // 1200 and lasting 3500. Gaps of 100 ms or less are dropped as noise.
                long llmDur = currentMs - _lastEventMs;
                if (llmDur > 100)
                    _waterfallEntries.Add(new WaterfallEntry($"LLM #{evt.Iteration}", _lastEventMs, llmDur, "llm"));
            }
            // The anchor moves to the call so that back-to-back calls do not reuse an old start.
            _lastEventMs = currentMs;
        }
        else if (evt.Type == AgentEventType.ToolResult && evt.ElapsedMs > 0)
        {
            // The tool bar is placed backwards from the moment its result arrived: a result at
            // 9000 with ElapsedMs 2500 spans 6500 to 9000.
            long toolStart = currentMs - evt.ElapsedMs;
            _waterfallEntries.Add(new WaterfallEntry(evt.ToolName, toolStart, evt.ElapsedMs, "tool"));

            string toolName = evt.ToolName;
            // GetValueOrDefault yields 0 for the first result of a tool, so the first add simply
            // stores its time.
            _toolTimeAccum[toolName] = _toolTimeAccum.GetValueOrDefault(toolName) + evt.ElapsedMs;
            // Anchoring at the result makes the time until the next ToolCall or Complete count as
            // LLM time.
            _lastEventMs = currentMs;
        }
        else if (evt.Type == AgentEventType.Complete && _lastEventMs > 0)
        {
            // The closing LLM segment runs from the last anchor to Complete, with the same 100 ms
            // floor.
            long lastLlm = currentMs - _lastEventMs;
            if (lastLlm > 100)
                _waterfallEntries.Add(new WaterfallEntry("LLM (마무리)", _lastEventMs, lastLlm, "llm"));
        }

        // Events without an iteration number are left out of the trend; FindIndex is a linear
        // search that merges repeated iterations into one point.
        if ((evt.InputTokens > 0 || evt.OutputTokens > 0) && evt.Iteration > 0)
        {
            int idx = _tokenTrend.FindIndex(t => t.iteration == evt.Iteration);
            if (idx >= 0)
            {
                var t = _tokenTrend[idx];
                _tokenTrend[idx] = (evt.Iteration, t.inTokens + evt.InputTokens, t.outTokens + evt.OutputTokens);
            }
            else
            {
                _tokenTrend.Add((evt.Iteration, evt.InputTokens, evt.OutputTokens));
            }
        }
    }

    // ─── 병목 차트 렌더링 ─────────────────────────────────────────────────

    private void ClearBottleneckCharts()
    {
        WaterfallCanvas.Children.Clear();
        ToolTimePanel.Children.Clear();
        TokenTrendCanvas.Children.Clear();
    }

    /// <summary>
    /// Clears all three charts and redraws them from the collected data in a fixed order.
    /// </summary>
    private void RenderBottleneckCharts()
    {
        ClearBottleneckCharts();
        RenderWaterfallChart();
        RenderToolTimeChart();
        RenderTokenTrendChart();
    }

    /// <summary>폭포수 차트 — 각 단계의 실행 시간을 수평 막대로 표시.</summary>
    private void RenderWaterfallChart()
    {
        // With no entries a placeholder is shown. Children[0] is that TextBlock, because the
        // canvas was emptied just before.
        if (_waterfallEntries.Count == 0)
        {
            WaterfallCanvas.Height = 40;
            WaterfallCanvas.Children.Add(new TextBlock
            {
                Text = "실행 데이터가 없습니다",
                FontSize = 11,
                Foreground = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray,
            });
            Canvas.SetLeft(WaterfallCanvas.Children[0], 10);
            Canvas.SetTop(WaterfallCanvas.Children[0], 10);
            return;
        }

        // The average covers LLM and tool entries together. With durations 1000, 1000 and 4000 the
        // average is 2000, so 4000 (at least 2× average) turns red and the 1000s keep their type
        // colours; at least 1.5× turns orange.
        double avgDur = _waterfallEntries.Average(e => e.DurationMs);
        // The time axis runs from 0 to the latest end among all entries; the guard prevents a
        // division by zero.
        long totalMs = _waterfallEntries.Max(e => e.StartMs + e.DurationMs);
        if (totalMs <= 0) totalMs = 1;

        const double barHeight = 18;
        double labelWidth = 90;
        // ActualWidth is 0 before layout, so a width of 480 is assumed then.
        double availWidth = WaterfallCanvas.ActualWidth > 0 ? WaterfallCanvas.ActualWidth : 480;
        // 60 px is kept on the right for the duration text; with 480 available the bar area is 330
        // px.
        double chartWidth = availWidth - labelWidth - 60;
        // Each row takes 22 px (18 bar plus 4 spacing), plus 10 px padding, with a minimum canvas
        // height of 60.
        double totalHeight = _waterfallEntries.Count * (barHeight + 4) + 10;
        WaterfallCanvas.Height = Math.Max(totalHeight, 60);

        for (int i = 0; i < _waterfallEntries.Count; i++)
        {
            var entry = _waterfallEntries[i];
            double y = i * (barHeight + 4) + 4;

            Color barColor;
            if (entry.DurationMs >= avgDur * 2)
                barColor = Color.FromRgb(0xEF, 0x44, 0x44);
            else if (entry.DurationMs >= avgDur * 1.5)
                barColor = Color.FromRgb(0xF9, 0x73, 0x16);
            else if (entry.Type == "llm")
                barColor = Color.FromRgb(0x60, 0xA5, 0xFA);
            else
                barColor = Color.FromRgb(0x34, 0xD3, 0x99);

            var label = new TextBlock
            {
                Text = Truncate(entry.Label, 12),
                FontSize = 10,
                FontFamily = new FontFamily("Consolas"),
                Foreground = new SolidColorBrush(barColor),
                Width = labelWidth,
                TextAlignment = TextAlignment.Right,
            };
            Canvas.SetLeft(label, 0);
            Canvas.SetTop(label, y + 2);
            WaterfallCanvas.Children.Add(label);

            // Scales time to pixels: StartMs 1500 out of totalMs 6000 with chartWidth 330 gives x
            // = 82.5. Widths never drop below 3 px, so very short steps stay visible.
            double barX = (double)entry.StartMs / totalMs * chartWidth;
            double barW = Math.Max((double)entry.DurationMs / totalMs * chartWidth, 3);

            var bar = new Rectangle
            {
                Width = barW,
                Height = barHeight - 4,
                Fill = new SolidColorBrush(barColor),
                RadiusX = 3, RadiusY = 3,
                Opacity = 0.85,
                ToolTip = $"{entry.Label}: {FormatMs(entry.DurationMs)}",
            };
            // Bars start after the 90 px label column plus an 8 px gap.
            Canvas.SetLeft(bar, labelWidth + 8 + barX);
            Canvas.SetTop(bar, y + 1);
            WaterfallCanvas.Children.Add(bar);

            var durLabel = new TextBlock
            {
                Text = FormatMs(entry.DurationMs),
                FontSize = 9,
                Foreground = new SolidColorBrush(barColor),
                FontFamily = new FontFamily("Consolas"),
            };
            Canvas.SetLeft(durLabel, labelWidth + 8 + barX + barW + 4);
            Canvas.SetTop(durLabel, y + 3);
            WaterfallCanvas.Children.Add(durLabel);

            if (entry.DurationMs >= avgDur * 2)
            {
                var bnLabel = new TextBlock { Text = "🔴", FontSize = 9 };
                // The red marker sits 44 px past where the duration text starts, leaving room for
                // that text.
                Canvas.SetLeft(bnLabel, labelWidth + 8 + barX + barW + 44);
                Canvas.SetTop(bnLabel, y + 2);
                WaterfallCanvas.Children.Add(bnLabel);
            }
        }
    }

    /// <summary>도구 시간 차트 — 도구별 누적 실행 시간 수평 막대.</summary>
    private void RenderToolTimeChart()
    {
        ToolTimePanel.Children.Clear();

        // The chart shows its placeholder when no tool times exist, even if LLM segments were
        // recorded.
        if (_toolTimeAccum.Count == 0)
        {
            ToolTimePanel.Children.Add(new TextBlock
            {
                Text = "도구 실행 데이터가 없습니다",
                FontSize = 11,
                Foreground = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray,
                Margin = new Thickness(0, 4, 0, 4),
            });
            return;
        }

        // All LLM segments are summed into a single "LLM 호출" row next to the tools, added only
        // when the sum is positive.
        long llmTotal = _waterfallEntries.Where(e => e.Type == "llm").Sum(e => e.DurationMs);
        var entries = _toolTimeAccum.Select(kv => (name: kv.Key, ms: kv.Value)).ToList();
        if (llmTotal > 0) entries.Add(("LLM 호출", llmTotal));
        var sorted = entries.OrderByDescending(e => e.ms).ToList();
        long maxMs = sorted.Max(e => e.ms);
        if (maxMs <= 0) maxMs = 1;

        foreach (var (name, ms) in sorted)
        {
            // Every row tied with the largest time is marked red, except the LLM row, which is
            // always blue.
            bool isBottleneck = ms == sorted[0].ms;
            var color = name == "LLM 호출" ? Color.FromRgb(0x60, 0xA5, 0xFA) :
                        isBottleneck ? Color.FromRgb(0xEF, 0x44, 0x44) :
                        Color.FromRgb(0x34, 0xD3, 0x99);

            var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });

            var nameTb = new TextBlock
            {
                Text = Truncate(name, 12),
                FontSize = 11,
                FontFamily = new FontFamily("Consolas"),
                Foreground = new SolidColorBrush(color),
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            };
            Grid.SetColumn(nameTb, 0);

            // 막대: 너비는 Grid 컬럼 비율로 자동 결정
            double barWidth = (double)ms / maxMs;
            var barBorder = new Border
            {
                Background = new SolidColorBrush(color),
                CornerRadius = new CornerRadius(3),
                Height = 14,
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = 0,
                Opacity = 0.8,
            };
            var barContainer = new Border { Margin = new Thickness(0, 2, 0, 2) };
            barContainer.Child = barBorder;
            // The width is set on SizeChanged because the star column's real width is known only
            // after layout; a minimum of 4 px keeps tiny values visible.
            barContainer.SizeChanged += (_, _) => barBorder.Width = Math.Max(barContainer.ActualWidth * barWidth, 4);
            Grid.SetColumn(barContainer, 1);

            var valueTb = new TextBlock
            {
                Text = FormatMs(ms),
                FontSize = 10,
                Foreground = new SolidColorBrush(color),
                FontFamily = new FontFamily("Consolas"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 0, 0),
            };
            Grid.SetColumn(valueTb, 2);

            row.Children.Add(nameTb);
            row.Children.Add(barContainer);
            row.Children.Add(valueTb);
            ToolTimePanel.Children.Add(row);
        }
    }

    /// <summary>토큰 추이 선 그래프.</summary>
    private void RenderTokenTrendChart()
    {
        TokenTrendCanvas.Children.Clear();

        // A line needs at least two points, and the message tells "no data" apart from "only one
        // iteration".
        if (_tokenTrend.Count < 2)
        {
            TokenTrendCanvas.Height = 40;
            TokenTrendCanvas.Children.Add(new TextBlock
            {
                Text = _tokenTrend.Count == 0 ? "토큰 데이터가 없습니다" : "2회 이상 반복이 필요합니다",
                FontSize = 11,
                Foreground = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray,
            });
            Canvas.SetLeft(TokenTrendCanvas.Children[0], 10);
            Canvas.SetTop(TokenTrendCanvas.Children[0], 10);
            return;
        }

        // The plot area is the top 90 px; the iteration labels go just below it inside the 100 px
        // canvas.
        TokenTrendCanvas.Height = 100;
        double availWidth = TokenTrendCanvas.ActualWidth > 0 ? TokenTrendCanvas.ActualWidth : 480;
        double canvasHeight = 90;
        double marginLeft = 45;
        double marginRight = 10;
        double chartWidth = availWidth - marginLeft - marginRight;

        var sorted = _tokenTrend.OrderBy(t => t.iteration).ToList();
        // One Y scale is shared by both lines, set by the largest input or output count across
        // iterations.
        int maxToken = sorted.Max(t => Math.Max(t.inTokens, t.outTokens));
        if (maxToken <= 0) maxToken = 1;

        // Y축 그리드 라인 + 라벨
        for (int i = 0; i <= 2; i++)
        {
            // Draws three grid lines at 0, half and the maximum: with maxToken 12000 the labels
            // are 0, 6k and 12k at y = 90, 45 and 0.
            double y = canvasHeight * (1.0 - i / 2.0);
            int val = maxToken * i / 2;

            var line = new Line
            {
                X1 = marginLeft, Y1 = y, X2 = availWidth - marginRight, Y2 = y,
                Stroke = TryFindResource("BorderColor") as Brush ?? Brushes.Gray,
                StrokeThickness = 0.5,
                Opacity = 0.4,
            };
            TokenTrendCanvas.Children.Add(line);

            var lbl = new TextBlock
            {
                Text = val >= 1000 ? $"{val / 1000.0:F0}k" : val.ToString(),
                FontSize = 9,
                Foreground = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray,
                TextAlignment = TextAlignment.Right,
                Width = marginLeft - 6,
            };
            Canvas.SetLeft(lbl, 0);
            Canvas.SetTop(lbl, y - 6);
            TokenTrendCanvas.Children.Add(lbl);
        }

        // 입력 토큰 선
        var inPoints = sorted.Select((t, i) => new Point(
            marginLeft + (double)i / (sorted.Count - 1) * chartWidth,
            canvasHeight * (1.0 - (double)t.inTokens / maxToken))).ToList();

        DrawPolyline(inPoints, "#3B82F6");

        // 출력 토큰 선
        var outPoints = sorted.Select((t, i) => new Point(
            marginLeft + (double)i / (sorted.Count - 1) * chartWidth,
            canvasHeight * (1.0 - (double)t.outTokens / maxToken))).ToList();

        DrawPolyline(outPoints, "#10B981");

        // X축 라벨
        foreach (var t in sorted)
        {
            // Iterations are unique in _tokenTrend, so this index equals the loop position.
            int idx = sorted.FindIndex(x => x.iteration == t.iteration);
            double x = marginLeft + (double)idx / (sorted.Count - 1) * chartWidth;
            var lbl = new TextBlock
            {
                Text = $"#{t.iteration}",
                FontSize = 9,
                Foreground = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray,
            };
            // Shifting 8 px left roughly centres the label under its point.
            Canvas.SetLeft(lbl, x - 8);
            Canvas.SetTop(lbl, canvasHeight + 2);
            TokenTrendCanvas.Children.Add(lbl);
        }

        // 범례
        var legend = new StackPanel { Orientation = Orientation.Horizontal };
        legend.Children.Add(CreateLegendDot("#3B82F6", "입력"));
        legend.Children.Add(CreateLegendDot("#10B981", "출력"));
        // Canvas.SetRight anchors the legend to the right edge, whatever the width.
        Canvas.SetRight(legend, 10);
        Canvas.SetTop(legend, 0);
        TokenTrendCanvas.Children.Add(legend);

        // 컨텍스트 급증 경고
        if (sorted.Count >= 3)
        {
            // Warns only with at least three iterations, input rising strictly at every step, and
            // the last value over twice the first: 1000, 1500, 2500 warns, but 1000, 1500, 1500
            // does not.
            var inValues = sorted.Select(t => t.inTokens).ToList();
            bool growing = true;
            for (int i = 1; i < inValues.Count; i++)
            {
                if (inValues[i] <= inValues[i - 1]) { growing = false; break; }
            }
            if (growing && inValues[^1] > inValues[0] * 2)
            {
                var warn = new TextBlock
                {
                    Text = "⚠ 컨텍스트 크기 급증",
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44)),
                    FontWeight = FontWeights.SemiBold,
                };
                Canvas.SetLeft(warn, marginLeft + 4);
                Canvas.SetTop(warn, 0);
                TokenTrendCanvas.Children.Add(warn);
            }
        }
    }

    /// <summary>
    /// Draws the line first and then a 6 px dot over each point; the dot is offset by its 3 px
    /// radius so it is centred.
    /// </summary>
    private void DrawPolyline(List<Point> points, string colorHex)
    {
        if (points.Count < 2) return;
        var color = (Color)ColorConverter.ConvertFromString(colorHex);

        var polyline = new Polyline
        {
            Stroke = new SolidColorBrush(color),
            StrokeThickness = 2,
            StrokeLineJoin = PenLineJoin.Round,
        };
        foreach (var p in points) polyline.Points.Add(p);
        TokenTrendCanvas.Children.Add(polyline);

        foreach (var p in points)
        {
            var dot = new Ellipse
            {
                Width = 6, Height = 6,
                Fill = new SolidColorBrush(color),
            };
            Canvas.SetLeft(dot, p.X - 3);
            Canvas.SetTop(dot, p.Y - 3);
            TokenTrendCanvas.Children.Add(dot);
        }
    }

    /// <summary>
    /// Builds one legend entry: a coloured dot followed by text in the same colour.
    /// </summary>
    private static StackPanel CreateLegendDot(string colorHex, string text)
    {
        var color = (Color)ColorConverter.ConvertFromString(colorHex);
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 0, 0, 0) };
        sp.Children.Add(new Ellipse
        {
            Width = 6, Height = 6,
            Fill = new SolidColorBrush(color),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 3, 0),
        });
        sp.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 9,
            Foreground = new SolidColorBrush(color),
            VerticalAlignment = VerticalAlignment.Center,
        });
        return sp;
    }

    // ─── 타임라인 노드 생성 ───────────────────────────────────────────────

    private Border CreateTimelineNode(AgentEvent evt)
    {
        // Shares GetEventVisual with ShowDetail, so the node and the detail panel show the same
        // title.
        var (icon, iconColor, title) = GetEventVisual(evt);

        // A Transparent background, rather than none, lets the whole node receive hover and click
        // hit tests; Tag keeps the event with its node.
        var node = new Border
        {
            Background = Brushes.Transparent,
            Margin = new Thickness(0, 1, 0, 1),
            Padding = new Thickness(8, 6, 8, 6),
            CornerRadius = new CornerRadius(8),
            Cursor = Cursors.Hand,
            Tag = evt,
        };

        var grid = new Grid();
        // Three columns: 28 px for the icon, 3 px for the connector line, and the rest for the
        // content.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var dot = new Border
        {
            Width = 22, Height = 22,
            CornerRadius = new CornerRadius(11),
            Background = new SolidColorBrush(iconColor),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0),
        };
        dot.Child = new TextBlock
        {
            Text = icon,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 10,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(dot, 0);
        grid.Children.Add(dot);

        var line = new Rectangle
        {
            Width = 2,
            Fill = TryFindResource("BorderColor") as Brush ?? Brushes.Gray,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Stretch,
            Opacity = 0.4,
        };
        Grid.SetColumn(line, 1);
        grid.Children.Add(line);

        var content = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };
        var row1 = new StackPanel { Orientation = Orientation.Horizontal };
        row1.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = TryFindResource("PrimaryText") as Brush ?? Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // Times of 1000 ms or more show in seconds with one decimal (2345 → "2.3s"), and anything
        // over 3000 ms is coloured orange-red.
        if (evt.ElapsedMs > 0)
        {
            row1.Children.Add(new TextBlock
            {
                Text = evt.ElapsedMs >= 1000 ? $"  {evt.ElapsedMs / 1000.0:F1}s" : $"  {evt.ElapsedMs}ms",
                FontSize = 10,
                Foreground = evt.ElapsedMs > 3000 ? Brushes.OrangeRed : TryFindResource("SecondaryText") as Brush ?? Brushes.Gray,
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        row1.Children.Add(new TextBlock
        {
            Text = $"  {evt.Timestamp:HH:mm:ss}",
            FontSize = 9,
            Foreground = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray,
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.6,
        });
        content.Children.Add(row1);

        if (!string.IsNullOrEmpty(evt.Summary))
        {
            content.Children.Add(new TextBlock
            {
                Text = Truncate(evt.Summary, 120),
                FontSize = 11,
                Foreground = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0),
                LineHeight = 16,
            });
        }

        // Token badges appear only when the event carries tokens; "#,0" adds thousands separators.
        if (evt.InputTokens > 0 || evt.OutputTokens > 0)
        {
            var tokenBar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 0) };
            tokenBar.Children.Add(CreateBadge($"↑{evt.InputTokens:#,0}", "#3B82F6"));
            tokenBar.Children.Add(CreateBadge($"↓{evt.OutputTokens:#,0}", "#10B981"));
            content.Children.Add(tokenBar);
        }

        Grid.SetColumn(content, 2);
        grid.Children.Add(content);
        node.Child = grid;

        // The hover brush is resolved once per node and reused by both mouse handlers.
        var hoverBrush = TryFindResource("ItemHoverBackground") as Brush ??
                         new SolidColorBrush(Color.FromArgb(0x18, 0xFF, 0xFF, 0xFF));
        node.MouseEnter += (_, _) => node.Background = hoverBrush;
        node.MouseLeave += (_, _) => node.Background = Brushes.Transparent;
        node.MouseLeftButtonUp += (_, _) => ShowDetail(evt);
        return node;
    }

    /// <summary>
    /// Maps each event type to an icon glyph, a colour and a title; types not listed fall through
    /// to a generic grey entry.
    /// </summary>
    private static (string icon, Color color, string title) GetEventVisual(AgentEvent evt)
    {
        return evt.Type switch
        {
            AgentEventType.Thinking => ("\uE7BA", Color.FromRgb(0x60, 0xA5, 0xFA), "사고"),
            AgentEventType.Planning => ("\uE9D5", Color.FromRgb(0xA7, 0x8B, 0xFA), "계획"),
            AgentEventType.StepStart => ("\uE72A", Color.FromRgb(0x60, 0xA5, 0xFA), $"단계 {evt.StepCurrent}/{evt.StepTotal}"),
            AgentEventType.StepDone => ("\uE73E", Color.FromRgb(0x34, 0xD3, 0x99), "단계 완료"),
            AgentEventType.ToolCall => ("\uE756", Color.FromRgb(0xFB, 0xBF, 0x24), evt.ToolName),
            AgentEventType.ToolResult => ("\uE73E", Color.FromRgb(0x34, 0xD3, 0x99), evt.ToolName + " ✓"),
            AgentEventType.SkillCall => ("\uE768", Color.FromRgb(0xA7, 0x8B, 0xFA), $"스킬: {evt.ToolName}"),
            AgentEventType.Error => ("\uE783", Color.FromRgb(0xF8, 0x71, 0x71), evt.ToolName + " ✗"),
            AgentEventType.Complete => ("\uE930", Color.FromRgb(0x34, 0xD3, 0x99), "완료"),
            AgentEventType.Decision => ("\uE8C8", Color.FromRgb(0xFB, 0xBF, 0x24), "의사결정"),
            _ => ("\uE946", Color.FromRgb(0x6B, 0x72, 0x80), "이벤트"),
        };
    }

    /// <summary>
    /// The badge background is the same colour at alpha 0x30, giving a tinted chip under
    /// full-colour text.
    /// </summary>
    private static Border CreateBadge(string text, string colorHex)
    {
        var color = (Color)ColorConverter.ConvertFromString(colorHex);
        var b = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x30, color.R, color.G, color.B)),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(5, 1, 5, 1),
            Margin = new Thickness(0, 0, 4, 0),
        };
        b.Child = new TextBlock
        {
            Text = text,
            FontSize = 9,
            Foreground = new SolidColorBrush(color),
            FontWeight = FontWeights.SemiBold,
        };
        return b;
    }

    /// <summary>
    /// Setting Tag marks the panel as holding a selection, which UpdateTabVisuals checks when tabs
    /// change.
    /// </summary>
    private void ShowDetail(AgentEvent evt)
    {
        DetailPanel.Visibility = Visibility.Visible;
        DetailPanel.Tag = evt;

        var (_, _, title) = GetEventVisual(evt);
        DetailTitle.Text = title;
        DetailBadge.Text = evt.Success ? "성공" : "실패";
        DetailBadge.Background = new SolidColorBrush(evt.Success
            ? Color.FromRgb(0x34, 0xD3, 0x99)
            : Color.FromRgb(0xF8, 0x71, 0x71));

        var meta = $"시간: {evt.Timestamp:HH:mm:ss.fff}";
        // Each segment is added only when its value is present, so the meta line holds no empty
        // fields.
        if (evt.ElapsedMs > 0) meta += $" | 소요: {(evt.ElapsedMs >= 1000 ? $"{evt.ElapsedMs / 1000.0:F1}s" : $"{evt.ElapsedMs}ms")}";
        if (evt.InputTokens > 0 || evt.OutputTokens > 0)
            meta += $" | 토큰: 입력 {evt.InputTokens:#,0} / 출력 {evt.OutputTokens:#,0}";
        if (evt.Iteration > 0) meta += $" | 반복 #{evt.Iteration}";
        DetailMeta.Text = meta;

        // A null Summary becomes empty, and tool input is cut to 500 characters before being
        // added.
        var content = evt.Summary ?? "";
        if (!string.IsNullOrEmpty(evt.ToolInput))
            content += $"\n\n파라미터:\n{Truncate(evt.ToolInput, 500)}";
        if (!string.IsNullOrEmpty(evt.FilePath))
            content += $"\n파일: {evt.FilePath}";
        DetailContent.Text = content;
    }

    /// <summary>
    /// Examples: 125.4 s elapsed shows "2m 5s", and 1234 tokens shows "1.2k".
    /// </summary>
    private void UpdateSummaryCards()
    {
        double elapsed = (DateTime.Now - _startTime).TotalSeconds;
        CardElapsed.Text = elapsed >= 60 ? $"{Math.Floor(elapsed / 60):F0}m {Math.Floor(elapsed % 60):F0}s" : $"{elapsed:F1}s";
        CardIterations.Text = _maxIteration.ToString();

        int totalTokens = _totalInputTokens + _totalOutputTokens;
        CardTokens.Text = totalTokens >= 1000 ? $"{totalTokens / 1000.0:F1}k" : totalTokens.ToString();
        CardInputTokens.Text = _totalInputTokens >= 1000 ? $"{_totalInputTokens / 1000.0:F1}k" : _totalInputTokens.ToString();
        CardOutputTokens.Text = _totalOutputTokens >= 1000 ? $"{_totalOutputTokens / 1000.0:F1}k" : _totalOutputTokens.ToString();
        CardToolCalls.Text = _totalToolCalls.ToString();
    }

    /// <summary>
    /// 999 gives "999ms" and 1500 gives "1.5s".
    /// </summary>
    private static string FormatMs(long ms) =>
        ms < 1000 ? $"{ms}ms" : $"{ms / 1000.0:F1}s";

    /// <summary>
    /// Walks up from the clicked element toward the title bar; if the path passes one of the title
    /// buttons it returns, so that button's own handler gets the click instead of DragMove. Only
    /// single clicks start a drag.
    /// </summary>
    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var source = e.OriginalSource as DependencyObject;
        while (source != null && source != sender)
        {
            if (source is Border b && b.Name is "BtnClose" or "BtnMinimize" or "BtnClear")
                return;
            source = System.Windows.Media.VisualTreeHelper.GetParent(source);
        }

        if (e.ClickCount == 1) DragMove();
    }

    /// <summary>
    /// Hide keeps the instance and its timeline, so the same window can be shown again later.
    /// </summary>
    private void BtnClose_Click(object sender, MouseButtonEventArgs e) => Hide();
    private void BtnMinimize_Click(object sender, MouseButtonEventArgs e) => WindowState = WindowState.Minimized;
    private void BtnClear_Click(object sender, MouseButtonEventArgs e) => Reset();

    private void TitleBtn_MouseEnter(object sender, MouseEventArgs e)
    {
        if (sender is Border b)
            b.Background = TryFindResource("ItemHoverBackground") as Brush ??
                           new SolidColorBrush(Color.FromArgb(0x18, 0xFF, 0xFF, 0xFF));
    }

    private void TitleBtn_MouseLeave(object sender, MouseEventArgs e)
    {
        if (sender is Border b) b.Background = Brushes.Transparent;
    }

    /// <summary>
    /// Keeps the first maxLen characters and adds an ellipsis: 15 characters with maxLen 12 become
    /// 12 plus "…".
    /// </summary>
    private static string Truncate(string text, int maxLen) =>
        text.Length <= maxLen ? text : text[..maxLen] + "…";

    // ─── WM_NCHITTEST — 커서 방향 피드백 ─────────────────────────────────────

    private const int WM_NCHITTEST = 0x0084;
    /// <summary>
    /// Hit-test codes returned to Windows so it shows resize cursors and resizes the window from
    /// its borders.
    /// </summary>
    private const int HTLEFT = 10, HTRIGHT = 11, HTTOP = 12, HTTOPLEFT = 13,
        HTTOPRIGHT = 14, HTBOTTOM = 15, HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// lParam carries the screen x in its low 16 bits and y in its high 16 bits; the short casts
    /// keep negative coordinates on multi-monitor setups. Corners are checked before edges so the
    /// 8×8 corner squares win. Any other message, or a point away from the edges, returns zero with
    /// handled left false, so normal processing continues.
    /// </summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_NCHITTEST)
        {
            var pt = PointFromScreen(new Point(
                (short)(lParam.ToInt64() & 0xFFFF),
                (short)((lParam.ToInt64() >> 16) & 0xFFFF)));
            double w = ActualWidth, h = ActualHeight;
            const double edge = 8;

            if (pt.X < edge && pt.Y < edge) { handled = true; return HTTOPLEFT; }
            if (pt.X > w - edge && pt.Y < edge) { handled = true; return HTTOPRIGHT; }
            if (pt.X < edge && pt.Y > h - edge) { handled = true; return HTBOTTOMLEFT; }
            if (pt.X > w - edge && pt.Y > h - edge) { handled = true; return HTBOTTOMRIGHT; }
            if (pt.X < edge) { handled = true; return HTLEFT; }
            if (pt.X > w - edge) { handled = true; return HTRIGHT; }
            if (pt.Y < edge) { handled = true; return HTTOP; }
            if (pt.Y > h - edge) { handled = true; return HTBOTTOM; }
        }
        return IntPtr.Zero;
    }
}
