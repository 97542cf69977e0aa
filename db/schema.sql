-- PostgreSQL stand-in for the product database: the tables and columns the given SQL and the stand-ins use,
-- and the functions that let the given SQL Server-style SQL run unchanged.

-- SQL Server compatibility
CREATE FUNCTION ISNULL(anyelement, anyelement) RETURNS anyelement AS 'SELECT COALESCE($1, $2)' LANGUAGE SQL IMMUTABLE;
CREATE FUNCTION LEN(text) RETURNS integer AS 'SELECT length(rtrim($1))' LANGUAGE SQL IMMUTABLE;
CREATE FUNCTION text_concat_plus(text, text) RETURNS text AS 'SELECT $1 || $2' LANGUAGE SQL IMMUTABLE;
CREATE OPERATOR + (LEFTARG = text, RIGHTARG = text, FUNCTION = text_concat_plus);

-- System parameters and system variables (CBaseContext.LoadSysPara, SystemContextVarHelper)
CREATE TABLE SYSPARA_ (
    NAME varchar(100) PRIMARY KEY,
    INT_WERT integer,
    CHAR_WERT varchar(1000)
);

-- 002 archive

-- 003 capture

-- 003 capture stacks

-- 003 document viewer
-- Capture stacks, folders, documents and pages (CapPageUnionAccessor); page file items (stand-in CPage: ART 0 page
-- image, 1 full text, 4 annotation; the bytes lie in DEF_DATA\Pages\<SYS_ID>.<EXTENSION>); users (stand-in User)
CREATE TABLE SYS_STAPEL (ID varchar(40) PRIMARY KEY, USER_ID varchar(20), NAME varchar(100));
CREATE TABLE SYS_MAPPEN (ID varchar(40) PRIMARY KEY, STAPEL_ID varchar(40), NAME varchar(100), POS integer);
CREATE TABLE SYS_DMS_HEFT (ID varchar(40) PRIMARY KEY, MAPPEN_ID varchar(40), NAME varchar(100), POS integer,
    LOCKED varchar(20), LOCK_TIME timestamp);
CREATE TABLE SYS_DMS_PAGES (SYS_ID varchar(40) PRIMARY KEY, HEFT_ID varchar(40), POS integer);
CREATE TABLE SYS_DMS_DOC (SYS_ID varchar(40) PRIMARY KEY, PAGE_ID varchar(40), ART integer, DATEINAME varchar(255),
    EXTENSION varchar(10), ERSTELLT timestamp, ERSTELLER varchar(20), FILESIZE integer);
CREATE TABLE BENUTZER (KUERZEL varchar(20) PRIMARY KEY, NAME varchar(100));

-- 005 management accounts

-- 005 management settings

-- 006 workflow

-- 001 accounting import
CREATE TABLE BANKAVENUE_AUSZUEGE (
    ID serial PRIMARY KEY,
    IBAN varchar(34),
    BLZ varchar(20),
    KONTONR varchar(30),
    AUSZUGNR integer,
    DATUM date,
    ANFANGSSALDO numeric(15,2),
    ENDSALDO numeric(15,2)
);
CREATE VIEW vAuszuege AS
    SELECT ID, IBAN, BLZ, KONTONR, AUSZUGNR, DATUM, ANFANGSSALDO, ENDSALDO FROM BANKAVENUE_AUSZUEGE;
