namespace TortaRio.Services.Agent;

/// <summary>실행 환경에 따라 켜지고 꺼지는 도구 (ToolRegistry.GetActiveTools가 거릅니다).</summary>
public interface IConditionalTool
{
    bool IsEnabled(ToolEnvironmentContext env);
}
