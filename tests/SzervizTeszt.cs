using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace FruitSync.Tests
{
    public class SzervizTeszt
    {
        // Job 2: mono-service starts the service, which logs its version; SIGTERM stops it with "Stop".
        [Fact]
        public void StartEsStopANaploban()
        {
            using (var f = new Futtatas(adatbazis: false))
            {
                f.Start();
                f.VarNaplo("Start 1.0.0.0", 60);
                f.VarNaplo("UPDATE START", 60);
                f.Stop();
                Assert.False(f.Fut);
                Assert.Equal("Stop", f.Esemenyek().Last());
            }
        }
    
        // Job 2: OnStart returns at once while the first sync still waits on a server that doesn't answer, so the
        // update worker starts on time.
        [Fact]
        public void ElsoSzinkronNemTartjaFelAzIndulast()
        {
            using (var f = new Futtatas())
            {
                var nemvalaszol = new TcpListener(IPAddress.Loopback, f.Port);
                nemvalaszol.Start();
                try
                {
                    f.Beallit("kulcs");
                    f.Start();
                    f.VarNaplo("Start 1.0.0.0", 60);
                    f.VarNaplo("UPDATE START", 18);
                }
                finally
                {
                    nemvalaszol.Stop();
                }
            }
        }

        // Job 3: a key the server doesn't know, or none at all, is logged into errorlog and stops the service
        // (under mono-service ServiceBase.Stop runs OnStop; the host process waits for its signal).
        [Theory]
        [InlineData("ismeretlenkulcs", true)]
        [InlineData("", false)]
        public void HibasApikulcsLealitja(string apikey, bool kerdezi)
        {
            using (var f = new Futtatas())
            {
                f.Stub();
                f.Beallit(apikey);
                f.Start();
                f.VarNaplo("Stop", 60);
                Assert.Equal(new[] { "Start 1.0.0.0", "Hibás apikulcs!", "Stop" }, f.Esemenyek().Take(3));
                Assert.Equal(1L, f.Ertek("SELECT COUNT(*) FROM errorlog WHERE szoveg = 'Hibás apikulcs!'"));
                Assert.Equal(kerdezi, f.StubKimenet.Contains("clientsync.php -> 0"));
                Assert.DoesNotContain("gepcheck", f.StubKimenet);
            }
        }
    }
}
