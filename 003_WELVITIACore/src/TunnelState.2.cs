namespace WELVITIA.Core;
/// <summary>
/// Reconnecting is its own state, distinct from Connecting, for a dropped tunnel being restored.
/// </summary>
public enum TunnelState{Disconnected,Connecting,Connected,Reconnecting,Error}
