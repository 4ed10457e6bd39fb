/*
 * Lets the user add, edit, toggle and delete tool hooks and add tool servers, all by writing
 * directly into the lists under _vm.Service.Settings.Llm. ShowHookEditDialog builds a modal,
 * borderless form in code and, on save, puts a freshly built AgentHookEntry into AgentHooks.
 * BuildHookCards then redraws the whole hook list from that same list. Every change to the list is
 * followed by a full rebuild, so each card's stored position always matches the entry it shows.
 * BtnAddMcpServer_Click collects a name and a command through two prompts in a row and appends one
 * McpServerEntry.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using TortaRio.Handlers;
using TortaRio.ViewModels;
using TortaRio.Services;
using TortaRio.Services.Agent;
using TortaRio.Themes;
using Forms = System.Windows.Forms;
using Media = System.Windows.Media;
using WpfKeyboard = System.Windows.Input.Keyboard;

namespace TortaRio.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// A null existing means "add", and index is ignored. Otherwise the fields are prefilled from
    /// existing, and index is the slot in AgentHooks that the saved entry replaces.
    /// </summary>
    private void ShowHookEditDialog(Models.AgentHookEntry? existing, int index)
    {
        // Each brush comes from the current theme when the resource exists. Otherwise a fixed
        // fallback is used, so the dialog still renders without theme resources.
        var bg = TryFindResource("LauncherBackground") as Media.Brush ?? new Media.SolidColorBrush(Media.Color.FromRgb(30, 30, 46));
        var fg = TryFindResource("PrimaryText") as Media.Brush ?? Media.Brushes.White;
        var secFg = TryFindResource("SecondaryText") as Media.Brush ?? Media.Brushes.Gray;
        var border = TryFindResource("BorderColor") as Media.Brush ?? new Media.SolidColorBrush(Media.Color.FromRgb(64, 64, 96));
        var inputBg = TryFindResource("ItemBackground") as Media.Brush ?? new Media.SolidColorBrush(Media.Color.FromRgb(42, 42, 64));
        var accent = TryFindResource("AccentColor") as Media.Brush ?? Media.Brushes.CornflowerBlue;
        bool isNew = existing is null;

        // The window has no chrome and a transparent background, so the rounded card below is the
        // only visible surface. With no title bar, the only ways out are the Escape handler,
        // Cancel, or a successful save.
        var dlg = new Window
        {
            Title = isNew ? "훅 추가" : "훅 편집", Width = 420, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this,
            ResizeMode = ResizeMode.NoResize, WindowStyle = WindowStyle.None, AllowsTransparency = true,
            Background = Media.Brushes.Transparent
        };
        var card = new Border { Background = bg, CornerRadius = new CornerRadius(12), BorderBrush = border, BorderThickness = new Thickness(1), Padding = new Thickness(20) };
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = isNew ? "⚙ 훅 추가" : "⚙ 훅 편집", FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = fg, Margin = new Thickness(0, 0, 0, 14) });
        dlg.KeyDown += (_, e) => { if (e.Key == Key.Escape) dlg.Close(); };

        // 훅 이름
        panel.Children.Add(new TextBlock { Text = "훅 이름", FontSize = 12, Foreground = secFg, Margin = new Thickness(0, 0, 0, 4) });
        var nameBox = new TextBox { Text = existing?.Name ?? "", FontSize = 13, Foreground = fg, Background = inputBg, BorderBrush = border, Padding = new Thickness(12, 8, 12, 8) };
        // The placeholder sits in the same grid cell as the box and is added after it, so it draws
        // on top. The TextChanged handler below shows it only while the box is empty.
        var nameHolder = CreatePlaceholder("예: 코드 리뷰 후 알림", secFg, existing?.Name);
        nameBox.TextChanged += (_, _) => nameHolder.Visibility = string.IsNullOrEmpty(nameBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        var nameGrid = new Grid(); nameGrid.Children.Add(nameBox); nameGrid.Children.Add(nameHolder);
        panel.Children.Add(nameGrid);

        // 도구 매칭
        panel.Children.Add(new TextBlock { Text = "대상 도구 (* = 모든 도구)", FontSize = 12, Foreground = secFg, Margin = new Thickness(0, 10, 0, 4) });
        // New hooks start with "*", the wildcard that matches every tool.
        var toolBox = new TextBox { Text = existing?.ToolName ?? "*", FontSize = 13, Foreground = fg, Background = inputBg, BorderBrush = border, Padding = new Thickness(12, 8, 12, 8) };
        var toolHolder = CreatePlaceholder("예: file_write, grep_tool", secFg, existing?.ToolName ?? "*");
        toolBox.TextChanged += (_, _) => toolHolder.Visibility = string.IsNullOrEmpty(toolBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        var toolGrid = new Grid(); toolGrid.Children.Add(toolBox); toolGrid.Children.Add(toolHolder);
        panel.Children.Add(toolGrid);

        // 실행 타이밍
        panel.Children.Add(new TextBlock { Text = "실행 타이밍", FontSize = 12, Foreground = secFg, Margin = new Thickness(0, 10, 0, 4) });
        var timingPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // Any stored Timing other than exactly "pre", including null, selects Post. Both radio
        // buttons share one parent panel, so WPF makes them mutually exclusive without a
        // GroupName.
        var preRadio = new RadioButton { Content = "Pre (실행 전)", Foreground = fg, FontSize = 13, Margin = new Thickness(0, 0, 16, 0), IsChecked = (existing?.Timing ?? "post") == "pre" };
        var postRadio = new RadioButton { Content = "Post (실행 후)", Foreground = fg, FontSize = 13, IsChecked = (existing?.Timing ?? "post") != "pre" };
        timingPanel.Children.Add(preRadio);
        timingPanel.Children.Add(postRadio);
        panel.Children.Add(timingPanel);

        // 스크립트 경로
        panel.Children.Add(new TextBlock { Text = "스크립트 경로 (.bat / .cmd / .ps1)", FontSize = 12, Foreground = secFg, Margin = new Thickness(0, 10, 0, 4) });
        var pathRow = new Grid();
        pathRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        pathRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var pathGrid = new Grid();
        var pathBox = new TextBox { Text = existing?.ScriptPath ?? "", FontSize = 13, Foreground = fg, Background = inputBg, BorderBrush = border, Padding = new Thickness(12, 8, 12, 8) };
        var pathHolder = CreatePlaceholder("예: C:\\scripts\\review-notify.bat", secFg, existing?.ScriptPath);
        pathBox.TextChanged += (_, _) => pathHolder.Visibility = string.IsNullOrEmpty(pathBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        pathGrid.Children.Add(pathBox); pathGrid.Children.Add(pathHolder);
        Grid.SetColumn(pathGrid, 0);
        pathRow.Children.Add(pathGrid);

        var browseBtn = new Border { Background = inputBg, CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(6, 0, 0, 0), Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center };
        browseBtn.Child = new TextBlock { Text = "...", FontSize = 13, Foreground = accent };
        browseBtn.MouseLeftButtonUp += (_, _) =>
        {
            // The picker only fills the text box. A path typed by hand is accepted as is, and its
            // extension is never checked on save.
            var dlg2 = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "스크립트 파일|*.bat;*.cmd;*.ps1|모든 파일|*.*",
                Title = "훅 스크립트 선택",
            };
            // ShowDialog returns a nullable bool, so only an explicit true (a file chosen) changes
            // the path. Cancelling leaves the box untouched.
            if (dlg2.ShowDialog() == true) pathBox.Text = dlg2.FileName;
        };
        Grid.SetColumn(browseBtn, 1);
        pathRow.Children.Add(browseBtn);
        panel.Children.Add(pathRow);

        // 추가 인수
        panel.Children.Add(new TextBlock { Text = "추가 인수 (선택)", FontSize = 12, Foreground = secFg, Margin = new Thickness(0, 10, 0, 4) });
        var argsBox = new TextBox { Text = existing?.Arguments ?? "", FontSize = 13, Foreground = fg, Background = inputBg, BorderBrush = border, Padding = new Thickness(12, 8, 12, 8) };
        var argsHolder = CreatePlaceholder("예: --verbose --output log.txt", secFg, existing?.Arguments);
        argsBox.TextChanged += (_, _) => argsHolder.Visibility = string.IsNullOrEmpty(argsBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        var argsGrid = new Grid(); argsGrid.Children.Add(argsBox); argsGrid.Children.Add(argsHolder);
        panel.Children.Add(argsGrid);

        // 버튼
        var btns = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        var cancelBtn = new Border { Background = inputBg, CornerRadius = new CornerRadius(8), Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(0, 0, 8, 0), Cursor = Cursors.Hand };
        cancelBtn.Child = new TextBlock { Text = "취소", FontSize = 13, Foreground = secFg };
        cancelBtn.MouseLeftButtonUp += (_, _) => dlg.Close();
        btns.Children.Add(cancelBtn);

        var saveBtn = new Border { Background = accent, CornerRadius = new CornerRadius(8), Padding = new Thickness(16, 8, 16, 8), Cursor = Cursors.Hand };
        saveBtn.Child = new TextBlock { Text = isNew ? "추가" : "저장", FontSize = 13, Foreground = Media.Brushes.White, FontWeight = FontWeights.SemiBold };
        saveBtn.MouseLeftButtonUp += (_, _) =>
        {
            // Only name and script path are required. On failure the message is shown and the
            // dialog stays open with its input intact.
            if (string.IsNullOrWhiteSpace(nameBox.Text) || string.IsNullOrWhiteSpace(pathBox.Text))
            {
                CustomMessageBox.Show("훅 이름과 스크립트 경로를 입력하세요.", "입력 오류", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // A new object is always built instead of mutating existing, so nothing in the list
            // changes until this point. Cancelling therefore discards all edits.
            var entry = new Models.AgentHookEntry
            {
                Name = nameBox.Text.Trim(),
                ToolName = string.IsNullOrWhiteSpace(toolBox.Text) ? "*" : toolBox.Text.Trim(),
                Timing = preRadio.IsChecked == true ? "pre" : "post",
                ScriptPath = pathBox.Text.Trim(),
                Arguments = argsBox.Text.Trim(),
                Enabled = existing?.Enabled ?? true,
            };
            var hooks = _vm.Service.Settings.Llm.AgentHooks;
            if (isNew) hooks.Add(entry);
            else if (index >= 0 && index < hooks.Count) hooks[index] = entry;
            // The rebuild must follow the list change so the cards and their captured indices
            // match the list again.
            BuildHookCards();
            dlg.Close();
        };
        btns.Children.Add(saveBtn);
        panel.Children.Add(btns);

        card.Child = panel;
        dlg.Content = card;
        // ShowDialog blocks until the dialog closes, and all results are applied by the save
        // handler rather than returned here.
        dlg.ShowDialog();
    }

    /// <summary>
    /// Discards every card and recreates one per hook, in list order. The edit and delete handlers
    /// depend on this order because they address hooks by position.
    /// </summary>
    private void BuildHookCards()
    {
        // Returns without doing anything while HookListPanel is still null.
        if (HookListPanel is null) return;
        HookListPanel.Children.Clear();
        var hooks = _vm.Service.Settings.Llm.AgentHooks;
        var textFg = TryFindResource("PrimaryText") as Media.Brush ?? Media.Brushes.Black;
        var secFg = TryFindResource("SecondaryText") as Media.Brush ?? Media.Brushes.Gray;
        var accent = TryFindResource("AccentColor") as Media.Brush ?? Media.Brushes.Blue;

        for (int i = 0; i < hooks.Count; i++)
        {
            var hook = hooks[i];
            // A for loop's counter is a single variable shared by every closure. For example, with
            // three hooks each button would otherwise see i == 3, and RemoveAt(3) would throw.
            // Copying it here gives each card its own position.
            var idx = i;
            var card = new Border
            {
                Background = TryFindResource("ItemBackground") as Media.Brush ?? Media.Brushes.LightGray,
                CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 0, 0, 4),
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The toggle is drawn with the theme's "ToggleSwitch" style when that resource exists.
            // Otherwise it falls back to the default check box style.
            var chk = new CheckBox { IsChecked = hook.Enabled, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0), Style = TryFindResource("ToggleSwitch") as Style };
            // Toggling writes straight into the hook object held by the list and does not rebuild
            // the cards, since nothing else on the card depends on Enabled.
            chk.Checked += (_, _) => hook.Enabled = true;
            chk.Unchecked += (_, _) => hook.Enabled = false;
            Grid.SetColumn(chk, 0);
            grid.Children.Add(chk);

            var infoStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var nameRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            nameRow.Children.Add(new TextBlock { Text = hook.Name, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = textFg, VerticalAlignment = VerticalAlignment.Center });

            // Only the exact value "pre" gets the PRE tag, and every other value shows POST, the
            // same rule the edit dialog uses for its radio buttons.
            var timingTag = hook.Timing == "pre" ? "PRE" : "POST";
            var timingColor = hook.Timing == "pre" ? "#FF9800" : "#4CAF50";
            nameRow.Children.Add(new Border { Background = ThemeResourceHelper.HexBrush(timingColor), CornerRadius = new CornerRadius(4), Padding = new Thickness(5, 1, 5, 1), Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Child = new TextBlock { Text = timingTag, FontSize = 9, Foreground = Media.Brushes.White, FontWeight = FontWeights.Bold } });

            // A tool tag appears only for a specific tool, never for the "*" wildcard.
            if (hook.ToolName != "*")
                nameRow.Children.Add(new Border { Background = new Media.SolidColorBrush(Media.Color.FromArgb(40, 100, 100, 255)), CornerRadius = new CornerRadius(4), Padding = new Thickness(5, 1, 5, 1), Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Child = new TextBlock { Text = hook.ToolName, FontSize = 9, Foreground = accent } });

            infoStack.Children.Add(nameRow);
            // Only the last path segment is shown, so "C:\scripts\review-notify.bat" appears as
            // "review-notify.bat". Long names are cut with an ellipsis at 200 pixels.
            infoStack.Children.Add(new TextBlock { Text = Path.GetFileName(hook.ScriptPath), FontSize = 11, Foreground = secFg, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 200 });

            Grid.SetColumn(infoStack, 1);
            grid.Children.Add(infoStack);

            var editBtn = new Border { Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0), Padding = new Thickness(6) };
            editBtn.Child = new TextBlock { Text = "\uE70F", FontFamily = new Media.FontFamily("Segoe MDL2 Assets"), FontSize = 12, Foreground = secFg };
            // The entry is looked up by position at click time. This is valid because every change
            // to the list rebuilds these cards first.
            editBtn.MouseLeftButtonUp += (_, _) => ShowHookEditDialog(hooks[idx], idx);
            Grid.SetColumn(editBtn, 2);
            grid.Children.Add(editBtn);

            var delBtn = new Border { Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 0), Padding = new Thickness(6) };
            delBtn.Child = new TextBlock
            {
                Text = "\uE74D", FontFamily = new Media.FontFamily("Segoe MDL2 Assets"), FontSize = 12,
                Foreground = new Media.SolidColorBrush(Media.Color.FromRgb(239, 83, 80))
            };
            delBtn.MouseLeftButtonUp += (_, _) =>
            {
                // The entry is removed by position and the list is redrawn at once, so the
                // remaining cards get fresh indices. For example, deleting position 0 of three
                // turns the former positions 1 and 2 into 0 and 1.
                hooks.RemoveAt(idx);
                BuildHookCards();
            };
            Grid.SetColumn(delBtn, 3);
            grid.Children.Add(delBtn);

            card.Child = grid;
            HookListPanel.Children.Add(card);
        }
    }

    /// <summary>
    /// Two prompts run one after the other. Cancelling either one, or leaving its answer blank,
    /// ends the method before anything is added. A repeated name is added as a separate entry.
    /// </summary>
    private void BtnAddMcpServer_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new InputDialog("MCP 서버 추가", "서버 이름:", "", "예: my-mcp-server") { Owner = this };
        // ShowDialog returns a nullable bool, and a null result is treated as cancel.
        if (!(dlg.ShowDialog() ?? false) || string.IsNullOrWhiteSpace(dlg.ResponseText)) return;

        var name = dlg.ResponseText.Trim();
        var dlg2 = new InputDialog("MCP 서버 추가", "실행 명령:", "", "예: npx -y @anthropic/mcp-server") { Owner = this };
        if (!(dlg2.ShowDialog() ?? false) || string.IsNullOrWhiteSpace(dlg2.ResponseText)) return;

        // New servers start enabled, and both the name and the command are trimmed.
        var entry = new Models.McpServerEntry { Name = name, Command = dlg2.ResponseText.Trim(), Enabled = true };
        _vm.Service.Settings.Llm.McpServers.Add(entry);
        SyncMcpServersBox();
        // BuildMcpServerCards runs only after the entry is already in McpServers.
        BuildMcpServerCards();
    }
}
