using System.Collections.Generic;

namespace Drabeno.LocalCore.Warehouses;

/// <summary>開單回應／重放快取值：id、單號、類別、狀態、是否為重放冪等命中、開單版憑據。</summary>
public sealed record StockTransferCreated(string Id, string DocumentNo, string Kind, string Status, bool Duplicate, long Version);

/// <summary>推進回應：id、推進後的語義狀態、推進後版憑據、品項行數、短少行數、本次新產生的 movement id 清單。</summary>
public sealed record StockTransferTransition(string Id, string Status, long Version, int Lines, int ShortfallLines, IReadOnlyList<string> MovementIds);
