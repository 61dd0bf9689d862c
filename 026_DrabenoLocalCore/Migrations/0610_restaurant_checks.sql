-- Restoran adisyonları: adisyon, kalemleri, kalem değiştiricileri, iskonto/ücret kayıtları, ödemeler,
-- değişiklik günlüğü, istek tekrar kayıtları; mutfağa gönderim (batch, mutfak fişi ve satırları, kalem
-- dağıtımları) ve ürün/kategori hazırlık yazıcısı atamaları. 0200 ile aynı kurallar: bayraklar 0/1
-- INTEGER (is_voided "NOT is_voided" ile okunduğundan BOOLEAN), tutarlar kuruş BIGINT, miktarlar
-- ×1000 BIGINT, zamanlar TIMESTAMPTZ, kimlikler ULID metni.

CREATE TABLE restaurant_checks (
    id                            TEXT PRIMARY KEY,
    tenant_id                     TEXT NOT NULL,
    branch_id                     TEXT NOT NULL,
    terminal_id                   TEXT,
    check_no                      TEXT NOT NULL,
    business_date                 DATE,
    check_type                    TEXT NOT NULL DEFAULT 'DineIn',
    order_source                  TEXT,
    table_id                      TEXT,
    opened_by_user_id             TEXT,
    waiter_user_id                TEXT,
    last_modified_by_user_id      TEXT,
    cari_id                       TEXT,
    customer_id                   TEXT,
    customer_address_id           TEXT,
    customer_name_snapshot        TEXT,
    customer_phone_snapshot       TEXT,
    delivery_address_snapshot     TEXT,
    delivery_region_snapshot      TEXT,
    delivery_courier_name         TEXT,
    delivery_zone_id              TEXT,
    collection_method             TEXT,
    declared_tendered_amount      BIGINT,
    guest_count                   BIGINT NOT NULL DEFAULT 1,
    note                          TEXT,
    lifecycle_status              TEXT NOT NULL DEFAULT 'Open',
    settlement_status             TEXT NOT NULL DEFAULT 'Unpaid',
    fulfillment_status            TEXT,
    subtotal_net                  BIGINT NOT NULL DEFAULT 0,
    tax_total                     BIGINT NOT NULL DEFAULT 0,
    discount_total                BIGINT NOT NULL DEFAULT 0,
    grand_total                   BIGINT NOT NULL DEFAULT 0,
    paid_total                    BIGINT NOT NULL DEFAULT 0,
    remaining_amount              BIGINT NOT NULL DEFAULT 0,
    tip_amount                    BIGINT NOT NULL DEFAULT 0,
    settled_at_order              INTEGER NOT NULL DEFAULT 0,
    pro_cari_disabled             INTEGER NOT NULL DEFAULT 0,
    pro_cari_disabled_reason      TEXT,
    pro_cari_disabled_by_user_id  TEXT,
    sale_id                       TEXT,
    merged_into_check_id          TEXT,
    supplement_of_check_id        TEXT,
    courier_user_id               TEXT,
    courier_assigned_at           TIMESTAMPTZ,
    courier_departed_at           TIMESTAMPTZ,
    delivered_at                  TIMESTAMPTZ,
    promised_at                   TIMESTAMPTZ,
    failure_reason                TEXT,
    opened_at                     TIMESTAMPTZ NOT NULL,
    closed_at                     TIMESTAMPTZ,
    client_request_id             TEXT,
    row_version                   BIGINT NOT NULL DEFAULT 1,
    check_requested_at            TIMESTAMPTZ,
    check_requested_by_user_id    TEXT,
    shift_id                      TEXT
);
CREATE INDEX ix_restaurant_checks_branch ON restaurant_checks (branch_id, lifecycle_status);
CREATE INDEX ix_restaurant_checks_table ON restaurant_checks (table_id);
-- Masa başına tek açık adisyon: ikinci açılış bu kısıtla TABLE_ALREADY_OPEN (409) olur.
CREATE UNIQUE INDEX ux_restaurant_checks_open_table ON restaurant_checks (table_id) WHERE lifecycle_status = 'Open' AND table_id IS NOT NULL;

CREATE TABLE restaurant_check_lines (
    id                                  TEXT PRIMARY KEY,
    check_id                            TEXT NOT NULL REFERENCES restaurant_checks (id),
    line_no                             BIGINT NOT NULL,
    product_id                          TEXT,
    product_name                        TEXT NOT NULL,
    kitchen_name                        TEXT,
    quantity                            BIGINT NOT NULL,
    unit                                TEXT,
    unit_price                          BIGINT NOT NULL DEFAULT 0,
    list_unit_price                     BIGINT,
    vat_rate_bp                         BIGINT NOT NULL DEFAULT 0,
    tax_mode                            TEXT NOT NULL DEFAULT 'inclusive',
    line_net                            BIGINT NOT NULL DEFAULT 0,
    vat_amount                          BIGINT NOT NULL DEFAULT 0,
    line_total                          BIGINT NOT NULL DEFAULT 0,
    happy_hour_rule_id                  TEXT,
    happy_hour_bp                       BIGINT,
    note                                TEXT,
    kitchen_status                      TEXT NOT NULL DEFAULT 'Pending',
    sent_revision                       BIGINT NOT NULL DEFAULT 0,
    sent_to_kitchen_at                  TIMESTAMPTZ,
    course_no                           BIGINT NOT NULL DEFAULT 1,
    is_voided                           BOOLEAN NOT NULL DEFAULT FALSE,
    voided_reason                       TEXT,
    voided_at                           TIMESTAMPTZ,
    voided_by_user_id                   TEXT,
    authorized_by_user_id               TEXT,
    added_by_user_id                    TEXT,
    added_at                            TIMESTAMPTZ,
    line_source                         TEXT,
    price_overridden                    INTEGER NOT NULL DEFAULT 0,
    price_overridden_at                 TIMESTAMPTZ,
    price_overridden_by_user_id         TEXT,
    price_override_approved_by_user_id  TEXT,
    price_override_original_unit_price  BIGINT,
    source_check_id                     TEXT,
    source_table_id                     TEXT,
    source_parked_sale_id               TEXT,
    external_item_ref                   TEXT,
    qr_session_id                       TEXT,
    row_version                         BIGINT NOT NULL DEFAULT 1
);
CREATE INDEX ix_restaurant_check_lines_check ON restaurant_check_lines (check_id, line_no);

CREATE TABLE restaurant_check_line_modifiers (
    id                      TEXT PRIMARY KEY,
    check_line_id           TEXT NOT NULL REFERENCES restaurant_check_lines (id),
    modifier_id             TEXT,
    modifier_name_snapshot  TEXT,
    quantity                BIGINT NOT NULL DEFAULT 1000,
    unit_price_delta        BIGINT NOT NULL DEFAULT 0,
    total_price_delta       BIGINT NOT NULL DEFAULT 0,
    note                    TEXT,
    kitchen_visible         INTEGER NOT NULL DEFAULT 1,
    created_at              TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_restaurant_check_line_modifiers_line ON restaurant_check_line_modifiers (check_line_id);

CREATE TABLE restaurant_check_adjustments (
    id                     TEXT PRIMARY KEY,
    check_id               TEXT NOT NULL REFERENCES restaurant_checks (id),
    check_line_id          TEXT,
    adjustment_type        TEXT NOT NULL,
    amount                 BIGINT NOT NULL,
    percent_bp             BIGINT,
    reason                 TEXT,
    requested_by_user_id   TEXT,
    authorized_by_user_id  TEXT,
    client_request_id      TEXT,
    pro_cari_snapshot      TEXT,
    created_at             TIMESTAMPTZ NOT NULL,
    cancelled_at           TIMESTAMPTZ,
    vat_rate_bp            BIGINT,
    tax_mode               TEXT
);
CREATE INDEX ix_restaurant_check_adjustments_check ON restaurant_check_adjustments (check_id);

CREATE TABLE restaurant_check_payments (
    id                    TEXT PRIMARY KEY,
    tenant_id             TEXT NOT NULL,
    branch_id             TEXT NOT NULL,
    check_id              TEXT NOT NULL REFERENCES restaurant_checks (id),
    payment_kind          TEXT NOT NULL DEFAULT 'Payment',
    method                TEXT NOT NULL,
    tendered_amount       BIGINT NOT NULL DEFAULT 0,
    applied_amount        BIGINT NOT NULL DEFAULT 0,
    change_amount         BIGINT NOT NULL DEFAULT 0,
    status                TEXT NOT NULL DEFAULT 'Posted',
    received_by_user_id   TEXT,
    reference             TEXT,
    note                  TEXT,
    received_at           TIMESTAMPTZ NOT NULL,
    client_request_id     TEXT,
    externally_collected  INTEGER NOT NULL DEFAULT 0,
    row_version           BIGINT NOT NULL DEFAULT 1,
    customer_id           TEXT,
    credit_limit_approved_by_user_id TEXT,
    authorized_by_user_id TEXT,
    odenmez_kisi_id       TEXT,
    odenmez_kisi_adi      TEXT,
    payment_method_kod    TEXT,
    partial_sale_id       TEXT,
    cancelled_at          TIMESTAMPTZ,
    cancelled_by_user_id  TEXT,
    cancellation_reason   TEXT
);
CREATE INDEX ix_restaurant_check_payments_check ON restaurant_check_payments (check_id);

-- Değişiklik akışının sıra numarası: SQLite'ta INTEGER PRIMARY KEY satır numarasıdır (DEFAULT yok sayılır);
-- PostgreSQL'de dizi PostgresProvisioning/0001_flag_casts.sql ile açılır.
CREATE TABLE restaurant_change_log (
    sequence_id  INTEGER PRIMARY KEY DEFAULT (nextval('restaurant_change_log_sequence_id_seq')),
    tenant_id    TEXT NOT NULL,
    branch_id    TEXT NOT NULL,
    check_id     TEXT,
    entity_type  TEXT NOT NULL,
    entity_id    TEXT NOT NULL,
    event_type   TEXT NOT NULL,
    changed_at   TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_restaurant_change_log_branch ON restaurant_change_log (branch_id, changed_at);

CREATE TABLE restaurant_operation_requests (
    id                 TEXT PRIMARY KEY,
    tenant_id          TEXT NOT NULL,
    branch_id          TEXT NOT NULL,
    operation_type     TEXT NOT NULL,
    client_request_id  TEXT NOT NULL,
    entity_id          TEXT,
    request_hash       TEXT NOT NULL,
    response_json      TEXT,
    created_at         TIMESTAMPTZ NOT NULL
);
CREATE UNIQUE INDEX ux_restaurant_operation_requests ON restaurant_operation_requests (tenant_id, operation_type, client_request_id);

-- Mutfağa gönderim: her gönderim bir batch (adisyon içinde sıra no'lu); aynı istek kimliği ikinci batch açmaz.
CREATE TABLE kitchen_dispatch_batches (
    id                  TEXT PRIMARY KEY,
    tenant_id           TEXT NOT NULL,
    branch_id           TEXT NOT NULL,
    check_id            TEXT NOT NULL REFERENCES restaurant_checks (id),
    batch_no            BIGINT NOT NULL,
    client_request_id   TEXT,
    round_note          TEXT,
    created_by_user_id  TEXT,
    created_at          TIMESTAMPTZ NOT NULL
);
CREATE UNIQUE INDEX ux_kitchen_dispatch_batches_no ON kitchen_dispatch_batches (check_id, batch_no);

-- Mutfak fişleri: adisyon batch'inden (check_id, batch_id) ya da satıştan (sale_id); yazıcısız fiş KDS içindir.
CREATE TABLE kitchen_tickets (
    id                  TEXT PRIMARY KEY,
    tenant_id           TEXT NOT NULL,
    branch_id           TEXT NOT NULL,
    check_id            TEXT,
    batch_id            TEXT,
    sale_id             TEXT,
    printer_id          TEXT,
    order_type          TEXT,
    table_name          TEXT,
    ticket_no           TEXT,
    source              TEXT,
    service_mode        TEXT,
    order_note          TEXT,
    created_by_user_id  TEXT,
    created_at          TIMESTAMPTZ NOT NULL,
    status        TEXT NOT NULL DEFAULT 'New',
    is_priority   INTEGER NOT NULL DEFAULT 0,
    started_at    TIMESTAMPTZ,
    ready_at      TIMESTAMPTZ,
    completed_at  TIMESTAMPTZ
);
CREATE INDEX ix_kitchen_tickets_check ON kitchen_tickets (check_id, batch_id);
CREATE INDEX ix_kitchen_tickets_sale ON kitchen_tickets (sale_id);

CREATE TABLE kitchen_ticket_lines (
    id                     TEXT PRIMARY KEY,
    kitchen_ticket_id      TEXT NOT NULL REFERENCES kitchen_tickets (id),
    check_line_id          TEXT,
    sale_line_id           TEXT,
    action                 TEXT NOT NULL DEFAULT 'ADD',
    status                 TEXT NOT NULL DEFAULT 'Active',
    quantity_snapshot      BIGINT NOT NULL,
    product_name_snapshot  TEXT,
    unit_snapshot          TEXT,
    note_snapshot          TEXT,
    modifier_snapshot      TEXT,
    created_at             TIMESTAMPTZ NOT NULL,
    ready_at      TIMESTAMPTZ
);
CREATE INDEX ix_kitchen_ticket_lines_ticket ON kitchen_ticket_lines (kitchen_ticket_id);
CREATE INDEX ix_kitchen_ticket_lines_line ON kitchen_ticket_lines (check_line_id);

-- Kalemin bir yazıcıya gönderimi (ADD) ya da iptali (CANCEL); aynı revizyon aynı yazıcıya bir kez.
CREATE TABLE restaurant_line_dispatches (
    id             TEXT PRIMARY KEY,
    check_line_id  TEXT NOT NULL REFERENCES restaurant_check_lines (id),
    line_revision  BIGINT NOT NULL,
    batch_id       TEXT NOT NULL REFERENCES kitchen_dispatch_batches (id),
    printer_id     TEXT NOT NULL,
    action         TEXT NOT NULL,
    quantity       BIGINT NOT NULL,
    created_at     TIMESTAMPTZ NOT NULL
);
CREATE UNIQUE INDEX ux_restaurant_line_dispatches ON restaurant_line_dispatches (check_line_id, line_revision, printer_id, action);

-- Hazırlık yazıcısı atamaları: ürün kendi yazıcısını ('printer') ya da kategorininkini ('inherit') kullanır.
ALTER TABLE products ADD COLUMN preparation_printer_mode TEXT;
ALTER TABLE products ADD COLUMN preparation_printer_profile_id TEXT;
ALTER TABLE products ADD COLUMN preparation_label_printer_profile_id TEXT;
ALTER TABLE products ADD COLUMN preparation_info_mode TEXT;
ALTER TABLE categories ADD COLUMN preparation_printer_profile_id TEXT;
ALTER TABLE categories ADD COLUMN preparation_label_printer_profile_id TEXT;

INSERT INTO schema_migrations (version, applied_at) VALUES ('0610_restaurant_checks', CURRENT_TIMESTAMP);
