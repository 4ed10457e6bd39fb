/*
 * Lists the actions a user can take on a found file.
 */
namespace TortaRio.ViewModels;

public enum FileAction
{
    CopyPath,
    CopyFullPath,
    OpenExplorer,
    RunAsAdmin,
    OpenTerminal,
    ShowProperties,
    Rename,
    DeleteToRecycleBin,
}
