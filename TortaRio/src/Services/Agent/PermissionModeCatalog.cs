/*
 * Converts free-form permission mode names into a small set of canonical mode strings and answers
 * questions about them. NormalizeGlobalMode is the shared entry point: the predicates, the tool
 * override mapping, the display label and the presentation lookup all pass their input through it
 * first. That is why legacy English names, Korean names, odd casing and surrounding spaces are
 * accepted anywhere a mode is read. PermissionModePresentationCatalog then pairs a normalized mode
 * with its picker entry.
 */
namespace TortaRio.Services.Agent;

public static class PermissionModeCatalog
{
    public const string Default = "Default";
    /// <summary>
    /// Ask and Auto hold the same values as Default and AcceptEdits, so comparing against either
    /// name gives the same result.
    /// </summary>
    public const string Ask = Default;
    public const string AcceptEdits = "AcceptEdits";
    public const string Plan = "Plan";
    public const string BypassPermissions = "BypassPermissions";
    public const string DontAsk = "DontAsk";
    public const string Auto = AcceptEdits;
    public const string Deny = "Deny";

    /// <summary>
    /// Deny is a valid normalized result but is not offered here, so the picker never lists it.
    /// </summary>
    public static readonly IReadOnlyList<string> UserSelectableModes =
    [
        Default,
        AcceptEdits,
        Plan,
        BypassPermissions,
    ];

    /// <summary>
    /// Only leading and trailing whitespace is removed, and ToLowerInvariant leaves Hangul
    /// unchanged, so each Korean name needs both a spaced and an unspaced arm. Null, blank and
    /// unrecognised input all fall back to Default; for example "  Auto " becomes "auto" and maps
    /// to AcceptEdits. Every canonical result lowercases to one of its own arms, so normalizing an
    /// already normalized value returns it unchanged.
    /// </summary>
    public static string NormalizeGlobalMode(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return Default;
        return value.Trim().ToLowerInvariant() switch
        {
            "default" => Default,
            "ask" => Default,
            "passive" => Default,
            "소극활용" => Default,
            "소극 활용" => Default,
            "acceptedits" => AcceptEdits,
            "accept" => AcceptEdits,
            "auto" => AcceptEdits,
            "active" => AcceptEdits,
            "적극활용" => AcceptEdits,
            "적극 활용" => AcceptEdits,
            "plan" => Plan,
            "planning" => Plan,
            "계획중심" => Plan,
            "계획 중심" => Plan,
            "bypasspermissions" => BypassPermissions,
            "bypass" => BypassPermissions,
            "fullauto" => BypassPermissions,
            "완전자동" => BypassPermissions,
            "완전 자동" => BypassPermissions,
            "dontask" => BypassPermissions,
            "don't ask" => BypassPermissions,
            "silent" => BypassPermissions,
            "질문없이진행" => BypassPermissions,
            "질문 없이 진행" => BypassPermissions,
            "allow" => AcceptEdits,
            "none" => Deny,
            "disabled" => Deny,
            "활용하지않음" => Deny,
            "활용하지 않음" => Deny,
            "deny" => Deny,
            _ => Default,
        };
    }

    public static string NormalizeToolOverride(string? value) =>
        NormalizeGlobalMode(value) switch
        {
            AcceptEdits => AcceptEdits,
            Plan => Plan,
            BypassPermissions => BypassPermissions,
            DontAsk => DontAsk,
            Deny => Deny,
            _ => Default,
        };

    /// <summary>
    /// True for AcceptEdits and BypassPermissions, including legacy names such as "allow" or
    /// "fullauto"; Default, Plan and Deny give false.
    /// </summary>
    public static bool IsAuto(string? mode) =>
        IsAcceptEdits(mode) || IsBypassPermissions(mode) || IsDontAsk(mode);

    public static bool IsDefault(string? mode)
        => string.Equals(NormalizeGlobalMode(mode), Default, StringComparison.OrdinalIgnoreCase);

    public static bool IsAcceptEdits(string? mode)
        => string.Equals(NormalizeGlobalMode(mode), AcceptEdits, StringComparison.OrdinalIgnoreCase);

    public static bool IsPlan(string? mode)
        => string.Equals(NormalizeGlobalMode(mode), Plan, StringComparison.OrdinalIgnoreCase);

    public static bool IsBypassPermissions(string? mode)
        => string.Equals(NormalizeGlobalMode(mode), BypassPermissions, StringComparison.OrdinalIgnoreCase);

    public static bool IsDontAsk(string? mode)
        => string.Equals(NormalizeGlobalMode(mode), DontAsk, StringComparison.OrdinalIgnoreCase);

    public static bool IsDeny(string? mode)
        => string.Equals(NormalizeGlobalMode(mode), Deny, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Default and Plan need approval, and so does unknown or empty input because it normalizes to
    /// Default. AcceptEdits, BypassPermissions and Deny do not, so "none" returns false.
    /// </summary>
    public static bool RequiresUserApproval(string? mode)
    {
        var normalized = NormalizeGlobalMode(mode);
        return !IsAcceptEdits(normalized)
            && !IsBypassPermissions(normalized)
            && !string.Equals(normalized, Deny, StringComparison.OrdinalIgnoreCase);
    }

    public static string ToDisplayLabel(string? mode)
    {
        var normalized = NormalizeGlobalMode(mode);
        return normalized switch
        {
            Default => "권한 요청",
            AcceptEdits => "편집 자동 승인",
            Plan => "계획 모드",
            BypassPermissions => "권한 건너뛰기",
            Deny => "읽기 전용",
            _ => normalized,
        };
    }
}

internal sealed record PermissionModePresentation(
    string Mode,
    string Icon,
    string Title,
    string Description,
    string ColorHex);

internal static class PermissionModePresentationCatalog
{
    /// <summary>
    /// Plan and Deny have no entry here, so Resolve shows them with the Default entry. The titles
    /// repeat the ToDisplayLabel text for the same modes, so changing one without the other makes
    /// the picker and the labels disagree.
    /// </summary>
    public static readonly IReadOnlyList<PermissionModePresentation> Ordered =
    [
        new(PermissionModeCatalog.Default,
            "\uE8D7",
            "권한 요청",
            "변경하기 전에 항상 확인합니다.",
            "#2563EB"),
        new(PermissionModeCatalog.AcceptEdits,
            "\uE73E",
            "편집 자동 승인",
            "모든 파일 편집을 자동 승인합니다.",
            "#107C10"),
        new(PermissionModeCatalog.BypassPermissions,
            "\uE814",
            "권한 건너뛰기",
            "파일 편집과 명령 실행까지 모두 자동 허용합니다.",
            "#B45309"),
    ];

    /// <summary>
    /// The first element is the fallback, so Ordered has to stay non-empty and keep Default first
    /// for unmatched modes to show the Default entry.
    /// </summary>
    public static PermissionModePresentation Resolve(string? mode)
    {
        var normalized = PermissionModeCatalog.NormalizeGlobalMode(mode);
        return Ordered.FirstOrDefault(item =>
                   string.Equals(item.Mode, normalized, StringComparison.OrdinalIgnoreCase))
               ?? Ordered[0];
    }
}
