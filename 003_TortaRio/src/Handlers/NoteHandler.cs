/*
 * The "note" prefix: quick notes. "note" lists the saved notes, newest first; "note <text>" offers
 * to save the text, and Enter on a saved note copies it. Notes live one a line, after their time,
 * in notes.txt beside the settings file.
 */
using TortaRio.Services;

namespace TortaRio.Handlers;

public class NoteHandler : IActionHandler
{
    private readonly string _path = Path.Combine(Path.GetDirectoryName(SettingsService.SettingsPath)!, "notes.txt");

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
            .Select(n => new LauncherItem(n.Text, $"{n.When}  ·  Enter: 복사", null, ("copy", n.Text), null, "\uE70B")));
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
            case ("copy", string text):
                System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.Clipboard.SetText(text));
                NotificationService.Notify("메모", "클립보드에 복사했습니다.");
                break;
        }
        return Task.CompletedTask;
    }

    private IEnumerable<(string When, string Text)> ReadNotes() =>
        File.Exists(_path)
            ? Enumerable.Reverse(File.ReadAllLines(_path))
                .Select(l => l.Split('\t', 2)).Where(p => p.Length == 2).Select(p => (p[0], p[1]))
            : [];
}
