using System;

namespace TortaRio.Services.Agent;

/// <summary>
/// 설치된 플러그인 정보 — 매니페스트 + 설치 경로 + 활성 상태.
/// </summary>
public record InstalledPlugin
{
    /// <summary>플러그인 매니페스트 (tortario-plugin.json에서 로드).</summary>
    public PluginManifest Manifest { get; init; } = new();

    /// <summary>설치된 디렉토리 절대 경로.</summary>
    public string InstallPath { get; init; } = "";

    /// <summary>설치 일시.</summary>
    public DateTime InstalledAt { get; init; }

    /// <summary>활성/비활성 상태.</summary>
    public bool IsEnabled { get; set; } = true;
}
