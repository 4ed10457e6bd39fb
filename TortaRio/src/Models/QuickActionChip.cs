using System.Windows.Media;

namespace TortaRio.Models;

/// <summary>액션바 빠른 실행 칩 정의.</summary>
public record QuickActionChip(string Title, string Symbol, string Path, Brush Background);
