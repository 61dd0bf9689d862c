-- Restoran adisyon akışının kalan tabloları: masa oturumları ve olayları. 0610 ile aynı kurallar:
-- tutarlar kuruş BIGINT, zamanlar TIMESTAMPTZ, kimlikler ULID metni.

CREATE TABLE restaurant_table_sessions (
    id                  TEXT PRIMARY KEY,
    tenant_id           TEXT NOT NULL,
    branch_id           TEXT NOT NULL,
    table_id            TEXT NOT NULL,
    check_id            TEXT,
    guest_count         BIGINT NOT NULL DEFAULT 1,
    status              TEXT NOT NULL DEFAULT 'Open',
    opened_by_user_id   TEXT,
    assigned_waiter_id  TEXT,
    note                TEXT,
    opened_at           TIMESTAMPTZ NOT NULL,
    closed_at           TIMESTAMPTZ,
    closed_by_user_id   TEXT,
    created_at          TIMESTAMPTZ NOT NULL,
    updated_at          TIMESTAMPTZ NOT NULL,
    row_version         BIGINT NOT NULL DEFAULT 1
);
-- Bir masada tek açık oturum: ikinci açılış benzersizlik hatasıyla "masa dolu" olur.
CREATE UNIQUE INDEX ux_restaurant_table_sessions_open ON restaurant_table_sessions (table_id) WHERE status = 'Open';
CREATE INDEX ix_restaurant_table_sessions_check ON restaurant_table_sessions (check_id);

CREATE TABLE restaurant_table_events (
    id             TEXT PRIMARY KEY,
    tenant_id      TEXT NOT NULL,
    branch_id      TEXT NOT NULL,
    event_type     TEXT NOT NULL,
    table_id       TEXT,
    session_id     TEXT,
    check_id       TEXT,
    user_id        TEXT,
    metadata_json  TEXT,
    created_at     TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_restaurant_table_events_table ON restaurant_table_events (table_id, created_at);

-- Cari hesaplar (adisyon müşterisi/ProCari): adisyon ayrıntısı ve kapanış bunu okur.
CREATE TABLE cari_hesap (
    id                   TEXT PRIMARY KEY,
    tenant_id            TEXT NOT NULL,
    kod                  TEXT NOT NULL,
    unvan                TEXT NOT NULL,
    tip                  TEXT NOT NULL DEFAULT 'musteri',
    telefon              TEXT,
    adres                TEXT,
    normalized_phone     TEXT,
    customer_id          TEXT,
    acilis_bakiye_kurus  BIGINT NOT NULL DEFAULT 0,
    is_active            INTEGER NOT NULL DEFAULT 1,
    created_at           TIMESTAMPTZ NOT NULL,
    updated_at           TIMESTAMPTZ NOT NULL,
    row_version          BIGINT NOT NULL DEFAULT 1
);
CREATE UNIQUE INDEX ux_cari_hesap_customer ON cari_hesap (customer_id) WHERE customer_id IS NOT NULL;

-- Kuryeler ve zimmetler (paket adisyonu), kurye canlı konumu ve takip bağlantıları.
CREATE TABLE couriers (
    id            TEXT PRIMARY KEY,
    tenant_id     TEXT NOT NULL,
    branch_id     TEXT,
    user_id       TEXT,
    employee_id   TEXT,
    name          TEXT NOT NULL,
    phone         TEXT,
    is_active     INTEGER NOT NULL DEFAULT 1,
    kind          TEXT NOT NULL DEFAULT 'INTERNAL',
    company_code  TEXT,
    created_at    TIMESTAMPTZ NOT NULL,
    updated_at    TIMESTAMPTZ NOT NULL,
    deleted_at    TIMESTAMPTZ,
    row_version   BIGINT NOT NULL DEFAULT 1
);

CREATE TABLE courier_dispatches (
    id                     TEXT PRIMARY KEY,
    tenant_id              TEXT NOT NULL,
    branch_id              TEXT NOT NULL,
    terminal_id            TEXT,
    source_type            TEXT NOT NULL,
    source_id              TEXT NOT NULL,
    courier_id             TEXT,
    delivery_status        TEXT NOT NULL,
    settlement_status      TEXT NOT NULL DEFAULT 'Unsettled',
    delivery_owner         TEXT,
    collection_owner       TEXT,
    financial_tracking     INTEGER NOT NULL DEFAULT 1,
    amount_due             BIGINT NOT NULL DEFAULT 0,
    business_date          DATE,
    promised_at            TIMESTAMPTZ,
    dispatched_at          TIMESTAMPTZ NOT NULL,
    dispatched_by_user_id  TEXT,
    client_request_id      TEXT,
    origin_device_id       TEXT,
    legacy_import          INTEGER NOT NULL DEFAULT 0,
    created_at             TIMESTAMPTZ NOT NULL,
    updated_at             TIMESTAMPTZ NOT NULL,
    version                BIGINT NOT NULL DEFAULT 1,
    departed_at            TIMESTAMPTZ,
    delivered_at           TIMESTAMPTZ,
    failed_at              TIMESTAMPTZ,
    returned_at            TIMESTAMPTZ,
    cancelled_at           TIMESTAMPTZ,
    failure_reason         TEXT
);
CREATE INDEX ix_courier_dispatches_source ON courier_dispatches (source_type, source_id);
CREATE INDEX ix_courier_dispatches_courier ON courier_dispatches (courier_id, delivery_status);

CREATE TABLE courier_locations (
    courier_id   TEXT PRIMARY KEY,
    tenant_id    TEXT NOT NULL,
    latitude     DOUBLE PRECISION NOT NULL,
    longitude    DOUBLE PRECISION NOT NULL,
    accuracy_m   BIGINT,
    recorded_at  TIMESTAMPTZ NOT NULL
);

CREATE TABLE courier_tracking_links (
    token        TEXT PRIMARY KEY,
    tenant_id    TEXT NOT NULL,
    dispatch_id  TEXT NOT NULL,
    expires_at   TIMESTAMPTZ NOT NULL
);

-- Ödemenin hangi kalemleri kapattığı.
CREATE TABLE restaurant_payment_allocations (
    id                TEXT PRIMARY KEY,
    check_payment_id  TEXT NOT NULL,
    check_line_id     TEXT NOT NULL,
    quantity          BIGINT,
    allocated_amount  BIGINT NOT NULL,
    created_at        TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_restaurant_payment_allocations_payment ON restaurant_payment_allocations (check_payment_id);
CREATE INDEX ix_restaurant_payment_allocations_line ON restaurant_payment_allocations (check_line_id);

-- Pay anında fiş (kısmi satış) ve satırları; kapanış yalnız kalan tutarı satar.
CREATE TABLE restaurant_check_partial_sales (
    sale_id             TEXT PRIMARY KEY,
    tenant_id           TEXT NOT NULL,
    branch_id           TEXT NOT NULL,
    check_id            TEXT NOT NULL,
    amount              BIGINT NOT NULL,
    status              TEXT NOT NULL DEFAULT 'Posted',
    created_by_user_id  TEXT,
    created_at          TIMESTAMPTZ NOT NULL,
    reversed_at         TIMESTAMPTZ,
    reversal_reason     TEXT
);
CREATE INDEX ix_restaurant_check_partial_sales_check ON restaurant_check_partial_sales (check_id);

CREATE TABLE restaurant_check_partial_sale_lines (
    id           TEXT PRIMARY KEY,
    sale_id      TEXT NOT NULL,
    source_kind  TEXT NOT NULL,
    source_id    TEXT NOT NULL,
    quantity     BIGINT NOT NULL,
    amount       BIGINT NOT NULL
);
CREATE INDEX ix_restaurant_check_partial_sale_lines_sale ON restaurant_check_partial_sale_lines (sale_id);

-- Kapatılan adisyonun geri açılma izi.
CREATE TABLE restaurant_check_reopens (
    id                  TEXT PRIMARY KEY,
    tenant_id           TEXT NOT NULL,
    branch_id           TEXT NOT NULL,
    terminal_id         TEXT,
    check_id            TEXT NOT NULL,
    new_check_id        TEXT,
    client_request_id   TEXT NOT NULL,
    original_sale_id    TEXT,
    original_total      BIGINT NOT NULL DEFAULT 0,
    original_closed_at  TIMESTAMPTZ,
    method              TEXT,
    reason_code         TEXT,
    reason              TEXT,
    from_table_id       TEXT,
    to_table_id         TEXT,
    status              TEXT NOT NULL,
    user_id             TEXT,
    created_at          TIMESTAMPTZ NOT NULL,
    completed_at        TIMESTAMPTZ,
    return_id                 TEXT,
    fiscal_cancel_document_no TEXT
);
CREATE UNIQUE INDEX ux_restaurant_check_reopens_request ON restaurant_check_reopens (tenant_id, client_request_id);

-- Sadakat puanı kullanımı (kapanış adisyondaki puan indirimini buradan bulur).
CREATE TABLE loyalty_redemptions (
    id                 TEXT PRIMARY KEY,
    tenant_id          TEXT NOT NULL,
    sale_id            TEXT NOT NULL,
    check_id           TEXT,
    member_id          TEXT NOT NULL,
    customer_id        TEXT,
    points             TEXT NOT NULL,
    discount_kurus     BIGINT NOT NULL,
    order_total_kurus  BIGINT NOT NULL,
    reservation_id     TEXT,
    status             TEXT NOT NULL,
    user_id            TEXT,
    attempts           BIGINT NOT NULL DEFAULT 0,
    next_attempt_at    TIMESTAMPTZ,
    last_error         TEXT,
    created_at         TIMESTAMPTZ NOT NULL,
    updated_at         TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_loyalty_redemptions_check ON loyalty_redemptions (tenant_id, check_id);

-- Online pazaryeri siparişleri: adisyon kapanışı platform tutarını ve sipariş bağını buradan okur
-- (Online alanı kendi sütunlarını ekleyebilsin diye IF NOT EXISTS).
CREATE TABLE IF NOT EXISTS online_marketplace_orders (
    id                         TEXT PRIMARY KEY,
    tenant_id                  TEXT NOT NULL,
    branch_id                  TEXT,
    connection_id              TEXT,
    provider_code              TEXT NOT NULL,
    provider_order_id          TEXT NOT NULL,
    provider_order_code        TEXT,
    provider_display_order_id  TEXT,
    provider_short_code        TEXT,
    provider_store_id          TEXT,
    provider_status_raw        TEXT,
    provider_event_ts          TIMESTAMPTZ,
    normalized_status          TEXT,
    channel                    TEXT,
    order_type                 TEXT,
    brand_name                 TEXT,
    hub_brand_id               TEXT,
    currency                   TEXT,
    customer_name              TEXT,
    customer_phone_masked      TEXT,
    customer_note              TEXT,
    restaurant_note            TEXT,
    delivery_address           TEXT,
    delivery_region            TEXT,
    delivery_instructions      TEXT,
    delivery_lat               DOUBLE PRECISION,
    delivery_lng               DOUBLE PRECISION,
    delivery_owner             TEXT,
    payment_owner              TEXT,
    payment_method_raw         TEXT,
    payment_status             TEXT,
    subtotal_minor             BIGINT NOT NULL DEFAULT 0,
    discount_minor             BIGINT NOT NULL DEFAULT 0,
    delivery_fee_minor         BIGINT NOT NULL DEFAULT 0,
    service_fee_minor          BIGINT NOT NULL DEFAULT 0,
    commission_minor           BIGINT,
    tip_minor                  BIGINT NOT NULL DEFAULT 0,
    total_minor                BIGINT NOT NULL DEFAULT 0,
    platform_total_status      TEXT,
    platform_tip_in_total      INTEGER NOT NULL DEFAULT 0,
    has_unmapped_items         INTEGER NOT NULL DEFAULT 0,
    is_test                    INTEGER NOT NULL DEFAULT 0,
    scheduled_at               TIMESTAMPTZ,
    requested_delivery_at      TIMESTAMPTZ,
    received_at                TIMESTAMPTZ,
    accepted_at                TIMESTAMPTZ,
    check_id                   TEXT,
    sale_id                    TEXT,
    created_at                 TIMESTAMPTZ NOT NULL,
    updated_at                 TIMESTAMPTZ NOT NULL,
    row_version                BIGINT NOT NULL DEFAULT 1
);
CREATE INDEX IF NOT EXISTS ix_online_marketplace_orders_check ON online_marketplace_orders (check_id);

-- Adisyon akışının okuduğu ek sütunlar: terminal çalışma şekli (TerminalModeService), ürünün geçici
-- satış dışı zamanı ve gönderilmemiş kalemle kapanış izni.
ALTER TABLE terminals ADD COLUMN waiter_close_enabled INTEGER NOT NULL DEFAULT 0;
ALTER TABLE terminals ADD COLUMN online_delivery_enabled INTEGER NOT NULL DEFAULT 0;
ALTER TABLE terminals ADD COLUMN online_close_mode TEXT;
ALTER TABLE terminals ADD COLUMN online_tab_hidden INTEGER NOT NULL DEFAULT 0;
ALTER TABLE products ADD COLUMN sold_out_until TIMESTAMPTZ;
ALTER TABLE branch_restaurant_settings ADD COLUMN allow_close_with_unsent_lines INTEGER NOT NULL DEFAULT 0;
ALTER TABLE restaurant_modifier_groups ADD COLUMN is_active INTEGER NOT NULL DEFAULT 1;
ALTER TABLE restaurant_modifier_groups ADD COLUMN is_global INTEGER NOT NULL DEFAULT 0;
ALTER TABLE restaurant_modifier_groups ADD COLUMN selection_type TEXT NOT NULL DEFAULT 'multiple';
ALTER TABLE restaurant_modifier_groups ADD COLUMN min_selection BIGINT NOT NULL DEFAULT 0;
ALTER TABLE restaurant_modifier_groups ADD COLUMN max_selection BIGINT;
ALTER TABLE restaurant_modifier_options ADD COLUMN is_active INTEGER NOT NULL DEFAULT 1;
ALTER TABLE restaurant_modifier_options ADD COLUMN price_delta BIGINT NOT NULL DEFAULT 0;

-- Ürün/kategori değiştirici grubu bağları; kalem eklerken ürünün etkin grupları buradan çözülür.
CREATE TABLE restaurant_product_modifier_settings (
    product_id   TEXT PRIMARY KEY,
    tenant_id    TEXT NOT NULL,
    groups_mode  TEXT NOT NULL DEFAULT 'inherit',
    updated_at   TIMESTAMPTZ NOT NULL
);

CREATE TABLE restaurant_product_modifier_groups (
    id          TEXT PRIMARY KEY,
    tenant_id   TEXT NOT NULL,
    product_id  TEXT NOT NULL,
    group_id    TEXT NOT NULL,
    sort_order  BIGINT NOT NULL DEFAULT 0,
    created_at  TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_restaurant_product_modifier_groups_product ON restaurant_product_modifier_groups (product_id);

CREATE TABLE restaurant_category_modifier_groups (
    id           TEXT PRIMARY KEY,
    tenant_id    TEXT NOT NULL,
    category_id  TEXT NOT NULL,
    group_id     TEXT NOT NULL,
    sort_order   BIGINT NOT NULL DEFAULT 0,
    created_at   TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_restaurant_category_modifier_groups_category ON restaurant_category_modifier_groups (category_id);

-- Mutlu saat kuralları: kalem fiyatı eklenirken buradan indirilir.
CREATE TABLE restaurant_happy_hour_rules (
    id                   TEXT PRIMARY KEY,
    tenant_id            TEXT NOT NULL,
    branch_id            TEXT NOT NULL,
    name                 TEXT NOT NULL,
    scope_type           TEXT NOT NULL,
    scope_id             TEXT,
    days_mask            BIGINT NOT NULL,
    start_minute         BIGINT NOT NULL,
    end_minute           BIGINT NOT NULL,
    discount_percent_bp  BIGINT NOT NULL,
    is_active            INTEGER NOT NULL DEFAULT 1,
    sort_order           BIGINT NOT NULL DEFAULT 0,
    created_at           TIMESTAMPTZ NOT NULL,
    updated_at           TIMESTAMPTZ NOT NULL,
    deleted_at           TIMESTAMPTZ
);
CREATE INDEX ix_restaurant_happy_hour_rules_branch ON restaurant_happy_hour_rules (tenant_id, branch_id);

-- Reçeteler: satış (adisyon kapanışı) reçete modülü açıkken bileşen tüketimini buradan okur.
CREATE TABLE restaurant_recipes (
    id             TEXT PRIMARY KEY,
    tenant_id      TEXT NOT NULL,
    product_id     TEXT NOT NULL,
    name           TEXT NOT NULL,
    version        BIGINT NOT NULL DEFAULT 0,
    is_active      INTEGER NOT NULL DEFAULT 1,
    yield_qty      BIGINT NOT NULL DEFAULT 1000,
    yield_unit     TEXT NOT NULL DEFAULT 'ADET',
    portion_count  BIGINT NOT NULL DEFAULT 1,
    prep_loss_bp   BIGINT NOT NULL DEFAULT 0,
    cook_loss_bp   BIGINT NOT NULL DEFAULT 0,
    notes          TEXT,
    created_at     TIMESTAMPTZ NOT NULL,
    updated_at     TIMESTAMPTZ NOT NULL,
    created_by     TEXT,
    updated_by     TEXT,
    deleted_at     TIMESTAMPTZ,
    row_version    BIGINT NOT NULL DEFAULT 1
);
CREATE INDEX ix_restaurant_recipes_product ON restaurant_recipes (tenant_id, product_id);

CREATE TABLE restaurant_recipe_items (
    id                    TEXT PRIMARY KEY,
    tenant_id             TEXT NOT NULL,
    recipe_id             TEXT NOT NULL,
    component_product_id  TEXT NOT NULL,
    quantity              BIGINT NOT NULL,
    unit                  TEXT NOT NULL,
    waste_bp              BIGINT NOT NULL DEFAULT 0,
    sort_order            BIGINT NOT NULL DEFAULT 0,
    created_at            TIMESTAMPTZ NOT NULL,
    updated_at            TIMESTAMPTZ NOT NULL,
    deleted_at            TIMESTAMPTZ
);
CREATE INDEX ix_restaurant_recipe_items_recipe ON restaurant_recipe_items (recipe_id);

CREATE TABLE restaurant_modifier_recipe_effects (
    id                    TEXT PRIMARY KEY,
    tenant_id             TEXT NOT NULL,
    option_id             TEXT NOT NULL,
    component_product_id  TEXT NOT NULL,
    quantity              BIGINT NOT NULL,
    unit                  TEXT NOT NULL,
    effect_type           TEXT NOT NULL DEFAULT 'delta',
    created_at            TIMESTAMPTZ NOT NULL,
    updated_at            TIMESTAMPTZ NOT NULL,
    deleted_at            TIMESTAMPTZ
);
CREATE INDEX ix_restaurant_modifier_recipe_effects_option ON restaurant_modifier_recipe_effects (option_id);

INSERT INTO schema_migrations (version, applied_at) VALUES ('0640_restaurant_close', CURRENT_TIMESTAMP);
