/*
 * Guards settings that need a password and handles a few other settings-screen actions. Turning AI
 * on, leaving internal mode or checking step approval each builds a borderless modal dialog in
 * code, styled from window resources with fixed fallback brushes. A change is committed only when
 * the OK handler sets DialogResult to true; any other outcome puts the toggle back. Turning AI off
 * or turning internal mode on is saved at once with no prompt. Every saved change goes through
 * CurrentApp's SettingsService: set a flag, then call Save.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using TortaRio.Services;

namespace TortaRio.Views;

public partial class SettingsWindow : Window
{
    /// <summary>AI Enable 체크 시 비밀번호를 확인합니다.</summary>
    private void AiEnabled_Changed(object sender, RoutedEventArgs e)
    {
        // Change events raised before the window has loaded, such as when initial values are
        // pushed into the toggles, are ignored, so they never prompt or save.
        if (!IsLoaded) return;

        // Any state other than true counts as turning AI off, including an indeterminate toggle or
        // a missing one, and that path needs no password.
        if (AiEnabledToggle?.IsChecked != true)
        {
            // 비활성화: 즉시 적용
            var offApp = CurrentApp;
            // If the app or its settings are unavailable, nothing is saved, but the off state is
            // still applied below.
            if (offApp?.SettingsService?.Settings != null)
            {
                offApp.SettingsService.Settings.AiEnabled = false;
                offApp.SettingsService.Save();
            }
            // Returns right away so the password dialog is never built on the off path.
            ApplyAiEnabledState(false, false);
            return;
        }

        // 이미 활성 상태면 dialog 생략
        if (CurrentApp?.SettingsService?.Settings.AiEnabled == true) return;

        // Each theme brush is looked up by key, and a fixed brush is used when the key is absent,
        // so the dialog still renders without the theme.
        var bgBrush     = TryFindResource("LauncherBackground") as Brush ?? new SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 30, 46));
        var primaryText = TryFindResource("PrimaryText") as Brush ?? System.Windows.Media.Brushes.White;
        var secondText  = TryFindResource("SecondaryText") as Brush ?? System.Windows.Media.Brushes.Gray;
        var borderBrush = TryFindResource("BorderColor") as Brush ?? new SolidColorBrush(System.Windows.Media.Color.FromRgb(64, 64, 96));
        var itemBg      = TryFindResource("ItemBackground") as Brush ?? new SolidColorBrush(System.Windows.Media.Color.FromRgb(42, 42, 64));

        // A new dialog is built every time the prompt opens; nothing is reused between openings.
        var dlg = new Window
        {
            Title = "AI 기능 활성화 — 비밀번호 확인",
            Width = 340,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        dlg.Owner          = this;
        dlg.ResizeMode     = ResizeMode.NoResize;
        // WPF only allows AllowsTransparency when WindowStyle is None, and both must be set before
        // the window is shown; with the transparent background, the rounded Border becomes the
        // visible frame.
        dlg.WindowStyle    = WindowStyle.None;
        dlg.AllowsTransparency = true;
        dlg.Background     = System.Windows.Media.Brushes.Transparent;

        var border = new Border
        {
            Background = bgBrush, CornerRadius = new CornerRadius(12),
            BorderBrush = borderBrush, BorderThickness = new Thickness(1), Padding = new Thickness(20),
        };
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = "🔒 AI 기능 활성화", FontSize = 15, FontWeight = FontWeights.SemiBold,
            Foreground = primaryText, Margin = new Thickness(0, 0, 0, 12),
        });
        stack.Children.Add(new TextBlock
        {
            Text = "비밀번호를 입력하세요:", FontSize = 12,
            Foreground = secondText, Margin = new Thickness(0, 0, 0, 6),
        });
        var pwBox = new PasswordBox
        {
            FontSize = 14, Padding = new Thickness(8, 6, 8, 6),
            Background = itemBg, Foreground = primaryText, BorderBrush = borderBrush,
            PasswordChar = '*',
        };
        stack.Children.Add(pwBox);

        var btnRow = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        };
        var cancelBtn = new System.Windows.Controls.Button
        {
            Content = "취소", Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(0, 0, 8, 0),
        };
        // Setting DialogResult closes the modal window and becomes the value that ShowDialog
        // returns.
        cancelBtn.Click += (_, _) => { dlg.DialogResult = false; };
        btnRow.Children.Add(cancelBtn);
        // IsDefault makes Enter in the password box act as a click on this button.
        var okBtn = new System.Windows.Controls.Button
        {
            Content = "확인", Padding = new Thickness(16, 6, 16, 6), IsDefault = true,
        };
        okBtn.Click += (_, _) =>
        {
            // A wrong entry leaves the dialog open and empties and refocuses the box, so the user
            // can retry until the entry matches or they cancel.
            if (pwBox.Password == SettingsPassword) dlg.DialogResult = true;
            else { pwBox.Clear(); pwBox.Focus(); }
        };
        btnRow.Children.Add(okBtn);
        stack.Children.Add(btnRow);
        border.Child = stack;
        dlg.Content = border;
        // Focus waits for Loaded so that the box is in the live window when it receives focus.
        dlg.Loaded += (_, _) => pwBox.Focus();

        // Only true commits; Cancel, or a close without either button, goes to the else branch.
        if (dlg.ShowDialog() == true)
        {
            var app = CurrentApp;
            if (app?.SettingsService?.Settings != null)
            {
                app.SettingsService.Settings.AiEnabled = true;
                app.SettingsService.Save();
            }
            // The first argument is true only here, after the password has been accepted.
            ApplyAiEnabledState(true, false);
        }
        else
        {
            // Reverting the toggle in code raises its change event again; if that reaches this
            // handler, it takes the off branch and saves the already-false AiEnabled.
            if (AiEnabledToggle != null) AiEnabledToggle.IsChecked = false;
        }
    }

    /// <summary>사외 모드로 전환할 때 비밀번호를 확인합니다.</summary>
    private void NetworkMode_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;

        // Switching into internal mode is saved immediately without a password; only switching out
        // of it is guarded.
        if (InternalModeToggle?.IsChecked == true)
        {
            var onApp = CurrentApp;
            if (onApp?.SettingsService?.Settings != null)
            {
                onApp.SettingsService.Settings.InternalModeEnabled = true;
                onApp.SettingsService.Save();
            }
        }
        else
        {
            // No prompt appears when the setting is already off. If CurrentApp is null, the
            // expression is null rather than false, so the prompt is still shown.
            if (CurrentApp?.SettingsService?.Settings.InternalModeEnabled == false) return;

            // Same theme lookup and fallbacks as the AI prompt, so both dialogs look alike.
            var bgBrush     = TryFindResource("LauncherBackground") as Brush ?? new SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 30, 46));
            var primaryText = TryFindResource("PrimaryText") as Brush ?? System.Windows.Media.Brushes.White;
            var secondText  = TryFindResource("SecondaryText") as Brush ?? System.Windows.Media.Brushes.Gray;
            var borderBrush = TryFindResource("BorderColor") as Brush ?? new SolidColorBrush(System.Windows.Media.Color.FromRgb(64, 64, 96));
            var itemBg      = TryFindResource("ItemBackground") as Brush ?? new SolidColorBrush(System.Windows.Media.Color.FromRgb(42, 42, 64));

            var dlg = new Window
            {
                Title = "사외 모드 활성화 — 비밀번호 확인",
                Width = 340,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            dlg.Owner = this;
            dlg.ResizeMode = ResizeMode.NoResize;
            dlg.WindowStyle = WindowStyle.None;
            dlg.AllowsTransparency = true;
            dlg.Background = System.Windows.Media.Brushes.Transparent;

            var border = new Border
            {
                Background = bgBrush, CornerRadius = new CornerRadius(12),
                BorderBrush = borderBrush, BorderThickness = new Thickness(1), Padding = new Thickness(20),
            };
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = "🌐 사외 모드 활성화", FontSize = 15, FontWeight = FontWeights.SemiBold,
                Foreground = primaryText, Margin = new Thickness(0, 0, 0, 8),
            });
            // The explanatory text uses a line break and wrapping so it fits within the fixed 340
            // width.
            stack.Children.Add(new TextBlock
            {
                Text = "사외 모드에서는 인터넷 검색과 외부 HTTP 접속이 허용됩니다.\n비밀번호를 입력하세요:",
                FontSize = 12, Foreground = secondText, Margin = new Thickness(0, 0, 0, 10),
                TextWrapping = TextWrapping.Wrap,
            });
            var pwBox = new PasswordBox
            {
                FontSize = 14, Padding = new Thickness(8, 6, 8, 6),
                Background = itemBg, Foreground = primaryText, BorderBrush = borderBrush,
                PasswordChar = '*',
            };
            stack.Children.Add(pwBox);

            var btnRow = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0),
            };
            var cancelBtn = new System.Windows.Controls.Button
            {
                Content = "취소", Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(0, 0, 8, 0),
            };
            cancelBtn.Click += (_, _) => { dlg.DialogResult = false; };
            btnRow.Children.Add(cancelBtn);
            var okBtn = new System.Windows.Controls.Button
            {
                Content = "확인", Padding = new Thickness(16, 6, 16, 6), IsDefault = true,
            };
            okBtn.Click += (_, _) =>
            {
                // Checked against the same SettingsPassword as the AI prompt, so one password
                // unlocks both.
                if (pwBox.Password == SettingsPassword) dlg.DialogResult = true;
                else { pwBox.Clear(); pwBox.Focus(); }
            };
            btnRow.Children.Add(okBtn);
            stack.Children.Add(btnRow);
            border.Child = stack;
            dlg.Content = border;
            dlg.Loaded += (_, _) => pwBox.Focus();

            // Success only clears and saves InternalModeEnabled; unlike the AI handler, no further
            // UI state is applied here.
            if (dlg.ShowDialog() == true)
            {
                var app = CurrentApp;
                if (app?.SettingsService?.Settings != null)
                {
                    app.SettingsService.Settings.InternalModeEnabled = false;
                    app.SettingsService.Save();
                }
            }
            else
            {
                // Re-checking the toggle raises its change event; if that reaches this handler, it
                // takes the checked branch and saves InternalModeEnabled as true, which matches
                // the unchanged setting.
                if (InternalModeToggle != null) InternalModeToggle.IsChecked = true;
            }
        }
    }

    /// <summary>스텝 바이 스텝 실행 승인 체크 시 개발자 비밀번호를 확인합니다.</summary>
    private void StepApprovalCheckBox_Checked(object sender, RoutedEventArgs e)
    {
        // Only a CheckBox sender prompts, and only when it has just become checked. This handler
        // never saves anything itself; its only effect is to undo the check on failure.
        if (sender is not System.Windows.Controls.CheckBox cb) return;
        if (cb.IsChecked != true) return;
        // The load guard comes after the sender checks, but as in the other handlers, nothing is
        // prompted before the window has loaded.
        if (!IsLoaded) return;

        var bgBrush     = TryFindResource("LauncherBackground") as Brush ?? new SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 30, 46));
        var primaryText = TryFindResource("PrimaryText") as Brush ?? System.Windows.Media.Brushes.White;
        var secondText  = TryFindResource("SecondaryText") as Brush ?? System.Windows.Media.Brushes.Gray;
        var borderBrush = TryFindResource("BorderColor") as Brush ?? new SolidColorBrush(System.Windows.Media.Color.FromRgb(64, 64, 96));
        var itemBg      = TryFindResource("ItemBackground") as Brush ?? new SolidColorBrush(System.Windows.Media.Color.FromRgb(42, 42, 64));

        var dlg = new Window
        {
            Title = "스텝 바이 스텝 승인 — 비밀번호 확인",
            Width = 340,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        dlg.Owner = this;
        dlg.ResizeMode = ResizeMode.NoResize;
        dlg.WindowStyle = WindowStyle.None;
        dlg.AllowsTransparency = true;
        dlg.Background = System.Windows.Media.Brushes.Transparent;

        var border = new Border
        {
            Background = bgBrush, CornerRadius = new CornerRadius(12),
            BorderBrush = borderBrush, BorderThickness = new Thickness(1), Padding = new Thickness(20),
        };
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = "🔍 스텝 바이 스텝 승인 활성화", FontSize = 15, FontWeight = FontWeights.SemiBold,
            Foreground = primaryText, Margin = new Thickness(0, 0, 0, 12),
        });
        stack.Children.Add(new TextBlock
        {
            Text = "개발자 비밀번호를 입력하세요:", FontSize = 12,
            Foreground = secondText, Margin = new Thickness(0, 0, 0, 6),
        });
        var pwBox = new PasswordBox
        {
            FontSize = 14, Padding = new Thickness(8, 6, 8, 6),
            Background = itemBg, Foreground = primaryText, BorderBrush = borderBrush,
            PasswordChar = '*',
        };
        stack.Children.Add(pwBox);

        var btnRow = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        };
        var cancelBtn = new System.Windows.Controls.Button
        {
            Content = "취소", Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(0, 0, 8, 0),
        };
        cancelBtn.Click += (_, _) => { dlg.DialogResult = false; };
        btnRow.Children.Add(cancelBtn);
        var okBtn = new System.Windows.Controls.Button
        {
            Content = "확인", Padding = new Thickness(16, 6, 16, 6), IsDefault = true,
        };
        okBtn.Click += (_, _) =>
        {
            // The entry is compared with a fixed literal rather than SettingsPassword, so this
            // check is independent of the settings password.
            if (pwBox.Password == "DEVELOPER_PASSWORD_PLACEHOLDER") dlg.DialogResult = true;
            else { pwBox.Clear(); pwBox.Focus(); }
        };
        btnRow.Children.Add(okBtn);
        stack.Children.Add(btnRow);
        border.Child = stack;
        dlg.Content = border;
        dlg.Loaded += (_, _) => pwBox.Focus();

        // Any outcome other than true unchecks the box, and because this handler returns early for
        // an unchecked box, the revert never reopens the dialog.
        if (dlg.ShowDialog() != true)
        {
            cb.IsChecked = false;
        }
    }

    // ── 에이전트 메모리 ───────────────────────────────────────────────────

    /// <summary>에이전트 메모리 초기화 버튼을 클릭합니다.</summary>
    private void BtnClearMemory_Click(object sender, RoutedEventArgs e)
    {
        // Asks before deleting anything, and only an explicit Yes continues.
        var result = CustomMessageBox.Show(
            "에이전트 메모리를 초기화하면 학습된 모든 규칙과 선호도가 삭제됩니다.\n계속하시겠습니까?",
            "에이전트 메모리 초기화",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        if (result != System.Windows.MessageBoxResult.Yes) return;

        // If the app or its MemoryService is absent, the null-conditional skips Clear; the
        // completion message below is shown in either case.
        CurrentApp?.MemoryService?.Clear();
        CustomMessageBox.Show("에이전트 메모리가 초기화되었습니다.", "완료",
            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

    // ── 이벤트 훅 자동화 ─────────────────────────────────────────────

    /// <summary>이벤트 훅 추가 버튼 클릭 — 다이얼로그 열기.</summary>
    private void AddHookBtn_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Reuses ShowHookEditDialog with null and -1 as its arguments for the add path described
        // in the summary above.
        ShowHookEditDialog(null, -1);
    }

    /// <summary>
    /// Builds a faint overlay hint with hit testing turned off, so clicks pass through to the field
    /// beneath. It starts visible only when currentValue is null or empty: for example, "" shows it
    /// and "abc" collapses it. Visibility is set only here, so later text changes need the caller
    /// to update it.
    /// </summary>
    private static TextBlock CreatePlaceholder(string text, Brush foreground, string currentValue) =>
        new()
        {
            Text = text, FontSize = 13, Foreground = foreground,
            Opacity = 0.45, IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(14, 8, 14, 8),
            Visibility = string.IsNullOrEmpty(currentValue) ? Visibility.Visible : Visibility.Collapsed,
        };
}
