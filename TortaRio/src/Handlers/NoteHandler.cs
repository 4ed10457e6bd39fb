/*
 * The "note" prefix: quick notes. "note" lists the saved notes, newest first; "note <text>" offers
 * to save the text, Enter on a saved note copies it, and the launcher's Delete key removes it through
 * DeleteNote. Notes live one a line, after their time, in notes.txt beside the settings file; a saved
 * note's item carries its whole line as its Data.
 */
using TortaRio.Services;

namespace TortaRio.Handlers;

public class NoteHandler : IActionHandler
{
    private static readonly string _path = Path.Combine(Path.GetDirectoryName(SettingsService.SettingsPath)!, "notes.txt");

    public string Prefix => "note";

    public PluginMetadata Metadata => new("Note", "빠른 메모", "1.0", "AX", "간단한 메모를 저장하고 불러오기");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var items = new List<LauncherItem>();
        var text = query.Trim();
        if (text.Length > 0)
            items.Add(new LauncherItem($"메모 저장: {text}", "Enter로 저장", null, ("save", text), null, "\uE74E"));
        items.AddRange(ReadNotes()
            .Where(n => text.Length == 0 || n.Text.Contains(text, StringComparison.OrdinalIgnoreCase))
            .Select(n => new LauncherItem(n.Text, $"{n.When}  ·  Enter: 복사  ·  Delete: 삭제", null, n.Line, null, "\uE70B")));
        if (items.Count == 0)
            items.Add(new LauncherItem("저장된 메모가 없습니다", "note 내용 으로 메모를 저장하세요", null, null, null, "\uE70B"));
        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        switch (item.Data)
        {
            case ("save", string text):
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.AppendAllText(_path, $"{DateTime.Now:yyyy-MM-dd HH:mm}\t{text.ReplaceLineEndings(" ")}\n");
                NotificationService.Notify("메모", "메모를 저장했습니다.");
                break;
            case string line:
                var copied = line.Split('\t', 2)[^1];
                System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.Clipboard.SetText(copied));
                NotificationService.Notify("메모", "클립보드에 복사했습니다.");
                break;
        }
        return Task.CompletedTask;
    }

    /// <summary>Removes the saved note whose line is given (an item's Data).</summary>
    public static void DeleteNote(string line)
    {
        if (!File.Exists(_path)) return;
        var lines = File.ReadAllLines(_path).ToList();
        if (lines.Remove(line)) File.WriteAllLines(_path, lines);
    }

    private static IEnumerable<(string When, string Text, string Line)> ReadNotes() =>
        File.Exists(_path)
            ? Enumerable.Reverse(File.ReadAllLines(_path))
                .Select(l => (Line: l, Parts: l.Split('\t', 2))).Where(p => p.Parts.Length == 2).Select(p => (p.Parts[0], p.Parts[1], p.Line))
            : [];
}
