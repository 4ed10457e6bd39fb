namespace TortaRio.SDK;

/// <summary>
/// 플러그인 메타데이터.
/// </summary>
public record PluginMetadata(
    string Id,
    string Name,
    string Version,
    string Author,
    string? Description = null);
