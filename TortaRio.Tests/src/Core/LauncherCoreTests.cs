/*
 * The launcher core as App joins it: IndexService indexes the folders and aliases that the
 * settings name and keeps the index fresh; CommandResolver sends prefix-less input to FuzzyEngine
 * over that index, adds up to three rows of each prefix-less handler and turns a failing handler
 * into an error row; PluginHost registers the SDK's example plugin.
 */
using FluentAssertions;
using TortaRio.Core;
using TortaRio.Models;
using TortaRio.SDK;
using TortaRio.Services;
using Xunit;

namespace TortaRio.Tests.Core;

public sealed class LauncherCoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("tortario-index-").FullName;
    private readonly SettingsService _settings = new();
    private readonly IndexService _index;
    private readonly CommandResolver _commands;

    public LauncherCoreTests()
    {
        File.WriteAllText(Path.Combine(_dir, "deploy.bat"), "echo");
        Directory.CreateDirectory(Path.Combine(_dir, "Quarterly"));
        _settings.Settings.IndexPaths = [_dir];
        _settings.Settings.Aliases = [new AliasEntry { Key = "@wiki", Type = "url", Target = "https://wiki.example" }];
        _index = new IndexService(_settings);
        _commands = new CommandResolver(new FuzzyEngine(_index), _settings);
    }

    public void Dispose()
    {
        _index.Dispose();
        Directory.Delete(_dir, true);
    }

    private async Task<List<LauncherItem>> Ask(string input) =>
        (await _commands.ResolveAsync(input, CancellationToken.None)).ToList();

    [Fact]
    public async Task Index_holds_the_files_folders_and_aliases_that_the_settings_name()
    {
        await _index.BuildAsync();

        _index.LastIndexCount.Should().Be(3);
        (await Ask("deploy")).Should().ContainSingle(i => i.Title == "deploy.bat")
            .Which.Data.Should().BeOfType<IndexEntry>().Which.Type.Should().Be(IndexEntryType.File);
        (await Ask("quarterly")).Should().Contain(i => i.Title == "Quarterly"
            && ((IndexEntry)i.Data!).Type == IndexEntryType.Folder);
        (await Ask("wiki")).Should().Contain(i => i.Title == "@wiki" && i.Subtitle == "URL 단축키");
    }

    [Fact]
    public async Task Index_picks_up_a_new_file_after_the_watcher_sees_it()
    {
        await _index.BuildAsync();
        var rebuilt = new TaskCompletionSource();
        _index.IndexRebuilt += (_, _) => rebuilt.TrySetResult();
        _index.StartWatchers();

        File.WriteAllText(Path.Combine(_dir, "backup.cmd"), "echo");

        (await Task.WhenAny(rebuilt.Task, Task.Delay(10000))).Should().Be(rebuilt.Task);
        _index.Entries.Should().Contain(e => e.Name == "backup.cmd");
    }

    [Fact]
    public async Task Prefixless_handlers_add_three_rows_each_and_a_failing_handler_becomes_an_error_row()
    {
        _commands.RegisterHandler(new Echo());
        _commands.RegisterHandler(new Failing());

        (await Ask("zz")).Select(i => i.Title).Should().Equal("zz 1", "zz 2", "zz 3");
        (await Ask("boom now")).Should().ContainSingle().Which.Title.Should().Be("오류: broken");
        await FluentActions.Awaiting(() => _commands.ResolveAsync("boom", new CancellationToken(true)))
            .Should().ThrowAsync<OperationCanceledException>();
    }

    [Fact]
    public async Task PluginHost_registers_the_handlers_of_a_plugin_dll()
    {
        var plugins = Directory.CreateDirectory(Path.Combine(_dir, "plugins")).FullName;
        File.Copy(Path.Combine(AppContext.BaseDirectory, "HelloPlugin.dll"), Path.Combine(plugins, "HelloPlugin.dll"));

        new PluginHost(_settings, _commands, plugins).LoadAll();

        (await Ask("hello Bob")).Should().ContainSingle().Which.Title.Should().Be("Hello, Bob!");
    }

    private sealed class Echo : IActionHandler
    {
        public string? Prefix => null;
        public PluginMetadata Metadata => new("echo", "Echo", "1.0", "tests");
        public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct) =>
            Task.FromResult(Enumerable.Range(1, 5).Select(n => new LauncherItem($"{query} {n}", "")));
        public Task ExecuteAsync(LauncherItem item, CancellationToken ct) => Task.CompletedTask;
    }

    private sealed class Failing : IActionHandler
    {
        public string Prefix => "boom";
        public PluginMetadata Metadata => new("boom", "Boom", "1.0", "tests");
        public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            throw new InvalidOperationException("broken");
        }
        public Task ExecuteAsync(LauncherItem item, CancellationToken ct) => Task.CompletedTask;
    }
}
