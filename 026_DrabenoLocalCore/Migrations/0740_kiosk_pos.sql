-- Kasa kısayolları ve hızlı ürün paneli (Pos/PosShortcut*, Pos/PosQuickProduct*): kısayollar ve
-- pin/ayar satırları kiracı + şube + terminal kapsamındadır; kısayol düzeni (SHARED/OWN)
-- pos_terminal_settings'te saklanır.

ALTER TABLE pos_terminal_settings ADD COLUMN shortcut_layout_mode TEXT;

CREATE TABLE pos_shortcuts (
    id           TEXT PRIMARY KEY,
    tenant_id    TEXT NOT NULL,
    branch_id    TEXT NOT NULL,
    terminal_id  TEXT NOT NULL,
    product_id   TEXT NOT NULL,
    category_id  TEXT,
    sort_order   BIGINT NOT NULL DEFAULT 0,
    color        TEXT,
    image_path   TEXT,
    is_active    INTEGER NOT NULL DEFAULT 1,
    created_at   TIMESTAMPTZ NOT NULL,
    updated_at   TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_pos_shortcuts_terminal ON pos_shortcuts (tenant_id, branch_id, terminal_id);

CREATE TABLE pos_quick_product_settings (
    tenant_id      TEXT NOT NULL,
    branch_id      TEXT NOT NULL,
    terminal_id    TEXT NOT NULL,
    enabled        INTEGER NOT NULL DEFAULT 0,
    lookback_days  BIGINT NOT NULL DEFAULT 30,
    item_limit     BIGINT NOT NULL DEFAULT 24,
    updated_at     TIMESTAMPTZ NOT NULL,
    PRIMARY KEY (tenant_id, branch_id, terminal_id)
);

CREATE TABLE pos_quick_product_pins (
    id           TEXT PRIMARY KEY,
    tenant_id    TEXT NOT NULL,
    branch_id    TEXT NOT NULL,
    terminal_id  TEXT NOT NULL,
    product_id   TEXT NOT NULL,
    state        TEXT NOT NULL,
    sort_order   BIGINT NOT NULL DEFAULT 0,
    created_at   TIMESTAMPTZ NOT NULL,
    updated_at   TIMESTAMPTZ NOT NULL,
    UNIQUE (tenant_id, branch_id, terminal_id, product_id)
);

-- Etiketli terazi (Scale/PriceLabel): ürünün teraziye gönderilip gönderilmediği ve darası.
ALTER TABLE products ADD COLUMN scale_enabled INTEGER NOT NULL DEFAULT 0;
ALTER TABLE products ADD COLUMN scale_tare_grams INTEGER NOT NULL DEFAULT 0;

INSERT INTO schema_migrations (version, applied_at) VALUES ('0740_kiosk_pos', CURRENT_TIMESTAMP);
