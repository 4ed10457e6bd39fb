namespace TortaRio.Services;

/// <summary>
/// 활성 API 연결 설정을 루틴 프로필용으로 캡처한 스냅샷입니다.
/// </summary>
public record RuntimeConnectionSnapshot(
    string Service,
    string Model,
    string Endpoint,
    bool AllowInsecureTls,
    bool HasApiKey);
