/*
 * Checks that the server end of a connected named pipe is the broker service. It asks the service
 * control manager for the service's process id and compares it with the pipe server's process id.
 * Any failed lookup or mismatch throws UnauthorizedAccessException.
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace WELVITIA.Tunnel;

public static class PipePeer
{
    [DllImport("kernel32", EntryPoint="GetNamedPipeServerProcessId", SetLastError=true)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe,out uint pid);
    /// <summary>
    /// Closes the handle through CloseServiceHandle when disposed; zero and -1 count as invalid.
    /// </summary>
    private sealed class ServiceHandle:SafeHandleZeroOrMinusOneIsInvalid{private ServiceHandle():base(true){}protected override bool ReleaseHandle()=>CloseServiceHandle(handle);}
    /// <summary>
    /// Nine sequential uints, so the size passed to QueryServiceStatusEx is 36 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct ServiceStatus { public uint Type,State,Accepted,Win32Exit,ServiceExit,Checkpoint,WaitHint,ProcessId,Flags; }
    [DllImport("advapi32", EntryPoint="QueryServiceStatusEx", SetLastError=true)]
    private static extern bool QueryServiceStatusEx(SafeHandle service,int level,out ServiceStatus status,uint length,out uint needed);
    [DllImport("advapi32", EntryPoint="OpenSCManagerW", CharSet=CharSet.Unicode, SetLastError=true)]
    private static extern ServiceHandle OpenSCManager(string? machine,string? database,uint access);
    [DllImport("advapi32", EntryPoint="OpenServiceW", CharSet=CharSet.Unicode, SetLastError=true)]
    private static extern ServiceHandle OpenService(ServiceHandle manager,string name,uint access);
    [DllImport("advapi32", EntryPoint="CloseServiceHandle", SetLastError=true)]
    private static extern bool CloseServiceHandle(nint handle);
    public static void RequireBroker(NamedPipeClientStream pipe)
    {
        using var manager=OpenSCManager(null,null,1);
        if(manager.IsInvalid) throw new UnauthorizedAccessException("Service manager unavailable");
        using var service=OpenService(manager,TunnelController.BrokerServiceName,4);
        if(service.IsInvalid) throw new UnauthorizedAccessException("Service status unavailable");
        // The checks short-circuit left to right: a failed query, an unexpected state, a zero
        // process id, a failed pipe lookup or a differing id all throw. For example, if the
        // service reports process 1200 but the pipe server is process 3400, the peer is rejected.
        if(!QueryServiceStatusEx(service,0,out var status,(uint)Marshal.SizeOf<ServiceStatus>(),out _)
           || status.State!=4 || status.ProcessId==0
           || !GetNamedPipeServerProcessId(pipe.SafePipeHandle,out var connectedPid) || connectedPid!=status.ProcessId)
            throw new UnauthorizedAccessException("Untrusted service peer");
    }
}
