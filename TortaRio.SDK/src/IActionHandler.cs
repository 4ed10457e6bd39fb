using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TortaRio.SDK;

/// <summary>
/// 액션 핸들러 인터페이스. 런처 창에서 특정 접두사로 자료를 검색하거나 액션을 실행할 때 사용합니다.
/// </summary>
public interface IActionHandler
{
    /// <summary>사용자가 입력하는 접두사.</summary>
    string Prefix { get; }

    /// <summary>플러그인 메타데이터.</summary>
    PluginMetadata Metadata { get; }

    /// <summary>
    /// 쿼리에 따라 표시할 항목 목록을 반환합니다.
    /// </summary>
    /// <param name="query">접두사를 제외한 사용자 입력</param>
    /// <param name="ct">취소 토큰</param>
    Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct);

    /// <summary>선택된 항목에 대해 액션 실행.</summary>
    /// <param name="item">사용자가 선택한 항목</param>
    /// <param name="ct">취소 토큰</param>
    Task ExecuteAsync(LauncherItem item, CancellationToken ct);
}
