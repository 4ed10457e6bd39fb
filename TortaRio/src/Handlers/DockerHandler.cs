/*
 * Turns launcher queries into Docker actions by running the docker command-line tool and reading
 * its output. GetItemsAsync first checks that docker answers, then uses the first word of the
 * query to pick a listing or action. GetContainers and GetImages run `docker ps` or `docker
 * images` with a tab-separated format and parse each line into a private record. Each resulting
 * LauncherItem stores an (action, target) tuple in Data. ExecuteAsync later switches on that
 * tuple: stop and start run docker silently and notify, logs and shell open a console window, copy
 * uses the clipboard, and open_url opens the link.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using TortaRio.Services;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// Docker 핸들러 — docker prefix.
/// docker ps 기반으로 컨테이너·이미지 목록 조회.
/// </summary>
public class DockerHandler : IActionHandler
{
    public string Prefix => "docker";
    public PluginMetadata Metadata => new("Docker", "Docker 컨테이너·이미지 조회 — 시작·중지·로그·쉘", "1.0", "DevTeam", null);

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // The query is trimmed before any branching, so a query made only of spaces falls into the
        // overview listing below.
        var q = query.Trim();
        var items = new List<LauncherItem>();

        // Docker 설치 확인
        if (!IsDockerAvailable())
        {
            // This path returns only these two items, and the availability probe runs again on
            // every query; the second item's open_url tuple is handled in ExecuteAsync.
            items.Add(new LauncherItem("Docker를 찾을 수 없습니다",
                "Docker Desktop이 설치되어 있는지 확인하세요", null, null, null, "\uE756"));
            items.Add(new LauncherItem("Docker Desktop 설치",
                "https://www.docker.com/products/docker-desktop", null,
                ("open_url", "https://www.docker.com/products/docker-desktop"), null, "\uE756"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        if (string.IsNullOrWhiteSpace(q))
        {
            // With the default arguments GetContainers runs plain `docker ps`, so only running
            // containers are counted and listed here.
            var containers = GetContainers();
            items.Add(new LauncherItem($"실행 중 컨테이너  {containers.Count}개", "docker ps  /  docker all  /  docker images", null, null, null, "\uE756"));
            if (containers.Count == 0)
                items.Add(new LauncherItem("실행 중인 컨테이너 없음", "docker all → 전체 목록", null, null, null, "\uE946"));
            else
                foreach (var c in containers) items.Add(MakeContainerItem(c));
            items.Add(new LauncherItem("docker images", "로컬 이미지 목록", null, ("sub", "images"), null, "\uE756"));
            items.Add(new LauncherItem("docker all", "모든 컨테이너 목록", null, ("sub", "all"), null, "\uE756"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // At this point q holds at least one non-space character, so parts always has a first
        // element; any words after the second are ignored by every case.
        var parts = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var sub = (parts[0] ?? "").ToLowerInvariant();

        switch (sub)
        {
            // For "all", running is false and stopped keeps its default of false, which makes
            // GetContainers use the `-a` flag.
            case "ps" or "all":
            {
                bool showAll = sub == "all";
                var containers = GetContainers(running: !showAll);
                items.Add(new LauncherItem($"{(showAll ? "전체" : "실행 중")} 컨테이너  {containers.Count}개", "", null, null, null, "\uE756"));
                foreach (var c in containers) items.Add(MakeContainerItem(c));
                if (containers.Count == 0)
                    items.Add(new LauncherItem("컨테이너 없음", "", null, null, null, "\uE946"));
                break;
            }
            case "img" or "images" or "image":
            {
                var images = GetImages();
                items.Add(new LauncherItem($"로컬 이미지  {images.Count}개", "", null, null, null, "\uE756"));
                foreach (var img in images) items.Add(MakeImageItem(img));
                if (images.Count == 0)
                    items.Add(new LauncherItem("이미지 없음", "docker pull <이름> 으로 받기", null, null, null, "\uE946"));
                break;
            }
            case "stop":
            {
                var cName = parts.Length > 1 ? parts[1] : "";
                if (string.IsNullOrWhiteSpace(cName))
                {
                    var containers = GetContainers(running: true);
                    items.Add(new LauncherItem("중지할 컨테이너 선택", "Enter → 중지", null, null, null, "\uE756"));
                    foreach (var c in containers)
                        items.Add(new LauncherItem($"중지: {c.Name}", c.Image, null, ("stop", c.Id), null, "\uE756"));
                    break;
                }
                items.Add(new LauncherItem($"컨테이너 중지: {cName}", $"docker stop {cName}  · Enter 실행", null,
                    ("stop", cName), null, "\uE756"));
                break;
            }
            case "start":
            {
                var cName = parts.Length > 1 ? parts[1] : "";
                if (string.IsNullOrWhiteSpace(cName))
                {
                    // running false with stopped true selects the `--filter status=exited` flag,
                    // so only exited containers are offered for starting.
                    var stopped = GetContainers(running: false, stopped: true);
                    items.Add(new LauncherItem("시작할 컨테이너 선택", "Enter → 시작", null, null, null, "\uE756"));
                    foreach (var c in stopped)
                        items.Add(new LauncherItem($"시작: {c.Name}", c.Image, null, ("start", c.Id), null, "\uE756"));
                    break;
                }
                items.Add(new LauncherItem($"컨테이너 시작: {cName}", $"docker start {cName}  · Enter 실행", null,
                    ("start", cName), null, "\uE756"));
                break;
            }
            case "log" or "logs":
            {
                var cName = parts.Length > 1 ? parts[1] : "";
                if (string.IsNullOrWhiteSpace(cName))
                {
                    // Only running containers are offered here, and the tuple carries the Name
                    // rather than the Id.
                    var containers = GetContainers();
                    foreach (var c in containers)
                        items.Add(new LauncherItem($"로그: {c.Name}", "Enter → 터미널에서 로그 보기", null,
                            ("logs", c.Name), null, "\uE756"));
                    break;
                }
                items.Add(new LauncherItem($"로그: {cName}", $"docker logs -f {cName}", null,
                    ("logs", cName), null, "\uE756"));
                break;
            }
            case "sh" or "shell" or "exec":
            {
                var cName = parts.Length > 1 ? parts[1] : "";
                if (string.IsNullOrWhiteSpace(cName))
                {
                    var containers = GetContainers();
                    foreach (var c in containers)
                        items.Add(new LauncherItem($"쉘: {c.Name}", "Enter → 컨테이너 shell 접속", null,
                            ("shell", c.Name), null, "\uE756"));
                    break;
                }
                items.Add(new LauncherItem($"쉘 접속: {cName}", $"docker exec -it {cName} sh", null,
                    ("shell", cName), null, "\uE756"));
                break;
            }
            default:
            {
                // 컨테이너 이름 검색
                var filtered = GetContainers(running: false, stopped: true, all: true).Where(c =>
                    c.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    c.Image.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
                if (filtered.Count > 0)
                {
                    foreach (var c in filtered) items.Add(MakeContainerItem(c));
                }
                else
                {
                    items.Add(new LauncherItem($"'{q}' 컨테이너 없음", "docker all → 전체 목록", null, null, null, "\uE946"));
                }
                break;
            }
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // The positional pattern matches a two-element tuple whose first item equals the literal
        // and whose second is a string, binding that string.
        if (item.Data is ("stop", string id))
        {
            // A reference that fails the check is dropped without any notification.
            if (IsValidContainerRef(id))
            {
                try
                {
                    // RunDockerSilent throws when docker fails, times out or exits non-zero; the
                    // catch turns that into a failure notification.
                    RunDockerSilent($"stop {id}");
                    NotificationService.Notify("Docker", $"중지: {id}");
                }
                catch { NotificationService.Notify("Docker", $"중지 실패: {id}"); }
            }
        }
        else if (item.Data is ("start", string startId))
        {
            if (IsValidContainerRef(startId))
            {
                try
                {
                    RunDockerSilent($"start {startId}");
                    NotificationService.Notify("Docker", $"시작: {startId}");
                }
                catch { NotificationService.Notify("Docker", $"시작 실패: {startId}"); }
            }
        }
        else if (item.Data is ("logs", string name))
        {
            if (IsValidContainerRef(name))
                RunInTerminal($"docker logs -f {name}");
        }
        else if (item.Data is ("shell", string shellName))
        {
            if (IsValidContainerRef(shellName))
                RunInTerminal($"docker exec -it {shellName} sh");
        }
        else if (item.Data is ("copy", string text))
        {
            // WPF clipboard access must run on the UI thread, so the call goes through the
            // application dispatcher, because ExecuteAsync may run on another thread.
            try { System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.Clipboard.SetText(text)); NotificationService.Notify("Docker", "복사됨"); }
            catch { }
        }
        else if (item.Data is ("open_url", string url))
        {
            // UseShellExecute = true hands the URL to the shell, which opens it with the default
            // handler.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true }); } catch { }
        }
        return Task.CompletedTask;
    }

    // ─── 데이터 조회 ──────────────────────────────────────────────

    private record DockerContainer(string Id, string Name, string Image, string Status, string Ports);
    private record DockerImage(string Repository, string Tag, string Id, string Size, string Created);

    /// <summary>
    /// The first character must be a letter or digit, and the rest may only be letters, digits,
    /// '_', '.' or '-'. For example, "web-1" passes, while "-rm" and "a&amp;b" fail, so the value
    /// cannot start a docker option or add cmd operators to the command line.
    /// </summary>
    private static bool IsValidContainerRef(string value)
        => !string.IsNullOrEmpty(value) && Regex.IsMatch(value, "^[A-Za-z0-9][A-Za-z0-9_.-]*$");

    private static List<DockerContainer> GetContainers(bool running = true, bool stopped = false, bool all = false)
    {
        var list = new List<DockerContainer>();
        try
        {
            // Flag choice: all, or both running and stopped false, gives "-a"; otherwise running
            // gives no flag; otherwise the exited filter. For example, (true,false,false) gives
            // "", (false,false,false) gives "-a", (false,true,false) gives the exited filter, and
            // (false,true,true) gives "-a".
            var flag = all || (!running && !stopped) ? "-a" : running ? "" : "--filter status=exited";
            // Inside the interpolated string the quadrupled braces come out as "{{.ID}}" and so on
            // for docker's template, and the \t sequences are passed to docker literally.
            var output = RunDockerOutput($"ps {flag} --format \"{{{{.ID}}}}\\t{{{{.Names}}}}\\t{{{{.Image}}}}\\t{{{{.Status}}}}\\t{{{{.Ports}}}}\"");
            foreach (var line in output.Split('\n'))
            {
                var l = line.Trim();
                if (string.IsNullOrWhiteSpace(l)) continue;
                // Trim removes the trailing tab when Ports is empty, leaving four fields, so Ports
                // is treated as optional while fewer than four fields skips the line.
                var parts = l.Split('\t');
                if (parts.Length >= 4)
                    list.Add(new DockerContainer(parts[0], parts[1], parts[2], parts[3], parts.Length > 4 ? parts[4] : ""));
            }
        }
        catch { }
        return list;
    }

    private static List<DockerImage> GetImages()
    {
        var list = new List<DockerImage>();
        try
        {
            // This string is not interpolated, so the template braces are written single.
            var output = RunDockerOutput("images --format \"{{.Repository}}\\t{{.Tag}}\\t{{.ID}}\\t{{.Size}}\\t{{.CreatedSince}}\"");
            foreach (var line in output.Split('\n'))
            {
                var l = line.Trim();
                if (string.IsNullOrWhiteSpace(l)) continue;
                var parts = l.Split('\t');
                if (parts.Length >= 4)
                    list.Add(new DockerImage(parts[0], parts.Length > 1 ? parts[1] : "latest",
                        parts.Length > 2 ? parts[2] : "", parts.Length > 3 ? parts[3] : "", parts.Length > 4 ? parts[4] : ""));
            }
        }
        catch { }
        return list;
    }

    /// <summary>
    /// Exceptions from starting the process are not caught here; the callers' catch blocks absorb
    /// them.
    /// </summary>
    private static string RunDockerOutput(string args)
    {
        using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = "docker",
            Arguments = args,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
        });
        if (p == null) return "";
        // Standard output is read to the end before waiting, so the child cannot stall on a full
        // output pipe; the 5-second wait then only bounds the time after the output stream closes.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit(5000);
        return output;
    }

    private static void RunDockerSilent(string args)
    {
        bool ok;
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo { FileName = "docker", Arguments = args, UseShellExecute = false, CreateNoWindow = true };
            using var p = System.Diagnostics.Process.Start(psi);
            // Success needs a started process, an exit within 10 seconds and exit code 0. The &&
            // short-circuit avoids reading ExitCode from a process that is still running.
            ok = p != null && p.WaitForExit(10000) && p.ExitCode == 0;
        }
        catch { ok = false; }
        if (!ok) throw new InvalidOperationException($"docker {args} 실패");
    }

    private static bool IsDockerAvailable()
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo { FileName = "docker", Arguments = "version --format json", UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            using var p = System.Diagnostics.Process.Start(psi);
            p?.WaitForExit(3000);
            // If the 3-second wait times out, reading ExitCode throws and the catch returns false.
            // A null process gives null, which is not equal to 0.
            return p?.ExitCode == 0;
        }
        catch { return false; }
    }

    private static LauncherItem MakeContainerItem(DockerContainer c)
    {
        // docker ps status text starts with "Up" for running containers, which selects the first
        // icon; any other status selects the second.
        var icon = c.Status.StartsWith("Up", StringComparison.OrdinalIgnoreCase) ? "\uE768" : "\uE71A";
        var ports = string.IsNullOrWhiteSpace(c.Ports) ? "" : $"  ·  {c.Ports}";
        return new LauncherItem(c.Name, $"{c.Status}{ports}  ·  {c.Image}", null,
            ("copy", c.Id), null, icon);
    }

    private static LauncherItem MakeImageItem(DockerImage img)
    {
        var name = img.Tag == "<none>" ? img.Repository : $"{img.Repository}:{img.Tag}";
        // The Id is cut to at most 12 characters; Math.Min prevents a range exception on a shorter
        // or empty Id.
        return new LauncherItem(name, $"{img.Size}  ·  {img.Created}  ·  {img.Id[..Math.Min(12, img.Id.Length)]}", null,
            ("copy", name), null, "\uE756");
    }

    /// <summary>
    /// The command runs through cmd with /K, so the window stays open after the command ends.
    /// UseShellExecute gives it its own console, which `logs -f` and the interactive `exec -it`
    /// need.
    /// </summary>
    private static void RunInTerminal(string cmd)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "cmd",
                Arguments = $"/K {cmd}",
                UseShellExecute = true,
            });
        }
        catch { }
    }
}
