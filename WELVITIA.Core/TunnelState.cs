namespace WELVITIA.Core;
/// <summary>
/// Reconnecting is its own state, distinct from Connecting, for a dropped tunnel being restored.
/// The service names two of these states otherwise: Degraded is Reconnecting and Faulted is Error.
/// </summary>
public enum TunnelState{Disconnected,Connecting,Connected,Reconnecting,Error,Degraded=Reconnecting,Faulted=Error}
public sealed record TunnelStatus(TunnelState State, long ReceivedBytes = 0L, long SentBytes = 0L, long LastHandshakeUnix = 0L, string? ErrorCode = null, long ConnectedSinceUnix = 0L);
public sealed record ServiceRequest(string Operation, TunnelProfile? Profile = null, string? PrivateKey = null);
public sealed record ServiceResponse(bool Ok, TunnelStatus Status, string? ErrorCode = null);
/// <summary>Derives a conservative client-side tunnel state without exposing peer keys or endpoints.</summary>
public static class HandshakeState
{
    public static TunnelStatus WithUsableNetwork(TunnelStatus status, bool usable) =>
        status.State == TunnelState.Connected && !usable
            ? status with { State = TunnelState.Connecting, ErrorCode = "network_pending" }
            : status;
    /// <summary>
    /// Empty or null data yields Connecting with zero counters. Malformed lines are skipped.
    /// </summary>
    public static TunnelStatus FromUapi(bool running, string? data, long nowUnix)
    {
        if (!running)
        {
            return new TunnelStatus(TunnelState.Disconnected);
        }
        long handshake = 0, received = 0, sent = 0;
        foreach (string line in (data ?? "").Split('\n'))
        {
            string[] pair = line.Split('=', 2);
            if (pair.Length != 2 || !long.TryParse(pair[1], out long value))
                continue;
            switch (pair[0])
            {
                case "last_handshake_time_sec": handshake = Math.Max(handshake, value); break;
                // Negative counters are clamped to zero, and the counts are summed across peers.
                case "rx_bytes": received += Math.Max(0L, value); break;
                case "tx_bytes": sent += Math.Max(0L, value); break;
            }
        }
        // A handshake is fresh for 180 s. For example, a handshake at 1000 is fresh until now is
        // 1180. A handshake time in the future counts as Degraded.
        bool fresh = handshake > 0 && nowUnix >= handshake && nowUnix - handshake <= 180;
        TunnelState state = fresh ? TunnelState.Connected : handshake > 0 ? TunnelState.Degraded : TunnelState.Connecting;
        return new TunnelStatus(state, received, sent, handshake);
    }
}
public sealed record UpdatePublicKey(string Id, string Spki, long MinimumSequence, long MaximumSequence);
