using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.ProCari;
using Drabeno.Patron.Shared;
using Drabeno.Primitives;
using Microsoft.Data.Sqlite;

namespace Drabeno.LocalCore.Sales;

public sealed partial class SalesService : ISaleFinalizer {
}
