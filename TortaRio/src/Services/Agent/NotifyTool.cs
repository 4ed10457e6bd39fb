/*
 * Shows a short in-app toast for the agent. ExecuteAsync reads title, message and level from the
 * JSON arguments and runs ShowToast on the WPF dispatcher thread. ShowToast builds a Border with
 * an icon row and optional detail text and adds it over the main window's root Grid. A one-shot
 * DispatcherTimer removes the toast five seconds later. Exceptions raised while building the toast
 * come back through Dispatcher.Invoke and become a failed ToolResult.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace TortaRio.Services.Agent;

/// <summary>
/// 에이전트가 사용자에게 알림을 전송하는 도구.
/// 앱 내부 토스트로 표시합니다.
/// </summary>
public class NotifyTool : IAgentTool
{
    public string Name => "notify_tool";
    public string Description =>
        "Send a notification to the user. Use this when: a long-running task completes, an important result needs attention, or you want to inform the user of something. The notification appears as an in-app toast message.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["title"] = new() { Type = "string", Description = "Notification title (short, 1-2 words)" },
            ["message"] = new() { Type = "string", Description = "Notification message (detail text)" },
            ["level"] = new() { Type = "string", Description = "Notification level: info (default), success, warning, error",
                Enum = ["info", "success", "warning", "error"] },
        },
        Required = ["title", "message"],
    };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        var title = args.GetProperty("title").GetString() ?? "알림";
        var message = args.GetProperty("message").GetString() ?? "";
        // Level is optional: a missing or null value becomes "info". Any other string passes
        // through unchanged, and ShowToast styles unrecognised values like info.
        var level = args.TryGetProperty("level", out var l) ? l.GetString() ?? "info" : "info";

        try
        {
            // 앱 내부 토스트 표시
            Application.Current.Dispatcher.Invoke(() =>
            {
                // WPF elements must be created and attached on the dispatcher thread. Invoke waits
                // until the toast has been added, so an exception thrown in ShowToast reaches the
                // catch below.
                ShowToast(title, message, level);
            });

            // Success is reported even when ShowToast returned early because there was no main
            // window or its content was not a Grid.
            return Task.FromResult(ToolResult.Ok($"✓ Notification sent: [{level}] {title}"));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ToolResult.Fail($"알림 전송 실패: {ex.Message}"));
        }
    }

    private static void ShowToast(string title, string message, string level)
    {
        var mainWindow = Application.Current.MainWindow;
        // Without a main window nothing is shown and no timer is started.
        if (mainWindow == null) return;

        // Each recognised level picks its own glyph and accent colour. Any other level, for
        // example "debug", gets the last pair.
        var (icon, color) = level switch
        {
            "success" => ("\uE73E", "#34D399"),
            "warning" => ("\uE7BA", "#F59E0B"),
            "error" => ("\uEA39", "#F87171"),
            _ => ("\uE946", "#4B5EFC"),
        };

        // 토스트 UI 생성
        var toast = new System.Windows.Controls.Border
        {
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1A, 0x1B, 0x2E)),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16, 12, 16, 12),
            Margin = new Thickness(0, 0, 20, 20),
            MinWidth = 280,
            MaxWidth = 400,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 16, ShadowDepth = 4, Opacity = 0.4, Color = System.Windows.Media.Colors.Black,
            },
        };

        var stack = new StackPanel();
        var titleRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        titleRow.Children.Add(new TextBlock
        {
            Text = icon, FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            FontSize = 14, Foreground = TortaRio.Views.ThemeResourceHelper.HexBrush(color),
            Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center,
        });

        titleRow.Children.Add(new TextBlock
        {
            Text = title, FontSize = 13, FontWeight = FontWeights.SemiBold,
            Foreground = System.Windows.Media.Brushes.White, VerticalAlignment = System.Windows.VerticalAlignment.Center,
        });
        stack.Children.Add(titleRow);

        // An empty message leaves out the detail line. A 250-character message shows its first 200
        // characters followed by "...".
        if (!string.IsNullOrEmpty(message))
        {
            stack.Children.Add(new TextBlock
            {
                Text = message.Length > 200 ? message[..200] + "..." : message,
                FontSize = 12, Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xAA, 0xAA, 0xCC)),
                TextWrapping = TextWrapping.Wrap,
            });
        }

        toast.Child = stack;

        // MainWindow의 Grid에 추가
        if (mainWindow.Content is Grid grid)
        {
            // Spanning every row and column lets the Right/Bottom alignment put the toast in the
            // window's bottom-right corner whatever the grid layout is. A grid with zero row or
            // column definitions still gets a span of 1.
            Grid.SetRowSpan(toast, grid.RowDefinitions.Count > 0 ? grid.RowDefinitions.Count : 1);
            Grid.SetColumnSpan(toast, grid.ColumnDefinitions.Count > 0 ? grid.ColumnDefinitions.Count : 1);
            grid.Children.Add(toast);

            // 5초 후 자동 제거
            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5),
            };
            // The timer stops itself on its first tick, so it fires only once. Every call creates
            // its own toast and its own timer.
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                grid.Children.Remove(toast);
            };
            timer.Start();
        }
    }
}
