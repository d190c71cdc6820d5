// Stand-in for the signaling server, which is not part of this project: it knows devices by the
// deviceId query value of their connection and relays between them, nothing more.
using System.Collections.Concurrent;
using Explorer.Remote.Shared.Contracts;
using Explorer.Remote.Shared.Models;
using Microsoft.AspNetCore.SignalR;

namespace Explorer.Remote.SignalingHub;

public static class SignalingHubHost
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSignalR(options => options.MaximumReceiveMessageSize = 1024 * 1024);
        var app = builder.Build();
        app.MapHub<SignalingHub>("/hubs/signaling");
        return app;
    }
}

public class SignalingHub : Hub<ISignalingHubClient>
{
    private static readonly ConcurrentDictionary<string, string> Connections = new();
    private static readonly ConcurrentDictionary<Guid, (string Requester, string Target)> Sessions = new();

    private string DeviceId => Clean(Context.GetHttpContext()?.Request.Query["deviceId"].ToString());

    private static string Clean(string? id) => (id ?? string.Empty).Replace(" ", "");

    private ISignalingHubClient? Device(string deviceId) =>
        Connections.TryGetValue(Clean(deviceId), out var connectionId) ? Clients.Client(connectionId) : null;

    public override Task OnConnectedAsync()
    {
        Connections[DeviceId] = Context.ConnectionId;
        return base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        Connections.TryRemove(new KeyValuePair<string, string>(DeviceId, Context.ConnectionId));
        return base.OnDisconnectedAsync(exception);
    }

    public async Task<Guid> RequestSession(SessionRequestDto request)
    {
        var sessionId = Guid.NewGuid();
        var target = Device(request.TargetDeviceId);
        if (target == null)
        {
            await Clients.Caller.ReceiveSessionResponse(new SessionResponseDto
            {
                SessionId = sessionId,
                Approved = false,
                RejectionReason = $"O dispositivo {request.TargetDeviceId} não está online."
            });
            return sessionId;
        }

        Sessions[sessionId] = (DeviceId, Clean(request.TargetDeviceId));
        await target.ReceiveIncomingSessionRequest(request, sessionId);
        return sessionId;
    }

    public async Task RespondToSessionRequest(SessionResponseDto response)
    {
        if (Sessions.TryGetValue(response.SessionId, out var session) && Device(session.Requester) is { } requester)
        {
            await requester.ReceiveSessionResponse(response);
        }
    }

    public Task RelayInput(string targetDeviceId, byte[] data) =>
        Device(targetDeviceId)?.ReceiveRelayedInput(DeviceId, data) ?? Task.CompletedTask;

    public Task RelayFileChunk(string targetDeviceId, byte[] data) =>
        Device(targetDeviceId)?.ReceiveFileChunk(DeviceId, data) ?? Task.CompletedTask;

    public Task SendFilePacket(string targetDeviceId, bool isReliable, byte[] data) =>
        Device(targetDeviceId)?.ReceiveFilePacket(data) ?? Task.CompletedTask;

    public Task SendRemoteInput(string targetDeviceId, RemoteInputMessage input) =>
        Device(targetDeviceId)?.ReceiveRemoteInput(input) ?? Task.CompletedTask;

    public Task EndRemoteSession(string targetDeviceId)
    {
        var (caller, target) = (DeviceId, Clean(targetDeviceId));
        foreach (var (id, session) in Sessions)
        {
            if ((session.Requester == caller && session.Target == target) || (session.Requester == target && session.Target == caller))
            {
                Sessions.TryRemove(id, out _);
            }
        }
        return Task.CompletedTask;
    }

    public Task TerminateSession(string targetDeviceId, bool notifyTarget, SessionTerminationDto termination) =>
        Device(targetDeviceId)?.ReceiveSessionTerminated(termination) ?? Task.CompletedTask;
}
