-- WhatsApp siparişi: şube ayarları, sohbetler, mesajlar (gelen/giden kuyruk) ve sipariş taslakları.
CREATE TABLE whatsapp_settings (
    tenant_id              TEXT NOT NULL,
    branch_id              TEXT NOT NULL,
    bot_enabled            BOOLEAN NOT NULL DEFAULT TRUE,
    allow_delivery         BOOLEAN NOT NULL DEFAULT TRUE,
    allow_pickup           BOOLEAN NOT NULL DEFAULT TRUE,
    allow_cash             BOOLEAN NOT NULL DEFAULT TRUE,
    allow_card             BOOLEAN NOT NULL DEFAULT TRUE,
    staff_pause_minutes    BIGINT NOT NULL DEFAULT 30,
    draft_ttl_minutes      BIGINT NOT NULL DEFAULT 120,
    stale_message_minutes  BIGINT NOT NULL DEFAULT 30,
    welcome_text           TEXT,
    ordering_paused        BOOLEAN NOT NULL DEFAULT FALSE,
    ordering_paused_until  TIMESTAMPTZ,
    updated_at             TIMESTAMPTZ NOT NULL,
    PRIMARY KEY (tenant_id, branch_id)
);

CREATE TABLE whatsapp_conversations (
    id                 TEXT PRIMARY KEY,
    tenant_id          TEXT NOT NULL,
    branch_id          TEXT NOT NULL,
    chat_key           TEXT NOT NULL,
    phone_normalized   TEXT,
    display_name       TEXT,
    customer_id        TEXT,
    pending_json       TEXT,
    needs_staff        INTEGER NOT NULL DEFAULT 0,
    bot_paused_until   TIMESTAMPTZ,
    paused_by_user_id  TEXT,
    last_inbound_at    TIMESTAMPTZ,
    last_outbound_at   TIMESTAMPTZ,
    created_at         TIMESTAMPTZ NOT NULL,
    updated_at         TIMESTAMPTZ NOT NULL,
    row_version        BIGINT NOT NULL DEFAULT 1,
    UNIQUE (tenant_id, branch_id, chat_key)
);

CREATE TABLE whatsapp_messages (
    id                 TEXT PRIMARY KEY,
    tenant_id          TEXT NOT NULL,
    conversation_id    TEXT NOT NULL,
    direction          TEXT NOT NULL,
    author             TEXT NOT NULL,
    wa_message_id      TEXT,
    client_message_id  TEXT,
    kind               TEXT NOT NULL DEFAULT 'text',
    body               TEXT,
    send_status        TEXT,
    send_error         TEXT,
    sent_at            TIMESTAMPTZ,
    created_at         TIMESTAMPTZ NOT NULL
);
CREATE UNIQUE INDEX ux_whatsapp_messages_wa ON whatsapp_messages (conversation_id, wa_message_id) WHERE wa_message_id IS NOT NULL;
CREATE UNIQUE INDEX ux_whatsapp_messages_client ON whatsapp_messages (tenant_id, client_message_id) WHERE client_message_id IS NOT NULL;
CREATE INDEX ix_whatsapp_messages_conversation ON whatsapp_messages (conversation_id, created_at);

CREATE TABLE whatsapp_order_drafts (
    id                 TEXT PRIMARY KEY,
    tenant_id          TEXT NOT NULL,
    branch_id          TEXT NOT NULL,
    conversation_id    TEXT NOT NULL,
    status             TEXT NOT NULL,
    lines_json         TEXT NOT NULL DEFAULT '[]',
    fulfillment        TEXT,
    delivery_zone_id   TEXT,
    address_text       TEXT,
    address_confirmed  INTEGER NOT NULL DEFAULT 0,
    payment_method     TEXT,
    pickup_minutes     BIGINT,
    quote_hash         TEXT,
    quote_total        BIGINT,
    online_order_id    TEXT,
    submitted_at       TIMESTAMPTZ,
    created_at         TIMESTAMPTZ NOT NULL,
    updated_at         TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_whatsapp_order_drafts_conversation ON whatsapp_order_drafts (conversation_id, status);

INSERT INTO schema_migrations (version, applied_at) VALUES ('0910_online_whatsapp', CURRENT_TIMESTAMP);
