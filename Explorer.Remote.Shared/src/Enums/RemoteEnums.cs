/*
 * Enumerations for device availability, session lifecycle stages and connection routing, with
 * every member pinned to an explicit number.
 */
namespace Explorer.Remote.Shared.Enums
{
    public enum DeviceStatus
    {
        Offline = 0,
        Online = 1,
        Busy = 2,
        InSession = 3,
        Maintenance = 4
    }

    public enum SessionState
    {
        Requested = 0,
        PendingUserAuthorization = 1,
        Approved = 2,
        Rejected = 3,
        Connecting = 4,
        Active = 5,
        /// <summary>
        /// Three terminated states plus ConnectionFailed record why a session ended.
        /// </summary>
        TerminatedByUser = 6,
        TerminatedByTechnician = 7,
        TerminatedByTimeout = 8,
        ConnectionFailed = 9
    }

    public enum RelayMode
    {
        DirectPeerToPeer = 0,
        StunTurnRelayed = 1,
        ForcedRelayOnly = 2
    }
}
