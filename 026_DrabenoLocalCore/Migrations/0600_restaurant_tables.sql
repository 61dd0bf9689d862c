-- Restoran salonları ve masaları: restoran sektörüyle ilk kurulum (ve masa sayısı ayarı) "Salon"
-- salonunu ve "Masa N" masalarını buraya yazar.

CREATE TABLE restaurant_halls (
    id          TEXT PRIMARY KEY,
    tenant_id   TEXT NOT NULL,
    branch_id   TEXT NOT NULL,
    name        TEXT NOT NULL,
    code        TEXT,
    description TEXT,
    is_active   INTEGER NOT NULL DEFAULT 1,
    is_default  INTEGER NOT NULL DEFAULT 0,
    sort_order  INTEGER NOT NULL DEFAULT 0,
    row_version BIGINT NOT NULL DEFAULT 1,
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
    code        TEXT,
    -- Masa kartı ve kat planı: varsayılanlar /restaurant/table-defaults'un satırsız değerleri.
    capacity    INTEGER NOT NULL DEFAULT 4,
    table_type  TEXT NOT NULL DEFAULT 'STANDARD',
    shape       TEXT NOT NULL DEFAULT 'square',
    custom_color TEXT,
    pos_x       DOUBLE PRECISION,
    pos_y       DOUBLE PRECISION,
    width       DOUBLE PRECISION,
    height      DOUBLE PRECISION,
    rotation    DOUBLE PRECISION,
    cleaning    INTEGER NOT NULL DEFAULT 0,
    -- QR/garson çağrısı: masa kartı rozeti (zaman "O" biçimli metin olarak yazılır).
    service_call_at   TEXT,
    service_call_kind TEXT,
    sort_order  INTEGER NOT NULL DEFAULT 0,
    is_active   INTEGER NOT NULL DEFAULT 1,
    row_version BIGINT NOT NULL DEFAULT 1,
    created_at  TIMESTAMPTZ NOT NULL,
    updated_at  TIMESTAMPTZ NOT NULL,
    deleted_at  TIMESTAMPTZ
);

INSERT INTO schema_migrations (version, applied_at) VALUES ('0600_restaurant_tables', CURRENT_TIMESTAMP);
