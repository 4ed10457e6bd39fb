/*
 * Editor of a user topic preset for the chat window: name, description, system prompt, colour,
 * Segoe MDL2 symbol and the tab (Chat, Cowork, Code) it belongs to. OK closes with DialogResult
 * true once a name is filled in.
 */
using System.Windows;
using System.Windows.Controls;
using static TortaRio.Views.DialogForm;

namespace TortaRio.Views;

public sealed class CustomPresetDialog : Window
{
    private readonly TextBox _name, _description, _prompt, _color, _symbol;
    private readonly ComboBox _tab;

    public string PresetName => _name.Text.Trim();
    public string PresetDescription => _description.Text.Trim();
    public string PresetSystemPrompt => _prompt.Text;
    public string PresetColor => _color.Text.Trim();
    public string PresetSymbol => _symbol.Text;
    public string PresetTab => (_tab.SelectedItem as string) ?? "Chat";

    public CustomPresetDialog(string name, string description, string systemPrompt, string color, string symbol, string tab)
    {
        var form = Begin(this, "사용자 프리셋", 460);
        _name = Field(form, "이름", name);
        _description = Field(form, "설명", description);
        _prompt = Field(form, "시스템 프롬프트", systemPrompt);
        _prompt.AcceptsReturn = true;
        _prompt.TextWrapping = TextWrapping.Wrap;
        _prompt.MinHeight = 90;
        _color = Field(form, "색상 (#RRGGBB)", color);
        _symbol = Field(form, "기호 (Segoe MDL2)", symbol);
        _symbol.FontFamily = ThemeResourceHelper.SegoeMdl2;
        Label(form, "탭");
        _tab = new ComboBox { ItemsSource = new[] { "Chat", "Cowork", "Code" }, SelectedItem = tab is "Cowork" or "Code" ? tab : "Chat", Margin = new Thickness(0, 0, 0, 8) };
        form.Children.Add(_tab);

        Finish(this, form, () =>
        {
            if (PresetName.Length > 0) return true;
            _name.Focus();
            return false;
        });
    }
}
