/*
 * Tests the sync's cleanup and consumption jobs against a stub server and a live database. Each
 * test opens a fresh Futtatas, seeds local rows with SQL, and tells the stub which rows the server
 * already holds. It then stores settings under the shared key and runs a sync. Afterwards it
 * checks the rows left in the local tables and the lines the stub printed. Rendelesek builds the
 * seed both cleanup tests share, and Idek reads back a table's ids in order.
 */
using System;
using System.Linq;
using Xunit;

namespace FruitSync.Tests
{
    public class TakaritasTeszt
    {
        /// <summary>
        /// StubSite and Beallit get the same key in every test, so the stub and the synced settings
        /// agree.
        /// </summary>
        const string Kulcs = "takaritaskulcs";

        // Closed, reported orders A (id 1) and B (id 2) and an open order C (id 3). The server holds A in full, but B
        // without its rendeles 2; A owns the highest receipt and payment ids.
        static object Rendelesek(Futtatas f)
        {
            // Orders 1 and 2 are closed (status 2, with an end time an hour in the past), while
            // order 3 is still open (status 1, no end time). Receipt 2 and payment 2 belong to
            // order 1.
            f.Sql("INSERT INTO gep (gepid) VALUES (1); INSERT INTO helyszin (helyszinid, ntakazon) VALUES (1, 'x');" +
                  "INSERT INTO munkanap (munkanapid, tipus, status) VALUES (1, 1, 1);" +
                  "INSERT INTO asztal_rendeles (asztalrendelesid, munkanap_id, status, kezdoido, vegeido) VALUES " +
                  "(1, 1, 2, NOW() - INTERVAL 3 HOUR, NOW() - INTERVAL 2 HOUR), (2, 1, 2, NOW() - INTERVAL 3 HOUR, NOW() - INTERVAL 2 HOUR), (3, 1, 1, NOW(), NULL);" +
                  "INSERT INTO rendeles (rendelesid, asztal_rendeles_id) VALUES (1, 1), (2, 2), (3, 2), (4, 3);" +
                  "INSERT INTO rendeles_szamlak (szamlakid, sz_asztal_rendeles_id, munkanap_id, helyszin_id, nktakrsz) VALUES (1, 2, 1, 1, 'X1'), (2, 1, 1, 1, 'X2');" +
                  "INSERT INTO rendeles_kifizetes (rendkifid, asztal_rendeles_id, szamlak_id) VALUES (1, 2, 1), (2, 1, 2)");
            // Ids go to the stub as strings. The delivery rows here describe the server's side
            // only; each test inserts its own local delivery rows.
            return new
            {
                munkanap = new[] { new { munkanapid = "1" } },
                helyszin = new[] { new { helyszinid = "1" } },
                asztal_rendeles = new[] { new { asztalrendelesid = "1" }, new { asztalrendelesid = "2" }, new { asztalrendelesid = "3" } },
                rendeles = new[] { new { rendelesid = "1", asztal_rendeles_id = "1" }, new { rendelesid = "3", asztal_rendeles_id = "2" }, new { rendelesid = "4", asztal_rendeles_id = "3" } },
                rendeles_szamlak = new[] { new { szamlakid = "1", sz_asztal_rendeles_id = "2", munkanap_id = "1" }, new { szamlakid = "2", sz_asztal_rendeles_id = "1", munkanap_id = "1" } },
                rendeles_kifizetes = new[] { new { rendkifid = "1", asztal_rendeles_id = "2" }, new { rendkifid = "2", asztal_rendeles_id = "1" } },
                hazhoz_netpincer = new[] { new { hazhoznetpincerid = "1" }, new { hazhoznetpincerid = "3" } },
                hazhoz_wolt = new[] { new { hazhozwoltid = "1" }, new { hazhozwoltid = "2" } },
            };
        }

        /// <summary>
        /// Returns the first column of each row, sorted by id, so the assertions can compare whole
        /// arrays; integer ids come back boxed as long, hence 2L and not 2.
        /// </summary>
        static object[] Idek(Futtatas f, string tabla, string id) => f.Lekerdez("SELECT " + id + " FROM " + tabla + " ORDER BY " + id).Select(s => s[0]).ToArray();

        // Job 7: orders the server holds in full are deleted, each table's highest id stays emptied; an order held in
        // part is sent again in full (tipus 3) and deleted on the next sync; old delivery rows the server holds go.
        [Fact]
        public void ArchivaltRendelesekTorlese()
        {
            using (var f = new Futtatas())
            {
                f.StubSite(Kulcs, sorok: Rendelesek(f));
                // Netpincer 1 is old and held by the server. Netpincer 2 is old but the server
                // doesn't hold it, and netpincer 3 is recent, so only netpincer 1 may go. Wolt 1
                // is old and held, while wolt 2 is recent.
                f.Sql("INSERT INTO hazhoz_netpincer (hazhoznetpincerid, transactionid, date) VALUES (1, 'a', NOW() - INTERVAL 40 DAY), (2, 'b', NOW() - INTERVAL 40 DAY), (3, 'c', NOW());" +
                      "INSERT INTO hazhoz_wolt (hazhozwoltid, transactionid, date, wolt_status) VALUES (1, 'w1', NOW() - INTERVAL 20 DAY, 1), (2, 'w2', NOW(), NULL)");
                f.Beallit(Kulcs, alban: "0", synctime: "3000");
                f.Szinkron();
                // Order 1 is gone, order 2 stays because the server lacks its rendeles 2, and
                // order 3 stays because it is open.
                Assert.Equal(new object[] { 2L, 3L }, Idek(f, "asztal_rendeles", "asztalrendelesid"));
                Assert.Equal(new object[] { 2L, 3L, 4L }, Idek(f, "rendeles", "rendelesid"));
                Assert.Equal(new object[] { 1L, 2L }, Idek(f, "rendeles_szamlak", "szamlakid"));
                // Receipt 2 belonged to the deleted order 1 but has the highest id, so its row
                // stays with the link and receipt number cleared to NULL.
                Assert.Equal(new object[] { DBNull.Value, DBNull.Value }, f.Lekerdez("SELECT sz_asztal_rendeles_id, nktakrsz FROM rendeles_szamlak WHERE szamlakid = 2").Single());
                Assert.Equal(new object[] { 2L, 3L }, Idek(f, "hazhoz_netpincer", "hazhoznetpincerid"));
                Assert.Equal(new object[] { 2L }, Idek(f, "hazhoz_wolt", "hazhozwoltid"));
                // Carriage returns are removed so the line check holds whatever line endings the
                // stub writes.
                Assert.Contains("held in full: 1\n", f.StubKimenet.Replace("\r", ""));

                f.Szinkron(2);
                Assert.Contains("stored rendeles 2 tipus 3", f.StubKimenet);
                Assert.Equal(new object[] { 3L }, Idek(f, "asztal_rendeles", "asztalrendelesid"));
                Assert.Equal(new object[] { 4L }, Idek(f, "rendeles", "rendelesid"));
                // Payment 1 went with order 2, and payment 2 is kept as the table's highest id.
                Assert.Equal(new object[] { 2L }, Idek(f, "rendeles_kifizetes", "rendkifid"));
            }
        }

        // Job 7: with Alban = "1" nothing is checked or deleted.
        [Fact]
        public void AlbanMellettNincsTorles()
        {
            using (var f = new Futtatas())
            {
                f.StubSite(Kulcs, sorok: Rendelesek(f));
                f.Beallit(Kulcs, alban: "1");
                f.Szinkron();
                Assert.Equal(new object[] { 1L, 2L, 3L }, Idek(f, "asztal_rendeles", "asztalrendelesid"));
                // No request to albancheck.php means the job never asked the server which orders
                // it holds.
                Assert.Equal(0, f.Hivasok("albancheck.php"));
            }
        }

        // Job 8: uploading a closed workday makes the server compute its consumption and that of the workday before.
        [Fact]
        public void FogyasZartMunkanapra()
        {
            using (var f = new Futtatas())
            {
                f.Sql("INSERT INTO gep (gepid) VALUES (1);" +
                      "INSERT INTO munkanap (munkanapid, tipus, status, nyitas_ido) VALUES (1, 1, 1, NOW() - INTERVAL 2 DAY), (2, 1, 1, NOW() - INTERVAL 1 DAY);" +
                      "INSERT INTO asztal_rendeles (asztalrendelesid, munkanap_id) VALUES (1, 1), (2, 2);" +
                      "INSERT INTO rendeles (rendelesid, asztal_rendeles_id, termek_id, termek_db) VALUES (1, 1, 7, 2), (2, 2, 7, 3), (3, 2, 8, 1), (4, 2, 7, 1)");
                f.StubSite(Kulcs, sorok: new
                {
                    munkanap = new[] { new { munkanapid = "1", tipus = "1", status = "1" } },
                    asztal_rendeles = new[] { new { asztalrendelesid = "1", munkanap_id = "1" } },
                    rendeles = new[] { new { rendelesid = "1", asztal_rendeles_id = "1", termek_id = "7", termek_db = "2" } },
                });
                f.Beallit(Kulcs);
                f.Reg(@"Software\FruitSync", "fogyas", "1");
                f.Szinkron();
                // Workday 2 owns order 2, whose rendeles 2, 3 and 4 give product 7 a total of 3 +
                // 1 = 4 and product 8 a total of 1.
                Assert.Contains("fogyas {\"munkanapid\":2,\"fogyas\":{\"7\":4.0,\"8\":1.0}}", f.StubKimenet);
                // Workday 1 is the workday before; its only rendeles 1 gives product 7 a total of
                // 2.
                Assert.Contains("fogyas {\"munkanapid\":1,\"fogyas\":{\"7\":2.0}}", f.StubKimenet);
            }
        }
    }
}
