using System.Buffers.Binary;
using System.Text;

namespace Explorer.Remote.Shared.Protocol
{
    /// <summary>
    /// Values 1 and 2 carry session media; 16 to 19 form the file transfer group. Each fits in one
    /// leading byte.
    /// </summary>
    public enum MessageType : byte
    {
        ScreenFrame = 1,
        RemoteInput = 2,
        FileHeader = 16,
        FileChunk = 17,
        FileAck = 18,
        FileCancel = 19
    }

    public enum FileAckStatus : byte
    {
        /// <summary>
        /// Zero means success; any other value is a failure reason.
        /// </summary>
        Success = 0,
        ChecksumMismatch = 1,
        DiskFull = 2,
        PermissionDenied = 3,
        Cancelled = 4
    }

    internal static class FilePacket
    {
        /// <summary>
        /// Every file-transfer packet starts with its MessageType byte and the 16-byte file id.
        /// </summary>
        public static byte[] Start(MessageType type, Guid fileId, int length)
        {
            var packet = new byte[length];
            packet[0] = (byte)type;
            fileId.TryWriteBytes(packet.AsSpan(1, 16));
            return packet;
        }
    }

    /// <summary>
    /// FileHeader packet: type byte, file id (16 bytes), size (int64), chunk size (int32),
    /// SHA-256 (32 bytes), then the UTF-8 file name. All numbers little-endian.
    /// </summary>
    public sealed class FileTransferHeader
    {
        public Guid FileId { get; set; }
        public long FileSize { get; set; }
        public int ChunkSize { get; set; }
        public byte[] Sha256 { get; set; } = new byte[32];
        public string FileName { get; set; } = string.Empty;

        /// <summary>
        /// An empty file still travels as one empty chunk, so its last ack ends the transfer.
        /// </summary>
        public int ChunkCount => FileSize == 0 ? 1 : (int)((FileSize + ChunkSize - 1) / ChunkSize);

        public byte[] Serialize()
        {
            var name = Encoding.UTF8.GetBytes(FileName);
            var packet = FilePacket.Start(MessageType.FileHeader, FileId, 61 + name.Length);
            BinaryPrimitives.WriteInt64LittleEndian(packet.AsSpan(17), FileSize);
            BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(25), ChunkSize);
            Sha256.CopyTo(packet, 29);
            name.CopyTo(packet, 61);
            return packet;
        }

        public static FileTransferHeader Deserialize(ReadOnlySpan<byte> packet) => new()
        {
            FileId = new Guid(packet.Slice(1, 16)),
            FileSize = BinaryPrimitives.ReadInt64LittleEndian(packet.Slice(17)),
            ChunkSize = BinaryPrimitives.ReadInt32LittleEndian(packet.Slice(25)),
            Sha256 = packet.Slice(29, 32).ToArray(),
            FileName = Encoding.UTF8.GetString(packet.Slice(61))
        };
    }

    /// <summary>
    /// FileAck packet: type byte, file id (16 bytes), chunk index (int32), status byte.
    /// </summary>
    public sealed record FileAckPacket(Guid FileId, int ChunkIndex, FileAckStatus Status)
    {
        public byte[] Serialize()
        {
            var packet = FilePacket.Start(MessageType.FileAck, FileId, 22);
            BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(17), ChunkIndex);
            packet[21] = (byte)Status;
            return packet;
        }

        public static FileAckPacket Deserialize(ReadOnlySpan<byte> packet) => new(
            new Guid(packet.Slice(1, 16)),
            BinaryPrimitives.ReadInt32LittleEndian(packet.Slice(17)),
            (FileAckStatus)packet[21]);
    }
}
