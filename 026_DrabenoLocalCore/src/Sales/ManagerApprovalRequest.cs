namespace Drabeno.LocalCore.Sales;

/// <summary>Request to unlock Manager-gated screens after credentials match the login SETTINGS_USER row.</summary>
public sealed record ManagerApprovalRequest(string Username, string Password);
