using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace TelneNor.Lib
{
    /// <summary>
    /// ターミナルサービス（WTS）のセッション管理クラス
    /// </summary>
    public class ClsWTService
    {
        /// <summary>
        /// ログオン中のセッション（セッションID → DOMAIN\user）
        /// </summary>
        public Hashtable Sessions { get; } = Hashtable.Synchronized(new Hashtable());

        /// <summary>
        /// ユーザーがログオンしているセッションを取得する
        /// </summary>
        public void GetSessionList()
        {
            if (!Win32Api.WTSEnumerateSessions(IntPtr.Zero, 0, 1, out IntPtr ppSessionInfo, out int count))
            {
                return;
            }
            try
            {
                int size = Marshal.SizeOf(typeof(Win32Api.WTS_SESSION_INFO));
                for (int i = 0; i < count; i++)
                {
                    var info = (Win32Api.WTS_SESSION_INFO)Marshal.PtrToStructure(ppSessionInfo + i * size, typeof(Win32Api.WTS_SESSION_INFO));
                    AddSession(info.SessionID);
                }
            }
            finally
            {
                Win32Api.WTSFreeMemory(ppSessionInfo);
            }
        }

        /// <summary>
        /// セッションを追加する（ユーザーのいないセッションは追加しない）
        /// </summary>
        public void AddSession(int sessionId)
        {
            string userName = GetUserName(sessionId);
            if (!string.IsNullOrEmpty(userName))
            {
                Sessions[sessionId] = GetDomainName(sessionId) + "\\" + userName;
            }
        }

        /// <summary>
        /// セッションを削除する
        /// </summary>
        public void DeleteSession(int sessionId)
        {
            Sessions.Remove(sessionId);
        }

        /// <summary>
        /// セッションのドメイン名
        /// </summary>
        public string GetDomainName(int sessionId)
        {
            return QuerySessionInformation(sessionId, Win32Api.WTS_INFO_CLASS.WTSDomainName);
        }

        /// <summary>
        /// セッションのユーザー名
        /// </summary>
        public string GetUserName(int sessionId)
        {
            return QuerySessionInformation(sessionId, Win32Api.WTS_INFO_CLASS.WTSUserName);
        }

        private static string QuerySessionInformation(int sessionId, Win32Api.WTS_INFO_CLASS infoClass)
        {
            if (!Win32Api.WTSQuerySessionInformation(IntPtr.Zero, sessionId, infoClass, out IntPtr buffer, out int _))
            {
                return "";
            }
            try
            {
                return Marshal.PtrToStringAuto(buffer) ?? "";
            }
            finally
            {
                Win32Api.WTSFreeMemory(buffer);
            }
        }
    }
}
