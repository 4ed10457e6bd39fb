/*
 * Runs typed text the way the Windows Run box does. GetItemsAsync wraps the trimmed query in one
 * item whose Data is a marker-prefixed string, and ExecuteAsync strips the marker and hands the
 * rest to the shell. An empty query shows hint items with null Data instead, which ExecuteAsync
 * ignores.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using TortaRio.SDK;
using TortaRio.Views;

namespace TortaRio.Handlers;

/// <summary>
/// Windows 실행 명령(^command) — TortaRio
/// Win+R 실행 상자와 동일한 동작으로 TortaRio 프리픽스 방식 지원.
/// 예: "^ notepad", "^ cmd", "^ control", "^ msinfo32"
/// </summary>
public class RunHandler : IActionHandler
{
    public string Prefix => "^";

    public PluginMetadata Metadata => new(
        Name: "Run",
        Description: "Windows 실행 명령",
        Version: "1.0",
        Author: "TortaRio");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, System.Threading.CancellationToken ct)
    {
        var cmd = query.Trim();

        // 입력이 없으면 자주 쓰는 명령어 표시
        if (string.IsNullOrEmpty(cmd))
        {
            IEnumerable<LauncherItem> hints = new[]
            {
                new LauncherItem("Windows 실행 명령", "Win+R 실행 창과 동일 · 명령어 입력 후 Enter",
                    null, null, null, Symbol: "\uE7C4"),
                new LauncherItem("^ notepad",          "메모장 실행",
                    null, null, null, Symbol: "\uE946"),
                new LauncherItem("^ cmd",              "명령 프롬프트",
                    null, null, null, Symbol: "\uE946"),
                new LauncherItem("^ control",          "제어판",
                    null, null, null, Symbol: "\uE946"),
                new LauncherItem("^ calc",             "계산기",
                    null, null, null, Symbol: "\uE946"),
            };
            return Task.FromResult(hints);
        }

        // 입력이 있으면 실행 항목 표시
        var item = new LauncherItem(
            $"실행: {cmd}",
            "Enter → Windows 실행 명령으로 실행",
            null,
            $"__RUN__{cmd}",
            null,
            Symbol: "\uE7C4");

        return Task.FromResult<IEnumerable<LauncherItem>>(new[] { item });
    }

    public Task ExecuteAsync(LauncherItem item, System.Threading.CancellationToken ct)
    {
        // The marker keeps this handler from acting on string Data it did not create.
        if (item.Data is not string data || !data.StartsWith("__RUN__"))
            return Task.CompletedTask;

        // E.g. the query " notepad " becomes "__RUN__notepad", and slicing off the seven marker
        // characters gives back "notepad".
        var cmd = data["__RUN__".Length..].Trim();
        if (string.IsNullOrEmpty(cmd)) return Task.CompletedTask;

        try
        {
            // The whole text goes in as FileName with no separate Arguments, and shell execute
            // lets the system resolve program names, documents and links.
            var psi = new ProcessStartInfo(cmd) { UseShellExecute = true };
            // Start can return null when no new process is created; disposing only releases the
            // handle and does not wait for the program.
            Process.Start(psi)?.Dispose();
        }
        catch (Exception ex)
        {
            // Failures, such as an unknown name, are shown to the user in a message box instead of
            // being thrown.
            CustomMessageBox.Show(
                $"실행 실패: {ex.Message}", "TortaRio",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }

        return Task.CompletedTask;
    }
}
