// Calls the TelneNor library's public calls that no program of the project reaches, on the win32 stand-in:
// impersonation of a local account, the PAC proxy lookup, and a trace of the route to an address.
//   mono LibraryExample.exe [user] [address] [pac url] [url]
//     (defaults: nobody, 127.0.0.1, http://localhost/proxy.pac, http://localhost:3011/api/stamp)
// With "stamp" first, it plays the logon script's command: one stamp in ActiveDirectoryScript mode.
//   mono LibraryExample.exe stamp --config <path> --sts start|end [...]     (exit code 0 / 20)
using System;
using System.Linq;
using System.Security.Principal;
using TelneNor.Constants;
using TelneNor.Lib;
using TelneNor.Utils;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "stamp")
        {
            return Stamp(args.Skip(1).ToArray());
        }

        string user = args.Length > 0 ? args[0] : "nobody";
        string address = args.Length > 1 ? args[1] : "127.0.0.1";
        string pacUrl = args.Length > 2 ? args[2] : "http://localhost/proxy.pac";
        string url = args.Length > 3 ? args[3] : "http://localhost:3011/api/stamp";

        using (var context = ImpersobationUtil.GetImpersonationContext(user, ".", "", AppEnum.ExecuteMode.Windows))
        {
            Console.WriteLine("Impersonating: " + WindowsIdentity.GetCurrent().Name);
            context.Undo();
        }
        Console.WriteLine("After Undo: " + WindowsIdentity.GetCurrent().Name);

        int errCode = 0;
        string proxy = ImpersobationUtil.GetProxyForUrlUsingPac(url, pacUrl, ref errCode);
        Console.WriteLine("Proxy: " + (proxy ?? "(none: direct)") + " error code: " + errCode);

        foreach (TracertEntry entry in NetworkUtil.Tracert(address, NetworkCheck.MaxHops, NetworkCheck.Timeout))
        {
            Console.WriteLine("Tracert: " + entry);
        }
        return ExitCode.OK;
    }

    /// <summary>The logon script's stamp, joined as NetworkUtil.TestStamping joins the test stamp.</summary>
    static int Stamp(string[] args)
    {
        var log = new ClsLog { ExecuteMode = AppEnum.ExecuteMode.ActiveDirectoryScript };
        var param = new ClsParam(AppEnum.ExecuteMode.ActiveDirectoryScript) { ObjLog = log };
        log.ObjParam = param;
        if (!param.GetArgs(args))
        {
            log.Error(param.ErrMsg);
            if (param.IsUsage)
            {
                param.Usage();
            }
            return ExitCode.Error;
        }
        return new ClsSrvrConn(param).ClockingOn(param.Sts, null, false);
    }
}
