using System.Buffers.Binary;
using System.Net.Sockets;
using System.Threading.Channels;

namespace CyroLin.Tunnel.Tun;

/// <summary>
/// State for one client-side TCP connection: its own upstream connection, send pipeline (with
/// retransmission until acked), receive bookkeeping and close handshake. Receive state is
/// driven by <see cref="TunnelServer"/>; the send path is shared with the upstream-pump tasks via
/// <see cref="_sendLock"/>. When this session's send buffer is full, the upstream pump waits on
/// <see cref="WaitForSendRoomAsync"/> (see <see cref="HasSendRoom"/>) instead of the dispatcher loop.
/// </summary>
internal sealed class TcpSession : IDisposable
{
    public const int SendBufferCap = 256 * 1024;  // bytes accepted-but-unacked we keep in memory
    public const int RecvBufferCap = 65535;       // upload bytes queued toward the upstream
    public const int MaxSegment = 1240;           // payload bytes per outgoing packet (fits MTU 1280)
    public const ushort AdvertisedMss = 1260;
    private const int InitialRtoMs = 300;
    private const int MaxRtoMs = 5_000;
    private const long GiveUpAfterSilenceMs = 60_000;

    private readonly Func<byte[], bool> _sendData;     // queue a segment for transmission (non-blocking)
    private readonly Action<byte[]> _sendControl;      // queue an ACK-class packet (best-effort)
    private readonly Action _wakeTimer;                // nudge the dispatcher's retransmit timer

    public TcpSessionKey Key { get; }
    public string? ProcessName;
    public volatile TcpSessionState State;

    public TcpClient? UpstreamTcp;
    public NetworkStream? UpstreamStream;

    // --- sequence/receive state (dispatcher thread only) ---
    public uint Iss { get; }
    public uint RcvNxt;
    public bool AppFinReceived;

    /// <summary>
    /// Bytes received from the app but not yet written to the upstream socket — counted from when
    /// the dispatcher queues them until the upload writer reports them drained. The advertised
    /// receive window is <c>RecvBufferCap - UploadQueuedBytes</c>, so when the upstream is slower
    /// than the app the window collapses and the app stops sending.
    /// </summary>
    private int _uploadQueuedBytes;

    // --- send / retransmit state (shared; guarded by _sendLock) ---
    private readonly object _sendLock = new();
    private readonly Queue<byte[]> _unsent = new();
    private int _unsentHeadOffset;             // bytes of _unsent[0] already segmented
    private int _unsentBytes;
    private readonly LinkedList<Segment> _unacked = new();
    private int _unackedBytes;
    private uint _sndUna;
    private uint _sndNxt;
    private long _sndWnd;
    private readonly int _sndWndShift;
    private readonly bool _windowScaling;
    private readonly int _sndMss;
    private int _rtoMs = InitialRtoMs;
    private bool _upstreamEof;
    private bool _finSent;
    private bool _finAcked;
    private uint _finSeq;
    private long _timerDeadline;
    private int _dupAcks;
    private bool _inRecovery;
    private uint _recoverSeq;
    private int _disposed;

    // What AdvertiseWindow() last reported. Used by OnUploadDrained to decide whether a
    // window-reopen gratuitous ACK is worth sending.
    private int _lastAdvertisedWindow = RecvBufferCap;

    /// <summary>
    /// Upstream-bound bytes accepted into the session (the dispatcher pushes them here) and read
    /// by the upload writer through <see cref="Upload"/>. The dispatcher never blocks on the
    /// upstream socket. Unbounded: queued bytes are already tracked against
    /// <see cref="RecvBufferCap"/> and new bytes are refused at the receive-window boundary.
    /// </summary>
    private readonly Channel<byte[]> _upload = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions
    {
        SingleReader = true,
        SingleWriter = true,
    });
    public ChannelReader<byte[]> Upload => _upload.Reader;

    // Both are bumped by the dispatcher on APP packets and read from other threads, so they are
    // read with Volatile.Read.
    //   - LastActivity: any packet from the client.
    //   - LastAppPacketTicks: packets carrying data or FIN; the RTO give-up in OnTimer compares
    //     against this timestamp.
    public long LastActivity = Environment.TickCount64;
    public long LastAppPacketTicks = Environment.TickCount64;

    public TcpSession(TcpSessionKey key, uint appIsn, ushort synWindow, int? appMss,
        int? appWindowShift, Func<byte[], bool> sendData, Action<byte[]> sendControl, Action wakeTimer)
    {
        Key = key;
        _sendData = sendData;
        _sendControl = sendControl;
        _wakeTimer = wakeTimer;
        RcvNxt = appIsn + 1;
        // The initial send sequence is random rather than fixed, so a reused port pair does not
        // collide with segments from an earlier connection.
        Iss = (uint)Random.Shared.Next();
        _sndUna = _sndNxt = Iss + 1;
        _sndWnd = synWindow;
        _windowScaling = appWindowShift is not null;
        _sndWndShift = appWindowShift ?? 0;
        // Without an MSS option the app gets the 536-byte default; values are clamped to
        // 64..MaxSegment so one segment always fits the outgoing packet size.
        _sndMss = Math.Clamp(appMss ?? 536, 64, MaxSegment);
    }

    // --------------------------- packet construction ---------------------------

    internal static void ParseSynOptions(ReadOnlySpan<byte> options, out int? mss, out int? windowShift)
    {
        mss = null;
        windowShift = null;
        var i = 0;
        while (i < options.Length)
        {
            var kind = options[i];
            if (kind == 0) break;       // end of option list
            if (kind == 1) { i++; continue; } // NOP
            if (i + 1 >= options.Length) break;
            var len = options[i + 1];
            // A malformed length stops parsing instead of throwing, so a bad option list just
            // leaves the remaining values unset.
            if (len < 2 || i + len > options.Length) break;
            if (kind == 2 && len == 4) mss = BinaryPrimitives.ReadUInt16BigEndian(options[(i + 2)..]);
            else if (kind == 3 && len == 3) windowShift = Math.Min((int)options[i + 2], 14);
            i += len;
        }
    }

    /// <summary>
    /// Build a SYN-ACK packet for our side of the handshake. Advertises our MSS, plus a
    /// window-scale option with shift 0 when the app offered window scaling.
    /// </summary>
    public byte[] BuildSynAck()
    {
        Span<byte> options = stackalloc byte[8];
        options[0] = 2; options[1] = 4;             // MSS
        BinaryPrimitives.WriteUInt16BigEndian(options[2..], AdvertisedMss);
        int optionsLen = 4;
        // The window-scale option is sent only when the app offered one, and with shift 0, so our
        // advertised window is never scaled.
        if (_windowScaling) { options[4] = 1; options[5] = 3; options[6] = 3; options[7] = 0; optionsLen = 8; }
        return IpPacketBuilder.BuildTcpPacket(Key.DstIp, Key.SrcIp, Key.DstPort, Key.SrcPort,
            Iss, RcvNxt, IpPacketBuilder.TcpFlagSyn | IpPacketBuilder.TcpFlagAck, RecvBufferCap, ReadOnlySpan<byte>.Empty, options[..optionsLen]);
    }

    public byte[] BuildAck()
    {
        uint seq;
        lock (_sendLock) seq = _sndNxt;
        return IpPacketBuilder.BuildTcpPacket(Key.DstIp, Key.SrcIp, Key.DstPort, Key.SrcPort,
            seq, RcvNxt, IpPacketBuilder.TcpFlagAck, AdvertiseWindow(), ReadOnlySpan<byte>.Empty, default);
    }

    public byte[] BuildRst()
    {
        uint seq;
        lock (_sendLock) seq = _sndNxt;
        return IpPacketBuilder.BuildTcpPacket(Key.DstIp, Key.SrcIp, Key.DstPort, Key.SrcPort,
            seq, RcvNxt, IpPacketBuilder.TcpFlagRst | IpPacketBuilder.TcpFlagAck, 0, ReadOnlySpan<byte>.Empty, default);
    }

    private ushort AdvertiseWindow()
    {
        // Free space in the receive window: cap minus upload bytes still in the pipeline that
        // haven't reached the upstream socket yet. When the upload writer is falling behind, this
        // shrinks and the app throttles.
        var free = Math.Clamp(RecvBufferCap - Volatile.Read(ref _uploadQueuedBytes), 0, RecvBufferCap);
        Volatile.Write(ref _lastAdvertisedWindow, free);
        return (ushort)free;
    }

    // --------------------------- client -> upload ---------------------------

    /// <summary>
    /// Stage client bytes for the upload writer. Returns true when the segment carried payload
    /// or FIN.
    /// </summary>
    public bool OnAppSegment(uint seq, byte[] payload, bool fin)
    {
        if (payload.Length > 0 && State != TcpSessionState.Closed && !AppFinReceived)
        {
            // Trim the part we already have.
            var data = payload;
            var segStart = seq;
            if (SeqLt(segStart, RcvNxt))
            {
                var skip = RcvNxt - segStart;
                // A segment lying wholly below RcvNxt becomes empty and queues nothing; only its
                // overlap is dropped when it extends past RcvNxt.
                data = skip >= data.Length ? [] : data[(int)skip..];
                segStart = RcvNxt;
            }

            // Out-of-order data beyond RcvNxt is not buffered; it is left unacked for the app to
            // retransmit.
            if (data.Length > 0 && segStart == RcvNxt)
            {
                var freeWindow = RecvBufferCap - Volatile.Read(ref _uploadQueuedBytes);
                if (freeWindow > 0)
                {
                    if (data.Length > freeWindow) data = data[..freeWindow]; // respect the advertised window
                    // Reserve queue space before publishing to the writer. The upload writer may
                    // drain immediately while this dispatcher thread is still executing, so adding
                    // queued bytes after TryWrite would let derived free-window briefly go negative.
                    Interlocked.Add(ref _uploadQueuedBytes, data.Length);
                    _upload.Writer.TryWrite(data); // never blocks; channel is unbounded
                    RcvNxt += (uint)data.Length;
                }
                // If no space available the window stays at 0 and the app throttles naturally.
                // The data beyond free space isn't ACKed, so it gets retransmitted.
            }
        }
        // A FIN is accepted once everything before it has been received, also when the segment
        // carries no new payload.
        if (fin && !AppFinReceived && State != TcpSessionState.Closed &&
            unchecked((uint)(seq + payload.Length)) == RcvNxt)
        {
            RcvNxt++;                                 // FIN consumes one sequence number
            AppFinReceived = true;
            _upload.Writer.TryComplete(); // the upload reader drains the buffered bytes, then ends
        }

        return payload.Length > 0 || fin;
    }

    /// <summary>
    /// The upload writer drained <paramref name="bytes"/> to the upstream socket. Decrement the
    /// queued-bytes counter (which is what AdvertiseWindow reads, so the next outbound ACK
    /// advertises the newly-freed headroom), then check whether the window has jumped from
    /// below half the cap to at least half — if so, build a window-update ACK for the caller to
    /// ship. Without this the client would sit at a small window until it probed.
    ///
    /// Returns null when no window update is needed or the session is closed.
    /// </summary>
    public byte[]? OnUploadDrained(int bytes)
    {
        var after = Interlocked.Add(ref _uploadQueuedBytes, -bytes);
        // The counter is decremented before this check so it stays balanced even for a session
        // already closed.
        if (State == TcpSessionState.Closed) return null; // flow aborted while the writer held the batch
        var lastAdvertised = Volatile.Read(ref _lastAdvertisedWindow);
        const int gratuitousFloor = 32767;
        // Example: with 60000 bytes queued the last window was 5535; after draining 30000 the free
        // window is 35535, which crosses 32767 and triggers an ACK.
        if (lastAdvertised < gratuitousFloor && (RecvBufferCap - after) >= gratuitousFloor)
        {
            return BuildAck();
        }
        return null;
    }

    // Callers check this outside the lock as a fast path. The actual mutation independently
    // rechecks under _sendLock before touching _unsent, so a close on another thread cannot
    // mutate queues between the check and enqueue.
    public bool HasSendRoom
    {
        get
        {
            // A closed session reports room so a waiting upstream pump wakes up and finds the
            // session gone instead of waiting forever.
            if (State == TcpSessionState.Closed) return true;
            lock (_sendLock) return _unsentBytes + _unackedBytes < SendBufferCap;
        }
    }

    public async Task WaitForSendRoomAsync(CancellationToken ct)
    {
        while (!HasSendRoom)
            await _roomSignal.WaitAsync(ct).ConfigureAwait(false);
    }

    private void SignalRoom()
    {
        // The semaphore holds at most one permit; extra signals fold into one, and the waiter
        // rechecks HasSendRoom in a loop.
        try { if (_roomSignal.CurrentCount == 0) _roomSignal.Release(); }
        catch (SemaphoreFullException) { }
    }

    // --------------------------- upstream -> send (called by relay tasks) ---------------------------

    /// <summary>
    /// Queue upstream bytes for retransmission-safe delivery to the app. Non-blocking beyond the
    /// short critical section: the caller (relay task) only waits for send-buffer room, so a
    /// full app window can't stall other flows.
    /// </summary>
    public void EnqueueFromUpstream(ReadOnlySpan<byte> data)
    {
        if (data.IsEmpty) return;
        lock (_sendLock)
        {
            // Data after upstream EOF is discarded, since a FIN may already have taken the next
            // sequence number.
            if (State == TcpSessionState.Closed || _upstreamEof) return;
            _unsent.Enqueue(data.ToArray());
            _unsentBytes += data.Length;
            PumpLocked();
        }
    }

    public void MarkUpstreamEof()
    {
        lock (_sendLock)
        {
            if (State == TcpSessionState.Closed || _upstreamEof) return;
            _upstreamEof = true;
            PumpLocked();
        }
    }

    // --------------------------- dispatcher-driven events ---------------------------

    public void OnAck(uint ack, ushort rawWindow, bool pureAck)
    {
        lock (_sendLock)
        {
            if (State == TcpSessionState.Closed) return;
            // An ack past _sndNxt is dropped before any state changes, so it can neither trim
            // segments nor move _sndUna forward.
            if (SeqGt(ack, _sndNxt)) return; // acks data we never sent — ignore (spoof/stale)
            // The window scale was fixed at SYN time; a raw window of 1000 with shift 7 means
            // 128000 bytes.
            var newWnd = (long)rawWindow << _sndWndShift;
            if (SeqGt(ack, _sndUna))
            {
                AckUpToLocked(ack);
                _sndWnd = newWnd;
                _dupAcks = 0;
                // Any forward progress resets the backoff, so one lost segment does not leave
                // later timeouts at the 5 s cap.
                _rtoMs = InitialRtoMs;
                if (_inRecovery)
                {
                    if (SeqLt(ack, _recoverSeq) && _unacked.First is { } next)
                    {
                        // Partial ACK during fast recovery: the segment now at the head is the next
                        // one the receiver is missing (NewReno partial-ack) — resend it immediately;
                        // without this a multi-loss burst falls through to the RTO.
                        TransmitLocked(next.Value);
                    }
                    else
                    {
                        _inRecovery = false;
                    }
                }
                RestartTimerLocked();
                SignalRoom();
            }
            else if (ack == _sndUna)
            {
                // A window change is a window update, not a duplicate ack, so it must not count
                // toward fast retransmit.
                var windowOpened = newWnd != _sndWnd;
                _sndWnd = newWnd;
                if (pureAck && !windowOpened && _unacked.First is { } head) // fast retransmit on 3 dup-acks
                {
                    _dupAcks++;
                    // Recovery is entered once per loss episode; further duplicates past three do
                    // not resend the head again.
                    if (_dupAcks == 3 && !_inRecovery)
                    {
                        _inRecovery = true;
                        // Recovery ends only when an ack reaches everything sent at entry; acks
                        // below it are partial and keep resending the new head.
                        _recoverSeq = _sndNxt;
                        TransmitLocked(head.Value);
                        RestartTimerLocked();
                    }
                }
            }
            PumpLocked();
        }
    }

    public enum TimerVerdict { Idle, Armed, GiveUp }

    /// <summary>Called by the retransmit timer. Sets <paramref name="deadline"/> to the next check time.</summary>
    public TimerVerdict OnTimer(long now, out long deadline)
    {
        lock (_sendLock)
        {
            deadline = _timerDeadline;
            if (State == TcpSessionState.Closed || _timerDeadline == 0) return TimerVerdict.Idle;
            if (now < _timerDeadline) return TimerVerdict.Armed;
            if (_unacked.First is { } head)
            {
                // Give-up is measured from the last data or FIN from the app, not from our last
                // send, so a client that keeps talking is never dropped by retransmit backoff
                // alone.
                if (now - Volatile.Read(ref LastAppPacketTicks) > GiveUpAfterSilenceMs) return TimerVerdict.GiveUp;
                TransmitLocked(head.Value);
                // A timeout is treated like a fast-retransmit entry, so the acks that follow the
                // resend are handled as partial acks.
                _inRecovery = true;
                _recoverSeq = _sndNxt;
                _dupAcks = 0;
            }
            else if (_unsentBytes > 0 && SendRoomLocked() <= 0)
            {
                // Zero receive window with data still queued: the persist timer probes with a bare
                // ACK until the client reopens it — without this the session hangs forever.
                _sendControl(IpPacketBuilder.BuildTcpPacket(Key.DstIp, Key.SrcIp, Key.DstPort, Key.SrcPort,
                    _sndNxt - 1, RcvNxt, IpPacketBuilder.TcpFlagAck, AdvertiseWindow(), ReadOnlySpan<byte>.Empty, default));
            }
            else
            {
                _timerDeadline = 0;
                deadline = 0;
                return TimerVerdict.Idle;
            }
            // Backoff doubles per expiry up to MaxRtoMs: 300, 600, 1200, 2400, 4800, then 5000 ms.
            _rtoMs = Math.Min(_rtoMs * 2, MaxRtoMs);
            _timerDeadline = now + _rtoMs;
            deadline = _timerDeadline;
            return TimerVerdict.Armed;
        }
    }

    public bool IsCloseComplete { get { lock (_sendLock) return _finAcked && AppFinReceived; } }

    // --------------------------- internals ---------------------------

    private sealed class Segment
    {
        public uint Seq;
        public byte[] Data = [];
        public bool Fin;
        public bool Psh;
    }

    /// <summary>Pump buffered upstream data (and a deferred FIN) into the send window. Caller holds _sendLock.</summary>
    private void PumpLocked()
    {
        if (State == TcpSessionState.Closed) return;
        var wasIdle = _unacked.Count == 0;
        while (_unsentBytes > 0)
        {
            var room = SendRoomLocked();
            var want = Math.Min(_sndMss, _unsentBytes);
            // Window smaller than a full segment while data is in flight: wait for acks instead
            // of sending a small segment.
            if (room <= 0 || (room < want && _unacked.Count > 0)) break;
            var take = (int)Math.Min(room, want);
            var seg = new Segment { Seq = _sndNxt, Data = TakeUnsentLocked(take) };
            _sndNxt += (uint)take;
            _unackedBytes += take;
            // PSH marks the last segment of a send burst.
            seg.Psh = _unsentBytes == 0 || SendRoomLocked() < _sndMss;
            _unacked.AddLast(seg);
            TransmitLocked(seg);
        }

        // The FIN waits until every buffered byte has been segmented, so it always takes the
        // sequence number right after the last data byte.
        if (_upstreamEof && _unsentBytes == 0 && !_finSent)
        {
            var fin = new Segment { Seq = _sndNxt, Fin = true };
            _finSeq = _sndNxt;
            _sndNxt++;                                // FIN consumes a sequence number
            _finSent = true;
            _unacked.AddLast(fin);
            TransmitLocked(fin);
        }

        // The timer is started only on the transition from idle; an already running timer is left
        // alone so a steady stream of new sends does not keep pushing the deadline out.
        if (wasIdle && _unacked.Count > 0)
        {
            _rtoMs = InitialRtoMs;
            ArmTimerLocked(_rtoMs);
        }
        else if (_unacked.Count == 0 && _unsentBytes > 0 && _timerDeadline == 0)
        {
            ArmTimerLocked(_rtoMs);   // genuinely stalled on a closed window — start the persist probe
        }
    }

    /// <summary>
    /// Negative when the client shrank its window below what is already in flight; callers treat
    /// any value at or below zero as no room.
    /// </summary>
    private long SendRoomLocked() => _sndWnd - (_sndNxt - _sndUna);

    /// <summary>Remove and return up to <paramref name="length"/> bytes from the unsent queue. Caller holds _sendLock.</summary>
    private byte[] TakeUnsentLocked(int length)
    {
        var buffer = new byte[length];
        var filled = 0;
        // The caller passes at most _unsentBytes, so the queue never runs dry inside this loop.
        while (filled < length)
        {
            var head = _unsent.Peek();
            var available = head.Length - _unsentHeadOffset;
            var copy = Math.Min(available, length - filled);
            Buffer.BlockCopy(head, _unsentHeadOffset, buffer, filled, copy);
            filled += copy;
            _unsentHeadOffset += copy;
            if (_unsentHeadOffset == head.Length)
            {
                _unsent.Dequeue();
                _unsentHeadOffset = 0;
            }
        }
        _unsentBytes -= length;
        return buffer;
    }

    private void AckUpToLocked(uint ack)
    {
        while (_unacked.First is { } first)
        {
            var seg = first.Value;
            // A FIN occupies one sequence number but no data bytes, so it counts toward the
            // segment end but not toward _unackedBytes.
            var segEnd = seg.Seq + (uint)seg.Data.Length + (seg.Fin ? 1u : 0u);
            if (!SeqLe(segEnd, ack)) break;
            _unacked.RemoveFirst();
            _unackedBytes -= seg.Data.Length;
        }

        // Partial ack of the head data segment: trim the acked prefix.
        if (_unacked.First is { } head)
        {
            var seg = head.Value;
            // Example: a 1240-byte segment at seq 1000 acked to 1500 keeps its last 740 bytes and
            // starts at 1500; the FIN is never trimmed because it has no data.
            if (!seg.Fin && SeqGt(ack, seg.Seq))
            {
                var trim = (int)(ack - seg.Seq);
                seg.Data = seg.Data[trim..];
                seg.Seq = ack;
                _unackedBytes -= trim;
            }
        }

        _sndUna = ack;
        // The FIN is acked only when the ack goes beyond its sequence number, i.e. equals _finSeq
        // + 1.
        if (_finSent && SeqGt(ack, _finSeq)) _finAcked = true;
    }

    private void TransmitLocked(Segment segment)
    {
        byte extra = 0;
        if (segment.Fin) extra |= IpPacketBuilder.TcpFlagFin;
        if (segment.Psh) extra |= IpPacketBuilder.TcpFlagPsh;
        var packet = IpPacketBuilder.BuildTcpPacket(Key.DstIp, Key.SrcIp, Key.DstPort, Key.SrcPort,
            segment.Seq, RcvNxt, (byte)(IpPacketBuilder.TcpFlagAck | extra), AdvertiseWindow(), segment.Data, default);
        // fire-and-forget into the tunnel pipeline; retransmission covers loss
        _sendData(packet);
    }

    private void ArmTimerLocked(int ms)
    {
        var wasIdle = _timerDeadline == 0;
        _timerDeadline = Environment.TickCount64 + ms;
        if (wasIdle) _wakeTimer();
    }

    private void RestartTimerLocked()
    {
        // The timer also stays armed with nothing in flight while queued data is blocked by a zero
        // window; that is the persist probe.
        if (_unacked.Count > 0 || (_unsentBytes > 0 && SendRoomLocked() <= 0)) ArmTimerLocked(_rtoMs);
        else _timerDeadline = 0;
    }

    // Wakes the upstream-pump tasks waiting for send room after acks free space.
    private readonly SemaphoreSlim _roomSignal = new(0, 1);

    // 32-bit sequence comparisons (wrap-safe).
    internal static bool SeqLt(uint a, uint b) => (int)(a - b) < 0;
    internal static bool SeqLe(uint a, uint b) => (int)(a - b) <= 0;
    internal static bool SeqGt(uint a, uint b) => (int)(a - b) > 0;

    public void Dispose()
    {
        // Dispose runs only once even when called from several threads.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        State = TcpSessionState.Closed;
        _upload.Writer.TryComplete();
        lock (_sendLock)
        {
            _unsent.Clear();
            _unsentBytes = 0;
            _unacked.Clear();
            _unackedBytes = 0;
            _timerDeadline = 0;
        }
        // Waiters are woken after the queues are cleared so they see the closed state and stop.
        SignalRoom();
        UpstreamStream = null;
        try { UpstreamTcp?.Dispose(); } catch { }
        UpstreamTcp = null;
    }
}
