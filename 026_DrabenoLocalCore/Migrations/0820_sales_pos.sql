-- Satış ve kasa ekranı: kart ödemesinin banka referansları, satış iptalinin ters stok hareketi, ödenmez
-- kişi limiti ve bağlantıları, cari alanları, bekletilen satışlar, not kalıpları, hızlı seçim yerleşimi ve
-- satış etiketi firma bilgileri.

-- Cihazda alınan kart ödemesinin banka referansları (FiscalCoordinator yazar, CardRefundGateway okur).
ALTER TABLE sale_payments ADD COLUMN acquirer_id BIGINT;
ALTER TABLE sale_payments ADD COLUMN bank_reference_no TEXT;

-- İptal/geri alma hareketinin ters çevirdiği hareket (fire, gün sonu ve kâr-zarar raporları hariç tutar).
ALTER TABLE stock_movements ADD COLUMN reversal_of_movement_id TEXT;
CREATE INDEX ix_stock_movements_reversal ON stock_movements (reversal_of_movement_id);

ALTER TABLE odenmez_kisiler ADD COLUMN user_id TEXT;
ALTER TABLE odenmez_kisiler ADD COLUMN cari_id TEXT;
ALTER TABLE odenmez_kisiler ADD COLUMN aylik_limit BIGINT;
ALTER TABLE odenmez_kisiler ADD COLUMN limit_davranisi TEXT;

ALTER TABLE cari_hesap ADD COLUMN credit_limit_kurus BIGINT;
ALTER TABLE cari_hesap ADD COLUMN eposta TEXT;
ALTER TABLE cari_hesap ADD COLUMN vergi_no TEXT;
ALTER TABLE cari_hesap ADD COLUMN tckn TEXT;

ALTER TABLE kasa_odeme_yontemi_eslesme ADD COLUMN created_at TIMESTAMPTZ;

-- Bekletilen satışlar: kod kiracı içinde tekildir (çakışmada yeni kodla yeniden denenir).
CREATE TABLE parked_sales (
    id                    TEXT PRIMARY KEY,
    tenant_id             TEXT NOT NULL,
    branch_id             TEXT NOT NULL,
    code                  TEXT NOT NULL,
    status                TEXT NOT NULL,
    parked_terminal_id    TEXT,
    parked_by_user_id     TEXT,
    parked_at             TIMESTAMPTZ NOT NULL,
    customer_id           TEXT,
    customer_name         TEXT,
    sale_name             TEXT,
    line_count            BIGINT NOT NULL DEFAULT 0,
    total_minor           BIGINT NOT NULL DEFAULT 0,
    payload_version       BIGINT NOT NULL DEFAULT 1,
    payload_json          TEXT,
    lines_json            TEXT,
    order_note            TEXT,
    restored_terminal_id  TEXT,
    restored_by_user_id   TEXT,
    restored_at           TIMESTAMPTZ,
    closed_at             TIMESTAMPTZ,
    cancelled_by_user_id  TEXT,
    cancelled_at          TIMESTAMPTZ,
    merged_check_id       TEXT,
    merged_by_user_id     TEXT,
    merged_at             TIMESTAMPTZ,
    row_version           BIGINT NOT NULL DEFAULT 1,
    created_at            TIMESTAMPTZ NOT NULL,
    updated_at            TIMESTAMPTZ NOT NULL
);
CREATE UNIQUE INDEX ux_parked_sales_code ON parked_sales (tenant_id, code);
CREATE INDEX ix_parked_sales_branch ON parked_sales (tenant_id, branch_id, status);

-- Sipariş notu kalıpları.
CREATE TABLE note_presets (
    id          TEXT PRIMARY KEY,
    tenant_id   TEXT NOT NULL,
    text        TEXT NOT NULL,
    scope       TEXT NOT NULL,
    sort_order  BIGINT NOT NULL DEFAULT 0,
    is_active   INTEGER NOT NULL DEFAULT 1,
    created_at  TIMESTAMPTZ NOT NULL,
    updated_at  TIMESTAMPTZ NOT NULL,
    deleted_at  TIMESTAMPTZ
);
CREATE INDEX ix_note_presets_tenant ON note_presets (tenant_id, sort_order);

-- Kasa başına hızlı seçim yerleşimi (kategori NULL = ana sayfa) ve kategori sırası.
CREATE TABLE pos_quick_pick_layout (
    id            TEXT PRIMARY KEY,
    tenant_id     TEXT NOT NULL,
    branch_id     TEXT NOT NULL,
    terminal_id   TEXT NOT NULL,
    category_id   TEXT,
    product_id    TEXT NOT NULL,
    position_x    BIGINT NOT NULL DEFAULT 0,
    position_y    BIGINT NOT NULL DEFAULT 0,
    width_units   BIGINT NOT NULL DEFAULT 1,
    height_units  BIGINT NOT NULL DEFAULT 1,
    sort_order    BIGINT NOT NULL DEFAULT 0,
    updated_at    TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_pos_quick_pick_layout_terminal ON pos_quick_pick_layout (tenant_id, branch_id, terminal_id, category_id);

CREATE TABLE pos_quick_pick_category_order (
    id           TEXT PRIMARY KEY,
    tenant_id    TEXT NOT NULL,
    branch_id    TEXT NOT NULL,
    terminal_id  TEXT NOT NULL,
    category_id  TEXT NOT NULL,
    sort_order   BIGINT NOT NULL DEFAULT 0,
    updated_at   TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_pos_quick_pick_category_order_terminal ON pos_quick_pick_category_order (tenant_id, branch_id, terminal_id);

-- Satış etiketinde basılan firma bilgileri (SaleLabelCompanyInfoStore).
ALTER TABLE branch_sales_settings ADD COLUMN sale_label_show_company_name INTEGER NOT NULL DEFAULT 0;
ALTER TABLE branch_sales_settings ADD COLUMN sale_label_company_name TEXT;
ALTER TABLE branch_sales_settings ADD COLUMN sale_label_show_website INTEGER NOT NULL DEFAULT 0;
ALTER TABLE branch_sales_settings ADD COLUMN sale_label_website TEXT;
ALTER TABLE branch_sales_settings ADD COLUMN sale_label_show_phone INTEGER NOT NULL DEFAULT 0;
ALTER TABLE branch_sales_settings ADD COLUMN sale_label_phone TEXT;
ALTER TABLE branch_sales_settings ADD COLUMN sale_label_feedback_url TEXT;
ALTER TABLE branch_sales_settings ADD COLUMN sale_label_feedback_caption TEXT;

INSERT INTO schema_migrations (version, applied_at) VALUES ('0820_sales_pos', CURRENT_TIMESTAMP);
