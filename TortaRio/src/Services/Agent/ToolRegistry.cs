/*
 * Holds the agent's tools in a case-insensitive name map, where registering a name again replaces
 * the earlier tool. CreateDefault builds the standard set, including a background agent service
 * that a delegate tool receives. Callers read either the whole set or a filtered view.
 * GetActiveTools drops names on a disabled list, and the overload that takes an environment also
 * drops conditional tools that report themselves disabled. ConnectMcpServersAsync connects the
 * enabled MCP servers and registers each of their tools as an McpTool. Dispose disposes every tool
 * that implements IDisposable, closes the MCP connections and empties the map.
 */
using System.Linq;

namespace TortaRio.Services.Agent;

/// <summary>
/// 에이전트 도구 레지스트리.
/// 사용 가능한 도구를 등록하고, 이름으로 조회합니다.
/// </summary>
public class ToolRegistry : IDisposable
{
    /// <summary>
    /// Keyed by each tool's Name ignoring case, so "File_Read" and "file_read" refer to the same
    /// entry.
    /// </summary>
    private readonly Dictionary<string, IAgentTool> _tools = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A live view of the map's values, not a copy, so later Register calls show up in it.
    /// </summary>
    public IReadOnlyCollection<IAgentTool> All => _tools.Values;

    /// <summary>
    /// Returns null rather than throwing when no tool has that name.
    /// </summary>
    public IAgentTool? Get(string name)
        => _tools.TryGetValue(name, out var tool) ? tool : null;

    /// <summary>
    /// Uses indexer assignment, so a second tool with the same name silently replaces the first
    /// instead of throwing.
    /// </summary>
    public void Register(IAgentTool tool)
        => _tools[tool.Name] = tool;

    /// <summary>
    /// 비활성화된 도구를 제외한 활성 도구 목록을 반환합니다.
    /// disabledNames 가 null 또는 비어 있으면 전체 도구를 반환합니다.
    /// </summary>
    public IReadOnlyCollection<IAgentTool> GetActiveTools(IEnumerable<string>? disabledNames = null)
    {
        // Null means nothing is disabled, so the unfiltered live collection is returned.
        if (disabledNames == null) return All;
        var disabled = new HashSet<string>(disabledNames, StringComparer.OrdinalIgnoreCase);
        // A list that is empty after deduplication also means no filtering, which avoids a
        // needless copy.
        if (disabled.Count == 0) return All;
        // Builds a read-only snapshot that, unlike All, won't reflect tools registered later. For
        // example, disabling "GREP" removes a tool named "grep", because the set ignores case.
        return _tools.Values.Where(t => !disabled.Contains(t.Name)).ToList().AsReadOnly();
    }

    /// <summary>
    /// 환경 인식 도구 필터링.
    /// IConditionalTool을 구현한 도구는 IsEnabled(env)로 런타임 필터링.
    /// 일반 IAgentTool은 항상 포함.
    /// </summary>
    public IReadOnlyCollection<IAgentTool> GetActiveTools(
        IEnumerable<string>? disabledNames, ToolEnvironmentContext env)
    {
        // Unlike the one-argument overload, a null or empty list still goes through the filter,
        // because the environment check must run on every tool.
        var disabled = disabledNames != null
            ? new HashSet<string>(disabledNames, StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        return _tools.Values
            .Where(t => !disabled.Contains(t.Name))
            .Where(t => t is not IConditionalTool ct || ct.IsEnabled(env))
            .ToList()
            .AsReadOnly();
    }

    /// <summary>연결된 MCP 서버 클라이언트 (ConnectMcpServersAsync 가 채움).</summary>
    private readonly List<McpClientService> _mcpClients = new();

    /// <summary>
    /// 활성화된 MCP 서버마다 연결하고, 서버가 알려준 도구를 McpTool 로 등록합니다.
    /// 연결에 실패한 서버는 건너뜁니다. 반환값은 연결된 서버 수.
    /// </summary>
    public async Task<int> ConnectMcpServersAsync(IEnumerable<TortaRio.Models.McpServerEntry> servers, CancellationToken ct = default)
    {
        var connected = 0;
        foreach (var server in servers.Where(s => s.Enabled))
        {
            var client = new McpClientService(server);
            if (!await client.ConnectAsync(ct))
            {
                client.Dispose();
                continue;
            }
            _mcpClients.Add(client);
            foreach (var def in client.Tools)
                Register(new McpTool(client, def));
            connected++;
        }
        return connected;
    }

    public void Dispose()
    {
        // Tools that don't implement IDisposable are left alone.
        foreach (var tool in _tools.Values)
            if (tool is IDisposable d) d.Dispose();
        foreach (var client in _mcpClients) client.Dispose();
        _mcpClients.Clear();
        // Clearing afterwards keeps disposed tools from being returned by Get or All.
        _tools.Clear();
    }

    /// <summary>
    /// 기본 도구 세트를 등록한 레지스트리를 생성합니다.
    /// </summary>
    public static ToolRegistry CreateDefault()
    {
        var registry = new ToolRegistry();
        registry.Register(new FileReadTool());
        registry.Register(new FileWriteTool());
        registry.Register(new FileEditTool());
        registry.Register(new GlobTool());
        registry.Register(new GrepTool());
        registry.Register(new ProcessTool());
        registry.Register(new FolderMapTool());
        registry.Register(new DocumentReaderTool());
        registry.Register(new ExcelSkill());
        registry.Register(new DocxSkill());
        registry.Register(new CsvSkill());
        registry.Register(new MarkdownSkill());
        registry.Register(new HtmlSkill());
        registry.Register(new ChartSkill());
        registry.Register(new BatchSkill());
        registry.Register(new PptxSkill());
        registry.Register(new DocumentPlannerTool());
        registry.Register(new DocumentAssemblerTool());
        registry.Register(new DocumentReviewTool());
        registry.Register(new FormatConvertTool());
        registry.Register(new DevEnvDetectTool());
        registry.Register(new BuildRunTool());
        registry.Register(new GitTool());
        registry.Register(new LspTool());
        registry.Register(new SubAgentTool());
        registry.Register(new WaitAgentsTool());
        registry.Register(new CodeSearchTool());
        registry.Register(new TestLoopTool());
        registry.Register(new CodeReviewTool());
        registry.Register(new ProjectRuleTool());
        registry.Register(new SkillManagerTool());
        registry.Register(new MemoryTool());
        registry.Register(new JsonTool());
        registry.Register(new RegexTool());
        registry.Register(new DiffTool());
        registry.Register(new ClipboardTool());
        registry.Register(new NotifyTool());
        registry.Register(new EnvTool());
        registry.Register(new ZipTool());
        registry.Register(new HttpTool());
        registry.Register(new SqlTool());
        registry.Register(new Base64Tool());
        registry.Register(new HashTool());
        registry.Register(new DateTimeTool());
        registry.Register(new SnippetRunnerTool());
        registry.Register(new DataPivotTool());
        registry.Register(new TemplateRenderTool());
        registry.Register(new TextSummarizeTool());
        registry.Register(new FileWatchTool());
        registry.Register(new ImageAnalyzeTool());
        registry.Register(new FileManageTool());
        registry.Register(new FileInfoTool());
        registry.Register(new MultiReadTool());
        registry.Register(new UserAskTool());
        registry.Register(new OpenExternalTool());
        registry.Register(new MathTool());
        registry.Register(new XmlTool());
        registry.Register(new EncodingTool());
        registry.Register(new TaskTrackerTool());
        registry.Register(new SuggestActionsTool());
        registry.Register(new DiffPreviewTool());
        registry.Register(new CheckpointTool());
        registry.Register(new PlaybookTool());
        registry.Register(new TodoWriteTool());
        registry.Register(new TaskCreateTool());
        registry.Register(new TaskGetTool());
        registry.Register(new TaskListTool());
        registry.Register(new TaskUpdateTool());
        registry.Register(new TaskOutputTool());
        registry.Register(new TaskStopTool());
        registry.Register(new TeamCreateTool());
        registry.Register(new TeamDeleteTool());
        registry.Register(new CronCreateTool());
        registry.Register(new CronListTool());
        registry.Register(new CronDeleteTool());
        registry.Register(new EnterPlanModeTool());
        registry.Register(new ExitPlanModeTool());
        registry.Register(new EnterWorktreeTool());
        registry.Register(new ExitWorktreeTool());
        registry.Register(new McpListResourcesTool(() => registry._mcpClients));
        registry.Register(new McpReadResourceTool(() => registry._mcpClients));
        registry.Register(new ToolSearchTool(() => registry.All));
        // One repository instance goes to both the background service and the delegate tool, so
        // both work on the same object.
        var agentTypeMemory = new AgentTypeMemoryRepository();
        var bgAgentService  = new BackgroundAgentService(agentTypeMemory);
        // Registered last, after the service it takes has been built. The third constructor
        // argument is null here.
        registry.Register(new DelegateAgentTool(bgAgentService, agentTypeMemory, null));
        return registry;
    }
}
