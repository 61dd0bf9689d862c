-- Saha satış (FieldSales/*): ayarlar, cihazlar, siparişler ve olayları, tahsilat, iade talepleri, rotalar,
-- ziyaretler, müşteri atamaları, fiyat listeleri ve denetim kaydı. Saha satış kodu zamanları ISO-8601 metin
-- ("O") olarak yazar ve metin olarak karşılaştırır; bu yüzden bu tablolarda zaman sütunları TEXT'tir.
CREATE TABLE IF NOT EXISTS field_sales_settings (
    id                      TEXT PRIMARY KEY,
    tenant_id               TEXT NOT NULL,
    branch_id               TEXT NOT NULL,
    enabled                 INTEGER NOT NULL DEFAULT 0,
    default_warehouse_id    TEXT,
    allow_offline_orders    INTEGER NOT NULL DEFAULT 1,
    offline_cache_days      BIGINT NOT NULL DEFAULT 7,
    allow_discount          INTEGER NOT NULL DEFAULT 1,
    max_discount_percent    BIGINT NOT NULL DEFAULT 0,
    customer_visibility     TEXT,
    credit_limit_policy     TEXT,
    stock_policy            TEXT,
    price_conflict_policy   TEXT,
    require_store_approval  INTEGER NOT NULL DEFAULT 1,
    created_at              TEXT NOT NULL,
    updated_at              TEXT NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_field_sales_settings_branch ON field_sales_settings (tenant_id, branch_id);

CREATE TABLE IF NOT EXISTS field_sales_devices (
    id             TEXT PRIMARY KEY,
    tenant_id      TEXT NOT NULL,
    user_id        TEXT NOT NULL,
    device_id      TEXT NOT NULL,
    device_label   TEXT,
    platform       TEXT,
    app_version    TEXT,
    user_agent     TEXT,
    first_seen_at  TEXT NOT NULL,
    last_seen_at   TEXT NOT NULL,
    revoked_at     TEXT
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_field_sales_devices_user_device ON field_sales_devices (tenant_id, user_id, device_id);

CREATE TABLE IF NOT EXISTS field_sales_orders (
    id                         TEXT PRIMARY KEY,
    tenant_id                  TEXT NOT NULL,
    branch_id                  TEXT NOT NULL,
    warehouse_id               TEXT,
    salesperson_user_id        TEXT NOT NULL,
    field_device_id            TEXT,
    customer_id                TEXT NOT NULL,
    customer_name_snapshot     TEXT,
    customer_address_snapshot  TEXT,
    price_list_id              TEXT,
    currency                   TEXT NOT NULL DEFAULT 'TRY',
    order_no                   TEXT NOT NULL,
    order_date                 TEXT NOT NULL,
    requested_delivery_date    TEXT,
    status                     TEXT NOT NULL,
    subtotal                   BIGINT NOT NULL DEFAULT 0,
    discount_total             BIGINT NOT NULL DEFAULT 0,
    tax_total                  BIGINT NOT NULL DEFAULT 0,
    grand_total                BIGINT NOT NULL DEFAULT 0,
    customer_note              TEXT,
    internal_note              TEXT,
    credit_limit_approved_by   TEXT,
    revision                   BIGINT NOT NULL DEFAULT 1,
    idempotency_key            TEXT,
    sale_id                    TEXT,
    fiscal_status              TEXT,
    fiscalized_at              TEXT,
    sale_channel               TEXT,
    source                     TEXT,
    payload_version            BIGINT NOT NULL DEFAULT 1,
    accepted_at                TEXT,
    cancelled_at               TEXT,
    cancel_reason              TEXT,
    reject_reason              TEXT,
    prepared_at                TEXT,
    ready_at                   TEXT,
    completed_at               TEXT,
    created_at                 TEXT NOT NULL,
    updated_at                 TEXT NOT NULL,
    submitted_at               TEXT
);
CREATE INDEX IF NOT EXISTS ix_field_sales_orders_branch ON field_sales_orders (tenant_id, branch_id, status);
CREATE INDEX IF NOT EXISTS ix_field_sales_orders_sale ON field_sales_orders (sale_id);

CREATE TABLE IF NOT EXISTS field_sales_order_lines (
    id                     TEXT PRIMARY KEY,
    order_id               TEXT NOT NULL,
    line_no                BIGINT NOT NULL,
    product_id             TEXT NOT NULL,
    variant_id             TEXT,
    barcode                TEXT,
    product_name_snapshot  TEXT,
    quantity               BIGINT NOT NULL,
    unit                   TEXT,
    list_price             BIGINT NOT NULL DEFAULT 0,
    applied_price          BIGINT NOT NULL DEFAULT 0,
    manual_discount        BIGINT NOT NULL DEFAULT 0,
    tax_rate_bp            BIGINT NOT NULL DEFAULT 0,
    line_total             BIGINT NOT NULL DEFAULT 0,
    warehouse_id           TEXT,
    stock_snapshot         BIGINT,
    stock_snapshot_at      TEXT,
    note                   TEXT
);
CREATE INDEX IF NOT EXISTS ix_field_sales_order_lines_order ON field_sales_order_lines (order_id, line_no);

CREATE TABLE IF NOT EXISTS field_sales_order_events (
    id             TEXT PRIMARY KEY,
    order_id       TEXT NOT NULL,
    seq            BIGINT NOT NULL,
    from_status    TEXT,
    to_status      TEXT NOT NULL,
    actor_user_id  TEXT,
    device_id      TEXT,
    reason         TEXT,
    payload_json   TEXT,
    created_at     TEXT NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_field_sales_order_events_seq ON field_sales_order_events (order_id, seq);

CREATE TABLE IF NOT EXISTS field_sales_collections (
    id                   TEXT PRIMARY KEY,
    tenant_id            TEXT NOT NULL,
    branch_id            TEXT NOT NULL,
    salesperson_user_id  TEXT NOT NULL,
    customer_id          TEXT NOT NULL,
    amount_kurus         BIGINT NOT NULL,
    method               TEXT NOT NULL,
    status               TEXT NOT NULL,
    note                 TEXT,
    device_id            TEXT,
    collected_at         TEXT,
    cari_hareket_id      TEXT,
    posted_at            TEXT,
    posted_by_user_id    TEXT,
    cancelled_at         TEXT,
    cancel_reason        TEXT,
    created_at           TEXT NOT NULL,
    updated_at           TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_field_sales_collections_branch ON field_sales_collections (tenant_id, branch_id, status);

CREATE TABLE IF NOT EXISTS field_sales_return_requests (
    id                      TEXT PRIMARY KEY,
    tenant_id               TEXT NOT NULL,
    branch_id               TEXT NOT NULL,
    salesperson_user_id     TEXT NOT NULL,
    customer_id             TEXT NOT NULL,
    customer_name_snapshot  TEXT,
    order_ref               TEXT,
    status                  TEXT NOT NULL,
    reason                  TEXT,
    note                    TEXT,
    device_id               TEXT,
    total_estimate          BIGINT NOT NULL DEFAULT 0,
    processed_at            TEXT,
    processed_by_user_id    TEXT,
    processed_document_ref  TEXT,
    reject_reason           TEXT,
    created_at              TEXT NOT NULL,
    updated_at              TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_field_sales_return_requests_branch ON field_sales_return_requests (tenant_id, branch_id, status);

CREATE TABLE IF NOT EXISTS field_sales_return_request_lines (
    id                     TEXT PRIMARY KEY,
    request_id             TEXT NOT NULL,
    line_no                BIGINT NOT NULL,
    product_id             TEXT NOT NULL,
    product_name_snapshot  TEXT,
    quantity               BIGINT NOT NULL,
    unit_price             BIGINT NOT NULL DEFAULT 0,
    reason                 TEXT
);
CREATE INDEX IF NOT EXISTS ix_field_sales_return_request_lines_request ON field_sales_return_request_lines (request_id, line_no);

CREATE TABLE IF NOT EXISTS field_sales_routes (
    id                   TEXT PRIMARY KEY,
    tenant_id            TEXT NOT NULL,
    branch_id            TEXT NOT NULL,
    salesperson_user_id  TEXT NOT NULL,
    route_date           TEXT NOT NULL,
    name                 TEXT,
    created_at           TEXT NOT NULL,
    updated_at           TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_field_sales_routes_rep ON field_sales_routes (tenant_id, salesperson_user_id, route_date);

CREATE TABLE IF NOT EXISTS field_sales_route_customers (
    id            TEXT PRIMARY KEY,
    route_id      TEXT NOT NULL,
    customer_id   TEXT NOT NULL,
    sequence      BIGINT NOT NULL,
    visit_status  TEXT NOT NULL,
    created_at    TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_field_sales_route_customers_route ON field_sales_route_customers (route_id, sequence);

CREATE TABLE IF NOT EXISTS field_sales_visits (
    id                   TEXT PRIMARY KEY,
    tenant_id            TEXT NOT NULL,
    branch_id            TEXT NOT NULL,
    salesperson_user_id  TEXT NOT NULL,
    customer_id          TEXT NOT NULL,
    visited_at           TEXT NOT NULL,
    outcome              TEXT,
    no_order_reason      TEXT,
    order_id             TEXT,
    device_id            TEXT,
    note                 TEXT,
    created_at           TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_field_sales_visits_rep ON field_sales_visits (tenant_id, branch_id, salesperson_user_id, visited_at);

CREATE TABLE IF NOT EXISTS field_sales_customer_assignments (
    id                   TEXT PRIMARY KEY,
    tenant_id            TEXT NOT NULL,
    salesperson_user_id  TEXT NOT NULL,
    customer_id          TEXT NOT NULL,
    created_at           TEXT NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_field_sales_customer_assignments ON field_sales_customer_assignments (tenant_id, salesperson_user_id, customer_id);

CREATE TABLE IF NOT EXISTS field_sales_price_lists (
    id          TEXT PRIMARY KEY,
    tenant_id   TEXT NOT NULL,
    name        TEXT NOT NULL,
    is_active   INTEGER NOT NULL DEFAULT 1,
    created_at  TEXT NOT NULL,
    updated_at  TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS field_sales_price_list_items (
    price_list_id  TEXT NOT NULL,
    product_id     TEXT NOT NULL,
    price_kurus    BIGINT NOT NULL,
    updated_at     TEXT NOT NULL,
    PRIMARY KEY (price_list_id, product_id)
);

CREATE TABLE IF NOT EXISTS field_sales_customer_price_lists (
    tenant_id      TEXT NOT NULL,
    customer_id    TEXT NOT NULL,
    price_list_id  TEXT NOT NULL,
    updated_at     TEXT NOT NULL,
    PRIMARY KEY (tenant_id, customer_id)
);

CREATE TABLE IF NOT EXISTS field_sales_audit_logs (
    id               TEXT PRIMARY KEY,
    tenant_id        TEXT NOT NULL,
    branch_id        TEXT,
    user_id          TEXT,
    action           TEXT NOT NULL,
    entity_type      TEXT,
    entity_id        TEXT,
    old_values_json  TEXT,
    new_values_json  TEXT,
    ip_address       TEXT,
    user_agent       TEXT,
    device_id        TEXT,
    request_id       TEXT,
    idempotency_key  TEXT,
    success          INTEGER NOT NULL DEFAULT 1,
    error_code       TEXT,
    created_at       TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_field_sales_audit_logs_tenant ON field_sales_audit_logs (tenant_id, created_at);

-- Kurye uygulaması (CourierAppService): kuryeye verilen eşleşme kodları ve eşleşen telefonlar. Kod ve
-- secret yalnız SHA-256 hash'iyle, PIN Argon2 ile, PIN oturumu hash'iyle saklanır.
CREATE TABLE IF NOT EXISTS courier_app_pairing_codes (
    id                  TEXT PRIMARY KEY,
    tenant_id           TEXT NOT NULL,
    branch_id           TEXT NOT NULL,
    courier_id          TEXT NOT NULL,
    code_hash           TEXT NOT NULL,
    created_by_user_id  TEXT,
    expires_at          TIMESTAMPTZ NOT NULL,
    used_at             TIMESTAMPTZ,
    device_id           TEXT,
    created_at          TIMESTAMPTZ NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_courier_app_pairing_codes_hash ON courier_app_pairing_codes (code_hash);

CREATE TABLE IF NOT EXISTS courier_app_devices (
    id                  TEXT PRIMARY KEY,
    tenant_id           TEXT NOT NULL,
    branch_id           TEXT NOT NULL,
    courier_id          TEXT NOT NULL,
    code_hash           TEXT NOT NULL,
    name                TEXT,
    secret_hash         TEXT NOT NULL,
    pin_hash            TEXT NOT NULL,
    session_hash        TEXT,
    session_expires_at  TIMESTAMPTZ,
    status              TEXT NOT NULL,
    last_seen_at        TIMESTAMPTZ,
    revoked_at          TIMESTAMPTZ,
    created_at          TIMESTAMPTZ NOT NULL,
    updated_at          TIMESTAMPTZ NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_courier_app_devices_code ON courier_app_devices (code_hash);

-- El terminalleri (HandheldService): eşleştirme kodları ve eşleşen cihazlar; her cihazın kendi kasası vardır.
CREATE TABLE IF NOT EXISTS handheld_pairing_codes (
    id                  TEXT PRIMARY KEY,
    tenant_id           TEXT NOT NULL,
    branch_id           TEXT NOT NULL,
    code_hash           TEXT NOT NULL,
    name                TEXT,
    created_by_user_id  TEXT NOT NULL,
    expires_at          TIMESTAMPTZ NOT NULL,
    used_at             TIMESTAMPTZ,
    device_id           TEXT,
    created_at          TIMESTAMPTZ NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_handheld_pairing_codes_hash ON handheld_pairing_codes (code_hash);

CREATE TABLE IF NOT EXISTS handheld_devices (
    id                 TEXT PRIMARY KEY,
    tenant_id          TEXT NOT NULL,
    branch_id          TEXT NOT NULL,
    terminal_id        TEXT NOT NULL,
    name               TEXT NOT NULL,
    secret_hash        TEXT NOT NULL,
    status             TEXT NOT NULL,
    app_version        TEXT,
    last_ip            TEXT,
    pavo_serial        TEXT,
    last_seen_at       TIMESTAMPTZ,
    paired_by_user_id  TEXT,
    revoked_at         TIMESTAMPTZ,
    created_at         TIMESTAMPTZ NOT NULL,
    updated_at         TIMESTAMPTZ NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_handheld_devices_terminal ON handheld_devices (terminal_id, status);

INSERT INTO schema_migrations (version, applied_at) VALUES ('0880_field_sales_handheld', CURRENT_TIMESTAMP);
