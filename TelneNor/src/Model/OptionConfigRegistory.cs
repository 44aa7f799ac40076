using Microsoft.Win32;
using TelneNor.Constants;
using TelneNor.Lib;

namespace TelneNor.Model
{
    /// <summary>
    /// レジストリーのオプション設定（インストーラーの Commit が書き込んだ値）
    /// </summary>
    public class OptionConfigRegistory : IOptionConfig
    {
        /// <summary>
        /// The key is fixed, so every instance reads the same values whatever the constructor is
        /// given.
        /// </summary>
        private readonly ClsReg clsReg = new ClsReg(AlvezaRegistry.GarletroRegAppKey);

        /// <param name="appName">読み込むアプリケーション名（設定は製品の共通キーにある）</param>
        public OptionConfigRegistory(string appName)
        {
        }

        /// <summary>
        /// Nothing is cached, so each property read goes to the registry again. The kind must match
        /// how the value was written: ClsReg sets ErrMsg when a DWord value is read as String.
        /// </summary>
        private string Get(string name, RegistryValueKind kind = RegistryValueKind.String)
        {
            return clsReg.GetRegistory(false, AlvezaRegistry.GarletroRegAppKey, name, kind);
        }

        public string Cid => Get(OptionConfig.Cid);
        /// <summary>
        /// DWord values read back as decimal text (a stored 42 reads as "42"), so they compare
        /// equal to the option file's text. This DWord list must match what Commit writes.
        /// </summary>
        public string Timeout => Get(OptionConfig.Timeout, RegistryValueKind.DWord);
        public string Delay => Get(OptionConfig.Delay, RegistryValueKind.DWord);
        public string Retry => Get(OptionConfig.Retry, RegistryValueKind.DWord);
        public string Wait => Get(OptionConfig.Wait, RegistryValueKind.DWord);
        public string LoggedOn => Get(OptionConfig.LoggedOn);
        public string QueueCheckWait => Get(OptionConfig.QueueCheckWait, RegistryValueKind.DWord);
        public string LockSleepStamp => Get(OptionConfig.LockSleepStamp);
        public string Log => Get(OptionConfig.Log);
        public string History => Get(OptionConfig.History);
        public string Clean => Get(OptionConfig.Clean, RegistryValueKind.DWord);
        public string Eventlog => Get(OptionConfig.Eventlog);
        public string LogLevel => Get(OptionConfig.LogLevel);
        public string Proxy => Get(OptionConfig.Proxy);
        public string ProxyAddress => Get(OptionConfig.ProxyAddress);
        public string NotifyLevel => Get(OptionConfig.NotifyLevel);
        public string NotifyPopup => Get(OptionConfig.NotifyPopup);
        public string NotifyMail => Get(OptionConfig.NotifyMail);
        public string NotifyMailAddress => Get(OptionConfig.NotifyMailAddress);
        public string SmtpServer => Get(OptionConfig.SmtpServer);
        public string SmtpPort => Get(OptionConfig.SmtpPort, RegistryValueKind.DWord);
        public string SmtpSsltls => Get(OptionConfig.SmtpSsltls);
        public string SmtpAuth => Get(OptionConfig.SmtpAuth);
        public string SmtpUser => Get(OptionConfig.SmtpUser);
        public string SmtpPass => Get(OptionConfig.SmtpPass);
    }
}
