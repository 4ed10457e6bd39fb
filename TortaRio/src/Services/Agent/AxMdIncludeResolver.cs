using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace TortaRio.Services.Agent;

/// <summary>
/// AX.md의 @include 디렉티브를 처리하여 외부 파일 내용을 인라인으로 삽입합니다.
/// </summary>
public class AxMdIncludeResolver
{
    /// <summary>@include 경로 패턴: @path/to/file.md</summary>
    private static readonly Regex _includePattern = new(@"^@(.+)$", RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>최대 중첩 깊이 (순환 참조 방지).</summary>
    private const int MaxDepth = 5;

    /// <summary>AX.md 내용에서 @include 디렉티브를 처리하여 인라인 확장합니다.</summary>
    /// <param name="content">원본 AX.md 내용.</param>
    /// <param name="basePath">상대 경로 기준 디렉터리.</param>
    /// <param name="depth">현재 재귀 깊이 (외부 호출 시 0).</param>
    /// <param name="visited">순환 참조 방지용 방문 파일 경로 세트.</param>
    public async Task<string> ResolveAsync(string content, string basePath, int depth = 0, HashSet<string>? visited = null)
    {
        if (depth >= MaxDepth)
            return content;

        visited ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var lines = content.Split('\n');
        var result = new StringBuilder();

        foreach (var line in lines)
        {
            var trimmed = line.TrimEnd('\r');
            var match = _includePattern.Match(trimmed);

            if (match.Success)
            {
                var includePath = match.Groups[1].Value.Trim();
                var fullPath = Path.IsPathRooted(includePath)
                    ? includePath
                    : Path.GetFullPath(Path.Combine(basePath, includePath));

                if (visited.Contains(fullPath))
                {
                    result.AppendLine($"<!-- @include 순환 참조 무시: {includePath} -->");
                    continue;
                }

                if (!File.Exists(fullPath))
                {
                    result.AppendLine($"<!-- @include 파일 없음: {includePath} -->");
                    continue;
                }

                visited.Add(fullPath);
                var includedContent = await File.ReadAllTextAsync(fullPath, Encoding.UTF8);
                var resolved = await ResolveAsync(includedContent, Path.GetDirectoryName(fullPath) ?? basePath, depth + 1, visited);
                result.AppendLine(resolved);
                visited.Remove(fullPath);
            }
            else
            {
                result.AppendLine(trimmed);
            }
        }

        return result.ToString();
    }

    // OversizeWarningChars: AX.md가 이 크기를 넘으면 경고 표시.
    public const long OversizeWarningChars = 40_000;

    /// <summary>콘텐츠 크기가 경고 임계값을 초과하는지 확인.</summary>
    public static bool IsOversized(string content) => content.Length > OversizeWarningChars;
}
