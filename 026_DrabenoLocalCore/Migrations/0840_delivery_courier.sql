-- Paket servis ve kurye: kurye çıkışının olay günlüğü ve kapıda tahsil beklentileri, dış kurye firması
-- işleri ve giden kuyruğu, teslimatta ödeme yöntemi düzeltmeleri, teslimat bölgeleri ve adisyonun
-- teslimat açıklaması/notu. Tutarlar kuruş BIGINT.

-- Çıkış başına sıralı olaylar (seq = çıkışın en büyüğü + 1).
CREATE TABLE courier_dispatch_events (
    id                   TEXT PRIMARY KEY,
    tenant_id            TEXT NOT NULL,
    branch_id            TEXT,
    dispatch_id          TEXT NOT NULL,
    seq                  BIGINT NOT NULL,
    event_type           TEXT NOT NULL,
    courier_id           TEXT,
    previous_courier_id  TEXT,
    actor_user_id        TEXT,
    device_id            TEXT,
    reason               TEXT,
    metadata_json        TEXT,
    occurred_at          TIMESTAMPTZ NOT NULL,
    created_at           TIMESTAMPTZ NOT NULL,
    UNIQUE (dispatch_id, seq)
);

CREATE TABLE courier_dispatch_payment_expectations (
    id               TEXT PRIMARY KEY,
    dispatch_id      TEXT NOT NULL,
    payment_method   TEXT NOT NULL,
    expected_amount  BIGINT NOT NULL,
    created_at       TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_courier_dispatch_payment_expectations_dispatch ON courier_dispatch_payment_expectations (dispatch_id);

-- Dış kurye firmasına verilen iş ve hub'dan gelen son durumu.
CREATE TABLE courier_external_jobs (
    id                     TEXT PRIMARY KEY,
    tenant_id              TEXT NOT NULL,
    branch_id              TEXT,
    dispatch_id            TEXT NOT NULL,
    company_code           TEXT,
    hub_job_id             TEXT,
    external_status        TEXT NOT NULL,
    last_revision          BIGINT NOT NULL DEFAULT 0,
    courier_name           TEXT,
    courier_phone          TEXT,
    courier_external_id    TEXT,
    estimated_delivery_at  TIMESTAMPTZ,
    collected_method       TEXT,
    collected_amount       BIGINT,
    last_error             TEXT,
    last_event_at          TIMESTAMPTZ,
    created_at             TIMESTAMPTZ NOT NULL,
    updated_at             TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_courier_external_jobs_dispatch ON courier_external_jobs (dispatch_id);
CREATE UNIQUE INDEX ux_courier_external_jobs_hub ON courier_external_jobs (tenant_id, hub_job_id);

-- CourierExternalWorker'ın gönderdiği CREATE/CANCEL komutları.
CREATE TABLE courier_outbox (
    id               TEXT PRIMARY KEY,
    tenant_id        TEXT NOT NULL,
    branch_id        TEXT,
    dispatch_id      TEXT NOT NULL,
    external_job_id  TEXT NOT NULL REFERENCES courier_external_jobs (id),
    command          TEXT NOT NULL,
    status           TEXT NOT NULL,
    attempt_count    BIGINT NOT NULL DEFAULT 0,
    max_attempts     BIGINT NOT NULL DEFAULT 8,
    next_attempt_at  TIMESTAMPTZ,
    last_error       TEXT,
    sent_at          TIMESTAMPTZ,
    created_at       TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_courier_outbox_status ON courier_outbox (status, next_attempt_at);
CREATE INDEX ix_courier_outbox_job ON courier_outbox (external_job_id, command);

-- Sipariş anında ödenmiş paket siparişinde ödeme yönteminin düzeltilmesi (istemci isteği kimliğiyle tekrarsız).
CREATE TABLE delivery_payment_corrections (
    id                 TEXT PRIMARY KEY,
    tenant_id          TEXT NOT NULL,
    branch_id          TEXT NOT NULL,
    terminal_id        TEXT,
    check_id           TEXT NOT NULL,
    sale_id            TEXT,
    from_method        TEXT NOT NULL,
    to_method          TEXT NOT NULL,
    amount             BIGINT NOT NULL,
    reason             TEXT,
    user_id            TEXT,
    client_request_id  TEXT,
    created_at         TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_delivery_payment_corrections_check ON delivery_payment_corrections (check_id);
CREATE UNIQUE INDEX ux_delivery_payment_corrections_request ON delivery_payment_corrections (tenant_id, client_request_id);

CREATE TABLE restaurant_delivery_zones (
    id                TEXT PRIMARY KEY,
    tenant_id         TEXT NOT NULL,
    branch_id         TEXT NOT NULL,
    name              TEXT NOT NULL,
    fee               BIGINT NOT NULL DEFAULT 0,
    min_order_amount  BIGINT NOT NULL DEFAULT 0,
    is_active         INTEGER NOT NULL DEFAULT 1,
    sort_order        BIGINT NOT NULL DEFAULT 0,
    created_at        TIMESTAMPTZ NOT NULL,
    updated_at        TIMESTAMPTZ NOT NULL,
    deleted_at        TIMESTAMPTZ
);
CREATE INDEX ix_restaurant_delivery_zones_branch ON restaurant_delivery_zones (tenant_id, branch_id);

ALTER TABLE restaurant_checks ADD COLUMN delivery_description_snapshot TEXT;
ALTER TABLE restaurant_checks ADD COLUMN delivery_note TEXT;

INSERT INTO schema_migrations (version, applied_at) VALUES ('0840_delivery_courier', CURRENT_TIMESTAMP);
