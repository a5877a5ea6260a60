-- Tabellen einer Jahres-Datenbank Codes<Jahr>.sqlite, wie DataClass sie liest.

-- Datenbankversion als JJMM: 2601 wird als 2026.01 angezeigt.
PRAGMA user_version = 2601;

CREATE TABLE ICD10 (Code TEXT, Bezeichnung TEXT);
CREATE TABLE ICD_4st (Code TEXT, Bezeichnung TEXT);
CREATE TABLE ICD_3st (Code TEXT, Bezeichnung TEXT);
CREATE TABLE OPS (Code TEXT, Bezeichnung TEXT);
CREATE TABLE OPS_5st (Code TEXT, Bezeichnung TEXT);
CREATE TABLE OPS_4st (Code TEXT, Bezeichnung TEXT);
CREATE TABLE ADRG (Code TEXT, Bezeichnung TEXT);
CREATE TABLE MDC (Code TEXT, Bezeichnung TEXT);
CREATE TABLE Leistungsgruppen (Code TEXT, Bezeichnung TEXT);
CREATE TABLE LGruppenNRW (Code TEXT, Bezeichnung TEXT);
CREATE TABLE Entlassart (Code TEXT, Bezeichnung TEXT);
CREATE TABLE Fachabteilungen (Code TEXT, Bezeichnung TEXT);

CREATE TABLE GDRGText (Code TEXT, Bezeichnung TEXT, Partition TEXT, VFP TEXT, WAFP TEXT, PflegeBR REAL);
CREATE TABLE GDRGData (Code TEXT, Abteilungsart INTEGER, BR REAL, MVWD REAL,
    UGVWD INTEGER, [BR-UGVWD] REAL, OGVWD INTEGER, [BR-OGVWD] REAL, Verlegung REAL);

CREATE TABLE ZE (ZE TEXT, Bezeichnung TEXT, Betrag REAL);
CREATE TABLE HDRG (Code TEXT, Betrag REAL);
CREATE TABLE PEPP (PEPP TEXT, Bezeichnung TEXT);
