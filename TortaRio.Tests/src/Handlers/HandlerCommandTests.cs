/*
 * One query per launcher command, typed as a user types it and routed by the app's own
 * CommandResolver to the handler that App registers for its prefix; where the handler checks its
 * input, a mistyped query too. Each row names a different handler. Commands whose query needs
 * Windows (registry, window list, services, event log, clipboard, the running WPF App, the OCR
 * engine) are left to the README's list.
 */
using FluentAssertions;
using TortaRio.Core;
using TortaRio.Handlers;
using TortaRio.Models;
using TortaRio.SDK;
using TortaRio.Services;
using Xunit;

namespace TortaRio.Tests.Handlers;

/// <summary>The launcher as App.OnStartup builds it: settings, index, resolver and every handler in its order.</summary>
public sealed class Launcher
{
    public static readonly Launcher Instance = new();

    public SettingsService Settings { get; } = new();
    public IndexService Index { get; }
    public CommandResolver Commands { get; }

    private Launcher()
    {
        var settings = Settings;
        // A first run's Load: settings.dat that another test class saved is set aside meanwhile.
        var saved = File.Exists(SettingsService.SettingsPath) ? File.ReadAllBytes(SettingsService.SettingsPath) : null;
        if (saved != null) File.Delete(SettingsService.SettingsPath);
        settings.Load();
        if (saved != null) File.WriteAllBytes(SettingsService.SettingsPath, saved);
        Index = new IndexService(settings);
        Commands = new CommandResolver(new FuzzyEngine(Index), settings);
        var context = new ContextManager(settings);
        var clipboardHistory = new ClipboardHistoryService(settings);
        var llm = new LlmService(settings);
        var templateService = new SnippetTemplateService(settings, llm);
        foreach (var handler in new IActionHandler[]
        {
            new CalculatorHandler(),
            new SystemCommandHandler(settings),
            new SnippetHandler(settings),
            new ClipboardHistoryHandler(clipboardHistory),
            new WorkspaceHandler(context, settings),
            new UrlAliasHandler(settings),
            new FolderAliasHandler(settings),
            new BatchHandler(settings),
            new ClipboardHandler(settings),
            new BookmarkHandler(),
            new WebSearchSummaryHandler(settings, llm),
            new WebSearchHandler(settings),
            new ProcessHandler(),
            new MediaHandler(),
            new SystemInfoHandler(),
            new StarInfoHandler(),
            new EmojiHandler(),
            new ColorHandler(),
            new RecentFilesHandler(),
            new NoteHandler(),
            new UninstallHandler(),
            new PortHandler(),
            new EnvHandler(),
            new JsonHandler(),
            new EncodeHandler(),
            new SnapHandler(),
            new ScreenCaptureHandler(settings),
            new ColorPickHandler(),
            new DateCalcHandler(),
            new ServiceHandler(clipboardHistory),
            new ClipboardPipeHandler(),
            new JournalHandler(),
            new RoutineHandler(),
            new BatchRenameHandler(),
            new BatchTextHandler(),
            new DiffHandler(clipboardHistory),
            new WindowSwitchHandler(),
            new RunHandler(),
            new TextStatsHandler(),
            new FavoriteHandler(),
            new RenameHandler(),
            new MonitorHandler(),
            new ScaffoldHandler(),
            new EverythingHandler(),
            new HelpHandler(settings),
            new ChatHandler(settings),
            new QuickLinkHandler(settings),
            new AiSnippetHandler(settings, templateService),
            new AbbrHandler(),
            new AgeHandler(),
            new ApHandler(),
            new AspectHandler(),
            new BaseConvertHandler(),
            new BmiHandler(),
            new BrightHandler(),
            new CalcHandler(),
            new CalHandler(),
            new CleanHandler(),
            new ContactHandler(),
            new CronHandler(),
            new CsvHandler(),
            new CurrencyHandler(),
            new DictHandler(),
            new DnsQueryHandler(),
            new DockerHandler(),
            new DriveHandler(),
            new EventLogHandler(),
            new FileBrowserHandler(),
            new FileHashHandler(),
            new FlowHandler(),
            new FontHandler(),
            new FormHandler(),
            new GitignoreHandler(),
            new GitHandler(),
            new HexHandler(),
            new HostsHandler(),
            new HotkeyHandler(settings),
            new HttpTesterHandler(),
            new JwtHandler(),
            new KeyHandler(),
            new LeaveHandler(),
            new LogHandler(),
            new MacroHandler(settings),
            new NetDiagHandler(),
            new NotifHandler(),
            new NpmHandler(),
            new NumHandler(),
            new OcrHandler(),
            new PasswordGenHandler(),
            new PasteHandler(clipboardHistory),
            new PathHandler(),
            new PermHandler(),
            new PhraseHandler(),
            new PingHandler(),
            new PipHandler(),
            new PkgHandler(),
            new PomoHandler(),
            new ProcHandler(),
            new PsHandler(),
            new QrHandler(),
            new RandHandler(),
            new RemindHandler(),
            new ScheduleHandler(settings),
            new SqlHandler(),
            new SshHandler(settings),
            new StartupHandler(),
            new StrHandler(),
            new SubnetHandler(),
            new TableHandler(),
            new TagHandler(),
            new TextCaseHandler(),
            new TimeZoneHandler(),
            new TimerHandler(),
            new TipHandler(),
            new TodayHandler(),
            new TomlHandler(),
            new UnicodeHandler(),
            new UnitHandler(),
            new WolHandler(),
            new WorkTimeHandler(),
            new WslHandler(),
            new XlHandler(),
            new XmlHandler(),
            new YamlHandler(),
            new ZipHandler(),
        })
            Commands.RegisterHandler(handler);
    }

    public async Task<List<LauncherItem>> Ask(string input) =>
        (await Commands.ResolveAsync(input, CancellationToken.None)).ToList();
}

// Runs apart from the classes that save settings.dat while Launcher loads it.
[Collection("SettingsStorageTests")]
public class HandlerCommandTests
{
    private static readonly Launcher L = Launcher.Instance;

    [Theory]
    [InlineData("= 2*(3+4)", "14")]
    [InlineData("= 2*(3+", "계산할 수 없습니다")]
    [InlineData("calc sqrt 144", "√144 = 12")]
    [InlineData("calc foo 3", "알 수 없는 함수")]
    [InlineData("/timer 1h30m 회의", "타이머 1시간 30분 — 회의")]
    [InlineData("/timer 30m1h", "형식 오류")]
    [InlineData("#", "클립보드 히스토리가 없습니다")]
    [InlineData("~save 업무", "현재 창 배치를 '업무'으로 저장")]
    [InlineData("@blog", "내 블로그")]
    [InlineData("cd home", "%USERPROFILE%")]
    [InlineData("> echo hi", "실행: echo hi")]
    [InlineData("$upper", "대문자 변환")]
    [InlineData("kill dotnet", "dotnet")]
    [InlineData("media next", "다음 곡")]
    [InlineData("media zzz", "알 수 없는 미디어 명령")]
    [InlineData("info uptime", "가동 시간")]
    [InlineData("info zzz", "알 수 없는 항목")]
    [InlineData("* cpu", "논리 프로세서")]
    [InlineData("emoji 하트", "❤️")]
    [InlineData("emoji zzzz", "맞는 이모지가 없습니다")]
    [InlineData("color #FF5733", "rgb(255, 87, 51)")]
    [InlineData("color notacolor", "인식할 수 없는 색상")]
    [InlineData("color rgba(1,2,3,1.2.3)", "인식할 수 없는 색상")]
    [InlineData("color transparent", "rgba(0, 0, 0, 0)")]
    [InlineData("color hsl(0, 150%, 50%)", "rgb(255, 0, 0)")]
    [InlineData("note 회의 10시", "메모 저장: 회의 10시")]
    [InlineData("port 8080", "포트 8080")]
    [InlineData("env PATH", "PATH")]
    [InlineData("encode base64 hello", "aGVsbG8=")]
    [InlineData("snap left", "왼쪽 절반")]
    [InlineData("snap zzz", "알 수 없는 레이아웃")]
    [InlineData("pick", "스포이드")]
    [InlineData("date +30d", "오늘로부터 30일 후")]
    [InlineData("date +99999y", "날짜 형식을 인식할 수 없습니다")]
    [InlineData("journal", "업무 일지")]
    [InlineData("routine", "[morning]")]
    [InlineData("diff", "비교할 텍스트가 부족합니다")]
    [InlineData("^ notepad", "실행: notepad")]
    [InlineData("fav", "즐겨찾기가 없습니다")]
    [InlineData("monitor zzz", "알 수 없는 항목")]
    [InlineData("scaffold webapi", "Web API 프로젝트")]
    [InlineData("help snap", "창 분할 레이아웃")]
    [InlineData("ql", "등록된 퀵링크 없음")]
    [InlineData("abbr api", "Application Programming Interface")]
    [InlineData("age 1990-05-15", "1990-05-15")]
    [InlineData("age 1990-13-45", "날짜 형식 오류")]
    [InlineData("aspect 1920 1080", "16:9")]
    [InlineData("base 255", "0xFF")]
    [InlineData("bmi 170 65", "BMI 22.5")]
    [InlineData("bmi abc", "키 형식 오류")]
    [InlineData("cal", "업무일")]
    [InlineData("clean temp", "임시 파일 정리")]
    [InlineData("contact add 홍길동 개발팀 010-1234-5678 hong@company.example", "연락처 추가: 홍길동")]
    [InlineData("cron 0 9 * * 1-5", "월~금요일 9시 0분")]
    [InlineData("cron 0 9 *", "파싱 실패")]
    [InlineData("currency 100 usd", "₩137,000 KRW")]
    [InlineData("currency 100 usd xyz", "지원하지 않는 대상 통화")]
    [InlineData("dict 가르치다", "지식·기술을 알려 주다")]
    [InlineData("drive", "드라이브")]
    [InlineData("flow add 출근 today > todo", "플로우 저장: 출근")]
    [InlineData("form meeting", "회의록")]
    [InlineData("gitignore node", ".gitignore  [node]")]
    [InlineData("gitignore cobol", "템플릿을 찾을 수 없습니다")]
    [InlineData("jwt eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiIxMjMifQ.sig", "HS256")]
    [InlineData("key vim", "Vim 단축키")]
    [InlineData("leave remaining", "잔여 연차")]
    [InlineData("net ip", "로컬 IP 정보")]
    [InlineData("notif", "알림")]
    [InlineData("npm install", "npm install")]
    [InlineData("num 1234567", "1,234,567")]
    [InlineData("num abc", "숫자 형식 오류")]
    [InlineData("pwd 20", "20자")]
    [InlineData("perm 755", "rwxr-xr-x")]
    [InlineData("perm 999", "인식할 수 없는 입력")]
    [InlineData("phrase 인사", "안녕하세요")]
    [InlineData("ping scan 10.1.2", "네트워크 스캔: 10.1.2.1~254")]
    [InlineData("ping trace", "대상 주소 입력")]
    [InlineData("pip install", "pip3 install")]
    [InlineData("pomo", "뽀모도로 타이머")]
    [InlineData("proc dotnet", "dotnet")]
    [InlineData("ps file", "Get-ChildItem")]
    [InlineData("qr hello", "QR 생성: hello")]
    [InlineData("rand 1 6", "1~6 랜덤 숫자")]
    [InlineData("remind 14:30 회의", "알림 설정: 14:30")]
    [InlineData("ssh add me@host", "me@host:22")]
    [InlineData("subnet 192.168.1.0/24", "255.255.255.0")]
    [InlineData("subnet 999.1.1.1/24", "형식 오류")]
    [InlineData("tag work", "[work]")]
    [InlineData("tz 서울", "UTC+09:00")]
    [InlineData("timer 5m", "5분 타이머")]
    [InlineData("timer abc", "형식 오류")]
    [InlineData("tip 50000 15", "57,500원")]
    [InlineData("today", "미완료 할일")]
    [InlineData("unicode A", "U+0041")]
    [InlineData("unit 100 km m", "100,000 M")]
    [InlineData("unit 5 furlong parsec", "단위를 찾을 수 없습니다")]
    [InlineData("wol AA:BB:CC:DD:EE:FF", "매직 패킷 전송")]
    [InlineData("wol zz", "결과 없음")]
    [InlineData("work 09:00 18:30", "8.5시간")]
    [InlineData("xl vlookup", "VLOOKUP")]
    [InlineData("xml <a><b/></a>", "<a>")]
    [InlineData("path", "PATH")]
    [InlineData("paste", "클립보드 히스토리가 비어 있습니다")]
    [InlineData("hosts", "hosts 파일")]
    [InlineData("batchren", "배치 파일 이름변경 창 열기")]
    [InlineData("macro", "등록된 매크로 없음")]
    [InlineData("sched", "등록된 스케줄 없음")]
    [InlineData("cap screen", "전체 화면 캡처")]
    [InlineData("rename /nonexist/*.txt x_{n}", "폴더를 찾을 수 없습니다")]
    public async Task Command_answers_its_query(string input, string expected)
    {
        var items = await L.Ask(input);
        items.Should().Contain(i => i.Title.Contains(expected) || i.Subtitle.Contains(expected),
            "'{0}' should answer with '{1}'", input, expected);
    }

    [Fact]
    public async Task Tz_shows_moscow_time_and_its_difference_from_seoul()
    {
        var items = await L.Ask("tz moscow");
        items.Should().Contain(i => System.Text.RegularExpressions.Regex.IsMatch(i.Title, @"모스크바  \d\d:\d\d"));
        items.Should().Contain(i => i.Title == "서울보다 -6시간");
    }

    [Fact]
    public async Task Form_category_row_copies_no_command_text()
    {
        (await L.Ask("form")).Should().ContainSingle(i => i.Title == "form meeting").Which.Data.Should().BeNull();
    }

    [Fact]
    public async Task Hosts_search_finds_a_later_alias_on_a_line()
    {
        // The handler's own path: the System folder is "" on Linux, so it is a file in the current folder.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers\etc\hosts");
        File.WriteAllText(path, "10.0.0.5  build-server  ci  # lab\n");
        try { (await L.Ask("hosts search ci")).Should().Contain(i => i.Subtitle == "10.0.0.5" && i.Title.Contains("ci")); }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task Snippet_is_found_by_its_key()
    {
        L.Settings.Settings.Snippets.Add(new SnippetEntry { Key = "sig", Name = "서명", Content = "{{date}} 홍길동" });
        (await L.Ask(";sig")).Should().Contain(i => i.Title.Contains("서명"));
    }

    [Fact]
    public async Task Web_search_answers_in_external_mode()
    {
        L.Settings.Settings.OperationMode = "external";
        try { (await L.Ask("?n 날씨")).Should().Contain(i => i.Title.Contains("Naver에서 '날씨' 검색")); }
        finally { L.Settings.Settings.OperationMode = "internal"; }
    }

    [Fact]
    public async Task Hotkey_lists_the_assignment_its_query_names()
    {
        L.Settings.Settings.CustomHotkeys.Add(new HotkeyAssignment { Hotkey = "Ctrl+Alt+N", Target = "notepad.exe", Label = "메모장" });
        (await L.Ask("hotkey 메모")).Should().Contain(i => i.Title == "[Ctrl+Alt+N]  메모장" && i.Subtitle == "notepad.exe");
    }

    [Fact]
    public async Task Ai_snippet_offers_the_template_of_its_keyword_only_when_ai_is_on()
    {
        L.Settings.Settings.AiSnippetTemplates.Add(new AiSnippetTemplate { Keyword = "mail", Name = "메일 초안", Prompt = "{input} 메일" });
        L.Settings.Settings.AiEnabled = false;
        (await L.Ask("ai mail 회의 일정")).Should().NotContain(i => i.Data is ValueTuple<AiSnippetTemplate, string>);
        L.Settings.Settings.AiEnabled = true;
        try { (await L.Ask("ai mail 회의 일정")).Should().Contain(i => i.Title.Contains("메일 초안") && i.Subtitle.Contains("회의 일정")); }
        finally { L.Settings.Settings.AiEnabled = false; }
    }

    [Fact]
    public async Task Cron_with_day_and_weekday_runs_on_either()
    {
        var runs = (await L.Ask("cron 0 9 1 * 1")).Select(i => i.Data).OfType<(string, string)>()
            .Where(d => d.Item2.Length == 19).Select(d => DateTime.Parse(d.Item2, System.Globalization.CultureInfo.InvariantCulture)).ToList();
        runs.Should().HaveCount(5).And.OnlyContain(d => d.Day == 1 || d.DayOfWeek == DayOfWeek.Monday);
    }

    [Fact]
    public async Task Contact_added_with_a_bar_in_its_name_keeps_the_name_whole()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TortaRio", "contacts.json");
        var saved = File.Exists(path) ? File.ReadAllBytes(path) : null;
        try
        {
            const string input = "contact add 홍|길동 개발팀";
            await L.Commands.ExecuteAsync((await L.Ask(input)).Single(), input, CancellationToken.None);
            (await L.Ask("contact 홍|길동")).Should().Contain(i => i.Title == "홍|길동  ·  개발팀");
        }
        finally
        {
            if (saved != null) File.WriteAllBytes(path, saved); else File.Delete(path);
        }
    }

    [Fact]
    public async Task Web_summary_answers_when_ai_is_on()
    {
        L.Settings.Settings.AiEnabled = true;
        L.Settings.Settings.InternalModeEnabled = false;
        (await L.Ask("?! 날씨")).Should().NotBeEmpty();
    }
}
