-- The point-of-sale database that FruitSync keeps in step: every table and column that its queries
-- name, each table's id first and a modo column on every table. Load it into an empty fruit_<n>.

CREATE TABLE gep (gepid BIGINT PRIMARY KEY, emai VARCHAR(255), gep_ip VARCHAR(64), datum DATETIME, user_id BIGINT, modositasle BIGINT, modo INT);
CREATE TABLE modositas (modositasid BIGINT AUTO_INCREMENT PRIMARY KEY, tablanev VARCHAR(64), tablaid VARCHAR(64), tablaid_szam BIGINT, gep_id BIGINT, modo INT);
CREATE TABLE settings (settingsid BIGINT AUTO_INCREMENT PRIMARY KEY, var VARCHAR(64), value TEXT, gep_id BIGINT, modo INT);
CREATE TABLE errorlog (errorlog BIGINT PRIMARY KEY, szoveg TEXT, ido DATETIME, gepid BIGINT, modo INT);
CREATE TABLE fruitlog (fruitlogid BIGINT PRIMARY KEY, munkanap_id BIGINT, szoveg TEXT, datum DATETIME, modo INT);

CREATE TABLE helyszin (helyszinid BIGINT PRIMARY KEY, helyszin_nev VARCHAR(255), fejlec TEXT, fejlec2 TEXT, lablec TEXT, szamlainfo TEXT, ntakazon VARCHAR(255), ntakproviderid VARCHAR(64), modo INT);
CREATE TABLE munkanap (munkanapid BIGINT PRIMARY KEY, tipus INT, status INT, nyitas_ido DATETIME, zaras_ido DATETIME, modo INT);
CREATE TABLE afa (afaid BIGINT PRIMARY KEY, afa_ertek INT, modo INT);
CREATE TABLE termek (termekid BIGINT PRIMARY KEY, termek_nev VARCHAR(255), afa_id BIGINT, ntakkat INT, jegy_jegyervenyessegtipusa INT, jegy_korcsoport INT, modo INT);
CREATE TABLE kiszereles (kiszerelesid BIGINT PRIMARY KEY, kiszerelesnev VARCHAR(64), modo INT);
CREATE TABLE termek_kiszereles (termekkiszerelesid BIGINT PRIMARY KEY, termek_id BIGINT, kiszereles_id BIGINT, valtoszam DOUBLE, ntakkisz INT, modo INT);
CREATE TABLE fizetoeszkoz (fizetoeszkozid BIGINT PRIMARY KEY, fizetoeszkoz_nev VARCHAR(64), adoparos1 VARCHAR(16), adoparos2 VARCHAR(16), ntakparos VARCHAR(32), leadoba INT, modo INT);
CREATE TABLE munkanap_arfolyam (munkanaparfolyamid BIGINT PRIMARY KEY, munkanap_id BIGINT, fizetoeszkoz_id BIGINT, arfolyam DOUBLE, modo INT);
CREATE TABLE vip_ugyfel (ugyfelid BIGINT PRIMARY KEY, ugyfel_nev VARCHAR(255), szemelyzet INT, modo INT);

CREATE TABLE asztal_rendeles (asztalrendelesid BIGINT PRIMARY KEY, munkanap_id BIGINT, status INT, kezdoido DATETIME, vegeido DATETIME, aktivelvitel INT, vip_id BIGINT, modo INT);
CREATE TABLE rendeles (rendelesid BIGINT PRIMARY KEY, asztal_rendeles_id BIGINT, termek_id BIGINT, ter_ki_id BIGINT, termek_db DOUBLE, termek_ar DOUBLE, fizetett_ar DOUBLE, rafaertek INT, menu_id BIGINT, storno_id BIGINT, rrepohar INT, modo INT);
CREATE TABLE vip_tranzakcio (tranzakcioid BIGINT PRIMARY KEY, ugyfel_id BIGINT, asztalrendeles_id BIGINT, osszeg DOUBLE, fullsynced INT, modo INT);
CREATE TABLE rendeles_kifizetes (rendkifid BIGINT PRIMARY KEY, asztal_rendeles_id BIGINT, szamlak_id BIGINT, penznem BIGINT, rendkifiz_osszeg DOUBLE, modo INT);
CREATE TABLE asztal_rendeles_szamlak (asztrend_szamlak BIGINT PRIMARY KEY, x_asztal_rendeles_id BIGINT, modo INT);
CREATE TABLE borravalo (borravaloid BIGINT PRIMARY KEY, asztal_rendeles_id BIGINT, szamlak_id BIGINT, penznem BIGINT, borravalo_osszeg DOUBLE, modo INT);
CREATE TABLE asztal_rendeles_kupon (asztalrendeleskuponid BIGINT PRIMARY KEY, asztal_rendeles_id BIGINT, modo INT);
CREATE TABLE storno (stornoid BIGINT PRIMARY KEY, rendeles_id BIGINT, modo INT);
CREATE TABLE rendeles_szamlak (szamlakid BIGINT PRIMARY KEY, sz_asztal_rendeles_id BIGINT, munkanap_id BIGINT, helyszin_id BIGINT, datum DATETIME, szamla_vegosszeg DOUBLE, szamla_kerekites DOUBLE, sstorno_id BIGINT, jegyszamla INT, hazhoz_futardij INT, nktakrsz VARCHAR(64), ntakhiba VARCHAR(255), ntakproba INT, modo INT);
CREATE TABLE rendeles_blokk (rendelesblokkid BIGINT PRIMARY KEY, asztalrendeles_id BIGINT, modo INT);
CREATE TABLE tulajdonsag_vendeg (tulajdonsagvendegid BIGINT PRIMARY KEY, asztalrendeles_id BIGINT, modo INT);
CREATE TABLE asztal_rendeles_nevek (asztrendnevid BIGINT PRIMARY KEY, asztal_rendeles_id BIGINT, modo INT);
CREATE TABLE rendeles_szamlak_afa (szamlakafaid BIGINT PRIMARY KEY, szamla_afaszamlakid BIGINT, szamla_afaasztalrendelesid BIGINT, szamla_afa_tipus INT, szamla_afa_ertek INT, szamla_afa_osszeg DOUBLE, modo INT);
CREATE TABLE rendeles_modositok (rendelesmodositokid BIGINT PRIMARY KEY, rendeles_id BIGINT, asztal_rendeles_id BIGINT, modo INT);
CREATE TABLE hazhoz_netpincer (hazhoznetpincerid BIGINT PRIMARY KEY, transactionid VARCHAR(64), date DATETIME, netp_status INT, modo INT);
CREATE TABLE hazhoz_wolt (hazhozwoltid BIGINT PRIMARY KEY, transactionid VARCHAR(64), date DATETIME, wolt_status INT, wolt_tran_status VARCHAR(32), modo INT);
CREATE TABLE hazhoz_honlap (hazhozhonlapid BIGINT PRIMARY KEY, asztal_rendeles_id BIGINT, date DATETIME, honlap_status INT, modo INT);
