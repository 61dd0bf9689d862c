-- Kiracı logosu gibi paylaşılan görsellerin veritabanı kopyası (SharedImageStore); disk önbelleği
-- silinse de görsel buradan geri yazılır. 0200 ile aynı kurallar: zamanlar TIMESTAMPTZ.
CREATE TABLE tenant_image_blobs (
    kind          TEXT NOT NULL,
    file_name     TEXT NOT NULL,
    tenant_id     TEXT NOT NULL,
    content_type  TEXT NOT NULL,
    byte_size     BIGINT NOT NULL,
    content       BYTEA NOT NULL,
    created_at    TIMESTAMPTZ NOT NULL,
    PRIMARY KEY (kind, file_name, tenant_id)
);

INSERT INTO schema_migrations (version, applied_at) VALUES ('0210_content_firm', CURRENT_TIMESTAMP);
