/*
 * Builds a PowerPoint file from a JSON list of slide descriptions using the OpenXML SDK, with no
 * outside runtime. ExecuteAsync reads the arguments, settles the output path and checks it,
 * creates the package, and then gives each slide description its own slide part. The layout name
 * chooses which shapes the helpers add to that slide's shape tree. AddTextBox and AddRectangle
 * share a per-slide shape id counter passed by ref, and FormatTableAsText turns table data into
 * plain text for a single text box. Any exception is turned into a failed ToolResult instead of
 * escaping.
 */
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using A = DocumentFormat.OpenXml.Drawing;

namespace TortaRio.Services.Agent;

/// <summary>
/// PowerPoint (.pptx) 프레젠테이션 생성 스킬 — 네이티브 OpenXML SDK 사용.
/// Python/외부 런타임 불필요.
/// 레이아웃: title, content, two_column, table, blank.
/// 테마: professional(파란색), modern(청록), minimal(흑백), dark(어두운).
/// </summary>
public class PptxSkill : IAgentTool
{
    /// <summary>
    /// This name is also passed to CheckWritePermissionAsync, so the permission prompt refers to
    /// the tool by it.
    /// </summary>
    public string Name => "pptx_create";
    public string Description =>
        "Create a PowerPoint (.pptx) presentation. " +
        "Supports slide layouts: title (title+subtitle), content (title+body text), " +
        "two_column (title+left+right), table (title+headers+rows), blank. " +
        "No external runtime required (native OpenXML).";

    // ─── 슬라이드 크기 ───
    private const long SlideWidth  = 12192000L; // 13.33in (16:9)
    /// <summary>
    /// 6858000 / 914400 = 7.5 in tall, which gives 16:9 with the width.
    /// </summary>
    private const long SlideHeight = 6858000L;  // 7.5in

    // ─── 테마 정의: (주색, 액센트, 본문색, 밝은색, 배경) ───
    private static readonly Dictionary<string, (string primary, string accent, string text, string light, string bg)> Themes = new()
    {
        ["professional"] = (primary: "2B579A", accent: "4B5EFC", text: "1A1A2E", light: "FFFFFF", bg: "FFFFFF"),
        ["modern"]       = (primary: "0D9488", accent: "06B6D4", text: "1A1A2E", light: "FFFFFF", bg: "FFFFFF"),
        ["dark"]         = (primary: "374151", accent: "6366F1", text: "F9FAFB", light: "FFFFFF", bg: "1F2937"),
        ["minimal"]      = (primary: "6B7280", accent: "3B82F6", text: "111827", light: "FFFFFF", bg: "FAFAFA"),
    };

    /// <summary>
    /// Only path and slides are required; the slides array is checked again in ExecuteAsync,
    /// because the schema alone does not guarantee its shape.
    /// </summary>
    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["path"] = new() { Type = "string", Description = "Output file path (.pptx). Relative to work folder." },
            ["title"] = new() { Type = "string", Description = "Presentation title (used on first slide if no explicit title slide)." },
            ["slides"] = new()
            {
                Type = "array",
                Description = "Array of slide objects. Each slide: " +
                    "{\"layout\": \"title|content|two_column|table|blank\", " +
                    "\"title\": \"Slide Title\", \"subtitle\": \"...\", " +
                    "\"body\": \"...\", \"left\": \"...\", \"right\": \"...\", " +
                    "\"headers\": [...], \"rows\": [[...]], \"notes\": \"Speaker notes\"}",
                Items = new() { Type = "object" }
            },
            ["theme"] = new() { Type = "string", Description = "Color theme: professional (blue), modern (teal), dark (dark gray), minimal (light). Default: professional", Enum = ["professional", "modern", "dark", "minimal"] }
        },
        Required = ["path", "slides"]
    };

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct)
    {
        try
        {
            // GetProperty throws when path is absent, and GetString throws when path is not a
            // string; the catch below turns both into a failure message.
            var filePath = args.GetProperty("path").GetString() ?? "";
            var presentationTitle = args.TryGetProperty("title", out var tEl) ? tEl.GetString() ?? "Presentation" : "Presentation";
            // An unknown key is kept here as given; the fallback theme is picked later, so the
            // success message shows the raw key.
            var themeKey = args.TryGetProperty("theme", out var thEl) ? thEl.GetString() ?? "professional" : "professional";

            if (!args.TryGetProperty("slides", out var slidesEl) || slidesEl.ValueKind != JsonValueKind.Array)
                return ToolResult.Fail("slides 배열이 필요합니다.");

            // The path is made final (resolved, timestamped in Cowork, extension added) before any
            // check, so the checks see exactly the file that will be written.
            filePath = FileReadTool.ResolvePath(filePath, context.WorkFolder);
            if (context.ActiveTab == "Cowork") filePath = AgentContext.EnsureTimestampedPath(filePath);
            // The extension is appended after timestamping, so "report" becomes "report.pptx",
            // while "deck.PPTX" is left unchanged.
            if (!filePath.EndsWith(".pptx", StringComparison.OrdinalIgnoreCase))
                filePath += ".pptx";

            if (!context.IsPathAllowed(filePath))
                return ToolResult.Fail($"경로 접근 차단: {filePath}");

            if (!await context.CheckWritePermissionAsync(Name, filePath))
                return ToolResult.Fail($"쓰기 권한 거부: {filePath}");

            // A bare file name has no directory part, so nothing is created for it.
            var dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            if (!Themes.TryGetValue(themeKey, out var theme))
                theme = Themes["professional"];

            // Disposal at the end of the method closes the package, so every part must be built
            // before the method returns.
            using var doc = PresentationDocument.Create(filePath, PresentationDocumentType.Presentation);
            var presPart = doc.AddPresentationPart();
            presPart.Presentation = new Presentation();
            presPart.Presentation.SlideIdList = new SlideIdList();
            // The long constants are cast because SlideSize takes Int32 values; both fit.
            presPart.Presentation.SlideSize = new SlideSize { Cx = (int)SlideWidth, Cy = (int)SlideHeight };
            // Notes pages are 7.5 × 10 in portrait.
            presPart.Presentation.NotesSize = new NotesSize { Cx = 6858000, Cy = 9144000 };

            // Each slide must link to a layout, the layout to a master and the master to a theme,
            // or the file needs repair before it opens; one plain set serves every slide.
            var masterPart = presPart.AddNewPart<SlideMasterPart>();
            var layoutPart = masterPart.AddNewPart<SlideLayoutPart>();
            layoutPart.SlideLayout = new SlideLayout(new CommonSlideData(EmptyShapeTree()));
            layoutPart.AddPart(masterPart);
            masterPart.SlideMaster = new SlideMaster(
                new CommonSlideData(EmptyShapeTree()),
                new ColorMap
                {
                    Background1 = A.ColorSchemeIndexValues.Light1, Text1 = A.ColorSchemeIndexValues.Dark1,
                    Background2 = A.ColorSchemeIndexValues.Light2, Text2 = A.ColorSchemeIndexValues.Dark2,
                    Accent1 = A.ColorSchemeIndexValues.Accent1, Accent2 = A.ColorSchemeIndexValues.Accent2,
                    Accent3 = A.ColorSchemeIndexValues.Accent3, Accent4 = A.ColorSchemeIndexValues.Accent4,
                    Accent5 = A.ColorSchemeIndexValues.Accent5, Accent6 = A.ColorSchemeIndexValues.Accent6,
                    Hyperlink = A.ColorSchemeIndexValues.Hyperlink, FollowedHyperlink = A.ColorSchemeIndexValues.FollowedHyperlink
                },
                new SlideLayoutIdList(new SlideLayoutId { Id = 2147483649U, RelationshipId = masterPart.GetIdOfPart(layoutPart) }));
            var themePart = masterPart.AddNewPart<ThemePart>();
            themePart.Theme = NewTheme(theme);
            presPart.AddPart(themePart);
            // Master and layout ids must be 2147483648 or higher and unique among them.
            presPart.Presentation.SlideMasterIdList = new SlideMasterIdList(
                new SlideMasterId { Id = 2147483648U, RelationshipId = presPart.GetIdOfPart(masterPart) });

            // PresentationML slide ids must be 256 or higher; each slide takes the next value, so
            // three slides get 256, 257 and 258.
            uint slideId = 256;
            int slideCount = 0;
            // Made with the first speaker notes; every notes slide links to it.
            NotesMasterPart? notesMasterPart = null;
            // An empty array still produces a saved file with zero slides.
            foreach (var slideEl in slidesEl.EnumerateArray())
            {
                // Unrecognised layout names fall through to the content case in the switch.
                var layout = slideEl.TryGetProperty("layout", out var lEl) ? lEl.GetString() ?? "content" : "content";
                var title = slideEl.TryGetProperty("title", out var ttlEl) ? ttlEl.GetString() ?? "" : "";
                var subtitle = slideEl.TryGetProperty("subtitle", out var stEl) ? stEl.GetString() ?? "" : "";
                var body = slideEl.TryGetProperty("body", out var bEl) ? bEl.GetString() ?? "" : "";
                var left = slideEl.TryGetProperty("left", out var lftEl) ? lftEl.GetString() ?? "" : "";
                var right = slideEl.TryGetProperty("right", out var rEl) ? rEl.GetString() ?? "" : "";
                var notes = slideEl.TryGetProperty("notes", out var nEl) ? nEl.GetString() ?? "" : "";

                // AddNewPart creates the slide part and its relationship from the presentation
                // part; the relationship id is read back when the slide is registered.
                var slidePart = presPart.AddNewPart<SlidePart>();
                // The shape tree's own group properties take id 1, which is why shape ids on each
                // slide start at 2.
                slidePart.Slide = new Slide(new CommonSlideData(EmptyShapeTree()));

                slidePart.AddPart(layoutPart);
                var shapeTree = slidePart.Slide.CommonSlideData.ShapeTree;
                uint shapeId = 2;

                // 슬라이드 배경
                if (layout != "title")
                    AddRectangle(shapeTree, ref shapeId, 0, 0, SlideWidth, SlideHeight, theme.bg);

                switch (layout)
                {
                    // The full-slide rectangle is appended first, and later shapes draw over
                    // earlier ones, so the title text sits on the coloured fill; font sizes are in
                    // hundredths of a point, so 3600 is 36 pt.
                    case "title":
                        // 배경 사각형 (전체 슬라이드 커버)
                        AddRectangle(shapeTree, ref shapeId, 0, 0, SlideWidth, SlideHeight, theme.primary);
                        // 제목
                        AddTextBox(shapeTree, ref shapeId, 600000, 2000000, 10992000, 1400000,
                            title, 3600, theme.light, bold: true);
                        // 부제목
                        if (!string.IsNullOrEmpty(subtitle))
                            AddTextBox(shapeTree, ref shapeId, 600000, 3600000, 10992000, 800000,
                                subtitle, 2000, theme.light, bold: false);
                        break;

                    // The left column spans 600000 to 5800000 and the right 6400000 to 11600000,
                    // which leaves a 600000 gap between them and a 592000 margin on the right.
                    case "two_column":
                        AddTextBox(shapeTree, ref shapeId, 600000, 300000, 10992000, 800000,
                            title, 2800, theme.primary, bold: true);
                        AddTextBox(shapeTree, ref shapeId, 600000, 1300000, 5200000, 5000000,
                            left, 1600, theme.text, bold: false);
                        AddTextBox(shapeTree, ref shapeId, 6400000, 1300000, 5200000, 5000000,
                            right, 1600, theme.text, bold: false);
                        break;

                    case "table":
                        AddTextBox(shapeTree, ref shapeId, 600000, 300000, 10992000, 800000,
                            title, 2800, theme.primary, bold: true);
                        // The table is shown as monospaced-style text in one box rather than as a
                        // table shape.
                        var tableText = FormatTableAsText(slideEl, theme);
                        AddTextBox(shapeTree, ref shapeId, 600000, 1300000, 10992000, 5000000,
                            tableText, 1400, theme.text, bold: false);
                        break;

                    case "blank":
                        break;

                    default: // content
                        AddTextBox(shapeTree, ref shapeId, 600000, 300000, 10992000, 800000,
                            title, 2800, theme.primary, bold: true);
                        AddTextBox(shapeTree, ref shapeId, 600000, 1300000, 10992000, 5000000,
                            body, 1600, theme.text, bold: false);
                        break;
                }

                // 발표자 노트: the notes slide's body placeholder holds the text.
                if (!string.IsNullOrEmpty(notes))
                {
                    if (notesMasterPart == null)
                    {
                        notesMasterPart = presPart.AddNewPart<NotesMasterPart>();
                        notesMasterPart.NotesMaster = new NotesMaster(new CommonSlideData(EmptyShapeTree()),
                            (ColorMap)masterPart.SlideMaster.ColorMap!.CloneNode(true));
                        notesMasterPart.AddNewPart<ThemePart>().Theme = NewTheme(theme);
                        presPart.Presentation.NotesMasterIdList = new NotesMasterIdList(
                            new NotesMasterId { Id = presPart.GetIdOfPart(notesMasterPart) });
                    }
                    var notesPart = slidePart.AddNewPart<NotesSlidePart>();
                    notesPart.NotesSlide = new NotesSlide(new CommonSlideData(EmptyShapeTree()));
                    var notesTree = notesPart.NotesSlide.CommonSlideData!.ShapeTree!;
                    uint notesShapeId = 2;
                    AddTextBox(notesTree, ref notesShapeId, 685800, 4343400, 5486400, 4114800,
                        notes, 1200, "000000", bold: false);
                    notesTree.LastChild!.Descendants<ApplicationNonVisualDrawingProperties>().First().PlaceholderShape =
                        new PlaceholderShape { Type = PlaceholderValues.Body, Index = 1 };
                    notesPart.AddPart(slidePart);
                    notesPart.AddPart(notesMasterPart);
                }

                // 슬라이드 ID 등록
                var id = new SlideId { Id = slideId++, RelationshipId = presPart.GetIdOfPart(slidePart) };
                // The list order sets the show order, and the relationship id links each entry to
                // its slide part.
                presPart.Presentation.SlideIdList!.AppendChild(id);

                slideCount++;
            }

            // This writes the presentation part's XML; the slide parts were given their content
            // when they were built.
            presPart.Presentation.Save();

            return ToolResult.Ok(
                $"✅ PPTX 생성 완료: {Path.GetFileName(filePath)} ({slideCount}슬라이드, 테마: {themeKey})",
                filePath);
        }
        catch (Exception ex)
        {
            // Cancellation and SDK errors alike end up here as a plain failure message.
            return ToolResult.Fail($"PPTX 생성 실패: {ex.Message}");
        }
    }

    // ─── 도형 헬퍼 ────────────────────────────────────────────────────────

    private static void AddTextBox(ShapeTree tree, ref uint id,
        long x, long y, long cx, long cy,
        string text, int fontSize, string color, bool bold)
    {
        // Because Id = id++ runs before Name in the initializer, the name uses the counter after
        // it has gone up, so the shape with Id 2 is named "TextBox3".
        var shape = new Shape(
            new NonVisualShapeProperties(
                new NonVisualDrawingProperties { Id = id++, Name = $"TextBox{id}" },
                new NonVisualShapeDrawingProperties(new A.ShapeLocks { NoGrouping = true }),
                new ApplicationNonVisualDrawingProperties()
            ),
            new ShapeProperties(
                new A.Transform2D(
                    new A.Offset { X = x, Y = y },
                    new A.Extents { Cx = cx, Cy = cy }
                ),
                new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle }
            )
        );

        // Square wrapping keeps text inside the box width instead of letting it run off the slide.
        var textBody = new TextBody(
            new A.BodyProperties { Wrap = A.TextWrappingValues.Square },
            new A.ListStyle()
        );

        // Each '\n' starts a new paragraph; empty text still yields one empty paragraph, and with
        // "\r\n" breaks each line keeps a trailing '\r'.
        var lines = text.Split('\n');
        foreach (var line in lines)
        {
            var para = new A.Paragraph();
            var run = new A.Run();
            // Dirty = false stops the run from being flagged for re-proofing when the file is
            // opened.
            var runProps = new A.RunProperties
            {
                Language = "ko-KR",
                FontSize = fontSize,
                Dirty = false
            };
            // Colour values are six hex digits without '#', as taken straight from the theme
            // tuple.
            runProps.AppendChild(new A.SolidFill(new A.RgbColorModelHex { Val = color }));
            if (bold) runProps.Bold = true;
            run.AppendChild(runProps);
            run.AppendChild(new A.Text(line));
            para.AppendChild(run);
            textBody.AppendChild(para);
        }

        shape.TextBody = textBody;
        tree.AppendChild(shape);
    }

    /// <summary>
    /// Adds a filled rectangle with no text body. It uses the same shared id counter, so its name
    /// also shows the value after the increment.
    /// </summary>
    private static void AddRectangle(ShapeTree tree, ref uint id,
        long x, long y, long cx, long cy, string fillColor)
    {
        var shape = new Shape(
            new NonVisualShapeProperties(
                new NonVisualDrawingProperties { Id = id++, Name = $"Rect{id}" },
                new NonVisualShapeDrawingProperties(),
                new ApplicationNonVisualDrawingProperties()
            ),
            new ShapeProperties(
                new A.Transform2D(
                    new A.Offset { X = x, Y = y },
                    new A.Extents { Cx = cx, Cy = cy }
                ),
                new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle },
                new A.SolidFill(new A.RgbColorModelHex { Val = fillColor })
            )
        );
        tree.AppendChild(shape);
    }

    /// <summary>
    /// An empty shape tree for each slide, the master and the layout; only its group shape takes id 1.
    /// </summary>
    private static ShapeTree EmptyShapeTree() => new(
        new NonVisualGroupShapeProperties(
            new NonVisualDrawingProperties { Id = 1, Name = "" },
            new NonVisualGroupShapeDrawingProperties(),
            new ApplicationNonVisualDrawingProperties()
        ),
        new GroupShapeProperties(new A.TransformGroup())
    );

    /// <summary>
    /// The smallest theme the schema allows: the chosen colours, Calibri, and three plain fills,
    /// lines and effects in each style list.
    /// </summary>
    private static A.Theme NewTheme((string primary, string accent, string text, string light, string bg) c)
    {
        A.RgbColorModelHex Rgb(string hex) => new() { Val = hex };
        A.SolidFill Fill() => new(new A.SchemeColor { Val = A.SchemeColorValues.PhColor });
        OpenXmlElement[] Fonts() => [new A.LatinFont { Typeface = "Calibri" }, new A.EastAsianFont { Typeface = "" }, new A.ComplexScriptFont { Typeface = "" }];
        return new A.Theme(new A.ThemeElements(
            new A.ColorScheme(
                new A.Dark1Color(Rgb("000000")), new A.Light1Color(Rgb("FFFFFF")),
                new A.Dark2Color(Rgb(c.text)), new A.Light2Color(Rgb(c.bg)),
                new A.Accent1Color(Rgb(c.primary)), new A.Accent2Color(Rgb(c.accent)),
                new A.Accent3Color(Rgb(c.primary)), new A.Accent4Color(Rgb(c.accent)),
                new A.Accent5Color(Rgb(c.primary)), new A.Accent6Color(Rgb(c.accent)),
                new A.Hyperlink(Rgb(c.accent)), new A.FollowedHyperlinkColor(Rgb(c.primary))) { Name = "TortaRio" },
            new A.FontScheme(new A.MajorFont(Fonts()), new A.MinorFont(Fonts())) { Name = "TortaRio" },
            new A.FormatScheme(
                new A.FillStyleList(Fill(), Fill(), Fill()),
                new A.LineStyleList(new A.Outline(Fill()), new A.Outline(Fill()), new A.Outline(Fill())),
                new A.EffectStyleList(new A.EffectStyle(new A.EffectList()), new A.EffectStyle(new A.EffectList()), new A.EffectStyle(new A.EffectList())),
                new A.BackgroundFillStyleList(Fill(), Fill(), Fill())) { Name = "TortaRio" }))
        { Name = "TortaRio" };
    }

    /// <summary>
    /// Produces a header line, a rule line and one line per row, each with cells joined by "  |  ".
    /// </summary>
    private static string FormatTableAsText(JsonElement slideEl, (string primary, string accent, string text, string light, string bg) colors)
    {
        var sb = new System.Text.StringBuilder();

        // Headers are optional, but if present they must be an array, since EnumerateArray throws
        // otherwise.
        if (slideEl.TryGetProperty("headers", out var hdrEl))
        {
            var cols = new List<string>();
            foreach (var h in hdrEl.EnumerateArray())
                cols.Add(h.ValueKind == JsonValueKind.String ? h.GetString() ?? "" : h.ToString());
            sb.AppendLine(string.Join("  |  ", cols));
            // Each header adds its length plus 5; for headers "Name" and "Age" the rule is 9 + 8 =
            // 17 characters, while the header line itself is 12.
            sb.AppendLine(new string('─', cols.Sum(h => h.Length + 5)));
        }

        if (slideEl.TryGetProperty("rows", out var rowsEl))
        {
            foreach (var row in rowsEl.EnumerateArray())
            {
                var cells = new List<string>();
                foreach (var cell in row.EnumerateArray())
                    cells.Add(cell.ValueKind == JsonValueKind.String ? cell.GetString() ?? "" : cell.ToString());
                sb.AppendLine(string.Join("  |  ", cells));
            }
        }

        // AppendLine leaves a trailing newline, so AddTextBox adds one empty paragraph at the end
        // of the table.
        return sb.ToString();
    }
}
