using System.Drawing;
using System.Windows.Forms;

namespace TortaRio.Installer.Offline
{
    /// <summary>The installer's own message box (Windows Forms): the app's CustomMessageBox is WPF.</summary>
    public class CustomMessageBox : Form
    {
        private CustomMessageBox(string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            Text = title; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen; BackColor = Color.White;
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink; Padding = new Padding(0, 0, 20, 16);
            var img = icon switch
            {
                MessageBoxIcon.Error => SystemIcons.Error, MessageBoxIcon.Warning => SystemIcons.Warning,
                MessageBoxIcon.Information => SystemIcons.Information, MessageBoxIcon.Question => SystemIcons.Question, _ => null
            };
            int x = 24;
            if (img != null) { Controls.Add(new PictureBox { Image = img.ToBitmap(), Left = 20, Top = 20, Size = new Size(32, 32) }); x = 64; }
            var text = new Label { Text = message, Left = x, Top = 24, AutoSize = true, MaximumSize = new Size(380, 0), Font = new Font("Segoe UI", 9.5f), ForeColor = Color.FromArgb(51, 51, 102) };
            Controls.Add(text);
            var row = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Top = text.Bottom + 20, Left = x, MinimumSize = new Size(380 + 64 - x, 0) };
            if (buttons == MessageBoxButtons.YesNo) { AddButton(row, "예", DialogResult.Yes, true); AddButton(row, "아니오", DialogResult.No, false); }
            else AddButton(row, "확인", DialogResult.OK, true);
            Controls.Add(row);
        }

        private void AddButton(FlowLayoutPanel row, string text, DialogResult result, bool primary)
        {
            var b = new Button { Text = text, DialogResult = result, Width = 80, Height = 30, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                BackColor = primary ? Color.FromArgb(75, 94, 252) : Color.FromArgb(240, 240, 248), ForeColor = primary ? Color.White : Color.FromArgb(102, 102, 136) };
            b.FlatAppearance.BorderSize = 0; row.Controls.Add(b);
            if (primary) AcceptButton = b;
            if (result != DialogResult.Yes) CancelButton = b;
        }

        public static DialogResult Show(string message) => Show(message, "TortaRio");

        public static DialogResult Show(string message, string title) => Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.None);

        public static DialogResult Show(string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            using var dlg = new CustomMessageBox(message, title, buttons, icon);
            return dlg.ShowDialog();
        }
    }
}
