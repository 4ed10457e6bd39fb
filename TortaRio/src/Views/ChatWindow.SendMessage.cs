/*
 * Sends a chat turn and renders the assistant's reply in the message panel. It handles either a
 * new user message or, for a conversation that already has a remembered summary, a re-send of the
 * existing history. Both methods follow the same sequence. First they append an empty assistant
 * message under _convLock, add a streaming container and start the cursor, typing and elapsed
 * timers. Then they build the outgoing list from the history minus that placeholder, fill the
 * placeholder from the model or the agent loop, and store the received text in
 * _cachedStreamContent while _displayedLength tracks how much has been shown. A finally block
 * stops the timers and restores the Send/Stop buttons on every outcome, after which the container
 * is finalized, the conversation saved and the tab's conversation id recorded.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TortaRio.Handlers;
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.Services.Agent;
using TortaRio.Themes;
using TortaRio.ViewModels;

namespace TortaRio.Views;

public partial class ChatWindow : Window
{
    /// <summary>
    /// Handles one user turn end to end. The slash chip is hidden before the empty-text and
    /// streaming check, so it is cleared even when the send is refused.
    /// </summary>
    private async Task SendMessage()
    {
        var text = InputBox.Text.Trim();
        // 슬래시 명령어 칩이 있으면 합쳐서 전송 (예: "/code" + " 파일 분석해줘")
        var userContent = _activeSlashCmd != null
            ? $"{_activeSlashCmd} {text}".Trim()
            : text;
        HideSlashChip(false); // 전송 후 칩 제거
        // _isStreaming is set true further down and reset only in the finally block, so this guard
        // stops a second send from overlapping a reply in progress.
        if (string.IsNullOrEmpty(userContent) || _isStreaming) return;

        // 사용자 메시지 전송 → 프롬프트 카드 placeholder 제거
        ClearPromptCardPlaceholder();

        // 슬래시 명령의 시스템 프롬프트 추출
        var (slashSystemPrompt, _) = ParseSlashCommand(userContent);

        // 전송 시점의 탭 기억 (저장 시 사용)
        var originTab = _activeTab;

        // 현재 탭의 대화 가져오기 + Tab 할당
        ChatConversation conv;
        // The conversation is created on first use under the lock and tagged with the current tab.
        // conv captures it so the rest of the method keeps using the same object across the awaits
        // below.
        lock (_convLock)
        {
            if (_currentConversation == null)
                _currentConversation = new ChatConversation { Tab = _activeTab };
            conv = _currentConversation;
        }

        var userMsg = new ChatMessage { Role = "user", Content = userContent };
        lock (_convLock)
        {
            conv.Messages.Add(userMsg);
        }

        // 첫 메시지면 타이틀을 첫 메시지로 설정
        if (conv.Messages.Count(m => m.Role == "user") == 1)
        {
            // Only the first user message sets the title. A 45-character prompt becomes its first
            // 30 characters plus an ellipsis, while a prompt of exactly 30 characters is kept
            // whole.
            conv.Title = userContent.Length > 30
                ? userContent[..30] + "…"
                : userContent;
        }
        UpdateChatTitle();

        // UI 업데이트
        AddMessageBubble("user", userContent);
        InputBox.Text = "";
        EmptyState.Visibility = Visibility.Collapsed;
        UsageStatisticsService.RecordChat(_activeTab);
        ForceScrollToEnd();
        PlayRainbowGlow();

        // From here until the finally block, the window is in streaming mode, with Send hidden and
        // disabled and Stop shown.
        _isStreaming = true;
        BtnSend.IsEnabled = false;
        BtnSend.Visibility = Visibility.Collapsed;
        BtnStop.Visibility = Visibility.Visible;
        // 작업 탭(Cowork/Code)에서는 일시정지 버튼 노출
        if (_activeTab == "Cowork" || _activeTab == "Code")
            BtnPause.Visibility = Visibility.Visible;

        // Held in a field and disposed and cleared in finally. Its token is passed to every model
        // and agent call below.
        _streamCts = new CancellationTokenSource();

        // 빈 AI 메시지 placeholder
        var aiMsg = new ChatMessage { Role = "assistant", Content = "" };
        // The placeholder is the message that every branch and both catch blocks fill in, and it
        // is what gets saved as the reply.
        lock (_convLock)
        {
            conv.Messages.Add(aiMsg);
        }

        // 스트리밍 컨테이너 (AI 아이콘 + 텍스트)
        var streamContainer = CreateStreamingContainer(out var streamText);
        MessagePanel.Children.Add(streamContainer);
        ForceScrollToEnd();

        // 타이핑 인디케이터 + 타이머 시작
        var streamBuilder = new System.Text.StringBuilder();
        // These fields are shared with the timers, so the stream target, the text received so far
        // and the shown length all restart for this reply.
        _activeStreamText = streamText;
        _cachedStreamContent = "";
        _displayedLength = 0;
        _cursorVisible = true;
        _aiIconPulseStopped = false;
        _cursorTimer.Start();
        _typingTimer.Start();
        _streamStartTime = DateTime.UtcNow;
        _elapsedTimer.Start();
        SetStatus("응답 생성 중...", true);

        // Declared outside the try so finally can tell whether a route override was pushed and
        // must be cleared.
        ModelRouteResult? routeResult = null;
        try
        {
            // AI에 전달하는 리스트에서만 마지막 placeholder 제거 (UI에는 유지)
            List<ChatMessage> messages;
            lock (_convLock)
            {
                // SkipLast(1) drops the assistant placeholder, which is last because it was just
                // added. The list is copied under the lock, so inserts below do not touch
                // conv.Messages.
                messages = conv.Messages.SkipLast(1).ToList();
            }

            // /remember로 확립된 요약이 있으면 히스토리 앞에 주입
            if (!string.IsNullOrEmpty(conv.SystemCommand))
            {
                messages.Insert(0, new ChatMessage
                {
                    Role = "system",
                    Content = conv.SystemCommand,
                });
            }

            // 선택한 슬래시 명령의 시스템 프롬프트 주입
            if (!string.IsNullOrEmpty(slashSystemPrompt))
            {
                // Each Insert at index 0 pushes earlier ones back. The final order is the
                // Cowork/Code prompt, then the slash prompt, then the remembered summary, then the
                // history.
                messages.Insert(0, new ChatMessage
                {
                    Role = "system",
                    Content = slashSystemPrompt,
                });
            }

            // 대기 중인 파일 첨부 → user 메시지에 통합
            if (_attachedFiles.Count > 0)
            {
                var fileCtx = BuildFileContextPrompt();
                if (!string.IsNullOrEmpty(fileCtx))
                {
                    // 마지막 user 메시지에 첨부 컨텍스트 추가
                    var lastUserIdx = messages.FindLastIndex(m => m.Role == "user");
                    // The entry is replaced rather than edited because ToList copies references,
                    // so it is the same object as the stored user message. Editing it would write
                    // the file text into the saved history.
                    if (lastUserIdx >= 0)
                        messages[lastUserIdx] = new ChatMessage
                        {
                            Role = "user",
                            Content = messages[lastUserIdx].Content + fileCtx,
                        };
                }

                // 사용자 메시지에도 파일 표시 기록
                userMsg.AttachedFiles = _attachedFiles.ToList();
                // Attachments are consumed by this send, so the next message starts without them.
                _attachedFiles.Clear();
                RefreshAttachedFilesUI();
            }

            // 대기 중인 이미지 첨부 → user 메시지에 포함
            if (_pendingImages.Count > 0)
            {
                userMsg.Images = _pendingImages.ToList();

                // 마지막 user 메시지에 이미지 데이터 연결
                var lastUserIdx = messages.FindLastIndex(m => m.Role == "user");
                if (lastUserIdx >= 0)
                {
                    // This is again a replacement rather than an edit. The Content read here
                    // already includes any file context appended just above.
                    messages[lastUserIdx] = new ChatMessage
                    {
                        Role = "user",
                        Content = messages[lastUserIdx].Content,
                        Images = _pendingImages.ToList(),
                    };
                }

                // 이미지 미리보기 초기화
                _pendingImages.Clear();
                AttachedFilesPanel.Items.Clear();
                // The preview panel is shared with file attachments, so it collapses only when no
                // files remain.
                if (_attachedFiles.Count == 0)
                    AttachedFilesPanel.Visibility = Visibility.Collapsed;
            }

            // 자동 모델 라우터: 사용자 입력 키워드 기반 모델 자동 선택
            if (_settings.Settings.Llm.EnableAutoRouter)
            {
                // A non-null route gives the LLM service a temporary service/model override for
                // this request. The finally block clears it and refreshes the model label.
                routeResult = _router.Route(userContent);
                if (routeResult != null)
                {
                    _llm.PushRouteOverride(routeResult.Service, routeResult.Model);
                    SetStatus($"라우팅: {routeResult.DetectedIntent} → {routeResult.DisplayName}", true);
                }
            }

            // Cowork and Code both run the agent loop and differ only in system prompt, ActiveTab
            // value and notification text. Other tabs use streaming or a single request, depending
            // on settings.
            if (_activeTab == "Cowork")
            {
                // ── Cowork: 에이전트 루프 ──
                OpenWorkflowAnalyzerIfEnabled();
                // Token counters restart for each run. OnAgentEvent is attached only for the
                // duration of the run and removed in the inner finally, so repeated runs do not
                // stack handlers.
                _agentCumulativeInputTokens = 0;
                _agentCumulativeOutputTokens = 0;
                _agentLoop.EventOccurred += OnAgentEvent;

                // 계획 승인/수정/취소 콜백 주입
                _agentLoop.UserDecisionCallback = CreatePlanDecisionCallback();

                try
                {
                    var coworkPrompt = BuildCoworkSystemPrompt();
                    if (!string.IsNullOrEmpty(coworkPrompt))
                    {
                        messages.Insert(0, new ChatMessage
                        {
                            Role = "system",
                            Content = coworkPrompt,
                        });
                    }

                    _agentLoop.ActiveTab = _activeTab;
                    // The agent result arrives as one string. It is appended to the builder and
                    // copied into both the placeholder and the cached display text.
                    var result = await _agentLoop.RunAsync(messages, _streamCts.Token);

                    streamBuilder.Append(result);
                    aiMsg.Content = result;
                    StopAiIconPulse();
                    _cachedStreamContent = result;

                    if (_settings.Settings.Llm.NotifyOnComplete)
                        NotificationService.Notify("AX Cowork Agent", "코워크 작업이 완료되었습니다.");
                }
                finally
                {
                    // Detaching the handler and callback even when the run throws stops the shared
                    // _agentLoop from calling back into a send that has ended.
                    _agentLoop.EventOccurred -= OnAgentEvent;
                    _agentLoop.UserDecisionCallback = null;
                }
            }
            else if (_activeTab == "Code")
            {
                // ── Code: 코드 생성 ──
                OpenWorkflowAnalyzerIfEnabled();
                _agentCumulativeInputTokens = 0;
                _agentCumulativeOutputTokens = 0;
                _agentLoop.EventOccurred += OnAgentEvent;

                // 계획 승인/수정/취소 콜백 주입
                _agentLoop.UserDecisionCallback = CreatePlanDecisionCallback();

                try
                {
                    var codePrompt = BuildCodeSystemPrompt();
                    if (!string.IsNullOrEmpty(codePrompt))
                    {
                        messages.Insert(0, new ChatMessage
                        {
                            Role = "system",
                            Content = codePrompt,
                        });
                    }

                    // Code 탭은 항상 Agent Loop 사용 — 수정 요청에 도구가 반드시 필요
                    _agentLoop.ActiveTab = "Code";
                    // ActiveTab is set to the literal here, which equals _activeTab inside this
                    // branch.
                    var result = await _agentLoop.RunAsync(messages, _streamCts.Token);

                    streamBuilder.Append(result);
                    aiMsg.Content = result;
                    StopAiIconPulse();
                    _cachedStreamContent = result;

                    if (_settings.Settings.Llm.NotifyOnComplete)
                        NotificationService.Notify("AX Code Agent", "코드 작업이 완료되었습니다.");
                }
                finally
                {
                    _agentLoop.EventOccurred -= OnAgentEvent;
                    _agentLoop.UserDecisionCallback = null;
                }
            }
            else if (_settings.Settings.Llm.Streaming)
            {
                // 스트리밍 응답
                await foreach (var chunk in _llm.StreamAsync(messages, _streamCts.Token))
                {
                    streamBuilder.Append(chunk);

                    // 스트리밍 큐에 축적 — 타이핑 인디케이터 틱이 표시함
                    StopAiIconPulse();
                    // Each chunk rebuilds the full text so far, and the typing timer reads that
                    // text from this field.
                    _cachedStreamContent = streamBuilder.ToString();

                    // Awaiting an empty Background-priority dispatch lets rendering and timer
                    // ticks run between chunks, so a fast stream does not freeze the view.
                    await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
                }

                // 최종 전체 텍스트 확정
                _cachedStreamContent = streamBuilder.ToString();
                aiMsg.Content = _cachedStreamContent;

                // 큐 나머지가 다 출력될 때까지 대기 (최대 600ms)
                var deadline = DateTime.UtcNow;
                // Waits for the shown text to catch up, but gives up 600 ms after the time taken
                // just above. If 200 characters are still hidden at that point, the loop exits and
                // the finalize step renders the full content from aiMsg.Content.
                while (_displayedLength < _cachedStreamContent.Length)
                {
                    if ((DateTime.UtcNow - deadline).TotalMilliseconds >= 600) break;
                    await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
                }
            }
            else
            {
                // 비스트리밍 응답
                var result = await _llm.SendAsync(messages, _streamCts.Token);
                // _cachedStreamContent is not updated on this path. The reply reaches the screen
                // through FinalizeStreamingContainer, which receives aiMsg.Content.
                streamBuilder.Append(result);
                aiMsg.Content = result;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation keeps any text that already arrived. Only a reply with no text at all
            // gets the cancelled marker.
            if (streamBuilder.Length == 0)
                streamBuilder.Append("(취소됨)");
            aiMsg.Content = streamBuilder.ToString();
        }
        catch (Exception ex)
        {
            // An error discards any partial text, replaces the reply with the error message and
            // adds a retry button.
            var errorContent = $"⚠ 오류: {ex.Message}";
            streamBuilder.Clear();
            streamBuilder.Append(errorContent);
            aiMsg.Content = errorContent;
            AddRetryButton();
        }
        finally
        {
            // 라우터 오버라이드 해제
            if (routeResult != null)
            {
                // Clearing the override in finally keeps a failed or cancelled request from
                // leaving the routed model active for the next message.
                _llm.ClearRouteOverride();
                UpdateModelLabel();
            }

            // 타이머/상태 정리
            _cursorTimer.Stop();
            _elapsedTimer.Stop();
            _typingTimer.Stop();
            HideStickyProgress();
            StopRainbowGlow();

            // Clearing the shared fields detaches the timers from this reply, and resetting
            // _isStreaming allows the next send.
            _activeStreamText = null;
            _elapsedLabel = null;
            _cachedStreamContent = "";
            _isStreaming = false;
            BtnSend.IsEnabled = true;
            BtnStop.Visibility = Visibility.Collapsed;
            BtnSend.Visibility = Visibility.Visible;

            _streamCts?.Dispose();
            _streamCts = null;
            SetStatusIdle();
        }


        // Runs after finally, so it receives the final content from whichever path set it,
        // including cancel and error text.
        FinalizeStreamingContainer(streamContainer, streamText, aiMsg.Content, aiMsg);

        AutoScrollIfNeeded();

        // 대화 저장
        try
        {
            // A save failure is only logged. The reply stays on screen and the tab mapping is
            // still recorded.
            _storage.Save(conv);
        }
        catch (Exception ex)
        {
            LogService.Debug($"대화 저장 실패: {ex.Message}");
        }
        // originTab is the tab at send time, so switching tabs during the awaits still maps the
        // conversation to the tab it was sent from.
        _tabConversationId[originTab] = conv.Id;

        RefreshConversationList();
    }

    /// <summary>
    /// /remember로 확립된 대화를 컨텍스트로 이어서 스트리밍 응답.
    /// 새 사용자 메시지 추가 없이 현재 대화 히스토리(SystemCommand 주입 포함)를 그대로 전송합니다.
    /// </summary>
    private async Task ContinueWithContextAsync(ChatConversation conv)
    {
        // This method has no empty-text or _isStreaming guard and no slash, attachment, router or
        // agent handling. The history always goes through StreamAsync, whatever the streaming
        // setting is.
        _isStreaming = true;
        BtnSend.IsEnabled = false;
        BtnSend.Visibility = Visibility.Collapsed;
        BtnStop.Visibility = Visibility.Visible;

        _streamCts = new CancellationTokenSource();

        var aiMsg = new ChatMessage { Role = "assistant", Content = "" };
        lock (_convLock) { conv.Messages.Add(aiMsg); }

        var streamContainer = CreateStreamingContainer(out var streamText);
        MessagePanel.Children.Add(streamContainer);
        ForceScrollToEnd();

        var streamBuilder = new System.Text.StringBuilder();
        _activeStreamText = streamText;
        _cachedStreamContent = "";
        _displayedLength = 0;
        _cursorVisible = true;
        _aiIconPulseStopped = false;
        _cursorTimer.Start();
        _typingTimer.Start();
        _streamStartTime = DateTime.UtcNow;
        _elapsedTimer.Start();
        SetStatus("에이전트 작업 중...", true);

        try
        {
            List<ChatMessage> messages;
            lock (_convLock)
            {
                // The placeholder just added is dropped, so the model sees the history ending with
                // the message that was last before this call.
                messages = conv.Messages.SkipLast(1).ToList();
            }

            if (!string.IsNullOrEmpty(conv.SystemCommand))
            {
                messages.Insert(0, new ChatMessage
                {
                    Role = "system",
                    Content = conv.SystemCommand,
                });
            }

            await foreach (var chunk in _llm.StreamAsync(messages, _streamCts.Token))
            {
                streamBuilder.Append(chunk);

                StopAiIconPulse();
                _cachedStreamContent = streamBuilder.ToString();

                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
            }

            _cachedStreamContent = streamBuilder.ToString();
            aiMsg.Content = _cachedStreamContent;

            var deadline = DateTime.UtcNow;
            // Same catch-up wait as in SendMessage, capped at 600 ms after the deadline timestamp.
            while (_displayedLength < _cachedStreamContent.Length)
            {
                if ((DateTime.UtcNow - deadline).TotalMilliseconds >= 600) break;
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
            }
        }
        catch (OperationCanceledException)
        {
            if (streamBuilder.Length == 0)
                streamBuilder.Append("(취소됨)");
            aiMsg.Content = streamBuilder.ToString();
        }
        catch (Exception ex)
        {
            var errorContent = $"⚠ 오류: {ex.Message}";
            streamBuilder.Clear();
            streamBuilder.Append(errorContent);
            aiMsg.Content = errorContent;
            AddRetryButton();
        }
        finally
        {
            _cursorTimer.Stop();
            _elapsedTimer.Stop();
            _typingTimer.Stop();
            HideStickyProgress();
            StopRainbowGlow();
            _activeStreamText = null;
            _elapsedLabel = null;
            _cachedStreamContent = "";
            _isStreaming = false;
            BtnSend.IsEnabled = true;
            BtnStop.Visibility = Visibility.Collapsed;
            BtnSend.Visibility = Visibility.Visible;
            _streamCts?.Dispose();
            _streamCts = null;
            SetStatusIdle();
        }

        FinalizeStreamingContainer(streamContainer, streamText, aiMsg.Content, aiMsg);
        AutoScrollIfNeeded();

        try { _storage.Save(conv); }
        catch (Exception ex) { LogService.Debug($"대화 저장 실패: {ex.Message}"); }
        // The key is the conversation's own Tab, falling back to the current tab when Tab is null.
        _tabConversationId[conv.Tab ?? _activeTab] = conv.Id;
        RefreshConversationList();
    }
}
