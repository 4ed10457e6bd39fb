/*
 * Holds one help entry as init-only properties: strings default to empty, the brush to gray, and
 * HasExample is true only when Example has text.
 */
using System.Windows.Media;

namespace TortaRio.Views;

public class HelpItemModel
{
    public string Category { get; init; } = "";
    public string Command { get; init; } = "";
    public string Title { get; init; } = "";
    public string Description { get; init; } = "";
    public string Example { get; init; } = "";
    public string Symbol { get; init; } = "";
    public SolidColorBrush ColorBrush { get; init; } = new(Colors.Gray);

    public bool HasExample => !string.IsNullOrEmpty(Example);
}
