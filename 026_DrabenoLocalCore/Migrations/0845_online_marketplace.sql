-- Online pazaryeri siparişleri: sipariş kalemleri ve seçenekleri, ürün/seçenek eşlemeleri, eşlenmemiş ürün
-- ayarları, gelen/giden kuyruklar, olay ve denetim kayıtları, hakediş mutabakatı; siparişin eksik durum
-- alanları. Eski restoran aggregator uçları: sağlayıcı ayarı, ürün eşlemesi ve gelen siparişler.
-- Tutarlar kuruş (minor) BIGINT, miktarlar ×1000 BIGINT.

ALTER TABLE online_marketplace_orders ADD COLUMN prep_minutes BIGINT;
ALTER TABLE online_marketplace_orders ADD COLUMN preparing_at TIMESTAMPTZ;
ALTER TABLE online_marketplace_orders ADD COLUMN ready_at TIMESTAMPTZ;
ALTER TABLE online_marketplace_orders ADD COLUMN rejected_at TIMESTAMPTZ;
ALTER TABLE online_marketplace_orders ADD COLUMN reject_reason TEXT;
ALTER TABLE online_marketplace_orders ADD COLUMN platform_total_warning TEXT;
ALTER TABLE online_marketplace_orders ADD COLUMN items_change_status TEXT;
ALTER TABLE online_marketplace_orders ADD COLUMN items_change_note TEXT;
ALTER TABLE online_marketplace_orders ADD COLUMN items_change_at TIMESTAMPTZ;

CREATE TABLE online_marketplace_order_items (
    id                 TEXT PRIMARY KEY,
    tenant_id          TEXT NOT NULL,
    order_id           TEXT NOT NULL,
    line_no            BIGINT NOT NULL,
    provider_item_id   TEXT,
    provider_line_id   TEXT,
    provider_sku       TEXT,
    provider_name      TEXT NOT NULL,
    mapped_product_id  TEXT,
    quantity           BIGINT NOT NULL,
    unit_price_minor   BIGINT NOT NULL DEFAULT 0,
    total_price_minor  BIGINT NOT NULL DEFAULT 0,
    vat_rate_bp        BIGINT,
    customer_note      TEXT,
    created_at         TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_online_marketplace_order_items_order ON online_marketplace_order_items (order_id, line_no);

CREATE TABLE online_marketplace_order_modifiers (
    id                    TEXT PRIMARY KEY,
    tenant_id             TEXT NOT NULL,
    order_item_id         TEXT NOT NULL REFERENCES online_marketplace_order_items (id),
    provider_modifier_id  TEXT,
    provider_name         TEXT NOT NULL,
    quantity              BIGINT NOT NULL,
    unit_price_minor      BIGINT NOT NULL DEFAULT 0,
    created_at            TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_online_marketplace_order_modifiers_item ON online_marketplace_order_modifiers (order_item_id);

-- Platform ürün/seçenek kimliğinden POS ürününe/seçeneğine eşleme (platform kimliği başına bir satır).
CREATE TABLE online_marketplace_product_mappings (
    id                TEXT PRIMARY KEY,
    tenant_id         TEXT NOT NULL,
    provider_code     TEXT NOT NULL,
    provider_item_id  TEXT NOT NULL,
    product_id        TEXT NOT NULL,
    confidence        TEXT,
    created_at        TIMESTAMPTZ NOT NULL,
    updated_at        TIMESTAMPTZ NOT NULL,
    UNIQUE (tenant_id, provider_code, provider_item_id)
);

CREATE TABLE online_marketplace_modifier_mappings (
    id                    TEXT PRIMARY KEY,
    tenant_id             TEXT NOT NULL,
    provider_code         TEXT NOT NULL,
    provider_modifier_id  TEXT NOT NULL,
    modifier_option_id    TEXT NOT NULL,
    created_at            TIMESTAMPTZ NOT NULL,
    updated_at            TIMESTAMPTZ NOT NULL,
    UNIQUE (tenant_id, provider_code, provider_modifier_id)
);

-- Eşlenmemiş ürünle gelen kalemin KDV'si ve mutfakta basılacak adı (şube başına; updated_at ISO 8601 metni).
CREATE TABLE online_unmapped_settings (
    tenant_id          TEXT NOT NULL,
    branch_id          TEXT NOT NULL,
    vat_rate_bp        BIGINT NOT NULL DEFAULT 1000,
    kitchen_name_mode  TEXT NOT NULL DEFAULT 'PLATFORM',
    updated_at         TEXT NOT NULL,
    PRIMARY KEY (tenant_id, branch_id)
);

-- Gelen platform olayları: aynı olay kimliği bir kez kuyruğa girer.
CREATE TABLE online_marketplace_inbox (
    id                 TEXT PRIMARY KEY,
    tenant_id          TEXT NOT NULL,
    branch_id          TEXT,
    provider_code      TEXT NOT NULL,
    provider_event_id  TEXT NOT NULL,
    provider_order_id  TEXT,
    hub_brand_id       TEXT,
    payload_json       TEXT NOT NULL,
    status             TEXT NOT NULL,
    attempt_count      BIGINT NOT NULL DEFAULT 0,
    max_attempts       BIGINT NOT NULL DEFAULT 5,
    next_attempt_at    TIMESTAMPTZ,
    last_error         TEXT,
    processed_at       TIMESTAMPTZ,
    created_at         TIMESTAMPTZ NOT NULL,
    UNIQUE (tenant_id, provider_code, provider_event_id)
);
CREATE INDEX ix_online_marketplace_inbox_status ON online_marketplace_inbox (status, created_at);

-- Platforma giden komutlar: aynı idempotency anahtarı bir kez yazılır.
CREATE TABLE online_marketplace_outbox (
    id               TEXT PRIMARY KEY,
    tenant_id        TEXT NOT NULL,
    branch_id        TEXT,
    order_id         TEXT,
    provider_code    TEXT NOT NULL,
    hub_brand_id     TEXT,
    command          TEXT NOT NULL,
    payload_json     TEXT,
    status           TEXT NOT NULL,
    idempotency_key  TEXT NOT NULL,
    attempt_count    BIGINT NOT NULL DEFAULT 0,
    max_attempts     BIGINT NOT NULL DEFAULT 5,
    next_attempt_at  TIMESTAMPTZ,
    last_error       TEXT,
    sent_at          TIMESTAMPTZ,
    created_at       TIMESTAMPTZ NOT NULL,
    UNIQUE (tenant_id, idempotency_key)
);
CREATE INDEX ix_online_marketplace_outbox_status ON online_marketplace_outbox (status, created_at);

-- Sipariş olay geçmişi (30 gün tutulur); aynı olay kimliği bir kez yazılır.
CREATE TABLE online_marketplace_events (
    id                 TEXT PRIMARY KEY,
    tenant_id          TEXT NOT NULL,
    branch_id          TEXT,
    provider_code      TEXT NOT NULL,
    provider_order_id  TEXT,
    event_type         TEXT NOT NULL,
    event_id           TEXT,
    direction          TEXT NOT NULL,
    payload_json       TEXT,
    received_at        TIMESTAMPTZ NOT NULL,
    expires_at         TIMESTAMPTZ,
    UNIQUE (tenant_id, provider_code, event_id)
);

CREATE TABLE online_marketplace_audit_logs (
    id             TEXT PRIMARY KEY,
    tenant_id      TEXT NOT NULL,
    branch_id      TEXT,
    order_id       TEXT,
    provider_code  TEXT,
    action         TEXT NOT NULL,
    old_value      TEXT,
    new_value      TEXT,
    source         TEXT,
    user_id        TEXT,
    terminal_id    TEXT,
    created_at     TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_online_marketplace_audit_logs_order ON online_marketplace_audit_logs (tenant_id, order_id, action);

-- Platform hakedişi (dönem başlığı) ve sipariş satırları.
CREATE TABLE online_marketplace_settlements (
    id                  TEXT PRIMARY KEY,
    tenant_id           TEXT NOT NULL,
    branch_id           TEXT NOT NULL,
    provider_code       TEXT NOT NULL,
    period_start        TIMESTAMPTZ NOT NULL,
    period_end          TIMESTAMPTZ NOT NULL,
    gross_minor         BIGINT NOT NULL DEFAULT 0,
    commission_minor    BIGINT NOT NULL DEFAULT 0,
    expected_net_minor  BIGINT NOT NULL DEFAULT 0,
    source              TEXT,
    created_at          TIMESTAMPTZ NOT NULL,
    updated_at          TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_online_marketplace_settlements_period ON online_marketplace_settlements (tenant_id, branch_id, period_start);

CREATE TABLE online_marketplace_settlement_lines (
    id                 TEXT PRIMARY KEY,
    tenant_id          TEXT NOT NULL,
    settlement_id      TEXT NOT NULL REFERENCES online_marketplace_settlements (id),
    provider_order_id  TEXT NOT NULL,
    gross_minor        BIGINT NOT NULL DEFAULT 0,
    commission_minor   BIGINT NOT NULL DEFAULT 0,
    net_minor          BIGINT NOT NULL DEFAULT 0,
    note               TEXT,
    created_at         TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_online_marketplace_settlement_lines_settlement ON online_marketplace_settlement_lines (settlement_id);

-- Restoran aggregator uçları: şube/sağlayıcı ayarı, dış ürün kodu eşlemesi ve gelen siparişler.
CREATE TABLE aggregator_providers (
    id                  TEXT PRIMARY KEY,
    tenant_id           TEXT NOT NULL,
    branch_id           TEXT NOT NULL,
    provider_code       TEXT NOT NULL,
    display_name        TEXT,
    is_enabled          INTEGER NOT NULL DEFAULT 0,
    external_store_id   TEXT,
    auto_accept         INTEGER NOT NULL DEFAULT 0,
    commission_rate_bp  BIGINT NOT NULL DEFAULT 0,
    created_at          TIMESTAMPTZ NOT NULL,
    updated_at          TIMESTAMPTZ NOT NULL,
    deleted_at          TIMESTAMPTZ,
    UNIQUE (tenant_id, branch_id, provider_code)
);

CREATE TABLE aggregator_product_map (
    id                     TEXT PRIMARY KEY,
    tenant_id              TEXT NOT NULL,
    provider_code          TEXT NOT NULL,
    external_product_code  TEXT NOT NULL,
    product_id             TEXT NOT NULL,
    created_at             TIMESTAMPTZ NOT NULL,
    updated_at             TIMESTAMPTZ NOT NULL,
    UNIQUE (tenant_id, provider_code, external_product_code)
);

CREATE TABLE aggregator_orders (
    id                 TEXT PRIMARY KEY,
    tenant_id          TEXT NOT NULL,
    branch_id          TEXT NOT NULL,
    provider_code      TEXT NOT NULL,
    external_order_id  TEXT NOT NULL,
    check_id           TEXT,
    status             TEXT NOT NULL,
    raw_payload        TEXT,
    created_at         TIMESTAMPTZ NOT NULL,
    updated_at         TIMESTAMPTZ NOT NULL,
    UNIQUE (tenant_id, provider_code, external_order_id)
);
CREATE INDEX ix_aggregator_orders_branch ON aggregator_orders (tenant_id, branch_id, status);

INSERT INTO schema_migrations (version, applied_at) VALUES ('0845_online_marketplace', CURRENT_TIMESTAMP);
