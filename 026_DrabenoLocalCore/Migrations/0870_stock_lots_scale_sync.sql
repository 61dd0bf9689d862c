-- Stok partileri (lot no, seri, SKT, maliyet; bakiye hareketlerden), lotlu hareketler,
-- depo değerlemesinin hesap zamanı ve terazi sync denemeleri.
CREATE TABLE stock_lots (
    id            TEXT PRIMARY KEY,
    tenant_id     TEXT NOT NULL,
    branch_id     TEXT NOT NULL,
    warehouse_id  TEXT NOT NULL,
    product_id    TEXT NOT NULL,
    variant_id    TEXT NOT NULL DEFAULT '',
    lot_no        TEXT NOT NULL,
    serial_no     TEXT,
    expiry_date   DATE,
    supplier_id   TEXT,
    unit_cost     BIGINT NOT NULL DEFAULT 0,
    received_at   TIMESTAMPTZ NOT NULL,
    note          TEXT,
    created_at    TIMESTAMPTZ NOT NULL,
    updated_at    TIMESTAMPTZ NOT NULL,
    row_version   BIGINT NOT NULL DEFAULT 1
);
CREATE UNIQUE INDEX ux_stock_lots_key ON stock_lots (tenant_id, branch_id, warehouse_id, product_id, variant_id, lot_no);

ALTER TABLE stock_movements ADD COLUMN lot_no TEXT;
CREATE INDEX ix_stock_movements_lot ON stock_movements (tenant_id, lot_no);

ALTER TABLE stock_snapshots ADD COLUMN cost_calculated_at TIMESTAMPTZ;

CREATE TABLE scale_sync_attempts (
    id            TEXT PRIMARY KEY,
    job_id        TEXT NOT NULL,
    attempt_no    INTEGER NOT NULL,
    result        TEXT NOT NULL,
    result_state  TEXT,
    error_code    TEXT,
    error_masked  TEXT,
    duration_ms   BIGINT NOT NULL DEFAULT 0,
    started_at    TIMESTAMPTZ NOT NULL,
    completed_at  TIMESTAMPTZ,
    created_at    TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_scale_sync_attempts_job ON scale_sync_attempts (job_id);

INSERT INTO schema_migrations (version, applied_at) VALUES ('0870_stock_lots_scale_sync', CURRENT_TIMESTAMP);
