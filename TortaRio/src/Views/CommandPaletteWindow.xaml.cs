/*
 * Shows a searchable list of built-in commands and hands the chosen command id back to the caller.
 * The list is fixed at construction, and each keystroke in the search box rebuilds the visible
 * rows. A command runs when its row is clicked, or on Enter, which takes the first match. Running
 * a command stores its id in SelectedCommand, calls the optional callback and closes the window.
 * Escape or deactivation close the window without choosing anything.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TortaRio.Core;

namespace TortaRio.Views;

/// <summary>
/// 커맨드 팔레트 — 명령 통합 검색.
/// 탭 전환·대화·설정 액션 등 모든 명령을 한 곳에서 실행.
/// </summary>
public partial class CommandPaletteWindow : Window
{
    /// <summary>
    /// Optional callback that gets the command id before the window closes. When null, callers can
    /// read SelectedCommand instead.
    /// </summary>
    private readonly Action<string>? _onExecute;
    /// <summary>
    /// Stays null when the window is closed by Escape or by losing focus, so a null here means
    /// nothing was chosen.
    /// </summary>
    public string? SelectedCommand { get; private set; }
    /// <summary>
    /// Set once the Closing event fires, so the deactivation handler does not call Close again on a
    /// window that is already closing.
    /// </summary>
    private bool _isClosing;

    // 등록된 전체 커맨드 목록
    private readonly List<CommandEntry> _commands = new();

    public CommandPaletteWindow(Action<string>? onExecute = null)
    {
        InitializeComponent();
        _onExecute = onExecute;
        // Commands must be registered before the first render, so the initial list shows all
        // sixteen entries in registration order.
        RegisterCommands();
        RenderItems("");
        Loaded += (_, _) => SearchBox.Focus();
        Closing += (_, _) => _isClosing = true;
    }

    /// <summary>
    /// Each entry holds a label, a category, a Segoe MDL2 Assets glyph and the id passed to the
    /// callback. Several entries can share a category.
    /// </summary>
    private void RegisterCommands()
    {
        // 내장 커맨드 목록
        _commands.Add(new("Chat 탭으로 전환", "탭 전환", "\uE8BD", "tab:chat"));
        _commands.Add(new("Cowork 탭으로 전환", "탭 전환", "\uE8BD", "tab:cowork"));
        _commands.Add(new("Code 탭으로 전환", "탭 전환", "\uE8BD", "tab:code"));
        _commands.Add(new("새 대화 시작", "대화", "\uE710", "new_conversation"));
        _commands.Add(new("대화 검색", "대화", "\uE721", "search_conversation"));
        _commands.Add(new("모델 변경", "설정", "\uEA86", "change_model"));
        _commands.Add(new("프리셋 선택", "프리셋", "\uE71D", "select_preset"));
        _commands.Add(new("설정 열기", "앱", "\uE713", "open_settings"));
        _commands.Add(new("테마 변경", "앱", "\uE790", "change_theme"));
        _commands.Add(new("통계 보기", "앱", "\uE9F9", "open_statistics"));
        _commands.Add(new("작업 폴더 변경", "파일", "\uED25", "change_folder"));
        _commands.Add(new("파일 탐색기 열기", "파일", "\uE8B7", "open_file_explorer"));
        _commands.Add(new("개발자 모드 토글", "에이전트", "\uE71C", "toggle_devmode"));
        _commands.Add(new("감사 로그 보기", "에이전트", "\uE9D9", "open_audit_log"));
        _commands.Add(new("클립보드에서 붙여넣기", "도구", "\uE77F", "paste_clipboard"));
        _commands.Add(new("대화 내보내기", "도구", "\uE78C", "export_conversation"));
    }

    /// <summary>
    /// Clears and rebuilds every row on each call, so hover state and handlers never carry over
    /// between searches.
    /// </summary>
    private void RenderItems(string query)
    {
        ResultPanel.Children.Clear();

        // A blank or whitespace-only query shows everything. Otherwise a command matches on its
        // label or its category, ignoring case. For example, "설정" matches "설정 열기" by label and "모델
        // 변경" by category. The initial-consonant check runs only when FuzzyEngine says the query
        // qualifies.
        var filtered = string.IsNullOrWhiteSpace(query)
            ? _commands
            : _commands.Where(c => c.Label.Contains(query, StringComparison.OrdinalIgnoreCase)
                || c.Category.Contains(query, StringComparison.OrdinalIgnoreCase)
                || (FuzzyEngine.IsChosung(query) && FuzzyEngine.ContainsChosung(c.Label, query))).ToList();

        for (int i = 0; i < filtered.Count; i++)
        {
            var cmd = filtered[i];
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

            var icon = new TextBlock
            {
                Text = cmd.Icon,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 14,
                Foreground = FindResource("AccentColor") as Brush ?? Brushes.CornflowerBlue,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
            };
            row.Children.Add(icon);

            var textStack = new StackPanel();
            textStack.Children.Add(new TextBlock
            {
                Text = cmd.Label,
                FontSize = 13,
                Foreground = FindResource("PrimaryText") as Brush ?? Brushes.White,
            });
            textStack.Children.Add(new TextBlock
            {
                Text = cmd.Category,
                FontSize = 10.5,
                Foreground = FindResource("SecondaryText") as Brush ?? Brushes.Gray,
            });
            row.Children.Add(textStack);

            var border = new Border
            {
                Child = row,
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(8),
                Cursor = System.Windows.Input.Cursors.Hand,
                Padding = new Thickness(10, 8, 14, 8),
                Margin = new Thickness(0, 1, 0, 1),
            };
            // Theme brushes fall back to fixed colours when a resource resolves to something other
            // than a Brush.
            var hoverBg = FindResource("HintBackground") as Brush ?? new SolidColorBrush(Color.FromArgb(24, 255, 255, 255));
            border.MouseEnter += (s, _) => { if (s is Border b) b.Background = hoverBg; };
            border.MouseLeave += (s, _) => { if (s is Border b) b.Background = Brushes.Transparent; };
            // cmd is declared inside the loop, so each row's handler captures its own command.
            border.MouseLeftButtonUp += (_, _) => ExecuteCommand(cmd.CommandId);

            ResultPanel.Children.Add(border);
        }
    }

    /// <summary>
    /// The id is stored before the callback runs and the window closes, so SelectedCommand is
    /// already set when Closed fires.
    /// </summary>
    private void ExecuteCommand(string commandId)
    {
        SelectedCommand = commandId;
        _onExecute?.Invoke(commandId);
        Close();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        RenderItems(SearchBox.Text);
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && ResultPanel.Children.Count > 0)
        {
            // This repeats the filter in RenderItems, so Enter runs the top visible row. Change
            // both filters together, or Enter could run a command that is not shown first.
            var filtered = string.IsNullOrWhiteSpace(SearchBox.Text)
                ? _commands
                : _commands.Where(c => c.Label.Contains(SearchBox.Text, StringComparison.OrdinalIgnoreCase)
                    || c.Category.Contains(SearchBox.Text, StringComparison.OrdinalIgnoreCase)
                    || (FuzzyEngine.IsChosung(SearchBox.Text) && FuzzyEngine.ContainsChosung(c.Label, SearchBox.Text))).ToList();
            if (filtered.Count > 0)
                ExecuteCommand(filtered[0].CommandId);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Closes the palette as soon as focus moves to another window.
    /// </summary>
    private void Window_Deactivated(object sender, EventArgs e) { if (!_isClosing) Close(); }

    /// <summary>등록된 커맨드 항목.</summary>
    private record CommandEntry(string Label, string Category, string Icon, string CommandId);
}
