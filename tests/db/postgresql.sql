-- Test schema for PostgreSQL; tests/databases.sh loads it once.
CREATE TABLE items (id INT PRIMARY KEY, code VARCHAR(20) NOT NULL, name VARCHAR(40), price NUMERIC(10,2));
CREATE VIEW item_codes AS SELECT id, code FROM items;
INSERT INTO items VALUES (1, 'A-100', 'Bolt', 1.50), (2, 'A-101', 'Nut', 0.25), (3, 'B-200', 'Washer', 0.15),
  (4, '50%', 'Half', 5.00), (5, '500', 'Five hundred', 500.00), (6, 'A_1', 'Underscore', 1.00), (7, 'AB1', 'Letters', 2.00);
