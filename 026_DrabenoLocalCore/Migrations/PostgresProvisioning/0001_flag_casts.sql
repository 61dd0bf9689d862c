-- Yalnız PostgreSQL; LocalCore veritabanında bir süper kullanıcıyla, ilk açılıştan önce çalıştırılır.
-- Bayrak sütunları iki sağlayıcıda da 0/1 INTEGER'dır ve SQL'in çoğu onları öyle yazar (is_active=1,
-- VALUES (..., 1, ...)); bazı sorgular ise bayrağı doğrudan koşul olarak (WHERE t.is_active) ya da
-- C# bool parametresiyle yazar. Bu iki dönüşüm bu veritabanında atamada örtük olur (pg_cast
-- veritabanı başınadır); SQLite ikisini zaten kendiliğinden yapar.
UPDATE pg_cast SET castcontext = 'a'
 WHERE castsource = 'integer'::regtype AND casttarget = 'boolean'::regtype;
UPDATE pg_cast SET castcontext = 'a'
 WHERE castsource = 'boolean'::regtype AND casttarget = 'integer'::regtype;
