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
        Title = "사용자 프리셋";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "LauncherBackground");

        var form = new StackPanel { Margin = new Thickness(18) };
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

        var ok = new Button { Content = "확인", Width = 80, IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
        var cancel = new Button { Content = "취소", Width = 80, IsCancel = true };
        ok.Click += (_, _) =>
        {
            if (PresetName.Length == 0) { _name.Focus(); return; }
            DialogResult = true;
        };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        form.Children.Add(buttons);
        Content = form;
    }
}
