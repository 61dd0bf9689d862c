-- QR self-order branch settings: the QR settings, pending inbox and pending-timeout worker read these
-- (RestaurantQrSecurity.LoadSettingsAsync, QrPendingTimeoutWorker).
ALTER TABLE restaurant_qr_settings ADD COLUMN base_url TEXT;
ALTER TABLE restaurant_qr_settings ADD COLUMN require_open_table INTEGER NOT NULL DEFAULT 0;
ALTER TABLE restaurant_qr_settings ADD COLUMN session_hours INTEGER NOT NULL DEFAULT 3;
ALTER TABLE restaurant_qr_settings ADD COLUMN order_window_from TEXT;
ALTER TABLE restaurant_qr_settings ADD COLUMN order_window_until TEXT;
ALTER TABLE restaurant_qr_settings ADD COLUMN auto_accept_mode TEXT NOT NULL DEFAULT 'per_qr';
ALTER TABLE restaurant_qr_settings ADD COLUMN pending_sla_minutes INTEGER NOT NULL DEFAULT 5;
ALTER TABLE restaurant_qr_settings ADD COLUMN pending_timeout_minutes INTEGER NOT NULL DEFAULT 0;

-- Modifier groups/options as the menu routes write and read them (RestaurantMenuEndpoints).
ALTER TABLE restaurant_modifier_groups ADD COLUMN created_at TIMESTAMPTZ;
ALTER TABLE restaurant_modifier_groups ADD COLUMN updated_at TIMESTAMPTZ;
ALTER TABLE restaurant_modifier_groups ADD COLUMN row_version BIGINT NOT NULL DEFAULT 1;
ALTER TABLE restaurant_modifier_options ADD COLUMN is_default INTEGER NOT NULL DEFAULT 0;
ALTER TABLE restaurant_modifier_options ADD COLUMN created_at TIMESTAMPTZ;
ALTER TABLE restaurant_modifier_options ADD COLUMN updated_at TIMESTAMPTZ;
ALTER TABLE restaurant_modifier_options ADD COLUMN row_version BIGINT NOT NULL DEFAULT 1;

-- Ürün takma adları: sipariş metni eşleştirmesi (ProductAliasStore, OrderingCatalog).
CREATE TABLE product_aliases (
    id                  TEXT PRIMARY KEY,
    tenant_id           TEXT NOT NULL,
    product_id          TEXT NOT NULL,
    alias               TEXT NOT NULL,
    alias_norm          TEXT NOT NULL,
    source              TEXT NOT NULL,
    created_by_user_id  TEXT,
    created_at          TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_product_aliases_tenant_norm ON product_aliases (tenant_id, alias_norm);

INSERT INTO schema_migrations (version, applied_at) VALUES ('0700_restaurant_qr_kds', CURRENT_TIMESTAMP);
