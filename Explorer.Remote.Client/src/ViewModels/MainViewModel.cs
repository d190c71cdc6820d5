using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.AspNetCore.SignalR.Client;
using Explorer.Remote.Client.Models;
using Explorer.Remote.Client.Services;
using Explorer.Remote.Client.Views;
using Explorer.Remote.Shared.Contracts;
using Explorer.Remote.Shared.Models;

namespace Explorer.Remote.Client.ViewModels
{
    public class MainViewModel : ViewModelBase
    {
        private const string DefaultHubUrl = "http://localhost:5000/hubs/signaling";

        private readonly HubConnection _hubConnection;
        private readonly ConcurrentDictionary<string, RemoteSessionViewModel> _activeSessions = new();
        private readonly ConcurrentDictionary<Guid, TaskCompletionSource<SessionResponseDto>> _pendingResponses = new();
        private RemoteSessionViewModel? _lastOpenedSession;
        private Window? _ownerWindow;

        private string _remoteIdInput = string.Empty;
        private string _connectionStatus = "Conectando ao servidor...";
        private bool _isConnected;

        public ObservableCollection<SavedSessionItem> Sessions { get; } = new();

        /// <summary>
        /// This device's ID, shown as "123 456 789".
        /// </summary>
        public string LocalDeviceId { get; }

        public string RemoteIdInput
        {
            get => _remoteIdInput;
            set => SetProperty(ref _remoteIdInput, value);
        }

        public string ConnectionStatus
        {
            get => _connectionStatus;
            set => SetProperty(ref _connectionStatus, value);
        }

        public bool IsConnected
        {
            get => _isConnected;
            set => SetProperty(ref _isConnected, value);
        }

        public ICommand ConnectCommand { get; }
        public ICommand ConnectToSessionCommand { get; }
        public ICommand ConnectWithPasswordCommand { get; }
        public ICommand ToggleFavoriteCommand { get; }
        public ICommand RenameSessionCommand { get; }
        public ICommand DeleteSessionCommand { get; }
        public ICommand OpenLicenseWindowCommand { get; }

        public MainViewModel()
        {
            LocalDeviceId = ComputeDeviceId(Environment.MachineName);

            ConnectCommand = new RelayCommand(async () => await ConnectAsync(RemoteIdInput));
            ConnectToSessionCommand = new RelayCommand<SavedSessionItem>(async item => await ConnectAsync(item.PeerId));
            ConnectWithPasswordCommand = new RelayCommand<SavedSessionItem>(ConnectWithPassword);
            ToggleFavoriteCommand = new RelayCommand<SavedSessionItem>(item =>
            {
                SessionHistoryManager.ToggleFavorite(item.PeerId);
                LoadSessions();
            });
            RenameSessionCommand = new RelayCommand<SavedSessionItem>(RenameSession);
            DeleteSessionCommand = new RelayCommand<SavedSessionItem>(item =>
            {
                SessionHistoryManager.DeleteSession(item.PeerId);
                LoadSessions();
            });
            OpenLicenseWindowCommand = new RelayCommand(OpenLicenseWindow);
            LoadSessions();

            var hubUrl = Environment.GetEnvironmentVariable("EXPLORER_REMOTE_HUB_URL") ?? DefaultHubUrl;
            _hubConnection = new HubConnectionBuilder()
                .WithUrl($"{hubUrl}?deviceId={LocalDeviceId.Replace(" ", "")}")
                .WithAutomaticReconnect()
                .Build();
            RegisterHubHandlers();
            _hubConnection.Reconnecting += _ => SetHubState("Conexão perdida — reconectando...");
            _hubConnection.Reconnected += _ => SetHubState("Conectado ao servidor");
            // Automatic reconnection gives up after a few tries; from then on the start loop retries.
            _hubConnection.Closed += _ => StartHubAsync();
            _ = StartHubAsync();
        }

        /// <summary>
        /// Nine digits from a SHA-256 of the machine name, so the ID stays the same on every start.
        /// </summary>
        private static string ComputeDeviceId(string machineName)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(machineName));
            var number = BinaryPrimitives.ReadUInt64LittleEndian(hash) % 1_000_000_000;
            return $"{number / 1_000_000:000} {number / 1000 % 1000:000} {number % 1000:000}";
        }

        private Task SetHubState(string status)
        {
            ConnectionStatus = status;
            IsConnected = _hubConnection.State == HubConnectionState.Connected;
            return Task.CompletedTask;
        }

        private async Task StartHubAsync()
        {
            while (_hubConnection.State == HubConnectionState.Disconnected)
            {
                try
                {
                    await SetHubState("Conectando ao servidor...");
                    await _hubConnection.StartAsync();
                    await SetHubState("Conectado ao servidor");
                }
                catch
                {
                    await SetHubState("Servidor indisponível — nova tentativa em 5 s");
                    await Task.Delay(5000);
                }
            }
        }

        private void RegisterHubHandlers()
        {
            // Not awaited: a request that waits for the user must not hold up the other messages.
            _hubConnection.On<SessionRequestDto, Guid>(nameof(ISignalingHubClient.ReceiveIncomingSessionRequest),
                (request, sessionId) => { _ = HandleIncomingSessionRequestAsync(request, sessionId); });

            _hubConnection.On<SessionResponseDto>(nameof(ISignalingHubClient.ReceiveSessionResponse),
                response => PendingResponse(response.SessionId).TrySetResult(response));

            _hubConnection.On<string, byte[]>(nameof(ISignalingHubClient.ReceiveRelayedInput), (fromId, data) =>
            {
                var session = FindSession(fromId);
                if (session == null || data.Length == 0) return;
                if (data[0] == 0xCB || data[0] == 0xCC)
                {
                    session.HandleIncomingInput(data);
                }
                else
                {
                    session.HandleIncomingVideoFrame(data);
                }
            });

            _hubConnection.On<string, byte[]>(nameof(ISignalingHubClient.ReceiveFileChunk),
                (fromId, data) => FindSession(fromId)?.HandleIncomingFileChunkAsync(data) ?? Task.CompletedTask);

            _hubConnection.On<byte[]>(nameof(ISignalingHubClient.ReceiveFilePacket),
                data => _lastOpenedSession?.HandleIncomingFilePacketAsync(data) ?? Task.CompletedTask);

            _hubConnection.On<ScreenFrameMessage>(nameof(ISignalingHubClient.ReceiveScreenFrame),
                frame => _activeSessions.Values.FirstOrDefault(s => s.SessionId == frame.SessionId)?.HandleIncomingScreenFrame(frame));

            _hubConnection.On<SessionTerminationDto>(nameof(ISignalingHubClient.ReceiveSessionTerminated),
                termination => _activeSessions.Values.FirstOrDefault(s => s.SessionId.ToString() == termination.SessionId)?.HandleSessionTerminated(termination));
        }

        private RemoteSessionViewModel? FindSession(string deviceId) =>
            _activeSessions.TryGetValue(deviceId.Replace(" ", ""), out var session) ? session : null;

        private TaskCompletionSource<SessionResponseDto> PendingResponse(Guid sessionId) =>
            _pendingResponses.GetOrAdd(sessionId, _ => new TaskCompletionSource<SessionResponseDto>(TaskCreationOptions.RunContinuationsAsynchronously));

        /// <summary>
        /// With an unattended password the stored one decides; without it the user is asked.
        /// </summary>
        private async Task HandleIncomingSessionRequestAsync(SessionRequestDto request, Guid sessionId)
        {
            var response = new SessionResponseDto { SessionId = sessionId };
            if (!string.IsNullOrEmpty(request.UnattendedPassword))
            {
                response.Approved = SecurityManager.ValidatePassword(request.UnattendedPassword);
                response.RejectionReason = response.Approved ? null : "Senha de acesso não supervisionado incorreta.";
            }
            else
            {
                response.Approved = AskUserToApprove(request);
                response.RejectionReason = response.Approved ? null : "O usuário recusou a solicitação de acesso.";
            }

            try
            {
                await _hubConnection.InvokeAsync("RespondToSessionRequest", response);
            }
            catch { }
        }

        private static bool AskUserToApprove(SessionRequestDto request)
        {
            return Application.Current.Dispatcher.Invoke(() => MessageBox.Show(
                $"{request.TechnicianName} ({request.TechnicianCompany}) solicita acesso a este computador.\n\nMotivo: {request.Reason}\n\nDeseja permitir?",
                "DeskView — Solicitação de acesso",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes);
        }

        /// <summary>
        /// Asks the hub for a session with the device and waits for its answer.
        /// </summary>
        public async Task<(Guid SessionId, SessionResponseDto Response)> RequestSessionAsync(string peerId, string? password)
        {
            var request = new SessionRequestDto
            {
                TargetDeviceId = peerId,
                TechnicianName = Environment.UserName,
                UnattendedPassword = string.IsNullOrEmpty(password) ? null : password
            };
            var sessionId = await _hubConnection.InvokeAsync<Guid>("RequestSession", request);
            var response = await PendingResponse(sessionId).Task;
            _pendingResponses.TryRemove(sessionId, out _);
            return (sessionId, response);
        }

        private async Task ConnectAsync(string rawPeerId, string? password = null)
        {
            var peerId = (rawPeerId ?? string.Empty).Replace(" ", "").Trim();
            if (peerId.Length == 0)
            {
                MessageBox.Show("Digite o ID do computador remoto para conectar.", "DeskView", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var saved = SessionHistoryManager.RecordSession(peerId);
            LoadSessions();

            if (_activeSessions.ContainsKey(peerId))
            {
                RestoreSessionWindow(peerId);
                return;
            }

            try
            {
                var (sessionId, response) = await RequestSessionAsync(peerId, password ?? saved.SavedPassword);
                if (response.Approved)
                {
                    OpenSessionWindow(peerId, sessionId);
                }
                else
                {
                    MessageBox.Show(response.RejectionReason ?? "A conexão foi recusada pelo computador remoto.", "DeskView", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Não foi possível conectar ao computador {peerId}: {ex.Message}", "DeskView", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OpenSessionWindow(string peerId, Guid sessionId)
        {
            var session = new RemoteSessionViewModel(_hubConnection, peerId, sessionId);
            _activeSessions[peerId] = session;
            _lastOpenedSession = session;

            var window = new RemoteSessionWindow { DataContext = session };
            window.Closed += async (s, e) =>
            {
                _activeSessions.TryRemove(peerId, out _);
                if (_lastOpenedSession == session) _lastOpenedSession = null;
                await session.DisposeAsync();
            };
            window.Show();
        }

        private async void ConnectWithPassword(SavedSessionItem item)
        {
            var prompt = new PasswordPromptWindow(item.PeerId) { Owner = _ownerWindow };
            if (prompt.ShowDialog() != true) return;

            if (prompt.RememberPassword)
            {
                SessionHistoryManager.SavePassword(item.PeerId, prompt.EnteredPassword);
            }
            await ConnectAsync(item.PeerId, prompt.EnteredPassword);
        }

        private void RenameSession(SavedSessionItem item)
        {
            var dialog = new RenameSessionWindow(item.Alias, item.PeerId) { Owner = _ownerWindow };
            if (dialog.ShowDialog() == true)
            {
                SessionHistoryManager.RenameSession(item.PeerId, dialog.NewAlias);
                LoadSessions();
            }
        }

        private void OpenLicenseWindow()
        {
            new LicenseActivationWindow { Owner = _ownerWindow }.ShowDialog();
        }

        private void LoadSessions()
        {
            Sessions.Clear();
            foreach (var session in SessionHistoryManager.LoadSessions())
            {
                Sessions.Add(session);
            }
        }

        public void AttachWindow(Window window)
        {
            _ownerWindow = window;
        }

        public List<string> GetActiveSessionDeviceIds() => _activeSessions.Keys.ToList();

        public void RestoreSessionWindow(string deviceId)
        {
            var window = Application.Current.Windows.OfType<RemoteSessionWindow>()
                .FirstOrDefault(w => w.DataContext is RemoteSessionViewModel session && session.TargetDeviceId == deviceId);
            if (window == null) return;

            window.Show();
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }
            window.Activate();
        }

        public void RestoreActiveSessionWindows()
        {
            foreach (var deviceId in GetActiveSessionDeviceIds())
            {
                RestoreSessionWindow(deviceId);
            }
        }
    }
}
