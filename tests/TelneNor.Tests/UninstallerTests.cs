/*
 * Runs the uninstaller's setup guide in-process and its executable under Mono as a separate
 * process, then checks the dialog result or exit code against the newest log file. Both tests rely
 * on their run having written the most recently modified log.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GarletroTimeUninstaller.Forms;
using TelneNor.Constants;
using Xunit;

namespace TelneNor.Tests
{
    /// <summary>
    /// GarletroTimeUninstaller: the setup guide and the uninstall it starts (WMI, which Mono does not implement).
    /// </summary>
    public class UninstallerTests
    {
        private static readonly string LogFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), AlvezaAppInfo.ProductName, "Logs");

        /// <summary>
        /// Takes the log file with the latest write time; yields "" when none match, so the
        /// Contains asserts fail rather than hit null.
        /// </summary>
        private static string NewestLog => new DirectoryInfo(LogFolder).GetFiles(AlvezaAppInfo.ProductName + "_*.log")
            .OrderBy(file => file.LastWriteTimeUtc).Select(file => File.ReadAllText(file.FullName)).LastOrDefault() ?? "";

        [Fact]
        public void SetupGuide_OK_RunsTheUninstall_AndClosesAsAbortedWhenItFails()
        {
            var guide = new FrmSetupGuide();
            // ShowDialog blocks, so OK is clicked from the Shown handler.
            guide.Shown += (sender, e) => guide.Controls.OfType<Button>().Single(button => button.Text == "OK").PerformClick();

            Assert.Equal(DialogResult.Abort, guide.ShowDialog());
            guide.Dispose();

            string log = NewestLog;
            Assert.Contains("インストール済のログイン／ログオフ打刻アプリのアンインストールに失敗しました。", log);
            Assert.Contains("at GarletroTimeUninstaller.Program.DoUninstall", log);
        }

        [Fact]
        public void Uninstaller_Cancel_ExitsWithError_AndLogsItsStartAndEnd()
        {
            string search = "search --onlyvisible --name " + AlvezaAppInfo.ProductName;
            // Windows already open before launch, so Except below singles out the uninstaller's
            // new window.
            string[] windows = TestEnv.Lines("xdotool", search);
            var process = TestEnv.Start("mono", "GarletroTimeUninstaller.exe");
            string window = null;
            // Polls until an unseen window appears, capturing its id in window.
            Assert.True(TestEnv.WaitUntil(() => (window = TestEnv.Lines("xdotool", search).Except(windows).FirstOrDefault()) != null, 60));

            TestEnv.Run("xdotool", "key --window " + window + " Escape");

            Assert.True(process.WaitForExit(30000));
            Assert.Equal(ExitCode.Error, process.ExitCode);
            string log = NewestLog;
            Assert.Contains("[GarletroTimeUninstaller.Program.Main()] 開始", log);
            Assert.Contains("[GarletroTimeUninstaller.Program.Main()] 終了", log);
            // Cancelling must not be logged as a failed uninstall.
            Assert.DoesNotContain("アンインストールに失敗しました", log);
        }
    }
}
