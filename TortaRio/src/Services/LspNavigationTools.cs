using System.Text.Json;
using TortaRio.SDK;

namespace TortaRio.Services;

/// <summary>LSP 심볼 결과 항목 — 파일 내 심볼 1개.</summary>
public class LspWorkspaceSymbol
{
    /// <summary>심볼 이름.</summary>
    public string Name { get; init; } = "";

    /// <summary>심볼 종류 문자열.</summary>
    public string Kind { get; init; } = "";

    /// <summary>위치.</summary>
    public LspLocation? Location { get; init; }

    public override string ToString()
        => Location != null
            ? $"[{Kind}] {Name} @ {Location}"
            : $"[{Kind}] {Name}";
}

/// <summary>LSP call hierarchy 항목.</summary>
public class LspCallHierarchyItem
{
    /// <summary>원본 JSON 객체.</summary>
    public JsonElement RawItem { get; init; }

    /// <summary>심볼 이름.</summary>
    public string Name { get; init; } = "";

    /// <summary>심볼 종류.</summary>
    public string Kind { get; init; } = "";

    public LspLocation Location { get; init; } = new();

    public override string ToString() => $"[{Kind}] {Name} @ {Location}";
}

/// <summary>LSP incoming/outgoing call hierarchy 의 결과 항목 — 호출 1건.</summary>
public class LspCallHierarchyEntry
{
    /// <summary>심볼 이름.</summary>
    public string Name { get; init; } = "";

    /// <summary>심볼 종류.</summary>
    public string Kind { get; init; } = "";

    public LspLocation Location { get; init; } = new();

    /// <summary>일치한 범위 개수.</summary>
    public int RangeCount { get; init; }

    public override string ToString() => $"[{Kind}] {Name} @ {Location} (matches: {RangeCount})";
}
