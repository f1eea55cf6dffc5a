using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyroLin.Tunnel;
using CyroLin.Services;
using CyroLin.Services.Xray;
using CyroLin.Models;
using System.Text.Json;

namespace CyroLin.ViewModels
{
    public partial class MainViewModel
    {
        /// <summary>
        /// Obtains connection info from the master server, with fallbacks:
        /// 1. HTTPS to master server directly (happy path).
        /// 2. On failure, try bridge/partner path.
        /// 3. If both fail, use cached connection info (7-day TTL).
        /// Returns (infos, usedCachedPeer): multiple peers if master returned servers[] list.
        /// </summary>
        private async Task<(List<ServerConnectionInfo> infos, bool usedCachedPeer)> ObtainConnectionInfoAsync(
            string masterUrl, string accessKey, string serverId,
            IReadOnlyCollection<string>? excludeHosts,
            CancellationToken token)
        {
            // MODE 1: Direct HTTPS to the master server (happy path)
            // EXCEPT if direct connection to master is known to be blocked (do not waste time on it).
            if (_directMasterBlocked)
            {
                // When the direct path is already known to be blocked, bridges are tried first. If
                // they yield nothing, control still falls through to the direct attempts below, so
                // a master that has become reachable again is not skipped for good.
                var bridged = await TryFetchConnectInfoViaBridgeAsync(masterUrl, accessKey, serverId, excludeHosts, token);
                if (bridged != null && bridged.Count > 0)
                {
                    // Only the first candidate is cached. The cached fallback can therefore
                    // restore a single node, never the full servers[] list.
                    CacheConnectionInfoAsync(bridged[0], serverId);
                    return (bridged, false);
                }
            }

            Exception? lastServerErr = null;
            for (int attempt = 1; attempt <= 3 && !token.IsCancellationRequested; attempt++)
            {
                try
                {
                    using var fetchCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                    // The short 2-second timeout applies once a bridge or partner path has worked
                    // before. There a direct attempt is expected to hang, so failing fast gets the
                    // fallback paths going sooner. Otherwise the timeout is 6 seconds.
                    fetchCts.CancelAfter(TimeSpan.FromSeconds(_expectWhitelist ? 2 : 6));

                    // This is the linked token. A timeout here surfaces as cancellation while the
                    // outer token is still live, and it is presumably classified by
                    // IsMasterUnreachable rather than treated as a user cancel.
                    var parsed = await FetchConnectionInfoAsync(masterUrl, accessKey, serverId, fetchCts.Token, excludeHosts);
                    CacheConnectionInfoAsync(parsed[0], serverId);

                    return (parsed, false);
                }
                // 1) Master not reachable over direct HTTPS (timeout, DNS, TLS failure) — provably not a server
                //    error, so no retries. Only if the bridge or partner path then succeeds is master marked as
                //    blocked, so that further connects skip this path.
                catch (Exception fetchEx) when (IsMasterUnreachable(fetchEx) && !token.IsCancellationRequested)
                {
                    // Unreachable is not retried, so this catch leaves the loop on every path. It
                    // returns a result or the cache helper throws.
                    DebugLog($"[Connect] Master unreachable ({fetchEx.GetType().Name}: {fetchEx.Message})");
                    // This is set before any fallback runs, so it stays true even if every
                    // fallback then fails.
                    _masterUnreachableThisConnect = true;
                    // 2) bridge path
                    var bridged = await TryFetchConnectInfoViaBridgeAsync(masterUrl, accessKey, serverId, excludeHosts, token);
                    if (bridged != null && bridged.Count > 0)
                    {
                        CacheConnectionInfoAsync(bridged[0], serverId);
                        // These three flags are set only after an alternate path actually
                        // succeeded. A transient network outage with no working bridge or partner
                        // therefore never switches later connects into the skip-direct mode.
                        _directMasterBlocked = true;
                        _whitelistMode = true;
                        _expectWhitelist = true;
                        return (bridged, false);
                    }
                    // 2b) partner path
                    var partnered = await TryFetchConnectInfoViaPartnerAsync(masterUrl, accessKey, serverId, excludeHosts, token);
                    if (partnered != null && partnered.Count > 0)
                    {
                        CacheConnectionInfoAsync(partnered[0], serverId);
                        _directMasterBlocked = true;
                        _whitelistMode = true;
                        _expectWhitelist = true;
                        return (partnered, false);
                    }
                    // 3) Fallback to cached connection (7-day TTL)
                    DebugLog("[Connect] Trying cached connection info...");
                    // The helper accepts a cache entry for a different server id when the master
                    // is unreachable. The server-error fallback at the end of this method requires
                    // a matching id.
                    var cachedResult = await UseCachedConnectionOrThrowAsync(serverId, token,
                        "Мастер-сервер недоступен. Кэш параметров подключения пуст — подключитесь хотя бы один раз через доступную сеть.");
                    return (new List<ServerConnectionInfo> { cachedResult }, true);
                }
                catch (Exception ex) when (IsTransientServerError(ex))
                {
                    // 4) Transient 5xx/429 — retry briefly before touching the cache.
                    lastServerErr = ex;
                    DebugLog($"[Connect] transient server error (attempt {attempt}/3): {ex.Message}");
                    // The delay before the next attempt is 300 ms after the first failure and 600
                    // ms after the second. There is no delay after the third, because the loop
                    // ends there anyway.
                    if (attempt < 3)
                    {
                        // Passing the outer token means a user cancel during backoff throws
                        // OperationCanceledException out of the method instead of falling back to
                        // the cache.
                        await Task.Delay(TimeSpan.FromMilliseconds(300 * attempt), token);
                    }
                }
            }

            // Retries exhausted: the master answered with an error repeatedly, but this is not the same as
            // being totally unreachable. Giving up entirely would lose the ability to ever connect until it
            // comes back — fall back to the cached connection info instead, same as the "unreachable" path.
            DebugLog("[Connect] server error persisted — trying cached connection info");
            // A 4xx or other non-transient error is not caught by either filter, so it propagates
            // directly and never reaches this cache fallback.
            var cached = await _storage.LoadCachedConnectionAsync(token);
            // Unlike the unreachable path, this fallback only uses a cache entry for the same
            // server id and at most 7 days old. Otherwise the last server error is rethrown.
            if (cached != null && cached.ServerId == serverId &&
                (DateTime.UtcNow - cached.CachedAt).TotalDays <= 7)
            {
                DebugLog($"[Cached] server-error fallback, cache from {cached.CachedAt:dd.MM.yyyy HH:mm}");
                return (new List<ServerConnectionInfo> { CachedEntryToConnectionInfo(cached) }, true);
            }

            // lastServerErr is null only when the loop ran no attempt or was cancelled before one
            // finished, so the generic message covers that case.
            throw lastServerErr ?? new InvalidOperationException("Не удалось получить параметры подключения от мастера.");
        }

        /// <summary>5xx (server-side failure) and 429 (rate-limited) — transient, worth a second or third
        /// try before deciding the master is actually gone. Deliberately excludes 4xx client
        /// errors (bad/expired key, wrong region): those aren't a connectivity issue to outlast and
        /// retrying would just waste time.</summary>
        private static bool IsTransientServerError(Exception ex)
        {
            // Only the message format built by FetchConnectionInfoWithClientAsync is recognized.
            // Any other exception type or message prefix is treated as non-transient.
            if (ex is not InvalidOperationException iex || !iex.Message.StartsWith("API error ", StringComparison.Ordinal)) return false;
            var codeStr = iex.Message.Substring("API error ".Length);
            // Take "API error 503: busy": the first three characters after the prefix are "503",
            // so it is transient. "API error 429: …" is also transient, while "API error 403: …"
            // is not.
            return codeStr.Length >= 3 && int.TryParse(codeStr[..3], out var code) && (code >= 500 || code == 429);
        }

        /// <summary>
        /// Attempts to load a cached connection or throws appropriate exception if unavailable.
        /// </summary>
        private async Task<ServerConnectionInfo> UseCachedConnectionOrThrowAsync(
            string serverId, CancellationToken ct, string emptyMsg)
        {
            DebugLog("[Connect] Trying cached connection info...");
            // Both failure cases below throw ConnectFailureException with the MasterUnreachable
            // reason, so the caller gets one reason code whether the cache is empty or stale.
            var cached = await _storage.LoadCachedConnectionAsync(ct);
            if (cached == null)
                throw new ConnectFailureException(ConnectFailureReason.MasterUnreachable, emptyMsg)
                { Detail = "кэш пуст" };
            // A mismatched server id is only logged, not rejected. The entry is still used because
            // no other way out is available.
            if (cached.ServerId != serverId)
                DebugLog($"[Cached] В кэше другая страна (кэш: {cached.ServerId}, выбрана: {serverId}) — " +
                    "беру её: мастер недоступен, и это единственный путь наружу.");
            // The age check runs after the id check, so a stale entry for another country is still
            // rejected.
            if ((DateTime.UtcNow - cached.CachedAt).TotalDays > 7)
                throw new ConnectFailureException(ConnectFailureReason.MasterUnreachable,
                    "Мастер-сервер недоступен. Кэшированные параметры устарели (>7 дней). Подключитесь через доступную сеть для обновления.")
                { Detail = $"кэш от {cached.CachedAt:dd.MM.yyyy HH:mm} UTC" };

            var fallback = CachedEntryToConnectionInfo(cached);
            DebugLog($"[Cached] Используем кэш от {cached.CachedAt:dd.MM.yyyy HH:mm}.");
            return fallback;
        }

        /// <summary>
        /// Shared /connect POST + JSON body shape, parameterized over which HttpClient to use
        /// (a bridge or the partner client). A 403 with a known reason becomes a specific error;
        /// any other failure status becomes a generic "API error {code}: {body}".
        /// </summary>
        private async Task<List<ServerConnectionInfo>> FetchConnectionInfoWithClientAsync(
            HttpClient client, string effectiveKey, string masterUrl, string serverId, CancellationToken ct,
            IReadOnlyCollection<string>? excludeHosts = null,
            bool needPartner = false)
        {
            // Set or refresh auth header on the client's default headers (same client object is
            // reused for the connect call)
            client.DefaultRequestHeaders.Remove("X-Access-Key");
            // The header is removed before it is added so that repeated calls on the same client
            // never send two X-Access-Key values.
            client.DefaultRequestHeaders.Add("X-Access-Key", effectiveKey);

            var payload = new
            {
                server_id = serverId,
                device_id = DeviceIdService.GetDeviceId(),
                // Device name and ID will be visible in management panel users list.
                device_name = GetPlatformDeviceName(),
                // Nodes client already knew failed — /connect removes them from nodes subscription would return.
                exclude_hosts = excludeHosts?.ToArray() ?? Array.Empty<string>(),
                // needPartner only set on bridge/partner bootstrap.
                need_partner = needPartner,
            };

            var json = JsonSerializer.Serialize(payload);
            // The base URL is trimmed so that a master URL with or without a trailing slash yields
            // a single slash before /api.
            var response = await client.PostAsync(
                $"{masterUrl.TrimEnd('/')}/api/client/connect",
                new StringContent(json, System.Text.Encoding.UTF8, "application/json"), ct);

            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync(ct);
                // 403 carries { reason, message } — surface a specific message instead of a generic API error.
                if (response.StatusCode == HttpStatusCode.Forbidden)
                {
                    try
                    {
                        // This throw and the ones below are not JsonException, so they escape the
                        // catch at the end of this block. Only malformed JSON falls through to the
                        // generic error.
                        using var refusalDoc = JsonDocument.Parse(body);
                        var reason = refusalDoc.RootElement.TryGetProperty("reason", out var rEl) ? rEl.GetString() : null;
                        if (reason == "device_limit")
                        {
                            // A missing count field shows as 0 in the formatted message rather
                            // than failing.
                            var limit = refusalDoc.RootElement.TryGetProperty("device_limit", out var lg) ? lg.GetInt32() : 0;
                            var online = refusalDoc.RootElement.TryGetProperty("devices_online", out var og) ? og.GetInt32() : 0;
                            throw new InvalidOperationException(string.Format(_loc["Sub_DeviceLimitExceeded"], online, limit));
                        }
                        // If the message is missing, the expired and traffic-exhausted cases fall
                        // back to the reason code as their text.
                        var msg = refusalDoc.RootElement.TryGetProperty("message", out var mEl) ? mEl.GetString() : null;
                        // Subscription ran out (expired or traffic exhausted).
                        if (reason is "expired" or "traffic_exhausted")
                            throw new ConnectFailureException(ConnectFailureReason.SubscriptionExpired, msg ?? reason)
                                { Detail = $"/connect 403 {reason}" };
                        // Any other refusal with a message: key accepted, but access is restricted.
                        // Without a message it falls through to the generic API error below.
                        if (!string.IsNullOrWhiteSpace(msg))
                            throw new ConnectFailureException(ConnectFailureReason.AccessRestricted, msg)
                                { Detail = $"/connect 403 {reason}" };
                    }
                    catch (JsonException) { /* non-JSON 403 body — fall through to generic API error below */ }
                }

                // IsTransientServerError reads the status code back from this message.
                throw new InvalidOperationException($"API error {(int)response.StatusCode}: {body}");
            }

            // A 2xx response whose body says "connected": false is still turned into an exception
            // by ParseConnectResponse.
            var respBody = await response.Content.ReadAsStringAsync(ct);
            return ParseConnectResponse(respBody);
        }

        /// <summary>Parses a /connect response body into 1..N candidates. Shared by the master-direct,
        /// bridge-bootstrap, and partner-bootstrap paths so all three see the exact same payload shape.</summary>
        private List<ServerConnectionInfo> ParseConnectResponse(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // GetProperty throws if "connected" is absent, so a body without that field fails as a
            // parse error rather than as a refusal.
            if (!root.GetProperty("connected").GetBoolean())
            {
                var reason = root.TryGetProperty("reason", out var r) ? r.GetString() : "unknown";
                // With no message, the reason is used, and with no reason, "unknown" is used.
                var msg = root.TryGetProperty("message", out var m) ? m.GetString() : reason;
                throw new InvalidOperationException($"Connection refused: {msg}");
            }

            // Check for multiple servers first (nodes subscription); fallback to single server for backward compat.
            var candidates = new List<ServerConnectionInfo>();

            // A servers key that is not an array is ignored, and the single server field is used
            // instead.
            if (root.TryGetProperty("servers", out var serversArray) && serversArray.ValueKind == JsonValueKind.Array)
            {
                foreach (var srv in serversArray.EnumerateArray())
                {
                    candidates.Add(ParseServerInfo(srv));
                }
            }

            // An empty servers array also falls back to the single "server" field, which must then
            // exist or GetProperty throws.
            if (candidates.Count == 0)
            {
                // No array — parse single server field
                candidates.Add(ParseServerInfo(root.GetProperty("server")));
            }

            // Remember bridges on the full candidate set so the next /connect's bootstrap step can already
            // try them.
            var knownBridges = new List<string>();
            foreach (var c in candidates)
            {
                // Candidates with no bridge host or with a non-positive port contribute nothing.
                // Duplicate host:port pairs are kept once.
                if (string.IsNullOrWhiteSpace(c.BridgeHost) || c.BridgePort <= 0) continue;
                var bs = $"{c.BridgeHost}:{c.BridgePort}";
                if (!knownBridges.Contains(bs)) knownBridges.Add(bs);
            }
            // The list is replaced only when this response named at least one bridge. A response
            // without bridges keeps the previously known set.
            if (knownBridges.Count > 0) _lastKnownBridges = knownBridges;

            // Partner bypass config comes once per response, not per server — see ApplyPartnerBypass.
            ApplyPartnerBypass(root);

            return candidates;
        }

        /// <summary>Parses a top-level "partner_bypass" array in a /connect response (see
        /// <see cref="PartnerBypassServer"/>) and remembers it. Doesn't touch any candidates' own
        /// <see cref="ServerConnectionInfo.PartnerServers"/> — those are deliberately filled later from
        /// <see cref="_partnerServers"/> by <see cref="FillPartnerBypassAsync"/>, so an ordinary
        /// working-transport connect pays nothing. Responses without this key are a silent no-op.</summary>
        private void ApplyPartnerBypass(JsonElement root)
        {
            // A missing key or a non-array value returns before _partnerServers is touched, so
            // earlier partner config stays in effect.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("partner_bypass", out var pbEl)
                || pbEl.ValueKind != JsonValueKind.Array) return;

            var servers = PartnerBypassServer.ParseList(pbEl);
            // ParseList already validates each entry, so servers.Count == 0 means the master sent an empty
            // or all-invalid array — there's no config to write through.
            _partnerServers = servers;
            // The connection that is currently live gets the new ordering right away, with the
            // last winning partner placed by OrderForAttempt.
            var lastInfo = _xrayService.LastConnectionInfo;
            if (lastInfo != null)
                lastInfo.PartnerServers = PartnerBypassServer.OrderForAttempt(
                    servers, XrayConnector.LastWinningPartner, null);

            // Persist raw so a later connect can reuse the last known partner config without hitting master
            // again. An empty or all-invalid array is stored as "" so a stale config doesn't linger.
            var normalized = servers.Count == 0 ? "" : pbEl.GetRawText();
            // Disk is written only when the raw text differs from what was last saved or loaded,
            // so identical responses cause no writes.
            if (!string.Equals(normalized, _savedPartnerJson, StringComparison.Ordinal))
            {
                _savedPartnerJson = normalized;
                // The save uses no cancellation token and is not awaited. A failed save is handed
                // to FireAndForget instead of failing this parse.
                _storage.SavePartnerBypassJsonAsync(normalized, default).FireAndForget("SavePartnerBypassJsonAsync");
                DebugLog("[Партнёр] Конфиг обновлён: "
                         + (servers.Count > 0 ? string.Join(", ", servers) : "партнёра нет") + ".");
            }

        }

        /// <summary>Last-resort partner fallback (see <see cref="PartnerBypassServer"/>).
        /// Fills every candidate's <see cref="ServerConnectionInfo.PartnerServers"/> from the partner config
        /// that arrived in this connect's own response, falling back to the cached copy from
        /// an earlier one (survives restart).</summary>
        private async Task FillPartnerBypassAsync(List<ServerConnectionInfo> candidates, CancellationToken ct)
        {
            if (candidates.Count == 0) return;

            var servers = _partnerServers;
            string source = "ответа мастера";
            // Null means no response in this session carried partner_bypass, and only then is
            // storage read.
            if (servers == null)
            {
                try
                {
                    var json = await _storage.LoadPartnerBypassJsonAsync(ct);
                    servers = PartnerBypassServer.ParseJson(json);
                    // Recording the loaded text means the next identical response from the master
                    // skips the save in ApplyPartnerBypass.
                    if (_savedPartnerJson == null) _savedPartnerJson = json; // don't rewrite what we just read back
                    source = "кэша";
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    DebugLog($"[Партнёр] Кэш серверов не прочитан: {ex.Message}");
                    servers = Array.Empty<PartnerBypassServer>();
                }
            }
            // With no partners, candidates keep whatever PartnerServers they already had.
            if (servers.Count == 0) return;

            var ordered = PartnerBypassServer.OrderForAttempt(
                servers, XrayConnector.LastWinningPartner, null);
            // All candidates share the same ordered list instance.
            foreach (var candidate in candidates) candidate.PartnerServers = ordered;
            DebugLog($"[Партнёр] Запасной обход после мостов: серверов {ordered.Count} (из {source}), " +
                         $"первые: {string.Join(", ", ordered.Take(6))}.");
        }

        /// <summary>Union of what we already know about bridge addresses: the Directory list plus bridges
        /// from the last /connect response. Used by <see cref="FillBridgeFromDirectory"/> for ws_tls nodes
        /// and by <see cref="TryFetchConnectInfoViaBridgeAsync"/> for the /connect bootstrap.</summary>
        private List<string> CollectKnownBridges(AppState appState)
        {
            var bridges = new List<string>();
            if (appState.DirectoryBridges is { Count: > 0 })
                bridges.AddRange(appState.DirectoryBridges);
            foreach (var b in _lastKnownBridges)
                if (!bridges.Contains(b)) bridges.Add(b);
            return bridges;
        }

        /// <summary>Bootstraps /connect through known bridges when master can't be reached directly:
        /// connects to each bridge's host:port without a proxy and sends the same /connect request,
        /// within one overall time budget.</summary>
        private async Task<List<ServerConnectionInfo>?> TryFetchConnectInfoViaBridgeAsync(
            string masterUrl, string accessKey, string serverId,
            IReadOnlyCollection<string>? excludeHosts,
            CancellationToken ct)
        {
            // BOOTSTRAP: Directory list plus the bridges from the last /connect.
            var appState = await _storage.LoadAppStateAsync(ct);
            var bridges = CollectKnownBridges(appState);
            if (bridges.Count == 0)
            {
                DebugLog("[Bridge] bootstrap пропущен — нет адресов мостов (ни Directory, ни /connect).");
                return null;
            }

            // For a vnkey this runs Decrypt, and the decrypted key is computed once for all
            // bridges.
            var effectiveKey = GetEffectiveAccessKey(accessKey);

            // One total budget for the whole bootstrap across all bridges, plus a per-bridge timeout below.
            using var bootstrapCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The budget is 8 seconds in total for all bridges, with 6 seconds for each one and a
            // 9-second HttpClient timeout. The linked tokens fire first, so the client timeout is
            // only a backstop.
            bootstrapCts.CancelAfter(TimeSpan.FromSeconds(8));
            foreach (var bridge in bridges)
            {
                if (bootstrapCts.IsCancellationRequested)
                {
                    DebugLog("[Bridge] bootstrap: исчерпан общий бюджет — прекращаю перебор мостов.");
                    break;
                }
                var bi = bridge.LastIndexOf(':');
                if (bi <= 0 || !int.TryParse(bridge[(bi + 1)..], out var bridgePort) || bridgePort <= 0)
                {
                    DebugLog($"[Bridge] пропускаю «{bridge}» — не формат host:port.");
                    continue;
                }
                var bridgeHost = bridge[..bi];
                try
                {
                    using var fetchCts = CancellationTokenSource.CreateLinkedTokenSource(bootstrapCts.Token);
                    fetchCts.CancelAfter(TimeSpan.FromSeconds(6));
                    // The proxy is disabled and each connection goes to the bridge endpoint
                    // through ConnectCallback. The request URL still names the master, so the
                    // bridge receives the master's host name.
                    using var handler = new SocketsHttpHandler
                    {
                        UseProxy = false,
                        ConnectCallback = (_, cbToken) => MasterDirectSocket.ConnectAsync(
                            new DnsEndPoint(bridgeHost, bridgePort), cbToken),
                    };
                    using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(9) };
                    var infos = await FetchConnectionInfoWithClientAsync(client, effectiveKey, masterUrl, serverId,
                        fetchCts.Token, excludeHosts, needPartner: true);
                    if (infos.Count > 0)
                    {
                        DebugLog($"[Bridge] bootstrap /connect через мост {bridge} OK ({infos.Count} нод).");
                        return infos;
                    }
                }
                catch (OperationCanceledException) when (_userCancelled)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    DebugLog($"[Bridge] bootstrap через {bridge} failed: {ex.GetType().Name}: {ex.Message}");
                }
            }
            return null;
        }

        /// <summary>Third bootstrap path for /connect, after direct HTTPS and bridges have failed: collects
        /// partner servers and sends /connect through a client routed via them. Refusals that reached the
        /// API are rethrown; any other failure is logged and yields null.</summary>
        private async Task<List<ServerConnectionInfo>?> TryFetchConnectInfoViaPartnerAsync(
            string masterUrl, string accessKey, string serverId,
            IReadOnlyCollection<string>? excludeHosts,
            CancellationToken ct)
        {
            try
            {
                var allServers = await PartnerBootstrap.CollectServersAsync(_storage, _directoryResolver, DebugLog, ct);
                // Having no servers is enough to skip only when PartnerBootstrap is not already
                // live.
                if (allServers.Count == 0 && !PartnerBootstrap.IsLive)
                {
                    DebugLog("[Партнёр-bootstrap] пропущен — нет конфига партнёра (ни своего, ни служебного).");
                    return null;
                }
                // The client reaches the master's own authority through the partner servers.
                using var client = await PartnerBootstrap.CreateClientAsync(
                    new Uri(masterUrl).GetLeftPart(UriPartial.Authority), allServers,
                    TimeSpan.FromSeconds(30), DebugLog, ct);
                // A null client means no partner route could be built, and that counts as a quiet
                // failure.
                if (client == null) return null;
                var infos = await FetchConnectionInfoWithClientAsync(client, GetEffectiveAccessKey(accessKey), masterUrl,
                                                    serverId, ct, excludeHosts, needPartner: true);
                if (infos.Count > 0)
                {
                    DebugLog($"[Партнёр-bootstrap] /connect через партнёра OK ({infos.Count} нод).");
                    return infos;
                }
            }
            catch (OperationCanceledException) when (_userCancelled)
            {
                throw;
            }
            catch (ConnectFailureException)
            {
                throw;
            }
            catch (InvalidOperationException refusal) when (!refusal.Message.StartsWith("API error ", StringComparison.Ordinal))
            {
                // A refusal that reached the API (device limit, connection refused) — surface it, don't mask it.
                throw;
            }
            catch (Exception ex)
            {
                DebugLog($"[Партнёр-bootstrap] /connect через партнёра не удался: {ex.GetType().Name}: {ex.Message}");
            }
            return null;
        }

        /// <summary>Adds every known bridge address as a spare bridge to each ws_tls candidate.</summary>
        private void FillBridgeFromDirectory(List<ServerConnectionInfo> candidates, AppState appState)
        {
            if (candidates.Count == 0) return;

            var bridges = CollectKnownBridges(appState);
            if (bridges.Count == 0) return;

            int enriched = 0;
            foreach (var candidate in candidates)
            {
                // Only nodes with a ws_tls transport take spare bridges. Other candidates are left
                // unchanged.
                if (!candidate.HasWsTls) continue;
                var before = candidate.Bridges.Count;
                foreach (var bridge in bridges)
                    if (!candidate.Bridges.Contains(bridge, StringComparer.OrdinalIgnoreCase))
                        candidate.Bridges.Add(bridge);
                if (candidate.Bridges.Count > before) enriched++;
            }
            if (enriched > 0)
                DebugLog($"[Bridge] адреса мостов из Directory ({bridges.Count}): {string.Join(", ", bridges)} — добавлены {enriched} ноде(ам) запасными.");
        }

        /// <summary>The server entry matching the region the winning node actually exits in; the selected
        /// one when the region is unknown, the same, or not in the list.</summary>
        private ServerInfo ResolveExitServer(ServerConnectionInfo? winner, ServerInfo selected)
        {
            var region = winner?.Region;
            // With an empty region, the selected server is used. A region missing from Servers
            // also falls back to the selected server.
            if (string.IsNullOrWhiteSpace(region)) return selected;
            if (string.Equals(region, selected.Region, StringComparison.OrdinalIgnoreCase)) return selected;
            return Servers.FirstOrDefault(s => string.Equals(s.Region, region, StringComparison.OrdinalIgnoreCase)) ?? selected;
        }

        /// <summary>Parses one node entry of a /connect response.</summary>
        private static ServerConnectionInfo ParseServerInfo(JsonElement srv)
        {
            static string? OptString(JsonElement e, string name)
                => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            static int OptInt(JsonElement e, string name, int fallback)
                => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : fallback;

            var info = new ServerConnectionInfo
            {
                Host = srv.GetProperty("host").GetString(),
                Port = srv.GetProperty("port").GetInt32(),
                PublicKey = srv.GetProperty("public_key").GetString(),
                PSK = srv.GetProperty("psk").GetString(),
            };
            info.CoverDomain = srv.TryGetProperty("cover_domain", out var cover) ? cover.GetString() : null;
            // A ws_port that is present but not a number becomes null rather than throwing.
            info.WsPort = srv.TryGetProperty("ws_port", out var wsPort) && wsPort.ValueKind == JsonValueKind.Number
                ? wsPort.GetInt32()
                : (int?)null;
            info.WsPath = srv.TryGetProperty("ws_path", out var wsPath) ? wsPath.GetString() : null;
            info.CdnHost = srv.TryGetProperty("cdn_host", out var cdn) ? cdn.GetString() : null;
            info.RealityPublicKey = OptString(srv, "reality_public_key");
            info.RealityShortId = OptString(srv, "reality_short_id");
            info.RealitySni = OptString(srv, "reality_sni");
            info.VlessUuid = OptString(srv, "vless_uuid");
            // When vless_port is missing or not a number, it defaults to 443. The other optional
            // ports default to 0.
            info.VlessPort = OptInt(srv, "vless_port", 443);
            info.VlessPortAlt = OptInt(srv, "vless_port_alt", 0);
            info.WsTlsHost = OptString(srv, "ws_tls_host");
            info.WsTlsPort = OptInt(srv, "ws_tls_port", 0);
            info.WsTlsPath = OptString(srv, "ws_tls_path");
            info.BridgeHost = OptString(srv, "bridge_host");
            // A BridgePort of 0 makes ParseConnectResponse ignore this node's bridge.
            info.BridgePort = OptInt(srv, "bridge_port", 0);
            info.Region = OptString(srv, "region");
            return info;
        }

        /// <summary>For an encrypted subscription key, the last path segment of its decrypted URL;
        /// any other key is returned as is. The logged URL has its key part masked.</summary>
        private string GetEffectiveAccessKey(string accessKey, bool logSubUrl = false)
        {
            if (!SubscriptionKeyEncryption.IsVnkey(accessKey)) return accessKey;

            // Decrypt's result is treated as a URL whose last path segment is the key.
            var url = SubscriptionKeyEncryption.Decrypt(accessKey);
            if (logSubUrl)
            {
                var slash = url.LastIndexOf('/');
                var tail = slash >= 0 ? url[(slash + 1)..] : url;
                // A tail longer than 12 characters keeps its first 7 and last 4 characters, so a
                // 20-character key logs as 7 characters, "…", then 4. Anything of 12 or fewer
                // characters logs as "****".
                var masked = tail.Length > 12 ? tail[..7] + "…" + tail[^4..] : "****";
                DebugLog("[Connect] vnkey decrypted URL: " + (slash >= 0 ? url[..(slash + 1)] + masked : masked));
            }

            var keyStart = url.LastIndexOf('/');
            // If the URL has no slash or ends in one, the original encrypted key is returned
            // unchanged.
            return keyStart >= 0 && keyStart < url.Length - 1 ? url[(keyStart + 1)..] : accessKey;
        }

        private static string GetPlatformDeviceName()
        {
            if (OperatingSystem.IsAndroid()) return "CyroLin Android";
            if (OperatingSystem.IsIOS()) return "CyroLin iOS";
            if (OperatingSystem.IsWindows()) return "CyroLin Windows";
            if (OperatingSystem.IsLinux()) return "CyroLin Linux";
            if (OperatingSystem.IsMacOS()) return "CyroLin macOS";
            return "CyroLin Client";
        }

        private static string ParseReportId(string responseBody)
        {
            try
            {
                // Any parse failure or non-string id yields "unknown" instead of throwing.
                using var doc = JsonDocument.Parse(responseBody);
                if (doc.RootElement.TryGetProperty("report_id", out var idEl))
                    return idEl.GetString() ?? "unknown";
            }
            catch { /* unreadable body — id stays unknown */ }
            return "unknown";
        }

        /// <summary>Persists the node and transport that just worked so the next connect starts with them.
        /// Skips the write when nothing changed but throughput drift under a quarter.</summary>
        private async Task RememberLastGoodNodeAsync()
        {
            try
            {
                var winner = _xrayService.LastConnectionInfo;
                var serverId = SelectedServer?.Id;
                if (winner == null || string.IsNullOrEmpty(winner.Host) || string.IsNullOrEmpty(serverId)) return;

                var transport = _xrayService.LastTransport;
                var kbpsNow = _xrayService.LastThroughputKbps;
                // The stored entry is matched on host and transport name only. A port change alone
                // with the same transport does not count as a new binding.
                var sameBinding = winner.Host == _savedLastGoodHost && transport?.Transport == _savedLastGoodTransport;
                // Suppose the saved rate is 1000 kbps. A new rate of 1200 kbps moves by 200, under
                // 250, so nothing is written. A rate of 1300 kbps is written. A zero reading never
                // counts as movement.
                var throughputMoved = kbpsNow > 0
                    && (_savedLastGoodKbps <= 0 || Math.Abs(kbpsNow - _savedLastGoodKbps) >= _savedLastGoodKbps * 0.25);
                if (sameBinding && !throughputMoved) return;

                var entry = new LastGoodNodeEntry
                {
                    ServerId = serverId,
                    Host = winner.Host,
                    SucceededAt = DateTime.UtcNow,
                    Port = transport?.Port ?? 0,
                    Transport = transport?.Transport ?? "",
                    ThroughputKbps = kbpsNow,
                    ThroughputMeasuredAt = kbpsNow > 0 ? DateTime.UtcNow : default,
                };
                await _storage.SaveLastGoodNodeAsync(entry, default);

                // The in-memory copy is updated only after the save succeeded. A failed save
                // leaves it as it was, so the next call retries the write.
                _savedLastGoodHost = winner.Host;
                _savedLastGoodTransport = transport?.Transport;
                _savedLastGoodKbps = kbpsNow;
                DebugLog("[Connect] Запомнил рабочую связку " + winner.Host
                         + (transport != null ? $":{transport.Port} ({transport.Transport})" : "")
                         + " — в следующий раз начнём с неё.");
            }
            catch (Exception ex)
            {
                DebugLog($"[Connect] Не удалось запомнить рабочую ноду: {ex.Message}");
            }
        }

    }
}
