namespace TelneNor.Constants
{
    /// <summary>
    /// オプション設定ファイルの要素名（レジストリーの値の名前を兼ねる）
    /// </summary>
    public static class OptionConfig
    {
        public const string GarletroTimeSetting = "GarletroTimeSetting";
        public const string Cid = "cid";

        public const string WebConnect = "WebConnect";
        public const string Timeout = "timeout";
        public const string Delay = "delay";
        public const string Retry = "retry";
        public const string Wait = "wait";
        public const string LoggedOn = "loggedOn";
        public const string QueueCheckWait = "queueCheckWait";
        public const string LockSleepStamp = "lockSleepStamp";

        public const string LogWrite = "LogWrite";
        public const string Log = "log";
        public const string History = "history";
        public const string Clean = "clean";

        public const string EventlogWrite = "EventlogWrite";
        public const string Eventlog = "eventlog";
        public const string LogLevel = "logLevel";

        public const string Network = "Network";
        public const string Proxy = "proxy";
        public const string ProxyAddress = "proxyAddress";

        public const string Notify = "Notify";
        public const string NotifyLevel = "notifyLevel";
        public const string NotifyPopup = "notifyPopup";
        public const string NotifyMail = "notifyMail";
        public const string NotifyMailAddress = "notifyMailAddress";
        public const string SmtpServer = "smtpServer";
        public const string SmtpPort = "smtpPort";
        public const string SmtpSsltls = "smtpSsltls";
        public const string SmtpAuth = "smtpAuth";
        public const string SmtpUser = "smtpUser";
        public const string SmtpPass = "smtpPass";

        /// <summary>打刻テストの未処理キュー（LogOrNotify.UnprocessedQueuePrefix + "99"）</summary>
        public const string Queue99 = LogOrNotify.UnprocessedQueuePrefix + "99";
    }
}
