/*
 * The conversation categories that chats are filed under, each with its label, Segoe MDL2 symbol
 * and colour. "일반" is the default category of a new conversation; an unknown key falls back to
 * its symbol and colour.
 */
namespace TortaRio.Models;

public static class ChatCategory
{
    public static readonly IReadOnlyList<(string Key, string Label, string Symbol, string Color)> All =
    [
        ("일반", "일반", "\uE8BD", "#4B5EFC"),
        ("코딩", "코딩", "\uE943", "#10B981"),
        ("문서", "문서 작성", "\uE8A5", "#F59E0B"),
        ("번역", "번역", "\uE8C1", "#06B6D4"),
        ("분석", "분석", "\uE9D9", "#8B5CF6"),
    ];

    public static string GetSymbol(string? key) => Find(key).Symbol;

    public static string GetColor(string? key) => Find(key).Color;

    private static (string Key, string Label, string Symbol, string Color) Find(string? key)
    {
        foreach (var c in All)
            if (c.Key == key) return c;
        return All[0];
    }
}
