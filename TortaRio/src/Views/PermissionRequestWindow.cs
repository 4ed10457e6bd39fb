/*
 * Builds and shows a borderless modal WPF dialog that asks the user whether an agent tool call may
 * proceed, and returns the choice as one of three results. The static Show entry creates the
 * window. The constructor then assembles, top to bottom: a header, a risk badge, an optional
 * notice, tool and target rows, a preview card, optional file hint actions and three option cards.
 * Every option card, the close button and the Esc and Enter keys route through CloseWith, which
 * stores the choice in _result before closing so Show can return it. Two profiles steer the
 * content: one picked from substrings of the tool name (icon, titles, risk label and color) and
 * one from the app's UI expression setting (line limits, preview height, hints, option
 * descriptions).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using TortaRio.Services.Agent;
using TortaRio.Themes;

namespace TortaRio.Views;

/// <summary>
/// Modal permission prompt. Instances are built only through the private constructor, which the
/// static Show method calls, and the caller reads the outcome from Show's return value rather than
/// from DialogResult.
/// </summary>
internal sealed class PermissionRequestWindow : Window
{
    /// <summary>
    /// The three outcomes Show can return; the caller decides what each one means for the running
    /// agent.
    /// </summary>
    internal enum PermissionPromptResult
    {
        /// <summary>
        /// Listed first and used as the field default, so it is the result for any close that does
        /// not go through CloseWith.
        /// </summary>
        Reject,
        AllowOnce,
        AllowForSession
    }

    /// <summary>
    /// Written only by CloseWith and read by Show after ShowDialog returns; starting at Reject
    /// means a window closed any other way counts as a refusal.
    /// </summary>
    private PermissionPromptResult _result = PermissionPromptResult.Reject;

    /// <summary>
    /// Builds the whole visual tree in code. preview, when non-null, takes priority over guessing a
    /// preview from toolName and target, and notice adds a highlighted banner only when it is
    /// non-empty.
    /// </summary>
    private PermissionRequestWindow(
        string toolName,
        string target,
        AgentLoopService.PermissionPromptPreview? preview,
        string? notice = null)
    {
        // Width is bounded between 520 and 760 while height follows content, so a tall preview
        // card grows the window instead of being clipped by it.
        Width = 580;
        MinWidth = 520;
        MaxWidth = 760;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        // WPF only allows AllowsTransparency when WindowStyle is None. Together with the
        // transparent background, this lets the root Border's rounded corners and drop shadow form
        // the visible edge of the window.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;

        // Both profiles are resolved once here and passed down to the builder methods, so every
        // section of the dialog uses the same risk styling and size limits.
        var profile = ResolveProfile(toolName);
        var uiProfile = ResolveUiExpressionProfile();
        // Each theme brush is looked up in application resources. TryFindResource gives null when
        // the key is missing and the as-cast gives null for a non-Brush value, so either case
        // falls back to the literal brush.
        var bg = System.Windows.Application.Current.TryFindResource("LauncherBackground") as Brush
            ?? new SolidColorBrush(Color.FromRgb(26, 27, 46));
        var primary = System.Windows.Application.Current.TryFindResource("PrimaryText") as Brush ?? Brushes.White;
        var secondary = System.Windows.Application.Current.TryFindResource("SecondaryText") as Brush ?? Brushes.Gray;
        var accent = System.Windows.Application.Current.TryFindResource("AccentColor") as Brush
            ?? new SolidColorBrush(Color.FromRgb(75, 94, 252));
        var border = System.Windows.Application.Current.TryFindResource("BorderColor") as Brush ?? Brushes.Gray;
        var itemBg = System.Windows.Application.Current.TryFindResource("ItemBackground") as Brush
            ?? new SolidColorBrush(Color.FromRgb(42, 43, 64));
        var hoverBg = System.Windows.Application.Current.TryFindResource("ItemHoverBackground") as Brush
            ?? new SolidColorBrush(Color.FromArgb(24, 255, 255, 255));
        // One brush instance is shared by the header icon and the badge text so both use the
        // profile's risk color.
        var riskBrush = new SolidColorBrush(profile.RiskColor);

        // Outer card holding all content. The constructor later sets its starting opacity and
        // scale for the entrance animation.
        var root = new Border
        {
            Background = bg,
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(22, 18, 22, 16),
            Effect = new DropShadowEffect
            {
                BlurRadius = 24,
                ShadowDepth = 6,
                Opacity = 0.35,
                Color = Colors.Black
            }
        };

        var panel = new StackPanel();

        var header = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        // With no system title bar, the header acts as the drag handle. DragMove throws when the
        // left button is not down, which is why the exception is swallowed.
        header.MouseLeftButtonDown += (_, _) => { try { DragMove(); } catch { } };
        header.Children.Add(new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Children =
            {
                new TextBlock
                {
                    Text = profile.HeaderIcon,
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 16,
                    Foreground = riskBrush,
                    Margin = new Thickness(0, 0, 8, 0)
                },
                new TextBlock
                {
                    Text = GetHeaderTitle(profile.HeaderTitle, uiProfile),
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = primary
                }
            }
        });

        // Close button drawn as a Border so it can swap its hover background. It closes with
        // Reject, the same outcome as Esc.
        var closeBtn = new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(8),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Child = new TextBlock
            {
                Text = "\uE8BB",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 11,
                Foreground = secondary,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            }
        };
        closeBtn.MouseEnter += (s, _) => ((Border)s).Background = hoverBg;
        closeBtn.MouseLeave += (s, _) => ((Border)s).Background = Brushes.Transparent;
        // The close button sits inside the header grid. Marking the down event handled stops it
        // from bubbling to the header's DragMove handler, so a press on the button does not start
        // a window drag before the mouse-up closes the dialog.
        closeBtn.MouseLeftButtonDown += (_, e) => e.Handled = true;
        closeBtn.MouseLeftButtonUp += (_, _) => CloseWith(PermissionPromptResult.Reject);
        header.Children.Add(closeBtn);
        panel.Children.Add(header);

        panel.Children.Add(new Border
        {
            Height = 1,
            Background = border,
            Opacity = 0.35,
            Margin = new Thickness(0, 0, 0, 12)
        });

        panel.Children.Add(new TextBlock
        {
            Text = GetHeadline(profile.Headline, uiProfile),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = primary,
            Margin = new Thickness(0, 0, 0, 8)
        });

        // Risk badge tinted from the profile color at two alpha levels, a faint fill and a
        // stronger border, so any RiskColor from ResolveProfile yields a matching badge.
        panel.Children.Add(new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(22, profile.RiskColor.R, profile.RiskColor.G, profile.RiskColor.B)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(80, profile.RiskColor.R, profile.RiskColor.G, profile.RiskColor.B)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 0, 0, 10),
            Child = new TextBlock
            {
                Text = GetRiskLabel(profile.RiskLabel, uiProfile),
                FontSize = 11.5,
                Foreground = riskBrush,
                FontWeight = FontWeights.SemiBold
            }
        });

        // The notice banner uses a fixed color of its own, independent of the risk profile, and
        // wraps long text.
        if (!string.IsNullOrEmpty(notice))
        {
            var noticeColor = Color.FromRgb(245, 158, 11);
            panel.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(24, noticeColor.R, noticeColor.G, noticeColor.B)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(96, noticeColor.R, noticeColor.G, noticeColor.B)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 7, 10, 7),
                Margin = new Thickness(0, 0, 0, 10),
                Child = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "\uE7BA",
                            FontFamily = new FontFamily("Segoe MDL2 Assets"),
                            FontSize = 13,
                            Foreground = new SolidColorBrush(noticeColor),
                            Margin = new Thickness(0, 0, 8, 0),
                            VerticalAlignment = System.Windows.VerticalAlignment.Center
                        },
                        new TextBlock
                        {
                            Text = notice,
                            FontSize = 11.5,
                            Foreground = new SolidColorBrush(noticeColor),
                            FontWeight = FontWeights.Medium,
                            TextWrapping = TextWrapping.Wrap,
                            VerticalAlignment = System.Windows.VerticalAlignment.Center
                        }
                    }
                }
            });
        }

        // The Tool and Target rows always appear and show the raw strings as passed in; an empty
        // target still produces an empty row.
        panel.Children.Add(BuildInfoRow("\uE943", "Tool", toolName, primary, secondary, itemBg));
        panel.Children.Add(BuildInfoRow("\uE8B7", "Target", target, primary, secondary, itemBg));
        // BuildTargetPreview returns null when it has nothing to show, and the property pattern
        // then skips adding a card.
        if (BuildTargetPreview(toolName, target, preview, primary, secondary, itemBg, border, uiProfile) is { } previewCard)
        {
            panel.Children.Add(previewCard);
        }
        // Hint actions need both the profile flag and a target that TryBuildFileHints accepts as a
        // rooted, resolvable path; in simple mode they never appear.
        if (uiProfile.ShowHints
            && TryBuildFileHints(target, secondary, accent, out var hintRow))
        {
            panel.Children.Add(hintRow);
        }

        // The section caption is omitted in simple mode, leaving the three option cards directly
        // under the preview.
        if (!uiProfile.Key.Equals("simple", StringComparison.OrdinalIgnoreCase))
        {
            panel.Children.Add(new TextBlock
            {
                Text = "권한 선택",
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = primary,
                Margin = new Thickness(0, 14, 0, 6)
            });
        }

        // The option order on screen matches the keyboard shortcuts: Enter maps to the first
        // card's result and Esc to the last. Passing an empty description in simple mode makes
        // BuildOption drop the second text line.
        var options = new StackPanel();
        options.Children.Add(BuildOption(
            "\uE73E",
            "이번만 허용",
            uiProfile.ShowOptionDescription ? "현재 요청 1회만 허용합니다." : "",
            new SolidColorBrush(Color.FromRgb(5, 150, 105)),
            hoverBg,
            () => CloseWith(PermissionPromptResult.AllowOnce)));
        options.Children.Add(BuildOption(
            "\uE8FB",
            "이번 실행 동안 허용",
            uiProfile.ShowOptionDescription ? "현재 실행 중 같은 범위 요청을 자동 허용합니다." : "",
            accent,
            hoverBg,
            () => CloseWith(PermissionPromptResult.AllowForSession)));
        options.Children.Add(BuildOption(
            "\uE711",
            "거부",
            uiProfile.ShowOptionDescription ? "요청을 차단하고 현재 작업은 중단 없이 계속 진행합니다." : "",
            new SolidColorBrush(Color.FromRgb(220, 38, 38)),
            hoverBg,
            () => CloseWith(PermissionPromptResult.Reject)));
        panel.Children.Add(options);

        // The simple-mode footer lists only the Esc shortcut. The PreviewKeyDown handler below
        // handles Enter regardless of mode.
        panel.Children.Add(new TextBlock
        {
            Text = uiProfile.Key.Equals("simple", StringComparison.OrdinalIgnoreCase)
                ? "Esc: 거부"
                : "Esc: 거부  |  Enter: 이번만 허용",
            FontSize = 11,
            Foreground = secondary,
            Margin = new Thickness(2, 12, 0, 0)
        });

        root.Child = panel;
        Content = root;

        // PreviewKeyDown tunnels from the window down, so Esc and Enter are caught here before any
        // focused child sees them. Setting Handled stops them from reaching that child.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                CloseWith(PermissionPromptResult.Reject);
                return;
            }

            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                CloseWith(PermissionPromptResult.AllowOnce);
            }
        };

        // Starting state for the entrance effect: invisible and scaled to 96 percent around the
        // card's center. If these lines are removed, the Loaded animations start from these values
        // anyway but the card would flash at full size first.
        root.Opacity = 0;
        root.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
        root.RenderTransform = new ScaleTransform(0.96, 0.96);
        // Fade runs over 140 ms and the scale-up over 180 ms with an ease-out curve. X and Y each
        // get their own DoubleAnimation instance.
        Loaded += (_, _) =>
        {
            root.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(140)));
            var scaleAnim = new DoubleAnimation(0.96, 1.0, TimeSpan.FromMilliseconds(180))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            ((ScaleTransform)root.RenderTransform).BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnim);
            ((ScaleTransform)root.RenderTransform).BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.96, 1.0, TimeSpan.FromMilliseconds(180))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            });
        };
    }

    /// <summary>
    /// Maps the tool name to header styling by lowercase substring tests checked in order, first
    /// match winning. Any name containing "file" takes the file profile, even if it also contains
    /// "bash". A null or unmatched name falls through to the generic review profile.
    /// </summary>
    private static PermissionPromptProfile ResolveProfile(string toolName)
    {
        var lower = toolName?.Trim().ToLowerInvariant() ?? "";
        if (lower.Contains("file_write") || lower.Contains("file_edit") || lower.Contains("file"))
        {
            return new PermissionPromptProfile(
                "\uE8A5",
                "AX Agent 파일 권한 요청",
                "에이전트가 파일 변경을 요청했습니다.",
                "중간 위험",
                Color.FromRgb(234, 88, 12));
        }

        if (lower.Contains("process") || lower.Contains("bash") || lower.Contains("powershell"))
        {
            return new PermissionPromptProfile(
                "\uE756",
                "AX Agent 명령 실행 권한 요청",
                "에이전트가 시스템 명령 실행을 요청했습니다.",
                "높은 위험",
                Color.FromRgb(220, 38, 38));
        }

        if (lower.Contains("web") || lower.Contains("fetch") || lower.Contains("http"))
        {
            return new PermissionPromptProfile(
                "\uE774",
                "AX Agent 네트워크 권한 요청",
                "에이전트가 외부 리소스 접근을 요청했습니다.",
                "중간 위험",
                Color.FromRgb(217, 119, 6));
        }

        return new PermissionPromptProfile(
            "\uE897",
            "AX Agent 권한 요청",
            "계속 진행하려면 권한 확인이 필요합니다.",
            "검토 필요",
            Color.FromRgb(37, 99, 235));
    }

    /// <summary>
    /// Reads the expression level from the running App's settings, defaulting to balanced when the
    /// application is not App or a value along the chain is null. The level picks fixed limits; for
    /// example rich shows 24 peek lines, 120 diff lines and a 240-pixel preview, while simple shows
    /// 8, 36 and 140.
    /// </summary>
    private static UiExpressionProfile ResolveUiExpressionProfile()
    {
        var level = "balanced";
        if (System.Windows.Application.Current is App app)
        {
            level = NormalizeUiExpressionLevel(app.SettingsService?.Settings?.Llm.AgentUiExpressionLevel);
        }

        return level switch
        {
            "rich" => new UiExpressionProfile("rich", FilePeekLineCount: 24, DiffLineCount: 120, PreviewMaxHeight: 240, ShowHints: true, ShowOptionDescription: true),
            "simple" => new UiExpressionProfile("simple", FilePeekLineCount: 8, DiffLineCount: 36, PreviewMaxHeight: 140, ShowHints: false, ShowOptionDescription: false),
            _ => new UiExpressionProfile("balanced", FilePeekLineCount: 16, DiffLineCount: 80, PreviewMaxHeight: 190, ShowHints: true, ShowOptionDescription: true)
        };
    }

    /// <summary>
    /// Builds the Copy path, Reveal and Open actions for a file target. The out value is assigned
    /// an empty Border up front so it is defined on every false return. Blank and relative targets
    /// are rejected, and a GetFullPath failure also yields false.
    /// </summary>
    private static bool TryBuildFileHints(string target, Brush secondary, Brush accent, out Border hintRow)
    {
        hintRow = new Border();
        if (string.IsNullOrWhiteSpace(target))
            return false;

        if (!Path.IsPathRooted(target))
            return false;

        string fullPath;
        try
        {
            fullPath = Path.GetFullPath(target);
        }
        catch
        {
            return false;
        }

        var hints = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 4, 0, 0)
        };
        // All three actions capture the same resolved fullPath. Each one swallows its own
        // exceptions, so a clipboard or shell failure leaves the dialog open and unchanged.
        hints.Children.Add(BuildMiniAction(
            "\uE8C8",
            "Copy path",
            accent,
            () =>
            {
                try { Clipboard.SetText(fullPath); } catch { }
            }));
        hints.Children.Add(BuildMiniAction(
            "\uED25",
            "Reveal",
            accent,
            () =>
            {
                try
                {
                    // Explorer's /select switch opens the containing folder with the item
                    // selected. The path is quoted so spaces do not split the argument.
                    Process.Start("explorer.exe", $"/select,\"{fullPath}\"");
                }
                catch { }
            }));
        hints.Children.Add(BuildMiniAction(
            "\uE8A7",
            "Open",
            accent,
            () =>
            {
                try
                {
                    // UseShellExecute is required to open a document through its associated
                    // application rather than trying to run it as an executable.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = fullPath,
                        UseShellExecute = true
                    });
                }
                catch { }
            }));

        hintRow = new Border
        {
            Child = hints,
            Margin = new Thickness(0, 2, 0, 0),
            ToolTip = new TextBlock { Text = "높은 경로 비용 작업", Foreground = secondary }
        };
        return true;
    }

    /// <summary>
    /// Picks the preview card. A supplied preview object wins and is dispatched on its Kind,
    /// compared case-insensitively: file_edit gets the colored diff list, file_write the
    /// side-by-side view and anything else the plain card. Without a preview, a blank target gives
    /// no card. Otherwise the tool name is tested for command, then web, then file words, and a
    /// rooted path also counts as a file. For example, tool "custom" with target C:\a.txt gets a
    /// file preview.
    /// </summary>
    private static Border? BuildTargetPreview(
        string toolName,
        string target,
        AgentLoopService.PermissionPromptPreview? preview,
        Brush primary,
        Brush secondary,
        Brush itemBg,
        Brush border,
        UiExpressionProfile uiProfile)
    {
        if (preview is not null)
        {
            if (string.Equals(preview.Kind, "file_edit", StringComparison.OrdinalIgnoreCase))
            {
                return BuildFileEditPreviewCard(
                    preview.Title,
                    preview.Summary,
                    preview.Content,
                    primary,
                    secondary,
                    itemBg,
                    border,
                    uiProfile);
            }

            if (string.Equals(preview.Kind, "file_write", StringComparison.OrdinalIgnoreCase))
            {
                return BuildFileWriteTwoColumnPreviewCard(
                    preview.Title,
                    preview.Summary,
                    preview.PreviousContent,
                    preview.Content,
                    primary,
                    secondary,
                    itemBg,
                    border,
                    uiProfile);
            }

            return BuildPreviewCard(
                preview.Title,
                preview.Summary,
                preview.Content,
                primary,
                secondary,
                itemBg,
                border,
                uiProfile);
        }

        if (string.IsNullOrWhiteSpace(target))
            return null;

        var lower = toolName?.Trim().ToLowerInvariant() ?? "";
        if (lower.Contains("process") || lower.Contains("bash") || lower.Contains("powershell"))
            return BuildCommandPreview(target, primary, secondary, itemBg, border, uiProfile);

        if (lower.Contains("web") || lower.Contains("fetch") || lower.Contains("http"))
            return BuildWebPreview(target, primary, secondary, itemBg, border, uiProfile);

        if (lower.Contains("file") || Path.IsPathRooted(target))
            return BuildFilePreview(target, primary, secondary, itemBg, border, uiProfile);

        return null;
    }

    /// <summary>
    /// Summary line comes from the keyword classifier, and the full command text is shown as the
    /// preview body.
    /// </summary>
    private static Border? BuildCommandPreview(string command, Brush primary, Brush secondary, Brush itemBg, Brush border, UiExpressionProfile uiProfile)
    {
        var summary = ClassifyCommandRisk(command);
        return BuildPreviewCard("명령 미리보기", summary, command, primary, secondary, itemBg, border, uiProfile);
    }

    private static Border? BuildWebPreview(string urlText, Brush primary, Brush secondary, Brush itemBg, Brush border, UiExpressionProfile uiProfile)
    {
        var hostSummary = "내용을 확인할 수 없습니다";

        if (Uri.TryCreate(urlText, UriKind.Absolute, out var uri))
        {
            hostSummary = $"{uri.Scheme}://{uri.Host}";
        }

        return BuildPreviewCard("네트워크 미리보기", $"접속 대상: {hostSummary}", urlText, primary, secondary, itemBg, border, uiProfile);
    }

    /// <summary>
    /// Resolves the path, relative ones against the current directory, and returns no card if that
    /// throws. A missing file shows only its path. An existing one shows size, last write time and
    /// the first lines of text.
    /// </summary>
    private static Border? BuildFilePreview(string pathText, Brush primary, Brush secondary, Brush itemBg, Brush border, UiExpressionProfile uiProfile)
    {
        string fullPath;
        try { fullPath = Path.GetFullPath(pathText); }
        catch { return null; }

        var summary = "파일을 찾을 수 없습니다";
        var content = fullPath;

        if (File.Exists(fullPath))
        {
            try
            {
                var fi = new FileInfo(fullPath);
                // The summary is set before reading lines, so if reading fails the card still
                // shows size and time, with only the path as content.
                summary = $"존재함 · {FormatBytes(fi.Length)} · 수정 {fi.LastWriteTime:yyyy-MM-dd HH:mm}";
                var head = new System.Text.StringBuilder();
                head.AppendLine(fullPath);
                head.AppendLine(new string('-', 36));
                // ReadLines is lazy, so Take stops reading after the limit: at least 4 lines, for
                // example 16 in balanced mode. Each line is clipped to 180 characters plus an
                // ellipsis so one long line cannot widen the card.
                foreach (var line in File.ReadLines(fullPath).Take(Math.Max(4, uiProfile.FilePeekLineCount)))
                    head.AppendLine(line.Length > 180 ? line[..180] + "..." : line);
                // TrimEnd drops the newline that the last AppendLine added.
                content = head.ToString().TrimEnd();
            }
            catch
            {
                content = fullPath;
            }
        }

        return BuildPreviewCard("파일 미리보기", summary, content, primary, secondary, itemBg, border, uiProfile);
    }

    /// <summary>
    /// Generic card: the content goes into the shared factory's preview box capped at the profile's
    /// maximum height, then into the common titled surface used by every preview kind.
    /// </summary>
    private static Border BuildPreviewCard(
        string title,
        string summary,
        string content,
        Brush primary,
        Brush secondary,
        Brush itemBg,
        Brush border,
        UiExpressionProfile uiProfile)
    {
        var previewBox = AgentPreviewSurfaceFactory.CreatePreviewBox(
            content,
            primary,
            secondary,
            border,
            uiProfile.PreviewMaxHeight,
            true);
        return AgentPreviewSurfaceFactory.CreateSurface(
            title,
            summary,
            previewBox,
            primary,
            secondary,
            itemBg,
            border);
    }

    /// <summary>
    /// Renders an edit listing line by line in a monospace font. Lines are split on '\n', and
    /// TrimEnd removes any trailing '\r'. Prefix "+ " and "- " lines get their own colors, and
    /// lines containing ") - " or ") + " get a third. Blank lines are skipped entirely.
    /// </summary>
    private static Border BuildFileEditPreviewCard(
        string title,
        string summary,
        string content,
        Brush primary,
        Brush secondary,
        Brush itemBg,
        Brush border,
        UiExpressionProfile uiProfile)
    {
        var rendering = new StackPanel();
        var lineCount = 0;
        foreach (var raw in content.Split('\n'))
        {
            var line = raw.TrimEnd();
            if (string.IsNullOrWhiteSpace(line))
                continue;
            // The limit is checked after the blank-line skip, so only non-blank lines count
            // against DiffLineCount.
            if (lineCount >= uiProfile.DiffLineCount)
                break;

            Brush textBrush = primary;
            if (line.StartsWith("+ ", StringComparison.Ordinal))
                textBrush = new SolidColorBrush(Color.FromRgb(22, 163, 74));
            else if (line.StartsWith("- ", StringComparison.Ordinal))
                textBrush = new SolidColorBrush(Color.FromRgb(220, 38, 38));
            else if (line.Contains(") - ", StringComparison.Ordinal) || line.Contains(") + ", StringComparison.Ordinal))
                textBrush = new SolidColorBrush(Color.FromRgb(147, 197, 253));

            rendering.Children.Add(new TextBlock
            {
                Text = line,
                FontSize = 11,
                FontFamily = new FontFamily("Consolas"),
                Foreground = textBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 2)
            });
            lineCount++;
        }

        // The total uses the same non-blank rule as the loop, so the remainder is exact. For
        // example, 100 non-blank lines with a limit of 80 shows 80 lines and "... 20 more lines".
        var totalCount = content.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n').Count(line => !string.IsNullOrWhiteSpace(line));
        if (totalCount > lineCount)
        {
            rendering.Children.Add(new TextBlock
            {
                Text = $"... {totalCount - lineCount} more lines",
                FontSize = 10.5,
                Foreground = secondary,
                Margin = new Thickness(0, 4, 0, 0)
            });
        }

        // The ScrollViewer caps the visible height at the profile's PreviewMaxHeight; longer
        // listings scroll inside the card instead of growing the window.
        var previewBox = new Border
        {
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 6, 8, 6),
            Child = new ScrollViewer
            {
                MaxHeight = uiProfile.PreviewMaxHeight,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = rendering
            }
        };
        return AgentPreviewSurfaceFactory.CreateSurface(
            title,
            summary,
            previewBox,
            primary,
            secondary,
            itemBg,
            border);
    }

    /// <summary>
    /// Side-by-side view of the current and new file text. A null previousContent means there is no
    /// existing file, so the left column shows a placeholder and a different header. Blank new
    /// content is shown as "(empty)". Highlights are computed on these display strings,
    /// placeholders included.
    /// </summary>
    private static Border BuildFileWriteTwoColumnPreviewCard(
        string title,
        string summary,
        string? previousContent,
        string newContent,
        Brush primary,
        Brush secondary,
        Brush itemBg,
        Brush border,
        UiExpressionProfile uiProfile)
    {
        var oldLines = SplitPreviewLines(previousContent ?? "(file does not exist)");
        var newLines = SplitPreviewLines(string.IsNullOrWhiteSpace(newContent) ? "(empty)" : newContent);
        // Both highlight lists are index-aligned with their own line lists, which BuildWriteColumn
        // relies on when it reads highlights[i].
        var (oldHighlights, newHighlights) = BuildIndexedDiffHighlights(oldLines, newLines);

        // Two equal star columns with a fixed 10-pixel gutter between them; the cards go in
        // columns 0 and 2.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var leftCard = BuildWriteColumn(
            previousContent is null ? "Current (missing/new file)" : "Current content",
            previousContent ?? "(file does not exist)",
            oldLines,
            oldHighlights,
            new SolidColorBrush(Color.FromRgb(217, 119, 6)),
            primary,
            secondary,
            itemBg,
            border,
            uiProfile);
        Grid.SetColumn(leftCard, 0);
        grid.Children.Add(leftCard);

        var rightCard = BuildWriteColumn(
            "New content",
            string.IsNullOrWhiteSpace(newContent) ? "(empty)" : newContent,
            newLines,
            newHighlights,
            new SolidColorBrush(Color.FromRgb(22, 163, 74)),
            primary,
            secondary,
            itemBg,
            border,
            uiProfile);
        Grid.SetColumn(rightCard, 2);
        grid.Children.Add(rightCard);

        return AgentPreviewSurfaceFactory.CreateSurface(
            title,
            summary,
            grid,
            primary,
            secondary,
            itemBg,
            border);
    }

    /// <summary>
    /// One column of the side-by-side view: header, a scrollable list of rows with changed rows
    /// tinted, and a character count. headerBrush is cast to SolidColorBrush to derive the tint,
    /// which both callers satisfy by passing SolidColorBrush instances.
    /// </summary>
    private static Border BuildWriteColumn(
        string header,
        string content,
        IReadOnlyList<string> lines,
        IReadOnlyList<bool> highlights,
        Brush headerBrush,
        Brush textBrush,
        Brush secondary,
        Brush itemBg,
        Brush border,
        UiExpressionProfile uiProfile)
    {
        var panel = new StackPanel();
        // Shows at most max(8, DiffLineCount) rows. For example, with 36 in simple mode a 50-line
        // file shows 36 rows and "... 14 more lines".
        var rowLimit = Math.Min(lines.Count, Math.Max(8, uiProfile.DiffLineCount));
        for (var i = 0; i < rowLimit; i++)
        {
            // The bounds check keeps a shorter highlight list from throwing; a missing entry is
            // treated as unchanged.
            var highlight = i < highlights.Count && highlights[i];
            panel.Children.Add(new Border
            {
                Background = highlight
                    ? new SolidColorBrush(Color.FromArgb(43, ((SolidColorBrush)headerBrush).Color.R, ((SolidColorBrush)headerBrush).Color.G, ((SolidColorBrush)headerBrush).Color.B))
                    : Brushes.Transparent,
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(4, 1, 4, 1),
                Child = new TextBlock
                {
                    Text = lines[i],
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 10.8,
                    Foreground = textBrush,
                    TextWrapping = TextWrapping.Wrap
                }
            });
        }

        if (lines.Count > rowLimit)
        {
            panel.Children.Add(new TextBlock
            {
                Text = $"... {lines.Count - rowLimit} more lines",
                FontSize = 10,
                Foreground = secondary,
                Margin = new Thickness(0, 4, 0, 0)
            });
        }

        var preview = new Border
        {
            Background = Brushes.Transparent,
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 6, 8, 6)
        };

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = header,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = headerBrush
        });
        // The inner scroll area is 20 pixels shorter than PreviewMaxHeight, for example 170 in
        // balanced mode, to leave room for the header and the count below it.
        stack.Children.Add(new Border
        {
            Background = itemBg,
            BorderBrush = new SolidColorBrush(Color.FromArgb(32, 128, 128, 128)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Margin = new Thickness(0, 5, 0, 0),
            Padding = new Thickness(6, 4, 6, 4),
            Child = new ScrollViewer
            {
                MaxHeight = uiProfile.PreviewMaxHeight - 20,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = panel
            }
        });
        // Counts characters of the whole content string passed in, not only the rows shown, and
        // for a missing file this is the placeholder's length.
        stack.Children.Add(new TextBlock
        {
            Text = $"{content.Length} chars",
            FontSize = 10,
            Foreground = secondary,
            Margin = new Thickness(0, 4, 0, 0)
        });
        preview.Child = stack;
        return preview;
    }

    /// <summary>
    /// Normalizes CRLF to LF, splits and clips each line to 220 characters plus an ellipsis. An
    /// empty string yields a single empty line, so a column always has at least one row.
    /// </summary>
    private static List<string> SplitPreviewLines(string content)
    {
        var lines = content.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        var result = new List<string>(lines.Length);
        foreach (var line in lines)
            result.Add(line.Length <= 220 ? line : line[..220] + "...");
        return result;
    }

    /// <summary>
    /// Marks lines by position only, with no alignment, so one inserted line shifts every later
    /// comparison. For example, old [a, b, c] and new [a, x, b, c] give old [F, T, T] and new [F,
    /// T, T, T]. Lines past the end of the shorter side are always marked on the longer side.
    /// </summary>
    private static (List<bool> oldHighlights, List<bool> newHighlights) BuildIndexedDiffHighlights(
        IReadOnlyList<string> oldLines,
        IReadOnlyList<string> newLines)
    {
        var max = Math.Max(oldLines.Count, newLines.Count);
        var oldHighlights = Enumerable.Repeat(false, oldLines.Count).ToList();
        var newHighlights = Enumerable.Repeat(false, newLines.Count).ToList();

        for (var i = 0; i < max; i++)
        {
            var hasOld = i < oldLines.Count;
            var hasNew = i < newLines.Count;
            if (hasOld && hasNew)
            {
                // Ordinal comparison means any difference in case or whitespace counts as a
                // change.
                if (!string.Equals(oldLines[i], newLines[i], StringComparison.Ordinal))
                {
                    oldHighlights[i] = true;
                    newHighlights[i] = true;
                }
            }
            else if (hasOld)
            {
                oldHighlights[i] = true;
            }
            else if (hasNew)
            {
                newHighlights[i] = true;
            }
        }

        return (oldHighlights, newHighlights);
    }

    /// <summary>
    /// Picks a summary from lowercase substring tests, first match winning in the order shown. For
    /// example, "git reset --hard HEAD" gets the second label. Several keywords carry a trailing
    /// space, so a command ending in the bare word does not match them. Whitespace-only input
    /// returns the first label.
    /// </summary>
    private static string ClassifyCommandRisk(string command)
    {
        var raw = command.Trim();
        if (string.IsNullOrWhiteSpace(raw))
            return "비 명령";

        var lower = raw.ToLowerInvariant();
        if (lower.Contains("del ") || lower.Contains("remove-item") || lower.Contains("format "))
            return "삭제/리네임 가능성이 있는 명령";

        if (lower.Contains("git reset --hard") || lower.Contains("rm -rf"))
            return "고위험 삭제 명령";

        if (lower.Contains("curl ") || lower.Contains("invoke-webrequest") || lower.Contains("wget "))
            return "다운로드 또는 외부 접근 가능성을 포함한 명령";

        return "명령 실행 요청";
    }

    /// <summary>
    /// Binary units with one decimal: 1536 gives "1.5 KB" and 5242880 gives "5.0 MB". Anything of 1
    /// MiB or more stays in MB. The decimal separator follows the current culture.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        return $"{bytes / (1024.0 * 1024.0):F1} MB";
    }

    /// <summary>
    /// Small outlined action chip. It runs onClick on left mouse-up and dims slightly while
    /// hovered.
    /// </summary>
    private static Border BuildMiniAction(string icon, string text, Brush fg, Action onClick)
    {
        var btn = new Border
        {
            Background = Brushes.Transparent,
            BorderBrush = new SolidColorBrush(Color.FromArgb(53, 128, 128, 128)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 4, 8, 4),
            Margin = new Thickness(0, 0, 6, 0),
            Cursor = Cursors.Hand,
            Child = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Children =
                {
                    new TextBlock
                    {
                        Text = icon,
                        FontFamily = new FontFamily("Segoe MDL2 Assets"),
                        FontSize = 11,
                        Foreground = fg,
                        Margin = new Thickness(0, 0, 5, 0)
                    },
                    new TextBlock
                    {
                        Text = text,
                        FontSize = 11.5,
                        Foreground = fg
                    }
                }
            }
        };

        btn.MouseEnter += (s, _) => ((Border)s).Opacity = 0.86;
        btn.MouseLeave += (s, _) => ((Border)s).Opacity = 1.0;
        btn.MouseLeftButtonUp += (_, _) => onClick();
        return btn;
    }

    /// <summary>
    /// Icon, label and value in three columns; the first two size to content and the value takes
    /// the rest. The value wraps at 460 pixels so long paths or commands stay inside the window.
    /// </summary>
    private static Border BuildInfoRow(string icon, string label, string value, Brush primary, Brush secondary, Brush bg)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        grid.Children.Add(new TextBlock
        {
            Text = icon,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 12,
            Foreground = secondary,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        });

        var labelBlock = new TextBlock
        {
            Text = label,
            FontSize = 12,
            Foreground = secondary,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        Grid.SetColumn(labelBlock, 1);
        grid.Children.Add(labelBlock);

        var valueBox = new Border
        {
            Background = bg,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 5, 8, 5),
            Child = new TextBlock
            {
                Text = value,
                FontSize = 12,
                Foreground = primary,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 460
            }
        };
        Grid.SetColumn(valueBox, 2);
        grid.Children.Add(valueBox);

        return new Border { Child = grid };
    }

    /// <summary>
    /// Clickable option card. Its hover background is supplied by the caller, and the click fires
    /// on left mouse-up. A blank description leaves only the title line.
    /// </summary>
    private static Border BuildOption(
        string icon,
        string title,
        string description,
        Brush fg,
        Brush bg,
        Action onClick)
    {
        var card = new Border
        {
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(10),
            BorderBrush = new SolidColorBrush(Color.FromArgb(48, 128, 128, 128)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 0, 0, 6),
            Cursor = Cursors.Hand
        };

        var stack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        stack.Children.Add(new TextBlock
        {
            Text = icon,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 13,
            Foreground = fg,
            Margin = new Thickness(0, 1, 8, 0)
        });

        var textStack = new StackPanel();
        textStack.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = fg
        });

        if (!string.IsNullOrWhiteSpace(description))
        {
            textStack.Children.Add(new TextBlock
            {
                Text = description,
                FontSize = 11.5,
                Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 470
            });
        }

        stack.Children.Add(textStack);
        card.Child = stack;

        card.MouseEnter += (s, _) => ((Border)s).Background = bg;
        card.MouseLeave += (s, _) => ((Border)s).Background = Brushes.Transparent;
        card.MouseLeftButtonUp += (_, _) => onClick();

        return card;
    }

    /// <summary>
    /// Null, surrounding spaces and letter case are tolerated, so " Rich " becomes "rich". Any
    /// unknown value maps to balanced, which ResolveUiExpressionProfile also uses as its default
    /// branch.
    /// </summary>
    private static string NormalizeUiExpressionLevel(string? value)
    {
        return (value ?? "balanced").Trim().ToLowerInvariant() switch
        {
            "rich" => "rich",
            "simple" => "simple",
            _ => "balanced"
        };
    }

    /// <summary>
    /// In simple mode, a title containing the permission word is replaced by a short fixed title.
    /// Every title ResolveProfile produces contains that word, so simple mode currently always
    /// shows the short title.
    /// </summary>
    private static string GetHeaderTitle(string defaultTitle, UiExpressionProfile uiProfile)
    {
        if (uiProfile.Key == "simple")
        {
            if (!defaultTitle.Contains("권한", StringComparison.OrdinalIgnoreCase))
                return defaultTitle;

            return "권한 확인";
        }

        return defaultTitle;
    }

    /// <summary>
    /// Simple mode replaces the headline with a fixed question, rich appends a guidance sentence,
    /// and balanced keeps the profile text.
    /// </summary>
    private static string GetHeadline(string defaultHeadline, UiExpressionProfile uiProfile)
    {
        return uiProfile.Key switch
        {
            "simple" => "이 작업을 허용할까요?",
            "rich" => defaultHeadline + " 범위를 확인한 뒤 안전하게 진행하세요.",
            _ => defaultHeadline
        };
    }

    /// <summary>
    /// Simple and balanced give the same text; only rich adds the review suffix.
    /// </summary>
    private static string GetRiskLabel(string defaultRiskLabel, UiExpressionProfile uiProfile)
    {
        if (uiProfile.Key == "simple")
            return "위험도: " + defaultRiskLabel;
        if (uiProfile.Key == "rich")
            return "위험도: " + defaultRiskLabel + " (검토 권장)";
        return "위험도: " + defaultRiskLabel;
    }

    /// <summary>
    /// The choice is stored before closing because Show reads _result once ShowDialog returns.
    /// Setting DialogResult is valid here only because the window is always shown modally.
    /// </summary>
    private void CloseWith(PermissionPromptResult result)
    {
        _result = result;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Blocking entry point. It builds the dialog, shows it modally over owner and returns the
    /// choice, or Reject when the window closes without one.
    /// </summary>
    internal static PermissionPromptResult Show(
        Window owner,
        string toolName,
        string target,
        AgentLoopService.PermissionPromptPreview? preview = null,
        string? notice = null)
    {
        // Merging the owner's resources lets lookups from inside this window resolve theme keys
        // that the owner defines.
        var window = new PermissionRequestWindow(toolName, target, preview, notice)
        {
            Owner = owner,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Resources = { MergedDictionaries = { owner.Resources } }
        };

        window.ShowDialog();
        return window._result;
    }

    /// <summary>
    /// Styling chosen per tool category: icon glyph, header title, headline, risk label and the
    /// color that drives the badge and header icon.
    /// </summary>
    private sealed record PermissionPromptProfile(
        string HeaderIcon,
        string HeaderTitle,
        string Headline,
        string RiskLabel,
        Color RiskColor);

    /// <summary>
    /// Expression settings for one level. The line counts bound file peeks and diff rows,
    /// PreviewMaxHeight bounds the scroll areas, and the two flags toggle the hint row and the
    /// option descriptions.
    /// </summary>
    private sealed record UiExpressionProfile(
        string Key,
        int FilePeekLineCount,
        int DiffLineCount,
        int PreviewMaxHeight,
        bool ShowHints,
        bool ShowOptionDescription);
}
