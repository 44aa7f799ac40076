/*
 * Drives ClsLog's notifications end to end. It covers SelroTec's popup mode opened on a text file
 * and popups the running service raises for a newly logged-on session. It also covers processes
 * started in the console user's session, mail to a local SMTP server with and without
 * authentication or TLS, and mail kept while SMTP is down and sent at the next service start. A
 * notification not yet delivered is a file in TestEnv.NotifyFolder whose name follows a
 * LogOrNotify pattern, so the tests count those files before and after delivery. Each test clears
 * that folder on entry and exit and starts from one console session.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using TelneNor.Constants;
using TelneNor.Forms;
using TelneNor.Lib;
using Xunit;

namespace TelneNor.Tests
{
    /// <summary>
    /// Notifications of ClsLog as ClsParam configures it: the popup through SelroTec.exe popup=&lt;file&gt;, mail
    /// through SMTP on this machine, and the resend of pending notifications at service start.
    /// </summary>
    public class NotifyTests : IDisposable
    {
        /// <summary>
        /// The port of the local SMTP server, written into the option file by MailOptions.
        /// </summary>
        private const int SmtpPort = 8025;

        private readonly string dir = TestEnv.NewTempDir();

        public NotifyTests()
        {
            TestEnv.ClearNotify();
            TestEnv.ResetSessions("1 WORKGROUP taro");
        }

        public void Dispose()
        {
            TestEnv.ClearNotify();
            TestEnv.ClearRegistry();
        }

        /// <summary>
        /// Base options with mail notification on and pointed at the local SMTP server; callers
        /// change or remove entries before writing them.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, string> MailOptions()
        {
            var options = TestEnv.Options(dir);
            options[OptionConfig.LoggedOn] = "false";
            options[OptionConfig.NotifyMail] = "true";
            options[OptionConfig.NotifyMailAddress] = "admin@example.com";
            options[OptionConfig.SmtpServer] = "127.0.0.1";
            options[OptionConfig.SmtpPort] = SmtpPort.ToString();
            return options;
        }

        private string[] Pending(string pattern)
        {
            // Each pattern holds a {0} placeholder for the notification's own part; filling it
            // with * makes a search pattern over the notify folder.
            return Directory.GetFiles(TestEnv.NotifyFolder, string.Format(pattern, "*"));
        }

        [Fact]
        public void PopupMode_ShowsTheTextOfTheFile()
        {
            string file = Path.Combine(dir, "popup.txt");
            File.WriteAllText(file, "打刻に失敗しました。");
            FrmPopup popup = null;
            string shown = null;
            // The timer is created on this thread, so its ticks arrive through the same message
            // loop that shows the popup while Main is blocked, which lets it find the open form.
            var timer = new Timer { Interval = 500 };
            timer.Tick += (sender, e) =>
            {
                popup = Application.OpenForms.OfType<FrmPopup>().FirstOrDefault();
                if (popup != null)
                {
                    timer.Stop();
                    shown = popup.Message;
                    // Setting DialogResult closes a modal form, which lets Main return.
                    popup.DialogResult = DialogResult.OK;
                }
            };
            timer.Start();

            // Main is not public, so it is reached by reflection and run in this process, where
            // Application.OpenForms can see its form.
            typeof(SelroTec.Service).Assembly.GetType("SelroTec.Program")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { new[] { LogOrNotify.PopupArgsKey + "=" + file } });
            popup.Dispose();

            // Compared after Trim, so whitespace or line breaks around the file's text do not
            // count.
            Assert.Equal("打刻に失敗しました。", shown.Trim());
        }

        [Fact]
        public void PopupMode_WithAMissingFile_SkipsThePopup()
        {
            var output = new System.Text.StringBuilder();
            // Run as a separate process; with the file missing the expected output is mono's
            // message for a service started outside mono-service, showing the program went on
            // without a popup.
            var process = TestEnv.Start("mono", "SelroTec.exe popup=" + Path.Combine(dir, "absent.txt"), TestEnv.BinDir, output);
            // The test fails, rather than hangs, if the process has not exited within a minute.
            Assert.True(process.WaitForExit(60000));
            Assert.Contains("Use mono-service to start service processes", output.ToString());
        }

        [Fact]
        public void Service_ShowsAnErrorAsAPopupInTheConsoleSession_AndDropsThePendingFileAfterOK()
        {
            var options = TestEnv.Options(dir);
            options[OptionConfig.LoggedOn] = "false";
            options[OptionConfig.NotifyPopup] = "true";
            TestEnv.WriteOptions(options);
            // Windows with the product's name are listed before the service starts, so only a new
            // one counts as its popup.
            string search = "search --onlyvisible --name " + AlvezaAppInfo.ProductName;
            string[] windows = TestEnv.Lines("xdotool", search);
            using (var service = new ServiceRun(Path.Combine(dir, "Logs")))
            {
                // A logon in a second session makes the service stamp; the pending popup file must
                // then hold the failure text for status 01.
                TestEnv.WtsEvent("logon 2 WORKGROUP hanako");
                string window = null;
                // The assignment inside the lambda keeps the new window's id for the key press
                // below, and service.Log becomes the failure message.
                Assert.True(TestEnv.WaitUntil(() => (window = TestEnv.Lines("xdotool", search).Except(windows).FirstOrDefault()) != null, 60), service.Log);
                string popupFile = Assert.Single(Pending(LogOrNotify.UnprocessedNotifyPopupFileName));
                Assert.Contains("打刻に失敗しました。勤務開始(01)", File.ReadAllText(popupFile));

                // Pressing Return on the window confirms the popup, after which the service must
                // delete the pending file.
                TestEnv.Run("xdotool", "key --window " + window + " Return");
                Assert.True(TestEnv.WaitUntil(() => !File.Exists(popupFile)), service.Log);
                service.Stop();
            }
        }

        [Fact]
        public void StartProcess_RunsInTheConsoleUsersSession_AndFailsWithoutAUserThere()
        {
            // The command runs in the console user's session; touch leaves a file to prove it ran,
            // and a success leaves message empty.
            string done = Path.Combine(dir, "done");
            Assert.True(ClsCreateProcess.StartProcess("touch " + done, out string message), message);
            Assert.True(File.Exists(done));
            Assert.Equal("", message);

            // With the sessions reset to none, StartProcess must fail with a message naming
            // WTSQueryUserToken.
            TestEnv.ResetSessions();
            Assert.False(ClsCreateProcess.StartProcess("touch " + done, out message));
            Assert.Contains("WTSQueryUserToken Fail", message);
        }

        [Fact]
        public void Service_MailsAnErrorThroughSmtpWithAuthentication()
        {
            var options = MailOptions();
            var crypt = new ClsCrypt();
            // The password is encrypted with the product key followed by the contract code, which
            // the service must use to decrypt it for the AUTH to be accepted.
            Assert.True(crypt.Encrypt(AlvezaAppInfo.Key + options[OptionConfig.Cid], "mailpass"));
            options[OptionConfig.SmtpAuth] = "true";
            options[OptionConfig.SmtpUser] = "notify";
            options[OptionConfig.SmtpPass] = crypt.Result;
            TestEnv.WriteOptions(options);

            // The local server accepts only this user and password, and records the AUTH result
            // and each message in smtp.Text.
            using (LocalServer smtp = LocalServer.Smtp(SmtpPort, "notify", "mailpass"))
            using (var service = new ServiceRun(Path.Combine(dir, "Logs")))
            {
                TestEnv.WtsEvent("logon 2 WORKGROUP hanako");
                // END MESSAGE marks a finished message, so the checks after it read a complete
                // transcript.
                Assert.True(TestEnv.WaitUntil(() => smtp.Text.Contains("END MESSAGE")), smtp.Text + service.Log);
                Assert.Contains("AUTH PLAIN notify: accepted", smtp.Text);
                Assert.Contains("To: admin@example.com", smtp.Text);
                Assert.Contains("打刻に失敗しました。勤務開始(01)", smtp.Text);
                // Once the mail is sent, its pending file must be gone.
                Assert.True(TestEnv.WaitUntil(() => Pending(LogOrNotify.UnprocessedNotifyMailFileName).Length == 0));
                service.Stop();
            }
        }

        [Fact]
        public void Mail_KeptPendingWhileSmtpIsDown_IsSentAndRemovedAtTheNextServiceStart()
        {
            // No SMTP server runs yet, so the error logged below cannot be sent and must stay as
            // exactly one pending mail file.
            TestEnv.WriteOptions(MailOptions());
            ClsParam param = TestEnv.NewParam(AppEnum.ExecuteMode.Service);
            // GetArgs reads the option file just written and sets up ObjLog's notification
            // settings.
            Assert.True(param.GetArgs(new[] { "-y", "--snm", "localhost" }));
            param.ObjLog.Error("通知テスト：メール送信");
            string pending = Assert.Single(Pending(LogOrNotify.UnprocessedNotifyMailFileName));

            using (LocalServer smtp = LocalServer.Smtp(SmtpPort))
            using (var service = new ServiceRun(Path.Combine(dir, "Logs")))
            {
                // At service start the kept mail is sent; both its text reaching the server and
                // its file being removed must happen.
                Assert.True(TestEnv.WaitUntil(() => smtp.Text.Contains("通知テスト：メール送信")), smtp.Text + service.Log);
                Assert.True(TestEnv.WaitUntil(() => !File.Exists(pending)));
                service.Stop();
            }
        }

        [Fact]
        public void Mail_WithSslTlsOn_IsNotSentToAServerWithoutStartTls_AndStaysPending()
        {
            var options = MailOptions();
            // SSL/TLS is required, but the local server offers no STARTTLS, so sending must fail.
            options[OptionConfig.SmtpSsltls] = "true";
            TestEnv.WriteOptions(options);
            ClsParam param = TestEnv.NewParam(AppEnum.ExecuteMode.Service);
            Assert.True(param.GetArgs(new[] { "-y", "--snm", "localhost" }));

            using (LocalServer smtp = LocalServer.Smtp(SmtpPort))
            {
                // Logged while the server is running, so the pending file comes from the refused
                // encryption and not from a closed port.
                param.ObjLog.Error("通知テスト：暗号化");
                Assert.Single(Pending(LogOrNotify.UnprocessedNotifyMailFileName));
                Assert.DoesNotContain("通知テスト：暗号化", smtp.Text);
            }
        }

        [Fact]
        public void GetArgs_WithMailOnAndItsSettingsMissing_NamesEveryMissingItem()
        {
            var options = MailOptions();
            // Two settings are blanked and the port is removed entirely; GetArgs must fail and
            // name all three in its message rather than stopping at the first.
            options[OptionConfig.NotifyMailAddress] = "";
            options[OptionConfig.SmtpServer] = "";
            options.Remove(OptionConfig.SmtpPort);
            TestEnv.WriteOptions(options);
            ClsParam param = TestEnv.NewParam(AppEnum.ExecuteMode.Service);

            Assert.False(param.GetArgs(new[] { "-y", "--snm", "localhost" }));
            Assert.Contains("通知先メールアドレス", param.ErrMsg);
            Assert.Contains("SMTPサーバー", param.ErrMsg);
            Assert.Contains("ポート番号", param.ErrMsg);
        }
    }
}
