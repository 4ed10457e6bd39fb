/*
 * Splits a shell command line at &&, ||, ;, newlines, single & and single | into separate commands, ignoring
 * separators inside quotes or parentheses, so each piece can be judged on its own.
 * EvaluateCompound passes every piece from Parse to a caller-supplied judge and folds the answers
 * into one decision, while IsDangerousCommand is a separate substring check over the whole text.
 */
namespace TortaRio.Services.Agent;

/// <summary>
/// bash 복합 명령(&&, ||, ;)을 분리하고 개별 명령에 대해 권한을 평가합니다.
/// 쿼팅된 문자열 내부의 구분자는 무시합니다.
/// </summary>
public static class CompoundCommandParser
{
    /// <summary>
    /// 복합 명령을 개별 명령 목록으로 분리합니다.
    /// 작은따옴표/큰따옴표 내부의 && || ; 는 무시합니다.
    /// </summary>
    public static IReadOnlyList<string> Parse(string command)
    {
        // Null, empty or whitespace-only input gives an empty list, which EvaluateCompound turns
        // into Ask.
        if (string.IsNullOrWhiteSpace(command))
            return Array.Empty<string>();

        var result = new List<string>();
        var current = new System.Text.StringBuilder();
        // A quote only toggles its flag when not inside the other kind, so an apostrophe inside
        // double quotes stays literal; quote characters themselves are kept in the output.
        bool inSingle = false, inDouble = false;
        int depth = 0; // 괄호 중첩 깊이

        for (int i = 0; i < command.Length; i++)
        {
            char c = command[i];
            // At the last character next is '\0', so a trailing & or | can never match a
            // two-character operator.
            char next = i + 1 < command.Length ? command[i + 1] : '\0';

            // 쿼팅 상태 추적
            if (c == '\'' && !inDouble) { inSingle = !inSingle; current.Append(c); continue; }
            if (c == '"' && !inSingle) { inDouble = !inDouble; current.Append(c); continue; }

            // 쿼팅 또는 괄호 내부면 구분자 무시
            if (!inSingle && !inDouble)
            {
                if (c == '(') depth++;
                if (c == ')' && depth > 0) depth--;
            }

            // Example: "(a && b) || c" splits only at || because depth is 1 inside the
            // parentheses, giving "(a && b)" and "c".
            if (!inSingle && !inDouble && depth == 0)
            {
                // && 또는 || 감지
                if ((c == '&' && next == '&') || (c == '|' && next == '|'))
                {
                    FlushCurrent(result, current);
                    i++; // next 문자도 건너뜀
                    continue;
                }

                // ; 또는 줄바꿈 감지
                if (c == ';' || c == '\n' || c == '\r')
                {
                    FlushCurrent(result, current);
                    continue;
                }

                // 단일 & (백그라운드)도 명령 분리로 처리 — 2>&1, &> 같은 리다이렉션은 제외
                char prev = i > 0 ? command[i - 1] : '\0';
                if (c == '&' && next != '&' && next != '>' && prev != '>' && prev != '<')
                {
                    FlushCurrent(result, current);
                    continue;
                }

                // | (단일 파이프)도 명령 분리로 처리 — cat file | grep 패턴
                if (c == '|' && next != '|')
                {
                    // Example: "cat f | grep x" gives "cat f" and "grep x", so each side of a pipe
                    // is judged separately.
                    FlushCurrent(result, current);
                    continue;
                }
            }

            current.Append(c);
        }

        // Without this final flush the command after the last separator would be lost.
        FlushCurrent(result, current);
        return result;
    }

    /// <summary>
    /// 복합 명령의 각 부분을 개별 평가하여 최종 결정을 반환합니다.
    /// 하나라도 Deny → Deny, 모두 Allow → Allow, 나머지 → Ask
    /// </summary>
    public static PermissionDecision EvaluateCompound(string command, Func<string, PermissionDecision> evaluateSingle)
    {
        var parts = Parse(command);
        if (parts.Count == 0) return PermissionDecision.Ask;

        bool allAllow = true;
        foreach (var part in parts)
        {
            // Parts are judged in order, and a Deny returns at once, so later parts never reach
            // evaluateSingle; Allow, Ask, Allow yields Ask.
            var decision = evaluateSingle(part.Trim());
            if (decision == PermissionDecision.Deny)
                return PermissionDecision.Deny; // 하나라도 거부하면 전체 거부

            if (decision != PermissionDecision.Allow)
                allAllow = false;
        }

        return allAllow ? PermissionDecision.Allow : PermissionDecision.Ask;
    }

    /// <summary>
    /// 위험한 명령 패턴 공통 목록.
    /// </summary>
    public static readonly string[] DangerousPatterns = new[]
    {
        "rm -rf /", "chmod 777", "> ~/.bashrc", "> ~/.zshrc",
        ".claude/", ".git/config", ".git/hooks", "sed -i"
    };

    /// <summary>위험한 패턴이 포함되어 있는지 확인합니다.</summary>
    public static bool IsDangerousCommand(string command)
    {
        foreach (var pattern in DangerousPatterns)
        {
            // Matching is a case-insensitive substring search over the whole command, not over
            // parsed parts, so a pattern spanning a separator still matches.
            if (command.Contains(pattern, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private static void FlushCurrent(List<string> result, System.Text.StringBuilder current)
    {
        // Blank segments are dropped, so "a;;b" or a trailing ";" yields only "a" and "b".
        string s = current.ToString().Trim();
        if (s.Length > 0)
            result.Add(s);
        current.Clear();
    }
}
