-- Fiş şablonları (ReceiptTemplateEndpointRouteBuilderExtensions yazar; ReceiptDataBuilder ve PrintQueueService
-- belge tipine göre kasa > şube > işletme sırasıyla okur).
CREATE TABLE IF NOT EXISTS receipt_templates (
    id             TEXT PRIMARY KEY,
    tenant_id      TEXT NOT NULL,
    branch_id      TEXT,
    register_id    TEXT,
    document_type  TEXT NOT NULL,
    name           TEXT NOT NULL,
    config         TEXT NOT NULL,
    is_active      INTEGER NOT NULL DEFAULT 1,
    is_default     INTEGER NOT NULL DEFAULT 0,
    created_at     TIMESTAMPTZ NOT NULL,
    updated_at     TIMESTAMPTZ NOT NULL,
    deleted_at     TIMESTAMPTZ,
    row_version    BIGINT NOT NULL DEFAULT 1
);
CREATE INDEX IF NOT EXISTS ix_receipt_templates_type ON receipt_templates (tenant_id, document_type);

-- Birleşik rapor anlık görüntüleri (UnifiedReportSnapshotStore): referans no şube içinde tekildir.
CREATE TABLE IF NOT EXISTS report_snapshots (
    id                 TEXT PRIMARY KEY,
    tenant_id          TEXT NOT NULL,
    branch_id          TEXT,
    terminal_id        TEXT,
    user_id            TEXT,
    reference_no       TEXT NOT NULL,
    report_kind        TEXT NOT NULL,
    schema_version     TEXT,
    from_utc           TIMESTAMPTZ NOT NULL,
    to_utc             TIMESTAMPTZ NOT NULL,
    scope_terminal_id  TEXT,
    cashier_id         TEXT,
    filter_key         TEXT NOT NULL,
    content_hash       TEXT NOT NULL,
    payload_json       TEXT NOT NULL,
    print_count        BIGINT NOT NULL DEFAULT 0,
    last_printed_at    TIMESTAMPTZ,
    created_at         TIMESTAMPTZ NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_report_snapshots_reference ON report_snapshots (tenant_id, branch_id, reference_no);
CREATE INDEX IF NOT EXISTS ix_report_snapshots_filter ON report_snapshots (tenant_id, branch_id, filter_key);

-- Ödemenin mali fişte başka tender olarak basılması (gün sonu raporu nakit tender'ı ayrı sayar).
ALTER TABLE sale_payments ADD COLUMN fiscal_tender_override TEXT;

INSERT INTO schema_migrations (version, applied_at) VALUES ('0810_reports', CURRENT_TIMESTAMP);
