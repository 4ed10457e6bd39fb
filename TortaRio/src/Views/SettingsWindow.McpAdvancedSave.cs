/*
 * Builds and drives the advanced part of a settings window and its small add and remove handlers,
 * all working on the shared settings object reached through _vm.Service.Settings and on view-model
 * methods. LoadAdvancedSettings fills the fallback-model text box and the server JSON box from the
 * settings, then rebuilds the card panels. Card buttons and checkboxes edit the lists at once, and
 * the checkboxes mirror fallback choices back into the text box. On save, SaveAdvancedSettings
 * must run before _vm.Save, so that the text boxes are parsed back into the settings model before
 * it is written. Export copies the settings file as it is on disk, while import decrypts the file
 * or accepts plain JSON, checks that it parses, re-encrypts it and overwrites the settings file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using System.IO;
using TortaRio.Core;
using TortaRio.Services;
using TortaRio.Models;
using TortaRio.ViewModels;
using TortaRio.Handlers;
using TortaRio.Themes;

namespace TortaRio.Views;

public partial class SettingsWindow : Window
{
    // ─── MCP 서버 카드 UI ────────────────────────────────────────────────────

    /// <summary>McpServers 리스트를 카드 형태로 렌더링합니다.</summary>
    private void BuildMcpServerCards()
    {
        // Returns quietly when the panel does not exist, and clears it so that every call rebuilds
        // the whole list instead of appending duplicate cards.
        if (McpServerListPanel == null) return;
        McpServerListPanel.Children.Clear();

        // The click handlers below change this list, reached through the settings object, and then
        // rebuild the panel from it.
        var servers = _vm.Service.Settings.Llm.McpServers;

        // Theme brushes fall back to fixed colors when a resource key is missing, so the text
        // stays visible without a theme; the card's own background and border have no fallback and
        // may be null.
        var primaryBrush = TryFindResource("PrimaryText") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Black;
        var secondaryBrush = TryFindResource("SecondaryText") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;
        var accentBrush = TryFindResource("AccentColor") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Blue;

        for (int i = 0; i < servers.Count; i++)
        {
            var server = servers[i];
            // A C# for-loop shares one variable across iterations, so each card copies its index
            // here; without the copy every button closure would see the final value of i, which is
            // servers.Count.
            int idx = i;

            var card = new Border
            {
                Background = TryFindResource("ItemBackground") as System.Windows.Media.Brush,
                CornerRadius = new System.Windows.CornerRadius(10),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 4, 0, 0),
                BorderBrush = TryFindResource("BorderColor") as System.Windows.Media.Brush,
                BorderThickness = new Thickness(1),
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });

            // ── 좌측: 서버 정보 ──
            var infoPanel = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };

            // 서버 이름
            infoPanel.Children.Add(new TextBlock
            {
                Text = server.Name,
                FontSize = 13.5,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = primaryBrush,
            });

            // 상태 뱃지 + 명령어 + 인자 미리보기
            var cmdPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, 3, 0, 0),
            };
            // Badge color and label follow Enabled; a disabled server gets a gray badge whatever
            // the theme.
            cmdPanel.Children.Add(new Border
            {
                Background = server.Enabled ? accentBrush : System.Windows.Media.Brushes.Gray,
                CornerRadius = new System.Windows.CornerRadius(4),
                Padding = new Thickness(6, 1, 6, 1),
                Margin = new Thickness(0, 0, 8, 0),
                Opacity = 0.8,
                Child = new TextBlock
                {
                    Text = server.Enabled ? "활성" : "비활성",
                    FontSize = 10,
                    Foreground = System.Windows.Media.Brushes.White,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                },
            });
            // Command and arguments are joined with spaces, e.g. Command "cmd" with Args ["a","b"]
            // shows "cmd a b", cut off with an ellipsis beyond 300 pixels.
            var argsPreview = string.Join(" ", server.Args);
            cmdPanel.Children.Add(new TextBlock
            {
                Text = $"{server.Command} {argsPreview}",
                FontSize = 11,
                Foreground = secondaryBrush,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                MaxWidth = 300,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            infoPanel.Children.Add(cmdPanel);
            Grid.SetColumn(infoPanel, 0);
            grid.Children.Add(infoPanel);

            // ── 우측: 액션 버튼 ──
            var actionPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };

            // 토글 (활성화/비활성화)
            var toggleBtn = new Button
            {
                Content = server.Enabled ? "\uE73E" : "\uE711",  // 체크/X
                FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                ToolTip = server.Enabled ? "비활성화" : "활성화",
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                FontSize = 12,
                Foreground = server.Enabled ? accentBrush : System.Windows.Media.Brushes.Gray,
                Padding = new Thickness(6, 4, 6, 4),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            toggleBtn.Click += (_, _) =>
            {
                // Flips the flag in the settings list and rebuilds all cards, because badge, icon,
                // tooltip and color are fixed when a card is built.
                servers[idx].Enabled = !servers[idx].Enabled;
                SyncMcpServersBox();
                BuildMcpServerCards();
            };
            actionPanel.Children.Add(toggleBtn);

            // 삭제 버튼
            var removeBtn = new Button
            {
                Content = "\uE74D",
                FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                ToolTip = "삭제",
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                FontSize = 12,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xDD, 0x44, 0x44)),
                Padding = new Thickness(6, 4, 6, 4),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            removeBtn.Click += (_, _) =>
            {
                // After RemoveAt the later entries shift down one place, so a full rebuild is
                // needed to give every remaining card a fresh index; keeping the old cards would
                // leave their captured idx pointing at the wrong server or past the end.
                servers.RemoveAt(idx);
                SyncMcpServersBox();
                BuildMcpServerCards();
            };
            actionPanel.Children.Add(removeBtn);

            Grid.SetColumn(actionPanel, 1);
            grid.Children.Add(actionPanel);

            card.Child = grid;
            McpServerListPanel.Children.Add(card);
        }
    }

    /// <summary>Rewrites the server JSON box from the current server list.</summary>
    private void SyncMcpServersBox()
    {
        if (McpServersBox is not null)
        {
            try
            {
                // Serializes the server list as indented JSON; the relaxed encoder leaves
                // non-ASCII text such as Korean names unescaped, so the box stays readable. If
                // serialization throws, the box shows an empty array instead.
                var json = System.Text.Json.JsonSerializer.Serialize(
                    _vm.Service.Settings.Llm.McpServers,
                    new System.Text.Json.JsonSerializerOptions
                    {
                        WriteIndented = true,
                        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                    });
                McpServersBox.Text = json;
            }
            catch
            {
                McpServersBox.Text = "[]";
            }
        }
    }

    /// <summary>
    /// Opens the audit folder in Explorer; any failure to start the process is swallowed, and the
    /// button then does nothing visible.
    /// </summary>
    private void BtnOpenAuditLog_Click(object sender, RoutedEventArgs e)
    {
        // 폴더를 탐색기에서 직접 엽니다 — 사용자가 파일명을 몰라도 접근 가능
        try { System.Diagnostics.Process.Start("explorer.exe", AuditLogService.GetAuditFolder()); }
        catch { }
    }

    /// <summary>폴백 모델 GUI 카드 패널 — 등록된 모델 목록 표시</summary>
    private void BuildFallbackModelsPanel()
    {
        // Like the server cards, the panel is cleared and rebuilt on every call.
        if (FallbackModelsPanel is null) return;
        FallbackModelsPanel.Children.Clear();

        var llm = _vm.Service.Settings.Llm;
        var fallbacks = llm.FallbackModels;

        // 기존 등록 모델에서 서비스별 목록 구성
        var toggleStyle = TryFindResource("ToggleSwitch") as System.Windows.Style;
        // Four fixed groups in this order; the code below reaches them by position 0 to 3, so
        // reordering this array changes which list the configured models and suggestions land in.
        var serviceGroups = new (string key, string label, string colorHex, List<string> models)[]
        {
            ("ollama", "Ollama", "#107C10", new()),
            ("vllm", "vLLM", "#0078D4", new()),
            ("gemini", "Gemini", "#4285F4", new()),
            ("claude", "Claude", "#8B5CF6", new()),
        };

        // VM의 등록 모델 + 기본 모델을 서비스별로 분류
        foreach (var rm in _vm.RegisteredModels)
        {
            // The service name is lowercased so "Ollama" matches key "ollama", and a null service
            // becomes empty and matches nothing. The display name is the alias when set, otherwise
            // EncryptedModelName as stored.
            var svc = (rm.Service ?? "").ToLowerInvariant();
            var name = !string.IsNullOrEmpty(rm.Alias) ? rm.Alias : rm.EncryptedModelName;
            // With no matching key, FirstOrDefault returns the default tuple, whose models is
            // null, so models of unknown services are skipped; empty names and exact duplicates
            // are skipped too.
            var group = serviceGroups.FirstOrDefault(g => g.key == svc);
            if (group.models != null && !string.IsNullOrEmpty(name) && !group.models.Contains(name))
                group.models.Add(name);
        }

        // 기본 모델 추가
        foreach (var rm in llm.RegisteredModels)
        {
            // The same sorting is applied to the models held in the settings object, so a model
            // known to both sources appears once.
            var svc = (rm.Service ?? "").ToLowerInvariant();
            var name = !string.IsNullOrEmpty(rm.Alias) ? rm.Alias : rm.EncryptedModelName;
            var group = serviceGroups.FirstOrDefault(g => g.key == svc);
            if (group.models != null && !string.IsNullOrEmpty(name) && !group.models.Contains(name))
                group.models.Add(name);
        }
        // The configured models of the first two groups are added if they are not already listed,
        // so they can be picked even when they are not registered.
        if (!string.IsNullOrEmpty(llm.OllamaModel) && !serviceGroups[0].models.Contains(llm.OllamaModel))
            serviceGroups[0].models.Add(llm.OllamaModel);
        if (!string.IsNullOrEmpty(llm.VllmModel) && !serviceGroups[1].models.Contains(llm.VllmModel))
            serviceGroups[1].models.Add(llm.VllmModel);

        // 알려진 모델 기본 제시
        foreach (var gm in new[] { "gemini-2.5-flash", "gemini-2.5-pro", "gemini-2.0-flash", "gemini-1.5-pro", "gemini-1.5-flash" })
            if (!serviceGroups[2].models.Contains(gm)) serviceGroups[2].models.Add(gm);
        // Built-in names are appended to the third and fourth groups after the registered ones, so
        // registered names come first and names already present are skipped.
        foreach (var cm in new[] { "claude-sonnet-4-6", "claude-opus-4-6", "claude-haiku-4-5", "claude-sonnet-4-5" })
            if (!serviceGroups[3].models.Contains(cm)) serviceGroups[3].models.Add(cm);

        // 서비스별 카드 생성
        foreach (var (key, label, hex, models) in serviceGroups)
        {
            // 서비스 헤더
            FallbackModelsPanel.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 11,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = BrushFromHex(hex),
                Margin = new Thickness(0, 8, 0, 4),
            });

            // A group with no models still gets its header, plus a gray italic placeholder, and
            // then the loop moves on.
            if (models.Count == 0)
            {
                FallbackModelsPanel.Children.Add(new TextBlock
                {
                    Text = "등록된 모델 없음",
                    FontSize = 11,
                    Foreground = System.Windows.Media.Brushes.Gray,
                    FontStyle = System.Windows.FontStyles.Italic,
                    Margin = new Thickness(8, 2, 0, 4),
                });
                continue;
            }

            foreach (var modelName in models)
            {
                // Stored entries use the form "key:model", e.g. key "vllm" and model "m1" give
                // "vllm:m1"; the row label shows only the model part.
                var fullName = $"{key}:{modelName}";

                var row = new Grid();
                row.Margin = new Thickness(8, 2, 0, 2);
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });

                var nameText = new System.Windows.Controls.TextBlock
                {
                    Text = modelName,
                    FontSize = 12,
                    FontFamily = new System.Windows.Media.FontFamily("Consolas, Courier New"),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Foreground = TryFindResource("PrimaryText") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Black,
                };
                Grid.SetColumn(nameText, 0);
                row.Children.Add(nameText);

                // The initial state is matched ignoring case, so a stored "VLLM:m1" still shows as
                // checked.
                var cb = new System.Windows.Controls.CheckBox
                {
                    IsChecked = fallbacks.Contains(fullName, StringComparer.OrdinalIgnoreCase),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                };
                if (toggleStyle is not null)
                    cb.Style = toggleStyle;

                // Handlers are attached after IsChecked is set in the initializer, so building the
                // panel does not fire them. Checking adds the entry unless an exact,
                // case-sensitive match exists; unchecking removes every entry equal to it ignoring
                // case. Both rewrite FallbackModelsBox one entry per line, and
                // SaveAdvancedSettings later parses that box.
                cb.Checked += (_, _) =>
                {
                    if (!fallbacks.Contains(fullName))
                        fallbacks.Add(fullName);
                    FallbackModelsBox.Text = string.Join("\n", fallbacks);
                };
                cb.Unchecked += (_, _) =>
                {
                    fallbacks.RemoveAll(x => x.Equals(fullName, StringComparison.OrdinalIgnoreCase));
                    FallbackModelsBox.Text = string.Join("\n", fallbacks);
                };
                Grid.SetColumn(cb, 1);
                row.Children.Add(cb);

                FallbackModelsPanel.Children.Add(row);
            }
        }
    }

    /// <summary>고급 설정 탭 데이터 로드</summary>
    private void LoadAdvancedSettings()
    {
        // The text box is filled before the card panel is built, since the panel's checkbox
        // handlers rewrite that box from the list.
        var llm = _vm.Service.Settings.Llm;
        if (FallbackModelsBox is not null)
            FallbackModelsBox.Text = string.Join("\n", llm.FallbackModels);

        // GUI 카드 패널 빌드
        BuildFallbackModelsPanel();

        SyncMcpServersBox();

        // GUI 카드 UI 빌드
        BuildMcpServerCards();

        // Hook 패널 로드
        BuildHookCards();
    }

    /// <summary>고급 설정을 UI에서 모델로 반영</summary>
    private void SaveAdvancedSettings()
    {
        // Reads the UI back into the settings object; Save_Click calls it just before _vm.Save.
        var llm = _vm.Service.Settings.Llm;

        if (FallbackModelsBox is not null)
        {
            // Splits on newline, then trims and drops blanks, which also strips a trailing
            // carriage return: "a\r\n\r\nb" splits into "a\r", "\r" and "b", trims to "a", "" and
            // "b", and ends as ["a", "b"].
            llm.FallbackModels = FallbackModelsBox.Text
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .ToList();
        }

        // A blank box leaves the server list unchanged; JSON null replaces it with an empty list,
        // and invalid JSON keeps the current one.
        if (McpServersBox is not null && !string.IsNullOrWhiteSpace(McpServersBox.Text))
        {
            try
            {
                var parsed = System.Text.Json.JsonSerializer.Deserialize<List<McpServerEntry>>(McpServersBox.Text);
                llm.McpServers = parsed ?? new();
            }
            catch { /* 파싱 실패 시 기존 유지 */ }
        }

        // 도구 비활성화 목록 저장
        if (_toolCardsLoaded)
            llm.DisabledTools = _disabledTools.ToList();
    }

    private void AddSnippet_Click(object sender, RoutedEventArgs e)
    {
        // The view model signals a rejected entry by returning false, which shows this warning;
        // nothing is cleared here.
        if (!_vm.AddSnippet())
        {
            CustomMessageBox.Show("키워드와 내용은 필수 항목입니다.\n동일한 키워드가 이미 존재하면 추가할 수 없습니다.",
                "입력 오류", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void DeleteSnippet_Click(object sender, RoutedEventArgs e)
    {
        // The row to delete comes from the button's Tag; a missing or differently typed Tag is
        // ignored. The same pattern is used for shortcuts, batch commands, index paths and
        // extensions.
        if (sender is Button btn && btn.Tag is SnippetRowModel row)
            _vm.RemoveSnippet(row);
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        _vm.BrowseTarget();
    }

    private void AddShortcut_Click(object sender, RoutedEventArgs e)
    {
        if (!_vm.AddShortcut())
        {
            CustomMessageBox.Show("키워드와 실행 대상은 필수 항목입니다.\n이미 동일한 키워드가 존재하면 추가할 수 없습니다.",
                "입력 오류", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void DeleteShortcut_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is AppShortcutModel row)
            _vm.RemoveShortcut(row);
    }

    private void AddBatchCommand_Click(object sender, RoutedEventArgs e)
    {
        if (!_vm.AddBatchCommand())
        {
            CustomMessageBox.Show("키워드와 명령어는 필수 항목입니다.\n동일한 키워드가 이미 존재하면 추가할 수 없습니다.",
                "입력 오류", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void DeleteBatchCommand_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is BatchCommandModel row)
            _vm.RemoveBatchCommand(row);
    }

    // ── 시스템 명령어 별칭 핸들러 ───────────────────────────────────────────

    /// <summary>시스템 명령어 별칭 목록의 초기화 버튼 핸들러.</summary>
    private void ResetCommandAliases_Click(object sender, RoutedEventArgs e)
    {
        _vm.ResetSystemCommandAliases();
    }

    // ── 캡쳐 핸들러 ──────────────────────────────────────────────────────────
    private void AddIndexPath_Click(object sender, RoutedEventArgs e)
    {
        // Null-conditional reads cope with a missing box. The text is trimmed, blank input is
        // ignored, and the box is cleared only after the path has been passed to AddIndexPath.
        var path = NewIndexPathBox?.Text?.Trim();
        if (!string.IsNullOrWhiteSpace(path))
        {
            _vm.AddIndexPath(path);
            if (NewIndexPathBox != null) NewIndexPathBox.Text = "";
        }
    }

    private void BrowseIndexPath_Click(object sender, RoutedEventArgs e) => _vm.BrowseIndexPath();
    private void ResetCapPrefix_Click(object sender, RoutedEventArgs e) => _vm.ResetCapPrefix();
    private void ResetCapGlobalHotkey_Click(object sender, RoutedEventArgs e) => _vm.ResetCapGlobalHotkey();

    private void CapHotkeyRecorder_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Every key is marked handled, so the keystroke never reaches the recorder as typed text.
        e.Handled = true;
        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so Alt
        // combinations are read by the key actually pressed.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Modifier 키만 단독 입력 → 조합 대기 (무시)
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin) return;
        // Escape 키: 조합에 포함하지 않음
        if (key == Key.Escape) return;

        // Modifier + 일반 키 조합 구성
        var parts = new System.Collections.Generic.List<string>();
        // Modifiers are added in a fixed order, so the same combo string results whether Ctrl or
        // Shift was pressed first.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Windows)) parts.Add("Win");

        // 특수 키 매핑
        string keyName = key switch
        {
            Key.PrintScreen => "PrintScreen",
            Key.Scroll => "ScrollLock",
            Key.Pause => "Pause",
            _ => key.ToString(),
        };
        // PrintScreen, Scroll and Pause get fixed names (Scroll becomes ScrollLock), and other
        // keys use their enum name. Holding Ctrl and Shift and pressing S gives "Ctrl+Shift+S",
        // and a bare F9 gives "F9". The combo is stored only when HotkeyParser accepts it;
        // otherwise the previous hotkey stays.
        parts.Add(keyName);
        var combo = string.Join("+", parts);
        if (HotkeyParser.TryParse(combo, out _))
            _vm.CapGlobalHotkey = combo;
    }

    private void ReminderCorner_Click(object sender, RoutedEventArgs e)
    {
        // The corner value is the string held in the radio button's Tag.
        if (sender is System.Windows.Controls.RadioButton rb && rb.Tag is string tag)
            _vm.ReminderCorner = tag;
    }

    private void ReminderPreview_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var svc = _vm.Service;
            // A random quote from the enabled categories is shown with a fixed sample elapsed
            // time.
            var (text, author) = Services.QuoteService.GetRandom(svc.Settings.Reminder.EnabledCategories);
            var elapsed = TimeSpan.FromMinutes(42);
            var rs = svc.Settings.Reminder;
            // 미리보기용 임시 적용
            var originalCorner = rs.Corner;
            var originalDisplaySeconds = rs.DisplaySeconds;
            // The window's unsaved corner and display time are written into the shared reminder
            // settings only around constructing and showing the popup, and the old values are put
            // back right after.
            rs.Corner = _vm.ReminderCorner;
            rs.DisplaySeconds = _vm.ReminderDisplaySeconds;
            var popup = new Views.ReminderPopupWindow(text, author, elapsed, svc);
            popup.Show();
            // 원복
            rs.Corner = originalCorner;
            rs.DisplaySeconds = originalDisplaySeconds;
        }
        catch (Exception ex) { Services.LogService.Warn("알림 미리보기 실패: " + ex.Message); }
    }

    private void RemoveIndexPath_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string path)
            _vm.RemoveIndexPath(path);
    }

    private void AddExtension_Click(object sender, RoutedEventArgs e)
    {
        var ext = NewExtensionBox?.Text?.Trim();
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
        // Order matters here: the advanced-tab text boxes are parsed into the settings first, and
        // then _vm.Save writes them out.
        SaveAdvancedSettings();
        _vm.Save();
        CustomMessageBox.Show("설정이 저장되었습니다.", "TortaRio", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Closes without saving; changes the card buttons already made directly to the settings
        // lists are not undone here.
        Close();
    }

    private void ExportSettings_Click(object sender, RoutedEventArgs e)
    {
        // The default file name carries the current date as yyyyMMdd and the .axsettings
        // extension.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "설정 내보내기",
            Filter = "TortaRio 설정|*.axsettings",
            FileName = $"TortaRio_Settings_{DateTime.Now:yyyyMMdd}",
            DefaultExt = ".axsettings",
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            var src = Services.SettingsService.SettingsPath;
            if (File.Exists(src))
            {
                // Copies the settings file byte for byte, so the export has the same form as the
                // file on disk; if that file does not exist, nothing is written and no message
                // appears.
                File.Copy(src, dlg.FileName, overwrite: true);
                CustomMessageBox.Show($"설정이 내보내졌습니다:\n{dlg.FileName}", "TortaRio", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            CustomMessageBox.Show($"내보내기 실패: {ex.Message}", "오류");
        }
    }

    private void ImportSettings_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "설정 불러오기",
            Filter = "TortaRio 설정|*.axsettings|모든 파일|*.*",
        };
        if (dlg.ShowDialog() != true) return;

        var confirm = CustomMessageBox.Show(
            "설정을 불러오면 현재 설정이 덮어씌워집니다.\n계속하시겠습니까?",
            "TortaRio — 설정 불러오기", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        try
        {
            var raw = File.ReadAllText(dlg.FileName);
            // An empty result from PortableDecrypt leads to a second try, which accepts the raw
            // text when it deserializes to an AppSettings.
            var json = Services.CryptoService.PortableDecrypt(raw);
            if (string.IsNullOrEmpty(json))
            {
                // 평문일 수도 있으니 시도
                try { if (System.Text.Json.JsonSerializer.Deserialize<AppSettings>(raw) is not null) json = raw; }
                catch { /* not plain */ }
            }
            if (string.IsNullOrEmpty(json))
            { CustomMessageBox.Show("유효하지 않은 설정 파일입니다.", "오류"); return; }

            // 확인 & 적용
            var imported = System.Text.Json.JsonSerializer.Deserialize<AppSettings>(json);
            // Parsing again confirms that the chosen JSON yields settings before anything is
            // overwritten.
            if (imported is null) { CustomMessageBox.Show("설정 파일을 파싱할 수 없습니다.", "오류"); return; }

            // 현재 설정 경로에 쓰기
            var encrypted = Services.CryptoService.PortableEncrypt(json);
            // The JSON is encrypted again and written over the current settings file. The window
            // then closes without Save, and the message asks for a restart to apply the imported
            // settings.
            File.WriteAllText(Services.SettingsService.SettingsPath, encrypted);
            CustomMessageBox.Show("설정이 불러와졌습니다.\n변경 사항을 적용하려면 앱을 재시작하세요.", "TortaRio", MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
        }
        catch (Exception ex)
        {
            CustomMessageBox.Show($"불러오기 실패: {ex.Message}", "오류");
        }
    }

    /// <summary>
    /// Adds nothing beyond the base behavior.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
    }
}
