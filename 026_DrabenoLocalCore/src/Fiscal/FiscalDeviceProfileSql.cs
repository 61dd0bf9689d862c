/*
 * Builds the SELECT statement that reads fiscal device profiles, aliasing each snake_case column
 * to a quoted PascalCase name so rows can map onto matching properties. The given dialect decides
 * how the three timestamp columns are rendered as text. The statement has no WHERE or ORDER BY
 * clause, so on its own it returns every row in unspecified order.
 */
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Fiscal;

public static class FiscalDeviceProfileSql
{
    public static string SelectSql(SqlDialect dialect)
    {
        // Quoting each alias keeps its exact casing, and the dialect's TimestampAsText turns each
        // timestamp column into text for that database.
        return $@"SELECT id AS ""Id"", tenant_id AS ""TenantId"", branch_id AS ""BranchId"", terminal_id AS ""TerminalId"", name AS ""Name"",
       provider AS ""Provider"", connection_type AS ""ConnectionType"", enabled AS ""Enabled"",
       is_default AS ""IsDefault"", host AS ""Host"", port AS ""Port"", serial_number AS ""SerialNumber"",
       software_id AS ""SoftwareId"", hardware_id AS ""HardwareId"", api_key_encrypted AS ""ApiKeyEncrypted"",
       certificate_fingerprint AS ""CertificateFingerprint"", timeout_seconds AS ""TimeoutSeconds"",
       customer_copy_enabled AS ""CustomerCopyEnabled"", external_card_as_cash AS ""ExternalCardAsCash"",
       last_health_status AS ""LastHealthStatus"",
       {dialect.TimestampAsText("last_health_check_at")} AS ""LastHealthCheckAt"", last_error_masked AS ""LastErrorMasked"",
       {dialect.TimestampAsText("created_at")} AS ""CreatedAt"", {dialect.TimestampAsText("updated_at")} AS ""UpdatedAt"", row_version AS ""RowVersion"",
       channel AS ""Channel""
  FROM fiscal_device_profiles";
    }
}
