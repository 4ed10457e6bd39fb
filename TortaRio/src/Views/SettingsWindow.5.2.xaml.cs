/*
 * Partial settings window code that builds and saves the advanced AI options, handles the
 * list-editing buttons, records a capture hotkey, previews reminders and imports or exports the
 * settings file. Fallback models and MCP servers each have two views, a card or toggle panel and a
 * raw text box, and both edit the same lists in the view model's settings. Each click updates the
 * list, rewrites the text box and, for MCP cards, rebuilds the panel. On save,
 * SaveAdvancedSettings parses the boxes back into settings before the view model persists them. On
 * close without saving, a revert callback runs.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using Microsoft.Win32;
using System.Windows.Controls;
using TortaRio.Models;
using TortaRio.ViewModels;
using TortaRio.Services;

namespace TortaRio.Views;

public partial class SettingsWindow : Window
{
    // ─── MCP 서버 카드 UI ───────────────────────────────────────────────────
    private void BuildMcpServerCards()
    {
        // The panel is a named element that may not exist yet, so the method quits quietly instead
        // of failing; the whole panel is rebuilt from scratch on every call.
        if (McpServerListPanel == null) return;
        McpServerListPanel.Children.Clear();

        // This is the live settings list, not a copy, so the toggle and delete handlers below
        // change settings directly.
        var servers = _vm.Service.Settings.Llm.McpServers;
        // Each theme brush falls back to a fixed colour when the resource is missing or is not a
        // Brush.
        var headerBrush = TryFindResource("PrimaryText") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Black;
        var subBrush    = TryFindResource("SecondaryText") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;
        var accentBrush = TryFindResource("AccentColor") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Blue;

        for (int i = 0; i < servers.Count; i++)
        {
            var server = servers[i];
            // A for-loop shares one `i` across all iterations, so a lambda capturing `i` would see
            // servers.Count at click time; `idx` holds this card's own index.
            var idx = i; // closure capture

            var card = new Border
            {
                Background = TryFindResource("ItemBackground") as System.Windows.Media.Brush,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 4, 0, 0),
                BorderBrush = TryFindResource("BorderColor") as System.Windows.Media.Brush,
                BorderThickness = new Thickness(1),
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // 서버 정보
            var infoPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            infoPanel.Children.Add(new TextBlock
            {
                Text = server.Name,
                FontSize = 13.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = headerBrush,
            });
            var subPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 0) };
            // 활성화 상태 뱃지
            var badge = new Border
            {
                Background = server.Enabled ? accentBrush : System.Windows.Media.Brushes.Gray,
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 1, 6, 1),
                Margin = new Thickness(0, 0, 8, 0),
                Opacity = 0.8,
            };
            badge.Child = new TextBlock
            {
                Text = server.Enabled ? "활성" : "비활성",
                FontSize = 10,
                Foreground = System.Windows.Media.Brushes.White,
                FontWeight = FontWeights.SemiBold,
            };
            subPanel.Children.Add(badge);
            subPanel.Children.Add(new TextBlock
            {
                Text = server.Command + " " + string.Join(" ", server.Args),
                FontSize = 11,
                Foreground = subBrush,
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 300,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            infoPanel.Children.Add(subPanel);
            Grid.SetColumn(infoPanel, 0);
            grid.Children.Add(infoPanel);

            // 버튼 (활성화 토글 + 삭제)
            var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            var toggleBtn = new Button
            {
                Content = server.Enabled ? "\uE73E" : "\uE711", // Accept / Blocked
                FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                FontSize = 12,
                ToolTip = server.Enabled ? "비활성화" : "활성화",
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = server.Enabled ? accentBrush : System.Windows.Media.Brushes.Gray,
                Padding = new Thickness(6, 4, 6, 4),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            // The text box is synced before the rebuild so that it matches the list;
            // SaveAdvancedSettings parses that box, and stale JSON there would overwrite the
            // toggle on save.
            toggleBtn.Click += (_, _) =>
            {
                servers[idx].Enabled = !servers[idx].Enabled;
                SyncMcpServersBox();
                BuildMcpServerCards();
            };
            btnPanel.Children.Add(toggleBtn);

            var deleteBtn = new Button
            {
                Content = "\uE74D", // Delete
                FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                FontSize = 12,
                ToolTip = "삭제",
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xDD, 0x44, 0x44)),
                Padding = new Thickness(6, 4, 6, 4),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            deleteBtn.Click += (_, _) =>
            {
                // RemoveAt shifts every later server down by one, which is safe only because the
                // rebuild right after recreates all cards with fresh indices.
                servers.RemoveAt(idx);
                SyncMcpServersBox();
                BuildMcpServerCards();
            };
            btnPanel.Children.Add(deleteBtn);

            Grid.SetColumn(btnPanel, 1);
            grid.Children.Add(btnPanel);

            card.Child = grid;
            McpServerListPanel.Children.Add(card);
        }
    }

    /// <summary>
    /// Writes the current MCP server list into the text box as indented JSON; the relaxed encoder
    /// leaves non-ASCII text readable instead of escaping it, and any serialization error is
    /// swallowed so the box keeps its previous text.
    /// </summary>
    private void SyncMcpServersBox()
    {
        if (McpServersBox == null) return;
        try
        {
            McpServersBox.Text = System.Text.Json.JsonSerializer.Serialize(_vm.Service.Settings.Llm.McpServers,
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        }
        catch { }
    }

    private void BtnOpenAuditLog_Click(object sender, RoutedEventArgs e)
    {
        // Opens the folder returned by AuditLogService in the shell; a failure to start the
        // process is ignored.
        try { System.Diagnostics.Process.Start("explorer.exe", AuditLogService.GetAuditFolder()); }
        catch { }
    }

    /// <summary>
    /// Builds one section per service with a toggle per model name. Each toggle adds or removes the
    /// key "service:model" in the live FallbackModels list and mirrors that list into the text box.
    /// For example, service key "x" and model "m1" give the key "x:m1".
    /// </summary>
    private void BuildFallbackModelsPanel()
    {
        if (FallbackModelsPanel == null) return;
        FallbackModelsPanel.Children.Clear();

        var llm = _vm.Service.Settings.Llm;
        // This is the same list object held by settings, so the toggle handlers edit settings in
        // place.
        var currentFallbacks = llm.FallbackModels;
        var toggleStyle = TryFindResource("ToggleSwitch") as Style;

        // 서비스별 모델 목록
        var serviceModels = new List<(string key, string label, string color, List<string> models)>
        {
            ("ollama", "Ollama",  "#107C10", new()),
            ("vllm",   "vLLM",   "#0078D4", new()),
            ("gemini", "Gemini", "#4285F4", new()),
            ("claude", "Claude", "#8B5CF6", new()),
        };

        // ViewModel RegisteredModels (AI 연결 탭 드롭다운에서 등록된 모델)
        foreach (var rm in _vm.RegisteredModels)
        {
            // A missing service counts as an empty string, and matching against the table keys
            // ignores case.
            var svc = (rm.Service ?? "").ToLowerInvariant();
            var name = !string.IsNullOrEmpty(rm.Alias) ? rm.Alias : rm.EncryptedModelName;
            // For an unknown service, FirstOrDefault returns the default tuple, whose models list
            // is null; that null is what the check below tests, so such models are skipped.
            var entry = serviceModels.FirstOrDefault(s => s.key == svc);
            // Duplicates are kept out with a case-sensitive Contains, so a name registered in both
            // sources appears once, in the order first seen.
            if (entry.models != null && !string.IsNullOrEmpty(name) && !entry.models.Contains(name))
                entry.models.Add(name);
        }

        // 서비스 설정에 저장된 등록 모델 수집
        foreach (var rm in llm.RegisteredModels)
        {
            var svc = (rm.Service ?? "").ToLowerInvariant();
            var name = !string.IsNullOrEmpty(rm.Alias) ? rm.Alias : rm.EncryptedModelName;
            var entry = serviceModels.FirstOrDefault(s => s.key == svc);
            if (entry.models != null && !string.IsNullOrEmpty(name) && !entry.models.Contains(name))
                entry.models.Add(name);
        }

        // 개별 필드에서도 수집
        if (!string.IsNullOrEmpty(llm.OllamaModel) && !serviceModels[0].models.Contains(llm.OllamaModel))
            serviceModels[0].models.Add(llm.OllamaModel);
        // Indices 0 and 1 refer to the first two entries of the table above, so the table's order
        // must not change without updating these lines.
        if (!string.IsNullOrEmpty(llm.VllmModel) && !serviceModels[1].models.Contains(llm.VllmModel))
            serviceModels[1].models.Add(llm.VllmModel);

        // 기본 모델 목록 보강 (등록된 모델이 없을 때를 대비)
        var geminiDefaults = new[] { "gemini-2.5-flash", "gemini-2.5-pro", "gemini-2.0-flash", "gemini-1.5-pro", "gemini-1.5-flash" };
        // The fixed name lists go after any registered names, so registered models are listed
        // first within their service.
        foreach (var m in geminiDefaults)
            if (!serviceModels[2].models.Contains(m)) serviceModels[2].models.Add(m);

        var claudeDefaults = new[] { "claude-sonnet-4-6", "claude-opus-4-6", "claude-haiku-4-5", "claude-sonnet-4-5" };
        foreach (var m in claudeDefaults)
            if (!serviceModels[3].models.Contains(m)) serviceModels[3].models.Add(m);

        foreach (var (svcKey, svcLabel, svcColor, models) in serviceModels)
        {
            // 서비스 헤더
            FallbackModelsPanel.Children.Add(new TextBlock
            {
                Text = svcLabel,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = BrushFromHex(svcColor),
                Margin = new Thickness(0, 8, 0, 4),
            });

            // A service with no names gets a placeholder line and no toggles.
            if (models.Count == 0)
            {
                FallbackModelsPanel.Children.Add(new TextBlock
                {
                    Text = "등록된 모델 없음",
                    FontSize = 11,
                    Foreground = System.Windows.Media.Brushes.Gray,
                    FontStyle = FontStyles.Italic,
                    Margin = new Thickness(8, 2, 0, 4),
                });
                continue;
            }

            foreach (var modelName in models)
            {
                var key = svcKey + ":" + modelName;

                // 행: [모델명 텍스트] [토글]
                var row = new Grid
                {
                    Margin = new Thickness(8, 2, 0, 2),
                };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var nameLabel = new TextBlock
                {
                    Text = modelName,
                    FontSize = 12,
                    FontFamily = new System.Windows.Media.FontFamily("Consolas, Courier New"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = TryFindResource("PrimaryText") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Black,
                };
                Grid.SetColumn(nameLabel, 0);
                row.Children.Add(nameLabel);

                // 캡처 선언
                string captured = key;

                // IsChecked is set in the initializer, before the handlers are attached, so
                // building the panel fires no Checked events and does not modify the list.
                var toggle = new CheckBox
                {
                    IsChecked = currentFallbacks.Contains(key, StringComparer.OrdinalIgnoreCase),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                if (toggleStyle != null) toggle.Style = toggleStyle;

                toggle.Checked += (_, _) =>
                {
                    if (!currentFallbacks.Contains(captured))
                        currentFallbacks.Add(captured);
                    // The text box is rewritten on each change because SaveAdvancedSettings takes
                    // FallbackModels from the box, not from this list.
                    FallbackModelsBox.Text = string.Join("\n", currentFallbacks);
                };
                toggle.Unchecked += (_, _) =>
                {
                    // Removal ignores case, so every entry that differs from the key only in
                    // letter case is removed too.
                    currentFallbacks.RemoveAll(x => x.Equals(captured, StringComparison.OrdinalIgnoreCase));
                    FallbackModelsBox.Text = string.Join("\n", currentFallbacks);
                };
                Grid.SetColumn(toggle, 1);
                row.Children.Add(toggle);

                FallbackModelsPanel.Children.Add(row);
            }
        }
    }

    /// <summary>
    /// Fills the advanced text boxes and card panels from settings; each text box is written before
    /// its panel is built, and a serialization failure leaves "[]" in the MCP box.
    /// </summary>
    private void LoadAdvancedSettings()
    {
        var llm = _vm.Service.Settings.Llm;

        // Fallback 모델
        if (FallbackModelsBox != null)
            FallbackModelsBox.Text = string.Join("\n", llm.FallbackModels);

        // Fallback 카드 UI
        BuildFallbackModelsPanel();

        // MCP 서버 (텍스트 + 카드 UI)
        if (McpServersBox != null)
        {
            try
            {
                var json = System.Text.Json.JsonSerializer.Serialize(llm.McpServers,
                    new System.Text.Json.JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
                McpServersBox.Text = json;
            }
            catch { McpServersBox.Text = "[]"; }
        }
        BuildMcpServerCards();

        // 후크 규칙 UI
        BuildHookCards();
    }

    /// <summary>
    /// Copies the text boxes back into settings. For example, the box text "a:b\n\n  c:d \r"
    /// becomes ["a:b", "c:d"], because empty entries are dropped and Trim also removes stray
    /// carriage returns.
    /// </summary>
    private void SaveAdvancedSettings()
    {
        var llm = _vm.Service.Settings.Llm;

        if (FallbackModelsBox != null)
            llm.FallbackModels = FallbackModelsBox.Text.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

        // A blank box leaves the server list untouched, and so does JSON that fails to parse; the
        // JSON literal "null" turns into an empty list.
        if (McpServersBox != null && !string.IsNullOrWhiteSpace(McpServersBox.Text))
        {
            try
            {
                llm.McpServers = System.Text.Json.JsonSerializer.Deserialize<List<McpServerEntry>>(McpServersBox.Text) ?? new();
            }
            catch { /* 유효하지 않은 JSON — 기존 값 유지 */ }
        }

        // Disabled tools are written only once the tool cards have loaded, which keeps an unfilled
        // set from clearing the saved list.
        if (_toolCardsLoaded)
            llm.DisabledTools = _disabledTools.ToList();
    }
    private void AddSnippet_Click(object sender, RoutedEventArgs e)
    {
        // AddSnippet reports failure by returning false, and the warning then names both reasons:
        // a missing keyword or content, or a duplicate keyword.
        if (!_vm.AddSnippet())
            CustomMessageBox.Show("키워드와 내용은 필수 항목입니다.\n동일한 키워드가 이미 존재하면 추가할 수 없습니다.", "입력 오류",
                MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void DeleteSnippet_Click(object sender, RoutedEventArgs e)
    {
        // The row model comes through the button's Tag; a sender that is not a button, or a Tag of
        // another type, does nothing.
        if (sender is Button btn && btn.Tag is SnippetRowModel row)
            _vm.RemoveSnippet(row);
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        _vm.BrowseTarget();
    }

    private void AddShortcut_Click(object sender, RoutedEventArgs e)
    {
        // Same pattern as snippets: a false return from the view model means missing fields or a
        // duplicate keyword.
        if (!_vm.AddShortcut())
            CustomMessageBox.Show("키워드와 실행 대상은 필수 항목입니다.\n이미 동일한 키워드가 존재하면 추가할 수 없습니다.", "입력 오류",
                MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void DeleteShortcut_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is AppShortcutModel row)
            _vm.RemoveShortcut(row);
    }

    private void AddBatchCommand_Click(object sender, RoutedEventArgs e)
    {
        if (!_vm.AddBatchCommand())
            CustomMessageBox.Show("키워드와 명령어는 필수 항목입니다.\n동일한 키워드가 이미 존재하면 추가할 수 없습니다.", "입력 오류",
                MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void DeleteBatchCommand_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is BatchCommandModel row)
            _vm.RemoveBatchCommand(row);
    }


    private void ResetCommandAliases_Click(object sender, RoutedEventArgs e)
    {
        _vm.ResetSystemCommandAliases();
    }

    private void AddIndexPath_Click(object sender, RoutedEventArgs e)
    {
        // A null box or null text becomes an empty string, and the box is cleared only after a
        // non-blank path was passed to the view model.
        var path = NewIndexPathBox?.Text?.Trim() ?? "";
        if (!string.IsNullOrWhiteSpace(path))
        {
            _vm.AddIndexPath(path);
            if (NewIndexPathBox != null) NewIndexPathBox.Text = "";
        }
    }

    private void BrowseIndexPath_Click(object sender, RoutedEventArgs e)
    {
        _vm.BrowseIndexPath();
    }

    private void ResetCapPrefix_Click(object sender, RoutedEventArgs e)
    {
        _vm.ResetCapPrefix();
    }

    private void ResetCapGlobalHotkey_Click(object sender, RoutedEventArgs e)
    {
        _vm.ResetCapGlobalHotkey();
    }

    private void CapHotkeyRecorder_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Every key is marked handled so that the recorder box never receives typed characters,
        // even for the keys ignored below.
        e.Handled = true;

        // 수식키만 누른 상태는 무시
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey; pressing only
        // modifier keys records nothing and waits for the main key.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
            return;

        // Esc로 녹화 취소
        if (key == Key.Escape) return;

        // 수식키 조합 구성
        var parts = new List<string>();
        // Modifiers are added in a fixed order, so pressing Shift then Ctrl then S still gives
        // "Ctrl+Shift+S".
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))     parts.Add("Alt");
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))   parts.Add("Shift");
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Windows)) parts.Add("Win");

        // 키 이름 정리
        string keyName = key switch
        {
            Key.PrintScreen => "PrintScreen",
            Key.Scroll      => "ScrollLock",
            Key.Pause       => "Pause",
            _               => key.ToString()
        };
        parts.Add(keyName);

        var combo = string.Join("+", parts);

        // HotkeyParser로 유효성 검사
        if (TortaRio.Core.HotkeyParser.TryParse(combo, out _))
        {
            _vm.CapGlobalHotkey = combo;
        }
    }

    // ─── 알림 위치 선택 ──────────────────────────────────────────────────────

    private void ReminderCorner_Click(object sender, RoutedEventArgs e)
    {
        // The corner value is taken from the radio button's string Tag.
        if (sender is System.Windows.Controls.RadioButton rb && rb.Tag is string corner)
            _vm.ReminderCorner = corner;
    }

    private void ReminderPreview_Click(object sender, RoutedEventArgs e)
    {
        // 현재 선택된 코너/표시시간 설정을 임시 적용해 미리보기 팝업 표시
        try
        {
            var svc = _vm.Service;
            // A random quote from the enabled categories fills the sample popup, together with a
            // fixed sample elapsed time.
            var (text, author) = TortaRio.Services.QuoteService.GetRandom(svc.Settings.Reminder.EnabledCategories);
            var elapsed = TimeSpan.FromMinutes(42);

            // 미리보기 전용으로 ReminderSettings 임시 변경
            var reminderSettings = svc.Settings.Reminder;
            // The popup reads corner and display time from the shared reminder settings, so the
            // unsaved view-model values are placed there only while the popup is built and the
            // originals are restored afterwards.
            var originalCorner  = reminderSettings.Corner;
            var originalSeconds = reminderSettings.DisplaySeconds;
            reminderSettings.Corner         = _vm.ReminderCorner;
            reminderSettings.DisplaySeconds = _vm.ReminderDisplaySeconds;

            var popup = new ReminderPopupWindow(text, author, elapsed, svc);
            popup.Show();

            // 원복 (팝업은 이미 위치 계산했으므로 이후 변경에 영향 없음)
            reminderSettings.Corner         = originalCorner;
            reminderSettings.DisplaySeconds = originalSeconds;
        }
        catch (Exception ex) { LogService.Warn("알림 미리보기 실패: " + ex.Message); }
    }

    private void RemoveIndexPath_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string path)
            _vm.RemoveIndexPath(path);
    }

    private void AddExtension_Click(object sender, RoutedEventArgs e)
    {
        // Same flow as index paths: trimmed, blank input ignored, box cleared after adding.
        var ext = NewExtensionBox?.Text?.Trim() ?? "";
        if (!string.IsNullOrWhiteSpace(ext))
        {
            _vm.AddExtension(ext);
            if (NewExtensionBox != null) NewExtensionBox.Text = "";
        }
    }

    private void RemoveExtension_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string ext)
            _vm.RemoveExtension(ext);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The text boxes must be parsed into settings before the view model saves; the other order
        // would persist the advanced values from before this edit.
        SaveAdvancedSettings();
        _vm.Save();
        CustomMessageBox.Show("설정이 저장되었습니다.", "TortaRio", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Closing without a save lets OnClosed run the revert callback.
        Close();
    }

    private void ExportSettings_Click(object sender, RoutedEventArgs e)
    {
        // The suggested file name carries today's date in year-month-day digits.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "설정 내보내기",
            Filter = "TortaRio 설정|*.axsettings",
            FileName = $"TortaRio_Settings_{DateTime.Now:yyyyMMdd}",
            DefaultExt = ".axsettings",
        };
        if (dlg.ShowDialog() == true)
        {
            try
            {
                var settingsPath = TortaRio.Services.SettingsService.SettingsPath;
                // The settings file is copied byte for byte in its stored form; if the file does
                // not exist, nothing is written and no message appears.
                if (System.IO.File.Exists(settingsPath))
                {
                    System.IO.File.Copy(settingsPath, dlg.FileName, overwrite: true);
                    CustomMessageBox.Show($"설정이 내보내졌습니다:\n{dlg.FileName}", "TortaRio",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex) { CustomMessageBox.Show($"내보내기 실패: {ex.Message}", "오류"); }
        }
    }

    private void ImportSettings_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "설정 불러오기",
            Filter = "TortaRio 설정|*.axsettings|모든 파일|*.*",
        };
        if (dlg.ShowDialog() == true)
        {
            // The user has to confirm the overwrite before the file is read at all.
            var result = CustomMessageBox.Show("설정을 불러오면 현재 설정이 덮어씌워집니다.\n계속하시겠습니까?", "TortaRio — 설정 불러오기",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;

            try
            {
                var encrypted = System.IO.File.ReadAllText(dlg.FileName);
                // 포터블 AES-256으로 복호화
                var json = TortaRio.Services.CryptoService.PortableDecrypt(encrypted);
                if (string.IsNullOrEmpty(json))
                {
                    // 평문 JSON인 경우 (레거시 호환)
                    try { if (System.Text.Json.JsonSerializer.Deserialize<TortaRio.Models.AppSettings>(encrypted) != null) json = encrypted; }
                    catch { }
                }
                if (string.IsNullOrEmpty(json))
                {
                    CustomMessageBox.Show("유효하지 않은 설정 파일입니다.", "오류");
                    return;
                }

                // The file is parsed again so that the literal JSON "null" is rejected before
                // anything is written.
                var imported = System.Text.Json.JsonSerializer.Deserialize<TortaRio.Models.AppSettings>(json);
                if (imported == null)
                {
                    CustomMessageBox.Show("설정 파일을 파싱할 수 없습니다.", "오류");
                    return;
                }

                // 포터블 형식(AES-256)으로 저장하여 다른 PC에서도 읽히도록 함
                var reEncrypted = TortaRio.Services.CryptoService.PortableEncrypt(json);
                System.IO.File.WriteAllText(TortaRio.Services.SettingsService.SettingsPath, reEncrypted);
                CustomMessageBox.Show("설정이 불러와졌습니다.\n변경 사항을 적용하려면 앱을 재시작하세요.", "TortaRio",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                Close();
            }
            catch (Exception ex) { CustomMessageBox.Show($"불러오기 실패: {ex.Message}", "오류"); }
        }
    }
    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Closing the window by any path other than a recorded save calls the revert callback
        // before the base close logic runs.
        if (!_saved)
        {
            _revertCallback();
        }
        base.OnClosed(e);
    }
}
