namespace TortaRio.Services.Agent;

public class ToolRegistry : IDisposable
{
    private readonly Dictionary<string, IAgentTool> _tools = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyCollection<IAgentTool> All => _tools.Values;

    public IAgentTool? Get(string name)
        => _tools.TryGetValue(name, out var tool) ? tool : null;

    public void Register(IAgentTool tool) => _tools[tool.Name] = tool;

    /// <summary>
    /// disabled_skills 설정을 반영한 활성화된 도구 목록 반환.
    /// </summary>
    public IReadOnlyCollection<IAgentTool> GetActiveTools(IEnumerable<string>? disabledNames = null)
    {
        if (disabledNames == null) return All;
        var disabled = new HashSet<string>(disabledNames, StringComparer.OrdinalIgnoreCase);
        if (disabled.Count == 0) return All;
        return _tools.Values.Where(t => !disabled.Contains(t.Name)).ToList().AsReadOnly();
    }

    public void Dispose()
    {
        foreach (var t in _tools.Values)
            if (t is IDisposable d) d.Dispose();
        _tools.Clear();
    }

    /// <summary>기본 도구 세트로 레지스트리 생성</summary>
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
        // 문서 파이프라인 도구
        registry.Register(new DocumentPlannerTool());
        registry.Register(new DocumentAssemblerTool());
        registry.Register(new DocumentReviewTool());
        registry.Register(new FormatConvertTool());
        // 개발 환경 도구
        registry.Register(new DevEnvDetectTool());
        registry.Register(new BuildRunTool());
        registry.Register(new GitTool());
        registry.Register(new LspTool());
        // 에이전트 레벨 도구
        registry.Register(new SubAgentTool());
        registry.Register(new WaitAgentsTool());
        registry.Register(new CodeSearchTool());
        registry.Register(new TestLoopTool());
        registry.Register(new CodeReviewTool());
        registry.Register(new ProjectRuleTool());
        registry.Register(new SkillManagerTool());
        registry.Register(new MemoryTool());
        // 유틸리티 도구 (JSON, 정규식, 해시, 날짜, base64)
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
        return registry;
    }
}
