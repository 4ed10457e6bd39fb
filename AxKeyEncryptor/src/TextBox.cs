using System.Drawing;
using System.Windows.Forms;

namespace AxKeyEncryptor;

/// <summary>
/// net48's TextBox has no PlaceholderText, which MainForm sets: this TextBox, found first by name
/// in MainForm's namespace, adds it and draws the hint in grey while the box is empty and unfocused.
/// </summary>
public class TextBox : System.Windows.Forms.TextBox
{
    public string PlaceholderText { get; set; } = "";

    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        if (m.Msg != 0x000F || TextLength > 0 || Focused || PlaceholderText.Length == 0) return; // WM_PAINT
        using var g = CreateGraphics();
        TextRenderer.DrawText(g, PlaceholderText, Font, ClientRectangle, SystemColors.GrayText,
            TextFormatFlags.VerticalCenter | TextFormatFlags.TextBoxControl);
    }
}
