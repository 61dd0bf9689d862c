using Drabeno.LocalCore.Licensing;

namespace Drabeno.LocalCore.Security.Update;

/// <summary>Lisans sunucusu (Http sağlayıcı) yokken güncelleme sonuçlarını bildirmeden bırakır.</summary>
public sealed class NullUpdateOutcomeReporter : IUpdateOutcomeReporter
{
    public Task ReportUpdateOutcomeAsync(Guid commandId, string status, string? reasonCode, string? detail, CancellationToken ct)
        => Task.CompletedTask;
}
