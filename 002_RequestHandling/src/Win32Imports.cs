using System;
using System.Runtime.InteropServices;  

/// <summary>
/// Declarations for logon and impersonation in Windows. Without SetLastError, GetLastError may not
/// return the error from these calls.
/// </summary>
public static class Win32Imports
{
    [DllImport("advapi32.dll")]
        public static extern bool LogonUser(String userName,
            String domain, String password, int logonType, int logonProvider, out IntPtr token);
    [DllImport("advapi32.dll")]
    public static extern bool RevertToSelf();
    [DllImport("Kernel32.dll")]  
    public static extern int GetLastError();
}
