-- Veresiye mali fiş bekleyenleri (CreditCollectionLedger, FiscalCoordinator): satışın CREDIT bacağı
-- cari başına bir satır; tahsilat payları credit_fiscal_allocations'a yazılır. İade (ReturnsService)
-- faturalanmış satışı ve bekleyen tutarı buradan okur.
CREATE TABLE credit_fiscal_pending (
    sale_id             TEXT NOT NULL,
    cari_id             TEXT NOT NULL,
    tenant_id           TEXT NOT NULL,
    branch_id           TEXT,
    credit_amount       BIGINT NOT NULL DEFAULT 0,
    allocated_amount    BIGINT NOT NULL DEFAULT 0,
    status              TEXT NOT NULL,
    attempts            INTEGER NOT NULL DEFAULT 0,
    due_at              TIMESTAMPTZ,
    device_profile_id   TEXT,
    device_tx_id        TEXT,
    device_document_id  TEXT,
    fiscal_receipt_no   TEXT,
    fiscal_reference    TEXT,
    fiscalized_at       TIMESTAMPTZ,
    last_error_code     TEXT,
    last_error_message  TEXT,
    created_at          TIMESTAMPTZ NOT NULL,
    updated_at          TIMESTAMPTZ NOT NULL,
    row_version         BIGINT NOT NULL DEFAULT 1,
    PRIMARY KEY (sale_id, cari_id)
);
CREATE INDEX ix_credit_fiscal_pending_cari ON credit_fiscal_pending (tenant_id, cari_id, status);

CREATE TABLE credit_fiscal_allocations (
    id               TEXT PRIMARY KEY,
    tenant_id        TEXT NOT NULL,
    cari_hareket_id  TEXT NOT NULL,
    sale_id          TEXT NOT NULL,
    cari_id          TEXT NOT NULL,
    amount           BIGINT NOT NULL,
    payment_method   TEXT NOT NULL,
    reversed         INTEGER NOT NULL DEFAULT 0,
    created_at       TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_credit_fiscal_allocations_hareket ON credit_fiscal_allocations (cari_hareket_id);
CREATE INDEX ix_credit_fiscal_allocations_sale ON credit_fiscal_allocations (sale_id, cari_id);

-- Ödemenin satırlara paylaştırılması (SalesService): kart iadesi (CardRefundGateway) satır payını
-- buradan okur.
CREATE TABLE sale_payment_allocations (
    id               TEXT PRIMARY KEY,
    sale_payment_id  TEXT NOT NULL,
    sale_line_id     TEXT NOT NULL,
    quantity         BIGINT,
    amount_minor     BIGINT NOT NULL,
    created_at       TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_sale_payment_allocations_line ON sale_payment_allocations (sale_line_id);

-- Online siparişte eşlenmiş stok ürünü (RecipeService yazar); iade stoğu bu ürüne geri koyar.
ALTER TABLE sale_lines ADD COLUMN online_stock_product_id TEXT;

-- Paket servis müşterisi (CustomerResolver): perakende paket siparişi telefonla müşteriyi bulur ya da
-- açar, adresini kaydeder. Müşteri alanının kendi migration'ı aynı tabloları açarsa bu blok atlanır.
CREATE TABLE IF NOT EXISTS customers (
    id                TEXT PRIMARY KEY,
    tenant_id         TEXT NOT NULL,
    name              TEXT NOT NULL,
    phone             TEXT,
    phone_normalized  TEXT,
    source            TEXT,
    is_active         INTEGER NOT NULL DEFAULT 1,
    created_at        TIMESTAMPTZ NOT NULL,
    updated_at        TIMESTAMPTZ NOT NULL,
    row_version       BIGINT NOT NULL DEFAULT 1
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_customers_phone ON customers (tenant_id, phone_normalized) WHERE phone_normalized IS NOT NULL;

CREATE TABLE IF NOT EXISTS customer_addresses (
    id            TEXT PRIMARY KEY,
    tenant_id     TEXT NOT NULL,
    customer_id   TEXT NOT NULL,
    phone         TEXT,
    address       TEXT NOT NULL,
    region        TEXT,
    is_default    INTEGER NOT NULL DEFAULT 0,
    last_used_at  TIMESTAMPTZ,
    deleted_at    TIMESTAMPTZ,
    created_at    TIMESTAMPTZ NOT NULL,
    updated_at    TIMESTAMPTZ NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_customer_addresses_customer ON customer_addresses (tenant_id, customer_id);

-- İade ödeme satırının carisi ve zamanı (ReturnsService yazar).
ALTER TABLE return_payments ADD COLUMN customer_id TEXT;
ALTER TABLE return_payments ADD COLUMN created_at TIMESTAMPTZ;

-- Satış satırının sürümü: iade satış durumunu değiştirirken artırır.
ALTER TABLE sales ADD COLUMN row_version BIGINT NOT NULL DEFAULT 1;

-- Pro cari olay defteri (ProCariLedger): iade, satışın ORDER_COMPLETED kaydını arar ve iade olayını
-- yazar. Pro cari alanının migration'ı aynı tabloyu açarsa bu blok atlanır.
CREATE TABLE IF NOT EXISTS pro_cari_ledger (
    id              TEXT PRIMARY KEY,
    tenant_id       TEXT NOT NULL,
    branch_id       TEXT,
    terminal_id     TEXT,
    user_id         TEXT,
    cari_id         TEXT NOT NULL,
    membership_id   TEXT,
    event_type      TEXT NOT NULL,
    source_id       TEXT NOT NULL,
    sale_id         TEXT,
    order_delta     BIGINT NOT NULL DEFAULT 0,
    spend_delta     BIGINT NOT NULL DEFAULT 0,
    discount_delta  BIGINT NOT NULL DEFAULT 0,
    occurred_at     TIMESTAMPTZ NOT NULL,
    reason          TEXT,
    created_at      TIMESTAMPTZ NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_pro_cari_ledger_event ON pro_cari_ledger (tenant_id, event_type, source_id);
CREATE INDEX IF NOT EXISTS ix_pro_cari_ledger_sale ON pro_cari_ledger (tenant_id, sale_id);

-- Gün sonu Z raporu kayıtları (DayEndEndpoints): kapanışta açılır, cihazdan alınınca TAKEN olur.
CREATE TABLE day_end_z_reports (
    id                  TEXT PRIMARY KEY,
    tenant_id           TEXT NOT NULL,
    branch_id           TEXT,
    terminal_id         TEXT NOT NULL,
    shift_id            TEXT,
    closing_id          TEXT,
    status              TEXT NOT NULL,
    report_no           TEXT,
    error_code          TEXT,
    message             TEXT,
    attempt_count       INTEGER NOT NULL DEFAULT 0,
    created_by_user_id  TEXT,
    updated_by_user_id  TEXT,
    created_at          TIMESTAMPTZ NOT NULL,
    updated_at          TIMESTAMPTZ NOT NULL,
    completed_at        TIMESTAMPTZ,
    row_version         BIGINT NOT NULL DEFAULT 1
);
CREATE INDEX ix_day_end_z_reports_terminal ON day_end_z_reports (tenant_id, terminal_id, status);

-- Ödeme yönteminin ÖKC dışı işareti (PaymentMethodEndpoints, OkcDisiPolicy).
ALTER TABLE odeme_yontemleri ADD COLUMN okc_disi INTEGER NOT NULL DEFAULT 0;

-- İş günü kapanışları (DayEndEndpoints, DayEndSettingsStore) ve şubenin kör sayım ayarı.
CREATE TABLE business_day_closings (
    id                     TEXT PRIMARY KEY,
    tenant_id              TEXT NOT NULL,
    branch_id              TEXT NOT NULL,
    started_at             TIMESTAMPTZ,
    ended_at               TIMESTAMPTZ NOT NULL,
    close_kind             TEXT NOT NULL,
    closed_by_user_id      TEXT,
    closed_by_terminal_id  TEXT,
    created_at             TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_business_day_closings_branch ON business_day_closings (branch_id, ended_at);
ALTER TABLE branch_restaurant_settings ADD COLUMN day_end_blind_count INTEGER NOT NULL DEFAULT 0;

INSERT INTO schema_migrations (version, applied_at) VALUES ('0750_returns_receipts', CURRENT_TIMESTAMP);
