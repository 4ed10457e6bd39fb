/*
 * Draws a faceted gem at each listed size and encodes each drawing to PNG bytes in memory. It then
 * packs all of them into one icon file: a 6-byte header, a 16-byte directory entry per image, then
 * the PNG data back to back. Main calls DrawIcon and WriteIco, and WriteIco pairs each PNG with
 * its size by index, so the size array and the PNG list must stay in the same order.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Collections.Generic;
class Program
{
    static void Main(string[] args)
    {
        // With no argument, the icon goes next to the program and overwrites any existing file of
        // that name.
        string outPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "icon.ico");
        int[] sizes = { 16, 24, 32, 48, 64, 128, 256 };
        var pngs = new List<byte[]>();
        foreach (int sz in sizes)
        {
            // Each bitmap and stream is disposed at the end of its iteration; only the copied PNG
            // byte array is kept.
            using var bmp = DrawIcon(sz);
            using var ms = new MemoryStream();
            bmp.Save(ms, ImageFormat.Png);
            pngs.Add(ms.ToArray());
            Console.WriteLine($"  {sz}x{sz} OK");
        }
        WriteIco(pngs, sizes, outPath);
        Console.WriteLine("Icon saved: " + outPath);
    }

    /// <summary>
    /// The caller owns and must dispose the returned bitmap.
    /// </summary>
    internal static Bitmap DrawIcon(int size)
    {
        var bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        g.Clear(Color.Transparent);

        // Faceted gem: flat top, wide girdle, pointed bottom

        float s = size;
        // Every coordinate is a fraction of the size, so the shape scales evenly: at size 32, topY
        // is 5.76, midY is 12.8, botY is 29.44, leftX is 1.92 and rightX is 30.08.
        float cx = s / 2f;
        float topLeftX  = s * 0.22f;
        float topRightX = s * 0.78f;
        float topY      = s * 0.18f;
        float leftX     = s * 0.06f;
        float rightX    = s * 0.94f;
        float midY      = s * 0.4f;
        float botX      = cx;
        float botY      = s * 0.92f;

        // Gem vertices
        var gTopLeft   = new PointF(topLeftX, topY);
        var gTopRight  = new PointF(topRightX, topY);
        var gLeft      = new PointF(leftX, midY);
        var gRight     = new PointF(rightX, midY);
        var gBot       = new PointF(botX, botY);
        var gCenter    = new PointF(cx, midY);
        var gTopCenter = new PointF(cx, topY);

        float lowerY = s * 0.62f;

        // Colors: one pair (dark, light) per facet
        var blue       = Color.FromArgb(50, 110, 230);
        var blueLt     = Color.FromArgb(80, 150, 255);
        var green      = Color.FromArgb(60, 200, 80);
        var greenLt    = Color.FromArgb(100, 235, 110);
        var red        = Color.FromArgb(230, 50, 65);
        var redLt      = Color.FromArgb(255, 90, 100);
        var darkGreen  = Color.FromArgb(45, 170, 75);
        var darkGreenLt= Color.FromArgb(80, 210, 100);

        // --- Facets ---
        DrawPolyFilled(g, new[] { gTopLeft, gLeft, gCenter, gTopCenter }, blueLt, blue);
        DrawPolyFilled(g, new[] { gTopRight, gTopCenter, gCenter, gRight }, greenLt, green);
        DrawPolyFilled(g, new[] { gLeft, gCenter, gBot }, redLt, red);
        DrawPolyFilled(g, new[] { gCenter, gRight, gBot }, darkGreenLt, darkGreen);

        // A semi-transparent dark shadow on the upper left
        using var shadowBrush = new SolidBrush(Color.FromArgb(25, 0, 0, 0));
        // At size 32 the third corner is (11.2, 10.88), just above and left of the centre.
        g.FillPolygon(shadowBrush, new[] { gTopLeft, gLeft, new PointF(cx * 0.7f, midY * 0.85f) });

        // Lighting effects
        using var hiBrush = new SolidBrush(Color.FromArgb(20, 255, 255, 255));
        g.FillPolygon(hiBrush, new[] { gCenter, gBot, new PointF(cx - s * 0.08f, lowerY) });

        // --- White edges ---
        float lw = Math.Max(0.8f, s / 140f);
        using var whitePen = new Pen(Color.FromArgb(180, 255, 255, 255), lw);
        whitePen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
        whitePen.StartCap = whitePen.EndCap = System.Drawing.Drawing2D.LineCap.Round;

        // These are the points halfway between the girdle ends and the centre; at size 32,
        // midLeftX is 8.96.
        float midLeftX  = leftX + (cx - leftX) * 0.5f;
        float midRightX = cx + (rightX - cx) * 0.5f;

        // Crown
        g.DrawLine(whitePen, gTopLeft, gTopRight);
        g.DrawLine(whitePen, gTopLeft, gLeft);
        g.DrawLine(whitePen, gTopRight, gRight);
        g.DrawLine(whitePen, gTopCenter, gCenter);
        g.DrawLine(whitePen, gTopLeft, gCenter);
        g.DrawLine(whitePen, gTopRight, gCenter);
        g.DrawLine(whitePen, gTopLeft, new PointF(midLeftX, midY));
        g.DrawLine(whitePen, gTopRight, new PointF(midRightX, midY));
        // Girdle and pavilion
        g.DrawLine(whitePen, gLeft, gRight);
        g.DrawLine(whitePen, gLeft, gBot);
        g.DrawLine(whitePen, gRight, gBot);
        g.DrawLine(whitePen, gCenter, gBot);

        // Crossing pavilion lines
        float crossY = midY + (botY - midY) * 0.45f;
        var crossLeft  = new PointF(leftX + (botX - leftX) * 0.45f, crossY);
        var crossRight = new PointF(rightX - (rightX - botX) * 0.45f, crossY);
        g.DrawLine(whitePen, gLeft, crossRight);
        g.DrawLine(whitePen, gRight, crossLeft);
        g.DrawLine(whitePen, new PointF(midLeftX, midY), gBot);
        g.DrawLine(whitePen, new PointF(midRightX, midY), gBot);

        // Outline
        float ow = Math.Max(1.2f, s / 100f);
        using var outlinePen = new Pen(Color.FromArgb(220, 255, 255, 255), ow);
        outlinePen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
        g.DrawPolygon(outlinePen, new[] { gTopLeft, gTopRight, gRight, gBot, gLeft });

        // Specular glint on the table
        using var spec = new System.Drawing.Drawing2D.LinearGradientBrush(
            gTopLeft, new PointF(cx, midY),
            Color.FromArgb(45, 255, 255, 255), Color.Transparent);
        // The glint fades from faint white at the top-left corner toward the centre and is painted
        // only on the triangle under the table edge.
        g.FillPolygon(spec, new[] { gTopLeft, gTopRight, gCenter });

        return bmp;
    }

    internal static void DrawPolyFilled(Graphics g, PointF[] pts, Color c1, Color c2)
    {
        float minX = pts.Min(p => p.X), maxX = pts.Max(p => p.X);
        float minY = pts.Min(p => p.Y), maxY = pts.Max(p => p.Y);
        // Width and height are held at 1 or more, because the gradient brush rejects an empty
        // rectangle.
        var bounds = new RectangleF(minX, minY, Math.Max(1, maxX - minX), Math.Max(1, maxY - minY));
        try
        {
            using var grad = new System.Drawing.Drawing2D.LinearGradientBrush(
                bounds, c1, c2, System.Drawing.Drawing2D.LinearGradientMode.Vertical);
            g.FillPolygon(grad, pts);
        }
        catch
        {
            using var solid = new SolidBrush(c1);
            g.FillPolygon(solid, pts);
        }
    }

    internal static void WriteIco(List<byte[]> pngs, int[] sizes, string path)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        // Icon header: reserved zero, type 1 for an icon, then the image count.
        bw.Write((short)0);
        bw.Write((short)1);
        bw.Write((short)pngs.Count);
        // Image data starts after the header and all entries: 6 + 7 × 16 = 118 for seven images.
        int offset = 6 + pngs.Count * 16;
        for (int i = 0; i < pngs.Count; i++)
        {
            // Width and height are single bytes, so 256 is stored as 0.
            byte sz = (byte)(sizes[i] >= 256 ? 0 : sizes[i]);
            bw.Write(sz); bw.Write(sz);
            // Colour count and reserved byte are 0, then 1 plane and 32 bits per pixel.
            bw.Write((byte)0); bw.Write((byte)0);
            bw.Write((short)1); bw.Write((short)32);
            bw.Write(pngs[i].Length);
            bw.Write(offset);
            // Each offset advances by the previous PNG's length, which matches the order in which
            // the data is appended below.
            offset += pngs[i].Length;
        }
        foreach (var d in pngs) bw.Write(d);
        File.WriteAllBytes(path, ms.ToArray());
    }
}
