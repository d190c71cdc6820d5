using System.Runtime.CompilerServices;
using Explorer.Remote.SignalingHub;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Explorer.Remote.Tests;

/// <summary>
/// Test set-up: AppData in a temporary folder, and one stand-in hub on 127.0.0.1 for all tests.
/// </summary>
public static class TestHub
{
    [ModuleInitializer]
    public static void PointAppDataAtTempFolder()
    {
        var appData = Path.Combine(Path.GetTempPath(), $"explorer-remote-tests-{Guid.NewGuid():N}");
        Directory.CreateDirectory(appData);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
    }

    private static readonly Lazy<Task<string>> Url = new(async () =>
    {
        var app = SignalingHubHost.Build(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        var url = app.Urls.First() + "/hubs/signaling";
        Environment.SetEnvironmentVariable("EXPLORER_REMOTE_HUB_URL", url);
        return url;
    });

    public static Task<string> UrlAsync() => Url.Value;

    /// <summary>
    /// A connection playing another device, known to the hub by deviceId.
    /// </summary>
    public static async Task<HubConnection> ConnectDeviceAsync(string deviceId)
    {
        var connection = new HubConnectionBuilder().WithUrl($"{await UrlAsync()}?deviceId={deviceId}").Build();
        await connection.StartAsync();
        return connection;
    }

    public static async Task<T> WithTimeout<T>(this Task<T> task) => await task.WaitAsync(TimeSpan.FromSeconds(15));
}
