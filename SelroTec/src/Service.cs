/*
 * Windows service that runs a background main loop and stops it within a time limit. The
 * constructor builds one log and parameter pair that refer to each other and hands the parameters
 * to the background worker. OnStart reads the arguments and either starts the worker thread or
 * stops the service again. OnStop and OnShutdown record the state and go through StopService,
 * which asks the worker to end and waits while it is busy. Unhandled exceptions are logged, and a
 * new process is started with the restart key, which Program handles by restarting the service.
 */
using TelneNor.Constants;
using TelneNor.Forms;
using TelneNor.Lib;
using TelneNor.Utils;
using System;
using System.Reflection;
using System.ServiceProcess;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace SelroTec
{
    public partial class Service : ServiceBase
    {
        /// <summary>
        /// Holds the arguments of the last OnStart.
        /// </summary>
        private string[] argsParam { get; set; }

        private readonly ClsParam objParam;

        private readonly ClsLog objLog;

        private readonly ClsCreateProcess objCreateProcess;

        private readonly ClsBgMain objBgMain;

        public Service()
        {
            InitializeComponent();
            CanHandleSessionChangeEvent = true;
            CanHandlePowerEvent = true;
            objLog = new ClsLog
            {
                ExecuteMode = AppEnum.ExecuteMode.Service
            };
            objCreateProcess = new ClsCreateProcess();
            objParam = new ClsParam(AppEnum.ExecuteMode.Service)
            {
                ObjLog = objLog
            };
            objLog.ObjParam = objParam;
            objBgMain = new ClsBgMain(objParam);
            // Both handlers log the exception and launch the restart helper. CatchException sends
            // Windows Forms thread exceptions to Application_ThreadException. It must be set
            // before any form or control is created in the process, or it throws.
            Application.ThreadException += Application_ThreadException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

        }

        protected override void OnStart(string[] args)
        {
            argsParam = args;
            objParam.ServiceState = "ON_START";
            StartService(args);
        }

        protected override void OnStop()
        {
            objParam.ServiceState = "ON_STOP";
            // Cleared before the stop sequence; OnShutdown does not clear it.
            objParam.IsHaltHijack = false;
            StopService();
        }

        protected override void OnShutdown()
        {
            objParam.ServiceState = "ON_SHUTDOWN";

            // Priority is changed only when a user is logged on or a logoff is needed, and this
            // happens before the forced logoff below.
            if (objParam.IsLoggedOn || objParam.IsNeedLogoff)
            {
                string message;
                try
                {
                    var current = System.Diagnostics.Process.GetCurrentProcess();
                    if (current.PriorityClass != objParam.AppShutdownPriorityClass)
                    {
                        current.PriorityClass = objParam.AppShutdownPriorityClass;
                    }

                    message = "[" + this.GetType().Name + "." + MethodBase.GetCurrentMethod().Name + "()] プロセス優先度の設定：";
                    message += objParam.GetPriorityName(current.PriorityClass) + Environment.NewLine;
                    message += "メインスレッド稼働フラグ：" + objBgMain.IsRunning + Environment.NewLine;
                    message += "ログオンフラグ	：" + objParam.IsLoggedOn + Environment.NewLine;
                    message += "打刻処理中フラグ：" + objParam.IsBusy + Environment.NewLine;
                    objParam.ObjLog.Debug(message);
                }
                catch (Exception ex)
                {
                    // On failure, the target priority is logged rather than the current one.
                    message = "[" + this.GetType().Name + "." + MethodBase.GetCurrentMethod().Name + "()] プロセス優先度の設定：";
                    message += objParam.GetPriorityName(objParam.AppShutdownPriorityClass) + Environment.NewLine;
                    objParam.ObjLog.Error(message, ex);
                }
            }

            if (objParam.IsLoggedOn)
            {
                // Forces the logoff of the logged-on sessions before StopService asks the worker
                // to end.
                objBgMain.ObjMsgHandler.DoForceSessionLogoff(EventName.Shutdown, TelneNor.Lib.Win32Api.SESSION_END_TYPE.ENDSESSION_SHUTDOWN_ALL_USERS, false);
            }

            StopService();
        }

        private void StartService(string[] args)
        {
            // GetArgs decides from the start arguments whether the worker runs. When it returns
            // false, the service stops itself through StopProcess.
            bool isHijackStart = objParam.GetArgs(args);

            // プロセス優先度を設定する
            try
            {
                var current = System.Diagnostics.Process.GetCurrentProcess();
                if (current.PriorityClass != objParam.AppProcessPriorityClass)
                {
                    current.PriorityClass = objParam.AppProcessPriorityClass;
                }
            }
            catch (Exception ex)
            {
                // A failure to change priority is logged and does not prevent the start.
                string message = "[" + this.GetType().Name + "." + MethodBase.GetCurrentMethod().Name + "()] " +
                                 "プロセス優先度の設定：";
                message += objParam.GetPriorityName(objParam.AppProcessPriorityClass) + Environment.NewLine;
                objParam.ObjLog.Error(message, ex);
            }

            if (isHijackStart)
            {
                objBgMain.StartBgMainThread();
            }
            else
            {
                StopProcess();
            }
        }

        private void StopService()
        {
            int cnt = 0;
            // Termination is only requested here. The flags are read after a 100 ms pause.
            objBgMain.IsDoTerminate = true;
            System.Threading.Thread.Sleep(100);

            string message;
            // The wait loop runs only when the worker is both running and busy at this moment; a
            // worker that is running but idle is not waited for.
            if (objBgMain.IsRunning && objParam.IsBusy)
            {
                message = "[" + this.GetType().Name + "." + MethodBase.GetCurrentMethod().Name + "()] サービス停止待ち" +
                          Environment.NewLine;
                message += "メインスレッド稼働フラグ：" + objBgMain.IsRunning + Environment.NewLine;
                message += "ログオンフラグ	：" + objParam.IsLoggedOn + Environment.NewLine;
                message += "打刻処理中フラグ：" + objParam.IsBusy + Environment.NewLine;
                message += "終了待ち：最大 = " + objParam.StopWait + " (秒)" + Environment.NewLine;
                objParam.ObjLog.Debug(message);

                while (objBgMain.IsRunning)
                {
                    // 処理中の場合はタイムアウトになるまで待つ
                    int maxInterval = objParam.StopWait * 5 + 20;
                    if (cnt > maxInterval)
                    {
                        break;
                    }

                    cnt++;
                    // Logs every 50 passes, about every 10 seconds.
                    if (0 == cnt % 50)
                    {
                        message = "[" + this.GetType().Name + "." + MethodBase.GetCurrentMethod().Name + "()] サービスが停止待ち中(" + cnt + ")" + Environment.NewLine;
                        message += "メインスレッド稼働フラグ：" + objBgMain.IsRunning + Environment.NewLine;
                        message += "ログオンフラグ	：" + objParam.IsLoggedOn + Environment.NewLine;
                        message += "打刻処理中フラグ：" + objParam.IsBusy + Environment.NewLine;
                        message += "終了閾値：" + maxInterval + Environment.NewLine;
                        objParam.ObjLog.Debug(message);
                    }

                    System.Threading.Thread.Sleep(200);
                }
            }

            message = "[" + this.GetType().Name + "." + MethodBase.GetCurrentMethod().Name + "()] サービスが停止しました。" + Environment.NewLine;
            message += "メインスレッド稼働フラグ：" + objBgMain.IsRunning + Environment.NewLine;
            message += "ログオンフラグ	：" + objParam.IsLoggedOn + Environment.NewLine;
            message += "打刻処理中フラグ：" + objParam.IsBusy + Environment.NewLine;
            objParam.ObjLog.Debug(message);

            // A fixed 1.5 s pause ends every stop, whether or not the worker has finished.
            System.Threading.Thread.Sleep(1500);
        }

        /// <summary>
        /// プロセスを停止させる
        /// </summary>
        public void StopProcess()
        {
            // serviceController targets the service named "SelroTec" created in
            // InitializeComponent. If that service cannot be stopped, nothing happens.
            if (serviceController.CanStop)
            {
                serviceController.Stop();
            }
        }

        #region イベントハンドラの設定
        /// <summary>
        /// The new process runs the restart branch of Program.Main, which stops and starts the
        /// service by name.
        /// </summary>
        private void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            HandleException(e.Exception);
            // これでプロセス停止してしまうので再起動させるためのプロセス実行
            System.Diagnostics.Process.Start(Assembly.GetEntryAssembly().Location, LogOrNotify.RestartArgsKey);
        }
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            HandleException((Exception)e.ExceptionObject);
            // これでプロセス停止してしまうので再起動させるためのプロセス実行
            System.Diagnostics.Process.Start(Assembly.GetEntryAssembly().Location, LogOrNotify.RestartArgsKey);
        }
        /// <summary>
        /// After logging, the exit code is set to OK, so the ending process reports success.
        /// </summary>
        private void HandleException(Exception e)
        {
            objParam.ObjLog.Error("[UnHandledException]予期しないエラーが発生しました。サービスを再起動します。", e);
            Environment.ExitCode = TelneNor.Constants.ExitCode.OK;
        }
        #endregion
    }
}
