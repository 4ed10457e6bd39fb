/*
 * Builds a WPF panel that previews a proposed file edit as a line diff, with buttons to accept or
 * cancel it. The constructor computes the diff once with DiffService.ComputeDiff and builds the
 * whole visual tree right away; nothing is rebuilt later. The header shows the file name, a
 * summary from DiffService.GetSummary and two buttons whose clicks only raise Accepted or
 * Rejected, so applying or discarding the change is up to subscribers. Below the header, each diff
 * line becomes a four-column row inside a scroll viewer capped at 300 pixels tall.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TortaRio.Services;

namespace TortaRio.Views;

/// <summary>
/// Diff 미리보기 패널 — 인라인 채팅에서 파일 수정 전후를 비교.
/// 추가(초록) / 삭제(빨강) 색상으로 변경 사항 표시.
/// 사용자가 승인/취소할 수 있는 버튼 포함.
/// </summary>
public class DiffViewerPanel : Border
{
    private readonly string _filePath;
    private readonly string _oldContent;
    private readonly string _newContent;
    /// <summary>
    /// Holds the diff in the order ComputeDiff returns it, and BuildContent renders rows in that
    /// order.
    /// </summary>
    private readonly List<DiffService.DiffLine> _diffLines;

    /// <summary>
    /// The panel never applies the change itself; a subscriber must, and each click raises the
    /// event again.
    /// </summary>
    public event EventHandler? Accepted;
    public event EventHandler? Rejected;

    public DiffViewerPanel(string filePath, string oldContent, string newContent)
    {
        _filePath = filePath;
        _oldContent = oldContent;
        _newContent = newContent;
        // Must run before BuildContent, which reads _diffLines for both the summary and the rows.
        _diffLines = DiffService.ComputeDiff(oldContent, newContent);

        CornerRadius = new CornerRadius(10);
        Background = new SolidColorBrush(Color.FromRgb(250, 250, 255));
        BorderBrush = new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xEC));
        BorderThickness = new Thickness(1);
        Padding = new Thickness(0);
        Margin = new Thickness(0, 8, 0, 8);

        // Set after the styling and the diff, so the content is built once and reflects this
        // panel's diff for its whole lifetime.
        Child = BuildContent();
    }

    private UIElement BuildContent()
    {
        var panel = new StackPanel();

        // 헤더
        var header = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(240, 242, 255)),
            CornerRadius = new CornerRadius(10, 10, 0, 0),
            Padding = new Thickness(14, 10, 14, 10),
        };
        var headerGrid = new Grid();
        // The star column takes the remaining width, which pushes the Auto-sized button column to
        // the right edge.
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var summary = DiffService.GetSummary(_diffLines);
        var leftPanel = new StackPanel { Orientation = Orientation.Horizontal };
        leftPanel.Children.Add(new TextBlock
        {
            Text = "\uE89A", // 파일 아이콘
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(75, 94, 252)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        });
        leftPanel.Children.Add(new TextBlock
        {
            Text = System.IO.Path.GetFileName(_filePath),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(26, 27, 46)),
            VerticalAlignment = VerticalAlignment.Center,
        });
        leftPanel.Children.Add(new TextBlock
        {
            Text = $"  ·  {summary}",
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromRgb(136, 136, 170)),
            VerticalAlignment = VerticalAlignment.Center,
        });
        Grid.SetColumn(leftPanel, 0);
        headerGrid.Children.Add(leftPanel);

        // 승인/취소 버튼
        var btnPanel = new StackPanel { Orientation = Orientation.Horizontal };
        var acceptBtn = CreateButton("적용", Color.FromRgb(16, 124, 16), Colors.White);
        // Passes this as sender so a handler shared by several panels can tell which panel was
        // accepted.
        acceptBtn.Click += (_, _) => Accepted?.Invoke(this, EventArgs.Empty);
        btnPanel.Children.Add(acceptBtn);

        var rejectBtn = CreateButton("취소", Colors.Transparent, Color.FromRgb(0xC4, 0x2B, 0x1C));
        rejectBtn.Click += (_, _) => Rejected?.Invoke(this, EventArgs.Empty);
        btnPanel.Children.Add(rejectBtn);

        Grid.SetColumn(btnPanel, 1);
        headerGrid.Children.Add(btnPanel);

        header.Child = headerGrid;
        panel.Children.Add(header);

        // Diff 뷰
        var scrollViewer = new ScrollViewer
        {
            MaxHeight = 300,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        };

        var diffPanel = new StackPanel { Margin = new Thickness(0) };

        foreach (var line in _diffLines)
        {
            // Added maps to a green background with "+", Removed to red with "-", and every other
            // type to white with a space, so the content column lines up on every row.
            var (bgColor, fgColor, prefix) = line.Type switch
            {
                DiffService.DiffType.Added   => (Color.FromRgb(230, 255, 237), Color.FromRgb(22, 108, 52), "+"),
                DiffService.DiffType.Removed => (Color.FromRgb(255, 235, 233), Color.FromRgb(207, 34, 46), "-"),
                _                            => (Colors.White, Color.FromRgb(102, 102, 136), " "),
            };

            // A null line number turns into an empty string, which leaves that number column blank
            // for the row.
            var oldNo = line.OldLineNo?.ToString() ?? "";
            var newNo = line.NewLineNo?.ToString() ?? "";

            var lineBorder = new Border
            {
                Background = new SolidColorBrush(bgColor),
                Padding = new Thickness(8, 1, 8, 1),
            };

            var lineGrid = new Grid();
            // Every row has its own Grid, so fixed pixel widths are what keep the number, sign and
            // content columns aligned from one row to the next.
            lineGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
            lineGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
            lineGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            lineGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // 줄 번호 (이전)
            var oldNoText = new TextBlock
            {
                Text = oldNo,
                FontSize = 10,
                FontFamily = new FontFamily("Consolas"),
                Foreground = new SolidColorBrush(Color.FromRgb(170, 170, 204)),
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 4, 0),
            };
            Grid.SetColumn(oldNoText, 0);
            lineGrid.Children.Add(oldNoText);

            // 줄 번호 (새)
            var newNoText = new TextBlock
            {
                Text = newNo,
                FontSize = 10,
                FontFamily = new FontFamily("Consolas"),
                Foreground = new SolidColorBrush(Color.FromRgb(170, 170, 204)),
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 4, 0),
            };
            Grid.SetColumn(newNoText, 1);
            lineGrid.Children.Add(newNoText);

            // 부호
            var prefixText = new TextBlock
            {
                Text = prefix,
                FontSize = 11,
                FontFamily = new FontFamily("Consolas"),
                Foreground = new SolidColorBrush(fgColor),
                FontWeight = FontWeights.Bold,
            };
            Grid.SetColumn(prefixText, 2);
            lineGrid.Children.Add(prefixText);

            // 내용
            var contentText = new TextBlock
            {
                Text = line.Content,
                FontSize = 11,
                FontFamily = new FontFamily("Consolas"),
                Foreground = new SolidColorBrush(fgColor),
                TextWrapping = TextWrapping.Wrap,
            };
            Grid.SetColumn(contentText, 3);
            lineGrid.Children.Add(contentText);

            lineBorder.Child = lineGrid;
            diffPanel.Children.Add(lineBorder);
        }

        scrollViewer.Content = diffPanel;
        panel.Children.Add(scrollViewer);

        return panel;
    }

    /// <summary>버튼을 생성합니다.</summary>
    private static Button CreateButton(string text, Color bg, Color fg)
    {
        var btn = new Button
        {
            Cursor = Cursors.Hand,
            Margin = new Thickness(4, 0, 0, 0),
        };

        // Swapping in this template drops the default button chrome, so there are no built-in
        // hover or pressed visuals, only this rounded Border.
        var template = new ControlTemplate(typeof(Button));
        var borderFactory = new FrameworkElementFactory(typeof(Border));
        borderFactory.SetValue(Border.BackgroundProperty, new SolidColorBrush(bg));
        borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        borderFactory.SetValue(Border.PaddingProperty, new Thickness(12, 5, 12, 5));

        // A transparent background gives the outlined style: the 취소 button passes Transparent and
        // gets a 1-pixel outline in its red text colour, while the filled green 적용 button gets no
        // border.
        if (bg == Colors.Transparent)
        {
            borderFactory.SetValue(Border.BorderBrushProperty, new SolidColorBrush(fg));
            borderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        }

        // The ContentPresenter shows btn.Content, the TextBlock set below, centred within the
        // Border.
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        borderFactory.AppendChild(content);

        template.VisualTree = borderFactory;
        btn.Template = template;
        // Foreground is set on the TextBlock itself because the template never forwards the
        // button's Foreground to its content.
        btn.Content = new TextBlock
        {
            Text = text,
            FontSize = 11,
            Foreground = new SolidColorBrush(fg),
            FontWeight = FontWeights.SemiBold,
        };

        return btn;
    }
}
