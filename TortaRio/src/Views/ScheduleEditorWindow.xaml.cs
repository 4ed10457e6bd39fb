/*
 * Provides a dialog for creating a new schedule entry or editing an existing one. Trigger type,
 * action type, the enabled flag and the condition mode are held in fields, and each `Set…Ui`
 * method updates its field and repaints the matching buttons. Which weekdays are selected is
 * stored only in each day button's background brush. `GetSelectedDays` reads that brush back when
 * saving. On save, the input is validated, an entry is filled in (the edited one in place, or a
 * new one that is appended), the whole settings object is persisted and the window closes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TortaRio.Models;
using TortaRio.Services;
using Microsoft.Win32;

namespace TortaRio.Views;

public partial class ScheduleEditorWindow : Window
{
    /// <summary>
    /// Settings store whose `Schedules` list receives new entries and whose `Save` persists all of
    /// them.
    /// </summary>
    private readonly SettingsService _settings;
    /// <summary>
    /// Null when creating a new schedule. Otherwise this is the entry being edited, and saving
    /// overwrites its properties directly instead of adding a copy.
    /// </summary>
    private readonly ScheduleEntry?  _editing;

    /// <summary>
    /// These defaults describe a new schedule: daily trigger, app action, enabled, and a condition
    /// that requires the process to be running. `LoadFromEntry` overwrites them when an entry is
    /// being edited.
    /// </summary>
    private string _triggerType  = "daily";
    private string _actionType   = "app";
    private bool   _enabled      = true;
    private bool   _conditionMustRun = true;

    // 요일 버튼 배열 (0~6)
    private Border[] _dayBtns = null!;

    /// <summary>
    /// `_dayBtns` is filled right after `InitializeComponent` because the named day borders exist
    /// only after that call. The UI itself is styled later, in `Loaded`, when theme resources can
    /// be looked up.
    /// </summary>
    public ScheduleEditorWindow(ScheduleEntry? entry, SettingsService settings)
    {
        InitializeComponent();
        _settings = settings;
        _editing  = entry;

        // The array runs from Sunday to Saturday, but the day number stored in an entry comes from
        // each button's `Tag`, not from its position in this array.
        _dayBtns = new[] { BtnSun, BtnMon, BtnTue, BtnWed, BtnThu, BtnFri, BtnSat };

        Loaded += OnLoaded;
    }

    /// <summary>
    /// The order matters here: every day button is reset to unselected first, and only then does
    /// `LoadFromEntry` mark the stored days. The last three calls paint the action, toggle and
    /// condition controls from whatever values the fields now hold.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // 요일 버튼 기본 색상 설정 (DynamicResource 사용)
        var itemBg = TryFindResource("ItemBackground") as Brush
            ?? new SolidColorBrush(Color.FromRgb(0x25, 0x26, 0x37));
        // When a theme resource is missing, a fixed fallback brush is used, so the buttons still
        // get a background and border.
        var borderBrush = TryFindResource("BorderColor") as Brush
            ?? new SolidColorBrush(Color.FromRgb(0x2E, 0x2F, 0x4A));

        foreach (var b in _dayBtns)
        {
            b.Background   = itemBg;
            b.BorderBrush  = borderBrush;
            b.BorderThickness = new Thickness(1);
            // 텍스트 색상 초기화
            if (b.Child is TextBlock tb)
                tb.Foreground = (TryFindResource("SecondaryText") as Brush) ?? Brushes.Gray;
        }

        // A new schedule shows the daily trigger. An edited schedule takes its trigger from the
        // entry.
        if (_editing != null)
            LoadFromEntry(_editing);
        else
            SetTriggerUi("daily");

        SetActionUi(_actionType);
        UpdateToggleUi(_enabled);
        SetConditionModeUi(_conditionMustRun);
    }

    // ── 기존 스케줄 데이터 로드 ──────────────────────────────────────────────

    private void LoadFromEntry(ScheduleEntry e)
    {
        // The trigger and action strings are copied without checking them. An action type other
        // than "app" is later treated as a notification.
        NameBox.Text    = e.Name;
        TimeBox.Text    = e.TriggerTime;
        _enabled        = e.Enabled;
        _triggerType    = e.TriggerType;
        _actionType     = e.ActionType;

        // The stored date is put in before `SetTriggerUi` runs, so a "once" entry keeps its own
        // date instead of getting the default.
        if (e.TriggerDate != null)
            DateBox.Text = e.TriggerDate;

        SetTriggerUi(e.TriggerType);
        // 요일 선택 상태 복원
        foreach (var b in _dayBtns)
        {
            // A day button is selected when its numeric `Tag` appears in `WeekDays`. A button
            // whose `Tag` does not parse as an integer is never selected.
            if (int.TryParse(b.Tag?.ToString(), out int d) && e.WeekDays.Contains(d))
                SetDaySelected(b, true);
        }

        if (e.ActionType == "app")
        {
            AppPathBox.Text = e.ActionTarget;
            AppArgsBox.Text = e.ActionArgs ?? "";
        }
        else
        {
            NotifMsgBox.Text = e.ActionTarget;
        }

        ConditionProcessBox.Text = e.ConditionProcess ?? "";
        _conditionMustRun        = e.ConditionProcessMustRun;
        SetConditionModeUi(_conditionMustRun);
    }

    // ── 트리거 타입 UI ──────────────────────────────────────────────────────

    private void TriggerType_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is Border b && b.Tag is string t)
            SetTriggerUi(t);
    }

    /// <summary>
    /// Exactly one of the four trigger buttons gets the accent style: the one whose name matches
    /// `type`. An unknown type leaves all four dimmed and hides both extra panels.
    /// </summary>
    private void SetTriggerUi(string type)
    {
        _triggerType = type;
        var accent  = TryFindResource("AccentColor") as Brush ?? Brushes.Blue;
        var dimBg   = TryFindResource("ItemBackground") as Brush ?? Brushes.DimGray;
        var secFg   = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray;
        var white   = Brushes.White;

        void setBtn(Border btn, TextBlock txt, bool active)
        {
            btn.Background   = active ? accent  : dimBg;
            txt.Foreground   = active ? white   : secFg;
        }

        setBtn(BtnDaily,    TxtDaily,    type == "daily");
        setBtn(BtnWeekdays, TxtWeekdays, type == "weekdays");
        setBtn(BtnWeekly,   TxtWeekly,   type == "weekly");
        setBtn(BtnOnce,     TxtOnce,     type == "once");

        WeekDaysPanel.Visibility = type == "weekly" ? Visibility.Visible : Visibility.Collapsed;
        DatePanel.Visibility     = type == "once"   ? Visibility.Visible : Visibility.Collapsed;

        // A "once" trigger with an empty date box is given the day after the current local date,
        // formatted as yyyy-MM-dd.
        if (type == "once" && string.IsNullOrWhiteSpace(DateBox.Text))
            DateBox.Text = DateTime.Now.AddDays(1).ToString("yyyy-MM-dd");
    }

    // ── 요일 버튼 클릭 ──────────────────────────────────────────────────────

    private void WeekDay_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border b) return;
        var accent = TryFindResource("AccentColor") as Brush ?? Brushes.Blue;
        // Selection is detected by comparing the button's background with the accent brush by
        // reference. This works because `SetDaySelected` assigns the same brush that is looked up
        // here.
        bool selected = b.Background == accent;
        SetDaySelected(b, !selected);
    }

    private void SetDaySelected(Border btn, bool selected)
    {
        var accent   = TryFindResource("AccentColor") as Brush ?? Brushes.Blue;
        var dimBg    = TryFindResource("ItemBackground") as Brush ?? Brushes.DimGray;
        var secFg    = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray;

        btn.Background = selected ? accent : dimBg;
        if (btn.Child is TextBlock tb)
            tb.Foreground = selected ? Brushes.White : secFg;
    }

    /// <summary>
    /// Collects the `Tag` numbers of the buttons painted with the accent brush, in
    /// Sunday-to-Saturday button order. The result is empty when nothing is selected.
    /// </summary>
    private List<int> GetSelectedDays()
    {
        var accent = TryFindResource("AccentColor") as Brush ?? Brushes.Blue;
        var list   = new List<int>();
        foreach (var b in _dayBtns)
        {
            if (b.Background == accent && int.TryParse(b.Tag?.ToString(), out int d))
                list.Add(d);
        }
        return list;
    }

    // ── 동작 타입 UI ────────────────────────────────────────────────────────

    private void ActionType_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is Border b && b.Tag is string t)
            SetActionUi(t);
    }

    /// <summary>
    /// Any `type` other than "app" selects the notification style and panel.
    /// </summary>
    private void SetActionUi(string type)
    {
        _actionType = type;
        var accent  = TryFindResource("AccentColor") as Brush ?? Brushes.Blue;
        var dimBg   = TryFindResource("ItemBackground") as Brush ?? Brushes.DimGray;
        var secFg   = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray;
        var white   = Brushes.White;

        bool isApp  = type == "app";
        BtnActionApp.Background   = isApp  ? accent : dimBg;
        BtnActionNotif.Background = !isApp ? accent : dimBg;
        TxtActionApp.Foreground   = isApp  ? white  : secFg;
        TxtActionNotif.Foreground = !isApp ? white  : secFg;

        // When a button's child is a `StackPanel`, its first element is recoloured as a
        // `TextBlock`, together with the named label.
        if (BtnActionApp.Child is StackPanel sp1 && sp1.Children.Count > 0)
            ((TextBlock)sp1.Children[0]).Foreground   = isApp  ? white : secFg;
        if (BtnActionNotif.Child is StackPanel sp2 && sp2.Children.Count > 0)
            ((TextBlock)sp2.Children[0]).Foreground   = !isApp ? white : secFg;

        AppPathPanel.Visibility = isApp  ? Visibility.Visible : Visibility.Collapsed;
        NotifPanel.Visibility   = !isApp ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BtnBrowseApp_Click(object sender, MouseButtonEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title  = "실행 파일 선택",
            Filter = "실행 파일|*.exe;*.bat;*.cmd;*.lnk;*.ps1|모든 파일|*.*"
        };
        // `ShowDialog` returns a nullable bool, so the path changes only on an explicit confirm.
        if (dlg.ShowDialog(this) == true)
            AppPathBox.Text = dlg.FileName;
    }

    // ── 조건 모드 UI ────────────────────────────────────────────────────────

    private void ConditionMode_Click(object sender, MouseButtonEventArgs e)
    {
        // Only a `Tag` of "run" means the process must be running. Any other tag selects the
        // not-running mode.
        if (sender is Border b && b.Tag is string t)
            SetConditionModeUi(t == "run");
    }

    private void SetConditionModeUi(bool mustRun)
    {
        _conditionMustRun = mustRun;
        var accent  = TryFindResource("AccentColor") as Brush ?? Brushes.Blue;
        var dimBg   = TryFindResource("ItemBackground") as Brush ?? Brushes.DimGray;
        var secFg   = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray;

        BtnCondRun.Background    = mustRun  ? accent : dimBg;
        BtnCondNotRun.Background = !mustRun ? accent : dimBg;
        TxtCondRun.Foreground    = mustRun  ? Brushes.White : secFg;
        TxtCondNotRun.Foreground = !mustRun ? Brushes.White : secFg;
    }

    // ── 토글 ────────────────────────────────────────────────────────────────

    private void EnabledToggle_Click(object sender, MouseButtonEventArgs e)
    {
        _enabled = !_enabled;
        UpdateToggleUi(_enabled);
    }

    private void UpdateToggleUi(bool enabled)
    {
        var accent = TryFindResource("AccentColor") as Brush
            ?? new SolidColorBrush(Color.FromRgb(0x4B, 0x5E, 0xFC));
        // The off colour is a fixed brush and does not come from the theme.
        var off    = new SolidColorBrush(Color.FromRgb(0x3A, 0x3B, 0x5A));

        EnabledToggle.Background = enabled ? accent : off;

        // 썸 위치 (Margin 변경)
        EnabledThumb.HorizontalAlignment = enabled
            ? System.Windows.HorizontalAlignment.Right
            : System.Windows.HorizontalAlignment.Left;
        // With the thumb aligned right or left, the 2-unit margin keeps it off the track edge on
        // that side.
        EnabledThumb.Margin = enabled
            ? new Thickness(0, 0, 2, 0)
            : new Thickness(2, 0, 0, 0);
    }

    // ── 저장 ────────────────────────────────────────────────────────────────

    private void BtnSave_Click(object sender, MouseButtonEventArgs e)
    {
        // 유효성 검사
        string name = NameBox.Text.Trim();
        // Checks run in this order and stop at the first failure, so only one warning is shown per
        // click.
        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show("스케줄 이름을 입력하세요.", "저장 오류",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        string timeVal = TimeBox.Text.Trim();
        // The invariant culture is used, and one- or two-digit hours are accepted: both "09:00"
        // and "9:00" pass. The trimmed text is stored as typed.
        if (!TimeSpan.TryParseExact(timeVal, new[] { "hh\\:mm", "h\\:mm" },
            System.Globalization.CultureInfo.InvariantCulture, out _))
        {
            MessageBox.Show("실행 시각을 HH:mm 형식으로 입력하세요. (예: 09:00)",
                "저장 오류", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (_triggerType == "once")
        {
            // The date is checked with a culture-dependent `DateTime.TryParse`, not an exact
            // format. The trimmed text is stored as entered.
            if (!DateTime.TryParse(DateBox.Text.Trim(), out _))
            {
                MessageBox.Show("실행 날짜를 yyyy-MM-dd 형식으로 입력하세요.",
                    "저장 오류", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        // A notification is allowed to have an empty message. A weekly trigger with no days
        // selected is also accepted and saved with an empty list.
        if (_actionType == "app" && string.IsNullOrWhiteSpace(AppPathBox.Text))
        {
            MessageBox.Show("실행할 앱 경로를 입력하세요.", "저장 오류",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // 엔트리 구성
        var entry = _editing ?? new ScheduleEntry();
        entry.Name       = name;
        entry.Enabled    = _enabled;
        entry.TriggerType = _triggerType;
        entry.TriggerTime = timeVal;
        // Data for other trigger types is cleared: `WeekDays` is kept only for weekly, and
        // `TriggerDate` only for once.
        entry.WeekDays   = _triggerType == "weekly" ? GetSelectedDays() : new List<int>();
        entry.TriggerDate= _triggerType == "once" ? DateBox.Text.Trim() : null;
        entry.ActionType = _actionType;
        // `ActionTarget` holds either the app path or the notification text, depending on the
        // action type. `ActionArgs` is empty for notifications.
        entry.ActionTarget=_actionType == "app" ? AppPathBox.Text.Trim() : NotifMsgBox.Text.Trim();
        entry.ActionArgs = _actionType == "app" ? AppArgsBox.Text.Trim() : "";
        entry.ConditionProcess      = ConditionProcessBox.Text.Trim();
        entry.ConditionProcessMustRun = _conditionMustRun;

        var list = _settings.Settings.Schedules;
        // An edited entry is already in the list, so only a new entry is appended before saving.
        if (_editing == null)
            list.Add(entry);

        _settings.Save();
        NotificationService.Notify("TortaRio", $"스케줄 '{entry.Name}' 저장됨");
        Close();
    }

    // ── 창 조작 ─────────────────────────────────────────────────────────────

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // `DragMove` is called only while the left button is down, because WPF throws if it is
        // called otherwise.
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }

    /// <summary>
    /// Closing or cancelling discards changes. Fields are written to the entry only in
    /// `BtnSave_Click`.
    /// </summary>
    private void BtnClose_Click(object sender, MouseButtonEventArgs e) => Close();
    private void BtnCancel_Click(object sender, MouseButtonEventArgs e) => Close();
}
