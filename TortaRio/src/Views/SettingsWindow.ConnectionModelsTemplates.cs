/*
 * Handles the settings window's buttons for the language-model connection test, registered models,
 * prompt templates, skill folders and skill packages, and it also switches the agent sub-panels
 * and turns WPF keys into display names for shortcuts. Adding or editing a model goes through
 * ModelRegistrationDialog: the model name, API key and Cp4d password each pass through
 * CryptoService under the current encryption setting, the row is written into
 * _vm.RegisteredModels, and then BuildFallbackModelsPanel rebuilds the fallback list. Skill export
 * builds its own modal selection popup in code, maps the checked boxes back to skill definitions
 * and calls SkillService.ExportSkill once for each chosen skill.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TortaRio.Services;
using TortaRio.ViewModels;

namespace TortaRio.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Letters return the enum name, so Key.Q gives "Q". Digits subtract Key.D0, so Key.D7 gives
    /// "7" rather than "D7", which depends on D0 through D9 being consecutive enum values. OEM keys
    /// map to the character printed on them, and both OemPipe and OemBackslash give a backslash.
    /// Any other key, such as NumPad5, falls back to its enum name.
    /// </summary>
    private static string GetKeyName(Key key) => key switch
    {
        >= Key.A and <= Key.Z => key.ToString(),
        >= Key.D0 and <= Key.D9 => ((int)key - (int)Key.D0).ToString(),
        Key.Space => "Space",
        Key.Return => "Enter",
        Key.Tab => "Tab",
        Key.Back => "Backspace",
        Key.Delete => "Delete",
        Key.Escape => "Escape",
        Key.Home => "Home",
        Key.End => "End",
        Key.PageUp => "PageUp",
        Key.PageDown => "PageDown",
        Key.Left => "Left",
        Key.Right => "Right",
        Key.Up => "Up",
        Key.Down => "Down",
        Key.Insert => "Insert",
        Key.F1 => "F1", Key.F2 => "F2", Key.F3 => "F3", Key.F4 => "F4",
        Key.F5 => "F5", Key.F6 => "F6", Key.F7 => "F7", Key.F8 => "F8",
        Key.F9 => "F9", Key.F10 => "F10", Key.F11 => "F11", Key.F12 => "F12",
        Key.Oem3 => "`",
        Key.OemMinus => "-",
        Key.OemPlus => "=",
        Key.OemOpenBrackets => "[",
        Key.OemCloseBrackets => "]",
        Key.OemPipe => "\\",
        Key.OemBackslash => "\\",
        Key.OemSemicolon => ";",
        Key.OemQuotes => "'",
        Key.OemComma => ",",
        Key.OemPeriod => ".",
        Key.OemQuestion => "/",
        _ => key.ToString(),
    };

    private void HotkeyCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
    }

    // ─── LLM 연결 테스트 ──────────────────────────────────────────────────

    private async void BtnTestConnection_Click(object sender, RoutedEventArgs e)
    {
        // The caption is changed only when the sender really is a Button. Other senders still run
        // the test but get no progress text.
        var btn = sender as System.Windows.Controls.Button;
        if (btn != null) btn.Content = "테스트 중...";
        try
        {
            // A new LlmService is built from _vm.Service on every click, so the test uses the
            // settings currently shown and not the ones saved earlier.
            using var llm = new LlmService(_vm.Service);
            // The message is shown in both cases. The ok flag only picks the title and the icon,
            // information for success and warning for failure.
            var (ok, msg) = await llm.TestConnectionAsync();
            CustomMessageBox.Show(msg, ok ? "연결 성공" : "연결 실패",
                MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            // Exceptions thrown while building the service or while testing end up here, and their
            // message is shown in an error box.
            CustomMessageBox.Show(ex.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // The caption is restored on both success and exception, so the button never stays in
            // its testing state.
            if (btn != null) btn.Content = "테스트";
        }
    }

    // ─── 등록 모델/프롬프트 템플릿 CRUD ─────────────────────────────────

    private bool IsEncryptionEnabled => CurrentApp?.SettingsService?.Settings.Llm.EncryptionEnabled == true;

    /// <summary>현재 서비스 탭으로 서비스 이름 결정 (모델 등록 시 사용)</summary>
    private string GetCurrentServiceSubTab()
    {
        // The sub-tabs are checked in a fixed order and the first checked one wins. If none is
        // checked, the name falls back to _vm.LlmService.
        if (SvcTabOllama.IsChecked == true) return "ollama";
        if (SvcTabVllm.IsChecked == true) return "vllm";
        if (SvcTabGemini.IsChecked == true) return "gemini";
        if (SvcTabClaude.IsChecked == true) return "claude";
        return _vm.LlmService; // fallback
    }

    private void BtnBrowseSkillFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "스킬 파일이 있는 폴더를 선택하세요",
            ShowNewFolderButton = true,
        };
        // The dialog starts at the current skills folder only if that folder still exists.
        // Otherwise it opens at its own default location.
        if (!string.IsNullOrEmpty(_vm.SkillsFolderPath) && Directory.Exists(_vm.SkillsFolderPath))
            dlg.SelectedPath = _vm.SkillsFolderPath;
        // Only OK updates the path. Cancel leaves _vm.SkillsFolderPath unchanged.
        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            _vm.SkillsFolderPath = dlg.SelectedPath;
    }

    private void BtnOpenSkillFolder_Click(object sender, RoutedEventArgs e)
    {
        // If no valid folder is set, this falls back to TortaRio\skills under the roaming AppData
        // folder.
        var path = !string.IsNullOrEmpty(_vm.SkillsFolderPath) && Directory.Exists(_vm.SkillsFolderPath)
            ? _vm.SkillsFolderPath
            : System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "TortaRio", "skills");
        // The folder is created first, including any missing parent folders, so that Explorer is
        // always given a path that exists.
        if (!Directory.Exists(path)) Directory.CreateDirectory(path);
        // The path is quoted so that spaces in it don't split the argument. Any failure to launch
        // Explorer is swallowed silently.
        try { System.Diagnostics.Process.Start("explorer.exe", $"\"{path}\""); } catch { }
    }

    // ─── 스킬 가져오기/내보내기 ─────────────────────────────────────────────

    private void SkillImport_Click(object sender, MouseButtonEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "스킬 패키지 (*.zip)|*.zip",
            Title = "가져올 스킬 zip 파일을 선택하세요",
        };
        // ShowDialog returns a nullable bool. Cancel or closing the window (false or null) ends
        // the import with no message.
        if (dialog.ShowDialog() != true) return;

        // ImportSkills returns the number of skills it imported. Zero or less is reported as a
        // failure, with a hint that the zip must contain .skill.md or SKILL.md files.
        var count = Services.Agent.SkillService.ImportSkills(dialog.FileName);
        if (count > 0)
            CustomMessageBox.Show($"스킬 {count}개를 성공적으로 가져왔습니��.\n스킬 목록이 갱신됩니다.",
                "스킬 가져오기");
        else
            CustomMessageBox.Show("스킬 가져오기에 실패했습니다.\nzip 파일에 .skill.md 또는 SKILL.md 파일이 포함되어야 합니다.",
                "스킬 가져오기");
    }

    private void SkillExport_Click(object sender, MouseButtonEventArgs e)
    {
        var skills = Services.Agent.SkillService.Skills;
        // With no loaded skills, the method returns before any popup is built.
        if (skills.Count == 0)
        {
            CustomMessageBox.Show("내보낼 스킬이 없습니다.", "스킬 내보내기");
            return;
        }

        // 스킬 선택 다이얼로그
        var popup = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this, MaxHeight = 450,
        };
        // Theme brushes are looked up with hard-coded fallbacks, so the popup still renders when
        // these resource keys aren't found.
        var bgBrush = TryFindResource("LauncherBackground") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.White;
        var priText = TryFindResource("PrimaryText") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Black;
        var secText = TryFindResource("SecondaryText") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;

        var bdr = new System.Windows.Controls.Border
        {
            Background = bgBrush, CornerRadius = new CornerRadius(12), Padding = new Thickness(20),
            MinWidth = 360,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 20, ShadowDepth = 4, Opacity = 0.3, Color = System.Windows.Media.Colors.Black },
        };
        var sp = new StackPanel();
        sp.Children.Add(new TextBlock
        {
            Text = "내보낼 스킬 선택", FontSize = 15, FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = priText, Margin = new Thickness(0, 0, 0, 12),
        });

        // Each checkbox is paired with its skill so that the export handler can turn the checked
        // boxes back into skill definitions without parsing the label text.
        var checkBoxes = new List<(CheckBox cb, Services.Agent.SkillDefinition skill)>();
        var skillPanel = new StackPanel();
        foreach (var s in skills)
        {
            // Every skill starts unchecked and is shown as "/Name — Label".
            var cb = new CheckBox
            {
                Content = $"/{s.Name} — {s.Label}", FontSize = 12.5,
                Foreground = priText, Margin = new Thickness(0, 3, 0, 3),
                IsChecked = false,
            };
            checkBoxes.Add((cb, s));
            skillPanel.Children.Add(cb);
        }
        // The list scrolls once it passes 280 pixels, which keeps the whole popup under its
        // MaxHeight of 450.
        var scrollViewer = new ScrollViewer
        {
            Content = skillPanel, MaxHeight = 280,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        sp.Children.Add(scrollViewer);

        // 버튼 패널
        var btnPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };

        // Cancel and Export are Borders with click handlers, not Buttons, so they respond to
        // MouseLeftButtonUp only and not to keyboard activation.
        var cancelBtn = new Border
        {
            Background = ThemeResourceHelper.HexBrush("#F0F1F5"),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(16, 7, 16, 7),
            Margin = new Thickness(0, 0, 8, 0), Cursor = System.Windows.Input.Cursors.Hand,
            Child = new TextBlock { Text = "취소", FontSize = 12, Foreground = secText },
        };
        cancelBtn.MouseLeftButtonUp += (_, _) => popup.Close();
        btnPanel.Children.Add(cancelBtn);

        var exportBtn = new Border
        {
            Background = ThemeResourceHelper.HexBrush("#4B5EFC"),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(16, 7, 16, 7),
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = new TextBlock { Text = "내보내기", FontSize = 12, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = System.Windows.Media.Brushes.White },
        };
        exportBtn.MouseLeftButtonUp += (_, _) =>
        {
            var selected = checkBoxes.Where(x => x.cb.IsChecked == true).Select(x => x.skill).ToList();
            // With nothing checked, a warning appears and the popup stays open so the user can
            // pick skills.
            if (selected.Count == 0)
            {
                CustomMessageBox.Show("내보낼 스킬을 선택하세요.", "스킬 내보내기");
                return;
            }

            var folderDialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "스킬 zip을 저장할 폴더를 선택하세요",
            };
            // Cancelling the folder choice returns with the popup still open.
            if (folderDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

            int exported = 0;
            // ExportSkill returns a path on success and null on failure. For example, if three
            // skills are selected and one returns null, the message reports 2.
            foreach (var sk in selected)
            {
                var resultPath = Services.Agent.SkillService.ExportSkill(sk, folderDialog.SelectedPath);
                if (resultPath != null) exported++;
            }
            // The popup closes before the result message, whatever the outcome.
            popup.Close();
            if (exported > 0)
                CustomMessageBox.Show($"{exported}개 스킬을 내보냈습니다.\n경로: {folderDialog.SelectedPath}", "스킬 내보내기");
            else
                CustomMessageBox.Show("내보내기에 실패했습니다.", "스킬 내보내기");
        };
        btnPanel.Children.Add(exportBtn);

        sp.Children.Add(btnPanel);
        bdr.Child = sp;
        popup.Content = bdr;
        // Escape closes the popup, which is the only keyboard way out.
        popup.KeyDown += (_, ke) => { if (ke.Key == Key.Escape) popup.Close(); };
        // ShowDialog blocks until the popup closes, so this handler returns only after the export
        // is done or cancelled.
        popup.ShowDialog();
    }

    private void BtnAddModel_Click(object sender, RoutedEventArgs e)
    {
        var currentService = GetCurrentServiceSubTab();
        // The dialog opens with empty fields and "bearer" as the default auth type, for the
        // service of the current sub-tab.
        var dialog = new ModelRegistrationDialog(currentService, "", "", "", "", "bearer", "", "", "");
        dialog.Owner = this;
        if (dialog.ShowDialog() == true)
        {
            // Only the model name, API key and Cp4d password pass through EncryptIfEnabled. The
            // alias, endpoint, auth type, Cp4d URL and username are stored as entered.
            _vm.RegisteredModels.Add(new RegisteredModelRow
            {
                Alias = dialog.ModelAlias,
                EncryptedModelName = CryptoService.EncryptIfEnabled(dialog.ModelName, IsEncryptionEnabled),
                Service = currentService,
                Endpoint = dialog.Endpoint,
                ApiKey = CryptoService.EncryptIfEnabled(dialog.ApiKey, IsEncryptionEnabled),
                AuthType = dialog.AuthType,
                Cp4dUrl = dialog.Cp4dUrl,
                Cp4dUsername = dialog.Cp4dUsername,
                Cp4dPassword = CryptoService.EncryptIfEnabled(dialog.Cp4dPassword, IsEncryptionEnabled),
            });
            // The fallback models panel is rebuilt after every change to RegisteredModels so that
            // it matches the list.
            BuildFallbackModelsPanel();
        }
    }

    private void BtnEditModel_Click(object sender, RoutedEventArgs e)
    {
        // The row comes from the button's Tag. Without a Button sender or a RegisteredModelRow
        // tag, nothing happens.
        if (sender is not System.Windows.Controls.Button btn || btn.Tag is not RegisteredModelRow row) return;
        // Stored values are decrypted for display under the current encryption flag. A null API
        // key or Cp4d password is passed on as an empty string.
        var decryptedModel = CryptoService.DecryptIfEnabled(row.EncryptedModelName, IsEncryptionEnabled);
        var decryptedKey = CryptoService.DecryptIfEnabled(row.ApiKey ?? "", IsEncryptionEnabled);
        var decryptedCp4dPw = CryptoService.DecryptIfEnabled(row.Cp4dPassword ?? "", IsEncryptionEnabled);
        // The service comes from the currently selected sub-tab, not from row.Service, and saving
        // writes it back into the row.
        var currentService = GetCurrentServiceSubTab();
        var dialog = new ModelRegistrationDialog(currentService, row.Alias, decryptedModel, row.Endpoint, decryptedKey,
            row.AuthType ?? "bearer", row.Cp4dUrl ?? "", row.Cp4dUsername ?? "", decryptedCp4dPw);
        dialog.Owner = this;
        if (dialog.ShowDialog() == true)
        {
            row.Alias = dialog.ModelAlias;
            // Edited secrets are encrypted again under the flag as it stands at save time.
            row.EncryptedModelName = CryptoService.EncryptIfEnabled(dialog.ModelName, IsEncryptionEnabled);
            row.Service = currentService;
            row.Endpoint = dialog.Endpoint;
            row.ApiKey = CryptoService.EncryptIfEnabled(dialog.ApiKey, IsEncryptionEnabled);
            row.AuthType = dialog.AuthType;
            row.Cp4dUrl = dialog.Cp4dUrl;
            row.Cp4dUsername = dialog.Cp4dUsername;
            row.Cp4dPassword = CryptoService.EncryptIfEnabled(dialog.Cp4dPassword, IsEncryptionEnabled);
            BuildFallbackModelsPanel();
        }
    }

    private void BtnDeleteModel_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button btn || btn.Tag is not RegisteredModelRow row) return;
        var result = CustomMessageBox.Show(
            $"'{row.Alias}' 모델을 삭제하시겠습니까?", "모델 삭제",
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        // The row is removed and the fallback panel rebuilt only when the user answers Yes.
        if (result == MessageBoxResult.Yes)
        {
            _vm.RegisteredModels.Remove(row);
            BuildFallbackModelsPanel();
        }
    }

    private void BtnAddTemplate_Click(object sender, RoutedEventArgs e)
    {
        // A new template starts with an empty name and empty content. Cancelling the dialog adds
        // nothing.
        var dialog = new PromptTemplateDialog("", "");
        dialog.Owner = this;
        if (dialog.ShowDialog() == true)
        {
            _vm.PromptTemplates.Add(new PromptTemplateRow
            {
                Name = dialog.TemplateName,
                Content = dialog.TemplateContent,
            });
        }
    }

    private void BtnEditTemplate_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button btn || btn.Tag is not PromptTemplateRow row) return;
        // The edit dialog is filled from the row, and the row is changed in place only when the
        // dialog returns true.
        var dialog = new PromptTemplateDialog(row.Name, row.Content);
        dialog.Owner = this;
        if (dialog.ShowDialog() == true)
        {
            row.Name = dialog.TemplateName;
            row.Content = dialog.TemplateContent;
        }
    }

    private void BtnDeleteTemplate_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button btn || btn.Tag is not PromptTemplateRow row) return;
        var result = CustomMessageBox.Show(
            $"'{row.Name}' 템플릿을 삭제하시겠습니까?", "템플릿 삭제",
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        // The template is removed only on Yes.
        if (result == MessageBoxResult.Yes) _vm.PromptTemplates.Remove(row);
    }

    // ─── 에이전트 서브탭 전환 ───

    private void AgentSubTab_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can fire while the XAML is still being loaded, before the named panels exist.
        // This guard skips those early calls.
        if (AgentPanelCommon == null) return;

        AgentPanelCommon.Visibility = AgentTabCommon.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        AgentPanelChat.Visibility = AgentTabChat.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        AgentPanelCoworkCode.Visibility = AgentTabCoworkCode.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        AgentPanelCowork.Visibility = AgentTabCowork.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        AgentPanelCode.Visibility = AgentTabCode.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // The Dev, Etc and Tools panels are null-checked one by one, so the handler still works
        // when any of them has not been created yet.
        if (AgentPanelDev != null) AgentPanelDev.Visibility = AgentTabDev.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        if (AgentPanelEtc != null) AgentPanelEtc.Visibility = AgentTabEtc.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        if (AgentPanelTools != null)
        {
            bool toolsActive = AgentTabTools.IsChecked == true;
            AgentPanelTools.Visibility = toolsActive ? Visibility.Visible : Visibility.Collapsed;
            // Tool cards are reloaded every time the Tools tab becomes the active one, not only
            // the first time.
            if (toolsActive) LoadToolCards();
        }
    }
}
