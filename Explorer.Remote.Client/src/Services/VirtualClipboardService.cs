using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Explorer.Remote.Client.Services
{
    /// <summary>
    /// Files copied on one side are announced to the other (0xCB 0x02), which then asks for their
    /// pieces on demand (0x03) and receives them (0x04) into a folder under the temp folder.
    /// </summary>
    public class VirtualClipboardService
    {
        private const byte ClipboardPacket = 0xCB;
        private const byte Announce = 0x02;
        private const byte PieceRequest = 0x03;
        private const byte Piece = 0x04;
        private const int PieceSize = 64 * 1024;

        public static VirtualClipboardService Instance { get; } = new();

        private static readonly string DownloadFolder = Path.Combine(Path.GetTempPath(), "DeskView", "Clipboard");

        /// <summary>
        /// The channel to the remote side, set by the session that is open.
        /// </summary>
        public Func<byte[], Task>? SendPacketAsync { get; set; }

        /// <summary>
        /// Raised with the top-level entries once all announced files have arrived.
        /// </summary>
        public event Action<string[]>? OnFilesReceived;

        private List<VirtualFileItem> _announcedItems = new();
        private readonly ConcurrentDictionary<(int Index, long Offset), TaskCompletionSource<byte[]>> _pendingPieces = new();

        public async Task AnnounceCopiedFilesAsync(string[] filePaths)
        {
            var items = new List<VirtualFileItem>();
            foreach (var path in filePaths)
            {
                var name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                if (Directory.Exists(path))
                {
                    AddItem(items, new DirectoryInfo(path), name);
                    foreach (var entry in new DirectoryInfo(path).EnumerateFileSystemInfos("*", SearchOption.AllDirectories))
                    {
                        AddItem(items, entry, Path.Combine(name, Path.GetRelativePath(path, entry.FullName)));
                    }
                }
                else if (File.Exists(path))
                {
                    AddItem(items, new FileInfo(path), name);
                }
            }

            _announcedItems = items;
            await SendAsync(Announce, JsonSerializer.SerializeToUtf8Bytes(items));
        }

        private static void AddItem(List<VirtualFileItem> items, FileSystemInfo entry, string relativePath)
        {
            items.Add(new VirtualFileItem
            {
                RelativePath = relativePath,
                Index = items.Count,
                FileSize = entry is FileInfo file ? file.Length : 0,
                IsDirectory = entry is DirectoryInfo,
                LastWriteTimeUtc = entry.LastWriteTimeUtc,
                SourceFullPath = entry.FullName
            });
        }

        public async Task HandleIncomingVirtualPacketAsync(byte[] data)
        {
            if (data == null || data.Length < 2 || data[0] != ClipboardPacket) return;

            switch (data[1])
            {
                case Announce:
                    var items = JsonSerializer.Deserialize<List<VirtualFileItem>>(data.AsSpan(2));
                    if (items != null) await DownloadAsync(items);
                    break;

                case PieceRequest when data.Length >= 18:
                    int index = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(2));
                    long offset = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(6));
                    int count = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(14));
                    var source = _announcedItems.FirstOrDefault(i => i.Index == index && !i.IsDirectory);
                    if (source == null) return;

                    var buffer = new byte[count];
                    int read;
                    using (var stream = new FileStream(source.SourceFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        stream.Position = offset;
                        read = await stream.ReadAtLeastAsync(buffer, count, throwOnEndOfStream: false);
                    }
                    await SendAsync(Piece, PieceHeader(index, offset), buffer.AsSpan(0, read).ToArray());
                    break;

                case Piece when data.Length >= 14:
                    var key = (BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(2)), BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(6)));
                    if (_pendingPieces.TryRemove(key, out var pending))
                    {
                        pending.TrySetResult(data.AsSpan(14).ToArray());
                    }
                    break;
            }
        }

        private async Task DownloadAsync(List<VirtualFileItem> items)
        {
            var folder = Path.Combine(DownloadFolder, Guid.NewGuid().ToString("N"));
            foreach (var item in items)
            {
                var target = Path.Combine(folder, item.RelativePath);
                Directory.CreateDirectory(item.IsDirectory ? target : Path.GetDirectoryName(target)!);
                if (item.IsDirectory) continue;

                using var output = new FileStream(target, FileMode.Create, FileAccess.Write);
                for (long offset = 0; offset < item.FileSize; offset += PieceSize)
                {
                    var pending = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
                    _pendingPieces[(item.Index, offset)] = pending;
                    var count = new byte[4];
                    BinaryPrimitives.WriteInt32LittleEndian(count, (int)Math.Min(PieceSize, item.FileSize - offset));
                    await SendAsync(PieceRequest, PieceHeader(item.Index, offset), count);
                    var piece = await pending.Task;
                    if (piece.Length == 0) break;
                    await output.WriteAsync(piece);
                }
            }

            var topLevel = items
                .Where(i => !i.RelativePath.Contains(Path.DirectorySeparatorChar) && !i.RelativePath.Contains(Path.AltDirectorySeparatorChar))
                .Select(i => Path.Combine(folder, i.RelativePath))
                .ToArray();
            OnFilesReceived?.Invoke(topLevel);
        }

        private static byte[] PieceHeader(int index, long offset)
        {
            var header = new byte[12];
            BinaryPrimitives.WriteInt32LittleEndian(header, index);
            BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(4), offset);
            return header;
        }

        private Task SendAsync(byte kind, params byte[][] parts)
        {
            var send = SendPacketAsync;
            if (send == null) return Task.CompletedTask;
            var packet = new byte[2 + parts.Sum(p => p.Length)];
            packet[0] = ClipboardPacket;
            packet[1] = kind;
            int position = 2;
            foreach (var part in parts)
            {
                part.CopyTo(packet, position);
                position += part.Length;
            }
            return send(packet);
        }
    }
}
