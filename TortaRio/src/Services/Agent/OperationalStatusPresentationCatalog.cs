/*
 * Works out what the operational status area should show for the current tab and conversation
 * list. Resolve decides whether the compact alert strip and the quick-filter strip are visible. It
 * asks ResolveStripColors for the strip's colours, then copies or masks fields from the incoming
 * status. All inputs come in as arguments and nothing is stored.
 */
namespace TortaRio.Services.Agent;

internal static class OperationalStatusPresentationCatalog
{
    /// <summary>
    /// Returns a new presentation object for each call and never changes the status object passed
    /// in.
    /// </summary>
    public static AppStateService.OperationalStatusPresentationState Resolve(
        AppStateService.OperationalStatusState status,
        string tab,
        bool hasLiveRuntimeActivity,
        int runningConversationCount,
        int spotlightConversationCount,
        bool runningOnlyFilter,
        bool sortConversationsByRecent)
    {
        // The tab name check ignores case, so "chat" also hides the strip. Only three strip kinds
        // can show it. For example, tab "Settings" with "failed_run" gives true, while a null or
        // "none" StripKind gives false.
        var showCompactStrip = !string.Equals(tab, "Chat", StringComparison.OrdinalIgnoreCase)
            && (string.Equals(status.StripKind, "permission_waiting", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status.StripKind, "failed_run", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status.StripKind, "permission_denied", StringComparison.OrdinalIgnoreCase));
        // Colours are worked out after visibility, so a hidden strip always gets three empty
        // strings.
        var (stripBackgroundHex, stripBorderHex, stripForegroundHex) = ResolveStripColors(status.StripKind, showCompactStrip);

        var isShellLevelContext = !string.Equals(tab, "Chat", StringComparison.OrdinalIgnoreCase);
        // A filter with nothing to match does not count as active. For example, runningOnlyFilter
        // true with 0 running conversations gives false.
        var runningQuickActive = runningOnlyFilter && runningConversationCount > 0;
        var spotlightQuickActive = !sortConversationsByRecent && spotlightConversationCount > 0;
        var showQuickStrip = isShellLevelContext && (runningQuickActive || spotlightQuickActive);

        // StripKind and StripText are masked to "none" and "" when the strip is hidden, so a
        // hidden strip carries no kind or text. The quick labels show a count only when it is
        // positive: 3 gives "진행 3", and 0 gives just "진행".
        return new AppStateService.OperationalStatusPresentationState
        {
            ShowRuntimeBadge = status.ShowRuntimeBadge && hasLiveRuntimeActivity,
            RuntimeLabel = status.RuntimeLabel,
            ShowLastCompleted = status.ShowLastCompleted,
            LastCompletedText = status.LastCompletedText,
            ShowCompactStrip = showCompactStrip,
            StripKind = showCompactStrip ? status.StripKind : "none",
            StripText = showCompactStrip ? status.StripText : "",
            StripBackgroundHex = stripBackgroundHex,
            StripBorderHex = stripBorderHex,
            StripForegroundHex = stripForegroundHex,
            ShowQuickStrip = showQuickStrip,
            QuickRunningText = runningConversationCount > 0 ? $"진행 {runningConversationCount}" : "진행",
            QuickHotText = spotlightConversationCount > 0 ? $"활동 {spotlightConversationCount}" : "활동",
            QuickRunningActive = runningQuickActive,
            QuickHotActive = spotlightQuickActive,
            QuickRunningBackgroundHex = runningQuickActive ? "#DBEAFE" : "#F8FAFC",
            QuickRunningBorderHex = runningQuickActive ? "#93C5FD" : "#E5E7EB",
            QuickRunningForegroundHex = runningQuickActive ? "#1D4ED8" : "#6B7280",
            QuickHotBackgroundHex = spotlightQuickActive ? "#F5F3FF" : "#F8FAFC",
            QuickHotBorderHex = spotlightQuickActive ? "#C4B5FD" : "#E5E7EB",
            QuickHotForegroundHex = spotlightQuickActive ? "#6D28D9" : "#6B7280",
        };
    }

    private static (string StripBackgroundHex, string StripBorderHex, string StripForegroundHex) ResolveStripColors(
        string stripKind,
        bool visible)
    {
        // An invisible strip gets no colours, whatever its kind.
        if (!visible)
            return ("", "", "");

        if (string.Equals(stripKind, "permission_waiting", StringComparison.OrdinalIgnoreCase))
            return ("#FFF7ED", "#FDBA74", "#C2410C");

        // Failure and denial share one red palette, while waiting for permission uses orange.
        if (string.Equals(stripKind, "failed_run", StringComparison.OrdinalIgnoreCase)
            || string.Equals(stripKind, "permission_denied", StringComparison.OrdinalIgnoreCase))
            return ("#FEF2F2", "#FECACA", "#991B1B");

        // Any other kind gets empty colours. When called from Resolve, visible is true only for
        // the three kinds handled above.
        return ("", "", "");
    }
}
