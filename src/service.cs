/*
 * Hosts a Windows service and keeps its install folder in step with a remote MD5 manifest. The
 * data classes at the top are plain property containers with no behaviour of their own. Program
 * starts the single service instance, whose static reference the rest of the code reaches through,
 * and STOPP moves staged updater files into place, launches the updater and stops the service. The
 * update class runs updatecheck once at construction and then on a five-minute timer. Each run
 * hashes local files, compares them with the manifest, downloads what differs, and calls STOPP
 * once a full staged set has been verified.
 */
using MySql.Data.MySqlClient;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Timers;


namespace FruitSync
{
    /// <summary>
    /// The gepadatok list is created by its field initializer, so it starts empty rather than null.
    /// </summary>
    public class gepcheck
    {
        public int maxgepszam { get; set; }
        public string apikey { get; set; }
        public List<gepadatok> gepadatok = new List<gepadatok>();
    }
    /// <summary>
    /// The nullable user_id and datum let an entry carry no value for either.
    /// </summary>
    public class gepadatok
    {
        public int gepid { get; set; }
        public string emai { get; set; }
        public long? user_id { get; set; }
        public DateTime? datum { get; set; }
        public string gep_ip { get; set; }

    }
    public class gepcheckvalasz
    {
        public int mygepszam { get; set; }
        public string torlendoasztalrendelesek { get; set; }

        public string dbname { get; set; }
    }
    public class ideellenortipus
    {
        public string tablanev { get; set; }
        public string tablaid { get; set; }
        public List<long> maxidek { get; set; }
    }
    /// <summary>
    /// Nests a list of ideellenortipus entries alongside a key, a type number and three separate
    /// long values.
    /// </summary>
    public class ideellenortipus2
    {
        public List<ideellenortipus> mid { get; set; }
        public int ideellentipus { get; set; }
        public string apikey { get; set; }
        public long maxhazhozhonlapid { get; set; }
        public long maxhazhoznetpincerid { get; set; }
        public long maxhazhozwoltid { get; set; }
    }
    public class maxidtype
    {
        public long gepid { get; set; }
        public long aktidle { get; set; }
        public long aktid { get; set; }
        public long minid { get; set; }
        public long maxid { get; set; }
        public long raktarmaxid { get; set; }
    }
    /// <summary>
    /// Same shape as ideellenortipus, but each maxidek entry is a maxidtype record instead of a
    /// bare long.
    /// </summary>
    public class ideellenortipus20
    {
        public string tablanev { get; set; }
        public string tablaid { get; set; }
        public List<maxidtype> maxidek { get; set; }
    }
    public class getmaxidetype
    {
        public string apikey { get; set; }
        public int maxgepszam { get; set; }
        public string tablanev { get; set; }
        public string tablaid { get; set; }
    }
    public class albantype
    {
        public long asztalrendelesid { get; set; }
        public int renddb { get; set; }
        public int bordb { get; set; }
        public int rendkdb { get; set; }
        public int x_szamlakdb { get; set; }
        public int szamlakdb { get; set; }
        public int rendblokkdb { get; set; }
        public int viptrandb { get; set; }
        public int szamlakafadb { get; set; }
        public int rendmoddb { get; set; }
    }
    /// <summary>
    /// albantype2 carries full albantype records, while albantype3 below carries only long values
    /// plus a tipus number.
    /// </summary>
    public class albantype2
    {
        public List<albantype> albanok { get; set; }
        public string apikey { get; set; }
    }
    public class albantype3
    {
        public int tipus { get; set; }
        public List<long> albanok { get; set; }
        public string apikey { get; set; }
    }

    /// <summary>
    /// Static service entry point plus helpers; the FruitSync field is what update and STOPP use to
    /// reach the running service.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Assigned inside Main before ServiceBase.Run, which is why update still checks it for
        /// null on its error paths.
        /// </summary>
        public static FruitSync FruitSync;
        /// <summary>
        /// Registers exactly one service instance; ServiceBase.Run blocks until the service control
        /// manager ends it.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;

            ServicesToRun = new ServiceBase[]
            {
                FruitSync = new FruitSync()
            };
            ServiceBase.Run(ServicesToRun);
        }
        /// <summary>
        /// Extension method that cuts a string to at most hossz characters, e.g. "abcdef".Subs(3)
        /// gives "abc" and "ab".Subs(3) gives "ab". A null string throws NullReferenceException,
        /// and a negative hossz reaches Substring and throws ArgumentOutOfRangeException.
        /// </summary>
        public static string Subs(this string str, int hossz)
        {
            if (str.Length >= hossz)
            {
                return str.Substring(0, hossz);
            }
            else
            {
                return str;
            }
        }
        // The built-in address with its path, on the scheme, host and port of the Szerver registry value when one is set.
        public static string Szerver(string cim)
        {
            string szerver = "";
            try
            {
                // A missing key makes OpenSubKey return null, and a non-string value fails the
                // cast; the empty catch absorbs both, leaving "" so the built-in address is used.
                szerver = (string)Registry.LocalMachine.OpenSubKey("Software\\FruitSync").GetValue("Szerver") ?? "";
            }
            catch { }
            if (szerver == "") return cim;
            // Trailing slashes are trimmed because PathAndQuery always starts with "/", so the
            // join has exactly one slash; any path inside the registry value is kept in front of
            // the built-in path.
            return szerver.TrimEnd('/') + new Uri(cim).PathAndQuery;
        }
        /// <summary>
        /// Returns true only after it has launched the updater and called Stop on the service. When
        /// no updater executable is present it returns false, and it also returns false after any
        /// exception, which is passed to hiba.
        /// </summary>
        public static bool STOPP()
        {
            try
            {

                if (System.IO.File.Exists(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\update\\FruitSyncUpd.exe"))
                {
                    string tempfajlname = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\update\\FruitSyncUpd.exe";
                    string tempfajlname2 = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\FruitSyncUpd.exe";
                    // File.Move throws if the destination already exists, so the older copy is
                    // deleted first.
                    if (System.IO.File.Exists(tempfajlname2)) System.IO.File.Delete(tempfajlname2);
                    System.IO.File.Move(tempfajlname, tempfajlname2);
                }
                if (System.IO.File.Exists(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\update\\FruitSyncUpd.pdb"))
                {
                    string tempfajlname = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\update\\FruitSyncUpd.pdb";
                    string tempfajlname2 = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\FruitSyncUpd.pdb";
                    if (System.IO.File.Exists(tempfajlname2)) System.IO.File.Delete(tempfajlname2);
                    System.IO.File.Move(tempfajlname, tempfajlname2);
                }
                
                if (System.IO.File.Exists(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\update\\FruitSyncUpd.exe.config"))
                {
                    string tempfajlname = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\update\\FruitSyncUpd.exe.config";
                    string tempfajlname2 = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\FruitSyncUpd.exe.config";
                    if (System.IO.File.Exists(tempfajlname2)) System.IO.File.Delete(tempfajlname2);
                    System.IO.File.Move(tempfajlname, tempfajlname2);
                }
                string tempfajlname3 = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\FruitSyncUpd.exe";

                // Checks the install folder itself rather than whether a move happened, so an
                // updater left there earlier also triggers the launch.
                if (System.IO.File.Exists(tempfajlname3))
                {
                    System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
                    startInfo.FileName = tempfajlname3;
                    startInfo.CreateNoWindow = true;
                    System.Diagnostics.Process.Start(startInfo);
                    // Waits a second after starting the updater process before stopping the
                    // service.
                    System.Threading.Thread.Sleep(1000);
                    FruitSync.Stop();
                    return true;
                }

            }
            catch (Exception e)
            {
                FruitSync.hiba(e.Message + e.StackTrace);
            }
            return false;
        }
    }
    /// <summary>
    /// Self-updater driven by its own timer; all shared state lives in the fields below and
    /// persists between timer runs.
    /// </summary>
    public class update
    {
        /// <summary>
        /// Snapshot of local files as directory, file name and MD5, rebuilt by checksumbetolt and
        /// compared against the manifest in updatecheck.
        /// </summary>
        public List<checksumtype> checksum;
        /// <summary>
        /// Five-minute interval; updatecheck stops it while a check runs and its finally block
        /// decides whether to start it again.
        /// </summary>
        protected System.Timers.Timer timer1;
        public string apikey = "";

        public class checksumtype
        {
            public string filename { get; set; }
            public string directory { get; set; }
            public string checksum { get; set; }
        }
        /// <summary>
        /// Rescan counter: the snapshot is rebuilt when it is 0, and it is reset after passing 10.
        /// Starting from 0, checks 1, 12, 23 and so on rescan, along with any check that finds
        /// checksum null.
        /// </summary>
        public int nehabetolt = 0;
        /// <summary>
        /// Set when any file whose name contains "fruitserverupd" differs; the finally block in
        /// updatecheck then rescans local files.
        /// </summary>
        private int kellchecksum = 0;
        /// <summary>
        /// 1 after a check that ran to the end, so connection failures are logged only on the first
        /// failure following a success.
        /// </summary>
        private int utolsosikeresvolte = 0;
        /// <summary>
        /// Becomes 1 only after every staged file in a run has been downloaded and verified; that
        /// is what lets updatecheck call STOPP.
        /// </summary>
        private int kellupdate = 0;
        /// <summary>
        /// Blocks the caller for 10 seconds, then runs the first check on the same thread. The
        /// timer is not started here; updatecheck's finally block starts it.
        /// </summary>
        public update()
        {
            try
            {
                System.Threading.Thread.Sleep(10000);
      
                Program.FruitSync.hiba("UPDATE START");
                timer1 = new System.Timers.Timer(300000);
                timer1.Elapsed += new System.Timers.ElapsedEventHandler(updatecheck);
                updatecheck(timer1, null);
            }
            catch (Exception e)
            {
                // Overwrites a fixed file with the message, so only the last construction failure
                // survives there.
                System.IO.File.WriteAllText("c:\\etterem\\FruitSync.txt", e.Message);
                System.Diagnostics.StackTrace trace = new System.Diagnostics.StackTrace(e, true);
                if (Program.FruitSync != null)
                {
                    // GetFileLineNumber returns 0 when no debug symbols are available.
                    Program.FruitSync.hiba(e.Message + e.StackTrace + " " + trace.GetFrame(0).GetFileLineNumber());
                }
            }

        }
        /// <summary>
        /// Returns the lowercase hex MD5 without dashes. Any read failure, such as a locked or
        /// missing file, returns "", which makes the file count as changed.
        /// </summary>
        private string CalculateChecksum(string filename)
        {
            try
            {
                using (var md5 = System.Security.Cryptography.MD5.Create())
                {
                    using (var stream = File.OpenRead(filename))
                    {
                        return RemoveSpecialCharacters(BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLower());
                    }
                }
            }
            catch (Exception)
            {
                return "";
            }

        }
        /// <summary>
        /// Keeps only ASCII letters, digits, '.' and '_', so "a-b c.txt" becomes "abc.txt". A null
        /// input throws inside the loop, is caught, and comes back as null.
        /// </summary>
        public string RemoveSpecialCharacters(string str)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (char c in str)
                {
                    if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c == '.') || c == '_')
                    {
                        sb.Append(c);
                    }
                }
                return sb.ToString();
            }
            catch (Exception)
            {
                return str;
            }
        }

        /// <summary>
        /// Replaces the list before walking every file under the install folder, the update
        /// subfolder included. A file that fails is logged and skipped, so an error leaves a
        /// partial snapshot rather than the old one.
        /// </summary>
        private void checksumbetolt()
        {
            checksum = new List<checksumtype>();
            try
            {
                string rootfolder = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\";
                string[] files;
                files = System.IO.Directory.GetFiles(rootfolder, "*.*", System.IO.SearchOption.AllDirectories);
                for (int j = 0; j < files.Length; j++)
                {
                    try
                    {
                        checksumtype temp = new checksumtype();
                        // rootfolder ends in '\', so Length - 1 keeps the separator. For root
                        // "C:\app\", a file in "C:\app\sub" gives "\sub", which becomes "sub". A
                        // file in "C:\app" gives "", where cutting at the full length would throw.
                        temp.directory = System.IO.Path.GetDirectoryName(files[j]).Substring(rootfolder.Length - 1).TrimStart('\\', '/');
                        temp.filename = System.IO.Path.GetFileName(files[j]);
                        temp.checksum = CalculateChecksum(files[j]);
                        checksum.Add(temp);
                    }
                    catch (Exception e)
                    {
                        if (Program.FruitSync != null)
                        {
                            Program.FruitSync.hiba(e.Message + e.StackTrace);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (Program.FruitSync != null)
                {
                    Program.FruitSync.hiba(e.Message + e.StackTrace);
                }
            }
            
        }
        /// <summary>
        /// gepid is ignored; the message is forwarded to the service and any exception, such as a
        /// null Program.FruitSync, is swallowed.
        /// </summary>
        public void hiba(string str, long gepid)
        {

            try
            {
                Program.FruitSync.hiba(str);
            }
            catch
            {
            }
        }
        public string Base64Encode(string plainText)
        {
            // Encodes with Windows-1252 bytes before Base64, not UTF-8.
            var plainTextBytes = System.Text.Encoding.GetEncoding(1252).GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }
        /// <summary>
        /// One update pass: read the manifest, compare it with the local snapshot, download
        /// differing files, and decide in finally whether to rescan, hand over to STOPP or restart
        /// the timer.
        /// </summary>
        public void updatecheck(Object sender, ElapsedEventArgs e)
        {
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            System.GC.Collect();
            try
            {
                // A vanupdate of 0 skips the pass; the finally block still restarts the timer, so
                // the setting is re-read every interval. A value of 2 selects the test folder
                // below.
                if (Program.FruitSync.vanupdate == 0) return;
                timer1.Stop();
                string web = Program.Szerver("https://download.vendor-updates.example/fruitsync/");
                if (Program.FruitSync.vanupdate == 2) web = Program.Szerver("https://download.vendor-updates.example/fruitsynctest/");

                string rootfolder = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\";
                string updatedir = rootfolder + "update\\";

                if (!System.IO.Directory.Exists(updatedir))
                    System.IO.Directory.CreateDirectory(updatedir);
                if (nehabetolt == 0 || checksum == null) checksumbetolt();
                nehabetolt++;
                if (nehabetolt > 10) nehabetolt = 0;
                // Forces TLS 1.2 for every request made by the process from now on, not just this
                // one.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                ServicePointManager.Expect100Continue = true;
                var request = (HttpWebRequest)WebRequest.Create(web + "fruitsync.md5");
                request.AllowWriteStreamBuffering = false;
                request.AllowReadStreamBuffering = false;
                string user = "UPDATE_USER";
                string password = "UPDATE_PASSWORD";
                // The Basic credentials are built by hand and sent with the first request instead
                // of waiting for a challenge.
                string encoded = System.Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(user + ":" + password));

                request.Headers.Add("Authorization", "Basic " + encoded);

                string tartalom;
                using (var stream = request.GetResponse().GetResponseStream())
                {
                    using (var reader = new StreamReader(stream, Encoding.Default))
                    {
                        tartalom = reader.ReadToEnd();
                    }
                }
                // Each manifest line must split on single spaces into exactly two parts, hash and
                // path; other lines are skipped. '*' and '\r' are stripped from the path, so "h
                // *lib\x.dll" gives checksum "h", directory "lib" and file "x.dll". Paths nested
                // deeper than one folder are dropped.
                string[] adat = tartalom.Split('\n');
                List<checksumtype> uj = new List<checksumtype>();
                for (int i = 0; i < adat.Length; i++)
                {
                    if (adat[i] != "")
                    {
                        string[] asor = adat[i].Split(' ');
                        if (asor.Length == 2)
                        {
                            checksumtype temp = new checksumtype();
                            temp.checksum = asor[0];
                            string[] filedir = asor[1].Replace("*", "").Replace("\r", "").Split('\\');
                            if (filedir.Length == 1)
                            {
                                temp.directory = "";
                                temp.filename = filedir[0];
                                uj.Add(temp);
                            }
                            else if (filedir.Length == 2)
                            {
                                temp.directory = filedir[0];
                                temp.filename = filedir[1];
                                uj.Add(temp);
                            }
                        }
                    }
                }
                List<checksumtype> mindennelkul = new List<checksumtype>();
                List<checksumtype> csakfsync = new List<checksumtype>();
                // Names are matched case-insensitively, but hashes are compared exactly, so the
                // manifest needs lowercase hashes to match local ones. Missing local files count
                // as new. Local files absent from the manifest are ignored. Names containing
                // "fruitserverupd" go to csakfsync, everything else to mindennelkul.
                for (int i = 0; i < uj.Count; i++)
                {
                    int vanugyanolyan = 0;
                    for (int j = 0; j < checksum.Count; j++)
                    {
                        if (uj[i].filename.ToLower() == checksum[j].filename.ToLower() && uj[i].directory.ToLower() == checksum[j].directory.ToLower())
                        {
                            vanugyanolyan = 1;
                            if (uj[i].checksum != checksum[j].checksum)
                            {
                                if (uj[i].filename.ToLower().IndexOf("fruitserverupd") == -1)
                                    mindennelkul.Add(uj[i]);
                                else
                                    csakfsync.Add(uj[i]);
                            }
                        }
                    }
                    if (vanugyanolyan == 0)
                    {
                        if (uj[i].filename.ToLower().IndexOf("fruitserverupd") == -1)
                            mindennelkul.Add(uj[i]);
                        else
                            csakfsync.Add(uj[i]);
                    }
                }
                // These files are written straight into the install folder. A mismatched existing
                // copy is deleted first, and one that already matches is skipped.
                if (csakfsync.Count > 0)
                {
                    kellchecksum = 1;
                    for (int i = 0; i < csakfsync.Count; i++)
                    {
                        string url = web;
                        if (csakfsync[i].directory != "") url += csakfsync[i].directory + "/";
                        url += csakfsync[i].filename;
                        string filename = rootfolder;
                        if (csakfsync[i].directory != "") filename += csakfsync[i].directory + "\\";
                        filename += csakfsync[i].filename;
                        int kell = 1;
                        if (System.IO.File.Exists(filename))
                        {
                            if (CalculateChecksum(filename) == csakfsync[i].checksum)
                            {
                                kell = 0;
                            }
                            else
                            {
                                System.IO.File.Delete(filename);
                            }
                        }
                        if (kell == 1)
                        {
                            System.IO.Directory.CreateDirectory(filename.Substring(0, filename.LastIndexOf('\\')));
                            int dolgozoik = 1;
                            int volte = 0;
                            // Up to five attempts per file, each verified by hash; an exception
                            // from DownloadFile leaves the loop and is handled by the outer catch.
                            while (dolgozoik == 1 && volte < 5)
                            {
                                volte++;
                                using (WebClient client = new WebClient())
                                {
                                    client.Credentials = new NetworkCredential(user, password);
                                    client.DownloadFile(url, filename);
                                }
                                if (CalculateChecksum(filename) == csakfsync[i].checksum) dolgozoik = 0;
                                else
                                    System.IO.File.Delete(filename);
                            }
                            if (CalculateChecksum(filename) != csakfsync[i].checksum)
                            {
                                System.IO.File.Delete(filename);
                                // Gives up the whole pass after five bad downloads; finally still
                                // rescans because kellchecksum is already 1.
                                return;
                            }
                        }
                    }
                }
                // Other changed files are staged under update\ with the manifest's folder layout.
                // Already staged copies with the right hash are kept, so a later pass resumes
                // where a failed one stopped.
                if (mindennelkul.Count > 0)
                {
                    // Reset first so a pass that returns midway never reaches STOPP with a partial
                    // staged set.
                    kellupdate = 0;
                    for (int i = 0; i < mindennelkul.Count; i++)
                    {
                        string url = web;
                        if (mindennelkul[i].directory != "") url += mindennelkul[i].directory + "/";
                        url += mindennelkul[i].filename;
                        string filename = updatedir;
                        if (mindennelkul[i].directory != "") filename += mindennelkul[i].directory + "\\";
                        filename += mindennelkul[i].filename;
                        Program.FruitSync.hiba(filename + " Download");
                        int kell = 1;
                        if (System.IO.File.Exists(filename))
                        {
                            if (CalculateChecksum(filename) == mindennelkul[i].checksum)
                            {
                                kell = 0;
                            }
                            else
                            {
                                System.IO.File.Delete(filename);
                            }
                        }
                        if (kell == 1)
                        {
                            System.IO.Directory.CreateDirectory(filename.Substring(0, filename.LastIndexOf('\\')));
                            int dolgozoik = 1;
                            int volte = 0;
                            while (dolgozoik == 1 && volte < 5)
                            {
                                volte++;
                                using (WebClient client = new WebClient())
                                {
                                    client.Credentials = new NetworkCredential(user, password);
                                    client.DownloadFile(url, filename);
                                }
                                if (CalculateChecksum(filename) == mindennelkul[i].checksum) dolgozoik = 0;
                                else
                                    System.IO.File.Delete(filename);
                            }
                            if (CalculateChecksum(filename) != mindennelkul[i].checksum)
                            {
                                Program.FruitSync.hiba(filename + " sikertelen");
                                System.IO.File.Delete(filename);
                                return;
                            }
                            Program.FruitSync.hiba(filename + " sikeres");
                        }
                    }
                    kellupdate = 1;
                }
                utolsosikeresvolte = 1;
            }
            catch (WebException exc)
            {
                // Connection closed, connect failure and name resolution failure are logged only
                // when the previous pass succeeded; other web errors are always logged.
                if (exc.Status != WebExceptionStatus.ConnectionClosed && exc.Status != WebExceptionStatus.ConnectFailure && exc.Status != WebExceptionStatus.NameResolutionFailure)
                {
                    if (Program.FruitSync != null)
                    {
                        Program.FruitSync.hiba(exc.Message + exc.StackTrace);
                    }
                }
                else
                {
                    if (utolsosikeresvolte == 1)
                    {
                        if (Program.FruitSync != null)
                        {
                            Program.FruitSync.hiba(exc.Message + exc.StackTrace);
                        }
                    }
                }
                utolsosikeresvolte = 0;
            }
            catch (Exception exc)
            {
                utolsosikeresvolte = 0;
                if (Program.FruitSync != null)
                {
                    Program.FruitSync.hiba(exc.Message + exc.StackTrace);
                }
            }
            finally
            {
                // Rescan runs whenever kellchecksum is set. When STOPP returns true the service is
                // stopping, so the timer stays off; otherwise the timer is restarted.
                if (kellchecksum == 1) checksumbetolt();
                if (kellupdate == 1)
                {
                    if (!Program.STOPP()) timer1.Start();
                }
                else
                    timer1.Start();
            }
        }
    }

}
