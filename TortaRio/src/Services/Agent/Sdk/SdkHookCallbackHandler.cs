/*
 * Sends hook notifications and tool-permission requests to the host through a supplied send
 * function. A permission request stores a pending completion source under a fresh id and sends a
 * CanUseTool message with that id. It then waits until HandlePermissionResponse completes it with
 * the host's answer, or until cancellation or a 30-second timeout resolves it as denied.
 */
namespace TortaRio.Services.Agent.Sdk;

/// <summary>
/// SDK 모드에서 Hook 이벤트 시 호스트에게 콜백을 전송하는 핸들러.
/// PreToolUse, PostToolUse 등의 hook 이벤트가 발생하면 JSON 메시지로
/// 호스트에 알리고, 도구 사용 허가 요청에는 호스트 응답을 대기합니다.
/// </summary>
public class SdkHookCallbackHandler
{
    private readonly Func<SdkMessage, Task> _sendMessage;
    /// <summary>
    /// Every access takes a lock on this dictionary, so storing, looking up and removing a pending
    /// request cannot race each other.
    /// </summary>
    private readonly Dictionary<string, TaskCompletionSource<bool>> _pendingPermissions = new();
    private readonly HashSet<string> _registeredEvents;

    /// <summary>
    /// Hook 콜백 핸들러를 생성합니다.
    /// </summary>
    /// <param name="sendMessage">호스트에게 메시지를 보내는 함수.</param>
    /// <param name="registeredEvents">등록된 hook 이벤트 이름 목록.</param>
    public SdkHookCallbackHandler(
        Func<SdkMessage, Task> sendMessage,
        IEnumerable<string>? registeredEvents = null)
    {
        _sendMessage = sendMessage;
        // A null list leaves the set empty, so IsRegistered returns false for every event until a
        // name or "*" is present.
        _registeredEvents = registeredEvents != null
            ? new HashSet<string>(registeredEvents, StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>이벤트가 등록되었는지 확인합니다.</summary>
    public bool IsRegistered(string eventName) => _registeredEvents.Contains(eventName) || _registeredEvents.Contains("*");

    /// <summary>PreToolUse 이벤트: 호스트에게 허가 요청. true=허가, false=차단.</summary>
    public async Task<bool> RequestToolPermissionAsync(string toolName, string? filePath, object? input, CancellationToken ct = default)
    {
        // Eight hex characters from a dashless GUID; the host has to echo this id back in its
        // response.
        var requestId = Guid.NewGuid().ToString("N")[..8];
        var tcs = new TaskCompletionSource<bool>();
        // Cancelling the caller's token resolves the request as denied rather than throwing.
        using var ctRegistration = ct.Register(() => tcs.TrySetResult(false));

        lock (_pendingPermissions)
        {
            _pendingPermissions[requestId] = tcs;
        }

        try
        {
            await _sendMessage(new SdkMessage
            {
                Type = SdkMessageType.CanUseTool,
                RequestId = requestId,
                Data = new SdkCanUseToolData
                {
                    ToolName = toolName,
                    FilePath = filePath,
                    Input = input,
                },
            });

            // 30초 타임아웃
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
            // The first of three outcomes decides the result: the host's answer, caller
            // cancellation, or the 30-second timeout. TrySetResult turns later attempts into
            // no-ops.
            linked.Token.Register(() => tcs.TrySetResult(false));

            return await tcs.Task;
        }
        finally
        {
            // Removed on every exit path, so a late response for this id is ignored.
            lock (_pendingPermissions) _pendingPermissions.Remove(requestId);
        }
    }

    /// <summary>호스트의 can_use_tool_response를 처리합니다.</summary>
    public void HandlePermissionResponse(string requestId, bool allowed)
    {
        TaskCompletionSource<bool>? tcs;
        lock (_pendingPermissions)
        {
            // Unknown or already-finished ids are ignored silently.
            if (!_pendingPermissions.TryGetValue(requestId, out tcs)) return;
        }
        // Completed outside the lock, so a continuation that runs inline does not run while the
        // lock is held.
        tcs.TrySetResult(allowed);
    }

    /// <summary>Hook 이벤트를 호스트에 전송합니다 (알림 전용, 응답 불필요).</summary>
    public async Task NotifyHookEventAsync(string eventKind, string? toolName, string? summary)
    {
        // Kinds that are not registered are dropped unless "*" was registered.
        if (!IsRegistered(eventKind)) return;
        await _sendMessage(new SdkMessage
        {
            Type = SdkMessageType.HookEvent,
            Data = new
            {
                Kind = eventKind,
                ToolName = toolName,
                Summary = summary,
            },
        });
    }
}
