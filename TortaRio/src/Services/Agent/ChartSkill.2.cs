/*
 * Turns a JSON request describing one or more charts into a single HTML file that needs no outside
 * resources, with every chart drawn as plain HTML, CSS or inline SVG. ExecuteAsync resolves and
 * checks the output path, then hands each element of the charts array to RenderChart. RenderChart
 * reads labels and series through ParseStringArray and ParseDatasets, then picks one renderer by
 * type, and each renderer returns a markup fragment. The fragments are wrapped in card divs and
 * joined with the mood stylesheet from TemplateService plus ChartCss, then written out as UTF-8.
 * User text passes through Escape before it is placed in markup, and the static Palette supplies
 * default colors.
 */
using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>
/// 차트 문서 생성 Skill — HTML/SVG 차트를 생성하여 HTML 파일로 저장합니다.
///
/// 지원 차트 유형:
///   - bar: 세로 막대 차트 (CSS 기반)
///   - horizontal_bar: 수평 막대 차트
///   - stacked_bar: 스택 바 차트
///   - line: 꺾은선 차트 (SVG)
///   - area: 영역 차트 (SVG)
///   - pie: 파이 차트 (SVG)
///   - donut: 도넛 차트 (SVG)
///   - radar: 레이더 차트 (SVG)
///   - progress: 프로그레스 바 묶음
///   - comparison: 비교 테이블/차트
/// </summary>
public class ChartSkill : IAgentTool
{
    /// <summary>
    /// Serves as the tool identifier and is also the name passed to CheckWritePermissionAsync when
    /// a file write is requested.
    /// </summary>
    public string Name => "chart_create";
    public string Description =>
        "Create a styled HTML chart document with CSS/SVG-based charts. " +
        "Supports chart types: bar, horizontal_bar, stacked_bar, line, area, pie, donut, radar, progress, comparison. " +
        "Multiple charts can be placed in one document using the 'charts' array. " +
        "Applies design mood from TemplateService (modern, professional, creative, etc.).";

    /// <summary>
    /// Only path, title and charts are required; ExecuteAsync falls back to "dashboard" for mood
    /// and "single" for layout when those are absent.
    /// </summary>
    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["path"] = new() { Type = "string", Description = "Output file path (.html). Relative to work folder." },
            ["title"] = new() { Type = "string", Description = "Document title" },
            ["charts"] = new()
            {
                Type = "array",
                Description = "Array of chart objects. Each chart: " +
                    "{\"type\": \"bar|horizontal_bar|stacked_bar|line|area|pie|donut|radar|progress|comparison\", " +
                    "\"title\": \"Chart Title\", " +
                    "\"labels\": [\"A\",\"B\",\"C\"], " +
                    "\"datasets\": [{\"name\": \"Series1\", \"values\": [10,20,30], \"color\": \"#4B5EFC\"}], " +
                    "\"unit\": \"%\"}",
                Items = new ToolProperty { Type = "object" },
            },
            ["mood"] = new()
            {
                Type = "string",
                Description = "Design mood: modern, professional, creative, dark, dashboard, etc. Default: dashboard",
            },
            ["layout"] = new()
            {
                Type = "string",
                Description = "Chart layout: 'single' (one per row) or 'grid' (2-column grid). Default: single",
            },
        },
        Required = ["path", "title", "charts"],
    };

    // ── 차트별 색상 팔레트 ──
    private static readonly string[] Palette = ["#4B5EFC", "#10B981", "#F59E0B", "#EF4444", "#8B5CF6", "#06B6D4", "#EC4899", "#84CC16", "#F97316", "#6366F1"];

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct)
    {
        // GetProperty throws when the key is missing entirely; the ?? fallback only applies when
        // the value is an explicit JSON null.
        var path = args.GetProperty("path").GetString() ?? "chart.html";
        var title = args.GetProperty("title").GetString() ?? "Chart";
        // A missing mood and a null mood both end up as "dashboard"; any other string is passed
        // unchanged to TemplateService.GetCss.
        var mood = args.TryGetProperty("mood", out var mEl) ? mEl.GetString() ?? "dashboard" : "dashboard";
        var layout = args.TryGetProperty("layout", out var lEl) ? lEl.GetString() ?? "single" : "single";

        // A relative path is resolved against the agent's work folder before any of the later
        // checks run.
        var fullPath = FileReadTool.ResolvePath(path, context.WorkFolder);
        // In the Cowork tab the path is timestamped before the extension check, so a missing
        // ".html" is still appended after the timestamping.
        if (context.ActiveTab == "Cowork") fullPath = AgentContext.EnsureTimestampedPath(fullPath);
        // The comparison ignores case, so "a.HTML" is kept as it is, while "sales" becomes
        // "sales.html".
        if (!fullPath.EndsWith(".html", StringComparison.OrdinalIgnoreCase)) fullPath += ".html";
        // The allow-list and permission checks run on the final path, after the timestamp and
        // extension changes, so the path that is checked is the same path that gets written.
        if (!context.IsPathAllowed(fullPath)) return ToolResult.Fail($"경로 접근 차단: {fullPath}");
        if (!await context.CheckWritePermissionAsync(Name, fullPath))
            return ToolResult.Fail($"쓰기 권한 거부: {fullPath}");

        // GetDirectoryName yields null or empty for a bare root, so CreateDirectory runs only when
        // there is a real parent; it does nothing if the folder already exists.
        var dir = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // charts must be a JSON array, so an object or string is rejected here; an empty array
        // passes and produces a page with only the heading.
        if (!args.TryGetProperty("charts", out var chartsEl) || chartsEl.ValueKind != JsonValueKind.Array)
            return ToolResult.Fail("charts 파라미터가 필요합니다 (배열 형식).");

        int chartCount = chartsEl.GetArrayLength();
        var body = new StringBuilder();
        // The title is escaped both here and in the <title> element because it is user text placed
        // inside markup.
        body.AppendLine($"<h1>{Escape(title)}</h1>");

        // The grid wrapper is used only when layout is exactly "grid" (case-sensitive) and there
        // are at least two charts. The same test at the close keeps the opening and closing div
        // tags balanced.
        if (layout == "grid" && chartCount > 1)
            body.AppendLine("<div class=\"grid-2\">");

        int chartIdx = 0;
        foreach (var chart in chartsEl.EnumerateArray())
        {
            // Each chart is rendered on its own from its JSON element, and every fragment gets its
            // own card div with a bottom margin.
            var chartHtml = RenderChart(chart, chartIdx);
            body.AppendLine("<div class=\"card\" style=\"margin-bottom:20px;\">");
            body.AppendLine(chartHtml);
            body.AppendLine("</div>");
            chartIdx++;
        }

        // The condition is the same as the one that opened the wrapper, so the closing tag appears
        // only when the opening tag was written.
        if (layout == "grid" && chartCount > 1)
            body.AppendLine("</div>");

        // ChartCss comes after the mood stylesheet, so its chart class rules appear later in the
        // style block.
        var css = TemplateService.GetCss(mood);
        css += "\n" + ChartCss;

        // The raw interpolated string drops the shared indentation set by the closing delimiter;
        // css and body are inserted without escaping because they are already markup.
        var html = $"""
            <!DOCTYPE html>
            <html lang="ko">
            <head>
            <meta charset="UTF-8">
            <meta name="viewport" content="width=device-width, initial-scale=1.0">
            <title>{Escape(title)}</title>
            <style>
            {css}
            </style>
            </head>
            <body>
            <div class="container">
            {body}
            </div>
            </body>
            </html>
            """;

        // The file is written as UTF-8 to match the meta charset, replacing any existing file at
        // that path.
        await File.WriteAllTextAsync(fullPath, html, Encoding.UTF8, ct);
        // The success message reports the final path, which may differ from the requested one
        // because of timestamping or the added extension, and the path is also returned
        // separately.
        return ToolResult.Ok($"차트 문서 생성 완료: {fullPath} ({chartCount}개 차트)", fullPath);
    }

    // ═══════════════════════════════════════════════════════════════════
    // 차트 렌더러
    // ═══════════════════════════════════════════════════════════════════

    private string RenderChart(JsonElement chart, int idx)
    {
        // A missing or null type becomes "bar", and the switch default also draws a vertical bar
        // chart for any unrecognised type; matching is case-sensitive.
        var type = chart.TryGetProperty("type", out var tEl) ? tEl.GetString() ?? "bar" : "bar";
        var cTitle = chart.TryGetProperty("title", out var ctEl) ? ctEl.GetString() ?? "" : "";
        // The unit is escaped once here, and every renderer appends it to values as it is.
        var unit = Escape(chart.TryGetProperty("unit", out var uEl) ? uEl.GetString() ?? "" : "");

        // Labels set how many rows, groups or points most renderers emit; values past the end of
        // labels are ignored.
        var labels = ParseStringArray(chart, "labels");
        var datasets = ParseDatasets(chart);

        var sb = new StringBuilder();

        // The per-chart heading is left out when the chart has no title or an empty one.
        if (!string.IsNullOrEmpty(cTitle))
            sb.AppendLine($"<h3 style=\"margin-bottom:12px;\">{Escape(cTitle)}</h3>");

        switch (type)
        {
            case "bar":
                sb.Append(RenderBarChart(labels, datasets, unit, horizontal: false));
                break;
            case "horizontal_bar":
                sb.Append(RenderBarChart(labels, datasets, unit, horizontal: true));
                break;
            case "stacked_bar":
                sb.Append(RenderStackedBar(labels, datasets, unit));
                break;
            case "line":
            case "area":
                sb.Append(RenderLineChart(labels, datasets, unit, isArea: type == "area"));
                break;
            case "pie":
            case "donut":
                sb.Append(RenderPieChart(labels, datasets, isDonut: type == "donut"));
                break;
            case "progress":
                sb.Append(RenderProgressChart(labels, datasets, unit));
                break;
            case "comparison":
                sb.Append(RenderComparisonChart(labels, datasets, unit));
                break;
            case "radar":
                sb.Append(RenderRadarChart(labels, datasets));
                break;
            default:
                sb.Append(RenderBarChart(labels, datasets, unit, horizontal: false));
                break;
        }

        // 범례
        if (datasets.Count > 1)
        {
            // The shared legend appears only when there are two or more series; pie and donut
            // charts colour slices from Palette and draw their own legend beside the SVG.
            sb.AppendLine("<div class=\"chart-legend\">");
            foreach (var ds in datasets)
                sb.AppendLine($"<span class=\"legend-item\"><span class=\"legend-dot\" style=\"background:{ds.Color}\"></span>{Escape(ds.Name)}</span>");
            sb.AppendLine("</div>");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Both orientations scale every bar against the single largest value across all datasets, so
    /// bars from different series can be compared.
    /// </summary>
    private static string RenderBarChart(List<string> labels, List<Dataset> datasets, string unit, bool horizontal)
    {
        // An empty data set, or one whose largest value is zero or less, uses 1 as the divisor.
        // For example, values 10, 20 and 40 give a maximum of 40, so the 20 becomes a 50% bar.
        double maxVal = datasets.SelectMany(d => d.Values).DefaultIfEmpty(1).Max();
        if (maxVal <= 0) maxVal = 1;

        var sb = new StringBuilder();

        if (horizontal)
        {
            sb.AppendLine("<div class=\"hbar-chart\">");
            for (int i = 0; i < labels.Count; i++)
            {
                // The horizontal form reads only the first dataset; a label with no matching value
                // shows 0.
                double val = (datasets.Count > 0 && i < datasets[0].Values.Count) ? datasets[0].Values[i] : 0;
                // The cast truncates, so 10 out of 30 gives 33.33, which becomes width 33%.
                int pct = (int)(val / maxVal * 100);
                string color = datasets.Count > 0 ? datasets[0].Color : Palette[0];
                sb.AppendLine($"<div class=\"hbar-row\"><span class=\"hbar-label\">{Escape(labels[i])}</span>");
                sb.AppendLine($"<div class=\"hbar-track\"><div class=\"hbar-fill\" style=\"width:{pct}%;background:{color};\"></div></div>");
                // The "G" format prints the shortest general form (12.5 stays "12.5") with the
                // unit directly after it.
                sb.AppendLine($"<span class=\"hbar-value\">{val:G}{unit}</span></div>");
            }
            sb.AppendLine("</div>");
        }
        else
        {
            // Each label becomes one flex group containing one bar per dataset. Bar heights are
            // percentages of the group, which fills the fixed 220px height of .vbar-bars.
            sb.AppendLine("<div class=\"vbar-chart\">");
            sb.AppendLine("<div class=\"vbar-bars\">");
            for (int i = 0; i < labels.Count; i++)
            {
                sb.AppendLine("<div class=\"vbar-group\">");
                foreach (var ds in datasets)
                {
                    double val = (i < ds.Values.Count) ? ds.Values[i] : 0;
                    int pct = (int)(val / maxVal * 100);
                    // The exact value and unit appear in the title attribute as a hover tooltip,
                    // because vertical bars have no visible value text.
                    sb.AppendLine($"<div class=\"vbar-bar\" style=\"height:{pct}%;background:{ds.Color};\" title=\"{val:G}{unit}\"></div>");
                }
                sb.AppendLine($"<div class=\"vbar-label\">{Escape(labels[i])}</div>");
                sb.AppendLine("</div>");
            }
            sb.AppendLine("</div></div>");
        }

        return sb.ToString();
    }

    private static string RenderStackedBar(List<string> labels, List<Dataset> datasets, string unit)
    {
        // 스택 바: 각 레이블별 데이터셋 합계 기준으로 수평 바 렌더링
        var sb = new StringBuilder();
        sb.AppendLine("<div class=\"hbar-chart\">");
        for (int i = 0; i < labels.Count; i++)
        {
            // The row total adds the value at this label from every dataset, counting missing
            // entries as 0; it also sets the text shown at the end of the row.
            double total = datasets.Sum(ds => i < ds.Values.Count ? ds.Values[i] : 0);
            sb.AppendLine($"<div class=\"hbar-row\"><span class=\"hbar-label\">{Escape(labels[i])}</span>");
            sb.AppendLine("<div class=\"hbar-track\" style=\"display:flex;\">");
            foreach (var ds in datasets)
            {
                double val = i < ds.Values.Count ? ds.Values[i] : 0;
                // Segments are shares of their own row, so every non-zero row fills its track
                // whatever its size. Values 30 and 10 give 75% and 25%, while three equal values
                // give 33% each, leaving 1% of the track empty.
                int pct = total > 0 ? (int)(val / total * 100) : 0;
                sb.AppendLine($"<div style=\"width:{pct}%;background:{ds.Color};height:100%;\" title=\"{Escape(ds.Name)}: {val:G}{unit}\"></div>");
            }
            // Closes the flex track and the row, showing the row total rather than the individual
            // segment values.
            sb.AppendLine($"</div><span class=\"hbar-value\">{total:G}{unit}</span></div>");
        }
        sb.AppendLine("</div>");
        return sb.ToString();
    }

    /// <summary>
    /// The vertical axis runs from the smallest to the largest value across all datasets, not from
    /// zero.
    /// </summary>
    private static string RenderLineChart(List<string> labels, List<Dataset> datasets, string unit, bool isArea)
    {
        var allVals = datasets.SelectMany(d => d.Values).ToList();
        double maxVal = allVals.DefaultIfEmpty(1).Max();
        double minVal = allVals.DefaultIfEmpty(0).Min();
        // If every value is equal (all 5, say), the range becomes 5 to 6, so the divisions below
        // never divide by zero; with no data the range is 0 to 1.
        if (maxVal <= minVal) maxVal = minVal + 1;

        // In the 600×300 viewBox the plot area is 530 wide (x 50–580) and 240 tall (y 20–260).
        const int w = 600, h = 300, pad = 50, padR = 20, padT = 20, padB = 40;
        int plotW = w - pad - padR, plotH = h - padT - padB;
        int n = labels.Count;

        var sb = new StringBuilder();
        sb.AppendLine($"<svg viewBox=\"0 0 {w} {h}\" class=\"line-chart-svg\" preserveAspectRatio=\"xMidYMid meet\">");

        // Grid lines
        for (int g = 0; g <= 4; g++)
        {
            // Five gridlines run from g=0 at the bottom (y 260) to g=4 at the top (y 20). With a
            // range of 0–100, g=2 sits at y 140 and is labelled 50.
            double y = padT + plotH - plotH * g / 4.0;
            double val = minVal + (maxVal - minVal) * g / 4.0;
            sb.AppendLine($"<line x1=\"{pad}\" y1=\"{y:F0}\" x2=\"{w - padR}\" y2=\"{y:F0}\" stroke=\"#E5E7EB\" stroke-width=\"1\"/>");
            // G3 keeps axis labels to three significant digits, so 33.333 prints as "33.3".
            sb.AppendLine($"<text x=\"{pad - 8}\" y=\"{y + 4:F0}\" text-anchor=\"end\" fill=\"#6B7280\" font-size=\"11\">{val:G3}{unit}</text>");
        }

        // X-axis labels
        for (int i = 0; i < n; i++)
        {
            // Labels are spaced evenly across the plot width; with three labels x is 50, 315 and
            // 580, and a single label is centred at 315.
            double x = pad + (n > 1 ? (double)plotW * i / (n - 1) : plotW / 2.0);
            sb.AppendLine($"<text x=\"{x:F0}\" y=\"{h - 8}\" text-anchor=\"middle\" fill=\"#6B7280\" font-size=\"11\">{Escape(labels[i])}</text>");
        }

        // Data lines
        foreach (var ds in datasets)
        {
            var points = new List<(double x, double y)>();
            // A series plots only as many points as both it and the labels allow, so a shorter
            // series ends early.
            for (int i = 0; i < Math.Min(n, ds.Values.Count); i++)
            {
                double x = pad + (n > 1 ? (double)plotW * i / (n - 1) : plotW / 2.0);
                // The value is flipped because SVG y grows downward: minVal maps to y 260 and
                // maxVal to y 20.
                double y = padT + plotH - (ds.Values[i] - minVal) / (maxVal - minVal) * plotH;
                points.Add((x, y));
            }

            // The first point starts the path with M and each later point adds a straight L
            // segment.
            string pathD = string.Join(" ", points.Select((p, i) => $"{(i == 0 ? "M" : "L")}{p.x:F1},{p.y:F1}"));

            // The fill closes the line down to the baseline at y 260, back to the first x, and
            // shut; it needs at least two points to enclose an area.
            if (isArea && points.Count > 1)
            {
                string areaD = pathD + $" L{points.Last().x:F1},{padT + plotH} L{points.First().x:F1},{padT + plotH} Z";
                sb.AppendLine($"<path d=\"{areaD}\" fill=\"{ds.Color}\" opacity=\"0.15\"/>");
            }

            // The stroke is added after the translucent fill so the line is drawn over it.
            sb.AppendLine($"<path d=\"{pathD}\" fill=\"none\" stroke=\"{ds.Color}\" stroke-width=\"2.5\" stroke-linecap=\"round\" stroke-linejoin=\"round\"/>");

            // Data points
            foreach (var p in points)
                sb.AppendLine($"<circle cx=\"{p.x:F1}\" cy=\"{p.y:F1}\" r=\"4\" fill=\"{ds.Color}\" stroke=\"white\" stroke-width=\"2\"/>");
        }

        sb.AppendLine("</svg>");
        return sb.ToString();
    }

    private static string RenderPieChart(List<string> labels, List<Dataset> datasets, bool isDonut)
    {
        // Only the first dataset is used; slice colours come from Palette by position, so the
        // dataset's own colour is not used here.
        var values = datasets.Count > 0 ? datasets[0].Values : new List<double>();
        double total = values.Sum();
        // A zero or negative total becomes 1 so the sweep and percentage division stays finite.
        if (total <= 0) total = 1;

        const int cx = 150, cy = 150, r = 120;
        var sb = new StringBuilder();
        sb.AppendLine("<div style=\"display:flex;align-items:center;gap:24px;flex-wrap:wrap;\">");
        sb.AppendLine("<svg viewBox=\"0 0 300 300\" width=\"260\" height=\"260\">");

        // Angles are in degrees measured clockwise on screen, because SVG y points down, so -90
        // starts the first slice at twelve o'clock.
        double startAngle = -90; // Top
        for (int i = 0; i < Math.Min(values.Count, labels.Count); i++)
        {
            // Each sweep is the value's share of 360°; values 1, 1 and 2 give 90°, 90° and 180°.
            double sweep = values[i] / total * 360;
            double endAngle = startAngle + sweep;

            double x1 = cx + r * Math.Cos(startAngle * Math.PI / 180);
            double y1 = cy + r * Math.Sin(startAngle * Math.PI / 180);
            double x2 = cx + r * Math.Cos(endAngle * Math.PI / 180);
            double y2 = cy + r * Math.Sin(endAngle * Math.PI / 180);
            // The SVG arc flag must be 1 for a slice wider than 180°, or the renderer would take
            // the short way round.
            int largeArc = sweep > 180 ? 1 : 0;

            // Colours cycle through the ten-entry Palette, so slice 11 reuses the first colour.
            string color = i < Palette.Length ? Palette[i] : Palette[i % Palette.Length];
            // A slice covering the whole total starts and ends at the same point, so an arc would
            // draw nothing; a full circle is drawn instead.
            if (sweep >= 360)
                sb.AppendLine($"<circle cx=\"{cx}\" cy=\"{cy}\" r=\"{r}\" fill=\"{color}\"/>");
            else
                sb.AppendLine($"<path d=\"M{cx},{cy} L{x1:F1},{y1:F1} A{r},{r} 0 {largeArc},1 {x2:F1},{y2:F1} Z\" fill=\"{color}\"/>");

            // The next slice starts where this one ended, so slices follow one another without
            // gaps.
            startAngle = endAngle;
        }

        // The donut is made by painting a white disc with radius 66 (0.55 × 120) over the centre
        // after all the slices.
        if (isDonut)
            sb.AppendLine($"<circle cx=\"{cx}\" cy=\"{cy}\" r=\"{r * 0.55}\" fill=\"white\"/>");

        sb.AppendLine("</svg>");

        // Legend
        sb.AppendLine("<div class=\"pie-legend\">");
        for (int i = 0; i < Math.Min(values.Count, labels.Count); i++)
        {
            string color = i < Palette.Length ? Palette[i] : Palette[i % Palette.Length];
            // The legend percentage uses the same total as the slices and is shown with one
            // decimal place.
            double pct = values[i] / total * 100;
            sb.AppendLine($"<div class=\"pie-legend-item\"><span class=\"legend-dot\" style=\"background:{color}\"></span>{Escape(labels[i])} <span style=\"color:#6B7280;font-size:12px;\">({pct:F1}%)</span></div>");
        }
        sb.AppendLine("</div></div>");

        return sb.ToString();
    }

    private static string RenderProgressChart(List<string> labels, List<Dataset> datasets, string unit)
    {
        // The first dataset's values are read as percentages: the bar width is clamped to 0–100,
        // but the text shows the raw value, so 130 draws a full bar labelled 130.
        var values = datasets.Count > 0 ? datasets[0].Values : new List<double>();
        var sb = new StringBuilder();

        for (int i = 0; i < Math.Min(labels.Count, values.Count); i++)
        {
            double val = Math.Clamp(values[i], 0, 100);
            string color = i < Palette.Length ? Palette[i] : Palette[i % Palette.Length];
            // A non-empty colour on the first dataset replaces the per-row palette colour, so
            // every row shares it; palette cycling shows only when that colour is an empty string.
            if (datasets.Count > 0 && !string.IsNullOrEmpty(datasets[0].Color)) color = datasets[0].Color;

            sb.AppendLine($"<div style=\"margin-bottom:12px;\"><div style=\"display:flex;justify-content:space-between;margin-bottom:4px;\"><span style=\"font-size:13px;font-weight:600;\">{Escape(labels[i])}</span><span style=\"font-size:13px;color:#6B7280;\">{values[i]:G}{unit}</span></div>");
            sb.AppendLine($"<div class=\"progress\"><div class=\"progress-fill\" style=\"width:{val}%;background:{color};\"></div></div></div>");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Draws a table with one row per label and one column per dataset, with headers tinted by each
    /// dataset's colour and missing values shown as 0.
    /// </summary>
    private static string RenderComparisonChart(List<string> labels, List<Dataset> datasets, string unit)
    {
        var sb = new StringBuilder();
        sb.AppendLine("<table style=\"width:100%;border-collapse:collapse;\">");
        // Header
        sb.AppendLine("<tr><th style=\"text-align:left;padding:8px 12px;\">항목</th>");
        foreach (var ds in datasets)
            sb.AppendLine($"<th style=\"text-align:center;padding:8px 12px;color:{ds.Color};\">{Escape(ds.Name)}</th>");
        sb.AppendLine("</tr>");

        for (int i = 0; i < labels.Count; i++)
        {
            sb.Append($"<tr style=\"border-top:1px solid #E5E7EB;\"><td style=\"padding:8px 12px;font-weight:500;\">{Escape(labels[i])}</td>");
            foreach (var ds in datasets)
            {
                double val = i < ds.Values.Count ? ds.Values[i] : 0;
                sb.Append($"<td style=\"text-align:center;padding:8px 12px;\">{val:G}{unit}</td>");
            }
            sb.AppendLine("</tr>");
        }
        sb.AppendLine("</table>");
        return sb.ToString();
    }

    private static string RenderRadarChart(List<string> labels, List<Dataset> datasets)
    {
        // SVG 레이더 차트 (최소 3개 축)
        const int cx = 150, cy = 150, r = 110;
        int n = labels.Count;
        // Fewer than three axes cannot form a polygon, so a message paragraph is returned instead
        // of SVG.
        if (n < 3) return "<p>레이더 차트는 최소 3개 항목이 필요합니다.</p>";

        var sb = new StringBuilder();
        sb.AppendLine("<svg viewBox=\"0 0 300 300\" width=\"300\" height=\"300\">");

        // Grid polygons
        for (int g = 1; g <= 4; g++)
        {
            // Draws four rings at 25%, 50%, 75% and 100% of the 110 radius.
            double gr = r * g / 4.0;
            string points = string.Join(" ", Enumerable.Range(0, n).Select(i =>
            {
                // Axis i is placed at 360/n × i degrees, shifted by -90; with four labels the axes
                // point up, right, down and left.
                double angle = (360.0 / n * i - 90) * Math.PI / 180;
                return $"{cx + gr * Math.Cos(angle):F1},{cy + gr * Math.Sin(angle):F1}";
            }));
            sb.AppendLine($"<polygon points=\"{points}\" fill=\"none\" stroke=\"#E5E7EB\" stroke-width=\"1\"/>");
        }

        // Axis lines and labels
        for (int i = 0; i < n; i++)
        {
            double angle = (360.0 / n * i - 90) * Math.PI / 180;
            double x2 = cx + r * Math.Cos(angle), y2 = cy + r * Math.Sin(angle);
            sb.AppendLine($"<line x1=\"{cx}\" y1=\"{cy}\" x2=\"{x2:F1}\" y2=\"{y2:F1}\" stroke=\"#D1D5DB\" stroke-width=\"1\"/>");
            // Axis labels sit 16 units beyond the outer ring, and the +4 on y roughly centres the
            // text vertically.
            double lx = cx + (r + 16) * Math.Cos(angle), ly = cy + (r + 16) * Math.Sin(angle);
            sb.AppendLine($"<text x=\"{lx:F0}\" y=\"{ly + 4:F0}\" text-anchor=\"middle\" fill=\"#374151\" font-size=\"11\">{Escape(labels[i])}</text>");
        }

        // Data
        double maxVal = datasets.SelectMany(d => d.Values).DefaultIfEmpty(1).Max();
        // One shared maximum across all datasets scales every polygon, so a value equal to that
        // maximum touches the outer ring and zero sits at the centre.
        if (maxVal <= 0) maxVal = 1;

        foreach (var ds in datasets)
        {
            string points = string.Join(" ", Enumerable.Range(0, n).Select(i =>
            {
                double v = i < ds.Values.Count ? ds.Values[i] : 0;
                double vr = r * v / maxVal;
                double angle = (360.0 / n * i - 90) * Math.PI / 180;
                return $"{cx + vr * Math.Cos(angle):F1},{cy + vr * Math.Sin(angle):F1}";
            }));
            // The low fill opacity lets overlapping series polygons show through each other.
            sb.AppendLine($"<polygon points=\"{points}\" fill=\"{ds.Color}\" fill-opacity=\"0.2\" stroke=\"{ds.Color}\" stroke-width=\"2\"/>");
        }

        sb.AppendLine("</svg>");
        return sb.ToString();
    }

    // ═══════════════════════════════════════════════════════════════════
    // 헬퍼
    // ═══════════════════════════════════════════════════════════════════

    private static List<string> ParseStringArray(JsonElement parent, string prop)
    {
        // A missing or non-array property gives an empty list, so most renderers then emit no rows
        // or points.
        if (!parent.TryGetProperty(prop, out var arr) || arr.ValueKind != JsonValueKind.Array)
            return new();
        // A null element becomes an empty string, but GetString throws for numbers or other
        // non-string elements, so numeric labels must be sent as strings.
        return arr.EnumerateArray().Select(e => e.GetString() ?? "").ToList();
    }

    private List<Dataset> ParseDatasets(JsonElement chart)
    {
        // When there is no datasets array, a top-level values array is read as one unnamed series;
        // with neither, the result is an empty list.
        if (!chart.TryGetProperty("datasets", out var dsArr) || dsArr.ValueKind != JsonValueKind.Array)
        {
            // 단일 datasets (values 배열만 있는 경우)
            if (chart.TryGetProperty("values", out var valArr) && valArr.ValueKind == JsonValueKind.Array)
            {
                // The single fallback series is named "Data" and uses the first palette colour.
                return new() { new Dataset
                {
                    Name = "Data",
                    Values = valArr.EnumerateArray().Select(v => v.TryGetDouble(out var d) ? d : 0).ToList(),
                    Color = Palette[0],
                }};
            }
            return new();
        }

        var result = new List<Dataset>();
        // palIdx counts datasets to build default names (Series1, Series2…) and default colours;
        // the eleventh dataset with no colour wraps back to Palette[0].
        int palIdx = 0;
        foreach (var ds in dsArr.EnumerateArray())
        {
            var name = ds.TryGetProperty("name", out var nEl) ? nEl.GetString() ?? $"Series{palIdx + 1}" : $"Series{palIdx + 1}";
            var color = ds.TryGetProperty("color", out var cEl) ? cEl.GetString() ?? Palette[palIdx % Palette.Length] : Palette[palIdx % Palette.Length];
            var values = new List<double>();
            if (ds.TryGetProperty("values", out var vEl) && vEl.ValueKind == JsonValueKind.Array)
                values = vEl.EnumerateArray().Select(e => e.TryGetDouble(out var d) ? d : 0).ToList();

            // The colour is escaped here, so renderers can put it straight into style attributes;
            // names stay raw and are escaped wherever they are output.
            result.Add(new Dataset { Name = name, Values = values, Color = Escape(color) });
            palIdx++;
        }
        return result;
    }

    /// <summary>
    /// &amp; is replaced first so the entities added by the later replacements are not escaped
    /// again; escaping the double quote lets the result sit inside double-quoted attributes.
    /// </summary>
    private static string Escape(string s) =>
        s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    /// <summary>
    /// Sizes under 1024 print as bytes; otherwise one decimal place is used, so 1536 gives "1.5KB".
    /// </summary>
    private static string FormatSize(long bytes) =>
        bytes < 1024 ? $"{bytes}B" : bytes < 1024 * 1024 ? $"{bytes / 1024.0:F1}KB" : $"{bytes / (1024.0 * 1024):F1}MB";

    /// <summary>
    /// A parsed series whose init-only properties stay fixed after ParseDatasets builds it; the
    /// default colour matches the first Palette entry.
    /// </summary>
    private sealed class Dataset
    {
        public string Name { get; init; } = "";
        public List<double> Values { get; init; } = new();
        public string Color { get; init; } = "#4B5EFC";
    }

    // ── Chart-specific CSS ──
    private const string ChartCss = """

        /* Vertical Bar Chart */
        .vbar-chart { margin: 16px 0; }
        .vbar-bars { display: flex; align-items: flex-end; gap: 8px; height: 220px; padding: 0 8px; border-bottom: 2px solid #E5E7EB; }
        .vbar-group { flex: 1; height: 100%; display: flex; gap: 3px; align-items: flex-end; position: relative; }
        .vbar-bar { flex: 1; min-width: 18px; border-radius: 4px 4px 0 0; transition: opacity 0.2s; cursor: default; }
        .vbar-bar:hover { opacity: 0.8; }
        .vbar-label { text-align: center; font-size: 11px; color: #6B7280; margin-top: 6px; position: absolute; bottom: -24px; left: 0; right: 0; }

        /* Horizontal Bar Chart */
        .hbar-chart { margin: 12px 0; }
        .hbar-row { display: flex; align-items: center; gap: 10px; margin-bottom: 8px; }
        .hbar-label { min-width: 80px; text-align: right; font-size: 12px; color: #374151; font-weight: 500; }
        .hbar-track { flex: 1; height: 22px; background: #F3F4F6; border-radius: 6px; overflow: hidden; }
        .hbar-fill { height: 100%; border-radius: 6px; transition: width 0.6s ease; }
        .hbar-value { min-width: 50px; font-size: 12px; color: #6B7280; font-weight: 600; }

        /* Line/Area Chart */
        .line-chart-svg { width: 100%; max-width: 600px; height: auto; }

        /* Legend */
        .chart-legend { display: flex; gap: 16px; flex-wrap: wrap; margin-top: 12px; padding-top: 8px; border-top: 1px solid #F3F4F6; }
        .legend-item { display: flex; align-items: center; gap: 6px; font-size: 12px; color: #374151; }
        .legend-dot { width: 10px; height: 10px; border-radius: 50%; display: inline-block; }

        /* Pie Legend */
        .pie-legend { display: flex; flex-direction: column; gap: 6px; }
        .pie-legend-item { display: flex; align-items: center; gap: 8px; font-size: 13px; color: #374151; }

        """;
}
