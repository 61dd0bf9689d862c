using System;
using System.Collections.Generic;

namespace Drabeno.LocalCore.ProCari;

/// <summary>
/// ProCari 규칙 읽기/쓰기 경계 DTO. register/update 본문은 이 타입의 필드를 있는 그대로 보낸다.
/// 금액·수량·비율·식별자는 전송 경계에서 원시 값/문자열로 다룬다.
/// </summary>
/// <param name="Id">규칙 식별자.</param>
/// <param name="Name">규칙 표시명.</param>
/// <param name="Description">nullable.</param>
/// <param name="IsActive">active flag.</param>
/// <param name="Model">등록 model 문자열.</param>
/// <param name="DiscountType">할인 형식 문자열.</param>
/// <param name="DiscountValue">할인 값 — 고정 금액[KRW] 또는 basis point[bp].</param>
/// <param name="ProgressionStep">단계별 가산 금액[KRW].</param>
/// <param name="ProgressionCap">누적 상한[KRW]; null=미적용.</param>
/// <param name="MinimumOrderAmount">최소 주문 금액[KRW].</param>
/// <param name="MinimumOrderCount">최소 주문 수량[pcs].</param>
/// <param name="MaximumDiscountAmount">최대 할인 금액[KRW]; null=미적용.</param>
/// <param name="MaximumDiscountRateBp">최대 할인율[bp]; null=미적용.</param>
/// <param name="StackingPolicy">스태킹 정책 문자열.</param>
/// <param name="ResetPolicy">초기화 정책 문자열.</param>
/// <param name="ResetInactivityDays">비활동 초기화 일수; nullable.</param>
/// <param name="ResetAnchorAt">초기화 기준 timestamp; nullable.</param>
/// <param name="SpendPeriod">사용 금액 집계 기간 정책 문자열.</param>
/// <param name="SpendPeriodFrom">집계 기간 시작; nullable.</param>
/// <param name="SpendPeriodUntil">집계 기간 끝; nullable.</param>
/// <param name="ValidFrom">규칙 사용가능기간 시작. null=무기한.</param>
/// <param name="ValidUntil">규칙 사용가능기간 끝. null=무기한.</param>
/// <param name="Channels">적용 채널 배열.</param>
/// <param name="BranchScope">지점 적용 범위 문자열.</param>
/// <param name="BranchIds">선택 지점 ID 배열; nullable.</param>
/// <param name="ProductScope">상품 적용 범위 문자열.</param>
/// <param name="Scopes">적용 상품/카테고리 목록.</param>
/// <param name="Tiers">단계별 조건 + 할인값.</param>
/// <param name="Priority">rule evaluation priority.</param>
/// <param name="RowVersion">낙관적 잠금 revision.</param>
public sealed record ProCariRule(
    string Id, string Name, string? Description, bool IsActive,
    string Model, string DiscountType, long DiscountValue, long ProgressionStep, long? ProgressionCap,
    long MinimumOrderAmount, long MinimumOrderCount, long? MaximumDiscountAmount, long? MaximumDiscountRateBp,
    string StackingPolicy, string ResetPolicy, int? ResetInactivityDays, DateTimeOffset? ResetAnchorAt,
    string SpendPeriod, DateTimeOffset? SpendPeriodFrom, DateTimeOffset? SpendPeriodUntil,
    DateTimeOffset? ValidFrom, DateTimeOffset? ValidUntil,
    IReadOnlyList<string> Channels, string BranchScope, IReadOnlyList<string>? BranchIds, string ProductScope,
    IReadOnlyList<ProCariScope> Scopes, IReadOnlyList<ProCariTier> Tiers,
    int Priority, long RowVersion);

/// <summary>
/// One entry of ProCariRule.Tiers. Each tier carries its own DiscountType, so one tier need not
/// share the rule's form or that of another tier. DiscountValue is read per that type, as for the
/// rule: a fixed amount [KRW] or basis points [bp], e.g. 1500 bp = 15%. All values stay raw longs
/// at the transfer boundary. The record checks nothing, so zero or negative values and thresholds
/// in any order pass through as sent.
/// </summary>
public sealed record ProCariTier(long ThresholdFrom, string DiscountType, long DiscountValue);
