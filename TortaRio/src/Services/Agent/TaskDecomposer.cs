using System.Text.RegularExpressions;

namespace TortaRio.Services.Agent;

/// <summary>
/// LLM 응답에서 번호 매긴 단계(1. ... 2. ... 3. ...)를 추출합니다.
/// UI 체크리스트 표시용.
/// </summary>
public static class TaskDecomposer
{
    private static readonly Regex StepPattern = new(
        @"(?:^|\n)\s*(?:(?:Step\s*)?(\d+)[.):\-]\s*)(.+?)(?=\n|$)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// LLM 응답 텍스트에서 번호 매긴 단계를 추출합니다.
    /// 2개 이상의 연속 번호가 있어야 유효한 단계 목록으로 판단합니다.
    /// </summary>
    public static List<string> ExtractSteps(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return new List<string>();

        var matches = StepPattern.Matches(text);
        if (matches.Count < 2)
            return new List<string>();

        var steps = new List<string>();
        int expected = 0;

        foreach (Match m in matches)
        {
            if (!int.TryParse(m.Groups[1].Value, out int num))
                continue;

            // 번호 순서 확인 (1, 2, 3... 또는 연속)
            if (num == expected + 1 || expected == 0)
            {
                var stepText = m.Groups[2].Value.Trim();
                // 마크다운 볼드/이탤릭 제거
                stepText = Regex.Replace(stepText, @"\*\*(.+?)\*\*", "$1");
                stepText = Regex.Replace(stepText, @"\*(.+?)\*", "$1");
                stepText = Regex.Replace(stepText, @"`(.+?)`", "$1");
                stepText = Regex.Replace(stepText, @"\[(.+?)\]\(.+?\)", "$1");
                // 후행 콜론/마침표 정리
                stepText = stepText.TrimEnd(':', ' ');

                if (stepText.Length >= 3 && stepText.Length <= 300)
                {
                    steps.Add(stepText);
                    expected = num;
                }
            }
        }

        // 최소 2개 이상, 최대 20개로 제한
        return steps.Count >= 2 ? steps.Take(20).ToList() : new List<string>();
    }

    /// <summary>
    /// 현재 실행 중인 도구가 단계 목록 중 어느 단계에 해당하는지 추정합니다.
    /// </summary>
    public static int EstimateCurrentStep(List<string> steps, string toolName, string toolSummary, int lastStep)
    {
        if (steps.Count == 0) return 0;

        // 도구 이름/요약과 단계 텍스트 간 키워드 매칭
        for (int i = lastStep; i < steps.Count; i++)
        {
            var stepLower = steps[i].ToLowerInvariant();
            var toolLower = toolName.ToLowerInvariant();
            var summaryLower = toolSummary.ToLowerInvariant();

            // 도구 이름이 단계에 포함되거나, 요약의 키워드가 단계에 포함
            if (stepLower.Contains(toolLower) || ContainsKeywordOverlap(stepLower, summaryLower))
                return i;
        }

        // 매칭 없으면 다음 단계 진행
        return Math.Min(lastStep + 1, steps.Count - 1);
    }

    private static bool ContainsKeywordOverlap(string stepText, string summary)
    {
        if (string.IsNullOrEmpty(summary)) return false;
        // 요약의 주요 단어(3글자 이상)가 단계에 포함되는지 확인
        var words = summary.Split(' ', '/', '\\', '.', ',', ':', ';', '(', ')')
            .Where(w => w.Length >= 3)
            .Take(5);
        return words.Any(w => stepText.Contains(w));
    }
}
