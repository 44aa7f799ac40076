/*
 * Installer steps that prepare an options file, copy its values into the registry and adjust the
 * installed service. Install picks the options file (the "config" parameter, or else the copy
 * already beside the assembly) and makes sure a copy sits beside the assembly. Commit then reads
 * that copy, writes each option into the registry, runs a stamping test and sets the service's
 * Type value. Rollback registers the service again if it is missing, and Uninstall deletes the
 * same registry options. Every progress line goes to the file named by the "logfile" parameter.
 */
using TelneNor;
using TelneNor.Constants;
using TelneNor.Lib;
using TelneNor.Model;
using TelneNor.Utils;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;

namespace SelroTec
{
    /// <summary>
    /// Marks the class so the installer framework finds and runs it along with the ProjectInstaller
    /// in this assembly.
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class CustomInstallAction : Installer
    {
        private void InitializeComponent()
        {
        }

        public CustomInstallAction() : base()
        {
            // This call is required by the Designer.
            InitializeComponent();
        }

        /// <summary>
        /// Install succeeds only when an options file can be found; otherwise the thrown exception
        /// makes the framework roll back. Example: a "config" value naming an existing file is
        /// copied over any file beside the assembly. Without the parameter, or when it names a
        /// missing file, the copy already beside the assembly is used instead.
        /// </summary>
        public override void Install(IDictionary savedState)
        {
            base.Install(savedState);
            try
            {
                // インストール情報
                AppendAllText("Install action of My Installer called.");

                // オプション設定ファイル
                string fileCfg = Context.Parameters["config"];

                // オプション設定ファイルが指定されていない場合は
                // 常駐モジュールにあるオプション設定ファイルの存在をみたら
                // コンテキストの設定値を再定義する
                string fileAppCfg = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                    , AlvezaAppInfo.OptionSettingFileName);
                // File.Exists returns false for a null path, so an absent "config" parameter falls
                // through to the else branch.
                if (File.Exists(fileCfg))
                {
                    // Overwrites any existing file, so a passed file always replaces the copy that
                    // Commit will read.
                    System.IO.File.Copy(fileCfg, fileAppCfg, true);
                }
                else
                {
                    if (File.Exists(fileAppCfg))
                    {
                        fileCfg = fileAppCfg;
                    }
                }

                // Passing this check means the file beside the assembly exists for Commit, either
                // through the copy above or because it was already there.
                if (File.Exists(fileCfg))
                {
                    if (ServiceExists())
                    {
                        AppendAllText("Service exists.");
                        // Runs the framework's uninstall path over this same assembly to remove
                        // the service that is already registered.
                        ManagedInstallerClass.InstallHelper(new string[] { "/u", Assembly.GetExecutingAssembly().Location });
                    }
                }
                else
                {
                    // When no "config" parameter was given, the name part of the message is empty,
                    // since concatenating null adds no text.
                    throw new InstallException("オプション設定ファイルが存在しません。" +
                        "FileName:" + fileCfg + Environment.NewLine +
                        "インストールをロールバックします。");
                }
            }
            catch (Exception ex)
            {
                // Only the stack trace is logged; rethrowing hands the exception to the framework,
                // which then starts Rollback.
                AppendAllText(ex.StackTrace);
                // インストーラー側に伝えて中断
                throw;
            }
            // Reached only when no exception left the try block.
            AppendAllText("Install action finished.");
        }

        /// <summary>
        /// Commitメソッドをオーバーライドした後、Installメソッドのインストールに成功した場合に実行され、
        /// 変更の確定を可能にする。
        /// この時点でアプリケーションは十分に使用可能な状態になる。
        /// </summary>
        /// <param name="savedState"></param>
        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);
            // The exit code set at the end of Commit stays this value unless the test stamp below
            // runs and leaves its own result.
            int exitCode = ExitCode.Exception;

            AppendAllText("Commit action of My Installer called.");
            // Uninstallの際は動作しない。

            // オプション設定ファイル
            string fileAppCfg = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                , AlvezaAppInfo.OptionSettingFileName);

            // オプション設定ファイルの存在をみたら、
            // Registory:オプションに反映する。
            if (File.Exists(fileAppCfg))
            {
                IOptionConfig clsOptionCfg;

                // Reads the options from the file once; every value written below comes from this
                // object.
                clsOptionCfg = new OptionConfigFile(fileAppCfg);

                // Each option is written with the registry kind fixed here, DWord or String.
                // Uninstall deletes this same list, so an option added here needs a matching
                // delete there.
                var clsReg = new ClsReg(AlvezaRegistry.GarletroRegAppKey);

                clsReg.SetRegistory(false, OptionConfig.Cid, clsOptionCfg.Cid, RegistryValueKind.String);
                clsReg.SetRegistory(false, OptionConfig.Timeout, clsOptionCfg.Timeout, RegistryValueKind.DWord);
                clsReg.SetRegistory(false, OptionConfig.Delay, clsOptionCfg.Delay, RegistryValueKind.DWord);
                clsReg.SetRegistory(false, OptionConfig.Retry, clsOptionCfg.Retry, RegistryValueKind.DWord);
                clsReg.SetRegistory(false, OptionConfig.Wait, clsOptionCfg.Wait, RegistryValueKind.DWord);
                clsReg.SetRegistory(false, OptionConfig.LoggedOn, clsOptionCfg.LoggedOn, RegistryValueKind.String);
                clsReg.SetRegistory(false, OptionConfig.QueueCheckWait, clsOptionCfg.QueueCheckWait, RegistryValueKind.DWord);
                clsReg.SetRegistory(false, OptionConfig.LockSleepStamp, clsOptionCfg.LockSleepStamp, RegistryValueKind.String);
                clsReg.SetRegistory(false, OptionConfig.Log, clsOptionCfg.Log, RegistryValueKind.String);
                clsReg.SetRegistory(false, OptionConfig.History, clsOptionCfg.History, RegistryValueKind.String);
                clsReg.SetRegistory(false, OptionConfig.Clean, clsOptionCfg.Clean, RegistryValueKind.DWord);
                clsReg.SetRegistory(false, OptionConfig.Eventlog, clsOptionCfg.Eventlog, RegistryValueKind.String);
                clsReg.SetRegistory(false, OptionConfig.LogLevel, clsOptionCfg.LogLevel, RegistryValueKind.String);
                clsReg.SetRegistory(false, OptionConfig.Proxy, clsOptionCfg.Proxy, RegistryValueKind.String);
                clsReg.SetRegistory(false, OptionConfig.ProxyAddress, clsOptionCfg.ProxyAddress, RegistryValueKind.String);
                clsReg.SetRegistory(false, OptionConfig.NotifyLevel, clsOptionCfg.NotifyLevel, RegistryValueKind.String);
                clsReg.SetRegistory(false, OptionConfig.NotifyPopup, clsOptionCfg.NotifyPopup, RegistryValueKind.String);
                clsReg.SetRegistory(false, OptionConfig.NotifyMail, clsOptionCfg.NotifyMail, RegistryValueKind.String);
                clsReg.SetRegistory(false, OptionConfig.NotifyMailAddress, clsOptionCfg.NotifyMailAddress, RegistryValueKind.String);
                clsReg.SetRegistory(false, OptionConfig.SmtpServer, clsOptionCfg.SmtpServer, RegistryValueKind.String);
                clsReg.SetRegistory(false, OptionConfig.SmtpPort, clsOptionCfg.SmtpPort, RegistryValueKind.DWord);
                clsReg.SetRegistory(false, OptionConfig.SmtpSsltls, clsOptionCfg.SmtpSsltls, RegistryValueKind.String);
                clsReg.SetRegistory(false, OptionConfig.SmtpAuth, clsOptionCfg.SmtpAuth, RegistryValueKind.String);
                clsReg.SetRegistory(false, OptionConfig.SmtpUser, clsOptionCfg.SmtpUser, RegistryValueKind.String);
                clsReg.SetRegistory(false, OptionConfig.SmtpPass, clsOptionCfg.SmtpPass, RegistryValueKind.String);
            } // オプション設定ファイルの存在をみたら反映

            #region 打刻テスト

            // Declared outside the try so the catch can log through it; an exception thrown before
            // it is assigned is only shown.
            ClsParam objParam = null;
            try
            {
                // The log and parameter objects refer to each other, as in the Service
                // constructor, so a failure below can be logged through objParam.ObjLog.
                // TestStamping itself receives only the argument array.
                var objLog = new ClsLog
                {
                    ExecuteMode = AppEnum.ExecuteMode.Service
                };
                objParam = new ClsParam(AppEnum.ExecuteMode.Service)
                {
                    ObjLog = objLog,
                    IsAsync = true
                };
                objLog.ObjParam = objParam;

                // Runs the stamping test with fixed arguments. Whatever value Environment.ExitCode
                // holds after the call becomes Commit's final exit code.
                NetworkUtil.TestStamping(new string[] { "--test", "--verbose" });
                exitCode = Environment.ExitCode;
            }
            catch (Exception ex)
            {
                string message = "打刻テスト失敗"
                    + Environment.NewLine
                    + "インストール時の打刻テストでシステムエラーが発生しました。" + ex.Message
                    + Environment.NewLine
                    + "システム管理者に連絡してください。";
                // The box appears in the active console session and closes after at most 10
                // seconds if nobody answers, so Commit then continues.
                ShowMessageBox(message);
                objParam?.ObjLog.Error(message, ex);
            }
            #endregion

            // Opens the service key under the fixed name that ProjectInstaller registers, creating
            // it if missing, and overwrites its Type value.
            RegistryKey regService = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\SelroTec");
            try
            {
                // レジストリの値を設定
                regService.SetValue("Type", AlvezaRegistry.InteractiveDesktopOn, RegistryValueKind.DWord);

                // 閉じる
                if (regService != null)
                {
                    // The key is closed here and disposed again in finally, which also releases it
                    // when SetValue throws. In that case the exit code stays unchanged and the
                    // exception leaves Commit.
                    regService.Close();
                }

                AppendAllText("Commit action finished.");
                // 終了コードを設定
                Environment.ExitCode = exitCode;
            }
            finally
            {
                if (regService != null)
                {
                    regService.Dispose();
                }
            }

        }

        /// <summary>
        /// A null saved state is only logged, and neither base.Rollback nor the re-registration
        /// runs. Otherwise, when the service is missing (for example because Install removed it),
        /// the assembly is installed again through the framework.
        /// </summary>
        public override void Rollback(IDictionary savedState)
        {
            if (null == savedState)
            {
                AppendAllText("Roolback Error !");
                return;
            }
            base.Rollback(savedState);
            if (!ServiceExists())
            {
                AppendAllText("Service not exists.");
                ManagedInstallerClass.InstallHelper(new string[] { Assembly.GetExecutingAssembly().Location });
            }
            AppendAllText("Rollback action of My Installer called.");
        }

        /// <summary>
        /// A null saved state skips base.Uninstall and every registry delete. Otherwise each option
        /// that Commit writes is deleted, plus Queue99, which Commit does not write.
        /// </summary>
        public override void Uninstall(IDictionary savedState)
        {
            if (savedState == null)
            {
                AppendAllText("Uninstallation Error. savedState == null.");
                return;
            }
            base.Uninstall(savedState);

            AppendAllText("Uninstall action of My Installer called.");
            var regApp = new ClsReg(AlvezaRegistry.GarletroRegAppKey);
            regApp.DeleteRegistory(false, OptionConfig.Cid);
            regApp.DeleteRegistory(false, OptionConfig.Timeout);
            regApp.DeleteRegistory(false, OptionConfig.Delay);
            regApp.DeleteRegistory(false, OptionConfig.Retry);
            regApp.DeleteRegistory(false, OptionConfig.Wait);
            regApp.DeleteRegistory(false, OptionConfig.LoggedOn);
            regApp.DeleteRegistory(false, OptionConfig.QueueCheckWait);
            regApp.DeleteRegistory(false, OptionConfig.LockSleepStamp);
            regApp.DeleteRegistory(false, OptionConfig.Log);
            regApp.DeleteRegistory(false, OptionConfig.History);
            regApp.DeleteRegistory(false, OptionConfig.Clean);
            regApp.DeleteRegistory(false, OptionConfig.Eventlog);
            regApp.DeleteRegistory(false, OptionConfig.LogLevel);
            regApp.DeleteRegistory(false, OptionConfig.Proxy);
            regApp.DeleteRegistory(false, OptionConfig.ProxyAddress);
            regApp.DeleteRegistory(false, OptionConfig.NotifyLevel);
            regApp.DeleteRegistory(false, OptionConfig.NotifyPopup);
            regApp.DeleteRegistory(false, OptionConfig.NotifyMail);
            regApp.DeleteRegistory(false, OptionConfig.NotifyMailAddress);
            regApp.DeleteRegistory(false, OptionConfig.SmtpServer);
            regApp.DeleteRegistory(false, OptionConfig.SmtpPort);
            regApp.DeleteRegistory(false, OptionConfig.SmtpSsltls);
            regApp.DeleteRegistory(false, OptionConfig.SmtpAuth);
            regApp.DeleteRegistory(false, OptionConfig.SmtpUser);
            regApp.DeleteRegistory(false, OptionConfig.SmtpPass);

            regApp.DeleteRegistory(false, OptionConfig.Queue99);
        }

        /// <summary>
        ///     サービスの存在を判定する
        /// </summary>
        /// <returns></returns>
        private static bool ServiceExists()
        {
            // Any exception while enumerating services is swallowed and reported as false, so
            // Rollback would then try to register the service again.
            try
            {
                foreach (ServiceController serviceChecker in ServiceController.GetServices())
                {
                    // The == comparison is exact and case-sensitive.
                    if (serviceChecker.ServiceName == AlvezaAppInfo.WindowsServiceName)
                    {
                        return true;
                    }
                }
            }
            catch
            {
                // ignored
            }

            return false;
        }

        /// <summary>
        /// Appends to the file named by the "logfile" parameter. When that parameter is missing the
        /// path is null and File.AppendAllText throws; inside Install's try block that leads to the
        /// rethrow.
        /// </summary>
        private void AppendAllText(string message)
        {
            // インストーラーのログファイル（/logfile=）に追記する
            File.AppendAllText(Context.Parameters["logfile"], message + Environment.NewLine);
        }

        /// <summary>
        /// メッセージを表示します。
        /// </summary>
        /// <param name="message"></param>
        private void ShowMessageBox(string message)
        {
            string title = AlvezaAppInfo.Title;
            const int style = 0; // MB_OK
            const int timeout = 10;
            // The message goes to the session attached to the physical console, which need not be
            // the session running the installer.
            uint sessionId = Win32Api.WTSGetActiveConsoleSessionId();

            // IntPtr.Zero addresses the local server. With the wait flag set, the call returns
            // when the box is answered or the 10-second timeout passes, and the response is
            // discarded.
            Win32Api.WTSSendMessage(IntPtr.Zero, (int)sessionId, title, title.Length, message, message.Length, style, timeout, out int _, true);
        }
    }
}
