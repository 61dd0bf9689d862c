-- Online pazar yeri bağlantıları: şube ve sağlayıcı başına bir satır (OnlineMarketplaceRepository);
-- vardiya kapanışında gün sonu kapatılacak platformlar buradan okunur.

CREATE TABLE online_marketplace_connections (
    id                      TEXT PRIMARY KEY,
    tenant_id               TEXT NOT NULL,
    branch_id               TEXT NOT NULL,
    provider_code           TEXT NOT NULL,
    display_name            TEXT NOT NULL,
    integration_mode        TEXT NOT NULL DEFAULT 'UNKNOWN',
    is_enabled              INTEGER NOT NULL DEFAULT 1,
    provider_store_id       TEXT,
    auto_accept             INTEGER NOT NULL DEFAULT 1,
    default_prep_minutes    BIGINT NOT NULL DEFAULT 0,
    capabilities_json       TEXT,
    health_status           TEXT NOT NULL DEFAULT 'DISCONNECTED',
    last_event_at           TIMESTAMPTZ,
    last_pull_cursor        TEXT,
    api_secret_protected    TEXT,
    notify_sound            INTEGER NOT NULL DEFAULT 1,
    notify_windows          INTEGER NOT NULL DEFAULT 1,
    bring_to_front          INTEGER NOT NULL DEFAULT 1,
    close_on_end_of_day     INTEGER NOT NULL DEFAULT 0,
    auto_ready_mode         TEXT NOT NULL DEFAULT 'PREP_TIME',
    auto_picked_up_minutes  BIGINT,
    commission_rate_bp      BIGINT NOT NULL DEFAULT 0,
    commission_fixed_minor  BIGINT NOT NULL DEFAULT 0,
    service_user_id         TEXT,
    row_version             BIGINT NOT NULL DEFAULT 1,
    created_at              TIMESTAMPTZ NOT NULL,
    updated_at              TIMESTAMPTZ NOT NULL,
    deleted_at              TIMESTAMPTZ,
    UNIQUE (branch_id, provider_code)
);

INSERT INTO schema_migrations (version, applied_at) VALUES ('0650_online_connections', CURRENT_TIMESTAMP);
