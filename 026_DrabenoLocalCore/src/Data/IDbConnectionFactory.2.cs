using System.Data;

namespace Drabeno.LocalCore.Data;

public interface IDbConnectionFactory
{
    /// <summary>
    /// The stores in this service take a connection rather than creating one, so the caller that
    /// calls Create also disposes the result.
    /// </summary>
    IDbConnection Create();
}
