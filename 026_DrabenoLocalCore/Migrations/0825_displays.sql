-- Müşteri ekranı (kiracı başına tek ayar satırı, reklam medyası ve yüklenen dosyaların içeriği) ve çağrı
-- ekranı giden kuyruğu (sipariş numarası ekranına gönderilecek komutlar).

CREATE TABLE customer_display_settings (
    id                        TEXT PRIMARY KEY,
    tenant_id                 TEXT NOT NULL UNIQUE,
    title                     TEXT NOT NULL DEFAULT '',
    subtitle                  TEXT,
    logo_path                 TEXT,
    default_active            INTEGER NOT NULL DEFAULT 1,
    theme                     TEXT NOT NULL DEFAULT 'navy',
    text_color                TEXT NOT NULL DEFAULT 'white',
    payment_status_enabled    INTEGER NOT NULL DEFAULT 1,
    farewell_text             TEXT,
    success_hold_seconds      BIGINT NOT NULL DEFAULT 8,
    receipt_reminder_enabled  INTEGER NOT NULL DEFAULT 1,
    row_version               BIGINT NOT NULL DEFAULT 1,
    created_at                TIMESTAMPTZ NOT NULL,
    updated_at                TIMESTAMPTZ NOT NULL
);

CREATE TABLE customer_display_media (
    id               TEXT PRIMARY KEY,
    tenant_id        TEXT NOT NULL,
    file_path        TEXT NOT NULL,
    media_type       TEXT NOT NULL,
    display_seconds  BIGINT NOT NULL DEFAULT 0,
    sort_order       BIGINT NOT NULL DEFAULT 0,
    fit_mode         TEXT NOT NULL DEFAULT 'cover',
    created_at       TIMESTAMPTZ NOT NULL,
    deleted_at       TIMESTAMPTZ
);
CREATE INDEX ix_customer_display_media_tenant ON customer_display_media (tenant_id, sort_order);

-- Yüklenen logo/medya dosyalarının içeriği: dosya adı (ULID + uzantı) tekildir.
CREATE TABLE customer_display_media_blobs (
    file_name     TEXT PRIMARY KEY,
    tenant_id     TEXT NOT NULL,
    content_type  TEXT NOT NULL,
    byte_size     BIGINT NOT NULL,
    content       BYTEA NOT NULL,
    created_at    TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_customer_display_media_blobs_tenant ON customer_display_media_blobs (tenant_id);

-- Çağrı ekranı giden kuyruğu: aynı komut idempotency anahtarıyla bir kez yazılır.
CREATE TABLE caller_display_outbox (
    id                 TEXT PRIMARY KEY,
    tenant_id          TEXT NOT NULL,
    branch_id          TEXT,
    command            TEXT NOT NULL,
    external_order_id  TEXT,
    payload_json       TEXT,
    status             TEXT NOT NULL,
    attempt_count      BIGINT NOT NULL DEFAULT 0,
    max_attempts       BIGINT NOT NULL DEFAULT 8,
    next_attempt_at    TIMESTAMPTZ,
    idempotency_key    TEXT NOT NULL,
    last_error         TEXT,
    sent_at            TIMESTAMPTZ,
    created_at         TIMESTAMPTZ NOT NULL,
    UNIQUE (tenant_id, idempotency_key)
);
CREATE INDEX ix_caller_display_outbox_status ON caller_display_outbox (status, next_attempt_at);

INSERT INTO schema_migrations (version, applied_at) VALUES ('0825_displays', CURRENT_TIMESTAMP);
