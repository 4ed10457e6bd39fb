using TortaRio.Models;

namespace TortaRio.Services;

/// <summary>
/// 모델 라우팅 서비스 계약.
/// </summary>
public interface IModelRouterService
{
    /// <summary>
    /// 사용자 메시지에 맞는 라우팅 결과를 반환한다.
    /// </summary>
    ModelRouteResult Route(string userMessage);
}
