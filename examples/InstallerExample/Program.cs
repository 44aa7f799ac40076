// Plays installutil's part for SelroTec.exe's CustomInstallAction, which Mono's installutil cannot run:
// loads the assembly, creates the installer, gives it an InstallContext and calls Install and Commit
// (Rollback when Install throws), or Uninstall with /u. The options become the context's parameters as
// installutil makes them (Mono's InstallContext keeps the '/' and lowercases the values, so they are set here).
//   mono InstallerExample.exe [/u] [/config=<option file>] [/logfile=<file>] <path of SelroTec.exe>
using System;
using System.Collections;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;

static class Program
{
    static int Main(string[] args)
    {
        string[] options = args.Where(a => a.StartsWith("/")).Select(a => a.Substring(1)).ToArray();
        if (!options.Any(a => a.StartsWith("logfile=")))
        {
            options = options.Concat(new[] { "logfile=InstallerExample.log" }).ToArray();
        }
        var installer = (Installer)Activator.CreateInstance(Assembly.LoadFrom(args.Last()).GetType("SelroTec.CustomInstallAction"));
        installer.Context = new InstallContext(null, new string[0]);
        foreach (string option in options)
        {
            string[] pair = option.Split(new[] { '=' }, 2);
            installer.Context.Parameters[pair[0]] = pair.Length > 1 ? pair[1] : "true";
        }
        var savedState = new Hashtable();
        if (options.Contains("u"))
        {
            installer.Uninstall(savedState);
            Console.WriteLine("Uninstalled.");
            return 0;
        }
        try
        {
            installer.Install(savedState);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Install failed: " + ex.Message);
            try
            {
                installer.Rollback(savedState);
                Console.Error.WriteLine("Rolled back.");
            }
            catch (Exception rollbackEx)
            {
                Console.Error.WriteLine("Rollback failed: " + rollbackEx.Message);
            }
            return 1;
        }
        installer.Commit(savedState);
        Console.WriteLine("Installed.");
        return 0;
    }
}
