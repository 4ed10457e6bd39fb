/*
 * A WPF window gathers files from a file dialog, a folder picker or drag-and-drop into an
 * observable list of RenameEntry rows, proposes a new name for each from a pattern, flags name
 * collisions and renames the files on disk on request. Each option change and each add or remove
 * from the pickers or drops goes through UpdatePreviews, which recomputes every new name from the
 * row's list position and then marks conflicts. RefreshUI then updates the counters and
 * empty-state panels from the flags that pass left behind. The three private fields hold the
 * options UpdatePreviews reads on every pass. RenameEntry raises change notifications so the grid
 * and its StatusText column follow each recomputation.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using TortaRio.Services;

namespace TortaRio.Views;

public partial class BatchRenameWindow : Window
{
    /// <summary>
    /// Row order matters: a row's index here is its counter position for {n}, so removing a row
    /// renumbers every row after it.
    /// </summary>
    private readonly ObservableCollection<RenameEntry> _entries = new();
    private bool _keepExt = true;
    private bool _regexMode = false;
    /// <summary>
    /// Only replaced when the box holds a non-negative integer, so invalid input leaves the last
    /// valid start number in effect.
    /// </summary>
    private int  _startNumber = 1;

    public BatchRenameWindow()
    {
        InitializeComponent();
        PreviewGrid.ItemsSource = _entries;
        // Each single add or remove refreshes the counters, but conflict counts only change once
        // UpdatePreviews has rerun.
        _entries.CollectionChanged += (_, _) => RefreshUI();

        // 창 전체에서 드래그앤드롭 수신
        Drop += Window_Drop;
        DragOver += Window_DragOver;
        DragLeave += (_, _) => DropHintOverlay.Visibility = Visibility.Collapsed;
    }

    // ── 외부 경로 추가 ────────────────────────────────────────────────────────

    public void AddFiles(IEnumerable<string> paths)
    {
        foreach (var p in paths)
        {
            // Directories and missing paths are skipped without notice.
            if (!File.Exists(p)) continue;
            // Paths are compared case-insensitively, so the same file given twice with different
            // casing is listed once.
            if (_entries.Any(e => string.Equals(e.OriginalPath, p, StringComparison.OrdinalIgnoreCase)))
                continue;

            _entries.Add(new RenameEntry
            {
                OriginalPath = p,
                OriginalName = Path.GetFileName(p),
            });
        }
        // Runs once after all adds so the new rows get names and conflict flags together.
        UpdatePreviews();
    }

    // ── 이름 생성 로직 ────────────────────────────────────────────────────────

    private static string ApplyPattern(
        string pattern, string originalName, string ext,
        int index, int startNum, bool keepExt, bool regexMode)
    {
        if (regexMode)
        {
            // 정규식 모드: "/find-pattern/replace/" 형식 파싱
            var m = Regex.Match(pattern, @"^/(.+?)/([^/]*)/?$");
            // The pattern must look like /find/replace/ with the last slash optional; the replace
            // part cannot contain '/', e.g. "/(old)/(new)/" gives find "(old)" and replace
            // "(new)".
            if (m.Success)
            {
                var findPat = m.Groups[1].Value;
                var replace = m.Groups[2].Value;
                try
                {
                    // Works on the base name without extension, and the replacement follows .NET
                    // substitution syntax such as $1. Example: "photo_01" with find "photo" and
                    // replace "img" gives "img_01", and keepExt then adds ".jpg".
                    var result = Regex.Replace(originalName, findPat, replace);
                    // The extension is not added a second time if the replacement already ends
                    // with it; with keepExt off the result has no extension.
                    if (keepExt && !string.IsNullOrEmpty(ext) && !result.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                        result += ext;
                    return result;
                }
                catch { return originalName + ext; } // 정규식 오류 시 원본 유지
            }
            return originalName + ext; // 패턴 미완성 시 원본 유지
        }
        else
        {
            // 변수 치환 모드 (지원 변수 {n}, {n:3}, {name}, {orig}, {date}, {ext})
            int num = index + startNum;
            var result = pattern;

            // {n:3} 포맷 지원
            result = Regex.Replace(result, @"\{n:(\d+)\}", rm =>
            {
                if (int.TryParse(rm.Groups[1].Value, out int w))
                    return num.ToString($"D{w}");
                return num.ToString();
            });

            // {date:FORMAT} 포맷 지원 (C# DateTime 포맷)
            result = Regex.Replace(result, @"\{date:([^}]+)\}", rm =>
            {
                // An invalid format string throws, and the date then falls back to yyyy-MM-dd; the
                // date is always today, not the file's date.
                try { return DateTime.Today.ToString(rm.Groups[1].Value); }
                catch { return DateTime.Today.ToString("yyyy-MM-dd"); }
            });

            // 단순 변수 치환
            result = result
                .Replace("{n}",    num.ToString())
                .Replace("{name}", originalName)
                .Replace("{orig}", originalName)
                .Replace("{date}", DateTime.Today.ToString("yyyy-MM-dd"))
                .Replace("{ext}",  ext.TrimStart('.'));

            // 확장자 기본 보존
            if (keepExt && !string.IsNullOrEmpty(ext) && !result.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                result += ext;

            return result;
        }
    }

    private void UpdatePreviews()
    {
        // Falls back to a default pattern when PatternBox is null.
        var pattern = PatternBox?.Text ?? "{n}_{name}";
        int start   = _startNumber;
        var keepExt = _keepExt;
        var regex   = _regexMode;

        // 새 이름 계산
        for (int i = 0; i < _entries.Count; i++)
        {
            var e    = _entries[i];
            var ext  = Path.GetExtension(e.OriginalPath);
            var name = Path.GetFileNameWithoutExtension(e.OriginalPath);
            // The index passed is the row's current position, which feeds the {n} counter.
            e.NewName = ApplyPattern(pattern, name, ext, i, start, keepExt, regex);
        }

        // 충돌 감지: 같은 폴더 내 중복 이름
        var groups = _entries.GroupBy(
            e => Path.Combine(Path.GetDirectoryName(e.OriginalPath) ?? "", e.NewName),
            StringComparer.OrdinalIgnoreCase);

        var conflictSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in groups)
        {
            if (g.Count() > 1)
                foreach (var e in g) conflictSet.Add(e.OriginalPath);
        }

        // 기존 파일과의 충돌 (새 이름이 존재하는 다른 파일과 겹치는 경우)
        foreach (var e in _entries)
        {
            var target = Path.Combine(Path.GetDirectoryName(e.OriginalPath) ?? "", e.NewName);
            // A target that already exists on disk also conflicts unless it is the row's own file,
            // so an unchanged name is not a conflict. Disk files that other rows would rename away
            // still count, so in a chain a→b, b→c the first row is flagged.
            bool existsConflict = conflictSet.Contains(e.OriginalPath)
                || (File.Exists(target) && !string.Equals(target, e.OriginalPath,
                        StringComparison.OrdinalIgnoreCase));
            e.HasConflict = existsConflict;
        }

        RefreshUI();
    }

    private void RefreshUI()
    {
        int total    = _entries.Count;
        // Reads flags only, so the count reflects the last UpdatePreviews pass.
        int conflicts= _entries.Count(e => e.HasConflict);

        FileCountBadge.Text = total > 0 ? $"— {total}개 파일" : "";
        EmptyState.Visibility  = total == 0 ? Visibility.Visible : Visibility.Collapsed;
        PreviewGrid.Visibility = total == 0 ? Visibility.Collapsed : Visibility.Visible;
        ConflictLabel.Text     = conflicts > 0 ? $"⚠ 충돌 {conflicts}개" : "";
    }

    // ── 툴바 이벤트 ───────────────────────────────────────────────────────────

    private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            DragMove();
    }

    private void BtnClose_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => Close();

    private void PatternBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        => UpdatePreviews();

    private void StartNumberBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Previews are recomputed even when the input is rejected.
        if (int.TryParse(StartNumberBox.Text, out int n) && n >= 0)
            _startNumber = n;
        UpdatePreviews();
    }

    private void BtnModeVar_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _regexMode = false;
        SetModeUI();
        UpdatePreviews();
    }

    private void BtnModeRegex_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _regexMode = true;
        SetModeUI();
        // Seeds an example pattern when the box does not already start with '/', since anything
        // else would fail the /find/replace/ match and leave names unchanged.
        if (string.IsNullOrWhiteSpace(PatternBox.Text) || !PatternBox.Text.StartsWith('/'))
            PatternBox.Text = "/(old)/(new)/";
        UpdatePreviews();
    }

    private void SetModeUI()
    {
        var accent   = TryFindResource("AccentColor")     as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.DodgerBlue;
        var secText  = TryFindResource("SecondaryText")   as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;
        // A translucent white brush marks the inactive mode button.
        var inactive = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromArgb(24, 255, 255, 255));

        if (_regexMode)
        {
            BtnModeVar.Background   = inactive;
            BtnModeVarText.Foreground = secText;
            BtnModeRegex.Background = accent;
            BtnModeRegexText.Foreground = System.Windows.Media.Brushes.White;
        }
        else
        {
            BtnModeVar.Background   = accent;
            BtnModeVarText.Foreground = System.Windows.Media.Brushes.White;
            BtnModeRegex.Background = inactive;
            BtnModeRegexText.Foreground = secText;
        }
    }

    private void ExtToggle_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _keepExt = !_keepExt;
        var accent   = TryFindResource("AccentColor") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.DodgerBlue;
        var inactive = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(64, 255, 255, 255));
        ExtToggle.Background = _keepExt ? accent : inactive;
        // The thumb sits to the right when extensions are kept.
        ExtThumb.HorizontalAlignment = _keepExt ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left;
        ExtThumb.Margin = _keepExt ? new Thickness(0,0,1,0) : new Thickness(1,0,0,0);
        UpdatePreviews();
    }

    private void BtnHint_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => HintPopup.IsOpen = !HintPopup.IsOpen;

    // ── 파일/폴더 추가 ────────────────────────────────────────────────────────

    private void BtnAddFolder_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "파일이 있는 폴더를 선택하세요",
            ShowNewFolderButton = false,
        };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

        // Only top-level files are taken, and sorting them makes the {n} numbering follow name
        // order.
        var files = Directory.GetFiles(dialog.SelectedPath);
        Array.Sort(files);
        AddFiles(files);
    }

    private void BtnAddFiles_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        using var dialog = new System.Windows.Forms.OpenFileDialog
        {
            Title = "이름변경할 파일 선택",
            Multiselect = true,
            Filter = "모든 파일 (*.*)|*.*",
        };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

        var sorted = dialog.FileNames.OrderBy(f => f).ToArray();
        AddFiles(sorted);
    }

    private void BtnRemoveSelected_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Copied to a list first, because removing rows while enumerating the grid's selection
        // would change that selection mid-loop.
        var selected = PreviewGrid.SelectedItems.OfType<RenameEntry>().ToList();
        foreach (var item in selected) _entries.Remove(item);
        UpdatePreviews();
    }

    private void BtnClearAll_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _entries.Clear();  // CollectionChanged → RefreshUI 자동 호출
        RefreshUI();
    }

    // ── 실행 ─────────────────────────────────────────────────────────────────

    private void BtnApply_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Unchanged names and rows flagged at the last preview are skipped, so a conflicting row
        // is never moved.
        var toRename = _entries
            .Where(en => en.NewName != en.OriginalName && !en.HasConflict)
            .ToList();

        if (toRename.Count == 0)
        {
            NotificationService.Notify(
                "배치 이름변경",
                "변경할 파일이 없습니다. 패턴을 확인하거나 충돌을 해소하세요.");
            return;
        }

        int success = 0, failed = 0;
        foreach (var entry in toRename)
        {
            try
            {
                var dir  = Path.GetDirectoryName(entry.OriginalPath) ?? "";
                var dest = Path.Combine(dir, entry.NewName);
                // File.Move throws when the destination exists or the file is locked; the failure
                // is logged and counted and the loop goes on.
                File.Move(entry.OriginalPath, dest);
                // The row now points at the renamed file, so the next preview treats the new name
                // as the original.
                entry.OriginalPath = dest;
                entry.OriginalName = entry.NewName;
                success++;
            }
            catch (Exception ex)
            {
                TortaRio.Services.LogService.Warn($"배치 이름변경 실패: {entry.OriginalPath} → {entry.NewName} — {ex.Message}");
                failed++;
            }
        }

        // Names are recomputed from the renamed files, so a pattern like "{n}_{name}" turns
        // "1_a.txt" into "1_1_a.txt" and the row shows as pending again.
        UpdatePreviews();
        
        var msg = failed > 0 
            ? $"{success}개 이름변경 완료, {failed}개 실패" 
            : $"{success}개 파일 이름변경 완료";
        NotificationService.Notify("TortaRio", msg);
        LogService.Info($"배치 이름변경: {msg}");
    }

    // ── 드래그앤드롭 ──────────────────────────────────────────────────────────

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effects = DragDropEffects.Copy;
            DropHintOverlay.Visibility = Visibility.Visible;
        }
        else
            e.Effects = DragDropEffects.None;

        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        DropHintOverlay.Visibility = Visibility.Collapsed;
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;

        // Dropped files keep their drop order, while a dropped folder adds its top-level files
        // sorted by name.
        var dropped = (string[])e.Data.GetData(DataFormats.FileDrop);
        var collected = new List<string>();

        foreach (var d in dropped)
        {
            if (File.Exists(d))
                collected.Add(d);
            else if (Directory.Exists(d))
                collected.AddRange(Directory.GetFiles(d).OrderBy(f => f));
        }

        AddFiles(collected);
    }
}

// ── 데이터 모델 ────────────────────────────────────────────────────────────────

public class RenameEntry : INotifyPropertyChanged
{
    /// <summary>
    /// Raises no change notification, unlike the other properties.
    /// </summary>
    public string OriginalPath { get; set; } = "";
    private string _originalName = "";
    public string OriginalName
    {
        get => _originalName;
        // Each setter also raises StatusText, since that value is derived from all three
        // properties.
        set { _originalName = value; OnPropertyChanged(); OnPropertyChanged(nameof(StatusText)); }
    }

    private string _newName = "";
    public string NewName
    {
        get => _newName;
        set { _newName = value; OnPropertyChanged(); OnPropertyChanged(nameof(StatusText)); }
    }

    private bool _hasConflict = false;
    public bool HasConflict
    {
        get => _hasConflict;
        set { _hasConflict = value; OnPropertyChanged(); OnPropertyChanged(nameof(StatusText)); }
    }

    /// <summary>
    /// A conflict takes precedence over an unchanged name; an unchanged row shows "─" and a pending
    /// rename shows "✓".
    /// </summary>
    public string StatusText => HasConflict ? "⚠ 충돌"
        : OriginalName == NewName ? "─"
        : "✓";

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
