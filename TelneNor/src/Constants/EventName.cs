namespace TelneNor.Constants
{
    /// <summary>
    /// ログに記録するイベント名
    /// </summary>
    public static class EventName
    {
        public const string Start = "START";
        public const string Shutdown = "SHUTDOWN";
        public const string ShutdownThread = "SHUTDOWN_THREAD";
        public const string SessionLogon = "WTS_SESSION_LOGON";
        public const string SessionLogoff = "WTS_SESSION_LOGOFF";
        public const string SessionLogoffIgnoreFlg = "WTS_SESSION_LOGOFF(IGNORE_TSAPI_LOGOFF)";
        public const string ConsoleConnect = "WTS_CONSOLE_CONNECT";
        public const string ConsoleDisconnect = "WTS_CONSOLE_DISCONNECT";
        public const string RemoteConnect = "WTS_REMOTE_CONNECT";
        public const string RemoteDisconnect = "WTS_REMOTE_DISCONNECT";
        public const string SessionLock = "WTS_SESSION_LOCK";
        public const string SessionUnlock = "WTS_SESSION_UNLOCK";
        public const string SessionRemoteControl = "WTS_SESSION_REMOTE_CONTROL";
        public const string QueryEndSessionLogoff = "WM_QUERYENDSESSION_LOGOFF";
        public const string QueryEndSessionShutdown = "WM_QUERYENDSESSION_SHUTDOWN";
        public const string SessionEndingLogoff = "SESSION_ENDING_LOGOFF";
        public const string SessionEndingShutdownHijackOn = "SESSION_ENDING_SHUTDOWN(HALT_HIJACK_ON)";
        public const string SessionEndingShutdownHijackOnNobodyLoggedOn = "SESSION_ENDING_SHUTDOWN(HALT_HIJACK_ON:NOBODY_LOGGED_ON)";
        public const string SessionEndingShutdownHijackOff = "SESSION_ENDING_SHUTDOWN(HALT_HIJACK_OFF)";
        public const string SessionEndingOther = "SESSION_ENDING_OTHER";
        public const string PowerModeChange = "POWER_MODE_CHANGE";
        public const string PowerModeSuspend = "POWER_MODE_SUSPEND";
        public const string PowerModeResume = "POWER_MODE_RESUME";
    }
}
