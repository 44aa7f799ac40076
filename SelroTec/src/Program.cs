/*
 * Entry point that either runs a one-off helper task or runs the service. Command-line arguments
 * are parsed into key/value pairs. The popup key shows a file's text in a dialog, the restart key
 * restarts the installed service and the test key runs the stamping test; each of these returns
 * without starting the service. With no arguments, or none of these keys, the process runs as the
 * service itself.
 */
using TelneNor.Constants;
using TelneNor.Forms;
using TelneNor.Lib;
using TelneNor.Utils;
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Windows.Forms;
using System.IO;

namespace SelroTec
{
    static class Program
    {
        private static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                var argv = new Dictionary<string, string>();
                foreach (string arg in args)
                {
                    // Only the first two parts are kept: "k=a=b" gives key "k" and value "a". An
                    // argument without '=' gets an empty value, which is how the restart key
                    // passed by Service's exception handlers arrives.
                    var tokens = arg.Split('=');
                    if (tokens.Length == 1)
                    {
                        Array.Resize(ref tokens, 2);
                        tokens[1] = "";
                    }
                    // Add throws on a repeated key, so passing the same key twice ends Main with
                    // an exception.
                    argv.Add(tokens[0], tokens[1]);
                }
                // This branch runs only when the value names an existing file; otherwise the
                // checks go on to the other keys.
                if (argv.ContainsKey(LogOrNotify.PopupArgsKey) && File.Exists(argv[LogOrNotify.PopupArgsKey]))
                {
                    // ポップアップ表示時に起動
                    var frmPopup = new FrmPopup
                    {
                        Message = File.ReadAllText(argv[LogOrNotify.PopupArgsKey])
                    };
                    frmPopup.ShowDialog();
                    return;
                }

                if (argv.ContainsKey(LogOrNotify.RestartArgsKey))
                {
                    // "." is the local machine.
                    ServiceController serviceController = new ServiceController(AlvezaAppInfo.WindowsServiceName, ".");
                    // Running is stopped and started again (or paused and continued), and Paused is
                    // only continued. Other states such as StartPending do nothing. WaitForStatus has
                    // no timeout here, so a stuck service keeps this process waiting.
                    switch (serviceController.Status)
                    {
                        case ServiceControllerStatus.Stopped:
                            serviceController.Start();
                            serviceController.WaitForStatus(ServiceControllerStatus.Running);
                            break;
                        case ServiceControllerStatus.Running:
                            if (serviceController.CanStop)
                            {
                                serviceController.Stop();
                                serviceController.WaitForStatus(ServiceControllerStatus.Stopped);
                                serviceController.Start();
                                serviceController.WaitForStatus(ServiceControllerStatus.Running);
                            }
                            else if (serviceController.CanPauseAndContinue)
                            {
                                serviceController.Pause();
                                serviceController.WaitForStatus(ServiceControllerStatus.Paused);
                                serviceController.Continue();
                                serviceController.WaitForStatus(ServiceControllerStatus.Running);
                            }
                            break;
                        case ServiceControllerStatus.Paused:
                            if (serviceController.CanPauseAndContinue)
                            {
                                serviceController.Continue();
                                serviceController.WaitForStatus(ServiceControllerStatus.Running);
                            }
                            break;
                    }
                    return;
                }

                if (argv.ContainsKey(LogOrNotify.TestArgsKey))
                {
                    NetworkUtil.TestStamping(args);
                    return;
                }
            }

            // Also reached when arguments are given but none match a handled key, or when the
            // popup file does not exist.
            ServiceBase.Run(new Service());
        }
    }
}
