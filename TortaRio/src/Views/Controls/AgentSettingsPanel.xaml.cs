/*
 * Reads the LLM settings into the panel's controls and writes every later control change straight
 * back to the shared settings object, saving and raising SettingsChanged once per edit.
 * LoadFromSettings has to run before any edit is stored. It raises _isLoading so that the
 * handlers' early returns ignore the change events fired while values are assigned, then clears
 * the flag. Tool switches are rebuilt on each load from the app's tool registry, and each one is
 * tagged with its tool name so a single handler serves all of them. Opening and closing go through
 * IsOpen, which slides the panel along the X axis.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.Services.Agent;

namespace TortaRio.Views.Controls;

/// <summary>
/// 에이전트 셸 — 설정 패널 (오른쪽 슬라이드).
/// </summary>
public partial class AgentSettingsPanel : UserControl
{
    /// <summary>
    /// Null when Application.Current is not an App; SaveSetting then does nothing and
    /// BuildToolToggles leaves the tool list empty.
    /// </summary>
    private static App? CurrentApp => System.Windows.Application.Current as App;

    private bool _isOpen;
    /// <summary>
    /// Starts true so that events raised while the markup loads are ignored, such as the Checked
    /// event from ChkProjectRules being IsChecked="True". It stays true, so edits are not saved,
    /// until the first LoadFromSettings finishes.
    /// </summary>
    private bool _isLoading = true;

    public event EventHandler? SettingsChanged;
    public event EventHandler? CloseRequested;

    public bool IsOpen
    {
        get => _isOpen;
        set
        {
            // Setting the current value again does nothing, so the running slide animation is not
            // restarted.
            if (_isOpen == value) return;
            _isOpen = value;
            AnimateSlide(value);
        }
    }

    public AgentSettingsPanel()
    {
        InitializeComponent();
        // Together with the X=300 transform in the markup, this keeps the panel hidden and off to
        // the right until IsOpen first becomes true.
        Visibility = Visibility.Collapsed;
    }

    /// <summary>설정값으로 UI 초기화.</summary>
    public void LoadFromSettings(SettingsService settings, string activeTab)
    {
        // Assigning slider values and IsChecked below raises ValueChanged and Checked, so the flag
        // stops those handlers from saving the values being loaded.
        _isLoading = true;
        var llm = settings.Settings.Llm;

        TxtCurrentTab.Text = activeTab;
        TxtServiceName.Text = llm.Service ?? "Ollama";
        TxtModelName.Text = llm.Model ?? "unknown";
        TxtApiEndpoint.Text = llm.OllamaEndpoint ?? "";

        // A zero or negative stored value shows a default (0 shows 25). The Slider coerces values
        // into its range, so a stored 150 displays as 100; nothing is saved while loading.
        SliderMaxIterations.Value = llm.MaxAgentIterations > 0 ? llm.MaxAgentIterations : 25;
        TxtMaxIterations.Text = ((int)SliderMaxIterations.Value).ToString();
        SliderMaxRetry.Value = llm.MaxRetryOnError > 0 ? llm.MaxRetryOnError : 3;
        TxtMaxRetry.Text = ((int)SliderMaxRetry.Value).ToString();
        ChkParallelTools.IsChecked = llm.EnableParallelTools;
        SliderAutoCompact.Value = llm.AutoCompactThreshold > 0 ? llm.AutoCompactThreshold : 80;
        TxtAutoCompact.Text = ((int)SliderAutoCompact.Value).ToString();
        ChkDevMode.IsChecked = llm.DevMode;

        // 탭별 설정 표시
        PanelCoworkSettings.Visibility = activeTab == "Cowork" ? Visibility.Visible : Visibility.Collapsed;
        PanelCodeSettings.Visibility = activeTab == "Code" ? Visibility.Visible : Visibility.Collapsed;
        // Only the active tab's switches are filled here. UpdateActiveTab changes visibility only,
        // so a panel it reveals shows whatever values the last load for that tab set.
        if (activeTab == "Cowork")
            ChkCoworkVerify.IsChecked = llm.EnableCoworkVerification;
        else if (activeTab == "Code")
        {
            // With no Code section, LSP shows as on and code verification as off.
            ChkCodeLsp.IsChecked = llm.Code?.EnableLsp ?? true;
            ChkCodeVerify.IsChecked = llm.Code?.EnableCodeVerification ?? false;
        }

        BuildToolToggles(settings);
        _isLoading = false;
    }

    /// <summary>탭 변경 시 설정 패널 업데이트.</summary>
    public void UpdateActiveTab(string tab)
    {
        TxtCurrentTab.Text = tab;
        PanelCoworkSettings.Visibility = tab == "Cowork" ? Visibility.Visible : Visibility.Collapsed;
        PanelCodeSettings.Visibility = tab == "Code" ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BuildToolToggles(SettingsService settings)
    {
        PanelToolToggles.Children.Clear();
        // The registry is looked up by reflection as a property named ToolRegistry on the App
        // instance. If it is missing or has another type, the list stays cleared.
        var registry = CurrentApp?.GetType().GetProperty("ToolRegistry")?.GetValue(CurrentApp) as ToolRegistry;
        if (registry == null) return;

        // Matching ignores case, so an entry "Grep" disables a tool named "grep". A null list
        // counts as empty.
        var disabled = new HashSet<string>(settings.Settings.Llm.DisabledTools ?? new(), StringComparer.OrdinalIgnoreCase);

        foreach (var tool in registry.All.OrderBy(t => t.Name))
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var label = new TextBlock
            {
                Text = tool.Name,
                FontSize = 11,
                Foreground = TryFindResource("SecondaryText") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(label, 0);

            var chk = new CheckBox
            {
                IsChecked = !disabled.Contains(tool.Name),
                Tag = tool.Name,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Without the ToggleSwitch resource the default CheckBox look is kept.
            if (TryFindResource("ToggleSwitch") is Style swStyle)
                chk.Style = swStyle;
            chk.Checked += ToolToggle_Changed;
            chk.Unchecked += ToolToggle_Changed;
            Grid.SetColumn(chk, 1);

            row.Children.Add(label);
            row.Children.Add(chk);
            PanelToolToggles.Children.Add(row);
        }
    }

    // ─── 이벤트 핸들러 ─────────────────────────────────────────

    private void BtnClose_Click(object sender, MouseButtonEventArgs e)
    {
        IsOpen = false;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void BtnServiceSelector_Click(object sender, MouseButtonEventArgs e)
    {
    }

    private void BtnModelSelector_Click(object sender, MouseButtonEventArgs e)
    {
    }

    private void TxtApiEndpoint_LostFocus(object sender, RoutedEventArgs e)
    {
        // Runs on every focus loss, even if the text is unchanged, and stores the text exactly as
        // typed.
        if (_isLoading) return;
        SaveSetting(s => s.Llm.OllamaEndpoint = TxtApiEndpoint.Text);
    }

    private void SliderMaxIterations_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_isLoading || TxtMaxIterations == null) return;
        // The slider snaps to whole ticks, so the cast does not drop a fraction.
        var val = (int)SliderMaxIterations.Value;
        TxtMaxIterations.Text = val.ToString();
        SaveSetting(s => s.Llm.MaxAgentIterations = val);
    }

    private void SliderMaxRetry_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_isLoading || TxtMaxRetry == null) return;
        var val = (int)SliderMaxRetry.Value;
        TxtMaxRetry.Text = val.ToString();
        SaveSetting(s => s.Llm.MaxRetryOnError = val);
    }

    private void ChkParallelTools_Changed(object sender, RoutedEventArgs e)
    {
        if (_isLoading) return;
        SaveSetting(s => s.Llm.EnableParallelTools = ChkParallelTools.IsChecked == true);
    }

    private void ChkCoworkVerify_Changed(object sender, RoutedEventArgs e)
    {
        if (_isLoading) return;
        SaveSetting(s => s.Llm.EnableCoworkVerification = ChkCoworkVerify.IsChecked == true);
    }

    private void ChkCodeLsp_Changed(object sender, RoutedEventArgs e)
    {
        if (_isLoading) return;
        // When the Code section is null nothing is stored, but SaveSetting still saves and raises
        // SettingsChanged.
        SaveSetting(s => { if (s.Llm.Code != null) s.Llm.Code.EnableLsp = ChkCodeLsp.IsChecked == true; });
    }

    private void ChkCodeVerify_Changed(object sender, RoutedEventArgs e)
    {
        if (_isLoading) return;
        SaveSetting(s => { if (s.Llm.Code != null) s.Llm.Code.EnableCodeVerification = ChkCodeVerify.IsChecked == true; });
    }

    private void SliderAutoCompact_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_isLoading || TxtAutoCompact == null) return;
        var val = (int)SliderAutoCompact.Value;
        TxtAutoCompact.Text = val.ToString();
        SaveSetting(s => s.Llm.AutoCompactThreshold = val);
    }

    private void ChkProjectRules_Changed(object sender, RoutedEventArgs e)
    {
        if (_isLoading) return;
    }

    private void ChkDevMode_Changed(object sender, RoutedEventArgs e)
    {
        if (_isLoading) return;
        SaveSetting(s => s.Llm.DevMode = ChkDevMode.IsChecked == true);
    }

    private void ToolToggle_Changed(object sender, RoutedEventArgs e)
    {
        // The tool name comes from the Tag set in BuildToolToggles.
        if (_isLoading || sender is not CheckBox chk || chk.Tag is not string toolName) return;
        SaveSetting(s =>
        {
            // The list is created on first use. The Contains check keeps names from repeating, and
            // Remove on a name that is not present changes nothing.
            s.Llm.DisabledTools ??= [];
            if (chk.IsChecked == true)
                s.Llm.DisabledTools.Remove(toolName);
            else if (!s.Llm.DisabledTools.Contains(toolName))
                s.Llm.DisabledTools.Add(toolName);
        });
    }

    private void SaveSetting(Action<AppSettings> apply)
    {
        // Changes the live settings object and saves all of it on every call. Dragging the
        // iterations slider from 25 to 30 therefore saves five times.
        var settings = CurrentApp?.SettingsService;
        if (settings == null) return;
        apply(settings.Settings);
        settings.Save();
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void AnimateSlide(bool open)
    {
        if (open)
        {
            Visibility = Visibility.Visible;
            // 300 equals the panel width and the markup's starting X, so the panel slides in from
            // fully off-screen.
            var anim = new DoubleAnimation(300, 0, TimeSpan.FromMilliseconds(200))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            SlideTransform.BeginAnimation(TranslateTransform.XProperty, anim);
        }
        else
        {
            var anim = new DoubleAnimation(0, 300, TimeSpan.FromMilliseconds(150))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };
            // The check on _isOpen stops a close that finishes after the panel was reopened within
            // the 150 ms from hiding it. BeginAnimation replaces the running animation, which
            // restarts from its From value.
            anim.Completed += (_, _) => { if (!_isOpen) Visibility = Visibility.Collapsed; };
            SlideTransform.BeginAnimation(TranslateTransform.XProperty, anim);
        }
    }
}
