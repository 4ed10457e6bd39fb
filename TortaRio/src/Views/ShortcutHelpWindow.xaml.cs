/*
 * Builds a shortcut reference sheet in code. Once the window has loaded, the saved theme-colour
 * choice is copied into the checkbox, and five fixed tables of rows are turned into grids inside
 * the five ItemsControls declared in the XAML. Each row is tinted either with its own colour or
 * with the current accent colour. Toggling the checkbox saves the choice and rebuilds every list
 * from scratch. A corner grip resizes through the native window procedure, a left click drags the
 * window with DragMove, and Escape or either close button closes it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace TortaRio.Views;

public partial class ShortcutHelpWindow : Window
{
    /// <summary>
    /// These are the standard Win32 values for a non-client left-button press and for the
    /// bottom-right sizing hit-test code.
    /// </summary>
    private const int WM_NCLBUTTONDOWN = 0xA1;
    private const int HTBOTTOMRIGHT = 17;

    [DllImport("user32.dll")] private static extern void ReleaseCapture();
    [DllImport("user32.dll")] private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    /// <summary>
    /// This is null when the running application is not an App. The settings lookup and the save
    /// are then skipped, but the lists still build.
    /// </summary>
    private static App? CurrentApp => Application.Current as App;

    public ShortcutHelpWindow()
    {
        InitializeComponent();
        // The lists are built after Loaded rather than in the constructor. Setting IsChecked to
        // true here raises Checked, so the change handler writes the same value back, saves and
        // builds once, and BuildItems then runs a second time.
        Loaded += (_, _) =>
        {
            var app = CurrentApp;
            if (app != null) ThemeColorChk.IsChecked = app.SettingsService.Settings.Launcher.ShortcutHelpUseThemeColor;
            BuildItems();
        };
    }

    private void BuildItems()
    {
        // IsChecked is a nullable bool, so only an explicit true counts as using the theme colour.
        bool useAccent = ThemeColorChk.IsChecked == true;

        // Each table feeds one ItemsControl. Every entry supplies a key, a description, an icon
        // glyph and a six-digit colour, and Populate appends a suffix to that colour.
        var navigationShortcuts = new ShortcutRow[]
        {
            new("↑ / ↓",          "결과 목록 위/아래로 이동", "\uE74A", "#4B5EFC"),
            new("PageUp / PageDown", "목록 5칸 빠른 이동", "\uE74A", "#4B5EFC"),
            new("Home / End",     "목록 처음 항목 / 마지막 항목으로 점프", "\uE74A", "#4B5EFC"),
            new("Tab",            "선택 항목 제목을 입력창에 자동 완성", "\uE748", "#7B68EE"),
            new("→",              "파일/앱 선택 시 액션 모드(복사·실행 등) 진입", "\uE76C", "#107C10"),
            new("Escape",         "액션 모드면 일반 모드로 복귀, 아니면 AX Commander 닫기", "\uE711", "#C50F1F"),
        };
        var fileActionShortcuts = new ShortcutRow[]
        {
            new("Enter",          "선택 항목 실행 (파일 열기·명령 실행·URL 열기 등)", "\uE768", "#107C10"),
            new("Ctrl+Enter",     "선택 파일·앱을 관리자(UAC 상승) 권한으로 실행", "\uE7EF", "#C50F1F"),
            new("Alt+Enter",      "선택 항목의 Windows 속성 대화 상자 열기", "\uE7EE", "#8B2FC9"),
            new("Ctrl+C",         "선택 항목의 파일 이름(확장자 제외)을 클립보드에 복사", "\uE8C8", "#0078D4"),
            new("Ctrl+Shift+C",   "선택 항목의 전체 경로를 클립보드에 복사", "\uE8C8", "#0078D4"),
            new("Ctrl+Shift+E",   "파일 탐색기를 열고 선택 항목 위치를 하이라이트", "\uE8DA", "#107C10"),
            new("Ctrl+T",         "선택 항목 폴더 경로에서 터미널(wt/cmd) 열기", "\uE756", "#323130"),
            new("Ctrl+P",         "선택 항목을 즐겨찾기에 추가 (이미 있으면 제거)", "\uE734", "#D97706"),
            new("F2",             "선택 파일·폴더의 이름 변경 모드로 전환", "\uE70F", "#6B2C91"),
            new("Delete",         "선택 항목을 최근 목록에서 제거 (확인 후 실행)", "\uE74D", "#C50F1F"),
        };
        var viewShortcuts = new ShortcutRow[]
        {
            new("Ctrl+B",         "즐겨찾기 목록 보기 (다시 누르면 닫기, 토글)", "\uE735", "#D97706"),
            new("Ctrl+R",         "최근 실행 목록 보기 (다시 누르면 닫기, 토글)", "\uE81C", "#0078D4"),
            new("Ctrl+H",         "클립보드 히스토리 목록 보기", "\uE77F", "#8B2FC9"),
            new("Ctrl+D",         "다운로드 폴더 경로 바로 열기", "\uE8B7", "#107C10"),
            new("Ctrl+F",         "입력 초기화 후 파일 검색 모드로 포커스 이동", "\uE71E", "#4B5EFC"),
            new("F1",             "헬프 화면 열기 (help 입력과 동일)", "\uE897", "#4B5EFC"),
        };
        var windowActionShortcuts = new ShortcutRow[]
        {
            new("Ctrl+1 ~ Ctrl+9", "표시 중인 N번째 결과를 즉시 실행 (번호 배지와 연동)", "\uE8C4", "#107C10"),
            new("Ctrl+L",         "입력창 전체 초기화", "\uE711", "#9999BB"),
            new("Ctrl+W",         "AX Commander 창 즉시 닫기", "\uE711", "#9999BB"),
            new("Ctrl+K",         "이 단축키 참조 창 열기", "\uE8FD", "#4B5EFC"),
            new("Ctrl+,",         "설정 창 열기", "\uE713", "#4B5EFC"),
            new("F5",             "파일 인덱스 즉시 재구축", "\uE72C", "#107C10"),
            new("Shift+Enter",    "Large Type / 병합 실행 / 캡처 모드: 지연 캡처(3/5/10초) 타이머", "\uE8A7", "#7B68EE"),
        };
        var prefixShortcuts = new ShortcutRow[]
        {
            new("cd [경로/별칭]",    "지정한 경로 또는 등록된 폴더 별칭을 탐색기로 열기", "\uE8DA", "#107C10"),
            new("~ [이름]",         "워크스페이스 저장(save)/복원(restore)/목록(list)", "\uE8B7", "#C50F1F"),
            new("# [검색어]",       "클립보드 히스토리 검색·붙여넣기", "\uE77F", "#8B2FC9"),
            new("fav [검색어]",     "즐겨찾기 목록 검색 및 열기. add/del 로 관리", "\uE735", "#D97706"),
            new("recent [검색어]",  "최근 실행 항목 검색", "\uE81C", "#0078D4"),
            new("cap [모드]",       "화면 캡처 (region/window/scroll/screen) · Shift+Enter: 지연 캡처", "\uE722", "#C09010"),
            new("help [검색어]",    "도움말 및 기능 목록 검색", "\uE897", "#4B5EFC"),
            new("/ [명령]",         "시스템 명령 (lock/sleep/restart/shutdown 등)", "\uE7E8", "#C50F1F"),
            new("! [질문]",         "AX Agent — Ollama/vLLM/Gemini/Claude", "\uE8BD", "#8B2FC9"),
        };

        // BuildItems runs again on every checkbox toggle, so the old rows must be removed first or
        // each list would repeat.
        NavigationItems.Items.Clear(); FileActionItems.Items.Clear();
        ViewItems.Items.Clear(); RunItems.Items.Clear(); PrefixItems.Items.Clear();

        Populate(NavigationItems, navigationShortcuts, useAccent);
        Populate(FileActionItems, fileActionShortcuts, useAccent);
        Populate(ViewItems, viewShortcuts, useAccent);
        Populate(RunItems, windowActionShortcuts, useAccent);
        Populate(PrefixItems, prefixShortcuts, useAccent);
    }

    private static void Populate(ItemsControl control, ShortcutRow[] rows, bool useThemeColor)
    {
        // Both brushes are resolved once per list and shared by all its rows. The fixed colours
        // are used only when the theme has no such resource.
        var primaryText = Application.Current.TryFindResource("PrimaryText") as Brush
            ?? new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x55));
        var keyBg = Application.Current.TryFindResource("ItemBackground") as Brush
            ?? new SolidColorBrush(Color.FromRgb(0xEE, 0xEE, 0xFF));

        // The cast yields null if AccentColor is missing or is not a SolidColorBrush, and the
        // fallback hex is then used. For example, an accent colour with R=75, G=94, B=252 formats
        // as "#4B5EFC", and its alpha is dropped.
        var accentBrush = Application.Current.TryFindResource("AccentColor") as SolidColorBrush;
        var accentHex = accentBrush != null ? $"#{accentBrush.Color.R:X2}{accentBrush.Color.G:X2}{accentBrush.Color.B:X2}" : "#4B5EFC";

        foreach (var row in rows)
        {
            // With the theme option on, every row in every group shares one colour, and the
            // per-row colours are ignored.
            string color = useThemeColor ? accentHex : row.Color;

            var grid = new Grid { Margin = new Thickness(0, 0, 0, 3) };
            // The columns are a 28-pixel icon slot, a 148-pixel key chip and the rest for the
            // description. Longer key text is clipped by the fixed width instead of pushing the
            // description aside.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(148) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The badge background is the row colour with the two hex digits "22" appended, while
            // the glyph itself uses the plain colour. Any string HexBrush rejects becomes
            // transparent through ParseBrush.
            var iconBorder = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(5), Background = ParseBrush(color + "22"), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            iconBorder.Child = new TextBlock { Text = row.Icon, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 10, Foreground = ParseBrush(color), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(iconBorder, 0); grid.Children.Add(iconBorder);

            var keyBorder = new Border { Background = keyBg, CornerRadius = new CornerRadius(5), Padding = new Thickness(7, 3, 7, 3), Margin = new Thickness(4, 1, 8, 1), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left };
            keyBorder.Child = new TextBlock { Text = row.Key, FontFamily = new FontFamily("Consolas, Courier New"), FontSize = 11, Foreground = primaryText, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(keyBorder, 1); grid.Children.Add(keyBorder);

            // Wrapping together with the star column lets long descriptions grow the row height
            // instead of overflowing.
            var descText = new TextBlock { Text = row.Description, FontSize = 11.5, Foreground = primaryText, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, LineHeight = 16 };
            Grid.SetColumn(descText, 2); grid.Children.Add(descText);

            control.Items.Add(grid);
        }
    }

    private static SolidColorBrush ParseBrush(string hex)
    {
        // Every failure is turned into a transparent brush, so a bad colour string hides that
        // element instead of stopping the build.
        try { return ThemeResourceHelper.HexBrush(hex); } catch { return new SolidColorBrush(Colors.Transparent); }
    }

    /// <summary>
    /// This is wired to both Checked and Unchecked. It persists the new state when App is available
    /// and always rebuilds all five lists.
    /// </summary>
    private void ThemeColorChk_Changed(object sender, RoutedEventArgs e)
    {
        var app = CurrentApp;
        if (app != null)
        {
            app.SettingsService.Settings.Launcher.ShortcutHelpUseThemeColor = ThemeColorChk.IsChecked == true;
            app.SettingsService.Save();
        }
        BuildItems();
    }

    private void ResizeGrip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // WPF has already captured the mouse for this press. Releasing the capture lets the window
        // procedure take over. The message then makes Windows treat the click as a press on the
        // bottom-right sizing border and run its own resize loop until the button is released.
        if (e.ButtonState != MouseButtonState.Pressed) return;
        ReleaseCapture();
        SendMessage(new WindowInteropHelper(this).Handle, WM_NCLBUTTONDOWN, HTBOTTOMRIGHT, nint.Zero);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private void Window_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Escape) Close(); }
    /// <summary>
    /// DragMove throws unless the left button is down, so the button check and the empty catch keep
    /// other clicks from ending in an exception.
    /// </summary>
    private void Window_MouseDown(object sender, MouseButtonEventArgs e) { if (e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed) { try { DragMove(); } catch { } } }
    /// <summary>
    /// Icon and Color have defaults, so a row may give only a key and a description.
    /// </summary>
    private record ShortcutRow(string Key, string Description, string Icon = "\uE72D", string Color = "#4B5EFC");
}
