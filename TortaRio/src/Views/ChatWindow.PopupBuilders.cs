/*
 * Builds the contents of three popup menus for the chat window: the LLM service and model picker,
 * the right-click menu of a preview tab, and the context menu of a file tree entry. Each method
 * fetches theme brushes through GetChatBrush and defines local helpers that create hoverable
 * Border rows with click handlers. The rows go into a StackPanel, which is wrapped in a rounded
 * Border and assigned as the popup's Child. The model picker edits the shared settings object: a
 * service choice changes it in memory and rebuilds the lists, a model choice saves it, and closing
 * without a model choice puts the previous service and model back. The other two menus run shell,
 * clipboard or file actions on a given path and then refresh the preview tabs or the file tree.
 */
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.Themes;
using TortaRio.Handlers;

namespace TortaRio.Views;

public partial class ChatWindow : Window
{
    /// <summary>
    /// Fills _modelPopup with a service list above a model list, or returns before building
    /// anything when _modelPopup is null. Each call creates fresh controls and fresh local state,
    /// so the checks reflect the settings at the moment of the call.
    /// </summary>
    private void BuildModelPopup()
    {
        // 테마 기반 색상 (Dark/Light 양쪽 대응)
        var popupBg = GetChatBrush("PopupBackground", "#F5F6FA");
        var hoverBg = GetChatBrush("ChatInputBackground", "#E8E9EF");
        var primaryText = GetChatBrush("PrimaryText", "#2E2E38");
        var secondaryText = GetChatBrush("SecondaryText", "#8E8EA0");
        var borderBrush = GetChatBrush("InputBorder", "#D0D0D8");
        var accentBrush = GetChatBrush("AccentColor", "#4B5EFC");
        var llm = _settings.Settings.Llm;

        // Reads the Windows personalization key. A SystemUsesLightTheme value of 0 selects the
        // lighter of the two check colors; a missing key or value falls to the other one. The
        // using disposes the key when the method returns.
        using var personalizeKey = Microsoft.Win32.Registry.CurrentUser
            .OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
        var checkColor = new SolidColorBrush(personalizeKey
            ?.GetValue("SystemUsesLightTheme") is int v && v == 0
                ? Color.FromRgb(0x6C, 0x7C, 0xFF)
                : Color.FromRgb(0x4B, 0x5E, 0xFC));

        var popup = _modelPopup;
        if (popup is null) return;

        // ── 변경 전 상태 (팝업 닫힘 시 복원용) ──
        var originalService = llm.Service;
        // These are the service and model from before any change. The Closed handler writes them
        // back unless a model click has set modelConfirmed.
        var originalModel = llm.Model;
        var modelConfirmed = false;

        // Each tuple holds a stored value and display text. The stored values are lowercase so
        // they can match the lowercased current service in BuildServiceSection.
        var services = new (string, string)[]
        {
            ("ollama", "Ollama"),
            ("vllm", "vLLM"),
            ("gemini", "Gemini"),
            ("claude", "Claude"),
        };

        var panel = new StackPanel { Width = 260 };
        var modelSection = new StackPanel();

        // ── 항목 생성 헬퍼 (체크마크 + 호버 + 클릭 애니메이션) ──
        Border MakeItem(string text, bool isChecked, Action onClick, bool closeOnClick = true)
        {
            // Each row starts with a transparent Background, which is swapped to hoverBg only
            // while the pointer is over it. Every row shares the popup variable captured above.
            var item = new Border
            {
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 7, 10, 7),
                Margin = new Thickness(0, 1, 0, 1),
                Cursor = Cursors.Hand,
            };

            // 2열 Grid (텍스트 + 체크마크)
            var itemInnerGrid = new Grid();
            // The text sits in a star column and the check in a fixed 20-pixel column, so labels
            // line up whether or not their row is checked.
            itemInnerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            itemInnerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            var itemTextBlock = new TextBlock
            {
                Text = text, FontSize = 13, Foreground = primaryText,
                VerticalAlignment = VerticalAlignment.Center,
            };
            System.Windows.Controls.Grid.SetColumn(itemTextBlock, 0);
            itemInnerGrid.Children.Add(itemTextBlock);
            // 체크마크를 두 번째 열에 별도 배치
            if (isChecked)
            {
                // The check is a three-point stroked path on a 14x14 canvas, drawn with round caps
                // and joins in the theme-dependent checkColor.
                var cvCheck = new System.Windows.Controls.Canvas { Width = 14, Height = 14, VerticalAlignment = System.Windows.VerticalAlignment.Center };
                cvCheck.Children.Add(new System.Windows.Shapes.Path
                {
                    Data = System.Windows.Media.Geometry.Parse("M 2 7 L 5.5 10.5 L 12 4"),
                    Stroke = checkColor,
                    StrokeThickness = 2.0,
                    StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                    StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                    StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                });
                System.Windows.Controls.Grid.SetColumn(cvCheck, 1);
                itemInnerGrid.Children.Add(cvCheck);
            }
            item.Child = itemInnerGrid;

            // ScaleTransform for press animation
            item.RenderTransformOrigin = new Point(0.5, 0.5);
            // Scaling around the center (origin 0.5, 0.5) keeps the row in place while the hover
            // animation enlarges it, instead of letting it grow toward one corner.
            item.RenderTransform = new ScaleTransform(1, 1);

            item.MouseEnter += (s, _) => {
                if (s is Border b) b.Background = hoverBg;
                // 미세한 scale up on hover
                if (item.RenderTransform is ScaleTransform st)
                {
                    // Hover grows the row to 102% on both axes over 120 ms. MouseLeave starts new
                    // animations back to 1.0 over 150 ms, which replace whichever animation is
                    // running.
                    st.BeginAnimation(ScaleTransform.ScaleXProperty,
                        new System.Windows.Media.Animation.DoubleAnimation(1.02, TimeSpan.FromMilliseconds(120)));
                    st.BeginAnimation(ScaleTransform.ScaleYProperty,
                        new System.Windows.Media.Animation.DoubleAnimation(1.02, TimeSpan.FromMilliseconds(120)));
                }
            };
            item.MouseLeave += (s, _) => {
                if (s is Border b) b.Background = Brushes.Transparent;
                if (item.RenderTransform is ScaleTransform st)
                {
                    st.BeginAnimation(ScaleTransform.ScaleXProperty,
                        new System.Windows.Media.Animation.DoubleAnimation(1.0, TimeSpan.FromMilliseconds(150)));
                    st.BeginAnimation(ScaleTransform.ScaleYProperty,
                        new System.Windows.Media.Animation.DoubleAnimation(1.0, TimeSpan.FromMilliseconds(150)));
                }
            };
            // onClick runs before the popup is closed. That order lets a model click set
            // modelConfirmed before Closed fires, so the revert is skipped.
            item.MouseLeftButtonUp += (_, __) => {
                onClick();
                if (closeOnClick) popup.IsOpen = false;
            };
            return item;
        }

        // This is a faint 1-pixel line, inset 8 pixels on each side, that separates the service
        // rows from the model rows.
        Border MakeDivider() => new()
        {
            Height = 1, Background = borderBrush, Opacity = 0.3,
            Margin = new Thickness(8, 4, 8, 4),
        };

        // ── 모델 섹션 함수 ──
        void BuildModelSection(string service)
        {
            // Clears and refills the model list for a service key. A key other than the four
            // listed leaves only the header.
            modelSection.Children.Clear();
            modelSection.Children.Add(new TextBlock
            {
                Text = "모델", FontSize = 11, Foreground = secondaryText,
                Margin = new Thickness(10, 4, 0, 4), FontWeight = FontWeights.SemiBold,
            });

            // Local services list only the registered models whose Service equals the key exactly.
            // Each row shows its Alias and stores its EncryptedModelName as the selected model.
            if (service is "ollama" or "vllm")
            {
                var serviceModels = llm.RegisteredModels.Where(rm => rm.Service == service).ToList();
                // With no matching registrations, an italic hint replaces the rows, so the section
                // never appears empty.
                if (serviceModels.Count == 0)
                {
                    modelSection.Children.Add(new TextBlock
                    {
                        Text = "등록된 모델 없음 — 설정에서 추가",
                        FontSize = 11.5, Foreground = secondaryText,
                        FontStyle = FontStyles.Italic, Margin = new Thickness(10, 4, 10, 4),
                    });
                }
                else
                {
                    foreach (var rm in serviceModels)
                    {
                        string capturedEnc = rm.EncryptedModelName;
                        // A row is checked when the current Model equals the stored name. Picking
                        // it saves the settings, including any service change made earlier while
                        // this popup was open, and marks the choice as confirmed.
                        modelSection.Children.Add(MakeItem(rm.Alias, llm.Model == rm.EncryptedModelName,
                            () => {
                                _settings.Settings.Llm.Model = capturedEnc;
                                _settings.Save();
                                modelConfirmed = true;
                                UpdateModelLabel();
                            }));
                    }
                }
            }
            else if (service == "gemini")
            {
                // Gemini and Claude use the fixed GeminiModels and ClaudeModels lists of (id,
                // display) pairs. The id is the value stored and compared.
                foreach (var (id, display) in GeminiModels)
                {
                    string capturedId = id;
                    modelSection.Children.Add(MakeItem(display, llm.Model == id,
                        () => {
                            _settings.Settings.Llm.Model = capturedId;
                            _settings.Save();
                            modelConfirmed = true;
                            UpdateModelLabel();
                        }));
                }
            }
            else if (service == "claude")
            {
                foreach (var (id, display) in ClaudeModels)
                {
                    string capturedId = id;
                    modelSection.Children.Add(MakeItem(display, llm.Model == id,
                        () => {
                            _settings.Settings.Llm.Model = capturedId;
                            _settings.Save();
                            modelConfirmed = true;
                            UpdateModelLabel();
                        }));
                }
            }
        }

        // ── 서비스 섹션 ──
        var serviceItems = new StackPanel();

        // Redraws the service rows, placing the check on the row whose value equals the lowercased
        // current service.
        void BuildServiceSection()
        {
            serviceItems.Children.Clear();
            var currentSvc = llm.Service.ToLowerInvariant();
            foreach (var (svcValue, svcDisplay) in services)
            {
                string capturedSvc = svcValue;
                // A service click changes Settings.Llm.Service without saving and keeps the popup
                // open. It then rebuilds both sections so the check and the model list follow.
                // Example: with ollama active, clicking Gemini shows the Gemini models; closing
                // without picking one restores ollama and its old model.
                serviceItems.Children.Add(MakeItem(svcDisplay, currentSvc == svcValue,
                    () => {
                        _settings.Settings.Llm.Service = capturedSvc;
                        UpdateModelLabel();
                        BuildServiceSection();   // 서비스 체크 갱신
                        BuildModelSection(capturedSvc);
                    }, closeOnClick: false));   // 서비스는 닫지 않음
            }
        }

        // ── 초기 빌드 ──
        BuildServiceSection();
        // The first model list uses the lowercased service, the same key form the service rows
        // pass.
        BuildModelSection(llm.Service.ToLowerInvariant());

        // The popup reads from top to bottom: services, divider, models. The two section panels
        // stay in place while their children are rebuilt.
        panel.Children.Add(serviceItems);
        panel.Children.Add(MakeDivider());
        panel.Children.Add(modelSection);

        // ── 팝업 닫힘 시 미확정 변경 복원 ──
        popup.Closed += (_, _) =>
        {
            // Only an unconfirmed opening is rolled back. Service changes were never saved, so
            // restoring the in-memory values is enough, and the label is refreshed to match.
            if (!modelConfirmed)
            {
                _settings.Settings.Llm.Service = originalService;
                _settings.Settings.Llm.Model = originalModel;
                UpdateModelLabel();
            }
        };

        // The outer Border supplies the themed background, a 1-pixel border, 9-pixel rounded
        // corners and 4 pixels of padding around the rows.
        popup.Child = new Border
        {
            Background      = popupBg,
            BorderBrush     = borderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(9),
            Padding         = new Thickness(4),
            Child = panel,
        };
    }
    /// <summary>
    /// Fills _previewTabPopup with actions for the preview tab of filePath: open it in the shell,
    /// reveal it in Explorer, open a preview window, copy the path, and close tabs.
    /// </summary>
    private void BuildPreviewTabPopup(string filePath, bool isImage, string ext)
    {
        // ── 테마 기반 색상 (Dark/Light 양쪽 대응) ────────────────────────
        var popupBg      = GetChatBrush("PopupBackground", "#F5F6FA");
        var hoverBg      = GetChatBrush("ChatInputBackground", "#E8E9EF");
        var borderBrush  = GetChatBrush("InputBorder", "#D0D0D8");
        var primaryText  = GetChatBrush("PrimaryText", "#2E2E38");
        var secondaryText= GetChatBrush("SecondaryText", "#8E8EA0");

        var stack = new StackPanel { Width = 168 };

        // 항목 생성 헬퍼
        void MakeItem(string icon, string? iconColor, string label, Action action)
        {
            // MakeItem here adds each row straight into stack, so rows appear in the order the
            // calls below are made.
            var item = new Border
            {
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 7, 16, 7),
                Cursor = Cursors.Hand,
            };
            // 호버
            item.MouseEnter += (s, _) => { if (s is Border b) b.Background = hoverBg; };
            item.MouseLeave += (s, _) => { if (s is Border b) b.Background = Brushes.Transparent; };
            // 클릭
            item.MouseLeftButtonUp += (_, __) =>
            {
                // The popup is closed before the action runs, so any action that rebuilds the tabs
                // or opens a window does so after the menu is gone.
                _previewTabPopup.IsOpen = false;
                action();
            };

            var row = new StackPanel { Orientation = Orientation.Horizontal };
            // Icons are glyph characters drawn with the Segoe MDL2 Assets font. A non-empty
            // iconColor is parsed as a color string; otherwise the secondary text brush is used.
            row.Children.Add(new TextBlock
            {
                Text = icon,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 12,
                Foreground = string.IsNullOrEmpty(iconColor)
                    ? secondaryText
                    : new SolidColorBrush((Color)ColorConverter.ConvertFromString(iconColor)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            });
            row.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 13,
                Foreground = primaryText,
                VerticalAlignment = VerticalAlignment.Center,
            });
            item.Child = row;
            stack.Children.Add(item);
        }

        // Divider separates the file actions from the tab-closing actions.
        void Divider() => stack.Children.Add(new Border
        {
            Height = 1,
            Margin = new Thickness(8, 3, 8, 3),
            Background = borderBrush,
        });

        // ── 파일 액션 ─────────────────────────────────────────
        MakeItem("\uE8A7", null, "기본 프로그램으로 열기", () =>
        {
            // UseShellExecute hands the path to the shell so the file opens in its associated
            // program. Any failure is swallowed and the menu simply stays closed.
            try { System.Diagnostics.Process.Start(
                new ProcessStartInfo(filePath) { UseShellExecute = true }); }
            catch { }
        });
        MakeItem("\uED25", null, "탐색기에서 보기", () =>
        {
            // explorer.exe with /select, opens the containing folder with the file highlighted.
            // The path is quoted so names with spaces stay one argument.
            try { System.Diagnostics.Process.Start("explorer.exe",
                $"/select,\"{filePath}\""); }
            catch { }
        });

        // ── 미리보기 옵션 ────────────────────────────────────
        string previewIcon, previewLabel;
        // The preview row follows the file kind. Images are checked first, then .md or .markdown
        // compared exactly as given in ext, and everything else is treated as code. All three open
        // through OpenPreviewPopupWindow.
        if (isImage)
        {
            previewIcon = "\uE8B9";
            previewLabel = "이미지 뷰어로 열기";
        }
        else if (ext is ".md" or ".markdown")
        {
            previewIcon = "\uE8A5";
            previewLabel = "문서 미리보기 창 열기";
        }
        else
        {
            previewIcon = "\uEE6F";
            previewLabel = "코드 미리보기 창 열기";
        }
        MakeItem(previewIcon, null, previewLabel, () => OpenPreviewPopupWindow(filePath));

        MakeItem("\uE8C8", null, "경로 복사", () =>
        {
            // Clipboard access can throw when another process holds the clipboard, and the empty
            // catch ignores that.
            try { System.Windows.Clipboard.SetText(filePath); }
            catch { }
        });

        // ── 닫기 / 기타 탭 닫기 ───────────────────────────────
        Divider();
        MakeItem("\uE711", null, "이 탭 닫기", () => ClosePreviewTab(filePath));
        // This is the only row here given an icon color, the red hex, which marks it apart from
        // the rest.
        MakeItem("\uE74D", "#EF4444", "다른 탭 모두 닫기", () =>
        {
            // Keeps only the entries equal to filePath, ignoring case, and makes it the active
            // tab. It then redraws the tab strip before loading its content. Example: with tabs
            // a.cs, b.md and c.png, choosing this on b.md leaves only b.md.
            _previewTabs.RemoveAll(p => !string.Equals(p, filePath,
                StringComparison.OrdinalIgnoreCase));
            _activePreviewTab = filePath;
            RebuildPreviewTabs();
            LoadPreviewContent(filePath);
        });

        _previewTabPopup.Child = new Border
        {
            Background      = popupBg,
            BorderBrush     = borderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(9),
            Padding         = new Thickness(4),
            Child = stack,
        };
    }
    #region File Tree Context Menu

    /// <summary>
    /// Builds the context menu for a file tree entry into the given popup and then opens it. Row
    /// actions cover preview, shell open, reveal, copy path, rename and delete. Rename and delete
    /// rebuild the file tree after they succeed.
    /// </summary>
    private void BuildFileTreeContextMenu(string filePath, System.Windows.Controls.Primitives.Popup popup)
    {
        var popupBg     = GetChatBrush("PopupBackground", "#F5F6FA");
        var hoverBg     = GetChatBrush("ChatInputBackground", "#E8E9EF");
        var borderBrush = GetChatBrush("InputBorder", "#D0D0D8");
        var primaryText = GetChatBrush("PrimaryText", "#2E2E38");
        var secondaryText = GetChatBrush("SecondaryText", "#8E8EA0");
        // The theme counts as dark when the Source of the first merged resource dictionary
        // contains "Dark". That flag only chooses between two reds for the delete row.
        var isDark = System.Windows.Application.Current?.Resources
            .MergedDictionaries.FirstOrDefault()?.Source?.ToString()?.Contains("Dark") == true;
        var redBrush = new SolidColorBrush(isDark
            ? System.Windows.Media.Color.FromRgb(0xE5, 0x32, 0x49)
            : System.Windows.Media.Color.FromRgb(0xC4, 0x2B, 0x1C));
        var ext = System.IO.Path.GetExtension(filePath).ToLowerInvariant();

        var panel = new StackPanel { Width = 178 };

        void MakeItem(string icon, string label, System.Action action,
            System.Windows.Media.Brush? labelColor = null, System.Windows.Media.Brush? iconColor = null)
        {
            var item = new Border
            {
                Background = System.Windows.Media.Brushes.Transparent,
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(10, 8, 14, 8),
                Margin = new Thickness(0, 1, 0, 1),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            item.MouseEnter += (s, _) => { if (s is Border b) b.Background = hoverBg; };
            item.MouseLeave += (s, _) => { if (s is Border b) b.Background = System.Windows.Media.Brushes.Transparent; };
            // Here too the popup closes before the action, so the rename dialog or delete
            // confirmation opens without the menu above it.
            item.MouseLeftButtonUp += (_, _) => { popup.IsOpen = false; action(); };

            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            var iconText = new TextBlock
            {
                Text = icon,
                FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                FontSize = 13,
                Foreground = iconColor ?? secondaryText,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
            };
            var labelText = new TextBlock
            {
                Text = label,
                FontSize = 12.5,
                Foreground = labelColor ?? primaryText,
                VerticalAlignment = VerticalAlignment.Center,
            };
            row.Children.Add(iconText);
            row.Children.Add(labelText);
            item.Child = row;
            panel.Children.Add(item);
        }

        // AddDivider groups the rows into three blocks: opening actions, copy path, and the
        // changing actions rename and delete.
        void AddDivider() => panel.Children.Add(new Border
        {
            Height = 1,
            Margin = new Thickness(10, 4, 10, 4),
            Background = borderBrush,
            Opacity = 0.3,
        });

        // ── 미리보기 ──
        MakeItem("\uE8A1", "미리보기",
            () => ShowPreviewPanel(filePath));

        // ── 기본 프로그램으로 열기 ──
        MakeItem("\uE8A7", "기본 프로그램으로 열기",
            () => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = filePath, UseShellExecute = true }); } catch { } });

        // ── 탐색기에서 보기 ──
        MakeItem("\uED25", "탐색기에서 보기",
            () => { try { System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{filePath}\""); } catch { } });

        AddDivider();

        // ── 경로 복사 ──
        MakeItem("\uE8C8", "경로 복사",
            () => { try { System.Windows.Clipboard.SetText(filePath); ShowToast("경로 복사됨", "\uE73E", 2000); } catch { } });

        AddDivider();

        // ── 이름 변경 ──
        MakeItem("\uE8AC", "이름 변경",
            () =>
            {
                // The trimmed new name is joined to the original directory, so the file stays in
                // its folder. If filePath has no directory part, dir is empty and the new path is
                // just the name. A cancelled dialog or a blank answer does nothing.
                var dir = System.IO.Path.GetDirectoryName(filePath) ?? "";
                var curName = System.IO.Path.GetFileName(filePath);
                var dlg = new InputDialog("이름 변경", "새 파일 이름:", curName, "") { Owner = this };
                if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.ResponseText))
                {
                    var newPath = System.IO.Path.Combine(dir, dlg.ResponseText.Trim());
                    try
                    {
                        // File.Move throws when the target exists or the source is missing. The
                        // catch shows the exception message in a toast instead of letting it
                        // escape.
                        System.IO.File.Move(filePath, newPath);
                        // The tree is rebuilt only after a successful move, so a failed rename
                        // leaves it untouched.
                        BuildFileTree();
                        ShowToast($"이름 변경: {dlg.ResponseText.Trim()}", "\uE73E", 2000);
                    }
                    catch (Exception ex) { ShowToast($"이름 변경 실패: {ex.Message}", "\uE783", 2000); }
                }
            });

        // ── 삭제 ──
        MakeItem("\uE74D", "삭제", () =>
        {
            // Deletion needs an explicit Yes. Any other answer, including closing the box, returns
            // without touching the file.
            var confirm = System.Windows.MessageBox.Show(
                $"파일을 삭제하시겠습니까?\n{System.IO.Path.GetFileName(filePath)}",
                "파일 삭제 확인",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;
            try
            {
                // As with rename, a failure such as a locked file is reported in a toast, and the
                // tree is rebuilt only on success.
                System.IO.File.Delete(filePath);
                BuildFileTree();
                ShowToast("파일 삭제됨", "\uE73E", 2000);
            }
            catch (Exception ex) { ShowToast($"삭제 실패: {ex.Message}", "\uE783", 2000); }
        }, redBrush, redBrush);

        // This outer Border adds a black drop shadow (blur 28, depth 6, opacity 0.35), which the
        // other two menus do not have.
        popup.Child = new Border
        {
            Background      = popupBg,
            BorderBrush     = borderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(9),
            Padding         = new Thickness(4),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 28, ShadowDepth = 6, Opacity = 0.35,
                Color = System.Windows.Media.Colors.Black,
            },
            Child = panel,
        };

        // Opening is queued on the dispatcher instead of done inline, so it happens after the
        // current event handler has finished.
        Dispatcher.BeginInvoke(new System.Action(() => popup.IsOpen = true));
    }

    #endregion
}
