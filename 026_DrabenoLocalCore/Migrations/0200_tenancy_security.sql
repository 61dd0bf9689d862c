-- Kiracı, şube, ayarlar, çeviriler ve teknik ekranların tabloları (Tenancy, Branches,
-- Localization, Technical). 0001_initial ile aynı kurallar: bayraklar 0/1 INTEGER, sayaçlar
-- BIGINT, zamanlar TIMESTAMPTZ, kimlikler ULID metni. Yalnız kodun okuyup yazdığı kolonlar.

-- Şube restoran ayarları. Varsayılanlar, satır yokken kodun kullandığı değerlerle aynıdır.
CREATE TABLE branch_restaurant_settings (
    branch_id                            TEXT PRIMARY KEY REFERENCES branches (id),
    require_guest_count                  INTEGER NOT NULL DEFAULT 0,
    declare_delivery_payment_at_order    INTEGER NOT NULL DEFAULT 0,
    waiter_can_open_check                INTEGER NOT NULL DEFAULT 0,
    waiter_can_add_items                 INTEGER NOT NULL DEFAULT 0,
    waiter_can_take_payment              INTEGER NOT NULL DEFAULT 0,
    waiter_can_apply_discount            INTEGER NOT NULL DEFAULT 0,
    waiter_can_void_sent_line            INTEGER NOT NULL DEFAULT 0,
    waiter_can_transfer                  INTEGER NOT NULL DEFAULT 0,
    waiter_can_print_check               INTEGER NOT NULL DEFAULT 0,
    waiter_can_merge                     INTEGER NOT NULL DEFAULT 0,
    waiter_can_transfer_items            INTEGER NOT NULL DEFAULT 0,
    waiter_printer_selectable            INTEGER NOT NULL DEFAULT 0,
    auto_close_check_on_full_payment     INTEGER NOT NULL DEFAULT 1,
    show_round_badges                    INTEGER NOT NULL DEFAULT 1,
    kitchen_display_enabled              INTEGER NOT NULL DEFAULT 1,
    table_transfer_enabled               INTEGER NOT NULL DEFAULT 1,
    table_merge_enabled                  INTEGER NOT NULL DEFAULT 1,
    item_transfer_enabled                INTEGER NOT NULL DEFAULT 1,
    kitchen_change_slip_enabled          INTEGER NOT NULL DEFAULT 0,
    delivery_enabled                     INTEGER NOT NULL DEFAULT 1,
    preparation_ticket_enabled           INTEGER NOT NULL DEFAULT 1,
    group_tables_in_all_view             INTEGER NOT NULL DEFAULT 1,
    merge_sale_lines                     INTEGER NOT NULL DEFAULT 0,
    recipe_cancel_prepared_mode          TEXT,
    recipe_cancel_waste_after_minutes    BIGINT NOT NULL DEFAULT 5,
    kds_self_service_enabled             INTEGER NOT NULL DEFAULT 0,
    cancel_reason_prompt                 INTEGER NOT NULL DEFAULT 1,
    table_service_enabled                INTEGER NOT NULL DEFAULT 1,
    online_orders_enabled                INTEGER NOT NULL DEFAULT 1,
    delivery_preparation_ticket_enabled  INTEGER NOT NULL DEFAULT 1,
    ikram_reason_prompt                  INTEGER NOT NULL DEFAULT 0,
    floor_plan_view_enabled              INTEGER NOT NULL DEFAULT 0,
    check_request_enabled                INTEGER NOT NULL DEFAULT 0,
    reservation_badge_enabled            INTEGER NOT NULL DEFAULT 0,
    kitchen_detail_enabled               INTEGER NOT NULL DEFAULT 0,
    table_opened_at_visible              INTEGER NOT NULL DEFAULT 0,
    preparation_info_points_enabled      INTEGER NOT NULL DEFAULT 0,
    waiter_hide_open_amounts             INTEGER NOT NULL DEFAULT 0,
    delivery_tracking_enabled            INTEGER NOT NULL DEFAULT 0,
    delivery_settle_at_order             INTEGER NOT NULL DEFAULT 0,
    delivery_settle_card_mode            TEXT,
    delivery_allow_undecided_payment     INTEGER NOT NULL DEFAULT 0,
    service_cover_enabled                INTEGER NOT NULL DEFAULT 0,
    service_charge_product_id            TEXT,
    cover_charge_product_id              TEXT,
    default_service_charge_percent_bp    BIGINT NOT NULL DEFAULT 0,
    default_cover_charge_amount          BIGINT NOT NULL DEFAULT 0,
    delivery_zone_fee_enabled            INTEGER NOT NULL DEFAULT 0,
    default_delivery_fee_product_id      TEXT,
    business_day_cutoff_time             TEXT,
    business_day_cutoff_configured       INTEGER NOT NULL DEFAULT 0,
    business_day_mode                    TEXT,
    day_end_safety_hour                  INTEGER,
    updated_at                           TIMESTAMPTZ NOT NULL
);

-- Şube olay yükünün (MasterDataPayloads.BranchAsync) okuduğu satış ayarı.
CREATE TABLE branch_sales_settings (
    tenant_id      TEXT NOT NULL,
    branch_id      TEXT NOT NULL,
    category_mode  TEXT,
    PRIMARY KEY (tenant_id, branch_id)
);

-- Şube pasife alınırken açık/park edilmiş satış denetimi.
CREATE TABLE sales (
    id         TEXT PRIMARY KEY,
    tenant_id  TEXT NOT NULL,
    branch_id  TEXT NOT NULL,
    status     TEXT NOT NULL
);
CREATE INDEX ix_sales_branch_status ON sales (branch_id, status);

-- İçerik çevirileri ve çevrilen katalog/menü kayıtları.
CREATE TABLE content_translations (
    tenant_id    TEXT NOT NULL,
    entity_type  TEXT NOT NULL,
    entity_id    TEXT NOT NULL,
    locale       TEXT NOT NULL,
    name         TEXT,
    description  TEXT,
    updated_at   TIMESTAMPTZ NOT NULL,
    updated_by   TEXT,
    PRIMARY KEY (tenant_id, entity_type, entity_id, locale)
);

CREATE TABLE categories (
    id          TEXT PRIMARY KEY,
    tenant_id   TEXT NOT NULL,
    name        TEXT NOT NULL,
    sort_order  INTEGER NOT NULL DEFAULT 0,
    deleted_at  TIMESTAMPTZ
);

CREATE TABLE products (
    id                TEXT PRIMARY KEY,
    tenant_id         TEXT NOT NULL,
    category_id       TEXT,
    name              TEXT NOT NULL,
    description       TEXT,
    is_active         INTEGER NOT NULL DEFAULT 1,
    is_misc_product   INTEGER NOT NULL DEFAULT 0,
    is_semi_finished  INTEGER NOT NULL DEFAULT 0,
    deleted_at        TIMESTAMPTZ,
    short_name             TEXT,
    brand                  TEXT,
    unit                   TEXT NOT NULL DEFAULT 'ADET',
    unit_divisor           INTEGER NOT NULL DEFAULT 1,
    is_weighted            INTEGER NOT NULL DEFAULT 0,
    purchase_price         BIGINT NOT NULL DEFAULT 0,
    sale_price             BIGINT NOT NULL DEFAULT 0,
    second_sale_price      BIGINT,
    vat_rate_bp            INTEGER NOT NULL DEFAULT 0,
    tax_mode               TEXT NOT NULL DEFAULT 'inclusive',
    min_stock              BIGINT NOT NULL DEFAULT 0,
    max_stock              BIGINT NOT NULL DEFAULT 0,
    critical_stock         BIGINT NOT NULL DEFAULT 0,
    track_lot              INTEGER NOT NULL DEFAULT 0,
    track_serial           INTEGER NOT NULL DEFAULT 0,
    track_expiry           INTEGER NOT NULL DEFAULT 0,
    track_stock            INTEGER NOT NULL DEFAULT 1,
    is_online_placeholder  INTEGER NOT NULL DEFAULT 0,
    product_source         TEXT,
    central_product_id     TEXT,
    row_version            BIGINT NOT NULL DEFAULT 1,
    created_at             TIMESTAMPTZ,
    updated_at             TIMESTAMPTZ
);

CREATE TABLE restaurant_menus (
    id          TEXT PRIMARY KEY,
    tenant_id   TEXT NOT NULL,
    branch_id   TEXT NOT NULL,
    name        TEXT NOT NULL,
    deleted_at  TIMESTAMPTZ
);

CREATE TABLE restaurant_menu_items (
    id          TEXT PRIMARY KEY,
    menu_id     TEXT NOT NULL REFERENCES restaurant_menus (id),
    product_id  TEXT NOT NULL,
    is_visible  INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE restaurant_modifier_groups (
    id          TEXT PRIMARY KEY,
    tenant_id   TEXT NOT NULL,
    name        TEXT NOT NULL,
    tier        INTEGER NOT NULL DEFAULT 0,
    sort_order  INTEGER NOT NULL DEFAULT 0,
    deleted_at  TIMESTAMPTZ
);

CREATE TABLE restaurant_modifier_options (
    id          TEXT PRIMARY KEY,
    tenant_id   TEXT NOT NULL,
    group_id    TEXT NOT NULL REFERENCES restaurant_modifier_groups (id),
    name        TEXT NOT NULL,
    sort_order  INTEGER NOT NULL DEFAULT 0,
    deleted_at  TIMESTAMPTZ
);

CREATE TABLE product_bundles (
    id           TEXT PRIMARY KEY,
    tenant_id    TEXT NOT NULL,
    branch_id    TEXT,
    name         TEXT NOT NULL,
    description  TEXT,
    sort_order   INTEGER NOT NULL DEFAULT 0,
    deleted_at   TIMESTAMPTZ
);

CREATE TABLE product_bundle_slots (
    id          TEXT PRIMARY KEY,
    bundle_id   TEXT NOT NULL REFERENCES product_bundles (id),
    name        TEXT NOT NULL,
    sort_order  INTEGER NOT NULL DEFAULT 0
);

-- Teknik ekranlar: barkod profili, otomatik yedekleme, sipariş zili.
CREATE TABLE barcode_profile_settings (
    id                          TEXT PRIMARY KEY,
    tenant_id                   TEXT NOT NULL UNIQUE,
    normal_prefix_override      TEXT,
    weighted_profiles_override  TEXT,
    updated_at                  TIMESTAMPTZ NOT NULL,
    updated_by_user_id          TEXT
);

CREATE TABLE backup_schedules (
    tenant_id           TEXT PRIMARY KEY,
    enabled             INTEGER NOT NULL DEFAULT 0,
    target_directory    TEXT,
    interval_hours      INTEGER NOT NULL DEFAULT 24,
    last_run_at         TIMESTAMPTZ,
    last_run_succeeded  INTEGER,
    last_run_file_name  TEXT,
    last_error          TEXT,
    updated_at          TIMESTAMPTZ NOT NULL,
    updated_by_user_id  TEXT
);

CREATE TABLE order_caller_display_settings (
    id                       TEXT PRIMARY KEY,
    tenant_id                TEXT NOT NULL,
    branch_id                TEXT NOT NULL,
    terminal_id              TEXT NOT NULL,
    enabled                  INTEGER NOT NULL DEFAULT 0,
    base_url                 TEXT,
    provider_code            TEXT,
    mode                     TEXT,
    api_token                TEXT,
    show_customer_name       INTEGER NOT NULL DEFAULT 1,
    show_order_number        INTEGER NOT NULL DEFAULT 1,
    show_table_name          INTEGER NOT NULL DEFAULT 1,
    show_package_badge       INTEGER NOT NULL DEFAULT 1,
    show_order_time          INTEGER NOT NULL DEFAULT 1,
    show_package_orders      INTEGER NOT NULL DEFAULT 1,
    announce_package_orders  INTEGER NOT NULL DEFAULT 1,
    updated_at               TIMESTAMPTZ NOT NULL,
    updated_by_user_id       TEXT,
    UNIQUE (tenant_id, branch_id, terminal_id)
);

-- Ana kasa PostgreSQL sunucu provizyon defteri (PgServerProvisioningService).
CREATE TABLE pg_provisioning_state (
    script       TEXT PRIMARY KEY,
    sha256       TEXT NOT NULL,
    app_version  TEXT NOT NULL,
    applied_by   TEXT NOT NULL,
    applied_at   TEXT NOT NULL
);

INSERT INTO schema_migrations (version, applied_at) VALUES ('0200_tenancy_security', CURRENT_TIMESTAMP);
