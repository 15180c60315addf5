using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace ObvaRio.Client.Service;

/// <summary>서비스가 고객 프로그램을 띄우거나 받아들이기 전에 하는 확인과 토큰 준비.</summary>
[SupportedOSPlatform("windows")]
internal static class ClientCheck
{
    /// <summary>
    /// .NET이 시작할 때 읽는 변수들. 높은 권한으로 띄우는 프로그램에 사용자가 정한 값이 넘어가면
    /// 그 권한으로 사용자의 코드가 실리므로 환경에서 뺀다.
    /// </summary>
    private static readonly string[] RuntimePrefixes = ["DOTNET_", "COMPLUS_", "CORECLR_", "CORE_LIBRARIES", "CORE_ROOT"];

    /// <summary>화면 도우미는 서비스 토큰(SYSTEM)으로, 고객 프로그램은 사용자 토큰으로 돈다.</summary>
    public static bool IsHelperProcess(int pid)
    {
        using var identity = ProcessIdentity(pid);
        return identity?.IsSystem ?? false;
    }

    /// <summary>요청한 프로세스의 사용자가 그 세션에 로그인한 사용자인지.</summary>
    public static bool SameUserAsSession(int pid, int session)
    {
        if (!ServiceNative.WTSQueryUserToken(session, out var sessionToken)) return false;
        try
        {
            using var sessionUser = new WindowsIdentity(sessionToken);
            using var caller = ProcessIdentity(pid);
            return caller?.User is { } user && user == sessionUser.User;
        }
        finally { ServiceNative.CloseHandle(sessionToken); }
    }

    /// <summary>
    /// 관리자가 아닌 사용자의 토큰을 복사해 높은 무결성으로 올린다. 상담원의 입력이 관리자 권한 창에도
    /// 닿게 하려는 것이다. 실패하면 null.
    /// </summary>
    public static IntPtr? RaiseToHigh(IntPtr userToken)
    {
        if (!ServiceNative.DuplicateTokenEx(userToken, ServiceNative.MAXIMUM_ALLOWED, 0,
                ServiceNative.SecurityImpersonation, ServiceNative.TokenPrimary, out var raised))
            return null;
        if (!ServiceNative.ConvertStringSidToSidW("S-1-16-12288", out var highSid))
        {
            ServiceNative.CloseHandle(raised);
            return null;
        }
        try
        {
            var label = new ServiceNative.TOKEN_MANDATORY_LABEL { Sid = highSid, Attributes = ServiceNative.SE_GROUP_INTEGRITY };
            if (ServiceNative.SetTokenInformation(raised, ServiceNative.TokenIntegrityLevel, ref label,
                    Marshal.SizeOf<ServiceNative.TOKEN_MANDATORY_LABEL>()))
                return raised;
            ServiceNative.CloseHandle(raised);
            return null;
        }
        finally { ServiceNative.LocalFree(highSid); }
    }

    /// <summary>
    /// 사용자의 환경 블록에서 런타임 변수를 뺀 새 블록(UTF-16, 이중 널 끝). 호출한 쪽이
    /// Marshal.FreeHGlobal로 푼다. 만들지 못하면 0 — 그러면 CreateProcessAsUser가 서비스의 환경을 물려준다.
    /// </summary>
    public static IntPtr CleanEnvironment(IntPtr userToken)
    {
        if (!ServiceNative.CreateEnvironmentBlock(out var block, userToken, false)) return 0;
        var kept = new List<string>();
        try
        {
            for (var p = block; ;)
            {
                var entry = Marshal.PtrToStringUni(p);
                if (string.IsNullOrEmpty(entry)) break;
                if (!RuntimePrefixes.Any(prefix => entry.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                    kept.Add(entry);
                p += (entry.Length + 1) * sizeof(char);
            }
        }
        finally { ServiceNative.DestroyEnvironmentBlock(block); }
        return Marshal.StringToHGlobalUni(string.Join('\0', kept) + "\0\0");
    }

    private static WindowsIdentity? ProcessIdentity(int pid)
    {
        var process = ServiceNative.OpenProcess(ServiceNative.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (process == 0) return null;
        try
        {
            if (!ServiceNative.OpenProcessToken(process, ServiceNative.TOKEN_QUERY, out var token)) return null;
            try { return new WindowsIdentity(token); }
            finally { ServiceNative.CloseHandle(token); }
        }
        finally { ServiceNative.CloseHandle(process); }
    }
}
