/*
 * Renderer of the Windows Forms tray menus that TrayContextMenu builds: a flat menu whose item
 * icons are the Segoe MDL2 glyphs kept in each item's Tag, with a 3px accent bar beside the item
 * under the pointer.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TortaRio.Views;

internal sealed class ModernTrayRenderer : ToolStripProfessionalRenderer
{
    private static readonly Color Back = Color.FromArgb(250, 250, 252);
    private static readonly Color Hover = Color.FromArgb(232, 236, 255);
    private static readonly Color Accent = Color.FromArgb(75, 94, 252);
    private static readonly Color Text = Color.FromArgb(30, 30, 40);

    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        => e.Graphics.Clear(Back);

    protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
    {
        using var b = new SolidBrush(Back);
        e.Graphics.FillRectangle(b, e.AffectedBounds);
    }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        using var p = new Pen(Color.FromArgb(220, 220, 228));
        e.Graphics.DrawRectangle(p, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
    }

    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        if (!e.Item.Selected || !e.Item.Enabled) return;
        var r = new Rectangle(Point.Empty, e.Item.Size);
        using var hover = new SolidBrush(Hover);
        using var bar = new SolidBrush(Accent);
        e.Graphics.FillRectangle(hover, r);
        e.Graphics.FillRectangle(bar, 0, 2, 3, r.Height - 4);
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        e.TextColor = e.Item.Enabled ? Text : Color.Gray;
        base.OnRenderItemText(e);
    }

    protected override void OnRenderItemImage(ToolStripItemImageRenderEventArgs e)
    {
        if (e.Item.Tag is not string glyph || glyph.Length == 0) return;
        using var font = new Font("Segoe MDL2 Assets", 12f, GraphicsUnit.Point);
        using var brush = new SolidBrush(Accent);
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        e.Graphics.DrawString(glyph, font, brush, e.ImageRectangle, format);
    }
}
