/*
 * Builds the agent hook and MCP server parts of the settings window in code rather than markup.
 * BuildHookCards draws one card per entry of the settings' AgentHooks list. Each card's toggle,
 * edit and delete controls change that same list directly. Adding and editing go through
 * ShowHookEditDialog, which writes its result back into the list and calls BuildHookCards again so
 * the cards match the list. The MCP handler collects a name and a command through two input
 * dialogs, appends a new entry to McpServers and then refreshes the MCP views; all changes go to
 * the settings object reached through _vm.Service.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using TortaRio.Handlers;
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.Services.Agent;
using TortaRio.Themes;
using TortaRio.ViewModels;
using TortaRio.SDK;
using Microsoft.Win32;

namespace TortaRio.Views;

public partial class SettingsWindow : Window, IComponentConnector, IStyleConnector
{
    // ══ v3.4.3: Agent Hooks UI ════════════════════════════════════════

    /// <summary>Hook 추가/편집 다이얼로그를 표시합니다.</summary>
    private void ShowHookEditDialog(AgentHookEntry? existing, int index)
    {
        // 테마 브러시 미리 캐시
        var dlgBg = TryFindResource("LauncherBackground") as System.Windows.Media.Brush
            ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 30, 46));
        // Each brush is looked up in the current theme first, and a fixed fallback is used when
        // the resource is missing, so the dialog still draws without a theme.
        var dlgPrimary = TryFindResource("PrimaryText") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.White;
        var dlgSecondary = TryFindResource("SecondaryText") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;
        var dlgBorder = TryFindResource("BorderColor") as System.Windows.Media.Brush
            ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(64, 64, 96));
        var dlgItemBg = TryFindResource("ItemBackground") as System.Windows.Media.Brush
            ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(42, 42, 64));
        var dlgAccent = TryFindResource("AccentColor") as System.Windows.Media.Brush
            ?? System.Windows.Media.Brushes.CornflowerBlue;

        // A null existing is the only sign of add mode, and index is then ignored. In edit mode
        // index must point at the entry in AgentHooks that the saved hook will replace.
        var isNew = existing == null;
        // With no system frame and a transparent background, the rounded card below is the whole
        // visible window; WPF allows AllowsTransparency only with WindowStyle None. Owner plus
        // CenterOwner centres the dialog over the settings window.
        var dlg = new Window
        {
            Title = isNew ? "훅 추가" : "훅 편집",
            Width = 420,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent
        };

        var card = new Border
        {
            Background = dlgBg,
            CornerRadius = new CornerRadius(12),
            BorderBrush = dlgBorder,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(20)
        };

        // All rows stack vertically in this panel in the order they are added below.
        var panel = new StackPanel();

        // 제목
        panel.Children.Add(new TextBlock
        {
            Text = isNew ? "⚙ 훅 추가" : "⚙ 훅 편집",
            FontSize = 15, FontWeight = FontWeights.SemiBold,
            Foreground = dlgPrimary,
            Margin = new Thickness(0, 0, 0, 14)
        });

        // Esc 키로 닫기
        dlg.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) dlg.Close(); };

        // 이름
        panel.Children.Add(new TextBlock { Text = "훅 이름", FontSize = 12, Foreground = dlgSecondary, Margin = new Thickness(0, 0, 0, 4) });
        // Each text field sits in a one-cell Grid with its placeholder layered on top; the
        // placeholder is added after the box, so it draws above it.
        var nameBox = new TextBox { Text = existing?.Name ?? "", FontSize = 13, Foreground = dlgPrimary, Background = dlgItemBg, BorderBrush = dlgBorder, Padding = new Thickness(12, 8, 12, 8) };
        var nameHolder = CreatePlaceholder("예: 코드 리뷰 후 알림", dlgSecondary, existing?.Name);
        // The hint is visible only while the box is empty; whitespace alone counts as text and
        // hides it.
        nameBox.TextChanged += (_, _) => nameHolder.Visibility = string.IsNullOrEmpty(nameBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        var nameGrid = new Grid(); nameGrid.Children.Add(nameBox); nameGrid.Children.Add(nameHolder);
        panel.Children.Add(nameGrid);

        // 도구 필터
        panel.Children.Add(new TextBlock { Text = "대상 도구 (* = 모든 도구)", FontSize = 12, Foreground = dlgSecondary, Margin = new Thickness(0, 10, 0, 4) });
        // A new hook starts with the filter '*', which the label above defines as every tool.
        var toolBox = new TextBox { Text = existing?.ToolName ?? "*", FontSize = 13, Foreground = dlgPrimary, Background = dlgItemBg, BorderBrush = dlgBorder, Padding = new Thickness(12, 8, 12, 8) };
        var toolHolder = CreatePlaceholder("예: file_write, grep_tool", dlgSecondary, existing?.ToolName ?? "*");
        toolBox.TextChanged += (_, _) => toolHolder.Visibility = string.IsNullOrEmpty(toolBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        var toolGrid = new Grid(); toolGrid.Children.Add(toolBox); toolGrid.Children.Add(toolHolder);
        panel.Children.Add(toolGrid);

        // 타이밍
        panel.Children.Add(new TextBlock { Text = "실행 타이밍", FontSize = 12, Foreground = dlgSecondary, Margin = new Thickness(0, 10, 0, 4) });
        var timingPanel = new StackPanel { Orientation = Orientation.Horizontal };
        // A missing Timing defaults to post. Only the exact lowercase 'pre' selects Pre; any other
        // value, such as 'PRE' or an empty string, checks Post, so exactly one radio starts
        // checked.
        var preRadio = new System.Windows.Controls.RadioButton { Content = "Pre (실행 전)", Foreground = dlgPrimary, FontSize = 13, Margin = new Thickness(0, 0, 16, 0), IsChecked = (existing?.Timing ?? "post") == "pre" };
        var postRadio = new System.Windows.Controls.RadioButton { Content = "Post (실행 후)", Foreground = dlgPrimary, FontSize = 13, IsChecked = (existing?.Timing ?? "post") != "pre" };
        timingPanel.Children.Add(preRadio);
        timingPanel.Children.Add(postRadio);
        panel.Children.Add(timingPanel);

        // 스크립트 경로 + 찾아보기
        panel.Children.Add(new TextBlock { Text = "스크립트 경로 (.bat / .cmd / .ps1)", FontSize = 12, Foreground = dlgSecondary, Margin = new Thickness(0, 10, 0, 4) });
        // The input takes the remaining width and the browse button keeps its natural width in the
        // second column.
        var pathPanel = new Grid();
        pathPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        pathPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var pathInputGrid = new Grid();
        var pathBox = new TextBox { Text = existing?.ScriptPath ?? "", FontSize = 13, Foreground = dlgPrimary, Background = dlgItemBg, BorderBrush = dlgBorder, Padding = new Thickness(12, 8, 12, 8) };
        var pathHolder = CreatePlaceholder("예: C:\\scripts\\review-notify.bat", dlgSecondary, existing?.ScriptPath);
        pathBox.TextChanged += (_, _) => pathHolder.Visibility = string.IsNullOrEmpty(pathBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        pathInputGrid.Children.Add(pathBox);
        pathInputGrid.Children.Add(pathHolder);
        Grid.SetColumn(pathInputGrid, 0);
        pathPanel.Children.Add(pathInputGrid);
        // A Border with a text child acts as the button, taking its click from MouseLeftButtonUp,
        // as the cancel and save buttons below also do.
        var browseBtn = new Border
        {
            Background = dlgItemBg,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(6, 0, 0, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = "...", FontSize = 13, Foreground = dlgAccent }
        };
        // A modal file picker whose first filter lists only batch and PowerShell scripts and whose
        // second lists every file. Only a confirmed pick (ShowDialog returning true) replaces the
        // path text; cancelling leaves it unchanged.
        browseBtn.MouseLeftButtonUp += (_, _) =>
        {
            var openDlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "스크립트 파일|*.bat;*.cmd;*.ps1|모든 파일|*.*",
                Title = "훅 스크립트 선택"
            };
            if (openDlg.ShowDialog() == true)
                pathBox.Text = openDlg.FileName;
        };
        Grid.SetColumn(browseBtn, 1);
        pathPanel.Children.Add(browseBtn);
        panel.Children.Add(pathPanel);

        // 인수
        panel.Children.Add(new TextBlock { Text = "추가 인수 (선택)", FontSize = 12, Foreground = dlgSecondary, Margin = new Thickness(0, 10, 0, 4) });
        var argsBox = new TextBox { Text = existing?.Arguments ?? "", FontSize = 13, Foreground = dlgPrimary, Background = dlgItemBg, BorderBrush = dlgBorder, Padding = new Thickness(12, 8, 12, 8) };
        var argsHolder = CreatePlaceholder("예: --verbose --output log.txt", dlgSecondary, existing?.Arguments);
        argsBox.TextChanged += (_, _) => argsHolder.Visibility = string.IsNullOrEmpty(argsBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        var argsGrid = new Grid(); argsGrid.Children.Add(argsBox); argsGrid.Children.Add(argsHolder);
        panel.Children.Add(argsGrid);

        // 버튼
        var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        var cancelBtn = new Border
        {
            Background = dlgItemBg, CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(0, 0, 8, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = new TextBlock { Text = "취소", FontSize = 13, Foreground = dlgSecondary }
        };
        // Cancel closes the dialog without touching the hook list.
        cancelBtn.MouseLeftButtonUp += (_, _) => dlg.Close();
        btnPanel.Children.Add(cancelBtn);

        var saveBtn = new Border
        {
            Background = dlgAccent, CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 8, 16, 8), Cursor = System.Windows.Input.Cursors.Hand,
            Child = new TextBlock { Text = isNew ? "추가" : "저장", FontSize = 13, Foreground = System.Windows.Media.Brushes.White, FontWeight = FontWeights.SemiBold }
        };
        saveBtn.MouseLeftButtonUp += (_, _) =>
        {
            // Name and path are required, and whitespace-only input counts as empty. On failure
            // the dialog stays open with the typed values kept.
            if (string.IsNullOrWhiteSpace(nameBox.Text) || string.IsNullOrWhiteSpace(pathBox.Text))
            {
                CustomMessageBox.Show("훅 이름과 스크립트 경로를 입력하세요.", "입력 오류", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A fresh entry is built on every save, even in edit mode, so the old object is
            // replaced rather than changed. Text is trimmed and a blank tool filter becomes '*'.
            // Enabled is carried over from the edited entry, and new hooks start enabled.
            var hook = new AgentHookEntry
            {
                Name = nameBox.Text.Trim(),
                ToolName = string.IsNullOrWhiteSpace(toolBox.Text) ? "*" : toolBox.Text.Trim(),
                Timing = preRadio.IsChecked == true ? "pre" : "post",
                ScriptPath = pathBox.Text.Trim(),
                Arguments = argsBox.Text.Trim(),
                Enabled = existing?.Enabled ?? true,
            };

            // New hooks are appended at the end. An edit writes into the slot at index only while
            // that index is still in range; otherwise nothing is stored, and the dialog still
            // closes below.
            var hooks = _vm.Service.Settings.Llm.AgentHooks;
            if (isNew) hooks.Add(hook);
            else if (index >= 0 && index < hooks.Count) hooks[index] = hook;

            // The cards in the settings window are rebuilt before closing, so the new or changed
            // entry shows at once.
            BuildHookCards();
            dlg.Close();
        };
        btnPanel.Children.Add(saveBtn);
        panel.Children.Add(btnPanel);

        card.Child = panel;
        dlg.Content = card;
        // This call blocks until the dialog closes, so the caller resumes only after any save has
        // already rebuilt the cards.
        dlg.ShowDialog();
    }

    /// <summary>Hooks 카드 UI를 빌드합니다.</summary>
    private void BuildHookCards()
    {
        // Does nothing when the list panel is not available.
        if (HookListPanel == null) return;
        // Old cards are cleared first, and each call rebuilds the whole list from AgentHooks;
        // every change in this file is shown this way.
        HookListPanel.Children.Clear();

        var hooks = _vm.Service.Settings.Llm.AgentHooks;
        var primaryBrush = TryFindResource("PrimaryText") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Black;
        var secondaryBrush = TryFindResource("SecondaryText") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;
        // These brushes have lighter fallbacks than the dialog's, so the cards still draw when the
        // theme resources are missing.
        var accentBrush = TryFindResource("AccentColor") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Blue;

        for (int i = 0; i < hooks.Count; i++)
        {
            var hook = hooks[i];
            // A copy per iteration is needed because a for loop's i is one variable shared by all
            // iterations. Lambdas capturing i would all see hooks.Count once the loop ends.
            var idx = i;

            var card = new Border
            {
                Background = TryFindResource("ItemBackground") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.LightGray,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 4),
            };

            // The four columns hold the toggle, the name and details filling the rest, the edit
            // button and the delete button.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // ── 좌측: 토글 + 이름 + 타이밍 뱃지 ──
            var toggle = new CheckBox
            {
                IsChecked = hook.Enabled,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
                Style = TryFindResource("ToggleSwitch") as Style,
            };
            // The toggle sets Enabled on the listed entry object itself, so no rebuild is needed.
            toggle.Checked += (_, _) => hook.Enabled = true;
            toggle.Unchecked += (_, _) => hook.Enabled = false;
            Grid.SetColumn(toggle, 0);
            grid.Children.Add(toggle);

            var infoPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var nameRow = new StackPanel { Orientation = Orientation.Horizontal };
            nameRow.Children.Add(new TextBlock
            {
                Text = hook.Name,
                FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = primaryBrush,
                VerticalAlignment = VerticalAlignment.Center,
            });

            // 타이밍 뱃지
            var timingLabel = hook.Timing == "pre" ? "PRE" : "POST";
            // Badge text and colour come from the same test, so any value other than 'pre' shows
            // as POST, matching the dialog's radio defaults.
            var timingColor = hook.Timing == "pre" ? "#FF9800" : "#4CAF50";
            nameRow.Children.Add(new Border
            {
                Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(timingColor)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(5, 1, 5, 1),
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = timingLabel, FontSize = 9, Foreground = System.Windows.Media.Brushes.White, FontWeight = FontWeights.Bold }
            });

            // 도구 필터 뱃지 (* 이 아닌 경우)
            if (hook.ToolName != "*")
            {
                // This badge is shown only for a specific filter; '*' stands for all tools and
                // gets no badge.
                nameRow.Children.Add(new Border
                {
                    Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(40, 100, 100, 255)),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(5, 1, 5, 1),
                    Margin = new Thickness(4, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock { Text = hook.ToolName, FontSize = 9, Foreground = accentBrush }
                });
            }

            infoPanel.Children.Add(nameRow);
            // Only the file name of the script path is shown; for example, C:\scripts\a.bat gives
            // a.bat. Longer names are cut with an ellipsis at 200 units of width.
            infoPanel.Children.Add(new TextBlock
            {
                Text = Path.GetFileName(hook.ScriptPath),
                FontSize = 11,
                Foreground = secondaryBrush,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 200,
            });
            Grid.SetColumn(infoPanel, 1);
            grid.Children.Add(infoPanel);

            // 편집 버튼
            var editBtn = new Border
            {
                Cursor = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 4, 0),
                Padding = new Thickness(6),
                Child = new TextBlock
                {
                    Text = "\uE70F",
                    FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                    FontSize = 12, Foreground = secondaryBrush
                }
            };
            // The handler reads hooks[idx] at click time and passes idx, so the dialog can replace
            // that same slot on save.
            editBtn.MouseLeftButtonUp += (_, _) => ShowHookEditDialog(hooks[idx], idx);
            Grid.SetColumn(editBtn, 2);
            grid.Children.Add(editBtn);

            // 삭제 버튼
            var delBtn = new Border
            {
                Cursor = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 0),
                Padding = new Thickness(6),
                Child = new TextBlock
                {
                    Text = "\uE74D",
                    FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                    FontSize = 12,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 83, 80))
                }
            };
            // After RemoveAt, every later entry shifts down one index, so the cards are rebuilt to
            // give each handler its new idx. Without the rebuild, old handlers would point at the
            // wrong entries.
            delBtn.MouseLeftButtonUp += (_, _) => { hooks.RemoveAt(idx); BuildHookCards(); };
            Grid.SetColumn(delBtn, 3);
            grid.Children.Add(delBtn);

            card.Child = grid;
            HookListPanel.Children.Add(card);
        }
    }

    // ══ v3.5.7: MCP 서버 추가/삭제 UI ══

    /// <summary>「+ 서버 추가」버튼 — 새 MCP 서버를 추가합니다.</summary>
    private void BtnAddMcpServer_Click(object sender, RoutedEventArgs e)
    {
        // 이름 입력 다이얼로그
        var nameDlg = new InputDialog("MCP 서버 추가", "서버 이름:", "", "예: my-mcp-server");
        nameDlg.Owner = this;
        // Cancelling either dialog or leaving it blank aborts the whole add, so no entry is ever
        // created with only a name.
        if (nameDlg.ShowDialog() != true || string.IsNullOrWhiteSpace(nameDlg.ResponseText)) return;
        // The name and command are stored trimmed.
        string name = nameDlg.ResponseText.Trim();

        // 명령 입력 다이얼로그
        var cmdDlg = new InputDialog("MCP 서버 추가", "실행 명령:", "", "예: npx -y @anthropic/mcp-server");
        cmdDlg.Owner = this;
        if (cmdDlg.ShowDialog() != true || string.IsNullOrWhiteSpace(cmdDlg.ResponseText)) return;
        string command = cmdDlg.ResponseText.Trim();

        // New servers are enabled at once, and only the name and command are set here.
        var entry = new McpServerEntry
        {
            Name = name,
            Command = command,
            Enabled = true
        };

        _vm.Service.Settings.Llm.McpServers.Add(entry);
        // After the list changes, both MCP views are refreshed from it.
        SyncMcpServersBox();
        BuildMcpServerCards();
    }
}
