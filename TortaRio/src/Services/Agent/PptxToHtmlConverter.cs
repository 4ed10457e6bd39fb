/*
 * Converts a PPTX file into one self-contained HTML page of slide cards. Convert opens the package
 * read-only and walks the slide id list in presentation order. It resolves each id to a slide part
 * and hands it to RenderSlide, which emits that slide's text first and its embedded pictures after
 * it, with pictures as base64 data URIs. Every result, including "no content" and parse errors, is
 * passed through WrapHtml, so callers get a full HTML document instead of an exception.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using System.Linq;
using System.Net;
using System.Text;
using A = DocumentFormat.OpenXml.Drawing;

namespace TortaRio.Services.Agent;

/// <summary>
/// PPTX 파일을 HTML로 변환하는 경량 변환기.
/// DocumentFormat.OpenXml의 Slide/Paragraph/Run 구조를 직접 파싱.
/// </summary>
internal static class PptxToHtmlConverter
{
    /// <summary>
    /// PPTX 파일을 읽어 HTML로 변환한다.
    /// 텍스트와 이미지를 포함한다.
    /// </summary>
    public static string Convert(string pptxPath)
    {
        // Any failure while opening or reading the package is turned into an error page by the
        // catch at the end.
        try
        {
            using var doc = PresentationDocument.Open(pptxPath, false);
            var presPart = doc.PresentationPart;

            // A missing presentation part or slide id list yields a placeholder page rather than
            // an empty body.
            if (presPart?.Presentation?.SlideIdList == null)
                return WrapHtml("<p style='color:#888'>프레젠테이션 내용이 없습니다.</p>");

            var slideIds = presPart.Presentation.SlideIdList.Elements<SlideId>().ToList();
            if (slideIds.Count == 0)
                return WrapHtml("<p style='color:#888'>슬라이드가 없습니다.</p>");

            var sb = new StringBuilder();
            // The count includes every slide id, so it can be larger than the number of cards if
            // some ids are skipped below.
            sb.AppendLine($"<div class='slide-info'>{slideIds.Count}개 슬라이드</div>");

            for (int i = 0; i < slideIds.Count; i++)
            {
                var relId = slideIds[i].RelationshipId?.Value;
                if (string.IsNullOrEmpty(relId)) continue;

                SlidePart slidePart;
                try
                {
                    // The cast or the lookup can throw for an unknown id or a non-slide part, and
                    // that slide is skipped. Numbering uses i + 1, so a skipped second slide
                    // leaves cards numbered 1 and 3.
                    slidePart = (SlidePart)presPart.GetPartById(relId);
                }
                catch
                {
                    continue;
                }

                sb.AppendLine(RenderSlide(slidePart, i + 1, doc));
            }

            return WrapHtml(sb.ToString());
        }
        catch (Exception ex)
        {
            return WrapHtml($"<p style='color:#e53e3e'>PPTX 파싱 오류: {Escape(ex.Message)}</p>");
        }
    }

    private static string RenderSlide(SlidePart slidePart, int slideNumber, PresentationDocument doc)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"<div class='slide-card'>");
        sb.AppendLine($"<div class='slide-number'>슬라이드 {slideNumber}</div>");

        var slide = slidePart.Slide;
        // A slide without a shape tree still gets a closed card, so the outer markup stays
        // balanced.
        if (slide?.CommonSlideData?.ShapeTree == null)
        {
            sb.AppendLine("<p class='empty'>내용 없음</p>");
            sb.AppendLine("</div>");
            return sb.ToString();
        }

        // Only direct Shape children of the tree are visited.
        var shapes = slide.CommonSlideData.ShapeTree.Elements<Shape>().ToList();
        bool hasTitle = false;

        // 제목→본문→이미지 순서로 수집
        foreach (var shape in shapes)
        {
            var textBody = shape.TextBody;
            if (textBody == null) continue;

            // 텍스트 블록 (문단 단위)
            var paragraphs = textBody.Elements<A.Paragraph>().ToList();
            if (paragraphs.Count == 0) continue;

            // hasTitle limits each slide to at most one h2, taken from the first title placeholder
            // that has non-blank text.
            var isTitle = !hasTitle && IsPlaceholderTitle(shape);

            foreach (var para in paragraphs)
            {
                var text = ExtractParagraphText(para);
                if (string.IsNullOrWhiteSpace(text)) continue;

                // Only the first non-blank paragraph of the title shape becomes the heading; its
                // later paragraphs fall through to plain paragraphs.
                if (isTitle)
                {
                    sb.AppendLine($"<h2 class='slide-title'>{Escape(text)}</h2>");
                    hasTitle = true;
                    isTitle = false; // 첫 문단만 제목
                }
                else
                {
                    sb.AppendLine($"<p>{Escape(text)}</p>");
                }
            }
        }

        // 이미지
        var images = slide.CommonSlideData.ShapeTree.Elements<Picture>()
            .Where(p => p.BlipFill?.Blip?.Embed?.Value != null);

        // Pictures are appended after all text, whatever their position on the slide, and ones
        // that fail to load are dropped.
        foreach (var pic in images)
        {
            var imgHtml = ExtractImage(pic, slidePart);
            if (imgHtml != null)
                sb.AppendLine(imgHtml);
        }

        sb.AppendLine("</div>");
        return sb.ToString();
    }

    private static bool IsPlaceholderTitle(Shape shape)
    {
        // A shape counts as a title only if its placeholder type is Title or CenteredTitle.
        var ph = shape.NonVisualShapeProperties?.ApplicationNonVisualDrawingProperties?.GetFirstChild<PlaceholderShape>();
        return ph?.Type?.Value == PlaceholderValues.Title || ph?.Type?.Value == PlaceholderValues.CenteredTitle;
    }

    private static string ExtractParagraphText(A.Paragraph para)
    {
        var sb = new StringBuilder();
        // Only Run children are concatenated, so other paragraph children add no text.
        foreach (var run in para.Elements<A.Run>())
        {
            var text = run.Text?.Text;
            if (!string.IsNullOrEmpty(text))
                sb.Append(text);
        }
        // Trimming makes whitespace-only paragraphs empty, and RenderSlide then skips them.
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Returns null when the picture has no embed id or any step fails, and the caller omits it.
    /// </summary>
    private static string? ExtractImage(Picture pic, SlidePart slidePart)
    {
        try
        {
            var blip = pic.BlipFill?.Blip;
            if (blip?.Embed?.Value == null) return null;

            var imgPart = slidePart.GetPartById(blip.Embed.Value);
            if (imgPart == null) return null;

            using var stream = imgPart.GetStream();
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            // The whole image is buffered in memory, and base64 makes the output about a third
            // larger than the image bytes.
            var base64 = System.Convert.ToBase64String(ms.ToArray());
            // The image part's content type is used as the data URI MIME type, with image/png as a
            // fallback.
            var mime = imgPart.ContentType ?? "image/png";

            return $"<img src='data:{mime};base64,{base64}' class='slide-img' />";
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// HTML-encoding also escapes quotes, so slide text cannot break out of the markup it is placed
    /// in.
    /// </summary>
    private static string Escape(string text) =>
        WebUtility.HtmlEncode(text);

    /// <summary>
    /// Braces are doubled because this is an interpolated verbatim string, and they emit literal
    /// CSS braces.
    /// </summary>
    private static string WrapHtml(string body) => $@"<!DOCTYPE html>
<html lang='ko'>
<head>
<meta charset='UTF-8'>
<style>
  * {{ margin: 0; padding: 0; box-sizing: border-box; }}
  body {{ font-family: 'Noto Sans KR', 'Segoe UI', sans-serif; background: #f3f4f6; color: #1a1a1a;
         line-height: 1.6; padding: 20px; font-size: 13px; }}
  .slide-info {{ color: #6b7280; font-size: 12px; margin-bottom: 16px; text-align: center; }}
  .slide-card {{ background: #fff; border-radius: 12px; padding: 28px 32px; margin-bottom: 16px;
                 box-shadow: 0 1px 4px rgba(0,0,0,0.08); min-height: 120px;
                 border: 1px solid #e5e7eb; }}
  .slide-number {{ color: #9ca3af; font-size: 10px; font-weight: 600; margin-bottom: 8px;
                   text-transform: uppercase; letter-spacing: 1px; }}
  .slide-title {{ font-size: 18px; font-weight: 700; color: #111; margin-bottom: 10px; }}
  .slide-card p {{ margin: 4px 0; color: #374151; }}
  .slide-img {{ max-width: 100%; height: auto; margin: 10px 0; border-radius: 6px; }}
  .empty {{ color: #d1d5db; font-style: italic; }}
</style>
</head>
<body>
{body}
</body>
</html>";
}
