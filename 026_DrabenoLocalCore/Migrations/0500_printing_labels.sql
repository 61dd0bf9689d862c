-- Yazdırma ve etiket şeması: fiş yazıcı profilleri ve rolleri, yazdırma işleri ve günlüğü, belge
-- yazdırma anahtarları, hazırlık bilgi noktaları; etiket şablonları, etiket yazıcı profilleri,
-- etiket işleri ve kalemleri, etiket görselleri, A4 düzenleri, satış/hazırlama etiketi işleri, raf
-- etiketi takibi. Bayraklar 0/1 INTEGER, zamanlar TIMESTAMPTZ, kimlikler ULID metni.

CREATE TABLE printer_profiles (
    id                     TEXT PRIMARY KEY,
    tenant_id              TEXT NOT NULL,
    branch_id              TEXT NOT NULL,
    terminal_id            TEXT NOT NULL,
    name                   TEXT NOT NULL,
    role                   TEXT NOT NULL,
    connection_type        TEXT NOT NULL,
    is_default             INTEGER NOT NULL,
    is_active              INTEGER NOT NULL,
    windows_printer_name   TEXT,
    usb_vendor_id          INTEGER,
    usb_product_id         INTEGER,
    usb_interface          INTEGER NOT NULL,
    usb_endpoint           INTEGER,
    host                   TEXT,
    port                   INTEGER NOT NULL,
    connect_timeout_ms     INTEGER NOT NULL,
    print_timeout_ms       INTEGER NOT NULL,
    paper_width_mm         INTEGER NOT NULL,
    characters_per_line    INTEGER NOT NULL,
    encoding               TEXT NOT NULL,
    code_page_number       INTEGER NOT NULL,
    cut_enabled            INTEGER NOT NULL,
    cut_type               TEXT NOT NULL,
    feed_lines_before_cut  INTEGER NOT NULL,
    drawer_enabled         INTEGER NOT NULL,
    drawer_open_on         TEXT NOT NULL,
    drawer_pin             INTEGER NOT NULL,
    drawer_pulse_on_ms     INTEGER NOT NULL,
    drawer_pulse_off_ms    INTEGER NOT NULL,
    auto_print             INTEGER NOT NULL,
    copies                 INTEGER NOT NULL,
    header_text            TEXT,
    footer_text            TEXT,
    logo_base64            TEXT,
    logo_width_px          INTEGER NOT NULL,
    raster_font_scale      INTEGER NOT NULL,
    raster_font_pt         INTEGER NOT NULL,
    is_global_default      INTEGER NOT NULL,
    is_shared              INTEGER NOT NULL,
    created_at             TIMESTAMPTZ NOT NULL,
    updated_at             TIMESTAMPTZ NOT NULL,
    deleted_at             TIMESTAMPTZ,
    row_version            BIGINT NOT NULL
);
CREATE INDEX ix_printer_profiles_scope ON printer_profiles (tenant_id, branch_id, terminal_id, role);

CREATE TABLE printer_profile_roles (
    id                  TEXT PRIMARY KEY,
    printer_profile_id  TEXT NOT NULL REFERENCES printer_profiles (id),
    role                TEXT NOT NULL,
    created_at          TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_printer_profile_roles_profile ON printer_profile_roles (printer_profile_id);

CREATE TABLE print_jobs (
    id                    TEXT PRIMARY KEY,
    tenant_id             TEXT,
    branch_id             TEXT,
    terminal_id           TEXT,
    printer_id            TEXT,
    sale_id               TEXT,
    document_id           TEXT,
    check_id              TEXT,
    kitchen_ticket_id     TEXT,
    receipt_type          TEXT,
    print_purpose         TEXT,
    payload_json          TEXT,
    status                TEXT NOT NULL,
    attempt_count         INTEGER NOT NULL DEFAULT 0,
    max_attempts          INTEGER NOT NULL DEFAULT 3,
    payload_hash          TEXT,
    is_reprint            INTEGER NOT NULL DEFAULT 0,
    is_cancellation       INTEGER NOT NULL DEFAULT 0,
    requested_by_user_id  TEXT,
    last_error            TEXT,
    created_at            TIMESTAMPTZ NOT NULL,
    first_attempt_at      TIMESTAMPTZ,
    last_attempt_at       TIMESTAMPTZ,
    completed_at          TIMESTAMPTZ,
    ui_locale             TEXT
);
CREATE INDEX ix_print_jobs_status ON print_jobs (status, created_at);
CREATE INDEX ix_print_jobs_sale ON print_jobs (sale_id);
-- Bir satışın bir yazıcıdaki ilk hazırlık fişi tektir (EnqueuePreparationTicketAsync ON CONFLICT).
CREATE UNIQUE INDEX ux_print_jobs_preparation ON print_jobs (sale_id, printer_id)
    WHERE print_purpose = 'PREPARATION' AND is_reprint = 0;

CREATE TABLE printer_logs (
    id                    TEXT PRIMARY KEY,
    printer_id            TEXT,
    print_job_id          TEXT,
    level                 TEXT NOT NULL,
    event                 TEXT NOT NULL,
    connection_type       TEXT,
    host                  TEXT,
    port                  INTEGER,
    windows_printer_name  TEXT,
    bytes_sent            INTEGER,
    duration_ms           INTEGER,
    retry_count           INTEGER,
    error_code            TEXT,
    error_detail          TEXT,
    occurred_at           TIMESTAMPTZ NOT NULL
);

CREATE TABLE document_print_settings (
    tenant_id           TEXT NOT NULL,
    branch_id           TEXT NOT NULL,
    document_code       TEXT NOT NULL,
    enabled             INTEGER NOT NULL DEFAULT 1,
    updated_at          TIMESTAMPTZ NOT NULL,
    updated_by_user_id  TEXT,
    PRIMARY KEY (tenant_id, branch_id, document_code)
);

CREATE TABLE product_preparation_info_points (
    tenant_id           TEXT NOT NULL,
    product_id          TEXT NOT NULL,
    printer_profile_id  TEXT NOT NULL,
    created_at          TIMESTAMPTZ NOT NULL,
    PRIMARY KEY (product_id, printer_profile_id)
);

CREATE TABLE category_preparation_info_points (
    tenant_id           TEXT NOT NULL,
    category_id         TEXT NOT NULL,
    printer_profile_id  TEXT NOT NULL,
    created_at          TIMESTAMPTZ NOT NULL,
    PRIMARY KEY (category_id, printer_profile_id)
);

CREATE TABLE label_templates (
    id               TEXT PRIMARY KEY,
    tenant_id        TEXT NOT NULL,
    branch_id        TEXT,
    name             TEXT NOT NULL,
    template_type    TEXT NOT NULL,
    schema_version   INTEGER NOT NULL DEFAULT 1,
    width_mm         NUMERIC(10,2) NOT NULL,
    height_mm        NUMERIC(10,2) NOT NULL,
    orientation      TEXT NOT NULL,
    dpi              INTEGER NOT NULL,
    design_json      TEXT NOT NULL,
    is_system        INTEGER NOT NULL DEFAULT 0,
    is_default       INTEGER NOT NULL DEFAULT 0,
    is_active        INTEGER NOT NULL DEFAULT 1,
    purpose          TEXT,
    purpose_default  INTEGER NOT NULL DEFAULT 0,
    created_by       TEXT,
    created_at       TIMESTAMPTZ NOT NULL,
    updated_at       TIMESTAMPTZ NOT NULL,
    deleted_at       TIMESTAMPTZ,
    row_version      BIGINT NOT NULL DEFAULT 1
);
CREATE INDEX ix_label_templates_tenant ON label_templates (tenant_id, template_type);

CREATE TABLE label_printer_profiles (
    id                   TEXT PRIMARY KEY,
    tenant_id            TEXT NOT NULL,
    branch_id            TEXT,
    name                 TEXT NOT NULL,
    connection_type      TEXT NOT NULL,
    windows_printer_name TEXT,
    driver_name          TEXT,
    network_host         TEXT,
    network_port         INTEGER,
    usb_vendor_id        INTEGER,
    usb_product_id       INTEGER,
    command_language     TEXT NOT NULL,
    dpi                  INTEGER NOT NULL,
    default_width_mm     NUMERIC(10,2) NOT NULL,
    default_height_mm    NUMERIC(10,2) NOT NULL,
    sensor_type          TEXT NOT NULL,
    gap_mm               NUMERIC(10,2) NOT NULL,
    gap_offset_mm        NUMERIC(10,2) NOT NULL,
    offset_x_mm          NUMERIC(10,2) NOT NULL,
    offset_y_mm          NUMERIC(10,2) NOT NULL,
    scale_x              NUMERIC(10,4) NOT NULL,
    scale_y              NUMERIC(10,4) NOT NULL,
    print_density        INTEGER,
    print_speed          INTEGER,
    feed_after_print_mm  NUMERIC(10,2) NOT NULL,
    mirror               INTEGER NOT NULL,
    rotate_180           INTEGER NOT NULL,
    copies_default       INTEGER NOT NULL,
    default_template_id  TEXT,
    is_default           INTEGER NOT NULL,
    is_active            INTEGER NOT NULL,
    last_used_at         TIMESTAMPTZ,
    created_at           TIMESTAMPTZ NOT NULL,
    updated_at           TIMESTAMPTZ NOT NULL,
    deleted_at           TIMESTAMPTZ,
    row_version          BIGINT NOT NULL
);

CREATE TABLE label_print_jobs (
    id                    TEXT PRIMARY KEY,
    tenant_id             TEXT NOT NULL,
    branch_id             TEXT,
    job_type              TEXT NOT NULL,
    template_id           TEXT NOT NULL,
    printer_profile_id    TEXT NOT NULL,
    printer_kind          TEXT NOT NULL,
    status                TEXT NOT NULL,
    requested_item_count  INTEGER NOT NULL,
    completed_count       INTEGER NOT NULL DEFAULT 0,
    failed_count          INTEGER NOT NULL DEFAULT 0,
    idempotency_key       TEXT,
    error_summary         TEXT,
    a4_layout_profile_id  TEXT,
    a4_start_index        INTEGER NOT NULL DEFAULT 0,
    created_by            TEXT,
    created_at            TIMESTAMPTZ NOT NULL,
    started_at            TIMESTAMPTZ,
    completed_at          TIMESTAMPTZ,
    row_version           BIGINT NOT NULL DEFAULT 1
);
CREATE INDEX ix_label_print_jobs_status ON label_print_jobs (status, created_at);

CREATE TABLE label_print_job_items (
    id                  TEXT PRIMARY KEY,
    job_id              TEXT NOT NULL REFERENCES label_print_jobs (id),
    product_id          TEXT,
    variant_id          TEXT,
    requested_copies    INTEGER NOT NULL,
    printed_copies      INTEGER NOT NULL DEFAULT 0,
    failed_copies       INTEGER NOT NULL DEFAULT 0,
    resolved_data_json  TEXT,
    status              TEXT NOT NULL,
    error               TEXT,
    production_date     TEXT,
    packaging_date      TEXT,
    expiry_date         TEXT,
    expiry_calc_mode    TEXT,
    lot_number          TEXT,
    batch_number        TEXT,
    net_weight_scaled   BIGINT,
    tare_weight_scaled  BIGINT,
    operator_name       TEXT,
    batch_note          TEXT,
    created_at          TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_label_print_job_items_job ON label_print_job_items (job_id, status);

CREATE TABLE label_assets (
    id            TEXT PRIMARY KEY,
    tenant_id     TEXT NOT NULL,
    file_name     TEXT NOT NULL,
    display_name  TEXT,
    content_hash  TEXT,
    created_at    TIMESTAMPTZ NOT NULL,
    deleted_at    TIMESTAMPTZ
);

CREATE TABLE a4_layout_profiles (
    id                TEXT PRIMARY KEY,
    tenant_id         TEXT NOT NULL,
    name              TEXT NOT NULL,
    page_width_mm     NUMERIC(10,2) NOT NULL,
    page_height_mm    NUMERIC(10,2) NOT NULL,
    margin_top_mm     NUMERIC(10,2) NOT NULL DEFAULT 0,
    margin_bottom_mm  NUMERIC(10,2) NOT NULL DEFAULT 0,
    margin_left_mm    NUMERIC(10,2) NOT NULL DEFAULT 0,
    margin_right_mm   NUMERIC(10,2) NOT NULL DEFAULT 0,
    rows              INTEGER NOT NULL,
    columns           INTEGER NOT NULL,
    h_gap_mm          NUMERIC(10,2) NOT NULL DEFAULT 0,
    v_gap_mm          NUMERIC(10,2) NOT NULL DEFAULT 0,
    is_default        INTEGER NOT NULL DEFAULT 0,
    is_active         INTEGER NOT NULL DEFAULT 1,
    created_at        TIMESTAMPTZ NOT NULL,
    updated_at        TIMESTAMPTZ NOT NULL,
    deleted_at        TIMESTAMPTZ,
    row_version       BIGINT NOT NULL DEFAULT 1
);

CREATE TABLE sale_label_jobs (
    id                  TEXT PRIMARY KEY,
    tenant_id           TEXT NOT NULL,
    branch_id           TEXT,
    terminal_id         TEXT,
    sale_id             TEXT NOT NULL,
    printer_profile_id  TEXT NOT NULL,
    printer_kind        TEXT NOT NULL,
    payload_json        TEXT NOT NULL,
    label_count         INTEGER NOT NULL,
    printed_count       INTEGER NOT NULL DEFAULT 0,
    status              TEXT NOT NULL,
    attempts            INTEGER NOT NULL DEFAULT 0,
    last_error          TEXT,
    created_at          TIMESTAMPTZ NOT NULL,
    updated_at          TIMESTAMPTZ NOT NULL,
    completed_at        TIMESTAMPTZ,
    UNIQUE (tenant_id, sale_id)
);

CREATE TABLE preparation_label_jobs (
    id                  TEXT PRIMARY KEY,
    tenant_id           TEXT NOT NULL,
    branch_id           TEXT,
    terminal_id         TEXT,
    sale_id             TEXT,
    check_id            TEXT,
    dedupe_key          TEXT NOT NULL,
    printer_profile_id  TEXT NOT NULL,
    payload_json        TEXT NOT NULL,
    label_count         INTEGER NOT NULL,
    printed_count       INTEGER NOT NULL DEFAULT 0,
    status              TEXT NOT NULL,
    attempts            INTEGER NOT NULL DEFAULT 0,
    is_reprint          INTEGER NOT NULL DEFAULT 0,
    last_error          TEXT,
    created_at          TIMESTAMPTZ NOT NULL,
    updated_at          TIMESTAMPTZ NOT NULL,
    completed_at        TIMESTAMPTZ,
    UNIQUE (tenant_id, dedupe_key, printer_profile_id)
);

CREATE TABLE shelf_label_status (
    id                 TEXT PRIMARY KEY,
    tenant_id          TEXT NOT NULL,
    branch_id          TEXT NOT NULL,
    product_id         TEXT NOT NULL,
    previous_price     BIGINT,
    current_price      BIGINT,
    price_changed_at   TIMESTAMPTZ,
    changed_by         TEXT,
    label_required     INTEGER NOT NULL DEFAULT 1,
    last_printed_at    TIMESTAMPTZ,
    last_print_job_id  TEXT,
    created_at         TIMESTAMPTZ NOT NULL,
    updated_at         TIMESTAMPTZ NOT NULL,
    UNIQUE (tenant_id, branch_id, product_id)
);

INSERT INTO schema_migrations (version, applied_at) VALUES ('0500_printing_labels', CURRENT_TIMESTAMP);
