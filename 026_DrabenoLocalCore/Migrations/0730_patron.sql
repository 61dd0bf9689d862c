-- Patron uygulaması: kullanıcılar, oturumlar, yenileme belirteçleri, cihazlar, denetim kaydı,
-- idempotency kayıtları; yapay zekâ stok önizlemeleri, ürün koli birimleri ve faturadan stok girişi.

CREATE TABLE patron_users (
    id                    TEXT PRIMARY KEY,
    tenant_id             TEXT NOT NULL,
    installation_id       TEXT NOT NULL,
    email_normalized      TEXT NOT NULL,
    password_hash         TEXT NOT NULL,
    display_name          TEXT,
    is_active             BOOLEAN NOT NULL DEFAULT TRUE,
    must_change_password  BOOLEAN NOT NULL DEFAULT TRUE,
    failed_login_count    INTEGER NOT NULL DEFAULT 0,
    locked_until          TIMESTAMPTZ,
    last_login_at         TIMESTAMPTZ,
    password_changed_at   TIMESTAMPTZ,
    sync_version          BIGINT NOT NULL DEFAULT 0,
    created_by            TEXT,
    created_at            TIMESTAMPTZ NOT NULL,
    updated_at            TIMESTAMPTZ NOT NULL
);
CREATE UNIQUE INDEX ux_patron_users_tenant_email ON patron_users (tenant_id, email_normalized);

CREATE TABLE patron_sessions (
    id              TEXT PRIMARY KEY,
    tenant_id       TEXT NOT NULL,
    patron_user_id  TEXT NOT NULL,
    device_id       TEXT,
    ip_address      TEXT,
    user_agent      TEXT,
    created_at      TIMESTAMPTZ NOT NULL,
    expires_at      TIMESTAMPTZ NOT NULL,
    last_seen_at    TIMESTAMPTZ,
    revoked_at      TIMESTAMPTZ
);
CREATE INDEX ix_patron_sessions_user ON patron_sessions (tenant_id, patron_user_id);

CREATE TABLE patron_refresh_tokens (
    id              TEXT PRIMARY KEY,
    tenant_id       TEXT NOT NULL,
    patron_user_id  TEXT NOT NULL,
    session_id      TEXT NOT NULL,
    token_hash      TEXT NOT NULL,
    expires_at      TIMESTAMPTZ NOT NULL,
    ip_address      TEXT,
    revoked_at      TIMESTAMPTZ,
    replaced_by_id  TEXT,
    created_at      TIMESTAMPTZ NOT NULL
);
CREATE UNIQUE INDEX ux_patron_refresh_tokens_hash ON patron_refresh_tokens (token_hash);
CREATE INDEX ix_patron_refresh_tokens_session ON patron_refresh_tokens (session_id);

CREATE TABLE patron_devices (
    id              TEXT PRIMARY KEY,
    tenant_id       TEXT NOT NULL,
    patron_user_id  TEXT NOT NULL,
    device_id       TEXT NOT NULL,
    device_label    TEXT,
    user_agent      TEXT,
    first_seen_at   TIMESTAMPTZ NOT NULL,
    last_seen_at    TIMESTAMPTZ NOT NULL,
    is_trusted      BOOLEAN NOT NULL DEFAULT FALSE
);
CREATE UNIQUE INDEX ux_patron_devices_user_device ON patron_devices (tenant_id, patron_user_id, device_id);

CREATE TABLE patron_audit_logs (
    id               TEXT PRIMARY KEY,
    tenant_id        TEXT NOT NULL,
    installation_id  TEXT,
    patron_user_id   TEXT,
    patron_email     TEXT,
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
    success          BOOLEAN NOT NULL,
    error_code       TEXT,
    created_at       TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_patron_audit_logs_tenant_created ON patron_audit_logs (tenant_id, created_at);

-- status_code 0: işlem sürüyor (yanıt henüz yazılmadı).
CREATE TABLE patron_operation_requests (
    tenant_id        TEXT NOT NULL,
    operation_type   TEXT NOT NULL,
    idempotency_key  TEXT NOT NULL,
    request_hash     TEXT NOT NULL,
    response_json    TEXT,
    status_code      INTEGER NOT NULL DEFAULT 0,
    created_at       TIMESTAMPTZ NOT NULL,
    PRIMARY KEY (tenant_id, operation_type, idempotency_key)
);

CREATE TABLE ai_stock_previews (
    id                      TEXT PRIMARY KEY,
    tenant_id               TEXT NOT NULL,
    branch_id               TEXT NOT NULL,
    warehouse_id            TEXT NOT NULL,
    product_id              TEXT NOT NULL,
    variant_id              TEXT NOT NULL DEFAULT '',
    conversation_id         TEXT,
    patron_user_id          TEXT,
    input_quantity_scaled   BIGINT NOT NULL,
    input_unit              TEXT NOT NULL,
    pack_multiplier_scaled  BIGINT NOT NULL,
    base_quantity_scaled    BIGINT NOT NULL,
    base_unit               TEXT NOT NULL,
    unit_cost_minor         BIGINT,
    current_stock_scaled    BIGINT NOT NULL,
    status                  TEXT NOT NULL,
    movement_kind           TEXT NOT NULL DEFAULT 'STOCK_IN',
    committed_document_id   TEXT,
    expires_at              TIMESTAMPTZ NOT NULL,
    consumed_at             TIMESTAMPTZ,
    created_at              TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_ai_stock_previews_conversation ON ai_stock_previews (tenant_id, conversation_id);

CREATE TABLE product_pack_units (
    id                   TEXT PRIMARY KEY,
    tenant_id            TEXT NOT NULL,
    product_id           TEXT NOT NULL,
    unit_code            TEXT NOT NULL,
    multiplier_scaled    BIGINT NOT NULL,
    is_default_purchase  BOOLEAN NOT NULL DEFAULT FALSE,
    created_at           TIMESTAMPTZ NOT NULL,
    updated_at           TIMESTAMPTZ NOT NULL,
    deleted_at           TIMESTAMPTZ
);
CREATE UNIQUE INDEX ux_product_pack_units_product_unit ON product_pack_units (tenant_id, product_id, unit_code);

CREATE TABLE invoice_import_headers (
    id                     TEXT PRIMARY KEY,
    tenant_id              TEXT NOT NULL,
    branch_id              TEXT NOT NULL,
    warehouse_id           TEXT NOT NULL,
    patron_user_id         TEXT,
    source_kind            TEXT NOT NULL,
    original_filename      TEXT,
    content_type           TEXT,
    supplier_name          TEXT,
    supplier_tax_id        TEXT,
    invoice_number         TEXT,
    invoice_date           TEXT,
    currency_code          TEXT,
    total_kdv_minor        BIGINT NOT NULL DEFAULT 0,
    status                 TEXT NOT NULL,
    committed_document_id  TEXT,
    expires_at             TIMESTAMPTZ NOT NULL,
    consumed_at            TIMESTAMPTZ,
    created_at             TIMESTAMPTZ NOT NULL
);

CREATE TABLE invoice_import_lines (
    id                      TEXT PRIMARY KEY,
    header_id               TEXT NOT NULL,
    tenant_id               TEXT NOT NULL,
    line_no                 INTEGER NOT NULL,
    raw_name                TEXT,
    unit_raw                TEXT,
    quantity_scaled         BIGINT NOT NULL,
    unit_price_minor        BIGINT NOT NULL,
    line_total_minor        BIGINT NOT NULL,
    kdv_rate                INTEGER NOT NULL,
    matched_product_id      TEXT,
    matched_variant_id      TEXT NOT NULL DEFAULT '',
    pack_multiplier_scaled  BIGINT NOT NULL,
    base_quantity_scaled    BIGINT NOT NULL,
    match_status            TEXT NOT NULL,
    created_at              TIMESTAMPTZ NOT NULL
);
CREATE UNIQUE INDEX ux_invoice_import_lines_header_line ON invoice_import_lines (header_id, line_no);

INSERT INTO schema_migrations (version, applied_at) VALUES ('0730_patron', CURRENT_TIMESTAMP);
