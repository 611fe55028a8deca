-- A small demo site for the README's start command: machine 1, one site with NTAK settings, a closed
-- workday with one closed, paid order and its receipt.
INSERT INTO gep (gepid, emai, gep_ip) VALUES (1, 'demo@example.com', '127.0.0.1');
INSERT INTO helyszin (helyszinid, helyszin_nev, ntakazon, ntakproviderid) VALUES (1, 'Etterem', 'demo-ntak-token', '1001');
INSERT INTO munkanap (munkanapid, tipus, status, nyitas_ido, zaras_ido) VALUES (1, 1, 1, NOW() - INTERVAL 10 HOUR, NOW() - INTERVAL 2 HOUR);
INSERT INTO afa (afaid, afa_ertek) VALUES (1, 27);
INSERT INTO termek (termekid, termek_nev, afa_id, ntakkat) VALUES (1, 'Gulyasleves', 1, 5), (2, 'Palacsinta', 1, 9);
INSERT INTO kiszereles (kiszerelesid, kiszerelesnev) VALUES (1, 'adag');
INSERT INTO termek_kiszereles (termekkiszerelesid, termek_id, kiszereles_id, valtoszam, ntakkisz) VALUES (1, 1, 1, 1, 1), (2, 2, 1, 1, 1);
INSERT INTO fizetoeszkoz (fizetoeszkozid, fizetoeszkoz_nev, adoparos1, leadoba) VALUES (0, 'Kezpenz', 'P', 1), (1, 'Bankkartya', 'N', 1);
INSERT INTO asztal_rendeles (asztalrendelesid, munkanap_id, status, kezdoido, vegeido) VALUES (1, 1, 2, NOW() - INTERVAL 4 HOUR, NOW() - INTERVAL 3 HOUR);
INSERT INTO rendeles (rendelesid, asztal_rendeles_id, termek_id, ter_ki_id, termek_db, termek_ar) VALUES (1, 1, 1, 1, 2, 1500), (2, 1, 2, 2, 1, 900);
INSERT INTO rendeles_szamlak (szamlakid, sz_asztal_rendeles_id, munkanap_id, helyszin_id, datum, szamla_vegosszeg, szamla_kerekites) VALUES (1, 1, 1, 1, NOW() - INTERVAL 3 HOUR, 3900, 0);
INSERT INTO rendeles_kifizetes (rendkifid, asztal_rendeles_id, szamlak_id, penznem, rendkifiz_osszeg) VALUES (1, 1, 1, 0, 3000), (2, 1, 1, 1, 900);
