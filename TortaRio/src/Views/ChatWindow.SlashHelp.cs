/*
 * Builds attachment preview chips and a themed, borderless slash-command help dialog, and drives
 * one chat turn from input to saved conversation. A send takes the input text, prefixed by any
 * active slash chip, and adds a user message and an empty assistant placeholder to the current
 * conversation under _convLock. It builds a request copy with system prompts, attached file text
 * and pending images, and may push a model route override. It then runs the agent loop for
 * Cowork/Code, streams chunks, or sends one request. The finally block always resets timers,
 * buttons and streaming state before the bubble is finalized and the conversation saved.
 * _pendingImages and _attachedFiles feed both the chip panel and the send path, and _isStreaming
 * keeps sends and regenerations from overlapping.
 */
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TortaRio.Models;
using TortaRio.Services;

namespace TortaRio.Views;

public partial class ChatWindow
{
    /// <summary>첨부 이미지 미리보기 chip을 첨부 패널에 추가.</summary>
    private void AddImagePreview(ImageAttachment attachment, BitmapSource thumbnail = null)
    {
        // The secondary brush colours the icon glyph, the file name and the remove glyph; the hint
        // brush fills the chip.
        var secondaryFg = ThemeResourceHelper.Secondary(this);
        var hint = ThemeResourceHelper.Hint(this);

        var chip = new Border
        {
            Background   = hint,
            CornerRadius = new CornerRadius(6),
            Padding      = new Thickness(4),
            Margin       = new Thickness(0, 0, 4, 4),
        };
        // Horizontal row: thumbnail or placeholder glyph, then file name, then the remove button.
        var chipPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

        // Without a thumbnail (the default is null), a font glyph stands in for the image.
        if (thumbnail != null)
        {
            // Uniform stretch inside the 64×48 limits keeps the aspect ratio; e.g. a 640×320
            // thumbnail shows at 64×32.
            chipPanel.Children.Add(new System.Windows.Controls.Image
            {
                Source    = thumbnail,
                MaxHeight = 48,
                MaxWidth  = 64,
                Stretch   = Stretch.Uniform,
                Margin    = new Thickness(0, 0, 4, 0),
            });
        }
        else
        {
            chipPanel.Children.Add(new TextBlock
            {
                Text              = "\uE8B9",
                FontFamily        = ThemeResourceHelper.SegoeMdl2,
                FontSize          = 16,
                Foreground        = secondaryFg,
                VerticalAlignment = VerticalAlignment.Center,
                Margin            = new Thickness(2, 0, 4, 0),
            });
        }

        // Long file names are cut with an ellipsis at 100 px so the chip width stays bounded.
        chipPanel.Children.Add(new TextBlock
        {
            Text              = attachment.FileName,
            FontSize          = 10,
            Foreground        = secondaryFg,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth          = 100,
            TextTrimming      = TextTrimming.CharacterEllipsis,
        });

        // The click handler closes over these locals, so it removes exactly this attachment and
        // this chip.
        var removeBtn = new System.Windows.Controls.Button
        {
            Content = new TextBlock
            {
                Text       = "\uE711",
                FontFamily = ThemeResourceHelper.SegoeMdl2,
                FontSize   = 8,
                Foreground = secondaryFg,
            },
            Background      = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor          = System.Windows.Input.Cursors.Hand,
            Padding         = new Thickness(4, 2, 4, 2),
            Margin          = new Thickness(2, 0, 0, 0),
        };
        // Removing a chip also drops its image from _pendingImages, so the image is no longer sent
        // with the next message.
        removeBtn.Click += (_, _) =>
        {
            _pendingImages.Remove(attachment);
            AttachedFilesPanel.Items.Remove(chip);
            // The panel is checked against both lists, so it collapses only when no images and no
            // files remain attached.
            if (_pendingImages.Count == 0 && _attachedFiles.Count == 0)
                AttachedFilesPanel.Visibility = Visibility.Collapsed;
        };
        chipPanel.Children.Add(removeBtn);

        chip.Child = chipPanel;
        // Adding any chip makes the panel visible whatever its previous state.
        AttachedFilesPanel.Items.Add(chip);
        AttachedFilesPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// 슬래시 명령어 도움말 팝업 — 기호별 기능 안내 + 사용 팁.
    /// </summary>
    private void ShowSlashHelpWindow()
    {
        // Brushes are read once when the dialog opens and kept for its lifetime.
        var bg = ThemeResourceHelper.Background(this);
        var fg = ThemeResourceHelper.Primary(this);
        var secondaryFg = ThemeResourceHelper.Secondary(this);
        var accent = ThemeResourceHelper.Accent(this);
        var itemBg = ThemeResourceHelper.ItemBg(this);
        var hoverBg = ThemeResourceHelper.HoverBg(this);

        // With no window chrome and a transparent background, the rounded outerBorder and its
        // shadow form the visible window. That is why the title bar and close button below are
        // built by hand. Owner and CenterOwner centre the dialog over the chat window.
        var win = new Window
        {
            Title = "AX Agent — 슬래시 명령어 도움말",
            Width = 560, Height = 640,
            MinWidth = 440, MinHeight = 500,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ResizeMode = ResizeMode.CanResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            Icon = this.Icon,
        };

        // The 10 px margin leaves room inside the transparent window for the drop shadow to
        // render.
        var outerBorder = new Border
        {
            Background = bg,
            CornerRadius = new CornerRadius(16),
            BorderBrush = ThemeResourceHelper.Border(this),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(10),
            Effect = new DropShadowEffect
            {
                Color = Colors.Black, BlurRadius = 20, ShadowDepth = 4, Opacity = 0.3
            },
        };

        // Row 0 is the fixed 52 px title bar; row 1 takes the rest for the scrollable body.
        var mainPanel = new Grid();
        mainPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(52) });
        mainPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // ── 제목 바 ──
        var titleBar = new Border
        {
            CornerRadius = new CornerRadius(16, 16, 0, 0),
            Background = new LinearGradientBrush(
                System.Windows.Media.Color.FromRgb(0x1A, 0x1B, 0x2E),
                System.Windows.Media.Color.FromRgb(0x3B, 0x4E, 0xCC),
                new System.Windows.Point(0, 0),
                new System.Windows.Point(1, 1)),
            Padding = new Thickness(20, 0, 20, 0),
        };

        var titleGrid = new Grid();
        var titlePanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        titlePanel.Children.Add(new TextBlock
        {
            Text = "\uE946", FontFamily = ThemeResourceHelper.SegoeMdl2, FontSize = 16,
            Foreground = System.Windows.Media.Brushes.LightCyan, Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        titlePanel.Children.Add(new TextBlock
        {
            Text = "슬래시 명령어 (/ Commands)", FontSize = 15, FontWeight = FontWeights.SemiBold,
            Foreground = System.Windows.Media.Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
        });
        titleGrid.Children.Add(titlePanel);

        // The close control is a Border rather than a Button, so hover feedback and clicking are
        // wired up by hand below.
        var closeBtn = new Border
        {
            Width = 30, Height = 30, CornerRadius = new CornerRadius(8),
            Background = System.Windows.Media.Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.Hand,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = "\uE711", FontFamily = ThemeResourceHelper.SegoeMdl2, FontSize = 11,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x88, 0xAA, 0xFF, 0xCC)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        closeBtn.MouseEnter += (_, _) => closeBtn.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF));
        closeBtn.MouseLeave += (_, _) => closeBtn.Background = System.Windows.Media.Brushes.Transparent;
        // Marking the press handled stops it bubbling to the title bar's DragMove handler, which
        // would otherwise run on a closing window.
        closeBtn.MouseLeftButtonDown += (_, me) => { me.Handled = true; win.Close(); };
        titleGrid.Children.Add(closeBtn);

        titleBar.Child = titleGrid;
        mainPanel.Children.Add(titleBar);
        Grid.SetRow(titleBar, 0);

        // ── 본문 ──
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(20, 14, 20, 20),
        };

        // Body order: intro text, common commands, development commands, optional skills, divider,
        // tips.
        var content = new StackPanel();
        content.Children.Add(new TextBlock
        {
            Text = "입력창에 /를 입력하면 사용할 수 있는 명령어가 표시됩니다.\n" +
                   "명령어를 선택한 후 내용을 입력하면 해당 기능이 적용됩니다.",
            FontSize = 12, Foreground = secondaryFg, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16), LineHeight = 20,
        });

        // 공통 명령어 섹션
        AddHelpSection(content, "📌 공통 명령어", "모든 탭(Chat, Cowork, Code)에서 사용 가능", fg, secondaryFg, accent, itemBg, hoverBg,
            ("/summary",    "텍스트/문서를 핵심 포인트 중심으로 요약합니다."),
            ("/translate",  "텍스트를 영어로 번역합니다. 원문의 톤을 유지합니다."),
            ("/explain",    "내용을 쉽고 자세하게 설명합니다. 예시를 포함합니다."),
            ("/fix",        "맞춤법, 문법, 자연스러운 표현을 교정합니다."));

        // 개발 명령어 섹션
        AddHelpSection(content, "🛠️ 개발 명령어", "Cowork, Code 탭에서만 사용 가능", fg, secondaryFg, accent, itemBg, hoverBg,
            ("/review",    "Git diff를 분석하여 버그, 성능, 보안 이슈를 찾습니다."),
            ("/pr",        "변경사항을 PR 설명 형식(Summary, Changes, Test Plan)으로 요약합니다."),
            ("/test",      "코드에 대한 단위 테스트를 자동 생성합니다."),
            ("/structure", "프로젝트의 폴더/파일 구조를 분석하고 설명합니다."),
            ("/build",     "프로젝트를 빌드합니다. 오류 발생 시 분석합니다."),
            ("/search",    "자연어로 코드베이스를 시맨틱 검색합니다."));

        // 스킬 섹션 (로드된 스킬이 있으면)
        var skills = TortaRio.Services.Agent.SkillService.Skills;
        // The skills section appears only when at least one skill is loaded. Each name gets a
        // leading slash, e.g. a skill named deploy is listed as /deploy, and the subtitle shows
        // the count.
        if (skills.Count > 0)
        {
            var skillItems = skills.Select(s => ("/" + s.Name, s.Description)).ToArray();
            AddHelpSection(content, "⚡ 스킬 명령어",
                $"{skills.Count}개 로드됨 — %APPDATA%\\TortaRio\\skills\\에서 추가 가능",
                fg, secondaryFg, accent, itemBg, hoverBg, skillItems);
        }

        // 사용 팁
        content.Children.Add(new Border
        {
            Height = 1, Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x1E, 0xFF, 0xFF, 0xFF)),
            Margin = new Thickness(0, 12, 0, 12),
        });
        var tipPanel = new StackPanel();
        tipPanel.Children.Add(new TextBlock
        {
            Text = "💡 사용 팁", FontSize = 13, FontWeight = FontWeights.SemiBold,
            Foreground = fg, Margin = new Thickness(0, 0, 0, 8),
        });
        // The tips are fixed text, each rendered below as a bulleted, wrapping line.
        string[] tips =
        {
            "/ 입력 시 현재 탭에 맞는 명령어만 자동완성됩니다.",
            "파일을 드래그하면 유형별 AI 액션 팝업이 나타납니다.",
            "스킬 파일(*.skill.md)을 추가하면 나만의 워크플로우를 만들 수 있습니다.",
            "Cowork/Code 탭에서 에이전트가 도구를 활용하여 더 강력한 작업을 수행합니다.",
        };
        foreach (var tip in tips)
        {
            tipPanel.Children.Add(new TextBlock
            {
                Text = $"• {tip}", FontSize = 12, Foreground = secondaryFg,
                Margin = new Thickness(8, 2, 0, 2), TextWrapping = TextWrapping.Wrap,
                LineHeight = 18,
            });
        }
        content.Children.Add(tipPanel);

        scroll.Content = content;
        Grid.SetRow(scroll, 1);
        mainPanel.Children.Add(scroll);

        outerBorder.Child = mainPanel;
        win.Content = outerBorder;

        // WPF's DragMove throws when the left button is no longer pressed; the empty catch ignores
        // that case.
        titleBar.MouseLeftButtonDown += (_, me) => { try { win.DragMove(); } catch { } };
        // ShowDialog blocks until the help window closes, so this method returns only then.
        win.ShowDialog();
    }

    /// <summary>
    /// Appends a title, a subtitle and one hover-highlighted row per (command, description) pair.
    /// With params, callers can pass tuples inline or a ready array such as skillItems; empty items
    /// yield only the two headings.
    /// </summary>
    private static void AddHelpSection(StackPanel parent, string title, string subtitle,
        Brush fg, Brush secondaryFg, Brush accent, Brush itemBg, Brush hoverBg,
        params (string cmd, string desc)[] items)
    {
        parent.Children.Add(new TextBlock
        {
            Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold,
            Foreground = fg, Margin = new Thickness(0, 8, 0, 2),
        });
        parent.Children.Add(new TextBlock
        {
            Text = subtitle, FontSize = 11, Foreground = secondaryFg,
            Margin = new Thickness(0, 0, 0, 8),
        });

        foreach (var (cmd, desc) in items)
        {
            var row = new Border
            {
                Background = itemBg, CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 3, 0, 3),
            };
            var rowGrid = new Grid();
            // A fixed 120 px command column keeps descriptions aligned across every row and
            // section.
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var cmdText = new TextBlock
            {
                Text = cmd, FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = accent, VerticalAlignment = VerticalAlignment.Center,
                FontFamily = ThemeResourceHelper.Consolas,
            };
            Grid.SetColumn(cmdText, 0);
            rowGrid.Children.Add(cmdText);

            var descText = new TextBlock
            {
                Text = desc, FontSize = 12, Foreground = secondaryFg,
                VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
            };
            Grid.SetColumn(descText, 1);
            rowGrid.Children.Add(descText);

            row.Child = rowGrid;
            // Hover swaps to hoverBg, and leaving restores itemBg.
            row.MouseEnter += (_, _) => row.Background = hoverBg;
            row.MouseLeave += (_, _) => row.Background = itemBg;
            parent.Children.Add(row);
        }
    }

    // ─── 메시지 전송 ──────────────────────────────────────────────────────

    private async Task SendMessageAsync()
    {
        var rawText = InputBox.Text.Trim();
        // An active slash chip is prepended: chip "/fix" with input "hello" gives "/fix hello".
        // With empty input the result is "/fix", which is not empty, so the send proceeds.
        var text = _activeSlashCmd != null ? (_activeSlashCmd + " " + rawText).Trim() : rawText;
        // The chip is hidden before the guard below, so it is cleared even when the send is
        // rejected.
        HideSlashChip(false);
        if (string.IsNullOrEmpty(text) || _isStreaming) return;

        ClearPromptCardPlaceholder();
        // slashSystem, when present, becomes a system message in the request below.
        var (slashSystem, displayText) = ParseSlashCommand(text);
        // An action token of the command table (__CLEAR__, __MODEL__ ...) never goes to the model:
        // the command runs here. /verify sends its verification prompt in the token's place.
        if (slashSystem == "__VERIFY__") slashSystem = BuildVerifySystemPrompt("/verify");
        else if (slashSystem?.StartsWith("__", StringComparison.Ordinal) == true)
        {
            InputBox.Text = "";
            await RunSlashActionAsync(slashSystem, text);
            return;
        }
        // originTab is captured before any await, so the conversation id is recorded at the end
        // under the tab the send started from.
        var originTab = _activeTab;

        ChatConversation conv;
        // The conversation is created lazily on first send, tagged with the active tab.
        lock (_convLock)
        {
            if (_currentConversation == null)
                _currentConversation = new ChatConversation { Tab = _activeTab };
            conv = _currentConversation;
        }

        var userMsg = new ChatMessage { Role = "user", Content = text };
        lock (_convLock)
        {
            // The message is added before the count check below, so a new conversation counts
            // exactly one user message. Its title becomes the text, or the first 30 characters
            // plus "…" when longer, e.g. a 45-character message.
            conv.Messages.Add(userMsg);
        }

        // 첫 사용자 메시지로 대화 제목 설정
        if (conv.Messages.Count(m => m.Role == "user") == 1)
            conv.Title = text.Length > 30 ? text.Substring(0, 30) + "…" : text;
        UpdateChatTitle();

        AddMessageBubble("user", text, true, null);
        InputBox.Text = "";
        EmptyState.Visibility = Visibility.Collapsed;
        // Usage is recorded per tab at send time, before any reply arrives.
        UsageStatisticsService.RecordChat(_activeTab);
        ForceScrollToEnd();
        PlayRainbowGlow();

        // _isStreaming is set before the first await, so a second send or regenerate returns at
        // its guard.
        _isStreaming = true;
        BtnSend.IsEnabled  = false;
        BtnSend.Visibility = Visibility.Collapsed;
        BtnStop.Visibility = Visibility.Visible;
        // The pause button is shown only for the agent tabs.
        if (_activeTab == "Cowork" || _activeTab == "Code")
            BtnPause.Visibility = Visibility.Visible;
        _streamCts = new CancellationTokenSource();

        // The empty assistant placeholder keeps the stored order user then assistant; SkipLast(1)
        // below leaves it out of the request.
        var assistantMsg = new ChatMessage { Role = "assistant", Content = "" };
        lock (_convLock)
        {
            conv.Messages.Add(assistantMsg);
        }

        // streamText is the element the typing timer fills, tracked through _activeStreamText.
        var streamContainer = CreateStreamingContainer(out var streamText);
        MessagePanel.Children.Add(streamContainer);
        ForceScrollToEnd();

        // _cachedStreamContent holds the text received so far and _displayedLength how much of it
        // is already shown; both start empty for this turn.
        var sb = new StringBuilder();
        _activeStreamText    = streamText;
        _cachedStreamContent = "";
        _displayedLength     = 0;
        _cursorVisible       = true;
        _aiIconPulseStopped  = false;
        _cursorTimer.Start();
        _typingTimer.Start();
        _streamStartTime = DateTime.UtcNow;
        _elapsedTimer.Start();
        SetStatus("응답 생성 중...", true);

        ModelRouteResult routeResult = null;
        try
        {
            List<ChatMessage> sendMessages;
            lock (_convLock)
            {
                // The request list is copied under the lock, so the insertions and replacements
                // below never change conv.Messages.
                sendMessages = conv.Messages.SkipLast(1).ToList();
            }

            // Both inserts go to index 0, so the final order is slash prompt, conversation system
            // command, then history.
            if (!string.IsNullOrEmpty(conv.SystemCommand))
                sendMessages.Insert(0, new ChatMessage { Role = "system", Content = conv.SystemCommand });
            if (!string.IsNullOrEmpty(slashSystem))
                sendMessages.Insert(0, new ChatMessage { Role = "system", Content = slashSystem });

            // 첨부 파일 내용을 마지막 사용자 메시지에 덧붙임
            if (_attachedFiles.Count > 0)
            {
                // The file text goes only into the request copy, via a new ChatMessage; the stored
                // userMsg keeps its plain text and the file list.
                var fileContext = BuildFileContextPrompt();
                if (!string.IsNullOrEmpty(fileContext))
                {
                    var lastUserIdx = sendMessages.FindLastIndex(m => m.Role == "user");
                    if (lastUserIdx >= 0)
                        sendMessages[lastUserIdx] = new ChatMessage { Role = "user", Content = sendMessages[lastUserIdx].Content + fileContext };
                }
                // The file list is copied before _attachedFiles is cleared, so the stored message
                // keeps its own list.
                userMsg.AttachedFiles = _attachedFiles.ToList();
                _attachedFiles.Clear();
                RefreshAttachedFilesUI();
            }

            // 첨부 이미지를 마지막 사용자 메시지에 포함
            if (_pendingImages.Count > 0)
            {
                // Images are copied twice, once for the stored message and once for the request.
                // The replacement reuses the current Content, so file context appended above is
                // kept.
                userMsg.Images = _pendingImages.ToList();
                var lastUserIdx = sendMessages.FindLastIndex(m => m.Role == "user");
                if (lastUserIdx >= 0)
                    sendMessages[lastUserIdx] = new ChatMessage
                    {
                        Role    = "user",
                        Content = sendMessages[lastUserIdx].Content,
                        Images  = _pendingImages.ToList()
                    };
                _pendingImages.Clear();
                // Clearing Items removes every chip in the attachment panel.
                AttachedFilesPanel.Items.Clear();
                if (_attachedFiles.Count == 0)
                    AttachedFilesPanel.Visibility = Visibility.Collapsed;
            }

            // A route override is pushed only when the router returns a result, and finally clears
            // it only in that case.
            if (Llm.EnableAutoRouter)
            {
                routeResult = _router.Route(text);
                if (routeResult != null)
                {
                    _llm.PushRouteOverride(routeResult.Service, routeResult.Model);
                    SetStatus("라우팅: " + routeResult.DetectedIntent + " → " + routeResult.DisplayName, true);
                }
            }

            if (_activeTab is "Cowork" or "Code")
            {
                // The agent loop returns the whole reply at once; it is copied into
                // _cachedStreamContent for the display.
                var agentResponse = await RunAgentLoopAsync(_activeTab, sendMessages, _streamCts.Token);
                sb.Append(agentResponse);
                assistantMsg.Content = agentResponse;
                StopAiIconPulse();
                _cachedStreamContent = agentResponse;
            }
            else if (Llm.Streaming)
            {
                // Each chunk grows _cachedStreamContent. Awaiting an empty Background-priority
                // dispatcher call yields so rendering and the typing timer run between chunks.
                await foreach (var chunk in _llm.StreamAsync(sendMessages, _streamCts.Token))
                {
                    sb.Append(chunk);
                    StopAiIconPulse();
                    _cachedStreamContent = sb.ToString();
                    await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
                }
                _cachedStreamContent = sb.ToString();
                assistantMsg.Content = _cachedStreamContent;

                // 타이핑 효과가 남은 텍스트를 표시하도록 최대 600ms 대기
                var drainStart = DateTime.UtcNow;
                while (_displayedLength < _cachedStreamContent.Length &&
                       (DateTime.UtcNow - drainStart).TotalMilliseconds < 600)
                {
                    await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
                }
            }
            else
            {
                // In non-streaming mode the reply comes back in one call.
                var response = await _llm.SendAsync(sendMessages, _streamCts.Token);
                sb.Append(response);
                assistantMsg.Content = response;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation keeps any partial text; with nothing received, a placeholder is stored
            // instead.
            if (sb.Length == 0) sb.Append("(취소됨)");
            assistantMsg.Content = sb.ToString();
        }
        catch (Exception ex)
        {
            // An error replaces any partial text with the error message and adds a retry button.
            var errMsg = "⚠ 오류: " + ex.Message;
            sb.Clear();
            sb.Append(errMsg);
            assistantMsg.Content = errMsg;
            AddRetryButton();
        }
        finally
        {
            // Runs on success, cancellation and error alike, restoring the model label and idle
            // UI.
            if (routeResult != null)
            {
                _llm.ClearRouteOverride();
                UpdateModelLabel();
            }
            _cursorTimer.Stop();
            _elapsedTimer.Stop();
            _typingTimer.Stop();
            HideStickyProgress();
            StopRainbowGlow();
            _activeStreamText    = null;
            _elapsedLabel        = null;
            _cachedStreamContent = "";
            _isStreaming = false;
            BtnSend.IsEnabled  = true;
            BtnStop.Visibility = Visibility.Collapsed;
            BtnPause.Visibility = Visibility.Collapsed;
            BtnSend.Visibility = Visibility.Visible;
            // The token source is disposed and nulled once the turn ends.
            _streamCts?.Dispose();
            _streamCts = null;
            SetStatusIdle();
        }

        // assistantMsg.Content now holds the full reply, the partial or cancel text, or the error
        // message.
        FinalizeStreamingContainer(streamContainer, streamText, assistantMsg.Content, assistantMsg);
        AutoScrollIfNeeded();

        // A save failure is logged and shown as a toast; the conversation stays in memory and is
        // still listed.
        try
        {
            _storage.Save(conv);
        }
        catch (Exception ex)
        {
            LogService.Debug("대화 저장 실패: " + ex.Message);
            ShowToast("대화 저장 실패: " + ex.Message, "\uE783", 2000);
        }
        // Keyed by originTab rather than _activeTab.
        _tabConversationId[originTab] = conv.Id;
        RefreshConversationList();
    }

    /// <summary>마지막 AI 응답을 제거하고 다시 생성.</summary>
    private async Task RegenerateLastAsync()
    {
        // Does nothing while a reply is still in progress.
        if (_isStreaming) return;

        ChatConversation conv;
        lock (_convLock)
        {
            if (_currentConversation == null) return;
            conv = _currentConversation;
        }

        lock (_convLock)
        {
            // Only a trailing assistant message is removed; any other last message stays.
            if (conv.Messages.Count > 0 && conv.Messages[^1].Role == "assistant")
                conv.Messages.RemoveAt(conv.Messages.Count - 1);
        }

        // The panel's last child is removed as the bubble of that reply.
        if (MessagePanel.Children.Count > 0)
            MessagePanel.Children.RemoveAt(MessagePanel.Children.Count - 1);

        // The trimmed conversation is passed on so SendRegenerateAsync can request a new answer.
        await SendRegenerateAsync(conv);
    }
}
