/*
 * Runs NetworkUtil.TestStamping in-process, as the --test mode of the program does, and also runs
 * the service under mono-service to check the queue of unsent stamps. The constructor writes the
 * default options and a single session for WORKGROUP\taro, whose name then appears in every stamp.
 * Results are read from Environment.ExitCode, the log folder, the server's record file and the
 * queue values in the registry. Environment.ExitCode belongs to the whole test process, so Dispose
 * resets it along with the registry.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Threading;
using TelneNor.Constants;
using TelneNor.Lib;
using TelneNor.Utils;
using Xunit;

namespace TelneNor.Tests
{
    /// <summary>
    /// Stamps through ClsSrvrConn to the timeclock server stand-in: the --test mode (NetworkUtil.TestStamping, as
    /// Program.Main calls it), retries, and the queue of unsent stamps in the running service.
    /// </summary>
    public class StampingTests : IDisposable
    {
        /// <summary>
        /// "-y --snm localhost" points the stamping at the server that LocalServer.Timeclock starts
        /// on port 3011.
        /// </summary>
        private static readonly string[] TestArgs = { "--test", "-y", "--snm", "localhost" };

        private readonly string dir = TestEnv.NewTempDir();
        private readonly string record;

        public StampingTests()
        {
            record = Path.Combine(dir, "stamps.log");
            TestEnv.ResetSessions("1 WORKGROUP taro");
            TestEnv.WriteOptions(TestEnv.Options(dir));
        }

        public void Dispose()
        {
            // A failing test would otherwise leave its exit code for every later test and for the
            // test run itself.
            Environment.ExitCode = 0;
            TestEnv.ClearRegistry();
        }

        private string Log => TestEnv.ReadAll(Path.Combine(dir, "Logs"));

        [Fact]
        public void TestMode_SendsTheTestStampAndExitsOK()
        {
            using (LocalServer.Timeclock(record))
            {
                NetworkUtil.TestStamping(TestArgs);
            }

            Assert.Equal(ExitCode.OK, Environment.ExitCode);
            Assert.Contains("LOGON/LOGOFF監視機能の打刻テストを開始しました。", Log);
            Assert.Contains("打刻テスト成功", Log);
            // A test stamp carries code 99, followed by a 14-digit time, the contract code, the
            // machine and the session's user.
            Assert.Matches(@"^POST\t\d{14}\t99\tC000001\t\S+\tWORKGROUP\\taro$", File.ReadAllText(record).Trim());
            Assert.Empty(TestEnv.Queue("99"));
        }

        [Fact]
        public void TestMode_WithTheServerDown_FailsAndKeepsTheStampUnderQueue99()
        {
            // No server is started, and the default Retry of 0 means exactly one try, hence the
            // "(1/1)" in the log.
            NetworkUtil.TestStamping(TestArgs);

            Assert.Equal(ExitCode.Error, Environment.ExitCode);
            Assert.Contains("打刻サーバーへの接続に失敗しました。(1/1)", Log);
            Assert.Contains("打刻テスト失敗", Log);
            // A queued entry has four comma-separated fields: a leading 1, the time, the code and
            // the user.
            Assert.Matches(@"^1,\d{14},99,WORKGROUP\\taro$", Assert.Single(TestEnv.Queue("99")));
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(AlvezaRegistry.GarletroRegAppKey))
            {
                Assert.Contains(OptionConfig.Queue99, key.GetValueNames());
            }
        }

        [Fact]
        public void TestMode_WithoutAContractCode_FailsBeforeStamping()
        {
            var options = TestEnv.Options(dir);
            // The options are rewritten without the contract code, because WriteOptions clears the
            // registry before writing.
            options.Remove(OptionConfig.Cid);
            TestEnv.WriteOptions(options);

            using (LocalServer.Timeclock(record))
            {
                NetworkUtil.TestStamping(TestArgs);
            }

            Assert.NotEqual(ExitCode.OK, Environment.ExitCode);
            Assert.Contains("契約主コードを指定してください", Log);
            // The record file is created only when the server receives a stamp, so its absence
            // shows nothing was sent.
            Assert.False(File.Exists(record));
        }

        [Fact]
        public void Retry_AStampGoesThroughWhenTheServerComesUpBeforeTheNextTry()
        {
            var options = TestEnv.Options(dir);
            // Retry 2 gives three tries spaced 3000 ms apart. The server comes up after about 1000
            // ms, so the first try fails and the second succeeds, which is why no "(2/3)" is
            // logged.
            options[OptionConfig.Retry] = "2";
            options[OptionConfig.Wait] = "3000";
            TestEnv.WriteOptions(options);

            using (LocalServer server = LocalServer.Timeclock(record, start: false))
            {
                var starter = new Thread(() => { Thread.Sleep(1000); server.Start(); });
                starter.Start();
                // --get sends the stamp as a GET request, which the record shows as its first
                // field.
                NetworkUtil.TestStamping(new[] { "--test", "-y", "--snm", "localhost", "--get" });
                // The join keeps the starter thread from outliving the using block, which would
                // dispose the server.
                starter.Join();
            }

            Assert.Equal(ExitCode.OK, Environment.ExitCode);
            Assert.Contains("打刻サーバーへの接続に失敗しました。(1/3)", Log);
            Assert.DoesNotContain("(2/3)", Log);
            Assert.StartsWith("GET\t", File.ReadAllText(record));
        }

        [Fact]
        public void Queue_AClockInMadeWhileTheServerIsDownIsResentWithItsTime_AndAnOldEntryIsDropped()
        {
            var options = TestEnv.Options(dir);
            // A nonzero QueueCheckWait turns the queue check on. LoggedOn off keeps session 1 from
            // being clocked in at the start.
            options[OptionConfig.QueueCheckWait] = "1";
            options[OptionConfig.LoggedOn] = "false";
            TestEnv.WriteOptions(options);
            // The entry is dated ResendingPeriod + 1 days back, one day past the resend limit, so
            // the service drops it instead of sending it.
            string oldTim = DateUtil.GetFormatedDate("yyyyMMddHHmmss", DateTime.Now.AddDays(-(LogOrNotify.ResendingPeriod + 1)));
            string oldEntry = @"1," + oldTim + @",01,WORKGROUP\taro";
            // The old entry is written into the Queue01 value before the service starts, so the
            // service counts one queued entry at startup.
            new ClsReg(AlvezaRegistry.GarletroRegAppKey).SetRegistory(false, "Queue01", new[] { oldEntry }, RegistryValueKind.MultiString);

            using (LocalServer server = LocalServer.Timeclock(record, start: false))
            using (var service = new ServiceRun(Path.Combine(dir, "Logs")))
            {
                service.WaitForLog("未処理キュー数  ：1");
                TestEnv.WtsEvent("logon 2 WORKGROUP hanako");
                service.WaitForLog("打刻に失敗しました。勤務開始(01)");
                // Index 1 is the clock-in that just failed, queued behind the old entry; its
                // second field is the original stamp time.
                string queued = TestEnv.Queue("01")[1];
                string tim = queued.Split(',')[1];

                server.Start();
                // Up to 120 seconds for the queue check to drop the old entry and resend the new
                // one.
                Assert.True(TestEnv.WaitUntil(() => TestEnv.Queue("01").Count == 0, 120), service.Log);

                string stamps = File.ReadAllText(record);
                // The resent stamp keeps the time from the moment of the logon, not the time it
                // was resent.
                Assert.Contains("\t" + tim + "\t01\t", stamps);
                Assert.DoesNotContain(oldTim, stamps);
                Assert.Contains("一定期間(" + LogOrNotify.ResendingPeriod + "日)経過した打刻情報のため再送しませんでした。打刻情報：" + oldEntry, service.Log);
                Assert.Contains("未送信の打刻情報を再送します。打刻情報：" + queued, service.Log);
                service.Stop();
            }
        }
    }
}
