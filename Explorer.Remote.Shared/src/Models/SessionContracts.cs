/*
 * Data shapes for the support session handshake: a technician's request to a target device, the
 * device's approval or rejection, a summary record of a session's lifecycle, and the SDP, ICE and
 * termination messages exchanged while signalling.
 */
using Explorer.Remote.Shared.Enums;

namespace Explorer.Remote.Shared.Models
{
   
    public class SessionRequestDto
    {
        public string TargetDeviceId { get; set; } = string.Empty;
        public string TechnicianName { get; set; } = string.Empty;
        public string TechnicianCompany { get; set; } = "Explorer Remote Support";
        public string Reason { get; set; } = "Suporte Técnico Assistido";
        /// <summary>
        /// Nullable, unlike the string properties above it, which default to empty or fixed text.
        /// </summary>
        public string? UnattendedPassword { get; set; }
        public bool RequestControl { get; set; } = true;
    }

    public class SessionResponseDto
    {
        public Guid SessionId { get; set; }
        public bool Approved { get; set; }
        public string? RejectionReason { get; set; }
        /// <summary>
        /// Defaults to true, so an approval grants keyboard and mouse control unless this is set to
        /// false.
        /// </summary>
        public bool AllowKeyboardMouseControl { get; set; } = true;
    }

    public record SessionInfoDto(
        Guid SessionId,
        string TargetDeviceId,
        string TargetMachineName,
        string TechnicianId,
        string TechnicianName,
        SessionState State,
        DateTime RequestedAtUtc,
        DateTime? StartedAtUtc,
        DateTime? EndedAtUtc,
        string? TerminationReason,
        RelayMode RelayModeUsed);

    /// <summary>
    /// These records carry the session id as a string, while the request and response classes use
    /// Guid.
    /// </summary>
    public record IceCandidateDto(
        string SessionId,
        string Candidate,
        string SdpMid,
        int SdpMLineIndex);

    public record SdpMessageDto(
        string SessionId,
        string Type,
        string Sdp);

    public record SessionTerminationDto(
        string SessionId,
        string Reason,
        string TerminatedBy);
}
