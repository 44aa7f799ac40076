/*
 * Checks one rule per test of the parts the programs are built on. These are ClsReg values by
 * kind, ClsCrypt round trips, ClsRmTimer's choice of old files, ClsLog's log and notify levels and
 * ClsParam queue entries. They also include OptionConfigFile, the impersonation, PAC and trace
 * calls, the logon-script stamp, and GetArgs' checks and derived values. Each test gets its own
 * temp directory; option files are made from the shipped file with the log and history folders
 * pointed into it. NewParam sends ClsParam's log to test.log in that directory so assertions can
 * read it. The registry is cleared before and after each test.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using TelneNor.Constants;
using TelneNor.Lib;
using TelneNor.Model;
using TelneNor.Utils;
using Xunit;

namespace TelneNor.Tests
{
    /// <summary>
    /// The rules the programs rest on: registry, crypt, clean-up, log levels, queue entries, option file, arguments.
    /// </summary>
    public class RulesTests : IDisposable
    {
        /// <summary>
        /// Port of the local HTTP server that serves the example's PAC file.
        /// </summary>
        private const int PacPort = 8000;

        private readonly string dir = TestEnv.NewTempDir();

        public RulesTests()
        {
            TestEnv.ClearRegistry();
            TestEnv.ResetSessions();
        }

        public void Dispose()
        {
            TestEnv.ClearRegistry();
        }

        private ClsParam NewParam(AppEnum.ExecuteMode mode)
        {
            // The log goes to this test's own file, so log assertions see only this test's output.
            ClsParam param = TestEnv.NewParam(mode);
            param.ObjLog.LogWriteFullName = Path.Combine(dir, "test.log");
            return param;
        }

        /// <summary>
        /// change edits the root after the log and history folders are set and before saving; null
        /// keeps the shipped settings.
        /// </summary>
        private string OptionFile(Action<System.Xml.Linq.XElement> change = null)
        {
            var xml = System.Xml.Linq.XDocument.Load(Path.Combine(TestEnv.RepoRoot, "SelroTec", AlvezaAppInfo.OptionSettingFileName));
            xml.Root.Element(OptionConfig.LogWrite).Element(OptionConfig.Log).Value = Path.Combine(dir, "Logs");
            xml.Root.Element(OptionConfig.LogWrite).Element(OptionConfig.History).Value = Path.Combine(dir, "History");
            change?.Invoke(xml.Root);
            string path = Path.Combine(dir, "option.xml");
            xml.Save(path);
            return path;
        }

        [Fact]
        public void ClsReg_RoundTripsEachKindAndReportsFailures()
        {
            var reg = new ClsReg(AlvezaRegistry.GarletroRegAppKey);
            // One value of each kind; the DWord is passed as a decimal string and must read back
            // as the same string.
            reg.SetRegistory(false, "text", "value", RegistryValueKind.String);
            reg.SetRegistory(false, "count", "42", RegistryValueKind.DWord);
            reg.SetRegistory(false, "list", new[] { "a", "b" }, RegistryValueKind.MultiString);

            Assert.Equal("value", reg.GetRegistory(false, AlvezaRegistry.GarletroRegAppKey, "text", RegistryValueKind.String));
            Assert.Equal("42", reg.GetRegistory(false, AlvezaRegistry.GarletroRegAppKey, "count", RegistryValueKind.DWord));
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(AlvezaRegistry.GarletroRegAppKey))
            {
                // The DWord must be stored with the DWord kind, not as text.
                Assert.Equal(RegistryValueKind.DWord, key.GetValueKind("count"));
            }
            Assert.Equal(new[] { "a", "b" }, reg.GetRegistoryList(false, "list", RegistryValueKind.MultiString));
            // ErrMsg stays empty while every call succeeds.
            Assert.Equal("", reg.ErrMsg);

            reg.DeleteRegistory(false, "text");
            // A deleted value and an absent list read back as empty instead of failing, and ErrMsg
            // stays empty.
            Assert.Equal("", reg.GetRegistory(false, AlvezaRegistry.GarletroRegAppKey, "text", RegistryValueKind.String));
            Assert.Empty(reg.GetRegistoryList(false, "absent", RegistryValueKind.MultiString));
            Assert.Equal("", reg.ErrMsg);

            // Writing text as a DWord sets ErrMsg, and so does the read that follows, which asks
            // for the DWord value as a String.
            reg.SetRegistory(false, "count", "not a number", RegistryValueKind.DWord);
            Assert.NotEqual("", reg.ErrMsg);
            reg.GetRegistory(false, AlvezaRegistry.GarletroRegAppKey, "count", RegistryValueKind.String);
            Assert.NotEqual("", reg.ErrMsg);
        }

        [Fact]
        public void ClsCrypt_RoundTripsAndRefusesAnotherKey()
        {
            var crypt = new ClsCrypt();
            // Encrypt and Decrypt report success by their return value and leave their output in
            // Result.
            Assert.True(crypt.Encrypt("keyC000001", "ta1214083000"));
            string cipher = crypt.Result;
            Assert.NotEqual("ta1214083000", cipher);

            Assert.True(crypt.Decrypt("keyC000001", cipher));
            Assert.Equal("ta1214083000", crypt.Result);

            // With another key, Decrypt may fail or give other text, but it must not give back the
            // plain text.
            Assert.False(crypt.Decrypt("keyC000002", cipher) && crypt.Result == "ta1214083000");
            // Text that is not base64 makes Decrypt return false rather than throw.
            Assert.False(crypt.Decrypt("keyC000001", "not base64 !"));
        }

        [Fact]
        public void ClsRmTimer_TakesOnlyOldMatchingFilesAtItsDepth_AndListsThemInADryRun()
        {
            // Four files: old and matching, matching but recent, old but not matching, and old and
            // matching one folder down.
            string old = Path.Combine(dir, "GarletroTime_old.csv");
            string recent = Path.Combine(dir, "GarletroTime_new.csv");
            string other = Path.Combine(dir, "other_old.csv");
            string deeper = Path.Combine(dir, "sub", "GarletroTime_old.csv");
            Directory.CreateDirectory(Path.GetDirectoryName(deeper));
            foreach (string file in new[] { old, recent, other, deeper })
            {
                File.WriteAllText(file, "x");
                // 29 days is inside the 30-day Term and 31 is past it, so only the last-write time
                // separates recent from old.
                File.SetLastWriteTime(file, file == recent ? DateTime.Now.AddDays(-29) : DateTime.Now.AddDays(-31));
            }
            ClsParam param = NewParam(AppEnum.ExecuteMode.Win32Console);
            ClsRmTimer NewTimer(bool isExec)
            {
                // With Min and Max both 1, only files in BasePath itself are taken, as the
                // surviving file in sub shows.
                var timer = new ClsRmTimer { ObjLog = param.ObjLog, BasePath = dir, IsDirBasePath = true, Term = 30, Min = 1, Max = 1, IsExec = isExec };
                timer.IncludeFiles.Add(@"^GarletroTime_.*\.csv$");
                return timer;
            }

            // Execute returns the number of files picked; with IsExec false the file is only
            // logged with the non-deleting label and left in place.
            Assert.Equal(1, NewTimer(false).Execute());
            Assert.True(File.Exists(old));
            Assert.Contains("削除対象（非削除）：" + old, File.ReadAllText(param.ObjLog.LogWriteFullName));

            // The real run deletes the same single file, and the other three survive.
            Assert.Equal(1, NewTimer(true).Execute());
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent) && File.Exists(other) && File.Exists(deeper));
        }

        [Fact]
        public void ClsLog_WritesAtOrAboveTheLogLevel_AndNotifiesAtOrAboveTheNotifyLevel()
        {
            TestEnv.ClearNotify();
            var log = NewParam(AppEnum.ExecuteMode.Win32Console).ObjLog;
            log.IsEvntlog = false;
            log.LogLevelName = "WARN";
            // Setting the level name sets the code, which is 10 for WARN.
            Assert.Equal(10, log.LogLevelCode);
            log.Debug("debug line");
            log.Warn("warn line");
            log.Error("error line");
            // none turns logging off, so even an error is not written.
            log.LogLevelName = "none";
            log.Error("unlogged line");
            string text = File.ReadAllText(log.LogWriteFullName);
            Assert.DoesNotContain("debug line", text);
            Assert.Contains("[WARN] warn line", text);
            Assert.Contains("[ERROR] error line", text);
            Assert.DoesNotContain("unlogged line", text);

            log.LogLevelName = "unknown";
            // An unknown name falls back to code 1.
            Assert.Equal(1, log.LogLevelCode);

            // Mail to a port where nothing listens keeps a pending mail file for each notified message.
            log.IsNotifyMail = true;
            log.SmtpServer = "127.0.0.1";
            log.SmtpPort = 9;
            // With notify level warn, Info is below it and Warn reaches it; after none not even
            // Error notifies, so exactly one pending file holds the warned text.
            log.NotifyLevelName = "warn";
            log.Info("not notified");
            log.Warn("notified");
            log.NotifyLevelName = "none";
            log.Error("never notified");
            string[] pending = Directory.GetFiles(TestEnv.NotifyFolder, string.Format(LogOrNotify.UnprocessedNotifyMailFileName, "*"));
            Assert.Single(pending);
            Assert.Contains("notified", File.ReadAllText(pending[0]));
            // Popup is still off at this point, so no popup file may appear.
            Assert.Empty(Directory.GetFiles(TestEnv.NotifyFolder, string.Format(LogOrNotify.UnprocessedNotifyPopupFileName, "*")));
            TestEnv.ClearNotify();

            // With popup and mail on and no notify folder to write in, each fails once and the error is still logged.
            log.IsNotifyPopup = true;
            log.NotifyLevelName = "error";
            log.NotifyHistoryWriteFolder = Path.Combine(dir, "absent");
            log.Error("unnotifiable line");
            // The failed notifications must not stop the error from reaching the log file.
            Assert.Contains("[ERROR] unnotifiable line", File.ReadAllText(log.LogWriteFullName));
        }

        [Fact]
        public void ClsParam_QueueEntriesRoundTrip_WithAnIdmHoldingCommas()
        {
            ClsParam param = NewParam(AppEnum.ExecuteMode.Win32Console);
            param.Tim = "20261201083000";
            param.Sts = "02";
            // The identity contains a comma to show that everything after the third comma stays
            // one field.
            param.Idm = @"DOM\a,b";

            // SaveQueue stores the entry for status 02 and returns it: a leading 1, then time,
            // status and identity, joined by commas without quoting.
            string entry = param.SaveQueue(true, "02");
            Assert.Equal(@"1,20261201083000,02,DOM\a,b", entry);
            Assert.Equal(new[] { entry }, param.UnprocessedQueues);

            var other = NewParam(AppEnum.ExecuteMode.Win32Console);
            Assert.True(other.SplitQueueCsv(entry, out string[] fields));
            // SplitQueueCsv puts null in place of the leading flag and sets Tim, Sts and Idm on
            // the param it is called on.
            Assert.Equal(new[] { null, "20261201083000", "02", @"DOM\a,b" }, fields);
            Assert.Equal(("20261201083000", "02", @"DOM\a,b"), (other.Tim, other.Sts, other.Idm));
            // An entry with 0 in place of the leading 1 is refused.
            Assert.False(other.SplitQueueCsv(@"0,20261201083000,02,DOM\a", out _));

            // The queued time reads back as the same local time, in a zone away from UTC too.
            string zone = Environment.GetEnvironmentVariable("TZ");
            // A zone nine hours ahead of UTC; ClearCachedData makes TimeZoneInfo read TZ again.
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            TimeZoneInfo.ClearCachedData();
            try
            {
                // Parsing and formatting back must give the same 14 digits, so 20261201083000
                // stays 08:30:00 instead of moving nine hours either way.
                Assert.Equal(other.Tim, DateUtil.GetFormatedDate("yyyyMMddHHmmss", DateUtil.ParseDateTime(other.Tim)));
            }
            finally
            {
                // The previous TZ is put back, removing the variable if it was null, so later
                // tests run in the machine's own zone.
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }

            // DeleteQueue must remove the entry from the param's list and from the stored queue
            // for status 02.
            Assert.True(param.DeleteQueue(entry, "02"));
            Assert.Empty(param.UnprocessedQueues);
            Assert.Empty(TestEnv.Queue("02"));
        }

        [Fact]
        public void OptionConfigFile_ReadsTheShippedFile_AndRefusesMissingOrDoubledSettings()
        {
            var file = new OptionConfigFile(Path.Combine(TestEnv.RepoRoot, "SelroTec", AlvezaAppInfo.OptionSettingFileName));
            // Values of the shipped file, read as strings; its SmtpPort is 0.
            Assert.Equal(("C000001", "10000", "2", "true", "error"), (file.Cid, file.Timeout, file.Retry, file.LoggedOn, file.NotifyLevel));
            Assert.Equal("0", file.SmtpPort);

            // A missing file throws ArgumentException, and a second GarletroTimeSetting element
            // under the root throws InvalidOperationException.
            Assert.Throws<ArgumentException>(() => new OptionConfigFile(Path.Combine(dir, "absent.xml")));
            string doubled = OptionFile(root => root.Add(new System.Xml.Linq.XElement(OptionConfig.GarletroTimeSetting)));
            Assert.Throws<InvalidOperationException>(() => new OptionConfigFile(doubled));
        }

        [Fact]
        public void Library_ImpersonatesALocalAccount_FindsThePacProxy_AndTracesTheRoute()
        {
            // A local account is impersonated with "." as domain and an empty password, and the
            // current identity must be that account until Undo.
            using (var context = TelneNor.Utils.ImpersobationUtil.GetImpersonationContext("nobody", ".", "", AppEnum.ExecuteMode.Windows))
            {
                Assert.Equal("nobody", System.Security.Principal.WindowsIdentity.GetCurrent().Name);
                context.Undo();
            }
            // After Undo, the identity is the process's own user again.
            Assert.Equal(Environment.UserName, System.Security.Principal.WindowsIdentity.GetCurrent().Name);
            // An unknown account throws ArgumentException.
            Assert.Throws<ArgumentException>(() => TelneNor.Utils.ImpersobationUtil.GetImpersonationContext("no-such-user", ".", "", AppEnum.ExecuteMode.Windows));

            // The example's PAC file: the product's own server through a proxy, the rest direct.
            int errCode = -1;
            string pacUrl = "http://localhost:" + PacPort + "/proxy.pac";
            using (LocalServer.Http(Path.Combine(TestEnv.RepoRoot, "examples", "LibraryExample"), PacPort))
            {
                // The product server's URL gets the proxy from the PAC file and another URL gets
                // null for a direct connection, with errCode 0 both times.
                Assert.Equal("proxy.example:8080", TelneNor.Utils.ImpersobationUtil.GetProxyForUrlUsingPac("https://www.timeclock.example/api/stamp", pacUrl, ref errCode));
                Assert.Equal(0, errCode);
                Assert.Null(TelneNor.Utils.ImpersobationUtil.GetProxyForUrlUsingPac("http://localhost:3011/", pacUrl, ref errCode));
                Assert.Equal(0, errCode);
            }
            // Once the HTTP server is disposed the PAC file cannot be downloaded, so the result is
            // null with error 12167.
            Assert.Null(TelneNor.Utils.ImpersobationUtil.GetProxyForUrlUsingPac("http://localhost:3011/", pacUrl, ref errCode));
            Assert.Equal(12167, errCode); // ERROR_WINHTTP_UNABLE_TO_DOWNLOAD_SCRIPT

            // Tracing loopback gives a single successful hop with its own address.
            var hops = TelneNor.Utils.NetworkUtil.Tracert("127.0.0.1", NetworkCheck.MaxHops, NetworkCheck.Timeout).ToList();
            Assert.Equal(System.Net.NetworkInformation.IPStatus.Success, hops.Single().ReplyStatus);
            Assert.Equal("127.0.0.1", hops[0].Address);
            // ToList runs the trace, so the exception for a bad address surfaces inside
            // Assert.Throws.
            Assert.Throws<ArgumentException>(() => TelneNor.Utils.NetworkUtil.Tracert("not an address", 1, 100).ToList());
        }

        [Fact]
        public void Library_LogonScriptStamp_ReachesTheServer_OrIsQueuedUnderTheCurrentUser()
        {
            string record = Path.Combine(dir, "stamps.log");
            // Runs the built LibraryExample in stamp mode with Retry set to 0, so the run without
            // a server makes a single attempt.
            string command = Path.Combine(TestEnv.RepoRoot, "examples", "LibraryExample", "bin", "Release", "net48", "LibraryExample.exe")
                + " stamp --config " + OptionFile(root => root.Element(OptionConfig.WebConnect).Element(OptionConfig.Retry).Value = "0")
                + " --sts start -y --snm localhost";
            // With the local time-clock server up the stamp succeeds, and the server records
            // status 01 in the third tab-separated field.
            using (LocalServer.Timeclock(record))
            {
                Assert.Equal(ExitCode.OK, TestEnv.Run("mono", command).ExitCode);
            }
            Assert.Equal("01", File.ReadAllText(record).Split('\t')[2]);

            // Without the server the run exits with ExitCode.Error, and the stamp is queued for
            // the current user instead of in the queue read without currentUser.
            Assert.Equal(ExitCode.Error, TestEnv.Run("mono", command).ExitCode);
            Assert.Single(TestEnv.Queue("01", currentUser: true));
            Assert.Empty(TestEnv.Queue("01"));
        }

        [Fact]
        public void GetArgs_NeedsAnOptionFileAndAContractCode()
        {
            ClsParam param = NewParam(AppEnum.ExecuteMode.Win32Console);
            // A new param for each case keeps an earlier message from satisfying a later check;
            // with no arguments the error names --config.
            Assert.False(param.GetArgs(new string[0]));
            Assert.Contains("--config", param.ErrMsg);

            param = NewParam(AppEnum.ExecuteMode.Win32Console);
            // Then a config that does not exist, an empty contract code, and ActiveDirectoryScript
            // mode without --sts are each refused with a message of its own.
            Assert.False(param.GetArgs(new[] { "--config", Path.Combine(dir, "absent.xml") }));
            Assert.Contains("存在しません", param.ErrMsg);

            param = NewParam(AppEnum.ExecuteMode.Win32Console);
            Assert.False(param.GetArgs(new[] { "--config", OptionFile(root => root.Element(OptionConfig.Cid).Value = "") }));
            Assert.Contains("契約主コード", param.ErrMsg);

            param = NewParam(AppEnum.ExecuteMode.ActiveDirectoryScript);
            Assert.False(param.GetArgs(new[] { "--config", OptionFile() }));
            Assert.Contains("--sts", param.ErrMsg);
        }

        [Fact]
        public void GetArgs_ServiceKeepsItsStatus_AndAMissingCleanTermCleansNothing()
        {
            var options = TestEnv.Options(dir);
            // Clean is removed from the option file, so the clean term becomes 0 and nothing is
            // cleaned.
            options.Remove(OptionConfig.Clean);
            TestEnv.WriteOptions(options);
            ClsParam param = NewParam(AppEnum.ExecuteMode.Service);
            // In Service mode, ServiceState ON_START leads to status 01.
            param.ServiceState = "ON_START";

            Assert.True(param.GetArgs(new[] { "-y", "--snm", "localhost" }));
            Assert.Equal(("01", 0), (param.Sts, param.CleanTerm));
        }

        [Fact]
        public void GetArgs_TestModeBuildsTheStampFromTheArguments()
        {
            ClsParam param = NewParam(AppEnum.ExecuteMode.Win32Console);
            // --test makes a test stamp with status 99, --get, --http10 and --chrome pick the
            // method, HTTP version and user agent, and --snm localhost points the URL at
            // localhost:3011.
            Assert.True(param.GetArgs(new[] { "--config", OptionFile(), "--test", "-y", "--snm", "localhost", "--usr", "taro", "--get", "--http10", "--chrome" }));

            Assert.Equal("99", param.Sts);
            Assert.Equal("http://localhost:3011" + AlvezaAPI.UrlPath, param.ServerUrlDakoku);
            Assert.Equal(("GET", "1.0", UserAgent.Chrome), (param.HttpMethod, param.HttpVersion, param.UserAgent));
            // The identity ends with the --usr name after a backslash.
            Assert.EndsWith(@"\taro", param.Idm);
            // Contract code, timeout and retry count come from the shipped file, and RetryWait is
            // 3000.
            Assert.Equal(("C000001", 10000, 2, 3000), (param.Cid, param.Timeout, param.RetryNum, param.RetryWait));
            // The license key must decrypt, with key "key" followed by the contract code, to the
            // token made from the user and the stamp time.
            Assert.Equal(param.GetTokenValue("taro", param.Tim), param.Decrypt("keyC000001", param.LicenseKey));
        }
    }
}
