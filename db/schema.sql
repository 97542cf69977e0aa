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
-- Stacks, folders, documents and pages of the capture; page files (ART 0 image, 1 full text, 2 formatted, 4 annotation)
CREATE TABLE SYS_STAPEL (
    ID varchar(50) PRIMARY KEY,
    BETRIEBNR integer,
    KANZLEI integer,
    MANDNR integer,
    MODUL integer,
    USER_ID varchar(50),
    NAME varchar(200),
    ERSTELLT timestamp,
    ERSTELLER varchar(50),
    ART integer
);

CREATE TABLE SYS_MAPPEN (
    ID varchar(50) PRIMARY KEY,
    STAPEL_ID varchar(50),
    NAME varchar(200),
    POS integer,
    ERSTELLT timestamp,
    ERSTELLER varchar(50),
    FolderType integer,
    PROJEKTNR varchar(50),
    ZIELARO varchar(200),
    WORKING_JOB_ID varchar(50)
);

CREATE TABLE SYS_DMS_HEFT (
    ID varchar(50) PRIMARY KEY,
    STAPEL_ID varchar(50),
    MAPPEN_ID varchar(50),
    NAME varchar(200),
    POS integer,
    STAT_ARC integer,
    STAT_EXP_FIBU integer,
    STAT_EXP_DMS integer,
    STAT_GESP integer,
    FROM_MULTITIFF integer,
    HAS_ALL_DATA integer,
    ERSTELLT timestamp,
    ERSTELLER varchar(50),
    ERROR_FLAG integer,
    SIGNAL_STATE integer,
    ARCHIVID varchar(50),
    ZIELARO varchar(200),
    PROJEKTNR varchar(50),
    READ_ONLY integer,
    LOCKED varchar(50),
    LOCK_TIME timestamp,
    WORKING_JOB_ID varchar(50)
);

CREATE TABLE SYS_DMS_PAGES (
    SYS_ID varchar(50) PRIMARY KEY,
    HEFT_ID varchar(50),
    POS integer
);

CREATE TABLE SYS_DMS_DOC (
    SYS_ID varchar(50) PRIMARY KEY,
    PAGE_ID varchar(50),
    ART integer,
    DATEINAME varchar(200),
    EXTENSION varchar(20),
    ERSTELLT timestamp,
    FILESIZE integer,
    ERSTELLER varchar(50)
);

-- Users, their full names and their rights on client companies
CREATE TABLE BENUTZER (
    KUERZEL varchar(50) PRIMARY KEY,
    NAME varchar(200),
    PASSWORT varchar(200)
);

CREATE VIEW BEN_FULLNAME AS SELECT KUERZEL, NAME AS FULLNAME FROM BENUTZER;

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

-- Index, booking and goods-receipt data of a capture document
CREATE TABLE SYS_INDEX (
    HEFT_ID varchar(50) NOT NULL,
    FELDNAME varchar(100) NOT NULL,
    WERT varchar(1000),
    PRIMARY KEY (HEFT_ID, FELDNAME)
);

CREATE TABLE SYS_BU_MAIN (
    HEFT_ID varchar(50)
);

CREATE TABLE SYS_BU_SPLIT (
    HEFT_ID varchar(50),
    SL_BU varchar(10),
    GKONTO bigint,
    BUTEXT varchar(200),
    KOST1 varchar(50),
    KOST2 varchar(50),
    BRUTTO double precision,
    NETTO double precision,
    MWST double precision,
    SPLITNR integer,
    UKNR integer,
    GKONTO_BEZ_ varchar(200),
    BU_SLPIT_GUID varchar(50),
    KST varchar(20)
);

CREATE TABLE SYS_BUWK (
    HEFT_ID varchar(50)
);

-- Preferences per client company and per user
CREATE TABLE SYS_MAND_PREF (
    MANDANT integer NOT NULL,
    SCHLUESSEL varchar(100) NOT NULL,
    WERT varchar(1000)
);

CREATE TABLE SYS_USER_PREF (
    KUERZEL varchar(50) NOT NULL,
    SCHLUESSEL varchar(100) NOT NULL,
    WERT varchar(1000)
);

-- 003 document viewer

-- 005 management accounts

-- 005 management settings

-- 006 workflow

-- 001 accounting import
