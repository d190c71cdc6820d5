using Explorer.Remote.Shared.Enums;
using Explorer.Remote.Shared.Models;

namespace Explorer.Remote.Shared.Contracts
{
    /// <summary>
    /// Defines the client-side methods invoked by the signaling hub.
    /// </summary>
    public interface ISignalingHubClient
    {
        /// <summary>
        /// The session id travels beside the request because SessionRequestDto has no id field of
        /// its own.
        /// </summary>
        Task ReceiveIncomingSessionRequest(SessionRequestDto request, Guid sessionId);
        Task ReceiveSessionResponse(SessionResponseDto response);
        
        /// <summary>
        /// Offer and answer share SdpMessageDto, so the method called, not the payload, tells the
        /// receiver which side it is.
        /// </summary>
        Task ReceiveSdpOffer(SdpMessageDto sdp);
        Task ReceiveSdpAnswer(SdpMessageDto sdp);
        Task ReceiveIceCandidate(IceCandidateDto candidate);
        
        Task ReceiveSessionTerminated(SessionTerminationDto termination);
        Task ReceiveDeviceStatusChanged(string deviceId, DeviceStatus status);

        // File & Screen Data
        Task ReceiveScreenFrame(ScreenFrameMessage frame);
        Task ReceiveRemoteInput(RemoteInputMessage input);
        /// <summary>
        /// Raw bytes, left for the file transfer service to parse as a protocol packet.
        /// </summary>
        Task ReceiveFilePacket(byte[] packetData);
        /// <summary>
        /// Raw bytes relayed from another device through RelayInput and RelayFileChunk.
        /// </summary>
        Task ReceiveRelayedInput(string fromDeviceId, byte[] data);
        Task ReceiveFileChunk(string fromDeviceId, byte[] data);
    }
}
