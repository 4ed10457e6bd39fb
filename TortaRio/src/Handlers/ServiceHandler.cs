/*
 * The "svc" prefix: finds Windows services by name or display name and starts a stopped one or
 * restarts a running one on Enter ("svc stop <name>" offers a stop instead). "svc restart
 * clipboard" restarts the launcher's own clipboard history service.
 */
using System.ServiceProcess;
using TortaRio.Services;

namespace TortaRio.Handlers;

public class ServiceHandler : IActionHandler
{
    private readonly ClipboardHistoryService _clipboardHistory;

    public ServiceHandler(ClipboardHistoryService clipboardHistory) => _clipboardHistory = clipboardHistory;

    public string Prefix => "svc";

    public PluginMetadata Metadata => new("Service", "서비스 관리", "1.0", "AX", "Windows 서비스 검색·시작·중지·재시작");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();
        if (q.Equals("restart clipboard", StringComparison.OrdinalIgnoreCase))
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem("AX 클립보드 서비스 재시작", "클립보드 히스토리 감시를 다시 시작합니다", null, ("clipboard", ""), null, "\uE912")
            });

        var action = "";
        foreach (var verb in new[] { "start", "stop", "restart" })
            if (q.StartsWith(verb + " ", StringComparison.OrdinalIgnoreCase)) { action = verb; q = q[verb.Length..].Trim(); }

        var items = ServiceController.GetServices()
            .Where(s => q.Length == 0 || s.ServiceName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                        s.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase))
            .OrderBy(s => s.DisplayName)
            .Take(20)
            .Select(s =>
            {
                var running = s.Status == ServiceControllerStatus.Running;
                var verb = action.Length > 0 ? action : running ? "restart" : "start";
                return new LauncherItem($"{s.DisplayName}  [{(running ? "실행 중" : s.Status.ToString())}]",
                    $"{s.ServiceName}  ·  Enter: {verb}", null, (verb, s.ServiceName), null, "\uE912");
            })
            .ToList();
        if (items.Count == 0)
            items.Add(new LauncherItem($"'{q}' 서비스를 찾을 수 없습니다", "svc spooler  /  svc restart clipboard", null, null, null, "\uE783"));
        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public async Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is not (string verb, string name)) return;
        if (verb == "clipboard")
        {
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(_clipboardHistory.Reinitialize);
            NotificationService.Notify("서비스", "클립보드 서비스를 재시작했습니다.");
            return;
        }
        try
        {
            await Task.Run(() =>
            {
                using var svc = new ServiceController(name);
                var timeout = TimeSpan.FromSeconds(15);
                if (verb is "stop" or "restart" && svc.Status != ServiceControllerStatus.Stopped)
                {
                    svc.Stop();
                    svc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                }
                if (verb is "start" or "restart")
                {
                    svc.Start();
                    svc.WaitForStatus(ServiceControllerStatus.Running, timeout);
                }
            }, ct);
            NotificationService.Notify("서비스", $"{name}: {verb} 완료");
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ServiceProcess.TimeoutException)
        {
            // Stopping or starting most services needs an elevated launcher.
            LogService.Warn($"서비스 {verb} 실패: {name} - {ex.Message}");
            NotificationService.Notify("서비스", $"{name}: {verb} 실패 (관리자 권한이 필요할 수 있습니다)");
        }
    }
}
