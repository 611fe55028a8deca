/*
 * Builds an isolated run of the sync service for each test. Each run gets a temp folder with a
 * copy of the built application, a file-backed registry, a file-backed event log and a fresh MySQL
 * database created from sql/fruit.sql. Tests write settings with Reg or Beallit, start the stub
 * HTTP server on the port picked in the constructor with Stub or StubSite, and launch mono-service
 * with Start or Szinkron. Mono's environment variables point the service at the private registry
 * and event log. Output of both child processes is gathered into string builders that the tests'
 * regexes, Hivasok and Var's failure message read, while Esemenyek reads back the event log files.
 * Dispose stops the service, kills the stub, drops the database and deletes the folder. The
 * assembly attribute turns off parallel runs, because every run shares one MySQL server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MySql.Data.MySqlClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FruitSync.Tests
{
    // One run of the program as a user starts it: its own folder, registry, event log and database,
    // the stub server on a free loopback port, and FruitSync.exe under mono-service.
    public class Futtatas : IDisposable
    {
        /// <summary>
        /// Read from AssemblyMetadata attributes on the test assembly; First throws during type
        /// initialization when a key is absent, so a missing RepoRoot or Configuration fails every
        /// test that touches this class.
        /// </summary>
        public static readonly string RepoRoot = Meta("RepoRoot");
        static readonly string Konfig = Meta("Configuration");
        public const string Kapcsolat = "Server=127.0.0.1;Port=3306;uid=etterem;pwd=DB_PASSWORD;SslMode=None;Allow User Variables=True";
        /// <summary>
        /// Only the last digit of this per-process counter enters DbName, so the first and eleventh
        /// runs in one process get the same name; the DROP in the constructor clears whatever is
        /// left under it.
        /// </summary>
        static int szamlalo = 0;

        public readonly string Dir, AppDir, RegDir, EvDir, DbName;
        public readonly int Port;
        public string Szerver => "http://127.0.0.1:" + Port;
        Process stub, szerviz;
        readonly StringBuilder stubkimenet = new StringBuilder();
        readonly Dictionary<string, Dictionary<string, string>> registry = new Dictionary<string, Dictionary<string, string>>();

        static string Meta(string nev) => typeof(Futtatas).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == nev).Value;
        /// <summary>
        /// For example, with Configuration Debug, Bin("src") is RepoRoot/src/bin/Debug/net48.
        /// </summary>
        public static string Bin(string projekt) => Path.Combine(RepoRoot, projekt, "bin", Konfig, "net48");

        public Futtatas(bool adatbazis = true)
        {
            // A fresh GUID folder per run keeps runs from sharing files; Dispose deletes it
            // recursively.
            Dir = Path.Combine(Path.GetTempPath(), "fruitsync-test-" + Guid.NewGuid().ToString("N"));
            AppDir = Path.Combine(Dir, "app");
            RegDir = Path.Combine(Dir, "reg");
            EvDir = Path.Combine(Dir, "ev");
            Directory.CreateDirectory(AppDir);
            // GetFiles lists only the top level of the build output, so only those files are
            // copied beside the executable.
            foreach (var f in Directory.GetFiles(Bin("src")))
                File.Copy(f, Path.Combine(AppDir, Path.GetFileName(f)));
            // Port 0 makes the OS choose a free loopback port; it is read and released so the stub
            // server can bind it and Szerver can advertise it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            // Process id 12345 and counter value 1 give 90000 + 345 * 10 + 1 = 93451, so
            // fruit_93451; every result lies between 90000 and 99999.
            DbName = "fruit_" + (90000 + Process.GetCurrentProcess().Id % 1000 * 10 + Interlocked.Increment(ref szamlalo) % 10);
            if (adatbazis)
            {
                // Runs without a database in the connection string, since the target may not exist
                // yet; dropping first removes a leftover database with the same name.
                Sql("DROP DATABASE IF EXISTS " + DbName + "; CREATE DATABASE " + DbName, false);
                // MySqlScript runs the schema file statement by statement against the new
                // database.
                new MySqlScript(new MySqlConnection(Kapcsolat + ";Database=" + DbName), File.ReadAllText(Path.Combine(RepoRoot, "sql", "fruit.sql"))).Execute();
                // DBname is written under this key as well as under the key that Beallit fills.
                Reg(@"Software\CydaRel\FruitServer", "DBname", DbName);
            }
        }

        // Writes one value the way Mono's file registry keeps it (MONO_REGISTRY_PATH).
        public void Reg(string kulcs, string nev, string ertek)
        {
            // Every value written to a key is kept in memory, because values.xml is rewritten
            // whole on each call; without the cache a second Reg on the same key would lose the
            // first value.
            if (!registry.ContainsKey(kulcs)) registry[kulcs] = new Dictionary<string, string>();
            registry[kulcs][nev] = ertek;
            // Key paths become lower-case folders under LocalMachine, so Software\FruitSync maps
            // to LocalMachine/software/fruitsync.
            string dir = Path.Combine(RegDir, "LocalMachine", kulcs.ToLowerInvariant().Replace('\\', '/'));
            Directory.CreateDirectory(dir);
            var sb = new StringBuilder("<values>\n");
            foreach (var kv in registry[kulcs])
                sb.Append("<value name=\"" + System.Security.SecurityElement.Escape(kv.Key) + "\"\ntype=\"string\">" + System.Security.SecurityElement.Escape(kv.Value) + "</value>\n");
            File.WriteAllText(Path.Combine(dir, "values.xml"), sb.Append("</values>\n").ToString());
        }

        /// <summary>
        /// Uses the same path rule as Reg and returns null when the key has no values.xml or no
        /// value of that name.
        /// </summary>
        public string RegOlvas(string kulcs, string nev)
        {
            string f = Path.Combine(RegDir, "LocalMachine", kulcs.ToLowerInvariant().Replace('\\', '/'), "values.xml");
            if (!File.Exists(f)) return null;
            var doc = System.Xml.Linq.XDocument.Load(f);
            return doc.Root.Elements("value").Where(e => (string)e.Attribute("name") == nev).Select(e => e.Value).FirstOrDefault();
        }

        // The registry a site has after install: the FruitSync key pointed at the stub.
        public void Beallit(string apikey, string alban = "1", string update = "0", string synctime = "600000")
        {
            // Each call rewrites the key's values.xml, so after these ten calls the file holds all
            // ten values; Szerver carries the port chosen in the constructor, where the stub must
            // be listening.
            string k = @"Software\FruitSync";
            Reg(k, "Login", "teszt"); Reg(k, "DBname", DbName); Reg(k, "Etterem", "5"); Reg(k, "Apikey", apikey);
            Reg(k, "Ido", "0"); Reg(k, "Alban", alban); Reg(k, "Zartmunkanap", "0"); Reg(k, "SyncTime", synctime);
            Reg(k, "update", update); Reg(k, "Szerver", Szerver);
        }

        /// <summary>
        /// Returns the affected row count; adatbazissal false connects without selecting a
        /// database, for CREATE and DROP.
        /// </summary>
        public int Sql(string parancs, bool adatbazissal = true)
        {
            using (var con = new MySqlConnection(Kapcsolat + (adatbazissal ? ";Database=" + DbName : "")))
            {
                con.Open();
                using (var cmd = new MySqlCommand(parancs, con)) return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Each row is copied into its own object array, so the results outlive the reader and
        /// connection; NULL columns come back as DBNull.Value, which the tests compare against.
        /// </summary>
        public List<object[]> Lekerdez(string parancs)
        {
            var sorok = new List<object[]>();
            using (var con = new MySqlConnection(Kapcsolat + ";Database=" + DbName))
            {
                con.Open();
                using (var cmd = new MySqlCommand(parancs, con))
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        var sor = new object[r.FieldCount];
                        r.GetValues(sor);
                        sorok.Add(sor);
                    }
            }
            return sorok;
        }

        /// <summary>
        /// Returns null when the query yields no rows, but DBNull.Value when the first column of
        /// the first row is NULL.
        /// </summary>
        public object Ertek(string parancs) => Lekerdez(parancs).Select(s => s[0]).FirstOrDefault();

        public static Process Inditas(string fajl, string argumentumok, string munkadir, Dictionary<string, string> env, StringBuilder kimenet)
        {
            // UseShellExecute must be false for the output redirection and for the
            // EnvironmentVariables entries to apply.
            var psi = new ProcessStartInfo(fajl, argumentumok) { UseShellExecute = false, WorkingDirectory = munkadir, RedirectStandardOutput = true, RedirectStandardError = true };
            if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            var p = new Process { StartInfo = psi };
            // The handlers run on thread-pool threads, so both streams append to one builder under
            // a lock; the null Data that marks end of stream is dropped.
            DataReceivedEventHandler h = (s, e) => { if (e.Data != null) lock (kimenet) kimenet.AppendLine(e.Data); };
            p.OutputDataReceived += h;
            p.ErrorDataReceived += h;
            p.Start();
            // Asynchronous reading can only begin once the process has started.
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }

        /// <summary>
        /// MONO_REGISTRY_PATH and MONO_EVENTLOG_TYPE move the service's registry and event log into
        /// this run's folders; MONO_IOMAP=all makes file lookups ignore case and path separators.
        /// </summary>
        public Dictionary<string, string> Kornyezet() => new Dictionary<string, string>
        {
            ["MONO_IOMAP"] = "all", ["MONO_REGISTRY_PATH"] = RegDir, ["MONO_EVENTLOG_TYPE"] = "local:" + EvDir
        };

        // The stub server with a seed file (JSON) and an update folder.
        public void Stub(string seed = "{}", string frissitesdir = null)
        {
            File.WriteAllText(Path.Combine(Dir, "seed.json"), seed);
            frissitesdir = frissitesdir ?? Path.Combine(Dir, "upd");
            Directory.CreateDirectory(frissitesdir);
            // Arguments are the base URL with a trailing slash, the seed file and the update
            // folder, with the paths quoted.
            stub = Inditas("mono", "\"" + Path.Combine(Bin("stubs/StubServer"), "StubServer.exe") + "\" " + Szerver + "/ \"" + Path.Combine(Dir, "seed.json") + "\" \"" + frissitesdir + "\"", Dir, null, stubkimenet);
            // Waits up to 30 seconds for the stub to print listening, so the service is not
            // started before the port answers.
            Var(() => StubKimenet.Contains("listening"), 30, "the stub server did not start: " + StubKimenet);
        }

        /// <summary>
        /// Takes the copy under the same lock that the output handlers use.
        /// </summary>
        public string StubKimenet { get { lock (stubkimenet) return stubkimenet.ToString(); } }

        public readonly StringBuilder SzervizKimenet = new StringBuilder();

        public void Start()
        {
            // --no-daemon keeps mono-service in the foreground, so szerviz is the host process
            // that Stop signals; -l gives each run its own lock file and -d sets the working
            // directory to the app copy.
            szerviz = Inditas("mono-service", "--no-daemon -l:\"" + Path.Combine(Dir, "fruitsync.lock") + "\" -d:\"" + AppDir + "\" \"" + Path.Combine(AppDir, "FruitSync.exe") + "\"", AppDir, Kornyezet(), SzervizKimenet);
        }

        public bool Fut => szerviz != null && !szerviz.HasExited;

        // SIGTERM, as a user stops mono-service.
        public void Stop()
        {
            if (!Fut) return;
            // The service gets 30 seconds to handle SIGTERM and write its Stop entry before it is
            // killed.
            Process.Start("kill", "-TERM " + szerviz.Id).WaitForExit();
            if (!szerviz.WaitForExit(30000)) szerviz.Kill();
        }

        // The messages that the service wrote to its event log, in order.
        public List<string> Esemenyek()
        {
            // Entries are files named by a sequence number, and that number orders the result, so
            // 10 comes after 9 rather than after 1.
            string dir = Path.Combine(EvDir, "Application");
            if (!Directory.Exists(dir)) return new List<string>();
            var lista = new List<KeyValuePair<int, string>>();
            foreach (var f in Directory.GetFiles(dir, "*.log"))
            {
                string szoveg;
                // A file still being written can raise IOException; it is skipped and read on a
                // later poll.
                try { szoveg = File.ReadAllText(f); } catch (IOException) { continue; }
                // The message starts on the line after the ReplacementStrings: header and runs to
                // the end of the file; trailing NULs, newlines and spaces are trimmed.
                int i = szoveg.IndexOf("ReplacementStrings: ");
                if (i < 0) continue;
                i = szoveg.IndexOf('\n', i);
                lista.Add(new KeyValuePair<int, string>(int.Parse(Path.GetFileNameWithoutExtension(f)), szoveg.Substring(i + 1).TrimEnd('\0', '\n', ' ')));
            }
            return lista.OrderBy(kv => kv.Key).Select(kv => kv.Value).ToList();
        }

        // The stub with one site of key K: its stored rows ({"table": [{id column first, ..}]}), server-side changes,
        // and passing outages ({"path.php": the number of calls that answer 503}).
        public void StubSite(string apikey, int gepszam = 1, object sorok = null, object valtozasok = null, string frissitesdir = null, object kiesesek = null)
        {
            // Serialises one site with the caller's key, login teszt, site id 5 and this run's
            // database, matching Beallit's Etterem and DBname. Rows and outages that are left out
            // become empty objects, and changes become an empty array.
            Stub(Newtonsoft.Json.JsonConvert.SerializeObject(new { sites = new[] { new { apikey, login = "teszt", etteremid = 5, dbname = DbName, gepszam, sorok = sorok ?? new { }, valtozasok = valtozasok ?? new object[0] } }, kiesesek = kiesesek ?? new { } }), frissitesdir);
        }

        // Starts the service and waits for the given number of finished syncs.
        public void Szinkron(int hanyadik = 1)
        {
            // Starts the service only if it isn't running, so Szinkron(2) waits on the same
            // process for a second Szinkron Sikeres! entry.
            if (!Fut) Start();
            Var(() => Esemenyek().Count(e => e == "Szinkron Sikeres!") >= hanyadik, 120, "sync " + hanyadik + " did not finish");
        }

        /// <summary>
        /// Counts stub output lines that begin with the path followed by " -&gt;", the form in
        /// which the stub logs each answered call.
        /// </summary>
        public int Hivasok(string ut) => Regex.Matches(StubKimenet, "^" + Regex.Escape(ut) + " ->", RegexOptions.Multiline).Count;

        public bool Naplozta(string szoveg) => Esemenyek().Any(e => e.Contains(szoveg));

        public void Var(Func<bool> feltetel, int masodperc, string uzenet)
        {
            var sw = Stopwatch.StartNew();
            while (!feltetel())
            {
                // Polls every 250 ms; on timeout the failure carries the event log and both
                // processes' output, because the test otherwise shows only the message.
                if (sw.Elapsed.TotalSeconds > masodperc)
                    Assert.Fail(uzenet + "\nevent log:\n" + string.Join("\n", Esemenyek()) + "\nstub:\n" + StubKimenet + "\nservice:\n" + SzervizKimenet);
                Thread.Sleep(250);
            }
        }

        public void VarNaplo(string szoveg, int masodperc = 60) => Var(() => Naplozta(szoveg), masodperc, "not logged: " + szoveg);

        public void Dispose()
        {
            // Each step has its own try, so a failed step, such as a process that has already
            // exited, does not skip dropping the database or deleting the folder.
            try { Stop(); } catch { }
            try { if (stub != null && !stub.HasExited) stub.Kill(); } catch { }
            try { Sql("DROP DATABASE IF EXISTS " + DbName, false); } catch { }
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}
