/*
 * Shows a help window listing keyboard shortcuts and typed command prefixes in five sections, each
 * row a three-column grid holding an icon badge, a key badge and a description. On load the saved
 * theme-color preference is copied into the checkbox, then BuildItems fills the five item controls
 * from hard-coded row arrays through Populate. Toggling the checkbox saves the preference through
 * the app's settings service and rebuilds every section, so the accent color is read again each
 * time. The other handlers let the user drag the window, resize it from a grip through a native
 * message, and close it with a button or Escape.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using TortaRio.Services;

namespace TortaRio.Views;

/// <summary>
/// AX Commander 전용 단축키 참조 창.
/// Ctrl+K 로 열린다.
/// </summary>
public partial class ShortcutHelpWindow : Window
{
    // ── Windows API (리사이즈) ─────────────────────────────────────────────────
    private const int WM_NCLBUTTONDOWN = 0xA1;
    /// <summary>
    /// Sent as the wParam of WM_NCLBUTTONDOWN, this hit-test value makes Windows treat the press as
    /// if it landed on the bottom-right sizing border, so the system runs its own resize loop.
    /// </summary>
    private const int HTBOTTOMRIGHT = 17;

    /// <summary>
    /// ReleaseCapture frees the mouse capture WPF holds after the click, which lets the non-client
    /// message that follows start the system sizing loop.
    /// </summary>
    [DllImport("user32.dll")] private static extern void ReleaseCapture();
    [DllImport("user32.dll")] private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    public ShortcutHelpWindow()
    {
        InitializeComponent();
        // Work waits for Loaded so the named XAML elements exist; the checkbox is set before
        // BuildItems so the first build already uses the saved color choice.
        Loaded += (_, _) =>
        {
            // The cast yields null when the running application is not App, in which case the
            // checkbox keeps whatever state the XAML gave it.
            var s = (Application.Current as App)?.SettingsService;
            if (s is not null)
                ThemeColorChk.IsChecked = s.Settings.Launcher.ShortcutHelpUseThemeColor;
            BuildItems();
        };
    }

    // ── 섹션별 아이템 빌드 ────────────────────────────────────────────────────
    // 컬럼 고정 폭(28 + 148 + 1*) 으로 키팸 폭·설명 시작 x 가 모든 섹션에서 동일하게 맞춰진다.
    // useThemeColor=true: 키팸 배경·아이콘·키뱃지 색을 테마 강조색(AccentColor)으로 통일,
    // false: 기존처럼 섹션별 색상 사용.
    private record ShortcutRow(string Key, string Description,
                                string Icon = "\uE72D", string Color = "#4B5EFC");

    /// <summary>
    /// Rebuilds all five sections from scratch, so it can be called again after the color option
    /// changes without leaving stale rows behind.
    /// </summary>
    private void BuildItems()
    {
        // IsChecked is a nullable bool, so comparing with true makes an unchecked or indeterminate
        // box both mean section colors.
        var useThemeColor = ThemeColorChk.IsChecked == true;

        // Every row passes all four values, so the record's default Icon and Color never apply
        // here; the Color given per row is only used when the theme option is off.
        var nav = new[]
        {
            new ShortcutRow("↑ / ↓",            "결과 목록 위/아래로 이동",                  "\uE74A", "#4B5EFC"),
            new ShortcutRow("PageUp / PageDown","목록 5칸 빠른 이동",                         "\uE74A", "#4B5EFC"),
            new ShortcutRow("Home / End",       "목록 처음 항목 / 마지막 항목으로 점프",      "\uE74A", "#4B5EFC"),
            new ShortcutRow("Tab",              "선택 항목 제목을 입력창에 자동 완성",        "\uE748", "#7B68EE"),
            new ShortcutRow("→",                "파일/앱 선택 시 액션 모드(복사·실행 등) 진입","\uE76C", "#107C10"),
            new ShortcutRow("Escape",           "액션 모드면 일반 모드로 복귀, 아니면 AX Commander 닫기","\uE711","#C50F1F"),
        };
        var fileActions = new[]
        {
            new ShortcutRow("Enter",            "선택 항목 실행 (파일 열기·명령 실행·URL 열기 등)","\uE768","#107C10"),
            new ShortcutRow("Ctrl+Enter",       "선택 파일·앱을 관리자(UAC 상승) 권한으로 실행",   "\uE7EF","#C50F1F"),
            new ShortcutRow("Alt+Enter",        "선택 항목의 Windows 속성 대화 상자 열기",          "\uE7EE","#8B2FC9"),
            new ShortcutRow("Ctrl+C",           "선택 항목의 파일 이름(확장자 제외)을 클립보드에 복사", "\uE8C8","#0078D4"),
            new ShortcutRow("Ctrl+Shift+C",     "선택 항목의 전체 경로를 클립보드에 복사",           "\uE8C8","#0078D4"),
            new ShortcutRow("Ctrl+Shift+E",     "파일 탐색기를 열고 선택 항목 위치를 하이라이트",     "\uE8DA","#107C10"),
            new ShortcutRow("Ctrl+T",           "선택 항목 폴더 경로에서 터미널(wt/cmd) 열기",        "\uE756","#323130"),
            new ShortcutRow("Ctrl+P",           "선택 항목을 즐겨찾기에 추가 (이미 있으면 제거)",     "\uE734","#D97706"),
            new ShortcutRow("F2",               "선택 파일·폴더의 이름 변경 모드로 전환",             "\uE70F","#6B2C91"),
            new ShortcutRow("Delete",           "선택 항목을 최근 목록에서 제거 (확인 후 실행)",      "\uE74D","#C50F1F"),
        };
        var viewShortcuts = new[]
        {
            new ShortcutRow("Ctrl+B",           "즐겨찾기 목록 보기 (다시 누르면 닫기, 토글)",           "\uE735","#D97706"),
            new ShortcutRow("Ctrl+R",           "최근 실행 목록 보기 (다시 누르면 닫기, 토글)",           "\uE81C","#0078D4"),
            new ShortcutRow("Ctrl+H",           "클립보드 히스토리 목록 보기",                             "\uE77F","#8B2FC9"),
            new ShortcutRow("Ctrl+D",           "다운로드 폴더 경로 바로 열기",                           "\uE8B7","#107C10"),
            new ShortcutRow("Ctrl+F",           "입력 초기화 후 파일 검색 모드로 포커스 이동",             "\uE71E","#4B5EFC"),
            new ShortcutRow("F1",               "헬프 화면 열기 (help 입력과 동일)",                      "\uE897","#4B5EFC"),
        };
        var run = new[]
        {
            new ShortcutRow("Ctrl+1 ~ Ctrl+9",  "표시 중인 N번째 결과를 즉시 실행 (번호 배지와 연동)",   "\uE8C4","#107C10"),
            new ShortcutRow("Ctrl+L",           "입력창 전체 초기화",                                     "\uE711","#9999BB"),
            new ShortcutRow("Ctrl+W",           "AX Commander 창 즉시 닫기",                               "\uE711","#9999BB"),
            new ShortcutRow("Ctrl+K",           "이 단축키 참조 창 열기",                                 "\uE8FD","#4B5EFC"),
            new ShortcutRow("Ctrl+,",           "설정 창 열기",                                           "\uE713","#4B5EFC"),
            new ShortcutRow("F5",               "파일 인덱스 즉시 재구축",                                 "\uE72C","#107C10"),
            new ShortcutRow("Shift+Enter",      "Large Type / 병합 실행 / 캡처 모드: 지연 캡처(3/5/10초) 타이머", "\uE8A7","#7B68EE"),
        };
        var prefixes = new[]
        {
            new ShortcutRow("cd [경로/별칭]",    "지정한 경로 또는 등록된 폴더 별칭을 탐색기로 열기",            "\uE8DA","#107C10"),
            new ShortcutRow("~ [이름]",          "워크스페이스 저장(save)/복원(restore)/목록(list)",              "\uE8B7","#C50F1F"),
            new ShortcutRow("# [검색어]",        "클립보드 히스토리 검색·붙여넣기",                                "\uE77F","#8B2FC9"),
            new ShortcutRow("fav [검색어]",      "즐겨찾기 목록 검색 및 열기. add/del 로 관리",                   "\uE735","#D97706"),
            new ShortcutRow("recent [검색어]",   "최근 실행 항목 검색",                                           "\uE81C","#0078D4"),
            new ShortcutRow("cap [모드]",        "화면 캡처 (region/window/scroll/screen) · Shift+Enter: 지연 캡처", "\uE722","#C09010"),
            new ShortcutRow("help [검색어]",     "도움말 및 기능 목록 검색",                                       "\uE897","#4B5EFC"),
            new ShortcutRow("/ [명령]",          "시스템 명령 (lock/sleep/restart/shutdown 등)",                   "\uE7E8","#C50F1F"),
            new ShortcutRow("! [질문]",          "AX Agent — Ollama/vLLM/Gemini/Claude",                          "\uE8BD","#8B2FC9"),
        };

        // Clearing first matters because BuildItems also runs from the checkbox handler; without
        // it each toggle would append another full copy of every section.
        NavigationItems.Items.Clear();
        FileActionItems.Items.Clear();
        ViewItems.Items.Clear();
        RunItems.Items.Clear();
        PrefixItems.Items.Clear();

        // Each section gets its own ItemsControl, and all share the same useThemeColor value from
        // this single read of the checkbox.
        Populate(NavigationItems, nav,         useThemeColor);
        Populate(FileActionItems, fileActions, useThemeColor);
        Populate(ViewItems,      viewShortcuts, useThemeColor);
        Populate(RunItems,       run,           useThemeColor);
        Populate(PrefixItems,    prefixes,      useThemeColor);
    }

    /// <summary>
    /// Turns rows into grids and appends them to the given control; it does not clear the control,
    /// so the caller must do that.
    /// </summary>
    private static void Populate(ItemsControl control, ShortcutRow[] rows, bool useThemeColor)
    {
        // The as cast returns null when the resource is missing or is not a Brush, and the fixed
        // RGB brush is used instead; the same holds for the background brush below.
        var primaryBrush = (Application.Current.TryFindResource("PrimaryText") as Brush)
                           ?? new SolidColorBrush(Color.FromRgb(51, 51, 85));
        var bgBrush = (Application.Current.TryFindResource("ItemBackground") as Brush)
                      ?? new SolidColorBrush(Color.FromRgb(238, 238, 255));

        // 테마 강조색 — BuildItems 재실행 시 최신값을 읽는다.
        var accent = Application.Current.TryFindResource("AccentColor") as SolidColorBrush;
        // Only a SolidColorBrush accent is accepted; its color becomes "#RRGGBB" with alpha
        // dropped, so R=75, G=94, B=252 gives "#4B5EFC", and any other case falls back to that
        // same string.
        var themeHex = accent is not null
            ? $"#{accent.Color.R:X2}{accent.Color.G:X2}{accent.Color.B:X2}"
            : "#4B5EFC";

        // The positional record deconstructs in declaration order: key, description, icon, color.
        foreach (var (key, desc, icon, color) in rows)
        {
            // With the option off a row keeps its own color such as "#107C10"; with it on every
            // row in every section uses the one themeHex value.
            var effectiveColor = useThemeColor ? themeHex : color;
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 3) };
            // Fixed widths of 28 and 148 plus a star column put each description at x = 176 in
            // every section, however long the key text is.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });                 // 아이콘 뱃지
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(148) });                // 키 팸 (고정 폭)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // 설명

            // 아이콘 뱃지
            var iconBorder = new Border
            {
                Width = 22, Height = 22,
                CornerRadius = new CornerRadius(5),
                Background = ParseBrush(effectiveColor + "22"),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = new TextBlock
                {
                    Text = icon,
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 10,
                    Foreground = ParseBrush(effectiveColor),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            // Each child is assigned a column before being added; a child without a column would
            // default to column 0 and overlap the icon badge.
            Grid.SetColumn(iconBorder, 0);
            grid.Children.Add(iconBorder);

            // 키 뱃지 (좌측 정렬 — 가변폭이어도 설명 시작 x 는 컬럼 폭으로 고정)
            var keyBg = new Border
            {
                Background = bgBrush,
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(7, 3, 7, 3),
                Margin = new Thickness(4, 1, 8, 1),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = new TextBlock
                {
                    Text = key,
                    FontFamily = new FontFamily("Consolas, Courier New"),
                    FontSize = 11,
                    Foreground = primaryBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            Grid.SetColumn(keyBg, 1);
            grid.Children.Add(keyBg);

            // 설명 (항상 3열에 배치 — 설명 시작 x 고정)
            var text = new TextBlock
            {
                Text = desc,
                FontSize = 11.5,
                Foreground = primaryBrush,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 16,
            };
            Grid.SetColumn(text, 2);
            grid.Children.Add(text);

            // The Grid itself is added as the item, so the ItemsControl shows it directly with no
            // data template.
            control.Items.Add(grid);
        }
    }

    /// <summary>
    /// Any string ColorConverter rejects throws inside the try and yields a transparent brush, so
    /// one bad color blanks that badge instead of aborting the whole build.
    /// </summary>
    private static SolidColorBrush ParseBrush(string hex)
    {
        try
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }
        catch
        {
            return new SolidColorBrush(Colors.Transparent);
        }
    }

    /// <summary>
    /// The preference is saved before rebuilding; if the settings service is missing the change is
    /// not persisted, but the list still rebuilds from the checkbox state.
    /// </summary>
    private void ThemeColorChk_Changed(object sender, RoutedEventArgs e)
    {
        var svc = (Application.Current as App)?.SettingsService;
        if (svc is not null)
        {
            svc.Settings.Launcher.ShortcutHelpUseThemeColor = ThemeColorChk.IsChecked == true;
            svc.Save();
        }
        BuildItems();
    }

    // ── 창 핸들러 ─────────────────────────────────────────────────────────────

    private void ResizeGrip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The handler only acts on an actual press, not on a release routed to it.
        if (e.ButtonState != MouseButtonState.Pressed) return;
        ReleaseCapture();
        // The native handle of this window receives a left-button-down on the sizing border, with
        // lParam 0 as the point, handing the drag to Windows.
        SendMessage(new WindowInteropHelper(this).Handle, WM_NCLBUTTONDOWN, HTBOTTOMRIGHT, 0);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Escape is handled; other keys pass through unmarked.
        if (e.Key == Key.Escape) Close();
    }

    private void Window_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // 왼쪽 버튼이 눌린 상태일 때만 창을 드래그 이동한다.
        if (e.ChangedButton != MouseButton.Left) return;
        // Both checks are needed: ChangedButton says which button raised the event, while
        // LeftButton confirms it is still down when DragMove is called.
        if (e.LeftButton != MouseButtonState.Pressed) return;

        try
        {
            // DragMove throws when the left button is no longer pressed, which can happen if the
            // button is released between the check and this call.
            DragMove();
        }
        catch
        {
            // 드래그 가능 조건을 만족하지 못한 경우: 무시한다.
        }
    }
}
