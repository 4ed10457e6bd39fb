/*
 * One row of the launcher index: a file, folder or app under the indexed paths, or an alias from
 * the settings. FuzzyEngine matches the query against Name, reusing NameLower, NameJamo and
 * NameChosung, which IndexService computes once when it builds the entry.
 */
namespace TortaRio.Services;

public enum IndexEntryType { File, Folder, App, Alias }

public class IndexEntry
{
    public string Name        { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Path        { get; init; } = "";
    public IndexEntryType Type { get; init; }
    /// <summary>The alias type from the settings ("url", "batch", "folder", "app"); null for other entries.</summary>
    public string? AliasType  { get; init; }
    /// <summary>Added to every match score, so it orders entries within one match tier.</summary>
    public int Score          { get; init; }
    public string NameLower   { get; init; } = "";
    public string NameJamo    { get; init; } = "";
    public string NameChosung { get; init; } = "";
}
