/*
 * Serves the "scaffold" launcher prefix. GetItemsAsync merges the built-in templates with JSON
 * templates from the user's application-data folder. It then lists them, filters them, or turns a
 * "path name" query into one runnable item. Each item's Data decides what ExecuteAsync does. A
 * (path, template) tuple goes to CreateStructure, which makes the folders and empty files and
 * reports by notification, while a bare template only copies its usage line to the clipboard. User
 * templates are reread from disk on every query, so edits show up at once.
 */
using System.IO;
using System.Text.Json;
using TortaRio.SDK;

namespace TortaRio.Handlers;

public class ScaffoldHandler : IActionHandler
{
    public string Prefix => "scaffold";
    public PluginMetadata Metadata => new("Scaffold", "프로젝트 스캐폴딩 — scaffold", "1.0", "AX");
    // 1. 빌트인 템플릿
    private static readonly ScaffoldTemplate[] BuiltInTemplates =
    {
        new("webapi", "Web API 프로젝트", new[] { "src/Controllers/", "src/Models/", "src/Services/", "src/Middleware/", "tests/", "docs/", "README.md", ".gitignore" }),
        new("console", "콘솔 애플리케이션", new[] { "src/", "src/Core/", "src/Services/", "tests/", "README.md" }),
        new("wpf", "WPF 데스크톱 앱", new[] { "src/Views/", "src/ViewModels/", "src/Models/", "src/Services/", "src/Themes/", "src/Assets/", "tests/", "docs/" }),
        new("data", "데이터 파이프라인", new[] { "src/Extractors/", "src/Transformers/", "src/Loaders/", "config/", "scripts/", "tests/", "data/input/", "data/output/", "README.md" }),
        new("docs", "문서 프로젝트", new[] { "docs/", "images/", "templates/", "README.md", "CHANGELOG.md" }),
    };

    // 2. 사용자 정의 템플릿 저장 경로
    private static readonly string TemplateDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TortaRio", "templates");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();
        // User templates come after the built-ins, so the exact-name match below, which takes the
        // first hit, always picks the built-in when names clash.
        var allTemplates = LoadUserTemplates().ToList();
        var combined = BuiltInTemplates.Concat(allTemplates).ToList();

        if (string.IsNullOrWhiteSpace(q))
        {
            var items = combined.Select(t => new LauncherItem(
                $"[{t.Name}]  {t.Description}",
                $"{t.Paths.Length}개 폴더/파일  ·  Enter → 대상 경로 입력 후 생성",
                null, t, null, "\uE8B7")).ToList();
            // The header row has null Data, so executing it falls through ExecuteAsync and does
            // nothing.
            items.Insert(0, new LauncherItem("프로젝트 스캐폴딩",
                $"총 {combined.Count}개 템플릿  ·  이름을 입력해 필터링",
                null, null, null, "\uE946"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 3. 경로 힌트 파싱 + 기본 필터링
        if ((q.Contains('\\') || q.Contains('/')))
        {
            // path가 포함된 경우: "경로 템플릿이름" 형태로 분리 시도
            var lastSep = q.LastIndexOf(' ');
            // The split is on the last space, so the template name is the final word and the path
            // may hold spaces: "C:\My Work\api webapi" gives basePath "C:\My Work\api" and name
            // "webapi". With no space, the query goes on to plain filtering.
            if (lastSep > 0)
            {
                var basePath = q[..lastSep].Trim();
                var templateName = q[(lastSep + 1)..].Trim();
                var exact = combined.FirstOrDefault(t => t.Name.Equals(templateName, StringComparison.OrdinalIgnoreCase));
                // When the last word names no template, the whole query, path included, is used as
                // the filter text below.
                if (exact != null)
                    return Task.FromResult<IEnumerable<LauncherItem>>(new[]
                    {
                        new LauncherItem($"[{exact.Name}] → {basePath}",
                            $"{exact.Paths.Length}개 폴더/파일 생성  ·  Enter로 실행",
                            null, (basePath, exact), null, "\uE74E")
                    });
            }
        }

        var filtered = combined.Where(t =>
            t.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            t.Description.Contains(q, StringComparison.OrdinalIgnoreCase));

        var result = filtered.Select(t =>
        {
            // 미리보기 경로
            var preview = string.Join(", ", t.Paths.Take(4));
            // Worked example: webapi has 8 paths, so its subtitle shows the first four followed by
            // " ... (+4)".
            if (t.Paths.Length > 4) preview += $" ... (+{t.Paths.Length - 4})";
            return new LauncherItem($"[{t.Name}]  {t.Description}",
                $"{preview}  ·  사용법: scaffold [대상경로] {t.Name}",
                null, t, null, "\uE8B7");
        }).ToList();

        // A query that matches nothing gets a single hint row with null Data.
        if (!result.Any())
        {
            result.Add(new LauncherItem($"'{q}'에 해당하는 템플릿 없음",
                "scaffold 으로 전체 목록 확인", null, null, null, "\uE7BA"));
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(result);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // 경로 + 템플릿 조합 실행
        if (item.Data is ValueTuple<string, ScaffoldTemplate> target)
        {
            // Only items from the path-plus-name branch carry this tuple.
            return CreateStructure(target.Item1, target.Item2);
        }

        if (item.Data is ScaffoldTemplate template)
        {
            var usage = $"scaffold [대상경로] {template.Name}";
            try
            {
                // The clipboard is set through the WPF dispatcher. With no current Application
                // nothing is copied, and clipboard errors are swallowed.
                System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                    System.Windows.Clipboard.SetText(usage));
            }
            catch (Exception)
            {
            }
        }

        return Task.CompletedTask;
    }

    private static Task CreateStructure(string basePath, ScaffoldTemplate template)
    {
        try
        {
            int created = 0;
            foreach (var rel in template.Paths)
            {
                var full = Path.Combine(basePath, rel.Replace('/', Path.DirectorySeparatorChar));
                // An entry counts as a folder when it ends with a separator or has no extension.
                // "tests/" is a folder, while "README.md" and ".gitignore" are files.
                if (rel.EndsWith('/') || rel.EndsWith('\\') || !Path.HasExtension(rel))
                {
                    Directory.CreateDirectory(full);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                    // Existing files are left untouched, so rerunning on the same folder keeps
                    // their content.
                    if (!File.Exists(full))
                        File.WriteAllText(full, "");
                }
                // Every entry is counted, including ones that already existed, so a full run
                // reports Paths.Length.
                created++;
            }
            Services.NotificationService.Notify("스캐폴딩 완료", $"[{template.Name}] {created}개 항목 생성 → {basePath}");
        }
        catch (Exception ex)
        {
            // A failure stops the loop partway. Entries made before it remain, and the error is
            // logged and shown rather than thrown.
            Services.LogService.Error("스캐폴딩 실패: " + ex.Message);
            Services.NotificationService.Notify("TortaRio", "스캐폴딩 실패: " + ex.Message);
        }
        return Task.CompletedTask;
    }

    // 6. 사용자 정의 템플릿 로드
    private static IEnumerable<ScaffoldTemplate> LoadUserTemplates()
    {
        // A missing folder yields no user templates rather than an error.
        if (!Directory.Exists(TemplateDir)) yield break;
        foreach (var file in Directory.GetFiles(TemplateDir, "*.json"))
        {
            // Unreadable or malformed JSON files are skipped without notice.
            ScaffoldTemplate? tmpl = null;
            try
            {
                var json = File.ReadAllText(file);
                tmpl = JsonSerializer.Deserialize<ScaffoldTemplate>(json);
            }
            catch (Exception)
            {
            }
            if (tmpl != null && tmpl.Name != null && tmpl.Description != null && tmpl.Paths != null) yield return tmpl;
        }
    }

    /// <summary>
    /// Shared by built-in and JSON templates. JSON keys are "name", "description" and "paths", and
    /// each path is relative to the target folder.
    /// </summary>
    internal record ScaffoldTemplate(
        [property: System.Text.Json.Serialization.JsonPropertyName("name")] string Name,
        [property: System.Text.Json.Serialization.JsonPropertyName("description")] string Description,
        [property: System.Text.Json.Serialization.JsonPropertyName("paths")] string[] Paths);
}
