-- Stok rezervasyonları: mali sonucu bekleyen satışın ayırdığı stok (StockReservationLedger); süresi
-- dolan satır sayılmaz. Boş depo/varyant boş metin olarak saklanır.

CREATE TABLE stock_reservations (
    id               TEXT PRIMARY KEY,
    tenant_id        TEXT NOT NULL,
    branch_id        TEXT NOT NULL,
    warehouse_id     TEXT NOT NULL DEFAULT '',
    product_id       TEXT NOT NULL,
    variant_id       TEXT NOT NULL DEFAULT '',
    sale_id          TEXT NOT NULL,
    quantity         BIGINT NOT NULL,
    unit             TEXT,
    unit_cost        BIGINT,
    total_cost       BIGINT,
    source_event_id  TEXT,
    created_at       TIMESTAMPTZ NOT NULL,
    expires_at       TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_stock_reservations_sale ON stock_reservations (sale_id);

INSERT INTO schema_migrations (version, applied_at) VALUES ('0660_stock_reservations', CURRENT_TIMESTAMP);
