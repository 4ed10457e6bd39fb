namespace TortaRio.Services.Agent;

/// <summary>도구 실행의 위험도 (ToolRiskMapper).</summary>
public enum ToolRiskLevel
{
    Low,
    Medium,
    High,
}
