/*
 * Holds the row and item models that the settings and statistics screens bind to. The editable
 * rows (templates, model endpoints and snippets) implement INotifyPropertyChanged. Each setter
 * stores the value and then raises change notice for its own name and for any computed display
 * property that reads that field, so bound labels refresh. The statistics items are init-only
 * records that the caller fills in once. Bar sizes, ranks and labels are calculated by the caller,
 * and these classes only expose them. The theme cards, colour rows, batch commands and app
 * shortcuts are the settings screen's list rows.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace TortaRio.ViewModels;

public class PromptTemplateRow : INotifyPropertyChanged
{
    private string _name = "", _content = "", _icon = "\uE8BD";
    public string Name { get => _name; set { _name = value; OnPropertyChanged(); } }
    public string Content { get => _content; set { _content = value; OnPropertyChanged(); OnPropertyChanged(nameof(Preview)); } }
    public string Icon { get => _icon; set { _icon = value; OnPropertyChanged(); } }
    /// <summary>
    /// Long content is cut to 57 characters plus an ellipsis, so the preview stays at 58
    /// characters. For example, 100 characters become 57 characters followed by the ellipsis.
    /// Content of 60 characters or fewer is shown whole. Newlines are turned into spaces in both
    /// cases.
    /// </summary>
    public string Preview => Content.Length > 60 ? Content[..57].Replace("\n", " ") + "…" : Content.Replace("\n", " ");

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

public class RegisteredModelRow : INotifyPropertyChanged
{
    private string _alias = "", _encryptedModelName = "", _service = "ollama", _endpoint = "", _apiKey = "";
    private string _authType = "bearer";
    public string Alias { get => _alias; set { _alias = value; OnPropertyChanged(); } }
    /// <summary>
    /// MaskedModelName depends only on whether this field is empty, so it is notified here too.
    /// </summary>
    public string EncryptedModelName { get => _encryptedModelName; set { _encryptedModelName = value; OnPropertyChanged(); OnPropertyChanged(nameof(MaskedModelName)); } }
    public string Service { get => _service; set { _service = value; OnPropertyChanged(); OnPropertyChanged(nameof(ServiceLabel)); } }
    public string Endpoint { get => _endpoint; set { _endpoint = value; OnPropertyChanged(); OnPropertyChanged(nameof(EndpointDisplay)); } }
    public string ApiKey { get => _apiKey; set { _apiKey = value; OnPropertyChanged(); } }
    public string AuthType { get => _authType; set { _authType = value; OnPropertyChanged(); OnPropertyChanged(nameof(AuthLabel)); } }
    /// <summary>
    /// Only the exact value "cp4d" gives CP4D. An empty or unknown auth type is labelled Bearer.
    /// </summary>
    public string AuthLabel => _authType == "cp4d" ? "CP4D" : "Bearer";
    private string _cp4dUrl = "", _cp4dUsername = "", _cp4dPassword = "";
    public string Cp4dUrl { get => _cp4dUrl; set { _cp4dUrl = value; OnPropertyChanged(); } }
    public string Cp4dUsername { get => _cp4dUsername; set { _cp4dUsername = value; OnPropertyChanged(); } }
    public string Cp4dPassword { get => _cp4dPassword; set { _cp4dPassword = value; OnPropertyChanged(); } }
    /// <summary>
    /// When no endpoint is set, a fixed placeholder is shown instead of a blank cell.
    /// </summary>
    public string EndpointDisplay => string.IsNullOrEmpty(_endpoint) ? "(기본 서버)" : _endpoint;
    /// <summary>
    /// The stored value never reaches the display. Any non-empty name shows the same fixed-length
    /// bullets, and an empty one shows a placeholder.
    /// </summary>
    public string MaskedModelName => string.IsNullOrEmpty(_encryptedModelName) ? "(미등록)" : "••••••••";
    /// <summary>
    /// Any service other than "vllm", including an empty one, is labelled Ollama.
    /// </summary>
    public string ServiceLabel => _service == "vllm" ? "vLLM" : "Ollama";

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

public class SnippetRowModel : INotifyPropertyChanged
{
    private string _key = "", _name = "", _content = "";
    public string Key { get => _key; set { _key = value; OnPropertyChanged(); } }
    public string Name { get => _name; set { _name = value; OnPropertyChanged(); } }
    public string Content { get => _content; set { _content = value; OnPropertyChanged(); OnPropertyChanged(nameof(Preview)); } }
    /// <summary>
    /// The cutoff is 50 here. A 51-character text becomes 47 characters plus an ellipsis.
    /// </summary>
    public string Preview => Content.Length > 50 ? Content[..47].Replace("\n", " ") + "…" : Content.Replace("\n", " ");

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

public class DayBarItem
{
    public string DateLabel { get; init; } = "";
    public string DayLabel { get; init; } = "";
    public int Value { get; init; }
    public string ValueLabel { get; init; } = "";
    public double BarHeight { get; init; }
    public bool IsToday { get; init; }
    public string ToolTipText { get; init; } = "";
    /// <summary>
    /// A zero or negative Value counts as no data.
    /// </summary>
    public bool HasData => Value > 0;
}

public class CommandStatItem
{
    public string Command { get; init; } = "";
    public int Count { get; init; }
    public int Rank { get; init; }
    /// <summary>
    /// The width is given as-is by the caller; no scaling happens here.
    /// </summary>
    public double BarWidth { get; init; }
}

public class FavoriteStatItem
{
    public string Name { get; init; } = "";
    public string Path { get; init; } = "";
    public string Icon { get; init; } = "\uE8B7";
    public bool Exists { get; init; }
    public int Rank { get; init; }
}

public class TabRatioItem
{
    public string TabName { get; init; } = "";
    public int Count { get; init; }
    public double Percentage { get; init; }
    public string PercentLabel { get; init; } = "";
    /// <summary>
    /// This default applies when the caller sets no brush.
    /// </summary>
    public Brush Color { get; init; } = Brushes.MediumSlateBlue;
    public double BarWidth { get; init; }
}

/// <summary>A theme card: its key, name and the preview colours; the view model marks the selected one.</summary>
public class ThemeCardModel : INotifyPropertyChanged
{
    private bool _isSelected;
    public string Key { get; init; } = "";
    public string Name { get; init; } = "";
    public string PreviewBackground { get; init; } = "";
    public string PreviewText { get; init; } = "";
    public string PreviewSubText { get; init; } = "";
    public string PreviewAccent { get; init; } = "";
    public string PreviewItem { get; init; } = "";
    public string PreviewBorder { get; init; } = "";
    public bool IsSelected { get => _isSelected; set { _isSelected = value; OnPropertyChanged(); } }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

/// <summary>A batch command alias: its key, the command line and whether its window shows.</summary>
public class BatchCommandModel
{
    public string Key { get; set; } = "";
    public string Command { get; set; } = "";
    public bool ShowWindow { get; set; }
}

/// <summary>An app, URL or folder shortcut alias.</summary>
public class AppShortcutModel
{
    public string Key { get; set; } = "";
    public string Description { get; set; } = "";
    public string Target { get; set; } = "";
    public string Type { get; set; } = "app";
}

/// <summary>One editable colour of the custom theme: its label, the CustomThemeColors property it writes and its hex value.</summary>
public class ColorRowModel : INotifyPropertyChanged
{
    private string _hex;
    public ColorRowModel(string label, string property, string hex)
    {
        Label = label;
        Property = property;
        _hex = hex;
    }
    public string Label { get; }
    public string Property { get; }
    public string Hex { get => _hex; set { _hex = value; OnPropertyChanged(); } }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
