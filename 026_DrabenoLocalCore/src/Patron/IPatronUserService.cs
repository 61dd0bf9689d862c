namespace Drabeno.LocalCore.Patron;

/// <summary>Patron kullanıcıları: oluşturma, arama, giriş denemeleri ve parola/e-posta değişiklikleri.</summary>
public interface IPatronUserService
{
    Task<string> CreateAsync(string tenantId, string installationId, string email, string temporaryPassword, CancellationToken ct);
    Task<PatronUserRecord?> FindByEmailAsync(string tenantId, string email, CancellationToken ct);
    Task<PatronUserRecord?> FindByIdAsync(string tenantId, string patronUserId, CancellationToken ct);
    Task<PatronUserRecord?> FindFirstForTenantAsync(string tenantId, CancellationToken ct);
    Task RecordLoginSuccessAsync(string patronUserId, CancellationToken ct);
    Task<bool> RegisterFailedLoginAsync(string tenantId, string patronUserId, CancellationToken ct);
    Task ChangePasswordAsync(string patronUserId, string newPassword, CancellationToken ct);
    Task ResetPasswordAsync(string patronUserId, string newTemporaryPassword, CancellationToken ct);
    Task SetEmailAsync(string patronUserId, string newEmail, CancellationToken ct);
}
