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

-- archive
-- LEN over the non-text columns the grid summaries count
CREATE FUNCTION LEN(integer) RETURNS integer AS 'SELECT length($1::text)' LANGUAGE SQL IMMUTABLE;
CREATE FUNCTION LEN(numeric) RETURNS integer AS 'SELECT length($1::text)' LANGUAGE SQL IMMUTABLE;
CREATE FUNCTION LEN(date) RETURNS integer AS 'SELECT length($1::text)' LANGUAGE SQL IMMUTABLE;

-- Archived documents: system columns and one column per index field (FELDER.INDEX_BEZ)
CREATE TABLE SYS_SUCHTAB (
    UID_THIS varchar(40) PRIMARY KEY,
    ARCNR integer,
    ARO varchar(30),
    CHILD_COUNT integer DEFAULT 0,
    UID_PARENT varchar(40),
    UID_HEFT varchar(40),
    UID_BASE varchar(40),
    ALTE_REVISION integer DEFAULT 0,
    A_NAME varchar(255),
    A_DATUM date,
    A_ZEIT varchar(8),
    ARCHIVAR varchar(20),
    HAS_ORIGIN integer DEFAULT 0,
    SYS_STATUS integer DEFAULT 0,
    UMSATZ numeric(15, 2),
    FIRMA varchar(255),
    BELEGNR varchar(50),
    BELEGDATUM date
);

-- Archives, shelves and folders (ARO); the folders a user may read: one table <KUERZEL>_ORDNER(ARO) per user
CREATE TABLE ARCHIVE (ANAME varchar(10) PRIMARY KEY, BESCHR varchar(100));
CREATE TABLE REGALE (RNAME varchar(10) PRIMARY KEY, BESCHR varchar(100));
CREATE TABLE ORDNER (ARO varchar(30) PRIMARY KEY, ANAME varchar(10), RNAME varchar(10), BESCHR varchar(100));

-- Index fields of the folders' masks; ART 1 date, 14 date-time, 9/10 list; entries of list fields
CREATE TABLE FELDER (
    ID serial PRIMARY KEY,
    ARO varchar(30),
    NAME varchar(100),
    INDEX_BEZ varchar(60),
    ART integer DEFAULT 0,
    EXT_ART integer DEFAULT 0,
    XA integer, XE integer, YA integer, YE integer,
    APPENDED_FLAG integer DEFAULT 0,
    BESCHREIBUNG varchar(255),
    INFO varchar(255),
    PFLICHT integer DEFAULT 0
);
CREATE TABLE FELDLISTE (FELDNAME varchar(100), POS integer, EINTRAG varchar(255));

-- Saved search masks (KUERZEL ** = global): search fields and display fields
CREATE TABLE SYS_SUCHMASKE (
    MASKNAME varchar(100), KUERZEL varchar(20), FELDNAME varchar(100), POS integer, VALUE varchar(255),
    IST_DATUM integer, IST_COMBOBOX integer, IST_BAUM integer
);
CREATE TABLE SYS_ANZEIGEMASKE (MASKNAME varchar(100), KUERZEL varchar(20), FELDNAME varchar(100), POS integer);

-- Users, group members, user settings
CREATE TABLE BENUTZER (
    KUERZEL varchar(20) PRIMARY KEY,
    NAME varchar(100),
    PASSWORT varchar(200),
    INAKTIV integer NOT NULL DEFAULT 0,
    STARTMODUL integer NOT NULL DEFAULT 0
);
CREATE TABLE GRPBEN (GRPNAME varchar(50), BENKUERZEL varchar(20));
CREATE TABLE SYS_USER_PREF (
    KUERZEL varchar(20),
    SCHLUESSEL varchar(100),
    WERT varchar(1000),
    KOMMENTAR varchar(255)
);

-- DMS history of documents and the accounting main index of archived documents
CREATE TABLE SYS_DMS_HISTORY (
    GUID varchar(40), WF_ID varchar(40), KUERZEL varchar(20), DOC_ID varchar(40), TIME_STEMP timestamp,
    ANMERKUNG varchar(1000), ENTRYTYPE integer, USERINFO varchar(255), WF_PROCESSTYPE integer
);

-- capture
-- Capture stacks, folders and documents (ZIELARO: the archive folder the document goes to; HAS_ALL_DATA: the
-- mandatory-field check passed)
CREATE TABLE SYS_STAPEL (
    ID varchar(40) PRIMARY KEY,
    USER_ID varchar(20),
    NAME varchar(100),
    MANDNR integer DEFAULT 0,
    KANZLEI integer DEFAULT 0,
    BETRIEBNR integer DEFAULT 0,
    ARO varchar(200),
    MODUL integer DEFAULT 0,
    ERSTELLT timestamp,
    ERSTELLER varchar(50),
    ART integer DEFAULT 0
);
CREATE TABLE SYS_MAPPEN (
    ID varchar(40) PRIMARY KEY,
    STAPEL_ID varchar(40),
    NAME varchar(100),
    POS integer,
    FOLDERTYPE integer,
    ERSTELLT timestamp,
    ERSTELLER varchar(50),
    PROJEKTNR varchar(50),
    ZIELARO varchar(200),
    WORKING_JOB_ID varchar(50)
);
CREATE TABLE SYS_DMS_HEFT (
    ID varchar(40) PRIMARY KEY,
    MAPPEN_ID varchar(40),
    NAME varchar(100),
    POS integer,
    LOCKED varchar(20),
    LOCK_TIME timestamp,
    ZIELARO varchar(30),
    HAS_ALL_DATA integer DEFAULT 0,
    STAPEL_ID varchar(50),
    READ_ONLY integer NOT NULL DEFAULT 0,
    STAT_GESP integer NOT NULL DEFAULT 0,
    STAT_ARC integer,
    STAT_EXP_FIBU integer,
    STAT_EXP_DMS integer,
    FROM_MULTITIFF integer,
    ERSTELLT timestamp,
    ERSTELLER varchar(50),
    ERROR_FLAG integer,
    SIGNAL_STATE integer,
    ARCHIVID varchar(50),
    PROJEKTNR varchar(50),
    WORKING_JOB_ID varchar(50)
);

-- Client companies, the users' rights on them and their settings (user-defined fields UDAKTIV_<field> = label);
-- cost centres
CREATE TABLE MANDANTEN (
    MANDNR integer,
    KANZLEI integer,
    FIBU integer,
    BESCHR varchar(100),
    PRIMARY KEY (MANDNR, KANZLEI, FIBU)
);
CREATE TABLE MANDANTENRECHTE (
    MANDANT integer,
    KANZLEI integer,
    FIBU integer,
    KUERZEL varchar(20)
);
CREATE TABLE MANDANTEN_PARA (MANDNR integer, KANZLEI integer, NAME varchar(100), WERT varchar(255));
CREATE TABLE KOSTENSTELLEN (MANDNR integer, KANZLEI integer, FIBU integer, BETRIEBNR integer, NR varchar(20), KOSTART integer,
    BEZEICHNUNG varchar(100));

-- Goods receipts of capture documents
CREATE TABLE SYS_BUWK (
    ID varchar(40) PRIMARY KEY,
    HEFT_ID varchar(40),
    MANDNR integer,
    KANZLEI integer,
    BETRIEBNR integer,
    FIBU integer,
    WK_TYPE integer,
    DATUM date,
    KREDITOR varchar(20),
    BELEGNR varchar(50),
    BETRAG double precision
);

-- Capture masks of the accounting systems (one row per field, by ERFASSUNGSNAME: DATEV, Dorrinex, WAC and their
-- ...Split masks); EXT_ART: UAManagement.Helpers.ErfassungsMaskType; FELDER.PFLICHT 1: a mandatory field
CREATE TABLE FIB_ERFASSUNGSMASKEN (
    ID serial PRIMARY KEY, ERFASSUNGSNAME varchar(50), NAME varchar(100), INDEX_BEZ varchar(60), ART integer DEFAULT 0,
    EXT_ART integer DEFAULT 0, XA integer, XE integer, YA integer, YE integer, BESCHREIBUNG varchar(255), INFO varchar(255)
);

-- Capture index of a document: index values, accounting main index and split lines
CREATE TABLE SYS_INDEX (
    HEFT_ID varchar(40),
    FELDNAME varchar(100),
    WERT varchar(1000)
);
CREATE TABLE SYS_BU_MAIN (
    HEFT_ID varchar(40) PRIMARY KEY,
    BRUTTO double precision,
    BUTEXT varchar(255),
    GKONTO bigint,
    KOST1 varchar(20),
    KOST2 varchar(20),
    KOSTMENGE varchar(20),
    BELEGFELD1 varchar(50),
    BELEGFELD2 varchar(50),
    SL_BU varchar(10),
    KONTO bigint,
    KONTO_BEZ_ varchar(200),
    BELEGDATUM date
);
CREATE TABLE SYS_BU_SPLIT (
    BU_SLPIT_GUID varchar(40),
    HEFT_ID varchar(40),
    WF_ID varchar(40),
    POS integer,
    BUCHFLAG integer,
    NETTO double precision,
    BRUTTO double precision,
    MWST double precision,
    SH varchar(1),
    GKONTO bigint,
    UKNR integer,
    SL_BU varchar(10),
    KOST1 varchar(20),
    KOST2 varchar(20),
    KOSTMENGE varchar(20),
    BUTEXT varchar(255),
    BELEGFELD2 varchar(50),
    SYS_STRING_01 varchar(255),
    SYS_STRING_02 varchar(255),
    SYS_STRING_03 varchar(255),
    SYS_STRING_04 varchar(255),
    SYS_STRING_05 varchar(255),
    SYS_STRING_06 varchar(255),
    SYS_STRING_07 varchar(255),
    SYS_STRING_08 varchar(255),
    SYS_STRING_09 varchar(255),
    SYS_STRING_10 varchar(255),
    SYS_DATUM_01 timestamp,
    SYS_DATUM_02 timestamp,
    SYS_DATUM_03 timestamp,
    SYS_DATUM_04 timestamp,
    SYS_DATUM_05 timestamp,
    KUERZEL varchar(20),
    ERSTELLT timestamp,
    SPLITNR integer,
    GKONTO_BEZ_ varchar(200),
    KST varchar(20)
);

-- capture stacks
-- Stacks, folders, documents and pages of the capture; page files (ART 0 image, 1 full text, 2 formatted, 4 annotation)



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

CREATE VIEW BEN_FULLNAME AS SELECT KUERZEL, NAME AS FULLNAME FROM BENUTZER;



-- Index, booking and goods-receipt data of a capture document




-- Preferences per client company and per user
CREATE TABLE SYS_MAND_PREF (
    MANDANT integer NOT NULL,
    SCHLUESSEL varchar(100) NOT NULL,
    WERT varchar(1000),
    KANZLEI integer NOT NULL,
    XML_SETTINGS text
);


-- document viewer
-- Capture stacks, folders, documents and pages (CapPageUnionAccessor); page file items (stand-in CPage: ART 0 page
-- image, 1 full text, 4 annotation; the bytes lie in DEF_DATA\Pages\<SYS_ID>.<EXTENSION>)

-- management accounts
-- LIKE on a number column (NR like('%12%') in the account paging): compares the number's text.
CREATE FUNCTION bigint_like(bigint, text) RETURNS boolean AS 'SELECT $1::text LIKE $2' LANGUAGE SQL IMMUTABLE;
CREATE OPERATOR ~~ (LEFTARG = bigint, RIGHTARG = text, FUNCTION = bigint_like);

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

-- management settings
-- Global rights of the users, client preferences
CREATE TABLE BENUTZER_RECHTE (
    KUERZEL varchar(50) NOT NULL,
    RECHT varchar(100) NOT NULL,
    PRIMARY KEY (KUERZEL, RECHT)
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

-- workflow
-- Workflow steps: one row per workflow instance (WF_ID), document, data field (DF_ID) and invited user (KUERZEL);
-- ASK 0 open, 1 answered. The fields of a template in form order; the data fields (ART 9 list with its entries in
-- CMB_<ARCFIELD>, 100/101 tall, 102 shows its value; FIELDTYPE 1 hidden; ARCFIELD the archive field it maps to);
-- the aliases invited into an instance (ALIAS_ID answers for SUBMITTER_ID); the required fields per template.
CREATE TABLE WFSTEPS (WF_ID varchar(40), DOC_ID varchar(40), DF_ID varchar(40), DF_VALUE varchar(4000), ASK integer,
    TEMPLATE_ID varchar(40), KUERZEL varchar(20), TIME_STAMP timestamp, EXECUTIONTYP integer);
CREATE TABLE WFTemplateFields (TEMPLATE_ID varchar(40), FIELD_ID varchar(40), POS integer);
CREATE TABLE WFDataFields (SYS_ID varchar(40) PRIMARY KEY, ART integer NOT NULL, LABEL varchar(255), NAME varchar(100),
    FIELDTYPE integer, ARCFIELD varchar(100));
CREATE TABLE WFINVITED_ALIASES (WF_INSTANCEID varchar(40), ALIAS_ID varchar(20), SUBMITTER_ID varchar(20));
CREATE TABLE WF_PFLICHTFELDER (TEMPLATE_ID varchar(40), DATAFIELD_ID varchar(40), FELDNAME varchar(100));
CREATE TABLE CMB_KOSTENSTELLE (ENTRY varchar(255));

-- accounting import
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
