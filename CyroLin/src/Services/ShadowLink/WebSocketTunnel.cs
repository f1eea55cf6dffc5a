/*
 * Carries many TCP streams over one encrypted WebSocket connection. ConnectAsync opens the socket,
 * runs the ShadowHandshake exchange to get a ShadowCipher, and then starts ReadLoopAsync in the
 * background. Each forwarded connection gets a new stream id and its own frame channel in
 * _streamChannels. The read loop routes decrypted frames to those channels by id, and all senders
 * go through _writeLock. Every frame travels as one WebSocket message, with its header and its
 * payload encrypted separately. The forwarding methods do nothing until ConnectAsync has
 * completed.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Threading.Channels;
using CyroLin.Tunnel.Upstream;

namespace CyroLin.Services.ShadowLink
{
    /// <summary>
    /// ShadowLink 主力传输：通过 WebSocket (TLS 443) 传输信封加密帧
    /// </summary>
    public sealed class WebSocketTunnel : IDisposable, IAsyncDisposable, IShadowLinkTunnel
    {
        private readonly string _serverHost;
        private readonly int _wsPort;
        private readonly string _wsPath;
        private readonly byte[] _psk;
        private readonly byte[] _serverPubKey;
        private readonly string? _cdnHost;

        private ClientWebSocket? _ws;
        private ShadowCipher? _cipher;
        private readonly FrameCodec _codec = new();
        private readonly SemaphoreSlim _writeLock = new(1, 1);
        /// <summary>
        /// Entries are added by the forwarding methods before their Connect frame goes out and
        /// removed in their finally blocks. Frames for ids that are not present are dropped by the
        /// read loop.
        /// </summary>
        private readonly ConcurrentDictionary<int, Channel<Frame>> _streamChannels = new();
        /// <summary>
        /// Incremented atomically, so the first stream gets id 1; id 0 is used only by the close
        /// frame that DisconnectAsync sends.
        /// </summary>
        private int _streamCounter;
        /// <summary>
        /// Volatile because the read loop, the relay tasks and outside callers read and clear this
        /// flag on different threads.
        /// </summary>
        private volatile bool _connected;
        private Task? _readLoopTask;
        private CancellationTokenSource? _cts;
        private long _totalBytesSent;
        private long _totalBytesReceived;

        public bool IsConnected => _connected;
        public string? ConnectedServerIp { get; private set; }
        public long TotalBytesSent => Interlocked.Read(ref _totalBytesSent);
        public long TotalBytesReceived => Interlocked.Read(ref _totalBytesReceived);
        public event Action<string>? OnLog;
        public Action<Socket>? SocketProtector { get; set; }
        public event Action<byte[]>? OnUdpResponse;
        public event Action? OnTunnelDied;

        public WebSocketTunnel(ServerConnectionInfo config)
        {
            _serverHost = config.Host;
            // Missing WebSocket settings fall back to port 443 and path "/ws".
            _wsPort = config.WsPort ?? 443;
            _wsPath = config.WsPath ?? "/ws";
            // PSK must be hex and PublicKey must be base64, otherwise the constructor throws a
            // FormatException.
            _psk = Convert.FromHexString(config.PSK);
            _serverPubKey = Convert.FromBase64String(config.PublicKey);
            _cdnHost = config.CdnHost;
        }

        public Task ConnectAsync(CancellationToken ct = default)
            => ConnectAsync(ct, ct);

        /// <summary>
        /// connectToken limits DNS, the socket connect and the handshake. lifetimeToken is linked
        /// into the read loop's token source, so cancelling it later ends the tunnel.
        /// </summary>
        public async Task ConnectAsync(CancellationToken lifetimeToken, CancellationToken connectToken)
        {
            var connectHost = _cdnHost ?? _serverHost;
            var uri = new Uri($"wss://{connectHost}:{_wsPort}{_wsPath}");
            // ConnectedServerIp only records the address, preferring IPv4 over IPv6. A DNS failure
            // leaves it null, but the connection is still attempted through the URI.
            if (IPAddress.TryParse(connectHost, out var directIp))
            {
                ConnectedServerIp = directIp.ToString();
            }
            else
            {
                try
                {
                    var addrs = await Dns.GetHostAddressesAsync(connectHost, connectToken);
                    ConnectedServerIp = Array.Find(addrs, ip => ip.AddressFamily == AddressFamily.InterNetwork)?.ToString()
                        ?? Array.Find(addrs, ip => ip.AddressFamily == AddressFamily.InterNetworkV6)?.ToString();
                }
                catch { ConnectedServerIp = null; }
            }

            OnLog?.Invoke($"WS connecting to {uri} (CDN: {_cdnHost ?? "none"})...");

            _ws = new ClientWebSocket();
            _ws.Options.AddSubProtocol("shadowlink");

            // The URI names the CDN host, while the Host header carries the real server name and
            // port.
            if (_cdnHost != null)
            {
                // CDN 模式：Host header = 服务器域名
                _ws.Options.SetRequestHeader("Host", $"{_serverHost}:{_wsPort}");
            }

            // A custom handler lets each new socket be passed to SocketProtector before it
            // connects; the socket is always created as IPv4 TCP with Nagle disabled.
            if (SocketProtector != null)
            {
                var protector = SocketProtector;
                var handler = new SocketsHttpHandler
                {
                    SslOptions = new System.Net.Security.SslClientAuthenticationOptions
                    {
                        RemoteCertificateValidationCallback = (_, __, ___, ____) => true,
                    },
                    ConnectCallback = async (ctx, ct) =>
                    {
                        var socket = new System.Net.Sockets.Socket(
                            System.Net.Sockets.AddressFamily.InterNetwork,
                            System.Net.Sockets.SocketType.Stream,
                            System.Net.Sockets.ProtocolType.Tcp)
                        {
                            NoDelay = true
                        };
                        try
                        {
                            protector?.Invoke(socket);
                            await socket.ConnectAsync(ctx.DnsEndPoint, ct).ConfigureAwait(false);
                            return new System.Net.Sockets.NetworkStream(socket, ownsSocket: true);
                        }
                        catch { socket.Dispose(); throw; }
                    }
                };
                await _ws.ConnectAsync(uri, new HttpMessageInvoker(handler), connectToken);
            }
            else
            {
                _ws.Options.RemoteCertificateValidationCallback = (_, __, ___, ____) => true;
                await _ws.ConnectAsync(uri, connectToken);
            }
            OnLog?.Invoke("WebSocket connected, starting ShadowLink handshake...");

            // 信封握手 over WS
            var (clientHello, ephKp, clientNonce) = ShadowHandshake.BuildClientHello(_serverPubKey, _psk);
            await WsSendAsync(clientHello, connectToken);

            var serverHello = await WsReceiveAsync(connectToken);
            // A Close in place of a reply comes back as an empty array and is rejected here just
            // like a short ServerHello.
            if (serverHello.Length < 103)
                throw new IOException("ServerHello too short or connection rejected");

            _cipher = ShadowHandshake.FinishClient(serverHello, ephKp, _serverPubKey, _psk, clientNonce);
            // Set before the read loop starts, because the loop exits at once while this flag is
            // false.
            _connected = true;

            _cts = CancellationTokenSource.CreateLinkedTokenSource(lifetimeToken);
            // Not awaited; the loop keeps running until its token is cancelled or the link fails.
            _readLoopTask = ReadLoopAsync(_cts.Token);

            OnLog?.Invoke("ShadowLink tunnel established over WebSocket");
        }

        /// <summary>
        /// 转发一个本地 TCP 连接到远程
        /// </summary>
        public async Task ForwardConnectionAsync(Stream clientStream, string host, int port, CancellationToken ct)
        {
            // Returns silently when there is no tunnel, without touching clientStream.
            if (_cipher == null || _ws == null || !_connected) return;

            var targetBytes = Encoding.UTF8.GetBytes($"{host}:{port}");
            var streamId = Interlocked.Increment(ref _streamCounter);

            // The channel is registered before the Connect frame is sent, so a fast ConnectAck
            // cannot arrive for an unknown id and be dropped.
            var channel = Channel.CreateUnbounded<Frame>(new UnboundedChannelOptions { SingleReader = true });
            _streamChannels[streamId] = channel;

            try
            {
                var connectFrame = new Frame { Type = FrameType.Connect, StreamId = streamId, Payload = targetBytes };
                await SendFrameAsync(connectFrame, ct);

                var ackFrame = await channel.Reader.ReadAsync(ct);
                // Any other first frame, such as Disconnect, ends the stream without relaying, and
                // clientStream is left open for the caller.
                if (ackFrame.Type != FrameType.ConnectAck) return;

                using var relayCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                var relayToken = relayCts.Token;

                var uploadTask = RelayLocalToWsAsync(clientStream, streamId, relayToken);
                var downloadTask = RelayChannelToLocalAsync(clientStream, channel.Reader, relayToken);

                // Whichever direction finishes first cancels the other. For example, a local EOF
                // sends Disconnect, the upload task completes, and then the download wait is
                // cancelled.
                await Task.WhenAny(uploadTask, downloadTask);
                relayCts.Cancel();

                try { await Task.WhenAll(uploadTask, downloadTask); }
                catch (OperationCanceledException) { }
                catch { /* ignored */ }
            }
            finally
            {
                // After removal, late frames for this id are dropped by the read loop.
                _streamChannels.TryRemove(streamId, out _);
            }
        }

        /// <summary>
        /// 转发本地 TCP 连接到远程，先发 Connect，等 ConnectAck，
        /// 把 initialData 随 ConnectAck 之后立即作为 Data 帧发出，
        /// 然后再开始正常双向中继。减少握手往返。
        /// </summary>
        public async Task ForwardConnectionWithDataAsync(Stream clientStream, string host, int port,
            byte[] initialData, CancellationToken ct)
        {
            if (_cipher == null || _ws == null || !_connected) return;

            var targetBytes = Encoding.UTF8.GetBytes($"{host}:{port}");
            var streamId = Interlocked.Increment(ref _streamCounter);

            var channel = Channel.CreateUnbounded<Frame>(new UnboundedChannelOptions { SingleReader = true });
            _streamChannels[streamId] = channel;

            try
            {
                // 发 Connect 帧
                var connectFrame = new Frame { Type = FrameType.Connect, StreamId = streamId, Payload = targetBytes };
                await SendFrameAsync(connectFrame, ct);

                // 等 ConnectAck
                var ackFrame = await channel.Reader.ReadAsync(ct);
                if (ackFrame.Type != FrameType.ConnectAck) return;

                // initialData 随 ConnectAck 之后立即发出
                if (initialData.Length > 0)
                {
                    // An empty initialData sends no Data frame, so this behaves like
                    // ForwardConnectionAsync.
                    var dataFrame = new Frame { Type = FrameType.Data, StreamId = streamId, Payload = initialData };
                    await SendFrameAsync(dataFrame, ct);
                    // Counted only after the send completes, matching how the upload relay counts
                    // bytes.
                    Interlocked.Add(ref _totalBytesSent, initialData.Length);
                }

                using var relayCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                var relayToken = relayCts.Token;

                var uploadTask = RelayLocalToWsAsync(clientStream, streamId, relayToken);
                var downloadTask = RelayChannelToLocalAsync(clientStream, channel.Reader, relayToken);

                await Task.WhenAny(uploadTask, downloadTask);
                relayCts.Cancel();

                try { await Task.WhenAll(uploadTask, downloadTask); }
                catch (OperationCanceledException) { }
                catch { /* ignored */ }
            }
            finally
            {
                _streamChannels.TryRemove(streamId, out _);
            }
        }

        #region Relay

        private async Task RelayLocalToWsAsync(Stream local, int streamId, CancellationToken ct)
        {
            try
            {
                // Each local read of up to 8192 bytes becomes one Data frame carrying just the
                // bytes read.
                var buffer = new byte[8192];
                while (!ct.IsCancellationRequested && _connected)
                {
                    var read = await local.ReadAsync(buffer, ct);
                    // A zero-byte read means the local side closed, so the peer is sent Disconnect
                    // for this stream only.
                    if (read == 0)
                    {
                        var closeFrame = new Frame { Type = FrameType.Disconnect, StreamId = streamId };
                        await SendFrameAsync(closeFrame, ct);
                        return;
                    }
                    var dataFrame = new Frame { Type = FrameType.Data, StreamId = streamId, Payload = buffer[..read] };
                    await SendFrameAsync(dataFrame, ct);
                    Interlocked.Add(ref _totalBytesSent, read);
                }
            }
            catch { /* ignored */ }
        }

        private async Task RelayChannelToLocalAsync(Stream local, ChannelReader<Frame> reader, CancellationToken ct)
        {
            try
            {
                while (true)
                {
                    // Queued frames are drained before waiting again. Non-Data frames such as
                    // ConnectAck are skipped, and Disconnect ends the relay even if frames remain.
                    while (reader.TryRead(out var frame))
                    {
                        if (frame.Type == FrameType.Disconnect) return;
                        if (frame.Type != FrameType.Data) continue;
                        await local.WriteAsync(frame.Payload, ct);
                        await local.FlushAsync(ct);
                        Interlocked.Add(ref _totalBytesReceived, frame.Payload.Length);
                    }
                    // WaitToReadAsync returns false once the read loop completes the writer, after
                    // a Disconnect or when the tunnel goes down.
                    if (!await reader.WaitToReadAsync(ct)) break;
                }
            }
            catch { /* ignored */ }
        }

        private async Task ReadLoopAsync(CancellationToken ct)
        {
            bool tunnelDiedRaised = false;
            try
            {
                while (!ct.IsCancellationRequested && _connected)
                {
                    var frame = await ReceiveFrameAsync(ct);
                    // 服务端关闭或接收/解密出错：若非本端取消，即视为隧道已断开
                    if (frame == null) { tunnelDiedRaised = !ct.IsCancellationRequested; break; }

                    // The heartbeat is echoed back with the same stream id and payload.
                    if (frame.Type == FrameType.Heartbeat)
                    {
                        // 回复心跳帧（服务端用于检测死连接）
                        var hb = new Frame { Type = FrameType.Heartbeat, StreamId = frame.StreamId, Payload = frame.Payload };
                        await SendFrameAsync(hb, ct);
                        continue;
                    }

                    // UDP replies go straight to OnUdpResponse whatever their stream id, bypassing
                    // the stream channels.
                    if (frame.Type == FrameType.UdpData)
                    {
                        OnUdpResponse?.Invoke(frame.Payload);
                        continue;
                    }

                    if (_streamChannels.TryGetValue(frame.StreamId, out var channel))
                    {
                        // The channel is unbounded, so TryWrite fails only after completion.
                        // Completing right after a Disconnect lets the reader see that frame and
                        // then the end of the channel.
                        channel.Writer.TryWrite(frame);
                        if (frame.Type == FrameType.Disconnect)
                            channel.Writer.TryComplete();
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch
            {
                // Any other failure, such as a heartbeat send error, marks the link down and
                // counts as a tunnel death.
                _connected = false;
                tunnelDiedRaised = true;
            }
            finally
            {
                // Channels are completed only when the link is down, which wakes every relay
                // waiting in RelayChannelToLocalAsync.
                if (!_connected)
                {
                    foreach (var ch in _streamChannels.Values)
                        ch.Writer.TryComplete();
                    if (tunnelDiedRaised)
                        OnTunnelDied?.Invoke();
                }
            }
        }

        #endregion

        #region Frame I/O over WebSocket

        /// <summary>
        /// Encoding and encryption happen before the lock is taken; only the WebSocket send is
        /// serialized, because ClientWebSocket allows a single send at a time.
        /// </summary>
        private async Task SendFrameAsync(Frame frame, CancellationToken ct)
        {
            if (_cipher == null || _ws == null) return;
            var raw = _codec.Encode(frame);
            // The first 9 encoded bytes are the frame header and are encrypted separately from the
            // payload.
            var headerEnc = _cipher.EncryptHeader(raw.AsSpan(0, 9));
            var payloadEnc = _cipher.EncryptPayload(raw.AsSpan(9));

            var message = new byte[headerEnc.Length + payloadEnc.Length];
            headerEnc.CopyTo(message, 0);
            payloadEnc.CopyTo(message, headerEnc.Length);

            await _writeLock.WaitAsync(ct);
            try
            {
                await WsSendAsync(message, ct);
            }
            finally { _writeLock.Release(); }
        }

        private async Task<Frame?> ReceiveFrameAsync(CancellationToken ct)
        {
            if (_cipher == null || _ws == null) return null;
            try
            {
                var message = await WsReceiveAsync(ct);
                // An encrypted header is 9 + 28 bytes, and the payload adds 16 bytes. A 100-byte
                // payload therefore arrives as a 37 + 116 = 153-byte message, with the length
                // taken from the decrypted header.
                const int headerEncSize = 9 + 28;
                const int overhead = 16;
                if (message.Length < headerEncSize) return null;

                var headerEnc = message.AsSpan(0, headerEncSize).ToArray();
                var plainHeader = _cipher.DecryptHeader(headerEnc);
                var payloadLen = FrameCodec.GetPayloadLength(plainHeader);

                var payloadEncOffset = headerEncSize;
                // A message shorter than the header's declared length makes AsSpan throw. The
                // catch below turns that into null with the link marked down, and any bytes past
                // the declared length are ignored.
                var payloadEnc = message.AsSpan(payloadEncOffset, payloadLen + overhead).ToArray();
                var plainPayload = _cipher.DecryptPayload(payloadEnc);

                var raw = new byte[9 + plainPayload.Length];
                plainHeader.CopyTo(raw.AsSpan());
                plainPayload.CopyTo(raw.AsSpan(9));
                return FrameCodec.Decode(raw);
            }
            catch
            {
                _connected = false;
                return null;
            }
        }

        private async Task WsSendAsync(byte[] data, CancellationToken ct)
        {
            if (_ws == null) return;
            // Each frame is sent as a single complete binary message.
            await _ws.SendAsync(data, WebSocketMessageType.Binary, true, ct);
        }

        private async Task<byte[]> WsReceiveAsync(CancellationToken ct)
        {
            if (_ws == null) return Array.Empty<byte>();
            // Fragments are joined until EndOfMessage. A Close yields an empty array and clears
            // _connected.
            var buffer = new byte[16384];
            using var payload = new MemoryStream();

            while (true)
            {
                var result = await _ws.ReceiveAsync(buffer, ct);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    _connected = false;
                    return Array.Empty<byte>();
                }

                if (result.Count > 0)
                    payload.Write(buffer, 0, result.Count);

                if (result.EndOfMessage)
                    break;
            }

            return payload.ToArray();
        }

        #endregion

        #region Lifecycle

        /// <summary>
        /// The flag is cleared before cancelling so that loops checking it stop. The close frame
        /// with stream id 0 and the WebSocket close are attempted only while the socket is open.
        /// Fields are nulled afterwards so the forwarding methods return early, and a second call
        /// does nothing harmful. _writeLock is left alive here and is disposed by DisposeAsync.
        /// </summary>
        public async Task DisconnectAsync()
        {
            _connected = false;
            _cts?.Cancel();
            try
            {
                if (_ws?.State == WebSocketState.Open)
                {
                    var closeFrame = new Frame { Type = FrameType.Disconnect, StreamId = 0 };
                    await SendFrameAsync(closeFrame, CancellationToken.None);
                    await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                }
            }
            catch { /* ignored */ }
            _cipher?.Dispose();
            _ws?.Dispose();
            _cts?.Dispose();
            _cipher = null; _ws = null; _cts = null;
        }

        /// <summary>
        /// Unlike DisconnectAsync, this sends no close frame or close handshake; it only releases
        /// resources.
        /// </summary>
        public void Dispose()
        {
            _connected = false;
            _cipher?.Dispose();
            _ws?.Dispose();
            _cts?.Dispose();
            _writeLock.Dispose();
        }

        /// <summary>
        /// 异步释放资源，避免同步阻塞 UI 线程
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            // Runs the full disconnect sequence first and then releases the write lock, which
            // DisconnectAsync leaves in place.
            await DisconnectAsync();
            _writeLock.Dispose();
        }

        #endregion
    }
}
