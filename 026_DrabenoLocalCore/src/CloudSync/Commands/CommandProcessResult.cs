namespace Drabeno.LocalCore.CloudSync.Commands;

/// <summary>
/// <see cref="CommandProcessor.ProcessAsync"/> sonucu: yerel karar, daha önce işlenmiş mi (replay),
/// processed_commands'a kayıtlı mı ve ACK cloud tarafında kapandı mı.
/// </summary>
public sealed record CommandProcessResult(CommandOutcome Outcome, bool Replayed, bool Persisted, bool Acked);
