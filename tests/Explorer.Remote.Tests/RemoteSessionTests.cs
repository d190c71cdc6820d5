using System.Buffers.Binary;
using System.Threading.Channels;
using Explorer.Remote.Client.Services;
using Explorer.Remote.Client.ViewModels;
using Explorer.Remote.Shared.Models;
using Explorer.Remote.Shared.Services;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace Explorer.Remote.Tests;

/// <summary>
/// Sessions through the stand-in hub: the client's own classes on one side, a test connection
/// playing the remote device on the other.
/// </summary>
public class RemoteSessionTests
{
    /// <summary>
    /// The hub keys its connection table on the device id, so random nine-digit ids keep the
    /// devices of different tests apart on the one shared hub.
    /// </summary>
    private static string NewDeviceId() => Random.Shared.Next(100_000_000, 999_999_999).ToString();

    /// <summary>
    /// One view model serves every test; the hub is started first so its URL is in
    /// EXPLORER_REMOTE_HUB_URL before the view model is built.
    /// </summary>
    private static readonly Lazy<Task<MainViewModel>> MainViewModel = new(async () =>
    {
        await TestHub.UrlAsync();
        var vm = new MainViewModel();
        while (!vm.IsConnected) await Task.Delay(50);
        return vm;
    });

    private static async Task<(HubConnection Remote, string OperatorId, HubConnection Operator, RemoteSessionViewModel Session, Channel<byte[]> RemoteInput)> OpenSessionAsync()
    {
        var remoteId = NewDeviceId();
        var remote = await TestHub.ConnectDeviceAsync(remoteId);
        var input = Channel.CreateUnbounded<byte[]>();
        // Everything the session sends through RelayInput ends up in this channel, in arrival
        // order.
        remote.On<string, byte[]>("ReceiveRelayedInput", (_, data) => input.Writer.TryWrite(data));
        var operatorId = NewDeviceId();
        var operatorConnection = await TestHub.ConnectDeviceAsync(operatorId);
        var session = new RemoteSessionViewModel(operatorConnection, remoteId, Guid.NewGuid());
        // Building the session sends this two-byte packet first; reading it here keeps it out of
        // each test's later reads.
        Assert.Equal(new byte[] { 0xCC, 0x12 }, await input.Reader.ReadAsync().AsTask().WithTimeout());
        return (remote, operatorId, operatorConnection, session, input);
    }

    [Fact]
    public async Task SessionRequest_ReachesTarget_AndApprovalComesBack()
    {
        var vm = await MainViewModel.Value;
        var remoteId = NewDeviceId();
        var remote = await TestHub.ConnectDeviceAsync(remoteId);
        SessionRequestDto? received = null;
        remote.On<SessionRequestDto, Guid>("ReceiveIncomingSessionRequest", (request, sessionId) =>
        {
            received = request;
            return remote.InvokeAsync("RespondToSessionRequest", new SessionResponseDto { SessionId = sessionId, Approved = true });
        });

        var (sessionId, response) = await vm.RequestSessionAsync(remoteId, "segredo").WithTimeout();

        Assert.True(response.Approved);
        Assert.Equal(sessionId, response.SessionId);
        // The request is expected to carry the local user name as TechnicianName.
        Assert.Equal(Environment.UserName, received!.TechnicianName);
        Assert.Equal("segredo", received.UnattendedPassword);
    }

    [Fact]
    public async Task SessionRequest_ToOfflineDevice_IsRejectedWithReason()
    {
        var vm = await MainViewModel.Value;
        var (_, response) = await vm.RequestSessionAsync(NewDeviceId(), null).WithTimeout();
        Assert.False(response.Approved);
        Assert.False(string.IsNullOrEmpty(response.RejectionReason));
    }

    [Fact]
    public async Task IncomingRequest_IsApprovedOnlyWithTheRightUnattendedPassword()
    {
        var vm = await MainViewModel.Value;
        // SecurityManager state is shared by all tests, which is why TestHub turns off parallel
        // runs.
        SecurityManager.SetPassword("senha-certa", true);
        var technician = await TestHub.ConnectDeviceAsync(NewDeviceId());
        var responses = Channel.CreateUnbounded<SessionResponseDto>();
        technician.On<SessionResponseDto>("ReceiveSessionResponse", r => responses.Writer.TryWrite(r));

        async Task<SessionResponseDto> Ask(string password)
        {
            // The invoke returns only the session id; the answer arrives on the
            // ReceiveSessionResponse callback.
            await technician.InvokeAsync<Guid>("RequestSession", new SessionRequestDto { TargetDeviceId = vm.LocalDeviceId, UnattendedPassword = password });
            return await responses.Reader.ReadAsync().AsTask().WithTimeout();
        }

        Assert.True((await Ask("senha-certa")).Approved);
        var rejected = await Ask("senha-errada");
        Assert.False(rejected.Approved);
        Assert.False(string.IsNullOrEmpty(rejected.RejectionReason));
    }

    [Fact]
    public async Task InputCtrlAltDelAndTermination_ArriveAtRemoteAsExpected()
    {
        var (remote, _, _, session, input) = await OpenSessionAsync();
        var terminated = new TaskCompletionSource<SessionTerminationDto>();
        remote.On<SessionTerminationDto>("ReceiveSessionTerminated", t => terminated.TrySetResult(t));

        await session.SendInputAsync(InputEventType.MouseDown, 0.25, 0.75, MouseButtonType.Right, wheelDelta: -120, keyCode: 0x41);
        var packet = await input.Reader.ReadAsync().AsTask().WithTimeout();
        // The packet is 27 bytes: three single bytes, two 8-byte doubles at offsets 3 and 11, and
        // two 4-byte ints at 19 and 23, all little-endian.
        Assert.Equal(27, packet.Length);
        Assert.Equal(new byte[] { 2, (byte)InputEventType.MouseDown, (byte)MouseButtonType.Right }, packet[..3]);
        Assert.Equal(0.25, BinaryPrimitives.ReadDoubleLittleEndian(packet.AsSpan(3)));
        Assert.Equal(0.75, BinaryPrimitives.ReadDoubleLittleEndian(packet.AsSpan(11)));
        Assert.Equal(-120, BinaryPrimitives.ReadInt32LittleEndian(packet.AsSpan(19)));
        Assert.Equal(0x41, BinaryPrimitives.ReadInt32LittleEndian(packet.AsSpan(23)));

        await session.ExecuteSendCtrlAltDelAsync();
        Assert.Equal(new byte[] { 0xCC, 0x20 }, await input.Reader.ReadAsync().AsTask().WithTimeout());

        await session.ExecuteTerminateSessionAsync();
        // Termination sends this packet through relay input and also a termination message through
        // the hub.
        Assert.Equal(new byte[] { 0xCC, 0xFF }, await input.Reader.ReadAsync().AsTask().WithTimeout());
        var termination = await terminated.Task.WithTimeout();
        // The termination carries the session id as a string.
        Assert.Equal(session.SessionId.ToString(), termination.SessionId);
    }

    // SendFile itself cannot run here: its Task.Run body names Application (PresentationFramework),
    // so the transfer is driven the other way, into the session's own file transfer service.
    [Fact]
    public async Task FileFromRemote_IsVerifiedBySession_AndAcknowledgedBack()
    {
        var (remote, operatorId, operatorConnection, session, _) = await OpenSessionAsync();
        // The operator side hands file packets to the session, whose acks must reach the remote
        // through the hub.
        operatorConnection.On<string, byte[]>("ReceiveFileChunk", (_, data) => session.HandleIncomingFileChunkAsync(data));
        var remoteTransfers = new FileTransferService();
        remote.On<string, byte[]>("ReceiveFileChunk", (_, ack) => remoteTransfers.HandleIncomingPacketAsync(ack, _ => Task.CompletedTask));
        var completed = new TaskCompletionSource<string>();
        remoteTransfers.OnTransferCompleted += (_, path) => completed.TrySetResult(path);

        var bytes = new byte[150_000];
        Random.Shared.NextBytes(bytes);
        var path = Path.Combine(Path.GetTempPath(), $"sessao-{Guid.NewGuid():N}.bin");
        File.WriteAllBytes(path, bytes);
        // The send is not awaited; completion is read from OnTransferCompleted, which needs the
        // acks coming back.
        _ = remoteTransfers.SendFileAsync(path, packet => remote.SendAsync("RelayFileChunk", operatorId, packet));

        Assert.Equal(path, await completed.Task.WithTimeout());
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(FileTransferService.ReceivedFilesFolder, Path.GetFileName(path))));
    }

    [Fact]
    public async Task Tunnel_SendsWritesThroughRelayInput_AndReadsPushedDataInOrder()
    {
        var (_, _, _, session, input) = await OpenSessionAsync();
        TunnelStream? tunnel = null;
        session.OnTunnelReady += t => tunnel = t;
        session.StartTunnel();

        // Each Write goes out as one relayed packet with the bytes unchanged.
        tunnel!.Write(new byte[] { 9, 8, 7 }, 0, 3);
        Assert.Equal(new byte[] { 9, 8, 7 }, await input.Reader.ReadAsync().AsTask().WithTimeout());

        tunnel.PushIncoming(new byte[] { 1, 2 });
        tunnel.PushIncoming(new byte[] { 3 });
        var buffer = new byte[3];
        // Two separate pushes read back as one contiguous stream.
        Assert.Equal(3, tunnel.ReadAtLeast(buffer, 3));
        Assert.Equal(new byte[] { 1, 2, 3 }, buffer);

        // A failed send reaches the writer and is not counted as sent.
        var broken = new TunnelStream(_ => Task.FromException(new InvalidOperationException("conexão perdida")));
        Assert.Throws<IOException>(() => broken.Write(new byte[] { 5 }, 0, 1));
        // BytesOut counts only bytes whose send succeeded.
        Assert.Equal(0, broken.BytesOut);
    }
}
