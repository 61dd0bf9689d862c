-- 0900: cloud command handlers: fiyat planları (PriceScheduleApplier) ve stok tabanı (StockBaselineService).
CREATE TABLE stock_baselines (
    id           TEXT PRIMARY KEY,
    tenant_id    TEXT NOT NULL,
    branch_id    TEXT NOT NULL,
    terminal_id  TEXT,
    source       TEXT NOT NULL,
    command_id   TEXT,
    user_id      TEXT,
    line_count   BIGINT NOT NULL DEFAULT 0,
    chunk_count  BIGINT NOT NULL DEFAULT 0,
    captured_at  TEXT NOT NULL
);
CREATE INDEX ix_stock_baselines_branch ON stock_baselines (tenant_id, branch_id, captured_at);
CREATE TABLE price_schedules (
    id            TEXT PRIMARY KEY,
    tenant_id     TEXT NOT NULL,
    branch_id     TEXT NOT NULL,
    product_id    TEXT NOT NULL,
    variant_id    TEXT,
    price_kind    TEXT NOT NULL,
    price_scope   TEXT NOT NULL,
    new_price     BIGINT NOT NULL,
    effective_at  TIMESTAMPTZ NOT NULL,
    command_id    TEXT NOT NULL,
    status        TEXT NOT NULL,
    created_at    TIMESTAMPTZ NOT NULL,
    applied_at    TIMESTAMPTZ,
    last_error    TEXT
);
CREATE INDEX ix_price_schedules_due ON price_schedules (tenant_id, status, effective_at);
INSERT INTO schema_migrations (version, applied_at) VALUES ('0900_cloud_bootstrap', CURRENT_TIMESTAMP);
