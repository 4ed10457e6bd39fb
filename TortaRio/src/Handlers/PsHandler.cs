/*
 * Turns a "ps" query into a list of PowerShell command templates from a fixed catalog and acts on
 * the one chosen. GetItemsAsync picks one of four paths in order: an empty query shows help plus
 * the category list, "run <text>" offers to run or copy that text, an exact category key lists
 * that category, and anything else is a substring search that falls back to the category list when
 * nothing matches. Selectable items carry an (action, command) string pair in Data, which
 * ExecuteAsync unpacks to either copy the command to the clipboard on the WPF dispatcher or hand
 * it to RunInPowerShell. The catalog is one static array shared by every instance.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// PowerShell 명령 빌더 핸들러. "ps" 프리픽스로 카테고리별 명령 템플릿을 제공합니다.
/// Enter → 명령을 클립보드에 복사, "ps run" 명령은 PowerShell에서 실행.
/// </summary>
public class PsHandler : IActionHandler
{
    public string Prefix => "ps";
    public PluginMetadata Metadata => new("PS", "PowerShell 명령 생성기 — 파일·프로세스·네트워크·서비스·레지스트리", "1.0", "AX");

    /// <summary>
    /// Display order follows array order. Category keys must match the lowercase labels in the
    /// GetItemsAsync switch and the keys in AddCategoryOverview. A new key still filters, but its
    /// header shows the raw key and it is absent from the overview until added there.
    /// </summary>
    private static readonly PsCmd[] Commands =
    [
        // 파일·디렉토리
        new("Get-ChildItem -Path . -Recurse",                            "현재 폴더 재귀 목록",                "file"),
        new("Get-ChildItem -Filter *.log -Recurse",                      "*.log 파일 재귀 검색",               "file"),
        new("Copy-Item src.txt dst.txt",                                 "파일 복사",                          "file"),
        new("Move-Item src.txt dst.txt",                                 "파일 이동/이름변경",                 "file"),
        new("Remove-Item -Path file.txt -Force",                         "파일 강제 삭제",                     "file"),
        new("New-Item -ItemType Directory -Path .\\NewFolder",           "새 폴더 생성",                       "file"),
        new("Get-Content file.txt",                                      "파일 내용 출력",                     "file"),
        new("Get-Content file.txt -Tail 20",                             "파일 마지막 20줄 (tail)",            "file"),
        new("Set-Content file.txt \"내용\"",                               "파일 쓰기",                          "file"),
        new("Add-Content file.txt \"추가 내용\"",                          "파일에 내용 추가",                   "file"),
        new("Test-Path C:\\path\\to\\file",                              "경로 존재 여부 확인",                "file"),
        new("Resolve-Path .\\relative\\path",                            "상대 경로 → 절대 경로",              "file"),
        new("Get-Item file.txt | Select-Object Length,LastWriteTime",   "파일 크기·수정일 조회",              "file"),
        new("(Get-ChildItem -Recurse | Measure-Object -Property Length -Sum).Sum / 1MB", "폴더 크기 계산 (MB)", "file"),
        new("Compress-Archive -Path .\\folder -DestinationPath out.zip", "폴더 압축 (.zip)",                   "file"),
        new("Expand-Archive -Path file.zip -DestinationPath .\\out",     "zip 압축 해제",                      "file"),
        // 프로세스
        new("Get-Process",                                               "실행 중인 프로세스 목록",            "process"),
        new("Get-Process -Name chrome | Sort-Object CPU -Desc",          "Chrome 프로세스 CPU 순 정렬",        "process"),
        new("Stop-Process -Name notepad -Force",                         "notepad 강제 종료",                  "process"),
        new("Stop-Process -Id 1234 -Force",                              "PID로 프로세스 종료",                "process"),
        new("Start-Process chrome.exe",                                  "프로세스 실행",                      "process"),
        new("Start-Process notepad -Verb RunAs",                         "관리자 권한으로 실행",               "process"),
        new("Get-Process | Where-Object {$_.CPU -gt 10} | Sort-Object CPU -Desc | Select -First 5", "CPU 10% 이상 상위 5개", "process"),
        new("Get-WmiObject Win32_Process | Select-Object Name,ProcessId,CommandLine", "프로세스 명령줄 조회", "process"),
        new("(Get-Process -Id $PID).Path",                               "현재 PowerShell 실행 경로",          "process"),
        // 서비스
        new("Get-Service",                                               "모든 서비스 목록",                   "service"),
        new("Get-Service | Where-Object {$_.Status -eq 'Running'}",      "실행 중인 서비스만",                 "service"),
        new("Start-Service -Name wuauserv",                              "Windows Update 서비스 시작",         "service"),
        new("Stop-Service -Name wuauserv",                               "서비스 중지",                        "service"),
        new("Restart-Service -Name Spooler",                             "인쇄 스풀러 재시작",                 "service"),
        new("Set-Service -Name Fax -StartupType Disabled",               "서비스 시작 유형 변경 (비활성화)",    "service"),
        new("Get-Service -Name sshd",                                    "SSH 서비스 상태 확인",               "service"),
        // 네트워크
        new("Test-NetConnection google.com -Port 443",                   "도메인+포트 연결 테스트",            "network"),
        new("Test-NetConnection 8.8.8.8",                                "IP ping 테스트",                     "network"),
        new("Get-NetIPAddress -AddressFamily IPv4",                      "IPv4 주소 목록",                     "network"),
        new("Get-NetAdapter | Where-Object {$_.Status -eq 'Up'}",        "활성 네트워크 어댑터 목록",          "network"),
        new("Get-NetTCPConnection -State Listen",                        "Listen 상태 포트 목록",              "network"),
        new("Get-NetTCPConnection | Where-Object {$_.LocalPort -eq 80}", "포트 80 연결 조회",                  "network"),
        new("Resolve-DnsName google.com",                                "DNS 조회",                           "network"),
        new("(Invoke-WebRequest -Uri 'https://api.ipify.org').Content",  "공인 IP 주소 확인",                 "network"),
        new("Invoke-WebRequest -Uri 'http://localhost:8080/health'",     "HTTP GET 요청",                      "network"),
        // 레지스트리
        new("Get-ItemProperty HKCU:\\Software\\Microsoft\\Windows\\CurrentVersion\\Run", "시작 프로그램 확인", "registry"),
        new("Get-ChildItem HKLM:\\SOFTWARE",                             "HKLM\\SOFTWARE 하위 키 목록",        "registry"),
        new("New-ItemProperty -Path HKCU:\\Software -Name MyVal -Value 1 -PropertyType DWORD", "레지스트리 값 쓰기", "registry"),
        new("Remove-ItemProperty -Path HKCU:\\Software -Name MyVal",     "레지스트리 값 삭제",                 "registry"),
        // 문자열·변환
        new("\"hello world\" -replace 'world','PowerShell'",             "문자열 치환",                        "string"),
        new("\"  text  \".Trim()",                                        "문자열 앞뒤 공백 제거",              "string"),
        new("[System.Web.HttpUtility]::UrlEncode('hello world')",        "URL 인코딩",                         "string"),
        new("[Convert]::ToBase64String([Text.Encoding]::UTF8.GetBytes('hello'))", "Base64 인코딩",             "string"),
        new("[Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('aGVsbG8='))", "Base64 디코딩",        "string"),
        new("Get-FileHash file.txt -Algorithm SHA256",                   "파일 SHA256 해시",                   "string"),
        new("$text | ConvertTo-Json",                                    "객체 → JSON 변환",                   "string"),
        new("Get-Content file.json | ConvertFrom-Json",                  "JSON 파일 파싱",                     "string"),
        new("Import-Csv data.csv",                                       "CSV 파일 파싱",                      "string"),
        new("Export-Csv -Path out.csv -NoTypeInformation",               "CSV 파일 내보내기",                  "string"),
        // 날짜·시간
        new("Get-Date",                                                  "현재 날짜·시간",                     "date"),
        new("Get-Date -Format 'yyyy-MM-dd HH:mm:ss'",                    "날짜 포맷 지정",                     "date"),
        new("(Get-Date).AddDays(30)",                                    "30일 후 날짜",                       "date"),
        new("(Get-Date) - (Get-Date '2024-01-01')",                      "날짜 차이 계산",                     "date"),
        new("[datetime]::UtcNow",                                        "UTC 현재 시각",                      "date"),
        new("[DateTimeOffset]::UtcNow.ToUnixTimeSeconds()",              "Unix 타임스탬프 (초)",               "date"),
        new("[DateTimeOffset]::FromUnixTimeSeconds(1700000000).LocalDateTime", "Unix 타임스탬프 → 날짜",       "date"),
        // 파이프라인·유틸
        new("Get-Process | Sort-Object CPU -Descending | Select-Object -First 10 | Format-Table", "상위 10 프로세스 테이블 출력", "pipe"),
        new("Get-ChildItem *.txt | ForEach-Object { $_.Name }",          "txt 파일 이름만 추출",               "pipe"),
        new("1..10 | ForEach-Object { $_ * $_ }",                        "1~10 제곱수 생성",                   "pipe"),
        new("'a','b','c' | Where-Object { $_ -ne 'b' }",                 "배열 필터링",                        "pipe"),
        new("Get-Content log.txt | Select-String 'ERROR'",               "파일에서 ERROR 줄 검색",             "pipe"),
        new("Get-EventLog -LogName System -Newest 50 | Where-Object {$_.EntryType -eq 'Error'}", "시스템 이벤트 오류 조회", "pipe"),
    ];

    /// <summary>
    /// Cmd is both the shown title and the text copied or run, Description is the subtitle, and
    /// both are searched; Category is only used for exact filtering.
    /// </summary>
    private record PsCmd(string Cmd, string Description, string Category);

    /// <summary>
    /// Works synchronously and returns an already completed task. Items without Data (headers,
    /// hints, overview rows) are inert when chosen, because ExecuteAsync ignores them.
    /// </summary>
    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // Trimming lets "  file " still hit the category path and keeps the split below from
        // producing a leading empty token.
        var q     = query.Trim();
        var items = new List<LauncherItem>();

        if (string.IsNullOrWhiteSpace(q))
        {
            items.Add(new LauncherItem("PowerShell 명령 생성기",
                "ps file · process · network · service · registry · string · date · pipe · run <명령>", Symbol: "\uE756"));
            AddCategoryOverview(items);
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // At most two parts, so everything after the first space stays in one piece with its inner
        // spaces; "run Get-Date -Format x" gives "run" and "Get-Date -Format x".
        var subParts = q.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        // Lowercased so the "run" test and the label switch below match "RUN" or "File" as well.
        var sub      = subParts[0].ToLowerInvariant();

        // run 서브커맨드: 즉시 실행
        if (sub == "run" && subParts.Length >= 2)
        {
            // The remainder is used as typed; it need not be a catalog entry.
            var cmd = subParts[1];
            items.Add(new LauncherItem(cmd, "Enter → PowerShell에서 실행",
                Data: ("run", cmd), Symbol: "\uE756"));
            // Same text as the first item, with the copy action instead of run.
            items.Add(new LauncherItem("클립보드 복사", cmd, Data: ("copy", cmd), Symbol: "\uE756"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 카테고리 필터
        var filtered = Commands.Where(c => c.Category.Equals(sub, StringComparison.OrdinalIgnoreCase)).ToList();

        // Exact, case-insensitive category match; partial keys such as "fil" fall through to the
        // keyword search instead.
        if (filtered.Count > 0)
        {
            // The default arm only matters for a key present in Commands but missing here, and
            // then shows that key itself.
            var catLabel = sub switch
            {
                "file"     => "파일/디렉토리",
                "process"  => "프로세스",
                "service"  => "서비스",
                "network"  => "네트워크",
                "registry" => "레지스트리",
                "string"   => "문자열·데이터",
                "date"     => "날짜/시간",
                "pipe"     => "파이프라인 예시",
                _          => sub,
            };
            // The header counts the matches, e.g. "file" yields 16.
            items.Add(new LauncherItem($"── {catLabel} ──", $"{filtered.Count}개 명령", Symbol: "\uE756"));
            // Titles are cut to 70 characters, but Data keeps the full command, so a copied or run
            // command is never truncated.
            foreach (var c in filtered)
                items.Add(new LauncherItem(TruncateStr(c.Cmd, 70), c.Description,
                    Data: ("copy", c.Cmd), Symbol: "\uE756"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 전체 검색
        var keyword = string.Join(" ", subParts);
        // Matches the rejoined query as a substring of either the command or the description,
        // ignoring case; "sha" finds the Get-FileHash entry through "SHA256" in its text.
        var all     = Commands.Where(c =>
            c.Cmd.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
            c.Description.Contains(keyword, StringComparison.OrdinalIgnoreCase)).ToList();

        if (all.Count > 0)
        {
            // Result header with an empty subtitle and no Data.
            items.Add(new LauncherItem($"'{keyword}' 검색 결과: {all.Count}개", "", Symbol: "\uE756"));
            foreach (var c in all)
                items.Add(new LauncherItem(TruncateStr(c.Cmd, 70), c.Description,
                    Data: ("copy", c.Cmd), Symbol: "\uE756"));
        }
        else
        {
            // No-match item, followed by the same category list as the empty query.
            items.Add(new LauncherItem($"'{keyword}' 결과 없음",
                "ps file · process · network · service · registry · string · date · pipe", Symbol: "\uE783"));
            AddCategoryOverview(items);
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    /// <summary>
    /// Appends one "ps &lt;key&gt;" row per category with a short summary of typical cmdlets. These
    /// rows carry no Data, so choosing one does nothing beyond showing the hint; the user types the
    /// key.
    /// </summary>
    private static void AddCategoryOverview(List<LauncherItem> items)
    {
        var cats = new[]
        {
            ("file",     "파일/디렉토리  — Get-ChildItem · Copy-Item · Remove-Item · Compress-Archive"),
            ("process",  "프로세스       — Get-Process · Stop-Process · Start-Process"),
            ("service",  "서비스         — Get-Service · Start-Service · Stop-Service"),
            ("network",  "네트워크       — Test-NetConnection · Get-NetIPAddress · Resolve-DnsName"),
            ("registry", "레지스트리     — Get-ItemProperty · New-ItemProperty · Remove-ItemProperty"),
            ("string",   "문자열·데이터  — ConvertTo-Json · Get-FileHash · Import-Csv"),
            ("date",     "날짜/시간      — Get-Date · AddDays · UnixTimeSeconds"),
            ("pipe",     "파이프라인     — Sort-Object · Where-Object · ForEach-Object"),
        };
        foreach (var (cat, desc) in cats)
            items.Add(new LauncherItem($"ps {cat}", desc, Symbol: "\uE756"));
    }

    /// <summary>
    /// Acts only on a two-element tuple whose items are both strings; anything else, and any action
    /// other than "copy" or "run", returns without effect.
    /// </summary>
    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // ITuple matches the value tuples built as Data: ("copy", cmd) in GetItemsAsync.
        if (item.Data is not ITuple t || t.Length != 2) return Task.CompletedTask;
        if (t[0] is not string action || t[1] is not string cmd) return Task.CompletedTask;

        switch (action)
        {
            case "copy":
                try
                {
                    // WPF's Clipboard must be used on its STA UI thread, so the call is marshalled
                    // there. Invoke waits for it to finish, so failures such as a clipboard held
                    // by another process reach the catch below.
                    System.Windows.Application.Current.Dispatcher.Invoke(
                        () => System.Windows.Clipboard.SetText(cmd));
                    NotificationService.Notify("PS", "클립보드에 복사했습니다.");
                }
                catch (Exception ex)
                {
                    NotificationService.Notify("PS", $"클립보드 복사 실패: {ex.Message}");
                }
                break;
            case "run":
                // RunInPowerShell reports its own failures, so nothing is thrown from here.
                RunInPowerShell(cmd);
                break;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Prefers wt.exe from the per-user WindowsApps folder and otherwise starts powershell.exe;
    /// -NoExit keeps the window open to show output. Inner double quotes are backslash-escaped to
    /// fit inside the quoted -Command argument. For wt, semicolons are escaped too, because wt
    /// reads ";" as its own separator between commands; "Get-Date; ls" becomes PowerShell -NoExit
    /// -Command "Get-Date\; ls".
    /// </summary>
    private static void RunInPowerShell(string cmd)
    {
        try
        {
            // Windows Terminal(wt) 우선, 없으면 powershell.exe
            var wt = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Microsoft", "WindowsApps", "wt.exe");
            // The choice is made anew on each run by checking whether that file exists.
            if (System.IO.File.Exists(wt))
                Process.Start(new ProcessStartInfo
                {
                    FileName        = wt,
                    Arguments       = "PowerShell -NoExit -Command \"" + cmd.Replace("\"", "\\\"").Replace(";", "\\;") + "\"",
                    UseShellExecute = true,
                });
            else
                Process.Start(new ProcessStartInfo
                {
                    FileName        = "powershell.exe",
                    Arguments       = "-NoExit -Command \"" + cmd.Replace("\"", "\\\"") + "\"",
                    UseShellExecute = true,
                });
        }
        catch (Exception ex)
        {
            // Launch errors, such as a missing executable, become a notification instead of an
            // exception.
            NotificationService.Notify("PS", $"PowerShell 실행 실패: {ex.Message}");
        }
    }

    /// <summary>
    /// Counts UTF-16 characters. Longer strings keep exactly max characters plus "…", e.g. 71
    /// characters become 70 plus the ellipsis; strings of max or fewer are returned unchanged.
    /// </summary>
    private static string TruncateStr(string s, int max) =>
        s.Length > max ? s[..max] + "…" : s;
}
