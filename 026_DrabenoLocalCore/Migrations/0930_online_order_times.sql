-- Online pazaryeri siparişinin durum zamanları: kurye teslim aldı, teslim edildi, iptal edildi
-- (OnlineMarketplaceRepository.UpdateStatusAsync durumla birlikte yazar).
ALTER TABLE online_marketplace_orders ADD COLUMN picked_up_at TIMESTAMPTZ;
ALTER TABLE online_marketplace_orders ADD COLUMN delivered_at TIMESTAMPTZ;
ALTER TABLE online_marketplace_orders ADD COLUMN cancelled_at TIMESTAMPTZ;

INSERT INTO schema_migrations (version, applied_at) VALUES ('0930_online_order_times', CURRENT_TIMESTAMP);
