/*
 * Turns the text after the "~" prefix into workspace-profile items and carries out the chosen one.
 * GetItemsAsync reads saved profiles from SettingsService to list or search them, or builds a
 * single confirmation item for save, delete or rename that carries a WorkspaceAction in Data.
 * ExecuteAsync gets that item back and passes only WorkspaceAction data on to ContextManager.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TortaRio.Core;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// 창 배치(워크스페이스) 관리 핸들러 — "~" 접두사로 호출.
/// </summary>
public class WorkspaceHandler : IActionHandler
{
    private readonly ContextManager _context;
    private readonly SettingsService _settings;

    public string? Prefix => "~";

    public PluginMetadata Metadata => new("workspace", "워크스페이스", "1.0", "AX");

    public WorkspaceHandler(ContextManager context, SettingsService settings)
    {
        _context = context;
        _settings = settings;
    }

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // The query arrives without the prefix, so "~save work" gives parts ["save", "work"], and
        // repeated spaces add no empty parts.
        var parts = query.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // A blank query lists every profile; Enter on one restores it.
        if (parts.Length == 0 || string.IsNullOrEmpty(query))
        {
            // 저장된 프로필 목록
            var profiles = _settings.Settings.Profiles
                .Select(p => new LauncherItem(
                    $"~{p.Name}",
                    $"{p.Windows.Count}개 창  |  {p.CreatedAt:MM/dd HH:mm}",
                    null,
                    Data: new WorkspaceAction(WorkspaceActionType.Restore, p.Name),
                    Badge: null,
                    BadgeIcon: "\uE8A1"))
                .ToList();

            // Keeps the list from being empty by showing a hint item with null Data.
            if (profiles.Count == 0)
                profiles.Add(new LauncherItem("저장된 프로필 없음",
                    "~save <이름> 으로 현재 배치를 저장하세요",
                    null,
                    Data: null,
                    Badge: null,
                    BadgeIcon: "\uE946"));

            return Task.FromResult<IEnumerable<LauncherItem>>(profiles);
        }

        // Only the sub-command is lower-cased, so "SAVE" works while profile names keep their
        // case.
        var subCommand = parts[0].ToLowerInvariant();

        // ~save <이름>
        if (subCommand == "save")
        {
            // "~save" alone saves as "default", and only the first word is used, so "~save my
            // desk" saves "my".
            var name = parts.Length > 1 ? parts[1] : "default";
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem($"현재 창 배치를 '{name}'으로 저장",
                    "Enter로 확인",
                    null,
                    Data: new WorkspaceAction(WorkspaceActionType.Save, name),
                    Badge: null,
                    BadgeIcon: "\uE74E")
            });
        }

        // ~delete <이름>
        if (subCommand == "delete" && parts.Length > 1)
        {
            // With no name, "delete" falls through to the name search below.
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem($"프로필 '{parts[1]}' 삭제",
                    "Enter로 확인 (되돌릴 수 없습니다)",
                    null,
                    Data: new WorkspaceAction(WorkspaceActionType.Delete, parts[1]),
                    Badge: null,
                    BadgeIcon: "\uE74D")
            });
        }

        // ~rename <이름> <새이름>
        if (subCommand == "rename" && parts.Length > 2)
        {
            // With fewer than two names this falls through to the search, and words after the new
            // name are dropped.
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem($"프로필 '{parts[1]}' → '{parts[2]}'로 이름 변경",
                    "Enter로 확인",
                    null,
                    Data: new WorkspaceAction(WorkspaceActionType.Rename, parts[1], parts[2]),
                    Badge: null,
                    BadgeIcon: "\uE8AC")
            });
        }

        // 프로필 이름으로 검색
        var matches = _settings.Settings.Profiles
            .Where(p => p.Name.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase))
            .Select(p => new LauncherItem(
                $"~{p.Name} 복원",
                $"{p.Windows.Count}개 창  |  {p.CreatedAt:MM/dd HH:mm}",
                null,
                Data: new WorkspaceAction(WorkspaceActionType.Restore, p.Name),
                Badge: null,
                BadgeIcon: "\uE72C"));

        // The search uses the whole query, sub-command included, so "delete" alone matches
        // profiles whose names contain "delete"; the sequence stays lazy until the caller
        // enumerates it.
        return Task.FromResult(matches);
    }

    public async Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // The hint item ends here with no action.
        if (item.Data is not WorkspaceAction action) return;

        switch (action.Type)
        {
            case WorkspaceActionType.Restore:
                // The restore result is used only for its message, which goes to the log.
                var result = await _context.RestoreProfileAsync(action.Name, ct);
                LogService.Info($"복원 결과: {result.Message}");
                break;

            case WorkspaceActionType.Save:
                _context.CaptureProfile(action.Name);
                break;

            case WorkspaceActionType.Delete:
                _context.DeleteProfile(action.Name);
                break;

            case WorkspaceActionType.Rename:
                if (action.NewName != null)
                    _context.RenameProfile(action.Name, action.NewName);
                break;
        }
    }
}

/// <summary>워크스페이스 작업.</summary>
public record WorkspaceAction(WorkspaceActionType Type, string Name, string? NewName = null);
