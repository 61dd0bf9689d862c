/*
 * Contract to write an outbox envelope on the caller's connection and required, non-null
 * transaction.
 */
using System.Data;
using Dapper;

namespace Drabeno.LocalCore.CloudSync.Outbox;

/// <summary>Test için mock enjeksiyonu sağlanır.</summary>
public interface IOutboxWriter
{
    Task WriteAsync(
        IDbConnection conn, IDbTransaction tx, OutboxEnvelope envelope, CancellationToken ct);
}
