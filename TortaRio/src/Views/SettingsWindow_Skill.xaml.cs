/*
 * Imports and exports skill packages as zip files from the settings window. Import asks for one
 * zip, passes it to SkillService.ImportSkills and reports the count returned, treating zero as
 * failure. Export builds a borderless popup in code that lists every skill in SkillService.Skills
 * as an unchecked checkbox. Its export button collects the checked skills, asks for a destination
 * folder and calls SkillService.ExportSkill for each one, counting only non-null results. The
 * popup is modal over the settings window and closes on cancel, on Escape, or after an export
 * attempt.
 */
using TortaRio.Services.Agent;
using Microsoft.Win32;
using TortaRio.UI;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TortaRio.Views;

public partial class SettingsWindow
{
    // ─── 스킬 가져오기 / 내보내기 ────────────────────────────────────────────
    // 단일 zip 파일로 스킬 1개(.skill.md + 자식 .agent.md + references)를 묶어 공유.

    private void SkillImport_Click(object sender, MouseButtonEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "스킬 패키지 (*.zip)|*.zip",
            Title  = "가져올 스킬 zip 파일을 선택하세요",
        };
        if (dlg.ShowDialog() != true) return;

        // The return value is the number of skills imported, and zero is reported with the message
        // that the zip must contain a skill file.
        int imported = SkillService.ImportSkills(dlg.FileName);
        if (imported > 0)
            CustomMessageBox.Show($"스킬 {imported}개를 성공적으로 가져왔습니��.\n스킬 목록이 갱신됩니다.", "스킬 가져오기");
        else
            CustomMessageBox.Show("스킬 가져오기에 실패했습니다.\nzip 파일에 .skill.md 또는 SKILL.md 파일이 포함되어야 합니다.", "스킬 가져오기");
    }

    private void SkillExport_Click(object sender, MouseButtonEventArgs e)
    {
        var skills = SkillService.Skills;
        // With no skills, the user gets a message and the popup is never built.
        if (skills.Count == 0)
        {
            CustomMessageBox.Show("내보낼 스킬이 없습니다.", "스킬 내보내기");
            return;
        }

        // The window has no chrome and a transparent background, so the rounded, shadowed Border
        // below forms its whole visible frame; SizeToContent fits it to the list, up to 450 high.
        var popup = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            MaxHeight = 450,
        };

        // TryFindResource returns null for a missing theme key, so each brush falls back to a
        // fixed color instead of failing.
        var panelBg = TryFindResource("LauncherBackground") as Brush
            ?? System.Windows.Media.Brushes.White;
        var textColor = TryFindResource("PrimaryText") as Brush
            ?? System.Windows.Media.Brushes.Black;
        var subText = TryFindResource("SecondaryText") as Brush
            ?? System.Windows.Media.Brushes.Gray;

        var border = new Border
        {
            Background = panelBg,
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(20),
            MinWidth = 360,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 20, ShadowDepth = 4, Opacity = 0.3,
                Color = System.Windows.Media.Colors.Black,
            },
        };

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = "내보낼 스킬 선택",
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = textColor,
            Margin = new Thickness(0, 0, 0, 12),
        });

        // 체크박스 목록
        var checkBoxes = new List<(CheckBox cb, SkillDefinition skill)>();
        var stack = new StackPanel();
        foreach (var skill in skills)
        {
            var cb = new CheckBox
            {
                Content = $"/{skill.Name} — {skill.Label}",
                FontSize = 12.5,
                Foreground = textColor,
                Margin = new Thickness(0, 3, 0, 3),
                IsChecked = false,
            };
            // Each checkbox is kept paired with its SkillDefinition, so the export handler can map
            // checked boxes straight back to skills.
            checkBoxes.Add((cb, skill));
            stack.Children.Add(cb);
        }

        // The list scrolls once it passes 280, which keeps the title and button row inside the
        // popup's height limit.
        var scrollStack = new ScrollViewer
        {
            Content = stack,
            MaxHeight = 280,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        panel.Children.Add(scrollStack);

        // 버튼 행
        var buttons = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0),
        };

        // Both buttons are Borders that react only to a left mouse release, so keyboard users
        // close the popup through the Escape handler instead.
        var cancelBtn = new Border
        {
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0F1F5")!),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 7, 16, 7),
            Margin = new Thickness(0, 0, 8, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = new TextBlock { Text = "취소", FontSize = 12, Foreground = subText },
        };
        cancelBtn.MouseLeftButtonUp += (_, _) => popup.Close();
        buttons.Children.Add(cancelBtn);

        var exportBtn = new Border
        {
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4B5EFC")!),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 7, 16, 7),
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = new TextBlock { Text = "내보내기", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = System.Windows.Media.Brushes.White },
        };
        exportBtn.MouseLeftButtonUp += (_, _) =>
        {
            // Checkbox states are read when export is clicked, so the selection made just before
            // the click is the one exported.
            var selected = checkBoxes.Where(x => x.cb.IsChecked == true).Select(x => x.skill).ToList();
            // With nothing checked, the popup stays open so the user can select skills.
            if (selected.Count == 0)
            {
                CustomMessageBox.Show("내보낼 스킬을 선택하세요.", "스킬 내보내기");
                return;
            }

            var fdlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "스킬 zip을 저장할 폴더를 선택하세요",
            };
            // Cancelling the folder picker returns without closing the popup.
            if (fdlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

            int exported = 0;
            foreach (var skill in selected)
            {
                // ExportSkill yields null for a skill it could not write. For example, with three
                // selected and one null result, the message reports 2.
                if (SkillService.ExportSkill(skill, fdlg.SelectedPath) is not null)
                    exported++;
            }

            // The popup closes before the result message appears, whether or not any export
            // succeeded.
            popup.Close();

            if (exported > 0)
                CustomMessageBox.Show($"{exported}개 스킬을 내보냈습니다.\n경로: {fdlg.SelectedPath}", "스킬 내보내기");
            else
                CustomMessageBox.Show("내보내기에 실패했습니다.", "스킬 내보내기");
        };
        buttons.Children.Add(exportBtn);

        panel.Children.Add(buttons);
        border.Child = panel;
        popup.Content = border;
        // Escape is the only keyboard way to close, since the window has no title bar or close
        // button.
        popup.KeyDown += (_, ke) => { if (ke.Key == Key.Escape) popup.Close(); };
        popup.ShowDialog();
    }
}
