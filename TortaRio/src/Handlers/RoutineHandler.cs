/*
 * Lists and runs routines, which are ordered chains of steps: the built-in definitions are merged
 * with a user JSON file on every query, so edits to the file show up on the next keystroke.
 * GetItemsAsync puts the chosen RoutineDefinition into each item's Data. ExecuteAsync reads it
 * back from there, runs the steps in order with a short pause between them, and ends with a
 * summary notification. Items whose Data is null, such as the header and the no-match hint, do
 * nothing when executed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// 루틴 자동화 핸들러 — TortaRio
///
/// 프리픽스: "routine"
/// 사용자 정의 작업 체인(여러 명령을 순차 실행).
/// 루틴 목록은 %AppData%\TortaRio\routines.json 에서 로드.
///
/// 예시:
///   routine            → 루틴 목록 표시
///   routine 출근       → 출근 루틴 실행
/// </summary>
public class RoutineHandler : IActionHandler
{
    public string Prefix => "routine";

    public PluginMetadata Metadata => new(
        Id:   "Routine",
        Name: "Routine",
        Description: "루틴 자동화 — routine",
        Version: "1.0",
        Author: "AX");

    // ─── 루틴 파일 경로 ────────────────────────────────────────────────────
    private static readonly string RoutineFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TortaRio", "routines.json");

    /// <summary>
    /// Case-insensitive matching lets file keys like "Name" or "STEPS" bind to the lowercase
    /// JsonPropertyName names on the record constructors.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    // ─── 내장 기본 루틴 ────────────────────────────────────────────────────
    private static readonly RoutineDefinition[] BuiltInRoutines =
    [
        new("morning", "출근 루틴",
            [
                new RoutineStep("app", "explorer.exe", "파일 탐색기"),
                new RoutineStep("info", "info", "시스템 정보 표시"),
            ]),
        new("endofday", "퇴근 루틴",
            [
                new RoutineStep("cmd", "journal", "오늘 업무 일지 생성"),
            ]),
    ];

    /// <summary>
    /// Positional record: System.Text.Json binds JSON keys to the constructor parameters, and Name
    /// is the key used for lookup and for overriding a built-in routine.
    /// </summary>
    internal record RoutineDefinition(
        [property: System.Text.Json.Serialization.JsonPropertyName("name")]        string Name,
        [property: System.Text.Json.Serialization.JsonPropertyName("description")] string Description,
        [property: System.Text.Json.Serialization.JsonPropertyName("steps")]       RoutineStep[] Steps);

    /// <summary>
    /// What Target means depends on Type: a path or link to open for app, url and folder, or
    /// command text for cmd. Label is shown in lists and is the notification text for info steps.
    /// </summary>
    internal record RoutineStep(
        [property: System.Text.Json.Serialization.JsonPropertyName("type")]   string Type,   // "cmd", "app", "url", "folder", "info"
        [property: System.Text.Json.Serialization.JsonPropertyName("target")] string Target,
        [property: System.Text.Json.Serialization.JsonPropertyName("label")]  string Label);

    // ─── 핸들러 구현 ───────────────────────────────────────────────────────

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, System.Threading.CancellationToken ct)
    {
        var q = query.Trim();
        // Reloaded on every call, so there is no cache to invalidate.
        var routines = LoadRoutines();

        // An empty query gives a header item with the total count, then every routine with its
        // step labels joined by arrows.
        if (string.IsNullOrWhiteSpace(q))
        {
            var items = new List<LauncherItem>
            {
                new("루틴 자동화", $"총 {routines.Count}개 루틴  ·  이름 입력 시 실행  ·  routines.json에서 편집",
                    null, null, null, Symbol: "\uE946"),
            };

            foreach (var r in routines)
            {
                var stepNames = string.Join(" → ", r.Steps.Select(s => s.Label));
                items.Add(new LauncherItem(
                    $"[{r.Name}]  {r.Description}",
                    $"{r.Steps.Length}단계: {stepNames}  ·  Enter로 실행",
                    null, r, null, Symbol: "\uE82F"));
            }

            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 특정 루틴 검색
        var found = routines.FirstOrDefault(r =>
            r.Name.Equals(q, StringComparison.OrdinalIgnoreCase));

        // An exact, case-insensitive name match wins and yields a single item, e.g. "MORNING"
        // selects morning without also listing partial matches.
        if (found != null)
        {
            var stepNames = string.Join(" → ", found.Steps.Select(s => s.Label));
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem(
                    $"[{found.Name}] 루틴 실행",
                    $"{found.Description}  ·  {stepNames}",
                    null, found, null, Symbol: "\uE82F"),
            });
        }

        // 부분 매칭
        var matches = routines.Where(r =>
            r.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            r.Description.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();

        // Otherwise every routine whose name or description contains the text is listed, e.g.
        // "end" matches endofday.
        var resultItems = matches.Select(r =>
            new LauncherItem(
                $"[{r.Name}]  {r.Description}",
                $"{r.Steps.Length}단계  ·  Enter로 실행",
                null, r, null, Symbol: "\uE82F")).ToList();

        // The no-match hint carries null Data, so choosing it does nothing.
        if (!resultItems.Any())
        {
            resultItems.Add(new LauncherItem(
                $"'{q}' 루틴 없음",
                "routines.json에서 직접 추가하거나 routine으로 목록 확인",
                null, null, null, Symbol: "\uE7BA"));
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(resultItems);
    }

    public async Task ExecuteAsync(LauncherItem item, System.Threading.CancellationToken ct)
    {
        // Only items built by GetItemsAsync with a routine in Data are run.
        if (item.Data is not RoutineDefinition routine) return;

        int executed = 0;
        foreach (var step in routine.Steps)
        {
            try
            {
                // Type is lowercased so "App" and "app" both match; an unknown type runs nothing
                // but still counts as executed.
                switch (step.Type.ToLowerInvariant())
                {
                    case "app":
                    case "url":
                    case "folder":
                        // Shell execute lets one path open programs, links and folders with their
                        // registered handlers.
                        Process.Start(new ProcessStartInfo { FileName = step.Target, UseShellExecute = true });
                        break;
                    case "cmd":
                        // Target is passed as a single -Command string to a hidden PowerShell
                        // process, and the handler does not wait for it to finish.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = "powershell.exe",
                            Arguments = $"-Command \"{step.Target}\"",
                            UseShellExecute = false,
                            CreateNoWindow = true,
                        });
                        break;
                    case "info":
                        NotificationService.Notify("루틴", step.Label);
                        break;
                }
                // Counts only steps that got through the switch without throwing, so a 3-step
                // routine with one failing launch reports 2/3.
                executed++;
                // The 300 ms pause spaces out launches; if ct is cancelled the delay throws and
                // the routine stops without running the remaining steps.
                await Task.Delay(300, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failing step is logged and skipped rather than ending the routine.
                LogService.Warn($"루틴 단계 실행 실패: {step.Label} — {ex.Message}");
            }
        }

        NotificationService.Notify("루틴 완료", $"[{routine.Name}] {executed}/{routine.Steps.Length}단계 실행 완료");
    }

    /// <summary>내장 루틴 + 사용자 routines.json 병합 로드.</summary>
    private List<RoutineDefinition> LoadRoutines()
    {
        // Copying the built-ins first means user entries are applied on top of them.
        var result = new List<RoutineDefinition>(BuiltInRoutines);

        try
        {
            if (File.Exists(RoutineFile))
            {
                var json = File.ReadAllText(RoutineFile);
                var custom = JsonSerializer.Deserialize<List<RoutineDefinition>>(json, JsonOpts);
                if (custom is not null)
                {
                    foreach (var r in custom)
                    {
                        if (r?.Name is null || r.Steps is null) continue;
                        // A user routine replaces any routine with the same name, ignoring case,
                        // and is appended at the end; a later duplicate in the file replaces an
                        // earlier one.
                        result.RemoveAll(x => x.Name.Equals(r.Name, StringComparison.OrdinalIgnoreCase));
                        result.Add(r);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // On a read or parse error the built-in routines are returned unchanged.
            LogService.Warn($"루틴 로드 실패: {ex.Message}");
        }

        return result;
    }
}
