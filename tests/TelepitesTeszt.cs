using System.IO;
using System.Text;
using Xunit;

namespace FruitSync.Tests
{
    public class TelepitesTeszt
    {
        // Job 1: the install host runs ProjectInstaller's AfterInstall; the stub registers the login and its key is stored.
        [Fact]
        public void TelepitesRegisztralEsBeirjaABeallitasokat()
        {
            using (var f = new Futtatas(adatbazis: false))
            {
                f.Stub();
                f.Reg(@"Software\FruitSync", "Szerver", f.Szerver);
                string kimenet = Telepit(f, "abc");
                string k = @"Software\FruitSync";
                string apikey = f.RegOlvas(k, "Apikey");
                Assert.Matches("^[0-9a-f]{32}$", apikey);
                Assert.Contains("registered ujetterem etteremid=1 dbname=fruit_7 apikey=" + apikey, f.StubKimenet);
                Assert.Equal("ujetterem", f.RegOlvas(k, "Login"));
                Assert.Equal("fruit_7", f.RegOlvas(k, "DBname"));
                Assert.Equal("45", f.RegOlvas(k, "Ido"));
                Assert.Equal("1", f.RegOlvas(k, "Etterem"));
                Assert.Equal("1", f.RegOlvas(k, "Alban"));
                Assert.Equal("0", f.RegOlvas(k, "Zartmunkanap"));
                Assert.Equal("300000", f.RegOlvas(k, "SyncTime"));
                // Mono has no Windows service controller: the host reports that the start failed.
                Assert.Contains("ServiceInstaller AfterInstall failed: NotImplementedException", kimenet);
            }
        }

        // Job 1: a registration server that can't be reached fails the install, before any service start, and leaves no key.
        [Fact]
        public void ElerhetetlenRegisztracioMegszakitja()
        {
            using (var f = new Futtatas(adatbazis: false))
            {
                f.Reg(@"Software\FruitSync", "Szerver", f.Szerver);
                Assert.Contains("ServiceInstaller AfterInstall failed: WebException", Telepit(f, "5"));
                Assert.Equal("", f.RegOlvas(@"Software\FruitSync", "Apikey"));
            }
        }

        // The install host's output for an install with the given restaurant id.
        static string Telepit(Futtatas f, string etterem)
        {
            var kimenet = new StringBuilder();
            var p = Futtatas.Inditas("mono", "\"" + Path.Combine(Futtatas.Bin("stubs/InstallHost"), "InstallHost.exe") + "\" \"" + Path.Combine(f.AppDir, "FruitSync.exe")
                + "\" /EDITC1=ujetterem /EDITC2=fruit_7 /EDITC3=45 /EDITC4=" + etterem + " /CHECKBOXC1=1 /CHECKBOXC2=0", f.Dir, f.Kornyezet(), kimenet);
            Assert.True(p.WaitForExit(60000));
            p.WaitForExit(); // after a timed wait, this one waits for the redirected output to be read to its end
            return kimenet.ToString();
        }
    }
}
