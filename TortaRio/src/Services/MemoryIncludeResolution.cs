/*
 * Carries the outcome of resolving an include path. The factory methods set Success and Reason
 * together, and a failure keeps the path only when it is not blank, otherwise null.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace TortaRio.Services;

internal sealed class MemoryIncludeResolution
{
    public string? ResolvedPath { get; init; }
    public string Reason { get; init; } = "";
    public bool Success { get; init; }

    public static MemoryIncludeResolution CreateSuccess(string path)
        => new() { ResolvedPath = path, Success = true, Reason = "허용" };

    public static MemoryIncludeResolution CreateFailure(string? path, string reason)
        => new() { ResolvedPath = string.IsNullOrWhiteSpace(path) ? null : path, Success = false, Reason = reason };
}
