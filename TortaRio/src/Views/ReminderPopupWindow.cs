/*
 * The work-time reminder: a small topmost card with a quote and today's usage time. It opens in
 * the screen corner that the reminder settings name and closes itself after their display time,
 * or on a click.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TortaRio.Services;

namespace TortaRio.Views;

public sealed class ReminderPopupWindow : FloatingWindow
{
    public ReminderPopupWindow(string text, string author, TimeSpan usage, SettingsService settings)
    {
        ShowActivated = false;
        Width = 340;
        SizeToContent = SizeToContent.Height;

        var stack = new StackPanel();
        stack.Children.Add(Line($"⏰ 오늘 사용 시간 {(int)usage.TotalHours}시간 {usage.Minutes}분", 12, "SecondaryText"));
        var quote = Line(text, 14, "PrimaryText");
        quote.Margin = new Thickness(0, 8, 0, 4);
        stack.Children.Add(quote);
        if (!string.IsNullOrWhiteSpace(author))
        {
            var by = Line("— " + author, 12, "SecondaryText");
            by.HorizontalAlignment = HorizontalAlignment.Right;
            stack.Children.Add(by);
        }
        SetFrame(stack, 12, 1, new Thickness(16, 12, 16, 12)).Cursor = Cursors.Hand;
        MouseLeftButtonUp += (_, _) => Close();

        var corner = settings.Settings.Reminder.Corner ?? "bottom-right";
        Loaded += (_, _) =>
        {
            var area = SystemParameters.WorkArea;
            const double margin = 16;
            Left = corner.EndsWith("left") ? area.Left + margin : area.Right - ActualWidth - margin;
            Top = corner.StartsWith("top") ? area.Top + margin : area.Bottom - ActualHeight - margin;
        };

        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Max(1, settings.Settings.Reminder.DisplaySeconds)) };
        timer.Tick += (_, _) => { timer.Stop(); Close(); };
        Loaded += (_, _) => timer.Start();
        Closed += (_, _) => timer.Stop();
    }

    private static TextBlock Line(string text, double size, string brushKey)
    {
        var t = new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap };
        t.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        return t;
    }
}
