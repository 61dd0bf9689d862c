/*
 * Choice between the SQLite synchronous modes Full and Normal.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;

namespace Drabeno.LocalCore.Data;

public enum SqliteSynchronousMode
{
    Full,
    Normal,
}
