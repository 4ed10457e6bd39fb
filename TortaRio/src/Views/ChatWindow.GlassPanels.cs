/*
 * Drives the chat window's side panels: a right-click menu for user-defined design moods, the
 * prompt watermark, the settings toggle, and a tabbed inline file preview. The preview keeps its
 * state in _previewTabs (ordered paths) and _activePreviewTab. Every change to them is followed by
 * RebuildPreviewTabs, which recreates all tab headers from scratch, and LoadPreviewContent, which
 * hides every viewer and then shows the one that matches the file extension. HTML and Markdown go
 * through a WebView2 that EnsureWebViewInitializedAsync sets up once with its own data folder. CSV
 * goes into a DataTable built with ParseCsvLine, and text types go into a scrolling TextBlock.
 * OpenPreviewPopupWindow renders the same kinds of file in a new standalone window with larger
 * limits.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using TortaRio.Models;
using TortaRio.Services.Agent;
using TortaRio.Views.Helpers;
using Microsoft.Web.WebView2.Core;

namespace TortaRio.Views;

public partial class ChatWindow
{
    /// <summary>커스텀 무드 우클릭 컨텍스트 메뉴 — 편집/삭제</summary>
    private void ShowCustomMoodContextMenu(Border anchor, string moodKey)
    {
        // With nothing to place the popup against, no menu is shown.
        if (anchor == null) return;

        // A new popup is built on every right-click and is not stored. StaysOpen false lets a
        // click elsewhere close it, and AllowsTransparency lets the rounded border and drop shadow
        // show over the window.
        var popup = new System.Windows.Controls.Primitives.Popup
        {
            PlacementTarget = anchor,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Right,
            StaysOpen = false,
            AllowsTransparency = true,
        };

        // Brushes are read from the current theme each time the menu opens, so the menu matches
        // whatever theme is active at that moment.
        var bg = ThemeResourceHelper.Background(this);
        var fg = ThemeResourceHelper.Primary(this);
        var fgSub = ThemeResourceHelper.Secondary(this);
        var border = ThemeResourceHelper.Border(this);

        var panel = new Border
        {
            Background = bg,
            CornerRadius = new CornerRadius(10),
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(4),
            MinWidth = 120,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 12, ShadowDepth = 2, Opacity = 0.3, Color = System.Windows.Media.Colors.Black,
            },
        };

        var menuStack = new StackPanel();

        // 편집
        var editItem = CreateContextMenuItem("\uE70F", "편집", fg, fgSub);
        // The popup is closed first so it does not sit over the dialog. The mood is looked up
        // again by key at click time, and if it has been removed in the meantime, nothing opens.
        editItem.MouseLeftButtonDown += (_, _) =>
        {
            popup.IsOpen = false;
            var entry = Llm.CustomMoods.FirstOrDefault(c => c.Key == moodKey);
            if (entry != null) ShowCustomMoodDialog(entry);
        };
        menuStack.Children.Add(editItem);

        // 삭제
        var deleteItem = CreateContextMenuItem("\uE74D", "삭제", new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xEF, 0x44, 0x44)), fgSub);
        deleteItem.MouseLeftButtonDown += (_, _) =>
        {
            popup.IsOpen = false;
            var confirm = CustomMessageBox.Show("이 디자인 무드를 삭제하시겠습니까?", "무드 삭제",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm == MessageBoxResult.Yes)
            {
                // RemoveAll deletes every entry with this key, so duplicates go together. The
                // steps that follow run in order: the selection falls back if needed, settings are
                // saved, TemplateService is reloaded with the shortened list, and the bottom bar
                // is rebuilt so the deleted mood no longer appears.
                Llm.CustomMoods.RemoveAll(c => c.Key == moodKey);
                if (_selectedMood == moodKey) _selectedMood = "modern"; // 선택 중인 무드 삭제 시 modern으로 복귀
                _settings.Save();
                TemplateService.LoadCustomMoods(Llm.CustomMoods);
                BuildBottomBar(); // 무드 바 갱신
            }
        };
        menuStack.Children.Add(deleteItem);

        // The tree is popup, then bordered panel, then a vertical stack of items. Opening it last
        // places it to the right of the anchor.
        panel.Child = menuStack;
        popup.Child = panel;
        popup.IsOpen = true;
    }

    /// <summary>포커스 해제 시 placeholder (텍스트 비어있을 때만)</summary>
    private void ShowPlaceholder()
    {
        // Does nothing when no prompt card placeholder is pending. Otherwise it shows that text as
        // the watermark, empties the input and keeps focus in the box, so the hint is visible
        // while the cursor stays ready for typing.
        if (string.IsNullOrEmpty(_promptCardPlaceholder)) return;
        InputWatermark.Text = _promptCardPlaceholder;
        InputWatermark.Visibility = Visibility.Visible;
        InputBox.Text = "";
        InputBox.Focus();
    }


    /// <summary>프롬프트 카드 placeholder 해제 (카드 클릭 시 호출)</summary>
    private void ClearPromptCardPlaceholder()
    {
        // Setting null stops both ShowPlaceholder and UpdateWatermarkVisibility from showing the
        // watermark until a new placeholder is assigned.
        _promptCardPlaceholder = null;
        InputWatermark.Visibility = Visibility.Collapsed;
    }

    /// <summary>설정 버튼 클릭 — Shift+클릭: 채팅 내 패널, 일반 클릭: 설정 창</summary>
    private void BtnSettings_Click(object sender, RoutedEventArgs e)
    {
        // Shift+클릭 → 채팅 내부 설정 패널
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            // Keyboard.Modifiers is read at the moment of the click, so holding Shift while
            // clicking picks the in-window panel.
            ToggleSettingsPanel();
        }
        else
        {
            // Acts only when the running application is App; otherwise the click does nothing.
            if (Application.Current is App app) app.OpenSettingsFromChat();
        }
    }

    /// <summary>채팅 내 설정 패널 토글</summary>
    private void ToggleSettingsPanel()
    {
        if (SettingsPanel.IsOpen)
        {
            SettingsPanel.IsOpen = false;
        }
        else
        {
            // The mode passed to the panel follows the checked tab. Cowork wins over Code, and
            // Chat is the fallback when neither is checked or the tab controls are null.
            var mode = (TabCowork?.IsChecked == true) ? "Cowork" :
                       (TabCode?.IsChecked == true) ? "Code" : "Chat";
            // Settings are reloaded on every open, so the panel shows current values rather than
            // those from its last opening.
            SettingsPanel.LoadFromSettings(_settings, mode);
            // 닫기 요청 연결
            SettingsPanel.CloseRequested -= OnSettingsPanelClose;
            // Together with the removal just above, this keeps exactly one handler attached
            // however often the panel is opened. Adding without removing would stack another copy
            // on each open.
            SettingsPanel.CloseRequested += OnSettingsPanelClose;
            SettingsPanel.IsOpen = true;
        }
    }

    private void OnSettingsPanelClose(object? sender, EventArgs e)
    {
        SettingsPanel.IsOpen = false;
    }

    // ─── 파일 미리보기 ───

    /// <summary>파일 미리보기 창 표시 (독립 윈도우)</summary>
    private void TryShowPreview(string? filePath)
    {
        // Null, empty and nonexistent paths are ignored. The currently selected mood is passed to
        // PreviewWindow along with the path.
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return;
        PreviewWindow.ShowPreview(filePath, _selectedMood);
    }

    /// <summary>인라인 미리보기 패널 표시 (탭 추가)</summary>
    private void ShowPreviewPanel(string filePath)
    {
        // 이미 열린 탭이면 전환, 아니면 추가
        if (!_previewTabs.Contains(filePath, StringComparer.OrdinalIgnoreCase))
            _previewTabs.Add(filePath);

        // The Contains check above ignores case, so opening the same path with different casing
        // reuses the existing tab. RebuildPreviewTabs also compares without case, so the highlight
        // still lands on that tab.
        _activePreviewTab = filePath;

        // 패널 폭이 숨겨진 경우 복원
        if (PreviewColumn.Width.Value < 100)
        {
            // A width under 100 is treated as collapsed, since HidePreviewPanel and the toggle set
            // it to 0. It is restored to 420 with a 5-pixel splitter; a width of 100 or more that
            // the user dragged is kept.
            PreviewColumn.Width = new GridLength(420);
            SplitterColumn.Width = new GridLength(5);
        }

        PreviewPanel.Visibility = Visibility.Visible;
        PreviewSplitter.Visibility = Visibility.Visible;
        // The toggle button is shown with the panel, so the panel can later be collapsed and
        // reopened without losing its tabs.
        BtnPreviewToggle.Visibility = Visibility.Visible;

        // Headers are rebuilt first, then content is loaded. LoadPreviewContent is async void, so
        // this method returns before any WebView initialisation has finished.
        RebuildPreviewTabs();
        LoadPreviewContent(filePath);
    }

    /// <summary>미리보기 탭 헤더 재구축</summary>
    private void RebuildPreviewTabs()
    {
        // Every call throws away all headers and separators and recreates them, so per-tab state
        // such as hover colour does not survive a rebuild. The handlers capture tabPath, not an
        // index.
        PreviewTabPanel.Children.Clear();

        var accent = ThemeResourceHelper.Accent(this);
        var fgSub = ThemeResourceHelper.Secondary(this);
        var fg = ThemeResourceHelper.Primary(this);
        var borderColor = ThemeResourceHelper.Border(this);

        // 탭 수가 많으면 폭을 동적으로 줄임
        var maxTabWidth = _previewTabs.Count <= 3 ? 200.0 : _previewTabs.Count <= 5 ? 140.0 : 100.0;

        // Tab width shrinks as tabs are added: up to 3 tabs get 200, 4 or 5 get 140, and 6 or more
        // get 100. The name text is capped 30 below that to leave room for the close button; with
        // 4 tabs, for example, the tab is 140 wide and the text 110.
        foreach (var tabPath in _previewTabs)
        {
            var tabName = System.IO.Path.GetFileName(tabPath);
            // The active tab is matched without regard to case, in the same way ShowPreviewPanel
            // removes duplicate paths.
            var isActive = string.Equals(tabPath, _activePreviewTab, StringComparison.OrdinalIgnoreCase);

            // The active tab gets a faint white tint and an accent underline drawn as a 2-pixel
            // bottom border only. Inactive tabs are transparent.
            var tabBorder = new Border
            {
                Background = isActive
                    ? new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x15, 0xFF, 0xFF, 0xFF))
                    : System.Windows.Media.Brushes.Transparent,
                BorderBrush = isActive ? accent : System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0, 0, 0, isActive ? 2 : 0),
                Padding = new Thickness(8, 6, 4, 6),
                Cursor = System.Windows.Input.Cursors.Hand,
                MaxWidth = maxTabWidth,
            };

            var tabContent = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            tabContent.Children.Add(new TextBlock
            {
                Text = tabName,
                FontSize = 11,
                Foreground = isActive ? fg : fgSub,
                FontWeight = isActive ? FontWeights.SemiBold : FontWeights.Normal,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = tabBorder.MaxWidth - 30,
                ToolTip = tabPath,
            });

            // 닫기 버튼 — 강한 호버 효과
            var closeBg = new Border
            {
                Background = System.Windows.Media.Brushes.Transparent,
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(3, 2, 3, 2),
                Margin = new Thickness(5, 0, 0, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = isActive ? Visibility.Visible : Visibility.Hidden,
            };
            // The close button stays in the layout on every tab but is Hidden rather than
            // Collapsed on inactive ones, so tab widths do not jump when hovering reveals it.
            var closeIcon = new TextBlock
            {
                Text = "\uE711",
                FontFamily = ThemeResourceHelper.SegoeMdl2,
                FontSize = 10,
                Foreground = isActive ? fg : fgSub,
                VerticalAlignment = VerticalAlignment.Center,
            };
            closeBg.Child = closeIcon;
            closeBg.Tag = "close";
            // Hovering turns the close button red. Leaving restores the colours this tab was built
            // with, which each loop pass captures through isActive.
            closeBg.MouseEnter += (s, _) =>
            {
                if (s is Border b)
                {
                    b.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x40, 0xFF, 0x50, 0x50));
                    if (b.Child is TextBlock tb) tb.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0x60, 0x60));
                }
            };
            closeBg.MouseLeave += (s, _) =>
            {
                if (s is Border b)
                {
                    b.Background = System.Windows.Media.Brushes.Transparent;
                    if (b.Child is TextBlock tb) tb.Foreground = isActive ? fg : fgSub;
                }
            };
            // The event is marked handled before the tab closes, so the enclosing tab's click
            // handler does not run and the closed tab is not selected and reloaded again.
            closeBg.MouseLeftButtonUp += (_, e) =>
            {
                e.Handled = true;
                ClosePreviewTab(tabPath);
            };
            tabContent.Children.Add(closeBg);

            tabBorder.Child = tabContent;

            // 클릭 → 탭 전환 (닫기 버튼 클릭은 별도 핸들러에서 e.Handled=true)
            tabBorder.MouseLeftButtonUp += (_, e) =>
            {
                if (e.Handled) return;
                e.Handled = true;
                // Switching tabs only changes the active path and rebuilds the headers; the order
                // of the list stays the same.
                _activePreviewTab = tabPath;
                RebuildPreviewTabs();
                LoadPreviewContent(tabPath);
            };

            // 우클릭 → 탭 컨텍스트 메뉴
            tabBorder.MouseRightButtonUp += (_, e) =>
            {
                // Handled stops the right-click from bubbling further up the window's element
                // tree.
                e.Handled = true;
                ShowPreviewTabContextMenu(tabPath);
            };

            // 더블클릭 → 별도 창에서 열기
            // A double-click is recognised on button-down through ClickCount == 2 and opens the
            // file in its own window.
            tabBorder.MouseLeftButtonDown += (_, e) =>
            {
                if (e.Handled) return;
                if (e.ClickCount == 2)
                {
                    e.Handled = true;
                    OpenPreviewPopupWindow(tabPath);
                }
            };

            // 비활성 탭 호버 효과
            // Hover effects apply only to inactive tabs: entering tints the tab and reveals its
            // close button, and leaving hides them again. The active tab's look stays fixed until
            // the next rebuild.
            tabBorder.MouseEnter += (s, _) =>
            {
                if (s is Border b && !isActive)
                    b.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x10, 0xFF, 0xFF, 0xFF));
                if (!isActive) closeBg.Visibility = Visibility.Visible;
            };
            tabBorder.MouseLeave += (s, _) =>
            {
                if (s is Border b && !isActive)
                    b.Background = System.Windows.Media.Brushes.Transparent;
                if (!isActive) closeBg.Visibility = Visibility.Hidden;
            };

            PreviewTabPanel.Children.Add(tabBorder);

            // 탭 사이 구분선
            if (tabPath != _previewTabs[^1])
            {
                // A 1-pixel separator follows every tab except the last, which is found by
                // comparing with the last list entry. Three tabs, for example, give tab, line,
                // tab, line, tab.
                PreviewTabPanel.Children.Add(new Border
                {
                    Width = 1,
                    Height = 14,
                    Background = borderColor,
                    Margin = new Thickness(0, 4, 0, 4),
                    VerticalAlignment = VerticalAlignment.Center,
                });
            }
        }
    }

    /// <summary>탭 닫기 — 남은 탭이 없으면 패널 숨김</summary>
    private void ClosePreviewTab(string filePath)
    {
        _previewTabs.Remove(filePath);

        // Closing the last tab hands off to HidePreviewPanel, which also clears the active tab and
        // collapses the columns, so no rebuild is needed.
        if (_previewTabs.Count == 0)
        {
            HidePreviewPanel();
            return;
        }

        // 닫은 탭이 활성 탭이면 마지막 탭으로 전환
        if (string.Equals(filePath, _activePreviewTab, StringComparison.OrdinalIgnoreCase))
        {
            // The view falls back to the last remaining tab: closing the active B in [A, B, C]
            // makes C active. Closing an inactive tab leaves the active one and its content alone;
            // only the headers are rebuilt.
            _activePreviewTab = _previewTabs[^1];
            LoadPreviewContent(_activePreviewTab);
        }

        RebuildPreviewTabs();
    }

    /// <summary>파일 미리보기 로드</summary>
    private async void LoadPreviewContent(string filePath)
    {
        // The extension is lowercased, so .HTML and .html take the same branch.
        var ext = System.IO.Path.GetExtension(filePath).ToLowerInvariant();

        // 모든 프리뷰 요소 숨기기
        PreviewWebView.Visibility = Visibility.Collapsed;
        // All viewers are hidden first so that exactly one ends up visible for the chosen file.
        // Switching from a web page to a CSV tab therefore never leaves both on screen.
        PreviewTextScroll.Visibility = Visibility.Collapsed;
        PreviewDataGrid.Visibility = Visibility.Collapsed;
        PreviewEmpty.Visibility = Visibility.Collapsed;

        // A tab whose file was deleted after it was opened shows a message instead of throwing.
        if (!File.Exists(filePath))
        {
            PreviewEmpty.Text = "파일을 찾을 수 없습니다";
            PreviewEmpty.Visibility = Visibility.Visible;
            return;
        }

        try
        {
            switch (ext)
            {
                case ".html" or ".htm":
                    // Initialisation is awaited before Source is set, so the control is created
                    // with the environment from EnsureWebViewInitializedAsync rather than an
                    // implicit default one.
                    await EnsureWebViewInitializedAsync();
                    if (!string.Equals(filePath, _activePreviewTab, StringComparison.OrdinalIgnoreCase)) return;
                    // For an absolute path this produces a file URI, so the page loads straight
                    // from disk and relative links resolve against its folder.
                    PreviewWebView.Source = new Uri(filePath);
                    PreviewWebView.Visibility = Visibility.Visible;
                    break;

                case ".csv":
                    LoadCsvPreview(filePath);
                    PreviewDataGrid.Visibility = Visibility.Visible;
                    break;

                case ".md":
                    await EnsureWebViewInitializedAsync();
                    if (!string.Equals(filePath, _activePreviewTab, StringComparison.OrdinalIgnoreCase)) return;
                    var mdText = File.ReadAllText(filePath);
                    // Markdown is cut to 50,000 characters before rendering, which bounds the size
                    // of the HTML string handed to the WebView.
                    if (mdText.Length > 50000) mdText = mdText[..50000];
                    // The page is rendered with the currently selected mood, so the preview
                    // follows the chat's design mood at the time it loads.
                    var mdHtml = TemplateService.RenderMarkdownToHtml(mdText, _selectedMood);
                    PreviewWebView.NavigateToString(mdHtml);
                    PreviewWebView.Visibility = Visibility.Visible;
                    break;

                // These types are shown as raw text, with no formatting or highlighting.
                case ".txt" or ".json" or ".xml" or ".log":
                    // The file is read in full and then cut: a 60,000-character log shows its
                    // first 50,000 characters followed by a note that the rest is omitted.
                    var text = File.ReadAllText(filePath);
                    // 대용량 파일은 50000 자까지만 표시
                    if (text.Length > 50000) text = text[..50000] + "\n\n... (이후 생략)";
                    PreviewTextBlock.Text = text;
                    PreviewTextScroll.Visibility = Visibility.Visible;
                    break;

                default:
                    PreviewEmpty.Text = "미리보기할 수 없는 파일 형식입니다";
                    PreviewEmpty.Visibility = Visibility.Visible;
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any read, render or navigation error is shown in the text viewer instead of
            // escaping. An async void method would otherwise raise it on the dispatcher.
            PreviewTextBlock.Text = $"미리보기 오류: {ex.Message}";
            PreviewTextScroll.Visibility = Visibility.Visible;
        }
    }

    private System.Threading.Tasks.TaskCompletionSource<bool>? _webViewInitPending;

    /// <summary>WebView2 초기화 — 사용자 데이터 폴더 지정</summary>
    private async System.Threading.Tasks.Task EnsureWebViewInitializedAsync()
    {
        // The flag makes initialisation happen once per window. It is set only after success, so a
        // failed attempt is tried again on the next HTML or Markdown load.
        if (_webViewInitialized) return;
        if (_webViewInitPending != null) { await _webViewInitPending.Task; return; }
        _webViewInitPending = new System.Threading.Tasks.TaskCompletionSource<bool>();
        try
        {
            // Creating the environment on WebView2DataFolder keeps browser data in that folder
            // rather than the default location WebView2 would choose.
            var env = await CoreWebView2Environment.CreateAsync(
                userDataFolder: WebView2DataFolder);
            await PreviewWebView.EnsureCoreWebView2Async(env);
            _webViewInitialized = true;
        }
        catch (Exception ex)
        {
            // A failure is only logged. The caller then goes on to set Source or call
            // NavigateToString on the control as it stands.
            Services.LogService.Warn($"WebView2 초기화 실패: {ex.Message}");
        }
        finally
        {
            var pending = _webViewInitPending;
            _webViewInitPending = null;
            pending?.TrySetResult(true);
        }
    }

    /// <summary>CSV 파일 로드 — 간단한 파서</summary>
    private void LoadCsvPreview(string filePath)
    {
        try
        {
            // Every line is read into memory, even though at most 500 data rows are shown.
            var lines = File.ReadAllLines(filePath);
            // An empty file clears the grid's items and returns before any table is built.
            if (lines.Length == 0) { PreviewDataGrid.ItemsSource = null; return; }

            var dt = new System.Data.DataTable();
            // The first line is the header, and each parsed value becomes a column name. DataTable
            // rejects a duplicate name, and that error lands in the catch below.
            var headers = ParseCsvLine(lines[0]);
            foreach (var h in headers) dt.Columns.Add(h);

            // 최대 500 행만
            var maxRows = Math.Min(lines.Length, 501);
            // maxRows caps the index at 501, so rows 1 through 500 are read. A 2,000-line file
            // yields 500 rows, and a 10-line file yields 9.
            for (int i = 1; i < maxRows; i++)
            {
                var values = ParseCsvLine(lines[i]);
                var row = dt.NewRow();
                // Values beyond the header count are dropped, and missing trailing values stay
                // DBNull, so uneven rows still load.
                for (int j = 0; j < Math.Min(values.Length, headers.Length); j++)
                    row[j] = values[j];
                dt.Rows.Add(row);
            }

            // The table's DefaultView is bound as the grid's items.
            PreviewDataGrid.ItemsSource = dt.DefaultView;
        }
        catch (Exception ex)
        {
            PreviewTextBlock.Text = $"CSV 로드 오류: {ex.Message}";
            PreviewTextScroll.Visibility = Visibility.Visible;
            PreviewDataGrid.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>간단한 CSV 파서 (따옴표 처리)</summary>
    private static string[] ParseCsvLine(string line)
    {
        var result = new System.Collections.Generic.List<string>();
        var sb = new System.Text.StringBuilder();
        // inQuotes tracks whether the scanner is inside a quoted section; commas found there are
        // kept as text.
        bool inQuotes = false;

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (inQuotes)
            {
                // Inside quotes, a doubled quote is an escaped quote: one quote is appended and
                // the second is skipped, so the field "a""b" yields a"b.
                if (c == '"' && i + 1 < line.Length && line[i + 1] == '"')
                {
                    sb.Append('"');
                    i++;
                }
                else if (c == '"')
                {
                    // A lone quote ends the quoted section. Characters after it, up to the next
                    // comma, are still appended to the same field.
                    inQuotes = false;
                }
                else
                {
                    sb.Append(c);
                }
            }
            else
            {
                // A quote outside quotes starts quoting even in the middle of a field, and the
                // quote character itself is not kept.
                if (c == '"') inQuotes = true;
                else if (c == ',')
                {
                    // Each comma closes the current field, so empty fields between commas are
                    // kept: a,,b gives three values.
                    result.Add(sb.ToString());
                    sb.Clear();
                }
                else sb.Append(c);
            }
        }
        // The last field is added after the loop, so an empty line yields one empty value and a
        // trailing comma yields a trailing empty value.
        result.Add(sb.ToString());
        return result.ToArray();
    }

    private void HidePreviewPanel()
    {
        // All tab state is cleared, so the toggle finds no tabs to reopen. This runs both when the
        // last tab closes and when the close button is clicked.
        _previewTabs.Clear();
        _activePreviewTab = null;

        // Zero widths give the space back to the chat area. ShowPreviewPanel treats any width
        // under 100 as collapsed and restores 420.
        PreviewColumn.Width = new GridLength(0);
        SplitterColumn.Width = new GridLength(0);
        PreviewPanel.Visibility = Visibility.Collapsed;
        PreviewSplitter.Visibility = Visibility.Collapsed;
        PreviewWebView.Visibility = Visibility.Collapsed;
        PreviewTextScroll.Visibility = Visibility.Collapsed;
        PreviewDataGrid.Visibility = Visibility.Collapsed;

        // WebView2 NavigateToString으로 내용 제거
        try
        {
            // Navigating to an empty page unloads the previous document. This is skipped until the
            // control has been initialised, and any failure is ignored because the panel is
            // already hidden.
            if (_webViewInitialized)
                PreviewWebView.CoreWebView2?.NavigateToString("<html></html>");
        }
        catch (Exception) { }
    }

    /// <summary>탭 바 클릭 시 미리보기 포커스 해제 (WebView2가 마우스 이벤트를 삼키는 문제 방지)</summary>
    private void PreviewTabBar_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // This runs on the tunnelling PreviewMouseDown, so it acts before any tab header handler
        // sees the click. Focus is moved only while the WebView holds it.
        if (PreviewWebView.IsFocused || PreviewWebView.IsKeyboardFocusWithin)
        {
            (sender as Border)?.Focus(); // 탭바로 포커스 이동
        }
    }

    private void BtnClosePreview_Click(object sender, RoutedEventArgs e)
    {
        // Unlike the toggle, this discards all tabs and hides the toggle button as well, so the
        // preview can only return through ShowPreviewPanel.
        HidePreviewPanel();
        BtnPreviewToggle.Visibility = Visibility.Collapsed;
    }

    private void BtnPreviewToggle_Click(object sender, RoutedEventArgs e)
    {
        // Collapsing keeps _previewTabs and _activePreviewTab, so the next click brings back the
        // same tabs.
        if (PreviewPanel.Visibility == Visibility.Visible)
        {
            PreviewPanel.Visibility = Visibility.Collapsed;
            PreviewSplitter.Visibility = Visibility.Collapsed;
            PreviewColumn.Width = new GridLength(0);
            SplitterColumn.Width = new GridLength(0);
        }
        else if (_previewTabs.Count > 0)
        {
            // Reopening happens only when tabs exist. It resets the width to 420, dropping any
            // dragged width, and reloads the active tab's content from disk.
            PreviewPanel.Visibility = Visibility.Visible;
            PreviewSplitter.Visibility = Visibility.Visible;
            PreviewColumn.Width = new GridLength(420);
            SplitterColumn.Width = new GridLength(5);
            RebuildPreviewTabs();
            if (_activePreviewTab != null) LoadPreviewContent(_activePreviewTab);
        }
    }

    private void BtnOpenExternal_Click(object sender, RoutedEventArgs e)
    {
        // Acts only on the active tab, and only when its file still exists. UseShellExecute lets
        // the shell pick the program registered for the file type.
        if (string.IsNullOrEmpty(_activePreviewTab) || !File.Exists(_activePreviewTab)) return;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = _activePreviewTab,
                UseShellExecute = true,
            });
        }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"외부 프로그램 실행 오류: {ex.Message}"); }
    }

    /// <summary>미리보기 탭 우클릭 컨텍스트 메뉴</summary>
    private void ShowPreviewTabContextMenu(string filePath)
    {
        // Only one tab menu exists at a time: any earlier one is closed before a new one is built
        // and stored in _previewTabPopup.
        if (_previewTabPopup != null) _previewTabPopup.IsOpen = false;

        var bg = ThemeResourceHelper.Background(this);
        var borderBrush = ThemeResourceHelper.Border(this);
        var fg = ThemeResourceHelper.Primary(this);
        var fgSecondary = ThemeResourceHelper.Secondary(this);
        var hoverBg = ThemeResourceHelper.HoverBg(this);

        var menuPanel = new StackPanel();

        // Local factory for menu items. Each item closes the stored popup before running its
        // action, so the menu is gone before any window or dialog opens.
        Border CreateItem(string icon, string iconColor, string text, Action action)
        {
            var item = new Border
            {
                Background = System.Windows.Media.Brushes.Transparent,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 6, 14, 6),
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(2, 0, 2, 0),
            };
            var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // An empty colour string uses the theme's secondary brush; any other string is parsed
            // by ColorConverter, for example a #RRGGBB value.
            var iconBlock = new TextBlock
            {
                Text = icon,
                FontFamily = ThemeResourceHelper.SegoeMdl2,
                FontSize = 13,
                Width = 28,
                Foreground = string.IsNullOrEmpty(iconColor)
                    ? fgSecondary
                    : new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(iconColor)),
                VerticalAlignment = VerticalAlignment.Center,
            };
            sp.Children.Add(iconBlock);
            sp.Children.Add(new TextBlock
            {
                Text = text,
                FontSize = 12,
                Foreground = fg,
                VerticalAlignment = VerticalAlignment.Center,
            });
            item.Child = sp;
            item.MouseEnter += (_, _) => { item.Background = hoverBg; };
            item.MouseLeave += (_, _) => { item.Background = System.Windows.Media.Brushes.Transparent; };
            item.MouseLeftButtonUp += (_, _) =>
            {
                if (_previewTabPopup != null) _previewTabPopup.IsOpen = false;
                action();
            };
            return item;
        }

        Border CreateDivider()
        {
            return new Border
            {
                Height = 1,
                Background = borderBrush,
                Margin = new Thickness(8, 3, 8, 3),
            };
        }

        // 외부 프로그램으로 열기
        menuPanel.Children.Add(CreateItem("\uE8A7", "#64B5F6", "외부 프로그램으로 열기", () =>
        {
            // Opens the right-clicked tab's file, which need not be the active one. Failures only
            // go to debug output.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = filePath, UseShellExecute = true }); }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"외부 프로그램 실행 오류: {ex.Message}"); }
        }));

        // 폴더에서 보기
        menuPanel.Children.Add(CreateItem("\uE838", "#FFB74D", "파일 위치 열기", () =>
        {
            // GetDirectoryName returns null for a root path, and then nothing opens. Otherwise the
            // shell opens the folder itself.
            var dir = System.IO.Path.GetDirectoryName(filePath);
            if (dir != null)
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = dir, UseShellExecute = true });
        }));

        // 팝업 윈도우
        menuPanel.Children.Add(CreateItem("\uE8A7", "#81C784", "별도 창에서 보기", () =>
        {
            OpenPreviewPopupWindow(filePath);
        }));

        menuPanel.Children.Add(CreateDivider());

        // 경로 복사
        menuPanel.Children.Add(CreateItem("\uE8C8", "", "경로 복사", () =>
        {
            Clipboard.SetText(filePath);
        }));

        menuPanel.Children.Add(CreateDivider());

        // 이 탭 닫기
        menuPanel.Children.Add(CreateItem("\uE711", "#EF5350", "이 탭 닫기", () =>
        {
            ClosePreviewTab(filePath);
        }));

        // 다른 탭 닫기 (탭이 2개 이상일 때만)
        if (_previewTabs.Count > 1)
        {
            // Offered only when there are two or more tabs. It replaces the list with just this
            // path, makes it active, then rebuilds and reloads, whether or not the tab was active
            // before.
            menuPanel.Children.Add(CreateItem("\uE8BB", "#EF5350", "다른 탭 모두 닫기", () =>
            {
                _previewTabs.Clear();
                _previewTabs.Add(filePath);
                _activePreviewTab = filePath;
                RebuildPreviewTabs();
                LoadPreviewContent(filePath);
            }));
        }

        var menuBorder = new Border
        {
            Background = bg,
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(4, 6, 4, 6),
            MinWidth = 180,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 16, Opacity = 0.4, ShadowDepth = 4,
                Color = System.Windows.Media.Colors.Black,
            },
        };
        menuBorder.Child = menuPanel;

        // MousePoint placement opens the menu at the cursor, and StaysOpen false closes it on an
        // outside click. The Fade animation only plays because AllowsTransparency is true.
        _previewTabPopup = new System.Windows.Controls.Primitives.Popup
        {
            Child = menuBorder,
            Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint,
            StaysOpen = false,
            AllowsTransparency = true,
            PopupAnimation = System.Windows.Controls.Primitives.PopupAnimation.Fade,
        };
        _previewTabPopup.IsOpen = true;
    }

    /// <summary>파일 미리보기 팝업 윈도우 열기</summary>
    private void OpenPreviewPopupWindow(string filePath)
    {
        // Nonexistent files are ignored. Each call creates a separate, non-modal window, so the
        // same file can be open in several windows at once.
        if (!File.Exists(filePath)) return;

        var ext = System.IO.Path.GetExtension(filePath).ToLowerInvariant();
        var fileName = System.IO.Path.GetFileName(filePath);

        var bg = ThemeResourceHelper.Background(this);
        var fg = ThemeResourceHelper.Primary(this);

        // The window is a fixed 900×700, centred on screen, with the theme background read when it
        // is created.
        var popupWindow = new Window
        {
            Title = $"미리보기 — {fileName}",
            Width = 900,
            Height = 700,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Background = bg,
        };

        FrameworkElement content;

        switch (ext)
        {
            case ".html" or ".htm":
                // Each HTML window gets its own WebView2, initialised with no explicit
                // environment. Initialisation waits for Loaded so it runs once the control is in
                // the window.
                var wv = new Microsoft.Web.WebView2.Wpf.WebView2();
                wv.Loaded += async (_, _) =>
                {
                    try
                    {
                        await wv.EnsureCoreWebView2Async();
                        wv.Source = new Uri(filePath);
                    }
                    catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"HTML 미리보기 로드 오류: {ex.Message}"); }
                };
                content = wv;
                break;

            case ".md":
                // Markdown → HTML 렌더링 후 별도 창에 표시
                var mdWv = new Microsoft.Web.WebView2.Wpf.WebView2();
                // The mood is captured now, so a mood change before the window loads does not
                // affect the rendered page.
                var mdMood = _selectedMood;
                mdWv.Loaded += async (_, _) =>
                {
                    // Markdown is read and rendered inside Loaded, after the window is shown. The
                    // limit here is 100,000 characters, twice the inline panel's.
                    try
                    {
                        var mdText = File.ReadAllText(filePath);
                        if (mdText.Length > 100000) mdText = mdText[..100000];
                        var mdHtml = TemplateService.RenderMarkdownToHtml(mdText, mdMood);
                        await mdWv.EnsureCoreWebView2Async();
                        mdWv.NavigateToString(mdHtml);
                    }
                    catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"Markdown 미리보기 로드 오류: {ex.Message}"); }
                };
                content = mdWv;
                break;

            case ".csv":
                // CSV → DataGrid로 확장 표시
                var csvGrid = new System.Windows.Controls.DataGrid
                {
                    AutoGenerateColumns = true,
                    IsReadOnly = true,
                    Background = System.Windows.Media.Brushes.Transparent,
                    Foreground = System.Windows.Media.Brushes.White,
                    BorderThickness = new Thickness(0),
                    FontSize = 12,
                };
                try
                {
                    var csvLines = File.ReadAllLines(filePath);
                    if (csvLines.Length > 0)
                    {
                        var dt = new System.Data.DataTable();
                        var headers = ParseCsvLine(csvLines[0]);
                        foreach (var h in headers) dt.Columns.Add(h);
                        // The window allows up to 1,000 data rows (indexes below 1001), against
                        // 500 in the panel. Values beyond the column count are dropped.
                        for (int i = 1; i < Math.Min(csvLines.Length, 1001); i++)
                        {
                            var values = ParseCsvLine(csvLines[i]);
                            var row = dt.NewRow();
                            for (int j = 0; j < Math.Min(values.Length, dt.Columns.Count); j++)
                                row[j] = values[j];
                            dt.Rows.Add(row);
                        }
                        csvGrid.ItemsSource = dt.DefaultView;
                    }
                }
                catch (Exception) { }
                // Parse errors are swallowed, so the window shows whatever the grid holds, empty
                // if the table was never bound.
                content = csvGrid;
                break;

            default:
                // 텍스트 파일
                var text = File.ReadAllText(filePath);
                // Every other extension, including those the panel rejects, is read as text and
                // shown in a wrapped monospaced block, cut at 100,000 characters with a note that
                // the rest is omitted.
                if (text.Length > 100000) text = text[..100000] + "\n\n... (이후 생략)";
                var sv = new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Padding = new Thickness(20),
                    Content = new TextBlock
                    {
                        Text = text,
                        TextWrapping = TextWrapping.Wrap,
                        FontFamily = ThemeResourceHelper.Consolas,
                        FontSize = 13,
                        Foreground = fg,
                    },
                };
                content = sv;
                break;
        }

        popupWindow.Content = content;
        // Show returns at once, and the window then lives on its own, apart from the preview panel
        // and its tabs.
        popupWindow.Show();
    }
}
