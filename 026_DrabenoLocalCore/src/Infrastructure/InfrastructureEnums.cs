namespace Drabeno.LocalCore.Infrastructure;

/// <summary>Başlangıç dizisinin fazları (<see cref="StartupState"/>).</summary>
public enum StartupPhase
{
    Starting,
    DatabaseCheck,
    WaitingForDatabase,
    Migrating,
    Recovering,
    Ready,
    Failed,
    Fatal,
    Stopping
}

/// <summary>Bakım modunun türü (<see cref="DegradedModeState"/>).</summary>
public enum DegradedKind
{
    General,
    SchemaAhead
}

/// <summary>Ana kasa veritabanı bağlantısının teşhisi (<see cref="DatabaseLinkMonitor"/>).</summary>
public enum DatabaseLinkVerdict
{
    Ok,
    LocalNetworkDown,
    GatewayUnreachable,
    HostUnreachable,
    DatabaseServiceDown
}

/// <summary>Tek bir TCP bağlantı denemesinin sonucu.</summary>
public enum TcpProbeResult
{
    Open,
    Refused,
    Unreachable
}

/// <summary>Bu kasanın PostgreSQL topolojisindeki rolü (<see cref="PgServerLocator"/>).</summary>
public enum PgServerRole
{
    NotPostgres,
    Server,
    Client
}

/// <summary><see cref="PgProvisioningPlanner"/> kararı.</summary>
public enum PgProvisioningScriptDecision
{
    Apply,
    UpToDate,
    NewerOnServer
}
