// Stand-in for the signaling server, which is not part of this project: it only relays between the
// connected devices. Listens on http://localhost:5000 unless --urls says otherwise.
Explorer.Remote.SignalingHub.SignalingHubHost.Build(args).Run();
