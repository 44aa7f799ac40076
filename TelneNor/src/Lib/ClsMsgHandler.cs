/*
 * Turns Windows session changes, end-of-session queries, power transitions and network changes
 * into clock-on and clock-off calls made through ClsSrvrConn, with ClsWTService's session table
 * mapping each session ID to the ID string that is sent. The constructor creates the window handle
 * that receives messages in WndProc, logs the effective settings, can clock on sessions already
 * logged on, starts a background queue resender and subscribes to SystemEvents and
 * NetworkInformation; Terminate removes those subscriptions. Logon paths end in OnSessionLogon and
 * logoff paths in OnSessionLogoff, either directly or on background threads started by
 * RunLogoffThread. The ObjParam flags IsBusy, IsNeedLogoff and IsLoggedOn are shared by all of
 * these paths, and taking _objLock and then the session table's SyncRoot serializes the work that
 * touches the table or the server.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using TelneNor.Constants;
using TelneNor.Utils;
using Windows.Networking.Connectivity;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Text;
using static TelneNor.Constants.AppEnum;
using System.Threading;

namespace TelneNor.Lib
{
    /// <summary>
    /// メッセージハンドラークラスです。
    /// WndProcメソッドのオーバーライドを行います。
    /// </summary>
    public class ClsMsgHandler : NativeWindow
    {
        #region Field
        /// <summary>サーバー接続クラス</summary>
        private readonly ClsSrvrConn _objSrvrConn;

        /// <summary>Windowsサービスクラス</summary>
        private readonly ClsWTService _objWTService;

        /// <summary>強制シャットダウン中判定フラグ</summary>
        private volatile bool _blnIsShutdownNow;

        /// <summary>強制ログオフ中判定フラグ</summary>
        private volatile bool _blnIsLogoffNow;

        /// <summary>排他制御用オブジェクト</summary>
        private readonly object _objLock;
        #endregion

        #region Property
        /// <summary>
        /// ウィンドウハンドルを取得
        /// </summary>
        public IntPtr ObjHandle { get { return Handle; } }

        /// <summary>
        /// パラメーターを設定
        /// </summary>
        public ClsParam ObjParam { get; set; }

        /// <summary>
        /// ThreadFlgLock を取得
        /// </summary>
        public object ObjThreadFlgLock { get; }
        #endregion

        #region コンストラクタ
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ClsMsgHandler(ClsParam objParam)
        {
            // _objLock serializes session and queue work across the message thread, the queue
            // thread and the logoff threads; ObjThreadFlgLock is a separate lock that only guards
            // the choice and start of a thread in RunLogoffThread.
            _objLock = new object();
            ObjThreadFlgLock = new object();

            ObjParam = objParam;

            // The connection object gets the same ClsParam instance that the handlers below
            // update, for example Idm, before each clock call.
            _objSrvrConn = new ClsSrvrConn(ObjParam);
            _objWTService = new ClsWTService();

            // Creating the handle gives this NativeWindow a window, so the system has somewhere to
            // deliver the messages handled in WndProc.
            CreateHandle(new CreateParams { Caption = "" });

            // Runs only when IsCommonConn is false; the URL lines logged below are read after this
            // step, so they show the regenerated values.
            if (!objParam.IsCommonConn)
            {
                // 共通設定から取得した値でURLを再生成
                ObjParam.GenerateUrl();
            }

            string strMsg = "";

            // The session table is filled first because the summary, the IsLoggedOn and
            // IsNeedLogoff flags and the optional start-up clock-on all read it.
            _objWTService.GetSessionList();

            // Collects one multi-line summary of the effective settings, which is written once at
            // Info level after the last line is added.
            StringBuilder sbuMsg = new StringBuilder();
            sbuMsg.AppendLine("LOGON/LOGOFF監視機能を開始しました。");

            sbuMsg.AppendLine("URL\t            ：" + ObjParam.ServerUrlDakoku);
            sbuMsg.AppendLine("CID             ：" + ObjParam.Cid);
            sbuMsg.AppendLine("端末名          ：" + ObjParam.Tid);

            //ログレベル
            sbuMsg.AppendLine("ログレベル      ：" + ObjParam.ObjLog.LogLevelName.ToUpper());
            //通知レベル
            sbuMsg.AppendLine("通知レベル      ：" + ObjParam.ObjLog.NotifyLevelName.ToUpper());

            // タイムアウト
            sbuMsg.AppendLine("接続TIMEOUT     ：" + ObjParam.Timeout.ToString() + " ミリ秒");

            // 未送信打刻情報確認間隔
            sbuMsg.AppendLine("キューチェック間隔：" + objParam.QueueCheckWaitMinutes.ToString() + " 分");

            // 起動追越打刻
            if (ObjParam.IsConnOfLoggedinUser)
            {
                // When enabled, every session found at start-up is clocked on further down in this
                // constructor.
                sbuMsg.AppendLine("起動追越打刻    ：有効");
            }
            else
            {
                sbuMsg.AppendLine("起動追越打刻    ：無効");
            }

            // スリープ打刻
            if (ObjParam.IsLockSleepStamp)
            {
                // This setting decides whether lock, unlock, suspend and resume are clocked as
                // logoff and logon in WndProc and OnSystemEvents_PowerModeChanged, or only logged.
                sbuMsg.AppendLine("ロック・スリープ時の打刻    ：有効");
            }
            else
            {
                sbuMsg.AppendLine("ロック・スリープ時の打刻    ：無効");
            }

            // 終了待ち
            sbuMsg.AppendLine("終了待ち        ：" + ObjParam.StopWait.ToString() + " 秒");

            // データベース
            if (objParam.ObjLog.IsHistoryWrite || objParam.ObjLog.IsLogWrite)
            {
                // The retention line appears only when history or log writing is on and CleanTerm
                // is positive; with IsDryRun it also names the list-only mode, so CleanTerm 30
                // prints "30 日 / 非削除一覧表示モード".
                if (objParam.CleanTerm > 0)
                {
                    if (objParam.IsDryRun)
                    {
                        sbuMsg.AppendLine("保存期間        ：" + objParam.CleanTerm.ToString() + " 日 / 非削除一覧表示モード");
                    }
                    else
                    {
                        sbuMsg.AppendLine("保存期間        ：" + objParam.CleanTerm.ToString() + " 日");
                    }
                }
            }

            if (ObjParam.ObjLog.IsLogWrite)
            {
                sbuMsg.AppendLine("ログ            ：" + ObjParam.ObjLog.LogWriteFolder);
            }

            if (ObjParam.ObjLog.IsHistoryWrite)
            {
                sbuMsg.AppendLine("履歴            ：" + ObjParam.ObjLog.HistoryWriteFolder);
            }

            //イベントログ
            if (ObjParam.ObjLog.IsEvntlog)
            {
                sbuMsg.AppendLine("イベントログ出力：有効");
            }
            else
            {
                sbuMsg.AppendLine("イベントログ出力：無効");
            }

            //通知
            if (ObjParam.ObjLog.IsNotifyPopup)
            {
                sbuMsg.AppendLine("ポップアップ通知：有効");
            }
            else
            {
                sbuMsg.AppendLine("ポップアップ通知：無効");
            }

            //通知(メール)
            if (ObjParam.ObjLog.IsNotifyMail)
            {
                sbuMsg.AppendLine("メール通知      ：有効");
                // Server and port lines are left out when the server is null or empty or the port
                // is not positive, so a port of 0 prints nothing.
                if (!string.IsNullOrEmpty(ObjParam.ObjLog.SmtpServer))
                {
                    sbuMsg.AppendLine("SMTPサーバー    ：" + ObjParam.ObjLog.SmtpServer);
                }
                if (ObjParam.ObjLog.SmtpPort > 0)
                {
                    sbuMsg.AppendLine("ポート番号      ：" + ObjParam.ObjLog.SmtpPort);
                }
                if (ObjParam.ObjLog.SmtpSsltls)
                {
                    sbuMsg.AppendLine("SSL/TLS         ：有効");
                }
                else
                {
                    sbuMsg.AppendLine("SSL/TLS         ：無効");
                }
                if (ObjParam.ObjLog.SmtpAuth)
                {
                    sbuMsg.AppendLine("SMTP認証        ：有効");
                }
                else
                {
                    sbuMsg.AppendLine("SMTP認証        ：無効");
                }
            }
            else
            {
                sbuMsg.AppendLine("メール通知      ：無効");
            }

            //プロキシ
            if (ObjParam.IsProxy)
            {
                sbuMsg.AppendLine("プロキシ        ：有効");
                if (!string.IsNullOrEmpty(ObjParam.ProxyServer))
                {
                    sbuMsg.AppendLine("プロキシサーバー：" + ObjParam.ProxyServer);
                }
            }

            //プロセス優先度
            sbuMsg.AppendLine("プロセス優先度(稼働時)：" + ObjParam.GetPriorityName(ObjParam.AppProcessPriorityClass));
            sbuMsg.AppendLine("プロセス優先度(停止時)：" + ObjParam.GetPriorityName(ObjParam.AppShutdownPriorityClass));
            // シャットダウン横取
            if (ObjParam.IsHaltHijack)
            {
                // The wait printed here is the HaltSleep pause that DoWinShutdownThread sleeps
                // before it requests power-off.
                sbuMsg.AppendLine("シャットダウン横取：有効");
                sbuMsg.AppendLine("シャットダウン待ち：" + ObjParam.HaltSleep.ToString() + " ミリ秒");
                if (ObjParam.IsNoHaltOnHijack)
                {
                    sbuMsg.AppendLine("シャットダウン無効：有効");
                }
            }
            // tsapi logoff 無効化
            if (ObjParam.IsIgnoreTsApiLogoff)
            {
                // With this set, WndProc only logs WTS logoff messages, and the logoff is clocked
                // from the SessionEnding handler or a console disconnect instead.
                sbuMsg.AppendLine("tsapiのlogoff検知無効化：有効");
            }
            // WaitToKillServiceTimeout
            sbuMsg.AppendLine("WaitToKillServiceTimeout：" + ObjParam.WaitToKillServiceTimeout + " ミリ秒");
            // サービスタイプ
            sbuMsg.AppendLine("Service Type    ：" + ObjParam.ServiceTypeValue);
            //UserAgent
            sbuMsg.AppendLine("UserAgent       ：" + objParam.UserAgent);
            //HttpMethod
            sbuMsg.AppendLine("HTTP METHOD     ：" + objParam.HttpMethod);
            //HttpVersion
            sbuMsg.AppendLine("HTTP VERSION    ：" + objParam.HttpVersion);
            //OSのバージョン
            sbuMsg.AppendLine("OS              ：" + objParam.OsVersion + " (" + objParam.OsBit + ")");
            //ロジック部分のアプリバージョン
            sbuMsg.AppendLine("APP             ：" + objParam.AppName + " " + objParam.AppVersion);
            //ランタイムバージョン
            sbuMsg.AppendLine(".NET Framework  ：" + System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription);

            //Timezone
            sbuMsg.AppendLine("Timezone        ：" + TimeZoneInfo.Local.DisplayName + " (" + TimeZoneInfo.Local.Id + ") / "
                            + "IsDaylightSaving：" + TimeZoneInfo.Local.SupportsDaylightSavingTime
                            );

            //未処理キューがある場合の警告
            sbuMsg.AppendLine("未処理キュー数  ：" + ObjParam.UnprocessedQueues.Count);
            // Each pending entry is listed in full under the count, so a non-empty queue at
            // start-up is visible in the start message.
            if (ObjParam.UnprocessedQueues.Count > 0)
            {
                foreach (string strQueueStr in ObjParam.UnprocessedQueues)
                {
                    sbuMsg.AppendLine(" => " + strQueueStr);
                }
            }

            //現在ログオン中のユーザ
            if (_objWTService.Sessions.Count > 0)
            {
                // A session present at start-up means a later logoff must be clocked; IsLoggedOn
                // is set inside the loop, which runs at least once in this branch.
                ObjParam.IsNeedLogoff = true;
                foreach (int intKey in _objWTService.Sessions.Keys)
                {
                    ObjParam.IsLoggedOn = true;
                    sbuMsg.AppendLine("LOGON[" + intKey.ToString() + "]：" + _objWTService.Sessions[intKey]);
                }
            }
            else
            {
                // With no sessions only IsLoggedOn is cleared; IsNeedLogoff keeps whatever value
                // ObjParam already held.
                ObjParam.IsLoggedOn = false;
                sbuMsg.AppendLine("LOGON[-]：現在ログオン中のユーザはいません。");
            }

            if (ObjParam.IsDryRun)
            {
                sbuMsg.AppendLine("注意：DRYRUNモードが有効になっています");
            }

            ObjParam.ObjLog.Info(sbuMsg.ToString());

            // IsBusy is cleared before any clock call, so the logoff paths that skip their work
            // while IsBusy is set are able to run.
            ObjParam.IsBusy = false;

            //プロセス優先度設定
            try
            {
                // The priority is written only when it differs from the current one; a
                // SystemException, for example from missing rights, is logged with the priority
                // name and start-up continues.
                Process objProcess = Process.GetCurrentProcess();
                if (objProcess.PriorityClass != ObjParam.AppProcessPriorityClass)
                {
                    objProcess.PriorityClass = ObjParam.AppProcessPriorityClass;
                }
            }
            catch (SystemException ex)
            {
                strMsg = "プロセス優先度の設定：";
                strMsg = strMsg + ObjParam.GetPriorityName(ObjParam.AppProcessPriorityClass) + Environment.NewLine;
                strMsg += ex.Message;
                ObjParam.ObjLog.Error(strMsg);
            }

            //現在ログオン中のユーザがいる場合は打刻を追越す
            if (ObjParam.IsConnOfLoggedinUser
                && _objWTService.Sessions.Count > 0)
            {
                // Iterates over a copy of the table because OnSessionLogon may add entries to
                // Sessions while it runs, and changing a Hashtable during enumeration throws; the
                // 200 ms pause spaces out the server calls when several sessions are present.
                foreach (int intKey in new Hashtable(_objWTService.Sessions).Keys)
                {
                    Thread.Sleep(200);
                    // Passing true makes OnSessionLogon write the LOGON line for each session at
                    // Info level.
                    OnSessionLogon(intKey, EventName.Start, true);
                }
            }

            // A zero or negative interval disables the periodic resender;
            // NetworkInformation_NetworkStatusChanged can still resend, because it calls
            // ExecAsyncClockOn directly.
            if (ObjParam.QueueCheckWaitMinutes > 0)
            {
                // 未処理分を再度送信(ログ)
                new Thread(new ThreadStart(ExecCheckClockOn)) { IsBackground = true }.Start();
            }
            else
            {
                ObjParam.ObjLog.Debug(
                     "キューチェック間隔が指定されていないため、未処理キューチェックを無効化しました。"
                   + string.Format("キューチェック間隔：{0}分", ObjParam.QueueCheckWaitMinutes));
            }

            // 未処理分を再度送信（履歴ファイル）
            ObjParam.ObjLog.ResendingNotify();

            //各ＷＩＮ構成の場合処理
            SystemEvents.SessionEnding += OnSystemEvents_SessionEnding;
            // These handlers stay attached until Terminate removes them; the static events keep a
            // reference to this instance until then.
            SystemEvents.PowerModeChanged += OnSystemEvents_PowerModeChanged;

            NetworkInformation.NetworkStatusChanged += NetworkInformation_NetworkStatusChanged;
        }
        #endregion


        //未処理分を再度送信（キュー）
        private void ExecCheckClockOn()
        {
            // Loops for the life of the process on a background thread, so it does not keep the
            // process alive; the first check happens only after one full interval has passed.
            while (true)
            {
                // Minutes become milliseconds, e.g. 10 minutes gives 600000 ms; the product is
                // Int32 arithmetic, so intervals above 35791 minutes do not fit in it.
                Thread.Sleep(ObjParam.QueueCheckWaitMinutes * 60000);
                ObjParam.ObjLog.Debug("未送信の打刻情報をチェックします。");
                ExecAsyncClockOn();
            }
        }


        /// <summary>
        /// Resends every queued entry one at a time and removes those the server accepts. It is
        /// called from the queue thread, from the network-change handler and from outside, and
        /// holds _objLock and the table's SyncRoot for the whole pass, so logon and logoff handling
        /// cannot interleave with a resend.
        /// </summary>
        public void ExecAsyncClockOn()
        {
            if (ObjParam.UnprocessedQueues.Count > 0)
            {
                // Idm, Tid and Sts are saved here and written back after the pass, so whatever the
                // shared fields hold when the loop ends is replaced by the values from before it.
                string strIdm = ObjParam.Idm;
                string strTid = ObjParam.Tid;
                string strSts = ObjParam.Sts;

                List<string> nonEmptyList = new List<string>();

                lock (_objLock)
                {
                    lock (_objWTService.Sessions.SyncRoot)
                    {
                        // The loop runs over a local copy, so entries removed from
                        // UnprocessedQueues by DeleteQueue inside the loop do not disturb the
                        // enumeration.
                        nonEmptyList.AddRange(ObjParam.UnprocessedQueues);

                        string strQueueStr;
                        foreach (string strValue in nonEmptyList)
                        {
                            Thread.Sleep(1000);//処理が重ならないように1秒間隔をあける

                            // Starts as a failure code, so an entry stays queued unless the send
                            // reports OK or the entry is too old to resend.
                            int exitStatus = ExitCode.Exception;
                            //キュー文字列から文字列配列を生成
                            ObjParam.SplitQueueCsv(strValue, out string[] qsplit);
                            //打刻情報日時を取得
                            DateTime dtTim = DateUtil.ParseDateTime(qsplit[QueueOrder.Tim]);

                            // 一定期間経過した打刻情報は再送しない
                            DateTime limit = dtTim.Date;
                            // Entries are compared by calendar day: with a ResendingPeriod of 7,
                            // an entry from 8 days ago falls before the cut-off and is dropped as
                            // if sent, while one from exactly 7 days ago is still resent.
                            DateTime targetTim = DateUtil.Now();
                            targetTim = targetTim.AddDays(LogOrNotify.ResendingPeriod * -1);
                            if (limit < targetTim.Date)
                            {
                                ObjParam.ObjLog.Debug(
                                      string.Format("一定期間({0}日)経過した打刻情報のため再送しませんでした。打刻情報：{1}", LogOrNotify.ResendingPeriod, strValue)
                                );
                                // 送信が成功したことにして処理済みにする
                                exitStatus = ExitCode.OK;
                            }
                            else
                            {
                                //未処理キューが復帰するまでの間は、Busyとして扱う。
                                try
                                {
                                    // IsBusy stays set during each send, so RunLogoffThread and
                                    // DoWinShutdownThread skip starting a forced logoff meanwhile;
                                    // the inner catch logs the error and leaves exitStatus as a
                                    // failure, and the finally clears IsBusy in every case.
                                    try
                                    {
                                        ObjParam.IsBusy = true;
                                        strQueueStr = "未送信の打刻情報を再送します。打刻情報：" + strValue;
                                        ObjParam.ObjLog.Debug(strQueueStr);
                                        exitStatus = _objSrvrConn.ClockingOnAsync(strValue);
                                    }
                                    catch (Exception ex)
                                    {
                                        strQueueStr = "未送信の打刻情報の再送に失敗した可能性があります。打刻情報：" + strValue;
                                        ObjParam.ObjLog.Error(strQueueStr, ex);
                                    }
                                }
                                finally
                                {
                                    ObjParam.IsBusy = false;
                                }
                            }

                            //処理が成功したならキューから除外する。
                            if (ExitCode.OK == exitStatus)
                            {
                                // Only ExitCode.OK removes the entry; any other code keeps it for
                                // the next pass of the resender.
                                ObjParam.DeleteQueue(strValue, ObjParam.Sts);
                            }
                        }
                    }
                }

                // Restores the three saved values after the locks are released, once the pass over
                // the copied list is complete.
                ObjParam.Idm = strIdm;
                ObjParam.Tid = strTid;
                ObjParam.Sts = strSts;
            }
            else
            {
                ObjParam.ObjLog.Debug("未送信の打刻情報はありませんでした。");
            }
        }

        /// <summary>
        /// 終了処理を行います。
        /// </summary>
        public void Terminate()
        {
            // Detaches the three handlers attached at the end of the constructor; the queue thread
            // and the window handle are not touched here.
            SystemEvents.SessionEnding -= OnSystemEvents_SessionEnding;
            SystemEvents.PowerModeChanged -= OnSystemEvents_PowerModeChanged;
            NetworkInformation.NetworkStatusChanged -= NetworkInformation_NetworkStatusChanged;
        }

        /// <summary>
        /// 強制ログオフ処理を行います。
        /// </summary>
        public void DoForceSessionLogoff(string strEventName, Win32Api.SESSION_END_TYPE enumEndType, bool blnIsSkipUnderShutdown)
        {
            // A recorded logon always forces IsNeedLogoff on; with neither flag set there is
            // nothing to clock off, so the method returns without touching the table.
            if (ObjParam.IsLoggedOn)
            {
                ObjParam.IsNeedLogoff = true;
            }
            if (!ObjParam.IsNeedLogoff)
            {
                return;
            }

            // Only a caller passing false marks a logoff or shutdown as in progress; those flags
            // make later OnSessionLogoff calls with skip true return early, and OnSessionLogon
            // clears them again.
            if (!blnIsSkipUnderShutdown)
            {
                switch (enumEndType)
                {
                    case Win32Api.SESSION_END_TYPE.LogOff:
                        _blnIsLogoffNow = true;
                        break;
                    case Win32Api.SESSION_END_TYPE.ShutDown:
                        _blnIsShutdownNow = true;
                        break;
                }
            }

            // Works on a copy because OnSessionLogoff deletes the entry it handles; the lock is
            // re-entrant on one thread, so the nested lock in OnSessionLogoff does not wait.
            // OnSessionLogoff clears IsNeedLogoff, so later sessions in this loop return at its
            // first check unless the flag is raised again meanwhile.
            lock (_objLock)
            {
                if (_objWTService.Sessions.Count > 0)
                {
                    foreach (int intKey in new Hashtable(_objWTService.Sessions).Keys)
                    {
                        ObjParam.ObjLog.Info("SessinID:" + intKey.ToString());
                        //各ＷＩＮ構成の場合処理
                        OnSessionLogoff(intKey, strEventName, blnIsSkipUnderShutdown);
                    }
                }
            }

            return;
        }


        /// <summary>
        /// クローズ権限を取得
        /// </summary>
        public static void AdjustToken()
        {
            // Non-NT platforms have no token privileges, so the method returns at once there.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return;
            }

            bool blnRetVal;
            IntPtr pHandle;
            Win32Api.TOKEN_PRIVILEGES objTkp = new Win32Api.TOKEN_PRIVILEGES();

            IntPtr CurrentProcess = Win32Api.GetCurrentProcess();

            // Get an access token for this process.
            blnRetVal = Win32Api.OpenProcessToken(CurrentProcess, 40u, out pHandle);

            // One privilege entry is filled: the 40 passed above requests TOKEN_ADJUST_PRIVILEGES
            // (0x20) plus TOKEN_QUERY (0x08), and attribute 2 is SE_PRIVILEGE_ENABLED, so the
            // adjust call turns on SeShutdownPrivilege, which ExitWindowsEx needs to power off.
            objTkp.PrivilegeCount = 1;

            blnRetVal = Win32Api.LookupPrivilegeValue(null, "SeShutdownPrivilege", ref objTkp.Privileges.Luid);

            objTkp.Privileges.Attributes = 2;

            // Get the shutdown privilege for this process.

            Win32Api.AdjustTokenPrivileges(pHandle, false, ref objTkp, 0, IntPtr.Zero, IntPtr.Zero);
            // Closing the token handle does not undo the adjustment; the privilege stays enabled
            // on the process token.
            Win32Api.CloseHandle(pHandle);
        }


        /// <summary>
        /// スレッド処理
        /// </summary>
        public void DoWinShutdownThread()
        {
            // Keeping IsHaltHijack off makes the SessionEnding handler let the shutdown requested
            // at the end of this method proceed instead of cancelling it again.
            ObjParam.IsHaltHijack = false;
            // 指定時間待機する間にシャットダウンされてしまうと困るので、
            // 事前に強制ログオフ処理
            if ( !ObjParam.IsBusy
              && ObjParam.IsNeedLogoff
            )
            {
                // Skipped while a clock call is in flight or when no logoff is pending; otherwise
                // the clock-off finishes before the HaltSleep wait starts.
                DoForceSessionLogoff(EventName.ShutdownThread, Win32Api.SESSION_END_TYPE.ShutDown, true);
            }

            // The shutdown privilege is enabled before the wait, so ExitWindowsEx can act as soon
            // as the pause ends.
            AdjustToken();

            string strResult = " ExitWindows.EWX_POWEROFF : WAIT = " + ObjParam.HaltSleep.ToString() + "(msec)" + Environment.NewLine;
            ObjParam.ObjLog.Info(strResult);

            // The pause is in milliseconds, e.g. a HaltSleep of 5000 waits five seconds after the
            // clock-off and before power-off.
            Thread.Sleep(ObjParam.HaltSleep);

            // With IsNoHaltOnHijack set the intercepted shutdown is not requested again, so the
            // machine stays on after the wait.
            if (ObjParam.IsNoHaltOnHijack)
            {
                strResult = " SKIP : ExitWindows.EWX_POWEROFF" + Environment.NewLine;
                ObjParam.ObjLog.Info(strResult);
                return;
            }

            Win32Api.ExitWindowsEx(Win32Api.EXIT_WINDOWS.EWX_POWEROFF, 0);
        }

        /// <summary>
        /// スレッド処理
        /// </summary>
        public void DoWtsSessionLogOffThread()
        {
            // These parameterless wrappers exist as ThreadStart targets for RunLogoffThread; each
            // passes its own event name, a LogOff end type and skip true to DoForceSessionLogoff,
            // so the in-progress flags are never changed by them.
            DoForceSessionLogoff(EventName.SessionLogoff, Win32Api.SESSION_END_TYPE.LogOff, true);
        }

        /// <summary>
        /// スレッド処理
        /// </summary>
        public void DoWtsConsoleDisconnectThread()
        {
            DoForceSessionLogoff(EventName.ConsoleDisconnect, Win32Api.SESSION_END_TYPE.LogOff, true);
        }

        /// <summary>
        /// スレッド処理
        /// </summary>
        public void DoSessionEndingLogOffThread()
        {
            DoForceSessionLogoff(EventName.SessionEndingLogoff, Win32Api.SESSION_END_TYPE.LogOff, true);
        }

        /// <summary>
        /// スレッド処理
        /// </summary>
        public void DoWmQueryEndSessionLogOffThread()
        {
            DoForceSessionLogoff(EventName.QueryEndSessionLogoff, Win32Api.SESSION_END_TYPE.LogOff, true);
        }

        /// <summary>
        /// スレッド処理
        /// </summary>
        public void DoWmQueryEndSessionShutdownThread()
        {
            // Same as the wrappers above but with the ShutDown end type, which only matters to
            // DoForceSessionLogoff when skip is false.
            DoForceSessionLogoff(EventName.QueryEndSessionShutdown, Win32Api.SESSION_END_TYPE.ShutDown, true);
        }

        /// <summary>
        /// スレッド処理
        /// </summary>
        private void RunLogoffThread(Win32Api.GET_EVENT_NAME enumEventName)
        {
            // objThread stays null when a case is skipped, so nothing is started in that case.
            Thread objThread = null;
            string strMsg = "";

            // Holding ObjThreadFlgLock makes the IsBusy and IsNeedLogoff test and the thread start
            // one step, and the 200 ms sleep inside the lock spaces out back-to-back requests,
            // such as a WTS logoff and a SessionEnding logoff arriving together.
            lock (ObjThreadFlgLock)
            {
                switch (enumEventName)
                {
                    // Each logoff case starts its thread only when no clock call is in flight and
                    // a logoff is pending; otherwise the skip is written to the log file at Debug
                    // level.
                    case Win32Api.GET_EVENT_NAME.WM_QUERYENDSESSION_LOGOFF:// QueryEndSession LogOff
                        if ( !ObjParam.IsBusy
                          && ObjParam.IsNeedLogoff
                        )
                        {
                            objThread = new Thread(new ThreadStart(DoWmQueryEndSessionLogOffThread));
                        }
                        else
                        {
                            strMsg = strMsg + "SKIP NEW Thread : " +
                                                     EventName.QueryEndSessionLogoff +
                                                     Environment.NewLine;
                            ObjParam.ObjLog.WriteFile(strMsg, LogLevel.Debug);
                        }
                        break;

                    case Win32Api.GET_EVENT_NAME.WM_QUERYENDSESSION_SHUTDOWN:// QueryEndSession ShutDown
                        if ( !ObjParam.IsBusy
                          && ObjParam.IsNeedLogoff
                        )
                        {
                            objThread = new Thread(new ThreadStart(DoWmQueryEndSessionShutdownThread));
                        }
                        else
                        {
                            strMsg = strMsg + "SKIP NEW Thread : " +
                                                     EventName.QueryEndSessionShutdown +
                                                     Environment.NewLine;
                            ObjParam.ObjLog.WriteFile(strMsg, LogLevel.Debug);
                        }
                        break;

                    case Win32Api.GET_EVENT_NAME.WTS_SESSION_LOGOFF:
                        if ( !ObjParam.IsBusy
                          && ObjParam.IsNeedLogoff
                        )
                        {
                            objThread = new Thread(new ThreadStart(DoWtsSessionLogOffThread));
                        }
                        else
                        {
                            strMsg = strMsg + "SKIP NEW Thread : " +
                                                     EventName.SessionLogoff +
                                                     Environment.NewLine;
                            ObjParam.ObjLog.WriteFile(strMsg, LogLevel.Debug);
                        }
                        break;

                    case Win32Api.GET_EVENT_NAME.WTS_CONSOLE_DISCONNECT:
                        if ( !ObjParam.IsBusy
                          && ObjParam.IsNeedLogoff
                        )
                        {
                            objThread = new Thread(new ThreadStart(DoWtsConsoleDisconnectThread));
                        }
                        else
                        {
                            strMsg = strMsg + "SKIP NEW Thread : " +
                                                     EventName.ConsoleDisconnect +
                                                     Environment.NewLine;
                            ObjParam.ObjLog.WriteFile(strMsg, LogLevel.Debug);
                        }
                        break;

                    case Win32Api.GET_EVENT_NAME.SESSION_ENDING_LOGOFF:
                        if ( !ObjParam.IsBusy
                          && ObjParam.IsNeedLogoff
                        )
                        {
                            objThread = new Thread(new ThreadStart(DoSessionEndingLogOffThread));
                        }
                        else
                        {
                            strMsg = strMsg + "SKIP NEW Thread : " +
                                                     EventName.SessionEndingLogoff +
                                                     Environment.NewLine;
                            ObjParam.ObjLog.WriteFile(strMsg, LogLevel.Debug);
                        }
                        break;

                    // WIN_SHUTDOWN is started without the check; DoWinShutdownThread makes its own
                    // IsBusy and IsNeedLogoff test and goes on to the wait in every case.
                    case Win32Api.GET_EVENT_NAME.WIN_SHUTDOWN:
                        objThread = new Thread(new ThreadStart(DoWinShutdownThread));
                        break;

                }

                if (objThread != null)
                {
                    // Background threads do not hold the process open while it is ending.
                    objThread.IsBackground = true;
                    objThread.Start();
                    Thread.Sleep(200);
                }
            }
        }


        /// <summary>
        /// 各イベント処理の呼出し
        /// </summary>
        private void OnSessionLogon(int intSessionId, string strStatus, bool blnIsLogOnMsg)
        {
            // blnIsRet becomes true when a clock-on call was made or an exception was already
            // logged; it stays false when the session could not be resolved or its ID string is
            // empty, and the message after the locks reports that case.
            bool blnIsRet = false;
            string strIdm = "(取得失敗)";
            string strLogMsg = "";

            // Taking _objLock and then the table's SyncRoot matches the order used in
            // ExecAsyncClockOn and OnSessionLogoff, so these paths wait for one another in a
            // consistent order.
            lock (_objLock)
            {
                lock (_objWTService.Sessions.SyncRoot)
                {
                    try
                    {
                        // IsBusy makes the forced-logoff paths skip while this runs; IsNeedLogoff
                        // and IsLoggedOn record that a later logoff must be clocked for this
                        // logon.
                        ObjParam.IsBusy = true;
                        ObjParam.IsNeedLogoff = true;
                        ObjParam.IsLoggedOn = true;
                        ObjParam.TimeStartBusy = DateUtil.GetFormatedDate("yyyy/MM/dd HH:mm:ss");
                        strLogMsg = "";
                        strLogMsg += "イベント検知：SessionID=" + intSessionId.ToString() + " 状態=" + strStatus;

                        // A session not yet in the table, such as a new logon, is added; the check
                        // that follows covers the case where adding produced no entry.
                        if (!_objWTService.Sessions.ContainsKey(intSessionId))
                        {
                            _objWTService.AddSession(intSessionId);
                        }

                        // 取得できた場合
                        if (_objWTService.Sessions.ContainsKey(intSessionId))
                        {
                            strIdm = _objWTService.Sessions[intSessionId].ToString();
                            strLogMsg = strLogMsg + " LOGON[" + intSessionId.ToString() + "]：" + strIdm;

                            if (blnIsLogOnMsg)
                            {
                                ObjParam.ObjLog.Info(strLogMsg);
                            }

                            //IDなしの場合はWebサービスを呼ばない
                            if (!string.IsNullOrEmpty(strIdm))
                            {
                                // 起動パラメータでIDを指定されていない
                                if (!ObjParam.IsUseArgIdm)
                                {
                                    // The session's ID string replaces ObjParam.Idm only when no
                                    // ID was given as a start-up argument.
                                    ObjParam.Idm = strIdm;
                                }
                                _objSrvrConn.ClockingOnStart();
                                blnIsRet = true;
                            }
                        }
                        else
                        {
                            strLogMsg = strLogMsg + "LOGON：!_objWTService.htSessions.ContainsKey(" + intSessionId.ToString() + ")";
                            ObjParam.ObjLog.Error(strLogMsg);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception counts as handled because it is logged here with its
                        // details, so the plain failure message after the locks is not added.
                        blnIsRet = true;
                        strLogMsg = strLogMsg + "LOGON[" + intSessionId.ToString() + "]：" + strIdm + " : 打刻に失敗した可能性があります。";
                        ObjParam.ObjLog.Error(strLogMsg, ex);
                    }
                    finally
                    {
                        // Clearing both in-progress flags means a logon, unlock or resume ends any
                        // logoff or shutdown state recorded by DoForceSessionLogoff.
                        ObjParam.IsBusy = false;
                        _blnIsLogoffNow = false;
                        _blnIsShutdownNow = false;
                    }
                }
            }

            if (!blnIsRet)
            {
                // For logon this failure is written at Info level; the logoff counterpart writes
                // the same kind of message at Error level.
                strLogMsg = strLogMsg + "LOGON[" + intSessionId.ToString() + "]：" + strIdm + " : 打刻に失敗した可能性があります。" + Environment.NewLine;
                ObjParam.ObjLog.Info(strLogMsg);
            }
        }

        /// <summary>
        /// 各イベント処理の呼出し
        /// </summary>
        private void OnSessionLogoff(int intSessionId, string strStatus, bool blnIsSkipUnderShutdown)
        {
            bool blnIsRet = false;
            string strIdm = "(取得失敗)";
            string strLogMsg = "";

            // Without a pending logoff nothing is sent, e.g. a lock already clocked the session
            // off and cleared IsNeedLogoff, so a following logoff event does not send a second
            // clock-off.
            if (!ObjParam.IsNeedLogoff)
            {
                return;
            }

            // With skip true, a logoff or shutdown already marked in progress only logs the event
            // with its time and returns.
            if (blnIsSkipUnderShutdown)
            {
                if (_blnIsShutdownNow)
                {
                    ObjParam.TimeStartBusy = DateUtil.GetFormatedDate("yyyy/MM/dd HH:mm:ss");
                    strLogMsg = "検知時刻：" + ObjParam.TimeStartBusy + " ";
                    strLogMsg = strLogMsg + "イベント検知：SessionID=" + intSessionId.ToString() + " 状態=" + strStatus + Environment.NewLine;
                    strLogMsg = strLogMsg + "SHUTDOWN中";
                    ObjParam.ObjLog.Info(strLogMsg);
                    return;
                }
                else if (_blnIsLogoffNow)
                {
                    ObjParam.TimeStartBusy = DateUtil.GetFormatedDate("yyyy/MM/dd HH:mm:ss");
                    strLogMsg = "検知時刻：" + ObjParam.TimeStartBusy + " ";
                    strLogMsg = strLogMsg + "イベント検知：SessionID=" + intSessionId.ToString() + " 状態=" + strStatus + Environment.NewLine;
                    strLogMsg = strLogMsg + "ログオフ中";
                    ObjParam.ObjLog.Info(strLogMsg);
                    return;
                }
            }

            lock (_objLock)
            {
                lock (_objWTService.Sessions.SyncRoot)
                {
                    try
                    {
                        // IsLoggedOn is cleared first, so WndProc stops raising IsNeedLogoff for
                        // this logon on the next message.
                        ObjParam.IsBusy = true;
                        ObjParam.IsLoggedOn = false;
                        ObjParam.TimeStartBusy = DateUtil.GetFormatedDate("yyyy/MM/dd HH:mm:ss");
                        strLogMsg = "検知時刻：" + ObjParam.TimeStartBusy + " ";
                        strLogMsg = strLogMsg + "イベント検知：SessionID=" + intSessionId.ToString() + " 状態=" + strStatus;

                        // 取得できた場合
                        if (_objWTService.Sessions.ContainsKey(intSessionId))
                        {
                            // Only a known session with a non-empty ID string is clocked off, but
                            // every known session is removed from the table, so a later unlock or
                            // resume adds it back through OnSessionLogon or GetSessionList.
                            strIdm = _objWTService.Sessions[intSessionId].ToString();
                            strLogMsg = strLogMsg + " LOGOFF[" + intSessionId.ToString() + "]：" + strIdm;
                            ObjParam.ObjLog.Info(strLogMsg);

                            //IDなしの場合はWebサービスを呼ばない
                            if (!string.IsNullOrEmpty(strIdm))
                            {
                                // 起動パラメータでIDを指定されていない
                                if (!ObjParam.IsUseArgIdm)
                                {
                                    ObjParam.Idm = strIdm;
                                }

                                _objSrvrConn.ClockingOnEnd();
                                blnIsRet = true;
                            }

                            _objWTService.DeleteSession(intSessionId);
                        }
                        else
                        {
                            strLogMsg = strLogMsg + "LOGOFF：ログオンセッション管理にこのセッションIDが登録されていません。(" + intSessionId.ToString() + ")";
                            ObjParam.ObjLog.Error(strLogMsg);
                        }

                        // Cleared on every path that does not throw, including an unknown session
                        // ID; a throw leaves IsNeedLogoff as it was, so a later logoff event can
                        // enter again.
                        ObjParam.IsNeedLogoff = false;
                    }
                    catch (Exception ex)
                    {
                        // As in OnSessionLogon, a logged exception counts as handled so the
                        // failure line after the locks is not written twice.
                        blnIsRet = true;
                        strLogMsg = strLogMsg + "LOGOFF[" + intSessionId.ToString() + "]：" + strIdm + " : 打刻に失敗した可能性があります。";
                        ObjParam.ObjLog.Error(strLogMsg, ex);
                    }
                    finally
                    {
                        ObjParam.IsBusy = false;
                    }
                }
            }

            if (!blnIsRet)
            {
                strLogMsg = strLogMsg + "LOGOFF[" + intSessionId.ToString() + "]：" + strIdm + " : 打刻に失敗した可能性があります。" + Environment.NewLine;
                ObjParam.ObjLog.Error(strLogMsg);
            }
        }

        /// <summary>
        /// 各イベント処理の呼出し
        /// </summary>
        private void OnSessionOther(int intSessionId, string strStatus)
        {
            // Events that need no clock call are logged here through ObjLog.Debug;
            // OnSessionOtherLog writes the same text with WriteFile at Debug level, and WndProc
            // picks between them with IsVerbose.
            string strLogMsg = "イベント検知：SessionID=" + intSessionId.ToString() + " 状態=" + strStatus;
            ObjParam.ObjLog.Debug(strLogMsg);
        }

        /// <summary>
        /// 各イベント処理の呼出し
        /// </summary>
        private void OnSessionOtherLog(int intSessionId, string strStatus)
        {
            string strLogMsg = "イベント検知：SessionID=" + intSessionId.ToString() + " 状態=" + strStatus;
            ObjParam.ObjLog.WriteFile(strLogMsg, LogLevel.Debug);
        }


        /// <summary>
        /// システムイベントの処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnSystemEvents_SessionEnding(object sender, SessionEndingEventArgs e)
        {
            string strLogMsg = "";
            // A shutdown with hijack on and a logoff pending is cancelled once and handed to
            // DoWinShutdownThread, which clocks off, waits and then requests power-off on its own.
            if (e.Reason == SessionEndReasons.SystemShutdown)
            {
                if (ObjParam.IsHaltHijack)
                {
                    if (ObjParam.IsNeedLogoff)
                    {
                        strLogMsg += string.Format("イベント検知：状態={0}({1})", EventName.SessionEndingShutdownHijackOn, e.Reason);
                        ObjParam.ObjLog.Debug(strLogMsg);
                        // The return skips the log write at the end of the method, so only the
                        // Debug line above records this case.
                        e.Cancel = true;
                        // 1回のみ処理する（処理中に Cancel すると、強制終了させられる）
                        ObjParam.IsHaltHijack = false;
                        RunLogoffThread(Win32Api.GET_EVENT_NAME.WIN_SHUTDOWN);
                        return;
                    }
                    else
                    {
                        strLogMsg += string.Format("イベント検知：状態={0}({1})", EventName.SessionEndingShutdownHijackOnNobodyLoggedOn, e.Reason);
                    }
                }
                else
                {
                    strLogMsg += string.Format("イベント検知：状態={0}({1})", EventName.SessionEndingShutdownHijackOff, e.Reason);
                }
            }
            else if (e.Reason == SessionEndReasons.Logoff)
            {
                // With IsIgnoreTsApiLogoff, WndProc only logs the WTS logoff notification, so the
                // logoff is clocked from this event on a background thread instead.
                if (ObjParam.IsIgnoreTsApiLogoff)
                {
                    RunLogoffThread(Win32Api.GET_EVENT_NAME.SESSION_ENDING_LOGOFF);
                }
                else
                {
                    strLogMsg += string.Format("イベント検知：状態={0}({1})", EventName.SessionEndingLogoff, e.Reason);
                }
            }
            else
            {
                strLogMsg += string.Format("イベント検知：状態={0}({1})", EventName.SessionEndingOther, e.Reason);
            }

            // At Debug level the message goes through ObjLog.Debug; at any other level it is still
            // written to the file at Debug level through WriteFile.
            if (ObjParam.ObjLog.LogLevelCode == (int)LogLevel.Debug)
            {
                ObjParam.ObjLog.Debug(strLogMsg);
            }
            else
            {
                ObjParam.ObjLog.WriteFile(strLogMsg, LogLevel.Debug);
            }
        }

        /// <summary>
        /// システムイベントの処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnSystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            string strLogMsg = "";
            strLogMsg += string.Format("イベント検知：状態={0}({1})", EventName.PowerModeChange, e.Mode);
            ObjParam.ObjLog.Debug(strLogMsg);

            // Held for the whole switch, so a resend or a WTS event cannot run between the
            // per-session steps of a suspend or resume.
            lock (_objLock)
            {
                switch (e.Mode)
                {
                    case PowerModes.Suspend:/* スリープ時 */
                        // Suspend is treated like a logoff for each session only when
                        // IsLockSleepStamp is on; the copy is needed because OnSessionLogoff
                        // removes entries.
                        if (ObjParam.IsLockSleepStamp && _objWTService.Sessions.Count > 0)
                        {
                            foreach (int intKey in new Hashtable(_objWTService.Sessions).Keys)
                            {
                                OnSessionLogoff(intKey, EventName.PowerModeSuspend, true);
                            }
                        }
                        break;

                    case PowerModes.Resume:/* スリープ復帰時 */
                        // Suspend removed the sessions it clocked out, so the logged-on sessions
                        // are read again.
                        _objWTService.GetSessionList();
                        // Resume clocks each session on again under the same IsLockSleepStamp
                        // setting, iterating over a copy because OnSessionLogon may add entries.
                        if (ObjParam.IsLockSleepStamp && _objWTService.Sessions.Count > 0)
                        {
                            foreach (int intKey in new Hashtable(_objWTService.Sessions).Keys)
                            {
                                OnSessionLogon(intKey, EventName.PowerModeResume, true);
                            }
                        }
                        break;

                    case PowerModes.StatusChange:/* 電源ステータス変更時 */
                        // 何もしない
                        break;
                }
            }
        }

        /// <summary>
        /// WndProcオーバーライド
        /// </summary>
        /// <param name="m"></param>
        protected override void WndProc(ref Message m)
        {
            // すでにログオン中と判定している場合ログオフ待ちを入れる
            if (ObjParam.IsLoggedOn)
            {
                ObjParam.IsNeedLogoff = true;
            }

            // WTS_SESSION_CHANGE
            if (m.Msg == Win32Api.WM_WTSSESSION_CHANGE)
            {
                // WParam carries the WTS change code and LParam the session ID, which every
                // handler receives as an int.
                switch (m.WParam.ToInt32())
                {
                    // Logon is clocked directly on the message thread, which waits on the locks
                    // until the server call returns.
                    case Win32Api.WTS_SESSION_LOGON://5
                        OnSessionLogon(m.LParam.ToInt32(), EventName.SessionLogon, true);
                        break;
                    case Win32Api.WTS_SESSION_LOGOFF://6
                        if (ObjParam.IsIgnoreTsApiLogoff)
                        {
                            // TSAPI（電話連動）でのログオフ無視指定の場合はスルー
                            OnSessionOther(m.LParam.ToInt32(), EventName.SessionLogoffIgnoreFlg);
                        }
                        else
                        {
                            // ログオフ指定の場合
                            if (ObjParam.IsNeedLogoff)
                            {
                                // The logoff is clocked on a background thread through
                                // RunLogoffThread, so the window procedure returns without waiting
                                // for the server.
                                RunLogoffThread(Win32Api.GET_EVENT_NAME.WTS_SESSION_LOGOFF);
                            }
                        }
                        break;
                    // Console connect here, and the remote connect, remote disconnect and
                    // remote-control codes below, are only logged.
                    case Win32Api.WTS_CONSOLE_CONNECT://1
                        OnSessionOther(m.LParam.ToInt32(), EventName.ConsoleConnect);
                        break;                
                    case Win32Api.WTS_CONSOLE_DISCONNECT://2
                        if (ObjParam.IsIgnoreTsApiLogoff && ObjParam.IsNeedLogoff)
                        {
                            // TSAPI（電話連動）でのログオフ無視指定の場合でのログオフ待ち状態はログアウト処理
                            RunLogoffThread(Win32Api.GET_EVENT_NAME.WTS_CONSOLE_DISCONNECT);
                        }
                        else
                        {
                            OnSessionOther(m.LParam.ToInt32(), EventName.ConsoleDisconnect);
                        }
                        break;
                    case Win32Api.WTS_REMOTE_CONNECT://3
                        OnSessionOther(m.LParam.ToInt32(), EventName.RemoteConnect);
                        break;
                    case Win32Api.WTS_REMOTE_DISCONNECT://4
                        OnSessionOther(m.LParam.ToInt32(), EventName.RemoteDisconnect);
                        break;
                    case Win32Api.WTS_SESSION_LOCK://7
                        // Lock and unlock are clocked as logoff and logon only with
                        // IsLockSleepStamp; otherwise they are only logged through OnSessionOther.
                        if (ObjParam.IsLockSleepStamp)
                        {
                            OnSessionLogoff(m.LParam.ToInt32(), EventName.SessionLock, true);
                        }
                        else
                        {
                            OnSessionOther(m.LParam.ToInt32(), EventName.SessionLock);
                        }
                        break;
                    case Win32Api.WTS_SESSION_UNLOCK://8
                        if (ObjParam.IsLockSleepStamp)
                        {
                            OnSessionLogon(m.LParam.ToInt32(), EventName.SessionUnlock, true);
                        }
                        else
                        {
                            OnSessionOther(m.LParam.ToInt32(), EventName.SessionUnlock);
                        }
                        break;
                    case Win32Api.WTS_SESSION_REMOTE_CONTROL://9
                        OnSessionOther(m.LParam.ToInt32(), EventName.SessionRemoteControl);
                        break;
                    default://その他
                        // Unknown codes are logged with the numeric code itself as the status
                        // text.
                        OnSessionOther(m.LParam.ToInt32(), m.WParam.ToInt32().ToString());
                        break;

                }
            }
            // WM_QUERYENDSESSION
            else if (m.Msg == Win32Api.WM_QUERYENDSESSION)
            {
                string strSessionStatus;

                // WindowsはWM_ENDSESSIONに先立ってWM_QUERYENDSESSIONを送る
                // SHUTDOWN かつ ForceShutdown（lParam == 0）
                if (m.LParam.ToInt32() == 0)
                {
                    strSessionStatus = EventName.QueryEndSessionShutdown
                                     + "(" + m.WParam.ToInt32() + ")";
                    if (ObjParam.IsNeedLogoff)
                    {
                        // With hijack on the clock-off runs on a background thread; without it
                        // DoWmQueryEndSessionShutdownThread is called directly, so the clock-off
                        // completes before the message reaches base.WndProc.
                        if (ObjParam.IsHaltHijack)
                        {
                            RunLogoffThread(Win32Api.GET_EVENT_NAME.WM_QUERYENDSESSION_SHUTDOWN);
                        }
                        else
                        {
                            DoWmQueryEndSessionShutdownThread();
                        }
                    }
                    else
                    {
                        // IsVerbose chooses ObjLog.Debug over the file-only Debug write for the
                        // nobody-logged-on note; session ID 0 appears only in the logged text.
                        if (ObjParam.IsVerbose)
                        {
                            OnSessionOther(0, strSessionStatus + "：NOBODY_LOGGED_ON");
                        }
                        else
                        {
                            OnSessionOtherLog(0, strSessionStatus + "：NOBODY_LOGGED_ON");
                        }
                    }
                }
                else
                {
                    strSessionStatus = EventName.QueryEndSessionLogoff
                                     + "(" + m.WParam.ToInt32() + ")";
                    if (ObjParam.IsNeedLogoff)
                    {
                        if (ObjParam.IsHaltHijack)
                        {
                            RunLogoffThread(Win32Api.GET_EVENT_NAME.WM_QUERYENDSESSION_LOGOFF);
                        }
                        else
                        {
                            DoWmQueryEndSessionLogOffThread();
                        }
                    }
                    else
                    {
                        if (ObjParam.IsVerbose)
                        {
                            OnSessionOther(0, strSessionStatus + "：NOBODY_LOGGED_ON");
                        }
                        else
                        {
                            OnSessionOtherLog(0, strSessionStatus + "：NOBODY_LOGGED_ON");
                        }
                    }
                }
            }
            // WM_ENDSESSION
            else if (m.Msg == Win32Api.WM_ENDSESSION)
            {
                // Both branches log the W and L values with session ID 0, since L is 0 in the
                // first; no clock call is made for WM_ENDSESSION.
                if (m.WParam.ToInt32() == 0
                 && m.LParam.ToInt32() == 0)
                {
                    if (ObjParam.IsVerbose)
                    {
                        OnSessionOther(m.LParam.ToInt32(), "WM_ENDSESSION(W="
                                                         + m.WParam.ToInt32() + "/L="
                                                         + m.LParam.ToInt32() + ")");
                    }
                    else
                    {
                        OnSessionOtherLog(m.LParam.ToInt32(), "WM_ENDSESSION(W="
                                                             + m.WParam.ToInt32() + "/L="
                                                             + m.LParam.ToInt32() + ")");
                    }
                }
                else
                {
                    if (ObjParam.IsVerbose)
                    {
                        OnSessionOther(0, "WM_ENDSESSION(W="
                                        + m.WParam.ToInt32() + "/L="
                                        + m.LParam.ToInt32() + ")");
                    }
                    else
                    {
                        OnSessionOtherLog(0, "WM_ENDSESSION(W="
                                            + m.WParam.ToInt32() + "/L="
                                            + m.LParam.ToInt32() + ")");
                    }
                }
            }

            // 元来のメッセージ処理作動
            base.WndProc(ref m);
        }

        /// <summary>
        /// ネットワーク接続状態に変化が起きたら問い合わせる
        /// </summary>
        /// <param name="sender"></param>
        private void NetworkInformation_NetworkStatusChanged(object sender)
        {
            // Milliseconds from the queue interval, e.g. 5 minutes gives 300000; with an interval
            // of 0 the start-up window below is empty and every change is checked.
            int wait = ObjParam.QueueCheckWaitMinutes * 60 * 1000;
            // OSは起動してからミリ秒のカウンターを持っており Environment.TickCount で取得できる。
            // 打刻サービスの開始直後は、おそらくOSが起動して間もなく実行され、
            // OSが立ち上がった後の初期段階はいろいろな処理が同時に開始され、
            // 不安定な状態なので、起動直後の数分間は起動中とみなして問い合わせ処理をスルーさせる。
            // 開始から〇分以内と考えるより、
            // TickCount < QueueCheckWaitMinutes の場合、
            // 初期化中とみなしスルーと考える。
            if (Environment.TickCount > 0
             && Environment.TickCount <= wait
            )
            {
                // With wait 300000 and a TickCount of 120000 this logs 300 and 120 seconds and
                // skips the check; TickCount turns negative after about 24.9 days of uptime, and
                // the > 0 test keeps such values from counting as start-up.
                ObjParam.ObjLog.Debug(
                    string.Format("起動時間が {0}秒以内（{1}秒） のため、ネットワーク接続ステータスチェックなし"
                    , wait / 1000
                    , Environment.TickCount / 1000)
                );
                return;
            }


            // Only when GetNetworkConnectivity reports a connection is the queue resent, on the
            // thread that raised the event; its message is logged in both branches, with null
            // logged as empty on success.
            if (NetworkUtil.GetNetworkConnectivity(out string strMsg))
            {
                ObjParam.ObjLog.Debug(strMsg??"");
                ExecAsyncClockOn();
            }
            else
            {
                ObjParam.ObjLog.Debug( strMsg + "打刻情報は送信または再送されません。");
            }
        }

    }
}
