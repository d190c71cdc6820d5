using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using Explorer.Remote.Shared.Models;
using Explorer.Remote.Shared.Protocol;

namespace Explorer.Remote.Shared.Services
{
    /// <summary>
    /// Sends a file as a header and acknowledged chunks, and rebuilds incoming files in a folder
    /// under the temp folder, checking their SHA-256 after the last chunk.
    /// </summary>
    public sealed class FileTransferService : IFileTransferService, IDisposable
    {
        public static readonly string ReceivedFilesFolder = Path.Combine(Path.GetTempPath(), "DeskView", "Recebidos");

        public event Action<FileTransferProgress>? OnProgressChanged;
        public event Action<FileTransferHeader>? OnTransferStarted;
        public event Action<Guid, string>? OnTransferCompleted;
        public event Action<Guid, string>? OnTransferFailed;

        private sealed class Transfer(FileTransferHeader header, string path)
        {
            public FileTransferHeader Header { get; } = header;
            public string Path { get; } = path;
            public Stopwatch Clock { get; } = Stopwatch.StartNew();
            /// <summary>
            /// A field, not a property, so Interlocked.Increment can take it by ref.
            /// </summary>
            public int ChunksDone;

            // Sending side: free window slots, local cancellation and the outcome (null = success).
            public SemaphoreSlim Window { get; init; } = new(0);
            public CancellationTokenSource Cancellation { get; } = new();
            /// <summary>
            /// Continuations run asynchronously, so TrySetResult on an ack thread doesn't resume
            /// SendFileAsync inline under that caller.
            /// </summary>
            public TaskCompletionSource<string?> Outcome { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

            // Receiving side: the file being written and the way back to the sender.
            public FileStream? Stream { get; init; }
            public Func<byte[], Task>? SendAck { get; init; }
        }

        private readonly ConcurrentDictionary<Guid, Transfer> _outgoing = new();
        private readonly ConcurrentDictionary<Guid, Transfer> _incoming = new();

        public async Task SendFileAsync(
            string localFilePath,
            Func<byte[], Task> sendDataAsync,
            int chunkSize = 65536,
            int slidingWindowSize = 8,
            CancellationToken cancellationToken = default)
        {
            var header = new FileTransferHeader { FileId = Guid.NewGuid(), FileName = Path.GetFileName(localFilePath), ChunkSize = chunkSize };
            var transfer = new Transfer(header, localFilePath) { Window = new SemaphoreSlim(slidingWindowSize) };
            // Registered before the header goes out, so acks arriving quickly already find the
            // transfer.
            _outgoing[header.FileId] = transfer;
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, transfer.Cancellation.Token);

            string? failure;
            try
            {
                await using var file = new FileStream(localFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, chunkSize, useAsync: true);
                header.FileSize = file.Length;
                // The hash reads the whole file first, so Position must go back to 0 before
                // chunking.
                header.Sha256 = await SHA256.HashDataAsync(file, linked.Token);
                file.Position = 0;
                await sendDataAsync(header.Serialize());

                var buffer = new byte[chunkSize];
                // ChunkCount is read after FileSize is set. An empty file loops once and sends a
                // single zero-length chunk.
                for (int index = 0; index < header.ChunkCount; index++)
                {
                    // At most slidingWindowSize chunks stay unacknowledged; each successful ack
                    // frees one slot.
                    await transfer.Window.WaitAsync(linked.Token);
                    // Every chunk but the last is exactly chunkSize, matching the receiver's index
                    // × ChunkSize write offsets.
                    int read = await file.ReadAtLeastAsync(buffer, chunkSize, throwOnEndOfStream: false, linked.Token);
                    await sendDataAsync(ChunkPacket(header.FileId, index, buffer.AsSpan(0, read)));
                }

                // Ends when the last ack arrives (null) or a refusal sets a message.
                failure = await transfer.Outcome.Task.WaitAsync(linked.Token);
            }
            catch (OperationCanceledException)
            {
                // A refusal from the receiver already set the outcome; only a local cancel tells it.
                if (transfer.Outcome.TrySetResult("Transferência cancelada."))
                {
                    // FileCancel is only the 17-byte prefix. A failure to send it is ignored since
                    // the transfer is already failing.
                    try { await sendDataAsync(FilePacket.Start(MessageType.FileCancel, header.FileId, 17)); } catch { }
                }
                // Set either just above or earlier by a refusal, so this never waits.
                failure = await transfer.Outcome.Task;
            }
            catch (Exception ex)
            {
                failure = ex.Message;
            }
            finally
            {
                // Removed on every path, so acks arriving late are dropped by HandleIncomingAck.
                _outgoing.TryRemove(header.FileId, out _);
            }

            if (failure == null)
            {
                Report(transfer, completed: true);
                OnTransferCompleted?.Invoke(header.FileId, localFilePath);
            }
            else
            {
                Report(transfer, error: failure);
                OnTransferFailed?.Invoke(header.FileId, failure);
            }
        }

        public async Task HandleIncomingPacketAsync(
            ReadOnlyMemory<byte> packetData,
            Func<byte[], Task> sendAckAsync,
            CancellationToken cancellationToken = default)
        {
            // 17 bytes is the type plus file id; anything shorter is dropped.
            if (packetData.Length < 17) return;
            var fileId = new Guid(packetData.Span.Slice(1, 16));

            switch ((MessageType)packetData.Span[0])
            {
                case MessageType.FileHeader:
                    await StartIncomingAsync(FileTransferHeader.Deserialize(packetData.Span), sendAckAsync);
                    break;
                case MessageType.FileChunk:
                    await ReceiveChunkAsync(fileId, packetData, sendAckAsync);
                    break;
                case MessageType.FileAck:
                    HandleIncomingAck(FileAckPacket.Deserialize(packetData.Span));
                    break;
                case MessageType.FileCancel:
                    // TryRemove lets only one of cancel, sender cancel or final chunk clean up a
                    // given transfer.
                    if (_incoming.TryRemove(fileId, out var receiving))
                    {
                        Abort(receiving, "Transferência cancelada pelo remetente.");
                    }
                    break;
            }
        }

        public void HandleIncomingAck(FileAckPacket ack)
        {
            if (!_outgoing.TryGetValue(ack.FileId, out var transfer)) return;

            if (ack.Status != FileAckStatus.Success)
            {
                // The outcome is set before cancelling, so the catch in SendFileAsync finds it
                // taken and keeps this message without sending FileCancel back.
                transfer.Outcome.TrySetResult($"O destino recusou o arquivo ({ack.Status}).");
                transfer.Cancellation.Cancel();
                return;
            }

            // Counts acks rather than checking indexes, so acks may arrive in any order. The final
            // ack releases no slot.
            if (Interlocked.Increment(ref transfer.ChunksDone) >= transfer.Header.ChunkCount)
            {
                transfer.Outcome.TrySetResult(null);
                return;
            }

            transfer.Window.Release();
            Report(transfer);
        }

        public void CancelTransfer(Guid fileId)
        {
            if (_outgoing.TryGetValue(fileId, out var sending))
            {
                sending.Cancellation.Cancel();
            }

            if (_incoming.TryRemove(fileId, out var receiving))
            {
                // The index sent is the count of chunks written so far; the ack is not awaited.
                _ = receiving.SendAck?.Invoke(new FileAckPacket(fileId, receiving.ChunksDone, FileAckStatus.Cancelled).Serialize());
                Abort(receiving, "Transferência cancelada.");
            }
        }

        private async Task StartIncomingAsync(FileTransferHeader header, Func<byte[], Task> sendAckAsync)
        {
            // GetFileName drops any folder part of the sender's name, so the file lands directly
            // in ReceivedFilesFolder. FileMode.Create overwrites an existing file of the same
            // name.
            var path = Path.Combine(ReceivedFilesFolder, Path.GetFileName(header.FileName));
            Transfer transfer;
            try
            {
                Directory.CreateDirectory(ReceivedFilesFolder);
                transfer = new Transfer(header, path)
                {
                    Stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None),
                    SendAck = sendAckAsync
                };
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Index -1 marks a refusal before any chunk was written.
                await sendAckAsync(new FileAckPacket(header.FileId, -1, StatusOf(ex)).Serialize());
                OnTransferFailed?.Invoke(header.FileId, ex.Message);
                return;
            }

            _incoming[header.FileId] = transfer;
            OnTransferStarted?.Invoke(header);
            Report(transfer);
        }

        private async Task ReceiveChunkAsync(Guid fileId, ReadOnlyMemory<byte> packet, Func<byte[], Task> sendAckAsync)
        {
            // 21 bytes is the prefix plus the chunk index. Chunks for unknown or already finished
            // ids are dropped.
            if (packet.Length < 21 || !_incoming.TryGetValue(fileId, out var transfer)) return;
            int index = BinaryPrimitives.ReadInt32LittleEndian(packet.Span.Slice(17));
            var status = FileAckStatus.Success;
            bool last;

            // Chunks may be handled concurrently and share one stream Position; DiscardPartialFile
            // takes the same lock before disposing.
            lock (transfer)
            {
                try
                {
                    // The long cast avoids int overflow: index 40000 × 65536 exceeds int.MaxValue.
                    transfer.Stream!.Position = (long)index * transfer.Header.ChunkSize;
                    transfer.Stream.Write(packet.Span.Slice(21));
                    last = ++transfer.ChunksDone == transfer.Header.ChunkCount;
                    if (last)
                    {
                        transfer.Stream.Position = 0;
                        // Hashes everything written, from the start of the stream.
                        if (!SHA256.HashData(transfer.Stream).AsSpan().SequenceEqual(transfer.Header.Sha256))
                        {
                            status = FileAckStatus.ChecksumMismatch;
                        }
                        transfer.Stream.Dispose();
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    status = StatusOf(ex);
                    // A write failure ends the transfer, so it is removed below.
                    last = true;
                }
            }

            if (last)
            {
                // Removed before the ack goes out, so any chunk arriving after the end is dropped.
                _incoming.TryRemove(fileId, out _);
            }

            if (status == FileAckStatus.ChecksumMismatch)
            {
                Abort(transfer, "Arquivo corrompido: a verificação SHA-256 falhou.");
            }
            else if (status != FileAckStatus.Success)
            {
                Abort(transfer, $"Falha ao gravar o arquivo ({status}).");
            }
            else if (last)
            {
                Report(transfer, completed: true);
                OnTransferCompleted?.Invoke(fileId, transfer.Path);
            }
            else
            {
                Report(transfer);
            }

            // Sent last, after local cleanup and events; a success status frees a window slot on
            // the sender.
            await sendAckAsync(new FileAckPacket(fileId, index, status).Serialize());
        }

        private void Abort(Transfer transfer, string reason)
        {
            DiscardPartialFile(transfer);
            Report(transfer, error: reason);
            OnTransferFailed?.Invoke(transfer.Header.FileId, reason);
        }

        private static void DiscardPartialFile(Transfer transfer)
        {
            try
            {
                lock (transfer)
                {
                    transfer.Stream?.Dispose();
                }
                // Runs on any abort, including a checksum mismatch. Failures are swallowed because
                // cleanup must not mask the reported error.
                File.Delete(transfer.Path);
            }
            catch { }
        }

        private void Report(Transfer transfer, bool completed = false, string? error = null)
        {
            var header = transfer.Header;
            // Min is needed because the last chunk is short: 3 × 65536 = 196608 would exceed a
            // 150000-byte file.
            long bytes = Math.Min(header.FileSize, (long)transfer.ChunksDone * header.ChunkSize);
            // The floor avoids dividing by zero in a report made right after start.
            double seconds = Math.Max(transfer.Clock.Elapsed.TotalSeconds, 0.001);
            OnProgressChanged?.Invoke(new FileTransferProgress(
                header.FileId,
                header.FileName,
                header.FileSize,
                completed ? header.FileSize : bytes,
                completed ? 100 : transfer.ChunksDone * 100.0 / header.ChunkCount,
                bytes / (1024.0 * 1024.0) / seconds,
                completed,
                error != null,
                error));
        }

        private static FileAckStatus StatusOf(Exception ex) =>
            ex is UnauthorizedAccessException ? FileAckStatus.PermissionDenied : FileAckStatus.DiskFull;

        private static byte[] ChunkPacket(Guid fileId, int index, ReadOnlySpan<byte> data)
        {
            var packet = FilePacket.Start(MessageType.FileChunk, fileId, 21 + data.Length);
            BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(17), index);
            data.CopyTo(packet.AsSpan(21));
            return packet;
        }

        public void Dispose()
        {
            // Cancelling makes each SendFileAsync fail and remove itself from _outgoing.
            foreach (var sending in _outgoing.Values)
            {
                sending.Cancellation.Cancel();
            }

            foreach (var id in _incoming.Keys)
            {
                // Incoming files are deleted without sending any ack to the sender.
                if (_incoming.TryRemove(id, out var receiving))
                {
                    DiscardPartialFile(receiving);
                }
            }
        }
    }
}
