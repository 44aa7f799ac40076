using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using TelneNor.Constants;
using TelneNor.Utils;

namespace TelneNor.Lib
{
    /// <summary>
    /// 打刻サーバー接続クラス
    /// 打刻は ServerUrlDakoku への HTTP リクエスト（cid, tid, idm, sts, tim, key）
    /// </summary>
    public class ClsSrvrConn
    {
        private readonly ClsParam objParam;

        public ClsSrvrConn(ClsParam objParam)
        {
            this.objParam = objParam;
        }

        /// <summary>
        /// 勤務開始打刻
        /// </summary>
        public int ClockingOnStart()
        {
            return ClockingOn("01", null, false);
        }

        /// <summary>
        /// 勤務終了打刻
        /// </summary>
        public int ClockingOnEnd()
        {
            return ClockingOn("02", null, false);
        }

        /// <summary>
        /// 未処理キューの再送（キューに登録された時刻で打刻する）
        /// </summary>
        public int ClockingOnAsync(string strQueue)
        {
            return ClockingOn(null, strQueue, true);
        }

        /// <summary>
        /// 打刻
        /// </summary>
        /// <param name="strSts">打刻種別（キューの再送では使わない）</param>
        /// <param name="strQueue">再送する未処理キュー（新しい打刻は null）</param>
        /// <param name="blnIsResend">キューからの再送（失敗してもキューに再登録しない）</param>
        /// <returns>ExitCode</returns>
        public int ClockingOn(string strSts, string strQueue, bool blnIsResend)
        {
            string procName = "[" + GetType().Name + ".ClockingOn()] ";
            string strTim = objParam.Tim;
            if (strQueue == null)
            {
                objParam.Sts = strSts;
                objParam.Tim = DateUtil.GetFormatedDate("yyyyMMddHHmmss");
            }
            else if (!objParam.SplitQueueCsv(strQueue, out string[] _))
            {
                objParam.ObjLog.Error(procName + "未処理キューの形式が正しくありません。：" + strQueue);
                return ExitCode.Error;
            }

            // 認証トークンは打刻時刻から作るので、時刻が変わったら作り直す
            if (strTim != objParam.Tim)
            {
                string strUserName = objParam.Idm.Substring(objParam.Idm.LastIndexOf('\\') + 1);
                objParam.LicenseKey = objParam.Encrypt("key" + objParam.Cid, objParam.GetTokenValue(strUserName, objParam.Tim));
            }

            string strQuery = string.Join("&", new[]
            {
                "cid=" + Uri.EscapeDataString(objParam.Cid),
                "tid=" + Uri.EscapeDataString(objParam.Tid),
                "idm=" + Uri.EscapeDataString(objParam.Idm),
                "sts=" + Uri.EscapeDataString(objParam.Sts ?? ""),
                "tim=" + Uri.EscapeDataString(objParam.Tim),
                "key=" + Uri.EscapeDataString(objParam.LicenseKey),
            });
            if (!string.IsNullOrEmpty(objParam.UrlParam))
            {
                strQuery += "&" + objParam.UrlParam;
            }

            string strRequest = objParam.HttpMethod + " " + objParam.ServerUrlDakoku + " HTTP/" + objParam.HttpVersion + Environment.NewLine + strQuery;
            if (objParam.IsDryRun)
            {
                objParam.ObjLog.Info(procName + "DRYRUN：送信しません。" + objParam.StsName + Environment.NewLine + strRequest);
                return ExitCode.OK;
            }
            if (objParam.IsWebClientLog)
            {
                objParam.ObjLog.Debug(procName + "REQUEST：" + Environment.NewLine + strRequest);
            }

            for (int intTry = 0; ; intTry++)
            {
                try
                {
                    string strAnswer = Send(strQuery);
                    if (objParam.IsWebClientLog)
                    {
                        objParam.ObjLog.Debug(procName + "RESPONSE：" + Environment.NewLine + strAnswer);
                    }
                    strAnswer = StringUtil.RemoveHtmlTag(strAnswer, objParam.IsRemoveTags).Trim();
                    objParam.ObjLog.Info(procName + "打刻しました。" + objParam.StsName + " " + DateUtil.GetDateEn(objParam.Tim) + " " + objParam.Idm + Environment.NewLine + strAnswer);
                    objParam.ObjLog.WriteHistory(string.Join(",", DateUtil.GetDateEn(objParam.Tim), objParam.StsName, objParam.Cid, objParam.Tid, objParam.Idm, strAnswer.Replace("\n", " ")));
                    return ExitCode.OK;
                }
                catch (WebException ex)
                {
                    string strReason = ex.Message;
                    if (ex.Response != null)
                    {
                        using (var reader = new StreamReader(ex.Response.GetResponseStream()))
                        {
                            strReason += " " + StringUtil.RemoveHtmlTag(reader.ReadToEnd(), objParam.IsRemoveTags).Trim();
                        }
                    }
                    objParam.ObjLog.Warn(procName + "打刻サーバーへの接続に失敗しました。(" + (intTry + 1) + "/" + (objParam.RetryNum + 1) + ") " + objParam.StsName + " : " + strReason);
                    if (intTry >= objParam.RetryNum)
                    {
                        break;
                    }
                    Thread.Sleep(objParam.RetryWait);
                }
            }

            objParam.ObjLog.Error(procName + "打刻に失敗しました。" + objParam.StsName + " " + DateUtil.GetDateEn(objParam.Tim) + " " + objParam.Idm + Environment.NewLine + "URL：" + objParam.ServerUrlDakoku);
            if (!blnIsResend)
            {
                objParam.SaveQueue(true, objParam.Sts);
            }
            return ExitCode.Error;
        }

        private string Send(string strQuery)
        {
            bool isGet = "GET".Equals(objParam.HttpMethod, StringComparison.OrdinalIgnoreCase);
            var request = (HttpWebRequest)WebRequest.Create(isGet ? objParam.ServerUrlDakoku + "?" + strQuery : objParam.ServerUrlDakoku);
            request.Method = isGet ? "GET" : "POST";
            request.ProtocolVersion = "1.0".Equals(objParam.HttpVersion) ? HttpVersion.Version10 : HttpVersion.Version11;
            request.UserAgent = objParam.UserAgent;
            request.Timeout = objParam.Timeout;
            request.CookieContainer = objParam._objCookie;
            request.Proxy = objParam.IsProxy ? new WebProxy(objParam.Proxy) : null;
            if (!isGet)
            {
                byte[] body = Encoding.GetEncoding(objParam.UrlEncoding).GetBytes(strQuery);
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = body.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding(objParam.HtmlEncoding)))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
