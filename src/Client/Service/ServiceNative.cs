using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace ObvaRio.Client.Service;

/// <summary>서비스·토큰·프로세스를 다루는 Win32 선언 (64비트 Windows 기준).</summary>
internal static class ServiceNative
{
    // ── 서비스 상태와 제어 ───────────────────────────────────────
    public const uint SERVICE_WIN32_OWN_PROCESS = 0x10;
    /// <summary>
    /// SERVICE_STATUS.dwCurrentState values from winsvc.h.
    /// </summary>
    public const uint SERVICE_STOPPED = 1;
    public const uint SERVICE_START_PENDING = 2;
    public const uint SERVICE_STOP_PENDING = 3;
    public const uint SERVICE_RUNNING = 4;
    public const uint SERVICE_ACCEPT_STOP = 0x1;
    public const uint SERVICE_ACCEPT_SHUTDOWN = 0x4;
    /// <summary>
    /// Without this flag in dwControlsAccepted, SERVICE_CONTROL_SESSIONCHANGE is never delivered.
    /// </summary>
    public const uint SERVICE_ACCEPT_SESSIONCHANGE = 0x80;
    public const uint SERVICE_CONTROL_STOP = 1;
    public const uint SERVICE_CONTROL_SHUTDOWN = 5;
    public const uint SERVICE_CONTROL_SESSIONCHANGE = 0xE;
    /// <summary>
    /// This is the eventType passed to HandlerEx with SERVICE_CONTROL_SESSIONCHANGE, not a control
    /// code.
    /// </summary>
    public const uint WTS_SESSION_LOGOFF = 6;
    /// <summary>
    /// HandlerEx returns this for controls it does not handle.
    /// </summary>
    public const uint ERROR_CALL_NOT_IMPLEMENTED = 120;

    // ── 서비스 관리자 (설치·제거) ────────────────────────────────
    public const uint SC_MANAGER_CONNECT = 0x1;
    public const uint SC_MANAGER_CREATE_SERVICE = 0x2;
    public const uint SERVICE_QUERY_STATUS = 0x4;
    public const uint SERVICE_START = 0x10;
    public const uint SERVICE_STOP = 0x20;
    /// <summary>
    /// Includes STANDARD_RIGHTS_REQUIRED (0xF0000) plus every service-specific right (0x1FF).
    /// </summary>
    public const uint SERVICE_ALL_ACCESS = 0xF01FF;
    public const uint DELETE = 0x10000;
    public const uint SERVICE_AUTO_START = 2;
    public const uint SERVICE_ERROR_NORMAL = 1;
    public const uint SERVICE_CONFIG_DESCRIPTION = 1;
    public const uint SERVICE_CONFIG_FAILURE_ACTIONS = 2;
    public const uint SERVICE_CONFIG_FAILURE_ACTIONS_FLAG = 4;
    public const int SC_ACTION_RESTART = 1;
    public const int ERROR_SERVICE_DOES_NOT_EXIST = 1060;
    public const int ERROR_SERVICE_CANNOT_ACCEPT_CTRL = 1061;
    public const int ERROR_SERVICE_NOT_ACTIVE = 1062;
    public const int ERROR_SERVICE_ALREADY_RUNNING = 1056;
    public const int ERROR_SERVICE_MARKED_FOR_DELETE = 1072;

    // ── 프로세스와 토큰 ──────────────────────────────────────────
    public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    public const uint SYNCHRONIZE = 0x100000;
    public const uint WAIT_TIMEOUT = 0x102;
    public const uint TOKEN_QUERY = 0x8;
    public const uint MAXIMUM_ALLOWED = 0x02000000;
    /// <summary>
    /// A SECURITY_IMPERSONATION_LEVEL value; TokenPrimary is a TOKEN_TYPE. CreateProcessAsUserW
    /// needs a primary token.
    /// </summary>
    public const int SecurityImpersonation = 2;
    public const int TokenPrimary = 1;
    /// <summary>
    /// TOKEN_INFORMATION_CLASS values. They are positions in that enum and cannot be renumbered.
    /// </summary>
    public const int TokenSessionId = 12;
    public const int TokenElevationType = 18;
    public const int TokenLinkedToken = 19;
    public const int TokenElevation = 20;
    public const int TokenIntegrityLevel = 25;
    /// <summary>
    /// A TOKEN_ELEVATION_TYPE value for a UAC-filtered token; its TokenLinkedToken is the full one.
    /// </summary>
    public const int TokenElevationTypeLimited = 3;
    public const uint SE_GROUP_INTEGRITY = 0x20;
    public const uint HANDLE_FLAG_INHERIT = 0x1;
    public const int STARTF_USESTDHANDLES = 0x100;
    public const uint CREATE_NO_WINDOW = 0x08000000;
    public const uint CREATE_UNICODE_ENVIRONMENT = 0x400;

    /// <summary>
    /// Native code keeps these callbacks as raw pointers. A delegate instance must stay referenced
    /// for as long as it can be called, or the GC can collect it.
    /// </summary>
    public delegate void ServiceMainProc(int argc, IntPtr argv);
    public delegate uint HandlerEx(uint control, uint eventType, IntPtr eventData, IntPtr context);

    /// <summary>
    /// The table passed to StartServiceCtrlDispatcherW must end with an entry whose fields are both
    /// null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SERVICE_TABLE_ENTRY
    {
        public string? lpServiceName;
        public IntPtr lpServiceProc;
    }

    /// <summary>
    /// Seven DWORDs, 28 bytes; the field order must match the native struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SERVICE_STATUS
    {
        public uint dwServiceType;
        public uint dwCurrentState;
        public uint dwControlsAccepted;
        public uint dwWin32ExitCode;
        public uint dwServiceSpecificExitCode;
        public uint dwCheckPoint;
        public uint dwWaitHint;
    }

    /// <summary>
    /// Delay is in milliseconds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SC_ACTION
    {
        public int Type;
        public uint Delay;
    }

    /// <summary>
    /// dwResetPeriod is in seconds. lpsaActions points to cActions unmanaged SC_ACTION entries,
    /// which must stay allocated for the whole call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SERVICE_FAILURE_ACTIONS
    {
        public uint dwResetPeriod;
        public string? lpRebootMsg;
        public string? lpCommand;
        public uint cActions;
        public IntPtr lpsaActions;
    }

    /// <summary>
    /// Nonzero makes the failure actions also apply when the service stops with a nonzero exit
    /// code.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SERVICE_FAILURE_ACTIONS_FLAG
    {
        public int fFailureActionsOnNonCrashFailures;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SERVICE_DESCRIPTION
    {
        public string? lpDescription;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SECURITY_ATTRIBUTES
    {
        /// <summary>
        /// nLength must be set to the struct size. bInheritHandle is int because Win32 BOOL is 4
        /// bytes.
        /// </summary>
        public int nLength;
        public IntPtr lpSecurityDescriptor;
        public int bInheritHandle;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct STARTUPINFO
    {
        /// <summary>
        /// cb must be Marshal.SizeOf&lt;STARTUPINFO&gt;(). On 64-bit that is 104: 8 (cb plus
        /// padding) + 24 + 28 + 4 + 4 + 4 (padding) + 32.
        /// </summary>
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute;
        public int dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public IntPtr lpReserved2;
        public IntPtr hStdInput;
        public IntPtr hStdOutput;
        public IntPtr hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PROCESS_INFORMATION
    {
        /// <summary>
        /// Both handles belong to the caller and must be closed with CloseHandle.
        /// </summary>
        public IntPtr hProcess;
        public IntPtr hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct TOKEN_MANDATORY_LABEL
    {
        /// <summary>
        /// Sid points to unmanaged memory that must stay valid while SetTokenInformation runs;
        /// Attributes takes SE_GROUP_INTEGRITY.
        /// </summary>
        public IntPtr Sid;
        public uint Attributes;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool StartServiceCtrlDispatcherW([In] SERVICE_TABLE_ENTRY[] table);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr RegisterServiceCtrlHandlerExW(string serviceName, HandlerEx handler, IntPtr context);

    /// <summary>
    /// The handle comes from RegisterServiceCtrlHandlerExW and is never closed.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool SetServiceStatus(IntPtr statusHandle, ref SERVICE_STATUS status);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr OpenSCManagerW(string? machine, string? database, uint access);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr OpenServiceW(IntPtr manager, string serviceName, uint access);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr CreateServiceW(IntPtr manager, string serviceName, string displayName, uint access,
        uint serviceType, uint startType, uint errorControl, string binaryPath, string? loadOrderGroup, IntPtr tagId,
        string? dependencies, string? account, string? password);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool ChangeServiceConfigW(IntPtr service, uint serviceType, uint startType, uint errorControl,
        string? binaryPath, string? loadOrderGroup, IntPtr tagId, string? dependencies, string? account, string? password,
        string? displayName);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool ChangeServiceConfig2W(IntPtr service, uint infoLevel, ref SERVICE_FAILURE_ACTIONS info);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool ChangeServiceConfig2W(IntPtr service, uint infoLevel, ref SERVICE_FAILURE_ACTIONS_FLAG info);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool ChangeServiceConfig2W(IntPtr service, uint infoLevel, ref SERVICE_DESCRIPTION info);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool StartServiceW(IntPtr service, int argc, IntPtr argv);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool ControlService(IntPtr service, uint control, out SERVICE_STATUS status);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool QueryServiceStatus(IntPtr service, out SERVICE_STATUS status);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool DeleteService(IntPtr service);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool CloseServiceHandle(IntPtr handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr OpenProcess(uint access, bool inheritHandle, int processId);

    /// <summary>
    /// Returns a pseudo-handle that needs no CloseHandle.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern IntPtr GetCurrentProcess();

    /// <summary>
    /// Returns WAIT_TIMEOUT when the wait runs out before the object is signalled.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool TerminateProcess(IntPtr process, uint exitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out int clientProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool ProcessIdToSessionId(int processId, out int sessionId);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CreatePipe(out IntPtr readPipe, out IntPtr writePipe, ref SECURITY_ATTRIBUTES attributes, int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool SetHandleInformation(IntPtr handle, uint mask, uint flags);

    /// <summary>
    /// If the buffer is too small, returns the required length including the terminating null;
    /// returns 0 on failure.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int GetFinalPathNameByHandleW(SafeFileHandle file, [Out] char[] path, int length, int flags);

    /// <summary>
    /// Only works for a caller running as LocalSystem. The returned token must be closed with
    /// CloseHandle.
    /// </summary>
    [DllImport("wtsapi32.dll", SetLastError = true)]
    public static extern bool WTSQueryUserToken(int sessionId, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool DuplicateTokenEx(IntPtr existingToken, uint access, IntPtr attributes,
        int impersonationLevel, int tokenType, out IntPtr newToken);

    /// <summary>
    /// The int overload suits 4-byte classes such as TokenSessionId, TokenElevation and
    /// TokenElevationType. The IntPtr overload below suits TokenLinkedToken, whose handle must be
    /// closed.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool GetTokenInformation(IntPtr token, int infoClass, out int value, int length, out int returned);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool GetTokenInformation(IntPtr token, int infoClass, out IntPtr value, int length, out int returned);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool SetTokenInformation(IntPtr token, int infoClass, ref int value, int length);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool SetTokenInformation(IntPtr token, int infoClass, ref TOKEN_MANDATORY_LABEL value, int length);

    /// <summary>
    /// The returned SID must be freed with LocalFree.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool ConvertStringSidToSidW(string sid, out IntPtr sidPointer);

    [DllImport("kernel32.dll")]
    public static extern IntPtr LocalFree(IntPtr memory);

    /// <summary>
    /// The block is Unicode, so the process must be created with CREATE_UNICODE_ENVIRONMENT. Free
    /// it with DestroyEnvironmentBlock.
    /// </summary>
    [DllImport("userenv.dll", SetLastError = true)]
    public static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    public static extern bool DestroyEnvironmentBlock(IntPtr environment);

    /// <summary>
    /// commandLine is a writable StringBuilder because the function may modify the command-line
    /// buffer in place.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool CreateProcessAsUserW(IntPtr token, string? applicationName, StringBuilder commandLine,
        IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment,
        string? currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

    /// <summary>Ctrl+Alt+Del. 서비스(LocalSystem)에서만 먹힌다.</summary>
    [DllImport("sas.dll")]
    public static extern void SendSAS(bool asUser);
}
