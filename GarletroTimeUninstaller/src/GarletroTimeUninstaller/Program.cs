/*
 * Runs the uninstaller: Main shows the setup guide dialog modally and turns its result into the
 * process exit code. DoUninstall finds installed products through the WMI Win32_Product class by
 * the name in AlvezaAppInfo.WindowsServiceName and calls each one's Uninstall method, reporting
 * success only when every matched product is uninstalled. WriteFile logs for both, appending to
 * one log file per run under the common application data folder, its name built once from product,
 * machine, user and start time.
 */
using TelneNor.Utils;
using System;
using System.IO;
using System.Management;
using System.Text;
using System.Windows.Forms;

namespace GarletroTimeUninstaller
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            string procName = $"[{typeof(Program).Namespace}.{typeof(Program).Name}.Main()]";
            WriteFile($"{procName} 開始");
            // Starts as the error code, so any dialog result other than OK, including Cancel or
            // closing the window, ends the process with ExitCode.Error.
            int exitCode = TelneNor.Constants.ExitCode.Error;
            var frm = new GarletroTimeUninstaller.Forms.FrmSetupGuide();
            frm.ShowDialog();
            if (frm.DialogResult == DialogResult.OK)
                exitCode = TelneNor.Constants.ExitCode.OK;
            WriteFile($"{procName} 終了");
            // Exit ends the process with the chosen code, so the dialog's outcome becomes the exit
            // code seen by whatever started this program.
            System.Environment.Exit(exitCode);
        }

        public static bool DoUninstall()
        {
            string procName = $"[{typeof(Program).Namespace}.{typeof(Program).Name}.DoUninstall()]";

            // result stays false unless the whole query and loop finish, while failed records any
            // single product's failure; if no product matches, the loop never runs and the method
            // returns true.
            bool result = false;
            bool failed = false;

            //インストール済のアプリをアンインストールする
            try
            {
                //Win32_Productじゃないと動かない！
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Product WHERE Name = '" + TelneNor.Constants.AlvezaAppInfo.WindowsServiceName + "'");
                // The query already filters by name, but each product is checked again below; a
                // failure on one product is logged, the loop moves on to the next, and the
                // uninstall is reported as failed.
                foreach (ManagementObject product in searcher.Get())
                {
                    try
                    {
                        if (product["Name"].ToString() == TelneNor.Constants.AlvezaAppInfo.WindowsServiceName)
                        {
                            // Uninstall takes no arguments, so null is passed; the log line
                            // follows and is written only if the call did not throw and
                            // returned 0 (a Windows Installer error code otherwise).
                            uint returnValue = Convert.ToUInt32(product.InvokeMethod("Uninstall", null));
                            // A nonzero return is turned into a Win32Exception so it falls into
                            // the same catch as a thrown WMI error and is logged with its message.
                            if (returnValue != 0)
                            {
                                throw new System.ComponentModel.Win32Exception((int)returnValue);
                            }
                            WriteFile($"{procName} UnInstall => Name:{product["Name"]} Vendor:{product["Vendor"]} Version:{product["Version"]}");
                        }
                    }
                    catch (Exception e)
                    {
                        WriteFile("インストール済のログイン／ログオフ打刻アプリのアンインストールに失敗しました。インストールを中止します。", e);
                        failed = true;
                    }
                }
                // True once the query and loop finish with every uninstall done; a failure of the
                // query itself leaves false.
                result = !failed;
            }
            catch (Exception ex)
            {
                WriteFile("インストール済のログイン／ログオフ打刻アプリのアンインストールに失敗しました。インストールを中止します。", ex);
            }

            return result;
        }

        //ログ出力フォルダ
        private static readonly string logWriteFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), TelneNor.Constants.AlvezaAppInfo.ProductName, "Logs");
        //ログ出力ファイル
        private static readonly string logWriteFile = $"{TelneNor.Constants.AlvezaAppInfo.ProductName}_{System.Environment.MachineName}_{System.Environment.UserName}_{DateUtil.GetFormatedDate("yyyyMMddHHmmss")}.log";
        //ログ出力ファイル名(フルパス)
        private static readonly string logWriteFullName = Path.Combine(logWriteFolder, logWriteFile);

        /// <summary>
        /// Appends one timestamped entry to the run's log file and returns false instead of
        /// throwing when anything fails, so it can be called from inside catch blocks without a
        /// second exception escaping.
        /// </summary>
        private static bool WriteFile(string message, Exception e = null)
        {
            bool result = true;
            try
            {
                if (e != null)
                {
                    //***** 例外をメッセージに組み込む(簡易的な実装です) *****
                    var sb = new StringBuilder();
                    var tmpex = e;
                    sb.AppendLine("エラー内容:");
                    sb.AppendLine(message);
                    sb.AppendLine();
                    sb.AppendLine("エラー発生個所:");
                    // Walks the inner-exception chain outermost first; an exception wrapping one
                    // inner exception adds two message and stack-trace pairs.
                    while (tmpex != null)
                    {
                        sb.AppendLine(tmpex.Message);
                        sb.AppendLine(tmpex.StackTrace);
                        tmpex = tmpex.InnerException;
                    }
                    message = sb.ToString();
                }

                // Creates the Logs folder on first use; the StreamWriter opens the file in append
                // mode, so every call in a run adds to the same file whose name was fixed at type
                // initialization.
                if (!Directory.Exists(logWriteFolder)) Directory.CreateDirectory(logWriteFolder);
                using (var sw = new StreamWriter(logWriteFullName, true, Encoding.UTF8))
                {
                    var sb = new StringBuilder();
                    sb.Append(DateUtil.GetFormatedDate("yyyy/MM/dd HH:mm:ss") + " ");
                    sb.Append(message ?? "");
                    sw.WriteLine(sb.ToString());
                }
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }
    }
}
