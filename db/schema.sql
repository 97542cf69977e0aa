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

-- 005 management accounts
-- LIKE on a number column (NR like('%12%') in the account paging): compares the number's text.
CREATE FUNCTION bigint_like(bigint, text) RETURNS boolean AS 'SELECT $1::text LIKE $2' LANGUAGE SQL IMMUTABLE;
CREATE OPERATOR ~~ (LEFTARG = bigint, RIGHTARG = text, FUNCTION = bigint_like);

-- Client companies (Mandanten) and the users' rights on them
CREATE TABLE MANDANTEN (
    MANDNR integer NOT NULL,
    KANZLEI integer NOT NULL,
    FIBU integer NOT NULL,
    BESCHR varchar(200),
    PRIMARY KEY (MANDNR, KANZLEI, FIBU)
);

CREATE TABLE MANDANTENRECHTE (
    MANDANT integer NOT NULL,
    KANZLEI integer NOT NULL,
    FIBU integer NOT NULL,
    KUERZEL varchar(50) NOT NULL,
    PRIMARY KEY (MANDANT, KANZLEI, FIBU, KUERZEL)
);

-- Personal accounts (debtors SA 1, creditors SA 2)
CREATE TABLE LIEFERANTEN (
    MANDNR integer NOT NULL,
    KANZLEI integer NOT NULL,
    FIBU integer NOT NULL,
    BETRIEBNR integer NOT NULL,
    NR bigint NOT NULL,
    SA integer NOT NULL,
    BEZEICHNUNG varchar(200),
    KUNDENNR varchar(50),
    WORKFLOWNAME varchar(200),
    WORKFLOWID varchar(50),
    ENABLE_WFNOTES integer,
    PRIMARY KEY (MANDNR, KANZLEI, FIBU, BETRIEBNR, NR)
);

-- Ledger accounts and their sub-accounts
CREATE TABLE KONTEN (
    MANDNR integer NOT NULL,
    KANZLEI integer NOT NULL,
    FIBU integer NOT NULL,
    BETRIEBNR integer NOT NULL,
    NR bigint NOT NULL,
    BESCHREIBUNG varchar(200),
    V_ID varchar(50),
    PRIMARY KEY (MANDNR, KANZLEI, FIBU, BETRIEBNR, NR)
);

-- SK_NR is read with an (Int64) cast: under BI=4 bigint comes back as Int32, oid (unsigned 32 bit) as Int64.
CREATE TABLE SYS_UKNR (
    MANDNR integer NOT NULL,
    KANZLEI integer NOT NULL,
    BETRIEBNR integer NOT NULL,
    FIBU integer NOT NULL,
    SK_NR oid NOT NULL,
    UKNR integer NOT NULL,
    BEZEICHNUNG varchar(200),
    PRIMARY KEY (MANDNR, KANZLEI, BETRIEBNR, FIBU, SK_NR, UKNR)
);

-- Index fields of a capture document (SysDocIndex)
CREATE TABLE SYS_INDEX (
    HEFT_ID varchar(50) NOT NULL,
    FELDNAME varchar(100) NOT NULL,
    WERT varchar(1000),
    PRIMARY KEY (HEFT_ID, FELDNAME)
);

-- 005 management settings

-- 006 workflow

-- 001 accounting import
