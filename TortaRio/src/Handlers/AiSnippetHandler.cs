/*
 * The "ai " prefix: AI snippets. "ai <keyword> <text>" finds the prompt templates of the settings
 * whose keyword or name contains the keyword; Enter fills the text into the chosen template, asks
 * the LLM through SnippetTemplateService and copies the answer to the clipboard. With AI off
 * (AiEnabled false) it offers and runs nothing, as ChatHandler does.
 */
using TortaRio.Models;
using TortaRio.Services;

namespace TortaRio.Handlers;

public class AiSnippetHandler : IActionHandler
{
    private readonly SettingsService _settings;
    private readonly SnippetTemplateService _templates;

    public AiSnippetHandler(SettingsService settings, SnippetTemplateService templates)
    {
        _settings = settings;
        _templates = templates;
    }

    public string Prefix => "ai ";

    public PluginMetadata Metadata => new("AiSnippet", "AI 스니펫", "1.0", "AX", "템플릿 저장 + LLM 변수 추출");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        if (!_settings.Settings.AiEnabled)
            return Task.FromResult<IEnumerable<LauncherItem>>(Array.Empty<LauncherItem>());
        var parts = query.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var keyword = parts.Length > 0 ? parts[0] : "";
        var argument = parts.Length > 1 ? parts[1] : "";
        var items = _templates.Search(keyword)
            .Select(t => new LauncherItem($"{t.Name}  ({t.Keyword})",
                argument.Length > 0 ? $"Enter: '{argument}'(으)로 생성 후 클립보드 복사" : "ai <키워드> <내용> 형식으로 입력",
                null, (t, argument), null, "\uE8BD"))
            .ToList();
        if (items.Count == 0)
            items.Add(new LauncherItem($"'{keyword}' AI 스니펫 템플릿이 없습니다", "설정에서 AI 스니펫 템플릿을 추가하세요", null, null, null, "\uE946"));
        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public async Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (!_settings.Settings.AiEnabled || item.Data is not (AiSnippetTemplate template, string argument)) return;
        try
        {
            var result = await _templates.GenerateAsync(template, argument, ct);
            System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.Clipboard.SetText(result));
            NotificationService.Notify("AI 스니펫", $"'{template.Name}' 결과를 클립보드에 복사했습니다.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LogService.Error($"AI 스니펫 생성 실패: {ex.Message}");
            NotificationService.Notify("AI 스니펫", $"생성 실패: {ex.Message}");
        }
    }
}
