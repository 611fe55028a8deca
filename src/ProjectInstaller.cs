/*
 * Installs the program as an automatically starting Windows service and, after that install, sets
 * it up from the setup parameters. The service installer's AfterInstall handler logs each
 * parameter through logfile, sends the login, numeric id and database name to a remote endpoint
 * and stores the response as the API key. It then writes all settings to a LocalMachine registry
 * key and starts the service. Any failure before the start rethrows, so the registry write only
 * runs after a successful request.
 */
using System;
using System.Configuration.Install;
using System.Data.SqlClient;
using System.Linq.Expressions;
using System.Net;
using System.Net.Security;
using System.ServiceProcess;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MySql.Data.MySqlClient;
using System.Diagnostics;
using System.Configuration;
using System.ComponentModel;
using System.Dynamic;
using Microsoft.Win32;
namespace FruitSync
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : System.Configuration.Install.Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void serviceProcessInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {
       
        }

        /// <summary>
        /// Writes one line per call, stamped with the UTC time, creating the log file if it is
        /// missing and appending otherwise.
        /// </summary>
        public void logfile(string str)
        {
            // Every error, including a missing directory, is swallowed, so logging can never break
            // the install.
            try
            {
                // Empty strings are skipped, but a null value still writes a line holding only the
                // timestamp.
                if (str == "") return;
                string mylogfile = "c:\\etterem\\serverlog.txt";
                if (!File.Exists(mylogfile))
                {
                    using (StreamWriter sw = File.CreateText(mylogfile))
                    {
                        sw.WriteLine(DateTime.UtcNow.ToString() + " " + str);
                    }
                }
                else
                {
                    using (StreamWriter sw = File.AppendText(mylogfile))
                    {
                        sw.WriteLine(DateTime.UtcNow.ToString() + " " + str);
                    }
                }
            }
            catch
            {
            }
        }

        private void serviceInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {


            try
            {
                // The values come from the setup's custom dialog fields and are null when absent.
                string Login = Context.Parameters["EDITC1"];
                string DBname = Context.Parameters["EDITC2"];
                var Idotav = Context.Parameters["EDITC3"];
                var Etterem = Context.Parameters["EDITC4"];
                var Alban = Context.Parameters["CHECKBOXC1"];
                var Zarva = Context.Parameters["CHECKBOXC2"];
                logfile(Login);
                logfile(DBname);
                logfile(Idotav);
                logfile(Etterem);
                logfile(Alban);
                logfile(Zarva);
                ServicePointManager.Expect100Continue = true;
                // Forces TLS 1.2 for the HTTPS request below; this setting applies to the whole
                // process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                logfile(Login);
                int Id = 1;
                int Ido = 0;
                // A missing or non-numeric value leaves the default, so "abc" gives Id 1 and Ido
                // 0.
                try { Id = int.Parse(Etterem); } catch { }
                try { Ido = int.Parse(Idotav); } catch { }
                // The stored values are cleared first, so a failed request leaves empty entries
                // rather than older ones.
                RegistryKey key = Registry.LocalMachine.CreateSubKey("Software\\FruitSync");
                key.SetValue("Login", "");
                key.SetValue("DBname", "");
                key.SetValue("Etterem", "");
                key.SetValue("Apikey", "");
                key.Close();
                var url = Program.Szerver("https://api.vendor.example/v20/sync.php");
                // The fields are joined as-is, so Login "a", Id 3 and DBname "b" give
                // login=a&etteremid=3&dbname=b.
                var data = "login=" + Login + "&etteremid=" + Id.ToString() + "&dbname=" + DBname;
                string ApiKey = "";
                using (var wb = new WebClient())
                {
                    wb.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    // The whole response body becomes the API key.
                    ApiKey = wb.UploadString(url, data);
                }
                key = Registry.LocalMachine.CreateSubKey("Software\\FruitSync");
                key.SetValue("Login", Login);
                key.SetValue("DBname", DBname);
                key.SetValue("Ido", Ido.ToString());
                key.SetValue("Etterem", Id.ToString());
                key.SetValue("Alban", Alban);
                key.SetValue("Zartmunkanap", Zarva);
                key.SetValue("Apikey", ApiKey);
                key.SetValue("SyncTime", "300000");
                key.Close();
            }
            catch (Exception ex)
            {
                // The error is logged and fails the install, so no service starts with blank settings.
                logfile(ex.Message + ex.StackTrace);
                throw;
            }

            // Create object for currently run service and start the service.
            // This start runs outside the try, so a start failure reaches the installer.
            using (ServiceController psc = new ServiceController(serviceInstaller1.ServiceName))
                psc.Start();
        }
    }
}
