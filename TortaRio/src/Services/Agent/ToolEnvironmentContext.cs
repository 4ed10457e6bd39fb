/*
 * Describes the environment a tool runs in, such as the work folder, active tab, detected Git
 * repository and runtimes, and feature flags. Tool descriptions can be adjusted to match what is
 * actually available. It is a plain init-only data holder with no behavior.
 */
using System.Text.Json;
using TortaRio.Models;

namespace TortaRio.Services.Agent;

/// <summary>
/// 도구 설명을 현재 환경에 맞게 동적으로 조정하기 위한 컨텍스트.
/// </summary>
public class ToolEnvironmentContext
{
    /// <summary>앱 설정.</summary>
    public AppSettings? Settings { get; init; }

    /// <summary>현재 작업 폴더.</summary>
    public string? WorkFolder { get; init; }

    /// <summary>현재 활성 탭 (Chat, Code, Cowork, Agent).</summary>
    public string ActiveTab { get; init; } = "Chat";

    /// <summary>Git 저장소 여부.</summary>
    public bool HasGitRepo { get; init; }

    /// <summary>Python 런타임 감지 여부.</summary>
    public bool HasPythonRuntime { get; init; }

    /// <summary>Node.js 런타임 감지 여부.</summary>
    public bool HasNodeRuntime { get; init; }

    /// <summary>AI 기능 활성화 여부.</summary>
    public bool AiEnabled { get; init; }
    public bool InternalModeEnabled { get; init; }
}
