using System;
using System.Runtime.InteropServices;  

/// <summary>
/// Declarations for logon and impersonation in Windows. LogonUser is declared with SetLastError, so
/// the runtime keeps its error code for the caller (Marshal.GetLastWin32Error).
/// </summary>
public static class Win32Imports
{
    [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool LogonUser(String userName,
            String domain, String password, int logonType, int logonProvider, out IntPtr token);
    [DllImport("advapi32.dll")]
    public static extern bool RevertToSelf();
    [DllImport("Kernel32.dll")]  
    public static extern int GetLastError();
}
