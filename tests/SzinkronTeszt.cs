/*
 * Runs whole sync cycles of the service against the stub, then checks the local database and the
 * stub's log. Each test seeds local rows through Futtatas.Sql and describes the server side with
 * StubSite. That covers stored rows, queued changes built by Valtozas and outages answered with
 * 503. Szinkron then starts the service and waits for the Szinkron Sikeres! event. Pos reproduces
 * how text looks after the POS's encoding round trip, so downloaded text can be compared with what
 * is stored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace FruitSync.Tests
{
    public class SzinkronTeszt
    {
        const string Kulcs = "szinkronkulcs";

        // The text as the POS keeps it: UTF-8 bytes read as code page 1252.
        static string Pos(string s) => Encoding.GetEncoding(1252).GetString(Encoding.UTF8.GetBytes(s));

        /// <summary>
        /// tipus 0 inserts the row and tipus 1 updates it, as the tests below use them.
        /// </summary>
        static object Valtozas(string tabla, string id, int tipus, object adatok) => new { tablanev = tabla, tablaid = id, tipus, adatok };

        // Job 4: the server's machine count adds gep rows; a table id range the server is ahead in gets a placeholder row,
        // the negative range, where the local rows reach past the server's, none; a passing outage of the id requests is retried.
        [Fact]
        public void GepekEsAzonositoTartomanyok()
        {
            using (var f = new Futtatas())
            {
                // Local ids 3, −1, −2, −3 against the server's 40, −1, −2.
                f.Sql("INSERT INTO gep (gepid) VALUES (1); INSERT INTO rendeles (rendelesid) VALUES (3), (-1), (-2), (-3)");
                f.StubSite(Kulcs, gepszam: 3, sorok: new { rendeles = new[] { new { rendelesid = "40" }, new { rendelesid = "-1" }, new { rendelesid = "-2" } } },
                    kiesesek: new Dictionary<string, int> { ["getmaxidexmulti.php"] = 1, ["getmaxides.php"] = 1 });
                f.Beallit(Kulcs);
                f.Szinkron();
                // Server machine count 3 adds machines 2 and 3 to the local 1.
                Assert.Equal(new object[] { 1L, 2L, 3L }, f.Lekerdez("SELECT gepid FROM gep ORDER BY gepid").Select(s => s[0]));
                // The server's 40 is above the local 3, so a placeholder row 40 is added; locally
                // the negative range already reaches −3, past the server's −2, so no row is added
                // there.
                Assert.Equal(new object[] { -3L, -2L, -1L, 3L, 40L }, f.Lekerdez("SELECT rendelesid FROM rendeles ORDER BY rendelesid").Select(s => s[0]));
                // One 503 per outage path is logged, and the sync still finishes, so the request
                // was retried.
                Assert.Contains("getmaxides.php -> 503", f.StubKimenet);
                Assert.Contains("<BOF>007{\"mygepszam\":3", f.StubKimenet);
            }
        }

        // Job 5: server rows arrive in batches of 100, are inserted then updated, settings are upserted by var and
        // gep_id, text arrives as the POS reads it, helyszin's base64 header decoded, and the acknowledged mid moves;
        // a passing outage of the id check and of the download is retried.
        [Fact]
        public void LetoltesKotegekben()
        {
            using (var f = new Futtatas())
            {
                f.Sql("INSERT INTO gep (gepid) VALUES (1); INSERT INTO helyszin (helyszinid) VALUES (1);" +
                      "INSERT INTO settings (var, value, gep_id) VALUES ('borravaloqr', '0', -1), ('borravaloqr', '0', 1)");
                // 1 insert, 120 kiszereles inserts, 2 updates and 2 settings give 125 changes, so
                // the acknowledged mid moves to 100 after the first batch and to 125 after the
                // second.
                var valtozasok = new System.Collections.Generic.List<object> { Valtozas("termek", "termekid", 0, new { termekid = "-1", termek_nev = "Gulyás", ntakkat = "5" }) };
                for (int i = 1; i <= 120; i++)
                    valtozasok.Add(Valtozas("kiszereles", "kiszerelesid", 0, new { kiszerelesid = (-i).ToString(), kiszerelesnev = "k" + i }));
                // The empty ntakkat is expected to be stored as NULL.
                valtozasok.Add(Valtozas("termek", "termekid", 1, new { termekid = "-1", termek_nev = "Gulyásleves", ntakkat = "" }));
                // This header is compared as written, without Pos, because it is decoded from
                // base64.
                valtozasok.Add(Valtozas("helyszin", "helyszinid", 1, new { helyszinid = "1", fejlec = "Fő utca 1.", lablec = "" }));
                // Matching on var and gep_id updates the −1 row to 1, leaves the gep 1 row at 0
                // and inserts ntakazonhazhoz as a new row.
                valtozasok.Add(Valtozas("settings", "settingsid", 0, new { settingsid = "-1", var = "borravaloqr", value = "1", gep_id = "-1" }));
                valtozasok.Add(Valtozas("settings", "settingsid", 0, new { settingsid = "-2", var = "ntakazonhazhoz", value = "token", gep_id = "-1" }));
                f.StubSite(Kulcs, valtozasok: valtozasok, kiesesek: new Dictionary<string, int> { ["ideellenor.php"] = 1, ["szinkronle2054.php"] = 1 });
                f.Beallit(Kulcs);
                f.Szinkron();
                Assert.Equal(120L, f.Ertek("SELECT COUNT(*) FROM kiszereles WHERE kiszerelesid < 0"));
                Assert.Equal(new object[] { Pos("Gulyásleves"), DBNull.Value }, f.Lekerdez("SELECT termek_nev, ntakkat FROM termek WHERE termekid = -1").Single());
                Assert.Equal("Fő utca 1.", f.Ertek("SELECT fejlec FROM helyszin WHERE helyszinid = 1"));
                Assert.Equal(new[] { "borravaloqr -1 1", "borravaloqr 1 0", "ntakazonhazhoz -1 token" },
                    f.Lekerdez("SELECT var, gep_id, value FROM settings ORDER BY var, gep_id").Select(s => string.Join(" ", s)));
                Assert.Equal(new[] { "acknowledged mid 100", "acknowledged mid 125" }, Regex.Matches(f.StubKimenet, "acknowledged mid \\d+").Cast<Match>().Select(m => m.Value));
            }
        }

        // Job 6: new local rows, rows changed on another machine (tipus 1) and vip_tranzakcio reach the server once.
        [Fact]
        public void FeltoltesEgyszer()
        {
            using (var f = new Futtatas())
            {
                // asztal_rendeles 2 has no workday and vip_tranzakcio 2 has no client, and neither
                // may be uploaded. The modositas row for termek −5 from machine 2 must upload it
                // as a tipus 1 change.
                f.Sql("INSERT INTO gep (gepid) VALUES (1), (2); INSERT INTO termek (termekid, termek_nev) VALUES (1, 'Leves'), (-5, 'Szerveren');" +
                      "INSERT INTO asztal_rendeles (asztalrendelesid, munkanap_id, status) VALUES (1, 1, 1), (2, NULL, 1);" +
                      "INSERT INTO rendeles (rendelesid, asztal_rendeles_id, termek_id, termek_db) VALUES (1, 1, 1, 2);" +
                      "INSERT INTO vip_tranzakcio (tranzakcioid, ugyfel_id, asztalrendeles_id) VALUES (1, 7, 1), (2, NULL, 1);" +
                      "INSERT INTO modositas (tablanev, tablaid, tablaid_szam, gep_id) VALUES ('termek', 'termekid', -5, 2), ('termek', 'termekid', 1, 1)");
                f.StubSite(Kulcs, gepszam: 2, sorok: new { termek = new[] { new { termekid = "-5", termek_nev = "Szerveren" } } });
                // A sync time of 3000 lets the second sync follow within seconds.
                f.Beallit(Kulcs, synctime: "3000");
                f.Szinkron();
                string ki = f.StubKimenet;
                Assert.Contains("stored termek 1 tipus 0 modositasid -1 {\"termekid\":\"1\",\"termek_nev\":\"Leves\"", ki);
                Assert.Contains("stored asztal_rendeles 1 tipus 0", ki);
                Assert.DoesNotContain("stored asztal_rendeles 2 ", ki);
                Assert.Contains("stored rendeles 1 tipus 0", ki);
                Assert.Contains("stored vip_tranzakcio 1 tipus 0", ki);
                Assert.DoesNotContain("stored vip_tranzakcio 2 ", ki);
                Assert.Contains("stored termek -5 tipus 1 modositasid 1 ", ki);
                // Exactly two stored termek lines: row 1 as new and row −5 as changed.
                Assert.Equal(1, Regex.Matches(ki, "^stored termek", RegexOptions.Multiline).Count - 1);
                Assert.Equal(1L, f.Ertek("SELECT modositasle FROM gep WHERE gepid = 1"));
                // Only the uploaded transaction is marked fullsynced.
                Assert.Equal(new object[] { 1, DBNull.Value }, f.Lekerdez("SELECT fullsynced FROM vip_tranzakcio ORDER BY tranzakcioid").Select(s => s[0]));
                int feltoltesek = f.Hivasok("szinkronfel2054.php");
                f.Szinkron(2);
                // The second sync adds no upload calls, so each row is sent only once.
                Assert.Equal(feltoltesek, f.Hivasok("szinkronfel2054.php"));
            }
        }

        // Job 9: gep.datum takes the server time that clientsync_datum answered.
        [Fact]
        public void SzerverIdo()
        {
            using (var f = new Futtatas())
            {
                f.Sql("INSERT INTO gep (gepid) VALUES (1)");
                f.StubSite(Kulcs);
                f.Beallit(Kulcs);
                f.Szinkron();
                // The time after "1|" in the stub's answer is what gep.datum must hold.
                string ido = Regex.Match(f.StubKimenet, "clientsync_datum.php -> 1\\|(.*)").Groups[1].Value.Trim();
                Assert.Equal(DateTime.ParseExact(ido, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), f.Ertek("SELECT datum FROM gep WHERE gepid = 1"));
            }
        }
    }
}
