-- Bulut komutları: CommandProcessor'ın işlediği her komutun terminal sonucu. Geri gelen komut
-- yeniden çalıştırılmaz, kayıtlı sonuç yeniden ACK'lenir; acked_at NULL olanların ACK'i yeniden denenir.

CREATE TABLE processed_commands (
    command_id         TEXT PRIMARY KEY,
    command_type       TEXT NOT NULL,
    status             TEXT NOT NULL,
    result_json        TEXT,
    aggregate_version  BIGINT,
    error_code         TEXT,
    error_message      TEXT,
    processed_at       TIMESTAMPTZ NOT NULL,
    acked_at           TIMESTAMPTZ,
    attempt            INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX ix_processed_commands_unacked ON processed_commands (acked_at, processed_at);

-- Komutların scope'u (CommandScopeResolver): kurulumun Patron ayar satırı sistem kullanıcısını önbellekler;
-- sistem kullanıcıları (tenant_id, username) tekilliğine dayanarak ON CONFLICT ile yazılır.
CREATE TABLE patron_installation_settings (
    id                        TEXT PRIMARY KEY,
    tenant_id                 TEXT NOT NULL UNIQUE,
    installation_id           TEXT NOT NULL,
    patron_app_enabled        BOOLEAN NOT NULL DEFAULT FALSE,
    service_secret_protected  TEXT,
    store_slug                TEXT,
    hostname                  TEXT,
    patron_base_domain        TEXT,
    tunnel_id                 TEXT,
    gateway_status            TEXT,
    agent_status              TEXT,
    tunnel_status             TEXT,
    gateway_version           TEXT,
    agent_version             TEXT,
    cloudflared_version       TEXT,
    last_error                TEXT,
    last_heartbeat_at         TIMESTAMPTZ,
    last_connected_at         TIMESTAMPTZ,
    suspended_at              TIMESTAMPTZ,
    system_user_id            TEXT,
    created_at                TIMESTAMPTZ NOT NULL,
    updated_at                TIMESTAMPTZ NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_users_tenant_username ON users (tenant_id, username);

INSERT INTO schema_migrations (version, applied_at) VALUES ('0630_cloud_commands', CURRENT_TIMESTAMP);
