/*
 * Maps keyboard shortcuts and command-palette ids to window actions, exports the current
 * conversation to a file, runs a message search, and adds a retry button, a message context menu,
 * timed tips and an input glow animation. The handlers read `_currentConversation` by taking a
 * reference under `_convLock` and then work on that reference outside the lock. The search
 * handlers share `_searchMatchIndices` and `_searchCurrentIndex`: typing rebuilds them, Prev/Next
 * step through them and Close resets them. The tip and glow timers are stopped and replaced on
 * each call, so only one of each is running. `LoadProjectContext` and `BuildPathBasedSkillSection`
 * return text sections for prompt building, and they return an empty string when nothing is found
 * or a step fails.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TortaRio.Handlers;
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.Services.Agent;
using Microsoft.Web.WebView2.Wpf;

namespace TortaRio.Views;

/// <summary>
/// ChatWindow — 단축키 / 검색 / 재시도 버튼 / 시스템 팁 / 우클릭 메뉴
/// 프로젝트 컨텍스트 로딩 등 이벤트 핸들러 보조 메서드 분리.
/// </summary>
public partial class ChatWindow
{
    #region 단축키 핸들러

    /// <summary>명령 팔레트/슬래시 커맨드에서 직접 호출되는 명령 실행.</summary>
    private void ExecuteCommand(string commandId)
    {
        // Unknown command ids match no case and do nothing.
        switch (commandId)
        {
            case "new_conversation": StartNewConversation(); break;
            case "open_settings": BtnSettings_Click(this, new RoutedEventArgs()); break;
            case "change_model": BtnModelSelector_Click(this, new RoutedEventArgs()); break;
            // The handler receives a null event-args object, so this call works only while the
            // handler does not read its event args.
            case "change_folder": FolderPathLabel_Click(FolderPathLabel, null!); break;
            case "search_conversation": ToggleMessageSearch(); break;
            case "open_statistics": new StatisticsWindow().Show(); break;
            case "toggle_devmode":
                // The `DevMode` toggle is saved through `_settings` before the analyzer button and
                // the toast are updated, so both show the value that was persisted.
                var llm = Llm;
                llm.DevMode = !llm.DevMode;
                _settings.Save();
                UpdateAnalyzerButtonVisibility();
                ShowToast(llm.DevMode ? "개발자 모드 켜짐" : "개발자 모드 꺼짐", "\uE73E", 2000);
                break;
            case "open_audit_log":
                try { System.Diagnostics.Process.Start("explorer.exe", AuditLogService.GetAuditFolder()); } catch { }
                break;
            case "paste_clipboard":
                // The clipboard text is appended to the end of the input, not inserted at the
                // caret; clipboard exceptions are swallowed.
                try { var text = System.Windows.Clipboard.GetText(); if (!string.IsNullOrEmpty(text)) InputBox.Text += text; } catch { }
                break;
            case "export_conversation": ExportConversation(); break;
            // 워크스페이스 탭 전환
            case "tab:chat": TabChat.IsChecked = true; break;
            case "tab:cowork": TabCowork.IsChecked = true; break;
            // The Code tab is selected only while it is enabled, so the command is ignored
            // otherwise.
            case "tab:code": if (TabCode.IsEnabled) TabCode.IsChecked = true; break;
        }
    }

    private void ExportConversation()
    {
        ChatConversation? conv;
        // Only the reference is taken under the lock; the export then reads the conversation
        // outside it.
        lock (_convLock) conv = _currentConversation;
        // An empty or missing conversation exits before any dialog appears.
        if (conv == null || conv.Messages.Count == 0) return;

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            FileName = conv.Title ?? "",
            DefaultExt = ".md",
            Filter = "Markdown (*.md)|*.md|JSON (*.json)|*.json|HTML (*.html)|*.html|PDF 인쇄용 HTML (*.pdf.html)|*.pdf.html|Text (*.txt)|*.txt",
        };
        if (dlg.ShowDialog() != true) return;

        // `GetExtension` returns only the last extension, so "a.pdf.html" yields ".html". For that
        // reason the `.pdf.html` check on the full name must come before the ".html" branch. That
        // check is case-sensitive.
        var ext = System.IO.Path.GetExtension(dlg.FileName).ToLowerInvariant();
        string content;

        if (ext == ".json")
        {
            content = System.Text.Json.JsonSerializer.Serialize(conv,
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        }
        else if (dlg.FileName.EndsWith(".pdf.html"))
        {
            // PDF-ready printable HTML. Opens in browser for immediate print/PDF export.
            content = PdfExportService.BuildHtml(conv);
            // This branch writes the file and returns itself, so the shared write at the end is
            // skipped and no second write happens.
            System.IO.File.WriteAllText(dlg.FileName, content, System.Text.Encoding.UTF8);
            PdfExportService.OpenInBrowser(dlg.FileName);
            ShowToast("PDF 인쇄용 HTML이 생성되어 브라우저에서 열렸습니다", "\uE73E", 2000);
            return;
        }
        else if (ext == ".html")
        {
            // HTML 내보내기 — 스타일 포함 자급식 HTML
            content = ExportToHtml(conv);
        }
        else
        {
            // Markdown, .txt and any other extension all get this Markdown layout.
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"# {conv.Title}");
            sb.AppendLine($"_생성: {conv.CreatedAt:yyyy-MM-dd HH:mm} · 주제: {conv.Category}_");
            sb.AppendLine();
            foreach (var msg in conv.Messages)
            {
                // System messages are skipped, and every role other than "user" is labelled AI.
                if (msg.Role == "system") continue;
                var role = msg.Role == "user" ? "**사용자**" : "**AI**";
                sb.AppendLine($"{role} ({msg.Timestamp:HH:mm})");
                sb.AppendLine();
                sb.AppendLine(msg.Content);
                if (msg.AttachedFiles is { Count: > 0 })
                {
                    sb.AppendLine();
                    // Only the file names are listed; their directories are stripped.
                    sb.AppendLine("_첨부 파일: " + string.Join(", ", msg.AttachedFiles.Select(System.IO.Path.GetFileName)) + "_");
                }
                sb.AppendLine();
                sb.AppendLine("---");
                sb.AppendLine();
            }
            content = sb.ToString();
        }

        System.IO.File.WriteAllText(dlg.FileName, content, System.Text.Encoding.UTF8);
    }

    /// <summary>
    /// Builds a single self-contained page with inline dark-theme CSS. Each non-system message
    /// becomes a div with class user or ai, so user bubbles get a left margin and AI bubbles a
    /// right margin. Unlike the Markdown export, attachments are not listed.
    /// </summary>
    private static string ExportToHtml(ChatConversation conv)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("<!DOCTYPE html><html><head><meta charset=\"utf-8\">");
        sb.AppendLine($"<title>{System.Net.WebUtility.HtmlEncode(conv.Title)}</title>");
        sb.AppendLine("<style>body{font-family:'Segoe UI',sans-serif;max-width:800px;margin:0 auto;padding:20px;background:#1a1a2e;color:#e0e0e0}");
        sb.AppendLine(".msg{margin:12px 0;padding:12px 16px;border-radius:12px}.user{background:#2d2d5e;margin-left:60px}.ai{background:#1e1e3a;margin-right:60px}");
        sb.AppendLine(".meta{font-size:11px;color:#888;margin-bottom:6px}.content{white-space:pre-wrap;line-height:1.6}");
        sb.AppendLine("h1{text-align:center;color:#8b6dff}pre{background:#111;padding:12px;border-radius:8px;overflow-x:auto}</style></head><body>");
        sb.AppendLine($"<h1>{System.Net.WebUtility.HtmlEncode(conv.Title)}</h1>");
        sb.AppendLine($"<p style='text-align:center;color:#888'>생성: {conv.CreatedAt:yyyy-MM-dd HH:mm} · 주제: {conv.Category}</p>");
        foreach (var msg in conv.Messages)
        {
            if (msg.Role == "system") continue;
            var cls = msg.Role == "user" ? "user" : "ai";
            var label = msg.Role == "user" ? "사용자" : "AI";
            sb.AppendLine($"<div class='msg {cls}'>");
            sb.AppendLine($"<div class='meta'>{label} · {msg.Timestamp:HH:mm}</div>");
            // Content is HTML-encoded, so Markdown and any tags show as literal text, and
            // `pre-wrap` in the CSS keeps the original line breaks.
            sb.AppendLine($"<div class='content'>{System.Net.WebUtility.HtmlEncode(msg.Content)}</div>");
            sb.AppendLine("</div>");
        }
        sb.AppendLine("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// The modifier blocks, the Escape block and the slash-popup block are separate ifs, and
    /// setting `Handled` does not stop the later ones. For example, Escape with the search bar
    /// visible and the slash popup open closes both.
    /// </summary>
    private void ChatWindow_KeyDown(object sender, KeyEventArgs e)
    {
        // The comparisons below test for equality, so Ctrl+Alt+N or Ctrl+Shift+N never reach the
        // Ctrl-only switch.
        var ctrl = Keyboard.Modifiers;

        // Ctrl+단축키 (Shift 없이)
        if (ctrl == ModifierKeys.Control)
        {
            switch (e.Key)
            {
                case Key.N: BtnNewChat_Click(this, new RoutedEventArgs()); e.Handled = true; break;
                case Key.W: Close(); e.Handled = true; break;
                case Key.E: ExportConversation(); e.Handled = true; break;
                case Key.L: // 입력 초기화
                    InputBox.Text = "";
                    InputBox.Focus();
                    e.Handled = true;
                    break;
                case Key.B: // 사이드바 토글
                    BtnToggleSidebar_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
                case Key.M: // 모델 선택
                    BtnModelSelector_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
                case Key.OemComma: // 설정
                    BtnSettings_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
                case Key.F: // 메시지 검색
                    ToggleMessageSearch();
                    e.Handled = true;
                    break;
                case Key.D1: // Ctrl+1 -> Chat 탭
                    TabChat.IsChecked = true;
                    e.Handled = true;
                    break;
                case Key.D2: // Ctrl+2 -> Cowork 탭
                    TabCowork.IsChecked = true;
                    e.Handled = true;
                    break;
                case Key.D3: // Ctrl+3 -> Code 탭
                    // The key is marked handled even when the Code tab is disabled, so Ctrl+3 is
                    // consumed either way.
                    if (TabCode.IsEnabled) TabCode.IsChecked = true;
                    e.Handled = true;
                    break;
            }
        }

        // Ctrl+Shift+단축키
        if (ctrl == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            switch (e.Key)
            {
                case Key.C: // 마지막 AI 응답 복사
                    ChatConversation? convC;
                    lock (_convLock) convC = _currentConversation;
                    if (convC != null)
                    {
                        var lastAi = convC.Messages.LastOrDefault(m => m.Role == "assistant");
                        // Only the latest assistant message is copied; clipboard failures are
                        // ignored without any message.
                        if (lastAi != null) try { System.Windows.Clipboard.SetText(lastAi.Content); } catch { }
                    }
                    e.Handled = true;
                    break;
                case Key.R: // 마지막 응답 재생성
                    // The call is not awaited, so the key handler returns while regeneration
                    // continues.
                    RegenerateLastAsync();
                    e.Handled = true;
                    break;
                case Key.D: // 대화 전체 삭제
                    BtnDeleteAll_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
                case Key.P: // 명령 팔레트
                    OpenCommandPalette();
                    e.Handled = true;
                    break;
            }
        }

        // Escape — 검색 바 닫기 또는 스트리밍 중지
        if (e.Key == Key.Escape)
        {
            // An open search bar takes priority: Escape closes it first, and only a later Escape
            // stops streaming.
            if (MessageSearchBar.Visibility == Visibility.Visible)
            {
                CloseMessageSearch();
                e.Handled = true;
            }
            else if (_isStreaming)
            {
                StopGeneration();
                e.Handled = true;
            }
        }

        // 슬래시 팝업이 열려있을 때 키보드 네비게이션
        if (SlashPopup.IsOpen)
        {
            if (e.Key == Key.Escape)
            {
                SlashPopup.IsOpen = false;
                _slashSelectedIndex = -1; // 선택 해제
                e.Handled = true;
            }
            else if (e.Key == Key.Down)
            {
                // A mouse-wheel style delta is passed, where 120 is one notch: negative for Down
                // and positive for Up.
                SlashPopup_ScrollByDelta(-120);
                e.Handled = true;
            }
            else if (e.Key == Key.Up)
            {
                SlashPopup_ScrollByDelta(120);
                e.Handled = true;
            }
            // Enter로 선택 실행 — _slashSelectedIndex >= 0일 때만
            // 미선택 상태(-1)에서 Enter는 일반 전송으로 처리
            else if (e.Key == Key.Enter && _slashSelectedIndex >= 0)
            {
                // The key is marked handled before the selected item runs, so this Enter is not
                // also treated as a send.
                e.Handled = true;
                ExecuteSlashSelectedItem();
            }
        }
    }

    #endregion

    #region 생성 중지 / 일시정지

    private void BtnStop_Click(object sender, RoutedEventArgs e) => StopGeneration();
    /// <summary>
    /// Toggles the agent loop. The icon and tooltip are set to the action that the next click will
    /// perform. `PauseAsync` is not awaited, so the UI changes at once.
    /// </summary>
    private void BtnPause_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_agentLoop.IsPaused)
        {
            _agentLoop.Resume();
            PauseIcon.Text = "\uE769"; // Pause icon
            BtnPause.ToolTip = "일시정지";
        }
        else
        {
            _agentLoop.PauseAsync();
            PauseIcon.Text = "\uE768"; // Play icon
            BtnPause.ToolTip = "재개";
        }
    }

    #endregion

    #region 내보내기 버튼 + 메시지 검색

    private void BtnExport_Click(object sender, RoutedEventArgs e) => ExportConversation();

    /// <summary>
    /// Opening focuses the search box and selects its text, so typing replaces the old query.
    /// </summary>
    private void ToggleMessageSearch()
    {
        if (MessageSearchBar.Visibility == Visibility.Visible)
            CloseMessageSearch();
        else
        {
            MessageSearchBar.Visibility = Visibility.Visible;
            SearchTextBox.Focus();
            SearchTextBox.SelectAll();
        }
    }

    /// <summary>
    /// Resets every piece of search state. When the box held text, clearing it also raises
    /// `SearchTextBox_TextChanged`, which takes its empty-query path.
    /// </summary>
    private void CloseMessageSearch()
    {
        MessageSearchBar.Visibility = Visibility.Collapsed;
        SearchTextBox.Text = "";
        SearchResultCount.Text = "";
        _searchMatchIndices.Clear();
        _searchCurrentIndex = -1;
        ClearSearchHighlights();
    }

    private void SearchTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // The query is trimmed, so a query of only spaces is treated as empty and clears the
        // results.
        var query = SearchTextBox.Text.Trim();
        if (string.IsNullOrEmpty(query))
        {
            SearchResultCount.Text = "";
            _searchMatchIndices.Clear();
            _searchCurrentIndex = -1;
            ClearSearchHighlights();
            return;
        }

        // 현재 대화에서 검색
        ChatConversation? conv;
        lock (_convLock) conv = _currentConversation;
        // Without a current conversation the method returns before the clear, so earlier match
        // indices stay as they were.
        if (conv == null) return;

        _searchMatchIndices.Clear();
        // Matches are indices into `conv.Messages`, system messages included, found by
        // case-insensitive substring search. For example, "api" matching messages 2 and 5 gives
        // [2, 5] and shows "1/2".
        for (int i = 0; i < conv.Messages.Count; i++)
        {
            if (conv.Messages[i].Content.Contains(query, StringComparison.OrdinalIgnoreCase))
                _searchMatchIndices.Add(i);
        }

        if (_searchMatchIndices.Count > 0)
        {
            _searchCurrentIndex = 0;
            SearchResultCount.Text = $"1/{_searchMatchIndices.Count}";
            HighlightSearchResult();
        }
        else
        {
            _searchCurrentIndex = -1;
            SearchResultCount.Text = "결과 없음";
        }
    }

    private void SearchPrev_Click(object sender, RoutedEventArgs e)
    {
        if (_searchMatchIndices.Count == 0) return;
        // Adding `Count` before the modulo avoids a negative result, because C# `%` keeps the sign
        // of the left operand. With 3 matches at index 0: (0 - 1 + 3) % 3 = 2, shown as "3/3".
        _searchCurrentIndex = (_searchCurrentIndex - 1 + _searchMatchIndices.Count) % _searchMatchIndices.Count;
        SearchResultCount.Text = $"{_searchCurrentIndex + 1}/{_searchMatchIndices.Count}";
        HighlightSearchResult();
    }

    private void SearchNext_Click(object sender, RoutedEventArgs e)
    {
        if (_searchMatchIndices.Count == 0) return;
        // This wraps forward: at index 2 of 3 matches, (2 + 1) % 3 = 0, shown as "1/3".
        _searchCurrentIndex = (_searchCurrentIndex + 1) % _searchMatchIndices.Count;
        SearchResultCount.Text = $"{_searchCurrentIndex + 1}/{_searchMatchIndices.Count}";
        HighlightSearchResult();
    }

    private void SearchClose_Click(object sender, RoutedEventArgs e) => CloseMessageSearch();

    /// <summary>
    /// Uses the message index directly as an index into `MessagePanel.Children`, so it relies on
    /// panel children and messages lining up. An index past the last child scrolls to the final
    /// child instead.
    /// </summary>
    private void HighlightSearchResult()
    {
        // The guard covers the -1 "no selection" state and indices left over after the matches
        // shrank.
        if (_searchCurrentIndex < 0 || _searchCurrentIndex >= _searchMatchIndices.Count) return;
        var msgIndex = _searchMatchIndices[_searchCurrentIndex];
        if (msgIndex < MessagePanel.Children.Count)
        {
            var element = MessagePanel.Children[msgIndex] as FrameworkElement;
            element?.BringIntoView();
        }
        else if (MessagePanel.Children.Count > 0)
        {
            // 메시지 인덱스가 UI 요소보다 클 수 있음 — 마지막 요소로
            (MessagePanel.Children[^1] as FrameworkElement)?.BringIntoView();
        }
    }

    private void ClearSearchHighlights()
    {
    }

    #endregion

    #region 재시도 버튼

    /// <summary>오류 메시지와 함께 재시도 버튼 추가</summary>

    private void AddRetryButton()
    {
        // `Invoke` runs the work synchronously on the UI thread, so this can be called from
        // background code, which waits until the button is added.
        Dispatcher.Invoke(() =>
        {
            // The button is light red at alpha 24, and the hover handlers raise it to 48 and lower
            // it back.
            var retryBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(24, 239, 68, 68)),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(40, 4, 80, 4),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Cursor = System.Windows.Input.Cursors.Hand,
            };

            var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            sp.Children.Add(new TextBlock
            {
                Text = "\uE72C", // Refresh icon
                FontFamily = ThemeResourceHelper.SegoeMdl2,
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68)),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
            });
            sp.Children.Add(new TextBlock
            {
                Text = "재시도",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68)),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            });
            retryBorder.Child = sp;

            retryBorder.MouseEnter += (s, _) =>
            {
                if (s is Border b) b.Background = new SolidColorBrush(Color.FromArgb(48, 239, 68, 68));
            };
            retryBorder.MouseLeave += (s, _) =>
            {
                if (s is Border b) b.Background = new SolidColorBrush(Color.FromArgb(24, 239, 68, 68));
            };
            // On click, the last message is removed only if it is an assistant message, so a
            // trailing user message is kept; regeneration then starts, not awaited.
            retryBorder.MouseLeftButtonUp += (_, _) =>
            {
                // 마지막 오류 응답 제거 후 재시도
                lock (_convLock)
                {
                    if (_currentConversation != null)
                    {
                        var last = _currentConversation.Messages.Count - 1;
                        if (last >= 0 && _currentConversation.Messages[last].Role == "assistant")
                            _currentConversation.Messages.RemoveAt(last);
                    }
                }
                RegenerateLastAsync();
            };

            // The button is appended after the existing message elements, and the panel is
            // scrolled to the end so it is visible.
            MessagePanel.Children.Add(retryBorder);
            ForceScrollToEnd();
        });
    }

    #endregion

    #region 메시지 우클릭 메뉴

    /// <summary>
    /// Builds a new themed menu for each right-click. The message text and role are captured by the
    /// item closures and used when an item is chosen.
    /// </summary>
    private void ShowMessageContextMenu(string content, string role)
    {
        var menu = CreateThemedContextMenu();
        var primaryText = ThemeResourceHelper.Primary(this);
        var secondaryText = ThemeResourceHelper.Secondary(this);

        AddMenuItem(menu, "\uE8C8", "텍스트 복사", () =>
        {
            // When a Markdown WebView has focus, the page runs its own copy command so the current
            // selection of rendered text is copied; otherwise the raw message text is copied. The
            // script result is discarded.
            if (MarkdownWebView.FindFocusedMarkdownView(this) is { } wv && wv.CoreWebView2 is not null)
                _ = wv.CoreWebView2.ExecuteScriptAsync("document.execCommand('copy')");
            else
                try { System.Windows.Clipboard.SetText(content); } catch { }
        }, primaryText, secondaryText);
        AddMenuItem(menu, "\uE943", "마크다운 복사", () =>
        {
            try { System.Windows.Clipboard.SetText(content); } catch { }
        }, primaryText, secondaryText);
        AddMenuItem(menu, "\uE97A", "인용하여 답장", () =>
        {
            // Every line is prefixed with "> ", and the quote replaces the current input. For
            // example, "a\nb" becomes "> a\n> b" followed by two newlines.
            var quoted = string.Join("\n", content.Split('\n').Select(l => $"> {l}"));
            InputBox.Text = quoted + "\n\n";
            InputBox.CaretIndex = InputBox.Text.Length;
            InputBox.Focus();
        }, primaryText, secondaryText);
        menu.Items.Add(new Separator());
        if (role == "assistant")
        {
            // This item is added only for assistant messages.
            AddMenuItem(menu, "\uE72C", "응답 재생성", () => RegenerateLastAsync(), primaryText, secondaryText);
        }
        AddMenuItem(menu, "\uE8A5", "여기서 분기", () =>
        {
            ChatConversation? conv;
            lock (_convLock) conv = _currentConversation;
            if (conv == null) return;
            // 현재 메시지까지 복사하여 새 대화 시작
            var branch = new ChatConversation { Title = conv.Title + " (분기)", Category = conv.Category, WorkFolder = conv.WorkFolder };
            // 해당 메시지 인덱스까지 복사
            var idx = MessagePanel.Children.IndexOf(MessagePanel.Children.OfType<Border>().FirstOrDefault(b => (b.DataContext as ChatMessage)?.Content == content)!);
            // If the lookup gives a negative index, the branch copies the whole conversation.
            if (idx < 0) idx = conv.Messages.Count - 1;
            // The loop is also bounded by `Count`, so a panel index past the list copies every
            // message. The same `ChatMessage` instances are added to the branch, not new ones.
            for (int i = 0; i <= idx && i < conv.Messages.Count; i++)
                branch.Messages.Add(conv.Messages[i]);

            // The branch becomes the current conversation, is inserted at the top of
            // `_conversations` under the separate `_lifecycleLock`, is saved, and then the view is
            // re-rendered.
            lock (_convLock) _currentConversation = branch;
            lock (_lifecycleLock) _conversations.Insert(0, branch);
            _storage.Save(branch);
            RenderMessages();
            if (!_sidebarVisible) BtnToggleSidebar_Click(this, new RoutedEventArgs());
            RefreshConversationList();
        }, primaryText, secondaryText);
        menu.Items.Add(new Separator());

        // 이 메시지 이후 전체 삭제
        AddMenuItem(menu, "\uE74D", "이후 메시지 모두 삭제", () =>
        {
            ChatConversation? conv;
            lock (_convLock) conv = _currentConversation;
            if (conv == null) return;
            // 이 메시지의 인덱스를 찾기 (역할+내용으로 매칭)
            int msgIdx = -1;
            // The search runs from the end, so when several messages share the same role and text,
            // the most recent one is chosen.
            for (int i = conv.Messages.Count - 1; i >= 0; i--)
            {
                if (conv.Messages[i].Role == role
                    && conv.Messages[i].Content == content)
                {
                    msgIdx = i;
                    break;
                }
            }
            if (msgIdx < 0)
            {
                ShowToast("대상 메시지를 찾지 못했습니다");
                return;
            }
            // 메시지 그 자체는 남기고 그 뒤(더 최근)를 모두 제거
            RemoveMessagesFrom(msgIdx + 1);
        }, primaryText, secondaryText);

        menu.IsOpen = true;
    }

    #endregion

    #region 시스템 팁

    /// <summary>
    /// 대화 시작 시 팁을 순서대로 표시. 사용자 설정(ShowTips) 반영.
    /// </summary>
    private void ShowRandomTip()
    {
        // Tips are shown in list order: `_tipIndex` grows on each call and the modulo wraps it.
        // For example, with 5 tips and `_tipIndex` 7, `Tips[2]` is shown.
        if (!Llm.ShowTips) return;
        // Cowork/Code 탭에서만 — Chat 탭에서는 표시하지 않음
        if (_activeTab != "Cowork" && _activeTab != "Code") return;

        var tip = ChatWindow.Tips[_tipIndex % ChatWindow.Tips.Length];
        _tipIndex++;
        ShowTip(tip);
    }

    /// <summary>
    /// 간단한 시스템 팁 표시 (아이콘 + 메시지, 사용자 duration 뒤 자동 숨김).
    /// </summary>
    private void ShowTip(string message)
    {
        // Stopping the previous timer keeps an older tip's fade-out from hiding this new tip.
        _tipDismissTimer?.Stop();
        ToastText.Text = message;
        ToastIcon.Text = "\uE82F"; // Help/Info icon
        ToastBorder.Visibility = Visibility.Visible;
        // The tip fades in from opacity 0 to 1 over 300 ms.
        ToastBorder.BeginAnimation(UIElement.OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300)));

        // 사용자 설정 — TipDurationSeconds가 0 이하이면 자동 숨김 없음
        int duration = Llm.TipDurationSeconds;
        // With a zero or negative duration no timer is created, and the tip stays visible.
        if (duration <= 0) return;

        _tipDismissTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(duration) };
        _tipDismissTimer.Tick += (_, _) =>
        {
            // Here `_tipDismissTimer` is the timer that is ticking, because each `ShowTip` stops
            // the old timer and replaces it. The border collapses only after the 300 ms fade-out
            // ends.
            _tipDismissTimer.Stop();
            var fadeOut = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(300));
            fadeOut.Completed += (_, _) => ToastBorder.Visibility = Visibility.Collapsed;
            ToastBorder.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        };
        _tipDismissTimer.Start();
    }

    #endregion

    #region 프로젝트 컨텍스트 (AX.md)

    /// <summary>
    /// 작업 폴더에서 상위 디렉토리로 거슬러 올라가며 AX.md 파일을 찾아 로드.
    /// Project Skills 패턴: 프로젝트별 기술/규칙을 자동으로 시스템 프롬프트에 주입.
    /// @include 지시문은 AxMdIncludeResolver로 확장.
    /// </summary>
    private static string LoadProjectContext(string workFolder)
    {
        // An empty folder gives "". Otherwise the merged hierarchical memory is tried first, with
        // the single AX.md search up the folder tree as the fallback.
        if (string.IsNullOrEmpty(workFolder)) return "";

        // 1) HierarchicalMemoryService — 계층 메모리 병합 + @include resolver
        try
        {
            var hms = new Services.Agent.HierarchicalMemoryService();
            // Passes the same 8000 figure that the fallback uses to truncate.
            var merged = hms.BuildMergedContext(workFolder, 8000);
            if (!string.IsNullOrWhiteSpace(merged))
            {
                // The include resolver runs only when the text contains '@'. It is run
                // synchronously with `GetAwaiter().GetResult()`, which blocks the calling thread.
                // Resolver errors leave the merged text unexpanded.
                if (merged.Contains('@'))
                {
                    try
                    {
                        var resolver = new Services.Agent.AxMdIncludeResolver();
                        merged = resolver.ResolveAsync(merged, workFolder, 0).GetAwaiter().GetResult();
                    }
                    catch { /* resolver 실패해도 raw merged 반환 */ }
                }
                // Merged text that is only whitespace, or any exception from the memory service,
                // falls through to the AX.md search.
                return "\n## Project Context (Hierarchical Memory)\n" + merged + "\n";
            }
        }
        catch { /* fallback below */ }

        // 2) 폴백: 폴더 트리를 거슬러 올라가며 단일 AX.md 찾기
        var dir = workFolder;
        // Checks the work folder and at most two parents. For example, C:\a\b\c checks c, then b,
        // then a; the loop stops early at the root, where `GetParent` returns null.
        for (int i = 0; i < 3; i++) // 최대 3단계 상위까지
        {
            if (string.IsNullOrEmpty(dir)) break;
            var axPath = System.IO.Path.Combine(dir, "AX.md");
            if (System.IO.File.Exists(axPath))
            {
                try
                {
                    var content = System.IO.File.ReadAllText(axPath);
                    if (content.Contains('@'))
                    {
                        try
                        {
                            var resolver = new Services.Agent.AxMdIncludeResolver();
                            var axDir = System.IO.Path.GetDirectoryName(axPath) ?? workFolder;
                            // Includes are resolved relative to the folder that holds AX.md, not
                            // the work folder.
                            content = resolver.ResolveAsync(content, axDir).GetAwaiter().GetResult();
                        }
                        catch { /* resolver 실패해도 raw content는 전달 */ }
                    }
                    // Truncation happens after include expansion. For example, 9000 characters
                    // keep the first 8000 and get the omission note.
                    if (content.Length > 8000) content = content[..8000] + "\n... (8000자 초과 생략)";
                    return $"\n## Project Context (from AX.md)\n{content}\n";
                }
                catch { break; }
            }
            dir = System.IO.Directory.GetParent(dir)?.FullName;
        }
        return "";
    }
    /// <summary>
    /// 현재 대화에서 언급된 파일 경로를 기반으로 조건부 스킬 주입 문자열을 빌드한다.
    /// </summary>
    private string BuildPathBasedSkillSection()
    {
        // Collects the files named in recent messages, asks the activator which skills apply to
        // each file, and passes the combined list to the activator to build the text. Any
        // exception gives "", so prompt building can go on without skills.
        try
        {
            // 최근 메시지에서 파일 경로를 추출
            var mentionedFiles = GetRecentlyMentionedFiles();
            // With no file-like tokens, no skill lookup happens.
            if (mentionedFiles.Count == 0) return "";

            var allSkills = SkillService.Skills;
            var activator = new PathBasedSkillActivator();
            var matched = new List<SkillDefinition>();

            foreach (var filePath in mentionedFiles)
            {
                var skills = activator.GetActiveSkillsForFile(allSkills, filePath);
                foreach (var s in skills)
                    if (!matched.Any(m => m.Name == s.Name))
                        matched.Add(s);
            }

            return activator.BuildSkillContextInjection(matched);
        }
        catch { return ""; }
    }

    /// <summary>
    /// 최근 대화 메시지에서 파일 경로(확장자가 있는 텍스트)를 추출한다.
    /// </summary>
    private List<string> GetRecentlyMentionedFiles()
    {
        var files = new List<string>();
        // The field is read directly, without `_convLock`; messages of every role are scanned.
        if (_currentConversation?.Messages == null) return files;

        // 최근 5개 메시지에서 추출
        var recent = _currentConversation.Messages.TakeLast(5);
        foreach (var msg in recent)
        {
            if (string.IsNullOrEmpty(msg.Content)) continue;
            // 파일 경로 패턴: word.ext 또는 path/to/file.ext
            var matches = System.Text.RegularExpressions.Regex.Matches(
                msg.Content,
                @"[\w./\\-]+\.\w{1,10}");
            foreach (System.Text.RegularExpressions.Match m in matches)
            {
                var val = m.Value;
                // URL 제외
                if (val.Contains('.') && !val.StartsWith("http"))
                    files.Add(val);
            }
        }
        // `Distinct` keeps the order of first appearance with exact string comparison, and then
        // the first 10 paths are kept.
        return files.Distinct().Take(10).ToList(); // 최대 10개 파일
    }

    /// <summary>입력창 무지개 글로우 — 150ms 페이드인 → 1.5s 주기 회전.</summary>
    private void PlayRainbowGlow()
    {
        // When the setting is off, nothing is shown. The previous timer is stopped so only one
        // timer drives the brush, and the start time is reset so the cycle restarts.
        if (!Llm.EnableChatRainbowGlow) return;
        _rainbowTimer?.Stop();

        // 페이드인
        _rainbowStartTime = DateTime.UtcNow;
        // The glow fades in from opacity 0 to 0.9 over 150 ms.
        InputGlowBorder.BeginAnimation(OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, 0.9,
                TimeSpan.FromMilliseconds(150)));

        // 각도 순환 — 16ms 간격 (60fps), StartPoint/EndPoint 이동으로 회전 표현
        _rainbowTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        // The phase is elapsed time / 1500 ms, wrapped to 0–1. StartPoint and EndPoint are
        // opposite points on a circle of radius 0.5 around the center, so the gradient axis turns.
        // For example, 2250 ms gives phase 0.5 and angle π, so Start is (0, 0.5) and End is (1,
        // 0.5).
        _rainbowTimer.Tick += (_, _) =>
        {
            double elapsed = (DateTime.UtcNow - _rainbowStartTime).TotalMilliseconds;
            double phase = (elapsed / 1500.0) % 1.0;  // 1.5s 주기
            // Without a `LinearGradientBrush` the tick does nothing. The brush must not be frozen,
            // because setting properties on a frozen `Freezable` throws.
            if (InputGlowBorder.BorderBrush is not System.Windows.Media.LinearGradientBrush lgf) return;
            double angle = phase * Math.PI * 2;
            lgf.StartPoint = new System.Windows.Point(0.5 + 0.5 * Math.Cos(angle), 0.5 + 0.5 * Math.Sin(angle));
            lgf.EndPoint = new System.Windows.Point(0.5 - 0.5 * Math.Cos(angle), 0.5 - 0.5 * Math.Sin(angle));
        };
        _rainbowTimer.Start();
    }

    #endregion
}
