using TortaRio.SDK;

namespace HelloPlugin;

/// <summary>"hello <name>" greets the name; Enter does nothing.</summary>
public class HelloHandler : IActionHandler
{
    public string Prefix => "hello";

    public PluginMetadata Metadata => new("hello", "Hello", "1.0", "TortaRio SDK", "인사 예제 플러그인");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var name = string.IsNullOrWhiteSpace(query) ? "world" : query.Trim();
        IEnumerable<LauncherItem> items = [new LauncherItem($"Hello, {name}!", "HelloPlugin 예제")];
        return Task.FromResult(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct) => Task.CompletedTask;
}
