/*
 * Gathers the runtime settings into one mutable object. The constructor records assembly name and
 * version, machine, domain and user. GetArgs parses the command line and loads options from the
 * registry in Windows mode or from a config file otherwise. It then configures the shared ClsLog,
 * validates mail and contract settings, picks the stamp URL, builds the timestamp and license key,
 * cleans old files and loads pending stamps. Pending stamps are CSV strings kept in registry
 * multi-string values per status code. SaveQueue and DeleteQueue rewrite them and reload
 * UnprocessedQueues, and SplitQueueCsv parses one back into Tim, Sts and Idm.
 */
using CommandLine;
using Microsoft.Win32;
using TelneNor.Constants;
using static TelneNor.Constants.AppEnum;
using TelneNor.Model;
using TelneNor.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace TelneNor.Lib
{
    /// <summary>
    /// パラメーター管理クラス
    /// </summary>
    public class ClsParam
    {
        #region 定数
        /// <summary>
        /// ドメイン名が見つからないときの標準返却値
        /// </summary>
        private const string UNKNOWN = "UNKNOWN";
        #endregion
        #region フィールド（インスタンス変数）

        /// <summary>
        /// Stamp() 実行要求キュー : 01:開始 / 02:終了
        /// </summary>
        public List<String> UnprocessedQueues { get; set; }

        /// <summary>
        /// Popup 通知キュー : 01:開始 / 02:終了
        /// </summary>
        public List<String> UnprocessedPopupQueues { get; set; }

        /// <summary>
        /// RcvMailSaver() 実行要求キュー : 01:開始 / 02:終了
        /// </summary>
        public List<String> UnprocessedMailQueues { get; set; }

        /// <summary>
        /// ロガー
        /// </summary>
        public ClsLog ObjLog { get; set; }

        /// <summary>
        /// コマンドラインパーサー
        /// </summary>
        public Parsed<CommandLineOptions> OptsArgs { get; set; }

        /// <summary>
        /// 打刻種別名称
        /// </summary>
        public string StsName
        {
            // Builds a display label from Sts. The codes "01", "02" and "99" get a Japanese label
            // followed by the code in parentheses. Any other value, including the empty default,
            // gets only the parentheses, so an unset Sts shows as "()".
            get
            {
                switch (this.Sts)
                {
                    case "01":
                        return "勤務開始(" + this.Sts + ")";
                    case "02":
                        return "勤務終了(" + this.Sts + ")";
                    case "99":
                        return "打刻テスト(" + this.Sts + ")";
                    default:
                        return "(" + this.Sts + ")";
                }
            }
        }

        /// <summary>
        /// 非同期実行フラグ
        /// </summary>
        public bool IsAsync { get; set; }

        /// <summary>
        /// URL パラメーター
        /// </summary>
        public string UrlParam { get; set; }

        /// <summary>
        /// Timer 間隔
        /// </summary>
        public int DelayTime { get; set; }

        /// <summary>
        /// proxy フラグ
        /// </summary>
        public bool IsProxy { get; set; }

        /// <summary>
        /// DryRun 実行フラグ
        /// </summary>
        public bool IsDryRun { get; private set; }

        /// <summary>
        /// 詳細メッセージ出力フラグ
        /// </summary>
        public bool IsVerbose { get; private set; }

        /// <summary>
        /// ログメンテナンス実行間隔
        /// </summary>
        public int CleanTerm { get; set; }

        /// <summary>
        /// Usage 表示モードフラグ
        /// </summary>
        public bool IsUsage { get; private set; }

        /// <summary>
        /// 手動疎通確認モードフラグ
        /// </summary>
        public bool IsCommonConn { get; private set; }

        /// <summary>
        /// 外部から渡されたIDM 利用フラグ
        /// </summary>
        public bool IsUseArgIdm { get; set; }

        /// <summary>
        /// WebClient ログ出力フラグ
        /// </summary>
        public bool IsWebClientLog { get; set; }

        /// <summary>
        /// リクエストタイムアウト(ms)  -- 1000
        /// </summary>
        public int Timeout { get; set; } = 60000; // 60秒

        /// <summary>
        /// リトライ回数                -- 0001
        /// </summary>
        public int RetryNum { get; set; } = 5;

        /// <summary>
        /// リトライ時間(ms)    -- 1000
        /// </summary>
        public int RetryWait { get; set; } = 10000; // 10秒

        /// <summary>
        /// Proxy 設定値
        /// </summary>
        public string Proxy { get; set; } = "";

        /// <summary>
        /// 打刻 URL
        /// </summary>
        public string ServerUrlDakoku { get; set; } = "";

        /// <summary>
        /// DNS プレフィックス
        /// </summary>
        public string SubDomain { get; set; } = AlvezaAPI.SubDomain;

        /// <summary>
        /// POST / GET 実行モード
        /// </summary>
        public string HttpMethod { get; set; } = "POST";

        //--------------------------------------------------------------------------------------------------
        // WebClient メンバー変数
        //--------------------------------------------------------------------------------------------------

        /// <summary>
        /// プロトコル
        /// </summary>
        public string Protocol { get; set; } = "https";

        /// <summary>
        /// URL 文字エンコーディング
        /// </summary>
        public string UrlEncoding { get; set; } = "UTF-8";

        /// <summary>
        /// HTML 文字エンコーディング
        /// </summary>
        public string HtmlEncoding { get; set; } = "UTF-8";

        /// <summary>
        /// UserAgent デフォルト値（取得した値を返すように修正）
        /// </summary>
        public string UserAgent { get; set; } = AlvezaAPI.UserAgent;

        /// <summary>
        /// HTTP バージョン
        /// </summary>
        public string HttpVersion { get; set; } = "1.1";

        /// <summary>
        /// HTML を除去するフラグ
        /// </summary>
        public bool IsRemoveTags { get; private set; } = true;

        //--------------------------------------------------------------------------------------------------
        // サービス停止用待機時間
        //--------------------------------------------------------------------------------------------------

        /// <summary>
        /// サービス停止処理 待機時間(10ms unit) Default:100 -> 1s
        /// </summary>
        public int HaltSleep { get; set; } = 100;

        /// <summary>
        /// Windows Service Management WaitToKillServiceTimeout レジストリー値
        /// </summary>
        public string WaitToKillServiceTimeout { get; set; } = "0";

        /// <summary>
        /// Windows Service サービス種別（設定値）
        /// </summary>
        public string ServiceTypeValue { get; set; } = "0";

        // --------------------------------------------------------------------------------------------------

        /// <summary>
        /// 認証トークン
        /// </summary>
        public string LicenseKey { get; set; } = "";

        /// <summary>
        /// OSバージョン
        /// </summary>
        public string OsVersion { get; set; } = "";

        /// <summary>
        /// OSビット
        /// </summary>
        public string OsBit { get; set; } = "";

        /// <summary>
        /// アプリ名 （アプリ＋バージョン文字列への変更に備えて）
        /// </summary>
        public string AppName { get; set; } = "";

        /// <summary>
        /// アプリケーションバージョン
        /// </summary>
        public string AppVersion { get; set; } = "";

        /// <summary>
        /// OS メジャーバージョン
        /// </summary>
        public int OsMajorVersion { get; set; } = 10;

        /// <summary>
        /// 共通処理のエラー保持
        /// </summary>
        public string ErrMsg { get; set; } = "";

        /// <summary>
        /// システムがロックされている場合でもスタンプを行うか
        /// </summary>
        public bool IsConnOfLoggedinUser { get; set; } = true;

        /// <summary>
        /// queue チェック間隔
        /// </summary>
        public int QueueCheckWaitMinutes { get; set; } = 30;

        /// <summary>
        /// システムがロックされているときスリープ打刻を抑止するか
        /// </summary>
        public bool IsLockSleepStamp { get; set; } = true;

        /// <summary>
        /// 通知  OK ボタンを押した時刻
        /// </summary>
        public String TimeStartBusy { get; set; } = "";

        /// <summary>
        /// 通知  OK ボタンを押し終わった時刻
        /// </summary>
        public String TimeEndBusy { get; set; } = "";

        /// <summary>
        /// サービス停止時にスタンプが未完了の場合は待機(秒)
        /// </summary>
        public int StopWait { get; set; } = 60;

        /// <summary>
        /// Service 起動時に設定される ProcessPriorityClass
        /// </summary>
        public ProcessPriorityClass AppProcessPriorityClass { get; set; } = ProcessPriorityClass.AboveNormal;

        /// <summary>
        /// Service 終了時に設定される ProcessPriorityClass
        /// </summary>
        public ProcessPriorityClass AppShutdownPriorityClass { get; set; } = ProcessPriorityClass.RealTime;

        /// <summary>
        /// MachineName
        /// </summary>
        public string MachineName { get; set; } = "";

        /// <summary>
        /// DomainName（ドメイン名）
        /// </summary>
        public string DomainName { get; set; } = "";

        /// <summary>
        /// 実行ユーザー
        /// </summary>
        public string UserName { get; set; } = "";

        /// <summary>
        /// 契約主コード
        /// </summary>
        public string Cid { get; set; } = "";

        /// <summary>
        /// ターミナル ID
        /// </summary>
        public string Tid { get; set; } = "";

        /// <summary>
        /// IDM ( 利用者コード ) ( User ID )
        /// </summary>
        public string Idm { get; set; } = "";

        /// <summary>
        /// 打刻種別
        /// </summary>
        public string Sts { get; set; } = "";

        /// <summary>
        /// 利用者コード
        /// </summary>
        public string Ucd { get; set; } = "";

        /// <summary>
        /// 利用者名称
        /// </summary>
        public string Unm { get; set; } = "";

        /// <summary>
        /// タイムスタンプ ( yyyyMMddHHmmss )
        /// </summary>
        public string Tim { get; set; } = "";

        /// <summary>
        /// メッセージ
        /// </summary>
        public string Msg { get; set; } = "";

        /// <summary>
        /// DNS プレフィックス含めたサーバー接続先
        /// </summary>
        public string ServerUrl { get; set; }

        /// <summary>
        /// Proxy サーバー URL
        /// </summary>
        public string ProxyServer { get; set; }

        /// <summary>
        /// PC状態フラグ
        /// </summary>
        private volatile String _strServiceState = "";

        /// <summary>
        /// ログオフ要否フラグ
        /// </summary>
        private volatile Boolean _blnIsNeedLogoff = true;

        /// <summary>
        /// サービス停止処理中かどうか
        /// </summary>
        private volatile Boolean _blnIsHaltHijack = true;

        /// <summary>
        /// Sessionオブジェクトを一時格納するCSコンテナ
        /// </summary>
        public readonly CookieContainer _objCookie;

        /// <summary>
        /// 共通暗号化機能
        /// </summary>
        private readonly ClsCrypt _objCrypt;

        /// <summary>
        /// 共通レジストリー
        /// </summary>
        private readonly ClsReg _objReg;

        /// <summary>
        /// 多重起動防止用フラグ
        /// </summary>
        private volatile Boolean _blnIsBusy;

        /// <summary>
        /// ログオン処理済みフラグ
        /// </summary>
        private volatile Boolean _blnIsLoggedOn;

        /// <summary>
        /// 外部から渡されたシークレットオプションかどうか
        /// </summary>
        private bool _blnIsSetSecretArg = false;

        /// <summary>
        /// 実行モード
        /// </summary>
        public ExecuteMode ExecuteMode { get; set; }

        /// <summary>
        /// オプション設定用インターフェース
        /// </summary>
        public IOptionConfig OptsConfig { get; set; }

        /// <summary>
        /// ログオフする必要があるかどうか
        /// </summary>
        public Boolean IsNeedLogoff
        {
            // Backed by a volatile field, so a value written by one thread is read fresh by
            // others. There is no lock, so callers that test and then set the flag do so as two
            // separate steps.
            get { return this._blnIsNeedLogoff; }
            set { this._blnIsNeedLogoff = value; }
        }

        /// <summary>
        /// サービス停止処理中かどうか
        /// </summary>
        public Boolean IsHaltHijack
        {
            // Starts true through its field initializer. In Windows mode GetArgs sets it to false
            // when the HaltHijack option is passed, so the option switches this flag off rather
            // than on.
            get { return this._blnIsHaltHijack; }
            set { this._blnIsHaltHijack = value; }
        }

        /// <summary>
        /// 停止処理中のサービス停止を行わないかどうか
        /// </summary>
        public bool IsNoHaltOnHijack { get; set; }

        /// <summary>
        /// WTSQuerySessionInformation API の Logoff をチェックしないかどうか
        /// </summary>
        public bool IsIgnoreTsApiLogoff { get; set; }

        /// <summary>
        /// レジストリー処理フラグ
        /// </summary>
        public bool UseCurrentUserReg { get; set; }

        /// <summary>
        /// PC状態
        /// </summary>
        public String ServiceState
        {
            // GetArgs reads this before parsing options to derive Sts: ON_START gives 01,
            // ON_SHUTDOWN gives 02, ON_TEST gives 99, and any other value gives an empty status.
            // It must therefore be set before GetArgs for that derived status to apply.
            get { return this._strServiceState; }
            set { this._strServiceState = value; }
        }

        /// <summary>
        /// 他のモードでオブジェクト生成を抑止する
        /// </summary>
        public Boolean IsBusy
        {
            // Volatile like the other state flags. The backing field has no initializer, so it
            // starts false; IsLoggedOn below works the same way.
            get { return this._blnIsBusy; }
            set { this._blnIsBusy = value; }
        }

        /// <summary>
        /// 多重ログオンを防止するために使用
        /// </summary>
        public Boolean IsLoggedOn
        {
            get { return this._blnIsLoggedOn; }
            set { this._blnIsLoggedOn = value; }
        }
        #endregion

        #region コンストラクタ
        /// <summary>
        /// 引数付きコンストラクタ
        /// </summary>
        /// <param name="executeMode">実行モード</param>
        public ClsParam(ExecuteMode executeMode)
        {
            // Assigned before the lookups below because GetUserDomainName and GetUserName branch
            // on it. In Windows mode they ask the active console session; otherwise they read the
            // process environment.
            this.ExecuteMode = executeMode;

            this.AppVersion  = this.GetAssemblyVersion();
            this.AppName     = this.GetAssemblyProduct();
            this.MachineName = this.GetMachineName();
            this.DomainName  = this.GetUserDomainName();
            this.UserName    = this.GetUserName();

            // ObjLog is not created here, so the caller must assign it before calling GetArgs or
            // Usage, which use it without a null check. Mkdir checks for a missing logger before
            // logging.
            this._objCrypt     = new ClsCrypt();
            this._objCookie    = new CookieContainer();
            // Every registry access in this class goes through this one ClsReg: the queue values
            // and the two system reads. Its ErrMsg is inspected after each call to decide whether
            // to log an error.
            this._objReg       = new ClsReg(AlvezaRegistry.GarletroRegAppKey);

            // The three lists start empty so later Clear and AddRange calls need no null checks.
            // Only UnprocessedQueues is refilled by the methods in this class.
            this.UnprocessedQueues      = new List<String>();
            this.UnprocessedPopupQueues = new List<String>();
            this.UnprocessedMailQueues  = new List<String>();
        }
        #endregion

        #region 引数解析
        /// <summary>
        /// 引数解析
        /// </summary>
        /// <param name="args">コマンドライン文字列</param>
        /// <returns>結果</returns>
        /// <remarks>
        /// 
        /// 共通引数   : --config <path>     オプション設定ファイルのパス
        /// 共通引数   : --sts <string>      打刻種別 on|logon|start|01 | off|logoff|end|02
        /// 共通引数   : --stdout            標準出力
        /// 共通引数   : --verbose           詳細表示 ログ [debug]
        /// 
        /// 疎通引数   : --test              ALVEZAサーバーへ打刻テストを実行
        /// 疎通引数   : --url <string>      接続先URL
        /// 疎通引数   : --get               GETメソッド（初期値）
        /// 疎通引数   : --post              POSTメソッド
        /// 疎通引数   : --chrome            UserAgentをchromeに偽装
        /// 疎通引数   : --ie8               UserAgentをIE8に偽装
        /// 疎通引数   : --http10            HTTP/1.0 (初期値：HTTP/1.1)
        /// 
        /// </remarks>
        public Boolean GetArgs(String[] args)
        {
            // Stays true unless a validation step fails. Most failures return at once, but the
            // mail checks collect several messages in ErrMsg before returning.
            Boolean blnRet  = true;
            // Set when --chrome or --ie8 is given, so the fallback User-Agent built from the app
            // name and version is skipped.
            Boolean isUserAgentChanged = false;

            // Runs first so OsVersion, OsBit and OsMajorVersion are filled even when parsing later
            // fails or only usage is shown.
            this.CheckOsVer(); // OS バージョンチェック

            // ターミナルID ( PC-Name )
            this.Tid = this.GetMachineName();
            // ユーザーID ( DOMAIN\\USER-Name )
            String stDomain = this.GetUserDomainName();
            String stUserName = this.GetUserName();
            this.Idm = stDomain + "\\" + stUserName;

            // 打刻種別
            this.Sts = this.ServiceState switch
            {
                "ON_START"    => "01",
                "ON_SHUTDOWN" => "02",
                "ON_TEST"     => "99",
                _             => ""
            };

            // Only the Active Directory script mode sets this flag. GetQueue, SaveQueue and
            // DeleteQueue pass it as the first argument of every queue registry call.
            this.UseCurrentUserReg = ExecuteMode == ExecuteMode.ActiveDirectoryScript;

            // ------------------------------------------------------------------------------------------------------------------
            // 以下 "CommandLine パッケージ" を使用したコマンドライン引数の解析
            // ------------------------------------------------------------------------------------------------------------------

            using (StringWriter writer = new StringWriter())
            {
                // Option names are matched case-sensitively, so --STS is not --sts. Help and error
                // text go to the local StringWriter instead of the console, and values are parsed
                // with the ja-JP culture.
                var       parser   = new Parser(with => { with.CaseSensitive = true; with.HelpWriter = writer; with.ParsingCulture = new CultureInfo("ja-JP"); });
                var       result   = parser.ParseArguments<CommandLineOptions>(args);
                // The as-cast leaves OptsArgs null whenever the parser returns a not-parsed
                // result, such as for an unknown option or a missing value. The else branch below
                // handles that case.
                OptsArgs = result as CommandLine.Parsed<CommandLineOptions>;

                // Stays empty when parsing fails, so outside Windows mode the later config check
                // stops with the --config error.
                String strOptsConfigPath = "";

                if (this.OptsArgs is not null)
                {
                    // --stdout turns on both console output and forced error-stream output in the
                    // logger.
                    if (this.OptsArgs.Value.StdOut)
                    {
                        this.ObjLog.IsStdOut      = this.OptsArgs.Value.StdOut;
                        this.ObjLog.IsForceStdErr = this.OptsArgs.Value.StdOut;
                    }

                    this.IsVerbose = this.OptsArgs.Value.Verbose;
                    // Verbose and dry run both force the debug level here. Later, the config-file
                    // log level is applied only when neither of them is set.
                    if (this.IsVerbose)
                    {
                        this.ObjLog.LogLevelCode = (int)LogLevel.Debug;
                        this.ObjLog.LogLevelName = "debug";
                    }

                    // Help returns before the config is read, with IsUsage set so the caller can
                    // show usage. ErrMsg is left untouched.
                    if (this.OptsArgs.Value.Help)
                    {
                        blnRet       = false;
                        this.IsUsage = true;
                        return blnRet;
                    }

                    this.IsDryRun = this.OptsArgs.Value.DryRun;
                    if (this.IsDryRun)
                    {
                        this.ObjLog.LogLevelCode = (int)LogLevel.Debug;
                        this.ObjLog.LogLevelName = "debug";
                    }

                    strOptsConfigPath = this.OptsArgs.Value.ConfigFilePath;

                    // スタンプ実行、Active Directory スクリプトモードモードでコンフィグファイルが設定されていない場合は、実行しない
                    if ((ExecuteMode == ExecuteMode.ActiveDirectoryScript) && (!this.IsCommonConn) && (String.IsNullOrEmpty(strOptsConfigPath)))
                    {
                        // IsCommonConn is only set further down, by --url or --test. On a first
                        // call this test therefore sees it false, so any Active Directory script
                        // run without --config stops here.
                        ErrMsg       = "オプション設定ファイルを指定してください。 : --config <path>";
                        blnRet       = false;
                        this.IsUsage = true;
                        return blnRet;
                    }

                    this._blnIsSetSecretArg = this.OptsArgs.Value.SecretMode;
                    // Secret mode lets the caller override the terminal ID, domain, user and
                    // subdomain, each only when its option is non-empty. The DomainName and
                    // UserName properties, which name the log files, keep their constructor
                    // values. The local user name used for the license token does take the
                    // override.
                    if (this._blnIsSetSecretArg)
                    {
                        // 外部から渡されたIDが設定されているか
                        this.Tid = (String.IsNullOrEmpty(this.OptsArgs.Value.Tid)) ? this.Tid : this.OptsArgs.Value.Tid;
                        stDomain = (String.IsNullOrEmpty(this.OptsArgs.Value.Dmn)) ? stDomain : this.OptsArgs.Value.Dmn;
                        stUserName = (String.IsNullOrEmpty(this.OptsArgs.Value.Usr)) ? stUserName : this.OptsArgs.Value.Usr;
                        this.Idm = stDomain + "\\" + stUserName;
                        this.IsUseArgIdm = true;

                        // コーディネーターのサブドメインが指定されているか
                        this.SubDomain = (String.IsNullOrEmpty(this.OptsArgs.Value.Snm)) ? this.SubDomain : this.OptsArgs.Value.Snm;
                    }

                    // Without a known --sts value the status derived from ServiceState is kept;
                    // --test may still replace it below.
                    this.Sts = this.GetStsDvsn(this.OptsArgs.Value.Sts, this.Sts);
                    // Runs after the status is merged, so a status that came from ServiceState
                    // also satisfies this check. --test is handled later and cannot satisfy it.
                    if ((ExecuteMode == ExecuteMode.ActiveDirectoryScript) && (!this.IsCommonConn) && (String.IsNullOrEmpty(this.Sts)))
                    {
                        this.ErrMsg  = "打刻種別を指定してください。 : --sts <string>";
                        this.IsUsage = true;
                        blnRet            = false;
                        return blnRet;
                    }

                    // WebClient ログを保存する
                    if (this.OptsArgs.Value.WebClientLog)
                    {
                        this.IsWebClientLog = this.OptsArgs.Value.WebClientLog;
                    }

                    // 打刻 URL ( 手動打刻実行モード )
                    this.ServerUrl = this.OptsArgs.Value.Url;
                    // A non-empty --url switches to the manual connection check. Tags are
                    // stripped, output goes to the console at debug level, and the URL is split
                    // into base and query.
                    if (!String.IsNullOrEmpty(this.ServerUrl))
                    {
                        this.IsCommonConn = true;
                        this.IsRemoveTags = true;
                        this.ObjLog.IsStdOut      = true;
                        this.ObjLog.LogLevelCode = (int)LogLevel.Debug;
                        this.ObjLog.LogLevelName = "debug";

                        // Only absolute URIs are accepted. A relative value such as /path fails
                        // here with the URL error and usage.
                        if (!Uri.TryCreate(this.ServerUrl, UriKind.Absolute, out Uri url))
                        {
                            this.ErrMsg  = "打刻URLが正しくありません。 : --url <url>";
                            this.IsUsage = true;
                            blnRet            = false;
                            return blnRet;
                        }
                        this.ServerUrl = url.Scheme + "://" + url.Host + ":" + url.Port + url.AbsolutePath;

                        if (!String.IsNullOrEmpty(url.Query))
                        {
                            // url.Query includes the leading question mark, which Substring(1,
                            // ...) removes.
                            this.UrlParam = url.Query.Substring(1, url.Query.Length - 1);
                        }
                    }

                    // --test also turns on connection-check mode, but it targets the URL that
                    // GenerateUrl builds from SubDomain. That URL replaces any --url base, while a
                    // UrlParam taken from --url stays set.
                    if (this.OptsArgs.Value.Test)
                    {
                        this.IsCommonConn     = true;
                        this.IsRemoveTags     = true;
                        blnRet                = true;
                        this.ObjLog.IsStdOut      = true; // IsCommonConn の場合はデフォルト標準出力ログ
                        this.ObjLog.LogLevelCode = (int)LogLevel.Debug;
                        this.ObjLog.LogLevelName = "debug";
                        this.ServerUrl            = this.GenerateUrl(); // ServerUrlDakoku Only

                        // Forces status 99 even if --sts or ServiceState gave another code.
                        this.Sts = this.GetStsDvsn("99");
                    }

                    // The property starts as POST, so without either option requests use POST.
                    // When both options are given, --post wins because it is tested last.
                    if (this.OptsArgs.Value.Get)
                    {
                        this.HttpMethod = "GET";
                    }

                    if (this.OptsArgs.Value.Post)
                    {
                        this.HttpMethod = "POST";
                    }

                    if (this.OptsArgs.Value.Http10)
                    {
                        this.HttpVersion = "1.0";
                    }

                    // If both --chrome and --ie8 are given, --ie8 wins because it is applied
                    // second.
                    if (this.OptsArgs.Value.Chrome)
                    {
                        isUserAgentChanged = true;
                        this.UserAgent = TelneNor.Constants.UserAgent.Chrome;
                    }

                    if (this.OptsArgs.Value.Ie8)
                    {
                        isUserAgentChanged = true;
                        this.UserAgent = TelneNor.Constants.UserAgent.Ie8;
                    }

                    // 最後に判定しているため UserAgent のデフォルト値を正確に返す
                    if (!isUserAgentChanged)
                    {
                        this.UserAgent = this.AppName + "/" + this.AppVersion;
                    }

                    // ------------------------------------------------------------------------------------------------------------------------------
                    // スレッド優先処理制御系は Windows System 型のみ有効、Service Application の場合は無視される
                    // ------------------------------------------------------------------------------------------------------------------------------
                    if (this.ExecuteMode == ExecuteMode.Windows)
                    {
                        // Tsapi WTSQuerySessionInformation API の Logoff をチェックしない
                        if (this.OptsArgs.Value.IgnoreTsapiLogoff)
                        {
                            // The block from here to the HaltSleep assignment runs only in Windows
                            // mode. The other modes keep the defaults for priorities, StopWait,
                            // HaltSleep and the two registry-derived values.
                            this.IsIgnoreTsApiLogoff = this.OptsArgs.Value.IgnoreTsapiLogoff;
                        }

                        if (this.OptsArgs.Value.HaltHijack)
                        {
                            // Passing HaltHijack sets the flag to false. Without the option it
                            // keeps its initial value true.
                            this._blnIsHaltHijack = !this.OptsArgs.Value.HaltHijack;
                        }

                        if (this.OptsArgs.Value.Verbose)
                        {
                            this.IsVerbose = this.OptsArgs.Value.Verbose;
                        }

                        if (this.OptsArgs.Value.NoHultOnHijack)
                        {
                            this.IsNoHaltOnHijack = this.OptsArgs.Value.NoHultOnHijack;
                        }

                        // A value of 0 means the option was absent and keeps the defaults:
                        // AboveNormal while running and RealTime at shutdown.
                        this.AppProcessPriorityClass  = (this.OptsArgs.Value.Priority == 0) ? this.AppProcessPriorityClass : this.OptsArgs.Value.Priority; // AboveNormal
                        this.AppShutdownPriorityClass = (this.OptsArgs.Value.HaltPriority == 0) ? this.AppShutdownPriorityClass : this.OptsArgs.Value.HaltPriority;  // RealTime

                        // Raises StopWait to at least the request timeout in whole seconds. The
                        // Timeout used is the one held now, because config values are read further
                        // down. With the default 60000 ms, intWaitSec is 60, which is not above
                        // the default 60, so StopWait stays 60. A Timeout of 90000 set beforehand
                        // would give 90. Timeouts of 1000 ms or less count as 1 second.
                        int intWaitSec = 1;
                        if (this.Timeout > 1000)
                        {
                            intWaitSec = this.Timeout / 1000;
                        }

                        if (intWaitSec > this.StopWait)
                        {
                            this.StopWait = intWaitSec;
                        }

                        // A non-zero StopWait option replaces the computed value outright, even
                        // when it is smaller. A negative value is then clamped up to 1 second.
                        this.StopWait = (this.OptsArgs.Value.StopWait == 0) ? this.StopWait : this.OptsArgs.Value.StopWait;
                        if (this.StopWait < 1)
                        {
                            this.StopWait = 1;
                        }

                        // レジストリー情報処理
                        // ----------------------------------------------------------------------
                        // SYSTEM\\CurrentControlSet\\Control
                        this.WaitToKillServiceTimeout = this.GetRegWaitToKillServiceTimeout();
                        // SYSTEM\\CurrentControlSet\\Services\\SelroTec
                        this.ServiceTypeValue = this.GetServiceTypeRegValue();
                        // ----------------------------------------------------------------------

                        this.HaltSleep = (this.OptsArgs.Value.HaltWait == 0) ? this.HaltSleep : this.OptsArgs.Value.HaltWait;
                    }
                }
                else
                {
                    // In Active Directory script mode a failed parse ends with usage. Other modes
                    // continue with defaults: Windows mode reads options from the registry, and
                    // the rest stop at the missing --config check.
                    if (ExecuteMode == ExecuteMode.ActiveDirectoryScript)
                    {
                        blnRet = false;
                        this.IsUsage = true;
                    }
                }

                // Skipped when the failed-parse branch above set IsUsage. The other usage cases
                // have already returned.
                if (!this.IsUsage)
                {
                    // オプション取得
                    if (this.ExecuteMode == ExecuteMode.Windows)
                    {
                        // サービスは、引数にオプション設定ファイルのパスが渡されないのでレジストリーから取得
                        this.OptsConfig = new OptionConfigRegistory(this.AppName);
                    }
                    else
                    {
                        // オプション設定ファイルのパスがオプションに存在しない場合はエラー
                        if (String.IsNullOrEmpty(strOptsConfigPath))
                        {
                            // Runs that are neither Windows mode nor Active Directory script mode
                            // need --config as well. The earlier check covered only the Active
                            // Directory script mode.
                            this.ErrMsg  = "オプション設定ファイルを指定してください。 : --config <path>";
                            blnRet       = false;
                            this.IsUsage = true;
                            return blnRet;
                        }

                        // オプション設定ファイルの存在チェック
                        if (!File.Exists(strOptsConfigPath))
                        {
                            // A missing file returns false without setting IsUsage, so the caller
                            // reports ErrMsg rather than usage.
                            this.ErrMsg = "オプション設定ファイルが存在しません。FileName:" + strOptsConfigPath;
                            blnRet      = false;
                            return blnRet;
                        }

                        // Both option sources implement IOptionConfig, so the code below reads the
                        // same properties whichever source was chosen.
                        this.OptsConfig = new OptionConfigFile(strOptsConfigPath);
                    }

                    // ログ設定
                    if (!this.IsDryRun && !this.IsVerbose && !this.IsCommonConn)
                    {
                        // The config log level applies only when dry run, verbose and connection
                        // check have not already forced debug.
                        this.ObjLog.LogLevelName = this.OptsConfig.LogLevel;
                    }

                    // Only the text true, in any letter case, enables event logging. Empty, null
                    // or any other value disables it.
                    this.ObjLog.IsEvntlog = Boolean.TrueString.Equals(this.OptsConfig.Eventlog, StringComparison.OrdinalIgnoreCase);
                    if (!this.ObjLog.IsEvntlog)
                    {
                        // 無効化したことだけはイベントログに記録する
                        this.ObjLog.IsEvntlog = true;
                        // Event logging is switched on for this one message so that the disabling
                        // itself is recorded, then switched back off.
                        this.ObjLog.Info("オプションの指定によりイベントログへの出力は無効になりました。");
                        this.ObjLog.IsEvntlog = false;
                    }

                    // An empty log folder setting disables file logging. A folder that cannot be
                    // created also disables it and logs an error through the remaining channels.
                    if (String.IsNullOrEmpty(this.OptsConfig.Log))
                    {
                        this.ObjLog.IsLogWrite = false;
                    }
                    else if (this.Mkdir(this.OptsConfig.Log))
                    {
                        this.ObjLog.IsLogWrite        = true;
                        this.ObjLog.LogWriteFolder = this.OptsConfig.Log;
                        // The log file name joins product, domain, user and date, for example
                        // "GarletroTime_DOM_taro_20240101.log". Characters that are illegal in
                        // file names are removed or turned into "_" so that the file can be
                        // created.
                        this.ObjLog.LogWriteFile   = this.RemoveProhibitionString(this.AppName + "_" + this.DomainName + "_" + this.UserName + "_" + DateUtil.GetFormatedDate("yyyyMMdd") + ".log");
                        // Path.Combine joins folder and file name, adding a separator only when
                        // the folder does not already end with one.
                        this.ObjLog.LogWriteFullName = Path.Combine(this.ObjLog.LogWriteFolder, this.ObjLog.LogWriteFile);
                    }
                    else
                    {
                        this.ObjLog.IsLogWrite = false;
                        this.ObjLog.Error("ファイルログ出力フォルダの作成に失敗しました。 ファイルへのログ出力は無効になりました。: " + this.OptsConfig.Log);
                    }

                    if (String.IsNullOrEmpty(this.OptsConfig.History))
                    {
                        this.ObjLog.IsHistoryWrite = false;
                    }
                    else if (this.Mkdir(this.OptsConfig.History))
                    {
                        this.ObjLog.IsHistoryWrite        = true;
                        this.ObjLog.HistoryWriteFolder = this.OptsConfig.History;
                        // History files are named per month (yyyyMM) while log files are named per
                        // day, so all stamps of one month go to one CSV file.
                        this.ObjLog.HistoryWriteFile   = this.RemoveProhibitionString(this.AppName + "_" + this.DomainName + "_" + this.UserName + "_" + DateUtil.GetFormatedDate("yyyyMM") + ".csv");
                        this.ObjLog.HistoryWriteFullName  = this.ObjLog.HistoryWriteFolder + "/" + this.ObjLog.HistoryWriteFile;
                    }
                    else
                    {
                        this.ObjLog.IsHistoryWrite = false;
                        this.ObjLog.Error("打刻履歴ファイル出力フォルダの作成に失敗しました。 ファイルへの打刻履歴出力は無効になりました。: " + this.OptsConfig.History);
                    }

                    this.IsProxy = Boolean.TrueString.Equals(this.OptsConfig.Proxy, StringComparison.OrdinalIgnoreCase);
                    if (this.IsProxy)
                    {
                        this.ProxyServer = this.OptsConfig.ProxyAddress;
                        this.Proxy = "http://" + this.ProxyServer;
                    }

                    // The notification level and popup switch are copied without validation; only
                    // mail notification is checked below.
                    this.ObjLog.NotifyLevelName = this.OptsConfig.NotifyLevel;
                    this.ObjLog.IsNotifyPopup = Boolean.TrueString.Equals(this.OptsConfig.NotifyPopup, StringComparison.OrdinalIgnoreCase);
                    this.ObjLog.IsNotifyMail = Boolean.TrueString.Equals(this.OptsConfig.NotifyMail, StringComparison.OrdinalIgnoreCase);
                    if (this.ObjLog.IsNotifyMail)
                    {
                        if (String.IsNullOrEmpty(this.OptsConfig.NotifyMailAddress))
                        {
                            // The first message assigns ErrMsg, replacing any earlier text. The
                            // later ones append with line breaks, so every missing mail setting is
                            // reported together.
                            this.ErrMsg = "メール通知を有効にする場合は、通知先メールアドレスを指定してください。" + Environment.NewLine;
                            blnRet = false;
                        }

                        if (String.IsNullOrEmpty(this.OptsConfig.SmtpServer))
                        {
                            this.ErrMsg = this.ErrMsg + "メール通知を有効にする場合は、SMTPサーバーを指定してください。" + Environment.NewLine;
                            blnRet = false;
                        }

                        // TryParse accepts any int, including 0 or a negative number. Only text
                        // that is not an integer in int range fails this check.
                        if (!int.TryParse(this.OptsConfig.SmtpPort, out _))
                        {
                            this.ErrMsg = this.ErrMsg + "メール通知を有効にする場合は、ポート番号を指定してください。" + Environment.NewLine;
                            blnRet = false;
                        }

                        // SMTP user and password are required only when authentication is switched
                        // on with the text true.
                        this.ObjLog.SmtpAuth = Boolean.TrueString.Equals(this.OptsConfig.SmtpAuth, StringComparison.OrdinalIgnoreCase);
                        if (this.ObjLog.SmtpAuth)
                        {
                            if (String.IsNullOrEmpty(this.OptsConfig.SmtpUser))
                            {
                                this.ErrMsg = this.ErrMsg + "メール通知でSMTP認証を有効にする場合は、SMTP認証用のユーザー名を指定してください。" + Environment.NewLine;
                                blnRet = false;
                            }

                            if (String.IsNullOrEmpty(this.OptsConfig.SmtpPass))
                            {
                                this.ErrMsg = this.ErrMsg + "メール通知でSMTP認証を有効にする場合は、SMTP認証用のパスワードを指定してください。" + Environment.NewLine;
                                blnRet = false;
                            }
                        }

                        // Mail settings are copied to the logger only when every check passed.
                        // Otherwise GetArgs returns here with the collected messages, before the
                        // Cid, URL and queue setup.
                        if (blnRet)
                        {
                            this.ObjLog.NotifyMailAddress = this.OptsConfig.NotifyMailAddress;
                            this.ObjLog.SmtpServer        = this.OptsConfig.SmtpServer;
                            // The port was checked to be a number above.
                            this.ObjLog.SmtpPort          = int.Parse(this.OptsConfig.SmtpPort);
                            this.ObjLog.SmtpSsltls        = Boolean.TrueString.Equals(this.OptsConfig.SmtpSsltls, StringComparison.OrdinalIgnoreCase);
                            this.ObjLog.SmtpUser          = this.OptsConfig.SmtpUser;
                            this.ObjLog.SmtpPass          = this.OptsConfig.SmtpPass;
                        }
                        else
                        {
                            return blnRet;
                        }
                    }

                    // The chained assignment gives the logger and this object the same contract
                    // code. An empty code appends its message and returns false.
                    this.ObjLog.Cid = this.Cid = this.OptsConfig.Cid;
                    if (String.IsNullOrEmpty(this.Cid))
                    {
                        this.ErrMsg = this.ErrMsg + "オプション設定ファイルに契約主コードを指定してください。 : <cid>XXXXXX</cid>" + Environment.NewLine;
                        blnRet = false;
                        return blnRet;
                    }

                    // These settings are applied only when present. int.Parse throws
                    // FormatException for text that is not an integer and OverflowException for
                    // values outside int, and GetArgs catches neither.
                    if (!String.IsNullOrEmpty(this.OptsConfig.Timeout))
                    {
                        this.Timeout = int.Parse(this.OptsConfig.Timeout);
                    }

                    if (!String.IsNullOrEmpty(this.OptsConfig.Delay))
                    {
                        this.DelayTime = int.Parse(this.OptsConfig.Delay);
                    }

                    if (!String.IsNullOrEmpty(this.OptsConfig.Retry))
                    {
                        this.RetryNum = int.Parse(this.OptsConfig.Retry);
                    }

                    if (!String.IsNullOrEmpty(this.OptsConfig.Wait))
                    {
                        this.RetryWait = int.Parse(this.OptsConfig.Wait);
                    }

                    if (!String.IsNullOrEmpty(this.OptsConfig.QueueCheckWait))
                    {
                        this.QueueCheckWaitMinutes = int.Parse(this.OptsConfig.QueueCheckWait);
                    }

                    // Both flags become false unless the config says true, so an absent value
                    // turns off the true defaults these properties start with.
                    this.IsConnOfLoggedinUser = Boolean.TrueString.Equals(this.OptsConfig.LoggedOn, StringComparison.OrdinalIgnoreCase);
                    this.IsLockSleepStamp = Boolean.TrueString.Equals(this.OptsConfig.LockSleepStamp, StringComparison.OrdinalIgnoreCase);

                    // 引数が明示的に spec されていなければ、コンフィグから URL を取得する
                    if (blnRet)
                    {
                        // In connection-check mode, ServerUrl already holds the --url base or the
                        // URL built for --test and is used as is. Otherwise GenerateUrl builds
                        // ServerUrlDakoku from Protocol, SubDomain and the fixed site constants.
                        if (this.IsCommonConn)
                        {
                            this.ServerUrlDakoku = this.ServerUrl;
                        }
                        else if (!String.IsNullOrEmpty(this.OptsArgs?.Value?.Url))
                        {
                            this.ServerUrlDakoku = this.ServerUrl;
                        }
                        else
                        {
                            this.GenerateUrl(); // ServerUrlDakoku Only
                        }
                    }

                    if (blnRet)
                    {
                        // Tim is taken once here. It is shared by the license token and by any
                        // queue entry later built with GetQueueCsv. The license key encrypts the
                        // GetTokenValue result with the key "key" + Cid, so Cid 123 gives the key
                        // key123. A failed encryption leaves the text error.
                        this.Tim = DateUtil.GetFormatedDate("yyyyMMddHHmmss");

                        // ライセンスキー： 暗号化したユーザーコード + CheckSum
                        this.LicenseKey = this.Encrypt("key" + this.Cid, this.GetTokenValue(stUserName, this.Tim));
                    }

                    // ログメンテナンス ------
                    if (!String.IsNullOrEmpty(this.OptsConfig.Clean))
                    {
                        // CleanTerm comes from the config Clean value, also through int.Parse.
                        // Zero or a negative value skips both cleanups below.
                        this.CleanTerm = int.Parse(this.OptsConfig.Clean);
                    }
                    // Old history files are cleaned only when history writing is active. The
                    // cleaner runs verbose at debug level, and IsExec is false during a dry run.
                    if (this.ObjLog.IsHistoryWrite && (this.CleanTerm > 0))
                    {
                        this.ObjLog.Info("保存期間経過打刻履歴ファイルの削除中");
                        ClsRmTimer objRmTimer = new ClsRmTimer()
                        {
                            ObjLog      = this.ObjLog,
                            BasePath    = this.ObjLog.HistoryWriteFolder,
                            IsDirBasePath = true,
                            Term        = this.CleanTerm,
                            Min         = 1,
                            Max         = 1
                        };

                        if ((int)LogLevel.Debug == this.ObjLog.LogLevelCode)
                        {
                            objRmTimer.IsVerbose = true;
                        }

                        // The pattern limits cleanup to files whose names start with AppName and
                        // an underscore and end in .csv; the log cleanup below does the same for
                        // .log files.
                        objRmTimer.IncludeFiles.Add(@"^" + this.AppName + @"_.*\.csv$");

                        objRmTimer.IsExec = !this.IsDryRun;
                        objRmTimer.Execute();
                    }

                    if (this.ObjLog.IsLogWrite && (this.CleanTerm > 0))
                    {
                        this.ObjLog.Info("保存期間経過ログファイルの削除中");
                        ClsRmTimer objRmTimer = new ClsRmTimer()
                        {
                            ObjLog      = this.ObjLog,
                            BasePath    = this.ObjLog.LogWriteFolder,
                            IsDirBasePath = true,
                            Term        = this.CleanTerm,
                            Min         = 1,
                            Max         = 1
                        };

                        if ((int)LogLevel.Debug == this.ObjLog.LogLevelCode)
                        {
                            objRmTimer.IsVerbose = true;
                        }

                        objRmTimer.IncludeFiles.Add(@"^" + this.AppName + @"_.*\.log$");

                        objRmTimer.IsExec = !this.IsDryRun;
                        objRmTimer.Execute();
                    }

                    // キュー状態のクリア
                    this.UnprocessedQueues.Clear();

                    // 01 : 勤務開始の未処理キュー
                    List<String> list01 = this.GetQueue("01");
                    // The pending list is rebuilt from the registry, entries for 01 first and then
                    // for 02. A null or empty registry value adds nothing. SaveQueue and
                    // DeleteQueue repeat the same steps.
                    if (list01 is not null && list01.Count > 0)
                    {
                        this.UnprocessedQueues.AddRange(list01);
                    }

                    // 02 : 勤務終了の未処理キュー
                    List<String> list02 = this.GetQueue("02");
                    if (list02 is not null && list02.Count > 0)
                    {
                        this.UnprocessedQueues.AddRange(list02);
                    }
                }

                // Returns true only when parsing, config loading and every validation passed.
                // Callers check IsUsage to tell a usage request from other failures.
                return blnRet;
            }
        }
        #endregion

        #region テスト用使用方法の表示
        /// <summary>
        /// テスト用使用方法の表示
        /// </summary>
        public void Usage()
        {
            // Builds the usage text in one StringBuilder and writes it as a single Info entry, so
            // it goes wherever the logger is currently set to write.
            StringBuilder stOpt = new StringBuilder();
            stOpt.AppendLine("");
            stOpt.AppendLine("Usage : GarletroTimeCmd.exe --config <path> --sts <sts> [...]");
            stOpt.AppendLine("");
            stOpt.AppendLine("Option : ");
            stOpt.AppendLine("   --config <path>   オプション設定ファイルのパス");
            stOpt.AppendLine("   --sts <start|end> 勤務開始打刻(start) / 勤務終了打刻(end)");
            stOpt.AppendLine("   --stdout          標準出力");
            stOpt.AppendLine("");
            stOpt.AppendLine("疎通確認用 Option : ");
            stOpt.AppendLine("   --test            ALVEZAサーバーへ打刻テストを実行");
            stOpt.AppendLine("   --url <string>    接続先URL（例：http://www.sample-corp.example/）");
            stOpt.AppendLine("   --get             GETメソッド（初期値）");
            stOpt.AppendLine("   --post            POSTメソッド");
            stOpt.AppendLine("   --chrome          UserAgentをchromeに偽装");
            stOpt.AppendLine("   --ie8             UserAgentをIE8に偽装");
            stOpt.AppendLine("   --http10          HTTP/1.0 (初期値：HTTP/1.1)");
            stOpt.AppendLine("");
            stOpt.AppendLine("Return Code : ");
            stOpt.AppendLine("   正常終了(0) / 異常終了(20)");
            stOpt.AppendLine("");

            this.ObjLog.Info(stOpt.ToString());
        }
        #endregion

        #region DNSのサブドメインURLを修正
        /// <summary>
        /// DNSのサブドメインURLを修正
        /// </summary>
        /// <returns>結果</returns>
        public String GenerateUrl()
        {
            String stPath = AlvezaAPI.UrlPath;
            this.ServerUrlDakoku = this.Protocol + "://" + this.SubDomain + "." + AlvezaAPI.SiteDomain + stPath;

            if ("localhost".Equals(this.SubDomain))
            {
                this.ServerUrlDakoku = "http://localhost:3011" + stPath;
            }

            return this.ServerUrlDakoku;
        }
        #endregion

        #region 数値判定
        /// <summary>
        /// 数値判定
        /// </summary>
        /// <param name="stTarget">対象文字列</param>
        /// <returns>結果</returns>
        public Boolean IsNumeric(string stTarget)
        {
            // Null or empty text is not numeric. Otherwise Double.TryParse with NumberStyles.Any
            // and the current culture accepts signs, thousands separators, a currency symbol,
            // parentheses and exponents, so 1,000 and 1e3 both count.
            if (String.IsNullOrEmpty(stTarget))
            {
                return false;
            }

            return Double.TryParse(stTarget, NumberStyles.Any, null, out double dblResult);
        }
        #endregion

        #region 時保証情報取得
        /// <summary>
        /// GetToken は、ハッシュ値を取得する
        /// 
        /// ユーザー名の先頭1文字 + 末尾1文字 + タイムスタンプの5文字目から10文字
        ///
        /// </summary>
        /// <param name="strUserName">ドメインを除くユーザー名</param>
        /// <param name="strYyyyMMddhhmmss">timstamp の場合は yyyyMMddhhmmss</param>
        /// <returns></returns>
        public String GetTokenValue(String strUserName, String strYyyyMMddhhmmss)
        {
            // The token is the first character of the user name, then its last character, then ten
            // characters from index 4 of the timestamp. Example: user abc and a stamp laid out as
            // yyyyMMddHHmmss give a, c and MMddHHmmss.
            if (String.IsNullOrEmpty(strUserName))
            {
                strUserName = "--------------";
            }

            if (String.IsNullOrEmpty(strYyyyMMddhhmmss))
            {
                strYyyyMMddhhmmss = "--------------";
            }

            // Padding keeps the Substring calls in range. An empty user becomes fourteen dashes,
            // so the token starts with two dashes. A one-letter user x becomes x followed by
            // dashes, so its first and last characters are x and a dash.
            if (strUserName.Length < 2)
            {
                strUserName += "--------------";
            }

            // A timestamp shorter than 14 characters gets fourteen dashes appended, so index 4
            // plus 10 characters always exists. An empty one yields ten dashes, and anything
            // longer than 14 contributes only characters 4 to 13.
            if (strYyyyMMddhhmmss.Length < 14)
            {
                strYyyyMMddhhmmss = strYyyyMMddhhmmss + "--------------";
            }

            return strUserName.Substring(0, 1) + strUserName.Substring((strUserName.Length - 1), 1) + strYyyyMMddhhmmss.Substring(4, 10);
        }
        #endregion

        #region 暗号化
        /// <summary>
        /// 暗号化
        /// </summary>
        /// <param name="strKey">暗号キー</param>
        /// <param name="strTarget">暗号化対象</param>
        /// <returns>結果</returns>
        public String Encrypt(String strKey, string strTarget)
        {
            // Returns ClsCrypt.Result when encryption succeeds and the literal error otherwise, so
            // callers receive a string in both cases. The single ClsCrypt instance is shared, and
            // Result is read right after the call that sets it.
            String stRet = "error";
            if (this._objCrypt.Encrypt(strKey, strTarget))
            {
                stRet = this._objCrypt.Result;
            }

            return stRet;
        }
        #endregion

        #region 復号
        /// <summary>
        /// 復号
        /// </summary>
        /// <param name="strKey">暗号キー</param>
        /// <param name="strTarget">Base64文字列</param>
        /// <returns>結果</returns>
        public String Decrypt(String strKey, String strTarget)
        {
            // Follows the same pattern as Encrypt: the decrypted text on success, the literal
            // error on failure.
            String stRet = "error";
            if (this._objCrypt.Decrypt(strKey, strTarget))
            {
                stRet = this._objCrypt.Result;
            }

            return stRet;
        }
        #endregion

        #region ディレクトリの作成
        /// <summary>
        /// ディレクトリの作成
        /// </summary>
        /// <param name="strPathDTarget">対象のパス</param>
        /// <returns>True：正常終了 / False：エラー</returns>
        public bool Mkdir(String strPathDTarget)
        {
            // An empty path returns false without logging. An existing folder counts as success;
            // otherwise CreateDirectory also creates any missing parent folders. Exceptions such
            // as access denied or an invalid path are caught, logged when ObjLog is set, and
            // turned into false.
            Boolean blnRet = false;

            if (!String.IsNullOrEmpty(strPathDTarget))
            {
                try
                {
                    if (!Directory.Exists(strPathDTarget))
                    {
                        Directory.CreateDirectory(strPathDTarget);
                    }

                    blnRet = true;
                }
                catch (Exception e)
                {
                    blnRet = false;
                    if (this.ObjLog is not null)
                    {
                        this.ObjLog.Error("[" + this.GetType().Name + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + " ()] ディレクトリの作成中にエラーが発生しました。" + e.Message, e);
                    }
                }
            }

            return blnRet;
        }
        #endregion

        #region 禁則文字変換
        /// <summary>
        /// 禁則文字変換
        /// </summary>
        /// <param name="strOrgFileName">対象文字列</param>
        /// <returns>結果</returns>
        public String RemoveProhibitionString(string strOrgFileName)
        {
            // Space, backslash and slash become underscores, while colon, semicolon, bar, comma,
            // asterisk, question mark, angle brackets and double quote are dropped. Example: DOM\a
            // b:c.log becomes DOM_a_bc.log. A null argument throws.
            return strOrgFileName.Replace(" ", "_").Replace(@"\", "_").Replace("/", "_").Replace(":", "").Replace(";", "").Replace("|", "").Replace(",", "").Replace("*", "").Replace("?", "").Replace("<", "").Replace(">", "").Replace("\"", "");
        }
        #endregion

        #region パス最後の / 修正
        /// <summary>
        /// パス最後の / 修正
        /// </summary>
        /// <param name="strPath">対象文字列</param>
        /// <returns>結果</returns>
        public String RmLastPathSeparator(string strPath)
        {
            // Empty or null input gives null. Forward slashes become backslashes and one trailing
            // backslash is removed, so C:/logs/ gives C:\logs. A path ending in two separators
            // loses only the last one.
            if (String.IsNullOrEmpty(strPath))
            {
                return null;
            }

            strPath = strPath.Replace("/", @"\");
            if (@"\".Equals(strPath.Substring((strPath.Length - 1), 1)))
            {
                strPath = strPath.Substring(0, (strPath.Length - 1));
            }

            return strPath;
        }
        #endregion

        #region レジストリー値
        /// <summary>
        /// レジストリー値
        /// </summary>
        /// <returns>結果</returns>
        public String GetRegWaitToKillServiceTimeout()
        {
            // Reads the WaitToKillServiceTimeout string under the system control key, with false
            // as the first ClsReg flag. A ClsReg error is logged, and whatever value ClsReg
            // returned is still passed back.
            String stRet = this._objReg.GetRegistory(false, @"SYSTEM\CurrentControlSet\Control", "WaitToKillServiceTimeout", RegistryValueKind.String);
            if (!String.IsNullOrEmpty(this._objReg.ErrMsg))
            {
                this.ObjLog.Error(this._objReg.ErrMsg);
            }

            return stRet;
        }
        #endregion

        #region レジストリー値
        /// <summary>
        /// レジストリー値
        /// </summary>
        /// <returns>結果</returns>
        public String GetServiceTypeRegValue()
        {
            // Reads the service's Type DWORD from its Services key and returns it as a string.
            // Errors are logged the same way as for WaitToKillServiceTimeout.
            String stRet = this._objReg.GetRegistory(false, @"SYSTEM\CurrentControlSet\Services\SelroTec", "Type", RegistryValueKind.DWord);
            if (!String.IsNullOrEmpty(this._objReg.ErrMsg))
            {
                this.ObjLog.Error(this._objReg.ErrMsg);
            }

            return stRet;
        }
        #endregion

        #region 優先度 文字表示
        /// <summary>
        /// 優先度 文字表示
        /// </summary>
        /// <param name="objProcessPriorityClass">ProcessPriorityClass</param>
        /// <returns>結果</returns>
        public String GetPriorityName(ProcessPriorityClass objProcessPriorityClass)
        {
            // AboveNormal and any value not listed fall to the default arm, so both are shown as
            // AboveNormal.
            return objProcessPriorityClass switch
            {
                ProcessPriorityClass.BelowNormal => "BelowNormal",
                ProcessPriorityClass.High        => "High",
                ProcessPriorityClass.Idle        => "Idle",
                ProcessPriorityClass.Normal      => "Normal",
                ProcessPriorityClass.RealTime    => "RealTime",
                _                                => "AboveNormal",
            };
        }
        #endregion

        #region GetQueue
        /// <summary>
        /// GetQueue
        /// </summary>
        /// <param name="strSts">打刻種別</param>
        /// <returns>結果</returns>
        public List<String> GetQueue(String strSts)
        {
            // Reads the multi-string value named by the queue prefix plus the status code, for
            // example the prefix followed by 01. The result may be null, which callers check
            // before using it. An error is logged but not returned.
            List<String> listRet = this._objReg.GetRegistoryList(this.UseCurrentUserReg, LogOrNotify.UnprocessedQueuePrefix + strSts, RegistryValueKind.MultiString);
            if (!String.IsNullOrEmpty(this._objReg.ErrMsg))
            {
                this.ObjLog.Error(this._objReg.ErrMsg);
            }

            return listRet;
        }
        #endregion

        #region SaveQueue
        /// <summary>
        /// Save Queue
        /// </summary>
        /// <param name="blnIsRegist">データ取得登録フラグ）</param>
        /// <param name="strSts">打刻種別</param>
        /// <returns>システム引数を結合した CSV 文字列</returns>
        public String SaveQueue(bool blnIsRegist, string strSts)
        {
            // Builds the entry from the current Tim, Sts and Idm, so those must describe the stamp
            // being saved. The value name comes from strSts while the CSV carries the Sts
            // property, so the two are independent.
            String stQueue = this.GetQueueCsv(blnIsRegist);

            List<String> listUnprocessedQueue = this._objReg.GetRegistoryList(this.UseCurrentUserReg, LogOrNotify.UnprocessedQueuePrefix + strSts, RegistryValueKind.MultiString);
            if (listUnprocessedQueue == null || listUnprocessedQueue.Count == 0)
            {
                listUnprocessedQueue = new List<String>();
            }

            // The existing list is read, the new entry appended, and the whole array written back.
            // The same entry can therefore be stored more than once.
            listUnprocessedQueue.Add(stQueue);
            this._objReg.SetRegistory(this.UseCurrentUserReg, LogOrNotify.UnprocessedQueuePrefix + strSts, listUnprocessedQueue.ToArray(), RegistryValueKind.MultiString);

            if (!String.IsNullOrEmpty(this._objReg.ErrMsg))
            {
                this.ObjLog.Error(this._objReg.ErrMsg);
                // On a write error the empty string is returned, but the in-memory queue is still
                // reloaded from whatever the registry now holds.
                stQueue = "";
            }

            // キュー状態のクリア
            this.UnprocessedQueues.Clear();

            // 01 : 勤務開始の未処理キュー
            List<String> list01 = this.GetQueue("01");
            if (list01 is not null && list01.Count > 0)
            {
                this.UnprocessedQueues.AddRange(list01);
            }

            // 02 : 勤務終了の未処理キュー
            List<String> list02 = this.GetQueue("02");
            if (list02 is not null && list02.Count > 0)
            {
                this.UnprocessedQueues.AddRange(list02);
            }

            return stQueue;
        }
        #endregion

        #region 未処理打刻の削除
        /// <summary>
        /// 未処理打刻の削除
        /// </summary>
        /// <param name="queue">対象タイムスタンプ</param>
        /// <param name="strSts">打刻種別</param>
        /// <returns>結果</returns>
        public Boolean DeleteQueue(String queue, String strSts)
        {
            // List.Remove drops only the first entry equal to queue, using ordinal string
            // equality, so a duplicate stays stored. When the value is missing or empty nothing is
            // written and true is returned. An entry not found in the list causes the unchanged
            // list to be written back.
            List<String> listUnprocessedQueue = this._objReg.GetRegistoryList(this.UseCurrentUserReg, LogOrNotify.UnprocessedQueuePrefix + strSts, RegistryValueKind.MultiString);
            if (listUnprocessedQueue is not null && listUnprocessedQueue.Count > 0)
            {
                listUnprocessedQueue.Remove(queue);
                this._objReg.SetRegistory(this.UseCurrentUserReg, LogOrNotify.UnprocessedQueuePrefix + strSts, listUnprocessedQueue.ToArray(), RegistryValueKind.MultiString);

                if (!String.IsNullOrEmpty(this._objReg.ErrMsg))
                {
                    this.ObjLog.Error(this._objReg.ErrMsg);
                    // Returns false before the reload, leaving UnprocessedQueues as it was.
                    return false;
                }

                // キュー状態のクリア
                this.UnprocessedQueues.Clear();

                // 01 : 勤務開始の未処理キュー
                List<String> list01 = this.GetQueue("01");
                if (list01 is not null && list01.Count > 0)
                {
                    this.UnprocessedQueues.AddRange(list01);
                }

                // 02 : 勤務終了の未処理キュー
                List<String> list02 = this.GetQueue("02");
                if (list02 is not null && list02.Count > 0)
                {
                    this.UnprocessedQueues.AddRange(list02);
                }
            }

            return true;
        }
        #endregion

        #region レジストリーから取得した Queue CSV
        /// <summary>
        /// レジストリーから取得した Queue CSV
        /// </summary>
        /// <param name="blnIsRegist">データ取得登録フラグ）</param>
        /// <returns>システム引数を結合した CSV 文字列</returns>
        public String GetQueueCsv(bool blnIsRegist)
        {
            // The format is flag,Tim,Sts,Idm, with flag 1 when blnIsRegist is true and 0
            // otherwise, for example 1,yyyyMMddHHmmss,01,DOMAIN\USER. Idm is appended as is, so a
            // comma inside it adds fields, which SplitQueueCsv handles with its fixed prefix
            // length.
            String stRet;

            if (blnIsRegist)
            {
                stRet = "1,";
            }
            else
            {
                stRet = "0,";
            }

            stRet = stRet + this.Tim + ",";
            stRet = stRet + this.Sts + ",";
            stRet += this.Idm;

            return stRet;
        }
        #endregion

        #region Queue を分解して各ステータスに保持する
        /// <summary>
        /// Queue を分解して各ステータスに保持する
        /// </summary>
        /// <param name="strQueueCsv">00:Regist,01:Timestamp,02:Sts,03:IDM</param>
        /// <param name="splitQueue">分解された配列</param>
        /// <returns>結果</returns>
        public bool SplitQueueCsv(string strQueueCsv, out string[] splitQueue)
        {
            // Fills splitQueue at the QueueOrder positions and also copies Tim, Sts and Idm into
            // this object. The regist slot of splitQueue stays null, and when parsing fails every
            // slot stays null.
            splitQueue    = new string[4]; // 引数にセットして返却
            // The prefix length is 20: one flag digit, 14 timestamp characters, a two-character
            // status and three commas. It assumes Tim and Sts have exactly those widths.
            int intPrefixLen = "1,yyyyMMddHHmmss,01,".Length;       // 登録フラグ + yyyyMMddHHmmss + 打刻種別
            Boolean blnRet    = false;

            if (!String.IsNullOrEmpty(strQueueCsv))
            {
                String[] queues = strQueueCsv.Split(',');

                // Only entries with flag 1 and at least four fields are parsed. Entries saved with
                // flag 0 always return false.
                if ((queues.Length > 3) && ("1".Equals(queues[QueueOrder.Regist])))
                {
                    if (queues.Length == 4)
                    {
                        Idm = splitQueue[QueueOrder.Idm] = queues[QueueOrder.Idm];
                        blnRet          = true;
                    }
                    else if (strQueueCsv.Length > intPrefixLen)
                    {
                        // More than four fields means Idm held commas, so Idm is taken as all text
                        // after the 20-character prefix. Example: 1,yyyyMMddHHmmss,01,DOM\a,b
                        // gives Idm DOM\a,b. An entry not longer than the prefix fails.
                        Tim = queues[QueueOrder.Tim];
                        Sts = queues[QueueOrder.Sts];
                        Idm          = splitQueue[QueueOrder.Idm] = strQueueCsv.Substring(intPrefixLen, (strQueueCsv.Length - intPrefixLen));
                        blnRet          = true;
                    }

                    if (blnRet)
                    {
                        Tim           = splitQueue[QueueOrder.Tim] = queues[QueueOrder.Tim];
                        Sts           = splitQueue[QueueOrder.Sts] = queues[QueueOrder.Sts];
                    }
                }
            }

            return blnRet;
        }

        /// <summary>
        /// Queue を分解して各ステータスに保持する
        /// </summary>
        /// <param name="strQueueCsv">00:Regist,01:Timestamp,02:Sts,03:IDM</param>
        /// <returns>結果</returns>
        public bool SplitQueueCsv(List<string> strQueueCsv)
        {
            // Parses each entry in turn with the same rules, writing Tim, Sts and Idm on this
            // object each time, so the values left are those of the last entry that parsed. blnRet
            // is never reset, so the result is true if any entry parsed, even when later ones did
            // not. A null list throws.
            int intPrefixLen = "1,yyyyMMddHHmmss,01,".Length;       // 登録フラグ + yyyyMMddHHmmss + 打刻種別
            Boolean blnRet    = false;

            foreach (String q in strQueueCsv)
            {
                if (!String.IsNullOrEmpty(q))
                {
                    String[] queues = q.Split(',');

                    if ((queues.Length > 3) && ("1".Equals(queues[QueueOrder.Regist])))
                    {
                        if (queues.Length == 4)
                        {
                            Idm    = queues[QueueOrder.Idm];
                            blnRet    = true;
                        }
                        else if (q.Length > intPrefixLen)
                        {
                            Tim          = queues[QueueOrder.Tim];
                            Sts          = queues[QueueOrder.Sts];
                            Idm          = q.Substring(intPrefixLen, (q.Length - intPrefixLen));
                            blnRet          = true;
                        }

                        if (blnRet)
                        {
                            Tim              = queues[QueueOrder.Tim];
                            Sts              = queues[QueueOrder.Sts];
                        }
                    }
                }
            }

            return blnRet;
        }
        #endregion

        #region on|off から 01|02 打刻種別判定
        /// <summary>
        /// on|off から 01|02 打刻種別判定
        /// </summary>
        /// <param name="strVal">on|off</param>
        /// <param name="strDefault">デフォルト</param>
        /// <returns>結果</returns>
        private string GetStsDvsn(string strVal, String strDefault = null)
        {
            // Matching is exact and case-sensitive, so ON or Start fall to the default case.
            // Example: logon gives 01 and end gives 02. An unknown or null value returns
            // strDefault unchanged, which is null when no default was passed.
            switch (strVal)
            {
                case "01":
                case "on":
                case "logon":
                case "start":
                    strDefault = "01";
                    break;
                case "02":
                case "off":
                case "end":
                case "logoff":
                    strDefault = "02";
                    break;
                case "99":
                    strDefault = "99";
                    break;
                default:
                    break;
            }
            return strDefault;
        }
        #endregion

        #region Assembly バージョン情報
        /// <summary>
        /// Assembly バージョン情報
        /// </summary>
        /// <returns>バージョン文字列</returns>
        private String GetAssemblyVersion()
        {
            // Falls back to UNKNOWN when there is no entry assembly, such as when the code is
            // hosted from unmanaged code, or when that assembly has no version.
            String stRet = UNKNOWN;

            if (System.Reflection.Assembly.GetEntryAssembly()?.GetName()?.Version?.ToString() is not null)
            {
                stRet = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
            }

            return stRet;
        }
        #endregion

        #region Assembly 部品名
        /// <summary>
        /// Assembly 部品名
        /// </summary>
        /// <returns>部品名</returns>
        private String GetAssemblyProduct()
        {
            // Falls back to a fixed product name when the entry assembly or its name is
            // unavailable. AppName feeds the User-Agent, the log and history file names and the
            // cleanup patterns.
            String stRet = "GarletroTime";

            if (System.Reflection.Assembly.GetEntryAssembly()?.GetName()?.Name is not null)
            {
                stRet = System.Reflection.Assembly.GetEntryAssembly().GetName().Name;
            }

            return stRet;
        }
        #endregion

        #region コンピューター名
        /// <summary>
        /// コンピューター名
        /// </summary>
        /// <returns>コンピューター名</returns>
        private String GetMachineName()
        {
            // UNKNOWN is kept only if Environment.MachineName returns null.
            String stRet = UNKNOWN;

            if (Environment.MachineName is not null)
            {
                stRet = Environment.MachineName;
            }

            return stRet;
        }
        #endregion

        #region ユーザードメイン名
        /// <summary>
        /// ユーザードメイン名
        /// </summary>
        /// <returns>ドメイン名</returns>
        private String GetUserDomainName()
        {
            uint sessionId;

            String?  stRet;

            // In Windows mode the domain comes from the active console session through
            // ClsWTService, not from the account running the process. WTSGetActiveConsoleSessionId
            // returns 0xFFFFFFFF when no session is attached, which the int cast turns into -1. A
            // null result concatenates as empty text when Idm is built.
            if (this.ExecuteMode == ExecuteMode.Windows)
            {
                sessionId = Win32Api.WTSGetActiveConsoleSessionId();

                // Windows Service 以外は、ドメイン名が取れない
                ClsWTService clsWTService = new ClsWTService();
                stRet  = clsWTService.GetDomainName((int)sessionId);
            }
            else
            {
                stRet = Environment.UserDomainName;
            }

            return stRet;
        }
        #endregion

        #region ユーザー名
        /// <summary>
        /// ユーザー名
        /// </summary>
        /// <returns>ユーザー名</returns>
        private String GetUserName()
        {
            uint   sessionId;
            String? stRet;

            // Uses the same session lookup as GetUserDomainName. Outside Windows mode the result
            // is the user running the process.
            if (this.ExecuteMode == ExecuteMode.Windows)
            {
                sessionId = Win32Api.WTSGetActiveConsoleSessionId();

                // Windows Service 以外は、ドメイン名が取れない
                ClsWTService clsWTService = new ClsWTService();

                stRet = clsWTService.GetUserName((int)sessionId);
            }
            else
            {
                stRet = Environment.UserName;
            }

            return stRet;
        }
        #endregion

        #region OS バージョンチェック
        /// <summary>
        /// OS バージョンチェック
        /// </summary>
        private void CheckOsVer()
        {
            OperatingSystem os = Environment.OSVersion;

            // OSバージョン
            this.OsVersion = Environment.OSVersion.VersionString;

            // OS
            if (os.Platform == PlatformID.Win32NT)
            {
                // OSビット
                string  arch  = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE", EnvironmentVariableTarget.Machine);
                // PROCESSOR_ARCHITECTURE is read from the machine-level environment. Null gives
                // 32bit, x86 gives 32bit:x86, and any other value, such as AMD64, gives 64bit plus
                // that value.
                if (arch == null)
                {
                    this.OsBit = "32bit";
                }
                else if (arch == "x86")
                {
                    this.OsBit = "32bit" + ":" + arch;
                }
                else
                {
                    this.OsBit = "64bit" + ":" + arch;
                }

                // OSメジャーバージョン
                this.OsMajorVersion = os.Version.Major;
            }
            else
            {
                // Non-NT platforms get 32bit and keep OsMajorVersion at its default of 10.
                this.OsBit = "32bit";
            }
        }
        #endregion

        #region 複製
        /// <summary>
        /// Clone
        /// </summary>
        /// <returns>コピーオブジェクト</returns>
        public ClsParam Clone()
        {
            // MemberwiseClone copies field values only, so the clone shares the queue lists,
            // cookie container, logger, crypt and registry helpers with the original. Changing Tim
            // or Sts on the clone does not affect the original, but clearing UnprocessedQueues
            // does.
            return (ClsParam) this.MemberwiseClone();
        }
        #endregion
    }
}
