/*
 * Logs on a Windows account with LogonUser and starts impersonating it on the current thread,
 * choosing the logon type from the execute mode, and separately asks WinHTTP which proxy a PAC
 * script selects for a URL. SafeTokenHandle wraps the token LogonUser returns so that disposing it
 * closes the token with CloseHandle. The impersonation context handed back stays active until the
 * caller undoes it.
 */
using TelneNor.Constants;
using TelneNor.Lib;
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Security.Principal;

namespace TelneNor.Utils
{
    /// <summary>
    /// 名称空間を統一するクラスのため戻り値にSystem.Security.Principal.を使用している
    /// </summary>
    public class ImpersobationUtil
    {
        #region 仮装ユーザーを返す

        /// <summary>
        ///  なりすますユーザーを取得
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="domainName"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public static System.Security.Principal.WindowsImpersonationContext GetImpersonationContext(string userName, string domainName, string password, AppEnum.ExecuteMode executeMode)
        {
            try
            {
                bool isOk;
                SafeTokenHandle safeTokenHandle;
                
                // A console run uses a service-type logon, while the other mode uses a
                // new-credentials logon, under which the thread keeps its local identity and the
                // supplied credentials are used for outbound network access.
                if (executeMode == Constants.AppEnum.ExecuteMode.Win32Console)
                {
                    // LOGON32_LOGON_SERVICE, LOGON32_PROVIDER_DEFAULT
                    isOk = Win32Api.LogonUser(userName, domainName, password, 5, 0, out safeTokenHandle);
                }
                else
                {
                    // LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_WINNT50
                    isOk = Win32Api.LogonUser(userName, domainName, password, 9, 3, out safeTokenHandle);
                }
                // A failed logon is reported as an ArgumentException whose message carries the
                // Win32 error code read right after the call.
                if (!isOk)
                {
                    throw new ArgumentException(string.Format("GetImpersonationContextの取得に失敗しました。 ErrorCode:{0}", Marshal.GetLastWin32Error()));
                }
                // Disposing closes this handle and the identity's duplicate of the token; the
                // thread keeps the token it impersonates, so impersonation continues after the
                // using block ends.
                using (safeTokenHandle)
                using (WindowsIdentity identity = new WindowsIdentity(safeTokenHandle.DangerousGetHandle()))
                {
                    // Impersonate switches the calling thread to the logged-on user; the caller
                    // must call Undo on the returned context to return that thread to its own
                    // identity.
                    return identity.Impersonate();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion

        #region プロキシーサーバーを取得

        /// <summary>
        /// PACからプロキシーサーバーを取得
        /// </summary>
        /// <param name="DestinationUrl"></param>
        /// <param name="PacUri">PACファイルのURL</param>
        /// <param name="errCode">エラーコード</param>
        /// <returns></returns>
        public static string GetProxyForUrlUsingPac(string DestinationUrl, string PacUri, ref int errCode)
        {
            // The session opened here is closed before the method returns on both the success and
            // the failure path.
            IntPtr Session = Win32Api.WinHttpOpen("User", 0, IntPtr.Zero, IntPtr.Zero, 0);
            Win32Api.WINHTTP_AUTOPROXY_OPTIONS AutoProxyOptions = new Win32Api.WINHTTP_AUTOPROXY_OPTIONS();
            Win32Api.WINHTTP_PROXY_INFO Result = new Win32Api.WINHTTP_PROXY_INFO();

            AutoProxyOptions.dwFlags = 2u; // WINHTTP_AUTOPROXY_CONFIG_URL
            AutoProxyOptions.dwAutoDetectFlags = 3u; // WINHTTP_AUTO_DETECT_TYPE_DHCP | WINHTTP_AUTO_DETECT_TYPE_DNS_A
            AutoProxyOptions.lpszAutoConfigUrl = PacUri;

            bool Bresult = Win32Api.WinHttpGetProxyForUrl(Session, DestinationUrl, ref AutoProxyOptions, ref Result);
            // The error code is read straight after the lookup because the WinHttpCloseHandle call
            // that follows could overwrite the thread's last-error value.
            errCode = Win32Api.GetLastError();
            Win32Api.WinHttpCloseHandle(Session);
            // On failure the method returns null and the caller has to inspect errCode; on success
            // it returns the proxy string WinHTTP filled in.
            if (Bresult)
            {
                return Result.lpszProxy;
            }
            return null;
        }
        #endregion
    }

    /// <summary>
    /// The private constructor leaves creation to the interop marshaler, which fills the handle
    /// through LogonUser's out parameter; base(true) makes the wrapper own the handle, and values
    /// of 0 or -1 count as invalid, so ReleaseHandle is not called for them.
    /// </summary>
    public sealed class SafeTokenHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        #region コンストラクタとデストラクタ.
        /// <summary>
        /// コンストラクタ
        /// </summary>
        private SafeTokenHandle() : base(true) { }

        /// <summary>
        /// ハンドルを解放する.
        /// </summary>
        /// <returns>成功したら「true」を返す.</returns>
        protected override bool ReleaseHandle()
        {
            // Returns CloseHandle's success flag; false tells the runtime the release failed.
            return Win32Api.CloseHandle(handle);
        }
        #endregion
    }
}
