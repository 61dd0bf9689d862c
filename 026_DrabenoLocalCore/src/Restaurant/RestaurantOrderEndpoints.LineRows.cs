using System.Collections.Concurrent;
using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.Sqlite;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{

    /// <summary>Batch 851 — 주방표 라벨: kitchen_name 이 비어 있으면 제품명.</summary>
    private sealed partial record LineForVoidRow
    {
        /// <summary>
        /// A kitchen_name that is null, empty or whitespace only falls back to product_name, so "
        /// " prints the product name. A non-blank value is returned as stored, padding included.
        /// The ! only silences the nullable warning.
        /// </summary>
        public string kitchen_label =>
            !string.IsNullOrWhiteSpace(kitchen_name) ? kitchen_name! : product_name;
    }

    /// <summary>Batch 851 — 주방표 라벨: kitchen_name 이 비어 있으면 제품명.</summary>
    private sealed record LineForUpdateRow(
        string id,
        string check_id,
        string kitchen_status,
        long is_voided,
        long quantity,
        string product_name,
        string unit,
        string note,
        long sent_revision,
        long row_version,
        string product_id,
        // [Batch 798] 클라가 명시적으로 보낸 경우에만 갱신할 단가·세율 컬럼용.
        long unit_price,
        long vat_rate_bp,
        string tax_mode,
        // [Batch 801] 시점 스냅샷 컬럼 — 주문 라인 동적 수정 시 결재 금액용.
        long? list_unit_price,
        string happy_hour_rule_id,
        long? happy_hour_bp,
        long course_no,
        string added_by_user_id,
        string kitchen_name)
    {
        /// <summary>
        /// Same rule as the void row, so a line's ticket label matches whether it is voided, edited
        /// or routed.
        /// </summary>
        public string kitchen_label =>
            !string.IsNullOrWhiteSpace(kitchen_name) ? kitchen_name! : product_name;
    }

    /// <summary>
    /// [Mode B] 주방 프린터 라우팅용 대기 라인 행.
    /// </summary>
    private sealed partial record PendingLineRow(
        string id,
        string product_id,
        string product_name,
        long quantity,
        string unit,
        string note,
        long sent_revision,
        long unit_price,
        long line_total,
        string mode,
        string? product_printer_id,
        string? category_printer_id,
        string? product_label_printer_id = null,
        string? category_label_printer_id = null,
        // Batch 851 — KDS 라벨용 주방 이름.
        string? kitchen_name = null,
        string? product_printer_role = null,
        string? category_printer_role = null)
    {
        /// <summary>
        /// Computed on each read, not mapped from a column. If product_name is also null, the label
        /// is null.
        /// </summary>
        public string kitchen_label =>
            !string.IsNullOrWhiteSpace(kitchen_name) ? kitchen_name! : product_name;
    }
}
