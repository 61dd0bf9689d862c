-- Sadakat platformu (LoyaltyOutboxWorker/LoyaltySweeper/LoyaltySaleFeedQueue/LoyaltySettingsRepository) ve POS
-- bildirimleri (PosNotificationRepository). Bildirim zamanları sabit genişlikte UTC "O" metni olarak saklanır
-- (metin sırası = zaman sırası); bayraklar 0/1 INTEGER.

CREATE TABLE loyalty_platform_settings (
    id                         TEXT PRIMARY KEY,
    tenant_id                  TEXT NOT NULL UNIQUE,
    enabled_override           INTEGER,
    base_url_override          TEXT,
    agent_token_override       TEXT,
    commands_enabled_override  INTEGER,
    enabled_since              TIMESTAMPTZ,
    updated_at                 TIMESTAMPTZ NOT NULL,
    updated_by_user_id         TEXT
);

CREATE TABLE loyalty_outbox (
    id               TEXT PRIMARY KEY,
    tenant_id        TEXT NOT NULL,
    command          TEXT NOT NULL,
    reference_id     TEXT NOT NULL,
    payload_json     TEXT,
    status           TEXT NOT NULL,
    attempt_count    INTEGER NOT NULL DEFAULT 0,
    max_attempts     INTEGER NOT NULL,
    next_attempt_at  TIMESTAMPTZ,
    idempotency_key  TEXT NOT NULL,
    result_json      TEXT,
    last_error       TEXT,
    created_at       TIMESTAMPTZ NOT NULL,
    sent_at          TIMESTAMPTZ,
    UNIQUE (tenant_id, idempotency_key)
);
CREATE INDEX ix_loyalty_outbox_status ON loyalty_outbox (status, next_attempt_at);

CREATE TABLE loyalty_sale_feed (
    tenant_id        TEXT NOT NULL,
    sale_id          TEXT NOT NULL,
    kind             TEXT NOT NULL,
    payload_json     TEXT NOT NULL,
    status           TEXT NOT NULL,
    attempts         BIGINT NOT NULL DEFAULT 0,
    next_attempt_at  TIMESTAMPTZ,
    last_error       TEXT,
    created_at       TIMESTAMPTZ NOT NULL,
    updated_at       TIMESTAMPTZ NOT NULL,
    PRIMARY KEY (tenant_id, sale_id, kind)
);

-- Platformdan (uygulama/kafe) gelen ve adisyona bağlanan siparişler; süpürücü bu adisyonların satışlarını FEED etmez.
CREATE TABLE loyalty_platform_orders (
    id          TEXT PRIMARY KEY,
    tenant_id   TEXT NOT NULL,
    check_id    TEXT,
    created_at  TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_loyalty_platform_orders_check ON loyalty_platform_orders (check_id);

-- Tek terminalli eski durum (id=1); terminal başına duruma ilk açılışta bir kez kopyalanır.
CREATE TABLE pos_notification_cursor (
    id              INTEGER PRIMARY KEY,
    cursor_value    BIGINT NOT NULL DEFAULT 0,
    updated_at_utc  TEXT
);

CREATE TABLE pos_notification_terminal_cursor (
    terminal_key    TEXT PRIMARY KEY,
    cursor_value    BIGINT NOT NULL DEFAULT 0,
    updated_at_utc  TEXT NOT NULL
);

CREATE TABLE pos_notification_state (
    notification_id      TEXT PRIMARY KEY,
    server_seq           BIGINT NOT NULL DEFAULT 0,
    title                TEXT NOT NULL,
    body                 TEXT NOT NULL,
    severity             TEXT NOT NULL,
    display_mode         TEXT NOT NULL,
    type                 TEXT NOT NULL,
    action_url           TEXT,
    actions_json         TEXT,
    show_once            INTEGER NOT NULL DEFAULT 0,
    require_ack          INTEGER NOT NULL DEFAULT 0,
    starts_at_utc        TEXT,
    expires_at_utc       TEXT,
    received_at_utc      TEXT NOT NULL,
    displayed_at_utc     TEXT,
    seen_at_utc          TEXT,
    acknowledged_at_utc  TEXT,
    delivered_synced     INTEGER NOT NULL DEFAULT 0,
    seen_synced          INTEGER NOT NULL DEFAULT 0,
    ack_synced           INTEGER NOT NULL DEFAULT 0,
    dismissed            INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE pos_notification_terminal_state (
    terminal_key         TEXT NOT NULL,
    notification_id      TEXT NOT NULL,
    server_seq           BIGINT NOT NULL DEFAULT 0,
    title                TEXT NOT NULL,
    body                 TEXT NOT NULL,
    severity             TEXT NOT NULL,
    display_mode         TEXT NOT NULL,
    type                 TEXT NOT NULL,
    action_url           TEXT,
    actions_json         TEXT,
    show_once            INTEGER NOT NULL DEFAULT 0,
    require_ack          INTEGER NOT NULL DEFAULT 0,
    starts_at_utc        TEXT,
    expires_at_utc       TEXT,
    received_at_utc      TEXT NOT NULL,
    displayed_at_utc     TEXT,
    seen_at_utc          TEXT,
    acknowledged_at_utc  TEXT,
    delivered_synced     INTEGER NOT NULL DEFAULT 0,
    seen_synced          INTEGER NOT NULL DEFAULT 0,
    ack_synced           INTEGER NOT NULL DEFAULT 0,
    dismissed            INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (terminal_key, notification_id)
);

-- Kurye ayarları, hesap hareketleri ve mutabakatlar (CourierAccountService, CourierSettlementService).
CREATE TABLE courier_settings (
    branch_id         TEXT PRIMARY KEY,
    tenant_id         TEXT NOT NULL,
    dispatch_enabled  INTEGER NOT NULL DEFAULT 0,
    updated_at        TIMESTAMPTZ NOT NULL
);

CREATE TABLE courier_operation_requests (
    tenant_id          TEXT NOT NULL,
    operation_type     TEXT NOT NULL,
    client_request_id  TEXT NOT NULL,
    entity_id          TEXT,
    request_hash       TEXT NOT NULL,
    status_code        INTEGER NOT NULL,
    response_json      TEXT,
    created_at         TIMESTAMPTZ NOT NULL,
    PRIMARY KEY (tenant_id, operation_type, client_request_id)
);

CREATE TABLE courier_settlements (
    id                     TEXT PRIMARY KEY,
    tenant_id              TEXT NOT NULL,
    branch_id              TEXT NOT NULL,
    courier_id             TEXT NOT NULL,
    status                 TEXT NOT NULL,
    business_date          DATE,
    expected_cash          BIGINT NOT NULL DEFAULT 0,
    received_cash          BIGINT NOT NULL DEFAULT 0,
    difference             BIGINT NOT NULL DEFAULT 0,
    opened_by_user_id      TEXT,
    received_by_user_id    TEXT,
    receiving_terminal_id  TEXT,
    note                   TEXT,
    client_request_id      TEXT,
    opened_at              TIMESTAMPTZ NOT NULL,
    closed_at              TIMESTAMPTZ,
    cancelled_at           TIMESTAMPTZ,
    created_at             TIMESTAMPTZ NOT NULL,
    updated_at             TIMESTAMPTZ NOT NULL,
    version                BIGINT NOT NULL DEFAULT 1
);
CREATE INDEX ix_courier_settlements_courier ON courier_settlements (tenant_id, courier_id, status);

CREATE TABLE courier_settlement_allocations (
    id             TEXT PRIMARY KEY,
    settlement_id  TEXT NOT NULL,
    dispatch_id    TEXT NOT NULL,
    expected_cash  BIGINT NOT NULL,
    settled_cash   BIGINT NOT NULL DEFAULT 0,
    created_at     TIMESTAMPTZ NOT NULL,
    updated_at     TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_courier_settlement_allocations_dispatch ON courier_settlement_allocations (dispatch_id);

CREATE TABLE courier_account_entries (
    id                    TEXT PRIMARY KEY,
    tenant_id             TEXT NOT NULL,
    branch_id             TEXT NOT NULL,
    courier_id            TEXT NOT NULL,
    dispatch_id           TEXT,
    settlement_id         TEXT,
    entry_type            TEXT NOT NULL,
    direction             TEXT NOT NULL,
    amount                BIGINT NOT NULL,
    currency              TEXT,
    reference_type        TEXT,
    reference_id          TEXT,
    description           TEXT,
    actor_user_id         TEXT,
    origin_device_id      TEXT,
    client_request_id     TEXT,
    reversal_of_entry_id  TEXT,
    business_date         DATE,
    created_at            TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_courier_account_entries_courier ON courier_account_entries (tenant_id, courier_id);

INSERT INTO schema_migrations (version, applied_at) VALUES ('0720_loyalty_notifications', CURRENT_TIMESTAMP);
