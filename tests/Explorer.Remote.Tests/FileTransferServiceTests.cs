using Explorer.Remote.Shared.Protocol;
using Explorer.Remote.Shared.Services;
using Xunit;

namespace Explorer.Remote.Tests;

public class FileTransferServiceTests
{
    private static (string Path, byte[] Bytes) MakeFile(int size)
    {
        var bytes = new byte[size];
        Random.Shared.NextBytes(bytes);
        var path = Path.Combine(Path.GetTempPath(), $"envio-{Guid.NewGuid():N}.bin");
        File.WriteAllBytes(path, bytes);
        return (path, bytes);
    }

    [Fact]
    public async Task SentFileArrivesWhole_AndBothSidesComplete()
    {
        // 200 000 bytes in 65 536-byte chunks gives four chunks, the last one 3 392 bytes.
        var (path, bytes) = MakeFile(200_000);
        var sender = new FileTransferService();
        var receiver = new FileTransferService();
        string? sent = null, received = null;
        sender.OnTransferCompleted += (_, p) => sent = p;
        receiver.OnTransferCompleted += (_, p) => received = p;

        // Each ack goes straight back into the sender during the send, which frees its window of
        // two chunks.
        await sender.SendFileAsync(path,
            data => receiver.HandleIncomingPacketAsync(data, ack => sender.HandleIncomingPacketAsync(ack, _ => Task.CompletedTask)),
            chunkSize: 65536, slidingWindowSize: 2);

        Assert.Equal(path, sent);
        // The file lands in ReceivedFilesFolder under the sender's file name.
        Assert.Equal(Path.Combine(FileTransferService.ReceivedFilesFolder, Path.GetFileName(path)), received);
        Assert.Equal(bytes, File.ReadAllBytes(received!));
    }

    [Fact]
    public async Task CorruptedChunk_EndsInChecksumMismatch_AndNoFileIsKept()
    {
        var (path, _) = MakeFile(100_000);
        var sender = new FileTransferService();
        var receiver = new FileTransferService();
        string? senderFailure = null, receiverFailure = null;
        FileAckStatus? lastAck = null;
        sender.OnTransferFailed += (_, reason) => senderFailure = reason;
        receiver.OnTransferFailed += (_, reason) => receiverFailure = reason;

        await sender.SendFileAsync(path, data =>
        {
            // This flips the last byte of every chunk packet; the header and other packets pass
            // unchanged.
            if (data[0] == (byte)MessageType.FileChunk) data[^1] ^= 0xFF;
            return receiver.HandleIncomingPacketAsync(data, ack =>
            {
                lastAck = FileAckPacket.Deserialize(ack).Status;
                return sender.HandleIncomingPacketAsync(ack, _ => Task.CompletedTask);
            });
        }, chunkSize: 65536);

        // lastAck holds only the final ack, and that one must report the mismatch.
        Assert.Equal(FileAckStatus.ChecksumMismatch, lastAck);
        Assert.Contains("ChecksumMismatch", senderFailure);
        Assert.NotNull(receiverFailure);
        // A failed transfer must not leave a partial file behind.
        Assert.False(File.Exists(Path.Combine(FileTransferService.ReceivedFilesFolder, Path.GetFileName(path))));
    }

    [Fact]
    public async Task CancelledTransfer_StopsAndIsReportedFailedOnBothSides()
    {
        var (path, _) = MakeFile(300_000);
        var sender = new FileTransferService();
        var receiver = new FileTransferService();
        // fileId is taken from the header packet, which the test expects to pass before any chunk.
        var fileId = Guid.Empty;
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline inside
        // the send callback that calls SetResult.
        var firstChunk = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        string? senderFailure = null, receiverFailure = null;
        int chunksSent = 0;
        sender.OnTransferFailed += (_, reason) => senderFailure = reason;
        receiver.OnTransferFailed += (_, reason) => receiverFailure = reason;

        // Acks are dropped, so the sender stalls on its window of one chunk until cancelled.
        var sending = sender.SendFileAsync(path, data =>
        {
            if (data[0] == (byte)MessageType.FileHeader) fileId = FileTransferHeader.Deserialize(data).FileId;
            if (data[0] == (byte)MessageType.FileChunk && ++chunksSent == 1) firstChunk.SetResult();
            return receiver.HandleIncomingPacketAsync(data, _ => Task.CompletedTask);
        }, chunkSize: 65536, slidingWindowSize: 1);

        await firstChunk.Task;
        sender.CancelTransfer(fileId);
        await sending;

        // With a window of one and every ack dropped, no second chunk may go out before the
        // cancel.
        Assert.Equal(1, chunksSent);
        Assert.Equal("Transferência cancelada.", senderFailure);
        // The receiver gets its own reason, which names the sender as the one who cancelled.
        Assert.Equal("Transferência cancelada pelo remetente.", receiverFailure);
        Assert.False(File.Exists(Path.Combine(FileTransferService.ReceivedFilesFolder, Path.GetFileName(path))));
    }

    [Fact]
    public async Task ReceiverCancel_IsAcknowledgedAsCancelled_AndStopsTheSender()
    {
        var (path, _) = MakeFile(300_000);
        var sender = new FileTransferService();
        var receiver = new FileTransferService();
        string? senderFailure = null;
        sender.OnTransferFailed += (_, reason) => senderFailure = reason;
        // The receiver cancels as soon as it sees the header.
        receiver.OnTransferStarted += header => receiver.CancelTransfer(header.FileId);

        await sender.SendFileAsync(path,
            data => receiver.HandleIncomingPacketAsync(data, ack => sender.HandleIncomingPacketAsync(ack, _ => Task.CompletedTask)));

        // The sender's failure reason must name the Cancelled ack status.
        Assert.Contains(nameof(FileAckStatus.Cancelled), senderFailure);
        Assert.False(File.Exists(Path.Combine(FileTransferService.ReceivedFilesFolder, Path.GetFileName(path))));
    }
}
