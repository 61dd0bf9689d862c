-- Client kasa modu: ana kasanın ürettiği tek kullanımlık eşleşme kodları (ClientDeviceService).
CREATE TABLE IF NOT EXISTS client_pairing_codes (
    id                  TEXT PRIMARY KEY,
    tenant_id           TEXT NOT NULL,
    branch_id           TEXT NOT NULL,
    terminal_id         TEXT,
    code_hash           TEXT NOT NULL,
    name                TEXT,
    created_by_user_id  TEXT,
    expires_at          TIMESTAMPTZ NOT NULL,
    used_at             TIMESTAMPTZ,
    device_id           TEXT,
    created_at          TIMESTAMPTZ NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_client_pairing_codes_hash ON client_pairing_codes (code_hash);

INSERT INTO schema_migrations (version, applied_at) VALUES ('0920_client_mode', CURRENT_TIMESTAMP);
