// Stand-in for Windows' installutil: Mono's installutil never raises the child installers'
// AfterInstall, so this host builds FruitSync's ProjectInstaller with an InstallContext from its
// command line and raises each child installer's AfterInstall itself. A failure there, such as the
// Windows service controller's start, which Mono can't do, is reported instead of hidden.
//   mono InstallHost.exe path/FruitSync.exe /EDITC1=login /EDITC2=fruit_1 /EDITC3=60 /EDITC4=5 /CHECKBOXC1=0 /CHECKBOXC2=0
using System;
using System.Collections;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;

namespace InstallHost
{
    static class Program
    {
        static int Main(string[] args)
        {
            var szerelveny = Assembly.LoadFrom(args[0]);
            var telepito = (Installer)Activator.CreateInstance(szerelveny.GetType("FruitSync.ProjectInstaller"));
            // installutil's /name=value parameters, taken as they are (Mono's InstallContext keeps the '/'
            // in the name and turns a value of 1 into "true").
            telepito.Context = new InstallContext();
            foreach (var a in args.Skip(1).Select(a => a.TrimStart('/', '-').Split(new[] { '=' }, 2)))
                telepito.Context.Parameters[a[0]] = a.Length > 1 ? a[1] : "";
            var utana = typeof(Installer).GetMethod("OnAfterInstall", BindingFlags.NonPublic | BindingFlags.Instance);
            int eredmeny = 0;
            foreach (Installer gyerek in telepito.Installers)
            {
                gyerek.Context = telepito.Context;
                try
                {
                    utana.Invoke(gyerek, new object[] { new Hashtable() });
                    Console.WriteLine(gyerek.GetType().Name + " AfterInstall done");
                }
                catch (TargetInvocationException ex)
                {
                    Console.WriteLine(gyerek.GetType().Name + " AfterInstall failed: " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message);
                    eredmeny = 1;
                }
            }
            return eredmeny;
        }
    }
}
