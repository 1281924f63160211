/*
 * Runs either as a one-shot native tunnel run or as a Windows service that brokers tunnel commands
 * over a named pipe. With the single argument "--native" it runs the tunnel from the stored
 * machine config and exits with code 0 or 1. Otherwise it hosts Broker, which serves one pipe
 * client at a time. Each client sends one request line and gets one JSON status line back, then
 * the broker waits for the client to close.
 */
using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.ExceptionServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using WELVITIA.Core;
using WELVITIA.Tunnel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

NativeRuntime.InitializeSafeSearch();
// Only the exact argument list ["--native"] matches, so "--native" followed by any extra argument
// falls through to the check below and throws.
if (args.SequenceEqual(new[] { "--native" }))
{
    Environment.ExitCode = NativeRuntime.Run(MachineStore.ReadConfig(), TunnelController.TunnelServiceName) ? 0 : 1;
    return;
}
if (args.Length != 0) throw new ArgumentException("Unsupported service arguments");
var builder = Host.CreateApplicationBuilder(args);
builder.Logging.ClearProviders();
builder.Services.AddWindowsService(options => options.ServiceName = TunnelController.BrokerServiceName);
builder.Services.AddHostedService<Broker>();
await builder.Build().RunAsync();

sealed class Broker : BackgroundService
{
    private readonly TunnelController tunnel = new();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        NamedPipeServerStream? server = null;
        Exception? cleanupFailure = null;
        try
        {
            // The owner SID text is read from disk at every service start, so a missing or
            // malformed file ends ExecuteAsync through the outer catch.
            var owner = new SecurityIdentifier(File.ReadAllText(MachineStore.OwnerPath).Trim());
            var localSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            var security = new PipeSecurity();
            // Protecting the ACL without keeping inherited rules leaves only the rules added here.
            security.SetAccessRuleProtection(true, false);
            foreach (var id in new[] { owner, localSystem, administrators })
                security.AddAccessRule(new PipeAccessRule(id, PipeAccessRights.ReadWrite, AccessControlType.Allow));
            // The Deny entry for the Network SID blocks callers in that group, even when they also
            // match an Allow entry.
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.ReadWrite, AccessControlType.Deny));
            // One instance with FirstPipeInstance makes creation fail if another process already
            // owns this pipe name.
            server = NamedPipeServerStreamAcl.Create(ServiceClient.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance, 16384, 16384, security);
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await server.WaitForConnectionAsync(stoppingToken);
                    // This 50-second deadline starts before the read, so it bounds reading, the
                    // status query and the reply together.
                    using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                    deadline.CancelAfter(TimeSpan.FromSeconds(50));
                    // The final argument leaves the pipe open when the reader is disposed, so the
                    // reply can be written and the next client accepted.
                    using var reader = new StreamReader(server, Encoding.UTF8, true, -1, true);
                    using var readDeadline = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                    readDeadline.CancelAfter(TimeSpan.FromSeconds(5));
                    var line = await BoundedMessages.ReadLineAsync(reader, readDeadline.Token, BoundedMessages.Limit);
                    ServiceResponse response;
                    try
                    {
                        var request = BoundedMessages.ParseRequest(line);
                        switch (request.Operation)
                        {
                            case "connect":
                                // A missing profile or key is reported to the client as
                                // "invalid_profile".
                                if (request.Profile == null || request.PrivateKey == null) throw new ArgumentException();
                                tunnel.Connect(request.Profile, request.PrivateKey);
                                break;
                            case "disconnect": tunnel.Disconnect(); break;
                            case "status": break;
                            default: throw new ArgumentException();
                        }
                        // Every successful operation, "status" included, replies with the current
                        // tunnel status.
                        response = new(true, await tunnel.StatusAsync(deadline.Token), null);
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException)
                    {
                        // An ArgumentException maps to "invalid_profile", and an inner
                        // Win32Exception with code 5 maps to "service_error_5". Any other failure
                        // uses its type name, for example
                        // "operation_failed_InvalidOperationException".
                        var code = exception is ArgumentException ? "invalid_profile"
                            : exception is System.ServiceProcess.TimeoutException ? "service_timeout"
                            : exception.InnerException is Win32Exception win32 ? $"service_error_{win32.NativeErrorCode}" : $"operation_failed_{exception.GetType().Name}";
                        response = new(false, new(TunnelState.Faulted, 0, 0, 0, null, 0), code);
                    }
                    await BoundedMessages.WriteLineAsync(server, JsonSerializer.Serialize(response), deadline.Token);
                    await BoundedMessages.AwaitClientCloseAsync(server, stoppingToken);
                }
                catch (Exception exception) when (exception is IOException or OperationCanceledException or InvalidDataException)
                {
                    // A timeout or a broken pipe ends only the current client; the loop keeps
                    // serving new clients until the service stops.
                    if (stoppingToken.IsCancellationRequested) break;
                }
                finally
                {
                    // Disconnect resets the single pipe instance, so WaitForConnectionAsync can
                    // accept the next client.
                    try { server.Disconnect(); } catch (Exception exception) when (exception is IOException or InvalidOperationException) { }
                }
            }
        }
        catch (Exception exception)
        {
            cleanupFailure = exception;
        }
        finally
        {
            if (server != null)
                await server.DisposeAsync();
        }
        // The failure is thrown again only after the pipe is disposed, keeping its original stack
        // trace.
        if (cleanupFailure != null) ExceptionDispatchInfo.Capture(cleanupFailure).Throw();
    }
}
