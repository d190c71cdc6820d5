using System.Text.Json;
using Explorer.Remote.Client.Services;
using Xunit;

namespace Explorer.Remote.Tests;

public class ClipboardTests
{
    [Fact]
    public void TextPacket_RoundTripsNonAscii_AndOtherKindsAreRefused()
    {
        const string text = "Olá, ação — 日本語 ✓";
        var packet = ClipboardSyncService.SerializeText(text);
        // The first two bytes are the packet header: 0xCB and then a kind byte, which is 0x01 for
        // text.
        Assert.Equal(new byte[] { 0xCB, 0x01 }, packet[..2]);
        Assert.True(ClipboardSyncService.TryDeserializeText(packet, out var back));
        Assert.Equal(text, back);

        // Changing only the kind byte must make text decoding refuse the packet, even though the
        // payload is still valid text.
        packet[1] = 0x02;
        Assert.False(ClipboardSyncService.TryDeserializeText(packet, out _));
    }

    private static string MakeFolder()
    {
        var root = Path.Combine(Path.GetTempPath(), $"copiados-{Guid.NewGuid():N}", "pasta");
        Directory.CreateDirectory(Path.Combine(root, "sub"));
        // The file is 100 000 bytes, so the piece requested below, starting at 70 000, runs past
        // its end.
        var bytes = new byte[100_000];
        Random.Shared.NextBytes(bytes);
        File.WriteAllBytes(Path.Combine(root, "sub", "dados.bin"), bytes);
        return root;
    }

    [Fact]
    public async Task Announce_ListsFolderEntries_AndPieceRequestIsAnsweredWithTheRightBytes()
    {
        var folder = MakeFolder();
        var sent = new List<byte[]>();
        var service = new VirtualClipboardService { SendPacketAsync = p => { sent.Add(p); return Task.CompletedTask; } };

        await service.AnnounceCopiedFilesAsync([folder]);
        Assert.Equal(new byte[] { 0xCB, 0x02 }, sent[0][..2]);
        var items = JsonSerializer.Deserialize<List<VirtualFileItem>>(sent[0].AsSpan(2))!;
        Assert.Equal(["pasta", Path.Combine("pasta", "sub"), Path.Combine("pasta", "sub", "dados.bin")], items.Select(i => i.RelativePath));
        Assert.Equal([true, true, false], items.Select(i => i.IsDirectory));
        // The announcement must not carry the sender's full local paths.
        Assert.All(items, i => Assert.Null(i.SourceFullPath));

        // The request is 18 bytes: 2 header bytes, a 4-byte entry index (2 is dados.bin, the third
        // announced item), an 8-byte offset and a 4-byte length.
        var request = new byte[18];
        request[0] = 0xCB; request[1] = 0x03;
        BitConverter.TryWriteBytes(request.AsSpan(2), 2);
        BitConverter.TryWriteBytes(request.AsSpan(6), 70_000L);
        BitConverter.TryWriteBytes(request.AsSpan(14), 50_000);
        await service.HandleIncomingVirtualPacketAsync(request);

        // 50 000 bytes are asked for from offset 70 000 of a 100 000-byte file, so only the last
        // 30 000 come back.
        var expected = File.ReadAllBytes(Path.Combine(folder, "sub", "dados.bin"))[70_000..];
        // The reply repeats the request's first 14 bytes, with the kind byte turned into 0x04, and
        // then carries the data.
        Assert.Equal(request[..14].Select((b, i) => i == 1 ? (byte)0x04 : b), sent[1][..14]);
        Assert.Equal(expected, sent[1][14..]);
    }

    [Fact]
    public async Task RemoteAnnounce_AnsweredWithItsPieces_WritesTheSameFiles()
    {
        var folder = MakeFolder();
        var remote = new VirtualClipboardService();
        // The two services call each other directly, so the test relies on announce, requests and
        // replies all finishing inside the awaited announce.
        var local = new VirtualClipboardService { SendPacketAsync = remote.HandleIncomingVirtualPacketAsync };
        remote.SendPacketAsync = local.HandleIncomingVirtualPacketAsync;
        string[]? received = null;
        local.OnFilesReceived += paths => received = paths;

        await remote.AnnounceCopiedFilesAsync([folder]);

        var top = Assert.Single(received!);
        Assert.Equal("pasta", Path.GetFileName(top));
        Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "sub", "dados.bin")), File.ReadAllBytes(Path.Combine(top, "sub", "dados.bin")));
    }
}
