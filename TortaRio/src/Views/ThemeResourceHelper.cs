/*
 * Resolves theme brushes by resource key, always returning a brush by falling back first to a
 * caller's default and then to Transparent, and builds glyph text blocks and colours from hex
 * strings. The element overload searches from a given element upward, while the key-only overload
 * asks the running application and uses the fallback when there is no application. The shortcut
 * methods pair each shared key with a fixed fallback colour, so callers never handle a missing
 * resource.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TortaRio.Views;

/// <summary>
/// 하드코딩된 Brush/Color 대신 DynamicResource 기반으로 UI를 구성하기 위한 헬퍼.
///
/// 사용 예:
///   var border = new Border { Background = ThemeResourceHelper.ItemBg(this), ... };
///   var tb = ThemeResourceHelper.Icon("\uE8A5", 14, ThemeResourceHelper.Secondary(this));
/// </summary>
public static class ThemeResourceHelper
{
    // ─── 공통 리소스 키 ───────────────────────────────────────────────────
    public const string PrimaryText              = "PrimaryText";
    /// <summary>
    /// Each constant's value equals its name and must match a key in the loaded resource
    /// dictionaries; a misspelt key silently yields the fallback brush.
    /// </summary>
    public const string SecondaryText            = "SecondaryText";
    public const string AccentColor              = "AccentColor";
    public const string LauncherBackground       = "LauncherBackground";
    public const string ItemBackground           = "ItemBackground";
    public const string ItemHoverBackground      = "ItemHoverBackground";
    public const string BorderColor              = "BorderColor";
    public const string HintBackground           = "HintBackground";
    public const string HintText                 = "HintText";
    public const string SeparatorColor           = "SeparatorColor";

    // ─── Brush 조회 ──────────────────────────────────────────────────────

    /// <summary>element의 Resources 체인에서 지정 키의 Brush를 반환합니다. 없으면 <paramref name="fallback"/>.</summary>
    public static Brush Brush(FrameworkElement element, string key, Brush? fallback = null)
        => element.TryFindResource(key) as Brush ?? fallback ?? System.Windows.Media.Brushes.Transparent;

    /// <summary>Application.Current의 Resources에서 지정 키의 Brush를 반환합니다.</summary>
    public static Brush Brush(string key, Brush? fallback = null)
        => System.Windows.Application.Current?.TryFindResource(key) as Brush
           ?? fallback
           ?? System.Windows.Media.Brushes.Transparent;

    // ─── 자주 쓰는 단축 헬퍼 ─────────────────────────────────────────────

    public static Brush Primary(FrameworkElement el)    => Brush(el, PrimaryText,          System.Windows.Media.Brushes.White);
    /// <summary>
    /// Each shortcut passes a non-null fallback, so these helpers never reach the final Transparent
    /// default. The lookup happens once at call time, so a brush assigned from it does not follow
    /// later theme changes the way a DynamicResource binding would.
    /// </summary>
    public static Brush Secondary(FrameworkElement el)  => Brush(el, SecondaryText,        System.Windows.Media.Brushes.Gray);
    public static Brush Accent(FrameworkElement el)     => Brush(el, AccentColor,          System.Windows.Media.Brushes.DodgerBlue);
    /// <summary>
    /// Named Background like the WPF property, but it resolves the LauncherBackground key.
    /// </summary>
    public static Brush Background(FrameworkElement el) => Brush(el, LauncherBackground,  System.Windows.Media.Brushes.Black);
    public static Brush ItemBg(FrameworkElement el)     => Brush(el, ItemBackground,       System.Windows.Media.Brushes.DarkGray);
    public static Brush HoverBg(FrameworkElement el)    => Brush(el, ItemHoverBackground,  System.Windows.Media.Brushes.DimGray);
    /// <summary>
    /// This Border returns a Brush for the BorderColor key; it does not create a WPF Border
    /// control.
    /// </summary>
    public static Brush Border(FrameworkElement el)     => Brush(el, BorderColor,          System.Windows.Media.Brushes.Gray);
    public static Brush Hint(FrameworkElement el)       => Brush(el, HintBackground,       System.Windows.Media.Brushes.DarkGray);
    public static Brush HintFg(FrameworkElement el)     => Brush(el, HintText,             System.Windows.Media.Brushes.DarkGray);
    public static Brush Separator(FrameworkElement el)  => Brush(el, SeparatorColor,       System.Windows.Media.Brushes.Gray);

    // ─── TextBlock 생성 유틸 ──────────────────────────────────────────────

    /// <summary>Segoe MDL2 Assets 글리프 텍스트블록 생성.</summary>
    public static TextBlock Icon(string glyph, double fontSize = 14,
        Brush? foreground = null, VerticalAlignment vAlign = VerticalAlignment.Center)
    {
        // Each call returns a new TextBlock that shares the one static font instance. With no
        // brush given the glyph is white, whatever the theme.
        return new TextBlock
        {
            Text = glyph,
            FontFamily = SegoeMdl2,
            FontSize = fontSize,
            Foreground = foreground ?? System.Windows.Media.Brushes.White,
            VerticalAlignment = vAlign,
        };
    }

    // ─── 고정 폰트 ────────────────────────────────────────────────────────
    public static readonly System.Windows.Media.FontFamily SegoeMdl2
        = new("Segoe MDL2 Assets");
    /// <summary>
    /// Both font families are created once and shared, so they are not rebuilt for every element
    /// that uses them.
    /// </summary>
    public static readonly System.Windows.Media.FontFamily Consolas
        = new("Consolas");

    // ─── Color 헬퍼 (Canvas·Line 등 Brush 직접 필요 시) ──────────────────

    /// <summary>#RRGGBB 형식 문자열 → SolidColorBrush.</summary>
    public static System.Windows.Media.SolidColorBrush HexBrush(string hex)
        => new((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex)!);

    /// <summary>#RRGGBB 형식 문자열 → Color.</summary>
    public static System.Windows.Media.Color HexColor(string hex)
        => (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex)!;
}
