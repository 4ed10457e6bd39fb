using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TortaRio.Services.Agent;

/// <summary>
/// 플러그인 매니페스트 — tortario-plugin.json에서 역직렬화됩니다.
/// 플러그인의 메타데이터와 진입점, 포함 파일 목록을 정의합니다.
/// </summary>
public record PluginManifest
{
    /// <summary>플러그인 고유 ID (예: "my-skill-pack").</summary>
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    /// <summary>플러그인 표시 이름.</summary>
    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    /// <summary>플러그인 버전 (예: "1.0.0").</summary>
    [JsonPropertyName("version")]
    public string Version { get; init; } = "1.0.0";

    /// <summary>플러그인 설명.</summary>
    [JsonPropertyName("description")]
    public string Description { get; init; } = "";

    /// <summary>플러그인 작성자.</summary>
    [JsonPropertyName("author")]
    public string Author { get; init; } = "";

    /// <summary>
    /// 플러그인 유형: "skill" (.axskill), "workflow" (.axflow), "bundle" (혼합).
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; init; } = "skill";

    /// <summary>
    /// 진입점 파일 경로 (상대). 첫 번째 스킬 또는 워크플로우 파일.
    /// </summary>
    [JsonPropertyName("entryPoint")]
    public string EntryPoint { get; init; } = "";

    /// <summary>최소 요구 TortaRio 버전.</summary>
    [JsonPropertyName("minVersion")]
    public string MinAppVersion { get; init; } = "1.0.0";

    /// <summary>포함된 파일 목록 (.axskill, .axflow 상대 경로).</summary>
    [JsonPropertyName("files")]
    public List<string> Files { get; init; } = new();
}
