/*
 * Starts SelroTec.exe under mono-service for each test and drives it with session events sent
 * through wtsevent, with a Python timeclock server on port 3011 recording every stamp it receives.
 * Each test first writes its options to the registry and resets the session table, and only then
 * launches the service. It then checks the service's log files and the tab-separated record file
 * in a fresh temporary folder. The constructor starts the server before any service runs, and
 * Dispose stops it and clears the registry so the next test begins without leftover keys.
 */
using System;
using System.IO;
using System.Linq;
using TelneNor.Constants;
using Xunit;

namespace TelneNor.Tests
{
    /// <summary>
    /// SelroTec.exe run by mono-service on the win32 stand-in: Service builds ClsBgMain, which builds ClsMsgHandler;
    /// session events are posted to its window by the stand-in's sender, and stamps reach the timeclock server stand-in.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own folder for logs,
        /// history and the record file.
        /// </summary>
        private readonly string dir = TestEnv.NewTempDir();
        private readonly string record;
        private readonly LocalServer server;

        public ServiceTests()
        {
            record = Path.Combine(dir, "stamps.log");
            // The server is already listening when a test starts its service; the stop test shuts
            // it down first to make every try fail.
            server = LocalServer.Timeclock(record);
        }

        public void Dispose()
        {
            server.Dispose();
            TestEnv.ClearRegistry();
        }

        /// <summary>
        /// The order matters: the options and the session table must be in place before
        /// mono-service starts the process. The change callback edits the default dictionary before
        /// it is written.
        /// </summary>
        private ServiceRun Start(Action<System.Collections.Generic.Dictionary<string, string>> change = null, string args = "", params string[] sessions)
        {
            var options = TestEnv.Options(dir);
            change?.Invoke(options);
            TestEnv.WriteOptions(options);
            TestEnv.ResetSessions(sessions);
            return new ServiceRun(Path.Combine(dir, "Logs"), args);
        }

        /// <summary>
        /// Before the server has written anything the file does not exist, so polling sees an empty
        /// array instead of an exception.
        /// </summary>
        private string[] Stamps => File.Exists(record) ? File.ReadAllLines(record) : new string[0];

        /// <summary>
        /// Field 2 of a record line is the stamp code, so a line such as POST, time, 01, C000001,
        /// machine, user gives "01".
        /// </summary>
        private string[] StampCodes => Stamps.Select(line => line.Split('\t')[2]).ToArray();

        private void WaitForStamps(int count, ServiceRun service)
        {
            // The count is a minimum, and the failure message carries the codes seen so far and
            // the whole service log.
            Assert.True(TestEnv.WaitUntil(() => Stamps.Length >= count), "stamps: " + string.Join(" ", StampCodes) + Environment.NewLine + service.Log);
        }

        [Fact]
        public void Start_LogsTheBannerAndClocksInTheUserOnTheConsole()
        {
            // Session 1 exists before the start and LoggedOn is true in the default options, so
            // the console user is clocked in (01) without any event.
            using (ServiceRun service = Start(null, "", "1 WORKGROUP taro"))
            {
                WaitForStamps(1, service);
                Assert.Contains("LOGON/LOGOFF監視機能を開始しました。", service.Log);
                Assert.Contains(@"LOGON[1]：WORKGROUP\taro", service.Log);
                Assert.EndsWith("\t01\tC000001\t" + Environment.MachineName + "\t" + @"WORKGROUP\taro", Stamps.Single());
                service.Stop();
            }
        }

        [Fact]
        public void LogonAndLogoff_ClockInAndOut_IntoTheHistoryFile()
        {
            // No session exists at the start, so the only clock-in comes from the logon event for
            // session 2.
            using (ServiceRun service = Start(null, "--dmn WORKGROUP --usr taro"))
            {
                TestEnv.WtsEvent("logon 2 WORKGROUP hanako");
                WaitForStamps(1, service);
                TestEnv.WtsEvent("logoff 2");
                WaitForStamps(2, service);
                Assert.Equal(new[] { "01", "02" }, StampCodes);
                Assert.Contains("状態=WTS_SESSION_LOGOFF LOGOFF[2]", service.Log);
                string history = TestEnv.ReadAll(Path.Combine(dir, "History"));
                Assert.Contains("勤務開始(01),C000001", history);
                Assert.Contains("勤務終了(02),C000001", history);
                service.Stop();
            }
        }

        [Fact]
        public void LockAndUnlock_StampOnlyWhenLockSleepStampIsOn()
        {
            // With LoggedOn off, session 1 is not clocked in at the start, so the lock gives the
            // first stamp (02) and the unlock the second (01).
            using (ServiceRun service = Start(options => options[OptionConfig.LoggedOn] = "false", "", "1 WORKGROUP taro"))
            {
                TestEnv.WtsEvent("lock 1");
                WaitForStamps(1, service);
                TestEnv.WtsEvent("unlock 1");
                WaitForStamps(2, service);
                Assert.Equal(new[] { "02", "01" }, StampCodes);
                service.Stop();
            }

            // The second run writes to the same record file, so emptying it lets Assert.Empty at
            // the end see only that run's stamps.
            File.Delete(record);
            using (ServiceRun service = Start(options => { options[OptionConfig.LoggedOn] = "false"; options[OptionConfig.LockSleepStamp] = "false"; }, "", "1 WORKGROUP taro"))
            {
                TestEnv.WtsEvent("lock 1");
                TestEnv.WtsEvent("unlock 1");
                // The first run has logged one unlock into the same folder: wait for this run's.
                service.WaitForLog("状態=WTS_SESSION_UNLOCK", 2);
                Assert.Contains("[DEBUG] イベント検知：SessionID=1 状態=WTS_SESSION_LOCK", service.Log);
                service.Stop();
                // This is checked after Stop, so a stamp still in flight would have reached the
                // record by now.
                Assert.Empty(Stamps);
            }
        }

        [Fact]
        public void QueryEndSession_ClocksOutTheLoggedOnSession_AndAFurtherEndOnlyLogs()
        {
            using (ServiceRun service = Start(null, "", "1 WORKGROUP taro"))
            {
                WaitForStamps(1, service);
                TestEnv.WtsEvent("query-end-session");
                WaitForStamps(2, service);
                Assert.Contains("状態=WM_QUERYENDSESSION_SHUTDOWN LOGOFF[1]", service.Log);

                // IsNeedLogoff is cleared by the clock-out: the next logoff has nothing to stamp.
                TestEnv.WtsEvent("query-end-session logoff");
                service.WaitForLog("WM_QUERYENDSESSION_LOGOFF(0)：NOBODY_LOGGED_ON");
                Assert.Equal(new[] { "01", "02" }, StampCodes);
                service.Stop();
            }
        }

        [Fact]
        public void EndOfASessionTheServiceNeverSaw_LogsTheErrorAndSendsNoStamp()
        {
            // No sessions and default options: nobody is logged on when the service starts.
            using (ServiceRun service = Start())
            {
                service.WaitForLog("LOGON[-]：現在ログオン中のユーザはいません。");
                TestEnv.WtsEvent("logoff 9");
                TestEnv.WtsEvent("lock 9");
                // One wait covers both events; session 9 was never added, so neither has a session
                // to stamp.
                service.WaitForLog("ログオンセッション管理にこのセッションIDが登録されていません。(9)");
                service.Stop();
                Assert.Empty(Stamps);
            }
        }

        [Fact]
        public void IgnoreTsApiLogoff_LogsTheLogoff_AndClocksOutOnConsoleDisconnect()
        {
            // With --ignore_tsapi_logoff the logoff event is only logged, and clocking out waits
            // for the console disconnect.
            using (ServiceRun service = Start(null, "--ignore_tsapi_logoff", "1 WORKGROUP taro"))
            {
                WaitForStamps(1, service);
                TestEnv.WtsEvent("logoff 1");
                service.WaitForLog("状態=" + EventName.SessionLogoffIgnoreFlg);
                Assert.Single(Stamps);
                TestEnv.WtsEvent("console-disconnect 1");
                WaitForStamps(2, service);
                Assert.Contains("状態=" + EventName.ConsoleDisconnect + " LOGOFF[1]", service.Log);
                service.Stop();
            }
        }

        [Fact]
        public void Stop_WaitsForTheStampInProgress_UnregistersAndEnds()
        {
            // With the server down and Retry 3, every stamp makes four tries, (1/4) to (4/4), 2000
            // ms apart. Stop is sent during the first wait.
            server.Stop();
            using (ServiceRun service = Start(options => { options[OptionConfig.Retry] = "3"; options[OptionConfig.Wait] = "2000"; }))
            {
                TestEnv.WtsEvent("logon 2 WORKGROUP hanako");
                service.WaitForLog("打刻サーバーへの接続に失敗しました。(1/4)");
                service.Stop();

                string log = service.Log;
                Assert.Contains("[Service.StopService()] サービス停止待ち", log);
                // The fourth failed try must come before the shutdown message, which shows that
                // stopping waited for the stamp in progress to finish.
                Assert.True(log.IndexOf("(4/4)") < log.IndexOf("LOGON/LOGOFF監視機能の終了処理を開始します。"), log);
                Assert.Contains("サービスが停止しました。", log);
                // The window file under WIN32_STUB_STATE is gone once the service has unregistered
                // its window.
                Assert.False(TestEnv.IsWindowRegistered);
            }
        }
    }
}
