/*
 * Decides whether the app runs in internal or external mode, and which agent tool calls internal
 * mode blocks. The mode string is normalized before any comparison, and web URLs are recognised by
 * their http or https scheme.
 */
using TortaRio.Models;

namespace TortaRio.Services;

public static class OperationModePolicy
{
    public const string InternalMode = "internal";
    public const string ExternalMode = "external";

    /// <summary>
    /// Only "external" counts, after trimming and case folding; null, empty or unknown values fall
    /// back to internal. For example, " External " gives "external" and "ext" gives "internal".
    /// </summary>
    public static string Normalize(string? mode)
        => (mode ?? "").Trim().ToLowerInvariant() == ExternalMode ? ExternalMode : InternalMode;

    public static bool IsInternal(AppSettings? settings)
        => IsInternal(settings?.OperationMode);

    public static bool IsInternal(string? mode)
        => string.Equals(Normalize(mode), InternalMode, StringComparison.OrdinalIgnoreCase);

    public static bool IsBlockedAgentToolInInternalMode(string toolName, string target)
    {
        if (string.Equals(toolName, "http_tool", StringComparison.OrdinalIgnoreCase))
            return true;

        // open_external is blocked only for absolute http/https targets. File paths and other
        // schemes pass.
        return string.Equals(toolName, "open_external", StringComparison.OrdinalIgnoreCase)
            && IsExternalUrl(target);
    }

    public static bool IsExternalUrl(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)) return false;

        return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;
    }
}
