/*
 * Turns a glob into an anchored, case-insensitive regular expression and tests a path against it.
 * Backslashes in both the path and the pattern become forward slashes first.
 */
using System.Text.RegularExpressions;

namespace TortaRio.Services.Agent;

/// <summary>
/// 경로 패턴 glob 매칭 유틸.
/// "src/**/*.cs", "*.md" 등의 glob 패턴을 처리합니다.
/// </summary>
public static class GlobMatcher
{
    /// <summary>
    /// 경로가 glob 패턴에 매칭되는지 확인합니다.
    /// </summary>
    /// <param name="path">상대 경로 (Unix 슬래시 사용)</param>
    /// <param name="pattern">glob 패턴 (예: "src/**/*.cs", "tests/*")</param>
    public static bool IsMatch(string path, string pattern)
    {
        // An empty pattern or a bare "*" matches any path, even one with slashes. Inside a longer
        // pattern, "*" stops at "/".
        if (string.IsNullOrEmpty(pattern) || pattern == "*") return true;

        // Windows 백슬래시 → Unix 슬래시
        path = path.Replace('\\', '/');
        pattern = pattern.Replace('\\', '/');

        // glob → regex 변환
        var regexStr = "^" + Regex.Escape(pattern)
            .Replace("\\*\\*/", "(.+/)?")     // **/ → 0개 이상 디렉토리
            .Replace("\\*\\*", ".*")            // ** → 모든 문자
            .Replace("\\*", "[^/]*")            // * → 디렉토리 구분자 제외
            .Replace("\\?", "[^/]")             // ? → 단일 문자
            + "$";

        return Regex.IsMatch(path, regexStr, RegexOptions.IgnoreCase);
    }
}
