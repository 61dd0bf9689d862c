-- Mali uyum: merkezden alınmış imzalı politikalar (ülke + sürüm başına bir satır), işletme
-- sahibinin entegrasyon yaptırmama beyanları ve geri almaları, ÖKC muafiyeti / alternatif mali
-- sistem talepleri ve merkez kararları; mali cihaz denemeleri. Zamanlar TIMESTAMPTZ, kimlikler ULID metni.

CREATE TABLE fiscal_compliance_policies (
    id              TEXT PRIMARY KEY,
    country_code    TEXT NOT NULL,
    policy_version  BIGINT NOT NULL,
    notice_version  BIGINT NOT NULL,
    payload         TEXT NOT NULL,
    content_hash    TEXT NOT NULL,
    key_id          TEXT,
    signature       TEXT NOT NULL,
    verified_at     TIMESTAMPTZ NOT NULL,
    received_at     TIMESTAMPTZ NOT NULL
);
CREATE UNIQUE INDEX ux_fiscal_compliance_policies_version ON fiscal_compliance_policies (country_code, policy_version);

CREATE TABLE fiscal_compliance_declarations (
    id                    TEXT PRIMARY KEY,
    idempotency_key       TEXT NOT NULL,
    tenant_id             TEXT NOT NULL,
    branch_id             TEXT NOT NULL,
    terminal_id           TEXT NOT NULL,
    user_id               TEXT NOT NULL,
    user_display_name     TEXT,
    user_roles            TEXT NOT NULL,
    auth_method           TEXT NOT NULL,
    app_run_id            TEXT,
    event_id              TEXT NOT NULL,
    declaration_type      TEXT NOT NULL,
    supersedes_id         TEXT,
    policy_id             TEXT NOT NULL,
    policy_version        BIGINT NOT NULL,
    notice_version        BIGINT NOT NULL,
    notice_text           TEXT NOT NULL,
    declaration_text      TEXT NOT NULL,
    checkbox_text         TEXT,
    fiscal_configuration  TEXT NOT NULL,
    accepted_at           TIMESTAMPTZ NOT NULL,
    local_offset_minutes  BIGINT NOT NULL DEFAULT 0,
    body                  TEXT NOT NULL,
    content_hash          TEXT NOT NULL,
    sync_status           TEXT NOT NULL DEFAULT 'Pending',
    server_receipt        TEXT,
    server_received_at    TIMESTAMPTZ
);
CREATE UNIQUE INDEX ux_fiscal_compliance_declarations_key ON fiscal_compliance_declarations (tenant_id, idempotency_key);
CREATE INDEX ix_fiscal_compliance_declarations_sync ON fiscal_compliance_declarations (terminal_id, sync_status);

CREATE TABLE fiscal_compliance_exemptions (
    id                    TEXT PRIMARY KEY,
    tenant_id             TEXT NOT NULL,
    branch_id             TEXT,
    exemption_type        TEXT NOT NULL,
    legal_basis           TEXT,
    document_reference    TEXT,
    note                  TEXT,
    verification_status   TEXT NOT NULL,
    valid_from            TIMESTAMPTZ,
    valid_until           TIMESTAMPTZ,
    verified_at           TIMESTAMPTZ,
    source                TEXT NOT NULL,
    requested_by_user_id  TEXT,
    requested_at          TIMESTAMPTZ NOT NULL,
    event_id              TEXT,
    signed_snapshot       TEXT,
    updated_at            TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_fiscal_compliance_exemptions_tenant ON fiscal_compliance_exemptions (tenant_id, verification_status);

-- Mali cihaz denemeleri (satış başına bir ya da daha çok satır). Uyum durumu buradan son gerçek fiş
-- zamanını okur; sütunlar FiscalCoordinator ve satış/kurtarma uçlarının yazdığı ve okuduğu alanlardır.
CREATE TABLE IF NOT EXISTS fiscal_transactions (
    id                     TEXT PRIMARY KEY,
    tenant_id              TEXT NOT NULL,
    branch_id              TEXT NOT NULL,
    terminal_id            TEXT NOT NULL,
    sale_id                TEXT NOT NULL,
    device_profile_id      TEXT,
    device_serial          TEXT,
    device_model           TEXT,
    device_transaction_id  TEXT,
    device_document_id     TEXT,
    amount_sent            BIGINT NOT NULL DEFAULT 0,
    vat_breakdown_json     TEXT,
    started_at             TIMESTAMPTZ NOT NULL,
    dispatched_at          TIMESTAMPTZ,
    finished_at            TIMESTAMPTZ,
    status                 TEXT NOT NULL,
    device_response_code   TEXT,
    error_message_masked   TEXT,
    fiscal_receipt_no      TEXT,
    fiscal_reference       TEXT,
    is_retryable           INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS ix_fiscal_transactions_sale ON fiscal_transactions (sale_id, started_at);
CREATE INDEX IF NOT EXISTS ix_fiscal_transactions_terminal ON fiscal_transactions (tenant_id, terminal_id, status);

INSERT INTO schema_migrations (version, applied_at) VALUES ('0420_fiscal_compliance', CURRENT_TIMESTAMP);
