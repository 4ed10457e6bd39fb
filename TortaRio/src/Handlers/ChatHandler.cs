/*
 * Handles the "!" prefix. GetItemsAsync offers rows that open the chat window, resume a recent
 * stored conversation, start a new one or ask the typed question, and encodes the chosen action as
 * a string in each row's Data. ExecuteAsync decodes that string on the UI thread and drives a
 * single ChatWindow. EnsureChatWindow creates that window on demand and drops it once it closes.
 * Both entry points do nothing when AI is switched off in settings.
 */
using System.Windows;
using TortaRio.SDK;
using TortaRio.Services;
using TortaRio.Views;

namespace TortaRio.Handlers;

/// <summary>
/// "!" 프리픽스 핸들러.
/// 런처에서 "! 질문" 입력 시 질문을 AI 채팅창으로 전달합니다.
/// </summary>
public class ChatHandler : IActionHandler
{
    public string Prefix => "!";
    public PluginMetadata Metadata => new("ax.agent", "AX Agent", "1.0", "AX Agent — AI 어시스턴트");

    private readonly SettingsService _settings;
    private readonly object _windowLock = new();
    private ChatWindow? _chatWindow;

    private const bool DEPLOY_STUB = false;

    private static App? CurrentApp => System.Windows.Application.Current as App;

    public ChatHandler(SettingsService settings)
    {
        _settings = settings;
    }

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(
        string query, CancellationToken ct)
    {
        // Only an explicit false disables the handler; if the app or its settings are unavailable,
        // the null result does not equal false and items are still listed.
        if (CurrentApp?.SettingsService?.Settings?.AiEnabled == false)
            return Task.FromResult<IEnumerable<LauncherItem>>(Array.Empty<LauncherItem>());

        var items = new List<LauncherItem>();

        var trimmed = query.Trim();

        if (string.IsNullOrEmpty(trimmed))
        {
            // 대화 열기 항목
            items.Add(new LauncherItem(
                "AX Agent 대화하기",
                "AI 비서와 대화를 시작합니다",
                Data: "open_chat",
                Symbol: "\uE8BD"));

            // 최근 대화 표시
            try
            {
                var storage = new ChatStorageService();
                var all     = storage.LoadAllMeta();
                // At most five conversations are listed, in the order LoadAllMeta returns them.
                var recent  = all.Take(5);
                foreach (var conv in recent)
                {
                    var catSymbol = Models.ChatCategory.GetSymbol(conv.Category);
                    var timeAgo   = FormatTimeAgo(conv.UpdatedAt);
                    items.Add(new LauncherItem(
                        conv.Title,
                        $"{timeAgo} · 메시지 {conv.Messages.Count}개",
                        Data: $"resume:{conv.Id}",
                        Symbol: catSymbol));
                }
                // The new-chat row appears only when at least one conversation is stored; a
                // failure while loading leaves just the open row.
                if (all.Any())
                    items.Add(new LauncherItem("새 대화 시작", "이전 대화와 별개의 새 대화를 시작합니다", Data: "new_chat", Symbol: "\uE710"));
            }
            catch (Exception) { /* 최근 대화 로드 실패 — 무시 */ }
        }
        else
        {
            // Questions longer than 40 characters are cut to 40 plus an ellipsis in the title,
            // while Data keeps the full question after the "ask:" prefix.
            items.Add(new LauncherItem(
                $"AI에게 물어보기: {(trimmed.Length > 40 ? trimmed[..40] + "…" : trimmed)}",
                "Enter를 누르면 AX Agent이 열리고 질문이 전송됩니다",
                Data: $"ask:{trimmed}",
                Symbol: "\uE8BD"));

            items.Add(new LauncherItem(
                "AX Agent 대화하기",
                "질문 없이 Agent 창만 엽니다",
                Data: "open_chat",
                Symbol: "\uE8BD"));
        }
        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (CurrentApp?.SettingsService?.Settings?.AiEnabled == false)
            return Task.CompletedTask;

        // A row without string data falls back to just opening the window.
        var data = item.Data as string ?? "open_chat";

        // The window is created and shown through the dispatcher so the WPF work runs on the UI
        // thread; Invoke blocks until the lambda finishes.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            EnsureChatWindow();

            if (data.StartsWith("ask:"))
            {
                // The slices drop the action prefix: "ask:" has four characters and "resume:" has
                // seven, so "resume:abc" yields the id "abc".
                var question = data[4..];
                _chatWindow!.Show();
                _chatWindow.Activate();
                _chatWindow.SendInitialMessage(question);
            }
            else if (data.StartsWith("resume:"))
            {
                var convId = data[7..];
                _chatWindow!.Show();
                _chatWindow.Activate();
                _chatWindow.ResumeConversation(convId);
            }
            else if (data == "new_chat")
            {
                _chatWindow!.Show();
                _chatWindow.Activate();
                _chatWindow.StartNewAndFocus();
            }
            else
            {
                _chatWindow!.Show();
                _chatWindow.Activate();
            }
        });

        return Task.CompletedTask;
    }

    private void EnsureChatWindow()
    {
        lock (_windowLock)
        {
            // A missing window, or one whose IsLoaded is false, is replaced. The Closed handler
            // clears the field under the same lock, so the next call builds a new window and never
            // reuses a closed one.
            if (_chatWindow == null || !_chatWindow.IsLoaded)
            {
                _chatWindow = new ChatWindow(_settings);
                _chatWindow.Closed += (_, _) =>
                {
                    lock (_windowLock)
                    {
                        _chatWindow = null;
                    }
                };
            }
        }
    }

    private static string FormatTimeAgo(DateTime dt)
    {
        var diff = DateTime.Now - dt;
        // A timestamp in the future gives a negative difference and also reads as just now. Ninety
        // minutes gives "1시간 전", and anything from seven days on shows the date.
        if (diff.TotalMinutes < 1)  return "방금 전";
        if (diff.TotalHours   < 1)  return $"{(int)diff.TotalMinutes}분 전";
        if (diff.TotalDays   < 1)   return $"{(int)diff.TotalHours}시간 전";
        if (diff.TotalDays   < 7)   return $"{(int)diff.TotalDays}일 전";
        return dt.ToString("yyyy-MM-dd");
    }
}
