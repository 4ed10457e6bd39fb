/*
 * Lets the "sched" prefix list, add, edit, delete and toggle automation schedules stored in the
 * shared SettingsService. GetItemsAsync turns the query into items whose data is either a marker
 * string ("__new__", "__edit__" or "__del__" followed by a name) or the ScheduleEntry itself.
 * ExecuteAsync switches on that data type. Markers open ScheduleEditorWindow on the UI thread or
 * delete the named entry. An entry object has its Enabled flag flipped. Deletions and toggles call
 * Save right away so the change persists.
 */
using System.IO;
using TortaRio.Models;
using TortaRio.SDK;
using TortaRio.Services;
using TortaRio.Views;

namespace TortaRio.Handlers;

/// <summary>
/// 자동화 스케줄 핸들러 — "sched" 입력으로 스케줄 목록·추가·편집·삭제
/// </summary>
public class ScheduleHandler : IActionHandler
{
    private readonly SettingsService _settings;

    public ScheduleHandler(SettingsService settings) => _settings = settings;

    public string Prefix => "sched";
    public PluginMetadata Metadata => new(
        "Scheduler", "자동화 스케줄 — sched", "1.0", "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q     = query.Trim();
        // Only TrimEntries is used, so an empty query gives a single "" and verb is "". "sched
        // edit" with no name falls through to the list, filtered by "edit".
        var parts = q.Split(' ', 2, StringSplitOptions.TrimEntries);
        var verb  = parts.Length > 0 ? parts[0].ToLowerInvariant() : "";

        if (verb == "new")
        {
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem("새 스케줄 만들기",
                    "편집기에서 트리거 시각과 실행 액션을 설정합니다",
                    null, "__new__", null, "\uE710"),
            });
        }

        if (verb == "edit" && parts.Length > 1)
        {
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem($"'{parts[1]}' 스케줄 편집",
                    "편집기 열기", null, $"__edit__{parts[1]}", null, "\uE70F"),
            });
        }

        if ((verb == "del" || verb == "delete") && parts.Length > 1)
        {
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem($"'{parts[1]}' 스케줄 삭제",
                    "Enter로 삭제 확인", null, $"__del__{parts[1]}", null, "\uE74D"),
            });
        }

        // 기본: 스케줄 목록 표시
        var schedules = _settings.Settings.Schedules;
        // The whole trimmed query is the name filter, matched as a case-insensitive substring. An
        // empty query shows every schedule.
        string filter = q.ToLowerInvariant();
        var items     = new List<LauncherItem>();

        foreach (var s in schedules)
        {
            if (!string.IsNullOrEmpty(filter)
                && !s.Name.Contains(filter, StringComparison.OrdinalIgnoreCase))
                continue;

            // A null next run, shown as "─", is only displayed for enabled schedules.
            var nextRun  = SchedulerService.ComputeNextRun(s);
            string trigger = SchedulerService.TriggerLabel(s);
            string symbol  = s.Enabled ? "\uE916" : "\uE8D8";
            string actionLabel = s.ActionType == "notification"
                ? "🔔" : "▶";

            // Notification schedules show their target text as is. Others show only the file name
            // without extension, e.g. "notepad.exe" becomes "notepad".
            string target = s.ActionType == "notification"
                ? s.ActionTarget
                : Path.GetFileNameWithoutExtension(s.ActionTarget);

            string sub = s.Enabled
                ? $"{trigger} {s.TriggerTime}  ·  {actionLabel} {target}  ·  다음: {(nextRun?.ToString("MM/dd HH:mm") ?? "─")}"
                : $"[비활성]  {trigger} {s.TriggerTime}  ·  {actionLabel} {target}";

            // The entry object itself is the item data, so Enter in ExecuteAsync toggles that same
            // instance from the settings list.
            items.Add(new LauncherItem(s.Name, sub, null, s, null, symbol));
        }

        // The empty hint appears only when there is no filter. A filter that matches nothing
        // leaves just the create item below.
        if (items.Count == 0 && string.IsNullOrEmpty(filter))
        {
            items.Add(new LauncherItem("등록된 스케줄 없음",
                "'sched new'로 자동화 스케줄을 추가하세요", null, null, null, "\uE946"));
        }

        items.Add(new LauncherItem("새 스케줄 만들기",
            "sched new  ·  시각·요일 기반 앱 실행 / 알림 자동화",
            null, "__new__", null, "\uE710"));

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is string marker)
        {
            if (marker == "__new__")
            {
                // Invoke runs window creation synchronously on the application's UI thread, which
                // WPF requires for window objects.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    var wnd = new ScheduleEditorWindow(null, _settings);
                    wnd.Show();
                });
                return Task.CompletedTask;
            }

            if (marker.StartsWith("__edit__"))
            {
                string name      = marker["__edit__".Length..];
                // Matching is case-insensitive and takes the first hit. With no match, existing is
                // null, the same argument the __new__ path passes.
                var    existing  = _settings.Settings.Schedules
                    .FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    var wnd = new ScheduleEditorWindow(existing, _settings);
                    wnd.Show();
                });
                return Task.CompletedTask;
            }

            if (marker.StartsWith("__del__"))
            {
                string name  = marker["__del__".Length..];
                var    entry = _settings.Settings.Schedules
                    .FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                // An unknown name does nothing and gives no notice. Save runs only when something
                // was removed.
                if (entry != null)
                {
                    _settings.Settings.Schedules.Remove(entry);
                    _settings.Save();
                    NotificationService.Notify("TortaRio", $"스케줄 '{name}' 삭제됨");
                }
                return Task.CompletedTask;
            }
        }

        if (item.Data is ScheduleEntry sched)
        {
            // 활성화/비활성화 토글 (Enter)
            sched.Enabled = !sched.Enabled;
            _settings.Save();
            string state = sched.Enabled ? "활성화" : "비활성화";
            NotificationService.Notify("TortaRio", $"스케줄 '{sched.Name}' {state}됨");
        }

        return Task.CompletedTask;
    }
}
