-- Restoran salonları ve masaları: restoran sektörüyle ilk kurulum (ve masa sayısı ayarı) "Salon"
-- salonunu ve "Masa N" masalarını buraya yazar.

CREATE TABLE restaurant_halls (
    id          TEXT PRIMARY KEY,
    tenant_id   TEXT NOT NULL,
    branch_id   TEXT NOT NULL,
    name        TEXT NOT NULL,
    sort_order  INTEGER NOT NULL DEFAULT 0,
    created_at  TIMESTAMPTZ NOT NULL,
    updated_at  TIMESTAMPTZ NOT NULL,
    deleted_at  TIMESTAMPTZ
);

CREATE TABLE restaurant_tables (
    id          TEXT PRIMARY KEY,
    tenant_id   TEXT NOT NULL,
    branch_id   TEXT NOT NULL,
    hall_id     TEXT NOT NULL REFERENCES restaurant_halls (id),
    name        TEXT NOT NULL,
    sort_order  INTEGER NOT NULL DEFAULT 0,
    is_active   INTEGER NOT NULL DEFAULT 1,
    created_at  TIMESTAMPTZ NOT NULL,
    updated_at  TIMESTAMPTZ NOT NULL,
    deleted_at  TIMESTAMPTZ
);

INSERT INTO schema_migrations (version, applied_at) VALUES ('0600_restaurant_tables', CURRENT_TIMESTAMP);
