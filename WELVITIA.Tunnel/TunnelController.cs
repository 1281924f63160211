/*
 * Runs a tunnel through a Windows service and reports its live state. Connect writes the tunnel
 * config and a connection record through MachineStore, then starts the service; if that fails,
 * Disconnect undoes it. StatusAsync asks the service's named pipe for handshake and traffic
 * figures, checks that the tunnel's network adapter is usable, and stamps the first connected time
 * into the shared connection record. Disconnect clears that record.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WELVITIA.Core;

namespace WELVITIA.Tunnel;

public sealed class TunnelController
{
    public const string TunnelServiceName = "WELVITIA-Tunnel";
    public const string BrokerServiceName = "WELVITIA";

    /// <summary>
    /// Read from the store at construction, so a connection started by an earlier instance keeps
    /// its recorded start time.
    /// </summary>
    private ConnectionInfo? connection = MachineStore.ReadConnection();

    public void Connect(TunnelProfile profile, string privateKey)
    {
        // The config is built before Disconnect, so a failure here leaves a running tunnel
        // untouched.
        var config = profile.BuildConfig(privateKey);
        Disconnect();
        MachineStore.WriteConfig(config);
        using var service = new ServiceController(TunnelServiceName);
        try
        {
            // A start time of zero means the tunnel is not yet connected; StatusAsync sets the
            // real time on the first Connected status.
            connection = new ConnectionInfo(profile.Address, 0);
            MachineStore.WriteConnection(connection);
            service.Start();
            service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(35));
        }
        catch
        {
            // Stops the service and deletes both files, then rethrows the original exception.
            Disconnect();
            throw;
        }
    }

    public void Disconnect()
    {
        using var service = new ServiceController(TunnelServiceName);
        service.Refresh();
        if (service.Status != ServiceControllerStatus.Stopped)
        {
            // Lets a pending start finish before Stop is requested; a service that is already
            // stopping is only waited on.
            if (service.Status == ServiceControllerStatus.StartPending)
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(35));
            if (service.Status != ServiceControllerStatus.StopPending)
                service.Stop();
            service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(40));
        }
        // File.Delete does not throw when the file is already gone, so repeated disconnects
        // succeed.
        File.Delete(MachineStore.ConfigPath);
        File.Delete(MachineStore.ConnectionPath);
        connection = null;
    }

    public async Task<TunnelStatus> StatusAsync(CancellationToken cancellation)
    {
        using var service = new ServiceController(TunnelServiceName);
        if (service.Status != ServiceControllerStatus.Running)
            return new TunnelStatus(TunnelState.Disconnected, 0, 0, 0);
        // One three-second limit, linked to the caller's token, covers the pipe connect, the
        // request and every read.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(TimeSpan.FromSeconds(3));
        try
        {
            await using var stream = new NamedPipeClientStream(".", "ProtectedPrefix\\Administrators\\AmneziaWG\\" + TunnelServiceName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await stream.ConnectAsync(deadline.Token);
            using var writer = new StreamWriter(stream, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
            // The request ends with a blank line. The reply also ends with a blank line, which
            // ends the loop below, as does the end of the stream.
            await writer.WriteAsync("get=1\n\n".AsMemory(), deadline.Token);
            using var reader = new StreamReader(stream, Encoding.UTF8, leaveOpen: true);
            var builder = new StringBuilder();
            while (await reader.ReadLineAsync(deadline.Token) is { Length: > 0 } line)
            {
                if (!line.StartsWith("last_handshake_time_sec=", StringComparison.Ordinal) &&
                    !line.StartsWith("rx_bytes=", StringComparison.Ordinal) &&
                    !line.StartsWith("tx_bytes=", StringComparison.Ordinal)) continue;
                builder.AppendLine(line);
            }
            var status = HandshakeState.FromUapi(true, builder.ToString(), DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            var adapter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(item => item.Name == TunnelServiceName);
            var properties = adapter?.GetIPProperties();
            // The network is usable only if the adapter is up, holds the recorded IPv4 address in
            // the preferred state, and has DNS servers. A missing adapter gives false, and the
            // check stops before reading its properties.
            var hasLocalAddress = adapter?.OperationalStatus == OperationalStatus.Up &&
                properties!.UnicastAddresses.Any(Matches) &&
                properties!.DnsAddresses.Count > 0;
            status = HandshakeState.WithUsableNetwork(status, hasLocalAddress);
            if (status.State == TunnelState.Connected && connection?.ConnectedSinceUnix == 0)
            {
                connection = connection with { ConnectedSinceUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
                MachineStore.WriteConnection(connection);
            }
            return status with { ConnectedSinceUnix = connection?.ConnectedSinceUnix ?? 0 };
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException or System.Net.NetworkInformation.NetworkInformationException)
        {
            return new TunnelStatus(TunnelState.Degraded, 0, 0, 0, "status_unavailable");
        }
    }

    private bool Matches(UnicastIPAddressInformation item)
    {
        if (item.Address.AddressFamily != AddressFamily.InterNetwork || item.Address.ToString() != connection?.Address.Split('/')[0]) return false;
        return item.DuplicateAddressDetectionState == DuplicateAddressDetectionState.Preferred;
    }
}
