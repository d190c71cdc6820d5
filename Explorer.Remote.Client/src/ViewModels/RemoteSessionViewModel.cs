/*
 * Drives one remote-control viewing session over a SignalR hub connection. The caller hands it
 * incoming video bytes, screen frames, input-channel packets and file packets, and it turns them
 * into bindable properties, events and service calls. Nearly everything sent back to the target
 * device goes through the hub's "RelayInput" method as short byte commands; file data uses
 * "RelayFileChunk" or "SendFilePacket". The file transfer service and the shared virtual clipboard
 * singleton report back through callbacks wired in the constructor. StartTunnel must run before
 * non-JPEG video bytes arrive, or those bytes are dropped. DisposeAsync unhooks the clipboard
 * sender, tears down the timer and tunnel, and ends the session.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Win32;
using Explorer.Remote.Shared.Models;
using Explorer.Remote.Shared.Services;
using Explorer.Remote.Client.Services;

namespace Explorer.Remote.Client.ViewModels
{
    /// <summary>
    /// Holds the state of a single session against one target device and session id. Properties
    /// raise change notifications through SetProperty so a window can bind to them.
    /// IAsyncDisposable lets the owner await the termination messages sent during teardown.
    /// </summary>
    public class RemoteSessionViewModel : ViewModelBase, IAsyncDisposable
    {
        private readonly HubConnection _hubConnection;
        private readonly string _targetDeviceId;
        private readonly Guid _sessionId;
        private readonly IFileTransferService _fileTransferService;

        /// <summary>
        /// Created by StartTunnel. While it is null, non-JPEG bytes received in
        /// HandleIncomingVideoFrame are discarded.
        /// </summary>
        private TunnelStream? _tunnel;
        /// <summary>
        /// Set from outside and optional. When null, incoming clipboard text and completed files
        /// are not placed on the local clipboard, and no error is raised.
        /// </summary>
        public ClipboardSyncService? ClipboardService { get; set; }
        /// <summary>
        /// Raised with the raw bytes of each video frame that starts with the JPEG start-of-image
        /// marker, before the preview bitmap is decoded, on the thread that delivered the frame.
        /// </summary>
        public event Action<byte[]>? OnJpegFrameReceived;

        /// <summary>
        /// Receives the instance created by StartTunnel. The same object is fed incoming bytes by
        /// HandleIncomingVideoFrame and disposed in DisposeAsync.
        /// </summary>
        public event Action<TunnelStream>? OnTunnelReady;

        private ImageSource? _currentFrame;
        private string _resolutionText = "Aguardando primeiro quadro...";
        private double _fps;
        /// <summary>
        /// Counts frames from both HandleIncomingVideoFrame and HandleIncomingScreenFrame. It is
        /// also reused as the sequence number of the fallback input message in SendInputAsync.
        /// </summary>
        private long _totalFramesReceived;
        private long _totalBytesReceived;
        private int _latencyMs;
        /// <summary>
        /// Together with _frameCountInterval, measures frames over windows of at least one second.
        /// It starts in the constructor and restarts each time Fps is recomputed.
        /// </summary>
        private readonly Stopwatch _fpsStopwatch = new();
        private int _frameCountInterval;
        private string _sessionStatus = "Conectado — Recebendo vídeo em tempo real";
        private bool _isFileTransferInProgress;
        private string _fileTransferStatusText = string.Empty;
        private double _fileTransferProgressPct;
        private string _fileTransferSpeedText = string.Empty;

        public ImageSource? CurrentFrame
        {
            get => _currentFrame;
            set => SetProperty(ref _currentFrame, value);
        }

        public string ResolutionText
        {
            get => _resolutionText;
            set => SetProperty(ref _resolutionText, value);
        }

        public double Fps
        {
            get => _fps;
            set => SetProperty(ref _fps, value);
        }

        public int LatencyMs
        {
            get => _latencyMs;
            set => SetProperty(ref _latencyMs, value);
        }

        public long TotalBytesReceived
        {
            get => _totalBytesReceived;
            set => SetProperty(ref _totalBytesReceived, value);
        }

        public string SessionStatus
        {
            get => _sessionStatus;
            set => SetProperty(ref _sessionStatus, value);
        }

        public string TargetDeviceId => _targetDeviceId;
        public Guid SessionId => _sessionId;

        public bool IsFileTransferInProgress
        {
            get => _isFileTransferInProgress;
            set => SetProperty(ref _isFileTransferInProgress, value);
        }

        public string FileTransferStatusText
        {
            get => _fileTransferStatusText;
            set => SetProperty(ref _fileTransferStatusText, value);
        }

        public double FileTransferProgressPct
        {
            get => _fileTransferProgressPct;
            set => SetProperty(ref _fileTransferProgressPct, value);
        }

        public string FileTransferSpeedText
        {
            get => _fileTransferSpeedText;
            set => SetProperty(ref _fileTransferSpeedText, value);
        }

        public System.Windows.Input.ICommand TerminateSessionCommand { get; }
        public System.Windows.Input.ICommand SendFileCommand { get; }
        public System.Windows.Input.ICommand SendCtrlAltDelCommand { get; }
        public System.Windows.Input.ICommand OpenRemoteTaskManagerCommand { get; }

        public RemoteSessionViewModel(HubConnection hubConnection, string targetDeviceId, Guid sessionId)
        {
            _hubConnection = hubConnection;
            _targetDeviceId = targetDeviceId;
            _sessionId = sessionId;
            _fileTransferService = new FileTransferService();
            // The async handlers are wrapped in lambdas so RelayCommand can start them. Each
            // Execute method catches its own send errors inside.
            TerminateSessionCommand = new RelayCommand(async () => await ExecuteTerminateSessionAsync());
            SendFileCommand = new RelayCommand(ExecuteSendFile);
            SelectMonitorCommand = new RelayCommand<int>(ExecuteSelectMonitor);
            SendCtrlAltDelCommand = new RelayCommand(async () => await ExecuteSendCtrlAltDelAsync());
            OpenRemoteTaskManagerCommand = new RelayCommand(async () => await ExecuteOpenRemoteTaskManagerAsync());
            // Because the stopwatch starts here, the first Fps value covers the time from
            // construction up to the first frame that arrives after one second has passed.
            _fpsStopwatch.Start();

            // 1. Register the sending method from the viewer to the window channel (SignalR WebSocket)
            VirtualClipboardService.Instance.SendPacketAsync = SendVirtualClipboardPacketAsync;

            // 2. Immediately sends the 0xCC 0x12 packet to the remote host.
            try
            {
                // The task is discarded, so the constructor does not wait on the hub. The catch
                // below only sees exceptions thrown synchronously by SendAsync, not a failure of
                // the send itself.
                _ = _hubConnection.SendAsync("RelayInput", _targetDeviceId, new byte[] { 0xCC, 0x12 });
            }
            catch { }

            // Subscribe to real-time progress and completion callbacks before starting threads
            _fileTransferService.OnProgressChanged += (progress) =>
            {
                // The flag is true only while a report is neither completed nor failed, so the
                // final report of a transfer clears it without waiting for the other callbacks.
                IsFileTransferInProgress = !progress.IsCompleted && !progress.IsFailed;
                FileTransferProgressPct = progress.ProgressPercentage;
                FileTransferSpeedText = $"{progress.TransferSpeedMbPerSec:F2} MB/s";
                // The text is chosen in this order: completed, then failed, then in progress. For
                // example, a report at 42.37% reads as 42.4% because of the F1 format.
                FileTransferStatusText = progress.IsCompleted
                    ? $"Transferência de '{progress.FileName}' concluída com sucesso!"
                    : (progress.IsFailed
                        ? $"Falha: {progress.ErrorMessage}"
                        : $"Enviando '{progress.FileName}' ({progress.ProgressPercentage:F1}%)...");

                // Automatically clear the toast notification 4 seconds after termination to grant visual feedback
                if (progress.IsCompleted || progress.IsFailed)
                {
                    // The delayed clear checks IsFileTransferInProgress on the UI thread, so a
                    // transfer started within those 4 seconds keeps its own status text instead of
                    // having it wiped.
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(4000);
                        Application.Current?.Dispatcher?.Invoke(() =>
                        {
                            if (!IsFileTransferInProgress)
                            {
                                FileTransferStatusText = string.Empty;
                                FileTransferSpeedText = string.Empty;
                            }
                        });
                    });
                }
            };

            // Places the completed file at path on the local clipboard through ClipboardService,
            // then types a Ctrl+V key sequence into the remote session.
            _fileTransferService.OnTransferCompleted += (fileId, path) =>
            {
                IsFileTransferInProgress = false;
                FileTransferStatusText = $"Arquivo '{Path.GetFileName(path)}' pronto para colar!";

                // Copia o arquivo físico recém-recebido para a área de transferência nativa do Windows!
                try
                {
                    // When ClipboardService is null this call does nothing and throws nothing, so
                    // the paste sequence below still runs.
                    ClipboardService?.SetRemoteFiles(new[] { path });
                }
                catch (Exception ex)
                {
                    // Sem o arquivo na área de transferência, não há o que colar no remoto
                    FileTransferStatusText = $"Erro ao copiar '{Path.GetFileName(path)}' para a área de transferência: {ex.Message}";
                    // Returning here skips both the remote paste and the delayed status clear. The
                    // error text stays visible until another update replaces it.
                    return;
                }

                // Executa um Ctrl+V virtual automático no servidor remoto após 400ms.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // The 400 ms wait comes before any key is sent. The 50 ms gap keeps V held
                        // between its KeyDown and KeyUp, and the keys are released in the reverse
                        // of the press order.
                        await Task.Delay(400);
                        await SendInputAsync(InputEventType.KeyDown, normX: 0, normY: 0, keyCode: 0x11); // Ctrl Down
                        await SendInputAsync(InputEventType.KeyDown, normX: 0, normY: 0, keyCode: 0x56); // V Down
                        await Task.Delay(50);
                        await SendInputAsync(InputEventType.KeyUp, normX: 0, normY: 0, keyCode: 0x56); // V Up
                        await SendInputAsync(InputEventType.KeyUp, normX: 0, normY: 0, keyCode: 0x11); // Ctrl Up
                    }
                    catch { }
                    finally
                    {
                        // Toast feedback final on the local screen after 4 seconds.
                        await Task.Delay(4000);
                        // Runs from finally, so the status clears 4 seconds after the paste
                        // attempt whether or not a key send threw, unless a new transfer is by
                        // then in progress.
                        Application.Current?.Dispatcher?.Invoke(() =>
                        {
                            if (!IsFileTransferInProgress)
                            {
                                FileTransferStatusText = string.Empty;
                                FileTransferSpeedText = string.Empty;
                            }
                        });
                    }
                });
            };

            _fileTransferService.OnTransferFailed += (fileId, reason) =>
            {
                // Unlike the progress callback, this sets up no delayed clear, so the error text
                // remains until the next transfer or status update.
                IsFileTransferInProgress = false;
                _lastSentFilePath = string.Empty;
                _lastSentFileTime = DateTime.MinValue;
                FileTransferStatusText = $"Erro na transferência: {reason}";
            };
        }

        /// <summary>
        /// The frame handlers only set HasReceivedFirstFrame while it is still false, so this
        /// normally fires once per session.
        /// </summary>
        public event Action? OnFirstFrameReceived;

        private bool _hasReceivedFirstFrame;
        public bool HasReceivedFirstFrame
        {
            get => _hasReceivedFirstFrame;
            set
            {
                // Fires only when SetProperty reports a change and the new value is true. Setting
                // true a second time, or setting false, raises nothing.
                if (SetProperty(ref _hasReceivedFirstFrame, value) && value)
                {
                    OnFirstFrameReceived?.Invoke();
                }
            }
        }

        private bool _isDiskActive;
        public bool IsDiskActive
        {
            get => _isDiskActive;
            set => SetProperty(ref _isDiskActive, value);
        }

        private int _diskActivityPercent;
        public int DiskActivityPercent
        {
            get => _diskActivityPercent;
            set => SetProperty(ref _diskActivityPercent, value);
        }

        /// <summary>
        /// Replaced with a new 300 ms timer on every busy disk report. While it is enabled, idle
        /// reports do not switch the indicator off.
        /// </summary>
        private DispatcherTimer? _diskActivityHoldTimer;

        private string _diskActivityTooltip = "Disco remoto ocioso (0%)";
        public string DiskActivityTooltip
        {
            get => _diskActivityTooltip;
            set => SetProperty(ref _diskActivityTooltip, value);
        }

        // Propriedades do carrossel multi-monitor
        public ObservableCollection<MonitorSelectionItem> MonitorOptions { get; } = new ObservableCollection<MonitorSelectionItem>();

        /// <summary>
        /// Starts at 1, so HasMultipleMonitors is false and the carousel is empty until a report
        /// with a larger count arrives.
        /// </summary>
        private int _monitorCount = 1;
        public int MonitorCount
        {
            get => _monitorCount;
            set
            {
                // HasMultipleMonitors is computed from _monitorCount, so its change has to be
                // raised by hand here. The option list is rebuilt on every real change of the
                // count.
                if (SetProperty(ref _monitorCount, value))
                {
                    OnPropertyChanged(nameof(HasMultipleMonitors));
                    UpdateMonitorOptions();
                }
            }
        }

        private int _currentMonitorIndex;
        public int CurrentMonitorIndex
        {
            get => _currentMonitorIndex;
            set
            {
                // Rebuilding re-evaluates each item's IsSelected, so the highlight follows the
                // index whether it comes from a remote report or from ExecuteSelectMonitor.
                if (SetProperty(ref _currentMonitorIndex, value))
                {
                    UpdateMonitorOptions();
                }
            }
        }

        public bool HasMultipleMonitors => _monitorCount > 1;

        public System.Windows.Input.ICommand SelectMonitorCommand { get; }

        public void StartTunnel()
        {
            // Outgoing tunnel bytes go out through RelayInput only while the hub is connected.
            // When disconnected, or when a send fails, they are dropped silently.
            _tunnel = new TunnelStream(async (data) =>
            {
                if (_hubConnection.State == HubConnectionState.Connected)
                {
                    try
                    {
                        await _hubConnection.SendAsync("RelayInput", _targetDeviceId, data);
                    }
                    catch { }
                }
            });
            OnTunnelReady?.Invoke(_tunnel);
        }

        public void HandleIncomingVideoFrame(byte[] frameData)
        {
            // Null or empty frames return before any counter changes, so they count toward neither
            // frames, bytes nor Fps.
            if (frameData == null || frameData.Length == 0) return;

            _totalFramesReceived++;
            _totalBytesReceived += frameData.Length;
            _frameCountInterval++;
            if (!_hasReceivedFirstFrame)
            {
                HasReceivedFirstFrame = true;
            }

            // Fps divides the frame count by the actual elapsed seconds, not by exactly one. For
            // example, 31 frames counted over 1240 ms give 31 / 1.24 = 25.0.
            if (_fpsStopwatch.ElapsedMilliseconds >= 1000)
            {
                Fps = Math.Round(_frameCountInterval / (_fpsStopwatch.ElapsedMilliseconds / 1000.0), 1);
                _frameCountInterval = 0;
                _fpsStopwatch.Restart();
            }

            // Identifica se é um quadro de vídeo JPEG
            if (frameData.Length > 2 && frameData[0] == 0xFF && frameData[1] == 0xD8)
            {
                // Dispara o evento de JPEG frame recebido para a fila do Session Window Viewer
                OnJpegFrameReceived?.Invoke(frameData);

                // Exibe o preview visual da janela de visualização simultaneamente
                try
                {
                    // Dispatcher.Invoke is synchronous, so the receiving thread waits here until
                    // the UI thread has decoded the bitmap. A decode error is rethrown here and
                    // swallowed by the catch, and the previous frame stays on screen.
                    Application.Current?.Dispatcher?.Invoke(() =>
                    {
                        using var ms = new MemoryStream(frameData);
                        var bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        // OnLoad makes EndInit read the whole stream, so the using statement can
                        // dispose the MemoryStream right after. Freeze then makes the bitmap
                        // immutable, so it can be shared across threads.
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.StreamSource = ms;
                        bitmap.EndInit();
                        bitmap.Freeze();
                        CurrentFrame = bitmap;
                        ResolutionText = $"{bitmap.PixelWidth} x {bitmap.PixelHeight} (JPEG Stream)";
                    });
                }
                catch { }
            }
            else
            {
                // Alimenta o TunnelStream com os bytes brutos recebidos
                _tunnel?.PushIncoming(frameData);
            }
        }
        /// <summary>
        /// Uses the same counters and Fps logic as HandleIncomingVideoFrame. It also reports
        /// latency, takes the resolution from the message fields, and decodes every non-empty
        /// payload as a bitmap without a JPEG check.
        /// </summary>
        public void HandleIncomingScreenFrame(ScreenFrameMessage frame)
        {
            if (frame.CompressedData == null || frame.CompressedData.Length == 0) return;

            _totalFramesReceived++;
            _totalBytesReceived += frame.CompressedData.Length;
            _frameCountInterval++;
            if (!_hasReceivedFirstFrame)
            {
                HasReceivedFirstFrame = true;
            }

            if (_fpsStopwatch.ElapsedMilliseconds >= 1000)
            {
                Fps = Math.Round(_frameCountInterval / (_fpsStopwatch.ElapsedMilliseconds / 1000.0), 1);
                _frameCountInterval = 0;
                _fpsStopwatch.Restart();
            }

            // Latency is the local UTC clock minus the frame's timestamp, with a floor of 1. A
            // frame stamped 35 ms ago shows 35; one stamped ahead of the local clock shows 1.
            LatencyMs = (int)Math.Max(1.0, (DateTime.UtcNow - frame.TimestampUtc).TotalMilliseconds);
            ResolutionText = $"{frame.Width} x {frame.Height} ({frame.Codec})";

            try
            {
                Application.Current?.Dispatcher?.Invoke(() =>
                {
                    using var ms = new MemoryStream(frame.CompressedData);
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = ms;
                    bitmap.EndInit();
                    bitmap.Freeze();

                    CurrentFrame = bitmap;
                });
            }
            catch { }
        }

        public void HandleIncomingInput(byte[] data)
        {
            // Packets are routed by their first byte and, for 0xCC, by their second. Packets
            // shorter than a branch needs, or with an unmatched prefix, are ignored.
            if (data == null || data.Length == 0) return;

            if (data[0] == 0xCB)
            {
                // A second byte of 0x02 or more goes to the virtual clipboard service without
                // being awaited. Otherwise the packet is tried as plain clipboard text, and one
                // that fails to parse is dropped.
                if (data.Length >= 2 && data[1] >= 0x02)
                {
                    // Protocolo Virtual Clipboard e File Paste sob demanda (On-Demand File Clipboard)
                    _ = VirtualClipboardService.Instance.HandleIncomingVirtualPacketAsync(data);
                }
                else if (ClipboardSyncService.TryDeserializeText(data, out var text))
                {
                    // Retro-compatibilidade: texto antigo
                    ClipboardService?.SetRemoteText(text);
                }
            }
            else if (data[0] == 0xCC && data.Length >= 4 && data[1] == 0x10)
            {
                // The third byte is the monitor count and the fourth is the current index, with
                // 0xFF meaning -1. For example, {0xCC, 0x10, 0x03, 0xFF} gives three monitors with
                // the "Todas" entry selected, and {0xCC, 0x10, 0x02, 0x01} selects the second
                // screen.
                int rawCount = data[2];
                int rawIndex = data[3] == 0xFF ? -1 : data[3];

                // These setters run on the thread that delivered the packet. The option list
                // itself is rebuilt on the UI thread by UpdateMonitorOptions.
                MonitorCount = rawCount;
                CurrentMonitorIndex = rawIndex;
            }
            else if (data[0] == 0xCC && data.Length >= 4 && data[1] == 0x30)
            {
                // A third byte of 0x01 marks the disk as busy, and the fourth carries the
                // percentage. The whole update runs on the UI thread because the hold timer is a
                // DispatcherTimer, which ticks on the dispatcher that created it.
                bool isWorking = data[2] == 0x01;
                int diskPct = data[3];
                Application.Current?.Dispatcher?.Invoke(() =>
                {
                    DiskActivityPercent = diskPct;

                    if (isWorking)
                    {
                        IsDiskActive = true;
                        DiskActivityTooltip = $"Atividade do HD: {diskPct}% (Lendo/Gravando dados no computador remoto)";

                        // Temporizador de "hold" (mantém o LED aceso por 300ms) para garantir leituras estáveis
                        _diskActivityHoldTimer?.Stop();
                        // The previous timer was stopped and a fresh one is created, so a stream
                        // of busy reports keeps pushing the 300 ms turn-off point forward. For
                        // example, busy reports 200 ms apart keep the indicator lit until 300 ms
                        // after the last one.
                        _diskActivityHoldTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
                        _diskActivityHoldTimer.Tick += (s, e) =>
                        {
                            // Stopping first makes the timer fire only once and leaves IsEnabled
                            // false afterwards, which the idle branch relies on.
                            _diskActivityHoldTimer?.Stop();
                            IsDiskActive = false;
                            DiskActivityTooltip = "Disco remoto ocioso (0%)";
                        };
                        _diskActivityHoldTimer.Start();
                    }
                    else
                    {
                        // Se a leitura diz que o disco está ocioso, apaga o LED apenas se o timer já tiver expirado
                        if (_diskActivityHoldTimer == null || !_diskActivityHoldTimer.IsEnabled)
                        {
                            // Reached only when no hold timer exists or it has already fired. An
                            // idle report that arrives within 300 ms of a busy one therefore
                            // leaves the indicator on.
                            IsDiskActive = false;
                            DiskActivityTooltip = "Disco remoto ocioso (0%)";
                        }
                    }
                });
            }
        }

        public async Task HandleIncomingFileChunkAsync(byte[] chunkData)
        {
            // Both file entry points pass packets to the same service and differ only in how
            // acknowledgements go back. This one sends them with RelayFileChunk; the next one
            // invokes SendFilePacket.
            await _fileTransferService.HandleIncomingPacketAsync(chunkData, async (ack) =>
            {
                // Acknowledgements are dropped while disconnected, and send errors are swallowed,
                // so a failed acknowledgement never surfaces from this callback.
                if (_hubConnection.State == HubConnectionState.Connected)
                {
                    try
                    {
                        await _hubConnection.SendAsync("RelayFileChunk", _targetDeviceId, ack);
                    }
                    catch { }
                }
            });
        }

        public async Task HandleIncomingFilePacketAsync(byte[] packetData)
        {
            await _fileTransferService.HandleIncomingPacketAsync(packetData, async (ack) =>
            {
                if (_hubConnection.State == HubConnectionState.Connected)
                {
                    try
                    {
                        // InvokeAsync waits for the hub method to finish, unlike SendAsync, so
                        // this path takes one round trip per acknowledgement.
                        await _hubConnection.InvokeAsync("SendFilePacket", _targetDeviceId, true, ack);
                    }
                    catch { }
                }
            });
        }

        public void HandleSessionEnded(string reason = "Sessão encerrada pelo host remoto.")
        {
            // Only the status text changes. The connection, tunnel and timer stay as they are
            // until DisposeAsync.
            SessionStatus = reason;
        }

        public void HandleSessionTerminated(SessionTerminationDto termination)
        {
            // Wraps the termination message's reason in a fixed sentence. Like HandleSessionEnded,
            // it changes no other state.
            SessionStatus = $"Sessão encerrada pelo agente remoto. ({termination.Reason})";
        }

        // Async injection of mouse and keyboard to the remote agent
        public async Task SendInputAsync(InputEventType type, double normX, double normY, MouseButtonType button = MouseButtonType.None, int wheelDelta = 0, int keyCode = 0)
        {
            // While the hub is not connected, input is dropped without error, and neither the
            // relay nor the fallback is tried.
            if (_hubConnection.State != HubConnectionState.Connected) return;

            // Tenta primeiro o caminho RelayInput com o pacote binário.
            // Se o envio falhar, executa o fallback para o método SendRemoteInput do Hub.
            var payload = WindowsInputInjectionService.SerializeInputPacket(type, normX, normY, button, wheelDelta, keyCode);

            // The JSON fallback runs only when the RelayInput send throws. It clamps coordinates
            // into 0..1, so a normX of 1.3 goes out as 1.0, while the binary payload above was
            // built from the unclamped values.
            try
            {
                // Melhor Caminho (WebSocket RelayInput)
                await _hubConnection.SendAsync("RelayInput", _targetDeviceId, payload);
            }
            catch
            {
                // Fallback primário: envia o mesmo evento com codificação nativa do SignalR JSON.
                try
                {
                    // SequenceNumber takes the current count of received frames, so its value
                    // follows incoming video rather than the number of inputs sent.
                    var remoteInputMsg = new RemoteInputMessage
                    {
                        SessionId = _sessionId,
                        EventType = type,
                        NormalizedX = Math.Clamp(normX, 0.0, 1.0),
                        NormalizedY = Math.Clamp(normY, 0.0, 1.0),
                        Button = button,
                        WheelDelta = wheelDelta,
                        KeyCode = keyCode,
                        SequenceNumber = _totalFramesReceived
                    };
                    await _hubConnection.InvokeAsync("SendRemoteInput", _targetDeviceId, remoteInputMsg);
                }
                catch
                {
                }
            }
        }

        public async Task SendClipboardTextAsync(string text)
        {
            // Nothing is sent for null or empty text, or while disconnected. The payload comes
            // from ClipboardSyncService, whose TryDeserializeText is what HandleIncomingInput uses
            // for incoming text.
            if (string.IsNullOrEmpty(text) || _hubConnection.State != HubConnectionState.Connected) return;
            var payload = ClipboardSyncService.SerializeText(text);
            try
            {
                await _hubConnection.SendAsync("RelayInput", _targetDeviceId, payload);
            }
            catch { }
        }

        /// <summary>
        /// Registered in the constructor as the virtual clipboard service's send delegate.
        /// ConfigureAwait(false) lets the continuation run off the UI thread, and hub errors are
        /// swallowed, so the service never receives an exception from the send.
        /// </summary>
        public async Task SendVirtualClipboardPacketAsync(byte[] packet)
        {
            if (_hubConnection.State == HubConnectionState.Connected)
            {
                try
                {
                    await _hubConnection.SendAsync("RelayInput", _targetDeviceId, packet).ConfigureAwait(false);
                }
                catch { }
            }
        }

        public bool TrySendCopiedFiles(string[] filePaths)
        {
            // Returns true once the announcement has started, not when it completes. The task is
            // discarded, so its failures do not reach the caller.
            if (filePaths == null || filePaths.Length == 0) return false;
            _ = VirtualClipboardService.Instance.AnnounceCopiedFilesAsync(filePaths);
            return true;
        }

        public void OnLocalFilesCopied(string[] filePaths)
        {
            // Starts the same announcement as TrySendCopiedFiles, without waiting for it and
            // without a return value.
            _ = VirtualClipboardService.Instance.AnnounceCopiedFilesAsync(filePaths);
        }

        private string _lastSentFilePath = string.Empty;
        private DateTime _lastSentFileTime = DateTime.MinValue;

        public void SendFile(string filePath)
        {
            // A blank or missing path returns silently without touching the transfer status.
            if (string.IsNullOrWhiteSpace(filePath) || !System.IO.File.Exists(filePath))
                return;

            // Bloqueia envio concorrente de múltiplos arquivos para evitar colisão do FileChunk e do Sender
            if (IsFileTransferInProgress)
            {
                return;
            }

            // The flag is set before the background task starts, so any later call that reaches
            // the check above is rejected until the flag is cleared.
            IsFileTransferInProgress = true;
            FileTransferStatusText = $"Preparando '{Path.GetFileName(filePath)}'...";

            _ = Task.Run(async () =>
            {
                try
                {
                    // Each packet is first sent with RelayFileChunk. If that throws, the same
                    // bytes go through SendFilePacket, and an exception from that fallback is not
                    // caught in this callback, so it goes back into SendFileAsync. Packets are
                    // skipped while disconnected.
                    await _fileTransferService.SendFileAsync(filePath, async (packetBytes) =>
                    {
                        if (_hubConnection.State == HubConnectionState.Connected)
                        {
                            try
                            {
                                await _hubConnection.SendAsync("RelayFileChunk", _targetDeviceId, packetBytes);
                            }
                            catch
                            {
                                // Fallback para o método SendFilePacket do Hub se falhar
                                await _hubConnection.InvokeAsync("SendFilePacket", _targetDeviceId, true, packetBytes);
                            }
                        }
                    });
                }
                catch (Exception ex)
                {
                    // An error is reported on the UI thread and clears the in-progress flag, so a
                    // new send is allowed. On success, the flag is cleared by the progress
                    // callback when it reports completion or failure.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        FileTransferStatusText = $"Erro: {ex.Message}";
                        IsFileTransferInProgress = false;
                    });
                }
            });
        }

        public void ExecuteSendFile()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Selecione um arquivo para transferir com validação SHA-256",
                Filter = "Todos os Arquivos (*.*)|*.*"
            };

            // ShowDialog returns a nullable bool, so only an explicit true starts a transfer.
            // Cancelling or closing the dialog leaves everything unchanged.
            if (dialog.ShowDialog() == true)
            {
                SendFile(dialog.FileName);
            }
        }

        public async Task ExecuteTerminateSessionAsync()
        {
            try
            {
                // Each remote step below has its own catch, so one failed step does not stop the
                // later ones. While disconnected, only this status text changes.
                SessionStatus = "Encerrando sessão...";

                if (_hubConnection != null && _hubConnection.State == HubConnectionState.Connected)
                {
                    try
                    {
                        // Notifica o host remoto para parar de enviar a tela
                        var closeCmd = new byte[] { 0xCC, 0xFF };
                        // This two-byte command goes first, over RelayInput. The two hub methods
                        // are then invoked in order, each awaited to completion before the next.
                        await _hubConnection.SendAsync("RelayInput", _targetDeviceId, closeCmd);
                    }
                    catch { }

                    // 1. Notifica ao host para encerrar a sessão de screen share
                    try
                    {
                        await _hubConnection.InvokeAsync("EndRemoteSession", _targetDeviceId);
                    }
                    catch { }

                    // 2. Solicita ao servidor o encerramento da sessão
                    try
                    {
                        // Carries the session id as a string, plus a fixed reason and origin.
                        var dto = new SessionTerminationDto(
                            _sessionId.ToString(),
                            "Encerrada pelo operador.",
                            "Operator"
                        );
                        await _hubConnection.InvokeAsync("TerminateSession", _targetDeviceId, true, dto);
                    }
                    catch { }
                }
            }
            catch { }
        }

        public void ExecuteSelectMonitor(int targetIndex)
        {
            // Grava o índice selecionado no estado local (byte encoding: -1 -> 255, 0..254 -> bytes)
            CurrentMonitorIndex = targetIndex;

            // Local state has already changed before this check, so the carousel selection updates
            // even when the command cannot be sent.
            if (_hubConnection?.State == HubConnectionState.Connected)
            {
                // Encoding -1 as 255 mirrors the decoding of 0xFF as -1 in HandleIncomingInput.
                // For example, selecting the second screen sends {0xCC, 0x11, 0x01}. The send task
                // is discarded, so its failure goes unobserved.
                var monitorId = (byte)(targetIndex == -1 ? 255 : targetIndex);
                // 0xCC 0x11 [MonitorId]
                var cmd = new byte[] { 0xCC, 0x11, monitorId };
                _ = _hubConnection.SendAsync("RelayInput", _targetDeviceId, cmd);
            }
        }

        public async Task ExecuteSendCtrlAltDelAsync()
        {
            if (_hubConnection?.State == HubConnectionState.Connected)
            {
                try
                {
                    var cmd = new byte[] { 0xCC, 0x20 };
                    await _hubConnection.SendAsync("RelayInput", _targetDeviceId, cmd);
                    // The status changes only after the send completes without throwing; a failed
                    // send leaves the previous status in place.
                    SessionStatus = "Comando Ctrl + Alt + Del enviado!";
                }
                catch { }
            }
        }

        public async Task ExecuteOpenRemoteTaskManagerAsync()
        {
            if (_hubConnection?.State == HubConnectionState.Connected)
            {
                try
                {
                    var cmd = new byte[] { 0xCC, 0x21 };
                    await _hubConnection.SendAsync("RelayInput", _targetDeviceId, cmd);
                    // Follows the same pattern as ExecuteSendCtrlAltDelAsync: a two-byte command
                    // over RelayInput, with the status set only after a successful send.
                    SessionStatus = "Abrindo Gerenciador de Tarefas remoto...";
                }
                catch { }
            }
        }

        private void UpdateMonitorOptions()
        {
            // The rebuild is queued on the UI thread without waiting. It reads _monitorCount and
            // _currentMonitorIndex when it runs, so back-to-back changes of count and index both
            // produce lists built from the latest values.
            Application.Current?.Dispatcher.InvokeAsync(() =>
            {
                MonitorOptions.Clear();
                // With one monitor or fewer, the list stays empty. Otherwise it holds one entry
                // per screen plus a final "Todas" entry with index -1. For example, a count of 3
                // with index 1 yields Tela 1, Tela 2 (selected), Tela 3 and Todas.
                if (_monitorCount > 1)
                {
                    for (int i = 0; i < _monitorCount; i++)
                    {
                        MonitorOptions.Add(new MonitorSelectionItem
                        {
                            Index = i,
                            Label = $"🖥️ Tela {i + 1}",
                            IsSelected = _currentMonitorIndex == i
                        });
                    }
                    MonitorOptions.Add(new MonitorSelectionItem
                    {
                        Index = -1,
                        Label = "🖥️ Todas",
                        IsSelected = _currentMonitorIndex == -1
                    });
                }
            });
        }

        public async ValueTask DisposeAsync()
        {
            // Teardown order: the hold timer and tunnel first, then the clipboard sender is
            // unhooked, then the termination messages are sent, and the file service is disposed
            // last. Each step has its own catch, so one failure does not skip the rest.
            try { _diskActivityHoldTimer?.Stop(); } catch { }
            _diskActivityHoldTimer = null;
            try { _tunnel?.Dispose(); } catch { }
            _tunnel = null;

            // Limpa o canal com segurança para evitar quebra se o Dispose for chamado fora de ordem
            if (VirtualClipboardService.Instance.SendPacketAsync == new Func<byte[], Task>(SendVirtualClipboardPacketAsync))
            {
                // Delegates compare equal when they wrap the same method on the same instance. The
                // shared sender is therefore cleared only if it still belongs to this session, and
                // a registration made by another session is left in place.
                VirtualClipboardService.Instance.SendPacketAsync = null;
            }

            // ExecuteTerminateSessionAsync sends nothing once the hub is no longer connected, so
            // disposing after a disconnect only updates the status text.
            try { await ExecuteTerminateSessionAsync(); } catch { }

            try
            {
                // The service is disposed only when its runtime type implements IDisposable.
                if (_fileTransferService is IDisposable disposableFileTransfer)
                {
                    disposableFileTransfer.Dispose();
                }
            }
            catch { }
        }
    }
}
