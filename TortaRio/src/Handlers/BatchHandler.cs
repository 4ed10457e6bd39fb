/*
 * Lists batch-type aliases from settings whose key contains the query, plus a one-off PowerShell
 * entry built from the typed text, and starts the chosen entry as a process. Both kinds of item
 * carry an AliasEntry in Data, which ExecuteAsync splits into program and arguments.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TortaRio.Models;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// batch 별칭 및 > 프리픽스 핸들러.
/// 사전 정의된 배치 명령을 검색하거나 직접 실행합니다.
/// </summary>
public class BatchHandler : IActionHandler
{
    private readonly SettingsService _settings;

    public string? Prefix => ">";
    public PluginMetadata Metadata => new("batch", "명령 실행", "1.0", "AX");

    public BatchHandler(SettingsService settings) => _settings = settings;

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var items = new List<LauncherItem>();

        // 등록된 배치 명령 검색
        var batchItems = _settings.Settings.Aliases
            .Where(a => a.Type == "batch" &&
                        (string.IsNullOrEmpty(query) || a.Key.Contains(query, StringComparison.OrdinalIgnoreCase)))
            .Select(a => new LauncherItem(a.Key, a.Target, null, a, null, "\uE756"));

        items.AddRange(batchItems);

        // 쿼리가 있으면 현재 입력을 직접 실행 옵션으로 표시 (PowerShell)
        if (!string.IsNullOrEmpty(query))
        {
            // Inner double quotes are backslash-escaped so the query stays inside the quoted
            // -Command argument; for example, echo "hi" becomes echo \"hi\".
            var escaped = query.Replace("\"", "\\\"");
            var directEntry = new AliasEntry
            {
                Type = "batch",
                Target = $"powershell -NoProfile -Command \"{escaped}\"",
                ShowWindow = true,
            };
            // Index 0 puts the direct-run option ahead of the saved aliases; an empty query skips
            // it and lists every batch alias.
            items.Insert(0, new LauncherItem(
                $"실행: {query}",
                "PowerShell에서 직접 실행",
                null,
                directEntry,
                null,
                "\uE756"));
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is AliasEntry entry)
        {
            var target = Environment.ExpandEnvironmentVariables(entry.Target);
            // A target that starts with a quote is split at its closing quote, so "C:\Program
            // Files\a.exe" -x gives the program C:\Program Files\a.exe and the arguments -x.
            // Without a closing quote, IndexOf returns -1 and the target is split at its first
            // space instead.
            var close = target.StartsWith('"') ? target.IndexOf('"', 1) : -1;
            var parts = close > 0
                ? new[] { target[1..close], target[(close + 1)..].TrimStart() }
                : target.Split(' ', 2);
            // ShowWindow decides both shell execution and window style; the using only releases
            // the Process handle and does not wait for the command to finish.
            using var process = Process.Start(new ProcessStartInfo(parts[0])
            {
                Arguments = parts.Length > 1 ? parts[1] : "",
                UseShellExecute = entry.ShowWindow,
                CreateNoWindow = !entry.ShowWindow,
                WindowStyle = entry.ShowWindow ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden,
            });
        }
        return Task.CompletedTask;
    }
}
