-- e-Belge gönderimi (eConnect): ayarlardaki önekler, sağlayıcı adresi, firma ve son giriş
-- (EInvoiceSettingsStore), seri hizalama/devralma/çakışma bilgisi (EInvoiceSeries).
ALTER TABLE einvoice_settings ADD COLUMN prefix_earsiv TEXT;
ALTER TABLE einvoice_settings ADD COLUMN prefix_efatura TEXT;
ALTER TABLE einvoice_settings ADD COLUMN base_url TEXT;
ALTER TABLE einvoice_settings ADD COLUMN provider TEXT;
ALTER TABLE einvoice_settings ADD COLUMN firm_vkn TEXT;
ALTER TABLE einvoice_settings ADD COLUMN firm_title TEXT;
ALTER TABLE einvoice_settings ADD COLUMN firm_tax_office TEXT;
ALTER TABLE einvoice_settings ADD COLUMN last_error TEXT;
ALTER TABLE einvoice_settings ADD COLUMN last_login_at TIMESTAMPTZ;

ALTER TABLE einvoice_series ADD COLUMN synced_at TIMESTAMPTZ;
ALTER TABLE einvoice_series ADD COLUMN adopted_at TIMESTAMPTZ;
ALTER TABLE einvoice_series ADD COLUMN conflict_vendor_last BIGINT;

-- Mükellef sorgusu önbelleği (EInvoiceGibLookup): vergi no başına son GİB sonucu, 24 saat taze.
CREATE TABLE IF NOT EXISTS einvoice_gib_user_cache (
    tenant_id     TEXT NOT NULL,
    tax_number    TEXT NOT NULL,
    is_efatura    INTEGER NOT NULL,
    aliases_json  TEXT,
    checked_at    TIMESTAMPTZ NOT NULL,
    PRIMARY KEY (tenant_id, tax_number)
);

INSERT INTO schema_migrations (version, applied_at) VALUES ('0890_einvoice_sending', CURRENT_TIMESTAMP);
