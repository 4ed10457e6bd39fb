/*
 * Lists the actions a user can take on a found file, and the data of one such action item.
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

/// <summary>An action item's data: the file or folder it acts on and what it does.</summary>
public record FileActionData(string Path, FileAction Action);
