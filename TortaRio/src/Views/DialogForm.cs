/*
 * What the code-built dialogs (CustomPresetDialog, ModelRegistrationDialog) share: the window
 * settings and empty form they start from, the labelled rows they stack into it, and the OK/Cancel
 * row they end with.
 */
using System.Windows;
using System.Windows.Controls;

namespace TortaRio.Views;

internal static class DialogForm
{
    /// <summary>Sets up the dialog window (fixed width, height from its content, centred on its owner) and returns its empty form.</summary>
    public static StackPanel Begin(Window dialog, string title, double width)
    {
        dialog.Title = title;
        dialog.Width = width;
        dialog.SizeToContent = SizeToContent.Height;
        dialog.ResizeMode = ResizeMode.NoResize;
        dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        dialog.SetResourceReference(Control.BackgroundProperty, "LauncherBackground");
        return new StackPanel { Margin = new Thickness(18) };
    }

    /// <summary>Adds the OK/Cancel row and shows the form; OK closes with DialogResult true once accept returns true.</summary>
    public static void Finish(Window dialog, StackPanel form, Func<bool> accept)
    {
        var ok = new Button { Content = "확인", Width = 80, IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
        var cancel = new Button { Content = "취소", Width = 80, IsCancel = true };
        ok.Click += (_, _) => { if (accept()) dialog.DialogResult = true; };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        form.Children.Add(buttons);
        dialog.Content = form;
    }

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
