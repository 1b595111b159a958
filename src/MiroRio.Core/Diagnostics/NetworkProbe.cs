/*
 * Runs a one-shot network diagnostic and packs the results into a NetworkInfo: proxy environment
 * variables, TCP and HTTPS reachability of fixed hosts and the backend, the public IP details, and
 * a traceroute to the backend host. ProbeAsync starts the reachability probes, the IP lookup and
 * the trace together and waits for all of them. Each probe turns its own timeout and expected
 * network errors into a failed result or null rather than throwing, while cancellation of the
 * caller's token still propagates. The trace picks the Windows Ping API or an ICMP socket per
 * platform, then reverse-resolves the addresses it collected.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Text.Json;

namespace MiroRio.Core.Diagnostics;

/// <summary>
/// <see cref="INetworkProbe"/> implemented with plain TCP connects and
/// HTTPS HEAD requests - both available on every platform without privileges.
/// </summary>
public sealed class NetworkProbe : INetworkProbe
{
    // A 5s timeout per probe, 20 hops for the trace, and after five
    // consecutive silent hops we stop asking.
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Probed separately from the openrouter.ai root and reported under its own label, so the site
    /// and the API path show up as two results.
    /// </summary>
    private static readonly Uri OpenRouterApiEndpoint = new("https://openrouter.ai/api/v1/models");
    private const int MaxTracerouteHops = 20;
    private const int ConsecutiveSilentHopsBeforeGivingUp = 5;

    private readonly HttpClient _http;
    private readonly Uri _backendBaseAddress;
    /// <summary>
    /// Filled only after a successful lookup and kept for the life of this instance, so later
    /// ProbeAsync calls skip the request; failures leave it null and are retried next time.
    /// </summary>
    private IpInfo _cachedIp;

    public NetworkProbe(HttpClient http, Uri backendBaseAddress)
    {
        _http = http;
        _backendBaseAddress = backendBaseAddress;
    }

    public async Task<NetworkInfo> ProbeAsync(CancellationToken ct = default)
    {
        // Each lambda is invoked immediately with the caller's token, so all six probes run
        // concurrently and their results keep the order of this array.
        Task<ReachabilityResult[]> reachabilityTask = Task.WhenAll(
            new Func<CancellationToken, Task<ReachabilityResult>>[]
            {
                token => ProbeTcpAsync("github.com", 22, token),
                token => ProbeHttpsAsync(new Uri("https://github.com"), token),
                token => ProbeHttpsAsync(new Uri("https://openrouter.ai"), token),
                token => ProbeHttpsAsync(OpenRouterApiEndpoint, token, "openrouter.ai/api"),
                token => ProbeHttpsAsync(new Uri("https://claude.ai"), token),
                token => ProbeHttpsAsync(_backendBaseAddress, token),
            }.Select(probe => probe(ct)));

        Task<IpInfo> ipTask = FetchIpInfoAsync(ct);
        // The trace targets the same backend host that the last reachability probe checks over
        // HTTPS.
        Task<TracerouteResult> tracerouteTask = TracerouteAsync(_backendBaseAddress.Host, ct);

        // Three genuinely independent network activities (six probes, one IP
        // lookup, one trace); WhenAll spells that out without the Task[] dance.
        await Task.WhenAll([reachabilityTask, ipTask, tracerouteTask]);

        // All three tasks have completed by now, so Result returns without blocking.
        return new NetworkInfo(
            ReadProxy(),
            reachabilityTask.Result,
            ipTask.Result,
            tracerouteTask.Result);
    }

    /// <summary>
    /// Success means the TCP handshake completed; the elapsed time covers name resolution plus the
    /// connect.
    /// </summary>
    private async Task<ReachabilityResult> ProbeTcpAsync(string host, int port, CancellationToken ct)
    {
        string target = $"{host}:{port}";
        Stopwatch stopwatch = Stopwatch.StartNew();

        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source fires on either the 5s timeout or the caller's cancellation; the catch
        // filter below uses the caller's token to tell the two apart, so only the timeout becomes
        // a result.
        timeout.CancelAfter(Timeout);

        try
        {
            using TcpClient client = new();
            await client.ConnectAsync(host, port, timeout.Token);

            return new ReachabilityResult(target, "tcp", Ok: true, (int)stopwatch.ElapsedMilliseconds, ErrorCode: null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new ReachabilityResult(target, "tcp", Ok: false, null, ErrorCode: "timeout");
        }
        catch (SocketException ex)
        {
            return new ReachabilityResult(target, "tcp", Ok: false, null, ErrorCode: Classify(ex));
        }
    }

    /// <summary>
    /// Any HTTP response, whatever its status code, counts as reachable; only a missing response is
    /// a failure.
    /// </summary>
    private async Task<ReachabilityResult> ProbeHttpsAsync(Uri uri, CancellationToken ct, string label = null)
    {
        // A HEAD request is enough to prove the TLS handshake, proxy path and
        // DNS all worked, without downloading a body we would immediately discard.
        string target = label ?? uri.Host;
        Stopwatch stopwatch = Stopwatch.StartNew();

        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(Timeout);

        try
        {
            using HttpRequestMessage request = new(HttpMethod.Head, uri);
            using HttpResponseMessage response = await _http.SendAsync(request, timeout.Token);

            return new ReachabilityResult(target, "https", Ok: true, (int)stopwatch.ElapsedMilliseconds, ErrorCode: null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new ReachabilityResult(target, "https", Ok: false, null, ErrorCode: "timeout");
        }
        catch (HttpRequestException ex)
        {
            // Socket-level causes such as DNS failure or refusal get the same codes as the TCP
            // probe; every other request failure is reported as http-error.
            string kind = ex.InnerException is SocketException socket ? Classify(socket) : "http-error";
            return new ReachabilityResult(target, "https", Ok: false, null, ErrorCode: kind);
        }
    }

    private async Task<IpInfo> FetchIpInfoAsync(CancellationToken ct)
    {
        if (_cachedIp is not null)
        {
            return _cachedIp;
        }

        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(Timeout);

        try
        {
            using HttpResponseMessage response = await _http.GetAsync("https://ipwho.is/", timeout.Token);
            // A non-success status or a payload with success absent or false yields null and
            // leaves the cache empty.
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            using Stream stream = await response.Content.ReadAsStreamAsync(timeout.Token);
            using JsonDocument document = await JsonDocument.ParseAsync(stream, cancellationToken: timeout.Token);
            JsonElement root = document.RootElement;

            if (!root.TryGetProperty("success", out JsonElement success) || !success.GetBoolean())
            {
                return null;
            }

            // When connection is missing, the default JsonElement has ValueKind Undefined, so Isp
            // ends up null below.
            JsonElement connection = root.TryGetProperty("connection", out JsonElement connectionElement)
                ? connectionElement
                : default;

            IpInfo info = new(
                PublicIp: StringOrNull(root, "ip"),
                City: StringOrNull(root, "city"),
                Region: StringOrNull(root, "region"),
                Country: StringOrNull(root, "country"),
                Isp: connection.ValueKind == JsonValueKind.Object
                    ? StringOrNull(connection, "isp")
                    : null);

            return _cachedIp = info;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null for a missing property and for one that is present but not a JSON string.
    /// </summary>
    private static string StringOrNull(JsonElement element, string property)
    {
        return element.TryGetProperty(property, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    /// <summary>
    /// Windows traces use the ICMP Ping API (IP_OPTION_INFORMATION), which
    /// works without raw-socket privileges. Everywhere else an ICMP socket (raw,
    /// datagram on macOS) is attempted and the trace is abandoned if the OS refuses to open one.
    /// </summary>
    private static async Task<TracerouteResult> TracerouteAsync(string host, CancellationToken ct)
    {
        try
        {
            (List<TracerouteHop> hops, bool reachedTarget) = OperatingSystem.IsWindows()
                ? await TraceWithPingAsync(host, ct)
                : await TraceWithRawIcmpSocketAsync(host, ct);

            // Null hops come only from the socket path when the host has no IPv4 address; that is
            // reported as no trace at all.
            if (hops is null)
            {
                return null;
            }

            IReadOnlyList<TracerouteHop> resolved = await ResolveHostnamesAsync(hops, ct);
            return new TracerouteResult(host, reachedTarget, resolved);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception ex) when (ex is SocketException or PlatformNotSupportedException or NotSupportedException)
        {
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    private static async Task<(List<TracerouteHop>, bool)> TraceWithPingAsync(string host, CancellationToken ct)
    {
        List<TracerouteHop> hops = [];
        // A 32-byte zero payload; TTL and the timeout in milliseconds come from the per-hop
        // PingOptions and the shared Timeout.
        byte[] buffer = new byte[32];
        int consecutiveSilent = 0;

        using Ping ping = new();

        for (int ttl = 1; ttl <= MaxTracerouteHops; ttl++)
        {
            ct.ThrowIfCancellationRequested();

            PingReply reply;
            try
            {
                reply = await ping.SendPingAsync(host, (int)Timeout.TotalMilliseconds, buffer, new PingOptions(ttl, dontFragment: true));
            }
            catch (PingException)
            {
                reply = null;
            }

            // Only Success (the target answered) and TtlExpired (a router on the way answered)
            // count as a hop; every other status and a PingException are recorded as a silent hop.
            bool timedOut = reply is null || reply.Status is not IPStatus.Success and not IPStatus.TtlExpired;

            if (timedOut)
            {
                hops.Add(new TracerouteHop(ttl, Address: null, Hostname: null, RoundTripMs: null));
                // With hops 3 to 7 all silent, the fifth miss at TTL 7 ends the trace with seven
                // entries and reachedTarget false.
                if (++consecutiveSilent >= ConsecutiveSilentHopsBeforeGivingUp)
                {
                    return (hops, false);
                }

                continue;
            }

            consecutiveSilent = 0;
            hops.Add(new TracerouteHop(ttl, reply.Address?.ToString(), Hostname: null, reply.RoundtripTime));

            if (reply.Status is IPStatus.Success)
            {
                return (hops, true);
            }
        }

        return (hops, false);
    }

    /// <summary>
    /// Builds an ICMP echo and trusts the first reply. Raw ICMP needs elevated
    /// privileges on most systems, in which case <see cref="SocketException"/>
    /// propagates to the caller, which treats traceroute as unavailable.
    /// </summary>
    private static async Task<(List<TracerouteHop>, bool)> TraceWithRawIcmpSocketAsync(string host, CancellationToken ct)
    {
        IPAddress[] addresses = await Dns.GetHostAddressesAsync(host, ct);
        // Only an IPv4 address is used because the probe socket is created as InterNetwork.
        IPAddress target = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
        if (target is null)
        {
            return (null, false);
        }

        List<TracerouteHop> hops = [];
        int consecutiveSilent = 0;
        // Casting truncates the process id to 16 bits, for example 70000 becomes 4464; the TTL
        // doubles as the sequence number.
        ushort identifier = (ushort)Environment.ProcessId;

        for (int ttl = 1; ttl <= MaxTracerouteHops; ttl++)
        {
            ct.ThrowIfCancellationRequested();

            (TracerouteHop hop, bool reachedTarget) = await ProbeHopAsync(target, ttl, identifier, (ushort)ttl, ct);
            hops.Add(hop);

            if (hop.Address is null)
            {
                if (++consecutiveSilent >= ConsecutiveSilentHopsBeforeGivingUp)
                {
                    return (hops, false);
                }

                continue;
            }

            consecutiveSilent = 0;

            if (reachedTarget)
            {
                return (hops, true);
            }
        }

        return (hops, false);
    }

    /// <summary>
    /// Opens a fresh socket for every hop so that hop's TTL applies to exactly one echo request,
    /// and waits for a single reply or the 5s timeout.
    /// </summary>
    internal static async Task<(TracerouteHop Hop, bool ReachedTarget)> ProbeHopAsync(IPAddress destination, int ttl, ushort id, ushort sequence, CancellationToken ct)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();

        // macOS's unprivileged datagram ICMP socket gets every reply with its IP header; Linux's gets
        // neither the header nor time-exceeded replies, so there a raw socket is used instead.
        using Socket socket = new(AddressFamily.InterNetwork, OperatingSystem.IsMacOS() ? SocketType.Dgram : SocketType.Raw, ProtocolType.Icmp) { Ttl = (short)ttl };
        if (OperatingSystem.IsLinux())
        {
            // Setting bit 8 in the filter mask keeps the kernel from handing type-8 messages to
            // this socket, so what is read is a reply type.
            socket.SetRawSocketOption(255, 1, BitConverter.GetBytes(1 << 8)); // SOL_RAW, ICMP_FILTER: drop type 8
        }

        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(Timeout);

        try
        {
            byte[] request = BuildIcmpEchoRequest(id, sequence);
            // ICMP has no ports, so port 0 only fills the endpoint argument.
            await socket.SendToAsync(request, new IPEndPoint(destination, 0), timeout.Token);

            byte[] buffer = new byte[512];
            SocketReceiveFromResult reply = await socket.ReceiveFromAsync(buffer, new IPEndPoint(IPAddress.Any, 0), timeout.Token);

            string address = ((IPEndPoint)reply.RemoteEndPoint).Address.ToString();
            long rtt = stopwatch.ElapsedMilliseconds;

            // The reply is prefixed with the IPv4 header, whose length lives in
            // the first byte; the ICMP type follows immediately after it.
            int headerLength = (buffer[0] & 0x0F) * 4;
            // A reply that ends within the header still identifies the responding address, so it
            // is kept as a hop but cannot prove the target was reached.
            if (reply.ReceivedBytes <= headerLength)
            {
                return (new TracerouteHop(ttl, address, Hostname: null, rtt), ReachedTarget: false);
            }

            // Type 0 is an echo reply from the destination; a router's time-exceeded reply has
            // type 11 and leaves the trace going.
            bool isEchoReply = buffer[headerLength] == 0;
            return (new TracerouteHop(ttl, address, Hostname: null, rtt), ReachedTarget: isEchoReply);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // A timed-out hop has a null address, which the caller counts as silent.
            return (new TracerouteHop(ttl, Address: null, Hostname: null, RoundTripMs: null), ReachedTarget: false);
        }
    }

    private static byte[] BuildIcmpEchoRequest(ushort identifier, ushort sequence)
    {
        // The checksum bytes start at zero because they are part of the data being summed.
        byte[] packet =
        [
            8, 0, 0, 0,  // type = echo request, code = 0, checksum placeholder
            (byte)(identifier >> 8), (byte)identifier,
            (byte)(sequence >> 8), (byte)sequence,
        ];

        ushort checksum = ComputeInternetChecksum(packet);
        packet[2] = (byte)(checksum >> 8);
        packet[3] = (byte)checksum;

        return packet;
    }

    /// <summary>
    /// Sums the data as big-endian 16-bit words, padding an odd last byte with zero, folds carries
    /// back in and returns the ones' complement. For type 8, identifier 0x1234 and sequence 1:
    /// 0x0800 + 0x0000 + 0x1234 + 0x0001 = 0x1A35, whose complement is 0xE5CA.
    /// </summary>
    private static ushort ComputeInternetChecksum(byte[] data)
    {
        uint sum = 0;

        for (int i = 0; i < data.Length; i += 2)
        {
            ushort word = (ushort)(data[i] << 8);
            if (i + 1 < data.Length)
            {
                word |= data[i + 1];
            }

            sum += word;
        }

        // Folding adds any carry above 16 bits back into the low word, for example 0x10002 becomes
        // 0x0003; the loop repeats in case the addition carries again.
        while (sum >> 16 != 0)
        {
            sum = (sum & 0xFFFF) + (sum >> 16);
        }

        return (ushort)~sum;
    }

    private static async Task<IReadOnlyList<TracerouteHop>> ResolveHostnamesAsync(IReadOnlyList<TracerouteHop> hops, CancellationToken ct)
    {
        // OfType drops the null addresses of silent hops and Distinct makes a router seen on
        // several hops need only one lookup.
        List<string> distinctAddresses = hops.Select(hop => hop.Address).OfType<string>().Distinct().ToList();
        if (distinctAddresses.Count == 0)
        {
            return hops;
        }

        // All lookups start at once, so the whole step takes about as long as the slowest lookup,
        // bounded by its 1.5s timeout.
        Dictionary<string, Task<string>> lookups = distinctAddresses.ToDictionary(address => address, address => ReverseLookupAsync(address, ct));
        await Task.WhenAll(lookups.Values);

        // Silent hops pass through unchanged; every other hop gets the hostname found for its
        // address, or null.
        return hops.Select(hop => hop.Address is null ? hop : hop with { Hostname = lookups[hop.Address].Result }).ToList();
    }

    private static async Task<string> ReverseLookupAsync(string address, CancellationToken ct)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(1.5));

        try
        {
            IPHostEntry entry = await Dns.GetHostEntryAsync(address, timeout.Token);
            // A blank host name is reported as null so it reads the same as a failed lookup.
            return string.IsNullOrWhiteSpace(entry.HostName) ? null : entry.HostName;
        }
        catch (SocketException)
        {
            return null;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>
    /// Maps socket errors to short codes shared by the TCP and HTTPS probes; any error not listed
    /// becomes socket-error.
    /// </summary>
    private static string Classify(SocketException ex) => ex.SocketErrorCode switch
    {
        SocketError.HostNotFound or SocketError.NoData => "dns",
        SocketError.ConnectionRefused => "refused",
        SocketError.TimedOut => "timeout",
        SocketError.NetworkUnreachable or SocketError.HostUnreachable => "unreachable",
        _ => "socket-error",
    };

    /// <summary>
    /// Uppercase variable names take precedence over lowercase ones; the two proxy addresses pass
    /// through Sanitise while NO_PROXY is reported as read, only trimmed.
    /// </summary>
    private static ProxyInfo ReadProxy() => new(
        Sanitise(Read("HTTP_PROXY") ?? Read("http_proxy")),
        Sanitise(Read("HTTPS_PROXY") ?? Read("https_proxy")),
        Read("NO_PROXY") ?? Read("no_proxy"));

    private static string Read(string name)
    {
        string value = Environment.GetEnvironmentVariable(name);
        // Unset, empty and whitespace-only values all become null, so the lowercase fallback above
        // is tried.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Reports where a proxy points without echoing any credentials embedded
    /// in its URI, scheme included is kept, scheme omitted is completed.
    /// </summary>
    internal static string Sanitise(string proxy)
    {
        if (string.IsNullOrWhiteSpace(proxy))
        {
            return null;
        }

        string withScheme = proxy.Contains("://", StringComparison.Ordinal) ? proxy : $"http://{proxy}";
        if (!Uri.TryCreate(withScheme, UriKind.Absolute, out Uri uri))
        {
            return null;
        }

        return uri.IsDefaultPort
            ? $"{uri.Scheme}://{uri.Host}"
            : $"{uri.Scheme}://{uri.Host}:{uri.Port}";
    }
}
