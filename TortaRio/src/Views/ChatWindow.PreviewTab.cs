/*
 * Builds two right-click menus in code: one for a preview tab and one for a file-tree entry. Each
 * menu is a vertical StackPanel of clickable rows. A row's handler first closes the popup that
 * owns it and then runs its action, so an action that opens a dialog or rebuilds the UI never runs
 * with the menu still showing. The tab menu reuses the shared _previewTabPopup, edits _previewTabs
 * and _activePreviewTab, and then calls RebuildPreviewTabs and LoadPreviewContent. The tree menu
 * fills a popup passed in by the caller and calls BuildFileTree after a file is renamed or
 * deleted.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using TortaRio.Services.Agent;

namespace TortaRio.Views;

public partial class ChatWindow
{
    // ─── 미리보기 탭 바 ──────────────────────────────────────────────────────────

    /// <summary>탭 컨텍스트 메뉴를 미리보기 탭 팝업에 표시합니다.</summary>
    private void ShowTabContextMenu(string filePath, System.Windows.UIElement placement)
    {
        // Theme brushes are read once per menu. FindResource throws if a key is missing, while the
        // hover brush falls back to a fixed colour through TryFindResource.
        var secondaryText = (Brush)FindResource("SecondaryText");
        var primaryText   = (Brush)FindResource("PrimaryText");
        var hoverBg       = TryFindResource("ItemHoverBackground") as Brush ?? ThemeResourceHelper.HexBrush("#EEF2FF");
        var borderBrush   = (Brush)FindResource("BorderColor");
        var stack = new StackPanel();

        // Local helper that appends one row: an icon glyph in the Segoe MDL2 font followed by a
        // label. An empty iconColor selects the theme's secondary brush, and any other value is
        // parsed as a hex colour.
        void AddItem(string icon, string iconColor, string label, Action action)
        {
            var item = new Border
            {
                Background   = Brushes.Transparent,
                CornerRadius = new CornerRadius(6),
                Padding      = new Thickness(10, 7, 16, 7),
                Cursor       = Cursors.Hand,
            };
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            row.Children.Add(new TextBlock
            {
                Text = icon, FontFamily = ThemeResourceHelper.SegoeMdl2, FontSize = 12,
                Foreground = string.IsNullOrEmpty(iconColor) ? secondaryText : ThemeResourceHelper.HexBrush(iconColor),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });
            row.Children.Add(new TextBlock
            {
                Text = label, FontSize = 13,
                Foreground = primaryText,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            item.Child = row;
            // Hover feedback swaps the row background by hand, because a plain Border has no hover
            // state of its own.
            item.MouseEnter += (s, _) => { if (s is Border b) b.Background = hoverBg; };
            item.MouseLeave += (s, _) => { if (s is Border b) b.Background = Brushes.Transparent; };
            // Closing first means the popup is already gone when the action opens a window or
            // rebuilds the tab bar.
            item.MouseLeftButtonUp += (_, _) => { _previewTabPopup.IsOpen = false; action(); };
            stack.Children.Add(item);
        }

        void AddSeparator()
        {
            stack.Children.Add(new Border { Height = 1, Background = borderBrush, Margin = new Thickness(8, 3, 8, 3) });
        }

        // Shell-execute hands the path to the app Windows has registered for the file type. Launch
        // failures are caught and dropped, so a failed click shows nothing.
        AddItem("\uE8AD", "", "외부 앱에서 열기",  () => { try { Process.Start(new ProcessStartInfo { FileName = filePath, UseShellExecute = true }); } catch (Exception) { } });
        // explorer.exe with /select opens the containing folder with the file selected, and the
        // quotes keep paths with spaces intact.
        AddItem("\uE838", "", "폴더에서 보기",    () => { try { Process.Start("explorer.exe", $"/select,\"{filePath}\""); } catch (Exception) { } });
        AddSeparator();
        AddItem("\uE7C4", "", "미리보기 팝업",    () => OpenPreviewPopupWindow(filePath));
        AddItem("\uE8C8", "", "경로 복사",        () => { try { System.Windows.Clipboard.SetText(filePath); } catch (Exception) { } });
        AddSeparator();
        AddItem("\uE711", "", "탭 닫기",          () => ClosePreviewTab(filePath));
        AddItem("\uE8B8", "", "다른 모두 닫기",   () => {
            // Keeps only the clicked tab, matching paths case-insensitively, then makes it active,
            // redraws the bar and reloads its content. For tabs a.txt, B.md and c.cs with B.md
            // right-clicked, the list becomes just B.md.
            _previewTabs.RemoveAll(p => !string.Equals(p, filePath, StringComparison.OrdinalIgnoreCase));
            _activePreviewTab = filePath;
            RebuildPreviewTabs();
            LoadPreviewContent(filePath);
        });

        // The popup's content is replaced on every call, so one popup instance serves every tab.
        // Placement is set before IsOpen so the popup opens under the clicked element.
        _previewTabPopup.Child = new Border
        {
            Background      = (Brush)FindResource("SecondaryBackground"),
            BorderBrush     = borderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(10),
            Padding         = new Thickness(6),
            MinWidth        = 170,
            Child           = stack,
        };
        _previewTabPopup.PlacementTarget = placement;
        _previewTabPopup.Placement       = PlacementMode.Bottom;
        _previewTabPopup.IsOpen = true;
    }

    /// <summary>Premium context menu for file tree items — uses PopupMenuHelper for visual consistency.</summary>
    private void ShowTreeContextMenu(string filePath, bool isDir, System.Windows.Controls.Primitives.Popup popup)
    {
        var primaryText   = (Brush)FindResource("PrimaryText");
        var secondaryText = (Brush)FindResource("SecondaryText");
        // Unlike the tab menu, this hover colour is fixed rather than taken from the theme.
        Brush hoverBg = ThemeResourceHelper.HexBrush("#EEF2FF");
        var panel = new StackPanel();

        void Item(string icon, string label, Action action, Brush? labelColor = null, Brush? iconColor = null)
        {
            // Row visuals come from PopupMenuHelper. The wrapper closes the passed popup before
            // the action runs, and the theme's primary and secondary brushes apply when no colours
            // are given.
            panel.Children.Add(PopupMenuHelper.MenuItem(label, labelColor ?? primaryText, hoverBg,
                () => { popup.IsOpen = false; action(); }, icon: icon, iconColor: iconColor ?? secondaryText, fontSize: 12.5));
        }

        Item("\uE7C4", "미리보기", () => ShowPreviewPanel(filePath));
        panel.Children.Add(PopupMenuHelper.Separator());
        Item("\uE8AD", "연결된 앱으로 실행", () => { try { Process.Start(new ProcessStartInfo { FileName = filePath, UseShellExecute = true }); } catch (Exception) { } });
        Item("\uE838", "파일 위치 열기", () =>
        {
            try
            {
                Process.Start("explorer.exe", $"/select,\"{filePath}\"");
            }
            catch (Exception) { }
        });
        panel.Children.Add(PopupMenuHelper.Separator());
        Item("\uE8C8", "경로 복사", () =>
        {
            try
            {
                System.Windows.Clipboard.SetText(filePath);
                // Only the tree menu confirms the copy with a toast. If the clipboard call throws,
                // the toast is skipped as well.
                ShowToast("경로 복사됨", "\uE73E", 2000);
            }
            catch (Exception) { }
        });

        // Rename and delete are offered for files only, so directories get just preview, open,
        // reveal and copy path.
        if (!isDir)
        {
            panel.Children.Add(PopupMenuHelper.Separator());
            Item("\uE8AC", "이름 변경", () =>
            {
                var dir  = Path.GetDirectoryName(filePath) ?? "";
                var name = Path.GetFileName(filePath);
                // The dialog starts with the current file name. The reply is trimmed and joined to
                // the file's current folder, and Cancel or a blank reply leaves the file
                // untouched.
                var dlg  = new InputDialog("이름 변경", "새 파일 이름:", name, "") { Owner = this };
                if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.ResponseText))
                {
                    var newPath = Path.Combine(dir, dlg.ResponseText.Trim());
                    try
                    {
                        // File.Move throws if the target exists or the source is gone, and the
                        // catch shows that message in a toast. The tree is rebuilt only after a
                        // successful move.
                        File.Move(filePath, newPath);
                        BuildFileTree();
                        ShowToast("이름 변경: " + dlg.ResponseText.Trim(), "\uE73E", 2000);
                    }
                    catch (Exception ex)
                    {
                        ShowToast("이름 변경 실패: " + ex.Message, "\uE783", 2000);
                    }
                }
            });
            Item("\uE74D", "삭제", () =>
            {
                // Deletion waits for Yes in a modal warning box that names the file, and any other
                // answer returns without touching it.
                var result = System.Windows.MessageBox.Show("파일을 삭제하시겠습니까?\n" + Path.GetFileName(filePath), "파일 삭제 확인",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        File.Delete(filePath);
                        BuildFileTree();
                        ShowToast("파일 삭제됨", "\uE73E", 2000);
                    }
                    catch (Exception ex)
                    {
                        ShowToast("삭제 실패: " + ex.Message, "\uE783", 2000);
                    }
                }
            }, ThemeResourceHelper.HexBrush("#DC2626"), ThemeResourceHelper.HexBrush("#DC2626"));
        }

        popup.Child = panel;
        // BeginInvoke defers setting IsOpen until the dispatcher has finished its current work,
        // such as the mouse event that raised the menu.
        Dispatcher.BeginInvoke(new Action(() => popup.IsOpen = true));
    }
}
