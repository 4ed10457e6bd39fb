/*
 * Defines immutable records exchanged between host and plugin, plus the async plugin interface,
 * whose calls both take a cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TortaRio.SDK;

/// <summary>
/// Records compare by value, so items with equal fields are equal; Data uses its own Equals.
/// </summary>
public record LauncherItem(
    string Title,
    string Subtitle,
    string IconPath,
    object Data,
    string? ActionUrl = null,
    string? Symbol = null
);

public record PluginMetadata(
    string Id,
    string Name,
    string Version,
    string Author,
    string? Description = null
);

public interface IActionHandler
{
    string Prefix { get; }
    PluginMetadata Metadata { get; }
    Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct);
    Task ExecuteAsync(LauncherItem item, CancellationToken ct);
}
