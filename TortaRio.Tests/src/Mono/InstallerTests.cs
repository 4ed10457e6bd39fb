using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using FluentAssertions;
using Microsoft.Win32;
using TortaRio.Installer.Offline;
using Xunit;

namespace TortaRio.Tests.Mono;

// Drives SetupForm through its own buttons; the message boxes it opens are answered in turn.
public class InstallerTests : IDisposable
{
    private const string RegUn = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TortaRio";
    private const string RegRun = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private readonly string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "TortaRio");

    // Mono keeps HKCU in one folder per user: another run's install would show as an existing one (the upgrade screen), so runs take turns.
    private static readonly FileStream Turn = new(Path.Combine(Path.GetTempPath(), "TortaRio.InstallerTests.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
    static InstallerTests() { while (true) try { Turn.Lock(0, 1); return; } catch (IOException) { Thread.Sleep(200); } }

    [Fact]
    public void Install_LaysOutThePayloadAndWritesTheUninstallEntry()
    {
        Install();

        using (var zip = new ZipArchive(typeof(SetupForm).Assembly.GetManifestResourceStream(
                   typeof(SetupForm).Assembly.GetManifestResourceNames().Single(n => n.Contains("payload.zip")))!))
        {
            var files = zip.Entries.Where(e => e.Name != "").Select(e => e.FullName).ToList();
            files.Should().Contain("TortaRio.exe");
            files.Should().OnlyContain(f => File.Exists(Path.Combine(_dir, f)));
        }
        using var un = Registry.CurrentUser.OpenSubKey(RegUn);
        un!.GetValue("InstallLocation").Should().Be(_dir);
        Registry.CurrentUser.OpenSubKey(RegRun)!.GetValue("TortaRio").Should().Be("\"" + Path.Combine(_dir, "TortaRio.exe") + "\"");
    }

    [Fact]
    public void CloseMark_WhileInstalling_LeavesTheInstallToFinish()
    {
        Run(f =>
        {
            f.Controls.OfType<TextBox>().Single().Text = _dir;
            var install = f.Controls.OfType<Button>().Single(b => b.Text == "설치");
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                if (install.Enabled) return;
                timer.Dispose();
                typeof(Form).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)!
                    .Invoke(f, new object[] { new MouseEventArgs(MouseButtons.Left, 1, f.Width - 20, 10, 0) });
            };
            timer.Start();
            install.PerformClick();
        }, DialogResult.No);

        File.Exists(Path.Combine(_dir, "TortaRio.exe")).Should().BeTrue();
    }

    [Fact]
    public void Uninstall_RemovesTheFilesAndBothEntries()
    {
        Install();

        Run(f => Click(f, "제거"), DialogResult.Yes, DialogResult.OK);

        Directory.Exists(_dir).Should().BeFalse();
        Registry.CurrentUser.OpenSubKey(RegUn).Should().BeNull();
        Registry.CurrentUser.OpenSubKey(RegRun)?.GetValue("TortaRio").Should().BeNull();
    }

    [Fact]
    public void Uninstall_KeepsFilesTheFolderHeldBeforeTheInstall()
    {
        Directory.CreateDirectory(_dir);
        File.WriteAllText(Path.Combine(_dir, "notes.txt"), "mine");
        Install();

        Run(f => Click(f, "제거"), DialogResult.Yes, DialogResult.OK);

        File.ReadAllText(Path.Combine(_dir, "notes.txt")).Should().Be("mine");
        Directory.GetFileSystemEntries(_dir).Should().Equal(Path.Combine(_dir, "notes.txt"));
    }

    private void Install() => Run(f => { f.Controls.OfType<TextBox>().Single().Text = _dir; Click(f, "설치"); }, DialogResult.No);

    private static void Click(Form f, string text) => f.Controls.OfType<Button>().Single(b => b.Text == text).PerformClick();

    // Runs a fresh SetupForm until it closes, answering each CustomMessageBox with the next answer.
    private static void Run(Action<Form> start, params DialogResult[] answers)
    {
        var queue = new Queue<DialogResult>(answers);
        var done = new ManualResetEventSlim();
        UiThread.Post(() =>
        {
            var form = new SetupForm();
            Form? answered = null;
            using var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                var box = Application.OpenForms.OfType<CustomMessageBox>().FirstOrDefault();
                if (box != null && box != answered) { answered = box; box.DialogResult = queue.Count > 0 ? queue.Dequeue() : DialogResult.Cancel; }
            };
            form.Shown += (s, e) => { timer.Start(); start(form); };
            Application.Run(form);
            done.Set();
        });
        done.Wait(TimeSpan.FromSeconds(60)).Should().BeTrue();
        queue.Should().BeEmpty();
    }

    public void Dispose()
    {
        Registry.CurrentUser.DeleteSubKey(RegUn, false);
        using (var run = Registry.CurrentUser.OpenSubKey(RegRun, true)) run?.DeleteValue("TortaRio", false);
        Directory.Delete(Path.GetDirectoryName(_dir)!, true);
    }
}
