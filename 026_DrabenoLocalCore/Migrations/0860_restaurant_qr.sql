-- QR self-sipariş: masa/paket/bölge QR yapılandırmaları (RestaurantQrEndpoints, QrMenuCloudPublisher, QrSystemUser).
-- Bayraklar 0/1 INTEGER; tarama/sipariş zamanları "O" biçiminde metin yazılır.
ALTER TABLE restaurant_qr_configs ADD COLUMN token TEXT;
ALTER TABLE restaurant_qr_configs ADD COLUMN label TEXT;
ALTER TABLE restaurant_qr_configs ADD COLUMN table_id TEXT;
ALTER TABLE restaurant_qr_configs ADD COLUMN service_user_id TEXT;
ALTER TABLE restaurant_qr_configs ADD COLUMN is_enabled INTEGER NOT NULL DEFAULT 1;
ALTER TABLE restaurant_qr_configs ADD COLUMN auto_accept INTEGER NOT NULL DEFAULT 1;
ALTER TABLE restaurant_qr_configs ADD COLUMN ordering_enabled INTEGER NOT NULL DEFAULT 1;
ALTER TABLE restaurant_qr_configs ADD COLUMN service_calls_enabled INTEGER NOT NULL DEFAULT 1;
ALTER TABLE restaurant_qr_configs ADD COLUMN scope TEXT;
ALTER TABLE restaurant_qr_configs ADD COLUMN hall_id TEXT;
ALTER TABLE restaurant_qr_configs ADD COLUMN scan_count INTEGER NOT NULL DEFAULT 0;
ALTER TABLE restaurant_qr_configs ADD COLUMN last_scanned_at TEXT;
ALTER TABLE restaurant_qr_configs ADD COLUMN order_count INTEGER NOT NULL DEFAULT 0;
ALTER TABLE restaurant_qr_configs ADD COLUMN last_order_at TEXT;
ALTER TABLE restaurant_qr_configs ADD COLUMN created_at TIMESTAMPTZ;
CREATE INDEX ix_restaurant_qr_configs_token ON restaurant_qr_configs (token);

-- Misafir cihaz oturumu (RestaurantQrSecurity); zamanlar "O" metni, expires_at metin olarak karşılaştırılır.
CREATE TABLE restaurant_qr_sessions (
    id            TEXT PRIMARY KEY,
    tenant_id     TEXT NOT NULL,
    branch_id     TEXT NOT NULL,
    qr_config_id  TEXT NOT NULL,
    check_id      TEXT,
    table_id      TEXT,
    created_at    TEXT NOT NULL,
    last_seen_at  TEXT,
    expires_at    TEXT NOT NULL,
    revoked_at    TEXT
);
CREATE INDEX ix_restaurant_qr_sessions_config ON restaurant_qr_sessions (qr_config_id, expires_at);

-- Self-sipariş idempotency kaydı: aynı istek kimliği aynı cevabı döner.
CREATE TABLE restaurant_qr_order_requests (
    tenant_id          TEXT NOT NULL,
    qr_config_id       TEXT NOT NULL,
    client_request_id  TEXT NOT NULL,
    check_id           TEXT,
    request_hash       TEXT NOT NULL,
    response_json      TEXT NOT NULL,
    created_at         TEXT NOT NULL,
    PRIMARY KEY (tenant_id, qr_config_id, client_request_id)
);

-- QR menüsünün salonları ve kategori sırası/adı (RestaurantQrMenuEndpoints, QrMenuResolver).
CREATE TABLE restaurant_menu_halls (
    menu_id  TEXT NOT NULL,
    hall_id  TEXT NOT NULL,
    PRIMARY KEY (menu_id, hall_id)
);
CREATE TABLE restaurant_menu_categories (
    menu_id       TEXT NOT NULL,
    category_id   TEXT NOT NULL,
    sort_order    INTEGER NOT NULL DEFAULT -1,
    display_name  TEXT,
    is_included   INTEGER NOT NULL DEFAULT 1,
    PRIMARY KEY (menu_id, category_id)
);
ALTER TABLE restaurant_menus ADD COLUMN description TEXT;
ALTER TABLE restaurant_menus ADD COLUMN created_at TIMESTAMPTZ;
ALTER TABLE restaurant_menus ADD COLUMN updated_at TIMESTAMPTZ;
ALTER TABLE restaurant_menu_items ADD COLUMN created_at TIMESTAMPTZ;
ALTER TABLE restaurant_menu_items ADD COLUMN updated_at TIMESTAMPTZ;

-- QR menü markası ve kategori görselleri (QrMenuBranding; tek sütunluk UPSERT'ler bu anahtarlara dayanır).
CREATE TABLE qr_menu_branding (
    tenant_id     TEXT NOT NULL,
    branch_id     TEXT NOT NULL,
    logo_path     TEXT,
    cover_path    TEXT,
    accent_color  TEXT,
    updated_at    TIMESTAMPTZ,
    PRIMARY KEY (tenant_id, branch_id)
);
CREATE TABLE qr_menu_category_images (
    tenant_id    TEXT NOT NULL,
    category_id  TEXT NOT NULL,
    image_path   TEXT NOT NULL,
    updated_at   TIMESTAMPTZ,
    PRIMARY KEY (tenant_id, category_id)
);

-- Masa geçmişinin okuduğu iptal/ödeyen alanları (TableHistoryComposer, TableHistoryCloudPublisher).
ALTER TABLE restaurant_checks ADD COLUMN cancelled_at TIMESTAMPTZ;
ALTER TABLE restaurant_checks ADD COLUMN cancel_reason TEXT;
ALTER TABLE restaurant_check_payments ADD COLUMN payer_name TEXT;

INSERT INTO schema_migrations (version, applied_at) VALUES ('0860_restaurant_qr', CURRENT_TIMESTAMP);
