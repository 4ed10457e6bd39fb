/*
 * Lists text transformers under the "$" prefix. When one is chosen, it rewrites the current
 * clipboard text and pastes it into the previously active window. GetItemsAsync merges the fixed
 * built-in list with the transformers from settings. ExecuteAsync reads the clipboard on the UI
 * dispatcher and runs TransformAsync, which picks a regex replacement, an external process or a
 * built-in by key. It then writes the result back, restores focus and sends Ctrl+V. A null result
 * from TransformAsync stops the action before the clipboard is touched.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using TortaRio.Models;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// 클립보드 변환기 핸들러.
/// 클립보드의 텍스트를 변환한 뒤 붙여넣는 유틸리티.
///
/// 내장 변환기:
///   $json   — JSON 포맷팅 (들여쓰기 적용)
///   $upper  — 대문자 변환
///   $lower  — 소문자 변환
///   $ts     — 유닉스 타임스탬프 → 날짜 문자열
///   $epoch  — 날짜 문자열 → 유닉스 타임스탬프
///   $urle   — URL 인코딩
///   $urld   — URL 디코딩
///   $b64e   — Base64 인코딩
///   $b64d   — Base64 디코딩
///   $md     — 마크다운 문법 제거
///   $trim   — 앞뒤 공백 제거
///   $lines  — 빈 줄 제거 및 각 줄 공백 정리
///
/// 설정의 ClipboardTransformers 배열에 regex/script 타입으로 커스텀 추가 가능.
/// </summary>
public class ClipboardHandler : IActionHandler
{
    /// <summary>
    /// Settings are read on every query, so edits to ClipboardTransformers appear in the next
    /// search without recreating the handler.
    /// </summary>
    private readonly SettingsService _settings;

    public ClipboardHandler(SettingsService settings) => _settings = settings;

    // Windows API — 붙여넣기 전 이전 윈도우에 포커스 복원
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    public string Prefix => "$";
    public PluginMetadata Metadata => new("clipboard", "클립보드 변환", "1.0", "Northwind");

    /// <summary>
    /// An empty query returns everything; otherwise the match is a case-insensitive substring of
    /// the key including its "$", so "js" and "$j" both find "$json".
    /// </summary>
    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // 내장 변환기 필터 (용어 통일: 텍스트 변환기)
        var builtins = GetBuiltinTransformers()
            .Where(t => string.IsNullOrEmpty(query) || t.Key.Contains(query, StringComparison.OrdinalIgnoreCase))
            .Select(t => new LauncherItem(
                t.Key,
                t.Description ?? "",
                null,
                t,
                Symbol: "\uE77F"));

        // 설정에 정의된 사용자 커스텀 변환기 필터 (용어 통일: 텍스트 변환기)
        var custom = _settings.Settings.ClipboardTransformers
            .Where(t => string.IsNullOrEmpty(query) || t.Key.Contains(query, StringComparison.OrdinalIgnoreCase))
            .Select(t => new LauncherItem(
                t.Key,
                t.Description ?? t.Type,
                null,
                t,
                Symbol: "\uE77F"));

        // Built-ins come first, then custom entries in settings order; a custom key equal to a
        // built-in key is listed twice, with no de-duplication.
        var results = new List<LauncherItem>();
        results.AddRange(builtins);
        results.AddRange(custom);
        return Task.FromResult<IEnumerable<LauncherItem>>(results);
    }

    public async Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is not ClipboardTransformer transformer) return;

        string? input = null;
        // Clipboard access goes through the dispatcher because it needs the UI thread; non-text
        // content leaves input null and ends the action.
        Application.Current.Dispatcher.Invoke(() =>
            input = Clipboard.ContainsText() ? Clipboard.GetText() : null);

        if (input is null) return;

        var output = await TransformAsync(transformer, input, ct);
        if (output is null) return;

        Application.Current.Dispatcher.Invoke(() => Clipboard.SetText(output));

        // Focus goes back to the window that was active before the launcher so the paste lands
        // there; a zero handle skips this step but Ctrl+V is still sent.
        var prevWindow = TortaRio.Services.WindowTracker.PreviousWindow;
        if (prevWindow != nint.Zero)
            SetForegroundWindow(prevWindow);

        // The short wait lets the focus change settle before the keystroke; cancelling here throws
        // after the clipboard has already been replaced.
        await Task.Delay(120, ct);
        System.Windows.Forms.SendKeys.SendWait("^v");

        LogService.Info($"클립보드 변환: '{transformer.Key}' 적용");
    }

    // ─── 변환 실행 ────────────────────────────────────────────────────

    private static async Task<string?> TransformAsync(ClipboardTransformer t, string input, CancellationToken ct)
    {
        try
        {
            // A regex entry missing Pattern or Replace, or a script entry without Command, falls
            // through to ExecuteBuiltin by key, which yields null for unknown keys; a non-positive
            // Timeout becomes 5000 ms.
            return t.Type switch
            {
                "regex"  when t.Pattern != null && t.Replace != null
                    => Regex.Replace(input, t.Pattern, t.Replace,
                           RegexOptions.None, TimeSpan.FromMilliseconds(t.Timeout is > 0 ? t.Timeout : 5000)),

                "script" when t.Command != null
                    => await RunScriptAsync(t.Command, input, t.Timeout, ct),

                _ => ExecuteBuiltin(t.Key, input)
            };
        }
        catch (Exception ex)
        {
            // Regex timeouts, script errors or cancellation, invalid Base64 and out-of-range
            // timestamps all end here as null, so nothing is pasted.
            LogService.Error($"변환 실패 ({t.Key}): {ex.Message}");
            return null;
        }
    }

    // 스크립트는 stdin으로 텍스트를 전달받고 stdout을 반환하는 모델.
    private static async Task<string> RunScriptAsync(
        string command, string input, int timeoutMs, CancellationToken ct)
    {
        // Linking the caller's token means either launcher cancellation or the timeout stops the
        // script.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeoutMs > 0 ? timeoutMs : 5000);

        // The command splits at the first space only, so "python fmt.py --x" starts "python" with
        // arguments "fmt.py --x".
        var parts     = command.Split(' ', 2);
        var startInfo = new ProcessStartInfo(parts[0])
        {
            Arguments              = parts.Length > 1 ? parts[1] : "",
            RedirectStandardInput  = true,
            RedirectStandardOutput = true,
            UseShellExecute        = false,
            CreateNoWindow         = true,
            StandardInputEncoding  = Encoding.UTF8,
            StandardOutputEncoding = Encoding.UTF8
        };

        // UseShellExecute is false because stream redirection requires it.
        using var proc = Process.Start(startInfo)!;
        // On cancellation the whole process tree is killed; errors from a process that already
        // exited are swallowed.
        using var reg  = cts.Token.Register(() => { try { proc.Kill(true); } catch { } });
        // Reading stdout starts before stdin is written, so a script that prints while reading
        // cannot block on a full output pipe.
        var outputTask = proc.StandardOutput.ReadToEndAsync(cts.Token);
        await proc.StandardInput.WriteAsync(input);
        // Closing stdin signals end of input, which scripts reading to EOF need in order to
        // finish.
        proc.StandardInput.Close();

        return await outputTask;
    }

    // 내장 변환기 구현
    internal static string? ExecuteBuiltin(string key, string input) => key switch
    {
        "$json"   => FormatJson(input),
        "$upper"  => input.ToUpperInvariant(),
        "$lower"  => input.ToLowerInvariant(),
        "$ts"     => TryParseTimestamp(input),
        "$epoch"  => TryParseDate(input),
        "$urle"   => Uri.EscapeDataString(input),
        "$urld"   => Uri.UnescapeDataString(input),
        "$b64e"   => Convert.ToBase64String(Encoding.UTF8.GetBytes(input)),
        "$b64d"   => Encoding.UTF8.GetString(Convert.FromBase64String(input)),
        "$md"     => StripMarkdown(input),
        "$trim"   => input.Trim(),
        "$lines"  => string.Join(Environment.NewLine,
                         input.Split('\n')
                              .Select(l => l.Trim())
                              .Where(l => l.Length > 0)),
        _         => null
    };

    /// <summary>
    /// Input that is not valid JSON is returned unchanged, so the paste still happens with the
    /// original text.
    /// </summary>
    private static string FormatJson(string input)
    {
        try
        {
            using var doc = JsonDocument.Parse(input);
            var options = new JsonSerializerOptions { WriteIndented = true };
            return JsonSerializer.Serialize(doc, options);
        }
        catch { return input; }
    }

    private static string? TryParseTimestamp(string input)
    {
        if (long.TryParse(input.Trim(), out var ts))
        {
            // The input is read as seconds; a 13-digit millisecond value such as 1700000000000
            // exceeds the allowed range and throws, which TransformAsync turns into null.
            var dt = DateTimeOffset.FromUnixTimeSeconds(ts).LocalDateTime;
            return dt.ToString("yyyy-MM-dd HH:mm:ss");
        }
        return null;
    }

    private static string? TryParseDate(string input)
    {
        // Parsing follows the current culture; a result without a zone is taken as local time by
        // the DateTimeOffset constructor.
        if (DateTime.TryParse(input.Trim(), out var dt))
            return new DateTimeOffset(dt).ToUnixTimeSeconds().ToString();
        return null;
    }

    /// <summary>
    /// Groups 2, 4 and 5 keep the text inside bold, italic and inline code, while heading hashes
    /// match no kept group and vanish, so "## **hi** `x`" becomes "hi x".
    /// </summary>
    private static string StripMarkdown(string input) =>
        Regex.Replace(input, @"(\*\*|__)(.*?)\1|(\*|_)(.*?)\3|`(.+?)`|#{1,6}\s*", "$2$4$5");

    // 내장 변환기 정의 목록
    private static IEnumerable<ClipboardTransformer> GetBuiltinTransformers() =>
        new[]
        {
            new ClipboardTransformer { Key = "$json",  Type = "builtin", Description = "JSON 포맷팅 (들여쓰기 적용)" },
            new ClipboardTransformer { Key = "$upper", Type = "builtin", Description = "대문자 변환" },
            new ClipboardTransformer { Key = "$lower", Type = "builtin", Description = "소문자 변환" },
            new ClipboardTransformer { Key = "$ts",    Type = "builtin", Description = "유닉스 타임스탬프 → 날짜 문자열" },
            new ClipboardTransformer { Key = "$epoch", Type = "builtin", Description = "날짜 문자열 → 유닉스 타임스탬프" },
            new ClipboardTransformer { Key = "$urle",  Type = "builtin", Description = "URL 인코딩" },
            new ClipboardTransformer { Key = "$urld",  Type = "builtin", Description = "URL 디코딩" },
            new ClipboardTransformer { Key = "$b64e",  Type = "builtin", Description = "Base64 인코딩" },
            new ClipboardTransformer { Key = "$b64d",  Type = "builtin", Description = "Base64 디코딩" },
            new ClipboardTransformer { Key = "$md",    Type = "builtin", Description = "마크다운 문법 제거" },
            new ClipboardTransformer { Key = "$trim",  Type = "builtin", Description = "앞뒤 공백 제거" },
            new ClipboardTransformer { Key = "$lines", Type = "builtin", Description = "빈 줄 제거 및 각 줄 공백 정리" },
        };
}
