/*
 * Offers project layout templates in the launcher and builds them on disk. On every query,
 * GetItemsAsync merges the built-in templates with JSON files read from the user's template
 * folder. It then lists them, filters them by text, or, when the query holds a path followed by a
 * template name, returns a single item carrying both. ExecuteAsync passes that pair to
 * CreateStructure, which makes the folders and empty files, or copies a usage hint when only a
 * template was chosen.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// scaffold 프리픽스 핸들러 — 프로젝트 폴더 구조 생성.
/// 사용법: scaffold [대상경로] [템플릿이름]
/// 내장 템플릿 + 사용자 정의 템플릿 (%APPDATA%\TortaRio\templates\*.json)
/// </summary>
public class ScaffoldHandler : IActionHandler
{
    public string Prefix => "scaffold";
    public PluginMetadata Metadata => new("Scaffold", "프로젝트 스캐폴딩 — scaffold", "1.0", "AX");

    private static readonly string TemplateDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TortaRio", "templates");

    /// <summary>
    /// JSON keys are lowercase, so a user template file needs "name", "description" and "paths"
    /// fields to fill this record.
    /// </summary>
    internal record ScaffoldTemplate(
        [property: System.Text.Json.Serialization.JsonPropertyName("name")] string Name,
        [property: System.Text.Json.Serialization.JsonPropertyName("description")] string Description,
        [property: System.Text.Json.Serialization.JsonPropertyName("paths")] string[] Paths);

    private static readonly ScaffoldTemplate[] BuiltInTemplates =
    [
        new("webapi", "Web API 프로젝트",
            ["src/Controllers/", "src/Models/", "src/Services/", "src/Middleware/",
             "tests/", "docs/", "README.md", ".gitignore"]),
        new("console", "콘솔 애플리케이션",
            ["src/", "src/Core/", "src/Services/", "tests/", "README.md"]),
        new("wpf", "WPF 데스크톱 앱",
            ["src/Views/", "src/ViewModels/", "src/Models/", "src/Services/",
             "src/Themes/", "src/Assets/", "tests/", "docs/"]),
        new("data", "데이터 파이프라인",
            ["src/Extractors/", "src/Transformers/", "src/Loaders/",
             "config/", "scripts/", "tests/", "data/input/", "data/output/", "README.md"]),
        new("docs", "문서 프로젝트",
            ["docs/", "images/", "templates/", "README.md", "CHANGELOG.md"]),
    ];

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();
        var userTemplates = LoadUserTemplates();
        // Built-ins come first, so when a user template shares a name with a built-in one, the
        // exact-name lookup below picks the built-in.
        var all = BuiltInTemplates.Concat(userTemplates).ToList();

        // 빈 쿼리: 전체 템플릿 목록 표시
        if (string.IsNullOrWhiteSpace(q))
        {
            var items = all.Select(t => new LauncherItem(
                $"[{t.Name}]  {t.Description}",
                $"{t.Paths.Length}개 폴더/파일  ·  Enter → 대상 경로 입력 후 생성",
                Data: t,
                Symbol: "\uE8B7")).ToList();

            items.Insert(0, new LauncherItem("프로젝트 스캐폴딩",
                $"총 {all.Count}개 템플릿  ·  이름을 입력해 필터링",
                Symbol: "\uE946"));

            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 대상경로 + 템플릿명 입력 파싱
        // 예: "C:\Projects\MyApp webapi" → path="C:\Projects\MyApp", template="webapi"
        if (q.Contains('\\') || q.Contains('/'))
        {
            // Splitting at the last space lets the path itself contain spaces, e.g. "C:\My
            // Apps\Demo wpf" gives path "C:\My Apps\Demo" and template "wpf"; if no template name
            // matches, the whole query falls through to the text filter below.
            var lastSpace = q.LastIndexOf(' ');
            if (lastSpace > 0)
            {
                var path = q[..lastSpace].Trim();
                var templateName = q[(lastSpace + 1)..].Trim();
                var match = all.FirstOrDefault(t => t.Name.Equals(templateName, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    return Task.FromResult<IEnumerable<LauncherItem>>([new LauncherItem(
                        $"[{match.Name}] → {path}",
                        $"{match.Paths.Length}개 폴더/파일 생성  ·  Enter로 실행",
                        Data: (path, match),
                        Symbol: "\uE74E")]);
                }
            }
        }

        // 필터링
        var filtered = all
            .Where(t => t.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                     || t.Description.Contains(q, StringComparison.OrdinalIgnoreCase))
            .Select(t =>
            {
                // Example: webapi has eight paths, so the preview shows the first four and ends
                // with " ... (+4)".
                var preview = string.Join(", ", t.Paths.Take(4));
                if (t.Paths.Length > 4) preview += $" ... (+{t.Paths.Length - 4})";
                return new LauncherItem(
                    $"[{t.Name}]  {t.Description}",
                    $"{preview}  ·  사용법: scaffold [대상경로] {t.Name}",
                    Data: t,
                    Symbol: "\uE8B7");
            })
            .ToList();

        // A placeholder item keeps the list from being empty when nothing matches.
        if (filtered.Count == 0)
            filtered.Add(new LauncherItem(
                $"'{q}'에 해당하는 템플릿 없음",
                "scaffold 으로 전체 목록 확인",
                Symbol: "\uE7BA"));

        return Task.FromResult<IEnumerable<LauncherItem>>(filtered);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // 경로+템플릿 조합이 있으면 바로 생성
        if (item.Data is ValueTuple<string, ScaffoldTemplate> combo)
        {
            var (path, template) = combo;
            return CreateStructure(path, template);
        }

        // 템플릿만 선택한 경우 → 사용법 안내
        if (item.Data is ScaffoldTemplate selected)
        {
            var usage = $"scaffold [대상경로] {selected.Name}";
            // The clipboard is reached through the UI dispatcher because it needs the STA thread;
            // a missing application or any clipboard error leaves the hint uncopied without
            // failing the command.
            try { Application.Current?.Dispatcher.Invoke(() => Clipboard.SetText(usage)); }
            catch { }
        }

        return Task.CompletedTask;
    }

    private static Task CreateStructure(string basePath, ScaffoldTemplate template)
    {
        try
        {
            var created = 0;
            foreach (var relativePath in template.Paths)
            {
                // Forward slashes in template paths are turned into the platform separator before
                // joining with the target folder.
                var fullPath = Path.Combine(basePath, relativePath.Replace('/', Path.DirectorySeparatorChar));

                // A trailing slash or no extension means a folder; ".gitignore" counts as having
                // an extension, so it becomes a file, while "README.md" becomes a file and
                // "src/Models/" a folder.
                if (relativePath.EndsWith('/') || relativePath.EndsWith('\\') || !Path.HasExtension(relativePath))
                {
                    // 폴더
                    Directory.CreateDirectory(fullPath);
                }
                else
                {
                    // 파일 (빈 파일)
                    Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
                    // Existing files are left untouched, yet they still add to the created count.
                    if (!File.Exists(fullPath))
                        File.WriteAllText(fullPath, "");
                }
                created++;
            }

            NotificationService.Notify("스캐폴딩 완료",
                $"[{template.Name}] {created}개 항목 생성 → {basePath}");
        }
        catch (Exception ex)
        {
            // Any exception ends the loop, so entries made before it stay on disk and the user
            // sees the message in a notification.
            LogService.Error($"스캐폴딩 실패: {ex.Message}");
            NotificationService.Notify("TortaRio", $"스캐폴딩 실패: {ex.Message}");
        }

        return Task.CompletedTask;
    }

    private static IEnumerable<ScaffoldTemplate> LoadUserTemplates()
    {
        // The iterator is lazy and rereads the folder on each query, so newly added template files
        // show up without a restart.
        if (!Directory.Exists(TemplateDir)) yield break;

        foreach (var file in Directory.GetFiles(TemplateDir, "*.json"))
        {
            // The result is kept outside the try because yield return cannot appear in a try block
            // that has a catch clause; unreadable or invalid files are skipped silently.
            ScaffoldTemplate? template = null;
            try
            {
                var json = File.ReadAllText(file);
                template = JsonSerializer.Deserialize<ScaffoldTemplate>(json);
            }
            catch { }
            if (template is { Name: not null, Description: not null, Paths: not null }) yield return template;
        }
    }
}
