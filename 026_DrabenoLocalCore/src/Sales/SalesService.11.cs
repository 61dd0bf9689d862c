using Dapper;
using Drabeno.LocalCore.Audit;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Device;
using Drabeno.LocalCore.FifoMovement;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.ProCari;
using Drabeno.LocalCore.Promotions;
using Drabeno.LocalCore.Retail.Fiyat;
using Drabeno.Patron.Shared;
using Drabeno.Patron.Shared.Observability;
using Drabeno.Primitives;
using Microsoft.Data.Sqlite;

namespace Drabeno.LocalCore.Sales;

public sealed partial class SalesService : ISaleFinalizer {
}
