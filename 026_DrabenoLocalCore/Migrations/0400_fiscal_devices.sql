-- Mali cihazlar: cihaz profilleri (sağlayıcı anahtarı, bağlantı, şifreli API anahtarı, sağlık durumu),
-- kiracı başına mali entegrasyon ayarları ve profil değişikliklerinin yazıldığı uyum olay zinciri.
-- Bayraklar 0/1 INTEGER, zamanlar TIMESTAMPTZ, kimlikler ULID metni.

CREATE TABLE fiscal_device_profiles (
    id                       TEXT PRIMARY KEY,
    tenant_id                TEXT NOT NULL REFERENCES tenants (id),
    branch_id                TEXT REFERENCES branches (id),
    terminal_id              TEXT REFERENCES terminals (id),
    name                     TEXT NOT NULL,
    provider                 TEXT NOT NULL,
    connection_type          TEXT NOT NULL,
    channel                  TEXT,
    enabled                  INTEGER NOT NULL DEFAULT 1,
    is_default               INTEGER NOT NULL DEFAULT 0,
    host                     TEXT,
    port                     INTEGER,
    serial_number            TEXT,
    software_id              TEXT,
    hardware_id              TEXT,
    api_key_encrypted        TEXT,
    certificate_fingerprint  TEXT,
    timeout_seconds          INTEGER NOT NULL DEFAULT 15,
    customer_copy_enabled    INTEGER NOT NULL DEFAULT 0,
    external_card_as_cash    INTEGER NOT NULL DEFAULT 0,
    last_health_status       TEXT,
    last_health_check_at     TIMESTAMPTZ,
    last_error_masked        TEXT,
    row_version              BIGINT NOT NULL DEFAULT 1,
    created_at               TIMESTAMPTZ NOT NULL,
    updated_at               TIMESTAMPTZ NOT NULL,
    deleted_at               TIMESTAMPTZ
);
CREATE INDEX ix_fiscal_device_profiles_tenant ON fiscal_device_profiles (tenant_id, branch_id, terminal_id);
-- Aynı IP:port iki canlı profilde olamaz (profil uçları bu çakışmayı doğrulama hatası olarak döner).
CREATE UNIQUE INDEX ux_fiscal_device_profiles_endpoint ON fiscal_device_profiles (tenant_id, host, port)
    WHERE deleted_at IS NULL AND host IS NOT NULL;

CREATE TABLE fiscal_integration_settings (
    id                           TEXT PRIMARY KEY,
    tenant_id                    TEXT NOT NULL UNIQUE REFERENCES tenants (id),
    enabled_override             INTEGER,
    integration_intent           TEXT,
    allow_shared_device          INTEGER NOT NULL DEFAULT 0,
    force_shared_device          INTEGER NOT NULL DEFAULT 0,
    credit_fiscal_on_collection  INTEGER NOT NULL DEFAULT 0,
    defer_sale_until_fiscal      INTEGER NOT NULL DEFAULT 0,
    single_card_pre_add          INTEGER NOT NULL DEFAULT 0,
    single_owner_attempt         INTEGER NOT NULL DEFAULT 0,
    okc_disi_odeme_enabled       INTEGER NOT NULL DEFAULT 0,
    updated_at                   TIMESTAMPTZ NOT NULL,
    updated_by_user_id           TEXT
);

CREATE TABLE fiscal_compliance_events (
    id                    TEXT PRIMARY KEY,
    tenant_id             TEXT NOT NULL,
    branch_id             TEXT NOT NULL,
    terminal_id           TEXT NOT NULL,
    seq                   BIGINT NOT NULL,
    event_type            TEXT NOT NULL,
    user_id               TEXT,
    app_run_id            TEXT,
    core_run_id           TEXT,
    technical_state       TEXT,
    obligation_state      TEXT,
    declaration_state     TEXT,
    compliance_view       TEXT,
    policy_version        BIGINT,
    app_version           TEXT,
    occurred_at           TIMESTAMPTZ NOT NULL,
    local_offset_minutes  BIGINT NOT NULL DEFAULT 0,
    dedupe_key            TEXT,
    body                  TEXT NOT NULL,
    prev_hash             TEXT NOT NULL,
    integrity_hash        TEXT NOT NULL,
    sync_status           TEXT NOT NULL DEFAULT 'Pending',
    server_receipt        TEXT,
    synced_at             TIMESTAMPTZ
);
CREATE UNIQUE INDEX ux_fiscal_compliance_events_seq ON fiscal_compliance_events (terminal_id, seq);
CREATE UNIQUE INDEX ux_fiscal_compliance_events_dedupe ON fiscal_compliance_events (terminal_id, dedupe_key)
    WHERE dedupe_key IS NOT NULL;

INSERT INTO schema_migrations (version, applied_at) VALUES ('0400_fiscal_devices', CURRENT_TIMESTAMP);
