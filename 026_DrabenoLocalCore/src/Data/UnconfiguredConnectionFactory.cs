/*
 * Connection factory whose Create always throws InvalidOperationException carrying the reason
 * given at construction.
 */
using System.Data;

namespace Drabeno.LocalCore.Data;

public sealed class UnconfiguredConnectionFactory : IDbConnectionFactory
{
    private readonly string _reason;

    public UnconfiguredConnectionFactory(string reason) => _reason = reason;

    public IDbConnection Create() => throw new InvalidOperationException(_reason);
}
