/*
 * Turns the text currently on the clipboard into a transformed copy, using a typed verb and
 * argument, and puts that copy back on the clipboard when the item is run. GetItemsAsync lists the
 * verbs when the query is empty. Otherwise it reads the clipboard on the UI dispatcher, splits it
 * into lines and applies one verb inside a single try. It returns one item whose Data holds the
 * full result and whose subtitle holds a shortened preview. ExecuteAsync then only writes that
 * Data string back to the clipboard and raises a notification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// 텍스트 일괄 변환 핸들러.
/// batch 키워드로 클립보드의 각 줄(line)에 변환을 일괄 적용.
/// 명령어 형식: batch [명령] [인자] — Enter 시 결과가 클립보드에 복사됨.
///
/// 지원 명령:
///   prefix [텍스트]  — 각 줄 앞에 텍스트 추가
///   suffix [텍스트]  — 각 줄 뒤에 텍스트 추가
///   wrap [문자]      — 각 줄을 지정 문자로 감싸기 (기본: ")
///   number           — 줄번호 추가 (1. 2. 3. ...)
///   sort             — 줄 오름차순 정렬
///   sortd            — 줄 내림차순 정렬
///   reverse          — 줄 순서 뒤집기
///   unique           — 중복 줄 제거
///   trim             — 각 줄 앞뒤 공백 제거
///   replace [A] [B]  — A를 B로 전체 치환
///   csv              — 줄들을 쉼표로 합쳐 한 줄로
///   split [구분자]   — 한 줄을 구분자(기본 쉼표)로 분리하여 여러 줄로
///   indent [N]       — 각 줄 앞에 공백 N개 추가 (기본 4)
///   unindent         — 각 줄의 선행 공백/탭 제거
/// </summary>
public class BatchTextHandler : IActionHandler
{
    public string? Prefix => "batch";

    public PluginMetadata Metadata => new(
        Id:   "BatchText",
        Name: "BatchText",
        Description: "텍스트 일괄 처리 — batch",
        Version: "1.0",
        Author: "Launcher Team");

    /// <summary>
    /// These help rows are shown when the query is blank, and the second element is only subtitle
    /// text. The switch in GetItemsAsync never reads this array, so adding a verb means editing
    /// both places.
    /// </summary>
    private static readonly (string Cmd, string Desc)[] Commands = new[]
    {
        ("prefix [텍스트]", "각 줄 앞에 텍스트 추가"),
        ("suffix [텍스트]", "각 줄 뒤에 텍스트 추가"),
        ("wrap [문자]", "각 줄을 지정 문자로 감싸기 (예: wrap \")"),
        ("number", "줄번호 추가 (1. 2. 3. ...)"),
        ("sort", "줄 오름차순 정렬"),
        ("sortd", "줄 내림차순 정렬"),
        ("reverse", "줄 순서 뒤집기"),
        ("unique", "중복 줄 제거"),
        ("trim", "각 줄 앞뒤 공백 제거"),
        ("replace [A] [B]", "A를 B로 전체 치환"),
        ("csv", "줄들을 쉼표로 합쳐 한 줄로"),
        ("split [구분자]", "한 줄을 구분자로 분리하여 여러 줄로"),
        ("indent [N]", "각 줄 앞에 공백 N개 추가"),
        ("unindent", "각 줄의 선행 공백/탭 제거"),
    };

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var cmd = query.Trim();

        // batch만 입력 → 명령 목록
        if (string.IsNullOrWhiteSpace(cmd))
        {
            var helpItems = Commands.Select(c =>
                new LauncherItem($"batch {c.Cmd}", c.Desc, null, null, null, "\uE8D2"))
                .ToList();
            helpItems.Insert(0, new LauncherItem("텍스트 일괄 처리",
                "클립보드 텍스트의 각 줄에 변환 적용  ·  명령 입력",
                null, null, null, "\uE946"));
            return Task.FromResult<IEnumerable<LauncherItem>>(helpItems);
        }

        // 클립보드 읽기
        string? clip = null;
        try
        {
            // WPF clipboard calls go through the application dispatcher because the clipboard must
            // be used on the UI thread. When Application.Current is null, the comparison with true
            // is false and clip stays null. A clipboard exception is reported as its own error
            // row.
            if (System.Windows.Application.Current?.Dispatcher.Invoke(() => System.Windows.Clipboard.ContainsText()) == true)
                clip = System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.Clipboard.GetText());
        }
        catch (Exception ex)
        {
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem($"클립보드 읽기 오류: {ex.Message}", "잠시 후 다시 시도하세요", null, null, null, "\uEA39")
            });
        }

        if (string.IsNullOrEmpty(clip))
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem("클립보드에 텍스트가 없습니다", "텍스트를 복사한 후 시도하세요", null, null, null, "\uE7BA")
            });

        // 줄 단위 분리
        var lines = clip.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();

        // 명령 파싱
        var parts = cmd.Split(' ', 2, StringSplitOptions.TrimEntries);
        // Only the first space separates the verb from the argument, and only the verb is
        // lower-cased. cmd was already trimmed and TrimEntries trims the argument, so an argument
        // can never start or end with whitespace; for example "Prefix -" gives verb "prefix" and
        // argument "-".
        var verb = parts[0].ToLowerInvariant();
        var arg = parts.Length > 1 ? parts[1] : "";

        // Both stay null for an unrecognised verb. A null result after the switch is what produces
        // the unknown-command row.
        string? result = null;
        string? description = null;

        try
        {
            // Most verbs work on lines, which were split on '\n' with any trailing '\r' removed,
            // and rejoin with '\n' only, so CRLF text comes back as LF. The replace and split
            // verbs work on the raw clipboard text instead.
            switch (verb)
            {
                case "prefix":
                    result = string.Join("\n", lines.Select(l => arg + l));
                    description = $"각 줄 앞에 '{arg}' 추가";
                    break;
                case "suffix":
                    result = string.Join("\n", lines.Select(l => l + arg));
                    description = $"각 줄 뒤에 '{arg}' 추가";
                    break;
                case "wrap":
                    var wrapChar = string.IsNullOrEmpty(arg) ? "\"" : arg;
                    result = string.Join("\n", lines.Select(l => wrapChar + l + wrapChar));
                    description = $"각 줄을 '{wrapChar}'로 감싸기";
                    break;
                case "number":
                    // Numbering is one-based from the Select index. For "a\nb\n" the empty line
                    // after the final newline is numbered as well, giving "1. a", "2. b", "3. ".
                    result = string.Join("\n", lines.Select((l, i) => $"{i + 1}. {l}"));
                    description = "줄번호 추가";
                    break;
                case "sort":
                    result = string.Join("\n", lines.OrderBy(l => l));
                    description = "오름차순 정렬";
                    break;
                case "sortd":
                    result = string.Join("\n", lines.OrderByDescending(l => l));
                    description = "내림차순 정렬";
                    break;
                case "reverse":
                    result = string.Join("\n", Enumerable.Reverse(lines));
                    description = "줄 순서 뒤집기";
                    break;
                case "unique":
                    var distinct = lines.Distinct().ToArray();
                    result = string.Join("\n", distinct);
                    description = $"중복 제거: {lines.Length}줄 → {distinct.Length}줄";
                    break;
                case "trim":
                    result = string.Join("\n", lines.Select(l => l.Trim()));
                    description = "각 줄 공백 제거";
                    break;
                case "replace":
                    // The argument is cut at its first space into a search value and a
                    // replacement. The search value therefore cannot contain a space, but the
                    // replacement can.
                    var repParts = arg.Split(' ', 2, StringSplitOptions.TrimEntries);
                    if (repParts.Length == 2)
                    {
                        result = clip.Replace(repParts[0], repParts[1]);
                        description = $"'{repParts[0]}' → '{repParts[1]}' 치환";
                    }
                    break;
                case "csv":
                    result = string.Join(",", lines.Select(l => l.Trim()));
                    description = $"{lines.Length}줄 → CSV 한 줄";
                    break;
                case "split":
                    // This verb ignores lines and cuts the raw text at every occurrence of the
                    // separator, which defaults to a comma. For example "a,b,c" becomes three
                    // lines, and any existing newlines stay inside the pieces.
                    var sep = string.IsNullOrEmpty(arg) ? "," : arg;
                    result = string.Join("\n", clip.Split(sep));
                    description = $"'{sep}' 기준 분리";
                    break;
                case "indent":
                    // A missing or non-numeric N falls back to four spaces. A negative N makes the
                    // string constructor throw, and the catch below reports that as a
                    // processing-error row.
                    if (!int.TryParse(arg, out var n)) n = 4;
                    var pad = new string(' ', n);
                    result = string.Join("\n", lines.Select(l => pad + l));
                    description = $"{n}칸 들여쓰기";
                    break;
                case "unindent":
                    // Only spaces and tabs are stripped, and only on the left.
                    result = string.Join("\n", lines.Select(l => l.TrimStart(' ', '\t')));
                    description = "선행 공백 제거";
                    break;
            }
        }
        catch (Exception ex)
        {
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem($"처리 오류: {ex.Message}", "입력 데이터를 확인하세요", null, null, null, "\uEA39")
            });
        }

        if (result == null)
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem($"알 수 없는 명령: {verb}", "batch 만 입력하면 전체 명령 목록", null, null, null, "\uE7BA")
            });

        // 미리보기 (120자 제한)
        var preview = result.Length > 120 ? result[..117] + "…" : result;
        // The preview was cut to 117 characters plus an ellipsis when the result is longer than
        // 120; a 500-character result shows 118. Newlines are swapped for "↵ " only after that
        // cut, so the subtitle can run longer than 118.
        preview = preview.Replace("\n", "↵ ");

        // Only this row carries a string in Data; the help and error rows pass null. ExecuteAsync
        // copies only string Data, so only this row triggers a copy.
        return Task.FromResult<IEnumerable<LauncherItem>>(new[]
        {
            new LauncherItem($"[{description}] → Enter로 클립보드 복사", preview, null, result, null, "\uE8D2")
        });
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is string text)
        {
            try
            {
                if (System.Windows.Application.Current is { } app)
                {
                    app.Dispatcher.Invoke(() => System.Windows.Clipboard.SetText(text));
                    Services.NotificationService.Notify("일괄 처리 완료", "변환 결과가 클립보드에 복사되었습니다");
                }
            }
            catch (Exception ex)
            {
                Services.NotificationService.Notify("일괄 처리 실패", $"클립보드에 복사하지 못했습니다: {ex.Message}");
            }
        }
        return Task.CompletedTask;
    }
}
