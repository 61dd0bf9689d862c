using System;

namespace Drabeno.Drivers.Scale.SelesWtp;

/// <summary>
/// Seles WTP에서 캡처한 단일 측정 결과.
///   RawText        : 캡처 텍스트 원문
///   Matched        : 정규식과 일치했는가
///   Capture        : 정규식 capture 값
///   WeightKg       : 중량(kg), null 가능
///   Status         : 측정 상태
///   Reason         : 상태 사유
///   CapturedAtUtc  : 캡처 시점
/// </summary>
public sealed record SelesRawCaptureRecord(
    string RawText,
    bool Matched,
    string? Capture,
    decimal? WeightKg,
    string Status,
    string Reason,
    DateTimeOffset CapturedAtUtc);
