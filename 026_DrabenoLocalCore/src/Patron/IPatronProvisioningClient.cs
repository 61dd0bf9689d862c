namespace Drabeno.LocalCore.Patron;

/// <summary>Patron uzak erişiminin (tünel, ana makine adı) merkezde hazırlanması.</summary>
public interface IPatronProvisioningClient
{
    Task<PatronProvisioningOutcome> ProvisionAsync(PatronProvisioningClientRequest request, CancellationToken ct);
}
