-- Yalnız PostgreSQL; 0001 gibi bir süper kullanıcıyla çalıştırılır. Denetim kayıtlarının JSONB değerleri
-- (audit_logs.new_value vb.) metin parametresiyle yazılır; SQLite'ta bu sütunlar zaten metindir.
CREATE CAST (text AS jsonb) WITH INOUT AS ASSIGNMENT;
