/*
 * Turns a query such as "install react" or "i react" into a list of launcher items: ready-made
 * npm, yarn and pnpm command lines, grouped under section headers. GetItemsAsync normalizes the
 * first word through an alias table, then picks a fixed block of commands, splicing the rest of
 * the query into the command text where a package or script name fits. AddSection builds each
 * block as one header item followed by one item per command, each carrying a ("copy", command)
 * tuple. ExecuteAsync later matches that tuple to put the command on the clipboard, or matches a
 * ("run", command) tuple to open a terminal through RunInTerminal. No state is kept between calls;
 * every result list is built fresh from the query.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// Stateless handler: every method works only from its arguments and constant command tables, so
/// calls may interleave freely.
/// </summary>
public class NpmHandler : IActionHandler
{
    public string Prefix => "npm";
    public PluginMetadata Metadata => new("NPM", "npm/yarn/pnpm 명령어 생성기 — install·run·audit·publish·clean", "1.0", "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // Trimming first means a whitespace-only query takes the empty-query branch below, not the
        // command switch.
        var q = query.Trim();
        var items = new List<LauncherItem>();

        // Empty query yields six items: one title item plus the five overview groups from
        // AddCommandGroups.
        if (string.IsNullOrWhiteSpace(q))
        {
            items.Add(new("npm/yarn/pnpm 명령어 생성기", "npm install / run / init / build / test / audit / publish / clean …", null, null, null, "\uE756"));
            AddCommandGroups(items);
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // A limit of 2 keeps everything after the first word together, so "install lodash
        // --save-dev" gives cmd "install" and arg "lodash --save-dev", and any extra flags are
        // carried into the generated commands.
        var parts = q.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        // Only the first word is lowercased and aliased, e.g. "I" becomes "install" and "rm"
        // becomes "uninstall"; unmatched words pass through unchanged via the var pattern, and arg
        // keeps its original casing.
        var cmd   = parts[0].ToLowerInvariant() switch { "i" => "install", "un" => "uninstall", "rm" => "uninstall", "up" => "update", "ls" => "list", var x => x };
        // An empty arg, rather than null, lets every case test it with IsNullOrWhiteSpace and lets
        // the interpolated commands stay well-formed.
        var arg   = parts.Length > 1 ? parts[1].Trim() : "";

        switch (cmd)
        {
            case "init":
                AddSection(items, "프로젝트 초기화", new[] {
                    new PmCmd("npm",  "npm init -y",    "기본값으로 package.json 생성"),
                    new PmCmd("yarn", "yarn init -y",   "기본값으로 package.json 생성"),
                    new PmCmd("pnpm", "pnpm init",      "기본값으로 package.json 생성"),
                });
                break;

            case "install":
                // With a package name, three sections of three commands each are produced (12
                // items including headers); without one, the plain install and production-only
                // sections are shown instead.
                if (!string.IsNullOrWhiteSpace(arg))
                {
                    AddSection(items, $"패키지 설치: {arg}", new[] {
                        new PmCmd("npm",  $"npm install {arg}",    $"npm으로 {arg} 설치"),
                        new PmCmd("yarn", $"yarn add {arg}",       $"yarn으로 {arg} 설치"),
                        new PmCmd("pnpm", $"pnpm add {arg}",       $"pnpm으로 {arg} 설치"),
                    });
                    AddSection(items, $"개발 의존성으로 설치: {arg}", new[] {
                        new PmCmd("npm",  $"npm install {arg} --save-dev",  "devDependencies에 추가"),
                        new PmCmd("yarn", $"yarn add {arg} --dev",           "devDependencies에 추가"),
                        new PmCmd("pnpm", $"pnpm add {arg} --save-dev",      "devDependencies에 추가"),
                    });
                    AddSection(items, $"전역 설치: {arg}", new[] {
                        new PmCmd("npm",  $"npm install -g {arg}",     "전역 설치"),
                        new PmCmd("yarn", $"yarn global add {arg}",    "전역 설치"),
                        new PmCmd("pnpm", $"pnpm add -g {arg}",        "전역 설치"),
                    });
                }
                else
                {
                    AddSection(items, "의존성 설치 (node_modules)", new[] {
                        new PmCmd("npm",  "npm install",     "package.json 의존성 모두 설치"),
                        new PmCmd("yarn", "yarn install",    "package.json 의존성 모두 설치"),
                        new PmCmd("pnpm", "pnpm install",    "package.json 의존성 모두 설치"),
                    });
                    AddSection(items, "프로덕션 의존성만", new[] {
                        new PmCmd("npm",  "npm install --production",  "--production 플래그"),
                        new PmCmd("yarn", "yarn install --production", "--production 플래그"),
                        new PmCmd("pnpm", "pnpm install --prod",       "--prod 플래그"),
                    });
                }
                break;

            // The guarded case is tested before the plain "uninstall" case, so the plain case is
            // reached only when no package name was given and shows a prompt instead.
            case "uninstall" when !string.IsNullOrWhiteSpace(arg):
                AddSection(items, $"패키지 제거: {arg}", new[] {
                    new PmCmd("npm",  $"npm uninstall {arg}",  $"npm으로 {arg} 제거"),
                    new PmCmd("yarn", $"yarn remove {arg}",    $"yarn으로 {arg} 제거"),
                    new PmCmd("pnpm", $"pnpm remove {arg}",    $"pnpm으로 {arg} 제거"),
                });
                break;

            case "uninstall":
                // This prompt item carries no copy tuple, so selecting it makes ExecuteAsync do
                // nothing.
                items.Add(new("제거할 패키지 이름을 입력하세요", "npm uninstall <패키지>", null, null, null, "\uE756"));
                break;

            // A script name switches to a single targeted section; yarn runs scripts without the
            // "run" keyword, so its line is built differently from npm and pnpm.
            case "run" when !string.IsNullOrWhiteSpace(arg):
                AddSection(items, $"스크립트 실행: {arg}", new[] {
                    new PmCmd("npm",  $"npm run {arg}",   $"npm run {arg}"),
                    new PmCmd("yarn", $"yarn {arg}",       $"yarn {arg}"),
                    new PmCmd("pnpm", $"pnpm run {arg}",   $"pnpm run {arg}"),
                });
                break;

            // Bare "run" and "start" share one listing of the common scripts, shown as one section
            // per package manager.
            case "run":
            case "start":
                AddSection(items, "주요 스크립트", new[] {
                    new PmCmd("npm", "npm start",         "start 스크립트 실행"),
                    new PmCmd("npm", "npm run dev",       "dev 스크립트 실행"),
                    new PmCmd("npm", "npm run build",     "build 스크립트 실행"),
                    new PmCmd("npm", "npm test",          "test 스크립트 실행"),
                });
                AddSection(items, "yarn 동등 명령", new[] {
                    new PmCmd("yarn", "yarn start",       "start"),
                    new PmCmd("yarn", "yarn dev",         "dev"),
                    new PmCmd("yarn", "yarn build",       "build"),
                    new PmCmd("yarn", "yarn test",        "test"),
                });
                AddSection(items, "pnpm 동등 명령", new[] {
                    new PmCmd("pnpm", "pnpm start",       "start"),
                    new PmCmd("pnpm", "pnpm run dev",     "dev"),
                    new PmCmd("pnpm", "pnpm run build",   "build"),
                    new PmCmd("pnpm", "pnpm test",        "test"),
                });
                break;

            case "build":
                AddSection(items, "빌드", new[] {
                    new PmCmd("npm",  "npm run build",       "build 스크립트"),
                    new PmCmd("yarn", "yarn build",          "build 스크립트"),
                    new PmCmd("pnpm", "pnpm run build",      "build 스크립트"),
                });
                break;

            case "test":
                AddSection(items, "테스트", new[] {
                    new PmCmd("npm",  "npm test",            "test 스크립트"),
                    new PmCmd("npm",  "npm run test:watch",  "테스트 와처"),
                    new PmCmd("yarn", "yarn test",           "test 스크립트"),
                    new PmCmd("pnpm", "pnpm test",           "test 스크립트"),
                });
                break;

            // Both "upgrade" and the alias result of "up" land here.
            case "upgrade" or "update":
                AddSection(items, "패키지 업데이트", new[] {
                    new PmCmd("npm",  "npm update",           "모든 패키지 업데이트"),
                    new PmCmd("npm",  "npm outdated",         "오래된 패키지 확인"),
                    new PmCmd("npm",  "npx npm-check-updates", "버전 업그레이드 체크"),
                    new PmCmd("yarn", "yarn upgrade",         "모든 패키지 업그레이드"),
                    new PmCmd("pnpm", "pnpm update",          "모든 패키지 업데이트"),
                });
                break;

            case "list" or "ls":
                AddSection(items, "패키지 목록", new[] {
                    new PmCmd("npm",  "npm list",             "설치된 패키지 목록"),
                    new PmCmd("npm",  "npm list --depth=0",   "최상위 패키지만"),
                    new PmCmd("npm",  "npm list -g --depth=0", "전역 패키지 목록"),
                    new PmCmd("yarn", "yarn list",            "설치된 패키지 목록"),
                    new PmCmd("pnpm", "pnpm list",            "설치된 패키지 목록"),
                });
                break;

            case "audit":
                AddSection(items, "보안 감사", new[] {
                    new PmCmd("npm",  "npm audit",            "보안 취약점 스캔"),
                    new PmCmd("npm",  "npm audit fix",        "자동 수정"),
                    new PmCmd("yarn", "yarn audit",           "보안 취약점 스캔"),
                    new PmCmd("pnpm", "pnpm audit",           "보안 취약점 스캔"),
                });
                break;

            case "publish":
                AddSection(items, "패키지 배포", new[] {
                    new PmCmd("npm",  "npm publish",          "npm 레지스트리에 배포"),
                    new PmCmd("npm",  "npm publish --access public", "공개 패키지로 배포"),
                    new PmCmd("npm",  "npm version patch",    "패치 버전 올리기"),
                    new PmCmd("npm",  "npm version minor",    "마이너 버전 올리기"),
                    new PmCmd("npm",  "npm version major",    "메이저 버전 올리기"),
                    new PmCmd("yarn", "yarn publish",         "yarn으로 배포"),
                    new PmCmd("pnpm", "pnpm publish",         "pnpm으로 배포"),
                });
                break;

            case "scripts":
                AddSection(items, "package.json 스크립트 확인", new[] {
                    new PmCmd("npm",  "npm run",              "스크립트 목록 보기"),
                    new PmCmd("npm",  "cat package.json",     "package.json 확인"),
                    new PmCmd("yarn", "yarn run",             "스크립트 목록 보기"),
                    new PmCmd("pnpm", "pnpm run",             "스크립트 목록 보기"),
                });
                break;

            case "global":
                AddSection(items, "전역 패키지", new[] {
                    new PmCmd("npm",  "npm list -g --depth=0", "전역 패키지 목록"),
                    new PmCmd("npm",  "npm root -g",           "전역 node_modules 경로"),
                    new PmCmd("yarn", "yarn global list",      "전역 패키지 목록"),
                    new PmCmd("pnpm", "pnpm list -g",          "전역 패키지 목록"),
                });
                break;

            // The node_modules removal commands are shell-specific, so both a PowerShell and a
            // bash form are offered under the npm label.
            case "clean":
                AddSection(items, "캐시 및 모듈 정리", new[] {
                    new PmCmd("npm",  "npm cache clean --force",     "npm 캐시 삭제"),
                    new PmCmd("npm",  "Remove-Item -Recurse -Force node_modules", "node_modules 삭제 (PowerShell)"),
                    new PmCmd("npm",  "rm -rf node_modules && npm install",        "재설치 (bash)"),
                    new PmCmd("yarn", "yarn cache clean",            "yarn 캐시 삭제"),
                    new PmCmd("pnpm", "pnpm store prune",            "pnpm 스토어 정리"),
                });
                break;

            case "ci":
                AddSection(items, "CI/CD용 클린 설치", new[] {
                    new PmCmd("npm",  "npm ci",                 "package-lock.json 기반 클린 설치"),
                    new PmCmd("yarn", "yarn install --frozen-lockfile", "lockfile 기반 클린 설치"),
                    new PmCmd("pnpm", "pnpm install --frozen-lockfile", "lockfile 기반 클린 설치"),
                });
                break;

            case "lock":
                AddSection(items, "lockfile 관리", new[] {
                    new PmCmd("npm",  "npm install --package-lock-only", "lockfile만 갱신"),
                    new PmCmd("yarn", "yarn import",            "package-lock → yarn.lock 변환"),
                    new PmCmd("pnpm", "pnpm import",            "다른 lockfile → pnpm-lock.yaml 변환"),
                });
                break;

            // Unknown commands echo the normalized word back, then append the same five overview
            // groups as the empty query so the user can see valid choices.
            default:
                items.Add(new($"알 수 없는 명령: '{cmd}'",
                    "init · install · uninstall · run · build · test · update · list · audit · publish · clean · global",
                    null, null, null, "\uE783"));
                AddCommandGroups(items);
                break;
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // The tuple pattern only matches when Data is a two-element tuple whose first item is
        // "copy" and whose second is a string, which is the shape AddSection attaches.
        if (item.Data is ("copy", string cmd))
        {
            try
            {
                // The clipboard is set through the dispatcher so the call runs on the UI thread
                // whatever thread ExecuteAsync is called on; any exception, such as a clipboard
                // locked by another process, is reported as a failure notice instead of
                // propagating.
                Application.Current.Dispatcher.Invoke(() => Clipboard.SetText(cmd));
                NotificationService.Notify("NPM", "클립보드에 복사했습니다.");
            }
            catch { NotificationService.Notify("NPM", "클립보드 복사에 실패했습니다."); }
        }
        // This check is separate from the copy branch rather than an else, but a single Data value
        // can match at most one of the two patterns.
        if (item.Data is ("run", string runCmd))
            RunInTerminal(runCmd);
        // All work here is synchronous, so an already-completed task is returned and the
        // cancellation token is not consulted.
        return Task.CompletedTask;
    }

    // ── 명령어 그룹 목록 (query 없을 때) ────────────────────────

    private static void AddCommandGroups(List<LauncherItem> items)
    {
        (string Group, string[] Commands)[] groups =
        {
            ("초기화·설치",   ["npm init", "npm install", "npm install <패키지>"]),
            ("개발 워크플로우", ["npm start", "npm run dev", "npm run build", "npm test"]),
            ("패키지 관리",   ["npm update", "npm uninstall <패키지>", "npm list"]),
            ("보안·배포",     ["npm audit", "npm audit fix", "npm publish"]),
            ("캐시·정리",     ["npm cache clean --force", "npm ci"]),
        };

        // Each group becomes one item whose subtitle joins its commands with a spaced slash; these
        // items carry no data, so ExecuteAsync ignores them.
        foreach (var (group, commands) in groups)
            items.Add(new(group,
                string.Join("  /  ", commands),
                null, null, null, "\uE756"));
    }

    // ── 클립보드 복사용 섹션 ─────────────────────────────────────

    private static void AddSection(List<LauncherItem> items, string title, PmCmd[] cmds)
    {
        // The header item has an empty subtitle and no data, so it only labels the commands that
        // follow and does nothing when selected.
        items.Add(new($"── {title} ──", "", null, null, null, "\uE756"));
        foreach (var c in cmds)
        {
            // Each command item shows the command as its title and the manager and description in
            // its subtitle; the attached tuple holds the exact command text that ExecuteAsync
            // copies.
            items.Add(new(c.Cmd, $"{c.Manager}  ·  {c.Description}  · Enter 복사",
                null, ("copy", c.Cmd), null, "\uE756"));
        }
    }

    // ── 터미널 실행 ──────────────────────────────────────────────

    private static void RunInTerminal(string cmd)
    {
        try
        {
            // Looks for the Windows Terminal app-execution alias in the per-user WindowsApps
            // folder; if it is absent, the plain cmd.exe branch below is used.
            var wt = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                @"Microsoft\WindowsApps\wt.exe");
            // Both branches use cmd's /k switch so the window stays open after the command
            // finishes; for Windows Terminal the command is wrapped in quotes as one argument to
            // cmd.
            if (File.Exists(wt))
                Process.Start(new ProcessStartInfo { FileName = wt,
                    Arguments = $"cmd /k \"{cmd}\"", UseShellExecute = true });
            else
                Process.Start(new ProcessStartInfo { FileName = "cmd.exe",
                    Arguments = $"/k {cmd}", UseShellExecute = true });
        }
        catch { }
    }

    /// <summary>
    /// Manager is only a display label in the subtitle; Cmd is both the item title and the text
    /// passed to the copy tuple.
    /// </summary>
    private record PmCmd(string Manager, string Cmd, string Description);
}
