/*
 * Reports closed invoices from the MySQL schema named in the registry to a remote order endpoint
 * as JSON, once per timer tick. The constructor fills the category table and starts a 40-second
 * timer. Each tick marks invoices that are not to be sent, selects the pending ones, and builds an
 * ntakszamla for each from its lines, split menus, service charge, tips, delivery fee and
 * payments, then posts it. A second pass sends ticket invoices as ntakjegytype in the same way.
 * Results are written back to rendeles_szamlak: a NULL nktakrsz means pending, and ntakhiba and
 * ntakproba keep the last error and the failed-try count.
 */
using System;
using System.Net;
using System.Text;
using System.Timers;
using Newtonsoft.Json;
using MySql.Data.MySqlClient;
using Microsoft.Win32;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.ServiceProcess;
using System.Globalization;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace FruitSync
{
    /// <summary>
    /// Holds the category map, the identity values read from the registry and the timer. One
    /// instance drives the whole reporting loop, and the timer handler is the only member shown
    /// that touches the database.
    /// </summary>
    public class ntak
    {
        /// <summary>
        /// Fires ntakkuld_timer. The handler stops it on entry and restarts it in finally, so a
        /// slow pass is not entered again by the next tick. The interval is therefore counted from
        /// the end of one pass.
        /// </summary>
        public Timer ntaktimer1;
        const SecurityProtocolType tls13 = SecurityProtocolType.Tls13;

        /// <summary>
        /// Lookup for jegyErvenyessegTipusa. The stored jegy_jegyervenyessegtipusa number is used
        /// directly as the index, so 0 gives EGYEB and 4 gives NAPI_JEGY. A stored value outside
        /// 0..4 throws, and that ticket invoice then goes through the generic error path, which
        /// counts a failed try.
        /// </summary>
        public string[] jegyervenyessegtipusok = new string[] { "EGYEB", "HETI_JEGY", "HAVI_JEGY", "EGYSZERI", "NAPI_JEGY" };
       // Vegyes, Nyugdijas, Idos, Gyerek, Felnott, Master DIAK
        public string[] korcsoportok = new string[] { "VEGYES", "NYUGDIJAS", "IDOS", "GYEREK", "FELNOTT", "DIAK" };

        /// <summary>
        /// Maps the ntakkat number stored on a product to the main category and subcategory sent as
        /// fokategoria and alkategoria on each order line. Keys run from 1 to 41. A product whose
        /// ntakkat is not a key here stops its invoice with a category error instead of being sent.
        /// </summary>
        private Dictionary<int, ntakkategoria> ntakkate = new Dictionary<int, ntakkategoria>();

        /// <summary>
        /// Database number taken from the registry DBname with its fruit_ prefix removed, so
        /// fruit_26 gives 26. If this, etteremid or db1name is zero or empty, each tick re-reads
        /// the registry, and no reporting happens until all three are set.
        /// </summary>
        public int dbid = 0;
        /// <summary>
        /// Number read from the Etterem registry value. Together with dbid it forms the hex prefix
        /// of every order UID, so changing it changes the UIDs of all later orders.
        /// </summary>
        public int etteremid = 0;
        
        /// <summary>
        /// Name of the schema that holds the invoice tables, read from the FruitServer registry
        /// subkey. Every connection switches to it with a USE statement before running any query,
        /// because the unqualified table names below depend on it.
        /// </summary>
        string db1name = "";
       
            /// <summary>
            /// Sets TLS 1.2 and Expect100Continue, fills the category map and starts the timer. Any
            /// exception here is passed to Program.FruitSync.hiba. If it happens before the timer
            /// is created, the object is left with no running timer.
            /// </summary>
            public ntak()
        {
            try
            {

                // ServicePointManager settings apply to the whole process, so they also affect
                // HTTP calls made elsewhere in it. The same two lines are repeated before each
                // POST below.
                System.Net.ServicePointManager.Expect100Continue = true;
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // Each entry pairs a main category with a subcategory. Several numbers share the
                // same pair, for example 1 and 33 both give EGYEB / NEM_VENDEGLATAS, so a pair
                // does not identify a unique number.
                ntakkate.Add(1, new ntakkategoria("EGYEB", "NEM_VENDEGLATAS"));
                ntakkate.Add(2, new ntakkategoria("ETEL", "REGGELI"));
                ntakkate.Add(3, new ntakkategoria("ETEL", "SZENDVICS"));
                ntakkate.Add(4, new ntakkategoria("ETEL", "ELOETEL"));
                ntakkate.Add(5, new ntakkategoria("ETEL", "LEVES"));
                ntakkate.Add(6, new ntakkategoria("ETEL", "FOETEL"));
                ntakkate.Add(7, new ntakkategoria("ETEL", "KORET"));
                ntakkate.Add(8, new ntakkategoria("ETEL", "SAVANYUSAG_SALATA"));
                ntakkate.Add(9, new ntakkategoria("ETEL", "DESSZERT"));
                ntakkate.Add(10, new ntakkategoria("ETEL", "SNACK"));
                ntakkate.Add(11, new ntakkategoria("ETEL", "EGYEB"));
                ntakkate.Add(12, new ntakkategoria("ALKMENTESITAL_HELYBEN", "LIMONADE_SZORP_FACSART"));
                ntakkate.Add(13, new ntakkategoria("ALKMENTESITAL_HELYBEN", "ALKOHOLMENTES_KOKTEL"));
                ntakkate.Add(14, new ntakkategoria("ALKMENTESITAL_HELYBEN", "TEA_FORROCSOKOLADE"));
                ntakkate.Add(15, new ntakkategoria("ALKMENTESITAL_HELYBEN", "KAVE"));
                ntakkate.Add(16, new ntakkategoria("ALKMENTESITAL_NEM_HELYBEN", "VIZ"));
                ntakkate.Add(17, new ntakkategoria("ALKMENTESITAL_NEM_HELYBEN", "ROSTOS_UDITO"));
                ntakkate.Add(18, new ntakkategoria("ALKMENTESITAL_NEM_HELYBEN", "SZENSAVAS_UDITO"));
                ntakkate.Add(19, new ntakkategoria("ALKOHOLOSITAL", "KOKTEL"));
                ntakkate.Add(20, new ntakkategoria("ALKOHOLOSITAL", "LIKOR"));
                ntakkate.Add(21, new ntakkategoria("ALKOHOLOSITAL", "PARLAT"));
                ntakkate.Add(22, new ntakkategoria("ALKOHOLOSITAL", "SOR"));
                ntakkate.Add(23, new ntakkategoria("ALKOHOLOSITAL", "BOR"));
                ntakkate.Add(24, new ntakkategoria("ALKOHOLOSITAL", "PEZSGO"));
                ntakkate.Add(25, new ntakkategoria("EGYEB", "EGYEB"));
                ntakkate.Add(26, new ntakkategoria("EGYEB", "SZERVIZDIJ"));
                ntakkate.Add(27, new ntakkategoria("EGYEB", "BORRAVALO"));
                ntakkate.Add(28, new ntakkategoria("ETEL", "FOETEL_KORETTEL"));
                ntakkate.Add(29, new ntakkategoria("ETEL", "ETELCSOMAG"));
                ntakkate.Add(30, new ntakkategoria("ALKMENTESITAL_NEM_HELYBEN", "ITALCSOMAG"));
                ntakkate.Add(31, new ntakkategoria("ALKOHOLOSITAL", "ITALCSOMAG"));
                ntakkate.Add(32, new ntakkategoria("EGYEB", "KISZALLITASI_DIJ"));
                ntakkate.Add(33, new ntakkategoria("EGYEB", "NEM_VENDEGLATAS"));
                ntakkate.Add(34, new ntakkategoria("EGYEB", "KORNYEZETBARAT_CSOMAGOLAS"));
                ntakkate.Add(35, new ntakkategoria("EGYEB", "MUANYAG_CSOMAGOLAS"));
                ntakkate.Add(36, new ntakkategoria("EGYEB", "KEDVEZMENY"));
                ntakkate.Add(37, new ntakkategoria("ALKMENTESITAL_HELYBEN", "VIZ"));
                ntakkate.Add(38, new ntakkategoria("ALKMENTESITAL_HELYBEN", "ITALCSOMAG"));
                ntakkate.Add(39, new ntakkategoria("ALKMENTESITAL_NEM_HELYBEN", "SZENSAVMENTES_UDITO"));
                ntakkate.Add(40, new ntakkategoria("ETEL", "KOSTOLO"));
                ntakkate.Add(41, new ntakkategoria("ETEL", "PEKSUTEMENY"));

                // The first pass runs 40 000 ms after construction. Later passes start 40 000 ms
                // after the previous one ends, because the handler restarts the timer only in its
                // finally block.
                ntaktimer1 = new Timer();
                ntaktimer1.Interval = 40000; //BUG 20201209 v4.4.0
                ntaktimer1.Elapsed += new System.Timers.ElapsedEventHandler(ntakkuld_timer);
                ntaktimer1.Start();
            }
            catch (Exception ex)
            {
                Program.FruitSync.hiba(ex.Message + ex.StackTrace);
            }
        }

        /// <summary>
        /// One reporting pass. It checks the identity values, runs the cleanup UPDATEs, selects
        /// pending invoice ids, builds and posts each order, then runs the ticket pass. Errors for
        /// a single invoice are caught inside the loops and written to that invoice's row, so one
        /// bad invoice does not stop the others. Anything thrown outside the loops ends the pass
        /// and is logged together with the last invoice id reached.
        /// </summary>
        private void ntakkuld_timer(object sender, EventArgs e)
        {
            // Id of the invoice currently being handled. It is kept outside the try so that error
            // messages, including the outer catch, can name it. A value of -1 means no invoice had
            // been reached.
            long hibasszamlaid = -1;
            try
            {
                // Stopped first and restarted in finally, so a pass longer than the interval is
                // not re-entered. The early return further down also passes through finally, which
                // restarts the timer.
                ntaktimer1.Stop();
                // The registry is read only while one of the three values is unset. Once all are
                // non-zero or non-empty, they are cached in the fields for the life of the object
                // and later changes in the registry are not seen.
                if(dbid == 0 || etteremid == 0 || db1name == "")
                {
                    // If a subkey is missing, OpenSubKey returns null and the next call throws.
                    // The outer catch logs that, the fields stay unset, and the next tick tries
                    // again.
                    RegistryKey key = Registry.LocalMachine.OpenSubKey("Software", true);
                    RegistryKey cydarel = key.OpenSubKey("CydaRel", true);
                    cydarel = cydarel.OpenSubKey("FruitServer", true);
                    db1name = (string)cydarel.GetValue("DBname");
                    key = key.OpenSubKey("FruitSync", true);
                    string dbname;
                    dbname = (string)key.GetValue("DBname");
                    // DBname is expected to be fruit_ followed by digits, so fruit_26 becomes 26.
                    // Any other form makes Convert.ToInt32 throw, and the outer catch ends the
                    // pass.
                    dbid = Convert.ToInt32(dbname.Replace("fruit_", ""));
                    etteremid = Int32.Parse((string)key.GetValue("Etterem"));
                   
                }
                // Ha van üzlet és az üzlet tartozik ehhez az adatbázishoz csak akkor NTAK-ozunk
                if (dbid != 0 && etteremid != 0 && db1name != "")
                {
                    // Builds the order UID prefix: dbid as at least 4 hex digits and etteremid as
                    // at least 3, both zero-padded on the left. For example, dbid 26 and etteremid
                    // 5 give 001A and 005, so the prefix is 001A005. Values that need more digits
                    // are not cut, so the prefix becomes longer.
                    string ntak1 = dbid.ToString("X");
                    while (ntak1.Length < 4)
                    {
                        ntak1 = "0" + ntak1;
                    }
                    string ntak2 = etteremid.ToString("X");
                    while (ntak2.Length < 3)
                    {
                        ntak2 = "0" + ntak2;
                    }
                    string ntakelotag = ntak1 + ntak2;
                    // With no connection string the pass returns at once. The finally block still
                    // restarts the timer, so the check repeats every tick.
                    if (Program.FruitSync.myConnectionString == "") return;
                    using (MySqlConnection databaseConnection = new MySqlConnection(Program.FruitSync.myConnectionString))
                    {
                        databaseConnection.Open();
                        // Backticks inside the schema name are doubled, as MySQL requires inside a
                        // backquoted identifier. A null name becomes an empty identifier.
                        string useadatbazis = "use `" + (db1name ?? "").Replace("`", "``") + "`";
                        string sqlparancs = "";
                        using (MySqlCommand uni = new MySqlCommand(useadatbazis, databaseConnection))
                        {
                            uni.ExecuteNonQuery();
                        }


                        // Settings are read once per pass. borravaloqr must be exactly "1" for
                        // tips to be included. ntaktoken and ntakprovideridsql are the credentials
                        // used for location 16. If a settings row is missing, the default stays;
                        // if there are several rows, the last one read wins.
                        string borravaloqr = "0";
                        string ntaktoken = "";
                       string ntakprovideridsql = "";
                        sqlparancs = "SELECT IFNULL(value, '') as value FROM settings WHERE var = 'borravaloqr'";
                        using (MySqlCommand komm = new MySqlCommand(sqlparancs, databaseConnection))
                        {
                            using (MySqlDataReader MyDReader = komm.ExecuteReader())
                            {
                                while (MyDReader.Read())
                                {
                                    borravaloqr = MyDReader["value"].ToString();
                                }
                            }
                        }
                        sqlparancs = "SELECT IFNULL(value, '') as value FROM settings WHERE var = 'ntakazonhazhoz'";
                        using (MySqlCommand komm = new MySqlCommand(sqlparancs, databaseConnection))
                        {
                            using (MySqlDataReader MyDReader = komm.ExecuteReader())
                            {
                                while (MyDReader.Read())
                                {
                                    ntaktoken = MyDReader["value"].ToString();
                                }
                            }
                        }
                        sqlparancs = "SELECT IFNULL(value, '') as value FROM settings WHERE var = 'ntakprovideridhazhoz'";
                        using (MySqlCommand komm = new MySqlCommand(sqlparancs, databaseConnection))
                        {
                            using (MySqlDataReader MyDReader = komm.ExecuteReader())
                            {
                                while (MyDReader.Read())
                                {
                                    ntakprovideridsql = MyDReader["value"].ToString();
                                }
                            }
                        }
                        

                        // Marks non-ticket invoices that belong to a workday but whose location
                        // lacks a provider id or ntakazon, setting nktakrsz to 2. This takes them
                        // out of the pending selection, which requires nktakrsz to be NULL. If the
                        // LEFT JOIN finds no location row, both columns are NULL, so such invoices
                        // are marked too.
                        sqlparancs = @"UPDATE rendeles_szamlak 
                            LEFT JOIN helyszin ON rendeles_szamlak.helyszin_id = helyszinid 
                            SET  rendeles_szamlak.modo = -1 , nktakrsz = 2   WHERE IFNULL(jegyszamla, 0) = 0 AND  IFNULL(rendeles_szamlak.munkanap_id, 0) != 0 AND (ntakproviderid IS NULL OR ntakazon IS NULL) AND nktakrsz IS NULL";
                        // When both settings credentials exist, location 16 is exempt from this
                        // marking. Its invoices take their token and provider id from settings
                        // instead of from the helyszin row.
                        if (ntaktoken != "" && ntakprovideridsql != "")
                            sqlparancs += @" AND rendeles_szamlak.helyszin_id != 16";
                        using (MySqlCommand komm = new MySqlCommand(sqlparancs, databaseConnection))
                        {
                            komm.ExecuteNonQuery();
                        }

                        // Invoices whose customer has szemelyzet = 1 get nktakrsz 1. The
                        // selections below require nktakrsz NULL and szemelyzet 0, so these
                        // invoices are not sent.
                        sqlparancs = @"UPDATE rendeles_szamlak 
                            LEFT JOIN asztal_rendeles ON sz_asztal_rendeles_id = asztalrendelesid
                            LEFT JOIN vip_ugyfel ON vip_id = ugyfelid
                            SET  rendeles_szamlak.modo = -1 , nktakrsz =1   WHERE  IFNULL(rendeles_szamlak.munkanap_id, 0) != 0  AND nktakrsz IS NULL AND IFNULL(szemelyzet, 0) = 1 ";
                        using (MySqlCommand komm = new MySqlCommand(sqlparancs, databaseConnection))
                        {
                            komm.ExecuteNonQuery();
                        }

                        // Gives up on invoices more than 20 days old with more than 100 failed
                        // tries, setting nktakrsz to 5. The selection without a try limit,
                        // described below, is what lets ntakproba keep counting beyond 5.
                        sqlparancs = @"update rendeles_szamlak
                    SET rendeles_szamlak.modo = -1, nktakrsz = 5
                    WHERE rendeles_szamlak.nktakrsz IS NULL AND datum < NOW() - INTERVAL 20 DAY AND IFNULL(ntakproba, 0) > 100;";
                        using (MySqlCommand komm = new MySqlCommand(sqlparancs, databaseConnection))
                        {
                            komm.ExecuteNonQuery();
                        }
                        // Invoice ids to send in this pass. It is filled by the selections below
                        // and cleared and refilled later for the ticket pass.
                        List<long> szamlak = new List<long>();

                        // rnd.Next(1, 10) returns a value from 1 to 9, so rem is 5 on about one
                        // pass in nine. On those passes, both the order and ticket selections drop
                        // the ntakproba < 5 limit, so invoices that already failed five or more
                        // times get another try.
                        Random rnd = new Random();
                        int rem = rnd.Next(1, 10);

                        if (rem != 5)
                        {
                            // Pending non-ticket invoices: not yet reported, not staff, with a
                            // location row that has both a provider id and ntakazon, and fewer
                            // than five failed tries. A negative invoice linked by sstorno_id to
                            // an existing invoice is held back until that invoice has an nktakrsz.
                            // Positive invoices, and invoices whose linked invoice does not exist,
                            // are taken at once. A zero-total invoice linked to an existing
                            // invoice matches none of these branches.
                            sqlparancs = @"SELECT rsz1.szamlakid FROM rendeles_szamlak  rsz1
                            JOIN helyszin ON rsz1.helyszin_id = helyszinid 
                         LEFT JOIN asztal_rendeles ON sz_asztal_rendeles_id = asztalrendelesid
                         LEFT JOIN vip_ugyfel ON vip_id = ugyfelid
                        LEFT JOIN rendeles_szamlak rsz2 ON rsz1.sstorno_id = rsz2.szamlakid
                         WHERE IFNULL(rsz1.jegyszamla, 0) = 0 AND ntakproviderid IS NOT NULL AND ntakazon IS NOT NULL AND rsz1.nktakrsz IS NULL AND IFNULL(szemelyzet, 0) = 0 AND ((rsz1.szamla_vegosszeg < 0 AND rsz2.nktakrsz IS NOT NULL) OR rsz1.szamla_vegosszeg > 0 OR rsz2.szamlakid IS null) AND IFNULL(rsz1.ntakproba, 0) < 5";
                        }
                        else
                        {
                            // Same query without the ntakproba limit, used on the passes where rem
                            // is 5.
                            sqlparancs = @"SELECT rsz1.szamlakid FROM rendeles_szamlak  rsz1
                            JOIN helyszin ON rsz1.helyszin_id = helyszinid 
                         LEFT JOIN asztal_rendeles ON sz_asztal_rendeles_id = asztalrendelesid
                         LEFT JOIN vip_ugyfel ON vip_id = ugyfelid
                        LEFT JOIN rendeles_szamlak rsz2 ON rsz1.sstorno_id = rsz2.szamlakid
                         WHERE IFNULL(rsz1.jegyszamla, 0) = 0 AND ntakproviderid IS NOT NULL AND ntakazon IS NOT NULL AND rsz1.nktakrsz IS NULL AND IFNULL(szemelyzet, 0) = 0 AND ((rsz1.szamla_vegosszeg < 0 AND rsz2.nktakrsz IS NOT NULL) OR rsz1.szamla_vegosszeg > 0 OR rsz2.szamlakid IS null) ";
                        }
                        using (MySqlCommand MyDBCommand = new MySqlCommand(sqlparancs, databaseConnection))
                        {
                            using (MySqlDataReader MyDReader = MyDBCommand.ExecuteReader())
                            {
                                while (MyDReader.Read())
                                {
                                    szamlak.Add(Convert.ToInt64(MyDReader["szamlakid"].ToString()));
                                } // While
                            }
                        }
                        // Location 16 invoices are collected separately when the settings
                        // credentials exist. This query needs no provider id on the location row
                        // and does not filter on jegyszamla. It keeps the five-try limit even on
                        // the passes where rem is 5.
                        if (ntaktoken != "" && ntakprovideridsql != "")
                        {
                            sqlparancs = @"SELECT rsz1.szamlakid FROM rendeles_szamlak rsz1
                            LEFT JOIN asztal_rendeles ON sz_asztal_rendeles_id = asztalrendelesid
                            LEFT JOIN vip_ugyfel ON vip_id = ugyfelid
                            LEFT JOIN rendeles_szamlak rsz2 ON rsz1.sstorno_id = rsz2.szamlakid
                            WHERE rsz1.helyszin_id = 16 AND rsz1.nktakrsz IS NULL AND IFNULL(szemelyzet, 0) = 0 AND ((rsz1.szamla_vegosszeg < 0 AND rsz2.nktakrsz IS NOT NULL) OR rsz1.szamla_vegosszeg > 0 OR rsz2.szamlakid IS null) AND IFNULL(rsz1.ntakproba, 0) < 5";
                            using (MySqlCommand MyDBCommand = new MySqlCommand(sqlparancs, databaseConnection))
                            {
                                using (MySqlDataReader MyDReader = MyDBCommand.ExecuteReader())
                                {
                                    while (MyDReader.Read())
                                    {
                                        szamlak.Add(Convert.ToInt64(MyDReader["szamlakid"].ToString()));
                                    } // While
                                }
                            }
                        }
                        // Last stored ntakhiba of the current invoice. An error text equal to it
                        // is not written again, so a repeated identical failure leaves the row
                        // untouched.
                        string taroltntakhiba = "";
                        int ii = 0;
                        // Processes invoices one at a time. Each iteration has its own try, so a
                        // failure is recorded on that invoice and the loop continues with the next
                        // index.
                        while (ii < szamlak.Count)
                        {
                            try
                            {
                                int elso;
                                hibasszamlaid = szamlak[ii];
                                
                                // Payload for this invoice. Its order header, item list and
                                // payment list are filled by the steps below. It is serialized
                                // only when there is no data error and at least one payment entry
                                // exists.
                                ntakszamla NTAKszamla = new ntakszamla();
                                // Per-invoice accumulators. vegosszeg and kerekites come from the
                                // invoice header. fineltersum totals every item price added to the
                                // order. repoharar totals the rrepohar lines, which are left out
                                // of the item list.
                                double NTAKvegosszeg = 0;
                                double NTAKkerekites = 0;
                                double NTAKfineltersum = 0;
                                double NTAKrepoharar = 0;
                                string NTAKazon = "";
                                int NTAKprovid = 1;
                                int hazhozfutardij = 0; //BUG 2020.12.09 v4.4.0
                                
                                taroltntakhiba = "";
                                string hibaval = "";
                                // Menu rows are held here while reading and split into order lines
                                // only after the reader is closed, because a menu's price can be
                                // shared only once all of its child rows are known.
                                List<ntakmenu> menutetelek = new List<ntakmenu>();
                                elso = 0;
                                // Returns one row per order line of the invoice; lines with a
                                // storno_id are excluded. tk is the pack that was sold and tk2 is
                                // the product's pack flagged ntakkisz = 1. mennyiseg converts the
                                // sold count into tk2 units: 2 of a pack with valtoszam 0.5,
                                // against a tk2 valtoszam of 1, gives 1. eladasi_ar prefers the
                                // paid price over the list price. Header columns repeat on every
                                // row.
                                sqlparancs = @"SELECT DATE_FORMAT(DATE(datum), '%Y-%m-%d') as targynap, IFNULL(asztal_rendeles.aktivelvitel, 0) AS elvitel, tk.valtoszam, tk2.valtoszam, termek_nev, ntakkat, tk.valtoszam * rendeles.termek_db / tk2.valtoszam as mennyiseg, kiszerelesnev,  IFNULL(fizetett_ar, termek_ar) as eladasi_ar
                            , DATE_FORMAT(asztal_rendeles.kezdoido, '%Y-%m-%d %H:%i:%s') AS kezdoido
                            , DATE_FORMAT(datum, '%Y-%m-%d %H:%i:%s') AS vegeido, sstorno_id, rendeles.menu_id, rendelesid, IFNULL(termek_ar, 0) as termek_ar, termek_db as eredetidarab, IFNULL(rafaertek, afa_ertek) as afa_ertek, szamla_vegosszeg, IFNULL(szamla_kerekites, 0) as szamla_kerekites, ntakazon, ntakproviderid,  tk2.termekkiszerelesid as ntakkiszid, termekid, IFNULL(rrepohar, 0) as rrepohar, rendeles_szamlak.helyszin_id, IFNULL(hazhoz_futardij, 0) as hazhoz_futardij,
                            IFNULL(ntakhiba, '') as ntakhiba, IFNULL(ntakproba, 0) as ntakproba
                            FROM rendeles_szamlak
                            LEFT JOIN helyszin ON rendeles_szamlak.helyszin_id = helyszinid
                            JOIN asztal_rendeles ON sz_asztal_rendeles_id = asztalrendelesid
                            JOIN rendeles ON asztalrendelesid = asztal_rendeles_id
                            JOIN termek ON termek_id = termekid
                            join afa on afa_id = afaid
                            JOIN termek_kiszereles tk ON ter_ki_id = tk.termekkiszerelesid
                            left JOIN termek_kiszereles tk2 ON tk2.termek_id = termekid AND tk2.ntakkisz = 1
                            left JOIN kiszereles ON tk2.kiszereles_id = kiszerelesid
                            WHERE szamlakid = " + szamlak[ii].ToString() + " AND storno_id IS null";
                                // Set to 1 at the first data problem. The read loop then stops,
                                // the invoice is not posted, and its error text is stored instead.
                                int hibaa = 0;
                                // Failed tries so far. Values above 1 enable the one-unit
                                // corrections to rounding, total and payments further down.
                                int ntakprobanr = 0;
                                using (MySqlCommand MyDBCommand = new MySqlCommand(sqlparancs, databaseConnection))
                                {
                                    using (MySqlDataReader MyDReader = MyDBCommand.ExecuteReader())
                                    {
                                        // Reading stops at the first row that sets hibaa, so later
                                        // rows are not checked and only the first problem is
                                        // reported.
                                        while (MyDReader.Read() && hibaa == 0)
                                        {


                                            // The stored error text and try count are header
                                            // columns with the same value on every row, so they
                                            // are taken from the first row.
                                            if (elso == 0)
                                            {
                                                taroltntakhiba = MyDReader["ntakhiba"].ToString();
                                                int.TryParse(MyDReader["ntakproba"].ToString(), out ntakprobanr);
                                            }
                                            // With no pack flagged ntakkisz for the product there
                                            // is no unit to report quantities in. The invoice is
                                            // held back with an error that names the product id
                                            // and name.
                                            if (DBNull.Value.Equals(MyDReader["ntakkiszid"]))
                                            {
                                                hibaa = 1;
                                                hibaval = "NTAK NINCS NTAK KISZERELES " + MyDReader["termekid"].ToString() + " " + MyDReader["termek_nev"].ToString();
                                            }
                                            if (hibaa == 0)
                                            {
                                                if (elso == 0)
                                                {
                                                    // Location 16 uses the token and provider id from
                                                    // settings; every other location uses the values
                                                    // joined from its helyszin row. The token becomes
                                                    // the Bearer header of the POST.
                                                    if (MyDReader["helyszin_id"].ToString() == "16")
                                                    {
                                                        NTAKazon = ntaktoken;
                                                        int.TryParse(ntakprovideridsql, out NTAKprovid);
                                                        NTAKszamla.providerID = NTAKprovid;
                                                    }
                                                    else
                                                    {
                                                        NTAKazon = MyDReader["ntakazon"].ToString();
                                                        int.TryParse(MyDReader["ntakproviderid"].ToString(), out NTAKprovid);
                                                        NTAKszamla.providerID = NTAKprovid;
                                                    }
                                                    NTAKszamla.order.targynap = MyDReader["targynap"].ToString();
                                                    NTAKszamla.order.rendelesKezdete = MyDReader["kezdoido"].ToString();
                                                    NTAKszamla.order.rendelesVege = MyDReader["vegeido"].ToString();
                                                    // An elvitel value of "1" gives helybenFogyasztott
                                                    // false; any other value, including the IFNULL
                                                    // default 0, gives true.
                                                    if (MyDReader["elvitel"].ToString() == "1")
                                                        NTAKszamla.order.helybenFogyasztott = false;
                                                    else
                                                        NTAKszamla.order.helybenFogyasztott = true;
                                                    int.TryParse(MyDReader["hazhoz_futardij"].ToString(), out hazhozfutardij); //BUG 2020.12.09 v4.4.0
                                                    NTAKszamla.order.osszesitett = false; // 2024.11.29
                                                    // Header total and rounding are read as doubles. A
                                                    // NULL szamla_kerekites arrives as 0 through IFNULL.
                                                    NTAKvegosszeg = Convert.ToDouble(MyDReader["szamla_vegosszeg"]);
                                                    NTAKkerekites = Convert.ToDouble(MyDReader["szamla_kerekites"]);
                                                    // A positive total, or a missing sstorno_id, makes a
                                                    // NORMAL order keyed by this invoice's id. Otherwise
                                                    // the invoice is sent as SZTORNO: its total and
                                                    // rounding are made positive, and its orderUID is
                                                    // built from the sstorno_id, matching the UID the
                                                    // original was reported under. For example, with
                                                    // prefix 001A005, invoice 900 cancelling 850 gets
                                                    // orderUID 001A005850.
                                                    if (NTAKvegosszeg > 0 || DBNull.Value.Equals(MyDReader["sstorno_id"]))
                                                    {
                                                        NTAKszamla.order.rendelesBesorolasa = ntakrendelesBesorolasatipus.NORMAL;
                                                        NTAKszamla.order.orderUID = ntakelotag + szamlak[ii].ToString();
                                                    }
                                                    else
                                                    {
                                                        NTAKszamla.order.rendelesBesorolasa = ntakrendelesBesorolasatipus.SZTORNO; // 2020.10.21 +kerekites nem kell toltese
                                                        NTAKvegosszeg = -1 * NTAKvegosszeg;
                                                        NTAKkerekites = -1 * NTAKkerekites;
                                                        NTAKszamla.order.orderUID = ntakelotag + MyDReader["sstorno_id"].ToString();
                                                    }
                                                    
                                                }
                                                // elso counts the rows that passed the pack check,
                                                // so the header fields above are filled only from
                                                // the first such row.
                                                elso++;
                                                // rrepohar lines are summed into NTAKrepoharar at
                                                // unit price times the original count and are not
                                                // sent as items. The sum is later taken out of the
                                                // order total and out of the payments.
                                                if (MyDReader["rrepohar"].ToString() == "1")
                                                {
                                                    // repoharat összegzi 202103
                                                    NTAKrepoharar += Math.Round(Convert.ToDouble(MyDReader["eladasi_ar"]) * Convert.ToDouble(MyDReader["eredetidarab"].ToString()), 0, MidpointRounding.AwayFromZero);
                                                }
                                                else if (DBNull.Value.Equals(MyDReader["menu_id"]))
                                                {
                                                    // An ordinary line with no menu_id becomes one item.
                                                    // Its bruttoEgysegar is the line total: unit price
                                                    // times count, rounded half away from zero. For
                                                    // example, 333.5 × 3 = 1000.5 gives 1001.
                                                    rendelesTetelektype rend = new rendelesTetelektype();
                                                    // The name is the product name plus the tk2 pack
                                                    // name, both passed through ekezetconvert. A NULL
                                                    // pack name, which happens when there is no tk2 row,
                                                    // gives an empty second part.
                                                    rend.megnevezes = ekezetconvert(MyDReader["termek_nev"].ToString()) + " " + ekezetconvert(MyDReader["kiszerelesnev"].ToString());
                                                    // A line with no ntakkat, or with a number that is
                                                    // not a key in ntakkate, stops the invoice with an
                                                    // error naming the line.
                                                    if (DBNull.Value.Equals(MyDReader["ntakkat"]))
                                                    {
                                                        hibaa = 1;
                                                        hibaval = "Hiányzó ntak kategoria  " + rend.megnevezes;
                                                    }
                                                    else
                                                    {
                                                        int ntakkat = Convert.ToInt32(MyDReader["ntakkat"]);
                                                        if (ntakkate.ContainsKey(ntakkat))
                                                        {
                                                            rend.fokategoria = ntakkate[ntakkat].fokat;
                                                            rend.alkategoria = ntakkate[ntakkat].alkat;
                                                        }
                                                        else
                                                        {
                                                            hibaa = 1;
                                                            hibaval = "Hibás ntak kategoria  " + rend.megnevezes;
                                                        }
                                                    }

                                                    // A VAT rate text of 5, 18, 27 or 0 selects the
                                                    // category. Any other rate leaves afaKategoria at
                                                    // its initial value. The query prefers the line's
                                                    // own rafaertek over the product's VAT row.
                                                    if (MyDReader["afa_ertek"].ToString() == "5")
                                                        rend.afaKategoria = ntakafaKategoriatype.A_5;
                                                    else if (MyDReader["afa_ertek"].ToString() == "18")
                                                        rend.afaKategoria = ntakafaKategoriatype.B_18;
                                                    else if (MyDReader["afa_ertek"].ToString() == "27")
                                                        rend.afaKategoria = ntakafaKategoriatype.C_27;
                                                    else if (MyDReader["afa_ertek"].ToString() == "0")
                                                        rend.afaKategoria = ntakafaKategoriatype.E_0;

                                                    rend.bruttoEgysegar = Math.Round(Convert.ToDouble(MyDReader["eladasi_ar"]) * Convert.ToDouble(MyDReader["eredetidarab"].ToString()), 0, MidpointRounding.AwayFromZero);
                                                    NTAKfineltersum += rend.bruttoEgysegar; // 20250221 Kiszámoljuk, de NE küldjük

                                                    // The unit comes from the lowercased, trimmed tk2
                                                    // pack name. Names not listed, including an empty
                                                    // one, fall back to DARAB.
                                                    string kieger = MyDReader["kiszerelesnev"].ToString().ToLower().Trim();
                                                    switch (kieger)
                                                    {
                                                        case "l":
                                                        case "liter":
                                                        case "lit":
                                                            rend.mennyisegiEgyseg = ntakmennyisegEgysegtype.LITER;
                                                            break;
                                                        case "kg":
                                                        case "kilo":
                                                        case "kilogramm":
                                                        case "kilogram":
                                                            rend.mennyisegiEgyseg = ntakmennyisegEgysegtype.KILOGRAMM;
                                                            break;
                                                        case "egyseg":
                                                            rend.mennyisegiEgyseg = ntakmennyisegEgysegtype.EGYSEG;
                                                            break;
                                                        default:
                                                            rend.mennyisegiEgyseg = ntakmennyisegEgysegtype.DARAB;
                                                            break;
                                                    }
                                                    // Quantity is rounded to four decimals and negated
                                                    // for SZTORNO orders. The line price itself stays as
                                                    // computed, so the sign of the line is carried by
                                                    // the quantity.
                                                    if (NTAKszamla.order.rendelesBesorolasa == ntakrendelesBesorolasatipus.SZTORNO)
                                                        rend.mennyiseg = -1 * Math.Round(Convert.ToDouble(MyDReader["mennyiseg"].ToString()),4);
                                                    else
                                                        rend.mennyiseg = Math.Round(Convert.ToDouble(MyDReader["mennyiseg"].ToString()),4);
                                                    // *     tétel DARABSZáMa az indikatív ár meghatározásnál figyelembe vehető;  
                                                    rend.tetelszam = 1;
                                                    NTAKszamla.order.rendelesTetelek.Add(rend);
                                                }
                                                else
                                                {
                                                    // A menu line keeps its raw values so that the
                                                    // splitting step below can price the child rows once
                                                    // all rows have been read.
                                                    ntakmenu temp = new ntakmenu();

                                                    temp.mennyiseg = Convert.ToDouble(MyDReader["mennyiseg"].ToString());
                                                    temp.rendelesid = Convert.ToInt64(MyDReader["rendelesid"].ToString());
                                                    temp.menu_id = Convert.ToInt64(MyDReader["menu_id"].ToString());
                                                    temp.eredetidarab = Convert.ToDouble(MyDReader["eredetidarab"].ToString());
                                                    temp.termek_ar = Convert.ToDouble(MyDReader["termek_ar"].ToString());
                                                    // A zero list price becomes 0.001, so every child
                                                    // still has a weight and osszar cannot be zero in
                                                    // the share division below.
                                                    if (temp.termek_ar == 0)
                                                        temp.termek_ar = 0.001;
                                                    if (DBNull.Value.Equals(MyDReader["eladasi_ar"]))
                                                        temp.eladasi_ar = 0;
                                                    else
                                                        temp.eladasi_ar = Convert.ToDouble(MyDReader["eladasi_ar"].ToString());
                                                    // The sold price gets the same 0.001 floor. For a
                                                    // head row, this price times the count becomes the
                                                    // total shared among its children.
                                                    if (temp.eladasi_ar == 0)
                                                        temp.eladasi_ar = 0.001;
                                                    if (MyDReader["afa_ertek"].ToString() == "5")
                                                        temp.afaKategoria = ntakafaKategoriatype.A_5;
                                                    else if (MyDReader["afa_ertek"].ToString() == "18")
                                                        temp.afaKategoria = ntakafaKategoriatype.B_18;
                                                    else if (MyDReader["afa_ertek"].ToString() == "27")
                                                        temp.afaKategoria = ntakafaKategoriatype.C_27;
                                                    else if (MyDReader["afa_ertek"].ToString() == "0")
                                                        temp.afaKategoria = ntakafaKategoriatype.E_0;
                                                    // Unit mapping is the same as for ordinary lines:
                                                    // liter and kilogram spellings are listed, egyseg
                                                    // maps to EGYSEG, and everything else maps to DARAB.
                                                    string kieger = MyDReader["kiszerelesnev"].ToString().ToLower().Trim();
                                                    switch (kieger)
                                                    {
                                                        case "l":
                                                        case "liter":
                                                        case "lit":
                                                            temp.mennyisegiEgyseg = ntakmennyisegEgysegtype.LITER;
                                                            break;
                                                        case "kg":
                                                        case "kilo":
                                                        case "kilogramm":
                                                        case "kilogram":
                                                            temp.mennyisegiEgyseg = ntakmennyisegEgysegtype.KILOGRAMM;
                                                            break;
                                                        case "egyseg":
                                                            temp.mennyisegiEgyseg = ntakmennyisegEgysegtype.EGYSEG;
                                                            break;
                                                        default:
                                                            temp.mennyisegiEgyseg = ntakmennyisegEgysegtype.DARAB;
                                                            break;
                                                    }
                                                    temp.megnevezes = ekezetconvert(MyDReader["termek_nev"].ToString()) + " " + ekezetconvert(MyDReader["kiszerelesnev"].ToString());
                                                    // ha nincs kategoria akkor nem enged, nincs default érték
                                                    if (DBNull.Value.Equals(MyDReader["ntakkat"]))
                                                    {
                                                        hibaa = 1;
                                                        hibaval = "Hiányzó ntak kategoria  " + temp.megnevezes;
                                                    }
                                                    else
                                                    {
                                                        // A number that is not in ntakkate stops the
                                                        // invoice, just like a missing ntakkat. Both cases
                                                        // produce the same message text here.
                                                        int ntakkat = Convert.ToInt32(MyDReader["ntakkat"]);
                                                        if (ntakkate.ContainsKey(ntakkat))
                                                        {
                                                            temp.fokategoria = ntakkate[ntakkat].fokat;
                                                            temp.alkategoria = ntakkate[ntakkat].alkat;
                                                        }
                                                        else
                                                        {
                                                            hibaa = 1;
                                                            hibaval = "Hiányzó ntak kategoria  " + temp.megnevezes;
                                                        }
                                                    }

                                                    // Heads and children are stored in read order. The
                                                    // split loops below depend on that order to find the
                                                    // last child of each menu.
                                                    menutetelek.Add(temp);
                                                }




                                            }



                                        } // whilw
                                    }
                                }

                                // Bontas csak a menu tetelekre
                                for (int fej = 0; fej < menutetelek.Count; fej++)
                                {

                                    // A head row is one whose menu_id equals its own rendelesid,
                                    // and its children carry that rendelesid as their menu_id.
                                    // When the outer loop reaches a child row, this test fails, so
                                    // children are handled only inside their head's loops.
                                    if ( menutetelek[fej].menu_id == menutetelek[fej].rendelesid)
                                    {
                                        int legelso = -1;
                                        double osszar = 0;
                                        // alapar is the head's ordered count. Child quantities are
                                        // multiplied by it, so two menus report each child at
                                        // twice its own quantity.
                                        double alapar = menutetelek[fej].eredetidarab;
                                        // rendelestetelossz is the head's sold price times its
                                        // count, rounded half away from zero. It is the amount the
                                        // whole menu adds to the order.
                                        double rendelestetelossz = Math.Round(menutetelek[fej].eladasi_ar * alapar, 0, MidpointRounding.AwayFromZero);
                                        // The first scan sums the children's list prices into
                                        // osszar as weights. legelso ends on the last matching
                                        // child, which later takes the rounding remainder.
                                        for (int tag = 0; tag < menutetelek.Count; tag++)
                                        {
                                            if (menutetelek[tag].menu_id == menutetelek[fej].rendelesid && tag != fej)
                                            {
                                                 legelso = tag;
                                                osszar += menutetelek[tag].termek_ar;
                                            }
                                        }
                                        if (legelso == -1)
                                        {
                                            // The head itself becomes the item, using the head's
                                            // own category, VAT and unit.
                                            rendelesTetelektype rend = new rendelesTetelektype();
                                            rend.megnevezes = menutetelek[fej].megnevezes;
                                            rend.fokategoria = menutetelek[fej].fokategoria;
                                            rend.alkategoria = menutetelek[fej].alkategoria;
                                            rend.afaKategoria = menutetelek[fej].afaKategoria;
                                            rend.mennyisegiEgyseg = menutetelek[fej].mennyisegiEgyseg;

                                            if (NTAKszamla.order.rendelesBesorolasa == ntakrendelesBesorolasatipus.SZTORNO)
                                                rend.mennyiseg = -1 * menutetelek[fej].mennyiseg * alapar;
                                            else
                                                rend.mennyiseg = menutetelek[fej].mennyiseg * alapar;
                                            rend.tetelszam = 1;
                                           
                                            // A menu with no child rows is sent as one line priced
                                            // rendelestetelossz, which already contains the count.
                                            // Example: count 2 at 1 500 gives 3 000.
                                            rend.bruttoEgysegar = Math.Round(rendelestetelossz, 0, MidpointRounding.AwayFromZero);
                                            NTAKfineltersum += rend.bruttoEgysegar; // 20250221 Kiszámoljuk, de NE küldjük
                                            NTAKszamla.order.rendelesTetelek.Add(rend);
                                        }
                                        else
                                        {
                                            // The second scan walks the same list in the same
                                            // order, so the shares are computed for exactly the
                                            // children counted in the first scan.
                                            double osszesbontott = 0;
                                            for (int tag = 0; tag < menutetelek.Count; tag++)
                                            {
                                                if (menutetelek[tag].menu_id == menutetelek[fej].rendelesid && tag != fej)
                                                {
                                                    rendelesTetelektype rend = new rendelesTetelektype();
                                                    rend.megnevezes = menutetelek[tag].megnevezes;
                                                    rend.fokategoria = menutetelek[tag].fokategoria;
                                                    rend.alkategoria = menutetelek[tag].alkategoria;
                                                    rend.afaKategoria = menutetelek[tag].afaKategoria;
                                                    rend.mennyisegiEgyseg = menutetelek[tag].mennyisegiEgyseg;
                                                    // Child quantity times menu count, negated for
                                                    // SZTORNO orders.
                                                    if (NTAKszamla.order.rendelesBesorolasa == ntakrendelesBesorolasatipus.SZTORNO)
                                                        rend.mennyiseg = -1 * menutetelek[tag].mennyiseg * alapar;
                                                    else
                                                        rend.mennyiseg = menutetelek[tag].mennyiseg * alapar;
                                                    rend.tetelszam = 1;
                                                    if (tag != legelso)
                                                    {
                                                        // A menu's total is spread over its children in
                                                        // proportion to each child's list price, and only
                                                        // over the children. Every child except legelso gets
                                                        // a rounded share. legelso is the last matching
                                                        // child and takes whatever is left, so the shares
                                                        // add up exactly to rendelestetelossz. Example:
                                                        // total 3 000, children priced 600, 300, 100 (osszar
                                                        // 1 000): 1 800, 900, then 300 as the remainder.
                                                        rend.bruttoEgysegar = Math.Round(menutetelek[tag].termek_ar * rendelestetelossz / osszar, 0, MidpointRounding.AwayFromZero);
                                                        osszesbontott += rend.bruttoEgysegar;
                                                    }
                                                    else
                                                    {
                                                        rend.bruttoEgysegar = rendelestetelossz - osszesbontott;
                                                    }
                                                    NTAKfineltersum += rend.bruttoEgysegar; // 20250221 Kiszámoljuk, de NE küldjük
                                                    NTAKszamla.order.rendelesTetelek.Add(rend);
                                                }
                                            }
                                        }
                                    }

                                }

                                // Service charge rows with szamla_afa_tipus = 1, one per VAT rate.
                                // Each becomes a SZERVIZDIJ item with quantity 1. For SZTORNO
                                // orders the amount itself is negated, and it also counts in
                                // fineltersum.
                                sqlparancs = @"SELECT szamla_afa_ertek, szamla_afa_osszeg FROM rendeles_szamlak_afa WHERE szamla_afa_tipus = 1 AND szamla_afaszamlakid = " + szamlak[ii].ToString();
                                using (MySqlCommand komm = new MySqlCommand(sqlparancs, databaseConnection))
                                {
                                    using (MySqlDataReader MyDReader = komm.ExecuteReader())
                                    {
                                        while (MyDReader.Read())
                                        {
                                            rendelesTetelektype rend = new rendelesTetelektype();
                                            rend.mennyiseg = 1;
                                            rend.tetelszam = 1;
                                            if (NTAKszamla.order.rendelesBesorolasa == ntakrendelesBesorolasatipus.SZTORNO)
                                                rend.bruttoEgysegar = -1 * Convert.ToDouble(MyDReader["szamla_afa_osszeg"].ToString());
                                            else
                                                rend.bruttoEgysegar = Convert.ToDouble(MyDReader["szamla_afa_osszeg"].ToString());
                                            NTAKfineltersum += rend.bruttoEgysegar;
                                            if (MyDReader["szamla_afa_ertek"].ToString() == "5")
                                                rend.afaKategoria = ntakafaKategoriatype.A_5;
                                            else if (MyDReader["szamla_afa_ertek"].ToString() == "18")
                                                rend.afaKategoria = ntakafaKategoriatype.B_18;
                                            else if (MyDReader["szamla_afa_ertek"].ToString() == "27")
                                                rend.afaKategoria = ntakafaKategoriatype.C_27;
                                            else if (MyDReader["szamla_afa_ertek"].ToString() == "0")
                                                rend.afaKategoria = ntakafaKategoriatype.E_0;
                                            rend.megnevezes = "Szervizdíj";
                                            rend.fokategoria = "EGYEB";
                                            rend.alkategoria = "SZERVIZDIJ";
                                            rend.mennyisegiEgyseg = ntakmennyisegEgysegtype.DARAB;
                                            NTAKszamla.order.rendelesTetelek.Add(rend);
                                        } // while
                                    }
                                }



                                // Tips are read only when borravaloqr is "1". Each row keeps its
                                // currency, exchange rate and pairing codes so it can be merged
                                // into a payment below. The workday rate defaults to 1 when none
                                // is stored for that currency.
                                List<borravalolistatype> borrlista = new List<borravalolistatype>();
                                int borrsum = 0;
                                if (borravaloqr == "1")
                                {
                                    sqlparancs = @"SELECT borravalo_osszeg, penznem, IFNULL(adoparos1, '') as adoparos1, IFNULL(adoparos2, '') as adoparos2, IFNULL(ntakparos, '') as ntakparos, IFNULL(arfolyam, 1) AS arfolyam FROM borravalo 
                                            JOIN fizetoeszkoz ON fizetoeszkozid = penznem 
                                            JOIN rendeles_szamlak ON szamlak_id = szamlakid
                                            LEFT JOIN munkanap_arfolyam ON rendeles_szamlak.munkanap_id  = munkanap_arfolyam.munkanap_id AND munkanap_arfolyam.fizetoeszkoz_id = fizetoeszkozid
                                            WHERE szamlak_id = " + szamlak[ii].ToString();
                                    using (MySqlCommand komm = new MySqlCommand(sqlparancs, databaseConnection))
                                    {
                                        using (MySqlDataReader MyDReader = komm.ExecuteReader())
                                        {
                                            while (MyDReader.Read())
                                            {
                                                borravalolistatype fiz = new borravalolistatype();
                                                fiz.borravalo_osszeg = Convert.ToDouble(MyDReader["borravalo_osszeg"].ToString());
                                                fiz.penznem = Convert.ToInt64(MyDReader["penznem"].ToString());
                                                fiz.arfolyam = Convert.ToDouble(MyDReader["arfolyam"].ToString());
                                                fiz.adoparos1 = MyDReader["adoparos1"].ToString();
                                                fiz.adoparos2 = MyDReader["adoparos2"].ToString();
                                                fiz.ntakparos = MyDReader["ntakparos"].ToString();

                                                borrlista.Add(fiz);
                                                // borrsum is the HUF tip total. Each tip is
                                                // converted by its rate, truncated by the cast and
                                                // made positive, so 10 at rate 395.5 adds 3955, and
                                                // -3.7 adds 3.
                                                borrsum += Math.Abs((int)(fiz.borravalo_osszeg * fiz.arfolyam));
                                            }
                                        }
                                    }
                                }
                                // All tips form one BORRAVALO item at 0% VAT, priced at their HUF
                                // total.
                                if (borrsum > 0)
                                {
                                    rendelesTetelektype rend = new rendelesTetelektype();
                                    rend.mennyiseg = 1;
                                    rend.tetelszam = 1;
                                    rend.bruttoEgysegar = borrsum;
                                    NTAKfineltersum += rend.bruttoEgysegar;
                                    rend.afaKategoria = ntakafaKategoriatype.E_0;
                                    rend.megnevezes = "Borravaló";
                                    rend.fokategoria = "EGYEB";
                                    rend.alkategoria = "BORRAVALO";
                                    rend.mennyisegiEgyseg = ntakmennyisegEgysegtype.DARAB;
                                    NTAKszamla.order.rendelesTetelek.Add(rend);
                                }
                                // A positive delivery fee from the header becomes a
                                // KISZALLITASI_DIJ item at the 27% VAT category.
                                if (hazhozfutardij > 0)
                                {
                                    rendelesTetelektype rend = new rendelesTetelektype();
                                    rend.mennyiseg = 1;
                                    rend.tetelszam = 1;
                                    rend.bruttoEgysegar = Math.Abs(hazhozfutardij); // 20250211
                                    NTAKfineltersum += rend.bruttoEgysegar;
                                    rend.afaKategoria = ntakafaKategoriatype.C_27;
                                    rend.megnevezes = "Futárdíj";
                                    rend.fokategoria = "EGYEB";
                                    rend.alkategoria = "KISZALLITASI_DIJ";
                                    rend.mennyisegiEgyseg = ntakmennyisegEgysegtype.DARAB;
                                    NTAKszamla.order.rendelesTetelek.Add(rend);
                                }

                                if (NTAKkerekites != 0 && borrsum == 0 && NTAKrepoharar == 0 && ntakprobanr > 1 && NTAKfineltersum % 5 != Math.Abs(NTAKkerekites))// ha újra küldés
                                {
                                    if ( NTAKfineltersum + NTAKkerekites - NTAKvegosszeg == 1)
                                    {
                                        NTAKkerekites = NTAKkerekites - 1; // hátha 5-ös hiba 2020.10
                                    }

                                    if (NTAKfineltersum + NTAKkerekites - NTAKvegosszeg == -1)
                                    {
                                        NTAKkerekites = NTAKkerekites + 1;// hátha 5-ös hiba 2020.10
                                    }
                                }
                                else if (NTAKkerekites == 0 && borrsum == 0 && NTAKrepoharar == 0 && ntakprobanr > 1)
                                {
                                    if (NTAKvegosszeg - NTAKfineltersum == 1 )
                                    {
                                        NTAKvegosszeg = NTAKvegosszeg - 1;
                                    }
                                    else if ( NTAKvegosszeg - NTAKfineltersum == -1)
                                    {
                                        NTAKvegosszeg = NTAKvegosszeg + 1;
                                    }
                                }

                                // Order total sent: header total plus tips minus rounding, with
                                // the rrepohar amount subtracted. On SZTORNO orders, where the
                                // header figures were made positive above, it is added instead.
                                // Example for a normal order: total 5000, tips 500, rounding 2 and
                                // repoharar 300 give 5198. Each double is truncated by its cast.
                                if (NTAKszamla.order.rendelesBesorolasa == ntakrendelesBesorolasatipus.SZTORNO)
                                    NTAKszamla.order.fizetesiInformaciok.rendelesVegosszegeHUF = (int)NTAKvegosszeg + borrsum - (int)NTAKkerekites + (int)NTAKrepoharar;
                                else
                                    NTAKszamla.order.fizetesiInformaciok.rendelesVegosszegeHUF = (int)NTAKvegosszeg + borrsum - (int)NTAKkerekites - (int)NTAKrepoharar;

                               

                                // Set when a euro cash payment appears. It makes the rounding be
                                // recomputed from the converted payments after they are all known.
                                int euroval = 0;
                                // Payment rows of the invoice, with their currency's pairing codes
                                // and the workday exchange rate. The rate defaults to 1 when none
                                // is stored for that currency.
                                sqlparancs = @"SELECT rendkifiz_osszeg, penznem, IFNULL(ntakparos, '') as ntakparos, IFNULL(arfolyam, 1 ) as arfolyam, IFNULL(leadoba, 1) as leadoba, ifnull(adoparos2, '') as adoparos2, ifnull(adoparos1, '') as adoparos1  FROM rendeles_kifizetes 
                            JOIN fizetoeszkoz ON fizetoeszkozid = penznem 
                            JOIN rendeles_szamlak on szamlak_id = szamlakid
                            LEFT JOIN munkanap_arfolyam ON munkanap_arfolyam.munkanap_id = rendeles_szamlak.munkanap_id AND penznem = fizetoeszkoz_id
                            WHERE szamlak_id = " + szamlak[ii].ToString();
                                using (MySqlCommand komm = new MySqlCommand(sqlparancs, databaseConnection))
                                {
                                    using (MySqlDataReader MyDReader = komm.ExecuteReader())
                                    {
                                        while (MyDReader.Read())
                                        {
                                            double fizo = Convert.ToDouble(MyDReader["rendkifiz_osszeg"].ToString());
                                            double fizoarf = Convert.ToDouble(MyDReader["arfolyam"].ToString());
                                            long fizopenz = Convert.ToInt64(MyDReader["penznem"].ToString());
                                            // A tip in the same currency as this payment row is
                                            // added to the payment amount, and the tip is flagged
                                            // kesz so it is not also sent as a separate payment
                                            // below.
                                            for (int z = 0; z < borrlista.Count; z++)
                                            {
                                                if (fizopenz == borrlista[z].penznem)
                                                {
                                                    borrlista[z].kesz = 1;
                                                   
                                                    if (NTAKszamla.order.rendelesBesorolasa == ntakrendelesBesorolasatipus.SZTORNO)
                                                        fizo += borrlista[z].borravalo_osszeg;
                                                    else
                                                        fizo += borrlista[z].borravalo_osszeg;
                                                }
                                            }

                                            string fizeszk = MyDReader["ntakparos"].ToString();
                                            string fizeszk1 = MyDReader["adoparos1"].ToString();
                                            string fizeszk2 = MyDReader["adoparos2"].ToString();
                                            int lead = Convert.ToInt32(MyDReader["leadoba"].ToString());
                                            // Zero amounts are skipped. The payment type is chosen
                                            // in this order: fixed penznem ids 0, 1 and 3; then
                                            // the currency's ntakparos text, sent as it is; then
                                            // adoparos2 atutalas; then the adoparos1 codes.
                                            // Anything that matches none of these becomes EGYEB.
                                            if (fizo != 0)
                                            {
                                                fizetesiModoktype fiz = new fizetesiModoktype();

                                                if (fizopenz == 0)
                                                    fiz.fizetesiMod = ntakfizetesiModtipus.KESZPENZHUF;
                                                else if (fizopenz == 1)
                                                    fiz.fizetesiMod = ntakfizetesiModtipus.BANKKARTYA;
                                                else if (fizopenz == 3)
                                                    fiz.fizetesiMod = ntakfizetesiModtipus.KESZPENZEUR;
                                                else if (fizeszk != "")
                                                    fiz.fizetesiMod = fizeszk; // cél a sok-golas és confighoz hozzáadás nélkül elintézni
                                                else if (fizeszk2.ToLower() == "atutalas")
                                                    fiz.fizetesiMod = ntakfizetesiModtipus.ATUTALAS;
                                                else if (fizeszk1.ToLower() == "o2")
                                                    fiz.fizetesiMod = ntakfizetesiModtipus.SZEPKARTYA;
                                                else if (fizeszk1.ToLower() == "o3")
                                                    fiz.fizetesiMod = ntakfizetesiModtipus.EGYEB;
                                                else if (fizeszk1.ToLower() == "o7")
                                                    fiz.fizetesiMod = ntakfizetesiModtipus.VOUCHER;
                                                else if (fizeszk1.ToLower() == "o8")
                                                    fiz.fizetesiMod = ntakfizetesiModtipus.EGYEB;
                                                else if (fizeszk1.ToLower() == "n")
                                                    fiz.fizetesiMod = ntakfizetesiModtipus.BANKKARTYA;
                                                else if (fizeszk1.ToLower() == "p")
                                                    fiz.fizetesiMod = ntakfizetesiModtipus.KESZPENZHUF;
                                                else
                                                    fiz.fizetesiMod = ntakfizetesiModtipus.EGYEB;
                                                if (fiz.fizetesiMod == ntakfizetesiModtipus.KESZPENZEUR)
                                                    euroval = 1;
                                                // The HUF amount is the currency amount times the
                                                // rate, truncated, and negated for SZTORNO orders.
                                                // For example, 12.5 at rate 400 gives 5000.
                                                if (NTAKszamla.order.rendelesBesorolasa == ntakrendelesBesorolasatipus.SZTORNO)
                                                    fiz.fizetettOsszegHUF = -1 * (int)(fizo * fizoarf);
                                                else
                                                    fiz.fizetettOsszegHUF = (int)(fizo * fizoarf);
                                                NTAKszamla.order.fizetesiInformaciok.fizetesiModok.Add(fiz);
                                            }
                                        } // whilw
                                    }
                                }
                                // Tips whose currency had no payment row become separate payment
                                // entries, using the same type mapping and the same sign rule.
                                if (borrlista.Count > 0)
                                {
                                    for (int z = 0; z < borrlista.Count; z++)
                                    {
                                        if (borrlista[z].kesz == 0)
                                        {
                                            fizetesiModoktype fiz = new fizetesiModoktype();
                                            if (borrlista[z].penznem == 0)
                                                fiz.fizetesiMod = ntakfizetesiModtipus.KESZPENZHUF;
                                            else if (borrlista[z].penznem == 1)
                                                fiz.fizetesiMod = ntakfizetesiModtipus.BANKKARTYA;
                                            else if (borrlista[z].penznem == 3)
                                                fiz.fizetesiMod = ntakfizetesiModtipus.KESZPENZEUR;
                                            else if (borrlista[z].ntakparos != "")
                                                fiz.fizetesiMod = borrlista[z].ntakparos; // cél a sok-golas és confighoz hozzáadás nélkül elintézni
                                            else if (borrlista[z].adoparos2.ToLower() == "atutalas")
                                                fiz.fizetesiMod = ntakfizetesiModtipus.ATUTALAS;
                                            else if (borrlista[z].adoparos1.ToLower() == "o2")
                                                fiz.fizetesiMod = ntakfizetesiModtipus.SZEPKARTYA;
                                            else if (borrlista[z].adoparos1.ToLower() == "o3")
                                                fiz.fizetesiMod = ntakfizetesiModtipus.EGYEB;
                                            else if (borrlista[z].adoparos1.ToLower() == "o7")
                                                fiz.fizetesiMod = ntakfizetesiModtipus.VOUCHER;
                                            else if (borrlista[z].adoparos1.ToLower() == "o8")
                                                fiz.fizetesiMod = ntakfizetesiModtipus.EGYEB;
                                            else if (borrlista[z].adoparos1.ToLower() == "n")
                                                fiz.fizetesiMod = ntakfizetesiModtipus.BANKKARTYA;
                                            else if (borrlista[z].adoparos1.ToLower() == "p")
                                                fiz.fizetesiMod = ntakfizetesiModtipus.KESZPENZHUF;
                                            else
                                                fiz.fizetesiMod = ntakfizetesiModtipus.EGYEB;
                                            if (fiz.fizetesiMod == ntakfizetesiModtipus.KESZPENZEUR)
                                                euroval = 1;
                                            if (NTAKszamla.order.rendelesBesorolasa == ntakrendelesBesorolasatipus.SZTORNO)
                                                fiz.fizetettOsszegHUF = -1 * (int)(borrlista[z].borravalo_osszeg * borrlista[z].arfolyam);
                                            else
                                                fiz.fizetettOsszegHUF = (int)(borrlista[z].borravalo_osszeg * borrlista[z].arfolyam);
                                            NTAKszamla.order.fizetesiInformaciok.fizetesiModok.Add(fiz);
                                        }
                                    }
                                }
                                // The rrepohar amount is taken off the payments in list order. A
                                // payment larger than what remains absorbs the rest; otherwise it
                                // is zeroed and its amount is subtracted. Example: repoharar 300
                                // with payments 200 and 1000 leaves 0 and 900. The backward loop
                                // then removes the zero entry, and running from the end keeps
                                // RemoveAt from shifting entries not yet visited.
                                if (NTAKrepoharar > 0)
                                {
                                    double mehetdel = NTAKrepoharar;
                                    for (int y = 0; y < NTAKszamla.order.fizetesiInformaciok.fizetesiModok.Count && mehetdel > 0; y++)
                                    {
                                        if (NTAKszamla.order.fizetesiInformaciok.fizetesiModok[y].fizetettOsszegHUF > mehetdel)
                                        {
                                            // mehetdel is built from rounded line totals and whole
                                            // payment amounts, so rounding it here does not change
                                            // its value.
                                            int ossz = (int)Math.Round(mehetdel, 0);

                                            NTAKszamla.order.fizetesiInformaciok.fizetesiModok[y].fizetettOsszegHUF -= ossz;
                                            mehetdel = 0;
                                        }
                                        else
                                        {
                                            int ossz = (NTAKszamla.order.fizetesiInformaciok.fizetesiModok[y].fizetettOsszegHUF);
                                            NTAKszamla.order.fizetesiInformaciok.fizetesiModok[y].fizetettOsszegHUF = 0;
                                            mehetdel -= ossz;
                                        }
                                    }
                                    double osszbe = 0;
                                    for (int y = NTAKszamla.order.fizetesiInformaciok.fizetesiModok.Count - 1; y >= 0; y--)
                                    {
                                        if (NTAKszamla.order.fizetesiInformaciok.fizetesiModok[y].fizetettOsszegHUF == 0)
                                            NTAKszamla.order.fizetesiInformaciok.fizetesiModok.RemoveAt(y);
                                        else
                                        {
                                            osszbe += NTAKszamla.order.fizetesiInformaciok.fizetesiModok[y].fizetettOsszegHUF;
                                        }
                                    }

                                }

                                // With a euro cash payment, the rounding becomes the difference
                                // between the HUF payments and the line sum, so exchange
                                // differences go into the KEREKITES entry. For example, payments
                                // of 5010 against lines of 5000 give 10, which is sent as −10.
                                if (euroval == 1)
                                {
                                    double fizossz = 0;
                                    for (int y = 0; y < NTAKszamla.order.fizetesiInformaciok.fizetesiModok.Count; y++)
                                    {
                                        fizossz += NTAKszamla.order.fizetesiInformaciok.fizetesiModok[y].fizetettOsszegHUF;
                                    }
                                    NTAKkerekites = fizossz - NTAKfineltersum;
                                }
                                // Retry-only nudge. When no rounding, tip, rrepohar amount or euro
                                // payment applies and the payments differ from the header total by
                                // exactly 1, the first payment moves by 1 toward the total, but
                                // only if it is positive.
                                if (NTAKkerekites == 0 && borrsum == 0 && NTAKrepoharar == 0 && euroval == 0 && ntakprobanr > 1)
                                {
                                    double fizossz = 0;
                                    for (int y = 0; y < NTAKszamla.order.fizetesiInformaciok.fizetesiModok.Count; y++)
                                    {
                                        fizossz += NTAKszamla.order.fizetesiInformaciok.fizetesiModok[y].fizetettOsszegHUF;
                                    }
                                    if (fizossz - NTAKvegosszeg == 1)
                                    {
                                        if (NTAKszamla.order.fizetesiInformaciok.fizetesiModok[0].fizetettOsszegHUF > 0)
                                        {
                                            NTAKszamla.order.fizetesiInformaciok.fizetesiModok[0].fizetettOsszegHUF -= 1;
                                        }
                                    }
                                    else if (fizossz - NTAKvegosszeg == -1)
                                    {
                                        if (NTAKszamla.order.fizetesiInformaciok.fizetesiModok[0].fizetettOsszegHUF > 0)
                                        {
                                            NTAKszamla.order.fizetesiInformaciok.fizetesiModok[0].fizetettOsszegHUF += 1;
                                        }
                                    }
                                }
                                // Rounding is reported as a KEREKITES payment with the opposite
                                // sign, so rounding 2 gives −2. The order total above likewise
                                // subtracts the rounding.
                                if (NTAKkerekites != 0)
                                {
                                    fizetesiModoktype fiz = new fizetesiModoktype();
                                    fiz.fizetesiMod = ntakfizetesiModtipus.KEREKITES;
                                    fiz.fizetettOsszegHUF = -1 * (int)NTAKkerekites; // 2025.02.11
                                    
                                    NTAKszamla.order.fizetesiInformaciok.fizetesiModok.Add(fiz);
                                }
                              
                           
                                // An invoice without any payment entry is not sent. Setting
                                // nktakrsz to 0 takes it out of the pending selection for good.
                                if (NTAKszamla.order.fizetesiInformaciok.fizetesiModok.Count == 0)
                                {
                                    // fel sincs véve fizetési teendő, ezért olyan mintha soha nem is küldějük el 
                                    sqlparancs = @"UPDATE rendeles_szamlak SET  modo = -1 , nktakrsz = '0' WHERE szamlakid  = '" + szamlak[ii].ToString() + "'";
                                    using (MySqlCommand komm = new MySqlCommand(sqlparancs, databaseConnection))
                                    {
                                        komm.ExecuteNonQuery();
                                    }
                                }
                                else if (hibaa == 0)
                                {

                                    // Only invoices without a data error are posted. The null
                                    // osszesitettIndoklasa property is removed from the JSON by
                                    // exact text replacement. When debugg is "1", the body is
                                    // logged before sending.
                                    string json;
                                    json = JsonConvert.SerializeObject(NTAKszamla);
                                    json = json.Replace(",\"osszesitettIndoklasa\":null", ""); // A NULL objektum az api-nak nem fontos, így kiszedjük
                                    if (Program.FruitSync.debugg=="1") Program.FruitSync.hiba(json);
                                    System.Net.ServicePointManager.Expect100Continue = true;
                                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                                    HttpWebRequest httpWebRequest = null;

                                    // POST with the invoice's token as Bearer and a 5-second
                                    // timeout. The endpoint address is passed through
                                    // Program.Szerver before the request is created.
                                    httpWebRequest = (HttpWebRequest)WebRequest.Create(Program.Szerver("https://reporting-gateway.example/api/ntak/order"));
                                    httpWebRequest.ContentType = "application/json";
                                    httpWebRequest.Method = "POST";
                                    httpWebRequest.KeepAlive = true;
                                    httpWebRequest.Timeout = 5000;
                                    httpWebRequest.Headers.Add("Authorization", "Bearer " + NTAKazon);

                                    // Disposing the writer finishes the request body. GetResponse
                                    // then throws WebException on timeouts and on HTTP error
                                    // statuses, and the WebException handler below records those.
                                    using (var stream = httpWebRequest.GetRequestStream())
                                    {
                                        using (var writer = new StreamWriter(stream, Encoding.UTF8))
                                        {
                                            writer.Write(json);
                                        }
                                    }
                                    string result = "";
                                    using (var httpResponse = httpWebRequest.GetResponse())
                                    using (var streamReader = new StreamReader(httpResponse.GetResponseStream(), Encoding.UTF8))
                                    {
                                        result = streamReader.ReadToEnd();
                                    }
                                    if (result == "")
                                    {
                                        Program.FruitSync.hiba("NINCS VÁLASZ" + json);
                                    }
                                    ntakvalasz valasz;
                                    // The body is parsed as ntakvalasz, and only its success flag
                                    // is checked here.
                                    valasz = JsonConvert.DeserializeObject<ntakvalasz>(result);
                                    // On success, nktakrsz becomes the orderUID. That ends the
                                    // invoice's pending state, and for an original invoice it lets
                                    // its storno be selected on a later pass. Otherwise the
                                    // response, prefixed with the invoice id and passed through
                                    // Program.Subs with 255, goes into ntakhiba, and ntakproba
                                    // goes up by one.
                                    if (valasz.success == true)
                                    {

                                        sqlparancs = @"UPDATE rendeles_szamlak SET modo = -1 , nktakrsz = '" + NTAKszamla.order.orderUID + "' WHERE szamlakid  = '" + szamlak[ii].ToString() + "'";
                                        using (MySqlCommand komm = new MySqlCommand(sqlparancs, databaseConnection))
                                        {
                                            komm.ExecuteNonQuery();
                                        }

                                    }
                                    else
                                    {
                                        sqlparancs = @"UPDATE rendeles_szamlak SET modo = -1 , ntakhiba = @ntakhiba, ntakproba = IFNULL(ntakproba, 0) +1   WHERE szamlakid  = '" + szamlak[ii].ToString() + "'";
                                        using (MySqlCommand komm = new MySqlCommand(sqlparancs, databaseConnection))
                                        {
                                            string hibaszoveg = Program.Subs(hibasszamlaid + " " + result, 255);
                                            komm.Parameters.AddWithValue("@ntakhiba", hibaszoveg);
                                            komm.ExecuteNonQuery();
                                        }
                                        if (Program.FruitSync.debugg == "1") { Program.FruitSync.hiba(szamlak[ii].ToString() + " ==> " + json); Program.FruitSync.hiba(szamlak[ii].ToString() + " <== " + result);  }
                                    }
                                }
                                else // NEM NEM VAN HIBA
                                {
                                    // A data error is stored in ntakhiba without counting a try,
                                    // and only when it differs from the stored text. The invoice
                                    // stays pending and is rebuilt on every pass until its data is
                                    // corrected.
                                    sqlparancs = @"UPDATE rendeles_szamlak SET  modo = -1 , ntakhiba = @ntakhiba   WHERE szamlakid  = '" + szamlak[ii].ToString() + "'";
                                    using (MySqlCommand komm = new MySqlCommand(sqlparancs, databaseConnection))
                                    {
                                        string hibaszoveg = Program.Subs(hibaval, 255);
                                        komm.Parameters.AddWithValue("@ntakhiba", hibaszoveg);
                                        if (hibaszoveg != taroltntakhiba)
                                        {
                                            komm.ExecuteNonQuery();
                                        }
                                    }
                                }

                            }
                            catch (WebException ew)
                            {
                                // Timeouts, network failures and HTTP error statuses store the
                                // message without counting a try. Such invoices keep being retried
                                // each pass without reaching the five-try limit, and the write is
                                // skipped when the text equals the stored one.
                                sqlparancs = @"UPDATE rendeles_szamlak SET modo=-1, ntakhiba = @ntakhiba   WHERE szamlakid  = '" + szamlak[ii].ToString() + "'";
                                using (MySqlCommand komm = new MySqlCommand(sqlparancs, databaseConnection))
                                {
                                    string hibaszoveg = Program.Subs(hibasszamlaid.ToString() + " " + ew.Message + ew.StackTrace, 255);

                                    komm.Parameters.AddWithValue("@ntakhiba", hibaszoveg);
                                    if (hibaszoveg != taroltntakhiba)
                                    {
                                        komm.ExecuteNonQuery();
                                    }
                                }

                            }
                            catch (Exception ex)
                            {
                                // Any other failure, such as an unparsable value or a response
                                // without the expected shape, counts as a try. ntakproba goes up
                                // by one and the error text is written every time.
                                sqlparancs = @"UPDATE rendeles_szamlak SET  modo = -1 , ntakhiba = @ntakhiba, ntakproba = IFNULL(ntakproba, 0) +1   WHERE szamlakid  = '" + szamlak[ii].ToString() + "'";

                                using (MySqlCommand komm = new MySqlCommand(sqlparancs, databaseConnection))
                                {
                                    string hibaszoveg = Program.Subs(hibasszamlaid.ToString() + " " + ex.Message + ex.StackTrace, 255);

                                    komm.Parameters.AddWithValue("@ntakhiba", hibaszoveg);
                                    komm.ExecuteNonQuery();
                                }

                            }

                            ii++;
                        }


                        // éljegy
                        if (rem != 5)
                        {
                            // Pending, non-staff ticket invoices (jegyszamla = 1), with the same
                            // storno ordering and the same try-limit rule as the order selection.
                            // No location or provider id is required, because ticket credentials
                            // come from settings.
                            sqlparancs = @"SELECT rsz1.szamlakid FROM rendeles_szamlak rsz1
                         LEFT JOIN asztal_rendeles ON sz_asztal_rendeles_id = asztalrendelesid
                         LEFT JOIN vip_ugyfel ON vip_id = ugyfelid
                            LEFT JOIN rendeles_szamlak rsz2 ON rsz1.sstorno_id = rsz2.szamlakid
                         WHERE IFNULL(rsz1.jegyszamla, 0) = 1 AND rsz1.nktakrsz IS NULL AND IFNULL(szemelyzet, 0) = 0 AND ((rsz1.szamla_vegosszeg < 0 AND rsz2.nktakrsz IS NOT NULL) OR rsz1.szamla_vegosszeg > 0 OR rsz2.szamlakid IS null) AND IFNULL(rsz1.ntakproba, 0) < 5";
                        }
                        else
                        {
                            sqlparancs = @"SELECT rsz1.szamlakid FROM rendeles_szamlak rsz1
                         LEFT JOIN asztal_rendeles ON sz_asztal_rendeles_id = asztalrendelesid
                         LEFT JOIN vip_ugyfel ON vip_id = ugyfelid
                            LEFT JOIN rendeles_szamlak rsz2 ON rsz1.sstorno_id = rsz2.szamlakid
                         WHERE IFNULL(rsz1.jegyszamla, 0) = 1 AND rsz1.nktakrsz IS NULL AND IFNULL(szemelyzet, 0) = 0 AND ((rsz1.szamla_vegosszeg < 0 AND rsz2.nktakrsz IS NOT NULL) OR rsz1.szamla_vegosszeg > 0 OR rsz2.szamlakid IS null) ";
                        }
                        // The id list is cleared and reused, so the order ids handled above are
                        // not processed again in the ticket pass.
                        szamlak.Clear();
                        using (MySqlCommand MyDBCommand = new MySqlCommand(sqlparancs, databaseConnection))
                        {
                            using (MySqlDataReader MyDReader = MyDBCommand.ExecuteReader())
                            {
                                while (MyDReader.Read())
                                {
                                    szamlak.Add(Convert.ToInt64(MyDReader["szamlakid"].ToString()));
                                } // While
                            }
                        }

                        // Ticket credentials are read only when there is at least one ticket
                        // invoice to send.
                        if (szamlak.Count > 0)
                        {
                            string jegyntakid = "";
                            int jegyntakproviderid = 0;
                            sqlparancs = "SELECT IFNULL(value, '') as value FROM settings WHERE var = 'jegyntakazon'";
                            using (MySqlCommand komm = new MySqlCommand(sqlparancs, databaseConnection))
                            {
                                using (MySqlDataReader MyDReader = komm.ExecuteReader())
                                {
                                    while (MyDReader.Read())
                                    {
                                        jegyntakid = MyDReader["value"].ToString();
                                    }
                                }
                            }
                            // A NULL value gives 0, which disables ticket sending. A non-numeric
                            // value throws outside the per-invoice try, so the outer catch ends
                            // the pass.
                            sqlparancs = "SELECT IFNULL(value, 0) as value FROM settings WHERE var = 'jegyntakproviderid'";
                            using (MySqlCommand komm = new MySqlCommand(sqlparancs, databaseConnection))
                            {
                                using (MySqlDataReader MyDReader = komm.ExecuteReader())
                                {
                                    while (MyDReader.Read())
                                    {
                                        jegyntakproviderid = Convert.ToInt32(MyDReader["value"].ToString());
                                    }
                                }
                            }

                            if (jegyntakid != "" && jegyntakproviderid != 0)
                            {
                                int jj = 0;
                                while (jj < szamlak.Count)
                                {
                                    try
                                    {
                                        int elso;
                                        hibasszamlaid = szamlak[jj];
                                        ntakjegytype NTAKjegy = new ntakjegytype();
                                        double NTAKkerekites = 0;
                                        string hibaval = "";
                                        taroltntakhiba = "";

                                        elso = 0;
                                        // The same line query as for orders, plus the ticket
                                        // validity and age-group numbers, which default to 0 when
                                        // NULL.
                                        sqlparancs = @"SELECT DATE_FORMAT(DATE(datum), '%Y-%m-%d') as targynap, IFNULL(asztal_rendeles.aktivelvitel, 0) AS elvitel, tk.valtoszam, tk2.valtoszam, termek_nev, ntakkat, tk.valtoszam * rendeles.termek_db / tk2.valtoszam as mennyiseg, kiszerelesnev,  IFNULL(fizetett_ar, termek_ar) as eladasi_ar, IFNULL(jegy_jegyervenyessegtipusa, 0) as jegy_jegyervenyessegtipusa, IFNULL(jegy_korcsoport, 0) as jegy_korcsoport
                            , DATE_FORMAT(asztal_rendeles.kezdoido, '%Y-%m-%d %H:%i:%s') AS kezdoido
                            , DATE_FORMAT(datum, '%Y-%m-%d %H:%i:%s') AS vegeido, sstorno_id, rendeles.menu_id, rendelesid, IFNULL(termek_ar, 0) as termek_ar, termek_db as eredetidarab, IFNULL(rafaertek, afa_ertek) as afa_ertek, szamla_vegosszeg, IFNULL(szamla_kerekites, 0) as szamla_kerekites, ntakazon, ntakproviderid,  tk2.termekkiszerelesid as ntakkiszid, termekid, IFNULL(rrepohar, 0) as rrepohar, rendeles_szamlak.helyszin_id, IFNULL(hazhoz_futardij, 0) as hazhoz_futardij,
                            IFNULL(ntakhiba, '') as ntakhiba                            
                            FROM rendeles_szamlak
                            LEFT JOIN helyszin ON rendeles_szamlak.helyszin_id = helyszinid
                            JOIN asztal_rendeles ON sz_asztal_rendeles_id = asztalrendelesid
                            JOIN rendeles ON asztalrendelesid = asztal_rendeles_id
                            JOIN termek ON termek_id = termekid
                            join afa on afa_id = afaid
                            JOIN termek_kiszereles tk ON ter_ki_id = tk.termekkiszerelesid
                            left JOIN termek_kiszereles tk2 ON tk2.termek_id = termekid AND tk2.ntakkisz = 1
                            left JOIN kiszereles ON tk2.kiszereles_id = kiszerelesid
                            WHERE szamlakid = " + szamlak[jj].ToString() + " AND storno_id IS null ";
                                        // Set on the first line that has no ntakkisz pack. Reading
                                        // then stops and the invoice is not posted. No error text
                                        // is written in that case, so the invoice stays pending.
                                        int hibaa2 = 0;
                                        using (MySqlCommand MyDBCommand = new MySqlCommand(sqlparancs, databaseConnection))
                                        {
                                            using (MySqlDataReader MyDReader = MyDBCommand.ExecuteReader())
                                            {
                                                while (MyDReader.Read() && hibaa2 == 0)
                                                {
                                                    if (elso == 0)
                                                        taroltntakhiba = MyDReader["ntakhiba"].ToString();
                                                    if (DBNull.Value.Equals(MyDReader["ntakkiszid"]))
                                                    {
                                                        hibaa2 = 1;
                                                        hibaval = "NTAK NINCS NTAK KISZERELES " + MyDReader["termekid"].ToString() + " " + MyDReader["termek_nev"].ToString();
                                                    }

                                                    // Each unit sold becomes its own ticket entry, so a
                                                    // line with termek_db 3 adds three identical
                                                    // entries, each at the rounded unit price. The count
                                                    // must be a whole number here; a fractional count
                                                    // throws and is recorded as a failed try.
                                                    int hanyszor = Convert.ToInt32(MyDReader["eredetidarab"].ToString());
                                                    for (int h = 0; h < hanyszor; h++)
                                                    {
                                                        if (hibaa2 == 0)
                                                        {
                                                            // Transaction fields are filled once, from the first
                                                            // ticket. tranzakcioAzonosito is sent as AUTO, and
                                                            // ertekesitesiCsatorna is sent as HELYSZINI.
                                                            if (elso == 0)
                                                            {
                                                                NTAKjegy.tranzakcioAzonosito = "AUTO"; // BUG 2023.05.26 Jegynél nem schema azonosítás, mert nem hibás
                                                                NTAKjegy.tranzakcioIdopontja = MyDReader["vegeido"].ToString();
                                                                NTAKjegy.ertekesitesiCsatorna = "HELYSZINI";
                                                                NTAKjegy.egyebTetelek = new List<string>();
                                                                NTAKjegy.touristCardId = "";
                                                                // Rounding comes from the invoice header and is
                                                                // added as a KEREKITES payment after the payments
                                                                // have been read.
                                                                NTAKkerekites = Convert.ToDouble(MyDReader["szamla_kerekites"]);
                                                            }
                                                            elso++;
                                                            eladottJegyektype jegy = new eladottJegyektype();
                                                            if (MyDReader["afa_ertek"].ToString() == "5")
                                                                jegy.afaKategoria = ntakafaKategoriatype.A_5;
                                                            else if (MyDReader["afa_ertek"].ToString() == "18")
                                                                jegy.afaKategoria = ntakafaKategoriatype.B_18;
                                                            else if (MyDReader["afa_ertek"].ToString() == "27")
                                                                jegy.afaKategoria = ntakafaKategoriatype.C_27;
                                                            else if (MyDReader["afa_ertek"].ToString() == "0")
                                                                jegy.afaKategoria = ntakafaKategoriatype.E_0;
                                                            jegy.azonnalFelhasznalt = false; // 2025.02.27
                                                           
                                                            // bruttoAr is sent as text: the unit price rounded
                                                            // half away from zero, so 1499.5 gives "1500".
                                                            jegy.bruttoAr = Math.Round(Convert.ToDouble(MyDReader["eladasi_ar"]), 0, MidpointRounding.AwayFromZero).ToString();
                                                            // The validity start is the time of this pass in
                                                            // round-trip format, not the sale time read into
                                                            // vegeido.
                                                            jegy.ervenyessegKezdete = DateTime.Now.ToString("o", CultureInfo.InvariantCulture);
                                                            jegy.jegyAzonosito = "AUTO"; // 2023.05.26. UUID nem jo
                                                            jegy.jegyErvenyessegTipusa = jegyervenyessegtipusok[Convert.ToInt32(MyDReader["jegy_jegyervenyessegtipusa"].ToString())];
                                                            jegy.jegyMegnevezes = ekezetconvert(MyDReader["termek_nev"].ToString()) + " " + ekezetconvert(MyDReader["kiszerelesnev"].ToString());
                                                            jegy.jegyMegnevezes = ekezetconvert(MyDReader["termek_nev"].ToString()) + " " + ekezetconvert(MyDReader["kiszerelesnev"].ToString());
                                                            jegy.kedvezmenyek = new List<string>();
                                                            jegy.korcsoport = korcsoportok[Convert.ToInt32(MyDReader["jegy_korcsoport"].ToString())];
                                                            jegy.touristCardId = "";
                                                            jegy.maxBelepesekSzama = 1;
                                                            jegy.ntakRendszerKategoria = "EGYENI";
                                                            // ntakkat values 43, 44 and 45 switch the system
                                                            // category; any other value keeps EGYENI. These
                                                            // numbers are not keys in ntakkate, which ticket
                                                            // lines do not consult.
                                                            if (MyDReader["ntakkat"].ToString() == "43")
                                                                jegy.ntakRendszerKategoria = "CSOPORTOS";
                                                            if (MyDReader["ntakkat"].ToString() == "44")
                                                                jegy.ntakRendszerKategoria = "CSALADI";
                                                            if (MyDReader["ntakkat"].ToString() == "45")
                                                                jegy.ntakRendszerKategoria = "ONALLO_BELEPESRE_NEM_JOGOSITO";
                                                            jegy.szemelyekSzama = 1;
                                                            jegy.tssProgramAzonosito = "DEFAULT";
                                                            NTAKjegy.eladottJegyek.Add(jegy);
                                                        }
                                                    }
                                                } // whilw
                                            }
                                        }

                                        // Fizetési mód ugyanaz lesz mint nyugtán
                                        int euroval = 0;
                                        // Payment rows are read and mapped to payment types as for
                                        // orders, but without tip merging, storno negation or the
                                        // rrepohar deduction.
                                        sqlparancs = @"SELECT rendkifiz_osszeg, penznem, IFNULL(ntakparos, '') as ntakparos, IFNULL(arfolyam, 1 ) as arfolyam, IFNULL(leadoba, 1) as leadoba, ifnull(adoparos2, '') as adoparos2, ifnull(adoparos1, '') as adoparos1  FROM rendeles_kifizetes 
                            JOIN fizetoeszkoz ON fizetoeszkozid = penznem 
                            JOIN rendeles_szamlak on szamlak_id = szamlakid
                            LEFT JOIN munkanap_arfolyam ON munkanap_arfolyam.munkanap_id = rendeles_szamlak.munkanap_id AND penznem = fizetoeszkoz_id
                            WHERE szamlak_id = " + szamlak[jj].ToString();
                                        using (MySqlCommand komm = new MySqlCommand(sqlparancs, databaseConnection))
                                        {
                                            using (MySqlDataReader MyDReader = komm.ExecuteReader())
                                            {
                                                while (MyDReader.Read())
                                                {

                                                    double fizo = Convert.ToDouble(MyDReader["rendkifiz_osszeg"].ToString());
                                                    double fizoarf = Convert.ToDouble(MyDReader["arfolyam"].ToString());
                                                    long fizopenz = Convert.ToInt64(MyDReader["penznem"].ToString());
                                                    string fizeszk = MyDReader["ntakparos"].ToString();
                                                    string fizeszk1 = MyDReader["adoparos1"].ToString();
                                                    string fizeszk2 = MyDReader["adoparos2"].ToString();
                                                    int lead = Convert.ToInt32(MyDReader["leadoba"].ToString());
                                                    if (fizo != 0)
                                                    {
                                                        fizetesiModoktype fiz = new fizetesiModoktype();

                                                        if (fizopenz == 0)
                                                            fiz.fizetesiMod = ntakfizetesiModtipus.KESZPENZHUF;
                                                        else if (fizopenz == 1)
                                                            fiz.fizetesiMod = ntakfizetesiModtipus.BANKKARTYA;
                                                        else if (fizopenz == 3)
                                                            fiz.fizetesiMod = ntakfizetesiModtipus.KESZPENZEUR;
                                                        else if (fizeszk != "")
                                                            fiz.fizetesiMod = fizeszk; // cél a sok-golas és confighoz hozzáadás nélkül elintézni
                                                        else if (fizeszk2.ToLower() == "atutalas")
                                                            fiz.fizetesiMod = ntakfizetesiModtipus.ATUTALAS;
                                                        else if (fizeszk1.ToLower() == "o2")
                                                            fiz.fizetesiMod = ntakfizetesiModtipus.SZEPKARTYA;
                                                        else if (fizeszk1.ToLower() == "o3")
                                                            fiz.fizetesiMod = ntakfizetesiModtipus.EGYEB;
                                                        else if (fizeszk1.ToLower() == "o7")
                                                            fiz.fizetesiMod = ntakfizetesiModtipus.VOUCHER;
                                                        else if (fizeszk1.ToLower() == "o8")
                                                            fiz.fizetesiMod = ntakfizetesiModtipus.EGYEB;
                                                        else if (fizeszk1.ToLower() == "n")
                                                            fiz.fizetesiMod = ntakfizetesiModtipus.BANKKARTYA;
                                                        else if (fizeszk1.ToLower() == "p")
                                                            fiz.fizetesiMod = ntakfizetesiModtipus.KESZPENZHUF;
                                                        else
                                                            fiz.fizetesiMod = ntakfizetesiModtipus.EGYEB;
                                                        if (fiz.fizetesiMod == ntakfizetesiModtipus.KESZPENZEUR)
                                                            euroval = 1;
                                                        // The HUF amount is the currency amount times the
                                                        // rate, truncated. No sign change is applied,
                                                        // because ticket invoices are not classified as
                                                        // storno here.
                                                        fiz.fizetettOsszegHUF = (int)(fizo * fizoarf);
                                                        NTAKjegy.fizetesiModok.Add(fiz);
                                                    }
                                                } // whilw
                                            }
                                        }

                                        if (NTAKkerekites != 0)
                                        {
                                            fizetesiModoktype fiz = new fizetesiModoktype();
                                            fiz.fizetesiMod = ntakfizetesiModtipus.KEREKITES;
                                            fiz.fizetettOsszegHUF = -1 * (int)NTAKkerekites;
                                            NTAKjegy.fizetesiModok.Add(fiz);
                                        }
                                        if (hibaa2 == 0) // 2021.10.13
                                        {

                                            // The ticket transaction is wrapped with the provider
                                            // id from settings and posted with the jegyntakazon
                                            // token and a 15-second timeout.
                                            ntakjegyfulltype ntakjegyfull = new ntakjegyfulltype();
                                            ntakjegyfull.providerID = jegyntakproviderid;
                                            ntakjegyfull.transaction = NTAKjegy;
                                            string json;
                                            json = JsonConvert.SerializeObject(ntakjegyfull);
                                            System.Net.ServicePointManager.Expect100Continue = true;
                                            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                                            HttpWebRequest httpWebRequest = null;

                                            httpWebRequest = (HttpWebRequest)WebRequest.Create(Program.Szerver("https://reporting-gateway.example/api/ntak/order"));
                                            httpWebRequest.ContentType = "application/json";
                                            httpWebRequest.Method = "POST";
                                            httpWebRequest.KeepAlive = true;
                                            httpWebRequest.Timeout = 15000;
                                            httpWebRequest.Headers.Add("Authorization", "Bearer " + jegyntakid);

                                            using (var stream = httpWebRequest.GetRequestStream())
                                            {
                                                using (var writer = new StreamWriter(stream, Encoding.UTF8))
                                                {
                                                    writer.Write(json);
                                                }
                                            }
                                            string result = "";
                                            using (var httpResponse = httpWebRequest.GetResponse())
                                            using (var streamReader = new StreamReader(httpResponse.GetResponseStream(), Encoding.UTF8))
                                            {
                                                result = streamReader.ReadToEnd();
                                            }
                                            if (result == "")
                                            {
                                                Program.FruitSync.hiba("NINCS VÁLASZ" + json);
                                            }
                                            ntakvalaszjegy valasz;
                                            valasz = JsonConvert.DeserializeObject<ntakvalaszjegy>(result);
                                            // On success, nktakrsz holds the transaction id
                                            // returned by the server, passed as a parameter. On
                                            // failure, both the request and the response bodies go
                                            // to the daily log file, ntakhiba receives the
                                            // response, and ntakproba goes up by one.
                                            if (valasz.success == true)
                                            {

                                                sqlparancs = @"UPDATE rendeles_szamlak SET modo=-1, nktakrsz = @nktakrsz WHERE szamlakid  = '" + szamlak[jj].ToString() + "'";
                                                using (MySqlCommand komm = new MySqlCommand(sqlparancs, databaseConnection))
                                                {
                                                    komm.Parameters.AddWithValue("@nktakrsz", "" + valasz.data.tranzakcioAzonosito);
                                                    komm.ExecuteNonQuery();
                                                }

                                            }
                                            else
                                            {
                                                serverlogg("===>" + json);
                                                serverlogg("<===" + result);
                                                sqlparancs = @"UPDATE rendeles_szamlak SET modo=-1, ntakhiba = @ntakhiba, ntakproba = IFNULL(ntakproba, 0) +1   WHERE szamlakid  = '" + szamlak[jj].ToString() + "'";
                                                using (MySqlCommand komm = new MySqlCommand(sqlparancs, databaseConnection))
                                                {
                                                    string hibaszoveg = Program.Subs(hibasszamlaid.ToString() + " " + result, 255);
                                                    komm.Parameters.AddWithValue("@ntakhiba", hibaszoveg);
                                                    komm.ExecuteNonQuery();
                                                }
                                            }
                                        }
                                    }
                                    catch (WebException ew)
                                    {
                                        // As for orders, timeouts and HTTP error statuses store
                                        // the message without counting a try, and the write is
                                        // skipped when the text is unchanged.
                                        sqlparancs = @"UPDATE rendeles_szamlak SET modo=-1, ntakhiba = @ntakhiba   WHERE szamlakid  = '" + szamlak[jj].ToString() + "'";

                                        using (MySqlCommand komm = new MySqlCommand(sqlparancs, databaseConnection))
                                        {
                                            string hibaszoveg = Program.Subs(hibasszamlaid.ToString() + " " + ew.Message + ew.StackTrace, 255);

                                            komm.Parameters.AddWithValue("@ntakhiba", hibaszoveg);
                                            if (hibaszoveg != taroltntakhiba)
                                            {
                                                komm.ExecuteNonQuery();
                                            }
                                        }

                                    }
                                    catch (Exception ex)
                                    {
                                        // Any other failure, including an out-of-range validity or
                                        // age-group index, counts as a try and is always written.
                                        sqlparancs = @"UPDATE rendeles_szamlak SET modo=-1, ntakhiba = @ntakhiba, ntakproba = IFNULL(ntakproba, 0) +1   WHERE szamlakid  = '" + szamlak[jj].ToString() + "'";

                                        using (MySqlCommand komm = new MySqlCommand(sqlparancs, databaseConnection))
                                        {
                                            string hibaszoveg = Program.Subs(hibasszamlaid.ToString() + " " + ex.Message + ex.StackTrace, 255);

                                            komm.Parameters.AddWithValue("@ntakhiba", hibaszoveg);
                                            komm.ExecuteNonQuery();
                                        }

                                    }
                                    jj++;

                                }
                            }
                            else // NINCS BEÁLLÍTVA AZ NTAK
                            {
                                // Without ticket credentials, every pending ticket invoice that
                                // has a workday gets nktakrsz 2 and so drops out of later
                                // selections.
                                sqlparancs = @"UPDATE rendeles_szamlak SET modo = -1 , nktakrsz = 2   WHERE IFNULL(jegyszamla, 0) = 1 AND  rendeles_szamlak.munkanap_id IS NOT NULL AND nktakrsz IS NULL";
                                using (MySqlCommand komm = new MySqlCommand(sqlparancs, databaseConnection))
                                {
                                    komm.ExecuteNonQuery();
                                }
                            }
                        }

                       
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures outside the per-invoice try blocks end the pass here: the registry, the
                // connection, the cleanup UPDATEs, the selections and the settings reads. The
                // message names the last invoice id reached.
                Program.FruitSync.hiba("NTAK " + hibasszamlaid.ToString() + " " + ex.Message + ex.StackTrace);
            }
            finally
            {
                // Restarts the timer after every pass, including the early return and any
                // exception, so the next pass begins one interval later.
                ntaktimer1.Start();
            }
        }







        /// <summary>
        /// Appends one line to a per-day text file under c:\fruitserverlogs\ntak, creating both
        /// folders when they are missing. Every exception is caught and dropped, so a logging
        /// failure is not passed to the caller.
        /// </summary>
        public static void serverlogg(string uzenet)
        {
            try
            {
                string sDir = @"c:\fruitserverlogs";
                if (!Directory.Exists(sDir))
                {
                    Directory.CreateDirectory(sDir);
                }
                sDir = @"c:\fruitserverlogs\ntak";
                if (!Directory.Exists(sDir))
                {
                    Directory.CreateDirectory(sDir);
                }
                // The file name is the date formatted by the current culture, with colons, spaces,
                // dots, dashes and slashes removed. Each day gets its own file, and its name
                // changes if the culture's date format changes.
                string log = sDir + "\\" + DateTime.Today.Date.ToString().Replace(":", "").Replace(" ", "").Replace(".", "").Replace("-", "").Replace("/", "") + ".txt";
                File.AppendAllText(log, uzenet + "\r\n");
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Repairs text whose UTF-8 bytes were read as code page 1252: it encodes the string back
        /// to 1252 bytes and decodes those bytes as UTF-8. For example, the two characters Ã©
        /// become é. Plain ASCII text comes back unchanged. If getting the code page or the
        /// conversion throws, the input is returned as it was.
        /// </summary>
        public string ekezetconvert(string utf16String)
        {
            try
            {

                Encoding enc1252 = Encoding.GetEncoding(1252); // 20200219
                byte[] bajtok = enc1252.GetBytes(utf16String);
                utf16String = Encoding.UTF8.GetString(bajtok);
                return utf16String;

            }
            catch (Exception ex)
            {

                return utf16String;
            }



        }
    }
}
