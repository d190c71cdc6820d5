/*
 * Defines chunked file sending through a caller-supplied delegate, with 65536-byte chunks and a
 * window of 8 by default. It also covers the receive side that handles incoming packets and
 * acknowledgements, and reports progress, start, completion and failure through events.
 */
using Explorer.Remote.Shared.Models;
using Explorer.Remote.Shared.Protocol;

namespace Explorer.Remote.Shared.Services
{
    public interface IFileTransferService
    {
        event Action<FileTransferProgress> OnProgressChanged;
        event Action<FileTransferHeader> OnTransferStarted;
        event Action<Guid, string> OnTransferCompleted;
        event Action<Guid, string> OnTransferFailed;

        Task SendFileAsync(
            string localFilePath,
            Func<byte[], Task> sendDataAsync,
            int chunkSize = 65536,
            int slidingWindowSize = 8,
            CancellationToken cancellationToken = default);

        Task HandleIncomingPacketAsync(
            ReadOnlyMemory<byte> packetData,
            Func<byte[], Task> sendAckAsync,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Takes a parsed FileAckPacket naming the file, a chunk index and a status.
        /// </summary>
        void HandleIncomingAck(FileAckPacket ack);
        void CancelTransfer(Guid fileId);
    }
}
