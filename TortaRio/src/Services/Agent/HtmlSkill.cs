/*
 * Writes a complete, styled HTML page from caller-supplied body markup, with an optional table of
 * contents, section numbering and cover block. ExecuteAsync reads the arguments and vets the
 * output path. It then rewrites the body in a fixed order: AddNumberedClass, then
 * EnsureHeadingIds, then GenerateToc, which only finds headings that already carry a double-quoted
 * id. CSS comes from TemplateService for the chosen mood, and any custom style is appended after
 * it. Failures inside the write block come back as a Fail result rather than an exception.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>
/// HTML 문서 생성 스킬 — 아름다운 CSS 스타일이 적용된 HTML 문서.
/// 템플릿 무드 시스템: modern, professional, creative, minimal, elegant, dark,
///                     colorful, corporate, magazine, dashboard.
/// </summary>
public class HtmlSkill : IAgentTool
{
    /// <summary>
    /// Also the key that CheckWritePermissionAsync looks up in the context's per-tool permission
    /// overrides.
    /// </summary>
    public string Name => "html_create";
    public string Description =>
        "Create a styled HTML (.html) document with rich formatting. Supports: " +
        "table of contents (toc), cover page, callouts (.callout-info/warning/tip/danger), " +
        "badges (.badge-blue/green/red/yellow/purple), CSS bar charts (.chart-bar), " +
        "progress bars (.progress), timelines (.timeline), grid layouts (.grid-2/3/4), " +
        "and auto section numbering. Available moods: modern, professional, creative, " +
        "minimal, elegant, dark, colorful, corporate, magazine, dashboard.";

    /// <summary>
    /// A new schema object is built on each access, and only path, title and body are listed as
    /// required.
    /// </summary>
    public ToolParameterSchema Parameters => new()
    {
        Properties = new Dictionary<string, ToolProperty>
        {
            ["path"] = new() { Type = "string", Description = "Output file path (.html). Relative to work folder." },
            ["title"] = new() { Type = "string", Description = "Document title (shown in browser tab and header)" },
            ["body"] = new() { Type = "string", Description = "HTML body content. Use semantic tags: h2/h3 for sections, div.callout-info/warning/tip/danger for callouts, span.badge-blue/green/red for badges, div.chart-bar>div.bar-item for charts, div.grid-2/3/4 for grid layouts, div.timeline>div.timeline-item for timelines, div.progress for progress bars." },
            ["mood"] = new() { Type = "string", Description = "Design template mood: modern, professional, creative, minimal, elegant, dark, colorful, corporate, magazine, dashboard. Default: modern" },
            ["style"] = new() { Type = "string", Description = "Optional additional CSS. Appended after mood+shared CSS." },
            ["toc"] = new() { Type = "boolean", Description = "Auto-generate table of contents from h2/h3 headings. Default: false" },
            ["numbered"] = new() { Type = "boolean", Description = "Auto-number h2/h3 sections (1., 1-1., etc). Default: false" },
            ["cover"] = new() { Type = "object", Description = "Cover page config: {\"title\": \"...\", \"subtitle\": \"...\", \"author\": \"...\", \"date\": \"...\", \"gradient\": \"#hex1,#hex2\"}. Omit to skip cover page." },
        },
        Required = new() { "path", "title", "body" }
    };

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct)
    {
        var path = args.GetProperty("path").GetString() ?? "";
        var title = args.GetProperty("title").GetString() ?? "Report";
        var body = args.GetProperty("body").GetString() ?? "";
        var customStyle = args.TryGetProperty("style", out var s) ? s.GetString() : null;
        var mood = args.TryGetProperty("mood", out var m) ? m.GetString() ?? "modern" : "modern";
        var useToc = args.TryGetProperty("toc", out var tocVal) && tocVal.GetBoolean();
        var useNumbered = args.TryGetProperty("numbered", out var numVal) && numVal.GetBoolean();
        // Only a JSON object counts as a cover; a string, array or null cover value leaves
        // hasCover false and is ignored.
        var coverVal = args.TryGetProperty("cover", out var cvVal) ? cvVal : (JsonElement?)null;
        var hasCover = coverVal is { ValueKind: JsonValueKind.Object };

        var fullPath = FileReadTool.ResolvePath(path, context.WorkFolder);

        // Cowork 모드: 저장 시점마다 파일명에 타임스탬프 추가
        if (context.ActiveTab == "Cowork")
            fullPath = AgentContext.EnsureTimestampedPath(fullPath);

        // The extension is appended after timestamping, so a name like "notes.txt" becomes
        // "notes.txt.html", while ".htm" is kept as given.
        if (!fullPath.EndsWith(".html", StringComparison.OrdinalIgnoreCase) &&
            !fullPath.EndsWith(".htm", StringComparison.OrdinalIgnoreCase))
            fullPath += ".html";

        // The check runs on the final path, including any appended extension, so blocked-extension
        // rules see .html or .htm.
        if (!context.IsPathAllowed(fullPath))
            return ToolResult.Fail($"경로 접근 차단: {fullPath}");
        // Runs after the path check, so the user is only prompted for paths that already passed
        // it; in Ask mode with no callback this returns false.
        if (!await context.CheckWritePermissionAsync(Name, fullPath))
            return ToolResult.Fail($"쓰기 권한 거부: {fullPath}");

        try
        {
            var dir = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            // Custom CSS goes last so that, by cascade order, its rules win over mood rules of
            // equal specificity.
            var css = TemplateService.GetCss(mood);
            if (!string.IsNullOrEmpty(customStyle)) css += "\n" + customStyle;

            var moodInfo = TemplateService.GetMood(mood);
            // The label appears only in the default meta line; a cover page does not use it.
            var moodLabel = moodInfo != null ? $" · {moodInfo.Icon} {moodInfo.Label}" : "";

            // Post-process body: add IDs to headings for TOC links
            if (useNumbered) body = AddNumberedClass(body);
            body = EnsureHeadingIds(body);

            // Build TOC
            var toc = useToc ? GenerateToc(body) : "";

            // Build cover
            var cover = hasCover ? GenerateCover(coverVal!.Value, title) : "";

            // Compose document
            var html = new StringBuilder();
            html.AppendLine("<!DOCTYPE html>");
            html.AppendLine("<html lang=\"ko\">");
            html.AppendLine("<head>");
            html.AppendLine("<meta charset=\"UTF-8\">");
            html.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">");
            // The title is escaped, but the body and CSS below are inserted as raw markup.
            html.AppendLine($"<title>{Escape(title)}</title>");
            html.AppendLine($"<style>{css}</style>");
            html.AppendLine("</head>");
            html.AppendLine("<body>");
            html.AppendLine("<div class=\"container\">");

            // A cover block replaces the default h1 title and generation meta line; the two are
            // never both written.
            if (!string.IsNullOrEmpty(cover))
            {
                html.AppendLine(cover);
            }
            else
            {
                html.AppendLine($"<h1>{Escape(title)}</h1>");
                html.AppendLine($"<div class=\"meta\">생성: {DateTime.Now:yyyy-MM-dd HH:mm} | TortaRio{moodLabel}</div>");
            }

            if (!string.IsNullOrEmpty(toc))
                html.AppendLine(toc);

            html.AppendLine(body);
            html.AppendLine("</div>");
            html.AppendLine("</body>");
            html.AppendLine("</html>");

            // Overwrites any existing file at the path; the token lets the caller cancel the
            // write.
            await File.WriteAllTextAsync(fullPath, html.ToString(), Encoding.UTF8, ct);

            // The summary only reports the features that were requested, for example " [목차,
            // 커버페이지]" when toc and cover were both set.
            var extras = new List<string>();
            if (useToc) extras.Add("목차");
            if (useNumbered) extras.Add("섹션번호");
            if (hasCover) extras.Add("커버페이지");
            var extraInfo = extras.Count > 0 ? $" [{string.Join(", ", extras)}]" : "";
            return ToolResult.Ok($"HTML 문서 생성 완료: {fullPath} (디자인: {mood}{extraInfo})", fullPath);
        }
        catch (Exception ex)
        {
            return ToolResult.Fail($"HTML 생성 실패: {ex.Message}");
        }
    }

    // ── Auto-helpers ──

    /// <summary>Ensure h2/h3 headings have unique IDs for TOC anchor links.</summary>
    private static string EnsureHeadingIds(string html)
    {
        // AI-provided ID takes priority — only assign auto-IDs to headings without one
        int counter = 0;
        // The counter counts every matched h2/h3, including ones whose IDs are kept, so IDs follow
        // document position: "<h2>", "<h2 id=\"x\">", "<h3>" yield section-1, unchanged,
        // section-3. The pattern needs whitespace or ">" right after the tag name, so "<h2>" and
        // "<h2 class=...>" match, but "<h20>" does not.
        return System.Text.RegularExpressions.Regex.Replace(html,
            @"<(h[23])(\s[^>]*)?>",
            match =>
            {
                var tag = match.Groups[1].Value;
                var attrs = match.Groups[2].Value;
                counter++;
                // Any attribute text containing "id=" counts as an existing ID and leaves the tag
                // untouched.
                if (attrs.Contains("id=", StringComparison.OrdinalIgnoreCase))
                    return match.Value; // AI already provided an ID
                return $"<{tag}{attrs} id=\"section-{counter}\">";
            });
    }

    /// <summary>Add <c>numbered</c> class to h2/h3 headings for CSS counter-based numbering.</summary>
    private static string AddNumberedClass(string html)
    {
        // Handles three cases: attribute text already containing "numbered" is left alone, an
        // existing double-quoted class gets the class prefixed ("class=\"x\"" becomes
        // "class=\"numbered x\""), and otherwise a new class attribute is appended.
        return System.Text.RegularExpressions.Regex.Replace(html,
            @"<(h[23])(\s[^>]*)?>",
            match =>
            {
                var tag = match.Groups[1].Value;
                var attrs = match.Groups[2].Value;
                // Don't double-add
                if (attrs.Contains("numbered", StringComparison.OrdinalIgnoreCase))
                    return match.Value;
                // If class already exists, append numbered
                if (System.Text.RegularExpressions.Regex.IsMatch(attrs, @"class\s*=\s*""", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    return System.Text.RegularExpressions.Regex.Replace(match.Value, @"class\s*=\s*""", "class=\"numbered ");
                // No class — add one
                return $"<{tag}{attrs} class=\"numbered\">";
            });
    }

    private static string GenerateToc(string html)
    {
        // The backreference makes the closing tag match the opening one, Singleline lets heading
        // text span lines, and the lazy group stops at the first closing tag.
        var matches = System.Text.RegularExpressions.Regex.Matches(html,
            @"<(h[23])[^>]*id=""([^""]+)""[^>]*>(.*?)</\1>",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);

        // An empty string tells ExecuteAsync to skip the nav block entirely.
        if (matches.Count == 0) return "";

        var toc = new StringBuilder();
        toc.AppendLine("<nav class=\"toc\">");
        // This heading is built after the ID and numbering passes, so it gets neither an id nor
        // the numbered class.
        toc.AppendLine("<h2>📋 목차</h2>");
        toc.AppendLine("<ul>");
        foreach (System.Text.RegularExpressions.Match m in matches)
        {
            // Lowercased because IgnoreCase also lets "H3" match.
            var level = m.Groups[1].Value.ToLower();
            var id = m.Groups[2].Value;
            // Inner tags are stripped, and the remaining text is not escaped again, so entities in
            // the heading pass through as written.
            var text = System.Text.RegularExpressions.Regex.Replace(m.Groups[3].Value, @"<[^>]+>", "").Trim();
            // Only h3 entries get a class, which lets CSS indent them under their h2.
            var cssClass = level == "h3" ? " class=\"toc-h3\"" : "";
            toc.AppendLine($"<li{cssClass}><a href=\"#{id}\">{text}</a></li>");
        }
        toc.AppendLine("</ul>");
        toc.AppendLine("</nav>");
        return toc.ToString();
    }

    private static string GenerateCover(JsonElement cover, string fallbackTitle)
    {
        // A missing or null cover title falls back to the document title, and a missing date falls
        // back to today's local date.
        var title = cover.TryGetProperty("title", out var ct) ? ct.GetString() ?? fallbackTitle : fallbackTitle;
        var subtitle = cover.TryGetProperty("subtitle", out var cs) ? cs.GetString() ?? "" : "";
        var author = cover.TryGetProperty("author", out var ca) ? ca.GetString() ?? "" : "";
        var date = cover.TryGetProperty("date", out var cd) ? cd.GetString() ?? DateTime.Now.ToString("yyyy-MM-dd") : DateTime.Now.ToString("yyyy-MM-dd");
        var gradient = cover.TryGetProperty("gradient", out var cg) ? cg.GetString() : null;

        var gradStyle = "";
        // A gradient needs at least one comma; only the first two colours are used, so
        // "#111,#222,#333" runs from #111 to #222, and a value without a comma keeps the
        // stylesheet background.
        if (!string.IsNullOrEmpty(gradient) && gradient.Contains(','))
        {
            var colors = gradient.Split(',');
            gradStyle = $" style=\"background: linear-gradient(135deg, {colors[0].Trim()} 0%, {colors[1].Trim()} 100%)\"";
        }

        var sb = new StringBuilder();
        sb.AppendLine($"<div class=\"cover-page\"{gradStyle}>");
        sb.AppendLine($"<h1>{Escape(title)}</h1>");
        if (!string.IsNullOrEmpty(subtitle))
            sb.AppendLine($"<div class=\"cover-subtitle\">{Escape(subtitle)}</div>");
        sb.AppendLine("<div class=\"cover-divider\"></div>");
        // Author is optional, but the date and "TortaRio" are always present; with no author the
        // line reads "date · TortaRio". The joined string is escaped as a whole.
        var meta = new List<string>();
        if (!string.IsNullOrEmpty(author)) meta.Add(author);
        meta.Add(date);
        meta.Add("TortaRio");
        sb.AppendLine($"<div class=\"cover-meta\">{Escape(string.Join(" · ", meta))}</div>");
        sb.AppendLine("</div>");
        return sb.ToString();
    }

    /// <summary>
    /// "&amp;" is replaced first so that the entities added afterwards are not escaped twice;
    /// quotes are left alone because the result is only placed in element text.
    /// </summary>
    private static string Escape(string s) =>
        s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
}
