/*
 * Pairs a cashier count with the list of cashier report rows.
 */
using System.Collections.Generic;

namespace Drabeno.LocalCore.Features.Reports.Models;

public sealed record CashierReadModel(long CashierCount, IReadOnlyList<CashierReportItem> Cashiers);
