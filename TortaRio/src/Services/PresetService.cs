/*
 * Topic presets of the chat window: the built-in ones of each tab (Chat, Cowork, Code) and the
 * user's own presets for that tab. Choosing a preset files the conversation under its category and
 * sets its system prompt; a user preset's category is "custom_" plus its id.
 */
using TortaRio.Models;

namespace TortaRio.Services;

public sealed record TopicPreset(string Tab, string Category, string Label, string Symbol, string Color,
    string Description, string SystemPrompt, string Placeholder = "", bool IsCustom = false, string? CustomId = null);

public static class PresetService
{
    private static readonly TopicPreset[] BuiltIn =
    [
        new("Chat", "일반", "일반 대화", "\uE8BD", "#4B5EFC", "무엇이든 묻고 답합니다", "", "무엇이든 물어보세요"),
        new("Chat", "코딩", "코딩 도움", "\uE943", "#10B981", "코드 설명·수정·리뷰", "You are a careful programming assistant. Answer with working code and short explanations.", "코드나 오류 메시지를 붙여 넣으세요"),
        new("Chat", "문서", "문서 작성", "\uE8A5", "#F59E0B", "보고서·메일·요약 작성", "You help write clear, well-structured documents in the user's language.", "작성할 문서의 목적과 내용을 적어 주세요"),
        new("Chat", "번역", "번역", "\uE8C1", "#06B6D4", "자연스러운 번역", "Translate faithfully and naturally; keep formatting and technical terms.", "번역할 내용을 입력하세요"),
        new("Chat", "분석", "분석", "\uE9D9", "#8B5CF6", "자료 분석과 정리", "Analyse the given material step by step and state conclusions with their evidence.", "분석할 자료나 질문을 입력하세요"),
        new("Cowork", "문서", "문서 작업", "\uE8A5", "#F59E0B", "작업 폴더의 문서 작성·정리", "Work on the documents of the work folder; report each file you create or change.", "작업할 내용을 적어 주세요"),
        new("Cowork", "분석", "데이터 분석", "\uE9D9", "#8B5CF6", "작업 폴더의 자료 분석", "Analyse the files of the work folder and summarise the findings.", "분석할 파일과 목표를 적어 주세요"),
        new("Code", "코딩", "개발", "\uE943", "#10B981", "작업 폴더의 코드 수정·빌드·테스트", "Work on the code of the work folder: read before editing, keep changes small and verify them.", "구현하거나 고칠 내용을 적어 주세요"),
        new("Code", "분석", "코드 리뷰", "\uE9D9", "#3B82F6", "코드 검토와 개선점", "Review the code of the work folder and list concrete issues with suggested fixes.", "검토할 범위를 적어 주세요"),
    ];

    /// <summary>The built-in presets of the tab followed by the user's presets for it.</summary>
    public static IEnumerable<TopicPreset> GetByTabWithCustom(string tab, IEnumerable<CustomPresetEntry>? custom)
    {
        foreach (var p in BuiltIn)
            if (p.Tab == tab) yield return p;
        foreach (var c in custom ?? [])
            if (c.Tab == tab)
                yield return new TopicPreset(c.Tab, "custom_" + c.Id, c.Label, c.Symbol, c.Color, c.Description, c.SystemPrompt,
                    IsCustom: true, CustomId: c.Id);
    }

    /// <summary>The first built-in preset filed under the category, or null.</summary>
    public static TopicPreset? GetByCategory(string category)
        => BuiltIn.FirstOrDefault(p => p.Category == category);
}
