/*
 * Declares the command-line switches read by the CommandLine library: each property is bound to a
 * short and/or long name, none is required, bool properties are presence flags, and leftover
 * positional values are gathered into a sequence. The class only holds values and checks no
 * combinations or ranges, so switches such as --get with --post, or --chrome with --ie8, can both
 * arrive set and are left to whatever reads them.
 */
using CommandLine;
using System.Collections.Generic;

namespace TelneNor.Model
{
    /// <summary>
    /// 引数オプションモデル
    /// </summary>
    public class CommandLineOptions
    {
        [Option('c', "config", Required = false, HelpText = "オプション設定ファイル", MetaValue = "ファイルパス")]
        public string ConfigFilePath { get; set; }
        /// <summary>
        /// Expected to be "start" or "end" per its help text, but any string is accepted here; it
        /// stays null when the switch is omitted.
        /// </summary>
        [Option('s', "sts", Required = false, HelpText = "勤務開始打刻(start) / 勤務終了打刻(end)", MetaValue = "[start|end]")]
        public string Sts { get; set; }
        [Option('o', "stdout", Required = false, HelpText = "標準出力")]
        public bool StdOut { get; set; }
        [Option('v', "verbose", Required = false, HelpText = "冗長出力（Debugモード出力）")]
        public bool Verbose { get; set; }
        [Option("test", Required = false, HelpText = "打刻テストモード")]
        public bool Test { get; set; }
        [Option("url", Required = false, HelpText = "接続先URL（例：http://www.timeclock.example/）")]
        public string Url { get; set; }
        [Option("get", Required = false, HelpText = "GETメソッド")]
        public bool Get { get; set; }
        [Option("post", Required = false, HelpText = "POSTメソッド")]
        public bool Post { get; set; }
        [Option("chrome", Required = false, HelpText = "UserAgentをchromeに偽装")]
        public bool Chrome { get; set; }
        [Option("ie8", Required = false, HelpText = "UserAgentをIE8に偽装")]
        public bool Ie8 { get; set; }
        [Option("http10", Required = false, HelpText = "HTTP/1.0 (初期値：HTTP/1.1)")]
        public bool Http10 { get; set; }
        [Option("dryrun", Required = false, HelpText = "DryRunモード")]
        public bool DryRun { get; set; }
        /// <summary>
        /// Has only the short name -y; no long form is declared.
        /// </summary>
        [Option('y', Required = false, HelpText = "隠しパラメータモード")]
        public bool SecretMode { get; set; }
        [Option("snm", Required = false, HelpText = "接続先サーバ名（サブドメイン）", MetaValue = "tenant-dev")]
        public string Snm { get; set; }
        [Option("tid", Required = false, HelpText = "端末ID")]
        public string Tid { get; set; }
        [Option("dmn", Required = false, HelpText = "ドメイン名")]
        public string Dmn { get; set; }
        [Option("usr", Required = false, HelpText = "ユーザー名")]
        public string Usr { get; set; }
        [Option("loggedon", Required = false, HelpText = "起動時にログイン済ユーザーに対して打刻可否")]
        public bool Loggedon { get; set; }
        /// <summary>
        /// Parsed from a ProcessPriorityClass member name; when omitted it holds the enum's default
        /// of 0, which matches none of the named members.
        /// </summary>
        [Option("priority", Required = false, HelpText = "プロセスの優先度")]
        public System.Diagnostics.ProcessPriorityClass Priority { get; set; }
        /// <summary>
        /// Same parsing and same default of 0 as Priority.
        /// </summary>
        [Option("haltpriority", Required = false, HelpText = "停止時プロセスの優先度")]
        public System.Diagnostics.ProcessPriorityClass HaltPriority { get; set; }
        /// <summary>
        /// Plain integers with no range check; both are 0 when omitted, and the help text gives no
        /// unit.
        /// </summary>
        [Option("stopwait", Required = false, HelpText = "終了タイムアウト")]
        public int StopWait { get; set; }
        [Option("haltwait", Required = false, HelpText = "シャットダウン待ち")]
        public int HaltWait { get; set; }
        [Option("halthijack", Required = false, HelpText = "halthijack")]
        public bool HaltHijack { get; set; }
        [Option("no_hult_on_hijack", Required = false, HelpText = "no_hult_on_hijack")]
        public bool NoHultOnHijack { get; set; }
        [Option("webclientlog", Required = false, HelpText = "WebClientでのログ出力")]
        public bool WebClientLog { get; set; }
        [Option("ignore_tsapi_logoff", Required = false, HelpText = "ignore_tsapi_logoff")]
        public bool IgnoreTsapiLogoff { get; set; }
        [Option('h', "help", Required = false, HelpText = "ヘルプ")]
        public bool Help { get; set; }


        /// <summary>
        /// Positional values not consumed by any switch are collected here as a sequence rather
        /// than a single string.
        /// </summary>
        [Value(1, MetaName = "Others")]
        public IEnumerable<string> Others { get; set; }
    }
}
