-- Katalog: ürün, kategori ve barkod alanları; şube fiyatı, fiyat geçmişi, stok hareketi ve stok
-- anlık görüntüsü tabloları (CatalogEndpointRouteBuilderExtensions).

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

CREATE TABLE branch_prices (
    id          TEXT PRIMARY KEY,
    tenant_id   TEXT NOT NULL,
    branch_id   TEXT NOT NULL,
    product_id  TEXT NOT NULL,
    sale_price  BIGINT NOT NULL,
    row_version BIGINT NOT NULL DEFAULT 1,
    updated_at  TIMESTAMPTZ NOT NULL,
    deleted_at  TIMESTAMPTZ,
    UNIQUE (branch_id, product_id)
);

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

CREATE TABLE stock_movements (
    id             TEXT PRIMARY KEY,
    tenant_id      TEXT NOT NULL,
    branch_id      TEXT NOT NULL,
    warehouse_id   TEXT NOT NULL,
    product_id     TEXT NOT NULL,
    variant_id     TEXT NOT NULL DEFAULT '',
    movement_type  TEXT NOT NULL,
    quantity       BIGINT NOT NULL,
    unit           TEXT,
    unit_cost      BIGINT,
    total_cost     BIGINT,
    user_id        TEXT,
    terminal_id    TEXT,
    note           TEXT,
    reason_code    TEXT,
    occurred_at    TIMESTAMPTZ NOT NULL,
    created_at     TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_stock_movements_warehouse ON stock_movements (tenant_id, branch_id, warehouse_id, occurred_at);

CREATE TABLE stock_snapshots (
    tenant_id         TEXT NOT NULL,
    branch_id         TEXT NOT NULL,
    warehouse_id      TEXT NOT NULL,
    product_id        TEXT NOT NULL,
    variant_id        TEXT NOT NULL DEFAULT '',
    quantity          BIGINT NOT NULL DEFAULT 0,
    last_movement_id  TEXT,
    updated_at        TIMESTAMPTZ NOT NULL,
    PRIMARY KEY (tenant_id, branch_id, warehouse_id, product_id, variant_id)
);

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

CREATE TABLE IF NOT EXISTS restaurant_qr_settings (
    branch_id             TEXT PRIMARY KEY,
    publish_requested_at  TIMESTAMPTZ,
    updated_at            TIMESTAMPTZ
);

INSERT INTO schema_migrations (version, applied_at) VALUES ('0620_catalog', CURRENT_TIMESTAMP);
