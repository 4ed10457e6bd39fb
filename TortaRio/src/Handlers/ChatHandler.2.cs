/*
 * Supplies the "!" launcher entries for the AI agent and carries out the chosen entry on a single
 * shared chat window. GetItemsAsync encodes each choice in the item's Data string ("open_chat",
 * "new_chat", "ask:…", "resume:…"), and ExecuteAsync parses that string to decide what the window
 * does. Both methods return nothing when the app's settings have AiEnabled set to false.
 */
using TortaRio.Models;
using TortaRio.SDK;
using TortaRio.Services;
using TortaRio.Views;

namespace TortaRio.Handlers;

/// <summary>
/// AX Agent 핸들러 (플러그인).
/// - AI 채팅
/// - 최근 대화 기록에서 이전 대화 이어하기
/// 프리픽스: "!"
/// </summary>
public class ChatHandler : IActionHandler
{
    private const bool DEPLOY_STUB = false;

    public string Prefix => "!";
    public PluginMetadata Metadata => new("ax.agent", "AX Agent", "1.0", "AX Agent — AI 어시스턴트");

    /// <summary>
    /// Handed to every ChatWindow this handler creates.
    /// </summary>
    private readonly SettingsService _settings;
    /// <summary>
    /// Guards _chatWindow, which is replaced both in EnsureChatWindow and in the window's Closed
    /// handler.
    /// </summary>
    private readonly object _windowLock = new();
    private ChatWindow? _chatWindow;

    public ChatHandler(SettingsService settings) { _settings = settings; }

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // AI 기능 전체 Kill Switch — AiEnabled=false 시 Agent 항목 비표시
        if (System.Windows.Application.Current is App _apphb && _apphb?.SettingsService?.Settings is { AiEnabled: false })
            return Task.FromResult<IEnumerable<LauncherItem>>(Array.Empty<LauncherItem>());

        var items = new List<LauncherItem>();
        var trimmed = query.Trim();

        // An empty query lists the agent entry and recent conversations. A non-empty query offers
        // "ask" with the full trimmed text in Data, even when the title cuts it to 40 characters.
        if (string.IsNullOrEmpty(trimmed))
        {
            // Agent 창 열기
            items.Add(new LauncherItem(
                "AX Agent 대화하기",
                "AI 비서와 대화를 시작합니다",
                Symbol: "\uE8BD",
                Data: "open_chat"));

            // 최근 대화 직접 이어하기 — 메타데이터만 빠르게 읽어 전체 역직렬화 방지
            try
            {
                var store = new ChatStorageService();
                var convs = store.LoadAllMeta();
                // Takes only the first five conversations in the order LoadAllMeta returns them.
                foreach (var conv in convs.Take(5))
                {
                    var ago = FormatTimeAgo(conv.UpdatedAt);
                    var preview = $"{ago} · 메시지 {conv.Messages.Count}개";
                    var sym = ChatCategory.GetSymbol(conv.Category);
                    items.Add(new LauncherItem(
                        conv.Title,
                        preview,
                        Symbol: sym,
                        Data: $"resume:{conv.Id}"));
                }

                // "새 대화 시작" appears only when at least one stored conversation exists; if loading
                // throws, only the agent entry is shown.
                if (convs.Any())
                    items.Add(new LauncherItem(
                        "새 대화 시작",
                        "이전 대화와 별개의 새 대화를 시작합니다",
                        Symbol: "\uE710",
                        Data: "new_chat"));
            }
            catch
            {
            }
        }
        else
        {
            // AI에게 바로 질문
            items.Add(new LauncherItem(
                $"AI에게 물어보기: {(trimmed.Length > 40 ? trimmed[..40] + "…" : trimmed)}",
                "Enter를 누르면 AX Agent이 열리고 질문이 전송됩니다",
                Symbol: "\uE8BD",
                Data: $"ask:{trimmed}"));
            items.Add(new LauncherItem(
                "AX Agent 대화하기",
                "질문 없이 Agent 창만 엽니다",
                Symbol: "\uE8BD",
                Data: "open_chat"));
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // AI 기능 전체 Kill Switch — AiEnabled=false 시 실행 차단
        if (System.Windows.Application.Current is App _apphe && _apphe?.SettingsService?.Settings is { AiEnabled: false })
            return Task.CompletedTask;
        // An item without a string Data falls through to the plain open-window branch.
        var data = item.Data as string ?? "open_chat";
        // The window is created and shown inside Dispatcher.Invoke because WPF windows must be
        // touched on the UI thread.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            EnsureChatWindow();

            // The prefix is cut off to get the payload, so "resume:abc" passes the id "abc".
            if (data.StartsWith("ask:"))
            {
                // 먼저 창을 화면에 표시하고 활성화한 뒤 질문 전송
                var question = data["ask:".Length..];
                _chatWindow.Show();
                _chatWindow.Activate();
                _chatWindow.SendInitialMessage(question);
            }
            else if (data.StartsWith("resume:"))
            {
                var convId = data["resume:".Length..];
                _chatWindow.Show();
                _chatWindow.Activate();
                _chatWindow.ResumeConversation(convId);
            }
            else if (data == "new_chat")
            {
                _chatWindow.Show();
                _chatWindow.Activate();
                _chatWindow.StartNewAndFocus();
            }
            else
            {
                _chatWindow.Show();
                _chatWindow.Activate();
            }
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds a new window when none exists or the current one is no longer loaded. The Closed
    /// handler clears the field so the next call starts fresh.
    /// </summary>
    private void EnsureChatWindow()
    {
        lock (_windowLock)
        {
            if (_chatWindow == null || !_chatWindow.IsLoaded)
            {
                _chatWindow = new ChatWindow(_settings);
                _chatWindow.Closed += (_, _) => { lock (_windowLock) { _chatWindow = null; } };
            }
        }
    }

    /// <summary>
    /// For example, 90 minutes ago gives TotalHours 1.5, so the result is "1시간 전". A timestamp in
    /// the future gives a negative difference, which returns "방금 전".
    /// </summary>
    private static string FormatTimeAgo(DateTime dt)
    {
        var diff = DateTime.Now - dt;
        if (diff.TotalMinutes < 1) return "방금 전";
        if (diff.TotalHours < 1) return $"{(int)diff.TotalMinutes}분 전";
        if (diff.TotalDays < 1) return $"{(int)diff.TotalHours}시간 전";
        if (diff.TotalDays < 7) return $"{(int)diff.TotalDays}일 전";
        return dt.ToString("yyyy-MM-dd");
    }
}
