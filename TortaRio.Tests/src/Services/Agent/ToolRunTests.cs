/*
 * Runs each tool that ToolRegistry.CreateDefault registers once, on a small input of its own kind,
 * in a throwaway work folder with Auto permission. Tools that need Windows (cmd.exe, the
 * clipboard, toasts, the shell), a window or a language model are left out here (http_tool runs
 * against a listener on this machine);
 * lsp, mcp and the task/team/cron/plan/worktree tools have their own tests.
 */
using System.Text.Json;
using DocumentFormat.OpenXml.Packaging;
using FluentAssertions;
using TortaRio.Services.Agent;
using Xunit;

namespace TortaRio.Tests.Services.Agent;

public sealed class ToolRunTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("tortario-tools-").FullName;
    private readonly ToolRegistry _registry = ToolRegistry.CreateDefault();

    public ToolRunTests()
    {
        File.WriteAllText(Path.Combine(_dir, "a.txt"), "hello world\nsecond line\n");
        File.WriteAllText(Path.Combine(_dir, "data.csv"), "team,score\nred,3\nblue,5\nred,4\n");
        File.WriteAllText(Path.Combine(_dir, "doc.md"), "# Title\n\n## Intro\n\nSome text here.\n");
        File.WriteAllBytes(Path.Combine(_dir, "empty.db"), []);
        File.WriteAllText(Path.Combine(_dir, "Makefile"), "test:\n\techo ok\n");
        // A 1x1 PNG.
        File.WriteAllBytes(Path.Combine(_dir, "dot.png"), Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg=="));
    }

    public void Dispose()
    {
        _registry.Dispose();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private AgentContext Context() => new()
    {
        WorkFolder = _dir,
        Permission = "Auto",
        OperationMode = "external",
        UserAskCallback = (_, _, _) => Task.FromResult("yes"),
    };

    public static TheoryData<string, string, string> Cases => new()
    {
        { "file_read", """{"path":"a.txt"}""", "hello world" },
        { "file_write", """{"path":"new.txt","content":"written"}""", "new.txt" },
        { "file_edit", """{"path":"a.txt","start_line":2,"new_text":"LINE TWO"}""", "1줄을 1줄로" },
        { "glob", """{"pattern":"**/*.md"}""", "doc.md" },
        { "grep", """{"pattern":"hel+o"}""", "a.txt" },
        { "folder_map", """{"depth":1}""", "data.csv" },
        { "file_info", """{"path":"a.txt"}""", "줄 수: 2" },
        { "multi_read", """{"paths":["a.txt","doc.md"]}""", "Some text here." },
        { "file_manage", """{"action":"mkdir","path":"made"}""", "made" },
        { "document_read", """{"path":"doc.md"}""", "Some text here." },
        { "document_review", """{"path":"doc.md"}""", "doc.md" },
        { "document_plan", """{"topic":"quarterly report"}""", "quarterly report" },
        { "document_assemble", """{"path":"r.html","title":"R","sections":[{"heading":"H1","content":"body text"}]}""", "r.html" },
        { "format_convert", """{"source_path":"doc.md","target_format":"html"}""", "doc.html" },
        { "excel_create", """{"path":"t.xlsx","headers":["a","b"],"rows":[["1","2"]]}""", "t.xlsx" },
        { "docx_create", """{"path":"t.docx","title":"T","sections":[{"heading":"H","body":"text"}]}""", "t.docx" },
        { "pptx_create", """{"path":"t.pptx","title":"Deck","slides":[{"title":"S1","content":"point"}]}""", "t.pptx" },
        { "csv_create", """{"path":"t.csv","headers":["a"],"rows":[["1"]]}""", "t.csv" },
        { "markdown_create", """{"path":"t.md","content":"# T"}""", "t.md" },
        { "html_create", """{"path":"t.html","title":"T","body":"<p>x</p>"}""", "t.html" },
        { "chart_create", """{"path":"c.html","title":"C","charts":[{"type":"bar","title":"B","labels":["a","b"],"datasets":[{"name":"s","values":[1,2]}]}]}""", "c.html" },
        { "script_create", """{"path":"s.bat","content":"echo hi"}""", "s.bat" },
        { "data_pivot", """{"source_path":"data.csv","group_by":["team"]}""", "red" },
        { "template_render", """{"template_text":"Hi {{name}}","variables":{"name":"Kim"}}""", "Hi Kim" },
        { "text_summarize", """{"text":"Cats sleep a lot. Dogs bark at cats. Birds sing. Cats and dogs play.","sentences":1}""", "요약 (1/4" },
        { "json_tool", """{"action":"keys","json":"{\"alpha\":1}"}""", "alpha" },
        { "regex_tool", """{"action":"extract","pattern":"\\d+","text":"a12b34"}""", "12" },
        { "xml_tool", """{"action":"to_json","xml":"<a><b>1</b></a>"}""", "\"b\"" },
        { "diff_tool", """{"mode":"text","left":"a\nb","right":"a\nc"}""", "+c" },
        { "diff_preview", """{"path":"a.txt","new_content":"hello there\n"}""", "hello there" },
        { "base64_tool", """{"action":"b64encode","text":"hi"}""", "aGk=" },
        { "hash_tool", """{"mode":"text","input":"abc","algorithm":"sha256"}""", "ba7816bf" },
        { "datetime_tool", """{"action":"diff","date":"2024-01-01","date2":"2024-01-31"}""", "30" },
        { "math_eval", """{"expression":"2*(3+4)"}""", "14" },
        { "encoding_tool", """{"action":"detect","path":"a.txt"}""", "utf-8" },
        { "env_tool", """{"action":"get","name":"PATH"}""", "PATH=" },
        { "sql_tool", """{"path":"empty.db","query":"SELECT 1+1 AS two"}""", "| 2 |" },
        { "zip_tool", """{"action":"compress","zip_path":"a.zip","source_path":"a.txt"}""", "a.zip" },
        { "snippet_runner", """{"language":"python","code":"print(6*7)"}""", "42" },
        { "test_loop", """{"command":"python3 -c print(1)"}""", "테스트 통과" },
        { "git_tool", """{"action":"status"}""", "[git status]" },
        { "code_review", """{"action":"file_review","target":"a.txt"}""", "Code Review Report" },
        { "dev_env_detect", """{}""", "개발 환경 감지 보고서" },
        { "build_run", """{"action":"detect"}""", "Make" },
        { "file_watch", """{"path":"."}""", "파일 변경 감지" },
        { "project_rules", """{"action":"append","content":"- keep tests green"}""", "AX.md" },
        { "task_tracker", """{"action":"add","title":"check it"}""", "check it" },
        { "suggest_actions", """{"actions":[{"label":"Run tests","command":"test_loop"}]}""", "Run tests" },
        { "checkpoint", """{"action":"create","name":"before-edit"}""", "before-edit" },
        { "playbook", """{"action":"save","name":"release","description":"ship it","steps":["build","test"]}""", "release" },
        { "tool_search", """{"query":"zip"}""", "zip_tool" },
        { "image_analyze", """{"image_path":"dot.png"}""", "IMAGE_BASE64" },
        { "user_ask", """{"question":"Proceed?","options":["yes","no"]}""", "사용자 응답: yes" },
    };

    [Theory]
    [MemberData(nameof(Cases))]
    public async Task RegisteredTool_RunsOnSmallInput(string name, string args, string expected)
    {
        var result = await Get(name).ExecuteAsync(JsonDocument.Parse(args).RootElement, Context(), CancellationToken.None);
        if (name is not ("git_tool"))
            result.Success.Should().BeTrue(result.Output);
        result.Output.Should().Contain(expected);
        if (result.FilePath != null)
            Path.Exists(result.FilePath).Should().BeTrue(result.FilePath);
    }

    private IAgentTool Get(string name) => _registry.Get(name) ?? throw new KeyNotFoundException($"{name} is not registered");

    private static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public async Task PptxCreate_DarkTableWithNumbers_FillsBackgroundAndKeepsCells()
    {
        var result = await Get("pptx_create").ExecuteAsync(Json("""
            {"path":"dark.pptx","theme":"dark","slides":[{"layout":"table","title":"T","headers":["n",true],"rows":[[1,2.5]]}]}
            """), Context(), CancellationToken.None);
        result.Success.Should().BeTrue(result.Output);
        using var doc = DocumentFormat.OpenXml.Packaging.PresentationDocument.Open(Path.Combine(_dir, "dark.pptx"), false);
        var xml = doc.PresentationPart!.SlideParts.Single().Slide.OuterXml;
        xml.Should().Contain("1F2937").And.Contain("2.5");
    }

    [Fact]
    public async Task PptxCreate_Deck_HasMasterLayoutThemeAndNotesAndValidates()
    {
        var result = await Get("pptx_create").ExecuteAsync(Json("""
            {"path":"deck.pptx","slides":[{"layout":"title","title":"T"},{"title":"S","body":"b","notes":"say hi"}]}
            """), Context(), CancellationToken.None);
        result.Success.Should().BeTrue(result.Output);
        using var doc = PresentationDocument.Open(Path.Combine(_dir, "deck.pptx"), false);
        var pres = doc.PresentationPart!;
        pres.SlideMasterParts.Should().ContainSingle().Which.ThemePart.Should().NotBeNull();
        pres.SlideParts.Should().HaveCount(2).And.OnlyContain(s => s.SlideLayoutPart != null);
        pres.SlideParts.Last().NotesSlidePart!.NotesSlide.InnerText.Should().Be("say hi");
        new DocumentFormat.OpenXml.Validation.OpenXmlValidator().Validate(doc).Select(e => e.Description).Should().BeEmpty();
    }

    [Fact]
    public async Task SpawnAgent_RunsThroughTheHandedInRunner_AndWaitAgentsCollects()
    {
        var spawn = (SubAgentTool)Get("spawn_agent")!;
        var wait = Get("wait_agents")!;
        (await spawn.ExecuteAsync(Json("""{"task":"t"}"""), Context())).Success.Should().BeFalse("no runner is connected yet");

        spawn.SetSubAgentRunner((type, task, folder, _) => Task.FromResult($"{type}:{task}@{folder}"));
        var started = await spawn.ExecuteAsync(Json("""{"task":"count files","agent_type":"researcher"}"""), Context());
        started.Success.Should().BeTrue(started.Output);

        var collected = await wait.ExecuteAsync(Json("{}"), Context(), CancellationToken.None);
        collected.Output.Should().Contain($"researcher:count files@{_dir}");
        (await wait.ExecuteAsync(Json("{}"), Context(), CancellationToken.None)).Success.Should().BeFalse("collected agents are removed");
    }

    [Fact]
    public async Task Delegate_WithWorktreeIsolation_GivesTheRunnerTheWorktreePath()
    {
        foreach (var a in new[] { "init -q", "add -A", "-c user.name=t -c user.email=t@t commit -qm init" })
            System.Diagnostics.Process.Start("git", ["-C", _dir, .. a.Split(' ')])!.WaitForExit();
        using var manager = new WorktreeManager();
        var memory = new AgentTypeMemoryRepository();
        var tool = new DelegateAgentTool(new BackgroundAgentService(memory), memory, manager);
        string? seen = null, worktree = null;
        tool.SetSubAgentRunner((_, _, ctx, _) => { seen = ctx; worktree = manager.Active.Single().Path; return Task.FromResult("done"); });

        var result = await tool.ExecuteAsync(Json("""{"agent_type":"implementer","task":"edit","isolation":"worktree"}"""), Context(), CancellationToken.None);
        result.Success.Should().BeTrue(result.Output);
        seen.Should().Contain(worktree);
    }

    [Fact]
    public async Task BuildRun_RunOnAPyprojectProject_SaysRunIsNotSupported()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "py"));
        File.WriteAllText(Path.Combine(_dir, "py", "pyproject.toml"), "[project]\nname = \"p\"\n");
        var result = await Get("build_run").ExecuteAsync(Json("""{"action":"run","project_path":"py"}"""), Context(), CancellationToken.None);
        result.Output.Should().Contain("'run' 작업은 지원되지 않습니다");
    }

    [Fact]
    public async Task CsvCreate_EucKr_WritesCodePage949Bytes()
    {
        var result = await Get("csv_create").ExecuteAsync(Json("""{"path":"k.csv","headers":["가"],"rows":[],"encoding":"euc-kr"}"""), Context(), CancellationToken.None);
        result.Success.Should().BeTrue(result.Output);
        File.ReadAllBytes(result.FilePath!).Should().Equal(new byte[] { 0xB0, 0xA1 }.Concat(System.Text.Encoding.ASCII.GetBytes(Environment.NewLine)));
    }

    [Fact]
    public async Task TestLoop_FailingRun_EndsWithAutoFixMarker()
    {
        var result = await Get("test_loop")!.ExecuteAsync(
            Json("""{"command":"python3 -c raise(SystemExit(3))"}"""), Context(), CancellationToken.None);
        result.Output.Should().Contain("exit 3").And.Contain("[AUTO_FIX:");
    }

    [Fact]
    public async Task FileEdit_RejectsBadRangeAndDeniedPermission_LeavingFileUnchanged()
    {
        var edit = Get("file_edit")!;
        var path = Path.Combine(_dir, "a.txt");
        var before = File.ReadAllText(path);

        (await edit.ExecuteAsync(Json("""{"path":"a.txt","start_line":5,"new_text":"x"}"""), Context(), CancellationToken.None))
            .Success.Should().BeFalse();
        var denied = new AgentContext { WorkFolder = _dir, Permission = "Deny" };
        (await edit.ExecuteAsync(Json("""{"path":"a.txt","start_line":1,"new_text":"x"}"""), denied, CancellationToken.None))
            .Success.Should().BeFalse();
        File.ReadAllText(path).Should().Be(before);

        // Inserting (end_line = start_line - 1) keeps every old line.
        await edit.ExecuteAsync(Json("""{"path":"a.txt","start_line":2,"end_line":1,"new_text":"inserted"}"""), Context(), CancellationToken.None);
        File.ReadAllText(path).Should().Be("hello world\ninserted\nsecond line\n");
    }

    [Fact]
    public async Task DiffPreview_AsksApprovalWithTheDiff()
    {
        string? asked = null;
        var ask = new AgentContext { WorkFolder = _dir, Permission = "Ask",
            AskPermission = (_, target) => { asked = target; return Task.FromResult(false); } };
        await Get("diff_preview")!.ExecuteAsync(Json("""{"path":"a.txt","new_content":"hello there\nsecond line\n"}"""), ask, CancellationToken.None);
        asked.Should().Contain("-hello world").And.Contain("+hello there");
    }

    [Fact]
    public async Task DataPivot_SortsMixedNumberAndBlankCells_AndKeepsQuotesInCsv()
    {
        File.WriteAllText(Path.Combine(_dir, "mixed.csv"), "name,score\n\"say \"\"hi\"\"\",10\nblank,\nthree,3\n");

        var result = await Get("data_pivot").ExecuteAsync(
            Json("""{"source_path":"mixed.csv","sort_by":"score","output_format":"csv"}"""), Context(), CancellationToken.None);

        result.Success.Should().BeTrue(result.Output);
        result.Output.Should().Contain("\"say \"\"hi\"\"\"");
        result.Output.IndexOf("three").Should().BeLessThan(result.Output.IndexOf("say"));
    }

    [Fact]
    public async Task ChartCreate_PieWithOneSlice_DrawsAFullCircle()
    {
        var result = await Get("chart_create").ExecuteAsync(
            Json("""{"path":"pie.html","title":"P","charts":[{"type":"pie","title":"All","labels":["only"],"datasets":[{"name":"s","values":[5]}]}]}"""),
            Context(), CancellationToken.None);

        result.Success.Should().BeTrue(result.Output);
        File.ReadAllText(Path.Combine(_dir, "pie.html")).Should().Contain("<circle cx=\"150\" cy=\"150\" r=\"120\"");
    }

    [Fact]
    public async Task SqlTool_ChangingStatementNeedsWritePermission()
    {
        var ask = new AgentContext { WorkFolder = _dir, Permission = "Ask" };
        var sql = Get("sql_tool")!;
        (await sql.ExecuteAsync(Json("""{"path":"empty.db","query":"CREATE TABLE t(x)"}"""), ask, CancellationToken.None))
            .Success.Should().BeFalse();
        (await sql.ExecuteAsync(Json("""{"path":"empty.db","query":"SELECT count(*) AS n FROM sqlite_master"}"""), ask, CancellationToken.None))
            .Output.Should().Contain("| 0 |");
    }

    [Fact]
    public async Task HttpTool_CallsServerOnThisMachine_AndRefusesOtherHosts()
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new System.Net.HttpListener();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        var serve = Task.Run(async () =>
        {
            var ctx = await listener.GetContextAsync();
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync("{\"ok\":true}"u8.ToArray());
            ctx.Response.Close();
        });

        var http = Get("http_tool")!;
        var result = await http.ExecuteAsync(Json($$"""{"method":"GET","url":"http://localhost:{{port}}/ping"}"""), Context(), CancellationToken.None);
        await serve;
        result.Output.Should().Contain("HTTP 200").And.Contain("\"ok\": true");

        (await http.ExecuteAsync(Json("""{"method":"GET","url":"http://example.com/"}"""), Context(), CancellationToken.None))
            .Output.Should().Contain("보안 제한");
    }

    [Fact]
    public async Task FileManage_CopyFolderIntoItsOwnSubfolder_CopiesTheTreeOnce()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "proj", "sub"));
        File.WriteAllText(Path.Combine(_dir, "proj", "x.txt"), "x");
        File.WriteAllText(Path.Combine(_dir, "proj", "sub", "y.txt"), "y");

        var result = await Get("file_manage").ExecuteAsync(
            Json("""{"action":"copy","path":"proj","destination":"proj/sub/copy"}"""), Context(), CancellationToken.None);

        result.Success.Should().BeTrue(result.Output);
        var copy = Path.Combine(_dir, "proj", "sub", "copy");
        File.ReadAllText(Path.Combine(copy, "x.txt")).Should().Be("x");
        File.ReadAllText(Path.Combine(copy, "sub", "y.txt")).Should().Be("y");
        Directory.Exists(Path.Combine(copy, "sub", "copy")).Should().BeFalse();
    }

    [Fact]
    public async Task DocxCreate_WithHeaderFooterAndListValues_WritesAValidDocument()
    {
        var result = await Get("docx_create").ExecuteAsync(Json("""
            {"path":"h.docx","title":"T","header":"Head","footer":"p{page} of {page} end",
             "sections":[{"heading":"H","body":"text"},{"type":"list","items":["a",2]}]}
            """), Context(), CancellationToken.None);

        result.Success.Should().BeTrue(result.Output);
        using var doc = WordprocessingDocument.Open(result.FilePath!, false);
        var body = doc.MainDocumentPart!.Document.Body!;
        body.LastChild.Should().BeOfType<DocumentFormat.OpenXml.Wordprocessing.SectionProperties>();
        body.InnerText.Should().Contain("• 2");
        var footer = doc.MainDocumentPart.FooterParts.Single().Footer;
        footer.InnerText.Should().Contain(" of ").And.EndWith(" end");
    }

    [Fact]
    public async Task ExcelCreate_FormulaCells_AreStoredWithoutTheEqualsSign()
    {
        var result = await Get("excel_create").ExecuteAsync(Json("""
            {"path":"f.xlsx","headers":["a","b"],"rows":[["1","=A2*2"]],"summary_row":{"label":"합계","columns":{"B":"SUM"}}}
            """), Context(), CancellationToken.None);

        result.Success.Should().BeTrue(result.Output);
        using var doc = SpreadsheetDocument.Open(result.FilePath!, false);
        doc.WorkbookPart!.WorksheetParts.Single().Worksheet
            .Descendants<DocumentFormat.OpenXml.Spreadsheet.CellFormula>().Select(f => f.Text)
            .Should().Equal("A2*2", "SUM(B2:B2)");
    }

    [Fact]
    public async Task DocumentRead_KeepsNestedBibTeXBracesAndSpreadsheetColumns()
    {
        File.WriteAllText(Path.Combine(_dir, "refs.bib"), "@article{k1,\n  title = {The {Linux} Kernel},\n  year = {2020}\n}\n");
        (await Get("document_read").ExecuteAsync(Json("""{"path":"refs.bib"}"""), Context(), CancellationToken.None))
            .Output.Should().Contain("title: The {Linux} Kernel").And.Contain("year: 2020");

        // A row that stores A1 and C1 only, as spreadsheet apps do for an empty B1.
        using (var xlsx = SpreadsheetDocument.Create(Path.Combine(_dir, "gap.xlsx"), DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
        {
            var wb = xlsx.AddWorkbookPart();
            wb.Workbook = new DocumentFormat.OpenXml.Spreadsheet.Workbook();
            var ws = wb.AddNewPart<WorksheetPart>();
            ws.Worksheet = new DocumentFormat.OpenXml.Spreadsheet.Worksheet(new DocumentFormat.OpenXml.Spreadsheet.SheetData(
                new DocumentFormat.OpenXml.Spreadsheet.Row(
                    new DocumentFormat.OpenXml.Spreadsheet.Cell { CellReference = "A1", CellValue = new("1") },
                    new DocumentFormat.OpenXml.Spreadsheet.Cell { CellReference = "C1", CellValue = new("3") }) { RowIndex = 1 }));
            wb.Workbook.AppendChild(new DocumentFormat.OpenXml.Spreadsheet.Sheets(
                new DocumentFormat.OpenXml.Spreadsheet.Sheet { Id = wb.GetIdOfPart(ws), SheetId = 1, Name = "S" }));
        }
        (await Get("document_read").ExecuteAsync(Json("""{"path":"gap.xlsx"}"""), Context(), CancellationToken.None))
            .Output.Should().Contain("1\t\t3");
    }

    [Fact]
    public async Task DocumentAssemble_DocxGetsHeaderAndFooter_MarkdownFollowsTocAndAnchors()
    {
        var assemble = Get("document_assemble");
        var docx = await assemble.ExecuteAsync(Json("""
            {"path":"a.docx","title":"R","format":"docx","header":"Head","footer":"Page {page}",
             "sections":[{"heading":"H","content":"body"}]}
            """), Context(), CancellationToken.None);
        docx.Success.Should().BeTrue(docx.Output);
        using (var doc = WordprocessingDocument.Open(docx.FilePath!, false))
        {
            doc.MainDocumentPart!.HeaderParts.Single().Header.InnerText.Should().Be("Head");
            doc.MainDocumentPart.FooterParts.Single().Footer.InnerText.Should().StartWith("Page ");
            doc.MainDocumentPart.Document.Body!.LastChild.Should().BeOfType<DocumentFormat.OpenXml.Wordprocessing.SectionProperties>();
        }

        const string sections = """[{"heading":"1. 개요","content":"a"},{"heading":"2. 현황","content":"b"}]""";
        var withToc = await assemble.ExecuteAsync(Json($$"""{"path":"t.md","title":"R","format":"markdown","sections":{{sections}}}"""), Context(), CancellationToken.None);
        File.ReadAllText(withToc.FilePath!).Should().Contain("- [1. 개요](#1-개요)");
        var noToc = await assemble.ExecuteAsync(Json($$"""{"path":"n.md","title":"R","format":"markdown","toc":false,"sections":{{sections}}}"""), Context(), CancellationToken.None);
        File.ReadAllText(noToc.FilePath!).Should().NotContain("목차");
    }
}
