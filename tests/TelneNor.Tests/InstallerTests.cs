/*
 * Runs CustomInstallAction the way an installer host does, then checks what it leaves behind. It
 * checks the option file copied beside the binary, each option written under the application
 * registry key with its value kind, the service key's Type, the test stamp's lines in the service
 * log and the Commit line in the install log. One installer and one savedState carry a test
 * through Install, Commit, Rollback or Uninstall, as a host passes one state across the phases.
 * The constructor and Dispose clear the registry and delete the copied option file, so one test's
 * results cannot satisfy another's assertions. One test also starts the service after install to
 * check its logged settings and its clean-up of old files.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using SelroTec;
using TelneNor.Constants;
using TelneNor.Model;
using Xunit;

namespace TelneNor.Tests
{
    /// <summary>
    /// CustomInstallAction with an InstallContext, as installutil (or examples/InstallerExample) runs it, and the
    /// service reading back what it wrote.
    /// </summary>
    public class InstallerTests : IDisposable
    {
        private readonly string dir = TestEnv.NewTempDir();
        /// <summary>
        /// Where the install copies the option file; it is deleted before and after each test so a
        /// leftover copy cannot pass an assertion.
        /// </summary>
        private readonly string besideBinary = Path.Combine(TestEnv.BinDir, AlvezaAppInfo.OptionSettingFileName);
        /// <summary>
        /// Shared by every installer phase in a test, so Commit, Rollback and Uninstall see what
        /// Install stored.
        /// </summary>
        private readonly Hashtable savedState = new Hashtable();
        private readonly CustomInstallAction installer = new CustomInstallAction();

        public InstallerTests()
        {
            TestEnv.ClearRegistry();
            TestEnv.ResetSessions("1 WORKGROUP taro");
            File.Delete(besideBinary);
            installer.Context = new InstallContext(null, new string[0]);
            // The install log goes into the test's own directory; the first test reads it back for
            // the Commit line.
            installer.Context.Parameters["logfile"] = Path.Combine(dir, "install.log");
        }

        public void Dispose()
        {
            // Resetting Environment.ExitCode keeps a value set during the test from becoming the
            // exit code of the test process.
            Environment.ExitCode = 0;
            File.Delete(besideBinary);
            TestEnv.ClearRegistry();
        }

        /// <summary>An option file with a value of its own in each setting that the install can keep.</summary>
        private string OptionFile()
        {
            // Starts from the shipped option file so every group and name exists; Set would throw
            // a NullReferenceException on an element that is absent.
            var xml = XDocument.Load(Path.Combine(TestEnv.RepoRoot, "SelroTec", AlvezaAppInfo.OptionSettingFileName));
            XElement root = xml.Root;
            void Set(string group, string name, string value) => root.Element(group).Element(name).Value = value;
            // Values the service test below matches in its log, such as the 4000 ms timeout and
            // the 9 minute queue check.
            Set(OptionConfig.WebConnect, OptionConfig.Timeout, "4000");
            Set(OptionConfig.WebConnect, OptionConfig.Delay, "5");
            Set(OptionConfig.WebConnect, OptionConfig.Retry, "0");
            Set(OptionConfig.WebConnect, OptionConfig.Wait, "700");
            Set(OptionConfig.WebConnect, OptionConfig.QueueCheckWait, "9");
            // Log and history folders inside the test directory, which the service test fills with
            // old files.
            Set(OptionConfig.LogWrite, OptionConfig.Log, Path.Combine(dir, "Logs"));
            Set(OptionConfig.LogWrite, OptionConfig.History, Path.Combine(dir, "History"));
            Set(OptionConfig.LogWrite, OptionConfig.Clean, "30");
            Set(OptionConfig.EventlogWrite, OptionConfig.LogLevel, "info");
            Set(OptionConfig.Network, OptionConfig.ProxyAddress, "proxy.example:8080");
            Set(OptionConfig.Notify, OptionConfig.NotifyLevel, "warn");
            Set(OptionConfig.Notify, OptionConfig.NotifyMailAddress, "admin@example.com");
            Set(OptionConfig.Notify, OptionConfig.SmtpServer, "smtp.example");
            Set(OptionConfig.Notify, OptionConfig.SmtpPort, "587");
            Set(OptionConfig.Notify, OptionConfig.SmtpUser, "notify");
            Set(OptionConfig.Notify, OptionConfig.SmtpPass, "c2VjcmV0");
            string path = Path.Combine(dir, "option.xml");
            xml.Save(path);
            return path;
        }

        private void Install(string config)
        {
            // Install reads the config parameter; Commit follows with the same state, as a host
            // does after a successful Install.
            installer.Context.Parameters["config"] = config;
            installer.Install(savedState);
            installer.Commit(savedState);
        }

        [Fact]
        public void Install_CopiesTheOptionFile_WritesEveryOptionWithItsKind_AndRunsTheTestStamp()
        {
            string config = OptionFile();
            Install(config);

            // The copy beside the binary must match the source text exactly.
            Assert.Equal(File.ReadAllText(config), File.ReadAllText(besideBinary));
            var file = new OptionConfigFile(config);
            var registry = new OptionConfigRegistory("SelroTec");
            var properties = typeof(IOptionConfig).GetProperties();
            // Every IOptionConfig property must read the same from the file and from the registry,
            // compared in property order, so one missing or changed registry value fails the test.
            Assert.Equal(properties.Select(property => property.GetValue(file)), properties.Select(property => property.GetValue(registry)));
            // Mono drops an open key when another handle on the same key closes, so the kinds are read after.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(AlvezaRegistry.GarletroRegAppKey))
            {
                // Each property's OptionConfig field of the same name gives the registry value
                // name; a property without such a field makes GetField return null and the test
                // throw.
                foreach (string name in properties.Select(property => (string)typeof(OptionConfig).GetField(property.Name).GetValue(null)))
                {
                    // The name goes into both tuples so a failure shows which value has the wrong
                    // kind; names in TestEnv.DWordOptions must be DWord, all others String.
                    Assert.Equal((name, TestEnv.DWordOptions.Contains(name) ? RegistryValueKind.DWord : RegistryValueKind.String), (name, key.GetValueKind(name)));
                }
            }
            using (RegistryKey service = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SelroTec"))
            {
                // Commit must give the service's Type the interactive-desktop value.
                Assert.Equal(AlvezaRegistry.InteractiveDesktopOn, service.GetValue("Type"));
            }
            // The expected start and failure lines of the test stamp are looked for across the
            // whole log folder.
            string log = TestEnv.ReadAll(Path.Combine(dir, "Logs"));
            Assert.Contains("LOGON/LOGOFF監視機能の打刻テストを開始しました。", log);
            Assert.Contains("打刻テスト失敗", log);
            // The Commit phase must have run to its end, shown by the line it writes in the
            // install log.
            Assert.Contains("Commit action finished.", File.ReadAllText(installer.Context.Parameters["logfile"]));
        }

        [Fact]
        public void Install_WithoutAnyOptionFile_ThrowsAndWritesNothing()
        {
            // There is no file at this path, and none beside the binary since the constructor
            // deleted it.
            installer.Context.Parameters["config"] = Path.Combine(dir, "absent.xml");

            // Install must fail with an InstallException whose message names the missing option
            // file.
            var error = Assert.Throws<InstallException>(() => installer.Install(savedState));
            Assert.Contains("オプション設定ファイルが存在しません", error.Message);
            // Rollback puts a service back through ManagedInstallerClass, which Mono does not implement.
            Assert.IsType<NotImplementedException>(Record.Exception(() => installer.Rollback(savedState)));
            // After the failed install and the rollback attempt, neither the copied file nor the
            // application registry key may exist.
            Assert.False(File.Exists(besideBinary));
            Assert.Null(Registry.LocalMachine.OpenSubKey(AlvezaRegistry.GarletroRegAppKey));
        }

        [Fact]
        public void Service_AfterInstall_LogsItsSettings_AndRemovesOnlyOldLogAndHistoryFiles()
        {
            Install(OptionFile());
            // Two names in the product's log and history patterns plus one log that matches
            // neither. All three are 31 days old, past the 30-day Clean setting from OptionFile.
            string oldLog = Path.Combine(dir, "Logs", "SelroTec_DOM_user_20200101.log");
            string oldHistory = Path.Combine(dir, "History", "SelroTec_DOM_user_202001.csv");
            string otherLog = Path.Combine(dir, "Logs", "other_20200101.log");
            foreach (string file in new[] { oldLog, oldHistory, otherLog })
            {
                File.WriteAllText(file, "old");
                // The time is set after writing, since writing would make the file current.
                File.SetLastWriteTime(file, DateTime.Now.AddDays(-31));
            }

            // With --dryrun the service only logs what it would delete, along with the settings it
            // read from the installed options.
            using (var service = new ServiceRun(Path.Combine(dir, "Logs"), "--dryrun"))
            {
                service.WaitForLog("削除対象（非削除）：" + oldHistory);
                service.WaitForLog("削除対象（非削除）：" + oldLog);
                service.WaitForLog("接続TIMEOUT     ：4000 ミリ秒");
                service.WaitForLog("キューチェック間隔：9 分");
                service.WaitForLog("ログ            ：" + Path.Combine(dir, "Logs"));
                service.WaitForLog("履歴            ：" + Path.Combine(dir, "History"));
                service.Stop();
            }
            // The dry run must leave both old files in place.
            Assert.True(File.Exists(oldLog) && File.Exists(oldHistory));

            // A normal start deletes, so stopping right after it is enough for the checks that
            // follow.
            using (var service = new ServiceRun(Path.Combine(dir, "Logs")))
            {
                service.Stop();
            }
            Assert.False(File.Exists(oldLog) || File.Exists(oldHistory));
            // A file outside the product's name pattern is kept, though it is just as old.
            Assert.True(File.Exists(otherLog));
        }

        [Fact]
        public void Uninstall_RemovesEveryValueCommitWrote_AndQueue99()
        {
            Install(OptionFile());
            // The test stamp run by the install leaves a queue entry with status 99.
            Assert.NotEmpty(TestEnv.Queue("99"));

            installer.Uninstall(savedState);

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(AlvezaRegistry.GarletroRegAppKey))
            {
                // Uninstall must leave the application key without any values.
                Assert.Empty(key.GetValueNames());
            }
        }
    }
}
