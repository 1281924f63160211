/*
 * Sends and receives service messages as single newline-terminated text lines of at most Limit
 * characters, and validates incoming service requests. WriteLineAsync and ReadLineAsync reject the
 * same characters (CR, NUL, and LF inside a line), so any line one accepts the other accepts too.
 * ParseRequest turns a line into a ServiceRequest and enforces that only connect carries a profile
 * and key. AwaitClientCloseAsync gives the peer a short window to close.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace WELVITIA.Core;
public static class BoundedMessages
{
    public const int Limit = 16 * 1024;
    /// <summary>
    /// Unknown JSON members fail deserialization instead of being ignored, and nesting deeper than
    /// 16 levels is rejected.
    /// </summary>
    private static readonly JsonSerializerOptions Strict = new() { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 16 };
    public static async Task WriteLineAsync(Stream stream, string line, CancellationToken cancellation)
    {
        if (line.Length > Limit || line.IndexOfAny(['\r', '\n', '\0']) >= 0)
        {
            throw new InvalidDataException("Invalid protocol frame");
        }
        byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
        await stream.WriteAsync(bytes, cancellation);
    }
    public static async Task AwaitClientCloseAsync(Stream stream, CancellationToken stopping)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(stopping);
        timeout.CancelAfter(TimeSpan.FromSeconds(2));
        try
        {
            // The single-byte read waits for data, end of stream or a two-second timeout; a
            // timeout, stopping or an I/O error all end the wait quietly.
            _ = await stream.ReadAsync(new byte[1], timeout.Token);
        }
        catch (Exception error) when (error is IOException or OperationCanceledException or InvalidOperationException)
        {
        }
    }
    public static async Task<string> ReadLineAsync(TextReader reader, CancellationToken cancellation, int limit = Limit)
    {
        StringBuilder result = new();
        char[] buffer = new char[1];
        while (await reader.ReadAsync(buffer.AsMemory(), cancellation) != 0)
        {
            if (buffer[0] == '\n')
            {
                return result.ToString();
            }
            // The length check runs before appending, so a line may hold exactly limit characters:
            // with limit 3, "abc\n" returns "abc" but "abcd" throws on the d.
            if (result.Length >= limit || buffer[0] == '\r' || buffer[0] == '\0')
            {
                throw new InvalidDataException("Invalid protocol frame");
            }
            _ = result.Append(buffer[0]);
        }
        // Reaching the end of the stream before a newline is an error, even for an empty stream.
        throw new InvalidDataException("Incomplete protocol frame");
    }
    public static ServiceRequest ParseRequest(string line)
    {
        if (line.Length > Limit) throw new InvalidDataException("Protocol frame too large");
        StrictJson.Parse(line).Dispose();
        ServiceRequest request = JsonSerializer.Deserialize<ServiceRequest>(line, Strict) ?? throw new InvalidDataException("Missing protocol request");
        if (request.Operation is not ("status" or "connect" or "disconnect")) throw new ArgumentException("Unsupported operation");
        if (request.Operation == "connect")
        {
            if (request.Profile is null || request.PrivateKey is null) throw new ArgumentException("Missing connection profile");
            // The built config is discarded; the call only lets an invalid profile or key throw
            // here.
            _ = request.Profile.BuildConfig(request.PrivateKey);
        }
        else if (request.Profile is not null || request.PrivateKey is not null) throw new ArgumentException("Unexpected connection profile");
        return request;
    }
}
