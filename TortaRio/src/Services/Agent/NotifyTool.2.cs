using System.Text.Json;
using System.Windows;
using System.Windows.Threading;

namespace TortaRio.Services.Agent;

/// <summary>
/// 알림 도구 — 사용자에게 알림 메시지를 전송합니다.
/// 백그라운드 작업 완료, 중요 이벤트, 스케줄 결과 등을 알릴 때 사용.
/// </summary>
public class NotifyTool : IAgentTool
{
    public string Name => "notify_tool";
    public string Description =>
        "Send a notification to the user. Use this when: a long-running task completes, " +
        "an important result needs attention, or you want to inform the user of something. " +
        "The notification appears as an in-app toast message.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["title"] = new() { Type = "string", Description = "Notification title (short, 1-2 words)" },
            ["message"] = new() { Type = "string", Description = "Notification message (detail text)" },
            ["level"] = new() { Type = "string", Description = "Notification level: info (default), success, warning, error", Enum = ["info", "success", "warning", "error"] },
        },
        Required = ["title", "message"],
    };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        var title = args.GetProperty("title").GetString() ?? "알림";
        var message = args.GetProperty("message").GetString() ?? "";
        var level = args.TryGetProperty("level", out var l) ? l.GetString() ?? "info" : "info";

        // UI 스레드에서 토스트 표시
        try
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                ShowToast(title, message, level);
            });
            return Task.FromResult(ToolResult.Ok($"✓ Notification sent: [{level}] {title}"));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ToolResult.Fail($"알림 전송 실패: {ex.Message}"));
        }
    }

    /// <summary>WPF 토스트 표시 — 우하단에 잠시 표시 후 자동 사라짐.</summary>
    private static void ShowToast(string title, string message, string level)
    {
        var window = Application.Current.MainWindow;
        if (window == null) return;

        // 아이콘과 색상
        var (icon, color) = level switch
        {
            "success" => ("\uE73E", "#34D399"),   // checkmark
            "warning" => ("\uE7BA", "#F59E0B"),   // warning
            "error" => ("\uEA39", "#F87171"),     // error
            _ => ("\uE946", "#4B5EFC"),           // info
        };

        var toast = new System.Windows.Controls.Border
        {
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(26, 27, 46)),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16, 12, 16, 12),
            Margin = new Thickness(0, 0, 20, 20),
            MinWidth = 280,
            MaxWidth = 400,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 16, ShadowDepth = 4, Opacity = 0.4, Color = System.Windows.Media.Colors.Black
            },
        };

        var stack = new System.Windows.Controls.StackPanel();

        // 헤더 (아이콘 + 타이틀)
        var header = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 4),
        };
        header.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = icon,
            FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            FontSize = 14,
            Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)
                System.Windows.Media.ColorConverter.ConvertFromString(color)),
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        header.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = title,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = System.Windows.Media.Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
        });
        stack.Children.Add(header);

        // 메시지
        if (!string.IsNullOrEmpty(message))
        {
            stack.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = message.Length > 200 ? message[..200] + "..." : message,
                FontSize = 12,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(170, 170, 204)),
                TextWrapping = TextWrapping.Wrap,
            });
        }

        toast.Child = stack;

        // 메인 윈도우에 오버레이로 추가
        if (window.Content is System.Windows.Controls.Grid rootGrid)
        {
            System.Windows.Controls.Grid.SetRowSpan(toast, rootGrid.RowDefinitions.Count > 0 ? rootGrid.RowDefinitions.Count : 1);
            System.Windows.Controls.Grid.SetColumnSpan(toast, rootGrid.ColumnDefinitions.Count > 0 ? rootGrid.ColumnDefinitions.Count : 1);
            rootGrid.Children.Add(toast);

            // 5초 후 자동 제거
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                rootGrid.Children.Remove(toast);
            };
            timer.Start();
        }
    }
}
