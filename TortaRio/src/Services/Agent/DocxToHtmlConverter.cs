/*
 * Turns a Word document into a standalone HTML page. Convert opens the package read-only and walks
 * the top-level body elements, sending paragraphs to RenderParagraph and tables to RenderTable.
 * Both build their text through RenderRuns, which applies run formatting and calls ExtractImage
 * for runs that have no text. Every result passes through WrapHtml, including the empty-body and
 * error cases, so the caller always gets a full page with a fixed stylesheet.
 */
using System.Net;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Drawing = DocumentFormat.OpenXml.Drawing;

namespace TortaRio.Services.Agent;

internal static class DocxToHtmlConverter
{
    public static string Convert(string docxPath)
    {
        try
        {
            // The using keeps the package open until the string is built, which ExtractImage needs
            // because it reads part streams from it.
            using var doc = WordprocessingDocument.Open(docxPath, false);
            var body = doc.MainDocumentPart?.Document?.Body;
            if (body is null) return WrapHtml("<p style='color:#888'>문서 내용이 없습니다.</p>");

            var sb = new StringBuilder();
            // Only direct children of the body are visited; elements other than paragraphs and
            // tables, such as section properties, produce no output.
            foreach (var element in body.Elements())
            {
                switch (element)
                {
                    case Paragraph para:
                        sb.AppendLine(RenderParagraph(para, doc)); break;
                    case Table table:
                        sb.AppendLine(RenderTable(table, doc)); break;
                }
            }
            return WrapHtml(sb.ToString());
        }
        catch (Exception ex)
        {
            // Any failure while opening or walking the document becomes a rendered error
            // paragraph, with the message HTML-encoded, instead of an exception.
            return WrapHtml($"<p style='color:#e53e3e'>DOCX 파싱 오류: {Escape(ex.Message)}</p>");
        }
    }

    // ─── 단락 ────────────────────────────────────────────────────────

    private static string RenderParagraph(Paragraph para, WordprocessingDocument doc)
    {
        // The raw style id is read, not the style's display name; the matching below works on its
        // lower-cased form.
        var style = para.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
        var content = RenderRuns(para, doc);
        // Empty paragraphs keep their vertical space as a paragraph holding a non-breaking space.
        if (string.IsNullOrWhiteSpace(content)) return "<p>&nbsp;</p>";

        // 제목 스타일
        if (!string.IsNullOrEmpty(style))
        {
            // Checks run in order and stop at the first match. Ids containing heading1 to
            // heading6, or the bare digits 1 to 6, give h1 to h6. "subtitle" is tested before
            // "title" because "subtitle" also contains "title".
            var s = style.ToLowerInvariant();
            if (s.Contains("heading1") || s == "1")     return $"<h1>{content}</h1>";
            if (s.Contains("heading2") || s == "2")     return $"<h2>{content}</h2>";
            if (s.Contains("heading3") || s == "3")     return $"<h3>{content}</h3>";
            if (s.Contains("heading4") || s == "4")     return $"<h4>{content}</h4>";
            if (s.Contains("heading5") || s == "5")     return $"<h5>{content}</h5>";
            if (s.Contains("heading6") || s == "6")     return $"<h6>{content}</h6>";
            if (s.Contains("subtitle"))                  return $"<p class='subtitle'>{content}</p>";
            if (s.Contains("title"))                     return $"<h1 class='title'>{content}</h1>";
            // Any id containing "list" becomes a bare li item, with no ul or ol wrapper around it.
            if (s.Contains("listparagraph") || s.Contains("list")) return $"<li>{content}</li>";
        }

        // 번호 목록
        var numbering = para.ParagraphProperties?.NumberingProperties;
        // Numbered paragraphs also become bare li items, whatever their number format or level.
        if (numbering != null) return $"<li>{content}</li>";

        // 정렬
        var jc = para.ParagraphProperties?.Justification?.Val?.Value;
        var align = "";
        // Only center and right are mapped; left, both and any other value give a plain paragraph.
        if (jc == JustificationValues.Center) align = " style='text-align:center'";
        else if (jc == JustificationValues.Right) align = " style='text-align:right'";

        return $"<p{align}>{content}</p>";
    }

    // ─── Run (텍스트+서식) ────────────────────────────────────────────

    private static string RenderRuns(Paragraph para, WordprocessingDocument doc)
    {
        var sb = new StringBuilder();
        foreach (var run in para.Elements<Run>())
        {
            // Text is HTML-encoded before any tag is wrapped around it, so the tags added below
            // are the only markup in the run.
            var text = string.Join("", run.Elements<DocumentFormat.OpenXml.Wordprocessing.Text>()
                .Select(t => Escape(t.Text)));
            // A run without text is checked only for its first drawing; any other content in such
            // a run is skipped.
            if (string.IsNullOrEmpty(text))
            {
                // 이미지 처리
                var drawing = run.Elements<DocumentFormat.OpenXml.Wordprocessing.Drawing>().FirstOrDefault();
                if (drawing != null)
                {
                    var imgHtml = ExtractImage(drawing, doc);
                    if (imgHtml != null) sb.Append(imgHtml);
                }
                continue;
            }

            var rp = run.RunProperties;
            // A toggle element with no value means on, so a bare bold element bolds while one with
            // val false does not. Tags nest in a fixed order: bold plus italic gives
            // <em><strong>x</strong></em>, and the colour span goes outermost.
            if (rp?.Bold != null && (rp.Bold.Val == null || rp.Bold.Val!.Value))
                text = $"<strong>{text}</strong>";
            if (rp?.Italic != null && (rp.Italic.Val == null || rp.Italic.Val!.Value))
                text = $"<em>{text}</em>";
            // Underline needs an explicit value other than none; an underline element with no
            // value adds no u tag.
            if (rp?.Underline?.Val != null && rp.Underline.Val != UnderlineValues.None)
                text = $"<u>{text}</u>";
            if (rp?.Strike != null && (rp.Strike.Val == null || rp.Strike.Val!.Value))
                text = $"<del>{text}</del>";

            var color = rp?.Color?.Val?.Value;
            // Black and auto count as the default colour and get no span; any other value, such as
            // FF0000, becomes color:#FF0000.
            if (!string.IsNullOrEmpty(color) && color != "000000" && color != "auto")
                text = $"<span style='color:#{Escape(color)}'>{text}</span>";

            sb.Append(text);
        }
        return sb.ToString();
    }

    // ─── 이미지 추출 ─────────────────────────────────────────────────

    private static string? ExtractImage(DocumentFormat.OpenXml.Wordprocessing.Drawing drawing, WordprocessingDocument doc)
    {
        // Any failure while locating or reading the image yields null, and the run is then left
        // out of the output.
        try
        {
            // Takes the first image reference anywhere inside the drawing and resolves its
            // relationship id to a package part.
            var blip = drawing.Descendants<Drawing.Blip>().FirstOrDefault();
            if (blip?.Embed?.Value == null) return null;

            var part = doc.MainDocumentPart?.GetPartById(blip.Embed.Value);
            if (part == null) return null;

            using var stream = part.GetStream();
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            // The image bytes are embedded inline as a base64 data URI, so the page needs no
            // external files but grows with every image.
            var base64 = System.Convert.ToBase64String(ms.ToArray());
            // PNG is used only when the part reports no content type.
            var mime = part.ContentType ?? "image/png";
            return $"<img src='data:{mime};base64,{base64}' style='max-width:100%;height:auto;margin:8px 0' />";
        }
        catch { return null; }
    }

    // ─── 테이블 ──────────────────────────────────────────────────────

    private static string RenderTable(Table table, WordprocessingDocument doc)
    {
        var sb = new StringBuilder();
        sb.AppendLine("<table>");
        // Every cell becomes a td, header rows included.
        foreach (var row in table.Elements<TableRow>())
        {
            sb.Append("<tr>");
            foreach (var cell in row.Elements<TableCell>())
            {
                var content = new StringBuilder();
                // Cell paragraphs are joined through RenderRuns without paragraph tags, so the
                // lines of a cell run together and a table nested in a cell is skipped.
                foreach (var para in cell.Elements<Paragraph>())
                    content.Append(RenderRuns(para, doc));
                var colspan = cell.TableCellProperties?.GridSpan?.Val?.Value;
                // A lifted comparison with a null span is false, so only a span of 2 or more, for
                // example GridSpan 3, adds colspan='3'.
                var span = colspan > 1 ? $" colspan='{colspan}'" : "";
                sb.Append($"<td{span}>{content}</td>");
            }
            sb.AppendLine("</tr>");
        }
        sb.AppendLine("</table>");
        return sb.ToString();
    }

    // ─── HTML 유틸 ───────────────────────────────────────────────────

    private static string Escape(string text) =>
        WebUtility.HtmlEncode(text);

    /// <summary>
    /// Doubled braces in this verbatim interpolated string produce literal CSS braces. The body is
    /// inserted unescaped, so callers must pass HTML that is already built.
    /// </summary>
    private static string WrapHtml(string body) => $@"<!DOCTYPE html>
<html lang='ko'>
<head>
<meta charset='UTF-8'>
<style>
  * {{ margin: 0; padding: 0; box-sizing: border-box; }}
  body {{ font-family: 'Noto Sans KR', 'Segoe UI', sans-serif; background: #fff; color: #1a1a1a;
         line-height: 1.7; padding: 32px 28px; font-size: 13.5px; }}
  h1 {{ font-size: 22px; font-weight: 700; margin: 24px 0 10px; color: #111; }}
  h1.title {{ font-size: 26px; text-align: center; margin-bottom: 4px; }}
  .subtitle {{ font-size: 14px; color: #666; text-align: center; margin-bottom: 20px; }}
  h2 {{ font-size: 18px; font-weight: 600; margin: 20px 0 8px; color: #222;
        border-bottom: 2px solid #e5e7eb; padding-bottom: 4px; }}
  h3 {{ font-size: 15px; font-weight: 600; margin: 16px 0 6px; color: #333; }}
  h4,h5,h6 {{ font-size: 13.5px; font-weight: 600; margin: 12px 0 4px; }}
  p {{ margin: 6px 0; }}
  li {{ margin: 3px 0 3px 24px; }}
  table {{ width: 100%; border-collapse: collapse; margin: 14px 0; font-size: 12.5px; }}
  th, td {{ border: 1px solid #d1d5db; padding: 6px 10px; text-align: left; }}
  th {{ background: #f3f4f6; font-weight: 600; }}
  tr:nth-child(even) {{ background: #f9fafb; }}
  img {{ border-radius: 4px; }}
  strong {{ font-weight: 600; }}
</style>
</head>
<body>
{body}
</body>
</html>";
}
