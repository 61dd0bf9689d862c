namespace Drabeno.LocalCore.Security.Update;

/// <summary>
/// Şema-ileri kurtarma kararı: yapılacak eylem, durum kodu ve (Apply için) hedef sürüm
/// (bkz. <see cref="SchemaAheadRecoveryService.Decide"/>).
/// </summary>
public sealed record SchemaAheadRecoveryDecision(
    SchemaAheadRecoveryAction Action, string Code, string? TargetVersion);
