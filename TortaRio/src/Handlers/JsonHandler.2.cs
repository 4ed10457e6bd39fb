/*
 * Validates JSON typed after the prefix or taken from the clipboard, and offers it reformatted.
 * GetItemsAsync picks the source and mode, and BuildItems parses once into pretty and compact
 * forms. ExecuteAsync copies the chosen item's text to the clipboard.
 */
using System.Linq;
using System.Text.Json;
using System.Windows;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// JSON 검증/포맷 핸들러 — clipboard 또는 인라인 텍스트 검증 및 정렬.
///
/// 사용 예:
///   json                  → 클립보드 내용 검증 + pretty-print 항목
///   json format           → 클립보드 내용 검증 + pretty-print 항목
///   json min              → 클립보드 내용 한 줄 압축 (minify)
///   json {"a":1}          → 인라인 JSON 검증 + pretty-print 항목
/// </summary>
public class JsonHandler : IActionHandler
{
    public string? Prefix => "json";

    public PluginMetadata Metadata => new(
        Name: "JsonFormatter",
        Description: "JSON 검증/포맷 — json 뒤에 내용 또는 명령 입력",
        Version: "1.0",
        Author: "AX");

    private static readonly JsonSerializerOptions _prettyOpts = new() { WriteIndented = true };
    private static readonly JsonSerializerOptions _compactOpts = new() { WriteIndented = false };

    /// <summary>
    /// A bare command (format, minify, min) or empty input reads the clipboard, and any other text
    /// is parsed as inline JSON. Clipboard errors are swallowed and treated as an empty clipboard.
    /// </summary>
    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var content = query.Trim();

        // 명령 파싱: format / min 또는 인라인 JSON
        var isMinify = false;

        if (content.Equals("format", StringComparison.OrdinalIgnoreCase)
            || content.Equals("minify", StringComparison.OrdinalIgnoreCase)
            || content.Equals("min", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(content))
        {
            // 명령만 입력 — 클립보드에서 읽기
            var clip = "";
            try { clip = Clipboard.GetText(); } catch { }
            if (string.IsNullOrWhiteSpace(clip))
                return Task.FromResult<IEnumerable<LauncherItem>>(new[]
                {
                    new LauncherItem("클립보드가 비어 있습니다",
                        "클립보드에 JSON 텍스트를 복사한 뒤 실행하세요",
                        Icon: "\uE77F")
                });

            // True for "min" and "minify", false for "format" and empty input.
            isMinify = content.StartsWith("min", StringComparison.OrdinalIgnoreCase);
            content = clip;
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(BuildItems(content, isMinify));
    }

    /// <summary>
    /// Comments and trailing commas are accepted on input but vanish from both outputs, since the
    /// parsed root is re-serialized. Three items come back: the first carries the text of the
    /// requested mode, and the others always carry the pretty and compact forms. Invalid JSON
    /// yields one error item.
    /// </summary>
    private static IEnumerable<LauncherItem> BuildItems(string input, bool isMinify)
    {
        try
        {
            using var doc = JsonDocument.Parse(input, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            var root = doc.RootElement;

            var pretty = JsonSerializer.Serialize(root, _prettyOpts);
            var compact = JsonSerializer.Serialize(root, _compactOpts);
            var kind = root.ValueKind switch
            {
                JsonValueKind.Object => $"Object ({root.EnumerateObject().Count()}개 키)",
                JsonValueKind.Array  => $"Array ({root.GetArrayLength()}개 항목)",
                _                   => root.ValueKind.ToString(),
            };

            var resultText = isMinify ? compact : pretty;
            var label      = isMinify ? "미니파이" : "포맷";
            // A string over 100 characters keeps its first 97 plus an ellipsis, so 150 characters
            // become 98.
            var preview    = compact.Length > 100 ? compact[..97] + "…" : compact;

            return new[]
            {
                new LauncherItem($"✅ 유효한 JSON — {kind}",
                    $"{preview}  ·  Enter로 {label} 결과 클립보드 복사",
                    Data: resultText, Icon: "\uE930"),
                new LauncherItem("포맷 (Pretty Print) 복사",
                    $"{pretty.Length}자  ·  들여쓰기 2스페이스",
                    Data: pretty, Icon: "\uE8A4"),
                new LauncherItem("미니파이 (Minify) 복사",
                    $"{compact.Length}자  ·  공백 제거",
                    Data: compact, Icon: "\uE8C6"),
            };
        }
        catch (JsonException ex)
        {
            var msg = ex.Message.Length > 100 ? ex.Message[..97] + "…" : ex.Message;
            return new[]
            {
                new LauncherItem($"❌ JSON 오류",
                    msg, Icon: "\uEA39"),
            };
        }
    }

    /// <summary>
    /// Only items whose Data is a string copy anything, so the error and empty-clipboard items do
    /// nothing. Clipboard failures are ignored.
    /// </summary>
    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is string text)
        {
            try { Clipboard.SetText(text); } catch { }
        }
        return Task.CompletedTask;
    }
}
