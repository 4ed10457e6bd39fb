/*
 * Builds .gitignore text from a table of built-in templates chosen by keywords typed after the
 * gitignore prefix, and copies it to the clipboard. GetItemsAsync resolves each space-separated
 * keyword to a template key through FindTemplate. It then produces one of three results: a list of
 * templates, a single template with a line preview, or a merged file for several keys. Items that
 * copy carry their action in Data as a two-element tuple. ('copy', text) holds the finished text,
 * while ('gen', key) names a template that ExecuteAsync looks up when the item runs.
 */
using System.Windows;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// .gitignore 생성기 핸들러.
///
/// 사용 예:
///   <c>gitignore</c>              — 지원 템플릿 목록
///   <c>gitignore node</c>         — Node.js .gitignore
///   <c>gitignore node python</c>  — Node.js + Python 조합
///   <c>gitignore csharp</c>       — C# / .NET .gitignore
/// Enter: .gitignore 내용 클립보드 복사
/// </summary>
public class GitignoreHandler : IActionHandler
{
    public string Prefix => "gitignore";

    public PluginMetadata Metadata => new(
        "Gitignore",
        ".gitignore 생성기 — Node·Python·C#·Java·Go·Rust 등 내장 템플릿",
        "1.0", "AX");

    // ─── 내장 템플릿 ───────────────────────────────────────────

    private static readonly Dictionary<string, (string[] Aliases, string Label, string Content)> Templates =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["node"] = (["nodejs", "npm", "javascript", "js"], "Node.js / npm", """
# Node.js
node_modules/
npm-debug.log*
yarn-debug.log*
yarn-error.log*
pnpm-debug.log*
.pnpm-store/
.npm/
.yarn/
package-lock.json
yarn.lock
pnpm-lock.yaml
.env
.env.local
.env.*.local
dist/
build/
.cache/
.parcel-cache/
.vite/
coverage/
.nyc_output/
*.log
.DS_Store
Thumbs.db
"""),
            ["python"] = (["py", "django", "flask", "fastapi"], "Python", """
# Python
__pycache__/
*.py[cod]
*$py.class
*.so
.Python
build/
dist/
eggs/
.eggs/
lib/
lib64/
parts/
sdist/
var/
wheels/
*.egg-info/
.installed.cfg
*.egg
MANIFEST
.env
.venv
env/
venv/
ENV/
.pytest_cache/
.mypy_cache/
.ruff_cache/
.coverage
htmlcov/
*.log
.DS_Store
"""),
            ["csharp"] = (["cs", "dotnet", ".net", "net", "aspnet", "aspnetcore"], "C# / .NET", """
# C# / .NET
bin/
obj/
*.user
*.suo
.vs/
.vscode/
*.userprefs
*.pidb
*.booproj
*.svd
*.userprefs
packages/
*.nupkg
**/[Bb]in/
**/[Oo]bj/
**/[Ll]og/
**/[Ll]ogs/
TestResults/
[Tt]est[Rr]esult*/
BenchmarkDotNet.Artifacts/
project.lock.json
project.fragment.lock.json
artifacts/
*_i.c
*_p.c
*_h.h
*.ilk
*.meta
*.obj
*.iobj
*.pch
*.pdb
*.ipdb
*.pgc
*.pgd
*.rsp
*.sbr
*.tlb
*.tli
*.tlh
*.tmp
*.tmp_proj
*_wpftmp.csproj
*.log
*.vspscc
.DS_Store
"""),
            ["java"] = (["gradle", "maven", "mvn", "spring"], "Java / Maven / Gradle", """
# Java / Maven / Gradle
*.class
*.log
*.ctxt
.mtj.tmp/
*.jar
*.war
*.nar
*.ear
*.zip
*.tar.gz
*.rar
hs_err_pid*
replay_pid*
target/
build/
out/
.gradle/
.mvn/
!.mvn/wrapper/maven-wrapper.jar
!.mvn/wrapper/maven-wrapper.properties
.idea/
*.iws
*.iml
*.ipr
.classpath
.project
.settings/
.DS_Store
"""),
            ["go"] = (["golang"], "Go (Golang)", """
# Go
*.exe
*.exe~
*.dll
*.so
*.dylib
*.test
*.out
go.work
go.work.sum
vendor/
.env
dist/
bin/
.DS_Store
"""),
            ["rust"] = (["cargo"], "Rust / Cargo", """
# Rust / Cargo
/target/
Cargo.lock
**/*.rs.bk
*.pdb
.env
.DS_Store
"""),
            ["react"] = (["nextjs", "next", "vue", "vite", "svelte"], "React / Next.js / Vue / Vite", """
# React / Next.js / Vite
node_modules/
.next/
out/
build/
dist/
.env
.env.local
.env.development.local
.env.test.local
.env.production.local
npm-debug.log*
yarn-debug.log*
yarn-error.log*
.DS_Store
Thumbs.db
.cache/
.parcel-cache/
coverage/
*.log
"""),
            ["flutter"] = (["dart"], "Flutter / Dart", """
# Flutter / Dart
.dart_tool/
.flutter-plugins
.flutter-plugins-dependencies
.packages
.pub-cache/
.pub/
/build/
flutter_*.png
linked_*.ds
unlinked.ds
unlinked_spec.ds
*.log
.DS_Store
"""),
            ["android"] = (["kotlin", "gradle-android"], "Android", """
# Android
*.iml
.gradle/
/local.properties
/.idea/
.DS_Store
/build/
/captures/
.externalNativeBuild/
.cxx/
*.jks
*.keystore
google-services.json
"""),
            ["ios"] = (["swift", "xcode", "objc", "objective-c"], "iOS / Swift / Xcode", """
# iOS / Swift / Xcode
build/
DerivedData/
.build/
*.pbxuser
*.mode1v3
*.mode2v3
*.perspectivev3
xcuserdata/
*.xcworkspace
!default.xcworkspace
.swiftpm/
Packages/
*.resolved
*.xccheckout
*.moved-aside
*.xcuserstate
.DS_Store
"""),
            ["unity"] = ([], "Unity", """
# Unity
/[Ll]ibrary/
/[Tt]emp/
/[Oo]bj/
/[Bb]uild/
/[Bb]uilds/
/[Ll]ogs/
/[Uu]ser[Ss]ettings/
/[Mm]emoryCaptures/
/[Rr]ecordings/
/[Pp]rofiles/
/[Pp]rofile[Ss]
/[Aa]ssets/Plugins/EditorVR.meta
/[Pp]ackages/
!/[Pp]ackages/manifest.json
!/[Pp]ackages/packages-lock.json
/*.sln
/*.csproj
/.vs/
.DS_Store
"""),
            ["windows"] = (["win", "powershell", "ps"], "Windows 공통", """
# Windows
Thumbs.db
Thumbs.db:encryptable
ehthumbs.db
ehthumbs_vista.db
*.stackdump
[Dd]esktop.ini
$RECYCLE.BIN/
*.cab
*.msi
*.msix
*.msm
*.msp
*.lnk
"""),
            ["macos"] = (["mac", "osx"], "macOS 공통", """
# macOS
.DS_Store
.AppleDouble
.LSOverride
Icon
._*
.DocumentRevisions-V100
.fseventsd
.Spotlight-V100
.TemporaryItems
.Trashes
.VolumeIcon.icns
.com.apple.timemachine.donotpresent
.AppleDB
.AppleDesktop
Network Trash Folder
Temporary Items
.apdisk
"""),
            ["linux"] = ([], "Linux 공통", """
# Linux
*~
.fuse_hidden*
.directory
.Trash-*
.nfs*
*.swp
*.swo
"""),
        };

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();
        var items = new List<LauncherItem>();

        if (string.IsNullOrWhiteSpace(q))
        {
            items.Add(new LauncherItem(
                ".gitignore 생성기", "예: gitignore node  /  gitignore python  /  gitignore csharp  /  gitignore node python",
                null, null, null, "\uEA3C"));
            items.Add(new LauncherItem(
                $"── 지원 템플릿  {Templates.Count}개 ──", "",
                null, null, null, "\uEA3C"));

            // Keys are listed in alphabetical order, each with up to three of its aliases;
            // templates without aliases, such as unity and linux, show only their label.
            foreach (var (key, (_, label, _)) in Templates.OrderBy(t => t.Key))
            {
                // The aliases are fetched again by key because the deconstruction above discards
                // them.
                var aliases = Templates[key].Aliases;
                var desc = aliases.Length > 0 ? $"  ({string.Join(", ", aliases.Take(3))})" : "";
                items.Add(new LauncherItem(
                    key,
                    label + desc,
                    null, ("gen", key), null, "\uEA3C"));
            }
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 복수 키워드 지원: "node python" → node + python 합침
        var keywords = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var found = new List<string>();

        // Keywords are resolved one by one and deduplicated by key, so 'node nodejs js' yields
        // only node, while 'node python' yields two keys in the order typed. Unrecognised words
        // are skipped as long as at least one keyword resolves.
        foreach (var kw in keywords)
        {
            var tmplKey = FindTemplate(kw);
            if (tmplKey != null && !found.Contains(tmplKey))
                found.Add(tmplKey);
        }

        if (found.Count == 0)
        {
            // Lists at most the first ten keys in dictionary order, followed by an ellipsis.
            items.Add(new LauncherItem(
                $"'{q}' 템플릿을 찾을 수 없습니다",
                $"지원: {string.Join(", ", Templates.Keys.Take(10))}…",
                null, null, null, "\uE946"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        if (found.Count == 1)
        {
            var key = found[0];
            var (_, label, content) = Templates[key];
            // The content is trimmed once, so the line count, the preview and the copied text all
            // leave out leading and trailing blank lines.
            var trimmed = content.Trim();
            // Only this first item carries the copy action; the preview rows below have null Data
            // and do nothing on Enter.
            items.Add(new LauncherItem(
                $".gitignore  [{key}]",
                $"{label}  ·  {trimmed.Split('\n').Length}줄  · Enter → 복사",
                null, ("copy", trimmed), null, "\uEA3C"));

            // 미리보기 (앞 12줄)
            foreach (var line in trimmed.Split('\n').Take(12))
            {
                items.Add(new LauncherItem(line, "", null, null, null, "\uEA3C"));
            }
            // With more than twelve lines a summary row shows how many remain, so 20 lines give
            // twelve preview rows and '… 외 8줄'.
            if (trimmed.Split('\n').Length > 12)
                items.Add(new LauncherItem($"… 외 {trimmed.Split('\n').Length - 12}줄", "전체는 첫 항목 Enter로 복사",
                    null, null, null, "\uEA3C"));
        }
        else
        {
            // 복수 템플릿 병합 미리보기
            var sb = new System.Text.StringBuilder();
            // totalLines counts template lines only, so the header and the blank separator added
            // for each template are left out of the number shown.
            int totalLines = 0;
            foreach (var k in found)
            {
                var (_, lbl, content) = Templates[k];
                // Each template is preceded by a header comment with its label and followed by a
                // blank line; TrimEnd afterwards drops the final separator.
                sb.AppendLine($"# ===== {lbl} =====");
                sb.AppendLine(content.Trim());
                sb.AppendLine();
                totalLines += content.Trim().Split('\n').Length;
            }
            var merged = sb.ToString().TrimEnd();
            items.Add(new LauncherItem(
                $".gitignore 병합  [{string.Join(" + ", found)}]",
                $"{totalLines}줄  · Enter → 복사",
                null, ("copy", merged), null, "\uEA3C"));

            // Each merged template also gets its own item, so it can be copied alone through the
            // 'gen' action.
            foreach (var k in found)
            {
                var (_, lbl, _) = Templates[k];
                items.Add(new LauncherItem($"[{k}]", lbl, null,
                    ("gen", k), null, "\uEA3C"));
            }
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Data that is not a two-element tuple is ignored, including the null Data of headers and
        // preview rows.
        if (item.Data is not System.Runtime.CompilerServices.ITuple t || t.Length != 2)
            return Task.CompletedTask;

        var action = t[0] as string;

        if (action == "copy" && t[1] is string content)
        {
            try
            {
                // Clipboard access is passed to the UI thread through the dispatcher, and a
                // failure produces a notification rather than an exception.
                Application.Current.Dispatcher.Invoke(() => System.Windows.Clipboard.SetText(content));
                Services.NotificationService.Notify("Gitignore", ".gitignore 내용을 복사했습니다.");
            }
            catch { Services.NotificationService.Notify("Gitignore", "클립보드에 복사하지 못했습니다."); }
        }
        else if (action == "gen" && t[1] is string key)
        {
            // The template is looked up again when the item runs, so an unknown key does nothing
            // and shows no notice.
            if (Templates.TryGetValue(key, out var tmpl))
            {
                try
                {
                    Application.Current.Dispatcher.Invoke(() =>
                        System.Windows.Clipboard.SetText(tmpl.Content.Trim()));
                    Services.NotificationService.Notify("Gitignore", $"[{key}] .gitignore 복사됨");
                }
                catch { Services.NotificationService.Notify("Gitignore", "클립보드에 복사하지 못했습니다."); }
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Resolves a keyword in three steps and stops at the first hit: an exact key, then an exact
    /// alias, then the first key that contains the keyword. For example, 'py' resolves through the
    /// python alias, while 'andr' matches no key or alias exactly and falls through to the partial
    /// match on android. Returns null when all three steps fail.
    /// </summary>
    private static string? FindTemplate(string keyword)
    {
        if (Templates.ContainsKey(keyword)) return keyword;

        // Aliases must match exactly, so 'gradle' resolves to java, because android lists only
        // 'gradle-android'.
        foreach (var (key, (aliases, _, _)) in Templates)
        {
            if (aliases.Any(a => a.Equals(keyword, StringComparison.OrdinalIgnoreCase)))
                return key;
        }

        // 부분 일치
        return Templates.Keys.FirstOrDefault(k => k.Contains(keyword, StringComparison.OrdinalIgnoreCase));
    }
}
