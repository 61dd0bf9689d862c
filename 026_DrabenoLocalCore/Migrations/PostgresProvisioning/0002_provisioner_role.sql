-- Ana kasa PostgreSQL sunucusu: Windows SYSTEM hesabının SSPI ile eşlendiği provizyoner rolü
-- (PgSspiConfig.ProvisionerRole). Yoksa oluşturulur; varsa yetkileri aynı kalır.
DO $$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = 'drabeno_provisioner') THEN
        CREATE ROLE drabeno_provisioner LOGIN CREATEROLE CREATEDB;
    END IF;
END
$$;
