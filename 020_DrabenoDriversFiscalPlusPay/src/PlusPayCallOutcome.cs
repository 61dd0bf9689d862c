/*
 * Lists the outcomes a PlusPay API call can end in, from success through unreachable, rejected,
 * rate-limited and indeterminate.
 */
using System.Collections.Concurrent;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Http;
namespace Drabeno.Drivers.Fiscal.PlusPay;

public enum PlusPayCallOutcome
{
    Ok,
    NotReached,
    Unauthorized,
    NotFound,
    Conflict,
    Rejected,
    RateLimited,
    ServerError,
    Indeterminate,
}
