/*
 * Routes each log call by level to the console, a timestamped log file and the Windows event log,
 * and by a separate notify level to a popup and an email; it also writes a plain history file.
 * Debug, Info, Warn and Error test the configured log and notify codes against their own level,
 * then fan out to Echo, WriteFile and WriteEventLog, and then to ShowPopup and SendMail. Popups
 * and mails are first saved as pending files in the notify folder and deleted only after being
 * shown or sent, so ResendingNotify can retry whatever a failed attempt left behind. File,
 * history, popup and mail failures are caught and reported through the other channels; a failing
 * file or history write also switches that channel off. The constructor creates the default output
 * folders, opens the event log source and records the active console session ID.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;

using TelneNor.Constants;
using TelneNor.Utils;
using TelneNor.Forms;

namespace TelneNor.Lib
{
    /// <summary>
    /// Log出力クラス
    /// </summary>
    public class ClsLog
    {
        #region メンバー

        /// <summary>
        /// ログレベル文字列
        /// </summary>
        private String logLevelName = "debug";

        /// <summary>
        /// ログレベル数値
        /// </summary>
        private Int32 logLevelCode = (int)AppEnum.LogLevel.Debug;

        /// <summary>
        /// 通知レベル文字列
        /// </summary>
        private String notifyLevelName = "error";

        /// <summary>
        /// 通知レベル数値
        /// </summary>
        private Int32 notifyLevelCode = (int)AppEnum.LogLevel.Error;

        #endregion

        #region プロパティ

        /// <summary>
        /// 実行モード
        /// </summary>
        public AppEnum.ExecuteMode ExecuteMode { get; set; }

        /// <summary>
        /// ClsParam
        /// </summary>
        public ClsParam ObjParam { get; set; }

        /// <summary>
        /// Cid設定値
        /// </summary>
        public String Cid { get; set; }

        /// <summary>
        /// EventLog用のEventLogオブジェクト
        /// </summary>
        public EventLog ObjEventLog { get; set; }

        /// <summary>
        /// 有効にする場合はTrue、無効にする場合はFalse
        /// イベントログに出力してよいかどうか
        /// </summary>
        public Boolean IsEvntlog { get; set; } = true;

        /// <summary>
        /// 有効にする場合はTrue、無効にする場合はFalse
        /// 標準出力に出力してよいかどうか
        /// </summary>
        public Boolean IsStdOut { get; set; }

        /// <summary>
        /// 有効にする場合はTrue、無効にする場合はFalse
        /// Echo使用時、標準エラー出力に出力するかどうか
        /// </summary>
        public Boolean IsStdErrAsEcho { get; set; }

        /// <summary>
        /// 有効にする場合はTrue、無効にする場合はFalse
        /// logLevelの設定に関わらず、標準エラー出力に出力するかどうか
        /// </summary>
        public Boolean IsForceStdErr { get; set; }

        /// <summary>
        /// 有効にする場合はTrue、無効にする場合はFalse
        /// 通知ポップアップ機能を使用するかどうか
        /// </summary>
        public Boolean IsNotifyPopup { get; set; }

        /// <summary>
        /// 有効にする場合はTrue、無効にする場合はFalse
        /// ファイルに出力してよいかどうか
        /// </summary>
        public Boolean IsLogWrite { get; set; } = true;

        /// <summary>
        /// ログ出力先フォルダ
        /// </summary>
        public String LogWriteFolder { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            AlvezaAppInfo.ProductName,
            "Logs"
            );

        /// <summary>
        /// ログ出力先ファイル名
        /// </summary>
        public String LogWriteFile { get; set; } = AlvezaAppInfo.ProductName + "_" + Environment.MachineName + "_" + Environment.UserName + "_" + DateUtil.GetFormatedDate("yyyyMMddHHmmss") + ".log";

        /// <summary>
        /// ログ出力先ファイルフルパス
        /// </summary>
        public String LogWriteFullName { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            AlvezaAppInfo.ProductName,
            "Logs",
            AlvezaAppInfo.ProductName + "_" + Environment.MachineName + "_" + Environment.UserName + "_" + DateUtil.GetFormatedDate("yyyyMMddHHmmss") + ".log"
            );

        /// <summary>
        /// 有効にする場合はTrue、無効にする場合はFalse
        /// 履歴ファイルに出力するかどうか
        /// </summary>
        public Boolean IsHistoryWrite { get; set; } = true;

        /// <summary>
        /// 履歴出力先フォルダ
        /// </summary>
        public String HistoryWriteFolder { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            AlvezaAppInfo.ProductName,
            "History"
            );

        /// <summary>
        /// 履歴出力先ファイル名
        /// </summary>
        public String HistoryWriteFile { get; set; } = AlvezaAppInfo.ProductName + "_" + Environment.MachineName + "_" + Environment.UserName + "_" + DateUtil.GetFormatedDate("yyyyMMddHHmmss") + ".csv";

        /// <summary>
        /// 履歴出力先ファイルフルパス
        /// </summary>
        public String HistoryWriteFullName { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            AlvezaAppInfo.ProductName,
            "History",
            AlvezaAppInfo.ProductName + "_" + Environment.MachineName + "_" + Environment.UserName + "_" + DateUtil.GetFormatedDate("yyyyMMddHHmmss") + ".csv"
            );

        /// <summary>
        /// ログレベル設定値
        /// </summary>
        public Int32 LogLevelCode
        {
            get { return logLevelCode; }
            set
            {
                // The raw value is stored first and then checked; any code that is not one of the
                // five known levels is replaced by Debug, so after every set the code and name
                // fields describe the same level.
                logLevelCode = value;
                switch (logLevelCode)
                {
                    case (int)AppEnum.LogLevel.None: logLevelName = "none"; break;
                    case (int)AppEnum.LogLevel.Debug: logLevelName = "debug"; break;
                    case (int)AppEnum.LogLevel.Info: logLevelName = "info"; break;
                    case (int)AppEnum.LogLevel.Warn: logLevelName = "warn"; break;
                    case (int)AppEnum.LogLevel.Error: logLevelName = "error"; break;
                    default:
                        logLevelCode = (int)AppEnum.LogLevel.Debug;
                        logLevelName = "debug"; break;
                }
            }
        }

        /// <summary>
        /// ログレベル設定値
        /// </summary>
        public String LogLevelName
        {
            get { return logLevelName; }
            set
            {
                // A null name becomes an empty string so the switch falls to its default, which
                // resets both fields to Debug; any unknown name does the same, e.g. setting
                // "verbose" leaves the code at Debug and the name "debug".
                if (value == null)
                {
                    logLevelName = "";
                }
                else
                {
                    // ToLower makes the match case-insensitive, so "WARN" and "Warn" both select
                    // Warn and the stored name becomes "warn".
                    logLevelName = value.ToLower();
                }
                switch (logLevelName)
                {
                    case "none": logLevelCode = (int)AppEnum.LogLevel.None; break;
                    case "debug": logLevelCode = (int)AppEnum.LogLevel.Debug; break;
                    case "info": logLevelCode = (int)AppEnum.LogLevel.Info; break;
                    case "warn": logLevelCode = (int)AppEnum.LogLevel.Warn; break;
                    case "error": logLevelCode = (int)AppEnum.LogLevel.Error; break;
                    default:
                        logLevelCode = (int)AppEnum.LogLevel.Debug;
                        logLevelName = "debug"; break;
                }
            }
        }

        /// <summary>
        /// 通知レベル設定値
        /// </summary>
        public Int32 NotifyLevelCode
        {
            get { return notifyLevelCode; }
            set
            {
                // Same mapping and Debug fallback as LogLevelCode, but for notifyLevelCode, which
                // gates ShowPopup and SendMail in the level methods rather than console, file and
                // event-log output.
                notifyLevelCode = value;
                switch (notifyLevelCode)
                {
                    case (int)AppEnum.LogLevel.None: notifyLevelName = "none"; break;
                    case (int)AppEnum.LogLevel.Debug: notifyLevelName = "debug"; break;
                    case (int)AppEnum.LogLevel.Info: notifyLevelName = "info"; break;
                    case (int)AppEnum.LogLevel.Warn: notifyLevelName = "warn"; break;
                    case (int)AppEnum.LogLevel.Error: notifyLevelName = "error"; break;
                    default:
                        notifyLevelCode = (int)AppEnum.LogLevel.Debug;
                        notifyLevelName = "debug"; break;
                }
            }
        }

        /// <summary>
        /// 通知レベル設定値
        /// </summary>
        public String NotifyLevelName
        {
            get { return notifyLevelName; }
            set
            {
                if (value == null)
                {
                    notifyLevelName = "";
                }
                else
                {
                    // Null and unknown names fall back to Debug here too, exactly as in
                    // LogLevelName.
                    notifyLevelName = value.ToLower();
                }
                switch (notifyLevelName)
                {
                    case "none": notifyLevelCode = (int)AppEnum.LogLevel.None; break;
                    case "debug": notifyLevelCode = (int)AppEnum.LogLevel.Debug; break;
                    case "info": notifyLevelCode = (int)AppEnum.LogLevel.Info; break;
                    case "warn": notifyLevelCode = (int)AppEnum.LogLevel.Warn; break;
                    case "error": notifyLevelCode = (int)AppEnum.LogLevel.Error; break;
                    default:
                        notifyLevelCode = (int)AppEnum.LogLevel.Debug;
                        notifyLevelName = "debug"; break;
                }
            }
        }

        /// <summary>
        /// メール送信を使用するかどうか
        /// </summary>
        public Boolean IsNotifyMail { get; set; }

        /// <summary>
        /// Recipient address for notification mails, handed to ClsMail as ToAdd both in SendMail
        /// and in ResendingNotify.
        /// </summary>
        public String NotifyMailAddress { get; set; }

        /// <summary>
        /// 通知送信用History出力先フォルダ
        /// </summary>
        public String NotifyHistoryWriteFolder { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            AlvezaAppInfo.ProductName,
            "Notify"
            );

        /// <summary>
        /// 通知送信用History出力先ファイル名
        /// </summary>
        public String NotifyHistoryWriteFile { get; set; } = AlvezaAppInfo.ProductName + "_" + Environment.MachineName + "_" + Environment.UserName + "_" + DateUtil.GetFormatedDate("yyyyMMddHHmmss") + ".log";

        /// <summary>
        /// 通知送信用History出力先ファイルフルパス
        /// </summary>
        public String NotifyHistoryWriteFullName { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            AlvezaAppInfo.ProductName,
            "Notify",
            AlvezaAppInfo.ProductName + "_" + Environment.MachineName + "_" + Environment.UserName + "_" + DateUtil.GetFormatedDate("yyyyMMddHHmmss") + ".log"
            );

        /// <summary>
        /// 対象セッションID
        /// </summary>
        public Int32 SessionID { get; set; }

        /// <summary>
        /// SMTPサーバ名
        /// </summary>
        public String SmtpServer { get; set; }

        /// <summary>
        /// SMTPポート番号
        /// </summary>
        public Int32 SmtpPort { get; set; }

        /// <summary>
        /// SSL/TLS通信するかどうか
        /// </summary>
        public Boolean SmtpSsltls { get; set; }

        /// <summary>
        /// SMTP認証を使用するかどうか
        /// </summary>
        public Boolean SmtpAuth { get; set; }

        /// <summary>
        /// SMTPサーバ認証使用時ユーザ名
        /// </summary>
        public String SmtpUser { get; set; }

        /// <summary>
        /// SMTPサーバ認証使用時パスワード（暗号化）
        /// </summary>
        public String SmtpPass { get; set; }

        #endregion

        #region 基本メソッド

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ClsLog()
        {
            // CreateDirectory also creates missing parents and does nothing when the folder
            // exists. Only the default folder values exist at this point; folders assigned later
            // are not created here, and while WriteFile creates LogWriteFolder itself,
            // WriteHistory and WriteNotifyHistory do not.
            Directory.CreateDirectory(LogWriteFolder);
            Directory.CreateDirectory(HistoryWriteFolder);
            Directory.CreateDirectory(NotifyHistoryWriteFolder);

            // The event log is opened with the default source; call InitEventLog(sourceName)
            // afterwards to switch to another source.
            InitEventLog(AlvezaEventLog.SourceName);

            // Records the session attached to the physical console, for callers that need to
            // address that session.
            SessionID = (Int32)Win32Api.WTSGetActiveConsoleSessionId();
        }

        /// <summary>
        /// EventLog初期化
        /// </summary>
        public void InitEventLog()
        {
            // Re-creates the event log object with the default source name and turns event-log
            // output back on.
            InitEventLog(AlvezaEventLog.SourceName);
        }

        /// <summary>
        /// EventLog初期化
        /// </summary>
        public void InitEventLog(String sourceName)
        {
            // The previous EventLog object is disposed before being replaced, so repeated
            // initialisation does not keep old instances open.
            if (ObjEventLog != null)
            {
                ObjEventLog.Dispose();
            }

            // イベントログ
            ObjEventLog = new EventLog();
            // BeginInit and EndInit bracket the property assignments so Log and Source are applied
            // together.
            ObjEventLog.BeginInit();
            ObjEventLog.EnableRaisingEvents = true;
            ObjEventLog.Log = AlvezaEventLog.LogName;
            ObjEventLog.Source = sourceName;
            ObjEventLog.EndInit();

            // Re-initialising turns event-log output back on even if a caller had set IsEvntlog to
            // false.
            IsEvntlog = true;
        }
        #endregion

        #region ログ出力メソッド

        /// <summary>
        /// ログ出力（debug）
        /// </summary>
        /// <param name="message">メッセージ</param>
        public void Debug(String message)
        {
            // Output happens only when the configured code is above zero and at most this method's
            // level code; every level method applies the same test with its own code, so lowering
            // the configured code widens the set of methods that write.
            if (0 < this.logLevelCode && this.logLevelCode <= (int)AppEnum.LogLevel.Debug)
            {
                // Echo receives the upper-case prefix, e.g. "DEBUG hello", while WriteFile adds
                // its own timestamp and bracketed prefix, so it gets the bare message.
                Echo(GetPrefixMessage((int)AppEnum.LogLevel.Debug) + " " + message);
                WriteFile(message, AppEnum.LogLevel.Debug);
                // Debug entries use the Information type because EventLogEntryType has no debug
                // level.
                WriteEventLog(message, EventLogEntryType.Information);
            }
            // The notify check is independent of the log check: a message can raise a popup and
            // mail even when console, file and event-log output are off for its level, and the
            // reverse.
            if (0 < this.notifyLevelCode && this.notifyLevelCode <= (int)AppEnum.LogLevel.Debug)
            {
                ShowPopup(message, AppEnum.LogLevel.Debug);
                SendMail(message, AppEnum.LogLevel.Debug);
            }

        }

        /// <summary>
        /// ログ出力（info）
        /// </summary>
        /// <param name="message">メッセージ</param>
        public void Info(String message)
        {
            // Same two checks as Debug with the Info level code; Info entries also go to the event
            // log as Information.
            if (0 < this.logLevelCode && this.logLevelCode <= (int)AppEnum.LogLevel.Info)
            {
                Echo(GetPrefixMessage((int)AppEnum.LogLevel.Info) + " " + message);
                WriteFile(message, AppEnum.LogLevel.Info);
                WriteEventLog(message, EventLogEntryType.Information);
            }
            if (0 < this.notifyLevelCode && this.notifyLevelCode <= (int)AppEnum.LogLevel.Info)
            {
                ShowPopup(message, AppEnum.LogLevel.Info);
                SendMail(message, AppEnum.LogLevel.Info);
            }
        }

        /// <summary>
        /// ログ出力（warn）
        /// </summary>
        /// <param name="message">メッセージ</param>
        public void Warn(String message)
        {
            if (0 < this.logLevelCode && this.logLevelCode <= (int)AppEnum.LogLevel.Warn)
            {
                Echo(GetPrefixMessage((int)AppEnum.LogLevel.Warn) + " " + message);
                WriteFile(message, AppEnum.LogLevel.Warn);
                // Warn maps to the Warning entry type.
                WriteEventLog(message, EventLogEntryType.Warning);
            }
            if (0 < this.notifyLevelCode && this.notifyLevelCode <= (int)AppEnum.LogLevel.Warn)
            {
                ShowPopup(message, AppEnum.LogLevel.Warn);
                SendMail(message, AppEnum.LogLevel.Warn);
            }
        }

        /// <summary>
        /// ログ出力（error）
        /// </summary>
        /// <param name="message">メッセージ</param>
        public void Error(String message, Exception ex = null)
        {
            // With an exception, the message grows into a report: the caller's text, a blank line,
            // ex.ToString(), a heading, the outer stack trace, then each exception in the
            // InnerException chain with its message and stack trace, starting with ex itself.
            if (ex != null)
            {
                StringBuilder sb = new StringBuilder();
                Exception e = ex;

                sb.AppendLine(message);
                sb.AppendLine();
                sb.AppendLine(e.ToString());
                sb.AppendLine("エラー詳細:");
                sb.AppendLine(ex.StackTrace);
                // The loop stops when InnerException is null, so an exception with no inner
                // exception adds a single message and trace pair.
                for (; e != null; e = e.InnerException)
                {
                    sb.AppendLine(e.Message);
                    sb.AppendLine(e.StackTrace);
                }

                // The report replaces message, so every channel below, popup and mail included,
                // receives the full text.
                message = sb.ToString();
            }

            // Error is written at every level but "none" (0).
            if (0 < this.logLevelCode && this.logLevelCode <= (int)AppEnum.LogLevel.Error)
            {
                Echo(GetPrefixMessage((int)AppEnum.LogLevel.Error) + " " + message);
                WriteFile(message, AppEnum.LogLevel.Error);
                WriteEventLog(message, EventLogEntryType.Error);
            }
            if (0 < this.notifyLevelCode && this.notifyLevelCode <= (int)AppEnum.LogLevel.Error)
            {
                ShowPopup(message, AppEnum.LogLevel.Error);
                SendMail(message, AppEnum.LogLevel.Error);
            }
        }

        #endregion

        #region 標準出力メソッド

        /// <summary>
        /// コンソールに出力（Console.Out経由）
        /// </summary>
        /// <param name="strMessage">出力する文字列</param>
        public void Echo(String strMessage)
        {
            // Echo writes only when IsStdOut or IsForceStdErr is set; IsStdErrAsEcho on its own
            // changes the stream but does not turn output on.
            if (IsStdOut == false && IsForceStdErr == false)
            {
                return;
            }

            // Either flag sends the text to standard error; only when IsStdOut is set without both
            // of them does it reach standard output.
            if (IsStdErrAsEcho || IsForceStdErr)
            {
                StdErr(strMessage);
            }
            else
            {
                StdOut(strMessage);
            }
        }

        /// <summary>
        /// コンソールに出力（Console.Out経由）
        /// </summary>
        /// <param name="strMessage">出力する文字列</param>
        public void StdOut(String strMessage)
        {
            // StdOut repeats Echo's guard so direct calls obey the same switches, whereas StdErr
            // below writes with no check at all.
            if (IsStdOut == false && IsForceStdErr == false)
            {
                return;
            }

            Console.WriteLine(strMessage);
        }

        /// <summary>
        /// コンソールに出力（Console.Error経由）
        /// </summary>
        /// <param name="strMessage">出力する文字列</param>
        public void StdErr(String strMessage)
        {
            Console.Error.WriteLine(strMessage);
        }

        #endregion

        #region EventLog関連メソッド

        /// <summary>
        /// EventLog出力（Information）
        /// </summary>
        /// <param name="strMessage">出力する文字列</param>
        [Obsolete()]
        public void EventInfo(String strMessage)
        {
            // These older helpers write one entry with no splitting of long text and no exception
            // report; the level methods use WriteEventLog instead.
            if (this.IsEvntlog == true)
            {
                this.ObjEventLog.WriteEntry(strMessage, EventLogEntryType.Information);
            }
        }

        /// <summary>
        /// EventLog出力（Warn）
        /// </summary>
        /// <param name="strMessage">出力する文字列</param>
        [Obsolete()]
        public void EventWarn(String strMessage)
        {
            if (this.IsEvntlog == true)
            {
                this.ObjEventLog.WriteEntry(strMessage, EventLogEntryType.Warning);
            }
        }

        /// <summary>
        /// EventLog出力（Error）
        /// </summary>
        /// <param name="strMessage">出力する文字列</param>
        [Obsolete()]
        public void EventError(String strMessage)
        {
            if (this.IsEvntlog == true)
            {
                this.ObjEventLog.WriteEntry(strMessage, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// EventLog書き込み
        /// </summary>
        /// <param name="message">書き込むメッセージ</param>
        /// <param name="eventLogEntryType">エントリタイプ</param>
        public void WriteEventLog(String message, EventLogEntryType eventLogEntryType, Exception e = null)
        {
            // When event-log output is off the method returns before building anything, so the
            // exception report below is skipped too.
            if (this.IsEvntlog == false)
            {
                return;
            }

            // This report lists the caller's text, ex.ToString(), the outer message under a
            // heading, then each exception in the inner chain with its message and stack trace.
            if (e != null)
            {
                StringBuilder sb = new StringBuilder();
                Exception ex = e;

                sb.AppendLine(message);
                sb.AppendLine();
                sb.AppendLine(ex.ToString());
                sb.AppendLine("エラー内容:");
                sb.AppendLine(e.Message);
                sb.AppendLine();
                sb.AppendLine("エラー発生個所:");
                for (; ex != null; ex = ex.InnerException)
                {
                    sb.AppendLine(ex.Message);
                    sb.AppendLine(ex.StackTrace);
                }

                message = sb.ToString();
            }

            //一回で書き込める文字列長が約32000文字なので、
            //それを超える場合は分割してEventLogに書き込む。
            double limitLen = 1000 * 10;
            // limitLen is a double, so the division is floating point and Ceiling rounds up to the
            // chunk count: 25000 characters gives 2.5 and so 3 chunks, exactly 10000 gives 1, and
            // an empty message gives 0, in which case no entry is written.
            double loopCnt = Math.Ceiling(message.Length / limitLen);
            int startIndex = 0;
            double endIndex = limitLen;
            // Trace for 25000 characters: j=1 writes 0..9999 and moves startIndex to 10000, j=2
            // writes 10000..19999 and moves it to 20000, j=3 is the last pass and writes the
            // remaining 5000 characters.
            for (int j = 1; j <= loopCnt; j++)
            {
                if (j < loopCnt)
                {
                    //一部だけ書き込み
                    ObjEventLog.WriteEntry(message.Substring(startIndex, (int)limitLen), eventLogEntryType);
                    // endIndex holds the start of the chunk after the current one, limitLen ×
                    // (j+1), which becomes startIndex on the next pass.
                    startIndex = (int)endIndex;
                    endIndex = (limitLen * (j + 1));
                }
                else
                {
                    //残り全部を書き込む
                    ObjEventLog.WriteEntry(message.Substring(startIndex), eventLogEntryType);
                }
            }
        }

        #endregion

        #region ファイル出力メソッド

        /// <summary>
        /// 接頭語作成
        /// </summary>
        /// <param name="intLevel">ログレベル</param>
        public String GetPrefixMessage(Int32 intLevel)
        {
            String strPrefix;

            // Any code other than the four levels, None included, yields an empty prefix.
            switch (intLevel)
            {
                case (int)AppEnum.LogLevel.Debug:
                    strPrefix = "debug".ToUpper();
                    break;
                case (int)AppEnum.LogLevel.Info:
                    strPrefix = "info".ToUpper();
                    break;
                case (int)AppEnum.LogLevel.Warn:
                    strPrefix = "warn".ToUpper();
                    break;
                case (int)AppEnum.LogLevel.Error:
                    strPrefix = "error".ToUpper();
                    break;
                default:
                    strPrefix = "";
                    break;
            }

            return strPrefix;
        }

        /// <summary>
        /// ログファイル出力
        /// </summary>
        /// <param name="message">書き込むメッセージ</param>
        /// <param name="logLevel">ログレベル</param>
        public bool WriteFile(String message, AppEnum.LogLevel logLevel, Exception e = null)
        {
            // A disabled logger also returns true; false is returned only when this call's own
            // write throws.
            bool result = true;

            if (IsLogWrite == false)
            {
                return result;
            }

            try
            {
                // This report orders its parts differently from Error's: heading first, then the
                // caller's text, a blank line, ex.ToString(), a second heading and the inner
                // chain.
                if (e != null)
                {
                    StringBuilder sb = new StringBuilder();
                    Exception ex = e;

                    sb.AppendLine("エラー内容:");
                    sb.AppendLine(message);
                    sb.AppendLine();
                    sb.AppendLine(ex.ToString());
                    sb.AppendLine("エラー発生個所:");
                    for (; ex != null; ex = ex.InnerException)
                    {
                        sb.AppendLine(ex.Message);
                        sb.AppendLine(ex.StackTrace);
                    }

                    message = sb.ToString();
                }

                // The folder is re-created on each write if it has gone, but the file opened is
                // LogWriteFullName rather than LogWriteFolder plus LogWriteFile, so changing the
                // folder or file name alone does not move where lines go.
                if (!Directory.Exists(this.LogWriteFolder))
                {
                    Directory.CreateDirectory(this.LogWriteFolder);
                }

                // Append mode creates the file when missing and writes at its end; FileShare.Write
                // lets other writers keep the file open at the same time.
                using (FileStream fs = new FileStream(this.LogWriteFullName, FileMode.Append, FileAccess.Write, FileShare.Write))
                {
                    using (StreamWriter sw = new StreamWriter(fs))
                    {
                        string prefix;

                        // The prefix is derived here from the enum, with the same mapping
                        // GetPrefixMessage uses for codes.
                        switch (logLevel)
                        {
                            case AppEnum.LogLevel.Debug:
                                prefix = "debug".ToUpper();
                                break;
                            case AppEnum.LogLevel.Info:
                                prefix = "info".ToUpper();
                                break;
                            case AppEnum.LogLevel.Warn:
                                prefix = "warn".ToUpper();
                                break;
                            case AppEnum.LogLevel.Error:
                                prefix = "error".ToUpper();
                                break;
                            default:
                                prefix = "";
                                break;
                        }

                        StringBuilder msg = new StringBuilder();
                        // Line layout is the timestamp, a space, then " [LEVEL] " with its own
                        // spaces, then the message, giving a double space before the bracket, e.g.
                        // "yyyy/MM/dd HH:mm:ss  [ERROR] text".
                        msg.Append(DateUtil.GetFormatedDate("yyyy/MM/dd HH:mm:ss") + " ");
                        if (!string.IsNullOrEmpty(prefix))
                        {
                            msg.Append(" [" + prefix + "] ");
                        }
                        // A null message is written as an empty string after the prefix.
                        msg.Append(message ?? "");

                        // Disposing the writer at the end of the using block flushes the line and
                        // closes the file, so no handle stays open between calls.
                        sw.WriteLine(msg.ToString());
                    }
                }
            }
            catch (Exception errException)
            {
                // Any failure, from building the text to opening or writing the file, lands here.
                result = false;

                // File logging is switched off so later calls return at once instead of failing on
                // every message; it stays off until a caller sets IsLogWrite back to true.
                this.IsLogWrite = false;

                // EventLogにも記録
                WriteEventLog(errException.Message, EventLogEntryType.Error, errException);

                // 画面エラー表示
                ShowPopup(errException.Message, AppEnum.LogLevel.Error, errException);

                // メール送信
                SendMail(errException.Message, AppEnum.LogLevel.Error, errException);
            }

            return result;
        }

        /// <summary>
        /// 履歴ファイル出力
        /// </summary>
        /// <param name="message">書き込むメッセージ</param>
        /// <returns></returns>
        public bool WriteHistory(String message)
        {
            // Unlike WriteFile, the history line is written exactly as given, with no timestamp or
            // level prefix, to HistoryWriteFullName.
            bool result = true;

            if (this.IsHistoryWrite == false)
            {
                return result;
            }

            try
            {
                // The folder is not created here, so a missing history folder makes this open
                // throw and switches history output off.
                using (FileStream fs = new FileStream(this.HistoryWriteFullName, FileMode.Append, FileAccess.Write, FileShare.Write))
                {
                    using (StreamWriter sw = new StreamWriter(fs))
                    {
                        sw.WriteLine(message);
                    }
                }
            }
            catch (Exception errException)
            {
                result = false;
                // A failure disables history output for the rest of this logger's life unless a
                // caller re-enables it, then is reported through the log file, event log, popup
                // and mail.
                this.IsHistoryWrite = false;

                WriteFile(errException.Message, AppEnum.LogLevel.Error, errException);
                // EventLogにも記録
                WriteEventLog(errException.Message, EventLogEntryType.Error, errException);

                // 画面エラー表示
                ShowPopup(errException.Message, AppEnum.LogLevel.Error, errException);

                // メール送信
                SendMail(errException.Message, AppEnum.LogLevel.Error, errException);
            }

            return result;
        }

        #endregion

        #region 通知送信メソッド

        /// <summary>
        /// 通知送信用ログファイル読み込み
        /// </summary>
        /// <param name="filePath"></param>
        public string ReadNotifyHistory(string filePath)
        {
            // Read-write access and sharing let the file be read while another writer still has it
            // open; FileMode.Open throws when the file does not exist.
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                using (StreamReader sr = new StreamReader(fs))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// 通知送信用ログファイル出力
        /// </summary>
        /// <param name="message">書き込むメッセージ</param>
        /// <returns></returns>
        public FileInfo WriteNotifyHistory(String message, string fileName)
        {
            // Each pending notification goes to its own file in NotifyHistoryWriteFolder; callers
            // build the name from a millisecond timestamp, so two notifications within the same
            // millisecond land in one file, appended one after the other.
            string filePath = Path.Combine(this.NotifyHistoryWriteFolder, fileName);
            using (FileStream fs = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            {
                using (StreamWriter sw = new StreamWriter(fs))
                {
                    sw.WriteLine(message);
                }
            }
            // The returned FileInfo gives callers the full path to pass to the popup process and
            // to delete when done.
            return new FileInfo(filePath);
        }

        /// <summary>
        /// 通知送信用ログファイル削除
        /// </summary>
        /// <param name="filePath"></param>
        public void DeleteNotifyHistory(string filePath)
        {
            FileInfo fi = new FileInfo(filePath);
            // A read-only file cannot be deleted, so the attribute is cleared first; the Exists
            // check skips attributes for a missing file, on which Delete does nothing.
            if (fi.Exists && (fi.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                fi.Attributes = FileAttributes.Normal;
            }
            fi.Delete();
        }

        /// <summary>
        /// ダイアログ表示
        /// </summary>
        /// <param name="message">表示メッセージ</param>
        public void ShowPopup(String message, AppEnum.LogLevel logLevel, Exception e = null)
        {
            // Returns before any pending file is written when popups are off, so nothing is queued
            // for ResendingNotify either.
            if (this.IsNotifyPopup == false)
            {
                return;
            }

            try
            {
                // With an exception the dialog text opens with a fixed notice asking the user to
                // pass the shown message to the administrator, then the caller's text,
                // ex.ToString() and the inner chain.
                if (e != null)
                {
                    StringBuilder sb = new StringBuilder();
                    Exception ex = e;

                    sb.AppendLine("エラーが発生しました。システム管理者に連絡し、表示されているメッセージをお伝えください。");
                    sb.AppendLine();
                    sb.AppendLine(message);
                    sb.AppendLine(ex.ToString());
                    sb.AppendLine();
                    sb.AppendLine("エラー詳細:");

                    for (; ex != null; ex = ex.InnerException)
                    {
                        sb.AppendLine(ex.Message);
                        sb.AppendLine(ex.StackTrace);
                    }

                    message = sb.ToString();
                }

                // The popup text is saved as a pending file before anything is shown; if showing
                // fails, the file stays in the notify folder and ResendingNotify later finds it by
                // the same name template with a wildcard.
                FileInfo fileInfo = WriteNotifyHistory(message, string.Format(LogOrNotify.UnprocessedNotifyPopupFileName, DateUtil.GetFormatedDate("yyyyMMddHHmmssfff")));

                if (!string.IsNullOrEmpty(fileInfo.FullName))
                {
                    // In Gui mode the popup is shown by starting the entry assembly again with
                    // arguments that point at the pending file; otherwise a modal FrmPopup is
                    // shown in this process and blocks until closed.
                    if (this.ExecuteMode == AppEnum.ExecuteMode.Gui)
                    {
                        ClsCreateProcess.StartProcess(
                            $"{Assembly.GetEntryAssembly().Location} {string.Format(LogOrNotify.PopupArgsValue, fileInfo.FullName)}",
                            out string standardOutputString
                        );
                    }
                    else
                    {
                        FrmPopup frmPopup = new FrmPopup();
                        frmPopup.Message = message;
                        frmPopup.ShowDialog();
                    }

                    // The pending file is deleted only once the popup step has returned without
                    // throwing.
                    DeleteNotifyHistory(fileInfo.FullName);
                }
            }
            catch (Exception errException)
            {
                // ファイルにも記録
                WriteFile(errException.Message, AppEnum.LogLevel.Error, errException);
                WriteEventLog(errException.Message, EventLogEntryType.Error, errException);
                // A popup that reports an error (e set) was raised by error handling that mails
                // on its own, so mailing here again would bounce between popup and mail.
                if (e == null)
                {
                    SendMail(errException.Message, AppEnum.LogLevel.Error, errException);
                }
            }
        }

        /// <summary>
        /// メール送信
        /// </summary>
        /// <param name="message"></param>
        public void SendMail(String message, AppEnum.LogLevel logLevel, Exception e = null)
        {
            // Returns before composing or queuing anything when mail is off.
            if (this.IsNotifyMail == false)
            {
                return;
            }



            try
            {
                StringBuilder sbMsg = new StringBuilder();
                sbMsg.AppendLine("");
                sbMsg.AppendLine("通知元:");
                sbMsg.AppendLine("発生日時\t：" + DateUtil.GetFormatedDate("yyyy/MM/dd HH:mm:ss"));
                // ObjParam is read here, so it has to be assigned before mail notifications are
                // enabled; otherwise the exception is caught below and reported instead of a mail.
                sbMsg.AppendLine("端末名\t\t：" + ObjParam.Tid);
                sbMsg.AppendLine("ユーザ\t\t：" + ObjParam.Idm);

                // The sender block is appended to the message here, so the pending file written
                // below holds it once.
                message += sbMsg.ToString();

                // In the exception report the caller's text already carries the sender block, so
                // the block sits between the first heading and the blank line.
                if (e != null)
                {
                    StringBuilder sb = new StringBuilder();
                    Exception ex = e;

                    sb.AppendLine("エラー内容:");
                    sb.AppendLine(message);
                    sb.AppendLine();
                    sb.AppendLine("エラー発生個所:");
                    sb.AppendLine(ex.ToString());

                    for (; ex != null; ex = ex.InnerException)
                    {
                        sb.AppendLine(ex.Message);
                        sb.AppendLine(ex.StackTrace);
                    }

                    message = sb.ToString();
                }

                // The full mail body is saved as a pending file first; if sending throws, the
                // catch below runs, the file remains, and ResendingNotify can send it later.
                FileInfo fileInfo = WriteNotifyHistory(message, string.Format(LogOrNotify.UnprocessedNotifyMailFileName, DateUtil.GetFormatedDate("yyyyMMddHHmmssfff")));

                if (!string.IsNullOrEmpty(fileInfo.FullName))
                {
                    // The SMTP settings are copied from this logger at send time, so property
                    // changes take effect on the next notification; ClsMail.Send rethrows any
                    // connect, authentication or send failure into the catch below.
                    new ClsMail
                    {
                        Cid = this.Cid,
                        Host = this.SmtpServer,
                        Port = this.SmtpPort,
                        FromAdd = "notify@timeclock.example",
                        ToAdd = this.NotifyMailAddress,
                        Subject = "[GarletroTime]ログオン／ログオフ打刻機能\u3000通知メール",
                        Body = message,
                        UseSsltls = this.SmtpSsltls,
                        UseSmtpAuth = this.SmtpAuth,
                        SmtpUser = this.SmtpUser,
                        SmtpPass = this.SmtpPass,
                    }.Send();
                    // Deletion is reached only after Send returned, so a file still in the folder
                    // means its mail was not sent.
                    DeleteNotifyHistory(fileInfo.FullName);

                }
            }
            catch (Exception errException)
            {
                // ファイルにも記録
                WriteFile(errException.Message, AppEnum.LogLevel.Error, errException);
                WriteEventLog(errException.Message, EventLogEntryType.Error, errException);
                // A failed mail is reported through the log file, the event log and a popup that
                // carries the exception report.
                ShowPopup(errException.Message, AppEnum.LogLevel.Error, errException);
            }
        }

        /// <summary>
        /// 送信失敗した通知を再度送信する
        /// </summary>
        public void ResendingNotify()
        {
            // ポップアップ
            try
            {
                // Popups and mails are retried in separate try blocks, so a failure among pending
                // popups does not stop pending mails from being retried.
                if (this.IsNotifyPopup == true)
                {
                    // The popup file-name template formatted with "*" becomes a search pattern
                    // matching every pending popup file, whatever timestamp it was saved with.
                    Array.ForEach<string>(Directory.GetFiles(this.NotifyHistoryWriteFolder, string.Format(LogOrNotify.UnprocessedNotifyPopupFileName, "*")), (fileName) =>
                    {
                        // Same Gui and non-Gui split as ShowPopup; in the non-Gui branch the saved
                        // text, which already includes any exception report, is read back and
                        // shown.
                        if (this.ExecuteMode == AppEnum.ExecuteMode.Gui)
                        {
                            ClsCreateProcess.StartProcess(
                                $"{Assembly.GetEntryAssembly().Location} {string.Format(LogOrNotify.PopupArgsValue, fileName)}",
                                out string standardOutputString
                            );
                        }
                        else
                        {
                            string message = System.IO.File.ReadAllText(fileName);
                            FrmPopup frmPopup = new FrmPopup();
                            frmPopup.Message = message;
                            frmPopup.ShowDialog();
                        }

                        // Array.ForEach stops at the first exception, so files after a failing one
                        // stay pending for the next call.
                        DeleteNotifyHistory(fileName);
                    });
                }
            }
            catch (Exception errException)
            {
                // ファイルにも記録
                WriteFile(errException.Message, AppEnum.LogLevel.Error, errException);
                WriteEventLog(errException.Message, EventLogEntryType.Error, errException);
                SendMail(errException.Message, AppEnum.LogLevel.Error, errException);
            }


            // メール
            try
            {
                // Pending mails are retried only when mail is enabled at the time of the call;
                // otherwise their files stay untouched.
                if (this.IsNotifyMail == true)
                {
                    Array.ForEach<string>(Directory.GetFiles(this.NotifyHistoryWriteFolder, string.Format(LogOrNotify.UnprocessedNotifyMailFileName, "*")), (fileName) =>
                    {
                        // The saved text is sent unchanged; it already holds the sender block and
                        // any exception report added when it was first queued, so the reported
                        // time is the original one.
                        string notifyMessage = System.IO.File.ReadAllText(fileName);
                        new ClsMail
                        {
                            Cid = this.Cid,
                            Host = this.SmtpServer,
                            Port = this.SmtpPort,
                            FromAdd = "notify@timeclock.example",
                            ToAdd = this.NotifyMailAddress,
                            Subject = "[GarletroTime]ログオン／ログオフ打刻機能\u3000通知メール",
                            Body = notifyMessage,
                            UseSsltls = this.SmtpSsltls,
                            UseSmtpAuth = this.SmtpAuth,
                            SmtpUser = this.SmtpUser,
                            SmtpPass = this.SmtpPass,
                        }.Send();
                        // Each file is deleted right after its own send succeeds, so mails already
                        // sent in this run are not resent if a later file fails.
                        DeleteNotifyHistory(fileName);
                    });
                }
            }
            catch (Exception errException)
            {
                // ファイルにも記録
                WriteFile(errException.Message, AppEnum.LogLevel.Error, errException);
                WriteEventLog(errException.Message, EventLogEntryType.Error, errException);
                // ダイアログ
                ShowPopup(errException.Message, AppEnum.LogLevel.Error, errException);
            }
        }

        /// <summary>
        /// 他セッションでのメッセージ送信
        /// </summary>
        /// <param name="title"></param>
        /// <param name="message"></param>
        /// <param name="sessionId"></param>
        /// <returns></returns>
        public static int TerminalToMessageSend(string title, string message, int sessionId)
        {
            // MB_OK、10秒で閉じる。応答は待たない
            Win32Api.WTSSendMessage(IntPtr.Zero, sessionId, title, title.Length, message, message.Length, 0, 10, out int response, false);
            // Because the call does not wait, the returned value is not a button the user pressed
            // but the code WTSSendMessage reports for a send it did not wait on.
            return response;
        }
        #endregion
    }
}
