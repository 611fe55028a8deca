// Stand-in for the five outside servers that FruitSync talks to (registration, sync server, stock
// server, NTAK gateway, update server), written for running and testing FruitSync on this machine.
// One HttpListener on a loopback prefix; every answer comes from this program's own state: the
// sites, server-side rows and passing outages of a JSON seed file, and what the client uploads.
//   mono StubServer.exe http://127.0.0.1:8080/ seed.json updatefolder [user:password]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StubServer
{
    class Valtozas
    {
        public long Mid;
        public string Tablanev, Tablaid;
        public int Tipus;
        public Dictionary<string, string> Adatok;
    }

    class Site
    {
        public string Apikey, Login, Dbname;
        public int Etteremid, Gepszam = 1;
        public long Nyugtazott, Maxmodos;
        // table -> id -> column -> value (null: NULL)
        public Dictionary<string, SortedDictionary<long, Dictionary<string, string>>> Tablak = new Dictionary<string, SortedDictionary<long, Dictionary<string, string>>>();
        public List<Valtozas> Valtozasok = new List<Valtozas>();

        public SortedDictionary<long, Dictionary<string, string>> Tabla(string nev)
        {
            if (!Tablak.ContainsKey(nev)) Tablak[nev] = new SortedDictionary<long, Dictionary<string, string>>();
            return Tablak[nev];
        }

        public void Tarol(string tabla, string tablaid, Dictionary<string, string> sor)
        {
            Tabla(tabla)[long.Parse(sor[tablaid])] = sor;
        }
    }

    static class Program
    {
        static readonly object zar = new object();
        static readonly List<Site> sites = new List<Site>();
        static readonly HashSet<string> elfogadottRendelesek = new HashSet<string>();
        // A passing outage from the seed: the next N calls of a path (e.g. "getmaxides.php") answer 503.
        static readonly Dictionary<string, int> kiesesek = new Dictionary<string, int>();
        static string frissitesDir, hitelesites;
        static long kovetkezoMid = 1;
        static readonly string[] ismertKulcsok = { "login", "etteremid", "dbname", "apikulcs", "apikey", "siker", "clientversion", "verzio",
            "maxhazhozhonlapid", "maxhazhozwoltid", "maxhazhoznetpincerid", "maxasztalrendelesid", "data", "tablak", "szinkrontablak", "munkanapid" };
        static readonly string[] base64Mezok = { "helyszin.fejlec", "helyszin.fejlec2", "helyszin.lablec", "helyszin.szamlainfo" };

        static void Main(string[] args)
        {
            string prefix = args[0];
            Betolt(args.Length > 1 ? args[1] : null);
            frissitesDir = args.Length > 2 ? args[2] : ".";
            hitelesites = args.Length > 3 ? args[3] : "UPDATE_USER:UPDATE_PASSWORD";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix.EndsWith("/") ? prefix : prefix + "/");
            listener.Start();
            Naplo("listening on " + prefix);
            while (true)
            {
                var ctx = listener.GetContext();
                try { Kiszolgal(ctx); }
                catch (Exception ex)
                {
                    Naplo("error " + ctx.Request.Url.AbsolutePath + " " + ex.Message);
                    try { Valasz(ctx, 500, ex.Message); } catch { }
                }
            }
        }

        static void Naplo(string s)
        {
            Console.WriteLine(s);
            Console.Out.Flush();
        }

        static void Betolt(string fajl)
        {
            if (fajl == null || !File.Exists(fajl)) return;
            var seed = JObject.Parse(File.ReadAllText(fajl));
            foreach (var k in (JObject)seed["kiesesek"] ?? new JObject()) kiesesek[k.Key] = (int)k.Value;
            foreach (JObject s in (JArray)seed["sites"] ?? new JArray())
            {
                var site = new Site
                {
                    Apikey = (string)s["apikey"], Login = (string)s["login"] ?? "", Dbname = (string)s["dbname"] ?? "",
                    Etteremid = (int?)s["etteremid"] ?? 1, Gepszam = (int?)s["gepszam"] ?? 1
                };
                // Rows the server already holds: {"table": [{"<id column>": .., ...}]}, the first column is the id.
                foreach (var t in (JObject)s["sorok"] ?? new JObject())
                    foreach (JObject sor in (JArray)t.Value)
                        site.Tarol(t.Key, sor.Properties().First().Name, Sor(sor));
                // Server-side rows, handed out as changes: {"tablanev", "tablaid", "tipus", "adatok"}.
                foreach (JObject v in (JArray)s["valtozasok"] ?? new JArray())
                {
                    var valtozas = new Valtozas { Mid = kovetkezoMid++, Tablanev = (string)v["tablanev"], Tablaid = (string)v["tablaid"], Tipus = (int?)v["tipus"] ?? 0, Adatok = Sor((JObject)v["adatok"]) };
                    site.Valtozasok.Add(valtozas);
                    if (valtozas.Adatok.ContainsKey(valtozas.Tablaid)) site.Tarol(valtozas.Tablanev, valtozas.Tablaid, valtozas.Adatok);
                }
                sites.Add(site);
            }
        }

        static Dictionary<string, string> Sor(JObject o) => o.Properties().ToDictionary(p => p.Name, p => p.Value.Type == JTokenType.Null ? null : (string)p.Value);

        static void Valasz(HttpListenerContext ctx, int kod, string szoveg, string tipus = "text/plain; charset=utf-8")
        {
            byte[] b = new UTF8Encoding(false).GetBytes(szoveg);
            ctx.Response.StatusCode = kod;
            ctx.Response.ContentType = tipus;
            ctx.Response.ContentLength64 = b.Length;
            ctx.Response.OutputStream.Write(b, 0, b.Length);
            ctx.Response.OutputStream.Close();
        }

        // Form bodies come without URL-encoding: split only where '&' starts a known key, keep '+'.
        static Dictionary<string, string> Urlap(string torzs)
        {
            var eredmeny = new Dictionary<string, string>();
            var minta = new Regex("&(?=\\s*(" + string.Join("|", ismertKulcsok) + ")\\s*=)");
            foreach (var resz in minta.Split(torzs).Where((r, i) => i % 2 == 0))
            {
                int e = resz.IndexOf('=');
                if (e > 0) eredmeny[resz.Substring(0, e).Trim()] = resz.Substring(e + 1).Trim();
            }
            return eredmeny;
        }

        static Site SiteKulcs(string apikey) => sites.FirstOrDefault(s => apikey != null && s.Apikey == apikey);

        static void Kiszolgal(HttpListenerContext ctx)
        {
            string ut = ctx.Request.Url.AbsolutePath;
            string torzs;
            using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) torzs = r.ReadToEnd().TrimStart('\uFEFF');
            if (ut.StartsWith("/fruitsync/") || ut.StartsWith("/fruitsynctest/"))
            {
                Frissites(ctx, ut);
                return;
            }
            if (ut == "/api/ntak/order")
            {
                lock (zar) Ntak(ctx, torzs);
                return;
            }
            string utnev = ut.Substring(ut.LastIndexOf('/') + 1);
            lock (zar)
                if (kiesesek.TryGetValue(utnev, out int kieses) && kieses > 0)
                {
                    kiesesek[utnev] = kieses - 1;
                    Naplo(utnev + " -> 503 outage");
                    Valasz(ctx, 503, "outage");
                    return;
                }
            var urlap = Urlap(torzs);
            string valasz;
            lock (zar)
            {
                switch (ut)
                {
                    case "/v20/sync.php": valasz = Regisztracio(urlap); break;
                    case "/v30/clientsync.php": valasz = SiteKulcs(Ertek(urlap, "apikulcs")) != null ? "1" : "0"; break;
                    case "/v30/clientsync_datum.php":
                        valasz = SiteKulcs(Ertek(urlap, "apikulcs")) != null ? "1|" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") : "0";
                        break;
                    case "/v30/gepcheck.php": valasz = Gepcheck(Csomag(Ertek(urlap, "data"))); break;
                    case "/v30/getmaxidexmulti.php": valasz = Maxidekmulti(JArray.Parse(Ertek(urlap, "tablak")), SiteKulcs(Ertek(urlap, "apikey"))); break;
                    case "/v30/getmaxides.php":
                        {
                            var d = JObject.Parse(Ertek(urlap, "data"));
                            var site = SiteKulcs((string)d["apikey"]);
                            var doc = Xml(out XmlElement gyoker);
                            Maxidek(gyoker, site, (string)d["tablanev"]);
                            valasz = doc.OuterXml;
                        }
                        break;
                    case "/v30/ideellenor.php": valasz = Ideellenor(Csomag(Ertek(urlap, "data"))); break;
                    case "/v30/szinkronle2054.php": valasz = Szinkronle(JArray.Parse(Ertek(urlap, "szinkrontablak")), SiteKulcs(Ertek(urlap, "apikey"))); break;
                    case "/v30/szinkronfel2054.php": valasz = Szinkronfel(torzs); break;
                    case "/v30/maxmodos.php":
                        {
                            var site = SiteKulcs(Ertek(urlap, "apikey"));
                            valasz = site == null ? "0" : site.Maxmodos.ToString();
                        }
                        break;
                    case "/v30/albancheck.php": valasz = Albancheck(JObject.Parse(Ertek(urlap, "data"))); break;
                    case "/v30/albanchecknp.php": valasz = Albanchecknp(JObject.Parse(Ertek(urlap, "data"))); break;
                    case "/raktar/fogyas3.php": valasz = Fogyas(SiteKulcs(Ertek(urlap, "apikey")), long.Parse(Ertek(urlap, "munkanapid"))); break;
                    default:
                        Naplo("unknown " + ut);
                        Valasz(ctx, 404, "not found");
                        return;
                }
            }
            Naplo(utnev + " -> " + (valasz.Length > 300 ? valasz.Substring(0, 300) + "..." : valasz));
            Valasz(ctx, 200, valasz);
        }

        static string Ertek(Dictionary<string, string> urlap, string kulcs) => urlap.TryGetValue(kulcs, out string v) ? v : null;

        // <BOF>NNN{json}<EOF>
        static JObject Csomag(string s)
        {
            int a = s.IndexOf("<BOF>"), b = s.LastIndexOf("<EOF>");
            return JObject.Parse(s.Substring(a + 8, b - a - 8));
        }

        static XmlDocument Xml(out XmlElement gyoker)
        {
            var doc = new XmlDocument();
            gyoker = doc.CreateElement("valasz");
            doc.AppendChild(gyoker);
            return doc;
        }

        static XmlElement Elem(XmlNode szulo, string nev, string szoveg = null)
        {
            var e = szulo.OwnerDocument.CreateElement(nev);
            if (szoveg != null) e.InnerText = szoveg;
            szulo.AppendChild(e);
            return e;
        }

        static string Regisztracio(Dictionary<string, string> urlap)
        {
            string login = Ertek(urlap, "login") ?? "";
            if (login == "") return "";
            var site = sites.FirstOrDefault(s => s.Login == login);
            if (site == null)
            {
                site = new Site { Apikey = Guid.NewGuid().ToString("N"), Login = login };
                sites.Add(site);
            }
            int.TryParse(Ertek(urlap, "etteremid"), out site.Etteremid);
            site.Dbname = Ertek(urlap, "dbname") ?? "";
            Naplo("registered " + login + " etteremid=" + site.Etteremid + " dbname=" + site.Dbname + " apikey=" + site.Apikey);
            return site.Apikey;
        }

        static string Gepcheck(JObject adat)
        {
            var site = SiteKulcs((string)adat["apikey"]);
            if (site == null) return "unknown apikey";
            site.Gepszam = Math.Max(site.Gepszam, (int)adat["maxgepszam"]);
            return "<BOF>007" + JsonConvert.SerializeObject(new { mygepszam = site.Gepszam, torlendoasztalrendelesek = "", dbname = site.Dbname }) + "<EOF>";
        }

        static string Maxidekmulti(JArray tablak, Site site)
        {
            var doc = Xml(out XmlElement gyoker);
            var tablakElem = Elem(gyoker, "tablak");
            foreach (JObject t in tablak)
            {
                var tabla = Elem(tablakElem, "tabla");
                Elem(tabla, "tablanev", (string)t["tablanev"]);
                Elem(tabla, "tablaid", (string)t["tablaid"]);
                Maxidek(tabla, site, (string)t["tablanev"]);
            }
            return doc.OuterXml;
        }

        // One sor for gepid -100 (lowest stored negative id, else -1), one for each machine's id range.
        static void Maxidek(XmlElement szulo, Site site, string tablanev)
        {
            var idek = site == null ? new List<long>() : site.Tabla(tablanev).Keys.ToList();
            var sorok = Elem(szulo, "sorok");
            var sor = Elem(sorok, "sor");
            Elem(sor, "gepid", "-100");
            Elem(sor, "maxid", idek.Where(i => i < 0).DefaultIfEmpty(-1).Min().ToString());
            for (long g = 1; g <= (site == null ? 1 : site.Gepszam); g++)
            {
                long also = (g - 1) * 100000000, felso = g * 100000000;
                sor = Elem(sorok, "sor");
                Elem(sor, "gepid", g.ToString());
                Elem(sor, "maxid", idek.Where(i => i > also && i < felso).DefaultIfEmpty(also).Max().ToString());
            }
        }

        static string Ideellenor(JObject adat)
        {
            var site = SiteKulcs((string)adat["apikey"]);
            if (site == null) return "unknown apikey";
            if ((int)adat["ideellentipus"] == 1)
            {
                var maxmodos = ((JArray)adat["mid"]).FirstOrDefault(m => (string)m["tablanev"] == "maxmodos");
                if (maxmodos != null) site.Nyugtazott = Math.Max(site.Nyugtazott, (long)maxmodos["maxidek"][0]);
                Naplo("acknowledged mid " + site.Nyugtazott);
            }
            return "ok";
        }

        static string Szinkronle(JArray szinkrontablak, Site site)
        {
            var doc = Xml(out XmlElement gyoker);
            var sorok = Elem(gyoker, "sorok");
            if (site == null) return doc.OuterXml;
            var nevek = new HashSet<string>(szinkrontablak.Select(t => (string)t[0]));
            foreach (var v in site.Valtozasok.Where(v => v.Mid > site.Nyugtazott && nevek.Contains(v.Tablanev)).Take(100))
            {
                var sor = Elem(sorok, "sor");
                Elem(sor, "tablanev", v.Tablanev);
                Elem(sor, "tablaid", v.Tablaid);
                Elem(sor, "tipus", v.Tipus.ToString());
                Elem(sor, "mid", v.Mid.ToString());
                var adatok = Elem(sor, "adatok");
                foreach (var kv in v.Adatok)
                    Elem(adatok, kv.Key, kv.Value == null ? "" : base64Mezok.Contains(v.Tablanev + "." + kv.Key) ? Convert.ToBase64String(Encoding.UTF8.GetBytes(kv.Value)) : kv.Value);
            }
            return doc.OuterXml;
        }

        static string Szinkronfel(string torzs)
        {
            var be = new XmlDocument();
            be.LoadXml(torzs);
            var site = SiteKulcs(be.DocumentElement.SelectSingleNode("apikey")?.InnerText);
            var doc = Xml(out XmlElement gyoker);
            var sorok = Elem(gyoker, "sorok");
            if (site == null) return doc.OuterXml;
            var tarolt = new Dictionary<string, List<string>>();
            var elutasitott = new Dictionary<string, List<string>>();
            foreach (XmlNode mid in be.DocumentElement.SelectNodes("mids/mid"))
            {
                string tablanev = mid.SelectSingleNode("tablanev").InnerText, tablaid = mid.SelectSingleNode("tablaid").InnerText;
                var sor = new Dictionary<string, string>();
                foreach (XmlNode mezo in mid.SelectSingleNode("adatok").ChildNodes)
                    sor[mezo.Name] = mezo.InnerText == "" ? null : Encoding.UTF8.GetString(Convert.FromBase64String(mezo.InnerText));
                if (!sor.TryGetValue(tablaid, out string id) || !long.TryParse(id, out _))
                {
                    (elutasitott.ContainsKey(tablanev) ? elutasitott[tablanev] : elutasitott[tablanev] = new List<string>()).Add(id ?? "?");
                    continue;
                }
                site.Tarol(tablanev, tablaid, sor);
                long modositasid = long.Parse(mid.SelectSingleNode("modositasid").InnerText);
                if (modositasid > site.Maxmodos) site.Maxmodos = modositasid;
                (tarolt.ContainsKey(tablanev) ? tarolt[tablanev] : tarolt[tablanev] = new List<string>()).Add(id);
                Naplo("stored " + tablanev + " " + id + " tipus " + mid.SelectSingleNode("tipus").InnerText + " modositasid " + modositasid + " " + JsonConvert.SerializeObject(sor));
            }
            foreach (var lista in new[] { tarolt, elutasitott })
                foreach (var kv in lista)
                {
                    var sor = Elem(sorok, "sor");
                    Elem(sor, "tipus", lista == tarolt ? "0" : "1");
                    Elem(sor, "tablanev", kv.Key);
                    Elem(sor, "idek", string.Join(",", kv.Value));
                    Elem(sor, "hibaszoveg", lista == tarolt ? "" : "missing id");
                }
            return doc.OuterXml;
        }

        static int Darab(Site site, string tabla, string kapcsolo, long id, string nemures = null) =>
            site.Tabla(tabla).Values.Count(s => s.TryGetValue(kapcsolo, out string v) && v == id.ToString() && (nemures == null || (s.TryGetValue(nemures, out string n) && n != null)));

        // The orders whose stored child rows match every count the client sent.
        static string Albancheck(JObject adat)
        {
            var site = SiteKulcs((string)adat["apikey"]);
            var jo = new List<long>();
            if (site != null)
                foreach (JObject a in (JArray)adat["albanok"])
                {
                    long id = (long)a["asztalrendelesid"];
                    if (site.Tabla("asztal_rendeles").ContainsKey(id)
                        && Darab(site, "rendeles", "asztal_rendeles_id", id) == (int)a["renddb"]
                        && Darab(site, "borravalo", "asztal_rendeles_id", id) == (int)a["bordb"]
                        && Darab(site, "rendeles_kifizetes", "asztal_rendeles_id", id) == (int)a["rendkdb"]
                        && Darab(site, "asztal_rendeles_szamlak", "x_asztal_rendeles_id", id) == (int)a["x_szamlakdb"]
                        && Darab(site, "rendeles_szamlak", "sz_asztal_rendeles_id", id, "munkanap_id") == (int)a["szamlakdb"]
                        && Darab(site, "rendeles_blokk", "asztalrendeles_id", id) == (int)a["rendblokkdb"]
                        && Darab(site, "rendeles_szamlak_afa", "szamla_afaasztalrendelesid", id) == (int)a["szamlakafadb"]
                        && Darab(site, "vip_tranzakcio", "asztalrendeles_id", id, "ugyfel_id") == (int)a["viptrandb"]
                        && Darab(site, "rendeles_modositok", "asztal_rendeles_id", id, "rendeles_id") == (int)a["rendmoddb"])
                        jo.Add(id);
                }
            Naplo("albancheck " + ((JArray)adat["albanok"]).Count + " asked, held in full: " + string.Join(",", jo));
            return JsonConvert.SerializeObject(jo);
        }

        static string Albanchecknp(JObject adat)
        {
            var site = SiteKulcs((string)adat["apikey"]);
            string tabla = (int)adat["tipus"] == 1 ? "hazhoz_netpincer" : "hazhoz_wolt";
            var jo = site == null ? new List<long>() : adat["albanok"].Select(i => (long)i).Where(i => site.Tabla(tabla).ContainsKey(i)).ToList();
            return JsonConvert.SerializeObject(jo);
        }

        // termek_db summed per termek_id over the stored rendeles rows of the workday's orders.
        static string Fogyas(Site site, long munkanapid)
        {
            if (site == null) return "0";
            var rendelesek = new HashSet<string>(site.Tabla("asztal_rendeles").Where(kv => kv.Value.TryGetValue("munkanap_id", out string m) && m == munkanapid.ToString()).Select(kv => kv.Key.ToString()));
            var fogyas = new SortedDictionary<string, double>();
            foreach (var r in site.Tabla("rendeles").Values)
            {
                if (!r.TryGetValue("asztal_rendeles_id", out string ar) || ar == null || !rendelesek.Contains(ar) || r.GetValueOrDefault("termek_id") == null) continue;
                double.TryParse(r.GetValueOrDefault("termek_db"), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double db);
                fogyas[r["termek_id"]] = fogyas.TryGetValue(r["termek_id"], out double eddig) ? eddig + db : db;
            }
            string json = JsonConvert.SerializeObject(new { munkanapid, fogyas });
            Naplo("fogyas " + json);
            return json;
        }

        static string GetValueOrDefault(this Dictionary<string, string> d, string k) => d.TryGetValue(k, out string v) ? v : null;

        static void Ntak(HttpListenerContext ctx, string torzs)
        {
            string auth = ctx.Request.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer ") || auth.Substring(7).Trim() == "")
            {
                Naplo("NTAK refused: no token");
                Valasz(ctx, 401, "{\"success\":false,\"message\":\"missing token\"}", "application/json");
                return;
            }
            var adat = JObject.Parse(torzs);
            string hiba = null, valasz;
            if (adat["transaction"] != null)
            {
                if (!((adat["transaction"]["eladottJegyek"] as JArray)?.Count > 0)) hiba = "eladottJegyek is empty";
                string id = Guid.NewGuid().ToString();
                valasz = hiba == null ? JsonConvert.SerializeObject(new { success = true, message = "", data = new { tranzakcioAzonosito = id } }) : null;
                if (hiba == null) Naplo("NTAK transaction accepted " + id + " " + torzs);
            }
            else
            {
                var order = (JObject)adat["order"];
                var tetelek = (JArray)order["rendelesTetelek"];
                double vegosszeg = (double)order["fizetesiInformaciok"]["rendelesVegosszegeHUF"];
                double tetelosszeg = tetelek.Sum(t => (double)t["bruttoEgysegar"]);
                double fizetve = order["fizetesiInformaciok"]["fizetesiModok"].Sum(f => (double)f["fizetettOsszegHUF"]);
                string uid = (string)order["orderUID"], besorolas = (string)order["rendelesBesorolasa"];
                if (tetelek.Count == 0) hiba = "rendelesTetelek is empty";
                else if (tetelosszeg != vegosszeg) hiba = "items sum " + tetelosszeg + " != rendelesVegosszegeHUF " + vegosszeg;
                else if (fizetve != vegosszeg) hiba = "payments sum " + fizetve + " != rendelesVegosszegeHUF " + vegosszeg;
                else if (besorolas == "SZTORNO" && !elfogadottRendelesek.Contains(uid)) hiba = "SZTORNO of unknown orderUID " + uid;
                else if (besorolas != "SZTORNO" && elfogadottRendelesek.Contains(uid)) hiba = "orderUID already reported " + uid;
                if (hiba == null)
                {
                    if (besorolas != "SZTORNO") elfogadottRendelesek.Add(uid);
                    Naplo("NTAK order accepted " + uid + " " + besorolas + " " + torzs);
                }
                valasz = hiba == null ? "{\"success\":true}" : null;
            }
            if (hiba != null)
            {
                Naplo("NTAK refused: " + hiba + " " + torzs);
                valasz = JsonConvert.SerializeObject(new { success = false, message = hiba });
            }
            Valasz(ctx, 200, valasz, "application/json");
        }

        // Files of <folder>/<channel>/ behind Basic authentication; fruitsync.md5 is their md5sum -b list.
        static void Frissites(HttpListenerContext ctx, string ut)
        {
            string auth = ctx.Request.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Basic ") || Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6))) != hitelesites)
            {
                ctx.Response.AddHeader("WWW-Authenticate", "Basic realm=\"fruitsync\"");
                Naplo("update 401 " + ut);
                Valasz(ctx, 401, "unauthorized");
                return;
            }
            string csatorna = ut.Substring(1, ut.IndexOf('/', 1) - 1), nev = Uri.UnescapeDataString(ut.Substring(csatorna.Length + 2));
            string dir = Path.Combine(frissitesDir, csatorna);
            Naplo("update GET " + ut);
            if (nev == "fruitsync.md5")
            {
                var sb = new StringBuilder();
                if (Directory.Exists(dir))
                    foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                        using (var md5 = System.Security.Cryptography.MD5.Create())
                        using (var s = File.OpenRead(f))
                            sb.Append(BitConverter.ToString(md5.ComputeHash(s)).Replace("-", "").ToLower() + " *" + f.Substring(dir.Length + 1).Replace('/', '\\') + "\n");
                Valasz(ctx, 200, sb.ToString());
                return;
            }
            string fajl = Path.Combine(dir, nev);
            if (!File.Exists(fajl))
            {
                Valasz(ctx, 404, "not found");
                return;
            }
            byte[] b = File.ReadAllBytes(fajl);
            ctx.Response.ContentLength64 = b.Length;
            ctx.Response.OutputStream.Write(b, 0, b.Length);
            ctx.Response.OutputStream.Close();
        }
    }
}
