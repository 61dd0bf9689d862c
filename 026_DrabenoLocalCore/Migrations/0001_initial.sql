-- Çekirdek şema: sürüm tablosu, kurulum kimliği, lisans durumu ve olayları, kiracı/şube/depo/
-- terminal, kullanıcı ve roller, vardiyalar, denetim kaydı, outbox. SQLite ve PostgreSQL'in
-- ikisinin de kabul ettiği DDL; bayraklar 0/1 INTEGER, zamanlar TIMESTAMPTZ, kimlikler ULID metni.

CREATE TABLE IF NOT EXISTS schema_migrations (
    version     TEXT PRIMARY KEY,
    applied_at  TIMESTAMPTZ NOT NULL
);

CREATE TABLE local_installation (
    id                       TEXT PRIMARY KEY,
    installation_id          TEXT NOT NULL UNIQUE,
    device_fingerprint_hash  TEXT NOT NULL UNIQUE,
    machine_name             TEXT NOT NULL,
    os_version               TEXT NOT NULL,
    application_version      TEXT NOT NULL,
    local_core_version       TEXT NOT NULL,
    database_provider        TEXT NOT NULL,
    first_started_at_utc     TIMESTAMPTZ NOT NULL,
    last_started_at_utc      TIMESTAMPTZ NOT NULL
);

CREATE TABLE local_license_state (
    id                                 TEXT PRIMARY KEY,
    installation_id                    TEXT NOT NULL UNIQUE,
    status                             TEXT NOT NULL,
    source                             TEXT NOT NULL,
    trial_started_at_utc               TIMESTAMPTZ,
    trial_ends_at_utc                  TIMESTAMPTZ,
    license_started_at_utc             TIMESTAMPTZ,
    license_ends_at_utc                TIMESTAMPTZ,
    grace_ends_at_utc                  TIMESTAMPTZ,
    is_perpetual                       INTEGER NOT NULL DEFAULT 0,
    license_document_json              TEXT,
    license_document_signature         TEXT,
    license_document_version           BIGINT NOT NULL DEFAULT 0,
    last_successful_validation_at_utc  TIMESTAMPTZ,
    last_provider_check_at_utc         TIMESTAMPTZ,
    last_known_server_time_utc         TIMESTAMPTZ,
    last_known_local_time_utc          TIMESTAMPTZ,
    created_at_utc                     TIMESTAMPTZ NOT NULL,
    updated_at_utc                     TIMESTAMPTZ NOT NULL,
    row_version                        BIGINT NOT NULL DEFAULT 1,
    offline_allowed_until_utc          TIMESTAMPTZ,
    highest_observed_utc               TIMESTAMPTZ,
    first_validation_completed         INTEGER NOT NULL DEFAULT 0,
    offline_restricted_after_utc       TIMESTAMPTZ
);

CREATE TABLE license_events (
    id               TEXT PRIMARY KEY,
    installation_id  TEXT NOT NULL,
    event_type       TEXT NOT NULL,
    old_status       TEXT,
    new_status       TEXT,
    reason_code      TEXT,
    description      TEXT,
    metadata_json    TEXT,
    created_by       TEXT,
    created_at_utc   TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_license_events_installation ON license_events (installation_id, created_at_utc);

CREATE TABLE license_notification_history (
    id                   TEXT PRIMARY KEY,
    installation_id      TEXT NOT NULL,
    notification_key     TEXT NOT NULL,
    license_status       TEXT NOT NULL,
    remaining_days       INTEGER,
    first_shown_at_utc   TIMESTAMPTZ NOT NULL,
    last_shown_at_utc    TIMESTAMPTZ NOT NULL,
    show_count           INTEGER NOT NULL,
    dismissed_until_utc  TIMESTAMPTZ,
    acknowledged_at_utc  TIMESTAMPTZ,
    created_at_utc       TIMESTAMPTZ NOT NULL,
    updated_at_utc       TIMESTAMPTZ NOT NULL,
    UNIQUE (installation_id, notification_key)
);

CREATE TABLE service_unlock_audit (
    id                     TEXT PRIMARY KEY,
    installation_id        TEXT NOT NULL,
    token_id               TEXT NOT NULL UNIQUE,
    requested_permission   TEXT NOT NULL,
    technician_identifier  TEXT NOT NULL,
    reason                 TEXT NOT NULL,
    backup_file_hash       TEXT,
    result                 TEXT NOT NULL,
    metadata_json          TEXT,
    created_at_utc         TIMESTAMPTZ NOT NULL
);

CREATE TABLE tenants (
    id                          TEXT PRIMARY KEY,
    name                        TEXT NOT NULL,
    tax_number                  TEXT,
    telefon                     TEXT,
    eposta                      TEXT,
    il                          TEXT,
    industry_type               TEXT,
    industry_configured_at      TIMESTAMPTZ,
    capability_profile          TEXT,
    capability_addons           TEXT,
    has_barcode_scale           INTEGER,
    has_greengrocer_department  INTEGER,
    restaurant_table_count      INTEGER,
    row_version                 BIGINT NOT NULL DEFAULT 1,
    created_at                  TIMESTAMPTZ NOT NULL,
    updated_at                  TIMESTAMPTZ NOT NULL,
    deleted_at                  TIMESTAMPTZ,
    vergi_kimlik_turu           TEXT NOT NULL DEFAULT 'VKN',
    vergi_dairesi               TEXT,
    adres                       TEXT,
    ilce                        TEXT,
    logo_path                   TEXT
);

CREATE TABLE branches (
    id                  TEXT PRIMARY KEY,
    tenant_id           TEXT NOT NULL REFERENCES tenants (id),
    code                TEXT NOT NULL,
    name                TEXT NOT NULL,
    timezone            TEXT,
    negative_stock_mode TEXT NOT NULL DEFAULT 'ALLOW',
    is_active           INTEGER NOT NULL DEFAULT 1,
    row_version         BIGINT NOT NULL DEFAULT 1,
    created_at          TIMESTAMPTZ NOT NULL,
    updated_at          TIMESTAMPTZ NOT NULL,
    deleted_at          TIMESTAMPTZ,
    address             TEXT,
    phone               TEXT
);

CREATE TABLE warehouses (
    id          TEXT PRIMARY KEY,
    tenant_id   TEXT NOT NULL REFERENCES tenants (id),
    branch_id   TEXT NOT NULL REFERENCES branches (id),
    code        TEXT NOT NULL,
    name        TEXT NOT NULL,
    is_default  INTEGER NOT NULL DEFAULT 0,
    is_active   INTEGER NOT NULL DEFAULT 1,
    warehouse_type TEXT NOT NULL DEFAULT 'MAIN',
    address     TEXT,
    sort_order  INTEGER NOT NULL DEFAULT 0,
    row_version BIGINT NOT NULL DEFAULT 1,
    created_at  TIMESTAMPTZ NOT NULL,
    updated_at  TIMESTAMPTZ NOT NULL,
    deleted_at  TIMESTAMPTZ
);

CREATE TABLE terminals (
    id                   TEXT PRIMARY KEY,
    tenant_id            TEXT NOT NULL REFERENCES tenants (id),
    branch_id            TEXT NOT NULL REFERENCES branches (id),
    code                 TEXT NOT NULL,
    name                 TEXT NOT NULL,
    terminal_kind        TEXT NOT NULL DEFAULT 'POS',
    machine_fingerprint  TEXT,
    activated_at         TIMESTAMPTZ,
    is_active            INTEGER NOT NULL DEFAULT 1,
    is_primary           INTEGER NOT NULL DEFAULT 0,
    fiscal_shared        INTEGER NOT NULL DEFAULT 0,
    warehouse_id         TEXT REFERENCES warehouses (id),
    row_version          BIGINT NOT NULL DEFAULT 1,
    created_at           TIMESTAMPTZ NOT NULL,
    updated_at           TIMESTAMPTZ NOT NULL,
    deleted_at           TIMESTAMPTZ
);

CREATE TABLE roles (
    id          TEXT PRIMARY KEY,
    tenant_id   TEXT NOT NULL REFERENCES tenants (id),
    code        TEXT NOT NULL,
    name        TEXT NOT NULL,
    is_system   INTEGER NOT NULL DEFAULT 0,
    row_version BIGINT NOT NULL DEFAULT 1,
    created_at  TIMESTAMPTZ NOT NULL,
    updated_at  TIMESTAMPTZ NOT NULL,
    deleted_at  TIMESTAMPTZ
);

CREATE TABLE role_permissions (
    role_id     TEXT NOT NULL REFERENCES roles (id),
    permission  TEXT NOT NULL,
    PRIMARY KEY (role_id, permission)
);

CREATE TABLE users (
    id                  TEXT PRIMARY KEY,
    tenant_id           TEXT NOT NULL REFERENCES tenants (id),
    username            TEXT NOT NULL,
    full_name           TEXT NOT NULL,
    password_hash       TEXT,
    is_active           INTEGER NOT NULL DEFAULT 1,
    failed_login_count  INTEGER NOT NULL DEFAULT 0,
    locked_until        TIMESTAMPTZ,
    ui_locale           TEXT,
    row_version         BIGINT NOT NULL DEFAULT 1,
    created_at          TIMESTAMPTZ NOT NULL,
    updated_at          TIMESTAMPTZ NOT NULL,
    deleted_at          TIMESTAMPTZ
);

CREATE TABLE user_roles (
    user_id    TEXT NOT NULL REFERENCES users (id),
    role_id    TEXT NOT NULL REFERENCES roles (id),
    branch_id  TEXT REFERENCES branches (id)
);
CREATE INDEX ix_user_roles_user ON user_roles (user_id);

CREATE TABLE shifts (
    id             TEXT PRIMARY KEY,
    tenant_id      TEXT NOT NULL,
    branch_id      TEXT NOT NULL,
    terminal_id    TEXT NOT NULL,
    user_id        TEXT NOT NULL,
    status         TEXT NOT NULL,
    opening_cash   BIGINT NOT NULL DEFAULT 0,
    expected_cash  BIGINT,
    counted_cash   BIGINT,
    difference     BIGINT,
    kasa_hesap_id  TEXT,
    opened_at      TIMESTAMPTZ NOT NULL,
    closed_at      TIMESTAMPTZ,
    row_version    BIGINT NOT NULL DEFAULT 1
);
CREATE UNIQUE INDEX idx_shifts_one_open_per_terminal ON shifts (tenant_id, terminal_id) WHERE status = 'Open';

CREATE TABLE audit_logs (
    id              TEXT PRIMARY KEY,
    tenant_id       TEXT,
    branch_id       TEXT,
    terminal_id     TEXT,
    user_id         TEXT,
    action          TEXT NOT NULL,
    entity_type     TEXT,
    entity_id       TEXT,
    old_value       JSONB,
    new_value       JSONB,
    correlation_id  TEXT,
    ip_address      INET,
    created_at      TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_audit_logs_tenant_created ON audit_logs (tenant_id, created_at);

CREATE TABLE outbox_events (
    id                 TEXT PRIMARY KEY,
    seq                BIGSERIAL,
    tenant_id          TEXT,
    branch_id          TEXT,
    terminal_id        TEXT,
    aggregate_type     TEXT NOT NULL,
    aggregate_id       TEXT NOT NULL,
    event_type         TEXT NOT NULL,
    schema_version     INTEGER NOT NULL,
    aggregate_version  BIGINT,
    payload_json       TEXT NOT NULL,
    status             TEXT NOT NULL,
    attempt_count      INTEGER NOT NULL DEFAULT 0,
    occurred_at        TIMESTAMPTZ NOT NULL,
    created_at         TIMESTAMPTZ NOT NULL,
    correlation_id     TEXT,
    causation_id       TEXT
);
CREATE INDEX ix_outbox_events_status ON outbox_events (status, seq);

CREATE TABLE outbox_seq_floor (
    seq_floor  BIGINT NOT NULL
);

-- İlk kurulumun (OfflineLicenseActivationService) kiracıya yazdığı başlangıç kayıtları: ödeme
-- yöntemleri, iptal/ikram sebepleri, ödenmez kişiler, fire sebepleri; muhtelif ürünün barkod ve
-- varyant okumaları; girişte bakılan istemci cihaz eşleşmeleri.
CREATE TABLE odeme_yontemleri (
    id               TEXT PRIMARY KEY,
    tenant_id        TEXT NOT NULL REFERENCES tenants (id),
    kod              TEXT NOT NULL,
    ad               TEXT NOT NULL,
    sistem_tanimli   INTEGER NOT NULL DEFAULT 0,
    davranis_sinifi  TEXT NOT NULL,
    aktif            INTEGER NOT NULL DEFAULT 1,
    sira             INTEGER NOT NULL DEFAULT 0,
    pos_visible      INTEGER NOT NULL DEFAULT 1,
    iade_visible     INTEGER NOT NULL DEFAULT 1,
    gider_visible    INTEGER NOT NULL DEFAULT 0,
    cari_visible     INTEGER NOT NULL DEFAULT 0,
    row_version      BIGINT NOT NULL DEFAULT 1,
    created_at       TIMESTAMPTZ NOT NULL,
    updated_at       TIMESTAMPTZ NOT NULL
);

CREATE TABLE restaurant_cancel_reasons (
    id          TEXT PRIMARY KEY,
    tenant_id   TEXT NOT NULL REFERENCES tenants (id),
    label       TEXT NOT NULL,
    sort_order  INTEGER NOT NULL DEFAULT 0,
    is_active   INTEGER NOT NULL DEFAULT 1,
    created_at  TIMESTAMPTZ NOT NULL,
    updated_at  TIMESTAMPTZ NOT NULL
);

CREATE TABLE restaurant_ikram_reasons (
    id          TEXT PRIMARY KEY,
    tenant_id   TEXT NOT NULL REFERENCES tenants (id),
    label       TEXT NOT NULL,
    sort_order  INTEGER NOT NULL DEFAULT 0,
    is_active   INTEGER NOT NULL DEFAULT 1,
    created_at  TIMESTAMPTZ NOT NULL,
    updated_at  TIMESTAMPTZ NOT NULL
);

CREATE TABLE odenmez_kisiler (
    id          TEXT PRIMARY KEY,
    tenant_id   TEXT NOT NULL REFERENCES tenants (id),
    ad          TEXT NOT NULL,
    tur         TEXT NOT NULL,
    aktif       INTEGER NOT NULL DEFAULT 1,
    sira        INTEGER NOT NULL DEFAULT 0,
    created_at  TIMESTAMPTZ NOT NULL,
    updated_at  TIMESTAMPTZ NOT NULL
);

CREATE TABLE stock_waste_reasons (
    id           TEXT PRIMARY KEY,
    tenant_id    TEXT NOT NULL REFERENCES tenants (id),
    code         TEXT NOT NULL,
    label        TEXT NOT NULL,
    sort_order   INTEGER NOT NULL DEFAULT 0,
    is_active    INTEGER NOT NULL DEFAULT 1,
    is_system    INTEGER NOT NULL DEFAULT 0,
    row_version  BIGINT NOT NULL DEFAULT 1,
    created_at   TIMESTAMPTZ NOT NULL,
    updated_at   TIMESTAMPTZ NOT NULL,
    deleted_at   TIMESTAMPTZ,
    UNIQUE (tenant_id, code)
);

CREATE TABLE product_barcodes (
    id          TEXT PRIMARY KEY,
    tenant_id   TEXT NOT NULL,
    product_id  TEXT NOT NULL,
    variant_id  TEXT,
    barcode     TEXT NOT NULL,
    is_primary  INTEGER NOT NULL DEFAULT 0,
    pack_size   INTEGER NOT NULL DEFAULT 1,
    created_at  TIMESTAMPTZ NOT NULL,
    deleted_at  TIMESTAMPTZ
);
CREATE INDEX ix_product_barcodes_product ON product_barcodes (tenant_id, product_id);

CREATE TABLE product_variants (
    id              TEXT PRIMARY KEY,
    tenant_id       TEXT NOT NULL,
    product_id      TEXT NOT NULL,
    color           TEXT NOT NULL,
    size            TEXT NOT NULL,
    variant_sku     TEXT,
    sale_price      BIGINT,
    purchase_price  BIGINT,
    is_active       INTEGER NOT NULL DEFAULT 1,
    deleted_at      TIMESTAMPTZ
);
CREATE INDEX ix_product_variants_product ON product_variants (tenant_id, product_id);

CREATE TABLE client_devices (
    id                 TEXT PRIMARY KEY,
    tenant_id          TEXT NOT NULL,
    branch_id          TEXT NOT NULL,
    terminal_id        TEXT NOT NULL REFERENCES terminals (id),
    name               TEXT NOT NULL,
    secret_hash        TEXT NOT NULL,
    status             TEXT NOT NULL,
    machine_name       TEXT,
    agent_version      TEXT,
    last_ip            TEXT,
    last_seen_at       TIMESTAMPTZ,
    paired_by_user_id  TEXT,
    revoked_at         TIMESTAMPTZ,
    row_version        BIGINT NOT NULL DEFAULT 1,
    created_at         TIMESTAMPTZ NOT NULL,
    updated_at         TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_client_devices_terminal ON client_devices (terminal_id, status);

-- Kasa ayarları: girişte vardiya açılıp açılmayacağı (shift_enabled; satır yoksa açılır).
CREATE TABLE pos_terminal_settings (
    id             TEXT PRIMARY KEY,
    tenant_id      TEXT NOT NULL,
    branch_id      TEXT NOT NULL,
    terminal_id    TEXT NOT NULL,
    shift_enabled  INTEGER NOT NULL DEFAULT 1,
    created_at     TIMESTAMPTZ NOT NULL,
    updated_at     TIMESTAMPTZ NOT NULL,
    UNIQUE (tenant_id, branch_id, terminal_id)
);

INSERT INTO schema_migrations (version, applied_at) VALUES ('0001_initial', CURRENT_TIMESTAMP);
