/*
 * Tests of the FruitSync service's self-update, run through a Futtatas fixture against the stub
 * server, whose log is read back as StubKimenet. Each test sets up the database and a stub site
 * under one key, sets the update option, starts the service, waits for its log, and then checks
 * the program folder and which update paths the stub server was asked for.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace FruitSync.Tests
{
    public class FrissitesTeszt
    {
        const string Kulcs = "frissiteskulcs";

        // Job 12: a changed file, also one in a new subfolder, is downloaded into update\ and checked, the updater is moved
        // out of update\ and started (it copies update\ into the program folder), and the service stops; an unchanged
        // file, also one in a subfolder, is not fetched.
        [Fact]
        public void ValtozottFajlFrissul()
        {
            using (var f = new Futtatas())
            {
                string csatorna = Path.Combine(f.Dir, "upd", "fruitsync");
                Directory.CreateDirectory(csatorna);
                File.Copy(Path.Combine(Futtatas.Bin("stubs/FruitSyncUpd"), "FruitSyncUpd.exe"), Path.Combine(csatorna, "FruitSyncUpd.exe"));
                File.Copy(Path.Combine(f.AppDir, "Newtonsoft.Json.dll"), Path.Combine(csatorna, "Newtonsoft.Json.dll"));
                File.WriteAllText(Path.Combine(csatorna, "valtozas.txt"), "uj verzio");
                foreach (string dir in new[] { csatorna, f.AppDir })
                {
                    Directory.CreateDirectory(Path.Combine(dir, "adatok"));
                    File.WriteAllText(Path.Combine(dir, "adatok", "azonos.txt"), "azonos");
                }
                File.WriteAllText(Path.Combine(csatorna, "adatok", "uj.txt"), "uj fajl");
                f.Sql("INSERT INTO gep (gepid) VALUES (1)");
                f.StubSite(Kulcs);
                f.Beallit(Kulcs, update: "1");
                f.Start();
                f.VarNaplo("Stop", 90);
                f.Var(() => File.Exists(Path.Combine(f.AppDir, "valtozas.txt")), 30, "the updater did not copy update\\");
                Assert.Equal("uj verzio", File.ReadAllText(Path.Combine(f.AppDir, "valtozas.txt")));
                f.Var(() => File.Exists(Path.Combine(f.AppDir, "adatok", "uj.txt")), 30, "the file of the subfolder was not copied");
                Assert.Equal("uj fajl", File.ReadAllText(Path.Combine(f.AppDir, "adatok", "uj.txt")));
                Assert.True(f.Naplozta("valtozas.txt sikeres"));
                Assert.True(File.Exists(Path.Combine(f.AppDir, "FruitSyncUpd.exe")));
                // The updater must be moved out of update\, not copied, so it must be gone from
                // there.
                Assert.False(File.Exists(Path.Combine(f.AppDir, "update", "FruitSyncUpd.exe")));
                Assert.DoesNotContain("Newtonsoft.Json.dll", f.StubKimenet);
                Assert.DoesNotContain("azonos.txt", f.StubKimenet);
            }
        }

        // Job 12: update = 0 asks the update server nothing, update = 2 reads the test channel.
        [Theory]
        [InlineData("0", "")]
        [InlineData("2", "fruitsynctest")]
        public void FrissitesiCsatorna(string update, string csatorna)
        {
            using (var f = new Futtatas())
            {
                f.Sql("INSERT INTO gep (gepid) VALUES (1)");
                f.StubSite(Kulcs);
                f.Beallit(Kulcs, update: update);
                f.Start();
                f.VarNaplo("UPDATE START");
                // With update = 0 there is no request to wait for, so a fixed 3000 ms pause gives
                // the service time to make one before the check.
                if (csatorna == "") Thread.Sleep(3000);
                else f.Var(() => f.StubKimenet.Contains("update GET /" + csatorna + "/fruitsync.md5"), 30, "the update list was not read");
                // Each stub line such as "update GET /fruitsynctest/fruitsync.md5" yields
                // "fruitsynctest". The distinct channels, comma-joined, must equal the expected
                // one, so "" means no update request at all.
                Assert.Equal(csatorna, string.Join(",", Regex.Matches(f.StubKimenet, "^update \\S+ /(\\w+)/", RegexOptions.Multiline).Cast<Match>().Select(m => m.Groups[1].Value).Distinct()));
            }
        }
    }
}
