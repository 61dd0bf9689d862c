-- Katalog: ürün, kategori ve barkod alanları; fiyat geçmişi (şube fiyatı ve stok tabloları 0440'ta)
-- (CatalogEndpointRouteBuilderExtensions).

ALTER TABLE products ADD COLUMN scale_plu TEXT;
ALTER TABLE products ADD COLUMN expiry_date TEXT;
ALTER TABLE products ADD COLUMN stock_code TEXT;
ALTER TABLE products ADD COLUMN is_domestic INTEGER NOT NULL DEFAULT 0;
ALTER TABLE products ADD COLUMN product_role TEXT NOT NULL DEFAULT 'SALE';
ALTER TABLE products ADD COLUMN image_path TEXT;

ALTER TABLE categories ADD COLUMN parent_id TEXT;
ALTER TABLE categories ADD COLUMN name_normalized TEXT;
ALTER TABLE categories ADD COLUMN color TEXT;
ALTER TABLE categories ADD COLUMN is_active INTEGER NOT NULL DEFAULT 1;
ALTER TABLE categories ADD COLUMN row_version BIGINT NOT NULL DEFAULT 1;
ALTER TABLE categories ADD COLUMN created_at TIMESTAMPTZ;
ALTER TABLE categories ADD COLUMN updated_at TIMESTAMPTZ;

ALTER TABLE product_barcodes ADD COLUMN origin TEXT NOT NULL DEFAULT 'TYPED';
ALTER TABLE product_barcodes ADD COLUMN row_version BIGINT NOT NULL DEFAULT 1;
ALTER TABLE product_barcodes ADD COLUMN updated_at TIMESTAMPTZ;

ALTER TABLE product_variants ADD COLUMN row_version BIGINT NOT NULL DEFAULT 1;
ALTER TABLE product_variants ADD COLUMN updated_at TIMESTAMPTZ;

CREATE TABLE product_price_history (
    id                  TEXT PRIMARY KEY,
    tenant_id           TEXT NOT NULL,
    branch_id           TEXT,
    product_id          TEXT NOT NULL,
    variant_id          TEXT,
    price_kind          TEXT NOT NULL,
    old_price           BIGINT,
    new_price           BIGINT NOT NULL,
    effective_at        TIMESTAMPTZ NOT NULL,
    changed_by_user_id  TEXT,
    source              TEXT,
    command_id          TEXT,
    created_at          TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_product_price_history_product ON product_price_history (tenant_id, product_id);

CREATE TABLE IF NOT EXISTS tenant_sequences (
    tenant_id     TEXT NOT NULL,
    sequence_key  TEXT NOT NULL,
    last_value    BIGINT NOT NULL DEFAULT 0,
    updated_at    TIMESTAMPTZ NOT NULL,
    PRIMARY KEY (tenant_id, sequence_key)
);

-- Ürün olayı QR menüyü yeniden yayına işaretler (QrMenuPublishRequests).
CREATE TABLE IF NOT EXISTS restaurant_qr_configs (
    id          TEXT PRIMARY KEY,
    tenant_id   TEXT NOT NULL,
    branch_id   TEXT NOT NULL,
    menu_id     TEXT,
    updated_at  TIMESTAMPTZ,
    deleted_at  TIMESTAMPTZ
);

-- Zamanlar metin damga olarak yazılır (QrMenuPublishRequests.Stamp).
CREATE TABLE IF NOT EXISTS restaurant_qr_settings (
    branch_id             TEXT PRIMARY KEY,
    publish_requested_at  TEXT,
    updated_at            TEXT
);

-- Fiyat değişikliği terazi senkron kuyruğuna iş yazar (ScaleSyncEnqueuer, ScaleSyncHooks).
CREATE TABLE IF NOT EXISTS scale_devices (
    id                          TEXT PRIMARY KEY,
    tenant_id                   TEXT NOT NULL,
    branch_id                   TEXT NOT NULL,
    name                        TEXT NOT NULL,
    vendor                      TEXT,
    model                       TEXT,
    device_code                 TEXT,
    scale_group                 TEXT,
    ip_address                  TEXT,
    port                        INTEGER,
    enabled                     INTEGER NOT NULL DEFAULT 1,
    auto_sync_enabled           INTEGER NOT NULL DEFAULT 0,
    auto_sync_interval_minutes  INTEGER,
    rongta_installation_path    TEXT,
    rongta_data_path            TEXT,
    text_encoding               TEXT,
    agent_base_url              TEXT,
    last_sync_status            TEXT,
    last_successful_sync_at     TIMESTAMPTZ,
    last_error_masked           TEXT,
    row_version                 BIGINT NOT NULL DEFAULT 1,
    created_at                  TIMESTAMPTZ NOT NULL,
    updated_at                  TIMESTAMPTZ NOT NULL,
    deleted_at                  TIMESTAMPTZ
);

CREATE TABLE IF NOT EXISTS product_scale_assignments (
    id          TEXT PRIMARY KEY,
    tenant_id   TEXT NOT NULL,
    product_id  TEXT NOT NULL,
    scale_id    TEXT NOT NULL,
    plu         TEXT NOT NULL,
    enabled     INTEGER NOT NULL DEFAULT 1,
    created_at  TIMESTAMPTZ NOT NULL,
    updated_at  TIMESTAMPTZ NOT NULL,
    deleted_at  TIMESTAMPTZ
);

CREATE TABLE IF NOT EXISTS scale_sync_jobs (
    id                 TEXT PRIMARY KEY,
    tenant_id          TEXT NOT NULL,
    branch_id          TEXT NOT NULL,
    scale_id           TEXT NOT NULL,
    product_id         TEXT,
    operation          TEXT NOT NULL,
    plu                TEXT,
    payload_hash       TEXT,
    status             TEXT NOT NULL,
    attempts           INTEGER NOT NULL DEFAULT 0,
    max_attempts       INTEGER NOT NULL DEFAULT 5,
    next_attempt_at    TIMESTAMPTZ,
    idempotency_key    TEXT,
    result_state       TEXT,
    last_error_code    TEXT,
    last_error_masked  TEXT,
    created_by         TEXT,
    started_at         TIMESTAMPTZ,
    completed_at       TIMESTAMPTZ,
    row_version        BIGINT NOT NULL DEFAULT 1,
    created_at         TIMESTAMPTZ NOT NULL
);

INSERT INTO schema_migrations (version, applied_at) VALUES ('0620_catalog', CURRENT_TIMESTAMP);
