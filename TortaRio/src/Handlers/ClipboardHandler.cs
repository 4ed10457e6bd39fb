/*
 * Applies a text transformation to the clipboard and pastes the result into the window that was
 * active before the launcher. GetItemsAsync lists the built-in transformers followed by those
 * defined in settings, filtered by the query, and stores each transformer object in its row.
 * ExecuteAsync reads the clipboard on the UI thread and runs TransformAsync, which dispatches to a
 * regular expression, an external command or ExecuteBuiltin. It then writes the result back and
 * sends Ctrl+V. A null at any step ends the action without touching the clipboard.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using TortaRio.Models;
using TortaRio.SDK;
using TortaRio.Services;
using SendKeys = System.Windows.Forms.SendKeys;

namespace TortaRio.Handlers;

/// <summary>
/// "$" 프리픽스 클립보드 텍스트 트랜스포머 핸들러.
/// 현재 클립보드 내용을 바꾸기 좋은 형식으로 변환합니다.
/// </summary>
public class ClipboardHandler : IActionHandler
{
    public string Prefix => "$";
    public PluginMetadata Metadata => new("clipboard", "클립보드 변환", "1.0", "AX");

    public ClipboardHandler(SettingsService settings) => _settings = settings;

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // A row matches when the query is a case-insensitive substring of its key, so "b64" lists
        // both Base64 rows; an empty query lists everything.
        var items = new List<LauncherItem>();

        // 내장 트랜스포머
        var builtins = GetBuiltinTransformers()
            .Where(t => string.IsNullOrEmpty(query) || t.Key.Contains(query, StringComparison.OrdinalIgnoreCase));
        foreach (var t in builtins)
            items.Add(new LauncherItem(t.Key, t.Description ?? "", Data: t, Symbol: "\uE77F"));

        // 사용자 정의 트랜스포머
        var custom = _settings.Settings.ClipboardTransformers
            .Where(t => string.IsNullOrEmpty(query) || t.Key.Contains(query, StringComparison.OrdinalIgnoreCase))
            .Select(t => new LauncherItem(t.Key, t.Description ?? t.Type, Data: t, Symbol: "\uE77F"));
        // Custom rows follow the built-ins and use the transformer type as subtext when no
        // description is set.
        items.AddRange(custom);

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public async Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is not ClipboardTransformer transformer) return;

        string? input = null;
        // The clipboard is read through the dispatcher so WPF clipboard access runs on the UI
        // thread; a clipboard without text ends the action here.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
            input = System.Windows.Clipboard.ContainsText()
                ? System.Windows.Clipboard.GetText()
                : null);

        if (input == null) return;

        var result = await TransformAsync(transformer, input, ct);
        if (result == null) return;

        System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.Clipboard.SetText(result));

        // 이전 창으로 포커스를 전환한 뒤 Ctrl+V — Alt+Tab/팔레트 토글로 포커스가 바뀌어도 귀속되도록
        var prevHwnd = WindowTracker.PreviousWindow;
        // Focus goes back to the window tracked as previous. The delay gives that window time to
        // become active before the keystroke is sent; "^v" is Ctrl+V in SendKeys notation.
        if (prevHwnd != IntPtr.Zero) SetForegroundWindow(prevHwnd);
        await Task.Delay(120, ct);
        SendKeys.SendWait("^v");

        LogService.Info($"클립보드 변환: '{transformer.Key}' 적용");
    }

    private static async Task<string?> TransformAsync(ClipboardTransformer t, string input, CancellationToken ct)
    {
        try
        {
            // A regex transformer needs both Pattern and Replace, and a script needs Command. One
            // that lacks them, like any other type, falls to ExecuteBuiltin by key, which returns
            // null for keys it does not know. The regex timeout defaults to 5000 ms when Timeout
            // is zero or negative.
            return t.Type switch
            {
                "regex" when t.Pattern != null && t.Replace != null =>
                    Regex.Replace(input, t.Pattern, t.Replace,
                        RegexOptions.None,
                        TimeSpan.FromMilliseconds(t.Timeout > 0 ? t.Timeout : 5000)),

                "script" when t.Command != null =>
                    await RunScriptAsync(t.Command, input, t.Timeout, ct),

                _ => ExecuteBuiltin(t.Key, input),
            };
        }
        catch (Exception ex)
        {
            // Any failure, including a regex timeout or invalid Base64 input, is logged and
            // becomes null, so nothing is pasted.
            LogService.Error($"변환 실패 ({t.Key}): {ex.Message}");
            return null;
        }
    }

    private static async Task<string> RunScriptAsync(string command, string input, int timeoutMs, CancellationToken ct)
    {
        // The linked source cancels when the caller cancels or when the transformer's timeout
        // passes; the output read observes it and the process is ended when it fires.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeoutMs > 0 ? timeoutMs : 5000);

        // The command is split at the first space, so "python fmt.py -x" runs "python" with the
        // arguments "fmt.py -x".
        var parts = command.Split(' ', 2);
        var psi = new System.Diagnostics.ProcessStartInfo(parts[0])
        {
            Arguments = parts.Length > 1 ? parts[1] : "",
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardInputEncoding = Encoding.UTF8,
            StandardOutputEncoding = Encoding.UTF8,
        };

        using var proc = System.Diagnostics.Process.Start(psi)!;
        using var reg = cts.Token.Register(() => { try { proc.Kill(true); } catch { } });
        var outputTask = proc.StandardOutput.ReadToEndAsync(cts.Token);
        await proc.StandardInput.WriteAsync(input);
        // Closing standard input marks the end of input, so a command that reads until EOF can
        // finish and write its output.
        proc.StandardInput.Close();

        return await outputTask;
    }

    internal static string? ExecuteBuiltin(string key, string input)
    {
        // Keys must match those in GetBuiltinTransformers. "$lines" splits on line feeds and trims
        // each line, which also strips carriage returns, then drops empty lines and rejoins with
        // the platform newline.
        return key switch
        {
            "$json" => FormatJson(input),
            "$upper" => input.ToUpperInvariant(),
            "$lower" => input.ToLowerInvariant(),
            "$ts"    => TryParseTimestamp(input),
            "$epoch" => TryParseDate(input),
            "$urle"  => Uri.EscapeDataString(input),
            "$urld"  => Uri.UnescapeDataString(input),
            "$b64e"  => Convert.ToBase64String(Encoding.UTF8.GetBytes(input)),
            "$b64d"  => Encoding.UTF8.GetString(Convert.FromBase64String(input)),
            "$md"    => StripMarkdown(input),
            "$trim"  => input.Trim(),
            "$lines" => string.Join(Environment.NewLine, input.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0)),
            _ => null,
        };
    }

    private static string? FormatJson(string input)
    {
        try
        {
            // If parsing fails the input is returned unchanged, so the original text is still
            // pasted.
            using var doc = JsonDocument.Parse(input);
            return JsonSerializer.Serialize(doc, new JsonSerializerOptions { WriteIndented = true });
        }
        catch { return input; } // 파싱 실패 시 수정하지 않음
    }

    private static string? TryParseTimestamp(string input)
    {
        // The text must be a whole number of seconds since the Unix epoch and is shown in local
        // time; any other text gives null and nothing is pasted.
        if (long.TryParse(input.Trim(), out var ts))
        {
            var dt = DateTimeOffset.FromUnixTimeSeconds(ts).LocalDateTime;
            return dt.ToString("yyyy-MM-dd HH:mm:ss");
        }
        return null; // 타임스탬프가 아닌 경우 수정하지 않음
    }

    private static string? TryParseDate(string input)
    {
        // The text is parsed with the current culture, and a date without an offset is taken as
        // local time before it is converted to seconds.
        if (DateTime.TryParse(input.Trim(), out var dt))
            return new DateTimeOffset(dt).ToUnixTimeSeconds().ToString();
        return null;
    }

    /// <summary>
    /// Bold and italic markers keep their inner text through groups 2 and 4, inline code keeps
    /// group 5 and heading hashes are removed, so "## **Hi** `x`" becomes "Hi x".
    /// </summary>
    private static string StripMarkdown(string input)
        => Regex.Replace(input, @"(\*\*|__)(.*?)\1|(\*|_)(.*?)\3|`(.+?)`|#{1,6}\s*", "$2$4$5");

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    private readonly SettingsService _settings;

    /// <summary>
    /// A new list is built on every call; the Type "builtin" sends each entry through the default
    /// arm of TransformAsync to ExecuteBuiltin.
    /// </summary>
    private static IEnumerable<ClipboardTransformer> GetBuiltinTransformers() =>
    [
        new() { Key = "$json",  Type = "builtin", Description = "JSON 포맷팅 (들여쓰기 적용)" },
        new() { Key = "$upper", Type = "builtin", Description = "대문자 변환" },
        new() { Key = "$lower", Type = "builtin", Description = "소문자 변환" },
        new() { Key = "$ts",    Type = "builtin", Description = "유닉스 타임스탬프 → 날짜 문자열" },
        new() { Key = "$epoch", Type = "builtin", Description = "날짜 문자열 → 유닉스 타임스탬프" },
        new() { Key = "$urle",  Type = "builtin", Description = "URL 인코딩" },
        new() { Key = "$urld",  Type = "builtin", Description = "URL 디코딩" },
        new() { Key = "$b64e",  Type = "builtin", Description = "Base64 인코딩" },
        new() { Key = "$b64d",  Type = "builtin", Description = "Base64 디코딩" },
        new() { Key = "$md",    Type = "builtin", Description = "마크다운 문법 제거" },
        new() { Key = "$trim",  Type = "builtin", Description = "앞뒤 공백 제거" },
        new() { Key = "$lines", Type = "builtin", Description = "빈 줄 제거 및 각 줄 공백 정리" },
    ];
}
