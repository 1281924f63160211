/*
 * Sends one JSON request over the control pipe and reads back one bounded JSON response line,
 * after confirming the pipe server is the broker process.
 */
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using WELVITIA.Core;

namespace WELVITIA.Tunnel;

public static class ServiceClient
{
    public const string PipeName="WELVITIA.Control.v1";
    public static async Task<ServiceResponse> SendAsync(ServiceRequest request,CancellationToken cancellation=default)
    {
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // "status" gets 8 seconds and every other operation 50, both tied to the caller's token.
        timeout.CancelAfter(TimeSpan.FromSeconds(request.Operation=="status"?8:50));
        // Identification level lets the server identify the client but not impersonate it.
        var pipe=new NamedPipeClientStream(".",PipeName,PipeDirection.InOut,PipeOptions.Asynchronous,TokenImpersonationLevel.Identification);
        try
        {
            await pipe.ConnectAsync(timeout.Token);
            PipePeer.RequireBroker(pipe);
            // leaveOpen is true, so only the finally block disposes the pipe.
            using var reader=new StreamReader(pipe,Encoding.UTF8,true,-1,true);
            await BoundedMessages.WriteLineAsync(pipe,JsonSerializer.Serialize(request),timeout.Token);
            var line=await BoundedMessages.ReadLineAsync(reader,timeout.Token,BoundedMessages.Limit);
            return JsonSerializer.Deserialize<ServiceResponse>(line)??throw new IOException("Invalid service response");
        }
        finally{await pipe.DisposeAsync();}
    }
}
