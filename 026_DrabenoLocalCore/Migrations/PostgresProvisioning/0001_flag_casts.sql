-- Yalnız PostgreSQL; LocalCore veritabanında bir süper kullanıcıyla, ilk açılıştan önce çalıştırılır.
-- Bayrak sütunları iki sağlayıcıda da 0/1 INTEGER'dır ve SQL'in çoğu onları öyle yazar (is_active=1,
-- VALUES (..., 1, ...)); bazı sorgular ise bayrağı doğrudan koşul olarak (WHERE t.is_active) ya da
-- C# bool parametresiyle yazar ya da karşılaştırır (is_active = @Active). Bu veritabanında tamsayı → bool her yerde,
-- bool → tamsayı atamada örtük olur (pg_cast veritabanı başınadır); SQLite ikisini zaten kendiliğinden yapar.
UPDATE pg_cast SET castcontext = 'i'
 WHERE castsource = 'integer'::regtype AND casttarget = 'boolean'::regtype;
UPDATE pg_cast SET castcontext = 'a'
 WHERE castsource = 'boolean'::regtype AND casttarget = 'integer'::regtype;
-- Denetim kayıtlarının JSONB değerleri (audit_logs.new_value vb.), bazı zamanlar (online_marketplace_settlements.period_start
-- vb.) ve iş günleri (restaurant_checks.business_date vb.) metin parametresiyle yazılır; metin → jsonb, timestamptz ve date
-- dönüşümleri de atamada örtük olur (yoksa eklenir; betik yeniden çalıştırılabilir).
DO $$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM pg_cast WHERE castsource = 'text'::regtype AND casttarget = 'jsonb'::regtype) THEN
        CREATE CAST (text AS jsonb) WITH INOUT AS ASSIGNMENT;
    END IF;
    IF NOT EXISTS (SELECT 1 FROM pg_cast WHERE castsource = 'text'::regtype AND casttarget = 'timestamptz'::regtype) THEN
        CREATE CAST (text AS timestamptz) WITH INOUT AS ASSIGNMENT;
    END IF;
    IF NOT EXISTS (SELECT 1 FROM pg_cast WHERE castsource = 'text'::regtype AND casttarget = 'date'::regtype) THEN
        CREATE CAST (text AS date) WITH INOUT AS ASSIGNMENT;
    END IF;
END $$;
-- restaurant_change_log.sequence_id'nin dizisi (0610 varsayılan olarak okur; SQLite'ta satır numarası verir).
CREATE SEQUENCE IF NOT EXISTS restaurant_change_log_sequence_id_seq;
GRANT USAGE, SELECT ON SEQUENCE restaurant_change_log_sequence_id_seq TO PUBLIC;
