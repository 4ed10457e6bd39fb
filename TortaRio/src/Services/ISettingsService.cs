using TortaRio.Models;

namespace TortaRio.Services;

/// <summary>
/// 설정 입출력 계약.
/// </summary>
public interface ISettingsService
{
    AppSettings Settings { get; }

    string MigrationSummary { get; }

    event EventHandler? SettingsChanged;

    /// <summary>설정을 읽어 <see cref="Settings"/>를 갱신한다.</summary>
    void Load();

    /// <summary>현재 <see cref="Settings"/>를 저장한다.</summary>
    void Save();

    /// <summary>현재 <see cref="Settings"/>를 저장한다 (비동기).</summary>
    Task SaveAsync();
}
