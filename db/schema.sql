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
-- Users, their global rights, user and client preferences
CREATE TABLE BENUTZER (
    KUERZEL varchar(50) PRIMARY KEY,
    NAME varchar(200),
    PASSWORT varchar(200),
    INAKTIV integer NOT NULL DEFAULT 0,
    STARTMODUL integer NOT NULL DEFAULT 0
);

CREATE TABLE BENUTZER_RECHTE (
    KUERZEL varchar(50) NOT NULL,
    RECHT varchar(100) NOT NULL,
    PRIMARY KEY (KUERZEL, RECHT)
);

CREATE TABLE SYS_USER_PREF (
    KUERZEL varchar(50) NOT NULL,
    SCHLUESSEL varchar(100) NOT NULL,
    WERT varchar(1000),
    KOMMENTAR varchar(1000),
    PRIMARY KEY (KUERZEL, SCHLUESSEL)
);

CREATE TABLE SYS_MAND_PREF (
    MANDANT integer NOT NULL,
    KANZLEI integer NOT NULL,
    SCHLUESSEL varchar(100) NOT NULL,
    WERT varchar(1000),
    XML_SETTINGS text,
    PRIMARY KEY (MANDANT, KANZLEI, SCHLUESSEL)
);

-- SMTP settings (one row)
CREATE TABLE SYS_SMTP (
    ID integer PRIMARY KEY,
    SMTPHOST varchar(200),
    SMTPPORT integer,
    SMTPUSERNAME varchar(200),
    SMTPPASSWD varchar(200),
    AUTHTYPE integer,
    SSLENABLED integer
);

-- Deputies: NAME stands in for KUERZEL from BEGINDATE to ENDDATE
CREATE TABLE SYS_BENUTZER_STELLVERTRETER (
    ID varchar(50) PRIMARY KEY,
    KUERZEL varchar(50) NOT NULL,
    NAME varchar(100) NOT NULL,
    BEGINDATE timestamp NOT NULL,
    ENDDATE timestamp NOT NULL,
    BESCHREIBUNG varchar(500),
    KUERZELFULLNAME varchar(200),
    STELLVERTRETERFULLNAME varchar(200),
    STELLVERTRETERTYP integer
);

-- Capture stacks, folders and documents (the columns the case and index stand-ins use)
CREATE TABLE SYS_STAPEL (
    ID varchar(50) PRIMARY KEY,
    NAME varchar(200),
    MANDNR integer,
    KANZLEI integer,
    BETRIEBNR integer,
    ARO varchar(200)
);

CREATE TABLE SYS_MAPPEN (
    ID varchar(50) PRIMARY KEY,
    STAPEL_ID varchar(50),
    NAME varchar(200),
    FOLDERTYPE integer,
    ERSTELLT timestamp,
    ERSTELLER varchar(50)
);

CREATE TABLE SYS_DMS_HEFT (
    ID varchar(50) PRIMARY KEY,
    STAPEL_ID varchar(50),
    MAPPEN_ID varchar(50),
    NAME varchar(200),
    READ_ONLY integer NOT NULL DEFAULT 0,
    STAT_GESP integer NOT NULL DEFAULT 0
);

-- Booking main index of a capture document
CREATE TABLE SYS_BU_MAIN (
    HEFT_ID varchar(50) PRIMARY KEY,
    KONTO bigint,
    KONTO_BEZ_ varchar(200),
    BELEGDATUM date,
    BUTEXT varchar(200),
    BELEGFELD1 varchar(100),
    BRUTTO double precision
);

-- Resubmission dates of a capture document
CREATE TABLE SYS_WIEDERVORLAGE (
    HEFT_ID varchar(50) NOT NULL,
    UID varchar(50) NOT NULL,
    WV_DATUM timestamp NOT NULL,
    PRIMARY KEY (HEFT_ID, UID)
);

-- Cases (Vorgaenge)
CREATE TABLE SYS_DMS_INFO2 (
    U_ID varchar(50) PRIMARY KEY,
    ARO varchar(200),
    FOLDER_ID varchar(50),
    AN varchar(100),
    ART integer,
    BETREFF varchar(500),
    EMPFAENGER_ART integer,
    ERSTELLER varchar(50),
    ERSTELLT timestamp,
    FAELLIG timestamp,
    LETZTE_AENDERUNG timestamp,
    FIX varchar(10),
    VERLAUF text,
    VERSION integer,
    WICHTIGKEIT integer,
    ANSICHT varchar(10),
    NEU integer,
    BETRIEBNR integer,
    KANZLEI integer,
    MANDANTENNR integer,
    MANDANTNAME varchar(200),
    MODUL integer,
    INFO text
);

-- 006 workflow

-- 001 accounting import
