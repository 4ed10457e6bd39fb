/*
 * File actions that the chat window's file tree offers through a dialog: renaming asks for the new
 * name and moves the file or folder within its own folder.
 */
using System.Windows;

namespace TortaRio.Views;

internal static class WindowActionHelper
{
    /// <summary>Asks for a new name and renames the file or folder in place; an existing target is refused.</summary>
    public static void InvokeRename(string path, Window owner)
    {
        var name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar));
        var dlg = new InputDialog("이름 바꾸기", "새 이름:", name) { Owner = owner };
        if (dlg.ShowDialog() != true) return;
        var newName = dlg.ResponseText.Trim();
        if (newName.Length == 0 || newName == name || newName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return;
        var target = Path.Combine(Path.GetDirectoryName(path) ?? "", newName);
        if (File.Exists(target) || Directory.Exists(target))
        {
            CustomMessageBox.Show($"'{newName}' 이(가) 이미 있습니다.", "이름 바꾸기");
            return;
        }
        if (Directory.Exists(path)) Directory.Move(path, target);
        else File.Move(path, target);
    }
}
