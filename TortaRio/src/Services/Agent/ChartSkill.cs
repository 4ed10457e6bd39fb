/*
 * Builds a self-contained HTML chart page from JSON arguments and writes it to disk. ExecuteAsync
 * reads the page options and resolves the output path, then runs the access checks. It then walks
 * the charts array and hands each element to RenderChart, which parses labels and datasets and
 * dispatches on the chart type to one of the Render methods. Each renderer returns an HTML table,
 * div bars or inline SVG scaled from the raw values, and ExecuteAsync wraps every fragment in a
 * card. The style block joins the mood CSS with the fixed ChartCss, so the class names the
 * renderers emit must match selectors in that constant.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>
/// 차트 스킬 — CSS/SVG 기반 HTML 차트 문서 생성.
/// chart_create: 데이터를 받아 바 차트, 라인 차트, 파이 차트 등을 HTML로 생성.
/// </summary>
public class ChartSkill : IAgentTool
{
    /// <summary>
    /// Tool identifier, also handed to the write-permission check, so changing it changes what that
    /// check receives.
    /// </summary>
    public string Name => "chart_create";
    public string Description =>
        "Create a styled HTML chart document with CSS/SVG-based charts. " +
        "Supports chart types: bar, horizontal_bar, stacked_bar, line, area, pie, donut, radar, progress, comparison. " +
        "Multiple charts can be placed in one document using the 'charts' array. " +
        "Applies design mood from TemplateService (modern, professional, creative, etc.).";

    /// <summary>
    /// The schema is rebuilt on each access; each charts item is typed only as an object, so its
    /// inner shape is enforced by the parsing methods, not by the schema.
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
                Description = "Array of chart objects. Each chart: {\"type\": \"bar|horizontal_bar|stacked_bar|line|area|pie|donut|radar|progress|comparison\", \"title\": \"Chart Title\", \"labels\": [\"A\",\"B\",\"C\"], \"datasets\": [{\"name\": \"Series1\", \"values\": [10,20,30], \"color\": \"#4B5EFC\"}], \"unit\": \"%\"}",
                Items = new ToolProperty { Type = "object" }
            },
            ["mood"] = new() { Type = "string", Description = "Design mood: modern, professional, creative, dark, dashboard, etc. Default: dashboard" },
            ["layout"] = new() { Type = "string", Description = "Chart layout: 'single' (one per row) or 'grid' (2-column grid). Default: single" },
        },
        Required = ["path", "title", "charts"]
    };

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct)
    {
        // GetProperty throws when path or title is absent, so both are required in practice; the
        // fallbacks only cover an explicit JSON null.
        var path = args.GetProperty("path").GetString() ?? "chart.html";
        var title = args.GetProperty("title").GetString() ?? "Chart";
        // An absent or null mood or layout falls back to dashboard or single; any layout other
        // than grid behaves like single.
        var mood = args.TryGetProperty("mood", out var m) ? m.GetString() ?? "dashboard" : "dashboard";
        var layout = args.TryGetProperty("layout", out var l) ? l.GetString() ?? "single" : "single";
        var fullPath = FileReadTool.ResolvePath(path, context.WorkFolder);
        // In the Cowork tab the path is timestamped before the extension check, so the .html
        // suffix and both access checks apply to the final name.
        if (context.ActiveTab == "Cowork") fullPath = AgentContext.EnsureTimestampedPath(fullPath);
        // The suffix is appended rather than swapped in, e.g. report.txt becomes report.txt.html.
        if (!fullPath.EndsWith(".html", StringComparison.OrdinalIgnoreCase)) fullPath += ".html";
        // The folder check runs before the permission request, so a path outside the allowed area
        // fails without prompting.
        if (!context.IsPathAllowed(fullPath)) return ToolResult.Fail($"경로 접근 차단: {fullPath}");
        if (!await context.CheckWritePermissionAsync(Name, fullPath)) return ToolResult.Fail($"쓰기 권한 거부: {fullPath}");

        // Missing parent folders are created here, before the charts argument is validated.
        var dir = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // charts must be a JSON array; an empty array passes and produces a page with only the
        // heading.
        if (!args.TryGetProperty("charts", out var chartsEl) || chartsEl.ValueKind != JsonValueKind.Array)
            return ToolResult.Fail("charts 파라미터가 필요합니다 (배열 형식).");

        int chartCount = chartsEl.GetArrayLength();
        var body = new StringBuilder();

        // Title
        body.AppendLine($"<h1>{Escape(title)}</h1>");

        // Grid layout wrapper
        if (layout == "grid" && chartCount > 1)
            body.AppendLine("<div class=\"grid-2\">");

        int chartIdx = 0;
        // Each chart becomes its own card; inside the grid wrapper the cards fill two columns,
        // otherwise they stack one per row.
        foreach (var chart in chartsEl.EnumerateArray())
        {
            var chartHtml = RenderChart(chart, chartIdx);
            body.AppendLine($"<div class=\"card\" style=\"margin-bottom:20px;\">");
            body.AppendLine(chartHtml);
            body.AppendLine($"</div>");
            chartIdx++;
        }

        // Closes the wrapper under the same condition that opened it, so a single chart is never
        // put in a grid.
        if (layout == "grid" && chartCount > 1)
            body.AppendLine("</div>");

        // Inject chart-specific CSS
        var css = TemplateService.GetCss(mood) + ChartCss;

        // ChartCss follows the mood CSS, so where both style the same selector the chart rules win
        // by cascade order; body fragments are inserted as built, having been escaped piece by
        // piece.
        var html = $@"<!DOCTYPE html>
<html lang=""ko"">
<head>
<meta charset=""UTF-8"">
<meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
<title>{Escape(title)}</title>
<style>
{css}
</style>
</head>
<body>
<div class=""container"">
{body}
</div>
</body>
</html>";

        // Writes UTF-8 and replaces any existing file; the cancellation token reaches only this
        // write.
        await File.WriteAllTextAsync(fullPath, html, Encoding.UTF8, ct);
        // The reported count is the array length, which equals the number of cards written.
        return ToolResult.Ok($"차트 문서 생성 완료: {fullPath} ({chartCount}개 차트)", fullPath);
    }

    /// <summary>
    /// Turns one chart object into an HTML fragment: optional heading, the type-specific body, then
    /// a shared legend.
    /// </summary>
    private string RenderChart(JsonElement chart, int idx)
    {
        // A missing or null type means bar, and the switch's default also draws unknown types as
        // vertical bars.
        var type = chart.TryGetProperty("type", out var t) ? t.GetString() ?? "bar" : "bar";
        var title = chart.TryGetProperty("title", out var ct) ? ct.GetString() ?? "" : "";
        // The unit is escaped once here, so every renderer can append it to values unchanged.
        var unit = Escape(chart.TryGetProperty("unit", out var u) ? u.GetString() ?? "" : "");

        // Labels set the number of rows, points or slices in every renderer; values past the label
        // count are ignored, and missing values read as 0 or are skipped.
        var labels = ParseStringArray(chart, "labels");
        var datasets = ParseDatasets(chart);

        var sb = new StringBuilder();

        if (!string.IsNullOrEmpty(title))
            sb.AppendLine($"<h3 style=\"margin-bottom:12px;\">{Escape(title)}</h3>");

        switch (type)
        {
            case "bar":
                sb.Append(RenderBarChart(labels, datasets, unit, false));
                break;
            case "horizontal_bar":
                sb.Append(RenderBarChart(labels, datasets, unit, true));
                break;
            case "stacked_bar":
                sb.Append(RenderStackedBar(labels, datasets, unit));
                break;
            case "line":
            case "area":
                sb.Append(RenderLineChart(labels, datasets, unit, type == "area"));
                break;
            case "pie":
            case "donut":
                sb.Append(RenderPieChart(labels, datasets, type == "donut"));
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
                sb.Append(RenderBarChart(labels, datasets, unit, false));
                break;
        }

        // Legend
        if (datasets.Count > 1)
        {
            // The shared legend appears only with two or more datasets; pie charts draw only the
            // first dataset and add their own legend, so a multi-dataset pie shows both.
            sb.AppendLine("<div class=\"chart-legend\">");
            foreach (var ds in datasets)
                sb.AppendLine($"<span class=\"legend-item\"><span class=\"legend-dot\" style=\"background:{ds.Color}\"></span>{Escape(ds.Name)}</span>");
            sb.AppendLine("</div>");
        }

        return sb.ToString();
    }

    // ─── Bar Chart ───

    private static string RenderBarChart(List<string> labels, List<Dataset> datasets, string unit, bool horizontal)
    {
        // Both orientations scale against the largest value across all datasets, e.g. 10, 20, 40
        // give 25%, 50%, 100%. No data defaults to 1, and a non-positive maximum is forced to 1 so
        // the division below is never by zero.
        var maxVal = datasets.SelectMany(d => d.Values).DefaultIfEmpty(1).Max();
        if (maxVal <= 0) maxVal = 1;

        var sb = new StringBuilder();

        if (horizontal)
        {
            sb.AppendLine("<div class=\"hbar-chart\">");
            for (int i = 0; i < labels.Count; i++)
            {
                // Horizontal bars draw only the first dataset, yet still scale against the maximum
                // taken from all of them.
                var val = datasets.Count > 0 && i < datasets[0].Values.Count ? datasets[0].Values[i] : 0;
                // The cast truncates toward zero, so 33.3% becomes 33.
                int pct = (int)(val / maxVal * 100);
                var color = datasets.Count > 0 ? datasets[0].Color : Palette[0];
                sb.AppendLine($"<div class=\"hbar-row\"><span class=\"hbar-label\">{Escape(labels[i])}</span>");
                sb.AppendLine($"<div class=\"hbar-track\"><div class=\"hbar-fill\" style=\"width:{pct}%;background:{color};\"></div></div>");
                // The G format prints the shortest form of the number, e.g. 12.5 stays 12.5 and
                // 3.0 prints as 3.
                sb.AppendLine($"<span class=\"hbar-value\">{val:G}{unit}</span></div>");
            }
            sb.AppendLine("</div>");
        }
        else
        {
            // Bar heights are percentages of .vbar-bars, which ChartCss fixes at 220px, so 100%
            // means the largest value in any dataset.
            sb.AppendLine("<div class=\"vbar-chart\">");
            sb.AppendLine("<div class=\"vbar-bars\">");
            for (int i = 0; i < labels.Count; i++)
            {
                sb.AppendLine("<div class=\"vbar-group\">");
                // Each label group holds one bar per dataset, side by side in dataset order.
                foreach (var ds in datasets)
                {
                    var val = i < ds.Values.Count ? ds.Values[i] : 0;
                    int pct = (int)(val / maxVal * 100);
                    // The exact value shows only in the hover tooltip, not as visible text.
                    sb.AppendLine($"<div class=\"vbar-bar\" style=\"height:{pct}%;background:{ds.Color};\" title=\"{val:G}{unit}\"></div>");
                }
                sb.AppendLine($"<div class=\"vbar-label\">{Escape(labels[i])}</div>");
                sb.AppendLine("</div>");
            }
            sb.AppendLine("</div></div>");
        }

        return sb.ToString();
    }

    // ─── Stacked Bar Chart ───

    private static string RenderStackedBar(List<string> labels, List<Dataset> datasets, string unit)
    {
        var sb = new StringBuilder();
        sb.AppendLine("<div class=\"hbar-chart\">");

        // Each row is scaled to its own total rather than a shared maximum, e.g. 30, 50, 20 give
        // 30%, 50%, 20%, so every row fills its track and the total is printed as text at the
        // right.
        for (int i = 0; i < labels.Count; i++)
        {
            var total = datasets.Sum(ds => i < ds.Values.Count ? ds.Values[i] : 0);
            sb.AppendLine($"<div class=\"hbar-row\"><span class=\"hbar-label\">{Escape(labels[i])}</span>");
            sb.AppendLine("<div class=\"hbar-track\" style=\"display:flex;\">");
            foreach (var ds in datasets)
            {
                var val = i < ds.Values.Count ? ds.Values[i] : 0;
                // A zero total gives every segment 0%; truncation can leave the sum slightly under
                // 100, e.g. three equal parts give 33% each.
                int pct = total > 0 ? (int)(val / total * 100) : 0;
                sb.AppendLine($"<div style=\"width:{pct}%;background:{ds.Color};height:100%;\" title=\"{Escape(ds.Name)}: {val:G}{unit}\"></div>");
            }
            sb.AppendLine($"</div><span class=\"hbar-value\">{total:G}{unit}</span></div>");
        }

        sb.AppendLine("</div>");
        return sb.ToString();
    }

    // ─── Line / Area Chart (SVG) ───

    private static string RenderLineChart(List<string> labels, List<Dataset> datasets, string unit, bool isArea)
    {
        // The y axis runs from the smallest to the largest value across all datasets, not from
        // zero; equal bounds or no data widen the range by 1 so the scaling never divides by zero.
        var allVals = datasets.SelectMany(d => d.Values).ToList();
        double maxVal = allVals.DefaultIfEmpty(1).Max();
        double minVal = allVals.DefaultIfEmpty(0).Min();
        if (maxVal <= minVal) maxVal = minVal + 1;

        // The SVG is 600 by 300 units; these paddings leave a plot area 530 wide and 240 high.
        int W = 600, H = 300, PaddingL = 50, PaddingR = 20, PaddingT = 20, PaddingB = 40;
        int plotW = W - PaddingL - PaddingR;
        int plotH = H - PaddingT - PaddingB;

        int n = labels.Count;

        var sb = new StringBuilder();
        sb.AppendLine($"<svg viewBox=\"0 0 {W} {H}\" class=\"line-chart-svg\" preserveAspectRatio=\"xMidYMid meet\">");

        // Grid lines
        for (int j = 0; j <= 4; j++)
        {
            // Five gridlines run from j=0 at y=260 up to j=4 at y=20, 60 units apart, each
            // labelled with the value at that height to three significant digits.
            double y = PaddingT + plotH - (plotH * j / 4.0);
            double val = minVal + (maxVal - minVal) * j / 4.0;
            sb.AppendLine($"<line x1=\"{PaddingL}\" y1=\"{y:F0}\" x2=\"{W - PaddingR}\" y2=\"{y:F0}\" stroke=\"#E5E7EB\" stroke-width=\"1\"/>");
            sb.AppendLine($"<text x=\"{PaddingL - 8}\" y=\"{y + 4:F0}\" text-anchor=\"end\" fill=\"#6B7280\" font-size=\"11\">{val:G3}{unit}</text>");
        }

        // X labels
        for (int i = 0; i < n; i++)
        {
            // Points are spread evenly from x=50 to x=580, e.g. n=3 gives 50, 315, 580; a single
            // label is centred at 315.
            double x = PaddingL + (n > 1 ? (double)plotW * i / (n - 1) : plotW / 2.0);
            sb.AppendLine($"<text x=\"{x:F0}\" y=\"{H - 8}\" text-anchor=\"middle\" fill=\"#6B7280\" font-size=\"11\">{Escape(labels[i])}</text>");
        }

        // Datasets
        foreach (var ds in datasets)
        {
            var points = new List<(double x, double y)>();
            // Only as many points as both labels and values allow are plotted, so a short series
            // simply ends early.
            for (int i = 0; i < Math.Min(n, ds.Values.Count); i++)
            {
                double x = PaddingL + (n > 1 ? (double)plotW * i / (n - 1) : plotW / 2.0);
                // Larger values sit higher because SVG y grows downward: with min 0 and max 40, a
                // value of 10 maps to 260 − 0.25 × 240 = 200.
                double y = PaddingT + plotH - ((ds.Values[i] - minVal) / (maxVal - minVal) * plotH);
                points.Add((x, y));
            }

            // The first point uses a move command and the rest draw line segments, giving one open
            // polyline per dataset.
            var pathData = string.Join(" ", points.Select((p, i) => $"{(i == 0 ? "M" : "L")}{p.x:F1},{p.y:F1}"));

            if (isArea && points.Count > 1)
            {
                // The area drops from the last point to the plot bottom at y=260, runs back under
                // the first point and closes; it is written before the line so the stroke and
                // markers stay on top.
                var areaPath = pathData + $" L{points.Last().x:F1},{PaddingT + plotH} L{points.First().x:F1},{PaddingT + plotH} Z";
                sb.AppendLine($"<path d=\"{areaPath}\" fill=\"{ds.Color}\" opacity=\"0.15\"/>");
            }

            sb.AppendLine($"<path d=\"{pathData}\" fill=\"none\" stroke=\"{ds.Color}\" stroke-width=\"2.5\" stroke-linecap=\"round\" stroke-linejoin=\"round\"/>");

            foreach (var (x, y) in points)
                sb.AppendLine($"<circle cx=\"{x:F1}\" cy=\"{y:F1}\" r=\"4\" fill=\"{ds.Color}\" stroke=\"white\" stroke-width=\"2\"/>");
        }

        sb.AppendLine("</svg>");
        return sb.ToString();
    }

    // ─── Pie / Donut Chart (SVG) ───

    private static string RenderPieChart(List<string> labels, List<Dataset> datasets, bool isDonut)
    {
        // Only the first dataset is drawn, and slice colors come from Palette by index rather than
        // from the dataset color.
        var values = datasets.Count > 0 ? datasets[0].Values : new List<double>();
        var total = values.Sum();
        // A non-positive total is forced to 1 so slice fractions never divide by zero.
        if (total <= 0) total = 1;

        int cx = 150, cy = 150, r = 120;
        var sb = new StringBuilder();

        sb.AppendLine($"<div style=\"display:flex;align-items:center;gap:24px;flex-wrap:wrap;\">");
        sb.AppendLine($"<svg viewBox=\"0 0 300 300\" width=\"260\" height=\"260\">");

        // Slices start at −90 degrees, the top of the circle; because SVG y points down, rising
        // angles run clockwise, which matches sweep flag 1 in the arc.
        double startAngle = -90;
        for (int i = 0; i < Math.Min(values.Count, labels.Count); i++)
        {
            // Worked case: values 30 and 10 give a total of 40, so the first slice is 0.75 of the
            // circle, 270 degrees from −90 to 180, and the second takes the remaining 90.
            double pct = values[i] / total;
            double sweepAngle = pct * 360;
            double endAngle = startAngle + sweepAngle;

            double x1 = cx + r * Math.Cos(startAngle * Math.PI / 180);
            double y1 = cy + r * Math.Sin(startAngle * Math.PI / 180);
            double x2 = cx + r * Math.Cos(endAngle * Math.PI / 180);
            double y2 = cy + r * Math.Sin(endAngle * Math.PI / 180);

            // The large-arc flag makes slices over 180 degrees take the long way round; the
            // 270-degree slice above sets it to 1.
            int largeArc = sweepAngle > 180 ? 1 : 0;
            // Palette colors repeat by modulo, so the eleventh slice reuses the first color.
            var color = i < Palette.Length ? Palette[i] : Palette[i % Palette.Length];

            if (pct >= 1)
                sb.AppendLine($"<circle cx=\"{cx}\" cy=\"{cy}\" r=\"{r}\" fill=\"{color}\"/>");
            else
                sb.AppendLine($"<path d=\"M{cx},{cy} L{x1:F1},{y1:F1} A{r},{r} 0 {largeArc},1 {x2:F1},{y2:F1} Z\" fill=\"{color}\"/>");
            startAngle = endAngle;
        }

        // The donut hole is a white circle of radius 0.55 × 120 = 66 drawn over the slices'
        // centre.
        if (isDonut)
            sb.AppendLine($"<circle cx=\"{cx}\" cy=\"{cy}\" r=\"{r * 0.55}\" fill=\"white\"/>");

        sb.AppendLine("</svg>");

        // Legend with values
        sb.AppendLine("<div class=\"pie-legend\">");
        for (int i = 0; i < Math.Min(values.Count, labels.Count); i++)
        {
            var color = i < Palette.Length ? Palette[i] : Palette[i % Palette.Length];
            // Legend percentages use the same total as the slices and are printed to one decimal
            // place.
            var pct = values[i] / total * 100;
            sb.AppendLine($"<div class=\"pie-legend-item\"><span class=\"legend-dot\" style=\"background:{color}\"></span>{Escape(labels[i])} <span style=\"color:#6B7280;font-size:12px;\">({pct:F1}%)</span></div>");
        }
        sb.AppendLine("</div></div>");

        return sb.ToString();
    }

    // ─── Progress Chart ───

    private static string RenderProgressChart(List<string> labels, List<Dataset> datasets, string unit)
    {
        // Values are read directly as percentages: the bar width is clamped to 0–100 while the
        // text keeps the raw value, so 130 prints as 130 with a full bar.
        var values = datasets.Count > 0 ? datasets[0].Values : new List<double>();
        var sb = new StringBuilder();

        for (int i = 0; i < Math.Min(labels.Count, values.Count); i++)
        {
            var pct = Math.Clamp(values[i], 0, 100);
            var color = i < Palette.Length ? Palette[i] : Palette[i % Palette.Length];
            // A non-empty first-dataset color replaces the per-row palette color for every row, so
            // the palette color is kept only when that color string is empty.
            if (datasets.Count > 0 && !string.IsNullOrEmpty(datasets[0].Color))
                color = datasets[0].Color;

            sb.AppendLine($"<div style=\"margin-bottom:12px;\"><div style=\"display:flex;justify-content:space-between;margin-bottom:4px;\"><span style=\"font-size:13px;font-weight:600;\">{Escape(labels[i])}</span><span style=\"font-size:13px;color:#6B7280;\">{values[i]:G}{unit}</span></div>");
            sb.AppendLine($"<div class=\"progress\"><div class=\"progress-fill\" style=\"width:{pct}%;background:{color};\"></div></div></div>");
        }

        return sb.ToString();
    }

    // ─── Comparison Chart ───

    private static string RenderComparisonChart(List<string> labels, List<Dataset> datasets, string unit)
    {
        // Renders a plain table with one row per label and one column per dataset, each header
        // tinted with its dataset color.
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
                // A dataset shorter than the labels shows 0 in the missing cells.
                var val = i < ds.Values.Count ? ds.Values[i] : 0;
                sb.Append($"<td style=\"text-align:center;padding:8px 12px;\">{val:G}{unit}</td>");
            }
            sb.AppendLine("</tr>");
        }

        sb.AppendLine("</table>");
        return sb.ToString();
    }

    // ─── Radar / Spider Chart (SVG) ───

    private static string RenderRadarChart(List<string> labels, List<Dataset> datasets)
    {
        // Fewer than three axes cannot enclose a shape, so a message paragraph is returned in
        // place of the SVG.
        int n = labels.Count;
        if (n < 3) return "<p>레이더 차트는 최소 3개 항목이 필요합니다.</p>";

        int cx = 150, cy = 150, r = 110;
        // Every dataset shares one radius scale set by the largest value across all datasets; a
        // non-positive maximum is forced to 1.
        var maxVal = datasets.SelectMany(d => d.Values).DefaultIfEmpty(1).Max();
        if (maxVal <= 0) maxVal = 1;

        var sb = new StringBuilder();
        sb.AppendLine("<svg viewBox=\"0 0 300 300\" width=\"300\" height=\"300\">");

        // Grid circles
        for (int g = 1; g <= 4; g++)
        {
            // Four concentric ring polygons at radii 27.5, 55, 82.5 and 110.
            double gr = r * g / 4.0;
            var pts = string.Join(" ", Enumerable.Range(0, n).Select(i =>
            {
                // Axis i sits at 360/n × i − 90 degrees, so the first axis points up; n=4 gives
                // −90, 0, 90 and 180.
                double angle = (360.0 / n * i - 90) * Math.PI / 180;
                return $"{cx + gr * Math.Cos(angle):F1},{cy + gr * Math.Sin(angle):F1}";
            }));
            sb.AppendLine($"<polygon points=\"{pts}\" fill=\"none\" stroke=\"#E5E7EB\" stroke-width=\"1\"/>");
        }

        // Axes
        for (int i = 0; i < n; i++)
        {
            double angle = (360.0 / n * i - 90) * Math.PI / 180;
            double ex = cx + r * Math.Cos(angle);
            double ey = cy + r * Math.Sin(angle);
            sb.AppendLine($"<line x1=\"{cx}\" y1=\"{cy}\" x2=\"{ex:F1}\" y2=\"{ey:F1}\" stroke=\"#D1D5DB\" stroke-width=\"1\"/>");

            // Label
            double lx = cx + (r + 16) * Math.Cos(angle);
            // Labels sit 16 units beyond the outer ring, and the y offset of 4 roughly centres the
            // text on that point.
            double ly = cy + (r + 16) * Math.Sin(angle);
            sb.AppendLine($"<text x=\"{lx:F0}\" y=\"{ly + 4:F0}\" text-anchor=\"middle\" fill=\"#374151\" font-size=\"11\">{Escape(labels[i])}</text>");
        }

        // Data shape
        foreach (var ds in datasets)
        {
            var pts = string.Join(" ", Enumerable.Range(0, n).Select(i =>
            {
                double val = i < ds.Values.Count ? ds.Values[i] : 0;
                // The radius is proportional to the value, e.g. value 25 with maximum 50 lands at
                // 55, halfway out.
                double gr = r * val / maxVal;
                double angle = (360.0 / n * i - 90) * Math.PI / 180;
                return $"{cx + gr * Math.Cos(angle):F1},{cy + gr * Math.Sin(angle):F1}";
            }));
            // The low fill opacity keeps overlapping dataset shapes visible through one another.
            sb.AppendLine($"<polygon points=\"{pts}\" fill=\"{ds.Color}\" fill-opacity=\"0.2\" stroke=\"{ds.Color}\" stroke-width=\"2\"/>");
        }

        sb.AppendLine("</svg>");
        return sb.ToString();
    }

    // ─── Data Parsing ───

    private static List<string> ParseStringArray(JsonElement parent, string prop)
    {
        // A missing or non-array property yields an empty list; null entries become empty strings,
        // and a non-string entry makes GetString throw.
        if (!parent.TryGetProperty(prop, out var arr) || arr.ValueKind != JsonValueKind.Array)
            return new();
        return arr.EnumerateArray().Select(e => e.GetString() ?? "").ToList();
    }

    /// <summary>
    /// Reads the datasets array, or a flat values array as a single series, into Dataset objects
    /// with default names and colors.
    /// </summary>
    private List<Dataset> ParseDatasets(JsonElement chart)
    {
        // Without a datasets array, a top-level values array is accepted as one series; with
        // neither, the list is empty.
        if (!chart.TryGetProperty("datasets", out var dsEl) || dsEl.ValueKind != JsonValueKind.Array)
        {
            // Fallback: single "values" array
            if (chart.TryGetProperty("values", out var valsEl) && valsEl.ValueKind == JsonValueKind.Array)
            {
                return new List<Dataset>
                {
                    new()
                    {
                        // The single fallback series is named Data and takes the first palette
                        // color; non-numeric entries become 0.
                        Name = "Data",
                        Values = valsEl.EnumerateArray().Select(v => v.TryGetDouble(out var d) ? d : 0).ToList(),
                        Color = Palette[0]
                    }
                };
            }
            return new();
        }

        var result = new List<Dataset>();
        int colorIdx = 0;
        foreach (var ds in dsEl.EnumerateArray())
        {
            // Default names and colors depend on position, e.g. the third dataset is Series3 with
            // the third palette color, even when other datasets set their own colors.
            var name = ds.TryGetProperty("name", out var n) ? n.GetString() ?? $"Series{colorIdx + 1}" : $"Series{colorIdx + 1}";
            var color = ds.TryGetProperty("color", out var c) ? c.GetString() ?? Palette[colorIdx % Palette.Length] : Palette[colorIdx % Palette.Length];
            var vals = new List<double>();
            if (ds.TryGetProperty("values", out var vEl) && vEl.ValueKind == JsonValueKind.Array)
                vals = vEl.EnumerateArray().Select(v => v.TryGetDouble(out var d) ? d : 0).ToList();
            // The color is escaped here because renderers place it straight into style and
            // attribute values; names are escaped later, where they are output.
            result.Add(new Dataset { Name = name, Values = vals, Color = Escape(color) });
            colorIdx++;
        }
        return result;
    }

    /// <summary>
    /// Default colors, picked by dataset or slice index and repeated by modulo past the end.
    /// </summary>
    private static readonly string[] Palette = { "#4B5EFC", "#10B981", "#F59E0B", "#EF4444", "#8B5CF6", "#06B6D4", "#EC4899", "#84CC16", "#F97316", "#6366F1" };

    /// <summary>
    /// An immutable series; Values may be shorter than the labels, which the renderers treat as 0
    /// or skip.
    /// </summary>
    private sealed class Dataset
    {
        public string Name { get; init; } = "";
        public List<double> Values { get; init; } = new();
        public string Color { get; init; } = "#4B5EFC";
    }

    // ─── Helpers ───

    private static string Escape(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
    /// <summary>
    /// Uses 1024-based steps, e.g. 1536 gives 1.5KB, and 1048576 or more switches to MB.
    /// </summary>
    private static string FormatSize(long bytes) => bytes < 1024 ? $"{bytes}B" : bytes < 1048576 ? $"{bytes / 1024.0:F1}KB" : $"{bytes / 1048576.0:F1}MB";

    // ─── Chart CSS injection ───

    private const string ChartCss = """

/* Vertical Bar Chart */
.vbar-chart { margin: 16px 0; }
.vbar-bars { display: flex; align-items: flex-end; gap: 8px; height: 220px; padding: 0 8px; border-bottom: 2px solid #E5E7EB; }
.vbar-group { flex: 1; display: flex; gap: 3px; align-items: flex-end; position: relative; height: 100%; }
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
