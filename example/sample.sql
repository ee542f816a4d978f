-- Sample geodatabase for the example and the tests: three archived feature classes on a local
-- grid of 1000 x 1000 units, the stand-in geodatabase's metadata (spatial references, subtypes,
-- coded value domains), and the JTX tables. Two jobs edit it: job 101 (alice) in sessions T1 and
-- T2, job 102 (bob) in T3 and T4. Versions from 2020 began before any session; an open version
-- ends at 9999-12-31.
SET client_min_messages = warning;
DROP TABLE IF EXISTS GDB_STUB_METADATA, JTX_HISTORY_SESSIONS, JTX_LOGGED_TRANSACTIONS,
  PARCELS, PARCELS_H, ROADS, ROADS_H, HYDRANTS, HYDRANTS_H;

CREATE TABLE GDB_STUB_METADATA (CLASS_NAME text, KIND text, FIELD_NAME text, SUBTYPE_CODE integer, CODE integer, NAME text);
INSERT INTO GDB_STUB_METADATA VALUES
  ('PARCELS', 'SPATIALREF', NULL, NULL, NULL, 'Local Grid'), ('PARCELS_H', 'SPATIALREF', NULL, NULL, NULL, 'Local Grid'),
  ('ROADS', 'SPATIALREF', NULL, NULL, NULL, 'Local Grid'), ('ROADS_H', 'SPATIALREF', NULL, NULL, NULL, 'Local Grid'),
  ('HYDRANTS', 'SPATIALREF', NULL, NULL, NULL, 'Local Grid'), ('HYDRANTS_H', 'SPATIALREF', NULL, NULL, NULL, 'Local Grid'),
  ('PARCELS', 'SUBTYPES', 'PARCEL_TYPE', NULL, NULL, NULL),
  ('PARCELS', 'DOMAIN', 'LANDUSE', NULL, 1, 'Residential'), ('PARCELS', 'DOMAIN', 'LANDUSE', NULL, 2, 'Commercial'),
  ('PARCELS', 'DOMAIN', 'LANDUSE', NULL, 3, 'Industrial'),
  ('PARCELS', 'DOMAIN', 'STATUS', 1, 1, 'Active'), ('PARCELS', 'DOMAIN', 'STATUS', 1, 2, 'Retired'),
  ('PARCELS', 'DOMAIN', 'STATUS', 2, 1, 'Planned'), ('PARCELS', 'DOMAIN', 'STATUS', 2, 2, 'Built');

CREATE TABLE JTX_HISTORY_SESSIONS (ARCHIVE_TIME timestamp(0), JOB_ID integer, LOGGED_BY text, DATA_WS_ID text);
INSERT INTO JTX_HISTORY_SESSIONS VALUES
  ('2024-03-01 10:00:00', 101, 'alice', 'GDBHISTORY'), ('2024-03-02 11:00:00', 101, 'alice', 'GDBHISTORY'),
  ('2024-03-05 09:30:00', 102, 'bob', 'GDBHISTORY'), ('2024-03-06 14:15:00', 102, 'bob', 'GDBHISTORY');

CREATE TABLE JTX_LOGGED_TRANSACTIONS (GFID text, JOB_ID integer, TRANSACTION_DATE timestamp(0));
INSERT INTO JTX_LOGGED_TRANSACTIONS VALUES
  ('1', 102, '2024-03-05 09:30:00'), ('1', 101, '2024-03-01 10:00:00'), ('2', 101, '2024-03-02 11:00:00'),
  ('2', 102, '2024-03-06 14:15:00');

CREATE TABLE PARCELS (OBJECTID integer PRIMARY KEY, PARCEL_TYPE integer, LANDUSE integer, STATUS integer, OWNER text, SHAPE text);
CREATE TABLE PARCELS_H (GDB_ARCHIVE_OID integer PRIMARY KEY, OBJECTID integer, PARCEL_TYPE integer, LANDUSE integer, STATUS integer,
  OWNER text, SHAPE text, GDB_FROM_DATE timestamp(0), GDB_TO_DATE timestamp(0));
-- 1: attributes updated by job 101 at T1, top edge moved by job 102 at T3; 2: inserted by job 101
-- at T2, its status updated by job 102 at T4; 3: deleted by job 102 at T4.
INSERT INTO PARCELS_H VALUES
  (1, 1, 1, 1, 1, 'Smith', 'POLYGON ((100 100, 100 300, 300 300, 300 100, 100 100))', '2020-01-01 00:00:00', '2024-03-01 10:00:00'),
  (2, 1, 1, 2, 2, 'Smith', 'POLYGON ((100 100, 100 300, 300 300, 300 100, 100 100))', '2024-03-01 10:00:00', '2024-03-05 09:30:00'),
  (3, 1, 1, 2, 2, 'Smith', 'POLYGON ((100 100, 100 350, 300 350, 300 100, 100 100))', '2024-03-05 09:30:00', '9999-12-31 00:00:00'),
  (4, 2, 2, 3, 1, 'City', 'POLYGON ((400 100, 400 300, 600 300, 600 100, 400 100))', '2024-03-02 11:00:00', '2024-03-06 14:15:00'),
  (6, 2, 2, 3, 2, 'City', 'POLYGON ((400 100, 400 300, 600 300, 600 100, 400 100))', '2024-03-06 14:15:00', '9999-12-31 00:00:00'),
  (5, 3, 1, 1, 1, 'Jones', 'POLYGON ((700 100, 700 300, 900 300, 900 100, 700 100))', '2020-01-01 00:00:00', '2024-03-06 14:15:00');
INSERT INTO PARCELS SELECT OBJECTID, PARCEL_TYPE, LANDUSE, STATUS, OWNER, SHAPE FROM PARCELS_H WHERE GDB_TO_DATE = '9999-12-31';

CREATE TABLE ROADS (OBJECTID integer PRIMARY KEY, NAME text, SHAPE text);
CREATE TABLE ROADS_H (GDB_ARCHIVE_OID integer PRIMARY KEY, OBJECTID integer, NAME text, SHAPE text,
  GDB_FROM_DATE timestamp(0), GDB_TO_DATE timestamp(0));
-- 1: reshaped by job 101 at T2; 2: inserted by job 102 at T3.
INSERT INTO ROADS_H VALUES
  (1, 1, 'Main Street', 'LINESTRING (50 500, 950 500)', '2020-01-01 00:00:00', '2024-03-02 11:00:00'),
  (2, 1, 'Main Street', 'LINESTRING (50 500, 500 550, 950 500)', '2024-03-02 11:00:00', '9999-12-31 00:00:00'),
  (3, 2, 'North Road', 'LINESTRING (500 600, 500 950)', '2024-03-05 09:30:00', '9999-12-31 00:00:00');
INSERT INTO ROADS SELECT OBJECTID, NAME, SHAPE FROM ROADS_H WHERE GDB_TO_DATE = '9999-12-31';

CREATE TABLE HYDRANTS (OBJECTID integer PRIMARY KEY, PRESSURE integer, SHAPE text);
CREATE TABLE HYDRANTS_H (GDB_ARCHIVE_OID integer PRIMARY KEY, OBJECTID integer, PRESSURE integer, SHAPE text,
  GDB_FROM_DATE timestamp(0), GDB_TO_DATE timestamp(0));
-- 1: pressure updated by job 102 at T4; 2: inserted by job 101 at T1.
INSERT INTO HYDRANTS_H VALUES
  (1, 1, 40, 'POINT (200 700)', '2020-01-01 00:00:00', '2024-03-06 14:15:00'),
  (2, 1, 55, 'POINT (200 700)', '2024-03-06 14:15:00', '9999-12-31 00:00:00'),
  (3, 2, 60, 'POINT (800 800)', '2024-03-01 10:00:00', '9999-12-31 00:00:00');
INSERT INTO HYDRANTS SELECT OBJECTID, PRESSURE, SHAPE FROM HYDRANTS_H WHERE GDB_TO_DATE = '9999-12-31';
