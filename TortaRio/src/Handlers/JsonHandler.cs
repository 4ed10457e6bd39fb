/*
 * Validates and reformats JSON that is either typed after the prefix or taken from the clipboard.
 * GetItemsAsync chooses the source and the mode. BuildItems parses the text once and offers the
 * indented and compact forms as items to copy. ExecuteAsync puts the chosen text on the clipboard.
 */
using System.Text.Json;
using TortaRio.SDK;
using TortaRio.Services;
namespace TortaRio.Handlers;
public class JsonHandler : IActionHandler
{
    public string Prefix => "json";
    public PluginMetadata Metadata => new("JsonFormatter", "JSON 검증/포맷 — json 뒤에 내용 또는 명령 입력", "1.0", "AX");
    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var input = query.Trim();
        // Any text other than the words format, minify or min is treated as the JSON itself and
        // shown in pretty mode. Empty input and those three words fall through to the clipboard.
        if (!string.IsNullOrWhiteSpace(input) &&
            !input.Equals("format",   StringComparison.OrdinalIgnoreCase) &&
            !input.Equals("minify",   StringComparison.OrdinalIgnoreCase) && !input.Equals("min",      StringComparison.OrdinalIgnoreCase))
            return Task.FromResult(BuildItems(input, isMinify: false));
        var clip = "";
        try { clip = System.Windows.Clipboard.GetText(); } catch (Exception) { }
        if (string.IsNullOrWhiteSpace(clip))return Task.FromResult<IEnumerable<LauncherItem>>(new[] {new LauncherItem("클립보드가 비어 있습니다","클립보드에 JSON 텍스트를 복사한 뒤 실행하세요",null,null,null,"\uE77F")});
        // Only empty input, format, minify or min get here. So minify and min pick compact output,
        // and the others pick indented output.
        return Task.FromResult(BuildItems(clip, isMinify: input.StartsWith("min", StringComparison.OrdinalIgnoreCase)));
    }
    private static readonly JsonSerializerOptions _prettyOpts  = new() { WriteIndented = true };
    private static readonly JsonSerializerOptions _compactOpts = new() { WriteIndented = false };
    private static IEnumerable<LauncherItem> BuildItems(string input, bool isMinify)
    {
        try
        {
            // Comments and trailing commas are accepted on input. Because the output is
            // re-serialized from the parsed tree, neither one survives in the copies.
            using var doc = JsonDocument.Parse(input, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            var pretty  = JsonSerializer.Serialize(doc.RootElement, _prettyOpts);
            var compact = JsonSerializer.Serialize(doc.RootElement, _compactOpts);
            var typeHint = doc.RootElement.ValueKind switch
            {
                JsonValueKind.Object => $"Object ({doc.RootElement.EnumerateObject().Count()}개 키)",
                JsonValueKind.Array  => $"Array ({doc.RootElement.GetArrayLength()}개 항목)",
                _                    => doc.RootElement.ValueKind.ToString(),
            };
            var output      = isMinify ? compact : pretty;
            var actionLabel = isMinify ? "미니파이" : "포맷";
            // A preview longer than 100 characters keeps the first 97 plus an ellipsis, so a
            // 150-character document shows 98 characters.
            var preview     = compact.Length > 100 ? compact[..97] + "…" : compact;
            // The first item copies the output of the requested mode; the other two copy the
            // pretty and compact forms whatever the mode.
            return new[]
            {
                new LauncherItem(
                    $"✅ 유효한 JSON — {typeHint}",$"{preview}  ·  Enter로 {actionLabel} 결과 클립보드 복사",null,output,null,"\uE930"),
new LauncherItem("포맷 (Pretty Print) 복사",
                    $"{pretty.Length}자  ·  들여쓰기 2스페이스",
                    null, pretty, null, "\uE8A4"),
                new LauncherItem("미니파이 (Minify) 복사",
                    $"{compact.Length}자  ·  공백 제거",
                    null, compact, null, "\uE8C6"),
            };
        }
        catch (JsonException ex)
        {
            // A parse error becomes a single item whose message is cut the same way as the
            // preview.
            var msg = ex.Message.Length > 100 ? ex.Message[..97] + "…" : ex.Message;
            return new[] { new LauncherItem("❌ JSON 오류", msg,null, null, null, "\uEA39") };
        }
    }
    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is string text)
            try { System.Windows.Clipboard.SetText(text); } catch (Exception) { NotificationService.Notify("JSON", "클립보드에 복사하지 못했습니다."); }
        return Task.CompletedTask;
    }
}
