/*
 * Implements three parts of the chat window's code-behind. First, a progress strip driven by agent
 * events: a plan shows it, each step start advances it, and completion fills it, fades it out and
 * resets it; a one-second timer updates the elapsed time. Second, a file tree of the current work
 * folder, with depth and item limits, lazy loading of deeper folders, double-click previews and a
 * right-click menu. Third, a paged slash-command popup that merges built-in commands with skills,
 * puts favourites first and moves a page-local selection with the wheel.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TortaRio.Services;
using TortaRio.Services.Agent;

namespace TortaRio.Views;

/// <summary>
/// LLM 채팅 창 — 다중 세션, 대화 이력, 코드 복사, Markdown 렌더링 지원.
///
/// 주요 기능:
///   - ChatSession 목록: 각 세션은 독립된 대화 기록 보유
///   - 최근 기록 패널: 날짜 구분 사이드바에 React 스타일 SVG 아이콘 표시
///   - MarkdownRenderer: 코드 블록 syntax highlighting + 복사 버튼
///   - LlmService.ChatAsync: 토큰 스트리밍 표시
///   - 세션 최대 20개 (LRU 자동 삭제)
/// </summary>
public partial class ChatWindow : Window
{
    // ─── AX Agent 고정 진행 표시줄 ──────────────────────────────────────────

    /// <summary>
    /// 에이전트 이벤트에 따라 고정 진행 표시줄을 갱신한다.
    /// Token 스트림이 아닌 Planning / StepStart / Complete 이벤트만 처리한다.
    /// </summary>
    private void UpdateAgentProgressBar(AgentEvent evt)
    {
        // Only three event types change the strip and every other type falls through untouched.
        // Planning must come first, because the update and hide paths both return early while the
        // strip is hidden.
        switch (evt.Type)
        {
            case AgentEventType.Planning:
                // A plan with a null or empty step list leaves the strip hidden, so the StepStart
                // events that follow are ignored.
                if (evt.Steps is { Count: > 0 })
                    ShowStickyProgress(evt.Steps.Count);
                break;

            case AgentEventType.StepStart:
                // Steps with no known total are skipped, so the fill never divides by zero here.
                if (evt.StepTotal <= 0) break;
                UpdateStickyProgress(evt.StepCurrent, evt.StepTotal, evt.Summary);
                break;

            case AgentEventType.Complete:
                HideStickyProgress();
                break;
        }
    }

    /// <summary>진행 표시줄을 "준비 중" 상태로 표시하고 경과 시간 타이머를 시작한다.</summary>
    private void ShowStickyProgress(int totalSteps)
    {
        // The start time is kept in a field so the timer tick can compute elapsed time without
        // capturing anything else.
        _progressStartTime = DateTime.Now;
        AgentProgressBar.Visibility = Visibility.Visible;
        ProgressIcon.Text           = "\uE768";                          // Play 아이콘
        ProgressStepLabel.Text      = $"작업 준비 중... (0/{totalSteps})";
        ProgressPercent.Text        = "0%";
        ProgressElapsed.Text        = "0:00";
        ProgressFill.Width          = 0;

        // 경과 시간 타이머 시작
        _progressElapsedTimer?.Stop();
        // Any earlier timer is stopped before a new one replaces it, so only one tick handler
        // updates the elapsed label.
        _progressElapsedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _progressElapsedTimer.Tick += (_, _) =>
        {
            var elapsed = DateTime.Now - _progressStartTime;
            // Under an hour the label shows minutes and seconds, for example 75 seconds as "1:15".
            // From one hour it also shows hours, so 3725 seconds becomes "1:02:05".
            ProgressElapsed.Text = elapsed.TotalHours >= 1
                ? elapsed.ToString(@"h\:mm\:ss")
                : elapsed.ToString(@"m\:ss");
        };
        _progressElapsedTimer.Start();
    }

    /// <summary>진행 표시줄의 스텝 텍스트와 채움 바를 갱신한다.</summary>
    private void UpdateStickyProgress(int currentStep, int totalSteps, string stepDescription)
    {
        // An update that arrives before ShowStickyProgress has made the strip visible is dropped.
        if (AgentProgressBar.Visibility != Visibility.Visible) return;

        // The percent is truncated, not rounded: step 2 of 5 gives ratio 0.4 and "40%", while step
        // 1 of 3 gives "33%".
        double ratio = totalSteps > 0 ? (double)currentStep / totalSteps : 0;
        ProgressStepLabel.Text = $"{stepDescription} ({currentStep}/{totalSteps})";
        ProgressPercent.Text   = $"{(int)(ratio * 100)}%";

        // 채움 바: 부모 Border 의 너비를 기준으로 비율 설정
        var parent = ProgressFill.Parent as Border;
        // The fill width is a share of the parent Border's current ActualWidth. If the parent is
        // not a Border, only the text changes.
        if (parent != null)
        {
            // The target is fixed when the step starts, so a later resize of the window does not
            // rescale the fill until the next step.
            double targetWidth = parent.ActualWidth * ratio;
            // 부드러운 애니메이션으로 채움
            var anim = new DoubleAnimation(ProgressFill.Width, targetWidth, TimeSpan.FromMilliseconds(300))
            {
                EasingFunction = new QuadraticEase()
            };
            // Reading ProgressFill.Width returns the currently animated value, so each new
            // animation continues from where the last one is on screen.
            ProgressFill.BeginAnimation(FrameworkElement.WidthProperty, anim);
        }
    }

    /// <summary>에이전트 작업 완료 후 진행 표시줄을 숨긴다 (3초 후 fade-out).</summary>
    private void HideStickyProgress()
    {
        // 타이머 중지
        _progressElapsedTimer?.Stop();
        // The timer is stopped and released even when the strip is already hidden, so a Complete
        // event always stops the elapsed clock.
        _progressElapsedTimer = null;

        // A Complete event with no visible strip, for example a run that had no plan, shows no
        // completion state.
        if (AgentProgressBar.Visibility != Visibility.Visible) return;

        // 완료 상태 표시
        ProgressIcon.Text      = "\uE930";   // 체크 아이콘
        // The label and percent are set at once, while the fill takes 200 ms to reach the full
        // width.
        ProgressStepLabel.Text = "작업 완료";
        ProgressPercent.Text   = "100%";

        // 채움 바를 100%로 채운 뒤 페이드아웃
        var parent = ProgressFill.Parent as Border;
        if (parent != null)
        {
            // The fill animates from its current width to the parent's full width.
            var fillAnim = new DoubleAnimation(
                ProgressFill.Width, parent.ActualWidth, TimeSpan.FromMilliseconds(200));
            ProgressFill.BeginAnimation(FrameworkElement.WidthProperty, fillAnim);
        }

        // 3초 대기 후 페이드아웃 + 숨김
        var hideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        // This timer is a local variable and stops itself in its first tick, so the fade-out runs
        // once, three seconds after completion.
        hideTimer.Tick += (_, _) =>
        {
            hideTimer.Stop();
            // A new run shown in the meantime has restarted the elapsed timer; its strip stays.
            if (_progressElapsedTimer != null) return;
            var fadeOut = new DoubleAnimation(1.0, 0.0, TimeSpan.FromMilliseconds(300));
            fadeOut.Completed += (_, _) =>
            {
                if (_progressElapsedTimer != null)
                {
                    AgentProgressBar.BeginAnimation(OpacityProperty, null);
                    AgentProgressBar.Opacity = 1.0;
                    return;
                }
                // The bar is collapsed only after the fade ends, so it stays visible while its
                // opacity falls.
                AgentProgressBar.Visibility = Visibility.Collapsed;
                AgentProgressBar.Opacity    = 1.0;          // 다음 표시를 위해 초기화
                // The Width animation is removed first; otherwise its held end value would
                // override the local Width of 0 and the next run would start with a full bar.
                ProgressFill.BeginAnimation(FrameworkElement.WidthProperty, null);
                ProgressFill.Width = 0;
            };
            AgentProgressBar.BeginAnimation(OpacityProperty, fadeOut);
        };
        hideTimer.Start();
    }

    // ─── 파일 탐색기 패널 ──────────────────────────────────────────────────

    private void ToggleFileBrowser()
    {
        // The visible state is written to Llm.ShowFileBrowser and saved on every toggle, so the
        // panel reopens in the same state next time.
        if (FileBrowserPanel.Visibility == Visibility.Visible)
        {
            FileBrowserPanel.Visibility = Visibility.Collapsed;
            Llm.ShowFileBrowser = false;
        }
        else
        {
            FileBrowserPanel.Visibility = Visibility.Visible;
            Llm.ShowFileBrowser = true;
            // The tree is built only when the panel opens. While the panel is closed it is not
            // kept current.
            BuildFileTree();
        }
        _settings.Save();
    }

    /// <summary>
    /// Rebuilds the whole tree, so expanded lazy folders return to their default collapsed state.
    /// </summary>
    private void BtnFileBrowserRefresh_Click(object sender, RoutedEventArgs e) => BuildFileTree();

    private void BtnFileBrowserOpenFolder_Click(object sender, RoutedEventArgs e)
    {
        var folder = GetCurrentWorkFolder();
        // Opens the folder through the shell's default handler. Errors are swallowed, and nothing
        // happens when no valid folder is set.
        if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = folder, UseShellExecute = true }); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Unlike ToggleFileBrowser, this leaves Llm.ShowFileBrowser and the saved settings unchanged.
    /// </summary>
    private void BtnFileBrowserClose_Click(object sender, RoutedEventArgs e)
    {
        FileBrowserPanel.Visibility = Visibility.Collapsed;
    }

    private void BuildFileTree()
    {
        // The tree is cleared before the folder check, so an invalid folder leaves only the
        // disabled hint item.
        FileTreeView.Items.Clear();
        var folder = GetCurrentWorkFolder();

        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
        {
            FileTreeView.Items.Add(new TreeViewItem { Header = "작업 폴더를 선택하세요", IsEnabled = false });
            return;
        }

        // The title changes only when the folder is valid; otherwise the previous title stays.
        FileBrowserTitle.Text = "파일 탐색기 — " + Path.GetFileName(folder);

        // One counter is passed by reference through the first pass, so every folder and file
        // visited shares a single item budget.
        var itemCount = 0;
        PopulateDirectory(new DirectoryInfo(folder), FileTreeView.Items, 0, ref itemCount);
    }

    /// <summary>재귀적으로 디렉터리 내용을 TreeViewItem에 추가.</summary>
    private void PopulateDirectory(DirectoryInfo dir, ItemCollection items, int depth, ref int count)
    {
        // The counter is checked before it is incremented, so a budget can reach 201 entries.
        // Depths 0 to 4 are filled and deeper calls return empty.
        if (depth > 4 || count > 200) return; // 깊이·항목 제한

        // 하위 폴더 먼저
        try
        {
            // Folders are listed before files, each sorted by name. If listing fails, for example
            // with access denied, the remaining folders are skipped but files are still tried.
            foreach (var subDir in dir.GetDirectories().OrderBy(d => d.Name))
            {
                if (count > 200) break;
                // Ignored names and dot-prefixed folders are skipped before counting, so they use
                // none of the budget.
                if (_ignoredDirs.Contains(subDir.Name) || subDir.Name.StartsWith('.')) continue;

                // Only folders at the root level (depth 0) start expanded.
                count++;
                var dirItem = new TreeViewItem
                {
                    Header = CreateFileTreeHeader("\uED25", subDir.Name),
                    Tag = subDir.FullName,
                };

                // depth 3까지 지연 로딩으로 하위 항목 추가
                if (depth < 3)
                {
                    // The placeholder child gives the item an expand arrow without reading the
                    // folder yet.
                    dirItem.Items.Add(new TreeViewItem { Header = "로딩 중..." });
                    // The handler fills the item only while its sole child is the placeholder.
                    // That makes it run once, and it also ignores Expanded events that bubble up
                    // from its own children later.
                    dirItem.Expanded += (s, _) =>
                    {
                        if (s is TreeViewItem tvi && tvi.Items.Count == 1 &&
                            tvi.Items[0] is TreeViewItem { Header: "로딩 중..." })
                        {
                            tvi.Items.Clear();
                            // A lazily loaded folder gets a fresh counter, so each expansion has
                            // its own budget of about 200 items, separate from the first build.
                            var expandCount = 0;
                            // Because lazy loading covers depths 0 to 2, a chain of expansions
                            // reaches depth 3. There the else branch fills one more level eagerly,
                            // and folders it finds at depth 4 get depth 5 and appear with no
                            // children.
                            PopulateDirectory(subDir, tvi.Items, depth + 1, ref expandCount);
                        }
                    };
                }
                else
                {
                    // Eager recursion shares the caller's counter, so deep folders use the same
                    // budget as their siblings.
                    PopulateDirectory(subDir, dirItem.Items, depth + 1, ref count);
                }

                // The item is added after its children are set up, so eager subtrees are complete
                // before they appear.
                dirItem.IsExpanded = depth < 1;
                items.Add(dirItem);
            }
        }
        catch (Exception) { }

        // 파일
        try
        {
            // Each file uses one unit of the budget. If listing fails, the folders already added
            // stay in place.
            foreach (var file in dir.GetFiles().OrderBy(f => f.Name))
            {
                if (count > 200) break;
                count++;

                // The extension is lowercased so the icon lookup is case-insensitive.
                var ext = file.Extension.ToLowerInvariant();
                var icon = GetFileIcon(ext);
                var sizeStr = FormatFileSize(file.Length);

                var fileItem = new TreeViewItem
                {
                    Header = CreateFileTreeHeader(icon, file.Name, sizeStr),
                    Tag = file.FullName,
                };

                // 더블클릭 → 파일 미리보기
                var capturedPath = file.FullName;
                // The path is captured per file so each handler opens its own file. Marking the
                // event handled stops it from reaching ancestor tree items.
                fileItem.MouseDoubleClick += (s, e) =>
                {
                    e.Handled = true;
                    TryShowPreview(capturedPath);
                };

                // 우클릭 → 컨텍스트 메뉴
                fileItem.MouseRightButtonUp += (s, e) =>
                {
                    e.Handled = true;
                    // The clicked item is selected before the menu opens, so the highlight shows
                    // which file the menu acts on.
                    if (s is TreeViewItem tvi) tvi.IsSelected = true;
                    ShowFileTreeContextMenu(capturedPath);
                };

                items.Add(fileItem);
            }
        }
        catch (Exception) { }
    }

    /// <summary>아이콘 + 이름 + 크기 헤더 생성.</summary>
    private static StackPanel CreateFileTreeHeader(string icon, string name, string? sizeText = null)
    {
        // Builds a horizontal row with an icon glyph, the name and an optional size. Folders pass
        // no size, so they get only two text blocks.
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new TextBlock
        {
            Text = icon,
            FontFamily = ThemeResourceHelper.SegoeMdl2,
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromRgb(0x9C, 0xA3, 0xAF)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 5, 0),
        });
        panel.Children.Add(new TextBlock
        {
            Text = name,
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The size is prefixed with two spaces to separate it from the name, because no margin is
        // set.
        if (sizeText != null)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "  " + sizeText,
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(0x6B, 0x72, 0x80)),
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        // A new panel and new brushes are created for each call, so no visual element is shared
        // between tree items.
        return panel;
    }

    /// <summary>파일 확장자별 아이콘 코드 반환 — 일관된 Segoe MDL2 아이콘 체계.</summary>
    private static string GetFileIcon(string ext) => ext switch
    {
        ".html" or ".htm" => "\uEB41",     // 인터넷
        ".xlsx" or ".xls" => "\uE9F9",     // 엑셀
        ".docx" or ".doc" => "\uE8A5",     // 워드
        ".pdf" => "\uEA90",                 // PDF
        ".csv" => "\uE80A",                 // 리스트
        ".md" => "\uE70B",                  // 간단한 문서
        ".json" or ".xml" => "\uE943",      // 코드
        ".png" or ".jpg" or ".jpeg" or ".gif" or ".svg" or ".webp" => "\uEB9F", // 이미지
        ".cs" or ".py" or ".js" or ".ts" or ".java" or ".cpp" => "\uE943",      // 코드
        ".bat" or ".cmd" or ".ps1" or ".sh" => "\uE756",    // 터미널
        ".txt" or ".log" => "\uE8A5",       // 문서
        _ => "\uE7C3"                        // 일반 문서
    };

    /// <summary>파일 크기를 사람이 읽기 쉬운 형태로 변환.</summary>
    private static string FormatFileSize(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:F1} KB",
        _ => $"{bytes / (1024.0 * 1024):F1} MB",
    };

    /// <summary>파일 브라우저 전용 컨텍스트 메뉴.</summary>
    private void ShowFileTreeContextMenu(string filePath)
    {
        // 테마 색상: 창 리소스 직접 조회
        var primaryText = ThemeResourceHelper.Primary(this);
        var secondaryText = ThemeResourceHelper.Secondary(this);
        var hoverBg = ThemeResourceHelper.Hint(this);
        var dangerBrush = new SolidColorBrush(Color.FromRgb(0xE7, 0x4C, 0x3C));

        // The popup is placed at the mouse pointer.
        var (popup, panel) = PopupMenuHelper.Create(this, this,
            System.Windows.Controls.Primitives.PlacementMode.MousePoint, 200, 460);

        // Every item closes the popup before it runs its action, so dialogs opened by an action do
        // not appear under the menu.
        void AddMenuItem(string icon, string text, Action action, Brush? iconBrush = null, Brush? textBrush = null)
            => PopupMenuHelper.AddItem(panel, icon, text, () =>
            {
                popup.IsOpen = false;
                action();
            }, primaryText, iconBrush ?? secondaryText, textBrush);

        void AddSeparator()
            => PopupMenuHelper.AddSeparator(panel);

        // The preview entry is shown only for extensions in _previewableExtensions. All other
        // entries are shown for every file.
        var ext = Path.GetExtension(filePath).ToLowerInvariant();

        // AX Copilot에서 미리보기
        if (_previewableExtensions.Contains(ext))
            AddMenuItem("\uE8A1", "미리보기", () => TryShowPreview(filePath));

        // 외부 프로그램으로 열기
        AddMenuItem("\uE8A7", "외부 프로그램으로 열기", () =>
        {
            // The shell opens the file with the default program for its type.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = filePath, UseShellExecute = true }); }
            catch (Exception ex) { LogService.Warn($"폴더 열기 실패: {ex.Message}"); }
        });

        // 폴더에서 보기
        AddMenuItem("\uED25", "폴더에서 보기", () =>
        {
            // The quoted path passed with /select makes Explorer open the containing folder and
            // highlight the file, even when the path has spaces.
            try { System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{filePath}\""); }
            catch (Exception ex) { LogService.Warn($"폴더 열기 실패: {ex.Message}"); }
        });

        // 경로 복사
        AddMenuItem("\uE8C8", "경로 복사", () => Clipboard.SetText(filePath));

        // The separator keeps the rename and delete entries, which change files, apart from the
        // read-only ones.
        AddSeparator();

        // 이름 변경
        AddMenuItem("\uE8AC", "이름 변경", () =>
        {
            // Any error from the rename helper is logged and the tree is left as it was.
            try { WindowActionHelper.InvokeRename(filePath, this); }
            catch (Exception ex) { LogService.Warn($"파일 이름 변경 실패: {ex.Message}"); }
        });

        // 삭제 (위험 색상)
        AddMenuItem("\uE74D", "삭제", () =>
        {
            // Nothing is deleted unless the user answers Yes.
            var result = CustomMessageBox.Show(
                $"'{Path.GetFileName(filePath)}'을(를) 삭제하시겠습니까?",
                "파일 삭제", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    // If the path is a directory it is deleted recursively with all its contents;
                    // otherwise it is deleted as a file.
                    if (Directory.Exists(filePath))
                        Directory.Delete(filePath, true);
                    else
                        File.Delete(filePath);
                    // The tree is rebuilt only after a successful delete. A failure is logged and
                    // the tree is not rebuilt.
                    BuildFileTree();
                }
                catch (Exception ex) { LogService.Warn($"파일 삭제 실패: {ex.Message}"); }
            }
        }, iconBrush: dangerBrush, textBrush: dangerBrush);

        // Theming is queued on the dispatcher at Input priority instead of being applied during
        // construction.
        Dispatcher.BeginInvoke(new Action(() => PopupMenuHelper.ApplyTheme(popup, this)),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>파일 탐색기를 다시 빌드 (0.5초 지연으로 연속 호출 시 한 번만 실행).</summary>
    private void RefreshFileTreeIfVisible()
    {
        // Nothing is scheduled while the panel is hidden, because opening the panel always
        // rebuilds the tree.
        if (FileBrowserPanel.Visibility != Visibility.Visible) return;
        // Each call stops the pending timer and starts a new one. For example, three calls 100 ms
        // apart cause a single rebuild 500 ms after the last call.
        _fileBrowserRefreshTimer?.Stop();
        _fileBrowserRefreshTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500),
        };
        _fileBrowserRefreshTimer.Tick += (_, _) =>
        {
            // The timer stops itself so the rebuild runs once for each burst of calls.
            _fileBrowserRefreshTimer.Stop();
            BuildFileTree();
        };
        _fileBrowserRefreshTimer.Start();
    }

    // ─── Slash 팝업 페이지 네비게이션 ─────────────────────────────────────────

    /// <summary>한 화면에 표시할 커맨드 수 (3~20).</summary>
    private int SlashPageSize => System.Math.Clamp(Llm.SlashPopupPageSize, 3, 20);

    /// <summary>필터 매칭 결과를 재계산하고 첫 페이지부터 렌더링한다.</summary>
    private void InputBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The watermark is updated before any early exit, so it follows every text change.
        UpdateWatermarkVisibility();

        var text = InputBox.Text;

        // 텍스트가 슬래시 커맨드와 일치하지 않으면 slash-chip 자동 해제
        if (_activeSlashCmd != null && text.StartsWith("/"))
        {
            // 사용자가 직접 텍스트를 수정 중이므로 chip 해제
            HideSlashChip(false);
        }

        // The popup is shown only while the text is a single slash token: "/he" opens it and
        // "/help me" closes it.
        if (text.StartsWith("/") && !text.Contains(' '))
        {
            // Commands tagged "all" appear in every tab, and commands tagged "dev" appear only in
            // the Cowork and Code tabs. Matching is a case-insensitive prefix match.
            var isDev = _activeTab is "Cowork" or "Code";

            // 기본 슬래시 커맨드 + 스킬 통합
            var result = new System.Collections.Generic.List<(string Cmd, string Desc, bool IsSkill)>(
                SlashCommandCatalog.Commands
                    .Where(kv => kv.Key.StartsWith(text, StringComparison.OrdinalIgnoreCase) &&
                                  (kv.Value.Tag == "all" || (isDev && kv.Value.Tag == "dev")))
                    .Select(kv => (kv.Key, kv.Value.Label, IsSkill: false)));

            // 스킬 매칭 추가 (가용성에 따라 비활성 표시)
            if (Llm.EnableSkillSystem)
            {
                // Skills are added after the built-in commands. Unavailable skills stay in the
                // list with their hint appended to the label, and the availability flag is dropped
                // from the tuple.
                var skillMatches = SkillService.MatchSlashCommand(text)
                    .Where(s => s.IsVisibleInTab(_activeTab))
                    .Select(s => (Cmd: "/" + s.Name, Desc: s.IsAvailable ? s.Label : s.Label + " " + s.UnavailableHint, IsSkill: true, s.IsAvailable));
                foreach (var (cmd, desc, isSkill, _) in skillMatches)
                    result.Add((cmd, desc, isSkill));
            }

            // With no matches, control falls through and the popup closes.
            if (result.Count > 0)
            {
                // ★ 즐겨찾기 스킬 우선 정렬
                var favorites = Llm.FavoriteSlashCommands;
                if (favorites.Count > 0)
                {
                    // OrderByDescending is stable, so favourites move to the top while both groups
                    // keep their original order.
                    result = result
                        .OrderByDescending(m => favorites.Contains(m.Cmd, StringComparer.OrdinalIgnoreCase))
                        .ToList();
                }

                // Each new filter restarts at the first page with no row selected (index -1).
                _slashAllMatches = result;
                _slashPageOffset = 0;
                _slashSelectedIndex = -1;
                RenderSlashPage();
                SlashPopup.IsOpen = true;
                return;
            }
        }

        SlashPopup.IsOpen = false;
    }

    /// <summary>
    /// 현재 <see cref="_slashPageOffset"/>으로부터 SlashPageSize 개의 항목을 팝업에 렌더링한다.
    /// 위/아래 영역이 있으면 클릭 가능한 화살표 바를 표시한다.
    /// </summary>
    private void RenderSlashPage()
    {
        // Rows are rebuilt from scratch on every render, so handlers and selection always match
        // the current offset.
        SlashItems.Items.Clear();

        // The visible window is items start to end-1. For example, with 12 matches, a page size of
        // 5 and offset 4, items 4 to 8 are shown, the up bar says 4 and the down bar says 3.
        int total = _slashAllMatches.Count;
        int start = _slashPageOffset;
        int end   = System.Math.Min(start + SlashPageSize, total);

        // ── 위로 nav ──────────────────────────────────────────────────────────
        if (start > 0)
        {
            SlashNavUp.Visibility = Visibility.Visible;
            SlashNavUpText.Text = $"▲  위로 {start}개";
        }
        else
        {
            SlashNavUp.Visibility = Visibility.Collapsed;
        }

        // ── 커맨드 행 ─────────────────────────────────────────────────────────
        for (int i = start; i < end; i++)
        {
            // Each handler captures its own command value, so every row acts on its own command.
            var (cmd, desc, isSkill) = _slashAllMatches[i];

            // 스킬 가용성 확인 (비활성 스킬 시각 구분)
            var skillDef = isSkill ? SkillService.Find(cmd.TrimStart('/')) : null;
            // Availability is looked up again through SkillService.Find, not read from the
            // description text.
            bool isDisabled = skillDef is { IsAvailable: false };

            // _slashSelectedIndex is relative to the page, so it is compared with the row's
            // position within the window.
            var localIdx = i - start;
            bool isSelected = localIdx == _slashSelectedIndex;
            var capturedHoverBg = ThemeResourceHelper.HoverBg(this); // 캡처: 테마 통합 hover 배경색
            var item = new Border
            {
                Background      = isSelected ? capturedHoverBg : System.Windows.Media.Brushes.Transparent,
                CornerRadius    = new CornerRadius(6),
                Padding         = new Thickness(10, 6, 10, 6),
                Margin          = new Thickness(0, 1, 0, 1),
                Cursor          = isDisabled ? Cursors.Arrow : Cursors.Hand,
                Opacity         = isDisabled ? 0.5 : 1.0,
            };

            // ── 좌(텍스트) + 우(즐겨찾기 버튼) 레이아웃 ────
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var leftPanel = new StackPanel { Orientation = Orientation.Horizontal };
            if (isSkill)
            {
                leftPanel.Children.Add(new TextBlock
                {
                    Text = "\uE768 ",
                    FontFamily = ThemeResourceHelper.SegoeMdl2,
                    FontSize = 11,
                    Foreground = isDisabled ? ThemeResourceHelper.Secondary(this) : ThemeResourceHelper.Accent(this),
                    VerticalAlignment = VerticalAlignment.Center,
                });
            }
            // ★ 즐겨찾기 표시
            bool isFav = Llm.FavoriteSlashCommands.Contains(cmd, StringComparer.OrdinalIgnoreCase);
            if (isFav)
            {
                leftPanel.Children.Add(new TextBlock
                {
                    Text = "\uE735 ", // Favorite star (filled)
                    FontFamily = ThemeResourceHelper.SegoeMdl2,
                    FontSize = 10,
                    Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(0xF5, 0x9E, 0x0B)), // Amber
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 2, 0),
                });
            }
            // The command name is drawn in the accent colour, or in the secondary colour for a
            // disabled skill.
            leftPanel.Children.Add(new TextBlock
            {
                Text       = cmd,
                FontSize   = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = isDisabled
                    ? ThemeResourceHelper.Secondary(this)
                    : ThemeResourceHelper.Accent(this),
                VerticalAlignment = VerticalAlignment.Center,
            });
            leftPanel.Children.Add(new TextBlock
            {
                Text       = " — " + desc,
                FontSize   = 12,
                Foreground = ThemeResourceHelper.Secondary(this),
                VerticalAlignment = VerticalAlignment.Center,
            });

            Grid.SetColumn(leftPanel, 0);
            grid.Children.Add(leftPanel);

            // ★ 즐겨찾기 토글 버튼
            // The favourite button is built for disabled rows as well, so an unavailable skill can
            // still be marked as a favourite.
            var favBtn = new Border
            {
                Width = 24, Height = 24,
                CornerRadius = new CornerRadius(4),
                Background = System.Windows.Media.Brushes.Transparent,
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
            };
            favBtn.Child = new TextBlock
            {
                Text = isFav ? "\uE735" : "\uE734", // Filled / Outline star
                FontFamily = ThemeResourceHelper.SegoeMdl2,
                FontSize = 11,
                Foreground = isFav
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF5, 0x9E, 0x0B))
                    : ThemeResourceHelper.Secondary(this),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = isFav ? 1.0 : 0.4,
            };
            // Hover only dims the star button; it does not change the row background.
            favBtn.MouseEnter += (s, _) => ((Border)s!).Opacity = 0.8;
            favBtn.MouseLeave += (s, _) => ((Border)s!).Opacity = 1.0;
            favBtn.MouseLeftButtonDown += (_, me) =>
            {
                // The event is marked handled so clicking the star does not also run the row's
                // click handler.
                me.Handled = true; // 부모 item 클릭(슬래시 실행) 방지
                ToggleSlashFavorite(cmd);
            };
            Grid.SetColumn(favBtn, 1);
            grid.Children.Add(favBtn);

            item.Child = grid;

            // Disabled rows get no hover or click handlers, so clicking them does nothing.
            if (!isDisabled)
            {
                // 테마 통합 hover 배경 (리소스 참조 유지)
                item.MouseEnter += (_, _) => item.Background = capturedHoverBg;
                item.MouseLeave += (_, _) => item.Background = System.Windows.Media.Brushes.Transparent;
                // 클릭 → slash chip 표시 + 팝업 닫기 (/help는 즉시 도움말 표시)
                item.MouseLeftButtonDown += (_, _) =>
                {
                    // The popup closes before either action so it does not stay on top of the help
                    // window or the chip.
                    SlashPopup.IsOpen = false;

                    // /help는 팝업 없이 즉시 도움말 표시
                    if (cmd.Equals("/help", StringComparison.OrdinalIgnoreCase))
                    {
                        // The input is cleared so the "/help" text does not stay behind after the
                        // help window opens.
                        InputBox.Text = "";
                        ShowSlashHelpWindow();
                    }
                    else
                    {
                        // Other commands become a chip, and focus returns to the input so the user
                        // can keep typing the message.
                        ShowSlashChip(cmd);
                        InputBox.Focus();
                    }
                };
            }
            // Rows are added in match order, so favourites appear at the top of the first page.
            SlashItems.Items.Add(item);
        }

        // ── 아래로 nav ────────────────────────────────────────────────────────
        if (end < total)
        {
            SlashNavDown.Visibility = Visibility.Visible;
            // The count is the number of matches after the visible window (total minus end).
            SlashNavDownText.Text = $"▼  아래로 {total - end}개";
        }
        else
        {
            SlashNavDown.Visibility = Visibility.Collapsed;
        }
    }

    private void SlashPopup_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // The event is marked handled so the wheel moves the popup's selection and does not scroll
        // content behind it.
        e.Handled = true;
        SlashPopup_ScrollByDelta(e.Delta);
    }

    /// <summary>
    /// A positive delta means the wheel moved up. Each notch moves the selection one row, and at a
    /// page edge it shifts the window by one item, not by a whole page.
    /// </summary>
    private void SlashPopup_ScrollByDelta(int delta)
    {
        if (_slashAllMatches.Count == 0) return;
        // pageSize is the number of rows actually shown on this page, which is fewer than
        // SlashPageSize on a short last page.
        int pageSize = System.Math.Min(SlashPageSize, _slashAllMatches.Count - _slashPageOffset);

        if (delta > 0) // 위로
        {
            // With nothing selected (-1), scrolling up does nothing. On row 0 with earlier items,
            // the window moves up one and the selection stays on the top row.
            if (_slashSelectedIndex > 0)
                _slashSelectedIndex--;
            else if (_slashSelectedIndex == 0 && _slashPageOffset > 0)
            {
                // 페이지 상단 넘어가면 이전 페이지로
                _slashPageOffset = System.Math.Max(0, _slashPageOffset - 1);
                _slashSelectedIndex = 0;
            }
        }
        else // 아래로
        {
            // The first downward notch only selects the top row and does not scroll.
            if (_slashSelectedIndex < 0)
            {
                _slashSelectedIndex = 0;
            }
            else if (_slashSelectedIndex < pageSize - 1)
                _slashSelectedIndex++;
            else if (_slashPageOffset + SlashPageSize < _slashAllMatches.Count)
            {
                // 페이지 하단 넘어가면 다음 페이지
                _slashPageOffset++;
                // With 12 matches, a page size of 5, offset 0 and row 4 selected, scrolling down
                // gives offset 1 and row min(4, 10) = 4. The highlight stays on the last row,
                // which now shows item 5. At offset 7 the window already reaches the end, so
                // nothing changes.
                _slashSelectedIndex = System.Math.Min(SlashPageSize - 1,
                    _slashAllMatches.Count - _slashPageOffset - 1);
            }
        }

        // The popup is redrawn after every wheel step, even when the position did not change.
        RenderSlashPage();
    }
}
