/*
 * Turns launcher queries for the macro prefix into result items and carries out the item the user
 * picks. GetItemsAsync reads the first word of the query as a subcommand (new, edit, del/delete,
 * play) or else filters the stored macros by name and description. Each item's Data holds either a
 * marker string or the MacroEntry itself. ExecuteAsync dispatches on that Data: marker strings
 * open the editor window or delete a macro and save the settings, while a MacroEntry is handed to
 * RunMacroAsync without being awaited.
 */
using System.Diagnostics;
using System.Text;
using TortaRio.Models;
using TortaRio.SDK;
using TortaRio.Services;
using TortaRio.Views;

namespace TortaRio.Handlers;

/// <summary>
/// macro — 런처 매크로 핸들러
/// 사용자가 정의한 명령 시퀀스(앱 실행, URL 열기, 폴더 열기, 알림)를
/// 런처에서 단일 트리거로 순서대로 실행합니다.
/// </summary>
public class MacroHandler : IActionHandler
{
    private readonly SettingsService _settings;

    public MacroHandler(SettingsService settings)
    {
        _settings = settings;
    }

    public string Prefix => "macro";

    public PluginMetadata Metadata => new(
        "Macro",
        "런처 매크로 — macro",
        "1.0",
        "AX",
        null);

    // ── 자동완성 ──────────────────────────────────────────────────────────────

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();
        // Splits into at most two parts so a macro name keeps its inner spaces, e.g. "edit Morning
        // Run" gives ["edit", "Morning Run"]; an empty query still yields one empty part, so sub
        // becomes "" and indexing is safe.
        var parts = q.Split(' ', 2, StringSplitOptions.TrimEntries);
        var sub = parts.Length > 0 ? parts[0].ToLowerInvariant() : "";

        // 새 매크로 생성
        if (sub == "new")
            return Task.FromResult<IEnumerable<LauncherItem>>(new[] {
                new LauncherItem("새 매크로 만들기", "편집기에서 단계별 실행 시퀀스를 설정합니다",
                    null, "__new__", null, "\uE710")
            });

        // 편집
        if (sub == "edit" && parts.Length > 1)
            return Task.FromResult<IEnumerable<LauncherItem>>(new[] {
                new LauncherItem($"'{parts[1]}' 매크로 편집", "편집기 열기",
                    null, "__edit__" + parts[1], null, "\uE70F")
            });

        // 삭제
        if ((sub == "del" || sub == "delete") && parts.Length > 1)
            return Task.FromResult<IEnumerable<LauncherItem>>(new[] {
                new LauncherItem($"'{parts[1]}' 매크로 삭제", "Enter로 삭제 확인",
                    null, "__del__" + parts[1], null, "\uE74D")
            });

        // 매크로 직접 실행: "macro play <name>" or "macro <name>"
        if (sub == "play" && parts.Length > 1)
        {
            // Matching ignores case and takes the first hit; if nothing matches, control falls
            // through to the list below, which filters by the whole query text including the word
            // "play".
            var m = _settings.Settings.Macros
                .FirstOrDefault(m => m.Name.Equals(parts[1], StringComparison.OrdinalIgnoreCase));
            if (m != null)
                return Task.FromResult<IEnumerable<LauncherItem>>(new[] {
                    new LauncherItem($"[{m.Name}] 매크로 실행",
                        $"{m.Steps.Count}단계  ·  Enter로 즉시 실행",
                        null, m, null, "\uE768")
                });
        }

        // 등록된 매크로 목록 필터
        var all  = _settings.Settings.Macros;
        var lower = q.ToLowerInvariant();
        var list = new List<LauncherItem>();

        foreach (var m in all)
        {
            // An empty query lists every macro; otherwise a macro is kept if its name or
            // description contains the query, ignoring case.
            if (!string.IsNullOrEmpty(lower) &&
                !m.Name.Contains(lower, StringComparison.OrdinalIgnoreCase) &&
                !m.Description.Contains(lower, StringComparison.OrdinalIgnoreCase))
                continue;

            // Shows up to three steps, each by Label or by Target when the label is blank; five
            // steps labelled A to E give "A → B → C … +2".
            var preview = m.Steps.Count == 0
                ? "단계 없음"
                : string.Join(" → ", m.Steps.Take(3).Select(s =>
                    string.IsNullOrWhiteSpace(s.Label) ? s.Target : s.Label))
                + (m.Steps.Count > 3 ? $" … +{m.Steps.Count - 3}" : "");

            list.Add(new LauncherItem(
                Title: m.Name,
                Subtitle: $"{m.Steps.Count}단계  ·  {preview}",
                IconPath: null,
                Data: m,
                ActionUrl: null,
                Symbol: "\uE768"));
        }

        // The placeholder appears only when there is no filter and no macros, and its Data is
        // null, so choosing it matches no branch in ExecuteAsync and does nothing.
        if (list.Count == 0 && string.IsNullOrEmpty(lower))
            list.Add(new LauncherItem("등록된 매크로 없음",
                "'macro new'로 명령 시퀀스를 추가하세요", null, null, null, "\uE946"));

        // 항상 "새 매크로 만들기" 항목 추가
        list.Add(new LauncherItem("새 매크로 만들기", "macro new  ·  앱·URL·폴더·알림을 순서대로 실행",
            null, "__new__", null, "\uE710"));

        return Task.FromResult<IEnumerable<LauncherItem>>(list);
    }

    /// <summary>
    /// The exact "__new__" test runs before the prefix tests; the edit and delete markers carry the
    /// macro name after their prefix.
    /// </summary>
    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // 편집기 열기
        if (item.Data is string s && s == "__new__")
        {
            // Going through the application dispatcher creates and shows the window on the WPF UI
            // thread, whatever thread ExecuteAsync runs on.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                var editor = new MacroEditorWindow(null, _settings);
                editor.Show();
            });
            return Task.CompletedTask;
        }
        if (item.Data is string edit && edit.StartsWith("__edit__"))
        {
            // "__edit__Morning" gives "Morning".
            var name = edit["__edit__".Length..];
            // If no macro has that name, existing is null and the editor gets the same null
            // argument as the new-macro path.
            var existing = _settings.Settings.Macros.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                var editor = new MacroEditorWindow(existing, _settings);
                editor.Show();
            });
            return Task.CompletedTask;
        }

        // 삭제
        if (item.Data is string del && del.StartsWith("__del__"))
        {
            var name = del["__del__".Length..];
            var m = _settings.Settings.Macros.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (m != null)
            {
                // Only the first case-insensitive match is removed, then the settings are
                // persisted; the notice is shown only when something was removed.
                _settings.Settings.Macros.Remove(m);
                _settings.Save();
                Services.NotificationService.Notify("TortaRio", $"매크로 '{name}' 삭제됨");
            }
            return Task.CompletedTask;
        }

        // 매크로 실행
        if (item.Data is MacroEntry macro)
            _ = RunMacroAsync(macro, ct);

        // The macro run above is started but not awaited, so this returns before its steps finish
        // and their failures do not surface here.
        return Task.CompletedTask;
    }

    // ── 정적 실행 ─────────────────────────────────────────────────────────────

    /// <summary>
    /// 매크로의 모든 단계를 순서대로 실행합니다.
    /// </summary>
    internal static async Task RunMacroAsync(MacroEntry macro, CancellationToken ct)
    {
        // Counts steps whose switch finished without throwing, including unknown types and blank
        // targets that do nothing; four steps with one failure report "3/4".
        int executed = 0;
        foreach (var step in macro.Steps)
        {
            // Checked before each step; a cancel stops the loop and the summary shows the partial
            // count.
            if (ct.IsCancellationRequested) break;

            // The delay runs before its step and outside the try, so a cancel during it ends the
            // method with an exception and no summary notice.
            if (step.DelayMs > 0)
                await Task.Delay(step.DelayMs, ct).ConfigureAwait(false);

            try
            {
                switch (step.Type.ToLowerInvariant())
                {
                    case "app":
                        // Shell execution lets the target be an executable, a document or a
                        // registered name; a null Args becomes an empty string.
                        if (!string.IsNullOrWhiteSpace(step.Target))
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = step.Target,
                                Arguments = step.Args ?? "",
                                UseShellExecute = true,
                            });
                        break;
                    case "url":
                    case "folder":
                        // Through the shell, a URL opens in the default browser and a folder path
                        // in the file explorer.
                        if (!string.IsNullOrWhiteSpace(step.Target))
                            Process.Start(new ProcessStartInfo(step.Target) { UseShellExecute = true });
                        break;
                    case "notification":
                        // Falls back to Target when Label is blank.
                        var notifText = !string.IsNullOrWhiteSpace(step.Label) ? step.Label : step.Target;
                        Services.NotificationService.Notify($"[매크로] {macro.Name}", notifText);
                        break;
                    case "cmd":
                        // The script is passed as base64 of its UTF-16LE bytes, the form
                        // -EncodedCommand expects, so quotes in Target need no escaping; it runs
                        // without a profile or a visible window.
                        if (!string.IsNullOrWhiteSpace(step.Target))
                            Process.Start(new ProcessStartInfo("powershell.exe",
                                $"-NoProfile -ExecutionPolicy Bypass -EncodedCommand {Convert.ToBase64String(Encoding.Unicode.GetBytes(step.Target))}")
                            {
                                UseShellExecute = false,
                                CreateNoWindow = true,
                            });
                        break;
                }
                executed++;
            }
            catch (Exception ex)
            {
                // A failing step is logged and not counted, and the loop goes on with the next
                // step.
                LogService.Warn($"매크로 단계 실행 실패 '{step.Label}': {ex.Message}");
            }
        }

        // 완료 알림
        Services.NotificationService.Notify("매크로 완료",
            $"[{macro.Name}] {executed}/{macro.Steps.Count}단계 실행됨");
    }
}
