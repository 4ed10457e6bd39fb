/*
 * Runs the work-folder bar, the file-permission and folder-data-usage pickers, file and image
 * attachments, and the sidebar toggle for the chat window. UpdateFolderBar shows the bar only
 * outside the Chat tab. It then calls LoadConversationSettings, which copies the current
 * conversation's permission, data usage and mood into Llm and the fields, and then repaints both
 * labels. Popup choices write to Llm.FilePermission or _folderDataUsage, repaint, and then call
 * SaveConversationSettings, which stores all three values on the conversation through _storage.
 * _currentConversation is always read under _convLock. Images become base64 entries in
 * _pendingImages, while other files go into _attachedFiles, which drives the chips and
 * BuildFileContextPrompt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TortaRio.Handlers;
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.Themes;
using MessageBox = TortaRio.Views.CustomMessageBox;

namespace TortaRio.Views;

public partial class ChatWindow : Window
{


    private void BtnFolderClear_Click(object sender, RoutedEventArgs e)
    {
        // Resets the label to the placeholder and blanks the conversation's WorkFolder under the
        // lock; this method does not call _storage.Save.
        FolderPathLabel.Text = "폴더를 선택하세요";
        FolderPathLabel.ToolTip = null;
        lock (_convLock)
        {
            if (_currentConversation != null)
                _currentConversation.WorkFolder = "";
        }
    }

    private void UpdateFolderBar()
    {
        // Guards calls made before the named XAML elements exist.
        if (FolderBar is null) return;

        // 일반 Chat: 폴더 바 숨김 (대화 기반 모드)
        if (_activeTab == "Chat")
        {
            FolderBar.Visibility = Visibility.Collapsed;
            return;
        }

        // Cowork/Code: 항상 표시 (폴더 미선택도 표시)
        FolderBar.Visibility = Visibility.Visible;

        // A null or empty folder shows the placeholder and clears the tooltip, so no earlier path
        // stays visible.
        var folder = GetCurrentWorkFolder();
        if (!string.IsNullOrEmpty(folder))
        {
            FolderPathLabel.Text = folder;
            FolderPathLabel.ToolTip = folder;
        }
        else
        {
            FolderPathLabel.Text = "폴더를 선택하세요";
            FolderPathLabel.ToolTip = null;
        }

        // 대화별 독립 설정 로드
        LoadConversationSettings();

        // 권한 버튼 텍스트 + DataUsage 버튼 텍스트 갱신
        UpdatePermissionUI();
        // The settings are loaded before both repaints so the labels show this conversation's
        // stored values rather than the previous conversation's.
        UpdateDataUsageUI();
    }


    /// <summary>현재 UI 설정을 대화에 저장</summary>
    private void SaveConversationSettings()
    {
        ChatConversation? conv;
        lock (_convLock) { conv = _currentConversation; }
        // With no current conversation nothing is stored, and the choice lives only in Llm and the
        // fields.
        if (conv == null) return;

        // All three values are written together, so saving after a permission change also stores
        // the current data usage and mood.
        conv.Permission = Llm.FilePermission;
        conv.DataUsage = _folderDataUsage;
        conv.Mood = _selectedMood;

        // A failed save is only logged at debug level; the in-memory conversation keeps the new
        // values.
        try { _storage.Save(conv); }
        catch (Exception ex) { LogService.Debug("대화 저장 실패: " + ex.Message); }
    }

    private void BtnPermission_Click(object sender, RoutedEventArgs e)
    {
        if (PermissionPopup is null) return;
        // Rows are rebuilt on every open so the check mark follows the current permission.
        PermissionItems.Children.Clear();

        // Each tuple holds the value written to Llm.FilePermission, a glyph, a description and the
        // hex color used for the glyph and title.
        var levels = new[]
        {
            ("Ask", "\uE8D7", "매번 확인 — 파일 접근 시 사용자에게 묻습니다", "#4B5EFC"),
            ("Auto", "\uE73E", "자동 허용 — 파일을 자동으로 읽고 씁니다", "#DD6B20"),
            ("Deny", "\uE711", "접근 차단 — 파일 접근을 허용하지 않습니다", "#C50F1F"),
        };
        var current = Llm.FilePermission;

        foreach (var (level, icon, desc, color) in levels)
        {
            // The match ignores case, so a stored "auto" still marks the Auto row.
            bool isCurrent = level.Equals(current, StringComparison.OrdinalIgnoreCase);

            // This template replaces the default Button chrome; the hover setter targets the
            // Border by the name "Bd", so the name and the setter target must stay equal.
            var template = new ControlTemplate(typeof(Button));
            var borderFactory = new FrameworkElementFactory(typeof(Border));
            borderFactory.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            borderFactory.SetValue(Border.PaddingProperty, new Thickness(12, 8, 12, 8));
            borderFactory.Name = "Bd";
            var presenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            presenterFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            presenterFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            borderFactory.AppendChild(presenterFactory);
            template.VisualTree = borderFactory;
            var trigger = new Trigger { Property = Button.IsMouseOverProperty, Value = true };
            // The hover overlay is white at alpha 24 of 255, about 9% opacity.
            trigger.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(24, 255, 255, 255)), "Bd"));
            template.Triggers.Add(trigger);

            var menuItem = new Button
            {
                Template = template,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 1, 0, 1),
            };
            ApplyHoverScaleAnimation(menuItem, 1.02);

            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(CreateCheckIcon(isCurrent));
            content.Children.Add(new TextBlock
            {
                Text = icon, FontFamily = ThemeResourceHelper.SegoeMdl2,
                FontSize = 14, Foreground = BrushFromHex(color),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
            });

            var textPanel = new StackPanel();
            textPanel.Children.Add(new TextBlock
            {
                Text = level, FontSize = 13, FontWeight = FontWeights.Bold,
                Foreground = BrushFromHex(color),
            });
            textPanel.Children.Add(new TextBlock
            {
                Text = desc, FontSize = 11,
                Foreground = ThemeResourceHelper.Secondary(this),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 220,
            });
            content.Children.Add(textPanel);
            menuItem.Content = content;

            menuItem.Click += (_, _) =>
            {
                // Saving must follow the assignment because SaveConversationSettings reads
                // Llm.FilePermission. Repainting first means conv.Permission still holds the old
                // value during UpdatePermissionUI.
                Llm.FilePermission = level;
                UpdatePermissionUI();
                SaveConversationSettings();
                PermissionPopup.IsOpen = false;
            };

            PermissionItems.Children.Add(menuItem);
        }

        // Opened only after every row has been added.
        PermissionPopup.IsOpen = true;
    }

    private void BtnAutoWarningClose_Click(object sender, RoutedEventArgs e)
    {
        // The flag keeps the warning hidden on later repaints while the permission stays Auto.
        _autoWarningDismissed = true;
        if (AutoPermissionWarning != null)
            AutoPermissionWarning.Visibility = Visibility.Collapsed;
    }

    private void UpdatePermissionUI()
    {
        if (PermissionLabel is null || PermissionIcon is null) return;
        var perm = Llm.FilePermission;
        PermissionLabel.Text = perm;
        // Any value other than Auto or Deny, including Ask or an unknown string, gets the Ask
        // glyph.
        PermissionIcon.Text = perm switch
        {
            "Auto" => "\uE73E",
            "Deny" => "\uE711",
            _ => "\uE8D7",
        };

        // Auto colors both the label and the icon with the same orange as its popup row.
        if (perm == "Auto")
        {
            var autoBrush = new SolidColorBrush(Color.FromRgb(0xDD, 0x6B, 0x20));
            PermissionLabel.Foreground = autoBrush;
            PermissionIcon.Foreground = autoBrush;

            ChatConversation? conv;
            lock (_convLock) { conv = _currentConversation; }
            // canWarn is true only when the conversation has messages and its stored Permission is
            // already Auto, and the warning shows only when it is false. Example: choosing Auto
            // from the popup repaints before saving, so conv.Permission is still the old value and
            // the warning appears.
            bool canWarn = conv != null && conv.Messages.Count > 0 && conv.Permission == "Auto";

            if (AutoPermissionWarning != null && !_autoWarningDismissed && !canWarn)
                AutoPermissionWarning.Visibility = Visibility.Visible;
        }
        else
        {
            // Leaving Auto clears the dismissal, so the warning can show again the next time Auto
            // is chosen.
            _autoWarningDismissed = false;
            var normalBrush = ThemeResourceHelper.Secondary(this);
            PermissionLabel.Foreground = normalBrush;
            // Deny gets red and everything else gets blue, matching the popup rows, while the
            // label falls back to the theme's secondary brush.
            var iconBrush = perm == "Deny" ? new SolidColorBrush(Color.FromRgb(0xC5, 0x0F, 0x1F))
                                           : new SolidColorBrush(Color.FromRgb(0x4B, 0x5E, 0xFC));
            PermissionIcon.Foreground = iconBrush;

            if (AutoPermissionWarning != null)
                AutoPermissionWarning.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// This handler is bound to a mouse-button event rather than Click, and it builds its rows the
    /// same way as the permission popup.
    /// </summary>
    private void BtnDataUsage_Click(object sender, MouseButtonEventArgs e)
    {
        if (DataUsagePopup is null) return;
        DataUsageItems.Children.Clear();

        // The keys are the exact strings kept in _folderDataUsage and conv.DataUsage: "active",
        // "passive" and "none".
        var opts = new[]
        {
            ("active", "\uE9F5", "적극 활용", "폴더 내 문서를 자동 탐색하여 보고서 작성에 적극 활용합니다", "#107C10"),
            ("passive", "\uE8FD", "소극 활용", "사용자가 요청할 때만 폴더 데이터를 참조합니다", "#D97706"),
            ("none", "\uE8D8", "활용하지 않음", "폴더 내 문서를 읽거나 참조하지 않습니다", "#9CA3AF"),
        };

        foreach (var (key, icon, title, desc, color) in opts)
        {
            // The match ignores case, as in the permission popup.
            bool isCurrent = key.Equals(_folderDataUsage, StringComparison.OrdinalIgnoreCase);

            var template = new ControlTemplate(typeof(Button));
            var borderFactory = new FrameworkElementFactory(typeof(Border));
            borderFactory.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            borderFactory.SetValue(Border.PaddingProperty, new Thickness(12, 8, 12, 8));
            borderFactory.Name = "Bd";
            var presenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            presenterFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            presenterFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            borderFactory.AppendChild(presenterFactory);
            template.VisualTree = borderFactory;
            var trigger = new Trigger { Property = Button.IsMouseOverProperty, Value = true };
            trigger.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(24, 255, 255, 255)), "Bd"));
            template.Triggers.Add(trigger);

            var menuItem = new Button
            {
                Template = template,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 1, 0, 1),
            };
            ApplyHoverScaleAnimation(menuItem, 1.02);

            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(CreateCheckIcon(isCurrent));
            content.Children.Add(new TextBlock
            {
                Text = icon, FontFamily = ThemeResourceHelper.SegoeMdl2,
                FontSize = 14, Foreground = BrushFromHex(color),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
            });

            var textPanel = new StackPanel();
            textPanel.Children.Add(new TextBlock
            {
                Text = title, FontSize = 13, FontWeight = FontWeights.Bold,
                Foreground = BrushFromHex(color),
            });
            textPanel.Children.Add(new TextBlock
            {
                Text = desc, FontSize = 11,
                Foreground = ThemeResourceHelper.Secondary(this),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 240,
            });
            content.Children.Add(textPanel);
            menuItem.Content = content;

            // The save stores this key together with the current Llm.FilePermission and mood.
            menuItem.Click += (_, _) =>
            {
                _folderDataUsage = key;
                UpdateDataUsageUI();
                SaveConversationSettings();
                DataUsagePopup.IsOpen = false;
            };

            DataUsageItems.Children.Add(menuItem);
        }

        DataUsagePopup.IsOpen = true;
    }

    private void UpdateDataUsageUI()
    {
        if (DataUsageLabel is null || DataUsageIcon is null) return;

        // Any value other than "passive" or "none", including null, is displayed as active.
        var (label, icon, color) = _folderDataUsage switch
        {
            "passive" => ("소극", "\uE8FD", "#D97706"),
            "none" => ("미사용", "\uE8D8", "#9CA3AF"),
            _ => ("적극", "\uE9F5", "#107C10"),
        };
        DataUsageLabel.Text = label;
        DataUsageIcon.Text = icon;
        DataUsageIcon.Foreground = BrushFromHex(color);
    }

    /// <summary>탭 전환 시 탭별 기본 권한 적용.</summary>
    private void ApplyTabDefaultPermission()
    {
        // The Chat tab always forces Ask, replacing whatever permission the conversation had
        // loaded.
        if (_activeTab == "Chat")
        {
            // 일반 Chat: 읽기만 허용 (Ask = 쓰기 시 확인)
            Llm.FilePermission = "Ask";
            UpdatePermissionUI();
        }
        else
        {
            // CoWork/Code: 설정에서 지정한 기본값 적용
            var defaultPerm = Llm.DefaultAgentPermission;
            // An empty default leaves both the permission and its label unchanged.
            if (!string.IsNullOrEmpty(defaultPerm))
            {
                Llm.FilePermission = defaultPerm;
                UpdatePermissionUI();
            }
        }
    }

    private void BtnAttach_Click(object sender, RoutedEventArgs e)
    {
        // The first filter entry, all files, is the default, and several files can be picked at
        // once.
        var dlg = new Microsoft.Win32.OpenFileDialog { Multiselect = true };
        dlg.Title = "첨부할 파일을 선택하세요";
        dlg.Filter = "모든 파일 (*.*)|*.*|텍스트 (*.txt;*.md;*.csv)|*.txt;*.md;*.csv|코드 (*.cs;*.py;*.js;*.ts)|*.cs;*.py;*.js;*.ts";

        // The dialog starts in the work folder only if that path exists on disk.
        var folder = GetCurrentWorkFolder();
        if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
            dlg.InitialDirectory = folder;

        // ShowDialog returns bool?, so both cancel and close add nothing.
        if (dlg.ShowDialog() != true) return;

        foreach (var file in dlg.FileNames)
            AddAttachedFile(file);
    }

    private void AddAttachedFile(string filePath)
    {
        // Duplicates are checked on the exact path string.
        if (_attachedFiles.Contains(filePath)) return;

        // 파일 크기 제한: 10MB
        try
        {
            var fi = new FileInfo(filePath);
            // The limit is 10 * 1024 * 1024 = 10,485,760 bytes; a file of exactly that size is
            // accepted.
            if (fi.Length > 10 * 1024 * 1024)
            {
                MessageBox.Show($"파일이 너무 큽니다 (10MB 초과):\n{fi.Name}", "첨부 제한",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The extension is lowercased so the MIME switch below matches ".JPG" as well as
            // ".jpg".
            var ext = fi.Extension.ToLowerInvariant();

            // 이미지 첨부: ImageExtensions에 포함되고 이미지 처리가 활성화되어 있으면 base64로 인코딩
            if (ImageExtensions.Contains(ext) && Llm.EnableImageInput)
            {
                // A limit of zero or less becomes 5120 KB, which is 5,242,880 bytes. The cast to
                // long keeps large settings from overflowing int when multiplied by 1024.
                int maxImageKb = Llm.MaxImageSizeKb > 0 ? Llm.MaxImageSizeKb : 5120;
                if (fi.Length > (long)maxImageKb * 1024)
                {
                    MessageBox.Show(
                        $"이미지가 너무 큽니다 ({fi.Length / 1024}KB, 최대 {maxImageKb}KB).",
                        "이미지 크기 초과",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The whole file is read into memory, and base64 grows it by about 4/3, so a 5120
                // KB image becomes roughly 6.8 MB of text.
                var bytes = File.ReadAllBytes(filePath);
                // Any image extension not listed here is labeled image/png.
                string mime = ext switch
                {
                    ".jpg" or ".jpeg" => "image/jpeg",
                    ".gif"            => "image/gif",
                    ".bmp"            => "image/bmp",
                    ".webp"           => "image/webp",
                    _                 => "image/png",
                };

                var attachment = new ImageAttachment
                {
                    Base64 = Convert.ToBase64String(bytes),
                    MimeType = mime,
                    FileName = fi.Name,
                };

                // 중복 방지
                if (_pendingImages.Any(i => i.FileName == attachment.FileName)) return;
                // Reached only when no pending image has the same file name, so a second image
                // with that name from another folder is ignored.
                _pendingImages.Add(attachment);
                AddImagePreview(attachment);
                // Returning here keeps images out of _attachedFiles, so they never get a chip and
                // never enter the text context.
                return;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"파일을 첨부할 수 없습니다:\n{Path.GetFileName(filePath)}\n{ex.Message}", "첨부 실패",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Reached only when no exception occurred; a missing file or a read error above shows a
        // warning and returns with nothing attached.
        _attachedFiles.Add(filePath);
        RefreshAttachedFilesUI();
    }

    private void RemoveAttachedFile(string filePath)
    {
        // Remove drops the first matching path, and AddAttachedFile admits each path only once.
        _attachedFiles.Remove(filePath);
        RefreshAttachedFilesUI();
    }

    private void RefreshAttachedFilesUI()
    {
        // The panel is fully rebuilt on every change rather than patched.
        AttachedFilesPanel.Items.Clear();

        if (_attachedFiles.Count == 0)
        {
            AttachedFilesPanel.Visibility = Visibility.Collapsed;
            return;
        }

        AttachedFilesPanel.Visibility = Visibility.Visible;

        var textBrush = ThemeResourceHelper.Secondary(this);
        var bgBrush = ThemeResourceHelper.Hint(this);

        // Each path becomes a chip with its file name trimmed at 150 pixels, the full path as a
        // tooltip, and a remove button.
        foreach (var file in _attachedFiles.ToList())
        {
            var fileName = Path.GetFileName(file);
            var chip = new Border
            {
                Background = bgBrush,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 4, 4, 4),
                Margin = new Thickness(0, 0, 4, 4),
                Cursor = Cursors.Hand,
            };

            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(new TextBlock
            {
                Text = "\uE8A5", FontFamily = ThemeResourceHelper.SegoeMdl2,
                FontSize = 10, Foreground = textBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0),
            });
            panel.Children.Add(new TextBlock
            {
                Text = fileName, FontSize = 11, Foreground = textBrush,
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 150, TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = file,
            });

            var removeBtn = new Button
            {
                Content = new TextBlock
                {
                    Text = "\uE711", FontFamily = ThemeResourceHelper.SegoeMdl2,
                    FontSize = 8, Foreground = textBrush,
                },
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                Padding = new Thickness(4, 2, 4, 2),
                Margin = new Thickness(2, 0, 0, 0),
            };
            // The click removes this chip's path and rebuilds the whole panel.
            removeBtn.Click += (_, _) => RemoveAttachedFile(file);
            panel.Children.Add(removeBtn);

            chip.Child = panel;
            AttachedFilesPanel.Items.Add(chip);
        }
    }

    /// <summary>첨부 파일 내용을 프롬프트에 삽입할 텍스트로 변환.</summary>
    private string BuildFileContextPrompt()
    {
        // Returns an empty string when nothing is attached, so a caller can append the result
        // without checking.
        if (_attachedFiles.Count == 0) return "";

        var sb = new StringBuilder();
        sb.AppendLine("\n[첨부 파일 컨텍스트]");

        foreach (var file in _attachedFiles)
        {
            try
            {
                var ext = Path.GetExtension(file).ToLowerInvariant();

                // 바이너리 파일은 경로만 알려줌
                bool isBinary = ext is ".exe" or ".dll" or ".zip" or ".7z" or ".rar" or ".tar" or ".gz"
                    or ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".ico" or ".webp" or ".svg"
                    or ".pdf" or ".docx" or ".xlsx" or ".pptx" or ".doc" or ".xls" or ".ppt"
                    or ".mp3" or ".mp4" or ".avi" or ".mov" or ".mkv" or ".wav" or ".flac"
                    or ".psd" or ".ai" or ".sketch" or ".fig"
                    or ".msi" or ".iso" or ".img" or ".bin" or ".dat" or ".db" or ".sqlite";

                if (isBinary)
                {
                    sb.AppendLine($"\n--- {Path.GetFileName(file)} (바이너리 파일, 내용 생략) ---");
                    continue;
                }

                // ReadAllText detects a byte-order mark and otherwise reads UTF-8. Content over
                // 8000 chars is cut to its first 8000 plus a marker, so a 12,000-char file
                // contributes 8000 chars and the marker line.
                var content = File.ReadAllText(file);
                // 최대 8000자로 제한 (토큰 절약)
                if (content.Length > 8000)
                    content = content[..8000] + "\n... (이하 생략)";

                sb.AppendLine($"\n--- {Path.GetFileName(file)} ---");
                sb.AppendLine(content);
            }
            catch (Exception ex)
            {
                // A read failure becomes a header carrying the exception message, so one bad file
                // does not stop the rest.
                sb.AppendLine($"\n--- {Path.GetFileName(file)} (읽기 실패: {ex.Message}) ---");
            }
        }

        return sb.ToString();
    }

    // ─── 창 크기 조절 ───

    private void ResizeGrip_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        // Each axis is checked on its own and nothing is clamped. Example: with MinWidth 600 and
        // Width 610, a -20 drag gives 590, which is rejected, so the width stays 610 while the
        // height can still change.
        var newWidth = Width + e.HorizontalChange;
        var newHeight = Height + e.VerticalChange;
        if (newWidth >= MinWidth) Width = newWidth;
        if (newHeight >= MinHeight) Height = newHeight;
    }

    private void BtnToggleSidebar_Click(object sender, RoutedEventArgs e)
    {
        // When showing, the icon bar is hidden and the sidebar made visible before the animation
        // so the growth is seen; MinWidth 200 is set only afterward, because setting it first
        // would snap the column to 200 at the start.
        _sidebarVisible = !_sidebarVisible;
        if (_sidebarVisible)
        {
            IconBarColumn.Width = new GridLength(0);
            IconBarPanel.Visibility = Visibility.Collapsed;
            SidebarPanel.Visibility = Visibility.Visible;
            ToggleSidebarIcon.Text = "\uE76B"; // ChevronLeft
            AnimateSidebar(0, 270, () => SidebarColumn.MinWidth = 200);
        }
        else
        {
            // 애니메이션 전에 MinWidth를 먼저 0으로 해제해야 Width가 작아질 수 있음
            SidebarColumn.MinWidth = 0;
            ToggleSidebarIcon.Text = "\uE76C"; // ChevronRight
            // When hiding, the sidebar is collapsed and the 52-pixel icon bar restored only once
            // the width reaches 0.
            AnimateSidebar(270, 0, () =>
            {
                SidebarPanel.Visibility = Visibility.Collapsed;
                IconBarColumn.Width = new GridLength(52);
                IconBarPanel.Visibility = Visibility.Visible;
            });
        }
    }

    private DispatcherTimer? _sidebarAnimTimer;

    private void AnimateSidebar(double from, double to, System.Action? onComplete = null)
    {
        _sidebarAnimTimer?.Stop();
        // Duration is in milliseconds; DispatcherTimer ticks on the UI thread, so the column width
        // can be set directly.
        const double duration = 200;
        var start = DateTime.UtcNow;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(10) };
        EventHandler? tickHandler = null;
        tickHandler = (_, _) =>
        {
            var elapsed = (DateTime.UtcNow - start).TotalMilliseconds;
            // Progress p is clamped to 1 and then eased as 1 - (1 - p)^2. Example: at 100 ms, p =
            // 0.5 becomes 0.75, giving a width of 202.5 when animating from 0 to 270.
            var progress = Math.Min(elapsed / duration, 1.0);
            // Ease-out quadratic
            progress = 1 - (1 - progress) * (1 - progress);
            SidebarColumn.Width = new GridLength(from + (to - from) * progress);
            if (elapsed >= duration)
            {
                // The timer stops and the handler is detached on the first tick at or past the
                // duration, so the exact target width is applied and onComplete runs once.
                timer.Stop();
                timer.Tick -= tickHandler;
                SidebarColumn.Width = new GridLength(to);
                onComplete?.Invoke();
            }
        };
        timer.Tick += tickHandler;
        _sidebarAnimTimer = timer;
        timer.Start();
    }
}
