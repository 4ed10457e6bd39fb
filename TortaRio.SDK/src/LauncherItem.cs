namespace TortaRio.SDK;

/// <summary>런처 창에 표시되는 결과 항목.</summary>
/// <param name="Title">메인 제목</param>
/// <param name="Subtitle">서브 제목 (설명)</param>
/// <param name="IconPath">아이콘 경로</param>
/// <param name="Data">어떤 유형이든 가능한 확장 데이터</param>
/// <param name="ActionUrl">선택적 액션 URL</param>
/// <param name="Symbol">Segoe Fluent Icons 글리프</param>
public record LauncherItem(
    string Title,
    string Subtitle,
    string? IconPath = null,
    object? Data = null,
    string? ActionUrl = null,
    string? Symbol = null);
