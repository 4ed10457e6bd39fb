/*
 * Drives three parts of the chat window: the sticky agent progress bar's finish-and-hide sequence,
 * a side panel that lists the current work folder as a tree, and a status bar fed by agent events.
 * BuildFileTree hands a counter by reference to the recursive PopulateDirectory. File items open a
 * preview on double-click and a popup menu on right-click. RefreshFileTreeIfVisible debounces
 * rebuilds through a single timer field. The progress code treats a non-null _progressElapsedTimer
 * as an active run and re-checks it after each delay, while _statusSpinStoryboard is non-null only
 * while the status spinner turns.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace TortaRio.Views;
public partial class ChatWindow
{
    #region Progress Bar

    private void HideStickyProgress()
    {
        // Nulling the elapsed timer comes first because the delayed callbacks below read a null
        // field as "no new run". If the field is non-null again when they fire, they abandon the
        // hide.
        _progressElapsedTimer?.Stop();
        _progressElapsedTimer = null;

        // A bar that is already hidden gets no completion state and no timer.
        if (AgentProgressBar.Visibility != Visibility.Visible) return;

        // Show completion state before hiding
        ProgressIcon.Text = "\uE930";
        ProgressStepLabel.Text = "작업 완료";
        ProgressPercent.Text = "100%";

        // Animate fill to 100%
        if (ProgressFill.Parent is Border barInner)
        {
            // Grows the fill from its current width to the parent Border's full inner width over
            // 200 ms, so the bar visibly reaches the end.
            var finishAnim = new System.Windows.Media.Animation.DoubleAnimation(
                ProgressFill.Width, barInner.ActualWidth, TimeSpan.FromMilliseconds(200));
            ProgressFill.BeginAnimation(WidthProperty, finishAnim);
        }

        // Wait 3s so user can see the completion, then hide with fade
        var hideTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        // The timer stops itself on its first tick, so this handler runs only once.
        hideTimer.Tick += (_, _) =>
        {
            hideTimer.Stop();
            // A non-null timer here means progress restarted during the 3 s wait, so the bar stays
            // visible and no fade starts.
            if (_progressElapsedTimer != null) return;
            var fade = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(300));
            fade.Completed += (_, _) =>
            {
                // This is checked again because a run can start during the 300 ms fade. The held
                // opacity animation must be removed before Opacity = 1 can take effect.
                if (_progressElapsedTimer != null)
                {
                    AgentProgressBar.BeginAnimation(OpacityProperty, null);
                    AgentProgressBar.Opacity = 1;
                    return;
                }
                AgentProgressBar.Visibility = Visibility.Collapsed;
                AgentProgressBar.Opacity = 1;
                // Removing the width animation lets Width = 0 take effect, so the next run's fill
                // starts empty.
                ProgressFill.BeginAnimation(WidthProperty, null);
                ProgressFill.Width = 0;
            };
            AgentProgressBar.BeginAnimation(OpacityProperty, fade);
        };
        hideTimer.Start();
    }

    #endregion

    #region File Browser Panel

    /// <summary>파일 탐색기 패널 토글.</summary>
    private void ToggleFileBrowser()
    {
        // Every toggle writes the new state to ShowFileBrowser and saves settings. The tree is
        // rebuilt only when the panel is shown, so reopening reflects the folder's current
        // contents.
        if (FileBrowserPanel.Visibility == Visibility.Visible)
        {
            FileBrowserPanel.Visibility = Visibility.Collapsed;
            _settings.Settings.Llm.ShowFileBrowser = false;
        }
        else
        {
            FileBrowserPanel.Visibility = Visibility.Visible;
            _settings.Settings.Llm.ShowFileBrowser = true;
            BuildFileTree();
        }
        _settings.Save();
    }

    private void BtnFileBrowserRefresh_Click(object sender, RoutedEventArgs e) => BuildFileTree();

    /// <summary>작업 폴더를 탐색기에서 열기.</summary>
    private void BtnFileBrowserOpenFolder_Click(object sender, RoutedEventArgs e)
    {
        var workFolder = GetCurrentWorkFolder();
        if (string.IsNullOrEmpty(workFolder) || !Directory.Exists(workFolder)) return;
        try
        {
            // With UseShellExecute the folder path goes to the shell, which opens it in its
            // default folder view. Launch failures are ignored.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = workFolder, UseShellExecute = true
            });
        }
        catch { }
    }

    /// <summary>
    /// Only collapses the panel; unlike ToggleFileBrowser it neither changes nor saves
    /// ShowFileBrowser.
    /// </summary>
    private void BtnFileBrowserClose_Click(object sender, RoutedEventArgs e)
    {
        FileBrowserPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>파일 트리 빌드 — 현재 작업 폴더 기준, 최대 4레벨, 200항목.</summary>
    private void BuildFileTree()
    {
        // Clearing first makes a rebuild replace everything, including an earlier "select a work
        // folder" placeholder.
        FileTreeView.Items.Clear();
        var workFolder = GetCurrentWorkFolder();
        if (string.IsNullOrEmpty(workFolder) || !Directory.Exists(workFolder))
        {
            FileTreeView.Items.Add(new TreeViewItem { Header = "작업 폴더를 선택하세요", IsEnabled = false });
            return;
        }

        FileBrowserTitle.Text = "파일 탐색기 — " + Path.GetFileName(workFolder);
        // The root call and every eager recursion below share this counter, so its 200 cap spans
        // all of them. Lazily loaded folders start their own counters.
        int count = 0;
        PopulateDirectory(new DirectoryInfo(workFolder), FileTreeView.Items, 0, ref count);
    }

    /// <summary>
    /// 디렉토리를 재귀적으로 TreeViewItem으로 채우기.
    /// 깊이 0은 펼친 상태, 깊이 0~2는 지연 로딩, 그보다 깊으면 즉시 채움. 최대 200항목.
    /// </summary>
    private void PopulateDirectory(DirectoryInfo dir, ItemCollection items, int depth, ref int count)
    {
        // Calls at depth 5 return at once, so folders at depth 4 show no contents. The count is
        // tested before each increment, so one counter allows at most 201 entries: 200 passes the
        // test and becomes 201.
        if (depth > 4 || count > 200) return;

        // If listing subfolders fails (for example, access denied), the remaining subfolders are
        // abandoned. The file listing below still runs in its own try.
        try
        {
            // Subfolders come first, in name order. Names in _ignoredDirs and names starting with
            // a dot are skipped without using up the count.
            foreach (var subDir in dir.GetDirectories().OrderBy(d => d.Name))
            {
                if (count > 200) break;
                if (_ignoredDirs.Contains(subDir.Name) || subDir.Name.StartsWith('.')) continue;

                count++;
                // depth < 1 means only top-level folders start expanded.
                var dirItem = new TreeViewItem
                {
                    Header = CreateFileTreeHeader("\uED25", subDir.Name, null),
                    Tag = subDir.FullName,
                    IsExpanded = depth < 1
                };

                // Folders at depths 0 to 2 get a placeholder and load on expand; those at depths 3
                // and 4 fill eagerly on the shared count. Example: expanding a depth-2 folder
                // loads depth-3 folders, which eagerly fill depth 4 and stop there.
                if (depth < 3)
                {
                    // 지연 로딩: 플레이스홀더 + Expanded 시 채우기
                    dirItem.Items.Add(new TreeViewItem { Header = "로딩 중..." });
                    // Expanded is a routed event, so it also reaches ancestor items' handlers when
                    // a nested item expands. The single-placeholder test makes those calls, and
                    // any re-expansion after the first load, do nothing.
                    dirItem.Expanded += (s, _) =>
                    {
                        if (s is TreeViewItem ti && ti.Items.Count == 1 &&
                            ti.Items[0] is TreeViewItem ph && ph.Header?.ToString() == "로딩 중...")
                        {
                            // A fresh counter per expanded folder gives each lazily loaded folder
                            // its own 200-entry budget, separate from the tree-wide count.
                            ti.Items.Clear(); int c = 0;
                            PopulateDirectory(subDir, ti.Items, depth + 1, ref c);
                        }
                    };
                    // 처음부터 펼쳐진 항목은 Expanded가 이미 지나갔으므로 바로 채우기
                    if (dirItem.IsExpanded)
                    {
                        // IsExpanded was set in the initializer before the handler was attached,
                        // so the handler never saw it. The placeholder is replaced with real
                        // contents right away, under its own counter.
                        dirItem.Items.Clear(); int initial = 0;
                        PopulateDirectory(subDir, dirItem.Items, depth + 1, ref initial);
                    }
                }
                else
                    PopulateDirectory(subDir, dirItem.Items, depth + 1, ref count);

                // The folder item joins the parent collection only after its own children are
                // built.
                items.Add(dirItem);
            }
        }
        catch { }

        // 파일 목록 — 이름순 정렬
        try
        {
            // Files follow the folders in name order on the same counter. A folder whose
            // subfolders used up the budget therefore lists no files.
            foreach (var file in dir.GetFiles().OrderBy(f => f.Name))
            {
                if (count > 200) break;
                count++;
                // Lowercasing lets ".PDF" and ".pdf" pick the same icon.
                var ext = file.Extension.ToLowerInvariant();
                var icon = GetFileIcon(ext);
                var size = FormatFileSize(file.Length);

                var capturedPath = file.FullName; // 클로저 캡처
                var fileItem = new TreeViewItem
                {
                    Header = CreateFileTreeHeader(icon, file.Name, size),
                    Tag = file.FullName
                };

                // 더블클릭 → 미리보기 (부모 전파 차단)
                fileItem.MouseDoubleClick += (s, e) =>
                {
                    e.Handled = true;
                    TryShowPreview(capturedPath);
                };

                // 우클릭 → 컨텍스트 메뉴 (우클릭 시 해당 항목 선택 후 메뉴)
                fileItem.MouseRightButtonUp += (s, e) =>
                {
                    e.Handled = true;
                    if (s is TreeViewItem ti)
                        ti.IsSelected = true;
                    ShowFileTreeContextMenu(capturedPath);
                };

                items.Add(fileItem);
            }
        }
        catch { }
    }

    /// <summary>파일 트리 항목 헤더 (아이콘 + 이름 + 크기).</summary>
    private static System.Windows.Controls.StackPanel CreateFileTreeHeader(string icon, string name, string? sizeText)
    {
        // Builds one horizontal row of glyph, name and optional size. Folders pass a null size, so
        // they get only the first two.
        var panel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // The Segoe MDL2 Assets font is what makes the codes from GetFileIcon display as icons
        // rather than plain text.
        panel.Children.Add(new TextBlock
        {
            Text = icon,
            FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            FontSize = 11,
            Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(156, 163, 175)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 5, 0)
        });
        panel.Children.Add(new TextBlock
        {
            Text = name, FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center
        });
        if (sizeText != null)
        {
            // The two leading spaces separate the size from the file name.
            panel.Children.Add(new TextBlock
            {
                Text = $"  {sizeText}",
                FontSize = 10,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(107, 114, 128)),
                VerticalAlignment = VerticalAlignment.Center
            });
        }
        return panel;
    }

    /// <summary>확장자별 아이콘 매핑.</summary>
    private static string GetFileIcon(string ext) => ext switch
    {
        ".html" or ".htm" => "\uEB41",
        ".xlsx" or ".xls" => "\uE9F9",
        ".docx" or ".doc" => "\uE8A5",
        ".pdf" => "\uEA90",
        ".csv" => "\uE80A",
        ".md" => "\uE70B",
        ".json" or ".xml" => "\uE943",
        ".png" or ".jpg" or ".jpeg" or ".gif" or ".svg" or ".webp" => "\uEB9F",
        ".cs" or ".py" or ".js" or ".ts" or ".java" or ".cpp" => "\uE943",
        ".txt" or ".log" => "\uE8A5",
        ".ps1" or ".bat" or ".cmd" or ".sh" => "\uE756",
        _ => "\uE7C3"
    };

    /// <summary>파일 크기 포맷 (B/KB/MB).</summary>
    private static string FormatFileSize(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:F1} KB",
        _ => $"{bytes / (1024.0 * 1024.0):F1} MB"
    };

    /// <summary>파일 트리 우클릭 — 미리보기, 외부 프로그램, 폴더에서 보기, 경로 복사.</summary>
    private void ShowFileTreeContextMenu(string filePath)
    {
        // Theme brushes are looked up each time the menu opens. Each one falls back to a fixed
        // colour when the resource is absent, so the menu still draws.
        var menuBg = TryFindResource("LauncherBackground") as System.Windows.Media.Brush
            ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 30, 46));
        var menuBorder = TryFindResource("BorderColor") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;
        var menuFg = TryFindResource("PrimaryText") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.White;
        var menuSecFg = TryFindResource("SecondaryText") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;
        var menuHoverBg = TryFindResource("HintBackground") as System.Windows.Media.Brush
            ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(24, 255, 255, 255));
        var deleteBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE7, 0x4C, 0x3C));

        // StaysOpen = false closes the popup on a click outside it, and MousePoint places it at
        // the cursor.
        var popup = new System.Windows.Controls.Primitives.Popup
        {
            StaysOpen = false,
            AllowsTransparency = true,
            PopupAnimation = System.Windows.Controls.Primitives.PopupAnimation.Fade,
            Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint
        };
        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(2) };

        // These local helpers capture this menu's panel and popup. The label colour defaults to
        // primary text unless an entry overrides it, which only Delete does.
        void AddMenuItem(string icon, string label, Action onClick, System.Windows.Media.Brush? iconColor = null,
            System.Windows.Media.Brush? labelColor = null)
            => CmdExecuteButtonHelpers.AddMenuItem(panel, popup, icon, label, onClick,
                labelColor ?? menuFg, menuSecFg, menuHoverBg, iconColor);

        void AddMenuSep()
            => CmdExecuteButtonHelpers.AddMenuSeparator(panel, menuBorder);

        // 미리보기
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        // Preview is offered only for extensions in _previewableExtensions. Every other entry is
        // always added.
        if (_previewableExtensions.Contains(ext))
        {
            AddMenuItem("\uE8A1", "미리보기", () =>
            {
                ShowFilePreview(filePath);
            });
        }

        // 외부 프로그램으로 열기
        AddMenuItem("\uE8A7", "외부 프로그램으로 열기", () =>
        {
            // The shell opens the file with whatever program is associated with it. Failures are
            // ignored.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = filePath, UseShellExecute = true }); } catch { }
        });

        // 폴더에서 보기
        AddMenuItem("\uED25", "폴더에서 보기", () =>
        {
            // The /select switch opens the containing folder with the file highlighted. The quotes
            // keep a path with spaces as one argument.
            try { System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{filePath}\""); } catch { }
        });

        // 경로 복사
        AddMenuItem("\uE8C8", "경로 복사", () =>
        {
            // The clipboard can fail to open while another process holds it, and that error is
            // ignored.
            try { System.Windows.Clipboard.SetText(filePath); } catch { }
        });

        AddMenuSep();

        // 이름 변경
        AddMenuItem("\uE8AC", "이름 변경", () =>
        {
            ShowFileTreeRenameDialog(filePath);
        });

        // 삭제
        AddMenuItem("\uE74D", "삭제", () =>
        {
            ShowFileTreeDeleteConfirm(filePath);
        }, deleteBrush, deleteBrush);

        var menuBorder2 = new Border
        {
            Background = menuBg,
            BorderBrush = menuBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(6),
            MinWidth = 200,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 16, ShadowDepth = 4, Opacity = 0.3,
                Color = System.Windows.Media.Colors.Black, Direction = 270
            },
            Child = panel,
        };
        popup.Child = menuBorder2;

        // Opening is queued on the dispatcher at Input priority, so the popup opens after the
        // current right-click handling finishes rather than inside it.
        Dispatcher.BeginInvoke(new Action(() => { popup.IsOpen = true; }),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>작업 폴더 트리 자동 감지 — 파일 생성/수정/삭제 시 트리 자동 갱신.</summary>
    private void RefreshFileTreeIfVisible()
    {
        // Nothing is scheduled while the panel is hidden; showing it through ToggleFileBrowser
        // rebuilds the tree anyway.
        if (FileBrowserPanel.Visibility != Visibility.Visible) return;
        // 디바운스: 마지막 호출 후 500ms 뒤에 갱신
        _fileBrowserRefreshTimer?.Stop();
        // Each call stops the previous timer and creates a new one, so only the last call of a
        // burst fires. Example: calls at 0, 200 and 400 ms give a single rebuild at about 900 ms.
        _fileBrowserRefreshTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _fileBrowserRefreshTimer.Tick += (_, _) =>
        {
            // Stopping inside the tick makes each burst produce exactly one rebuild.
            _fileBrowserRefreshTimer.Stop();
            BuildFileTree();
        };
        _fileBrowserRefreshTimer.Start();
    }
    #endregion

    #region Status Bar

    /// <summary>에이전트 이벤트를 상태바에 반영.</summary>
    private void UpdateStatusBar(TortaRio.Services.Agent.AgentEvent evt)
    {
        // Known tool names map to Korean display labels. Any other name, including null, passes
        // through unchanged.
        var toolName = evt.ToolName switch
        {
            "file_read" or "document_read" => "파일 읽기",
            "file_write" => "파일 쓰기",
            "file_edit" => "파일 수정",
            "html_create" => "HTML 생성",
            "xlsx_create" => "Excel 생성",
            "docx_create" => "Word 생성",
            "csv_create" => "CSV 생성",
            "md_create" => "Markdown 생성",
            "folder_map" => "폴더 탐색",
            "glob" => "파일 검색",
            "grep" => "내용 검색",
            "process" => "명령 실행",
            _ => evt.ToolName,
        };

        // Complete, Error and Paused stop the spinner. ToolResult passes spinning: false, which
        // only skips starting it, so a spinner already turning keeps turning. Event types not
        // listed leave the status as it was.
        switch (evt.Type)
        {
            case TortaRio.Services.Agent.AgentEventType.Thinking:
                SetStatus("생각 중...", spinning: true); break;
            case TortaRio.Services.Agent.AgentEventType.Planning:
                SetStatus($"계획 수립 중 — {evt.StepTotal}단계", spinning: true); break;
            case TortaRio.Services.Agent.AgentEventType.ToolCall:
                SetStatus($"{toolName} 실행 중...", spinning: true); break;
            case TortaRio.Services.Agent.AgentEventType.ToolResult:
                SetStatus(evt.Success ? $"{toolName} 완료" : $"{toolName} 실패", spinning: false); break;
            case TortaRio.Services.Agent.AgentEventType.StepStart:
                // The step summary is cut to 40 characters so the label stays short.
                SetStatus($"[{evt.StepCurrent}/{evt.StepTotal}] {TruncateForStatus(evt.Summary)}", spinning: true); break;
            case TortaRio.Services.Agent.AgentEventType.StepDone:
                SetStatus($"[{evt.StepCurrent}/{evt.StepTotal}] 단계 완료", spinning: true); break;
            case TortaRio.Services.Agent.AgentEventType.SkillCall:
                SetStatus($"스킬 실행 중: {TruncateForStatus(evt.Summary)}", spinning: true); break;
            case TortaRio.Services.Agent.AgentEventType.Complete:
                SetStatus("작업 완료", spinning: false); StopStatusAnimation(); break;
            case TortaRio.Services.Agent.AgentEventType.Error:
                SetStatus("오류 발생", spinning: false); StopStatusAnimation(); break;
            case TortaRio.Services.Agent.AgentEventType.Paused:
                SetStatus("⏸ 일시정지", spinning: false); StopStatusAnimation(); break;
            case TortaRio.Services.Agent.AgentEventType.Resumed:
                SetStatus("▶ 재개됨", spinning: true); break;
        }
    }

    private void SetStatus(string text, bool spinning)
    {
        if (StatusLabel != null) StatusLabel.Text = text;
        // Calls this on every spinning update; StartStatusAnimation ignores the call while a spin
        // is already running.
        if (spinning) StartStatusAnimation();
    }

    private void StartStatusAnimation()
    {
        // The non-null guard keeps repeated starts from stacking a second storyboard on the same
        // transform.
        if (_statusSpinStoryboard != null) return;
        var spin = new System.Windows.Media.Animation.DoubleAnimation
        {
            From = 0, To = 360,
            Duration = TimeSpan.FromSeconds(2),
            RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
        };
        _statusSpinStoryboard = new System.Windows.Media.Animation.Storyboard();
        System.Windows.Media.Animation.Storyboard.SetTarget(spin, StatusDiamond);
        // This path requires StatusDiamond's RenderTransform to be a RotateTransform. The angle
        // runs 0 to 360 every 2 s, forever.
        System.Windows.Media.Animation.Storyboard.SetTargetProperty(spin, new PropertyPath("(UIElement.RenderTransform).(RotateTransform.Angle)"));
        _statusSpinStoryboard.Children.Add(spin);
        _statusSpinStoryboard.Begin();
    }

    private void StopStatusAnimation()
    {
        // Stopping removes the animated angle, so the glyph returns to its base rotation. Nulling
        // the field lets the next start build a fresh storyboard.
        _statusSpinStoryboard?.Stop();
        _statusSpinStoryboard = null;
    }

    private void SetStatusIdle()
    {
        // Stops the spinner, shows the idle text and clears the elapsed and token readouts.
        StopStatusAnimation();
        if (StatusLabel != null) StatusLabel.Text = "대기 중";
        if (StatusElapsed != null) StatusElapsed.Text = "";
        if (StatusTokens != null) StatusTokens.Text = "";
    }

    private void UpdateStatusTokens(int inputTokens, int outputTokens)
    {
        if (StatusTokens == null) return;
        var settings = _settings.Settings.Llm;
        // Cost is estimated from the configured service and model, separately for input and output
        // tokens.
        var (costInput, costOutput) = TortaRio.Services.TokenEstimator.EstimateCost(
            inputTokens, outputTokens, settings.Service, settings.Model);
        var totalCost = costInput + costOutput;
        // The cost segment is appended only when the total is above zero; otherwise the line shows
        // counts only.
        var costStr = totalCost > 0 ? $" · {TortaRio.Services.TokenEstimator.FormatCost(totalCost)}" : "";
        // The up arrow precedes the input token count and the down arrow the output count.
        StatusTokens.Text =
            $"↑{TortaRio.Services.TokenEstimator.Format(inputTokens)} ↓{TortaRio.Services.TokenEstimator.Format(outputTokens)}{costStr}";
    }

    /// <summary>
    /// Example: a 50-character summary becomes its first 40 characters plus "…", 41 in all. Null or
    /// empty text gives "".
    /// </summary>
    private static string TruncateForStatus(string text, int max = 40)
    {
        if (string.IsNullOrEmpty(text)) return "";
        return text.Length > max ? text[..max] + "…" : text;
    }

    /// <summary>
    /// Accepts any string that ColorConverter parses, such as "#RRGGBB" or "#AARRGGBB".
    /// </summary>
    private static System.Windows.Media.SolidColorBrush BrushFromHex(string hex)
        => new((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
    #endregion

}
