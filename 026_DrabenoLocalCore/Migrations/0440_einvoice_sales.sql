-- Satış hattı ve e-Belge: satış başlığının eksik sütunları, satır/ödeme tabloları, satışın
-- yazdığı stok/kasa hareketleri, vardiya kapanışının okuduğu iade tabloları ve e-Belge
-- ayar/seri/belge/iş tabloları. Başka alanlarla ortak tablolar IF NOT EXISTS ile açılır.

ALTER TABLE sales ADD COLUMN terminal_id TEXT;
ALTER TABLE sales ADD COLUMN shift_id TEXT;
ALTER TABLE sales ADD COLUMN user_id TEXT;
ALTER TABLE sales ADD COLUMN customer_id TEXT;
ALTER TABLE sales ADD COLUMN document_no TEXT;
ALTER TABLE sales ADD COLUMN fiscal_status TEXT;
ALTER TABLE sales ADD COLUMN subtotal_net BIGINT NOT NULL DEFAULT 0;
ALTER TABLE sales ADD COLUMN total_vat BIGINT NOT NULL DEFAULT 0;
ALTER TABLE sales ADD COLUMN total_discount BIGINT NOT NULL DEFAULT 0;
ALTER TABLE sales ADD COLUMN grand_total BIGINT NOT NULL DEFAULT 0;
ALTER TABLE sales ADD COLUMN currency TEXT NOT NULL DEFAULT 'TRY';
ALTER TABLE sales ADD COLUMN note TEXT;
ALTER TABLE sales ADD COLUMN completed_at TIMESTAMPTZ;
ALTER TABLE sales ADD COLUMN created_at TIMESTAMPTZ;
ALTER TABLE sales ADD COLUMN updated_at TIMESTAMPTZ;
ALTER TABLE sales ADD COLUMN cashier_name_snapshot TEXT;
ALTER TABLE sales ADD COLUMN terminal_name_snapshot TEXT;
ALTER TABLE sales ADD COLUMN terminal_code_snapshot TEXT;
ALTER TABLE sales ADD COLUMN sale_channel TEXT;
ALTER TABLE sales ADD COLUMN external_order_ref TEXT;
ALTER TABLE sales ADD COLUMN ikram_total BIGINT NOT NULL DEFAULT 0;
ALTER TABLE sales ADD COLUMN queue_no INTEGER;
ALTER TABLE sales ADD COLUMN service_mode TEXT;
ALTER TABLE sales ADD COLUMN order_note TEXT;
ALTER TABLE sales ADD COLUMN loyalty_discount BIGINT NOT NULL DEFAULT 0;
ALTER TABLE sales ADD COLUMN cancel_reason TEXT;
ALTER TABLE sales ADD COLUMN cancel_kind TEXT;
ALTER TABLE terminals ADD COLUMN document_counter BIGINT NOT NULL DEFAULT 0;
CREATE UNIQUE INDEX ux_sales_document_no ON sales (tenant_id, branch_id, document_no);
CREATE INDEX ix_sales_shift ON sales (shift_id);

CREATE TABLE sale_lines (
    id                      TEXT PRIMARY KEY,
    sale_id                 TEXT NOT NULL REFERENCES sales (id),
    line_no                 INTEGER NOT NULL,
    product_id              TEXT NOT NULL,
    variant_id              TEXT,
    product_name            TEXT NOT NULL,
    variant_name            TEXT,
    quantity                BIGINT NOT NULL,
    unit                    TEXT NOT NULL,
    unit_price              BIGINT NOT NULL,
    vat_rate_bp             INTEGER NOT NULL,
    tax_mode                TEXT NOT NULL,
    discount_amount         BIGINT NOT NULL DEFAULT 0,
    line_net                BIGINT NOT NULL,
    vat_amount              BIGINT NOT NULL,
    line_total              BIGINT NOT NULL,
    source_barcode          TEXT,
    category_name_snapshot  TEXT,
    ikram_amount            BIGINT,
    ikram_reason            TEXT,
    note                    TEXT,
    external_item_ref       TEXT,
    created_at              TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_sale_lines_sale ON sale_lines (sale_id, line_no);

CREATE TABLE sale_payments (
    id                   TEXT PRIMARY KEY,
    sale_id              TEXT NOT NULL REFERENCES sales (id),
    method               TEXT NOT NULL,
    amount               BIGINT NOT NULL,
    change_given         BIGINT NOT NULL DEFAULT 0,
    reference            TEXT,
    customer_id          TEXT,
    due_date             DATE,
    note                 TEXT,
    approved_by_user_id  TEXT,
    externally_collected INTEGER NOT NULL DEFAULT 0,
    odenmez_kisi_id      TEXT,
    odenmez_kisi_adi     TEXT,
    payment_method_kod   TEXT,
    okc_disi             INTEGER NOT NULL DEFAULT 0,
    created_at           TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_sale_payments_sale ON sale_payments (sale_id);

-- Şube fiyatı, stok hareketi ve stok durumu: satış okur/yazar, katalog (0620) da aynı tabloları kullanır;
-- satışın yazdığı maliyet ve bekleyen olay.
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
CREATE TABLE stock_snapshots (
    tenant_id         TEXT NOT NULL,
    branch_id         TEXT NOT NULL,
    warehouse_id      TEXT NOT NULL,
    product_id        TEXT NOT NULL,
    variant_id        TEXT NOT NULL DEFAULT '',
    quantity          BIGINT NOT NULL DEFAULT 0,
    avg_unit_cost     BIGINT NOT NULL DEFAULT 0,
    last_movement_id  TEXT,
    updated_at        TIMESTAMPTZ,
    PRIMARY KEY (tenant_id, branch_id, warehouse_id, product_id, variant_id)
);
CREATE TABLE stock_movements (
    id                   TEXT PRIMARY KEY,
    tenant_id            TEXT NOT NULL,
    branch_id            TEXT NOT NULL,
    warehouse_id         TEXT NOT NULL,
    product_id           TEXT NOT NULL,
    variant_id           TEXT DEFAULT '',
    product_name         TEXT,
    movement_type        TEXT NOT NULL,
    quantity             BIGINT NOT NULL,
    unit                 TEXT,
    unit_cost            BIGINT DEFAULT 0,
    total_cost           BIGINT DEFAULT 0,
    document_id          TEXT,
    document_type        TEXT,
    source_sale_id       TEXT,
    source_sale_line_id  TEXT,
    user_id              TEXT,
    terminal_id          TEXT,
    note                 TEXT,
    reason_code          TEXT,
    supplier_id          TEXT,
    source_event_id      TEXT UNIQUE,
    occurred_at          TIMESTAMPTZ NOT NULL,
    created_at           TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_stock_movements_warehouse ON stock_movements (tenant_id, branch_id, warehouse_id, occurred_at);

CREATE TABLE sale_line_costs (
    sale_line_id     TEXT PRIMARY KEY,
    tenant_id        TEXT NOT NULL,
    branch_id        TEXT NOT NULL,
    sale_id          TEXT NOT NULL,
    unit_cost_minor  BIGINT NOT NULL,
    cost_source      TEXT NOT NULL,
    created_at       TIMESTAMPTZ NOT NULL
);
CREATE TABLE sale_pending_outbox (
    sale_id         TEXT PRIMARY KEY,
    event_type      TEXT NOT NULL,
    schema_version  INTEGER NOT NULL,
    payload_json    TEXT NOT NULL,
    created_at      TIMESTAMPTZ NOT NULL
);

-- Kasa (hazine): ödeme yönteminin kasa hesabı eşlemesi ve kasa hareketleri.
CREATE TABLE IF NOT EXISTS kasa_hesap (
    id          TEXT PRIMARY KEY,
    tenant_id   TEXT NOT NULL,
    branch_id   TEXT,
    tip         TEXT NOT NULL,
    ad          TEXT NOT NULL,
    created_at  TIMESTAMPTZ NOT NULL
);
CREATE TABLE IF NOT EXISTS kasa_odeme_yontemi_eslesme (
    id             TEXT PRIMARY KEY,
    tenant_id      TEXT NOT NULL,
    branch_id      TEXT,
    terminal_id    TEXT,
    odeme_yontemi  TEXT NOT NULL,
    kasa_hesap_id  TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS kasa_hareket (
    id                   TEXT PRIMARY KEY,
    tenant_id            TEXT NOT NULL,
    kasa_hesap_id        TEXT NOT NULL,
    yon                  TEXT NOT NULL,
    tutar_kurus          BIGINT NOT NULL,
    hareket_tipi         TEXT NOT NULL,
    hareket_rolu         TEXT,
    reference_type       TEXT,
    reference_id         TEXT,
    shift_id             TEXT,
    ters_kayit_hedef_id  TEXT,
    idempotency_key      TEXT,
    aciklama             TEXT,
    actor_user_id        TEXT,
    business_date        DATE,
    created_at           TIMESTAMPTZ NOT NULL
);

-- Vardiya kapanışı (ShiftCashMath / RefundLedger) ve satış ayrıntısı iadeleri okur.
CREATE TABLE returns (
    id                     TEXT PRIMARY KEY,
    tenant_id              TEXT NOT NULL,
    branch_id              TEXT NOT NULL,
    terminal_id            TEXT,
    original_sale_id       TEXT NOT NULL,
    performed_by           TEXT,
    performed_by_role      TEXT,
    source                 TEXT,
    reason                 TEXT,
    total_amount           BIGINT NOT NULL DEFAULT 0,
    client_request_id      TEXT,
    card_refund_status     TEXT,
    card_refund_amount     BIGINT,
    card_refund_reference  TEXT,
    created_at             TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_returns_sale ON returns (original_sale_id);
CREATE TABLE IF NOT EXISTS return_payments (
    id               TEXT PRIMARY KEY,
    return_id        TEXT NOT NULL,
    sale_payment_id  TEXT,
    method           TEXT NOT NULL,
    amount           BIGINT NOT NULL
);
CREATE TABLE IF NOT EXISTS quick_refunds (
    id                TEXT PRIMARY KEY,
    tenant_id         TEXT NOT NULL,
    branch_id         TEXT NOT NULL,
    terminal_id       TEXT,
    user_id           TEXT,
    original_sale_id  TEXT,
    document_id       TEXT,
    method            TEXT NOT NULL,
    amount            BIGINT NOT NULL,
    created_at        TIMESTAMPTZ NOT NULL
);

-- Faturalı satışın alıcısı (e-Belge anlık görüntüsü buradan okur).
CREATE TABLE sale_invoice_customers (
    sale_id          TEXT PRIMARY KEY REFERENCES sales (id),
    tenant_id        TEXT NOT NULL,
    customer_kind    TEXT NOT NULL,
    tax_number       TEXT NOT NULL,
    first_name       TEXT,
    family_name      TEXT,
    company_name     TEXT,
    tax_office_name  TEXT,
    country          TEXT,
    city             TEXT,
    district         TEXT,
    address          TEXT,
    email            TEXT,
    phone            TEXT,
    created_at       TIMESTAMPTZ NOT NULL
);

-- e-Belge (eConnect): kiracı ayarı, numara serileri, satış belgesi ve gönderim işleri.
CREATE TABLE einvoice_settings (
    tenant_id               TEXT PRIMARY KEY,
    enabled                 INTEGER NOT NULL DEFAULT 0,
    api_key                 TEXT,
    username_enc            TEXT,
    password_enc            TEXT,
    credential_fingerprint  TEXT,
    firm_gb_alias           TEXT,
    firm_branch_code        TEXT,
    default_send_type       TEXT,
    updated_at              TIMESTAMPTZ
);

CREATE TABLE einvoice_series (
    tenant_id             TEXT NOT NULL,
    app_type              INTEGER NOT NULL,
    prefix                TEXT NOT NULL,
    year                  INTEGER NOT NULL,
    last_seq              BIGINT NOT NULL DEFAULT 0,
    vendor_last           BIGINT,
    conflict_at           TIMESTAMPTZ,
    PRIMARY KEY (tenant_id, app_type, prefix, year)
);

CREATE TABLE sale_einvoice_documents (
    sale_id                 TEXT PRIMARY KEY,
    tenant_id               TEXT NOT NULL,
    app_type                INTEGER NOT NULL,
    profile_id              TEXT NOT NULL,
    uuid                    TEXT,
    invoice_id              TEXT,
    local_id                TEXT,
    destination_alias       TEXT,
    send_type               TEXT,
    issue_date              TEXT,
    issue_time              TEXT,
    payload_json            TEXT NOT NULL,
    status                  TEXT NOT NULL,
    vendor_status           INTEGER,
    vendor_status_text      TEXT,
    envelope_status         TEXT,
    envelope_text           TEXT,
    report_no               TEXT,
    last_message            TEXT,
    sent_at                 TIMESTAMPTZ,
    last_checked_at         TIMESTAMPTZ,
    cancelled_at            TIMESTAMPTZ,
    cancel_reason           TEXT,
    credential_fingerprint  TEXT,
    created_at              TIMESTAMPTZ NOT NULL,
    updated_at              TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_sale_einvoice_documents_tenant ON sale_einvoice_documents (tenant_id, status);

CREATE TABLE einvoice_jobs (
    id                TEXT PRIMARY KEY,
    tenant_id         TEXT NOT NULL,
    sale_id           TEXT NOT NULL,
    kind              TEXT NOT NULL,
    status            TEXT NOT NULL,
    attempts          INTEGER NOT NULL DEFAULT 0,
    max_attempts      INTEGER NOT NULL DEFAULT 8,
    next_attempt_at   TIMESTAMPTZ,
    last_error        TEXT,
    failure_category  TEXT,
    claimed_by        TEXT,
    claimed_until     TIMESTAMPTZ,
    created_at        TIMESTAMPTZ NOT NULL,
    updated_at        TIMESTAMPTZ NOT NULL,
    UNIQUE (tenant_id, sale_id, kind)
);
CREATE INDEX ix_einvoice_jobs_due ON einvoice_jobs (status, next_attempt_at);

INSERT INTO schema_migrations (version, applied_at) VALUES ('0440_einvoice_sales', CURRENT_TIMESTAMP);
