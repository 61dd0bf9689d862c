-- Katalog ve reçeteler: ürünün raf ömrü ve tedarikçisi, varyant oluşturma zamanı, tartılı ürün barkod öneki,
-- şişe profilleri, birim dönüşümleri, katalog revizyonu; reçete sürümleri, kalemleri ve zamanlanmış
-- yayınları, üretim kayıtları ve şubenin reçete ayarları. Miktarlar ×1000 BIGINT, tutarlar kuruş BIGINT.

ALTER TABLE products ADD COLUMN default_shelf_life_days BIGINT;
ALTER TABLE products ADD COLUMN supplier_id TEXT;

ALTER TABLE product_variants ADD COLUMN created_at TIMESTAMPTZ;

ALTER TABLE barcode_profile_settings ADD COLUMN weighted_product_prefix TEXT;

-- Açık şişe tartımı için şişe hacmi ve dolu/boş ağırlıkları (ürün başına bir satır).
CREATE TABLE product_bottle_profiles (
    tenant_id       TEXT NOT NULL,
    product_id      TEXT NOT NULL,
    volume_ml       BIGINT NOT NULL,
    full_weight_g   BIGINT,
    empty_weight_g  BIGINT,
    serving_ml      BIGINT,
    updated_at      TIMESTAMPTZ NOT NULL,
    PRIMARY KEY (tenant_id, product_id)
);

-- Ürün başına birim dönüşümü (from_qty from_unit = to_qty to_unit). Zamanları RecipeEndpoints ISO 8601 metni
-- olarak yazar.
CREATE TABLE product_unit_conversions (
    id           TEXT PRIMARY KEY,
    tenant_id    TEXT NOT NULL,
    product_id   TEXT NOT NULL,
    from_unit    TEXT NOT NULL,
    from_qty     BIGINT NOT NULL,
    to_unit      TEXT NOT NULL,
    to_qty       BIGINT NOT NULL,
    row_version  BIGINT NOT NULL DEFAULT 1,
    created_at   TEXT NOT NULL,
    updated_at   TEXT NOT NULL,
    deleted_at   TEXT
);
CREATE INDEX ix_product_unit_conversions_product ON product_unit_conversions (tenant_id, product_id);

CREATE TABLE catalog_revisions (
    tenant_id  TEXT PRIMARY KEY,
    revision   BIGINT NOT NULL DEFAULT 0
);

-- Reçetenin yayınlanmış sürümleri ve kalemleri; restaurant_recipes geçerli sürümü gösterir.
ALTER TABLE restaurant_recipes ADD COLUMN current_version_id TEXT;
ALTER TABLE restaurant_recipes ADD COLUMN effective_from TIMESTAMPTZ;

CREATE TABLE recipe_versions (
    id                   TEXT PRIMARY KEY,
    tenant_id            TEXT NOT NULL,
    recipe_id            TEXT NOT NULL,
    product_id           TEXT NOT NULL,
    version              BIGINT NOT NULL,
    name                 TEXT NOT NULL,
    effective_from       TIMESTAMPTZ,
    yield_qty            BIGINT NOT NULL DEFAULT 1000,
    yield_unit           TEXT NOT NULL DEFAULT 'ADET',
    portion_count        BIGINT NOT NULL DEFAULT 1,
    prep_loss_bp         BIGINT NOT NULL DEFAULT 0,
    cook_loss_bp         BIGINT NOT NULL DEFAULT 0,
    notes                TEXT,
    cost_snapshot_minor  BIGINT,
    published_by         TEXT,
    published_at         TIMESTAMPTZ,
    command_id           TEXT,
    source               TEXT,
    created_at           TIMESTAMPTZ NOT NULL,
    UNIQUE (recipe_id, version)
);
CREATE INDEX ix_recipe_versions_product ON recipe_versions (tenant_id, product_id);

CREATE TABLE recipe_version_items (
    id                        TEXT PRIMARY KEY,
    tenant_id                 TEXT NOT NULL,
    version_id                TEXT NOT NULL REFERENCES recipe_versions (id),
    component_product_id      TEXT NOT NULL,
    quantity                  BIGINT NOT NULL,
    unit                      TEXT NOT NULL,
    waste_bp                  BIGINT NOT NULL DEFAULT 0,
    sort_order                BIGINT NOT NULL DEFAULT 0,
    unit_cost_snapshot_minor  BIGINT,
    line_cost_snapshot_minor  BIGINT,
    created_at                TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_recipe_version_items_version ON recipe_version_items (version_id);

-- İleri tarihli sürüm yayını (SCHEDULED → uygulanır ya da CANCELLED).
CREATE TABLE recipe_schedules (
    id            TEXT PRIMARY KEY,
    tenant_id     TEXT NOT NULL,
    branch_id     TEXT,
    recipe_id     TEXT NOT NULL,
    product_id    TEXT NOT NULL,
    version_id    TEXT NOT NULL,
    version       BIGINT NOT NULL,
    effective_at  TIMESTAMPTZ NOT NULL,
    command_id    TEXT,
    status        TEXT NOT NULL,
    last_error    TEXT,
    created_at    TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_recipe_schedules_recipe ON recipe_schedules (recipe_id, status);

-- Üretim (yarı mamul): çıktı ürünü stoğa girer, bileşenler düşülür (zamanlar ISO 8601 metni).
CREATE TABLE restaurant_productions (
    id                 TEXT PRIMARY KEY,
    tenant_id          TEXT NOT NULL,
    branch_id          TEXT NOT NULL,
    warehouse_id       TEXT,
    output_product_id  TEXT NOT NULL,
    output_qty         BIGINT NOT NULL,
    output_unit        TEXT NOT NULL,
    recipe_id          TEXT,
    recipe_version     BIGINT,
    total_cost         BIGINT NOT NULL DEFAULT 0,
    note               TEXT,
    produced_by        TEXT,
    occurred_at        TEXT NOT NULL,
    created_at         TEXT NOT NULL
);

CREATE TABLE restaurant_production_items (
    id                    TEXT PRIMARY KEY,
    production_id         TEXT NOT NULL REFERENCES restaurant_productions (id),
    component_product_id  TEXT NOT NULL,
    quantity              BIGINT NOT NULL,
    unit                  TEXT NOT NULL,
    unit_cost             BIGINT NOT NULL DEFAULT 0,
    total_cost            BIGINT NOT NULL DEFAULT 0
);
CREATE INDEX ix_restaurant_production_items_production ON restaurant_production_items (production_id);

-- Şubenin reçete ayarları (satır yoksa RecipeEndpoints aynı varsayılanları döner).
ALTER TABLE branch_restaurant_settings ADD COLUMN recipe_enabled INTEGER NOT NULL DEFAULT 1;
ALTER TABLE branch_restaurant_settings ADD COLUMN recipe_default_warehouse_id TEXT;
ALTER TABLE branch_restaurant_settings ADD COLUMN target_food_cost_bp BIGINT NOT NULL DEFAULT 3000;
ALTER TABLE branch_restaurant_settings ADD COLUMN recipe_allow_negative_stock INTEGER NOT NULL DEFAULT 1;
ALTER TABLE branch_restaurant_settings ADD COLUMN recipe_deduction_timing TEXT NOT NULL DEFAULT 'check_close';
ALTER TABLE branch_restaurant_settings ADD COLUMN recipe_cancel_prepared_policy TEXT NOT NULL DEFAULT 'ask';
ALTER TABLE branch_restaurant_settings ADD COLUMN recipe_advanced_cost_enabled INTEGER NOT NULL DEFAULT 0;

INSERT INTO schema_migrations (version, applied_at) VALUES ('0830_catalog_recipes', CURRENT_TIMESTAMP);
