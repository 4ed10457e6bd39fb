/*
 * Runs a typed command through the Windows shell. GetItemsAsync turns the query into one launcher
 * row that carries the trimmed command behind a "__RUN__" marker in its Data, and ExecuteAsync
 * reads that marker back and starts the command. An empty query gives fixed hint rows instead.
 */
using System.Diagnostics;
using TortaRio.SDK;

namespace TortaRio.Handlers;

public class RunHandler : IActionHandler
{
    public string Prefix => "^";
    public PluginMetadata Metadata => new("Run", "Windows 실행 명령", "1.0", "TortaRio");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, System.Threading.CancellationToken ct)
    {
        var q = query.Trim();
        // A whitespace-only query gives the hint rows, whose Data is null, so ExecuteAsync ignores
        // them.
        if (string.IsNullOrEmpty(q))
        {
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem("Windows 실행 명령", "Win+R 실행 창과 동일 · 명령어 입력 후 Enter", null, null, null, "\uE7C4"),
                new LauncherItem("^ notepad", "메모장 실행", null, null, null, "\uE946"),
                new LauncherItem("^ cmd", "명령 프롬프트", null, null, null, "\uE946"),
                new LauncherItem("^ control", "제어판", null, null, null, "\uE946"),
                new LauncherItem("^ calc", "계산기", null, null, null, "\uE946"),
            });
        }

        // For example, the query "  calc " gives Data "__RUN__calc".
        return Task.FromResult<IEnumerable<LauncherItem>>(new[]
        {
            new LauncherItem($"실행: {q}", "Enter → Windows 실행 명령으로 실행", null, $"__RUN__{q}", null, "\uE7C4"),
        });
    }

    public Task ExecuteAsync(LauncherItem item, System.Threading.CancellationToken ct)
    {
        // Items without the marker, including the hint rows, complete without doing anything.
        if (item.Data is not string data || !data.StartsWith("__RUN__")) return Task.CompletedTask;
        var cmd = data["__RUN__".Length..].Trim();
        if (string.IsNullOrEmpty(cmd)) return Task.CompletedTask;

        try
        {
            // Shell execution lets Windows resolve bare names such as "notepad", and also
            // documents and URLs, not just full executable paths.
            var psi = new ProcessStartInfo(cmd) { UseShellExecute = true };
            // The process handle is released at once; the launched program is never awaited.
            Process.Start(psi)?.Dispose();
        }
        catch (Exception ex)
        {
            // Start failures, such as an unknown command, are shown to the user, and the returned
            // task still completes successfully.
            Views.CustomMessageBox.Show($"실행 실패: {ex.Message}", "TortaRio",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        return Task.CompletedTask;
    }
}
