/*
 * "proc kill <name>" is typed a key at a time, and the launcher lists results on each key; the kill
 * itself waits for Enter on the listed item.
 */
using System.Diagnostics;
using FluentAssertions;
using TortaRio.SDK;
using Xunit;

namespace TortaRio.Tests.Handlers;

[Collection("SettingsStorageTests")]
public class ProcessKillTests
{
    [Fact]
    public async Task Proc_kill_query_lists_the_process_without_killing_it()
    {
        // A copy of sleep under a name no other process has.
        var name = "trk" + Environment.ProcessId;
        var exe = Path.Combine(Path.GetTempPath(), name);
        File.Copy("/bin/sleep", exe, overwrite: true);
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        using var proc = Process.Start(exe, "30");
        try
        {
            var items = await Launcher.Instance.Ask("proc kill " + name);
            proc.WaitForExit(500).Should().BeFalse("listing must not kill '{0}'", name);
            items.Select(i => i.Data).Should().Contain(("kill", name));
        }
        finally
        {
            if (!proc.HasExited) proc.Kill();
            File.Delete(exe);
        }
    }
}
