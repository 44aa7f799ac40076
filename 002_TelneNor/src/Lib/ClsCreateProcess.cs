using System;
using System.Runtime.InteropServices;

namespace TelneNor.Lib
{
    public class ClsCreateProcess
    {
        public static bool StartProcess(string commandLine, out string message)
        {
            // This is set true once the process has been created. On any exception before that
            // point it stays false and message carries the error text.
            bool treatMent = false;
            var messageTxt = new System.Text.StringBuilder();
            nint hUserToken = default, hUserTokenDup = IntPtr.Zero;
            Win32Api.PROCESS_INFORMATION procInfo = default;
            Win32Api.STARTUPINFO startInfo = default;
            // This starts at 0 so the catch block can log with a session id even when the failure
            // happens before the console session is read.
            uint intSessionID = 0;

            try
            {
                intSessionID = Win32Api.WTSGetActiveConsoleSessionId();
                // WTSQueryUserToken succeeds only for a caller running as LocalSystem, and fails
                // when no user is signed in at the console session.
                if (!Win32Api.WTSQueryUserToken(intSessionID, out hUserToken))
                {
                    var errorMessageText = Marshal.GetLastWin32Error().ToString();
                    ClsLog.TerminalToMessageSend("Message", $"WtsApi32.WTSQueryUserToken Fail: GetLastWin32Error => {errorMessageText}", (int)intSessionID);
                    throw new System.ComponentModel.Win32Exception($"WtsApi32.WTSQueryUserToken Fail: GetLastWin32Error => {errorMessageText}");
                }

                Win32Api.SECURITY_ATTRIBUTES securityAttributes = new()
                {
                    Length = Marshal.SizeOf(new Win32Api.SECURITY_ATTRIBUTES()),
                };

                // 0x02000000 is MAXIMUM_ALLOWED. A primary token is required because
                // CreateProcessAsUser cannot start a process from an impersonation token.
                Win32Api.DuplicateTokenEx(hUserToken, 0x02000000, ref securityAttributes, Win32Api.SECURITY_IMPERSONATION_LEVEL.SecurityIdentification, Win32Api.TOKEN_TYPE.TokenPrimary, out hUserTokenDup);

                if (hUserTokenDup != IntPtr.Zero)
                {
                    // PrivilegeCount is 1, so each AdjustTokenPrivileges call enables exactly one
                    // privilege. That is why the lookup and adjust pair is repeated for each
                    // privilege name.
                    Win32Api.TOKEN_PRIVILEGES tokenPrivileges = new()
                    {
                        PrivilegeCount = 1,
                        Privileges = new Win32Api.LUID_AND_ATTRIBUTES()
                    };

                    tokenPrivileges.Privileges.Attributes = (uint)Win32Api.SE_PRIVILEGE_ATTRIBUTES.SE_PRIVILEGE_ENABLED;

                    ulong pLuid = 0;

                    // pLuid is reused: each lookup overwrites it before it is copied into the
                    // structure.
                    Win32Api.LookupPrivilegeValue(null, "SeAssignPrimaryTokenPrivilege", ref pLuid);
                    tokenPrivileges.Privileges.Luid = pLuid;
                    Win32Api.AdjustTokenPrivileges(hUserTokenDup, false, ref tokenPrivileges, 0, IntPtr.Zero, IntPtr.Zero);
                    Win32Api.LookupPrivilegeValue(null, "SeIncreaseQuotaPrivilege", ref pLuid);
                    tokenPrivileges.Privileges.Luid = pLuid;
                    Win32Api.AdjustTokenPrivileges(hUserTokenDup, false, ref tokenPrivileges, 0, IntPtr.Zero, IntPtr.Zero);


                    // cb must hold the structure size, or CreateProcessAsUser rejects the
                    // STARTUPINFO. A null lpDesktop lets the system choose the desktop.
                    startInfo.cb = Marshal.SizeOf(startInfo);
                    startInfo.lpReserved = null;
                    startInfo.lpDesktop = null;
                    startInfo.lpTitle = null;
                    startInfo.dwX = 0;
                    startInfo.dwY = 0;
                    startInfo.dwXSize = 0;
                    startInfo.dwYSize = 0;
                    startInfo.dwXCountChars = 0;
                    startInfo.dwYCountChars = 0;
                    startInfo.dwFillAttribute = 0;
                    startInfo.dwFlags = 0;
                    startInfo.wShowWindow = 0;
                    startInfo.cbReserved2 = 0;
                    startInfo.lpReserved2 = IntPtr.Zero;
                    startInfo.hStdInput = IntPtr.Zero;
                    startInfo.hStdOutput = IntPtr.Zero;
                    startInfo.hStdError = IntPtr.Zero;
                    procInfo.hProcess = IntPtr.Zero;
                    procInfo.hThread = IntPtr.Zero;
                    procInfo.dwProcessId = 0;
                    procInfo.dwThreadId = 0;

                    // NORMAL_PRIORITY_CLASS | CREATE_NEW_CONSOLE
                    int dwCreationFlags = 0x00000020 | 0x00000010;

                    // The block is built from the duplicated user token, so it holds that user's
                    // variables. The last argument makes it also inherit this process's
                    // environment.
                    var envLock = Win32Api.CreateEnvironmentBlock(out nint environmentBlockPtr, hUserTokenDup, true);
                    if (envLock)
                        dwCreationFlags |= 0x00000400; // CREATE_UNICODE_ENVIRONMENT
                    else
                    {
                        ClsLog.TerminalToMessageSend("Message", $"CreateEnvironmentBlock() FAILED (Last Error: {Marshal.GetLastWin32Error()})", (int)intSessionID);
                        environmentBlockPtr = IntPtr.Zero;
                        throw new System.ComponentModel.Win32Exception($"CreateEnvironmentBlock() FAILED (Last Error: {Marshal.GetLastWin32Error()})");
                    }



                    if (Win32Api.CreateProcessAsUser(hUserTokenDup, null, commandLine, IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero, null, ref startInfo, out procInfo))
                    {
                        treatMent = true;
                    }
                    else
                    {
                        ClsLog.TerminalToMessageSend("Message", $"CreateProcessAsUser() failed (Last Error: {Marshal.GetLastWin32Error()})", (int)intSessionID);
                        throw new System.ComponentModel.Win32Exception($"CreateProcessAsUser() failed (Last Error: {Marshal.GetLastWin32Error()})");
                    }

                    // INFINITE timeout, so this call blocks the calling thread until the started
                    // program exits; a program that never ends holds the caller here indefinitely.
                    Win32Api.WaitForSingleObject(procInfo.hProcess, 0xFFFFFFFF);

                    if (!Win32Api.DestroyEnvironmentBlock(environmentBlockPtr))
                    {
                        ClsLog.TerminalToMessageSend("Message", $"DestroyEnvironmentBlock() failed (Last Error: {Marshal.GetLastWin32Error()})", (int)intSessionID);
                        throw new System.ComponentModel.Win32Exception($"DestroyEnvironmentBlock() failed (Last Error: {Marshal.GetLastWin32Error()})");
                    }
                    treatMent = true;

                }
                else
                {
                    ClsLog.TerminalToMessageSend("Message", $"DuplicateTokenEx() failed (Last Error: {Marshal.GetLastWin32Error()})", (int)intSessionID);
                    throw new System.ComponentModel.Win32Exception($"DuplicateTokenEx() failed (Last Error: {Marshal.GetLastWin32Error()})");
                }


            }
            catch (System.Exception er)
            {
                ClsLog.TerminalToMessageSend("Message", $"[ClsCreateProcess.StartProcess()]エラーが発生しました。: {er.Message}", (int)intSessionID);
                messageTxt.AppendLine($"[ClsCreateProcess.StartProcess()]エラーが発生しました。: {er.Message}");
            }
            finally
            {
                // These handles are closed on every path, whether the call succeeded or threw.
                Win32Api.CloseHandle(hUserToken);
                Win32Api.CloseHandle(hUserTokenDup);
                Win32Api.CloseHandle(procInfo.hProcess);
                Win32Api.CloseHandle(procInfo.hThread);
            }

            // On success nothing was appended, so message is an empty string.
            message = messageTxt.ToString();
            return treatMent;
        }

    }
}
