/*
 * Launches a command line in the active console user's session and blocks until that process
 * exits; the calling process needs LocalSystem rights. StartProcess takes the console session's
 * user token, duplicates it as a primary token, enables two privileges on the copy, builds that
 * user's environment block and passes both to CreateProcessAsUser. Each failing step reports
 * through ClsLog.TerminalToMessageSend with the session id and throws a Win32Exception, which the
 * catch turns into the out message. The finally block closes the token and process handles.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace TelneNor.Lib
{
    public class ClsCreateProcess
    {
        /// <summary>
        /// プロセス起動
        /// </summary>
        /// <param name="commandLine"></param>
        /// <returns></returns>
        public static bool StartProcess(string commandLine, out string message)
        {
            // Becomes true once CreateProcessAsUser succeeds; message stays empty unless an
            // exception is caught.
            bool bSuccess = false;
            StringBuilder stringBuilder = new StringBuilder();

            // Start at zero so the finally block has a defined value to pass to CloseHandle even
            // when a step fails before assigning them.
            IntPtr wtstoken = IntPtr.Zero;
            IntPtr duplicateToken = IntPtr.Zero;
            Win32Api.PROCESS_INFORMATION pi = new Win32Api.PROCESS_INFORMATION();
            Win32Api.STARTUPINFO si = new Win32Api.STARTUPINFO();

            // Declared outside try so the catch can pass it to TerminalToMessageSend; it stays 0
            // if the first call throws.
            uint sessionId = 0;

            try
            {
                sessionId = Win32Api.WTSGetActiveConsoleSessionId();
                // http://msdn.microsoft.com/en-us/library/aa382916(v=VS.85).aspx
                // This function requires that the calling process be in the LocalSystem account. 
                // It also requires that the calling process have the SE_TCB_NAME privilege
                if (!Win32Api.WTSQueryUserToken(sessionId, out wtstoken))
                {
                    // Read straight after the failed call so the logging that follows cannot
                    // overwrite the error code.
                    string str = Marshal.GetLastWin32Error().ToString();
                    ClsLog.TerminalToMessageSend("Message", "WtsApi32.WTSQueryUserToken Fail: GetLastWin32Error => " + str, (int)sessionId);
                    throw new System.ComponentModel.Win32Exception("WtsApi32.WTSQueryUserToken Fail: GetLastWin32Error => " + str);
                }

                Win32Api.SECURITY_ATTRIBUTES sa = new Win32Api.SECURITY_ATTRIBUTES();
                // The native side expects Length to hold the structure's own size.
                sa.Length = Marshal.SizeOf(sa);

                // The return value is not examined; the zero check on duplicateToken below decides
                // success. CreateProcessAsUser requires a primary token, hence TokenPrimary.
                Win32Api.DuplicateTokenEx(
                    wtstoken,
                    0x02000000, // MaximumAllowed
                    ref sa,
                    Win32Api.SECURITY_IMPERSONATION_LEVEL.SecurityIdentification,
                    Win32Api.TOKEN_TYPE.TokenPrimary,
                    out duplicateToken);

                if (duplicateToken != IntPtr.Zero)
                {
                    // Each AdjustTokenPrivileges call enables one privilege; the struct is reused
                    // and only Luid is swapped between the two calls.
                    Win32Api.TOKEN_PRIVILEGES tokenPrivileges = new Win32Api.TOKEN_PRIVILEGES();
                    tokenPrivileges.PrivilegeCount = 1;
                    tokenPrivileges.Privileges = new Win32Api.LUID_AND_ATTRIBUTES();
                    tokenPrivileges.Privileges.Attributes = 2; //SE_PRIVILEGE_ENABLED
                    UInt64 Luid = 0;

                    // Neither the lookups nor the adjustments are checked, so process creation
                    // goes ahead whatever their outcome.
                    Win32Api.LookupPrivilegeValue(null, "SeAssignPrimaryTokenPrivilege", ref Luid);
                    tokenPrivileges.Privileges.Luid = Luid;
                    Win32Api.AdjustTokenPrivileges(duplicateToken, false, ref tokenPrivileges, 0, IntPtr.Zero, IntPtr.Zero);

                    Win32Api.LookupPrivilegeValue(null, "SeIncreaseQuotaPrivilege", ref Luid);
                    tokenPrivileges.Privileges.Luid = Luid;
                    Win32Api.AdjustTokenPrivileges(duplicateToken, false, ref tokenPrivileges, 0, IntPtr.Zero, IntPtr.Zero);

                    // cb must carry the structure size; every other field is zeroed or nulled so
                    // defaults apply.
                    si.cb = Marshal.SizeOf(si);
                    si.lpReserved = null;
                    si.lpDesktop = null;
                    si.lpTitle = null;
                    si.dwX = 0;
                    si.dwY = 0;
                    si.dwXSize = 0;
                    si.dwYSize = 0;
                    si.dwXCountChars = 0;
                    si.dwYCountChars = 0;
                    si.dwFillAttribute = 0;
                    si.dwFlags = 0;
                    si.wShowWindow = 0; //SW_HIDE(0);
                    si.cbReserved2 = 0;
                    si.lpReserved2 = IntPtr.Zero;
                    si.hStdInput = IntPtr.Zero;
                    si.hStdOutput = IntPtr.Zero;
                    si.hStdError = IntPtr.Zero;

                    pi.hProcess = IntPtr.Zero;
                    pi.hThread = IntPtr.Zero;
                    pi.dwProcessId = 0;
                    pi.dwThreadId = 0;

                    uint dwCreationFlags = 0x00000010 | 0x00000020; // NewConsole | NormalPriorityClass
                    IntPtr envBlock;
                    // Builds the environment of the duplicated user's token; passing true also
                    // merges the current process's environment.
                    if (Win32Api.CreateEnvironmentBlock(out envBlock, duplicateToken, true))
                    {
                        // CreateEnvironmentBlock produces a Unicode block, so CreateProcessAsUser
                        // must be told so through this flag.
                        dwCreationFlags |= 0x00000400; // UnicodeEnvironment
                    }
                    else
                    {
                        ClsLog.TerminalToMessageSend("Message", string.Format("CreateEnvironmentBlock() FAILED (Last Error: {0})", Marshal.GetLastWin32Error()), (int)sessionId);
                        // Cleared before throwing, so no block is left to destroy on this path.
                        envBlock = IntPtr.Zero;
                        throw new Win32Exception(string.Format("CreateEnvironmentBlock() FAILED (Last Error: {0})", Marshal.GetLastWin32Error()));
                    }

                    // The flags and the user's environment block prepared above are applied to this
                    // call.
                    if (Win32Api.CreateProcessAsUser(duplicateToken,
                        null,
                        commandLine,
                        IntPtr.Zero,
                        IntPtr.Zero,
                        false,    // bINHERIT_HANDLES
                        dwCreationFlags,
                        envBlock,
                        null,
                        ref si,
                        out pi))
                    {
                        // Set as soon as the process exists; if a later step throws, the method
                        // still returns true, but with a non-empty message.
                        bSuccess = true;
                    }
                    else
                    {
                        ClsLog.TerminalToMessageSend("Message", string.Format("CreateProcessAsUser() failed (Last Error: {0})", Marshal.GetLastWin32Error()), (int)sessionId);
                        // Freed here because the DestroyEnvironmentBlock call after the wait is
                        // not reached on this path.
                        Win32Api.DestroyEnvironmentBlock(envBlock);
                        throw new Win32Exception(string.Format("CreateProcessAsUser() failed (Last Error: {0})", Marshal.GetLastWin32Error()));
                    }

                    // Object(プロセス)の終了を待ちます。
                    Win32Api.WaitForSingleObject(
                      pi.hProcess,
                      0xFFFFFFFF //INFINITE
                    );

                    // Runs only after the infinite wait, so the calling thread stays blocked, with
                    // no timeout, until the launched process ends.
                    if (!Win32Api.DestroyEnvironmentBlock(envBlock))
                    {
                        ClsLog.TerminalToMessageSend("Message", string.Format("DestroyEnvironmentBlock() failed (Last Error: {0})", Marshal.GetLastWin32Error()), (int)sessionId);
                        throw new Win32Exception(string.Format("DestroyEnvironmentBlock() failed (Last Error: {0})", Marshal.GetLastWin32Error()));
                    }

                    bSuccess = true;
                }
                else
                {
                    // The zero token from DuplicateTokenEx lands here; the error is read after the
                    // call and reported like the other failures.
                    ClsLog.TerminalToMessageSend("Message", string.Format("DuplicateTokenEx() failed (Last Error: {0})", Marshal.GetLastWin32Error()), (int)sessionId);
                    throw new Win32Exception(string.Format("DuplicateTokenEx() failed (Last Error: {0})", Marshal.GetLastWin32Error()));
                }
            }
            catch (Exception ex)
            {
                // Catches every exception, including the Win32Exceptions thrown above; the text is
                // both sent to the session and returned through message.
                ClsLog.TerminalToMessageSend("Message", "[ClsCreateProcess.StartProcess()]エラーが発生しました。: " + ex.Message, (int)sessionId);
                stringBuilder.AppendLine("[ClsCreateProcess.StartProcess()]エラーが発生しました。: " + ex.Message);
            }
            finally
            {
                // Runs on every path, including the early failure when only wtstoken may have been
                // set.
                Win32Api.CloseHandle(wtstoken);
                Win32Api.CloseHandle(duplicateToken);
                Win32Api.CloseHandle(pi.hProcess);
                Win32Api.CloseHandle(pi.hThread);
            }

            // Empty on success; holds one line per caught error otherwise.
            message = stringBuilder.ToString();
            return bSuccess;
        }
    }
}
