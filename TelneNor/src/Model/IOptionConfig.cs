namespace TelneNor.Model
{
    /// <summary>
    /// オプション設定（設定ファイル・レジストリー共通）
    /// </summary>
    public interface IOptionConfig
    {
        /// <summary>
        /// Every value is text, whatever kind it is stored as, so numbers come back as strings for
        /// the caller to parse. The file and registry implementations must return equal strings for
        /// the same setting.
        /// </summary>
        string Cid { get; }
        string Timeout { get; }
        string Delay { get; }
        string Retry { get; }
        string Wait { get; }
        string LoggedOn { get; }
        string QueueCheckWait { get; }
        string LockSleepStamp { get; }
        string Log { get; }
        string History { get; }
        string Clean { get; }
        string Eventlog { get; }
        string LogLevel { get; }
        string Proxy { get; }
        string ProxyAddress { get; }
        string NotifyLevel { get; }
        string NotifyPopup { get; }
        string NotifyMail { get; }
        string NotifyMailAddress { get; }
        string SmtpServer { get; }
        string SmtpPort { get; }
        string SmtpSsltls { get; }
        string SmtpAuth { get; }
        string SmtpUser { get; }
        string SmtpPass { get; }
    }
}
