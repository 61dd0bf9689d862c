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

INSERT INTO schema_migrations (version, applied_at) VALUES ('0630_cloud_commands', CURRENT_TIMESTAMP);
