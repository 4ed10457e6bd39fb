/*
 * Drives the launcher's search window. It binds to a LauncherViewModel and passes keyboard and
 * mouse input to it, while handling the window-side work the view model does not do: showing,
 * hiding, positioning, focusing and theming. Show resets the view model's input, places the
 * window, plays an entrance animation and pulls keyboard focus into InputBox through several
 * deferred steps. It then applies the border, icon animation, rainbow glow and selection glow
 * according to view model flags. Themes are swapped by replacing one merged dictionary in the
 * application resources, either a packed XAML file or a dictionary built from custom colors. Key
 * handling is split in two: Window_PreviewKeyDown takes navigation and Enter before the text box
 * sees them, and Window_KeyDown takes Ctrl and function-key shortcuts.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TortaRio.Handlers;
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.ViewModels;
using System.IO;
using System.Text.Json;

namespace TortaRio.Views;

public partial class LauncherWindow : Window
{
    /// <summary>
    /// View model supplied by the constructor; every handler reads settings from it and hands
    /// search, selection and execution over to it.
    /// </summary>
    private readonly LauncherViewModel _vm;
    /// <summary>
    /// Timer that collapses IndexStatusText five seconds after a rebuild message. It is replaced on
    /// each rebuild after the previous one is stopped, so an earlier timer cannot hide a newer
    /// message early.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _indexStatusTimer;
    /// <summary>
    /// Timer that starts a toast's fade-out two seconds after it appears; ShowToast stops the
    /// previous one so a new toast gets its full two seconds.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _toastTimer;
    /// <summary>
    /// Storyboard currently driving the logo icon, kept so that a new random animation or a reset
    /// can stop it first.
    /// </summary>
    private System.Windows.Media.Animation.Storyboard? _iconStoryboard;
    /// <summary>
    /// Timer that turns the rainbow border gradient every 20 ms while the glow is enabled; null
    /// after StopRainbowGlow.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _rainbowTimer;
    /// <summary>
    /// Random source for picking one of the icon animations; static, so all instances of this
    /// window draw from one sequence.
    /// </summary>
    private static readonly Random _iconRng = new();
    /// <summary>
    /// Case-insensitive set of the built-in theme names, the same names GetEffectiveThemeName maps
    /// setting keys to.
    /// </summary>
    private static readonly HashSet<string> KnownThemes = new(StringComparer.OrdinalIgnoreCase)
        { "Dark", "Light", "OLED", "Nord", "Monokai", "Catppuccin", "Sepia", "Alfred", "AlfredLight", "Codex" };

    /// <summary>설정창을 여는 콜백. App.ShowSettings()를 등록합니다.</summary>
    public Action? OpenSettingsAction { get; set; }

    /// <summary>
    /// Wires the window to the view model: hide requests, notifications, and caret placement after
    /// InputText changes. It also shows a rebuild status line when the application already has an
    /// index service.
    /// </summary>
    public LauncherWindow(LauncherViewModel vm)
    {
        _vm = vm;
        ApplyTheme();          // InitializeComponent 이전에 테마 리소스 로드
        InitializeComponent(); // merged dictionary가 있으면 XAML 색상이 자동 적용됨
        DataContext = vm;

        // Hides instead of closing, so the same window instance can be shown again through Show.
        vm.CloseRequested += (_, _) => Hide();
        vm.NotificationRequested += (_, msg) => ShowNotification(msg);

        vm.PropertyChanged += (_, e) =>
        {
            // The caret move is queued at Input priority so it runs after the binding has pushed
            // the new InputText into InputBox; moving it at once could act on the old text. The
            // null check covers a change raised before InitializeComponent has assigned InputBox.
            if (e.PropertyName == nameof(LauncherViewModel.InputText))
                Dispatcher.InvokeAsync(() => { if (InputBox != null) InputBox.CaretIndex = InputBox.Text.Length; },
                    System.Windows.Threading.DispatcherPriority.Input);
        };

        // 인덱스 재구축 완료 시 상태 표시
        var app = (App)Application.Current;
        // The rebuild handler is only attached if the index service already exists when this
        // window is built; a service created later is not observed here.
        if (app.IndexService != null)
        {
            app.IndexService.IndexRebuilt += (_, _) =>
            {
                // The rebuild event may arrive off the UI thread, so the status update is
                // marshalled to the dispatcher before any control is touched.
                Dispatcher.BeginInvoke(() =>
                {
                    var svc = app.IndexService;
                    // Example: a count of 12345 and a duration of 3.27 seconds render as the count
                    // with the current culture's group separators and "3.3" seconds.
                    IndexStatusText.Text = $"✓ {svc.LastIndexCount:N0}개 항목 색인됨 ({svc.LastIndexDuration.TotalSeconds:F1}초)";
                    IndexStatusText.Visibility = Visibility.Visible;
                    _indexStatusTimer?.Stop();
                    // Each rebuild stops the running hide timer and starts a fresh five-second
                    // one, so repeated rebuilds keep the message up until five seconds after the
                    // latest.
                    _indexStatusTimer = new System.Windows.Threading.DispatcherTimer
                        { Interval = TimeSpan.FromSeconds(5) };
                    _indexStatusTimer.Tick += (__, ___) =>
                    {
                        IndexStatusText.Visibility = Visibility.Collapsed;
                        _indexStatusTimer.Stop();
                    };
                    _indexStatusTimer.Start();
                });
            };
        }
    }

    /// <summary>
    /// Runs once the window is loaded: it places the window, re-applies the theme, then queues
    /// activation and focus at Input priority so they come after pending layout and render work.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        CenterOnScreen();
        ApplyTheme();
        // 창이 로드된 후 포커스를 보장 (WPF Deferred Rendering 완료 유도)
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            Activate();
            // Activate alone may not bring the window forward when another process owns the
            // foreground, so ForceForeground follows it; both Focus calls are made so that logical
            // and keyboard focus land on InputBox.
            ForceForeground();
            InputBox.Focus();
            Keyboard.Focus(InputBox);
        });
    }

    /// <summary>외부 코드(클립보드 이미지 감지 등)에서 입력창 텍스트를 설정합니다.
    /// 강제 검색 모드 없이 텍스트만 설정하고 커서를 끝으로 이동합니다.</summary>
    public void SetInputText(string text)
    {
        // Writes the text box first and the view model second. The first assignment raises
        // TextChanged while InputText still differs, which starts the view model's search with the
        // new text; the later InputText assignment then brings the bound property in line. Does
        // nothing before InputBox exists.
        if (InputBox == null) return;
        InputBox.Text = text;
        InputBox.CaretIndex = text.Length;
        _vm.InputText = text;
    }

    /// <summary>SetForegroundWindow를 강제로 호출하여 창을 전면으로 가져옵니다.
    /// AllowSetForegroundWindow 제한을 우회하기 위해 foreground 스레드에 입력을 붙입니다.</summary>
    private void ForceForeground()
    {
        try
        {
            // The window must have an HWND, which exists only once it has been shown; before that
            // the handle is zero and nothing is done. If this window is already in front there is
            // nothing to change.
            var hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd == IntPtr.Zero) return;

            var fgHwnd = GetForegroundWindow();
            if (fgHwnd == hwnd) return;

            // Finds the thread that owns the current foreground window so that its input state can
            // be joined with this thread's.
            uint fgThread = GetWindowThreadProcessId(fgHwnd, out _);
            uint myThread = GetCurrentThreadId();

            if (fgThread != myThread)
            {
                // SetForegroundWindow is called while this thread's input is attached to the
                // foreground thread, and the attachment is undone straight after so the threads do
                // not stay linked. Any failure is swallowed by the catch below, leaving the window
                // where it is.
                AttachThreadInput(myThread, fgThread, true);
                SetForegroundWindow(hwnd);
                AttachThreadInput(myThread, fgThread, false);
            }
            else
            {
                SetForegroundWindow(hwnd);
            }
        }
        catch { }
    }

    /// <summary>
    /// Win32 entry points used by ForceForeground to read the foreground window and its thread and
    /// to attach input between threads.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    [DllImport("user32.dll")]
    private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    /// <summary>
    /// Hides Window.Show with new, so this runs only when called through a LauncherWindow
    /// reference; a call through a Window reference reaches the base method and skips all of this
    /// setup.
    /// </summary>
    public new void Show()
    {
        _vm.RefreshPlaceholder();
        _vm.OnShown();
        // Input is cleared before base.Show, so the window never appears with text left from its
        // previous use.
        _vm.InputText = "";
        base.Show();
        // Centering after base.Show lets CenterOnScreen use ActualWidth and ActualHeight when
        // layout has already run; otherwise it falls back to its default size.
        CenterOnScreen();
        AnimateIn();

        // Foreground 강제 + 포커스
        Activate();
        ForceForeground();

        // Input 우선순위로 포커스 보장
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            // Queued at Input priority, after higher-priority layout and render work. SelectAll
            // then highlights any text so that typing replaces it.
            Activate();
            InputBox.Focus();
            Keyboard.Focus(InputBox);
            InputBox.SelectAll();
        });

        // 한 번 더 — DataContext 바인딩 & 레이아웃 완료 후
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            // Second focus pass, queued at Loaded priority: if InputBox still lacks keyboard focus
            // when it runs, the foreground and focus steps are repeated; otherwise it does
            // nothing.
            if (!InputBox.IsKeyboardFocused)
            {
                ForceForeground();
                InputBox.Focus();
                Keyboard.Focus(InputBox);
            }
        });

        // 설정값에 따라 외곽선 표시/숨김
        if (_vm.ShowLauncherBorder)
        {
            // BorderColor is looked up in the current resources, so the border follows whichever
            // theme dictionary ApplyTheme merged last; FindResource throws if no dictionary
            // defines the key.
            MainBorder.BorderThickness = new Thickness(1);
            MainBorder.BorderBrush = (Brush)FindResource("BorderColor");
        }
        else
        {
            MainBorder.BorderThickness = new Thickness(0);
            MainBorder.BorderBrush = Brushes.Transparent;
        }

        // 설정에 따라 아이콘 애니메이션 실행 또는 리셋
        if (_vm.EnableIconAnimation) ApplyRandomIconAnimation();
        else ResetIconAnimation();

        // 설정에 따라 무지개 글로우 시작/중지
        if (_vm.EnableRainbowGlow) StartRainbowGlow();
        else StopRainbowGlow();

        // 선택 항목 글로우 색상 설정
        UpdateSelectionGlow();
    }

    // ─── 아이콘 애니메이션 ──────────────────────────────────────────────────

    private void ResetIconAnimation()
    {
        // Stops the running storyboard and drops the reference, then puts every animated value
        // back to its resting state.
        _iconStoryboard?.Stop();
        _iconStoryboard = null;

        // Each element is checked for null because this can run before the named elements are
        // available.
        var pixels = new[] { PixelBlue, PixelGreen1, PixelRed, PixelGreen2 };
        foreach (var p in pixels)
        {
            if (p == null) continue;
            // Passing null to BeginAnimation removes any animation on the property; without that
            // step, an animated value would override the local 1.0 set next.
            p.BeginAnimation(OpacityProperty, null);
            p.Opacity = 1.0;
        }
        // 회전(다이아몬드 45°) 및 크기도 초기화
        if (IconRotate != null)
        {
            // 45 degrees is the resting angle of the diamond, the value the rotation animations
            // start from and return to.
            IconRotate.BeginAnimation(RotateTransform.AngleProperty, null);
            IconRotate.Angle = 45.0;
        }
        if (IconScale != null)
        {
            IconScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            IconScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            IconScale.ScaleX = 1.0;
            IconScale.ScaleY = 1.0;
        }
    }

    /// <summary>
    /// Picks one of twenty animations at random for the logo and builds it as a storyboard that
    /// repeats three times. When the storyboard completes, its Completed handler picks another
    /// random animation if the setting is still on and the window is visible, so the logo keeps
    /// changing while the launcher is shown. Returns without starting anything if any pixel or icon
    /// transform is missing.
    /// </summary>
    private void ApplyRandomIconAnimation()
    {
        _iconStoryboard?.Stop();

        var pixels = new[] { PixelBlue, PixelGreen1, PixelRed, PixelGreen2 };
        if (pixels.Any(p => p == null) || IconRotate == null || IconScale == null) return;

        // Clears leftovers from the previous animation, including one stopped part-way, so every
        // animation starts from full opacity, a 45 degree angle and unit scale.
        foreach (var px in pixels)
        {
            px.BeginAnimation(UIElement.OpacityProperty, null);
            px.Opacity = 1.0;
        }
        IconRotate.BeginAnimation(RotateTransform.AngleProperty, null);
        IconScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        IconScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        IconRotate.Angle = 45.0;
        IconScale.ScaleX = 1.0;
        IconScale.ScaleY = 1.0;

        // Three repeats: for example the four-second wave runs for twelve seconds before Completed
        // picks the next animation. Case 6 overrides this, and case 9 never starts the storyboard.
        var sb = new Storyboard { RepeatBehavior = new RepeatBehavior(3) };
        // Next(20) yields 0 to 19, and each of those values has a case below.
        int anim = _iconRng.Next(20);

        switch (anim)
        {
            // AddOpacityPulse gives pixel i its dip in second i, so pixel 2 fades to 0.25 at 2.5 s
            // and is back at 1.0 at 3 s, all within a four-second cycle.
            case 0: // wave
                for (int i = 0; i < 4; i++) AddOpacityPulse(sb, pixels[i], i, 4.0);
                break;
            case 1: // breathe
                foreach (var px in pixels)
                {
                    // Every pixel fades from 1.0 to 0.35 over 1.5 s and back, so one cycle takes 3
                    // s.
                    var a = new DoubleAnimation(1.0, 0.35, TimeSpan.FromSeconds(1.5)) { AutoReverse = true };
                    Storyboard.SetTarget(a, px);
                    Storyboard.SetTargetProperty(a, new PropertyPath(OpacityProperty));
                    sb.Children.Add(a);
                }
                break;
            case 2: // diagonalCross
                // Pixels 0 and 3 dip together from 0 s and pixels 1 and 2 from 1.6 s; each dip
                // lasts 1.2 s inside a 3.2 s cycle.
                AddGroupFlash(sb, new[] { pixels[0], pixels[3] }, 0.0, 3.2);
                AddGroupFlash(sb, new[] { pixels[1], pixels[2] }, 1.6, 3.2);
                break;
            case 3: // clockwise
                {
                    // Visits the pixels in the order 0, 1, 3, 2. Traced for i = 1, a pixel stays
                    // at 0.15 until 0.5 s, rises to 1.0 by 0.75 s and holds until 1.2 s. It then
                    // drops back to 0.15 by 1.45 s and stays there until the cycle ends at 2.5 s.
                    var order = new[] { pixels[0], pixels[1], pixels[3], pixels[2] };
                    for (int i = 0; i < 4; i++)
                    {
                        var kf = MakeKeyFrameAnim(new[] {
                            (0.15,(double)0), (0.15,i*0.5), (1.0,i*0.5+0.25), (1.0,i*0.5+0.7), (0.15,i*0.5+0.95), (0.15,2.5) });
                        Storyboard.SetTarget(kf, order[i]);
                        Storyboard.SetTargetProperty(kf, new PropertyPath(OpacityProperty));
                        sb.Children.Add(kf);
                    }
                }
                break;
            case 4: // diamondSpin
                {
                    // One full turn from 45 to 405 degrees over four seconds, ending at the same
                    // visual angle it started from.
                    var spin = new DoubleAnimation(45, 405, TimeSpan.FromSeconds(4)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } };
                    Storyboard.SetTarget(spin, DiamondIcon);
                    // The property paths index into DiamondIcon's RenderTransform children: index
                    // 0 is animated as a rotation angle and index 1 as a scale, so the XAML has to
                    // keep that order.
                    Storyboard.SetTargetProperty(spin, new PropertyPath("RenderTransform.Children[0].Angle"));
                    sb.Children.Add(spin);
                }
                break;
            case 5: // diamondPulse
                {
                    // Scales up to 1.25 and back within 1.2 s on both axes with the same easing,
                    // so the shape stays square while it pulses.
                    var px = new DoubleAnimation(1, 1.25, TimeSpan.FromSeconds(0.6)) { AutoReverse = true, EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut } };
                    var py = new DoubleAnimation(1, 1.25, TimeSpan.FromSeconds(0.6)) { AutoReverse = true, EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut } };
                    Storyboard.SetTarget(px, DiamondIcon); Storyboard.SetTarget(py, DiamondIcon);
                    Storyboard.SetTargetProperty(px, new PropertyPath("RenderTransform.Children[1].ScaleX"));
                    Storyboard.SetTargetProperty(py, new PropertyPath("RenderTransform.Children[1].ScaleY"));
                    sb.Children.Add(px); sb.Children.Add(py);
                }
                break;
            // This case uses RepeatBehavior.Forever, so this storyboard never completes and the
            // Completed handler never moves on; it runs until the next Show, icon click or reset
            // stops it.
            case 6: // diamondBounce
                {
                    // 곡선으로 부드러운 바운스
                    sb.RepeatBehavior = RepeatBehavior.Forever;
                    // Scale starts shrunk at 0.7, bounces to 1.15 by 0.35 s, settles at 1.0 by 0.6
                    // s and holds until 3 s; the Y track is a clone, so both axes stay equal.
                    var bx = new DoubleAnimationUsingKeyFrames();
                    bx.KeyFrames.Add(new LinearDoubleKeyFrame(0.7, KT(0)));
                    bx.KeyFrames.Add(new EasingDoubleKeyFrame(1.15, KT(0.35),
                        new BounceEase { Bounces = 2, Bounciness = 3 }));
                    bx.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KT(0.6)));
                    bx.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KT(3.0)));
                    var by = bx.Clone();
                    Storyboard.SetTarget(bx, DiamondIcon); Storyboard.SetTarget(by, DiamondIcon);
                    Storyboard.SetTargetProperty(bx, new PropertyPath("RenderTransform.Children[1].ScaleX"));
                    Storyboard.SetTargetProperty(by, new PropertyPath("RenderTransform.Children[1].ScaleY"));
                    sb.Children.Add(bx); sb.Children.Add(by);
                }
                break;
            case 7: // diamondWobble
                {
                    var angle = new DoubleAnimationUsingKeyFrames();
                    // A short wobble of at most five degrees either side of 45 in the first 0.4 s,
                    // then a hold until 3.5 s.
                    angle.KeyFrames.Add(new LinearDoubleKeyFrame(45,  KT(0)));
                    angle.KeyFrames.Add(new LinearDoubleKeyFrame(50,  KT(0.08)));
                    angle.KeyFrames.Add(new LinearDoubleKeyFrame(40,  KT(0.16)));
                    angle.KeyFrames.Add(new LinearDoubleKeyFrame(48,  KT(0.24)));
                    angle.KeyFrames.Add(new LinearDoubleKeyFrame(42,  KT(0.32)));
                    angle.KeyFrames.Add(new LinearDoubleKeyFrame(45,  KT(0.4)));
                    angle.KeyFrames.Add(new LinearDoubleKeyFrame(45,  KT(3.5)));
                    Storyboard.SetTarget(angle, DiamondIcon);
                    Storyboard.SetTargetProperty(angle, new PropertyPath("RenderTransform.Children[0].Angle"));
                    sb.Children.Add(angle);
                }
                break;
            case 8: // stagger — 각 픽셀 0.3초 간격 부드럽게
                for (int i = 0; i < 4; i++)
                {
                    var a = new DoubleAnimationUsingKeyFrames();
                    // Each pixel starts its dip 0.3 s after the previous one: pixel 3 waits until
                    // 0.9 s, fades to 0.1 by 1.15 s and is back at 1.0 by 1.45 s.
                    double start = i * 0.3;
                    a.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KT(0)));
                    a.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KT(start)));
                    a.KeyFrames.Add(new EasingDoubleKeyFrame(0.1, KT(start + 0.25), new QuadraticEase { EasingMode = EasingMode.EaseOut }));
                    a.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KT(start + 0.55), new QuadraticEase { EasingMode = EasingMode.EaseIn }));
                    a.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KT(3.0)));
                    Storyboard.SetTarget(a, pixels[i]);
                    Storyboard.SetTargetProperty(a, new PropertyPath(OpacityProperty));
                    sb.Children.Add(a);
                }
                break;
            case 9: // scatter — 애니메이션 없이 즉시 복귀
                foreach (var p in pixels)
                {
                    p.Opacity = 1.0;
                }
                // Returns before the storyboard is stored or begun, so this choice shows the still
                // icon and no Completed event follows; the next animation only starts from another
                // Show or an icon click.
                return; // sb 시작 안 함
            case 10: // diamondUnwind
                {
                    // Turns the diamond backwards through a full turn, from 45 to -315 degrees,
                    // over 4.5 s.
                    var unwind = new DoubleAnimation(45, -315, TimeSpan.FromSeconds(4.5)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } };
                    Storyboard.SetTarget(unwind, DiamondIcon);
                    Storyboard.SetTargetProperty(unwind, new PropertyPath("RenderTransform.Children[0].Angle"));
                    sb.Children.Add(unwind);
                }
                break;
            case 11: // diamondHeartbeat
                {
                    // 두 번 뛰는 하트비트: 큰 펄스 → 작은 펄스 → 복귀
                    var px = new DoubleAnimationUsingKeyFrames();
                    // Two beats: up to 1.3 at 0.1 s, down at 0.22 s, up to 1.2 at 0.32 s, down at
                    // 0.44 s, then a hold until 2.8 s.
                    px.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KT(0)));
                    px.KeyFrames.Add(new EasingDoubleKeyFrame(1.3, KT(0.1), new QuadraticEase { EasingMode = EasingMode.EaseOut }));
                    px.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KT(0.22), new QuadraticEase { EasingMode = EasingMode.EaseIn }));
                    px.KeyFrames.Add(new EasingDoubleKeyFrame(1.2, KT(0.32), new QuadraticEase { EasingMode = EasingMode.EaseOut }));
                    px.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KT(0.44), new QuadraticEase { EasingMode = EasingMode.EaseIn }));
                    px.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KT(2.8)));
                    var py = px.Clone();
                    Storyboard.SetTarget(px, DiamondIcon); Storyboard.SetTarget(py, DiamondIcon);
                    Storyboard.SetTargetProperty(px, new PropertyPath("RenderTransform.Children[1].ScaleX"));
                    Storyboard.SetTargetProperty(py, new PropertyPath("RenderTransform.Children[1].ScaleY"));
                    sb.Children.Add(px); sb.Children.Add(py);
                }
                break;
            case 12: // constellation — 4개 픽셀이 위상 오프셋으로 독립 숨쉬기
                {
                    // The offsets stagger the pixels. The pixel at offset 1.1 dips to 0.05 at 1.25
                    // s, recovers at 1.45 s, dips to 0.5 at 1.6 s and settles at 1.75 s.
                    double[] offsets = { 0.0, 0.5, 1.1, 1.6 };
                    for (int i = 0; i < 4; i++)
                    {
                        double off = offsets[i];
                        var a = new DoubleAnimationUsingKeyFrames();
                        // 오프셋만큼 대기 후 숨쉬기 1회, 이후 대기
                        a.KeyFrames.Add(new LinearDoubleKeyFrame(1.0,  KT(0)));
                        a.KeyFrames.Add(new LinearDoubleKeyFrame(1.0,  KT(off)));
                        a.KeyFrames.Add(new LinearDoubleKeyFrame(0.05, KT(off + 0.15)));
                        a.KeyFrames.Add(new LinearDoubleKeyFrame(1.0,  KT(off + 0.35)));
                        a.KeyFrames.Add(new LinearDoubleKeyFrame(0.5,  KT(off + 0.50)));
                        a.KeyFrames.Add(new LinearDoubleKeyFrame(1.0,  KT(off + 0.65)));
                        a.KeyFrames.Add(new LinearDoubleKeyFrame(1.0,  KT(3.5)));
                        Storyboard.SetTarget(a, pixels[i]);
                        Storyboard.SetTargetProperty(a, new PropertyPath(OpacityProperty));
                        sb.Children.Add(a);
                    }
                }
                break;
            case 13: // brassBell — 회전하며 커지는 등장
                {
                    // Rotates in from -135 to 45 degrees while growing from 0.4 to full size in
                    // 0.9 s; with three repeats the entrance plays three times.
                    var angle = new DoubleAnimation(-135, 45, TimeSpan.FromSeconds(0.9)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
                    var scaleX = new DoubleAnimation(0.4, 1.0, TimeSpan.FromSeconds(0.9)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
                    var scaleY = new DoubleAnimation(0.4, 1.0, TimeSpan.FromSeconds(0.9)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
                    Storyboard.SetTarget(angle, DiamondIcon);
                    Storyboard.SetTarget(scaleX, DiamondIcon);
                    Storyboard.SetTarget(scaleY, DiamondIcon);
                    Storyboard.SetTargetProperty(angle, new PropertyPath("RenderTransform.Children[0].Angle"));
                    Storyboard.SetTargetProperty(scaleX, new PropertyPath("RenderTransform.Children[1].ScaleX"));
                    Storyboard.SetTargetProperty(scaleY, new PropertyPath("RenderTransform.Children[1].ScaleY"));
                    sb.Children.Add(angle);
                    sb.Children.Add(scaleX);
                    sb.Children.Add(scaleY);
                }
                break;
            case 14: // stagger-wave — 순차 페이드 물결 (0.6초 간격)
                for (int i = 0; i < 4; i++)
                {
                    var a = new DoubleAnimationUsingKeyFrames();
                    // Pixel i fades out from i × 0.6 s: pixel 3 starts at 1.8 s, is invisible at
                    // 2.1 s and is back at 2.4 s, before the 3.5 s cycle ends.
                    double d = i * 0.6;
                    a.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KT(0)));
                    a.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KT(d)));
                    a.KeyFrames.Add(new EasingDoubleKeyFrame(0.0, KT(d + 0.3), new QuadraticEase { EasingMode = EasingMode.EaseIn }));
                    a.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KT(d + 0.6), new QuadraticEase { EasingMode = EasingMode.EaseOut }));
                    a.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KT(3.5)));
                    Storyboard.SetTarget(a, pixels[i]);
                    Storyboard.SetTargetProperty(a, new PropertyPath(OpacityProperty));
                    sb.Children.Add(a);
                }
                break;
            case 15: // diamondPop — 뭉글하게 부풀어 오르며 회전 (탄성 팝)
                {
                    // A full turn with a slight overshoot at both ends from BackEase, while the
                    // scale swells to 1.4 at 1.0 s and returns to 1.0 at 2.0 s.
                    var angle = new DoubleAnimation(45, 405, TimeSpan.FromSeconds(2.0))
                        { EasingFunction = new BackEase { EasingMode = EasingMode.EaseInOut, Amplitude = 0.3 } };
                    var px = new DoubleAnimationUsingKeyFrames();
                    px.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KT(0)));
                    px.KeyFrames.Add(new EasingDoubleKeyFrame(1.4, KT(1.0), new QuadraticEase { EasingMode = EasingMode.EaseOut }));
                    px.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KT(2.0), new QuadraticEase { EasingMode = EasingMode.EaseIn }));
                    px.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KT(3.5)));
                    var py = px.Clone();
                    Storyboard.SetTarget(angle, DiamondIcon);
                    Storyboard.SetTarget(px, DiamondIcon); Storyboard.SetTarget(py, DiamondIcon);
                    Storyboard.SetTargetProperty(angle, new PropertyPath("RenderTransform.Children[0].Angle"));
                    Storyboard.SetTargetProperty(px, new PropertyPath("RenderTransform.Children[1].ScaleX"));
                    Storyboard.SetTargetProperty(py, new PropertyPath("RenderTransform.Children[1].ScaleY"));
                    sb.Children.Add(angle); sb.Children.Add(px); sb.Children.Add(py);
                }
                break;
            case 16: // stagger-pop — 픽셀이 위에서 탁 내려와 꽂힘 (바운스 드롭인)
                for (int i = 0; i < 4; i++)
                {
                    var a = new DoubleAnimationUsingKeyFrames();
                    double start = i * 0.15;
                    // Pixels start invisible and each appears 0.15 s after the previous one,
                    // bouncing up to full opacity over 0.5 s; pixel 3 begins at 0.45 s and has
                    // settled by 0.95 s.
                    a.KeyFrames.Add(new LinearDoubleKeyFrame(0.0, KT(0)));
                    a.KeyFrames.Add(new LinearDoubleKeyFrame(0.0, KT(start)));
                    // 바운스 드롭: 0.5초에 걸쳐 3번 바운스하며 착지
                    a.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KT(start + 0.5),
                        new BounceEase { Bounces = 3, Bounciness = 2.5 }));
                    a.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KT(3.0)));
                    Storyboard.SetTarget(a, pixels[i]);
                    Storyboard.SetTargetProperty(a, new PropertyPath(OpacityProperty));
                    sb.Children.Add(a);
                }
                break;
            case 17: // diamondSway — 마름모를 좌우로 흔들거림 (핀볼/바람에 살랑)
                {
                    // 45°(중심) → 60° → 30° → 55° → 38° → 45° — 곡선으로 부드럽게
                    var sway = new DoubleAnimationUsingKeyFrames();
                    // Swings 15 degrees either way around the 45 degree rest angle, narrowing with
                    // each swing, and is centred again by 2.5 s.
                    sway.KeyFrames.Add(new LinearDoubleKeyFrame(45, KT(0)));
                    sway.KeyFrames.Add(new EasingDoubleKeyFrame(60, KT(0.3), new SineEase { EasingMode = EasingMode.EaseOut }));
                    sway.KeyFrames.Add(new EasingDoubleKeyFrame(30, KT(0.9), new SineEase { EasingMode = EasingMode.EaseInOut }));
                    sway.KeyFrames.Add(new EasingDoubleKeyFrame(55, KT(1.5), new SineEase { EasingMode = EasingMode.EaseInOut }));
                    sway.KeyFrames.Add(new EasingDoubleKeyFrame(38, KT(2.1), new SineEase { EasingMode = EasingMode.EaseInOut }));
                    sway.KeyFrames.Add(new EasingDoubleKeyFrame(45, KT(2.5), new SineEase { EasingMode = EasingMode.EaseIn }));
                    sway.KeyFrames.Add(new LinearDoubleKeyFrame(45, KT(4.0)));
                    Storyboard.SetTarget(sway, DiamondIcon);
                    Storyboard.SetTargetProperty(sway, new PropertyPath("RenderTransform.Children[0].Angle"));
                    sb.Children.Add(sway);
                }
                break;
            case 18: // cascadePop — 폭포 팝: 픽셀이 폭포처럼 순차 등장 후 팝 펄스
                {
                    // 1단계: 폭포 낙하 (순차 등장)
                    for (int i = 0; i < 4; i++)
                    {
                        // Per-pixel flicker: keyframes alternate between 0.1 and 1.0 every 0.12 s,
                        // six times, shifted by 0.08 s per pixel. For pixel 3 they run from 0.24 s
                        // to 0.84 s, and the last one is 1.0 because drop 5 is odd.
                        var fall = new DoubleAnimationUsingKeyFrames();
                        double stagger = i * 0.08; // 픽셀 간 0.08초 차이
                        fall.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KT(0)));
                        // 깜빡이며 각자 다른 타이밍으로 등장
                        for (int drop = 0; drop < 6; drop++)
                        {
                            double t = stagger + drop * 0.12;
                            fall.KeyFrames.Add(new LinearDoubleKeyFrame(drop % 2 == 0 ? 0.1 : 1.0, KT(t)));
                        }
                        fall.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KT(1.2)));
                        fall.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KT(3.5)));
                        Storyboard.SetTarget(fall, pixels[i]);
                        Storyboard.SetTargetProperty(fall, new PropertyPath(OpacityProperty));
                        sb.Children.Add(fall);
                    }
                    // 2단계: 팝 스케일 펄스 (탁 튀어나왔다가 탄성 있게 복귀)
                    var px = new DoubleAnimationUsingKeyFrames();
                    // Scale track played alongside the flicker: it jumps to 1.5, springs down to
                    // 0.8, then settles at 1.0 by 0.7 s.
                    px.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KT(0)));
                    px.KeyFrames.Add(new EasingDoubleKeyFrame(1.5, KT(0.15), new QuadraticEase { EasingMode = EasingMode.EaseOut }));
                    px.KeyFrames.Add(new EasingDoubleKeyFrame(0.8, KT(0.4), new ElasticEase { Oscillations = 2, Springiness = 5 }));
                    px.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KT(0.7), new QuadraticEase { EasingMode = EasingMode.EaseOut }));
                    px.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KT(3.5)));
                    var py = px.Clone();
                    Storyboard.SetTarget(px, DiamondIcon); Storyboard.SetTarget(py, DiamondIcon);
                    Storyboard.SetTargetProperty(px, new PropertyPath("RenderTransform.Children[1].ScaleX"));
                    Storyboard.SetTargetProperty(py, new PropertyPath("RenderTransform.Children[1].ScaleY"));
                    sb.Children.Add(px); sb.Children.Add(py);
                }
                break;
            case 19: // fastCross — 엇갈림을 2배 빠르게 반복 (weave 2배속)
                // The two pairs flash 0.8 s apart inside a 4 s cycle while the diamond turns half
                // a turn, from 45 to 225 degrees.
                AddGroupFlash(sb, new[] { pixels[0], pixels[3] }, 0.0, 4.0);
                AddGroupFlash(sb, new[] { pixels[1], pixels[2] }, 0.8, 4.0);
                // 엇갈림과 함께 반 바퀴 회전
                {
                    var angle = new DoubleAnimation(45, 225, TimeSpan.FromSeconds(4.0)) { EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
                    Storyboard.SetTarget(angle, DiamondIcon);
                    Storyboard.SetTargetProperty(angle, new PropertyPath("RenderTransform.Children[0].Angle"));
                    sb.Children.Add(angle);
                }
                break;
        }

        // Stored before Begin so that a later call or ResetIconAnimation can stop this storyboard.
        _iconStoryboard = sb;
        // Chains to the next random animation only while the setting is enabled and the window is
        // visible; hiding the window ends the chain, and Show starts a new one.
        sb.Completed += (_, _) =>
        {
            if (_vm.EnableIconAnimation && IsVisible) ApplyRandomIconAnimation();
        };
        // Begun with this window as the containing object and as controllable; without the
        // controllable flag, the Stop calls on _iconStoryboard would have no effect.
        sb.Begin(this, true);
    }

    private void DiamondIcon_Click(object sender, MouseButtonEventArgs e)
    {
        // Clicking the icon starts a new random animation at once, but only while the animation
        // setting is on.
        if (!_vm.EnableIconAnimation) return;
        ApplyRandomIconAnimation();
    }

    // ─── 선택 항목 글로우 ────────────────────────────────────────────────────

    /// <summary>EnableSelectionGlow 설정에 따라 SelectionGlowBrush 리소스를 갱신합니다.</summary>
    private void UpdateSelectionGlow()
    {
        // Publishes the glow brush and its visibility as window resources, so elements using these
        // keys switch between the gradient and a transparent, collapsed glow.
        if (_vm.EnableSelectionGlow)
        {
            // "무지개" → 7색 그라디언트 커버
            {
                // Seven stops along a diagonal from the top-left to the bottom-right corner; the
                // stop at 1.0 repeats the color at 0.0.
                var stops = new GradientStopCollection();
                stops.Add(new GradientStop(System.Windows.Media.Color.FromRgb(0xFF, 0x6B, 0x6B), 0.0));
                stops.Add(new GradientStop(System.Windows.Media.Color.FromRgb(0xFE, 0xCA, 0x57), 0.17));
                stops.Add(new GradientStop(System.Windows.Media.Color.FromRgb(0x48, 0xDB, 0xFB), 0.33));
                stops.Add(new GradientStop(System.Windows.Media.Color.FromRgb(0xFF, 0x9F, 0xF3), 0.5));
                stops.Add(new GradientStop(System.Windows.Media.Color.FromRgb(0x54, 0xA0, 0xFF), 0.67));
                stops.Add(new GradientStop(System.Windows.Media.Color.FromRgb(0x5F, 0x27, 0xCD), 0.83));
                stops.Add(new GradientStop(System.Windows.Media.Color.FromRgb(0xFF, 0x6B, 0x6B), 1.0));
                var grad = new LinearGradientBrush(stops, new System.Windows.Point(0, 0), new System.Windows.Point(1, 1));
                Resources["SelectionGlowBrush"] = grad;
                Resources["SelectionGlowVisibility"] = Visibility.Visible;
            }
        }
        else
        {
            Resources["SelectionGlowBrush"] = Brushes.Transparent;
            Resources["SelectionGlowVisibility"] = Visibility.Collapsed;
        }
    }

    // ─── 무지개 배경 회전 글로우 ─────────────────────────────────────────────

    private void StopRainbowGlow()
    {
        // Stops the gradient rotation and hides the glow border by making it fully transparent;
        // with no timer running, only the opacity is set.
        _rainbowTimer?.Stop();
        _rainbowTimer = null;
        if (RainbowGlowBorder != null) RainbowGlowBorder.Opacity = 0;
    }

    private void StartRainbowGlow()
    {
        _rainbowTimer?.Stop();
        // Any earlier timer is stopped first; if the named brush or border is absent, the method
        // returns and leaves that timer stopped.
        if (LauncherRainbowBrush == null || RainbowGlowBorder == null) return;

        _rainbowTimer = new System.Windows.Threading.DispatcherTimer
        { Interval = TimeSpan.FromMilliseconds(20) };
        // Elapsed time is measured from this start moment rather than counted per tick, so a late
        // or skipped tick does not slow the rotation.
        var startTime = DateTime.UtcNow;
        _rainbowTimer.Tick += (_, _) =>
        {
            // The timer stops itself once the window is hidden; Show starts a new one when the
            // glow is enabled.
            if (!IsVisible) { _rainbowTimer?.Stop(); return; }
            var elapsed = (DateTime.UtcNow - startTime).TotalMilliseconds;
            const double periodMs = 2000.0;
            // One revolution every 2000 ms. At 500 ms the fraction is 0.25 and the angle is π/2,
            // so StartPoint becomes (0.5, 1) and EndPoint becomes (0.5, 0). The two points mirror
            // each other through the centre, so the gradient axis always passes through the middle
            // of the brush.
            double angle = elapsed / periodMs % 1.0 * Math.PI * 2.0;
            LauncherRainbowBrush.StartPoint = new Point(0.5 + 0.5 * Math.Cos(angle), 0.5 + 0.5 * Math.Sin(angle));
            LauncherRainbowBrush.EndPoint   = new Point(0.5 - 0.5 * Math.Cos(angle), 0.5 - 0.5 * Math.Sin(angle));
        };
        _rainbowTimer.Start();
    }

    // ── 애니메이션 헬퍼 ──────────────────────────────────────────────────
    private static KeyTime KT(double sec) => KeyTime.FromTimeSpan(TimeSpan.FromSeconds(sec));

    /// <summary>
    /// Adds a one-second dip for the element at position index: full at index seconds, 0.25 half a
    /// second later and full again at index + 1. The value is then held until totalSec, so every
    /// track in the storyboard has the same length. The wave uses totalSec 4, which fits indexes 0
    /// to 3.
    /// </summary>
    private static void AddOpacityPulse(Storyboard sb, UIElement target, int index, double totalSec)
    {
        var kf = new DoubleAnimationUsingKeyFrames();
        kf.KeyFrames.Add(new LinearDoubleKeyFrame(1.0,  KT(index)));
        kf.KeyFrames.Add(new LinearDoubleKeyFrame(0.25, KT(index + 0.5)));
        kf.KeyFrames.Add(new LinearDoubleKeyFrame(1.0,  KT(index + 1)));
        kf.KeyFrames.Add(new LinearDoubleKeyFrame(1.0,  KT(totalSec)));
        Storyboard.SetTarget(kf, target);
        Storyboard.SetTargetProperty(kf, new PropertyPath(OpacityProperty));
        sb.Children.Add(kf);
    }

    /// <summary>
    /// Gives every element in the group the same dip: full until startSec, 0.2 at startSec + 0.6,
    /// full at startSec + 1.2, then held until totalSec, which sets the length of the track.
    /// </summary>
    private static void AddGroupFlash(Storyboard sb, UIElement[] group, double startSec, double totalSec)
    {
        foreach (var px in group)
        {
            var kf = new DoubleAnimationUsingKeyFrames();
            kf.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KT(0)));
            kf.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KT(startSec)));
            kf.KeyFrames.Add(new LinearDoubleKeyFrame(0.2, KT(startSec + 0.6)));
            kf.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KT(startSec + 1.2)));
            kf.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KT(totalSec)));
            Storyboard.SetTarget(kf, px);
            Storyboard.SetTargetProperty(kf, new PropertyPath(OpacityProperty));
            sb.Children.Add(kf);
        }
    }

    /// <summary>
    /// Builds a linear keyframe track from (value, time in seconds) pairs, in the order given.
    /// </summary>
    private static DoubleAnimationUsingKeyFrames MakeKeyFrameAnim((double val, double offset)[] frames)
    {
        var kf = new DoubleAnimationUsingKeyFrames();
        foreach (var (val, off) in frames)
            kf.KeyFrames.Add(new LinearDoubleKeyFrame(val, KT(off)));
        return kf;
    }

    // ─── 화면 중앙 배치 ───────────────────────────────────────────────────────

    private void CenterOnScreen()
    {
        // Uses the primary work area, which leaves out the taskbar. Before the first layout the
        // actual size is zero, so 640 by 80 is used instead.
        var screen = SystemParameters.WorkArea;
        double w = ActualWidth > 0 ? ActualWidth : 640;
        double h = ActualHeight > 0 ? ActualHeight : 80;

        // Example with a 1920 by 1040 work area at the origin and a window 640 wide: Left is 640.
        // The default position puts Top at 208, "bottom" puts it at 780, and "center" with a
        // height of 80 puts it at 480.
        Left = (screen.Width - w) / 2 + screen.Left;
        // Any WindowPosition other than "center" or "bottom", null included, uses the position at
        // 20% of the height.
        Top = _vm.WindowPosition switch
        {
            "center" => (screen.Height - h) / 2 + screen.Top,
            "bottom" => screen.Height * 0.75 + screen.Top,
            _ => screen.Height * 0.2 + screen.Top,
        };
    }

    // ─── 테마 ────────────────────────────────────────────────────────────────

    /// <summary>
    /// 저장된 테마 설정을 읽어 ResourceDictionary를 교체합니다.
    /// App.xaml에 고정 Dark 테마가 있으므로 테마 파일에서 덮어쓰기만 합니다.
    /// </summary>
    internal void ApplyTheme()
        => ApplyTheme(_vm.ThemeSetting, _vm.CustomThemeColors);

    /// <summary>
    /// Replaces the launcher theme in the application's merged dictionaries, either with a
    /// dictionary built from custom colors or with a packed theme file, then refreshes the
    /// selection glow. The resources are application-wide, so the change reaches every window that
    /// uses these keys.
    /// </summary>
    internal void ApplyTheme(string themeKey, CustomThemeColors? customColors)
    {
        var dicts = Application.Current.Resources.MergedDictionaries;

        // 기존 런처 테마 제거 (Source에 "/Themes/" 를 포함하거나 LauncherBackground 키 갖는 것)
        var existing = dicts.FirstOrDefault(d =>
            d.Source?.ToString().Contains("/Themes/") == true ||
            d.Contains("LauncherBackground"));
        // This matches a packed theme by its Source as well as a custom dictionary by its
        // LauncherBackground key; only the first match is removed.
        if (existing != null)
            dicts.Remove(existing);

        // A null key is treated as "system"; lowercasing makes the setting case-insensitive for
        // the mapping below.
        var key = (themeKey ?? "system").ToLowerInvariant();

        // custom — 사용자 정의 색상 → 런타임 ResourceDictionary 생성
        if (key == "custom" && customColors is not null)
        {
            // The custom key only takes effect when colors are supplied; "custom" with null colors
            // falls through, and GetEffectiveThemeName treats it like the system setting.
            var customDict = BuildCustomDictionary(customColors);
            dicts.Add(customDict);
            UpdateSelectionGlow();
            return;
        }

        // Example: "Nord" becomes "nord" here, then the name Nord, then the pack URI of
        // Themes/Nord.xaml in the application's resources.
        string themeName = GetEffectiveThemeName(key);
        dicts.Add(new ResourceDictionary
        {
            Source = new Uri($"pack://application:,,,/Themes/{themeName}.xaml")
        });
        UpdateSelectionGlow();
    }

    /// <summary>테마 설정 키를 XAML 파일 이름으로 변환합니다.</summary>
    private static string GetEffectiveThemeName(string setting) => setting switch
    {
        "dark"        => "Dark",
        "light"       => "Light",
        "oled"        => "OLED",
        "nord"        => "Nord",
        "monokai"     => "Monokai",
        "catppuccin"  => "Catppuccin",
        "sepia"       => "Sepia",
        "alfred"      => "Alfred",
        "alfredlight" => "AlfredLight",
        "codex"       => "Codex",
        _             => IsSystemDarkMode() ? "Dark" : "Light"
    };

    /// <summary>CustomThemeColors → 런타임 ResourceDictionary 생성</summary>
    private static ResourceDictionary BuildCustomDictionary(Models.CustomThemeColors c)
    {
        // Each color string goes through BrushFromHex, so one unparsable value throws and no
        // dictionary is returned. The hover shade for selected items is derived from the selected
        // background rather than read from the colors.
        var dict = new ResourceDictionary();
        dict.Add("LauncherBackground",    BrushFromHex(c.LauncherBackground));
        dict.Add("ItemBackground",        BrushFromHex(c.ItemBackground));
        dict.Add("ItemSelectedBackground", BrushFromHex(c.ItemSelectedBackground));
        // ItemSelectedHoverBackground: 선택 항목 배경보다 15% 밝게
        dict.Add("ItemSelectedHoverBackground", LightenBrush(BrushFromHex(c.ItemSelectedBackground), 0.15));
        dict.Add("ItemHoverBackground",   BrushFromHex(c.ItemHoverBackground));
        dict.Add("PrimaryText",           BrushFromHex(c.PrimaryText));
        dict.Add("SecondaryText",         BrushFromHex(c.SecondaryText));
        dict.Add("PlaceholderText",       BrushFromHex(c.PlaceholderText));
        dict.Add("AccentColor",           BrushFromHex(c.AccentColor));
        dict.Add("SeparatorColor",        BrushFromHex(c.SeparatorColor));
        dict.Add("HintBackground",        BrushFromHex(c.HintBackground));
        dict.Add("HintText",              BrushFromHex(c.HintText));
        dict.Add("BorderColor",           BrushFromHex(c.BorderColor));
        dict.Add("ScrollbarThumb",        BrushFromHex(c.ScrollbarThumb));
        // ShadowColor is stored as a Color rather than a brush, unlike the other color keys.
        dict.Add("ShadowColor",           (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(c.ShadowColor));
        // The radii are clamped: a window radius of 45 becomes 30, and an item radius of -3
        // becomes 0.
        dict.Add("WindowCornerRadius",    new CornerRadius(Math.Clamp(c.WindowCornerRadius, 0, 30)));
        dict.Add("ItemCornerRadius",      new CornerRadius(Math.Clamp(c.ItemCornerRadius, 0, 20)));
        return dict;
    }

    /// <summary>브러시 색상에 흰색을 amount(0~1)만큼 혼합해 밝게 만듭니다.</summary>
    private static System.Windows.Media.SolidColorBrush LightenBrush(
        System.Windows.Media.SolidColorBrush brush, double amount)
    {
        static byte Clamp(int v) => (byte)Math.Min(255, Math.Max(0, v));
        // Adds the same amount to each channel and clamps at 255. With 0.15 the step is 38 (255 ×
        // 0.15 = 38.25, truncated), so a channel of 200 becomes 238 and one of 240 becomes 255.
        // Alpha is dropped, because FromRgb always gives an opaque color.
        var srcColor = brush.Color;
        return new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(
                Clamp(srcColor.R + (int)(255 * amount)),
                Clamp(srcColor.G + (int)(255 * amount)),
                Clamp(srcColor.B + (int)(255 * amount))));
    }

    /// <summary>
    /// Accepts any text ColorConverter can parse, such as #RRGGBB or #AARRGGBB, and throws for text
    /// it cannot parse.
    /// </summary>
    internal static SolidColorBrush BrushFromHex(string hex)
        => new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));

    /// <summary>Windows 레지스트리에서 시스템 다크/라이트 모드를 읽습니다.</summary>
    private static bool IsSystemDarkMode()
    {
        // Reads AppsUseLightTheme for the current user. A value of 0 means dark; any other value,
        // or a missing key or value, means light; any exception falls back to dark.
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser
                .OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            var val = key?.GetValue("AppsUseLightTheme");
            return val is int iv && iv == 0;   // 0 = 다크 모드
        }
        catch { return true; }
    }

    // ─── 애니메이션 ───────────────────────────────────────────────────────────
    private void AnimateIn()
    {
        // Starts fully transparent, then fades to opaque over 100 ms while the content slides down
        // 8 pixels over 120 ms, both on an ease-out cubic curve.
        Opacity = 0;

        var ease = new System.Windows.Media.Animation.CubicEase
        { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };

        var fadeAnim = new System.Windows.Media.Animation.DoubleAnimation(0, 1,
            TimeSpan.FromMilliseconds(100))
        { EasingFunction = ease };

        // 살짝 위에서 내려오는 슬라이드 (4~8px)
        var slideAnim = new System.Windows.Media.Animation.DoubleAnimation(-8, 0,
            TimeSpan.FromMilliseconds(120))
        { EasingFunction = ease };

        BeginAnimation(OpacityProperty, fadeAnim);

        // 내부 컨텐츠에 슬라이드 트랜스폼 추가
        if (Content is FrameworkElement fe)
        {
            // The transform is created at -10, but the animation's From value of -8 takes over as
            // soon as it starts, and the content ends at 0. A new transform is assigned on every
            // Show, replacing whatever the content had.
            var tr = new System.Windows.Media.TranslateTransform(0, -10);
            fe.RenderTransform = tr;
            fe.RenderTransformOrigin = new System.Windows.Point(0.5, 0);
            tr.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, slideAnim);
        }
    }

    // ─── 키보드 처리 ──────────────────────────────────────────────────────────

    private void InputBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // InputText가 이미 같으면 setter를 건드리지 않아 CaretIndex/SelectedText 초기화 방지
        // (바인딩 경로에서 이미 TriggerImeSearchAsync가 호출됨)
        if (_vm.InputText != InputBox.Text)
            _vm.TriggerImeSearchAsync(InputBox.Text);
    }

    /// <summary>
    /// Runs before the focused text box handles the key, so arrows, Enter, Tab and Escape are taken
    /// here and marked handled instead of moving the caret or inserting text. Keys left unhandled
    /// go on to the text box and, if still unhandled, bubble to Window_KeyDown.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Shift is read once here and used by several cases below: Enter, Up and Down.
        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        switch (e.Key)
        {
            // Escape first leaves action mode and only hides the window when not in action mode,
            // so two presses may be needed.
            case Key.Escape:
                if (_vm.IsActionMode) _vm.ExitActionMode();
                else Hide();
                e.Handled = true; break;

            // Ctrl+Enter and Alt+Enter are left unhandled so they reach Window_KeyDown; these
            // cases must stay above the plain Enter case, which would otherwise catch them.
            case Key.Enter when (Keyboard.Modifiers & ModifierKeys.Control) != 0:
            case Key.Enter when (Keyboard.Modifiers & ModifierKeys.Alt) != 0:
                break; // Ctrl/Alt+Enter → Window_KeyDown에서 처리
            case Key.Enter when shift:
                // Shift+Enter on a file or folder opens Explorer: a folder is opened itself, while
                // a file is shown selected in its folder. Environment variables in the stored path
                // are expanded first, and Explorer is started on a thread-pool thread after the
                // window hides; start failures are ignored.
                if (_vm.SelectedItem?.Data is IndexEntry shiftEntry)
                {
                    // 파일/폴더 항목 → 탐색기에서 위치 열기
                    var expanded = Environment.ExpandEnvironmentVariables(shiftEntry.Path);
                    Hide();
                    Task.Run(() =>
                    {
                        try
                        {
                            if (shiftEntry.Type == IndexEntryType.Folder)
                                System.Diagnostics.Process.Start("explorer.exe", $"\"{expanded}\"");
                            else
                                System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{expanded}\"");
                        }
                        catch { }
                    });
                }
                else if (!(_vm.ActivePrefix != null
                           && _vm.ActivePrefix.Equals("cap", StringComparison.OrdinalIgnoreCase)
                           && _vm.ShowDelayTimerItems())) // cap 모드: 타이머 항목 표시
                {
                    // Unless the cap prefix is active and ShowDelayTimerItems reports that it
                    // showed its timer items, Shift+Enter merges the items marked with
                    // Shift+arrows, if any, or else opens the large-type view. ShowDelayTimerItems
                    // is only called when the prefix is cap.
                    if (_vm.MergeCount > 0)
                        _vm.ExecuteMerge();
                    else
                        ShowLargeType();
                }
                e.Handled = true; break;
            case Key.Enter:
                // In action mode, Enter first tries the rename and recycle bin cases; anything
                // else, and every Enter outside action mode, runs the selected item without
                // waiting for it.
                if (!_vm.IsActionMode || !TryHandleSpecialAction())
                    _ = _vm.ExecuteSelectedAsync();
                e.Handled = true; break;

            case Key.Tab:
                // Tab → 선택 항목 제목으로 자동완성
                if (_vm.SelectedItem != null)
                {
                    // Tab replaces the input with the selected title; the caret move is queued so
                    // it runs after the binding has updated the text box.
                    _vm.InputText = _vm.SelectedItem.Title;
                    Dispatcher.BeginInvoke(() =>
                    {
                        InputBox.CaretIndex = InputBox.Text.Length;
                        InputBox.Focus();
                    }, System.Windows.Threading.DispatcherPriority.Input);
                }
                e.Handled = true; break;
            // Shift+↑/↓ → 현재 항목 병합 선택 토글 후 이동
            case Key.Down:
                // With Shift held, the current item's merge mark is toggled before moving, so
                // pressing Shift+Down three times marks three items in a row.
                if (shift) _vm.ToggleMergeItem(_vm.SelectedItem);
                _vm.SelectNext(); ScrollToSelected();
                e.Handled = true; break;
            case Key.Up:
                if (shift) _vm.ToggleMergeItem(_vm.SelectedItem);
                _vm.SelectPrev(); ScrollToSelected();
                e.Handled = true; break;
            // 커서가 입력창 끝에 있을 때 → 액션 모드
            case Key.Right when InputBox.CaretIndex == InputBox.Text.Length
                                && InputBox.Text.Length > 0
                                && _vm.CanEnterActionMode():
                _vm.EnterActionMode(_vm.SelectedItem); e.Handled = true; break;
            // PageUp/PageDown → 5개씩 이동
            case Key.PageDown:
                // Moves up to five steps; the count check ends the loop at once on an empty list,
                // and what happens at either end of the list is left to SelectNext and SelectPrev.
                for (int i = 0; i < 5 && _vm.Results.Count > 0; i++) _vm.SelectNext();
                ScrollToSelected(); e.Handled = true; break;
            case Key.PageUp:
                for (int i = 0; i < 5 && _vm.Results.Count > 0; i++) _vm.SelectPrev();
                ScrollToSelected(); e.Handled = true; break;
            // 빈 입력창에서 → 첫 번째 항목 선택; 텍스트 있을 때 → 입력창 처음으로
            case Key.Home when InputBox.CaretIndex == 0 || string.IsNullOrEmpty(InputBox.Text):
                // Home and End only move the list selection when the caret is already at the
                // matching end of the text or the box is empty; otherwise they are left to the
                // text box to move the caret.
                _vm.SelectFirst(); ScrollToSelected(); e.Handled = true; break;
            case Key.End when InputBox.CaretIndex == InputBox.Text.Length || string.IsNullOrEmpty(InputBox.Text):
                _vm.SelectLast(); ScrollToSelected(); e.Handled = true; break;
        }
    }

    /// <summary>
    /// Handles shortcuts that reach the window unhandled, mostly Ctrl chords and function keys.
    /// Modifiers are compared with ==, so for example Ctrl+Shift+L does not match Ctrl+L. Each
    /// branch marks the key handled and returns, except Ctrl+C on items that are not files and
    /// digit keys that match no result.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+, → 설정창 열기
        var modifiers = Keyboard.Modifiers;
        // Ctrl+, hides the launcher and then asks the application to open settings; nothing opens
        // if no callback was assigned.
        if (e.Key == Key.OemComma && modifiers == ModifierKeys.Control)
        {
            Hide();
            OpenSettingsAction?.Invoke();
            e.Handled = true; return;
        }
        // F1 → 도움말
        if (e.Key == Key.F1) { _vm.InputText = "help"; e.Handled = true; return; }
        // F5 → 인덱스 강제 재구축
        if (e.Key == Key.F5)
        {
            var app = (App)Application.Current;
            // The rebuild is started without waiting. When it finishes, the IndexRebuilt handler
            // from the constructor replaces this text with the count, as long as the service
            // existed when the window was built.
            app.IndexService?.BuildAsync(CancellationToken.None);
            IndexStatusText.Text = "⟳ 인덱스 재구축 중…";
            IndexStatusText.Visibility = Visibility.Visible;
            e.Handled = true; return;
        }
        // Delete → 선택 항목 제거 (note 모드에서는 메모 삭제)
        if (e.Key == Key.Delete && modifiers == ModifierKeys.None)
        {
            // Delete needs a selected item. With input starting with "note", string data other
            // than the clear marker is treated as a note to delete; everything else falls through
            // to removal from the recent list.
            if (_vm.SelectedItem != null)
            {
                // note 모드: 메모 삭제
                var curInput = _vm.InputText ?? "";
                if (curInput.StartsWith("note", StringComparison.OrdinalIgnoreCase))
                {
                    var noteData = _vm.SelectedItem.Data as string;
                    if (noteData != null && noteData != "__CLEAR__")
                    {
                        var noteTitle = _vm.SelectedItem.Title;
                        if (CustomMessageBox.Show($"'{noteTitle}' 메모를 삭제하시겠습니까?", "TortaRio",
                            MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
                        {
                            NoteHandler.DeleteNote(noteData);
                            var input = _vm.InputText ?? "";
                            // Setting the text to a different value and then back gives two real
                            // changes, so the results are recomputed for the same query after the
                            // note is gone.
                            _vm.InputText = input + " "; _vm.InputText = input;
                        }
                        e.Handled = true; return;
                    }
                }
                // 일반 항목: 최근 실행 목록에서 제거
                var title = _vm.SelectedItem.Title;
                // Both kinds of deletion ask for confirmation first; Cancel leaves the item in
                // place.
                var confirm = CustomMessageBox.Show($"'{title}' 항목을 목록에서 제거하시겠습니까?",
                    "TortaRio", MessageBoxButton.OKCancel, MessageBoxImage.Question);
                if (confirm == MessageBoxResult.OK)
                    _vm.RemoveSelectedFromRecent();
            }
            e.Handled = true; return;
        }
        // Ctrl+L → 입력창 초기화 후 포커스
        if (e.Key == Key.L && modifiers == ModifierKeys.Control)
        {
            _vm.ClearInput();
            InputBox.Focus();
            e.Handled = true; return;
        }
        // Ctrl+C → 선택된 이름(파일·폴더·확장자 포함) 클립보드 복사
        if (e.Key == Key.C && modifiers == ModifierKeys.Control)
        {
            // Only file and folder entries are copied here; for other items the key is left
            // unhandled, so the text box can copy its selected text.
            if (_vm.SelectedItem?.Data is IndexEntry nameEntry)
            {
                _vm.CopySelectedPath();
                ShowToast("이름 복사됨");
                e.Handled = true; return;
            }
            // IndexEntry가 아닌 항목은 SelectedText 처리(기본 동작)를 위해 통과
        }
        // Ctrl+Shift+C → 선택된 아이템 전체 경로 클립보드 복사
        if (e.Key == Key.C && modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            // The toast appears only when the view model reports that a path was copied; the key
            // is marked handled either way.
            if (_vm.CopySelectedFullPath())
                ShowToast("경로 복사됨");
            e.Handled = true; return;
        }
        // Ctrl+Shift+E → 선택된 아이템을 탐색기에서 열기
        if (e.Key == Key.E && modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            // The window hides only if the view model reports that Explorer was opened; the same
            // pattern holds for Ctrl+Enter below.
            if (_vm.OpenSelectedInExplorer()) Hide();
            e.Handled = true; return;
        }
        // Ctrl+Enter → 관리자 권한으로 실행 (명식적 처리)
        if (e.Key == Key.Enter && modifiers == ModifierKeys.Control)
        {
            if (_vm.RunSelectedAsAdmin()) Hide();
            e.Handled = true; return;
        }
        // Alt+Enter → 속성 보기
        if (e.Key == Key.Enter && modifiers == ModifierKeys.Alt)
        {
            _vm.ShowSelectedProperties();
            e.Handled = true; return;
        }
        // Ctrl+H → 클립보드 히스토리 열기
        if (e.Key == Key.H && modifiers == ModifierKeys.Control)
        {
            // Ctrl+H and Ctrl+R each set a fixed query for the view model to search with, then
            // queue a caret move to the end of the new text.
            _vm.InputText = "#";
            Dispatcher.BeginInvoke(() => { InputBox.CaretIndex = InputBox.Text.Length; }, System.Windows.Threading.DispatcherPriority.Input);
            e.Handled = true; return;
        }
        // Ctrl+R → 최근 실행 목록
        if (e.Key == Key.R && modifiers == ModifierKeys.Control)
        {
            _vm.InputText = "recent";
            Dispatcher.BeginInvoke(() => { InputBox.CaretIndex = InputBox.Text.Length; }, System.Windows.Threading.DispatcherPriority.Input);
            e.Handled = true; return;
        }
        // Ctrl+B → 즐겨찾기 목록 (재입력 시 닫기)
        if (e.Key == Key.B && modifiers == ModifierKeys.Control)
        {
            // Ctrl+B toggles: if the input already reads fav, ignoring leading spaces and case, it
            // is cleared; otherwise it is set to fav.
            if (_vm.InputText.TrimStart().Equals("fav", StringComparison.OrdinalIgnoreCase))
                _vm.ClearInput();
            else
                _vm.InputText = "fav";
            Dispatcher.BeginInvoke(() => { InputBox.CaretIndex = InputBox.Text.Length; }, System.Windows.Threading.DispatcherPriority.Input);
            e.Handled = true; return;
        }
        // Ctrl+K → 단축키 레퍼런스 창
        if (e.Key == Key.K && modifiers == ModifierKeys.Control)
        {
            // Opens the shortcut reference modally, owned by this window, so this handler waits
            // until it closes.
            new ShortcutHelpWindow { Owner = this }.ShowDialog();
            e.Handled = true; return;
        }
        // Ctrl+T → 선택 항목을 터미널에서 열기
        if (e.Key == Key.T && modifiers == ModifierKeys.Control)
        {
            // Ctrl+T hides the launcher whether or not a terminal was opened.
            _vm.OpenSelectedInTerminal();
            Hide();
            e.Handled = true; return;
        }
        // Ctrl+F → 입력창 초기화 후 포커스
        if (e.Key == Key.F && modifiers == ModifierKeys.Control)
        {
            // Clears like Ctrl+L, but focus and caret are set in a queued step so they follow the
            // cleared text.
            _vm.ClearInput();
            Dispatcher.BeginInvoke(() => { InputBox.Focus(); InputBox.CaretIndex = InputBox.Text.Length; }, System.Windows.Threading.DispatcherPriority.Input);
            e.Handled = true; return;
        }
        // Ctrl+D → 다운로드 폴더 탐색
        if (e.Key == Key.D && modifiers == ModifierKeys.Control)
        {
            // Asks the view model to show the downloads folder, then moves the caret to the end of
            // whatever input that produced.
            _vm.NavigateToDownloads();
            Dispatcher.BeginInvoke(() => { InputBox.CaretIndex = InputBox.Text.Length; }, System.Windows.Threading.DispatcherPriority.Input);
            e.Handled = true; return;
        }
        // Ctrl+W → 런처 닫기
        if (e.Key == Key.W && modifiers == ModifierKeys.Control)
        {
            Hide();
            e.Handled = true; return;
        }
        // Ctrl+P → 선택된 항목 즐겨찾기 추가/제거
        if (e.Key == Key.P && modifiers == ModifierKeys.Control)
        {
            // 클립보드 아이템 선택 시 핀 토글
            if (_vm.IsClipboardMode)
            {
                // In clipboard mode, a selected clipboard entry gets its pin toggled instead of a
                // favorite; the toast reads IsPinned after the toggle, so it reports the new
                // state.
                var clipItem = _vm.SelectedItem?.Data as TortaRio.Models.ClipboardEntry;
                if (clipItem != null)
                {
                    var clipSvc = (Application.Current as App)?.ClipboardHistoryService;
                    clipSvc?.TogglePin(clipItem);
                    ShowToast(clipItem.IsPinned ? "클립보드 핀 고정 📌" : "클립보드 핀 해제");
                    _vm.InputText = _vm.InputText; // 목록 갱신 트리거
                    e.Handled = true; return;
                }
            }
            // ToggleFavorite returns true when an item was added, false when it was removed, and
            // null when the selection cannot be a favorite.
            var result = _vm.ToggleFavorite();
            if (result == true)
                ShowToast("즐겨찾기에 추가됨  ⭐");
            else if (result == false)
                ShowToast("즐겨찾기에서 제거됨");
            else
                ShowToast("파일/폴더 항목을 선택하세요");
            e.Handled = true; return;
        }

        // F2 → 선택된 파일/폴더의 이름 바꾸기 명령어 자동 제안
        if (e.Key == Key.F2)
        {
            if (_vm.SelectedItem?.Data is IndexEntry renameTarget)
            {
                // F2 turns a file or folder selection into a rename command with the expanded
                // path, leaving the caret at the end so the new name can follow.
                var path = Environment.ExpandEnvironmentVariables(renameTarget.Path);
                _vm.InputText = $"rename {path}";
                Dispatcher.BeginInvoke(() => { InputBox.CaretIndex = InputBox.Text.Length; }, System.Windows.Threading.DispatcherPriority.Input);
            }
            e.Handled = true; return;
        }

        // Ctrl+1~9 → 결과 직접 실행
        if (modifiers == ModifierKeys.Control)
        {
            // Only top-row digit keys count; D0 and keypad digits map to 0 and are ignored.
            // Example: Ctrl+3 with two results does nothing, while with three or more it runs the
            // third result.
            int idx = e.Key switch
            {
                Key.D1 => 1, Key.D2 => 2, Key.D3 => 3, Key.D4 => 4, Key.D5 => 5,
                Key.D6 => 6, Key.D7 => 7, Key.D8 => 8, Key.D9 => 9, _ => 0
            };
            if (idx > 0 && idx <= _vm.Results.Count)
            {
                _vm.SelectedItem = _vm.Results[idx - 1];
                _ = _vm.ExecuteSelectedAsync();
                // The window hides right after the run starts, without waiting for it to finish.
                Hide();
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Builds a plain-text list of shortcuts and shows it in an information message box.
    /// </summary>
    private void ShowShortcutHelp()
    {
        var lines = new[]
        {
            "[ 전역 ]",
            "Alt+Space      AX Commander 열기/닫기",
            "",
            "[ 탐색 ]",
            "↑ / ↓          결과 이동",
            "Enter          선택 실행",
            "Tab            자동완성",
            "→              액션 모드",
            "Escape         닫기 / 뒤로",
            "",
            "[ 기능 ]",
            "F1             도움말",
            "F2             파일 이름 바꾸기",
            "F5             인덱스 새로 고침",
            "Delete         항목 제거",
            "Ctrl+,         설정",
            "Ctrl+L         입력 초기화",
            "Ctrl+C         이름 복사",
            "Ctrl+H         클립보드 히스토리",
            "Ctrl+R         최근 실행",
            "Ctrl+B         즐겨찾기",
            "Ctrl+K         이 도움말",
            "Ctrl+1~9       N번째 실행",
            "Ctrl+Shift+C   경로 복사",
            "Ctrl+Shift+E   탐색기에서 열기",
            "Ctrl+Enter     관리자 실행",
            "Alt+Enter      속성 보기",
            "Shift+Enter    대형 텍스트",
        };
        CustomMessageBox.Show(string.Join("\n", lines), "AX Commander — 단축키 도움말",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>앱 내 중앙 토스트 표시 — 2초 후 자동 페이드 아웃</summary>
    private void ShowToast(string message, string icon = "\uE73E")
    {
        // Sets the toast text and icon, fades the toast in with the ToastFadeIn resource and fades
        // it out two seconds later. A call made while a toast is up replaces the text and restarts
        // the two seconds.
        ToastText.Text = message;
        ToastIcon.Text = icon;
        ToastOverlay.Visibility = Visibility.Visible;
        ToastOverlay.Opacity = 0;

        // FindResource throws if the storyboard key cannot be found in the window's resource
        // scope.
        var sb = (Storyboard)FindResource("ToastFadeIn");
        sb.Begin(this);

        _toastTimer?.Stop();
        _toastTimer = new System.Windows.Threading.DispatcherTimer
            { Interval = TimeSpan.FromSeconds(2) };
        _toastTimer.Tick += (_, _) =>
        {
            _toastTimer.Stop();
            var fadeOut = (Storyboard)FindResource("ToastFadeOut");
            // The Completed handler removes itself when it runs; the storyboard is fetched from
            // resources for each toast, and handlers left attached would pile up on it.
            EventHandler? onCompleted = null;
            onCompleted = (__, ___) =>
            {
                fadeOut.Completed -= onCompleted;
                ToastOverlay.Visibility = Visibility.Collapsed;
            };
            fadeOut.Completed += onCompleted;
            fadeOut.Begin(this);
        };
        _toastTimer.Start();
    }

    /// <summary>
    /// 액션 모드에서 Enter 키 시 특수 케이스 처리.
    /// Rename은 rename 명령으로 입력창에 전환하고, Delete는 확인 다이얼로그를 즉시 표시합니다.
    /// 처리한 경우 true 반환.
    /// </summary>
    private bool TryHandleSpecialAction()
    {
        // Only FileActionData items are handled here; any other selection returns false, so Enter
        // falls back to running the item.
        if (_vm.SelectedItem?.Data is not FileActionData fad) return false;

        switch (fad.Action)
        {
            case FileAction.Rename:
                {
                    // The path is read before ExitActionMode runs, since leaving action mode can
                    // change the selection.
                    var srcPath = fad.Path;

                    // 1) 액션 모드 종료
                    _vm.ExitActionMode();

                    // 2) rename 명령 + 원본 경로를 입력창에 설정
                    _vm.InputText = $"rename {srcPath}";
                    Dispatcher.BeginInvoke(() =>
                    {
                        InputBox.CaretIndex = InputBox.Text.Length;
                    }, System.Windows.Threading.DispatcherPriority.Input);
                    return true;
                }

            case FileAction.DeleteToRecycleBin:
                {
                    // rm → 확인 후 휴지통으로 이동
                    var path = fad.Path;
                    var name = System.IO.Path.GetFileName(path);

                    // The confirmation happens here, and the shell call below is told not to ask
                    // again. OK and Cancel both end with action mode left; if the move fails, the
                    // error is shown and action mode stays on.
                    if (CustomMessageBox.Show($"'{name}'\n\n이 항목을 휴지통으로 보내겠습니까?", "TortaRio — 삭제 확인",
                        MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
                    {
                        try
                        {
                            SendToRecycleBin(path);
                            _vm.ExitActionMode();
                            ShowToast("휴지통으로 이동됨", "\uE74D");
                        }
                        catch (Exception ex)
                        {
                            CustomMessageBox.Show($"삭제 실패: {ex.Message}", "오류",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    else
                    {
                        _vm.ExitActionMode();
                    }
                    return true;
                }

            default: return false;
        }
    }

    /// <summary>
    /// Managed layout of the shell file-operation structure, marshalled with Unicode strings for
    /// SHFileOperation.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd;
        public uint wFunc;
        /// <summary>
        /// pFrom holds a list of paths, each ending in a null character, with one more null after
        /// the last; SendToRecycleBin appends that extra null itself.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)] public string pFrom;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

    /// <summary>
    /// FO_DELETE together with FOF_ALLOWUNDO moves items to the recycle bin instead of deleting
    /// them outright; FOF_NOCONFIRMATION and FOF_SILENT suppress the shell's own confirmation and
    /// progress display.
    /// </summary>
    private const uint FO_DELETE = 0x0003;
    private const ushort FOF_ALLOWUNDO = 0x0040;
    private const ushort FOF_NOCONFIRMATION = 0x0010;
    private const ushort FOF_SILENT = 0x0004;

    private void SendToRecycleBin(string path)
    {
        var op = new SHFILEOPSTRUCT
        {
            hwnd = new WindowInteropHelper(this).Handle,
            wFunc = FO_DELETE,
            pFrom = path + "\0",
            fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT,
        };
        // A nonzero result is turned into a Win32Exception, which TryHandleSpecialAction catches
        // and shows.
        int result = SHFileOperation(ref op);
        if (result != 0) throw new System.ComponentModel.Win32Exception(result, $"SHFileOperation 실패 (코드 {result})");
    }

    /// <summary>
    /// Shift+Enter fallback. A clipboard history entry is copied back to the clipboard and opened
    /// outside the launcher: an image through the shell's default handler, text in Notepad. Any
    /// other selection shows its large-type text in a LargeTypeWindow unless that text is blank.
    /// Errors in the clipboard path are logged as warnings, not shown.
    /// </summary>
    private void ShowLargeType()
    {
        // 클립보드 항목 선택 중이면 원본 앱에서 열기 (이미지 → 그림판, 텍스트 → 메모장)
        // LargeTypeWindow를 열면 포커스가 원본 앱에서 이탈해 붙여넣기가 실패하므로
        // 반드시 LargeTypeWindow보다 먼저 확인합니다.
        if (_vm.SelectedItem?.Data is TortaRio.Models.ClipboardEntry clipboardEntry)
        {
            // The history service is told to skip its next capture before the clipboard is written
            // below.
            try
            {
                (Application.Current as App)?.ClipboardHistoryService?.SuppressNextCapture();
                // Image entries are taken when they carry an image, and text entries when their
                // text is not empty; an entry with neither does nothing beyond the capture
                // suppression.
                if (!clipboardEntry.IsText && clipboardEntry.Image != null)
                {
                    // 저장된 원본 파일이 있으면 해당 경로 사용 (손상된 Image 객체 우회)
                    var imgSource = TortaRio.Services.ClipboardHistoryService.LoadOriginalImage(clipboardEntry.OriginalImagePath)
                                    ?? clipboardEntry.Image;
                    // The image loaded from OriginalImagePath is preferred over the in-memory
                    // Image when it loads, and that same file is what gets opened below.
                    Clipboard.SetImage(imgSource);
                    string imgViewPath;
                    // 임시 원본 파일이 있으면 직접 열기 (손상된 Image 객체 우회)
                    if (!string.IsNullOrEmpty(clipboardEntry.OriginalImagePath) &&
                        System.IO.File.Exists(clipboardEntry.OriginalImagePath))
                    {
                        imgViewPath = clipboardEntry.OriginalImagePath;
                    }
                    else
                    {
                        // 폴백: Image 객체로 임시 파일 생성
                        imgViewPath = TempFileService.CreateTempFile("clip_image", ".png");
                        // When no file exists at OriginalImagePath, the image is encoded as PNG
                        // into a temporary file from TempFileService, and that file is opened.
                        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(imgSource));
                        using (var stream = new System.IO.FileStream(imgViewPath, System.IO.FileMode.Create))
                            encoder.Save(stream);
                    }
                    // With UseShellExecute set, the file opens in whatever the shell associates
                    // with its extension.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(imgViewPath)
                        { UseShellExecute = true });
                }
                else if (!string.IsNullOrEmpty(clipboardEntry.Text))
                {
                    Clipboard.SetText(clipboardEntry.Text);
                    // TempFileService 경로로 생성 → 앱 종료 시 자동 정리
                    string txtPath = TempFileService.CreateTempFile("clip_text", ".txt");
                    // The text is written as UTF-8 into a TempFileService file, which is then
                    // opened in Notepad with its path quoted so that spaces survive.
                    System.IO.File.WriteAllText(txtPath, clipboardEntry.Text, System.Text.Encoding.UTF8);
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("notepad.exe", $"\"{txtPath}\"")
                        { UseShellExecute = true });
                }
            }
            catch (Exception clipErr) { LogService.Warn($"클립보드 외부 뷰어 실패: {clipErr.Message}"); }
            return;
        }

        var text = _vm.GetLargeTypeText();
        // Null, empty or whitespace-only text opens nothing.
        if (string.IsNullOrWhiteSpace(text)) return;
        new LargeTypeWindow(text).Show();
    }

    // ─── 마우스 이벤트 ────────────────────────────────────────────────────────

    private TortaRio.SDK.LauncherItem? _lastClickedItem;
    /// <summary>
    /// Time of the last single click on a result, paired with _lastClickedItem to spot a second
    /// click on the same item within 600 ms.
    /// </summary>
    private DateTime _lastClickTime = DateTime.MinValue;

    /// <summary>
    /// Detects two clicks on the same result within 600 ms: the pair enters action mode when that
    /// is allowed and the list is not already in it, and otherwise runs the selected item.
    /// </summary>
    private void ResultList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // 클릭이 가장 가까운 ListViewItem에서 발생했는지 확인
        var dep = e.OriginalSource as DependencyObject;
        // Climbs from the clicked visual to its ListViewItem; clicks outside any item, or on an
        // item whose content is not a LauncherItem, are ignored.
        while (dep != null && dep is not System.Windows.Controls.ListViewItem)
            dep = System.Windows.Media.VisualTreeHelper.GetParent(dep);
        if (dep is not System.Windows.Controls.ListViewItem lvItem) return;
        var clickedItem = lvItem.Content as TortaRio.SDK.LauncherItem;
        if (clickedItem == null) return;

        var now = DateTime.UtcNow;
        var elapsed = (now - _lastClickTime).TotalMilliseconds;
        // Example: clicks on the same item at 0 ms and 450 ms form a pair; a second click at 700
        // ms, or one on a different item, just becomes the new first click.
        if (_lastClickedItem == clickedItem && elapsed < 600)
        {
            // 같은 항목 2번 클릭 → 액션 모드 진입 후 실행
            if (!_vm.IsActionMode && _vm.CanEnterActionMode())
            { _vm.EnterActionMode(clickedItem); e.Handled = true; }
            else { _ = _vm.ExecuteSelectedAsync(); e.Handled = true; }
            // Clearing the remembered item means a third quick click starts a new pair instead of
            // acting again.
            _lastClickedItem = null;
            return;
        }
        // 항목 전환 또는 첫 클릭만 기억 (다른 항목 클릭 시 타이머 리셋)
        _lastClickedItem = clickedItem;
        _lastClickTime = now;
    }

    /// <summary>
    /// Runs the selected item on a mouse double-click, without waiting for it to finish.
    /// </summary>
    private void ResultList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        _ = _vm.ExecuteSelectedAsync();
    }

    // ─── 포커스 해제 ──────────────────────────────────────────────────────────

    private void Window_Deactivated(object sender, EventArgs e)
    {
        // Hides the launcher when another window takes activation, but only if the setting asks
        // for it.
        if (_vm.CloseOnFocusLost)
            Hide();
    }

    // ─── 헬퍼 ─────────────────────────────────────────────────────────────────

    private void ScrollToSelected()
    {
        // Brings the selected result into view after keyboard moves; with no selection nothing
        // happens.
        if (_vm.SelectedItem != null)
            ResultList.ScrollIntoView(_vm.SelectedItem);
    }

    /// <summary>
    /// Notifications from the view model appear as toasts with the default icon.
    /// </summary>
    private void ShowNotification(string message)
    {
        ShowToast(message);
    }
}
