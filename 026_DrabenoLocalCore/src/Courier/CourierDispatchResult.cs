namespace Drabeno.LocalCore.Courier;

/// <summary>
/// In-process 디스패치 결과 — 대응 HTTP 응답의 status code + 본문 객체(null 허용).
/// </summary>
public sealed record CourierDispatchResult(int StatusCode, object? Body);
