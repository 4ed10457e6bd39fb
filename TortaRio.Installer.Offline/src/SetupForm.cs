/*
 * Installs, upgrades and uninstalls the app for the current user from a borderless WinForms
 * window, unpacking a zip embedded as a manifest resource into the chosen folder. The constructor
 * builds the controls, then reads the per-user uninstall key to detect an earlier install and
 * switch the window into upgrade mode. Install stops running copies, removes an older predecessor
 * install, extracts the payload while recording each entry in a list file, then adds shortcuts,
 * the Run value, a copy of the setup exe and the uninstall entry. Uninstall uses the path Detect
 * found and deletes only listed entries when the list exists. All work runs on the UI thread, and
 * St pumps messages so progress repaints.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TortaRio.Installer.Offline
{
    public class SetupForm : Form
    {
        /// <summary>
        /// Version and publisher are written into the uninstall entry by RegAdd; AppName also names
        /// the Start menu folder.
        /// </summary>
        private const string AppName = "TortaRio", AppVer = "1.7.1", Org = "Contoso Studio";
        /// <summary>
        /// Per-user uninstall key shared by Detect (read), RegAdd (write) and Uninstall (delete),
        /// so an install done with the registration box unchecked is not detected on the next run.
        /// </summary>
        private const string RegUn = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TortaRio";
        private const string RegRun = @"Software\Microsoft\Windows\CurrentVersion\Run";
        // Kept in the install folder: every payload entry extracted there, so uninstall removes those alone.
        private const string FileList = "install.lst";
        /// <summary>
        /// Default target is under Program Files, which usually needs elevation; Install reports
        /// UnauthorizedAccessException with a message instead of failing generically.
        /// </summary>
        private static string DefPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TortaRio");
        private TextBox _pathBox; private Label _status, _existLbl;
        private Panel _existPnl, _progPnl; private ProgressBar _prog;
        private CheckBox _chkDesk, _chkAuto, _chkReg;
        private Button _btnInst, _btnCanc, _btnBrowse, _btnDel;
        /// <summary>
        /// Set only by Detect; Uninstall returns at once while _exPath is empty.
        /// </summary>
        private string _exPath, _exVer;
        /// <summary>
        /// Native calls used by OnShown to clip the borderless window to rounded corners.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern IntPtr CreateRoundRectRgn(int a, int b, int c, int d, int e, int f);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int SetWindowRgn(IntPtr h, IntPtr r, bool re);

        public SetupForm()
        {
            // Build lays controls out from this Size (Width 520, Height 470), so the size must be
            // set before Build runs.
            Text = "TortaRio Setup"; Size = new Size(520, 470);
            StartPosition = FormStartPosition.CenterScreen;
            // Uses the icon embedded in the running exe; any failure leaves the default icon.
            try { var i = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); if (i != null) Icon = i; } catch { }
            FormBorderStyle = FormBorderStyle.None; DoubleBuffered = true;
            BackColor = Color.FromArgb(248, 249, 255);
            // Detect writes into controls, so Build has to come first.
            Build(); Detect();
        }

        protected override void OnShown(EventArgs e)
        { base.OnShown(e); try { SetWindowRgn(Handle, CreateRoundRectRgn(0, 0, Width, Height, 20, 20), true); } catch { } }
        protected override void OnMouseDown(MouseEventArgs e)
        { if (e.Button == MouseButtons.Left && e.Y < 82) { _dg = true; _ds = e.Location; } }
        protected override void OnMouseMove(MouseEventArgs e)
        { if (_dg) { Point p = PointToScreen(e.Location); Location = new Point(p.X - _ds.X, p.Y - _ds.Y); } }
        protected override void OnMouseUp(MouseEventArgs e) { _dg = false; }
        /// <summary>
        /// The top-right 40×30 px area acts as the painted close glyph, ignored while Busy has
        /// disabled Cancel.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e) { if (_btnCanc.Enabled && e.X > Width - 40 && e.Y < 30) Close(); }
        private Point _ds; private bool _dg;

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            var r = new Rectangle(0, 0, Width, 82);
            using (var b = new LinearGradientBrush(r, Color.FromArgb(46, 58, 140), Color.FromArgb(75, 94, 252), 0f)) g.FillRectangle(b, r);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Moving the origin to (40,30) and turning 45° lays the four 9 px squares, spaced 11
            // px apart, out as a diamond logo; ResetTransform undoes this before text is drawn.
            g.TranslateTransform(40f, 30f); g.RotateTransform(45f);
            FillRoundRect(g, new SolidBrush(Color.FromArgb(68, 136, 255)), 0, 0, 9, 9, 2.5f);
            FillRoundRect(g, new SolidBrush(Color.FromArgb(68, 221, 102)), 11, 0, 9, 9, 2.5f);
            FillRoundRect(g, new SolidBrush(Color.FromArgb(68, 221, 102)), 0, 11, 9, 9, 2.5f);
            FillRoundRect(g, new SolidBrush(Color.FromArgb(255, 68, 102)), 11, 11, 9, 9, 2.5f);
            g.ResetTransform(); g.SmoothingMode = SmoothingMode.Default;
            using (var f = new Font("Segoe UI", 18f, FontStyle.Bold)) g.DrawString(AppName, f, Brushes.White, 60, 16);
            using (var f = new Font("Segoe UI", 9f)) g.DrawString("Contoso Studio  ·  v" + AppVer, f, new SolidBrush(Color.FromArgb(170, 187, 255)), 60, 50);
            using (var f = new Font("Segoe UI", 14f)) g.DrawString("×", f, new SolidBrush(Color.FromArgb(140, 170, 204, 255)), Width - 30, 4);
            // Separator sits 56 px above the bottom, just over the button row placed at Height -
            // 44.
            using (var p = new Pen(Color.FromArgb(220, 220, 240))) g.DrawLine(p, 0, Height - 56, Width, Height - 56);
        }

        private void Build()
        {
            // Layout starts 12 px below the 82 px header and y advances by each row's height plus
            // spacing.
            int y = 82 + 12;
            _existPnl = new Panel { Left = 20, Top = y, Width = Width - 40, Height = 30, BackColor = Color.FromArgb(255, 248, 225), Visible = false };
            _existLbl = new Label { Dock = DockStyle.Fill, ForeColor = Color.FromArgb(146, 64, 14), Font = new Font("Segoe UI", 9f), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0) };
            _existPnl.Controls.Add(_existLbl); Controls.Add(_existPnl);
            y += 38;
            Controls.Add(new Label { Text = "설치 경로", Left = 24, Top = y, AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = Color.FromArgb(51, 51, 102) });
            y += 22;
            _pathBox = new TextBox { Left = 24, Top = y, Width = Width - 110, Height = 26, Font = new Font("Consolas", 10f), Text = DefPath, BorderStyle = BorderStyle.FixedSingle };
            Controls.Add(_pathBox);
            // The path box is Width - 110 wide so this 56 px button fits at Width - 80.
            _btnBrowse = Btn("변경", Color.FromArgb(238, 240, 255), Color.FromArgb(75, 94, 252), Width - 80, y - 1, 56, 28);
            _btnBrowse.Click += (s, ev) =>
            {
                // The dialog opens at whatever path is typed; only OK replaces it.
                using var d = new FolderBrowserDialog { SelectedPath = _pathBox.Text };
                if (d.ShowDialog() == DialogResult.OK) _pathBox.Text = d.SelectedPath;
            };
            Controls.Add(_btnBrowse); y += 34;
            Controls.Add(new Label { Text = "본체 + .NET Runtime 모두 내장 (인터넷 불필요)", Left = 24, Top = y, AutoSize = true, Font = new Font("Segoe UI", 8f), ForeColor = Color.FromArgb(153, 153, 187) });
            y += 24;
            _chkDesk = Chk("바탕화면 바로가기 생성", true, 24, y); y += 24;
            _chkAuto = Chk("Windows 시작 시 자동 실행", true, 24, y); y += 24;
            _chkReg = Chk("프로그램 추가/제거에 등록", true, 24, y); y += 36;
            // Hidden until Busy(true) shows it during install or uninstall.
            _progPnl = new Panel { Left = 20, Top = y, Width = Width - 40, Height = 42, Visible = false };
            _status = new Label { Dock = DockStyle.Top, Height = 20, Font = new Font("Segoe UI", 9f), ForeColor = Color.FromArgb(75, 94, 252) };
            _prog = new ProgressBar { Dock = DockStyle.Bottom, Height = 10, Style = ProgressBarStyle.Continuous };
            _progPnl.Controls.Add(_prog); _progPnl.Controls.Add(_status); Controls.Add(_progPnl);
            // With Height 470 the button row is at y 426; the three buttons sit at x 250, 320 and
            // 398 from Width 520.
            int btnY = Height - 44;
            Controls.Add(new Label { Text = "v" + AppVer, Left = 24, Top = btnY + 4, AutoSize = true, Font = new Font("Segoe UI", 8f), ForeColor = Color.FromArgb(187, 187, 204) });
            _btnDel = Btn("제거", Color.FromArgb(254, 226, 226), Color.FromArgb(220, 38, 38), Width - 270, btnY, 60, 32);
            // Shown by Detect only when an existing install folder is found.
            _btnDel.Visible = false;
            _btnDel.Click += async (s, ev) => await Uninstall();
            Controls.Add(_btnDel);
            _btnCanc = Btn("취소", Color.FromArgb(240, 240, 248), Color.FromArgb(102, 102, 136), Width - 200, btnY, 68, 32);
            _btnCanc.Click += (s, ev) => Close(); Controls.Add(_btnCanc);
            _btnInst = Btn("설치", Color.FromArgb(75, 94, 252), Color.White, Width - 122, btnY, 100, 32);
            _btnInst.Click += async (s, ev) => await Install(); Controls.Add(_btnInst);
        }
        private CheckBox Chk(string t, bool c, int x, int y) { var cb = new CheckBox { Text = t, Checked = c, Left = x, Top = y, AutoSize = true, Font = new Font("Segoe UI", 9.5f), ForeColor = Color.FromArgb(85, 85, 119) }; Controls.Add(cb); return cb; }
        /// <summary>
        /// Flat, borderless buttons; callers add the result to Controls themselves, unlike Chk.
        /// </summary>
        private Button Btn(string t, Color bg, Color fg, int x, int y, int w, int h)
        {
            var b = new Button { Text = t, Left = x, Top = y, Width = w, Height = h, FlatStyle = FlatStyle.Flat, BackColor = bg, ForeColor = fg, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Cursor = Cursors.Hand };
            b.FlatAppearance.BorderSize = 0; return b;
        }

        private void Detect()
        {
            // Any registry failure leaves both fields null, which reads as "no existing install".
            try { using var k = Registry.CurrentUser.OpenSubKey(RegUn); _exPath = k?.GetValue("InstallLocation") as string; _exVer = k?.GetValue("DisplayVersion") as string; } catch { }
            // A recorded location only counts if the folder still exists; it then becomes the
            // default target and the main button becomes an upgrade.
            if (!string.IsNullOrEmpty(_exPath) && Directory.Exists(_exPath))
            {
                _pathBox.Text = _exPath; _existPnl.Visible = true;
                _existLbl.Text = "  ⚠  기존: v" + _exVer + " — " + _exPath;
                _btnInst.Text = "업그레이드"; _btnDel.Visible = true;
            }
        }

        private async Task Install()
        {
            string path = _pathBox.Text.Trim();
            // Only an empty or whitespace path is rejected here; other bad paths fail later and go
            // to the catch blocks.
            if (string.IsNullOrEmpty(path)) { CustomMessageBox.Show("설치 경로를 입력하세요."); return; }
            Busy(true);
            try
            {
                St("", 5);
                // Running copies are ended first so their files are not locked during extraction;
                // the pause gives handles time to close.
                Kill(); await Task.Delay(500);

                // ★ AX Commander → TortaRio 마이그레이션 ★
                MigrateFromAxCommander();

                St("", 20);
                // The folder is created before ExtractZip, which appends the list file inside it.
                Directory.CreateDirectory(path);
                ExtractZip(path);

                await Task.Delay(300);
                if (_chkDesk.Checked) { St("", 60); Lnk(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "TortaRio.lnk"), Path.Combine(path, "TortaRio.exe")); }
                St("", 70);
                var sm = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", AppName);
                Directory.CreateDirectory(sm);
                // Start menu shortcut is made on every install, unlike the optional desktop one.
                Lnk(Path.Combine(sm, "TortaRio.lnk"), Path.Combine(path, "TortaRio.exe"));
                // The exe path is quoted so a folder with spaces still starts from the Run value.
                if (_chkAuto.Checked) { St("", 80); using var k = Registry.CurrentUser.CreateSubKey(RegRun); k?.SetValue("TortaRio", "\"" + Path.Combine(path, "TortaRio.exe") + "\""); }
                St("", 85);
                // Copies the running setup into the install folder for the UninstallString; the
                // copy is skipped when setup already runs from there, since a file cannot be
                // copied onto itself.
                try { var me = Assembly.GetExecutingAssembly().Location; var dest = Path.Combine(path, "TortaRio_Setup.exe"); if (!string.Equals(me, dest, StringComparison.OrdinalIgnoreCase)) File.Copy(me, dest, true); } catch { }
                if (_chkReg.Checked) { St("", 90); RegAdd(path); }
                St("", 100); await Task.Delay(400);
                if (CustomMessageBox.Show("TortaRio 설치 완료!\n\n" + Path.Combine(path, "TortaRio.exe") + "\n\n실행하시겠습니까?", AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    try { Process.Start(new ProcessStartInfo(Path.Combine(path, "TortaRio.exe")) { UseShellExecute = true }); } catch { }
                // On success the form closes, so Busy(false) is needed only on the failure paths.
                Close();
            }
            catch (UnauthorizedAccessException) { CustomMessageBox.Show("관리자 권한이 필요합니다.\n다른 경로를 선택하거나 관리자로 실행하세요."); Busy(false); }
            catch (Exception ex) { CustomMessageBox.Show("설치 실패:\n" + ex.Message); Busy(false); }
        }

        private async Task Uninstall()
        {
            if (string.IsNullOrEmpty(_exPath)) return;
            // Settings under AppData are outside the install folder and are left in place.
            if (CustomMessageBox.Show("제거하시겠습니까?\n\n" + _exPath + "\n\n설정(%APPDATA%)은 유지됩니다.", "TortaRio 제거", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            Busy(true);
            try
            {
                St("", 10); Kill(); await Task.Delay(500);
                St("", 30);
                var list = Path.Combine(_exPath, FileList);
                // An install made before the list was kept has no record of its files: its whole folder goes, as before.
                if (Directory.Exists(_exPath) && !File.Exists(list)) { try { Directory.Delete(_exPath, true); } catch { foreach (var f in Directory.GetFiles(_exPath)) { try { File.Delete(f); } catch { } } } }
                else if (Directory.Exists(_exPath))
                {
                    // Each line is a path relative to the install folder as written by ExtractZip.
                    foreach (var n in File.ReadAllLines(list))
                    {
                        var f = Path.Combine(_exPath, n); Del(f);
                        // Walks up from the file's folder, stopping before the install folder
                        // itself; non-recursive Delete fails on folders that still hold anything,
                        // so only emptied ones go, e.g. entry bin/x/a.dll tries bin\x then bin.
                        for (var d = Path.GetDirectoryName(f); d != null && d.Length > _exPath.Length; d = Path.GetDirectoryName(d)) { try { Directory.Delete(d); } catch { } }
                    }
                    // The setup copy and the list are not payload entries, so they are removed by
                    // name before a final non-recursive delete that keeps the folder if anything
                    // else remains.
                    Del(Path.Combine(_exPath, "TortaRio_Setup.exe")); Del(list);
                    try { Directory.Delete(_exPath); } catch { }
                }
                St("", 55);
                // TortaRio + AX Commander 바로가기 모두 제거
                Del(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "TortaRio.lnk"));
                Del(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "AX Commander.lnk"));
                var sm = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", AppName);
                // Start menu folders for both the current and the older name are removed
                // recursively.
                try { var smOld = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "AX Commander"); if (Directory.Exists(smOld)) Directory.Delete(smOld, true); } catch { }
                try { if (Directory.Exists(sm)) Directory.Delete(sm, true); } catch { }
                St("", 75);
                // 레지스트리: TortaRio 제거
                try { using var k = Registry.CurrentUser.OpenSubKey(RegRun, true); k?.DeleteValue("TortaRio", false); } catch { }
                // The false argument makes a missing key no error.
                try { Registry.CurrentUser.DeleteSubKey(RegUn, false); } catch { }
                St("", 100); await Task.Delay(400);
                CustomMessageBox.Show("제거 완료.\n설정: %APPDATA%\\TortaRio", AppName);
                Close();
            }
            catch (Exception ex) { CustomMessageBox.Show("제거 실패:" + ex.Message); Busy(false); }
        }

        /// <summary>
        /// Disabling Cancel also disables the painted close area and keeps the buttons from
        /// starting a second run.
        /// </summary>
        private void Busy(bool b) { _btnInst.Enabled = !b; _btnCanc.Enabled = !b; _btnDel.Enabled = !b; _progPnl.Visible = b; }
        /// <summary>
        /// The value is capped at 100 because ProgressBar throws outside its range; DoEvents
        /// repaints while the caller keeps the UI thread busy.
        /// </summary>
        private void St(string t, int p) { _status.Text = t; _prog.Value = Math.Min(p, 100); Application.DoEvents(); }
        /// <summary>
        /// Ends processes under both the current and the older exe name, waiting up to 3 s for
        /// each.
        /// </summary>
        private static void Kill() { foreach (var p in Process.GetProcessesByName("TortaRio")) { try { p.Kill(); p.WaitForExit(3000); } catch { } } foreach (var p in Process.GetProcessesByName("AxCommander")) { try { p.Kill(); p.WaitForExit(3000); } catch { } } }
        /// <summary>
        /// Missing files and delete errors are both ignored so cleanup continues.
        /// </summary>
        private static void Del(string f) { try { if (File.Exists(f)) File.Delete(f); } catch { } }

        private void MigrateFromAxCommander()
        {
            try
            {
                using var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\AxCommander", false);
                // Runs only when the older product's uninstall key exists.
                if (k == null) return;

                St("", 8);
                var oldPath = k.GetValue("InstallLocation") as string;
                if (!string.IsNullOrEmpty(oldPath) && Directory.Exists(oldPath))
                    try { Directory.Delete(oldPath, true); } catch { }

                Del(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "AX Commander.lnk"));
                var oldSm = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "AX Commander");
                try { if (Directory.Exists(oldSm)) Directory.Delete(oldSm, true); } catch { }

                try { using var r = Registry.CurrentUser.OpenSubKey(RegRun, true); r?.DeleteValue("AxCommander", false); } catch { }
                try { Registry.CurrentUser.DeleteSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\AxCommander", false); } catch { }

                var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var oldData = Path.Combine(appData, "AxCommander");
                var newData = Path.Combine(appData, "TortaRio");
                // Settings are moved to the new AppData name only when no folder of that name
                // exists yet, so existing settings are never overwritten.
                if (Directory.Exists(oldData) && !Directory.Exists(newData))
                {
                    St("", 12);
                    try { Directory.Move(oldData, newData); } catch { }
                }
                St("", 15);
            }
            catch { }
        }

        private void ExtractZip(string dest)
        {
            var asm = Assembly.GetExecutingAssembly();
            var names = asm.GetManifestResourceNames();
            // Find embedded ZIP
            string zipName = null;
            // The first resource whose name contains payload.zip, in any case, is used, since
            // resource names carry a namespace prefix.
            foreach (var n in names) if (n.IndexOf("payload.zip", StringComparison.OrdinalIgnoreCase) >= 0) { zipName = n; break; }
            if (zipName == null) throw new FileNotFoundException("payload.zip not found in embedded resources.");

            using var stream = asm.GetManifestResourceStream(zipName)!;
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
            // Entries are counted first so progress can show done/total.
            int total = 0; foreach (var _ in archive.Entries) total++;
            int done = 0;
            foreach (var entry in archive.Entries)
            {
                var target = Path.Combine(dest, entry.FullName);
                // Every entry, directory entries included, is recorded before extraction, so a
                // partial install still lists what it reached.
                File.AppendAllText(Path.Combine(dest, FileList), entry.FullName + Environment.NewLine);
                // Entries with an empty Name are directories: they are created and do not advance
                // the count.
                if (string.IsNullOrEmpty(entry.Name)) { Directory.CreateDirectory(target); continue; }
                var dir = Path.GetDirectoryName(target);
                if (dir != null) Directory.CreateDirectory(dir);
                entry.ExtractToFile(target, true);
                done++;
                // Maps file progress into 20–55%; integer division, e.g. 35 of 70 files gives 20 +
                // 1225/70 = 37; Math.Max avoids dividing by zero on an empty archive.
                int pct = 20 + (done * 35 / Math.Max(total, 1));
                St("파일 설치... (" + done + "/" + total + ")", pct);
            }
        }

        /// <summary>
        /// Adds a corner arc of diameter 2r at each corner, clockwise from top-left; CloseFigure
        /// joins them with straight edges, so w 9 and r 2.5 leaves 4 px straight per side.
        /// </summary>
        private static void FillRoundRect(Graphics g, Brush brush, float x, float y, float w, float h, float r)
        {
            using var p = new GraphicsPath();
            p.AddArc(x, y, r * 2, r * 2, 180, 90);
            p.AddArc(x + w - r * 2, y, r * 2, r * 2, 270, 90);
            p.AddArc(x + w - r * 2, y + h - r * 2, r * 2, r * 2, 0, 90);
            p.AddArc(x, y + h - r * 2, r * 2, r * 2, 90, 90);
            p.CloseFigure();
            g.FillPath(brush, p);
        }

        private static void Lnk(string lnk, string target)
        {
            var iconLoc = Path.Combine(Path.GetDirectoryName(target) ?? "", "Assets", "icon.ico");
            // An icon is set only when Assets\icon.ico exists beside the target; otherwise the
            // shortcut uses the exe's own icon.
            var iconLine = File.Exists(iconLoc) ? "$s.IconLocation='" + iconLoc.Replace("'", "''") + "';" : "";
            // Builds a PowerShell script that saves the shortcut through the WScript.Shell COM
            // object; each value sits in single quotes, so embedded single quotes are doubled.
            var ps = "$ws=New-Object -ComObject WScript.Shell;$s=$ws.CreateShortcut('" + lnk.Replace("'", "''") + "');$s.TargetPath='" + target.Replace("'", "''") + "';$s.WorkingDirectory='" + Path.GetDirectoryName(target)!.Replace("'", "''") + "';" + iconLine + "$s.Save()";
            // Waits up to 5 s for PowerShell; failure to start it is ignored and no shortcut is
            // made.
            try { Process.Start(new ProcessStartInfo("powershell", "-NoProfile -Command \"" + ps + "\"") { CreateNoWindow = true, UseShellExecute = false })?.WaitForExit(5000); } catch { }
        }

        private static void RegAdd(string dir)
        {
            try
            {
                // CreateSubKey opens the key when it exists, so an upgrade overwrites the earlier
                // values.
                using var k = Registry.CurrentUser.CreateSubKey(RegUn)!;
                k.SetValue("DisplayName", AppName); k.SetValue("DisplayVersion", AppVer);
                // InstallLocation and DisplayVersion are what Detect reads on the next run.
                k.SetValue("Publisher", Org); k.SetValue("InstallLocation", dir);
                k.SetValue("DisplayIcon", Path.Combine(dir, "TortaRio.exe") + ",0");
                // Points at the setup copy made by Install, quoted for paths with spaces.
                k.SetValue("UninstallString", "\"" + Path.Combine(dir, "TortaRio_Setup.exe") + "\"");
                k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                k.SetValue("NoModify", 1, RegistryValueKind.DWord); k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // EstimatedSize is read by Windows in kilobytes.
                k.SetValue("EstimatedSize", 72000, RegistryValueKind.DWord);
            }
            catch { }
        }
    }
}
