/*
 * Handles the chat window's permission and data-usage popups, file attachments, the resize grip
 * and the sidebar toggle. A popup button writes its choice to
 * _settings.Settings.Llm.FilePermission or _folderDataUsage, redraws the toolbar label through
 * UpdatePermissionUI or UpdateDataUsageUI, and then copies the settings into the current
 * conversation through SaveConversationSettings. AddAttachedFile sorts picked files: images go
 * into _pendingImages as base64 with a preview, and other files go into _attachedFiles.
 * BuildFileContextPrompt later reads the files in _attachedFiles as text for the prompt. The
 * sidebar toggle swaps the icon bar and the sidebar, animating the column width with a timer kept
 * in _sidebarAnimTimer.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfControls = System.Windows.Controls;
using WpfFileDialog = Microsoft.Win32.OpenFileDialog;
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.ViewModels;
using Markdig;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace TortaRio.Views;

public partial class ChatWindow : Window
{
    #region 설정 패널 — 권한 / 데이터 활용 / Mood

    /// <summary>현재 대화의 권한/데이터/Mood 설정을 대화 메타데이터에 저장.</summary>
    private void SaveConversationSettings()
    {
        // Reads the current conversation under _convLock into a local, so the rest of the method
        // uses one stable reference and the lock is not held during the save.
        ChatConversation? conv;
        lock (_convLock) { conv = _currentConversation; }
        // With no open conversation nothing is persisted, but the in-memory settings the caller
        // already changed stay in effect.
        if (conv == null) return;
        conv.Permission = _settings.Settings.Llm.FilePermission;
        conv.DataUsage = _folderDataUsage;
        conv.Mood = _selectedMood;
        // A failed save is only logged; the UI keeps showing the new choice even though storage
        // still has the old one.
        try { _storage.Save(conv); } catch (Exception ex) { LogService.Debug("대화 저장 실패: " + ex.Message); }
    }

    /// <summary>작업 권한 드롭다운 버튼 클릭.</summary>
    private void BtnPermission_Click(object sender, RoutedEventArgs e)
    {
        // Returns early if the popup elements are not available yet.
        if (PermissionPopup == null) return;
        // The item list is rebuilt on every open so that the check mark follows the current
        // permission.
        PermissionItems.Children.Clear();

        // Each entry holds the value written to FilePermission, a Segoe MDL2 glyph, a description
        // and a hex colour used for the glyph and the title.
        var levels = new (string Level, string Icon, string Desc, string Color)[]
        {
            ("Ask",   "\uE8D7", "매번 확인 — 파일 접근 시 사용자에게 묻습니다", "#4B5EFC"),
            ("Auto",  "\uE73E", "자동 허용 — 파일을 자동으로 읽고 씁니다", "#DD6B20"),
            ("Deny",  "\uE711", "접근 차단 — 파일 접근을 허용하지 않습니다", "#C50F1F"),
        };

        string current = _settings.Settings.Llm.FilePermission;

        foreach (var (level, icon, desc, color) in levels)
        {
            // This comparison ignores case, so a stored "auto" still puts the check mark on Auto.
            bool isCurrent = level.Equals(current, StringComparison.OrdinalIgnoreCase);

            // Each button gets its own template: a Border named "Bd" around a ContentPresenter.
            // The name lets the hover trigger below target the border.
            ControlTemplate dropItemTemplate = new(typeof(Button));
            var dipBd = new FrameworkElementFactory(typeof(Border));
            dipBd.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
            dipBd.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            dipBd.SetValue(Border.PaddingProperty, new Thickness(12, 8, 12, 8));
            dipBd.Name = "Bd";
            var dipCp = new FrameworkElementFactory(typeof(ContentPresenter));
            dipCp.SetValue(ContentPresenter.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Left);
            dipCp.SetValue(ContentPresenter.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            dipBd.AppendChild(dipCp);
            dropItemTemplate.VisualTree = dipBd;

            // On hover the border turns white at alpha 24 of 255, about 9% opacity, giving a faint
            // highlight on the dark popup.
            var dipTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            dipTrigger.Setters.Add(new Setter(Border.BackgroundProperty,
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(24, 255, 255, 255)), "Bd"));
            dropItemTemplate.Triggers.Add(dipTrigger);

            var btn = new Button
            {
                Template = dropItemTemplate,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(0, 1, 0, 1),
            };

            // 호버 시각 효과: 스케일 확대
            ApplyHoverScaleAnimation(btn, 1.02);

            var dropPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

            // 체크마크 (선택된 항목만)
            dropPanel.Children.Add(CreateCheckIcon(isCurrent));

            // 아이콘
            dropPanel.Children.Add(new TextBlock
            {
                Text = icon,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 14,
                Foreground = (System.Windows.Media.Brush)BrushFromHex(color),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
            });

            // 텍스트
            var textPanel = new StackPanel();
            textPanel.Children.Add(new TextBlock
            {
                Text = level,
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = (System.Windows.Media.Brush)BrushFromHex(color),
            });
            textPanel.Children.Add(new TextBlock
            {
                Text = desc,
                FontSize = 11,
                Foreground = TryFindResource("SecondaryText") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 220,
            });
            dropPanel.Children.Add(textPanel);

            btn.Content = dropPanel;
            // The lambda captures this iteration's level. The order matters: the setting is
            // written first because UpdatePermissionUI and SaveConversationSettings both read it
            // back.
            btn.Click += (_, _) =>
            {
                _settings.Settings.Llm.FilePermission = level;
                UpdatePermissionUI();
                SaveConversationSettings();
                PermissionPopup.IsOpen = false;
            };

            PermissionItems.Children.Add(btn);
        }

        // The popup opens only after every item has been added.
        PermissionPopup.IsOpen = true;
    }

    private void BtnAutoWarningClose_Click(object sender, RoutedEventArgs e)
    {
        // The flag keeps the Auto warning hidden until the permission moves away from Auto, where
        // UpdatePermissionUI resets it.
        _autoWarningDismissed = true;
        if (AutoPermissionWarning is not null)
            AutoPermissionWarning.Visibility = Visibility.Collapsed;
    }

    /// <summary>작업 권한 버튼 아이콘/텍스트/배경 일괄 갱신.</summary>
    private void UpdatePermissionUI()
    {
        if (PermissionLabel == null || PermissionIcon == null) return;
        string perm = _settings.Settings.Llm.FilePermission;
        PermissionLabel.Text = perm;
        // Any value other than Auto or Deny, Ask included, gets the Ask glyph.
        PermissionIcon.Text = perm switch
        {
            "Auto" => "\uE73E",
            "Deny" => "\uE711",
            _ => "\uE8D7",
        };

        // 라벨·아이콘 색상
        if (perm == "Auto")
        {
            var orangeBrush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xDD, 0x6B, 0x20));
            PermissionLabel.Foreground = orangeBrush;
            PermissionIcon.Foreground = orangeBrush;

            // 대화 내역이 없을 때만 경고 표시
            ChatConversation? conv;
            lock (_convLock) { conv = _currentConversation; }
            // The warning is suppressed only for a conversation that has messages and was already
            // saved as Auto. The permission click calls this method before
            // SaveConversationSettings. So switching an existing Ask conversation to Auto still
            // sees Permission "Ask", and the warning shows.
            bool hasMessages = conv != null && conv.Messages.Count > 0 && conv.Permission == "Auto";

            // When this condition fails the warning's visibility is left as it was rather than
            // collapsed.
            if (AutoPermissionWarning is not null && !_autoWarningDismissed && !hasMessages)
                AutoPermissionWarning.Visibility = Visibility.Visible;
        }
        else
        {
            // Leaving Auto clears the dismissal, so the next switch to Auto shows the warning
            // again.
            _autoWarningDismissed = false;
            var defaultBrush = TryFindResource("SecondaryText") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;
            var iconBrush = perm == "Deny"
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xC5, 0x0F, 0x1F))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x4B, 0x5E, 0xFC));
            PermissionLabel.Foreground = defaultBrush;
            PermissionIcon.Foreground = iconBrush;
            if (AutoPermissionWarning is not null)
                AutoPermissionWarning.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>데이터 활용 드롭다운 버튼 클릭.</summary>
    private void BtnDataUsage_Click(object sender, MouseButtonEventArgs e)
    {
        // Same popup pattern as the permission list, but this handler is wired to a mouse-button
        // event and writes _folderDataUsage instead of a setting.
        if (DataUsagePopup == null) return;
        DataUsageItems.Children.Clear();

        // The keys active, passive and none are the values stored in _folderDataUsage and matched
        // later by UpdateDataUsageUI.
        var options = new (string Key, string Icon, string Label, string Desc, string Color)[]
        {
            ("active",  "\uE9F5", "적극 활용", "폴더 내 문서를 자동 탐색하여 보고서 작성에 적극 활용합니다", "#107C10"),
            ("passive", "\uE8FD", "소극 활용", "사용자가 요청할 때만 폴더 데이터를 참조합니다", "#D97706"),
            ("none",    "\uE8D8", "활용하지 않음", "폴더 내 문서를 읽거나 참조하지 않습니다", "#9CA3AF"),
        };

        foreach (var (key, icon, label, desc, color) in options)
        {
            // Case-insensitive match, so the check mark lands on the right option whatever the
            // stored casing.
            bool isCurrent = key.Equals(_folderDataUsage, StringComparison.OrdinalIgnoreCase);

            ControlTemplate checkDipTemplate = new(typeof(Button));
            var ddipBd = new FrameworkElementFactory(typeof(Border));
            ddipBd.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
            ddipBd.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            ddipBd.SetValue(Border.PaddingProperty, new Thickness(12, 8, 12, 8));
            ddipBd.Name = "Bd";
            var ddipCp = new FrameworkElementFactory(typeof(ContentPresenter));
            ddipCp.SetValue(ContentPresenter.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Left);
            ddipCp.SetValue(ContentPresenter.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            ddipBd.AppendChild(ddipCp);
            checkDipTemplate.VisualTree = ddipBd;

            var checkDipTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            checkDipTrigger.Setters.Add(new Setter(Border.BackgroundProperty,
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(24, 255, 255, 255)), "Bd"));
            checkDipTemplate.Triggers.Add(checkDipTrigger);

            var btn = new Button
            {
                Template = checkDipTemplate,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(0, 1, 0, 1),
            };

            // 호버 시각 효과: 스케일 확대
            ApplyHoverScaleAnimation(btn, 1.02);

            var dropPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

            // 체크마크 (선택된 항목만)
            dropPanel.Children.Add(CreateCheckIcon(isCurrent));

            // 아이콘
            dropPanel.Children.Add(new TextBlock
            {
                Text = icon,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 14,
                Foreground = (System.Windows.Media.Brush)BrushFromHex(color),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
            });

            // 텍스트
            var textPanel = new StackPanel();
            textPanel.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = (System.Windows.Media.Brush)BrushFromHex(color),
            });
            textPanel.Children.Add(new TextBlock
            {
                Text = desc,
                FontSize = 11,
                Foreground = TryFindResource("SecondaryText") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 240,
            });
            dropPanel.Children.Add(textPanel);

            btn.Content = dropPanel;
            // Writes the key first so that UpdateDataUsageUI and SaveConversationSettings see the
            // new value, then closes the popup.
            btn.Click += (_, _) =>
            {
                _folderDataUsage = key;
                UpdateDataUsageUI();
                SaveConversationSettings();
                DataUsagePopup.IsOpen = false;
            };

            DataUsageItems.Children.Add(btn);
        }

        DataUsagePopup.IsOpen = true;
    }

    /// <summary>데이터 활용 버튼 라벨/아이콘 갱신.</summary>
    private void UpdateDataUsageUI()
    {
        if (DataUsageLabel == null || DataUsageIcon == null) return;
        // This switch is case-sensitive. Any value other than exactly "passive" or "none",
        // including null, is shown as the active option.
        var (label, icon, color) = _folderDataUsage switch
        {
            "passive" => ("소극", "\uE8FD", "#D97706"),
            "none"    => ("미사용", "\uE8D8", "#9CA3AF"),
            _         => ("적극", "\uE9F5", "#107C10"),
        };
        DataUsageLabel.Text = label;
        DataUsageIcon.Text = icon;
        DataUsageIcon.Foreground = (System.Windows.Media.Brush)BrushFromHex(color);
    }

    /// <summary>탭 전환 시 해당 탭의 권한 자동 설정.</summary>
    private void ApplyTabDefaultPermission()
    {
        // The Chat tab always resets to Ask. Other tabs take DefaultAgentPermission only when it
        // is non-empty, and otherwise keep the current permission. This method does not save to
        // the conversation.
        if (_activeTab == "Chat")
        {
            // 일반 대화: Ask (질문마다 확인)
            _settings.Settings.Llm.FilePermission = "Ask";
            UpdatePermissionUI();
        }
        else
        {
            // Cowork/Code: 설정의 기본 에이전트 권한 적용
            string agentPerm = _settings.Settings.Llm.DefaultAgentPermission;
            if (!string.IsNullOrEmpty(agentPerm))
            {
                _settings.Settings.Llm.FilePermission = agentPerm;
                UpdatePermissionUI();
            }
        }
    }

    #endregion

    #region 파일 첨부

    /// <summary>파일 첨부 버튼 클릭.</summary>
    private void BtnAttach_Click(object sender, RoutedEventArgs e)
    {
        // Multiselect lets one dialog add several files; the filter only narrows what the dialog
        // lists.
        var dlg = new WpfFileDialog
        {
            Title = "첨부할 파일을 선택하세요",
            Filter = "모든 파일 (*.*)|*.*|텍스트 (*.txt;*.md;*.csv)|*.txt;*.md;*.csv|코드 (*.cs;*.py;*.js;*.ts)|*.cs;*.py;*.js;*.ts",
            Multiselect = true,
        };

        // 현재 작업 폴더에서 열기
        string? workFolder = GetCurrentWorkFolder();
        // The dialog starts in the work folder only when that folder still exists, otherwise it
        // uses the dialog's default location.
        if (!string.IsNullOrEmpty(workFolder) && Directory.Exists(workFolder))
            dlg.InitialDirectory = workFolder;

        // ShowDialog returns bool?, so both a cancel and a null result end the handler.
        if (dlg.ShowDialog() != true) return;
        // Each file is checked on its own, so one rejected file shows its own message while the
        // others are still added.
        foreach (var file in dlg.FileNames)
            AddAttachedFile(file);
    }

    private void AddAttachedFile(string filePath)
    {
        // A path already in the regular attachment list is skipped. Images are deduplicated
        // separately, by file name, further down.
        if (_attachedFiles.Contains(filePath)) return;

        // 이미지 파일: 최대 크기 체크 후 ImageAttachment로 추가
        try
        {
            // Reading Length on a missing or inaccessible file throws, which the catch below turns
            // into a warning box.
            var fi = new FileInfo(filePath);

            // 파일 자체 10MB 초과 시 첨부 거부
            if (fi.Length > 10 * 1024 * 1024)
            {
                CustomMessageBox.Show($"파일이 너무 큽니다 (10MB 초과):\n{fi.Name}", "첨부 제한",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var ext = fi.Extension.ToLowerInvariant();
            // Only when image input is enabled do image extensions take the inline-image path.
            // Otherwise an image falls through and is attached like any other file.
            if (ImageExtensions.Contains(ext) && _settings.Settings.Llm.EnableImageInput)
            {
                int maxKb = _settings.Settings.Llm.MaxImageSizeKb;
                // A zero or negative setting falls back to 5120 KB. For example, 5120 * 1024 =
                // 5,242,880 bytes, so a 6 MB photo is rejected.
                if (maxKb <= 0) maxKb = 5120; // 기본 5MB
                if (fi.Length > maxKb * 1024)
                {
                    CustomMessageBox.Show($"이미지가 너무 큽니다 ({fi.Length / 1024}KB, 최대 {maxKb}KB).", "이미지 크기 초과",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var bytes = File.ReadAllBytes(filePath);
                // The MIME type comes only from the extension; any image extension not listed here
                // is labelled image/png.
                var mime = ext switch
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
                _pendingImages.Add(attachment);
                AddImagePreview(attachment);
                // Images end here and never enter _attachedFiles, so BuildFileContextPrompt does
                // not see them.
                return;
            }
        }
        catch (Exception ex)
        {
            // Any failure in the size check, the image read or the base64 conversion is logged and
            // shown, and the file is not attached.
            LogService.Debug("파일 첨부 실패: " + ex.Message);
            CustomMessageBox.Show($"파일을 첨부할 수 없습니다:\n{Path.GetFileName(filePath)}\n{ex.Message}", "첨부 실패",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Only non-image files, or images while image input is disabled, reach this point.
        _attachedFiles.Add(filePath);
        RefreshAttachedFilesUI();
    }

    private void RemoveAttachedFile(string filePath)
    {
        _attachedFiles.Remove(filePath);
        RefreshAttachedFilesUI();
    }

    private void RefreshAttachedFilesUI()
    {
        // The panel is rebuilt from scratch each time, so adding or removing a file redraws every
        // chip.
        AttachedFilesPanel.Items.Clear();
        if (_attachedFiles.Count == 0)
        {
            AttachedFilesPanel.Visibility = Visibility.Collapsed;
            return;
        }
        AttachedFilesPanel.Visibility = Visibility.Visible;

        var secondaryBrush = TryFindResource("SecondaryText") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;
        var hintBg = TryFindResource("HintBackground") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.LightGray;

        // Iterates over a copy, and each remove button's lambda captures its own path.
        foreach (var file in _attachedFiles.ToList())
        {
            var fileName = Path.GetFileName(file);
            var border = new Border
            {
                Background = hintBg,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 4, 4, 4),
                Margin = new Thickness(0, 0, 4, 4),
                Cursor = System.Windows.Input.Cursors.Hand,
            };

            var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            sp.Children.Add(new TextBlock
            {
                Text = "\uE8A5",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 10,
                Foreground = secondaryBrush,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0),
            });
            sp.Children.Add(new TextBlock
            {
                Text = fileName,
                FontSize = 11,
                Foreground = secondaryBrush,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                MaxWidth = 150,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = file,
            });

            // 제거 버튼
            var removeBtn = new Button
            {
                Content = new TextBlock
                {
                    Text = "\uE711",
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 8,
                    Foreground = secondaryBrush,
                },
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Padding = new Thickness(4, 2, 4, 2),
                Margin = new Thickness(2, 0, 0, 0),
            };
            // Removing a file changes _attachedFiles and triggers another full rebuild through
            // RefreshAttachedFilesUI.
            removeBtn.Click += (_, _) => RemoveAttachedFile(file);
            sp.Children.Add(removeBtn);

            border.Child = sp;
            AttachedFilesPanel.Items.Add(border);
        }
    }

    /// <summary>첨부된 파일 내용을 프롬프트에 포함.</summary>
    private string BuildFileContextPrompt()
    {
        // Returns an empty string when nothing is attached, so the caller can append the result
        // unconditionally.
        if (_attachedFiles.Count == 0) return "";

        var sb = new StringBuilder();
        sb.AppendLine("\n[첨부 파일 컨텍스트]");
        foreach (var file in _attachedFiles)
        {
            try
            {
                var ext = Path.GetExtension(file).ToLowerInvariant();
                // Files with these extensions get only a header line saying the content is left
                // out. Any extension not listed is read as text.
                if (ext is ".exe" or ".dll" or ".doc" or ".dat" or ".zip" or ".rar" or ".tar"
                    or ".png" or ".pdf" or ".ppt" or ".psd" or ".jpg" or ".gif" or ".bmp"
                    or ".bin" or ".ico" or ".iso" or ".img" or ".svg" or ".xls"
                    or ".mp3" or ".mp4" or ".mov" or ".mkv" or ".msi" or ".avi" or ".wav"
                    or ".fig" or ".7z" or ".gz" or ".ai" or ".db" or ".jpeg" or ".webp"
                    or ".docx" or ".xlsx" or ".pptx" or ".flac" or ".sketch" or ".sqlite")
                {
                    sb.AppendLine($"\n--- {Path.GetFileName(file)} (바이너리 파일, 내용 생략) ---");
                    continue;
                }

                var content = File.ReadAllText(file);
                // Long files are cut to their first 8000 characters. For example, a
                // 12,000-character file contributes 8000 characters plus the truncation marker.
                if (content.Length > 8000)
                    content = content[..8000] + "\n... (이하 생략)";

                sb.AppendLine($"\n--- {Path.GetFileName(file)} ---");
                sb.AppendLine(content);
            }
            catch (Exception ex)
            {
                // A read error is written into the prompt as a header, and the remaining files are
                // still processed.
                sb.AppendLine($"\n--- {Path.GetFileName(file)} (읽기 실패: {ex.Message}) ---");
            }
        }
        return sb.ToString();
    }

    #endregion

    private void ResizeGrip_DragDelta(object sender, DragDeltaEventArgs e)
    {
        // Width and height are checked separately, so dragging below MinWidth leaves the width at
        // its last value while the height still follows the drag.
        double newWidth = Width + e.HorizontalChange;
        double newHeight = Height + e.VerticalChange;
        if (newWidth >= MinWidth) Width = newWidth;
        if (newHeight >= MinHeight) Height = newHeight;
    }

    #region 사이드바 토글

    private void BtnToggleSidebar_Click(object sender, RoutedEventArgs e)
    {
        // The flag flips first; the branch below then drives the UI toward the new state.
        _sidebarVisible = !_sidebarVisible;
        if (_sidebarVisible)
        {
            // 사이드바 표시: 아이콘바 숨기고 사이드바 확장
            IconBarColumn.Width = new GridLength(0);
            IconBarPanel.Visibility = Visibility.Collapsed;
            SidebarPanel.Visibility = Visibility.Visible;
            ToggleSidebarIcon.Text = "\uE76B"; // ChevronLeft
            // MinWidth is set to 200 only after the sidebar finishes growing, because a minimum
            // applied earlier would clamp the first frames to 200 px and cause a jump.
            AnimateSidebar(0, 270, () =>
            {
                SidebarColumn.MinWidth = 200;
            });
        }
        else
        {
            // 사이드바 숨김: 사이드바 접고 아이콘바 표시
            SidebarColumn.MinWidth = 0;
            ToggleSidebarIcon.Text = "\uE76C"; // ChevronRight
            // MinWidth was cleared just before this call so the shrinking width is not held at
            // 200. The icon bar returns only once the sidebar reaches 0.
            AnimateSidebar(270, 0, () =>
            {
                SidebarPanel.Visibility = Visibility.Collapsed;
                IconBarColumn.Width = new GridLength(52);
                IconBarPanel.Visibility = Visibility.Visible;
            });
        }
    }

    /// <summary>
    /// Holds the most recent animation so a new toggle can stop it before starting its own.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _sidebarAnimTimer;

    /// <summary>사이드바 너비 애니메이션 (DispatcherTimer 기반, 부드러운 이징).</summary>
    private void AnimateSidebar(double from, double to, Action? onComplete = null)
    {
        // Stopping a running animation also means its onComplete callback never runs.
        _sidebarAnimTimer?.Stop();
        const double duration = 200; // ms
        // Progress comes from wall-clock time, so late or skipped 10 ms ticks do not slow the
        // animation down.
        var start = DateTime.UtcNow;
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(10),
        };
        // Declared as null first so the lambda can refer to itself when it unsubscribes.
        EventHandler? tickHandler = null;
        tickHandler = (_, _) =>
        {
            var elapsed = (DateTime.UtcNow - start).TotalMilliseconds;
            var t = Math.Min(elapsed / duration, 1.0);
            // EaseOutQuad 이징
            t = 1 - (1 - t) * (1 - t);
            var current = from + (to - from) * t;
            SidebarColumn.Width = new GridLength(current);
            // The last tick snaps the width to the exact target before running onComplete, which
            // removes any rounding left by the easing.
            if (elapsed >= duration)
            {
                timer.Stop();
                timer.Tick -= tickHandler;
                SidebarColumn.Width = new GridLength(to);
                onComplete?.Invoke();
            }
        };
        timer.Tick += tickHandler;
        _sidebarAnimTimer = timer;
        // Ticks begin after the first 10 ms interval, so the column keeps its current width until
        // then.
        timer.Start();
    }

    #endregion
}
