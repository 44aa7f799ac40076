/*
 * Checks whether the machine has internet access through the Windows connection profile, traces
 * the route to an address with ICMP echo requests of rising TTL, and runs a one-off test punch.
 * TestStamping ties these together: it builds the settings and log objects from the arguments,
 * skips the test when GetNetworkConnectivity reports no internet, logs a summary of the effective
 * settings, then sends the punch through ClsSrvrConn and stores the outcome in the process exit
 * code. The target address, hop limit and timeout come from the shared NetworkCheck constants.
 */
using TelneNor.Constants;
using Windows.Networking.Connectivity;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Diagnostics;
using System.Net.Sockets;

namespace TelneNor.Utils
{
    public class NetworkUtil
    {
        /// <summary>
        /// ネットワーク接続（状態）判定
        /// </summary>
        /// <param name="message">ユーザメッセージ</param>
        /// <returns>接続OKならtrue</returns>
        public static bool GetNetworkConnectivity(out string message)
        {
            // A null profile means Windows has no connection profile for internet traffic, which
            // is treated the same as having no network at all.
            var profile = NetworkInformation.GetInternetConnectionProfile();

            NetworkConnectivityLevel connectivityLevel;
            var isOk = false;
            var isTracert = false;

            if (profile == null)
            {
                message = "端末がネットワークに接続されていません。LANケーブルが抜けていないか、Wi-FiがOFFになっていないか確認してください。";
                connectivityLevel = NetworkConnectivityLevel.None;
            }
            else {
                connectivityLevel = profile.GetNetworkConnectivityLevel();

                // Only InternetAccess counts as success; the local-only and constrained levels
                // return false with a message naming the state found, and message is assigned on
                // every branch as the out parameter requires.
                switch (connectivityLevel)
                {
                    case NetworkConnectivityLevel.InternetAccess:
                        message = "端末がインターネットに接続されました。";
                        isOk = true;
                        break;
                    case NetworkConnectivityLevel.LocalAccess:
                        message = "端末がローカルネットワークに接続されていますが、インターネットには接続されていません。";
                        break;
                    case NetworkConnectivityLevel.ConstrainedInternetAccess:
                        message = "端末が制限されたネットワークに接続されました。インターネットには接続されていません。";
                        break;
                    case NetworkConnectivityLevel.None:
                    default:
                        message = "端末がネットワークに接続されていません。LANケーブルが抜けていないか、Wi-FiがOFFになっていないか確認してください。";
                        break;
                }
            }

            if (isTracert)
            {
                message += "ネットワークの経路状況を確認してください。" + Environment.NewLine;
                foreach (var entry in Tracert(NetworkCheck.IPAddress, NetworkCheck.MaxHops, NetworkCheck.Timeout))
                {
                    message += entry + Environment.NewLine;
                }
            }
            return isOk;
        }

        /// <summary>
        /// ネットワーク到達性テスト
        /// </summary>
        /// <returns></returns>
        static bool Pinging()
        {
            using var ping = new Ping();
            return ping.Send(
                NetworkCheck.IPAddress,
                NetworkCheck.Timeout,
                new byte[32],
                new PingOptions()).Status == IPStatus.Success;
        }

        /// <summary>
        /// ネットワーク経路参照
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <param name="maxHops"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public static IEnumerable<TracertEntry> Tracert(string ipAddress, int maxHops, int timeout)
        {
            // Because this method is an iterator, the address check and its ArgumentException run
            // only when enumeration begins, not when Tracert is called.
            IPAddress parsedAddress;
            if (!IPAddress.TryParse(ipAddress, out parsedAddress))
            {
                throw new ArgumentException(string.Format("IPアドレスが正しくありません。：{0}", ipAddress));
            }

            // The Ping is disposed when enumeration finishes or when the caller disposes the
            // enumerator early.
            using var ping = new Ping();
            // The first probe goes out with TTL 1, the don't-fragment flag set and a one-byte
            // payload; each later probe gets a TTL one higher, so a reply, if one comes, names the
            // hop at which that probe expired.
            var pingOptions = new PingOptions(1, true);
            var pingReplyTime = new Stopwatch();
            var buffer = new byte[1];

            PingReply reply;
            do
            {
                // The stopwatch is stopped right after Send, so the reverse DNS lookup below is
                // not counted in the hop's reply time.
                pingReplyTime.Start();
                reply = ping.Send(parsedAddress, timeout, buffer, pingOptions);
                pingReplyTime.Stop();

                var hostname = string.Empty;
                // A reverse lookup failure raises SocketException, which is swallowed so the hop
                // is still reported with an empty host name; a null reply address is shown as
                // "N/A".
                if (reply.Address != null)
                {
                    try
                    {
                        hostname = Dns.GetHostEntry(reply.Address).HostName;
                    }
                    catch (SocketException)
                    { }
                }

                // HopID takes the TTL before it is incremented, so hop numbers run 1, 2, 3 and
                // onward.
                yield return new TracertEntry()
                {
                    HopID = pingOptions.Ttl,
                    Address = reply.Address == null ? "N/A" : reply.Address.ToString(),
                    Hostname = hostname,
                    ReplyTime = pingReplyTime.ElapsedMilliseconds,
                    ReplyStatus = reply.Status
                };

                // Resetting the stopwatch makes each entry's time cover only its own probe. With
                // maxHops 3 and a target that never answers, TTLs 1, 2 and 3 yield three entries,
                // then Ttl becomes 4 and the loop ends; a Success reply ends the trace at the
                // target, and the do-while yields at least one entry even when maxHops is below 1.
                pingOptions.Ttl++;
                pingReplyTime.Reset();
            } while (reply.Status != IPStatus.Success && pingOptions.Ttl <= maxHops);
        }

        /// <summary>
        /// 打刻テスト
        /// </summary>
        /// <param name="args"></param>
        public static void TestStamping(string[] args)
        {
            // The exit code starts as ExitCode.Exception and is changed only by the no-network
            // skip or by the punch result, so every exception path leaves it at that failure
            // value.
            int optCode = ExitCode.Exception;
            Lib.ClsParam cParam = null;
            try
            {
                // The log and parameter objects reference each other: the log is created first,
                // handed to ClsParam, then given the parameter object back, and both run in
                // WindowsService mode.
                Lib.ClsLog log = new Lib.ClsLog
                {
                    ExecuteMode = AppEnum.ExecuteMode.WindowsService
                };
                cParam = new Lib.ClsParam(AppEnum.ExecuteMode.WindowsService)
                {
                    ObjLog = log,
                    IsAsync = true
                };
                log.ObjParam = cParam;

                // GetArgs fills the settings from the arguments; when it returns false, any ErrMsg
                // it left is logged before the generic failure message.
                if (cParam.GetArgs(args))
                {
                    string message;
                    // Lack of internet access is not treated as a failure: the test is skipped
                    // with an informational log and exit code OK.
                    if (!NetworkUtil.GetNetworkConnectivity(out message))
                    {
                        cParam.ObjLog.Info(string.Format("LOGON/LOGOFF監視機能の打刻テストは実行されません。{0} ", Environment.NewLine + message));
                        optCode = ExitCode.OK;
                    }
                    else
                    {
                        try
                        {
                            StringBuilder sb = new StringBuilder();
                            sb.AppendLine("LOGON/LOGOFF監視機能の打刻テストを開始しました。");
                            sb.AppendLine("URL\t：" + cParam.ServerUrlDakoku);
                            sb.AppendLine("CID\t：" + cParam.Cid);
                            sb.AppendLine("端末名\t\t：" + cParam.Tid);
                            sb.AppendLine("ログレベル\t：" + cParam.ObjLog.LogLevelName.ToUpper());
                            sb.AppendLine("通知レベル\t：" + cParam.ObjLog.NotifyLevelName.ToUpper());
                            sb.AppendLine("接続TIMEOUT\t：" + cParam.Timeout.ToString() + " ミリ秒");
                            sb.AppendLine("終了待ち\t\t：" + cParam.StopWait.ToString() + " 秒");
                            // The log and history folders appear only when writing to them is
                            // enabled, and the SMTP details only when mail notification is on,
                            // with the server and port lines omitted when the server is empty or
                            // the port is not positive.
                            if (cParam.ObjLog.IsLogWrite)
                            {
                                sb.AppendLine("ログ\t：" + cParam.ObjLog.LogWriteFolder);
                            }
                            if (cParam.ObjLog.IsHistoryWrite)
                            {
                                sb.AppendLine("履歴\t：" + cParam.ObjLog.HistoryWriteFolder);
                            }
                            if (cParam.ObjLog.IsEvntlog)
                            {
                                sb.AppendLine("イベントログ出力\t：有効");
                            }
                            else
                            {
                                sb.AppendLine("イベントログ出力\t：無効");
                            }

                            if (cParam.ObjLog.IsNotifyPopup)
                            {
                                sb.AppendLine("ポップアップ通知\t：有効");
                            }
                            else
                            {
                                sb.AppendLine("ポップアップ通知\t：無効");
                            }
                            if (cParam.ObjLog.IsNotifyMail)
                            {
                                sb.AppendLine("メール通知\t\t：有効");
                                if (!string.IsNullOrEmpty(cParam.ObjLog.SmtpServer))
                                {
                                    sb.AppendLine("SMTPサーバー：" + cParam.ObjLog.SmtpServer);
                                }
                                if (cParam.ObjLog.SmtpPort > 0)
                                {
                                    sb.AppendLine("ポート番号：" + cParam.ObjLog.SmtpPort.ToString());
                                }
                                if (cParam.ObjLog.SmtpSsltls)
                                {
                                    sb.AppendLine("SSL/TLS\t\t：有効");
                                }
                                else
                                {
                                    sb.AppendLine("SSL/TLS\t\t：無効");
                                }
                                if (cParam.ObjLog.SmtpAuth)
                                {
                                    sb.AppendLine("SMTP認証\t\t：有効");
                                }
                                else
                                {
                                    sb.AppendLine("SMTP認証\t\t：無効");
                                }
                            }
                            else
                            {
                                sb.AppendLine("メール通知\t：無効");
                            }
                            // The proxy lines appear only when IsProxy is set, and the server line
                            // only when a server name is present.
                            if (cParam.IsProxy)
                            {
                                sb.AppendLine("プロキシ\t\t：有効");
                                if (!string.IsNullOrEmpty(cParam.ProxyServer))
                                {
                                    sb.AppendLine("プロキシサーバー：" + cParam.ProxyServer);
                                }
                            }
                            sb.AppendLine("UserAgent       ：" + cParam.UserAgent);
                            sb.AppendLine("HTTP METHOD     ：" + cParam.HttpMethod);
                            sb.AppendLine("HTTP VERSION    ：" + cParam.HttpVersion);
                            sb.AppendLine("OS              ：" + cParam.OsVersion + " (" + cParam.OsBit + ")");
                            sb.AppendLine("APP             ：" + cParam.AppName + " " + cParam.AppVersion);
                            sb.AppendLine(".NET Framework  ：" + System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription);
                            // The whole summary is logged as one Info entry before any request is
                            // sent, so it is present even when the punch fails.
                            cParam.ObjLog.Info(sb.ToString());
                            Lib.ClsSrvrConn cSrvrConn = new Lib.ClsSrvrConn(cParam);
                            // ClockingOn's return code becomes the exit code directly; anything
                            // other than ExitCode.OK is logged as a failure that points back to
                            // earlier error entries.
                            optCode = cSrvrConn.ClockingOn("99", null, false);
                            if (optCode == ExitCode.OK)
                            {
                                cParam.ObjLog.Info("打刻テスト成功");
                            }
                            else
                            {
                                cParam.ObjLog.Error("打刻テスト失敗" + Environment.NewLine + "このログより前のログでエラーに関するログが出力されていないか確認してください。", null);
                            }
                        }
                        catch (Exception exp)
                        {
                            // An exception during the test is logged with its message and
                            // exception object, and optCode keeps its failure value.
                            string errMessage = "打刻テスト失敗" + Environment.NewLine + "システムエラーが発生しました。" + exp.Message;
                            cParam.ObjLog.Error(errMessage, exp);
                        }
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(cParam.ErrMsg))
                    {
                        cParam.ObjLog.Error(cParam.ErrMsg, null);
                    }

                    cParam.ObjLog.Error("打刻テスト失敗" + Environment.NewLine + "このログより前のログでエラーに関するログが出力されていないか確認してください。", null);
                }
            }
            catch (Exception exp)
            {
                string errMessage = "打刻テスト失敗" + Environment.NewLine + "打刻テストでシステムエラーが発生しました。" + exp.Message;
                // cParam is still null if the failure happened before ClsParam was assigned, so
                // the null-conditional skips logging in that case instead of throwing again.
                cParam?.ObjLog.Error(errMessage, exp);
            }
            // Setting Environment.ExitCode does not end the process; it only sets the code
            // reported when the process exits.
            Environment.ExitCode = optCode;
        }
    }
}
