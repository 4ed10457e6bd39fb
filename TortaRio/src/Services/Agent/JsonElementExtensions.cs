using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>
/// JsonElement 값 종류를 방어적으로 읽기 위한 확장 메서드 모음.
///
/// tool 파라미터를 파싱할 때 LLM 이 필드에 문자열 대신 숫자나 객체를 보내면
/// <c>GetString()</c> 이 InvalidOperationException 을 던진다.
/// 이 유틸은 그러한 경로에서 방어적으로 쓰는 것이 목표이다.
/// </summary>
internal static class JsonElementExtensions
{
    /// <summary>
    /// String 이면 값을, Number/True/False 이면 RawText 로 변환해 반환한다.
    /// Null / Undefined 이면 null 을 반환하고, Object / Array 는 RawText 를 반환한다.
    /// </summary>
    public static string? SafeGetString(this JsonElement element) =>
        element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Null or JsonValueKind.Undefined => null,
            _ => element.GetRawText(),
        };

    /// <summary>
    /// Number 이면 그대로 반환, String 이면 파싱 시도, 그 외는 <paramref name="defaultValue"/> 반환.
    /// 파싱 실패도 <paramref name="defaultValue"/> 로 폴백한다.
    /// </summary>
    public static int SafeGetInt32(this JsonElement element, int defaultValue = 0) =>
        element.ValueKind switch
        {
            JsonValueKind.Number => element.TryGetInt32(out var number) ? number : defaultValue,
            JsonValueKind.String => int.TryParse(element.GetString(), out var parsed) ? parsed : defaultValue,
            _ => defaultValue,
        };

    /// <summary>
    /// ValueKind 가 Object 일 때에만 프로퍼티를 조회한다.
    /// 프로퍼티가 없거나 ValueKind 가 Object 가 아니면 false 반환.
    /// </summary>
    public static bool SafeTryGetProperty(this JsonElement element, string propertyName, out JsonElement value)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            value = default;
            return false;
        }
        return element.TryGetProperty(propertyName, out value);
    }

    /// <summary>
    /// ValueKind 가 Object 일 때에만 프로퍼티를 조회한다.
    /// 프로퍼티가 없거나 ValueKind 가 Object 가 아니면 null 반환.
    /// </summary>
    public static JsonElement? SafeGetProperty(this JsonElement element, string propertyName)
    {
        if (element.ValueKind != JsonValueKind.Object)
            return null;
        return element.TryGetProperty(propertyName, out var value) ? value : null;
    }

    /// <summary>
    /// ValueKind 가 Object 일 때에만 프로퍼티를 순회한다.
    /// Object 가 아니면 빈 시퀀스를 반환한다.
    /// </summary>
    public static JsonElement.ObjectEnumerator SafeEnumerateObject(this JsonElement element) =>
        element.ValueKind == JsonValueKind.Object ? element.EnumerateObject() : default;

    /// <summary>
    /// ValueKind 가 Array 일 때에만 항목을 순회한다.
    /// Array 가 아니면 빈 시퀀스를 반환한다.
    /// </summary>
    public static JsonElement.ArrayEnumerator SafeEnumerateArray(this JsonElement element) =>
        element.ValueKind == JsonValueKind.Array ? element.EnumerateArray() : default;
}
