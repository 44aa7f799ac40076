/*
 * Runs the background side of the session-monitoring service. StartBgMainThread launches
 * DoBgMainLoop on a background thread, which logs environment details, optionally waits DelayTime
 * milliseconds, then starts a second thread that creates ClsMsgHandler and runs a Windows Forms
 * message loop for it. Once that handler exists, its Handle is registered with
 * WTSRegisterSessionNotification so session-change messages reach it. The loop then polls
 * IsDoTerminate every 500 ms. When the flag is set, Terminate waits up to StopWait seconds for
 * IsBusy to clear, unregisters, shuts the handler down, clears IsRunning and calls
 * Application.Exit.
 */
using TelneNor.Constants;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace TelneNor.Lib
{
    public class ClsBgMain
    {
        // :: Share Variables ::
        private readonly ClsParam objParam;

        // ::Varriables ::
        private AutoResetEvent objMsgSignal;
        /// <summary>
        /// Volatile because one thread writes it through IsDoTerminate and the background loop
        /// reads it every 500 ms.
        /// </summary>
        private volatile bool isDoTerminate = false; // SERVICE_STOP用フラグ
        /// <summary>
        /// True from the start of DoBgMainLoop until Terminate's final steps, so other code can
        /// poll IsRunning to learn that shutdown has finished.
        /// </summary>
        private volatile bool isRunning = false;     // 処理停止・終了用フラグ

        /// <summary>
        /// Null until DoMessagePump assigns it on the pump thread; registration and Terminate
        /// dereference it, so they depend on StartMsgPumpThread having returned first.
        /// </summary>
        public ClsMsgHandler ObjMsgHandler { get; set; }
        public bool IsDoTerminate { get => isDoTerminate; set => isDoTerminate = value; }
        public bool IsRunning { get => isRunning; set => isRunning = value; }

        public ClsBgMain(ClsParam objParam)
        {
            this.objParam = objParam;
        }

        /// <summary>
        /// Returns at once; the thread is a background thread, so it does not keep the process
        /// alive on its own.
        /// </summary>
        public void StartBgMainThread()
        {
            Thread thread = new Thread(new ThreadStart(DoBgMainLoop))
            {
                IsBackground = true
            };
            //スレッド開始
            thread.Start();
        }

        public void DoBgMainLoop()
        {
            isRunning = true;

            string strMsg = "サービス状態：" + objParam.ServiceState + Environment.NewLine;
            strMsg += "OS\t：" + objParam.OsVersion + " (" + objParam.OsBit + ")" + Environment.NewLine;
            strMsg += "APP\t：" + objParam.AppName + " " + objParam.AppVersion + Environment.NewLine;
            strMsg += ".NET\t：" + RuntimeInformation.FrameworkDescription + Environment.NewLine;
            strMsg += "LOGON/LOGOFF監視機能の起動待ち：" + objParam.DelayTime + " msec" + Environment.NewLine;
            objParam.ObjLog.Info(strMsg);

            // DelayTime is in milliseconds; zero or negative skips the wait, which also keeps
            // negative values away from Thread.Sleep, where most of them throw.
            if (objParam.DelayTime > 0)
            {
                Thread.Sleep(objParam.DelayTime);
            }

            //MsgSignalを再生成
            objMsgSignal = new AutoResetEvent(false);

            //メッセージポンプスレッドを実行
            StartMsgPumpThread();

            //鍵付き=ALLにてイベント取得登録
            if (!Win32Api.WTSRegisterSessionNotification(ObjMsgHandler.Handle, Constants.DwFlags.NOTIFY_FOR_ALL_SESSIONS))
            {
                // strMsg still holds the startup header logged above, so this error entry repeats
                // it before the failure text; the failure is only logged and the loop still runs.
                strMsg += "Wondowsから通知されるイベントを取得する処理の登録に失敗しました。" + Environment.NewLine;
                strMsg += "Windowsの状態が正常ではありません。";
                strMsg += "ERROR：WTSRegisterSessionNotification：" + Marshal.GetLastWin32Error() + Environment.NewLine;
                objParam.ObjLog.Error(strMsg);
            }

            // Termination therefore starts up to about half a second after IsDoTerminate is set.
            while (!isDoTerminate)
            {
                Thread.Sleep(500);
            }
            Terminate();
        }

        /// <summary>
        /// Public, and also called at the end of DoBgMainLoop; it blocks its caller for up to about
        /// StopWait seconds plus one second. Unregistering comes before ObjMsgHandler.Terminate
        /// because it needs the handler's Handle.
        /// </summary>
        public void Terminate()
        {
            string strMsg = "";
            // Counts 200 ms sleeps spent waiting for IsBusy to clear.
            int nWait = 0;

            strMsg += "サービス状態：" + objParam.ServiceState + Environment.NewLine;
            strMsg += "OS   ：" + objParam.OsVersion + " (" + objParam.OsBit + ")" + Environment.NewLine;
            strMsg += "APP\t：" + objParam.AppName + " " + objParam.AppVersion + Environment.NewLine;
            strMsg += ".NET\t：" + RuntimeInformation.FrameworkDescription + Environment.NewLine;

            if (objParam.IsBusy)
            {
                //打刻処理中
                strMsg += "打刻処理中フラグ：" + objParam.IsBusy + Environment.NewLine;
                strMsg += "打刻処理が終了していません。" + Environment.NewLine;
                strMsg += "打刻処理の終了を待ちます：最大=" + objParam.StopWait + "(秒)" + Environment.NewLine;
                objParam.ObjLog.Info(strMsg);

                //処理終了まで待つ
                strMsg = "";
                //最大待ち時間は StopWait（秒） × 1000 / 200
                while (objParam.IsBusy)
                {
                    //最大待ち時間をBusyの状態から計算
                    int nMaxCnt = objParam.StopWait * 5;

                    //打刻処理中フラグとタイムアウトを確認する
                    if (nWait > nMaxCnt || objParam.IsBusy == false)
                    {
                        // Example: StopWait = 10 gives nMaxCnt = 50; the check passes until nWait
                        // reaches 51, after 51 sleeps of 200 ms, so the wait ends after about 10.2
                        // s, or sooner once IsBusy turns false.
                        break;
                    }
                    //まだ打刻処理中
                    nWait++;
                    //200ms待機
                    Thread.Sleep(200);
                }

                // strMsg was emptied before the wait, so this entry begins with the state after
                // waiting.
                strMsg += "サービス状態：" + objParam.ServiceState + Environment.NewLine;

            }
            else
            {
                //打刻処理終了
                strMsg += "打刻処理中フラグはOFFです。" + Environment.NewLine;
            }

            strMsg += "LOGON/LOGOFF監視機能の終了処理を開始します。" + Environment.NewLine;
            // Reached both on timeout and after IsBusy clears; shutdown continues either way.
            objParam.ObjLog.Info(strMsg);

            //Windowsから通知されるイベントを取得する処理を削除
            if (!Win32Api.WTSUnRegisterSessionNotification(ObjMsgHandler.Handle))
            {
                // The text logged just above is still in strMsg and is repeated in this error
                // entry; the failure is logged and shutdown continues.
                strMsg += "Wondowsから通知されるイベントを取得する処理の削除に失敗しました。" + Environment.NewLine;
                strMsg += "Windowsの状態が正常ではありません。" + Environment.NewLine;
                strMsg += "ERROR：WTSUnRegisterSessionNotification：" + Marshal.GetLastWin32Error() + Environment.NewLine;
                objParam.ObjLog.Error(strMsg);
            }

            //投稿用MsgHandler 終了
            ObjMsgHandler.Terminate();

            //終了処理中
            Thread.Sleep(1000);

            //終了フラグ
            isRunning = false;

            //Windows Formsのアプリケーションを終了する                             
            Application.Exit();
        }


        /// <summary>
        /// メッセージポンプスレッドを開始
        /// </summary>
        public void StartMsgPumpThread()
        {
            //スレッドを開始
            Thread thread = new Thread(new ThreadStart(DoMessagePump))
            {
                IsBackground = true
            };
            //スレッド開始
            thread.Start();

            //メイン処理 スレッドをメッセージポンプ作成完了まで待つ
            objMsgSignal.WaitOne();
        }

        /// <summary>
        /// メッセージポンプ処理
        /// </summary>
        private void DoMessagePump()
        {
            //MsgHandlerインスタンス生成
            ObjMsgHandler = new ClsMsgHandler(objParam);
            //生成完了
            objMsgSignal.Set();

            //メッセージループ開始
            Application.Run();
        }
    }
}
