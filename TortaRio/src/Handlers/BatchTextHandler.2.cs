/*
 * Applies one line-by-line text transform to the clipboard text and offers the result as a single
 * launcher item that Enter copies back to the clipboard. GetItemsAsync reads the clipboard through
 * the WPF dispatcher and splits it into lines. It takes the first word of the query as the command
 * and the rest as its argument, then returns the command list, an error item or a preview item.
 * That preview item carries the full result string as its data, which ExecuteAsync later writes to
 * the clipboard before raising a notification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// batch 프리픽스 핸들러 — 텍스트 일괄 변환.
///
/// 사용법:
///   batch prefix [텍스트]    — 각 줄 앞에 텍스트 추가
///   batch suffix [텍스트]    — 각 줄 뒤에 텍스트 추가
///   batch wrap [기호]        — 각 줄을 기호로 감싸기 (예: wrap " → "text")
///   batch number             — 줄번호 추가 (1. 2. 3. ...)
///   batch sort               — 줄 오름차순 정렬
///   batch sortd              — 줄 내림차순 정렬
///   batch reverse            — 줄 뒤집기
///   batch unique             — 중복 제거
///   batch trim               — 각 줄 공백 제거
///   batch replace [A] [B]    — A를 B로 치환
///   batch csv                — 줄들을 CSV 한 줄로 결합
///   batch split [구분자]     — 한 줄을 구분자로 여러 줄로 분리
///   batch indent [N]         — 각 줄 앞에 공백 N개 추가 (기본 4)
///   batch unindent           — 각 줄 앞의 선행 공백 제거
/// </summary>
public class BatchTextHandler : IActionHandler
{
    public string? Prefix => "batch";
    public PluginMetadata Metadata => new("BatchText", "텍스트 일괄 처리 — batch", "1.0", "AX");

    /// <summary>
    /// This table only feeds the help list shown for an empty query and is not used to dispatch
    /// commands, so a new command needs both an entry here and a case in the switch below.
    /// </summary>
    private static readonly (string Cmd, string Desc)[] Commands =
    [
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
    ];

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var input = query.Trim();

        // "batch" 단독 → 명령 목록
        if (string.IsNullOrWhiteSpace(input))
        {
            var items = Commands.Select(c => new LauncherItem(
                $"batch {c.Cmd}", c.Desc,
                null, null, null, "\uE8D2")).ToList();
            // The header goes in at index 0 so it sits above the command entries.
            items.Insert(0, new LauncherItem(
                "텍스트 일괄 처리", "클립보드 텍스트의 각 줄에 변환 적용  ·  명령 입력",
                null, null, null, "\uE946"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 클립보드 데이터
        string? clip = null;
        try
        {
            // The clipboard is accessed through Dispatcher.Invoke so the WPF clipboard calls run
            // on the application's UI thread; when Application.Current is null the comparison is
            // false, clip stays null and the "no text" item is returned.
            if (System.Windows.Application.Current?.Dispatcher.Invoke(() => Clipboard.ContainsText()) == true)
                clip = System.Windows.Application.Current.Dispatcher.Invoke(() => Clipboard.GetText());
        }
        catch (Exception ex)
        {
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem($"클립보드 읽기 오류: {ex.Message}", "잠시 후 다시 시도하세요",
                    null, null, null, "\uEA39"),
            });
        }

        if (string.IsNullOrEmpty(clip))
        {
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem("클립보드에 텍스트가 없습니다", "텍스트를 복사한 후 시도하세요",
                    null, null, null, "\uE7BA"),
            });
        }

        // Splitting on '\n' and then trimming '\r' handles both CRLF and LF text; a trailing
        // newline leaves a final empty line, e.g. "a\r\nb\r\n" becomes ["a", "b", ""], and
        // per-line transforms also apply to it.
        var lines = clip.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();

        // Only the first space separates the command from the argument, so "replace foo bar" gives
        // cmd "replace" and arg "foo bar".
        var parts = input.Split(' ', 2, StringSplitOptions.TrimEntries);
        var cmd = parts[0].ToLowerInvariant();
        var arg = parts.Length > 1 ? parts[1] : "";

        // result stays null for an unknown command and for replace without two parts, and that
        // null is what selects the unknown-command item below.
        string? result = null;
        string? label = null;

        try
        {
            switch (cmd)
            {
                case "prefix":
                    result = string.Join("\n", lines.Select(l => arg + l));
                    label = $"각 줄 앞에 '{arg}' 추가";
                    break;

                case "suffix":
                    result = string.Join("\n", lines.Select(l => l + arg));
                    label = $"각 줄 뒤에 '{arg}' 추가";
                    break;

                case "wrap":
                    var wrapChar = string.IsNullOrEmpty(arg) ? "\"" : arg;
                    result = string.Join("\n", lines.Select(l => wrapChar + l + wrapChar));
                    label = $"각 줄을 '{wrapChar}'로 감싸기";
                    break;

                case "number":
                    // The index is zero-based, so lines "a" and "b" become "1. a\n2. b".
                    result = string.Join("\n", lines.Select((l, i) => $"{i + 1}. {l}"));
                    label = "줄번호 추가";
                    break;

                case "sort":
                    result = string.Join("\n", lines.Order());
                    label = "오름차순 정렬";
                    break;

                case "sortd":
                    result = string.Join("\n", lines.OrderDescending());
                    label = "내림차순 정렬";
                    break;

                case "reverse":
                    // The cast makes the call resolve to the LINQ Reverse, which returns a
                    // reversed sequence for Join.
                    result = string.Join("\n", ((IEnumerable<string>)lines).Reverse());
                    label = "줄 순서 뒤집기";
                    break;

                case "unique":
                    var unique = lines.Distinct().ToArray();
                    result = string.Join("\n", unique);
                    // The label reports both counts, e.g. 5 lines containing 2 repeats gives "5줄 →
                    // 3줄".
                    label = $"중복 제거: {lines.Length}줄 → {unique.Length}줄";
                    break;

                case "trim":
                    result = string.Join("\n", lines.Select(l => l.Trim()));
                    label = "각 줄 공백 제거";
                    break;

                case "replace":
                    // A cannot contain a space because the first space ends it, so "replace foo
                    // bar baz" replaces "foo" with "bar baz"; the replacement runs on the raw
                    // clipboard text, so line endings stay untouched.
                    var rp = arg.Split(' ', 2, StringSplitOptions.TrimEntries);
                    if (rp.Length == 2)
                    {
                        result = clip.Replace(rp[0], rp[1]);
                        label = $"'{rp[0]}' → '{rp[1]}' 치환";
                    }
                    break;

                case "csv":
                    // Lines are trimmed and joined with commas without any quoting, so a line that
                    // already contains a comma becomes extra fields.
                    result = string.Join(",", lines.Select(l => l.Trim()));
                    label = $"{lines.Length}줄 → CSV 한 줄";
                    break;

                case "split":
                    var delim = string.IsNullOrEmpty(arg) ? "," : arg;
                    // Splitting uses the whole clipboard text, with "," as the delimiter when none
                    // is given.
                    result = string.Join("\n", clip.Split(delim));
                    label = $"'{delim}' 기준 분리";
                    break;

                case "indent":
                    // An empty or non-numeric argument falls back to 4 spaces; a negative number
                    // makes the string constructor throw, which the catch below turns into a
                    // processing-error item.
                    var spaces = int.TryParse(arg, out var n) ? n : 4;
                    var pad = new string(' ', spaces);
                    result = string.Join("\n", lines.Select(l => pad + l));
                    label = $"{spaces}칸 들여쓰기";
                    break;

                case "unindent":
                    result = string.Join("\n", lines.Select(l => l.TrimStart(' ', '\t')));
                    label = "선행 공백 제거";
                    break;
            }
        }
        catch (Exception ex)
        {
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem($"처리 오류: {ex.Message}", "입력 데이터를 확인하세요",
                    null, null, null, "\uEA39"),
            });
        }

        if (result == null)
        {
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem($"알 수 없는 명령: {cmd}", "batch 만 입력하면 전체 명령 목록",
                    null, null, null, "\uE7BA"),
            });
        }

        // Results over 120 characters keep their first 117 plus an ellipsis. Newlines are then
        // shown as "↵ " so the preview fits on one line.
        var preview = result.Length > 120 ? result[..117] + "…" : result;
        preview = preview.Replace("\n", "↵ ");

        return Task.FromResult<IEnumerable<LauncherItem>>(new[]
        {
            new LauncherItem($"[{label}] → Enter로 클립보드 복사", preview,
                null, result, null, "\uE8D2"),
        });
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Only preview items carry a string as data, so Enter on the command list or on an error
        // item does nothing.
        if (item.Data is string result)
        {
            try
            {
                System.Windows.Application.Current?.Dispatcher.Invoke(() => Clipboard.SetText(result));
            }
            catch (Exception ex)
            {
                NotificationService.Notify("일괄 처리 실패", $"클립보드 복사 실패: {ex.Message}");
                return Task.CompletedTask;
            }
            NotificationService.Notify("일괄 처리 완료", "변환 결과가 클립보드에 복사되었습니다");
        }
        return Task.CompletedTask;
    }
}
