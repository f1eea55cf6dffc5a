/*
 * Builds an ordered list of Xray connection attempts and then races them, returning the first
 * tunnel that passes a traffic check. BuildPlan turns each candidate server into its own ordered
 * attempts: WS-TLS, the VLESS ports, bridge endpoints and a window of partner servers. It
 * interleaves the servers round by round, then reorders the result for the transport hint, partner
 * holdback and health history. RaceAsync starts every planned attempt at once, staggers and
 * throttles them with two semaphores, and cancels the rest when one wins, handing the losers to a
 * background drain. Partner penalties live in a shared static map keyed by endpoint, and the last
 * winning partner is kept across calls and passed to the partner prioritizer in later plans.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using CyroLin.Models;

namespace CyroLin.Services.Xray;

public static class XrayConnector
{
    /// <summary>
    /// Caps both the partner window per server in BuildPlan and the number of partner attempts
    /// running at once in RaceAsync.
    /// </summary>
    private const int PartnerParallel = 3;

    /// <summary>
    /// Maps an endpoint key to the TickCount64 millisecond deadline until which that partner counts
    /// as slow. Entries are never removed; an expired deadline simply stops matching in
    /// IsPartnerSlow.
    /// </summary>
    private static readonly ConcurrentDictionary<string, long> _slowPartners = new();
    private static readonly TimeSpan PartnerSlowPenalty = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan PartnerFailPenalty = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Volatile because concurrent attempt tasks in RaceAsync write it. It is set on a partner win
    /// and cleared when that same endpoint is later noted slow or failed.
    /// </summary>
    public static volatile PartnerBypassServer? LastWinningPartner;

    public static void NotePartnerSlow(PartnerBypassServer? server, Action<string>? log = null)
    {
        if (server is null)
            return;
        // Plain assignment, so a slow mark always restarts a full window and overwrites whatever
        // deadline was stored.
        _slowPartners[server.EndpointKey] = Environment.TickCount64 + (long)PartnerSlowPenalty.TotalMilliseconds;
        if (server.SameEndpoint(LastWinningPartner))
            LastWinningPartner = null;
        log?.Invoke($"[Партнёр] {server} медленный — на {PartnerSlowPenalty.TotalMinutes:F0} мин в конец очереди.");
    }

    public static void NotePartnerFailed(PartnerBypassServer? server, Action<string>? log = null)
    {
        if (server is null)
            return;
        var until = Environment.TickCount64 + (long)PartnerFailPenalty.TotalMilliseconds;
        // Keeps the later deadline, so a 3-minute failure penalty never shortens a 15-minute slow
        // penalty that is still running.
        _slowPartners.AddOrUpdate(server.EndpointKey, until, (_, old) => Math.Max(old, until));
        if (server.SameEndpoint(LastWinningPartner))
            LastWinningPartner = null;
        log?.Invoke($"[Партнёр] {server} не ответил — на {PartnerFailPenalty.TotalMinutes:F0} мин в конец очереди.");
    }

    internal static bool IsPartnerSlow(PartnerBypassServer server) =>
        _slowPartners.TryGetValue(server.EndpointKey, out var until) && Environment.TickCount64 < until;

    public static List<XrayAttempt> BuildPlan(
        IReadOnlyList<ServerConnectionInfo> candidates,
        NetworkStatus networkState,
        int maxNodes,
        XrayTransportHint? hint,
        TransportHealthRegistry? health = null)
    {
        var perServer = new List<List<XrayAttempt>>();
        // Only servers with Xray or WS-TLS are considered, capped at maxNodes but at least one. A
        // server offering only bridges or partners is skipped entirely.
        foreach (var cand in candidates.Where(c => c.HasXray || c.HasWsTls).Take(Math.Max(1, maxNodes)))
        {
            var serverAttempts = new List<XrayAttempt>();
            // Number of leading bridge attempts. In Restricted mode the partner attempts are
            // inserted right after them.
            var directCount = 0;
            if (cand.HasWsTls)
                serverAttempts.Add(new XrayAttempt(cand, cand.WsTlsPort, ws: true, bridge: false));
            if (cand.HasXray)
            {
                // The alt port is tried before the main VLESS port, and a port of zero or less
                // means that transport is absent.
                if (cand.VlessPortAlt > 0)
                    serverAttempts.Add(new XrayAttempt(cand, cand.VlessPortAlt, ws: false, bridge: false));
                if (cand.VlessPort > 0)
                    serverAttempts.Add(new XrayAttempt(cand, cand.VlessPort, ws: false, bridge: false));
            }

            if (cand.HasBridge)
            {
                var bridgeAttempts = new List<XrayAttempt>();
                var firstBridgeEndpoint = true;
                foreach (var (h, p) in cand.BridgeEndpoints())
                {
                    bridgeAttempts.Add(new XrayAttempt(cand, p, false, true, bridgeHost: h));
                    // Extra SNI variants are added only for the first bridge endpoint, each placed
                    // right after its plain attempt.
                    if (firstBridgeEndpoint && BridgeSniPolicy.AppliesTo(cand))
                    {
                        foreach (var sni in BridgeSniPolicy.WhiteSnis)
                            bridgeAttempts.Add(new XrayAttempt(cand, p, false, true, sni, bridgeHost: h));
                    }

                    firstBridgeEndpoint = false;
                }

                // In Restricted networks the bridges jump ahead of the direct attempts; otherwise
                // they trail them.
                if (networkState == NetworkStatus.Restricted)
                    serverAttempts.InsertRange(0, bridgeAttempts);
                else
                    serverAttempts.AddRange(bridgeAttempts);
                directCount = networkState == NetworkStatus.Restricted ? bridgeAttempts.Count : 0;
            }

            if (cand.HasPartner)
            {
                // Берём не всех партнёров сразу, а только текущее окно: 3 разных конца за проход.
                // Медленные/упавшие партнёры уходят в конец списка, последний успевший — вперёд.
                var usable = PartnerBypassServer.Prioritize(
                    cand.PartnerServers.Where(p => p.IsUsable), LastWinningPartner, IsPartnerSlow);
                var take = Math.Min(PartnerParallel, usable.Count);
                // perServer.Count is the number of servers already planned, so each server gets a
                // different window. With 7 usable partners and take 3, server 0 gets 0,1,2, server
                // 1 gets 3,4,5 and server 2 gets 6,0,1.
                var start = usable.Count == 0 ? 0 : (perServer.Count * take) % usable.Count;
                var partnerAttempts = Enumerable.Range(0, take)
                    .Select(i => usable[(start + i) % usable.Count])
                    .Select(p => new XrayAttempt(cand, cand.WsTlsPort, ws: true, bridge: false, partner: p))
                    .ToList();
                if (networkState == NetworkStatus.Restricted)
                    serverAttempts.InsertRange(directCount, partnerAttempts);
                else
                    serverAttempts.AddRange(partnerAttempts);
            }

            // A server with no attempts is not added, so it does not shift the partner window of
            // the servers after it.
            if (serverAttempts.Count > 0)
                perServer.Add(serverAttempts);
        }

        var plan = new List<XrayAttempt>();
        // Round r takes the r-th attempt of every server that still has one. Server A with 3
        // attempts and B with 1 gives A0, B0, A1, A2.
        for (var round = 0; perServer.Any(l => round < l.Count); round++)
        {
            foreach (var list in perServer)
            {
                if (round < list.Count)
                    plan.Add(list[round]);
            }
        }

        // This is true whenever any bridge attempt exists anywhere in the plan, not only at its
        // head.
        var bridgeFirst = plan.Any(a => a.Bridge);
        var hintIdx = plan.FindIndex(a => a.Matches(hint));
        // The hinted attempt moves to the front only if it is not already first or missing, and
        // only if its bypass kind matches the network state. A partner attempt is also never
        // promoted while the plan holds bridges.
        if (hintIdx > 0 && plan[hintIdx].IsBypass == (networkState == NetworkStatus.Restricted)
            && (!plan[hintIdx].ViaPartner || !bridgeFirst))
        {
            var pick = plan[hintIdx];
            plan.RemoveAt(hintIdx);
            plan.Insert(0, pick);
        }

        // Test mode drops every non-partner attempt and returns before holdback and health
        // ordering are applied.
        if (PartnerOnlyTest.Enabled && plan.Any(a => a.ViaPartner))
            return plan.Where(a => a.ViaPartner).ToList();

        // Restricted networks start with no holdback, so partners there are delayed only if
        // bridges exist and PartnerHoldback is positive.
        var holdback = networkState == NetworkStatus.Restricted
            ? TimeSpan.Zero
            : TunnelPolicy.PartnerLastResortHoldback;
        if (bridgeFirst && TunnelPolicy.PartnerHoldback > holdback)
            holdback = TunnelPolicy.PartnerHoldback;
        if (holdback > TimeSpan.Zero)
        {
            for (var i = 0; i < plan.Count; i++)
            {
                // Attempts are records, so the with expression builds a copy carrying the delay.
                if (plan[i].ViaPartner)
                    plan[i] = plan[i] with { Holdback = holdback };
            }
        }

        // Транспорты, помеченные в истории сервера как деградировавшие, уходят в конец гонки;
        // внутри каждой группы исходный порядок сохраняется.
        if (health != null)
        {
            // Splits the plan into two groups, healthy attempts first and degraded ones after
            // them; the index tie-break keeps the original order within each group.
            plan = plan
                .Select((a, i) => (a, i))
                .OrderBy(t => health.IsDegraded(new TransportKey(t.a.Node.Host, t.a.Port, t.a.Transport)) ? 1 : 0)
                .ThenBy(t => t.i)
                .Select(t => t.a)
                .ToList();
        }

        return plan;
    }

    public static async Task<XrayRaceOutcome> RaceAsync(
        IReadOnlyList<XrayAttempt> plan,
        XrayRaceOptions opts,
        XrayTransportHint? hint,
        Action<string>? log,
        CancellationToken lifetimeToken,
        CancellationToken connectToken)
    {
        // An empty plan yields no winner, no dead hosts and a null failure list.
        if (plan.Count == 0)
            return new XrayRaceOutcome(null, Array.Empty<string>(), null);

        // Cancels the whole race when the caller cancels or when opts.Deadline passes, whichever
        // comes first.
        var raceCts = CancellationTokenSource.CreateLinkedTokenSource(connectToken);
        raceCts.CancelAfter(opts.Deadline);

        var slots = new SemaphoreSlim(Math.Max(1, opts.MaxParallel));
        // Partner attempts draw from their own pool of three, so partner and non-partner attempts
        // never wait for each other's slots.
        var partnerSlots = new SemaphoreSlim(PartnerParallel);
        var deadHosts = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        var failures = new ConcurrentQueue<XrayAttemptFailure>();
        var sw = Stopwatch.StartNew();

        async Task<XrayRaceResult?> RunAttempt(XrayAttempt attempt, int index)
        {
            // The start delay is the larger of stagger times position and holdback. For example, a
            // 200 ms stagger at index 5 gives 1000 ms, but a 3 s holdback wins.
            var wait = opts.Stagger * index;
            if (attempt.Holdback > wait)
                wait = attempt.Holdback;
            if (wait > TimeSpan.Zero)
            {
                try
                {
                    await Task.Delay(wait, raceCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return null;
                }
            }

            var slot = attempt.ViaPartner ? partnerSlots : slots;
            try
            {
                // The slot is acquired outside the try below, so the finally releases only a slot
                // that was actually taken.
                await slot.WaitAsync(raceCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return null;
            }

            XrayTunnel? xt = null;
            try
            {
                // Checked again because another attempt may have won while this one waited for its
                // slot.
                if (raceCts.IsCancellationRequested)
                    return null;
                using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(raceCts.Token);
                attemptCts.CancelAfter(opts.AttemptTimeout);
                log?.Invoke($"[Xray] +{sw.ElapsedMilliseconds}мс пробую {attempt.Describe()}.");

                xt = new XrayTunnel(
                    attempt.Node,
                    opts.SocksPort,
                    log,
                    attempt.Ws ? 0 : attempt.Port,
                    forceWs: attempt.Ws,
                    viaBridge: attempt.Bridge,
                    sniOverride: attempt.SniOverride,
                    bridgeHost: attempt.BridgeHost,
                    bridgePort: attempt.Bridge ? attempt.Port : 0,
                    bridgePartner: attempt.Partner);
                // lifetimeToken governs the tunnel after the race, while attemptCts bounds only
                // this connect and check.
                await xt.ConnectAsync(lifetimeToken, attemptCts.Token).ConfigureAwait(false);
                // False only for the attempt that matches the hint; every other attempt is
                // validated with proveUp set.
                var proveUp = !attempt.Matches(hint);
                if (await xt.ValidateTrafficAsync(attemptCts.Token, proveUp, TunnelPolicy.RaceFirstProbeBudget)
                        .ConfigureAwait(false))
                {
                    log?.Invoke($"[Xray] +{sw.ElapsedMilliseconds}мс {attempt.Describe()} — активен.");
                    if (attempt.Partner != null)
                        LastWinningPartner = attempt.Partner;
                    // The tunnel is not disposed here because ownership passes to the outcome; the
                    // finally still releases the slot.
                    return new XrayRaceResult(xt, attempt);
                }

                // A failed direct or bridge attempt marks its host dead, while a failed partner
                // attempt only puts that partner under a penalty.
                if (!attempt.ViaPartner)
                    deadHosts.TryAdd(attempt.Node.Host, 0);
                else
                    NotePartnerFailed(attempt.Partner, log);
                const ConnectFailureReason reasonT = ConnectFailureReason.TunnelUpButNoTraffic;
                var why = xt.LastDialError is { Length: > 0 } le
                    ? " xray о дозвоне: " + le
                    : " xray о дозвоне сказать не успел (снят раньше своего таймаута).";
                failures.Enqueue(new XrayAttemptFailure(
                    attempt.Node.Host, attempt.Port, attempt.Transport, reasonT,
                    "поднялся, но трафик не идёт." + why));
                log?.Invoke($"[Xray] {attempt.Describe()}: поднялся, но трафик не идёт — дальше." + why);
                await DisposeQuietlyAsync(xt).ConfigureAwait(false);
                return null;
            }
            catch (Exception ex)
            {
                if (xt != null)
                    await DisposeQuietlyAsync(xt).ConfigureAwait(false);
                // Failures are recorded only while the race is live, so an exception caused by a
                // winner, the deadline or connectToken marks nothing. AttemptTimeout cancels only
                // attemptCts, so a timeout still counts as a failure.
                if (!raceCts.IsCancellationRequested)
                {
                    if (!attempt.ViaPartner)
                        deadHosts.TryAdd(attempt.Node.Host, 0);
                    else
                        NotePartnerFailed(attempt.Partner, log);
                    // portDialed is true once the tunnel object was built, meaning the exception
                    // came from connecting or validating rather than from construction.
                    var reason = ConnectFailureClassifier.Classify(
                        ex,
                        portDialed: xt != null,
                        portReachable: false,
                        tunnelStarted: false);
                    failures.Enqueue(new XrayAttemptFailure(attempt.Node.Host, attempt.Port, attempt.Transport, reason, ex.Message));
                    log?.Invoke($"[Xray] {attempt.Describe()} не удалось " +
                                $"({ConnectFailureCodes.For(reason)}: {ex.Message}).");
                }

                return null;
            }
            finally
            {
                slot.Release();
            }
        }

        var pending = new List<Task<XrayRaceResult?>>(plan.Count);
        for (var i = 0; i < plan.Count; i++)
            pending.Add(RunAttempt(plan[i], i));

        while (pending.Count > 0)
        {
            var completed = await Task.WhenAny(pending).ConfigureAwait(false);
            pending.Remove(completed);
            XrayRaceResult? result = null;
            try
            {
                // RunAttempt catches its own errors, but any fault that still surfaces is
                // swallowed and treated like a loss.
                result = await completed.ConfigureAwait(false);
            }
            catch
            {
            }

            if (result == null)
                continue;

            raceCts.Cancel();
            // Not awaited, so the winner returns at once. The semaphores and raceCts are disposed
            // only after every loser has finished releasing and reading them.
            _ = DrainLosersAsync(pending, raceCts, slots, partnerSlots);
            // The winner's host is dropped from the list because it may have failed on another
            // port or transport in the same race.
            var deadHostsList = deadHosts.Keys.Where(h => h != result.Attempt.Node.Host).ToList();
            return new XrayRaceOutcome(result, deadHostsList, failures.ToList());
        }

        slots.Dispose();
        partnerSlots.Dispose();
        raceCts.Dispose();
        // Caller cancellation surfaces as an OperationCanceledException instead of an empty
        // outcome. Deadline expiry does not, since it only cancels raceCts.
        connectToken.ThrowIfCancellationRequested();

        // Победителя нет — ни один адрес не дал ответа. Дозваниваемся по каждому адресу отдельно
        // и пишем в лог, что вернулось. Фоном, чтобы не задерживать результат гонки.
        DialPointDiagnostics.RunInBackground(plan, log);
        return new XrayRaceOutcome(null, deadHosts.Keys.ToList(), failures.ToList());
    }

    private static async Task DrainLosersAsync(
        List<Task<XrayRaceResult?>> losers,
        CancellationTokenSource raceCts,
        SemaphoreSlim slots,
        SemaphoreSlim partnerSlots)
    {
        foreach (var t in losers)
        {
            try
            {
                // A loser that passed its check just before cancellation still returns a live
                // tunnel, which is disposed here.
                var r = await t.ConfigureAwait(false);
                if (r != null)
                    await DisposeQuietlyAsync(r.Tunnel).ConfigureAwait(false);
            }
            catch
            {
            }
        }

        try
        {
            slots.Dispose();
        }
        catch
        {
        }

        try
        {
            partnerSlots.Dispose();
        }
        catch
        {
        }

        try
        {
            raceCts.Dispose();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Swallows any error from tunnel disposal, so cleanup on the failure and drain paths never
    /// throws.
    /// </summary>
    private static async Task DisposeQuietlyAsync(XrayTunnel tunnel)
    {
        try
        {
            await tunnel.DisposeAsync().ConfigureAwait(false);
        }
        catch
        {
        }
    }
}
