-- Satış ve teknik ayarlar: merkezi katalog için kiracı bazlı açma/kapama ve cihaz anahtarı
-- geçersiz kılması (boş sütun appsettings varsayılanına bırakır).

CREATE TABLE central_catalog_settings (
    id                     TEXT PRIMARY KEY,
    tenant_id              TEXT NOT NULL UNIQUE REFERENCES tenants (id),
    enabled_override       INTEGER,
    device_token_override  TEXT,
    updated_at             TIMESTAMPTZ NOT NULL,
    updated_by_user_id     TEXT
);

INSERT INTO schema_migrations (version, applied_at) VALUES ('0430_sales', CURRENT_TIMESTAMP);
