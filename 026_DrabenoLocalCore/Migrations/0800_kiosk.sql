-- Self-servis kiosk (Kiosk/*) ve menü ekranı (MenuScreen/*): şube/terminal kiosk ayarları, kiosk
-- oturumları, çapraz satış kuralları, menü/set (paket) kademeleri ve seçenekleri, menü ekranı ayarları;
-- satış satırında paket etiketi ve kullanıcıda garson PIN'i.

CREATE TABLE kiosk_configs (
    id                       TEXT PRIMARY KEY,
    tenant_id                TEXT NOT NULL,
    branch_id                TEXT NOT NULL,
    terminal_id              TEXT,
    enabled                  INTEGER NOT NULL DEFAULT 1,
    service_modes            TEXT NOT NULL DEFAULT '',
    default_language         TEXT NOT NULL DEFAULT 'tr',
    allowed_languages        TEXT NOT NULL DEFAULT '',
    idle_timeout_seconds     BIGINT NOT NULL DEFAULT 0,
    idle_prompt_seconds      BIGINT NOT NULL DEFAULT 0,
    success_timeout_seconds  BIGINT NOT NULL DEFAULT 0,
    allow_search             INTEGER NOT NULL DEFAULT 0,
    allow_upsell             INTEGER NOT NULL DEFAULT 0,
    allow_combo              INTEGER NOT NULL DEFAULT 0,
    show_allergens           INTEGER NOT NULL DEFAULT 0,
    sold_out_display         TEXT NOT NULL DEFAULT '',
    max_order_total_minor    BIGINT NOT NULL DEFAULT 0,
    receipt_message          TEXT,
    theme_json               TEXT,
    business_preset          TEXT NOT NULL DEFAULT '',
    forced_out_of_service    INTEGER NOT NULL DEFAULT 0,
    credential_hash          TEXT,
    credential_version       BIGINT NOT NULL DEFAULT 0,
    admin_pin_hash           TEXT,
    admin_pin_updated_at     TIMESTAMPTZ,
    updated_by_user_id       TEXT,
    created_at               TIMESTAMPTZ NOT NULL,
    updated_at               TIMESTAMPTZ NOT NULL,
    row_version              BIGINT NOT NULL DEFAULT 1
);
CREATE UNIQUE INDEX ux_kiosk_configs_terminal ON kiosk_configs (tenant_id, branch_id, terminal_id) WHERE terminal_id IS NOT NULL;
CREATE UNIQUE INDEX ux_kiosk_configs_branch ON kiosk_configs (tenant_id, branch_id) WHERE terminal_id IS NULL;

CREATE TABLE kiosk_sessions (
    id                     TEXT PRIMARY KEY,
    tenant_id              TEXT NOT NULL,
    branch_id              TEXT NOT NULL,
    terminal_id            TEXT NOT NULL,
    state                  TEXT NOT NULL,
    language               TEXT NOT NULL,
    service_mode           TEXT,
    cart_json              TEXT,
    cart_total_minor       BIGINT NOT NULL DEFAULT 0,
    item_count             BIGINT NOT NULL DEFAULT 0,
    current_sale_id        TEXT,
    sale_ids_json          TEXT,
    queue_no               BIGINT,
    payment_attempt_count  BIGINT NOT NULL DEFAULT 0,
    decline_count          BIGINT NOT NULL DEFAULT 0,
    last_error_code        TEXT,
    outcome                TEXT,
    started_at             TIMESTAMPTZ NOT NULL,
    last_activity_at       TIMESTAMPTZ NOT NULL,
    expires_at             TIMESTAMPTZ,
    checkout_started_at    TIMESTAMPTZ,
    ended_at               TIMESTAMPTZ,
    created_at             TIMESTAMPTZ NOT NULL,
    updated_at             TIMESTAMPTZ NOT NULL,
    row_version            BIGINT NOT NULL DEFAULT 1
);
-- Terminal başına tek canlı oturum.
CREATE UNIQUE INDEX ux_kiosk_sessions_active ON kiosk_sessions (tenant_id, terminal_id)
    WHERE state NOT IN ('COMPLETED', 'CANCELLED', 'EXPIRED', 'OUT_OF_SERVICE');
CREATE INDEX ix_kiosk_sessions_started ON kiosk_sessions (tenant_id, branch_id, started_at);

CREATE TABLE kiosk_upsell_rules (
    id                          TEXT PRIMARY KEY,
    tenant_id                   TEXT NOT NULL,
    branch_id                   TEXT,
    trigger_type                TEXT NOT NULL,
    trigger_ref                 TEXT,
    suggested_product_ids_json  TEXT NOT NULL,
    title                       TEXT,
    priority                    BIGINT NOT NULL DEFAULT 0,
    is_active                   INTEGER NOT NULL DEFAULT 1,
    created_at                  TIMESTAMPTZ NOT NULL,
    updated_at                  TIMESTAMPTZ NOT NULL,
    deleted_at                  TIMESTAMPTZ,
    row_version                 BIGINT NOT NULL DEFAULT 1
);

ALTER TABLE product_bundles ADD COLUMN image_file_name TEXT;
ALTER TABLE product_bundles ADD COLUMN price_mode TEXT NOT NULL DEFAULT 'FIXED';
ALTER TABLE product_bundles ADD COLUMN fixed_price_minor BIGINT NOT NULL DEFAULT 0;
ALTER TABLE product_bundles ADD COLUMN discount_bp BIGINT NOT NULL DEFAULT 0;
ALTER TABLE product_bundles ADD COLUMN is_active INTEGER NOT NULL DEFAULT 1;
ALTER TABLE product_bundles ADD COLUMN valid_from TIMESTAMPTZ;
ALTER TABLE product_bundles ADD COLUMN valid_until TIMESTAMPTZ;
ALTER TABLE product_bundles ADD COLUMN created_at TIMESTAMPTZ;
ALTER TABLE product_bundles ADD COLUMN updated_at TIMESTAMPTZ;
ALTER TABLE product_bundles ADD COLUMN row_version BIGINT NOT NULL DEFAULT 1;
ALTER TABLE product_bundle_slots ADD COLUMN min_select BIGINT NOT NULL DEFAULT 1;
ALTER TABLE product_bundle_slots ADD COLUMN max_select BIGINT NOT NULL DEFAULT 1;

CREATE TABLE product_bundle_slot_options (
    id                 TEXT PRIMARY KEY,
    slot_id            TEXT NOT NULL REFERENCES product_bundle_slots (id),
    product_id         TEXT NOT NULL,
    price_delta_minor  BIGINT NOT NULL DEFAULT 0,
    is_default         INTEGER NOT NULL DEFAULT 0,
    sort_order         INTEGER NOT NULL DEFAULT 0
);

ALTER TABLE sale_lines ADD COLUMN bundle_id TEXT;
ALTER TABLE sale_lines ADD COLUMN bundle_group_id TEXT;

CREATE TABLE menu_screen_configs (
    id                  TEXT PRIMARY KEY,
    tenant_id           TEXT NOT NULL,
    branch_id           TEXT NOT NULL,
    terminal_id         TEXT NOT NULL,
    settings_json       TEXT NOT NULL,
    admin_pin_hash      TEXT,
    credential_hash     TEXT,
    credential_version  BIGINT NOT NULL DEFAULT 0,
    updated_by_user_id  TEXT,
    created_at          TIMESTAMPTZ NOT NULL,
    updated_at          TIMESTAMPTZ NOT NULL,
    row_version         BIGINT NOT NULL DEFAULT 1,
    UNIQUE (tenant_id, terminal_id)
);

ALTER TABLE users ADD COLUMN waiter_pin_lookup TEXT;
ALTER TABLE users ADD COLUMN waiter_pin_set_at TIMESTAMPTZ;

-- Kiosk ve menü ekranı kataloğu şubenin menüsünü QrMenuResolver ile çözer; onun okuduğu menü sütunları.
ALTER TABLE restaurant_menus ADD COLUMN is_default INTEGER NOT NULL DEFAULT 0;
ALTER TABLE restaurant_menus ADD COLUMN is_active INTEGER NOT NULL DEFAULT 1;
ALTER TABLE restaurant_menus ADD COLUMN available_from TEXT;
ALTER TABLE restaurant_menus ADD COLUMN available_until TEXT;

ALTER TABLE restaurant_menus ADD COLUMN source_mode TEXT;
ALTER TABLE restaurant_menu_items ADD COLUMN price_override BIGINT;
ALTER TABLE restaurant_menu_items ADD COLUMN display_name TEXT;
ALTER TABLE restaurant_menu_items ADD COLUMN sort_order INTEGER;
ALTER TABLE products ADD COLUMN allergen_tags TEXT;
ALTER TABLE products ADD COLUMN diet_tags TEXT;
ALTER TABLE products ADD COLUMN calories_kcal INTEGER;
ALTER TABLE products ADD COLUMN prep_minutes INTEGER;
ALTER TABLE products ADD COLUMN is_featured INTEGER NOT NULL DEFAULT 0;

-- Kiosk satışı gün içi sıra numarası alır (SalesService.NextQueueNoAsync).
CREATE TABLE branch_daily_sequences (
    tenant_id      TEXT NOT NULL,
    branch_id      TEXT NOT NULL,
    sequence_key   TEXT NOT NULL,
    business_date  TEXT NOT NULL,
    last_value     BIGINT NOT NULL,
    updated_at     TIMESTAMPTZ NOT NULL,
    PRIMARY KEY (tenant_id, branch_id, sequence_key, business_date)
);

INSERT INTO schema_migrations (version, applied_at) VALUES ('0800_kiosk', CURRENT_TIMESTAMP);
