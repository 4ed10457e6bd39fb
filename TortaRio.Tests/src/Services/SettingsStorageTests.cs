/*
 * Drives SettingsService against its real settings.dat: values set in every area that the
 * settings window edits come back from a fresh Load, a legacy plaintext settings.json is migrated
 * to 1.2 and replaced by settings.dat, and an unreadable settings.dat is kept as .bak while Load
 * falls back to defaults. Any settings files present before a test are restored afterwards, and
 * the tests run apart from the parallel ones, which load the same file.
 */
using System.IO;
using TortaRio.Models;
using TortaRio.Services;
using FluentAssertions;
using Xunit;

namespace TortaRio.Tests.Services;

[CollectionDefinition(nameof(SettingsStorageTests), DisableParallelization = true)]
[Collection(nameof(SettingsStorageTests))]
public sealed class SettingsStorageTests : IDisposable
{
    private static readonly string DatPath = SettingsService.SettingsPath;
    private static readonly string JsonPath = Path.Combine(Path.GetDirectoryName(DatPath)!, "settings.json");
    private static readonly string BakPath = DatPath + ".bak";
    private readonly Dictionary<string, byte[]?> _saved = new();

    public SettingsStorageTests()
    {
        foreach (var p in new[] { DatPath, JsonPath, BakPath })
        {
            _saved[p] = File.Exists(p) ? File.ReadAllBytes(p) : null;
            if (File.Exists(p)) File.Delete(p);
        }
    }

    public void Dispose()
    {
        foreach (var (p, bytes) in _saved)
        {
            if (bytes != null) File.WriteAllBytes(p, bytes);
            else if (File.Exists(p)) File.Delete(p);
        }
    }

    [Fact]
    public void SaveThenLoad_KeepsEveryAreaOfTheSettingsWindow()
    {
        var svc = new SettingsService();
        svc.Load();
        var s = svc.Settings;
        s.Hotkey = "Ctrl+Alt+K";
        s.IndexPaths = new() { @"C:\work" };
        s.IndexSpeed = "fast";
        s.Launcher.Theme = "custom";
        s.Launcher.MaxResults = 12;
        s.Launcher.CustomTheme = new CustomThemeColors { AccentColor = "#112233", WindowCornerRadius = 4 };
        s.Launcher.DockBarItems = new() { "clock" };
        s.Llm.Service = "vllm";
        s.Llm.VllmEndpoint = "http://localhost:8000";
        s.Llm.Temperature = 0.2;
        s.Llm.ApiKey = "typed-but-never-stored";
        s.Llm.Code.EnableCronTools = false;
        s.Llm.RegisteredModels.Add(new RegisteredModel { Alias = "fast", Service = "vllm", AuthType = "cp4d" });
        s.Llm.McpServers.Add(new McpServerEntry { Name = "fs", Command = "npx", Args = { "-y" } });
        s.Llm.AgentHooks.Add(new AgentHookEntry { Name = "lint", Timing = "pre" });
        s.Reminder.IntervalMinutes = 45;
        s.ScreenCapture.Prefix = "shot";
        s.ClipboardHistory.MaxItems = 80;
        s.SystemCommands.CommandAliases["lock"] = new() { "lk" };
        s.Aliases.Add(new AliasEntry { Key = "@docs", Type = "url", Target = "https://docs.example" });
        s.Snippets.Add(new SnippetEntry { Key = ";sig", Content = "Regards" });
        svc.Save();

        var loaded = new SettingsService();
        loaded.Load();
        var l = loaded.Settings;

        l.Hotkey.Should().Be("Ctrl+Alt+K");
        l.IndexPaths.Should().Equal(@"C:\work");
        l.IndexSpeed.Should().Be("fast");
        l.Launcher.Theme.Should().Be("custom");
        l.Launcher.MaxResults.Should().Be(12);
        l.Launcher.CustomTheme!.AccentColor.Should().Be("#112233");
        l.Launcher.CustomTheme.WindowCornerRadius.Should().Be(4);
        l.Launcher.DockBarItems.Should().Equal("clock");
        l.Llm.Service.Should().Be("vllm");
        l.Llm.VllmEndpoint.Should().Be("http://localhost:8000");
        l.Llm.Temperature.Should().Be(0.2);
        l.Llm.ApiKey.Should().BeEmpty("the plain key of the current service is runtime only");
        l.Llm.Code.EnableCronTools.Should().BeFalse();
        l.Llm.RegisteredModels.Should().ContainSingle(m => m.Alias == "fast" && m.AuthType == "cp4d");
        l.Llm.McpServers.Should().ContainSingle(m => m.Name == "fs" && m.Args.Contains("-y"));
        l.Llm.AgentHooks.Should().ContainSingle(h => h.Name == "lint" && h.Timing == "pre");
        l.Reminder.IntervalMinutes.Should().Be(45);
        l.ScreenCapture.Prefix.Should().Be("shot");
        l.ClipboardHistory.MaxItems.Should().Be(80);
        l.SystemCommands.CommandAliases["lock"].Should().Equal("lk");
        l.Aliases.Should().Contain(a => a.Key == "@docs" && a.Target == "https://docs.example");
        l.Snippets.Should().ContainSingle(x => x.Key == ";sig" && x.Content == "Regards");
        loaded.MigrationSummary.Should().BeNull();
        File.ReadAllText(DatPath).Should().NotContain("Ctrl+Alt+K", "settings.dat is encrypted");
    }

    [Fact]
    public void Load_MigratesLegacyJsonToEncryptedFile()
    {
        File.WriteAllText(JsonPath, """
            {"Aliases":[{"Key":"~notes","Type":"folder","Target":"C:\\notes"}],
             "Launcher":{"EnableFileDialogIntegration":true}}
            """);

        var svc = new SettingsService();
        svc.Load();

        svc.Settings.Aliases.Should().ContainSingle().Which.Key.Should().Be("cd notes");
        svc.Settings.Launcher.EnableFileDialogIntegration.Should().BeFalse();
        svc.Settings.Version.Should().Be("1.2");
        svc.MigrationSummary.Should().NotBeNull();
        File.Exists(JsonPath).Should().BeFalse();
        var reloaded = new SettingsService();
        reloaded.Load();
        reloaded.Settings.Aliases.Should().ContainSingle().Which.Key.Should().Be("cd notes");
    }

    [Fact]
    public void Load_UnreadableFile_KeepsBackupAndFallsBackToDefaults()
    {
        File.WriteAllText(DatPath, "not a cipher text");

        var svc = new SettingsService();
        svc.Load();

        File.ReadAllText(BakPath).Should().Be("not a cipher text");
        svc.Settings.Hotkey.Should().Be("Alt+Space");
        svc.Settings.Aliases.Should().Contain(a => a.Key == "cd home");
        new SettingsService().Invoking(x => x.Load()).Should().NotThrow();
    }
}
