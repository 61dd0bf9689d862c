-- Bulut eşitleme ve veri yönetimi: outbox sıra tabanının tek satırı (fabrika ayarına dönüşte yükseltilir);
-- fabrika ayarına dönüşün temizlediği cihaz kaydı, gelen olaylar, silme izleri, vardiya nakit hareketleri
-- ve tartılı barkod profilleri; stok belgesinden fiş basımının okuduğu belge, belge tipi ve belge satırları.

ALTER TABLE outbox_seq_floor ADD COLUMN id INTEGER;
ALTER TABLE outbox_seq_floor ADD COLUMN updated_at TIMESTAMPTZ;
INSERT INTO outbox_seq_floor (id, seq_floor) VALUES (1, 0);

CREATE TABLE devices (
    id          TEXT PRIMARY KEY,
    tenant_id   TEXT NOT NULL
);

CREATE TABLE inbox_events (
    id  TEXT PRIMARY KEY
);

CREATE TABLE tombstones (
    id  TEXT PRIMARY KEY
);

CREATE TABLE cash_movements (
    id          TEXT PRIMARY KEY,
    shift_id    TEXT NOT NULL
);
CREATE INDEX ix_cash_movements_shift ON cash_movements (shift_id);

CREATE TABLE weighted_barcode_profiles (
    id          TEXT PRIMARY KEY,
    tenant_id   TEXT NOT NULL
);

CREATE TABLE document_types (
    id             TEXT PRIMARY KEY,
    movement_type  TEXT NOT NULL
);

CREATE TABLE documents (
    id                TEXT PRIMARY KEY,
    tenant_id         TEXT NOT NULL,
    branch_id         TEXT NOT NULL,
    terminal_id       TEXT NOT NULL,
    user_id           TEXT NOT NULL,
    document_type_id  TEXT NOT NULL REFERENCES document_types (id),
    supplier_id       TEXT,
    occurred_at       TIMESTAMPTZ NOT NULL
);

CREATE TABLE document_lines (
    id                    TEXT PRIMARY KEY,
    document_id           TEXT NOT NULL REFERENCES documents (id),
    document_line_order   BIGINT NOT NULL DEFAULT 0,
    product_id            TEXT NOT NULL,
    quantity              BIGINT NOT NULL,
    unit                  TEXT NOT NULL,
    sale_unit_price       BIGINT,
    sale_vat_rate_bp      BIGINT,
    sale_tax_mode         TEXT,
    sale_discount_amount  BIGINT,
    sale_quantity         BIGINT,
    unit_cost             BIGINT,
    total_cost            BIGINT,
    created_at            TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_document_lines_document ON document_lines (document_id);

INSERT INTO schema_migrations (version, applied_at) VALUES ('0850_sync_documents', CURRENT_TIMESTAMP);
