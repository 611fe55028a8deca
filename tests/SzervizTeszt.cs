using System.Linq;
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
    }
}
