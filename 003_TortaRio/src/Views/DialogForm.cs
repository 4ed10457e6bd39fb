/*
 * The labelled rows that the code-built dialogs (CustomPresetDialog, ModelRegistrationDialog) stack
 * into their forms.
 */
using System.Windows;
using System.Windows.Controls;

namespace TortaRio.Views;

internal static class DialogForm
{
    public static void Label(Panel form, string text)
    {
        var t = new TextBlock { Text = text, Margin = new Thickness(0, 0, 0, 3) };
        t.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryText");
        form.Children.Add(t);
    }

    public static TextBox Field(Panel form, string label, string value)
    {
        Label(form, label);
        var box = new TextBox { Text = value, Margin = new Thickness(0, 0, 0, 8) };
        form.Children.Add(box);
        return box;
    }
}
