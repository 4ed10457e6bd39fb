/*
 * Lists folder-type aliases whose key contains the query (all of them when it is empty), showing
 * the expanded path as the subtitle, and opens the chosen folder in Explorer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TortaRio.Models;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// 폴더 별칭 핸들러. cd 프리픽스로 사용합니다.
/// Enter로 explorer.exe에서 폴더를 엽니다.
/// </summary>
public class FolderAliasHandler : IActionHandler
{
    private readonly SettingsService _settings;

    public string Prefix => "cd";
    public PluginMetadata Metadata => new("folder-alias", "폴더 별칭", "1.0", "AX");

    public FolderAliasHandler(SettingsService settings) => _settings = settings;

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // The query is deferred, so the settings are read and the variables expanded only when the
        // caller enumerates the items.
        var items = _settings.Settings.Aliases
            .Where(a => a.Type == "folder" &&
                        (string.IsNullOrEmpty(query) || a.Key.Contains(query, StringComparison.OrdinalIgnoreCase)))
            .Select(a => new LauncherItem(a.Key,
                Environment.ExpandEnvironmentVariables(a.Target),
                null, a, null, "\uE8B7"));

        return Task.FromResult(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is AliasEntry entry)
        {
            // The target is expanded again here because Data holds the raw AliasEntry rather than
            // the displayed path.
            var path = Environment.ExpandEnvironmentVariables(entry.Target);
            Process.Start(new ProcessStartInfo("explorer.exe", path) { UseShellExecute = true });
        }
        return Task.CompletedTask;
    }
}
