/*
 * Provides the helpers the tests share. TestEnv covers paths, default options, registry writes,
 * the win32 session table (changed through the wtsevent command), child processes with captured
 * output, and polling. LocalServer runs a python3 server on a fixed port, refuses to start if the
 * port is already taken, and waits until the port accepts connections. ServiceRun starts
 * SelroTec.exe through mono-service with its own lock file and treats the appearance of the window
 * file as the sign that the service is ready. Its Stop sends SIGTERM so that the service's own
 * stop path runs.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TelneNor.Constants;
using TelneNor.Lib;
using Xunit;

// The tests share the registry, the session table of the win32 stand-in and the server ports.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelneNor.Tests
{
    /// <summary>
    /// Paths, options and processes shared by the tests (run-tests.sh sets the environment: Xvfb, the win32
    /// stand-in, MONO_REGISTRY_PATH).
    /// </summary>
    public static class TestEnv
    {
        /// <summary>
        /// The folder of the test assembly, also the working directory for every child process.
        /// </summary>
        public static readonly string BinDir = Path.GetDirectoryName(typeof(TestEnv).Assembly.Location);

        public static readonly string RepoRoot = FindRepoRoot(BinDir);

        public static readonly string NotifyFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), AlvezaAppInfo.ProductName, "Notify");

        /// <summary>The options that Commit writes as DWord (counts, timings, port).</summary>
        public static readonly string[] DWordOptions =
        {
            OptionConfig.Timeout, OptionConfig.Delay, OptionConfig.Retry, OptionConfig.Wait,
            OptionConfig.QueueCheckWait, OptionConfig.Clean, OptionConfig.SmtpPort,
        };

        /// <summary>
        /// Climbs parent folders until one holds TelneNor.sln. If none does, GetDirectoryName of
        /// the root returns null and Path.Combine throws ArgumentNullException.
        /// </summary>
        private static string FindRepoRoot(string dir)
        {
            while (!File.Exists(Path.Combine(dir, "TelneNor.sln")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            return dir;
        }

        /// <summary>ClsLog and ClsParam joined as the program joins them.</summary>
        public static ClsParam NewParam(AppEnum.ExecuteMode mode)
        {
            var log = new ClsLog { ExecuteMode = mode };
            var param = new ClsParam(mode) { ObjLog = log };
            log.ObjParam = param;
            return param;
        }

        public static string NewTempDir()
        {
            // The "N" format gives 32 hex digits without hyphens, so every call yields a new
            // folder; none of these helpers delete it.
            string dir = Path.Combine(Path.GetTempPath(), "telnenor-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Settings that work here: logs under dir, one try, no queue check, no notifications.</summary>
        public static Dictionary<string, string> Options(string dir)
        {
            // All values are strings; WriteOptions picks the registry kind for each key from
            // DWordOptions.
            return new Dictionary<string, string>
            {
                [OptionConfig.Cid] = "C000001",
                [OptionConfig.Timeout] = "5000",
                [OptionConfig.Delay] = "0",
                [OptionConfig.Retry] = "0",
                [OptionConfig.Wait] = "500",
                [OptionConfig.LoggedOn] = "true",
                [OptionConfig.QueueCheckWait] = "0",
                [OptionConfig.LockSleepStamp] = "true",
                [OptionConfig.Log] = Path.Combine(dir, "Logs"),
                [OptionConfig.History] = Path.Combine(dir, "History"),
                [OptionConfig.Clean] = "0",
                [OptionConfig.Eventlog] = "false",
                [OptionConfig.LogLevel] = "debug",
                [OptionConfig.Proxy] = "false",
                [OptionConfig.ProxyAddress] = "",
                [OptionConfig.NotifyLevel] = "error",
                [OptionConfig.NotifyPopup] = "false",
                [OptionConfig.NotifyMail] = "false",
                [OptionConfig.NotifyMailAddress] = "",
                [OptionConfig.SmtpServer] = "",
                [OptionConfig.SmtpPort] = "0",
                [OptionConfig.SmtpSsltls] = "false",
                [OptionConfig.SmtpAuth] = "false",
                [OptionConfig.SmtpUser] = "",
                [OptionConfig.SmtpPass] = "",
            };
        }

        /// <summary>Writes the options to the registry as the installer's Commit does, replacing what was there.</summary>
        public static void WriteOptions(IDictionary<string, string> options)
        {
            // Clearing first means a key dropped from the dictionary, such as Cid in one stamping
            // test, is absent rather than left over from an earlier test.
            ClearRegistry();
            var reg = new ClsReg(AlvezaRegistry.GarletroRegAppKey);
            foreach (var option in options)
            {
                reg.SetRegistory(false, option.Key, option.Value,
                    DWordOptions.Contains(option.Key) ? RegistryValueKind.DWord : RegistryValueKind.String);
            }
        }

        public static void ClearRegistry()
        {
            // Passing false means no exception when the key does not exist. Both the machine and
            // the user hives are cleared.
            Registry.LocalMachine.DeleteSubKeyTree(AlvezaRegistry.GarletroRegAppKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(AlvezaRegistry.GarletroRegAppKey, false);
        }

        public static List<string> Queue(string sts, bool currentUser = false)
        {
            // Reads the multi-string value named by the prefix plus the status code, such as "01"
            // or "99"; currentUser selects the user hive.
            return new ClsReg(AlvezaRegistry.GarletroRegAppKey).GetRegistoryList(currentUser, LogOrNotify.UnprocessedQueuePrefix + sts, RegistryValueKind.MultiString);
        }

        /// <summary>Empties the session table of the win32 stand-in, then adds "id domain user" sessions.</summary>
        public static void ResetSessions(params string[] sessions)
        {
            // The session table lives in files under WIN32_STUB_STATE. File.Delete does not throw
            // for a missing file, so a clean state is fine.
            string state = Environment.GetEnvironmentVariable("WIN32_STUB_STATE");
            foreach (string name in new[] { "sessions", "console", "window" })
            {
                File.Delete(Path.Combine(state, name));
            }
            foreach (string session in sessions)
            {
                WtsEvent("add " + session);
            }
        }

        /// <summary>
        /// The service's window counts as registered while this file exists. ServiceRun waits for
        /// it to appear, and the stop test checks that it has gone.
        /// </summary>
        public static bool IsWindowRegistered => File.Exists(Path.Combine(Environment.GetEnvironmentVariable("WIN32_STUB_STATE"), "window"));

        /// <summary>Plays Windows through the stand-in's sender (stubs/win32/wtsevent).</summary>
        public static void WtsEvent(string args)
        {
            // A nonzero exit fails the test at once instead of leaving the service waiting for an
            // event that never came.
            Assert.Equal(0, Run("wtsevent", args).ExitCode);
        }

        public static Process Start(string file, string args, string workingDirectory = null, StringBuilder output = null)
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo(file, args)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    WorkingDirectory = workingDirectory ?? BinDir,
                },
            };
            // A caller's builder is shared with its owner, whose Text getter locks the same
            // object. Handlers run on other threads, so every append takes the lock. The null Data
            // that marks the end of a stream adds an empty line.
            output = output ?? new StringBuilder();
            DataReceivedEventHandler append = (sender, e) => { lock (output) { output.AppendLine(e.Data); } };
            process.OutputDataReceived += append;
            process.ErrorDataReceived += append;
            process.Start();
            // Reading asynchronously from the start keeps a full pipe from blocking a child that
            // prints a lot.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        public static Process Run(string file, string args, int seconds = 120, StringBuilder output = null)
        {
            Process process = Start(file, args, null, output);
            // The timed wait bounds the run. The untimed WaitForExit after it waits for the
            // asynchronous output handlers to finish, so the output is complete on return.
            Assert.True(process.WaitForExit(seconds * 1000), file + " " + args + " did not end");
            process.WaitForExit();
            return process;
        }

        /// <summary>The lines that a command prints.</summary>
        public static string[] Lines(string file, string args)
        {
            var output = new StringBuilder();
            Run(file, args, 60, output);
            // Splitting on '\n' and trimming also removes '\r', and empty lines are dropped,
            // including the one added at the end of each stream.
            return output.ToString().Split('\n').Select(line => line.Trim()).Where(line => line != "").ToArray();
        }

        public static bool WaitUntil(Func<bool> condition, int seconds = 30)
        {
            // Polls every 200 ms. The final check after the deadline still counts a condition that
            // became true during the last sleep.
            for (var watch = Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < seconds; Thread.Sleep(200))
            {
                if (condition())
                {
                    return true;
                }
            }
            return condition();
        }

        public static bool IsListening(int port)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>The text of every file in a folder, read while their writers may still have them open.</summary>
        public static string ReadAll(string folder, string pattern = "*")
        {
            if (!Directory.Exists(folder))
            {
                return "";
            }
            var text = new StringBuilder();
            foreach (string file in Directory.GetFiles(folder, pattern).OrderBy(f => f))
            {
                // FileShare.ReadWrite lets the file open while the service still writes it. Files
                // are read in path order, so their logs are joined in name order.
                using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    text.Append(reader.ReadToEnd());
                }
            }
            return text.ToString();
        }

        public static int Count(string text, string part)
        {
            // Counts non-overlapping matches by the length removed: for text "abab" and part "ab",
            // (4 − 0) / 2 = 2.
            return (text.Length - text.Replace(part, "").Length) / part.Length;
        }

        public static void ClearNotify()
        {
            if (Directory.Exists(NotifyFolder))
            {
                // Deletes the files only; the folder itself stays.
                Array.ForEach(Directory.GetFiles(NotifyFolder), File.Delete);
            }
        }
    }

    /// <summary>A python server on this machine (the timeclock server stand-in, or SMTP), started and stopped by a test.</summary>
    public sealed class LocalServer : IDisposable
    {
        private readonly string args;
        private readonly int port;
        private Process process;

        public StringBuilder Output { get; } = new StringBuilder();

        private LocalServer(string args, int port, bool start)
        {
            this.args = args;
            this.port = port;
            // With start false a test can bring the server up later, as the retry and queue tests
            // do.
            if (start)
            {
                Start();
            }
        }

        /// <summary>stubs/timeclock-server on localhost:3011 (where "-y --snm localhost" points), recording to a file.</summary>
        public static LocalServer Timeclock(string record, bool start = true)
        {
            // The server script's path plus --record, so every request it receives is appended to
            // that file.
            return new LocalServer(Path.Combine(TestEnv.RepoRoot, "stubs", "timeclock-server", "server.py") + " --record " + record, 3011, start);
        }

        /// <summary>Debian's aiosmtpd; with a user, stubs/smtp-auth, which takes only that user and password.</summary>
        public static LocalServer Smtp(int port, string user = null, string password = null)
        {
            return new LocalServer(user == null
                ? "-m aiosmtpd -n -l 127.0.0.1:" + port
                : Path.Combine(TestEnv.RepoRoot, "stubs", "smtp-auth", "smtp_auth.py") + " --port " + port + " --user " + user + " --password " + password, port, true);
        }

        /// <summary>Python's http.server, serving a folder on localhost.</summary>
        public static LocalServer Http(string folder, int port)
        {
            return new LocalServer("-m http.server " + port + " --bind 127.0.0.1 --directory " + folder, port, true);
        }

        public void Start()
        {
            // A server left over from another test would otherwise silently take this test's
            // requests.
            Assert.False(TestEnv.IsListening(port), "port " + port + " is taken");
            // -u turns off Python's output buffering, so Output fills as the server prints.
            process = TestEnv.Start("/usr/bin/python3", "-u " + args, null, Output);
            Assert.True(TestEnv.WaitUntil(() => TestEnv.IsListening(port)), "server did not start: " + Output);
        }

        public void Stop()
        {
            // After a test's own Stop, the call from Dispose skips the kill because the process
            // has already exited. In both cases it then waits until the port refuses connections,
            // ignoring the result.
            if (process != null && !process.HasExited)
            {
                process.Kill();
                process.WaitForExit();
            }
            TestEnv.WaitUntil(() => !TestEnv.IsListening(port));
        }

        public string Text
        {
            get { lock (Output) { return Output.ToString(); } }
        }

        public void Dispose()
        {
            Stop();
        }
    }

    /// <summary>SelroTec.exe run as the service by mono-service, as the README starts it.</summary>
    public sealed class ServiceRun : IDisposable
    {
        /// <summary>
        /// Each run gets its lock file in its own new folder, so runs never share one.
        /// </summary>
        private readonly string lockFile = Path.Combine(TestEnv.NewTempDir(), "selrotec.lock");
        private readonly Process process;

        public StringBuilder Output { get; } = new StringBuilder();

        public string LogFolder { get; }

        public ServiceRun(string logFolder, string extraArgs = "")
        {
            LogFolder = logFolder;
            // --no-daemon keeps mono-service in the foreground, so this process is the service
            // that Stop signals and Dispose kills.
            process = TestEnv.Start("mono-service", "--no-daemon -l:" + lockFile + " SelroTec.exe -y --snm localhost " + extraArgs, TestEnv.BinDir, Output);
            // Up to 60 seconds for the window file; the message includes the log and the console
            // output to show why startup failed.
            Assert.True(TestEnv.WaitUntil(() => TestEnv.IsWindowRegistered, 60), "the service did not register its window" + Environment.NewLine + Log + Output);
        }

        /// <summary>
        /// Only *.log files are read, so other files in the folder do not affect the counts.
        /// </summary>
        public string Log => TestEnv.ReadAll(LogFolder, "*.log");

        public void WaitForLog(string text, int times = 1, int seconds = 30)
        {
            // The occurrence count lets a test wait for a message to appear again, for example
            // when two runs log into the same folder.
            Assert.True(TestEnv.WaitUntil(() => TestEnv.Count(Log, text) >= times, seconds), "the log lacks: " + text + Environment.NewLine + Log);
        }

        /// <summary>kill -TERM, as for mono-service; OnStop runs.</summary>
        public void Stop(int seconds = 120)
        {
            // SIGTERM is sent through the kill command, and its exit code must be 0.
            Assert.Equal(0, TestEnv.Run("kill", "-TERM " + process.Id).ExitCode);
            Assert.True(process.WaitForExit(seconds * 1000), "the service did not end" + Environment.NewLine + Log);
        }

        public bool HasExited => process.HasExited;

        public void Dispose()
        {
            // Only the timed wait: a popup started by the service keeps its output open.
            if (!process.HasExited)
            {
                process.Kill();
                process.WaitForExit(10000);
            }
            // The lock file is deleted in every case, even when the process was killed.
            File.Delete(lockFile);
        }
    }
}
