/*
 * Windows service keeping a local MySQL database in step with a remote HTTP API. OnStart starts
 * one pass of szinkron20 on its own thread, plus a timer whose ticks start later passes. Each pass
 * checks the API key and aligns machine rows. It compares per-machine id ranges with the server
 * and downloads changed rows in batches. It then uploads new, changed and re-sent rows in rounds
 * of about 100, and deletes closed orders the server lists as deletable, along with old log and
 * delivery rows. Finally it reports success and sets the clock. Column caches and the
 * pending-deletion list persist on the instance between passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Timers;
using System.Net;
using System.IO;
using System.Xml;
using MySql.Data.MySqlClient;
using System.Diagnostics;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Globalization;
using Newtonsoft.Json;
using System.Threading;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;

namespace FruitSync
{
    /// <summary>
    /// ServiceBase subclass whose work runs on the threads OnStart creates and on timer callbacks,
    /// all of them sharing the instance fields declared below.
    /// </summary>
    public class FruitSync : ServiceBase
    {
        /// <summary>
        /// Drives later passes through szinkronuj. szinkron20 sets Enabled to false when a pass
        /// begins and back to true in its finally block, so the interval counts from the end of
        /// each pass rather than from the previous tick. Each pass may also replace the interval
        /// itself from the SyncTime registry value.
        /// </summary>
        protected System.Timers.Timer timer1;
        /// <summary>
        /// Session cookies for the API. A fresh container is created in each pass just before the
        /// clientsync request, and every later request of that pass attaches the same object,
        /// raktarmaxidfrissites included. Cookies set by one endpoint therefore go out with the
        /// next. The fogyas3 requests at the end of a pass do not attach it.
        /// </summary>
        private CookieContainer cookieContainer;

        /// <summary>
        /// Win32 call that sets the system clock from a SYSTEMTIME given in UTC; szinkron20 calls
        /// it with the server time returned by clientsync_datum. SetLastError = true keeps the
        /// Win32 error code available to Marshal.GetLastWin32Error after a failed call.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetSystemTime(ref SYSTEMTIME time);

        /// <summary>
        /// Overwritten in each pass from the update value under the FruitSync registry key. A
        /// missing value reaches Convert.ToInt32 as null and gives 0, while a non-numeric one
        /// throws inside an empty catch and leaves the previous value in place.
        /// </summary>
        public int vanupdate = 1;
        /// <summary>
        /// Set by updatestart on the STA thread OnStart starts for it, once per service start.
        /// </summary>
        private update update = null;
        /// <summary>
        /// Set by ntakstart on its own STA thread during OnStart; only the reference is kept here.
        /// </summary>
        private ntak ntakszerv = null;
        /// <summary>
        /// asztalrendelesid values of closed orders found by the clean-up step. Clean-up resets the
        /// list, adds every order it selects and removes each id the server confirms as deletable.
        /// Whatever remains carries into the next pass, where the upload step re-sends the rows of
        /// those orders with tipus 3 and removes each id after handling it.
        /// </summary>
        private List<Int64> torolhetoek_total = new List<Int64>();
        public int voltszinkron = 0;
        /// <summary>
        /// Per-table cache of column names joined by commas in ordinal order, without the modo
        /// column, keyed by table name. mezonevekbetolt fills an entry once and never refreshes it,
        /// so a column added or dropped while the service runs is not seen until it restarts. The
        /// joined string is used directly as a SELECT list.
        /// </summary>
        private Dictionary<string, string> mezonevek = new Dictionary<string, string>();
        /// <summary>
        /// Same column lists as mezonevek, split into arrays. sorxml, albantorles and the download
        /// step index it by table name, so mezonevekbetolt must have run for a table before any of
        /// them touches that table.
        /// </summary>
        private Dictionary<string, string[]> mezonevek2 = new Dictionary<string, string[]>();
        public readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);


        /// <summary>
        /// Connection string for the local MySQL server, assigned in OnStart before any worker
        /// thread starts. hiba and szinkron20 open their own connections with it and then pick the
        /// database with a use statement.
        /// </summary>
        public string myConnectionString = "";




        /// <summary>
        /// Copied from the debug registry value at each pass; the pass itself tests its local debug
        /// variable, where "1" turns on logging of the traffic to and from the server.
        /// </summary>
        public string debugg = "";
        
        /// <summary>
        /// InitializeComponent sets ServiceName, which OnStart needs as the event-log source name.
        /// </summary>
        public FruitSync()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Serialises a whole XmlDocument, declaration included, into a string through an XmlWriter
        /// over a StringWriter; szinkron20 uses it to build the upload body.
        /// </summary>
        public string Xmltostr(XmlDocument xmlDoc)
        {
            using (StringWriter sw = new StringWriter())
            using (XmlWriter xw = XmlWriter.Create(sw))
            {
                xmlDoc.WriteTo(xw);
                // XmlWriter buffers its output, so it must be flushed before the StringWriter is
                // read, or the tail of the document would be absent from the returned string.
                xw.Flush();
                return sw.GetStringBuilder().ToString();
            }
        }

        /// <summary>
        /// Thread entry point that only constructs the update object, so whatever that constructor
        /// does happens on the STA thread OnStart starts for it.
        /// </summary>
        private void updatestart()
        {
            update = new update();
        }

        /// <summary>
        /// Registers the event-log source if needed, creates the timer, fixes the thread culture
        /// and sets the connection string. It then starts the first pass and two helper objects on
        /// separate threads without waiting for them. Any exception is written to files and
        /// swallowed, so the service still reports a successful start.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                
                ((System.ComponentModel.ISupportInitialize)(this.EventLog)).BeginInit();
                // CreateEventSource registers the service name under the Application log; the
                // check avoids the exception it raises when the source already exists. The
                // BeginInit and EndInit calls bracket this setup of the EventLog component.
                if (!System.Diagnostics.EventLog.SourceExists(this.ServiceName))
                {
                    System.Diagnostics.EventLog.CreateEventSource(this.ServiceName, "Application"
                    );
                }
                ((System.ComponentModel.ISupportInitialize)(this.EventLog)).EndInit();

                // From here on, EventLog.WriteEntry calls in this class, including those in hiba,
                // land in the Application log under the service name.
                this.EventLog.Source = this.ServiceName;

                this.EventLog.Log = "Application";

                voltszinkron = 0;


                // The assembly version goes into the start entry; szinkron20 sends the same
                // version string to the server as the verzio field.
                string ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                EventLog.WriteEntry("Start " + ver);
                timer1 = new System.Timers.Timer();



                // Each pass may replace this interval with the SyncTime registry value, which is
                // also read as milliseconds.
                timer1.Interval = 5 * 60 * 1000;// every 5 minutes
                // Each tick runs a full pass on a thread-pool thread through szinkronuj.
                timer1.Elapsed += new ElapsedEventHandler(szinkronuj);

                


                // CurrentCulture is per thread, so this clone only affects the OnStart thread, and
                // szinkron20 repeats the setup on its own threads. With this short date pattern
                // and an empty long time pattern, DateTime.ToString() yields date, time and a
                // trailing space. Numbers get a dot as decimal separator wherever they are
                // concatenated into SQL or posted.
                System.Globalization.CultureInfo customCulture =
    (System.Globalization.CultureInfo)
    System.Globalization.CultureInfo.CurrentCulture.Clone();

                customCulture.DateTimeFormat.ShortDatePattern = "yyyy-MM-dd HH:mm:ss";
                customCulture.DateTimeFormat.LongTimePattern = "";
                customCulture.NumberFormat.NumberDecimalSeparator = ".";
                System.Threading.Thread.CurrentThread.CurrentCulture = customCulture;

                
                // Local MySQL on the default port, with no database named, so each connection
                // needs a use statement before touching tables. The options allow @ user variables
                // in SQL text, turn zero dates into DateTime.MinValue and give commands 60
                // seconds.
                myConnectionString = "Server=127.0.0.1;Port=3306;uid=etterem;pwd=DB_PASSWORD;Allow User Variables=True;convert zero datetime=True;default command timeout=60;SslMode=None";
                // The timer starts before the first pass, but szinkron20 disables it as soon as it
                // begins, so the first tick is normally counted from the end of that pass rather
                // than from service start.
                timer1.Start();
                // The first pass starts at once on its own thread instead of waiting five minutes
                // for the first tick.
                Thread trd1 = new Thread(szinkron20);
                trd1.Start();
                
                
                // The update and ntak objects are constructed on their own STA threads; OnStart
                // returns without joining any of the three threads it starts.
                Thread trd0 = new Thread(updatestart);
                trd0.SetApartmentState(ApartmentState.STA);
                trd0.Start();

                Thread trd3 = new Thread(ntakstart);
                trd3.SetApartmentState(ApartmentState.STA);
                trd3.Start();

                

            }
            catch (Exception ex)
            {
                // Failures go to serverlog.txt, and the message alone overwrites fruitsync.txt in
                // the same folder; nothing is rethrown. A failure before timer1.Start leaves the
                // service running with no timer and no pass until it is restarted.
                logfile(ex.Message + ex.StackTrace);
                StreamWriter sw = new StreamWriter(@"c:\etterem\fruitsync.txt");
                sw.WriteLine(ex.Message);
                sw.Close();
            }
        }

        /// <summary>
        /// Thread entry point that constructs the ntak object on the STA thread OnStart starts for
        /// it.
        /// </summary>
        private void ntakstart()
        {
            ntakszerv = new ntak();
        }
        /// <summary>
        /// Turns text into Base64 of its code page 1252 bytes; sorxml applies it to every uploaded
        /// field value, so the server receives the 1252 byte form. Example: "é" is byte E9, which
        /// encodes as "6Q==".
        /// </summary>
        public static string Base64Encode2(string plainText)
        {
            var plainTextBytes = System.Text.Encoding.GetEncoding(1252).GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }
        /// <summary>
        /// Decodes Base64 and reads the bytes as UTF-8. The download step uses it only for four
        /// helyszin fields; every other downloaded field is taken as text and passed through
        /// ekezetconvert_vissza.
        /// </summary>
        public static string Base64Decode(string base64EncodedData)
        {
            var base64EncodedBytes = System.Convert.FromBase64String(base64EncodedData);
            return System.Text.Encoding.UTF8.GetString(base64EncodedBytes);
        }
        /// <summary>
        /// Recovers text whose UTF-8 bytes were read as code page 1252. The string is turned back
        /// into its 1252 bytes, and those bytes are decoded as UTF-8. Example: the two characters
        /// Ã© are bytes C3 A9 in 1252, which as UTF-8 are é. Any exception yields an empty string.
        /// </summary>
        public static string ekezetconvert(string utf16String)
        {
            try
            {
                var bajtok = System.Text.Encoding.GetEncoding(1252).GetBytes(utf16String);
                utf16String = System.Text.Encoding.UTF8.GetString(bajtok);
                return utf16String;



            }
            catch (Exception)
            {
                return "";
            }
        }
        /// <summary>
        /// Opposite of ekezetconvert: the UTF-8 bytes of the string are read as code page 1252, so
        /// é (C3 A9) becomes Ã©. The download step stores most received field values in this form.
        /// </summary>
        public static string ekezetconvert_vissza(string utf16String)
        {
            var utf8Bytes = System.Text.Encoding.UTF8.GetBytes(utf16String);
            utf16String = System.Text.Encoding.GetEncoding(1252).GetString(utf8Bytes);
            return utf16String;
        }

        /// <summary>
        /// Error logger that writes the message to the event log, then inserts it into the errorlog
        /// table of the database named under the FruitServer registry key. The whole body sits in a
        /// try with an empty catch, so a failure at any step never reaches the caller. szinkron20
        /// relies on that when it logs from inside its own catch blocks.
        /// </summary>
        public void hiba(string str)
        {

            try
            {
                // Messages over 2000 characters are passed through Program.Subs with 2000 before
                // being written anywhere.
                if (str.Length > 2000)
                {
                    str = Program.Subs(str, 2000);
                }
                EventLog.WriteEntry(str);

                Int64 errorlogid = 0;
                string dbnev = "";
                string query = "";
                string debug = "";

                RegistryKey rkey = Registry.LocalMachine.OpenSubKey("Software", true);
                try
                {
                    // If the CydaRel or FruitServer subkey cannot be opened, the null reference is
                    // caught and dbnev stays empty. The check below then ends the call after the
                    // event-log entry, without touching the database.
                    RegistryKey rkey2 = rkey.OpenSubKey("CydaRel", true);
                    rkey2 = rkey2.OpenSubKey("FruitServer", true);
                    dbnev = (string)rkey2.GetValue("DBname");
                    try
                    {
                        debug = (string)rkey2.GetValue("debug");

                    }
                    catch (Exception)
                    {
                    }
                }
                catch
                {

                }
                if (dbnev == "") return;
                using (MySqlConnection con2 = new MySqlConnection(myConnectionString))
                {
                    
                    con2.Open();

                    // Raises MySQL's per-session net read and write timeouts, in seconds, before
                    // the insert; szinkron20 does the same on its own connection.
                    using (MySqlCommand myCommand14 = new MySqlCommand("set net_write_timeout=99999; set net_read_timeout=99999", con2))
                    {

                        myCommand14.ExecuteNonQuery();
                    }



                    // The connection string selects no database, so this use statement must come
                    // before errorlog can be found; the name is inserted into the SQL text exactly
                    // as read from the registry.
                    query = "use " + dbnev;
                    using (MySqlCommand myCommand20 = new MySqlCommand(query, con2))
                    {

                        myCommand20.ExecuteNonQuery();
                    }

                    // Next id is one above the highest id below 100000000, the range that belongs
                    // to machine 1 elsewhere in this class. Example: a largest id of 41 gives 42,
                    // and an empty table gives IFNULL 0 and then 1. Ids in other machines' ranges
                    // are ignored, and the row is written with gepid 1.
                    query = "select IFNULL(max(errorlog), 0) from errorlog where errorlog < 100000000";
                    using (MySqlCommand myCommand = new MySqlCommand(query, con2))
                    {

                        errorlogid = Convert.ToInt64(myCommand.ExecuteScalar());
                    }
                    errorlogid++;

                    // The id is concatenated into the SQL text while the message is bound as
                    // @szoveg, so quotes inside the message do not break the statement.
                    query = "INSERT INTO errorlog (errorlog, szoveg, ido, gepid) VALUES ('" + errorlogid + "', @szoveg, now(), '1')";
                    using (MySqlCommand cmd = new MySqlCommand(query, con2))
                    {
                        cmd.Parameters.AddWithValue("@szoveg", str);
                        cmd.ExecuteNonQuery();

                    }
                    

                }
            }
            catch { }

        }
        /// <summary>
        /// Appends one line to a daily text file under c:\fruitserverlogs, creating the folder if
        /// needed. The file name is DateTime.Today.ToString() with colons, spaces, dots and dashes
        /// removed. Under the culture szinkron20 sets, "yyyy-MM-dd 00:00:00 " becomes
        /// yyyyMMdd000000.txt; another culture gives another name. Any I/O error is swallowed.
        /// </summary>
        public static void serverlogg(string uzenet)
        {
            try
            {
                string logmappa = "c:\\fruitserverlogs";
                if (!Directory.Exists(logmappa))
                {
                    Directory.CreateDirectory(logmappa);
                }
                string logfajl = logmappa + @"\" + DateTime.Today.Date.ToString().Replace(":", "").Replace(" ", "").Replace(".", "").Replace("-", "") + ".txt";
                File.AppendAllText(logfajl, uzenet + "\r\n");
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// Dumps the whole CookieContainer with BinaryFormatter into the file, which File.Create
        /// first creates or truncates. A serialisation error is swallowed and leaves a truncated
        /// file behind; an error from File.Create itself is not caught here.
        /// </summary>
        public static void WriteCookiesToDisk(string file, CookieContainer cookieJar)
        {
            
            using (Stream stream = File.Create(file))
            {
                try
                {
                    BinaryFormatter formatter = new BinaryFormatter();
                    formatter.Serialize(stream, cookieJar);
                }
                catch (Exception)
                {
                    
                }
            }
        }

        /// <summary>
        /// Masks a secret before text is logged: every occurrence of kulcs becomes ***. Example:
        /// kulcsnelkul("a=xy&amp;b=xy", "xy") returns "a=***&amp;b=***". A null text, or an empty
        /// or null key, returns the text unchanged.
        /// </summary>
        private static string kulcsnelkul(string szoveg, string kulcs)
        {
            if (string.IsNullOrEmpty(kulcs) || szoveg == null) return szoveg;
            return szoveg.Replace(kulcs, "***");
        }

        /// <summary>
        /// Wraps a table or column name in backticks for MySQL and doubles any backtick inside it,
        /// so a`b becomes `a``b`. The download step uses it for the table and key names of its
        /// INSERT and UPDATE statements.
        /// </summary>
        private static string azonosito(string nev)
        {
            return "`" + nev.Replace("`", "``") + "`";
        }

        /// <summary>
        /// Rebuilds a comma-separated id list from server text by trimming each item and converting
        /// it to Int64, so " 5, 7" gives "5,7". An empty or non-numeric item throws, so only
        /// integer text reaches the IN clause the result is spliced into.
        /// </summary>
        private static string idlista(string idek)
        {
            return string.Join(",", idek.Split(',').Select(id => Convert.ToInt64(id.Trim()).ToString()));
        }

        // A sent request can't be sent again: a retry goes out on a new request with the same settings.
        private static HttpWebRequest keresmasolat(HttpWebRequest req)
        {
            // Copies only the URI, method, cookie container, keep-alive flag, content type, Accept
            // and timeout; any other header or setting on the original does not carry over. The
            // URI is reused as already resolved, so Program.Szerver is not applied a second time.
            HttpWebRequest uj = WebRequest.Create(req.RequestUri) as HttpWebRequest;
            uj.Method = req.Method;
            uj.CookieContainer = req.CookieContainer;
            uj.KeepAlive = req.KeepAlive;
            uj.ContentType = req.ContentType;
            uj.Accept = req.Accept;
            uj.Timeout = req.Timeout;
            return uj;
        }

        /// <summary>
        /// Sends adat as the body and returns the response text, both in Encoding.Default, with up
        /// to 11 attempts. An ArgumentException or WebException, which GetResponse also raises for
        /// error status codes, is logged through hiba when hibanaplo is true. The call then waits
        /// one second and retries on a fresh copy of the request. Other exception types leave at
        /// once.
        /// </summary>
        private string postkuldes(HttpWebRequest req, string adat, bool hibanaplo)
        {
            int probak = 0;
            int kesz = 0;
            string valasz = "";
            while (probak < 11 && kesz == 0)
            {
                // req is replaced on every attempt after the first, so the caller's request object
                // is used for the first attempt only.
                if (probak > 0) req = keresmasolat(req);
                try
                {
                    using (var stream = req.GetRequestStream())
                    using (var writer = new StreamWriter(stream, System.Text.Encoding.Default))
                    {
                        writer.Write(adat);
                    }
                    valasz = "";
                    using (var stream = req.GetResponse().GetResponseStream())
                    using (var reader = new StreamReader(stream, System.Text.Encoding.Default))
                    {
                        valasz = reader.ReadToEnd();
                    }
                    kesz = 1;
                }
                catch (System.ArgumentException aex)
                {
                    if (hibanaplo) hiba(aex.Message + aex.StackTrace);
                    // Trace: failures at probak 0 through 9 each add one and sleep a second, and a
                    // failure at probak 10 rethrows. That makes at most 11 attempts and 10 seconds
                    // of waiting, plus the request timeouts.
                    if (probak < 10)
                    {
                        probak++;
                        System.Threading.Thread.Sleep(1000);
                    }
                    else
                    {
                        throw aex;
                    }
                }
                catch (WebException wex)
                {
                    if (hibanaplo) hiba(wex.Message + wex.StackTrace);
                    if (probak < 10)
                    {
                        probak++;
                        System.Threading.Thread.Sleep(1000);
                    }
                    else
                    {
                        throw wex;
                    }
                }
            }
            return valasz;
        }

        /// <summary>
        /// Single-attempt variant of postkuldes: the same Encoding.Default body and response
        /// handling, but any exception goes straight to the caller. szinkron20 uses it for the
        /// albanchecknp and fogyas3 calls.
        /// </summary>
        private string postegyszer(HttpWebRequest req, string adat)
        {
            using (var stream = req.GetRequestStream())
            using (var writer = new StreamWriter(stream, System.Text.Encoding.Default))
            {
                writer.Write(adat);
            }
            string valasz = "";
            using (var stream = req.GetResponse().GetResponseStream())
            using (var reader = new StreamReader(stream, System.Text.Encoding.Default))
            {
                valasz = reader.ReadToEnd();
            }
            return valasz;
        }

        /// <summary>
        /// Loads and caches one table's column list from information_schema for the current
        /// database, the one the last use statement selected. Columns are ordered by position, and
        /// modo is left out. An existing entry is never reloaded. For a table with no columns
        /// found, group_concat gives NULL and ExecuteScalar returns DBNull. The cached string is
        /// then empty, and it splits into one empty name.
        /// </summary>
        private void mezonevekbetolt(string tablanev, MySqlConnection con)
        {
            if (!mezonevek.ContainsKey(tablanev))
            {
                string query = "select group_concat(column_name order by ordinal_position) from information_schema.columns where table_schema = DATABASE() and table_name = @tablanev  AND  column_name != 'modo'";
                using (MySqlCommand cmd = new MySqlCommand(query, con))
                {
                    cmd.Parameters.AddWithValue("@tablanev", tablanev);
                    mezonevek[tablanev] = cmd.ExecuteScalar().ToString();
                }
                mezonevek2[tablanev] = mezonevek[tablanev].Split(',');
            }
        }

        /// <summary>
        /// Builds one &lt;mid&gt; upload element for the current reader row, with children tablaid,
        /// tablanev, modositasid, tipus and adatok in that order. adatok holds one element per
        /// cached column, named after it and holding the Base64 of the value's 1252 bytes. The
        /// reader must contain every column in mezonevek2[tablanev], as the SELECT lists built from
        /// mezonevek do. NULL and an empty string both give an empty element.
        /// </summary>
        private XmlNode sorxml(XmlDocument doc, MySqlDataReader reader, string tablanev, string tablaid, string tipus, string modositasid)
        {
            XmlNode midnode = doc.CreateElement("mid");
            XmlNode tipusnode = doc.CreateElement("tipus");
            XmlNode tablanevnode = doc.CreateElement("tablanev");
            tablanevnode.InnerText = tablanev;
            XmlNode tablaidnode = doc.CreateElement("tablaid");
            tablaidnode.InnerText = tablaid;
            tipusnode.InnerText = tipus;
            XmlNode adatok = doc.CreateElement("adatok");
            XmlNode modositasidnode = doc.CreateElement("modositasid");
            modositasidnode.InnerText = modositasid;
            midnode.AppendChild(tablaidnode);
            midnode.AppendChild(tablanevnode);
            midnode.AppendChild(modositasidnode);
            for (int i = 0; i < mezonevek2[tablanev].Length; i++)
            {
                XmlNode mezo = doc.CreateElement(mezonevek2[tablanev][i]);
                // Values become text through ToString under the thread culture szinkron20 sets, so
                // dates carry the date, the time and a trailing space, and decimals use a dot.
                if (!System.DBNull.Value.Equals(reader[mezonevek2[tablanev][i]]))
                    mezo.InnerText = Base64Encode2(reader[mezonevek2[tablanev][i]].ToString());
                adatok.AppendChild(mezo);
            }
            midnode.AppendChild(tipusnode);
            midnode.AppendChild(adatok);
            return midnode;
        }

        /// <summary>
        /// Tracks workday rows seen during upload. For munkanap rows with tipus 1, status NULL or 0
        /// stores munkanapid in nyitottmunkanap, and status 1 stores it in zartmunkanap; after a
        /// round each holds the last such row read. Rows of other tables change nothing. A
        /// munkanapid that does not parse sets 0, since TryParse writes 0 on failure. Errors go to
        /// hiba and are not rethrown.
        /// </summary>
        private void munkanapfigyeles(MySqlDataReader reader, string tablanev, ref long nyitottmunkanap, ref long zartmunkanap)
        {
            try
            {
                if (tablanev == "munkanap")
                {
                    if (!System.DBNull.Value.Equals(reader["tipus"]) && reader["tipus"].ToString() == "1")
                    {
                        if (System.DBNull.Value.Equals(reader["status"]) || reader["status"].ToString() == "0")
                        {
                            long.TryParse(reader["munkanapid"].ToString(), out nyitottmunkanap);
                        }
                        if (!System.DBNull.Value.Equals(reader["status"]) && reader["status"].ToString() == "1")
                        {
                            long.TryParse(reader["munkanapid"].ToString(), out zartmunkanap);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                hiba(ex.Message + ex.StackTrace);
            }
        }

        /// <summary>
        /// Fills the three delivery max ids of a report with the highest id below 100000000 in
        /// hazhoz_netpincer, hazhoz_wolt and hazhoz_honlap, machine 1's range only; IFNULL makes an
        /// empty table report 0.
        /// </summary>
        private void hazhozmaxidek(MySqlConnection con, ideellenortipus2 idellenor)
        {
            string query = "SELECT IFNULL(MAX(hazhoznetpincerid), 0) AS maxid FROM hazhoz_netpincer WHERE hazhoznetpincerid  < 100000000";
            using (MySqlCommand cmd = new MySqlCommand(query, con))
            using (MySqlDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    idellenor.maxhazhoznetpincerid = Convert.ToInt64(reader["maxid"].ToString());
                }
            }
            query = "SELECT IFNULL(MAX(hazhozwoltid), 0) AS maxid FROM hazhoz_wolt WHERE hazhozwoltid  < 100000000";
            using (MySqlCommand cmd = new MySqlCommand(query, con))
            using (MySqlDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    idellenor.maxhazhozwoltid = Convert.ToInt64(reader["maxid"].ToString());
                }
            }
            query = "SELECT IFNULL(MAX(hazhozhonlapid), 0) AS maxid FROM hazhoz_honlap WHERE hazhozhonlapid  < 100000000";
            using (MySqlCommand cmd = new MySqlCommand(query, con))
            using (MySqlDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    idellenor.maxhazhozhonlapid = Convert.ToInt64(reader["maxid"].ToString());
                }
            }
        }

        /// <summary>
        /// Refreshes raktarmaxid for one table after an upload round. It posts the table name, id
        /// column, machine count and key to getmaxides, then reads gepid and maxid pairs from the
        /// &lt;sorok&gt;&lt;sor&gt; rows of the XML reply. Each maxid goes into the entry with the
        /// same gepid. Omitted entries keep their value, unknown gepids are ignored, and minid,
        /// maxid and aktid are untouched.
        /// </summary>
        private void raktarmaxidfrissites(ideellenortipus20 tabla, int maxgepszam, string apikey, int timeout)
        {
            getmaxidetype gt1 = new getmaxidetype();
            gt1.maxgepszam = maxgepszam;
            gt1.apikey = apikey;
            gt1.tablaid = tabla.tablaid;
            gt1.tablanev = tabla.tablanev;

            StringWriter stringWriter = new StringWriter();
            var jsonWriter = new JsonTextWriter(stringWriter);
            jsonWriter.StringEscapeHandling = StringEscapeHandling.EscapeNonAscii;
            new JsonSerializer().Serialize(jsonWriter, gt1);

            HttpWebRequest req = WebRequest.Create(Program.Szerver("https://api.possync.example/v30/getmaxides.php")) as HttpWebRequest;
            req.Method = "POST";
            req.CookieContainer = cookieContainer;
            req.KeepAlive = true;
            req.ContentType = "application/x-www-form-urlencoded";
            req.Timeout = timeout;

            string valasz = postkuldes(req, "data=" + stringWriter.ToString(), false);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(valasz);
            XmlNodeList sorok = doc.DocumentElement.SelectNodes("sorok/sor");
            if (sorok.Count > 0)
            {
                foreach (XmlNode xn in sorok)
                {
                    long gepid = Convert.ToInt64(xn.SelectSingleNode("gepid").InnerText);
                    long maxid = Convert.ToInt64(xn.SelectSingleNode("maxid").InnerText);
                    for (int i = 0; i < tabla.maxidek.Count; i++)
                    {
                        if (tabla.maxidek[i].gepid == gepid)
                        {
                            tabla.maxidek[i].raktarmaxid = maxid;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Joins the aktid of every per-machine entry of the named table into a comma list, the ids
        /// clean-up must keep. Example: entries with aktid -1, 42 and 100000007 give
        /// "-1,42,100000007". If several tables share the name, the last one wins. With no match or
        /// no entries the result is an empty string.
        /// </summary>
        private static string aktidlista(List<ideellenortipus20> tablak, string tablanev)
        {
            string lista = "";
            for (int i = 0; i < tablak.Count; i++)
            {
                if (tablak[i].tablanev == tablanev)
                {
                    lista = "";
                    for (int j = 0; j < tablak[i].maxidek.Count; j++)
                    {
                        if (j > 0) lista += ",";
                        lista += tablak[i].maxidek[j].aktid.ToString();
                    }
                }
            }
            return lista;
        }

        /// <summary>
        /// Builds an OR of per-machine id ranges from minid to raktarmaxid, both ends included,
        /// matching rows at or below what the server reports holding. Example for gepid 2 with
        /// raktarmaxid 100000050: " (stornoid &gt;= 100000000 AND stornoid &lt;=100000050) ". The
        /// negative entry, with minid -1, is written the other way round. With no entries the
        /// result is an empty string.
        /// </summary>
        private static string tartomanyfeltetel(ideellenortipus20 tabla, string mezo)
        {
            string feltetel = "";
            for (int i = 0; i < tabla.maxidek.Count; i++)
            {
                if (i > 0) feltetel += " OR ";
                if (tabla.maxidek[i].minid < 0)
                {
                    feltetel += " (" + mezo + " <= " + tabla.maxidek[i].minid.ToString() + " AND " + mezo + " >=" + tabla.maxidek[i].raktarmaxid.ToString() + ") ";
                }
                else
                {
                    feltetel += " (" + mezo + " >= " + tabla.maxidek[i].minid.ToString() + " AND " + mezo + " <=" + tabla.maxidek[i].raktarmaxid.ToString() + ") ";
                }
            }
            return feltetel;
        }

        /// <summary>
        /// Clears one child table's rows for parent ids the server allowed to delete, in three
        /// auto-committed statements. First it deletes matching rows except those whose id is in
        /// megtartando. Next it blanks every column but the id of the kept matching rows, setting
        /// modo to 1 and applying extraset. Last it deletes rows whose nullmezo is NULL, again
        /// sparing kept ids. Kept ids are each machine's current aktid, so local per-machine maxima
        /// do not drop.
        /// </summary>
        private void albantorles(MySqlConnection con, string tablanev, string tablaid, string kapcsolo, string nullmezo, string torlendo, string megtartando, string extraset)
        {
            string query = "DELETE FROM " + tablanev + " WHERE " + kapcsolo + " IN (" + torlendo + ") AND " + tablaid + " NOT IN (" + megtartando + ")";
            using (MySqlCommand cmd = new MySqlCommand(query, con))
            {
                cmd.ExecuteNonQuery();
            }
            mezonevekbetolt(tablanev, con);
            // extraset is pasted in front of modo, so it must end with a comma and a space. With
            // "fullsynced=1, " the statement reads UPDATE vip_tranzakcio SET fullsynced=1, modo =
            // 1,col=null for every cached column except the id.
            query = "UPDATE " + tablanev + " SET " + extraset + "modo = 1";
            for (int i = 0; i < mezonevek2[tablanev].Length; i++)
            {
                if (mezonevek2[tablanev][i] != tablaid) query += "," + mezonevek2[tablanev][i] + "=null";
            }
            query += " WHERE " + kapcsolo + " IN (" + torlendo + ") AND " + tablaid + " IN (" + megtartando + ")";
            using (MySqlCommand cmd = new MySqlCommand(query, con))
            {
                cmd.ExecuteNonQuery();
            }
            // This third statement is not limited to torlendo: any row in the table with a NULL
            // link column is removed unless its id is kept. That includes id-only placeholder rows
            // whenever that column has no default.
            query = "DELETE FROM " + tablanev + " WHERE " + nullmezo + " IS NULL AND " + tablaid + " NOT IN (" + megtartando + ")";
            using (MySqlCommand cmd = new MySqlCommand(query, con))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// One full synchronisation pass, run on the first-pass thread and on every timer tick. In
        /// order it reads registry settings, confirms the key with clientsync, aligns the gep table
        /// with the server's machine count, and fetches server and local per-machine max ids. It
        /// then inserts placeholder rows where a local max lags, reports ids, downloads and uploads
        /// in batches, cleans up closed and old rows, runs the fogyas3 step, and reports success.
        /// Every early return or exception still reaches finally.
        /// </summary>
        private void szinkron20()
        { 

            // Thread-pool threads from the timer and the first-pass thread do not inherit the
            // culture set in OnStart, so it is set again here; it shapes every DateTime and number
            // this pass turns into text.
            System.Globalization.CultureInfo customCulture =
    (System.Globalization.CultureInfo)
    System.Globalization.CultureInfo.CurrentCulture.Clone();

            customCulture.DateTimeFormat.ShortDatePattern = "yyyy-MM-dd HH:mm:ss";
            customCulture.DateTimeFormat.LongTimePattern = "";
            customCulture.NumberFormat.NumberDecimalSeparator = ".";
            System.Threading.Thread.CurrentThread.CurrentCulture = customCulture;
            int cnt = 0;
            string query = "";
            string sor = "";
            string debug = "";
            string clientsyncvalasz = "";
            // osszszinkron sums rows uploaded and tableadd rows downloaded during the pass; cnt
            // and cnt2 are reused further down as attempt counter and done flag by the inline
            // request loops.
            int osszszinkron = 0;
            int tableadd = 0;

            try
            {
                // Stops ticks for the length of the pass; the finally block turns them back on,
                // including after the early returns and the Stop calls below.
                timer1.Enabled = false;


                RegistryKey rkey = Registry.LocalMachine.OpenSubKey("Software", true);


                RegistryKey rkey2;
                string dbnev = "";
                try
                {
                    // dbnev and debug come from the FruitServer registry key. If that key cannot
                    // be opened, the exception is swallowed and dbnev stays empty, which later
                    // makes the pass pick the first non-system database listed by SHOW DATABASES.
                    rkey2 = rkey.OpenSubKey("CydaRel", true);
                    rkey2 = rkey2.OpenSubKey("FruitServer", true);
                    dbnev = (string)rkey2.GetValue("DBname");
                    try
                    {
                        debug = (string)rkey2.GetValue("debug");

                    }
                    catch (Exception)
                    {
                    }
                }
                catch (Exception)
                {
                }




                {

                    // From here rkey is the FruitSync key, the source of update, DBname, Login,
                    // Apikey, fogyas, SyncTime, Etterem, Alban, Zartmunkanap and Ido. If the key
                    // is absent, the first GetValue outside an inner try throws and the pass ends
                    // in the outer catch.
                    rkey = rkey.OpenSubKey("FruitSync", true);

                    try
                    {
                        vanupdate = Convert.ToInt32((string)rkey.GetValue("update"));
                    }
                    catch { }



                    debugg = debug;

                    
                    // db is only reported to the server in the clientsync messages; every SQL
                    // statement of the pass runs against dbnev from the FruitServer key instead.
                    // user is reported the same way, while apikey also goes into every later
                    // payload.
                    string db = (string)rkey.GetValue("DBname");
                    string user = (string)rkey.GetValue("Login");
                    string apikey = (string)rkey.GetValue("Apikey");
                    string fogyavan = "0";

                    try
                    {
                        // fogyas is read only when that value exists; anything other than "1"
                        // leaves the fogyas3 step at the end of the pass switched off.
                        if (rkey.GetValueNames().Contains("fogyas"))
                        {
                            fogyavan = (string)rkey.GetValue("fogyas");
                        }

                    }
                    catch (Exception)
                    {
                    }

                    
                    // -1 means no workday seen; munkanapfigyeles sets these while munkanap rows
                    // are uploaded, and the fogyas3 step reads them at the end of the pass.
                    long zartmunkanapid = -1;
                    long nyitottmunkanapid = -1;

                    try
                    {
                        // SyncTime is in milliseconds and replaces the timer interval for later
                        // passes. An empty string leaves the interval alone. A missing value
                        // reaches Convert.ToInt32 as null and gives 0; the Interval setter rejects
                        // non-positive values with an exception that is swallowed, so the interval
                        // is also unchanged.
                        string synctime = (string)rkey.GetValue("SyncTime");
                        if (synctime != "")
                        {
                            timer1.Interval = Convert.ToInt32(synctime);
                        }

                    }
                    catch { }

                    // An empty key logs an error, stops the service through ServiceBase.Stop and
                    // ends the pass before any network or database work.
                    if (apikey == "")
                    {
                        hiba("Hibás apikulcs!");
                        this.Stop();
                        return;
                    }

                    // Etterem must parse as an int; otherwise the exception ends the pass in the
                    // outer catch before any database work.
                    int etteremid = int.Parse(((string)rkey.GetValue("Etterem")));

                    string clientversion = "";
                    try
                    {
                        // Asks a local HTTP endpoint for its banner and strips a fixed prefix from
                        // it to get clientversion, which is later reported to the server. Any
                        // failure, including nothing listening, leaves clientversion empty and the
                        // pass goes on.
                        string url2 = "http://127.0.0.1:4546/";

                        string sResponse2 = "";
                        // ServicePointManager settings are process-wide: 100-continue is turned
                        // off for this local call and turned back on before the API requests
                        // further down.
                        ServicePointManager.Expect100Continue = false;

                        using (WebClient wClient = new WebClient())
                        {
                            wClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";

                            sResponse2 = wClient.DownloadString(url2);
                        }
                        clientversion = sResponse2.Replace("Fruit API", "").Trim();


                    }
                    catch (Exception)
                    {
                    }




                    sor = "";
                    // One connection serves the whole pass: every query, the download transactions
                    // and the clean-up run on it. It is closed when this block ends, before the
                    // closing clientsync_datum call.
                    using (var con = new MySqlConnection(myConnectionString))
                    {
                        
                        con.Open();

                        // MySQL session timeouts in seconds, raised for this connection before the
                        // long sequence of reads and writes that follows.
                        using (MySqlCommand myCommand14 = new MySqlCommand("set net_write_timeout=99999; set net_read_timeout=99999", con))
                        {

                            myCommand14.ExecuteNonQuery();
                        }

                        //van-e dbnev
                        if (dbnev == "")
                        {
                            // SHOW DATABASES rows are scanned in the order returned, and the first
                            // name outside information_schema, test, performance_schema and mysql
                            // is taken. The loop condition stops reading once one is found. With
                            // no such database, dbnev stays empty and the use statement below
                            // fails.
                            sor = "show databases";
                            using (MySqlCommand myCommand = new MySqlCommand(sor, con))
                            {
                                using (MySqlDataReader reader = myCommand.ExecuteReader())
                                {
                                    while (reader.Read() && dbnev == "")
                                    {
                                        if (reader["Database"].ToString() != "information_schema" && reader["Database"].ToString() != "test" && reader["Database"].ToString() != "performance_schema" && reader["Database"].ToString() != "mysql")
                                        {
                                             dbnev = reader["Database"].ToString();
                                        }
                                    }
                                    reader.Close();
                                }
                            }
                        }


                        // Highest ids below 100000000, machine 1's range, in four tables, sent to
                        // clientsync under each table's own field name; IFNULL makes an empty
                        // table send 0.
                        Int64 maxasztalrendelesid = 0; Int64 maxhazhoznetpincerid = 0; Int64 maxhazhozwoltid = 0; Int64 maxhazhozhonlapid = 0;

                        sor = "use " + dbnev;
                        using (MySqlCommand myCommand = new MySqlCommand(sor, con))
                        {
                            myCommand.ExecuteNonQuery();
                        }

                        sor = "SELECT IFNULL(MAX(asztalrendelesid), 0) AS maxid FROM asztal_rendeles WHERE asztalrendelesid  < 100000000";
                        using (MySqlCommand myCommand33 = new MySqlCommand(sor, con))
                        {
                            using (MySqlDataReader reader = myCommand33.ExecuteReader())
                            {

                                while (reader.Read())
                                {
                                    maxasztalrendelesid = Convert.ToInt64(reader["maxid"].ToString());

                                }
                            }
                        }

                        sor = "SELECT IFNULL(MAX(hazhoznetpincerid), 0) AS maxid FROM hazhoz_netpincer WHERE hazhoznetpincerid  < 100000000";
                        using (MySqlCommand myCommand33 = new MySqlCommand(sor, con))
                        {
                            using (MySqlDataReader reader = myCommand33.ExecuteReader())
                            {

                                while (reader.Read())
                                {
                                    maxhazhoznetpincerid = Convert.ToInt64(reader["maxid"].ToString());

                                }
                            }
                        }


                        sor = "SELECT IFNULL(MAX(hazhozwoltid), 0) AS maxid FROM hazhoz_wolt WHERE hazhozwoltid  < 100000000";
                        using (MySqlCommand myCommand33 = new MySqlCommand(sor, con))
                        {
                            using (MySqlDataReader reader = myCommand33.ExecuteReader())
                            {
                                
                                while (reader.Read())
                                {
                                    maxhazhozwoltid = Convert.ToInt64(reader["maxid"].ToString());
                                    

                                }
                            }
                        }

                        sor = "SELECT IFNULL(MAX(hazhozhonlapid), 0) AS maxid FROM hazhoz_honlap WHERE hazhozhonlapid  < 100000000";
                        using (MySqlCommand myCommand33 = new MySqlCommand(sor, con))
                        {
                            using (MySqlDataReader reader = myCommand33.ExecuteReader())
                            {

                                while (reader.Read())
                                {
                                    maxhazhozhonlapid = Convert.ToInt64(reader["maxid"].ToString());

                                }
                            }
                        }

                        // Process-wide settings applied to every later HttpWebRequest in the
                        // service: 100-continue is on again, and the allowed protocols are SSL 3
                        // and TLS 1.2.
                        ServicePointManager.Expect100Continue = true;

                        ServicePointManager.SecurityProtocol

                        = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls12;

                        string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                        // Form body for clientsync with the max ids, both version strings, login,
                        // restaurant id, registry database name and key. siker is 0 here, while
                        // the closing clientsync_datum call sends 1. Values are concatenated as
                        // they stand.
                        string poststring = "maxhazhozhonlapid=" + maxhazhozhonlapid + "&maxhazhozwoltid=" + maxhazhozwoltid + "&maxhazhoznetpincerid=" + maxhazhoznetpincerid + "&maxasztalrendelesid=" + maxasztalrendelesid + "&clientversion=" + clientversion + "&verzio=" + version + "&login=" + user + "&etteremid=" + etteremid + "&dbname=" + db + "&apikulcs=" + apikey + "&siker=0";
                        // A new cookie container for this pass; whatever cookies the clientsync
                        // reply sets are sent back by every later request of the pass.
                        cookieContainer = new CookieContainer();
                        HttpWebRequest req14 = WebRequest.Create(Program.Szerver("https://api.possync.example/v30/clientsync.php")) as HttpWebRequest;
                        req14.CookieContainer = cookieContainer;
                        req14.Accept = @"application/json";
                        req14.Method = "POST";
                        req14.KeepAlive = true;
                        req14.ContentType = "application/x-www-form-urlencoded";
                        // 15 seconds and a single attempt: an error here leaves through the outer
                        // catch, and the pass runs again only on the next tick.
                        req14.Timeout = 15000;
                        using (var stream = req14.GetRequestStream())
                        using (var writer = new StreamWriter(stream, System.Text.Encoding.Default))
                        {
                            writer.Write(poststring);
                        }
                        using (var stream = req14.GetResponse().GetResponseStream())
                        using (var reader = new StreamReader(stream, System.Text.Encoding.Default))
                        {
                            clientsyncvalasz = reader.ReadToEnd();
                        }
                        // With debug "1", the reply and the names of the received cookies are
                        // logged. The whole container is then written in binary to
                        // cookie<date>.txt in the log folder. serverlogg runs first and creates
                        // that folder, which File.Create inside WriteCookiesToDisk needs.
                        if (debug == "1")
                        {

                            serverlogg("===> fruitsync " + clientsyncvalasz);

                            var paramStr = "";

                            foreach (Cookie cookie in cookieContainer.GetCookies(req14.RequestUri))
                            {
                                paramStr += cookie.Name + "\n";
                            }

                            var logmappa = "c:\\fruitserverlogs";

                            string cookiefajl = logmappa + @"\" + "cookie"+DateTime.Today.Date.ToString().Replace(":", "").Replace(" ", "").Replace(".", "").Replace("-", "") + ".txt";

                            serverlogg("===> fruitsync " + paramStr);

                            WriteCookiesToDisk(cookiefajl, cookieContainer);


                        }



                        // Only the exact reply "1" lets the pass continue. "0" is logged as a bad
                        // key and stops the service; any other text is logged and ends the pass,
                        // with the timer re-enabled here and again in finally.
                        if (clientsyncvalasz != "1")
                        {
                            if (clientsyncvalasz == "0")
                            {
                                hiba("Hibás apikulcs!");
                                this.Stop();
                                return;
                            }
                            hiba(clientsyncvalasz);
                            timer1.Enabled = true;
                            return;
                        }




                        //Alban

                        string alban = ((string)rkey.GetValue("Alban"));
                        // Alban "1" skips the whole clean-up section after uploading. Zartmunkanap
                        // "1" makes clean-up judge an order's age by its workday instead of by the
                        // order's own times. Ido is the age threshold in minutes; it stays 0 when
                        // absent or not a number, since int.Parse throws and the catch keeps the
                        // default.
                        string zartmunkanap = ((string)rkey.GetValue("Zartmunkanap"));
                        int idom = 0;
                        try
                        {
                            idom = int.Parse(((string)rkey.GetValue("Ido")));
                        }
                        catch { }



                        
                        
                        // Tables the generic path never synchronises. Together with the listtable
                        // names they are excluded from the information_schema query below;
                        // asztal_rendeles_korok is added twice, which only repeats one condition.
                        List<string> kihagyas = new List<string>();
                        kihagyas.Add("modositas");
                        kihagyas.Add("gep");
                        kihagyas.Add("nyomtat");
                        kihagyas.Add("nyomtat2");
                        kihagyas.Add("nyomtat3");
                        kihagyas.Add("hazhoz_futartranzakcio");
                        kihagyas.Add("rendeles_ipod");
                        kihagyas.Add("modositas2");
                        kihagyas.Add("asztal_rendeles_korok");
                        kihagyas.Add("szinkron");
                        kihagyas.Add("pot_tabla");
                        kihagyas.Add("vip_tranzakcio");
                        kihagyas.Add("vip_konto");
                        kihagyas.Add("asztal_rendeles_korok");
                        kihagyas.Add("rendeles_athelyezes");
                        kihagyas.Add("termek_darab_max");


                        // Three lists: listtable holds order-related tables, each handled with its
                        // own max-id request, upload filters and clean-up. maxidmind is filled
                        // below with every other table of the database. maxidmind2 is only a name
                        // list of listtable tables whose rows are re-sent for closed orders.
                        // asztal_rendeles_kupon, storno, tulajdonsag_vendeg,
                        // asztal_rendeles_nevek, errorlog and fruitlog are in listtable but not in
                        // maxidmind2.
                        int cnt2 = 0;
                        List<ideellenortipus20> maxidmind = new List<ideellenortipus20>();
                        List<ideellenortipus20> listtable = new List<ideellenortipus20>();
                        List<ideellenortipus20> maxidmind2 = new List<ideellenortipus20>();
                        listtable.Add(new ideellenortipus20 { tablanev = "asztal_rendeles", tablaid = "asztalrendelesid" });
                        maxidmind2.Add(new ideellenortipus20 { tablanev = "asztal_rendeles", tablaid = "asztalrendelesid" });

                        listtable.Add(new ideellenortipus20 { tablanev = "rendeles", tablaid = "rendelesid" });
                        maxidmind2.Add(new ideellenortipus20 { tablanev = "rendeles", tablaid = "rendelesid" });

                        listtable.Add(new ideellenortipus20 { tablanev = "vip_tranzakcio", tablaid = "tranzakcioid" });
                        maxidmind2.Add(new ideellenortipus20 { tablanev = "vip_tranzakcio", tablaid = "tranzakcioid" });

                        listtable.Add(new ideellenortipus20 { tablanev = "rendeles_kifizetes", tablaid = "rendkifid" });
                        maxidmind2.Add(new ideellenortipus20 { tablanev = "rendeles_kifizetes", tablaid = "rendkifid" });

                        listtable.Add(new ideellenortipus20 { tablanev = "asztal_rendeles_szamlak", tablaid = "asztrend_szamlak" });
                        maxidmind2.Add(new ideellenortipus20 { tablanev = "asztal_rendeles_szamlak", tablaid = "asztrend_szamlak" });

                        listtable.Add(new ideellenortipus20 { tablanev = "borravalo", tablaid = "borravaloid" });
                        maxidmind2.Add(new ideellenortipus20 { tablanev = "borravalo", tablaid = "borravaloid" });

                        listtable.Add(new ideellenortipus20 { tablanev = "asztal_rendeles_kupon", tablaid = "asztalrendeleskuponid" });
                        
                        listtable.Add(new ideellenortipus20 { tablanev = "storno", tablaid = "stornoid" });

                        listtable.Add(new ideellenortipus20 { tablanev = "rendeles_szamlak", tablaid = "szamlakid" });
                        maxidmind2.Add(new ideellenortipus20 { tablanev = "rendeles_szamlak", tablaid = "szamlakid" });
                        
                        listtable.Add(new ideellenortipus20 { tablanev = "rendeles_blokk", tablaid = "rendelesblokkid" });
                        maxidmind2.Add(new ideellenortipus20 { tablanev = "rendeles_blokk", tablaid = "rendelesblokkid" });

                        listtable.Add(new ideellenortipus20 { tablanev = "tulajdonsag_vendeg", tablaid = "tulajdonsagvendegid" });

                        listtable.Add(new ideellenortipus20 { tablanev = "asztal_rendeles_nevek", tablaid = "asztrendnevid" });

                        listtable.Add(new ideellenortipus20 { tablanev = "errorlog", tablaid = "errorlog" });
                        
                        listtable.Add(new ideellenortipus20 { tablanev = "fruitlog", tablaid = "fruitlogid" });

                        listtable.Add(new ideellenortipus20 { tablanev = "rendeles_szamlak_afa", tablaid = "szamlakafaid" });
                        maxidmind2.Add(new ideellenortipus20 { tablanev = "rendeles_szamlak_afa", tablaid = "szamlakafaid" });

                        listtable.Add(new ideellenortipus20 { tablanev = "hazhoz_netpincer", tablaid = "hazhoznetpincerid" });
                        maxidmind2.Add(new ideellenortipus20 { tablanev = "hazhoz_netpincer", tablaid = "hazhoznetpincerid" });

                        listtable.Add(new ideellenortipus20 { tablanev = "hazhoz_wolt", tablaid = "hazhozwoltid" });
                        maxidmind2.Add(new ideellenortipus20 { tablanev = "hazhoz_wolt", tablaid = "hazhozwoltid" });

                        listtable.Add(new ideellenortipus20 { tablanev = "rendeles_modositok", tablaid = "rendelesmodositokid" });
                        maxidmind2.Add(new ideellenortipus20 { tablanev = "rendeles_modositok", tablaid = "rendelesmodositokid" });

                        listtable.Add(new ideellenortipus20 { tablanev = "hazhoz_honlap", tablaid = "hazhozhonlapid" });
                        maxidmind2.Add(new ideellenortipus20 { tablanev = "hazhoz_honlap", tablaid = "hazhozhonlapid" });
                    
                    
                        // Lists every table of dbnev with its first column, skipping the listtable
                        // and kihagyas names, ordered by name; each row becomes a maxidmind entry.
                        // Each listtable condition ends in AND and only the last kihagyas item
                        // omits it. kihagyas must therefore stay non-empty for the WHERE clause to
                        // be complete.
                        query = "SELECT information_schema.TABLES.TABLE_NAME , information_schema.COLUMNS.COLUMN_NAME FROM information_schema.TABLES JOIN information_schema.COLUMNS ON  information_schema.COLUMNS.TABLE_SCHEMA = information_schema.TABLES.TABLE_SCHEMA  AND " +
                                "\tinformation_schema.COLUMNS.TABLE_NAME = information_schema.TABLES.TABLE_NAME AND ORDINAL_POSITION = 1 " +
                                    "WHERE information_schema.TABLES.TABLE_SCHEMA = '" + dbnev + "' AND ";
                        for (cnt = 0; cnt < listtable.Count; cnt++)
                        {

                            query += " information_schema.TABLES.TABLE_NAME != '" + listtable[cnt].tablanev + "' AND ";
                        }
                        for (cnt = 0; cnt < kihagyas.Count; cnt++)
                        {
                            query += " information_schema.TABLES.TABLE_NAME != '" + kihagyas[cnt] + "'" + (cnt < kihagyas.Count - 1 ? " AND " : "");
                        }


                
                        query += " ORDER BY information_schema.TABLES.TABLE_NAME";
                
                        using (MySqlCommand myCommand19 = new MySqlCommand(query, con))
                        {
                            using (MySqlDataReader reader = myCommand19.ExecuteReader())
                            {

                                while (reader.Read())
                                {
                                    ideellenortipus20 ideellenor20 = new ideellenortipus20();
                                    // The first column by ordinal position is taken as the table's
                                    // id column by every later query built from tablaid.
                                    ideellenor20.tablaid = reader["COLUMN_NAME"].ToString();
                                    ideellenor20.tablanev = reader["TABLE_NAME"].ToString();
                                    maxidmind.Add(ideellenor20);

                            

                                }
                                reader.Close();
                            }

                        }
                        Int64 maxmodositasid = 0;
                        Int64 maxmodositasle = 0;
                        // maxmodositasid caps the upload's change-log scan at the highest
                        // modositas id present now, so changes logged during the pass wait for the
                        // next one. maxmodositasle, the last change id stored in gep row 1, is
                        // where the scan starts. That row must exist: with no row ExecuteScalar
                        // returns null and ToString throws, ending the pass.
                        query = "SELECT IFNULL(max(modositasid), 0) FROM modositas";
                        using (MySqlCommand myCommand18 = new MySqlCommand(query, con))
                        {

                            maxmodositasid = Convert.ToInt64(myCommand18.ExecuteScalar().ToString());
                        }
                        query = "SELECT IFNULL(modositasle, 0) FROM gep WHERE gepid = 1";
                        using (MySqlCommand myCommand55 = new MySqlCommand(query, con))
                        {

                            maxmodositasle = Convert.ToInt64(myCommand55.ExecuteScalar().ToString());
                        }
                        // A stored value above the current maximum restarts the scan: with
                        // modositasle 500 and a highest modositasid of 120, the upload reads
                        // change-log entries above 1.
                        if (maxmodositasle > maxmodositasid) maxmodositasle = 1;

                        gepcheck gep = new gepcheck();
                        // maxgepszam is the highest gepid in gep, 0 for an empty table; it is
                        // compared with the server's count below and sent with every getmaxides
                        // request.
                        query = "SELECT IFNULL(max(gepid), 0) as maxgep   FROM gep";
                        using (MySqlCommand myCommandgep = new MySqlCommand(query, con))
                        {
                            using (MySqlDataReader readergep = myCommandgep.ExecuteReader())
                            {

                                while (readergep.Read())
                                {
                                    gep.maxgepszam = Convert.ToInt32(readergep["maxgep"]);
                                }
                                readergep.Close();
                            }
                        }

                        // Every gep row goes to gepcheck with its id, emai, gep_ip, datum and
                        // user_id; a NULL datum or user_id leaves the gepadatok default in place.
                        query = "SELECT gepid, IFNULL(emai, '') as emai,  IFNULL(gep_ip, '') as gep_ip, datum, user_id FROM gep ORDER BY gepid";
                        using (MySqlCommand myCommandgep = new MySqlCommand(query, con))
                        {
                            using (MySqlDataReader readergep = myCommandgep.ExecuteReader())
                            {

                                while (readergep.Read())
                                {
                                    gepadatok gep1 = new gepadatok();
                                    gep1.gepid = Convert.ToInt32(readergep["gepid"]);
                                    gep1.emai = readergep["emai"].ToString();
                                    gep1.gep_ip = readergep["gep_ip"].ToString();
                                    if (!System.DBNull.Value.Equals(readergep["datum"]))
                                    gep1.datum = Convert.ToDateTime(readergep["datum"]);

                                    if (!System.DBNull.Value.Equals(readergep["user_id"]))
                                        gep1.user_id = Convert.ToInt64(readergep["user_id"]);


                                    gep.gepadatok.Add(gep1);

                                }
                                readergep.Close();
                            }
                        }

                        gep.apikey = apikey;
                        StringWriter stringWriter = new StringWriter();
                        var jsonWriter = new JsonTextWriter(stringWriter);
                        // EscapeNonAscii keeps the JSON ASCII-only; the payload is then framed as
                        // data=<BOF>007…<EOF>, the same markers the reply must carry.
                        jsonWriter.StringEscapeHandling = StringEscapeHandling.EscapeNonAscii;

                        new JsonSerializer().Serialize(jsonWriter, gep);
                
                        query = "data=<BOF>007{0}<EOF>";
                        poststring = string.Format(query, stringWriter.ToString());

                        HttpWebRequest req2 = WebRequest.Create(Program.Szerver("https://api.possync.example/v30/gepcheck.php")) as HttpWebRequest;
                        req2.CookieContainer = cookieContainer;
                        req2.Method = "POST";
                        req2.KeepAlive = true;
                        req2.ContentType = "application/x-www-form-urlencoded";
                        // 25 seconds and no retry; a failure ends the pass through the outer
                        // catch.
                        req2.Timeout = 25000;
                        using (var stream = req2.GetRequestStream())
                        using (var writer = new StreamWriter(stream, System.Text.Encoding.Default))
                        {
                            writer.Write(poststring);
                        }
                        sor = "";
                        using (var stream = req2.GetResponse().GetResponseStream())
                        using (var reader = new StreamReader(stream, System.Text.Encoding.Default))
                        {
                            sor = reader.ReadToEnd();
                        }
                        if (debug == "1")
                        {

                            serverlogg("===> gepcheck " + sor);
                        }
                        // A reply lacking either marker ends the pass without any error entry.
                        // Otherwise the <BOF>007 prefix and the <EOF> suffix are stripped, and the
                        // rest is read as JSON into gepcheckvalasz.
                        if (sor.IndexOf("<BOF>") == -1) return;
                        if (sor.IndexOf("<EOF>") == -1) return;

                        sor = sor.Replace("<BOF>007", "").Replace("<EOF>", "");

                        gepcheckvalasz gep2 = JsonConvert.DeserializeObject<gepcheckvalasz>(sor);
                
                        // When the server reports more machines than the local gep table holds,
                        // the missing ids are inserted in one transaction. Example: a local
                        // maximum of 2 and mygepszam 4 insert gep rows 3 and 4 and set maxgepszam
                        // to 4. Any failure rolls back, logs and ends the pass.
                        if (gep2.mygepszam > gep.maxgepszam)
                        {
                            using (MySqlTransaction sqlTransaction = con.BeginTransaction())
                            {

                                try
                                {
                                    for (cnt = gep.maxgepszam + 1; cnt <= gep2.mygepszam; cnt++)
                                    {
                                        query = "INSERT INTO gep (gepid) VALUES ('" + cnt + "')";
                                        using (MySqlCommand queryCommand3 = new MySqlCommand(query, con, sqlTransaction))
                                        {
                                            queryCommand3.ExecuteNonQuery();
                                        }
                                    }


                                    sqlTransaction.Commit();
                                }
                                catch (Exception ex)
                                {
                                    sqlTransaction.Rollback();

                                    hiba(ex.Message + ex.StackTrace);

                                    return;
                                }

                            }

                            gep.maxgepszam = gep2.mygepszam;

                        }


                        // One request item per generic table, walking maxidmind from the end, with
                        // only the table name and id column set.
                        List<getmaxidetype> gt = new List<getmaxidetype>();
                        for (cnt = maxidmind.Count - 1; cnt >= 0; cnt--)
                        {
                            getmaxidetype gt1 = new getmaxidetype();
                            gt1.tablaid = maxidmind[cnt].tablaid;
                            gt1.tablanev = maxidmind[cnt].tablanev;

                            gt.Add(gt1);
                    
                        }
                        HttpWebRequest req3 = WebRequest.Create(Program.Szerver("https://api.possync.example/v30/getmaxidexmulti.php")) as HttpWebRequest;
                        req3.CookieContainer = cookieContainer;
                        req3.Method = "POST";
                        req3.KeepAlive = true;
                        req3.ContentType = "application/x-www-form-urlencoded";
                        req3.Timeout = 35000;

                        // Form body with the JSON table list and the key; errors below log this
                        // string with the key masked by kulcsnelkul.
                        string postdata = "tablak=" + JsonConvert.SerializeObject(gt)+"&apikey="+apikey;
                
                        cnt = 0;
                        cnt2 = 0;
                        // Same attempt scheme as postkuldes, written inline: up to 11 attempts
                        // with no pause between them, each failure logged with the key masked. The
                        // 11th failure is rethrown to the outer catch.
                        while (cnt < 11 && cnt2 == 0)
                        {
                            if (cnt > 0) req3 = keresmasolat(req3);
                            try
                            {
                                using (var stream = req3.GetRequestStream())
                                using (var writer = new StreamWriter(stream, System.Text.Encoding.Default))
                                {
                                    writer.Write(postdata);
                                }
                                sor = "";
                                using (var stream = req3.GetResponse().GetResponseStream())
                                using (var reader = new StreamReader(stream, System.Text.Encoding.Default))
                                {
                                    sor = reader.ReadToEnd();
                                }
                                if (debug == "1")
                                {

                                    serverlogg("===> getmaxidexmulti " + sor);
                                }
                                cnt2 = 1;
                            }
                            catch (System.ArgumentException aex)
                            {
                                hiba(kulcsnelkul(postdata, apikey) + aex.Message + aex.StackTrace);
                                if (cnt < 10)
                                {
                                    cnt++;
                                }
                                else
                                {
                                    throw aex;
                                }
                            }
                            catch (WebException wex)
                            {
                                hiba(kulcsnelkul(postdata, apikey) + wex.Message + wex.StackTrace);
                                if (cnt < 10)
                                {
                                    cnt++;
                                }
                                else
                                {
                                    throw wex;
                                }
                            }
                        }

                        {
                    
                            XmlDocument doc = new XmlDocument();
                            // Reply layout: <tablak><tabla> elements, each with tablanev, tablaid
                            // and <sorok><sor> pairs of gepid and maxid. Each matching maxidmind
                            // entry gets a new maxidek list; tables the reply does not mention
                            // keep whatever list they were created with.
                            doc.LoadXml(sor);

                            var root = doc.DocumentElement; //get back the root element

                            //get back the result using xpath
                    
                            XmlNodeList torzs = root.SelectNodes("tablak/tabla");

                            if (torzs.Count > 0)
                            {
                                foreach (XmlNode xn in torzs)
                                {
                                    string tablanev = xn.SelectSingleNode("tablanev").InnerText;
                                    string tablaid = xn.SelectSingleNode("tablaid").InnerText;

                                    for (int cnt2b = 0; cnt2b < maxidmind.Count; cnt2b++)
                                    {
                                        if (maxidmind[cnt2b].tablanev == tablanev)
                                        {
                                            maxidmind[cnt2b].maxidek = new List<maxidtype>();

                                            XmlNodeList sorok = xn.SelectNodes("sorok/sor");
                                            foreach (XmlNode xn2 in sorok)
                                            {
                                                maxidtype gepmaxid = new maxidtype();
                                                gepmaxid.gepid = Convert.ToInt64(xn2.SelectSingleNode("gepid").InnerText);




                                                // gepid -100 stands for the negative id range,
                                                // recorded with minid -1 and maxid -1000000000.
                                                // Every other machine g owns ids from
                                                // (g-1)*100000000 to g*100000000, so gepid 3 gives
                                                // minid 200000000 and maxid 300000000. The server's
                                                // value becomes raktarmaxid, the highest id it holds
                                                // for that machine.
                                                if (gepmaxid.gepid == -100)
                                                {
                                                    gepmaxid.minid = -1;
                                                    gepmaxid.maxid = -1000000000;
                                                }
                                                else
                                                {
                                                    gepmaxid.minid = (gepmaxid.gepid - 1) * 100000000;
                                                    gepmaxid.maxid = gepmaxid.gepid * 100000000;
                                                }
                                                gepmaxid.raktarmaxid = Convert.ToInt64(xn2.SelectSingleNode("maxid").InnerText);

                                                maxidmind[cnt2b].maxidek.Add(gepmaxid);
                                            }

                                        }
                                    }
                                }







                            }


                            // Each listtable table gets its own getmaxides request carrying the
                            // machine count, with a 60-second timeout and a one-second pause
                            // between its up to 11 attempts.
                            for (int cnt2b = 0; cnt2b < listtable.Count; cnt2b++)
                            {

                                getmaxidetype gt1 = new getmaxidetype();
                                gt1.maxgepszam = gep.maxgepszam;
                                gt1.apikey = apikey;
                                gt1.tablaid = listtable[cnt2b].tablaid;
                                gt1.tablanev = listtable[cnt2b].tablanev;

                                StringWriter stringWriter11 = new StringWriter();
                                var jsonWriter11 = new JsonTextWriter(stringWriter11);
                                jsonWriter11.StringEscapeHandling = StringEscapeHandling.EscapeNonAscii;

                                new JsonSerializer().Serialize(jsonWriter11, gt1);

                                HttpWebRequest req4 = WebRequest.Create(Program.Szerver("https://api.possync.example/v30/getmaxides.php")) as HttpWebRequest;
                                req4.CookieContainer = cookieContainer;
                                req4.Method = "POST";
                                req4.KeepAlive = true;
                                req4.ContentType = "application/x-www-form-urlencoded";
                                req4.Timeout = 60000;


                                poststring = "data=" + stringWriter11.ToString();
                                cnt = 0;
                                cnt2 = 0;
                                while (cnt < 11 && cnt2 == 0)
                                {
                                    if (cnt > 0) req4 = keresmasolat(req4);
                                    try
                                    {
                                        using (var stream = req4.GetRequestStream())
                                        using (var writer = new StreamWriter(stream, System.Text.Encoding.Default))
                                        {
                                            writer.Write(poststring);
                                        }
                                        sor = "";
                                        using (var stream = req4.GetResponse().GetResponseStream())
                                        using (var reader = new StreamReader(stream, System.Text.Encoding.Default))
                                        {
                                            sor = reader.ReadToEnd();
                                        }
                                        if (debug == "1")
                                        {

                                            serverlogg("===> getmaxides " + sor);
                                        }
                                        cnt2 = 1;
                                    }
                                    catch (System.ArgumentException aex)
                                    {
                                        hiba(aex.Message + aex.StackTrace);
                                        if (cnt < 10)
                                        {
                                            cnt++;
                                            System.Threading.Thread.Sleep(1000);
                                        }
                                        else
                                        {
                                            throw aex;
                                        }
                                    }
                                    catch (WebException wex)
                                    {
                                        hiba(wex.Message + wex.StackTrace);
                                        if (cnt < 10)
                                        {
                                            cnt++;
                                            System.Threading.Thread.Sleep(1000);
                                        }
                                        else
                                        {
                                            throw wex;
                                        }
                                    }
                                }

                                {
                                    // A reply that is not XML is logged together with its raw text
                                    // and rethrown, ending the pass.
                                    XmlDocument doc1 = null;
                                    try
                                    {
                                        doc1 = new XmlDocument();
                                        doc1.LoadXml(sor);
                                    }
                                    catch (Exception ex)
                                    {
                                        hiba(ex.Message + ex.StackTrace);
                                        hiba(sor);
                                        throw ex;
                                    }

                                    var root1 = doc1.DocumentElement; //get back the root element

                                    //get back the result using xpath
                                    XmlNodeList maxidsorok = root1.SelectNodes("sorok/sor");//XPath



                                    // maxidek is replaced only when the reply lists at least one
                                    // sor; otherwise the table keeps its previous entries.
                                    if (maxidsorok.Count > 0)
                                    {
                                        listtable[cnt2b].maxidek = new List<maxidtype>();

                                        foreach (XmlNode xn1 in maxidsorok)
                                        {
                                            maxidtype gepmaxid = new maxidtype();
                                            gepmaxid.gepid = Convert.ToInt64(xn1.SelectSingleNode("gepid").InnerText);
                                            gepmaxid.raktarmaxid = Convert.ToInt64(xn1.SelectSingleNode("maxid").InnerText);

                                            if (gepmaxid.gepid == -100)
                                            {
                                                gepmaxid.minid = -1;
                                                gepmaxid.maxid = -1000000000;
                                            }
                                            else
                                            {
                                                gepmaxid.minid = (gepmaxid.gepid - 1) * 100000000;
                                                gepmaxid.maxid = gepmaxid.gepid * 100000000;
                                            }

                                            listtable[cnt2b].maxidek.Add(gepmaxid);
                                        }

                                    }


                                    // Local counterpart of raktarmaxid. One row, with gepid -100,
                                    // holds the lowest negative id, or -1. Then each positive
                                    // machine gets one UNION row with its highest id strictly
                                    // inside its range, or the range's lower bound when the range
                                    // is empty.
                                    query = "SELECT -100 as gepid, IFNULL( min(" + listtable[cnt2b].tablaid + "), -1)  as maxid FROM " + listtable[cnt2b].tablanev + " WHERE " + listtable[cnt2b].tablanev + "." + listtable[cnt2b].tablaid + "<0";

                                    for (int cnt1 = 0; cnt1 < listtable[cnt2b].maxidek.Count; cnt1++)
                                    {
                                        var gepid11 = listtable[cnt2b].maxidek[cnt1].gepid;
                                        if (gepid11 > 0)
                                        {
                                            // Example for gepid 3: the added row reports MAX(id)
                                            // over ids strictly between 200000000 and 300000000,
                                            // or 200000000 when there are none.
                                            query = query + " UNION SELECT " + gepid11.ToString() + " as gepid, IFNULL( max(" + listtable[cnt2b].tablaid + "), " + ((gepid11 - 1) * 100000000).ToString() + ")  as maxid FROM " + listtable[cnt2b].tablanev + " WHERE " + listtable[cnt2b].tablanev + "." + listtable[cnt2b].tablaid + ">" + ((gepid11 - 1) * 100000000).ToString() + " AND " + listtable[cnt2b].tablanev + "." + listtable[cnt2b].tablaid + "<" + (gepid11 * 100000000).ToString();
                                        }
                                    }
                                    using (MySqlCommand myCommand11 = new MySqlCommand(query, con))
                                    {
                                        using (MySqlDataReader reader = myCommand11.ExecuteReader())
                                        {
                                            while (reader.Read())
                                            {
                                                Int64 gepid11 = Convert.ToInt64(reader["gepid"]);
                                                for (int cnt1 = 0; cnt1 < listtable[cnt2b].maxidek.Count; cnt1++)
                                                {
                                                    if (listtable[cnt2b].maxidek[cnt1].gepid == gepid11)
                                                    {
                                                        // aktid takes the local value and aktidle the
                                                        // smaller of aktid and raktarmaxid.
                                                        listtable[cnt2b].maxidek[cnt1].aktid = Convert.ToInt64(reader["maxid"]);
                                                        if (listtable[cnt2b].maxidek[cnt1].aktid > listtable[cnt2b].maxidek[cnt1].raktarmaxid)
                                                        {
                                                            listtable[cnt2b].maxidek[cnt1].aktidle = listtable[cnt2b].maxidek[cnt1].raktarmaxid;
                                                        }
                                                        else
                                                        {
                                                            listtable[cnt2b].maxidek[cnt1].aktidle = listtable[cnt2b].maxidek[cnt1].aktid;
                                                        }
                                                    }
                                                }
                                            }
                                            reader.Close();
                                        }
                                    }



                                }








                            }
                        }

                        for (int cnt2b = 0; cnt2b < listtable.Count; cnt2b++)
                        {
                            //If the stock's maxid is ahead of ours (in the negative range -100: below ours), insert a placeholder row so the local id jumps forward
                            if (listtable[cnt2b].tablanev != "hazhoz_netpincer" && listtable[cnt2b].tablanev != "hazhoz_honlap" && listtable[cnt2b].tablanev != "hazhoz_wolt")
                            {

                                for (int cnt3 = 0; cnt3 < listtable[cnt2b].maxidek.Count; cnt3++)
                                {
                                    // For positive machines the test is aktid below raktarmaxid;
                                    // for -100 it is aktid above raktarmaxid. Example: gepid 2
                                    // with aktid 100000010 and raktarmaxid 100000025 inserts a row
                                    // holding only id 100000025 and sets aktid to it. The three
                                    // hazhoz tables are skipped.
                                    if (listtable[cnt2b].maxidek[cnt3].gepid == -100 ? listtable[cnt2b].maxidek[cnt3].aktid > listtable[cnt2b].maxidek[cnt3].raktarmaxid : listtable[cnt2b].maxidek[cnt3].aktid < listtable[cnt2b].maxidek[cnt3].raktarmaxid)
                                    {

                                        // The placeholder carries only the id, so every other
                                        // column takes its default. The upload filters on link
                                        // columns and the clean-up delete of NULL link columns
                                        // both act on such rows.
                                        query = "INSERT INTO " + listtable[cnt2b].tablanev + " (" + listtable[cnt2b].tablaid + ") VALUES (" + listtable[cnt2b].maxidek[cnt3].raktarmaxid.ToString() + ")";
                                        using (MySqlCommand myCommand15 = new MySqlCommand(query, con))
                                        {

                                            myCommand15.ExecuteNonQuery();

                                        }
                                        listtable[cnt2b].maxidek[cnt3].aktid = listtable[cnt2b].maxidek[cnt3].raktarmaxid;



                                    }
                                }
                            }
                        }


                        ideellenortipus2 idellenor = new ideellenortipus2();
                        List<ideellenortipus> mid = new List<ideellenortipus>();
                        ideellenortipus mid2 = new ideellenortipus();
                        // The same per-machine min and max query runs for every generic table.
                        // Besides aktid and aktidle, the values alone are collected in reader
                        // order as that table's report entry, without their gepid.
                        for (int cnt2b = 0; cnt2b < maxidmind.Count; cnt2b++)
                        {
                            query = "SELECT -100 as gepid, IFNULL( min(" + maxidmind[cnt2b].tablaid + "), -1)  as maxid FROM " + maxidmind[cnt2b].tablanev + " WHERE " + maxidmind[cnt2b].tablanev + "." + maxidmind[cnt2b].tablaid + "<0";

                            for (int cnt1 = 0; cnt1 < maxidmind[cnt2b].maxidek.Count; cnt1++)
                            {
                                var gepid11 = maxidmind[cnt2b].maxidek[cnt1].gepid;
                                if (gepid11 > 0)
                                {
                                    query = query + " UNION SELECT " + gepid11.ToString() + " as gepid, IFNULL( max(" + maxidmind[cnt2b].tablaid + "), " + ((gepid11 - 1) * 100000000).ToString() + ")  as maxid FROM " + maxidmind[cnt2b].tablanev + " WHERE " + maxidmind[cnt2b].tablanev + "." + maxidmind[cnt2b].tablaid + ">" + ((gepid11 - 1) * 100000000).ToString() + " AND " + maxidmind[cnt2b].tablanev + "." + maxidmind[cnt2b].tablaid + "<" + (gepid11 * 100000000).ToString();
                                }
                            }

                            ideellenortipus tablamaxidek = new ideellenortipus();
                            tablamaxidek.tablanev = maxidmind[cnt2b].tablanev;
                            tablamaxidek.tablaid = maxidmind[cnt2b].tablaid;
                            List<long> tartalom = new List<long>();


                            using (MySqlCommand myCommand11 = new MySqlCommand(query, con))
                            {
                                using (MySqlDataReader reader = myCommand11.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        tartalom.Add(Convert.ToInt64(reader["maxid"]));
                                        Int64 gepid11 = Convert.ToInt64(reader["gepid"]);
                                        for (int cnt1 = 0; cnt1 < maxidmind[cnt2b].maxidek.Count; cnt1++)
                                        {
                                            if (maxidmind[cnt2b].maxidek[cnt1].gepid == gepid11)
                                            {
                                                maxidmind[cnt2b].maxidek[cnt1].aktid = Convert.ToInt64(reader["maxid"]);
                                                if (maxidmind[cnt2b].maxidek[cnt1].aktid > maxidmind[cnt2b].maxidek[cnt1].raktarmaxid)
                                                {
                                                    maxidmind[cnt2b].maxidek[cnt1].aktidle = maxidmind[cnt2b].maxidek[cnt1].raktarmaxid;
                                                }
                                                else
                                                {
                                                    maxidmind[cnt2b].maxidek[cnt1].aktidle = maxidmind[cnt2b].maxidek[cnt1].aktid;
                                                }
                                            }
                                        }
                                    }
                                    reader.Close();
                                }
                            }



                            tablamaxidek.maxidek = tartalom;

                            mid.Add(tablamaxidek);

                        }
                        // A pseudo-table named maxmodos ends the report; it carries -1 here, while
                        // reports after a download batch carry that batch's highest mid.
                        mid2.tablaid = "maxmodos";
                        mid2.tablanev = "maxmodos";
                        mid2.maxidek = new List<long>();
                        mid2.maxidek.Add(-1);
                        mid.Add(mid2);
                        idellenor.mid = mid;
                        // ideellentipus 0 marks this first report of the pass; the reports after
                        // download batches send 1.
                        idellenor.ideellentipus = 0;
                        idellenor.apikey = apikey;
                        // Same three delivery maxima that hazhozmaxidek fills, computed inline
                        // here for the first report.
                        query = "SELECT IFNULL(MAX(hazhoznetpincerid), 0) AS maxid FROM hazhoz_netpincer WHERE hazhoznetpincerid  < 100000000";
                        using (MySqlCommand myCommand33 = new MySqlCommand(query, con))
                        {
                            using (MySqlDataReader reader = myCommand33.ExecuteReader())
                            {

                                while (reader.Read())
                                {
                                    idellenor.maxhazhoznetpincerid = Convert.ToInt64(reader["maxid"].ToString());

                                }
                            }
                        }
                        query = "SELECT IFNULL(MAX(hazhozwoltid), 0) AS maxid FROM hazhoz_wolt WHERE hazhozwoltid  < 100000000";
                        using (MySqlCommand myCommand33 = new MySqlCommand(query, con))
                        {
                            using (MySqlDataReader reader = myCommand33.ExecuteReader())
                            {

                                while (reader.Read())
                                {
                                    idellenor.maxhazhozwoltid = Convert.ToInt64(reader["maxid"].ToString());

                                }
                            }
                        }

                        query = "SELECT IFNULL(MAX(hazhozhonlapid), 0) AS maxid FROM hazhoz_honlap WHERE hazhozhonlapid  < 100000000";
                        using (MySqlCommand myCommand33 = new MySqlCommand(query, con))
                        {
                            using (MySqlDataReader reader = myCommand33.ExecuteReader())
                            {

                                while (reader.Read())
                                {
                                    idellenor.maxhazhozhonlapid = Convert.ToInt64(reader["maxid"].ToString());

                                }
                            }
                        }


                        // The whole report is serialised as JSON between <BOF>002 and <EOF> and
                        // sent as the data field.
                        poststring = "data=<BOF>002"+JsonConvert.SerializeObject(idellenor)+"<EOF>";

                        HttpWebRequest req5 = WebRequest.Create(Program.Szerver("https://api.possync.example/v30/ideellenor.php")) as HttpWebRequest;
                        req5.CookieContainer = cookieContainer;
                        req5.Method = "POST";
                        req5.KeepAlive = true;
                        req5.ContentType = "application/x-www-form-urlencoded";
                        req5.Timeout = 25000;


                        cnt = 0;
                        cnt2 = 0;
                        // Up to 11 attempts with a one-second pause and no logging; the 11th
                        // failure is rethrown to the outer catch.
                        while (cnt < 11 && cnt2 == 0)
                        {
                            if (cnt > 0) req5 = keresmasolat(req5);
                            try
                            {
                                using (var stream = req5.GetRequestStream())
                                using (var writer = new StreamWriter(stream, System.Text.Encoding.Default))
                                {
                                    writer.Write(poststring);
                                }
                                sor = "";
                                using (var stream = req5.GetResponse().GetResponseStream())
                                using (var reader = new StreamReader(stream, System.Text.Encoding.Default))
                                {
                                    sor = reader.ReadToEnd();
                                }
                                cnt2 = 1;
                            }
                            catch (System.ArgumentException aex)
                            {
                                if (cnt < 10)
                                {
                                    cnt++;
                                    System.Threading.Thread.Sleep(1000);
                                }
                                else
                                {
                                    throw aex;
                                }
                            }
                            catch (WebException wex)
                            {
                                if (cnt < 10)
                                {
                                    cnt++;
                                    System.Threading.Thread.Sleep(1000);
                                }
                                else
                                {
                                    throw wex;
                                }
                            }
                        }
                        if (debug == "1")
                        {
                            serverlogg("===> ideellenor " + sor);
                        }
                        // Only the exact reply "ok" continues; anything else is logged and ends
                        // the pass before any download.
                        if (sor != "ok")
                        {
                            hiba(sor);
                            return;
                        }

                        //Download of changes from the server
                        int vanmeg = 1;
                        // Every generic table is sent as a [name, id column] pair; Json.NET writes
                        // the two-dimensional array as nested arrays, such as [["t","tid"]].
                        string[,] szinkrontablak = new string[maxidmind.Count, 2];
                        for (int tablaszam = 0; tablaszam < maxidmind.Count; tablaszam++)
                        {
                            szinkrontablak[tablaszam, 0] = maxidmind[tablaszam].tablanev;
                            szinkrontablak[tablaszam, 1] = maxidmind[tablaszam].tablaid;
                        }
                        // Download loop: each round asks szinkronle2054 for changed rows, applies
                        // them and then reports the new local ids. A round with fewer than 100
                        // rows, or none, is the last. If the server sends 100 per round, 250
                        // pending rows arrive as 100, 100 and 50.
                        while (vanmeg == 1)
                        {
                            List<ideellenortipus20> valtozotttablak = new List<ideellenortipus20>();
                            HttpWebRequest req6 = WebRequest.Create(Program.Szerver("https://api.possync.example/v30/szinkronle2054.php")) as HttpWebRequest;
                            req6.Accept = "application/json";
                            req6.Method = "POST";
                            req6.CookieContainer = cookieContainer;
                            req6.KeepAlive = true;
                            req6.ContentType = "application/x-www-form-urlencoded";
                            req6.Timeout = 35000;
                            poststring = "szinkrontablak=" + JsonConvert.SerializeObject(szinkrontablak) + "&apikey=" + apikey;
                            if (debug == "1")
                            {
                                serverlogg("===> szinkronle " + kulcsnelkul(poststring, apikey));
                            }
                            // Sent by postkuldes without error logging. The reply must be XML with
                            // <sorok><sor> rows; otherwise LoadXml throws and the pass ends in the
                            // outer catch.
                            sor = postkuldes(req6, poststring, false);
                            if (debug == "1")
                            {
                                serverlogg("<=== szinkronle " + sor);
                            }
                            XmlDocument ledoc = new XmlDocument();
                            ledoc.LoadXml(sor);
                            XmlNodeList lesorok = ledoc.DocumentElement.SelectNodes("sorok/sor");
                            // maxmid tracks the highest mid in this batch, -1 if none parses, and
                            // is reported back as the maxmodos value.
                            long maxmid = -1;
                            if (lesorok.Count > 0)
                            {
                                tableadd += lesorok.Count;
                                if (lesorok.Count < 100) vanmeg = 0;
                                // All rows of a batch are applied in one transaction. Any
                                // exception rolls it back, logs the error with the last query text
                                // and ends the pass, so a batch lands wholly or not at all.
                                using (MySqlTransaction sqlTransaction = con.BeginTransaction())
                                {
                                    try
                                    {
                                        foreach (XmlNode xn in lesorok)
                                        {
                                            // Each sor carries tablanev, tablaid (the id column
                                            // name), tipus, mid and an adatok element with one
                                            // child per field. For tables other than settings,
                                            // tipus 0 inserts, 1 updates and anything else changes
                                            // nothing.
                                            XmlNode adatok = xn.SelectSingleNode("adatok");
                                            string tablanev = xn.SelectSingleNode("tablanev").InnerText;
                                            string tablaid = xn.SelectSingleNode("tablaid").InnerText;
                                            string tipus = xn.SelectSingleNode("tipus").InnerText;
                                            string midszoveg = xn.SelectSingleNode("mid").InnerText;
                                            mezonevekbetolt(tablanev, con);
                                            long midszam = -1;
                                            try
                                            {
                                                midszam = Convert.ToInt64(midszoveg);
                                            }
                                            catch { }
                                            if (midszam > maxmid) maxmid = midszam;
                                            Dictionary<string, string> ertekek = new Dictionary<string, string>();
                                            // Only fields whose name matches a local column,
                                            // ignoring case, and that are not modo are kept;
                                            // unknown fields are dropped without notice, and a
                                            // repeated name overwrites the earlier value.
                                            foreach (XmlNode mezo in adatok)
                                            {
                                                int vanmezo = 0;
                                                for (int mi = 0; mi < mezonevek2[tablanev].Length && vanmezo == 0; mi++)
                                                {
                                                    if (mezo.Name.ToLower() == mezonevek2[tablanev][mi].ToLower()) vanmezo = 1;
                                                }
                                                if (mezo.Name != "modo" && vanmezo == 1)
                                                {
                                                    // The switch key is the table name followed by the
                                                    // field name. These cases are therefore the fejlec,
                                                    // fejlec2, lablec and szamlainfo fields of helyszin,
                                                    // decoded from Base64 as UTF-8. Every other value is
                                                    // stored through ekezetconvert_vissza.
                                                    switch (tablanev + mezo.Name)
                                                    {
                                                        case "helyszinfejlec":
                                                        case "helyszinfejlec2":
                                                        case "helyszinlablec":
                                                        case "helyszinszamlainfo":
                                                            ertekek[mezo.Name] = Base64Decode(mezo.InnerText);
                                                            break;
                                                        default:
                                                            ertekek[mezo.Name] = ekezetconvert_vissza(mezo.InnerText);
                                                            break;
                                                    }
                                                }
                                            }
                                            // settings rows are matched on var and gep_id rather
                                            // than by id. An update that affects no row is
                                            // followed by an insert and a second update, which
                                            // sets modo to 1. The row must carry var, value and
                                            // gep_id, or the lookup throws and the batch rolls
                                            // back. settings is not reported afterwards.
                                            if (tablanev == "settings")
                                            {
                                                int erintett = 0;
                                                query = "UPDATE settings SET modo = 1, value = @value where var = @var AND gep_id=@gep_id";
                                                using (MySqlCommand cmdset = new MySqlCommand(query, con, sqlTransaction))
                                                {
                                                    cmdset.Parameters.AddWithValue("@var", ertekek["var"]);
                                                    cmdset.Parameters.AddWithValue("@value", ertekek["value"]);
                                                    cmdset.Parameters.AddWithValue("@gep_id", ertekek["gep_id"]);
                                                    erintett = cmdset.ExecuteNonQuery();
                                                }
                                                if (erintett == 0)
                                                {
                                                    query = "INSERT INTO settings (var, value, gep_id) VALUES (@var, @value, @gep_id)";
                                                    using (MySqlCommand cmdset = new MySqlCommand(query, con, sqlTransaction))
                                                    {
                                                        cmdset.Parameters.AddWithValue("@var", ertekek["var"]);
                                                        cmdset.Parameters.AddWithValue("@value", ertekek["value"]);
                                                        cmdset.Parameters.AddWithValue("@gep_id", ertekek["gep_id"]);
                                                        cmdset.ExecuteNonQuery();
                                                    }
                                                    query = "UPDATE settings SET modo = 1, value = @value where var = @var AND gep_id=@gep_id";
                                                    using (MySqlCommand cmdset = new MySqlCommand(query, con, sqlTransaction))
                                                    {
                                                        cmdset.Parameters.AddWithValue("@var", ertekek["var"]);
                                                        cmdset.Parameters.AddWithValue("@value", ertekek["value"]);
                                                        cmdset.Parameters.AddWithValue("@gep_id", ertekek["gep_id"]);
                                                        cmdset.ExecuteNonQuery();
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Records each table touched in this batch once, so
                                                // only those have their local max ids re-read and
                                                // reported after the commit.
                                                int volt = 0;
                                                for (int vi = 0; vi < valtozotttablak.Count && volt == 0; vi++)
                                                {
                                                    if (valtozotttablak[vi].tablanev == tablanev) volt = 1;
                                                }
                                                if (volt == 0)
                                                {
                                                    valtozotttablak.Add(new ideellenortipus20 { tablaid = tablaid, tablanev = tablanev });
                                                }
                                                // Insert with one parameter per received field,
                                                // named after the field, plus modo set to NULL; an
                                                // empty string is stored as NULL. Example: fields a
                                                // and b give INSERT INTO `t` (a,b,modo) VALUES
                                                // (@a,@b,null).
                                                if (tipus == "0")
                                                {
                                                    query = "INSERT INTO " + azonosito(tablanev) + " (";
                                                    string ertekparam = "";
                                                    foreach (KeyValuePair<string, string> kv in ertekek)
                                                    {
                                                        query += kv.Key + ",";
                                                        ertekparam += "@" + kv.Key + ",";
                                                    }
                                                    query += "modo) VALUES (" + ertekparam + "null)";
                                                    try
                                                    {
                                                        using (MySqlCommand cmdins = new MySqlCommand(query, con, sqlTransaction))
                                                        {
                                                            foreach (KeyValuePair<string, string> kv in ertekek)
                                                            {
                                                                if (kv.Value == "") cmdins.Parameters.AddWithValue("@" + kv.Key, System.DBNull.Value);
                                                                else cmdins.Parameters.AddWithValue("@" + kv.Key, kv.Value);
                                                            }
                                                            cmdins.ExecuteNonQuery();
                                                        }
                                                    }
                                                    catch (MySqlException mex)
                                                    {
                                                        // MySQL error 1062 is a duplicate key. tipus then
                                                        // becomes "3", which the update branch does not
                                                        // match, so the row is skipped and the batch goes
                                                        // on. Any other MySQL error logs the query and every
                                                        // field value, then rethrows and rolls back the
                                                        // batch.
                                                        if (mex.Number == 1062)
                                                        {
                                                            tipus = "3";
                                                        }
                                                        else
                                                        {
                                                            string mezok = "";
                                                            foreach (KeyValuePair<string, string> kv in ertekek)
                                                            {
                                                                mezok += kv.Key + ":" + kv.Value + "\n";
                                                            }
                                                            hiba(query + mezok + mex.Number.ToString() + mex.StackTrace + mex.Message);
                                                            throw mex;
                                                        }
                                                    }
                                                }
                                                // Updates every received field plus modo=1, matched
                                                // on the id column with the received value of that
                                                // same field. The row must include its id field or
                                                // the lookup throws. An update matching no local row
                                                // changes nothing and raises no error.
                                                if (tipus == "1")
                                                {
                                                    query = "UPDATE " + azonosito(tablanev) + " SET modo=1";
                                                    foreach (KeyValuePair<string, string> kv in ertekek)
                                                    {
                                                        query += "," + kv.Key + "=@" + kv.Key;
                                                    }
                                                    query += " WHERE " + azonosito(tablaid) + "=@kulcsertek";
                                                    using (MySqlCommand cmdupd = new MySqlCommand(query, con, sqlTransaction))
                                                    {
                                                        foreach (KeyValuePair<string, string> kv in ertekek)
                                                        {
                                                            if (kv.Value == "") cmdupd.Parameters.AddWithValue("@" + kv.Key, System.DBNull.Value);
                                                            else cmdupd.Parameters.AddWithValue("@" + kv.Key, kv.Value);
                                                        }
                                                        cmdupd.Parameters.AddWithValue("@kulcsertek", ertekek[tablaid]);
                                                        cmdupd.ExecuteNonQuery();
                                                    }
                                                }
                                            }
                                        }
                                        // The commit comes before the report, so the ids sent next
                                        // already include this batch.
                                        sqlTransaction.Commit();
                                    }
                                    catch (Exception ex)
                                    {
                                        sqlTransaction.Rollback();
                                        hiba(ex.Message + ex.StackTrace + query);
                                        return;
                                    }

                                    // Fresh report for this batch. Only tables changed in it are
                                    // re-queried with the same per-machine min and max query; this
                                    // updates aktid and leaves aktidle as it was. The report adds
                                    // the delivery maxima, the batch's maxmid under maxmodos, and
                                    // ideellentipus 1.
                                    idellenor = new ideellenortipus2();
                                    mid = new List<ideellenortipus>();
                                    mid2 = new ideellenortipus();
                                    for (int cnt2b = 0; cnt2b < maxidmind.Count; cnt2b++)
                                    {
                                        int valtozott = 0;
                                        for (int vi = 0; vi < valtozotttablak.Count; vi++)
                                        {
                                            if (valtozotttablak[vi].tablanev == maxidmind[cnt2b].tablanev)
                                            {
                                                valtozott = 1;
                                            }
                                        }
                                        if (valtozott == 1)
                                        {
                                            query = "SELECT -100 as gepid, IFNULL( min(" + maxidmind[cnt2b].tablaid + "), -1)  as maxid FROM " + maxidmind[cnt2b].tablanev + " WHERE " + maxidmind[cnt2b].tablanev + "." + maxidmind[cnt2b].tablaid + "<0";
                                            for (int cnt1 = 0; cnt1 < maxidmind[cnt2b].maxidek.Count; cnt1++)
                                            {
                                                var gepid12 = maxidmind[cnt2b].maxidek[cnt1].gepid;
                                                if (gepid12 > 0)
                                                {
                                                    query = query + " UNION SELECT " + gepid12.ToString() + " as gepid, IFNULL( max(" + maxidmind[cnt2b].tablaid + "), " + ((gepid12 - 1) * 100000000).ToString() + ")  as maxid FROM " + maxidmind[cnt2b].tablanev + " WHERE " + maxidmind[cnt2b].tablanev + "." + maxidmind[cnt2b].tablaid + ">" + ((gepid12 - 1) * 100000000).ToString() + " AND " + maxidmind[cnt2b].tablanev + "." + maxidmind[cnt2b].tablaid + "<" + (gepid12 * 100000000).ToString();
                                                }
                                            }
                                            ideellenortipus tablamaxidek = new ideellenortipus();
                                            tablamaxidek.tablanev = maxidmind[cnt2b].tablanev;
                                            tablamaxidek.tablaid = maxidmind[cnt2b].tablaid;
                                            List<long> tartalom2 = new List<long>();
                                            using (MySqlCommand myCommand12 = new MySqlCommand(query, con))
                                            {
                                                using (MySqlDataReader reader = myCommand12.ExecuteReader())
                                                {
                                                    while (reader.Read())
                                                    {
                                                        Int64 gepid12 = Convert.ToInt64(reader["gepid"]);
                                                        for (int cnt1 = 0; cnt1 < maxidmind[cnt2b].maxidek.Count; cnt1++)
                                                        {
                                                            if (maxidmind[cnt2b].maxidek[cnt1].gepid == gepid12)
                                                            {
                                                                maxidmind[cnt2b].maxidek[cnt1].aktid = Convert.ToInt64(reader["maxid"]);
                                                            }
                                                        }
                                                        tartalom2.Add(Convert.ToInt64(reader["maxid"]));
                                                    }
                                                }
                                            }
                                            tablamaxidek.maxidek = tartalom2;
                                            mid.Add(tablamaxidek);
                                        }
                                    }
                                    hazhozmaxidek(con, idellenor);
                                    mid2.tablaid = "maxmodos";
                                    mid2.tablanev = "maxmodos";
                                    mid2.maxidek = new List<long>();
                                    mid2.maxidek.Add(maxmid);
                                    mid.Add(mid2);
                                    idellenor.mid = mid;
                                    idellenor.ideellentipus = 1;
                                    idellenor.apikey = apikey;
                                    poststring = "data=<BOF>002" + JsonConvert.SerializeObject(idellenor) + "<EOF>";
                                    // Sent through postkuldes; a reply other than "ok" is logged
                                    // and ends the pass, leaving further download rounds and the
                                    // whole upload for the next tick.
                                    HttpWebRequest req7 = WebRequest.Create(Program.Szerver("https://api.possync.example/v30/ideellenor.php")) as HttpWebRequest;
                                    req7.Method = "POST";
                                    req7.CookieContainer = cookieContainer;
                                    req7.ContentType = "application/x-www-form-urlencoded";
                                    req7.Timeout = 25000;
                                    if (debug == "1")
                                    {
                                        serverlogg("===> ideellenor " + kulcsnelkul(poststring, apikey));
                                    }
                                    sor = postkuldes(req7, poststring, false);
                                    if (debug == "1")
                                    {
                                        serverlogg("<=== ideellenor " + sor);
                                    }
                                    if (sor != "ok")
                                    {
                                        hiba(sor);
                                        return;
                                    }
                                }
                            }
                            else
                            {
                                // An empty batch ends the download loop.
                                vanmeg = 0;
                            }
                        }

                        // Value of the repoharvisszavaltoqr setting for gep_id -1, "0" when that
                        // row does not exist; it is copied into the header of every upload
                        // document.
                        string repoharvisszavaltoqr = "0";
                        query = "SELECT IFNULL(value, 0) as value FROM settings WHERE var = 'repoharvisszavaltoqr' AND gep_id = -1";
                        using (MySqlCommand myCommand60 = new MySqlCommand(query, con))
                        {
                            using (MySqlDataReader reader = myCommand60.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    repoharvisszavaltoqr = reader["value"].ToString();
                                }
                            }
                        }

                        //Upload of local changes
                        long utolsomodositasle = maxmodositasle;
                        // utolsomodositasle starts at the last acknowledged change id and advances
                        // with every change-log entry read, across all upload rounds of the pass;
                        // vanmeg now drives the upload loop.
                        vanmeg = 1;
                        // Upload loop: each round fills one document with up to about 100 rows.
                        // Order: new rows of generic tables, new rows of listtable tables, rows of
                        // closed orders carried in torolhetoek_total, then rows named by the
                        // change log. After posting, the server maxima of the tables sent are
                        // refreshed, so the next round continues above them.
                        while (vanmeg == 1)
                        {
                            List<ideellenortipus20> feltoltotttablak = new List<ideellenortipus20>();
                            List<ideellenortipus20> feltoltotttablak2 = new List<ideellenortipus20>();
                            int sordb = 0;
                            XmlDocument feldoc = new XmlDocument();
                            // Document layout: an XML declaration, then <szinkronfel> holding
                            // apikey, repoharvisszavaltoqr and a <mids> list that sorxml fills
                            // with one <mid> per row.
                            XmlNode deklaracio = feldoc.CreateXmlDeclaration("1.0", "UTF-8", "yes");
                            feldoc.AppendChild(deklaracio);
                            XmlNode szinkronfel = feldoc.CreateElement("szinkronfel");
                            feldoc.AppendChild(szinkronfel);
                            XmlNode apikeynode = feldoc.CreateElement("apikey");
                            apikeynode.InnerText = apikey;
                            szinkronfel.AppendChild(apikeynode);
                            XmlNode repohnode = feldoc.CreateElement("repoharvisszavaltoqr");
                            repohnode.InnerText = repoharvisszavaltoqr;
                            szinkronfel.AppendChild(repohnode);
                            XmlNode mids = feldoc.CreateElement("mids");
                            szinkronfel.AppendChild(mids);

                            for (int cnt2b = 0; cnt2b < maxidmind.Count && sordb < 100; cnt2b++)
                            {
                                // settings rows are never uploaded by this path. A generic table
                                // is read only when some machine has aktid above raktarmaxid,
                                // meaning local rows the server does not hold yet.
                                if (maxidmind[cnt2b].tablanev != "settings")
                                {
                                    int kell = 0;
                                    for (int cnt1 = 0; cnt1 < maxidmind[cnt2b].maxidek.Count && kell == 0; cnt1++)
                                    {
                                        if (maxidmind[cnt2b].maxidek[cnt1].aktid > maxidmind[cnt2b].maxidek[cnt1].raktarmaxid)
                                        {
                                            kell = 1;
                                        }
                                    }
                                    if (kell == 1)
                                    {
                                        string tablanev = maxidmind[cnt2b].tablanev;
                                        string tablaid = maxidmind[cnt2b].tablaid;
                                        int volt = 0;
                                        for (int vi = 0; vi < feltoltotttablak.Count && volt == 0; vi++)
                                        {
                                            if (feltoltotttablak[vi].tablanev == tablanev) volt = 1;
                                        }
                                        if (volt == 0)
                                        {
                                            feltoltotttablak.Add(new ideellenortipus20 { tablaid = tablaid, tablanev = tablanev });
                                        }
                                        mezonevekbetolt(tablanev, con);
                                        // The cached column list is the SELECT list, so sorxml
                                        // finds every column it expects in the reader.
                                        query = "SELECT " + mezonevek[tablanev] + " FROM " + tablanev + " WHERE ";
                                        int feltetel = 0;
                                        for (int cnt1 = 0; cnt1 < maxidmind[cnt2b].maxidek.Count; cnt1++)
                                        {
                                            if (maxidmind[cnt2b].maxidek[cnt1].aktid > maxidmind[cnt2b].maxidek[cnt1].raktarmaxid)
                                            {
                                                if (feltetel > 0) query += " OR ";
                                                // One range per lagging machine, above raktarmaxid
                                                // and up to aktid. Example: raktarmaxid 100000020
                                                // and aktid 100000023 select ids 100000021 to
                                                // 100000023 in id order. Reading stops once the
                                                // document holds 100 rows; the rest follow in a
                                                // later round, after raktarmaxid is refreshed.
                                                query += "(" + tablaid + ">" + maxidmind[cnt2b].maxidek[cnt1].raktarmaxid.ToString() + " AND " + tablaid + " <= " + maxidmind[cnt2b].maxidek[cnt1].aktid.ToString() + ") ";
                                                feltetel++;
                                            }
                                        }
                                        query += " ORDER BY " + tablaid;
                                        using (MySqlCommand myCommand61 = new MySqlCommand(query, con))
                                        {
                                            using (MySqlDataReader reader = myCommand61.ExecuteReader())
                                            {
                                                while (reader.Read() && sordb < 100)
                                                {
                                                    // munkanap rows pass through munkanapfigyeles first,
                                                    // which records the workday ids used by the fogyas3
                                                    // step; rows go out as tipus 0 with modositasid -1.
                                                    munkanapfigyeles(reader, tablanev, ref nyitottmunkanapid, ref zartmunkanapid);
                                                    mids.AppendChild(sorxml(feldoc, reader, tablanev, tablaid, "0", "-1"));
                                                    sordb++;
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            for (int cnt2b = 0; cnt2b < listtable.Count && sordb < 100; cnt2b++)
                            {
                                int kell = 0;
                                // vip_tranzakcio is selected by state rather than by id: it needs
                                // uploading whenever a row has ugyfel_id set and fullsynced NULL,
                                // and its query below has no id range. The server's reply later
                                // sets fullsynced on the rows it lists.
                                if (listtable[cnt2b].tablanev == "vip_tranzakcio")
                                {
                                    query = "SELECT IFNULL( COUNT(*), 0) as sordarab from vip_tranzakcio WHERE ugyfel_id is not null AND fullsynced IS NULL  ";
                                    using (MySqlCommand myCommand62 = new MySqlCommand(query, con))
                                    {
                                        using (MySqlDataReader reader = myCommand62.ExecuteReader())
                                        {
                                            while (reader.Read() && sordb < 100)
                                            {
                                                int sordarab = Convert.ToInt32(reader["sordarab"].ToString());
                                                if (sordarab > 0) kell = 1;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    for (int cnt1 = 0; cnt1 < listtable[cnt2b].maxidek.Count && kell == 0; cnt1++)
                                    {
                                        if (listtable[cnt2b].maxidek[cnt1].aktid > listtable[cnt2b].maxidek[cnt1].raktarmaxid)
                                        {
                                            kell = 1;
                                        }
                                    }
                                }
                                if (kell == 1)
                                {
                                    string tablanev = listtable[cnt2b].tablanev;
                                    string tablaid = listtable[cnt2b].tablaid;
                                    int volt = 0;
                                    for (int vi = 0; vi < feltoltotttablak2.Count && volt == 0; vi++)
                                    {
                                        if (feltoltotttablak2[vi].tablanev == tablanev) volt = 1;
                                    }
                                    if (volt == 0)
                                    {
                                        feltoltotttablak2.Add(new ideellenortipus20 { tablaid = tablaid, tablanev = tablanev });
                                    }
                                    mezonevekbetolt(tablanev, con);
                                    query = "SELECT " + mezonevek[tablanev] + " FROM " + tablanev + " WHERE ";
                                    // These filters leave out rows whose link column is NULL, such
                                    // as id-only placeholder rows where that column has no
                                    // default. They also leave out rendeles_szamlak rows whose
                                    // munkanap_id is NULL or 0. Each filter ends in AND except the
                                    // vip_tranzakcio one, since that table gets no range clause.
                                    if (tablanev == "asztal_rendeles") query += " munkanap_id is not null AND ";
                                    if (tablanev == "rendeles") query += " asztal_rendeles_id is not null AND ";
                                    if (tablanev == "rendeles_kifizetes") query += " asztal_rendeles_id is not null AND ";
                                    if (tablanev == "borravalo") query += " asztal_rendeles_id is not null AND ";
                                    if (tablanev == "vip_tranzakcio") query += " ugyfel_id is not null AND fullsynced IS NULL  ";
                                    if (tablanev == "rendeles_szamlak") query += " IFNULL(rendeles_szamlak.munkanap_id, 0) != 0 AND ";
                                    if (tablanev == "rendeles_blokk") query += " asztalrendeles_id is not null AND ";
                                    if (tablanev == "asztal_rendeles_szamlak") query += " x_asztal_rendeles_id is not null AND ";
                                    if (tablanev == "storno") query += " rendeles_id is not null AND ";
                                    if (tablanev == "tulajdonsag_vendeg") query += " asztalrendeles_id is not null AND ";
                                    if (tablanev == "asztal_rendeles_nevek") query += " asztal_rendeles_id is not null AND ";
                                    if (tablanev == "fruitlog") query += " munkanap_id is not null AND ";
                                    if (tablanev == "hazhoz_wolt") query += " transactionid is not null AND ";
                                    if (tablanev == "hazhoz_netpincer") query += " transactionid is not null AND ";
                                    if (tablanev == "rendeles_modositok") query += " rendeles_id is not null AND ";
                                    if (tablanev != "vip_tranzakcio")
                                    {
                                        query += " (";
                                        int feltetel = 0;
                                        for (int cnt1 = 0; cnt1 < listtable[cnt2b].maxidek.Count; cnt1++)
                                        {
                                            if (listtable[cnt2b].maxidek[cnt1].aktid > listtable[cnt2b].maxidek[cnt1].raktarmaxid)
                                            {
                                                if (feltetel > 0) query += " OR ";
                                                query += "(" + tablaid + ">" + listtable[cnt2b].maxidek[cnt1].raktarmaxid.ToString() + " AND " + tablaid + " <= " + listtable[cnt2b].maxidek[cnt1].aktid.ToString() + ") ";
                                                feltetel++;
                                            }
                                        }
                                        query += ") ";
                                    }
                                    query += " ORDER BY " + tablaid;
                                    using (MySqlCommand myCommand63 = new MySqlCommand(query, con))
                                    {
                                        using (MySqlDataReader reader = myCommand63.ExecuteReader())
                                        {
                                            while (reader.Read() && sordb < 100)
                                            {
                                                mids.AppendChild(sorxml(feldoc, reader, tablanev, tablaid, "0", "-1"));
                                                sordb++;
                                            }
                                        }
                                    }
                                }
                            }

                            // Closed orders left from the previous clean-up are re-sent, walking
                            // the list from its end. For every maxidmind2 table except the three
                            // hazhoz ones, rows of that order with id strictly between a machine's
                            // minid and raktarmaxid go out as tipus 3. Those are rows the server
                            // already holds. The id is then removed; sordb is checked only before
                            // each order, so a round can exceed 100.
                            if (torolhetoek_total.Count > 0)
                            {
                                for (int ti = torolhetoek_total.Count - 1; ti >= 0 && sordb < 100; ti--)
                                {
                                    for (int cnt2b = 0; cnt2b < listtable.Count; cnt2b++)
                                    {
                                        int kell = 0;
                                        for (int vi = 0; vi < maxidmind2.Count && kell == 0; vi++)
                                        {
                                            if (maxidmind2[vi].tablanev == listtable[cnt2b].tablanev) kell = 1;
                                        }
                                        if (kell == 1)
                                        {
                                            string tablanev = listtable[cnt2b].tablanev;
                                            if (tablanev != "hazhoz_wolt" && tablanev != "hazhoz_netpincer" && tablanev != "hazhoz_honlap")
                                            {
                                                string tablaid = listtable[cnt2b].tablaid;
                                                long asztalrendid = torolhetoek_total[ti];
                                                int volt = 0;
                                                for (int vi = 0; vi < feltoltotttablak2.Count && volt == 0; vi++)
                                                {
                                                    if (feltoltotttablak2[vi].tablanev == tablanev) volt = 1;
                                                }
                                                if (volt == 0)
                                                {
                                                    feltoltotttablak2.Add(new ideellenortipus20 { tablaid = tablaid, tablanev = tablanev });
                                                }
                                                mezonevekbetolt(tablanev, con);
                                                query = "SELECT " + mezonevek[tablanev] + " FROM " + tablanev + " WHERE ";
                                                // Each table is tied to the order through its own
                                                // link column, rendeles_modositok through
                                                // asztal_rendeles_id; the negative -100 entry is
                                                // left out of the id ranges.
                                                if (tablanev == "rendeles_szamlak_afa") query += " szamla_afaszamlakid is not null AND szamla_afaasztalrendelesid = '" + asztalrendid.ToString() + "' AND ";
                                                if (tablanev == "asztal_rendeles") query += " munkanap_id is not null AND asztalrendelesid = '" + asztalrendid.ToString() + "' AND ";
                                                if (tablanev == "rendeles") query += " asztal_rendeles_id is not null AND asztal_rendeles_id = '" + asztalrendid.ToString() + "' AND ";
                                                if (tablanev == "rendeles_kifizetes") query += " asztal_rendeles_id is not null AND asztal_rendeles_id = '" + asztalrendid.ToString() + "' AND ";
                                                if (tablanev == "borravalo") query += " asztal_rendeles_id is not null AND asztal_rendeles_id = '" + asztalrendid.ToString() + "' AND ";
                                                if (tablanev == "vip_tranzakcio") query += " ugyfel_id is not null AND fullsynced IS NULL AND asztalrendeles_id = '" + asztalrendid.ToString() + "' AND ";
                                                if (tablanev == "rendeles_szamlak") query += "IFNULL(rendeles_szamlak.munkanap_id, 0) != 0 AND sz_asztal_rendeles_id = '" + asztalrendid.ToString() + "' AND ";
                                                if (tablanev == "rendeles_blokk") query += " asztalrendeles_id is not null AND asztalrendeles_id = '" + asztalrendid.ToString() + "' AND ";
                                                if (tablanev == "asztal_rendeles_szamlak") query += " x_asztal_rendeles_id is not null AND x_asztal_rendeles_id = '" + asztalrendid.ToString() + "' AND ";
                                                if (tablanev == "rendeles_modositok") query += " rendeles_id is not null AND asztal_rendeles_id = '" + asztalrendid.ToString() + "' AND ";
                                                query += " (";
                                                int feltetel = 0;
                                                for (int cnt1 = 0; cnt1 < listtable[cnt2b].maxidek.Count; cnt1++)
                                                {
                                                    if (listtable[cnt2b].maxidek[cnt1].gepid != -100)
                                                    {
                                                        if (feltetel > 0) query += " OR ";
                                                        query += "(" + tablaid + ">" + listtable[cnt2b].maxidek[cnt1].minid.ToString() + " AND " + tablaid + " < " + listtable[cnt2b].maxidek[cnt1].raktarmaxid.ToString() + ") ";
                                                        feltetel++;
                                                    }
                                                }
                                                query += ") ";
                                                query += " ORDER BY " + tablaid;
                                                using (MySqlCommand myCommand64 = new MySqlCommand(query, con))
                                                {
                                                    using (MySqlDataReader reader = myCommand64.ExecuteReader())
                                                    {
                                                        while (reader.Read())
                                                        {
                                                            // tipus 3 marks rows re-sent for a closed order;
                                                            // modositasid stays -1.
                                                            mids.AppendChild(sorxml(feldoc, reader, tablanev, tablaid, "3", "-1"));
                                                            sordb++;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    torolhetoek_total.RemoveAt(ti);
                                }
                            }

                            // Change-log step: reads one modositas entry at a time, oldest first,
                            // whose gep_id is not 1 and whose id is above utolsomodositasle and at
                            // most maxmodositasid. The row it names is fetched by id with the same
                            // per-table filters. utolsomodositasle advances even when that row is
                            // gone or filtered out, so such a change is passed over for the rest
                            // of the pass.
                            string modtablanev = "";
                            string modtablaid = "";
                            long modtablaidszam = -1;
                            int vanmodositas = 1;
                            while (vanmodositas == 1 && sordb < 100)
                            {
                                query = "SELECT modositasid, tablanev, modositas.tablaid, tablaid_szam FROM modositas WHERE gep_id != 1 AND modositasid <= '" + maxmodositasid.ToString() + "' AND modositasid > '" + utolsomodositasle.ToString() + "' ORDER BY modositasid LIMIT 1";
                                using (MySqlCommand myCommand65 = new MySqlCommand(query, con))
                                {
                                    using (MySqlDataReader reader = myCommand65.ExecuteReader())
                                    {
                                        if (reader.HasRows)
                                        {
                                            reader.Read();
                                            modtablanev = reader["tablanev"].ToString();
                                            modtablaid = reader["tablaid"].ToString();
                                            modtablaidszam = Convert.ToInt64(reader["tablaid_szam"]);
                                            utolsomodositasle = Convert.ToInt64(reader["modositasid"]);
                                        }
                                        else
                                        {
                                            modtablaidszam = -1;
                                        }
                                    }
                                }
                                // tablaid_szam is the changed row's id and tablaid its id column;
                                // -1 means no entry was left and ends the step.
                                if (modtablaidszam != -1)
                                {
                                    mezonevekbetolt(modtablanev, con);
                                    query = "SELECT " + mezonevek[modtablanev] + " FROM " + modtablanev + " WHERE " + modtablaid + " = " + modtablaidszam.ToString();
                                    if (modtablanev == "asztal_rendeles") query += " AND munkanap_id is not null ";
                                    if (modtablanev == "rendeles") query += " AND asztal_rendeles_id is not null ";
                                    if (modtablanev == "rendeles_kifizetes") query += " AND asztal_rendeles_id is not null ";
                                    if (modtablanev == "borravalo") query += " AND asztal_rendeles_id is not null ";
                                    if (modtablanev == "vip_tranzakcio") query += " AND ugyfel_id is not null AND fullsynced IS NULL ";
                                    if (modtablanev == "rendeles_szamlak") query += " AND IFNULL(rendeles_szamlak.munkanap_id, 0) != 0 ";
                                    if (modtablanev == "rendeles_blokk") query += " AND asztalrendeles_id is not null ";
                                    if (modtablanev == "asztal_rendeles_szamlak") query += " AND x_asztal_rendeles_id is not null ";
                                    if (modtablanev == "storno") query += " AND rendeles_id is not null ";
                                    if (modtablanev == "tulajdonsag_vendeg") query += " AND asztalrendeles_id is not null ";
                                    if (modtablanev == "asztal_rendeles_nevek") query += " AND asztal_rendeles_id is not null ";
                                    if (modtablanev == "fruitlog") query += " AND munkanap_id is not null ";
                                    if (modtablanev == "hazhoz_wolt") query += " AND transactionid is not null ";
                                    if (modtablanev == "hazhoz_honlap") query += " AND asztal_rendeles_id is not null ";
                                    if (modtablanev == "hazhoz_netpincer") query += " AND transactionid is not null ";
                                    if (modtablanev == "rendeles_modositok") query += " AND rendeles_id is not null ";
                                    using (MySqlCommand myCommand66 = new MySqlCommand(query, con))
                                    {
                                        using (MySqlDataReader reader = myCommand66.ExecuteReader())
                                        {
                                            while (reader.Read())
                                            {
                                                munkanapfigyeles(reader, modtablanev, ref nyitottmunkanapid, ref zartmunkanapid);
                                                // Changed rows go out as tipus 1, carrying the
                                                // change-log id as modositasid instead of -1.
                                                mids.AppendChild(sorxml(feldoc, reader, modtablanev, modtablaid, "1", utolsomodositasle.ToString()));
                                                sordb++;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    vanmodositas = 0;
                                }
                            }

                            // Nothing is posted for an empty round. Otherwise the XML text goes to
                            // szinkronfel2054 as application/xml through postkuldes, and
                            // osszszinkron adds the row count.
                            if (sordb > 0)
                            {
                                osszszinkron += sordb;
                                poststring = Xmltostr(feldoc);
                                if (debug == "1") serverlogg("===> szinkronfel " + kulcsnelkul(poststring, apikey));
                                HttpWebRequest req8 = WebRequest.Create(Program.Szerver("https://api.possync.example/v30/szinkronfel2054.php")) as HttpWebRequest;
                                req8.ContentType = "application/xml";
                                req8.CookieContainer = cookieContainer;
                                req8.Method = "POST";
                                req8.KeepAlive = true;
                                req8.Timeout = 35000;
                                sor = postkuldes(req8, poststring, false);
                                if (debug == "1") serverlogg("<=== szinkronfel " + sor);
                                XmlDocument valaszdoc = new XmlDocument();
                                valaszdoc.LoadXml(sor);
                                // Reply rows with tipus 1 are logged as errors with table, ids and
                                // message. For any other tipus on vip_tranzakcio, the listed ids,
                                // checked by idlista, get fullsynced=1 and modo=1. An exception
                                // here logs and ends the pass.
                                XmlNodeList valaszsorok = valaszdoc.DocumentElement.SelectNodes("sorok/sor");
                                if (valaszsorok.Count > 0)
                                {
                                    try
                                    {
                                        foreach (XmlNode xn in valaszsorok)
                                        {
                                            if (xn.SelectSingleNode("tipus").InnerText == "1")
                                            {
                                                hiba("SZINKRONFEL HIBA " + xn.SelectSingleNode("tablanev").InnerText + " " + xn.SelectSingleNode("idek").InnerText + " " + xn.SelectSingleNode("hibaszoveg").InnerText);
                                            }
                                            else
                                            {
                                                if (xn.SelectSingleNode("tablanev").InnerText == "vip_tranzakcio")
                                                {
                                                    query = "UPDATE vip_tranzakcio SET fullsynced =1, modo = 1 WHERE tranzakcioid IN (" + idlista(xn.SelectSingleNode("idek").InnerText) + ")";
                                                    using (MySqlCommand myCommand67 = new MySqlCommand(query, con))
                                                    {
                                                        myCommand67.ExecuteNonQuery();
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        hiba(ex.Message + ex.StackTrace);
                                        return;
                                    }
                                }
                                // raktarmaxid of every table sent in this round is refreshed from
                                // getmaxides, with 35 seconds for listtable tables and 25 for
                                // generic ones, so the next round's ranges start above what the
                                // server now holds.
                                for (int fi = 0; fi < feltoltotttablak2.Count; fi++)
                                {
                                    for (int li = 0; li < listtable.Count; li++)
                                    {
                                        if (feltoltotttablak2[fi].tablanev == listtable[li].tablanev)
                                        {
                                            raktarmaxidfrissites(listtable[li], gep.maxgepszam, apikey, 35000);
                                        }
                                    }
                                }
                                for (int fi = 0; fi < feltoltotttablak.Count; fi++)
                                {
                                    for (int li = 0; li < maxidmind.Count; li++)
                                    {
                                        if (feltoltotttablak[fi].tablanev == maxidmind[li].tablanev)
                                        {
                                            raktarmaxidfrissites(maxidmind[li], gep.maxgepszam, apikey, 25000);
                                        }
                                    }
                                }
                                // The maxmodos reply is read as a number. An empty reply ends the
                                // pass, and non-numeric text throws into the outer catch. A value
                                // above modositasle as read at pass start is stored in gep row 1,
                                // where the next pass begins its change-log scan.
                                poststring = "apikey=" + apikey;
                                HttpWebRequest req9 = WebRequest.Create(Program.Szerver("https://api.possync.example/v30/maxmodos.php")) as HttpWebRequest;
                                req9.Method = "POST";
                                req9.CookieContainer = cookieContainer;
                                req9.ContentType = "application/x-www-form-urlencoded";
                                req9.Timeout = 25000;
                                sor = postkuldes(req9, poststring, true);
                                if (sor == "")
                                {
                                    return;
                                }
                                long maxmodos = Convert.ToInt64(sor);
                                if (maxmodos > maxmodositasle)
                                {
                                    query = "UPDATE gep SET modositasle = '" + maxmodos.ToString() + "' WHERE gepid = 1";
                                    using (MySqlCommand myCommand68 = new MySqlCommand(query, con))
                                    {
                                        myCommand68.ExecuteNonQuery();
                                    }
                                }
                            }
                            // A round with fewer than 100 rows ends the upload; 100 or more starts
                            // another round, which may find nothing and then posts nothing.
                            if (sordb < 100) vanmeg = 0;
                        }

                        //Clean-up of closed orders already archived on the server
                        if (alban != "1")
                        {
                            // Age condition in Ido minutes. By default it uses the order's end
                            // time, or its start time when there is none. With Zartmunkanap "1",
                            // the workday must have status 1, and its closing time, or opening
                            // time when there is none, must be older. Example: Ido 30 appends ">
                            // 30", so only orders older than half an hour qualify.
                            string idofeltetel = "";
                            if (zartmunkanap != "1") idofeltetel = "AND TIMESTAMPDIFF(MINUTE, ifnull(vegeido, kezdoido), now()) > " + idom.ToString() + " ";
                            else idofeltetel = "AND munkanap.status = 1 AND TIMESTAMPDIFF(MINUTE, ifnull(munkanap.zaras_ido, munkanap.nyitas_ido), now()) > " + idom.ToString() + " ";
                            // torolhetoek_total is rebuilt here; whatever survives this clean-up
                            // is re-sent as tipus 3 in the next pass's upload.
                            int vantorles = 1;
                            torolhetoek_total = new List<long>();
                            while (vantorles == 1)
                            {
                                // Closed orders (status 2) that have a rendeles_szamlak row,
                                // joined with helyszin and munkanap and filtered on nktakrsz,
                                // ntakazon and age, at most 300 per round. Each carries counts of
                                // its rows in nine child tables, and ids and counts go to
                                // albancheck together.
                                query = "SELECT asztalrendelesid, (SELECT COUNT(*) FROM rendeles WHERE asztal_rendeles_id = asztalrendelesid) as renddb , " +
                                        "(SELECT COUNT(*) FROM borravalo WHERE asztal_rendeles_id = asztalrendelesid) as bordb, " +
                                        "(SELECT COUNT(*) FROM rendeles_kifizetes WHERE asztal_rendeles_id = asztalrendelesid) as rendkdb, " +
                                        "(SELECT COUNT(*) FROM asztal_rendeles_szamlak WHERE x_asztal_rendeles_id = asztalrendelesid) as x_szamlakdb , " +
                                        "(SELECT COUNT(*) FROM rendeles_szamlak  WHERE munkanap_id is not null AND sz_asztal_rendeles_id = asztalrendelesid) as szamlakdb, " +
                                        "(SELECT COUNT(*) FROM rendeles_blokk WHERE asztalrendeles_id = asztalrendelesid) as rendblokkdb, " +
                                        "(SELECT COUNT(*) FROM rendeles_szamlak_afa WHERE szamla_afaasztalrendelesid = asztalrendelesid) as szamlakafadb, " +
                                        "(SELECT COUNT(*) FROM vip_tranzakcio WHERE ugyfel_id is not null AND asztalrendeles_id = asztalrendelesid) as viptrandb , " +
                                        "(SELECT COUNT(*) FROM rendeles_modositok WHERE rendeles_id is not null AND asztal_rendeles_id = asztalrendelesid) as rendmoddb " +
                                        "FROM asztal_rendeles " +
                                        "JOIN rendeles_szamlak ON sz_asztal_rendeles_id = asztalrendelesid " +
                                        "JOIN helyszin ON rendeles_szamlak.helyszin_id = helyszinid " +
                                        "JOIN munkanap ON asztal_rendeles.munkanap_id = munkanapid " +
                                        "WHERE  (nktakrsz IS NOT NULL OR ntakazon IS NULL) AND asztal_rendeles.status = 2 " + idofeltetel + " GROUP BY asztalrendelesid LIMIT 300";
                                List<albantype> albanlista = new List<albantype>();
                                using (MySqlCommand myCommand70 = new MySqlCommand(query, con))
                                {
                                    using (MySqlDataReader reader = myCommand70.ExecuteReader())
                                    {
                                        while (reader.Read())
                                        {
                                            albantype albanelem = new albantype();
                                            albanelem.asztalrendelesid = Convert.ToInt64(reader["asztalrendelesid"]);
                                            if (!System.DBNull.Value.Equals(reader["rendmoddb"])) albanelem.rendmoddb = Convert.ToInt32(reader["rendmoddb"]);
                                            if (!System.DBNull.Value.Equals(reader["renddb"])) albanelem.renddb = Convert.ToInt32(reader["renddb"]);
                                            if (!System.DBNull.Value.Equals(reader["bordb"])) albanelem.bordb = Convert.ToInt32(reader["bordb"]);
                                            if (!System.DBNull.Value.Equals(reader["rendkdb"])) albanelem.rendkdb = Convert.ToInt32(reader["rendkdb"]);
                                            if (!System.DBNull.Value.Equals(reader["x_szamlakdb"])) albanelem.x_szamlakdb = Convert.ToInt32(reader["x_szamlakdb"]);
                                            if (!System.DBNull.Value.Equals(reader["szamlakdb"])) albanelem.szamlakdb = Convert.ToInt32(reader["szamlakdb"]);
                                            if (!System.DBNull.Value.Equals(reader["rendblokkdb"])) albanelem.rendblokkdb = Convert.ToInt32(reader["rendblokkdb"]);
                                            if (!System.DBNull.Value.Equals(reader["viptrandb"])) albanelem.viptrandb = Convert.ToInt32(reader["viptrandb"]);
                                            if (!System.DBNull.Value.Equals(reader["szamlakafadb"])) albanelem.szamlakafadb = Convert.ToInt32(reader["szamlakafadb"]);
                                            albanlista.Add(albanelem);
                                            torolhetoek_total.Add(albanelem.asztalrendelesid);
                                        }
                                    }
                                }
                                // The package is serialised with non-ASCII escaped and posted
                                // through postkuldes; the reply is read as a JSON array of order
                                // ids.
                                albantype2 albancsomag = new albantype2();
                                albancsomag.apikey = apikey;
                                albancsomag.albanok = albanlista;
                                StringWriter stringWriter20 = new StringWriter();
                                var jsonWriter20 = new JsonTextWriter(stringWriter20);
                                jsonWriter20.StringEscapeHandling = StringEscapeHandling.EscapeNonAscii;
                                new JsonSerializer().Serialize(jsonWriter20, albancsomag);
                                poststring = "data=" + stringWriter20.ToString();
                                HttpWebRequest req10 = WebRequest.Create(Program.Szerver("https://api.possync.example/v30/albancheck.php")) as HttpWebRequest;
                                req10.Method = "POST";
                                req10.CookieContainer = cookieContainer;
                                req10.KeepAlive = true;
                                req10.ContentType = "application/x-www-form-urlencoded";
                                req10.Timeout = 25000;
                                sor = postkuldes(req10, poststring, false);
                                List<long> torolhetoek = JsonConvert.DeserializeObject<List<long>>(sor);
                                try
                                {
                                    // Ids in the reply are removed from torolhetoek_total, walking
                                    // backwards so RemoveAt does not shift entries still to be
                                    // checked; every copy of an id goes. Failures here are only
                                    // logged.
                                    for (int ti = 0; ti < torolhetoek.Count; ti++)
                                    {
                                        for (int tj = torolhetoek_total.Count - 1; tj >= 0; tj--)
                                        {
                                            if (torolhetoek[ti] == torolhetoek_total[tj])
                                            {
                                                torolhetoek_total.RemoveAt(tj);
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    hiba(ex.Message + ex.StackTrace);
                                }
                                // Listed orders are deleted table by table through albantorles,
                                // parent first, each table keeping its machines' current max ids.
                                // Example: confirmed 5 and 9, with 9 being machine 1's aktid in
                                // asztal_rendeles. Order 5 is deleted, while order 9 keeps only
                                // its id, munkanap_id included as NULL. The loop repeats until a
                                // round gets no ids.
                                if (torolhetoek.Count > 0)
                                {
                                    vantorles = 1;
                                    string torlendo = "";
                                    for (int ti = 0; ti < torolhetoek.Count; ti++)
                                    {
                                        if (ti > 0) torlendo += ",";
                                        torlendo += torolhetoek[ti].ToString();
                                    }
                                    // Arguments are: table, id column, link column compared with
                                    // the listed order ids, the column whose NULL marks rows for
                                    // the third delete, the listed ids, the ids to keep, and an
                                    // extra SET clause. For asztal_rendeles the link column is its
                                    // own id.
                                    albantorles(con, "asztal_rendeles", "asztalrendelesid", "asztalrendelesid", "munkanap_id", torlendo, aktidlista(listtable, "asztal_rendeles"), "");
                                    albantorles(con, "rendeles", "rendelesid", "asztal_rendeles_id", "asztal_rendeles_id", torlendo, aktidlista(listtable, "rendeles"), "");
                                    albantorles(con, "borravalo", "borravaloid", "asztal_rendeles_id", "asztal_rendeles_id", torlendo, aktidlista(listtable, "borravalo"), "");
                                    albantorles(con, "rendeles_kifizetes", "rendkifid", "asztal_rendeles_id", "asztal_rendeles_id", torlendo, aktidlista(listtable, "rendeles_kifizetes"), "");
                                    albantorles(con, "asztal_rendeles_szamlak", "asztrend_szamlak", "x_asztal_rendeles_id", "x_asztal_rendeles_id", torlendo, aktidlista(listtable, "asztal_rendeles_szamlak"), "");
                                    albantorles(con, "rendeles_blokk", "rendelesblokkid", "asztalrendeles_id", "asztalrendeles_id", torlendo, aktidlista(listtable, "rendeles_blokk"), "");
                                    albantorles(con, "rendeles_szamlak", "szamlakid", "sz_asztal_rendeles_id", "sz_asztal_rendeles_id", torlendo, aktidlista(listtable, "rendeles_szamlak"), "");
                                    // vip_tranzakcio rows kept as id-only shells also get
                                    // fullsynced=1 through the extra SET clause.
                                    albantorles(con, "vip_tranzakcio", "tranzakcioid", "asztalrendeles_id", "asztalrendeles_id", torlendo, aktidlista(listtable, "vip_tranzakcio"), "fullsynced=1, ");
                                    albantorles(con, "tulajdonsag_vendeg", "tulajdonsagvendegid", "asztalrendeles_id", "asztalrendeles_id", torlendo, aktidlista(listtable, "tulajdonsag_vendeg"), "");
                                    albantorles(con, "asztal_rendeles_nevek", "asztrendnevid", "asztal_rendeles_id", "asztal_rendeles_id", torlendo, aktidlista(listtable, "asztal_rendeles_nevek"), "");
                                    albantorles(con, "rendeles_szamlak_afa", "szamlakafaid", "szamla_afaasztalrendelesid", "szamla_afaasztalrendelesid", torlendo, aktidlista(listtable, "rendeles_szamlak_afa"), "");
                                    albantorles(con, "rendeles_modositok", "rendelesmodositokid", "asztal_rendeles_id", "asztal_rendeles_id", torlendo, aktidlista(listtable, "rendeles_modositok"), "");
                                    for (int si = 0; si < listtable.Count; si++)
                                    {
                                        if (listtable[si].tablanev == "storno")
                                        {
                                            string megtartando = aktidlista(listtable, "storno");
                                            // The LEFT JOIN with rendelesid IS NULL picks storno
                                            // rows whose rendeles row no longer exists, limited to
                                            // server-held ranges and sparing the kept ids.
                                            query = "DELETE storno.* FROM storno LEFT JOIN rendeles ON rendelesid = rendeles_id WHERE rendelesid IS null AND stornoid NOT IN (" + megtartando + ") AND (" + tartomanyfeltetel(listtable[si], "stornoid") + ") ";
                                            using (MySqlCommand myCommand71 = new MySqlCommand(query, con))
                                            {
                                                myCommand71.ExecuteNonQuery();
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    vantorles = 0;
                                }
                            }

                            // errorlog loses rows at or below the server-held maxima, or older
                            // than seven days by ido. fruitlog loses only rows both older than
                            // seven days by datum and at or below those maxima. Current max ids
                            // are kept in both. Errors are logged and the pass continues.
                            for (int naplo = 0; naplo < 2; naplo++)
                            {
                                string naplotabla = "";
                                string naploid = "";
                                if (naplo == 0)
                                {
                                    naplotabla = "errorlog";
                                    naploid = "errorlog";
                                }
                                else if (naplo == 1)
                                {
                                    naplotabla = "fruitlog";
                                    naploid = "fruitlogid";
                                }
                                try
                                {
                                    for (int li = 0; li < listtable.Count; li++)
                                    {
                                        if (listtable[li].tablanev == naplotabla)
                                        {
                                            string megtartando = aktidlista(listtable, naplotabla);
                                            if (naplo == 0)
                                            {
                                                query = "DELETE  FROM " + naplotabla + " WHERE " + naploid + " NOT IN (" + megtartando + ") AND (" + tartomanyfeltetel(listtable[li], naploid) + "OR ido < NOW()- interval 7 day) ";
                                            }
                                            else
                                            {
                                                query = "DELETE fruitlog.* FROM fruitlog WHERE fruitlog.datum < NOW() - interval 7 day AND " + naploid + " NOT IN (" + megtartando + ") AND (" + tartomanyfeltetel(listtable[li], naploid) + ") ";
                                            }
                                            using (MySqlCommand myCommand72 = new MySqlCommand(query, con))
                                            {
                                                myCommand72.ExecuteNonQuery();
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    hiba(ex.Message + ex.StackTrace + query);
                                }
                            }

                            // hazhoz_netpincer keeps its highest id in every block of 100000000
                            // ids, gathered after a leading -1 so the list is never empty.
                            // Example: ids 5, 17 and 100000003 give "-1,17,100000003".
                            string netpincermaxok = "-1";
                            query = "SELECT MAX(hazhoznetpincerid) as hazhoznetpincerid FROM hazhoz_netpincer GROUP BY TRUNCATE(hazhoznetpincerid / 100000000, 0)";
                            using (MySqlCommand myCommand73 = new MySqlCommand(query, con))
                            {
                                using (MySqlDataReader reader = myCommand73.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        netpincermaxok = netpincermaxok + "," + reader["hazhoznetpincerid"].ToString();
                                    }
                                }
                            }
                            // Candidates are rows with netp_status set that are over 10 days old,
                            // or any row over 30 days old. They go to albanchecknp with tipus 1 in
                            // one attempt.
                            query = "SELECT hazhoznetpincerid FROM hazhoz_netpincer WHERE    ((hazhoz_netpincer.date < NOW() - interval 10 day AND netp_status IS NOT NULL) OR hazhoz_netpincer.date < NOW() - interval 30 day) AND hazhoznetpincerid NOT IN (" + netpincermaxok + ")";
                            List<long> netpincerregiek = new List<long>();
                            using (MySqlCommand myCommand74 = new MySqlCommand(query, con))
                            {
                                using (MySqlDataReader reader = myCommand74.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        netpincerregiek.Add(Convert.ToInt64(reader["hazhoznetpincerid"]));
                                    }
                                }
                            }
                            if (netpincerregiek.Count > 0)
                            {
                                albantype3 npcsomag = new albantype3();
                                npcsomag.apikey = apikey;
                                npcsomag.tipus = 1;
                                npcsomag.albanok = netpincerregiek;
                                StringWriter stringWriter21 = new StringWriter();
                                var jsonWriter21 = new JsonTextWriter(stringWriter21);
                                jsonWriter21.StringEscapeHandling = StringEscapeHandling.EscapeNonAscii;
                                new JsonSerializer().Serialize(jsonWriter21, npcsomag);
                                poststring = "data=" + stringWriter21.ToString();
                                HttpWebRequest req11 = WebRequest.Create(Program.Szerver("https://api.possync.example/v30/albanchecknp.php")) as HttpWebRequest;
                                req11.Method = "POST";
                                req11.KeepAlive = true;
                                req11.CookieContainer = cookieContainer;
                                req11.ContentType = "application/x-www-form-urlencoded";
                                req11.Timeout = 25000;
                                sor = postegyszer(req11, poststring);
                                // The reply must be a JSON array of ids; only those ids are
                                // deleted, prefixed with -1 in the IN list and with the block
                                // maxima still excluded.
                                long[] nptorolheto = JsonConvert.DeserializeObject<long[]>(sor);
                                if (nptorolheto.Length != 0)
                                {
                                    string nplista = "-1";
                                    for (int ti = 0; ti < nptorolheto.Length; ti++)
                                    {
                                        nplista = nplista + "," + nptorolheto[ti].ToString();
                                    }
                                    query = "DELETE FROM hazhoz_netpincer WHERE hazhoznetpincerid NOT IN (" + netpincermaxok + ") AND hazhoznetpincerid IN (" + nplista + ")";
                                    using (MySqlCommand myCommand75 = new MySqlCommand(query, con))
                                    {
                                        myCommand75.ExecuteNonQuery();
                                    }
                                }
                            }

                            string woltmaxok = "-1";
                            query = "SELECT MAX(hazhozwoltid) as hazhozwoltid FROM hazhoz_wolt GROUP BY TRUNCATE(hazhozwoltid / 100000000, 0)";
                            using (MySqlCommand myCommand76 = new MySqlCommand(query, con))
                            {
                                using (MySqlDataReader reader = myCommand76.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        woltmaxok = woltmaxok + "," + reader["hazhozwoltid"].ToString();
                                    }
                                }
                            }
                            // hazhoz_wolt rows are deleted here without asking the server when
                            // they are over 90 days old with wolt_status NULL and a delivered or
                            // rejected status in any letter case, or when transactionid is NULL;
                            // block maxima are kept.
                            query = "DELETE FROM hazhoz_wolt WHERE  hazhozwoltid NOT IN (" + woltmaxok + ") AND ((hazhoz_wolt.date < NOW() - INTERVAL 90 DAY AND wolt_status IS NULL AND (LOWER(wolt_tran_status) = 'delivered' OR LOWER(wolt_tran_status) = 'rejected')) OR transactionid IS NULL)";
                            using (MySqlCommand myCommand77 = new MySqlCommand(query, con))
                            {
                                myCommand77.ExecuteNonQuery();
                            }
                            // Then up to 5000 candidates in id order go to albanchecknp with tipus
                            // 2. They are rows over 10 days old with wolt_status set, or delivered
                            // or rejected and over 30 days old. The ids returned are deleted.
                            query = "SELECT hazhozwoltid FROM hazhoz_wolt WHERE hazhoz_wolt.date < NOW() - interval 10 day AND (wolt_status IS NOT NULL OR ((LOWER(wolt_tran_status) = 'delivered' OR LOWER(wolt_tran_status) = 'rejected') AND hazhoz_wolt.date < NOW() - INTERVAL 30 day )) AND hazhozwoltid NOT IN (" + woltmaxok + ") ORDER BY hazhozwoltid LIMIT 5000 ";
                            List<long> woltregiek = new List<long>();
                            using (MySqlCommand myCommand78 = new MySqlCommand(query, con))
                            {
                                using (MySqlDataReader reader = myCommand78.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        woltregiek.Add(Convert.ToInt64(reader["hazhozwoltid"]));
                                    }
                                }
                            }
                            if (woltregiek.Count > 0)
                            {
                                albantype3 woltcsomag = new albantype3();
                                woltcsomag.apikey = apikey;
                                woltcsomag.tipus = 2;
                                woltcsomag.albanok = woltregiek;
                                StringWriter stringWriter22 = new StringWriter();
                                var jsonWriter22 = new JsonTextWriter(stringWriter22);
                                jsonWriter22.StringEscapeHandling = StringEscapeHandling.EscapeNonAscii;
                                new JsonSerializer().Serialize(jsonWriter22, woltcsomag);
                                poststring = "data=" + stringWriter22.ToString();
                                HttpWebRequest req12 = WebRequest.Create(Program.Szerver("https://api.possync.example/v30/albanchecknp.php")) as HttpWebRequest;
                                req12.Method = "POST";
                                req12.CookieContainer = cookieContainer;
                                req12.KeepAlive = true;
                                req12.ContentType = "application/x-www-form-urlencoded";
                                req12.Timeout = 25000;
                                sor = postegyszer(req12, poststring);
                                long[] wolttorolheto = JsonConvert.DeserializeObject<long[]>(sor);
                                if (wolttorolheto.Length != 0)
                                {
                                    string woltlista = "-1";
                                    for (int ti = 0; ti < wolttorolheto.Length; ti++)
                                    {
                                        woltlista = woltlista + "," + wolttorolheto[ti].ToString();
                                    }
                                    query = "DELETE FROM hazhoz_wolt WHERE hazhozwoltid NOT IN (" + woltmaxok + ") AND hazhozwoltid IN (" + woltlista + ")";
                                    using (MySqlCommand myCommand79 = new MySqlCommand(query, con))
                                    {
                                        myCommand79.ExecuteNonQuery();
                                    }
                                }
                            }

                            // hazhoz_honlap is cleaned locally only: rows with honlap_status set
                            // and older than two days, or any row older than 30 days, apart from
                            // the block maxima.
                            string honlapmaxok = "-1";
                            query = "SELECT MAX(hazhozhonlapid) as hazhozhonlapid FROM hazhoz_honlap GROUP BY TRUNCATE(hazhozhonlapid / 100000000, 0)";
                            using (MySqlCommand myCommand80 = new MySqlCommand(query, con))
                            {
                                using (MySqlDataReader reader = myCommand80.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        honlapmaxok = honlapmaxok + "," + reader["hazhozhonlapid"].ToString();
                                    }
                                }
                            }
                            query = "DELETE hazhoz_honlap.* FROM hazhoz_honlap LEFT JOIN asztal_rendeles ON asztalrendelesid = asztal_rendeles_id WHERE hazhozhonlapid NOT IN (" + honlapmaxok + ") AND ((honlap_status IS NOT null  AND hazhoz_honlap.date < NOW() - interval 2 DAY) OR hazhoz_honlap.date < NOW() - interval 30 day)";
                            using (MySqlCommand myCommand81 = new MySqlCommand(query, con))
                            {
                                myCommand81.ExecuteNonQuery();
                            }
                        }

                        // fogyas3 step, active only when fogyas is "1". If an open workday was
                        // uploaded this pass, it posts the previous workday. With only a closed
                        // one, it posts that workday and then its predecessor. These requests
                        // carry no cookie container and get one attempt each; failures are logged
                        // and the pass goes on.
                        try
                        {
                            if (fogyavan == "1")
                            {
                                long elozomunkanap = -1;
                                if (nyitottmunkanapid != -1)
                                {
                                    // Previous workday: the latest tipus 1 row opened more than
                                    // five seconds before the given one; when none exists,
                                    // elozomunkanap stays -1 and no request is made for it.
                                    query = "SELECT munkanapid FROM munkanap WHERE nyitas_ido < (SELECT nyitas_ido - INTERVAL 5 second FROM munkanap where munkanapid = @munkanap_id) AND tipus = 1 ORDER BY nyitas_ido DESC LIMIT 1";
                                    using (MySqlCommand myCommand82 = new MySqlCommand(query, con))
                                    {
                                        myCommand82.Parameters.AddWithValue("@munkanap_id", nyitottmunkanapid);
                                        using (MySqlDataReader reader = myCommand82.ExecuteReader())
                                        {
                                            while (reader.Read())
                                            {
                                                elozomunkanap = Convert.ToInt64(reader["munkanapid"].ToString());
                                            }
                                        }
                                    }
                                }
                                else if (zartmunkanapid != -1)
                                {
                                    query = "SELECT munkanapid FROM munkanap WHERE nyitas_ido < (SELECT nyitas_ido - INTERVAL 5 second FROM munkanap where munkanapid = @munkanap_id) AND tipus = 1 ORDER BY nyitas_ido DESC LIMIT 1";
                                    using (MySqlCommand myCommand83 = new MySqlCommand(query, con))
                                    {
                                        myCommand83.Parameters.AddWithValue("@munkanap_id", zartmunkanapid);
                                        using (MySqlDataReader reader = myCommand83.ExecuteReader())
                                        {
                                            while (reader.Read())
                                            {
                                                elozomunkanap = Convert.ToInt64(reader["munkanapid"].ToString());
                                            }
                                        }
                                    }
                                    poststring = "apikey=" + apikey + "&munkanapid=" + zartmunkanapid.ToString();
                                    HttpWebRequest req13 = WebRequest.Create(Program.Szerver("https://cloud.possync.example/raktar/fogyas3.php")) as HttpWebRequest;
                                    req13.Method = "POST";
                                    req13.ContentType = "application/x-www-form-urlencoded";
                                    req13.Timeout = 25000;
                                    sor = postegyszer(req13, poststring);
                                }
                                if (elozomunkanap != -1)
                                {
                                    poststring = "apikey=" + apikey + "&munkanapid=" + elozomunkanap.ToString();
                                    HttpWebRequest req15 = WebRequest.Create(Program.Szerver("https://cloud.possync.example/raktar/fogyas3.php")) as HttpWebRequest;
                                    req15.Method = "POST";
                                    req15.ContentType = "application/x-www-form-urlencoded";
                                    req15.Timeout = 25000;
                                    sor = postegyszer(req15, poststring);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            hiba(ex.Message + ex.StackTrace);
                        }
                    }
                
                    // Closing report with siker=1, sent after the local connection is closed, in
                    // one attempt; a failure skips both the clock step and the success entry.
                    HttpWebRequest req = WebRequest.Create(Program.Szerver("https://api.possync.example/v30/clientsync_datum.php")) as HttpWebRequest;
                    req.Method = "POST";
                    req.KeepAlive = true;
                    req.CookieContainer = cookieContainer;
                    req.ContentType = "application/x-www-form-urlencoded";
                    req.Timeout = 25000;
                    string version2 = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                    string poststring2 = "clientversion="+ clientversion+"&verzio="+ version2+"&login=" + user + "&etteremid=" + etteremid + "&dbname=" + db + "&apikulcs=" + apikey + "&siker=1";
                    using (var stream = req.GetRequestStream())
                    using (var writer = new StreamWriter(stream, System.Text.Encoding.Default))
                    {
                        writer.Write(poststring2);
                    }
                    string datumvalasz = "";
                    using (var stream = req.GetResponse().GetResponseStream())
                    using (var reader = new StreamReader(stream, System.Text.Encoding.Default))
                    {
                        datumvalasz = reader.ReadToEnd();
                    }
                    try
                    {
                        // A reply of the form 1|yyyy-MM-dd HH:mm:ss sets the clock. ParseExact
                        // yields an unspecified-kind value, ToUniversalTime treats it as local
                        // time, and SetSystemTime receives UTC. The parsed time is also written to
                        // gep.datum of gepid 1 on a new connection. Any error in this block is
                        // ignored.
                        if (datumvalasz != "" && datumvalasz.IndexOf("|") != -1)
                        {
                            var tomb = datumvalasz.Split('|');
                            if (tomb[0] == "1")
                            {
                            
                                DateTime serverTime = DateTime.ParseExact(tomb[1], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

                            
                                SYSTEMTIME st = new SYSTEMTIME(serverTime.ToUniversalTime());
                                SetSystemTime(ref st); //invoke this api


                                using (MySqlConnection con4 = new MySqlConnection(myConnectionString))
                                {
                                
                                    con4.Open();

                                    query = "UPDATE gep SET datum = @datum WHERE gepid = 1";
                                    using (MySqlCommand queryCommand3 = new MySqlCommand(query, con4))
                                    {
                                        queryCommand3.Parameters.AddWithValue("@datum", serverTime);
                                        queryCommand3.ExecuteNonQuery();
                                    }

                                }
                            }
                        }
                    }
                    catch { }
                    // Reached only when no step returned early or threw.
                    EventLog.WriteEntry("Szinkron Sikeres!");

                }

            }
            catch (Exception ex)
            {
                // Any exception escaping the pass is logged through hiba, which itself never
                // throws.
                hiba(ex.Message + ex.StackTrace);
            }
            finally
            {
                // Runs after every return in the pass as well, so ticks resume whatever the
                // outcome of the pass.
                timer1.Enabled = true;
            }
        }





        /// <summary>
        /// Timer callback: runs a full pass on the thread-pool thread that raised Elapsed.
        /// </summary>
        private void szinkronuj(object sender, ElapsedEventArgs e)
        {
            szinkron20();
        }

        /// <summary>
        /// Ordinal prefix test: mezokezd("ab", "abc") is true, and mezokezd("abc", "ab") is false
        /// because the text is shorter than the prefix. Null arguments throw.
        /// </summary>
        public bool mezokezd(string mitkeres, string miben)
        {
            if (miben.Length < mitkeres.Length) return false;
            else if (miben.Substring(0, mitkeres.Length) == mitkeres) return true;
            else return false;
        }

        /// <summary>
        /// Appends a UTC-stamped line to serverlog.txt, creating the file on first use. An empty
        /// message is ignored, and every I/O error, including an absent folder, is swallowed. The
        /// timestamp follows the calling thread's culture.
        /// </summary>
        public void logfile(string str)
        {
            try {
                if (str == "") return;
                string filePath = @"c:\etterem\serverlog.txt";

                if (!File.Exists(filePath))
                {
                    // Create a file to write to.
                    using (StreamWriter sw = File.CreateText(filePath))
                    {
                        sw.WriteLine(DateTime.UtcNow.ToString() + " " + str);

                    }
                }
                else
                {
                    using (StreamWriter sw = File.AppendText(filePath))
                    {
                        sw.WriteLine(DateTime.UtcNow.ToString() + " " + str);
                    }

                }
            }
            catch { }
        }

        /// <summary>
        /// Only writes a Stop entry to the event log.
        /// </summary>
        protected override void OnStop()
        {
            EventLog.WriteEntry("Stop");


        }

        //
        // Dispose metódus a komponenshez
        //
        protected override void Dispose(bool disposing)
        {
            // Disposes the designer components when disposing, then lets ServiceBase release its
            // own resources.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        //
        // Szükséges tervezõi változó.
        //
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Sets ServiceName, which OnStart uses as the event-log source for every entry this class
        /// writes.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "FruitSync";
        }
        /// <summary>
        /// Managed copy of the Win32 SYSTEMTIME layout: eight 16-bit fields whose order must not
        /// change, since SetSystemTime reads them by position.
        /// </summary>
        private struct SYSTEMTIME
        {
            [MarshalAs(UnmanagedType.U2)]
            public short Year;
            [MarshalAs(UnmanagedType.U2)]
            public short Month;
            [MarshalAs(UnmanagedType.U2)]
            public short DayOfWeek;
            [MarshalAs(UnmanagedType.U2)]
            public short Day;
            [MarshalAs(UnmanagedType.U2)]
            public short Hour;
            [MarshalAs(UnmanagedType.U2)]
            public short Minute;
            [MarshalAs(UnmanagedType.U2)]
            public short Second;
            [MarshalAs(UnmanagedType.U2)]
            public short Milliseconds;

            /// <summary>
            /// Copies each DateTime part into the matching field; szinkron20 passes a UTC value
            /// because SetSystemTime takes UTC. DayOfWeek takes the enum's number, with 0 for
            /// Sunday.
            /// </summary>
            public SYSTEMTIME(DateTime dt)
            {
                Year = (short)dt.Year;
                Month = (short)dt.Month;
                DayOfWeek = (short)dt.DayOfWeek;
                Day = (short)dt.Day;
                Hour = (short)dt.Hour;
                Minute = (short)dt.Minute;
                Second = (short)dt.Second;
                Milliseconds = (short)dt.Millisecond;
            }
        }
    }
}
