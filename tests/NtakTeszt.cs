/*
 * Runs the service against a database seeded with many kinds of receipts, then checks what the
 * NTAK worker reported and what it stored per receipt. Each test collects one SQL batch in the sql
 * field: Torzsadatok's master data, then receipts written by Szamla. The batch runs in a single
 * call before the stub and the service start, and the test polls the database until the receipts
 * it waits on are handled. Elfogadott parses the stub's accepted-order lines into order id,
 * category and JSON body, and Tetelek and Fizetesek flatten a body into short strings for
 * comparison. Expected order ids begin with the prefix Elotag derives from the database name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FruitSync.Tests
{
    public class NtakTeszt
    {
        const string Kulcs = "ntakkulcs";

        /// <summary>
        /// Site 1 has a token and provider 1001, while sites 2 and 16 have none. Product 5 has no
        /// ntakkat, and product 8 carries validity 9, which the ticket test expects to fail.
        /// Payment means 3 has rate 400 on workday 1. The SELECT gives every product an adag
        /// packaging with the product's own id, which is why Szamla writes t[0] into ter_ki_id.
        /// </summary>
        static readonly string Torzsadatok =
            "INSERT INTO gep (gepid) VALUES (1); INSERT INTO munkanap (munkanapid, tipus, status) VALUES (1, 1, 0);" +
            "INSERT INTO helyszin (helyszinid, ntakazon, ntakproviderid) VALUES (1, 'token1', '1001'), (2, NULL, NULL), (16, NULL, NULL);" +
            "INSERT INTO afa (afaid, afa_ertek) VALUES (1, 27);" +
            "INSERT INTO termek (termekid, termek_nev, afa_id, ntakkat, jegy_jegyervenyessegtipusa, jegy_korcsoport) VALUES " +
            "(1, 'Leves', 1, 5, NULL, NULL), (2, 'Menu', 1, 28, NULL, NULL), (3, 'Fo', 1, 6, NULL, NULL), (4, 'Desszert', 1, 9, NULL, NULL), (5, 'Nincs', 1, NULL, NULL, NULL)," +
            "(6, 'Pohar', 1, 34, NULL, NULL), (7, 'Belepo', 1, 43, 3, 4), (8, 'Rossz', 1, 43, 9, 0);" +
            "INSERT INTO kiszereles (kiszerelesid, kiszerelesnev) VALUES (1, 'adag');" +
            "INSERT INTO termek_kiszereles (termekkiszerelesid, termek_id, kiszereles_id, valtoszam, ntakkisz) SELECT termekid, termekid, 1, 1, 1 FROM termek;" +
            "INSERT INTO fizetoeszkoz (fizetoeszkozid, adoparos1) VALUES (0, 'P'), (1, 'N'), (3, 'P');" +
            "INSERT INTO munkanap_arfolyam (munkanaparfolyamid, munkanap_id, fizetoeszkoz_id, arfolyam) VALUES (1, 1, 3, 400);" +
            "INSERT INTO vip_ugyfel (ugyfelid, szemelyzet) VALUES (1, 1);";

        /// <summary>
        /// xUnit creates a new instance for each test, so every test starts from an empty batch.
        /// </summary>
        readonly StringBuilder sql = new StringBuilder();

        // Receipt n of order n, with its items (termek, count, price[, menu_id, rrepohar]) and payments (penznem, amount).
        void Szamla(int n, double vegosszeg, object[][] tetelek, double[][] fizetesek, int helyszin = 1, string extra = "", string vip = "NULL")
        {
            // The order, receipt and payment rows of receipt n all use id n. The extra text is
            // appended right after szamla_vegosszeg, so it must begin with a comma, and vip is
            // inserted as a raw SQL literal.
            sql.Append("INSERT INTO asztal_rendeles (asztalrendelesid, munkanap_id, status, kezdoido, vip_id) VALUES (" + n + ", 1, 2, NOW() - INTERVAL 1 HOUR, " + vip + ");");
            sql.Append("INSERT INTO rendeles_szamlak SET szamlakid = " + n + ", sz_asztal_rendeles_id = " + n + ", munkanap_id = 1, helyszin_id = " + helyszin + ", datum = NOW(), szamla_vegosszeg = " + vegosszeg + extra + ";");
            for (int i = 0; i < tetelek.Length; i++)
            {
                var t = tetelek[i];
                // Item ids are n*10+i. t[3] is the index of the menu item within the same receipt,
                // turned into its id; in receipt 8, T(2,2,1500,3) gets menu_id 83, its own id.
                // t[4] fills rrepohar, and shorter tuples get NULL.
                sql.Append("INSERT INTO rendeles (rendelesid, asztal_rendeles_id, termek_id, ter_ki_id, termek_db, termek_ar, menu_id, rrepohar) VALUES (" +
                    (n * 10 + i) + ", " + n + ", " + t[0] + ", " + t[0] + ", " + t[1] + ", " + t[2] + ", " + (t.Length > 3 && t[3] != null ? (n * 10 + (int)t[3]).ToString() : "NULL") + ", " + (t.Length > 4 ? t[4] : "NULL") + ");");
            }
            // Payment ids follow the same n*10+i rule as items, so receipt 10's first payment is
            // 100.
            for (int i = 0; i < fizetesek.Length; i++)
                sql.Append("INSERT INTO rendeles_kifizetes (rendkifid, asztal_rendeles_id, szamlak_id, penznem, rendkifiz_osszeg) VALUES (" + (n * 10 + i) + ", " + n + ", " + n + ", " + fizetesek[i][0] + ", " + fizetesek[i][1] + ");");
        }

        static object[] T(params object[] t) => t;
        static double[] F(double penznem, double osszeg) => new[] { penznem, osszeg };

        /// <summary>
        /// fruit_93451 gives 93451 in hex, 16D0B, followed by 005, so order ids of that run start
        /// with 16D0B005.
        /// </summary>
        static string Elotag(Futtatas f) => int.Parse(f.DbName.Replace("fruit_", "")).ToString("X").PadLeft(4, '0') + "005";

        // The orders the gateway accepted, in the order it received them: (orderUID, besorolas, order JSON).
        static List<Tuple<string, string, JObject>> Elfogadott(Futtatas f) =>
            Regex.Matches(f.StubKimenet, "^NTAK order accepted (\\S+) (\\S+) (.*)$", RegexOptions.Multiline).Cast<Match>()
                .Select(m => Tuple.Create(m.Groups[1].Value, m.Groups[2].Value, JObject.Parse(m.Groups[3].Value.Trim()))).ToList();

        /// <summary>
        /// Builds "category:price" pairs joined by spaces, in the order the items were sent.
        /// </summary>
        static string Tetelek(JObject o) => string.Join(" ", o["order"]["rendelesTetelek"].Select(t => (string)t["alkategoria"] + ":" + (double)t["bruttoEgysegar"]));
        /// <summary>
        /// Payments as "method:amount" followed by " = " and the order total; the int casts drop
        /// fractions.
        /// </summary>
        static string Fizetesek(JObject o) => string.Join(" ", o["order"]["fizetesiInformaciok"]["fizetesiModok"].Select(t => (string)t["fizetesiMod"] + ":" + (int)t["fizetettOsszegHUF"]))
            + " = " + (int)o["order"]["fizetesiInformaciok"]["rendelesVegosszegeHUF"];

        // Job 10: one run of the NTAK worker reports or closes each kind of receipt by the first commit's rules.
        [Fact]
        public void NyugtakJelentese()
        {
            using (var f = new Futtatas())
            {
                sql.Append(Torzsadatok);
                // Receipt 17 sits at site 16, which has no token of its own, and is expected to
                // report with provider 777 from these settings.
                sql.Append("INSERT INTO settings (var, value, gep_id) VALUES ('borravaloqr', '1', -1), ('ntakazonhazhoz', 'hazhoztoken', -1), ('ntakprovideridhazhoz', '777', -1);");
                // One receipt per case checked below. Receipt 2 is a VIP receipt and 3 is at a
                // site without a token. Receipt 4 has 101 tries and is dated 30 days back. Receipt
                // 5 has no payment.
                Szamla(1, 3000, new[] { T(1, 2, 1500) }, new[] { F(0, 3000) });
                Szamla(2, 1000, new[] { T(1, 1, 1000) }, new[] { F(0, 1000) }, vip: "1");
                Szamla(3, 1000, new[] { T(1, 1, 1000) }, new[] { F(0, 1000) }, helyszin: 2);
                Szamla(4, 1000, new[] { T(1, 1, 1000) }, new[] { F(0, 1000) }, extra: ", ntakproba = 101");
                sql.Append("UPDATE rendeles_szamlak SET datum = NOW() - INTERVAL 30 DAY WHERE szamlakid = 4;");
                Szamla(5, 1000, new[] { T(1, 1, 1000) }, new double[0][]);
                Szamla(6, 1500, new[] { T(1, 1, 1500) }, new[] { F(0, 1500) });
                // Receipt 7 reverses 6; it is expected to store 6's id and to be sent as a SZTORNO
                // order under that id.
                Szamla(7, -1500, new[] { T(1, 1, 1500) }, new[] { F(0, -1500) }, extra: ", sstorno_id = 6");
                // The expected report is FOETEL 2400, DESSZERT 1600 and FOETEL_KORETTEL 3000: 2 ×
                // 1200, 2 × 800 and 2 × 1500. These add up to the 7000 total, and the menu item's
                // own 2 × 2000 doesn't appear.
                Szamla(8, 7000, new[] { T(2, 2, 2000, 0), T(3, 2, 1200, 0), T(4, 2, 800, 0), T(2, 2, 1500, 3) }, new[] { F(1, 7000) });
                Szamla(9, 1300, new[] { T(1, 1, 1000) }, new[] { F(0, 1300) });
                // A 300 line of type 1 is reported as SZERVIZDIJ:300, which makes up the
                // difference between the 1000 item and the 1300 total.
                sql.Append("INSERT INTO rendeles_szamlak_afa (szamlakafaid, szamla_afaszamlakid, szamla_afaasztalrendelesid, szamla_afa_tipus, szamla_afa_ertek, szamla_afa_osszeg) VALUES (1, 9, 9, 1, 27, 300);");
                Szamla(10, 2000, new[] { T(1, 1, 2000) }, new[] { F(0, 2000) });
                // Tips of 200 in means 0 and 300 in means 1 become BORRAVALO:500. They also raise
                // the cash payment to 2000 + 200 = 2200 and add 300 by card, for a 2500 total.
                sql.Append("INSERT INTO borravalo (borravaloid, asztal_rendeles_id, szamlak_id, penznem, borravalo_osszeg) VALUES (1, 10, 10, 0, 200), (2, 10, 10, 1, 300);");
                // The 500 delivery fee is reported as its own KISZALLITASI_DIJ item.
                Szamla(11, 2500, new[] { T(1, 1, 2000) }, new[] { F(0, 2500) }, extra: ", hazhoz_futardij = 500");
                // The cup line, 2 × 100 with rrepohar 1, is left out of both items and payment, so
                // 1200 − 200 = 1000 is reported.
                Szamla(12, 1200, new[] { T(1, 1, 1000), T(6, 2, 100, null, 1) }, new[] { F(0, 1200) });
                // Paying 5 in means 3 at rate 400 gives 2000; the gap to the 1990 total is sent as
                // KEREKITES -10.
                Szamla(13, 1990, new[] { T(1, 1, 1990) }, new[] { F(3, 5) });
                // The rounding of −2 on a 1002 item is expected as KEREKITES 2 beside the 1000
                // cash, totalling 1002.
                Szamla(14, 1000, new[] { T(1, 1, 1002) }, new[] { F(0, 1000) }, extra: ", szamla_kerekites = -2");
                Szamla(15, 1000, new[] { T(5, 1, 1000) }, new[] { F(0, 1000) });
                Szamla(16, 1000, new[] { T(1, 1, 900) }, new[] { F(0, 1000) });
                Szamla(17, 1000, new[] { T(1, 1, 1000) }, new[] { F(0, 1000) }, helyszin: 16);
                Szamla(18, 1000, new[] { T(7, 1, 1000) }, new[] { F(0, 1000) }, extra: ", jegyszamla = 1");
                Szamla(19, 1000, new[] { T(1, 1, 1001) }, new[] { F(0, 1000) }, extra: ", ntakproba = 2");
                Szamla(20, 2000, new[] { T(2, 1, 2000, 0), T(3, 1, 1200, 0), T(4, 1, 800, 0) }, new[] { F(0, 2000) });
                Szamla(21, -2000, new[] { T(2, 1, 2000, 0), T(3, 1, 1200, 0), T(4, 1, 800, 0) }, new[] { F(0, -2000) }, extra: ", sstorno_id = 20");
                // Zero paid price on the menu children of receipt 20 and its reversal 21 makes
                // them share the menu's price.
                sql.Append("UPDATE rendeles SET fizetett_ar = 0 WHERE rendelesid IN (201, 202, 211, 212);");
                f.Sql(sql.ToString());
                f.StubSite(Kulcs);
                f.Beallit(Kulcs);
                f.Start();
                // Ends when both reversals have an nktakrsz; COUNT skips NULLs and arrives from
                // MySQL as a long, hence 2L.
                f.Var(() => 2L.Equals(f.Ertek("SELECT COUNT(nktakrsz) FROM rendeles_szamlak WHERE szamlakid IN (7, 21)")), 150, "the reversals were not reported");

                string p = Elotag(f);
                // NULL ids become null through the as cast.
                var nktakrsz = f.Lekerdez("SELECT szamlakid, nktakrsz FROM rendeles_szamlak").ToDictionary(s => Convert.ToInt32(s[0]), s => s[1] as string);
                Assert.Equal(p + "1", nktakrsz[1]);
                Assert.Equal("1", nktakrsz[2]);
                Assert.Equal("2", nktakrsz[3]);
                Assert.Equal("5", nktakrsz[4]);
                Assert.Equal("0", nktakrsz[5]);
                Assert.Equal(p + "6", nktakrsz[7]);
                Assert.Equal("2", nktakrsz[18]);
                // Each of these receipts stores the prefix followed by its own number.
                foreach (int n in new[] { 6, 8, 9, 10, 11, 12, 13, 14, 17, 19, 20 }) Assert.Equal(p + n, nktakrsz[n]);

                var elfogadott = Elfogadott(f);
                // Keys are "orderUID category", so the NORMAL and SZTORNO orders of receipt 6 stay
                // apart.
                var rend = elfogadott.ToDictionary(e => e.Item1 + " " + e.Item2, e => e.Item3);
                // Receipt 6's id appears twice, first NORMAL and then SZTORNO.
                Assert.Equal(new[] { p + "6 NORMAL", p + "6 SZTORNO" }, elfogadott.Select(e => e.Item1 + " " + e.Item2).Where(s => s.StartsWith(p + "6 ")));
                Assert.Equal("LEVES:1500 = 1500", Tetelek(rend[p + "6 SZTORNO"]) + " = " + (int)rend[p + "6 SZTORNO"]["order"]["fizetesiInformaciok"]["rendelesVegosszegeHUF"]);
                // The reversal keeps positive prices and totals and sends a quantity of −1.
                Assert.Equal(-1.0, (double)rend[p + "6 SZTORNO"]["order"]["rendelesTetelek"][0]["mennyiseg"]);
                Assert.Equal("LEVES:3000", Tetelek(rend[p + "1 NORMAL"]));
                Assert.Equal(1001, (int)rend[p + "1 NORMAL"]["providerID"]);
                Assert.Equal("FOETEL:2400 DESSZERT:1600 FOETEL_KORETTEL:3000", Tetelek(rend[p + "8 NORMAL"]));
                // Menu children sold at no price inside the menu share its total by their list prices; a reversal's are negative.
                Assert.Equal("FOETEL:1200 DESSZERT:800", Tetelek(rend[p + "20 NORMAL"]));
                Assert.Equal(new[] { -1.0, -1.0 }, rend[p + "20 SZTORNO"]["order"]["rendelesTetelek"].Select(t => (double)t["mennyiseg"]));
                Assert.Equal("LEVES:1000 SZERVIZDIJ:300", Tetelek(rend[p + "9 NORMAL"]));
                Assert.Equal("LEVES:2000 BORRAVALO:500", Tetelek(rend[p + "10 NORMAL"]));
                Assert.Equal("KESZPENZHUF:2200 BANKKARTYA:300 = 2500", Fizetesek(rend[p + "10 NORMAL"]));
                Assert.Equal("LEVES:2000 KISZALLITASI_DIJ:500", Tetelek(rend[p + "11 NORMAL"]));
                Assert.Equal("LEVES:1000", Tetelek(rend[p + "12 NORMAL"]));
                Assert.Equal("KESZPENZHUF:1000 = 1000", Fizetesek(rend[p + "12 NORMAL"]));
                Assert.Equal("KESZPENZEUR:2000 KEREKITES:-10 = 1990", Fizetesek(rend[p + "13 NORMAL"]));
                Assert.Equal("KESZPENZHUF:1000 KEREKITES:2 = 1002", Fizetesek(rend[p + "14 NORMAL"]));
                Assert.Equal(777, (int)rend[p + "17 NORMAL"]["providerID"]);
                // A retry closes a one-forint gap between the items and the total.
                Assert.Equal("KESZPENZHUF:1001 = 1001", Fizetesek(rend[p + "19 NORMAL"]));

                // Receipt 15's product has no category, so it gets the error text and no try is
                // counted. Receipt 16's items sum to 900 against a 1000 total, so it gets an error
                // and at least one counted try.
                var hibas = f.Lekerdez("SELECT szamlakid, nktakrsz, ntakhiba, ntakproba FROM rendeles_szamlak WHERE szamlakid IN (15, 16) ORDER BY szamlakid");
                Assert.Equal(new object[] { 15L, DBNull.Value, "Hiányzó ntak kategoria  Nincs adag", DBNull.Value }, hibas[0]);
                Assert.Equal(DBNull.Value, hibas[1][1]);
                Assert.Contains("items sum 900 != rendelesVegosszegeHUF 1000", (string)hibas[1][2]);
                Assert.True(Convert.ToInt32(hibas[1][3]) >= 1);
            }
        }

        // Job 11: a ticket receipt sends one ticket per unit and stores the gateway's transaction id; a validity index
        // out of range counts as a failed try.
        [Fact]
        public void JegyekJelentese()
        {
            using (var f = new Futtatas())
            {
                sql.Append(Torzsadatok);
                // Ticket receipts use this token and provider 55 instead of the site's.
                sql.Append("INSERT INTO settings (var, value, gep_id) VALUES ('jegyntakazon', 'jegytoken', -1), ('jegyntakproviderid', '55', -1);");
                // Three units of product 7 are expected as three tickets of 2000 each in one
                // transaction.
                Szamla(1, 6000, new[] { T(7, 3, 2000) }, new[] { F(1, 6000) }, extra: ", jegyszamla = 1");
                // Product 8's validity 9 is the case that must leave no id and count one try.
                Szamla(2, 1000, new[] { T(8, 1, 1000) }, new[] { F(0, 1000) }, extra: ", jegyszamla = 1");
                f.Sql(sql.ToString());
                f.StubSite(Kulcs);
                f.Beallit(Kulcs);
                f.Start();
                // Waits until receipt 1 holds an id and receipt 2 has a try count.
                f.Var(() => f.Ertek("SELECT nktakrsz FROM rendeles_szamlak WHERE szamlakid = 1") is string
                    && !(f.Ertek("SELECT ntakproba FROM rendeles_szamlak WHERE szamlakid = 2") is DBNull), 100, "the tickets were not sent");

                var m = Regex.Match(f.StubKimenet, "^NTAK transaction accepted (\\S+) (.*)$", RegexOptions.Multiline);
                // The transaction id that the stub logged is the id that receipt 1 stores.
                Assert.Equal(m.Groups[1].Value, f.Ertek("SELECT nktakrsz FROM rendeles_szamlak WHERE szamlakid = 1"));
                var tranzakcio = JObject.Parse(m.Groups[2].Value.Trim());
                Assert.Equal(55, (int)tranzakcio["providerID"]);
                Assert.Equal(new[] { "EGYSZERI FELNOTT 2000", "EGYSZERI FELNOTT 2000", "EGYSZERI FELNOTT 2000" },
                    tranzakcio["transaction"]["eladottJegyek"].Select(j => (string)j["jegyErvenyessegTipusa"] + " " + (string)j["korcsoport"] + " " + (string)j["bruttoAr"]));
                Assert.Equal(new object[] { DBNull.Value, 1 }, f.Lekerdez("SELECT nktakrsz, ntakproba FROM rendeles_szamlak WHERE szamlakid = 2").Single());
            }
        }
    }
}
