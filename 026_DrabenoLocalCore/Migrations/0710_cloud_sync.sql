-- Bulut senkron: cihaz başına bulut ayarı (CloudSyncSettingsStore; bayraklar 0/1 INTEGER),
-- outbox push imleci (OutboxSyncRepository), master ilk dolum ilerlemesi (BootstrapEnqueuer) ve
-- bulutun istediği snapshot bölümlerinin durumu (RequestSnapshotHandler).

CREATE TABLE cloud_sync_settings (
    id                                TEXT PRIMARY KEY,
    enabled                           INTEGER NOT NULL DEFAULT 0,
    base_url                          TEXT NOT NULL DEFAULT '',
    device_secret                     TEXT NOT NULL DEFAULT '',
    device_secret_protected           TEXT,
    device_secret_previous_protected  TEXT,
    device_secret_rotated_at          TIMESTAMPTZ,
    device_secret_fingerprint         TEXT,
    updated_at                        TIMESTAMPTZ NOT NULL
);

CREATE TABLE sync_cursors (
    tenant_id        TEXT NOT NULL DEFAULT '',
    branch_id        TEXT NOT NULL DEFAULT '',
    channel          TEXT NOT NULL,
    cursor_value     TEXT,
    last_success_at  TIMESTAMPTZ,
    last_error       TEXT,
    updated_at       TIMESTAMPTZ NOT NULL,
    PRIMARY KEY (tenant_id, channel)
);

CREATE TABLE cloud_bootstrap_state (
    section       TEXT PRIMARY KEY,
    cursor_value  TEXT NOT NULL DEFAULT '',
    done          INTEGER NOT NULL DEFAULT 0,
    updated_at    TIMESTAMPTZ NOT NULL
);

CREATE TABLE snapshot_sections (
    section       TEXT PRIMARY KEY,
    state         TEXT NOT NULL,
    command_id    TEXT,
    event_count   BIGINT NOT NULL DEFAULT 0,
    requested_at  TIMESTAMPTZ,
    completed_at  TIMESTAMPTZ,
    last_error    TEXT,
    updated_at    TIMESTAMPTZ NOT NULL
);

-- Outbox push (OutboxSyncRepository): kiralama, geri çekilme, hata sınıfı ve gönderim zamanı.
ALTER TABLE outbox_events ADD COLUMN claimed_by TEXT;
ALTER TABLE outbox_events ADD COLUMN claimed_until TIMESTAMPTZ;
ALTER TABLE outbox_events ADD COLUMN next_attempt_at TIMESTAMPTZ;
ALTER TABLE outbox_events ADD COLUMN last_error TEXT;
ALTER TABLE outbox_events ADD COLUMN failure_category TEXT;
ALTER TABLE outbox_events ADD COLUMN sent_at TIMESTAMPTZ;

INSERT INTO schema_migrations (version, applied_at) VALUES ('0710_cloud_sync', CURRENT_TIMESTAMP);
