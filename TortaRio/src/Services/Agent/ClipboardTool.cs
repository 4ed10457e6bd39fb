/*
 * Lets the agent read, write and query the text on the WPF clipboard. ExecuteAsync marshals every
 * action onto the application's dispatcher thread with a synchronous Invoke, captures the result
 * in a local variable, and returns it as an already completed task. Reads longer than 10,000
 * characters are truncated before they are returned.
 */
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>
/// Windows 클립보드 읽기/쓰기 도구.
/// 텍스트 기반 클립보드 조작을 지원합니다.
/// </summary>
public class ClipboardTool : IAgentTool
{
    public string Name => "clipboard_tool";

    public string Description =>
        "Read or write the Windows clipboard. Actions: " +
        "'read' — get current clipboard text content; " +
        "'write' — set clipboard text content; " +
        "'has_text' — check if clipboard contains text; " +
        "'has_image' — check if clipboard contains an image.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["action"] = new ToolProperty
            {
                Type = "string",
                Description = "Action to perform",
                Enum = new() { "read", "write", "has_text", "has_image" }
            },
            ["text"] = new ToolProperty
            {
                Type = "string",
                Description = "Text to write to clipboard (required for 'write' action)"
            }
        },
        Required = ["action"]
    };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        // GetProperty is used instead of TryGetProperty, and this call comes before the try block.
        var action = args.GetProperty("action").GetString() ?? "";

        try
        {
            ToolResult? result = null;

            // WPF Clipboard는 STA 스레드 필요
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                result = action switch
                {
                    "read" => ReadClipboard(),
                    "write" => WriteClipboard(args),
                    "has_text" => ToolResult.Ok(
                        System.Windows.Clipboard.ContainsText() ? "true" : "false"),
                    "has_image" => ToolResult.Ok(
                        System.Windows.Clipboard.ContainsImage() ? "true" : "false"),
                    _ => ToolResult.Fail($"Unknown action: {action}")
                };
            });

            // The fallback failure is used only if the lambda did not assign a result.
            return Task.FromResult(result ?? ToolResult.Fail("클립보드 접근 실패"));
        }
        catch (Exception ex)
        {
            // Clipboard errors, such as the clipboard being locked by another process, come back
            // as a failed result rather than as an exception.
            return Task.FromResult(ToolResult.Fail($"클립보드 오류: {ex.Message}"));
        }
    }

    private static ToolResult ReadClipboard()
    {
        if (!System.Windows.Clipboard.ContainsText())
            return ToolResult.Ok("(클립보드에 텍스트가 없습니다)");

        var text = System.Windows.Clipboard.GetText();
        // An empty string is reported with the same message as an empty clipboard.
        if (string.IsNullOrEmpty(text))
            return ToolResult.Ok("(클립보드에 텍스트가 없습니다)");

        // 대용량 텍스트는 잘라서 반환 (LLM 컨텍스트 보호)
        if (text.Length > 10000)
            return ToolResult.Ok(text[..10000] + $"\n\n... (truncated, total {text.Length} chars)");

        return ToolResult.Ok(text);
    }

    private static ToolResult WriteClipboard(JsonElement args)
    {
        if (!args.TryGetProperty("text", out var textEl))
            return ToolResult.Fail("'text' parameter is required for write action");

        // A JSON-null text is written as an empty string, and the reported length counts UTF-16
        // characters.
        var text = textEl.GetString() ?? "";
        System.Windows.Clipboard.SetText(text);
        return ToolResult.Ok($"✓ Clipboard updated ({text.Length} chars)");
    }
}
