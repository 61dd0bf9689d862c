namespace Drabeno.LocalCore.Licensing;

/// <summary>Lisans durumu; yerel durum satırında büyük harfle saklanır.</summary>
public enum LicenseStatus
{
    Trial,
    Active,
    Warning,
    Grace,
    Restricted,
    Suspended,
    Revoked
}

/// <summary>Lisansa bağlı işlemler (<see cref="LicenseEvaluation.Has"/>).</summary>
public enum LicensePermission
{
    StartSale,
    CreateReturn,
    ModifyProducts,
    ModifyStock,
    ModifyPrices,
    ViewReports,
    ExportData,
    CreateUserBackup,
    UsePatronApp,
    ManageUsers,
    AccessSettings,
    RefreshLicense,
    PhysicalServiceBackup
}

public enum ProvisioningGrantOutcome
{
    Granted,
    Issued,
    Unavailable,
    Denied
}
