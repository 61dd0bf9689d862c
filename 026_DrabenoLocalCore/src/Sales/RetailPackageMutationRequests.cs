using System.Collections.Generic;

namespace Drabeno.LocalCore.Sales;

/// <summary>建立一張現場備貨單的請求。</summary>
/// <param name="ShiftId">班次 id。</param>
/// <param name="DeclaredMethod">付款方式代碼。</param>
/// <param name="TotalDiscount">整張折讓金額。</param>
/// <param name="Note">備註；可為 null。</param>
/// <param name="CustomerName">顧客姓名；可為 null。</param>
/// <param name="CustomerPhone">顧客聯絡電話；可為 null。</param>
/// <param name="CustomerAddress">顧客地址或配送地點；可為 null。</param>
/// <param name="Lines">備貨行；可為 null。</param>
/// <param name="OrderNote">訂單層級備註。</param>
/// <param name="DeclaredTendered">顧客實收現金金額。</param>
public sealed record CreateRetailPackageOrderRequest(
    string ShiftId,
    string DeclaredMethod,
    long TotalDiscount,
    string Note,
    string CustomerName,
    string CustomerPhone,
    string CustomerAddress,
    List<CreateRetailPackageOrderLineRequest> Lines,
    string? OrderNote = null,
    long? DeclaredTendered = null);

/// <summary>備貨單結帳的請求。</summary>
/// <param name="Method">最終付款方式代碼。</param>
/// <param name="Tendered">實收現金。</param>
public sealed record CloseRetailPackageOrderRequest(
    string Method,
    long? Tendered = null);
