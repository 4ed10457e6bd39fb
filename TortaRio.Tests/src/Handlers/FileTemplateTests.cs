/*
 * Name templates of "rename" and user templates of "scaffold", read from the files a user writes.
 */
using FluentAssertions;
using Xunit;

namespace TortaRio.Tests.Handlers;

[Collection("SettingsStorageTests")]
public class FileTemplateTests
{
    private static readonly Launcher L = Launcher.Instance;

    [Fact]
    public async Task Rename_template_with_a_dot_keeps_the_file_extension()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            File.WriteAllText(Path.Combine(dir, "a.txt"), "");
            var items = await L.Ask($"rename {dir}/*.txt v1.2_{{n}}");
            items.Should().Contain(i => i.Title == "a.txt  →  v1.2_1.txt");
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task Scaffold_skips_a_user_template_without_description_or_paths()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TortaRio", "templates");
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, $"nodesc-{Environment.ProcessId}.json");
        File.WriteAllText(file, """{"name":"nodesc"}""");
        try { (await L.Ask("scaffold webapi")).Should().Contain(i => i.Title.Contains("Web API 프로젝트")); }
        finally { File.Delete(file); }
    }
}
