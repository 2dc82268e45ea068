-- Stand-in for the Visual FoxPro database behind the service, as plain PostgreSQL:
-- the table pgp that OpenCon reads first, the orders, and the two stored procedures.
SET client_min_messages = warning;
DROP TABLE IF EXISTS pgp, orders CASCADE;

CREATE TABLE pgp (codepage text);
INSERT INTO pgp VALUES ('1252');

CREATE TABLE orders (orderid numeric(10), wareid text, doctype text, orderdate timestamp);
INSERT INTO orders VALUES
    (1, 'W01', 'INV', '2026-01-05'),
    (2, 'W02', 'ORD', '2026-01-20'),
    (3, 'W01', 'INV', '2026-02-03'),
    (4, 'W03', 'CRN', '2026-03-15');

-- the orders whose orderdate lies between datefrom and dateto
CREATE OR REPLACE FUNCTION getorders(datefrom text, dateto text) RETURNS SETOF orders AS $$
    SELECT * FROM orders
    WHERE orderdate BETWEEN datefrom::timestamp AND dateto::timestamp
    ORDER BY orderid
$$ LANGUAGE sql;

-- writes those orders to a new file in the folder that App.config's filePath names; returns its name
CREATE OR REPLACE FUNCTION orderfile(datefrom text, dateto text) RETURNS text AS $$
DECLARE
    filename text := 'orders_' || gen_random_uuid() || '.csv';
BEGIN
    EXECUTE format('COPY (SELECT * FROM getorders(%L, %L)) TO %L (FORMAT csv)',
        datefrom, dateto, '/tmp/wfcvfp/' || filename);
    RETURN filename;
END
$$ LANGUAGE plpgsql;
